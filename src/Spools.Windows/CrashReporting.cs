/*
 * Captures crashes of one process ("app" or "provider") and forwards them for delivery. Each start
 * makes a GUID-named run directory holding run.json, native capture output and a managed envelope
 * written by the Sentry SDK through a local file transport. A background task then imports
 * envelopes left by earlier runs into a CrashReportQueue and sends pending reports to the endpoint
 * built from the assembly's DSN metadata. A JSON preference file turns capture off and on; when
 * off, the run directories are deleted.
 */
using System.IO;
using System.Reflection;
using System.Text.Json;
using Sentry;
using Sentry.Extensibility;
using Sentry.Protocol.Envelopes;

namespace Spools.Windows;

public sealed class CrashReporting : IDisposable
{
    private readonly ClientConfiguration configuration;
    private readonly string process;
    /// <summary>
    /// Also written into each run.json, so an imported report carries the release of the run that
    /// crashed.
    /// </summary>
    private readonly string release = $"spools-windows@{typeof(CrashReporting).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "unknown"}";
    private readonly string root;
    private readonly string preference;
    private readonly Uri? endpoint;
    /// <summary>
    /// Replaced on every Start; cancelling it ends that start's delivery task.
    /// </summary>
    private CancellationTokenSource lifetime = new();
    private CrashReportQueue? queue;
    private NativeCrashCapture? native;
    private IDisposable? managed;
    private string? currentRun;
    private bool disposed;
    public bool Enabled { get; private set; }
    public bool Configured => endpoint is not null;
    /// <summary>
    /// Starts completed so SetEnabledAsync and Dispose can await it even if Start never ran.
    /// </summary>
    public Task Delivery { get; private set; } = Task.CompletedTask;

    public CrashReporting(ClientConfiguration configuration, string process)
    {
        // The process name becomes a directory name under crash-capture, so only these two values
        // are accepted.
        if (process is not "app" and not "provider") throw new ArgumentException("Invalid crash-report process.");
        this.configuration = configuration;
        this.process = process;
        root = Path.Combine(configuration.DataDirectory, "crash-capture", process);
        preference = Path.Combine(configuration.DataDirectory, "crash-reporting-enabled.json");
        var dsn = typeof(CrashReporting).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .SingleOrDefault(attribute => attribute.Key == "SpoolsCrashDsn")?.Value;
        // Without DSN metadata Configured is false and capture never starts; a malformed DSN
        // throws from the constructor.
        endpoint = string.IsNullOrWhiteSpace(dsn) ? null : ParseDestination(dsn);
        // A missing preference file means enabled; an existing one must hold a JSON boolean.
        Enabled = !File.Exists(preference)
            || JsonSerializer.Deserialize<bool>(File.ReadAllText(preference));
        if (Enabled && Configured) Start();
        else
        {
            // With capture off, a queue built with enabled false is held only while leftover runs
            // are deleted and the reason logged.
            using (new CrashReportQueue(configuration, process, release, false))
            {
                ClearRuns();
                Log("crash_reporting_off", new { process, reason = Configured ? "user_setting" : "no_dsn" });
            }
        }
    }

    public async Task SetEnabledAsync(bool enabled)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        Directory.CreateDirectory(configuration.DataDirectory);
        // The value is written and flushed to a uniquely named file, then moved over the
        // preference, so a failed write leaves the old file whole; after the move the finally's
        // delete finds nothing.
        var temporary = preference + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, enabled);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporary, preference, overwrite: true);
        }
        finally { File.Delete(temporary); }
        // Set only after the file is replaced, so a failed write throws and leaves the state
        // unchanged.
        Enabled = enabled;
        if (!enabled)
        {
            // Stop cancels delivery, awaiting it ensures the task no longer assigns the queue, and
            // only then is any queue it made disposed.
            Stop();
            await Delivery;
            queue?.Dispose();
            queue = null;
            using (new CrashReportQueue(configuration, process, release, false)) ClearRuns();
        }
        else if (Configured && managed is null) Start();
        Log("crash_reporting_setting_changed", new { process, enabled });
    }

    private void Start()
    {
        lifetime.Dispose();
        lifetime = new();
        Directory.CreateDirectory(root);
        // Only GUID-named directories count as runs, newest first; with 23 runs the 3 oldest are
        // deleted and 20 kept for import.
        var previous = Directory.GetDirectories(root)
            .Where(path => Guid.TryParseExact(Path.GetFileName(path), "N", out _))
            .OrderByDescending(Directory.GetLastWriteTimeUtc)
            .ToArray();
        foreach (var path in previous.Skip(20)) DeleteRun(path);
        previous = [.. previous.Take(20)];
        // The new run is made after listing, so it is never among the runs imported now.
        currentRun = Path.Combine(root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(currentRun);
        File.WriteAllText(Path.Combine(currentRun, "run.json"),
            JsonSerializer.Serialize(new Run(release, DateTimeOffset.UtcNow)));
        try
        {
            native = new(Path.Combine(currentRun, "native"));
            managed = SentrySdk.Init(options =>
            {
                options.Dsn = "http://public@127.0.0.1:1/1";
                // Managed envelopes are written to this run's file instead of being sent, and a
                // later start imports them.
                options.Transport = new LocalTransport(Path.Combine(currentRun, "managed.envelope"));
                options.AutoSessionTracking = false;
                options.SendDefaultPii = false;
                options.MaxBreadcrumbs = 0;
                options.SendClientReports = false;
                options.EnableLogs = false;
                options.DisableUnobservedTaskExceptionCapture();
                options.DisableSystemDiagnosticsMetricsIntegration();
                options.DisableDiagnosticSourceIntegration();
                options.ShutdownTimeout = TimeSpan.FromSeconds(5);
                // Keeps only events with an exception whose mechanism says Handled == false;
                // returning null drops the rest.
                options.SetBeforeSend(sentryEvent =>
                {
                    if (sentryEvent.SentryExceptions?.Any(error => error.Mechanism?.Handled == false) != true) return null;
                    return sentryEvent;
                });
            });
            var token = lifetime.Token;
            // The token is read here, so a later Start that replaces lifetime does not change what
            // this task watches.
            Delivery = Task.Run(() => DeliverPreviousAsync(previous, token));
            Log("crash_reporting_started", new { process, release });
        }
        catch
        {
            // Stop disposes whatever was created and removes the empty run before the error is
            // rethrown.
            Stop();
            throw;
        }
    }

    private async Task DeliverPreviousAsync(string[] previous, CancellationToken ct)
    {
        try
        {
            // A 6-second wait precedes import; cancelling during it ends the task through the
            // cancellation filter.
            if (previous.Length > 0) await Task.Delay(TimeSpan.FromSeconds(6), ct);
            foreach (var path in previous)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    var metadata = Path.Combine(path, "run.json");
                    // Metadata over 4096 bytes counts as invalid data, which deletes the run.
                    if (new FileInfo(metadata).Length > 4096) throw new InvalidDataException("Invalid crash run metadata.");
                    var run = JsonSerializer.Deserialize<Run>(File.ReadAllText(metadata)) ?? throw new InvalidDataException("Missing crash run metadata.");
                    var managedPath = Path.Combine(path, "managed.envelope");
                    var nativeRoot = Path.Combine(path, "native", "cache");
                    var nativePath = Directory.Exists(nativeRoot)
                        ? Directory.GetFiles(nativeRoot, "*.envelope").FirstOrDefault() : null;
                    // A run with no envelope of either kind is skipped and only deleted once its
                    // start is over 7 days old.
                    if (!File.Exists(managedPath) && nativePath is null)
                    {
                        if (run.StartedAt < DateTimeOffset.UtcNow.AddDays(-7)) DeleteRun(path);
                        continue;
                    }
                    byte[] managedEnvelope = [];
                    // A bad managed envelope is ignored when a native one exists, so the native
                    // report still goes into the queue.
                    try { if (File.Exists(managedPath)) managedEnvelope = ReadEnvelope(managedPath); }
                    catch (InvalidDataException) when (nativePath is not null) { }
                    var nativeEnvelope = nativePath is null ? [] : ReadEnvelope(nativePath);
                    // Opened with the run's own release rather than the current one.
                    using var importing = new CrashReportQueue(configuration, process, run.Release, enabled: true);
                    // The report time is the managed envelope's write time, or the native one's
                    // when no managed file exists.
                    importing.Enqueue(managedEnvelope, nativeEnvelope, new(File.GetLastWriteTimeUtc(File.Exists(managedPath) ? managedPath : nativePath!)));
                    // The run is deleted only after its report is queued. On a caught failure other
                    // than invalid data it stays for the next start.
                    DeleteRun(path);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException or InvalidDataException)
                {
                    Log("crash_report_import_failed", new { process, errorType = ex.GetType().Name });
                    // Invalid metadata or envelopes stay invalid, so that run is deleted rather
                    // than retried on every start.
                    if (ex is InvalidDataException)
                        try { DeleteRun(path); }
                        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
                }
            }
            // After import, a queue for the current release sends pending reports; endpoint is
            // non-null because Start runs only when Configured.
            ct.ThrowIfCancellationRequested();
            queue = new(configuration, process, release, enabled: true);
            await queue.SendPendingAsync(endpoint!, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex) { Log("crash_report_startup_failed", new { process, errorType = ex.GetType().Name }); }
    }

    private static byte[] ReadEnvelope(string path)
    {
        using var stream = File.OpenRead(path);
        // Files over 1 MiB are rejected as invalid, and the checked cast guards the array size.
        if (stream.Length > 1024 * 1024) throw new InvalidDataException("Crash envelope exceeds the size limit.");
        var bytes = new byte[checked((int)stream.Length)];
        stream.ReadExactly(bytes);
        return bytes;
    }
    private void ClearRuns()
    {
        if (!Directory.Exists(root)) return;
        // Every subdirectory passes through DeleteRun's checks, so one not named as a GUID makes
        // this throw.
        foreach (var path in Directory.GetDirectories(root)) DeleteRun(path);
    }
    private void DeleteRun(string directory)
    {
        // Deletes only a directory named as a 32-digit GUID whose parent is root, compared
        // case-insensitively, confining recursive deletion to run directories.
        var full = Path.GetFullPath(directory);
        if (!Guid.TryParseExact(Path.GetFileName(full), "N", out _)
            || !string.Equals(Path.GetDirectoryName(full), Path.GetFullPath(root), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Invalid crash run directory.");
        Directory.Delete(full, recursive: true);
    }

    private void Stop()
    {
        // Cancelled first so delivery winds down before the SDK, native capture and queue are
        // disposed.
        lifetime.Cancel();
        managed?.Dispose(); managed = null;
        native?.Dispose(); native = null;
        queue?.Dispose(); queue = null;
        // The current run is kept only if it holds a managed or native envelope for the next
        // start; cleanup errors are logged, not thrown.
        if (currentRun is not null && Directory.Exists(currentRun))
        {
            try
            {
                var nativeRoot = Path.Combine(currentRun, "native", "cache");
                if (!File.Exists(Path.Combine(currentRun, "managed.envelope"))
                    && (!Directory.Exists(nativeRoot) || Directory.GetFiles(nativeRoot, "*.envelope").Length == 0))
                    DeleteRun(currentRun);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Log("crash_report_cleanup_failed", new { process, errorType = ex.GetType().Name }); }
        }
        currentRun = null;
    }
    public void Dispose()
    {
        // Repeated calls do nothing.
        if (disposed) return;
        disposed = true;
        Stop();
        // Delivery can still assign the queue after Stop, so it is awaited and the queue disposed
        // again, as SetEnabledAsync does.
        Delivery.GetAwaiter().GetResult();
        queue?.Dispose(); queue = null;
        lifetime.Dispose();
    }
    private void Log(string name, object fields)
    {
        // Logging failures from file access are swallowed so they never interrupt capture or
        // delivery.
        try { ClientLog.Write(configuration, name, fields); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
    private static Uri ParseDestination(string dsn)
    {
        // Accepts HTTPS, or HTTP only to a loopback host, with no query or fragment and a
        // user-info key of ASCII letters and digits only.
        if (!Uri.TryCreate(dsn, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback))
            || uri.Query.Length != 0 || uri.Fragment.Length != 0 || uri.UserInfo.Length == 0
            || !uri.UserInfo.All(char.IsAsciiLetterOrDigit))
            throw new InvalidDataException("Crash-report DSN must contain an HTTPS destination and public key.");
        var path = uri.AbsolutePath.TrimEnd('/'); var slash = path.LastIndexOf('/');
        var project = path[(slash + 1)..];
        if (project.Length == 0 || !project.All(char.IsAsciiDigit))
            throw new InvalidDataException("Crash-report DSN requires a numeric project ID.");
        return new UriBuilder(uri) { UserName = "", Password = "", Path = path[..slash] + "/api/" + project + "/envelope/", Query = "sentry_key=" + uri.UserInfo + "&sentry_version=7" }.Uri;
    }
    /// <summary>
    /// The contents of each run's run.json.
    /// </summary>
    private sealed record Run(string Release, DateTimeOffset StartedAt);
    private sealed class LocalTransport(string path) : ITransport
    {
        public async Task SendEnvelopeAsync(Envelope envelope, CancellationToken cancellationToken = default)
        {
            // Each envelope goes to a temporary file first and is then moved over the target, so
            // the file is never partly written and holds only the latest envelope.
            var temporary = path + ".tmp";
            try
            {
                await using (var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    await envelope.SerializeAsync(output, null, cancellationToken);
                    output.Flush(flushToDisk: true);
                }
                File.Move(temporary, path, overwrite: true);
            }
            finally { File.Delete(temporary); }
        }
    }
}
