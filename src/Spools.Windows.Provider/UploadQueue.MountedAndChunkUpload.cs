/*
 * Publishes a single mounted-drive file through the upload queue, and uploads single chunks of a
 * larger upload in parallel. PublishMountedAsync reuses or creates a persisted one-entry job under
 * the queue's gate lock. It holds a file slot while it uploads, saves the resulting publication,
 * and checks it against a fresh drive snapshot before marking the job completed. ChunkUpload holds
 * state shared by concurrent UploadChunkAsync calls: the turn semaphore serializes URL signing and
 * writes to the stored-hash list, while the gate lock guards progress totals before each Publish.
 */
using System.Diagnostics;
using System.Net;
using System.Runtime.ExceptionServices;

namespace Spools.Windows.Provider;

internal sealed partial class UploadQueue : IAsyncDisposable
{
    /// <summary>
    /// Returns the verified published node; on any failure the job is left paused with an error
    /// message and an exception is rethrown.
    /// </summary>
    async Task<StorageNode> PublishMountedAsync(NamespaceCommand command, Drive drive, string path, ContentDraft draft,
        DraftSourceReader readSource, CancellationToken token)
    {
        Job job;
        lock (gate)
        {
            // An existing job with the command's id is reused, so a retried publish continues the
            // same persisted job and keeps any publication already recorded on it.
            job = jobs.SingleOrDefault(item => item.Id == command.Id) ?? new Job
            {
                Id = command.Id,
                Drive = drive,
                Name = command.Node.Name,
                ParentId = command.Node.ParentId,
                Mounted = true,
                Entries =
                [
                    new Entry
                    {
                        Id = command.Id, Key = command.Id, Source = path, Name = command.Node.Name,
                        Size = draft.Length, TargetNodeId = command.TargetNodeId,
                        BaseMetadataVersion = command.BaseVersion,
                        BaseContentVersionId = command.Node.ContentVersionId
                    }
                ]
            };
            // Only a newly created job is saved and registered; Save runs before Add, so if saving
            // throws the job is not registered.
            if (!jobs.Contains(job))
            {
                Save(job);
                jobs.Add(job);
            }
            if (job.Cancel)
                throw new IOException("This recovered upload is being discarded. Complete the discard before resuming this Drive.");
            job.State = "uploading";
            job.CurrentFile = command.Node.Name;
            job.Error = null;
            Publish();
        }
        // Records whether WaitAsync returned, so the finally block releases the slot only when
        // this call actually took it, not after a cancelled wait.
        var acquired = false;
        try
        {
            try
            {
                await fileSlots.WaitAsync(token);
                acquired = true;
                // When an earlier attempt already saved a publication, the upload is skipped and
                // only the verification below runs again.
                if (job.Publication is null)
                {
                    var publication = await UploadAsync(job, job.Entries.Single(), new Dictionary<string, Entry>(),
                            token, draft, readSource)
                        ?? throw new IOException("Mounted upload did not return a file identity.");
                    lock (gate)
                    {
                        job.Publication = publication;
                        Save(job);
                    }
                }
                // The publication is checked against a fresh snapshot: if the node is gone or its
                // content version differs from the one this upload produced, the call fails with
                // 409.
                var snapshot = await api.GetSnapshotAsync(drive, token);
                var node = snapshot.Items.SingleOrDefault(item => item.Id == job.Publication.NodeId);
                if (node is null || node.ContentVersionId != job.Publication.FileVersionId)
                {
                    Log("mounted_publication_superseded", job, null, null, null, null, null, null, null, null, null);
                    throw new ApiException(409, null);
                }
                // A node that is not a file, or whose size differs from the draft length, is
                // rejected.
                if (node.Kind != "file" || node.SizeBytes != job.Entries[0].Size)
                    throw new IOException("Published file size does not match the local draft. Local bytes are retained.");
                lock (gate)
                {
                    job.State = "completed";
                    job.Entries[0].Done = true;
                    // Sent is set to Size so progress reads as complete.
                    job.Entries[0].Sent = job.Entries[0].Size;
                    Publish();
                }
                Log("mounted_upload_published", job, null, null, null, null, null, null, null, null, null);
                return node;
            }
            catch (Exception ex)
            {
                // RecheckAccessAsync may return a different exception to report instead of ex; its
                // message becomes the job's error, except cancellation, which is shown as a
                // resumable pause.
                var error = await RecheckAccessAsync(job, ex, token);
                lock (gate)
                {
                    job.State = "paused";
                    job.Error = error is OperationCanceledException
                        ? "Transfer paused. Reconnect the Drive to resume."
                        : error.Message;
                    Publish();
                }
                Log("mounted_upload_failed", job, null, error, null, null, job.Entries[0], null, null, null, null);
                // A SourceUnavailableException nested anywhere inside ex takes precedence over the
                // error above: ex is wrapped in a new SourceUnavailableException.
                for (var inner = ex.InnerException; inner is not null; inner = inner.InnerException)
                    if (inner is SourceUnavailableException)
                        throw new SourceUnavailableException(ex);
                // ExceptionDispatchInfo.Throw raises the replacement with its own stack trace
                // intact; otherwise throw; keeps the stack of ex.
                if (error != ex)
                    ExceptionDispatchInfo.Throw(error);
                throw;
            }
        }
        finally
        {
            if (acquired)
                fileSlots.Release();
        }
    }

    /// <summary>
    /// Carries the state shared by concurrent UploadChunkAsync calls for one entry; turn guards
    /// urls, alreadyStored and storedList, while queue.gate guards inFlight, sent and entry.Sent.
    /// </summary>
    sealed class ChunkUpload
    {
        public HashSet<string> missing = default!;
        public List<int> pending = default!;
        public UploadQueue queue = default!;
        public Job job = default!;
        public long smallReservation;
        public SemaphoreSlim turn = default!;
        public CancellationToken ct;
        public Dictionary<int, SignedChunk> urls = default!;
        public HashSet<int> alreadyStored = default!;
        public string sessionPath = default!;
        public string query = default!;
        public UploadSnapshot snapshot = default!;
        public Entry entry = default!;
        /// <summary>
        /// Bytes reported so far for each chunk still uploading; entry.Sent is kept equal to sent
        /// plus the sum of these values.
        /// </summary>
        public Dictionary<int, long> inFlight = default!;
        public long sent;
        public FileStream storedList = default!;
        public string[] hashes = default!;
        public Dictionary<string, long> bytesByHash = default!;

        /// <summary>
        /// Predicate for hash/size pairs: a hash counts as stored when it is absent from missing.
        /// </summary>
        internal bool IsStored(KeyValuePair<string, long> pair) => !missing.Contains(pair.Key);

        internal async ValueTask UploadChunkAsync(int index, CancellationToken admission)
        {
            var ordinal = pending[index];
            // Admission waits on its own token, while signing and PUTs use ct; the reservation is
            // returned in the outer finally on every path.
            var viewerLimited = await queue.AcquirePartAsync(job.Drive.Id, smallReservation, admission);
            try
            {
                try
                {
                    SignedChunk? signed = null;
                    var refreshed = false;
                    while (true)
                    {
                        await turn.WaitAsync(ct);
                        try
                        {
                            // After a 403 the URL map is cleared only if it still holds the
                            // refused URL; if another task already re-signed this ordinal, its
                            // fresh URL is used instead.
                            if (refreshed && urls.GetValueOrDefault(ordinal) == signed)
                                urls.Clear();
                            if (!urls.ContainsKey(ordinal) && !alreadyStored.Contains(ordinal))
                            {
                                job.Operation = "sign_chunks";
                                // Signs a batch starting at this chunk; e.g. with a batch size of
                                // 3 and pending [4,7,9,12] at index 1 where 9 already has a URL,
                                // the request is [7,12].
                                var batch = pending.Skip(index)
                                    .Where(other => other == ordinal || !urls.ContainsKey(other) && !alreadyStored.Contains(other))
                                    .Take(SignedChunkBatch)
                                    .ToArray();
                                var signedUrls = await queue.api.PostAsync<ChunkUrlsResponse>(
                                    sessionPath + "/chunk-urls" + query, new { ordinals = batch }, ct);
                                foreach (var chunk in signedUrls.ChunkUrls)
                                {
                                    // A returned ordinal outside the requested batch is rejected
                                    // before it can overwrite another chunk's URL.
                                    if (!batch.AsSpan().Contains(chunk.Ordinal))
                                        throw new IOException("Invalid signed upload chunk.");
                                    urls[chunk.Ordinal] = chunk;
                                }
                                // Requested ordinals that came back without a URL are treated as
                                // already stored, so they are neither requested again nor
                                // uploaded.
                                alreadyStored.UnionWith(batch.Where(other => !urls.ContainsKey(other)));
                            }
                            urls.TryGetValue(ordinal, out signed);
                        }
                        finally
                        {
                            turn.Release();
                        }
                        // No URL means the chunk is already stored: the PUT is skipped, but its
                        // hash is still recorded below.
                        if (signed is null)
                            break;
                        var elapsed = Stopwatch.StartNew();
                        var progress = Stopwatch.StartNew();
                        job.Operation = "put_chunk";
                        // The request body is the slice of the snapshot at offset ordinal times
                        // ChunkSize, with the length ChunkHasher.Length gives for this ordinal.
                        using (var response = await queue.PutAsync(signed.Url, signed.Headers,
                                   new PartContent(snapshot, (long)ordinal * ChunkHasher.ChunkSize,
                                       ChunkHasher.Length(entry.Size, ordinal), bytes =>
                                       {
                                           // Progress is throttled: the stopwatch starts with the
                                           // request, so each report comes only after 500 ms have
                                           // passed since the start or the previous report.
                                           if (progress.ElapsedMilliseconds < 500)
                                               return;
                                           lock (queue.gate)
                                           {
                                               inFlight[ordinal] = bytes;
                                               entry.Sent = sent + inFlight.Values.Sum();
                                               queue.Publish();
                                           }
                                           progress.Restart();
                                       }), ct))
                        {
                            // One 403 is retried after signing again; a second 403 falls through
                            // to the failure below.
                            if (response.StatusCode == HttpStatusCode.Forbidden && !refreshed)
                            {
                                refreshed = true;
                                continue;
                            }
                            // 409 and 412 are accepted like success, so the chunk is still
                            // recorded as stored.
                            if (!response.IsSuccessStatusCode
                                && response.StatusCode is not (HttpStatusCode.Conflict or HttpStatusCode.PreconditionFailed))
                                throw new HttpRequestException(
                                    $"Storage upload returned HTTP {(int)response.StatusCode}. Retry to resume.", null,
                                    response.StatusCode);
                            queue.Log("upload_chunk_sent", job, elapsed.ElapsedMilliseconds, null, null, viewerLimited, entry,
                                smallReservation != 0, null, null, null);
                        }
                        break;
                    }
                    // The chunk's hash is appended and flushed under turn, so concurrent writes
                    // don't interleave and the record is flushed before progress counts the chunk.
                    await turn.WaitAsync(ct);
                    try
                    {
                        await storedList.WriteAsync(Convert.FromHexString(hashes[ordinal]), ct);
                        await storedList.FlushAsync(ct);
                    }
                    finally
                    {
                        turn.Release();
                    }
                    lock (queue.gate)
                    {
                        inFlight.Remove(ordinal);
                        // sent grows by the byte count recorded for this chunk's hash, and the
                        // in-flight partial is dropped first so it is not counted twice.
                        sent += bytesByHash[hashes[ordinal]];
                        entry.Sent = sent + inFlight.Values.Sum();
                        queue.Publish();
                    }
                }
                catch
                {
                    // On failure this chunk's partial progress is removed, so entry.Sent falls
                    // back to the bytes of finished chunks.
                    lock (queue.gate)
                    {
                        inFlight.Remove(ordinal);
                        entry.Sent = sent + inFlight.Values.Sum();
                        queue.Publish();
                    }
                    throw;
                }
            }
            finally
            {
                queue.ReleasePart(job.Drive.Id, smallReservation);
            }
        }
    }
}
