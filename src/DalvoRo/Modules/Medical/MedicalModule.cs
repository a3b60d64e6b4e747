/*
 * Tracks the local player's medical condition alongside the game's own health. Hits arrive through
 * a Harmony postfix on PlayerDamageReceiver.ReceiveAttack, through the Player_Health damage event
 * as a fallback, or through networked calls. Each path normalizes the hit and passes it to the
 * private ApplyDamage, which updates one lazily created MedicalProfile. Update advances that
 * profile every frame and pushes its state to screen, visual and audio feedback and to the
 * incapacitation muffle. Lifecycle calls reset the profile, renew the treatment life id and open a
 * short window in which native deaths are ignored. Treatment requests are gated by flags, supplies
 * and alliance before reaching the profile.
 */
using DalvoRo;
using System;
using System.Linq;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using UnityEngine;
using MelonLoader;
using HarmonyLib;
using DalvoRo.Modules.Admin;
using DalvoRo.Modules.Combat;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.Milsim;
using DalvoRo.Modules.BulletFX;
using DalvoRo.Modules.VisualFX;

namespace DalvoRo.Modules.Medical
{
    // GalriBex medical player observer. Native Player_Health remains the runtime
    // truth; this module classifies damage, tracks regional status, mirrors the
    // local lifecycle, drives feedback, and owns collapse/bleedout/treatment flow.
    internal static class MedicalModule
    {
        internal const string ModuleVersion = "0.3.0";
        // ============================================================
        // Lifecycle
        // ============================================================
        internal static bool Enabled = true;
        /// <summary>
        /// Gates all three real-damage intake paths. Training shots go straight to ApplyDamage,
        /// which checks only ModEnabled and Enabled, so they still land when this is false.
        /// </summary>
        internal static bool RealDamageIntakeEnabled = true;
        /// <summary>
        /// Controls only the per-hit MelonLogger lines. The telemetry event written inside
        /// ApplyDamage is sent either way.
        /// </summary>
        internal static bool LogRealDamage = true;
        /// <summary>
        /// In this class it is read only by GetGameplayControlLine, which picks the status text
        /// shown when enforcement is off.
        /// </summary>
        internal static bool EnforceMedicalDeath = true;
        internal static bool EnforceIncapacitation = true;
        /// <summary>
        /// Together with ModEnabled, Enabled, EnforceIncapacitation and the cinematic mode, this
        /// decides whether UpdateIncapacitationFeedback turns on the muffle.
        /// </summary>
        internal static bool IncapacitationMuffle = true;
        internal static bool BlockManualGetUp = true;
        /// <summary>
        /// When false, arm handling jitter is not applied and LocalMovementHardBlocked reports
        /// false, even for a dead or downed player.
        /// </summary>
        internal static bool EnforceMovementPenalties = true;
        /// <summary>
        /// This one settings instance is shared by profile updates, feedback and treatment gating.
        /// The admin, session, host and single-value setters all write into it, so the last caller
        /// wins until LoadPrefs restores the stored values.
        /// </summary>
        private static readonly MedicalSettings Settings = new();
        /// <summary>
        /// Created on first use by EnsureLocalProfile and never replaced afterwards. Every reset
        /// path calls Reset on this same object instead of building a new one.
        /// </summary>
        private static MedicalProfile _localProfile;
        private static string _lastRealDamageLine = "No real damage received yet";
        private static string _lastGameplayControlLine = "No medical gameplay control applied yet";
        /// <summary>
        /// Last arm handling scale actually applied to each hand, where 1 means no penalty. The
        /// handling status line shows these values, and ResetHandlingScalars puts them back to 1
        /// whenever penalties stop applying.
        /// </summary>
        private static float _lastLeftHandlingScalarApplied = 1f;
        private static float _lastRightHandlingScalarApplied = 1f;
        /// <summary>
        /// Most recent networked attacker, recorded only from hits with positive damage and a
        /// nonzero id. RecordLifecycleDeath credits this attacker if the hit is recent enough, then
        /// clears all three fields.
        /// </summary>
        private static ulong _lastFusionAttackerPlatformId;
        private static string _lastFusionAttackerName = "";
        private static float _lastFusionAttackAt = -1f;
        /// <summary>
        /// Clock time before which AdoptNativeLifecycleDeath drops native deaths. The value -1
        /// means no grace window is open.
        /// </summary>
        private static float _ignoreNativeDeathUntil = -1f;
        /// <summary>
        /// Holds a fresh GUID in "N" form, which is 32 hex digits. It is renewed on every reset,
        /// scene load, rebuild and completed respawn, and each renewal also requests a network
        /// heartbeat.
        /// </summary>
        internal static string TreatmentLifeId { get; private set; } = System.Guid.NewGuid().ToString("N");
        /// <summary>
        /// At death, a networked hit older than this many seconds no longer earns kill credit.
        /// </summary>
        private const float KillAttributionSeconds = 30f;
        /// <summary>
        /// Length of the window after a rebuild, reset or completed respawn during which native
        /// deaths are ignored.
        /// </summary>
        private const float RespawnDeathGraceSeconds = 2f;

        /// <summary>
        /// Persisted mirrors of the flags and settings above. LoadPrefs copies them in, and
        /// SavePrefs writes them back and flushes the file.
        /// </summary>
        private static MelonPreferences_Category _prefs;
        private static MelonPreferences_Entry<bool> _pEnabled;
        private static MelonPreferences_Entry<bool> _pRealDamageIntakeEnabled;
        private static MelonPreferences_Entry<bool> _pLogRealDamage;
        private static MelonPreferences_Entry<bool> _pEnforceMedicalDeath;
        private static MelonPreferences_Entry<bool> _pEnforceIncapacitation;
        private static MelonPreferences_Entry<bool> _pIncapacitationMuffle;
        private static MelonPreferences_Entry<bool> _pBlockManualGetUp;
        private static MelonPreferences_Entry<bool> _pEnforceMovementPenalties;
        private static MelonPreferences_Entry<bool> _pHeadshotsInstantKill;
        private static MelonPreferences_Entry<bool> _pAllowTreatAnyone;
        private static MelonPreferences_Entry<float> _pIncapacitatedSeconds;
        private static MelonPreferences_Entry<float> _pDeadSeconds;
        private static MelonPreferences_Entry<float> _pBleedoutScale;
        private static MelonPreferences_Entry<float> _pChestDeathTrauma;
        private static MelonPreferences_Entry<float> _pChestIncapacitatedTrauma;
        private static MelonPreferences_Entry<float> _pTreatmentRangeMeters;
        private static MelonPreferences_Entry<float> _pTreatmentMoveCancelMeters;

        /// <summary>
        /// Counts every real hit handled by any intake path, including hits that ApplyDamage
        /// rejects. It also numbers the last-damage status line.
        /// </summary>
        private static int _realDamageCount;
        /// <summary>
        /// Player_Health cached from the body channel. ResetGameplayControlState clears it, so it
        /// is looked up again after resets.
        /// </summary>
        private static Player_Health _localPlayerHealth;
        private static bool _damageEventRegistered;
        /// <summary>
        /// When registration fails, the damage event listener is retried every 2 unscaled seconds.
        /// </summary>
        private const float EventRegistrationRetrySeconds = 2f;
        private static float _nextEventRegistrationAttemptAt;
        /// <summary>
        /// The body-part hook is tried once per run. If that attempt fails, only the event fallback
        /// remains.
        /// </summary>
        private static bool _bodyPartHookAttempted;
        private static bool _bodyPartHookRegistered;
        private static Harmony _bodyPartHarmony;
        /// <summary>
        /// Guards TryRegisterHandlingHook so that it runs only once, whether delegation succeeds or
        /// fails.
        /// </summary>
        private static bool _gameplayHookAttempted;
        private static Player_Health.PlayerDamageReceived _damageReceivedCallback;

        /// <summary>
        /// Never returns null, because it creates the profile on first read.
        /// </summary>
        internal static MedicalProfile LocalProfile
        {
            get
            {
                EnsureLocalProfile();
                return _localProfile;
            }
        }

        /// <summary>
        /// Unlike LocalProfile, this does not create the profile. Before the first profile exists
        /// it reports false. It is true in the Dead, Respawning and Incapacitated states, provided
        /// every enable flag is on.
        /// </summary>
        internal static bool LocalMovementHardBlocked
        {
            get
            {
                if (!GalriBexRuntime.ModEnabled || !Enabled || !EnforceMovementPenalties || _localProfile == null)
                    return false;
                MedicalState state = _localProfile.State;
                return state == MedicalState.Dead || state == MedicalState.Respawning || state == MedicalState.Incapacitated;
            }
        }

        /// <summary>
        /// True for the same three down states as LocalMovementHardBlocked, but it ignores all the
        /// enable flags.
        /// </summary>
        internal static bool NeedsStatusRefresh
        {
            get
            {
                EnsureLocalProfile();
                return _localProfile.State is MedicalState.Incapacitated or MedicalState.Dead or MedicalState.Respawning;
            }
        }
        /// <summary>
        /// Fixed value. It is separate from Settings.TreatmentRangeMeters, which is kept between 1
        /// and 12.
        /// </summary>
        internal const float PatientAccessRangeMeters = 2f;

        /// <summary>
        /// Each entry is created with the current in-code default, so a first run writes those
        /// defaults. LoadPrefs then overwrites the fields with whatever was stored. The hooks and
        /// the menu are set up only after the settings are final.
        /// </summary>
        internal static void Init()
        {
            _prefs = MelonPreferences.CreateCategory("GalriBex_Medical");
            _pEnabled = _prefs.CreateEntry("Enabled", Enabled);
            _pRealDamageIntakeEnabled = _prefs.CreateEntry("RealDamageIntakeEnabled", RealDamageIntakeEnabled);
            _pLogRealDamage = _prefs.CreateEntry("LogRealDamage", LogRealDamage);
            _pEnforceMedicalDeath = _prefs.CreateEntry("EnforceMedicalDeath", EnforceMedicalDeath);
            _pEnforceIncapacitation = _prefs.CreateEntry("EnforceIncapacitation", EnforceIncapacitation);
            _pIncapacitationMuffle = _prefs.CreateEntry("IncapacitationMuffle", IncapacitationMuffle);
            _pBlockManualGetUp = _prefs.CreateEntry("BlockManualGetUp", BlockManualGetUp);
            _pEnforceMovementPenalties = _prefs.CreateEntry("EnforceMovementPenalties", EnforceMovementPenalties);
            _pHeadshotsInstantKill = _prefs.CreateEntry("HeadshotsInstantKill", Settings.HeadshotsInstantKill);
            _pAllowTreatAnyone = _prefs.CreateEntry("AllowTreatAnyone", Settings.AllowTreatAnyone);
            _pIncapacitatedSeconds = _prefs.CreateEntry("IncapacitatedSeconds", Settings.IncapacitatedSeconds);
            _pDeadSeconds = _prefs.CreateEntry("DeadSeconds", Settings.DeadSeconds);
            _pBleedoutScale = _prefs.CreateEntry("BleedoutScale", Settings.BleedoutScale);
            _pChestDeathTrauma = _prefs.CreateEntry("ChestDeathTrauma", Settings.ChestDeathTrauma);
            _pChestIncapacitatedTrauma = _prefs.CreateEntry("ChestIncapacitatedTrauma", Settings.ChestIncapacitatedTrauma);
            _pTreatmentRangeMeters = _prefs.CreateEntry("TreatmentRangeMeters", Settings.TreatmentRangeMeters);
            _pTreatmentMoveCancelMeters = _prefs.CreateEntry("TreatmentMoveCancelMeters", Settings.TreatmentMoveCancelMeters);

            LoadPrefs();
            EnsureLocalProfile();
            TryRegisterBodyPartHook();
            TryRegisterHandlingHook();
            TryRegisterDamageEvents();
            MedicalMenu.Setup();
            MelonLogger.Msg("[Medical] GalriBex Medical Module initialized");
        }

        /// <summary>
        /// Registration is retried every frame, but each Try method returns at once after success
        /// or after its single attempt. Feedback runs even when the module is disabled, so the
        /// disabled branches can clear effects that are already showing.
        /// </summary>
        internal static void Update()
        {
            EnsureLocalProfile();
            TryRegisterBodyPartHook();
            TryRegisterHandlingHook();
            TryRegisterDamageEvents();

            // The profile's timers and bleeding advance only while Enabled is true. They are
            // driven by the shared clock's delta and current time.
            if (Enabled)
                _localProfile.Update(GalriBexClock.Delta, Settings, GalriBexClock.Now);

            UpdateMedicalFeedback();
            MedicalFeedbackAudio.Update(_localProfile, Enabled && !GalriBexRuntime.CinematicMode);
            UpdateIncapacitationFeedback();
            MedicalMenu.Update();
        }

        internal static void OnSceneReady(string sceneName)
        {
            EnsureLocalProfile();

            // Moves the retry time back to zero, so the first Update in the new scene tries to
            // subscribe again without waiting out the 2-second backoff.
            if (!_damageEventRegistered)
                _nextEventRegistrationAttemptAt = 0f;

            // The life id is renewed before the reset, so peers see the new life id together with
            // the cleared profile.
            RenewTreatmentLife();
            _localProfile.Reset(GalriBexClock.Now, "Scene ready: " + Clean(sceneName, "Unknown"));
            ScreenFX.ClearMedicalFeedback();
            VisualFXModule.ClearMedicalFeedback();
            MedicalFeedbackAudio.Reset();
            ResetGameplayControlState();
            MedicalMenu.MarkDirty();
        }

        /// <summary>
        /// Does the same clearing as OnSceneReady and also turns off the muffle directly. It then
        /// opens the native-death grace window. For example, a rebuild at t=100 means native deaths
        /// reported before t=102 are ignored.
        /// </summary>
        internal static void OnLevelRebuilt(string reason)
        {
            EnsureLocalProfile();
            RenewTreatmentLife();
            _localProfile.Reset(GalriBexClock.Now, reason);
            ResetGameplayControlState();
            ScreenFX.ClearMedicalFeedback();
            VisualFXModule.ClearMedicalFeedback();
            MedicalFeedbackAudio.Reset();
            SuppressionFX.SetMedicalMuffle(false);
            _ignoreNativeDeathUntil = GalriBexClock.Now + RespawnDeathGraceSeconds;
            MedicalMenu.MarkDirty();
            MelonLogger.Warning("[Medical] Level rebuilt; medical state cleared: " + reason);
            DiagnosticsTelemetry.Event("medical", "level_rebuilt_state_cleared", "warning", reason);
        }

        /// <summary>
        /// Turning the mod off resets the cached health and the handling state. Turning it off or
        /// entering cinematic mode clears every medical effect at once, instead of waiting for the
        /// next Update.
        /// </summary>
        internal static void OnRuntimeSettingsChanged()
        {
            if (!GalriBexRuntime.ModEnabled)
                ResetGameplayControlState();

            if (!GalriBexRuntime.ModEnabled || GalriBexRuntime.CinematicMode)
            {
                ScreenFX.ClearMedicalFeedback();
                VisualFXModule.ClearMedicalFeedback();
                MedicalFeedbackAudio.Reset();
                SuppressionFX.SetMedicalMuffle(false);
            }
        }

        /// <summary>
        /// Copies every runtime value into its entry, including the headshot flag held in Settings,
        /// then writes the category to disk.
        /// </summary>
        internal static void SavePrefs()
        {
            _pEnabled.Value = Enabled;
            _pRealDamageIntakeEnabled.Value = RealDamageIntakeEnabled;
            _pLogRealDamage.Value = LogRealDamage;
            _pEnforceMedicalDeath.Value = EnforceMedicalDeath;
            _pEnforceIncapacitation.Value = EnforceIncapacitation;
            _pIncapacitationMuffle.Value = IncapacitationMuffle;
            _pBlockManualGetUp.Value = BlockManualGetUp;
            _pEnforceMovementPenalties.Value = EnforceMovementPenalties;
            _pHeadshotsInstantKill.Value = Settings.HeadshotsInstantKill;
            _pAllowTreatAnyone.Value = Settings.AllowTreatAnyone;
            _pIncapacitatedSeconds.Value = Settings.IncapacitatedSeconds;
            _pDeadSeconds.Value = Settings.DeadSeconds;
            _pBleedoutScale.Value = Settings.BleedoutScale;
            _pChestDeathTrauma.Value = Settings.ChestDeathTrauma;
            _pChestIncapacitatedTrauma.Value = Settings.ChestIncapacitatedTrauma;
            _pTreatmentRangeMeters.Value = Settings.TreatmentRangeMeters;
            _pTreatmentMoveCancelMeters.Value = Settings.TreatmentMoveCancelMeters;
            _prefs.SaveToFile(false);
        }

        internal static MedicalInjury ApplyDamage(MedicalDamagePacket packet)
        {
            // Public entry for synthetic damage, such as training shots. Unlike the real intake
            // paths, it logs the resulting injury.
            return ApplyDamage(packet, logInjury: true);
        }

        // ============================================================
        // Real damage intake
        // ============================================================

        internal static void ReceivePlayerDamage(Il2CppSLZ.Marrow.Player_Health playerHealth, Attack attack, PlayerDamageReceiver.BodyPart bodyPart)
        {
            // Health channel. It checks only Enabled and RealDamageIntakeEnabled before the
            // locality test. The ModEnabled check and spawn protection are enforced later inside
            // ApplyDamage.
            if (!Enabled || !RealDamageIntakeEnabled) return;
            if (!IsLocalPlayerHealth(playerHealth)) return;

            try
            {
                // A null attack becomes 0 damage and returns here, before attack.attackType would
                // be read.
                float rawDamage = Mathf.Max(0f, attack == null ? 0f : attack.damage);
                if (rawDamage <= 0f) return;

                var attackType = attack.attackType;
                bool explosive = attackType == Il2CppSLZ.Marrow.Data.AttackType.Explosive;
                MedicalBodyRegion region = MedicalDamageMapper.MapBodyPart(bodyPart);
                // Region, weapon class and normalized medical damage all come from the mappers.
                // Only explosive attacks are passed as explosive.
                GalriBexWeaponType weaponType = MedicalDamageMapper.ClassifyWeapon(attack);
                float normalized = MedicalRules.NormalizeDamage(rawDamage, explosive, weaponType);
                string source = MedicalDamageMapper.FormatSource(attack, attackType);
                string attacker = MedicalDamageMapper.FormatAttacker(attack);
                string mappingDebug = FormatDamageDebugDetails("health", bodyPart, region, attackType, source, attacker);
                MedicalInjury injury = ApplyDamage(new MedicalDamagePacket(
                    region,
                    rawDamage,
                    normalized,
                    source,
                    attacker,
                    explosive,
                    mappingDebug,
                    weaponType), logInjury: false);

                // Counted even when ApplyDamage returned null, for example under spawn protection
                // or with the mod off.
                _realDamageCount++;
                _lastRealDamageLine = $"#{_realDamageCount} {bodyPart} -> {region.DisplayName()} | raw {rawDamage:0.00} | med {normalized:0.0} | {attackType}";

                if (LogRealDamage)
                {
                    string injuryText = injury == null ? "no injury" : injury.DisplayName;
                    MelonLogger.Msg("[Medical] Real damage intake: " + _lastRealDamageLine + " | " + injuryText);
                }

                MedicalMenu.MarkDirty();
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown, so the game's own damage handling
                // continues.
                DiagnosticLog.Failure("Medical", "damage.receive_health", "MEDICAL_DAMAGE_PROCESSING_FAILED", "channel=health retry=none", ex);
            }
        }

        internal static void ReceivePlayerDamage(PlayerDamageReceiver receiver, Attack attack)
        {
            // Body channel, reached from the ReceiveAttack postfix.
            if (!GalriBexRuntime.ModEnabled || !Enabled || !RealDamageIntakeEnabled) return;
            // A receiver with no rig, or any failure to tell whose rig it is, counts as local.
            // Only a receiver clearly on another rig is skipped.
            if (!IsLocalDamageReceiver(receiver)) return;

            try
            {
                // Caches the Player_Health behind this receiver as a side effect, before the hit
                // is processed.
                CacheLocalPlayerHealth(receiver);
                ReceivePlayerDamageCore(attack, receiver.bodyPart, "body", receiverName: DescribeDamageReceiver(receiver));
            }
            catch (Exception ex)
            {
                DiagnosticLog.Failure("Medical", "damage.receive_body", "MEDICAL_DAMAGE_PROCESSING_FAILED", "channel=body retry=none", ex);
            }
        }

        internal static void ReceiveFusionPlayerDamage(Attack attack, PlayerDamageReceiver.BodyPart bodyPart, ulong attackerPlatformId, string attackerName)
        {
            // Networked channel. It makes no rig check here. BlastCover can veto the hit before
            // anything is recorded.
            if (!GalriBexRuntime.ModEnabled || !Enabled || !RealDamageIntakeEnabled) return;
            if (Combat.BlastCover.ShouldVetoNativeBlast()) return;
            try
            {
                // The attacker is remembered before ApplyDamage runs, so a hit that spawn
                // protection later rejects still updates kill attribution.
                if (attack != null && attack.damage > 0f && attackerPlatformId != 0)
                {
                    _lastFusionAttackerPlatformId = attackerPlatformId;
                    _lastFusionAttackerName = attackerName ?? "";
                    _lastFusionAttackAt = GalriBexClock.Now;
                }
                // A non-blank attackerName replaces the mapper's attacker text in the debug line
                // and in the injury packet.
                ReceivePlayerDamageCore(attack, bodyPart, "fusion", attackerName);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Failure("Medical", "damage.receive_fusion", "MEDICAL_DAMAGE_PROCESSING_FAILED", "channel=fusion retry=none", ex);
            }
        }

        private static void ReceivePlayerDamageEvent(float rawDamage)
        {
            // Fallback channel. It receives only a raw damage number, with no region or attack
            // type.
            if (!GalriBexRuntime.ModEnabled || !Enabled || !RealDamageIntakeEnabled) return;
            if (Combat.BlastCover.ShouldVetoNativeBlast()) return;
            // Spawn protection is recorded under this event's name, then the hit is dropped before
            // any counting.
            if (Milsim.MilsimModule.ShouldBlockLocalDamage())
            {
                MilsimModule.RecordSpawnProtectedDamage("Player_Health.OnPlayerDamageReceived");
                return;
            }
            // While the body-part hook is active, this path applies no damage, so a hit is applied
            // only once, by the hook.
            if (_bodyPartHookRegistered) return; // ReceiveAttack hook will provide accurate region + attack type.

            try
            {
                rawDamage = Mathf.Max(0f, rawDamage);
                if (rawDamage <= 0f) return;

                // Without attack data, the hit is normalized as non-projectile with no weapon type
                // and is always placed on the chest.
                float normalized = MedicalRules.NormalizeDamage(rawDamage, isProjectile: false);
                MedicalInjury injury = ApplyDamage(new MedicalDamagePacket(
                    MedicalBodyRegion.Chest,
                    rawDamage,
                    normalized,
                    "BONELAB player damage event",
                    "Unknown",
                    isProjectile: false,
                    debugDetails: "channel=event; rawPart=unavailable; mapped=Chest; attackType=unavailable; hook=fallback",
                    weaponType: GalriBexWeaponType.Unknown), logInjury: false);

                _realDamageCount++;
                _lastRealDamageLine = $"#{_realDamageCount} event -> Chest | raw {rawDamage:0.00} | med {normalized:0.0}";

                if (LogRealDamage)
                {
                    string injuryText = injury == null ? "no injury" : injury.DisplayName;
                    MelonLogger.Msg("[Medical] Real damage event: " + _lastRealDamageLine + " | " + injuryText);
                }

                MedicalMenu.MarkDirty();
            }
            catch (Exception ex)
            {
                DiagnosticLog.Failure("Medical", "damage.receive_fallback", "MEDICAL_DAMAGE_PROCESSING_FAILED", "channel=fallback retry=none", ex);
            }
        }

        /// <summary>
        /// The flag is set before trying, so a failed install is never retried. GetDamageHookLine
        /// then reports the event fallback.
        /// </summary>
        private static void TryRegisterBodyPartHook()
        {
            if (_bodyPartHookAttempted) return;
            _bodyPartHookAttempted = true;

            try
            {
                // The lookup must find the overload that takes exactly one Attack argument. A null
                // result becomes an exception, so it shares the failure logging path.
                var method = typeof(PlayerDamageReceiver).GetMethod("ReceiveAttack", new Type[] { typeof(Il2CppSLZ.Marrow.Combat.Attack) });
                var postfix = typeof(MedicalModule).GetMethod(nameof(PlayerDamageReceiverReceiveAttackPostfix), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                if (method == null || postfix == null)
                    throw new MissingMethodException("PlayerDamageReceiver.ReceiveAttack patch target was not found");

                _bodyPartHarmony = new Harmony("GalriBex.Medical.BodyPartDamage");
                // Installed as a postfix, so the game's own ReceiveAttack runs first and medical
                // processing follows.
                _bodyPartHarmony.Patch(method, postfix: new HarmonyMethod(postfix));
                _bodyPartHookRegistered = true;
                MelonLogger.Msg("[Medical] Registered body-part player damage hook");
            }
            catch (Exception ex)
            {
                _bodyPartHookRegistered = false;
                DiagnosticLog.Failure("Medical", "body_hook.install", "MEDICAL_BODY_HOOK_UNAVAILABLE", "recovery=damage_event_fallback", ex);
            }
        }

        /// <summary>
        /// Harmony binds __instance to the patched receiver and attack to the parameter with the
        /// same name.
        /// </summary>
        private static void PlayerDamageReceiverReceiveAttackPostfix(PlayerDamageReceiver __instance, Il2CppSLZ.Marrow.Combat.Attack attack)
        {
            ReceivePlayerDamage(__instance, attack);
        }

        private static void TryRegisterDamageEvents()
        {
            if (_damageEventRegistered) return;
            // Both clocks here are unscaled. For example, a failure at t=10 schedules the next
            // attempt for t=12.
            if (GalriBexClock.Unscaled < _nextEventRegistrationAttemptAt) return;

            _nextEventRegistrationAttemptAt = GalriBexClock.Unscaled + EventRegistrationRetrySeconds;
            if (!_damageEventRegistered)
            {
                try
                {
                    _damageReceivedCallback = new Action<float>(ReceivePlayerDamageEvent);
                    Player_Health.OnPlayerDamageReceived += _damageReceivedCallback;
                    // Set only after the subscription succeeded, which stops any further retries.
                    _damageEventRegistered = true;
                    DiagnosticLog.Recovered("Medical", "damage_listener.install", "MEDICAL_EVENT_LISTENER_UNAVAILABLE", "result=listener_registered");
                }
                catch (Exception ex)
                {
                    DiagnosticLog.Failure("Medical", "damage_listener.install", "MEDICAL_EVENT_LISTENER_UNAVAILABLE", "retry=scheduled", ex);
                }
            }
        }

        internal static MedicalState LocalState
        {
            get
            {
                EnsureLocalProfile();
                return _localProfile.State;
            }
        }

        internal static float LocalStateAgeSeconds
        {
            get
            {
                EnsureLocalProfile();
                // Clamped so that a state change stamped later than Now reads as 0 seconds and
                // never goes negative.
                return Mathf.Max(0f, GalriBexClock.Now - _localProfile.LastStateChangeTime);
            }
        }

        // ============================================================
        // Gameplay handling penalties
        // ============================================================

        private static void TryRegisterHandlingHook()
        {
            // Runs only once. Arm penalties are applied through WeaponHandlingDynamicsModule,
            // which calls ApplyLocalArmHandlingModifier.
            if (_gameplayHookAttempted) return;
            _gameplayHookAttempted = true;
            MelonLogger.Msg("[Medical] Movement facts published to unified locomotion; casualty lock remains in safety guard");

            try
            {
                // A false result is turned into an exception, so failure is logged and reported to
                // telemetry through one catch.
                if (!WeaponHandlingDynamicsModule.TryRegisterHandlingHook("medical"))
                    throw new MissingMethodException("PhysHand.FixedUpdateArm patch target was not found");

                MelonLogger.Msg("[Medical] Arm-trauma handling delegated to shared weapon handling controller");
            }
            catch (Exception ex)
            {
                DiagnosticLog.Failure("Medical", "handling_hook.install", "MEDICAL_HANDLING_HOOK_UNAVAILABLE", "retry=none", ex);
                DiagnosticsTelemetry.Event("medical", "handling_hook_failed", "warning", ex.Message);
            }
        }

        /// <summary>
        /// Every path returns true, so the original FixedUpdateArm always runs, using the targets
        /// and grip changed through the ref parameters. Exceptions are swallowed so a bad frame
        /// never reaches the game loop.
        /// </summary>
        private static bool PhysHandFixedUpdateArmPrefix(PhysHand __instance, ref Vector3 targetLocalPos, ref Quaternion targetRotation, ref float gripInput)
        {
            if (!GalriBexRuntime.ModEnabled || !Enabled || _localProfile == null)
            {
                ResetHandlingScalars();
                return true;
            }

            MedicalState state = _localProfile.State;
            // In the down states no jitter is added and the recorded scales go back to 1. Movement
            // in those states is governed by LocalMovementHardBlocked.
            if (!EnforceMovementPenalties || state == MedicalState.Dead || state == MedicalState.Respawning || state == MedicalState.Incapacitated)
            {
                ResetHandlingScalars();
                return true;
            }

            try
            {
                if (!IsLocalPhysHand(__instance, out bool isLeft)) return true;
                // Empty hands and bare-hand proxies get no penalty. Their recorded scale is left
                // unchanged.
                if (!HandHasGameplayHeldObject(__instance.hand)) return true;

                MedicalBodyRegion region = isLeft ? MedicalBodyRegion.LeftArm : MedicalBodyRegion.RightArm;
                float scalar = _localProfile.GetHandlingScalar(region);
                if (isLeft) _lastLeftHandlingScalarApplied = scalar;
                else _lastRightHandlingScalarApplied = scalar;

                // A scale of 0.999 or more counts as unhurt, so near-full arms skip the jitter
                // entirely.
                if (scalar >= 0.999f) return true;

                ApplyArmHandlingPenalty(isLeft, scalar, ref targetLocalPos, ref targetRotation, ref gripInput);
            }
            catch { }

            return true;
        }

        /// <summary>
        /// Same gating as the prefix, except that the caller supplies the hand side and no
        /// IsLocalPhysHand check is made. A null physHand counts as holding nothing.
        /// </summary>
        internal static void ApplyLocalArmHandlingModifier(PhysHand physHand, bool isLeft, ref Vector3 targetLocalPos, ref Quaternion targetRotation, ref float gripInput)
        {
            if (!GalriBexRuntime.ModEnabled || !Enabled || _localProfile == null)
            {
                ResetHandlingScalars();
                return;
            }

            MedicalState state = _localProfile.State;
            if (!EnforceMovementPenalties || state == MedicalState.Dead || state == MedicalState.Respawning || state == MedicalState.Incapacitated)
            {
                ResetHandlingScalars();
                return;
            }

            try
            {
                if (!HandHasGameplayHeldObject(physHand == null ? null : physHand.hand)) return;

                MedicalBodyRegion region = isLeft ? MedicalBodyRegion.LeftArm : MedicalBodyRegion.RightArm;
                float scalar = _localProfile.GetHandlingScalar(region);
                if (isLeft) _lastLeftHandlingScalarApplied = scalar;
                else _lastRightHandlingScalarApplied = scalar;

                if (scalar < 0.999f)
                    ApplyArmHandlingPenalty(isLeft, scalar, ref targetLocalPos, ref targetRotation, ref gripInput);
            }
            catch { }
        }

        /// <summary>
        /// A hand counts as holding gameplay equipment only when its attached object is not a
        /// bare-hand proxy and sits under an InteractableHost, a Gun or a Magazine. Any exception
        /// reads as not holding.
        /// </summary>
        internal static bool HandHasGameplayHeldObject(Hand hand)
        {
            try
            {
                if (hand == null || !hand.HasAttachedObject() || hand.m_CurrentAttachedGO == null)
                    return false;

                GameObject attached = hand.m_CurrentAttachedGO;
                if (IsBareHandProxy(attached)) return false;

                return attached.GetComponentInParent<InteractableHost>() != null
                    || attached.GetComponentInParent<Gun>() != null
                    || attached.GetComponentInParent<Magazine>() != null;
            }
            catch { return false; }
        }

        /// <summary>
        /// A null object counts as a proxy. A blank name does not. Otherwise the check is a
        /// case-insensitive substring match on the trimmed name.
        /// </summary>
        private static bool IsBareHandProxy(GameObject attached)
        {
            if (attached == null) return true;

            string name = (attached.name ?? "").Trim().ToLowerInvariant();
            if (name.Length == 0) return false;

            return name.Contains("fist")
                || name.Contains("closedhand")
                || name.Contains("openhand")
                || name.Contains("handproxy")
                || name.Contains("hand proxy")
                || name.Contains("palm proxy");
        }

        /// <summary>
        /// The penalty grows as the scale falls. For example, scale 0.5 gives penalty 0.5. That
        /// means about 2 mm of position sway, a rotation sway of 0.325 degrees on two axes, and
        /// grip multiplied by Lerp(0.82,1,0.5)=0.91. The side sign shifts each sine's phase, so the
        /// left and right hands sway out of step.
        /// </summary>
        private static void ApplyArmHandlingPenalty(bool isLeft, float scalar, ref Vector3 targetLocalPos, ref Quaternion targetRotation, ref float gripInput)
        {
            float penalty = 1f - scalar;
            float side = isLeft ? -1f : 1f;
            float time = GalriBexClock.Now;

            float positionAmplitude = penalty * 0.004f;
            Vector3 positionJitter = new Vector3(
                Mathf.Sin(time * 13.1f + side * 0.8f) * positionAmplitude,
                Mathf.Sin(time * 17.7f + side * 1.6f) * positionAmplitude * 0.7f,
                Mathf.Sin(time * 11.3f + side * 2.2f) * positionAmplitude * 0.8f);

            float rotationAmplitude = penalty * 0.65f;
            Quaternion rotationJitter = Quaternion.Euler(
                Mathf.Sin(time * 9.7f + side) * rotationAmplitude,
                Mathf.Sin(time * 12.9f + side * 2f) * rotationAmplitude * 0.7f,
                Mathf.Sin(time * 15.1f + side * 3f) * rotationAmplitude);

            targetLocalPos += positionJitter;
            targetRotation = rotationJitter * targetRotation;
            // At scale 0, grip drops to 82 percent. At scale 1, grip is unchanged.
            gripInput *= Mathf.Lerp(0.82f, 1f, scalar);
        }

        private static void ResetHandlingScalars()
        {
            _lastLeftHandlingScalarApplied = 1f;
            _lastRightHandlingScalarApplied = 1f;
        }

        internal static bool TryGetLocalPhysHand(PhysHand candidate, out bool isLeft)
        {
            return IsLocalPhysHand(candidate, out isLeft);
        }

        /// <summary>
        /// The checks run in order. First, anything attached to a different physics rig or rig
        /// manager is rejected. Next, the hand is matched against the local rig's left and right
        /// hand references. Handedness is used only when neither reference matches.
        /// </summary>
        private static bool IsLocalPhysHand(PhysHand candidate, out bool isLeft)
        {
            isLeft = false;
            if (candidate == null) return false;

            RigManager localRig = BoneLib.Player.RigManager;
            if (localRig == null || localRig.physicsRig == null) return false;

            // A null physBody or manager is not treated as foreign. Only a reference to a
            // different rig rejects the hand.
            if (candidate.physBody != null && candidate.physBody != localRig.physicsRig) return false;

            Hand hand = candidate.hand;
            if (hand == null) return false;

            if (hand.manager != null && hand.manager != localRig) return false;

            if (localRig.physicsRig.leftHand != null && hand == localRig.physicsRig.leftHand)
            {
                isLeft = true;
                return true;
            }

            if (localRig.physicsRig.rightHand != null && hand == localRig.physicsRig.rightHand)
            {
                isLeft = false;
                return true;
            }

            if (hand.handedness == Il2CppSLZ.Marrow.Interaction.Handedness.LEFT)
            {
                isLeft = true;
                return true;
            }

            if (hand.handedness == Il2CppSLZ.Marrow.Interaction.Handedness.RIGHT)
            {
                isLeft = false;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Runs every Update, so the muffle turns off as soon as any condition fails. When active
        /// it uses 0.28, and when inactive it uses 1.
        /// </summary>
        private static void UpdateIncapacitationFeedback()
        {
            bool incapacitated = GalriBexRuntime.ModEnabled
                && Enabled
                && EnforceIncapacitation
                && IncapacitationMuffle
                && !GalriBexRuntime.CinematicMode
                && LocalState == MedicalState.Incapacitated;

            SuppressionFX.SetMedicalMuffle(incapacitated, incapacitated ? 0.28f : 1f);
        }

        // ============================================================
        // Internal
        // ============================================================

        private static void ReceivePlayerDamageCore(Attack attack, PlayerDamageReceiver.BodyPart bodyPart, string channel, string attackerOverride = null, string receiverName = null)
        {
            // Shared by the body and networked channels. Like the health channel, it returns on
            // null or non-positive damage before reading attackType.
            float rawDamage = Mathf.Max(0f, attack == null ? 0f : attack.damage);
            if (rawDamage <= 0f) return;

            var attackType = attack.attackType;
            bool explosive = attackType == Il2CppSLZ.Marrow.Data.AttackType.Explosive;
            MedicalBodyRegion region = MedicalDamageMapper.MapBodyPart(bodyPart);
            GalriBexWeaponType weaponType = MedicalDamageMapper.ClassifyWeapon(attack);
            float normalized = MedicalRules.NormalizeDamage(rawDamage, explosive, weaponType);
            string source = MedicalDamageMapper.FormatSource(attack, attackType);
            // A blank override falls back to the attacker text that the mapper derives from the
            // attack.
            string attacker = string.IsNullOrWhiteSpace(attackerOverride) ? MedicalDamageMapper.FormatAttacker(attack) : attackerOverride;
            // The receiver name is added only for the body channel, which is the only caller that
            // passes one.
            string mappingDebug = FormatDamageDebugDetails(channel, bodyPart, region, attackType, source, attacker, receiverName);
            MedicalInjury injury = ApplyDamage(new MedicalDamagePacket(
                region,
                rawDamage,
                normalized,
                source,
                attacker,
                explosive,
                mappingDebug,
                weaponType), logInjury: false);

            _realDamageCount++;
            _lastRealDamageLine = $"#{_realDamageCount} {channel}: {bodyPart} -> {region.DisplayName()} | raw {rawDamage:0.00} | med {normalized:0.0} | {attackType} | {weaponType}";

            if (LogRealDamage)
            {
                string injuryText = injury == null ? "no injury" : injury.DisplayName;
                MelonLogger.Msg("[Medical] Real damage intake: " + _lastRealDamageLine + " | " + injuryText);
            }

            MedicalMenu.MarkDirty();
        }

        private static string FormatDamageDebugDetails(string channel, PlayerDamageReceiver.BodyPart bodyPart, MedicalBodyRegion region, Il2CppSLZ.Marrow.Data.AttackType attackType, string source, string attacker, string receiverName = null)
        {
            // Produces text such as "channel=body; rawPart=Head; mapped=Head; ...". A receiver
            // part is added only when a name is given.
            string details = $"channel={channel}; rawPart={bodyPart}; mapped={region.DisplayName()}; attackType={attackType}; source={source}; attacker={attacker}";
            if (!string.IsNullOrWhiteSpace(receiverName))
                details += "; receiver=" + receiverName;
            return details;
        }

        /// <summary>
        /// Returns "Parent/Receiver" with any "(Clone)" suffix removed. For example, "Head (Clone)"
        /// under "Rig" gives "Rig/Head". The result is empty for a null receiver or on any
        /// exception.
        /// </summary>
        private static string DescribeDamageReceiver(PlayerDamageReceiver receiver)
        {
            try
            {
                if (receiver == null || receiver.gameObject == null) return string.Empty;

                string receiverName = CleanDebugName(receiver.gameObject.name);
                Transform transform = receiver.transform;
                Transform parent = transform != null ? transform.parent : null;
                string parentName = parent != null && parent.gameObject != null ? CleanDebugName(parent.gameObject.name) : string.Empty;
                return string.IsNullOrWhiteSpace(parentName) ? receiverName : parentName + "/" + receiverName;
            }
            catch { return string.Empty; }
        }

        private static string CleanDebugName(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "Unknown";

            value = value.Trim();
            // Only a trailing "(Clone)" is removed. The text is trimmed again, so "Arm (Clone)"
            // becomes "Arm" and not "Arm ".
            if (!value.EndsWith("(Clone)")) return value;

            return value.Substring(0, value.Length - "(Clone)".Length).Trim();
        }

        /// <summary>
        /// Leans toward accepting. A null health component, no local rig yet, no parent rig, or an
        /// exception all count as local. Only a health component under a different rig returns
        /// false.
        /// </summary>
        private static bool IsLocalPlayerHealth(Il2CppSLZ.Marrow.Player_Health playerHealth)
        {
            try
            {
                if (playerHealth == null) return true;
                RigManager localRig = BoneLib.Player.RigManager;
                if (localRig == null) return true; // no BoneLib local rig yet, do not reject real player damage

                RigManager playerRig = playerHealth.GetComponentInParent<RigManager>();
                return playerRig == null || playerRig == localRig;
            }
            catch { return true; }
        }

        private static bool IsLocalDamageReceiver(PlayerDamageReceiver receiver)
        {
            try
            {
                if (receiver == null) return true;
                RigManager localRig = BoneLib.Player.RigManager;
                if (localRig == null) return true;

                RigManager receiverRig = receiver.GetComponentInParent<RigManager>();
                return receiverRig == null || receiverRig == localRig;
            }
            catch { return true; }
        }

        /// <summary>
        /// Keeps the cached value only when the receiver's health component casts to Player_Health.
        /// Failed casts and exceptions leave the cache as it was.
        /// </summary>
        private static void CacheLocalPlayerHealth(PlayerDamageReceiver receiver)
        {
            try
            {
                if (receiver == null) return;
                var h = receiver.health;
                if (h == null) return;
                var ph = h.TryCast<Player_Health>();
                if (ph != null) _localPlayerHealth = ph;
            }
            catch { }
        }

        /// <summary>
        /// Returns the cached component if there is one. Otherwise it tries the local rig's health
        /// field, then searches the rig's children. Any exception clears the cache and returns
        /// null.
        /// </summary>
        private static Player_Health GetLocalPlayerHealth()
        {
            if (_localPlayerHealth != null)
                return _localPlayerHealth;

            try
            {
                RigManager localRig = BoneLib.Player.RigManager;
                if (localRig == null) return null;

                var h = localRig.health;
                if (h != null)
                    _localPlayerHealth = h.TryCast<Player_Health>();

                if (_localPlayerHealth == null)
                    _localPlayerHealth = localRig.GetComponentInChildren<Player_Health>();
            }
            catch
            {
                _localPlayerHealth = null;
            }

            return _localPlayerHealth;
        }

        internal static void AdoptNativeLifecycleDeath(string reason)
        {
            EnsureLocalProfile();
            // Native deaths during the grace window after a reset, rebuild or respawn are dropped
            // and only reported to telemetry.
            if (GalriBexClock.Now < _ignoreNativeDeathUntil)
            {
                DiagnosticsTelemetry.Event("medical", "native_death_grace_ignored", "info", reason);
                return;
            }
            _localProfile.ApplyExternalDeath(GalriBexClock.Now,
                string.IsNullOrWhiteSpace(reason) ? "Native player death" : reason);
            _lastGameplayControlLine = "Native death adopted by the player lifecycle";
            MedicalMenu.MarkDirty();
        }

        private static void RenewTreatmentLife()
        {
            TreatmentLifeId = System.Guid.NewGuid().ToString("N");
            // Each new life id asks FusionSync for a heartbeat, so peers can see the new id.
            FusionSync.FusionSyncModule.RequestHeartbeat();
        }

        /// <summary>
        /// Passes the respawn to the profile. It does not touch the grace window or the life id.
        /// </summary>
        internal static void BeginLifecycleRespawn(string reason)
        {
            EnsureLocalProfile();
            _localProfile.ApplyExternalRespawn(GalriBexClock.Now,
                string.IsNullOrWhiteSpace(reason) ? "Player lifecycle respawn" : reason);
            MedicalMenu.MarkDirty();
        }

        internal static void CompleteLifecycleRespawn(string reason)
        {
            EnsureLocalProfile();
            // The grace window opens and a new life id is issued only when the profile reports
            // that the respawn actually completed. The status line is updated either way.
            if (_localProfile.CompleteRespawn(GalriBexClock.Now,
                string.IsNullOrWhiteSpace(reason) ? "Player lifecycle complete" : reason))
            {
                _ignoreNativeDeathUntil = GalriBexClock.Now + RespawnDeathGraceSeconds;
                RenewTreatmentLife();
            }
            _lastGameplayControlLine = reason ?? "Player lifecycle complete";
            MedicalMenu.MarkDirty();
        }

        /// <summary>
        /// Unlike ResetLocalProfile, this keeps the cached health and handling state. It opens the
        /// grace window and refreshes the muffle at once.
        /// </summary>
        internal static void ResetLifecycleMedicalState(string reason)
        {
            EnsureLocalProfile();
            RenewTreatmentLife();
            _localProfile.Reset(GalriBexClock.Now,
                string.IsNullOrWhiteSpace(reason) ? "Player lifecycle reset" : reason);
            _ignoreNativeDeathUntil = GalriBexClock.Now + RespawnDeathGraceSeconds;
            UpdateIncapacitationFeedback();
            MedicalMenu.MarkDirty();
        }

        internal static void RecordLifecycleDeath()
        {
            // Credit requires a recorded attacker hit within 30 seconds. For example, a hit at
            // t=40 and death at t=65 gives 25 seconds, so the attacker is credited. Death at t=75
            // is recorded with id 0 and an empty name.
            var hasKiller = _lastFusionAttackerPlatformId != 0
                && _lastFusionAttackAt >= 0f
                && GalriBexClock.Now - _lastFusionAttackAt <= KillAttributionSeconds;
            GameplayStatisticsModule.RecordLocalDeath(
                hasKiller ? _lastFusionAttackerPlatformId : 0,
                hasKiller ? _lastFusionAttackerName : "");
            // Cleared after each death, so one attacker is credited for at most one death.
            ClearLastFusionAttacker();
        }

        internal static void MarkLifecycleStatusDirty()
        {
            MedicalMenu.MarkDirty();
        }

        /// <summary>
        /// Also refreshes the muffle at once, instead of waiting for the next Update.
        /// </summary>
        private static void ResetGameplayControlState()
        {
            _localPlayerHealth = null;
            ClearLastFusionAttacker();
            ResetHandlingScalars();
            _lastGameplayControlLine = "No medical gameplay control applied yet";
            UpdateIncapacitationFeedback();
        }

        private static void ClearLastFusionAttacker()
        {
            _lastFusionAttackerPlatformId = 0;
            _lastFusionAttackerName = "";
            _lastFusionAttackAt = -1f;
        }

        // ============================================================
        // Core
        // ============================================================

        private static MedicalInjury ApplyDamage(MedicalDamagePacket packet, bool logInjury)
        {
            // Every intake path and training shot meets here. The profile is created first, so the
            // disabled return still leaves a usable profile.
            EnsureLocalProfile();
            if (!GalriBexRuntime.ModEnabled || !Enabled)
                return null;

            // Spawn protection discards the hit before the profile, statistics or effects see it.
            if (Milsim.MilsimModule.ShouldBlockLocalDamage())
            {
                MilsimModule.RecordSpawnProtectedDamage(packet.SourceName ?? "Medical damage");
                return null;
            }
            // Worked out before the profile changes. A killing hit is still counted as damage
            // taken, while hits on an already dead or respawning player are not. Simulator damage
            // never counts.
            bool recordDamageTaken = packet.NormalizedDamage > 0f
                && packet.SourceName != "Medical simulator"
                && _localProfile.State != MedicalState.Dead
                && _localProfile.State != MedicalState.Respawning;
            MedicalInjury injury = _localProfile.ApplyDamage(packet, Settings, GalriBexClock.Now);
            if (recordDamageTaken)
                GameplayStatisticsModule.RecordDamageTaken();
            if (packet.NormalizedDamage > 0f && packet.SourceName != "Medical simulator")
                ArmsStaminaModule.TriggerHitFatigue(packet.NormalizedDamage);

            if (!GalriBexRuntime.CinematicMode)
            {
                // The strength starts at 0.18 and rises with trauma. For example, trauma 36 gives
                // 0.18+0.5=0.68, and trauma of about 58.6 or more is clamped to 1. Packet damage
                // is used when no injury resulted.
                float directTrauma = injury?.Trauma ?? packet.NormalizedDamage;
                float hitStrength = Mathf.Clamp01(0.18f + Mathf.InverseLerp(2f, 70f, directTrauma));
                ScreenFX.MedicalHit(hitStrength);
                VisualFXModule.MedicalHit(hitStrength);
            }

            // Simulator packets are tagged "simulated_damage". The debug details are added only
            // when present.
            DiagnosticsTelemetry.Event("medical",
                packet.SourceName == "Medical simulator" ? "simulated_damage" : "damage",
                "info",
                string.IsNullOrWhiteSpace(packet.DebugDetails)
                    ? $"{packet.Region.DisplayName()} | raw {packet.RawDamage:0.00} | medical {packet.NormalizedDamage:0.0} | {packet.SourceName}"
                    : $"{packet.Region.DisplayName()} | raw {packet.RawDamage:0.00} | medical {packet.NormalizedDamage:0.0} | {packet.SourceName} | {packet.DebugDetails}");

            // Real intake paths pass logInjury false and write their own log line instead.
            if (injury != null && logInjury)
                MelonLogger.Msg("[Medical] " + injury.FormatDetails(GalriBexClock.Now) + " from " + packet.SourceName);

            MedicalMenu.MarkDirty();
            return injury;
        }

        /// <summary>
        /// Clears effects while disabled or in cinematic mode. Otherwise it sends both effect
        /// systems the same blood-loss ratio, bleed rate and state flags.
        /// </summary>
        private static void UpdateMedicalFeedback()
        {
            if (!GalriBexRuntime.ModEnabled || !Enabled || GalriBexRuntime.CinematicMode)
            {
                ScreenFX.ClearMedicalFeedback();
                VisualFXModule.ClearMedicalFeedback();
                return;
            }

            MedicalState state = _localProfile.State;
            // Blood loss as a share of the death threshold, scaled by symptoms. For example, loss
            // 1500 against a threshold of 3000 at scalar 1 gives 0.5. The Max(…,1) prevents
            // division by zero.
            float total = _localProfile.BloodLoss / Mathf.Max(Settings.BloodLossDeath, 1f) * _localProfile.SymptomScalar;
            float bleed = _localProfile.TotalBleedRate * _localProfile.SymptomScalar;

            ScreenFX.SetMedicalFeedback(
                total,
                bleed,
                state == MedicalState.Critical,
                state == MedicalState.Incapacitated,
                state == MedicalState.Dead,
                state == MedicalState.Respawning);

            float incapacitatedFade = 0f;
            if (state == MedicalState.Incapacitated)
            {
                // The fade rises from 0 to 1 over the incapacitation. For example, with 60 seconds
                // total and 45 remaining it is 0.25. Max(…,1) guards a zero duration.
                float duration = Mathf.Max(Settings.IncapacitatedSeconds, 1f);
                float remaining = _localProfile.GetIncapacitatedRemaining(Settings, GalriBexClock.Now);
                incapacitatedFade = Mathf.Clamp01(1f - (remaining / duration));
            }

            VisualFXModule.SetMedicalFeedback(
                total,
                bleed,
                state == MedicalState.Critical,
                state == MedicalState.Incapacitated,
                incapacitatedFade,
                state == MedicalState.Dead,
                state == MedicalState.Respawning);
        }

        // ============================================================
        // Training/simulation API
        // ============================================================

        internal static int RealDamageCount => _realDamageCount;

        internal static void ApplyTrainingShot(MedicalBodyRegion region)
        {
            // Goes through the public ApplyDamage, so the resulting injury is logged.
            ApplyDamage(MedicalRules.CreateTrainingShot(region));
        }

        /// <summary>
        /// Self-treatment. The supply is consumed before the profile decides, then refunded if the
        /// profile rejects the treatment, so a refused treatment costs nothing.
        /// </summary>
        internal static bool ApplyTreatment(MedicalTreatmentType treatment, MedicalBodyRegion? region, out string result)
        {
            EnsureLocalProfile();
            if (!GalriBexRuntime.ModEnabled || !Enabled)
            {
                result = "GalriBex medical functionality is disabled";
                return false;
            }
            if (_localProfile.State == MedicalState.Incapacitated)
            {
                result = "You are incapacitated and need a teammate to treat you";
                DiagnosticsTelemetry.Event("medical", "self_treatment_rejected", "warning", result);
                return false;
            }
            if (!MedicalSupplyInventory.TryConsume(treatment, out string invDenial))
            {
                result = invDenial;
                return false;
            }
            bool applied = _localProfile.ApplyTreatment(treatment, region, Settings, GalriBexClock.Now, out result);
            if (!applied) MedicalSupplyInventory.Refund(treatment);
            if (applied)
            {
                MelonLogger.Msg("[Medical] " + result);
                DiagnosticsTelemetry.Event("medical", "treatment", "info", result);
            }
            else
            {
                MelonLogger.Warning("[Medical] " + result);
                DiagnosticsTelemetry.Event("medical", "treatment_rejected", "warning", result);
            }
            MedicalMenu.MarkDirty();
            return applied;
        }

        // Applies treatment when authored by another station. No module flag is
        // trusted remotely; the local profile's finite medical rules remain in
        // control of applicability, costs, and terminal states.
        internal static bool ApplyTreatmentFromRemote(string caregiverName, ulong caregiverPlatformId, byte caregiverSmallId,
            MedicalTreatmentType treatment, MedicalBodyRegion? region, out string result)
        {
            // Takes nothing from the local supply inventory. When the name is blank, the caregiver
            // is shown as "Player" followed by their slot number.
            EnsureLocalProfile();
            string display = string.IsNullOrWhiteSpace(caregiverName) ? $"Player {caregiverSmallId}" : caregiverName.Trim();
            // The gate checks only the module switches and alliance. Whether the treatment fits
            // the current state is left to the profile.
            if (!CanReceiveRemoteTreatment(display, caregiverPlatformId, treatment, out string denial))
            {
                result = "Remote treatment from " + display + " rejected: " + denial;
                DiagnosticLog.Warning("Medical", "remote_treatment.apply", "MEDICAL_TREATMENT_REJECTED",
                    $"peer={DiagnosticLog.Correlation(caregiverPlatformId.ToString())} slot={caregiverSmallId} treatment={treatment} region={FormatRegion(region)} reason={denial}");
                DiagnosticsTelemetry.Event("medical", "remote_treatment_rejected", "warning",
                    $"peer={DiagnosticLog.Correlation(caregiverPlatformId.ToString())} slot={caregiverSmallId} treatment={treatment} region={FormatRegion(region)} reason={denial} rules={FormatTreatmentRules()}");
                return false;
            }
            bool applied = _localProfile.ApplyTreatment(treatment, region, Settings, GalriBexClock.Now, out string profileResult);
            result = applied ? display + " applied " + treatment.DisplayName() + " to you: " + profileResult : display + " treatment rejected: " + profileResult;
            string diagnostic = $"peer={DiagnosticLog.Correlation(caregiverPlatformId.ToString())} slot={caregiverSmallId} treatment={treatment} region={FormatRegion(region)} state={_localProfile.State} reason={profileResult}";
            if (applied) DiagnosticLog.Trace("Medical", "remote_treatment.apply", "MEDICAL_TREATMENT_APPLIED", diagnostic);
            else DiagnosticLog.Warning("Medical", "remote_treatment.apply", "MEDICAL_TREATMENT_REJECTED", diagnostic);
            DiagnosticsTelemetry.Event("medical", applied ? "remote_treatment_applied" : "remote_treatment_rejected", applied ? "info" : "warning", diagnostic + " rules=" + FormatTreatmentRules());
            MedicalMenu.MarkDirty();
            return applied;
        }

        internal static bool CanStartRemoteTreatment(ulong targetPlatformId, string targetName, MedicalTreatmentType treatment, out string result)
        {
            // Checks run in this order: module enabled, local state allows treating others, supply
            // available, lobby active, match session, alliance. The first failure sets the result
            // text.
            string display = string.IsNullOrWhiteSpace(targetName) ? "patient" : targetName.Trim();
            if (!GalriBexRuntime.ModEnabled || !Enabled)
            {
                result = "GalriBex medical functionality is disabled";
                return false;
            }
            if (!MedicalEnumExtensions.CanTreatOthers(LocalProfile.State))
            {
                result = "You cannot treat teammates while downed or respawning";
                return false;
            }
            // A failed supply check returns the inventory's own denial text through result.
            if (!MedicalSupplyInventory.CanUse(treatment, out result)) return false;
            if (!FusionSync.FusionSyncModule.NetworkActive)
            {
                result = "Fusion lobby is not active";
                DiagnosticsTelemetry.Event("medical", "remote_treatment_start_denied", "warning",
                    $"treatment={treatment} peer={DiagnosticLog.Correlation(targetPlatformId.ToString())} reason=lobby_inactive");
                return false;
            }
            // No active match leaves the target playground-open. Once a match is
            // active, healing another player requires native alliance; hostility
            // remains an immediate native denial rather than a long network wait.
            if (!MilsimModule.SessionActive)
            {
                result = "Ready";
                DiagnosticsTelemetry.Event("medical", "remote_treatment_start_allowed", "info",
                    $"treatment={treatment} peer={DiagnosticLog.Correlation(targetPlatformId.ToString())} reason=no_active_session");
                return true;
            }
            if (!Settings.AllowTreatAnyone)
            {
                MilsimTeam localTeam = MilsimModule.GetLocalTeam();
                MilsimTeam patientTeam = MilsimModule.GetTeam(targetPlatformId);
                // Each side must have a team, and the two teams must be allied. A player with team
                // None can neither give nor receive treatment while AllowTreatAnyone is off.
                if (localTeam == MilsimTeam.None || patientTeam == MilsimTeam.None
                    || !MilsimFactions.AreAllied(localTeam, patientTeam))
                {
                    result = display + " is not on your side";
                    DiagnosticsTelemetry.Event("medical", "remote_treatment_start_denied", "warning",
                        $"treatment={treatment} peer={DiagnosticLog.Correlation(targetPlatformId.ToString())} reason=not_allied localTeam={localTeam} patientTeam={patientTeam} rules={FormatTreatmentRules()}");
                    return false;
                }
            }
            result = "Ready";
            DiagnosticsTelemetry.Event("medical", "remote_treatment_start_allowed", "info",
                $"treatment={treatment} peer={DiagnosticLog.Correlation(targetPlatformId.ToString())} rules={FormatTreatmentRules()}");
            return true;
        }

        private static bool CanReceiveRemoteTreatment(string caregiverName, ulong caregiverPlatformId, MedicalTreatmentType treatment, out string denial)
        {
            // Patient-side mirror of CanStartRemoteTreatment. With no match session, or with
            // AllowTreatAnyone on, every caregiver is accepted.
            if (!GalriBexRuntime.ModEnabled || !Enabled)
            {
                denial = "Medical is disabled";
                return false;
            }
            if (!MilsimModule.SessionActive)
            {
                denial = "";
                DiagnosticsTelemetry.Event("medical", "remote_treatment_receive_allowed", "info",
                    $"treatment={treatment} peer={DiagnosticLog.Correlation(caregiverPlatformId.ToString())} reason=no_active_session");
                return true;
            }
            if (!Settings.AllowTreatAnyone)
            {
                MilsimTeam localTeam = MilsimModule.GetLocalTeam();
                MilsimTeam caregiverTeam = MilsimModule.GetTeam(caregiverPlatformId);
                if (localTeam == MilsimTeam.None || caregiverTeam == MilsimTeam.None
                    || !MilsimFactions.AreAllied(localTeam, caregiverTeam))
                {
                    denial = "not on the same side";
                    DiagnosticsTelemetry.Event("medical", "remote_treatment_receive_denied", "warning",
                        $"treatment={treatment} peer={DiagnosticLog.Correlation(caregiverPlatformId.ToString())} reason=not_allied patientTeam={localTeam} caregiverTeam={caregiverTeam} rules={FormatTreatmentRules()}");
                    return false;
                }
            }
            denial = "";
            DiagnosticsTelemetry.Event("medical", "remote_treatment_receive_allowed", "info",
                $"treatment={treatment} peer={DiagnosticLog.Correlation(caregiverPlatformId.ToString())} rules={FormatTreatmentRules()}");
            return true;
        }

        /// <summary>
        /// Checks only the Incapacitated state. It ignores the enable flags and supplies, which
        /// ApplyTreatment checks later.
        /// </summary>
        internal static bool CanStartSelfTreatment(out string result)
        {
            EnsureLocalProfile();
            if (_localProfile.State == MedicalState.Incapacitated)
            {
                result = "You are incapacitated and need a teammate to treat you";
                return false;
            }

            result = "Ready";
            return true;
        }

        /// <summary>
        /// Thin wrappers that route the menu and network callers to MedicalSupplyInventory.
        /// </summary>
        internal static bool TryConsumeTreatmentSupply(MedicalTreatmentType treatment, out string result)
        {
            return MedicalSupplyInventory.TryConsume(treatment, out result);
        }

        internal static bool CanUseTreatmentSupply(MedicalTreatmentType treatment, out string result)
        {
            return MedicalSupplyInventory.CanUse(treatment, out result);
        }

        internal static void RefundTreatmentSupply(MedicalTreatmentType treatment)
        {
            MedicalSupplyInventory.Refund(treatment);
        }
        internal static string GetTreatmentSupplyCount(MedicalTreatmentType treatment)
        {
            return MedicalSupplyInventory.FormatCount(treatment);
        }
        internal static string GetSupplyStatusLine()
        {
            return MedicalSupplyInventory.FormatSummary();
        }

        /// <summary>
        /// Does a full reset, also dropping the cached health, attacker and handling state. It does
        /// not open the native-death grace window.
        /// </summary>
        internal static void ResetLocalProfile(string reason)
        {
            EnsureLocalProfile();
            RenewTreatmentLife();
            _localProfile.Reset(GalriBexClock.Now, reason);
            ResetGameplayControlState();
            MedicalMenu.MarkDirty();
            MelonLogger.Msg("[Medical] Local profile reset: " + reason);
            DiagnosticsTelemetry.Event("medical", "profile_reset", "info", reason);
        }

        /// <summary>
        /// Writes the status line and last event, then each body region followed by its injuries,
        /// indented.
        /// </summary>
        internal static void LogStatus()
        {
            EnsureLocalProfile();
            MelonLogger.Msg("[Medical] " + GetStatusLine());
            MelonLogger.Msg("[Medical] Last event: " + _localProfile.LastEvent);
            foreach (MedicalBodyStatus body in _localProfile.BodyStatuses)
            {
                MelonLogger.Msg("[Medical] " + body.FormatSummary());
                foreach (MedicalInjury injury in body.Injuries)
                    MelonLogger.Msg("[Medical]   " + injury.FormatDetails(GalriBexClock.Now));
            }
        }

        internal static string GetStatusLine()
        {
            EnsureLocalProfile();
            if (!Enabled) return "Medical disabled";
            return _localProfile.FormatStatusLine(Settings, GalriBexClock.Now);
        }

        /// <summary>
        /// Seconds are rounded to whole numbers by the "0" format. Operational states get a fixed
        /// message.
        /// </summary>
        internal static string GetTimerLine()
        {
            EnsureLocalProfile();
            return _localProfile.State switch
            {
                MedicalState.Incapacitated => $"Incapacitated: {_localProfile.GetIncapacitatedRemaining(Settings, GalriBexClock.Now):0}s remaining",
                MedicalState.Dead => $"Dead: {_localProfile.GetDeadRemaining(Settings, GalriBexClock.Now):0}s remaining",
                MedicalState.Respawning => $"Respawning: {_localProfile.GetRespawningRemaining(Settings, GalriBexClock.Now):0}s remaining",
                _ => "No active down/death timer"
            };
        }

        // Remaining seconds in the current medical lifecycle window, 0 when the
        // player is operational.
        internal static float GetStateRemainingSeconds()
        {
            EnsureLocalProfile();
            return _localProfile.State switch
            {
                MedicalState.Incapacitated => _localProfile.GetIncapacitatedRemaining(Settings, GalriBexClock.Now),
                MedicalState.Dead => _localProfile.GetDeadRemaining(Settings, GalriBexClock.Now),
                MedicalState.Respawning => _localProfile.GetRespawningRemaining(Settings, GalriBexClock.Now),
                _ => 0f
            };
        }

        internal static string GetRealDamageLine()
        {
            // Shows the last intake line only while intake is on. The line itself is kept while
            // intake is off.
            return RealDamageIntakeEnabled ? _lastRealDamageLine : "Real damage intake disabled";
        }

        internal static string GetDamageHookLine()
        {
            // Priority order: an active body hook, then a missing listener, then the event
            // fallback.
            if (_bodyPartHookRegistered)
                return "Body-region hook active";

            if (!_damageEventRegistered)
                return "Waiting for damage hook";

            return "Fallback damage event active";
        }

        internal static string GetGameplayControlLine()
        {
            if (!EnforceMedicalDeath)
                return "Passive telemetry only; death enforcement disabled";

            return _lastGameplayControlLine;
        }

        internal static string GetMovementControlLine()
        {
            return LocalMovementHardBlocked
                ? "Casualty locomotion locked"
                : MovementController.StatusLine;
        }

        /// <summary>
        /// Shows the scales computed now next to the ones last applied. For example, L 0.60 / R
        /// 1.00 (applied 1.00/1.00) means the left arm is hurt but is not holding anything that
        /// would take jitter.
        /// </summary>
        internal static string GetHandlingControlLine()
        {
            if (!EnforceMovementPenalties)
                return "Handling penalties disabled";

            EnsureLocalProfile();
            float left = _localProfile.GetHandlingScalar(MedicalBodyRegion.LeftArm);
            float right = _localProfile.GetHandlingScalar(MedicalBodyRegion.RightArm);
            if (left >= 0.999f && right >= 0.999f)
                return "Handling normal (L 1.00 / R 1.00)";
            return $"Arm-trauma handling scale L {left:0.00} / R {right:0.00} (applied {_lastLeftHandlingScalarApplied:0.00}/{_lastRightHandlingScalarApplied:0.00})";
        }

        /// <summary>
        /// Profile-level check based on TeamId strings. A blank id or the literal "None" never
        /// matches, unless AllowTreatAnyone is on.
        /// </summary>
        internal static bool CanTreat(MedicalProfile caregiver, MedicalProfile patient)
        {
            if (caregiver == null || patient == null) return false;
            if (Settings.AllowTreatAnyone) return true;
            return !string.IsNullOrWhiteSpace(caregiver.TeamId)
                && caregiver.TeamId != "None"
                && caregiver.TeamId == patient.TeamId;
        }

        /// <summary>
        /// Applies only the fields the command carries, clamps them to the same ranges as the
        /// setters, then saves. Admin changes therefore persist across restarts.
        /// </summary>
        internal static void ApplyAdminSettings(AdminCommand command)
        {
            if (command.MedicalEnabled.HasValue) Enabled = command.MedicalEnabled.Value;
            if (command.RealDamageIntake.HasValue) RealDamageIntakeEnabled = command.RealDamageIntake.Value;
            if (command.LogRealDamage.HasValue) LogRealDamage = command.LogRealDamage.Value;
            if (command.EnforceDeath.HasValue) EnforceMedicalDeath = command.EnforceDeath.Value;
            if (command.EnforceIncapacitation.HasValue) EnforceIncapacitation = command.EnforceIncapacitation.Value;
            if (command.IncapacitationMuffle.HasValue) IncapacitationMuffle = command.IncapacitationMuffle.Value;
            if (command.EnforceMovementPenalties.HasValue) EnforceMovementPenalties = command.EnforceMovementPenalties.Value;
            if (command.AllowTreatAnyone.HasValue) Settings.AllowTreatAnyone = command.AllowTreatAnyone.Value;
            if (command.IncapacitatedSeconds.HasValue) Settings.IncapacitatedSeconds = Mathf.Clamp(command.IncapacitatedSeconds.Value, 5f, 300f);
            if (command.DeadSeconds.HasValue) Settings.DeadSeconds = Mathf.Clamp(command.DeadSeconds.Value, 0f, 120f);
            if (command.TreatmentRangeMeters.HasValue) Settings.TreatmentRangeMeters = Mathf.Clamp(command.TreatmentRangeMeters.Value, 1f, 12f);
            if (command.TreatmentMoveCancelMeters.HasValue) Settings.TreatmentMoveCancelMeters = Mathf.Clamp(command.TreatmentMoveCancelMeters.Value, 0.25f, 6f);
            if (command.BleedoutScale.HasValue) Settings.BleedoutScale = Mathf.Clamp(command.BleedoutScale.Value, 0f, 5f);
            SavePrefs();
            DiagnosticsTelemetry.Event("medical", "admin_settings_applied", "info", FormatTreatmentRules());
            MedicalMenu.MarkDirty();
        }

        /// <summary>
        /// Clamps like the host setter but does not save. RestoreLocalMedicalRules can therefore
        /// reload the stored values when the session ends.
        /// </summary>
        internal static void ApplySessionMedicalRules(bool headshotsInstantKill, float incapacitatedSeconds, float deadSeconds, float bleedoutScale, bool allowTreatAnyone, float treatmentRangeMeters, float treatmentMoveCancelMeters)
        {
            Settings.IncapacitatedSeconds = Mathf.Clamp(incapacitatedSeconds, 5f, 300f);
            Settings.DeadSeconds = Mathf.Clamp(deadSeconds, 0f, 120f);
            Settings.BleedoutScale = Mathf.Clamp(bleedoutScale, 0f, 5f);
            Settings.AllowTreatAnyone = allowTreatAnyone;
            Settings.TreatmentRangeMeters = Mathf.Clamp(treatmentRangeMeters, 1f, 12f);
            Settings.TreatmentMoveCancelMeters = Mathf.Clamp(treatmentMoveCancelMeters, 0.25f, 6f);
            DiagnosticsTelemetry.Event("medical", "session_rules_applied", "info",
                $"headshots {Settings.HeadshotsInstantKill} | incap {Settings.IncapacitatedSeconds:0.#}s | dead {Settings.DeadSeconds:0.#}s | bleedout {Settings.BleedoutScale:0.##} | {FormatTreatmentRules()}");
            MedicalMenu.MarkDirty();
        }

        internal static void RestoreLocalMedicalRules()
        {
            // Reapplies every stored value, replacing the session rules held in Settings.
            LoadPrefs();
            DiagnosticsTelemetry.Event("medical", "local_rules_restored", "info", FormatTreatmentRules());
            MedicalMenu.MarkDirty();
        }

        internal static void SetIncapacitatedSeconds(float value)
        {
            // Values are clamped before being saved. For example, 2 is stored as 5 and 400 as 300.
            Settings.IncapacitatedSeconds = Mathf.Clamp(value, 5f, 300f);
            SavePrefs();
            MedicalMenu.MarkDirty();
        }

        internal static void SetDeadSeconds(float value)
        {
            Settings.DeadSeconds = Mathf.Clamp(value, 0f, 120f);
            SavePrefs();
            MedicalMenu.MarkDirty();
        }

        internal static void SetBleedoutScale(float value)
        {
            Settings.BleedoutScale = Mathf.Clamp(value, 0f, 5f);
            SavePrefs();
            MedicalMenu.MarkDirty();
        }

        /// <summary>
        /// Same clamping as the session rules, but saved to preferences, so the values survive a
        /// restart.
        /// </summary>
        internal static void SetHostMedicalRules(bool headshotsInstantKill, float incapacitatedSeconds, float deadSeconds, float bleedoutScale, bool allowTreatAnyone, float treatmentRangeMeters, float treatmentMoveCancelMeters)
        {
            Settings.IncapacitatedSeconds = Mathf.Clamp(incapacitatedSeconds, 5f, 300f);
            Settings.DeadSeconds = Mathf.Clamp(deadSeconds, 0f, 120f);
            Settings.BleedoutScale = Mathf.Clamp(bleedoutScale, 0f, 5f);
            Settings.AllowTreatAnyone = allowTreatAnyone;
            Settings.TreatmentRangeMeters = Mathf.Clamp(treatmentRangeMeters, 1f, 12f);
            Settings.TreatmentMoveCancelMeters = Mathf.Clamp(treatmentMoveCancelMeters, 0.25f, 6f);
            SavePrefs();
            MedicalMenu.MarkDirty();
        }

        /// <summary>
        /// Read-only views of the current Settings, which may be the session, admin or stored
        /// values.
        /// </summary>
        internal static float IncapacitatedSeconds => Settings.IncapacitatedSeconds;
        internal static float DeadSeconds => Settings.DeadSeconds;
        internal static float RespawnResetSeconds => Settings.RespawnResetSeconds;
        internal static float TreatmentRangeMeters => Settings.TreatmentRangeMeters;
        internal static float TreatmentMoveCancelMeters => Settings.TreatmentMoveCancelMeters;
        internal static bool AllowTreatAnyone => Settings.AllowTreatAnyone;
        internal static bool HeadshotsInstantKill => Settings.HeadshotsInstantKill;
        internal static float BleedoutScale => Settings.BleedoutScale;

        // ============================================================
        // Internal
        // ============================================================

        private static void LoadPrefs()
        {
            // Stored values are copied into the runtime flags and Settings, with lower bounds
            // applied. IncapacitatedSeconds here has only the 5-second floor, not the 300-second
            // ceiling used by the setters.
            Enabled = _pEnabled.Value;
            RealDamageIntakeEnabled = _pRealDamageIntakeEnabled.Value;
            LogRealDamage = _pLogRealDamage.Value;
            EnforceMedicalDeath = _pEnforceMedicalDeath.Value;
            EnforceIncapacitation = _pEnforceIncapacitation.Value;
            IncapacitationMuffle = _pIncapacitationMuffle.Value;
            BlockManualGetUp = _pBlockManualGetUp.Value;
            EnforceMovementPenalties = _pEnforceMovementPenalties.Value;
            if (!_pHeadshotsInstantKill.Value)
            {
                // The stored headshot preference is always forced back on.
                _pHeadshotsInstantKill.Value = true;
                _prefs.SaveToFile(false);
            }
            Settings.AllowTreatAnyone = _pAllowTreatAnyone.Value;
            Settings.IncapacitatedSeconds = Mathf.Max(5f, _pIncapacitatedSeconds.Value);
            Settings.DeadSeconds = Mathf.Max(0f, _pDeadSeconds.Value);
            Settings.BleedoutScale = Mathf.Max(0f, _pBleedoutScale.Value);
            // Death trauma is raised to at least 40, then incapacitation trauma is kept between 20
            // and that value. For example, death 40 with a stored incapacitation of 55 becomes 40.
            Settings.ChestDeathTrauma = Mathf.Max(40f, _pChestDeathTrauma.Value);
            Settings.ChestIncapacitatedTrauma = Mathf.Clamp(_pChestIncapacitatedTrauma.Value, 20f, Settings.ChestDeathTrauma);
            Settings.TreatmentRangeMeters = Mathf.Clamp(_pTreatmentRangeMeters.Value, 1f, 12f);
            Settings.TreatmentMoveCancelMeters = Mathf.Clamp(_pTreatmentMoveCancelMeters.Value, 0.25f, 6f);
        }

        /// <summary>
        /// Lazy creation point behind every public accessor. Many methods call it first, so none of
        /// them sees a null profile.
        /// </summary>
        private static void EnsureLocalProfile()
        {
            if (_localProfile != null) return;
            _localProfile = new MedicalProfile("local", "Local Player");
        }

        private static string Clean(string value, string fallback)
        {
            // Blank input gives the fallback. Otherwise the value is trimmed.
            return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        }

        /// <summary>
        /// A null region means the treatment applies to all regions or to none, and it is labeled
        /// that way in diagnostics.
        /// </summary>
        private static string FormatRegion(MedicalBodyRegion? region) => region.HasValue ? region.Value.DisplayName() : "all/no region";
        /// <summary>
        /// The three treatment settings in one line, attached to treatment and rules telemetry.
        /// </summary>
        private static string FormatTreatmentRules() => $"allowTreatAnyone {Settings.AllowTreatAnyone} | range {Settings.TreatmentRangeMeters:0.##}m | moveCancel {Settings.TreatmentMoveCancelMeters:0.##}m";
    }
}
