/*
 * Splits a byte stream into 8 MiB chunks, keeps each chunk's SHA-256 digest in order, and derives
 * one hex content hash from those digests and the file size. Append can be called with spans of
 * any size, and Finish closes the last partial chunk and returns the digests joined together. The
 * static helpers recompute chunk count and lengths from the size alone, so ContentHash can check
 * and hash a digest list without the data.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Spools.Windows;

/// <summary>Collects the SHA-256 digest of each 8 MiB chunk and derives the content hash from the chunk list and file size.</summary>
public sealed class ChunkHasher : IDisposable
{
    public const int ChunkSize = 8 * 1024 * 1024;
    public const int DigestSize = 32;
    private const byte FormatVersion = 2;
    private readonly IncrementalHash current = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    private readonly MemoryStream digests = new();
    private long filled;

    public void Append(ReadOnlySpan<byte> bytes)
    {
        while (!bytes.IsEmpty)
        {
            // Only what fits in the open chunk is taken: with 6 MiB filled and 5 MiB passed, 2 MiB
            // close the chunk and the loop puts the other 3 MiB into a new one.
            var count = (int)Math.Min(bytes.Length, ChunkSize - filled);
            current.AppendData(bytes[..count]);
            filled += count;
            bytes = bytes[count..];
            if (filled == ChunkSize) CloseChunk();
        }
    }
    public byte[] Finish()
    {
        // A partial last chunk is closed here; empty input yields an empty array, matching
        // Count(0) = 0.
        if (filled > 0) CloseChunk();
        return digests.ToArray();
    }
    /// <summary>
    /// Rounds up: 20 MiB gives 3 chunks, 8 MiB exactly gives 1, and 8 MiB plus one byte gives 2.
    /// </summary>
    public static int Count(long size) => (int)((size + ChunkSize - 1) / ChunkSize);
    public static long Length(long size, int ordinal) => Math.Min(ChunkSize, size - ((long)ordinal * ChunkSize));
    public static string ContentHash(ReadOnlySpan<byte> chunkDigests, long size)
    {
        // The list must hold exactly 32 bytes per chunk, so a 20 MiB file needs 96 bytes.
        if (chunkDigests.Length != Count(size) * DigestSize) throw new ArgumentException("The chunk list does not match the file size.");
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData("GMCM"u8);
        hash.AppendData([FormatVersion]);
        Span<byte> length = stackalloc byte[sizeof(long)];
        for (var chunk = 0; chunk < chunkDigests.Length / DigestSize; chunk++)
        {
            hash.AppendData(chunkDigests.Slice(chunk * DigestSize, DigestSize));
            // Each digest is followed by its chunk length as 8 big-endian bytes (8, 8, then 4 MiB
            // for 20 MiB), so the same digests with another size give another hash.
            BinaryPrimitives.WriteInt64BigEndian(length, Length(size, chunk));
            hash.AppendData(length);
        }
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    private void CloseChunk()
    {
        // GetHashAndReset leaves the incremental hash empty for the next chunk.
        digests.Write(current.GetHashAndReset());
        filled = 0;
    }
    public void Dispose() { current.Dispose(); digests.Dispose(); }
}
