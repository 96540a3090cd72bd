/*
 * Tests the provider as a whole in two ways. In process, a Provider wrapper starts ProviderHost
 * polling and issues commands; as a separate dotnet process, the provider is reached through
 * ProviderClient. Run gives each test a fresh StubServer and removes the data directory
 * afterwards. SignedInAsync saves a session first, so a new host fills its three-Drive list from
 * the server on its own. Mounted Drives are driven with text commands over a pipe named after the
 * mount letter, and Until polls every 20 ms for up to 30 seconds of wall-clock time.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Text;
using Spools.Stubs.Server;
using Spools.Windows.Provider;

namespace Spools.Windows.Tests;

/// <summary>
/// The provider (issue 3): ProviderHost and its polling as Program runs them, commands through
/// ExecuteAsync, connected Drives through the Dokan stand-in's pipe, against the stand-in server.
/// </summary>
public sealed class ProviderTests
{
    /// <summary>The host with its polling, as Program joins them; disposing stops both and unmounts.</summary>
    sealed class Provider : IAsyncDisposable
    {
        /// <summary>
        /// Cancelling this token stops polling. The polling task is kept so DisposeAsync can wait
        /// for it.
        /// </summary>
        readonly CancellationTokenSource lifetime = new();
        readonly Task polling;
        public readonly ProviderHost Host;

        public Provider(ClientConfiguration configuration)
        {
            Host = new(configuration);
            // Polling starts in the constructor, before any command is run.
            polling = Host.PollAsync(lifetime.Token);
        }

        /// <summary>
        /// The request is positional: action, then Drive id, then cache size, each optional after
        /// the action.
        /// </summary>
        public Task<ProviderReply> RunAsync(string action, string? driveId = null, long? cacheBytes = null) =>
            Host.ExecuteAsync(new(action, driveId, cacheBytes));

        public DriveStatus Drive(string id) => Host.Status.Drives.Single(drive => drive.Drive.Id == id);

        /// <summary>Sends a (un)mount command and waits until its Drive settled the request.</summary>
        public async Task<DriveStatus> SettleAsync(string action, string driveId)
        {
            var reply = await RunAsync(action, driveId);
            Assert.Null(reply.Error);
            // A command's reply comes back before the Drive acts on it. The Drive's Settled
            // counter reaching the reply's request number means it has handled that request.
            await Until(() => Drive(driveId).Settled >= reply.Request);
            return Drive(driveId);
        }

        public async ValueTask DisposeAsync()
        {
            lifetime.Cancel();
            // The cancellation surfacing from the polling task is expected and swallowed; any
            // other exception fails the test. The host is disposed only after polling has ended.
            try { await polling; } catch (OperationCanceledException) { }
            await Host.DisposeAsync();
        }
    }

    /// <summary>Runs a test against a fresh stand-in server and deletes the provider's data folder after it.</summary>
    static async Task Run(Func<StubServer, ClientConfiguration, Task> test)
    {
        await using var server = await StubServer.StartAsync();
        var configuration = SignInTests.Configuration(server);
        try { await test(server, configuration); }
        finally { if (Directory.Exists(configuration.DataDirectory)) Directory.Delete(configuration.DataDirectory, true); }
    }

    /// <summary>Signs in once (the saved session), then starts the provider with its Drive list filled.</summary>
    static async Task<Provider> SignedInAsync(ClientConfiguration configuration)
    {
        (await SignInTests.SignInAsync(configuration)).Dispose();
        return await RestartAsync(configuration);
    }

    static async Task<Provider> RestartAsync(ClientConfiguration configuration)
    {
        var provider = new Provider(configuration);
        // The StubServer offers three Drives, so a full list means the saved session was used.
        await Until(() => provider.Host.Status.Drives.Length == 3);
        return provider;
    }

    static async Task Until(Func<bool> done)
    {
        for (var waited = Stopwatch.StartNew(); !done(); await Task.Delay(20))
            if (waited.Elapsed > TimeSpan.FromSeconds(30)) throw new TimeoutException();
    }

    /// <summary>One command to a mounted file system through the Dokan stand-in's pipe; the reply up to its ok/error line.</summary>
    static async Task<string> Dokan(string mountPoint, string command)
    {
        // The pipe is named from the mount point's first character, so "Z:\\" gives "dokan-Z".
        await using var pipe = new NamedPipeClientStream("dokan-" + mountPoint[0]);
        await pipe.ConnectAsync(5000);
        using var reader = new StreamReader(pipe);
        await using var writer = new StreamWriter(pipe) { AutoFlush = true };
        await writer.WriteLineAsync(command);
        var reply = new StringBuilder();
        while (await reader.ReadLineAsync() is { } line)
            if (reply.Append(line).Append('\n') is var _ && (line == "ok" || line.StartsWith("error "))) break;
        return reply.ToString();
    }

    /// <summary>
    /// Gives a unique path without creating the file; get commands write to it.
    /// </summary>
    static string Temporary() => Path.Combine(Path.GetTempPath(), "spools-read-" + Guid.NewGuid().ToString("N"));

    /// <summary>Starts the provider as its own process, as the README does, with a configuration file for this server.</summary>
    static Process StartProcess(StubServer server, string file, string? build = null)
    {
        // The provider process reads this server's origin and a 64 MiB cache from the file.
        File.WriteAllText(file, $$"""{"apiOrigin":"{{server.Origin}}","oauthClientId":"spools-desktop","cacheBytes":67108864}""");
        // build selects another output folder; by default the provider comes from this test's own
        // output.
        return Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(build ?? AppContext.BaseDirectory, "Spools.Windows.Provider.dll"), "--config", file]))!;
    }

    /// <summary>
    /// The caller's file path, taken three levels up, is the folder holding src.
    /// </summary>
    static string ProjectRoot([CallerFilePath] string path = "") => Path.GetFullPath(Path.Combine(path, "../../.."));

    /// <summary>The provider process's status, once its pipe answers.</summary>
    static async Task<ProviderReply> FirstStatusAsync(ProviderClient client)
    {
        // Up to 100 retries 100 ms apart while the process starts; the 101st failure propagates.
        for (var tries = 0; ; tries++)
            try { return await client.SendAsync(new("status"), default); }
            catch (Exception) when (tries < 100) { await Task.Delay(100); }
    }

    [Fact]
    public Task StatusIsSignedOutAndASecondStartRunsNoSecondProviderThenStopExitsZero() => Run(async (server, configuration) =>
    {
        var file = Path.GetTempFileName();
        using var first = StartProcess(server, file);
        try
        {
            var client = new ProviderClient(configuration);
            var status = await FirstStatusAsync(client);
            // The status comes from the first process, which has no saved session.
            Assert.Equal((first.Id, false), (status.Status.ProcessId, status.Status.SignedIn));
            using var second = StartProcess(server, file);
            // The second start finds the first running and exits with code 0 without taking over.
            await second.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
            Assert.Equal(0, second.ExitCode);
            // A stop sent over the pipe ends the first process with code 0.
            Assert.Null((await client.SendAsync(new("stop"), default)).Error);
            await first.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
            Assert.Equal(0, first.ExitCode);
        }
        finally { if (!first.HasExited) first.Kill(); File.Delete(file); }
    });

    [Fact]
    public Task AProviderBuiltWithACrashDsnStartsWithCrashReportingOn() => Run(async (server, configuration) =>
    {
        var artifacts = Directory.CreateTempSubdirectory().FullName;
        var file = Path.GetTempFileName();
        try
        {
            // Builds the provider into its own artifacts folder. The crash DSN property points at
            // this server, with "key" inserted as user info and project 1.
            using (var build = Process.Start(new ProcessStartInfo("dotnet", ["build", Path.Combine(ProjectRoot(), "src", "Spools.Windows.Provider"), "-v", "q",
                "--artifacts-path", artifacts, "-p:SpoolsCrashDsn=" + server.Origin.Replace("://", "://key@") + "/1"]))!)
            {
                await build.WaitForExitAsync();
                Assert.Equal(0, build.ExitCode);
            }
            // Two runs of an earlier start: the newer one's metadata is too large, the older one holds a crash.
            var runs = Path.Combine(configuration.DataDirectory, "crash-capture", "provider");
            // Two earlier runs: a newer one whose run.json has 5000 spaces appended, and a valid
            // one a minute older. Both hold a crash envelope.
            foreach (var (metadata, written) in new[] { (new string(' ', 5000), DateTime.UtcNow), ("", DateTime.UtcNow.AddMinutes(-1)) })
            {
                var folder = Directory.CreateDirectory(Path.Combine(runs, Guid.NewGuid().ToString("N"))).FullName;
                File.WriteAllText(Path.Combine(folder, "run.json"), $$"""{"Release":"spools-windows@1.0","StartedAt":"{{DateTimeOffset.UtcNow:O}}"}""" + metadata);
                File.WriteAllBytes(Path.Combine(folder, "managed.envelope"), CrashReportTests.Envelope(Guid.NewGuid()));
                // Folder times are set after the files are written, since writing the files
                // changes them.
                Directory.SetLastWriteTimeUtc(folder, written);
            }
            // Starts the freshly built provider from the artifacts' debug output.
            using (var provider = StartProcess(server, file, Path.Combine(artifacts, "bin", "Spools.Windows.Provider", "debug")))
                try
                {
                    await FirstStatusAsync(new ProviderClient(configuration));
                    // The invalid run is dropped and the crashed one still reaches the server.
                    await Until(() => server.State.CrashEnvelopes.Length == 1 && Directory.GetDirectories(runs).Length == 1);
                }
                finally { provider.Kill(); }
            // The provider's log records that crash reporting started.
            Assert.Contains("crash_reporting_started", File.ReadAllText(Path.Combine(configuration.DataDirectory, "provider.jsonl")));
        }
        finally { Directory.Delete(artifacts, true); File.Delete(file); }
    });

    [Fact]
    public Task AProviderProcessKeepsReadingATwoBlockFileAsTheCacheIsClearedAndStillAnswers() => Run(async (server, configuration) =>
    {
        (await SignInTests.SignInAsync(configuration)).Dispose();
        // 1 MiB plus 4096 bytes, just past one 1 MiB block, so reads span two blocks.
        var bytes = new byte[(1 << 20) + 4096];
        new Random(2).NextBytes(bytes);
        server.State.WriteFile("drv_studio", "two.bin", bytes);
        var file = Path.GetTempFileName();
        var local = Temporary();
        using var provider = StartProcess(server, file);
        try
        {
            var client = new ProviderClient(configuration);
            await FirstStatusAsync(client);
            // Mount is retried until the provider accepts it. Each poll blocks on the reply
            // through Result.
            await Until(() => client.SendAsync(new("mount", "drv_studio"), default).Result.Error is null);
            await Until(() => client.SendAsync(new("status"), default).Result.Status.Drives.Any(drive => drive.State == "connected"));
            // Three hundred rounds, each clearing the cache before reading the file again. Every
            // read must return the exact bytes.
            for (var read = 0; read < 300; read++)
            {
                Assert.Null((await client.SendAsync(new("clearCache"), default).WaitAsync(TimeSpan.FromSeconds(30))).Error);
                Assert.EndsWith("ok\n", await Dokan("Z:\\", $"get \\two.bin {local}").WaitAsync(TimeSpan.FromSeconds(30)));
                Assert.Equal(bytes, File.ReadAllBytes(local));
            }
            // The process must still answer stop after the loop, and then exit.
            Assert.Null((await client.SendAsync(new("stop"), default).WaitAsync(TimeSpan.FromSeconds(30))).Error);
            await provider.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
        }
        finally { if (!provider.HasExited) provider.Kill(); File.Delete(file); File.Delete(local); }
    });

    [Fact]
    public Task SignsInCancelsASignInAndSignsOut() => Run(async (server, configuration) =>
    {
        await using var provider = new Provider(configuration);
        // Until it is cancelled, the sign-in started here shows as SigningIn.
        Assert.NotNull((await provider.RunAsync("signIn")).AuthorizationUrl);
        Assert.True(provider.Host.Status.SigningIn);
        Assert.Null((await provider.RunAsync("cancelSignIn")).Error);
        Assert.False(provider.Host.Status.SigningIn);
        // Redirects are off, so approval is completed by a second GET of the Location header.
        using (var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
        using (var approval = await browser.GetAsync((await provider.RunAsync("signIn")).AuthorizationUrl))
            (await browser.GetAsync(approval.Headers.Location)).EnsureSuccessStatusCode();
        await Until(() => provider.Host.Status.Drives.Length == 3);
        Assert.True(provider.Host.Status.SignedIn);
        Assert.Equal("connected", (await provider.SettleAsync("mount", "drv_studio")).State);
        var reply = await provider.RunAsync("signOut");
        // Sign-out leaves no error, no session and an empty Drive list, and the Z: mount is gone.
        Assert.Equal((null, false, 0), (reply.Error, reply.Status.SignedIn, reply.Status.Drives.Length));
        Assert.False(Directory.Exists("Z:\\"));
    });

    [Fact]
    public Task AFreshSignInAfterTheServerForgotTheSessionReconnectsTheSavedDrive() => Run(async (server, configuration) =>
    {
        await using var provider = await SignedInAsync(configuration);
        Assert.Equal("Z:\\", (await provider.SettleAsync("mount", "drv_studio")).MountPoint);
        // The server is stopped and, after two seconds, started at the same origin with fresh
        // state, so it no longer knows the session.
        await server.DisposeAsync();
        await Task.Delay(TimeSpan.FromSeconds(2));
        await using var restarted = await StubServer.StartAsync(server.Origin);
        // The host notices the lost session, signs out and removes Z:.
        await Until(() => !provider.Host.Status.SignedIn && !Directory.Exists("Z:\\"));
        using (var browser = new HttpClient())
            (await browser.GetAsync((await provider.RunAsync("signIn")).AuthorizationUrl)).EnsureSuccessStatusCode();
        // After a new sign-in, the Drive saved before reconnects at Z: without a mount command.
        await Until(() => provider.Host.Status.Drives.Any(drive => drive is { State: "connected", MountPoint: "Z:\\" }));
    });

    [Fact]
    public Task RefreshDropsADriveRemovedOnTheServerAndDisconnectsIt() => Run(async (server, configuration) =>
    {
        await using var provider = await SignedInAsync(configuration);
        var mountPoint = (await provider.SettleAsync("mount", "drv_studio")).MountPoint;
        server.State.RemoveDrive("drv_studio");
        // refresh reloads the Drive list, so the removed Drive disappears and its mount is taken
        // down.
        Assert.Null((await provider.RunAsync("refresh")).Error);
        Assert.DoesNotContain(provider.Host.Status.Drives, drive => drive.Drive.Id == "drv_studio");
        await Until(() => !Directory.Exists(mountPoint));
    });

    [Fact]
    public Task ConnectsAtZReconnectsAfterARestartAndForgetsOnDisconnect() => Run(async (server, configuration) =>
    {
        await using (var provider = await SignedInAsync(configuration))
        {
            // An id the server does not offer is refused.
            Assert.NotNull((await provider.RunAsync("mount", "drv_none")).Error);
            var connected = await provider.SettleAsync("mount", "drv_studio");
            Assert.Equal(("connected", "Z:\\"), (connected.State, connected.MountPoint));
            // The letter file records the connection as Drive id to letter.
            Assert.Equal("""{"drv_studio":"Z"}""", File.ReadAllText(Path.Combine(configuration.DataDirectory, "drive-letters.json")));
        }
        // Disposing the provider removes its mount.
        Assert.False(Directory.Exists("Z:\\"));
        await using (var provider = await RestartAsync(configuration))
        {
            // The restarted host reconnects from the letter file by itself.
            await Until(() => provider.Drive("drv_studio").State == "connected");
            Assert.Equal("Z:\\", provider.Drive("drv_studio").MountPoint);
            // Unmounting forgets the Drive, so the next restart leaves it disconnected.
            Assert.Equal("disconnected", (await provider.SettleAsync("unmount", "drv_studio")).State);
        }
        await using (var provider = await RestartAsync(configuration))
        {
            Assert.Equal("disconnected", provider.Drive("drv_studio").State);
            // Both activity messages survive two restarts.
            var activity = provider.Host.Status.Activity.Select(item => item.Message).ToArray();
            Assert.Contains("Connected Studio at Z:\\.", activity);
            Assert.Contains("Disconnected Studio.", activity);
        }
    });

    [Fact]
    public Task BrowsesTheServersFoldersAndIdentity() => Run(async (server, configuration) =>
    {
        await using var provider = await SignedInAsync(configuration);
        var z = (await provider.SettleAsync("mount", "drv_studio")).MountPoint!;
        server.State.WriteFile("drv_studio", "Projects/plan.txt", "plan"u8.ToArray());
        // Each ls line is name, size and f or d. Projects sorts between footage.bin and
        // readme.txt, so the order ignores case.
        Assert.Equal("clip.mov\t1500000\tf\nfootage.bin\t9000000\tf\nProjects\t0\td\nreadme.txt\t29\tf\nok\n",
            await Dokan(z, "ls \\"));
        // plan.txt is written after the mount, so this waits until the listing picks it up.
        await Until(() => Dokan(z, "ls \\Projects").Result == "plan.txt\t4\tf\nok\n");
        Assert.StartsWith("\\readme.txt\t29\tf\t", await Dokan(z, "stat \\readme.txt"));
        var local = Temporary();
        try
        {
            // Reading this named stream of readme.txt returns its node id as text.
            Assert.EndsWith("ok\n", await Dokan(z, $"get \\readme.txt:studio.elrerex.node-id {local}"));
            Assert.Equal(server.State.NodeAt("drv_studio", "readme.txt")!.Id, File.ReadAllText(local));
        }
        finally { File.Delete(local); }
    });

    [Fact]
    public Task ReadsFilesThroughTheCacheAndChangesItsLimit() => Run(async (server, configuration) =>
    {
        await using var provider = await SignedInAsync(configuration);
        var z = (await provider.SettleAsync("mount", "drv_studio")).MountPoint!;
        var local = Temporary();
        try
        {
            foreach (var name in new[] { "readme.txt", "footage.bin" })
            {
                Assert.EndsWith("ok\n", await Dokan(z, $"get \\{name} {local}"));
                Assert.Equal(server.State.FileBytes("drv_studio", name), File.ReadAllBytes(local));
            }
            // The second get of footage.bin must be served from cache, so the server's range byte
            // count stays the same.
            var served = server.State.RangeBytesServed;
            Assert.EndsWith("ok\n", await Dokan(z, $"get \\footage.bin {local}"));
            Assert.Equal(served, server.State.RangeBytesServed);
            Assert.True(provider.Host.Status.CacheBytes > 0);
            // 32 MiB is accepted as the new limit, while 1 byte is refused.
            Assert.Equal(32L << 20, (await provider.RunAsync("cacheLimit", cacheBytes: 32L << 20)).Status.CacheLimitBytes);
            Assert.NotNull((await provider.RunAsync("cacheLimit", cacheBytes: 1)).Error);
            // Clearing leaves the cache empty.
            Assert.Equal(0, (await provider.RunAsync("clearCache")).Status.CacheBytes);
        }
        finally { File.Delete(local); }
    });

    [Fact]
    public Task RefusesWritesOnAViewOnlyDriveAndReportsFreeSpace() => Run(async (server, configuration) =>
    {
        await using var provider = await SignedInAsync(configuration);
        var mountPoint = (await provider.SettleAsync("mount", "drv_archive")).MountPoint!;
        var local = Temporary();
        File.WriteAllText(local, "new");
        // A view-only Drive refuses a new file with AccessDenied.
        try { Assert.Equal("error AccessDenied\n", await Dokan(mountPoint, $"put {local} \\new.txt")); }
        finally { File.Delete(local); }
        var usage = server.State.Organization("org_1")!;
        var free = usage.LimitBytes - server.State.UsedBytes("org_1");
        // The first line of df starts with 0, the organization's limit and its free bytes.
        Assert.StartsWith($"0\t{usage.LimitBytes}\t{free}\n", await Dokan(mountPoint, "df"));
    });

    [Fact]
    public Task MountsProxiesThatServeTheMovAsMp4() => Run(async (server, configuration) =>
    {
        await using var provider = await SignedInAsync(configuration);
        await provider.SettleAsync("mount", "drv_studio");
        // The proxy view of Studio is mounted at Y:.
        var proxies = (await provider.SettleAsync("mountProxies", "drv_studio")).ProxyMountPoint!;
        Assert.Equal("Y:\\", proxies);
        // clip.mov lists as clip.mp4 with the same size, and reading it returns the .mov's bytes.
        await Until(() => Dokan(proxies, "ls \\").Result.Contains("clip.mp4\t1500000\tf\n"));
        var local = Temporary();
        try
        {
            Assert.EndsWith("ok\n", await Dokan(proxies, $"get \\clip.mp4 {local}"));
            Assert.Equal(server.State.FileBytes("drv_studio", "clip.mov"), File.ReadAllBytes(local));
        }
        finally { File.Delete(local); }
        // Unmounting the proxies clears their mount point and removes Y:.
        Assert.Null((await provider.SettleAsync("unmountProxies", "drv_studio")).ProxyMountPoint);
        Assert.False(Directory.Exists(proxies));
    });

    [Fact]
    public Task AStopThatCannotDisconnectADriveKeepsRunningAndReconnectsTheOthers() => Run(async (server, configuration) =>
    {
        // The provider is not disposed automatically, because its disposal is checked to throw at
        // the end.
        var provider = await SignedInAsync(configuration);
        var z = (await provider.SettleAsync("mount", "drv_studio")).MountPoint!;
        var y = (await provider.SettleAsync("mount", "drv_archive")).MountPoint!;
        // Y: is taken away outside the provider, so the stop's own removal of it fails.
        Assert.True(new DokanNet.Dokan(new DokanNet.Logging.NullLogger()).RemoveMountPoint(y));
        Assert.NotNull((await provider.RunAsync("stop")).Error);
        // The failed stop leaves the host running, and Studio is connected again and still
        // answers.
        Assert.False(provider.Host.Stopping);
        await Until(() => provider.Drive("drv_studio").State == "connected");
        Assert.EndsWith("ok\n", await Dokan(z, "ls \\"));
        await provider.SettleAsync("unmount", "drv_studio");
        // Y: still cannot be removed, so the host's own disposal reports it.
        await Assert.ThrowsAsync<IOException>(() => provider.DisposeAsync().AsTask());
    });

    [Fact]
    public Task ADeletionPendingWhenTheProviderIsKilledIsSentAfterARestart() => Run(async (server, configuration) =>
    {
        (await SignInTests.SignInAsync(configuration)).Dispose();
        var readme = server.State.NodeAt("drv_studio", "readme.txt")!;
        var file = Path.GetTempFileName();
        using (var process = StartProcess(server, file))
            try
            {
                var client = new ProviderClient(configuration);
                await FirstStatusAsync(client);
                await Until(() => client.SendAsync(new("mount", "drv_studio"), default).Result.Error is null);
                await Until(() => client.SendAsync(new("status"), default).Result.Status.Drives.Any(drive => drive.State == "connected"));
                // A program holds the file open, sharing delete, so the deletion waits for its close.
                Assert.Equal("ok\n", await Dokan("Z:\\", "open \\readme.txt ReadWrite,Delete"));
                Assert.Equal("ok\n", await Dokan("Z:\\", "rm \\readme.txt"));
                // The provider is killed while the deletion is still waiting.
                process.Kill();
                await process.WaitForExitAsync();
            }
            finally { if (!process.HasExited) process.Kill(); File.Delete(file); }
        await using var restarted = new Provider(configuration);
        // A new in-process provider sends the pending deletion after the restart.
        await Until(() => server.State.Node(readme.Id)!.Deleted);
    });

    [Fact]
    public Task AnOpenFileBlocksAnUpdateButNotAStop() => Run(async (server, configuration) =>
    {
        await using var provider = await SignedInAsync(configuration);
        var z = (await provider.SettleAsync("mount", "drv_studio")).MountPoint!;
        // The file stays open until the close command below.
        Assert.Equal("ok\n", await Dokan(z, "open \\readme.txt"));
        Assert.True((await provider.RunAsync("checkUpdate")).UpdateBlocked);
        // stopForUpdate is refused while the file is open, and Studio stays connected.
        var refused = await provider.RunAsync("stopForUpdate");
        Assert.True(refused.UpdateBlocked);
        Assert.NotNull(refused.Error);
        Assert.Equal("connected", provider.Drive("drv_studio").State);
        Assert.Equal("ok\n", await Dokan(z, "close \\readme.txt"));
        // After the close, nothing blocks an update.
        Assert.False((await provider.RunAsync("checkUpdate")).UpdateBlocked);
        // The stop disconnects Studio and removes its mount point.
        var stopped = await provider.RunAsync("stop");
        Assert.Null(stopped.Error);
        Assert.True(provider.Host.Stopping);
        Assert.Equal("disconnected", stopped.Status.Drives.Single(drive => drive.Drive.Id == "drv_studio").State);
        Assert.False(Directory.Exists(z));
    });
}
