/*
 * Runs queued upload jobs end to end and manages the background publication runs of mounted
 * drafts. RunAsync aborts a cancelled job, or uploads its folders one by one and then its files in
 * parallel, and turns any failure into a retry schedule or a final failed state. The draft methods
 * key each run by command id in mountedTasks, under linked cancellation sources, and stop,
 * discard, reconcile or complete those runs. The jobs list, mountedTasks and the job and entry
 * fields are changed under the gate lock, and each change is followed by Save and Publish.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace Spools.Windows.Provider;

internal sealed partial class UploadQueue : IAsyncDisposable {
 /// <summary>
 /// Ends with the job completed or cancelled, back in queued if ct was cancelled, or retrying or
 /// failed for any other error; each Operation label set below names the phase that was running
 /// when a failure is logged.
 /// </summary>
 private async Task RunAsync(Job job, CancellationToken ct) {
  try {
   job.Operation = "cleanup"; CleanupFinished(job);
   if (job.Cancel) await AbortAsync(job, ct);
   else {
    // The destination is checked only when the job has a parent folder and unfinished entries, so
    // a job whose entries are all done makes no lookup call.
    if (job.ParentId != null
     && job.Entries.Any(entry => !entry.Done)) {
     job.Operation = "validate_destination";
     if (!(await GetDestinationsAsync(job.Drive, ct)).Any(folder => folder.Id == job.ParentId))
      throw new IOException("The upload destination is no longer available. Cancel and choose another folder.");
    }
    // Holds every folder entry, finished or not, unlike the loop below; ToDictionary throws if two
    // entries share an Id.
    var folders = job.Entries.Where(entry => entry.Folder).ToDictionary(entry => entry.Id);
    // Folders go one at a time, in list order, before any file; each is marked Done and saved
    // under the lock, so a later run skips it.
    foreach (var folder in job.Entries.Where(entry => entry.Folder && !entry.Done)) {
     ct.ThrowIfCancellationRequested(); job.CurrentFile = folder.Name;
     await UploadAsync(job, folder, folders, ct, null, null);
     lock (gate) {
      folder.Done = true;
      Save(job);
      Publish();
     }
    }
    var files = job.Entries.Where(entry => !entry.Folder && !entry.Done).ToArray();
    // The chunked capability is probed only when some non-empty file does not yet know whether it
    // goes chunked.
    if (files.Any(entry => entry.Chunked == null && entry.Size > 0)) await AcceptsChunkedAsync(job, true, ct);
    lock (gate) {
     job.CurrentFile = files.Length == 1 ? files[0].Name : $"{files.Length} files";
     job.Operation = "upload_files";
     Publish();
    }
    // Up to 64 bodies are admitted, but fileSlots limits how many upload at once; when one body
    // throws, the admission token stops queued bodies, while started uploads only watch ct.
    await Parallel.ForEachAsync(files,
     new ParallelOptions { MaxDegreeOfParallelism = 64, CancellationToken = ct },
     async (entry, admissionToken) => {
       await fileSlots.WaitAsync(admissionToken);
       try {
        await UploadAsync(job, entry, folders, ct, null, null);
        lock (gate) {
         entry.Done = true;
         // Sent is set to Size so progress shows the file as complete whatever the last partial
         // count was.
         entry.Sent = entry.Size;
         Save(job);
         Publish();
        }
        // Staging is deleted only after Done has been saved, so an interrupted run still finds the
        // bytes of any entry not yet marked done.
        entry.Operation = "cleanup";
        DeleteStaging(entry);
       } catch (Exception error) {
        Log("upload_file_failed", job, error: error, entry: entry);
        // Rethrowing makes ForEachAsync fail, so the outer catch classifies the error for the
        // whole job.
        throw;
       } finally {
        fileSlots.Release();
       }
      });
   }
   // Also reached after AbortAsync, so Cancel chooses the final state; the failure count and retry
   // time are cleared for a later run.
   lock (gate) {
    job.State = job.Cancel ? "cancelled" : "completed";
    job.CurrentFile = null;
    job.Failures = 0;
    job.RetryAt = null;
    Save(job);
    Publish();
   }
    Log("upload_finished", job);
  } catch (OperationCanceledException) when (ct.IsCancellationRequested) {
   lock (gate) {
    job.State = "queued";
    Save(job);
    Publish();
   }
   return;
  } catch (Exception error) {
   // The recheck may replace the error, and retryability is judged on the replacement, while the
   // message text below still comes from the original error.
   var access = await RecheckAccessAsync(job, error, ct); var retryable = Retryable(access);
   lock (gate) {
    // Checked again because cancellation may have arrived during the access recheck.
    if (ct.IsCancellationRequested) { job.State = "queued"; job.RetryAt = null; Save(job); Publish(); return; }
    job.Failures = Math.Min(30, job.Failures + 1);
    // The delay doubles per failure up to 60 seconds: failure 1 waits 2 s, failure 3 waits 8 s,
    // failure 6 would wait 64 s and is capped at 60; capping Failures at 30 keeps Math.Pow
    // bounded.
    job.RetryAt = retryable ? DateTimeOffset.UtcNow.AddSeconds(Math.Min(60, Math.Pow(2, job.Failures))) : null;
    job.State = retryable ? "retrying" : "failed";
    // Marks retryable connection-level failures: an HTTP error with no status code, a cancellation
    // or a timeout.
    job.WaitingForConnection = retryable && access is HttpRequestException { StatusCode: null } or OperationCanceledException or TimeoutException;
    var text = error is ApiException apiError ? apiError.Status switch {
     402 => "Storage quota or plan limit reached (HTTP 402). Free up space or upgrade the plan, then retry.",
     403 => retryable
      ? "Upload request denied (HTTP 403). Retrying automatically after checking Drive access."
      : "Upload access denied (HTTP 403). Restore Drive access before retrying.",
     409 => "Upload conflicts with the Drive's current contents (HTTP 409). Resolve the conflict, or cancel and select a renamed source.",
     _ => error.Message } : error.Message;
    job.Error = job.Cancel ? "Cancellation has not finished. " + text : text;
    // If saving fails, the job is failed in memory with no retry time, and the save error is
    // appended to its message.
    try { Save(job); } catch (Exception saveError) { job.State = "failed"; job.RetryAt = null; job.Error += " Queue save failed: " + saveError.Message; }
    Publish();
   }
   Log("upload_failed", job, error: error);
  }
 }
 /// <summary>
 /// Only an API 403 is rechecked. If the drive is still listed with edit or manage permission, the
 /// 403 becomes a retryable Forbidden HttpRequestException; if not, the original 403 is kept and
 /// Retryable rejects it. A failed check returns its own error, which is classified instead.
 /// </summary>
 async Task<Exception> RecheckAccessAsync(Job job, Exception error, CancellationToken ct) {
  if (error is not ApiException { Status: 403 }) return error;
  try {
   var writable = (await api.GetAsync<DrivesResponse>($"/api/organizations/{Uri.EscapeDataString(job.Drive.OrganizationId)}/storage/desktop/drives", ct)).Drives.Any(drive => drive.Id == job.Drive.Id && drive.OrganizationId == job.Drive.OrganizationId && drive.Permission is "edit" or "manage");
   Log(writable ? "upload_access_confirmed" : "upload_access_revoked", job);
   return writable ? new HttpRequestException("Upload request denied while Drive access remains writable. Retrying automatically.", error, HttpStatusCode.Forbidden) : error;
  } catch (Exception checkError) { Log("upload_access_recheck_failed", job, error: checkError); return checkError; }
 }
 /// <summary>
 /// For example an ApiException 503 or 429 retries and an ApiException 403 fails, but an
 /// HttpRequestException 403, as produced by the recheck, retries.
 /// </summary>
 private static bool Retryable(Exception error) => error switch {
  DiscardedUploadException => true,
  ApiException { Status: >= 500 and <= 599 } or ApiException { Status: 408 or 429 } => true,
  HttpRequestException { StatusCode: var code } => code is null || (int)code is >= 500 and <= 599 or 403 or 408 or 429,
  OperationCanceledException or TimeoutException => true,
  _ => false };
 /// <summary>
 /// One run per command id: a run still in progress is returned to the caller again, and a finished
 /// run's source is disposed and replaced. A cancelled mountedCancellation is renewed so new runs
 /// do not start cancelled, and the linked source lets CancelDrafts stop one drive's runs.
 /// </summary>
 public Task<StorageNode> StartDraft(Drive drive, NamespaceCommand command, ContentDraft draft, string path, DraftSourceReader readSource) {
  lock (gate) {
   if (mountedTasks.TryGetValue(command.Id, out var existing)) {
    if (!existing.Task.IsCompleted) return existing.Task;
    existing.Cancellation.Dispose();
   }
   if (mountedCancellation.IsCancellationRequested) { mountedCancellation.Dispose(); mountedCancellation = new(); }
   var cancellation = CancellationTokenSource.CreateLinkedTokenSource(mountedCancellation.Token);
   var token = cancellation.Token;
   var task = Task.Run(() => PublishMountedAsync(command, drive, path, draft, readSource, token));
   // Observing the exception here keeps a fault from going unobserved; callers awaiting the
   // returned task still see it.
   task.ContinueWith(completed => { _ = completed.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
   mountedTasks[command.Id] = new(drive.Id, task, cancellation);
   return task;
  }
 }
 public bool DraftStarted(string id) {
  // True while a run is tracked for the id or once a job with that id exists.
  lock (gate) return mountedTasks.ContainsKey(id) || jobs.Any(job => job.Id == id);
 }
 public string? PublishedNodeId(string id) {
  // SingleOrDefault throws if two mounted jobs share the id.
  lock (gate) return jobs.SingleOrDefault(job => job.Id == id && job.Mounted)?.Publication?.NodeId;
 }
 public void CancelDrafts(string driveId) {
  // After DisposeAsync the sources are disposed and nothing runs: the host unmounts after it.
  lock (gate) if (!disposed) foreach (var run in mountedTasks.Values.Where(run => run.DriveId == driveId)) run.Cancellation.Cancel();
 }
 /// <summary>
 /// Runs are cancelled under the lock but awaited outside it, and their errors are ignored. The
 /// jobs are then unmounted and flagged Cancel so the normal queue finishes the server-side
 /// cancellation, or they wait paused while signed out.
 /// </summary>
 public async Task PrepareRecoveredDiscardAsync(string driveId, IReadOnlySet<string> ids) {
  Task[] tasks;
  lock (gate) {
   var runs = mountedTasks.Where(item => item.Value.DriveId == driveId && ids.Contains(item.Key)).Select(item => item.Value).ToArray();
   foreach (var run in runs) run.Cancellation.Cancel();
   tasks = runs.Select(run => (Task)run.Task).ToArray();
  }
  try { await Task.WhenAll(tasks); } catch { }
  lock (gate) {
   foreach (var job in jobs.Where(job => ids.Contains(job.Id))) {
    job.Cancel = true; job.Mounted = false; job.State = api.SignedIn ? "queued" : "paused"; job.Error = api.SignedIn ? null : "Sign in and retry to finish cancelling the server upload.";
    Save(job);
   }
   foreach (var id in ids) if (mountedTasks.Remove(id, out var run)) run.Cancellation.Dispose();
   Publish();
  }
 }
 /// <summary>
 /// Cancels and waits for any run, then reconciles the server session. An unfinished session is
 /// aborted and null returned; a 409 on abort leads to re-reading the session, and if it completed
 /// meanwhile its completion is replayed. A publication is only returned once the snapshot node
 /// matches its version and the local size.
 /// </summary>
 public async Task<StorageNode?> StopDraftForRetryAsync(string id) {
  Task? task;
  lock (gate) {
   task = mountedTasks.TryGetValue(id, out var run) ? run.Task : null;
   if (task != null) run.Cancellation.Cancel();
  }
  if (task != null) { try { await task; } catch { } }
  Job? job;
  lock (gate) job = jobs.SingleOrDefault(item => item.Id == id && item.Mounted);
  if (job == null) return null;
  // Single throws unless the mounted job has exactly one entry.
  var entry = job.Entries.Single();
  // A session creation that was in flight is repeated with no cancellation, so the session id is
  // known before the session is aborted or replayed.
  if (entry.Session == null && entry.CreatingSession) await RepeatCreateAsync(job, entry, job.ParentId, CancellationToken.None);
  if (job.Publication == null && entry.Session != null) {
   var sessionPath = $"/api/organizations/{Uri.EscapeDataString(job.Drive.OrganizationId)}/storage/uploads/{Uri.EscapeDataString(entry.Session)}?driveId={Uri.EscapeDataString(job.Drive.Id)}";
   SessionResponse session;
   try { session = await api.GetAsync<SessionResponse>(sessionPath); }
   catch (ApiException error) when (error.Status == 404) { return null; }
   if (session.Upload.State != "completed") {
    try { await AbortDraftAsync(id); return null; }
    catch (ApiException error) when (error.Status == 409) {
     session = await api.GetAsync<SessionResponse>(sessionPath);
     if (session.Upload.State != "completed") throw;
    }
   }
   var publication = await ReplayCompletionAsync(job, entry, CancellationToken.None);
   lock (gate) { job.Publication = publication; Save(job); }
  }
  if (job.Publication == null) return null;
  var nodes = await api.GetSnapshotAsync(job.Drive);
  var node = nodes.Items.SingleOrDefault(item => item.Id == job.Publication!.NodeId);
  // A missing node, or a node holding a different content version, is reported as a 409 conflict.
  if (node == null || node.ContentVersionId != job.Publication!.FileVersionId) throw new ApiException(409, null);
  if (node.Kind != "file" || node.SizeBytes != entry.Size) throw new IOException("Published file size does not match the local draft. Local bytes are retained.");
  Log("mounted_retry_publication_reconciled", job);
  return node;
 }
 public async Task AbortDraftAsync(string id) {
  Job? job;
  lock (gate) job = jobs.SingleOrDefault(item => item.Id == id && item.Mounted);
  // Nothing is aborted once a publication exists; a 404 on abort means the session no longer
  // exists and is skipped.
  if (job == null || job.Publication != null) return;
  foreach (var entry in job.Entries.Where(entry => entry.Session != null)) {
   try {
    await api.PostAsync<JsonElement>($"/api/organizations/{Uri.EscapeDataString(job.Drive.OrganizationId)}/storage/uploads/{Uri.EscapeDataString(entry.Session!)}/abort?driveId={Uri.EscapeDataString(job.Drive.Id)}", new { }, CancellationToken.None);
   } catch (ApiException error) when (error.Status == 404) { }
  }
  Log("mounted_upload_conflict_aborted", job);
 }
 public void RecoverMountedJobs(IReadOnlySet<string> pending) {
  // Completes every mounted job whose id is not in pending; ToArray is needed because
  // CompleteDraft removes from jobs.
  lock (gate) foreach (var job in jobs.Where(job => job.Mounted && !pending.Contains(job.Id)).ToArray()) CompleteDraft(job.Id);
 }
 public void CompleteDraft(string id) {
  lock (gate) {
   var job = jobs.SingleOrDefault(job => job.Id == id && job.Mounted);
   if (job == null) return;
   try {
    // The job file is deleted first: if that throws, the job stays listed and tracked, but a
    // staging delete that throws later happens after the job was removed.
    File.Delete(Path.Combine(Root, id + ".json"));
    jobs.Remove(job);
    Publish();
    if (mountedTasks.Remove(id, out var run)) run.Cancellation.Dispose();
    foreach (var entry in job.Entries) DeleteStaging(entry);
   } catch (Exception error) when (error is IOException or UnauthorizedAccessException) {
    Log("mounted_upload_cleanup_failed", job, null, error);
   }
  }
 }
 async Task<PublishedFile> ReplayCompletionAsync(Job job, Entry entry, CancellationToken ct) {
  // A chunked entry is finished through the chunks endpoint, which must report published; any
  // other entry is completed again as a batch with a single part receipt and the stored checksum.
  if (entry.Chunked == true) {
   var chunked = await api.PostAsync<ChunkedCompletion>(SessionPath(job, entry) + "/chunks/complete?driveId=" + Uri.EscapeDataString(job.Drive.Id), new { }, ct);
   if (chunked.Result != "published") throw new IOException("Chunked upload publication is incomplete.");
   return await ConfirmCompletionAsync(job, entry, new(chunked.File, chunked.Node), ct);
  }
  var completed = await PostBatchAsync<CompletionResponse>(job.Drive, true, new { uploadSessionId = entry.Session, parts = new Receipt[] { new(1, "replay") }, contentCrc64nvme = entry.Checksum }, ct, false);
  return await ConfirmCompletionAsync(job, entry, completed, ct);
 }
 async Task<PublishedFile> ConfirmCompletionAsync(Job job, Entry entry, CompletionResponse completed, CancellationToken ct) {
  entry.Operation = "verify_publication";
  // Mounted jobs only need non-blank node and version ids; other jobs must also match a node,
  // taken from the response or fetched, on id, drive, kind, version and size.
  if (completed.File == null || string.IsNullOrWhiteSpace(completed.File.NodeId) || string.IsNullOrWhiteSpace(completed.File.FileVersionId))
   throw new IOException("Upload completion did not identify its published file.");
  if (job.Mounted) return completed.File;
  var node = completed.Node ?? (await api.GetAsync<NodeResponse>($"/api/organizations/{Uri.EscapeDataString(job.Drive.OrganizationId)}/storage/desktop/nodes/{Uri.EscapeDataString(completed.File.NodeId)}?driveId={Uri.EscapeDataString(job.Drive.Id)}", ct)).Node;
  if (node is null || node.Id != completed.File.NodeId || node.DriveId != job.Drive.Id || node.Kind != "file" || node.ContentVersionId != completed.File.FileVersionId || node.SizeBytes != entry.Size) {
   Log("upload_publication_invalid", job, entry: entry);
   throw new IOException("Upload publication does not match the staged file. Local bytes are retained.");
  }
  return completed.File;
 }
}
