/*
 * Keeps a per-drive queue of pending namespace commands, mirroring each queue in memory and in a
 * JSON file under the data directory's "changes" folder. Load reads and validates those files.
 * Every later change is a new State record passed to Save, which writes the file before replacing
 * the in-memory entry; Pause is the one method that updates memory first. Runnable picks queued
 * commands that do not depend on earlier ones, and Next moves the first of them to the front of
 * the queue. Complete, Failed, Pause, Retry and the storage-full and recovery methods then
 * acknowledge, back off, pause or rewrite the queue, and Status summarises each drive for the UI.
 */
namespace Spools.Windows.Provider;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

internal sealed class NamespaceJournal(ClientConfiguration configuration)
{
    /// <summary>
    /// Every public member except Load takes this lock, and Monitor locks are re-entrant, so
    /// PauseAll can call Pause and DismissRecovered can call Clear while holding it.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Holds drive ids whose paused state Pause put in memory but has not yet saved to disk. Save
    /// and Clear remove the id, so a repeated identical Pause retries the write instead of
    /// returning early.
    /// </summary>
    private readonly HashSet<string> unsavedPauses = [];
    /// <summary>
    /// Keyed by drive id. Clear removes the entry and its file unless recovered files still have to
    /// be kept.
    /// </summary>
    private readonly Dictionary<string, State> states = [];

    private string Root => Path.Combine(configuration.DataDirectory, "changes");
    /// <summary>
    /// Hashing gives a fixed-length hex file name whatever characters the id contains. Load rejects
    /// any file whose name does not equal the hash of the drive id stored inside it.
    /// </summary>
    private string PathFor(string id) => Path.Combine(Root, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id))) + ".json");

    public NamespaceJournal Load()
    {
        // Creating the folder first lets enumeration succeed on a first run.
        Directory.CreateDirectory(Root);
        foreach (var file in Directory.EnumerateFiles(Root, "*.json"))
        {
            var state = JsonSerializer.Deserialize<State>(File.ReadAllText(file), ClientConfiguration.Json);
            // One bad file aborts the whole load. A file is valid only if it has at most 10000
            // commands and their ids are distinct 32-digit Guids in "N" form. Each kind must come
            // from the fixed list, and replaceFile needs a target. Storage-full or missing-target
            // flags need contents. Only trash commands may be not Ready or carry a DisplacedBy,
            // which must be non-blank. Every node must belong to this drive and have an id and a
            // name.
            if (state?.Drive is null || string.IsNullOrWhiteSpace(state.Drive.Id) || file != PathFor(state.Drive.Id) || state.Commands is null ||
                state.Commands.Length > 10000 ||
                state.Commands.Any(command => command is null || !Guid.TryParseExact(command.Id, "N", out _) ||
                    command.Kind is not ("createFolder" or "createFile" or "replaceFile" or "rename" or "move" or "trash" or "restore") ||
                    (command.Kind == "replaceFile" && string.IsNullOrWhiteSpace(command.TargetNodeId)) ||
                    ((command.StorageFull || command.MissingTarget) && !command.HasContents) ||
                    (command.Kind != "trash" && (!command.Ready || command.DisplacedBy is not null)) ||
                    (command.DisplacedBy is not null && string.IsNullOrWhiteSpace(command.DisplacedBy)) ||
                    command.Node is null || command.Node.DriveId != state.Drive.Id || string.IsNullOrWhiteSpace(command.Node.Id) || string.IsNullOrWhiteSpace(command.Node.Name)) ||
                (from command in state.Commands select command.Id).Distinct().Count() != state.Commands.Length)
                throw new InvalidDataException("Invalid saved Drive changes: " + file);
            states.Add(state.Drive.Id, state);
            // Trash commands still awaiting a decision from the last run are committed here, and
            // Save overwrites the entry just added.
            if (state.Commands.Any(static command => command.Kind == "trash" && !command.Ready))
                Save(state with { Commands = state.Commands.Select(static command => command.Kind == "trash" ? command with { Ready = true } : command).ToArray() });
        }
        return this;
    }

    public NamespaceChangeStatus[] Status
    {
        get
        {
            lock (gate)
                return states.Values.Where(static state => state.Commands.Length > 0).Select(state =>
                {
                    // The stored error wins. Otherwise the first missing-target command supplies
                    // its RecoveryError, or a generic message using its node name when that is
                    // null.
                    var error = state.Error ?? (state.Commands.FirstOrDefault(static command => command.MissingTarget)
                        is { } deleted ? deleted.RecoveryError ?? $"{deleted.Node.Name} was permanently deleted. Close its writers to save local bytes in Unsent Changes." : null);
                    return new NamespaceChangeStatus(
                        state.Drive.Id,
                        state.Drive.Name,
                        state.Commands.Length,
                        state.Paused,
                        error,
                        state.RetryAt,
                        false,
                        null,
                        null,
                        state.Commands.Count(static command => command.HasContents),
                        state.RecoveryRequired || state.Commands.Any(static command => command.MissingTarget),
                        Runnable(state.Commands).Count());
                }).ToArray();
        }
    }

    /// <summary>
    /// Returns the stored array itself. Nothing in this class writes into an existing array, so the
    /// caller holds a stable snapshot.
    /// </summary>
    public NamespaceCommand[] Commands(string id)
    {
        lock (gate)
            return states.GetValueOrDefault(id)?.Commands ?? [];
    }

    public RecoveredFile[] RecoveredFiles
    {
        get
        {
            lock (gate)
                return states.Values.SelectMany(static state => state.Recovered ?? []).ToArray();
        }
    }

    // Dismissal resolves the external-copy decision without pretending bulk
    // data was uploaded. Empty metadata-only journals are removed from disk.
    public void DismissRecovered(string id)
    {
        lock (gate)
        {
            // SingleOrDefault throws if the same recovered id is listed under more than one drive.
            if (states.Values.SingleOrDefault(state =>
                    state.Recovered is { } files && files.Any(file => file.Id == id)) is not { } state)
                return;
            var remaining = state.Recovered!.Where(file => file.Id != id).ToArray();
            Save(state with { Recovered = remaining });
            // Clear deletes the file only when no recovered files remain; otherwise it rewrites an
            // empty queue beside them.
            if (state.Commands.Length == 0)
                Clear(state.Drive.Id, "recovery_dismissed");
        }
    }
    /// <summary>
    /// An unknown drive reports not paused.
    /// </summary>
    public bool Paused(string id) { lock (gate) return states.GetValueOrDefault(id)?.Paused ?? false; }

    // Storage-full uploads remain recoverable without exposing their local path.
    // The UI can present one Files storage action and retry those source files.
    public Dictionary<string, string> StorageFullUploads
    {
        // Maps command id to drive id. ToDictionary throws if one command id is storage-full in
        // two drives.
        get
        {
            lock (gate)
                return states.Values.SelectMany(state => state.Commands.Where(static command => command.StorageFull)
                    .Select(command => (command.Id, state.Drive.Id))).ToDictionary(static item => item.Item1, static item => item.Item2);
        }
    }

    public void Append(Drive drive, NamespaceCommand[] commands)
    {
        lock (gate)
        {
            // The first append for a drive creates its state, and each append replaces the stored
            // Drive with the caller's.
            var current = states.GetValueOrDefault(drive.Id) ?? new State(drive, []);
            if (current.Paused) throw new IOException("Drive changes are paused. Resume them from Uploads before editing.");
            // This limit matches the one Load enforces, so the saved queue stays loadable. For
            // example, 9,998 pending plus 3 new is 10,001, so the call throws and nothing is
            // saved.
            if (current.Commands.Length + commands.Length > 10000)
                throw new IOException("Too many pending Drive changes. Let them finish before editing.");
            Save(current with { Drive = drive, Commands = [.. current.Commands, .. commands] });
            Log("namespace_changes_queued", drive.Id, commands.Length);
        }
    }

    public NamespaceCommand? Next(string id)
    {
        lock (gate)
        {
            var state = states.GetValueOrDefault(id);
            // Returns nothing while paused or before the backoff time has passed.
            if (state is null || state.Paused || state.RetryAt > DateTimeOffset.UtcNow) return null;
            var next = Runnable(state.Commands).FirstOrDefault();
            // The chosen command is saved at index 0 so the file's order matches execution order.
            // Nothing is written when it is already first.
            if (next is not null && state.Commands[0].Id != next.Id)
                Save(state with { Commands = [next, .. state.Commands.Where(command => command.Id != next.Id)] });
            return next;
        }
    }
    public IEnumerable<NamespaceCommand> Runnable(string id) => Runnable(Commands(id));

    /// <summary>
    /// Builds the set of node ids tied to recovery. It starts from missing-target nodes, or from
    /// rootId alone, then repeats passes until nothing is added. Each pass adds the node of any
    /// command targeting a member, plus the DisplacedBy id of any member. For example, if A is
    /// missing and B targets A, B joins; if B is displaced by C, C joins too.
    /// </summary>
    public static HashSet<string> RecoveryDrafts(NamespaceCommand[] pending, string? rootId = null)
    {
        var recovering = rootId is null
            ? pending.Where(static command => command.MissingTarget).Select(static command => command.Node.Id).ToHashSet()
            : [rootId];
        // With no missing targets the empty set is returned without scanning.
        if (recovering.Count == 0) return recovering;
        bool expanded;
        do
        {
            expanded = false;
            foreach (var command in pending)
            {
                if (command.TargetNodeId is { } target && recovering.Contains(target))
                    expanded |= recovering.Add(command.Node.Id);
                if (recovering.Contains(command.Node.Id) && command.DisplacedBy is { } displaced)
                    expanded |= recovering.Add(displaced);
            }
        } while (expanded);
        return recovering;
    }

    /// <summary>
    /// Yields commands in queue order when they do not touch anything an earlier command touched.
    /// Each command's node, target and DisplacedBy ids are registered whether or not it was
    /// yielded, so a blocked command also blocks its dependents. For example, creating folder F and
    /// then a file inside F yields only the first, because the file's parent F is already an
    /// identity.
    /// </summary>
    private static IEnumerable<NamespaceCommand> Runnable(NamespaceCommand[] commands)
    {
        var recovering = RecoveryDrafts(commands);
        var identities = new HashSet<string>();
        var parents = new HashSet<string>();
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var command in commands)
        {
            // A command is blocked if its node, target or displaced id was an earlier command's
            // identity or parent.
            var blocked = identities.Contains(command.Node.Id)
                || parents.Contains(command.Node.Id)
                || command.TargetNodeId is { } target && (identities.Contains(target) || parents.Contains(target))
                || command.DisplacedBy is { } displaced && (identities.Contains(displaced) || parents.Contains(displaced));
            // The "\0" separator keeps parent and name from running together, and a null parent
            // leaves just the separator before the name.
            var name = command.Node.ParentId + "\0" + command.Node.Name;
            // Storage-full, recovery-bound and not-Ready commands are skipped, as is any command
            // whose parent is an earlier node or whose parent and name, ignoring case, match an
            // earlier command.
            if (!command.StorageFull && !(recovering.Contains(command.Node.Id) || command.DisplacedBy is { } backup && recovering.Contains(backup))
                && command.Ready && !blocked && (command.Node.ParentId is null || !identities.Contains(command.Node.ParentId)) && !names.Contains(name))
                yield return command;
            identities.Add(command.Node.Id);
            if (command.TargetNodeId is { } destination) identities.Add(destination);
            if (command.DisplacedBy is { } copy) identities.Add(copy);
            if (command.Node.ParentId is { } parent) parents.Add(parent);
            names.Add(name);
        }
    }

    // Permanent source deletion cannot be retried. Preserve the user's draft
    // beside the error so no bulk bytes are silently discarded.
    public void MarkMissingTarget(string id, string commandId, string? error = null)
    {
        lock (gate)
        {
            // An unknown drive or command id is ignored.
            if (!states.TryGetValue(id, out var state)
                || !state.Commands.Any(command => command.Id == commandId))
                return;
            Save(state with
            {
                Commands = state.Commands.Select(command => command.Id == commandId
                    ? command with { MissingTarget = true, RecoveryError = error }
                    : command).ToArray()
            });
            // The event name records whether this is the first deletion or a failed recovery.
            Log(error is null ? "file_target_permanently_deleted" : "deleted_file_recovery_failed", id, 1, commandId: commandId);
        }
    }

    public void CompleteRecovery(string id, NamespaceCommand[] expected, NamespaceCommand[] remaining,
        RecoveredFile[] recovered)
    {
        lock (gate)
        {
            var current = states[id];
            // The caller's snapshot must still equal the queue element by element; otherwise
            // nothing is saved.
            if (!current.Commands.SequenceEqual(expected))
                throw new IOException("Drive changes changed during recovery. Local drafts remain retained.");
            Save(current with
            {
                Commands = remaining,
                Recovered = [.. current.Recovered ?? [], .. recovered] });
            Log("deleted_file_recovery_completed", id, recovered.Length);
        }
    }

    public void PauseStorageFull(string id, string commandId)
    {
        lock (gate)
        {
            var state = states[id];
            // Only commands with contents can be flagged. Runnable then skips them, and clearing
            // Error and RetryAt takes the drive out of backoff.
            if (!state.Commands.Any(command => command.Id == commandId && command.HasContents))
                throw new IOException("Upload is no longer pending.");
            Save(state with
            {
                Commands = state.Commands.Select(command => command.Id == commandId ? command with { StorageFull = true } : command).ToArray(),
                Error = null,
                RetryAt = null
            });
            Log("namespace_upload_storage_full", id, 1, commandId: commandId);
        }
    }

    public void RetryStorageFull(string id, string commandId, NamespaceCommand[] commands)
    {
        lock (gate)
        {
            var state = states[id];
            if (!state.Commands.Any(command => command.Id == commandId && command.StorageFull))
                throw new IOException("Upload is not paused for storage capacity.");
            // The caller supplies the whole new queue. Only the flagged command's presence is
            // checked.
            Save(state with { Commands = commands });
            Log("namespace_upload_storage_retry", id, 1, commandId: commandId);
        }
    }

    public void FoldReplacement(string id, string sourceId, NamespaceCommand replacement)
    {
        lock (gate)
        {
            var state = states[id];
            Save(state with
            {
                Commands = state.Commands.Where(command => command.Node.Id != sourceId).Append(replacement).ToArray() });
            Log("atomic_replacement_folded", id, 1);
        }
    }

    public void Complete(string id, NamespaceCommand command, NamespaceCommand[] remaining)
    {
        lock (gate)
        {
            var state = states[id];
            // Ids are compared, so the check holds even if the caller's objects differ.
            if (!state.Commands.Any(item => item.Id == command.Id))
                throw new IOException("Drive change was already acknowledged.");
            // Verify completion by command id rather than object reference.
            if (!remaining.Select(static item => item.Id).SequenceEqual(state.Commands
                    .Where(item => item.Id != command.Id).Select(static item => item.Id)))
                throw new IOException("Pending Drive changes changed during acknowledgement.");
            // Acknowledging the last command clears the drive instead of saving an empty queue.
            // Otherwise success resets every failure counter.
            if (state.Commands.Length == 1) Clear(id, "applied");
            else Save(state with { Commands = remaining, Error = null, RetryAt = null, Failures = 0, SourceFailures = 0, RecoveryRequired = false });
            Log("namespace_change_applied", id, 1);
        }
    }

    public void SetDeletion(string id, string commandId, bool commit)
    {
        lock (gate)
        {
            var state = states[id];
            // Single throws if the command id is absent.
            var command = state.Commands.Single(item => item.Id == commandId);
            // Committing an already-Ready trash passes and changes nothing. Cancelling is only
            // allowed before commit.
            if (command.Kind != "trash" || (command.Ready && !commit)) throw new IOException("Deletion is already committed.");
            var remaining = commit
                ? state.Commands.Select(item => item.Id == commandId ? item with { Ready = true } : item).ToArray()
                : state.Commands.Where(item => item.Id != commandId).ToArray();
            if (remaining.Length == 0) Clear(id, "delete_cancelled");
            else Save(state with { Commands = remaining });
            Log(commit ? "file_delete_committed" : "file_delete_cancelled", id, 1);
        }
    }

    // Remove a refused deletion without undoing unrelated already-applied edits.
    public void RefuseDeletion(string id, string commandId)
    {
        lock (gate)
        {
            var state = states[id];
            // Resets the error, backoff and Failures, but leaves SourceFailures and
            // RecoveryRequired untouched.
            if (state.Commands.Length == 1 && state.Commands[0].Id == commandId) Clear(id, "delete_refused");
            else Save(state with { Commands = state.Commands.Where(item => item.Id != commandId).ToArray(), Error = null, RetryAt = null, Failures = 0 });
            Log("file_delete_refused", id, 1, commandId: commandId);
        }
    }

    public void Failed(string id, Exception error)
    {
        lock (gate)
        {
            var current = states[id];
            // A missing committed source is not a generic retry: panels retain
            // and display a recovery draft after bounded backoff rather than
            // looping endlessly. A missing preserve/backup source remains local
            // and can recover by closing live writers, so bound but keep
            // retrying. Conflicts still await a user decision that preserves
            // content; ordinary local faults keep explicit gentle retry.
            var sourceFailures = error is SourceUnavailableException ? Math.Min(10, current.SourceFailures + 1) : current.SourceFailures;
            var recoveryRequired = error is SourceUnavailableException && sourceFailures >= 10;
            // The journal keeps retrying with backoff while this is true, and is paused only when
            // it is false.
            var retrying = LocalReplica.IsTransient(error) || (error is SourceUnavailableException && !recoveryRequired);
            // Backoff is min(60, 2^failures) seconds: 2s after the first failure, 4s after the
            // second, and 60s from the sixth, because 64 is capped.
            var failures = Math.Min(10, current.Failures + 1);
            Save(current with
            {
                Paused = !retrying,
                SourceFailures = sourceFailures,
                RecoveryRequired = recoveryRequired,
                Error = recoveryRequired
                    ? "The original bytes remained unavailable after ten attempts. Close active writers so local changes can be saved to Unsent Changes. Restoring the source and resuming can still finish this edit."
                    : error is ApiException api && api.Status == 409
                    ? current.Commands.Any(static command => command.HasContents)
                        ? "A file changed on the server. Local edited bytes are retained. Copy the local file to a separate folder before resolving the conflict."
                        : "A Drive change conflicts with a newer server version. Use server version to discard pending local folder creations, names, locations and deletions."
                    : error.Message,
                Failures = failures,
                RetryAt = retrying ? DateTimeOffset.UtcNow.AddSeconds(Math.Min(60, Math.Pow(2, failures))) : null
            });
            Log("namespace_change_failed", id, current.Commands.Length, error);
        }
    }

    public void ResolveContentConflict(string id, NamespaceCommand original, NamespaceCommand replacement,
        NamespaceCommand[] remaining)
    {
        lock (gate)
        {
            var state = states[id];
            if (!state.Commands.Any(command => command.Id == original.Id)) throw new IOException("Conflict operation changed during recovery.");
            // The replacement goes first, then the caller's remaining list. Only the original's
            // presence was checked.
            Save(state with
            {
                Commands = [replacement, .. remaining],
                Paused = false,
                Error = null,
                RetryAt = null,
                Failures = 0,
                SourceFailures = 0,
                RecoveryRequired = false
            });
            Log(replacement.Kind == "replaceFile" ? "file_edit_rebased" : "file_conflict_copy_preserved", id, 1);
        }
    }

    public void Pause(string id, string reason, string reasonCode)
    {
        lock (gate)
        {
            // Drives with no queued commands cannot be paused.
            if (!states.TryGetValue(id, out var state) || state.Commands.Length == 0) return;
            // Never announce "now protected" unless the disk save succeeded.
            // Retry can persist this raw memory state after a transient fault.
            if (state.Paused && state.Error == reason && !unsavedPauses.Contains(id)) return;
            // Memory changes before Save. If Save throws, Status already shows the pause, and the
            // id stays listed so the next identical Pause writes again.
            unsavedPauses.Add(id);
            var paused = state with { Paused = true, Error = reason, RetryAt = null };
            states[id] = paused;
            try { Save(paused); }
            catch (Exception error)
            {
                Log("namespace_pause_failed", id, state.Commands.Length, error, reasonCode);
                // Rethrowing lets callers know the pause never reached disk.
                throw;
            }
            Log("namespace_changes_paused", id, state.Commands.Length, reason: reasonCode);
        }
    }

    public void PauseAll(string reason, string reasonCode)
    {
        // Keys are copied because Save assigns into the dictionary. The first failing Pause stops
        // the loop.
        lock (gate)
            foreach (var id in states.Keys.ToArray())
                Pause(id, reason, reasonCode);
    }

    public void Retry(string id)
    {
        lock (gate)
        {
            // Retrying an unknown drive does nothing. Any other drive loses its pause, error and
            // counters even when its queue is empty.
            if (!states.TryGetValue(id, out var state)) return;
            Save(state with { Paused = false, Error = null, RetryAt = null, Failures = 0, SourceFailures = 0, RecoveryRequired = false });
            Log("namespace_changes_resumed", id, state.Commands.Length, reason: "user_retry");
        }
    }

    public void Clear(string id, string reason)
    {
        lock (gate)
        {
            // The count is read before the entry can be removed, and it gates the log entry.
            var count = states.GetValueOrDefault(id)?.Commands.Length ?? 0;
            // A drive with recovered files keeps its Drive and Recovered list, with every other
            // field reset.
            if (states.GetValueOrDefault(id) is { Recovered.Length: > 0 } state)
                Save(new State(state.Drive, [], false, null, null, 0, 0, false, state.Recovered));
            else
            {
                File.Delete(PathFor(id));
                states.Remove(id);
            }
            unsavedPauses.Remove(id);
            if (count > 0) Log("namespace_changes_cleared", id, count, reason: reason);
        }
    }

    private void Save(State state)
    {
        var path = PathFor(state.Drive.Id);
        // Writing to a side file and then moving it over the target, after Flush(true) forces the
        // bytes to disk, avoids replacing the old file with a partial one.
        using (var stream = new FileStream(path + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(stream, state, ClientConfiguration.Json);
            stream.Flush(true);
        }
        File.Move(path + ".tmp", path, true);
        // Memory updates only after the move succeeds, so a failed write leaves the previous state
        // everywhere, except after Pause.
        states[state.Drive.Id] = state;
        unsavedPauses.Remove(state.Drive.Id);
    }

    private void Log(string name, string driveId, int count, Exception? error = null, string? reason = null, string? commandId = null)
    {
        // Logging failures are swallowed so they never fail a journal operation. Only the
        // exception type and API status are logged, not its message.
        try { ClientLog.Write(configuration, name, new { driveId, commandId, count, reason, errorType = error?.GetType().Name, status = (error as ApiException)?.Status }); }
        catch (Exception) {}
    }

    /// <summary>
    /// Records let every change be an immutable copy made with `with`, and the defaults describe a
    /// fresh, unpaused drive.
    /// </summary>
    private sealed record State(Drive Drive, NamespaceCommand[] Commands, bool Paused = false,
        string? Error = null, DateTimeOffset? RetryAt = null, int Failures = 0, int SourceFailures = 0,
        bool RecoveryRequired = false, RecoveredFile[]? Recovered = null);
}
