/*
 * Saves a drive's unsent file contents into a recovery folder, or reuses an earlier folder that
 * already holds the same changes. Save first checks existing completed folders, newest name first,
 * with Verify. Verify compares the stored changes.json with the current drive id and command list,
 * then checks each content command's original.draft against its live draft. If no folder matches,
 * Save exports every draft into a ".partial" folder, writes the manifest and a read-me, and then
 * renames the folder. ReadFile later loads one exported file from its recovery.json, and each
 * draft access is paired with AcquireRecovery and Release.
 */
using System.Text;
using System.Text.Json;

namespace Spools.Windows.Provider;

internal static class UnsentChanges
{
    public static RecoveredFile ReadFile(string directory, string driveName, NamespaceCommand command)
    {
        var folder = Path.Combine(directory, command.Id);
        var metadata = JsonSerializer.Deserialize<FileManifest>(
                File.ReadAllText(Path.Combine(folder, "recovery.json")),
                ClientConfiguration.Json)
            ?? throw new InvalidDataException("Recovery file metadata is missing.");
        // The name must be non-blank, contain no directory part (GetFileName would shorten it) and
        // have no invalid characters, so the combined path stays inside the command's folder.
        if (string.IsNullOrWhiteSpace(metadata.FileName)
            || Path.GetFileName(metadata.FileName) != metadata.FileName
            || metadata.FileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            throw new InvalidDataException("Recovery file name is invalid.");
        }

        return new RecoveredFile(
            command.Id,
            driveName,
            metadata.OriginalName,
            Path.Combine(folder, metadata.FileName),
            metadata.Incomplete);
    }

    public static bool Verify(
        string directory,
        string driveId,
        NamespaceCommand[] commands,
        ContentDraftStore drafts)
    {
        var manifest = JsonSerializer.Deserialize<Manifest>(
            File.ReadAllText(Path.Combine(directory, "changes.json")),
            ClientConfiguration.Json);
        // The stored commands must equal the current array element by element and in the same
        // order; any difference means the folder records other changes.
        if (manifest?.DriveId != driveId
            || manifest.Commands == null
            || !manifest.Commands.AsSpan().SequenceEqual(commands))
        {
            return false;
        }

        foreach (var command in commands.Where(command => command.HasContents))
        {
            // Release runs in finally, so the draft is released both when the comparison returns
            // false early and when it throws.
            var draft = drafts.AcquireRecovery(command.Node.Id);
            try
            {
                if (!draft.MatchesRecovery(Path.Combine(directory, command.Id, "original.draft")))
                {
                    return false;
                }
            }
            finally { drafts.Release(command.Node.Id); }
        }

        return true;
    }

    public static string Save(
        ClientConfiguration configuration,
        string driveId,
        NamespaceCommand[] commands,
        ContentDraftStore drafts)
    {
        var filesToRecover = commands.Where(command => command.HasContents).ToArray();
        // With nothing to export, no folder is created and the caller gets an IOException.
        if (filesToRecover.Length == 0) throw new IOException("This Drive has no unsent file contents.");

        var root = Path.Combine(configuration.DataDirectory, "Unsent Changes");
        Directory.CreateDirectory(root);
        // Folder names begin with a UTC timestamp, so descending name order tries the newest save
        // first and returns the first match.
        foreach (var candidate in Directory.EnumerateDirectories(root).OrderDescending())
        {
            // These are interrupted exports and are never reused.
            if (candidate.EndsWith(".partial", StringComparison.Ordinal)) continue;
            try
            {
                if (Verify(candidate, driveId, commands, drafts))
                {
                    ClientLog.Write(
                        configuration,
                        "unsent_changes_verified",
                        new { driveId, files = filesToRecover.Length });
                    return candidate;
                }
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException or JsonException)
            {
                ClientLog.Write(
                    configuration,
                    "unsent_copy_unavailable",
                    new { driveId, errorType = exception.GetType().Name });
            }
        }

        // The GUID suffix keeps names unique when two saves fall in the same second.
        var destination = Path.Combine(
            root,
            DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N"));
        var work = destination + ".partial";
        Directory.CreateDirectory(work);
        var incomplete = 0;
        try
        {
            foreach (var command in filesToRecover)
            {
                var draft = drafts.AcquireRecovery(command.Node.Id);
                try
                {
                    // The last command for the node supplies the name. For example, if a write is
                    // followed by a rename to "b.txt", the file is exported as "b.txt".
                    var originalName = commands.Last(item => item.Node.Id == command.Node.Id).Node.Name;
                    if (draft.ExportRecovery(
                        Path.Combine(work, command.Id),
                        originalName))
                    {
                        // A true result from ExportRecovery marks the file as incomplete, and the
                        // total goes into changes.json.
                        incomplete++;
                    }
                }
                finally { drafts.Release(command.Node.Id); }
            }

            // CreateNew fails if the file already exists. Flush(true) pushes the bytes to disk
            // before the folder is renamed.
            using (var manifest = new FileStream(
                Path.Combine(work, "changes.json"),
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None))
            {
                JsonSerializer.Serialize(
                    manifest,
                    new { driveId, commands, incomplete },
                    ClientConfiguration.Json);
                manifest.Flush(true);
            }

            var readMe =
                "Recovered files contain locally written bytes only. INCOMPLETE files have missing "
                + "source bytes or came from an interrupted writer. Missing source ranges contain "
                + "zeros; see each recovery.json for exact ranges and the original version identity. "
                + "original.draft preserves the complete write journal. Pending changes may remain "
                + "until recovery has been verified. Folders ending in .partial are interrupted "
                + "exports, not completed recovery copies.";
            using (var file = new FileStream(
                Path.Combine(work, "READ ME.txt"),
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None))
            {
                file.Write(Encoding.UTF8.GetBytes(readMe));
                file.Flush(true);
            }

            // The rename happens only after every file is written, so a folder without ".partial"
            // holds a finished export. A failure before this point leaves the ".partial" folder
            // behind.
            Directory.Move(work, destination);
            ClientLog.Write(
                configuration,
                "unsent_changes_saved",
                new { driveId, files = filesToRecover.Length, incomplete });
            return destination;
        }
        catch (Exception exception)
        {
            ClientLog.Write(
                configuration,
                "unsent_changes_save_failed",
                new { driveId, errorType = exception.GetType().Name });
            throw;
        }
    }

    /// <summary>
    /// Matches the anonymous object written to changes.json. Verify reads DriveId and Commands but
    /// not Incomplete.
    /// </summary>
    private sealed record Manifest(string DriveId, NamespaceCommand[] Commands, int Incomplete);
    private sealed record FileManifest(string FileName, string OriginalName, bool Incomplete);
}
