/*
 * Turns short flag codes into Unity textures, fetching image bytes off the main thread and
 * building GPU textures on it. A call to GetTexture or Prefetch marks a code as loading. A
 * background task then reads the disk cache or downloads from a custom URL, a community service
 * URL or a CDN template, checks the size and header dimensions, and queues the bytes. Update runs
 * each frame on the main thread; it uploads at most one queued image, shrinks it, builds a
 * fixed-size cloth texture and stores both in a 64-entry least-recently-used cache. Failures go
 * into a per-code backoff table guarded by FlagStateLock, and a community catalogue is refreshed
 * every 15 minutes, applied in Update and saved to disk.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using DalvoRo.Modules.CloudSync;
using DalvoRo.Modules.Diagnostics;
using UnityEngine;

namespace DalvoRo.Modules.Milsim
{
    internal static class MilsimFlags
    {
        /// <summary>
        /// ResolveDownloadUrl fills the {0} slot only for codes that have no custom or community
        /// URL, so "de" ends in /de.png.
        /// </summary>
        private const string CdnUrlTemplate = "https://flagcdn.com/w320/{0}.png";
        /// <summary>
        /// Fallback when ConfigureCommunityService gets a value that is not an absolute URI. It has
        /// no trailing slash because paths are appended with a leading slash.
        /// </summary>
        private const string DefaultCommunityServiceUrl = "https://www.community-service.example";
        private const string CommunityCatalogPath = "/api/galribex/milsim/flags";
        /// <summary>
        /// Cap of 8 MiB (8,388,608 bytes), checked on cached files, on the declared Content-Length,
        /// on the streamed download and on the final byte array.
        /// </summary>
        private const int MaxFlagDownloadBytes = 8 * 1024 * 1024;
        /// <summary>
        /// Checked twice: on the header before queueing, and on the decoded texture after
        /// LoadImage.
        /// </summary>
        private const int MaxSourceFlagDimension = 8192;
        /// <summary>
        /// 12,582,912 pixels, so 4096x3072 passes exactly while 4096x4096 is rejected even though
        /// both of its sides are under 8192.
        /// </summary>
        private const long MaxSourceFlagPixels = 12L * 1024L * 1024L;
        /// <summary>
        /// Longest side kept after DownsampleForRuntime; a 2048x1024 source is stored at 1024x512.
        /// </summary>
        private const int MaxRetainedFlagDimension = 1024;
        /// <summary>
        /// Size of the LRU cache in _textures; once it is full, the next new code evicts the code
        /// with the lowest use tick.
        /// </summary>
        private const int MaxCachedFlagTextures = 64;
        /// <summary>
        /// Caps decodes and uploads per frame, so a burst of arrivals is spread over several frames
        /// instead of stalling one.
        /// </summary>
        private const int MaxTextureUploadsPerFrame = 1;
        private const string InsurgentsFlagUrl = "https://static.wikia.nocookie.net/squad_gamepedia/images/e/e4/Insurgents_Flag.PNG?format=original";
        /// <summary>
        /// Size of the cloth render target. ClothKey includes both sizes and ClothAlgorithmVersion,
        /// so changing any of them gives new cache keys.
        /// </summary>
        private const int ClothWidth = 768;
        private const int ClothHeight = 512;
        private const int ClothAlgorithmVersion = 1;
        /// <summary>
        /// Also the wait after a failed refresh, because the next refresh time is set before the
        /// request starts.
        /// </summary>
        private static readonly TimeSpan CommunityRefreshInterval = TimeSpan.FromMinutes(15);
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        /// <summary>
        /// Mirrors the length of _readyQueue for the diagnostics gauge. It is raised with
        /// Interlocked before each enqueue and lowered on each dequeue.
        /// </summary>
        private static int _readyQueueCount;
        private static string _cacheDirectory;
        private static string _communityCatalogCachePath;
        /// <summary>
        /// Set on the main thread when a refresh starts and cleared in the background task's
        /// finally, so Update and ConfigureCommunityService don't start a second refresh while one
        /// runs.
        /// </summary>
        private static bool _communityCatalogLoading;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first Update or ConfigureCommunityService call
        /// begins a refresh.
        /// </summary>
        private static DateTime _nextCommunityRefreshUtc;
        private static string _communityServiceUrl = DefaultCommunityServiceUrl;

        /// <summary>
        /// Fixed image URLs that take priority over community and CDN resolution; lookups ignore
        /// case.
        /// </summary>
        private static readonly Dictionary<string, string> CustomUrls =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["ins"] = InsurgentsFlagUrl,
            };

        /// <summary>
        /// Always shown first in Catalog. Its empty code is the no-flag choice, so GetFlagName("")
        /// returns "No flag (tag panel)".
        /// </summary>
        private static readonly (string code, string name)[] BaseCatalog =
        {
            ("", "No flag (tag panel)"),

            ("ua", "Ukraine"),
            ("ru", "Russia"),
            ("us", "United States"),
            ("ins", "Insurgents"),

            // Europe (EU / adjacent)
            ("de", "Germany"),
            ("fr", "France"),
            ("gb", "United Kingdom"),
            ("pl", "Poland"),
            ("it", "Italy"),
            ("es", "Spain"),
            ("nl", "Netherlands"),
            ("se", "Sweden"),
            ("no", "Norway"),
            ("fi", "Finland"),
            ("dk", "Denmark"),
            ("cz", "Czechia"),
            ("at", "Austria"),
            ("ch", "Switzerland"),
            ("be", "Belgium"),
            ("pt", "Portugal"),
            ("gr", "Greece"),
            ("tr", "Turkey"),

            // Americas
            ("ca", "Canada"),
            ("mx", "Mexico"),
            ("br", "Brazil"),
            ("ar", "Argentina"),

            // Asia-Pacific
            ("au", "Australia"),
            ("nz", "New Zealand"),
            ("jp", "Japan"),
            ("kr", "South Korea"),
            ("cn", "China"),
            ("in", "India"),

            // Middle East / Africa
            ("il", "Israel"),
            ("iq", "Iraq"),
            ("ir", "Iran"),
            ("sy", "Syria"),
            ("af", "Afghanistan"),
            ("sa", "Saudi Arabia"),
            ("eg", "Egypt"),
            ("za", "South Africa"),

            // Eastern Europe / Balkans
            ("rs", "Serbia"),
            ("hr", "Croatia"),
            ("ro", "Romania"),
            ("hu", "Hungary"),
            ("sk", "Slovakia"),
            ("lt", "Lithuania"),
            ("lv", "Latvia"),
            ("ee", "Estonia"),
            ("ge", "Georgia"),
            ("kz", "Kazakhstan"),
            ("by", "Belarus"),
            ("un", "United Nations"),

            // Europe
            ("al", "Albania"),
            ("am", "Armenia"),
            ("az", "Azerbaijan"),
            ("ba", "Bosnia and Herzegovina"),
            ("bg", "Bulgaria"),
            ("cy", "Cyprus"),
            ("ie", "Ireland"),
            ("is", "Iceland"),
            ("xk", "Kosovo"),
            ("li", "Liechtenstein"),
            ("lu", "Luxembourg"),
            ("md", "Moldova"),
            ("me", "Montenegro"),
            ("mk", "North Macedonia"),
            ("mt", "Malta"),
            ("si", "Slovenia"),

            // Asia / Middle East
            ("ae", "United Arab Emirates"),
            ("bh", "Bahrain"),
            ("jo", "Jordan"),
            ("kg", "Kyrgyzstan"),
            ("kw", "Kuwait"),
            ("lb", "Lebanon"),
            ("om", "Oman"),
            ("ps", "Palestine"),
            ("qa", "Qatar"),
            ("tj", "Tajikistan"),
            ("tm", "Turkmenistan"),
            ("uz", "Uzbekistan"),
            ("ye", "Yemen"),
            ("bd", "Bangladesh"),
            ("bn", "Brunei"),
            ("bt", "Bhutan"),
            ("id", "Indonesia"),
            ("kh", "Cambodia"),
            ("kp", "North Korea"),
            ("la", "Laos"),
            ("lk", "Sri Lanka"),
            ("mm", "Myanmar"),
            ("mn", "Mongolia"),
            ("my", "Malaysia"),
            ("np", "Nepal"),
            ("pk", "Pakistan"),
            ("ph", "Philippines"),
            ("sg", "Singapore"),
            ("th", "Thailand"),
            ("tw", "Taiwan"),
            ("vn", "Vietnam"),

            // Americas
            ("bo", "Bolivia"),
            ("cl", "Chile"),
            ("co", "Colombia"),
            ("cr", "Costa Rica"),
            ("cu", "Cuba"),
            ("do", "Dominican Republic"),
            ("ec", "Ecuador"),
            ("gt", "Guatemala"),
            ("gy", "Guyana"),
            ("hn", "Honduras"),
            ("jm", "Jamaica"),
            ("ni", "Nicaragua"),
            ("pa", "Panama"),
            ("pe", "Peru"),
            ("py", "Paraguay"),
            ("sv", "El Salvador"),
            ("uy", "Uruguay"),
            ("ve", "Venezuela"),

            // Africa
            ("ao", "Angola"),
            ("bf", "Burkina Faso"),
            ("cd", "Democratic Republic of the Congo"),
            ("cf", "Central African Republic"),
            ("ci", "Ivory Coast"),
            ("cm", "Cameroon"),
            ("dz", "Algeria"),
            ("et", "Ethiopia"),
            ("gh", "Ghana"),
            ("ke", "Kenya"),
            ("ly", "Libya"),
            ("ma", "Morocco"),
            ("ml", "Mali"),
            ("mz", "Mozambique"),
            ("ne", "Niger"),
            ("ng", "Nigeria"),
            ("rw", "Rwanda"),
            ("sd", "Sudan"),
            ("sn", "Senegal"),
            ("so", "Somalia"),
            ("td", "Chad"),
            ("tn", "Tunisia"),
            ("tz", "Tanzania"),
            ("ug", "Uganda"),
            ("zm", "Zambia"),
            ("zw", "Zimbabwe"),

            // Oceania
            ("fj", "Fiji"),
            ("pg", "Papua New Guinea"),
            ("ws", "Samoa"),
            ("to", "Tonga"),

            // Unions / organisations
            ("eu", "European Union"),
        };

        /// <summary>
        /// ApplyCommunityCatalog replaces the whole array instead of editing it, so a loop already
        /// running over the older array still sees a complete list.
        /// </summary>
        internal static (string code, string name)[] Catalog { get; private set; } = BaseCatalog;

        /// <summary>
        /// Keyed by ClothKey(code), not the raw code. A value may be null when cloth creation
        /// failed for a flag whose source texture still loaded.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> _clothTextures =
            new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Holds at most 64 downsampled source textures, kept within that limit by
        /// EvictLeastRecentlyUsedTexture.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> _textures =
            new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Last-use tick per code; a code with no entry counts as tick 0, which makes it the first
        /// to be evicted.
        /// </summary>
        private static readonly Dictionary<string, long> _textureUse =
            new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private static long _textureUseTick;

        // Prefetch is requested from the main thread but the download + decode happens on a
        // background thread. A code stays in _loading until its texture is uploaded on the main
        // thread, so callers can render without the flag immediately and show it once ready.
        private static readonly HashSet<string> _loading = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Codes whose last attempt failed, with the time before which Prefetch won't retry. An
        /// entry is cleared by a successful upload or by a catalogue that lists the code.
        /// </summary>
        private static readonly Dictionary<string, FlagFailure> _failed = new Dictionary<string, FlagFailure>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Indexed by the count of earlier attempts and clamped to the last entry: failures 1, 2
        /// and 3 wait 20 s, 1 min and 5 min, and every later failure waits 15 min.
        /// </summary>
        private static readonly TimeSpan[] RetryBackoff =
        {
            TimeSpan.FromSeconds(20),
            TimeSpan.FromMinutes(1),
            TimeSpan.FromMinutes(5),
            TimeSpan.FromMinutes(15),
        };
        /// <summary>
        /// Image URL per community code from the latest catalogue. ApplyCommunityCatalog writes it
        /// and background download tasks read it.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> _communityUrls =
            new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Hand-off from background tasks to Update. The bytes have already passed the size and
        /// header checks.
        /// </summary>
        private static readonly ConcurrentQueue<(string code, byte[] data)> _readyQueue =
            new ConcurrentQueue<(string code, byte[] data)>();
        /// <summary>
        /// Catalogues fetched in the background, waiting to be applied on the main thread in
        /// Update.
        /// </summary>
        private static readonly ConcurrentQueue<CommunityFlagInfo[]> _communityCatalogQueue =
            new ConcurrentQueue<CommunityFlagInfo[]>();
        /// <summary>
        /// Guards _loading and _failed, which both the main thread and the download tasks change.
        /// </summary>
        private static readonly object FlagStateLock = new object();
        /// <summary>
        /// Raised after every successful upload and every catalogue apply, so callers can compare
        /// it with a saved value to know when to redraw.
        /// </summary>
        internal static int LoadedVersion { get; private set; }

        /// <summary>
        /// Backoff record for one code, created and updated by NoteFailure.
        /// </summary>
        private sealed class FlagFailure
        {
            internal int Attempts;
            internal DateTime RetryAtUtc;
            internal string Reason = "";
        }

        /// <summary>
        /// Failed lasts only until the backoff time passes; after that GetLoadState reports Missing
        /// again.
        /// </summary>
        internal enum FlagLoadState
        {
            Missing,
            Loading,
            Ready,
            Failed,
        }

        /// <summary>
        /// Checks, in order: a stored texture, an in-flight load, an active backoff. An empty or
        /// rejected code is Missing. Unlike GetTexture, it never starts a download and never
        /// updates the LRU tick.
        /// </summary>
        internal static FlagLoadState GetLoadState(string code)
        {
            code = Normalize(code);
            if (code.Length == 0) return FlagLoadState.Missing;
            if (_textures.TryGetValue(code, out var texture) && texture != null) return FlagLoadState.Ready;
            lock (FlagStateLock)
            {
                if (_loading.Contains(code)) return FlagLoadState.Loading;
                if (_failed.TryGetValue(code, out var failure) && DateTime.UtcNow < failure.RetryAtUtc)
                    return FlagLoadState.Failed;
            }
            return FlagLoadState.Missing;
        }

        /// <summary>
        /// Returns the last stored reason even after the backoff has expired, and "" for a code
        /// that never failed.
        /// </summary>
        internal static string GetLoadFailureReason(string code)
        {
            code = Normalize(code);
            lock (FlagStateLock)
            {
                return _failed.TryGetValue(code, out var failure) ? failure.Reason : "";
            }
        }

        internal static string NormalizeCode(string code) => Normalize(code);

        /// <summary>
        /// The empty code counts as known. Any string shaped like a community code is accepted even
        /// if no catalogue lists it, because ResolveDownloadUrl can still build a service URL for
        /// it.
        /// </summary>
        internal static bool IsKnownCode(string code)
        {
            code = Normalize(code);
            if (code.Length == 0) return true;
            if (IsCommunityCode(code)) return true;
            if (CustomUrls.ContainsKey(code)) return true;
            foreach (var entry in Catalog) if (string.Equals(entry.code, code, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        internal static void Init()
        {
            try
            {
                // The flag cache lives under MelonLoader's user data directory.
                _cacheDirectory = Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory,
                    "GalriBex", "Milsim", "Flags");
                Directory.CreateDirectory(_cacheDirectory);
                _communityCatalogCachePath = Path.Combine(_cacheDirectory, "community-catalog.json");
                // Applies the saved catalogue right away, so community flags are listed before the
                // first network refresh returns.
                LoadCachedCommunityCatalog();
            }
            catch (Exception e)
            {
                MelonLoader.MelonLogger.Warning("[Milsim] Flag cache unavailable: " + e.Message);
                // A null cache directory makes ReadCache, WriteCache and DeleteCache do nothing,
                // so flags are then always downloaded.
                _cacheDirectory = null;
            }
            // The URL is unchanged from the default here, but a refresh still starts because the
            // next refresh time is DateTime.MinValue.
            ConfigureCommunityService(DefaultCommunityServiceUrl);
        }

        /// <summary>Called once per frame on the main thread: uploads one downloaded flag.</summary>
        internal static void Update()
        {
            // At most one catalogue is handled per frame. It is applied and then saved, so the
            // next start can load it from disk.
            if (_communityCatalogQueue.TryDequeue(out CommunityFlagInfo[] catalog))
            {
                ApplyCommunityCatalog(catalog);
                WriteCommunityCatalogCache(catalog);
            }
            if (!_communityCatalogLoading && DateTime.UtcNow >= _nextCommunityRefreshUtc)
                BeginCommunityCatalogRefresh();

            int uploads = 0;
            while (uploads < MaxTextureUploadsPerFrame && _readyQueue.TryDequeue(out var item))
            {
                Interlocked.Decrement(ref _readyQueueCount);
                uploads++;
                Texture2D source = null;
                Texture2D cloth = null;
                long started = PerformanceDiagnostics.BeginAlways();
                try
                {
                    // LoadImage resizes this 2x2 placeholder to the real image size.
                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { hideFlags = HideFlags.DontUnloadUnusedAsset };
                    tex.wrapMode = TextureWrapMode.Clamp;
                    source = tex;
                    if (ImageConversion.LoadImage(source, item.data))
                    {
                        // Repeats the header limits on the decoded size, because LoadImage decodes
                        // from the data itself rather than from the checked header fields.
                        if (source.width > MaxSourceFlagDimension || source.height > MaxSourceFlagDimension
                            || (long)source.width * source.height > MaxSourceFlagPixels)
                            throw new InvalidDataException(
                                $"Decoded flag is {source.width}x{source.height}; source exceeds the safe limit");

                        // Shrink photo-size uploads to a runtime size.
                        source = DownsampleForRuntime(source);
                        // A cloth failure is only logged; the flag is still stored, with a null
                        // cloth entry.
                        try { cloth = CreateClothTexture(source); }
                        catch (Exception e)
                        {
                            MelonLoader.MelonLogger.Warning("[Milsim] Cloth artwork unavailable for " + item.code + ": " + e.Message);
                        }

                        // Eviction runs before the insert so the count stays within 64. It is
                        // skipped when this code is already cached and only being replaced.
                        EvictLeastRecentlyUsedTexture(item.code);
                        RemoveClothTexture(item.code);
                        // A replaced texture is destroyed here, because overwriting the dictionary
                        // entry alone would leave it allocated.
                        if (_textures.TryGetValue(item.code, out var previous) && previous != null)
                            UnityEngine.Object.Destroy(previous);
                        _textures[item.code] = source;
                        _clothTextures[ClothKey(item.code)] = cloth;
                        // Nulling cloth, and source below, hands the textures to the dictionaries,
                        // so the finally block won't destroy textures that are now stored.
                        cloth = null;
                        TouchTexture(item.code);
                        // A success clears any backoff, so a later failure starts again from the
                        // 20-second step.
                        lock (FlagStateLock) _failed.Remove(item.code);
                        source = null;
                        LoadedVersion++;
                    }
                    else
                    {
                        lock (FlagStateLock) NoteFailure(item.code, "image could not be decoded");
                    }
                }
                catch (Exception e)
                {
                    lock (FlagStateLock) NoteFailure(item.code, e.Message);
                    MelonLoader.MelonLogger.Warning("[Milsim] Could not decode flag " + item.code + ": " + e.Message);
                }
                finally
                {
                    if (cloth != null)
                        UnityEngine.Object.Destroy(cloth);
                    if (source != null)
                        UnityEngine.Object.Destroy(source);
                    // The code always leaves _loading, whatever the outcome, so GetLoadState moves
                    // on to Ready, Failed or Missing.
                    lock (FlagStateLock) _loading.Remove(item.code);
                    PerformanceDiagnostics.EndAlways("flag_texture_upload", started);
                }
            }
            PerformanceDiagnostics.Gauge("flags.ready_queue", Volatile.Read(ref _readyQueueCount));
            PerformanceDiagnostics.Gauge("flags.texture_cache", _textures.Count);
        }

        /// <summary>
        /// Looks up the current Catalog, community names included. An unknown code comes back
        /// uppercased, so "xx" gives "XX".
        /// </summary>
        internal static string GetFlagName(string code)
        {
            code = Normalize(code);
            foreach (var entry in Catalog)
                if (string.Equals(entry.code, code, StringComparison.OrdinalIgnoreCase)) return entry.name;
            return code.ToUpperInvariant();
        }

        internal static void ConfigureCommunityService(string serviceUrl)
        {
            // Trims whitespace and trailing slashes so appended "/api/..." paths don't double the
            // slash. Any value that is not an absolute URI falls back to the default.
            string normalized = (serviceUrl ?? "").Trim().TrimEnd('/');
            if (!Uri.TryCreate(normalized, UriKind.Absolute, out _))
                normalized = DefaultCommunityServiceUrl;

            bool changed = !string.Equals(_communityServiceUrl, normalized, StringComparison.OrdinalIgnoreCase);
            _communityServiceUrl = normalized;
            // A real change drops the old community URLs and makes a refresh due now. An unchanged
            // URL refreshes only when the 15-minute interval has passed.
            if (changed)
            {
                _communityUrls.Clear();
                _nextCommunityRefreshUtc = DateTime.MinValue;
            }
            if (!_communityCatalogLoading && DateTime.UtcNow >= _nextCommunityRefreshUtc)
                BeginCommunityCatalogRefresh();
        }

        /// <summary>The uploaded flag for a code, or null while it is still downloading.</summary>
        internal static Texture2D GetTexture(string code)
        {
            // A hit refreshes the LRU tick. A miss starts a prefetch and returns null, so calling
            // this every frame is what loads a flag and later shows it.
            code = Normalize(code);
            if (code.Length == 0) return null;
            if (_textures.TryGetValue(code, out var tex) && tex != null)
            {
                TouchTexture(code);
                return tex;
            }
            Prefetch(code);
            return null;
        }

        /// <summary>
        /// For "ua" this gives "ua:cloth:768x512:v1".
        /// </summary>
        private static string ClothKey(string code) =>
            $"{code}:cloth:{ClothWidth}x{ClothHeight}:v{ClothAlgorithmVersion}";

        internal static Texture2D GetClothTexture(string code)
        {
            code = Normalize(code);
            // Goes through GetTexture, so asking for cloth also starts loading and updates the LRU
            // tick. The result is null until the source is ready, and stays null if cloth creation
            // failed.
            if (GetTexture(code) == null) return null;
            return _clothTextures.TryGetValue(ClothKey(code), out var cloth) ? cloth : null;
        }

        /// <summary>
        /// Used on replacement and on eviction, so a cloth texture is removed together with its
        /// source entry.
        /// </summary>
        private static void RemoveClothTexture(string code)
        {
            string key = ClothKey(code);
            if (!_clothTextures.TryGetValue(key, out var cloth)) return;
            _clothTextures.Remove(key);
            if (cloth != null) UnityEngine.Object.Destroy(cloth);
        }

        private static Texture2D CreateClothTexture(Texture2D source)
        {
            // Finds the box of rows and columns that have enough pixels with alpha 16 or more,
            // blits that area into a 768x512 target, and reads the result back into a mipmapped
            // texture.
            int w = source.width, h = source.height;
            // Crop to the rows and columns that carry enough opaque pixels, ignoring
            // transparent margins around the artwork.
            int left = w, right = 0, bottom = h, top = 0;
            var pixels = source.GetPixels32();
            var opaqueByColumn = new int[w];
            for (int y = 0; y < h; y++)
            {
                int opaqueInRow = 0;
                for (int x = 0; x < w; x++)
                {
                    if (pixels[y * w + x].a < 16) continue;
                    opaqueInRow++;
                    opaqueByColumn[x]++;
                }
                // Threshold is w/200, at least 2, capped at w: a 768-wide image needs 3 opaque
                // pixels in a row, a 100-wide one needs 2, and a 1-wide one needs 1.
                if (opaqueInRow >= Math.Min(w, Math.Max(2, w / 200)))
                {
                    bottom = Math.Min(bottom, y);
                    top = y + 1;
                }
            }
            for (int x = 0; x < w; x++)
                if (opaqueByColumn[x] >= Math.Min(h, Math.Max(2, h / 200)))
                {
                    left = Math.Min(left, x);
                    right = x + 1;
                }
            // If no row or column met the threshold, right and top are still 0, so the whole image
            // is used instead.
            if (right <= left || top <= bottom) { left = bottom = 0; right = w; top = h; }
            // The returned widthU/heightU and offsetX/offsetY are passed to Blit below as UV scale
            // and offset.
            var fit = Handheld.FlagCoverFit.Crop(w, h, left, bottom, right, top);

            // ReadPixels reads from RenderTexture.active, so the target is made active and the
            // previous one is always restored in finally.
            var previous = RenderTexture.active;
            RenderTexture target = null;
            Texture2D result = null;
            try
            {
                target = RenderTexture.GetTemporary(ClothWidth, ClothHeight, 0, RenderTextureFormat.ARGB32);
                Graphics.Blit(source, target, new Vector2(fit.widthU, fit.heightU), new Vector2(fit.offsetX, fit.offsetY));
                RenderTexture.active = target;
                var tex = new Texture2D(ClothWidth, ClothHeight, TextureFormat.RGBA32, true)
                    { hideFlags = HideFlags.DontUnloadUnusedAsset };
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Trilinear;
                // Keep the texture sharp near the camera and let mipmaps clean it up in the distance.
                tex.anisoLevel = 4;
                result = tex;
                result.ReadPixels(new Rect(0, 0, result.width, result.height), 0, 0, false);
                // Builds mipmaps and drops the CPU copy, so the cloth texture can't be read back
                // with GetPixels afterwards.
                result.Apply(updateMipmaps: true, makeNoLongerReadable: true);
                return result;
            }
            catch
            {
                // Destroys a half-built texture before rethrowing, so Update only has the source
                // texture to clean up.
                if (result != null)
                    UnityEngine.Object.Destroy(result);
                throw;
            }
            finally
            {
                RenderTexture.active = previous;
                if (target != null)
                    RenderTexture.ReleaseTemporary(target);
            }
        }

        private static void TouchTexture(string code)
        {
            // A counter, not a clock: a higher tick just means more recent use.
            _textureUse[code] = ++_textureUseTick;
        }

        private static void EvictLeastRecentlyUsedTexture(string incomingCode)
        {
            // Eviction happens only when a new code arrives and the cache already holds 64
            // entries.
            if (_textures.ContainsKey(incomingCode) || _textures.Count < MaxCachedFlagTextures) return;
            string victim = null;
            long oldest = long.MaxValue;
            foreach (var code in _textures.Keys)
            {
                // Picks the lowest tick; a code never touched counts as 0.
                long tick = _textureUse.TryGetValue(code, out long recorded) ? recorded : 0;
                if (tick < oldest) { oldest = tick; victim = code; }
            }
            // This exception aborts the upload in Update, which then records a failure for the
            // incoming code.
            if (victim == null || !_textures.TryGetValue(victim, out var texture))
                throw new InvalidOperationException("Flag texture cache could not evict an entry");
            RemoveClothTexture(victim);
            _textures.Remove(victim);
            _textureUse.Remove(victim);
            if (texture != null)
                UnityEngine.Object.Destroy(texture);
            PerformanceDiagnostics.Increment("flags.texture_evicted");
        }

        /// <summary>Queue a flag download; GetTexture calls this until the flag is ready.</summary>
        internal static void Prefetch(string code)
        {
            code = Normalize(code);
            // An empty code or one already cached returns at once.
            if (code.Length == 0 || _textures.ContainsKey(code)) return;
            lock (FlagStateLock)
            {
                if (_loading.Contains(code)) return;
                if (_failed.TryGetValue(code, out var failure) && DateTime.UtcNow < failure.RetryAtUtc) return;
                // The code is claimed in _loading under the lock before the task starts, so
                // concurrent callers start only one download per code.
                _loading.Add(code);
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    byte[] data = ReadCache(code);
                    if (data != null)
                    {
                        try
                        {
                            // A cached file that is empty, too large or has a bad header is
                            // deleted, and the image is downloaded again.
                            if (data.Length == 0 || data.Length > MaxFlagDownloadBytes)
                                throw new InvalidDataException("Cached flag size is invalid");
                            ValidateSourcePngDimensions(data);
                        }
                        catch
                        {
                            DeleteCache(code);
                            data = null;
                        }
                    }
                    if (data == null)
                    {
                        // The download is checked before WriteCache, so rejected bytes never reach
                        // the disk.
                        data = await DownloadBoundedAsync(ResolveDownloadUrl(code));
                        ValidateSourcePngDimensions(data);
                        WriteCache(code, data);
                    }
                    // Final check on the bytes from either path before they are queued.
                    if (data == null || data.Length == 0 || data.Length > MaxFlagDownloadBytes)
                        throw new InvalidDataException($"Flag image is empty or exceeds {MaxFlagDownloadBytes / 1024 / 1024} MB");
                    ValidateSourcePngDimensions(data);
                    // Raising the count before the enqueue keeps Update's decrement from taking
                    // the gauge below zero.
                    Interlocked.Increment(ref _readyQueueCount);
                    _readyQueue.Enqueue((code, data));
                }
                catch (Exception e)
                {
                    lock (FlagStateLock)
                    {
                        // Leaving _loading and entering backoff happen together under the lock, so
                        // GetLoadState never sees the code in neither state.
                        _loading.Remove(code);
                        NoteFailure(code, e.Message);
                    }
                    MelonLoader.MelonLogger.Warning("[Milsim] Flag download failed for " + code + ": " + e.Message);
                }
            });
        }

        /// <summary>
        /// Caller must hold FlagStateLock. The delay index is read before Attempts is raised, so
        /// the first failure uses index 0.
        /// </summary>
        private static void NoteFailure(string code, string reason)
        {
            if (!_failed.TryGetValue(code, out var failure))
            {
                failure = new FlagFailure();
                _failed[code] = failure;
            }
            int delayIndex = Math.Min(failure.Attempts, RetryBackoff.Length - 1);
            failure.Attempts++;
            failure.Reason = reason ?? "";
            failure.RetryAtUtc = DateTime.UtcNow.Add(RetryBackoff[delayIndex]);
        }

        /// <summary>
        /// Returns null both when no file exists and when the size is out of range or the read
        /// fails; Prefetch then downloads.
        /// </summary>
        private static byte[] ReadCache(string code)
        {
            try
            {
                if (_cacheDirectory == null) return null;
                string path = Path.Combine(_cacheDirectory, code + ".png");
                if (!File.Exists(path)) return null;
                var info = new FileInfo(path);
                if (info.Length <= 0 || info.Length > MaxFlagDownloadBytes)
                    throw new InvalidDataException($"Cached flag image is empty or exceeds {MaxFlagDownloadBytes / 1024 / 1024} MB");
                return File.ReadAllBytes(path);
            }
            catch { return null; }
        }

        private static async Task<byte[]> DownloadBoundedAsync(string url)
        {
            // CreateCommunityRequest adds the device token only when the URL belongs to the
            // community service.
            using var request = CreateCommunityRequest(HttpMethod.Get, url);
            // ResponseHeadersRead lets the size limits apply while the body streams in, instead of
            // after it is fully buffered.
            using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            long? declaredLength = response.Content.Headers.ContentLength;
            // A declared length of zero or over 8 MiB fails before any body bytes are read.
            if (declaredLength.HasValue && (declaredLength.Value <= 0 || declaredLength.Value > MaxFlagDownloadBytes))
                throw new InvalidDataException($"Flag image is empty or exceeds {MaxFlagDownloadBytes / 1024 / 1024} MB");
            using var input = await response.Content.ReadAsStreamAsync();
            // Capacity comes from the checked Content-Length, which is at most 8 MiB, or 16 KiB
            // when the header is absent.
            using var output = new MemoryStream(
                declaredLength.HasValue ? (int)declaredLength.Value : 16 * 1024);
            var buffer = new byte[16 * 1024];
            while (true)
            {
                int read = await input.ReadAsync(buffer, 0, buffer.Length);
                if (read <= 0) break;
                // Counts the running total, so a body with a missing or wrong Content-Length still
                // stops at the cap.
                if (output.Length + read > MaxFlagDownloadBytes)
                    throw new InvalidDataException($"Flag image exceeds {MaxFlagDownloadBytes / 1024 / 1024} MB");
                output.Write(buffer, 0, read);
            }
            if (output.Length == 0)
                throw new InvalidDataException("Flag image is empty");
            return output.ToArray();
        }

        /// <summary>
        /// Resolution order: custom URL, then the catalogue URL, then a built service URL for
        /// community-shaped codes, and finally the CDN template. "ins" takes the first branch and
        /// "de" the last.
        /// </summary>
        private static string ResolveDownloadUrl(string code)
        {
            if (CustomUrls.TryGetValue(code, out var custom)) return custom;
            if (_communityUrls.TryGetValue(code, out var community)) return community;
            // flagcdn only knows ISO flags; community codes are served by the community API.
            if (IsCommunityCode(code))
                return _communityServiceUrl + "/api/galribex/milsim/flags/" + Uri.EscapeDataString(code);
            return string.Format(CdnUrlTemplate, code);
        }

        /// <summary>
        /// Eight characters: 'f' followed by seven hex digits, as in "f0a1b2c3". Normalize has
        /// already lowercased the code.
        /// </summary>
        private static bool IsCommunityCode(string code) =>
            code.Length == 8 && code[0] == 'f' && code.Skip(1).All(Uri.IsHexDigit);

        private static void BeginCommunityCatalogRefresh()
        {
            _communityCatalogLoading = true;
            // The next refresh is scheduled before the request, so a failed refresh also waits the
            // full interval.
            _nextCommunityRefreshUtc = DateTime.UtcNow.Add(CommunityRefreshInterval);
            string url = _communityServiceUrl + CommunityCatalogPath;
            _ = Task.Run(async () =>
            {
                try
                {
                    using var request = CreateCommunityRequest(HttpMethod.Get, url);
                    using var response = await Http.SendAsync(request);
                    response.EnsureSuccessStatusCode();
                    string json = await response.Content.ReadAsStringAsync();
                    var data = JsonSerializer.Deserialize<CommunityFlagListResponse>(json);
                    // A null body or missing list enqueues an empty array. Update then applies it,
                    // which removes every community entry from Catalog.
                    _communityCatalogQueue.Enqueue(data?.Flags ?? Array.Empty<CommunityFlagInfo>());
                }
                catch (Exception e)
                {
                    MelonLoader.MelonLogger.Warning("[Milsim] Community flag catalogue refresh failed: " + e.Message);
                }
                finally
                {
                    _communityCatalogLoading = false;
                }
            });
        }

        private static void ValidateSourcePngDimensions(byte[] data)
        {
            // Rejects data shorter than 24 bytes or whose fixed header bytes at the listed
            // positions don't match.
            if (data == null || data.Length < 24 ||
                data[0] != 137 || data[1] != 80 || data[2] != 78 || data[3] != 71 ||
                data[4] != 13 || data[5] != 10 || data[6] != 26 || data[7] != 10 ||
                data[12] != 73 || data[13] != 72 || data[14] != 68 || data[15] != 82)
                throw new InvalidDataException("Flag image is not a valid PNG");
            // Width and height are read as big-endian 32-bit values from bytes 16-19 and 20-23,
            // held in long so the pixel product can't overflow.
            long width = ((long)data[16] << 24) | ((long)data[17] << 16) | ((long)data[18] << 8) | data[19];
            long height = ((long)data[20] << 24) | ((long)data[21] << 16) | ((long)data[22] << 8) | data[23];
            if (width <= 0 || height <= 0 || width > MaxSourceFlagDimension || height > MaxSourceFlagDimension
                || width * height > MaxSourceFlagPixels)
                throw new InvalidDataException($"Flag image is {width}x{height}; source exceeds the safe limit");
        }

        private static Texture2D DownsampleForRuntime(Texture2D source)
        {
            // Returns the same texture when both sides are within 1024. Otherwise it scales by the
            // smaller ratio, which keeps the aspect ratio.
            if (source == null || (source.width <= MaxRetainedFlagDimension && source.height <= MaxRetainedFlagDimension)) return source;
            float scale = Mathf.Min((float)MaxRetainedFlagDimension / source.width,
                (float)MaxRetainedFlagDimension / source.height);
            // Each side is at least 1 pixel: 8192x2 scales by 0.125, so the height becomes 0.25,
            // rounds to 0 and is raised to 1.
            int width = Mathf.Max(1, Mathf.RoundToInt(source.width * scale));
            int height = Mathf.Max(1, Mathf.RoundToInt(source.height * scale));

            RenderTexture temp = null;
            RenderTexture previous = RenderTexture.active;
            Texture2D resized = null;
            try
            {
                temp = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32);
                Graphics.Blit(source, temp);
                RenderTexture.active = temp;
                var tex = new Texture2D(width, height, TextureFormat.RGBA32, false) { hideFlags = HideFlags.DontUnloadUnusedAsset };
                tex.wrapMode = TextureWrapMode.Clamp;
                resized = tex;
                resized.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                resized.Apply(false, false);
                // The source is destroyed only after the copy is complete, so callers must use the
                // returned texture in its place. On an exception the source is left intact.
                UnityEngine.Object.Destroy(source);
                return resized;
            }
            catch
            {
                if (resized != null)
                    UnityEngine.Object.Destroy(resized);
                throw;
            }
            finally
            {
                RenderTexture.active = previous;
                if (temp != null)
                    RenderTexture.ReleaseTemporary(temp);
            }
        }

        private static HttpRequestMessage CreateCommunityRequest(HttpMethod method, string url)
        {
            var request = new HttpRequestMessage(method, url);
            // The "/" in the prefix test means only the service root or paths under it match; a
            // URL that merely starts with the same characters gets no token.
            if (!string.IsNullOrWhiteSpace(url) &&
                (string.Equals(url, _communityServiceUrl, StringComparison.OrdinalIgnoreCase) ||
                 url.StartsWith(_communityServiceUrl + "/", StringComparison.OrdinalIgnoreCase)))
            {
                string token = (GalriBexCloudSyncModule.DeviceToken ?? "").Trim();
                // Only requests to the community service carry the device token; it is never
                // attached to a custom or CDN URL.
                if (token.Length > 0)
                {
                    request.Headers.Authorization =
                        new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                    // The token is sent both as a Bearer Authorization header and as
                    // X-Device-Token.
                    request.Headers.TryAddWithoutValidation("X-Device-Token", token);
                }
            }
            return request;
        }

        private static void ApplyCommunityCatalog(IEnumerable<CommunityFlagInfo> flags)
        {
            // Called from Init with the saved catalogue and from Update with fetched ones. The URL
            // table is rebuilt from scratch on each call.
            var community = new List<(string code, string name)>();
            _communityUrls.Clear();
            foreach (var flag in flags ?? Array.Empty<CommunityFlagInfo>())
            {
                string code = Normalize(flag?.Code);
                string name = (flag?.Name ?? "").Trim();
                // Skips entries without a community-shaped code or with a blank name. A code
                // listed twice keeps the later URL but appears twice in Catalog.
                if (!IsCommunityCode(code) || name.Length == 0) continue;
                if (name.Length > 48) name = name.Substring(0, 48);
                string url = ResolveCommunityUrl(flag.ImageUrl, code);
                _communityUrls[code] = url;
                community.Add((code, name));
            }
            // Base entries come first, followed by community entries sorted by name, ignoring
            // case.
            Catalog = BaseCatalog.Concat(community.OrderBy(entry => entry.name, StringComparer.OrdinalIgnoreCase)).ToArray();
            lock (FlagStateLock)
            {
                // Clearing backoff lets newly listed community flags try again at once.
                foreach (var entry in community) _failed.Remove(entry.code);
            }
            LoadedVersion++;
        }

        private static string ResolveCommunityUrl(string imageUrl, string code)
        {
            // An absolute imageUrl is used as is. A blank one gets the default service path. A
            // relative one such as "img/x.png" resolves against the service URL plus "/".
            if (Uri.TryCreate(imageUrl, UriKind.Absolute, out var absolute)) return absolute.ToString();
            if (string.IsNullOrWhiteSpace(imageUrl))
                return _communityServiceUrl + "/api/galribex/milsim/flags/" + Uri.EscapeDataString(code);
            if (Uri.TryCreate(new Uri(_communityServiceUrl + "/"), imageUrl ?? "", out var relative))
                return relative.ToString();
            return _communityServiceUrl + "/api/galribex/milsim/flags/" + Uri.EscapeDataString(code);
        }

        private static void LoadCachedCommunityCatalog()
        {
            try
            {
                // Any read or parse error is ignored, which leaves the base catalogue in place
                // until a network refresh lands.
                if (string.IsNullOrWhiteSpace(_communityCatalogCachePath) || !File.Exists(_communityCatalogCachePath)) return;
                string json = File.ReadAllText(_communityCatalogCachePath);
                var data = JsonSerializer.Deserialize<CommunityFlagListResponse>(json);
                ApplyCommunityCatalog(data?.Flags ?? Array.Empty<CommunityFlagInfo>());
            }
            catch { }
        }

        private static void WriteCommunityCatalogCache(CommunityFlagInfo[] flags)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_communityCatalogCachePath)) return;
                // Saves the raw fetched list rather than the filtered Catalog, so the filtering
                // runs again on the next load.
                string json = JsonSerializer.Serialize(new CommunityFlagListResponse { Flags = flags ?? Array.Empty<CommunityFlagInfo>() });
                File.WriteAllText(_communityCatalogCachePath, json);
            }
            catch { }
        }

        private sealed class CommunityFlagListResponse
        {
            /// <summary>
            /// JSON shape is {"flags":[{"code","name","imageUrl"}]}, used both for the service
            /// response and for the disk cache.
            /// </summary>
            [JsonPropertyName("flags")] public CommunityFlagInfo[] Flags { get; set; } = Array.Empty<CommunityFlagInfo>();
        }

        private sealed class CommunityFlagInfo
        {
            [JsonPropertyName("code")] public string Code { get; set; } = "";
            [JsonPropertyName("name")] public string Name { get; set; } = "";
            [JsonPropertyName("imageUrl")] public string ImageUrl { get; set; } = "";
        }

        private static void WriteCache(string code, byte[] data)
        {
            // The file name is the normalized code plus ".png". Normalize admits only letters,
            // digits and '-', so the name has no slash or dot. Write errors are ignored.
            try { if (_cacheDirectory != null && data != null && data.Length > 0)
                File.WriteAllBytes(Path.Combine(_cacheDirectory, code + ".png"), data); }
            catch { }
        }

        private static void DeleteCache(string code)
        {
            try
            {
                if (_cacheDirectory != null)
                {
                    string path = Path.Combine(_cacheDirectory, code + ".png");
                    if (File.Exists(path)) File.Delete(path);
                }
            }
            catch { }
        }

        private static string Normalize(string code)
        {
            // " UA " becomes "ua", "gb-eng" is kept, and any other character, such as "u a" or
            // "de.png", makes the whole code "".
            code = (code ?? "").Trim().ToLowerInvariant();
            return code.All(c => char.IsLetterOrDigit(c) || c == '-') ? code : "";
        }
    }
}
