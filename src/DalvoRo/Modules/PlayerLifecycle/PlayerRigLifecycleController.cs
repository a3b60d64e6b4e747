/*
 * Takes control of the local player's rig for three down states (explosion knockdown, medical
 * incapacitation and death), puts the body into a ragdoll presentation, and later brings it back
 * through a staged recovery. An entry leaves any seat and releases held objects. It then records
 * the rig by instance ids, shuts the rig down, ragdolls it through Fusion or natively, and
 * disables ball locomotion, setting a flag for each change it applied. Recovery is split in two.
 * IssueRecovery undoes only the flagged changes, in a fixed order, marking each step done so a
 * retry resumes where it stopped. CompleteRecoveryIfReady then checks the rig's observable state
 * and clears ownership. All state is static and shared by every caller, and a replaced rig with
 * different instance ids is never treated as owned.
 */
using BoneLib;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using MelonLoader;
using DalvoRo.Modules.Corpses;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.FusionSync;
using UnityEngine;

namespace DalvoRo.Modules.PlayerLifecycle
{
    /// <summary>
    /// Static state machine for the local rig; callers read the result string of each method for
    /// telemetry and UI, and the bool for success.
    /// </summary>
    internal static class PlayerRigLifecycleController
    {
        /// <summary>
        /// Which down state currently owns the rig. Knockdown can be promoted to Incapacitation in
        /// place, and any state can pass to Death through EnterDeath.
        /// </summary>
        private enum Ownership
        {
            None,
            Knockdown,
            Incapacitation,
            Death
        }

        /// <summary>
        /// None means nothing is owned, and the instance ids below are then zero.
        /// </summary>
        private static Ownership _ownership;
        private static RigManager _ownedRig;
        /// <summary>
        /// Unity instance ids of the owned RigManager and PhysicsRig. Zero is treated as unowned by
        /// IsOwnedRig and IsOwnedPhysicsRig, and ClearOwnership writes zero here.
        /// </summary>
        private static int _ownedRigInstanceId;
        private static int _ownedPhysicsRigInstanceId;
        /// <summary>
        /// The ByLifecycle flags record which changes this class itself applied, so recovery undoes
        /// only those. For example, ball locomotion is re-enabled only when
        /// _ballLocoDisabledByLifecycle is set.
        /// </summary>
        private static bool _nativeRagdollByLifecycle;
        private static bool _fusionRagdollByLifecycle;
        private static bool _ballLocoDisabledByLifecycle;
        private static bool _rigShutdownByLifecycle;
        /// <summary>
        /// Set only after shutdown, ragdoll and ball locomotion disabling have all succeeded, or
        /// when MaintainDownState re-disables ball locomotion while a ragdoll is recorded.
        /// Knockdown promotion and death inheritance depend on it.
        /// </summary>
        private static bool _downPresentationEstablished;
        /// <summary>
        /// Started is set on the first IssueRecovery call. Issued is set once every undo step is
        /// done and the settle phase has begun.
        /// </summary>
        private static bool _recoveryStartedByLifecycle;
        private static bool _recoveryIssuedByLifecycle;
        /// <summary>
        /// Per-step completion marks, so a recovery that failed partway skips the steps it already
        /// finished on the next attempt.
        /// </summary>
        private static bool _recoveryTurnOnDone;
        private static bool _recoveryRagdollReleaseDone;
        private static bool _recoveryKinematicLegsDone;
        private static bool _recoveryBallLocoDone;
        /// <summary>
        /// Limits the "maintenance suspended" event to one per recovery. ResetRecoveryProgress
        /// clears it.
        /// </summary>
        private static bool _downMaintenanceSuspendedLogged;
        /// <summary>
        /// True only while RunAuthorized is executing, which lets external hooks tell this class's
        /// own recovery calls apart from others.
        /// </summary>
        private static bool _recoveryAuthorized;

        internal static bool IsDown => _ownership != Ownership.None;
        internal static bool RecoveryAuthorized => _recoveryAuthorized;
        internal static int OwnedRigInstanceId => _ownedRigInstanceId;
        internal static int OwnedPhysicsRigInstanceId => _ownedPhysicsRigInstanceId;
        internal static bool BallLocoDisabledByLifecycle => _ballLocoDisabledByLifecycle;
        internal static bool RigShutdownByLifecycle => _rigShutdownByLifecycle;
        internal static bool DownPresentationEstablished => _downPresentationEstablished;
        internal static bool RecoveryStartedByLifecycle => _recoveryStartedByLifecycle;
        internal static bool RecoveryIssuedByLifecycle => _recoveryIssuedByLifecycle;
        /// <summary>
        /// Re-reads Player.RigManager on every access, so it turns false as soon as the owned rig
        /// is replaced or destroyed.
        /// </summary>
        internal static bool CurrentOwnedRigExists => TryGetOwnedPhysicsRig(out _, out _);

        /// <summary>
        /// Blocks recovery of the owned rig by any caller except this class. During IssueRecovery's
        /// TurnOnRig, for example, _recoveryAuthorized is true, so this returns false for that
        /// call.
        /// </summary>
        internal static bool ShouldBlockExternalRigRecovery(PhysicsRig physicsRig)
            => !_recoveryAuthorized && IsOwnedPhysicsRig(physicsRig);

        /// <summary>
        /// Only knockdown and incapacitation allow a manual get-up, and death is refused. This only
        /// issues recovery. Ownership stays until CompleteIssuedRecoveryIfReady verifies the rig
        /// and clears it.
        /// </summary>
        internal static bool IssueManualRecovery(out string result)
        {
            if (_ownership != Ownership.Knockdown && _ownership != Ownership.Incapacitation)
            {
                result = $"Manual recovery is not allowed while ownership is {_ownership}";
                return false;
            }

            if (!TryGetOwnedPhysicsRig(out var physicsRig, out result)) return false;
            return IssueRecovery(physicsRig, "Manual lifecycle recovery issued", "manual_get_up_recovery_failed", out result);
        }

        /// <summary>
        /// Nothing owned counts as already recovered and returns true.
        /// </summary>
        internal static bool RecoverCurrentOwned(out string result)
        {
            if (_ownership == Ownership.None)
            {
                result = "No GalriBex rig ownership to recover";
                return true;
            }

            if (!TryGetOwnedPhysicsRig(out var physicsRig, out result)) return false;
            // The event name is chosen before recovery runs, because a completed recovery clears
            // _ownership to None, which would map to "rig_recovered".
            var eventName = RecoveryEventName(_ownership);
            return RecoverOwned(physicsRig, "Lifecycle rig recovered", eventName, "rig_recovery_failed", out result);
        }

        /// <summary>
        /// Saves the local state for the corpse module before any ownership change or ragdoll
        /// happens.
        /// </summary>
        internal static bool EnterIncapacitated(out string result)
        {
            CorpseModule.RememberLocalBeforeRagdoll();
            if (_ownership == Ownership.Knockdown)
            {
                // Promotion switches ownership in place without re-entering the down state. The
                // rig stays shut down and ragdolled, and MaintainDownState only reasserts ball
                // locomotion being disabled.
                _ownership = Ownership.Incapacitation;
                MaintainDownState();
                if (_downPresentationEstablished)
                {
                    result = "Explosion knockdown transferred to Medical incapacitation";
                    DiagnosticsTelemetry.Event("lifecycle", "knockdown_promoted", "info", result);
                    return true;
                }

                // Ownership has already been switched to Incapacitation at this point even though
                // false is returned, so the caller can retry once the presentation is established.
                result = "Explosion knockdown ownership exists but down presentation is not established";
                DiagnosticsTelemetry.Event("lifecycle", "knockdown_promote_deferred", "warning", result + " | " + DescribeState());
                return false;
            }

            // An existing incapacitation or death is never downgraded. Success depends only on
            // whether the down presentation is in place.
            if (_ownership == Ownership.Incapacitation || _ownership == Ownership.Death)
            {
                result = _downPresentationEstablished ? "Casualty rig is already down" : "Casualty rig ownership exists without an established down presentation";
                return _downPresentationEstablished;
            }

            // A fresh incapacitation shuts the rig down and uses the native ragdoll, not Fusion's.
            if (!TryGetRig(out var rig, out var physicsRig, out result)) return false;
            return EnterDownState(Ownership.Incapacitation, rig, physicsRig, true, false,
                "Incapacitation ragdoll entered", "incapacitation_presented", "incapacitation_presentation_failed", out result);
        }

        /// <summary>
        /// A repeated knockdown returns true without touching the rig. Any medical ownership
        /// refuses it, so a knockdown never replaces incapacitation or death.
        /// </summary>
        internal static bool EnterKnockdown(out string result)
        {
            if (_ownership == Ownership.Knockdown)
            {
                result = "Explosion knockdown extended";
                return true;
            }

            if (_ownership != Ownership.None)
            {
                result = "Medical casualty state already owns the rig";
                return false;
            }

            if (!TryGetRig(out var rig, out var physicsRig, out result)) return false;
            return EnterDownState(Ownership.Knockdown, rig, physicsRig, true, false,
                "Explosion knockdown entered", "knockdown_presented", "knockdown_presentation_failed", out result);
        }

        internal static bool EnterDeath(out string result)
        {
            // Called before the early return, so the corpse module is updated even when death is
            // already owned.
            CorpseModule.RememberLocalBeforeRagdoll();
            if (_ownership == Ownership.Death)
            {
                result = "Death rig is already owned";
                return true;
            }

            if (!TryGetRig(out var rig, out var physicsRig, out result)) return false;
            try
            {
                // Steps that a started recovery has already undone no longer count as applied, so
                // death goes through a fresh entry and applies them again.
                if (_recoveryStartedByLifecycle && IsOwnedRig(rig, physicsRig))
                {
                    if (_recoveryTurnOnDone) _rigShutdownByLifecycle = false;
                    if (_recoveryRagdollReleaseDone) { _nativeRagdollByLifecycle = false; _fusionRagdollByLifecycle = false; }
                    if (_recoveryBallLocoDone) _ballLocoDisabledByLifecycle = false;
                    _downPresentationEstablished = false;
                }

                // Inheritance path: the same rig is already down with an established presentation,
                // so it only needs shutting down (if not already) and relabelling as Death.
                // Example: an established incapacitation whose recovery has not started already
                // has the shutdown flag set, so ShutdownRig is skipped and ownership becomes
                // Death.
                if (_ownership != Ownership.None && IsOwnedRig(rig, physicsRig) && _downPresentationEstablished)
                {
                    // ShutdownRig is called only when this class has not already shut the rig
                    // down.
                    if (!_rigShutdownByLifecycle && !Step(() => physicsRig.ShutdownRig(), "ShutdownRig"))
                    {
                        result = "Death inherited the body but ShutdownRig failed";
                        DiagnosticsTelemetry.Event("lifecycle", "death_presentation_failed", "error", result);
                        return false;
                    }

                    _rigShutdownByLifecycle = true;
                    MaintainDownState(physicsRig);
                    _ownership = Ownership.Death;
                    result = "Death inherited the incapacitation ragdoll";
                    DiagnosticsTelemetry.Event("lifecycle", "death_presentation_inherited", "info", result);
                    return true;
                }

                // Fresh death entry. Unlike the other states, it prefers the Fusion ragdoll
                // (useFusionRagdoll is true) and falls back to the native one.
                return EnterDownState(Ownership.Death, rig, physicsRig, true, true,
                    "Death ragdoll entered", "death_presented", "death_presentation_failed", out result);
            }
            catch (System.Exception exception)
            {
                result = "Death presentation failed: " + exception.Message;
                DiagnosticsTelemetry.Event("lifecycle", "death_presentation_failed", "error", exception.Message);
                return false;
            }
        }

        /// <summary>
        /// The Recover methods return true when their own state does not own the rig, because there
        /// is nothing of theirs to undo.
        /// </summary>
        internal static bool RecoverKnockdown(out string result)
        {
            if (_ownership != Ownership.Knockdown)
            {
                result = "Explosion knockdown no longer owns the rig";
                return true;
            }

            if (!TryGetOwnedPhysicsRig(out var physicsRig, out result)) return false;
            // Issues and verifies in one call. If the rig does not yet show the recovered state,
            // it returns false and keeps ownership for a later CompleteIssuedRecoveryIfReady.
            return RecoverOwned(physicsRig, "Explosion knockdown recovered", "knockdown_recovered", "knockdown_recovery_failed", out result);
        }

        internal static bool RecoverIncapacitation(out string result)
        {
            if (_ownership != Ownership.Incapacitation)
            {
                result = "No GalriBex incapacitation ragdoll to recover";
                return true;
            }

            if (!TryGetOwnedPhysicsRig(out var physicsRig, out result)) return false;
            return RecoverOwned(physicsRig, "Incapacitation ragdoll recovered", "incapacitation_recovered", "incapacitation_recovery_failed", out result);
        }

        internal static bool RecoverDeath(out string result)
        {
            if (_ownership != Ownership.Death)
            {
                result = "No GalriBex death ragdoll to recover";
                return true;
            }

            if (!TryGetOwnedPhysicsRig(out var physicsRig, out result)) return false;
            return RecoverOwned(physicsRig, "Death ragdoll recovered", "death_recovered", "death_recovery_failed", out result);
        }

        /// <summary>
        /// Issue-only counterpart of RecoverDeath. Completion is left to
        /// CompleteIssuedRecoveryIfReady.
        /// </summary>
        internal static bool IssueDeathRecovery(out string result)
        {
            if (_ownership != Ownership.Death)
            {
                result = "No GalriBex death ragdoll to recover";
                return true;
            }

            if (!TryGetOwnedPhysicsRig(out var physicsRig, out result)) return false;
            return IssueRecovery(physicsRig, "Death rig recovery issued", "death_recovery_issue_failed", out result);
        }

        /// <summary>
        /// Meant to be polled. IssueRecovery is re-run first so that a rig that slipped back into a
        /// down state gets its undo steps reapplied before verification. The same waiting event
        /// name serves both the issue failure and the completion wait.
        /// </summary>
        internal static bool CompleteIssuedRecoveryIfReady(out string result)
        {
            if (_ownership == Ownership.None)
            {
                result = "Rig ownership already clear";
                return true;
            }

            if (!TryGetOwnedPhysicsRig(out var physicsRig, out result)) return false;
            if (!IssueRecovery(physicsRig, "Rig recovery rechecked", "rig_recovery_waiting", out result)) return false;
            return CompleteRecoveryIfReady(physicsRig, "Rig recovery completed", "rig_recovery_waiting", out result);
        }

        /// <summary>
        /// Public entry that silently does nothing when no rig is owned or the owned rig has been
        /// replaced.
        /// </summary>
        internal static void MaintainDownState()
        {
            if (_ownership == Ownership.None) return;
            if (TryGetOwnedPhysicsRig(out var physicsRig, out _))
            {
                MaintainDownState(physicsRig);
            }
        }

        /// <summary>
        /// Succeeds only when no down state owns the rig and every rigidbody and transform,
        /// including inactive ones, has finite values.
        /// </summary>
        internal static bool IsStable(out string result)
        {
            if (_ownership != Ownership.None)
            {
                result = "Casualty rig is still ragdolled";
                return false;
            }

            if (!TryGetRig(out _, out var physicsRig, out result)) return false;
            try
            {
                var rigidbodies = physicsRig.GetComponentsInChildren<Rigidbody>(true);
                // A rig with no rigidbodies is treated as unstable. A null transform array, by
                // contrast, is allowed.
                if (rigidbodies == null || rigidbodies.Length == 0)
                {
                    result = "Physics rig has no rigidbodies";
                    return false;
                }

                foreach (var body in rigidbodies)
                {
                    // Destroyed entries are skipped rather than failing the check.
                    if (!body) continue;
                    if (!IsFinite(body.position) || !IsFinite(body.velocity) || !IsFinite(body.angularVelocity))
                    {
                        result = "Rig body " + body.name + " has non-finite physics";
                        DiagnosticsTelemetry.Event("lifecycle", "rig_stability_failed", "error", result);
                        return false;
                    }
                }

                var transforms = physicsRig.GetComponentsInChildren<Transform>(true);
                if (transforms != null)
                {
                    for (int i = 0; i < transforms.Length; i++)
                    {
                        var transform = transforms[i];
                        if (!transform) continue;
                        if (!IsFinite(transform.position) || !IsFinite(transform.localPosition))
                        {
                            result = "Rig transform " + transform.name + " has non-finite position";
                            DiagnosticsTelemetry.Event("lifecycle", "rig_stability_failed", "error", result);
                            return false;
                        }
                    }
                }

                result = "Rig stable";
                return true;
            }
            catch (System.Exception exception)
            {
                result = "Rig stability check failed: " + exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Cancels the settle phase before clearing. The authorization flag is forced false because
        /// ClearOwnership leaves it untouched.
        /// </summary>
        internal static void Reset(string reason)
        {
            PlayerRigRecoverySettle.Cancel();
            ClearOwnership();
            _recoveryAuthorized = false;
            DiagnosticsTelemetry.Event("lifecycle", "rig_ownership_reset", "info", reason ?? "reset");
        }

        /// <summary>
        /// One-line snapshot of every ownership and step flag, appended to most telemetry events.
        /// </summary>
        internal static string DescribeState()
            => $"phase={PlayerLifecycleModule.Phase} ownership={_ownership} ownedRigId={_ownedRigInstanceId} ownedPhysicsRigId={_ownedPhysicsRigInstanceId} nativeRagdoll={_nativeRagdollByLifecycle} fusionRagdoll={_fusionRagdollByLifecycle} ballLocoDisabled={_ballLocoDisabledByLifecycle} shutdown={_rigShutdownByLifecycle} downEstablished={_downPresentationEstablished} recoveryStarted={_recoveryStartedByLifecycle} recoveryIssued={_recoveryIssuedByLifecycle} recoveryTurnOn={_recoveryTurnOnDone} recoveryRagdoll={_recoveryRagdollReleaseDone} recoveryLegs={_recoveryKinematicLegsDone} recoveryBallLoco={_recoveryBallLocoDone} recoveryAuthorized={_recoveryAuthorized}";

        /// <summary>
        /// The flag is cleared in finally, so an exception from the action cannot leave external
        /// recovery unblocked.
        /// </summary>
        private static void RunAuthorized(System.Action action)
        {
            _recoveryAuthorized = true;
            try { action(); }
            finally { _recoveryAuthorized = false; }
        }

        /// <summary>
        /// Finds the current local rig without any ownership check, so fresh entries can target a
        /// rig that is not owned yet.
        /// </summary>
        private static bool TryGetRig(out RigManager rig, out PhysicsRig physicsRig, out string result)
        {
            rig = Player.RigManager;
            physicsRig = rig ? rig.physicsRig : null;
            if (!rig || !physicsRig)
            {
                result = "Local RigManager/PhysicsRig not found";
                return false;
            }

            result = "Rig found";
            return true;
        }

        /// <summary>
        /// Applies the down presentation in order: cancel settle, leave seat, release grips,
        /// capture ownership, shut down, ragdoll, disable ball locomotion. Each applied change sets
        /// its flag, so FailDownEntry and recovery know what to undo.
        /// </summary>
        private static bool EnterDownState(
            Ownership ownership,
            RigManager rig,
            PhysicsRig physicsRig,
            bool shutdownBeforeRagdoll,
            bool useFusionRagdoll,
            string successResult,
            string successEvent,
            string failureEvent,
            out string result)
        {
            PlayerRigRecoverySettle.Cancel();
            try
            {
                EgressSeat(rig);
                // Grip release runs before ownership is captured, so a grip failure passes false
                // and leaves any previous ownership untouched.
                if (!TryReleaseHeldObjects(physicsRig, out var gripTelemetry))
                {
                    return FailDownEntry(successResult, failureEvent, gripTelemetry, false, out result);
                }

                CaptureOwnership(rig, physicsRig, ownership);

                var fusionRagdoll = false;
                // shutdownBeforeRagdoll is true for every caller here. A rig this class already
                // shut down on the same ownership is not shut down twice.
                if (shutdownBeforeRagdoll && !_rigShutdownByLifecycle)
                {
                    if (!Step(() => physicsRig.ShutdownRig(), "ShutdownRig"))
                    {
                        return FailDownEntry(successResult, failureEvent, "ShutdownRig failed", true, out result);
                    }

                    _rigShutdownByLifecycle = true;
                }

                // Ragdolling is skipped when a ragdoll from this class is still recorded for the
                // same rig, for example when death re-enters a rig whose recovery never released
                // the ragdoll.
                if (!HasRagdollOperation())
                {
                    // Fusion is tried only when requested. If it is not requested or it declines,
                    // the native RagdollRig is used and recorded separately, so recovery releases
                    // it by the matching path.
                    fusionRagdoll = useFusionRagdoll && FusionSyncCompat.TrySetLocalRagdoll(true);
                    if (fusionRagdoll)
                    {
                        _fusionRagdollByLifecycle = true;
                    }
                    else
                    {
                        if (!Step(() => physicsRig.RagdollRig(), "RagdollRig"))
                        {
                            return FailDownEntry(successResult, failureEvent, "RagdollRig failed", true, out result);
                        }

                        _nativeRagdollByLifecycle = true;
                    }
                }

                if (!DisableBallLoco(physicsRig))
                {
                    return FailDownEntry(successResult, failureEvent, "DisableBallLoco failed", true, out result);
                }

                _downPresentationEstablished = true;
                // Clears the step marks of any earlier partial recovery, so the next recovery does
                // not skip undo steps that this entry has just reapplied.
                ResetRecoveryProgress();
                result = successResult;
                DiagnosticsTelemetry.Event("lifecycle", successEvent, "info", $"{result} | fusion={fusionRagdoll} | grips={gripTelemetry} | {DescribeRigState(physicsRig)}");
                return true;
            }
            catch (System.Exception exception)
            {
                // If an exception happens after ownership exists, the failure handler decides from
                // the applied flags whether to keep ownership.
                return FailDownEntry(successResult, failureEvent, exception.Message, _ownership != Ownership.None, out result);
            }
        }

        /// <summary>
        /// Issues recovery and then immediately tries to verify it. Exceptions are turned into a
        /// failure result and event instead of propagating.
        /// </summary>
        private static bool RecoverOwned(
            PhysicsRig physicsRig,
            string successResult,
            string successEvent,
            string failureEvent,
            out string result)
        {
            try
            {
                if (!IssueRecovery(physicsRig, successResult + " issued", failureEvent, out result)) return false;
                if (!CompleteRecoveryIfReady(physicsRig, successResult, failureEvent, out result)) return false;
                DiagnosticsTelemetry.Event("lifecycle", successEvent, "info", result);
                return true;
            }
            catch (System.Exception exception)
            {
                result = successResult + " failed: " + exception.Message;
                DiagnosticsTelemetry.Event("lifecycle", failureEvent, "error", exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Undoes the flagged down changes and starts the settle phase. It can be called
        /// repeatedly: each step runs at most once per issue, and a failed call resumes at the
        /// first unfinished step.
        /// </summary>
        private static bool IssueRecovery(PhysicsRig physicsRig, string successResult, string failureEvent, out string result)
        {
            // If recovery was already issued but the rig has gone back down (shut down, ball
            // locomotion off, or legs not kinematic), the step marks are rebuilt from the rig's
            // actual state. Example: after an external shutdown, the shutdown flag is set and
            // TurnOnRig is reset to not done, so it runs again.
            if (_recoveryIssuedByLifecycle)
            {
                if (!physicsRig.shutdown && physicsRig.ballLocoEnabled && physicsRig._legsKinematic)
                {
                    result = "Rig recovery already issued";
                    return true;
                }

                // The |= only adds flags and never drops changes already recorded. The ragdoll
                // release mark is not rebuilt here.
                _rigShutdownByLifecycle |= physicsRig.shutdown;
                _ballLocoDisabledByLifecycle |= !physicsRig.ballLocoEnabled;
                _recoveryTurnOnDone = !physicsRig.shutdown;
                _recoveryBallLocoDone = physicsRig.ballLocoEnabled;
                _recoveryKinematicLegsDone = physicsRig._legsKinematic;
                _recoveryIssuedByLifecycle = false;
            }

            // Setting started suspends MaintainDownState, so it stops re-disabling ball locomotion
            // while recovery is enabling it.
            if (!_recoveryStartedByLifecycle)
            {
                _recoveryStartedByLifecycle = true;
                DiagnosticsTelemetry.Event("lifecycle", "rig_recovery_started", "info", RecoveryTelemetry(physicsRig, "started"));
            }

            var recoveryStepsSucceeded = true;
            // Runs inside RunAuthorized so ShouldBlockExternalRigRecovery lets these calls
            // through. The order is turn on, release ragdoll, kinematic legs, ball locomotion, and
            // a failed step returns early so later steps wait for the next attempt.
            RunAuthorized(() =>
            {
                if (_rigShutdownByLifecycle && !_recoveryTurnOnDone)
                {
                    if (!CompleteRecoveryStep(physicsRig, "TurnOnRig", () => physicsRig.TurnOnRig(), ref _recoveryTurnOnDone))
                    {
                        recoveryStepsSucceeded = false;
                        return;
                    }
                }

                if (HasRagdollOperation() && !_recoveryRagdollReleaseDone)
                {
                    if (_fusionRagdollByLifecycle)
                    {
                        // If Fusion cannot release its ragdoll, the local UnRagdollRig is used
                        // instead, and the same release mark is set.
                        if (!FusionSyncCompat.TrySetLocalRagdoll(false))
                        {
                            DiagnosticsTelemetry.Event("lifecycle", "fusion_ragdoll_release_fallback", "warning", RecoveryTelemetry(physicsRig, "Fusion release failed; falling back to local UnRagdollRig"));
                            if (!CompleteRecoveryStep(physicsRig, "UnRagdollRig", () => physicsRig.UnRagdollRig(), ref _recoveryRagdollReleaseDone))
                            {
                                recoveryStepsSucceeded = false;
                                return;
                            }
                        }
                        else
                        {
                            _recoveryRagdollReleaseDone = true;
                            DiagnosticsTelemetry.Event("lifecycle", "rig_recovery_step_completed", "info", RecoveryTelemetry(physicsRig, "FusionRagdollRelease"));
                        }
                    }
                    else if (_nativeRagdollByLifecycle)
                    {
                        if (!CompleteRecoveryStep(physicsRig, "UnRagdollRig", () => physicsRig.UnRagdollRig(), ref _recoveryRagdollReleaseDone))
                        {
                            recoveryStepsSucceeded = false;
                            return;
                        }
                    }
                }

                // Legs that are already kinematic count as done without calling KinematicLegs.
                if (!_recoveryKinematicLegsDone && physicsRig._legsKinematic)
                {
                    _recoveryKinematicLegsDone = true;
                }

                if (!_recoveryKinematicLegsDone)
                {
                    if (!CompleteRecoveryStep(physicsRig, "KinematicLegs", () => physicsRig.KinematicLegs(), ref _recoveryKinematicLegsDone))
                    {
                        recoveryStepsSucceeded = false;
                        return;
                    }
                }

                if (_ballLocoDisabledByLifecycle && !_recoveryBallLocoDone)
                {
                    // Last step. Its failure sets the flag without returning, because no step
                    // follows it.
                    if (!CompleteRecoveryStep(physicsRig, "EnableBallLoco", () => physicsRig.EnableBallLoco(), ref _recoveryBallLocoDone))
                    {
                        recoveryStepsSucceeded = false;
                    }
                }
            });

            if (!recoveryStepsSucceeded)
            {
                result = successResult + " failed: one or more required rig steps failed | " + RecoveryTelemetry(physicsRig, "failed");
                DiagnosticsTelemetry.Event("lifecycle", failureEvent, "error", result);
                return false;
            }

            // Any required step that is still not done leaves issued false and reports waiting
            // rather than an error.
            if ((_rigShutdownByLifecycle && !_recoveryTurnOnDone)
                || (HasRagdollOperation() && !_recoveryRagdollReleaseDone)
                || !_recoveryKinematicLegsDone
                || (_ballLocoDisabledByLifecycle && !_recoveryBallLocoDone))
            {
                result = successResult + " waiting for recovery steps | " + RecoveryTelemetry(physicsRig, "waiting");
                return false;
            }

            _recoveryIssuedByLifecycle = true;
            // The settle phase gets false only for a death recovery.
            PlayerRigRecoverySettle.Begin(physicsRig, _ownership != Ownership.Death);
            result = successResult + " | " + DescribeRigState(physicsRig);
            DiagnosticsTelemetry.Event("lifecycle", "rig_recovery_issued", "info", result);
            return true;
        }

        /// <summary>
        /// The ref flag persists completion in the shared step fields. An already completed step
        /// returns true without calling the action again.
        /// </summary>
        private static bool CompleteRecoveryStep(PhysicsRig physicsRig, string stage, System.Action action, ref bool completed)
        {
            if (completed) return true;
            if (!Step(action, stage))
            {
                DiagnosticsTelemetry.Event("lifecycle", "rig_recovery_step_failed", "error", RecoveryTelemetry(physicsRig, stage));
                return false;
            }

            completed = true;
            DiagnosticsTelemetry.Event("lifecycle", "rig_recovery_step_completed", "info", RecoveryTelemetry(physicsRig, stage));
            return true;
        }

        /// <summary>
        /// Verifies the issued recovery and only then releases ownership. The previous ownership is
        /// kept aside to pick the state-specific event name after ClearOwnership.
        /// </summary>
        private static bool CompleteRecoveryIfReady(PhysicsRig physicsRig, string successResult, string waitingEvent, out string result)
        {
            if (!_recoveryIssuedByLifecycle)
            {
                result = "Rig recovery has not been issued";
                return false;
            }

            if (!IsRecovered(physicsRig, out var recoveryTelemetry))
            {
                result = recoveryTelemetry;
                DiagnosticsTelemetry.Event("lifecycle", waitingEvent, "info", result);
                return false;
            }

            // If the rig has been replaced, ownership is not cleared, and the caller gets false.
            if (!IsOwnedPhysicsRig(physicsRig)) { result = "Recovered rig no longer matches lifecycle ownership"; return false; }

            var ownership = _ownership;
            ClearOwnership();
            result = successResult + " | " + recoveryTelemetry;
            DiagnosticsTelemetry.Event("lifecycle", "rig_recovery_completed", "info", result);
            DiagnosticsTelemetry.Event("lifecycle", RecoveryEventName(ownership), "info", result);
            return true;
        }

        /// <summary>
        /// Looks up the current local rig and requires both instance ids to match the owned ones.
        /// </summary>
        private static bool TryGetOwnedPhysicsRig(out PhysicsRig physicsRig, out string result)
        {
            var rig = Player.RigManager;
            physicsRig = rig ? rig.physicsRig : null;
            if (!IsOwnedRig(rig, physicsRig))
            {
                result = "Owned casualty rig no longer exists";
                return false;
            }

            result = "Owned rig found";
            return true;
        }

        private static void CaptureOwnership(RigManager rig, PhysicsRig physicsRig, Ownership ownership)
        {
            // A different rig, or no current ownership, discards the old applied and step flags.
            // Otherwise state recorded against a previous rig could skip steps on this one.
            if (!IsOwnedRig(rig, physicsRig))
            {
                _nativeRagdollByLifecycle = false;
                _fusionRagdollByLifecycle = false;
                _ballLocoDisabledByLifecycle = false;
                _rigShutdownByLifecycle = false;
                ResetRecoveryProgress();
            }

            // Instance ids are what later ownership checks compare, so ownership follows this
            // exact rig object pair.
            _ownedRig = rig;
            _ownedRigInstanceId = rig.GetInstanceID();
            _ownedPhysicsRigInstanceId = physicsRig.GetInstanceID();
            _ownership = ownership;
        }

        /// <summary>
        /// False whenever nothing is owned, either id is zero, or either component is destroyed.
        /// </summary>
        private static bool IsOwnedRig(RigManager rig, PhysicsRig physicsRig)
        {
            if (_ownership == Ownership.None || _ownedRigInstanceId == 0 || _ownedPhysicsRigInstanceId == 0) return false;
            if (!rig || !physicsRig) return false;
            return rig.GetInstanceID() == _ownedRigInstanceId && physicsRig.GetInstanceID() == _ownedPhysicsRigInstanceId;
        }

        /// <summary>
        /// Requires the passed rig to match the owned id and also that the player's current rig is
        /// still the owned pair. An exception while reading the rig counts as not owned.
        /// </summary>
        private static bool IsOwnedPhysicsRig(PhysicsRig physicsRig)
        {
            if (!physicsRig || _ownedPhysicsRigInstanceId == 0) return false;
            if (physicsRig.GetInstanceID() != _ownedPhysicsRigInstanceId) return false;
            try
            {
                var rig = Player.RigManager;
                var currentPhysics = rig ? rig.physicsRig : null;
                return IsOwnedRig(rig, currentPhysics);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A rig in a seat is taken out of it before ragdolling.
        /// </summary>
        private static void EgressSeat(RigManager rig)
        {
            var seat = rig.activeSeat;
            if (seat) seat.EgressRig(false);
        }

        /// <summary>
        /// Held objects are handed to PlayerHeldItemStabilizer before release. Fusion grip release
        /// is attempted first, but only reported. Each hand is then checked and detached locally if
        /// still attached, and both hands must end up clear.
        /// </summary>
        private static bool TryReleaseHeldObjects(PhysicsRig physicsRig, out string result)
        {
            PlayerHeldItemStabilizer.Track(GetAttachedObject(physicsRig.leftHand));
            PlayerHeldItemStabilizer.Track(GetAttachedObject(physicsRig.rightHand));

            var fusionReleased = FusionSyncCompat.TryReleaseLocalGrips();
            var leftClear = IsHandClear(physicsRig.leftHand, "left", out var leftState);
            var rightClear = IsHandClear(physicsRig.rightHand, "right", out var rightState);

            if (!leftClear) leftClear = TryDetach(physicsRig.leftHand, "left", out leftState);
            if (!rightClear) rightClear = TryDetach(physicsRig.rightHand, "right", out rightState);

            if (!leftClear || !rightClear)
            {
                result = $"fusion={fusionReleased} left={leftState} right={rightState}";
                DiagnosticsTelemetry.Event("lifecycle", "rig_grip_release_failed", "error", result);
                return false;
            }

            result = $"fusion={fusionReleased} left=clear right=clear";
            DiagnosticsTelemetry.Event("lifecycle", "rig_grips_released", "info", result);
            return true;
        }

        /// <summary>
        /// Returns null when the hand is missing, holds nothing, or the query throws.
        /// </summary>
        private static GameObject GetAttachedObject(Hand hand)
        {
            try
            {
                if (!hand || !hand.HasAttachedObject()) return null;
                return hand.m_CurrentAttachedGO;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// After DetachObject the hand is checked again, so a detach that did not take effect still
        /// counts as a failure.
        /// </summary>
        private static bool TryDetach(Hand hand, string label, out string result)
        {
            try
            {
                if (!hand)
                {
                    result = "missing hand treated as clear";
                    return true;
                }

                if (hand.HasAttachedObject()) hand.DetachObject();
                return IsHandClear(hand, label, out result);
            }
            catch (System.Exception exception)
            {
                result = label + " detach failed: " + exception.Message;
                MelonLogger.Warning("[Lifecycle] Failed to release " + label + " held object: " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// A missing hand counts as clear, but an exception while checking counts as not clear.
        /// </summary>
        private static bool IsHandClear(Hand hand, string label, out string result)
        {
            try
            {
                if (!hand)
                {
                    result = "missing hand treated as clear";
                    return true;
                }

                var attached = hand.HasAttachedObject();
                result = attached ? label + " still attached" : "clear";
                return !attached;
            }
            catch (System.Exception exception)
            {
                result = label + " attachment check failed: " + exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Re-disables ball locomotion if something re-enabled it while down. Once recovery has
        /// started or been issued, it does nothing, so it never works against the recovery steps.
        /// </summary>
        private static void MaintainDownState(PhysicsRig physicsRig)
        {
            if (!IsOwnedPhysicsRig(physicsRig)) return;
            if (_recoveryStartedByLifecycle || _recoveryIssuedByLifecycle)
            {
                if (!_downMaintenanceSuspendedLogged)
                {
                    _downMaintenanceSuspendedLogged = true;
                    DiagnosticsTelemetry.Event("lifecycle", "down_maintenance_suspended_for_recovery", "info", RecoveryTelemetry(physicsRig, "maintenance-suspended"));
                }
                return;
            }

            try
            {
                if (physicsRig.ballLocoEnabled)
                {
                    // The presentation is marked established only when a ragdoll is also recorded.
                    // Knockdown promotion in EnterIncapacitation relies on this.
                    if (DisableBallLoco(physicsRig) && HasRagdollOperation())
                    {
                        _downPresentationEstablished = true;
                    }
                    // Logged whenever ball locomotion was found enabled, even if disabling it
                    // failed.
                    DiagnosticsTelemetry.Event("lifecycle", "ball_loco_reasserted", "info", DescribeRigState(physicsRig));
                }
            }
            catch (System.Exception exception)
            {
                DiagnosticsTelemetry.Event("lifecycle", "ball_loco_maintain_failed", "warning", exception.Message);
            }
        }

        /// <summary>
        /// The flag is set only on success, so recovery never re-enables ball locomotion that this
        /// class did not turn off.
        /// </summary>
        private static bool DisableBallLoco(PhysicsRig physicsRig)
        {
            if (Step(() => physicsRig.DisableBallLoco(), "DisableBallLoco"))
            {
                _ballLocoDisabledByLifecycle = true;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Turns any exception from a rig call into false, logging it both to telemetry and to
        /// MelonLoader.
        /// </summary>
        private static bool Step(System.Action action, string label)
        {
            try
            {
                action();
                return true;
            }
            catch (System.Exception exception)
            {
                DiagnosticsTelemetry.Event("lifecycle", "rig_step_failed", "warning", label + ": " + exception.Message);
                MelonLogger.Warning("[Lifecycle] Rig step " + label + " failed: " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Checks three observable conditions: rig not shut down, ball locomotion on, and legs
        /// kinematic. Ragdoll release is not observed directly, so it is reported as
        /// release-issued.
        /// </summary>
        private static bool IsRecovered(PhysicsRig physicsRig, out string result)
        {
            try
            {
                if (!_recoveryIssuedByLifecycle)
                {
                    result = "Recovery operations have not been issued";
                    return false;
                }

                if (!physicsRig) { result = "Recovered PhysicsRig disappeared"; return false; }
                if (physicsRig.shutdown) { result = "Recovered rig is still shutdown"; return false; }
                if (!physicsRig.ballLocoEnabled) { result = "Recovered rig still has ball locomotion disabled"; return false; }
                if (!physicsRig._legsKinematic) { result = "Recovered rig still has physical ragdoll legs"; return false; }

                result = DescribeRigState(physicsRig) + " ragdollVerification=release-issued";
                return true;
            }
            catch (System.Exception exception)
            {
                result = "Recovered rig could not be verified: " + exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Reading the rig can throw, so the exception text is reported instead of failing the
        /// telemetry.
        /// </summary>
        private static string DescribeRigState(PhysicsRig physicsRig)
        {
            try
            {
                if (!physicsRig) return DescribeState() + " no physics rig";
                return DescribeState()
                    + $" ballLocoEnabled={physicsRig.ballLocoEnabled}"
                    + $" physicsShutdown={physicsRig.shutdown}"
                    + $" legsKinematic={physicsRig._legsKinematic}"
                    + " wholeBodyVel=" + Format(physicsRig.wholeBodyVelocity);
            }
            catch (System.Exception exception)
            {
                return DescribeState() + " unreadableRig=" + exception.Message;
            }
        }

        private static bool IsFinite(Vector3 value) => IsFinite(value.x) && IsFinite(value.y) && IsFinite(value.z);
        /// <summary>
        /// Rejects both NaN and positive or negative infinity.
        /// </summary>
        private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        /// <summary>
        /// Resets ownership, ids, applied flags and recovery progress. _recoveryAuthorized and the
        /// settle phase are left to Reset and RunAuthorized.
        /// </summary>
        private static void ClearOwnership()
        {
            _ownership = Ownership.None;
            _ownedRig = null;
            _ownedRigInstanceId = 0;
            _ownedPhysicsRigInstanceId = 0;
            _nativeRagdollByLifecycle = false;
            _fusionRagdollByLifecycle = false;
            _ballLocoDisabledByLifecycle = false;
            _rigShutdownByLifecycle = false;
            _downPresentationEstablished = false;
            ResetRecoveryProgress();
        }

        /// <summary>
        /// True when either the native or the Fusion ragdoll was applied by this class.
        /// </summary>
        private static bool HasRagdollOperation() => _nativeRagdollByLifecycle || _fusionRagdollByLifecycle;

        private static void ResetRecoveryProgress()
        {
            _recoveryStartedByLifecycle = false;
            _recoveryIssuedByLifecycle = false;
            _recoveryTurnOnDone = false;
            _recoveryRagdollReleaseDone = false;
            _recoveryKinematicLegsDone = false;
            _recoveryBallLocoDone = false;
            _downMaintenanceSuspendedLogged = false;
        }

        private static string RecoveryTelemetry(PhysicsRig physicsRig, string stage) => "stage=" + stage + " | " + DescribeRigState(physicsRig);

        /// <summary>
        /// None maps to the generic name. CompleteRecoveryIfReady avoids that case by reading
        /// ownership before clearing it.
        /// </summary>
        private static string RecoveryEventName(Ownership ownership) => ownership switch
        {
            Ownership.Knockdown => "knockdown_recovered",
            Ownership.Incapacitation => "incapacitation_recovered",
            Ownership.Death => "death_recovered",
            _ => "rig_recovered"
        };

        /// <summary>
        /// After a failed entry, ownership is kept when any change (ragdoll, shutdown or ball
        /// locomotion disabling) was already applied, so recovery can undo it, and cleared only
        /// when nothing was applied. Example: a fresh entry whose ShutdownRig throws has no flags
        /// set and is cleared. A RagdollRig failure after a successful shutdown keeps ownership,
        /// with the presentation not established.
        /// </summary>
        private static bool FailDownEntry(string attemptedResult, string failureEvent, string reason, bool capturedOwnership, out string result)
        {
            result = attemptedResult + " failed: " + reason;

            if (capturedOwnership)
            {
                _downPresentationEstablished = false;
                if (!HasRagdollOperation() && !_rigShutdownByLifecycle && !_ballLocoDisabledByLifecycle)
                {
                    ClearOwnership();
                }
            }

            DiagnosticsTelemetry.Event("lifecycle", failureEvent, "error", result + " | " + DescribeState());
            return false;
        }

        /// <summary>
        /// Three-decimal vector text for telemetry. Any NaN or infinite component prints NON-FINITE
        /// instead.
        /// </summary>
        private static string Format(Vector3 value)
        {
            if (!IsFinite(value)) return "NON-FINITE";
            return $"({value.x:0.###},{value.y:0.###},{value.z:0.###})";
        }
    }
}
