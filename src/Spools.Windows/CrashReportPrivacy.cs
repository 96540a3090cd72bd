/*
 * Turns a received crash envelope into a new one that holds only an allow-listed subset of its
 * event, or rejects it with an exception. Select tries the managed envelope first and falls back
 * to the native one. Prepare checks the three-line envelope layout, the size, the item type, the
 * declared length and the matching event ids, then rebuilds the event field by field. Strings are
 * copied only through Text and then Symbol or FileName, and numbers and booleans only through
 * Number and Boolean, so any field not named in the code is dropped. The output is a fresh header,
 * item header and event carrying the caller's release, process and capture time.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Spools.Windows;

public static class CrashReportPrivacy
{
    /// <summary>
    /// The fallback happens only when the managed envelope throws InvalidDataException or
    /// JsonException and a native envelope is present. An ArgumentException, or any failure when
    /// native is empty, propagates. With managed empty, the native envelope is prepared directly,
    /// and an empty native one fails as incomplete.
    /// </summary>
    public static byte[] Select(ReadOnlyMemory<byte> managed, ReadOnlyMemory<byte> native, string release, string process, DateTimeOffset capturedAt)
    {
        if (!managed.IsEmpty)
            try { return Prepare(managed, release, process, capturedAt); }
            catch (Exception exception) when (!native.IsEmpty && exception is InvalidDataException or JsonException) { }
        return Prepare(native, release, process, capturedAt);
    }

    public static byte[] Prepare(ReadOnlyMemory<byte> envelope, string release, string process, DateTimeOffset capturedAt)
    {
        // Arguments are checked before any parsing, so bad ones raise ArgumentException, which
        // Select never turns into a fallback.
        if (process is not ("app" or "provider") || !Identifier(release))
            throw new ArgumentException("Crash reports require a valid release and process.");
        // The limit is 1 MiB (1048576 bytes) on the raw envelope, before the trailing newline is
        // trimmed.
        if (envelope.Length > 1048576)
            throw new InvalidDataException("Crash report exceeds the size limit.");

        int headerEnd = envelope.Span.IndexOf((byte)'\n');
        // The second search runs on the slice after the first newline, so the addition below makes
        // it absolute. For example, with "{}\n{}\n{...}", headerEnd is 2, the slice search gives
        // 2, and itemHeaderEnd becomes 5.
        int itemHeaderEnd = headerEnd < 0 ? -1 : envelope.Span[(headerEnd + 1)..].IndexOf((byte)'\n');
        if (itemHeaderEnd < 0)
            throw new InvalidDataException("Crash envelope is incomplete.");
        itemHeaderEnd += headerEnd + 1;

        using JsonDocument envelopeHeader = JsonDocument.Parse(envelope[..headerEnd]);
        using JsonDocument itemHeader = JsonDocument.Parse(envelope[(headerEnd + 1)..itemHeaderEnd]);
        if (envelopeHeader.RootElement.ValueKind != JsonValueKind.Object || itemHeader.RootElement.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("Crash envelope headers must be objects.");

        ReadOnlyMemory<byte> payload = envelope[(itemHeaderEnd + 1)..];
        // One trailing newline after the event is tolerated; any newline left inside means a
        // further item, which is rejected.
        if (!payload.IsEmpty && payload.Span[^1] == (byte)'\n') payload = payload[..^1];
        if (payload.Span.IndexOf((byte)'\n') >= 0 || Text(itemHeader.RootElement, "type") != "event")
            throw new InvalidDataException("Only one crash event is allowed; attachments are forbidden.");
        // The length field is optional, but when present it must be an Int32 equal to the payload
        // byte count after the trailing newline was removed.
        if (itemHeader.RootElement.TryGetProperty("length", out JsonElement length) &&
            (length.ValueKind != JsonValueKind.Number || !length.TryGetInt32(out int declared) || declared != payload.Length))
            throw new InvalidDataException("Crash envelope length does not match its event.");

        using JsonDocument eventDocument = JsonDocument.Parse(payload, new() { MaxDepth = 32 });
        // The MaxDepth of 32 above makes more deeply nested events fail as a JsonException.
        JsonElement source = eventDocument.RootElement;
        if (source.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Crash event must be an object.");
        // Both ids must parse as the same non-empty Guid. Guid.TryParse accepts several formats,
        // so a hyphenated id in one place matches the plain form in the other. The output always
        // uses the 32-digit "N" form.
        if (!Guid.TryParse(Text(source, "event_id"), out Guid eventId) || eventId == Guid.Empty ||
            !Guid.TryParse(Text(envelopeHeader.RootElement, "event_id"), out Guid headerId) || eventId != headerId)
            throw new InvalidDataException("Crash event identity is invalid.");

        // Exception values are copied in their original order, preserve the newest 16, but require that
        // at least one record remains after trimming and is explicitly unhandled.
        var exceptions = new JsonArray();
        if (source.TryGetProperty("exception", out JsonElement exception) && exception.ValueKind == JsonValueKind.Object &&
            exception.TryGetProperty("values", out JsonElement values) && values.ValueKind == JsonValueKind.Array)
            foreach (JsonElement item in values.EnumerateArray().TakeLast(16))
            {
                string? type = Text(item, "type");
                // Records whose type is not a valid identifier are dropped whole, so they neither
                // appear in the output nor count toward the unhandled check.
                if (Identifier(type))
                {
                    bool hasMechanism = item.TryGetProperty("mechanism", out JsonElement mechanismElement) && mechanismElement.ValueKind == JsonValueKind.Object;
                    var target = new JsonObject { ["type"] = type };
                    // The received mechanism type is discarded and rebuilt from handled alone:
                    // true gives "chained" and false gives "unhandled". Without a boolean handled,
                    // the record keeps no mechanism.
                    if (hasMechanism && mechanismElement.TryGetProperty("handled", out JsonElement handled) &&
                        handled.ValueKind is JsonValueKind.True or JsonValueKind.False)
                        target["mechanism"] = new JsonObject
                        {
                            ["type"] = handled.GetBoolean() ? "chained" : "unhandled",
                            ["handled"] = handled.GetBoolean()
                        };
                    Number(item, target, "thread_id");
                    Symbol(item, target, "module");
                    if (item.TryGetProperty("stacktrace", out JsonElement stack)) target["stacktrace"] = Stack(stack);
                    // Signal metadata is attached only to a rebuilt mechanism, and only when the
                    // signal number fits an unsigned 32-bit integer.
                    if (target["mechanism"] is not null && mechanismElement.TryGetProperty("meta", out JsonElement meta) &&
                        meta.ValueKind == JsonValueKind.Object && meta.TryGetProperty("signal", out JsonElement signal) &&
                        signal.ValueKind == JsonValueKind.Object && signal.TryGetProperty("number", out JsonElement number) &&
                        number.ValueKind == JsonValueKind.Number && number.TryGetUInt32(out uint value))
                        target["mechanism"]!["meta"] = new JsonObject { ["signal"] = new JsonObject { ["number"] = value } };
                    exceptions.Add(target);
                }
            }
        // A record without a mechanism yields null here, not false, so it cannot satisfy the
        // check.
        if (!exceptions.Any(value => value?["mechanism"]?["handled"]?.GetValue<bool>() == false))
            throw new InvalidDataException("Crash event has no unhandled exception.");

        // Level is always fatal and the timestamp is the caller's capture time, not any value in
        // the event; any platform other than csharp is reported as native.
        var sanitized = new JsonObject
        {
            ["event_id"] = eventId.ToString("N"),
            ["timestamp"] = capturedAt,
            ["level"] = "fatal",
            ["platform"] = Text(source, "platform") == "csharp" ? "csharp" : "native",
            ["release"] = release,
            ["tags"] = new JsonObject { ["process"] = process },
            ["exception"] = new JsonObject { ["values"] = exceptions }
        };
        // Only name, version and build of os and runtime, and arch of device, are kept. A contexts
        // object with none of these areas still produces an empty contexts object.
        if (source.TryGetProperty("contexts", out JsonElement contexts) && contexts.ValueKind == JsonValueKind.Object)
        {
            var target = new JsonObject();
            foreach (string area in new[] { "os", "runtime", "device" })
                if (contexts.TryGetProperty(area, out JsonElement contextElement) && contextElement.ValueKind == JsonValueKind.Object)
                {
                    var context = new JsonObject();
                    foreach (string key in area == "device" ? new[] { "arch" } : new[] { "name", "version", "build" })
                        Symbol(contextElement, context, key);
                    target[area] = context;
                }
            sanitized["contexts"] = target;
        }
        if (source.TryGetProperty("threads", out JsonElement threads) && threads.ValueKind == JsonValueKind.Object &&
            threads.TryGetProperty("values", out JsonElement threadValues) && threadValues.ValueKind == JsonValueKind.Array)
        {
            var keptThreads = new JsonArray();
            // Unlike exception records and frames, threads keep the first 128 entries; non-object
            // entries are skipped.
            foreach (JsonElement item in threadValues.EnumerateArray().Take(128))
                if (item.ValueKind == JsonValueKind.Object)
                {
                    var target = new JsonObject();
                    Number(item, target, "id");
                    Boolean(item, target, "crashed");
                    if (item.TryGetProperty("stacktrace", out JsonElement stack)) target["stacktrace"] = Stack(stack);
                    keptThreads.Add(target);
                }
            sanitized["threads"] = new JsonObject { ["values"] = keptThreads };
        }
        if (source.TryGetProperty("debug_meta", out JsonElement debugMeta) && debugMeta.ValueKind == JsonValueKind.Object &&
            debugMeta.TryGetProperty("images", out JsonElement imageValues) && imageValues.ValueKind == JsonValueKind.Array)
        {
            var keptImages = new JsonArray();
            // Images are limited to the first 512. Anything not of type pe or pe_dotnet is
            // dropped, including non-object entries, whose type reads as null.
            foreach (JsonElement item in imageValues.EnumerateArray().Take(512))
            {
                // Only symbols from recognized Windows modules are permitted. OS and user paths
                // are never forwarded; file names are reduced to their basename and size-limited.
                string? imageType = Text(item, "type");
                if (imageType is "pe" or "pe_dotnet")
                {
                    var target = new JsonObject();
                    foreach (string key in new[] { "type", "arch", "debug_id", "debug_checksum", "code_id", "image_addr" })
                        Symbol(item, target, key);
                    foreach (string key in new[] { "code_file", "debug_file" }) FileName(item, target, key);
                    Number(item, target, "image_size");
                    keptImages.Add(target);
                }
            }
            sanitized["debug_meta"] = new JsonObject { ["images"] = keptImages };
        }

        // Reuse one dedicated allow-list envelope type rather than forwarding any received headers.
        byte[] finalEvent = JsonSerializer.SerializeToUtf8Bytes(sanitized);
        // The item header's length is the byte count of the serialized event. The result therefore
        // passes Prepare's own length check when prepared again, as the queue does before sending.
        // No newline follows the event.
        byte[] finalHeader = JsonSerializer.SerializeToUtf8Bytes(new { event_id = eventId.ToString("N") });
        byte[] itemBytes = JsonSerializer.SerializeToUtf8Bytes(new { type = "event", length = finalEvent.Length });
        using var result = new MemoryStream();
        result.Write(finalHeader);
        result.WriteByte((byte)'\n');
        result.Write(itemBytes);
        result.WriteByte((byte)'\n');
        result.Write(finalEvent);
        return result.ToArray();
    }

    /// <summary>
    /// Keeps the last 256 frames of a stack trace. A stack that is not an object or has no frames
    /// array becomes an empty frames list, so the stacktrace key is still present.
    /// </summary>
    private static JsonObject Stack(JsonElement stack)
    {
        var frames = new JsonArray();
        if (stack.ValueKind == JsonValueKind.Object && stack.TryGetProperty("frames", out JsonElement values) &&
            values.ValueKind == JsonValueKind.Array)
            foreach (JsonElement item in values.EnumerateArray().TakeLast(256))
                if (item.ValueKind == JsonValueKind.Object)
                {
                    var target = new JsonObject();
                    foreach (string key in new[] { "function", "module", "instruction_addr", "image_addr", "function_id", "addr_mode", "trust" }) Symbol(item, target, key);
                    FileName(item, target, "filename");
                    FileName(item, target, "package");
                    Number(item, target, "lineno");
                    Number(item, target, "colno");
                    Boolean(item, target, "in_app");
                    frames.Add(target);
                }
        return new JsonObject { ["frames"] = frames };
    }

    /// <summary>
    /// Returns null when the source is not an object, the key is missing or its value is not a JSON
    /// string, so callers can probe received elements without throwing.
    /// </summary>
    private static string? Text(JsonElement value, string key) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(key, out JsonElement child) && child.ValueKind == JsonValueKind.String ? child.GetString() : null;

    /// <summary>
    /// Accepts 1 to 512 characters drawn from ASCII letters, digits and the listed punctuation.
    /// Slashes and backslashes are absent from the list, so a full path never passes.
    /// </summary>
    private static bool Identifier(string? value) =>
        value is not null && value.Length is > 0 and <= 512 &&
        value.All(c => char.IsAsciiLetterOrDigit(c) || " ._-:+@<>()[],$`?=&".Contains(c));

    private static void Symbol(JsonElement source, JsonObject target, string key)
    {
        string? value = Text(source, key);
        if (Identifier(value)) target[key] = value;
    }

    /// <summary>
    /// Reduces a path to its last segment after turning backslashes into slashes; for example,
    /// "C:\src\App\Main.cs" becomes "Main.cs". Values longer than 4096 characters or containing
    /// "://" are dropped first. The basename must also fit a narrower character set, so an empty
    /// result from a trailing slash, or a name with brackets, is not copied.
    /// </summary>
    private static void FileName(JsonElement source, JsonObject target, string key)
    {
        string? value = Text(source, key);
        if (value is null || value.Length > 4096 || value.Contains("://")) return;
        value = value.Replace('\\', '/');
        value = value[(value.LastIndexOf('/') + 1)..];
        if (Identifier(value) && value.All(c => char.IsAsciiLetterOrDigit(c) || " ._-,=".Contains(c))) target[key] = value;
    }

    /// <summary>
    /// Copies only integers that fit an unsigned 64-bit value; negative, fractional and string
    /// numbers are left out.
    /// </summary>
    private static void Number(JsonElement source, JsonObject target, string key)
    {
        if (source.TryGetProperty(key, out JsonElement value) && value.ValueKind == JsonValueKind.Number && value.TryGetUInt64(out ulong number))
            target[key] = number;
    }

    /// <summary>
    /// Copies only JSON true or false; a string such as "true" is ignored.
    /// </summary>
    private static void Boolean(JsonElement source, JsonObject target, string key)
    {
        if (source.TryGetProperty(key, out JsonElement value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False)
            target[key] = value.GetBoolean();
    }
}
