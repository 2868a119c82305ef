using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Net.NetworkInformation;

namespace LootRascalsOauth
{
	public class Server
	{

		private static readonly int[] ports = new []{ 52238, 52239, 52240, 52250, 52251 };

		private const string pageHtml =
			@"<html><head><meta http-equiv='refresh' content='10;url=https://google.com'></head><body><img src='https://files.example/networkInfoPanelHoloFriendly.png'/></body></html>";

		public static Dictionary<int, object> managedDictionary = new Dictionary<int, object>();
		static Random random = new Random();
		private static string errorMessage = string.Empty;

		public enum EState
		{
			STATE_IDLE,
			STATE_PENDING,
			STATE_PENDING_AWAITING_CONTEXT,
			STATE_SUCCESS,
			STATE_FAIL,
			STATE_CANCELLED
		}

		private const string clientID = "YOUR_GOOGLE_CLIENT_ID";
		private const string tokenEndpoint = "https://www.googleapis.com/oauth2/v4/token";
		private const string userInfoEndpoint = "https://www.googleapis.com/oauth2/v3/userinfo";


		public static string DeviceCode { get; private set; }
		public static string ErrorMessage 
		{ 
			get { return errorMessage; }
			set { errorMessage = value; }
		}

		public static void UpdateDeviceCode()
		{
			DeviceCode = GetMacAddress();
		}

		public EState State { get; private set; }

		public string Code { get { return mCode; } }
		public string RedirectUri { get { return mRedirectUri; } }

		private string mCode = string.Empty;
		private string mRedirectUri = string.Empty;

		private HttpListener http = new HttpListener();
		public Server()
		{
			State = EState.STATE_IDLE;
		}

		public async void DoFacebookAuth()
		{
			State = EState.STATE_PENDING;

			try
			{

				string authRequestURI = "https://www.facebook.com/dialog/oauth";
				string facebookClientID = "YOUR_FACEBOOK_APP_ID";

				int port = ports[random.Next( ports.Length )];

				PrintDebugMessage( string.Format( "Using port {0}", port ) );

				string localhostUri = string.Format( "http://{0}:{1}/", "127.0.0.1", port );

                string nonce = randomDataBase64url( 32 );


				PrintDebugMessage( "Adding redirect URI..." );
				http.Prefixes.Add( localhostUri );
				PrintDebugMessage( "Redirect URI added." );
				PrintDebugMessage( "Starting HTTP listener..." );
				http.Start();
				PrintDebugMessage( "HTTP listener started." );

				PrintDebugMessage( "Creating authorisation request string..." );
				string authorizationRequest = string.Format("{0}?response_type=code&scope=user_about_me&redirect_uri={1}&client_id={2}&state={3}",
					authRequestURI,
					Uri.EscapeDataString(localhostUri),
					facebookClientID,
					nonce);
				PrintDebugMessage( "Created authorisation request string." );

				PrintDebugMessage( "Opening browser..." );
				OpenBrowser( authorizationRequest );
				PrintDebugMessage( "Browser opened." );

				State = EState.STATE_PENDING_AWAITING_CONTEXT;

				PrintDebugMessage( "Awaiting context..." );
				HttpListenerContext context = null;
				try
				{
					context = await http.GetContextAsync();
				}
				catch
				{
					PrintDebugMessage( "Await exception." );
				}

				if( State == EState.STATE_CANCELLED )
				{
					PrintDebugMessage( "Operation cancelled." );
				}
				else
				{

					if( context == null )
					{
						PrintDebugMessage( "Context is null. Quitting." );
					}
					else
					{

						State = EState.STATE_PENDING;


						PrintDebugMessage( "Got context." );

						// Write a "close" response.
						PrintDebugMessage( "Generating response..." );
						var response = context.Response;
						string responseString = string.Format( pageHtml );
						var buffer = System.Text.Encoding.UTF8.GetBytes( responseString );
						response.ContentLength64 = buffer.Length;
						var responseOutput = response.OutputStream;
						PrintDebugMessage( "Generated response." );

						PrintDebugMessage( "Writing response..." );
						responseOutput.Write( buffer, 0, buffer.Length );
						responseOutput.Close();
						PrintDebugMessage( "Response written." );

						// Stop listening for requests.
						PrintDebugMessage( "Closing HTTP listener..." );
						http.Stop();
						PrintDebugMessage( "HTTP listener closed." );

						// Check for errors.
						PrintDebugMessage( "Checking for errors in response..." );
						if( context.Request.QueryString.Get( "error" ) != null )
						{
							PrintDebugMessage( string.Format( "OAuth authorization error: {0}.", context.Request.QueryString.Get( "error" ) ) );
							State = EState.STATE_FAIL;
						}
						else
						{
							PrintDebugMessage( "No errors in response." );
							// Check if code is present.
							PrintDebugMessage( "Checking for code in response..." );
							if( context.Request.QueryString.Get( "code" ) == null )
							{
								PrintDebugMessage( "Malformed authorization response. " + context.Request.QueryString );
								State = EState.STATE_FAIL; 
							}
							else
							{
								PrintDebugMessage( "Code is in response." );

								// Get code and state.
								PrintDebugMessage("Getting code and state...");
								string facebookAuthCode = context.Request.QueryString.Get( "code" );
                                string receivedNonce = context.Request.QueryString.Get( "state" );
                                PrintDebugMessage( "Got code and state." );

                                // Check nonce.
                                if (receivedNonce != nonce)
                                {
                                	PrintDebugMessage( string.Format( "Received request with invalid state ({0})", receivedNonce ) );
                                	State = EState.STATE_FAIL; 
                                }
                                else
                                {

									foreach( string key in context.Request.QueryString.AllKeys )
									{
										PrintDebugMessage( string.Format( "{0}: {1}", key, context.Request.QueryString[key] ) );
									}

									mCode = facebookAuthCode;
									mRedirectUri = localhostUri;
									State = EState.STATE_SUCCESS;
									PrintDebugMessage( "Success." );
                                }
							}
						}
					}
				}

			}
			catch( Exception e )
			{
				ErrorMessage = e.Message + " -- " + e.StackTrace;
				State = EState.STATE_FAIL;
			}
		}

		public async void DoGoogleAuth()
		{
			try
			{

				string authRequestURI = "https://accounts.google.com/o/oauth2/v2/auth";


				string nonce = randomDataBase64url( 32 );
				string codeVerifier = randomDataBase64url( 32 );

				int port = ports[random.Next( ports.Length )];

				PrintDebugMessage( string.Format( "Using port {0}", port ) );

				string localhostUri = string.Format( "http://{0}:{1}/", "127.0.0.1", port );

				PrintDebugMessage( "Adding redirect URI..." );
				http.Prefixes.Add( localhostUri );
				PrintDebugMessage( "Redirect URI added." );
				PrintDebugMessage( "Starting HTTP listener..." );
				http.Start();
				PrintDebugMessage( "HTTP listener started." );

				PrintDebugMessage( "Creating authorisation request string..." );
				string authorizationRequest = string.Format("{0}?response_type=code&scope=openid%20profile&redirect_uri={1}&client_id={2}&state={3}",
					authRequestURI,
					Uri.EscapeDataString(localhostUri),
					clientID,
					nonce);
				PrintDebugMessage( "Created authorisation request string." );

				PrintDebugMessage( "Opening browser..." );
				OpenBrowser( authorizationRequest );
				PrintDebugMessage( "Browser opened." );

				State = EState.STATE_PENDING_AWAITING_CONTEXT;

				PrintDebugMessage( "Awaiting context..." );
				HttpListenerContext context = null;
				try
				{
					context = await http.GetContextAsync();
				}
				catch
				{
					PrintDebugMessage( "Await exception." );
				}

				if( State == EState.STATE_CANCELLED )
				{
					PrintDebugMessage( "Operation cancelled." );
				}
				else
				{

					if( context == null )
					{
						PrintDebugMessage( "Context is null. Quitting." );
					}
					else
					{

						State = EState.STATE_PENDING;


						PrintDebugMessage( "Got context." );

						// Write a "close" response.
						PrintDebugMessage( "Generating response..." );
						var response = context.Response;
						string responseString = string.Format( pageHtml );
						var buffer = System.Text.Encoding.UTF8.GetBytes( responseString );
						response.ContentLength64 = buffer.Length;
						var responseOutput = response.OutputStream;
						PrintDebugMessage( "Generated response." );

						PrintDebugMessage( "Writing response..." );
						responseOutput.Write( buffer, 0, buffer.Length );
						responseOutput.Close();
						PrintDebugMessage( "Response written." );

						// Stop listening for requests.
						PrintDebugMessage( "Closing HTTP listener..." );
						http.Stop();
						PrintDebugMessage( "HTTP listener closed." );

						// Check for errors.
						PrintDebugMessage( "Checking for errors in response..." );
						if( context.Request.QueryString.Get( "error" ) != null )
						{
							Console.WriteLine( string.Format( "OAuth authorization error: {0}.", context.Request.QueryString.Get( "error" ) ) );
							State = EState.STATE_FAIL;
						}
						else
						{
							PrintDebugMessage( "No errors in response." );
							// Check if code is present.
							PrintDebugMessage( "Checking for code in response..." );
							if( context.Request.QueryString.Get( "code" ) == null
								|| context.Request.QueryString.Get( "state" ) == null )
							{
								Console.WriteLine( "Malformed authorization response. " + context.Request.QueryString );
								State = EState.STATE_FAIL;
							}
							else
							{
								PrintDebugMessage( "Code is in response." );

								// Get code and state.
								PrintDebugMessage("Getting code and state...");
								string code = context.Request.QueryString.Get( "code" );
								string receivedNonce = context.Request.QueryString.Get("state");
								PrintDebugMessage( "Got code and state." );

								// Check nonce.
								if( receivedNonce != nonce )
								{
									PrintDebugMessage( string.Format( "Received request with invalid state ({0})", receivedNonce ) );
									State = EState.STATE_FAIL;
								}
								else
								{

									foreach( string key in context.Request.QueryString.AllKeys )
									{
										PrintDebugMessage( string.Format( "{0}: {1}", key, context.Request.QueryString[key] ) );
									}

									PrintDebugMessage( "Authorization code: " + code );

									mCode = code;
									mRedirectUri = localhostUri;
									State = EState.STATE_SUCCESS;

									PrintDebugMessage( "Success." );
								}
							}
						}
					}
				}

			}
			catch( Exception e )
			{
				ErrorMessage = e.Message + " -- " + e.StackTrace;
				State = EState.STATE_FAIL;
			}
		}

		public void CancelAuth()
		{
			if( State == EState.STATE_PENDING_AWAITING_CONTEXT )
			{
				PrintDebugMessage( "Cancelling context await..." );
				http.Stop();
				PrintDebugMessage( "HTTP listener stopped." );
				http.Prefixes.Clear();
				PrintDebugMessage( "HTTP prefixes cleared." );
				State = EState.STATE_CANCELLED;
			}
		}

		private static string randomDataBase64url(uint length) {
		    RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();
		    byte[] bytes = new byte[length];
		    rng.GetBytes(bytes);
		    return base64urlencodeNoPadding(bytes);
		}

		private static byte[] sha256(string inputStirng) {
		    byte[] bytes = System.Text.Encoding.ASCII.GetBytes(inputStirng);
		    SHA256Managed sha256 = new SHA256Managed();
		    return sha256.ComputeHash(bytes);
		}

		private static string base64urlencodeNoPadding(byte[] buffer) {
		    string base64 = System.Convert.ToBase64String(buffer);

		    // Converts base64 to base64url.
		    base64 = base64.Replace("+", "-");
		    base64 = base64.Replace("/", "_");
		    // Strips padding.
		    base64 = base64.Replace("=", "");

		    return base64;
		}

		public static string GetDefaultBrowserPath()
		{
		    string urlAssociation = @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http";
		    string browserPathKey = @"$BROWSER$\shell\open\command";

		    Microsoft.Win32.RegistryKey userChoiceKey = null;
		    string browserPath = "";

		    try
		    {
		        //Read default browser path from userChoiceLKey
		        userChoiceKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(urlAssociation + @"\UserChoice", false);

		        //If user choice was not found, try machine default
		        if (userChoiceKey == null)
		        {
		            //Read default browser path from Win XP registry key
		            var browserKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(@"HTTP\shell\open\command", false);
		            
		            //If browser path wasn’t found, try Win Vista (and newer) registry key
		            if (browserKey == null)
		            {
		                browserKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(urlAssociation, false);
		            }
		            var path = CleanifyBrowserPath(browserKey.GetValue(null) as string);
		            browserKey.Close();
		            return path;
		        }
		        else
		        {
		            // user defined browser choice was found
		            string progId = (userChoiceKey.GetValue("ProgId").ToString());
		            userChoiceKey.Close();

		            // now look up the path of the executable
		            string concreteBrowserKey = browserPathKey.Replace("$BROWSER$", progId);
		            var kp = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(concreteBrowserKey, false);
		            browserPath = CleanifyBrowserPath(kp.GetValue(null) as string);
		            kp.Close();
		            return browserPath;
		        }
		    }
		    catch
		    {
		        return "";
		    }
		}

		public static void ClearErrorMessage()
		{
			ErrorMessage = string.Empty;
		}

		private static string CleanifyBrowserPath(string p)
		{
		    string[] url = p.Split('"');
		    string clean = url[1];
		    return clean;
		}

		private static System.Diagnostics.Process OpenBrowser( string url )
		{
			System.Diagnostics.Process p = null;
			try
			{
				p = System.Diagnostics.Process.Start( url );
			}
			catch
			{
			    try
			    {
			    	p = System.Diagnostics.Process.Start( GetDefaultBrowserPath(), url );
			    }
			    catch
			    {
					p = System.Diagnostics.Process.Start("IExplore.exe", url );
			    }
			}
			return p;
		}

        private static void PrintDebugMessage( string msg )
        {
        }

        private static string GetMacAddress()
        {
            string macAddresses = string.Empty;

            long maxSpeed = -1;

            foreach( NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces() )
            {
                PrintDebugMessage( "Found MAC Address: " + nic.GetPhysicalAddress() + " Type: " + nic.NetworkInterfaceType );

                string tempMac = nic.GetPhysicalAddress().ToString();
                if (nic.Speed > maxSpeed &&
                    !string.IsNullOrEmpty(tempMac) &&
                    tempMac.Length >= 12)
                {
                    PrintDebugMessage( "New Max Speed = " + nic.Speed + ", MAC: " + tempMac );
                    maxSpeed = nic.Speed;
                    macAddresses = tempMac;
                }
            }
            return macAddresses;
        }
	}
}
