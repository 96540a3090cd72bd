using Microsoft.Win32.SafeHandles;

namespace Spools.Windows.Provider;

/// <summary>
/// The bytes one upload sends: the staged copy uploads/{id}.bin, or a sealed draft read through
/// its source reader. Reads are positional and share no file position, so parts and chunks may
/// read at the same time.
/// </summary>
internal sealed class UploadSnapshot : IDisposable
{
    private readonly SafeFileHandle? file;
    private readonly ContentDraft? draft;
    private readonly DraftSourceReader? readSource;

    public UploadSnapshot(string path) =>
        file = File.OpenHandle(path, FileMode.Open, System.IO.FileAccess.Read, FileShare.Read, FileOptions.Asynchronous);

    public UploadSnapshot(ContentDraft draft, DraftSourceReader readSource)
    {
        this.draft = draft;
        this.readSource = readSource;
    }

    /// <summary>
    /// Returns 0 at the end. A draft read may download source bytes, so it runs off the caller's
    /// thread.
    /// </summary>
    public ValueTask<int> ReadAsync(Memory<byte> buffer, long offset, CancellationToken ct) => file is not null
        ? RandomAccess.ReadAsync(file, buffer, offset, ct)
        : new(Task.Run(() => draft!.Read(offset, buffer.Span, readSource!), ct));

    public void Dispose() => file?.Dispose();
}
