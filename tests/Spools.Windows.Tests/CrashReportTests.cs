/*
 * Tests crash-report handling. CrashReportPrivacy.Prepare must reduce an envelope to one unhandled
 * event with the exception message and the user removed, and must refuse anything else.
 * CrashReportQueue stores an envelope on disk, then sends its prepared form to the StubServer's
 * envelope endpoint and deletes it. Envelope builds the three-line input (header, item header,
 * event) and is shared with ProviderTests.
 */
using System.Text;
using Spools.Stubs.Server;

namespace Spools.Windows.Tests;

public sealed class CrashReportTests
{
    /// <summary>
    /// The same id fills both ID placeholders, and HANDLED becomes the mechanism flag. Extra text
    /// is appended after the event line to add another item.
    /// </summary>
    internal static byte[] Envelope(Guid id, bool handled = false, string extra = "") => Encoding.UTF8.GetBytes((
        """{"event_id":"ID"}""" + "\n" + """{"type":"event"}""" + "\n" +
        """{"event_id":"ID","platform":"csharp","user":{"email":"me@example.com"},"exception":{"values":[{"type":"System.InvalidOperationException","value":"secret","mechanism":{"handled":HANDLED}}]}}""" +
        "\n").Replace("ID", id.ToString()).Replace("HANDLED", handled ? "true" : "false") + extra);

    [Fact]
    public void PrivacyKeepsOneUnhandledEventAndNothingElse()
    {
        var prepared = Encoding.UTF8.GetString(CrashReportPrivacy.Prepare(Envelope(Guid.NewGuid()), "spools-windows@1.0", "app", DateTimeOffset.UtcNow));
        Assert.Contains("\"handled\":false", prepared);
        // The exception value and the user's email address must both be stripped from the event.
        Assert.DoesNotContain("secret", prepared);
        Assert.DoesNotContain("example.com", prepared);
        // An extra attachment item makes the whole envelope invalid rather than being dropped.
        Assert.Throws<InvalidDataException>(() => CrashReportPrivacy.Prepare(
            Envelope(Guid.NewGuid(), extra: """{"type":"attachment"}""" + "\nbytes"), "spools-windows@1.0", "app", DateTimeOffset.UtcNow));
        // An event whose mechanism is handled is refused, so only unhandled crashes pass.
        Assert.Throws<InvalidDataException>(() => CrashReportPrivacy.Prepare(
            Envelope(Guid.NewGuid(), handled: true), "spools-windows@1.0", "app", DateTimeOffset.UtcNow));
    }

    [Fact]
    public async Task QueuedReportIsSentPreparedAndLeavesTheQueue()
    {
        await using var server = await StubServer.StartAsync();
        var configuration = SignInTests.Configuration(server);
        try
        {
            var envelope = Envelope(Guid.NewGuid());
            var capturedAt = DateTimeOffset.UtcNow;
            // The queue is disposed before the checks below, so its files are released before its
            // folder is listed.
            using (var queue = new CrashReportQueue(configuration, "provider", "spools-windows@1.0", true))
            {
                queue.Enqueue(envelope, default, capturedAt);
                await queue.SendPendingAsync(new($"{server.Origin}/api/1/envelope/?sentry_key=public&sentry_version=7"), default);
            }
            // The server must receive exactly the bytes that Prepare gives for the same release,
            // the name "provider" and the same capture time. Sending therefore applies Prepare
            // with the queue's own name.
            Assert.Equal(CrashReportPrivacy.Prepare(envelope, "spools-windows@1.0", "provider", capturedAt), Assert.Single(server.State.CrashEnvelopes));
            // The sent report's file is removed from the queue's folder for this name.
            Assert.Empty(Directory.GetFiles(Path.Combine(configuration.DataDirectory, "crash-reports", "provider")));
        }
        finally { Directory.Delete(configuration.DataDirectory, true); }
    }
}
