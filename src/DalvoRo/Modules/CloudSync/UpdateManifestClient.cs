using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;

namespace DalvoRo.Modules.CloudSync;

/// <summary>
/// Fetches the release manifest from the configured service and keeps it for a few minutes, so
/// the mod updater and the asset module share one fetch. Files named by the manifest are only
/// fetched over HTTPS.
/// </summary>
internal static class UpdateManifestClient
{
    internal const string ReleasePath = "/api/galribex/milsim/release";
    private static readonly TimeSpan CacheLifetime = TimeSpan.FromMinutes(5);
    private static readonly HttpClient Http = CreateClient();
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private static readonly object Gate = new();
    private static GalriBexUpdateManifest _cached;
    private static string _cachedFor = "";
    private static bool _cachedFromPublic;
    private static DateTime _cachedAtUtc = DateTime.MinValue;
    private static volatile string _lastError = "";
    private static volatile bool _lastFetchUsedPublicFallback;

    /// <summary>Why the last fetch returned null; empty after a success.</summary>
    internal static string LastError => _lastError;

    /// <summary>The last manifest came from the public channel after the account one was refused.</summary>
    internal static bool LastFetchUsedPublicFallback => _lastFetchUsedPublicFallback;

    /// <summary>
    /// Forgets the kept manifest, e.g. after a pairing or service change.
    /// </summary>
    internal static void Invalidate()
    {
        lock (Gate)
        {
            _cached = null;
            _cachedFor = "";
            _cachedAtUtc = DateTime.MinValue;
        }
    }

    /// <summary>
    /// The manifest for the context's device; force skips the kept copy. When the account request
    /// is refused (401/403), the refusal is reported to cloud sync and, with whenNeeded, the public
    /// manifest is returned instead. Null when nothing could be fetched.
    /// </summary>
    internal static async Task<GalriBexUpdateManifest> FetchAsync(bool force, bool whenNeeded, UpdateRequestContext context)
    {
        if (context == null) { _lastError = "no request context"; return null; }
        string key = context.Root + "|" + context.Token;
        lock (Gate)
        {
            if (!force && _cached != null && _cachedFor == key && DateTime.UtcNow - _cachedAtUtc < CacheLifetime)
            {
                _lastFetchUsedPublicFallback = _cachedFromPublic;
                return _cached;
            }
        }
        try
        {
            using var request = Request(context, true);
            using HttpResponseMessage response = await Http.SendAsync(request).ConfigureAwait(false);
            string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (context.IsPaired && response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                GalriBexCloudSyncModule.HandleUpdateAuthRejected(response, body, context);
                if (!whenNeeded)
                {
                    _lastError = "account release refused (HTTP " + (int)response.StatusCode + ")";
                    return null;
                }
                GalriBexUpdateManifest fallback = await FetchPublicAsync(context).ConfigureAwait(false);
                if (fallback != null) Keep(key, fallback, true, context);
                return fallback;
            }
            GalriBexUpdateManifest manifest = Parse(response, body);
            if (manifest == null) return null;
            _lastFetchUsedPublicFallback = false;
            Keep(key, manifest, false, context);
            return manifest;
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        {
            _lastError = Short(error.Message);
            return null;
        }
    }

    /// <summary>
    /// The manifest of the public channel, fetched without the device token.
    /// </summary>
    internal static async Task<GalriBexUpdateManifest> FetchPublicAsync(UpdateRequestContext context)
    {
        if (context == null) { _lastError = "no request context"; return null; }
        try
        {
            using var request = Request(context, false);
            using HttpResponseMessage response = await Http.SendAsync(request).ConfigureAwait(false);
            string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            GalriBexUpdateManifest manifest = Parse(response, body);
            if (manifest != null) _lastFetchUsedPublicFallback = true;
            return manifest;
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        {
            _lastError = Short(error.Message);
            return null;
        }
    }

    /// <summary>
    /// Accepts only an absolute https address with a host and no user information.
    /// </summary>
    internal static bool TryResolveDownloadUrl(string value, out Uri url)
    {
        url = null;
        if (string.IsNullOrWhiteSpace(value) || !Uri.TryCreate(value.Trim(), UriKind.Absolute, out var candidate)) return false;
        if (candidate.Scheme != Uri.UriSchemeHttps || string.IsNullOrEmpty(candidate.Host) || !string.IsNullOrEmpty(candidate.UserInfo)) return false;
        url = candidate;
        return true;
    }

    /// <summary>
    /// The file's SHA-256 equals the expected 64-digit hex value (either case). A missing or
    /// malformed expectation never matches.
    /// </summary>
    internal static bool MatchesSha256(string path, string expected)
    {
        if (string.IsNullOrWhiteSpace(expected) || expected.Length != 64) return false;
        foreach (char c in expected) if (!Uri.IsHexDigit(c)) return false;
        using FileStream stream = File.OpenRead(path);
        string actual = Convert.ToHexString(SHA256.HashData(stream));
        return string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
    }

    private static HttpRequestMessage Request(UpdateRequestContext context, bool authenticated)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, context.Resolve(ReleasePath));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (authenticated) context.ApplyAuth(request);
        return request;
    }

    private static GalriBexUpdateManifest Parse(HttpResponseMessage response, string body)
    {
        if (!response.IsSuccessStatusCode)
        {
            _lastError = "HTTP " + (int)response.StatusCode + ": " + CloudErrorPolicy.Summary(body);
            return null;
        }
        GalriBexUpdateManifest manifest = JsonSerializer.Deserialize<GalriBexUpdateManifest>(body, Json);
        if (manifest == null)
        {
            _lastError = "empty release manifest";
            return null;
        }
        _lastError = "";
        return manifest;
    }

    /// <summary>
    /// A result that arrives after the identity changed is not kept.
    /// </summary>
    private static void Keep(string key, GalriBexUpdateManifest manifest, bool fromPublic, UpdateRequestContext context)
    {
        if (!context.IsCurrent) return;
        lock (Gate)
        {
            _cached = manifest;
            _cachedFor = key;
            _cachedFromPublic = fromPublic;
            _cachedAtUtc = DateTime.UtcNow;
        }
    }

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        string version = typeof(Core).Assembly.GetName().Version?.ToString() ?? "0.0.0";
        client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("GalriBex-Mod", version));
        return client;
    }

    private static string Short(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "no details";
        value = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return value.Length > 160 ? value.Substring(0, 160) + "..." : value;
    }
}
