/*
 * Immutable record of a recovered file's id, drive name, name and path, plus an Incomplete flag.
 */
namespace Spools.Windows;

public sealed record RecoveredFile(string Id, string DriveName, string Name, string Path, bool Incomplete);
