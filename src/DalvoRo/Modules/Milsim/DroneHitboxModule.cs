/*
 * Spawned pool objects whose crate barcode contains one of the needles get a solid sphere child on
 * an isolated layer. The sphere is sized from the drone's measured collider bounds and tracked
 * under the poolee's instance ID. The layer is found lazily on the first install. Update reapplies
 * the scale whenever HitboxScale changes, prunes dead or despawned entries every two seconds, and
 * clears everything while either toggle is off. The two Harmony patches read this state: one ORs
 * HitboxLayerMask into projectile collision masks, and the other asks ShouldApplyNativeDamage
 * whether ObjectDestructible.ReceiveAttack may run. Init must run first, because SavePrefs does
 * nothing until the preference entries exist.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using DalvoRo.Modules.Diagnostics;
using UnityEngine;
using MelonLoader;

namespace DalvoRo.Modules.Milsim
{
    // Enlarges an FPV drone's hit volume. A sphere on a dedicated physics layer is
    // placed at the centre of the drone's collider bounds and sized by HitboxScale.
    // Projectiles get that layer added to their collision mask
    // (DroneHitboxProjectilePatch), and native destruction is held back until the
    // drone has taken HitsToDestroy hits (DroneHitboxDamagePatch).
    internal static class DroneHitboxModule
    {
        /// <summary>
        /// Matched as case-insensitive substrings anywhere in the trimmed barcode, so a barcode
        /// only has to contain one of these.
        /// </summary>
        private static readonly string[] BarcodeNeedles =
        [
            "fpvdrone", "fpv_drone", "fpv.drone"
        ];

        /// <summary>
        /// Keyed by poolee instance ID; a respawned pool instance replaces its old entry with a
        /// fresh record, so its hit count starts again at zero.
        /// </summary>
        private static readonly Dictionary<int, TrackedDrone> Tracked = new Dictionary<int, TrackedDrone>();
        /// <summary>
        /// Scratch list that lets Prune collect keys during enumeration and remove them afterwards,
        /// since removing from a dictionary inside its foreach throws.
        /// </summary>
        private static readonly List<int> RemoveBuffer = new List<int>();
        /// <summary>
        /// Doubles as the preferences category name and as the child name that Install reuses and
        /// TryMeasure skips.
        /// </summary>
        private const string HitboxObjectName = "GalriBex_DroneHitbox";
        internal const float MinScale = 1f;
        internal const float MaxScale = 8f;
        /// <summary>
        /// Limits on the final world-space radius, applied after scaling: a 0.4 m body at x8 would
        /// give 3.2 m and is cut to 1.25 m.
        /// </summary>
        private const float MaxHitboxRadius = 1.25f;
        private const float MinHitboxRadius = 0.05f;
        private const float PruneSeconds = 2f;
        /// <summary>
        /// A hit arriving sooner than this after the last counted hit is not counted.
        /// </summary>
        private const float DuplicateHitWindowSeconds = 0.08f;
        private const int HitsToDestroy = 3;
        /// <summary>
        /// -1 means no layer is available, either because none has been found yet or because the
        /// search failed.
        /// </summary>
        private static int _hitboxLayer = -1;
        /// <summary>
        /// -1 never equals a clamped scale, so the next Update reapplies the scale to every tracked
        /// drone.
        /// </summary>
        private static float _lastAppliedScale = -1f;
        /// <summary>
        /// Starts at 0, so the first active Update prunes at once.
        /// </summary>
        private static float _nextPruneAt;
        private static string _lastStatus = "No FPV drone seen yet";
        /// <summary>
        /// Set on the first TryResolveLayer call whether it succeeds or not, so a failed search is
        /// never retried.
        /// </summary>
        private static bool _layerResolved;
        private static bool _layerIsolated;

        internal static bool Enabled = true;
        internal static float HitboxScale = 2.5f;
        /// <summary>
        /// Single bit of the resolved layer; it stays 0 while no layer exists, so the projectile
        /// patch then adds nothing for drones.
        /// </summary>
        internal static int HitboxLayerMask { get; private set; }

        // Earlier builds shipped scale 3.0. Upgrade only that untouched default once;
        // custom values survive.
        private const int TuningVersion = 1;
        /// <summary>
        /// Assigned only by Init; SavePrefs checks _pEnabled before using any of these.
        /// </summary>
        private static MelonPreferences_Category _prefs;
        private static MelonPreferences_Entry<bool> _pEnabled;
        private static MelonPreferences_Entry<float> _pScale;
        private static MelonPreferences_Entry<int> _pTuningVersion;

        /// <summary>
        /// The entries are created with the current field values as defaults and then read back.
        /// Writing the scale and version back and saving makes the migration run only once: a
        /// stored 5.0 stays 5.0, while a stored 3.0 becomes 2.5.
        /// </summary>
        internal static void Init()
        {
            _prefs = MelonPreferences.CreateCategory(HitboxObjectName);
            _pEnabled = _prefs.CreateEntry("Enabled", Enabled);
            _pScale = _prefs.CreateEntry("Scale", HitboxScale);
            _pTuningVersion = _prefs.CreateEntry("TuningVersion", 0);
            Enabled = _pEnabled.Value;
            // A stored value out of range is clamped rather than refused, so 12 loads as 8.
            HitboxScale = Mathf.Clamp(_pScale.Value, MinScale, MaxScale);
            if (_pTuningVersion.Value < TuningVersion)
            {
                if (Mathf.Abs(HitboxScale - 3f) < 0.001f)
                    HitboxScale = 2.5f;
                _pScale.Value = HitboxScale;
                _pTuningVersion.Value = TuningVersion;
                _prefs.SaveToFile(false);
            }
            MelonLogger.Msg($"[DroneHitbox] Initialized | enabled {Enabled} | scale x{HitboxScale:0.0}");
        }

        /// <summary>
        /// Persists both settings, then brings live state into line: disabling destroys every
        /// assist volume, and enabling resizes the existing ones.
        /// </summary>
        internal static void SavePrefs()
        {
            if (_pEnabled == null)
                return;
            _pEnabled.Value = Enabled;
            _pScale.Value = Mathf.Clamp(HitboxScale, MinScale, MaxScale);
            _prefs.SaveToFile(false);
            if (!Enabled)
                ClearAll("disabled");
            else
                ApplyScaleToTracked();
        }

        internal static void SetEnabled(bool value)
        {
            Enabled = value;
            SavePrefs();
        }

        internal static void SetHitboxScale(float value)
        {
            // The dashboard stepper stays inside 1-8; a value outside is clamped, not refused.
            HitboxScale = Mathf.Clamp(value, MinScale, MaxScale);
            SavePrefs();
        }

        internal static void OnRuntimeSettingsChanged()
        {
            // Either the global mod toggle or this module's toggle being off removes every volume.
            if (!GalriBexRuntime.ModEnabled || !Enabled)
                ClearAll("mod_disabled");
            else
                ApplyScaleToTracked();
        }

        /// <summary>
        /// Only forgets tracked entries and resets the state; it destroys no hitbox objects.
        /// </summary>
        internal static void OnSceneReady()
        {
            Tracked.Clear();
            RemoveBuffer.Clear();
            _nextPruneAt = 0f;
            _lastAppliedScale = -1f;
            _lastStatus = "No FPV drone seen yet";
        }

        internal static string GetStatusLine()
        {
            if (!Enabled)
                return "Drone hitbox assist disabled";
            if (Tracked.Count == 0)
                return $"Assist x<b>{HitboxScale:0.0}</b> armed | {_lastStatus}";
            return $"Assist x<b>{HitboxScale:0.0}</b> | {Tracked.Count} drone(s) tracked";
        }

        /// <summary>
        /// Per-frame driver. A scale written straight into HitboxScale, without going through the
        /// setter, is still picked up here through the 0.001 comparison.
        /// </summary>
        internal static void Update()
        {
            if (GalriBexRuntime.ModEnabled && Enabled)
            {
                if (Mathf.Abs(HitboxScale - _lastAppliedScale) > 0.001f)
                    ApplyScaleToTracked();
                if (GalriBexClock.Now >= _nextPruneAt)
                {
                    // The next time is set before pruning, so pruning runs at most once every two
                    // seconds of GalriBexClock time.
                    _nextPruneAt = GalriBexClock.Now + PruneSeconds;
                    Prune();
                }
            }
            else if (Tracked.Count > 0)
            {
                // ClearAll runs only while something is tracked, so inactive frames cost nothing.
                ClearAll("inactive");
            }
        }

        /// <summary>
        /// Hook for pool spawns. Any exception during handling is counted and logged here and is
        /// not passed back to the caller.
        /// </summary>
        internal static void NotifyPooleeSpawned(Poolee poolee)
        {
            if (!GalriBexRuntime.ModEnabled || !Enabled)
                return;
            if (poolee == null || !poolee || !poolee.gameObject.activeInHierarchy)
                return;

            try
            {
                string barcode = poolee.SpawnableCrate?.Barcode?.ID;
                if (!LooksLikeDrone(barcode))
                    return;
                Install(poolee, barcode);
            }
            catch (Exception ex)
            {
                PerformanceDiagnostics.Increment("drone_hitbox.install_failures", 1);
                MelonLogger.Warning("[DroneHitbox] Spawn handling failed: " + ex.Message);
            }
        }

        private static bool LooksLikeDrone(string barcode)
        {
            if (string.IsNullOrWhiteSpace(barcode))
                return false;
            string value = barcode.Trim();
            for (int i = 0; i < BarcodeNeedles.Length; i++)
            {
                if (value.IndexOf(BarcodeNeedles[i], StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The layer is resolved before measuring because TryMeasure excludes colliders on
        /// _hitboxLayer; with the layer still at -1, a reused volume would only be excluded by its
        /// name.
        /// </summary>
        private static void Install(Poolee poolee, string barcode)
        {
            GameObject root = poolee.gameObject;
            int poolKey = poolee.GetInstanceID();
            if (!TryResolveLayer())
            {
                _lastStatus = "No free physics layer for the assist volume";
                return;
            }
            Transform anchor = ResolveAnchor(root, out string kind, out ObjectDestructible receiver);
            if (anchor == null || !anchor)
            {
                _lastStatus = "Drone spawned with no rigidbody or destructible";
                MelonLogger.Warning("[DroneHitbox] " + barcode + ": no anchor transform found; assist skipped");
                return;
            }
            if (!TryMeasure(anchor, out float baseRadius, out Vector3 center))
            {
                _lastStatus = "Drone spawned with no measurable collider";
                MelonLogger.Warning("[DroneHitbox] " + barcode + ": no non-trigger collider to measure; assist skipped");
                return;
            }
            // A recycled pool instance keeps its volume from the previous spawn; reuse it.
            Transform existing = anchor.Find(HitboxObjectName);
            GameObject hitbox = existing ? existing.gameObject : new GameObject(HitboxObjectName);
            if (!existing)
                hitbox.transform.SetParent(anchor, false);
            hitbox.layer = _hitboxLayer;
            hitbox.transform.position = center;
            hitbox.transform.localRotation = Quaternion.identity;
            SphereCollider collider = hitbox.GetComponent<SphereCollider>();
            if (collider == null || !collider)
                collider = hitbox.AddComponent<SphereCollider>();
            collider.isTrigger = false;

            // A new record on every install also resets Hits, LethalHitReleased and LastHitAt for
            // a recycled instance.
            TrackedDrone tracked = new TrackedDrone
            {
                Poolee = poolee,
                Hitbox = hitbox,
                Collider = collider,
                Receiver = receiver,
                ReceiverId = receiver != null && receiver ? receiver.GetInstanceID() : 0,
                BaseRadius = baseRadius,
                DisplayName = ShortBarcode(barcode)
            };
            Tracked[poolKey] = tracked;
            ApplyScale(tracked, HitboxScale);
            // Recorded so the next Update does not reapply the same scale.
            _lastAppliedScale = HitboxScale;
            _lastStatus = tracked.DisplayName + " assisted";
            MelonLogger.Msg($"[DroneHitbox] {tracked.DisplayName}: anchored on {kind} | " +
                            $"body r{baseRadius:0.000}m -> assist r{baseRadius * HitboxScale:0.000}m " +
                            $"| layer {_hitboxLayer}");
        }

        /// <summary>
        /// Preference order is the first ObjectDestructible in the children (inactive ones
        /// included), then the first Rigidbody, then the root. Only the destructible case returns a
        /// receiver. Exceptions from either lookup are swallowed and the search moves to the next
        /// kind.
        /// </summary>
        private static Transform ResolveAnchor(GameObject root, out string kind, out ObjectDestructible receiver)
        {
            receiver = null;
            try
            {
                ObjectDestructible destructible = root.GetComponentInChildren<ObjectDestructible>(true);
                if (destructible != null && destructible)
                {
                    receiver = destructible;
                    kind = "ObjectDestructible";
                    return destructible.transform;
                }
            }
            catch
            {
            }
            try
            {
                Rigidbody body = root.GetComponentInChildren<Rigidbody>(true);
                if (body != null && body)
                {
                    kind = "Rigidbody";
                    return body.transform;
                }
            }
            catch
            {
            }
            kind = "root";
            return root.transform;
        }

        /// <summary>
        /// Returning true lets the native attack run. Untracked receivers always pass. For a
        /// tracked one, hits at t=1.00 and t=1.50 are counted (1/3 and 2/3) and absorbed, and one
        /// at t=1.05 is ignored as a duplicate. The hit at t=2.00 reaches 3/3 and is released,
        /// after which every attack passes.
        /// </summary>
        internal static bool ShouldApplyNativeDamage(ObjectDestructible receiver)
        {
            if (receiver == null || !receiver || !GalriBexRuntime.ModEnabled || !Enabled)
                return true;
            int receiverId = receiver.GetInstanceID();
            foreach (TrackedDrone drone in Tracked.Values)
            {
                if (drone?.Receiver == null || !drone.Receiver || drone.ReceiverId != receiverId)
                    continue;
                if (drone.LethalHitReleased)
                    return true;
                // One projectile can report several attacks in quick succession; count it once.
                float now = GalriBexClock.Now;
                // A blocked duplicate leaves LastHitAt unchanged, so the window is always measured
                // from the last counted hit.
                if (now - drone.LastHitAt < DuplicateHitWindowSeconds)
                    return false;
                drone.LastHitAt = now;
                drone.Hits++;
                PerformanceDiagnostics.Increment("drone_hitbox.damage_hits", 1);
                if (drone.Hits < HitsToDestroy)
                {
                    MelonLogger.Msg($"[DroneHitbox] {drone.DisplayName}: hit {drone.Hits}/{HitsToDestroy}; damage absorbed");
                    return false;
                }
                drone.LethalHitReleased = true;
                MelonLogger.Msg($"[DroneHitbox] {drone.DisplayName}: hit {drone.Hits}/{HitsToDestroy}; native destruction released");
                return true;
            }
            return true;
        }

        /// <summary>
        /// Unions the world-space bounds of every non-trigger collider under the anchor, inactive
        /// ones included, and leaves out the assist sphere so a reused volume cannot inflate its
        /// own base. The radius is the largest half-extent: bounds of 0.6×0.2×0.5 give extents 0.3,
        /// 0.1 and 0.25, so the radius is 0.3.
        /// </summary>
        private static bool TryMeasure(Transform anchor, out float radius, out Vector3 center)
        {
            radius = 0f;
            center = anchor.position;
            Collider[] colliders;
            try
            {
                var found = anchor.GetComponentsInChildren<Collider>(true);
                colliders = found != null ? (Collider[])found : Array.Empty<Collider>();
            }
            catch
            {
                return false;
            }
            bool any = false;
            // The first collider's bounds replace this default instead of being encapsulated into
            // it, so the origin is not pulled into the union.
            Bounds result = new Bounds();
            for (int i = 0; i < colliders.Length; i++)
            {
                Collider collider = colliders[i];
                if (collider == null || !collider || collider.isTrigger)
                    continue;
                GameObject owner = collider.gameObject;
                if (owner.layer == _hitboxLayer || owner.name == HitboxObjectName)
                    continue;
                if (!any)
                {
                    result = collider.bounds;
                    any = true;
                }
                else
                {
                    result.Encapsulate(collider.bounds);
                }
            }
            if (!any)
                return false;
            center = result.center;
            Vector3 extents = result.extents;
            radius = Mathf.Max(extents.x, Mathf.Max(extents.y, extents.z));
            return radius > 0.0001f;
        }

        private static void ApplyScaleToTracked()
        {
            float scale = Mathf.Clamp(HitboxScale, MinScale, MaxScale);
            // The raw HitboxScale is stored, not the clamped value, because Update compares
            // against the raw field.
            _lastAppliedScale = HitboxScale;
            foreach (TrackedDrone tracked in Tracked.Values)
                ApplyScale(tracked, scale);
        }

        /// <summary>
        /// The target world radius is turned into a local radius, because a SphereCollider is
        /// scaled by its largest absolute lossy-scale axis. A base of 0.2 m at x2.5 gives 0.5 m;
        /// under a lossy scale of 2 the collider radius is set to 0.25.
        /// </summary>
        private static void ApplyScale(TrackedDrone tracked, float scale)
        {
            if (tracked?.Collider == null || !tracked.Collider)
                return;
            try
            {
                float radius = Mathf.Clamp(tracked.BaseRadius * Mathf.Clamp(scale, MinScale, MaxScale), MinHitboxRadius, MaxHitboxRadius);
                Vector3 lossyScale = tracked.Hitbox ? tracked.Hitbox.transform.lossyScale : Vector3.one;
                float divisor = Mathf.Max(0.0001f, Mathf.Max(Mathf.Abs(lossyScale.x), Mathf.Max(Mathf.Abs(lossyScale.y), Mathf.Abs(lossyScale.z))));
                tracked.Collider.radius = radius / divisor;
            }
            catch
            {
            }
        }

        // Picks the highest unnamed layer and makes it collide with nothing, so only
        // projectiles that opt in through their collision mask ever touch the volume.
        private static bool TryResolveLayer()
        {
            if (_layerResolved)
                return _hitboxLayer >= 0;

            _layerResolved = true;
            try
            {
                // Searches downward from 31 and stops at 8, taking the first layer with no name;
                // layers 0–7 are never chosen.
                for (int i = 31; i >= 8; i--)
                {
                    if (string.IsNullOrEmpty(LayerMask.LayerToName(i)))
                    {
                        _hitboxLayer = i;
                        HitboxLayerMask = 1 << i;
                        break;
                    }
                }
                if (_hitboxLayer < 0)
                {
                    MelonLogger.Warning("[DroneHitbox] Every physics layer is in use; drone assist unavailable");
                    return false;
                }
                if (!_layerIsolated)
                {
                    // The loop includes the layer itself, so assist volumes do not collide with
                    // one another either.
                    for (int i = 0; i < 32; i++)
                        Physics.IgnoreLayerCollision(_hitboxLayer, i, true);
                    _layerIsolated = true;
                }
                MelonLogger.Msg($"[DroneHitbox] Assist volumes isolated on layer {_hitboxLayer}");
                return true;
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[DroneHitbox] Layer setup failed: " + ex.Message);
                _hitboxLayer = -1;
                HitboxLayerMask = 0;
                return false;
            }
        }

        /// <summary>
        /// Drops entries whose poolee or hitbox has been destroyed, or whose poolee is inactive in
        /// the hierarchy. The objects themselves are left in place, and Install finds the child
        /// again on respawn.
        /// </summary>
        private static void Prune()
        {
            RemoveBuffer.Clear();
            foreach (KeyValuePair<int, TrackedDrone> entry in Tracked)
            {
                TrackedDrone tracked = entry.Value;
                if (tracked?.Poolee == null || !tracked.Poolee || !tracked.Hitbox)
                {
                    RemoveBuffer.Add(entry.Key);
                }
                else if (!tracked.Poolee.gameObject.activeInHierarchy)
                {
                    RemoveBuffer.Add(entry.Key);
                }
            }
            for (int i = 0; i < RemoveBuffer.Count; i++)
                Tracked.Remove(RemoveBuffer[i]);
            RemoveBuffer.Clear();
        }

        /// <summary>
        /// Destroys every tracked volume and empties tracking. The per-reason counter is
        /// incremented only when something was actually tracked.
        /// </summary>
        private static void ClearAll(string reason)
        {
            foreach (TrackedDrone tracked in Tracked.Values)
            {
                try
                {
                    if (tracked?.Hitbox)
                        UnityEngine.Object.Destroy(tracked.Hitbox);
                }
                catch
                {
                }
            }
            if (Tracked.Count > 0)
                PerformanceDiagnostics.Increment("drone_hitbox.cleared." + (reason ?? "unknown"), 1);
            Tracked.Clear();
            RemoveBuffer.Clear();
            _lastAppliedScale = -1f;
        }

        /// <summary>
        /// Keeps the text after the last dot, so "a.b.FPVDrone" becomes "FPVDrone"; a trailing dot,
        /// as in "abc.", leaves the whole string.
        /// </summary>
        private static string ShortBarcode(string barcode)
        {
            string value = (barcode ?? string.Empty).Trim();
            int dot = value.LastIndexOf('.');
            return dot >= 0 && dot + 1 < value.Length ? value.Substring(dot + 1) : value;
        }

        private sealed class TrackedDrone
        {
            internal Poolee Poolee;
            internal GameObject Hitbox;
            internal SphereCollider Collider;
            internal ObjectDestructible Receiver;
            internal int ReceiverId;
            internal float BaseRadius;
            internal string DisplayName;
            internal int Hits;
            internal bool LethalHitReleased;
            /// <summary>
            /// Starts far in the past so the first hit can never fall inside the duplicate window.
            /// </summary>
            internal float LastHitAt = -100f;
        }
    }

    /// <summary>
    /// Runs after Projectile.SetBulletObject and adds the drone and hull layers to the projectile's
    /// collision mask. Any exception is swallowed, so projectile setup continues.
    /// </summary>
    [HarmonyPatch(typeof(Projectile), "SetBulletObject")]
    internal static class DroneHitboxProjectilePatch
    {
        public static void Postfix(Projectile __instance)
        {
            try
            {
                if (__instance == null || !__instance || !GalriBexRuntime.ModEnabled)
                    return;

                int mask = (DroneHitboxModule.Enabled ? DroneHitboxModule.HitboxLayerMask : 0) |
                           (VehicleDamageModule.Enabled ? VehicleDamageModule.HullLayerMask : 0);
                if (mask == 0)
                    return;
                // LayerMask is a struct, so it is copied, changed and then assigned back; it is
                // written only when at least one bit is missing.
                LayerMask collision = __instance.collisionLayers;
                if ((collision.value & mask) == mask)
                    return;
                collision.value |= mask;
                __instance.collisionLayers = collision;
            }
            catch (Exception)
            {
            }
        }
    }

    [HarmonyPatch(typeof(ObjectDestructible), "ReceiveAttack")]
    internal static class DroneHitboxDamagePatch
    {
        /// <summary>
        /// In Harmony, returning false from a prefix skips the original ReceiveAttack. On any
        /// exception this returns true, so native damage still applies.
        /// </summary>
        public static bool Prefix(ObjectDestructible __instance)
        {
            try
            {
                return DroneHitboxModule.ShouldApplyNativeDamage(__instance);
            }
            catch
            {
                return true;
            }
        }
    }

}
