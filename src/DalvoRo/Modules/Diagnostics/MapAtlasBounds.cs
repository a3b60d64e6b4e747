using System.Text.Json.Serialization;
using UnityEngine;

namespace DalvoRo.Modules.Diagnostics;

/// <summary>
/// The world box of a captured map. The extents and centre are written for readers of the
/// package and recomputed from the corners when it is read back.
/// </summary>
internal sealed class MapAtlasBounds
{
    [JsonPropertyName("minX")] public float MinX { get; set; }
    [JsonPropertyName("minY")] public float MinY { get; set; }
    [JsonPropertyName("minZ")] public float MinZ { get; set; }
    [JsonPropertyName("maxX")] public float MaxX { get; set; }
    [JsonPropertyName("maxY")] public float MaxY { get; set; }
    [JsonPropertyName("maxZ")] public float MaxZ { get; set; }
    [JsonPropertyName("width")] public float Width => MaxX - MinX;
    [JsonPropertyName("depth")] public float Depth => MaxZ - MinZ;
    [JsonPropertyName("height")] public float Height => MaxY - MinY;
    [JsonPropertyName("centerX")] public float CenterX => (MinX + MaxX) * 0.5f;
    [JsonPropertyName("centerZ")] public float CenterZ => (MinZ + MaxZ) * 0.5f;

    /// <summary>
    /// All corners finite and a positive horizontal extent.
    /// </summary>
    [JsonIgnore]
    public bool IsValid => Finite(MinX) && Finite(MinY) && Finite(MinZ) && Finite(MaxX) && Finite(MaxY) && Finite(MaxZ)
        && Width > 0f && Depth > 0f && Height >= 0f;

    internal static MapAtlasBounds From(Bounds bounds) => new()
    {
        MinX = bounds.min.x, MinY = bounds.min.y, MinZ = bounds.min.z,
        MaxX = bounds.max.x, MaxY = bounds.max.y, MaxZ = bounds.max.z,
    };

    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}
