using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace Spools.Windows;

/// <summary>
/// Sends one command to the provider's pipe: the request is one JSON line, the reply is read to
/// EOF. With no provider listening it throws TimeoutException, IOException or
/// OperationCanceledException.
/// </summary>
public sealed class ProviderClient(ClientConfiguration configuration)
{
    /// <summary>
    /// Unless untimed is set, the exchange is also bounded by the pipe timeout of the
    /// configuration; otherwise only ct bounds it, as a stop that disconnects Drives needs.
    /// </summary>
    public async Task<ProviderReply> SendAsync(ProviderCommand command, CancellationToken ct, bool untimed = false)
    {
        using var bounded = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (!untimed) bounded.CancelAfter(TimeSpan.FromSeconds(configuration.PipeReadTimeoutSeconds));
        await using var pipe = new NamedPipeClientStream(".", configuration.PipeName, PipeDirection.InOut,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        await pipe.ConnectAsync(2000, bounded.Token);
        var request = JsonSerializer.Serialize(command, ProviderJson.Default.ProviderRequest) + "\n";
        await pipe.WriteAsync(Encoding.UTF8.GetBytes(request), bounded.Token);
        await pipe.FlushAsync(bounded.Token);
        using var reader = new StreamReader(pipe, new UTF8Encoding(false));
        var reply = await reader.ReadToEndAsync(bounded.Token);
        if (reply.Length == 0) throw new IOException("The provider closed the pipe without a reply.");
        return JsonSerializer.Deserialize(reply, ProviderJson.Default.ProviderReply)!;
    }
}
