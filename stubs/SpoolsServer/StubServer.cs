// Stand-in for the Spools cloud service, used for local runs and tests. It keeps everything in
// memory (ServerState, filled from seed.json) and does the real work of the routes the client calls.
//
// Start: `dotnet run --project stubs/SpoolsServer -- --urls http://127.0.0.1:5080 [--seed path]`, or
// in a test `await using var server = await StubServer.StartAsync();` (server.Origin, server.State).
//
// Errors: the HTTP status with {"code", "message", "error": {"code", "message"}}, so the code reads
// at top level or as error.code. OAuth refusals are {"error": "invalid_grant"}; batch items that
// fail are {"ok": false, "error": {"status", "code", "message"}}. A missing or unknown Bearer token
// on /api/organizations/... is 401 "unauthorized". Codes: unauthorized, forbidden (view Drive),
// organization_not_found, drive_not_found, node_not_found, version_not_found, upload_not_found,
// conflict, name_conflict, parent_not_found, folder_not_empty, invalid_move, invalid_name,
// contents_required, storage_quota_exceeded (402), upload_completed, chunk_exists, chunk_mismatch,
// checksum_mismatch, signature_invalid (403), invalid_request, invalid_part, invalid_chunk_list.
//
// ServerState members for tests (every one takes the state's lock):
//   Organization(id).LimitBytes (settable), UsedBytes(org); Drive(id) with settable Permission and
//   Chunked (what upload-options answers) and Cursor; RemoveDrive(id); Node(id), NodesOf(driveId),
//   Purge(id) (deleted for good); NodeAt(driveId, "Projects/a.txt") (live nodes, names ignoring case); FileBytes(driveId, path),
//   ReadVersion(versionId); ChangeNode(id, node => node with {...}) and WriteFile(driveId, path,
//   bytes) change the server as another client would (metadataVersion + 1, a new change cursor);
//   ExpireAccessTokens() (the client refreshes), EndSessions() (the refresh is refused too);
//   CrashEnvelopes; FeedVersion, FeedNotes, Installer, AdvertisedSha256 (null = the installer's own);
//   OAuthClientId; counters ChunkBytesReceived, ChunksReceived (chunk PUTs stored),
//   PartBytesReceived (whole-file part PUTs), RangeBytesServed, UploadsPublished, CommandsApplied.
//
// Routes (org = /api/organizations/{org}/storage):
//   GET /oauth/authorize, POST /oauth/token, POST /oauth/revoke; GET /api/organizations;
//   GET org/desktop/drives, org/usage, org/desktop/nodes?driveId=, org/desktop/nodes/{id}?driveId=,
//   org/desktop/changes?driveId=&after=&limit=; POST org/desktop/commands?driveId=;
//   GET org/versions/{v}/read-url?driveId=, org/versions/{v}/chunks?driveId=; GET /blobs/{v} (signed,
//   Range only, 206); POST org/proxies; GET org/upload-options?driveId=; POST org/uploads,
//   org/uploads/batch, org/uploads/chunked/batch, org/uploads/complete?driveId=,
//   org/uploads/chunked/complete?driveId=; GET org/uploads/{s}; POST org/uploads/{s}/abort,
//   org/uploads/{s}/part-urls, org/uploads/{s}/chunks (GET too), org/uploads/{s}/chunk-urls,
//   org/uploads/{s}/chunks/complete; PUT /upload-parts/{s}/{n} and /upload-chunks/{s}/{ordinal}
//   (signed); POST /api/{project}/envelope/?sentry_key=; GET /updates/latest.json, /updates/installer.
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace Spools.Stubs.Server;

public sealed class StubServer : IAsyncDisposable
{
    readonly WebApplication app;

    StubServer(WebApplication app, ServerState state, string origin) => (this.app, State, Origin) = (app, state, origin);

    /// <summary>http://127.0.0.1:port, without a trailing slash.</summary>
    public string Origin { get; }
    public ServerState State { get; }

    /// <summary>Given a state (another server's State), serves it instead of a new one from the seed: a restart.</summary>
    public static async Task<StubServer> StartAsync(string url = "http://127.0.0.1:0", string? seedPath = null, ServerState? state = null)
    {
        var app = Build([], seedPath, quiet: true, state);
        app.Urls.Add(url);
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return new(app, app.Services.GetRequiredService<ServerState>(), address.TrimEnd('/'));
    }

    internal static WebApplication Build(string[] args, string? seedPath, bool quiet, ServerState? state = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        if (quiet) builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(options => options.Limits.MaxRequestBodySize = null);
        state ??= ServerState.Load(seedPath ?? builder.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json"));
        builder.Services.AddSingleton(state);
        var app = builder.Build();
        Routes.Map(app, state);
        return app;
    }

    public async ValueTask DisposeAsync()
    {
        await app.StopAsync();
        await app.DisposeAsync();
    }
}

static class Program
{
    static void Main(string[] args) => StubServer.Build(args, null, quiet: false).Run();
}
