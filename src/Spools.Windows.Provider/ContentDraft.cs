using System.Buffers.Binary;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace Spools.Windows.Provider;

/// <summary>
/// A local write journal over a node's original bytes. The file holds the source node as one JSON
/// line, then records in write order: 'W' with offset, length and bytes; 'T' with a new length;
/// 'S' when sealed. Bytes never written read from the source, up to the shortest length the draft
/// was ever truncated to, and as zeros past it. Example: a 10-byte source truncated to 4 and
/// extended to 8 reads 4 source bytes and 4 zeros.
/// </summary>
internal sealed class ContentDraft : IDisposable
{
    private readonly object gate = new();
    private readonly SafeFileHandle file;
    /// <summary>
    /// Written ranges, sorted by offset and never overlapping, each pointing at its bytes in the
    /// file.
    /// </summary>
    private readonly List<Extent> extents = [];
    private long end;
    private long kept;

    private ContentDraft(SafeFileHandle file, StorageNode source, long end)
    {
        this.file = file;
        this.end = end;
        Source = source;
        Length = source.SizeBytes ?? 0;
        kept = source.ContentVersionId == null ? 0 : Length;
    }

    public StorageNode Source { get; }
    public bool Sealed { get; private set; }
    public long Length { get; private set; }

    public static ContentDraft Create(string path, StorageNode node)
    {
        var file = File.OpenHandle(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
        byte[] header = [.. JsonSerializer.SerializeToUtf8Bytes(node, ClientConfiguration.Json), (byte)'\n'];
        RandomAccess.Write(file, header, 0);
        return new ContentDraft(file, node, header.Length);
    }

    /// <summary>
    /// Replays the journal. A record cut off by a crash is dropped from the file.
    /// </summary>
    public static ContentDraft Open(string path)
    {
        var file = File.OpenHandle(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
        try
        {
            var size = RandomAccess.GetLength(file);
            var header = new byte[Math.Min(size, 1 << 16)];
            RandomAccess.Read(file, header, 0);
            var line = Array.IndexOf(header, (byte)'\n');
            var source = line < 0 ? null : JsonSerializer.Deserialize<StorageNode>(header.AsSpan(0, line), ClientConfiguration.Json);
            var draft = new ContentDraft(file, source ?? throw new InvalidDataException("Draft header is missing."), line + 1);
            var field = new byte[13];
            while (draft.end < size)
            {
                var at = draft.end;
                var read = RandomAccess.Read(file, field, at);
                var kind = (char)field[0];
                var length = kind == 'W' && read == 13 ? BinaryPrimitives.ReadInt32LittleEndian(field.AsSpan(9)) : 0;
                var recordLength = kind switch { 'W' => 13L + length, 'T' => 9, 'S' => 1, _ => throw new InvalidDataException("Invalid draft record.") };
                if (read < Math.Min(recordLength, 13) || at + recordLength > size) break;
                if (kind == 'W') draft.Place(BinaryPrimitives.ReadInt64LittleEndian(field.AsSpan(1)), length, at + 13);
                else if (kind == 'T') draft.Shorten(BinaryPrimitives.ReadInt64LittleEndian(field.AsSpan(1)));
                else draft.Sealed = true;
                draft.end = at + recordLength;
            }
            if (draft.end < size) RandomAccess.SetLength(file, draft.end);
            return draft;
        }
        catch
        {
            file.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The fork starts unsealed under the new id with this draft's bytes and the same source.
    /// </summary>
    public ContentDraft Fork(string path, string id)
    {
        lock (gate)
        {
            var fork = Create(path, Source with { Id = id });
            try
            {
                fork.Truncate(kept);
                var buffer = new byte[1 << 20];
                foreach (var item in extents)
                    for (var done = 0L; done < item.Length;)
                    {
                        var read = RandomAccess.Read(file, buffer.AsSpan(0, (int)Math.Min(buffer.Length, item.Length - done)), item.Position + done);
                        if (read == 0) throw new IOException("Local draft data is truncated.");
                        fork.Write(item.Offset + done, buffer.AsSpan(0, read));
                        done += read;
                    }
                fork.Truncate(Length);
                return fork;
            }
            catch
            {
                fork.Dispose();
                File.Delete(path);
                throw;
            }
        }
    }

    public void Seal()
    {
        lock (gate)
        {
            if (Sealed) return;
            RandomAccess.Write(file, "S"u8, end);
            RandomAccess.FlushToDisk(file);
            end++;
            Sealed = true;
        }
    }

    public void Write(long offset, ReadOnlySpan<byte> bytes)
    {
        lock (gate)
        {
            if (Sealed) throw new IOException("File is no longer open for writing.");
            if (bytes.IsEmpty) return;
            var record = new byte[13];
            record[0] = (byte)'W';
            BinaryPrimitives.WriteInt64LittleEndian(record.AsSpan(1), offset);
            BinaryPrimitives.WriteInt32LittleEndian(record.AsSpan(9), bytes.Length);
            RandomAccess.Write(file, record, end);
            RandomAccess.Write(file, bytes, end + 13);
            Place(offset, bytes.Length, end + 13);
            end += 13 + bytes.Length;
        }
    }

    public void Truncate(long size)
    {
        lock (gate)
        {
            if (Sealed) throw new IOException("File is no longer open for writing.");
            var record = new byte[9];
            record[0] = (byte)'T';
            BinaryPrimitives.WriteInt64LittleEndian(record.AsSpan(1), size);
            RandomAccess.Write(file, record, end);
            end += 9;
            Shorten(size);
        }
    }

    /// <summary>
    /// Written bytes come from the journal, kept source bytes from fill (called outside the lock,
    /// since it may download), and the rest are zeros. Returns fewer bytes only at the end or when
    /// fill does.
    /// </summary>
    public int Read(long offset, Span<byte> buffer, DraftSourceReader fill)
    {
        var done = 0;
        while (done < buffer.Length)
        {
            var at = offset + done;
            int size;
            lock (gate)
            {
                if (at >= Length) break;
                size = (int)Math.Min(buffer.Length - done, Length - at);
                var extent = extents.FindLast(item => item.Offset <= at);
                if (extent != null && at < extent.Offset + extent.Length)
                {
                    var read = RandomAccess.Read(file, buffer.Slice(done, (int)Math.Min(size, extent.Offset + extent.Length - at)), extent.Position + at - extent.Offset);
                    if (read == 0) throw new IOException("Local draft data is truncated.");
                    done += read;
                    continue;
                }
                size = (int)Math.Min(size, (extents.Find(item => item.Offset > at)?.Offset ?? Length) - at);
                if (at >= kept)
                {
                    buffer.Slice(done, size).Clear();
                    done += size;
                    continue;
                }
                size = (int)Math.Min(size, kept - at);
            }
            var filled = fill(at, buffer.Slice(done, size));
            if (filled <= 0) break;
            done += filled;
        }
        return done;
    }

    /// <summary>
    /// True when the range still holds the source's bytes unchanged, so the source's own copy of
    /// it can be reused.
    /// </summary>
    public bool CanCopySource(long offset, long length)
    {
        lock (gate)
            return Source.ContentVersionId != null && offset + length <= kept &&
                   !extents.Any(item => item.Offset < offset + length && offset < item.Offset + item.Length);
    }

    public long KeptSourceBytes()
    {
        lock (gate) return kept - extents.Sum(item => Math.Max(0, Math.Min(item.Offset + item.Length, kept) - item.Offset));
    }

    /// <summary>
    /// Writes directory/original.draft (the journal as it is), the file under a safe form of
    /// originalName with zeros where source bytes were kept, and recovery.json naming both.
    /// Returns true when that file is incomplete: source bytes are missing from it, or its writer
    /// never finished.
    /// </summary>
    public bool ExportRecovery(string directory, string originalName)
    {
        lock (gate)
        {
            Directory.CreateDirectory(directory);
            var buffer = new byte[1 << 20];
            using (var copy = new FileStream(Path.Combine(directory, "original.draft"), FileMode.CreateNew))
            {
                for (var position = 0L; position < end;)
                {
                    var read = RandomAccess.Read(file, buffer.AsSpan(0, (int)Math.Min(buffer.Length, end - position)), position);
                    if (read == 0) throw new IOException("Local draft data is truncated.");
                    copy.Write(buffer, 0, read);
                    position += read;
                }
                copy.Flush(true);
            }
            var invalid = Path.GetInvalidFileNameChars();
            var name = string.Concat(originalName.Select(character => invalid.Contains(character) ? '_' : character)).Trim();
            if (name.Trim('.').Length == 0) name = "recovered";
            using (var output = new FileStream(Path.Combine(directory, name), FileMode.CreateNew))
            {
                output.SetLength(Length);
                foreach (var item in extents)
                    for (var done = 0L; done < item.Length;)
                    {
                        var read = RandomAccess.Read(file, buffer.AsSpan(0, (int)Math.Min(buffer.Length, item.Length - done)), item.Position + done);
                        if (read == 0) throw new IOException("Local draft data is truncated.");
                        output.Position = item.Offset + done;
                        output.Write(buffer, 0, read);
                        done += read;
                    }
                output.Flush(true);
            }
            var missing = new List<long[]>();
            for (var position = 0L; position < kept;)
            {
                var next = extents.Find(item => item.Offset + item.Length > position);
                if (next == null || next.Offset > position)
                    missing.Add([position, Math.Min(kept, next?.Offset ?? kept)]);
                position = next == null ? kept : next.Offset + next.Length;
            }
            var incomplete = !Sealed || missing.Count > 0;
            File.WriteAllBytes(Path.Combine(directory, "recovery.json"), JsonSerializer.SerializeToUtf8Bytes(new
            {
                fileName = name, originalName, incomplete, sourceVersionId = Source.ContentVersionId, missingRanges = missing
            }, ClientConfiguration.Json));
            return incomplete;
        }
    }

    /// <summary>
    /// True when the saved journal copy is byte for byte this draft's journal.
    /// </summary>
    public bool MatchesRecovery(string originalDraftPath)
    {
        lock (gate)
        {
            if (!File.Exists(originalDraftPath)) return false;
            using var copy = File.OpenRead(originalDraftPath);
            if (copy.Length != end) return false;
            var mine = new byte[1 << 16];
            var theirs = new byte[1 << 16];
            for (var position = 0L; position < end;)
            {
                var read = RandomAccess.Read(file, mine.AsSpan(0, (int)Math.Min(mine.Length, end - position)), position);
                if (read == 0) return false;
                copy.ReadExactly(theirs, 0, read);
                if (!mine.AsSpan(0, read).SequenceEqual(theirs.AsSpan(0, read))) return false;
                position += read;
            }
            return true;
        }
    }

    public void Dispose() => file.Dispose();

    private void Place(long offset, int length, long position)
    {
        var last = offset + length;
        for (var index = extents.Count - 1; index >= 0; index--)
        {
            var item = extents[index];
            if (item.Offset >= last || item.Offset + item.Length <= offset) continue;
            extents.RemoveAt(index);
            if (item.Offset < offset) extents.Add(item with { Length = offset - item.Offset });
            if (item.Offset + item.Length > last)
                extents.Add(new Extent(last, item.Offset + item.Length - last, item.Position + last - item.Offset));
        }
        extents.Add(new Extent(offset, length, position));
        extents.Sort((left, right) => left.Offset.CompareTo(right.Offset));
        Length = Math.Max(Length, last);
    }

    private void Shorten(long size)
    {
        for (var index = extents.Count - 1; index >= 0; index--)
        {
            var item = extents[index];
            if (item.Offset >= size) extents.RemoveAt(index);
            else if (item.Offset + item.Length > size) extents[index] = item with { Length = size - item.Offset };
        }
        kept = Math.Min(kept, size);
        Length = size;
    }

    private sealed record Extent(long Offset, long Length, long Position);
}
