/*
 * Checks that the provider process accepts every command the app window sends. It starts a stub
 * server, writes a temporary config pointing at it, and launches the provider twice, once for each
 * stop command. Each run polls `status` until the provider answers, then confirms that an unknown
 * command gets the expected error. On the first run it also sends every app command before
 * stopping. It then asserts that the stop command returns no error and that the process exits with
 * code 0.
 */
using System.Diagnostics;
using Spools.Stubs.Server;

namespace Spools.Windows.Tests;

public sealed class AppCommandTests
{
    /// <summary>Every action the app's window sends (src/Spools.Windows.App), with the values it sends along.</summary>
    private static readonly ProviderCommand[] AppCommands =
    [
        new("status"), new("signIn"), new("cancelSignIn"), new("refresh"), new("signOut"), new("clearCache"),
        new("cacheLimit", CacheBytes: 2_000_000_000), new("restore", "drv_studio", NodeId: "nod_missing"),
        new("exportUnsent", "drv_studio"), new("discardRecovered", "drv_studio"), new("retryChanges", "drv_studio"),
        new("useServerVersion", "drv_studio"), new("dismissRecovered", UploadId: "rec_missing"),
        new("retryUpload", UploadId: "upl_missing"), new("retryMountedUpload", UploadId: "upl_missing"),
        new("cancelUpload", UploadId: "upl_missing"), new("dismissUpload", UploadId: "upl_missing"),
        new("mount", "drv_studio"), new("unmount", "drv_studio"), new("mountProxies", "drv_studio"),
        new("unmountProxies", "drv_studio"), new("checkUpdate"),
        new("uploadDestinations", "drv_studio"), new("upload", "drv_studio", SourcePath: "missing.txt", ParentId: "nod_missing"),
    ];

    [Fact]
    public async Task EveryAppActionReachesAProviderCommand()
    {
        await using var server = await StubServer.StartAsync();
        var configuration = SignInTests.Configuration(server);
        var path = Path.GetTempFileName();
        // With `$$`, only double braces are interpolation holes, so the single braces stay literal
        // JSON. `cacheBytes` works out to 64 << 20 = 67,108,864.
        File.WriteAllText(path, $$"""{"apiOrigin":"{{server.Origin}}","oauthClientId":"spools-desktop","cacheBytes":{{64 << 20}}}""");
        var client = new ProviderClient(configuration);
        try
        {
            // The provider runs as the app starts it; each of the two stops ends one run.
            foreach (var stop in new[] { "stop", "stopForUpdate" })
            {
                // Runs the provider DLL from the test output folder, passing the temp config
                // through `--config`.
                using var provider = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "Spools.Windows.Provider.dll"), "--config", path]))!;
                try
                {
                    // Retries every 100 ms, but only on `TimeoutException` or `IOException` within
                    // the first 30 s. After that, the error propagates and fails the test.
                    for (var started = DateTime.UtcNow; ; await Task.Delay(100))
                    {
                        try { await client.SendAsync(new("status"), CancellationToken.None); break; }
                        catch (Exception error) when (error is TimeoutException or IOException && DateTime.UtcNow - started < TimeSpan.FromSeconds(30)) { }
                    }
                    // Confirms the exact unknown-command message, so the `NotEqual` checks below
                    // really detect unrecognised commands.
                    Assert.Equal("Unknown provider command.", (await client.SendAsync(new("noSuchAction"), CancellationToken.None)).Error);
                    // The full command list is sent only on the `stop` run; the `stopForUpdate`
                    // run checks only that the provider shuts down.
                    if (stop == "stop")
                        foreach (var command in AppCommands)
                            Assert.NotEqual("Unknown provider command.", (await client.SendAsync(command, CancellationToken.None)).Error);
                    Assert.Null((await client.SendAsync(new(stop), CancellationToken.None, untimed: true)).Error);
                    // `WaitAsync` throws if the process has not exited within 30 s, and the
                    // `finally` block then kills it.
                    await provider.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
                    Assert.Equal(0, provider.ExitCode);
                }
                finally { if (!provider.HasExited) provider.Kill(); }
            }
        }
        finally
        {
            File.Delete(path);
            // Removes the provider data directory recursively, along with the config file deleted
            // above.
            Directory.Delete(configuration.DataDirectory, true);
        }
    }
}
