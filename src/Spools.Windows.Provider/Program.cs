/*
 * Runs a per-user background provider process. It takes a config path, makes sure only one copy
 * runs by holding an exclusive lock file, and then runs a ProviderHost's polling loop alongside a
 * named-pipe server. Each pipe connection carries one newline-terminated JSON request, which is
 * handed to the host or, for "shutdown", answered directly, and gets one JSON reply. The lifetime
 * token stops both loops once either ends, and the linked stopped source lets any connection end
 * the accept loop. The exit code is 2 for bad arguments, 0 for a normal stop or an already-running
 * copy, and 1 when a failure is caught and logged.
 */
using Spools.Windows;
using Spools.Windows.Provider;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

internal class Program
{
    private static int Main(string[] args)
    {
        // Blocks on the async body so that its integer result becomes the process exit code.
        return MainAsync(args).GetAwaiter().GetResult();
    }

    private static async Task<int> MainAsync(string[] args)
    {
        // Only the exact form "--config <path>" is accepted. Anything else returns 2 before any
        // file is touched.
        if (args.Length != 2 || args[0] != "--config")
            return 2;

        var configuration = ClientConfiguration.Load(Path.GetFullPath(args[1]));
        // The data directory must exist before the lock file can be created inside it.
        Directory.CreateDirectory(configuration.DataDirectory);
        FileStream singleInstance;
        try
        {
            // The stream stays open until the using block below ends, so the exclusive share holds
            // for the whole life of the process.
            singleInstance = new FileStream(
                Path.Combine(configuration.DataDirectory, "provider.lock"),
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None);
        }
        catch (IOException exception) when ((exception.HResult & 0xFFFF) is 32 or 33 || OperatingSystem.IsLinux() && exception.HResult == 11)
        {
            // FileShare.None makes the open fail while another copy holds the lock file. Win32
            // codes 32 and 33 (sharing and lock violation), or on Linux errno 11 (EWOULDBLOCK from
            // the lock), mean that copy is running, so this one exits with success.
            return 0;
        }

        using (singleInstance)
        using (new CrashReporting(configuration, "provider"))
        using (var lifetime = new CancellationTokenSource())
        {
            try
            {
            // The host is disposed only after the inner finally has awaited both loops, so nothing
            // still running uses a disposed host.
            await using var host = new ProviderHost(configuration);
            var polling = host.PollAsync(lifetime.Token);
            var server = ServeAsync(configuration, host, lifetime.Token);
            try
            {
                // Awaiting the task that finished first rethrows its fault. If polling ends, even
                // without an error, that counts as a failure. If the server ends normally, for
                // example after a shutdown request, the process stops cleanly.
                var completed = await Task.WhenAny(server, polling);
                await completed;
                if (completed == polling)
                    throw new IOException("Background Drive synchronization stopped unexpectedly.");
            }
            finally
            {
                // Cancels whichever loop is still running and waits for it. Only cancellations
                // caused here are swallowed, so a real fault from that loop still reaches the
                // outer catch.
                lifetime.Cancel();
                try { await Task.WhenAll([server, polling]); }
                catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
            }

            ClientLog.Write(configuration, "provider_stopped", new { });
            return 0;
            }
            catch (Exception exception)
            {
                ClientLog.Write(configuration, "provider_failed", new
                {
                    type = exception.GetType().Name,
                    exception.Message,
                });
                return 1;
            }
        }
    }

    /// <summary>
    /// Accepts connections one at a time and serves each one on the thread pool, so several
    /// requests can be in flight at once. A connection cancels the linked stopped source to end
    /// this loop without cancelling ct.
    /// </summary>
    private static async Task ServeAsync(ClientConfiguration configuration, ProviderHost host, CancellationToken ct)
    {
        using var stopped = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var connections = new List<Task>();
        try
        {
            while (!host.Stopping && !stopped.IsCancellationRequested)
            {
                // MaxAllowedServerInstances lets a new instance wait for the next client while
                // earlier instances are still serving. CurrentUserOnly limits clients to the same
                // user.
                var pipe = new NamedPipeServerStream(
                    configuration.PipeName,
                    PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte,
                    PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                try
                {
                    // If the wait is cancelled or fails, no connection task owns this pipe yet, so
                    // it is disposed here before rethrowing.
                    await pipe.WaitForConnectionAsync(stopped.Token);
                }
                catch
                {
                    await pipe.DisposeAsync();
                    throw;
                }
                // Pruning finished tasks keeps the list from growing over a long run.
                connections.RemoveAll(connection => connection.IsCompleted);
                connections.Add(Task.Run(() => ServeConnectionAsync(configuration, host, pipe, stopped, ct)));
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
        }
        finally
        {
            // Runs on every exit path and waits for in-flight connections. A cancellation from
            // stopped alone ends the loop normally, but one from ct propagates to the caller.
            await Task.WhenAll(connections);
        }
    }

    /// <summary>
    /// Reads one request, produces one reply and writes it back. The read, the wait for the host
    /// and the write and flush are each limited by PipeReadTimeoutSeconds and end early when
    /// stopped or ct is cancelled. This method owns the pipe and disposes it.
    /// </summary>
    private static async Task ServeConnectionAsync(
        ClientConfiguration configuration,
        ProviderHost host,
        NamedPipeServerStream pipe,
        CancellationTokenSource stopped,
        CancellationToken ct)
    {
        await using (pipe)
        {
            try
            {
                using var reader = new StreamReader(
                    pipe,
                    new UTF8Encoding(false),
                    false,
                    4096,
                    true);
                var builder = new StringBuilder();
                var buffer = new char[4096];
                // The request is one JSON line: it ends at its newline, since a pipe client cannot
                // half-close, or when a read returns zero characters.
                while (true)
                {
                    int count;
                    // When the read completes synchronously, no linked source or timer is created.
                    var read = reader.ReadAsync(buffer);
                    if (!read.IsCompletedSuccessfully)
                    {
                        using var readCancellation =
                            CancellationTokenSource.CreateLinkedTokenSource(
                                stopped.Token,
                                ct);
                        // With PipeReadTimeoutSeconds at 30, a client that sends nothing is
                        // abandoned after 30 s. WaitAsync only stops the waiting; it does not
                        // cancel the underlying read.
                        readCancellation.CancelAfter(
                            TimeSpan.FromSeconds(configuration.PipeReadTimeoutSeconds));
                        count = await read.AsTask()
                            .WaitAsync(readCancellation.Token);
                    }
                    else
                    {
                        count = read.GetAwaiter().GetResult();
                    }
                    if (count == 0)
                        break;
                    builder.Append(buffer, 0, count);
                    // Only the chunk just read is searched. That is enough, since earlier chunks
                    // contained no newline.
                    if (Array.IndexOf(buffer, '\n', 0, count) >= 0)
                        break;
                }

                var json = builder.ToString();
                Task<ProviderReply> work;
                var shutdown = false;
                try
                {
                    // A JSON null literal deserializes to null and is turned into a bad-request
                    // error. Malformed JSON throws, and the catch below handles it.
                    var request = JsonSerializer.Deserialize(
                        json,
                        ProviderJson.Default.ProviderRequest) ??
                        throw new IOException("Bad Drive request.");
                    if (request.Action == "shutdown")
                    {
                        // Once its reply is sent, this ends the accept loop and cancels other
                        // in-flight requests through stopped.Token.
                        shutdown = true;
                        work = Task.FromResult(ProviderReply.Ok());
                    }
                    else
                    {
                        // The host gets stopped.Token, so a shutdown from another connection
                        // cancels its work. WaitAsync(ct) stops the wait when the process lifetime
                        // ends.
                        work = host.ExecuteAsync(request, stopped.Token)
                            .WaitAsync(ct);
                    }
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    // Parse errors, and exceptions thrown synchronously by ExecuteAsync, become a
                    // failure reply carrying the message instead of closing the connection
                    // silently.
                    work = Task.FromResult(ProviderReply.Fail(exception.Message));
                }

                ProviderReply reply;
                if (!work.IsCompletedSuccessfully)
                {
                    using var replyCancellation =
                        CancellationTokenSource.CreateLinkedTokenSource(
                            stopped.Token,
                            ct);
                    replyCancellation.CancelAfter(
                        TimeSpan.FromSeconds(configuration.PipeReadTimeoutSeconds));
                    // A timeout here throws an OperationCanceledException that is not from ct. It
                    // is logged below, and the client gets no reply. A host fault becomes a
                    // failure reply.
                    try { reply = await work.WaitAsync(replyCancellation.Token); }
                    catch (Exception exception) when (exception is not OperationCanceledException) { reply = ProviderReply.Fail(exception.Message); }
                }
                else
                {
                    reply = work.GetAwaiter().GetResult();
                }
                // leaveOpen is true, so the pipe is still disposed only by the await using above.
                using var writer = new StreamWriter(
                    pipe,
                    new UTF8Encoding(false),
                    4096,
                    true);
                var write = writer.WriteAsync(
                    JsonSerializer.Serialize(reply, ProviderJson.Default.ProviderReply));
                if (!write.IsCompletedSuccessfully)
                {
                    using var writeCancellation =
                        CancellationTokenSource.CreateLinkedTokenSource(
                            stopped.Token,
                            ct);
                    writeCancellation.CancelAfter(
                        TimeSpan.FromSeconds(configuration.PipeReadTimeoutSeconds));
                    await write.WaitAsync(writeCancellation.Token);
                }
                else
                {
                    write.GetAwaiter().GetResult();
                }
                // StreamWriter buffers its output, so this flush pushes the reply into the pipe
                // before stopped may be cancelled below.
                var flush = writer.FlushAsync();
                if (!flush.IsCompletedSuccessfully)
                {
                    using var flushCancellation =
                        CancellationTokenSource.CreateLinkedTokenSource(
                            stopped.Token,
                            ct);
                    flushCancellation.CancelAfter(
                        TimeSpan.FromSeconds(configuration.PipeReadTimeoutSeconds));
                    await flush.WaitAsync(flushCancellation.Token);
                }
                else
                {
                    flush.GetAwaiter().GetResult();
                }
                // A shutdown, or a successful stop or stopForUpdate, ends the accept loop once its
                // reply is sent, and with it the process.
                if (shutdown || host.Stopping)
                    await stopped.CancelAsync();
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                // Failures of other kinds land here and the connection closes without a reply.
                // These include a read, reply, write or flush timeout, and cancellation through
                // stopped.
                ClientLog.Write(configuration, "pipe_failed", new
                {
                    type = exception.GetType().Name,
                    exception.Message,
                });
            }
        }
    }
}
