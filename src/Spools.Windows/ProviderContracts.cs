/*
 * Defines the records sent over the provider pipe: a ProviderCommand request names an action with
 * optional ids, and a ProviderReply carries a ProviderStatus snapshot, an error or other results.
 * ProviderJson is their source-generated serializer, with camelCase names and case-insensitive
 * reading from the Web defaults.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;

namespace Spools.Windows;

/// <summary>
/// The wire names "workspaces" and "workspaceId" map to Drives and DriveId. RecoveredFiles and
/// Storage default to null, so a payload without them still deserializes.
/// </summary>
public sealed record ProviderStatus([property: JsonPropertyName("signedIn")] bool SignedIn,
    [property: JsonPropertyName("signingIn")] bool SigningIn, [property: JsonPropertyName("error")] string Error,
    [property: JsonPropertyName("workspaces")] DriveStatus[] Drives,
    [property: JsonPropertyName("cacheBytes")] long CacheBytes,
    [property: JsonPropertyName("cacheLimitBytes")] long CacheLimitBytes,
    [property: JsonPropertyName("downloadedBytes")] long DownloadedBytes,
    [property: JsonPropertyName("activity")] Activity[] Activity,
    [property: JsonPropertyName("processId")] int ProcessId,
    [property: JsonPropertyName("uploads")] UploadStatus[] Uploads,
    [property: JsonPropertyName("changes")] NamespaceChangeStatus[] Changes,
    [property: JsonPropertyName("recoveredFiles")] RecoveredFile[] RecoveredFiles = null,
    [property: JsonPropertyName("storage")] OrganizationStorage[] Storage = null);

/// <summary>
/// Only Action is required. Each other field is null unless the action needs it.
/// </summary>
public sealed record ProviderCommand([property: JsonPropertyName("action")] string Action,
    [property: JsonPropertyName("workspaceId")] string DriveId = null,
    [property: JsonPropertyName("cacheBytes")] long? CacheBytes = null,
    [property: JsonPropertyName("sourcePath")] string SourcePath = null,
    [property: JsonPropertyName("uploadId")] string UploadId = null,
    [property: JsonPropertyName("parentId")] string ParentId = null,
    [property: JsonPropertyName("nodeId")] string NodeId = null);

public sealed record ProviderReply(ProviderStatus Status, string AuthorizationUrl = null, string Error = null,
    UploadDestination[] UploadDestinations = null, bool UpdateBlocked = false, long? Request = null)
{
    /// <summary>
    /// Status is null here, so a caller must check Error and Status rather than expect a snapshot.
    /// </summary>
    public static ProviderReply Ok() => new(Status: null);

    /// <summary>
    /// Failure is shown by a non-null Error, not by an exception.
    /// </summary>
    public static ProviderReply Fail(string error) => new(Status: null, Error: error);
}

/// <summary>
/// The pipe's wire format, used by both ends. The request type is ProviderCommand.
/// </summary>
[JsonSourceGenerationOptions(JsonSerializerDefaults.Web)]
[JsonSerializable(typeof(ProviderCommand), TypeInfoPropertyName = "ProviderRequest")]
[JsonSerializable(typeof(ProviderReply))]
public sealed partial class ProviderJson : JsonSerializerContext;
