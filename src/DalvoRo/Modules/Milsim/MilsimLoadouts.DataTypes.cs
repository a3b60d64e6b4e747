/*
 * Declares the JSON shapes for a loadout file (schema version, faction registry, admin lists,
 * presets, name maps, and factions with their vehicles), plus the static state that all the other
 * partial files of MilsimLoadouts share. The data types map their properties to JSON keys through
 * JsonPropertyName, so a key missing from the file leaves the property at its initializer value.
 * VehicleDefinition.CloneNormalized returns a copy with every numeric and text field forced into
 * fixed bounds. The static fields below are mutable and shared by every partial file, and
 * PackStorageLock serializes pack storage work such as the automatic update check.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using DalvoRo.Modules.Corpses;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.FusionSync;
using DalvoRo.Modules.Medical;
using DalvoRo.Modules.PlayerLifecycle;
using UnityEngine;

namespace DalvoRo.Modules.Milsim;

internal static partial class MilsimLoadouts
{
    /// <summary>
    /// Root document of a loadout file; a file that has no "schemaVersion" key reads as 3, and
    /// newly created files write 3.
    /// </summary>
    private sealed class LoadoutFile
    {
        [JsonPropertyName("schemaVersion")]
        public int SchemaVersion { get; set; } = 3;

        [JsonPropertyName("factionRegistry")]
        public MilsimFactions.RegistryState? FactionRegistry { get; set; }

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
        [JsonConverter(typeof(DictionaryOrArrayConverter<FactionDefinition>))]
        public Dictionary<string, FactionDefinition> Factions { get; set; } = new();
    }

    /// <summary>
    /// One named kit for a team and faction; the JSON keys "faction", "team" and "avatar" map to
    /// FactionId, Team and AvatarBarcode.
    /// </summary>
    internal sealed class LoadoutPreset
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [JsonPropertyName("faction")]
        public string FactionId { get; set; } = "";

        [JsonPropertyName("team")]
        public MilsimTeam Team { get; set; }

        [JsonPropertyName("items")]
        public List<string> Items { get; set; } = new();

        [JsonPropertyName("playerLimit")]
        public int PlayerLimit { get; set; } = 0;

        /// <summary>
        /// -1 on any ammo field means no value is set; 0 is a real value.
        /// </summary>
        [JsonPropertyName("ammoLight")]
        public int AmmoLight { get; set; } = -1;

        [JsonPropertyName("ammoMedium")]
        public int AmmoMedium { get; set; } = -1;

        [JsonPropertyName("ammoHeavy")]
        public int AmmoHeavy { get; set; } = -1;

        /// <summary>
        /// Computed rather than stored: true as soon as any ammo field is 0 or more, e.g. Light -1,
        /// Medium 0, Heavy -1 gives true.
        /// </summary>
        [JsonIgnore]
        public bool HasAmmoRule =>
            AmmoLight >= 0 || AmmoMedium >= 0 || AmmoHeavy >= 0;

        [JsonPropertyName("avatar")]
        public string AvatarBarcode { get; set; } = "";

        /// <summary>
        /// Stays null when the preset has no "medicalSupplies" key.
        /// </summary>
        [JsonPropertyName("medicalSupplies")]
        public MedicalSupplyRule? MedicalSupplies { get; set; }
    }

    internal sealed partial class CloudLoadoutSnapshot
    {
        /// <summary>
        /// Adds the faction registry to the cloud snapshot type, mirroring
        /// LoadoutFile.FactionRegistry.
        /// </summary>
        [JsonPropertyName("factionRegistry")]
        public MilsimFactions.RegistryState? FactionRegistry { get; set; }
    }

    internal sealed class VehicleDefinition
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [JsonPropertyName("barcode")]
        public string Barcode { get; set; } = "";

        [JsonPropertyName("class")]
        public string VehicleClass { get; set; } = "Vehicle";

        [JsonPropertyName("crewRequirement")]
        public int CrewRequirement { get; set; } = 1;

        [JsonPropertyName("maxSpawns")]
        public int MaxSpawns { get; set; }

        [JsonPropertyName("ticketCost")]
        public int TicketCost { get; set; }

        [JsonPropertyName("damageProfile")]
        public string DamageProfile { get; set; } = "Auto";

        /// <summary>
        /// 0 is the default and survives normalization; only positive values are clamped.
        /// </summary>
        [JsonPropertyName("hullHealth")]
        public float HullHealth { get; set; }

        [JsonPropertyName("wreckLifetimeSeconds")]
        public float WreckLifetimeSeconds { get; set; }

        [JsonPropertyName("explodesOnDestroy")]
        public bool ExplodesOnDestroy { get; set; } = true;

        /// <summary>
        /// Builds a new bounded instance and leaves this one unchanged; a null barcode becomes "",
        /// and the barcode is trimmed and cut to 256 characters.
        /// </summary>
        internal VehicleDefinition CloneNormalized()
        {
            string barcode = (Barcode ?? "").Trim();
            if (barcode.Length > 256)
                barcode = barcode.Substring(0, 256);
            // Barcode is normalized first because the name falls back to the short form of the
            // already trimmed barcode.
            string name = CleanText(Name, 32, ShortBarcode(barcode));
            // Clamp examples: crew 0 becomes 1, maxSpawns 50 becomes 20, ticketCost -3 becomes 0;
            // hull 50 becomes 100, 20000 becomes 10000, and -5 becomes 0; wreck lifetime 5 becomes
            // 10, 900 becomes 600, and 0 stays 0.
            return new VehicleDefinition
            {
                Name = name,
                Barcode = barcode,
                VehicleClass = CleanText(VehicleClass, 24, "Vehicle"),
                CrewRequirement = Mathf.Clamp(CrewRequirement, 1, 12),
                MaxSpawns = Mathf.Clamp(MaxSpawns, 0, 20),
                TicketCost = Mathf.Clamp(TicketCost, 0, 99),
                DamageProfile = CleanText(DamageProfile, 32, "Auto"),
                HullHealth = HullHealth <= 0f
                    ? 0f
                    : Mathf.Clamp(HullHealth, 100f, 10000f),
                WreckLifetimeSeconds = WreckLifetimeSeconds <= 0f
                    ? 0f
                    : Mathf.Clamp(WreckLifetimeSeconds, 10f, 600f),
                ExplodesOnDestroy = ExplodesOnDestroy
            };
        }
    }

    internal sealed class FactionDefinition
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [JsonPropertyName("vehicles")]
        public List<VehicleDefinition> Vehicles { get; set; } = new();
    }
    /// <summary>
    /// No naming policy is set, so the JSON key names come only from the JsonPropertyName
    /// attributes; output is indented.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Not readonly, so these lists can be replaced whole rather than only edited.
    /// </summary>
    private static List<ulong> _admins = new();
    private static List<string> _adminAccounts = new();
    /// <summary>
    /// Barcode lookups ignore case here, whereas LoadoutFile.ItemNames is built with the default
    /// comparer.
    /// </summary>
    private static readonly Dictionary<string, string> _itemNames =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, int> _vehicleSpawnCounts =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, int> _syncedVehicleCounts =
        new(StringComparer.OrdinalIgnoreCase);
    private static string _lastResult = "";
    private static string _activePack = "system-galribex-base";
    private static List<ulong> _syncedAdmins = new();
    private static List<string> _syncedAdminAccounts = new();
    private static string _syncedPackToken = "";
    /// <summary>
    /// Keyed by Unity instance ID; OnHolsterItemDespawned removes a despawned item from
    /// _issuedItems by that ID.
    /// </summary>
    private static readonly Dictionary<int, PersonalItem> _personalItems = new();
    private static readonly Dictionary<int, GameObject> _issuedItems = new();
    private static readonly HashSet<string> _knownGunBarcodes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Reusable scratch list, kept as a field so it is not allocated again on each use.
    /// </summary>
    private static readonly List<int> _personalItemRemoveBuffer = new();
    private static readonly HashSet<string> _knownLauncherBarcodes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// -1 marks that no death capture has happened yet.
    /// </summary>
    private static float _lastDeathCaptureTime = -1f;

    /// <summary>
    /// Starts true so the cached receivers and barcode counts begin marked out of date;
    /// TryInsertIntoHolster sets this again after a successful insert.
    /// </summary>
    private static bool _personalInventoryDirty = true;
    private static InventorySlotReceiver[] _cachedInventoryReceivers = [];
    private static Dictionary<string, int> _cachedBarcodeCounts =
        new(StringComparer.OrdinalIgnoreCase);

    private static string _issuedKitIdentity = "";

    /// <summary>
    /// FIFO of spawns waiting for deployment, kept apart from the transport-deferred queue below.
    /// </summary>
    private static readonly Queue<PendingDeploymentSpawn> _pendingDeploymentSpawns = new();
    private static readonly List<PendingOwnedSpawn> _pendingOwnedSpawns = [];

    private static string _pendingDeploymentPreset = "";

    private static readonly Dictionary<int, GameObject> _preMatchSpawnedItems = new();
    private static float _spawnGunTrackingUntil = -1f;

    private static float _sceneReadyAt = -999f;

    private static readonly List<PendingOwnedSpawn> _pendingHolsterInsertions = [];
    /// <summary>
    /// Keyed by instance ID; despawn cleanup also drops entries whose object has already been
    /// destroyed.
    /// </summary>
    private static readonly Dictionary<int, GameObject> _knownLocalSlottedItems = new();

    // Time-bounded spawn ownership claims (poolee + expiry).
    private static readonly Dictionary<int, (Poolee Poolee, float Expires)> _deferredSpawnClaims = new();

    /// <summary>
    /// Guards pack file access; UpdateAutomaticPackUpdates holds it across the marker check, the
    /// metadata read and the update apply.
    /// </summary>
    private static readonly object PackStorageLock = new();

    // Spawns waiting for the network transport to become send-ready.
    private static readonly Queue<DeferredLoadoutSpawn> _deferredLoadoutSpawns = new();
}
