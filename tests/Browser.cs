using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LootRascalsOauth.Tests {
// A recording browser alone on PATH: an IExplore.exe that writes the URL it is given to a file. The test
// reads the authorization request from it and sends the redirect itself. Without the script no browser
// can be started.
sealed class Browser : IDisposable {
	readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
	readonly string path = Environment.GetEnvironmentVariable("PATH");

	public Browser(bool installed = true) {
		Directory.CreateDirectory(dir);
		if (installed) {
			string script = Path.Combine(dir, "IExplore.exe");
			File.WriteAllText(script, "#!/bin/sh\necho \"$1\" > " + Path.Combine(dir, "request") + "\n");
			Process.Start("/bin/chmod", "+x " + script).WaitForExit();
		}
		Environment.SetEnvironmentVariable("PATH", dir);
	}

	// Waits for the authorization request, then requests its redirect_uri with `query`, in which
	// {state} stands for the request's state. Returns the request's parameters.
	public async Task<Dictionary<string, string>> Redirect(string query) {
		var request = await Request();
		using (var client = new WebClient { Proxy = null })
			await client.DownloadStringTaskAsync(request["redirect_uri"] + "?" + query.Replace("{state}", request["state"]));
		return request;
	}

	public async Task<Dictionary<string, string>> Request() {
		string file = Path.Combine(dir, "request");
		await Until(() => File.Exists(file) && File.ReadAllText(file).EndsWith("\n"));
		string url = File.ReadAllText(file).Trim();
		File.Delete(file);
		var request = new Uri(url).Query.TrimStart('?').Split('&').Select(p => p.Split('='))
			.ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));
		request["url"] = url.Split('?')[0];
		return request;
	}

	public static async Task Until(Func<bool> done) {
		for (int i = 0; i < 200 && !done(); i++)
			await Task.Delay(50);
		Assert.True(done());
	}

	public void Dispose() {
		Environment.SetEnvironmentVariable("PATH", path);
		Directory.Delete(dir, true);
	}
}
}
