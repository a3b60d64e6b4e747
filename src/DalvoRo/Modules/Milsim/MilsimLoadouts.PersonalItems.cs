/*
 * Tracks which items from the local player's issued loadout are in their hands, and at respawn
 * brings those items back in front of the player's head or spawns replacements. Hand grabs go
 * through TrackPersonalItem, which keeps one record per instance ID in _personalItems. A record is
 * kept only for the exact issued object whose barcode belongs to the loadout. PrunePersonalItems
 * drops stale records, and RestoreTrackedPersonalItems decides per record whether to leave, keep,
 * despawn or teleport the item, counting down how many copies of each barcode are still owed. The
 * two replenish methods then spawn whatever count remains, while ownership and borrowing checks
 * gate every move or despawn.
 */
using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BoneLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using DalvoRo.Modules.FusionSync;

namespace DalvoRo.Modules.Milsim
{
    internal static partial class MilsimLoadouts
    {
        /// <summary>
        /// Hands whatever this hand currently holds to TrackPersonalItem; a null or empty hand adds
        /// nothing.
        /// </summary>
        private static void CollectPersonalHandItem(Hand hand, IDictionary<string, int> loadoutBarcodes)
        {
            if (hand == null || !hand.HasAttachedObject())
            {
                return;
            }

            GameObject item = hand.m_CurrentAttachedGO;
            if (item != null)
            {
                TrackPersonalItem(item, loadoutBarcodes);
            }
        }

        /// <summary>
        /// Records or refreshes one tracked entry, keyed by the pooled root's instance ID, so
        /// grabbing the same object again only updates its object, barcode and timestamp instead of
        /// adding a duplicate record.
        /// </summary>
        private static void TrackPersonalItem(GameObject source, IDictionary<string, int> loadoutBarcodes)
        {
            if (source == null)
            {
                return;
            }

            // Searching up the hierarchy lets a grab on a child part, such as a grip, resolve to
            // the pooled root that owns the spawnable crate.
            Poolee poolee = source.GetComponentInParent<Poolee>();
            if (poolee == null || !poolee.SpawnableCrate)
            {
                return;
            }

            // With no barcode on the crate this stays null and the whitespace check below rejects
            // it.
            string barcode = poolee.SpawnableCrate.Barcode?.ID;
            if (string.IsNullOrWhiteSpace(barcode) ||
                loadoutBarcodes == null ||
                !loadoutBarcodes.ContainsKey(NormalizeBarcode(barcode)))
            {
                return;
            }

            GameObject root = poolee.gameObject;
            // Only the object registered in _issuedItems under its own instance ID passes; another
            // spawned copy with the same barcode is ignored.
            if (root == null || !IsExactIssuedItem(root)) return;
            // This runs before the magazine test, so magazine-like items are still handed to
            // RememberIssuedGun even though they get no personal-item record.
            RememberIssuedGun(barcode, root);
            if (IsMagazineLike(root, barcode)) return;
            // The record keeps the raw barcode; the normalized form is what the launcher set and
            // the count dictionaries are keyed by.
            string normalizedBarcode = NormalizeBarcode(barcode);
            // Classification runs at most once per barcode: once the barcode is in
            // _knownLauncherBarcodes, later items skip Classify and the composition log, and
            // restore will despawn and replace them instead of teleporting.
            if (!_knownLauncherBarcodes.Contains(normalizedBarcode) &&
                Combat.WeaponClassifier.Classify(root.transform) ==
                    Combat.GalriBexWeaponType.AntiTankLauncher)
            {
                _knownLauncherBarcodes.Add(normalizedBarcode);
                LogLauncherComposition(root, normalizedBarcode);
            }
            int instanceId = root.GetInstanceID();
            if (_personalItems.TryGetValue(instanceId, out PersonalItem existing))
            {
                existing.Object = root;
                existing.Barcode = barcode;
                existing.LastSeenTime = GalriBexClock.Now;
                return;
            }

            _personalItems[instanceId] = new PersonalItem
            {
                InstanceId = instanceId,
                Object = root,
                Barcode = barcode,
                LastSeenTime = GalriBexClock.Now
            };
            // Telemetry is sent only for new records, not for refreshes of an existing one.
            Diagnostics.DiagnosticsTelemetry.Event(
                "milsim",
                "personal_item_tracked",
                "info",
                $"{barcode} | object {instanceId}");
        }

        /// <summary>
        /// Logs up to 40 distinct component type names found on root and its children, including
        /// inactive ones. Any exception during the walk is reported as a warning event instead of
        /// propagating.
        /// </summary>
        private static void LogLauncherComposition(GameObject root, string barcode)
        {
            if (root == null) return;
            try
            {
                HashSet<string> types = new HashSet<string>(StringComparer.Ordinal);
                StringBuilder scripts = new StringBuilder();
                int emitted = 0;
                foreach (Component component in root.GetComponentsInChildren<Component>(true))
                {
                    if (component == null) continue;
                    string type = component.GetType().FullName ?? component.GetType().Name;
                    // Add returns false on a repeat, so each type name is looked at once; an
                    // excluded type also stays in the set and is not reconsidered.
                    if (string.IsNullOrEmpty(type) || !types.Add(type)) continue;
                    // Types under the UnityEngine namespace are left out unless the name contains
                    // "Audio".
                    if (type.StartsWith("UnityEngine.", StringComparison.Ordinal) &&
                        type.IndexOf("Audio", StringComparison.Ordinal) < 0) continue;
                    if (scripts.Length > 0) scripts.Append(", ");
                    scripts.Append(type);
                    // Only appended names count, so the loop ends right after the 40th listed name
                    // even if more components remain.
                    if (++emitted >= 40) break;
                }
                Diagnostics.DiagnosticsTelemetry.Event(
                    "milsim",
                    "launcher_composition",
                    "info",
                    $"{barcode} | {scripts}");
            }
            catch (Exception ex)
            {
                Diagnostics.DiagnosticsTelemetry.Event(
                    "milsim",
                    "launcher_composition",
                    "warning",
                    barcode + " | probe failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Drops records whose entry or object is gone, or whose normalized barcode is no longer in
        /// the local preset's counts.
        /// </summary>
        private static void PrunePersonalItems()
        {
            if (_personalItems.Count == 0)
            {
                return;
            }

            // The buffer is shared with RestoreTrackedPersonalItems, so it is cleared before use;
            // keys are collected first because the dictionary cannot be changed while it is being
            // enumerated.
            _personalItemRemoveBuffer.Clear();
            Dictionary<string, int> requiredKit = GetLocalLoadoutBarcodeCounts();

            foreach (KeyValuePair<int, PersonalItem> entry in _personalItems)
            {
                PersonalItem item = entry.Value;
                if (item == null || item.Object == null ||
                    !requiredKit.ContainsKey(NormalizeBarcode(item.Barcode)))
                {
                    _personalItemRemoveBuffer.Add(entry.Key);
                }
            }

            foreach (int instanceId in _personalItemRemoveBuffer)
            {
                _personalItems.Remove(instanceId);
            }

            _personalItemRemoveBuffer.Clear();
        }

        /// <summary>
        /// Respawn return pass. remainingByBarcode holds how many copies of each normalized barcode
        /// are still needed; null means the full local preset counts. An item kept, still held or
        /// teleported reduces its barcode's count by one, while items left behind, given up to
        /// others or despawned do not, so the replenish methods spawn copies for them afterward.
        /// </summary>
        private static void RestoreTrackedPersonalItems(Dictionary<string, int> remainingByBarcode)
        {
            Transform playerHead;
            // Any exception while reading the head counts as no rig; the method then only logs a
            // warning and returns without moving items or spawning replacements.
            try
            {
                playerHead = Player.Head;
            }
            catch
            {
                playerHead = null;
            }

            if (playerHead == null)
            {
                _lastResult = "Player rig not found - personal items stayed where they were";
                Diagnostics.DiagnosticsTelemetry.Event("milsim", "personal_items_returned", "warning", _lastResult);
                return;
            }

            // origin, forward, right and rotation define the layout for returned items; the last
            // out value is discarded.
            ResolveLoadoutPlacement(playerHead, out Vector3 forward, out Vector3 right, out Vector3 origin, out Quaternion rotation, out int _);
            int restored = 0;
            int skipped = 0;
            _personalItemRemoveBuffer.Clear();
            // Copying protects both the caller's dictionary and the shared cached preset counts
            // from the decrements below, and forces case-insensitive keys. Example: a preset with
            // two of one rifle gives a count of 2; if only one tracked copy is returned, 1 is left
            // for the replenish steps.
            remainingByBarcode = new Dictionary<string, int>(
                remainingByBarcode ?? GetLocalLoadoutBarcodeCounts(),
                StringComparer.OrdinalIgnoreCase);
            // Sorting by barcode, ignoring case, and then by instance ID gives the same order, and
            // so the same layout slots, for the same set of items. Null entries are dropped here.
            List<PersonalItem> orderedItems = _personalItems.Values
                .Where(item => item != null)
                .OrderBy(item => item.Barcode, StringComparer.OrdinalIgnoreCase)
                .ThenBy(item => item.InstanceId)
                .ToList();
            for (int trackedItemIndex = 0; trackedItemIndex < orderedItems.Count; trackedItemIndex++)
            {
                PersonalItem item = orderedItems[trackedItemIndex];
                // A destroyed object stops being tracked and its count is not reduced, so its
                // barcode stays owed.
                if (item.Object == null)
                {
                    skipped++;
                    _personalItemRemoveBuffer.Add(item.InstanceId);
                    continue;
                }
                // The object is no longer the registered issued instance. An inactive one is only
                // counted as pooled, while an active one is left where it is with a telemetry
                // note.
                if (!IsExactIssuedItem(item.Object))
                {
                    skipped++;
                    _personalItemRemoveBuffer.Add(item.InstanceId);
                    if (!item.Object.activeInHierarchy)
                        Diagnostics.PerformanceDiagnostics.Increment("loadout.personal_item_pooled");
                    else
                    {
                        Diagnostics.DiagnosticsTelemetry.Event(
                            "milsim",
                            "unissued_item_preserved",
                            "info",
                            $"{item.Barcode} | object {item.InstanceId} | no local issuance; left in place");
                    }
                    continue;
                }

                // No remaining need means the barcode is not in the active kit or earlier items in
                // the ordered list already filled its count; such items are left behind untouched.
                string normalizedBarcode = NormalizeBarcode(item.Barcode);
                if (string.IsNullOrWhiteSpace(normalizedBarcode) ||
                    !remainingByBarcode.TryGetValue(normalizedBarcode, out int remaining) ||
                    remaining <= 0)
                {
                    skipped++;
                    _personalItemRemoveBuffer.Add(item.InstanceId);
                    Diagnostics.DiagnosticsTelemetry.Event(
                        "milsim",
                        "personal_item_skipped",
                        "info",
                        "Not part of active loadout, left behind instead of returning it: " + item.Barcode);
                    continue;
                }
                // Magazines and ammo are never returned; they are dropped from tracking without
                // reducing the count.
                if (IsMagazineLike(item.Object, item.Barcode))
                {
                    skipped++;
                    _personalItemRemoveBuffer.Add(item.InstanceId);
                    Diagnostics.DiagnosticsTelemetry.Event(
                        "milsim",
                        "personal_item_skipped",
                        "info",
                        "Magazine/ammo item left in place instead of returning it: " + item.Barcode);
                    continue;
                }
                if (IsBorrowedByAnotherPlayer(item.Object))
                {
                    // Leave a borrowed item with its current holder and stop
                    // treating it as issued to us.
                    skipped++;
                    _personalItemRemoveBuffer.Add(item.InstanceId);
                    // Removing the issued mapping makes later IsExactIssuedItem checks fail for
                    // this object.
                    _issuedItems.Remove(item.Object.GetInstanceID());
                    Diagnostics.DiagnosticsTelemetry.Event(
                        "milsim",
                        "borrowed_item_preserved",
                        "info",
                        item.Barcode);
                    continue;
                }

                // When ownership cannot be read, the item is not added to the remove buffer, so it
                // stays tracked for a later pass, and it is not counted as skipped.
                if (!FusionSyncCompat.TryGetPooleeOwnership(
                        item.Object.GetComponentInParent<Poolee>(),
                        out bool localOwnership))
                {
                    // Ownership not known yet: keep the item and count it,
                    // so no replacement is spawned for it.
                    remainingByBarcode[normalizedBarcode] = remaining - 1;
                    Diagnostics.DiagnosticsTelemetry.Event(
                        "milsim",
                        "personal_item_authority_unavailable",
                        "warning",
                        $"{item.Barcode} | object {item.InstanceId} | ownership not ready; retained without return or replacement");
                    continue;
                }
                // Owned by a remote peer: the item is left in place and forgotten as issued, and
                // the count is not reduced, so the replenish steps still owe it.
                if (!localOwnership)
                {
                    skipped++;
                    _personalItemRemoveBuffer.Add(item.InstanceId);
                    _issuedItems.Remove(item.Object.GetInstanceID());
                    Diagnostics.DiagnosticsTelemetry.Event(
                        "milsim",
                        "remote_owned_item_preserved",
                        "info",
                        $"{item.Barcode} | object {item.InstanceId} | live remote-owned copy left in place; replacing own kit item");
                    continue;
                }

                // Includes inactive children when looking for the interaction host.
                InteractableHost host = item.Object.GetComponentInChildren<InteractableHost>(true);
                if (host && host.HandCount() > 0)
                {
                    // Still held: count it as in place and leave it with the holder.
                    remainingByBarcode[normalizedBarcode] = remaining - 1;
                    // Held items also raise restored, which is the layout index for the next
                    // teleported item, so they take up a slot in the row.
                    item.LastSeenTime = GalriBexClock.Now;
                    restored++;
                    continue;
                }
                // Every barcode known as a launcher is despawned here, used or not, as is any
                // spent launcher, stale consumable or limited respawn item. The count is not
                // reduced, so ReplenishMissingLimitedItems spawns a fresh copy.
                // DespawnUsedConsumable does nothing when local ownership is not confirmed, yet
                // the record is still dropped.
                if (item.SpentSingleUseLauncher || IsStaleConsumable(item) ||
                    _knownLauncherBarcodes.Contains(normalizedBarcode) ||
                    IsLimitedRespawnReplenishedItem(
                        normalizedBarcode,
                        item.Object ? item.Object.name : null))
                {
                    // Launchers and used limited items are despawned here and
                    // replaced with a fresh copy below.
                    DespawnUsedConsumable(item);
                    skipped++;
                    _personalItemRemoveBuffer.Add(item.InstanceId);
                    Diagnostics.DiagnosticsTelemetry.Event(
                        "milsim",
                        "personal_item_skipped",
                        "info",
                        "Used limited item despawned before replacement: " + item.Barcode);
                    continue;
                }

                // The slot index is the number returned so far, and the total is every tracked
                // item, so the layout is sized for all records even when fewer are placed.
                Vector3 itemPosition = ResolveLoadoutItemPosition(
                    origin,
                    forward,
                    right,
                    restored,
                    orderedItems.Count);
                // TeleportItem refuses when the item is not locally owned, is borrowed, has no
                // local rig, is still held, or throws.
                bool returned = TeleportItem(item.Object, itemPosition, rotation);
                if (!returned)
                {
                    skipped++;
                    // After a refused move, the item is freed from local hands and holsters and
                    // despawned if possible. If it ends up destroyed or inactive, it is dropped
                    // without reducing the count so it gets replaced. Otherwise, including after a
                    // despawn exception, it stays tracked and its count is reduced, so no
                    // duplicate is spawned.
                    if (PrepareDeathWeaponForRetirement(item.Object))
                    {
                        try
                        {
                            Poolee p = item.Object.GetComponentInParent<Poolee>();
                            if (p) p.Despawn();
                            if (!item.Object || !item.Object.activeInHierarchy)
                            {
                                _personalItemRemoveBuffer.Add(item.InstanceId);
                                continue;
                            }
                        }
                        catch (Exception dex)
                        {
                            Diagnostics.PerformanceDiagnostics.Trace(
                                "loadout",
                                "return_retirement_failed",
                                dex.Message);
                        }
                    }
                    remainingByBarcode[normalizedBarcode] = remaining - 1;
                    MelonLoader.MelonLogger.Warning(
                        $"[LoadoutHolster] Return refused for {ShortBarcode(normalizedBarcode)}; existing item retained");
                    continue;
                }

                item.LastSeenTime = GalriBexClock.Now;
                remainingByBarcode[normalizedBarcode] = remaining - 1;
                restored++;
            }

            // Removal is deferred until after the loop, for the same reason as in
            // PrunePersonalItems.
            foreach (int instanceId in _personalItemRemoveBuffer)
            {
                _personalItems.Remove(instanceId);
            }
            _personalItemRemoveBuffer.Clear();

            // Limited items run first and zero their barcodes' counts, so the weapon pass cannot
            // spawn a second copy of a barcode that both accept.
            int replenished = ReplenishMissingLimitedItems(
                remainingByBarcode,
                origin,
                right,
                rotation);
            int replaced = ReplenishMissingReturnWeapons(
                remainingByBarcode,
                origin,
                right,
                rotation);
            // The event level is a warning only when nothing was returned, replenished or
            // replaced, for example when no items were tracked.
            _lastResult = skipped > 0 || replenished > 0 || replaced > 0
                ? $"Returned {restored} item(s), replenished {replenished} limited item(s), replaced {replaced} missing gun(s)"
                : $"Returned {restored} personal item(s) to spawn";
            Diagnostics.DiagnosticsTelemetry.Event(
                "milsim",
                "personal_items_returned",
                restored > 0 || replenished > 0 || replaced > 0 ? "info" : "warning",
                _lastResult);
        }

        /// <summary>
        /// Turns each qualifying barcode's remaining count into that many queue entries, zeroes the
        /// count, then spawns the queue in a row 0.55 ahead of origin. Failed spawns are not
        /// re-queued, and their count is already zero; the return value counts only successful
        /// spawns.
        /// </summary>
        private static int ReplenishMissingLimitedItems(
            IDictionary<string, int> remainingByBarcode,
            Vector3 origin,
            Vector3 right,
            Quaternion rotation)
        {
            if (remainingByBarcode == null || remainingByBarcode.Count == 0)
                return 0;

            List<string> queue = new List<string>();
            // ToList takes a snapshot, so setting counts to zero inside the loop does not change
            // the dictionary while it is being enumerated.
            foreach (KeyValuePair<string, int> kvp in remainingByBarcode.ToList())
            {
                string barcode = kvp.Key;
                // Negative counts clamp to zero and are skipped.
                int remaining = Mathf.Max(0, kvp.Value);
                if (remaining <= 0) continue;
                // Launchers and other limited respawn items get a fresh copy
                // for every missing one.
                if (!_knownLauncherBarcodes.Contains(barcode) &&
                    !IsLimitedRespawnReplenishedItem(barcode, null))
                    continue;
                for (int i = 0; i < remaining; i++)
                    queue.Add(barcode);
                remainingByBarcode[barcode] = 0;
            }

            int spawned = 0;
            // forward is rebuilt from right and world up; for example, right = (1,0,0) gives
            // Cross((1,0,0),(0,1,0)) = (0,0,1).
            Vector3 forward = Vector3.Cross(right, Vector3.up).normalized;
            for (int i = 0; i < queue.Count; i++)
            {
                // Entries are spread by queue index over the queue's length. The weapon pass uses
                // a 1.10 offset, so the two rows are placed at different distances from origin.
                Vector3 pos = ResolveLoadoutItemPosition(
                    origin + forward * 0.55f,
                    forward,
                    right,
                    i,
                    queue.Count);
                if (SpawnItem(queue[i], pos, rotation, true, "respawn_replacement"))
                    spawned++;
            }
            if (spawned > 0)
            {
                Diagnostics.DiagnosticsTelemetry.Event(
                    "milsim",
                    "limited_items_replenished",
                    "info",
                    $"Spawned {spawned} replacement limited item(s) at respawn");
            }
            return spawned;
        }

        // Spawns a fresh copy of any issued weapon barcode with a missing
        // count left after restore.
        private static int ReplenishMissingReturnWeapons(
            IDictionary<string, int> remainingByBarcode,
            Vector3 origin,
            Vector3 right,
            Quaternion rotation)
        {
            // Same flow as the limited-item pass, but only for barcodes that
            // IsRespawnWeaponReplacementItem accepts; counts already zeroed by that pass are
            // skipped by the check on the next lines.
            if (remainingByBarcode == null || remainingByBarcode.Count == 0)
                return 0;

            List<string> queue = new List<string>();
            foreach (KeyValuePair<string, int> kvp in remainingByBarcode.ToList())
            {
                string barcode = kvp.Key;
                int remaining = Mathf.Max(0, kvp.Value);
                if (remaining <= 0) continue;
                if (!IsRespawnWeaponReplacementItem(barcode)) continue;
                for (int i = 0; i < remaining; i++)
                    queue.Add(barcode);
                remainingByBarcode[barcode] = 0;
            }

            int spawned = 0;
            Vector3 forward = Vector3.Cross(right, Vector3.up).normalized;
            for (int i = 0; i < queue.Count; i++)
            {
                Vector3 pos = ResolveLoadoutItemPosition(
                    origin + forward * 1.10f,
                    forward,
                    right,
                    i,
                    queue.Count);
                if (SpawnItem(queue[i], pos, rotation, true, "respawn_replacement"))
                    spawned++;
            }
            if (spawned > 0)
            {
                Diagnostics.DiagnosticsTelemetry.Event(
                    "milsim",
                    "missing_weapons_replaced",
                    "warning",
                    $"Spawned {spawned} replacement gun(s) for issued items that could not be returned");
            }
            return spawned;
        }

        /// <summary>
        /// Despawns through the pool when a Poolee is found, and otherwise deactivates the object;
        /// it does nothing unless local ownership is confirmed. Exceptions are logged and not
        /// retried.
        /// </summary>
        private static void DespawnUsedConsumable(PersonalItem item)
        {
            if (item?.Object == null || !CanMutateLoadoutItem(item.Object)) return;
            try
            {
                Poolee poolee = item.Object.GetComponentInParent<Poolee>();
                // Returning here keeps a pooled object from also being deactivated by hand.
                if (poolee != null) { poolee.Despawn(); return; }
                item.Object.SetActive(false);
            }
            catch (Exception ex)
            {
                Diagnostics.DiagnosticLog.Failure(
                    "Loadout", "consumable.despawn", "LOADOUT_CONSUMABLE_DESPAWN_FAILED", "retry=none",
                    ex);
            }
        }

        /// <summary>
        /// Adds each issued item that is active, still the exact issued instance, locally owned,
        /// not borrowed and has a Gun on itself or a child. The caller's seen set keeps one
        /// instance ID from being added twice.
        /// </summary>
        internal static void CollectIssuedDeathWeapons(List<GameObject> sources, HashSet<int> seen)
        {
            foreach (GameObject item in _issuedItems.Values.ToArray())
            {
                if (!item || !item.activeInHierarchy || !IsExactIssuedItem(item) ||
                    !CanMutateLoadoutItem(item) || IsBorrowedByAnotherPlayer(item) ||
                    !item.GetComponentInChildren<Gun>(true))
                    continue;
                int id = item.GetInstanceID();
                if (seen.Add(id)) sources.Add(item);
            }
        }

        // Releases the local hands and any local rig holster from an issued
        // weapon; true when no hand still holds it.
        internal static bool PrepareDeathWeaponForRetirement(GameObject item)
        {
            // Items that are not locally owned, or are borrowed, are left untouched and reported
            // as not ready.
            if (!item || !CanMutateLoadoutItem(item) || IsBorrowedByAnotherPlayer(item))
                return false;
            ReleaseLocalHandForReturn(BoneLib.Player.PhysicsRig?.leftHand, item);
            ReleaseLocalHandForReturn(BoneLib.Player.PhysicsRig?.rightHand, item);
            RigManager rig = BoneLib.Player.RigManager;
            WeaponSlot slot = item.GetComponentInChildren<WeaponSlot>(true);
            // Drops each local holster whose slotted weapon is this item's weapon slot.
            if (rig && slot)
            {
                foreach (InventorySlotReceiver receiver in rig.GetComponentsInChildren<InventorySlotReceiver>(true))
                {
                    if (receiver && receiver._slottedWeapon == slot) receiver.DropWeapon();
                }
            }
            InteractableHost host = item.GetComponentInChildren<InteractableHost>(true);
            // An item with no interaction host counts as released.
            return !host || host.HandCount() == 0;
        }

        /// <summary>
        /// Both the instance ID lookup and the stored reference must match this object.
        /// </summary>
        private static bool IsExactIssuedItem(GameObject item)
            => item && _issuedItems.TryGetValue(item.GetInstanceID(), out GameObject issued) && issued == item;

        /// <summary>
        /// Mutation is allowed only when ownership can be read and is local; unknown ownership
        /// answers false.
        /// </summary>
        private static bool CanMutateLoadoutItem(GameObject item)
            => item &&
               FusionSyncCompat.TryGetPooleeOwnership(
                   item.GetComponentInParent<Poolee>(), out bool localOwnership) &&
               localOwnership;

        /// <summary>
        /// Union of normalized barcodes over every active preset, compared case-insensitively so
        /// duplicates collapse; a null preset list gives an empty set.
        /// </summary>
        internal static HashSet<string> GetActivePackItemBarcodes()
        {
            HashSet<string> result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<LoadoutPreset> presets = ActivePresets;
            if (presets == null) return result;
            foreach (LoadoutPreset preset in presets)
            {
                foreach (string raw in preset?.Items ?? new List<string>())
                {
                    string barcode = NormalizeBarcode(raw);
                    if (!string.IsNullOrWhiteSpace(barcode)) result.Add(barcode);
                }
            }
            return result;
        }

        internal static string NormalizeItemBarcode(string barcode) => NormalizeBarcode(barcode);

        /// <summary>
        /// Carried means held in any hand, placed under any RigManager, in the local rig's holster,
        /// or borrowed. Any exception from these checks answers true, so doubt counts as carried.
        /// </summary>
        internal static bool IsCarriedByAnyone(GameObject item)
        {
            if (!item) return false;
            try
            {
                InteractableHost host = item.GetComponentInChildren<InteractableHost>(true);
                if (host && host.HandCount() > 0) return true;
                if (item.GetComponentInParent<RigManager>()) return true;
                if (IsInNativeHolster(item, Player.RigManager)) return true;
            }
            catch { return true; }
            return IsBorrowedByAnotherPlayer(item);
        }

        /// <summary>
        /// True when the item is slung, holstered or held by another player
        /// right now.
        /// </summary>
        private static bool IsBorrowedByAnotherPlayer(GameObject item)
        {
            // The checks run in order: slung remotely, parented under another rig, in a remote
            // peer's holster, then more hands on it than the local ones. Any exception in the
            // later checks answers false.
            if (item == null) return false;

            // Slung by a remote player.
            if (Slings.GunSlingModule.SlungByOtherPlayer(item))
                return true;

            // Matches when the hand holds the item itself or any of its descendants.
            bool HeldLocally(Hand hand)
            {
                GameObject held = hand ? hand.m_CurrentAttachedGO : null;
                return held && (held == item || held.transform.IsChildOf(item.transform));
            }

            try
            {
                RigManager localRig = Player.RigManager;
                RigManager itemRig = item.GetComponentInParent<RigManager>();
                if (itemRig && localRig && itemRig != localRig)
                    return true;

                foreach (FusionSyncPeer peer in FusionSyncModule.Peers)
                {
                    if (peer.IsLocal || !FusionSyncCompat.TryGetRemoteRig(peer.SmallId, out RigManager rig) ||
                        !IsInNativeHolster(item, rig))
                        continue;
                    return true;
                }

                InteractableHost host = item.GetComponentInChildren<InteractableHost>(true);
                if (!host || host.HandCount() == 0) return false;

                // Without a local physics rig, every hand on the item counts as another player's.
                PhysicsRig local = localRig ? localRig.physicsRig : null;
                int heldLocally = local
                    ? (HeldLocally(local.leftHand) ? 1 : 0) + (HeldLocally(local.rightHand) ? 1 : 0)
                    : 0;
                // Example: the host reports 2 hands and only the local left hand holds it, so 2 >
                // 1 and another player holds it too; with only local hands the counts match and
                // the answer is false.
                return host.HandCount() > heldLocally;
            }
            catch { return false; }
        }

        /// <summary>
        /// A receiver matches when its slotted weapon is the item's weapon slot, or when its host,
        /// cast to InteractableHost, is the item's host.
        /// </summary>
        private static bool IsInNativeHolster(GameObject item, RigManager rig)
        {
            if (!item || !rig) return false;
            WeaponSlot itemSlot = item.GetComponentInChildren<WeaponSlot>(true);
            InteractableHost host = item.GetComponentInChildren<InteractableHost>(true);
            foreach (InventorySlotReceiver receiver in rig.GetComponentsInChildren<InventorySlotReceiver>(true))
                if (receiver && ((itemSlot && receiver._slottedWeapon == itemSlot) ||
                    (host && receiver.GetHost()?.TryCast<InteractableHost>() == host)))
                    return true;
            return false;
        }

        /// <summary>
        /// Frees the item from the local player and moves it to the given pose, then queues it for
        /// holster insertion. It returns false without moving the item when any gate fails or an
        /// exception is thrown.
        /// </summary>
        private static bool TeleportItem(GameObject item, Vector3 position, Quaternion rotation)
        {
            if (item == null)
            {
                return false;
            }

            try
            {
                // Items not locally owned, or borrowed, are never moved.
                if (!CanMutateLoadoutItem(item) || IsBorrowedByAnotherPlayer(item))
                {
                    return false;
                }

                RigManager rig = Player.RigManager;
                if (!rig)
                {
                    return false;
                }

                // Release only the local hands; borrowed and remote-owned
                // items were rejected above.
                ReleaseLocalHandForReturn(Player.PhysicsRig?.leftHand, item);
                ReleaseLocalHandForReturn(Player.PhysicsRig?.rightHand, item);

                // Drop any local rig holster still holding the item, matched by
                // its weapon slot or by the item known to be slotted there.
                WeaponSlot itemSlot = item.GetComponentInChildren<WeaponSlot>(true);
                foreach (InventorySlotReceiver receiver in
                    rig.GetComponentsInChildren<InventorySlotReceiver>(true))
                {
                    // _knownLocalSlottedItems is keyed by receiver instance ID, which catches a
                    // holster whose slot reference no longer matches the item's weapon slot.
                    if (!receiver ||
                        !((itemSlot && receiver._slottedWeapon == itemSlot) ||
                          (_knownLocalSlottedItems.TryGetValue(receiver.GetInstanceID(), out GameObject knownSlot) &&
                           knownSlot == item)))
                        continue;
                    receiver.DropWeapon();
                }

                InteractableHost host = item.GetComponentInChildren<InteractableHost>(true);
                // A hand still on the item after the local releases belongs to someone else, so
                // the move is refused.
                if (host && host.HandCount() > 0)
                {
                    return false;
                }

                // Release the sling first so the item can be moved.
                Slings.GunSlingModule.ReleaseItem(item);

                // Activating before placement makes sure a deactivated item is back in the scene
                // before it is positioned.
                item.SetActive(true);
                LoadoutStaticWeaponVisuals.Remove(item, "return");
                // EnsureItemGroundClearance adjusts only the placed position; the pending entry
                // below keeps the unadjusted position.
                item.transform.SetPositionAndRotation(
                    EnsureItemGroundClearance(position),
                    rotation);

                // Zeroing velocities and waking each body stops motion from before the teleport
                // from carrying over.
                Rigidbody[] bodies = item.GetComponentsInChildren<Rigidbody>(true);
                foreach (Rigidbody body in bodies)
                {
                    if (body)
                    {
                        body.velocity = Vector3.zero;
                        body.angularVelocity = Vector3.zero;
                        body.WakeUp();
                    }
                }

                // Reads the Poolee on the item itself, not on its parents, and falls back to the
                // object name when there is no barcode.
                string returnedBarcode =
                    item.GetComponent<Poolee>()?.SpawnableCrate?.Barcode?.ID ??
                    item.name;
                // Removing first keeps at most one pending insertion per object.
                _pendingHolsterInsertions.RemoveAll(p => p.Object == item);
                _pendingHolsterInsertions.Add(new PendingOwnedSpawn
                {
                    Object = item,
                    Barcode = returnedBarcode,
                    Position = position,
                    Rotation = rotation,
                    SlotIntent = ClassifyLoadoutSlotIntent(returnedBarcode, item),
                    SourceReason = "respawn_return",
                    InsertionDeadline = GalriBexClock.Now + HolsterInsertionWindowSeconds,
                });
                return true;
            }
            catch (Exception ex)
            {
                Diagnostics.DiagnosticLog.Failure(
                    "Loadout",
                    "item.teleport",
                    "LOADOUT_ITEM_TELEPORT_FAILED",
                    "retry=none",
                    ex);
                return false;
            }
        }

        /// <summary>
        /// Detaches only when the hand holds the item or a child of it, so other held objects are
        /// not dropped.
        /// </summary>
        private static void ReleaseLocalHandForReturn(Hand hand, GameObject item)
        {
            if (!hand || !hand.HasAttachedObject())
            {
                return;
            }

            GameObject attached = hand.m_CurrentAttachedGO;
            if (attached && (attached == item || attached.transform.IsChildOf(item.transform)))
            {
                hand.DetachObject();
            }
        }

        /// <summary>
        /// Counts of each normalized barcode in the local preset, cached by list reference. A
        /// rebuild happens only when preset.Items is a different list object, so in-place edits to
        /// the same list are not seen. With no preset or items, the last cached counts are
        /// returned. Example: items R, R, P give R:2 and P:1. Callers that decrement must copy the
        /// result, as restore does.
        /// </summary>
        private static Dictionary<string, int> GetLocalLoadoutBarcodeCounts()
        {
            LoadoutPreset preset = GetLocalPreset();
            if (preset?.Items == null) return _cachedBarcodeCounts;
            if (ReferenceEquals(_cachedBarcodeItems, preset.Items)) return _cachedBarcodeCounts;
            _cachedBarcodeItems = preset.Items;
            _cachedBarcodeCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in preset.Items)
            {
                string barcode = NormalizeBarcode(raw);
                if (string.IsNullOrWhiteSpace(barcode)) continue;
                _cachedBarcodeCounts.TryGetValue(barcode, out int current);
                _cachedBarcodeCounts[barcode] = current + 1;
            }
            Diagnostics.PerformanceDiagnostics.Increment("loadout.barcode_cache_rebuilds");
            return _cachedBarcodeCounts;
        }
    }
}
