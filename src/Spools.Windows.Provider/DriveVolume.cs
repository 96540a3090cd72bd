/*
 * Projects one Drive's confirmed server tree, overlaid with the journal of locally queued
 * namespace commands, into a case-insensitive Windows path table, and turns native file-system
 * calls into drafts, queued commands and uploads. Catch-up pages, snapshot downloads and namespace
 * edits (create, move, delete, restore, conflict handling) all end in Publish, which replays the
 * pending journal over the confirmed nodes, validates and escapes every name, and only then swaps
 * in new frozen entry and child tables. Shared state (confirmed nodes, cursor, id redirects,
 * upload tasks) changes under namespaceGate. Journal writes run inside Publish just before the
 * swap, so a failed write leaves the previous view in place. FlushChangesAsync then drains the
 * journal, completing each command or resolving its conflict, refusal or storage-full case.
 */
using System.Buffers;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Spools.Windows.Provider;

/// <summary>
/// A volume built with an original is a view. It has no namespace permission, and it becomes
/// disabled when its original is. A volume built with proxies takes its entries and browsing from
/// the proxy catalog instead of the projected tables.
/// </summary>
internal sealed class DriveVolume(
    Drive drive,
    DesktopApi api,
    BlockCache cache,
    LocalReplica replica,
    NamespaceJournal changes,
    ContentDraftStore drafts,
    UploadQueue uploads,
    WindowsMetadata metadata,
    DriveVolume? original = null,
    ProxyCatalog? proxies = null)
{
    /// <summary>
    /// Guards nodes, cursor, entries, children, publishedIds and compound fileUploads updates.
    /// Publish runs while this lock is held, so readers that take it see either the old tables or
    /// the new ones, never a mix.
    /// </summary>
    private readonly object namespaceGate = new();
    /// <summary>
    /// Read and written with Volatile, so a permission change made by SetPermission is seen by
    /// NamespacePermission without taking namespaceGate.
    /// </summary>
    private string permission = drive.Permission;
    /// <summary>
    /// Set only while UseServerVersionAsync downloads and publishes the server tree.
    /// CanEditNamespace is false during that time, so edits racing the reset are refused.
    /// </summary>
    private bool resetting;
    /// <summary>
    /// Draft upload tasks keyed by command id, started by StartIndependentUploads. Entries are
    /// removed when a command completes, is folded or recovered, or when its task faults or is
    /// cancelled, so that a later pass can start it again.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task<StorageNode>> fileUploads = new();
    /// <summary>
    /// Id of the command FlushChangesAsync is currently sending. Move will not fold a create chain
    /// into a replace while one of its commands is in flight.
    /// </summary>
    private string? activeCommand;
    /// <summary>
    /// Maps a draft id that a handle may still hold to the id of the node that replaced it once
    /// published. ResolveIdentity follows these redirects, and ReleaseDraft drops an entry once its
    /// draft is gone.
    /// </summary>
    private readonly Dictionary<string, string> publishedIds = new();
    private readonly HashSet<string> deletionCommits = new();
    /// <summary>
    /// Confirmed server nodes by id, without the journal overlay. Only Publish replaces this, and
    /// it is the base every later Publish overlays again.
    /// </summary>
    private Dictionary<string, StorageNode> nodes = new();
    /// <summary>
    /// Projected view keyed by normalized Windows path. Publish rebuilds it with a case-insensitive
    /// comparer.
    /// </summary>
    private FrozenDictionary<string, VolumeEntry> entries = new Dictionary<string, VolumeEntry>().ToFrozenDictionary();
    /// <summary>
    /// Parent path to its children, sorted case-insensitively by name. Built in the same Publish
    /// pass as entries.
    /// </summary>
    private FrozenDictionary<string, VolumeEntry[]> children = new Dictionary<string, VolumeEntry[]>().ToFrozenDictionary();
    /// <summary>
    /// Server change cursor that nodes reflects. CatchUpAsync requests changes after this value.
    /// </summary>
    private long cursor;
    /// <summary>
    /// Example: three catch-ups in a row that return no change leave consecutiveUnchangedRefreshes
    /// at 3. IsMetadataPollIdle is then true, and RefreshIfDueAsync polls only once per
    /// IdleMetadataInterval.
    /// </summary>
    private const int IdleRefreshThreshold = 3;
    private int consecutiveUnchangedRefreshes;
    /// <summary>
    /// Volatile because Read checks Enabled without taking namespaceGate.
    /// </summary>
    private volatile bool enabled = true;

    public Drive Drive { get; } = drive;
    public StorageUsage StorageUsage => replica.GetUsage(Drive.OrganizationId);
    /// <summary>
    /// With no original, the null-conditional yields null, which is not false, so only this
    /// volume's own flag counts.
    /// </summary>
    public bool Enabled => enabled && original?.Enabled != false;
    private static readonly TimeSpan IdleMetadataInterval = TimeSpan.FromSeconds(15);
    public bool IsMetadataPollIdle => consecutiveUnchangedRefreshes == IdleRefreshThreshold;
    /// <summary>
    /// Requires an owning volume (no original) that is enabled and holds "edit" or "manage".
    /// </summary>
    public bool NamespacePermission => original == null && enabled && Volatile.Read(ref permission) is "edit" or "manage";
    /// <summary>
    /// Edits are also blocked during a server-version reset and while the journal for this drive is
    /// paused.
    /// </summary>
    public bool CanEditNamespace => NamespacePermission && !resetting && !changes.Paused(Drive.Id);

    public void SetPermission(string value)
    {
        Volatile.Write(ref permission, value);
        // Losing edit rights cancels this drive's draft uploads. Any other value leaves them
        // running.
        if (value is not ("edit" or "manage")) uploads.CancelDrafts(Drive.Id);
    }

    public bool Offline { get; private set; }
    /// <summary>
    /// A proxy view exposes the catalog's entries. Otherwise the projected table from the last
    /// Publish is used.
    /// </summary>
    public IReadOnlyDictionary<string, VolumeEntry> Entries => proxies?.Entries ?? entries;
    public int ProxyCollisions => proxies?.CollisionCount ?? 0;
    public ProxyGenerationStatus? ProxyStatus => proxies?.Status;

    /// <summary>
    /// Returns either a JSON descriptor with the organization and drive ids, allowed only for the
    /// root, or the UTF-8 server id of a node. Proxy views and disabled volumes refuse both.
    /// </summary>
    public byte[] ReadIdentity(StorageNode node, bool descriptor)
    {
        lock (namespaceGate)
        {
            if (!Enabled || proxies != null)
                throw new FileNotFoundException("This volume does not expose original Drive identity.");
            if (descriptor)
            {
                if (node.Id != "root") throw new FileNotFoundException();
                return JsonSerializer.SerializeToUtf8Bytes(
                    new { organizationId = Drive.OrganizationId, driveId = Drive.Id },
                    ClientConfiguration.Json);
            }

            // Follows pending replace targets and publish redirects, so a handle still holding a
            // draft id reaches the server node. The result must be a live confirmed node of the
            // form "nod_" plus letters, digits or underscores, 5 to 128 characters long. Example:
            // "nod_" alone, at length 4, is rejected.
            var id = ResolveIdentity(node.Id, changes.Commands(Drive.Id));
            if (!nodes.TryGetValue(id, out var target) || target.Deleted ||
                !id.StartsWith("nod_", StringComparison.Ordinal) || id.Length is <= 4 or > 128 ||
                !id.All(character => char.IsAsciiLetterOrDigit(character) || character == '_'))
                throw new FileNotFoundException("This item has no published server identity yet.");
            return Encoding.UTF8.GetBytes(id);
        }
    }

    /// <summary>
    /// Counts entries whose Windows name differs from the server name, meaning the names
    /// WindowsName had to percent-escape.
    /// </summary>
    public int ProjectedNameCount => entries.Values.Count(entry => entry.Path != "\\" && entry.Name != entry.Node.Name);
    /// <summary>
    /// The organization id is escaped, so it cannot add path segments to the route.
    /// </summary>
    private string BasePath => $"/api/organizations/{Uri.EscapeDataString(Drive.OrganizationId)}/storage/desktop";

    public void Enable() => enabled = true;

    /// <summary>
    /// Only the owning volume cancels drafts. A view shares its original's drafts and only stops
    /// its own read-ahead.
    /// </summary>
    public void Disable()
    {
        enabled = false;
        if (original == null) uploads.CancelDrafts(Drive.Id);
        cache.StopReadAhead(Drive.Id);
    }

    public bool TryGetEntry(string path, out VolumeEntry entry)
    {
        path = Normalize(path);
        // Populate only the parent that the native caller actually navigated; never scan the drive.
        if (proxies != null && path != "\\") proxies.Browse(path[..Math.Max(1, path.LastIndexOf('\\'))]);
        // The stored entry carries the node from the last Publish. CurrentNode overlays the live
        // draft size, which may have changed since then.
        if (!Entries.TryGetValue(path, out entry)) return false;
        entry = entry with { Node = CurrentNode(entry.Node) };
        return true;
    }

    /// <summary>
    /// A draft's length wins over the server size. Example: a 100-byte file truncated to 10 bytes
    /// in its draft reports SizeBytes 10 until the draft is retired.
    /// </summary>
    public StorageNode CurrentNode(StorageNode node)
    {
        var draft = drafts.Find(node.Id);
        return draft == null ? node : node with { SizeBytes = draft.Length };
    }

    public bool HasLocalContents(StorageNode node) => drafts.Find(node.Id) != null;

    public WindowsMetadata.Value GetMetadata(StorageNode node)
    {
        // If the id has been redirected after publishing, metadata is read for the published node,
        // falling back to the given node when the published id is not confirmed yet.
        lock (namespaceGate) return metadata.Get(publishedIds.TryGetValue(node.Id, out var identity)
            ? nodes.GetValueOrDefault(identity, node) : node);
    }

    public void SetMetadata(
        StorageNode node,
        FileAttributes? attributes = null,
        DateTime? creationTime = null,
        DateTime? accessTime = null,
        DateTime? writeTime = null)
    {
        lock (namespaceGate)
        {
            RequireEditable();
            if (publishedIds.TryGetValue(node.Id, out var current))
                node = nodes.GetValueOrDefault(current) ?? throw new FileNotFoundException();
            // The second argument tells metadata whether a local draft currently backs this node.
            metadata.Set(node, drafts.Find(node.Id) != null, attributes, creationTime, accessTime, writeTime);
        }
    }

    /// <summary>
    /// Returns the node that writes must target. When the file has no draft, or its draft is
    /// sealed, a new local id is created and queued as a replaceFile of the old id, so each editing
    /// session becomes its own content command.
    /// </summary>
    public StorageNode OpenWriter(string path, StorageNode node, bool truncate)
    {
        lock (namespaceGate)
        {
            RequireEditable();
            // SameIdentity lets a handle opened on an older draft id still match the entry now
            // published at this path. Any other identity change aborts the open.
            if (!entries.TryGetValue(Normalize(path), out var live) || !SameIdentity(live.Node.Id, node.Id))
                throw new FileNotFoundException("File identity changed while opening it for writing.");
            node = live.Node;
            var draft = drafts.Find(node.Id);
            if (draft == null || draft.Sealed)
            {
                var replacedId = node.Id;
                var previous = metadata.Get(node);
                node = node with { Id = LocalReplica.NewNodeId() };
                // Truncating starts an empty draft with no content version. Otherwise a fresh
                // draft starts from the server node, or a sealed draft is forked, so unsent
                // earlier edits carry over.
                if (truncate) drafts.Create(node with { ContentVersionId = null, SizeBytes = 0 });
                else if (draft == null) drafts.Create(node);
                else drafts.Fork(replacedId, node.Id);
                try
                {
                    // Copies the replaced file's attributes and times onto the new id, so Windows
                    // sees no metadata change from the swap.
                    metadata.Set(
                        node,
                        true,
                        previous.Attributes,
                        previous.Created,
                        previous.Accessed,
                        previous.Modified);
                    // The replaced id goes in as the target, so Publish removes the old node from
                    // the view and ResolveIdentity maps the new id back to it.
                    Queue([new NamespaceCommand(
                        Guid.NewGuid().ToString("N"),
                        "replaceFile",
                        node.MetadataVersion,
                        node,
                        replacedId,
                        true)]);
                }
                catch
                {
                    // If the journal already recorded a command for the new id, the draft must
                    // survive because that command needs it. Only an unrecorded draft and its
                    // metadata are discarded.
                    if (!changes.Commands(Drive.Id).Any(command => command.Node.Id == node.Id))
                    {
                        drafts.Retire(node.Id);
                        metadata.ForgetDraft(node.Id);
                    }
                    throw;
                }
            }
            // Runs on both paths, so an existing unsealed draft simply gains another writer.
            drafts.OpenWriter(node.Id);
            return node;
        }
    }

    public void CloseWriter(string id) => drafts.CloseWriter(id);

    /// <summary>
    /// Proxy views have no drafts. A file that cannot be acquired and is not a confirmed node is a
    /// local id whose draft has already been published and retired, so the caller must reopen by
    /// path.
    /// </summary>
    public bool AcquireDraft(StorageNode node)
    {
        if (proxies != null) return false;
        lock (namespaceGate)
        {
            var acquired = drafts.Acquire(node);
            if (!acquired && node.Kind == "file" && !nodes.ContainsKey(node.Id))
                throw new FileNotFoundException("The local file was published. Open its current path again.");
            return acquired;
        }
    }

    public void ReleaseDraft(string id)
    {
        lock (namespaceGate)
        {
            drafts.Release(id);
            // A draft can outlive one release while other holders remain. Its redirect and draft
            // metadata are dropped only once the draft is gone.
            if (drafts.Find(id) == null)
            {
                publishedIds.Remove(id);
                metadata.ForgetDraft(id);
            }
        }
    }

    public bool SameIdentity(string left, string right)
    {
        lock (namespaceGate)
        {
            var commands = changes.Commands(Drive.Id);
            return ResolveIdentity(left, commands) == ResolveIdentity(right, commands);
        }
    }

    /// <summary>
    /// Follows, one step at a time, a pending command on this id that names a target, or else a
    /// publish redirect, until the id maps to itself. Example: draft d2 replaces d1, and d1 was
    /// published as nod_x: d2 to d1 to nod_x. More steps than there are commands plus redirects
    /// means a loop.
    /// </summary>
    private string ResolveIdentity(string id, NamespaceCommand[] pending)
    {
        for (var step = pending.Length + publishedIds.Count + 1; step > 0; step--)
        {
            var target = pending.FirstOrDefault(command => command.Node.Id == id && command.TargetNodeId != null)
                ?.TargetNodeId ?? publishedIds.GetValueOrDefault(id, id);
            if (target == id) return id;
            id = target;
        }
        throw new InvalidDataException("Cyclic local file identity.");
    }

    /// <summary>
    /// Retries a command parked as storage full. The loop first settles any other contents upload
    /// whose draft displaced a file in this command's chain: it pauses that upload, stops it,
    /// completes it if it already published, or retries it recursively. The blocked command's own
    /// upload is then aborted and its chain is rebuilt into fresh pending commands.
    /// </summary>
    public async Task RetryStorageFullAsync(string commandId)
    {
        while (true)
        {
            StorageNode? published;
            bool paused;
            NamespaceCommand blocked, source;
            lock (namespaceGate)
            {
                var pending = changes.Commands(Drive.Id);
                // Single throws if the command was removed or is no longer marked storage full.
                blocked = pending.Single(command => command.Id == commandId && command.StorageFull);
                var dependent = DependentDrafts(blocked, pending);
                var displaced = pending.FirstOrDefault(command => dependent.Contains(command.Node.Id) &&
                                                                  command.DisplacedBy != null);
                // Finds the contents command that produced the draft which displaced one of this
                // chain's files, either directly as its target or through its own dependent
                // drafts.
                source = displaced?.DisplacedBy == null
                    ? null!
                    : pending.FirstOrDefault(command => command.HasContents &&
                        (command.TargetNodeId == displaced.DisplacedBy ||
                         DependentDrafts(command, pending).Contains(displaced.DisplacedBy)))!;
                if (source == null) break;
                var sourceIds = DependentDrafts(source, pending);
                var duplicate = pending.FirstOrDefault(command => command.HasContents &&
                                                                  command.Id != source.Id &&
                                                                  sourceIds.Contains(command.Node.Id));
                // The source is paused only if it is itself storage full or another contents
                // command in its chain duplicates it. Otherwise nothing needs settling and the
                // loop ends.
                paused = source.StorageFull || duplicate != null;
                if (!paused) break;
                changes.PauseStorageFull(Drive.Id, source.Id);
                if (duplicate != null) changes.PauseStorageFull(Drive.Id, duplicate.Id);
            }

            // A non-null result means the source finished publishing before it could be stopped. A
            // 409 conflict turns it into a conflicted copy and ends this retry.
            try { published = await uploads.StopDraftForRetryAsync(source.Id); }
            catch (ApiException error) when (error.Status == 409)
            {
                await PreserveRetryConflictAsync(commandId, source);
                return;
            }
            lock (namespaceGate) fileUploads.TryRemove(source.Id, out _);
            if (published != null) CompleteChange(source, published);
            else await RetryStorageFullAsync(source.Id);
        }

        // Runs only after no blocking source remains. From here the journal is rewritten under the
        // lock.
        await uploads.AbortDraftAsync(commandId);
        lock (namespaceGate)
        {
            RequireEditable();
            var pending = changes.Commands(Drive.Id);
            var blocked = pending.Single(command => command.Id == commandId && command.StorageFull);
            var dependent = DependentDrafts(blocked, pending);
            var displaced = pending.FirstOrDefault(command =>
                dependent.Contains(command.Node.Id) && command.DisplacedBy != null);

            // When a file in this chain was displaced, its contents commands are dropped. Rename
            // or move commands on the chain are kept only if the blocked command has a server
            // target, and are then retargeted to it. Displacement references move to whatever
            // displaced the chain.
            if (displaced != null)
            {
                var replacementCommands = pending.Where(command =>
                    !dependent.Contains(command.Node.Id) || (!command.HasContents && blocked.TargetNodeId != null))
                    .Select(command =>
                    {
                        return command with
                        {
                            Node = dependent.Contains(command.Node.Id)
                                ? command.Node with { Id = blocked.TargetNodeId! } : command.Node,
                            DisplacedBy = command.DisplacedBy != null && dependent.Contains(command.DisplacedBy)
                                ? displaced.DisplacedBy : command.DisplacedBy
                        };
                    }).ToArray();
                Publish(nodes, cursor, persist: false, replacementCommands,
                    () => changes.RetryStorageFull(Drive.Id, commandId, replacementCommands));
                // Handles redirected to any draft of the dropped chain now resolve to the server
                // target.
                if (blocked.TargetNodeId is { } targetId)
                    foreach (var item in publishedIds
                        .Where(item => dependent.Contains(item.Value))
                        .Select(item => item.Key).ToArray())
                        publishedIds[item] = targetId;
                // Each dropped contents command releases its upload slot and draft. A draft still
                // held open keeps a redirect to the target instead of losing its metadata.
                foreach (var command in pending.Where(command =>
                    command.HasContents && dependent.Contains(command.Node.Id)))
                {
                    fileUploads.TryRemove(command.Id, out _);
                    uploads.CompleteDraft(command.Id);
                    drafts.Retire(command.Node.Id);
                    if (drafts.Find(command.Node.Id) == null) metadata.ForgetDraft(command.Node.Id);
                    else if (blocked.TargetNodeId is { } retainedTarget) publishedIds[command.Node.Id] = retainedTarget;
                }
                return;
            }

            // Folds the chain into one new command with the blocked command's kind, base version
            // and target, but the newest draft's id and size. Example: c1 replaces server file s
            // with d1, and c2 replaces d1 with d2. The result replaces s with d2 under a new id,
            // c2 is dropped, and d1 is retired.
            var latest = pending.Last(command => command.HasContents && dependent.Contains(command.Node.Id));
            var replacement = blocked with
            {
                Id = Guid.NewGuid().ToString("N"),
                StorageFull = false,
                Node = blocked.Node with { Id = latest.Node.Id, SizeBytes = latest.Node.SizeBytes }
            };
            // The blocked command passes the filter so it can be swapped for the replacement in
            // place, keeping its position in the journal.
            var remaining = pending.Where(command => !command.HasContents || !dependent.Contains(command.Node.Id) ||
                                                     command.Id == commandId)
                .Select(command => command.Id == commandId ? replacement : command with
                {
                    Node = !dependent.Contains(command.Node.Id)
                        ? command.Node
                        : command.Node with { Id = latest.Node.Id },
                    DisplacedBy = command.DisplacedBy != null && dependent.Contains(command.DisplacedBy)
                        ? latest.Node.Id
                        : command.DisplacedBy,
                })
                .ToArray();

            Publish(nodes, cursor, persist: false, remaining,
                () => changes.RetryStorageFull(Drive.Id, commandId, remaining));
            // Existing redirects into the chain now point at the surviving newest draft.
            foreach (var item in publishedIds
                .Where(item => dependent.Contains(item.Value))
                .Select(item => item.Key).ToArray())
                publishedIds[item] = latest.Node.Id;
            foreach (var command in pending.Where(command => command.HasContents && dependent.Contains(command.Node.Id)))
            {
                fileUploads.TryRemove(command.Id, out _);
                uploads.CompleteDraft(command.Id);
                // The newest draft stays. Older ones are retired, and any still open keep a
                // redirect to the newest.
                if (command.Node.Id != latest.Node.Id)
                {
                    drafts.Retire(command.Node.Id);
                    if (drafts.Find(command.Node.Id) != null) publishedIds[command.Node.Id] = latest.Node.Id;
                    else metadata.ForgetDraft(command.Node.Id);
                }
            }
        }
    }

    /// <summary>
    /// Cancels every unfinished draft upload for the drive, waits for them outside the lock while
    /// ignoring their errors, removes faulted or cancelled tasks so StartIndependentUploads can
    /// restart them, and hands the journal's contents draft ids to drafts.Resume.
    /// </summary>
    public async Task ResumeDraftsAsync()
    {
        Task<StorageNode>[] tasks;
        lock (namespaceGate)
        {
            tasks = fileUploads.Values.Where(task => !task.IsCompletedSuccessfully).ToArray();
        }
        uploads.CancelDrafts(Drive.Id);
        try { await Task.WhenAll(tasks); } catch (Exception) { }
        lock (namespaceGate)
        {
            foreach (var key in fileUploads.Where(item => item.Value.IsFaulted || item.Value.IsCanceled)
                .Select(item => item.Key).ToArray()) fileUploads.TryRemove(key, out _);
            drafts.Resume(changes.Commands(Drive.Id).Where(command => command.HasContents).Select(command => command.Node.Id));
        }
    }

    public void Write(string id, long offset, ReadOnlySpan<byte> bytes, bool append)
    {
        lock (namespaceGate)
        {
            RequireEditable();
            var draft = drafts.Find(id) ?? throw new UnauthorizedAccessException("File has no writable draft.");
            // In append mode the offset is ignored and bytes go at the current draft length.
            draft.Write(append ? draft.Length : offset, bytes);
        }
    }

    public void Truncate(string id, long size)
    {
        lock (namespaceGate)
        {
            RequireEditable();
            var draft = drafts.Find(id) ?? throw new UnauthorizedAccessException();
            draft.Truncate(size);
        }
    }

    public IReadOnlyList<VolumeEntry> GetChildren(string path)
    {
        path = Normalize(path);
        // Without proxies, children come from the table Publish built, with sizes refreshed from
        // drafts.
        if (proxies == null)
            return (children.GetValueOrDefault(path) ?? [])
                .Select(entry => entry with { Node = CurrentNode(entry.Node) }).ToArray();
        proxies.Browse(path);
        // Parent path is everything before the last backslash, with at least the root. Example:
        // "\a\b.txt" gives "\a", and "\b.txt" gives "\".
        return Entries.Values.Where(entry => entry.Path != "\\" &&
            string.Equals(entry.Path[..Math.Max(1, entry.Path.LastIndexOf('\\'))], path, StringComparison.OrdinalIgnoreCase))
            .ToArray();
    }

    public void CloseRead(long reader) => cache.StopReadAhead(Drive.Id, reader);

    public int Read(StorageNode node, long offset, Span<byte> buffer, long reader)
    {
        // Enabled is checked before and after the read, so access removed mid-read fails the call
        // rather than returning bytes.
        if (!Enabled) throw new UnauthorizedAccessException("Drive access was removed.");
        var draft = drafts.Find(node.Id);
        // A draft serves its own written ranges and pulls the rest from its source node through
        // the cache, passing reader 0. Plain files read through the cache with the caller's
        // reader.
        var count = draft != null
            ? draft.Read(offset, buffer, (sourceOffset, target) =>
                cache.Read(Drive, draft.Source, sourceOffset, target, true, 0))
            : cache.Read(Drive, node, offset, buffer, true, reader);
        if (!Enabled) throw new UnauthorizedAccessException("Drive access was removed during the read.");
        return count;
    }

    /// <summary>
    /// Proxy views only refresh their catalog. With a saved snapshot the tree is shown at once
    /// without rewriting it, then caught up. A transient failure while catching up leaves the saved
    /// tree up and marks the volume offline. Without a snapshot the whole tree is downloaded.
    /// </summary>
    public async Task BootstrapAsync(CancellationToken cancellationToken = default)
    {
        if (proxies != null)
        {
            proxies.Refresh(true);
            return;
        }
        var saved = replica.LoadSnapshot(Drive);
        if (saved == null) { await DownloadTreeAsync(cancellationToken); return; }
        lock (namespaceGate) PublishRemote(saved.Items.ToDictionary(node => node.Id), saved.Cursor, persist: false);
        try { await CatchUpAsync(cancellationToken); }
        catch (Exception error) when (LocalReplica.IsTransient(error) && !cancellationToken.IsCancellationRequested)
        { Offline = true; }
    }

    private async Task DownloadTreeAsync(CancellationToken cancellationToken)
    {
        var snapshot = await api.GetSnapshotAsync(Drive, cancellationToken);
        // Uses the default persist, so the downloaded tree becomes the new saved snapshot.
        lock (namespaceGate) PublishRemote(snapshot.Items.ToDictionary(node => node.Id), snapshot.Cursor);
        Offline = false;
    }

    public async Task RefreshIfDueAsync(CancellationToken cancellationToken = default)
    {
        if (proxies != null) { proxies.Refresh(true); return; }
        // Once idle, calls within 15 seconds of the last catch-up start return immediately. Any
        // change found resets the count, restoring polling on every call.
        if (IsMetadataPollIdle && Stopwatch.GetElapsedTime(lastMetadataRefreshStartedAt) < IdleMetadataInterval) return;
        await CatchUpAsync(cancellationToken);
    }

    private long lastMetadataRefreshStartedAt;

    /// <summary>
    /// Copies the confirmed nodes and cursor under the lock, pages through changes without holding
    /// it, then publishes only if the cursor moved. An access change surfaces as a 403, and an
    /// expired cursor falls back to a full snapshot download.
    /// </summary>
    private async Task CatchUpAsync(CancellationToken cancellationToken)
    {
        lastMetadataRefreshStartedAt = Stopwatch.GetTimestamp();
        var previousUnchangedRefreshes = consecutiveUnchangedRefreshes;
        consecutiveUnchangedRefreshes = 0;
        Dictionary<string, StorageNode> next;
        long after;
        lock (namespaceGate)
        {
            next = new Dictionary<string, StorageNode>(nodes);
            after = cursor;
        }
        var startingCursor = after;
        while (true)
        {
            var page = await api.GetAsync<ChangePage>(
                $"{BasePath}/changes?driveId={Uri.EscapeDataString(Drive.Id)}&after={after}&limit=500",
                cancellationToken);
            if (page.AccessChanged) throw new ApiException(403, null);
            if (page.CursorExpired) { await DownloadTreeAsync(cancellationToken); return; }
            // The next cursor must stay between the current one and the latest, and must move
            // unless already at the latest. Example: after 10 and latest 20, a next of 8, 10 or 25
            // is rejected.
            if (page.NextCursor < after || page.NextCursor > page.LatestCursor ||
                (page.NextCursor == after && after < page.LatestCursor))
                throw new IOException("Invalid Drive change cursor.");
            // A later page overwrites an earlier version of the same id.
            foreach (var node in page.Items) next[node.Id] = node;
            after = page.NextCursor;
            if (after == page.LatestCursor) break;
        }
        lock (namespaceGate)
            if (after != cursor)
                PublishRemote(next, after);
        Offline = false;
        // Only a pass that started and ended on the same cursor counts toward idling, and the
        // count stops at the threshold.
        if (after == startingCursor)
            consecutiveUnchangedRefreshes = Math.Min(IdleRefreshThreshold, previousUnchangedRefreshes + 1);
    }

    /// <summary>
    /// Creates an empty draft under a new local id at metadata version 1 and size 0, then queues
    /// its createFile. If queuing fails before the journal records the command, the draft is
    /// retired.
    /// </summary>
    public StorageNode CreateFile(string path)
    {
        lock (namespaceGate)
        {
            RequireEditable();
            // The lookup is case-insensitive, so "A.txt" blocks creating "a.txt".
            if (entries.ContainsKey(Normalize(path))) throw new IOException("An item already exists at this path.");
            var (parentId, name) = Destination(path);
            var now = DateTime.UtcNow;
            var file = new StorageNode(
                LocalReplica.NewNodeId(), Drive.Id, parentId, "file", name, 1, null, 0, now, now, false);
            drafts.Create(file);
            try
            {
                Queue([new NamespaceCommand(Guid.NewGuid().ToString("N"), "createFile", null, file, null, true)]);
            }
            catch
            {
                if (!changes.Commands(Drive.Id).Any(command => command.Node.Id == file.Id))
                    drafts.Retire(file.Id);
                throw;
            }
            return file;
        }
    }

    /// <summary>
    /// Folders have no draft: a folder is only a queued createFolder until the server confirms it.
    /// </summary>
    public StorageNode CreateDirectory(string path)
    {
        lock (namespaceGate)
        {
            RequireEditable();
            if (entries.ContainsKey(Normalize(path))) throw new IOException("An item already exists at this path.");
            var (parentId, name) = Destination(path);
            var now = DateTime.UtcNow;
            var folder = new StorageNode(
                LocalReplica.NewNodeId(), Drive.Id, parentId, "folder", name, 1, null, null, now, now, false);
            Queue([new NamespaceCommand(Guid.NewGuid().ToString("N"), "createFolder", null, folder, null, true)]);
            return folder;
        }
    }

    /// <summary>
    /// Moves or renames an item to a path. Replacing a file either folds an unsent created file
    /// into a replaceFile of the destination, or trashes the destination as displaced by the
    /// source. A move plus a rename is queued as two steps, ordered to avoid passing through an
    /// occupied name.
    /// </summary>
    public void Move(string id, string path, bool replace = false, bool targetOpen = false)
    {
        lock (namespaceGate)
        {
            RequireEditable();
            if (IsDeletePending(id)) throw new UnauthorizedAccessException("File is pending deletion.");
            // A redirected draft id is mapped to its published id. SingleOrDefault then throws if
            // more than one entry shares the identity.
            id = publishedIds.GetValueOrDefault(id, id);
            var source = entries.Values.SingleOrDefault(item => SameIdentity(item.Node.Id, id))
                ?? throw new FileNotFoundException();
            id = source.Node.Id;
            if (source.Path == "\\") throw new UnauthorizedAccessException("The Drive root cannot be moved.");
            entries.TryGetValue(Normalize(path), out var occupied);
            if (occupied != null && occupied.Node.Id != id && !replace)
                throw new IOException("The destination already exists.");
            var (parentId, name) = Destination(path);
            var target = source.Node;
            var commands = new List<NamespaceCommand>();
            if (occupied != null && occupied.Node.Id != id)
            {
                // Folders are never replaced and never replace, and pending-delete or read-only
                // destinations are refused.
                if (source.IsDirectory || occupied.IsDirectory || IsDeletePending(occupied.Node.Id) ||
                    GetMetadata(occupied.Node).Attributes.HasFlag(FileAttributes.ReadOnly))
                    throw new UnauthorizedAccessException("The destination cannot be replaced.");
                var pending = changes.Commands(Drive.Id);
                var sourceCommands = pending.Where(command => command.Node.Id == id).ToArray();
                var liveCreate = sourceCommands.FirstOrDefault();
                // Folding applies only when the source's commands are an unsent createFile with
                // only renames or moves after it, none in flight, its upload not started, and no
                // command targeting or displaced by it. Its commands are then replaced by one
                // replaceFile of the destination, carrying the destination's version and content
                // version.
                if (liveCreate?.Kind == "createFile" &&
                    sourceCommands.All(command => command.Kind is "createFile" or "rename" or "move" &&
                        command.Id != activeCommand) &&
                    !uploads.DraftStarted(liveCreate.Id) &&
                    !pending.Any(command => command.TargetNodeId == id || command.DisplacedBy == id))
                {
                    var replacement = new NamespaceCommand(
                        Guid.NewGuid().ToString("N"), "replaceFile", occupied.Node.MetadataVersion,
                        target with
                        { Name = name, ParentId = parentId, MetadataVersion = occupied.Node.MetadataVersion,
                            ContentVersionId = occupied.Node.ContentVersionId },
                        occupied.Node.Id, true);
                    Publish(nodes, cursor, persist: false,
                        [.. pending.Where(command => command.Node.Id != id), replacement],
                        () => changes.FoldReplacement(Drive.Id, id, replacement));
                    return;
                }
                // The trash names the source as displacing it, which makes Publish hide the
                // destination at once, before the trash is sent.
                commands.Add(new NamespaceCommand(Guid.NewGuid().ToString("N"), "trash", occupied.Node.MetadataVersion,
                    occupied.Node with { Deleted = true, MetadataVersion = occupied.Node.MetadataVersion + 1 },
                    null, !targetOpen, id));
            }
            // True when another visible item, not the source or the replaced destination, already
            // uses the name case-insensitively under that parent.
            bool occupiedBy(string? parentId, string candidate) =>
                entries.Values.Any(item =>
                    item.Node.Id != id && item.Node.Id != occupied?.Node.Id &&
                    item.Node.ParentId == parentId && item.Path != "\\" &&
                    string.Equals(item.Node.Name, candidate, StringComparison.OrdinalIgnoreCase));
            // When moving to another folder and renaming, and the old name is taken in the new
            // folder, the rename runs first in the old folder. Example: moving \a\x to \b\y while
            // \b\x exists renames to \a\y, then moves. If \a\y also exists, neither order works.
            var nameSelfConflict = target.ParentId != parentId && target.Name != name &&
                occupiedBy(parentId, target.Name);
            if (nameSelfConflict && occupiedBy(target.ParentId, name))
                throw new IOException("Neither intermediate name is available. Rename to an unused name before moving this item.");
            foreach (var step in nameSelfConflict ? new[] { "rename", "move" } : new[] { "move", "rename" })
            {
                // Steps with nothing to change are skipped. Each queued step uses the previous
                // version as its base and adds one: from version 4, a move is base 4 to 5, and a
                // rename is then base 5 to 6.
                if ((step == "move" && target.ParentId == parentId) || (step == "rename" && target.Name == name)) continue;
                var previous = target.MetadataVersion;
                target = step == "move"
                    ? target with { ParentId = parentId, MetadataVersion = previous + 1, UpdatedAt = DateTime.UtcNow }
                    : target with { Name = name, MetadataVersion = previous + 1, UpdatedAt = DateTime.UtcNow };
                commands.Add(new NamespaceCommand(Guid.NewGuid().ToString("N"), step, previous, target,
                    null, true, null));
            }
            if (commands.Count > 0) Queue([.. commands]);
        }
    }

    private void RequireEditable()
    {
        if (!CanEditNamespace) throw new UnauthorizedAccessException("This Drive is read-only or its pending changes are paused.");
    }

    public bool IsDeletePending(string id) => PendingDeletion(id) != null;

    /// <summary>
    /// Replays pending commands for the item, or targeting it, to find its latest node and deleted
    /// state, with the last trash or restore winning. If its parent is missing or deleted after the
    /// same replay, the item is restored at the top level.
    /// </summary>
    public void Restore(string id)
    {
        lock (namespaceGate)
        {
            RequireEditable();
            if (!nodes.TryGetValue(id, out var node)) throw new FileNotFoundException("This item is no longer available.");
            var deleted = node.Deleted;
            foreach (var command in changes.Commands(Drive.Id))
            {
                if (command.Node.Id != node.Id && command.TargetNodeId != node.Id) continue;
                node = command.Node;
                if (command.Kind is "trash" or "restore") deleted = command.Kind == "trash";
            }
            if (!deleted) throw new IOException("This item is no longer in Trash or already has a pending restore.");
            if (node.ParentId is { } parentId)
            {
                var parent = nodes.GetValueOrDefault(parentId);
                foreach (var command in changes.Commands(Drive.Id).Where(command => command.Node.Id == parentId))
                    parent = command.Node;
                if (parent == null || parent.Deleted) node = node with { ParentId = null };
            }
            Queue([new NamespaceCommand(Guid.NewGuid().ToString("N"), "restore",
                node.MetadataVersion, node with { Deleted = false, MetadataVersion = node.MetadataVersion + 1 },
                null, true)]);
        }
    }

    public string? PendingDeletion(string id)
    {
        // Matches through SameIdentity, so a draft handle sees a pending trash queued on its
        // published id.
        lock (namespaceGate)
            return changes.Commands(Drive.Id).FirstOrDefault(command =>
                command.Kind == "trash" && SameIdentity(command.Node.Id, id))?.Id;
    }

    /// <summary>
    /// Queues a trash for the item and returns its id. If a trash is already pending for the same
    /// identity, that id is returned instead. The new trash is not ready, so Publish keeps the item
    /// visible until FinishDelete commits it.
    /// </summary>
    public string PrepareDelete(string id)
    {
        lock (namespaceGate)
        {
            RequireEditable();
            var existing = changes.Commands(Drive.Id).FirstOrDefault(command =>
                command.Kind == "trash" && SameIdentity(command.Node.Id, id));
            if (existing != null) return existing.Id;
            var entry = entries.Values.SingleOrDefault(item => SameIdentity(item.Node.Id, id))
                ?? throw new FileNotFoundException();
            // The root is never deleted, and read-only files are refused. The read-only check does
            // not apply to folders.
            if (entry.Path == "\\" || (!entry.IsDirectory && GetMetadata(entry.Node).Attributes.HasFlag(FileAttributes.ReadOnly))) throw new UnauthorizedAccessException();
            // GetChildren reads the projected tables, so a folder whose children were all trashed
            // but not yet committed still counts as non-empty.
            if (entry.IsDirectory && GetChildren(entry.Path).Count > 0)
                throw new IOException("Directory is not empty.", unchecked((int)0x80070091));
            var command = new NamespaceCommand(
                Guid.NewGuid().ToString("N"), "trash", entry.Node.MetadataVersion,
                entry.Node with { Deleted = true, MetadataVersion = entry.Node.MetadataVersion + 1 }, null, false);
            Queue([command]);
            return command.Id;
        }
    }

    /// <summary>
    /// Commit marks the trash ready, so the next Publish shows the item deleted. Abort drops the
    /// trash. A missing command, or a commit of an already-ready one, changes nothing.
    /// </summary>
    public void FinishDelete(string id, bool commit)
    {
        lock (namespaceGate)
        {
            var commands = changes.Commands(Drive.Id);
            var command = commands.SingleOrDefault(item => item.Id == id);
            if (command == null || (command.Ready && commit))
            {
                deletionCommits.Remove(id);
                return;
            }
            if (commit) deletionCommits.Add(id);
            NamespaceCommand[] remaining = commit
                ? [.. commands.Select(item => item.Id == id ? item with { Ready = true } : item)]
                : [.. commands.Where(item => item.Id != id)];
            Publish(nodes, cursor, persist: false, remaining, () => changes.SetDeletion(Drive.Id, id, commit));
            deletionCommits.Remove(id);
        }
    }

    private (string? ParentId, string Name) Destination(string path)
    {
        path = Normalize(path);
        var separator = path.LastIndexOf('\\');
        // A separator at index 0 means the parent is the root. Example: "\x" has parent "\", and
        // "\a\x" has parent "\a".
        var parentPath = separator == 0 ? "\\" : path[..separator];
        if (!entries.TryGetValue(parentPath, out var parent) || !parent.IsDirectory) throw new DirectoryNotFoundException();
        if (IsDeletePending(parent.Node.Id)) throw new UnauthorizedAccessException("Parent folder is pending deletion.");
        var raw = path[(separator + 1)..];
        var name = new StringBuilder();
        for (var index = 0; index < raw.Length; index++)
        {
            if (raw[index] != '%') { name.Append(raw[index]); continue; }
            // Each % must be followed by two hex digits that form a complete escape before the end
            // of the name. Example: "a%3F" decodes to "a?".
            if (index + 2 >= raw.Length || !ushort.TryParse(raw.AsSpan(index + 1, 2),
                System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var value))
                throw new IOException("Use Windows-safe percent escapes in this name.");
            name.Append((char)value);
            index += 2;
        }
        var decoded = name.ToString();
        // The decoded name must escape back to exactly the raw text, so each name has only one
        // accepted spelling. Example: "a%3Fb" passes, but "a%41" decodes to "aA", which escapes to
        // "aA" and is rejected.
        if (WindowsName(parent.Node with { Name = decoded }) != raw)
            throw new IOException("The name is not in Windows-safe form.");
        // Top-level items carry a null parent rather than the root entry's id.
        return parentPath == "\\" ? (null, decoded) : (parent.Node.Id, decoded);
    }

    /// <summary>
    /// Publishes the current journal plus the new commands, and appends them to the journal only
    /// after the new tree has validated.
    /// </summary>
    private void Queue(NamespaceCommand[] commands) =>
        Publish(nodes, cursor, persist: false, overlay: [.. changes.Commands(Drive.Id), .. commands], beforePublish: () => changes.Append(Drive, commands));

    /// <summary>
    /// A projection failure while pending commands exist pauses the journal with a
    /// namespace_conflict reason before rethrowing. Without pending commands the error simply
    /// propagates.
    /// </summary>
    private void PublishRemote(Dictionary<string, StorageNode> confirmed, long nextCursor, bool persist = true)
    {
        try
        {
            Publish(confirmed, nextCursor, persist);
        }
        catch (NamespaceProjectionException) when (changes.Commands(Drive.Id).Length != 0)
        {
            changes.Pause(Drive.Id,
                "Pending Drive changes conflict with the server folder tree. Use server version to discard pending names and locations.",
                "namespace_conflict");
            throw;
        }
    }

    private sealed class NamespaceProjectionException(string message) : IOException(message);

    /// <summary>
    /// Builds the whole projection off to the side and changes no field until it validates. The
    /// optional snapshot save and the beforePublish action run next, so either failing leaves the
    /// previous tables in place.
    /// </summary>
    private void Publish(
        Dictionary<string, StorageNode> confirmed,
        long nextCursor,
        bool persist = true,
        NamespaceCommand[]? overlay = null,
        Action? beforePublish = null)
    {
        // Overlay commands apply in journal order to a copy, so a later rename of a created item
        // sees the created node.
        var next = new Dictionary<string, StorageNode>(confirmed);
        var pending = overlay ?? changes.Commands(Drive.Id);
        for (var index = 0; index < pending.Length; index++)
        {
            var command = pending[index];
            if (command.HasContents)
            {
                // A contents command removes the node it replaces and any sibling with the same
                // name ignoring case, then inserts its draft node. Example: uploading "Doc.txt"
                // hides an existing "doc.txt" in that folder.
                if (command.TargetNodeId != null) next.Remove(command.TargetNodeId);
                foreach (var occupiedId in next.Values
                    .Where(node => node.ParentId == command.Node.ParentId &&
                                   string.Equals(node.Name, command.Node.Name, StringComparison.OrdinalIgnoreCase))
                    .Select(node => node.Id).ToArray()) next.Remove(occupiedId);
                next[command.Node.Id] = command.Node;
            }
            else if (command.Kind == "createFolder") next[command.Node.Id] = command.Node;
            else if (command.Kind == "trash")
            {
                // A trash hides its item only once ready or when another item displaced it. A
                // pending delete stays visible.
                if ((command.Ready || command.DisplacedBy != null) && next.TryGetValue(command.Node.Id, out var node))
                    next[node.Id] = node with { Deleted = true, MetadataVersion = command.Node.MetadataVersion };
            }
            else if (command.Kind == "restore" && next.TryGetValue(command.Node.Id, out var restored))
                next[restored.Id] = restored with { Deleted = false, ParentId = command.Node.ParentId,
                    MetadataVersion = command.Node.MetadataVersion };
            else if (next.TryGetValue(command.Node.Id, out var moved))
                next[moved.Id] = command.Kind == "rename"
                    ? moved with { Name = command.Node.Name, MetadataVersion = command.Node.MetadataVersion }
                    : moved with { ParentId = command.Node.ParentId, MetadataVersion = command.Node.MetadataVersion };
        }
        var byPath = new Dictionary<string, VolumeEntry>(StringComparer.OrdinalIgnoreCase);
        var resolved = new Dictionary<string, string>();
        // Builds the path for a node, memoized per Publish. It rejects loops, depth over 256,
        // items from another drive, unknown kinds, negative sizes, and files with no size. A
        // non-empty file also needs a content version or a local draft.
        string Resolve(StorageNode node, HashSet<string> visiting)
        {
            if (resolved.TryGetValue(node.Id, out var cached)) return cached;
            if (visiting.Count > 256 || !visiting.Add(node.Id))
                throw new NamespaceProjectionException("Drive contains a cyclic or excessively deep folder tree.");
            if (node.DriveId != Drive.Id || node.Kind is not ("folder" or "file") || node.SizeBytes < 0 ||
                (node.Kind == "file" && (node.SizeBytes is null ||
                    (node.SizeBytes > 0 && string.IsNullOrWhiteSpace(node.ContentVersionId) && drafts.Find(node.Id) == null))))
                throw new NamespaceProjectionException(
                    $"Drive item {JsonSerializer.Serialize(node.Name)} ({node.Id}) has invalid file metadata.");
            var name = WindowsName(node);
            var parent = "";
            if (node.ParentId is { } parentId)
            {
                if (!next.TryGetValue(parentId, out var parentNode) || parentNode.Deleted ||
                    parentNode.Kind != "folder")
                    throw new NamespaceProjectionException("Drive snapshot has a missing parent folder.");
                parent = Resolve(parentNode, visiting);
            }
            visiting.Remove(node.Id);
            var path = $"{parent}\\{name}";
            resolved.Add(node.Id, path);
            return path;
        }
        var rootNode = new StorageNode("root", Drive.Id, null, "folder", "", 0, null, 0, DateTime.UnixEpoch, DateTime.UnixEpoch, false);
        byPath.Add("\\", new VolumeEntry("\\", rootNode));
        // Walks up the parents so that anything under a deleted folder is left out rather than
        // failing. The walk stops at a missing parent, which Resolve then rejects.
        foreach (var node in next.Values.Where(item => !item.Deleted))
        {
            var current = node;
            var visited = new HashSet<string>();
            var hiddenByAncestor = false;
            do
            {
                var parentId = current.ParentId;
                if (parentId == null || !next.TryGetValue(parentId, out current)) break;
                if (!visited.Add(parentId))
                    throw new NamespaceProjectionException("Drive contains a cyclic folder tree.");
                hiddenByAncestor = current.Deleted;
            } while (!current.Deleted);
            if (hiddenByAncestor) continue;
            var path = Resolve(node, []);
            // Paths compare ignoring case, so two server names that differ only in case, or that
            // escape to the same name, stop the publish.
            if (!byPath.TryAdd(path, new VolumeEntry(path, node)))
                throw new NamespaceProjectionException($"Windows name collision between {JsonSerializer.Serialize(byPath[path].Node.Name)} ({byPath[path].Node.Id}) and {JsonSerializer.Serialize(node.Name)} ({node.Id}). Rename one in Spools web before connecting.");
        }
        // Parent keys use the same last-backslash rule as GetChildren, so top-level items group
        // under "\".
        var grouped = byPath.Values.Where(entry => entry.Path != "\\")
            .GroupBy(entry => entry.Path[..Math.Max(1, entry.Path.LastIndexOf('\\'))], StringComparer.OrdinalIgnoreCase)
            .ToFrozenDictionary(group => group.Key, group => group.OrderBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase).ToArray(), StringComparer.OrdinalIgnoreCase);
        // The saved snapshot holds only confirmed nodes. The journal overlay is never written into
        // it.
        if (persist) replica.SaveSnapshot(Drive, new DriveSnapshot([.. confirmed.Values], nextCursor));
        // Save first so a metadata write failure cannot publish a folder tree whose recovery point
        // still lacks the user's pending create, rename, move or delete commands.
        beforePublish?.Invoke();
        // Reached only after validation and saving, so these four fields change together.
        nodes = confirmed;
        cursor = nextCursor;
        children = grouped;
        entries = byPath.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Percent-escapes as two-digit hex: '%', control characters, the characters Windows forbids,
    /// trailing spaces and dots, and the first letter of a reserved device stem. Examples:
    /// "CON.txt" becomes "%43ON.txt", "a." becomes "a%2E", and "50%" becomes "50%25".
    /// </summary>
    private static string WindowsName(StorageNode node)
    {
        var name = node.Name;
        if (string.IsNullOrEmpty(name)) throw new IOException($"Drive item {node.Id} has an empty name.");
        // The stem is the text before the first dot, with trailing spaces trimmed, so "nul .txt"
        // is also treated as reserved.
        var stem = name.Split('.')[0].TrimEnd(' ');
        var reserved = string.Equals(stem, "CON", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(stem, "PRN", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(stem, "AUX", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(stem, "NUL", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(stem, "CONIN$", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(stem, "CONOUT$", StringComparison.OrdinalIgnoreCase) ||
            stem.Length == 4 && (stem.StartsWith("COM", StringComparison.OrdinalIgnoreCase) ||
                stem.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)) && "123456789¹²³".Contains(stem[3]);
        var trimmed = name.TrimEnd(' ', '.');
        var builder = new StringBuilder(name.Length);
        for (var index = 0; index < name.Length; index++)
        {
            var character = name[index];
            if (character == '%' || character < ' ' || "<>:\"/\\|?*".Contains(character) ||
                index >= trimmed.Length || (reserved && index == 0))
                builder.Append('%').Append(((int)character).ToString("X2", System.Globalization.CultureInfo.InvariantCulture));
            else
                builder.Append(character);
        }

        var escaped = builder.ToString();
        // The limit applies after escaping, so a 250-character name with several escapes can fail.
        if (escaped.Length > 255)
            throw new IOException(
                $"Windows name for {JsonSerializer.Serialize(name)} ({node.Id}) exceeds 255 characters after escaping. Shorten it in Spools web before connecting.");
        return escaped;
    }

    /// <summary>
    /// Converts forward slashes and strips outer backslashes. Example: "a/b/" becomes "\a\b", and
    /// an empty path becomes "\".
    /// </summary>
    private static string Normalize(string path) => string.IsNullOrEmpty(path) || path == "\\" ? "\\" : "\\" + path.Replace('/', '\\').Trim('\\');

    private sealed record ChangePage(StorageNode[] Items, long LatestCursor, long NextCursor, bool CursorExpired, bool AccessChanged);
    private sealed record CommandResponse(StorageNode Node);

    /// <summary>
    /// True only for a contents command whose upload has already finished successfully.
    /// </summary>
    private bool DraftCanPublish(NamespaceCommand item) =>
        item.HasContents && fileUploads.TryGetValue(item.Id, out var upload) && upload.IsCompletedSuccessfully;

    /// <summary>
    /// Handles the first command whose target disappeared. It collects that command's draft chain,
    /// waits while any draft is still writable, then saves, verifies and reads back a recovery
    /// copy. It re-checks under the lock that the chain is unchanged before dropping its commands
    /// and drafts. Any failure re-marks the command with the error and logs it.
    /// </summary>
    public async Task RecoverDeletedAsync(ClientConfiguration configuration)
    {
        NamespaceCommand missing;
        NamespaceCommand[] selected;
        lock (namespaceGate)
        {
            var pending = changes.Commands(Drive.Id);
            missing = pending.FirstOrDefault(command => command.MissingTarget)!;
            if (!Enabled || missing == null) return;
            var ids = NamespaceJournal.RecoveryDrafts(pending, missing.Node.Id);
            if (!drafts.HasWriters(ids))
                selected = [.. pending.Where(command => ids.Contains(command.Node.Id) ||
                    (command.DisplacedBy is { } displacedBy && ids.Contains(displacedBy)))];
            else return; // Wait for cleanup instead of racing a still-writable Windows file object.
        }
        try
        {
            var id = UnsentChanges.Save(configuration, Drive.Id, selected, drafts);
            if (!UnsentChanges.Verify(id, Drive.Id, selected, drafts))
                throw new IOException("Recovery copy verification failed. Local drafts remain retained.");
            var recovered = UnsentChanges.ReadFile(id, Drive.Name,
                selected.Last(command => command.HasContents));
            await uploads.PrepareRecoveredDiscardAsync(Drive.Id,
                selected.Where(command => command.HasContents).Select(command => command.Id).ToHashSet());
            lock (namespaceGate)
            {
                var pending = changes.Commands(Drive.Id);
                // The journal may have changed during the awaits. If the command is gone, the
                // chain differs from the saved one, or a writer reopened, nothing is removed.
                if (!Enabled || !pending.Any(command => command.Id == missing.Id)) return;
                var ids = NamespaceJournal.RecoveryDrafts(pending, missing.Node.Id);
                if (!pending.Where(command => ids.Contains(command.Node.Id) ||
                    (command.DisplacedBy is { } displacedBy && ids.Contains(displacedBy)))
                    .SequenceEqual(selected) || drafts.HasWriters(ids)) return;
                var removed = selected.Select(command => command.Id).ToHashSet();
                var remaining = pending.Where(command => !removed.Contains(command.Id)).ToArray();
                // Removes the chain's commands and records the recovered file in the journal as
                // part of the same publish.
                Publish(nodes, cursor, false, remaining,
                    () => changes.CompleteRecovery(Drive.Id, pending, remaining, [recovered]));
                foreach (var command in selected.Where(command => command.HasContents))
                {
                    fileUploads.TryRemove(command.Id, out _);
                    drafts.Retire(command.Node.Id);
                    if (drafts.Find(command.Node.Id) == null) metadata.ForgetDraft(command.Node.Id);
                }
            }
            uploads.Wake();
        }
        catch (Exception error)
        {
            // Errors while marking or logging are swallowed, so a failed recovery does not throw
            // from this call.
            try
            {
                changes.MarkMissingTarget(Drive.Id, missing.Id, $"Could not save deleted-file edits: {error.Message}");
                ClientLog.Write(configuration, "deleted_file_export_failed",
                    new { driveId = Drive.Id, commandId = missing.Id, error = error.GetType().Name });
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// One forward pass, in journal order, collects the command's node plus every later command
    /// whose target is already in the set. Example: c1 on d1, c2 on d2 targeting d1, and c3 on d3
    /// targeting d2 give {d1, d2, d3}.
    /// </summary>
    private static HashSet<string> DependentDrafts(NamespaceCommand command, NamespaceCommand[] pending)
    {
        var dependent = new HashSet<string> { command.Node.Id };
        foreach (var item in pending)
            if (item.TargetNodeId is { } id && dependent.Contains(id)) dependent.Add(item.Node.Id);
        return dependent;
    }

    /// <summary>
    /// Discards pending names and locations by republishing a fresh server snapshot with an empty
    /// overlay, clearing the journal in the same step. This is refused while contents commands
    /// remain. The finally block clears the reset flag even if the download fails.
    /// </summary>
    public async Task UseServerVersionAsync()
    {
        lock (namespaceGate)
        {
            if (!enabled) throw new UnauthorizedAccessException();
            if (changes.Commands(Drive.Id).Any(command => command.HasContents))
                throw new IOException("Pending file contents are retained. Resume their upload or copy them to a local folder before resolving this Drive.");
            resetting = true;
        }
        try
        {
            var snapshot = await api.GetSnapshotAsync(Drive, default);
            lock (namespaceGate)
            {
                Publish(snapshot.Items.ToDictionary(node => node.Id), snapshot.Cursor, true, [],
                    beforePublish: () => changes.Clear(Drive.Id, "user_discard"));
            }
        }
        finally { lock (namespaceGate) resetting = false; }
    }

    /// <summary>
    /// Drops a trash the server refused and records why: an edit lease, or otherwise a server-side
    /// change.
    /// </summary>
    private void RefuseDelete(NamespaceCommand command, ApiException error)
    {
        lock (namespaceGate)
        {
            var remaining = changes.Commands(Drive.Id).Where(item => item.Id != command.Id).ToArray();
            Publish(nodes, cursor, persist: false, remaining, () => changes.RefuseDeletion(Drive.Id, command.Id));
            var detail = error.Code == "file_edit_lease_held" ? "it is being edited" : "it changed on the server";
            replica.RecordActivity(Drive, $"Could not delete {Drive.Name}: {command.Node.Name} — {detail}.");
        }
    }

    /// <summary>
    /// Merges a server result unless the confirmed node is already newer, and removes the command.
    /// A contents result moves its metadata to the result id and renames the draft id to it in
    /// later commands. It also shifts those commands' versions by the result's version gain.
    /// Example: a draft at version 1 publishing as 3 moves a later rename from base 1 to base 3.
    /// </summary>
    private void CompleteChange(NamespaceCommand command, StorageNode resultNode)
    {
        lock (namespaceGate)
        {
            var merged = new Dictionary<string, StorageNode>(nodes);
            if (!merged.TryGetValue(resultNode.Id, out var live) || live.MetadataVersion <= resultNode.MetadataVersion)
                merged[resultNode.Id] = resultNode;
            var remaining = changes.Commands(Drive.Id).Where(item => item.Id != command.Id).ToArray();
            if (command.HasContents)
            {
                metadata.Remap(command.Node, resultNode);
                var versionDelta = resultNode.MetadataVersion - command.Node.MetadataVersion;
                var dependent = DependentDrafts(command, remaining);
                remaining = remaining.Select(item => item with
                {
                    DisplacedBy = item.DisplacedBy == command.Node.Id ? resultNode.Id : item.DisplacedBy
                }).Select(item => dependent.Contains(item.Node.Id)
                    ? item with
                    {
                        BaseVersion = item.BaseVersion + versionDelta,
                        TargetNodeId = item.TargetNodeId == command.Node.Id ? resultNode.Id : item.TargetNodeId,
                        Node = item.Node with
                        {
                            Id = item.Node.Id == command.Node.Id ? resultNode.Id : item.Node.Id,
                            ContentVersionId = resultNode.ContentVersionId,
                            Deleted = item.Kind == "trash" || resultNode.Deleted,
                            SizeBytes = item.Node.Id == command.Node.Id ? resultNode.SizeBytes : item.Node.SizeBytes,
                            MetadataVersion = item.Node.MetadataVersion + versionDelta
                        }
                    } : item).ToArray();
            }
            // Persisted, because the confirmed tree now contains the server's result.
            Publish(merged, cursor, persist: true, remaining, () => changes.Complete(Drive.Id, command, remaining));
            if (command.HasContents)
            {
                drafts.Retire(command.Node.Id);
                uploads.CompleteDraft(command.Id);
                // Redirects into the retired draft now point at the server id. A draft still open
                // gets a redirect of its own; otherwise its metadata is dropped.
                foreach (var id in publishedIds
                    .Where(item => item.Value == command.Node.Id)
                    .Select(item => item.Key).ToArray())
                    publishedIds[id] = resultNode.Id;
                if (drafts.Find(command.Node.Id) != null) publishedIds[command.Node.Id] = resultNode.Id;
                else metadata.ForgetDraft(command.Node.Id);
            }
        }
    }

    /// <summary>
    /// Sends the journal's next ready command until none is left. Contents commands publish
    /// through their draft uploads and complete once those finish; the others go to the commands
    /// route. A 409 keeps an edit as a conflicted copy, a refused trash is dropped, storage full
    /// parks the upload, and other failures back off. Lost access propagates to the caller.
    /// </summary>
    public async Task FlushChangesAsync()
    {
        // Views and read-only volumes send nothing.
        if (!NamespacePermission) return;
        while (true)
        {
            NamespaceCommand? command;
            Task<StorageNode>? upload = null;
            lock (namespaceGate)
            {
                command = changes.Next(Drive.Id);
                if (command == null) return;
                // Uploads are started on every pass, so later sealed drafts upload while earlier
                // commands are still pending.
                StartIndependentUploads();
                // A contents command waits for its own upload. The method returns rather than
                // blocking, and a later call picks it up.
                if (command.HasContents && (!fileUploads.TryGetValue(command.Id, out upload) || !upload.IsCompleted)) return;
                // A cancelled upload is started again on a later pass.
                if (upload is { IsCanceled: true }) { fileUploads.TryRemove(command.Id, out _); return; }
                activeCommand = command.Id;
            }
            try
            {
                StorageNode result;
                try
                {
                    // A finished upload supplies its result directly. An unfinished or failed
                    // upload is awaited so its exception surfaces. Other commands post their id,
                    // kind, base version, node and target to the commands route.
                    result = DraftCanPublish(command) ? upload!.Result : upload != null ? await upload
                        : (await api.PostAsync<CommandResponse>($"{BasePath}/commands?driveId={Uri.EscapeDataString(Drive.Id)}",
                            new { command.Id, command.Kind, command.BaseVersion, command.Node, command.TargetNodeId })).Node;
                }
                catch (Exception error)
                {
                    // Removing the task lets StartIndependentUploads start a fresh upload on a
                    // later pass.
                    if (upload != null) fileUploads.TryRemove(command.Id, out _);
                    if (error is ApiException { Status: 401 or 403 }) throw;
                    if (error is ApiException refused && command.Kind == "trash" &&
                        (refused.Status == 409 || refused.Code == "file_edit_lease_held")) RefuseDelete(command, refused);
                    // A target gone for good (404, 410) is kept as unsent changes there.
                    else if (command.HasContents && error is ApiException { Status: 404 or 409 or 410 }) await PreserveConflictAsync(command);
                    else if (command.HasContents && error is ApiException { Status: 402 }) changes.PauseStorageFull(Drive.Id, command.Id);
                    else { changes.Failed(Drive.Id, error); return; }
                    // Each handled error has already rewritten the journal, so the loop moves on
                    // to the next command.
                    continue;
                }
                CompleteChange(command, result);
            }
            finally { activeCommand = null; }
        }
    }

    /// <summary>
    /// Starts uploads for ready contents commands whose drafts are sealed, in runnable order. Once
    /// 64 tasks are tracked, completed ones included, only the journal's head command may still
    /// start.
    /// </summary>
    private void StartIndependentUploads()
    {
        var head = changes.Commands(Drive.Id).FirstOrDefault()?.Id;
        foreach (var command in changes.Runnable(Drive.Id))
        {
            if (fileUploads.Count >= 64 && command.Id != head) return;
            if (!command.HasContents || !command.Ready || fileUploads.ContainsKey(command.Id)) continue;
            var draft = drafts.Find(command.Node.Id);
            if (draft == null || !draft.Sealed) continue;
            // The callback reads original bytes the draft never overwrote. A 403, 404 or 410
            // anywhere in the error chain becomes a permanent source error, and a transient
            // failure becomes a retryable HTTP error.
            fileUploads.TryAdd(command.Id, uploads.StartDraft(Drive, command, draft, drafts.PathFor(command.Node.Id),
                (offset, target) =>
                {
                    try { return cache.Read(Drive, draft.Source, offset, target, false); }
                    catch (Exception error)
                    {
                        for (var current = error; current != null; current = current.InnerException)
                        {
                            // Access ended while the draft waited in queue; retrying cannot recover it.
                            if (current is ApiException { Status: 403 or 404 or 410 })
                                throw new SourceUnavailableException(error);
                            if (LocalReplica.IsTransient(current))
                                throw new HttpRequestException("Original bytes could not be downloaded yet.", error);
                        }
                        throw;
                    }
                }));
        }
    }

    /// <summary>
    /// Resolves a storage-full retry whose source upload got a 409. The source chain's newest draft
    /// becomes a conflicted-copy createFile, and the source's commands are dropped. The destination
    /// chain keeps only its non-contents commands, retargeted to its server file. Handles are
    /// redirected to the copy's draft or to that server file.
    /// </summary>
    private async Task PreserveRetryConflictAsync(string destinationId, NamespaceCommand source)
    {
        var snapshot = await api.GetSnapshotAsync(Drive, default);
        await uploads.AbortDraftAsync(source.Id);
        lock (namespaceGate)
        {
            RequireEditable();
            var pending = changes.Commands(Drive.Id);
            var destination = pending.Single(command =>
                command.Id == destinationId && command.StorageFull);
            var sourceIds = DependentDrafts(source, pending);
            var destinationIds = DependentDrafts(destination, pending);
            var latest = pending.Last(command => command.HasContents && sourceIds.Contains(command.Node.Id));
            var liveSource = entries.Values.SingleOrDefault(entry => sourceIds.Contains(entry.Node.Id))?.Node
                ?? latest.Node;
            var confirmed = snapshot.Items.ToDictionary(node => node.Id);
            // The copy goes into the item's parent only if that parent is a live folder on the
            // server; otherwise it goes to the top level.
            var liveParentId = confirmed.GetValueOrDefault(liveSource.ParentId ?? "")?.Kind == "folder" &&
                       !confirmed[liveSource.ParentId!].Deleted ? liveSource.ParentId : null;
            var copyId = Guid.NewGuid().ToString("N");
            var copy = new NamespaceCommand(copyId, "createFile", null,
                latest.Node with
                {
                    Name = ConflictName(liveSource.Name, copyId), ParentId = liveParentId,
                    ContentVersionId = source.Node.ContentVersionId
                },
                null, true);
            // Keeps commands outside both chains, and destination commands without contents when
            // the destination has a server target, which they are retargeted to.
            var remaining = pending.Where(command => command.Id != source.Id)
                .Where(command => !sourceIds.Contains(command.Node.Id) &&
                                  (command.DisplacedBy == null || !sourceIds.Contains(command.DisplacedBy)))
                .Where(command => !destinationIds.Contains(command.Node.Id) ||
                    (!command.HasContents && destination.TargetNodeId != null))
                .Select(command => destinationIds.Contains(command.Node.Id)
                    ? command with { Node = command.Node with { Id = destination.TargetNodeId! } } : command)
                .ToArray();
            Publish(confirmed, snapshot.Cursor, persist: true, [copy, .. remaining],
                () => changes.ResolveContentConflict(Drive.Id, source, copy, remaining));
            foreach (var id in publishedIds.Keys.ToArray())
            {
                if (sourceIds.Contains(publishedIds[id])) publishedIds[id] = latest.Node.Id;
                else if (destinationIds.Contains(publishedIds[id]) &&
                         destination.TargetNodeId is { } target) publishedIds[id] = target;
            }
            foreach (var command in pending.Where(command =>
                command.HasContents && (sourceIds.Contains(command.Node.Id) || destinationIds.Contains(command.Node.Id))))
            {
                fileUploads.TryRemove(command.Id, out _);
                uploads.CompleteDraft(command.Id);
                // The newest source draft stays, because the conflicted copy uploads it.
                if (command.Node.Id == latest.Node.Id) continue;
                drafts.Retire(command.Node.Id);
                if (drafts.Find(command.Node.Id) == null) metadata.ForgetDraft(command.Node.Id);
                else if (sourceIds.Contains(command.Node.Id)) publishedIds[command.Node.Id] = latest.Node.Id;
                else if (destination.TargetNodeId is { } target) publishedIds[command.Node.Id] = target;
            }
        }
    }

    /// <summary>
    /// Resolves a contents command the server rejected, using a fresh snapshot. A target gone from
    /// the server is marked missing for recovery. A target still at the same content version is
    /// resent with its current name, place and version. Anything else becomes a conflicted copy.
    /// The tail is every journal command after the first.
    /// </summary>
    private async Task PreserveConflictAsync(NamespaceCommand command)
    {
        var snapshot = await api.GetSnapshotAsync(Drive, default);
        await uploads.AbortDraftAsync(command.Id);
        lock (namespaceGate)
        {
            RequireEditable();
            var confirmed = snapshot.Items.ToDictionary(node => node.Id);
            var tail = changes.Commands(Drive.Id).Skip(1).ToArray();
            var dependent = DependentDrafts(command, tail);
            var published = command.TargetNodeId ?? uploads.PublishedNodeId(command.Id);
            if (published != null && !confirmed.ContainsKey(published))
            {
                Publish(confirmed, snapshot.Cursor, persist: true,
                    beforePublish: () => changes.MarkMissingTarget(Drive.Id, command.Id, null));
                return;
            }
            if (command.TargetNodeId is { } targetId && confirmed.TryGetValue(targetId, out var current) &&
                current.Kind == "file" && current.ContentVersionId == command.Node.ContentVersionId)
            {
                // Example: the draft was based on version 5 and the server file is now at 7. The
                // rebased command uses base 7, and dependent tail commands gain 2.
                var delta = current.MetadataVersion - command.Node.MetadataVersion;
                var rebased = command with
                {
                    Id = Guid.NewGuid().ToString("N"),
                    BaseVersion = current.MetadataVersion,
                    Node = command.Node with
                    {
                        Name = current.Name, ParentId = current.ParentId,
                        MetadataVersion = current.MetadataVersion, Deleted = current.Deleted
                    }
                };
                var rebasedTail = tail.Select(item => dependent.Contains(item.Node.Id) ? item with
                {
                    BaseVersion = item.BaseVersion + delta,
                    Node = item.Node with
                    {
                        MetadataVersion = item.Node.MetadataVersion + delta,
                        Deleted = item.Kind == "trash" || current.Deleted
                    }
                } : item).ToArray();
                Publish(confirmed, snapshot.Cursor, persist: true, [rebased, .. rebasedTail],
                    () => changes.ResolveContentConflict(Drive.Id, command, rebased, rebasedTail));
                uploads.CompleteDraft(command.Id);
                return;
            }
            // The copy is named after where the item currently shows, then after its last
            // non-trash pending node, then after the command itself.
            var target = entries.Values.SingleOrDefault(entry => dependent.Contains(entry.Node.Id))?.Node
                ?? tail.LastOrDefault(item => dependent.Contains(item.Node.Id) &&
                    item.Kind != "trash")?.Node
                ?? command.Node;
            var liveParentId = confirmed.GetValueOrDefault(target.ParentId ?? "")?.Kind is "folder"
                && !confirmed[target.ParentId!].Deleted ? target.ParentId : null;
            var copyId = Guid.NewGuid().ToString("N");
            var name = ConflictName(target.Name, copyId);
            var copy = new NamespaceCommand(copyId, "createFile", null,
                command.Node with { Name = name, ParentId = liveParentId }, null, true);
            // Dependent renames and moves are dropped, and dependent contents commands follow the
            // copy's name and parent. Commands displaced by the chain are removed.
            var remaining = tail
                .Where(item => (!dependent.Contains(item.Node.Id) || item.HasContents) &&
                    (item.DisplacedBy == null || !dependent.Contains(item.DisplacedBy)))
                .Select(item => dependent.Contains(item.Node.Id) ? item with
            {
                Node = item.Node with { Name = name, ParentId = liveParentId }
            } : item).ToArray();
            Publish(confirmed, snapshot.Cursor, persist: true, [copy, .. remaining],
                () => changes.ResolveContentConflict(Drive.Id, command, copy, remaining));
            uploads.CompleteDraft(command.Id);
        }
    }

    /// <summary>
    /// Stem limited to 80 and extension to 10 Unicode scalar values, plus 12 characters of the id.
    /// Example: "report.final.pdf" becomes "report.final (conflicted copy 0123456789ab).pdf". A
    /// leading-dot name like ".env" keeps the whole name as its stem.
    /// </summary>
    private static string ConflictName(string name, string identity)
    {
        var dot = name.LastIndexOf('.');
        var stem = dot > 0 ? name[..dot] : name;
        var extension = dot > 0 ? name[dot..] : "";
        stem = string.Concat(stem.EnumerateRunes().Take(80).Select(rune => rune.ToString()));
        extension = string.Concat(extension.EnumerateRunes().Take(10).Select(rune => rune.ToString()));
        return $"{stem} (conflicted copy {identity[..12]}){extension}";
    }
}
