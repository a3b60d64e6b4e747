/*
 * Builds a top-down image package of the loaded level and writes it to disk.
 * TryCaptureCurrentLevelPackage gets the level's horizontal extent from MapAtlasBoundsDetector and
 * lets MapAtlasResolutionPlan choose the texture size and metres per pixel. It then renders once
 * through a shared, hidden orthographic camera and checks the pixels with Analyze. An unusable
 * image gets one retry at about half resolution with white ambient light. Every outcome saves a
 * success or failed MapAtlasPackage as JSON under the user data folder, with the PNG beside it
 * when there is one. The camera and the last saved JSON are static state shared by all calls.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using DalvoRo.Modules.CloudSync;

namespace DalvoRo.Modules.Diagnostics;

/// <summary>
/// Captures a normalized top-down atlas for the currently loaded level.
/// </summary>
internal static class MapAtlasCaptureModule
{
    /// <summary>
    /// Both versions are stamped into every package, whether it succeeded or failed.
    /// </summary>
    internal const int SchemaVersion = 2;
    internal const string CaptureVersion = "map-atlas-v2";
    /// <summary>
    /// Padding adds an 8% margin around the bounds when the camera is framed. MinimumHalfExtent
    /// keeps the orthographic half-height at 25 m or more, so tiny bounds still get a frame at
    /// least 50 m tall.
    /// </summary>
    private const float Padding = 1.08f;
    private const float MinimumHalfExtent = 25f;
    /// <summary>
    /// Navmesh points and candidate centres beyond ±10000 on X or Z are dropped during bounds
    /// detection.
    /// </summary>
    private const float MaximumWorldCoordinate = 10000f;
    /// <summary>
    /// Outlier limits apply only to weak candidates: area over 18 times the median area, or centre
    /// distance over 8 times the median distance.
    /// </summary>
    private const float MaximumCandidateAreaMultiplier = 18f;
    private const float MedianDistanceMultiplier = 8f;

    /// <summary>
    /// Overview sides start at 2048 and double toward the size the bounds ask for. They are capped
    /// at 6144 or the GPU limit. The memory cap is 128 MiB at 4 bytes per pixel.
    /// </summary>
    private const int MinOverviewPixels = 2048;
    private const int MediumOverviewPixels = 4096;
    private const int MaxOverviewPixels = 6144;
    private const int TileSize = 2048;
    private const int MaxSingleTextureMemoryBytes = 128 * 1024 * 1024;

    /// <summary>
    /// Created once by EnsureCamera and reused by every later capture.
    /// </summary>
    private static GameObject? _cameraObject;
    private static Camera? _camera;
    /// <summary>
    /// Cleared at the start of each capture and set only after package.json is written. It stays
    /// empty when saving throws.
    /// </summary>
    private static string _lastLocalPackageJson = "";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    internal static string LastLocalPackageJson => _lastLocalPackageJson;

    /// <summary>
    /// Returns true only when a usable image was captured. Every return path, including the
    /// exception path, first builds and saves a package, so the out value is set whenever the
    /// method returns.
    /// </summary>
    internal static bool TryCaptureCurrentLevelPackage(
        string mapId,
        string displayName,
        string sceneName,
        string levelBarcode,
        string source,
        out MapAtlasPackage? package)
    {
        package = null;
        _lastLocalPackageJson = "";

        // One diagnostics object is filled by the detector, the plan and the capture. It ends up
        // inside the package whatever the result.
        MapAtlasDiagnostics diagnostics = CreateDiagnostics();
        try
        {
            MapAtlasBounds? bounds = MapAtlasBoundsDetector.Resolve(diagnostics);
            if (bounds is null || !bounds.IsValid)
            {
                package = BuildFailedPackage(mapId, displayName, sceneName, levelBarcode, source, diagnostics, "No valid map bounds");
                SavePackage(package, null);
                return false;
            }

            MapAtlasResolutionPlan plan = MapAtlasResolutionPlan.Create(bounds, diagnostics);
            MapAtlasImage? image = CaptureOverview(bounds, plan, diagnostics);
            if (image is null || image.Png is null || image.Png.Length == 0)
            {
                package = BuildFailedPackage(mapId, displayName, sceneName, levelBarcode, source, diagnostics, "Overview capture produced no image");
                DiagnosticLog.Warning("Maps", "atlas.capture", "MAP_ATLAS_IMAGE_MISSING", $"asset={levelBarcode} map={mapId} result=no_image retry=next_level");
                SavePackage(package, null);
                return false;
            }

            // Analyze works on the raw pixels read back from the render target, not on the PNG.
            ImageAnalysis analysis = Analyze(image.Pixels, image.Width, image.Height);
            diagnostics.BlackImageScore = analysis.BlackScore;
            if (!analysis.Usable)
            {
                // RetryCount above zero is what makes CaptureOverview use white ambient light and
                // the lighter background.
                diagnostics.RetryCount++;
                // The retried image is the fallback plan's, so the package and the log take its scale.
                plan = plan.CreateFallback();
                diagnostics.SelectedWorldUnitsPerPixel = plan.WorldUnitsPerPixel;
                image = CaptureOverview(bounds, plan, diagnostics);
                // If the retry returned no image, ImageAnalysis.Failed is used, which scores 1.0
                // and is unusable.
                analysis = image?.Pixels is { } pixels ? Analyze(pixels, image!.Width, image!.Height) : ImageAnalysis.Failed;
                diagnostics.BlackImageScore = analysis.BlackScore;
            }

            if (!analysis.Usable)
            {
                package = BuildFailedPackage(mapId, displayName, sceneName, levelBarcode, source, diagnostics, "Overview capture was black or transparent");
                DiagnosticLog.Warning("Maps", "atlas.capture", "MAP_ATLAS_IMAGE_UNUSABLE", $"asset={levelBarcode} map={mapId} retryCount={diagnostics.RetryCount} result=black_or_transparent retry=next_level");
                // A failed package has no OverviewImage. The unusable PNG is still written to
                // disk, but no path to it is recorded in the JSON.
                SavePackage(package, image?.Png);
                return false;
            }

            // The hash is stored in the package. SavePackage hashes the same bytes again to name
            // the folder.
            string hash = Sha256Hex(image.Png);
            package = BuildSuccessPackage(
                mapId,
                displayName,
                sceneName,
                levelBarcode,
                source,
                bounds,
                plan,
                image,
                hash,
                diagnostics);

            SavePackage(package, image.Png);
            MelonLoader.MelonLogger.Msg($"[GalriBex Maps] Atlas package captured: {displayName} {image.Width}x{image.Height}, {bounds.Width:F1}x{bounds.Depth:F1}m, {plan.WorldUnitsPerPixel:F3} m/px");
            return true;
        }
        catch (Exception ex)
        {
            // Set before BuildFailedPackage, which only fills Error when it is blank.
            diagnostics.Error = ex.Message;
            package = BuildFailedPackage(mapId, displayName, sceneName, levelBarcode, source, diagnostics, ex.Message);
            SavePackage(package, null);
            DiagnosticLog.Failure("Maps", "atlas.capture", "MAP_ATLAS_CAPTURE_FAILED", $"asset={levelBarcode} map={mapId} retryCount={diagnostics.RetryCount} result=failed_package_saved retry=next_level", ex);
            return false;
        }
    }

    /// <summary>
    /// Reads the PNG back from the path SavePackage recorded. Returns null when the package, the
    /// path or the file is missing, or when reading throws; the throw is logged.
    /// </summary>
    internal static byte[]? OverviewPng(MapAtlasPackage? package)
    {
        if (package is null || string.IsNullOrWhiteSpace(package.OverviewImage?.Path)) return null;
        try
        {
            return File.Exists(package.OverviewImage!.Path) ? File.ReadAllBytes(package.OverviewImage!.Path) : null;
        }
        catch (Exception ex)
        {
            DiagnosticLog.Warning("Maps", "atlas.read_image", "MAP_ATLAS_READ_FAILED", $"asset={package.MapFingerprint} result=image_unavailable retry=next_request", ex);
            return null;
        }
    }

    /// <summary>
    /// Records GPU facts at the start of the capture. The format string names the ARGB32 format
    /// that CaptureOverview allocates.
    /// </summary>
    private static MapAtlasDiagnostics CreateDiagnostics()
        => new()
        {
            GraphicsApi = SystemInfo.graphicsDeviceType.ToString(),
            MaxTextureSize = SystemInfo.maxTextureSize,
            SupportsAsyncGpuReadback = SystemInfo.supportsAsyncGPUReadback,
            RenderTextureFormat = RenderTextureFormat.ARGB32.ToString()
        };

    private static MapAtlasImage? CaptureOverview(MapAtlasBounds bounds, MapAtlasResolutionPlan plan, MapAtlasDiagnostics diagnostics)
    {
        EnsureCamera();
        if (_camera == null) return null;

        RenderTexture? target = null;
        Texture2D? readback = null;
        // The active render target and the ambient light are global Unity state. Both are saved
        // here and put back in the finally block.
        RenderTexture? previousTarget = RenderTexture.active;
        Color previousAmbient = RenderSettings.ambientLight;
        try
        {
            // The texture gets a 24-bit depth buffer, with no MSAA and no mips, because one frame
            // is read back once.
            target = new RenderTexture(plan.Width, plan.Height, 24, RenderTextureFormat.ARGB32)
            {
                antiAliasing = 1,
                useMipMap = false,
                autoGenerateMips = false,
                name = "GalriBex_MapAtlas_Overview"
            };
            target.Create();

            ConfigureCamera(bounds, plan.Width, plan.Height, target, diagnostics.RetryCount > 0);
            // Flat white ambient light applies only while this render runs. The inner finally
            // restores it straight after, and the outer finally covers an exception thrown before
            // that point.
            if (diagnostics.RetryCount > 0) RenderSettings.ambientLight = Color.white;
            try
            {
                DalvoRo.Modules.Rendering.MapFogRendering.RenderWithoutFog(_camera);
            }
            finally
            {
                RenderSettings.ambientLight = previousAmbient;
            }

            // ReadPixels copies from RenderTexture.active, so the target must be made active
            // first. Apply(false) uploads the texture without mipmaps.
            RenderTexture.active = target;
            readback = new Texture2D(plan.Width, plan.Height, TextureFormat.RGBA32, false);
            readback.ReadPixels(new Rect(0, 0, plan.Width, plan.Height), 0, 0);
            readback.Apply(false);
            Color32[] pixels = readback.GetPixels32();
            // EncodeToPNG returns an IL2CPP array wrapper. Copying it element by element gives a
            // managed byte[] for hashing and File.WriteAllBytes.
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<byte> png = ImageConversion.EncodeToPNG(readback);
            if (png == null)
                return null;

            byte[] managedPng = new byte[png.Length];
            for (int i = 0; i < png.Length; i++)
                managedPng[i] = png[i];

            diagnostics.SelectedResolution = $"{plan.Width}x{plan.Height}";
            // This records the plan's tile grid, although the capture itself is a single texture.
            diagnostics.TileCount = plan.TileRows * plan.TileColumns;

            return new MapAtlasImage
            {
                Width = plan.Width,
                Height = plan.Height,
                Png = managedPng,
                Pixels = pixels
            };
        }
        finally
        {
            RenderSettings.ambientLight = previousAmbient;
            RenderTexture.active = previousTarget;
            // The camera is detached from the target before the target is released and destroyed.
            if (_camera != null) _camera.targetTexture = null;
            if (readback != null) UnityEngine.Object.Destroy(readback);
            if (target != null)
            {
                target.Release();
                UnityEngine.Object.Destroy(target);
            }
        }
    }

    /// <summary>
    /// Unity's overloaded null check treats a destroyed camera as null, so a destroyed one is
    /// rebuilt here.
    /// </summary>
    private static void EnsureCamera()
    {
        if (_camera != null) return;

        _cameraObject = new GameObject("GalriBex_MapAtlasCamera");
        _cameraObject.hideFlags = HideFlags.DontUnloadUnusedAsset;
        _camera = _cameraObject.AddComponent<Camera>();
        // Disabled so it renders only when called directly, never as part of the normal frame.
        _camera.enabled = false;
        _camera.orthographic = true;
        _camera.nearClipPlane = 0.1f;
        _camera.clearFlags = CameraClearFlags.SolidColor;
        _camera.backgroundColor = new Color(0.035f, 0.035f, 0.035f, 1f);
        _camera.cullingMask = BuildCaptureLayerMask();
    }

    /// <summary>
    /// Fits the padded bounds into the texture's aspect. For bounds 200×100 m on a 4096×2048
    /// texture, the aspect is 2. Depth×1.08 = 108 and width×1.08/2 = 108, so the half extent is 54
    /// m (orthographicSize is half the frame's Z span).
    /// </summary>
    private static void ConfigureCamera(MapAtlasBounds bounds, int width, int height, RenderTexture target, bool simplified)
    {
        float aspect = Mathf.Max(0.01f, width / (float)Mathf.Max(1, height));
        float requiredHeight = Mathf.Max(bounds.Depth * Padding, (bounds.Width * Padding) / aspect);
        float halfExtent = Mathf.Max(MinimumHalfExtent, requiredHeight * 0.5f);
        // With a bounds height of 10, the offset is max(120, 10 + 135) = 145. The far clip becomes
        // 145 + 10 + 500 = 655.
        float topOffset = Mathf.Max(120f, bounds.Height + halfExtent * 2.5f);

        _camera!.targetTexture = target;
        _camera.aspect = aspect;
        _camera.transform.position = new Vector3(bounds.CenterX, bounds.MaxY + topOffset, bounds.CenterZ);
        // Looks straight down. With this rotation the image's up is +Z and its right is +X.
        _camera.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
        _camera.orthographicSize = halfExtent;
        _camera.farClipPlane = topOffset + bounds.Height + 500f;
        _camera.allowMSAA = false;

        // Only the retry path passes simplified, giving a lighter background than the one
        // EnsureCamera sets.
        if (simplified) _camera.backgroundColor = new Color(0.08f, 0.08f, 0.08f, 1f);
    }

    /// <summary>
    /// Starts with every layer and clears each listed layer that exists. NameToLayer returns -1 for
    /// unknown names, and those are skipped.
    /// </summary>
    private static int BuildCaptureLayerMask()
    {
        int mask = ~0;
        string[] uiLikeLayers = { "UI", "Ignore Raycast", "Player", "UIRender", "Overlay" };
        foreach (string layerName in uiLikeLayers)
        {
            int layer = LayerMask.NameToLayer(layerName);
            if (layer >= 0) mask &= ~(1 << layer);
        }
        return mask;
    }

    /// <summary>
    /// BlackScore runs from 0 to 1, and higher means darker and flatter. Failed is the result for
    /// missing input.
    /// </summary>
    private readonly struct ImageAnalysis
    {
        internal bool Usable { get; init; }
        internal double BlackScore { get; init; }
        internal static ImageAnalysis Failed => new() { Usable = false, BlackScore = 1.0 };
    }

    /// <summary>
    /// Samples the image with a stride of pixels.Length / 65536. A 4096×4096 image gives a step of
    /// 256 and 65536 samples. Images under 131072 pixels are read in full.
    /// </summary>
    private static ImageAnalysis Analyze(Color32[]? pixels, int width, int height)
    {
        if (pixels is null || pixels.Length == 0 || width <= 0 || height <= 0) return ImageAnalysis.Failed;

        int step = Math.Max(1, pixels.Length / 65536);
        int sampled = 0;
        int nonTransparent = 0;
        int dark = 0;
        double sum = 0;
        double sumSquares = 0;
        for (int index = 0; index < pixels.Length; index += step)
        {
            Color32 pixel = pixels[index];
            sampled++;
            // Alpha above 12 counts as opaque. The ratio this feeds is named nonBlack but measures
            // opacity.
            if (pixel.a > 12) nonTransparent++;
            // Rec. 709 luma weights, scaled to 0–1.
            double luma = (pixel.r * 0.2126 + pixel.g * 0.7152 + pixel.b * 0.0722) / 255.0;
            sum += luma;
            sumSquares += luma * luma;
            if (luma < 0.035) dark++;
        }

        double mean = sum / Math.Max(1, sampled);
        // Variance is E[x²] minus the mean squared, floored at zero against rounding error.
        double variance = Math.Max(0.0, (sumSquares / Math.Max(1, sampled)) - (mean * mean));
        double nonBlack = nonTransparent / (double)Math.Max(1, sampled);
        double darkRatio = dark / (double)Math.Max(1, sampled);
        // With darkRatio 0.9 and variance 0.01, the score is 0.9 × (1 − 0.04) = 0.864. A variance
        // of 0.25 or more drives the score to 0.
        double blackScore = darkRatio * (1.0 - Math.Min(0.25, variance) * 4.0);
        // All four must hold: over 35% of samples opaque, mean luma above 0.018, variance above
        // 0.00002 (not a flat fill), and under 98.5% dark samples.
        bool usable = nonBlack > 0.35 && mean > 0.018 && variance > 0.00002 && darkRatio < 0.985;
        return new ImageAnalysis { Usable = usable, BlackScore = Math.Round(blackScore, 4) };
    }

    /// <summary>
    /// The image Path stays empty until SavePackage writes the PNG and fills it in. Both timestamps
    /// share one UTC instant in round-trip ("O") format.
    /// </summary>
    private static MapAtlasPackage BuildSuccessPackage(
        string mapId,
        string displayName,
        string sceneName,
        string levelBarcode,
        string source,
        MapAtlasBounds bounds,
        MapAtlasResolutionPlan plan,
        MapAtlasImage image,
        string hash,
        MapAtlasDiagnostics diagnostics)
    {
        DateTime now = DateTime.UtcNow;
        string fingerprint = BuildFingerprint(mapId, sceneName, levelBarcode, bounds);
        return new MapAtlasPackage
        {
            SchemaVersion = SchemaVersion,
            MapId = mapId ?? "",
            MapFingerprint = fingerprint,
            DisplayName = displayName ?? "",
            SceneName = sceneName ?? "",
            LevelBarcode = levelBarcode ?? "",
            ModSource = source ?? "unknown",
            GameVersion = Application.version ?? "",
            ModVersion = ModAutoUpdateModule.InstalledVersion ?? "",
            CaptureVersion = CaptureVersion,
            BoundsWorld = bounds,
            CoordinateTransform = MapAtlasTransform.FromCameraFrame(bounds, image.Width, image.Height),
            OverviewImage = new MapAtlasOverviewImage
            {
                Width = image.Width,
                Height = image.Height,
                Format = "png",
                Hash = hash,
                Path = ""
            },
            Tiles = plan.ShouldTile ? MapAtlasTiles.From(plan) : null,
            WorldUnitsPerPixel = plan.WorldUnitsPerPixel,
            CaptureStatus = "success",
            Diagnostics = diagnostics,
            CreatedAt = now.ToString("O", CultureInfo.InvariantCulture),
            UpdatedAt = now.ToString("O", CultureInfo.InvariantCulture)
        };
    }

    /// <summary>
    /// Leaves bounds, transform, image and tiles unset. The fingerprint is built without bounds, so
    /// it differs from a success fingerprint for the same ids.
    /// </summary>
    private static MapAtlasPackage BuildFailedPackage(
        string mapId,
        string displayName,
        string sceneName,
        string levelBarcode,
        string source,
        MapAtlasDiagnostics diagnostics,
        string error)
    {
        DateTime now = DateTime.UtcNow;
        // An earlier error, such as the exception message, takes precedence over the error passed
        // in.
        diagnostics.Error = string.IsNullOrWhiteSpace(diagnostics.Error) ? error : diagnostics.Error;
        return new MapAtlasPackage
        {
            SchemaVersion = SchemaVersion,
            MapId = mapId ?? "",
            MapFingerprint = BuildFingerprint(mapId, sceneName, levelBarcode, null),
            DisplayName = displayName ?? "",
            SceneName = sceneName ?? "",
            LevelBarcode = levelBarcode ?? "",
            ModSource = source ?? "unknown",
            GameVersion = Application.version ?? "",
            ModVersion = ModAutoUpdateModule.InstalledVersion ?? "",
            CaptureVersion = CaptureVersion,
            CaptureStatus = "failed",
            Diagnostics = diagnostics,
            CreatedAt = now.ToString("O", CultureInfo.InvariantCulture),
            UpdatedAt = now.ToString("O", CultureInfo.InvariantCulture)
        };
    }

    /// <summary>
    /// Any failure is logged and swallowed, so a capture's return value does not depend on whether
    /// saving worked.
    /// </summary>
    private static void SavePackage(MapAtlasPackage? package, byte[]? overviewPng)
    {
        if (package is null) return;

        try
        {
            // The folder is the fingerprint plus the first 16 hex digits of the PNG hash, or
            // "failed". Failed saves for one fingerprint share a folder and overwrite each other.
            // Different images get separate folders.
            string folderName = SafePathSegment(package.MapFingerprint) + "-" + (overviewPng is null ? "failed" : Sha256Hex(overviewPng)[..16]);
            string folder = Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "GalriBex", "Milsim", "MapPackages", folderName);
            Directory.CreateDirectory(folder);

            if (overviewPng is not null && overviewPng.Length > 0)
            {
                string imagePath = Path.Combine(folder, "overview.png");
                File.WriteAllBytes(imagePath, overviewPng);
                // The path is set before serialising, so package.json records where the PNG lives.
                if (package.OverviewImage is not null)
                    package.OverviewImage.Path = imagePath;
            }

            string json = JsonSerializer.Serialize(package, JsonOptions);
            File.WriteAllText(Path.Combine(folder, "package.json"), json, Encoding.UTF8);
            _lastLocalPackageJson = json;
        }
        catch (Exception ex)
        {
            DiagnosticLog.Failure("Maps", "atlas.save", "MAP_ATLAS_SAVE_FAILED", $"asset={package.MapFingerprint} imageBytes={overviewPng?.Length ?? 0} retry=none", ex);
        }
    }

    /// <summary>
    /// Joins the ids with '|'. For a success it also appends the X/Z bounds to two decimals, so a
    /// change in detected bounds gives a new fingerprint.
    /// </summary>
    private static string BuildFingerprint(string mapId, string sceneName, string levelBarcode, MapAtlasBounds? bounds)
    {
        string raw = $"{mapId}|{sceneName}|{levelBarcode}";
        if (bounds is not null)
            raw += $"|{bounds.MinX:F2}|{bounds.MaxX:F2}|{bounds.MinZ:F2}|{bounds.MaxZ:F2}";
        // Keeps the first 32 of the 64 hex digits, which is 128 bits of the hash.
        return Sha256Hex(Encoding.UTF8.GetBytes(raw)).Substring(0, 32);
    }

    private static string Sha256Hex(byte[] bytes)
    {
        using SHA256 sha = SHA256.Create();
        // Produces 64 lowercase hex digits with no separators.
        return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Maps every character except letters, digits, '-' and '_' to '_'. An empty or null value
    /// becomes "unknown".
    /// </summary>
    private static string SafePathSegment(string? value)
    {
        value ??= "";
        StringBuilder sb = new(value.Length);
        foreach (char c in value)
            sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
        return sb.Length == 0 ? "unknown" : sb.ToString();
    }

    /// <summary>
    /// Gathers candidate boxes from the navmesh, terrains, renderers and colliders, drops weak
    /// outliers, and merges the rest into one box.
    /// </summary>
    internal sealed class MapAtlasBoundsDetector
    {
        private const int MaxIgnoredBoundsDiagnostics = 96;

        private readonly MapAtlasDiagnostics _diagnostics;
        private readonly List<CandidateBounds> _candidates = new();

        private MapAtlasBoundsDetector(MapAtlasDiagnostics diagnostics)
        {
            _diagnostics = diagnostics;
        }

        /// <summary>
        /// Each collector catches its own exceptions into Warnings, so one failing source does not
        /// stop the others.
        /// </summary>
        internal static MapAtlasBounds? Resolve(MapAtlasDiagnostics diagnostics)
        {
            var detector = new MapAtlasBoundsDetector(diagnostics);
            detector.CollectNavMesh();
            detector.CollectTerrains();
            detector.CollectStaticRenderers();
            detector.CollectStaticColliders();
            return detector.Resolve();
        }

        private void CollectNavMesh()
        {
            try
            {
                NavMeshTriangulation tri = NavMesh.CalculateTriangulation();
                if (tri.vertices == null || tri.vertices.Length < 3) return;
                // Navmesh and terrain candidates are strong, which exempts them from the outlier
                // filters in Resolve.
                if (TryBoundsFromPoints(tri.vertices, out Bounds b))
                    Add("navmesh", "NavMesh", b, strong: true);
            }
            catch (Exception ex)
            {
                _diagnostics.Warnings.Add("navmesh: " + ex.Message);
            }
        }

        private void CollectTerrains()
        {
            try
            {
                Terrain[]? terrains = Terrain.activeTerrains;
                if (terrains is null) return;
                foreach (Terrain terrain in terrains)
                {
                    // The bool cast is Unity's check for a destroyed object.
                    if (terrain == null || !(bool)terrain) continue;
                    TerrainData data = terrain.terrainData;
                    if (data == null) continue;
                    Vector3 size = data.size;
                    if (!Finite(size) || size.x <= 0 || size.z <= 0) continue;
                    // A terrain's position is its minimum corner, so its centre is the position
                    // plus half its size.
                    Bounds bounds = new(terrain.transform.position + size * 0.5f, size);
                    Add("terrain", terrain.name, bounds, strong: true);
                }
            }
            catch (Exception ex)
            {
                _diagnostics.Warnings.Add("terrain: " + ex.Message);
            }
        }

        private void CollectStaticRenderers()
        {
            try
            {
                // Renderers and colliders are weak candidates, accepted only when LooksStructural
                // passes and later subject to the outlier filters.
                Renderer[] renderers = UnityEngine.Object.FindObjectsOfType<Renderer>();
                foreach (Renderer renderer in renderers)
                {
                    if (renderer == null || !(bool)renderer || !renderer.enabled) continue;
                    if (!LooksStructural(renderer.gameObject)) continue;
                    Add("renderer", renderer.name, renderer.bounds, strong: false);
                }
            }
            catch (Exception ex)
            {
                _diagnostics.Warnings.Add("renderers: " + ex.Message);
            }
        }

        private void CollectStaticColliders()
        {
            try
            {
                Collider[] colliders = UnityEngine.Object.FindObjectsOfType<Collider>();
                foreach (Collider collider in colliders)
                {
                    // Trigger volumes are skipped because they mark areas rather than geometry.
                    if (collider == null || !(bool)collider || !collider.enabled || collider.isTrigger) continue;
                    if (!LooksStructural(collider.gameObject)) continue;
                    Add("collider", collider.name, collider.bounds, strong: false);
                }
            }
            catch (Exception ex)
            {
                _diagnostics.Warnings.Add("colliders: " + ex.Message);
            }
        }

        private bool LooksStructural(GameObject go)
        {
            if (go == null || !(bool)go) return false;
            string name = go.name?.ToLowerInvariant() ?? "";
            // Exclusions are checked before inclusions, so a name that matches both is rejected.
            // The "ui" inside "building" is not a UI object.
            if (name.Contains("player") || name.Contains("avatar") || name.Contains("npc") ||
                name.Contains("weapon") || name.Contains("gun") || name.Contains("magazine") ||
                name.Contains("canvas") || name.Replace("building", "").Contains("ui") || name.Contains("particle") ||
                name.Contains("sky") || name.Contains("background"))
                return false;
            // Anything under a Rigidbody is treated as movable and rejected, even if it is static
            // or has a matching name.
            if (go.GetComponentInParent<Rigidbody>() != null) return false;
            return go.isStatic ||
                   name.Contains("level") || name.Contains("geo") || name.Contains("terrain") ||
                   name.Contains("map") || name.Contains("floor") || name.Contains("wall") ||
                   name.Contains("building") || name.Contains("collider");
        }

        /// <summary>
        /// Unusable boxes are only logged, so they never count toward the medians.
        /// </summary>
        private void Add(string source, string name, Bounds bounds, bool strong)
        {
            if (!IsUsable(bounds))
            {
                AddIgnored($"{source}:{Short(name)} unusable {Format(bounds)}");
                return;
            }
            _candidates.Add(new CandidateBounds
            {
                Source = source,
                Name = Short(name),
                Bounds = bounds,
                Strong = strong
            });
        }

        /// <summary>
        /// Medians cover every candidate, strong ones included. The centre median is per axis, so
        /// it may not match any one candidate.
        /// </summary>
        private MapAtlasBounds? Resolve()
        {
            _diagnostics.CandidateBounds = _candidates.Count;
            if (_candidates.Count == 0) return null;

            float medianX = Median(_candidates.Select(c => c.Bounds.center.x));
            float medianZ = Median(_candidates.Select(c => c.Bounds.center.z));
            // With a median area of 40 m², weak candidates over 720 m² are dropped.
            float medianArea = Math.Max(1.0f, Median(_candidates.Select(c => Area(c.Bounds))));
            // The 25 m floor puts the distance cutoff at 200 m or more.
            float medianDistance = Math.Max(25f, Median(_candidates.Select(c => Vector2.Distance(new Vector2(c.Bounds.center.x, c.Bounds.center.z), new Vector2(medianX, medianZ)))));

            Bounds? combined = null;
            int accepted = 0;
            // OrderByDescending on a bool puts strong candidates first. Order does not change the
            // merged box, only the order of the ignore log.
            foreach (CandidateBounds candidate in _candidates.OrderByDescending(c => c.Strong))
            {
                float distance = Vector2.Distance(new Vector2(candidate.Bounds.center.x, candidate.Bounds.center.z), new Vector2(medianX, medianZ));
                float area = Area(candidate.Bounds);

                if (!candidate.Strong && distance > medianDistance * MedianDistanceMultiplier)
                {
                    AddIgnored($"{candidate.Source}:{candidate.Name} outlier distance {distance:F1}m");
                    continue;
                }
                if (!candidate.Strong && area > medianArea * MaximumCandidateAreaMultiplier)
                {
                    AddIgnored($"{candidate.Source}:{candidate.Name} outlier area {area:F1}m2");
                    continue;
                }

                if (combined is null) combined = candidate.Bounds;
                else { Bounds next = combined.Value; next.Encapsulate(candidate.Bounds); combined = next; }
                accepted++;
            }

            if (combined is null || accepted == 0) return null;
            Bounds finalBounds = combined.Value;
            // A merged box narrower than 5 m on X or Z is treated as no map.
            if (finalBounds.size.x < 5f || finalBounds.size.z < 5f) return null;

            _diagnostics.AcceptedBounds = accepted;
            return MapAtlasBounds.From(finalBounds);
        }

        /// <summary>
        /// The first kept point seeds a zero-size box. Encapsulating into the default Bounds
        /// instead would pull the world origin in.
        /// </summary>
        private static bool TryBoundsFromPoints(Vector3[] points, out Bounds bounds)
        {
            bounds = default;
            bool any = false;
            foreach (Vector3 p in points)
            {
                if (!Finite(p) || Mathf.Abs(p.x) > MaximumWorldCoordinate || Mathf.Abs(p.z) > MaximumWorldCoordinate) continue;
                if (!any)
                {
                    bounds = new Bounds(p, Vector3.zero);
                    any = true;
                }
                else
                {
                    bounds.Encapsulate(p);
                }
            }
            return any;
        }

        /// <summary>
        /// A box must be finite, between 0.25 m and 20000 m on X and Z, and have its centre within
        /// ±10000. Y is not checked.
        /// </summary>
        private static bool IsUsable(Bounds b)
            => Finite(b.center) && Finite(b.size) &&
               b.size.x >= 0.25f && b.size.z >= 0.25f &&
               b.size.x <= 20000f && b.size.z <= 20000f &&
               Mathf.Abs(b.center.x) <= MaximumWorldCoordinate &&
               Mathf.Abs(b.center.z) <= MaximumWorldCoordinate;

        private static bool Finite(Vector3 v) => !float.IsNaN(v.x) && !float.IsInfinity(v.x) && !float.IsNaN(v.y) && !float.IsInfinity(v.y) && !float.IsNaN(v.z) && !float.IsInfinity(v.z);
        /// <summary>
        /// Drops NaN and infinities and returns 0 when nothing is left. For [1,3,5,7] it returns
        /// (3+5)/2 = 4.
        /// </summary>
        private static float Median(IEnumerable<float> values)
        {
            var sorted = values.Where(v => !float.IsNaN(v) && !float.IsInfinity(v)).OrderBy(v => v).ToList();
            if (sorted.Count == 0) return 0f;
            int mid = sorted.Count / 2;
            return sorted.Count % 2 == 1 ? sorted[mid] : (sorted[mid - 1] + sorted[mid]) * 0.5f;
        }
        /// <summary>
        /// Floored at 0.01 m² so a flat box never has zero area.
        /// </summary>
        private static float Area(Bounds b) => Math.Max(0.01f, b.size.x * b.size.z);
        /// <summary>
        /// Caps the ignore log at 96 entries; later ones are dropped silently.
        /// </summary>
        private void AddIgnored(string message)
        {
            if (_diagnostics.IgnoredBounds.Count < MaxIgnoredBoundsDiagnostics)
                _diagnostics.IgnoredBounds.Add(message);
        }
        /// <summary>
        /// Blank names become "unnamed", and longer names are cut to 48 characters.
        /// </summary>
        private static string Short(string value) => string.IsNullOrWhiteSpace(value) ? "unnamed" : value.Length <= 48 ? value : value[..48];
        private static string Format(Bounds b) => $"{b.center.x:F1}/{b.center.z:F1} {b.size.x:F1}x{b.size.z:F1}";

        private sealed class CandidateBounds
        {
            internal string Source = "";
            internal string Name = "";
            internal Bounds Bounds;
            internal bool Strong;
        }
    }

    /// <summary>
    /// Texture size and scale for one capture. CreateFallback derives the retry plan from it.
    /// </summary>
    internal sealed class MapAtlasResolutionPlan
    {
        internal int Width { get; private set; }
        internal int Height { get; private set; }
        internal int TileRows { get; private set; }
        internal int TileColumns { get; private set; }
        internal bool ShouldTile { get; private set; }
        internal float WorldUnitsPerPixel { get; private set; }

        /// <summary>
        /// Bounds 2000×1000 give a long side over 700, so 0.32 m/px. Width 6250 px rounds up to
        /// 8192 and is capped at 6144. Depth 3125 px becomes 4096. Memory is 100,663,296 bytes,
        /// under the cap, and tiling is on because the width reached the cap.
        /// </summary>
        internal static MapAtlasResolutionPlan Create(MapAtlasBounds bounds, MapAtlasDiagnostics diagnostics)
        {
            float longSide = Math.Max(bounds.Width, bounds.Depth);
            float targetWorldUnitsPerPixel = longSide <= 180f ? 0.08f : longSide <= 700f ? 0.16f : 0.32f;
            // The cap is 6144 or the GPU's limit if smaller, but never below 512.
            int maxTexture = Math.Max(512, Math.Min(SystemInfo.maxTextureSize, MaxOverviewPixels));
            int width = ClampPowerOfTwo((int)Math.Ceiling(bounds.Width / targetWorldUnitsPerPixel), MinOverviewPixels, maxTexture);
            int height = ClampPowerOfTwo((int)Math.Ceiling(bounds.Depth / targetWorldUnitsPerPixel), MinOverviewPixels, maxTexture);

            long mem = (long)width * height * 4L;
            // Tiling is flagged when either side hits the cap, the memory limit is exceeded, or
            // the long side is over 700 m.
            bool tile = (width >= maxTexture || height >= maxTexture || mem > MaxSingleTextureMemoryBytes || longSide > 700f);
            // Only 6144×6144 (150,994,944 bytes) passes the limit here. The scale is about 0.943,
            // and 5792 rounds down to 5632 on each side.
            if (mem > MaxSingleTextureMemoryBytes)
            {
                float scale = (float)Math.Sqrt(MaxSingleTextureMemoryBytes / (double)Math.Max(1L, mem));
                width = Math.Max(MinOverviewPixels, ClampToMultiple((int)Math.Floor(width * scale), 256));
                height = Math.Max(MinOverviewPixels, ClampToMultiple((int)Math.Floor(height * scale), 256));
            }

            width = Math.Min(width, maxTexture);
            height = Math.Min(height, maxTexture);
            // The coarser axis of the camera's frame (padded, fitted to the aspect and at least the
            // minimum extent) sets the reported m/px, because the texture may cover one axis at a
            // lower density than the other.
            MapAtlasTransform frame = MapAtlasTransform.FromCameraFrame(bounds, width, height);
            float actualWorldUnitsPerPixel = Math.Max(frame.FrameWidth / Math.Max(1, width), frame.FrameDepth / Math.Max(1, height));
            // Tile counts come from the target scale, not the final one. With 2000 m at 0.32 m/px,
            // 6250/2048 rounds up to 4 columns.
            int columns = Math.Max(1, (int)Math.Ceiling(bounds.Width / Math.Max(0.001f, targetWorldUnitsPerPixel) / TileSize));
            int rows = Math.Max(1, (int)Math.Ceiling(bounds.Depth / Math.Max(0.001f, targetWorldUnitsPerPixel) / TileSize));
            diagnostics.SelectedWorldUnitsPerPixel = actualWorldUnitsPerPixel;

            return new MapAtlasResolutionPlan
            {
                Width = width,
                Height = height,
                TileColumns = tile ? columns : 1,
                TileRows = tile ? rows : 1,
                ShouldTile = tile,
                WorldUnitsPerPixel = actualWorldUnitsPerPixel
            };
        }

        /// <summary>
        /// Halves each side with a floor of 1024 and doubles m/px, keeping the tile grid. For
        /// example, 4096×2048 at 0.05 becomes 2048×1024 at 0.1.
        /// </summary>
        internal MapAtlasResolutionPlan CreateFallback()
        {
            int width = Math.Max(1024, Width / 2);
            int height = Math.Max(1024, Height / 2);
            return new MapAtlasResolutionPlan
            {
                Width = width,
                Height = height,
                TileRows = TileRows,
                TileColumns = TileColumns,
                ShouldTile = ShouldTile,
                WorldUnitsPerPixel = WorldUnitsPerPixel * 2f
            };
        }

        /// <summary>
        /// Doubles from the minimum while below both the value and the cap. With a value of 6250
        /// the steps are 2048, 4096, 8192, then the result is clamped to 6144. The minimum still
        /// wins over a smaller cap, which the caller clamps again.
        /// </summary>
        private static int ClampPowerOfTwo(int value, int min, int max)
        {
            int result = min;
            while (result < value && result < max) result *= 2;
            return Math.Max(min, Math.Min(max, result));
        }

        /// <summary>
        /// Rounds down to a multiple of the given size, with at least one multiple.
        /// </summary>
        private static int ClampToMultiple(int value, int multiple)
            => Math.Max(multiple, (value / multiple) * multiple);
    }

    /// <summary>
    /// Holds both the raw pixels for Analyze and the encoded PNG for hashing and saving.
    /// </summary>
    private sealed class MapAtlasImage
    {
        internal int Width;
        internal int Height;
        internal byte[]? Png;
        internal Color32[]? Pixels;
    }
}
