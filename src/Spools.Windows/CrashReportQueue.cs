/*
 * Keeps sanitized crash reports on disk per process and posts them to an endpoint later, subject
 * to a consent switch. Enqueue sanitizes through CrashReportPrivacy.Select and writes a report
 * file under the gate lock. SetEnabled and Dispose share that lock and cancel the consent token,
 * which also stops a SendPendingAsync in progress. SendPendingAsync runs one pass at a time behind
 * the delivery semaphore, checks each stored report again and deletes it after a successful post.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace Spools.Windows;

public sealed class CrashReportQueue : IDisposable
{
    private readonly ClientConfiguration configuration;
    private readonly string process, release, directory;
    private readonly object gate = new();
    private readonly SemaphoreSlim delivery = new(1);
    private readonly string[] previousReports;
    private bool enabled, disposed;
    /// <summary>
    /// Cancelled on withdrawal or disposal and replaced on re-enabling; a send uses the source that
    /// is current when it starts.
    /// </summary>
    private CancellationTokenSource consent = new();

    public CrashReportQueue(ClientConfiguration configuration, string process, string release, bool enabled)
    {
        if (process is not ("app" or "provider")) throw new ArgumentException("Invalid crash-report process.");
        this.configuration = configuration;
        this.process = process;
        this.release = release;
        directory = Path.Combine(configuration.DataDirectory, "crash-reports", process);
        previousReports = Directory.Exists(directory) ? Directory.GetFiles(directory, "*.json") : [];
        SetEnabled(enabled);
    }

    public void SetEnabled(bool value)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            enabled = value;
            if (!value)
            {
                // Cancelling before deleting makes a send already under way stop at its next check
                // or request rather than post further files.
                consent.Cancel();
                if (Directory.Exists(directory))
                    foreach (string file in Directory.GetFiles(directory, "*.json")) File.Delete(file);
            }
            else if (consent.IsCancellationRequested)
            {
                // Only a cancelled source is replaced, so enabling twice keeps the token already
                // handed to a running send.
                consent.Dispose();
                consent = new();
            }
        }
    }

    public void Enqueue(ReadOnlyMemory<byte> managed, ReadOnlyMemory<byte> native, DateTimeOffset capturedAt)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (!enabled) return;
            // A rejected crash propagates its exception from here, before anything is written.
            byte[] envelope = CrashReportPrivacy.Select(managed, native, release, process, capturedAt);
            string eventId;
            // The event id comes from the first line of the prepared envelope, so the file name is
            // the 32-digit id and a repeated event replaces its earlier file.
            using (JsonDocument header = JsonDocument.Parse(envelope.AsMemory(0, Array.IndexOf(envelope, (byte)'\n'))))
                eventId = header.RootElement.GetProperty("event_id").GetString()!;
            Directory.CreateDirectory(directory);
            // Writing to a .tmp file and then moving it means the *.json listings never see a
            // half-written report.
            string temporary = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
            string final = Path.Combine(directory, eventId + ".json");
            try
            {
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    JsonSerializer.Serialize(stream, new Report(release, process, capturedAt, envelope));
                    stream.Flush(flushToDisk: true);
                }
                // After a successful move the temporary name no longer exists, so the delete in
                // finally only removes a file left by a failed write.
                File.Move(temporary, final, overwrite: true);
            }
            finally { File.Delete(temporary); }
            // Only the 20 newest reports by write time survive; for example, with 23 files the 3
            // oldest are deleted.
            foreach (FileInfo file in new DirectoryInfo(directory).GetFiles("*.json")
                .OrderByDescending(file => file.LastWriteTimeUtc).Skip(20))
                file.Delete();
            Log("crash_report_saved", new { process });
        }
    }

    public async Task SendPendingAsync(Uri endpoint, CancellationToken ct)
    {
        await delivery.WaitAsync(ct);
        try
        {
            CancellationToken consentToken;
            // The token is read under the gate because SetEnabled may swap the source.
            lock (gate) consentToken = consent.Token;
            using var consentWindow = CancellationTokenSource.CreateLinkedTokenSource(ct, consentToken);
            if (!Directory.Exists(directory)) return;
            using var client = new HttpClient();
            // The listing is a snapshot taken once for the whole pass.
            string[] files = Directory.GetFiles(directory, "*.json");
            for (int index = 0; index < files.Length; index++)
            {
                consentWindow.Token.ThrowIfCancellationRequested();
                string file = files[index];
                Report? report;
                try
                {
                    report = JsonSerializer.Deserialize<Report>(File.ReadAllBytes(file));
                    // Stored reports are checked again before sending. Unreadable or invalid ones
                    // are deleted rather than retried; one the trim already deleted is skipped.
                    if (report is not null)
                        CrashReportPrivacy.Prepare(report.Envelope, report.Release, report.Process, report.CapturedAt);
                }
                catch (Exception exception) when (exception is JsonException or ArgumentException or InvalidDataException or NotSupportedException or FileNotFoundException)
                {
                    report = null;
                }
                if (report is null)
                {
                    File.Delete(file);
                    continue;
                }
                // The stored envelope is posted as it is; the result of the check above is
                // discarded.
                using var content = new ByteArrayContent(report.Envelope);
                using var request = new HttpRequestMessage(HttpMethod.Post, endpoint) { Content = content };
                using HttpResponseMessage response = await client.SendAsync(request, consentWindow.Token);
                // A non-success status ends the pass and leaves this file and later ones for the
                // next call; transport errors and cancellation propagate instead.
                if (!response.IsSuccessStatusCode) return;
                File.Delete(file);
            }
        }
        finally { delivery.Release(); }
    }

    /// <summary>
    /// File-access failures while logging are swallowed, so a report that was already saved does
    /// not surface as a failed Enqueue.
    /// </summary>
    private void Log(string name, object fields)
    {
        try { ClientLog.Write(configuration, name, fields); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Repeated calls return early; after disposal, SetEnabled and Enqueue throw
    /// ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            consent.Cancel();
            consent.Dispose();
        }
    }

    /// <summary>
    /// System.Text.Json stores the envelope bytes as a Base64 string.
    /// </summary>
    private sealed record Report(string Release, string Process, DateTimeOffset CapturedAt, byte[] Envelope);
}
