/*
 * Builds a shareable diagnostic file from the client's local event logs. Save reads the rotated
 * log and then the current log from the data folder, parses each line as a JSON record, and keeps
 * only allow-listed fields whose values are scalars or short identifier strings. It counts
 * rejected records and dropped fields, and keeps only the newest 2000 events. It writes a summary
 * header line followed by those events to a staging file next to the destination, then moves it
 * into place.
 */
using System.Text;
using System.Text.Json;

namespace Spools.Windows;

public static class DiagnosticExport
{
    /// <summary>
    /// Field names allowed into the export, matched case-insensitively; fields with any other name
    /// are counted as omitted.
    /// </summary>
    private static readonly HashSet<string> Fields = new(StringComparer.OrdinalIgnoreCase)
    {
        "status", "statusCode", "elapsedMs", "bytes", "count", "reason", "errorType",
        "hresult", "operation", "state", "failures", "partNumber", "viewerLimited",
        "activeSelectedUploads", "uploadId", "driveId", "commandId", "fileId", "nodeId",
        "sourceId", "partCount", "rangeCount", "enabled", "applied", "attempt", "exitCode",
        "processId", "retryAt", "cacheBytes", "budget"
    };

    /// <summary>
    /// The destination must resolve outside DataDirectory; an existing file at the destination is
    /// replaced.
    /// </summary>
    public static void Save(ClientConfiguration configuration, string destination)
    {
        var target = Path.GetFullPath(destination);
        // The destination is measured relative to the data folder. For example, a target inside it
        // gives "x.jsonl" and is rejected. A target elsewhere on the same volume begins with ".."
        // plus a separator. A target on another drive comes back rooted.
        var relative = Path.GetRelativePath(configuration.DataDirectory, target);
        if (!Path.IsPathRooted(relative) && relative != ".." &&
            !relative.StartsWith($"..{Path.DirectorySeparatorChar}", StringComparison.Ordinal))
        {
            throw new IOException("Choose a destination outside Spools' app data folder.");
        }
        var recent = new Queue<string>();
        var rejected = 0; var dropped = 0; var files = 0;
        // The older rotated log is read first, so the queue stays in time order and trimming at
        // 2000 discards the oldest events.
        foreach (var name in new[] { "provider.jsonl.previous", "provider.jsonl" })
        {
            var source = Path.Combine(configuration.DataDirectory, name);
            FileStream input;
            try
            {
                // The sharing flags let the open succeed while another handle holds the log for
                // writing or deletion.
                input = new FileStream(source, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
            }
            catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException)
            {
                continue;
            }
            using (input)
            {
                // The 10,000,000-byte cap per file also keeps the int cast on the next line in
                // range.
                if (input.Length > 10_000_000) throw new IOException("Diagnostic log exceeds the export size limit.");
                var bytes = new byte[(int)input.Length];
                var offset = 0;
                // Read may return fewer bytes than asked. A zero return ends the loop early if the
                // file shrank, so only the first offset bytes are decoded.
                while (offset < bytes.Length)
                {
                    var read = input.Read(bytes.AsSpan(offset));
                    if (read == 0) break;
                    offset += read;
                }
                files++;
                foreach (var line in Encoding.UTF8.GetString(bytes, 0, offset)
                    .Split('\n', StringSplitOptions.RemoveEmptyEntries))
                {
                    try
                    {
                        using var document = JsonDocument.Parse(line, new JsonDocumentOptions { MaxDepth = 16 });
                        var root = document.RootElement;
                        // A record is kept only if it is an object with a parseable time, an
                        // identifier-shaped eventName and an object named fields.
                        if (root.ValueKind != JsonValueKind.Object ||
                            !root.TryGetProperty("time", out var time) || !time.TryGetDateTimeOffset(out var timestamp) ||
                            !root.TryGetProperty("eventName", out var eventName) ||
                            eventName.ValueKind != JsonValueKind.String || !Identifier(eventName.GetString()) ||
                            !root.TryGetProperty("fields", out var values) || values.ValueKind != JsonValueKind.Object)
                        {
                            rejected++;
                            continue;
                        }
                        var fields = new Dictionary<string, JsonElement>();
                        foreach (var field in values.EnumerateObject())
                        {
                            // Numbers, booleans and null pass. Strings must satisfy Identifier,
                            // and arrays and nested objects are always dropped.
                            if (Fields.Contains(field.Name) && (field.Value.ValueKind is JsonValueKind.Number or
                                    JsonValueKind.True or JsonValueKind.False or JsonValueKind.Null ||
                                    field.Value.ValueKind == JsonValueKind.String && Identifier(field.Value.GetString())))
                            {
                                fields[field.Name] = field.Value.Clone();
                            }
                            else dropped++;
                        }
                        recent.Enqueue(JsonSerializer.Serialize(new
                        {
                            time = timestamp, eventName = eventName.GetString(), fields
                        }));
                        // The cap of 2000 applies across both logs combined.
                        if (recent.Count > 2000) recent.Dequeue();
                    }
                    catch (Exception error) when (error is JsonException or InvalidOperationException)
                    {
                        rejected++;
                    }
                }
            }
        }
        // A random suffix plus CreateNew keeps this staging file from colliding with any existing
        // file.
        var staging = $"{target}.{Guid.NewGuid():N}.tmp";
        try
        {
            using (var output = new FileStream(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(output, new UTF8Encoding(false), -1, true))
            {
                writer.WriteLine(JsonSerializer.Serialize(new
                {
                    formatVersion = 1,
                    exportedAt = DateTimeOffset.UtcNow,
                    applicationVersion = typeof(DiagnosticExport).Assembly.GetName().Version?.ToString(),
                    osVersion = Environment.OSVersion.Version.ToString(),
                    architecture = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString(),
                    sourceLogs = files, events = recent.Count, skippedRecords = rejected, omittedFields = dropped
                }));
                foreach (var line in recent) writer.WriteLine(line);
                writer.Flush();
                // Flushing to disk before the move means the destination is only replaced once the
                // full content is written.
                output.Flush(true);
            }
            File.Move(staging, target, true);
        }
        finally
        {
            // This runs after a failed write or move, so no staging file is left behind.
            if (File.Exists(staging)) File.Delete(staging);
        }
    }

    /// <summary>
    /// Accepts 1 to 256 characters drawn only from ASCII letters, digits and . _ - : +; for
    /// example, "upload_failed" passes, but a string with a space or backslash fails.
    /// </summary>
    private static bool Identifier(string? value) =>
        value is { Length: > 0 and <= 256 } && value.All(character =>
            char.IsAsciiLetterOrDigit(character) || character is '.' or '_' or '-' or ':' or '+');
}
