/*
 * Tests UpdateFeed against the server's /updates/latest.json, whose version, notes, installer
 * bytes and advertised SHA-256 are set through server.State. The version check is relative to the
 * assembly that contains UpdateFeed, and downloads go into a temporary directory that is deleted
 * afterwards.
 */
using System.Security.Cryptography;
using Spools.Stubs.Server;

namespace Spools.Windows.Tests;

public sealed class UpdateFeedTests
{
    [Fact]
    public async Task CheckFindsOnlyANewerVersion()
    {
        await using var server = await StubServer.StartAsync();
        using var feed = new UpdateFeed(server.Origin + "/updates/latest.json");
        var current = typeof(UpdateFeed).Assembly.GetName().Version!;
        // Raising the running assembly's minor version, for example 1.4 to 1.5.0, guarantees a
        // newer release.
        server.State.FeedVersion = $"{current.Major}.{current.Minor + 1}.0";
        server.State.FeedNotes = "Faster uploads.";
        var available = await feed.CheckAsync(CancellationToken.None);
        Assert.Equal(new Version(current.Major, current.Minor + 1, 0), available?.Version);
        Assert.Equal("Faster uploads.", available?.ReleaseNotes);
        // An equal version {Major}.{Minor} must give null, so only a strictly newer version
        // counts.
        server.State.FeedVersion = $"{current.Major}.{current.Minor}";
        Assert.Null(await feed.CheckAsync(CancellationToken.None));
    }

    [Fact]
    public async Task DownloadKeepsOnlyAnInstallerMatchingTheFeed()
    {
        await using var server = await StubServer.StartAsync();
        using var feed = new UpdateFeed(server.Origin + "/updates/latest.json");
        var directory = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var downloaded = await feed.DownloadAsync(directory, CancellationToken.None);
            // The saved installer must match the served bytes exactly.
            Assert.Equal(server.State.Installer, await File.ReadAllBytesAsync(downloaded.InstallerPath));
            File.Delete(downloaded.InstallerPath);
            // Advertising the hash of different bytes must make the download throw
            // InvalidDataException and leave nothing behind; the earlier file is deleted first so
            // the empty-directory check means something.
            server.State.AdvertisedSha256 = Convert.ToHexString(SHA256.HashData("another installer"u8));
            await Assert.ThrowsAsync<InvalidDataException>(() => feed.DownloadAsync(directory, CancellationToken.None));
            Assert.Empty(Directory.GetFiles(directory));
        }
        finally { Directory.Delete(directory, true); }
    }
}
