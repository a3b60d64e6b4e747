using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DalvoRo.Modules.Diagnostics;

/// <summary>
/// A captured map atlas: written as package.json beside overview.png, kept in the discovered-maps
/// cache and sent as the discovery's metadata. The names are fixed camelCase, so the package reads
/// back the same whichever serializer options wrote it.
/// </summary>
internal sealed class MapAtlasPackage
{
    [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; set; }
    [JsonPropertyName("mapId")] public string MapId { get; set; } = "";
    [JsonPropertyName("mapFingerprint")] public string MapFingerprint { get; set; } = "";
    [JsonPropertyName("displayName")] public string DisplayName { get; set; } = "";
    [JsonPropertyName("sceneName")] public string SceneName { get; set; } = "";
    [JsonPropertyName("levelBarcode")] public string LevelBarcode { get; set; } = "";
    [JsonPropertyName("modSource")] public string ModSource { get; set; } = "";
    [JsonPropertyName("gameVersion")] public string GameVersion { get; set; } = "";
    [JsonPropertyName("modVersion")] public string ModVersion { get; set; } = "";
    [JsonPropertyName("captureVersion")] public string CaptureVersion { get; set; } = "";
    [JsonPropertyName("boundsWorld")] public MapAtlasBounds BoundsWorld { get; set; }
    [JsonPropertyName("coordinateTransform")] public MapAtlasTransform CoordinateTransform { get; set; }
    [JsonPropertyName("overviewImage")] public MapAtlasOverviewImage OverviewImage { get; set; }
    [JsonPropertyName("tiles")] public MapAtlasTiles Tiles { get; set; }
    /// <summary>World metres per overview pixel on the coarser axis.</summary>
    [JsonPropertyName("worldUnitsPerPixel")] public float WorldUnitsPerPixel { get; set; }
    /// <summary>"success" or "failed".</summary>
    [JsonPropertyName("captureStatus")] public string CaptureStatus { get; set; } = "";
    [JsonPropertyName("diagnostics")] public MapAtlasDiagnostics Diagnostics { get; set; }
    [JsonPropertyName("createdAt")] public string CreatedAt { get; set; } = "";
    [JsonPropertyName("updatedAt")] public string UpdatedAt { get; set; } = "";
}

/// <summary>
/// How the capture went, for the package and for diagnosing black or missing images.
/// </summary>
internal sealed class MapAtlasDiagnostics
{
    [JsonPropertyName("graphicsApi")] public string GraphicsApi { get; set; } = "";
    [JsonPropertyName("maxTextureSize")] public int MaxTextureSize { get; set; }
    [JsonPropertyName("supportsAsyncGpuReadback")] public bool SupportsAsyncGpuReadback { get; set; }
    [JsonPropertyName("renderTextureFormat")] public string RenderTextureFormat { get; set; } = "";
    /// <summary>0 for a clean image up to 1 for an all-black one.</summary>
    [JsonPropertyName("blackImageScore")] public double BlackImageScore { get; set; }
    [JsonPropertyName("retryCount")] public int RetryCount { get; set; }
    [JsonPropertyName("error")] public string Error { get; set; } = "";
    /// <summary>"&lt;width&gt;x&lt;height&gt;" of the captured texture.</summary>
    [JsonPropertyName("selectedResolution")] public string SelectedResolution { get; set; } = "";
    [JsonPropertyName("tileCount")] public int TileCount { get; set; }
    [JsonPropertyName("warnings")] public List<string> Warnings { get; set; } = new();
    [JsonPropertyName("ignoredBounds")] public List<string> IgnoredBounds { get; set; } = new();
    [JsonPropertyName("candidateBounds")] public int CandidateBounds { get; set; }
    [JsonPropertyName("acceptedBounds")] public int AcceptedBounds { get; set; }
    [JsonPropertyName("selectedWorldUnitsPerPixel")] public float SelectedWorldUnitsPerPixel { get; set; }
}

/// <summary>
/// The overview image; Path is the local overview.png and stays empty until it is written.
/// </summary>
internal sealed class MapAtlasOverviewImage
{
    [JsonPropertyName("width")] public int Width { get; set; }
    [JsonPropertyName("height")] public int Height { get; set; }
    [JsonPropertyName("format")] public string Format { get; set; } = "png";
    /// <summary>Lowercase hex SHA-256 of the PNG.</summary>
    [JsonPropertyName("hash")] public string Hash { get; set; } = "";
    [JsonPropertyName("path")] public string Path { get; set; } = "";
}

/// <summary>
/// The tile grid planned for a large map: the overview divided into Rows x Columns tiles of at
/// most TileWidth x TileHeight pixels.
/// </summary>
internal sealed class MapAtlasTiles
{
    [JsonPropertyName("rows")] public int Rows { get; set; }
    [JsonPropertyName("columns")] public int Columns { get; set; }
    [JsonPropertyName("tileWidth")] public int TileWidth { get; set; }
    [JsonPropertyName("tileHeight")] public int TileHeight { get; set; }

    internal static MapAtlasTiles From(MapAtlasCaptureModule.MapAtlasResolutionPlan plan)
    {
        int rows = System.Math.Max(1, plan.TileRows), columns = System.Math.Max(1, plan.TileColumns);
        return new MapAtlasTiles
        {
            Rows = rows,
            Columns = columns,
            TileWidth = (plan.Width + columns - 1) / columns,
            TileHeight = (plan.Height + rows - 1) / rows,
        };
    }
}

/// <summary>
/// Maps world X/Z to overview pixels: px = (x - OriginX) * Scale.X and py = (OriginZ - z) *
/// Scale.Y, with pixel (0, 0) at the image's top-left (north-west) corner.
/// </summary>
internal sealed class MapAtlasTransform
{
    /// <summary>Must match the padding and minimum half extent the capture camera uses.</summary>
    private const float Padding = 1.08f;
    private const float MinimumHalfExtent = 25f;

    [JsonPropertyName("projection")] public string Projection { get; set; } = "orthographic_top_down";
    [JsonPropertyName("originX")] public float OriginX { get; set; }
    [JsonPropertyName("originZ")] public float OriginZ { get; set; }
    /// <summary>World metres covered by the whole image.</summary>
    [JsonPropertyName("frameWidth")] public float FrameWidth { get; set; }
    [JsonPropertyName("frameDepth")] public float FrameDepth { get; set; }
    /// <summary>Pixels per world metre along X (image width) and Z (image height).</summary>
    [JsonPropertyName("scale")] public MapAtlasScale Scale { get; set; }

    /// <summary>
    /// The frame the capture camera sees for these bounds at this image size: an orthographic
    /// view centred on the bounds, tall enough for the padded depth and the padded width at the
    /// image's aspect, never less than 50 m.
    /// </summary>
    internal static MapAtlasTransform FromCameraFrame(MapAtlasBounds bounds, int width, int height)
    {
        float aspect = System.Math.Max(0.01f, width / (float)System.Math.Max(1, height));
        float requiredHeight = System.Math.Max(bounds.Depth * Padding, bounds.Width * Padding / aspect);
        float halfExtent = System.Math.Max(MinimumHalfExtent, requiredHeight * 0.5f);
        float frameDepth = halfExtent * 2f, frameWidth = frameDepth * aspect;
        return new MapAtlasTransform
        {
            OriginX = bounds.CenterX - frameWidth * 0.5f,
            OriginZ = bounds.CenterZ + frameDepth * 0.5f,
            FrameWidth = frameWidth,
            FrameDepth = frameDepth,
            Scale = new MapAtlasScale { X = width / frameWidth, Y = height / frameDepth },
        };
    }
}

internal sealed class MapAtlasScale
{
    [JsonPropertyName("x")] public float X { get; set; }
    [JsonPropertyName("y")] public float Y { get; set; }
}
