/*
 * Keeps one on-disk draft per node id and tracks, under a single lock, how many writers and
 * handles each draft has and which ids are retired. A draft is disposed and its file deleted only
 * once it is retired and has no writers or handles left; Release, Retire and CloseWriter each
 * attempt this. Load runs first and rebuilds the map from disk. Writers may open only unsealed
 * drafts, and drafts are sealed when their last writer closes or by Resume.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Spools.Windows.Provider;

internal sealed class ContentDraftStore(ClientConfiguration configuration) : IDisposable
{
    private ClientConfiguration configuration = configuration;
    private readonly object gate = new();
    private readonly Dictionary<string, ContentDraft> drafts = new();
    private readonly Dictionary<string, int> writers = new(), handles = new();
    private readonly HashSet<string> retired = [];

    private string Root => Path.Combine(configuration.DataDirectory, "drafts");
    /// <summary>
    /// The file name is the uppercase hex SHA-256 of the id's UTF-8 bytes, so every id maps to a
    /// fixed 64-character name with no path separators.
    /// </summary>
    public string PathFor(string id) => Path.Combine(Root, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id))) + ".draft");

    public void Load()
    {
        Directory.CreateDirectory(Root);
        try
        {
            foreach (var path in Directory.EnumerateFiles(Root, "*.draft"))
            {
                var draft = ContentDraft.Open(path);
                // A file whose name does not hash from the id stored inside it aborts the whole
                // load.
                if (path != PathFor(draft.Source.Id))
                {
                    draft.Dispose();
                    throw new InvalidDataException("Unexpected draft identity.");
                }
                drafts.Add(draft.Source.Id, draft);
            }
        }
        catch
        {
            // On any failure, the drafts opened so far are disposed and the map is emptied so
            // nothing stays half-loaded, then the exception is rethrown.
            Dispose();
            drafts.Clear();
            throw;
        }
    }

    public ContentDraft? Find(string id) { lock (gate) return drafts.GetValueOrDefault(id); }
    public bool HasWriters(IEnumerable<string> ids) { lock (gate) return ids.Any(id => writers.GetValueOrDefault(id) > 0); }
    public ContentDraft AcquireRecovery(string id)
    {
        lock (gate)
        {
            // An unknown id throws KeyNotFoundException. Each successful acquire needs a matching
            // Release.
            if (writers.GetValueOrDefault(id) > 0) throw new IOException("Close active writers before saving unsent changes.");
            var draft = drafts[id]; handles[id] = handles.GetValueOrDefault(id) + 1; return draft;
        }
    }
    public bool Acquire(StorageNode node)
    {
        lock (gate)
        {
            if (!drafts.ContainsKey(node.Id)) return false;
            handles[node.Id] = handles.GetValueOrDefault(node.Id) + 1;
            return true;
        }
    }
    public void Release(string id)
    {
        lock (gate)
        {
            // With two handles, the first Release drops the count to 1 and the second removes the
            // entry and tries collection. Releasing an id with no handles throws.
            if (handles[id] > 1) { handles[id]--; return; }
            handles.Remove(id);
            Collect(id);
        }
    }
    public void Retire(string id) { lock (gate) { retired.Add(id); Collect(id); } }
    public void RecoverOwnership(IReadOnlySet<string> pending)
    {
        // The keys are copied first because Retire can remove drafts during the loop.
        lock (gate) foreach (var id in drafts.Keys.Where(id => !pending.Contains(id)).ToArray()) Retire(id);
    }
    private void Collect(string id)
    {
        if (!retired.Contains(id) || handles.ContainsKey(id) || writers.ContainsKey(id)) return;
        if (drafts.Remove(id, out var draft)) draft.Dispose();
        // The retired mark is cleared only after the delete succeeds. On an IO or access failure
        // it stays, so a later Collect retries, and the failure is logged with any logging error
        // swallowed.
        try { File.Delete(PathFor(id)); retired.Remove(id); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { try { ClientLog.Write(configuration, "file_draft_cleanup_failed", new { nodeId = id, errorType = exception.GetType().Name }); } catch (Exception) { } }
    }

    public void Create(StorageNode node)
    {
        // Add throws if the id already has a draft.
        lock (gate) drafts.Add(node.Id, ContentDraft.Create(PathFor(node.Id), node));
        try { ClientLog.Write(configuration, "file_draft_created", new { driveId = node.DriveId, nodeId = node.Id }); } catch (Exception) { }
    }

    public void OpenWriter(string id)
    {
        lock (gate)
        {
            if (!drafts.TryGetValue(id, out var draft) || draft.Sealed)
                throw new IOException("File is no longer open for writing.");
            writers[id] = writers.GetValueOrDefault(id) + 1;
        }
    }

    public void Fork(string sourceId, string id)
    {
        // The source is read under the lock, but the fork is copied outside it and registered
        // afterwards.
        ContentDraft draft; lock (gate) draft = drafts[sourceId];
        var fork = draft.Fork(PathFor(id), id);
        lock (gate) drafts.Add(id, fork);
        try { ClientLog.Write(configuration, "file_draft_forked", new { sourceId, nodeId = id }); } catch (Exception) { }
    }

    public void CloseWriter(string id)
    {
        lock (gate)
        {
            if (writers[id] > 1) { writers[id]--; return; }
            writers.Remove(id);
            // The last writer closing seals the draft, after which OpenWriter refuses it. A draft
            // retired with no handles left is collected now.
            drafts[id].Seal();
            try { ClientLog.Write(configuration, "file_draft_sealed", new { nodeId = id, bytes = drafts[id].Length }); } catch (Exception) { }
            Collect(id);
        }
    }

    public void Resume(IEnumerable<string> ids)
    {
        lock (gate)
        {
            // Every id is resolved and checked before anything is sealed, so an unknown id or an
            // active writer leaves all drafts unsealed.
            var selected = ids.Select(id => drafts[id]).ToArray();
            if (selected.Any(draft => writers.GetValueOrDefault(draft.Source.Id) > 0))
                throw new IOException("Close files that are still being written before resuming their uploads.");
            foreach (var draft in selected) draft.Seal();
        }
    }

    /// <summary>
    /// Drafts are disposed, but the map is not cleared and no files are deleted.
    /// </summary>
    public void Dispose() { lock (gate) foreach (var draft in drafts.Values) draft.Dispose(); }
}

internal sealed class DiscardedUploadException(Exception inner)
    : IOException("The server discarded the upload. Retrying with the retained local bytes.", inner);
