/*
 * Tests desktop sign-in, token refresh and sign-out of DesktopApi against an in-process
 * StubServer. Each test starts its own server, builds a ClientConfiguration from the server's
 * origin, and signs in through SignInAsync. SignInAsync acts as the browser by following the
 * authorization redirect to the loopback callback. The session is read back from session.json in
 * the configuration's data directory, so every test deletes that directory in a finally block.
 * Configuration and SignInAsync are internal so UploadTests can reuse them.
 */
using System.Net;
using System.Text.Json;
using System.Web;
using Spools.Stubs.Server;

namespace Spools.Windows.Tests;

public sealed class SignInTests
{
    /// <summary>
    /// 64 &lt;&lt; 20 is 67,108,864 (64 MiB), passed as the third constructor argument.
    /// </summary>
    internal static ClientConfiguration Configuration(StubServer server) => new(server.Origin, "spools-desktop", 64 << 20);

    /// <summary>Plays the browser: follows the authorization URL's redirect to the loopback callback.</summary>
    internal static async Task<DesktopApi> SignInAsync(ClientConfiguration configuration)
    {
        var api = new DesktopApi(configuration);
        var signIn = api.BeginSignIn(default);
        // Automatic redirects are off so the test can read the redirect's Location header, which
        // points at the loopback callback, and fetch it as a separate request.
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        using var approval = await browser.GetAsync(signIn.Url);
        using var callback = await browser.GetAsync(approval.Headers.Location);
        Assert.Equal(HttpStatusCode.OK, callback.StatusCode);
        // The callback's OK reply alone does not show that the session was stored, but finishing
        // Completion does; the ten-second cap turns a hang into a TimeoutException.
        await signIn.Completion.WaitAsync(TimeSpan.FromSeconds(10));
        return api;
    }

    /// <summary>
    /// Reads the saved access token straight from session.json, so tests can tell whether a refresh
    /// or sign-out changed it.
    /// </summary>
    private static string AccessToken(ClientConfiguration configuration) => JsonDocument.Parse(
        File.ReadAllText(Path.Combine(configuration.DataDirectory, "session.json"))).RootElement.GetProperty("accessToken").GetString()!;

    [Fact]
    public async Task SignInThroughTheBrowserSavesTheSession()
    {
        await using var server = await StubServer.StartAsync();
        var configuration = Configuration(server);
        try
        {
            using (var api = await SignInAsync(configuration)) Assert.True(api.SignedIn);
            // A fresh DesktopApi on the same configuration can only be signed in by loading the
            // session that the first one saved to disk.
            using (var again = new DesktopApi(configuration)) Assert.True(again.SignedIn);
            using var refused = new DesktopApi(configuration);
            var signIn = refused.BeginSignIn(default);
            // Takes redirect_uri and state from the authorization URL so the callback can be sent
            // with the right state but a wrong code.
            var query = HttpUtility.ParseQueryString(new Uri(signIn.Url).Query);
            using var browser = new HttpClient();
            // The loopback listener must answer this with 400, and Completion must fault with an
            // ApiException carrying that status.
            using var callback = await browser.GetAsync($"{query["redirect_uri"]}?code=wrong&state={query["state"]}");
            Assert.Equal(HttpStatusCode.BadRequest, callback.StatusCode);
            Assert.Equal(400, (await Assert.ThrowsAsync<ApiException>(() => signIn.Completion)).Status);
        }
        finally { Directory.Delete(configuration.DataDirectory, true); }
    }

    [Fact]
    public async Task AuthorizedCallsRefreshAnExpiredTokenOnceAndReportErrors()
    {
        await using var server = await StubServer.StartAsync();
        var configuration = Configuration(server);
        try
        {
            using var api = await SignInAsync(configuration);
            var before = AccessToken(configuration);
            // After every access token expires, the drive call still succeeds and session.json
            // holds a different token, so the client refreshed and retried.
            server.State.ExpireAccessTokens();
            var drives = (await api.GetAsync<JsonElement>("/api/organizations/org_1/storage/desktop/drives"))
                .GetProperty("drives").Deserialize<Drive[]>(ClientConfiguration.Json)!;
            Assert.Equal(["drv_studio:edit", "drv_archive:view", "drv_transfers:edit"], drives.Select(drive => $"{drive.Id}:{drive.Permission}"));
            Assert.NotEqual(before, AccessToken(configuration));
            // An unknown organization surfaces as an ApiException carrying both the HTTP status
            // and the server's error code.
            var error = await Assert.ThrowsAsync<ApiException>(() => api.GetAsync<JsonElement>("/api/organizations/org_none/storage/desktop/drives"));
            Assert.Equal((404, "organization_not_found"), (error.Status, error.Code));
            // With sessions ended on the server the refresh also fails, so the call throws 401 and
            // the client reports itself signed out.
            server.State.EndSessions();
            Assert.Equal(401, (await Assert.ThrowsAsync<ApiException>(() => api.GetAsync<JsonElement>("/api/organizations"))).Status);
            Assert.False(api.SignedIn);
        }
        finally { Directory.Delete(configuration.DataDirectory, true); }
    }

    [Fact]
    public async Task SignOutForgetsTheSessionAndRevokesIt()
    {
        await using var server = await StubServer.StartAsync();
        var configuration = Configuration(server);
        try
        {
            using var api = await SignInAsync(configuration);
            var token = AccessToken(configuration);
            // Sign-out must delete session.json and also revoke the token on the server, because
            // the old token sent with a plain HttpClient gets 401.
            await api.SignOutAsync();
            Assert.False(api.SignedIn);
            Assert.False(File.Exists(Path.Combine(configuration.DataDirectory, "session.json")));
            using var client = new HttpClient();
            client.DefaultRequestHeaders.Authorization = new("Bearer", token);
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync(server.Origin + "/api/organizations")).StatusCode);
        }
        finally { Directory.Delete(configuration.DataDirectory, true); }
    }
}
