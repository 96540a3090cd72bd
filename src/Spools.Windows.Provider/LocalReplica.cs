/*
 * Keeps a local copy of the drive list, each drive's snapshot with its activity feed, and
 * per-organization storage usage, both in memory and as JSON files in the "replica" folder under
 * the data directory. LoadDrives checks the saved drive list, loads the usage files for the
 * organizations it names, then calls LoadSnapshot for each drive to fill the caches. SaveSnapshot
 * compares the new snapshot with the cached or saved one to write activity messages. Writes go
 * through Save, and Remember keeps the snapshots and history dictionaries in step.
 */
using System.Collections.Concurrent;
using System.Numerics;
using System.Text.Json;

namespace Spools.Windows.Provider;

internal sealed record StorageUsage(
    [property: System.Text.Json.Serialization.JsonRequired] long LimitBytes,
    [property: System.Text.Json.Serialization.JsonRequired] long UsedBytes);

internal sealed class LocalReplica(ClientConfiguration configuration)
{
    private ClientConfiguration configuration = configuration;
    private readonly ConcurrentDictionary<string, SavedSnapshot> snapshots = new();
    private readonly ConcurrentDictionary<string, Activity[]> history = new();
    private readonly ConcurrentDictionary<string, StorageUsage> usage = new();

    /// <summary>
    /// Merges every drive's history, orders it newest first and keeps at most 100 entries overall.
    /// </summary>
    public Activity[] Activity =>
        history.Values.SelectMany(static items => items).OrderByDescending(static item => item.Time).Take(100).ToArray();

    private void Remember(SavedSnapshot saved)
    {
        // ToDictionary throws if two deleted nodes share an id.
        var trashed = saved.Snapshot.Items.Where(static node => node.Deleted).ToDictionary(static node => node.Id);
        // Each Restorable is swapped for the node with the same id that is deleted in this
        // snapshot. It becomes null if that node has since been restored or removed.
        history[saved.DriveId] = (saved.Activity ?? []).Select(item => item with
        {
            Restorable = item.Restorable == null ? null : trashed.GetValueOrDefault(item.Restorable.Id)
        }).ToArray();
        snapshots[saved.DriveId] = saved;
    }

    private string Root => Path.Combine(configuration.DataDirectory, "replica");

    /// <summary>
    /// The hex SHA-256 of the drive id gives a fixed 64-character name that is safe as a file name,
    /// whatever characters the id holds.
    /// </summary>
    private string SnapshotName(string driveId) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(driveId))) + ".json";

    public Drive[] LoadDrives()
    {
        var file = Path.Combine(Root, "drives.json");
        if (!File.Exists(file)) return [];
        var drives = JsonSerializer.Deserialize<Drive[]>(File.ReadAllText(file), ClientConfiguration.Json) ??
            throw new InvalidDataException("Invalid saved Drive list.");
        // Any null drive, blank field, permission other than view, edit or manage, or duplicate id
        // rejects the whole file.
        if (drives.Any(static drive => drive == null || string.IsNullOrWhiteSpace(drive.Id) || string.IsNullOrWhiteSpace(drive.OrganizationId) ||
            string.IsNullOrWhiteSpace(drive.Name) || drive.Permission is not ("view" or "edit" or "manage")) ||
            drives.Select(static drive => drive.Id).Distinct().Count() != drives.Length)
            throw new InvalidDataException("Invalid saved Drive list.");
        // Usage is read only for organizations that appear in the drive list, and a missing usage
        // file is skipped.
        foreach (var organization in drives.Select(static drive => drive.OrganizationId).Distinct())
        {
            var path = Path.Combine(Root, UsageName(organization));
            if (!File.Exists(path)) continue;
            var value = JsonSerializer.Deserialize<StorageUsage>(File.ReadAllText(path), ClientConfiguration.Json);
            if (value == null || value.LimitBytes < 0 || value.UsedBytes < 0)
                throw new InvalidDataException("Invalid saved storage usage.");
            usage[organization] = value;
        }
        // This fills the snapshot and history caches and throws if any drive's file is invalid.
        foreach (var drive in drives) LoadSnapshot(drive);
        return drives;
    }

    private static string UsageName(string organization) =>
        "usage-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(organization))) + ".json";

    public StorageUsage? GetUsage(string organization) => usage.GetValueOrDefault(organization);

    public void SaveUsage(string organization, StorageUsage value)
    {
        if (value.LimitBytes < 0 || value.UsedBytes < 0) throw new InvalidDataException("Invalid organization storage usage.");
        // Record equality compares both byte counts, so an unchanged value causes no disk write.
        if (GetUsage(organization) == value) return;
        Save(UsageName(organization), value);
        usage[organization] = value;
    }

    public void SaveDrives(Drive[] drives)
    {
        Save("drives.json", drives);
    }

    public DriveSnapshot? LoadSnapshot(Drive drive)
    {
        // A cached snapshot is used only if its organization still matches. Otherwise the file is
        // read again, and it fails the check below if the organization differs.
        if (snapshots.TryGetValue(drive.Id, out var current) && current.OrganizationId == drive.OrganizationId)
            return current.Snapshot;
        var file = Path.Combine(Root, SnapshotName(drive.Id));
        if (!File.Exists(file)) return null;
        var saved = JsonSerializer.Deserialize<SavedSnapshot>(File.ReadAllText(file), ClientConfiguration.Json);
        if (saved == null || saved.DriveId != drive.Id || saved.OrganizationId != drive.OrganizationId ||
            saved.Snapshot == null || saved.Snapshot.Items == null || saved.Snapshot.Cursor < 0)
            throw new InvalidDataException("Invalid saved Drive snapshot.");
        if (saved.Activity is { } savedActivity && (savedActivity.Length > 100 || savedActivity.Any(static item =>
            item == null || string.IsNullOrWhiteSpace(item.Message) || item.Time == default)))
            throw new InvalidDataException("Invalid saved Drive activity.");
        Remember(saved);
        return saved.Snapshot;
    }

    public void SaveSnapshot(Drive drive, DriveSnapshot snapshot)
    {
        // With no earlier snapshot there is nothing to compare, so the existing activity (usually
        // empty) is saved unchanged.
        var previous = LoadSnapshot(drive);
        var activity = snapshots.GetValueOrDefault(drive.Id)?.Activity ?? [];
        if (previous is not null)
        {
            // Both dictionaries throw on duplicate node ids.
            var before = previous.Items.ToDictionary(static node => node.Id);
            var after = snapshot.Items.ToDictionary(static node => node.Id);
            var changes = new List<(string Message, string Kind, StorageNode? Restorable)>();
            foreach (var node in snapshot.Items)
            {
                var name = drive.Name + ": " + node.Name;
                if (!before.TryGetValue(node.Id, out var was))
                {
                    // New files count as transfers, while other new nodes count as changes. A node
                    // that is already deleted when first seen is not reported.
                    if (!node.Deleted) changes.Add(("Added " + name + ".", node.Kind == "file" ? "transfers" : "changes", null));
                    continue;
                }
                // Only a move to Trash keeps the node as Restorable, so it can be matched again in
                // Remember.
                if (node.Deleted != was.Deleted) changes.Add((node.Deleted ? "Moved to Trash: " + name + "." : "Restored " + name + ".", "changes", node.Deleted ? node : null));
                if (node.Name != was.Name) changes.Add(($"Renamed {drive.Name}: {was.Name} to {node.Name}.", "changes", null));
                if (node.ParentId != was.ParentId) changes.Add(("Moved " + name + ".", "changes", null));
                if (node.ContentVersionId != was.ContentVersionId) changes.Add(("Updated " + name + ".", "transfers", null));
            }
            // Nodes missing from the new snapshot are reported as permanently deleted.
            foreach (var node in previous.Items.Where(node => !after.ContainsKey(node.Id))) changes.Add(($"Permanently deleted {drive.Name}: {node.Name}.", "changes", null));
            var now = DateTimeOffset.UtcNow;
            // With 51 changes, a single summary entry is added instead of 51 entries. New entries
            // go in front of the old feed, which is then cut to 100.
            activity = (changes.Count > 50 ? [new(now, $"{drive.Name}: {changes.Count} file and folder changes synced.", "changes", null)] :
                changes.Select(item => new Activity(now, item.Message, item.Kind, item.Restorable)).ToArray()).Concat(activity).Take(100).ToArray();
        }
        var next = new SavedSnapshot(drive.Id, drive.OrganizationId, snapshot, activity);
        Save(SnapshotName(drive.Id), next);
        Remember(next);
    }

    public void RecordActivity(Drive drive, string message)
    {
        // Does nothing unless the drive's snapshot is already in memory. It does not read from
        // disk.
        if (!snapshots.TryGetValue(drive.Id, out var saved)) return;
        // The new message comes first, followed by up to 99 older entries, so the feed stays at
        // 100 or fewer.
        var next = saved with
        {
            Activity = new List<Activity>([new(DateTimeOffset.UtcNow, message, "changes", null)])
                .Concat((saved.Activity ?? []).Take(99)).ToArray()
        };
        // The memory copy is updated before the write. If saving fails with an I/O or access
        // error, the new entry stays visible, and the failure is only logged.
        Remember(next);
        try { Save(SnapshotName(drive.Id), next); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        { try { ClientLog.Write(configuration, "activity_save_failed", new {driveId = drive.Id, errorType = error.GetType().Name}); } catch (Exception ignored) when (ignored is IOException or UnauthorizedAccessException) { } }
    }

    public void ForgetDrive(string id)
    {
        // Usage for the drive's organization is left in place.
        File.Delete(Path.Combine(Root, SnapshotName(id)));
        snapshots.TryRemove(id, out _);
        history.TryRemove(id, out _);
    }

    public void Clear()
    {
        // Usage is always cleared, but the snapshot and history caches are cleared only if the
        // folder exists and every file is deleted.
        usage.Clear();
        if (!Directory.Exists(Root)) return;
        foreach (var file in Directory.EnumerateFiles(Root)) File.Delete(file);
        snapshots.Clear();
        history.Clear();
    }

    private void Save(string name, object value)
    {
        Directory.CreateDirectory(Root);
        var path = Path.Combine(Root, name);
        // The data goes to a .tmp file first, and Flush(true) pushes it to disk. Moving it over
        // the target then replaces the old file in one step.
        using (var stream = new FileStream(path + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(stream, value, ClientConfiguration.Json);
            stream.Flush(true);
        }
        File.Move(path + ".tmp", path, true);
    }

    public static string NewNodeId()
    {
        // A version 7 GUID is time-ordered, and its big-endian bytes are read as one unsigned
        // 128-bit number.
        byte[] bytes = Guid.CreateVersion7().ToByteArray(bigEndian: true);
        const string alphabet = "0123456789abcdefghjkmnpqrstvwxyz";
        var number = new BigInteger(bytes, isUnsigned: true, isBigEndian: true);
        var chars = new char[26];
        // 26 characters of 5 bits each cover 130 bits. The lowest bits fill the last character, so
        // the first character holds only the top 3 bits, which is a value from 0 to 7.
        for (var index = 25; index >= 0; index--)
        {
            chars[index] = alphabet[(int)(number & 31)];
            number >>= 5;
        }
        return "nod_" + new string(chars);
    }

    /// <summary>
    /// Network errors, cancellations, discarded uploads, and API statuses 408, 429 or 500 and above
    /// count as worth retrying.
    /// </summary>
    public static bool IsTransient(Exception error) =>
        error is HttpRequestException or TaskCanceledException or DiscardedUploadException ||
        error is ApiException { Status: 408 or 429 or >= 500 };

    /// <summary>
    /// A null Activity is treated as an empty feed wherever it is read.
    /// </summary>
    private sealed record SavedSnapshot(string DriveId, string OrganizationId, DriveSnapshot Snapshot, Activity[]? Activity = null);
}
