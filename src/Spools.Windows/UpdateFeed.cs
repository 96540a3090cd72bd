using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;

namespace Spools.Windows;

/// <summary>
/// The update feed at the URL the build names in its "SpoolsUpdateFeed" metadata: a JSON document
/// {version, releaseNotes, installerUrl, sha256}. A build without one is a development build and
/// gets no updates.
/// </summary>
public sealed class UpdateFeed(string url) : IDisposable
{
    private readonly HttpClient http = new();

    public sealed record Available(Version Version, string ReleaseNotes);

    public sealed record Downloaded(Version Version, string InstallerPath);

    private sealed record Latest(Version Version, string ReleaseNotes, string InstallerUrl, string Sha256);

    public static UpdateFeed? FromBuild() => typeof(UpdateFeed).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .SingleOrDefault(attribute => attribute.Key == "SpoolsUpdateFeed")?.Value is { Length: > 0 } feed ? new(feed) : null;

    /// <summary>
    /// The feed's version with its notes when it is newer than this build, else null. Missing
    /// parts count as 0, so "1.2" equals 1.2.0.0.
    /// </summary>
    public async Task<Available?> CheckAsync(CancellationToken ct)
    {
        var latest = await ReadAsync(ct);
        return Full(latest.Version) > Full(typeof(UpdateFeed).Assembly.GetName().Version!)
            ? new(latest.Version, latest.ReleaseNotes) : null;
    }

    /// <summary>
    /// Downloads the feed's installer into directory. It is kept only when its SHA-256 matches the
    /// feed's; otherwise it is deleted and InvalidDataException is thrown.
    /// </summary>
    public async Task<Downloaded> DownloadAsync(string directory, CancellationToken ct)
    {
        var latest = await ReadAsync(ct);
        var source = new Uri(new Uri(url), latest.InstallerUrl);
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, Path.GetFileName(source.AbsolutePath) is { Length: > 0 } name ? name : "SpoolsSetup.exe");
        var partial = path + ".partial";
        try
        {
            using (var response = await http.GetAsync(source, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();
                await using var file = File.Create(partial);
                await response.Content.CopyToAsync(file, ct);
            }
            byte[] hash;
            await using (var file = File.OpenRead(partial)) hash = await SHA256.HashDataAsync(file, ct);
            if (!Convert.ToHexString(hash).Equals(latest.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The downloaded update does not match the checksum its feed publishes.");
            File.Move(partial, path, true);
        }
        finally { File.Delete(partial); }
        return new(latest.Version, path);
    }

    public void Dispose() => http.Dispose();

    private async Task<Latest> ReadAsync(CancellationToken ct)
        => await http.GetFromJsonAsync<Latest>(url, ClientConfiguration.Json, ct)
            ?? throw new InvalidDataException("The update feed is empty.");

    private static Version Full(Version value) => new(value.Major, value.Minor, Math.Max(0, value.Build), Math.Max(0, value.Revision));
}
