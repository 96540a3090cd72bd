/*
 * Appends each event as one JSON line to provider.jsonl under the configured data directory,
 * holding a lock so writers in this process don't interleave, and rotates the file once it grows
 * too large.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Spools.Windows;

public static class ClientLog
{
    private static readonly object Gate = new();
    public static void Write(ClientConfiguration config, string eventName, object fields)
    {
        lock (Gate)
        {
            Directory.CreateDirectory(config.DataDirectory);
            var path = Path.Combine(config.DataDirectory, "provider.jsonl");
            // The size is checked before appending, so the file can pass 5,000,000 bytes by one
            // record. Rotation overwrites any older .previous file.
            if (File.Exists(path) && new FileInfo(path).Length > 5_000_000L)
                File.Move(path, path + ".previous", true);
            File.AppendAllText(path, JsonSerializer.Serialize(new { time = DateTimeOffset.UtcNow, eventName, fields }) + "\n");
        }
    }
}
