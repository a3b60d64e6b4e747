/*
 * Manages the objects the local player carries. It clears tracking when a holstered item despawns,
 * puts a spawned item into the best-scoring empty inventory receiver on the local rig, holds
 * loadout spawns until the network can send, and polls for pending pack updates. It also records
 * carried items before a teleport and moves them to match afterwards. Both Update methods throttle
 * themselves against GalriBexClock, so they are meant to be called repeatedly.
 * CaptureCarriedTeleport must run before the player moves and ReturnCarriedTeleport after, because
 * the return step measures the head's displacement from the captured pose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
    /// Drops the item from every tracking collection, by instance ID or by reference; a null or
    /// destroyed item returns at once through Unity's bool conversion.
    /// </summary>
    internal static void OnHolsterItemDespawned(GameObject item)
    {
        if (!item)
            return;
        CorpseModule.NotifyWeaponRetired(item);
        _issuedItems.Remove(item.GetInstanceID());
        _deferredSpawnClaims.Remove(item.GetInstanceID());
        _pendingHolsterInsertions.RemoveAll(pending => pending.Object == item);
        // Collects the keys into an array before removing so the dictionary isn't changed while it
        // is enumerated; this also clears entries whose object was already destroyed.
        foreach (int key in _knownLocalSlottedItems.Where(pair => !pair.Value || pair.Value == item).Select(pair => pair.Key).ToArray())
            _knownLocalSlottedItems.Remove(key);
        LoadoutStaticWeaponVisuals.Remove(item, "despawn");
    }

    /// <summary>
    /// Returns true once the item sits in a receiver, including one it already occupied; otherwise
    /// reason names the first failed check, the last receiver exception, or the default.
    /// </summary>
    private static bool TryInsertIntoHolster(GameObject item, string barcode, LoadoutSlotIntent intent, out string reason)
    {
        // Kept if there are no candidates or every drop attempt fails without throwing.
        reason = "no_accepting_empty_receiver";
        PerformanceDiagnostics.Increment("loadout.holster_insert_attempt");
        try
        {
            InteractableHost host = item.GetComponentInChildren<InteractableHost>(true);
            if (!host)
            {
                reason = "host_not_ready";
                return false;
            }

            // This check and the two below all report "already_held", so reason can't tell them
            // apart.
            if (IsBorrowedByAnotherPlayer(item))
            {
                reason = "already_held";
                return false;
            }

            if (host.HandCount() > 0)
            {
                reason = "already_held";
                return false;
            }

            if (host.IsPulling)
            {
                reason = "already_held";
                return false;
            }
            // Only a poolee this client owns on the network is slotted.
            if (!FusionSyncCompat.IsLocallyOwnedPoolee(item.GetComponentInParent<Poolee>()))
            {
                reason = "network_owner_not_ready";
                return false;
            }

            RigManager rig = BoneLib.Player.RigManager;
            if (!rig)
            {
                reason = "local_rig_not_ready";
                return false;
            }

            WeaponSlot itemSlot = item.GetComponentInChildren<WeaponSlot>(true);
            // An item with no WeaponSlot scores as SlotType.NONE.
            SlotType itemSlotType = itemSlot ? itemSlot.slotType : SlotType.NONE;

            List<(InventorySlotReceiver Receiver, int Score, string Path)> candidates = [];

            foreach (InventorySlotReceiver receiver in rig.GetComponentsInChildren<InventorySlotReceiver>(true))
            {
                // Skips disabled receivers and any receiver whose nearest RigManager is not the
                // local rig.
                if (!receiver || !receiver.isActiveAndEnabled ||
                    receiver.GetComponentInParent<RigManager>() != rig)
                    continue;
                // Occupied receivers are not candidates, but one that already holds this item ends
                // the search as success with no new insert.
                if (receiver._slottedWeapon)
                {
                    if (itemSlot && receiver._slottedWeapon == itemSlot)
                    {
                        LoadoutStaticWeaponVisuals.OnItemInsertedIntoHolster(
                            item, receiver, barcode, intent);
                        reason = $"{receiver.name} | already_slotted";
                        return true;
                    }
                    continue;
                }

                string path = ReceiverPath(receiver.transform, rig.transform);
                int score = LoadoutSlotPreference.Score(
                    intent, (int)itemSlotType, (int)receiver.slotType, path);
                candidates.Add((receiver, score, path));
            }

            // Highest score first; ties go by ordinal path, so the pick is stable, e.g. with equal
            // scores "Back/000/" wins over "Hip/001/".
            foreach ((InventorySlotReceiver receiver, int score, string path) candidate in
                candidates.OrderByDescending(candidate => candidate.Score)
                          .ThenBy(candidate => candidate.Path, StringComparer.Ordinal))
            {
                InventorySlotReceiver candidateReceiver = candidate.receiver;
                PerformanceDiagnostics.Trace(
                    "loadout",
                    "holster_receiver_score",
                    $"{ShortBarcode(barcode)} | {intent} | {candidate.path} | {candidateReceiver.slotType} | {candidate.score}");
                try
                {
                    // The candidate list was built before any drop, so occupancy is checked again
                    // just before each attempt.
                    if (candidateReceiver._slottedWeapon)
                        continue;
                    candidateReceiver.OnHandDrop(host.TryCast<IGrippable>());
                    // Success is confirmed after the drop: by the slotted WeaponSlot when the item
                    // has one, otherwise by comparing the receiver's host.
                    bool slotted = itemSlot
                        ? candidateReceiver._slottedWeapon == itemSlot
                        : candidateReceiver.GetHost()?.TryCast<InteractableHost>() == host;
                    if (!slotted)
                        continue;
                    PerformanceDiagnostics.Increment("loadout.holster_insert_success");
                    LoadoutStaticWeaponVisuals.OnItemInsertedIntoHolster(
                        item, candidateReceiver, barcode, intent);
                    MarkPersonalInventoryDirty("directed_holster");
                    reason = $"{candidateReceiver.name} | {candidateReceiver.slotType}";
                    return true;
                }
                catch (Exception insertEx)
                {
                    reason = "receiver_rejected: " + insertEx.Message;
                }
            }
        }
        catch (Exception ex)
        {
            reason = "not_ready: " + ex.Message;
        }

        return false;
    }

    /// <summary>
    /// Walks from the receiver up to, but not including, the rig, prefixing "name/index/" at each
    /// level, e.g. "Hip" at index 0 holding "Slot" at index 2 gives "Hip/000/Slot/002/"; the walk
    /// stops after 16 levels or at a null parent.
    /// </summary>
    private static string ReceiverPath(Transform receiver, Transform rig)
    {
        string path = "";
        int depth = 0;
        while (receiver && receiver != rig && depth < 16)
        {
            // Three-digit padding makes ordinal sorting match numeric order for sibling indices
            // below 1000.
            path = receiver.name + "/" + receiver.GetSiblingIndex().ToString("D3") + "/" + path;
            receiver = receiver.parent;
            depth++;
        }

        return path;
    }

    /// <summary>
    /// Runs at most once per second and waits 30 s after a failure; it skips when following the
    /// host pack or when no pack is active, and does nothing unless the pack's pending marker file
    /// exists.
    /// </summary>
    private static void UpdateAutomaticPackUpdates()
    {
        if (GalriBexClock.Now < _nextAutomaticPackUpdate)
            return;
        // The next check time is set before the work begins, so a thrown exception is still
        // throttled; the failure paths raise it to 30 s.
        _nextAutomaticPackUpdate = GalriBexClock.Now + 1f;
        if (IsFollowingHostPack || string.IsNullOrWhiteSpace(_activePack))
            return;

        try
        {
            lock (PackStorageLock)
            {
                string pending = ResolvePackPendingPath(_activePack);
                if (string.IsNullOrWhiteSpace(pending) || !File.Exists(pending))
                    return;
                PackMetadataFile? metadata = LoadPackMetadata(_activePack);
                // A stale marker is deleted rather than applied, e.g. Revision 4,
                // InstalledRevision 4, VerifiedSourceRevision 5 and no pending notifications;
                // Revision 0 never counts as stale.
                if (metadata != null && metadata.Revision > 0 && metadata.InstalledRevision >= metadata.Revision && metadata.VerifiedSourceRevision >= metadata.Revision && !metadata.NotificationsPending)
                {
                    File.Delete(pending);
                    return;
                }
                if (!ApplyPackUpdateLocked(_activePack, out string error))
                {
                    _nextAutomaticPackUpdate = GalriBexClock.Now + 30f;
                    DiagnosticsTelemetry.Event("milsim", "pack_auto_update_failed", "warning", error);
                }
            }
        }
        catch (Exception ex)
        {
            _nextAutomaticPackUpdate = GalriBexClock.Now + 30f;
            DiagnosticsTelemetry.Event("milsim", "pack_auto_update_failed", "warning", ex.Message);
        }
    }

    /// <summary>
    /// Returns false without queuing once 64 spawns are waiting; each entry records the current
    /// issue generation and a deadline 30 s from now.
    /// </summary>
    private static bool DeferLoadoutSpawn(string barcode, Vector3 position, Quaternion rotation, string reason)
    {
        if (_deferredLoadoutSpawns.Count >= 64)
            return false;

        _deferredLoadoutSpawns.Enqueue(new DeferredLoadoutSpawn
        {
            Generation = _issueGeneration,
            Barcode = barcode,
            Position = position,
            Rotation = rotation,
            Reason = reason,
            Deadline = GalriBexClock.Now + 30f
        });
        PerformanceDiagnostics.Trace("loadout", "spawn_waiting_for_transport", barcode + " | " + reason);
        return true;
    }

    /// <summary>
    /// Looks only at the head of the queue, so entries behind a waiting head also wait, and each
    /// call either drops one stale entry or spawns one item.
    /// </summary>
    private static void UpdateDeferredLoadoutSpawns()
    {
        if (_deferredLoadoutSpawns.Count == 0)
            return;
        DeferredLoadoutSpawn next = _deferredLoadoutSpawns.Peek();
        // The head is cancelled when a new issue generation has started since queuing, when the
        // network is not active, or when its 30 s deadline has passed.
        if (next.Generation != _issueGeneration ||
            !FusionSyncModule.NetworkActive ||
            GalriBexClock.Now > next.Deadline)
        {
            _deferredLoadoutSpawns.Dequeue();
            DiagnosticsTelemetry.Event(
                "loadout",
                "deferred_spawn_cancelled",
                "warning",
                next.Barcode + " | " + next.Reason + " | generation/session changed or transport unavailable for 30 s");
            return;
        }
        if (!FusionSyncModule.NetworkSendReady || GalriBexClock.Now < _nextDeferredLoadoutSpawnAt)
            return;
        _deferredLoadoutSpawns.Dequeue();
        // Spaces spawns by DeploymentItemStaggerSeconds even when several are ready.
        _nextDeferredLoadoutSpawnAt = GalriBexClock.Now + DeploymentItemStaggerSeconds;
        SpawnItem(
            next.Barcode,
            next.Position,
            next.Rotation,
            true,
            next.Reason);
    }

    /// <summary>
    /// Returns null unless this is the local rig, in an active session with no lifecycle phase running, and not
    /// dead, respawning or incapacitated. Items are keyed by pool root, so hand and holster
    /// references to one object become a single entry.
    /// </summary>
    internal static CarriedTeleport? CaptureCarriedTeleport(RigManager rig)
    {
        if (!GalriBexRuntime.ModEnabled || !MilsimModule.SessionActive ||
            rig != BoneLib.Player.RigManager ||
            PlayerLifecycleModule.Phase != PlayerLifecyclePhase.Idle ||
            (MedicalModule.Enabled &&
             (MedicalModule.LocalProfile.State == MedicalState.Dead ||
              MedicalModule.LocalProfile.State == MedicalState.Respawning ||
              MedicalModule.LocalProfile.State == MedicalState.Incapacitated)) ||
            !BoneLib.Player.Head)
            return null;

        // The head pose is the reference; each item's position is later re-expressed relative to
        // it.
        CarriedTeleport capture = new()
        {
            Head = BoneLib.Player.Head.position,
            HeadRotation = BoneLib.Player.Head.rotation
        };
        // Normalizes a hand or holster object to its Poolee root when it has one and skips roots
        // borrowed by another player.
        void Add(GameObject? source)
        {
            if (!source)
                return;
            Poolee? poolee = source.GetComponentInParent<Poolee>();
            GameObject root = poolee
                ? poolee.gameObject
                : source!;
            if (IsBorrowedByAnotherPlayer(root))
                return;
            capture.Items[root] = (root.transform.position, root.transform.rotation);
        }
        Add(rig.physicsRig?.leftHand?.m_CurrentAttachedGO);
        Add(rig.physicsRig?.rightHand?.m_CurrentAttachedGO);
        // Unlike TryInsertIntoHolster, this walks every receiver under the rig without the
        // RigManager ownership filter.
        foreach (InventorySlotReceiver receiver in rig.GetComponentsInChildren<InventorySlotReceiver>(true))
            if (receiver && receiver._slottedWeapon)
                Add(receiver._slottedWeapon.gameObject);
        // Also includes items tracked as locally slotted that the receiver walk may not reach.
        foreach (GameObject item in _knownLocalSlottedItems.Values.ToArray())
            Add(item);
        return capture;
    }

    /// <summary>
    /// Does nothing if the head moved less than 0.1 m (squared distance 0.01); otherwise it moves
    /// each item so its offset from the head is rotated by the head's rotation change.
    /// </summary>
    internal static void ReturnCarriedTeleport(CarriedTeleport? capture)
    {
        if (capture == null || !BoneLib.Player.Head)
            return;
        Vector3 positionDelta =
            BoneLib.Player.Head.position - capture.Head;
        if (positionDelta.sqrMagnitude < 0.01f)
            return;
        Quaternion rotationDelta =
            BoneLib.Player.Head.rotation *
            Quaternion.Inverse(capture.HeadRotation);
        int restored = 0;
        int alreadySafe = 0;
        int failed = 0;
        foreach (var item in capture.Items)
        {
            if (!item.Key)
            {
                failed++;
                continue;
            }
            // E.g. head captured at (0,1,0) with the item at (0.3,1,0); the head now at (10,1,0)
            // with no rotation gives the target (10.3,1,0).
            Vector3 target = BoneLib.Player.Head.position +
                             rotationDelta * (item.Value.Position - capture.Head);
            // Items already within 0.5 m of their target (squared 0.25) are left in place and
            // counted as already moved.
            if ((item.Key.transform.position - target).sqrMagnitude < 0.25f)
            {
                alreadySafe++;
                continue;
            }
            if (!TeleportItem(
                    item.Key,
                    target,
                    rotationDelta * item.Value.Rotation))
            {
                failed++;
                DiagnosticsTelemetry.Event(
                    "milsim",
                    "teleport_carried_item_failed",
                    "warning",
                    item.Key.name);
                continue;
            }
            restored++;
        }
        DiagnosticsTelemetry.Event(
            "milsim",
            "teleport_carried_items_returned",
            "info",
            $"{restored}/{capture.Items.Count} carried objects returned | already moved {alreadySafe} | failed {failed}; existing ammo preserved");
    }
}
