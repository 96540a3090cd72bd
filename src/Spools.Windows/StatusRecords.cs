/*
 * Immutable records, compared by value, that carry status snapshots: pending changes per drive,
 * progress of each upload, and storage use per organization.
 */
using System.Text.Json;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Spools.Windows;

/// <summary>
/// Parameters after RetryAt have defaults, so callers may omit the recovery fields and counters.
/// </summary>
public sealed record NamespaceChangeStatus(
    string DriveId,
    string DriveName,
    int Count,
    bool Paused,
    string? Error,
    DateTimeOffset? RetryAt,
    bool Recovering = false,
    string? RecoveryPath = null,
    string? RecoveryError = null,
    int UnsentFiles = 0,
    bool RecoveryRequired = false,
    int ReadyChanges = 0);

/// <summary>
/// Progress is kept as raw byte and item counts, and the trailing flags default to false or null.
/// </summary>
public sealed record UploadStatus(
    string Id,
    string DriveName,
    string Name,
    string State,
    string CurrentFile,
    long UploadedBytes,
    long TotalBytes,
    int CompletedItems,
    int TotalItems,
    string? Error,
    bool Cancelling,
    string? DestinationPath,
    bool Mounted = false,
    DateTimeOffset? RetryAt = null,
    bool WaitingForConnection = false);

public sealed record OrganizationStorage(
    string OrganizationId,
    long UsedBytes,
    long LimitBytes);
