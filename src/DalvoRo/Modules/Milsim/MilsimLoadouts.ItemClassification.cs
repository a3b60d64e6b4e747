/*
 * Queues a preset's items as timed spawns in front of the local player, then releases them one at
 * a time through UpdatePendingDeploymentSpawns, which must be called repeatedly after
 * QueueDeploymentEquip for anything to appear. The queue, its success and failure counters and the
 * preset name are shared static state; CancelPendingDeployment resets all of them, and every new
 * queue starts by cancelling the old one. Around that sit helpers that turn barcodes and spawned
 * objects into readable names, cached in _itemNames, and that sort items by substring matching
 * into magazines, consumables, drones and respawn weapon replacements. Further helpers read
 * barcodes from objects held in the hands, convert legacy team slots into a faction registry, look
 * up presets by team, and trim user text.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Runtime.InteropServices;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.Bonelab;
using DalvoRo.Modules.Combat;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.FusionSync;
using MelonLoader;
using UnityEngine;
using BoneLib;

namespace DalvoRo.Modules.Milsim
{
    /// <summary>
    /// Loadout presets and editor actions.
    /// </summary>
    internal static partial class MilsimLoadouts
    {
        /// <summary>
        /// Builds one PendingDeploymentSpawn per usable barcode and spawns nothing itself; each
        /// item is spawned later by UpdatePendingDeploymentSpawns. An empty or null preset still
        /// records the kit identity and clears any earlier queue, then returns with nothing queued.
        /// </summary>
        private static void QueueDeploymentEquip(LoadoutPreset preset, string sourceReason)
        {
            // Remember the kit before checking readiness.  Spawning items can make the
            // inventory look populated; without this marker a live kit could later be
            // mistaken for "already issued" and block a new deployment refresh.
            _issuedKitIdentity = CurrentKitIdentity();

            // Runs before the empty-preset check, so passing an empty preset also discards a
            // previous queue and its deferred spawns.
            CancelPendingDeployment("replaced");

            if (preset == null || preset.Items == null || preset.Items.Count == 0)
            {
                return;
            }

            Transform head;
            // Reading the head can throw while the rig is not ready; that case is treated like a
            // null head. The function then exits with the queue already emptied by the cancel
            // above.
            try { head = Player.Head; }
            catch { head = null; }
            if (head == null)
            {
                DiagnosticsTelemetry.Event("milsim", "loadout_queue_failed", "warning", "Player head not available");
                PerformanceDiagnostics.Trace("loadout", "queue_failed", "Player head not available");
                return;
            }

            ResolveLoadoutPlacement(
                head,
                out Vector3 forward,
                out Vector3 right,
                out Vector3 origin,
                out Quaternion rotation,
                out int playerLane);
            // Blank entries are dropped before counting, so Index, Total and the grid positions
            // count only real barcodes. Duplicate barcodes are kept and each one spawns.
            List<string> items = preset.Items
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => value.Trim())
                .ToList();

            // Keep the small-ID identity from constructing a new player's first
            // equipment frame, but deliberately avoid another layer of timing lanes.
            // Each FusionSync client already applies the same deterministic identity
            // delay to its own queue; adding item lanes as well made deployment
            // equipment appear far slower than the map construction and team assets.
            float playerDelay = 0f;
            if (FusionSyncCompat.TryGetLocalIdentity(out FusionSyncIdentity localIdentity))
            {
                // Example: SmallId 5 gives 5 × 0.12 = 0.6 s; SmallId 20 gives 2.4 s, clamped to 2
                // s. A negative id clamps to 0.
                playerDelay = Mathf.Clamp(localIdentity.SmallId * 0.12f, 0f, 2f);
            }

            float firstSpawnTime = GalriBexClock.Now + playerDelay;

            for (int index = 0; index < items.Count; index++)
            {
                // Item i is due at firstSpawnTime + i × DeploymentItemStaggerSeconds. With a 0.6 s
                // player delay, three items fall at now+0.6, now+0.6+gap and now+0.6+2×gap. Due
                // times therefore rise along the queue, and the update loop relies on this by
                // checking only the head.
                _pendingDeploymentSpawns.Enqueue(new PendingDeploymentSpawn
                {
                    Barcode = items[index],
                    SourceReason = sourceReason,
                    Position = ResolveLoadoutItemPosition(origin, forward, right, index, items.Count),
                    Rotation = rotation,
                    SpawnAt = firstSpawnTime + (index * DeploymentItemStaggerSeconds),
                    Index = index + 1,
                    Total = items.Count
                });
            }

            // The name is kept for the completion summary, and the counters are zeroed so the
            // summary counts only this queue.
            _pendingDeploymentPreset = preset.Name;
            _deploymentSpawnSucceeded = 0;
            _deploymentSpawnFailed = 0;
            DiagnosticsTelemetry.Event(
                "milsim",
                "loadout_spawn_queued",
                "info",
                $"{preset.Name}: {items.Count} item(s), player lane {playerLane}, player delay {playerDelay:0.00}s, item gap {DeploymentItemStaggerSeconds:0.00}s");
            PerformanceDiagnostics.Trace(
                "loadout",
                "queue_created",
                $"{preset.Name} | items {items.Count} | playerDelay {playerDelay:0.000}s");
            PerformanceDiagnostics.Gauge("loadout.pending_spawns", _pendingDeploymentSpawns.Count);
        }

        /// <summary>
        /// Handles at most one item per call. It waits for the head item's due time and for network
        /// send readiness, spawns that item, and after the last one writes the summary and
        /// invalidates inventory and weight state.
        /// </summary>
        private static void UpdatePendingDeploymentSpawns()
        {
            if (_pendingDeploymentSpawns.Count == 0)
                return;

            // If the session ends or equipment preparation is blocked, the whole queue is dropped
            // rather than paused, so a later deployment has to queue again.
            if (!MilsimModule.SessionActive || MilsimModule.LocalEquipmentPreparationBlocked)
            {
                CancelPendingDeployment("session_inactive_or_awaiting_deployment");
                return;
            }

            PendingDeploymentSpawn pending = _pendingDeploymentSpawns.Peek();
            // Because due times rise along the queue, an early head means every later item is
            // early too.
            if (GalriBexClock.Now < pending.SpawnAt)
                return;

            // The item stays at the head and is retried on a later call. Its due time has already
            // passed, so after a network stall the waiting items go out on consecutive calls
            // instead of keeping their spacing.
            if (FusionSyncModule.NetworkActive && !FusionSyncModule.NetworkSendReady)
                return;

            // The item is removed before the spawn attempt, so a failed spawn is counted once and
            // never retried.
            _pendingDeploymentSpawns.Dequeue();
            bool success = SpawnItem(
                pending.Barcode,
                pending.Position,
                pending.Rotation,
                true,
                pending.SourceReason);
            if (success)
                _deploymentSpawnSucceeded++;
            else
                _deploymentSpawnFailed++;
            PerformanceDiagnostics.Trace(
                "loadout",
                "queue_item_processed",
                $"{pending.Index}/{pending.Total} | {pending.Barcode} | ok {success} | remaining {_pendingDeploymentSpawns.Count}");

            // Only the call that empties the queue continues to the summary below.
            if (_pendingDeploymentSpawns.Count > 0)
                return;

            // The inventory rescan is requested here because the spawned items may register later.
            // Example summary: 3 succeeded and 1 failed give "Requested 3/4 item(s) from <preset>;
            // placement pending", logged as a warning only when nothing succeeded.
            MarkPersonalInventoryDirty("deployment_complete");
            string result =
                $"Requested {_deploymentSpawnSucceeded}/{_deploymentSpawnSucceeded + _deploymentSpawnFailed} item(s) from {_pendingDeploymentPreset}; placement pending";
            _lastResult = result;
            DiagnosticsTelemetry.Event(
                "milsim",
                "loadout_equipped",
                _deploymentSpawnSucceeded > 0 ? "info" : "warning",
                result);
            PerformanceDiagnostics.Trace(
                "loadout",
                "queue_completed",
                $"{result} | failed {_deploymentSpawnFailed}");
            LoadoutWeightModule.Invalidate("deployment_complete");
        }

        /// <summary>
        /// Clears the deferred and pending spawn lists and resets the counters and preset name. The
        /// trace is written only when queued items were actually discarded, so calling this with
        /// nothing pending just resets state.
        /// </summary>
        private static void CancelPendingDeployment(string reason)
        {
            _deferredLoadoutSpawns.Clear();
            if (_pendingDeploymentSpawns.Count > 0)
            {
                PerformanceDiagnostics.Trace(
                    "loadout",
                    "queue_cancelled",
                    $"{reason} | discarded {_pendingDeploymentSpawns.Count} pending item(s)");
            }

            _pendingDeploymentSpawns.Clear();
            _pendingDeploymentPreset = "";
            _deploymentSpawnSucceeded = 0;
            _deploymentSpawnFailed = 0;
        }

        /// <summary>
        /// Works out where the kit goes and how it faces. A spread from MilsimModule is used when
        /// available; otherwise the head direction and the player's lane fall back to a fixed grid.
        /// In both cases the rotation faces the items back toward the player.
        /// </summary>
        private static void ResolveLoadoutPlacement(
            Transform head,
            out Vector3 forward,
            out Vector3 right,
            out Vector3 origin,
            out Quaternion rotation,
            out int playerLane)
        {
            playerLane = 0;
            if (FusionSyncCompat.TryGetLocalIdentity(out FusionSyncIdentity localIdentity))
                playerLane = localIdentity.SmallId;

            // Preferred path: the origin is 1.2 m along the assigned direction and 0.25 m below
            // the head. The lane reported here replaces the identity lane, so the telemetry shows
            // the assigned one.
            if (MilsimModule.TryGetLocalDeploymentSpread(
                    head.position,
                    out Vector3 resolvedForward,
                    out int assignedLane))
            {
                playerLane = assignedLane;
                forward = resolvedForward;
                // Cross(up, forward) is the horizontal right-hand direction that
                // ResolveLoadoutItemPosition uses to spread items sideways.
                right = Vector3.Cross(Vector3.up, forward).normalized;
                rotation = Quaternion.LookRotation(-forward, Vector3.up);
                origin = head.position + (forward * 1.2f) + (Vector3.down * 0.25f);
                origin = EnsureItemGroundClearance(origin);
                return;
            }

            forward = head.forward;
            forward.y = 0f;
            // The head direction is flattened so items are not placed up or down a slope. When the
            // player looks almost straight up or down, the flat length is under 0.1 and world
            // forward is used instead.
            forward = forward.sqrMagnitude < 0.01f ? Vector3.forward : forward.normalized;
            right = Vector3.Cross(Vector3.up, forward);
            rotation = Quaternion.LookRotation(-forward, Vector3.up);

            // Legacy fallback only; full circular placement is attempted first.
            int absoluteLane = Mathf.Abs(playerLane);
            // Lanes form a five-wide, four-deep grid that repeats every 20 lanes. Lane 0 gives
            // side −2 and row 0, which is 1.56 m left and 1.0 m ahead. Lane 7 gives side 0 and row
            // 1, which is centred and 1.62 m ahead.
            int sideIndex = (absoluteLane % 5) - 2;
            int rowIndex = (absoluteLane / 5) % 4;
            origin = head.position + (forward * (1.0f + rowIndex * 0.62f)) +
                     (right * (sideIndex * 0.78f)) + (Vector3.down * 0.25f);
            origin = EnsureItemGroundClearance(origin);
        }

        /// <summary>
        /// Places items in rows of four, centred across the row, with each row 0.5 m further
        /// forward. Example with 6 items: index 0 sits at (0 − 1.5) × 0.42 = −0.63. Indexes 4 and 5
        /// form a second row of 2 at −0.21 and +0.21.
        /// </summary>
        private static Vector3 ResolveLoadoutItemPosition(
            Vector3 origin,
            Vector3 forward,
            Vector3 right,
            int index,
            int total)
        {
            int row = index / 4;
            int column = index % 4;
            // Only the last row can be short. Taking the minimum with 4 keeps full rows at four,
            // and the maximum with 1 keeps the count positive.
            int rowCount = Mathf.Min(4, Mathf.Max(1, total - (row * 4)));
            float side = (column - ((rowCount - 1) * 0.5f)) * 0.42f;
            return EnsureItemGroundClearance(origin + (right * side) + (forward * (row * 0.5f)));
        }

        /// <summary>
        /// Only ever raises a point, never lowers it. If the probe finds no ground or throws, the
        /// candidate is returned unchanged.
        /// </summary>
        private static Vector3 EnsureItemGroundClearance(Vector3 candidate)
        {
            try
            {
                // A small raised floor can understate the actual nav/spawn mesh near stairs
                // and kerbs.  Keep a visible clearance above the probed ground plane while
                // preserving the player's forward-offset deployment shape.
                if (SpawnGroundProbe.TryGround(candidate, out Vector3 floor, false, 0.55f))
                    candidate.y = Mathf.Max(candidate.y, floor.y + ItemGroundClearance);
            }
            catch { }
            return candidate;
        }

        /// <summary>
        /// Taking the minimum keeps an earlier scheduled scan: repeated marks never push it later,
        /// and several marks within 0.12 s share one scan. The counter is kept separately for each
        /// reason.
        /// </summary>
        private static void MarkPersonalInventoryDirty(string reason)
        {
            _personalInventoryDirty = true;
            // One coalesced rescan catches any delayed MarrowGame registration or
            // pooled activation without making the spawn frame pay for a full sweep.
            _nextPersonalItemScanAt = Mathf.Min(_nextPersonalItemScanAt, GalriBexClock.Now + 0.12f);
            PerformanceDiagnostics.Increment("loadout.inventory_dirty." + reason, 1L);
        }

        /// <summary>
        /// Sets every inventory cache to its unbuilt state and marks the inventory dirty so the
        /// next scan rebuilds it. The new count dictionary ignores case, matching barcode
        /// comparisons elsewhere.
        /// </summary>
        private static void ResetInventoryTrackingCaches()
        {
            _personalInventoryDirty = true;
            _cachedInventoryRig = null;
            _cachedInventoryReceivers = Array.Empty<InventorySlotReceiver>();
            // An empty-but-present cache is incorrectly handled as "valid", which
            // made Add-to-Kit look like it had a stale item list after a hard clear.
            // Null means "not built yet" and gives the UI/action paths a clean state.
            _cachedBarcodeItems = null;
            _cachedBarcodeCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Null or whitespace becomes an empty string, and anything else is trimmed. Case is
        /// preserved.
        /// </summary>
        private static string NormalizeBarcode(string barcode)
        {
            return string.IsNullOrWhiteSpace(barcode) ? "" : barcode.Trim();
        }

        /// <summary>
        /// Caches a cleaned display name per barcode, cut to 48 characters and trimmed again. A
        /// later call for the same barcode overwrites the earlier name; blank inputs are ignored.
        /// </summary>
        private static void RememberItemName(string barcode, string displayName)
        {
            barcode = NormalizeBarcode(barcode);
            displayName = CleanDisplayName(displayName);

            if (string.IsNullOrWhiteSpace(barcode) || string.IsNullOrWhiteSpace(displayName))
                return;

            _itemNames[barcode] = displayName.Length > 48
                ? displayName.Substring(0, 48).Trim()
                : displayName;
        }

        /// <summary>
        /// Returns the cached name if one exists. Otherwise the name comes from the text after the
        /// last '/' or '.', with '_' and '-' turned into spaces; for example "Mod.Pack.Big_Gun-2"
        /// becomes "Big Gun 2". If the separator is the final character, the whole barcode is used.
        /// </summary>
        private static string GetItemDisplayName(string barcode)
        {
            barcode = NormalizeBarcode(barcode);
            if (string.IsNullOrWhiteSpace(barcode))
                return "Unknown item";

            if (_itemNames.TryGetValue(barcode, out string knownName) && !string.IsNullOrWhiteSpace(knownName))
                return knownName;

            string candidate = barcode;
            int slash = Math.Max(candidate.LastIndexOf('/'), candidate.LastIndexOf('.'));
            if (slash >= 0 && slash < candidate.Length - 1)
                candidate = candidate.Substring(slash + 1);

            candidate = candidate.Replace('_', ' ').Replace('-', ' ').Trim();
            return string.IsNullOrWhiteSpace(candidate) ? barcode : CleanDisplayName(candidate);
        }

        /// <summary>
        /// Joins the barcode and its readable name, so that WeaponClassifier can match words from
        /// either one.
        /// </summary>
        internal static string GetItemIdentity(string barcode)
        {
            string normalized = NormalizeBarcode(barcode);
            if (string.IsNullOrWhiteSpace(normalized))
                return "";

            return normalized + " " + GetItemDisplayName(normalized);
        }

        /// <summary>
        /// Tries the crate title, then the pallet title, then the cleaned object name, then a name
        /// derived from the barcode. Only the pallet value and the object name are rejected when
        /// they look like barcodes; the crate value is accepted as it is.
        /// </summary>
        private static string ResolveItemDisplayName(GameObject source, Poolee poolee, string barcode)
        {
            string preferred = TryReadStringMember(poolee?.SpawnableCrate,
                "Title", "DisplayName", "Name", "name");
            if (!string.IsNullOrWhiteSpace(preferred))
                return preferred;

            preferred = TryReadStringMember(poolee?.SpawnableCrate?.Pallet,
                "Title", "DisplayName", "Name", "name");
            if (!string.IsNullOrWhiteSpace(preferred) && !LooksLikeBarcodeName(preferred))
                return preferred;

            preferred = CleanObjectName(source?.name);
            if (!string.IsNullOrWhiteSpace(preferred))
                return preferred;

            return GetItemDisplayName(barcode);
        }

        /// <summary>
        /// Searches each name in order, trying a public property and then a public field that have
        /// exactly that name and are typed string. The first non-blank value wins and is cleaned.
        /// Read errors are swallowed and the next name is tried; a null target yields "".
        /// </summary>
        private static string TryReadStringMember(object target, params string[] names)
        {
            if (target == null)
                return "";

            Type type = target.GetType();
            foreach (string memberName in names)
            {
                try
                {
                    PropertyInfo property = type.GetProperty(memberName);
                    if (property != null && property.PropertyType == typeof(string))
                    {
                        string value = property.GetValue(target) as string;
                        if (!string.IsNullOrWhiteSpace(value))
                            return CleanDisplayName(value);
                    }
                }
                catch
                {
                }

                try
                {
                    FieldInfo field = type.GetField(memberName);
                    if (field != null && field.FieldType == typeof(string))
                    {
                        string value = field.GetValue(target) as string;
                        if (!string.IsNullOrWhiteSpace(value))
                            return CleanDisplayName(value);
                    }
                }
                catch
                {
                }
            }

            return "";
        }

        /// <summary>
        /// Removes "(Clone)" in any letter case and turns underscores into spaces, then returns ""
        /// if the result still looks like a barcode.
        /// </summary>
        private static string CleanObjectName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "";
            value = value.Replace("(Clone)", "", StringComparison.OrdinalIgnoreCase).Replace("_", " ").Trim();
            return LooksLikeBarcodeName(value) ? "" : CleanDisplayName(value);
        }

        /// <summary>
        /// Counts '.' and '/' together: "a.b/c" has two and matches, while "v1.2" has one and does
        /// not.
        /// </summary>
        private static bool LooksLikeBarcodeName(string value)
        {
            return !string.IsNullOrWhiteSpace(value) &&
                   value.Count(ch => ch == '.' || ch == '/') >= 2;
        }

        /// <summary>
        /// Turns line breaks into spaces and collapses runs of spaces to one. Other whitespace,
        /// such as tabs, is left as it is.
        /// </summary>
        private static string CleanDisplayName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "";

            value = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
            while (value.Contains("  "))
                value = value.Replace("  ", " ");
            return value;
        }

        /// <summary>
        /// Only items whose barcode or object name sounds like a consumable can be stale. Such an
        /// item is stale when its object is gone or inactive, or when an explosive-sounding
        /// component on it, including inactive children, reports any armed, fuse or detonation flag
        /// as true. A null item is never stale.
        /// </summary>
        private static bool IsStaleConsumable(PersonalItem item)
        {
            if (item == null)
                return false;

            string objectName = item.Object ? item.Object.name : null;
            if (!LooksLikeConsumableName(item.Barcode) && !LooksLikeConsumableName(objectName))
                return false;

            // A missing or deactivated thrown item should not permanently occupy
            // a personal utility slot. Exact class names vary by explosive variant.
            if (item.Object == null || !item.Object.activeInHierarchy)
                return true;

            try
            {
                Component[] components = item.Object.GetComponentsInChildren<Component>(true);
                foreach (Component component in components)
                {
                    if (component == null)
                        continue;

                    string typeName = component.GetType().Name ?? "";
                    bool explosiveLike =
                        typeName.IndexOf("grenade", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        typeName.IndexOf("explosive", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        typeName.IndexOf("fuse", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        typeName.IndexOf("deton", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (!explosiveLike)
                        continue;

                    if (TryReadTrueBool(
                            component,
                            "IsArmed", "isArmed", "_isArmed", "Armed", "armed", "_armed",
                            "PinPulled", "pinPulled", "_pinPulled",
                            "HasPinBeenPulled", "hasPinBeenPulled", "_hasPinBeenPulled",
                            "FuseStarted", "fuseStarted", "_fuseStarted",
                            "FuseLit", "fuseLit", "_fuseLit",
                            "HasDetonated", "hasDetonated", "_hasDetonated",
                            "Detonated", "detonated", "_detonated",
                            "HasExploded", "hasExploded", "_hasExploded",
                            "Exploded", "exploded", "_exploded"))
                    {
                        return true;
                    }
                }
            }
            catch
            {
                // Never let a protected component break the panel refresh.
            }

            return false;
        }

        /// <summary>
        /// Looks up public and non-public instance members by exact name. The result is true only
        /// if a bool property or field with one of the names reads true. Missing members, other
        /// types and read errors all count as not true.
        /// </summary>
        private static bool TryReadTrueBool(object target, params string[] names)
        {
            if (target == null)
                return false;

            Type type = target.GetType();
            foreach (string name in names)
            {
                try
                {
                    PropertyInfo property = type.GetProperty(
                        name,
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (property != null && property.PropertyType == typeof(bool) &&
                        property.GetValue(target) is bool propertyValue && propertyValue)
                    {
                        return true;
                    }
                }
                catch
                {
                }

                try
                {
                    FieldInfo field = type.GetField(
                        name,
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (field != null && field.FieldType == typeof(bool) &&
                        field.GetValue(target) is bool fieldValue && fieldValue)
                    {
                        return true;
                    }
                }
                catch
                {
                }
            }

            return false;
        }

        /// <summary>
        /// The item counts as magazine-like if either its barcode or its GameObject name matches; a
        /// missing object is checked by barcode alone.
        /// </summary>
        private static bool IsMagazineLike(GameObject item, string barcode)
        {
            return LooksLikeMagazineName(barcode) || LooksLikeMagazineName(item ? item.name : null);
        }

        private static bool LooksLikeMagazineName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            string lower = value.ToLowerInvariant();
            return lower.Contains("magazine") ||
                   lower.Contains("ammo") ||
                   lower.Contains("cartridge") ||
                   lower.Contains("bullet") ||
                   // Catch magazine-shaped ID segments without falsely matching every
                   // word that merely starts with "mag" (e.g. magnifier/magnum).
                   lower.Contains(".mag") ||
                   lower.Contains("_mag") ||
                   lower.Contains("-mag") ||
                   lower.Contains("/mag");
        }

        /// <summary>
        /// A plain case-insensitive substring test, so the words also match inside longer names and
        /// IDs.
        /// </summary>
        private static bool LooksLikeConsumableName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            string lower = value.ToLowerInvariant();
            return lower.Contains("grenade") ||
                   lower.Contains("frag") ||
                   lower.Contains("explosive") ||
                   lower.Contains("flashbang") ||
                   lower.Contains("smoke") ||
                   lower.Contains("incendiary") ||
                   lower.Contains("molotov");
        }

        private static bool LooksLikeDroneName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            string lower = value.ToLowerInvariant();
            return lower.Contains("drone") ||
                   lower.Contains("fpvdrone") ||
                   lower.Contains("fpv.drone") ||
                   lower.Contains("fpv_drone") ||
                   lower.Contains("quadcopter") ||
                   lower.Contains("uav");
        }

        /// <summary>
        /// Checks the raw barcode, the readable name derived from it, and the object name. Any one
        /// of them matching is enough.
        /// </summary>
        private static bool IsLimitedRespawnReplenishedItem(string barcode, string objectName)
        {
            return LooksLikeRespawnReplenishedItemName(barcode) ||
                   LooksLikeRespawnReplenishedItemName(GetItemDisplayName(barcode)) ||
                   LooksLikeRespawnReplenishedItemName(objectName);
        }

        /// <summary>
        /// A barcode is recorded only when it is non-blank, the item passes IsExactIssuedItem, and
        /// a Gun component exists on it or its children, including inactive ones. The set later
        /// lets IsRespawnWeaponReplacementItem accept the barcode without classifying it.
        /// </summary>
        private static void RememberIssuedGun(string barcode, GameObject item)
        {
            string normalized = NormalizeBarcode(barcode);
            if (!string.IsNullOrWhiteSpace(normalized) &&
                IsExactIssuedItem(item) &&
                item.GetComponentInChildren<Il2CppSLZ.Marrow.Gun>(true))
            {
                _knownGunBarcodes.Add(normalized);
            }
        }

        /// <summary>
        /// The exclusions come first, so a barcode that looks like a consumable, drone, launcher or
        /// magazine is rejected even if it was recorded as a gun. Otherwise a known gun barcode, or
        /// a classification as one of the listed firearm types, makes it a replacement.
        /// </summary>
        private static bool IsRespawnWeaponReplacementItem(string barcode)
        {
            if (string.IsNullOrWhiteSpace(barcode) ||
                IsLimitedRespawnReplenishedItem(barcode, null) ||
                LooksLikeMagazineName(barcode))
            {
                return false;
            }

            if (_knownGunBarcodes.Contains(NormalizeBarcode(barcode)))
                return true;

            GalriBexWeaponType type = WeaponClassifier.Classify(GetItemIdentity(barcode));
            return type == GalriBexWeaponType.Handgun ||
                   type == GalriBexWeaponType.SubmachineGun ||
                   type == GalriBexWeaponType.Rifle ||
                   type == GalriBexWeaponType.MachineGun ||
                   type == GalriBexWeaponType.HeavyRifle ||
                   type == GalriBexWeaponType.SniperRifle ||
                   type == GalriBexWeaponType.Shotgun ||
                   type == GalriBexWeaponType.GrenadeLauncher;
        }

        /// <summary>
        /// The consumable and drone checks run before the blank check; both return false on blank
        /// input, so blank values end as false.
        /// </summary>
        private static bool LooksLikeRespawnReplenishedItemName(string value)
        {
            if (LooksLikeConsumableName(value))
                return true;
            if (LooksLikeDroneName(value))
                return true;
            if (string.IsNullOrWhiteSpace(value))
                return false;

            // Keep a rocket launcher/RPG separate from ordinary magazine
            // refreshing; it is a single-use replacement, not a magazine.
            return WeaponClassifier.Classify(value) ==
                GalriBexWeaponType.AntiTankLauncher;
        }

        /// <summary>
        /// Reads the spawnables held in both hands into a dictionary keyed by barcode, ignoring
        /// case. Both hands on one vehicle therefore give a single candidate. Zero candidates or
        /// more than one fail with a message for the user.
        /// </summary>
        private static bool TryGetGrabbedSpawnable(
            out string barcode,
            out string displayName,
            out string error)
        {
            barcode = "";
            displayName = "";
            error = "";

            var candidates = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                AddGrabbedSpawnable(BoneLib.Player.PhysicsRig?.leftHand, candidates);
                AddGrabbedSpawnable(BoneLib.Player.PhysicsRig?.rightHand, candidates);
            }
            catch (Exception ex)
            {
                error = "Could not read the grabbed vehicle: " + ex.Message;
                return false;
            }

            if (candidates.Count == 0)
            {
                error = "Grab a spawned vehicle part with either hand, then save again";
                return false;
            }
            if (candidates.Count > 1)
            {
                error = "Grab only one spawned vehicle at a time";
                return false;
            }

            KeyValuePair<string, string> selected = candidates.First();
            barcode = selected.Key;
            displayName = selected.Value;
            return true;
        }

        private static void AddGrabbedSpawnable(
            Hand hand,
            Dictionary<string, string> candidates)
        {
            if (hand == null || !hand.HasAttachedObject())
                return;

            // Marrow may parent the Poolee at several transform levels. Keep the
            // farthest spawnable owner, matching the barcode walk below rather
            // than accidentally saving an item/attachment child barcode.
            GameObject attached = hand.m_CurrentAttachedGO;
            if (attached == null)
                return;

            // Unity returns parents starting from the object itself and moving upward. Overwriting
            // on every match therefore keeps the highest Poolee that has a crate.
            Poolee poolee = null;
            foreach (Poolee candidate in attached.GetComponentsInParent<Poolee>(true))
            {
                if (candidate != null && candidate.SpawnableCrate)
                    poolee = candidate;
            }
            if (poolee == null || !poolee.SpawnableCrate)
                return;

            string barcode = poolee.SpawnableCrate.Barcode?.ID;
            if (string.IsNullOrWhiteSpace(barcode))
                return;

            barcode = barcode.Trim();
            string name = ResolveItemDisplayName(poolee.gameObject, poolee, barcode);
            // The stored name is cut to 32 characters and falls back to the short barcode when it
            // is blank.
            candidates[barcode] = CleanText(name, 32, ShortBarcode(barcode));
        }

        /// <summary>
        /// Joins the name and barcode in lower case, and the first matching group decides the
        /// class. Because of this order, "Tank Truck" is Armored, and any text containing "plane"
        /// or "heli" is Aircraft before the later groups are checked.
        /// </summary>
        private static string GuessVehicleClass(string displayName, string barcode)
        {
            string value = (displayName + " " + barcode).ToLowerInvariant();
            if (value.Contains("helicopter") || value.Contains("heli") ||
                value.Contains("aircraft") || value.Contains("airplane") ||
                value.Contains("plane"))
            {
                return "Aircraft";
            }
            if (value.Contains("tank") || value.Contains("apc") ||
                value.Contains("ifv") || value.Contains("armor"))
            {
                return "Armored";
            }
            if (value.Contains("motorcycle") || value.Contains("motorbike") ||
                value.Contains("quad bike") || value.Contains("atv"))
            {
                return "Motorcycle";
            }
            if (value.Contains("boat") || value.Contains("watercraft"))
                return "Watercraft";
            if (value.Contains("truck") || value.Contains("car") ||
                value.Contains("jeep") || value.Contains("humvee") ||
                value.Contains("buggy") || value.Contains("vehicle"))
            {
                return "Transport";
            }
            return "Vehicle";
        }

        private static void CollectHandItem(
            Hand hand,
            List<string> barcodes,
            HashSet<int> seenItems = null)
        {
            if (hand == null || !hand.HasAttachedObject())
                return;

            GameObject item = hand.m_CurrentAttachedGO;
            if (item != null)
                AddBarcodeFrom(item, barcodes, seenItems);
        }

        /// <summary>
        /// Unlike AddGrabbedSpawnable, this uses the nearest Poolee above the source. When a
        /// seenItems set is passed, an item reached twice, for example held in both hands, is added
        /// once; without the set, duplicates are kept. The display name is cached as a side effect.
        /// </summary>
        private static void AddBarcodeFrom(
            GameObject source,
            List<string> barcodes,
            HashSet<int> seenItems = null)
        {
            if (source == null)
                return;

            Poolee poolee = source.GetComponentInParent<Poolee>();
            if (poolee == null || !poolee.SpawnableCrate)
                return;

            if (seenItems != null && !seenItems.Add(poolee.GetInstanceID()))
                return;

            string barcode = poolee.SpawnableCrate.Barcode?.ID;
            if (string.IsNullOrWhiteSpace(barcode))
                return;

            barcode = barcode.Trim();
            RememberItemName(barcode, ResolveItemDisplayName(source, poolee, barcode));
            barcodes.Add(barcode);
        }

        // ----------------------------------------------------------
        // Registry construction and team presets
        // ----------------------------------------------------------

        private static MilsimFactions.RegistryState BuildRegistryFromLegacy(
            Dictionary<string, string> teamNames,
            Dictionary<string, List<string>> teamAvatars,
            Dictionary<string, FactionDefinition> factions)
        {
            // Starts from the seeded standard factions and overlays legacy names, avatars and
            // vehicles for the three old slots. Anything found in the legacy data under other slot
            // names is ignored.
            var pool = new Dictionary<string, MilsimFaction>(StringComparer.OrdinalIgnoreCase);
            MilsimFactions.SeedStandardFactions(pool);

            // Preserve the Room's three combat slots, while moving them to stable
            // Alpha/Bravo/Charlie registry IDs.
            (string SlotName, int LegacySlot)[] legacySlots =
            {
                ("Alpha", 1), ("Bravo", 2), ("Charlie", 3)
            };
            // The default slot names are not copied over, so placeholders never replace the seeded
            // faction names.
            var suppressedLegacyNames = new HashSet<string>(
                new[] {"Alpha", "Bravo", "Charlie"},
                StringComparer.OrdinalIgnoreCase);

            foreach ((string slotName, int legacySlot) in legacySlots)
            {
                string factionId = MilsimFactions.LegacySlotToFactionId(legacySlot);
                // A slot whose mapped faction is not among the seeded ones is skipped entirely.
                if (!pool.TryGetValue(factionId, out MilsimFaction faction))
                    continue;

                if (teamNames != null &&
                    teamNames.TryGetValue(slotName, out string teamName) &&
                    !string.IsNullOrWhiteSpace(teamName) &&
                    !suppressedLegacyNames.Contains(teamName.Trim()))
                {
                    faction.Name = MilsimFactions.CleanName(teamName);
                }

                if (teamAvatars != null &&
                    teamAvatars.TryGetValue(slotName, out List<string> avatars))
                {
                    faction.Avatars = NormalizeAvatarList(avatars);
                }

                // The legacy faction name is applied only when a vehicle list exists, and it
                // overrides the team name set above. Vehicles without a barcode are dropped, at
                // most 16 are kept, and each one is cloned.
                if (factions != null && factions.TryGetValue(slotName, out FactionDefinition legacyFaction))
                {
                    if (legacyFaction?.Vehicles != null)
                    {
                        faction.Vehicles = legacyFaction.Vehicles
                            .Where(vehicle => vehicle != null && !string.IsNullOrWhiteSpace(vehicle.Barcode))
                            .Take(16)
                            .Select(vehicle => vehicle.CloneNormalized())
                            .ToList();
                        if (!string.IsNullOrWhiteSpace(legacyFaction.Name) &&
                            !suppressedLegacyNames.Contains(legacyFaction.Name.Trim()))
                        {
                            faction.Name = MilsimFactions.CleanName(legacyFaction.Name);
                        }
                    }
                }
            }

            // The active list and the side-one count are fixed here, whatever the legacy input
            // contained.
            var state = new MilsimFactions.RegistryState
            {
                Pool = pool,
                Active = new List<string> { "ua", "ru", "us" },
                SideOneCount = 1
            };
            return state;
        }

        /// <summary>
        /// Returns the first active preset of the team's faction whose name matches in any letter
        /// case, or null.
        /// </summary>
        private static LoadoutPreset FindPreset(string name, MilsimTeam team)
        {
            return ActivePresets.FirstOrDefault(preset =>
                PresetBelongsTo(preset, team) &&
                string.Equals(preset.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        internal static bool HasPreset(string name, MilsimTeam team)
        {
            return !string.IsNullOrWhiteSpace(name) && FindPreset(name, team) != null;
        }

        /// <summary>
        /// Team None, or a team with no faction ID, owns no presets.
        /// </summary>
        private static bool PresetBelongsTo(LoadoutPreset preset, MilsimTeam team)
        {
            if (preset == null || team == MilsimTeam.None)
                return false;

            string factionId = MilsimFactions.GetId(team);
            return factionId.Length > 0 &&
                   string.Equals(preset.FactionId, factionId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns null when the team has no faction ID, so callers must check the result before
        /// using it.
        /// </summary>
        private static LoadoutPreset NewPresetFor(string name, MilsimTeam team)
        {
            string factionId = MilsimFactions.GetId(team);
            return factionId.Length == 0
                ? null
                : new LoadoutPreset { Name = name, FactionId = factionId, Team = team };
        }

        internal static string CleanPresetName(string value)
        {
            string clean = (value ?? "")
                .Replace('\u001E', ' ')
                .Replace('\u001F', ' ')
                .Replace('\u001D', ' ')
                .Trim();
            return clean.Length > 24 ? clean.Substring(0, 24).Trim() : clean;
        }

        /// <summary>
        /// Same separator cleanup as CleanPresetName, with the length chosen by the caller. A
        /// result that is blank after trimming is replaced by the fallback.
        /// </summary>
        private static string CleanText(string value, int maxLength, string fallback = "")
        {
            string clean = (value ?? "")
                .Replace('\u001E', ' ')
                .Replace('\u001F', ' ')
                .Replace('\u001D', ' ')
                .Trim();
            if (clean.Length > maxLength)
                clean = clean.Substring(0, maxLength).Trim();
            return string.IsNullOrWhiteSpace(clean) ? fallback : clean;
        }
    }
}
