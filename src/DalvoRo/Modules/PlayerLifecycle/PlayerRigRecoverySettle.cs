using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using DalvoRo.Modules.Diagnostics;
using UnityEngine;

namespace DalvoRo.Modules.PlayerLifecycle
{
    // Damps the upward launch the game's ragdoll recovery can give the player rig.
    //
    // For a fixed number of physics steps after Begin:
    //  1. Anchor (first step only, when requested): move the player once to a position resolved
    //     from the feet.
    //  2. Absorb (every step): measure the rig's vertical velocity and remove whatever exceeds
    //     RiseCeiling from every rigidbody of the rig.
    // The settle stops after its last step, when no body can be measured, or on any failure.
    internal static class PlayerRigRecoverySettle
    {
        // Number of physics steps the settle runs for.
        private const int SettleSteps = 60;

        // Highest upward whole-body velocity, in m/s, that is left untouched.
        private const float RiseCeiling = 0.75f;
        private static int _stepsLeft;
        private static PhysicsRig _physicsRig;
        private static Il2CppArrayBase<Rigidbody> _bodies;
        private static bool _anchorPending;
        private static Vector3 _anchorPosition;
        private static float _peakRise;
        private static int _clamps;

        internal static bool Active => _stepsLeft > 0;

        internal static void Begin(PhysicsRig physicsRig, bool anchorToFeet)
        {
            // Cancel first, so a new settle never inherits steps, peak or clamp counts from an
            // earlier one. Any absorption from that earlier settle is reported before it is
            // cleared.
            Cancel();
            if (physicsRig == null) return;
            try
            {
                _bodies = physicsRig.GetComponentsInChildren<Rigidbody>(true);
                _physicsRig = physicsRig;
                // The anchor runs only when requested and the feet resolve to a plausible
                // position. Otherwise the first step skips straight to absorbing.
                _anchorPending = anchorToFeet && TryResolveFeetAnchor(physicsRig, out _anchorPosition);
                _stepsLeft = SettleSteps;
            }
            catch (Exception exception)
            {
                // A failed Begin leaves the settle inactive, so Step returns at once.
                _bodies = null;
                _stepsLeft = 0;
                DiagnosticsTelemetry.Event("lifecycle", "recovery_settle_failed", "warning", exception.Message);
            }
        }

        internal static void Step()
        {
            if (_stepsLeft <= 0) return;
            // The counter drops before the work, so the step that brings it to zero still absorbs
            // and then ends the settle below.
            _stepsLeft--;

            var bodies = _bodies;
            if (bodies == null || bodies.Length == 0)
            {
                Cancel();
                return;
            }

            try
            {
                if (_anchorPending)
                {
                    _anchorPending = false;
                    if (PlayerTeleportGateway.TryMoveLocal(_anchorPosition, PlayerTeleportReason.RagdollRecoveryAnchor, PlayerLifecycleModule.Sequence, out var anchored))
                        DiagnosticsTelemetry.Event("lifecycle", "recovery_feet_anchor_applied", "info", anchored);
                    else
                        DiagnosticsTelemetry.Event("lifecycle", "recovery_feet_anchor_skipped", "warning", anchored);
                }

                // The rig's own whole-body velocity where it is finite; otherwise the mean of the bodies'.
                var rise = float.NaN;
                if (_physicsRig != null)
                {
                    var velocity = _physicsRig.wholeBodyVelocity;
                    if (IsFinite(velocity))
                        rise = velocity.y;
                }
                if (!IsFinite(rise))
                {
                    var sum = 0f;
                    var count = 0;
                    for (var index = 0; index < bodies.Length; index++)
                    {
                        var body = bodies[index];
                        if (body == null) continue;
                        var vertical = body.velocity.y;
                        if (!IsFinite(vertical)) continue;
                        sum += vertical;
                        count++;
                    }
                    if (count == 0)
                    {
                        Cancel();
                        return;
                    }
                    rise = sum / count;
                }

                // The peak starts at zero, so a settle that only falls reports a peak of 0.
                if (rise > _peakRise) _peakRise = rise;

                if (rise > RiseCeiling)
                {
                    // The same amount comes off every body, so their motion relative to each other
                    // is kept. For example, a rise of 2.0 m/s removes 1.25 m/s from each body,
                    // which brings the mean down to the 0.75 ceiling.
                    var removal = rise - RiseCeiling;
                    for (var index = 0; index < bodies.Length; index++)
                    {
                        var body = bodies[index];
                        if (body == null) continue;
                        var velocity = body.velocity;
                        // A body with non-finite velocity is left as it is rather than written
                        // back.
                        if (!IsFinite(velocity)) continue;
                        velocity.y -= removal;
                        body.velocity = velocity;
                    }
                    _clamps++;
                }

                if (_stepsLeft <= 0) Cancel();
            }
            catch (Exception exception)
            {
                DiagnosticsTelemetry.Event("lifecycle", "recovery_settle_failed", "warning", exception.Message);
                Cancel();
            }
        }

        internal static void Cancel()
        {
            // Report only when at least one step clamped. The reset below then lets the next Begin
            // start from zero.
            if (_clamps > 0)
                DiagnosticsTelemetry.Event("lifecycle", "recovery_launch_absorbed", "info",
                    $"peakRise={_peakRise:0.###}m/s ceiling={RiseCeiling:0.###}m/s steps={_clamps}");
            _stepsLeft = 0;
            _physicsRig = null;
            _bodies = null;
            _anchorPending = false;
            _anchorPosition = Vector3.zero;
            _peakRise = 0f;
            _clamps = 0;
        }

        // The feet position raised by 0.25 m. Returns false when the feet are not resolved or the
        // resulting position is not plausible.
        private static bool TryResolveFeetAnchor(PhysicsRig physicsRig, out Vector3 position)
        {
            position = Vector3.zero;
            try
            {
                var feet = physicsRig.feet != null ? physicsRig.feet.transform : null;
                if (feet == null) return false;
                // For example, feet at y = 1.0 give an anchor at y = 1.25.
                position = feet.position + (Vector3.up * 0.25f);
                return PlayerTeleportGateway.IsPlausible(position);
            }
            catch
            {
                return false;
            }
        }

        private static bool IsFinite(Vector3 value) => IsFinite(value.x) && IsFinite(value.y) && IsFinite(value.z);
        private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
