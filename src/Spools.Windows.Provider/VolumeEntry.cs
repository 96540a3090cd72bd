/*
 * Pairs a path with its storage node, deriving name and size.
 */
namespace Spools.Windows.Provider;

internal sealed record VolumeEntry(string Path, StorageNode Node)
{
    /// <summary>
    /// With no backslash, the whole path is the name.
    /// </summary>
    public string Name => Path[(Path.LastIndexOf('\\') + 1)..];
    public bool IsDirectory => Node.Kind == "folder";
    public long Length => Node.SizeBytes ?? 0;
}
