/*
 * Lets the host tie an avatar barcode to each loadout, and reloads the selected pack file when it
 * changes on disk. Issues the local player's loadout by spawning item crates, either over Fusion
 * or locally. Each loadout-issued spawn is recorded in _pendingOwnedSpawns under the current
 * _issueGeneration, and a later spawn callback matches the object to its request, tracks it as
 * issued gear and queues it for holster insertion. Also saves held items as presets, sets and
 * applies reserve-ammo rules, and renames presets. Each preset edit runs EnsureLoaded before
 * touching _presets, then Save, and only then the change notification, so a failed save stops
 * before anything is broadcast.
 */
using System.Text.Json;
using MelonLoader;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.FusionSync;
using DalvoRo.Modules.Slings;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using UnityEngine;

namespace DalvoRo.Modules.Milsim;

internal static partial class MilsimLoadouts
{
    /// <summary>Map barcode avatar for a loadout (empty when unset/not a map id).</summary>
    internal static string GetPresetAvatar(string presetName, MilsimTeam team)
    {
        // A blank name falls back to the team's default preset, so an unset local loadout still
        // resolves to an avatar.
        presetName = string.IsNullOrWhiteSpace(presetName) ? GetDefaultPresetName(team) : CleanPresetName(presetName);
        var preset = FindPreset(presetName, team);
        var barcode = preset?.AvatarBarcode?.Trim() ?? "";
        // A stored barcode that fails the whitelist usability check is reported as empty, so
        // callers treat it the same as an unset avatar.
        return MilsimAvatarWhitelist.IsUsableAvatarBarcode(barcode) ? barcode : "";
    }

    internal static string GetLocalPresetAvatar()
        => GetPresetAvatar(MilsimModule.GetLocalLoadoutName(), MilsimModule.GetLocalTeam());

    internal static string GetPresetAvatarLabel(string presetName, MilsimTeam team)
    {
        var barcode = GetPresetAvatar(presetName, team);
        // An empty barcode means the loadout has no avatar of its own and the faction-wide
        // whitelist applies.
        return string.IsNullOrWhiteSpace(barcode) ? "Faction whitelist" : MilsimAvatarWhitelist.ShortBarcode(barcode);
    }

    internal static bool SetPresetAvatarFromCurrent(string presetName, MilsimTeam team, out string result)
    {
        // The host check comes before the avatar lookup so non-hosts get the permission message
        // rather than a lookup error; SetPresetAvatar repeats the check for the clear path.
        if (!MilsimModule.CanManage) { result = "Only the lobby host can set loadout avatars"; return false; }
        if (!MilsimAvatarWhitelist.TryGetCurrentAvatarBarcode(out var barcode))
        {
            result = "Current avatar barcode not found";
            return false;
        }
        return SetPresetAvatar(presetName, team, barcode, out result);
    }

    internal static bool ClearPresetAvatar(string presetName, MilsimTeam team, out string result)
        => SetPresetAvatar(presetName, team, "", out result);

    /// <summary>
    /// An empty barcode clears the loadout avatar, and a non-empty one must pass the usability
    /// check. The preset is matched by team and by name ignoring case.
    /// </summary>
    private static bool SetPresetAvatar(string presetName, MilsimTeam team, string barcode, out string result)
    {
        if (!MilsimModule.CanManage) { result = "Only the lobby host can set loadout avatars"; return false; }
        EnsureLoaded();
        presetName = CleanPresetName(presetName);
        var preset = _presets.FirstOrDefault(p => PresetBelongsTo(p, team)
            && string.Equals(p.Name, presetName, StringComparison.OrdinalIgnoreCase));
        if (preset is null)
        {
            result = "Loadout " + presetName + " not found";
            return false;
        }
        // A null barcode is treated as empty, so it clears the avatar instead of failing.
        barcode = (barcode ?? "").Trim();
        if (barcode.Length > 0 && !MilsimAvatarWhitelist.IsUsableAvatarBarcode(barcode))
        {
            result = "Avatar barcode is invalid";
            return false;
        }
        preset.AvatarBarcode = barcode;
        // On a failed save the caller gets _lastResult as it stands after Save, and no change
        // notification is sent.
        if (!Save()) { result = _lastResult; return false; }
        MilsimModule.NotifyLoadoutsChanged();
        result = barcode.Length > 0
            ? preset.Name + " avatar: " + MilsimAvatarWhitelist.ShortBarcode(barcode)
            : preset.Name + " now uses the faction avatar whitelist";
        DiagnosticsTelemetry.Event("milsim", "loadout_avatar_set", "info", result);

        // Apply immediately if this is the local trooper's current loadout.
        if (MilsimModule.SessionActive
            && team == MilsimModule.GetLocalTeam()
            && string.Equals(preset.Name, MilsimModule.GetLocalLoadoutName(), StringComparison.OrdinalIgnoreCase))
            MilsimAvatarWhitelist.EnforceNow("loadout_avatar_changed");
        return true;
    }

    /// <summary>
    /// Polls the selected pack file at most once a second, and only when the pack is a local file
    /// rather than one followed from the host.
    /// </summary>
    private static void RefreshChangedPackFile()
    {
        if (IsFollowingHostPack || string.IsNullOrEmpty(_filePath)) return;
        if (GalriBexClock.Now < _nextPackFileCheck) return;
        _nextPackFileCheck = GalriBexClock.Now + 1f;
        try
        {
            RecoverPackStorage(_activePack);
            var file = new FileInfo(_filePath);
            // The stamp XORs the write time with the file length, so a change to either usually
            // changes it; for example ticks 1000 and length 24 give 1008. A missing file stamps as
            // -1.
            long stamp = file.Exists ? file.LastWriteTimeUtc.Ticks ^ file.Length : -1;
            if (_observedPackPath == _filePath && _observedPackStamp == stamp) return;
            // The first poll after the path changes only records a baseline. Switching packs
            // therefore never triggers a reload here; only a later edit to the same file does.
            if (_observedPackPath != _filePath)
            {
                _observedPackPath = _filePath;
                _observedPackStamp = stamp;
                return;
            }
            // A deleted file empties the preset list and marks the pack unavailable, but the stamp
            // is still recorded, so this branch runs once per deletion rather than on every poll.
            if (!file.Exists)
            {
                _activePackUnavailable = true;
                _presets = new();
                MilsimModule.NotifyActivePackChanged(GetPackDisplayName(_activePack));
                MilsimModule.NotifyLoadoutsChanged();
                _lastResult = "Selected pack file was removed; restore it or select another pack";
                _observedPackStamp = stamp;
                LibraryRevision++;
                return;
            }
            var readBytes = LoadoutPackReader.ReadValidated(_filePath);
            var parsed = JsonSerializer.Deserialize<LoadoutFile>(readBytes);
            // Throwing here sends a file with no preset list into the catch block, which keeps the
            // current definitions.
            if (parsed?.Presets is null) throw new InvalidDataException("Pack contains no loadout list");
            // The current definitions are dropped only after the file has been read and parsed
            // successfully; any exception above leaves _presets as it was.
            _presets = null;
            EnsureLoaded(parsed);
            MilsimModule.NotifyActivePackChanged(GetPackDisplayName(_activePack));
            MilsimModule.NotifyLoadoutsChanged();
            // The stamp is taken again from fresh FileInfo reads after the reload, so the next
            // poll compares against the file as it is now.
            _observedPackStamp = new FileInfo(_filePath).LastWriteTimeUtc.Ticks
                                 ^ new FileInfo(_filePath).Length;
            LibraryRevision++;
            _lastResult = "Pack definition reloaded; deployed equipment is preserved";
        }
        catch (Exception ex)
        {
            _lastResult = "Pack refresh failed; retained current definitions: " + ex.Message;
            // After a failure the next check waits five seconds instead of one, so a broken file
            // is not re-read every second.
            _nextPackFileCheck = GalriBexClock.Now + 5f;
            MelonLogger.Warning("[Milsim] " + _lastResult);
        }
    }

    /// <summary>
    /// Pack and spawn housekeeping runs even outside a session, so deferred spawns and holster
    /// insertions can finish after a session ends. Inventory scanning and pruning run only while a
    /// session is active.
    /// </summary>
    internal static void Update()
    {
        UpdateAutomaticPackUpdates();
        RefreshChangedPackFile();
        UpdateDeferredLoadoutSpawns();
        UpdatePendingDeploymentSpawns();
        UpdateHolsterInsertions();
        LoadoutStaticWeaponVisuals.Update();

        if (!MilsimModule.SessionActive)
            return;

        var now = GalriBexClock.Now;
        if (now >= _nextPersonalItemScanAt)
        {
            // Inventory events drive the expensive rig scan. This five-second pass is
            // a low-cadence correction for game-owned changes that have no reliable
            // native callback, so idle native workload is not multiplied by app FPS.
            var eventDriven = _personalInventoryDirty;
            // The dirty flag only decides which counter is incremented. The scan itself runs every
            // five seconds either way, and the flag is reset each time.
            _personalInventoryDirty = false;
            _nextPersonalItemScanAt = now + 5f;
            TrackCurrentlyOwnedItems();
            PerformanceDiagnostics.Increment(eventDriven
                ? "loadout.inventory_event_scans" : "loadout.inventory_fallback_scans");
        }
        if (now >= _nextPersonalItemPruneAt)
        {
            // Pruning of personal items runs on its own two-second timer, independent of the
            // five-second scan.
            _nextPersonalItemPruneAt = now + 2f;
            PrunePersonalItems();
        }
    }

    /// <summary>
    /// Sets the avatar first, then spawns every preset item with no skip list. Ammo is applied
    /// whether or not any item spawned.
    /// </summary>
    internal static bool EquipLocal(out string result)
    {
        if (MilsimModule.LocalEquipmentPreparationBlocked)
        {
            result = "Loadout prepared; equipment is issued when you Deploy";
            return false;
        }
        MilsimAvatarWhitelist.EnforceNow("loadout_equip");
        var ok = EquipLocalExcept(null, out result);
        // Force clear/apply regardless of whether the player's loadout has an ammo rule
        // (presets without ammo must clear leftover reserve from a previous one).
        ApplyLoadoutAmmo();
        return ok;
    }

    /// <summary>
    /// Spawns the local preset's items near the player's head, leaving out any whose normalized
    /// barcode is in skipBarcodes; a null set skips nothing. The return value means at least one
    /// spawn was dispatched; placement into holsters happens later, through the spawn callbacks.
    /// </summary>
    private static bool EquipLocalExcept(ISet<string> skipBarcodes, out string result)
    {
        var preset = GetLocalPreset();
        if (preset is null || preset.Items.Count == 0)
        {
            result = "No items saved for your loadout - hold your gear and SAVE HELD ITEMS";
            _lastResult = result;
            return false;
        }

        Transform head;
        // Reading the rig head is guarded because it can throw while the rig is not ready; that
        // case is treated the same as a missing head.
        try { head = BoneLib.Player.Head; }
        catch { head = null; }
        if (head == null)
        {
            result = "Player rig not found";
            _lastResult = result;
            return false;
        }
        ResolveLoadoutPlacement(head, out var forward, out var right, out var anchor, out var rotation, out _);

        // Preset order preserved; caller may trim (e.g. items spawned at deploy).
        var items = preset.Items
            .Where(i => !string.IsNullOrWhiteSpace(i))
            .Select(i => i.Trim())
            .Where(i => skipBarcodes is null || !skipBarcodes.Contains(NormalizeBarcode(i)))
            .ToList();

        // When every item was skipped, this still counts as success, because the skipped items
        // already exist on the player.
        if (items.Count == 0)
        {
            result = "All " + preset.Name + " items were restored to your holsters";
            _lastResult = result;
            DiagnosticsTelemetry.Event("milsim", "loadout_equipped", "info", result);
            return true;
        }

        var spawned = 0;
        for (var i = 0; i < items.Count; i++)
        {
            // Each item gets its own slot from its index and the total count. For example, a
            // three-item preset with one skipped barcode lays out slots 0 and 1 of 2.
            var pos = ResolveLoadoutItemPosition(anchor, forward, right, i, items.Count);
            if (SpawnItem(items[i], pos, rotation))
                spawned++;
        }
        result = spawned > 0
            ? $"Requested {spawned}/{items.Count} missing item(s) from {preset.Name}; placement pending"
            : "Nothing spawned from " + preset.Name + " - check the barcodes";
        _lastResult = result;
        DiagnosticsTelemetry.Event("milsim", "loadout_equipped",
            spawned > 0 ? "info" : "warning", result);
        return spawned > 0;
    }

    /// <summary>
    /// Loadout-issued spawns register a pending ownership request first, so the spawn callback can
    /// claim the object. If the Fusion network is active but cannot send yet, the spawn is deferred
    /// instead of being attempted.
    /// </summary>
    private static bool SpawnItem(string barcode, Vector3 position, Quaternion rotation,
        bool loadoutIssued = true, string sourceReason = "equip")
    {
        if (loadoutIssued
            && FusionSyncModule.NetworkActive
            && !FusionSyncModule.NetworkSendReady)
            return DeferLoadoutSpawn(barcode, position, rotation, sourceReason);

        var expectedSpawn = loadoutIssued ? RegisterExpectedOwnedSpawn(barcode, position) : null;
        if (expectedSpawn is not null)
        {
            expectedSpawn.Rotation = rotation;
            expectedSpawn.SourceReason = sourceReason;
        }

        try
        {
            using var ownershipProbe = WeaponVisibilityDiagnostics.Issue(
                barcode, sourceReason, _issueGeneration);
            var networked = FusionSyncModule.NetworkActive;
            PerformanceDiagnostics.Trace("loadout", "spawn_begin",
                $"{barcode} | source {sourceReason} | generation {_issueGeneration} | networked {networked} | position {position.x:0.00},{position.y:0.00},{position.z:0.00}");

            // On the networked path, the success callback claims the object for its request. The
            // failure callback drops the request only if it is still from the current generation
            // and has no object yet.
            if (networked
                && FusionSyncCompat.NetworkSpawn(barcode, position, rotation, obj =>
                {
                    ClaimExpectedSpawn(expectedSpawn, obj);
                }, reason =>
                {
                    if (expectedSpawn is null || expectedSpawn.Generation != _issueGeneration
                        || expectedSpawn.Object != null)
                        return;
                    _pendingOwnedSpawns.Remove(expectedSpawn);
                    _lastResult = "Equipment could not be created: " + ShortBarcode(expectedSpawn.Barcode);
                    DiagnosticsTelemetry.Event("loadout", "spawn_native_failed", "warning", reason);
                }))
            {
                PerformanceDiagnostics.Increment("loadout.network_spawns");
                PerformanceDiagnostics.Trace("loadout", "spawn_dispatched",
                    barcode + " | networked");
                // Remote player sees our spawn directly from Fusion.
                return true;
            }

            // A failed network request for loadout gear becomes an exception, so it falls into the
            // catch block and does not spawn a local copy that other players would not see. Items
            // spawned outside a loadout fall through to a local spawn instead.
            if (networked && loadoutIssued)
                throw new InvalidOperationException("Fusion spawn request failed; refusing an unsynced duplicate");

            BoneLib.HelperMethods.SpawnCrate(
                barcode,
                position,
                rotation,
                Vector3.one,
                false,
                obj => ClaimExpectedSpawn(expectedSpawn, obj),
                null);
            PerformanceDiagnostics.Increment("loadout.local_spawns");
            PerformanceDiagnostics.Trace("loadout", "spawn_dispatched", barcode + " | local");
            return true;
        }
        catch (Exception ex)
        {
            // Removing the request here keeps a failed spawn from lingering in the pending list
            // until it expires.
            if (expectedSpawn is not null) _pendingOwnedSpawns.Remove(expectedSpawn);
            DiagnosticLog.Failure("Loadout", "item.spawn", "LOADOUT_SPAWN_FAILED",
                $"asset={barcode} network={FusionSyncModule.NetworkActive} retry=none", ex);
            PerformanceDiagnostics.Increment("loadout.spawn_failures");
            PerformanceDiagnostics.Trace("loadout", "spawn_failed", $"{barcode} | {ex}");
            return false;
        }
    }

    /// <summary>
    /// Returns null for barcodes that are not in the local loadout, so only real loadout gear is
    /// tracked for ownership. Expired requests are pruned before the capacity check.
    /// </summary>
    private static PendingOwnedSpawn RegisterExpectedOwnedSpawn(string barcode, Vector3 position)
    {
        // SpawnCrate invokes its callback only after the crate is fully spawned. Hold only the
        // correlated request; the actual callback reference remains the sole ownership target.
        var normalized = NormalizeBarcode(barcode);
        if (string.IsNullOrWhiteSpace(normalized)
            || !GetLocalLoadoutBarcodeCounts().ContainsKey(normalized))
            return null;

        PruneExpectedOwnedSpawns();
        // Bounded request memory; oldest first.
        if (_pendingOwnedSpawns.Count >= 64)
        {
            DiagnosticsTelemetry.Event("loadout", "holster_insert_fallback", "warning", ShortBarcode(_pendingOwnedSpawns[0].Barcode) + " | pending request capacity; item remains at safe spawn position");
            _pendingOwnedSpawns.RemoveAt(0);
        }

        var pending = new PendingOwnedSpawn
        {
            Generation = _issueGeneration,
            RequestedInNetworkSession = FusionSyncModule.NetworkActive,
            Barcode = normalized,
            Position = position,
            SlotIntent = ClassifyLoadoutSlotIntent(barcode),
            ExpiresAt = GalriBexClock.Now + 5f
        };
        _pendingOwnedSpawns.Add(pending);
        return pending;
    }

    // Loadout barcodes are authored player-gear crates. SpawnCrate resolves a
    // concrete GameObject; it never invents an item from a conventions barcode.
    private static void ClaimExpectedSpawn(PendingOwnedSpawn pending, GameObject item, bool exactCallback = true)
    {
        // Native crate and network spawn paths can both invoke this callback for
        // one request. A second callback for the same object is expected, not
        // evidence of a duplicate, and must not spam developer telemetry.
        if (pending is null || !item || pending.Object == item)
            return;

        // A callback from an earlier generation never grants ownership. Its object is despawned
        // only if this client may change it, nobody else has it, it is not in a native holster,
        // and no hand holds or pulls it.
        if (pending.Generation != _issueGeneration)
        {
            // A previous loadout phase cannot grant ownership. Fusion's compat bridge may
            // still join/register a late object, so a later mission deploy adopts only a
            // fresh local request rather than this stale callback.
            var host = item.GetComponentInChildren<InteractableHost>(true);
            if (exactCallback && CanMutateLoadoutItem(item) && !IsBorrowedByAnotherPlayer(item)
                && !IsInNativeHolster(item, BoneLib.Player.RigManager)
                && (!host || (host.HandCount() == 0 && !host.IsPulling)))
                item.GetComponent<Poolee>()?.Despawn();
            return;
        }

        // A callback that is not the request's exact one is accepted only while the claim policy
        // still counts the request as current.
        if (!exactCallback && !LoadoutSpawnClaimPolicy.IsCurrent(GalriBexClock.Now, pending.ExpiresAt))
            return;

        // An exact callback can still claim a request that has already left the pending list, as
        // long as no object was assigned to it. A non-exact callback needs the request to still be
        // pending.
        if (!_pendingOwnedSpawns.Remove(pending) && (!exactCallback || pending.Object != null))
            return;

        _issuedItems[item.GetInstanceID()] = item;
        RememberIssuedGun(pending.Barcode, item);
        pending.Object = item;
        // The slot intent is worked out again with the real object, which may classify the item
        // differently from the barcode alone.
        pending.SlotIntent = ClassifyLoadoutSlotIntent(pending.Barcode, item);
        pending.InsertionDeadline = GalriBexClock.Now + HolsterInsertionWindowSeconds;
        TrackPersonalItem(item, GetLocalLoadoutBarcodeCounts());
        // Magazine-like items are tracked as issued but are not queued for holster insertion.
        if (!IsMagazineLike(item, pending.Barcode))
            _pendingHolsterInsertions.Add(pending);

        if (pending.SlotIntent == LoadoutSlotIntent.LongGunShoulder)
        {
            // A failure in the sling hook is logged and swallowed, so it cannot undo the claim
            // made above.
            try { GunSlingModule.OnLoadoutGunIssued(item); }
            catch (Exception ex) { MelonLogger.Warning("[GunSlings] Auto-sling hook failed: " + ex.Message); }
        }
    }

    private static void PruneExpectedOwnedSpawns()
    {
        // A late SpawnCrate timeout never clears a player's hand or holster; the
        // item is left where it spawned.
        var now = GalriBexClock.Now;
        // The loop walks backwards so RemoveAt does not shift entries that have not been checked
        // yet. Null entries are removed along with expired ones.
        for (var i = _pendingOwnedSpawns.Count - 1; i >= 0; i--)
        {
            var p = _pendingOwnedSpawns[i];
            if (p is not null && now <= p.ExpiresAt)
                continue;

            if (p is not null)
            {
                DiagnosticsTelemetry.Event("loadout", "holster_insert_failed", "warning", $"{ShortBarcode(p.Barcode)} | {p.SlotIntent} | {p.SourceReason} | spawn_callback_timeout; late object remains at safe spawn position");
                WeaponVisibilityDiagnostics.EnableForIncident("spawn_callback_timeout:" + p.Barcode);
            }
            _pendingOwnedSpawns.RemoveAt(i);
        }
    }

    internal static bool SaveHeldItems(out string result)
    {
        var presetName = MilsimModule.GetLocalLoadoutName();
        // Saves into the player's current loadout, or the team default when none is selected.
        return SaveHeldItemsAsPreset(string.IsNullOrWhiteSpace(presetName) ? GetDefaultPresetName(MilsimModule.GetLocalTeam()) : presetName, MilsimModule.GetLocalTeam(), out result);
    }

    /// <summary>
    /// Requires admin rights, permission for the team, a non-empty name and at least one collected
    /// barcode, checked in that order; each failure is recorded in _lastResult.
    /// </summary>
    internal static bool SaveHeldItemsAsPreset(string presetName, MilsimTeam team, out string result)
    {
        if (!IsLocalAdmin())
        {
            result = "Only a loadout admin can change the presets";
            _lastResult = result;
            return false;
        }
        if (!CanLocalEditTeam(team))
        {
            result = "You can only change loadouts for your own team";
            _lastResult = result;
            return false;
        }

        presetName = CleanPresetName(string.IsNullOrWhiteSpace(presetName) ? GetDefaultPresetName(team) : presetName);
        if (string.IsNullOrWhiteSpace(presetName))
        {
            result = "Loadout name cannot be empty";
            _lastResult = result;
            return false;
        }

        if (!TryCollectHeldItemBarcodes(out var collected, out var collectionError))
        {
            result = collectionError;
            _lastResult = result;
            return false;
        }

        if (collected.Count == 0)
        {
            result = "No items found in your hands or holsters";
            _lastResult = result;
            return false;
        }

        // A networked non-host keeps a local copy and uploads the preset to the host. It skips the
        // local change notification and relies on the host's revision.
        if (!MilsimModule.CanManage && FusionSyncModule.NetworkActive)
        {
            if (!StorePreset(presetName, team, collected))
            {
                result = _lastResult;
                return false;
            }
            MilsimModule.SendPresetUpload(presetName, team, collected);
            result = $"Sent {FormatTeam(team)} preset {presetName} ({collected.Count} item(s)) to the host";
            _lastResult = result;
            return true;
        }

        if (!StorePreset(presetName, team, collected)) { result = _lastResult; return false; }
        MilsimModule.NotifyLoadoutsChanged();

        result = $"Saved {collected.Count} item(s) as {FormatTeam(team)} preset {presetName}";
        _lastResult = result;
        DiagnosticsTelemetry.Event("milsim", "loadout_saved", "info", result);
        MelonLogger.Msg("[Milsim] " + result + ": " + string.Join(", ", collected));
        return true;
    }

    /// <summary>
    /// Replaces the items of an existing team preset matched by name ignoring case, or creates one.
    /// The caller's list is stored as it is. A None team, an empty name, or no preset from
    /// NewPresetFor returns false without saving.
    /// </summary>
    internal static bool StorePreset(string presetName, MilsimTeam team, List<string> barcodes)
    {
        EnsureLoaded();
        presetName = CleanPresetName(presetName);
        if (team == MilsimTeam.None || string.IsNullOrWhiteSpace(presetName)) return false;

        var preset = _presets.FirstOrDefault(p => PresetBelongsTo(p, team)
            && string.Equals(p.Name, presetName, StringComparison.OrdinalIgnoreCase));
        if (preset is null)
        {
            preset = NewPresetFor(presetName, team);
            if (preset is null) return false;
            _presets.Add(preset);
        }
        preset.Items = barcodes;
        return Save();
    }

    /// <summary>Host sets reserve rounds for a loadout. Negative clears (see <see cref="LoadoutPreset.HasAmmoRule"/>).</summary>
    internal static bool SetPresetAmmo(string presetName, MilsimTeam team, int light, int medium, int heavy, out string result)
    {
        if (!MilsimModule.CanManage)
        {
            result = "Only the host can set loadout ammo";
            _lastResult = result;
            return false;
        }
        EnsureLoaded();
        presetName = CleanPresetName(presetName);
        var preset = _presets.FirstOrDefault(p => PresetBelongsTo(p, team)
            && string.Equals(p.Name, presetName, StringComparison.OrdinalIgnoreCase));
        if (preset is null)
        {
            result = "Loadout " + presetName + " not found";
            _lastResult = result;
            return false;
        }
        // Each value is clamped, so any negative becomes -1 and large values cap at 9999; for
        // example -5 becomes -1 and 12000 becomes 9999.
        preset.AmmoLight = ClampAmmo(light);
        preset.AmmoMedium = ClampAmmo(medium);
        preset.AmmoHeavy = ClampAmmo(heavy);
        if (!Save()) { result = _lastResult; return false; }
        MilsimModule.NotifyLoadoutsChanged();
        // The message shows -1 as 0, which matches ApplyLoadoutAmmo adding nothing for it.
        result = preset.HasAmmoRule
            ? $"{presetName}: ammo set to L{Mathf.Max(preset.AmmoLight, 0)} / M{Mathf.Max(preset.AmmoMedium, 0)} / H{Mathf.Max(preset.AmmoHeavy, 0)}"
            : presetName + ": ammo set to 0";
        _lastResult = result;
        DiagnosticsTelemetry.Event("milsim", "loadout_ammo_set", "info", result);
        return true;
    }

    private static int ClampAmmo(int value) => value < 0 ? -1 : Math.Min(value, 9999);

    internal static (int Light, int Medium, int Heavy, bool HasRule) GetPresetAmmo(string presetName, MilsimTeam team)
    {
        var p = FindPreset(presetName, team);
        // A missing preset reads as no rule, with -1 in every slot.
        return p is null ? (-1, -1, -1, false) : (p.AmmoLight, p.AmmoMedium, p.AmmoHeavy, p.HasAmmoRule);
    }

    /// <summary> Clears reserve ammo then adds the player's loadout totals. </summary>
    internal static void ApplyLoadoutAmmo()
    {
        try
        {
            var inventory = AmmoInventory.Instance;
            // Checks both a C# null and a destroyed Unity object before using the inventory.
            if (inventory is null || !inventory)
                return;

            // Reserve ammo is always cleared first, so a preset without a rule leaves the player
            // at zero and not with the previous preset's rounds.
            inventory.ClearAmmo();
            LoadoutWeightModule.Invalidate("ammo_applied");
            var preset = GetLocalPreset();
            if (preset is null || !preset.HasAmmoRule)
            {
                DiagnosticsTelemetry.Event("milsim", "loadout_ammo_applied", "info", "Ammo cleared to 0; no loadout ammo rule");
                return;
            }

            int light = preset.AmmoLight, medium = preset.AmmoMedium, heavy = preset.AmmoHeavy;
            AddAmmo(inventory, inventory.lightAmmoGroup, light);
            AddAmmo(inventory, inventory.mediumAmmoGroup, medium);
            AddAmmo(inventory, inventory.heavyAmmoGroup, heavy);
            DiagnosticsTelemetry.Event("milsim", "loadout_ammo_applied",
                "info", $"{preset.Name}: L{Mathf.Max(light,0)} / M{Mathf.Max(medium,0)} / H{Mathf.Max(heavy,0)}");
        }
        catch (Exception ex)
        {
            DiagnosticLog.Failure("Loadout", "ammo.apply", "LOADOUT_AMMO_APPLY_FAILED", "retry=none", ex);
        }
    }

    private static void AddAmmo(Il2CppSLZ.Marrow.AmmoInventory inventory, Il2CppSLZ.Marrow.AmmoGroup group, int count)
    {
        // Zero or negative counts, including the -1 for an unset slot, add nothing, as does a
        // missing or destroyed ammo group.
        if (count <= 0 || group is null || !group) return;
        inventory.AddCartridge(group, count);
    }

    /// <summary> Admin-only rename; host relays to all clients. </summary>
    internal static bool RenamePreset(string oldName, string newName, MilsimTeam team, out string result)
    {
        if (!IsLocalAdmin() || !CanLocalEditTeam(team)) { result = "You can only rename loadouts for your own team"; return false; }
        // The items are copied before the rename so they can be put back on the renamed row
        // afterwards.
        var oldItems = FindPreset(oldName, team)?.Items?.ToList();
        newName = CleanPresetName(newName);
        if (!TryRenameStoredPreset(oldName, newName, team, out result)) return false;
        if (oldItems is not null)
        {
            var savedAsNew = _presets.FirstOrDefault(p => PresetBelongsTo(p, team) && string.Equals(p.Name, newName, StringComparison.OrdinalIgnoreCase));
            if (savedAsNew is not null)
            {
                savedAsNew.Items = oldItems;
                if (!Save()) { result = _lastResult; return false; }
            }
        }
        // A networked non-host sends a rename request to the host. The host, or an offline player,
        // applies the rename directly through OnPresetRenamed.
        if (!MilsimModule.CanManage && FusionSyncModule.NetworkActive)
        {
            // A non-host rename is a request. Keep the local alias visible for the
            // current session; the host's accepted/corrected revision will replace it.
            MilsimModule.SendPresetRename(oldName, newName, team);
            result = "Rename sent to host: " + oldName + " -> " + newName;
        }
        else MilsimModule.OnPresetRenamed(team, oldName, newName);
        _lastResult = result;
        return true;
    }

    internal static bool TryRenameStoredPreset(string oldName, string newName, MilsimTeam team, out string result)
    {
        EnsureLoaded();
        oldName = CleanPresetName(oldName);
        newName = CleanPresetName(newName);
        if (team == MilsimTeam.None || string.IsNullOrWhiteSpace(oldName) || string.IsNullOrWhiteSpace(newName))
        {
            result = "Loadout name cannot be empty";
            return false;
        }
        // The row being renamed is left out of the duplicate check, so a change of case only, such
        // as alpha to Alpha, is allowed.
        if (_presets.Any(p => PresetBelongsTo(p, team)
            && !string.Equals(p.Name, oldName, StringComparison.OrdinalIgnoreCase)
            && string.Equals(p.Name, newName, StringComparison.OrdinalIgnoreCase)))
        {
            result = newName + " already exists for " + MilsimExtensions.DisplayName(team);
            return false;
        }
        var preset = _presets.FirstOrDefault(p => PresetBelongsTo(p, team) && string.Equals(p.Name, oldName, StringComparison.OrdinalIgnoreCase));
        // When only the active definitions have the row, a local copy is created under the old
        // name with its items copied, and then renamed.
        if (preset is null)
        {
            // The old row may exist only in the active (host-provided) definitions;
            // copy it into the local store before renaming it.
            var alreadyRenamed = ActivePresets.FirstOrDefault(p => PresetBelongsTo(p, team)
                && string.Equals(p.Name, oldName, StringComparison.OrdinalIgnoreCase));
            if (alreadyRenamed is null) { result = "Loadout " + oldName + " no longer exists"; return false; }
            preset = NewPresetFor(oldName, team);
            if (preset is null) { result = "No faction in that team slot"; return false; }
            preset.Items = alreadyRenamed.Items?.ToList() ?? new List<string>();
            _presets.Add(preset);
        }
        preset.Name = newName;
        if (!Save()) { result = _lastResult; return false; }
        result = "Renamed " + oldName + " to " + newName;
        return true;
    }

    internal static void SaveFactionRegistry() { EnsureLoaded(); Save(); MilsimModule.NotifyLoadoutsChanged(); }
    /// <summary>
    /// Removes every preset whose FactionId matches, ignoring case; only the in-memory list changes
    /// here.
    /// </summary>
    internal static void RemoveFactionContent(string factionId)
    {
        EnsureLoaded();
        if (!string.IsNullOrWhiteSpace(factionId))
            _presets.RemoveAll(p => string.Equals(p.FactionId, factionId, StringComparison.OrdinalIgnoreCase));
    }
    internal static string GetFactionName(MilsimTeam team) => MilsimFactions.GetDisplayName(team);
    /// <summary>
    /// A team without a faction yields an empty list rather than null.
    /// </summary>
    internal static IReadOnlyList<VehicleDefinition> GetFactionVehicles(MilsimTeam team)
        => MilsimFactions.Get(team)?.Vehicles ?? new List<VehicleDefinition>();
}
