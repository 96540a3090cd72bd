// Stand-in for the Spools cloud service, used for local runs and tests: sign-in, Drives and usage,
// the namespace (snapshot, changes, commands), signed range reads, editing proxies, crash
// envelopes and the update feed. Uploads are in Uploads.cs.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

namespace Spools.Stubs.Server;

/// <summary>An error answered as {code, message, error:{code, message}} with this HTTP status.</summary>
sealed class ApiError(int status, string code, string message) : Exception(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
}

static partial class Routes
{
    sealed record Command(string Id, string Kind, long? BaseVersion, ServerNode? Node, string? TargetNodeId);
    sealed record ProxyRequest(string? DriveId, string[]? FileVersionIds);

    public static void Map(WebApplication app, ServerState state)
    {
        app.Use(async (context, next) =>
        {
            try
            {
                if (context.Request.Path.StartsWithSegments("/api/organizations") && !Authorized(state, context.Request.Headers.Authorization.ToString()))
                    throw new ApiError(401, "unauthorized", "Sign in again.");
                await next();
            }
            catch (ApiError error) when (!context.Response.HasStarted)
            {
                context.Response.StatusCode = error.Status;
                await context.Response.WriteAsJsonAsync(new { code = error.Code, message = error.Message, error = new { code = error.Code, message = error.Message } });
            }
        });
        MapSignIn(app, state);
        var api = app.MapGroup("/api/organizations/{org}/storage");
        app.MapGet("/api/organizations", () =>
        {
            lock (state.Gate) return new { organizations = state.Organizations.Values.Select(item => new { item.Id, item.Name }).ToArray() };
        });
        api.MapGet("/desktop/drives", (string org) =>
        {
            lock (state.Gate)
            {
                Organization(state, org);
                return new { drives = state.Drives.Values.Where(drive => drive.OrganizationId == org)
                    .Select(drive => new { drive.Id, drive.OrganizationId, drive.Name, drive.MountName, drive.Permission }).ToArray() };
            }
        });
        api.MapGet("/usage", (string org) =>
        {
            lock (state.Gate) return new { usage = new { limitBytes = Organization(state, org).LimitBytes, usedBytes = state.UsedBytes(org) } };
        });
        api.MapGet("/desktop/nodes", (string org, string? driveId) =>
        {
            lock (state.Gate)
            {
                var drive = DriveFor(state, org, driveId);
                return new { items = state.NodesOf(drive.Id), cursor = drive.Cursor };
            }
        });
        api.MapGet("/desktop/nodes/{nodeId}", (string org, string nodeId, string? driveId) =>
        {
            lock (state.Gate) return new { node = NodeIn(state, DriveFor(state, org, driveId), nodeId) };
        });
        api.MapGet("/desktop/changes", (string org, string? driveId, long after = 0, int limit = 500) =>
        {
            lock (state.Gate)
            {
                Organization(state, org);
                if (driveId is null || !state.Drives.TryGetValue(driveId, out var drive) || drive.OrganizationId != org)
                    return new { items = Array.Empty<ServerNode>(), latestCursor = after, nextCursor = after, cursorExpired = false, accessChanged = true };
                if (after < 0 || after > drive.Cursor)
                    return new { items = Array.Empty<ServerNode>(), latestCursor = drive.Cursor, nextCursor = drive.Cursor, cursorExpired = true, accessChanged = false };
                // Items are the current states of the nodes changed after "after", at most limit of
                // them; nextCursor is the last change taken in.
                var ids = new List<string>();
                var next = after;
                foreach (var (cursor, id) in drive.Changes.Where(change => change.Cursor > after))
                {
                    if (!ids.Contains(id))
                    {
                        if (ids.Count >= Math.Clamp(limit, 1, 1000)) break;
                        ids.Add(id);
                    }
                    next = cursor;
                }
                return new { items = ids.Select(id => state.Nodes[id]).ToArray(), latestCursor = drive.Cursor, nextCursor = next, cursorExpired = false, accessChanged = false };
            }
        });
        api.MapPost("/desktop/commands", (string org, string? driveId, Command command) =>
        {
            lock (state.Gate) return new { node = Apply(state, DriveFor(state, org, driveId, edit: true), command) };
        });
        api.MapGet("/versions/{versionId}/read-url", (HttpRequest request, string org, string versionId, string? driveId) =>
        {
            lock (state.Gate)
            {
                var version = VersionIn(state, DriveFor(state, org, driveId), versionId);
                var expires = DateTimeOffset.UtcNow.AddHours(1);
                return new { read = new { url = state.Sign(Origin(request), "/blobs/" + version.Id, expires), expiresAt = expires } };
            }
        });
        api.MapGet("/versions/{versionId}/chunks", (string org, string versionId, string? driveId) =>
        {
            lock (state.Gate)
            {
                var version = VersionIn(state, DriveFor(state, org, driveId), versionId);
                return new { chunks = version.Chunks.Select((hash, ordinal) => new { hash, lengthBytes = ServerState.ChunkLength(version.Size, ordinal) }).ToArray() };
            }
        });
        app.MapGet("/blobs/{versionId}", async (HttpContext context, string versionId) =>
        {
            ServerVersion? version;
            lock (state.Gate)
            {
                if (!state.SignatureValid(context.Request.Path, context.Request.Query["exp"], context.Request.Query["sig"]))
                    throw new ApiError(403, "signature_invalid", "The signed URL is invalid or expired.");
                version = state.Versions.GetValueOrDefault(versionId) ?? throw new ApiError(404, "version_not_found", "No such file version.");
            }
            // Only one byte range is served, always as 206; anything else is 416.
            var total = version.Size;
            long from = -1, to = -1;
            if (RangeHeaderValue.TryParse(context.Request.Headers.Range.ToString(), out var range) && range.Unit == "bytes" && range.Ranges.Count == 1)
            {
                var item = range.Ranges.Single();
                (from, to) = item.From is { } start ? (start, Math.Min(item.To ?? total - 1, total - 1)) : (Math.Max(0, total - (item.To ?? 0)), total - 1);
            }
            // A request with no Range header, or with several ranges, also ends here as 416,
            // whereas HTTP servers normally answer it with 200 and the whole body.
            if (from < 0 || from > to || from >= total)
            {
                context.Response.StatusCode = 416;
                context.Response.Headers.ContentRange = $"bytes */{total}";
                return;
            }
            byte[] bytes;
            lock (state.Gate)
            {
                bytes = state.ReadRange(version, from, to - from + 1);
                state.RangeBytesServed += bytes.Length;
            }
            context.Response.StatusCode = 206;
            context.Response.ContentType = "application/octet-stream";
            context.Response.ContentLength = bytes.Length;
            context.Response.Headers.ContentRange = $"bytes {from}-{to}/{total}";
            await context.Response.Body.WriteAsync(bytes);
        });
        // A video version is queued the first time it is asked for and ready after that; a ready
        // proxy is a signed read of the original bytes. Versions not in the Drive are left out.
        api.MapPost("/proxies", (HttpRequest request, string org, ProxyRequest body) =>
        {
            lock (state.Gate)
            {
                var drive = DriveFor(state, org, body.DriveId);
                if (body.FileVersionIds is not { Length: <= 100 }) throw new ApiError(400, "invalid_request", "Ask for 1 to 100 file versions.");
                var expires = DateTimeOffset.UtcNow.AddHours(1);
                return new
                {
                    proxies = body.FileVersionIds.Distinct().Where(id => state.Versions.TryGetValue(id, out var version) && version.DriveId == drive.Id).Select(id =>
                    {
                        var version = state.Versions[id];
                        var name = state.Nodes.GetValueOrDefault(version.NodeId)?.Name ?? "";
                        var extension = Path.GetExtension(name).ToLowerInvariant();
                        if (extension is not (".m4v" or ".mkv" or ".mov" or ".mp4" or ".mxf"))
                            return new { fileVersionId = id, status = "failed", url = (string?)null, byteSize = (long?)null, expiresAt = (DateTimeOffset?)null, proxyManifestId = (string?)null, failureCode = (string?)"unsupported_media" };
                        if (state.ProxiesRequested.Add(id))
                            return new { fileVersionId = id, status = "queued", url = (string?)null, byteSize = (long?)null, expiresAt = (DateTimeOffset?)null, proxyManifestId = (string?)null, failureCode = (string?)null };
                        return new { fileVersionId = id, status = "ready", url = (string?)state.Sign(Origin(request), "/blobs/" + id, expires), byteSize = (long?)version.Size, expiresAt = (DateTimeOffset?)expires, proxyManifestId = (string?)("pxm_" + id), failureCode = (string?)null };
                    }).ToArray()
                };
            }
        });
        app.MapPost("/api/{project}/envelope", async (HttpRequest request, string project) =>
        {
            // Any non-empty sentry_key and any project are accepted, and only a key in the query
            // string counts. Sentry checks the key against the project and also accepts it from an
            // X-Sentry-Auth header.
            if (string.IsNullOrEmpty(request.Query["sentry_key"])) throw new ApiError(401, "unauthorized", "sentry_key is required.");
            using var body = new MemoryStream();
            await request.Body.CopyToAsync(body);
            state.AddEnvelope(body.ToArray());
            return new { id = Guid.NewGuid().ToString("N") };
        });
        app.MapGet("/updates/latest.json", (HttpRequest request) => new
        {
            version = state.FeedVersion, releaseNotes = state.FeedNotes, installerUrl = Origin(request) + "/updates/installer",
            sha256 = state.AdvertisedSha256 ?? Convert.ToHexStringLower(SHA256.HashData(state.Installer))
        });
        app.MapGet("/updates/installer", () => Results.File(state.Installer, "application/octet-stream"));
        MapUploads(api, app, state);
    }

    /// <summary>
    /// Authorization code with PKCE (S256) for the seed's client id and a loopback redirect_uri;
    /// authorize approves at once. Refresh rotates both tokens. Refusals are 400 {error:"invalid_grant"}.
    /// </summary>
    static void MapSignIn(WebApplication app, ServerState state)
    {
        app.MapGet("/oauth/authorize", (HttpRequest request) =>
        {
            var query = request.Query;
            string? redirect = query["redirect_uri"], challenge = query["code_challenge"];
            if (query["response_type"] != "code" || query["client_id"] != state.OAuthClientId || query["code_challenge_method"] != "S256" ||
                string.IsNullOrEmpty(challenge) || !Uri.TryCreate(redirect, UriKind.Absolute, out var uri) || uri.Scheme != "http" || !uri.IsLoopback)
                return Results.Text("Invalid authorization request.", statusCode: 400);
            var code = RandomNumberGenerator.GetHexString(32, true);
            lock (state.Gate) state.Codes[code] = (state.OAuthClientId, redirect!, challenge, DateTime.UtcNow.AddMinutes(5));
            return Results.Redirect(QueryHelpers.AddQueryString(redirect!, new Dictionary<string, string?> { ["code"] = code, ["state"] = query["state"] }));
        });
        app.MapPost("/oauth/token", async (HttpRequest request) =>
        {
            if (!request.HasFormContentType) return Results.Json(new { error = "invalid_request" }, statusCode: 400);
            var form = await request.ReadFormAsync();
            string? clientId = form["client_id"];
            lock (state.Gate)
            {
                if (form["grant_type"] == "authorization_code")
                {
                    var verifier = form["code_verifier"].ToString();
                    var expected = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                    // RFC 7636 requires a verifier of 43 to 128 unreserved characters, but only
                    // the lower bound is checked here.
                    if (!state.Codes.Remove(form["code"].ToString(), out var code) || code.Expires < DateTime.UtcNow || code.ClientId != clientId ||
                        code.RedirectUri != form["redirect_uri"] || verifier.Length < 43 || expected != code.Challenge)
                        return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
                }
                else if (form["grant_type"] == "refresh_token")
                {
                    if (!state.RefreshTokens.Remove(form["refresh_token"].ToString(), out var old) || (clientId is not null && clientId != old.ClientId))
                        return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
                    state.AccessTokens.Remove(old.AccessToken);
                    clientId = old.ClientId;
                }
                else return Results.Json(new { error = "unsupported_grant_type" }, statusCode: 400);
                string access = RandomNumberGenerator.GetHexString(48, true), refresh = RandomNumberGenerator.GetHexString(48, true);
                state.AccessTokens[access] = (refresh, DateTime.UtcNow.AddHours(1));
                state.RefreshTokens[refresh] = (access, clientId!);
                // RFC 6749 requires a token response to carry Cache-Control: no-store, and this
                // reply sets no such header.
                return Results.Json(new { access_token = access, token_type = "Bearer", expires_in = 3600, refresh_token = refresh });
            }
        });
        app.MapPost("/oauth/revoke", async (HttpRequest request) =>
        {
            var token = request.HasFormContentType ? (await request.ReadFormAsync())["token"].ToString() : "";
            lock (state.Gate)
            {
                if (state.AccessTokens.Remove(token, out var access)) state.RefreshTokens.Remove(access.RefreshToken);
                if (state.RefreshTokens.Remove(token, out var refresh)) state.AccessTokens.Remove(refresh.AccessToken);
            }
            return Results.Ok();
        });
    }

    static bool Authorized(ServerState state, string header)
    {
        lock (state.Gate)
            return header.StartsWith("Bearer ", StringComparison.Ordinal) && state.AccessTokens.TryGetValue(header[7..], out var token) && token.Expires > DateTime.UtcNow;
    }

    /// <summary>
    /// Applies one namespace command, once per command id (a repeat returns the stored node).
    /// Creates take the client's node id; every other kind needs baseVersion == metadataVersion
    /// and adds 1 to it.
    /// </summary>
    static ServerNode Apply(ServerState state, ServerDrive drive, Command command)
    {
        if (state.Commands.TryGetValue(command.Id ?? "", out var done)) return done;
        if (string.IsNullOrEmpty(command.Id) || command.Node is not { } node) throw new ApiError(400, "invalid_request", "A command needs an id and a node.");
        var now = DateTime.UtcNow;
        ServerNode result;
        if (command.Kind is "createFolder" or "createFile")
        {
            if (string.IsNullOrEmpty(node.Id) || state.Nodes.ContainsKey(node.Id)) throw new ApiError(409, "conflict", "This node id is already used.");
            if (command.Kind == "createFile" && node.SizeBytes is > 0) throw new ApiError(400, "contents_required", "Publish a file with contents through an upload.");
            CheckPlace(state, drive, node.Id, node.ParentId, node.Name);
            var folder = command.Kind == "createFolder";
            result = state.Put(new ServerNode(node.Id, drive.Id, node.ParentId, folder ? "folder" : "file", node.Name, 1, null, folder ? null : 0, now, now, false));
        }
        else
        {
            var current = NodeIn(state, drive, node.Id);
            if (command.BaseVersion != current.MetadataVersion) throw new ApiError(409, "conflict", "The item changed on the server.");
            var next = command.Kind switch
            {
                "rename" => current with { Name = node.Name },
                "move" => current with { ParentId = node.ParentId },
                "trash" => current with { Deleted = true },
                "restore" => current with { Deleted = false, ParentId = node.ParentId },
                _ => throw new ApiError(400, "unsupported_kind", $"Unknown command kind {command.Kind}.")
            };
            if (command.Kind == "trash" && state.Nodes.Values.Any(item => item.ParentId == current.Id && !item.Deleted))
                throw new ApiError(409, "folder_not_empty", "The folder is not empty.");
            if (!next.Deleted) CheckPlace(state, drive, current.Id, next.ParentId, next.Name);
            result = state.Put(next with { MetadataVersion = current.MetadataVersion + 1, UpdatedAt = now });
        }
        state.CommandsApplied++;
        return state.Commands[command.Id] = result;
    }

    /// <summary>A valid name, a live parent folder in the Drive (null = top level), no cycle, and no live sibling of that name ignoring case.</summary>
    static void CheckPlace(ServerState state, ServerDrive drive, string? id, string? parentId, string? name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > 255 || name.Contains('/') || name is "." or "..")
            throw new ApiError(400, "invalid_name", "Invalid name.");
        for (var ancestor = parentId; ancestor is not null; ancestor = state.Nodes[ancestor].ParentId)
        {
            if (!state.Nodes.TryGetValue(ancestor, out var folder) || folder.DriveId != drive.Id || folder.Kind != "folder" || folder.Deleted)
                throw new ApiError(409, "parent_not_found", "The folder is not available.");
            if (ancestor == id) throw new ApiError(409, "invalid_move", "A folder cannot move into itself.");
        }
        if (state.Child(drive.Id, parentId, name) is { } other && other.Id != id)
            throw new ApiError(409, "name_conflict", "An item with this name already exists.");
    }

    static ServerOrganization Organization(ServerState state, string org) =>
        state.Organizations.GetValueOrDefault(org) ?? throw new ApiError(404, "organization_not_found", "No such organization.");

    static ServerDrive DriveFor(ServerState state, string org, string? driveId, bool edit = false)
    {
        Organization(state, org);
        if (driveId is null || !state.Drives.TryGetValue(driveId, out var drive) || drive.OrganizationId != org)
            throw new ApiError(404, "drive_not_found", "No such Drive.");
        if (edit && drive.Permission is not ("edit" or "manage")) throw new ApiError(403, "forbidden", "This Drive is read-only.");
        return drive;
    }

    static ServerNode NodeIn(ServerState state, ServerDrive drive, string? nodeId) =>
        nodeId is not null && state.Nodes.TryGetValue(nodeId, out var node) && node.DriveId == drive.Id ? node
            : throw new ApiError(404, "node_not_found", "No such item.");

    static ServerVersion VersionIn(ServerState state, ServerDrive drive, string versionId) =>
        state.Versions.TryGetValue(versionId, out var version) && version.DriveId == drive.Id ? version
            : throw new ApiError(404, "version_not_found", "No such file version.");

    static string Origin(HttpRequest request) => $"{request.Scheme}://{request.Host}";
}
