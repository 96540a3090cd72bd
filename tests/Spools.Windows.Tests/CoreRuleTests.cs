/*
 * Checks core client rules in isolation. ClientConfiguration.Load must validate the origin and the
 * cache size, and ChunkHasher must produce per-chunk SHA-256 digests and a combined content hash.
 * DownloadScheduler must let a blocking admission past its limit, and DiagnosticExport must keep
 * only allow-listed fields. Each test builds its inputs from temporary files or fixed random seeds
 * and removes them afterwards, so the tests share no state.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;

namespace Spools.Windows.Tests;

public sealed class CoreRuleTests
{
    [Fact]
    public void LoadRefusesPlainHttpToAnotherHostAndCacheSizesOutOfRange()
    {
        var path = Path.GetTempFileName();
        try
        {
            // Rewrites the same temporary file before every Load, so each assertion sees only its
            // own origin and cache size.
            ClientConfiguration Load(string origin, long cacheBytes)
            {
                File.WriteAllText(path, JsonSerializer.Serialize(new { apiOrigin = origin, oauthClientId = "spools-desktop", cacheBytes }));
                return ClientConfiguration.Load(path);
            }
            // Plain HTTP to loopback is accepted and the trailing slash is trimmed. 64 << 20 is 64
            // MiB, which is inside the accepted cache range.
            Assert.Equal("http://127.0.0.1:5080", Load("http://127.0.0.1:5080/", 64 << 20).ApiOrigin);
            // The cache size here is the same valid 64 MiB, so the refusal comes from plain HTTP
            // to a host other than loopback.
            Assert.Throws<InvalidDataException>(() => Load("http://example.com", 64 << 20));
            // HTTPS is acceptable here, so these two refusals come from the cache size alone: 1000
            // bytes is too small and 300,000,000,000 bytes is too large.
            Assert.Throws<InvalidDataException>(() => Load("https://example.com", 1000));
            Assert.Throws<InvalidDataException>(() => Load("https://example.com", 300_000_000_000));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void ChunkHasherSplitsTenMebibytesIntoTwoChunks()
    {
        // 10 MiB of seeded random bytes. With 8 MiB chunks this gives one full 8 MiB chunk and a 2
        // MiB tail.
        var input = new byte[10 << 20];
        new Random(7).NextBytes(input);
        using var hasher = new ChunkHasher();
        // The first Append ends at 3 MiB, so the 8 MiB boundary falls inside the second call, and
        // the hasher must split a chunk across calls.
        hasher.Append(input.AsSpan(0, 3 << 20));
        hasher.Append(input.AsSpan(3 << 20));
        var digests = hasher.Finish();
        Assert.Equal(2, ChunkHasher.Count(input.Length));
        // Finish returns the digests back to back: 32 bytes for bytes 0 to 8 MiB, then 32 bytes
        // for the last 2 MiB.
        Assert.Equal([.. SHA256.HashData(input.AsSpan(0, 8 << 20)), .. SHA256.HashData(input.AsSpan(8 << 20))], digests);
        using var expected = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // The expected content hash is built by hand. SHA-256 is fed the four ASCII bytes and a
        // byte 2, then for each chunk its 32-byte digest followed by its length as a big-endian
        // Int64. The loop feeds (offset 0, 8 MiB) and (offset 32, 2 MiB).
        expected.AppendData([.. "GMCM"u8, 2]);
        foreach (var (offset, length) in new[] { (0, 8L << 20), (32, 2L << 20) })
        {
            var size = new byte[8];
            BinaryPrimitives.WriteInt64BigEndian(size, length);
            expected.AppendData([.. digests.AsSpan(offset, 32), .. size]);
        }
        // ContentHash must match that hash in lowercase hex.
        Assert.Equal(Convert.ToHexStringLower(expected.GetHashAndReset()), ChunkHasher.ContentHash(digests, input.Length));
        // A total length of exactly 8 MiB implies one chunk, which disagrees with the two digests
        // given, so it throws.
        Assert.Throws<ArgumentException>(() => ChunkHasher.ContentHash(digests, 8 << 20));
    }

    [Fact]
    public async Task BlockingAdmissionBypassesTheLimitAndHoldsNewArrivals()
    {
        var scheduler = new DownloadScheduler(new ClientConfiguration("http://127.0.0.1:1", "spools-desktop", 64 << 20));
        // Sixteen normal admissions all start at once. The next one, queued, does not complete,
        // which shows the limit is full.
        var normal = Enumerable.Range(0, 16).Select(index => new DownloadScheduler.Admission(index)).ToList();
        foreach (var item in normal) await scheduler.StartAsync(item, default);
        var queued = new DownloadScheduler.Admission(0);
        var waiting = scheduler.StartAsync(queued, default);
        var blocking = new DownloadScheduler.Admission(0) { Blocking = true };
        // The blocking admission starts even though every slot is taken. WaitAsync turns a hang
        // into a failure after five seconds.
        await scheduler.StartAsync(blocking, default).WaitAsync(TimeSpan.FromSeconds(5));
        // A slot is now free, yet while the blocking admission runs, later arrivals stay held.
        scheduler.Finish(normal[0], 0);
        Assert.False(waiting.IsCompleted);
        scheduler.Finish(blocking, 0);
        // Only once the blocking admission finishes does the queued one start.
        await waiting.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public void DiagnosticExportKeepsAllowListedFieldsAndRefusesTheDataFolder()
    {
        var configuration = new ClientConfiguration("http://127.0.0.1:1", "test-" + Guid.NewGuid().ToString("N"), 64 << 20);
        var target = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".jsonl");
        try
        {
            Directory.CreateDirectory(configuration.DataDirectory);
            // One provider log event with an uploadId, a local path and a free-text reason. Only
            // uploadId may survive the export.
            File.WriteAllText(Path.Combine(configuration.DataDirectory, "provider.jsonl"),
                """{"time":"2025-01-01T00:00:00Z","eventName":"upload_failed","fields":{"uploadId":"upl_1","path":"C:\\Users\\me\\secret.txt","reason":"a b/c"}}""" + "\n");
            DiagnosticExport.Save(configuration, target);
            var lines = File.ReadAllLines(target);
            // The export writes one line before the copied event, so the event is the second line.
            Assert.Equal(2, lines.Length);
            using var line = JsonDocument.Parse(lines[1]);
            // The path and the reason are gone, and uploadId is kept unchanged.
            Assert.Equal("""{"uploadId":"upl_1"}""", line.RootElement.GetProperty("fields").GetRawText());
            // Exporting into the provider's own data directory is refused with an IOException.
            Assert.Throws<IOException>(() => DiagnosticExport.Save(configuration, Path.Combine(configuration.DataDirectory, "export.jsonl")));
        }
        finally
        {
            File.Delete(target);
            // The recursive delete also removes the provider.jsonl written above.
            Directory.Delete(configuration.DataDirectory, true);
        }
    }
}
