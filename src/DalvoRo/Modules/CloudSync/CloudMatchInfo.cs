using System.Text.Json.Serialization;

namespace DalvoRo.Modules.CloudSync;

/// <summary>
/// The website's view of one uploaded match: an inventory item, or the reply to a record upload.
/// </summary>
internal sealed class CloudMatchInfo
{
    [JsonPropertyName("matchId")] public string MatchId { get; set; } = "";
    [JsonPropertyName("isFinished")] public bool IsFinished { get; set; }
    [JsonPropertyName("hasMap")] public bool HasMap { get; set; }
    [JsonPropertyName("recordRevision")] public long RecordRevision { get; set; }
    [JsonPropertyName("contentHash")] public string ContentHash { get; set; } = "";
    [JsonPropertyName("indexState")] public string IndexState { get; set; } = "";
}
