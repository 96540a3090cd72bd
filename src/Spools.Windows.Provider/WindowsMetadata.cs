/*
 * Keeps per-node Windows file metadata (attributes, three timestamps and a draft flag) in a
 * dictionary and stores each entry as a JSON file under the client data directory. Load must run
 * first to fill the dictionary from disk. Get, Set, Remap, RecoverOwnership and ForgetDraft each
 * hold the same lock. Get falls back to defaults built from the node when no matching entry
 * exists, and Set merges the requested changes into that result and saves it. Draft entries are
 * either moved to a published id by Remap or deleted by ForgetDraft.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Spools.Windows.Provider;

internal sealed class WindowsMetadata
{
    private ClientConfiguration configuration;
    /// <summary>
    /// Attribute mask checked by Load and Set; any bit outside it makes them throw.
    /// </summary>
    private const FileAttributes Supported = FileAttributes.ReadOnly
        | FileAttributes.Hidden
        | FileAttributes.System
        | FileAttributes.Directory
        | FileAttributes.Archive
        | FileAttributes.Normal
        | FileAttributes.Temporary
        | FileAttributes.NotContentIndexed;
    private readonly object gate;
    private readonly Dictionary<string, Value> values;

    public WindowsMetadata(ClientConfiguration configuration)
    {
        this.configuration = configuration;
        gate = new object();
        values = new Dictionary<string, Value>();
    }

    private string Root => Path.Combine(configuration.DataDirectory, "windows-metadata");
    /// <summary>
    /// The file name is the uppercase hex SHA-256 of the UTF-8 id, so every id maps to a
    /// fixed-length name, and Load can recompute it to check that a file belongs to its NodeId.
    /// </summary>
    private string PathFor(string id) => Path.Combine(Root, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id)))
        + ".json");

    public void Load()
    {
        Directory.CreateDirectory(Root); foreach (var file in Directory.EnumerateFiles(Root, "*.json"))
        {
            var value = JsonSerializer.Deserialize<Value>(File.ReadAllText(file), ClientConfiguration.Json)
                ;
            // Any bad file throws instead of being skipped, so one corrupt or renamed entry stops
            // the whole load.
            if (value is null || string.IsNullOrWhiteSpace(value.NodeId) || string.IsNullOrWhiteSpace(value.DriveId) || file != PathFor(value.NodeId) || (value.Attributes & ~Supported) != 0)
            {
                throw new InvalidDataException(
                    "Invalid local Windows file metadata: " + file
                );
            }
            values.Add(value.NodeId, value);
        }
    }

    public Value Get(StorageNode node)
    {
        Monitor.Enter(gate); try
        {
            // A stored entry is used only while its drive and content version still match the
            // node. Otherwise a default is returned without being saved: Directory for folders,
            // Archive for anything else, UTC timestamps from the node with Accessed equal to
            // UpdatedAt, and Draft false.
            return values.TryGetValue(node.Id, out var stored)
            && stored.DriveId == node.DriveId && stored.ContentVersionId == node.ContentVersionId
                ? stored : new Value(node.Id, node.DriveId, node.ContentVersionId, node.Kind == "folder"
                    ? FileAttributes.Directory : FileAttributes.Archive, node.CreatedAt.ToUniversalTime(),
                    node.UpdatedAt.ToUniversalTime(), node.UpdatedAt.ToUniversalTime(), false);
        } finally
        {
            Monitor.Exit(gate);
        }
    }

    public void Set(
        StorageNode node, bool draft, FileAttributes? attributes, DateTime? created,
        DateTime? accessed, DateTime? modified
    )
    {
        Monitor.Enter(gate);
        try
        {
            if (attributes is { } requested && (requested & ~Supported) != 0)
                throw new NotSupportedException("Unsupported Windows file attributes.");
            // Get re-enters the lock, which Monitor allows. A non-zero request replaces the
            // attributes with Normal and Directory removed, while null or 0 keeps the current
            // ones. For example, ReadOnly|Normal becomes ReadOnly.
            var current = Get(node); var next = attributes is { } given && given != 0
            ? given & ~(FileAttributes.Normal | FileAttributes.Directory) : current.Attributes;
            // Directory always follows the node kind, and an empty result such as a lone Normal
            // request falls back to Normal.
            next = node.Kind == "folder" ? next | FileAttributes.Directory
            : next & ~FileAttributes.Directory; if (next == 0) next = FileAttributes.Normal;
            Save(current with
            {
                Draft = draft, Attributes = next, Created = created?.ToUniversalTime() ?? current.Created,
                Accessed = accessed?.ToUniversalTime() ?? current.Accessed, Modified = modified?.ToUniversalTime() ?? current.Modified
            });
        } finally
        {
            Monitor.Exit(gate);
        }
    }

    public void Remap(StorageNode local, StorageNode published)
    {
        Monitor.Enter(gate);
        try
        {
            // The entry is saved under the published id with Draft cleared, so draft cleanup no
            // longer removes it.
            if (!values.TryGetValue(local.Id, out var value))
                return; Save(value with { NodeId = published.Id, ContentVersionId = published.ContentVersionId, Draft = false });
        } finally
        {
            Monitor.Exit(gate);
        }
    }

    public void RecoverOwnership(IReadOnlySet<string> pending)
    {
        Monitor.Enter(gate);
        try
        {
            // ToArray takes a snapshot because ForgetDraft removes entries while the loop runs.
            foreach (var node in values.Values.Where(value => value.Draft && !pending.Contains(value.NodeId)).ToArray())
                ForgetDraft(node.NodeId);
        } finally
        {
            Monitor.Exit(gate);
        }
    }

    public void ForgetDraft(string id)
    {
        Monitor.Enter(gate); try
        {
            // Unknown ids and non-draft entries are left alone.
            if (!values.TryGetValue(id, out var value) || !value.Draft) return;
            // If the delete fails, the entry stays in memory and the failure is only logged, and a
            // failure to log is ignored.
            try { File.Delete(PathFor(id)); values.Remove(id); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                try { ClientLog.Write(configuration, "file_metadata_cleanup_failed", new { nodeId = id, errorType = ex.GetType().Name }); }
                catch (Exception) { }
            }
        }
        finally
        {
            Monitor.Exit(gate);
        }
    }

    private void Save(Value value)
    {
        var path = PathFor(value.NodeId);
        using (var stream = new FileStream(
            path + ".tmp", FileMode.Create,
            FileAccess.Write, FileShare.None
        ))
        {
            JsonSerializer.Serialize(stream, value, ClientConfiguration.Json);
            stream.Flush(true);
        }
        // The temp file is written and flushed first, then moved over the target, so the file
        // holds either the old or the complete new JSON. The dictionary changes only after the
        // move succeeds.
        File.Move(path + ".tmp", path, true); values[value.NodeId] = value;
    }

    internal sealed record Value(
        string NodeId, string DriveId, string ContentVersionId,
        FileAttributes Attributes, DateTime Created, DateTime Accessed,
        DateTime Modified, bool Draft
    );
};

internal delegate int DraftSourceReader(long offset, Span<byte> destination);
