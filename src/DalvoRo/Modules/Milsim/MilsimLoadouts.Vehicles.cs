/*
 * Manages faction vehicles and the sync of loadout data for the milsim mode. It saves a grabbed
 * spawnable into a faction's vehicle list, counts live and per-match spawns, checks field limits
 * and ticket costs, picks a spawn pose and spawns the vehicle. Spawn counts are stored in two maps
 * keyed by VehicleSpawnKey. The managing side reads live counts from VehicleDamageModule, while
 * other clients read counts pushed in through ApplySyncedVehicleCounts. Each spawn registers an
 * expected-spawn token with VehicleDamageModule before the spawn call and cancels that token if
 * the spawn fails. The file also exports and imports cloud snapshots, and it encodes and parses
 * presets and admins as separator-delimited text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using BoneLib;
using BoneLib.BoneMenu;
using MelonLoader;
using DalvoRo.Modules.Medical;
using UnityEngine;

namespace DalvoRo.Modules.Milsim;

internal static partial class MilsimLoadouts
{
    /// <summary>
    /// The checks run in order: mod enabled, manager rights, an assigned team, then a grabbed
    /// spawnable. If the barcode is already in the faction's list, the method returns true without
    /// saving anything. A new entry gets MaxSpawns 0 and TicketCost 0; CanSpawnVehicleNow treats
    /// that as no field cap and no cost, which is why the message says unlimited and free.
    /// </summary>
    internal static bool SaveGrabbedVehicle(MilsimTeam team, out string result)
    {
        if (!GalriBexRuntime.ModEnabled)
        {
            result = "GalriBex mod functionality is disabled";
            return false;
        }

        if (!MilsimModule.CanManage)
        {
            result = "Only the lobby host can save faction vehicles";
            return false;
        }

        if (team == MilsimTeam.Unassigned)
        {
            result = "Choose a faction before saving a vehicle";
            return false;
        }

        // On failure, TryGetGrabbedSpawnable supplies the message through result, so this branch
        // only returns.
        if (!TryGetGrabbedSpawnable(out string barcode, out string title, out result))
        {
            return false;
        }

        EnsureLoaded();
        MilsimFaction faction = MilsimFactions.Get(team);
        if (faction == null)
        {
            result = "No faction in that team slot";
            return false;
        }

        // A null vehicle list is replaced with an empty one, so the lookup, Count and Add below
        // all work.
        faction.Vehicles ??= [];
        // Only the stored barcode is trimmed before the case-insensitive match. The incoming
        // barcode is compared as given.
        VehicleDefinition existing = faction.Vehicles.FirstOrDefault(vehicle =>
            vehicle != null
            && string.Equals(vehicle.Barcode?.Trim(), barcode, StringComparison.OrdinalIgnoreCase));

        if (existing != null)
        {
            result = $"{existing.Name} is already saved for {team.DisplayName()}";
            _lastResult = result;
            return true;
        }

        // The 16-vehicle cap is checked after the duplicate lookup. Re-saving a vehicle that is
        // already listed therefore succeeds even when the faction is full.
        if (faction.Vehicles.Count >= 16)
        {
            result = $"{team.DisplayName()} already has the maximum 16 saved vehicles";
            _lastResult = result;
            return false;
        }

        // The name is CleanText of the title, capped at 32, with the short barcode as fallback.
        // The class is guessed from the title and barcode. CloneNormalized runs on the result
        // before it is stored.
        VehicleDefinition saved = new VehicleDefinition
        {
            Name = CleanText(title, 32, ShortBarcode(barcode)),
            Barcode = barcode,
            VehicleClass = GuessVehicleClass(title, barcode),
            CrewRequirement = 1,
            MaxSpawns = 0,
            TicketCost = 0,
            DamageProfile = "Auto",
            HullHealth = 0f,
            WreckLifetimeSeconds = 0f,
            ExplodesOnDestroy = true
        }.CloneNormalized();
        faction.Vehicles.Add(saved);

        // The vehicle is already in the in-memory list at this point. If Save returns false,
        // result takes _lastResult.
        if (!Save())
        {
            result = _lastResult;
            return false;
        }

        MilsimModule.NotifyLoadoutsChanged();
        result = $"Saved {saved.Name} to {team.DisplayName()} (unlimited, free)";
        _lastResult = result;
        Diagnostics.DiagnosticsTelemetry.Event(
            "milsim",
            "faction_vehicle_saved",
            "info",
            $"{team} | {saved.Name} | {saved.Barcode} | {saved.VehicleClass}");
        MelonLogger.Msg($"[Milsim] {result}: {saved.Barcode}");
        return true;
    }

    /// <summary>
    /// The managing side counts vehicles that are live right now through VehicleDamageModule. Other
    /// clients look up the synced map, and a missing key means 0.
    /// </summary>
    internal static int GetVehicleSpawnCount(MilsimTeam team, VehicleDefinition vehicle)
    {
        if (vehicle == null || string.IsNullOrWhiteSpace(vehicle.Barcode))
        {
            return 0;
        }

        if (MilsimModule.CanManage)
        {
            return VehicleDamageModule.CountLiveVehicles(team, vehicle.Barcode);
        }

        return _syncedVehicleCounts.TryGetValue(VehicleSpawnKey(team, vehicle), out int count)
            ? count
            : 0;
    }

    /// <summary>
    /// This is the total for the match, not the field count. It only grows in
    /// SpawnFactionVehicleForRequester and is cleared by ResetVehicleSpawnCounts.
    /// </summary>
    internal static int GetVehicleMatchSpawnTotal(MilsimTeam team, VehicleDefinition vehicle)
    {
        return vehicle != null
            && _vehicleSpawnCounts.TryGetValue(VehicleSpawnKey(team, vehicle), out int count)
                ? count
                : 0;
    }

    internal static void ResetVehicleSpawnCounts()
    {
        _vehicleSpawnCounts.Clear();
        _syncedVehicleCounts.Clear();
    }

    /// <summary>
    /// The synced map is fully replaced, and a null argument leaves it empty. Keys are expected in
    /// the VehicleSpawnKey format, or GetVehicleSpawnCount will not find them.
    /// </summary>
    internal static void ApplySyncedVehicleCounts(Dictionary<string, int> counts)
    {
        _syncedVehicleCounts.Clear();
        if (counts == null)
        {
            return;
        }

        foreach (KeyValuePair<string, int> pair in counts)
        {
            _syncedVehicleCounts[pair.Key] = pair.Value;
        }
    }

    /// <summary>
    /// Teams are searched in ActiveTeams order, so if several factions list the same barcode, the
    /// first team wins. Unassigned means no owner was found.
    /// </summary>
    internal static MilsimTeam FindVehicleOwnerTeam(string barcode)
    {
        if (string.IsNullOrWhiteSpace(barcode))
        {
            return MilsimTeam.Unassigned;
        }

        barcode = barcode.Trim();
        foreach (MilsimTeam team in MilsimFactions.ActiveTeams)
        {
            foreach (VehicleDefinition vehicle in GetFactionVehicles(team))
            {
                if (vehicle != null
                    && string.Equals(
                        vehicle.Barcode?.Trim(),
                        barcode,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return team;
                }
            }
        }

        return MilsimTeam.Unassigned;
    }

    /// <summary>
    /// The field count adds live vehicles to pending initial spawns from both modules. For example,
    /// with MaxSpawns 2, one live vehicle and one pending gives 2, and 2 &gt;= 2 blocks the spawn.
    /// When MaxSpawns is 0 the cap is skipped, and only the ticket check decides.
    /// </summary>
    internal static bool CanSpawnVehicleNow(
        MilsimTeam team,
        VehicleDefinition configured,
        out string reason)
    {
        reason = "";
        if (configured == null || string.IsNullOrWhiteSpace(configured.Barcode))
        {
            reason = "Choose a configured team vehicle";
            return false;
        }

        int current = GetVehicleSpawnCount(team, configured);
        current += MilsimModule.PendingInitialVehicleCount(team, configured.Barcode)
            + VehicleDamageModule.PendingInitialCount(team, configured.Barcode);
        if (configured.MaxSpawns > 0 && current >= configured.MaxSpawns)
        {
            reason =
                $"{team.DisplayName()} already has {current}/{configured.MaxSpawns} {configured.Name} on the field - destroy one first";
            return false;
        }

        return MilsimModule.CanAffordVehicleTickets(team, configured.TicketCost, out reason);
    }

    /// <summary>
    /// This method needs manager rights, a running session and vehicle tracking. Its limit check
    /// uses only the live count, without pending spawns. Unlike SpawnFactionVehicleForRequester, it
    /// spends no tickets and does not raise the match count.
    /// </summary>
    internal static bool QueueInitialVehicle(
        MilsimTeam team,
        VehicleDefinition vehicle,
        Vector3 position,
        Quaternion rotation,
        Action<int> onQueued,
        out string result)
    {
        // This default message is what both the gate failure and a zero token return.
        result = "Vehicle tracking must be enabled for initial vehicles";
        if (!MilsimModule.CanManage
            || !MilsimModule.SessionActive
            || !VehicleDamageModule.Enabled)
        {
            return false;
        }

        if (vehicle.MaxSpawns > 0
            && GetVehicleSpawnCount(team, vehicle) >= vehicle.MaxSpawns)
        {
            result = "Initial vehicle exceeds the active vehicle limit";
            return false;
        }

        int expectedToken = VehicleDamageModule.ExpectGalriBexSpawn(
            vehicle,
            position,
            team,
            initialAllocation: true);
        // A zero token means VehicleDamageModule did not register the expected spawn, so nothing
        // is spawned.
        if (expectedToken == 0)
        {
            return false;
        }

        // The callback receives the token before the spawn is attempted. It still gets it if the
        // spawn then throws and the token is cancelled.
        onQueued(expectedToken);
        try
        {
            // A hosted lobby gets a network spawn.
            if (FusionSync.FusionSyncModule.NetworkActive)
            {
                // A false return from the network spawn is turned into an exception, so the catch
                // block cancels the token and logs it like any other failure.
                if (!FusionSync.FusionSyncCompat.NetworkSpawn(
                    vehicle.Barcode,
                    position,
                    rotation,
                    null,
                    null))
                {
                    throw new InvalidOperationException("Network vehicle spawn unavailable");
                }
            }
            else
            {
                HelperMethods.SpawnCrate(
                    vehicle.Barcode,
                    position,
                    rotation,
                    Vector3.one,
                    false);
            }

            result = $"Queued {vehicle.Name}";
            return true;
        }
        catch (Exception exception)
        {
            // The expected spawn is cancelled so VehicleDamageModule no longer holds it as
            // pending.
            VehicleDamageModule.CancelExpectedSpawn(expectedToken);
            Diagnostics.DiagnosticLog.Failure(
                "Vehicles",
                "initial.spawn",
                "VEHICLE_SPAWN_FAILED",
                $"asset={vehicle.Barcode} team={team} tracker={expectedToken} network={FusionSync.FusionSyncModule.NetworkActive} retry=none",
                exception);
            result = $"{vehicle.Name}: {exception.Message}";
            return false;
        }
    }

    internal static bool SpawnFactionVehicle(
        MilsimTeam team,
        VehicleDefinition vehicle,
        out string result)
    {
        // The local platform id makes TryResolveVehicleSpawnPose try the local camera first.
        return SpawnFactionVehicleForRequester(
            team,
            vehicle,
            MilsimModule.GetLocalPlatformId(),
            out result);
    }

    internal static bool SpawnFactionVehicleForRequester(
        MilsimTeam team,
        VehicleDefinition vehicle,
        ulong requesterPlatformId,
        out string result)
    {
        if (!GalriBexRuntime.ModEnabled)
        {
            result = "GalriBex mod functionality is disabled";
            return false;
        }

        if (!MilsimModule.CanManage)
        {
            result = "Only the lobby host can spawn faction vehicles";
            return false;
        }

        if (team == MilsimTeam.Unassigned || vehicle == null || string.IsNullOrWhiteSpace(vehicle.Barcode))
        {
            result = "Choose a configured faction vehicle";
            return false;
        }

        // Both barcode and name must match case-insensitively. The stored definition is then used,
        // so limits and costs come from the faction config, not from the caller's copy.
        VehicleDefinition configured = GetFactionVehicles(team)
            .FirstOrDefault(candidate =>
                candidate != null
                && string.Equals(candidate.Barcode, vehicle.Barcode, StringComparison.OrdinalIgnoreCase)
                && string.Equals(candidate.Name, vehicle.Name, StringComparison.OrdinalIgnoreCase));
        if (configured == null)
        {
            result = "That vehicle is not in the selected faction pool";
            return false;
        }

        if (!CanSpawnVehicleNow(team, configured, out result))
        {
            return false;
        }

        // This count is taken before the spawn and feeds the capacity text below.
        int previousSpawnCount = GetVehicleSpawnCount(team, configured);

        if (!TryResolveVehicleSpawnPose(team, requesterPlatformId, out Vector3 position, out Quaternion rotation))
        {
            result = "No safe vehicle spawn reference is available";
            return false;
        }

        // The ray starts 2 m above the pose and runs 8 m down, so it finds ground between 2 m
        // above and 6 m below. The mask leaves out layer 2 and triggers are ignored. On a hit, the
        // vehicle sits 0.25 m above the floor; on a miss, the pose stays as resolved.
        if (Physics.Raycast(
            position + Vector3.up * 2f,
            Vector3.down,
            out RaycastHit floor,
            8f,
            ~(1 << 2),
            QueryTriggerInteraction.Ignore))
        {
            position = floor.point + Vector3.up * 0.25f;
        }

        // The token is registered before SpawnItem so the new vehicle can be matched to it. A
        // failed spawn cancels it right away.
        int expectedToken = VehicleDamageModule.ExpectGalriBexSpawn(
            configured,
            position,
            team,
            initialAllocation: false);
        if (!SpawnItem(configured.Barcode, position, rotation, false, "equip"))
        {
            VehicleDamageModule.CancelExpectedSpawn(expectedToken);
            result = $"Could not spawn {configured.Name}; check its barcode";
            return false;
        }

        // Tickets are spent only after the spawn call succeeds.
        MilsimModule.SpendVehicleTickets(team, configured.TicketCost);

        string key = VehicleSpawnKey(team, configured);
        // The match counter starts at 1 for a key's first spawn and goes up by one on each later
        // spawn.
        int matchSpawnCount = _vehicleSpawnCounts.TryGetValue(key, out int priorCount)
            ? priorCount + 1
            : 1;
        _vehicleSpawnCounts[key] = matchSpawnCount;

        // For example, one vehicle already on the field with MaxSpawns 3 gives "2/3 on field";
        // with MaxSpawns 0 it gives "2 on field".
        string capacity = configured.MaxSpawns > 0
            ? $"{previousSpawnCount + 1}/{configured.MaxSpawns} on field"
            : $"{previousSpawnCount + 1} on field";
        result =
            $"Spawned {configured.Name} for {team.DisplayName()} ({capacity}, {matchSpawnCount} this match)";
        Diagnostics.DiagnosticsTelemetry.Event(
            "milsim",
            "faction_vehicle_spawned",
            "info",
            $"{team} | {configured.Name} | {configured.Barcode} | cost {configured.TicketCost} | {capacity}");
        return true;
    }

    /// <summary>
    /// The pose is tried in this order. A local requester (id 0 or the local id) with a camera gets
    /// a point 4.5 m ahead at the camera's yaw. Otherwise a peer in the current scene with a known
    /// position is used, then a respawn point for the team in this scene, then an unassigned one.
    /// If none is found, the method returns false.
    /// </summary>
    private static bool TryResolveVehicleSpawnPose(
        MilsimTeam team,
        ulong requesterPlatformId,
        out Vector3 position,
        out Quaternion rotation)
    {
        position = Vector3.zero;
        rotation = Quaternion.identity;

        ulong localId = MilsimModule.GetLocalPlatformId();
        // A host button press uses the host camera.
        if (requesterPlatformId == 0UL || requesterPlatformId == localId)
        {
            Camera camera = GalriBexPlayer.MainCamera;
            if (camera)
            {
                // Looking straight up or down flattens forward to nearly zero. A squared length
                // under 0.1 falls back to world forward.
                Vector3 forward = Vector3.ProjectOnPlane(camera.transform.forward, Vector3.up).normalized;
                if (forward.sqrMagnitude < 0.1f)
                {
                    forward = Vector3.forward;
                }

                position = camera.transform.position + forward * 4.5f;
                rotation = Quaternion.Euler(0f, camera.transform.eulerAngles.y, 0f);
                return true;
            }
        }

        // A local requester without a camera also reaches this peer search.
        FusionSync.FusionSyncPeer requester = FusionSync.FusionSyncModule.Peers.FirstOrDefault(peer =>
            peer != null
            && peer.PlatformId == requesterPlatformId
            && peer.HasPosition
            && string.Equals(peer.LevelName, MilsimModule.CurrentSceneName, StringComparison.Ordinal));
        if (requester != null)
        {
            position = new Vector3(
                requester.PositionX + 3.5f,
                requester.PositionY + 1f,
                requester.PositionZ + 3.5f);
            // The offset is +x,+z, and a yaw of 225 degrees points toward -x,-z, so the vehicle
            // faces back toward the requester.
            rotation = Quaternion.Euler(0f, 225f, 0f);
            return true;
        }

        // A respawn point for the team is preferred. Only if none exists in the current scene is
        // an unassigned point used.
        MilsimRespawnPoint point = MilsimModule.Respawns.FirstOrDefault(candidate =>
            candidate != null
            && candidate.LevelName == MilsimModule.CurrentSceneName
            && candidate.Team == team)
            ?? MilsimModule.Respawns.FirstOrDefault(candidate =>
                candidate != null
                && candidate.LevelName == MilsimModule.CurrentSceneName
                && candidate.Team == MilsimTeam.Unassigned);
        if (point == null)
        {
            return false;
        }

        position = new Vector3(point.X + 4f, point.Y + 1f, point.Z + 4f);
        rotation = Quaternion.Euler(0f, 225f, 0f);
        return true;
    }

    private static string VehicleSpawnKey(MilsimTeam team, VehicleDefinition vehicle)
    {
        // For a team whose value is 1 and the barcode " Abc ", the key is "1|Abc". Case is kept,
        // so barcodes that differ only in case give different keys.
        return $"{(int)team}|{vehicle?.Barcode?.Trim()}";
    }

    /// <summary>
    /// The export has schema 3, non-zero distinct admin ids, cloned presets, a case-insensitive
    /// copy of the item names and the exported faction registry.
    /// </summary>
    internal static CloudLoadoutSnapshot ExportCloudSnapshot()
    {
        EnsureLoaded();
        return new CloudLoadoutSnapshot
        {
            SchemaVersion = 3,
            ExportedAtUtc = DateTime.UtcNow,
            Admins = _admins.Where(a => a != 0UL).Distinct().ToList(),
            AdminAccounts = Admin.AccountPermissionSubjects.NormalizeAccounts(_adminAccounts),
            Presets = _presets.Select(ClonePreset).ToList(),
            ItemNames = _itemNames.ToDictionary(
                pair => pair.Key,
                pair => pair.Value,
                StringComparer.OrdinalIgnoreCase),
            FactionRegistry = MilsimFactions.Export()
        };
    }

    internal static bool UsesPersonalProfileSync
    {
        get
        {
            // Packs that follow the host, system base packs and packs with the website key prefix
            // get their loadouts from their own source, so personal sync is off for them.
            if (IsFollowingHostPack
                || IsSystemBaseKey(_activePack)
                || (_activePack?.StartsWith(
                    WebsitePackKeyPrefix,
                    StringComparison.OrdinalIgnoreCase) ?? false))
            {
                return false;
            }

            PackMetadataFile meta = LoadPackMetadata(_activePack);
            // Metadata with a positive PackId, or with SourceType "Website", also turns sync off.
            // Missing metadata leaves it on.
            if ((meta?.PackId ?? 0) > 0L)
            {
                return false;
            }

            return !string.Equals(
                meta?.SourceType,
                "Website",
                StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// The gates run in order: personal sync, null snapshot, schema 1 to 3, no running session.
    /// Factions are imported before presets so that ResolvePresetFactionId checks against the new
    /// registry.
    /// </summary>
    internal static bool ImportCloudSnapshot(CloudLoadoutSnapshot snapshot, out string result)
    {
        if (!UsesPersonalProfileSync)
        {
            result = "The selected Pack receives its loadouts from its Pack source; personal profile kept separate";
            return false;
        }

        EnsureLoaded();
        if (snapshot == null)
        {
            result = "cloud loadout data missing";
            return false;
        }

        if (snapshot.SchemaVersion is < 1 or > 3)
        {
            result = $"unsupported loadout schema {snapshot.SchemaVersion}";
            return false;
        }

        if (MilsimModule.SessionActive)
        {
            result = "Stop the running game before importing factions or loadouts";
            return false;
        }

        if (snapshot.FactionRegistry != null)
        {
            MilsimFactions.Import(snapshot.FactionRegistry);
        }
        else
        {
            // Snapshots without a registry are rebuilt from the legacy team names, avatars and
            // faction fields.
            MilsimFactions.Import(BuildRegistryFromLegacy(
                snapshot.TeamNames,
                snapshot.TeamAvatars,
                snapshot.Factions));
        }

        List<LoadoutPreset> presets = [];
        if (snapshot.Presets != null)
        {
            foreach (LoadoutPreset preset in snapshot.Presets)
            {
                if (preset == null || string.IsNullOrWhiteSpace(preset.Name))
                {
                    continue;
                }

                // Presets whose faction cannot be resolved are dropped, not imported without a
                // faction.
                string factionId = ResolvePresetFactionId(preset);
                if (factionId.Length == 0)
                {
                    continue;
                }

                // PlayerLimit is clamped to 0 through 64 and ammo goes through ClampAmmo. Missing
                // medical supplies fall back to legacy defaults chosen by preset name.
                presets.Add(new LoadoutPreset
                {
                    Name = CleanPresetName(preset.Name),
                    FactionId = factionId,
                    Team = MilsimFactions.GetTeam(factionId),
                    Items = preset.Items?
                        .Where(item => !string.IsNullOrWhiteSpace(item))
                        .Select(item => item.Trim())
                        .ToList() ?? [],
                    PlayerLimit = Mathf.Clamp(preset.PlayerLimit, 0, 64),
                    AmmoLight = ClampAmmo(preset.AmmoLight),
                    AmmoMedium = ClampAmmo(preset.AmmoMedium),
                    AmmoHeavy = ClampAmmo(preset.AmmoHeavy),
                    MedicalSupplies = preset.MedicalSupplies?.Clone()
                        ?? MedicalSupplyRule.LegacyDefaultsForPreset(preset.Name),
                    AvatarBarcode = NormalizeBarcode(preset.AvatarBarcode)
                });
            }
        }

        // Presets and admins replace the old lists outright and are not merged.
        _presets = presets;
        _admins = snapshot.Admins?.Where(a => a != 0UL).Distinct().ToList() ?? [];
        _adminAccounts = Admin.AccountPermissionSubjects.NormalizeAccounts(snapshot.AdminAccounts);
        // OwnerPlatformId is put back after the list is replaced, so it stays an admin whatever
        // the snapshot holds.
        if (!_admins.Contains(OwnerPlatformId))
        {
            _admins.Add(OwnerPlatformId);
        }

        // Item names are cleared, then every pair is re-added through RememberItemName.
        _itemNames.Clear();
        if (snapshot.ItemNames != null)
        {
            foreach (KeyValuePair<string, string> pair in snapshot.ItemNames)
            {
                RememberItemName(pair.Key, pair.Value);
            }
        }

        // Required presets are seeded after the import and before Save, so they are saved
        // together.
        SeedRequiredPresets();
        if (!Save())
        {
            result = _lastResult;
            return false;
        }

        MilsimModule.NotifyLoadoutsChanged();
        // The vehicle count in the result is summed over every faction in the pool.
        int vehicles = MilsimFactions.GetPool().Sum(faction => faction.Vehicles?.Count ?? 0);
        result = $"{_presets.Count} preset(s), {_admins.Count} legacy / {_adminAccounts.Count} account admin(s), {vehicles} vehicle(s)";
        _lastResult = result;
        return true;
    }

    /// <summary>
    /// An explicit faction id must exist in the registry, or "" is returned. Without one, the
    /// legacy team slot is mapped to an id.
    /// </summary>
    private static string ResolvePresetFactionId(LoadoutPreset preset)
    {
        if (!string.IsNullOrWhiteSpace(preset.FactionId))
        {
            string requested = preset.FactionId.Trim();
            return MilsimFactions.GetById(requested) == null ? "" : requested;
        }

        return MilsimFactions.LegacySlotToFactionId((int)preset.Team);
    }

    /// <summary>
    /// Each record holds 12 fixed fields in this order: faction id, name, limit, three ammo values,
    /// five supply values and avatar barcode, followed by the items. ParseSyncedSections reads them
    /// by the same positions. Numbers use the invariant culture.
    /// </summary>
    internal static string EncodePresetsSection(char recordSep, char fieldSep)
    {
        EnsureLoaded();
        return string.Join(
            recordSep.ToString(),
            _presets.Select(p =>
            {
                MedicalSupplyRule supplies = p.MedicalSupplies ?? new MedicalSupplyRule();
                return string.Join(
                    fieldSep.ToString(),
                    new[]
                    {
                        p.FactionId ?? "",
                        p.Name,
                        Mathf.Clamp(p.PlayerLimit, 0, 64).ToString(CultureInfo.InvariantCulture),
                        p.AmmoLight.ToString(CultureInfo.InvariantCulture),
                        p.AmmoMedium.ToString(CultureInfo.InvariantCulture),
                        p.AmmoHeavy.ToString(CultureInfo.InvariantCulture),
                        supplies.Bandages.ToString(CultureInfo.InvariantCulture),
                        supplies.Splints.ToString(CultureInfo.InvariantCulture),
                        supplies.Medkits.ToString(CultureInfo.InvariantCulture),
                        supplies.Morphine.ToString(CultureInfo.InvariantCulture),
                        supplies.Saline.ToString(CultureInfo.InvariantCulture),
                        NormalizeBarcode(p.AvatarBarcode)
                    }
                        .Concat(p.Items ?? [])
                        .Select(v => Sanitize(v, recordSep, fieldSep)));
            }));
    }

    /// <summary>
    /// Both separators and the U+001D character are replaced with spaces, so a value cannot split a
    /// record or a field.
    /// </summary>
    private static string Sanitize(string value, char recordSep, char fieldSep)
    {
        return string.IsNullOrEmpty(value)
            ? ""
            : value.Replace(recordSep, ' ').Replace(fieldSep, ' ').Replace('\u001D', ' ');
    }

    internal static string EncodeAdminsSection(char fieldSep)
    {
        EnsureLoaded();
        return Admin.AccountPermissionSubjects.EncodeAdmins(_admins, _adminAccounts, fieldSep);
    }

    /// <summary>
    /// Records with fewer than 12 fields, or with a blank faction id or name, are skipped. The
    /// faction id is trimmed but the name is not. Items start at index 12, with blank ones removed.
    /// </summary>
    internal static (List<LoadoutPreset> presets, List<ulong> admins, List<string> accounts) ParseSyncedSections(
        string presetsSection,
        string adminsSection,
        char recordSep,
        char fieldSep)
    {
        List<LoadoutPreset> presets = [];
        if (!string.IsNullOrEmpty(presetsSection))
        {
            foreach (string record in presetsSection.Split(recordSep))
            {
                if (string.IsNullOrEmpty(record))
                {
                    continue;
                }

                string[] fields = record.Split(fieldSep);
                if (fields.Length < 12 || string.IsNullOrWhiteSpace(fields[0]) || string.IsNullOrWhiteSpace(fields[1]))
                {
                    continue;
                }

                presets.Add(new LoadoutPreset
                {
                    FactionId = fields[0].Trim(),
                    Name = fields[1],
                    PlayerLimit = ParseLimitField(fields[2]),
                    AmmoLight = ParseAmmoField(fields[3]),
                    AmmoMedium = ParseAmmoField(fields[4]),
                    AmmoHeavy = ParseAmmoField(fields[5]),
                    MedicalSupplies = new MedicalSupplyRule
                    {
                        Bandages = ParseSupplyField(fields[6]),
                        Splints = ParseSupplyField(fields[7]),
                        Medkits = ParseSupplyField(fields[8]),
                        Morphine = ParseSupplyField(fields[9]),
                        Saline = ParseSupplyField(fields[10])
                    },
                    AvatarBarcode = NormalizeBarcode(fields[11]),
                    Items = fields.Skip(12)
                        .Where(f => !string.IsNullOrWhiteSpace(f))
                        .ToList()
                });
            }
        }

        (List<ulong> admins, List<string> accounts) admins =
            Admin.AccountPermissionSubjects.ParseAdmins(adminsSection, fieldSep);
        return (presets, admins.admins, admins.accounts);
    }

    internal static void ApplySyncedSections(
        string presetsSection,
        string adminsSection,
        char recordSep,
        char fieldSep)
    {
        ApplyParsedSyncedSections(ParseSyncedSections(
            presetsSection,
            adminsSection,
            recordSep,
            fieldSep));
    }

    internal static void ApplyParsedSyncedSections(
        (List<LoadoutPreset> presets, List<ulong> admins, List<string> accounts) parsed)
    {
        (_syncedPresets, _syncedAdmins, _syncedAdminAccounts) = parsed;
    }

    /// <summary>
    /// Text that does not parse becomes -1 for ammo and supplies, but 0 for the player limit.
    /// </summary>
    private static int ParseAmmoField(string value)
    {
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed)
            ? ClampAmmo(parsed)
            : -1;
    }

    private static int ParseLimitField(string value)
    {
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed)
            ? Mathf.Clamp(parsed, 0, 64)
            : 0;
    }

    private static int ParseSupplyField(string value)
    {
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed)
            ? MedicalSupplyRule.ClampWireValue(parsed)
            : -1;
    }

    /// <summary>
    /// The result is empty when the faction or its avatar list is missing. Only barcodes accepted
    /// by IsUsableAvatarBarcode are kept.
    /// </summary>
    internal static IReadOnlyList<string> GetTeamAvatarWhitelist(MilsimTeam team)
    {
        return MilsimFactions.Get(team)?.Avatars?
            .Where(MilsimAvatarWhitelist.IsUsableAvatarBarcode)
            .ToList() ?? [];
    }

    internal static int GetTeamAvatarWhitelistCount(MilsimTeam team)
    {
        return GetTeamAvatarWhitelist(team).Count;
    }

    /// <summary>
    /// With five avatars and maxItems 3, the first three short barcodes are shown, followed by "
    /// +2".
    /// </summary>
    internal static string GetTeamAvatarWhitelistPreview(MilsimTeam team, int maxItems = 3)
    {
        List<string> avatars = GetTeamAvatarWhitelist(team).ToList();
        if (avatars.Count == 0)
        {
            return "No avatar whitelist";
        }

        string preview = string.Join(
            ", ",
            avatars.Take(Mathf.Max(1, maxItems)).Select(MilsimAvatarWhitelist.ShortBarcode));
        return avatars.Count <= maxItems
            ? preview
            : $"{preview} +{avatars.Count - maxItems}";
    }
}
