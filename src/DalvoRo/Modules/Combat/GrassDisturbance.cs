/*
 * Keeps the 16 most recent ground disturbances (muzzle blasts, piercing hits and explosions) in
 * three global shader vector arrays, plus a shared clock value and a last-hit time. Init creates
 * the preferences, shader IDs and arrays, then installs Harmony hooks. Those hooks feed
 * PushMuzzle, PushImpact or Push directly. Push validates, scales and rate-limits each event,
 * writes one ring slot and re-uploads all three arrays. Update refreshes the clock while in a
 * level and clears everything when the feature turns inactive; level loading, level ready and
 * Shutdown also clear it. Failures are caught everywhere, and only the first one is logged.
 */
using System;
using System.Linq;
using System.Reflection;
using BoneLib;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using MelonLoader;
using MelonLoader.Preferences;
using DalvoRo.Modules.Diagnostics;
using UnityEngine;

namespace DalvoRo.Modules.Combat
{
    public static class GrassDisturbance
    {
        /// <summary>
        /// Ring size of the shader arrays, so the 17th accepted push overwrites the oldest slot.
        /// </summary>
        private const int Slots = 16;
        /// <summary>
        /// Size of the PushTimes ring used as a rate limit: a push is accepted only if the
        /// timestamp written 60 accepted pushes ago is at least one second old.
        /// </summary>
        private const int PushesPerSecond = 60;
        /// <summary>
        /// Marks an unused hit slot and an unused throttle entry; since unscaled time is never
        /// negative, realtime minus -1000 is at least 1000, so an empty throttle entry never blocks
        /// a push.
        /// </summary>
        private const float EmptyTime = -1000f;
        /// <summary>
        /// 60 squared: pushes more than 60 units from the player's head are dropped, compared
        /// squared to avoid a square root.
        /// </summary>
        private const float MaxDistanceSquared = 3600f;
        private static readonly float[] PushTimes = new float[PushesPerSecond];

        /// <summary>
        /// Per slot: _hits holds position in xyz and game time in w, _info holds radius, strength
        /// and type in xyz, _directions holds a unit direction (zero for type 2).
        /// </summary>
        private static Il2CppStructArray<Vector4> _hits, _info, _directions;
        /// <summary>
        /// _next, _nextPushTime, _nextContact and _nextFire are write cursors into the hit slots,
        /// PushTimes, Contacts and Fires rings.
        /// </summary>
        private static int _hitsId, _infoId, _directionsId, _clockId, _lastId, _next, _nextPushTime, _nextContact, _nextFire;
        /// <summary>
        /// _wasActive holds the previous Active value so Update can detect a switch to inactive;
        /// _errorLogged limits ReportError to one warning.
        /// </summary>
        private static bool _initialized, _inLevel, _wasActive, _errorLogged;
        private static MelonPreferences_Entry<bool> _enabled;
        private static MelonPreferences_Entry<bool> _debugLog;
        private static MelonPreferences_Entry<float> _strengthMultiplier;
        private static Harmony _harmony;

        internal static bool Enabled
        {
            // Reads false until Init has created the preference entry.
            get { return _enabled != null && _enabled.Value; }
            set
            {
                if (_enabled == null) return;
                _enabled.Value = value;
                // Persists the change at once; a failed save is ignored and the in-memory value
                // stays set.
                try { _enabled.Category.SaveToFile(false); } catch { }
            }
        }

        /// <summary>
        /// _enabled.Value is only reached once _initialized is true, and that only happens after
        /// Init has created the entry.
        /// </summary>
        private static bool Active { get { return _initialized && _inLevel && _enabled.Value && GalriBexRuntime.ModEnabled && !Admin.AccessControlModule.LocalBlocked; } }

        internal static void Init()
        {
            try
            {
                var preferences = MelonPreferences.CreateCategory("GalriBex_GrassDisturbance");
                _enabled = preferences.CreateEntry("Enabled", true);
                _strengthMultiplier = preferences.CreateEntry("StrengthMultiplier", 1.0f);
                _debugLog = preferences.CreateEntry("DebugLog", false);
                _hitsId = Shader.PropertyToID("_NmlHits");
                _infoId = Shader.PropertyToID("_NmlHitInfo");
                _directionsId = Shader.PropertyToID("_NmlHitDir");
                _clockId = Shader.PropertyToID("_NmlHitClock");
                _lastId = Shader.PropertyToID("_NmlHitLast");
                _hits = new Il2CppStructArray<Vector4>(Slots);
                _info = new Il2CppStructArray<Vector4>(Slots);
                _directions = new Il2CppStructArray<Vector4>(Slots);
                _initialized = true;
                // Uploads empty arrays so shaders start with no hits; a failure here or in any
                // earlier step leaves the module uninitialized.
                Reset();
                _harmony = new Harmony("GalriBex.Combat.GrassDisturbance");
                // OnFire and GunShot are both postfixes that lead to PushMuzzle, which merges the
                // two reports of one shot.
                Register(typeof(Gun), "OnFire", Type.EmptyTypes, "GunFired");
                Register(typeof(GunSFX), "GunShot", Type.EmptyTypes, "GunSfxFired");
                // This hook and the two below are installed as prefixes, so they run before the
                // original method.
                Register(typeof(ImpactProperties), "ReceiveAttack", new[] { typeof(global::Il2CppSLZ.Marrow.Combat.Attack) }, "ImpactReceived", prefix: true);
                Register(typeof(Projectile), "ExecuteEventCallback", new[] { typeof(global::Il2CppSLZ.Marrow.Combat.IAttackReceiver), typeof(UnityEngine.EventSystems.BaseEventData) }, "ProjectileImpact", prefix: true);
                Register(typeof(Il2CppSLZ.Bonelab.SimpleExplosionForce), "OnEnable", Type.EmptyTypes, "ExplosionEnabled", prefix: true);
            }
            catch (Exception e)
            {
                _initialized = false;
                ReportError(e);
            }
        }

        /// <summary>
        /// Finds an instance method with exactly the given parameter types and patches it with the
        /// named private static callback; a missing method is reported without stopping the
        /// remaining registrations.
        /// </summary>
        private static void Register(Type type, string method, Type[] arguments, string callback, bool prefix = false)
        {
            try
            {
                var original = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, arguments, null);
                if (original == null) throw new MissingMethodException(type.FullName, method);
                var handler = new global::HarmonyLib.HarmonyMethod(typeof(GrassDisturbance).GetMethod(callback, BindingFlags.Static | BindingFlags.NonPublic));
                _harmony.Patch(original, prefix?handler:null, prefix?null:handler);
            }
            catch (Exception e) { ReportError(e); }
        }

        /// <summary>
        /// _inLevel is cleared first, which makes Active false for the whole load.
        /// </summary>
        internal static void OnLevelLoading(LevelInfo _) { _inLevel = false; ResetSafely(); }
        /// <summary>
        /// Reset cleared _wasActive, so it is seeded here with the real state; otherwise the first
        /// deactivation would go undetected.
        /// </summary>
        internal static void OnLevelReady() { ResetSafely(); _inLevel = true; _wasActive = Active; }

        internal static void Update()
        {
            if (!_initialized) return;
            try
            {
                bool active = Active;
                // On the falling edge only, clears and re-uploads every slot, so the shader arrays
                // do not keep the last hits while the feature is off.
                if (_wasActive && !active) Reset();
                _wasActive = active;
                // The clock keeps advancing during a level even while inactive.
                if (_inLevel) Shader.SetGlobalFloat(_clockId, Time.time);
            }
            catch (Exception e) { ReportError(e); }
        }

        internal static void Shutdown()
        {
            _inLevel = false;
            ResetSafely();
            // Removes only the patches made under this Harmony id.
            try { if (_harmony != null) _harmony.UnpatchSelf(); }
            catch (Exception e) { ReportError(e); }
        }

        private static void ResetSafely()
        {
            if (!_initialized) return;
            try { Reset(); }
            catch (Exception e) { ReportError(e); }
        }

        /// <summary>
        /// Empties every slot, the throttle ring and both dedupe rings, zeroes all cursors, uploads
        /// the empty arrays and moves the last-hit time far into the past.
        /// </summary>
        private static void Reset()
        {
            for (int i = 0; i < Slots; i++)
            {
                _hits[i] = new Vector4(0, 0, 0, EmptyTime);
                _info[i] = Vector4.zero;
                _directions[i] = Vector4.zero;
            }
            for (int i = 0; i < PushesPerSecond; i++) PushTimes[i] = EmptyTime;
            Array.Clear(Contacts, 0, Contacts.Length);
            Array.Clear(Fires, 0, Fires.Length);
            _next = _nextPushTime = _nextContact = _nextFire = 0;
            _wasActive = false;
            Upload();
            Shader.SetGlobalFloat(_clockId, Time.time);
            Shader.SetGlobalFloat(_lastId, -100000f);
        }

        private static void Upload()
        {
            Shader.SetGlobalVectorArray(_hitsId, _hits);
            Shader.SetGlobalVectorArray(_infoId, _info);
            Shader.SetGlobalVectorArray(_directionsId, _directions);
        }

        /// <summary>
        /// Callers in this file use type 0 for impacts, 1 for muzzle blasts and 2 for explosions.
        /// The event is dropped if the feature is inactive, any input is non-finite or
        /// non-positive, the type is outside 0 to 2, the head position is unavailable, or the event
        /// is beyond 60 units.
        /// </summary>
        public static void Push(Vector3 position, float radius, float strength, int type, Vector3 direction)
        {
            try
            {
                if (!Active || type < 0 || type > 2 || !Finite(position) || !Finite(direction) || !float.IsFinite(radius) || radius <= 0 ||
                    !float.IsFinite(strength) || strength <= 0 || !GalriBexPlayer.TryGetHeadPosition(out var player) || !Finite(player) || (position - player).sqrMagnitude > MaxDistanceSquared)
                    return;
                // A non-finite multiplier counts as 1, and a negative one as 0. The product is
                // clamped to 0..2, e.g. 1.5 × 2 = 3 is stored as 2, while a multiplier of 0 gives
                // 0 and the push is dropped.
                float multiplier = _strengthMultiplier.Value; if (!float.IsFinite(multiplier)) multiplier = 1f;
                strength = Mathf.Clamp(strength * Mathf.Max(0f, multiplier), 0f, 2f);
                if (strength <= 0) return;
                // Game time is stored with the hit for the shader clock; unscaled time drives the
                // throttle, so the limit does not change with the time scale.
                float now = Time.time, realtime = Time.unscaledTime;
                // Hard limit of 60 pushes per second (gunfire, bullet impacts and explosions
                // can otherwise fire in a rapid burst).
                if (realtime - PushTimes[_nextPushTime] < 1f) return;
                // Only accepted pushes take a throttle entry. For example, after 60 pushes within
                // 0.5 s, the 61st meets an entry 0.5 s old and is dropped until that entry is a
                // full second old.
                PushTimes[_nextPushTime] = realtime;
                _nextPushTime = (_nextPushTime + 1) % PushesPerSecond;
                // Explosions carry no direction; for other types, Unity's normalized turns a
                // near-zero vector into zero.
                direction = type == 2 ? Vector3.zero : direction.normalized;
                _hits[_next] = new Vector4(position.x, position.y, position.z, now);
                // Explosion radius is capped at 8, e.g. a 12-unit explosion is stored as 8.
                _info[_next] = new Vector4(type == 2 ? Mathf.Min(radius, 8f) : radius, strength, type, 0);
                _directions[_next] = new Vector4(direction.x, direction.y, direction.z, 0);
                Shader.SetGlobalFloat(_lastId, now);
                _next = (_next + 1) % Slots;
                Upload();
                // _next has already moved on, so the slot just written is one back, e.g. _next 0
                // reads slot 15.
                if (_debugLog.Value) MelonLogger.Msg($"[GrassDisturbance] type {type} | position {position} | radius {_info[(_next + Slots - 1) % Slots].x:0.00}");
            }
            catch (Exception e) { ReportError(e); }
        }

        private static bool Finite(Vector3 value) { return float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z); }

        private static void GunFired(Gun __instance) { try { PushMuzzle(__instance, false); } catch (Exception e) { ReportError(e); } }
        private static void GunSfxFired(GunSFX __instance)
        {
            // The Gun is looked up among the sound component's parents; a missing one is rejected
            // inside PushMuzzle.
            try { if (Active && __instance) PushMuzzle(__instance.GetComponentInParent<Gun>(), true); }
            catch (Exception e) { ReportError(e); }
        }
        /// <summary>
        /// One shot can be reported by both OnFire and GunShot in the same frame. A report that
        /// finds a stamp from the other source for the same gun and frame clears that stamp and
        /// returns, so the pair yields one push. For example, OnFire on frame 100 stamps and
        /// pushes, then GunShot on frame 100 consumes the stamp and pushes nothing.
        /// </summary>
        private static void PushMuzzle(Gun gun, bool fromSfx)
        {
            if (!Active || !gun) return; var transform = gun.firePointTransform; if (!transform) return;
            int gunId = gun.GetInstanceID(), frame = Time.frameCount;
            for (int i = 0; i < Fires.Length; i++)
                if (Fires[i].GunId == gunId && Fires[i].Frame == frame && Fires[i].FromSfx != fromSfx) { Fires[i] = default; return; }
            Fires[_nextFire] = new FireStamp { GunId = gunId, Frame = frame, FromSfx = fromSfx };
            _nextFire = (_nextFire + 1) % Fires.Length;
            // A muzzle blast has radius 2, strength 0.6 and type 1, and points along the fire
            // point's forward axis.
            Push(transform.position, 2f, 0.6f, 1, transform.forward);
        }

        private static void ImpactReceived(Il2CppSLZ.Marrow.Combat.Attack __0)
        {
            try
            {
                // Only piercing attacks count, and they are handled while snow trails are active
                // even if grass disturbance is not.
                if ((Active || VisualFX.SnowTrails.IsActive) && __0 != null && __0.attackType == Il2CppSLZ.Marrow.Data.AttackType.Piercing) PushImpact(__0);
            }
            catch (Exception e) { ReportError(e); }
        }
        private static void ProjectileImpact(Projectile __instance)
        {
            try
            {
                // Passes the projectile's own attack, which may be null and is then ignored by
                // PushImpact.
                if ((Active || VisualFX.SnowTrails.IsActive) && __instance) PushImpact(__instance._attack);
            }
            catch (Exception e) { ReportError(e); }
        }
        private static void PushImpact(Il2CppSLZ.Marrow.Combat.Attack attack)
        {
            if (attack == null) return;
            Vector3 position = attack.origin; if (!Finite(position)) return;
            // The tolerance below is 1 mm squared, so the same attack reported by both impact
            // hooks in one frame stamps once.
            int frame = Time.frameCount; IntPtr attackPointer = attack.Pointer;
            for (int i = 0; i < Contacts.Length; i++)
                if (Contacts[i].Attack == attackPointer && Contacts[i].Frame == frame && (Contacts[i].Position - position).sqrMagnitude < 0.000001f) return;
            Contacts[_nextContact] = new ContactStamp { Attack = attackPointer, Position = position, Frame = frame };
            _nextContact = (_nextContact + 1) % Contacts.Length;
            // Snow trails are stamped whether or not grass disturbance is active; the grass push,
            // with radius 1.5, strength 1 and type 0, needs Active.
            VisualFX.SnowTrails.StampShot(position);
            if (Active) Push(position, 1.5f, 1f, 0, Vector3.zero);
        }
        private static void ExplosionEnabled(Il2CppSLZ.Bonelab.SimpleExplosionForce __instance)
        {
            // Uses the explosion's own radius at strength 1.5; Push rejects a non-positive radius
            // and caps larger ones at 8.
            try { if (Active && __instance) Push(__instance.transform.position, __instance.radius, 1.5f, 2, Vector3.zero); }
            catch (Exception e) { ReportError(e); }
        }

        /// <summary>
        /// Logs only the first failure from any hook or signal; later ones are silent.
        /// </summary>
        private static void ReportError(Exception e) { if (_errorLogged) return; _errorLogged = true; MelonLogger.Warning("[GrassDisturbance] Signal/hook failure (reported once): " + e.Message); }

        // Rejects only repeated events from one attack at the same position during the same engine update.
        private struct ContactStamp { internal IntPtr Attack; internal Vector3 Position; internal int Frame; }
        /// <summary>
        /// Ring of 64 impact stamps written at _nextContact.
        /// </summary>
        private static readonly ContactStamp[] Contacts = new ContactStamp[64];
        private struct FireStamp { internal int GunId, Frame; internal bool FromSfx; }
        /// <summary>
        /// Ring of 64 shot stamps written at _nextFire; a matched stamp is reset to default.
        /// </summary>
        private static readonly FireStamp[] Fires = new FireStamp[64];
    }
}
