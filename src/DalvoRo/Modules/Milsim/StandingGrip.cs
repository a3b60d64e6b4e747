using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using Il2CppSLZ.Marrow;

namespace DalvoRo.Modules.Milsim
{
    /// <summary>
    /// Stops standing still on a hill from sliding you to the bottom.
    ///
    /// While the player is grounded, the sticks are idle and the head is still,
    /// the downhill part of the body's velocity is cancelled on slopes between
    /// <see cref="MinSlope"/> and <see cref="MaxSlope"/> degrees.
    /// </summary>
    internal static class StandingGrip
    {
        // Nothing flatter than 3 degrees, nothing steeper than 62.
        private const float MinSlope = 3f;
        private const float MaxSlope = 62f;
        // Largest velocity along the surface, and largest correction, that is still treated as creep.
        private const float MaxCreep = 1.3f;
        // Below this the stick is at rest.
        private const float StickDead = 0.15f;
        // Any head motion above this means the player is walking or stepping, not standing.
        private const float HeadStill = 0.3f;
        // Time the player has to stand still before the hold applies.
        private const float Settle = 0.12f;
        // Fraction of the downhill velocity cancelled each tick.
        private const float Hold = 0.85f;
        // How long after an anchored shot the hold cancels all motion along the surface.
        private const float ShotHoldSeconds = 0.2f;

        private static readonly List<Rigidbody> Bodies = new List<Rigidbody>(8);
        private static int _rigId;
        private static Vector3 _lastHead;
        private static bool _haveHead;
        private static float _still;
        private static float _supportTick = float.NegativeInfinity;
        private static float _shotUntil = float.NegativeInfinity;
        private static Vector3 _supportNormal;

        /// <summary>
        /// True while the hold was applied on this tick. Cleared by
        /// <see cref="Reset"/> and at the start of every tick.
        /// </summary>
        internal static bool Gripping { get; private set; }

        /// <summary>
        /// Setting _rigId to 0 forces the body list to be rebuilt on the next on-foot tick.
        /// </summary>
        internal static void Reset()
        {
            Bodies.Clear();
            _rigId = 0;
            _haveHead = false;
            _still = 0f;
            Gripping = false;
            _supportTick = _shotUntil = float.NegativeInfinity;
        }

        internal static bool TryAnchorShot(PhysicsRig physics, out Vector3 normal)
        {
            normal = default;

            // Succeeds only on the same fixed tick, after FixedUpdate stamped a support normal for
            // this same rig. It also fails before the first FixedUpdate because _supportTick
            // starts at negative infinity.
            if (!physics
                || physics.GetInstanceID() != _rigId
                || _supportTick != Time.fixedTime
                || !physics.physG
                || !physics.physG.isGrounded
                || physics.ungroundedThisFrame)
            {
                return false;
            }

            // Use the support normal computed on this same tick.
            normal = _supportNormal;
            // Opens the full-stop window. A shot at fixedTime 10.00 holds through 10.20, since the
            // check is inclusive.
            _shotUntil = Time.fixedTime + ShotHoldSeconds;
            return true;
        }

        private static bool SticksIdle(ControllerRig controllers)
        {
            if (!controllers)
            {
                return false;
            }

            BaseController left = controllers.leftController;
            BaseController right = controllers.rightController;
            if (!left || !right)
            {
                return false;
            }

            // Squared comparison: an axis length under 0.15 means a squared length under 0.0225.
            return left.GetThumbStickAxis().sqrMagnitude < StickDead * StickDead
                && right.GetThumbStickAxis().sqrMagnitude < StickDead * StickDead;
        }

        internal static void FixedUpdate(RigManager rig, bool onFoot)
        {
            Gripping = false;
            // Cleared before any early return, so TryAnchorShot fails on every tick that did not
            // reach a valid support normal.
            _supportTick = float.NegativeInfinity;
            PhysicsRig physics = rig ? rig.physicsRig : null;
            if (!onFoot || !physics)
            {
                _still = 0f;
                _haveHead = false;
                _shotUntil = float.NegativeInfinity;
                return;
            }

            // A new rig instance, or the zero id left by Reset, rebuilds the body list and drops
            // state tied to the old rig.
            if (_rigId != physics.GetInstanceID())
            {
                Collect(physics);
                _haveHead = false;
                _still = 0f;
                _shotUntil = float.NegativeInfinity;
            }

            // Floors dt so the head speed division never divides by zero.
            float dt = Mathf.Max(Time.fixedDeltaTime, 0.0001f);

            // Horizontal head speed in rig space, so sinking into a crouch is not
            // mistaken for stepping.
            float headSpeed = 0f;
            ControllerRig controllers = rig.ControllerRig;
            OpenControllerRig openRig = controllers ? controllers.TryCast<OpenControllerRig>() : null;
            Transform headset = openRig ? openRig.headset : null;
            if (headset)
            {
                Vector3 head = headset.localPosition;
                head.y = 0f;
                // The first sample after tracking is lost counts as still, because there is no
                // previous position to compare.
                headSpeed = _haveHead ? (head - _lastHead).magnitude / dt : 0f;
                _lastHead = head;
                _haveHead = true;
            }

            bool sticksIdle = SticksIdle(controllers);

            PhysGrounder grounder = physics.physG;
            bool grounded = grounder && grounder.isGrounded && !physics.ungroundedThisFrame;

            if (!sticksIdle || !grounded || headSpeed > HeadStill)
            {
                _still = 0f;
                _shotUntil = float.NegativeInfinity;
                return;
            }

            // At a fixed step of 0.02 s, this takes about six consecutive still ticks to pass
            // Settle.
            _still += dt;
            if (_still < Settle)
            {
                return;
            }

            Vector3 n = grounder.groundNormal;
            // Rejects zero or degenerate normals before Normalize.
            if (!Finite(n) || n.sqrMagnitude < 0.5f)
            {
                return;
            }

            n.Normalize();
            float slopeAngle = Vector3.Angle(n, Vector3.up);
            if (slopeAngle < MinSlope || slopeAngle > MaxSlope)
            {
                return;
            }

            // MinSlope keeps this projection away from zero, so normalizing it is well defined. At
            // 3 degrees its length is about 0.05 before normalizing.
            Vector3 downhill = Vector3.ProjectOnPlane(Vector3.down, n).normalized;

            // The ground's own motion belongs to the ground, so it is not cancelled.
            Vector3 velocity = physics.wholeBodyVelocity - physics.groundVelocity;
            if (!Finite(velocity))
            {
                return;
            }

            // Velocity along the surface; faster than creep means real motion.
            Vector3 across = Vector3.ProjectOnPlane(velocity, n);
            // Real sliding or walking restarts the settle timer and ends any shot hold.
            if (across.sqrMagnitude > MaxCreep * MaxCreep)
            {
                _still = 0f;
                _shotUntil = float.NegativeInfinity;
                return;
            }

            _supportNormal = n;
            _supportTick = Time.fixedTime;

            // Uphill or negligible drift is left alone unless a shot hold is active.
            float along = Vector3.Dot(velocity, downhill);
            bool shotHeld = Time.fixedTime <= _shotUntil;
            if (!shotHeld && along <= 0.005f)
            {
                return;
            }

            // Right after a shot, all surface motion is cancelled; otherwise only part of the downhill drift.
            Vector3 hold = shotHeld ? -across : -downhill * (along * Hold);
            // A velocity component along the normal can make along larger than the surface creep.
            // Such a correction is skipped rather than clamped.
            if (!Finite(hold) || hold.sqrMagnitude > MaxCreep * MaxCreep)
            {
                return;
            }

            for (int i = 0; i < Bodies.Count; i++)
            {
                Rigidbody rb = Bodies[i];
                if (!rb || rb.isKinematic)
                {
                    continue;
                }

                // VelocityChange ignores mass, so every body gets the same velocity delta and the
                // rig shifts as one piece.
                rb.AddForce(hold, ForceMode.VelocityChange);
            }

            Gripping = true;
        }

        private static void Collect(PhysicsRig rig)
        {
            Bodies.Clear();
            _rigId = rig.GetInstanceID();

            PhysTorso torso = rig.torso;
            if (torso)
            {
                Add(torso.rbPelvis);
                Add(torso.rbSpine);
                Add(torso.rbChest);
                Add(torso.rbNeck);
                Add(torso.rbHead);
            }

            Add(rig.rbKnee);
            Add(rig.rbFeet);
        }

        private static bool Finite(Vector3 v) =>
            !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z)
            && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);

        internal static void Add(Rigidbody rb)
        {
            // Skips destroyed bodies and duplicates, so a body shared between torso and legs gets
            // the correction once.
            if (rb && !Bodies.Contains(rb))
            {
                Bodies.Add(rb);
            }
        }
    }

    /// <summary>
    /// Immutable record of one vehicle's replay state. It holds no logic.
    /// </summary>
    internal readonly struct MannedVehicleReplaySnapshot
    {
        internal readonly string VehicleId;
        internal readonly string DisplayName;
        internal readonly string FactionId;
        internal readonly string FactionName;
        internal readonly string FactionTag;
        internal readonly string FactionColorHex;
        internal readonly int FactionSide;
        internal readonly Vector3 Position;
        internal readonly float HeadingDegrees;
        internal readonly string State;

        internal MannedVehicleReplaySnapshot(string vehicleId, string displayName, string factionId,
            string factionName, string factionTag, string factionColorHex, int factionSide,
            Vector3 position, float headingDegrees, string state)
        {
            VehicleId = vehicleId; DisplayName = displayName; FactionId = factionId; FactionName = factionName;
            FactionTag = factionTag; FactionColorHex = factionColorHex; FactionSide = factionSide;
            Position = position; HeadingDegrees = headingDegrees; State = state;
        }
    }
}
