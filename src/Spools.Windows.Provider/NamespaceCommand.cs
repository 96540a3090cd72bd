/*
 * Immutable record holding one command's kind, base version, node and status flags, with defaults
 * for the optional fields.
 */
namespace Spools.Windows.Provider;

internal sealed record NamespaceCommand(
    string Id,
    string Kind,
    long? BaseVersion,
    StorageNode Node,
    string? TargetNodeId = null,
    bool Ready = true,
    string? DisplacedBy = null,
    bool StorageFull = false,
    bool MissingTarget = false,
    string? RecoveryError = null)
{
    /// <summary>
    /// Only the createFile and replaceFile kinds count; any other Kind yields false.
    /// </summary>
    public bool HasContents => Kind is "createFile" or "replaceFile";
}
