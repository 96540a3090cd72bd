/*
 * Handles the queue's chunked upload path and the upload session bookkeeping around it. A
 * per-drive answer from the upload-options endpoint, cached for a limited time, decides whether an
 * entry is chunked. PrepareDraftChunksAsync then hashes each chunk with SHA-256, reusing
 * source-version hashes where a range is unchanged, and stages the digests in a .chunks file.
 * UploadChunkedAsync opens or resumes a session, sends the hash list page by page, PUTs the
 * missing chunks in parallel and completes. Entry changes are made under gate and persisted by
 * Save around each server call, so a crashed run can resume or abort.
 */
using System.Buffers;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
namespace Spools.Windows.Provider;
internal sealed partial class UploadQueue : IAsyncDisposable
{
    /// <summary>
    /// Answers whether the drive takes chunked uploads, from a per-drive cache read under gate. A
    /// failed fetch counts as not chunked. A transient failure is cached along with its exception,
    /// so callers passing wholeOnFailure false get it rethrown instead of falling back to a
    /// whole-file upload.
    /// </summary>
    private async Task<bool> AcceptsChunkedAsync(Job job, bool wholeOnFailure, CancellationToken ct)
    {
        if (!Cached(out var cached))
        {
            await optionsTurn.WaitAsync(ct);
            try
            {
                // The cache is checked again after waiting on optionsTurn, because a job that held
                // the turn may have filled it. This way concurrent jobs for one drive make a
                // single request.
                if (!Cached(out cached))
                {
                    job.Operation = "upload_options";
                    var answered = true;
                    try
                    {
                        var options = await api.GetAsync<UploadOptions>(
                            $"/api/organizations/{Uri.EscapeDataString(job.Drive.OrganizationId)}/storage/upload-options?driveId={Uri.EscapeDataString(job.Drive.Id)}", ct);
                        cached = (options.Chunked, null);
                    }
                    catch (Exception failure) when (!ct.IsCancellationRequested && failure is not UnauthorizedAccessException)
                    {
                        // Cancellation and UnauthorizedAccessException are not caught, so they
                        // propagate and nothing is cached for them.
                        Log("upload_options_failed", job, null, failure, null, null, null, null, null, null, null);
                        answered = false;
                        // A non-transient failure is cached without its exception, so it settles
                        // as a plain whole-file answer. A transient one keeps the exception for
                        // the rethrow below.
                        cached = (false, LocalReplica.IsTransient(failure) ? failure : null);
                    }
                    // A real answer is kept for 600 seconds and a failure for only 5, so the
                    // server is asked again soon after a failure.
                    lock (gate)
                        chunkedDrives[job.Drive.Id] = (cached.Chunked, cached.Failure, DateTimeOffset.UtcNow.AddSeconds(answered ? 600 : 5));
                }
            }
            finally { optionsTurn.Release(); }
        }
        // ExceptionDispatchInfo.Throw rethrows the cached exception with its original stack trace.
        // The same exception object can reach several callers within its 5-second lifetime.
        if (cached.Failure is not null && !wholeOnFailure) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(cached.Failure);
        return cached.Chunked;

        // Only an unexpired cache entry counts as a hit; an expired one is left in the dictionary
        // to be overwritten.
        bool Cached(out (bool Chunked, Exception? Failure) answer)
        {
            lock (gate)
            {
                if (chunkedDrives.TryGetValue(job.Drive.Id, out var found) && found.Until > DateTimeOffset.UtcNow)
                {
                    answer = (found.Chunked, found.Reason);
                    return true;
                }
            }
            answer = default;
            return false;
        }
    }

    /// <summary>
    /// Settles an entry's upload form. Chunked ends with a durable .chunks list of one digest per
    /// chunk in ordinal order; otherwise Chunked is false and the file is uploaded whole. Either
    /// decision is saved, so a resumed job repeats neither.
    /// </summary>
    private async Task PrepareDraftChunksAsync(Job job, Entry entry, ContentDraft draft, DraftSourceReader? readSource, CancellationToken ct)
    {
        // A decided entry is left alone, except a chunked one whose staged list has gone, which is
        // hashed again.
        if (entry is { Chunked: false } || entry is { Chunked: true } && File.Exists(ChunkListPath(entry))) return;
        // Empty files and drives that decline chunking go whole-file. A transient options failure
        // is rethrown here instead, leaving Chunked null so the choice is made on retry.
        if (entry.Chunked is null && (entry.Size == 0 || !await AcceptsChunkedAsync(job, wholeOnFailure: false, ct)))
        {
            lock (gate) { entry.Chunked = false; Save(job); }
            return;
        }
        var source = await SourceChunksAsync(job, entry, draft, ct);
        // When no source chunk list is usable and the draft keeps more than
        // ChunkedEditSourceReadLimit bytes of its source version, an undecided entry falls back to
        // a whole-file upload instead of hashing.
        if (entry.Chunked is null && source is null && draft.Source.ContentVersionId is not null && draft.KeptSourceBytes() > ChunkedEditSourceReadLimit)
        {
            lock (gate) { entry.Chunked = false; Save(job); }
            return;
        }
        entry.Operation = "hash_chunks";
        var hashing = System.Diagnostics.Stopwatch.StartNew();
        // Chunk i starts at i * ChunkSize and its digest goes in slot i of digests, so the array
        // always holds Count(Size) digests back to back.
        var count = ChunkHasher.Count(entry.Size);
        var digests = new byte[count * ChunkHasher.DigestSize];
        // One 1 MiB buffer serves all reads; a longer chunk is fed to the hash in several pieces.
        var buffer = new byte[1024 * 1024];
        var reused = 0;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        for (var ordinal = 0; ordinal < count; ordinal++)
        {
            var offset = (long)ordinal * ChunkHasher.ChunkSize;
            var length = ChunkHasher.Length(entry.Size, ordinal);
            var destination = digests.AsSpan(ordinal * ChunkHasher.DigestSize, ChunkHasher.DigestSize);
            // A source hash is reused only if the source list has this ordinal, the hex is 64
            // characters, the lengths match and the draft can still copy this range from the
            // source. A failed decode may leave partial bytes in destination, which the hashing
            // below overwrites.
            if (source is not null && ordinal < source.Length && source[ordinal] is { } chunk
                && chunk.Hash?.Length == 64 && chunk.LengthBytes == length && draft.CanCopySource(offset, length)
                && Convert.FromHexString(chunk.Hash, destination, out _, out _) == OperationStatus.Done)
            {
                reused++;
                continue;
            }
            for (var done = 0L; done < length;)
            {
                ct.ThrowIfCancellationRequested();
                // readSource is only demanded when a chunk must actually be read, so a draft fully
                // covered by reused hashes needs no reader. A zero-byte read before length is
                // reached means the draft is shorter than entry.Size.
                var read = draft.Read(offset + done, buffer.AsSpan(0, (int)Math.Min(buffer.Length, length - done)), readSource ?? throw new IOException("Draft source reader is missing."));
                if (read == 0) throw new IOException("Local draft data is truncated.");
                hash.AppendData(buffer.AsSpan(0, read));
                done += read;
            }
            // Writes the digest straight into this chunk's slot and resets the hash for the next
            // chunk.
            hash.GetHashAndReset(destination);
        }
        // The list is on disk before Chunked true is saved, so a saved chunked entry has had its
        // list written.
        await WriteChunkListAsync(entry, digests, ct);
        lock (gate) { entry.Chunked = true; Save(job); }
        Log("upload_chunks_hashed", job, hashing.ElapsedMilliseconds, null, null, null, entry, null, null, null, new { chunks = count, sourceChunksReused = reused });
    }

    /// <summary>
    /// Fetches the server's chunk list for the draft's source version so unchanged chunks need not
    /// be read. The request is skipped when there is no source version, the file fits in one chunk,
    /// or no chunk range can be copied from the source. Transient errors, cancellation and
    /// UnauthorizedAccessException propagate to the caller.
    /// </summary>
    private async Task<VersionChunk[]?> SourceChunksAsync(Job job, Entry entry, ContentDraft draft, CancellationToken ct)
    {
        if (draft.Source.ContentVersionId is not { } version || entry.Size <= ChunkHasher.ChunkSize ||
            !Enumerable.Range(0, ChunkHasher.Count(entry.Size)).Any(ordinal =>
                draft.CanCopySource((long)ordinal * ChunkHasher.ChunkSize, ChunkHasher.Length(entry.Size, ordinal))))
            return null;
        entry.Operation = "source_chunks";
        try
        {
            var source = await api.GetAsync<VersionChunks>($"/api/organizations/{Uri.EscapeDataString(job.Drive.OrganizationId)}/storage/versions/{Uri.EscapeDataString(version)}/chunks?driveId={Uri.EscapeDataString(job.Drive.Id)}", ct);
            return source.Chunks;
        }
        catch (Exception failure) when (!ct.IsCancellationRequested && failure is not UnauthorizedAccessException && !LocalReplica.IsTransient(failure))
        {
            // A source list we failed to read must not disable manifest negotiation or whole-file
            // reuse for the save itself: inability to ask is not an answer about the server.
            Log("upload_source_chunks_failed", job, null, failure, null, null, entry, null, null, null, null);
            return null;
        }
    }

    /// <summary>
    /// Uploads a chunked entry through a server session and returns the published file. It creates
    /// or resumes the session, appends hashes until the server reports the list ready, PUTs the
    /// missing chunks, then completes. A completion that still reports missing chunks starts
    /// another round with the new ranges.
    /// </summary>
    private async Task<PublishedFile> UploadChunkedAsync(Job job, Entry entry, string parent, UploadSnapshot snapshot,
    long smallReservation, CancellationToken ct)
    {
        var digests = await ReadChunkListAsync(entry, ct);
        var hashes = Hashes(digests);
        var query = $"?driveId={Uri.EscapeDataString(job.Drive.Id)}";
        // Lists of at most BatchedChunks hashes complete through PostBatchAsync; longer lists use
        // the session's own complete endpoint.
        var together = hashes.Length <= BatchedChunks;
        ChunkedResponse response;
        if (entry.Session is null)
        {
            // A null result means the server reported the upload completed at creation, so nothing
            // is sent and the completion is replayed.
            if (await CreateChunkedSessionAsync(job, entry, parent, digests, hashes, ct) is not { } opened) return await ReplayCompletionAsync(job, entry, ct);
            response = opened;
        }
        else
        {
            job.Operation = "read_chunks";
            // On resume, the server's chunk state tells how much of the hash list it already
            // holds.
            response = await api.GetAsync<ChunkedResponse>($"{SessionPath(job, entry)}/chunks{query}", ct);
        }
        // A session already completed is replayed instead of uploaded; any state other than
        // completed or pending is an error.
        if (response.Upload.State == "completed") return await ReplayCompletionAsync(job, entry, ct);
        if (response.Upload.State != "pending") throw new IOException("Upload session is not pending.");
        var sessionPath = SessionPath(job, entry);
        // Each page starts at the server's ReceivedChunkCount, not a local counter, so a page
        // whose response was lost is sent again. The check after the post stops the loop if the
        // count fails to advance, which would otherwise repeat forever.
        while (!response.Chunks.Ready)
        {
            var offset = response.Chunks.ReceivedChunkCount;
            // While the list is not ready, an offset at or past the end would ask for an empty
            // page, so it is rejected.
            if (offset < 0 || offset >= hashes.Length) throw new IOException("Invalid chunk list status.");
            job.Operation = "append_chunks";
            response = await api.PostAsync<ChunkedResponse>($"{sessionPath}/chunks{query}", new
            {
                chunks = ChunkPage(hashes, entry.Size, offset),
                offset
            }, ct);
            if (!response.Chunks.Ready && response.Chunks.ReceivedChunkCount <= offset) throw new IOException("The server did not accept the upload's chunk list.");
        }
        Log("upload_chunked_ready", job, null, null, null, null, null, null, null, null, new { chunks = hashes.Length, newBytes = response.Chunks.NewBytes, reusedBytes = response.Chunks.ReusedBytes });
        var ranges = response.Chunks.MissingChunkRanges;
        var urls = new Dictionary<int, SignedChunk>();
        // Signed URLs from the ready response are keyed by chunk ordinal for the workers to look
        // up.
        foreach (var url in response.Chunks.UploadUrls) urls[url.Ordinal] = url;
        // Holds hashes whose PUT succeeded in an earlier run. The same .stored file is then opened
        // exclusively for appending while this upload runs.
        var stored = await ReadStoredAsync(entry, ct);
        await using var storedList = new FileStream(StoredListPath(entry), FileMode.Append, FileAccess.Write, FileShare.None, bufferSize: 4096, FileOptions.Asynchronous);
        for (var round = 0; ; round++)
        {
            // The stored set skips chunks only in the first round. Once a completion still reports
            // chunks missing, the server's list is sent in full, even hashes recorded as stored.
            await PutChunksAsync(job, entry, sessionPath, query, snapshot, hashes, ranges, urls,
                round == 0 ? stored : [], storedList, smallReservation, ct);
            job.Operation = "complete_session";
            var done = together
                ? await this.PostBatchAsync<ChunkedCompletion>(job.Drive, true, new { uploadSessionId = entry.Session }, ct, true)
                : await api.PostAsync<ChunkedCompletion>($"{sessionPath}/chunks/complete{query}", new { }, ct);
            if (done.Result == "published")
            {
                return await ConfirmCompletionAsync(job, entry, new(done.File, done.Node), ct);
            }
            // Rounds run from 0 to MissingChunkRounds, so at most MissingChunkRounds + 1
            // completions are tried. Any result other than published or pending ends at once.
            if (done.Result != "pending" || round == MissingChunkRounds) throw new IOException("Upload chunks were still missing after several completions. Retry to resume.");
            ranges = done.MissingChunkRanges ?? [];
            // Signed URLs from the previous round are not carried into the next.
            urls.Clear();
        }
    }

    /// <summary>
    /// Uploads the chunks in ranges. Each distinct hash is sent once, from its first missing
    /// ordinal, even when it occurs at several ordinals; hashes in skip are neither sent nor
    /// counted missing. The work runs in up to BatchedChunks parallel UploadChunkAsync calls.
    /// </summary>
    private async Task PutChunksAsync(Job job, Entry entry, string sessionPath, string query, UploadSnapshot snapshot,
    string[] hashes, ChunkRange[] ranges, Dictionary<int, SignedChunk> urls, HashSet<string> skip,
    FileStream storedList, long smallReservation, CancellationToken ct)
    {
        var missing = new HashSet<string>();
        var pending = new List<int>();
        foreach (var range in ranges)
        {
            // Ranges are half-open [Start, End) and must lie within the hash list; one bad range
            // rejects the whole response.
            if (range.Start < 0 || range.End > hashes.Length || range.Start > range.End) throw new IOException("Invalid missing chunk list.");
            for (var ordinal = range.Start; ordinal < range.End; ordinal++)
                if (missing.Add(hashes[ordinal]) && !skip.Contains(hashes[ordinal])) pending.Add(ordinal);
        }
        // Skipped hashes count as already on the server when progress is computed.
        missing.ExceptWith(skip);
        var bytesByHash = new Dictionary<string, long>();
        // Totals each hash's bytes over all its ordinals. For hashes [a, b, a] with a missing,
        // bytesByHash[a] is len(0) + len(2), and sent starts at len(1).
        for (var ordinal = 0; ordinal < hashes.Length; ordinal++)
            bytesByHash[hashes[ordinal]] = bytesByHash.GetValueOrDefault(hashes[ordinal]) + ChunkHasher.Length(entry.Size, ordinal);
        var sent = bytesByHash.Where(item => !missing.Contains(item.Key)).Sum(item => item.Value);
        // Progress is published before any PUT, so Sent starts at the bytes the server already
        // has.
        lock (gate) { entry.Sent = sent; Publish(); }
        // A one-slot semaphore shared by the workers; it is disposed only after all of them
        // finish.
        var turn = new SemaphoreSlim(1, 1);
        try
        {
        // One ChunkUpload holds the state its workers share; each appends its hash once after its
        // PUT succeeds.
        var upload = new ChunkUpload
        {
            missing = missing, pending = pending, queue = this, job = job, smallReservation = smallReservation,
            turn = turn, ct = ct, urls = urls, alreadyStored = [], sessionPath = sessionPath, query = query,
            snapshot = snapshot, entry = entry, inFlight = [], sent = sent, storedList = storedList,
            hashes = hashes, bytesByHash = bytesByHash
        };
        // Each worker receives an index into pending; the loop stops on cancellation, and a
        // worker's exception ends the call.
        await Parallel.ForEachAsync(Enumerable.Range(0, pending.Count),
            new ParallelOptions { MaxDegreeOfParallelism = BatchedChunks, CancellationToken = ct },
            upload.UploadChunkAsync);
        }
        finally { turn.Dispose(); }
    }

    /// <summary>
    /// Creates a protocol-version-2 chunked session. Only the first ChunksPerPage hashes are sent
    /// here; UploadChunkedAsync appends the rest. Returns null when the server reports the upload
    /// already completed.
    /// </summary>
    private async Task<ChunkedResponse?> CreateChunkedSessionAsync(Job job, Entry entry, string? parent, byte[] digests, string[] hashes, CancellationToken ct)
    {
        entry.Operation = "create_session";
        // Saved before the request, so a create cut off by a crash is repeated (RepeatCreateAsync).
        lock (gate) { entry.CreatingSession = true; Save(job); }
        ChunkedResponse response;
        try { response = await api.PostAsync<ChunkedResponse>(
            $"/api/organizations/{Uri.EscapeDataString(job.Drive.OrganizationId)}/storage/uploads",
            new
            {
                protocolVersion = 2,
                driveId = job.Drive.Id,
                sizeBytes = entry.Size,
                clientWriteId = entry.Key,
                targetNodeId = entry.TargetNodeId,
                name = entry.TargetNodeId is null ? entry.Name : null,
                parentNodeId = entry.TargetNodeId is null ? parent : null,
                baseMetadataVersion = entry.BaseMetadataVersion,
                baseContentVersionId = entry.BaseContentVersionId,
                chunkSha256 = hashes.Take(ChunksPerPage).ToArray()
            }, ct); }
        // The server answered: the create is not in doubt, so it is not repeated.
        catch (ApiException) { lock (gate) { entry.CreatingSession = false; Save(job); } throw; }
        // The session id is saved in the same step that clears CreatingSession, so a crash leaves
        // either the flag, which leads to a repeated create, or the id.
        var published = response.Upload.State == "completed";
        lock (gate) { entry.Session = response.Upload.Id; entry.CreatingSession = false; Save(job); }
        {
            // A session still pending marks the entry Chunked and is saved, so a resumed run takes
            // the chunked path.
            if (!published)
            {
                lock (gate)
                {
                    entry.Chunked = true;
                    Save(job);
                }
            }
        }
        if (published) return null;
        // Writes the digests the session was created from to the staged list before the response
        // is used.
        await WriteChunkListAsync(entry, digests, ct);
        return response;
    }

    /// <summary>
    /// Puts the upload's destination into a request body. It is either an existing target node with
    /// its base metadata and content versions, or a new name with an optional parent and an
    /// optional base content version.
    /// </summary>
    private static void SetDestination(Dictionary<string, object?> body, Entry entry, string? parent)
    {
        if (entry.TargetNodeId is not null)
        {
            body["targetNodeId"] = entry.TargetNodeId;
            body["baseMetadataVersion"] = entry.BaseMetadataVersion;
            body["baseContentVersionId"] = entry.BaseContentVersionId;
            return;
        }
        body["name"] = entry.Name;
        if (parent is not null) body["parentNodeId"] = parent;
        if (entry.BaseContentVersionId is not null) body["baseContentVersionId"] = entry.BaseContentVersionId;
    }

    /// <summary>
    /// Resends the create that matches the entry's mode, with chunked mode reusing the staged list,
    /// so a session created before a crash gets its id recorded before AbortAsync aborts it.
    /// </summary>
    private async Task RepeatCreateAsync(Job job, Entry entry, string parent, CancellationToken ct)
    {
        if (entry.Chunked == true)
        {
            var digests = await ReadChunkListAsync(entry, ct);
            await CreateChunkedSessionAsync(job, entry, parent, digests, Hashes(digests), ct);
        }
        else await CreateSessionAsync(job, entry, parent, ct);
    }

    /// <summary>
    /// A page holds min(ChunksPerPage, hashes.Length - offset) items, each a hash with its chunk's
    /// byte length.
    /// </summary>
    private static object[] ChunkPage(string[] hashes, long size, int offset) => [.. Enumerable.Range(offset, Math.Min(ChunksPerPage, hashes.Length - offset)).Select(ordinal => new { hash = hashes[ordinal], lengthBytes = ChunkHasher.Length(size, ordinal) })];
    /// <summary>
    /// Converts each DigestSize slice to lowercase hex; bytes after the last whole digest are
    /// ignored.
    /// </summary>
    private static string[] Hashes(byte[] digests) => [.. Enumerable.Range(0, digests.Length / ChunkHasher.DigestSize).Select(ordinal => Convert.ToHexStringLower(digests.AsSpan(ordinal * ChunkHasher.DigestSize, ChunkHasher.DigestSize)))];

    private async Task<byte[]> ReadChunkListAsync(Entry entry, CancellationToken ct)
    {
        var path = ChunkListPath(entry);
        if (!File.Exists(path)) throw new IOException("Staged chunk list is missing. Cancel and select the source again.");
        var digests = await File.ReadAllBytesAsync(path, ct);
        // A list whose length does not equal Count(Size) digests, such as one staged for another
        // size, is rejected instead of used.
        if (digests.Length != ChunkHasher.Count(entry.Size) * ChunkHasher.DigestSize) throw new IOException("Staged chunk list is invalid. Cancel and select the source again.");
        return digests;
    }

    private async Task WriteChunkListAsync(Entry entry, byte[] digests, CancellationToken ct)
    {
        var path = ChunkListPath(entry);
        try
        {
            // Written to .tmp, flushed to disk, then moved over the list, so a crash leaves either
            // the old list or the complete new one. The finally removes any .tmp left after a
            // failure.
            await using (var list = new FileStream(path + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.Asynchronous))
            {
                await list.WriteAsync(digests, ct);
                await list.FlushAsync(ct);
                list.Flush(flushToDisk: true);
            }
            File.Move(path + ".tmp", path, overwrite: true);
        }
        finally { File.Delete(path + ".tmp"); }
    }

    private async Task<HashSet<string>> ReadStoredAsync(Entry entry, CancellationToken ct)
    {
        var path = StoredListPath(entry);
        // The .stored file holds raw digests appended as chunks are stored; if it is absent,
        // nothing has been stored yet.
        return File.Exists(path) ? [.. Hashes(await File.ReadAllBytesAsync(path, ct))] : [];
    }

    /// <summary>
    /// Throws IOException when the entry has no session id.
    /// </summary>
    private static string SessionPath(Job job, Entry entry) => $"/api/organizations/{Uri.EscapeDataString(job.Drive.OrganizationId)}/storage/uploads/{Uri.EscapeDataString(entry.Session ?? throw new IOException("Upload session identity is missing."))}";

    private async Task<HttpResponseMessage> PutAsync(string url, Dictionary<string, string?>? headers, HttpContent content, CancellationToken ct)
    {
        var destination = new Uri(url);
        // Only HTTPS storage URLs are accepted; plain HTTP is allowed only when both the URL and
        // the configured API origin are loopback.
        if (destination.Scheme != Uri.UriSchemeHttps && !(destination.Scheme == Uri.UriSchemeHttp && destination.IsLoopback && new Uri(configuration.ApiOrigin).IsLoopback)) throw new IOException("Uploads require secure storage URLs.");
        using var request = new HttpRequestMessage(HttpMethod.Put, destination) { Content = content };
        // A signed header goes on the content when it is a content header, otherwise on the
        // request; a header neither accepts fails the upload.
        foreach (var header in headers ?? [])
            if (!request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value) && !request.Headers.TryAddWithoutValidation(header.Key, header.Value)) throw new IOException("Unsupported signed upload header.");
        // Disposing the request also disposes its content; disposing the response is left to the
        // caller.
        return await storage.SendAsync(request, ct);
    }

    /// <summary>
    /// Checks that the staged source is still usable: it must exist, not be a link, be unchanged
    /// per SourceChanged, and for a new file be at most int.MaxValue bytes. Otherwise it deletes
    /// the staged file and its side files and throws source_changed. It never awaits, so it runs
    /// synchronously.
    /// </summary>
    private async Task StageAsync(Job job, Entry entry, string path, CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        FileInfo actual;
        try { actual = new FileInfo(path); }
        catch (IOException) { actual = null!; }
        if (actual is null || !actual.Exists || actual.LinkTarget is not null || (entry.TargetNodeId is null && actual.Length > int.MaxValue) || SourceChanged(entry, actual))
        {
            // Each deletion is best-effort, so an IOException on one neither stops the others nor
            // replaces the source_changed error.
            try { System.IO.File.Delete(path); } catch (IOException) { }
            try { System.IO.File.Delete(ChunkListPath(entry)); } catch (IOException) { }
            try { System.IO.File.Delete(path + ".tmp"); } catch (IOException) { }
            try { System.IO.File.Delete(StoredListPath(entry)); } catch (IOException) { }
            throw new PublishedFileException(null, "source_changed");
        }
    }

    /// <summary>
    /// For each entry it resolves a create left in doubt, aborts a pending session and deletes
    /// staging. A session found completed is recorded as done with Sent equal to Size instead of
    /// aborted; other states are left alone.
    /// </summary>
    private async Task AbortAsync(Job job, CancellationToken ct)
    {
        foreach (var entry in job.Entries)
        {
            if (entry.CreatingSession && entry.Session is null)
            {
                // A nested entry's parent is the Node of the entry its Parent names; Single throws
                // unless exactly one entry matches.
                var parent = entry.Parent is null ? job.ParentId : job.Entries.Single(item => item.Id == entry.Parent).Node!;
                await RepeatCreateAsync(job, entry, parent, ct);
            }
            if (entry.Session is not null && !entry.Done)
            {
                job.Operation = "abort_session";
                var path = $"/api/organizations/{Uri.EscapeDataString(job.Drive.OrganizationId)}/storage/uploads/{Uri.EscapeDataString(entry.Session)}";
                var query = $"?driveId={Uri.EscapeDataString(job.Drive.Id)}";
                var response = await api.GetAsync<SessionResponse>(path + query, ct);
                if (response.Upload.State == "completed")
                {
                    entry.Done = true;
                    entry.Sent = entry.Size;
                }
                else if (response.Upload.State == "pending")
                    await api.PostAsync<JsonElement>(path + "/abort" + query, new { }, ct);
            }
            job.Operation = "cleanup";
            DeleteStaging(entry);
        }
    }
    /// <summary>
    /// Whole-file counterpart of CreateChunkedSessionAsync with the same crash handling; it sends
    /// partSize instead of hashes.
    /// </summary>
    private async Task<SessionResponse> CreateSessionAsync(Job job, Entry entry, string? parent, CancellationToken ct)
    {
        entry.Operation = "create_session";
        lock (gate) { entry.CreatingSession = true; Save(job); }
        SessionResponse response;
        try { response = await api.PostAsync<SessionResponse>(
            $"/api/organizations/{Uri.EscapeDataString(job.Drive.OrganizationId)}/storage/uploads",
            new
            {
                driveId = job.Drive.Id,
                sizeBytes = entry.Size,
                partSize = entry.PartSize,
                clientWriteId = entry.Key,
                targetNodeId = entry.TargetNodeId,
                name = entry.TargetNodeId is null ? entry.Name : null,
                parentNodeId = entry.TargetNodeId is null ? parent : null,
                baseMetadataVersion = entry.BaseMetadataVersion,
                baseContentVersionId = entry.BaseContentVersionId,
            }, ct); }
        // The server answered: the create is not in doubt, so it is not repeated.
        catch (ApiException) { lock (gate) { entry.CreatingSession = false; Save(job); } throw; }
        lock (gate) { entry.Session = response.Upload.Id; entry.CreatingSession = false; Save(job); }
        return response;
    }

    /// <summary>
    /// Deletes staging for done entries, or for every entry once the job is completed or cancelled.
    /// </summary>
    private void CleanupFinished(Job job)
    {
        foreach (var entry in job.Entries.Where(entry => entry.Done || job.State is "completed" or "cancelled"))
            DeleteStaging(entry);
    }
    /// <summary>
    /// File.Delete ignores a missing file, so this suits entries that staged only some of these
    /// files.
    /// </summary>
    private void DeleteStaging(Entry entry)
    {
        System.IO.File.Delete(Path.Combine(Root, entry.Id + ".bin"));
        System.IO.File.Delete(Path.Combine(Root, entry.Id + ".bin.tmp"));
        System.IO.File.Delete(ChunkListPath(entry));
        System.IO.File.Delete(ChunkListPath(entry) + ".tmp");
        System.IO.File.Delete(StoredListPath(entry));
    }
    private string ChunkListPath(Entry entry) => Path.Combine(Root, entry.Id + ".chunks");
    private string StoredListPath(Entry entry) => Path.Combine(Root, entry.Id + ".stored");
    /// <summary>
    /// Same tmp-then-move pattern as the chunk list; the callers in this file hold gate.
    /// </summary>
    private void Save(Job job)
    {
        var destination = Path.Combine(Root, job.Id + ".json");
        using (var file = new FileStream(destination + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(file, job, ClientConfiguration.Json);
            file.Flush(flushToDisk: true);
        }
        File.Move(destination + ".tmp", destination, true);
    }
    /// <summary>
    /// Builds a fresh status array and publishes it with Volatile.Write, so readers never see a
    /// partly built array; Sent and Size are summed over entries for progress.
    /// </summary>
    private void Publish() => Volatile.Write(ref status, jobs.Select(job => new UploadStatus(
        job.Id, job.Drive.Name, job.Name, job.State, job.CurrentFile,
        job.Entries.Sum(entry => entry.Sent), job.Entries.Sum(entry => entry.Size), job.Entries.Count(entry => entry.Done),
        job.Entries.Count, job.Error, job.Cancel, job.DestinationPath, job.Mounted, job.RetryAt, job.State == "retrying" && job.WaitingForConnection)).ToArray());
}
