using System;
using System.Diagnostics;
using System.Threading;
using LootRascalsOauth;
using LootRascalsOauthCpp;

// Does the native caller's part: signs in through Server, then through the worker, and prints what comes back.
static class Program {
	static int Main(string[] args) {
		if (args.Length != 1 || (args[0] != "google" && args[0] != "facebook")) {
			Console.Error.WriteLine("usage: Example.exe google|facebook");
			return 2;
		}
		bool google = args[0] == "google";

		Server.UpdateDeviceCode();
		Console.WriteLine("Device code: " + Server.DeviceCode);

		var server = new Server();
		if (google)
			server.DoGoogleAuth();
		else
			server.DoFacebookAuth();
		while (server.State == Server.EState.STATE_IDLE || server.State == Server.EState.STATE_PENDING
			|| server.State == Server.EState.STATE_PENDING_AWAITING_CONTEXT)
			Thread.Sleep(100);
		if (server.State == Server.EState.STATE_SUCCESS)
			Console.WriteLine("Server: {0}, code {1}, redirect URI {2}", server.State, server.Code, server.RedirectUri);
		else
			Console.WriteLine("Server: {0}: {1}", server.State, Server.ErrorMessage);

		using (var worker = new LootRascalsOauthWorker()) {
			if (google)
				worker.DoGoogleAuth();
			else
				worker.DoFacebookAuth();
			var clock = Stopwatch.StartNew();
			while (!worker.IsAuthComplete() && !worker.IsAuthFailed() && !worker.IsAuthCancelled()) {
				if (clock.Elapsed > TimeSpan.FromSeconds(60))
					worker.CancelAuth();
				Thread.Sleep(100);
			}
			Console.WriteLine("Worker: sign-in {0}", worker.IsAuthComplete() ? "complete" : worker.IsAuthFailed() ? "failed" : "cancelled");
		}
		return 0;
	}
}
