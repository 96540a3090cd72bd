/*
 * Each test starts a Rig. The Rig signs a ProviderHost in against a StubServer and connects the
 * Studio Drive at a random letter. The test then sends text commands over the Drive's named pipe
 * and polls server and host state until the edit shows up. Until polls every 50 ms for about a
 * minute, Bytes makes seeded content, and Holds compares it with the bytes the server stores at a
 * path. One test works on a ContentDraft file directly, with no host.
 */
using System.IO.Pipes;
using System.Text;
using Spools.Stubs.Server;
using Spools.Windows.Provider;

namespace Spools.Windows.Tests;

/// <summary>
/// Editing files on a connected Drive (issue 5): text commands on the Dokan stand-in's pipe go
/// through DriveFileSystem, DriveVolume, the journal, drafts and uploads of a ProviderHost run as
/// Program runs it, against the stand-in server.
/// </summary>
public sealed class EditTests
{
    const string Studio = "drv_studio";

    /// <summary>
    /// A server and a provider with the Studio Drive connected at a letter of its own, so that
    /// runs side by side on one machine do not share the Dokan pipe.
    /// </summary>
    sealed class Rig : IAsyncDisposable
    {
        /// <summary>
        /// One of the 22 letters D to Y. Z is never picked, which is the letter ProviderTests
        /// connect at.
        /// </summary>
        public readonly char Letter = "DEFGHIJKLMNOPQRSTUVWXY"[Random.Shared.Next(22)];
        public StubServer Server = null!;
        public ClientConfiguration Configuration = null!;
        public ProviderHost Host = null!;
        /// <summary>
        /// StartHostAsync replaces this source, so a restarted host gets its own cancellation.
        /// </summary>
        CancellationTokenSource polling = new();

        public static async Task<Rig> StartAsync(Action<ServerState>? prepare = null)
        {
            var rig = new Rig { Server = await StubServer.StartAsync() };
            prepare?.Invoke(rig.Server.State);
            rig.Configuration = new ClientConfiguration(rig.Server.Origin, "spools-desktop", 64 << 20);
            Directory.CreateDirectory(rig.Configuration.DataDirectory);
            // The letter file is written before the host starts, so Studio connects at the rig's
            // letter rather than the default.
            File.WriteAllText(Path.Combine(rig.Configuration.DataDirectory, "drive-letters.json"), $$"""{"{{Studio}}":"{{rig.Letter}}"}""");
            await rig.StartHostAsync(signIn: true);
            return rig;
        }

        public async Task StartHostAsync(bool signIn = false)
        {
            Host = new ProviderHost(Configuration);
            polling = new CancellationTokenSource();
            // Polling runs unawaited in the background until StopHostAsync cancels this token.
            _ = Host.PollAsync(polling.Token);
            if (signIn)
            {
                using var browser = new HttpClient();
                (await browser.GetAsync((await Host.ExecuteAsync(new("signIn"))).AuthorizationUrl)).EnsureSuccessStatusCode();
                // Mount can only find Studio once the signed-in host has filled its Drive list.
                await Until(() => Host.Status.Drives.Length > 0);
                Assert.Null((await Host.ExecuteAsync(new("mount", Studio))).Error);
            }
            // After a restart without sign-in, the saved session and the letter file must
            // reconnect Studio on their own. This wait covers both paths.
            await Until(() => Host.Status.Drives.Any(drive => drive.Drive.Id == Studio && drive.MountPoint != null));
        }

        public async Task StopHostAsync()
        {
            polling.Cancel();
            // Polling is cancelled before the host is disposed.
            await Host.DisposeAsync();
        }

        /// <summary>
        /// The same origin and the same ServerState are reused, so the host's session and the
        /// server's files survive the restart.
        /// </summary>
        public async Task RestartServerAsync() => Server = await StubServer.StartAsync(Server.Origin, state: Server.State);

        public NamespaceChangeStatus[] Changes => Host.Status.Changes;

        /// <summary>Sends one command line to the mounted Drive and returns the reply, ending "ok" or "error STATUS".</summary>
        public string Dokan(string line)
        {
            // The pipe name is "dokan-" followed by the Drive letter, matching the letter chosen
            // for this rig.
            using var pipe = new NamedPipeClientStream(".", "dokan-" + Letter, PipeDirection.InOut);
            pipe.Connect(10_000);
            using var reader = new StreamReader(pipe);
            using var writer = new StreamWriter(pipe) { AutoFlush = true };
            writer.WriteLine(line);
            var reply = new StringBuilder();
            // Replies such as ls span several lines. Reading stops at the first "ok" or "error "
            // line, or at end of stream. AppendLine always returns the builder, so the middle test
            // only appends the line.
            while (reader.ReadLine() is { } text && reply.AppendLine(text) != null && text != "ok" && !text.StartsWith("error ")) { }
            return reply.ToString();
        }

        /// <summary>Writes bytes to a local file and puts it at path on the Drive.</summary>
        public void Put(byte[] bytes, string path)
        {
            var local = Path.GetTempFileName();
            File.WriteAllBytes(local, bytes);
            // The command must succeed, and the temporary local file is deleted either way.
            try { Assert.EndsWith("ok\n", Dokan($"put {local} \"{path}\"")); }
            finally { File.Delete(local); }
        }

        public async ValueTask DisposeAsync()
        {
            try
            {
                // The host stops before the server. The data directory is removed even if either
                // disposal throws.
                await StopHostAsync();
                await Server.DisposeAsync();
            }
            finally { Directory.Delete(Configuration.DataDirectory, true); }
        }
    }

    static async Task Until(Func<bool> done)
    {
        // The condition is checked before any delay. The timeout counts 50 ms steps, not
        // wall-clock time.
        for (var waited = 0; !done(); waited += 50)
        {
            if (waited > 60_000) throw new TimeoutException();
            await Task.Delay(50);
        }
    }

    static byte[] Bytes(int length, int seed)
    {
        var bytes = new byte[length];
        new Random(seed).NextBytes(bytes);
        return bytes;
    }

    /// <summary>
    /// FileBytes gives null for a missing path, which compares as not held.
    /// </summary>
    static bool Holds(ServerState state, string path, byte[] bytes) => state.FileBytes(Studio, path)?.SequenceEqual(bytes) == true;

    [Fact]
    public async Task SavesANewFileThatListsBeforeAndAfterPublishing()
    {
        await using var rig = await Rig.StartAsync();
        var bytes = Bytes(300_000, 1);
        rig.Put(bytes, @"\Projects\new.bin");
        // Right after the put, the listing already shows the size, before the upload is known to
        // have finished.
        Assert.Contains("new.bin\t300000\tf", rig.Dokan(@"ls \Projects"));
        // Once the server holds the bytes and no namespace change is pending, the same entry must
        // still list.
        await Until(() => Holds(rig.Server.State, "Projects/new.bin", bytes) && rig.Changes.Length == 0);
        Assert.Contains("new.bin\t300000\tf", rig.Dokan(@"ls \Projects"));
    }

    [Fact]
    public async Task EditsSendNewVersionsAndALargeEditOnlyItsChangedChunk()
    {
        // 20 MiB seeded on the server before the host starts, so it is an existing version.
        var large = Bytes(20 << 20, 2);
        await using var rig = await Rig.StartAsync(state => state.WriteFile(Studio, "large.bin", large));
        var state = rig.Server.State;
        var footage = Bytes(3 << 20, 3);
        rig.Put(footage, @"\footage.bin");
        await Until(() => Holds(state, "footage.bin", footage));
        // Counters are taken after the footage upload, so the deltas below count only the large
        // edit.
        var (bytes, chunks) = (state.ChunkBytesReceived, state.ChunksReceived);
        "edit!"u8.CopyTo(large.AsSpan(17_000_000));
        rig.Put(large, @"\large.bin");
        await Until(() => Holds(state, "large.bin", large));
        // Only the third chunk (16 MiB to 20 MiB) changed; the others are the version's own.
        Assert.Equal((4L << 20, 1L), (state.ChunkBytesReceived - bytes, state.ChunksReceived - chunks));
    }

    [Fact]
    public async Task FoldersRenamesMovesAndDeletesReachTheServer()
    {
        await using var rig = await Rig.StartAsync();
        var state = rig.Server.State;
        // The node is captured before its delete so its id can be checked afterwards.
        var clip = state.NodeAt(Studio, "clip.mov")!;
        // In order: make a folder, move a file into it, rename it there, make and remove an empty
        // folder, and delete a file. Each must answer ok.
        foreach (var line in new[] { @"mkdir \Edits", @"mv \readme.txt \Edits\readme.txt", @"mv \Edits\readme.txt \Edits\notes.txt", @"mkdir \Empty", @"rm \Empty", @"rm \clip.mov" })
            Assert.EndsWith("ok\n", rig.Dokan(line));
        // Edits still holds notes.txt, so removing it is refused.
        Assert.EndsWith("error DirectoryNotEmpty\n", rig.Dokan(@"rm \Edits"));
        await Until(() => rig.Changes.Length == 0 && state.NodeAt(Studio, "Edits/notes.txt") != null);
        Assert.Null(state.NodeAt(Studio, "readme.txt"));
        Assert.Null(state.NodeAt(Studio, "Empty"));
        // The deleted clip keeps its node, marked Deleted, while readme.txt and Empty no longer
        // exist at their old paths.
        Assert.True(state.Node(clip.Id)!.Deleted);
        // SkipLast(2) drops the "ok" line and the empty string after the last newline. The first
        // column is the name, so clip.mov and readme.txt must be gone.
        Assert.Equal(["Edits", "footage.bin", "Projects"], rig.Dokan(@"ls \").Split('\n').SkipLast(2).Select(line => line.Split('\t')[0]));
    }

    [Fact]
    public async Task ADeleteOfAFileChangedOnTheServerIsRefusedAndDropped()
    {
        await using var rig = await Rig.StartAsync();
        var clip = rig.Server.State.NodeAt(Studio, "clip.mov")!;
        // The node is rewritten with its own name, so nothing visible changes. The test relies on
        // this server-side change alone to make the local delete conflict.
        rig.Server.State.ChangeNode(clip.Id, node => node with { Name = "clip.mov" });
        // The delete answers ok locally; the refusal arrives later as an activity message.
        Assert.EndsWith("ok\n", rig.Dokan(@"rm \clip.mov"));
        await Until(() => rig.Host.Status.Activity.Any(item => item.Message == "Could not delete Studio: clip.mov — it changed on the server."));
        // The refused change is dropped rather than kept pending, and the file lists again with
        // its server size.
        Assert.Empty(rig.Changes);
        Assert.False(rig.Server.State.Node(clip.Id)!.Deleted);
        Assert.Contains("clip.mov\t1500000\tf", rig.Dokan(@"ls \"));
    }

    [Fact]
    public void ADraftReadsItsWritesOverTheSourceItKeepsAndReopensSealed()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var source = Bytes(100, 6);
            // Supplies the source bytes the draft keeps but does not store, reading them from the
            // array at the given offset.
            DraftSourceReader fill = (offset, target) => { source.AsSpan((int)offset, target.Length).CopyTo(target); return target.Length; };
            var now = DateTime.UtcNow;
            var path = Path.Combine(folder, "a.draft");
            // The draft's source is a 100-byte file version, matching the 100 bytes of the source
            // array.
            using (var draft = ContentDraft.Create(path, new StorageNode("nod_a", Studio, null, "file", "a.txt", 1, "ver_a", 100, now, now, false)))
            {
                // Trace: bytes 10 to 12 are written, truncating to 50 drops source bytes 50 to 99,
                // extending to 60 adds zeros, and byte 55 becomes 9.
                draft.Write(10, [1, 2, 3]);
                draft.Truncate(50);
                draft.Truncate(60);
                draft.Write(55, [9]);
                // Range 0 to 10 is untouched source. Range 0 to 11 reaches the write at 10, and
                // range 40 to 60 crosses the truncation at 50.
                Assert.True(draft.CanCopySource(0, 10) && !draft.CanCopySource(0, 11) && !draft.CanCopySource(40, 20));
                // Kept source bytes are 0 to 9 (10 bytes) plus 13 to 49 (37 bytes), which makes
                // 47.
                Assert.Equal(47, draft.KeptSourceBytes());
                // Sealing happens before disposal; the reopened draft reports it.
                draft.Seal();
            }
            using var reopened = ContentDraft.Open(path);
            var read = new byte[80];
            // An 80-byte read returns only 60 bytes, the draft's length, using fill for the kept
            // source ranges.
            Assert.Equal(60, reopened.Read(0, read, fill));
            Assert.True(reopened.Sealed);
            byte[] expected = [.. source[..10], 1, 2, 3, .. source[13..50], 0, 0, 0, 0, 0, 9, 0, 0, 0, 0];
            Assert.Equal(expected, read[..60]);
            // The exported file has zeros where source bytes were kept, so it counts as incomplete.
            Assert.True(reopened.ExportRecovery(Path.Combine(folder, "copy"), "a.txt"));
            Assert.True(reopened.MatchesRecovery(Path.Combine(folder, "copy", "original.draft")));
            // In the exported file, only bytes written into the draft keep their values: 10 to 12
            // and 55. Every other byte is zero.
            Assert.Equal(expected.Select((value, index) => index is >= 10 and < 13 or 55 ? value : (byte)0), File.ReadAllBytes(Path.Combine(folder, "copy", "a.txt")));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public async Task RestoresATrashedFileOfferedInActivity()
    {
        await using var rig = await Rig.StartAsync();
        var readme = rig.Server.State.NodeAt(Studio, "readme.txt")!;
        Assert.EndsWith("ok\n", rig.Dokan(@"rm \readme.txt"));
        // Once the delete reaches the server, Activity offers the trashed node as restorable.
        await Until(() => rig.Host.Status.Activity.Any(item => item.Restorable?.Id == readme.Id));
        Assert.True(rig.Server.State.Node(readme.Id)!.Deleted);
        Assert.Null((await rig.Host.ExecuteAsync(new("restore", Studio, NodeId: readme.Id))).Error);
        await Until(() => !rig.Server.State.Node(readme.Id)!.Deleted && rig.Changes.Length == 0);
        // The restored readme lists again at its 29 bytes.
        Assert.Contains("readme.txt\t29\tf", rig.Dokan(@"ls \"));
    }

    [Fact]
    public async Task AFileChangedOnTheServerKeepsBothVersions()
    {
        await using var rig = await Rig.StartAsync();
        var state = rig.Server.State;
        var local = "local edit"u8.ToArray();
        // The server's version changes before the local put, so the upload starts from an outdated
        // version.
        state.WriteFile(Studio, "readme.txt", "server edit"u8.ToArray());
        rig.Put(local, @"\readme.txt");
        // Both versions are kept: the local bytes go to a new "readme (conflicted copy" node, and
        // readme.txt keeps the server's bytes.
        await Until(() => rig.Changes.Length == 0 && state.NodesOf(Studio).Any(node => node.Name.StartsWith("readme (conflicted copy ")));
        var copy = state.NodesOf(Studio).Single(node => node.Name.StartsWith("readme (conflicted copy "));
        Assert.Equal(local, state.ReadVersion(copy.ContentVersionId!));
        Assert.Equal("server edit"u8.ToArray(), state.FileBytes(Studio, "readme.txt"));
    }

    [Fact]
    public async Task PendingChangesWaitForTheServerAndServerVersionDropsThem()
    {
        await using var rig = await Rig.StartAsync();
        // With the server gone, the changes below cannot be sent.
        await rig.Server.DisposeAsync();
        Assert.EndsWith("ok\n", rig.Dokan(@"mkdir \Later"));
        rig.Put("later"u8.ToArray(), @"\Later\note.txt");
        await Task.Delay(6_000);
        // After six seconds, the folder and the file are still pending as one entry of two
        // changes.
        Assert.Equal(2, rig.Changes.Single().Count);
        await rig.RestartServerAsync();
        // After the server returns, retryChanges sends the pending entry.
        Assert.Null((await rig.Host.ExecuteAsync(new("retryChanges", Studio))).Error);
        await Until(() => rig.Changes.Length == 0 && Holds(rig.Server.State, "Later/note.txt", "later"u8.ToArray()));

        // A rename of a file renamed meanwhile on the server conflicts and pauses the changes.
        var readme = rig.Server.State.NodeAt(Studio, "readme.txt")!;
        // The server renames the file before the local rename, so the two conflict.
        rig.Server.State.ChangeNode(readme.Id, node => node with { Name = "server.txt" });
        Assert.EndsWith("ok\n", rig.Dokan(@"mv \readme.txt \local.txt"));
        await Until(() => rig.Changes.SingleOrDefault()?.Paused == true);
        // useServerVersion drops the paused change at once. The listing shows the server's name
        // and not the local one.
        Assert.Null((await rig.Host.ExecuteAsync(new("useServerVersion", Studio))).Error);
        Assert.Empty(rig.Changes);
        Assert.Contains("server.txt\t29\tf", rig.Dokan(@"ls \"));
        Assert.DoesNotContain("local.txt", rig.Dokan(@"ls \"));
    }

    [Fact]
    public async Task UnsentChangesAreSavedAndDeletedTargetsRecovered()
    {
        await using var rig = await Rig.StartAsync();
        var readme = rig.Server.State.NodeAt(Studio, "readme.txt")!;
        // Purge removes the node outright, so the upload has no target and its content is kept as
        // a recovered file.
        rig.Server.State.Purge(readme.Id);
        rig.Put("kept"u8.ToArray(), @"\readme.txt");
        await Until(() => rig.Host.Status.RecoveredFiles.Length == 1);
        var recovered = rig.Host.Status.RecoveredFiles.Single();
        Assert.Equal("kept"u8.ToArray(), File.ReadAllBytes(recovered.Path));
        // Dismissing by the recovered file's id clears it from the status.
        Assert.Null((await rig.Host.ExecuteAsync(new("dismissRecovered", UploadId: recovered.Id))).Error);
        Assert.Empty(rig.Host.Status.RecoveredFiles);

        await rig.Server.DisposeAsync();
        rig.Put("unsent"u8.ToArray(), @"\unsent.txt");
        // The put cannot be sent while the server is down. The Drive is unmounted before its
        // unsent changes are exported.
        Assert.Null((await rig.Host.ExecuteAsync(new("unmount", Studio))).Error);
        await Until(() => rig.Host.Status.Drives.Single(drive => drive.Drive.Id == Studio).MountPoint == null);
        Assert.Null((await rig.Host.ExecuteAsync(new("exportUnsent", Studio))).Error);
        await Until(() => rig.Changes.Single().RecoveryPath != null && !rig.Changes.Single().Recovering);
        var path = rig.Changes.Single().RecoveryPath!;
        // Exports go under "Unsent Changes" in the data directory, and the file keeps its name
        // somewhere inside.
        Assert.StartsWith(Path.Combine(rig.Configuration.DataDirectory, "Unsent Changes"), path);
        Assert.Equal("unsent"u8.ToArray(), File.ReadAllBytes(Directory.GetFiles(path, "unsent.txt", SearchOption.AllDirectories).Single()));
        // Discarding the exported changes leaves nothing pending.
        Assert.Null((await rig.Host.ExecuteAsync(new("discardRecovered", Studio))).Error);
        await Until(() => rig.Changes.Length == 0);
        await rig.RestartServerAsync();
    }

    [Fact]
    public async Task AFilePastTheStorageLimitWaitsUntilRetried()
    {
        await using var rig = await Rig.StartAsync();
        var state = rig.Server.State;
        // The limit is set 10 bytes above current use, so the 1000-byte file cannot fit and its
        // upload pauses.
        state.Organization("org_1")!.LimitBytes = state.UsedBytes("org_1") + 10;
        var bytes = Bytes(1000, 4);
        rig.Put(bytes, @"\full.bin");
        await Until(() => rig.Host.Status.Uploads.Any(upload => upload.State == "quotaPaused"));
        // Raising the limit alone is not what the test waits on; the retry command with the paused
        // upload's id sends it.
        state.Organization("org_1")!.LimitBytes = long.MaxValue;
        var paused = rig.Host.Status.Uploads.Single(upload => upload.State == "quotaPaused");
        Assert.Null((await rig.Host.ExecuteAsync(new("retryMountedUpload", UploadId: paused.Id))).Error);
        await Until(() => Holds(state, "full.bin", bytes) && rig.Changes.Length == 0);
    }

    [Fact]
    public async Task ADraftWrittenBeforeARestartIsPublishedAfterIt()
    {
        await using var rig = await Rig.StartAsync();
        // With the server down, the draft cannot publish before the host stops.
        await rig.Server.DisposeAsync();
        var bytes = Bytes(5000, 5);
        rig.Put(bytes, @"\Projects\restart.bin");
        await rig.StopHostAsync();
        await rig.RestartServerAsync();
        // The new host starts without sign-in. The saved session, the letter file and the stored
        // draft must be enough for it to publish.
        await rig.StartHostAsync();
        await Until(() => Holds(rig.Server.State, "Projects/restart.bin", bytes) && rig.Changes.Length == 0);
    }
}
