using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.FusionSync;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using UnityEngine;

namespace DalvoRo.Modules.Milsim;

/// <summary>
/// Match hooks for the issued kit: issue at match start, swap in place, return after respawn,
/// the inventory captures those returns rely on, and the bookkeeping reset by cleanup, scene and
/// network changes.
/// </summary>
internal static partial class MilsimLoadouts
{
    /// <summary>
    /// Issues the local preset for a fresh match deployment through the staged deployment queue,
    /// then sets reserve ammo. Items the local spawn gun made before the match are retired first.
    /// </summary>
    internal static void OnGameStarted()
    {
        _issueGeneration++;
        _lastDeathCaptureTime = -1f;
        RetirePreMatchSpawnedItems();
        // Tracking from an earlier match must not return old gear into this one.
        _personalItems.Clear();
        LoadoutPreset preset = GetLocalPreset();
        QueueDeploymentEquip(preset, "game_start");
        ApplyLoadoutAmmo();
        MarkPersonalInventoryDirty("game_start");
        LoadoutWeightModule.Invalidate("game_start");
        DiagnosticsTelemetry.Event("milsim", "loadout_game_start",
            preset?.Items?.Count > 0 ? "info" : "warning",
            preset == null ? "No loadout selected" : $"{preset.Name}: {preset.Items?.Count ?? 0} item(s) queued");
    }

    /// <summary>
    /// Replaces the issued kit with the current preset where the player stands. Issued items the
    /// preset still lists are kept and not spawned again; issued items it no longer lists are
    /// despawned.
    /// </summary>
    internal static bool ChangeLocalKitInPlace(string reason, out string result)
    {
        if (MilsimModule.LocalEquipmentPreparationBlocked)
        {
            result = "Loadout prepared; equipment is issued when you Deploy";
            return false;
        }
        _issueGeneration++;
        CancelPendingDeployment("kit_change");
        _pendingOwnedSpawns.Clear();
        TrackCurrentlyOwnedItems();

        Dictionary<string, int> wanted = new Dictionary<string, int>(
            GetLocalLoadoutBarcodeCounts(), StringComparer.OrdinalIgnoreCase);
        HashSet<string> kept = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int retired = 0;
        foreach (PersonalItem item in _personalItems.Values.ToArray())
        {
            if (item?.Object == null || !IsExactIssuedItem(item.Object) || !CanMutateLoadoutItem(item.Object))
                continue;
            string barcode = NormalizeBarcode(item.Barcode);
            if (wanted.TryGetValue(barcode, out int remaining) && remaining > 0)
            {
                wanted[barcode] = remaining - 1;
                kept.Add(barcode);
                continue;
            }
            if (!PrepareDeathWeaponForRetirement(item.Object))
                continue;
            DespawnUsedConsumable(item);
            _personalItems.Remove(item.InstanceId);
            retired++;
        }

        MilsimAvatarWhitelist.EnforceNow("loadout_change");
        bool ok = EquipLocalExcept(kept, out result);
        ApplyLoadoutAmmo();
        _issuedKitIdentity = CurrentKitIdentity();
        MarkPersonalInventoryDirty("kit_change");
        LoadoutWeightModule.Invalidate("kit_change");
        DiagnosticsTelemetry.Event("milsim", "loadout_changed_in_place", ok ? "info" : "warning",
            $"{reason} | kept {kept.Count} | retired {retired} | {result}");
        return ok;
    }

    /// <summary>
    /// After a respawn or a manual return: carried kit items come back to the player and missing
    /// ones are replaced. A kit that changed since it was issued, or that was never tracked, is
    /// issued fresh instead. Reserve ammo is set again either way.
    /// </summary>
    internal static void OnRespawnedAtTeamSpawn()
    {
        if (!MilsimModule.SessionActive) return;
        _issueGeneration++;
        CancelPendingDeployment("respawn");
        _pendingOwnedSpawns.Clear();
        LoadoutPreset preset = GetLocalPreset();
        bool freshIssue = preset != null &&
            (_personalItems.Count == 0 || _issuedKitIdentity != CurrentKitIdentity());
        if (freshIssue)
            QueueDeploymentEquip(preset, "respawn");
        else
            RestoreTrackedPersonalItems(null);
        ApplyLoadoutAmmo();
        MarkPersonalInventoryDirty("respawn");
        LoadoutWeightModule.Invalidate("respawn");
        DiagnosticsTelemetry.Event("milsim", "loadout_respawn_restore", "info",
            freshIssue ? $"{preset.Name}: kit issued fresh" : _lastResult);
    }

    /// <summary>Records the carried kit before a manual return to the team spawn.</summary>
    internal static void CaptureCurrentInventoryForReturn()
    {
        if (!MilsimModule.SessionActive) return;
        TrackCurrentlyOwnedItems();
        DiagnosticsTelemetry.Event("milsim", "return_inventory_captured", "info",
            $"{_personalItems.Count} tracked item(s)");
    }

    /// <summary>
    /// Records the carried kit at death, so the respawn can return it. One death is captured
    /// once, however many paths report it within a second.
    /// </summary>
    internal static void CaptureDeathInventory()
    {
        if (!MilsimModule.SessionActive) return;
        if (_lastDeathCaptureTime >= 0f && GalriBexClock.Now - _lastDeathCaptureTime < 1f) return;
        _lastDeathCaptureTime = GalriBexClock.Now;
        TrackCurrentlyOwnedItems();
        DiagnosticsTelemetry.Event("milsim", "death_inventory_captured", "info",
            $"{_personalItems.Count} tracked item(s)");
    }

    /// <summary>Spawned items were cleared for the whole lobby: forget every tracked object.</summary>
    internal static void OnManualCleanup()
    {
        ForgetSpawnedItems("manual_cleanup");
        LoadoutWeightModule.Invalidate("manual_cleanup");
    }

    internal static void OnSceneChanged()
    {
        _sceneReadyAt = GalriBexClock.Now;
        _spawnGunTrackingUntil = -1f;
        _pendingSpawnGunSpawns = 0;
        _lastDeathCaptureTime = -1f;
        ForgetSpawnedItems("scene_changed");
    }

    /// <summary>
    /// A used single-use launcher of the issued kit is marked spent, so the next respawn replaces
    /// it instead of returning it.
    /// </summary>
    internal static void NotifyLocalAntiTankLauncherFired(Transform weaponReference)
    {
        if (!weaponReference) return;
        Poolee poolee = weaponReference.GetComponentInParent<Poolee>();
        GameObject root = poolee ? poolee.gameObject : weaponReference.gameObject;
        if (!root) return;
        int id = root.GetInstanceID();
        if (!_personalItems.ContainsKey(id))
            TrackPersonalItem(root, GetLocalLoadoutBarcodeCounts());
        if (!_personalItems.TryGetValue(id, out PersonalItem item) || item == null) return;
        item.SpentSingleUseLauncher = true;
        string barcode = NormalizeBarcode(item.Barcode);
        if (barcode.Length > 0) _knownLauncherBarcodes.Add(barcode);
        DiagnosticsTelemetry.Event("milsim", "issued_launcher_spent", "info", $"{item.Barcode} | object {id}");
    }

    /// <summary>
    /// Every spawned poolee: offline kit requests are claimed by proximity, and before a match an
    /// item the local spawn gun just made is remembered so the match start can retire it. Level
    /// objects that spawn while a scene settles are not counted.
    /// </summary>
    internal static void NotifyPooleeSpawned(Poolee poolee)
    {
        if (poolee == null || !poolee) return;
        GameObject go = poolee.gameObject;
        if (!go) return;
        // A pooled object may come back as something else.
        _preMatchSpawnedItems.Remove(go.GetInstanceID());
        ClaimPooleeForPendingSpawn(poolee);

        if (MilsimModule.SessionActive || _pendingSpawnGunSpawns <= 0) return;
        float now = GalriBexClock.Now;
        if (now > _spawnGunTrackingUntil) { _pendingSpawnGunSpawns = 0; return; }
        if (now - _sceneReadyAt < SceneLoadSpawnGraceSeconds) return;
        if (!FusionSyncCompat.IsLocallyOwnedPoolee(poolee)) return;
        _pendingSpawnGunSpawns--;
        _preMatchSpawnedItems[go.GetInstanceID()] = go;
    }

    /// <summary>The spawn gun is about to spawn: its item is expected within a few seconds.</summary>
    internal static void NotifySpawnGunUsed()
    {
        if (MilsimModule.SessionActive) return;
        float now = GalriBexClock.Now;
        if (now > _spawnGunTrackingUntil) _pendingSpawnGunSpawns = 0;
        _pendingSpawnGunSpawns++;
        _spawnGunTrackingUntil = now + SpawnGunTrackingWindowSeconds;
    }

    /// <summary>
    /// Tracks the exact issued kit items the local player holds or has holstered, keyed by their
    /// pooled root.
    /// </summary>
    private static void TrackCurrentlyOwnedItems()
    {
        RigManager rig;
        try { rig = BoneLib.Player.RigManager; }
        catch { rig = null; }
        if (!rig) return;
        Dictionary<string, int> kit = GetLocalLoadoutBarcodeCounts();
        if (kit.Count == 0) return;

        CollectPersonalHandItem(rig.physicsRig ? rig.physicsRig.leftHand : null, kit);
        CollectPersonalHandItem(rig.physicsRig ? rig.physicsRig.rightHand : null, kit);
        // Receivers are cached per rig; an empty result is looked up again next time.
        if (_cachedInventoryRig != rig || _cachedInventoryReceivers.Length == 0)
        {
            List<InventorySlotReceiver> receivers = new List<InventorySlotReceiver>();
            foreach (InventorySlotReceiver receiver in rig.GetComponentsInChildren<InventorySlotReceiver>(true))
                if (receiver) receivers.Add(receiver);
            _cachedInventoryRig = rig;
            _cachedInventoryReceivers = receivers.ToArray();
        }
        foreach (InventorySlotReceiver receiver in _cachedInventoryReceivers)
        {
            if (receiver && receiver._slottedWeapon)
                TrackPersonalItem(receiver._slottedWeapon.gameObject, kit);
        }
        foreach (GameObject slotted in _knownLocalSlottedItems.Values.ToArray())
            TrackPersonalItem(slotted, kit);
    }

    private static void RetirePreMatchSpawnedItems()
    {
        int retired = 0;
        foreach (GameObject item in _preMatchSpawnedItems.Values.ToArray())
        {
            if (!item || !item.activeInHierarchy || IsExactIssuedItem(item) ||
                !PrepareDeathWeaponForRetirement(item))
                continue;
            Poolee poolee = item.GetComponentInParent<Poolee>();
            if (!poolee) continue;
            poolee.Despawn();
            retired++;
        }
        _preMatchSpawnedItems.Clear();
        _pendingSpawnGunSpawns = 0;
        _spawnGunTrackingUntil = -1f;
        if (retired > 0)
            DiagnosticsTelemetry.Event("milsim", "pre_match_items_retired", "info",
                $"{retired} spawn gun item(s) despawned at match start");
    }

    private static void ForgetSpawnedItems(string reason)
    {
        _issueGeneration++;
        CancelPendingDeployment(reason);
        _pendingOwnedSpawns.Clear();
        ClearHolsterWork(reason);
        _personalItems.Clear();
        _issuedItems.Clear();
        _preMatchSpawnedItems.Clear();
        ResetInventoryTrackingCaches();
        PerformanceDiagnostics.Trace("loadout", "tracking_reset", reason);
    }
}
