using System.Text.Json.Serialization;

namespace DalvoRo.Modules.CloudSync;

/// <summary>
/// The release manifest served at /api/galribex/milsim/release: the mod DLL offered to this
/// device and the asset pack that goes with it. Also stored as the asset cache's pending.json.
/// </summary>
internal sealed class GalriBexUpdateManifest
{
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    /// <summary>"public", "early_access", or "assets" when no DLL is offered.</summary>
    [JsonPropertyName("channel")] public string Channel { get; set; } = "";
    [JsonPropertyName("dllUrl")] public string DllUrl { get; set; } = "";
    [JsonPropertyName("dllSha256")] public string DllSha256 { get; set; } = "";
    [JsonPropertyName("dllSize")] public long DllSize { get; set; }
    [JsonPropertyName("notes")] public string Notes { get; set; } = "";
    /// <summary>Seconds until an early-access build becomes public.</summary>
    [JsonPropertyName("publicInSeconds")] public long PublicInSeconds { get; set; }
    [JsonPropertyName("assetsUrl")] public string AssetsUrl { get; set; } = "";
    [JsonPropertyName("assetsSha256")] public string AssetsSha256 { get; set; } = "";
    [JsonPropertyName("assetsSize")] public long AssetsSize { get; set; }
    [JsonPropertyName("assetsVersion")] public string AssetsVersion { get; set; } = "";
    [JsonPropertyName("assetsMinModVersion")] public string AssetsMinModVersion { get; set; } = "";
    [JsonPropertyName("assetsHandheldDigest")] public string AssetsHandheldDigest { get; set; } = "";
}
