/*
 * Runs uploads of local files and folders end to end, either through ProviderHost commands or
 * directly through UploadQueue with a DesktopApi and BlockCache. Progress is observed by polling
 * Status with Until until a row reaches a final state. The server's State is then checked for
 * stored bytes, received chunks and parts, or missing nodes. Each test writes files into a fresh
 * temporary Shots folder and removes that folder and the client's data directory in finally. The
 * last test replaces the server with a raw HttpListener that returns a malformed batch reply.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Spools.Stubs.Server;
using Spools.Windows.Provider;

namespace Spools.Windows.Tests;

/// <summary>
/// Uploads of local files (issue 4), through ProviderHost and UploadQueue against the stand-in server.
/// </summary>
public sealed class UploadTests
{
    /// <summary>
    /// Built by hand so UploadQueue tests can enqueue without a drive list; its ids match the
    /// server's drv_transfers in org_1.
    /// </summary>
    static readonly Drive Transfers = new("drv_transfers", "org_1", "Transfers", "Transfers", "edit");

    /// <summary>
    /// This client follows redirects automatically, so a single GET reaches the loopback callback,
    /// which must succeed before Completion is awaited.
    /// </summary>
    static async Task SignInAsync(DesktopApi api)
    {
        var signIn = api.BeginSignIn(CancellationToken.None);
        using var browser = new HttpClient();
        (await browser.GetAsync(signIn.Url)).EnsureSuccessStatusCode();
        await signIn.Completion;
    }

    /// <summary>
    /// The signIn reply carries the authorization URL; the host counts as ready once its status
    /// lists at least one drive.
    /// </summary>
    static async Task<ProviderHost> SignedInHostAsync(ClientConfiguration configuration)
    {
        var host = new ProviderHost(configuration);
        using var browser = new HttpClient();
        (await browser.GetAsync((await host.ExecuteAsync(new("signIn"))).AuthorizationUrl)).EnsureSuccessStatusCode();
        await Until(() => host.Status.Drives.Length > 0);
        return host;
    }

    /// <summary>
    /// Polls every 20 ms and throws TimeoutException once the counted wait passes 60,000 ms; time
    /// spent inside done() is not counted.
    /// </summary>
    static async Task Until(Func<bool> done)
    {
        for (var waited = 0; !done(); waited += 20)
        {
            if (waited > 60_000) throw new TimeoutException();
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// Uses a unique temp parent, so each source folder is always named Shots. Each file's Random
    /// is seeded with its length, so its contents are repeatable.
    /// </summary>
    static string Folder(params (string Name, int Length)[] files)
    {
        var path = Path.Combine(Path.GetTempPath(), "spools-upload-" + Guid.NewGuid().ToString("N"), "Shots");
        Directory.CreateDirectory(path);
        foreach (var (name, length) in files)
        {
            var bytes = new byte[length];
            new Random(length).NextBytes(bytes);
            File.WriteAllBytes(Path.Combine(path, name), bytes);
        }
        return path;
    }

    static void Clean(ClientConfiguration configuration, string folder)
    {
        // Deletes the unique parent directory, not just Shots.
        Directory.Delete(Path.GetDirectoryName(folder)!, true);
        if (Directory.Exists(configuration.DataDirectory)) Directory.Delete(configuration.DataDirectory, true);
    }

    [Fact]
    public async Task UploadsAFolderIntoAChosenFolderByChunksAndByParts()
    {
        await using var server = await StubServer.StartAsync();
        var configuration = SignInTests.Configuration(server);
        // large.bin is (9 << 20) + 123 = 9,437,307 bytes and small.txt is 5 bytes.
        var folder = Folder(("small.txt", 5), ("large.bin", (9 << 20) + 123));
        try
        {
            await using var host = await SignedInHostAsync(configuration);
            foreach (var driveId in new[] { "drv_studio", "drv_transfers" })
            {
                var destinations = (await host.ExecuteAsync(new("uploadDestinations", driveId))).UploadDestinations!;
                var parent = destinations.SingleOrDefault(destination => destination.Name == "Projects");
                // Only drv_studio must offer a Projects destination; on drv_transfers parent stays
                // null and the folder lands at the root, which decides the path prefix below.
                Assert.Equal(driveId == "drv_studio", parent != null);
                var reply = await host.ExecuteAsync(new("upload", driveId, SourcePath: folder, ParentId: parent?.Id));
                Assert.Null(reply.Error);
                var id = reply.Status.Uploads.Single(upload => upload.DriveName == server.State.Drive(driveId)!.Name).Id;
                await Until(() => host.Status.Uploads.Single(upload => upload.Id == id).State is "completed" or "failed");
                Assert.Equal("completed", host.Status.Uploads.Single(upload => upload.Id == id).State);
                var prefix = parent == null ? "Shots/" : "Projects/Shots/";
                foreach (var name in new[] { "small.txt", "large.bin" })
                    Assert.Equal(File.ReadAllBytes(Path.Combine(folder, name)), server.State.FileBytes(driveId, prefix + name));
            }
            // (9 << 20) + 128 is 9,437,312 bytes, 5 more than large.bin, and the test also needs
            // at least three chunks.
            Assert.True(server.State.ChunksReceived >= 3 && server.State.PartBytesReceived == (9 << 20) + 128);
        }
        finally { Clean(configuration, folder); }
    }

    [Fact]
    public async Task CancelAbortsTheServerSessionAndDismissRemovesTheRow()
    {
        await using var server = await StubServer.StartAsync();
        var configuration = SignInTests.Configuration(server);
        // A 256 MiB file keeps the upload running while part bytes arrive, so cancel meets a live
        // server session.
        var folder = Folder(("huge.bin", 256 << 20));
        try
        {
            await using var host = await SignedInHostAsync(configuration);
            var id = (await host.ExecuteAsync(new("upload", "drv_transfers", SourcePath: folder))).Status.Uploads.Single().Id;
            // PartBytesReceived is a 64-bit counter updated by server threads, so it is read
            // atomically.
            await Until(() => Interlocked.Read(ref server.State.PartBytesReceived) > 0);
            Assert.Null((await host.ExecuteAsync(new("cancelUpload", UploadId: id))).Error);
            await Until(() => host.Status.Uploads.Single().State is "cancelled" or "completed" or "failed");
            Assert.Equal("cancelled", host.Status.Uploads.Single().State);
            // The persisted job in uploads/<id>.json records a server session per entry. After
            // cancel, the session of entry 1 must answer 404 and no huge.bin node may exist.
            var job = JsonDocument.Parse(File.ReadAllText(Path.Combine(configuration.DataDirectory, "uploads", id + ".json")));
            var session = job.RootElement.GetProperty("entries")[1].GetProperty("session").GetString();
            using var api = new DesktopApi(configuration);
            var gone = await Assert.ThrowsAsync<ApiException>(() =>
                api.GetAsync<JsonElement>($"/api/organizations/org_1/storage/uploads/{session}?driveId=drv_transfers"));
            Assert.Equal(404, gone.Status);
            Assert.Null(server.State.NodeAt("drv_transfers", "Shots/huge.bin"));
            Assert.Empty((await host.ExecuteAsync(new("dismissUpload", UploadId: id))).Status.Uploads);
        }
        finally { Clean(configuration, folder); }
    }

    [Fact]
    public async Task AnUploadOntoATakenNameFailsWithTheConflictAndCancelAndDismissRemoveTheRow()
    {
        await using var server = await StubServer.StartAsync();
        var configuration = SignInTests.Configuration(server);
        var folder = Folder(("small.txt", 5));
        try
        {
            await using var host = await SignedInHostAsync(configuration);
            foreach (var driveId in new[] { "drv_studio", "drv_transfers" })
            {
                // Pre-writing small.txt at the drive root makes the upload hit a taken name, which
                // must fail with HTTP 409. Cancel on the failed row still succeeds, and dismiss
                // empties the list, so each drive iteration starts with a single row.
                server.State.WriteFile(driveId, "small.txt", "taken"u8.ToArray());
                var id = (await host.ExecuteAsync(new("upload", driveId, SourcePath: Path.Combine(folder, "small.txt")))).Status.Uploads.Single().Id;
                await Until(() => host.Status.Uploads.Single().State is "failed" or "completed");
                Assert.Contains("HTTP 409", host.Status.Uploads.Single().Error);
                Assert.Null((await host.ExecuteAsync(new("cancelUpload", UploadId: id))).Error);
                await Until(() => host.Status.Uploads.Single().State is "cancelled" or "failed");
                Assert.Empty((await host.ExecuteAsync(new("dismissUpload", UploadId: id))).Status.Uploads);
            }
        }
        finally { Clean(configuration, folder); }
    }

    [Fact]
    public async Task StorageFullFailsWithTheQuotaMessageAndRetryCompletesAfterTheLimitIsRaised()
    {
        await using var server = await StubServer.StartAsync();
        var configuration = SignInTests.Configuration(server);
        var folder = Folder(("large.bin", 9 << 20));
        try
        {
            await using var host = await SignedInHostAsync(configuration);
            var organization = server.State.Organization("org_1")!;
            var limit = organization.LimitBytes;
            // Caps the organization at current usage plus 1 MiB, so the 9 MiB file exceeds the
            // quota and fails with HTTP 402; the old limit is restored before retryUpload.
            organization.LimitBytes = server.State.UsedBytes("org_1") + (1 << 20);
            var id = (await host.ExecuteAsync(new("upload", "drv_studio", SourcePath: folder))).Status.Uploads.Single().Id;
            await Until(() => host.Status.Uploads.Single().State is "failed" or "completed");
            Assert.Contains("HTTP 402", host.Status.Uploads.Single().Error);
            organization.LimitBytes = limit;
            Assert.Null((await host.ExecuteAsync(new("retryUpload", UploadId: id))).Error);
            // Stopping on retrying as well makes a stuck retry fail the assertion below instead of
            // timing out.
            await Until(() => host.Status.Uploads.Single().State is "completed" or "failed" or "retrying");
            Assert.Equal("completed", host.Status.Uploads.Single().State);
            Assert.Equal(9 << 20, server.State.FileBytes("drv_studio", "Shots/large.bin")!.Length);
        }
        finally { Clean(configuration, folder); }
    }

    [Fact]
    public async Task AQueuedUploadSurvivesARestartAndCompletes()
    {
        await using var server = await StubServer.StartAsync();
        var configuration = SignInTests.Configuration(server);
        var folder = Folder(("clip.bin", 3 << 20));
        try
        {
            // The queue is filled before any sign-in, so the job can only stay queued. A second
            // queue over the same data directory must then restore it through Load and finish it
            // after Wake.
            using var api = new DesktopApi(configuration);
            var cache = new BlockCache(configuration, api);
            await using (var before = new UploadQueue(configuration, api, cache))
            {
                before.Load();
                await before.EnqueueAsync(Transfers, folder, null);
                Assert.Equal("queued", before.Status.Single().State);
            }
            await SignInAsync(api);
            await using var after = new UploadQueue(configuration, api, cache);
            after.Load();
            after.Wake();
            await Until(() => after.Status.Single().State is "completed" or "failed");
            Assert.Equal(File.ReadAllBytes(Path.Combine(folder, "clip.bin")), server.State.FileBytes("drv_transfers", "Shots/clip.bin"));
        }
        finally { Clean(configuration, folder); }
    }

    [Fact]
    public async Task ASourceChangedAfterItWasSelectedFailsWithTheSourceChangedError()
    {
        await using var server = await StubServer.StartAsync();
        var configuration = SignInTests.Configuration(server);
        var folder = Folder(("clip.bin", 1000));
        try
        {
            using var api = new DesktopApi(configuration);
            await using var queue = new UploadQueue(configuration, api, new BlockCache(configuration, api));
            queue.Load();
            await queue.EnqueueAsync(Transfers, folder, null);
            // Changing the file after it was enqueued must fail with the same message as a
            // source_changed PublishedFileException and create no node.
            File.AppendAllText(Path.Combine(folder, "clip.bin"), "more");
            await SignInAsync(api);
            queue.Wake();
            await Until(() => queue.Status.Single().State is "failed" or "completed");
            Assert.Equal(new PublishedFileException(null, "source_changed").Message, queue.Status.Single().Error);
            Assert.Null(server.State.NodeAt("drv_transfers", "Shots/clip.bin"));
        }
        finally { Clean(configuration, folder); }
    }

    [Fact]
    public async Task ABatchReplyWhoseResultsDoNotMatchTheRequestFailsTheUpload()
    {
        // Binding port 0 picks a free loopback port, which is then released for HttpListener to
        // use.
        var port = new TcpListener(IPAddress.Loopback, 0);
        port.Start();
        var origin = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}";
        port.Stop();
        using var fake = new HttpListener { Prefixes = { origin + "/" } };
        fake.Start();
        _ = Task.Run(async () =>
        {
            while (fake.IsListening)
            {
                var context = await fake.GetContextAsync();
                // Creating an upload gets a pending upload with no parts; every other request,
                // including the batch, gets an empty results array.
                var body = context.Request.Url!.AbsolutePath.EndsWith("/uploads")
                    ? """{"upload":{"id":"upl_1","state":"pending"},"uploadedParts":[],"partUrls":[]}""" : """{"results":[]}""";
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
                context.Response.Close();
            }
        });
        var configuration = new ClientConfiguration(origin, "spools-desktop", 64 << 20);
        var folder = Folder(("empty.txt", 0));
        try
        {
            Directory.CreateDirectory(configuration.DataDirectory);
            // A hand-written session.json makes DesktopApi start signed in, because this listener
            // serves no sign-in flow.
            File.WriteAllText(Path.Combine(configuration.DataDirectory, "session.json"), """{"accessToken":"a","refreshToken":"r"}""");
            using var api = new DesktopApi(configuration);
            await using var queue = new UploadQueue(configuration, api, new BlockCache(configuration, api));
            queue.Load();
            // The queue must reject the empty results with the count error and record zero
            // completed items.
            await queue.EnqueueAsync(Transfers, Path.Combine(folder, "empty.txt"), null);
            await Until(() => queue.Status.Single().State is "failed" or "completed");
            Assert.Equal("Invalid upload batch result count.", queue.Status.Single().Error);
            Assert.Equal(0, queue.Status.Single().CompletedItems);
        }
        finally { Clean(configuration, folder); }
    }
}
