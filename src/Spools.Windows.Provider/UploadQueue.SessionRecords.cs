/*
 * Declares private positional records nested in the upload queue for session state, part receipts,
 * signed part or chunk URLs with headers, and chunk progress.
 */
using System.Security.Cryptography;
using global::DokanNet;

namespace Spools.Windows.Provider;

internal sealed partial class UploadQueue : IAsyncDisposable {
    /// <summary>
    /// Pairs receipts of copied parts with the numbers of refused parts.
    /// </summary>
    private sealed record CopiedParts(Receipt[] Parts, int[] RefusedParts);
    private sealed record Session(string Id, string State);
    private sealed record SessionResponse(Session Upload, Receipt[] UploadedParts, SignedPart[] PartUrls);
    private sealed record Receipt(int PartNumber, string Etag);
    private sealed record SignedPart(int PartNumber, string Url, Dictionary<string, string> Headers);
    private sealed record SignedResponse(SignedPart[] PartUrls);
    private sealed record UploadOptions(bool Chunked);
    private sealed record ChunkRange(int Start, int End);
    private sealed record SignedChunk(int Ordinal, string Url, Dictionary<string, string> Headers);
    /// <summary>
    /// Reports missing chunk ranges, readiness, received count, new versus reused bytes, and signed
    /// chunk URLs.
    /// </summary>
    private sealed record ChunkStatus(
        ChunkRange[] MissingChunkRanges,
        bool Ready,
        int ReceivedChunkCount,
        long NewBytes,
        long ReusedBytes,
        SignedChunk[] UploadUrls);
}
