// Stand-in for the mod's cloud service: a small replacement, written from the mod's callers, that
// serves the /api/galribex/milsim endpoints over HTTPS on 127.0.0.1. State is kept in memory; packs,
// the base pack, match templates, flags and release files are served from the data folder.
// Pairing is a plain sign-in stand-in (a code is approved on /milsim/pair); the access endpoints are
// a licence server and always refuse.
//
//   dotnet run --project stubs/CloudService -- --port 5443 --data <folder> [--cert <pfx>]
//   (stubs/CloudService/make-cert.sh makes and trusts the certificate)
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var options = ParseArgs(args);
var port = int.Parse(options.GetValueOrDefault("port", "5443"));
var data = Path.GetFullPath(options.GetValueOrDefault("data", "cloud-data"));
var certPath = Path.GetFullPath(options.GetValueOrDefault("cert", ".cert/cloud-service.pfx"));
Directory.CreateDirectory(data);

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k => k.Listen(System.Net.IPAddress.Loopback, port,
    l => l.UseHttps(X509CertificateLoader.LoadPkcs12FromFile(certPath, ""))));
var app = builder.Build();
var state = new CloudState();
const string Api = "/api/galribex/milsim";

// ---- pairing (sign-in stand-in) ----
app.MapPost(Api + "/pairing/start", async (HttpRequest r) =>
{
    var body = await ReadJson(r);
    var code = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8);
    state.Pairings[code] = new Pairing { DeviceId = Str(body, "deviceId") };
    return Results.Json(new { pairingCode = code, pairingUrl = "/milsim/pair?code=" + code });
});
app.MapPost(Api + "/pairing/complete", async (HttpRequest r) =>
{
    var body = await ReadJson(r);
    if (!state.Pairings.TryGetValue(Str(body, "pairingCode"), out var p) || p.DeviceId != Str(body, "deviceId"))
        return Error(404, "PAIRING_CODE_UNKNOWN", "Unknown pairing code");
    if (p.Account == null) return Results.Ok();
    if (p.Token != null) return Error(409, "PAIRING_CODE_USED", "Pairing code already used");
    p.Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
    state.Tokens[p.Token] = p.Account;
    return Results.Json(new { deviceToken = p.Token, accountName = p.Account });
});
app.MapGet("/milsim/pair", (string code) => Results.Content(
    "<html><body><h1>Pair a game</h1><form method=post action=/milsim/pair>" +
    $"Code <input name=code value='{System.Net.WebUtility.HtmlEncode(code ?? "")}'> Account <input name=account>" +
    "<button>Approve</button></form></body></html>", "text/html"));
app.MapPost("/milsim/pair", async (HttpRequest r) =>
{
    var form = await r.ReadFormAsync();
    if (!state.Pairings.TryGetValue(form["code"].ToString().Trim().ToUpperInvariant(), out var p) || p.Account != null)
        return Results.Content("Unknown or already approved code", "text/plain", statusCode: 404);
    var account = form["account"].ToString().Trim();
    p.Account = account.Length == 0 ? "player" : account;
    return Results.Content("Approved for " + p.Account, "text/plain");
});

// The website's "revoke this device": every token of the account stops working.
app.MapPost("/website/devices/revoke", async (HttpRequest r) =>
{
    var account = Str(await ReadJson(r), "account");
    foreach (var token in state.Tokens.Where(t => t.Value == account).Select(t => t.Key).ToList()) state.Tokens.TryRemove(token, out _);
    return Results.Json(new { account });
});

// ---- access (licence server): always refuses ----
app.MapMethods(Api + "/access", new[] { "GET" }, () => Error(403, "ACCESS_REFUSED", "Access is not granted by this service"));
app.MapPost(Api + "/access/lease", () => Error(403, "ACCESS_REFUSED", "Access is not granted by this service"));
app.MapPost(Api + "/access/release", () => Error(403, "ACCESS_REFUSED", "Access is not granted by this service"));

// ---- profile sync ----
app.MapGet(Api + "/profile", (HttpRequest r) => Authed(r, a => Results.Json(state.Profile(a).Profile)));
app.MapGet(Api + "/profile/sync", (HttpRequest r) => Authed(r, a => Results.Json(state.Profile(a).Envelope())));
app.MapPut(Api + "/profile/sync", async (HttpRequest r) =>
{
    var body = await ReadJson(r);
    return Authed(r, a =>
    {
        lock (state)
        {
            var profile = state.Profile(a);
            if (body?["expectedRevision"]?.GetValue<long>() != profile.Revision)
                return Results.Json(new { code = "PROFILE_REVISION_CONFLICT", message = "Stale revision", latest = profile.Envelope() }, statusCode: 409);
            profile.Profile = body?["profile"]?.DeepClone() ?? new JsonObject();
            profile.Revision++;
            return Results.Json(profile.Envelope());
        }
    });
});

// ---- statistics ----
app.MapGet(Api + "/statistics/state", () => Results.Json(new { statisticsEpoch = state.StatisticsEpoch, cutoverUtc = state.StatisticsCutoverUtc }));
app.MapPut(Api + "/statistics", async (HttpRequest r) =>
{
    var body = await ReadJson(r);
    return Authed(r, a =>
    {
        if (body?["statisticsEpoch"]?.GetValue<int>() != state.StatisticsEpoch)
            return Error(409, "STATISTICS_EPOCH_MISMATCH", "Statistics epoch changed");
        state.Statistics[a] = body;
        return Results.Json(new { saved = true, revision = body?["revision"]?.GetValue<int>() ?? 0 });
    });
});
// The website's statistics page for an account.
app.MapGet("/website/statistics/{account}", (string account) =>
    state.Statistics.TryGetValue(account, out var stats) ? Results.Json(stats) : Error(404, "NO_STATISTICS", "No statistics uploaded"));
// The website's statistics reset: starts a new epoch.
app.MapPost("/admin/statistics/reset", () =>
{
    state.StatisticsEpoch++;
    state.StatisticsCutoverUtc = DateTime.UtcNow;
    state.Statistics.Clear();
    return Results.Json(new { statisticsEpoch = state.StatisticsEpoch });
});

// ---- maps ----
app.MapPost(Api + "/maps/discover", async (HttpRequest r) =>
{
    var body = await ReadJson(r);
    return Authed(r, a =>
    {
        var id = Str(body, "mapId");
        if (id.Length == 0) return Error(400, "MAP_ID_MISSING", "mapId is required");
        state.Maps[id] = body;
        return Results.Json(new { mapId = id, saved = true });
    });
});
app.MapPut(Api + "/maps/{mapId}/overview", async (HttpRequest r, string mapId) =>
{
    var png = await ReadBytes(r);
    return Authed(r, a =>
    {
        if (!state.Maps.ContainsKey(mapId)) return Error(404, "MAP_UNKNOWN", "Discover the map first");
        if (r.ContentType != "image/png" || !IsPng(png)) return Error(415, "NOT_PNG", "Overview must be a PNG");
        state.MapOverviews[mapId] = png;
        return Results.Json(new { mapId, bytes = png.Length });
    });
});

// The website's map list: discovered maps and whether each has an overview image.
app.MapGet("/website/maps", () => Results.Json(new { maps = state.Maps.Keys.Select(id => new { mapId = id, name = Str(state.Maps[id], "name"), hasOverview = state.MapOverviews.ContainsKey(id) }) }));

// ---- servers ----
app.MapPost(Api + "/server/heartbeat", async (HttpRequest r) =>
{
    var body = await ReadJson(r);
    return Authed(r, a =>
    {
        body["account"] = a;
        body["lastSeenAt"] = DateTime.UtcNow.ToString("O");
        state.Servers[Str(body, "deviceId")] = body;
        return Results.Json(new { ok = true });
    });
});
app.MapPost(Api + "/server/stop", async (HttpRequest r) =>
{
    var body = await ReadJson(r);
    return Authed(r, a => { state.Servers.TryRemove(Str(body, "deviceId"), out _); return Results.Json(new { ok = true }); });
});
app.MapGet(Api + "/servers", () =>
{
    var cutoff = DateTime.UtcNow.AddMinutes(-2);
    var live = state.Servers.Values.Where(s => DateTime.Parse(Str(s, "lastSeenAt")).ToUniversalTime() >= cutoff)
        .Select(s => new
        {
            serverName = Str(s, "serverName"), hostName = Str(s, "hostName"), levelName = Str(s, "levelName"),
            playerCount = s["playerCount"]?.GetValue<int>() ?? 0, gameStatus = Str(s, "gameStatus"), joinCode = Str(s, "joinCode"),
            modVersion = Str(s, "modVersion"), factions = s["factions"]?.DeepClone(), lastSeenAt = Str(s, "lastSeenAt"),
        });
    return Results.Json(new { servers = live });
});

// ---- join requests ----
// The website's "join" button: a signed-in account asks its paired game to join the listed server
// with this join code.
app.MapPost("/website/join_request", async (HttpRequest r) =>
{
    var body = await ReadJson(r);
    var code = Str(body, "joinCode");
    if (!state.Servers.Values.Any(s => Str(s, "joinCode") == code)) return Error(404, "SERVER_UNKNOWN", "No server with that join code");
    var request = new JoinRequest { Id = Interlocked.Increment(ref state.NextJoinId), JoinCode = code, Account = Str(body, "account") };
    state.JoinRequests[request.Id] = request;
    return Results.Json(new { requestId = request.Id });
});
app.MapPost(Api + "/join_request/claim", (HttpRequest r) => Authed(r, a =>
{
    lock (state)
    {
        var request = state.JoinRequests.Values.OrderBy(j => j.Id)
            .FirstOrDefault(j => j.Resolution == null && j.ClaimToken == null && j.Account == a);
        if (request == null) return Results.Json(new { pending = false });
        request.ClaimToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
        var server = state.Servers.Values.FirstOrDefault(s => Str(s, "joinCode") == request.JoinCode) ?? new JsonObject();
        return Results.Json(new { pending = true, requestId = request.Id, claimToken = request.ClaimToken, serverName = Str(server, "serverName"), joinCode = request.JoinCode });
    }
}));
app.MapPost(Api + "/join_request/dispatch", async (HttpRequest r) =>
{
    var body = await ReadJson(r);
    return Authed(r, a => ClaimedRequest(body, out var j) ? Results.Json(new { dispatched = j.Dispatched = true }) : Error(409, "JOIN_CLAIM_LOST", "The claim is no longer held"));
});
app.MapPost(Api + "/join_request/resolve", async (HttpRequest r) =>
{
    var body = await ReadJson(r);
    return Authed(r, a =>
    {
        if (!ClaimedRequest(body, out var j)) return Error(409, "JOIN_CLAIM_LOST", "The claim is no longer held");
        j.Resolution = Str(body, "resolution");
        return Results.Json(new { requestId = j.Id, resolution = j.Resolution });
    });
});
app.MapGet("/website/join_request/{id}", (long id) =>
    state.JoinRequests.TryGetValue(id, out var j) ? Results.Json(new { requestId = j.Id, dispatched = j.Dispatched, resolution = j.Resolution }) : Results.NotFound());

// ---- packs, base pack, match templates (files in the data folder) ----
app.MapGet(Api + "/packs", (HttpRequest r, long? id, string slug) => Authed(r, a =>
{
    var packs = ListPacks();
    if (id == null && slug == null)
        return Results.Json(new { packs = packs.Select(p => p.Info) });
    var pack = packs.FirstOrDefault(p => id != null ? (long)p.Info["id"] == id : (string)p.Info["slug"] == slug);
    return pack == null ? Error(404, "PACK_UNKNOWN", "No such pack") : Results.Text(File.ReadAllText(pack.Path), "application/json");
}));
app.MapGet(Api + "/base-pack", () => ServeFile(Path.Combine(data, "base-pack.json")));
app.MapGet(Api + "/games", (HttpRequest r) => Authed(r, a => ServeFile(Path.Combine(data, "games.json"))));

// ---- match records ----
app.MapPut(Api + "/matches/{id}", async (HttpRequest r, string id) =>
{
    var raw = await ReadBytes(r);
    return Authed(r, a =>
    {
        JsonNode record;
        try { record = JsonNode.Parse(raw); } catch (JsonException) { return Error(400, "RECORD_INVALID", "Not JSON"); }
        var match = state.Matches.GetOrAdd(a + "/" + id, _ => new MatchRecord { Account = a, Id = id });
        lock (match)
        {
            var revision = record?["recordRevision"]?.GetValue<long>() ?? 0;
            if (revision < match.Revision) return Error(409, "RECORD_STALE", "A newer revision is stored");
            match.Revision = revision;
            match.Record = raw;
            match.Finished = record?["endedAtUtc"] is JsonValue ended && ended.ToString().Length > 0 || Str(record, "status") is "finished" or "ended" or "abandoned";
            return Results.Json(new { recordRevision = match.Revision, contentHash = Sha256(raw), indexState = "indexed" });
        }
    });
});
app.MapPut(Api + "/matches/{id}/map", async (HttpRequest r, string id) =>
{
    var png = await ReadBytes(r);
    return Authed(r, a =>
    {
        if (!state.Matches.TryGetValue(a + "/" + id, out var match)) return Error(404, "MATCH_UNKNOWN", "Upload the record first");
        if (!IsPng(png)) return Error(415, "NOT_PNG", "The map must be a PNG");
        match.Map = png;
        return Results.Json(new { matchId = id, bytes = png.Length });
    });
});
app.MapPost(Api + "/matches/{id}/heartbeat", (HttpRequest r, string id) => Authed(r, a =>
    state.Matches.TryGetValue(a + "/" + id, out var match)
        ? Results.Json(new { matchId = id, lastHeartbeatAt = (match.LastHeartbeat = DateTime.UtcNow).ToString("O") })
        : Error(404, "MATCH_UNKNOWN", "No such match")));
app.MapGet(Api + "/matches/inventory", (HttpRequest r, int? limit, string cursor) => Authed(r, a =>
{
    var all = state.Matches.Values.Where(m => m.Account == a).OrderBy(m => m.Id, StringComparer.Ordinal).ToList();
    int start = int.TryParse(cursor, out var c) ? c : 0, take = Math.Clamp(limit ?? 200, 1, 200);
    var page = all.Skip(start).Take(take).Select(m => new { matchId = m.Id, isFinished = m.Finished, hasMap = m.Map != null, recordRevision = m.Revision, contentHash = Sha256(m.Record), indexState = "indexed" });
    return Results.Json(new { items = page, nextCursor = start + take < all.Count ? (start + take).ToString() : "" });
}));

// ---- flags ----
app.MapGet(Api + "/flags", () =>
{
    var dir = Path.Combine(data, "flags");
    var flags = Directory.Exists(dir)
        ? Directory.GetFiles(dir, "*.png").Select(f => Path.GetFileNameWithoutExtension(f)).OrderBy(c => c)
            .Select(c => new { code = c, name = File.Exists(Path.Combine(dir, c + ".txt")) ? File.ReadAllText(Path.Combine(dir, c + ".txt")).Trim() : c, imageUrl = "" })
        : Enumerable.Empty<object>();
    return Results.Json(new { flags });
});
app.MapGet(Api + "/flags/{code}", (string code) =>
    code.All(char.IsLetterOrDigit) && File.Exists(Path.Combine(data, "flags", code + ".png"))
        ? Results.File(File.ReadAllBytes(Path.Combine(data, "flags", code + ".png")), "image/png")
        : Results.NotFound());

// ---- release manifest and files ----
// release/release.json: {version, channel, notes, publicInSeconds, dll, assets, assetsVersion,
// assetsMinModVersion, assetsHandheldDigest}; sizes and SHA-256 are computed from the files unless
// the publisher stated a dllSha256/assetsSha256 there.
app.MapGet(Api + "/release", (HttpRequest r) =>
{
    var dir = Path.Combine(data, "release");
    var path = Path.Combine(dir, "release.json");
    if (!File.Exists(path)) return Error(404, "NO_RELEASE", "No release is published");
    var release = JsonNode.Parse(File.ReadAllText(path));
    var root = $"https://{r.Host}/files/release/";
    var manifest = new JsonObject
    {
        ["version"] = Str(release, "version"), ["channel"] = Str(release, "channel"), ["notes"] = Str(release, "notes"),
        ["publicInSeconds"] = release?["publicInSeconds"]?.GetValue<long>() ?? 0,
    };
    foreach (var (key, prefix) in new[] { ("dll", "dll"), ("assets", "assets") })
    {
        var name = Str(release, key);
        if (name.Length == 0 || !File.Exists(Path.Combine(dir, name))) continue;
        var bytes = File.ReadAllBytes(Path.Combine(dir, name));
        manifest[prefix + "Url"] = root + Uri.EscapeDataString(name);
        manifest[prefix + "Sha256"] = Str(release, prefix + "Sha256") is { Length: > 0 } stated ? stated : Sha256(bytes);
        manifest[prefix + "Size"] = bytes.LongLength;
    }
    manifest["assetsVersion"] = Str(release, "assetsVersion");
    manifest["assetsMinModVersion"] = Str(release, "assetsMinModVersion");
    manifest["assetsHandheldDigest"] = Str(release, "assetsHandheldDigest");
    return Results.Text(manifest.ToJsonString(), "application/json");
});
app.MapGet("/files/release/{name}", (string name) =>
{
    var path = Path.Combine(data, "release", Path.GetFileName(name));
    return File.Exists(path) && Path.GetFileName(name) != "release.json" ? Results.File(File.ReadAllBytes(path), "application/octet-stream") : Results.NotFound();
});

Console.WriteLine($"Cloud service on https://127.0.0.1:{port} (data {data})");
app.Run();

IResult Authed(HttpRequest r, Func<string, IResult> handle)
{
    var auth = r.Headers.Authorization.ToString();
    var token = auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth.Substring(7).Trim() : r.Headers["X-Device-Token"].ToString();
    if (string.IsNullOrEmpty(token)) return Error(401, "AUTH_TOKEN_MISSING", "Pair this game first");
    return state.Tokens.TryGetValue(token, out var account) ? handle(account) : Error(401, "AUTH_TOKEN_INVALID", "Unknown device token");
}

bool ClaimedRequest(JsonNode body, out JoinRequest request)
{
    request = null;
    var id = body?["requestId"]?.GetValue<long>() ?? 0;
    return state.JoinRequests.TryGetValue(id, out request) && request.Resolution == null &&
        request.ClaimToken != null && request.ClaimToken == Str(body, "claimToken");
}

List<PackFile> ListPacks()
{
    var dir = Path.Combine(data, "packs");
    if (!Directory.Exists(dir)) return new List<PackFile>();
    return Directory.GetFiles(dir, "*.json").OrderBy(f => f, StringComparer.Ordinal).Select((f, i) =>
    {
        var pack = JsonNode.Parse(File.ReadAllText(f));
        var loadouts = pack?["loadouts"] ?? pack;
        var slug = Path.GetFileNameWithoutExtension(f);
        var info = new JsonObject
        {
            ["id"] = (long)(i + 1), ["slug"] = slug, ["name"] = Str(pack, "name") is { Length: > 0 } n ? n : slug,
            ["displayName"] = Str(pack, "displayName") is { Length: > 0 } d ? d : slug,
            ["revision"] = File.GetLastWriteTimeUtc(f).Ticks / TimeSpan.TicksPerSecond,
            ["factionCount"] = (loadouts?["factions"] as JsonArray)?.Count ?? (loadouts?["factions"] as JsonObject)?.Count ?? 0,
            ["loadoutCount"] = (loadouts?["presets"] as JsonArray)?.Count ?? 0,
            ["updatedAtUtc"] = File.GetLastWriteTimeUtc(f).ToString("O"),
            ["mine"] = false, ["editable"] = false, ["subscribed"] = true, ["ownerName"] = "", ["visibility"] = "public",
        };
        return new PackFile(f, info);
    }).ToList();
}

IResult ServeFile(string path) => File.Exists(path) ? Results.Text(File.ReadAllText(path), "application/json") : Error(404, "NOT_FOUND", "Not published");

static IResult Error(int status, string code, string message) => Results.Json(new { code, error = message, message }, statusCode: status);
static async Task<JsonNode> ReadJson(HttpRequest r) { var bytes = await ReadBytes(r); return bytes.Length == 0 ? null : JsonNode.Parse(bytes); }
static async Task<byte[]> ReadBytes(HttpRequest r) { using var ms = new MemoryStream(); await r.Body.CopyToAsync(ms); return ms.ToArray(); }
static string Str(JsonNode node, string name) => node?[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
static string Sha256(byte[] bytes) => bytes == null ? "" : Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
static bool IsPng(byte[] b) => b.Length > 8 && b[0] == 0x89 && b[1] == (byte)'P' && b[2] == (byte)'N' && b[3] == (byte)'G';
static Dictionary<string, string> ParseArgs(string[] args)
{
    var result = new Dictionary<string, string>();
    for (int i = 0; i + 1 < args.Length; i += 2) result[args[i].TrimStart('-')] = args[i + 1];
    return result;
}

record PackFile(string Path, JsonObject Info);

sealed class Pairing { public string DeviceId, Account, Token; }
sealed class JoinRequest { public long Id; public string JoinCode, Account, ClaimToken, Resolution; public bool Dispatched; }
sealed class MatchRecord { public string Account, Id; public long Revision; public byte[] Record, Map; public bool Finished; public DateTime LastHeartbeat; }
sealed class StoredProfile
{
    public long Revision;
    public JsonNode Profile = new JsonObject { ["schemaVersion"] = 3, ["profileKind"] = "milsim-loadouts", ["exportedAtUtc"] = DateTime.UtcNow.ToString("O"), ["modVersion"] = "", ["loadouts"] = new JsonObject() };
    public string SourceDeviceId = "";
    public object Envelope() => new
    {
        syncVersion = 1, profile = Profile, revision = Revision, sourceDeviceId = SourceDeviceId,
        contentHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Profile.ToJsonString()))).ToLowerInvariant(),
    };
}
sealed class CloudState
{
    public readonly ConcurrentDictionary<string, Pairing> Pairings = new();
    public readonly ConcurrentDictionary<string, string> Tokens = new();
    public readonly ConcurrentDictionary<string, StoredProfile> Profiles = new();
    public readonly ConcurrentDictionary<string, JsonNode> Statistics = new();
    public readonly ConcurrentDictionary<string, JsonNode> Maps = new();
    public readonly ConcurrentDictionary<string, byte[]> MapOverviews = new();
    public readonly ConcurrentDictionary<string, JsonNode> Servers = new();
    public readonly ConcurrentDictionary<long, JoinRequest> JoinRequests = new();
    public readonly ConcurrentDictionary<string, MatchRecord> Matches = new();
    public long NextJoinId;
    public int StatisticsEpoch = 1;
    public DateTime? StatisticsCutoverUtc;
    public StoredProfile Profile(string account) => Profiles.GetOrAdd(account, _ => new StoredProfile());
}
