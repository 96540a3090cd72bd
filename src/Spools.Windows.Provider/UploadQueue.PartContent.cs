/*
 * Declares private records pairing sessions, chunk data, storage nodes, tasks and cancellation
 * sources, plus an HttpContent that streams one byte range of an upload snapshot as a request
 * body, reading it in 64 KiB pieces and reporting progress after each write.
 */
using System.Net;

namespace Spools.Windows.Provider;

internal sealed partial class UploadQueue : IAsyncDisposable
{
    private sealed record ChunkedResponse(Session Upload, ChunkStatus Chunks);

    private sealed record ChunkUrlsResponse(SignedChunk[] ChunkUrls);

    private sealed record ChunkedCompletion(
        string Result,
        Session Upload,
        ChunkRange[] MissingChunkRanges,
        PublishedFile File,
        StorageNode Node);

    private sealed record VersionChunk(string Hash, long LengthBytes);

    private sealed record VersionChunks(VersionChunk[] Chunks);

    private sealed record NodeResponse(StorageNode Node);

    private sealed record SelectedRun(Task Task, CancellationTokenSource Cancellation);

    private sealed record MountedRun(string DriveId, Task<StorageNode> Task, CancellationTokenSource Cancellation);

    private sealed class PartContent : HttpContent
    {
        private UploadSnapshot snapshot;
        private long offset;
        private long length;
        private Action<long> progress;

        public PartContent(UploadSnapshot snapshot, long offset, long length, Action<long> progress)
        {
            this.snapshot = snapshot;
            this.offset = offset;
            this.length = length;
            this.progress = progress;
        }

        /// <summary>
        /// Reporting the exact length lets HttpClient send a Content-Length header rather than
        /// chunked transfer encoding.
        /// </summary>
        protected override bool TryComputeLength(out long value)
        {
            value = length;
            return true;
        }

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) =>
            SerializeToStreamAsync(stream, context, CancellationToken.None);

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken ct)
        {
            var buffer = new byte[65536];
            long sent = 0;
            while (sent < length)
            {
                // Each read is capped at the bytes still owed, so a length of 100000 reads 65536
                // then 34464, starting at offset plus bytes sent.
                var read = await snapshot.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, length - sent)), offset + sent, ct);
                // A zero-byte read before the full length means the snapshot ended early, so the
                // body would fall short of its declared length.
                if (read == 0) throw new IOException("Staged upload was truncated.");
                await stream.WriteAsync(buffer.AsMemory(0, read), ct);
                sent += read;
                // The callback gets the running total for this part, not this read's size.
                progress(sent);
            }
        }
    }
}
