// Stand-in for the Spools cloud service, used for local runs and tests: the in-memory state
// (organizations, Drives, nodes, file versions, content chunks, uploads, sign-in tokens, crash
// envelopes and the update feed) and the seed that fills it. One lock guards all of it.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Spools.Stubs.Server;

public sealed class ServerOrganization(string id, string name, long limitBytes)
{
    public string Id { get; } = id;
    public string Name { get; } = name;
    public long LimitBytes { get; set; } = limitBytes;
}

public sealed class ServerDrive(string id, string organizationId, string name, string mountName, string permission, bool chunked)
{
    public string Id { get; } = id;
    public string OrganizationId { get; } = organizationId;
    public string Name { get; } = name;
    public string MountName { get; } = mountName;
    /// <summary>view, edit or manage.</summary>
    public string Permission { get; set; } = permission;
    /// <summary>What upload-options answers: true for chunked (v2) uploads, false for whole-file ones.</summary>
    public bool Chunked { get; set; } = chunked;
    public long Cursor { get; internal set; }
    internal List<(long Cursor, string NodeId)> Changes { get; } = [];
}

/// <summary>The node as the client reads it (StorageNode).</summary>
public sealed record ServerNode(string Id, string DriveId, string? ParentId, string Kind, string Name, long MetadataVersion,
    string? ContentVersionId, long? SizeBytes, DateTime CreatedAt, DateTime UpdatedAt, bool Deleted);

/// <summary>A stored file version: its content is the list of SHA-256 chunk hashes (ChunkSize each, the last shorter).</summary>
public sealed record ServerVersion(string Id, string NodeId, string DriveId, long Size, string[] Chunks);

public sealed class ServerState
{
    /// <summary>The client's chunk size (ChunkHasher.ChunkSize).</summary>
    public const int ChunkSize = 8 * 1024 * 1024;
    internal readonly object Gate = new();
    internal readonly Dictionary<string, ServerOrganization> Organizations = new();
    internal readonly Dictionary<string, ServerDrive> Drives = new();
    internal readonly Dictionary<string, ServerNode> Nodes = new();
    internal readonly Dictionary<string, ServerVersion> Versions = new();
    internal readonly Dictionary<string, byte[]> Chunks = new();
    internal readonly Dictionary<string, ServerNode> Commands = new();
    internal readonly Dictionary<string, Upload> Uploads = new();
    internal readonly Dictionary<string, string> UploadKeys = new();
    internal readonly HashSet<string> ProxiesRequested = new();
    internal readonly Dictionary<string, (string ClientId, string RedirectUri, string Challenge, DateTime Expires)> Codes = new();
    internal readonly Dictionary<string, (string RefreshToken, DateTime Expires)> AccessTokens = new();
    internal readonly Dictionary<string, (string AccessToken, string ClientId)> RefreshTokens = new();
    readonly List<byte[]> envelopes = [];
    readonly byte[] signingKey = RandomNumberGenerator.GetBytes(32);

    public string OAuthClientId { get; set; } = "spools-desktop";
    public string FeedVersion { get; set; } = "1.1.0";
    public string FeedNotes { get; set; } = "";
    public byte[] Installer { get; set; } = [];
    /// <summary>When set, the feed advertises this SHA-256 instead of the installer's own.</summary>
    public string? AdvertisedSha256 { get; set; }
    public long ChunkBytesReceived, ChunksReceived, PartBytesReceived, RangeBytesServed, UploadsPublished, CommandsApplied;

    public ServerOrganization? Organization(string id) { lock (Gate) return Organizations.GetValueOrDefault(id); }
    public ServerDrive? Drive(string id) { lock (Gate) return Drives.GetValueOrDefault(id); }
    public ServerNode? Node(string id) { lock (Gate) return Nodes.GetValueOrDefault(id); }
    public ServerNode[] NodesOf(string driveId) { lock (Gate) return Nodes.Values.Where(node => node.DriveId == driveId).ToArray(); }
    public byte[][] CrashEnvelopes { get { lock (Gate) return envelopes.ToArray(); } }
    internal void AddEnvelope(byte[] envelope) { lock (Gate) envelopes.Add(envelope); }

    /// <summary>The live node at a path such as "Projects/cut.txt" (names compare ignoring case), or null.</summary>
    public ServerNode? NodeAt(string driveId, string path)
    {
        lock (Gate)
        {
            ServerNode? node = null;
            foreach (var name in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
                if ((node = Child(driveId, node?.Id, name)) is null) return null;
            return node;
        }
    }

    public byte[]? FileBytes(string driveId, string path)
    {
        lock (Gate) return NodeAt(driveId, path) switch { { ContentVersionId: { } version } => ReadVersion(version), { Kind: "file" } => [], _ => null };
    }

    public byte[] ReadVersion(string versionId)
    {
        lock (Gate) { var version = Versions[versionId]; return ReadRange(version, 0, version.Size); }
    }

    public void RemoveDrive(string id) { lock (Gate) Drives.Remove(id); }

    /// <summary>Deletes a node for good, as emptying the Trash would: gone from nodes, snapshots and changes.</summary>
    public void Purge(string nodeId)
    {
        lock (Gate) if (Nodes.Remove(nodeId, out var node)) Drives[node.DriveId].Changes.RemoveAll(change => change.NodeId == nodeId);
    }

    /// <summary>
    /// Changes a node as another client would (for conflicts): metadataVersion + 1, updatedAt now,
    /// and a change at the Drive's next cursor. Example: ChangeNode(id, node => node with { Name = "x" }).
    /// </summary>
    public ServerNode ChangeNode(string nodeId, Func<ServerNode, ServerNode> change)
    {
        lock (Gate)
        {
            var current = Nodes[nodeId];
            return Put(change(current) with { Id = current.Id, DriveId = current.DriveId, MetadataVersion = current.MetadataVersion + 1, UpdatedAt = DateTime.UtcNow });
        }
    }

    /// <summary>Writes a file at a path on the server, creating missing folders: a new node, or a new version of a live one.</summary>
    public ServerNode WriteFile(string driveId, string path, byte[] contents)
    {
        lock (Gate)
        {
            var names = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            var parent = Folder(driveId, names[..^1]);
            var existing = Child(driveId, parent, names[^1]);
            var id = existing?.Id ?? NewId("nod_");
            var version = AddVersion(id, driveId, contents);
            var now = DateTime.UtcNow;
            return Put(existing is null
                ? new ServerNode(id, driveId, parent, "file", names[^1], 1, version.Id, contents.Length, now, now, false)
                : existing with { MetadataVersion = existing.MetadataVersion + 1, ContentVersionId = version.Id, SizeBytes = contents.Length, UpdatedAt = now });
        }
    }

    /// <summary>Sum of the sizes of the current versions of the organization's files, trashed ones included.</summary>
    public long UsedBytes(string organizationId)
    {
        lock (Gate)
            return Nodes.Values.Where(node => node.ContentVersionId is not null && Drives.TryGetValue(node.DriveId, out var drive) && drive.OrganizationId == organizationId)
                .Sum(node => Versions[node.ContentVersionId!].Size);
    }

    /// <summary>Forgets every access token; refresh tokens still work, so the client refreshes on its next 401.</summary>
    public void ExpireAccessTokens() { lock (Gate) AccessTokens.Clear(); }

    /// <summary>Forgets every token, so a refresh is refused too and the client's session ends.</summary>
    public void EndSessions() { lock (Gate) { AccessTokens.Clear(); RefreshTokens.Clear(); } }

    internal ServerNode? Child(string driveId, string? parentId, string name) => Nodes.Values.FirstOrDefault(node =>
        node.DriveId == driveId && node.ParentId == parentId && !node.Deleted && string.Equals(node.Name, name, StringComparison.OrdinalIgnoreCase));

    string? Folder(string driveId, string[] names)
    {
        string? parent = null;
        foreach (var name in names)
        {
            var now = DateTime.UtcNow;
            parent = (Child(driveId, parent, name) ?? Put(new ServerNode(NewId("nod_"), driveId, parent, "folder", name, 1, null, null, now, now, false))).Id;
        }
        return parent;
    }

    /// <summary>Stores the node and records its id at the Drive's next change cursor.</summary>
    internal ServerNode Put(ServerNode node)
    {
        var drive = Drives[node.DriveId];
        Nodes[node.Id] = node;
        drive.Changes.Add((++drive.Cursor, node.Id));
        return node;
    }

    internal ServerVersion AddVersion(string nodeId, string driveId, byte[] contents) =>
        AddVersion(nodeId, driveId, contents.Length, StoreChunks(contents));

    /// <summary>Splits contents into ChunkSize chunks, stores each under its SHA-256 and returns the hashes.</summary>
    internal string[] StoreChunks(byte[] contents)
    {
        var hashes = new List<string>();
        for (var offset = 0; offset < contents.Length; offset += ChunkSize)
        {
            var chunk = contents.AsSpan(offset, Math.Min(ChunkSize, contents.Length - offset));
            var hash = Convert.ToHexStringLower(SHA256.HashData(chunk));
            Chunks.TryAdd(hash, chunk.ToArray());
            hashes.Add(hash);
        }
        return [.. hashes];
    }

    internal ServerVersion AddVersion(string nodeId, string driveId, long size, string[] hashes)
    {
        var version = new ServerVersion(NewId("ver_"), nodeId, driveId, size, hashes);
        Versions[version.Id] = version;
        return version;
    }

    internal byte[] ReadRange(ServerVersion version, long offset, long count)
    {
        var result = new byte[count];
        for (var done = 0L; done < count;)
        {
            var position = offset + done;
            var chunk = Chunks[version.Chunks[position / ChunkSize]];
            var start = (int)(position % ChunkSize);
            var length = (int)Math.Min(chunk.Length - start, count - done);
            chunk.AsSpan(start, length).CopyTo(result.AsSpan((int)done));
            done += length;
        }
        return result;
    }

    internal static long ChunkLength(long size, int ordinal) => Math.Min(ChunkSize, size - (long)ordinal * ChunkSize);
    internal static int ChunkCount(long size) => (int)((size + ChunkSize - 1) / ChunkSize);

    internal static string NewId(string prefix) => prefix + new string(RandomNumberGenerator.GetItems<char>("0123456789abcdefghjkmnpqrstvwxyz", 26));

    /// <summary>A URL on this server for path, valid until expires: ?exp=unix seconds&amp;sig=HMAC-SHA256(path|exp).</summary>
    internal string Sign(string origin, string path, DateTimeOffset expires)
    {
        var exp = expires.ToUnixTimeSeconds();
        return $"{origin}{path}?exp={exp}&sig={Signature(path, exp)}";
    }

    internal bool SignatureValid(string path, string? exp, string? sig) =>
        long.TryParse(exp, out var seconds) && seconds > DateTimeOffset.UtcNow.ToUnixTimeSeconds() && sig is not null &&
        CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(sig), Encoding.ASCII.GetBytes(Signature(path, seconds)));

    string Signature(string path, long exp) => Convert.ToHexStringLower(HMACSHA256.HashData(signingKey, Encoding.UTF8.GetBytes($"{path}|{exp}")));

    /// <summary>Reads the seed (see seed.json): organizations, Drives with their items, the sign-in client id and the feed.</summary>
    public static ServerState Load(string seedPath)
    {
        var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(seedPath),
            new JsonSerializerOptions(JsonSerializerDefaults.Web) { ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })
            ?? throw new InvalidDataException("Empty seed.");
        var state = new ServerState { OAuthClientId = seed.OAuthClientId ?? "spools-desktop" };
        foreach (var organization in seed.Organizations)
            state.Organizations[organization.Id] = new(organization.Id, organization.Name, organization.LimitBytes);
        foreach (var drive in seed.Drives)
        {
            state.Drives[drive.Id] = new(drive.Id, drive.OrganizationId, drive.Name, drive.MountName ?? drive.Name, drive.Permission, drive.Chunked);
            foreach (var item in drive.Items ?? [])
                if (item.Folder) state.Folder(drive.Id, item.Path.Split('/', StringSplitOptions.RemoveEmptyEntries));
                else state.WriteFile(drive.Id, item.Path, item.Text is { } text ? Encoding.UTF8.GetBytes(text) : Generated(item.Path, item.GeneratedBytes));
        }
        if (seed.Feed is { } feed)
        {
            state.FeedVersion = feed.Version;
            state.FeedNotes = feed.ReleaseNotes ?? "";
            state.Installer = Generated("installer", feed.InstallerBytes);
        }
        return state;
    }

    /// <summary>Deterministic bytes: the same name and length give the same content on every run.</summary>
    static byte[] Generated(string name, long length)
    {
        var bytes = new byte[length];
        new Random(BitConverter.ToInt32(SHA256.HashData(Encoding.UTF8.GetBytes(name)))).NextBytes(bytes);
        return bytes;
    }

    sealed record Seed(string? OAuthClientId, SeedOrganization[] Organizations, SeedDrive[] Drives, SeedFeed? Feed);
    sealed record SeedOrganization(string Id, string Name, long LimitBytes);
    sealed record SeedDrive(string Id, string OrganizationId, string Name, string? MountName, string Permission, bool Chunked, SeedItem[]? Items);
    sealed record SeedItem(string Path, bool Folder, string? Text, long GeneratedBytes);
    sealed record SeedFeed(string Version, string? ReleaseNotes, long InstallerBytes);
}

/// <summary>One upload session, whole-file (parts) or chunked (protocol v2).</summary>
sealed class Upload
{
    public required string Id, Key, OrganizationId, DriveId;
    public bool Chunked;
    public string State = "pending";
    public string? TargetNodeId, Name, ParentNodeId, BaseContentVersionId;
    public long? BaseMetadataVersion, Size;
    public bool CheckBaseContent;
    public long PartSize = ServerState.ChunkSize;
    public readonly SortedDictionary<int, (byte[] Data, string Etag)> Parts = new();
    public string[] Announced = [];
    public readonly List<(string Hash, long Length)> ChunkList = [];
    public int Total;
    public object? File;
    public ServerNode? Node;
}
