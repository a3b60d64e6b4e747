/*
 * Defines the JSON contracts and in-memory records for loadout packs: a cloud snapshot, pack
 * metadata and a pack choice, plus plain holders for tracked items, queued spawns and carried-item
 * teleports. Snapshot dictionaries are read through a converter that accepts either one JSON
 * object or an array of objects, merges them into one case-insensitive map, and skips rows that
 * fail to deserialize. On write, the converter always emits a single object. The remaining classes
 * hold fields only and carry no behaviour of their own.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using UnityEngine;

namespace DalvoRo.Modules.Milsim;

internal static partial class MilsimLoadouts
{
    internal sealed partial class CloudLoadoutSnapshot
    {
        /// <summary>
        /// Only a default for newly built snapshots; on deserialization a schemaVersion present in
        /// the JSON overwrites it.
        /// </summary>
        [JsonPropertyName("schemaVersion")]
        public int SchemaVersion { get; set; } = 3;
        [JsonPropertyName("exportedAtUtc")]
        public System.DateTime ExportedAtUtc { get; set; } = System.DateTime.UtcNow;
        [JsonPropertyName("admins")]
        public List<ulong> Admins { get; set; } = new();
        [JsonPropertyName("adminAccounts")]
        public List<string> AdminAccounts { get; set; } = new();
        [JsonPropertyName("presets")]
        public List<LoadoutPreset> Presets { get; set; } = new();
        [JsonPropertyName("itemNames")]
        [JsonConverter(typeof(DictionaryOrArrayConverter<string>))]
        public Dictionary<string, string> ItemNames { get; set; } = new();
        [JsonPropertyName("teamNames")]
        [JsonConverter(typeof(DictionaryOrArrayConverter<string>))]
        public Dictionary<string, string> TeamNames { get; set; } = new();
        [JsonPropertyName("teamAvatars")]
        [JsonConverter(typeof(DictionaryOrArrayConverter<List<string>>))]
        public Dictionary<string, List<string>> TeamAvatars { get; set; } = new();
        [JsonPropertyName("factions")]
        [JsonConverter(typeof(DictionaryOrArrayConverter<MilsimLoadouts.FactionDefinition>))]
        public Dictionary<string, FactionDefinition> Factions { get; set; } = new();
    }

    /// <summary>
    /// Reads a string-keyed map from either shape and always writes the object shape, so array
    /// input comes back as one merged object after a round trip.
    /// </summary>
    public sealed class DictionaryOrArrayConverter<TValue> : JsonConverter<Dictionary<string, TValue>>
    {
        public override Dictionary<string, TValue> Read(ref Utf8JsonReader reader, System.Type typeToConvert, JsonSerializerOptions options)
        {
            // A JSON null gives an empty map, not a null reference.
            if (reader.TokenType == JsonTokenType.Null)
                return new Dictionary<string, TValue>(System.StringComparer.OrdinalIgnoreCase);

            // ParseValue consumes the whole value and advances the reader past it, which a
            // converter's Read must do; the document is disposed on exit.
            using var element = JsonDocument.ParseValue(ref reader);
            // Keys are compared ignoring case, so "Red" and "red" collapse into one entry and the
            // later one wins.
            var map = new Dictionary<string, TValue>(System.StringComparer.OrdinalIgnoreCase);
            JsonElement root = element.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                AddObjectEntries(root, map, options);
                return map;
            }

            // For example, [{"a":1},{"b":2},"x"] yields {a:1, b:2}; non-object items are skipped.
            // Any other root kind, such as a string or number, yields an empty map.
            if (root.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement item in root.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object)
                        continue;
                    AddObjectEntries(item, map, options);
                }
            }
            return map;
        }

        /// <summary>
        /// A null dictionary is written as {} rather than null.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, Dictionary<string, TValue> value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            if (value != null)
            {
                foreach (KeyValuePair<string, TValue> entry in value)
                {
                    writer.WritePropertyName(entry.Key);
                    // Values are serialized with the same options, so converters for nested types
                    // still apply.
                    JsonSerializer.Serialize(writer, entry.Value, options);
                }
            }
            writer.WriteEndObject();
        }

        /// <summary>
        /// Deserializes each property on its own from its raw text, so one bad row cannot discard
        /// the others; a repeated key overwrites the earlier value.
        /// </summary>
        private static void AddObjectEntries(JsonElement source, Dictionary<string, TValue> destination, JsonSerializerOptions options)
        {
            foreach (JsonProperty property in source.EnumerateObject())
            {
                try
                {
                    // Only JsonException is skipped; any other exception thrown here leaves Read.
                    // A JSON null value is stored as default(TValue).
                    TValue value = JsonSerializer.Deserialize<TValue>(property.Value.GetRawText(), options);
                    destination[property.Name] = value;
                }
                catch (JsonException)
                {
                    // Ignore malformed rows while keeping valid entries.
                    continue;
                }
            }
        }
    }

    /// <summary>
    /// Its defaults describe the system base pack. IsLocal matches StorageKey against LocalPackName
    /// ignoring case, and Id is simply StorageKey.
    /// </summary>
    internal sealed class PackChoice
    {
        internal string SourceType = "System";
        internal string StorageKey = "system-galribex-base";
        internal string DisplayName = "GalriBex Base";
        internal string OwnerName = "";
        internal string Slug = "";
        internal string SystemKey = "";
        internal long PackId;
        internal long Revision;
        internal long InstalledRevision;
        internal bool IsOwned;
        internal bool IsSubscribed;
        internal bool IsSystem;
        internal int FactionCount;
        internal int LoadoutCount;
        internal string SyncState = "SYNCED";
        internal bool HasPendingUpdate;
        internal bool IsLocal => string.Equals(StorageKey, LocalPackName, System.StringComparison.OrdinalIgnoreCase);
        /// <summary>The pack's identity in the library: its storage key (see SystemBasePackId).</summary>
        internal string Id => StorageKey;
    }

    /// <summary>
    /// Serialized shape of a pack's metadata. Unlike PackChoice, SourceType defaults to "Website",
    /// and the timestamps are kept as raw strings that nothing here parses.
    /// </summary>
    private sealed class PackMetadataFile
    {
        [JsonPropertyName("packId")]
        public long PackId { get; set; }
        [JsonPropertyName("revision")]
        public long Revision { get; set; }
        [JsonPropertyName("installedRevision")]
        public long InstalledRevision { get; set; }
        [JsonPropertyName("verifiedSourceRevision")]
        public long VerifiedSourceRevision { get; set; }
        [JsonPropertyName("sourceType")]
        public string SourceType { get; set; } = "Website";
        [JsonPropertyName("slug")]
        public string Slug { get; set; } = "";
        [JsonPropertyName("displayName")]
        public string DisplayName { get; set; } = "";
        [JsonPropertyName("ownerName")]
        public string OwnerName { get; set; } = "";
        [JsonPropertyName("systemKey")]
        public string SystemKey { get; set; } = "";
        [JsonPropertyName("updatedAtUtc")]
        public string UpdatedAtUtc { get; set; } = "";
        [JsonPropertyName("lastSyncedAtUtc")]
        public string LastSyncedAtUtc { get; set; } = "";
        [JsonPropertyName("notificationsPending")]
        public bool NotificationsPending { get; set; }
        [JsonPropertyName("isOwned")]
        public bool IsOwned { get; set; }
        [JsonPropertyName("isSubscribed")]
        public bool IsSubscribed { get; set; }
        [JsonPropertyName("isSystem")]
        public bool IsSystem { get; set; }
        [JsonPropertyName("embeddedContentRevision")]
        public long EmbeddedContentRevision { get; set; }
        [JsonPropertyName("factionCount")]
        public int FactionCount { get; set; }
        [JsonPropertyName("loadoutCount")]
        public int LoadoutCount { get; set; }
    }

    /// <summary>
    /// Tracks a spawned item by instance id, object and barcode, together with when it was last
    /// seen.
    /// </summary>
    private sealed class PersonalItem
    {
        internal int InstanceId;
        internal GameObject Object;
        internal string Barcode;
        internal float LastSeenTime;
        internal bool SpentSingleUseLauncher;
    }

    /// <summary>
    /// A queued spawn with its barcode, pose and the SpawnAt time; Index and Total travel with it.
    /// </summary>
    private sealed class PendingDeploymentSpawn
    {
        internal string Barcode;
        internal string SourceReason;
        internal Vector3 Position;
        internal Quaternion Rotation;
        internal float SpawnAt;
        internal int Index;
        internal int Total;
    }

    /// <summary>
    /// State for one owned spawn while it waits, with its expiry, insertion deadline and attempt
    /// count, next attempt time, and flags for holster confirmation and an observed drop.
    /// </summary>
    private sealed class PendingOwnedSpawn
    {
        internal int Generation;
        internal bool RequestedInNetworkSession;
        internal string Barcode;
        internal Vector3 Position;
        internal float ExpiresAt;
        internal LoadoutSlotIntent SlotIntent;
        internal string SourceReason;
        internal float InsertionDeadline;
        internal int InsertionAttempts;
        internal GameObject Object;
        internal Quaternion Rotation;
        internal float NextAttemptAt;
        internal bool AwaitingHolsterConfirmation;
        internal bool NativeDropObserved;
    }
    /// <summary>
    /// A spawn held back until its Deadline, tagged with the Generation it was requested in.
    /// </summary>
    private sealed class DeferredLoadoutSpawn
    {
        internal int Generation;
        internal string Barcode;
        internal Vector3 Position;
        internal Quaternion Rotation;
        internal string Reason;
        internal float Deadline;
    }

    /// <summary>
    /// Captures a head pose plus one pose per carried object; Items is keyed by GameObject, so each
    /// object has at most one entry. The reference is readonly, but its entries can still change.
    /// </summary>
    internal sealed class CarriedTeleport
    {
        internal Vector3 Head;
        internal Quaternion HeadRotation;
        internal readonly Dictionary<GameObject, (Vector3 Position, Quaternion Rotation)> Items = new();
    }
}
