using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

namespace LootRascalsOauth.Tests {
public class ServerTests {
	static readonly string[] loopbackUris = { "http://127.0.0.1:52238/", "http://127.0.0.1:52239/",
		"http://127.0.0.1:52240/", "http://127.0.0.1:52250/", "http://127.0.0.1:52251/" };

	static void SignIn(Server server, bool google) {
		if (google)
			server.DoGoogleAuth();
		else
			server.DoFacebookAuth();
	}

	static Task Settled(Server server) {
		return Browser.Until(() => server.State > Server.EState.STATE_PENDING_AWAITING_CONTEXT);
	}

	[Theory]
	[InlineData(true, "https://accounts.google.com/o/oauth2/v2/auth", "openid profile", "YOUR_GOOGLE_CLIENT_ID")]
	[InlineData(false, "https://www.facebook.com/dialog/oauth", "user_about_me", "YOUR_FACEBOOK_APP_ID")]
	public async Task SignInSucceedsWithTheRedirectsCode(bool google, string endpoint, string scope, string clientId) {
		using (var browser = new Browser()) {
			var server = new Server();
			SignIn(server, google);
			var request = await browser.Redirect("code=4%2F0Ab-c&state={state}");
			await Settled(server);

			Assert.Equal(endpoint, request["url"]);
			Assert.Equal("code", request["response_type"]);
			Assert.Equal(scope, request["scope"]);
			Assert.Equal(clientId, request["client_id"]);
			Assert.Contains(request["redirect_uri"], loopbackUris);
			Assert.Matches("^[A-Za-z0-9_-]{43}$", request["state"]);
			Assert.Equal(Server.EState.STATE_SUCCESS, server.State);
			Assert.Equal("4/0Ab-c", server.Code);
			Assert.Equal(request["redirect_uri"], server.RedirectUri);
		}
	}

	[Theory]
	[InlineData(true)]
	[InlineData(false)]
	public async Task RedirectWithErrorOrWithoutCodeOrWithAnotherStateFails(bool google) {
		using (var browser = new Browser()) {
			foreach (string query in new[] { "error=access_denied&state={state}", "state={state}", "code=c&state=other" }) {
				var server = new Server();
				SignIn(server, google);
				await browser.Redirect(query);
				await Settled(server);
				Assert.Equal(Server.EState.STATE_FAIL, server.State);
				Assert.Equal("", server.Code);
			}
		}
	}

	[Fact]
	public async Task CancelStopsListeningAndALaterSignInListensAgain() {
		using (var browser = new Browser()) {
			var server = new Server();
			server.DoGoogleAuth();
			string redirectUri = (await browser.Request())["redirect_uri"];
			server.CancelAuth();
			await Settled(server);
			Assert.Equal(Server.EState.STATE_CANCELLED, server.State);
			using (var client = new WebClient { Proxy = null })
				await Assert.ThrowsAsync<WebException>(() => client.DownloadStringTaskAsync(redirectUri + "?code=c"));

			server.DoFacebookAuth();
			await browser.Redirect("code=c&state={state}");
			await Settled(server);
			Assert.Equal(Server.EState.STATE_SUCCESS, server.State);
		}
	}

	[Fact]
	public void DeviceCodeIsAnInterfacesMacAddress() {
		Server.UpdateDeviceCode();
		Assert.Matches("^[0-9A-F]{12}$", Server.DeviceCode);
		Assert.Contains(Server.DeviceCode, NetworkInterface.GetAllNetworkInterfaces().Select(n => n.GetPhysicalAddress().ToString()));
	}

	[Fact]
	public void DefaultBrowserPathComesFromTheUserChoiceElseTheMachineDefault() {
		const string userChoice = @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice";
		try {
			Assert.Equal("", Server.GetDefaultBrowserPath());

			using (var key = Registry.ClassesRoot.CreateSubKey(@"HTTP\shell\open\command"))
				key.SetValue(null, "\"/usr/lib/machine/browser\" -- \"%1\"");
			Assert.Equal("/usr/lib/machine/browser", Server.GetDefaultBrowserPath());

			using (var key = Registry.CurrentUser.CreateSubKey(userChoice))
				key.SetValue("ProgId", "TestBrowserHTML");
			using (var key = Registry.ClassesRoot.CreateSubKey(@"TestBrowserHTML\shell\open\command"))
				key.SetValue(null, "\"/opt/user/browser\" \"%1\"");
			Assert.Equal("/opt/user/browser", Server.GetDefaultBrowserPath());
		} finally {
			Registry.ClassesRoot.DeleteSubKeyTree("HTTP", false);
			Registry.ClassesRoot.DeleteSubKeyTree("TestBrowserHTML", false);
			Registry.CurrentUser.DeleteSubKeyTree(userChoice, false);
		}
	}

	[Fact]
	public void SignInWhoseBrowserCannotStartFailsWithAMessageThatClears() {
		var server = new Server();
		using (new Browser(installed: false))
			server.DoGoogleAuth();
		// The failed sign-in stays listening: free its port for the tests after this one.
		((HttpListener)typeof(Server).GetField("http", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(server)).Close();

		Assert.Equal(Server.EState.STATE_FAIL, server.State);
		Assert.NotEqual("", Server.ErrorMessage);
		Server.ClearErrorMessage();
		Assert.Equal("", Server.ErrorMessage);
	}
}
}
