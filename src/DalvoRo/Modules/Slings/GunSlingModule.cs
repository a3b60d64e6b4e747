/*
 * Keeps the gun slings the local player adds by hand or through the loadout auto-sling, and the
 * slings other players report over Fusion sync, in one shared Entries list. Preferences hold
 * visibility, colour, length and the auto flag. Init must run before any setter, because the
 * setters use the preference entries without null checks. Update prunes dead entries, publishes
 * local slings as a string and refreshes remote ones on timers. LateUpdate ticks each visible
 * strap and FixedUpdate steps them. A Harmony prefix on the gun's pool teardown removes a gun's
 * sling, and level loading or readiness resets everything.
 */
using UnityEngine;

namespace DalvoRo.Modules.Slings
{
    internal static class GunSlingModule
    {
        /// <summary>
        /// Caps the slings owned by this player. Both HeldAction and ProcessAutoQueue count Local
        /// entries in Entries against this cap.
        /// </summary>
        internal const int MaxLocal = 4;
        /// <summary>
        /// Caps the straps ticked in one LateUpdate. Once 32 entries have been drawn, every later
        /// entry in list order is hidden instead.
        /// </summary>
        internal const int MaxDrawn = 32;

        /// <summary>
        /// Holds one entry per slung gun, local and remote mixed. Find and Remove work by index, so
        /// every loop that removes entries walks the list backwards.
        /// </summary>
        private static readonly System.Collections.Generic.List<Entry> Entries =
            [];
        /// <summary>
        /// Reused buffer that Collect fills on each remote refresh, so no new list is allocated
        /// every second.
        /// </summary>
        private static readonly System.Collections.Generic.List<Remote> RemoteScratch =
            [];
        private static MelonLoader.MelonPreferences_Category _prefs;
        private static MelonLoader.MelonPreferences_Entry<bool> _visible;
        private static MelonLoader.MelonPreferences_Entry<bool> _others;
        private static MelonLoader.MelonPreferences_Entry<bool> _auto;

        /// <summary>
        /// Seconds, on GalriBexClock.Unscaled, between a loadout gun being issued and the attempt
        /// to sling it.
        /// </summary>
        private const float AutoDelay = 2f;
        private static readonly System.Collections.Generic.List<PendingAuto> AutoQueue = [];
        private static MelonLoader.MelonPreferences_Entry<int> _colour;
        private static MelonLoader.MelonPreferences_Entry<int> _length;
        private static HarmonyLib.Harmony _harmony;
        private static float _nextPublish;
        private static float _nextRemote;
        /// <summary>
        /// Starts at -100 so the first HeldAction call is not caught by the 0.25 s debounce.
        /// </summary>
        private static float _lastAction = -100f;
        /// <summary>
        /// Set whenever the local slings change; it forces a publish on the next networked Update
        /// instead of waiting for the 4 s timer.
        /// </summary>
        private static bool _dirty;
        /// <summary>
        /// Remembers that the last Update saw an active network. This lets Update keep running for
        /// one pass after the network drops, so it can clear remote slings and forget the sync
        /// state.
        /// </summary>
        private static bool _wasNetwork;
        /// <summary>
        /// Latched by Guard on any sync exception. From then on NetworkActive returns false, and
        /// nothing in this class clears the flag.
        /// </summary>
        private static bool _fusionBroken;

        /// <summary>
        /// These getters fall back to defaults while the preference entries do not exist yet,
        /// before Init has run.
        /// </summary>
        internal static bool Enabled => _visible?.Value ?? true;
        internal static bool ShowOthers => _others?.Value ?? true;
        internal static bool AutoLoadout => _auto?.Value ?? false;
        /// <summary>
        /// Clamps a stored value into the range of ColourNames. For example, with four names a
        /// saved 9 reads as 3.
        /// </summary>
        internal static int Colour => UnityEngine.Mathf.Clamp(_colour?.Value ?? 0, 0, SlingLook.ColourNames.Length - 1);
        /// <summary>
        /// 0 is short, 1 medium and 2 long. A saved 5 clamps to 2, which shows as LONG.
        /// </summary>
        internal static int Length => UnityEngine.Mathf.Clamp(_length?.Value ?? 1, 0, 2);
        internal static string ColourName => SlingLook.ColourNames[Colour];
        internal static string LengthName => Length switch
        {
            0 => "SHORT",
            2 => "LONG",
            _ => "MEDIUM",
        };

        /// <summary>
        /// Text for the UI describing the outcome of the last user or auto action.
        /// </summary>
        internal static string Status { get; private set; } = "Hold a gun and press ADD";

        /// <summary>
        /// Local marks a sling this player added. Owner is filled only for remote slings. Seen is a
        /// mark used during RefreshRemote's sweep.
        /// </summary>
        private sealed class Entry
        {
            internal Il2CppSLZ.Marrow.Gun Gun;
            internal SlingStrap Strap;
            internal bool Local;
            internal byte Owner;
            internal int Colour;
            internal int Length;
            internal bool Seen;
        }

        /// <summary>
        /// A queued loadout gun together with the unscaled time At when it becomes due.
        /// </summary>
        private struct PendingAuto
        {
            internal Il2CppSLZ.Marrow.Gun Gun;
            internal float At;
        }

        /// <summary>
        /// One sling reported by another player, as filled in by Collect.
        /// </summary>
        internal struct Remote
        {
            internal Il2CppSLZ.Marrow.Gun Gun;
            internal byte Owner;
            internal int Colour;
            internal int Length;
        }

        internal static void Init()
        {
            _prefs = MelonLoader.MelonPreferences.CreateCategory("GalriBex_GunSlings");
            _visible = _prefs.CreateEntry("ShowSlings", true);
            _others = _prefs.CreateEntry("ShowOthers", true);
            _colour = _prefs.CreateEntry("StrapColour", 0);
            _length = _prefs.CreateEntry("StrapLength", 1);
            _auto = _prefs.CreateEntry("AutoSlingLoadoutGuns", false);

            try
            {
                _harmony = new HarmonyLib.Harmony("GalriBex.GunSlings");
                var pool = HarmonyLib.AccessTools.Method(
                    typeof(Il2CppSLZ.Marrow.Gun),
                    "OnPoolDeInitialize");
                // AccessTools.Method returns null when the method is missing; in that case no hook
                // is installed and no warning is logged. Dead guns are then pruned only by
                // Update's destroyed-gun check.
                if (pool != null)
                {
                    _harmony.Patch(pool, prefix: new HarmonyLib.HarmonyMethod(typeof(GunSlingModule), nameof(BeforePool)));
                }
            }
            catch (System.Exception e)
            {
                MelonLoader.MelonLogger.Warning(
                    "[GunSlings] Despawn hook unavailable; slings will drop when the gun goes away: " + e.Message);
            }

            MelonLoader.MelonLogger.Msg("[GunSlings] Visual strap slings ready");
        }

        // Runs just before a pooled gun is returned to its pool: its sling must go with it.
        private static void BeforePool(Il2CppSLZ.Marrow.Gun __instance)
        {
            // Exceptions are swallowed so that a failure here cannot disturb the gun's own
            // pooling.
            try
            {
                // Walks backwards because Remove shifts later indices. Every entry for this gun,
                // local or remote, is removed. _dirty is not set, so others learn of the change at
                // the next timed publish.
                for (int i = Entries.Count - 1; i >= 0; i--)
                {
                    if (Entries[i].Gun == __instance)
                    {
                        Remove(i);
                    }
                }
            }
            catch
            {
            }
        }

        internal static void SetEnabled(bool value)
        {
            _visible.Value = value;
            _prefs.SaveToFile(false);
            // Re-enabling does nothing here: LateUpdate starts ticking the straps again on the
            // next frame.
            if (!value)
            {
                // Hide, do not despawn: the sling is back as it was left when the player re-enables it.
                foreach (Entry entry in Entries)
                {
                    entry.Strap.Hide();
                }
            }
        }

        internal static void SetShowOthers(bool value)
        {
            _others.Value = value;
            _prefs.SaveToFile(false);
            if (!value)
            {
                // Only remote entries go; local ones stay.
                ClearRemote();
            }

            // Zeroing the timer makes the next networked Update refresh or clear remote slings
            // immediately instead of up to a second later.
            _nextRemote = 0f;
        }

        internal static void SetAutoLoadout(bool value)
        {
            _auto.Value = value;
            _prefs.SaveToFile(false);
            if (!value)
            {
                // A toggled-off switch owes nothing: pending guns are not slung after it.
                AutoQueue.Clear();
            }

            Status = value
                ? "Long guns from your loadout get a sling when issued"
                : "Loadout guns are no longer slung automatically";
        }

        internal static void OnLoadoutGunIssued(UnityEngine.GameObject item)
        {
            // The gun is queued rather than slung at once; it is created AutoDelay seconds later.
            if (!AutoLoadout || !item || !GalriBexRuntime.ModEnabled)
            {
                return;
            }

            // Passing true includes inactive children, and the first gun found is used.
            var gun = item.GetComponentInChildren<Il2CppSLZ.Marrow.Gun>(true);
            if (!gun)
            {
                return;
            }

            // A gun that is already queued is not added twice, so its due time is not pushed back.
            foreach (PendingAuto pending in AutoQueue)
            {
                if (pending.Gun == gun)
                {
                    return;
                }
            }

            AutoQueue.Add(new PendingAuto { Gun = gun, At = GalriBexClock.Unscaled + AutoDelay });
        }

        private static void ProcessAutoQueue()
        {
            float now = GalriBexClock.Unscaled;
            // Walks backwards because entries are removed with RemoveAt.
            for (int i = AutoQueue.Count - 1; i >= 0; i--)
            {
                PendingAuto pending = AutoQueue[i];
                // Destroyed guns, or turning off auto-sling or the mod, drop the entry for good
                // rather than delaying it.
                if (!pending.Gun || !AutoLoadout || !GalriBexRuntime.ModEnabled)
                {
                    AutoQueue.RemoveAt(i);
                    continue;
                }

                if (now < pending.At)
                {
                    continue;
                }

                // The entry is removed before any attempt, so a gun skipped for the cap or a
                // failed build is not retried.
                AutoQueue.RemoveAt(i);
                // Skips the gun if any sling, local or remote, is already on it.
                if (Find(pending.Gun) >= 0)
                {
                    continue;
                }

                int local = 0;
                foreach (Entry entry in Entries)
                {
                    if (entry.Local)
                    {
                        local++;
                    }
                }

                if (local >= MaxLocal)
                {
                    Status = $"Auto-sling skipped: {MaxLocal} slings already in use";
                    continue;
                }

                if (!TryCreate(pending.Gun, out SlingStrap strap, out string reason))
                {
                    MelonLoader.MelonLogger.Msg("[GunSlings] Auto-sling skipped " + pending.Gun.name + ": " + reason);
                    continue;
                }

                // Takes the current colour and length preferences at creation time.
                Entries.Add(new Entry { Gun = pending.Gun, Strap = strap, Local = true, Colour = Colour, Length = Length });
                _dirty = true;
                Status = "Sling added to loadout gun";
            }
        }

        internal static void SetPattern(int pattern)
        {
            // Clamps before storing, so the preference file never holds an out-of-range colour
            // from this path.
            _colour.Value = UnityEngine.Mathf.Clamp(pattern, 0, SlingLook.ColourNames.Length - 1);
            _prefs.SaveToFile(false);
            // Only local slings are restyled; remote slings keep their owner's look. _dirty
            // republishes the new look.
            foreach (Entry entry in Entries)
            {
                if (entry.Local)
                {
                    entry.Colour = Colour;
                }
            }

            _dirty = true;
        }

        internal static void CycleColour()
        {
            // Wraps around: the last colour index plus one returns to 0.
            _colour.Value = (Colour + 1) % SlingLook.ColourNames.Length;
            _prefs.SaveToFile(false);
            foreach (Entry entry in Entries)
            {
                if (entry.Local)
                {
                    entry.Colour = Colour;
                }
            }

            _dirty = true;
        }

        internal static void CycleLength()
        {
            // Cycles 0 → 1 → 2 → 0.
            _length.Value = (Length + 1) % 3;
            _prefs.SaveToFile(false);
            foreach (Entry entry in Entries)
            {
                if (entry.Local)
                {
                    entry.Length = Length;
                }
            }

            _dirty = true;
        }

        /// <summary>
        /// Resolves the gun a hand holds. It first looks for a Gun in the parents of the attached
        /// object. Otherwise it uses the Poolee root, but only when that root contains exactly one
        /// Gun; zero or several guns give null.
        /// </summary>
        private static Il2CppSLZ.Marrow.Gun Held(Il2CppSLZ.Marrow.Hand hand)
        {
            if (!hand || !hand.HasAttachedObject() || !hand.m_CurrentAttachedGO)
            {
                return null;
            }

            var go = hand.m_CurrentAttachedGO;
            var gun = go.GetComponentInParent<Il2CppSLZ.Marrow.Gun>();
            if (gun)
            {
                return gun;
            }

            var poolee = go.GetComponentInParent<Il2CppSLZ.Marrow.Pool.Poolee>();
            if (!poolee)
            {
                return null;
            }

            var guns = poolee.GetComponentsInChildren<Il2CppSLZ.Marrow.Gun>(true);
            return guns.Length == 1 ? guns[0] : null;
        }

        internal static bool DualGuns
        {
            get
            {
                var rig = BoneLib.Player.PhysicsRig;
                if (!rig)
                {
                    return false;
                }

                var left = Held(rig.leftHand);
                var right = Held(rig.rightHand);
                // Two hands on the same rifle give left == right, so this is false.
                return left && right && left != right;
            }
        }

        internal static void HeldAction(bool add, bool left = false)
        {
            // Calls within 0.25 s of the last accepted one are ignored without changing Status.
            if (GalriBexClock.Unscaled - _lastAction < 0.25f)
            {
                return;
            }

            _lastAction = GalriBexClock.Unscaled;
            var rig = BoneLib.Player.PhysicsRig;
            var leftGun = rig ? Held(rig.leftHand) : null;
            var rightGun = rig ? Held(rig.rightHand) : null;
            // With two different guns, the left flag picks the hand. Otherwise whichever hand
            // holds a gun is used, checking left first; one gun in both hands resolves to leftGun.
            var target = leftGun && rightGun && leftGun != rightGun
                ? (left ? leftGun : rightGun)
                : leftGun ? leftGun : rightGun;
            if (!target)
            {
                Status = "No gun in hand. Grab a gun first.";
                return;
            }

            int index = Find(target);
            // Removal is allowed only for local slings. It is not blocked by ModEnabled, which is
            // checked only when adding.
            if (!add)
            {
                if (index < 0)
                {
                    Status = "This gun has no sling";
                    return;
                }

                if (!Entries[index].Local)
                {
                    Status = "That sling belongs to another player";
                    return;
                }

                Remove(index);
                _dirty = true;
                Status = "Sling removed";
                return;
            }

            if (index >= 0)
            {
                Status = Entries[index].Local ? "This gun already has a sling" : "Another player already slung this gun";
                return;
            }

            if (!GalriBexRuntime.ModEnabled)
            {
                Status = "GalriBex is disabled";
                return;
            }

            int local = 0;
            foreach (Entry entry in Entries)
            {
                if (entry.Local)
                {
                    local++;
                }
            }

            if (local >= MaxLocal)
            {
                Status = $"{MaxLocal} slings already in use. Remove one first.";
                return;
            }

            // On failure, the reason from TryCreate becomes the status text and is also logged.
            if (!TryCreate(target, out SlingStrap strap, out string reason))
            {
                Status = reason;
                MelonLoader.MelonLogger.Warning("[GunSlings] No sling for " + target.name + ": " + reason);
                return;
            }

            Entries.Add(new Entry { Gun = target, Strap = strap, Local = true, Colour = Colour, Length = Length });
            _dirty = true;
            // The sling is added even while slings are hidden; the status says so.
            Status = Enabled ? "Sling added" : "Sling added (slings are hidden in settings)";
        }

        /// <summary>
        /// Needs the gun's host Rigidbody and a resolved SlingProfile. The SlingStrap constructor
        /// may throw. On success reason is empty and strap is set; on failure strap is null.
        /// </summary>
        private static bool TryCreate(Il2CppSLZ.Marrow.Gun gun, out SlingStrap strap, out string reason)
        {
            strap = null;
            var body = gun && gun.host ? gun.host.Rb : null;
            if (!body)
            {
                reason = "This gun has no physics body to hang a sling from";
                return false;
            }

            if (!SlingProfile.TryResolve(gun, body, out SlingProfile profile, out reason) || profile == null)
            {
                // Falls back to a generic message when the resolver gave no reason.
                if (string.IsNullOrEmpty(reason))
                {
                    reason = "Could not find sling mount points on this gun";
                }

                return false;
            }

            try
            {
                strap = new SlingStrap(gun, body, profile);
            }
            catch (System.Exception e)
            {
                reason = "Sling could not be built: " + e.Message;
                strap = null;
                return false;
            }

            MelonLoader.MelonLogger.Msg("[GunSlings] Sling on " + gun.name + ": " + profile.Source);
            reason = "";
            return true;
        }

        /// <summary>
        /// Linear search that returns the first entry for this gun, or -1 if there is none.
        /// </summary>
        private static int Find(Il2CppSLZ.Marrow.Gun gun)
        {
            for (int i = 0; i < Entries.Count; i++)
            {
                if (Entries[i].Gun == gun)
                {
                    return i;
                }
            }

            return -1;
        }

        private static void Remove(int i)
        {
            try
            {
                // A throwing Destroy is swallowed so the entry still leaves the list.
                Entries[i].Strap?.Destroy();
            }
            catch
            {
            }

            Entries.RemoveAt(i);
        }

        internal static void Update()
        {
            // Runs even when there are no entries and no network, so queued loadout guns still get
            // slung offline.
            if (AutoQueue.Count > 0)
            {
                ProcessAutoQueue();
            }

            // Returns early when there are no entries and the network is neither active now nor
            // was active last pass.
            if (Entries.Count == 0 && !_wasNetwork && !NetworkActive())
            {
                return;
            }

            float now = GalriBexClock.Unscaled;
            for (int i = Entries.Count - 1; i >= 0; i--)
            {
                // Removes entries whose gun or strap body has been destroyed. Losing a local one
                // marks _dirty so other players drop it too.
                if (!Entries[i].Gun || !Entries[i].Strap.Body)
                {
                    if (Entries[i].Local)
                    {
                        _dirty = true;
                    }

                    Remove(i);
                }
            }

            if (!NetworkActive())
            {
                // On the transition to offline, clears remote slings and forgets sync state once;
                // later offline passes skip this.
                if (_wasNetwork)
                {
                    ClearRemote();
                    Guard(SlingSyncFusionForget);
                }

                _wasNetwork = false;
                return;
            }

            _wasNetwork = true;
            // Publishes when something changed, or every 4 s as a refresh.
            if (_dirty || now >= _nextPublish)
            {
                _dirty = false;
                _nextPublish = now + 4f;
                // Inside Guard, any exception here disables sync for the rest of the session.
                Guard(() => Publish(LocalValue()));
            }

            // Remote slings are polled at most once per second.
            if (now >= _nextRemote)
            {
                _nextRemote = now + 1f;
                if (ShowOthers)
                {
                    Guard(RefreshRemote);
                }
                else
                {
                    ClearRemote();
                }
            }
        }

        internal static void LateUpdate()
        {
            if (Entries.Count == 0)
            {
                return;
            }

            if (!Enabled || !GalriBexRuntime.ModEnabled)
            {
                foreach (Entry entry in Entries)
                {
                    entry.Strap.Hide();
                }

                return;
            }

            var head = BoneLib.Player.Head;
            var rig = BoneLib.Player.PhysicsRig;
            // Falls back to the origin when there is no head transform.
            var eyes = head ? head.position : UnityEngine.Vector3.zero;
            var chest = rig ? rig.m_chest : null;
            var pelvis = rig ? rig.m_pelvis : null;

            // Grab the actual hand transforms: a sling may hook onto either palm.
            var left = Palm(rig ? rig.leftHand : null);
            var right = Palm(rig ? rig.rightHand : null);
            float dt = UnityEngine.Time.deltaTime;
            int drawn = 0;
            for (int i = 0; i < Entries.Count; i++)
            {
                Entry entry = Entries[i];
                try
                {
                    // A strap is hidden when its gun is gone or inactive, the draw cap is reached,
                    // or the respawn module hides the gun. Earlier entries get priority under the
                    // cap.
                    if (!entry.Gun || !entry.Gun.gameObject.activeInHierarchy
                        || drawn >= MaxDrawn
                        || DalvoRo.Modules.Corpses.RespawnVisibilityModule
                            .IsEquipmentHidden(entry.Gun.gameObject))
                    {
                        entry.Strap.Hide();
                        continue;
                    }

                    entry.Strap.Tick(dt, eyes, chest, pelvis, left, right, entry.Colour, entry.Length);
                    drawn++;
                }
                catch (System.Exception e)
                {
                    MelonLoader.MelonLogger.Warning("[GunSlings] Strap update failed, sling removed: " + e.Message);
                    // Decrementing i keeps the loop from skipping the entry that shifts into slot
                    // i.
                    Remove(i--);
                }
            }
        }

        private static UnityEngine.Transform Palm(Il2CppSLZ.Marrow.Hand hand)
        {
            if (!hand)
            {
                return null;
            }

            var palm = hand.palmPositionTransform;
            // Uses the palm transform when present, otherwise the hand's own transform.
            return palm ? palm : hand.transform;
        }

        internal static void FixedUpdate()
        {
            if (Entries.Count == 0 || !Enabled || !GalriBexRuntime.ModEnabled)
            {
                return;
            }

            float dt = UnityEngine.Time.fixedDeltaTime;
            for (int i = 0; i < Entries.Count; i++)
            {
                try
                {
                    // A failure here is only logged and the entry is kept, unlike in LateUpdate,
                    // where a failing strap is removed.
                    Entries[i].Strap.FixedStep(dt);
                }
                catch (System.Exception e)
                {
                    MelonLoader.MelonLogger.Warning("[GunSlings] Strap grab step failed: " + e.Message);
                }
            }
        }

        internal static bool CanCarry(Il2CppSLZ.Marrow.Gun gun)
        {
            if (!gun)
            {
                return false;
            }

            // Offline any gun may be carried. Online the sync layer decides, and any exception
            // from it counts as not allowed.
            if (!NetworkActive())
            {
                return true;
            }

            try
            {
                return CarryAllowed(gun);
            }
            catch
            {
                return false;
            }
        }

        internal static void Claim(Il2CppSLZ.Marrow.Gun gun)
        {
            if (gun && NetworkActive())
            {
                // Only does anything online. Failures go through Guard and latch sync off.
                Guard(() => TakeOwnership(gun));
            }
        }

        /// <summary>
        /// Builds "key:colour:length" items joined by ';', for example "k1:0:1;k2:3:2" for two
        /// slings. Remote slings and guns without a key are skipped. With no local slings the
        /// result is an empty string.
        /// </summary>
        private static string LocalValue()
        {
            var builder = new System.Text.StringBuilder();
            foreach (Entry entry in Entries)
            {
                if (entry.Local && entry.Gun && TryKey(entry.Gun, out string key))
                {
                    if (builder.Length > 0)
                    {
                        builder.Append(';');
                    }

                    builder.Append(key).Append(':').Append(entry.Colour).Append(':').Append(entry.Length);
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Mark and sweep. Local entries are pre-marked Seen, each reported sling marks or creates
        /// its entry, and any remote entry left unmarked is removed.
        /// </summary>
        private static void RefreshRemote()
        {
            Collect(RemoteScratch);
            foreach (Entry entry in Entries)
            {
                entry.Seen = entry.Local;
            }

            foreach (Remote remote in RemoteScratch)
            {
                int index = Find(remote.Gun);
                if (index >= 0)
                {
                    Entry entry = Entries[index];
                    entry.Seen = true;
                    // A reported sling on a gun this player slung locally keeps the local look.
                    if (!entry.Local)
                    {
                        entry.Owner = remote.Owner;
                        entry.Colour = remote.Colour;
                        entry.Length = remote.Length;
                    }

                    continue;
                }

                // New remote slings are created only while the list holds fewer than 64 entries. A
                // failed build is dropped silently and is tried again on the next refresh if still
                // reported.
                if (Entries.Count < 64 && TryCreate(remote.Gun, out SlingStrap strap, out _))
                {
                    Entries.Add(new Entry
                    {
                        Gun = remote.Gun,
                        Strap = strap,
                        Local = false,
                        Owner = remote.Owner,
                        Colour = remote.Colour,
                        Length = remote.Length,
                        Seen = true,
                    });
                }
            }

            for (int i = Entries.Count - 1; i >= 0; i--)
            {
                if (!Entries[i].Seen)
                {
                    Remove(i);
                }
            }
        }

        /// <summary>
        /// Returns false once sync is latched broken, or if querying the Fusion modules throws.
        /// </summary>
        private static bool NetworkActive()
        {
            if (_fusionBroken)
            {
                return false;
            }

            try
            {
                return DalvoRo.Modules.FusionSync.FusionSyncModule.NetworkActive
                    && DalvoRo.Modules.FusionSync
                        .FusionSyncCompat.IsAvailable;
            }
            catch
            {
                return false;
            }
        }

        private static void Guard(System.Action action)
        {
            try
            {
                action();
            }
            catch (System.Exception e)
            {
                _fusionBroken = true;
                MelonLoader.MelonLogger.Warning("[GunSlings] Fusion sling sync disabled: " + e.Message);
            }
        }

        /// <summary>
        /// NoInlining keeps each SlingSyncFusion reference in its own method body. A failure to
        /// resolve that type is then thrown at the call, inside the callers' try blocks and Guard,
        /// rather than when the caller itself is compiled.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool TryKey(Il2CppSLZ.Marrow.Gun gun, out string key)
        {
            key = null;
            try
            {
                // Any exception counts as no key, so LocalValue skips that gun.
                return SlingSyncFusion.TryKey(gun, out key);
            }
            catch
            {
                return false;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Publish(string value)
        {
            SlingSyncFusion.Publish(value);
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool CarryAllowed(Il2CppSLZ.Marrow.Gun gun) =>
            SlingSyncFusion.CarryAllowed(gun);

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void TakeOwnership(Il2CppSLZ.Marrow.Gun gun) =>
            SlingSyncFusion.TakeOwnership(gun);

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Collect(System.Collections.Generic.List<Remote> into) =>
            SlingSyncFusion.Collect(into);

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void SlingSyncFusionForget() => SlingSyncFusion.Forget();

        internal static bool SlungByOtherPlayer(UnityEngine.GameObject item)
        {
            if (!item)
            {
                return false;
            }

            // Only remote slings count. The gun may be inside the item or the item inside the gun.
            foreach (Entry entry in Entries)
            {
                // A remote sling matches as in ReleaseItem: the gun inside the item or the item
                // inside the gun.
                if (!entry.Local && entry.Gun && (entry.Gun.transform.IsChildOf(item.transform)
                    || item.transform.IsChildOf(entry.Gun.transform)))
                {
                    return true;
                }
            }

            return false;
        }

        internal static void ReleaseItem(UnityEngine.GameObject item)
        {
            if (!item)
            {
                return;
            }

            // Every matching sling is snapped, local or remote.
            foreach (Entry entry in Entries)
            {
                if ((entry.Gun && entry.Gun.transform.IsChildOf(item.transform))
                    || (entry.Gun && item.transform.IsChildOf(entry.Gun.transform)))
                {
                    entry.Strap.Snap();
                }
            }
        }

        internal static void ClearLocal()
        {
            bool changed = false;
            for (int i = Entries.Count - 1; i >= 0; i--)
            {
                if (Entries[i].Local)
                {
                    Remove(i);
                    changed = true;
                }
            }

            // _dirty is set only if a local sling was actually removed.
            if (changed)
            {
                _dirty = true;
            }
        }

        internal static void ClearRemote()
        {
            // _dirty is not set because remote slings are never published.
            for (int i = Entries.Count - 1; i >= 0; i--)
            {
                if (!Entries[i].Local)
                {
                    Remove(i);
                }
            }
        }

        internal static void Clear()
        {
            while (Entries.Count > 0)
            {
                Remove(Entries.Count - 1);
            }

            // Marks _dirty even when the list was already empty.
            _dirty = true;
        }

        private static void Reset()
        {
            // The queue is emptied first so no pending loadout gun is slung into the new level.
            // Zeroing _nextRemote makes the first networked Update refresh remote slings
            // immediately.
            AutoQueue.Clear();
            Clear();
            SlingLook.ResetMaterials();
            _nextRemote = 0f;
        }

        internal static void OnLevelLoading(BoneLib.LevelInfo _)
        {
            Reset();
        }

        internal static void OnLevelReady()
        {
            Reset();
            Status = "Hold a gun and press ADD";
        }

        internal static void OnRuntimeDisabled()
        {
            Clear();
        }

        internal static void Shutdown()
        {
            Clear();
            // Removes the pool-teardown prefix after all slings are destroyed.
            _harmony?.UnpatchSelf();
        }

    }
}
