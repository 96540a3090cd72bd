/*
 * Provides structured diagnostic logging for upload jobs, a throttle that admits upload parts,
 * disposal, and the record and class shapes for jobs, entries and batch calls. A part is admitted
 * either by a global part count or by a small-file byte budget. While a viewer download on the
 * same drive is recent, only one part runs on that drive. AcquirePartAsync and ReleasePart must be
 * called as a pair with the same drive id and reservation. Both change shared counters under gate,
 * and each release replaces capacityChanged so waiting acquirers check again.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Spools.Windows.Provider;

internal sealed partial class UploadQueue : IAsyncDisposable
{
    private void Log(string eventName, Job job, long? elapsedMs = null,
        Exception? error = null, int? partNumber = null,
        bool? viewerLimited = null, Entry? entry = null, bool? smallFile = null,
        int? copiedParts = null, int? refusedParts = null, object? detail = null)
    {
        // An ApiException supplies its own status, an HttpRequestException supplies its StatusCode
        // when that is set, and any other error gives a null status.
        var status = error is ApiException apiError ? apiError.Status
            : error is HttpRequestException { StatusCode: { } code } ? (int?)code : null;
        try
        {
            ClientLog.Write(configuration, eventName, new
            {
                uploadId = job.Id, driveId = job.Drive.Id, state = job.State, retryAt = job.RetryAt,
                failures = job.Failures, operation = entry?.Operation ?? job.Operation,
                fileId = entry?.Id, partNumber, viewerLimited, smallFile, copiedParts, refusedParts,
                activeSelectedUploads = selectedTasks.Count,
                errorType = error?.GetType().Name, hresult = error?.HResult,
                statusCode = status, bytes = job.Entries.Sum(entry => entry.Sent), elapsedMs, detail
            });
        }
        catch (Exception ex)
        {
            // A logging failure is recorded on the job and published instead of being rethrown, so
            // diagnostics cannot fail the upload.
            lock (gate) { job.Error = $"Diagnostic logging failed: {ex.Message}"; Publish(); }
        }
    }

    private async Task<bool> AcquirePartAsync(string driveId, long smallReservation,
        CancellationToken cancellationToken)
    {
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Task wait;
            lock (gate)
            {
                var active = driveParts.GetValueOrDefault(driveId);
                var viewerBusy = cache.HasRecentViewerDownload(driveId);
                // A zero reservation means a chunked part limited by BatchedChunks; any other
                // value is a byte count checked against the budget. For example, with 3 bytes in
                // use, a reservation of 2 and a limit of 5, the part is admitted because 5 <= 5.
                if ((smallReservation == 0
                    ? activeParts < BatchedChunks
                    : smallFileBytes + smallReservation <=
                      ChunkedEditSourceReadLimit)
                    && (!viewerBusy || active == 0))
                {
                    if (smallReservation == 0) activeParts++;
                    else smallFileBytes += smallReservation;
                    driveParts[driveId] = active + 1;
                    // Tells the caller whether it was admitted as the only part on a drive with
                    // recent viewer activity.
                    return viewerBusy;
                }
                // The task is read inside the lock, so a release that happens after this point
                // completes the same task this loop waits on.
                wait = capacityChanged.Task;
            }
            // The one-second timeout forces a re-check, because the viewer-busy state can expire
            // without any release signalling it.
            try { await wait.WaitAsync(TimeSpan.FromSeconds(1), cancellationToken); }
            catch (TimeoutException) { }
        }
    }
    private void ReleasePart(string driveId, long smallReservation)
    {
        lock (gate)
        {
            if (smallReservation == 0) activeParts--;
            else smallFileBytes -= smallReservation;
            // The drive key is removed at zero so that GetValueOrDefault returns 0 for idle
            // drives.
            if (--driveParts[driveId] == 0) driveParts.Remove(driveId);
            (capacityChanged, var previous) = (new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously), capacityChanged);
            // The old source is completed only after the swap, so a woken waiter picks up the new
            // task. Asynchronous continuations keep waiters from running inline while gate is
            // held.
            previous.SetResult();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Running work is suspended before the cancellation sources and slots it may still use are
        // disposed.
        await SuspendAsync(false);
        disposed = true;
        mountedCancellation.Dispose();
        foreach (var run in mountedTasks.Values) run.Cancellation.Dispose();
        storage.Dispose(); fileSlots.Dispose();
    }
    private sealed record BatchKey(string OrganizationId, string DriveId, bool Complete, bool Chunked);
    private sealed record BatchCall(object Body, TaskCompletionSource<JsonElement> Result);
    private sealed class BatchQueue
    {
        public int Sending { get; set; }
        public List<BatchCall> Waiting { get; } = [];
    }
    private sealed record BatchResponse(JsonElement[] Results);
    private sealed class Entry
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Key { get; set; } = Guid.NewGuid().ToString("N");
        public string Source { get; set; } = "";
        public string? Parent { get; set; }
        public string Name { get; set; } = "";
        public bool Folder { get; set; }
        public long Size { get; set; }
        public long Modified { get; set; }
        public long PartSize { get; set; }
        public bool? SinglePart { get; set; }
        public string? Node { get; set; }
        public string? Session { get; set; }
        public bool CreatingSession { get; set; }
        public string? Checksum { get; set; }
        public bool? Chunked { get; set; }
        public bool Done { get; set; }
        public long Sent { get; set; }
        public string? TargetNodeId { get; set; }
        public long? BaseMetadataVersion { get; set; }
        public string? BaseContentVersionId { get; set; }
        /// <summary>
        /// Not serialized, so after a reload Log falls back to the job's Operation.
        /// </summary>
        [JsonIgnore] public string? Operation { get; set; }
    }
    private sealed class Job
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = "";
        public string State { get; set; } = "queued";
        public Drive Drive { get; set; } = null!;
        public string ParentId { get; set; } = null!;
        public string DestinationPath { get; set; } = "/";
        public List<Entry> Entries { get; set; } = [];
        public string? Error { get; set; }
        public DateTimeOffset? RetryAt { get; set; }
        public bool WaitingForConnection { get; set; }
        public int Failures { get; set; }
        public string? CurrentFile { get; set; }
        public string? Operation { get; set; }
        public bool Cancel { get; set; }
        public bool Mounted { get; set; }
        public PublishedFile? Publication { get; set; }
    }
    private sealed record PublishedFile(string NodeId, string FileVersionId);
    private sealed record DrivesResponse(Drive[] Drives);
    private sealed record CompletionResponse(PublishedFile File, StorageNode Node);
    private sealed record SourceChecksum(string Crc64nvme);

    private bool ChunkedTarget(Job job, out (bool Batched, Exception? Rejection) cached)
    {
        lock (gate)
        {
            // A cache entry counts only until its Until time; an expired entry is treated as
            // absent and cached is left at default.
            var found = chunkedDrives.TryGetValue(job.Drive.Id, out var known)
                && DateTimeOffset.UtcNow < known.Until;
            cached = found ? (known.Chunked, known.Reason) : default;
            return found;
        }
    }
}
