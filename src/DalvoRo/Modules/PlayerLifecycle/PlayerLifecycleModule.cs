/*
 * Runs the local player's casualty lifecycle as one static state machine: knockdown,
 * incapacitation, death, and respawn through a corpse snapshot barrier, health recovery, rig
 * recovery and placement. Update compares MedicalModule.LocalState with the last observed state
 * and handles any transition. It then advances the current phase against GalriBexClock, and
 * finally runs a failsafe that forces a respawn that stays stuck too long. Harmony prefixes on the
 * rig, Health and Player_Health methods stop native get-up, respawn and kill damage while this
 * lifecycle owns the body. All progress lives in shared static fields that Reset clears on scene
 * ready, level rebuild, shutdown and settings changes.
 */
using System;
using BoneLib;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using MelonLoader;
using DalvoRo.Modules.Corpses;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.FusionSync;
using DalvoRo.Modules.Medical;
using DalvoRo.Modules.Milsim;
using UnityEngine;

namespace DalvoRo.Modules.PlayerLifecycle
{
    /// <summary>
    /// Keeps every lifecycle field static, so there is exactly one lifecycle for the local player,
    /// and every entry point reads and writes the same phase, sequence and timers.
    /// </summary>
    internal static class PlayerLifecycleModule
    {
        /// <summary>
        /// Minimum wait between sending the respawn boundary and starting health recovery. The real
        /// wait is the larger of this and MedicalModule.RespawnResetSeconds, so a 0.5 s reset
        /// setting still waits 0.75 s.
        /// </summary>
        private const float CorpseSnapshotBarrierSeconds = 0.75f;
        private const float RecoveryRetrySeconds = 0.10f;
        /// <summary>
        /// Deadline for each of HealthRecovery, RigRecovery and ManualRigRecovery, counted from
        /// when that phase starts.
        /// </summary>
        private const float RecoveryTimeoutSeconds = 3.0f;
        private const float PlacementRetrySeconds = 0.10f;
        private const float PlacementTimeoutSeconds = 4.0f;
        /// <summary>
        /// Added to RespawnResetSeconds to decide when an Idle lifecycle under a Respawning medical
        /// state counts as stuck, and also part of the active-phase failsafe limit.
        /// </summary>
        private const float StuckRespawnGraceSeconds = 2.0f;
        /// <summary>
        /// Spacing between emergency respawn attempts while the failsafe condition holds.
        /// </summary>
        private const float EmergencyRespawnRetrySeconds = 0.50f;
        /// <summary>
        /// Minimum gap between repeated "waiting" reports from the failsafe, so a stuck respawn
        /// does not log every half second.
        /// </summary>
        private const float EmergencyRespawnReportSeconds = 3.0f;
        /// <summary>
        /// Number of consecutive Update ticks the rig must report stable before a recovery phase
        /// may move on; any unstable tick restarts the count.
        /// </summary>
        private const int StableFramesRequired = 2;

        private static PlayerLifecyclePhase _phase = PlayerLifecyclePhase.Idle;
        /// <summary>
        /// Last medical state this module handled; Update compares it with the live state to detect
        /// transitions.
        /// </summary>
        private static MedicalState _observedMedicalState = MedicalState.Alive;
        /// <summary>
        /// Incremented by BeginDeath for each death, wrapping from int.MaxValue back to 1. It ties
        /// respawn-placement moves and the network boundary and completion messages to one death;
        /// Reset leaves it unchanged.
        /// </summary>
        private static int _sequence;
        private static float _phaseStartedAt;
        /// <summary>
        /// Absolute clock time before which the current phase's next retry must not run.
        /// </summary>
        private static float _nextActionAt;
        /// <summary>
        /// Absolute clock time after which the current recovery or placement phase aborts.
        /// </summary>
        private static float _deadline;
        /// <summary>
        /// Earliest time of the next emergency attempt; 0 means no attempt is scheduled.
        /// </summary>
        private static float _nextEmergencyRespawnAt;
        private static float _lastEmergencyRespawnReportAt;
        private static int _stableFrames;
        /// <summary>
        /// Absolute release time for a knockdown. Only raised by RequestKnockdown, and cleared when
        /// the knockdown ends or manual recovery starts.
        /// </summary>
        private static float _knockdownReleaseAt;
        /// <summary>
        /// Set once the death is recorded for the current sequence. Reset uses it to decide whether
        /// peers still need a respawn completion message.
        /// </summary>
        private static bool _deathRecorded;
        /// <summary>
        /// True once the respawn boundary for this death has been sent; the failsafe sends it only
        /// if this is still false.
        /// </summary>
        private static bool _corpseBoundaryStarted;
        /// <summary>
        /// Phase that manual recovery started from, used on completion to decide whether Medical's
        /// incapacitated state must be reset.
        /// </summary>
        private static PlayerLifecyclePhase _manualRecoveryFromPhase = PlayerLifecyclePhase.Idle;
        private static HarmonyLib.Harmony _harmony;
        /// <summary>
        /// Kept so Shutdown can unsubscribe the exact delegate instance it subscribed.
        /// </summary>
        private static Player_Health.PlayerDeath _nativeDeathCallback;
        private static bool _nativeDeathRegistered;

        internal static PlayerLifecyclePhase Phase => _phase;
        internal static int Sequence => _sequence;
        internal static bool Active => _phase != PlayerLifecyclePhase.Idle;
        internal static bool KnockdownActive => _phase == PlayerLifecyclePhase.Knockdown;

        /// <summary>
        /// Installs the Harmony prefixes first; a missing target method throws out of Init. A
        /// failed death-signal subscription is swallowed here and retried on every Update.
        /// </summary>
        internal static void Init()
        {
            RegisterHarmonyBoundaries();
            RegisterNativeDeathSignal();
            MelonLogger.Msg("[Lifecycle] Single-owner player lifecycle initialized");
        }

        /// <summary>
        /// Called once per frame. Transitions are handled before the phase switch, so a phase
        /// entered by a transition can be checked in the same tick. The failsafe runs last and sees
        /// the phase as this tick left it.
        /// </summary>
        internal static void Update()
        {
            // Health control is held only while the mod, Medical and enforced medical death are
            // all on; otherwise it is released each frame.
            PlayerHealthLifecycleController.UpdateControl(
                GalriBexRuntime.ModEnabled &&
                MedicalModule.Enabled &&
                MedicalModule.EnforceMedicalDeath);

            // Returns immediately once registered, so this is only a retry until the game's player
            // health exists.
            RegisterNativeDeathSignal();
            MedicalState state = MedicalModule.LocalState;
            // Only the net change between two frames is seen; a state that comes and goes between
            // ticks never reaches HandleMedicalTransition.
            if (state != _observedMedicalState)
            {
                HandleMedicalTransition(_observedMedicalState, state);
                _observedMedicalState = state;
            }

            // Runs every frame so that toggling EnforceIncapacitation while already incapacitated
            // puts the rig down or brings it up.
            ReconcileIncapacitationSetting(state);
            float now = GalriBexClock.Now;
            switch (_phase)
            {
                // Idle, DeadHold, Incapacitated and Failed have no timed step here. DeadHold waits
                // for Medical to reach Respawning, and Failed waits for the failsafe.
                case PlayerLifecyclePhase.Knockdown:
                    if (now >= _knockdownReleaseAt) EndKnockdown();
                    break;
                // BeginRespawnHold moves straight into the barrier, so this case only restarts the
                // barrier if the phase is somehow left at RespawnHold.
                case PlayerLifecyclePhase.RespawnHold:
                    BeginCorpseSnapshotBarrier();
                    break;
                case PlayerLifecyclePhase.CorpseSnapshotBarrier:
                    if (now >= _nextActionAt) BeginHealthRecovery();
                    break;
                case PlayerLifecyclePhase.HealthRecovery:
                    UpdateHealthRecovery(now);
                    break;
                case PlayerLifecyclePhase.RigRecovery:
                    UpdateRigRecovery(now);
                    break;
                case PlayerLifecyclePhase.ManualRigRecovery:
                    UpdateManualRigRecovery(now);
                    break;
                case PlayerLifecyclePhase.Placement:
                    UpdatePlacement(now);
                    break;
            }

            // Acts only while Medical is Respawning, whatever the phase.
            UpdateRespawnFailsafe(now, state);
        }

        /// <summary>
        /// Physics-step work: keeps a downed rig down, stabilizes held items and advances the
        /// recovery settle step.
        /// </summary>
        internal static void FixedUpdate()
        {
            PlayerRigLifecycleController.MaintainDownState();
            PlayerHeldItemStabilizer.FixedUpdate();
            PlayerRigRecoverySettle.Step();
        }

        internal static void OnSceneReady(string sceneName)
        {
            // Releases health control as well, because a new scene begins with no lifecycle
            // ownership.
            Reset("Scene ready: " + sceneName, releaseHealthControl: true);
            // Forcing Alive means that if Medical is still Dead or Incapacitated, the next Update
            // treats it as a fresh transition and starts that sequence again.
            _observedMedicalState = MedicalState.Alive;
        }

        /// <summary>
        /// Tries to restore health and the rig before teardown. A failed recovery is only logged,
        /// and shutdown still resets, unsubscribes the death listener and removes every Harmony
        /// patch.
        /// </summary>
        internal static void Shutdown()
        {
            try
            {
                TryRecoverForSessionExit("mod shutdown", out _);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("Lifecycle", "shutdown.recover", "LIFECYCLE_SHUTDOWN_RECOVERY_FAILED",
                    $"phase={_phase} sequence={_sequence} recovery=continue_shutdown retry=none", ex);
            }
            Reset("mod shutdown", releaseHealthControl: true);
            if (_nativeDeathRegistered && _nativeDeathCallback != null)
            {
                try { Player_Health.OnPlayerDeath -= _nativeDeathCallback; }
                catch (Exception ex)
                {
                    DiagnosticLog.Warning("Lifecycle", "shutdown.detach_death_listener",
                        "LIFECYCLE_LISTENER_DETACH_FAILED", "recovery=continue_shutdown retry=none", ex);
                }
            }
            _nativeDeathCallback = null;
            _nativeDeathRegistered = false;
            _harmony?.UnpatchSelf();
            _harmony = null;
        }

        internal static void OnLevelRebuilt(string reason)
        {
            // Emits a cancellation event only when a sequence was in progress; the reset itself is
            // unconditional.
            if (Active)
                DiagnosticsTelemetry.Event("lifecycle", "transaction_cancelled", "warning", $"sequence {_sequence} | {reason}");
            Reset(reason, releaseHealthControl: true);
            _observedMedicalState = MedicalState.Alive;
        }

        /// <summary>
        /// Reacts only when lifecycle control has just become disabled. When a rig is still owned,
        /// it tries to give the player back a usable body before letting go.
        /// </summary>
        internal static void OnRuntimeSettingsChanged()
        {
            if (!GalriBexRuntime.ModEnabled || !MedicalModule.Enabled || !MedicalModule.EnforceMedicalDeath)
            {
                // When recovery fails and an owned rig still exists, health control is released
                // but the rig is kept and the phase is set to Failed. RigRecoveryPrefix keeps
                // blocking external get-up in that case even with Medical off.
                if (Active && !TryRecoverForSessionExit("runtime lifecycle control disabled", out string recoveryResult) &&
                    PlayerRigLifecycleController.CurrentOwnedRigExists)
                {
                    DiagnosticsTelemetry.Event("lifecycle", "runtime_control_disable_recovery_failed", "error",
                        recoveryResult);
                    PlayerHealthLifecycleController.Reset("runtime lifecycle control disabled");
                    _phase = PlayerLifecyclePhase.Failed;
                    return;
                }
                // Reached when idle, when recovery succeeded, or when no owned rig is left. After
                // a successful recovery this second Reset also releases health control, which
                // TryRecoverForSessionExit kept.
                Reset("runtime lifecycle control disabled", releaseHealthControl: true);
            }
        }

        /// <summary>
        /// Turns a native respawn request into a Medical respawn only when Medical is Dead. The
        /// following Update then sees Dead to Respawning and starts the respawn hold.
        /// </summary>
        internal static void SignalNativeRespawn()
        {
            if (MedicalModule.LocalState == MedicalState.Dead)
                MedicalModule.BeginLifecycleRespawn("Native respawn signal adopted");
            DiagnosticsTelemetry.Event("lifecycle", "native_respawn_signal", "info", $"phase {_phase} | sequence {_sequence}");
        }

        /// <summary>
        /// Knockdown is refused while Medical already owns the body or while another lifecycle
        /// phase runs. A repeat request during a knockdown re-enters the rig and can only push the
        /// release time later.
        /// </summary>
        internal static bool RequestKnockdown(float seconds, out string result)
        {
            MedicalState state = MedicalModule.LocalState;
            if (state == MedicalState.Incapacitated || state == MedicalState.Dead ||
                state == MedicalState.Respawning)
            {
                result = "Medical casualty state already owns the body";
                return false;
            }
            if (_phase != PlayerLifecyclePhase.Idle && _phase != PlayerLifecyclePhase.Knockdown)
            {
                result = $"Lifecycle {_phase} rejected explosion knockdown";
                return false;
            }
            if (!PlayerRigLifecycleController.EnterKnockdown(out result)) return false;

            _phase = PlayerLifecyclePhase.Knockdown;
            _phaseStartedAt = GalriBexClock.Now;
            // Duration is clamped to 0.4–8 s and combined with any existing release. For example,
            // a request at t=10 for 20 s releases at 18; a later request at t=12 for 1 s keeps 18
            // because max(18, 13) is 18.
            _knockdownReleaseAt = Math.Max(_knockdownReleaseAt,
                GalriBexClock.Now + Mathf.Clamp(seconds, 0.40f, 8.0f));
            return true;
        }

        /// <summary>
        /// Decides whether a local teleport may run, per reason. Respawn placement and ragdoll
        /// anchors have their own phase rules; every other move needs an Idle lifecycle, an upright
        /// rig and a non-casualty medical state.
        /// </summary>
        internal static bool CanMoveLocal(PlayerTeleportReason reason, int lifecycleSequence, out string result)
        {
            MedicalState state = MedicalModule.LocalState;
            if (reason == PlayerTeleportReason.RespawnPlacement)
            {
                // The sequence must match, so a placement request left over from an earlier death
                // is refused.
                bool allowed = _phase == PlayerLifecyclePhase.Placement &&
                               lifecycleSequence == _sequence &&
                               state == MedicalState.Respawning &&
                               !PlayerRigLifecycleController.IsDown;
                result = allowed ? "Respawn placement authorized" :
                    $"Respawn move rejected in {_phase} for sequence {lifecycleSequence}";
                return allowed;
            }

            if (reason == PlayerTeleportReason.RagdollRecoveryAnchor)
            {
                // Anchor moves are allowed during knockdown, incapacitation and the recovery
                // phases, but never while the rig is down, and never during death or placement
                // phases.
                bool allowed = !PlayerRigLifecycleController.IsDown &&
                               (_phase == PlayerLifecyclePhase.Idle ||
                                _phase == PlayerLifecyclePhase.Knockdown ||
                                _phase == PlayerLifecyclePhase.Incapacitated ||
                                _phase == PlayerLifecyclePhase.RigRecovery ||
                                _phase == PlayerLifecyclePhase.ManualRigRecovery);
                result = allowed ? "Ragdoll recovery anchor authorized" :
                    $"Ragdoll recovery anchor rejected in {_phase}";
                return allowed;
            }

            if (_phase != PlayerLifecyclePhase.Idle || PlayerRigLifecycleController.IsDown)
            {
                result = $"Player move blocked while lifecycle is {_phase}";
                return false;
            }
            // With Medical off, any Idle, upright player may move regardless of the medical state
            // value.
            if (!MedicalModule.Enabled)
            {
                result = "Player move authorized while Medical is disabled";
                return true;
            }
            if (state == MedicalState.Alive || state == MedicalState.Injured || state == MedicalState.Critical)
            {
                result = "Player move authorized";
                return true;
            }
            result = "Player move blocked while Medical is " + state.DisplayName();
            return false;
        }

        /// <summary>
        /// Restores health first, then recovers a downed owned rig, and stops at the first failure
        /// without resetting anything, so the caller can retry. On success it resets the Medical
        /// and lifecycle state but keeps health control held.
        /// </summary>
        internal static bool TryRecoverForSessionExit(string reason, out string result)
        {
            // Captured before the reset so the result text names the state that was recovered
            // from.
            MedicalState state = MedicalModule.LocalState;
            if (!PlayerHealthLifecycleController.RestoreFullHealth(out result)) return false;

            if (PlayerRigLifecycleController.IsDown)
            {
                string rigResult;
                if (!PlayerRigLifecycleController.RecoverCurrentOwned(out rigResult))
                {
                    result = rigResult;
                    return false;
                }
            }

            MedicalModule.ResetLifecycleMedicalState(reason);
            Reset(reason, releaseHealthControl: false);
            result = "Medical " + state.DisplayName() + " state recovered for map return";
            return true;
        }

        /// <summary>
        /// Branch order matters. Entering Incapacitated returns early. Leaving Incapacitated for
        /// anything but Dead recovers the rig and then falls through to the Respawning and Alive
        /// checks. Incapacitated to Dead skips that recovery because BeginDeath takes over the rig.
        /// </summary>
        private static void HandleMedicalTransition(MedicalState from, MedicalState to)
        {
            DiagnosticsTelemetry.Event("lifecycle", "medical_state_observed", "info", $"{from} -> {to}");
            MedicalModule.MarkLifecycleStatusDirty();

            if (to == MedicalState.Incapacitated)
            {
                // With incapacitation not enforced, the medical state is recorded but the body is
                // left up.
                if (!GalriBexRuntime.ModEnabled || !MedicalModule.Enabled || !MedicalModule.EnforceIncapacitation)
                {
                    _phase = PlayerLifecyclePhase.Idle;
                    return;
                }
                _phase = PlayerLifecyclePhase.Incapacitated;
                _phaseStartedAt = GalriBexClock.Now;
                if (!PlayerRigLifecycleController.EnterIncapacitated(out string result))
                {
                    MelonLogger.Warning("[Lifecycle] " + result);
                    // If entering failed but the rig is already down, the Incapacitated phase is
                    // kept so the rig stays owned.
                    if (!PlayerRigLifecycleController.IsDown) _phase = PlayerLifecyclePhase.Idle;
                }
                return;
            }
            if (from == MedicalState.Incapacitated && to != MedicalState.Dead)
            {
                if (!PlayerRigLifecycleController.RecoverIncapacitation(out string recoverResult))
                    MelonLogger.Warning("[Lifecycle] " + recoverResult);
                _phase = PlayerLifecyclePhase.Idle;
            }

            if (to == MedicalState.Dead)
            {
                if (!GalriBexRuntime.ModEnabled || !MedicalModule.Enabled || !MedicalModule.EnforceMedicalDeath)
                {
                    _phase = PlayerLifecyclePhase.Idle;
                    return;
                }
                BeginDeath();
                return;
            }

            if (to == MedicalState.Respawning)
            {
                // Passive mode: the respawn is completed at once and the lifecycle never takes the
                // body.
                if (!GalriBexRuntime.ModEnabled || !MedicalModule.Enabled || !MedicalModule.EnforceMedicalDeath)
                {
                    MedicalModule.CompleteLifecycleRespawn("Passive medical telemetry reset");
                    _observedMedicalState = MedicalState.Alive;
                    _phase = PlayerLifecyclePhase.Idle;
                    return;
                }
                BeginRespawnHold();
                return;
            }

            // Medical returning Alive by some other path ends any running phase. Health control
            // stays held because enforcement may still be on.
            if (to == MedicalState.Alive && _phase != PlayerLifecyclePhase.Idle)
                Reset("Medical returned Alive", releaseHealthControl: false);
        }

        /// <summary>
        /// Enters or leaves the Incapacitated phase when the enforcement setting changes while
        /// Medical stays Incapacitated. Other phases are left untouched.
        /// </summary>
        private static void ReconcileIncapacitationSetting(MedicalState state)
        {
            if (state != MedicalState.Incapacitated) return;
            bool enabled = GalriBexRuntime.ModEnabled && MedicalModule.Enabled &&
                           MedicalModule.EnforceIncapacitation;
            if (enabled && _phase == PlayerLifecyclePhase.Idle)
            {
                _phase = PlayerLifecyclePhase.Incapacitated;
                _phaseStartedAt = GalriBexClock.Now;
                if (!PlayerRigLifecycleController.EnterIncapacitated(out string result))
                    MelonLogger.Warning("[Lifecycle] " + result);
            }
            else if (!enabled && _phase == PlayerLifecyclePhase.Incapacitated)
            {
                if (!PlayerRigLifecycleController.RecoverIncapacitation(out string result))
                    MelonLogger.Warning("[Lifecycle] " + result);
                _phase = PlayerLifecyclePhase.Idle;
                _phaseStartedAt = GalriBexClock.Now;
            }
        }

        /// <summary>
        /// If the rig cannot recover, the phase stays Knockdown. The release time has already
        /// passed, so the next Update tries again.
        /// </summary>
        private static void EndKnockdown()
        {
            if (!PlayerRigLifecycleController.RecoverKnockdown(out string result))
            {
                DiagnosticsTelemetry.Event("lifecycle", "knockdown_release_failed", "error", result);
                return;
            }
            _phase = PlayerLifecyclePhase.Idle;
            _phaseStartedAt = GalriBexClock.Now;
            _knockdownReleaseAt = 0f;
        }

        /// <summary>
        /// Starts a new death sequence. If the rig cannot enter the death pose, the sequence aborts
        /// to Failed before the death is recorded, and the failsafe takes over once Medical reaches
        /// Respawning.
        /// </summary>
        private static void BeginDeath()
        {
            // Wraps to 1 instead of overflowing, so a valid sequence is never 0 or negative after
            // a death.
            _sequence = _sequence == int.MaxValue ? 1 : _sequence + 1;
            _phase = PlayerLifecyclePhase.DeadHold;
            _phaseStartedAt = GalriBexClock.Now;
            _deathRecorded = false;
            _corpseBoundaryStarted = false;
            if (!PlayerRigLifecycleController.EnterDeath(out string rigResult))
            {
                DiagnosticLog.Failure("Lifecycle", "death.enter", "LIFECYCLE_DEATH_RIG_FAILED",
                    $"phase={_phase} sequence={_sequence} reason={rigResult} result=death_sequence_aborted retry=none", null);
                Abort("Death rig presentation failed: " + rigResult);
                return;
            }
            RecordDeathOnce();
            DiagnosticsTelemetry.Event("lifecycle", "death_sequence_started", "info", $"sequence {_sequence} | {rigResult}");
        }

        /// <summary>
        /// Records the death and captures the death inventory at most once until BeginDeath or
        /// Reset clears the flag.
        /// </summary>
        private static void RecordDeathOnce()
        {
            if (_deathRecorded) return;
            _deathRecorded = true;
            MedicalModule.RecordLifecycleDeath();
            MilsimLoadouts.CaptureDeathInventory();
        }

        /// <summary>
        /// A Failed sequence is not restarted here; the failsafe owns it. If Respawning arrives
        /// without a DeadHold first, BeginDeath runs now so the sequence number, rig pose and
        /// inventory capture still happen.
        /// </summary>
        private static void BeginRespawnHold()
        {
            if (_phase == PlayerLifecyclePhase.Failed)
            {
                DiagnosticsTelemetry.Event("lifecycle", "respawn_hold_blocked_after_failure", "warning", $"sequence {_sequence}");
                return;
            }
            if (_phase != PlayerLifecyclePhase.DeadHold) BeginDeath();
            if (_phase == PlayerLifecyclePhase.Failed) return;
            _phase = PlayerLifecyclePhase.RespawnHold;
            _phaseStartedAt = GalriBexClock.Now;
            _nextActionAt = GalriBexClock.Now;
            DiagnosticsTelemetry.Event("lifecycle", "respawn_hold_started", "info", $"sequence {_sequence} | snapshot now; recover after respawn hold");
            // RespawnHold is passed through at once: the boundary is sent and the barrier wait
            // starts in the same call.
            BeginCorpseSnapshotBarrier();
        }

        /// <summary>
        /// Sends the respawn boundary for the current sequence and requests a heartbeat, then waits
        /// for max(0.75 s, RespawnResetSeconds) before health recovery. A failed send only changes
        /// the log level; the sequence goes on.
        /// </summary>
        private static void BeginCorpseSnapshotBarrier()
        {
            _corpseBoundaryStarted = true;
            _phase = PlayerLifecyclePhase.CorpseSnapshotBarrier;
            _phaseStartedAt = GalriBexClock.Now;
            _nextActionAt = GalriBexClock.Now +
                            Math.Max(CorpseSnapshotBarrierSeconds, MedicalModule.RespawnResetSeconds);
            bool sent = FusionSyncCompat.SendRespawnBoundary(_sequence);
            FusionSyncModule.RequestHeartbeat();
            DiagnosticsTelemetry.Event("lifecycle", "corpse_snapshot_boundary",
                sent ? "info" : "warning", $"sequence {_sequence} | reliable boundary sent={sent}");
        }

        private static void BeginHealthRecovery()
        {
            // Death weapons are finalized before any health or rig recovery begins.
            CorpseModule.FinalizeLocalDeathWeapons();
            _phase = PlayerLifecyclePhase.HealthRecovery;
            _phaseStartedAt = GalriBexClock.Now;
            _nextActionAt = GalriBexClock.Now;
            _deadline = GalriBexClock.Now + RecoveryTimeoutSeconds;
        }

        /// <summary>
        /// Retries every 0.1 s until health restore and rig recovery issue both succeed, aborting
        /// once the 3 s deadline passes. For example, starting at t=20, attempts run at 20.0, 20.1
        /// and so on, and the first check after 23.0 aborts. Health is restored again on each retry
        /// while the rig step keeps failing.
        /// </summary>
        private static void UpdateHealthRecovery(float now)
        {
            if (now < _nextActionAt) return;
            if (now > _deadline)
            {
                Abort("Health recovery timed out");
                return;
            }
            _nextActionAt = now + RecoveryRetrySeconds;
            if (!PlayerHealthLifecycleController.RestoreFullHealth(out string health)) return;
            if (!PlayerRigLifecycleController.IssueDeathRecovery(out string rig)) return;
            MilsimModule.OnLifecycleRespawnStarted(_sequence);
            _phase = PlayerLifecyclePhase.RigRecovery;
            _phaseStartedAt = now;
            _deadline = now + RecoveryTimeoutSeconds;
            _stableFrames = 0;
            DiagnosticsTelemetry.Event("lifecycle", "health_recovery_completed", "info", $"sequence {_sequence} | {health} | {rig}");
        }

        /// <summary>
        /// Checked every tick with no retry spacing. The rig must finish any issued recovery and
        /// then report stable on 2 consecutive ticks before placement gets its own 4 s deadline.
        /// </summary>
        private static void UpdateRigRecovery(float now)
        {
            if (now > _deadline)
            {
                Abort("Rig did not become stable after recovery");
                return;
            }
            if (PlayerRigLifecycleController.IsDown &&
                !PlayerRigLifecycleController.CompleteIssuedRecoveryIfReady(out _))
            {
                _stableFrames = 0;
                return;
            }
            if (!PlayerRigLifecycleController.IsStable(out _))
            {
                _stableFrames = 0;
                return;
            }
            _stableFrames++;
            if (_stableFrames < StableFramesRequired) return;
            _phase = PlayerLifecyclePhase.Placement;
            _phaseStartedAt = now;
            _nextActionAt = now;
            _deadline = now + PlacementTimeoutSeconds;
        }

        /// <summary>
        /// Only valid from Knockdown or Incapacitated, and only after the rig accepts the recovery.
        /// The origin phase is stored, and the knockdown timer is cleared so it cannot fire
        /// afterwards.
        /// </summary>
        private static bool BeginManualRecovery(out string result)
        {
            if (_phase != PlayerLifecyclePhase.Knockdown && _phase != PlayerLifecyclePhase.Incapacitated)
            {
                result = $"Manual recovery is not allowed while lifecycle is {_phase}";
                return false;
            }
            if (!PlayerRigLifecycleController.IssueManualRecovery(out result)) return false;
            _manualRecoveryFromPhase = _phase;
            _phase = PlayerLifecyclePhase.ManualRigRecovery;
            _phaseStartedAt = GalriBexClock.Now;
            _deadline = GalriBexClock.Now + RecoveryTimeoutSeconds;
            _stableFrames = 0;
            _knockdownReleaseAt = 0f;
            DiagnosticsTelemetry.Event("lifecycle", "manual_rig_recovery_started", "info", $"{_manualRecoveryFromPhase} | {result}");
            return true;
        }

        /// <summary>
        /// Same stability rule as UpdateRigRecovery, but it emits a waiting event on every unstable
        /// tick. It finishes by returning to Idle instead of placing the player.
        /// </summary>
        private static void UpdateManualRigRecovery(float now)
        {
            if (now > _deadline)
            {
                Abort("Manual rig recovery timed out");
                return;
            }
            if (PlayerRigLifecycleController.IsDown &&
                !PlayerRigLifecycleController.CompleteIssuedRecoveryIfReady(out string waitReason))
            {
                _stableFrames = 0;
                DiagnosticsTelemetry.Event("lifecycle", "manual_rig_recovery_waiting", "info", waitReason);
                return;
            }
            if (!PlayerRigLifecycleController.IsStable(out string reason))
            {
                _stableFrames = 0;
                DiagnosticsTelemetry.Event("lifecycle", "manual_rig_recovery_waiting", "info", reason);
                return;
            }
            _stableFrames++;
            if (_stableFrames < StableFramesRequired) return;

            // Only a get-up from incapacitation clears Medical, and only if Medical is still
            // Incapacitated. A knockdown get-up leaves Medical alone.
            if (_manualRecoveryFromPhase == PlayerLifecyclePhase.Incapacitated &&
                MedicalModule.LocalState == MedicalState.Incapacitated)
            {
                MedicalModule.ResetLifecycleMedicalState("Manual get-up recovery completed");
                // Setting the observed state here keeps the next Update from seeing an
                // Incapacitated-to-Alive transition and recovering the rig a second time.
                _observedMedicalState = MedicalState.Alive;
            }
            DiagnosticsTelemetry.Event("lifecycle", "manual_rig_recovery_completed", "info", $"{_manualRecoveryFromPhase} | {reason}");
            _phase = PlayerLifecyclePhase.Idle;
            _manualRecoveryFromPhase = PlayerLifecyclePhase.Idle;
            _phaseStartedAt = now;
            _stableFrames = 0;
        }

        /// <summary>
        /// Tries every 0.1 s. The destination is resolved again on each try. A pending rally
        /// authorization waits until the deadline; an implausible destination aborts at once; a
        /// failed move aborts unless the rig is only missing, which is retried until the deadline.
        /// </summary>
        private static void UpdatePlacement(float now)
        {
            if (now < _nextActionAt) return;
            _nextActionAt = now + PlacementRetrySeconds;

            bool teamSpawn = MilsimModule.TryResolveLifecycleRespawnPlacement(
                out Vector3 destination, out string placement, out string resolution);
            if (MilsimModule.RallyPlacementPending)
            {
                if (now > _deadline) Abort("Spawn authorization timed out");
                return;
            }
            if (!PlayerTeleportGateway.IsPlausible(destination))
            {
                Abort("No valid respawn destination: " + resolution);
                return;
            }

            if (!PlayerTeleportGateway.TryMoveLocal(destination, PlayerTeleportReason.RespawnPlacement,
                    _sequence, out string moveResult))
            {
                // Exact ordinal match on the gateway's message text, so a change to that wording
                // turns this retry into an abort.
                if (string.Equals(moveResult, "Player rig not found", StringComparison.Ordinal) && now <= _deadline) return;
                Abort(moveResult);
                return;
            }

            Complete(teamSpawn, placement, resolution);
        }

        /// <summary>
        /// Hands completion to Medical and Milsim, publishes it to peers, then returns to Idle. The
        /// result names the team placement or, for a native checkpoint, the resolution text.
        /// </summary>
        private static void Complete(bool teamSpawn, string placementName, string resolution)
        {
            string result = teamSpawn
                ? "Respawned at " + placementName
                : "Respawned at native checkpoint (" + resolution + ")";
            MedicalModule.CompleteLifecycleRespawn(result);
            MilsimModule.OnLifecycleRespawnCompleted(_sequence, teamSpawn, result);
            PublishRespawnCompletion();
            DiagnosticsTelemetry.Event("lifecycle", "death_sequence_completed", "info", $"sequence {_sequence} | {result}");
            _phase = PlayerLifecyclePhase.Idle;
            _phaseStartedAt = GalriBexClock.Now;
            _stableFrames = 0;
        }

        /// <summary>
        /// Leaves timers and flags as they are and only marks the sequence Failed. BeginRespawnHold
        /// then refuses to restart, and the failsafe's first attempt becomes due immediately.
        /// </summary>
        private static void Abort(string reason)
        {
            DiagnosticsTelemetry.Event("lifecycle", "death_sequence_aborted", "error", $"sequence {_sequence} | {_phase} | {reason}");
            MilsimModule.OnLifecycleRespawnAborted(_sequence, reason);
            _phase = PlayerLifecyclePhase.Failed;
            _nextEmergencyRespawnAt = GalriBexClock.Now;
        }

        /// <summary>
        /// Acts only while Medical is Respawning, for three cases: a Failed phase, an Idle phase
        /// older than RespawnResetSeconds + 2 s, or any active phase older than the failsafe limit.
        /// Attempts are spaced 0.5 s apart, and failure reports at least 3 s apart.
        /// </summary>
        private static void UpdateRespawnFailsafe(float now, MedicalState state)
        {
            if (state != MedicalState.Respawning)
            {
                // Leaving Respawning clears both timers, so the next respawn starts with no
                // backoff.
                _nextEmergencyRespawnAt = 0f;
                _lastEmergencyRespawnReportAt = 0f;
                return;
            }

            float stateAge = MedicalModule.LocalStateAgeSeconds;
            bool failedPhase = _phase == PlayerLifecyclePhase.Failed;
            bool idleStuck = _phase == PlayerLifecyclePhase.Idle &&
                             stateAge >= MedicalModule.RespawnResetSeconds + StuckRespawnGraceSeconds;
            bool deadlineBreached = _phase != PlayerLifecyclePhase.Failed &&
                                    _phase != PlayerLifecyclePhase.Idle &&
                                    stateAge >= GetRespawnFailsafeSeconds();
            if (!failedPhase && !idleStuck && !deadlineBreached) return;

            if (now < _nextEmergencyRespawnAt) return;
            _nextEmergencyRespawnAt = now + EmergencyRespawnRetrySeconds;

            string reason = failedPhase
                ? "failed lifecycle"
                : idleStuck ? "stale idle respawn" : $"stale {_phase} respawn";
            if (TryEmergencyCompleteRespawn(reason, out string result))
            {
                DiagnosticsTelemetry.Event("lifecycle", "respawn_failsafe_completed", "warning", $"sequence {_sequence} | {reason} | {result}");
                DiagnosticLog.Recovered("Lifecycle", "respawn.failsafe", "LIFECYCLE_RESPAWN_RECOVERED",
                    $"sequence={_sequence} reason={reason} result={result}");
                // Clearing the timer means that if Medical somehow stays Respawning, the next
                // attempt is not delayed.
                _nextEmergencyRespawnAt = 0f;
            }
            else if (now - _lastEmergencyRespawnReportAt >= EmergencyRespawnReportSeconds)
            {
                _lastEmergencyRespawnReportAt = now;
                DiagnosticsTelemetry.Event("lifecycle", "respawn_failsafe_waiting", "warning", $"sequence {_sequence} | {reason} | {result}");
                DiagnosticLog.Warning("Lifecycle", "respawn.failsafe", "LIFECYCLE_RESPAWN_WAITING",
                    $"phase={_phase} sequence={_sequence} reason={reason} result={result} retry=scheduled", null);
            }
        }

        /// <summary>
        /// Sums the reset time and the recovery, placement and grace windows, with a floor of 10 s.
        /// RespawnResetSeconds = 5 gives 14 s, and 0.5 gives 9.5, which becomes 10.
        /// </summary>
        private static float GetRespawnFailsafeSeconds()
        {
            float restore = MedicalModule.RespawnResetSeconds;
            return Math.Max(10f, restore + RecoveryTimeoutSeconds + PlacementTimeoutSeconds + StuckRespawnGraceSeconds);
        }

        /// <summary>
        /// Compresses the normal respawn into one attempt: send the boundary if needed, wait out
        /// the barrier, restore health, bring the rig up, check stability once, then move or
        /// recover in place. Any wait or failure returns false so the failsafe can try again later.
        /// </summary>
        private static bool TryEmergencyCompleteRespawn(string reason, out string result)
        {
            // A respawn seen before any BeginDeath leaves the sequence at 0; the boundary and move
            // then use 1.
            if (_sequence <= 0) _sequence = 1;

            // When the boundary is sent here, the phase becomes CorpseSnapshotBarrier, so the
            // normal Update path can also resume the sequence from there.
            if (!_corpseBoundaryStarted) BeginCorpseSnapshotBarrier();
            if (_phase == PlayerLifecyclePhase.CorpseSnapshotBarrier && GalriBexClock.Now < _nextActionAt)
            {
                result = "Waiting for corpse handoff before emergency recovery";
                return false;
            }

            if (!PlayerHealthLifecycleController.RestoreFullHealth(out string health))
            {
                result = health;
                return false;
            }

            string rig = "No owned casualty rig";
            if (PlayerRigLifecycleController.IsDown)
            {
                // A down flag with no owned rig left is stale ownership, so it is cleared rather
                // than recovered.
                if (!PlayerRigLifecycleController.CurrentOwnedRigExists)
                {
                    PlayerRigLifecycleController.Reset("respawn failsafe cleared stale rig ownership");
                    rig = "Stale rig ownership cleared";
                }
                else if (!PlayerRigLifecycleController.RecoverCurrentOwned(out rig))
                {
                    result = rig;
                    return false;
                }
            }

            if (!PlayerRigLifecycleController.IsStable(out string stability))
            {
                result = rig + " | " + stability;
                return false;
            }

            bool teamSpawn = MilsimModule.TryResolveLifecycleRespawnPlacement(
                out Vector3 destination, out string placement, out string resolution);
            if (MilsimModule.RallyPlacementPending)
            {
                result = "Waiting for rally spawn authorization";
                return false;
            }
            // Placement is entered before moving because CanMoveLocal authorizes a
            // RespawnPlacement move only in that phase and for the current sequence.
            if (PlayerTeleportGateway.IsPlausible(destination))
            {
                _phase = PlayerLifecyclePhase.Placement;
                _phaseStartedAt = GalriBexClock.Now;
                _deadline = GalriBexClock.Now + PlacementTimeoutSeconds;
                if (!PlayerTeleportGateway.TryMoveLocal(destination, PlayerTeleportReason.RespawnPlacement,
                        _sequence, out string move))
                {
                    // A failed move leaves the phase Failed, so the next failsafe tick tries
                    // again.
                    _phase = PlayerLifecyclePhase.Failed;
                    result = move;
                    return false;
                }
                Complete(teamSpawn, placement, resolution + "; respawn failsafe from " + reason);
                result = $"{health} | {rig} | {stability} | moved to {placement}";
                return true;
            }

            // Unlike UpdatePlacement, a missing destination does not abort: the player is
            // completed where they stand.
            result = $"{health} | {rig} | {stability} | no valid placement ({resolution}); recovered in place";
            MedicalModule.CompleteLifecycleRespawn("Respawn failsafe recovered in place: " + resolution);
            MilsimModule.OnLifecycleRespawnCompleted(_sequence, false, result);
            PublishRespawnCompletion();
            _phase = PlayerLifecyclePhase.Idle;
            _phaseStartedAt = GalriBexClock.Now;
            _stableFrames = 0;
            return true;
        }

        /// <summary>
        /// Clears all timers, flags and the phase but keeps the sequence number. If a recorded
        /// death was past DeadHold, a completion is published first so peers are not left waiting
        /// on that sequence. The rig controller and held items are always reset; health control
        /// only on request.
        /// </summary>
        private static void Reset(string reason, bool releaseHealthControl)
        {
            if (_deathRecorded && _phase != PlayerLifecyclePhase.DeadHold && _phase != PlayerLifecyclePhase.Idle)
                PublishRespawnCompletion();
            _phase = PlayerLifecyclePhase.Idle;
            _phaseStartedAt = 0f;
            _nextActionAt = 0f;
            _deadline = 0f;
            _nextEmergencyRespawnAt = 0f;
            _lastEmergencyRespawnReportAt = 0f;
            _stableFrames = 0;
            _knockdownReleaseAt = 0f;
            _deathRecorded = false;
            _corpseBoundaryStarted = false;
            _manualRecoveryFromPhase = PlayerLifecyclePhase.Idle;
            PlayerRigLifecycleController.Reset(reason);
            PlayerHeldItemStabilizer.Clear();
            if (releaseHealthControl) PlayerHealthLifecycleController.Reset(reason);
        }

        private static void PublishRespawnCompletion()
        {
            // The completion message is sent only when a local position is known; the heartbeat is
            // requested either way.
            if (FusionSyncModule.TryGetLocalPosition(out Vector3 position))
                FusionSyncCompat.SendRespawnCompletion(_sequence, position);
            FusionSyncModule.RequestHeartbeat();
        }

        /// <summary>
        /// Safe to call every frame: it returns once subscribed, and a failed subscription is
        /// swallowed and retried on the next call.
        /// </summary>
        private static void RegisterNativeDeathSignal()
        {
            if (_nativeDeathRegistered) return;
            try
            {
                // Wraps the managed handler in the game's PlayerDeath delegate type so it can be
                // added to the native event.
                _nativeDeathCallback = (Player_Health.PlayerDeath)new Action(OnNativeDeath);
                Player_Health.OnPlayerDeath += _nativeDeathCallback;
                _nativeDeathRegistered = true;
                MelonLogger.Msg("[Lifecycle] Registered native death signal");
            }
            catch
            {
                // Player may not exist yet. Polling MedicalModule still owns the tick path.
            }
        }

        /// <summary>
        /// Folds a native death into Medical unless the mod or Medical is off, or Medical is
        /// already Dead or Respawning. The Medical state change is then picked up by the next
        /// Update.
        /// </summary>
        private static void OnNativeDeath()
        {
            if (!GalriBexRuntime.ModEnabled || !MedicalModule.Enabled) return;
            MedicalState state = MedicalModule.LocalState;
            if (state == MedicalState.Dead || state == MedicalState.Respawning) return;
            MedicalModule.AdoptNativeLifecycleDeath("Unexpected native player death");
            DiagnosticsTelemetry.Event("lifecycle", "native_death_adopted", "warning",
                "Native death was folded into the GalriBex lifecycle");
        }

        /// <summary>
        /// Installs five prefixes at first priority. Any target or prefix that cannot be found
        /// throws and stops Init.
        /// </summary>
        private static void RegisterHarmonyBoundaries()
        {
            _harmony = new HarmonyLib.Harmony("GalriBex.PlayerLifecycle");
            PatchPrefix(typeof(PhysicsRig), "UnRagdollRig", nameof(UnRagdollPrefix));
            PatchPrefix(typeof(PhysicsRig), "TurnOnRig", nameof(TurnOnRigPrefix));
            PatchPrefix(typeof(PhysicsRig), "EnableBallLoco", nameof(EnableBallLocoPrefix));
            PatchPrefix(typeof(Health), "Respawn", nameof(RespawnPrefix));
            PatchPrefix(typeof(Player_Health), "ApplyKillDamage", nameof(ApplyKillDamagePrefix));
        }

        /// <summary>
        /// Looks up a public parameterless target method and a private static prefix on this class
        /// by name, and throws MissingMethodException if either is absent.
        /// </summary>
        private static void PatchPrefix(Type type, string methodName, string prefixName)
        {
            var method = type.GetMethod(methodName, Type.EmptyTypes);
            var prefix = typeof(PlayerLifecycleModule).GetMethod(prefixName,
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            if (method == null || prefix == null) throw new MissingMethodException(type.FullName, methodName);
            var harmonyPrefix = new HarmonyMethod(prefix) { priority = Priority.First };
            _harmony.Patch(method, prefix: harmonyPrefix);
        }

        /// <summary>
        /// UnRagdollRig, TurnOnRig and EnableBallLoco share one rule and differ only in the event
        /// name logged when a call is blocked.
        /// </summary>
        private static bool UnRagdollPrefix(PhysicsRig __instance)
        {
            return RigRecoveryPrefix(__instance, "manual_get_up_blocked");
        }

        private static bool TurnOnRigPrefix(PhysicsRig __instance)
        {
            return RigRecoveryPrefix(__instance, "manual_turn_on_blocked");
        }

        private static bool EnableBallLocoPrefix(PhysicsRig __instance)
        {
            return RigRecoveryPrefix(__instance, "ball_loco_enable_blocked");
        }

        /// <summary>
        /// Returns false to skip the native rig method. Authorized recoveries and upright rigs
        /// always pass. With the mod or Medical off, only a Failed phase can still block. With
        /// manual get-up allowed, a get-up during knockdown or incapacitation becomes a
        /// lifecycle-managed recovery. Otherwise the rig controller decides.
        /// </summary>
        private static bool RigRecoveryPrefix(PhysicsRig __instance, string blockedEvent)
        {
            if (PlayerRigLifecycleController.RecoveryAuthorized) return true;
            if (!PlayerRigLifecycleController.IsDown) return true;
            if (!GalriBexRuntime.ModEnabled || !MedicalModule.Enabled)
            {
                if (_phase == PlayerLifecyclePhase.Failed &&
                    PlayerRigLifecycleController.ShouldBlockExternalRigRecovery(__instance))
                {
                    DiagnosticsTelemetry.Event("lifecycle", blockedEvent, "info",
                        $"{_phase} | {PlayerRigLifecycleController.DescribeState()}");
                    return false;
                }
                return true;
            }

            if (!MedicalModule.BlockManualGetUp)
            {
                if (_phase == PlayerLifecyclePhase.Knockdown || _phase == PlayerLifecyclePhase.Incapacitated)
                {
                    bool started = BeginManualRecovery(out string recoveryResult);
                    DiagnosticsTelemetry.Event("lifecycle",
                        started ? "manual_get_up_recovery_started" : "manual_get_up_recovery_deferred",
                        started ? "info" : "warning", $"{_phase} | {recoveryResult}");
                    // The native call is skipped whether the managed recovery started or was
                    // deferred, so the rig never rises outside the lifecycle here.
                    return false;
                }
                if (PlayerRigLifecycleController.ShouldBlockExternalRigRecovery(__instance))
                {
                    DiagnosticsTelemetry.Event("lifecycle", "manual_get_up_blocked_by_phase", "info",
                        $"{_phase} | {PlayerRigLifecycleController.DescribeState()}");
                    return false;
                }
                return true;
            }

            // Idle, ManualRigRecovery and any phase not named here let the native call through.
            if (_phase != PlayerLifecyclePhase.Incapacitated && _phase != PlayerLifecyclePhase.Knockdown &&
                _phase != PlayerLifecyclePhase.DeadHold && _phase != PlayerLifecyclePhase.RespawnHold &&
                _phase != PlayerLifecyclePhase.CorpseSnapshotBarrier && _phase != PlayerLifecyclePhase.HealthRecovery &&
                _phase != PlayerLifecyclePhase.RigRecovery && _phase != PlayerLifecyclePhase.Placement &&
                _phase != PlayerLifecyclePhase.Failed)
                return true;

            bool blocked = PlayerRigLifecycleController.ShouldBlockExternalRigRecovery(__instance);
            if (blocked)
                DiagnosticsTelemetry.Event("lifecycle", blockedEvent, "info", $"{_phase} | {PlayerRigLifecycleController.DescribeState()}");
            return !blocked;
        }

        /// <summary>
        /// Intercepts only the local player's Health while health control is active. Outside a
        /// lifecycle, and with Medical neither Dead nor Respawning, the native respawn runs;
        /// otherwise it is turned into a respawn signal and skipped.
        /// </summary>
        private static bool RespawnPrefix(Health __instance)
        {
            if (!GalriBexRuntime.ModEnabled || !PlayerHealthLifecycleController.ControlActive ||
                !PlayerHealthLifecycleController.IsLocal(__instance))
                return true;

            MedicalState state = MedicalModule.LocalState;
            if (!Active && state != MedicalState.Dead && state != MedicalState.Respawning)
                return true;

            SignalNativeRespawn();
            return false;
        }

        /// <summary>
        /// Skips native kill damage on the local player while health control is active. Damage on
        /// another rig's Player_Health passes. If a rig cannot be resolved, the call is blocked,
        /// and if the lookup throws, it passes.
        /// </summary>
        private static bool ApplyKillDamagePrefix(Player_Health __instance)
        {
            if (!GalriBexRuntime.ModEnabled || !PlayerHealthLifecycleController.ControlActive)
                return true;

            try
            {
                RigManager localRig = Player.RigManager;
                RigManager sourceRig = __instance
                    ? __instance.GetComponentInParent<RigManager>()
                    : null;
                if (localRig && sourceRig && sourceRig != localRig)
                    return true;
            }
            catch
            {
                return true;
            }

            DiagnosticsTelemetry.Event("lifecycle", "native_kill_blocked", "info", "Medical mortality is owned by the GalriBex lifecycle");
            return false;
        }
    }
}
