using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace DalvoRo.Modules.Milsim
{
    /// <summary>
    /// One faction of the pool: display data, player limit, saved vehicles and allowed avatars.
    /// Stored in the pack's factionRegistry and sent to clients in the state snapshot.
    /// </summary>
    internal sealed class MilsimFaction
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = "";

        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [JsonPropertyName("tag")]
        public string Tag { get; set; } = "";

        [JsonPropertyName("flagCode")]
        public string FlagCode { get; set; } = "";

        [JsonPropertyName("colorHex")]
        public string ColorHex { get; set; } = "";

        /// <summary>0 = no player limit.</summary>
        [JsonPropertyName("teamLimit")]
        public int TeamLimit { get; set; }

        [JsonPropertyName("vehicles")]
        public List<MilsimLoadouts.VehicleDefinition> Vehicles { get; set; } = new();

        /// <summary>Allowed avatar barcodes; empty allows any avatar.</summary>
        [JsonPropertyName("avatars")]
        public List<string> Avatars { get; set; } = new();

        /// <summary>
        /// A copy that shares no list with this one, so edits to either stay apart. Vehicles are
        /// copied through CloneNormalized.
        /// </summary>
        internal MilsimFaction Clone() => new MilsimFaction
        {
            Id = Id,
            Name = Name,
            Tag = Tag,
            FlagCode = FlagCode,
            ColorHex = ColorHex,
            TeamLimit = TeamLimit,
            Vehicles = Vehicles?.Where(vehicle => vehicle != null).Select(vehicle => vehicle.CloneNormalized()).ToList() ?? new(),
            Avatars = Avatars?.ToList() ?? new()
        };
    }
}
