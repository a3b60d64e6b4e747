/*
 * Tracks fired projectiles frame by frame, feeds their paths to the match recorder, and turns near
 * passes and hits into whiz sounds, impact sounds, screen pulses and suppression effects. A
 * Harmony postfix on Projectile.SetBulletObject calls Register, which keys a TrackedBullet by the
 * projectile's instance ID. Update then moves each record forward, raycasts the step just
 * travelled to find hits, and drops records whose projectile finished, went inactive or passed its
 * six-second expiry. ProjectileContact and ReceiveFusionHit bring contacts from outside the
 * polling loop into the same EmitContact path. Settings live in static fields that Init loads and
 * SavePrefs writes back.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using BoneLib;
using DalvoRo.Modules.Diagnostics;

namespace DalvoRo.Modules.BulletFX
{
    /// <summary>
    /// Independent module for enhanced combat sound effects and screen FX.
    /// </summary>
    internal static class BulletFXModule
    {
        // -------------------- 状态 --------------------
        private static readonly Dictionary<int, TrackedBullet> _bullets = new();
        /// <summary>
        /// Keys are collected here while iterating _bullets and removed afterwards, because
        /// removing from a Dictionary during foreach throws; the list is reused each frame rather
        /// than reallocated.
        /// </summary>
        private static readonly List<int> _removeBuffer = new();
        /// <summary>
        /// For shots not marked local, EmitContact asks this ledger whether a contact should
        /// produce feedback. It is cleared together with the tracking table.
        /// </summary>
        private static readonly BulletImpactLedger ImpactLedger = new();
        /// <summary>
        /// Shared across all bullets to space whiz sounds at least 0.05 s apart; starting at -1
        /// lets the first whiz through.
        /// </summary>
        private static float _lastWhizTime = -1f;
        /// <summary>
        /// Counts logged feedback failures so that only the first eight print a warning;
        /// OnSceneReady resets it.
        /// </summary>
        private static int _feedbackSamples;
        /// <summary>
        /// Each segment raycast starts this far behind the start point and runs this far past the
        /// end, so a step of length d is probed over d + 0.12.
        /// </summary>
        private const float ImpactProbeBackstep = 0.06f;
        /// <summary>
        /// Segment probing begins only once a bullet's accumulated travel reaches this value. At
        /// 0.1 per frame, the first step (0.1) is not probed and the second (0.2) is.
        /// </summary>
        private const float MinimumImpactProbeTravel = 0.18f;
        /// <summary>
        /// Length of the forward probe used when a bullet ends without a reported contact. It is
        /// also the travel within which a local shot ignores hits on the local rig.
        /// </summary>
        private const float DespawnImpactProbeDistance = 1.25f;
        private const float LocalShooterIgnoreDistance = 1.25f;
        /// <summary>
        /// A shot reported as local keeps that flag only if its muzzle is within this distance of
        /// the camera or either hand.
        /// </summary>
        private const float LocalShotOriginRadius = 2.25f;

        /// <summary>
        /// Per-projectile lifecycle record, owned by _bullets and updated in place each frame.
        /// </summary>
        private class TrackedBullet
        {
            internal Projectile Proj;
            internal Vector3 LastPos;
            /// <summary>
            /// Registration point; ProjectileContact uses it as the start of the contact segment
            /// instead of LastPos.
            /// </summary>
            internal Vector3 Muzzle;
            /// <summary>
            /// Unit direction of the latest movement, seeded from the projectile's own direction;
            /// the despawn forward probe follows it.
            /// </summary>
            internal Vector3 LastDir;
            /// <summary>
            /// Set to six seconds after registration or re-registration; past this the record is
            /// closed even if the projectile is still active.
            /// </summary>
            internal float ExpiresAt;
            /// <summary>
            /// Sum of per-frame step lengths since registration; reset to zero when a pooled
            /// projectile registers again.
            /// </summary>
            internal float Travelled;
            /// <summary>
            /// Limits each bullet to one near-miss check that passes the radius test.
            /// </summary>
            internal bool WhizPlayed;
            /// <summary>
            /// Local shots skip the whiz, skip the impact ledger, and make impact sounds only when
            /// OwnShotImpacts is set.
            /// </summary>
            internal bool IsLocalShot;
        }

        // -------------------- 设置 (MelonPreferences) --------------------
        private static MelonPreferences_Category _prefs;
        /// <summary>
        /// One preference entry per public setting field below, paired by name in Init and
        /// SavePrefs.
        /// </summary>
        private static MelonPreferences_Entry<bool> _pEnabled;
        private static MelonPreferences_Entry<bool> _pOwnImpacts;
        private static MelonPreferences_Entry<bool> _pVignette;
        private static MelonPreferences_Entry<bool> _pShake;
        private static MelonPreferences_Entry<bool> _pSuppression;
        private static MelonPreferences_Entry<bool> _pTinnitus;
        private static MelonPreferences_Entry<float> _pFalloffDist;
        private static MelonPreferences_Entry<float> _pWhizRadius;
        private static MelonPreferences_Entry<float> _pWhizVol;
        private static MelonPreferences_Entry<float> _pFXRadius;
        private static MelonPreferences_Entry<float> _pImpactVol;
        private static MelonPreferences_Entry<float> _pVignetteInt;
        private static MelonPreferences_Entry<float> _pDuration;
        private static MelonPreferences_Entry<float> _pShakeAmp;
        private static MelonPreferences_Entry<float> _pShakeCooldown;
        private static MelonPreferences_Entry<float> _pTinnitusVol;
        private static MelonPreferences_Entry<float> _pMuffleLevel;
        private static MelonPreferences_Entry<float> _pSuppDuration;
        private static MelonPreferences_Entry<float> _pSuppCooldown;
        private static MelonPreferences_Entry<float> _pSuppRadius;

        /// <summary>
        /// Live settings read by the module at runtime. Changing them in memory takes effect
        /// immediately; SavePrefs persists them.
        /// </summary>
        internal static bool Enabled = true;
        internal static bool OwnShotImpacts = true;
        internal static float ImpactVolume = 1.0f;
        internal static float FalloffDistance = 12f;

        internal static float WhizRadius = 2.0f;
        internal static float WhizVolume = 0.8f;

        internal static float FXRadius = 3f;
        internal static bool VignetteEnabled = true;
        internal static float VignetteIntensity = 0.75f;
        internal static float EffectDuration = 0.5f;
        internal static bool ShakeEnabled = true;
        internal static float ShakeAmplitude = 0.04f;
        internal static float ShakeCooldown = 60f;

        internal static bool SuppressionEnabled = true;
        internal static bool TinnitusEnabled = true;
        internal static float TinnitusVolume = 0.55f;
        internal static float MuffleLevel = 0.25f;
        internal static float SuppressionDuration = 4f;
        internal static float SuppressionCooldown = 120f;
        internal static float SuppressionRadius = 2.5f;

        // -------------------- 初始化 --------------------
        internal static void Init()
        {
            // Each entry is created with the field's current value as its default, so the
            // initializers above apply only when no stored value exists.
            _prefs = MelonPreferences.CreateCategory("GalriBex_SoundEnhancer_v2");

            _pEnabled = _prefs.CreateEntry("Enabled", Enabled);
            _pOwnImpacts = _prefs.CreateEntry("OwnShotImpacts", OwnShotImpacts);
            _pImpactVol = _prefs.CreateEntry("ImpactVolume", ImpactVolume);
            _pFalloffDist = _prefs.CreateEntry("FalloffDistance", FalloffDistance);
            _pWhizRadius = _prefs.CreateEntry("WhizRadius", WhizRadius);
            _pWhizVol = _prefs.CreateEntry("WhizVolume", WhizVolume);
            _pFXRadius = _prefs.CreateEntry("FXRadius", FXRadius);
            _pVignette = _prefs.CreateEntry("VignetteEnabled", VignetteEnabled);
            _pVignetteInt = _prefs.CreateEntry("VignetteIntensity", VignetteIntensity);
            _pDuration = _prefs.CreateEntry("EffectDuration", EffectDuration);
            _pShake = _prefs.CreateEntry("ShakeEnabled", ShakeEnabled);
            _pShakeAmp = _prefs.CreateEntry("ShakeAmplitude", ShakeAmplitude);
            _pShakeCooldown = _prefs.CreateEntry("ShakeCooldown", ShakeCooldown);
            _pSuppression = _prefs.CreateEntry("SuppressionEnabled", SuppressionEnabled);
            _pTinnitus = _prefs.CreateEntry("TinnitusEnabled", TinnitusEnabled);
            // Two entries use keys that differ from their field names. Renaming any key leaves the
            // old stored value unread and the default applies.
            _pTinnitusVol = _prefs.CreateEntry("TinnitusVolumeV2", TinnitusVolume);
            _pMuffleLevel = _prefs.CreateEntry("MuffleLevel", MuffleLevel);
            _pSuppDuration = _prefs.CreateEntry("SuppressionDuration", SuppressionDuration);
            _pSuppCooldown = _prefs.CreateEntry("SuppressionCooldownV2", SuppressionCooldown);
            _pSuppRadius = _prefs.CreateEntry("SuppressionRadius", SuppressionRadius);

            // The stored values are copied back into the fields, which from here on are the values
            // actually read.
            Enabled = _pEnabled.Value;
            OwnShotImpacts = _pOwnImpacts.Value;
            ImpactVolume = _pImpactVol.Value;
            FalloffDistance = _pFalloffDist.Value;
            WhizRadius = _pWhizRadius.Value;
            WhizVolume = _pWhizVol.Value;
            FXRadius = _pFXRadius.Value;
            VignetteEnabled = _pVignette.Value;
            VignetteIntensity = _pVignetteInt.Value;
            EffectDuration = _pDuration.Value;
            ShakeEnabled = _pShake.Value;
            ShakeAmplitude = _pShakeAmp.Value;
            ShakeCooldown = _pShakeCooldown.Value;
            SuppressionEnabled = _pSuppression.Value;
            TinnitusEnabled = _pTinnitus.Value;
            TinnitusVolume = _pTinnitusVol.Value;
            MuffleLevel = _pMuffleLevel.Value;
            SuppressionDuration = _pSuppDuration.Value;
            SuppressionCooldown = _pSuppCooldown.Value;
            SuppressionRadius = _pSuppRadius.Value;

            MelonLogger.Msg("[SoundEnhancer] Module initialized");
            // Do not create managed AudioSources during first config load. This
            // can run while Unity scene/audio setup is still sensitive; scene
            // readiness resets the playback pools after the world has loaded.
        }

        /// <summary>
        /// Writes every field into its entry and saves the category. It relies on Init having
        /// created the entries first.
        /// </summary>
        internal static void SavePrefs()
        {
            _pEnabled.Value = Enabled;
            _pOwnImpacts.Value = OwnShotImpacts;
            _pImpactVol.Value = ImpactVolume;
            _pFalloffDist.Value = FalloffDistance;
            _pWhizRadius.Value = WhizRadius;
            _pWhizVol.Value = WhizVolume;
            _pFXRadius.Value = FXRadius;
            _pVignette.Value = VignetteEnabled;
            _pVignetteInt.Value = VignetteIntensity;
            _pDuration.Value = EffectDuration;
            _pShake.Value = ShakeEnabled;
            _pShakeAmp.Value = ShakeAmplitude;
            _pShakeCooldown.Value = ShakeCooldown;
            _pSuppression.Value = SuppressionEnabled;
            _pTinnitus.Value = TinnitusEnabled;
            _pTinnitusVol.Value = TinnitusVolume;
            _pMuffleLevel.Value = MuffleLevel;
            _pSuppDuration.Value = SuppressionDuration;
            _pSuppCooldown.Value = SuppressionCooldown;
            _pSuppRadius.Value = SuppressionRadius;
            _prefs.SaveToFile(false);
        }

        /// <summary>
        /// Clears all tracked bullets without completing their recorder traces, resets the dedupe
        /// ledger, the whiz throttle and the failure-log counter, then resets the effect modules.
        /// </summary>
        internal static void OnSceneReady()
        {
            _bullets.Clear();
            ImpactLedger.Clear();
            _lastWhizTime = -1f;
            _feedbackSamples = 0;
            AudioFX.ResetRuntime();
            SuppressionFX.Reset();
            ScreenFX.ClearAllEffects();
            ScreenFX.RequestRebuild();
        }

        /// <summary>
        /// Turning the mod off drops tracking and audio state. Turning it off or entering cinematic
        /// mode also clears suppression and screen effects, so cinematic mode alone keeps tracking
        /// bullets.
        /// </summary>
        internal static void OnRuntimeSettingsChanged()
        {
            if (!GalriBexRuntime.ModEnabled)
            {
                _bullets.Clear();
                ImpactLedger.Clear();
                AudioFX.ResetRuntime();
            }

            if (!GalriBexRuntime.ModEnabled || GalriBexRuntime.CinematicMode)
            {
                SuppressionFX.Reset();
                ScreenFX.ClearAllEffects();
            }
        }

        // -------------------- 子弹注册 --------------------
        internal static void Register(
            Projectile proj,
            bool isLocalShot,
            Transform startTransform = null)
        {
            // Registers or refreshes the tracking record for a projectile, returning early when
            // the mod is off or the projectile is null.
            if (!GalriBexRuntime.ModEnabled || proj == null) return;
            Vector3 muzzle = startTransform != null ? startTransform.position : proj.transform.position;
            // A non-finite muzzle is rejected before any trace or record is created.
            if (!Finite(muzzle)) return;
            // A shot marked local from the trigger proxy is downgraded to remote when the muzzle
            // is not near the local camera or hands.
            bool localMuzzle = isLocalShot && IsNearLocalRig(muzzle);

            int id = proj.GetInstanceID();
            // The recorder trace starts before the duplicate check, so a repeat registration also
            // restarts the trace.
            MatchRecordModule.BeginProjectileTrace(id, muzzle, localMuzzle);
            // A pooled projectile registering again reuses its record: position, direction,
            // travel, expiry and the whiz flag are all reset as for a fresh shot.
            if (_bullets.TryGetValue(id, out TrackedBullet bt))
            {
                // Unity may pool projectiles. If Prefix and SetBulletObject observe
                // the same revival, keep one lifecycle record and refresh it.
                bt.LastPos = muzzle;
                bt.Muzzle = muzzle;
                bt.ExpiresAt = GalriBexClock.Now + 6.0f;
                bt.LastDir = ResolveProjectileDirection(proj);
                bt.Travelled = 0f;
                bt.WhizPlayed = false;
                bt.IsLocalShot = localMuzzle;
                return;
            }

            Vector3 lastDir = ResolveProjectileDirection(proj);

            // 上限保护
            if (_bullets.Count >= 512) return;

            _bullets[id] = new TrackedBullet
            {
                Proj = proj,
                LastPos = muzzle,
                Muzzle = muzzle,
                ExpiresAt = GalriBexClock.Now + 6.0f,
                LastDir = lastDir,
                Travelled = 0f,
                WhizPlayed = false,
                IsLocalShot = localMuzzle
            };
        }

        // -------------------- 主轮询 --------------------
        internal static void Update()
        {
            // Effect modules advance even when Enabled is off, so running effects keep updating.
            if (!GalriBexRuntime.ModEnabled) return;
            AudioFX.Update();
            ScreenFX.Update();
            SuppressionFX.Update();
            // With feedback disabled or no camera, positions are still recorded but no sounds or
            // effects are emitted.
            if (!Enabled)
            {
                UpdateReplayProjectilesOnly();
                return;
            }
            if (_bullets.Count == 0) return;

            Camera mainCam = GalriBexPlayer.MainCamera;
            if (mainCam == null)
            {
                UpdateReplayProjectilesOnly();
                return;
            }

            Vector3 playerPos = mainCam.transform.position;

            _removeBuffer.Clear();

            foreach (var kvp in _bullets)
            {
                TrackedBullet bt = kvp.Value;

                // A record ends when its projectile is destroyed, deactivated, marked finished, or
                // past ExpiresAt.
                if (bt.Proj == null || !bt.Proj.gameObject.activeInHierarchy
                    || bt.Proj.isFinished || GalriBexClock.Now > bt.ExpiresAt)
                {
                    _removeBuffer.Add(kvp.Key);
                    Vector3 finalPos = bt.LastPos;
                    // No hit was seen while moving, so a short probe ahead along the last
                    // direction looks for what it struck; if that finds nothing, the trace ends at
                    // the last position with no impact.
                    bool hasFinalImpact = TryResolveForwardImpact(bt, out Vector3 forwardImpactPos);
                    if (hasFinalImpact) finalPos = forwardImpactPos;
                    MatchRecordModule.CompleteProjectileTrace(kvp.Key, finalPos, hasFinalImpact);
                    if (hasFinalImpact)
                        EmitContact(bt, bt.LastPos, finalPos, playerPos, fusion: false);
                    continue;
                }

                Vector3 currPos = bt.Proj.transform.position;
                MatchRecordModule.RecordProjectilePoint(kvp.Key, currPos);
                Vector3 step = currPos - bt.LastPos;
                float distance = step.magnitude;
                // Steps of 0.001 or less leave Travelled and LastDir unchanged, but the near-miss
                // check and LastPos update below still run.
                if (distance > 0.001f)
                {
                    Vector3 dir = step / distance;
                    bt.Travelled += distance;
                    bt.LastDir = dir;
                    // The step just taken is raycast from the previous position. A hit ends
                    // tracking at the hit point and emits contact feedback for that same segment.
                    if (bt.Travelled >= MinimumImpactProbeTravel &&
                        TryResolveSegmentImpact(
                            bt.Proj,
                            bt.LastPos,
                            dir,
                            distance,
                            out Vector3 impactPos))
                    {
                        _removeBuffer.Add(kvp.Key);
                        MatchRecordModule.CompleteProjectileTrace(kvp.Key, impactPos, true);
                        EmitContact(bt, bt.LastPos, impactPos, playerPos, fusion: false);
                        continue;
                    }
                }

                // Only reached when no impact was found this frame; the near-miss test uses the
                // same segment the bullet just covered.
                NotifyNearMiss(bt, bt.LastPos, currPos, playerPos);
                bt.LastPos = currPos;
            }

            // Deferred removal, because _bullets cannot be modified during the loop above.
            foreach (var key in _removeBuffer)
                _bullets.Remove(key);
        }

        /// <summary>
        /// Applies the same lifetime rules and recording as Update but emits no feedback. Direction
        /// updates use the same 0.001 length threshold, expressed as a squared value.
        /// </summary>
        private static void UpdateReplayProjectilesOnly()
        {
            if (_bullets.Count == 0) return;
            _removeBuffer.Clear();
            foreach (var kvp in _bullets)
            {
                TrackedBullet bt = kvp.Value;
                if (bt.Proj == null || !bt.Proj.gameObject.activeInHierarchy
                    || bt.Proj.isFinished || GalriBexClock.Now > bt.ExpiresAt)
                {
                    Vector3 finalPos = bt.LastPos;
                    bool hasFinalImpact = TryResolveForwardImpact(bt, out Vector3 forwardImpactPos);
                    if (hasFinalImpact) finalPos = forwardImpactPos;
                    MatchRecordModule.CompleteProjectileTrace(kvp.Key, finalPos, hasFinalImpact);
                    _removeBuffer.Add(kvp.Key);
                    continue;
                }

                Vector3 currPos = bt.Proj.transform.position;
                MatchRecordModule.RecordProjectilePoint(kvp.Key, currPos);
                Vector3 displacement = currPos - bt.LastPos;
                if (displacement.sqrMagnitude > 0.000001f)
                    bt.LastDir = displacement.normalized;
                bt.LastPos = currPos;
            }

            foreach (var key in _removeBuffer)
                _bullets.Remove(key);
        }

        internal static void LateUpdate()
        {
            ScreenFX.LateUpdate();
        }

        // -------------------- SDK 接触事件 --------------------
        internal static void ProjectileContact(Projectile projectile)
        {
            // Handles a contact reported by the projectile itself; feedback exceptions are counted
            // and logged instead of propagating.
            if (!GalriBexRuntime.ModEnabled || projectile == null) return;
            try
            {
                Attack attack = projectile._attack;
                // Only piercing attacks with a finite origin are handled; others leave the record
                // to Update.
                if (attack == null ||
                    attack.attackType != AttackType.Piercing ||
                    !Finite(attack.origin)) return;

                // Only tracked bullets are handled. Removing the record here means Update will not
                // probe or complete the trace again.
                if (!_bullets.TryGetValue(projectile.GetInstanceID(), out TrackedBullet bt))
                    return;
                _bullets.Remove(projectile.GetInstanceID());
                // The trace completes at the attack origin even when feedback is disabled or there
                // is no camera; feedback needs both.
                MatchRecordModule.CompleteProjectileTrace(
                    projectile.GetInstanceID(), attack.origin, true);
                Camera cam = GalriBexPlayer.MainCamera;
                if (!Enabled || cam == null) return;
                EmitContact(bt, bt.Muzzle, attack.origin, cam.transform.position, fusion: false);
            }
            catch (Exception ex)
            {
                ReportFeedbackFailure(ex);
            }
        }

        /// <summary>
        /// Turns an incoming Attack into contact feedback when it is a positive, finite piercing
        /// hit landing within 4 units of the camera (16 is that distance squared).
        /// </summary>
        internal static void ReceiveFusionHit(Attack attack)
        {
            if (!GalriBexRuntime.ModEnabled || !Enabled || attack == null ||
                !float.IsFinite(attack.damage) || attack.damage <= 0f ||
                attack.attackType != AttackType.Piercing) return;
            try
            {
                Camera cam = GalriBexPlayer.MainCamera;
                if (cam == null || !Finite(attack.origin) ||
                    !Finite(attack.direction)) return;
                Vector3 head = cam.transform.position;
                if ((head - attack.origin).sqrMagnitude > 16f) return;
                Vector3 direction = attack.direction.sqrMagnitude > 0.000001f
                    ? attack.direction.normalized : Vector3.zero;
                // A throwaway record marks the hit as remote and unwhizzed. The segment starts 4
                // units back along the attack direction so the near-miss test covers the approach;
                // with a zero direction, start equals end and no whiz is tested.
                EmitContact(new TrackedBullet { LastDir = direction },
                    attack.origin - direction * 4f, attack.origin, head, true);
            }
            catch (Exception ex)
            {
                ReportFeedbackFailure(ex);
            }
        }

        /// <summary>
        /// Shared feedback path for polled hits, reported contacts and external hits.
        /// </summary>
        private static void EmitContact(TrackedBullet bullet, Vector3 start, Vector3 end,
            Vector3 head, bool fusion)
        {
            Vector3 travel = end - start;
            // Remote contacts go through the ledger, which can drop repeats; local contacts always
            // proceed.
            if (!bullet.IsLocalShot &&
                !ImpactLedger.ShouldEmit(GalriBexClock.Now,
                new System.Numerics.Vector3(end.x, end.y, end.z),
                new System.Numerics.Vector3(travel.x, travel.y, travel.z), fusion)) return;
            NotifyNearMiss(bullet, start, end, head);
            // Remote impacts always trigger; local ones trigger only when OwnShotImpacts is set.
            // The intensity distance is measured from the listener's head to the impact point.
            if (!bullet.IsLocalShot || OwnShotImpacts)
                TriggerImpact(end, Vector3.Distance(head, end), bullet.IsLocalShot);
            Diagnostics.PerformanceDiagnostics.Increment(
                fusion ? "bulletfx.fusion_hit_feedback" : "bulletfx.native_contact_feedback");
        }

        /// <summary>
        /// Plays at most one whiz per remote bullet whose segment passes within WhizRadius of the
        /// head, and triggers a short visual suppression.
        /// </summary>
        private static void NotifyNearMiss(TrackedBullet bullet,
            Vector3 start, Vector3 end, Vector3 head)
        {
            if (bullet.WhizPlayed || bullet.IsLocalShot ||
                (end - start).sqrMagnitude < 0.000001f) return;
            // Example: head at (0,1,0) and segment (-5,0,0)→(5,0,0) give closest (0,0,0) and miss
            // 1. With radius 2, closeness is 0.5 and suppression is 0.675.
            Vector3 closest = ClosestPointOnSegment(head, start, end);
            float miss = Vector3.Distance(head, closest);
            if (miss > WhizRadius) return;
            // The flag is set before the throttle check, so a bullet blocked by the 0.05 s
            // throttle never whizzes later.
            bullet.WhizPlayed = true;
            if (GalriBexClock.Now - _lastWhizTime > 0.05f)
            {
                _lastWhizTime = GalriBexClock.Now;
                AudioFX.PlayWhiz(closest);
                float closeness = 1f - Mathf.Clamp01(miss / Mathf.Max(WhizRadius, 0.1f));
                // Near misses create brief visual suppression even at a safe distance.
                DalvoRo.Modules.VisualFX.VisualFXModule.OnSuppressed(0.45f + 0.45f * closeness);
            }
        }

        private static bool Finite(Vector3 v)
        {
            return float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z);
        }

        /// <summary>
        /// Every failure is counted in diagnostics, but only the first eight since the last scene
        /// reset are logged.
        /// </summary>
        private static void ReportFeedbackFailure(Exception error)
        {
            Diagnostics.PerformanceDiagnostics.Increment("bulletfx.feedback_failed");
            if (_feedbackSamples++ < 8)
                MelonLogger.Warning("[SoundEnhancer] Contact feedback failed: " + error.Message);
        }

        /// <summary>
        /// Plays the impact sound at any distance. Inside FXRadius it adds a screen pulse and a
        /// neural reaction, and inside SuppressionRadius a vision jam, each scaled up as the impact
        /// gets closer.
        /// </summary>
        private static void TriggerImpact(Vector3 pos, float dist, bool isLocalShot)
        {
            // 音效
            AudioFX.PlayImpact(pos, dist);

            // 屏幕 FX
            if (dist <= FXRadius)
            {
                // Example: dist 1.5 with FXRadius 3 gives strength 0.5, Pulse(0.7) and
                // OnSuppressed(0.625). With SuppressionRadius 2.5, suppression is 0.4 and Trigger
                // receives 0.7.
                float strength = 1f - Mathf.Clamp01(dist / FXRadius);
                ScreenFX.Pulse(0.4f + 0.6f * strength);
                // Close hits trigger shared neural reaction without idle body shake.
                DalvoRo.Modules.VisualFX.VisualFXModule.OnSuppressed(0.35f + 0.55f * strength);
            }

            // Suppression (jam vision) — radius-gated so distant shots from other
            // players never affect the local player.
            if (dist <= SuppressionRadius)
            {
                float suppression = 1f - Mathf.Clamp01(dist / Mathf.Max(SuppressionRadius, 0.1f));
                SuppressionFX.Trigger(0.5f + 0.5f * suppression);
            }
        }

        /// <summary>
        /// Projects p onto segment ab and clamps the parameter to [0,1], so points beyond either
        /// end map to that end. Segments shorter than 0.01 return a.
        /// </summary>
        private static Vector3 ClosestPointOnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float sqrLen = ab.sqrMagnitude;
            if (sqrLen < 0.0001f) return a;

            float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / sqrLen);
            return a + ab * t;
        }

        /// <summary>
        /// Prefers the projectile's stored direction when it is finite and non-zero, then its
        /// transform's forward vector. If access throws, it falls back to world forward.
        /// </summary>
        private static Vector3 ResolveProjectileDirection(Projectile proj)
        {
            try
            {
                if (proj != null && proj.transform != null)
                {
                    if (Finite(proj._direction) && proj._direction.sqrMagnitude > 0.000001f)
                        return proj._direction.normalized;
                    return proj.transform.forward;
                }
            }
            catch
            {
                // Projectile direction fallback must never affect shooting.
            }

            return Vector3.forward;
        }


        /// <summary>
        /// True when the position is within LocalShotOriginRadius of the camera or either hand. Any
        /// exception counts as near, so the shot stays local.
        /// </summary>
        private static bool IsNearLocalRig(Vector3 position)
        {
            try
            {
                // Only a real nearby shooter owns its muzzle effect.
                float distanceSq = LocalShotOriginRadius * LocalShotOriginRadius;
                Camera playerCam = GalriBexPlayer.MainCamera;
                if (playerCam != null &&
                    (position - playerCam.transform.position).sqrMagnitude <= distanceSq)
                    return true;

                PhysicsRig rig = BoneLib.Player.PhysicsRig;
                if (rig != null)
                {
                    if (rig.leftHand != null &&
                        (position - rig.leftHand.transform.position).sqrMagnitude <= distanceSq)
                        return true;
                    if (rig.rightHand != null &&
                        (position - rig.rightHand.transform.position).sqrMagnitude <= distanceSq)
                        return true;
                }
            }
            catch
            {
                // If rig lookup fails, keep existing FX behavior.
                return true;
            }

            return false;
        }

        /// <summary>
        /// Probes DespawnImpactProbeDistance ahead of the last position. Needs a stored direction
        /// of length at least 0.1.
        /// </summary>
        private static bool TryResolveForwardImpact(TrackedBullet bullet, out Vector3 impactPos)
        {
            impactPos = default;
            if (bullet == null || bullet.LastDir.sqrMagnitude < 0.01f) return false;

            Vector3 dir = bullet.LastDir.normalized;
            return TryResolveSegmentImpact(
                bullet.Proj,
                bullet.LastPos,
                dir,
                DespawnImpactProbeDistance,
                out impactPos);
        }

        /// <summary>
        /// Raycasts one segment, including triggers, and returns the nearest hit that is not the
        /// projectile itself, not the local rig near a local muzzle, and not a trigger unless that
        /// trigger belongs to a body or corpse.
        /// </summary>
        private static bool TryResolveSegmentImpact(
            Projectile proj,
            Vector3 start,
            Vector3 dir,
            float distance,
            out Vector3 impactPos)
        {
            impactPos = default;
            // Segments of 0.01 or shorter, or directions shorter than 0.1, are not probed.
            if (distance <= 0.01f || dir.sqrMagnitude < 0.01f) return false;

            Vector3 probeStart = start - dir * ImpactProbeBackstep;
            float probeDistance = distance + ImpactProbeBackstep * 2f;
            RaycastHit[] hits = Physics.RaycastAll(
                probeStart,
                dir,
                probeDistance,
                Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Collide);
            if (hits == null || hits.Length == 0) return false;

            // Hits are sorted by distance so the first hit that passes the filters is the nearest
            // one.
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

            foreach (RaycastHit hit in hits)
            {
                if (hit.transform == null) continue;
                if (proj != null && hit.transform.IsChildOf(proj.transform)) continue;
                if (ShouldIgnoreOwnMuzzleHit(proj, hit.transform, start)) continue;
                if (hit.collider != null && hit.collider.isTrigger && !IsBodyOrCorpseHit(hit.transform)) continue;

                impactPos = hit.point;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Skips hits on the local player's rig only for local shots that have not yet travelled
        /// past DespawnImpactProbeDistance, so the shooter's own body near the muzzle does not
        /// count as an impact.
        /// </summary>
        private static bool ShouldIgnoreOwnMuzzleHit(
            Projectile proj,
            Transform hitTransform,
            Vector3 probeStart)
        {
            if (proj == null || hitTransform == null) return false;

            TrackedBullet bullet = null;
            try
            {
                _bullets.TryGetValue(proj.GetInstanceID(), out bullet);
            }
            catch
            {
                bullet = null;
            }

            // Bullets with no record, including those already removed by ProjectileContact, are
            // never filtered here.
            if (bullet == null || !bullet.IsLocalShot) return false;
            if (bullet.Travelled > DespawnImpactProbeDistance) return false;

            try
            {
                RigManager rigManager = BoneLib.Player.RigManager;
                return rigManager != null && hitTransform.IsChildOf(rigManager.transform);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Walks from the hit transform up through at most ten ancestors, including itself, and
        /// matches body tokens in object names or body-related words in component type names. Read
        /// failures count as no match.
        /// </summary>
        private static bool IsBodyOrCorpseHit(Transform hitTransform)
        {
            if (hitTransform == null) return false;

            try
            {
                Transform cursor = hitTransform;
                for (int depth = 0; cursor != null && depth < 10; depth++, cursor = cursor.parent)
                {
                    string name = cursor.name ?? "";
                    if (ContainsBodyToken(name)) return true;

                    Component[] components = cursor.GetComponents<Component>();
                    for (int i = 0; i < components.Length; i++)
                    {
                        Component component = components[i];
                        if (component == null) continue;

                        string typeName = component.GetType().Name ?? "";
                        if (ContainsBodyToken(typeName) ||
                            typeName.IndexOf("RigManager", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            typeName.IndexOf("DamageReceiver", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            typeName.IndexOf("Health", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            return true;
                        }
                    }
                }
            }
            catch
            {
                // Collider metadata is optional. If it cannot be read, keep the
                // normal hit handling instead of suppressing a possible impact.
            }

            return false;
        }

        /// <summary>
        /// Case-insensitive substring match, so any name containing a token anywhere counts. Null,
        /// empty or whitespace input never matches.
        /// </summary>
        private static bool ContainsBodyToken(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            return value.IndexOf("corpse", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("dead", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("avatar", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("pelvis", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("spine", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("chest", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("thorax", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("head", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("arm", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("leg", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("hand", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("foot", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }

    // -------------------- 仅补子弹注册用的补丁 --------------------
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.SetBulletObject))]
    internal static class ProjectileFiredPatch
    {
        /// <summary>
        /// Registers every bullet set up by the game, passing the spawn transform so the muzzle is
        /// where the shot began.
        /// </summary>
        public static void Postfix(Projectile __instance, TriggerRefProxy proxy, Transform startTransform)
        {
            if (!GalriBexRuntime.ModEnabled) return;
            BulletFXModule.Register(__instance, IsLocalPlayerShot(proxy), startTransform);
        }

        /// <summary>
        /// False only for non-player triggers, or when a shooter rig is found and differs from the
        /// local rig. A missing local rig, root or shooter rig, or an exception, counts as local.
        /// </summary>
        private static bool IsLocalPlayerShot(TriggerRefProxy proxy)
        {
            try
            {
                if (proxy == null || proxy.triggerType != TriggerRefProxy.TriggerType.Player)
                    return false;

                RigManager localRig = BoneLib.Player.RigManager;
                if (localRig == null || proxy.root == null) return true;

                // The shot is local when the proxy's root belongs to the local rig.
                RigManager shooterRig = proxy.root.GetComponentInParent<RigManager>();
                if (shooterRig == null) return true;
                return shooterRig == localRig;
            }
            catch (Exception)
            {
                return true;
            }
        }
    }

}
