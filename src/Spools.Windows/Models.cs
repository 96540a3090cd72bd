/*
 * Immutable records carrying drive data: storage nodes with metadata and content versions, a
 * snapshot pairing nodes with a cursor, upload targets, per-drive status, and proxy failures keyed
 * by path and code.
 */
namespace Spools.Windows;

public sealed record StorageNode(
    string Id,
    string DriveId,
    string? ParentId,
    string Kind,
    string Name,
    long MetadataVersion,
    string? ContentVersionId,
    long? SizeBytes,
    DateTime CreatedAt,
    DateTime UpdatedAt,
    bool Deleted);

public sealed record DriveSnapshot(StorageNode[] Items, long Cursor);

public sealed record UploadDestination(string Id, string? ParentId, string Name);

/// <summary>
/// Only Drive, MountPoint and Reconnecting are required; omitted fields default to not offline,
/// state "disconnected", no error, no proxy mount and zero counts.
/// </summary>
public sealed record DriveStatus(
    Drive Drive,
    string MountPoint,
    bool Reconnecting,
    bool Offline = false,
    string? ProxyMountPoint = null,
    int ProxyCollisions = 0,
    bool ProxyReconnecting = false,
    ProxyGenerationStatus? Proxies = null,
    string State = "disconnected",
    string? Error = null,
    long Settled = 0,
    bool ProxyBusy = false);

public sealed record ProxyFailure(string Path, string Code);
