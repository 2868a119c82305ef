using System.Threading.Tasks;
using LootRascalsOauthCpp;
using Xunit;

namespace LootRascalsOauth.Tests {
public class WorkerTests {
	static Task Settled(LootRascalsOauthWorker worker) {
		return Browser.Until(() => worker.IsAuthComplete() || worker.IsAuthFailed() || worker.IsAuthCancelled());
	}

	[Fact]
	public async Task GoogleSignInCompletes() {
		using (var browser = new Browser())
		using (var worker = new LootRascalsOauthWorker()) {
			worker.DoGoogleAuth();
			await browser.Redirect("code=c&state={state}");
			await Settled(worker);
			Assert.True(worker.IsAuthComplete());
			Assert.False(worker.IsAuthFailed());
			Assert.False(worker.IsAuthCancelled());
			worker.Dispose(); // and the using block disposes it again
		}
	}

	[Fact]
	public async Task RedirectWithAnErrorFails() {
		using (var browser = new Browser())
		using (var worker = new LootRascalsOauthWorker()) {
			worker.DoGoogleAuth();
			await browser.Redirect("error=access_denied&state={state}");
			await Settled(worker);
			Assert.True(worker.IsAuthFailed());
		}
	}

	[Fact]
	public async Task CancelWhileFacebookSignInWaitsCancels() {
		using (var browser = new Browser())
		using (var worker = new LootRascalsOauthWorker()) {
			worker.DoFacebookAuth();
			await browser.Request();
			worker.CancelAuth();
			await Settled(worker);
			Assert.True(worker.IsAuthCancelled());
		}
	}
}
}
