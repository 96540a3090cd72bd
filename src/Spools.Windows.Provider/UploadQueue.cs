/*
 * Runs a persistent upload queue: each job is a selected file or folder tree, saved as JSON under
 * uploads/ and worked by at most 64 background runs at once. EnqueueAsync walks the selection into
 * entries, Wake starts runs for queued or due jobs, and UploadAsync stages each file, sends it in
 * parts to signed storage URLs and completes the server session. Create and complete calls from
 * all runs for one Drive are grouped by PostBatchAsync into batch requests of up to 64 calls.
 * Shared state (jobs, entries, batch queues, running tasks) is changed only under the gate lock.
 * SuspendAsync stops runs and waits until no batch request is in flight.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Hashing;
using System.Net;
using System.Text.Json;

namespace Spools.Windows.Provider;

sealed partial class UploadQueue(ClientConfiguration configuration, DesktopApi api, BlockCache cache)
    : IAsyncDisposable {
    readonly DesktopApi api = api;
    readonly ClientConfiguration configuration = configuration;
    readonly BlockCache cache = cache;
    bool disposed;
    /// <summary>
    /// One queue of pending create or complete calls per organization, Drive, kind and chunked
    /// flag; a key is removed as soon as its queue has nothing waiting or sending.
    /// </summary>
    readonly Dictionary<BatchKey, BatchQueue> batches = new();
    /// <summary>
    /// Completed while no batch queue exists and pending otherwise, so SuspendAsync can wait for
    /// every batch request to finish.
    /// </summary>
    TaskCompletionSource batchIdle = CompletedBatchSignal();
    const int ChunksPerPage = 4096;
    const int SignedChunkBatch = 100;
    const int MissingChunkRounds = 3;
    /// <summary>
    /// Also the number of parts of one file that UploadAsync sends at the same time.
    /// </summary>
    const int BatchedChunks = 16;
    const long ChunkedEditSourceReadLimit = 64L * 1024 * 1024;
    readonly Dictionary<string, (bool Chunked, Exception Reason, DateTimeOffset Until)> chunkedDrives = new();
    readonly SemaphoreSlim optionsTurn = new(1, 1);
    readonly object gate = new();
    readonly List<Job> jobs = new();
    readonly SemaphoreSlim fileSlots = new(64, 64);
    readonly Dictionary<string, int> driveParts = new();
    int activeParts;
    long smallFileBytes;
    TaskCompletionSource capacityChanged = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Redirects are not followed, and each request may run up to ten minutes.
    /// </summary>
    readonly HttpClient storage = new(new SocketsHttpHandler { AllowAutoRedirect = false }) {
        Timeout = TimeSpan.FromMinutes(10)
    };
    /// <summary>
    /// Jobs with a running worker, keyed by job id, with the cancellation source that stops that
    /// worker.
    /// </summary>
    readonly Dictionary<string, SelectedRun> selectedTasks = new();
    /// <summary>
    /// Set while SuspendAsync runs, so Wake starts no new worker during that time.
    /// </summary>
    bool suspending;
    readonly Dictionary<string, MountedRun> mountedTasks = new();
    CancellationTokenSource mountedCancellation = new();
    UploadStatus[] status = Array.Empty<UploadStatus>();

    /// <summary>
    /// Starts already completed, so waiting on it returns at once until the first batch queue
    /// appears. Continuations run asynchronously because StartBatches sets it while holding gate.
    /// </summary>
    static TaskCompletionSource CompletedBatchSignal() {
        var signal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        signal.SetResult();
        return signal;
    }

    string Root => Path.Combine(configuration.DataDirectory, "uploads");

    /// <summary>
    /// Volatile.Read lets callers outside the lock see the most recently published array.
    /// </summary>
    public UploadStatus[] Status => Volatile.Read(ref status);

    /// <summary>
    /// Must be called under gate. Calls whose caller already gave up are dropped first, then up to
    /// 4 requests per key are in flight at a time, each carrying at most 64 calls. For example,
    /// with 300 waiting and none sending, four requests take 256 calls and 44 wait until one
    /// request finishes and calls back here.
    /// </summary>
    void StartBatches(BatchKey key, BatchQueue queue) {
        queue.Waiting.RemoveAll(call => call.Result.Task.IsCompleted);
        while (queue.Sending < 4 && queue.Waiting.Count > 0) {
            BatchCall[] calls = queue.Waiting.Take(64).ToArray();
            queue.Waiting.RemoveRange(0, calls.Length);
            queue.Sending++;
            _ = SendBatchAsync(key, queue, calls);
        }
        // With the last key gone, batchIdle completes so a waiting SuspendAsync can go on.
        if (queue.Sending == 0 && queue.Waiting.Count == 0) {
            batches.Remove(key);
            if (batches.Count == 0) batchIdle.TrySetResult();
        }
    }

    async Task SendBatchAsync(BatchKey key, BatchQueue queue, BatchCall[] calls) {
        var stopwatch = Stopwatch.StartNew();
        // Starts at the full count, so a request that fails as a whole is logged with every call
        // failed.
        int failed = calls.Length;
        string? errorType = null;
        try {
            // For example, a chunked completion posts to
            // …/storage/uploads/chunked/complete?driveId=…, while a plain create posts to
            // …/storage/uploads/batch.
            string logicalPath = "/api/organizations/" + Uri.EscapeDataString(key.OrganizationId) +
                "/storage/uploads/" + (key.Chunked ? "chunked/" : "") + (key.Complete
                    ? "complete?driveId=" + Uri.EscapeDataString(key.DriveId) : "batch");
            // No caller's token is used because one request serves many callers; each caller
            // cancels only its own wait in PostBatchAsync.
            var response = await api.PostAsync<BatchResponse>(
                logicalPath,
                new { uploads = calls.Select(call => call.Body).ToArray() },
                CancellationToken.None);
            // Results are matched to calls by position, so a count mismatch fails the whole
            // request.
            if (response.Results == null || response.Results.Length != calls.Length)
                throw new IOException("Invalid upload batch result count.");
            failed = 0;
            for (int i = 0; i < calls.Length; i++) {
                try {
                    var element = response.Results[i];
                    if (!element.TryGetProperty("ok", out var okValue) ||
                        (okValue.ValueKind != JsonValueKind.True &&
                         okValue.ValueKind != JsonValueKind.False))
                        throw new IOException("Invalid upload batch outcome.");
                    // A false outcome must carry an HTTP error status from 400 to 599; it becomes
                    // an ApiException with the optional string code, and it fails only this call.
                    if (!okValue.GetBoolean()) {
                        if (!element.TryGetProperty("error", out var errorValue) ||
                            !errorValue.TryGetProperty("status", out var statusValue) ||
                            !statusValue.TryGetInt32(out int status) || status is < 400 or > 599)
                            throw new IOException("Invalid upload batch error.");
                        throw new ApiException(status,
                            errorValue.TryGetProperty("code", out var codeValue) &&
                            codeValue.ValueKind == JsonValueKind.String ? codeValue.GetString() : null);
                    }
                    // TrySet is used because the caller may already have cancelled its wait.
                    calls[i].Result.TrySetResult(element);
                } catch (Exception error) {
                    failed++;
                    calls[i].Result.TrySetException(error);
                }
            }
        } catch (Exception ex) {
            errorType = ex.GetType().Name;
            // Reached only when the request itself or its result count fails, so each call gets
            // the same exception.
            foreach (var call in calls) call.Result.TrySetException(ex);
        } finally {
            // A logging failure is swallowed so the steps below always run.
            try {
                ClientLog.Write(configuration, "upload_batch_finished", new {
                    driveId = key.DriveId,
                    kind = (key.Complete ? "complete" : "create") + (key.Chunked ? "_chunked" : ""),
                    items = calls.Length,
                    failed,
                    errorType,
                    elapsedMs = stopwatch.ElapsedMilliseconds
                });
            } catch (Exception) { }
            // Without this step the key's Sending count would never fall, its waiting calls would
            // never be sent, and batchIdle would stay pending.
            lock (gate) {
                queue.Sending--;
                StartBatches(key, queue);
            }
        }
    }

    /// <summary>
    /// Reads the jobs saved in uploads/ (creating the folder). A job that was running when the
    /// provider stopped waits as queued again.
    /// </summary>
    public void Load() {
        Directory.CreateDirectory(Root);
        lock (gate) {
            // Files are read in the order they were first created, so jobs keep their queue order.
            foreach (var path in Directory.EnumerateFiles(Root, "*.json").OrderBy(File.GetCreationTimeUtc)) {
                var job = JsonSerializer.Deserialize<Job>(File.ReadAllText(path), ClientConfiguration.Json)!;
                // No worker runs right after loading, so an interrupted job goes back to queued
                // where Wake can pick it up.
                if (job.State == "uploading") job.State = "queued";
                jobs.Add(job);
            }
            Publish();
        }
    }

    /// <summary>
    /// Queues one create or completion call for its Drive's next batch request and returns its
    /// result, read as T.
    /// </summary>
    async Task<T> PostBatchAsync<T>(Drive drive, bool complete, object body, CancellationToken ct, bool chunked) {
        // Continuations run asynchronously so that setting the result inside SendBatchAsync does
        // not run caller code there.
        var call = new BatchCall(body, new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously));
        var key = new BatchKey(drive.OrganizationId, drive.Id, complete, chunked);
        lock (gate) {
            if (!batches.TryGetValue(key, out var queue)) {
                batches[key] = queue = new BatchQueue();
                // A new pending signal is made only when the previous one had completed, so
                // waiters on a still-pending signal are not stranded.
                if (batchIdle.Task.IsCompleted) batchIdle = new(TaskCreationOptions.RunContinuationsAsynchronously);
            }
            queue.Waiting.Add(call);
            StartBatches(key, queue);
        }
        // Cancelling ends only this caller's wait; a call still waiting is then dropped by
        // StartBatches, while a call already sent has its server result ignored.
        using (ct.Register(() => call.Result.TrySetCanceled(ct)))
            return (await call.Result.Task).Deserialize<T>(ClientConfiguration.Json)!;
    }

    /// <summary>
    /// True when the file no longer has the size and last write time recorded when it was selected.
    /// </summary>
    static bool SourceChanged(Entry entry, FileInfo actual) =>
        actual.Length != entry.Size || actual.LastWriteTimeUtc.Ticks != entry.Modified;

    /// <summary>
    /// Publishes one entry. A folder is created under its client-made node id. A selected file is
    /// first copied to uploads/{id}.bin (hashing its chunks when the Drive takes chunked uploads),
    /// a mounted draft is read in place; then it goes up as v2 chunks or as whole-file parts, and
    /// the completed session is checked against the published node.
    /// </summary>
    async Task<PublishedFile> UploadAsync(Job job, Entry entry, Dictionary<string, Entry> folders, CancellationToken ct,
        ContentDraft? draft, DraftSourceReader? readSource) {
        ObjectDisposedException.ThrowIf(disposed, this);
        // A top-level entry goes under the job's chosen parent; any other entry uses the server
        // node id stored on its parent folder's entry, which must already have been created.
        string? parent = entry.Parent is null ? job.ParentId : folders[entry.Parent].Node;
        string orgPath = "/api/organizations/" + Uri.EscapeDataString(job.Drive.OrganizationId) + "/storage";
        string query = "?driveId=" + Uri.EscapeDataString(job.Drive.Id);
        // A folder is created through a desktop command carrying its client-made node id, and the
        // id the server returns is saved on the entry for its children.
        if (entry.Folder) {
            entry.Operation = "create_folder";
            var now = DateTime.UtcNow;
            var created = await api.PostAsync<NodeResponse>(orgPath + "/desktop/commands" + query, new {
                id = entry.Key, kind = "createFolder", baseVersion = (long?)null, targetNodeId = (string?)null,
                node = new StorageNode(entry.Node!, job.Drive.Id, parent, "folder", entry.Name, 1, null, null, now, now, false)
            }, ct);
            lock (gate) { entry.Node = created.Node.Id; Save(job); }
            return new PublishedFile(created.Node.Id, "");
        }
        string staged = Path.Combine(Root, entry.Id + ".bin");
        if (draft is not null) await PrepareDraftChunksAsync(job, entry, draft, readSource, ct);
        else {
            // The chunked choice is made once and saved with the job, so a resumed upload keeps
            // it; an empty file is never chunked.
            if (entry.Chunked is null) {
                bool chunked = entry.Size > 0 && await AcceptsChunkedAsync(job, true, ct);
                lock (gate) { entry.Chunked = chunked; Save(job); }
            }
            // A staged copy left by an earlier attempt is reused instead of being copied again.
            if (!File.Exists(staged)) await CopyToStagingAsync(job, entry, staged, ct);
            await StageAsync(job, entry, staged, ct);
        }
        using var snapshot = draft is null ? new UploadSnapshot(staged) : new UploadSnapshot(draft, readSource!);
        // A file of at most one chunk takes its size from the small-file budget; larger ones take
        // part slots.
        long smallReservation = entry.Size is > 0 and <= ChunkHasher.ChunkSize ? entry.Size : 0;
        if (entry.Chunked == true) return await UploadChunkedAsync(job, entry, parent!, snapshot, smallReservation, ct);
        // The CRC-64/NVMe of the whole file is stored as 8 big-endian bytes in Base64 and saved,
        // so a resumed upload skips this pass.
        if (entry.Checksum is null) {
            entry.Operation = "checksum";
            var crc = new Crc64(Crc64ParameterSet.Nvme);
            var buffer = new byte[1024 * 1024];
            for (long offset = 0; offset < entry.Size;) {
                int read = await snapshot.ReadAsync(buffer, offset, ct);
                if (read == 0) throw new IOException("Local upload data is truncated.");
                crc.Append(buffer.AsSpan(0, read));
                offset += read;
            }
            byte[] checksum = new byte[8];
            System.Buffers.Binary.BinaryPrimitives.WriteUInt64BigEndian(checksum, crc.GetCurrentHashAsUInt64());
            lock (gate) { entry.Checksum = Convert.ToBase64String(checksum); Save(job); }
        }
        // For example, 200 GiB gives 21,474,836 bytes per part, rounded up to 21 MiB, which is
        // above 8 MiB, giving 9,753 parts; 1 GiB gives 8 MiB parts and 128 parts.
        if (entry.PartSize == 0) {
            // At most 10,000 parts of whole MiB, and at least 8 MiB each.
            long partSize = Math.Max(8L, (entry.Size / 10000 + 1024 * 1024 - 1) / (1024 * 1024)) * 1024 * 1024;
            lock (gate) { entry.PartSize = partSize; entry.SinglePart = entry.Size <= partSize; Save(job); }
        }
        SessionResponse session;
        // A saved session is read back; if the server no longer has it (404), it is cleared and
        // saved before throwing, so the next attempt creates a new session.
        if (entry.Session is null) session = await CreateSessionAsync(job, entry, parent, ct);
        else {
            job.Operation = "read_session";
            try { session = await api.GetAsync<SessionResponse>(SessionPath(job, entry) + query, ct); }
            catch (ApiException error) when (error.Status == 404) {
                lock (gate) { entry.Session = null; Save(job); }
                throw new DiscardedUploadException(error);
            }
        }
        // A session the server already completed is not uploaded again.
        if (session.Upload.State == "completed") return await ReplayCompletionAsync(job, entry, ct);
        if (session.Upload.State != "pending") throw new IOException("Upload session is not pending.");
        // Parts the server already holds seed the receipts, so a resumed upload sends only the
        // missing parts.
        var receipts = new ConcurrentDictionary<int, Receipt>((session.UploadedParts ?? []).Select(part =>
            KeyValuePair.Create(part.PartNumber, part)));
        var urls = (session.PartUrls ?? []).ToDictionary(part => part.PartNumber);
        // Rounds up: 20 MiB in 8 MiB parts gives 3 parts, and PartLength(3) is min(8, 20 − 16) = 4
        // MiB.
        int parts = (int)((entry.Size + entry.PartSize - 1) / entry.PartSize);
        long PartLength(int number) => Math.Min(entry.PartSize, entry.Size - (number - 1) * entry.PartSize);
        // Bytes confirmed by receipts; inFlight holds the bytes sent so far for each part still in
        // progress, and Sent is their sum with this.
        long done = receipts.Keys.Sum(PartLength);
        var inFlight = new Dictionary<int, long>();
        lock (gate) { entry.Sent = done; Publish(); }
        // Any part failure or cancellation stops the loop, and the exception passes out of
        // UploadAsync with the receipts so far discarded.
        await Parallel.ForEachAsync(Enumerable.Range(1, parts).Where(number => !receipts.ContainsKey(number)),
            new ParallelOptions { MaxDegreeOfParallelism = BatchedChunks, CancellationToken = ct },
            async (number, admission) => {
                // The slot taken here is released in the finally block on every outcome; the
                // returned flag is only logged.
                bool viewerLimited = await AcquirePartAsync(job.Drive.Id, smallReservation, admission);
                try {
                    var elapsed = Stopwatch.StartNew();
                    // Runs at most twice: a first try, and one more after a 403 if fresh URLs were
                    // fetched.
                    for (bool refreshed = false; ; refreshed = true) {
                        SignedPart signed;
                        // Read under gate because another part's refresh may be replacing entries
                        // in urls at the same time.
                        lock (gate) signed = urls.GetValueOrDefault(number) ?? throw new IOException("Upload part URL is missing.");
                        job.Operation = "put_part";
                        using var response = await PutAsync(signed.Url, signed.Headers!, new PartContent(snapshot,
                            (number - 1) * entry.PartSize, PartLength(number), bytes => {
                                // Progress callback: counts this part's bytes sent so far, so Sent
                                // rises smoothly during a large part.
                                lock (gate) { inFlight[number] = bytes; entry.Sent = done + inFlight.Values.Sum(); Publish(); }
                            }), ct);
                        // An expired signature is signed again once, from the session's fresh part URLs.
                        if (response.StatusCode == HttpStatusCode.Forbidden && !refreshed) {
                            // All part URLs are replaced, so parts still to start also use fresh
                            // signatures.
                            var fresh = await api.GetAsync<SessionResponse>(SessionPath(job, entry) + query, ct);
                            lock (gate) foreach (var url in fresh.PartUrls ?? []) urls[url.PartNumber] = url;
                            continue;
                        }
                        if (!response.IsSuccessStatusCode) throw new HttpRequestException(
                            $"Storage upload returned HTTP {(int)response.StatusCode}. Retry to resume.", null, response.StatusCode);
                        // The ETag is the part receipt needed for completion, so a success without
                        // it fails the part.
                        receipts[number] = new Receipt(number, response.Headers.ETag?.Tag ??
                            throw new IOException("Storage upload returned no part receipt."));
                        break;
                    }
                    // On success the part's bytes move from in-flight to done.
                    lock (gate) { inFlight.Remove(number); done += PartLength(number); entry.Sent = done + inFlight.Values.Sum(); Publish(); }
                    Log("upload_part_sent", job, elapsed.ElapsedMilliseconds, null, number, viewerLimited, entry, smallReservation != 0);
                } catch {
                    // On failure the part's partial bytes are dropped, so Sent falls back to what
                    // is confirmed.
                    lock (gate) { inFlight.Remove(number); entry.Sent = done + inFlight.Values.Sum(); Publish(); }
                    throw;
                } finally { ReleasePart(job.Drive.Id, smallReservation); }
            });
        // Completion goes through the shared batch, with receipts in part order and the whole-file
        // checksum.
        job.Operation = "complete_session";
        var completed = await PostBatchAsync<CompletionResponse>(job.Drive, true, new {
            uploadSessionId = entry.Session, parts = receipts.Values.OrderBy(part => part.PartNumber).ToArray(),
            contentCrc64nvme = entry.Checksum
        }, ct, false);
        return await ConfirmCompletionAsync(job, entry, completed, ct);
    }

    /// <summary>
    /// Copies the selected file to uploads/{id}.bin with the source's last write time, through a
    /// temporary file, and writes its chunk list when the entry is chunked. A source that is not
    /// the one selected fails with source_changed.
    /// </summary>
    async Task CopyToStagingAsync(Job job, Entry entry, string staged, CancellationToken ct) {
        entry.Operation = "stage";
        var source = new FileInfo(entry.Source);
        // Checked before copying, so a file edited or removed since selection is not staged.
        if (!source.Exists || SourceChanged(entry, source)) throw new PublishedFileException(null, "source_changed");
        using var hasher = new ChunkHasher();
        // A buffer size of 1 turns off FileStream buffering, as the loop already reads and writes
        // in 1 MiB blocks.
        await using (var input = new FileStream(entry.Source, FileMode.Open, FileAccess.Read, FileShare.Read, 1, FileOptions.Asynchronous))
        await using (var output = new FileStream(staged + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None, 1, FileOptions.Asynchronous)) {
            var buffer = new byte[1024 * 1024];
            for (int read; (read = await input.ReadAsync(buffer, ct)) > 0;) {
                if (entry.Chunked == true) hasher.Append(buffer.AsSpan(0, read));
                await output.WriteAsync(buffer.AsMemory(0, read), ct);
            }
            // Flushed to disk before the move, so a staged file that exists after a crash holds
            // all its bytes.
            output.Flush(flushToDisk: true);
        }
        // Gives the copy the source's time, so SourceChanged can compare the copy with the entry
        // as well.
        File.SetLastWriteTimeUtc(staged + ".tmp", new DateTime(entry.Modified, DateTimeKind.Utc));
        // The source check catches edits during the copy; the copy check catches a length that
        // differs from the recorded size.
        if (SourceChanged(entry, new FileInfo(entry.Source)) || SourceChanged(entry, new FileInfo(staged + ".tmp"))) {
            File.Delete(staged + ".tmp");
            throw new PublishedFileException(null, "source_changed");
        }
        // The chunk list is written before the move, so for a chunked entry a staged .bin is never
        // present without its list.
        if (entry.Chunked == true) await WriteChunkListAsync(entry, hasher.Finish(), ct);
        File.Move(staged + ".tmp", staged, true);
    }

    /// <summary>
    /// Returns each live folder whose ancestors reach the root with no deleted folder on the way.
    /// For example, with C inside deleted B, C's walk stops at B and C is left out. A cycle, a
    /// missing or non-folder parent, or a chain of 256 or more ancestors fails the whole call.
    /// </summary>
    public async Task<UploadDestination[]> GetDestinationsAsync(Drive drive, CancellationToken ct = default) {
        DriveSnapshot snapshot = await api.GetSnapshotAsync(drive, ct);
        var nodes = snapshot.Items.ToDictionary(node => node.Id);
        var destinations = new List<UploadDestination>();
        foreach (var folder in snapshot.Items.Where(node => !node.Deleted && node.Kind == "folder")) {
            StorageNode current = folder;
            var seen = new HashSet<string> { folder.Id };
            do {
                string? parent = current.ParentId;
                if (parent == null) break;
                if (!seen.Add(parent) || seen.Count > 256 ||
                    !nodes.TryGetValue(parent, out current!) || current.Kind != "folder")
                    throw new IOException("Invalid upload destination folder tree.");
            } while (!current.Deleted);
            if (!current.Deleted)
                destinations.Add(new UploadDestination(folder.Id, folder.ParentId, folder.Name));
        }
        return destinations.ToArray();
    }

    public async Task EnqueueAsync(Drive drive, string source, string? parentId) {
        if (drive.Permission is not ("edit" or "manage"))
            throw new IOException("This Drive does not allow uploads.");
        string destination = "/";
        if (parentId != null) {
            var folders = (await GetDestinationsAsync(drive)).ToDictionary(folder => folder.Id);
            if (!folders.ContainsKey(parentId))
                throw new IOException("The upload destination is no longer available. Choose another folder.");
            // Builds the path from names: for folder C inside top-level B, "/" becomes "/C/" and
            // then "/B/C/".
            for (string? id = parentId; id != null; id = folders[id].ParentId)
                destination = "/" + folders[id].Name + destination;
        }
        var job = await Task.Run(() => {
            // The trailing separator is trimmed so GetFileName returns the last name rather than
            // an empty string.
            string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(source));
            var job = new Job {
                Drive = drive, Name = Path.GetFileName(root),
                ParentId = parentId,
                DestinationPath = destination
            };
            // A depth-first walk; each folder is added before its children are pushed, so a parent
            // entry always comes before its children in the list.
            var pending = new Stack<(string Source, string? Parent)>();
            pending.Push((root, null));
            while (pending.TryPop(out var item)) {
                if (job.Entries.Count >= 10000)
                    throw new IOException("Select at most 10,000 files and folders per upload.");
                var attributes = File.GetAttributes(item.Source);
                // Links and junctions are refused, so the walk cannot leave the selection or loop.
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Uploads cannot include symbolic links or junctions: " + item.Source);
                bool folder = (attributes & FileAttributes.Directory) != 0;
                string name = Path.GetFileName(item.Source);
                // An empty name comes from a drive root such as C:\.
                if (name.Length is > 255 or 0)
                    throw new IOException("Choose a named file or folder, rather than a drive root.");
                var entry = new Entry {
                    Source = item.Source, Name = name,
                    Parent = item.Parent,
                    Folder = folder,
                    Size = folder ? 0 : new FileInfo(item.Source).Length,
                    Modified = File.GetLastWriteTimeUtc(item.Source).Ticks
                };
                // Folders get their node id now, so a retried create command sends the same id.
                if (folder) entry.Node = LocalReplica.NewNodeId();
                if (entry.Size > 5L * 1024 * 1024 * 1024 * 1024)
                    throw new IOException("A file cannot exceed 5 TiB.");
                job.Entries.Add(entry);
                if (folder)
                    foreach (var child in Directory.EnumerateFileSystemEntries(item.Source))
                        pending.Push((child, entry.Id));
            }
            return job;
        });
        lock (gate) {
            // Finished jobs count toward the 100 until they are dismissed.
            if (jobs.Count >= 100)
                throw new IOException("Dismiss finished uploads before adding more.");
            // Saved before it is listed, so a listed job always has a file to load after a
            // restart.
            Save(job);
            jobs.Add(job);
            Publish();
        }
        Log("upload_queued", job);
        Wake();
    }

    public void Control(string id, string action) {
        lock (gate) {
            Job job = jobs.SingleOrDefault(job => job.Id == id) ??
                throw new IOException("Upload not found.");
            // Mounted jobs are controlled elsewhere and are never started by Wake.
            if (job.Mounted) throw new IOException(
                "Use pending Drive changes to control this mounted file upload.");
            switch (action) {
            case "dismissUpload":
                if (job.State is not "completed" and not "cancelled")
                    throw new IOException("Cancel the upload before dismissing it.");
                // Dismissing is allowed only for finished jobs; it removes their leftovers and the
                // saved job file.
                CleanupFinished(job);
                File.Delete(Path.Combine(Root, job.Id + ".json"));
                jobs.Remove(job);
                break;
            case "cancelUpload": {
                if (job.State is "completed" or "cancelled") return;
                job.Cancel = true;
                // A retrying job goes back to queued, so a worker can finish cancelling without
                // waiting for its retry time.
                if (job.State == "retrying") job.State = "queued";
                job.RetryAt = null; job.Failures = 0; Save(job);
                // A running worker is stopped through its token and left to finish cancelling;
                // otherwise, with no server session open or being created, the job is cancelled at
                // once.
                if (selectedTasks.TryGetValue(job.Id, out var run)) run.Cancellation.Cancel();
                else if (job.Entries.All(entry =>
                    (entry.Session == null && !entry.CreatingSession) || entry.Done)) {
                    // No server session is active, so cancellation is complete.
                    foreach (var entry in job.Entries) DeleteStaging(entry);
                    job.State = "cancelled"; job.Error = null; job.CurrentFile = null;
                }
                else {
                    // A server session remains, so a worker must cancel it; signed out, the job
                    // waits paused with a message instead.
                    job.State = api.SignedIn ? "queued" : "paused";
                    if (!api.SignedIn) job.Error = "Sign in and retry to finish cancelling the server upload.";
                }
                Save(job); break;
            }
            // Any other action retries or resumes: the job is queued again unless it is running or
            // finished.
            default:
                if (selectedTasks.ContainsKey(job.Id) ||
                    job.State is "completed" or "cancelled") return;
                job.State = "queued"; job.Error = null; job.RetryAt = null; job.Failures = 0;
                Save(job); break;
            }
            Publish();
        }
        // Called after the lock is released; Wake takes gate itself.
        Wake();
    }

    public void Wake() {
        lock (gate) {
            // Nothing starts while signed out or while SuspendAsync runs.
            if (!api.SignedIn || suspending) return;
            foreach (var job in jobs.Where(candidate => !candidate.Mounted &&
                         (candidate.State == "queued" ||
                          (candidate.State == "retrying" && candidate.RetryAt <= DateTimeOffset.UtcNow)) &&
                         !selectedTasks.ContainsKey(candidate.Id))
                     .Take(64 - selectedTasks.Count)) {
                var cancellation = new CancellationTokenSource();
                job.State = "uploading"; job.Error = null; job.RetryAt = null;
                var task = Task.Run(async () => {
                    try {
                        await RunAsync(job, cancellation.Token);
                    } catch (Exception ex) {
                        lock (gate) {
                            job.State = "failed";
                            job.Error = "Upload worker stopped: " + ex.Message;
                            try { Save(job); } catch (Exception error) {
                                job.Error += " Queue save failed: " + error.Message;
                            }
                            Publish();
                        }
                        Log("upload_worker_failed", job, null, ex);
                    } finally {
                        lock (gate) {
                            selectedTasks.Remove(job.Id);
                            cancellation.Dispose();
                            // Called while holding gate, which Monitor allows on the same thread,
                            // so the next queued job starts as soon as a slot frees.
                            Wake();
                        }
                    }
                });
                // Added while still holding gate, so the worker's finally block, which also needs
                // gate, cannot remove the entry before it is added.
                selectedTasks.Add(job.Id, new SelectedRun(task, cancellation));
                Log("upload_job_started", job);
            }
            Publish();
        }
    }

    public async Task SuspendAsync(bool pause) {
        Task[] tasks, mounted; Task idle;
        lock (gate) {
            suspending = true;
            foreach (var run in selectedTasks.Values) run.Cancellation.Cancel();
            mountedCancellation.Cancel();
            tasks = selectedTasks.Values.Select(run => run.Task).ToArray();
            mounted = mountedTasks.Values.Select(run => run.Task).ToArray();
        }
        // Failures of mounted runs are ignored, so suspension always goes on.
        await Task.WhenAll(tasks);
        try { await Task.WhenAll(mounted); } catch (Exception) { }
        // Read under gate because PostBatchAsync replaces batchIdle, and the wait keeps suspension
        // from ending while a batch request is still in flight.
        lock (gate) idle = batchIdle.Task;
        await idle;
        lock (gate) {
            try {
                // When pausing, waiting jobs become paused so Wake will not restart them; the
                // finally block lets Wake start jobs again even if a save fails.
                if (pause)
                    foreach (var job in jobs.Where(job =>
                            job.State is "queued" or "retrying")) {
                        job.State = "paused"; job.RetryAt = null; Save(job);
                    }
            }
            finally { suspending = false; Publish(); }
        }
    }
}

/// <summary>
/// An upload that cannot publish the selected file; the code tells why (source_changed: the file
/// changed after it was selected).
/// </summary>
sealed class PublishedFileException(Exception? inner, string code) : IOException(code == "source_changed"
    ? "The file changed after it was selected for upload. Cancel and select it again."
    : "The upload could not be published (" + code + ").", inner);
