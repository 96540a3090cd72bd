/*
 * Builds a catalog of a drive's folders plus synthetic ".mp4" editing-proxy entries for video
 * files in folders the user has browsed whose original bytes are not held locally. Browse marks a
 * folder as watched and refreshes. Refresh gathers candidate video files from watched folders and
 * asks the desktop API for proxy status in batches. It then publishes folders and ready proxies as
 * a new frozen snapshot in Entries, and updates Status and collision counts. Every mutation
 * happens under one lock; readers of Entries see whichever snapshot was last swapped in.
 */
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Net.Http;

namespace Spools.Windows.Provider;

sealed class ProxyCatalog(
    DriveVolume source,
    DesktopApi api,
    BlockCache cache,
    ClientConfiguration configuration)
{
    /// <summary>
    /// Serializes Browse and Refresh; Monitor is reentrant, so Browse can call Refresh while
    /// holding it.
    /// </summary>
    readonly object gate = new();
    /// <summary>
    /// Folder node ids mapped to when they were last browsed, used to expire interest after an
    /// hour.
    /// </summary>
    readonly Dictionary<string, DateTimeOffset> watched = new();
    /// <summary>
    /// Last known proxy state keyed by file content version id, pruned to versions still present
    /// among candidates.
    /// </summary>
    readonly Dictionary<string, EditingProxy> proxies = new();
    /// <summary>
    /// Earliest time a full re-poll of already known versions is allowed; pollSeconds is the
    /// current backoff interval.
    /// </summary>
    DateTimeOffset nextRefresh;
    int pollSeconds = 5;
    string[] collisions = [];
    /// <summary>
    /// Starts with directories only, so no proxy entries appear until the first Refresh.
    /// </summary>
    FrozenDictionary<string, VolumeEntry> entries =
        source.Entries.Values.Where(entry => entry.IsDirectory).ToFrozenDictionary(
            entry => entry.Path,
            StringComparer.OrdinalIgnoreCase);

    public IReadOnlyDictionary<string, VolumeEntry> Entries => entries;
    public int CollisionCount => collisions.Length;
    public ProxyGenerationStatus Status { get; private set; } = new(0, 0, 0, []);

    public void Browse(string path)
    {
        // Browsing is skipped rather than blocked when a refresh is already running; that refresh
        // does not see this folder.
        if (!Monitor.TryEnter(gate)) return;
        try
        {
            if (!source.TryGetEntry(path, out VolumeEntry entry) || !entry.IsDirectory) return;
            watched[entry.Node.Id] = DateTimeOffset.UtcNow;
            Refresh(false);
        }
        finally
        {
            Monitor.Exit(gate);
        }
    }

    public void Refresh(bool refreshKnown = true)
    {
        lock (gate)
        {
            if (!source.Enabled) throw new UnauthorizedAccessException("Original Drive is disconnected.");
            DateTimeOffset now = DateTimeOffset.UtcNow;
            IReadOnlyDictionary<string, VolumeEntry> sourceEntries = source.Entries;
            // A folder idle for over an hour stays watched while any child's proxy is still queued
            // or processing, so its progress keeps being polled.
            foreach (string id in watched.Where(pair => now - pair.Value > TimeSpan.FromHours(1))
                .Select(pair => pair.Key).ToArray())
            {
                if (!sourceEntries.Values.Any(entry => (entry.Node.ParentId ?? "root") == id &&
                    entry.Node.ContentVersionId is { } version &&
                    proxies.TryGetValue(version, out EditingProxy proxy) &&
                    proxy.Status is "queued" or "processing"))
                    watched.Remove(id);
            }

            VolumeEntry[] folders = sourceEntries.Values.Where(entry => entry.IsDirectory).ToArray();
            List<(string Output, StorageNode Node)> candidates = [];
            List<string> collided = [];
            foreach (VolumeEntry folder in folders.Where(folder => watched.ContainsKey(folder.Node.Id)))
            {
                IReadOnlyList<VolumeEntry> children = source.GetChildren(folder.Path);
                HashSet<string> directories = children.Where(child => child.IsDirectory)
                    .Select(child => child.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
                foreach (var group in children.Where(child => !child.IsDirectory).Select(child =>
                    (Child: child, Output: ProxyName(child.Name))).Where(child => child.Output is not null)
                    .GroupBy(child => child.Output!, StringComparer.OrdinalIgnoreCase))
                {
                    string output = folder.Path.TrimEnd('\\') + "\\" + group.Key;
                    // A name is unusable if two videos map to it, such as "a.mov" and "a.mkv", or
                    // if a subfolder already has it.
                    if (group.Count() > 1 || directories.Contains(group.Key))
                    {
                        collided.Add(output);
                        continue;
                    }
                    StorageNode node = group.Single().Child.Node;
                    // Files whose contents are already local get no proxy.
                    if (!source.HasLocalContents(node)) candidates.Add((output, node));
                }
            }

            string[] versions = candidates.Select(item => item.Node.ContentVersionId).OfType<string>().Distinct().ToArray();
            // Known versions are re-polled only on a full refresh after the backoff expires;
            // otherwise only versions never seen are requested.
            string[] due = refreshKnown && now >= nextRefresh
                ? versions
                : versions.Where(version => !proxies.ContainsKey(version)).ToArray();
            if (due.Length > 0)
            {
                bool changed = false;
                foreach (string[] chunk in due.Chunk(100))
                {
                    long start = System.Diagnostics.Stopwatch.GetTimestamp();
                    EditingProxies response = api.PostAsync<EditingProxies>(
                        "/api/organizations/" + Uri.EscapeDataString(source.Drive.OrganizationId) + "/storage/proxies",
                        new { driveId = source.Drive.Id, fileVersionIds = chunk }).GetAwaiter().GetResult();
                    var returned = new Dictionary<string, EditingProxy>();
                    foreach (EditingProxy proxy in response.Proxies)
                    {
                        // A response naming an unrequested version or repeating one rejects the
                        // whole batch before any state changes.
                        if (!chunk.Contains(proxy.FileVersionId) || !returned.TryAdd(proxy.FileVersionId, proxy))
                            throw new IOException("Invalid proxy catalog response.");
                    }
                    foreach (string version in chunk)
                    {
                        // Versions the server omitted are recorded as "unavailable" so they are
                        // not re-requested on every browse.
                        EditingProxy proxy = returned.GetValueOrDefault(version) ?? new EditingProxy(
                            version, "unavailable", null, null, null, null, null);
                        EditingProxy? previous;
                        // URL and expiry are compared only by presence, so a reissued link alone
                        // does not count as a change.
                        if (!proxies.TryGetValue(version, out previous) ||
                            previous.Status != proxy.Status || previous.ProxyManifestId != proxy.ProxyManifestId ||
                            previous.ByteSize != proxy.ByteSize || previous.FailureCode != proxy.FailureCode ||
                            previous.Url is null != proxy.Url is null || previous.ExpiresAt.HasValue != proxy.ExpiresAt.HasValue)
                            changed = true;
                        proxies[version] = proxy;
                    }
                    ClientLog.Write(configuration, "proxy_catalog_updated", new
                    {
                        driveId = source.Drive.Id,
                        requested = chunk.Length,
                        ready = returned.Values.Count(proxy => proxy.Status == "ready"),
                        failed = returned.Values.Count(proxy => proxy.Status == "failed"),
                        unavailable = chunk.Length - returned.Count,
                        elapsedMs = System.Diagnostics.Stopwatch.GetElapsedTime(start).TotalMilliseconds
                    });
                }
                // Backoff doubles while nothing changes and resets to 5 seconds on any change: 5,
                // 10, 20, 40, 60, 60.
                pollSeconds = changed ? 5 : Math.Min(60, pollSeconds * 2);
                nextRefresh = DateTimeOffset.UtcNow.AddSeconds(pollSeconds);
            }

            var result = folders.ToDictionary(entry => entry.Path, StringComparer.OrdinalIgnoreCase);
            foreach ((string output, StorageNode node) in candidates)
            {
                // Only fully described ready proxies with a non-negative size become entries.
                if (node.ContentVersionId is not { } version || !proxies.TryGetValue(version, out EditingProxy proxy) ||
                    proxy.Status != "ready" || proxy.ProxyManifestId is null || proxy.Url is null ||
                    proxy.ExpiresAt is null || proxy.ByteSize is null or < 0) continue;
                cache.RegisterProxy(source.Drive, proxy);
                // The proxy reuses the source node's metadata but gets a distinct id and points
                // its content version at the proxy manifest.
                result.Add(output, new VolumeEntry(output, node with
                {
                    Id = "proxy:" + node.Id,
                    ContentVersionId = proxy.ProxyManifestId,
                    SizeBytes = proxy.ByteSize,
                    Name = output[(output.LastIndexOf('\\') + 1)..]
                }));
            }

            HashSet<string> active = versions.ToHashSet();
            // Drops proxy state for versions that are no longer candidates.
            foreach (string version in proxies.Keys.Where(version => !active.Contains(version)).ToArray())
                proxies.Remove(version);
            int queued = 0;
            int unavailable = 0;
            List<ProxyFailure> failures = [];
            foreach ((string output, StorageNode node) in candidates)
            {
                // Entries already published are counted in the proxy total, not in these buckets.
                if (result.ContainsKey(output)) continue;
                EditingProxy? proxy = node.ContentVersionId is { } version
                    ? proxies.GetValueOrDefault(version) : null;
                if (proxy?.Status is "queued" or "processing") queued++;
                else if (proxy?.Status == "failed") failures.Add(new(output, proxy.FailureCode));
                else unavailable++;
            }
            // Proxy count is the result size minus the folders it was seeded with.
            Status = new(result.Count - folders.Length, queued, unavailable, [.. failures]);
            string[] nextCollisions = collided.Order(StringComparer.OrdinalIgnoreCase).ToArray();
            // Logs only when the sorted collision set actually differs from the last one.
            if (!collisions.SequenceEqual(nextCollisions))
            {
                collisions = nextCollisions;
                ClientLog.Write(configuration, "proxy_name_collisions", new
                {
                    driveId = source.Drive.Id,
                    count = collisions.Length
                });
            }
            // Swaps the snapshot only when a key or an entry differs, so unchanged refreshes keep
            // the same dictionary.
            if (result.Count != entries.Count || result.Any(pair => !entries.TryGetValue(pair.Key, out VolumeEntry? entry)
                || entry != pair.Value))
                entries = result.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
        }
    }

    static string? ProxyName(string name)
    {
        int dot = name.LastIndexOf('.');
        // Requires a non-empty stem and a known video extension, matched case-insensitively;
        // "clip.MOV" becomes "clip.mp4", while ".mov" and "clip" yield null.
        if (dot <= 0 || name[(dot + 1)..].ToLowerInvariant() is not ("m4v" or "mkv" or "mov" or "mp4" or "mxf"))
            return null;
        return name[..dot] + ".mp4";
    }
}
