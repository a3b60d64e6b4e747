/*
 * Loads the active loadout pack into shared in-memory state (presets, admins, admin accounts, item
 * names and the faction registry), migrates legacy data and writes it back through Save. It also
 * claims spawned poolees for pending owned spawns, retries their insertion into native holster
 * slots, and places items in front of the player when insertion gives up. The same dictionaries
 * and lists are shared across these paths: _deferredSpawnClaims links ClaimPooleeForPendingSpawn
 * and UpdateHolsterInsertions, and _knownLocalSlottedItems is written by the native holster
 * notifications and read when saving held items. EnsureLoaded must run before Save, because Save
 * walks _presets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using MelonLoader;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Zones;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Behaviours;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using BoneLib;

namespace DalvoRo.Modules.Milsim
{
    internal static partial class MilsimLoadouts
    {
        // Short, log-safe version of a crate barcode ("a/b/short" -> "short").
        private static string ShortBarcode(string barcode)
        {
            // A blank barcode maps to "Vehicle". Otherwise the text after the last '/' or '.' is
            // kept, so "a/b.short" gives cut 3 and "short". If the separator is the final
            // character, the whole barcode is kept. The result is capped at 32 characters.
            if (string.IsNullOrWhiteSpace(barcode)) return "Vehicle";
            int cut = Math.Max(barcode.LastIndexOf('/'), barcode.LastIndexOf('.'));
            string tail = cut >= 0 && cut < barcode.Length - 1 ? barcode.Substring(cut + 1) : barcode;
            return tail.Length <= 32 ? tail : tail.Substring(0, 32);
        }

        /// <summary>
        /// The unassigned team is shown as "shared". Every other team uses its display name.
        /// </summary>
        private static string FormatTeam(MilsimTeam team) =>
            team == MilsimTeam.Unassigned ? "shared" : MilsimExtensions.DisplayName(team);

        /// <summary>
        /// Rifleman and Standard sort first (0) and Medic second (1), compared case-insensitively.
        /// Every other name, including null, gets 10, so custom presets follow the built-in roles.
        /// </summary>
        private static int GetPresetSortKey(string? preset) =>
            string.Equals(preset, "Rifleman", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(preset, "Standard", StringComparison.OrdinalIgnoreCase) ? 0 :
            string.Equals(preset, "Medic", StringComparison.OrdinalIgnoreCase) ? 1 : 10;

        /// <summary>
        /// Gathers barcodes from both hand sets, every body slot and every tracked slotted item,
        /// and all of them share one "added" set so an item seen twice is listed once. Any
        /// exception returns false with a readable error, and the list may then hold only part of
        /// the scan.
        /// </summary>
        private static bool TryCollectHeldItemBarcodes(out List<string> barcodes, out string error)
        {
            barcodes = new List<string>();
            error = "";
            try
            {
                var added = new System.Collections.Generic.HashSet<int>();
                CollectHandItem(Player.LeftHand, barcodes, added);
                CollectHandItem(Player.RightHand, barcodes, added);
                CollectHandItem(Player.PhysicsRig?.leftHand, barcodes, added);
                CollectHandItem(Player.PhysicsRig?.rightHand, barcodes, added);
                var rig = Player.RigManager;
                int liveBodySlots = 0;
                if (rig != null)
                {
                    // Passing true also includes inactive slot receivers, so slots on disabled
                    // parts of the rig are still scanned.
                    foreach (var slot in rig.GetComponentsInChildren<InventorySlotReceiver>(true))
                    {
                        if (slot == null || !slot._slottedWeapon) continue;
                        liveBodySlots++;
                        AddBarcodeFrom(slot._slottedWeapon.gameObject, barcodes, added);
                    }
                }
                // Items tracked from native holster notifications are added as well, which catches
                // slots the component scan missed. The values are copied to an array before the
                // loop.
                foreach (var live in _knownLocalSlottedItems.Values.ToArray())
                    AddBarcodeFrom(live, barcodes, added);
                DalvoRo.Modules.Diagnostics.PerformanceDiagnostics.Trace(
                    "loadout", "body_save_scan",
                    $"saved {barcodes.Count} unique items | {liveBodySlots} live body slots | {_knownLocalSlottedItems.Count} tracked slots");
            }
            catch (Exception ex) { error = $"Could not read your items: {ex.Message}"; return false; }
            return true;
        }

        /// <summary>
        /// Returns at once when _presets is already set, so a reload needs _presets cleared first.
        /// When a pack object is passed in, it is used directly, and both storage recovery and the
        /// file read are skipped.
        /// </summary>
        private static void EnsureLoaded(LoadoutFile? selectedPack = null)
        {
            if (_presets != null) return;
            if (selectedPack is null) RecoverPackStorage(_activePack);
            _presets = new List<LoadoutPreset>();
            _admins = new List<ulong>();
            _adminAccounts = new List<string>();
            _itemNames.Clear();

            var file = selectedPack;
            bool failed = false;
            try
            {
                // The file is read only when no pack was supplied and the path exists. A missing
                // file leaves file null, which counts as failure unless the active pack is the
                // system base.
                if (file is null && _filePath != null && File.Exists(_filePath))
                    file = JsonSerializer.Deserialize<LoadoutFile>(LoadoutPackReader.ReadValidated(_filePath));
                // Base is an empty-file built-in. Every other active pack
                // needs a validated file.
                failed = file is null && !IsSystemBaseKey(_activePack);
            }
            catch (Exception ex)
            {
                DalvoRo.Modules.Diagnostics.DiagnosticLog.Failure(
                    "Loadout", "pack.read", "LOADOUT_PACK_READ_FAILED",
                    $"asset={_activePack} result=pack_unavailable retry=manual", ex);
                failed = true;
            }
            // _presets was already set to an empty list above, so after a failure later calls
            // return early and do not retry the read. Nothing is saved in this case.
            if (failed)
            {
                _activePackUnavailable = true;
                _lastResult = $"Pack {GetPackDisplayName(_activePack!)} is unavailable. Restore or redownload it, or choose another pack.";
                MelonLogger.Warning($"[Milsim] {_lastResult}");
                return;
            }
            _activePackUnavailable = false;
            bool migrated = false;

            if (file != null)
            {
                // Admin ids of 0 are dropped.
                if (file.Admins != null) _admins = file.Admins.Where(a => a != 0).ToList();
                _adminAccounts = DalvoRo.Modules.Admin.AccountPermissionSubjects.NormalizeAccounts(file.AdminAccounts);
                if (file.ItemNames != null)
                    foreach (var kv in file.ItemNames) RememberItemName(kv.Key, kv.Value);
                // Packs without a faction registry get one built from the legacy team names,
                // avatars and factions, and this marks the pack for re-saving.
                if (file.FactionRegistry != null)
                    MilsimFactions.Import(file.FactionRegistry);
                else
                {
                    MilsimFactions.Import(BuildRegistryFromLegacy(file.TeamNames, file.TeamAvatars, file.Factions));
                    migrated = true;
                }
                if (file.Presets != null)
                {
                    foreach (var preset in file.Presets)
                    {
                        // Presets with no name are skipped.
                        if (preset == null || string.IsNullOrWhiteSpace(preset.Name)) continue;
                        // An unassigned preset without a faction is skipped here, because it is
                        // treated as a legacy shared preset below. Any other team is mapped to a
                        // faction id through its legacy slot number.
                        if (string.IsNullOrWhiteSpace(preset.FactionId))
                        {
                            if (preset.Team == MilsimTeam.Unassigned) continue;
                            preset.FactionId = MilsimFactions.LegacySlotToFactionId((int)preset.Team);
                            migrated = true;
                        }
                        if (string.IsNullOrWhiteSpace(preset.FactionId)) continue;
                        // The team is always re-derived from the faction id. PlayerLimit is
                        // clamped to 0..64, so 100 becomes 64 and -3 becomes 0.
                        preset.Team = MilsimFactions.GetTeam(preset.FactionId);
                        preset.PlayerLimit = Mathf.Clamp(preset.PlayerLimit, 0, 64);
                        preset.AvatarBarcode = NormalizeBarcode(preset.AvatarBarcode);
                        // A preset missing medical supplies gets the legacy defaults chosen by its
                        // name.
                        if (preset.MedicalSupplies == null)
                        {
                            preset.MedicalSupplies = DalvoRo.Modules.Medical.MedicalSupplyRule.LegacyDefaultsForPreset(preset.Name);
                            migrated = true;
                        }
                        _presets.Add(preset);
                    }
                    // Legacy shared presets are copied into each default faction
                    // that does not already hold a preset of the same name.
                    var legacySharedPresets = file.Presets.Where(p =>
                        p != null && !string.IsNullOrWhiteSpace(p.Name) &&
                        string.IsNullOrWhiteSpace(p.FactionId) && p.Team == MilsimTeam.Unassigned).ToList();
                    // Each legacy shared preset is copied into "ua", "ru" and "us" unless that
                    // faction already has a preset with the same name, compared
                    // case-insensitively. Copies join _presets, so a repeated name in the legacy
                    // list is added only once per faction.
                    foreach (var defaultFaction in new[] { "ua", "ru", "us" })
                        foreach (var preset in legacySharedPresets)
                        {
                            if (_presets.Any(p => string.Equals(p.FactionId, defaultFaction, StringComparison.OrdinalIgnoreCase) &&
                                                   string.Equals(p.Name, preset.Name, StringComparison.OrdinalIgnoreCase)))
                                continue;
                            _presets.Add(new LoadoutPreset
                            {
                                FactionId = defaultFaction,
                                Name = CleanPresetName(preset.Name),
                                Items = preset.Items?.ToList() ?? new List<string>(),
                                PlayerLimit = Mathf.Clamp(preset.PlayerLimit, 0, 64),
                                AmmoLight = preset.AmmoLight,
                                AmmoMedium = preset.AmmoMedium,
                                AmmoHeavy = preset.AmmoHeavy,
                                MedicalSupplies = preset.MedicalSupplies?.Clone() ??
                                    DalvoRo.Modules.Medical.MedicalSupplyRule.LegacyDefaultsForPreset(preset.Name),
                                AvatarBarcode = NormalizeBarcode(preset.AvatarBarcode)
                            });
                            migrated = true;
                        }
                }
            }
            else
            {
                MilsimFactions.EnsureSeeded();
            }

            // Required presets are seeded when there is no file, the schema is below 3, or the
            // pack is the system base. Any change from seeding forces a save.
            if ((file is null || file.SchemaVersion < 3 || IsSystemBaseKey(_activePack)) && SeedRequiredPresets())
                migrated = true;
            // A missing file or an older schema always triggers a save, which rewrites the pack as
            // schema 3.
            if (file is null || file.SchemaVersion < 3) migrated = true;
            if (migrated) Save();
        }
        /// <summary>
        /// The item list is copied into a new list and PlayerLimit is clamped to 0..64.
        /// MedicalSupplies is cloned when present and stays null otherwise, unlike the legacy copy
        /// path, which fills in defaults.
        /// </summary>
        private static LoadoutPreset ClonePreset(LoadoutPreset preset) => new LoadoutPreset
        {
            Name = preset.Name,
            FactionId = preset.FactionId,
            Team = preset.Team,
            Items = preset.Items?.ToList() ?? new List<string>(),
            PlayerLimit = Mathf.Clamp(preset.PlayerLimit, 0, 64),
            AmmoLight = preset.AmmoLight,
            AmmoMedium = preset.AmmoMedium,
            AmmoHeavy = preset.AmmoHeavy,
            MedicalSupplies = preset.MedicalSupplies?.Clone(),
            AvatarBarcode = NormalizeBarcode(preset.AvatarBarcode)
        };

        /// <summary>
        /// Adds a "Standard" preset with standard medical defaults for every faction in the pool
        /// that has none. It also makes sure OwnerPlatformId is in the admin list. Returns true if
        /// either step changed anything.
        /// </summary>
        private static bool SeedRequiredPresets()
        {
            bool changed = false;
            foreach (var faction in MilsimFactions.GetPool())
                if (!_presets.Any(p => string.Equals(p.FactionId, faction.Id, StringComparison.OrdinalIgnoreCase)))
                {
                    _presets.Add(new LoadoutPreset
                    {
                        Name = "Standard",
                        FactionId = faction.Id,
                        Team = MilsimFactions.GetTeam(faction.Id),
                        MedicalSupplies = DalvoRo.Modules.Medical.MedicalSupplyRule.StandardDefaults()
                    });
                    changed = true;
                }
            if (!_admins.Contains(OwnerPlatformId)) { _admins.Add(OwnerPlatformId); changed = true; }
            return changed;
        }

        /// <summary>
        /// The preset, admin and account lists are held by reference, so the rollback restores
        /// those same list objects. Item names are copied into a new case-insensitive dictionary
        /// because _itemNames itself is cleared and refilled in place. The faction state is
        /// restored through its own captured rollback.
        /// </summary>
        private static Action CapturePackRuntimeRollback()
        {
            var presets = _presets;
            var admins = _admins;
            var accounts = _adminAccounts;
            var names = new System.Collections.Generic.Dictionary<string, string>(_itemNames, StringComparer.OrdinalIgnoreCase);
            bool unavailable = _activePackUnavailable;
            int library = LibraryRevision;
            var factions = MilsimFactions.CaptureLocalRollback();
            return () =>
            {
                _presets = presets;
                _admins = admins;
                _adminAccounts = accounts;
                _itemNames.Clear();
                foreach (var pair in names) _itemNames[pair.Key] = pair.Value;
                _activePackUnavailable = unavailable;
                LibraryRevision = library;
                factions();
            };
        }

        /// <summary>
        /// Builds a schema 3 snapshot from the current state. Item names are copied into a
        /// case-insensitive dictionary, and the faction registry comes from MilsimFactions.Export.
        /// </summary>
        private static string SerializeCurrentPack()
        {
            var file = new LoadoutFile
            {
                SchemaVersion = 3,
                Admins = _admins,
                AdminAccounts = _adminAccounts,
                Presets = _presets,
                ItemNames = _itemNames.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase),
                FactionRegistry = MilsimFactions.Export()
            };
            return JsonSerializer.Serialize(file, JsonOptions);
        }

        /// <summary>
        /// Returns false when there is no file path. Each preset's team and avatar barcode are
        /// normalized in memory before anything else. While a pack activation is in progress, Save
        /// returns true without writing to disk.
        /// </summary>
        private static bool Save()
        {
            if (_filePath == null) return false;
            try
            {
                foreach (var preset in _presets)
                {
                    preset.Team = MilsimFactions.GetTeam(preset.FactionId);
                    preset.AvatarBarcode = NormalizeBarcode(preset.AvatarBarcode);
                }
                if (_packActivationInProgress) return true;
                RecoverPackStorage(_activePack);
                // The pack is written atomically, then cloud sync is notified and LibraryRevision
                // is incremented. If an exception is thrown first, the revision is unchanged and
                // the changes live only in memory.
                LoadoutPackReader.WriteAtomic(_filePath, SerializeCurrentPack());
                DalvoRo.Modules.CloudSync.GalriBexCloudSyncModule.NotifyLocalLoadoutsChanged();
                LibraryRevision++;
                return true;
            }
            catch (Exception ex)
            {
                _lastResult = $"Pack save failed: {ex.Message}. Changes are only in memory.";
                MelonLogger.Warning($"[Milsim] {_lastResult}");
                return false;
            }
        }

        /// <summary>
        /// Magazine-like items never get a slot. A handgun maps to Sidearm, any other recognized
        /// weapon type maps to LongGunShoulder, and a consumable name (from the barcode identity or
        /// the live object's name) maps to GrenadeLowerBack. Everything else is Unknown.
        /// </summary>
        internal static LoadoutSlotIntent ClassifyLoadoutSlotIntent(string? barcode, GameObject? liveObject = null)
        {
            if (IsMagazineLike(liveObject, barcode)) return LoadoutSlotIntent.Unknown;
            // The live object is classified first; the barcode is the fallback.
            var type = liveObject
                ? DalvoRo.Modules.Combat.WeaponClassifier.Classify(liveObject.transform)
                : DalvoRo.Modules.Combat.GalriBexWeaponType.Unknown;
            if (type == DalvoRo.Modules.Combat.GalriBexWeaponType.Unknown)
                type = DalvoRo.Modules.Combat.WeaponClassifier.Classify(GetItemIdentity(barcode));
            if (type == DalvoRo.Modules.Combat.GalriBexWeaponType.Handgun) return LoadoutSlotIntent.Sidearm;
            if (type != DalvoRo.Modules.Combat.GalriBexWeaponType.Unknown) return LoadoutSlotIntent.LongGunShoulder;
            // Only a genuine consumable belongs in the grenade holster.
            return LooksLikeConsumableName(GetItemIdentity(barcode)) || LooksLikeConsumableName(liveObject ? liveObject.name : "")
                ? LoadoutSlotIntent.GrenadeLowerBack
                : LoadoutSlotIntent.Unknown;
        }

        /// <summary>
        /// Matches a freshly spawned poolee to a pending owned spawn with the same barcode. If this
        /// client does not yet own the poolee, a deferred entry is kept for up to 5 seconds so
        /// UpdateHolsterInsertions can retry. Once owned, the poolee is claimed by the closest
        /// pending request within 1.25 m.
        /// </summary>
        internal static void ClaimPooleeForPendingSpawn(Poolee poolee)
        {
            // Discard any deferred claim during networking and leave the
            // native/online Spawner path untouched.
            if (DalvoRo.Modules.FusionSync.FusionSyncModule.NetworkActive)
            {
                _deferredSpawnClaims.Clear();
                return;
            }
            // Nothing is done when no spawns are pending or the poolee is null or destroyed.
            if (_pendingOwnedSpawns.Count == 0 || poolee == null || !poolee) return;
            try
            {
                var go = poolee.gameObject;
                if (!go) return;
                string barcode = NormalizeBarcode(poolee.SpawnableCrate ? poolee.SpawnableCrate.Barcode?.ID : null);
                // The barcode comes from the poolee's spawnable crate, is normalized, and must
                // match a pending entry exactly (ordinal comparison). A missing crate gives an
                // empty barcode and returns.
                if (barcode.Length == 0 ||
                    !_pendingOwnedSpawns.Any(p => p != null && string.Equals(p.Barcode, barcode, StringComparison.Ordinal)))
                    return;
                int id = go.GetInstanceID();
                // Only one deferred entry is kept per game object, and no more than 64 in total.
                if (!_deferredSpawnClaims.ContainsKey(id) && _deferredSpawnClaims.Count < 64)
                    _deferredSpawnClaims[id] = (poolee, GalriBexClock.Now + 5f);
                // Until this client owns the poolee, the deferred entry retries the claim.
                if (!DalvoRo.Modules.FusionSync.FusionSyncCompat.IsLocallyOwnedPoolee(poolee)) return;
                Vector3 position = go.transform.position;
                const float maxHeldDistanceSq = 1.25f * 1.25f;
                PendingOwnedSpawn? entry = null;
                float bestDistanceSq = maxHeldDistanceSq;
                // Entries that already have an object or a different barcode are skipped.
                // bestDistanceSq starts at 1.25² = 1.5625 and is passed to the policy as the
                // bound, so each accepted entry tightens it and the closest allowed request wins.
                foreach (var p in _pendingOwnedSpawns)
                {
                    if (p == null || p.Object || !string.Equals(p.Barcode, barcode, StringComparison.Ordinal)) continue;
                    float distanceSq = (p.Position - position).sqrMagnitude;
                    if (LoadoutSpawnClaimPolicy.CanClaimByProximity(
                        p.RequestedInNetworkSession,
                        DalvoRo.Modules.FusionSync.FusionSyncModule.NetworkActive,
                        GalriBexClock.Now, p.ExpiresAt, distanceSq, bestDistanceSq))
                    {
                        bestDistanceSq = distanceSq;
                        entry = p;
                    }
                }
                if (entry == null) return;
                DalvoRo.Modules.Diagnostics.PerformanceDiagnostics.Trace(
                    "loadout", "holster_claim_poolee",
                    $"{ShortBarcode(barcode)} | {entry.SourceReason} | {Mathf.Sqrt(bestDistanceSq):0.00} m from request");
                // After a claim succeeds, the deferred entry is removed so the retry loop stops
                // calling for this poolee.
                ClaimExpectedSpawn(entry, go, exactCallback: false);
                _deferredSpawnClaims.Remove(id);
            }
            catch (Exception ex)
            {
                DalvoRo.Modules.Diagnostics.PerformanceDiagnostics.Trace("loadout", "holster_claim_failed", ex.Message);
            }
        }

        /// <summary>
        /// Drops every queued insertion, deferred claim and tracked slot item, and clears all
        /// static weapon visuals with the given reason.
        /// </summary>
        private static void ClearHolsterWork(string reason)
        {
            _pendingHolsterInsertions.Clear();
            _deferredSpawnClaims.Clear();
            _knownLocalSlottedItems.Clear();
            LoadoutStaticWeaponVisuals.ClearAll(reason);
        }

        /// <summary>
        /// Deferred claims are retried at most every 0.2 s. Entries whose poolee is destroyed or
        /// whose 5 s window has passed are dropped. The dictionary is copied to an array because a
        /// successful claim removes its own entry.
        /// </summary>
        private static void UpdateHolsterInsertions()
        {
            if (_pendingOwnedSpawns.Count == 0) _deferredSpawnClaims.Clear();
            else if (_deferredSpawnClaims.Count > 0 && GalriBexClock.Now >= _nextDeferredClaimAt)
            {
                _nextDeferredClaimAt = GalriBexClock.Now + 0.2f;
                foreach (var pair in _deferredSpawnClaims.ToArray())
                {
                    if (!pair.Value.Poolee || GalriBexClock.Now > pair.Value.Expires)
                    {
                        _deferredSpawnClaims.Remove(pair.Key);
                        continue;
                    }
                    ClaimPooleeForPendingSpawn(pair.Value.Poolee);
                }
            }
            PruneExpectedOwnedSpawns();
            // The index only advances when an entry stays in the list. Each RemoveAt leaves i
            // pointing at the next entry.
            for (int i = 0; i < _pendingHolsterInsertions.Count; )
            {
                var pending = _pendingHolsterInsertions[i];
                // Destroyed or inactive objects are dropped with no fallback.
                if (!pending.Object || !pending.Object.activeInHierarchy)
                {
                    _pendingHolsterInsertions.RemoveAt(i);
                    continue;
                }
                // NativeDropObserved is set by NotifyNativeHolsterRemoval. Once the slot has let
                // go of the item, insertion is cancelled.
                if (pending.NativeDropObserved)
                {
                    DalvoRo.Modules.Diagnostics.PerformanceDiagnostics.Trace(
                        "loadout", "holster_insert_cancelled",
                        ShortBarcode(pending.Barcode) + " | native_drop");
                    _pendingHolsterInsertions.RemoveAt(i);
                    continue;
                }
                // Each entry is tried at most once every 0.2 s.
                if (GalriBexClock.Now < pending.NextAttemptAt) { i++; continue; }
                pending.NextAttemptAt = GalriBexClock.Now + 0.2f;
                // One pass after a successful insert, the item is checked against the native
                // holster. If it is confirmed there, the entry is done. If not, the entry falls
                // through and tries again.
                if (pending.AwaitingHolsterConfirmation)
                {
                    pending.AwaitingHolsterConfirmation = false;
                    if (IsInNativeHolster(pending.Object, Player.RigManager))
                    {
                        DalvoRo.Modules.Diagnostics.PerformanceDiagnostics.Trace(
                            "loadout", "holster_insert_confirmed",
                            ShortBarcode(pending.Barcode) + " | " + pending.SourceReason);
                        _pendingHolsterInsertions.RemoveAt(i);
                        continue;
                    }
                }
                // After 60 attempts or at the deadline, the item is placed by fallback. At 0.2 s
                // per try, 60 attempts take at least 12 s unless the deadline comes first.
                if (pending.InsertionAttempts >= 60 || GalriBexClock.Now >= pending.InsertionDeadline)
                {
                    PlaceHolsterFallback(pending, "native_slot_confirmation_timeout");
                    _pendingHolsterInsertions.RemoveAt(i);
                    continue;
                }
                pending.InsertionAttempts++;
                if (TryInsertIntoHolster(pending.Object, pending.Barcode, pending.SlotIntent, out string reason))
                {
                    pending.AwaitingHolsterConfirmation = true;
                    i++;
                    continue;
                }
                // An item already held by the player is left alone and dropped without a fallback.
                // Other failures retry while attempts and time remain, and otherwise fall back
                // with the failure reason.
                if (reason == "already_held")
                {
                    DalvoRo.Modules.Diagnostics.PerformanceDiagnostics.Trace(
                        "loadout", "holster_insert_cancelled",
                        $"{ShortBarcode(pending.Barcode)} | {pending.SlotIntent} | attempt {pending.InsertionAttempts} | {pending.SourceReason} | {reason}");
                    _pendingHolsterInsertions.RemoveAt(i);
                }
                else if (pending.InsertionAttempts < 60 && GalriBexClock.Now < pending.InsertionDeadline)
                {
                    DalvoRo.Modules.Diagnostics.PerformanceDiagnostics.Increment("loadout.holster_insert_retry", 1);
                    i++;
                }
                else
                {
                    PlaceHolsterFallback(pending, reason);
                    _pendingHolsterInsertions.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Places an item that could not be holstered in front of the player. The position comes
        /// from one of 8 spots in turn, chosen by _fallbackSequence modulo 8. Without a head, the
        /// original spawn position and rotation are used.
        /// </summary>
        private static void PlaceHolsterFallback(PendingOwnedSpawn pending, string reason)
        {
            try
            {
                var head = Player.Head;
                Vector3 position = pending.Position;
                Quaternion rotation = pending.Rotation;
                if (head)
                {
                    ResolveLoadoutPlacement(head, out Vector3 forward, out Vector3 backward, out Vector3 right,
                        out rotation, out _);
                    position = ResolveLoadoutItemPosition(right, forward, backward,
                        _fallbackSequence++ % 8, 8);
                }
                // The move is skipped when another player has borrowed the item, a hand is holding
                // it or pulling it, or this client does not own its poolee. _fallbackSequence has
                // already advanced even when the move is skipped.
                var host = pending.Object.GetComponentInChildren<InteractableHost>(true);
                if (IsBorrowedByAnotherPlayer(pending.Object)
                    || host && (host.HandCount() > 0 || host.IsPulling)
                    || !DalvoRo.Modules.FusionSync.FusionSyncCompat.IsLocallyOwnedPoolee(pending.Object.GetComponentInParent<Poolee>()))
                    return;
                pending.Object.transform.SetPositionAndRotation(
                    EnsureItemGroundClearance(position), rotation);
                // Every rigidbody's velocity and angular velocity are zeroed and the body is
                // woken, so the moved item starts at rest and physics reacts to the new position.
                foreach (var rb in pending.Object.GetComponentsInChildren<Rigidbody>(true))
                {
                    if (!rb) continue;
                    rb.velocity = Vector3.zero;
                    rb.angularVelocity = Vector3.zero;
                    rb.WakeUp();
                }
                DalvoRo.Modules.Diagnostics.PerformanceDiagnostics.Increment("loadout.holster_insert_fallback", 1);
                MelonLogger.Warning($"[LoadoutHolster] {ShortBarcode(pending.Barcode)} | {pending.SourceReason} | fallback after {pending.InsertionAttempts} attempts | {reason}");
                DalvoRo.Modules.Diagnostics.DiagnosticsTelemetry.Event(
                    "loadout", "holster_insert_fallback", "warning",
                    $"{ShortBarcode(pending.Barcode)} | {pending.SlotIntent} | {pending.SourceReason} | attempts {pending.InsertionAttempts} | {reason}");
            }
            catch (Exception ex)
            {
                DalvoRo.Modules.Diagnostics.PerformanceDiagnostics.Increment("loadout.holster_insert_failed", 1);
                DalvoRo.Modules.Diagnostics.DiagnosticsTelemetry.Event(
                    "loadout", "holster_insert_failed", "warning", $"{pending.Barcode} | {ex.Message}");
            }
        }

        /// <summary>
        /// On match stop, the pending deployment is cancelled, every pending owned spawn is
        /// cleared, and all holster work and visuals are cleared.
        /// </summary>
        internal static void OnHolsterSessionStopped()
        {
            CancelPendingDeployment("match_stop");
            _pendingOwnedSpawns.Clear();
            ClearHolsterWork("match_stop");
        }

        /// <summary>
        /// Only receivers on the local player's rig are handled, and only items with a poolee and a
        /// spawnable crate. Magazines are ignored. Every exception is swallowed so this
        /// notification cannot change how the native holster behaves.
        /// </summary>
        internal static void NotifyNativeHolsterInsertion(Il2CppSLZ.Marrow.InventorySlotReceiver receiver,
            Il2CppSLZ.Marrow.InteractableHost host)
        {
            try
            {
                var rig = Player.RigManager;
                if (!rig || !receiver || receiver.GetComponentInParent<Il2CppSLZ.Marrow.RigManager>() != rig || !host)
                    return;
                var poolee = host.GetComponentInParent<Poolee>();
                if (!poolee || !poolee.SpawnableCrate) return;
                var barcode = poolee.SpawnableCrate.Barcode?.ID;
                if (IsMagazineLike(poolee.gameObject, barcode)) return;
                // Cleanup can skip native removal. Keep only one registry entry
                // per item so the next snapshot cannot resurrect old items.
                foreach (int staleId in _knownLocalSlottedItems
                    .Where(pair => !pair.Value || pair.Value == poolee.gameObject)
                    .Select(pair => pair.Key).ToArray())
                    _knownLocalSlottedItems.Remove(staleId);
                // The receiver's instance id maps to the slotted object, so a later removal
                // notification can find it. The personal inventory is then marked dirty.
                _knownLocalSlottedItems[receiver.GetInstanceID()] = poolee.gameObject;
                MarkPersonalInventoryDirty("native_holster_insert");
                // Static weapon visuals are attached only when the rule enables them, using the
                // slot intent classified from the live object.
                if (!MilsimRules.StaticWeaponVisualsEnabled) return;
                LoadoutStaticWeaponVisuals.OnItemInsertedIntoHolster(
                    poolee.gameObject, receiver, barcode, ClassifyLoadoutSlotIntent(barcode, poolee.gameObject));
            }
            catch { /* never impact native holster behavior */ }
        }

        /// <summary>
        /// When the tracked item still exists, its static visual is removed and any pending
        /// insertion for it is flagged as natively dropped, which cancels it on the next
        /// UpdateHolsterInsertions pass. The receiver entry is removed and the inventory is marked
        /// dirty in every case.
        /// </summary>
        internal static void NotifyNativeHolsterRemoval(Il2CppSLZ.Marrow.InventorySlotReceiver receiver)
        {
            if (!receiver) return;
            if (_knownLocalSlottedItems.TryGetValue(receiver.GetInstanceID(), out var item) && item)
            {
                LoadoutStaticWeaponVisuals.Remove(item, "native_holster_remove");
                foreach (var pending in _pendingHolsterInsertions)
                    if (pending.Object == item) pending.NativeDropObserved = true;
            }
            _knownLocalSlottedItems.Remove(receiver.GetInstanceID());
            MarkPersonalInventoryDirty("native_holster_remove");
        }
    }
}
