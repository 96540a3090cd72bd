using System.Text.Json;

namespace Spools.Windows;

public sealed record ClientConfiguration(
    string ApiOrigin,
    string OAuthClientId,
    long CacheBytes,
    string? AccountOrigin = null,
    int PipeReadTimeoutSeconds = 120)
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static ClientConfiguration Load(string path)
    {
        var configuration = JsonSerializer.Deserialize<ClientConfiguration>(File.ReadAllText(path), Json)
            ?? throw new InvalidDataException("Missing Spools configuration.");
        if (!IsOrigin(configuration.ApiOrigin))
            throw new InvalidDataException("apiOrigin must be an HTTPS origin, or loopback HTTP for development.");
        if (configuration.AccountOrigin is not null && !IsOrigin(configuration.AccountOrigin))
            throw new InvalidDataException("accountOrigin must be an HTTPS origin, or loopback HTTP for development.");
        if (string.IsNullOrWhiteSpace(configuration.OAuthClientId)) throw new InvalidDataException("oauthClientId is required.");
        // The range is 1 MiB to 200 GB in decimal units.
        if (configuration.CacheBytes is < 1024 * 1024 or > 200_000_000_000)
            throw new InvalidDataException("cacheBytes must be between 1 MiB and 200 GB.");
        return configuration with
        {
            ApiOrigin = configuration.ApiOrigin.TrimEnd('/'),
            AccountOrigin = configuration.AccountOrigin?.TrimEnd('/')
        };
    }

    /// <summary>
    /// Plain HTTP is accepted only for loopback hosts. User info, query, fragment and any path
    /// beyond "/" are rejected.
    /// </summary>
    private static bool IsOrigin(string text) => Uri.TryCreate(text, UriKind.Absolute, out var uri) &&
        (uri.Scheme == Uri.UriSchemeHttps ||
            uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback) &&
        uri.AbsolutePath == "/" && uri.Query.Length == 0 && uri.Fragment.Length == 0 &&
        uri.UserInfo.Length == 0;

    /// <summary>
    /// The first 24 hex characters of a SHA-256 over the Windows user SID (the user name off
    /// Windows), the API origin and the client ID. Each user, server and client combination
    /// therefore gets its own pipe and data folder.
    /// </summary>
    public string Identity
    {
        get
        {
            // The Windows identity holds a token handle, so it is disposed once its SID is read.
            using var identity = OperatingSystem.IsWindows() ? System.Security.Principal.WindowsIdentity.GetCurrent() : null;
            var bytes = System.Text.Encoding.UTF8.GetBytes(
                $"{(identity is not null ? identity.User?.Value : Environment.UserName)}|{ApiOrigin}|{OAuthClientId}");
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes))[..24];
        }
    }

    public string PipeName => "Spools-" + Identity;

    public string DataDirectory => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "Spools", Identity);
}
