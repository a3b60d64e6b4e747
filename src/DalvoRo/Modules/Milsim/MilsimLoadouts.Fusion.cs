/*
 * Manages loadout pack storage on disk. It resolves the user data folder and installs or upgrades
 * the built-in base pack, from an embedded resource or a minimal fallback. It also discovers pack
 * JSON files together with their metadata and pending-update sidecars. Init must run first,
 * because every path helper returns null until the directory is set. Discovery flows from file
 * names through ToPackChoice, which reads metadata after recovering any interrupted pack
 * transaction; the results are then deduplicated, stripped of legacy aliases and sorted.
 * ResolvePackStorageKey maps typed text, aliases, pack ids, slugs or display names back to one
 * storage key, and each metadata write bumps LibraryRevision.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using DalvoRo.Modules.FusionSync;
using DalvoRo.Modules.Medical;

namespace DalvoRo.Modules.Milsim
{
    internal static partial class MilsimLoadouts
    {
    /// <summary>
    /// Used as the only admin entry in the minimal fallback pack built below.
    /// </summary>
    private const ulong OwnerPlatformId = 76561198827148087UL;
    /// <summary>
    /// Cached presets of the active pack; the base-pack upgrade sets this to null when that pack is
    /// active so it is read again on next use.
    /// </summary>
    private static List<LoadoutPreset> _presets;
    private static string _directory;
    private static string _filePath;

    /// <summary>
    /// The local pack has no file of its own: its key and its display name both resolve to the base
    /// pack's storage key and file.
    /// </summary>
    internal const string LocalPackName = "Local";
    internal const string LocalPackDisplayName = "Local Loadouts";
    internal const string SystemBaseStorageKey = "system-galribex-base";
    internal const string SystemBaseKey = "galribex-base";
    internal const string SystemBaseDisplayName = "GalriBex Base";
    /// <summary>
    /// Website packs are stored under this prefix plus their numeric pack id, e.g. pack 42 becomes
    /// website-42, which ParseWebsitePackId reverses.
    /// </summary>
    private const string WebsitePackKeyPrefix = "website-";
    // Bump only when the embedded base pack itself changes. Personal Flag /
    // FactionRegistry / SideOneCount edits are GalriBex-owned local settings and
    // must survive normal app upgrades; deleting this file wiped them on restart.
    private const long EmbeddedBaseContentRevision = 2;
    /// <summary>
    /// Matched against manifest resource names by suffix, case-insensitively, so any namespace
    /// prefix on the resource name does not matter.
    /// </summary>
    private const string EmbeddedBaseResourceName = "galribex_base_loadouts.json";
    private static bool _activePackUnavailable;

    private static MelonLoader.MelonPreferences_Category _prefs;
    private static MelonLoader.MelonPreferences_Entry<string> _pActivePack;

    internal static string LastResult => _lastResult;

    // ---- host-synced loadout library (client side) --------------------------

    private static List<LoadoutPreset> _syncedPresets;      // host's approved list, or null
    private static PackChoice _syncedPack;                  // host's approved pack identity, or null
    /// <summary>
    /// True only while a host pack has been received, networking is active and this player cannot
    /// manage the session; otherwise the locally chosen pack applies.
    /// </summary>
    internal static bool IsFollowingHostPack => _syncedPack != null && FusionSyncModule.NetworkActive && !MilsimModule.CanManage;
    internal static string ActivePackName => IsFollowingHostPack ? _syncedPack.DisplayName : GetPackDisplayName(_activePack);
    internal static string ActivePackStorageKey => _activePack;
    internal static int LibraryRevision { get; private set; }
    /// <summary>
    /// Joins pack name, team number, preset name and items, e.g. "Base|1|Standard|a,b"; a missing
    /// preset gives an empty name and item list, so a change in any part changes the string.
    /// </summary>
    private static string CurrentKitIdentity() => ActivePackName + "|" + (int)MilsimModule.GetLocalTeam() + "|" + GetLocalPreset()?.Name + "|" + string.Join(",", GetLocalPreset()?.Items ?? new List<string>());

    // ---- startup inventory scanner ------------------------------------------

    private const float PersonalItemFallbackScanInterval = 5.0f;
    private const float PersonalItemDirtyDebounce = 0.12f;
    private const float PersonalItemPruneInterval = 2.0f;

    private static float _nextPersonalItemScanAt = 0.0f;
    private static float _nextPersonalItemPruneAt = 0.0f;

    private static Il2CppSLZ.Marrow.RigManager _cachedInventoryRig;
    private static List<string> _cachedBarcodeItems;
    private static int _issueGeneration = 0;
    private const float DeploymentPlayerStaggerSeconds = 0.12f;
    private const float DeploymentItemStaggerSeconds = 0.18f;
    private const float OwnedSpawnTrackingSeconds = 5f;
    private const float HolsterInsertionWindowSeconds = 12f;
    private const float ItemGroundClearance = 0.65f;
    private static int _deploymentSpawnSucceeded;
    private static int _deploymentSpawnFailed;
    private const float SpawnGunTrackingWindowSeconds = 4.0f;
    private static int _pendingSpawnGunSpawns;
    private const float SceneLoadSpawnGraceSeconds = 8f;
    private static float _nextPackFileCheck;
    private static string _observedPackPath;
    private static long _observedPackStamp;
    /// <summary>
    /// ASCII record separator and unit separator control characters, which ordinary typed names do
    /// not contain.
    /// </summary>
    private const char RecordSepForName = '\u001e', FieldSepForName = '\u001f';
    private static bool _packActivationInProgress;
    private static float _nextDeferredClaimAt;
    private static int _fallbackSequence;
    private const float PendingSpawnClaimMetres = 1.25f;
    private static float _nextAutomaticPackUpdate;
    private static float _nextDeferredLoadoutSpawnAt;

    internal static int TrackedPersonalItemCount => _personalItems.Count;
    internal static int PendingDeploymentSpawnCount => _pendingDeploymentSpawns.Count;

    /// <summary>
    /// Creates the folders and the preference entry, then installs the base pack before resolving
    /// the saved key, because resolution reads the pack library. Any exception is logged and leaves
    /// loadouts unavailable with no retry.
    /// </summary>
    internal static void Init()
    {
        try
        {
            _directory = Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "GalriBex", "Milsim");
            Directory.CreateDirectory(_directory);
            Directory.CreateDirectory(PacksDirectory);

            _prefs = MelonLoader.MelonPreferences.CreateCategory("GalriBex_Milsim");
            _pActivePack = _prefs.CreateEntry("ActivePack", SystemBaseStorageKey);

            // Keep the base pack available without requiring a factory reset.
            EnsureSystemBasePackInstalled();

            // A blank saved value falls back to the base pack; the resolved key is written back
            // only when resolution changed it, e.g. a saved display name becomes its storage key.
            _activePack = string.IsNullOrWhiteSpace(_pActivePack.Value) ? SystemBaseStorageKey : _pActivePack.Value;
            _activePack = ResolvePackStorageKey(_activePack);
            if (!string.Equals(_activePack, _pActivePack.Value, StringComparison.Ordinal) && _pActivePack != null) { _pActivePack.Value = _activePack; _prefs.SaveToFile(false); }
            _filePath = ResolvePackPath(_activePack);
            MilsimFlags.Init();
            EnsureLoaded();
            MelonLoader.MelonLogger.Msg($"[Milsim] Loadouts ready ({_presets.Count} preset(s), pack {_activePack}) at {_filePath}");
        }
        catch (Exception e) { Diagnostics.DiagnosticLog.Failure("Loadout", "storage.initialize", "LOADOUT_STORAGE_UNAVAILABLE", "result=loadouts_unavailable retry=none", e); }
    }

    private static string PacksDirectory => _directory != null ? Path.Combine(_directory, "Packs") : null;
    /// <summary>
    /// Local keys map to the base pack's file; any other name is sanitized first, so "My Pack!"
    /// resolves to Packs/My Pack.json.
    /// </summary>
    private static string ResolvePackPath(string packName)
    {
        if (_directory == null) return null;
        return IsLocalPackKey(packName) ? Path.Combine(PacksDirectory, SystemBaseStorageKey + ".json") : Path.Combine(PacksDirectory, SanitizePackName(packName) + ".json");
    }
    /// <summary>
    /// Metadata and pending sidecars share the pack file's sanitized name; the local key has none
    /// and yields null, as does an unset directory.
    /// </summary>
    private static string ResolvePackMetadataPath(string storageKey) => string.IsNullOrWhiteSpace(PacksDirectory) || IsLocalPackKey(storageKey) ? null : Path.Combine(PacksDirectory, SanitizePackName(storageKey) + ".meta.json");
    private static string ResolvePackPendingPath(string storageKey) => string.IsNullOrWhiteSpace(PacksDirectory) || IsLocalPackKey(storageKey) ? null : Path.Combine(PacksDirectory, SanitizePackName(storageKey) + ".pending.json");
    private static bool IsLocalPackKey(string value) => string.Equals(value, LocalPackName, StringComparison.OrdinalIgnoreCase) || string.Equals(value, LocalPackDisplayName, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Accepts the storage key, the short key, a colon-prefixed form and the display name, all
    /// case-insensitively.
    /// </summary>
    private static bool IsSystemBaseKey(string value) =>
        string.Equals(value, SystemBaseStorageKey, StringComparison.OrdinalIgnoreCase)
        || string.Equals(value, SystemBaseKey, StringComparison.OrdinalIgnoreCase)
        || string.Equals(value, "system:galribex-base", StringComparison.OrdinalIgnoreCase)
        || string.Equals(value, SystemBaseDisplayName, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Keeps letters, digits, spaces, hyphens and underscores, then trims, e.g. " Desert Ops!.v2 "
    /// becomes "Desert Opsv2"; null or all-symbol names all become "pack".
    /// </summary>
    private static string SanitizePackName(string name)
    {
        string cleaned = new string((name ?? "").Trim().Where(c => char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '_').ToArray()).Trim();
        return string.IsNullOrWhiteSpace(cleaned) ? "pack" : cleaned;
    }

    /// <summary>
    /// The checks run in order. A copy already at the current embedded revision is kept, and no
    /// copy is rewritten during an active session. A copy backed by a website subscription only
    /// gets its revision stamp updated. Only a missing file or an older unsubscribed copy is
    /// overwritten with embedded content.
    /// </summary>
    internal static void EnsureSystemBasePackInstalled()
    {
        try
        {
            if (string.IsNullOrWhiteSpace(PacksDirectory)) return;
            Directory.CreateDirectory(PacksDirectory);
            string path = ResolvePackPath(SystemBaseStorageKey);
            if (string.IsNullOrWhiteSpace(path)) return;

            string metaPath = ResolvePackMetadataPath(SystemBaseStorageKey);
            // Recovery runs before the existence and metadata checks so a half-finished
            // transaction is settled before it decides anything.
            PackFileTransaction.Recover(path, metaPath);
            bool exists = File.Exists(path);
            PackMetadataFile existingMeta = exists ? LoadPackMetadata(SystemBaseStorageKey) : null;
            // Preserve every local loadout/faction/flag setting once the installed
            // base revision is newer than the update that introduced this rule.
            if (exists && (existingMeta?.EmbeddedContentRevision ?? 0) >= EmbeddedBaseContentRevision) return;
            // An outdated copy is left alone mid-session and is checked again on a later call,
            // such as the next library listing.
            if (exists && MilsimModule.SessionActive) return;
            if (exists && existingMeta is { PackId: > 0, InstalledRevision: > 0 })
            {
                // Subscribed website packs can have user settings too. Mark the
                // body current without overwriting it with the embedded fallback.
                existingMeta.EmbeddedContentRevision = EmbeddedBaseContentRevision;
                SavePackMetadata(SystemBaseStorageKey, existingMeta);
                return;
            }
            // Example: an existing file whose metadata has embedded revision 1 and no pack id
            // reaches this point, so its body is replaced while any old pack id, slug and
            // revisions carry over.
            string embedded = BuildEmbeddedBaseLoadoutsJson();
            File.WriteAllText(path, embedded);
            // Counts are read back from the file just written, so they match the content actually
            // installed.
            SavePackMetadata(SystemBaseStorageKey, new PackMetadataFile
            {
                SourceType = "System",
                PackId = existingMeta?.PackId ?? 0,
                Slug = CleanText(existingMeta?.Slug, 64),
                SystemKey = SystemBaseKey,
                DisplayName = SystemBaseDisplayName,
                OwnerName = "GalriBex",
                Revision = existingMeta?.Revision ?? 0,
                InstalledRevision = existingMeta?.InstalledRevision ?? 0,
                IsSystem = true,
                IsOwned = false,
                IsSubscribed = false,
                EmbeddedContentRevision = EmbeddedBaseContentRevision,
                FactionCount = CountFactionsInFile(path),
                LoadoutCount = CountLoadoutsInFile(path),
                LastSyncedAtUtc = DateTime.UtcNow.ToString("o")
            });
            // Reload on next use so side/faction defaults and preset lineup
            // come from the upgraded embedded base pack once.
            if (exists && string.Equals(_activePack, SystemBaseStorageKey, StringComparison.OrdinalIgnoreCase)) _presets = null;
            Diagnostics.DiagnosticsTelemetry.Event("milsim", exists ? "system_base_pack_upgraded" : "system_base_pack_installed", "info", path);
        }
        catch (Exception e)
        {
            Diagnostics.DiagnosticLog.Failure("Loadout", "base_pack.install", "LOADOUT_BASE_INSTALL_FAILED", "asset=system-galribex-base retry=none", e);
        }
    }

    private static string BuildEmbeddedBaseLoadoutsJson()
    {
        // The embedded resource wins; the minimal pack is used only when the resource is missing,
        // unreadable or not a JSON object.
        return LoadEmbeddedBaseResourceJson() ?? BuildMinimalBaseLoadoutsJson();
    }

    private static string LoadEmbeddedBaseResourceJson()
    {
        try
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            string resourceName = assembly.GetManifestResourceNames()
                .FirstOrDefault(name => name.EndsWith(EmbeddedBaseResourceName, StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrWhiteSpace(resourceName)) return null;
            using var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream == null) return null;
            using var reader = new StreamReader(stream, Encoding.UTF8);
            string json = reader.ReadToEnd();
            // Parsing only validates the text: the original string is returned unchanged when its
            // root is an object, and arrays or scalars count as absent.
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.ValueKind == JsonValueKind.Object ? json : null;
        }
        catch (Exception e)
        {
            Diagnostics.DiagnosticLog.Failure("Loadout", "base_pack.read_embedded", "LOADOUT_EMBEDDED_PACK_FAILED", "asset=system-galribex-base retry=none", e);
            return null;
        }
    }

    /// <summary>
    /// Fallback content: two factions, one per side, each with a Standard preset that uses default
    /// medical supplies, and a single admin id.
    /// </summary>
    private static string BuildMinimalBaseLoadoutsJson()
    {
        var ukraine = new MilsimFaction { Id = "ua", Name = "Ukraine", Tag = "UA", FlagCode = "ua", ColorHex = "4D8CF2" };
        var russia = new MilsimFaction { Id = "ru", Name = "Russia", Tag = "RU", FlagCode = "ru", ColorHex = "E04A3A" };
        var file = new LoadoutFile
        {
            SchemaVersion = 3,
            Admins = new List<ulong> { OwnerPlatformId },
            Presets = new List<LoadoutPreset>
            {
                new LoadoutPreset { Name = "Standard", FactionId = "ua", Team = MilsimTeam.Team1, MedicalSupplies = MedicalSupplyRule.StandardDefaults() },
                new LoadoutPreset { Name = "Standard", FactionId = "ru", Team = MilsimTeam.Team2, MedicalSupplies = MedicalSupplyRule.StandardDefaults() }
            },
            ItemNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
            FactionRegistry = new MilsimFactions.RegistryState
            {
                Pool = new Dictionary<string, MilsimFaction>(StringComparer.OrdinalIgnoreCase) { ["ua"] = ukraine, ["ru"] = russia },
                Active = new List<string> { "ua", "ru" },
                SideOneCount = 1
            }
        };
        return JsonSerializer.Serialize(file, JsonOptions);
    }

    /// <summary>
    /// Returns storage keys in the same order as the library.
    /// </summary>
    internal static IReadOnlyList<string> GetPackChoices() => GetPackLibrary().Select(c => c.StorageKey).ToList();
    /// <summary>
    /// Lists installed packs with system packs first, then website packs, then any other source,
    /// each group sorted by display name. Every call runs the base-pack install check, so listing
    /// can write files. A discovery error is logged and the list stays empty.
    /// </summary>
    internal static IReadOnlyList<PackChoice> GetPackLibrary()
    {
        EnsureSystemBasePackInstalled();
        var library = new List<PackChoice>();
        try
        {
            if (PacksDirectory != null && Directory.Exists(PacksDirectory))
            {
                var discovered = DiscoverPackChoices();
                var aliases = FindLegacyPackAliases(discovered);
                // Keys recognised as legacy aliases of another pack are hidden, so each pack is
                // listed once.
                library.AddRange(discovered
                    .Where(choice => !aliases.ContainsKey(choice.StorageKey))
                    .OrderBy(choice => choice.IsSystem ? 0 : (choice.SourceType == "Website" ? 1 : 2))
                    .ThenBy(choice => choice.DisplayName, StringComparer.OrdinalIgnoreCase));
            }
        }
        catch (Exception e) { Diagnostics.DiagnosticLog.Failure("Loadout", "packs.enumerate", "LOADOUT_PACK_DISCOVERY_FAILED", "retry=next_discovery", e); }
        return library;
    }

    /// <summary>
    /// Skips metadata and pending sidecars, then groups by lower-cased identity and keeps the first
    /// file of each group. For example, "Desert Ops.json" and "desert ops.json" list once, in
    /// whatever order the file system returns them.
    /// </summary>
    private static List<PackChoice> DiscoverPackChoices() => Directory.GetFiles(PacksDirectory, "*.json")
        .Where(path => !path.EndsWith(".meta.json", StringComparison.OrdinalIgnoreCase) && !path.EndsWith(".pending.json", StringComparison.OrdinalIgnoreCase))
        .Select(ToPackChoice).Where(choice => choice != null)
        .GroupBy(choice => NormalizePackIdentity(choice.StorageKey), StringComparer.OrdinalIgnoreCase)
        .Select(group => group.First()).ToList();

    /// <summary>
    /// Alias detection receives only key, display name, slug, pack id and system flag; the returned
    /// map goes from an alias key to its target storage key, as ResolvePackStorageKey uses it.
    /// </summary>
    private static IReadOnlyDictionary<string, string> FindLegacyPackAliases(IEnumerable<PackChoice> choices) =>
        GalriBex.UI.Core.PackLibraryIdentityResolver.FindUnambiguousLegacyAliases(choices.Select(choice =>
            new GalriBex.UI.Core.PackLibraryIdentity
            {
                StorageKey = choice.StorageKey, DisplayName = choice.DisplayName, Slug = choice.Slug,
                PackId = choice.PackId, IsSystem = choice.IsSystem
            }));

    /// <summary>
    /// Builds one library entry, preferring metadata values and falling back to what the file name
    /// and body show. Loading metadata runs storage recovery first, so discovery can complete
    /// interrupted writes.
    /// </summary>
    private static PackChoice ToPackChoice(string path)
    {
        string fileName = Path.GetFileNameWithoutExtension(path);
        if (string.IsNullOrWhiteSpace(fileName)) return null;
        PackMetadataFile meta = LoadPackMetadata(fileName);
        bool pending = File.Exists(ResolvePackPendingPath(fileName) ?? "");
        int loadouts = CountLoadoutsInFile(path);
        int factions = CountFactionsInFile(path);
        // A file counts as a website pack when it has metadata or the website prefix; only such
        // packs can show UPDATE AVAILABLE, and only while a pending file exists.
        bool isWebsitePack = meta != null || fileName.StartsWith(WebsitePackKeyPrefix, StringComparison.OrdinalIgnoreCase);
        return new PackChoice
        {
            SourceType = meta?.IsSystem == true || IsSystemBaseKey(fileName) ? "System" : "Website",
            StorageKey = fileName,
            DisplayName = CleanText(meta?.DisplayName, 80, IsSystemBaseKey(fileName) ? SystemBaseDisplayName : (fileName.StartsWith(WebsitePackKeyPrefix, StringComparison.OrdinalIgnoreCase) ? fileName : fileName)),
            OwnerName = CleanText(meta?.OwnerName, 40),
            PackId = meta?.PackId ?? ParseWebsitePackId(fileName),
            Slug = CleanText(meta?.Slug, 64),
            Revision = Math.Max(meta?.Revision ?? 0, meta?.InstalledRevision ?? 0),
            InstalledRevision = meta?.InstalledRevision ?? 0,
            IsOwned = meta?.IsOwned ?? false,
            IsSubscribed = meta?.IsSubscribed ?? false,
            IsSystem = meta?.IsSystem ?? IsSystemBaseKey(fileName),
            SystemKey = CleanText(meta?.SystemKey, 80, IsSystemBaseKey(fileName) ? SystemBaseKey : ""),
            FactionCount = meta?.FactionCount > 0 ? meta.FactionCount : factions,
            LoadoutCount = meta?.LoadoutCount > 0 ? meta.LoadoutCount : loadouts,
            SyncState = isWebsitePack ? (pending ? "UPDATE AVAILABLE" : "SYNCED") : "SYNCED",
            HasPendingUpdate = pending
        };
    }

    // A failed update may leave a permanent sentinel or a still-valid newly promoted
    // file before metadata is rolled back. Reconcile both orders without extra state.
    private static void RecoverPackStorage(string storageKey)
    {
        string metadataPath = ResolvePackMetadataPath(storageKey);
        string packPath = ResolvePackPath(storageKey);
        if (string.IsNullOrWhiteSpace(metadataPath) || string.IsNullOrWhiteSpace(packPath)) return;
        // The pack body and the pending file are each recovered against the same metadata path;
        // the local key has no metadata path and is skipped.
        PackFileTransaction.Recover(packPath, metadataPath);
        string pendingPath = ResolvePackPendingPath(storageKey);
        if (!string.IsNullOrWhiteSpace(pendingPath)) PackFileTransaction.Recover(pendingPath, metadataPath);
    }

    /// <summary>
    /// Returns null for the local key, a missing file or unreadable JSON; read failures are logged
    /// as warnings rather than thrown.
    /// </summary>
    private static PackMetadataFile LoadPackMetadata(string storageKey)
    {
        RecoverPackStorage(storageKey);
        try
        {
            string path = ResolvePackMetadataPath(storageKey);
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
            return JsonSerializer.Deserialize<PackMetadataFile>(File.ReadAllText(path), JsonOptions);
        }
        catch (Exception e)
        {
            Diagnostics.DiagnosticLog.Warning("Loadout", "pack.metadata_read", "LOADOUT_METADATA_READ_FAILED", "asset=" + storageKey + " result=metadata_unavailable retry=next_read", e);
            return null;
        }
    }

    /// <summary>
    /// Nothing is written without a path or metadata; each write that completes bumps
    /// LibraryRevision, including revision-only stamps from the base-pack check.
    /// </summary>
    private static void SavePackMetadata(string storageKey, PackMetadataFile meta)
    {
        string path = ResolvePackMetadataPath(storageKey);
        if (string.IsNullOrWhiteSpace(path) || meta == null) return;
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? PacksDirectory);
        LoadoutPackReader.WriteAtomic(path, JsonSerializer.Serialize(meta, JsonOptions));
        LibraryRevision++;
    }

    /// <summary>
    /// Pack id 42 gives website-42; with no id the slug is sanitized instead, e.g. "Desert Ops!"
    /// gives "Desert Ops", so slug-keyed packs carry no prefix.
    /// </summary>
    private static string GetWebsiteStorageKey(long packId, string slug)
    {
        if (packId > 0) return $"{WebsitePackKeyPrefix}{packId}";
        return SanitizePackName(slug);
    }

    private static long ParseWebsitePackId(string storageKey)
    {
        // Returns 0 for keys without the prefix or with a non-numeric tail, e.g. website-abc.
        if (string.IsNullOrWhiteSpace(storageKey) || !storageKey.StartsWith(WebsitePackKeyPrefix, StringComparison.OrdinalIgnoreCase)) return 0;
        string value = storageKey[WebsitePackKeyPrefix.Length..];
        return long.TryParse(value, out var parsed) ? parsed : 0;
    }

    /// <summary>
    /// Tries in order: local and base aliases, blank input, legacy aliases, exact storage key,
    /// numeric pack id, slug, website display name, then any display name. Unmatched text is
    /// sanitized, so the result may name a pack that does not exist yet.
    /// </summary>
    private static string ResolvePackStorageKey(string requested)
    {
        if (IsLocalPackKey(requested) || IsSystemBaseKey(requested)) return SystemBaseStorageKey;
        string text = (requested ?? "").Trim();
        if (string.IsNullOrWhiteSpace(text)) return SystemBaseStorageKey;

        // The library is built before the alias lookup, which also runs the base-pack install
        // check even when an alias matches.
        var packs = GetPackLibrary();
        // Legacy display/slug aliases resolve first; exact keys remain unambiguous.
        try
        {
            if (Directory.Exists(PacksDirectory))
            {
                var aliases = FindLegacyPackAliases(DiscoverPackChoices());
                if (aliases.TryGetValue(text, out string resolved)) return resolved;
            }
        }
        catch (Exception e) { Diagnostics.DiagnosticLog.Warning("Loadout", "pack.resolve_legacy", "LOADOUT_PACK_RESOLUTION_FAILED", "asset=" + text + " recovery=current_library_lookup", e); }
        // Example: input "42" matches a pack whose id is 42 and returns website-42; a website
        // display name outranks a system pack with the same name.
        var fromPack = packs.FirstOrDefault(c => string.Equals(c.StorageKey, text, StringComparison.OrdinalIgnoreCase))
            ?? packs.FirstOrDefault(c => c.PackId > 0 && string.Equals(c.PackId.ToString(), text, StringComparison.OrdinalIgnoreCase))
            ?? packs.FirstOrDefault(c => string.Equals(c.Slug, text, StringComparison.OrdinalIgnoreCase))
            ?? packs.FirstOrDefault(c => string.Equals(c.SourceType, "Website", StringComparison.OrdinalIgnoreCase) && string.Equals(c.DisplayName, text, StringComparison.OrdinalIgnoreCase))
            ?? packs.FirstOrDefault(c => string.Equals(c.DisplayName, text, StringComparison.OrdinalIgnoreCase));
        if (fromPack != null) return fromPack.StorageKey;

        // Direct path fallback covers manually copied file names that may not yet have metadata.
        if (File.Exists(ResolvePackPath(text))) return SanitizePackName(text);
        return SanitizePackName(text);
    }

    /// <summary>
    /// Base and local keys always show the base display name; unknown keys fall back to the key
    /// itself, and null gives an empty string.
    /// </summary>
    internal static string GetPackDisplayName(string storageKey)
    {
        if (IsLocalPackKey(storageKey) || IsSystemBaseKey(storageKey)) return SystemBaseDisplayName;
        var choice = GetPackLibrary().FirstOrDefault(c => string.Equals(c.StorageKey, storageKey, StringComparison.OrdinalIgnoreCase));
        if (choice != null) return choice.DisplayName;
        return storageKey ?? "";
    }

    /// <summary>
    /// Uses the same character filter as SanitizePackName but lower-cases, and empty input gives an
    /// empty string instead of "pack"; here it only groups duplicates.
    /// </summary>
    private static string NormalizePackIdentity(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        return new string(value.Trim()
            .Where(c => char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '_')
            .Select(char.ToLowerInvariant).ToArray()).Trim();
    }

    /// <summary>
    /// Counts the presets array either at the root or inside a loadouts object; property names
    /// match case-sensitively, and a missing file, bad JSON or any other shape gives 0.
    /// </summary>
    private static int CountLoadoutsInFile(string path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return 0;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("loadouts", out var wrapped) && wrapped.ValueKind == JsonValueKind.Object)
                root = wrapped;
            return root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("presets", out var presets)
                && presets.ValueKind == JsonValueKind.Array
                ? presets.GetArrayLength()
                : 0;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Counts the same way on text passed through ExtractLoadoutsJson first; any failure, including
    /// an exception from that call, gives 0.
    /// </summary>
    private static int CountLoadoutsInJson(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(ExtractLoadoutsJson(json));
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("presets", out var presets)
                && presets.ValueKind == JsonValueKind.Array
                ? presets.GetArrayLength()
                : 0;
        }
        catch { return 0; }
    }
    }
}
