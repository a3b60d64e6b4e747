/*
 * Builds a standalone physics body with a trigger sphere and a TargetGrip that a player's hand can
 * grab, and places it on a polyline of sling points. Target finds the point on the sling closest
 * to a palm within Reach and arms the body there. FixedStep then drives the body toward that pose
 * by setting its velocity. Poll watches the native grip: it assigns a node index when a hand grabs
 * and clears it on release, and it rechecks carry permission every 0.25 s of unscaled time. While
 * the handle is held, Support keeps up to three length-limited joints, to the gun's rear and front
 * anchors and to another handle. Destroy removes the root, which otherwise survives scene loads.
 */
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using UnityEngine;

namespace DalvoRo.Modules.Slings
{
    // A grabbable point on the strap. While free it follows the nearest palm along the sling;
    // once its native hand grip grabs it, joints tie the hand to the weapon.

    internal sealed class SlingHandle
    {
        const float ZoneRadius = 0.075f;
        /// <summary>
        /// Maximum palm-to-sling distance; it is compared squared, so 0.45 becomes 0.2025.
        /// </summary>
        const float Reach = 0.45f;
        const float Mass = 0.6f;
        /// <summary>
        /// When the connected body weighs more than six times Mass (3.6), connectedMassScale is
        /// raised; a 6 kg gun gives ratio 10 and scale 10/6, about 1.67.
        /// </summary>
        const float MaxGunRatio = 6f;
        /// <summary>
        /// Cached pose shared by every handle; the search runs at most once per process, even when
        /// it finds nothing.
        /// </summary>
        static HandPose _pose;
        static bool _poseSearched;

        readonly GameObject _root;
        readonly Rigidbody _rb;
        readonly InteractableHost _host;
        readonly SphereCollider _zone;
        readonly Gun _gunComponent;
        readonly Rigidbody _gun;
        /// <summary>
        /// Rear and front anchor points in the gun body's local space, used as connectedAnchor for
        /// the end joints.
        /// </summary>
        readonly Vector3 _rearL, _frontL;

        ConfigurableJoint _toRear, _toFront, _toOther;
        Vector3 _target;
        Quaternion _targetRotation = Quaternion.identity;
        bool _armed, _held, _carryAllowed;
        float _nextOwnerCheck;

        /// <summary>
        /// -1 while not held; Grab sets it from NearestNode, and any value below 1 rejects the
        /// grab.
        /// </summary>
        internal  int Node { get; private set; } = -1;
        internal  bool Held   => _held;
        internal bool NativeHeld => _host && _host.HandCount() > 0;
        internal Vector3 Position => _rb ? _rb.position : Vector3.zero;

        internal SlingHandle(Gun gun, Rigidbody gunBody, Vector3 rearLocal, Vector3 frontLocal)
        {
            _gunComponent = gun; _gun = gunBody; _rearL = rearLocal; _frontL = frontLocal;
            // NameToLayer returns -1 for an unknown layer name, so both layers must exist before
            // anything is built.
            int dynLayer = LayerMask.NameToLayer("Dynamic"), interactable = LayerMask.NameToLayer("Interactable");
            if (dynLayer < 0 || interactable < 0) throw new InvalidOperationException("Marrow interaction layers unavailable");

            // The root stays inactive while its components are wired, so their Awake and OnEnable
            // run only at activation, after entity.Validate.
            _root = new GameObject("GalriBex sling grab point");
            _root.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_root);
            // Any failure below destroys the partly built root and rethrows, so a failed
            // constructor leaves no object behind.
            try
            {
                Platforms.PlatformNetwork.LocalProp(_root);
                var entity = _root.AddComponent<MarrowEntity>();
                var strap = new GameObject("Strap") { layer = dynLayer };
                strap.transform.SetParent(_root.transform, false);
                strap.transform.position = gunBody.position;
                _rb = strap.AddComponent<Rigidbody>();
                // Starts kinematic with no gravity until Arm makes it dynamic; the small inertia
                // plus high angular drag lets the set rotation settle quickly.
                _rb.mass = Mass; _rb.useGravity = false; _rb.drag = 0; _rb.angularDrag = 4f;
                _rb.isKinematic = true; _rb.interpolation = RigidbodyInterpolation.Interpolate;
                _rb.centerOfMass = Vector3.zero; _rb.inertiaTensor = Vector3.one * 0.002f;
                _rb.inertiaTensorRotation = Quaternion.identity; _rb.maxAngularVelocity = 20f;
                _rb.solverIterations = 12; _rb.solverVelocityIterations = 6;
                var body = strap.AddComponent<MarrowBody>();
                body.Validate(_rb, entity);
                _host = strap.AddComponent<InteractableHost>();
                _host.marrowEntity = entity;
                _host._marrowBody = body;

                var zoneGo = new GameObject("Grab sling") { layer = interactable };
                zoneGo.transform.SetParent(strap.transform, false);
                _zone = zoneGo.AddComponent<SphereCollider>();
                // Disabled until Arm, so the grip cannot be reached before a palm comes near the
                // sling.
                _zone.isTrigger = true; _zone.radius = ZoneRadius; _zone.enabled = false;
                var grip = zoneGo.AddComponent<TargetGrip>();
                grip.handPose = Pose(gun); grip.targetTransform = zoneGo.transform;
                grip.gripColliders = new Il2CppReferenceArray<Collider>(new Collider[] { _zone });
                grip.additionalGripColliders = new Il2CppReferenceArray<Collider>(0);
                grip.gripOptions = InteractionOptions.None;
                // gripDistanceSqr equals defaultGripDistance squared: 0.18 × 0.18 = 0.0324.
                grip.radius = 0.006f; grip.defaultGripDistance = .18f; grip.gripDistanceSqr = .0324f;
                grip.priority = 1f; grip.rotationPriorityBuffer = 20f; grip.targetFlipOnPrimaryAxis = true;
                grip.minBreakForce = 250f; grip.maxBreakForce = 500f; grip.rotationLimit = 180f;
                grip.primaryMovementAxis = Vector3.forward; grip.secondaryMovementAxis = Vector3.up;
                // Maps -180..180 linearly onto -30..30.
                grip.handleAmplifyCurve = AnimationCurve.Linear(-180f, -30f, 180f, 30f);
                grip.Host = _host.Cast<IGrippable>();
                entity.Validate();
                _root.SetActive(true);
                entity.PreventDisableOnCull(true);
                _host.DecorateHostOnChildGrips(_host.transform);
            }
            catch { Destroy(); throw; }
        }

        /// <summary>
        /// Tries the words in order, so any pose whose name contains "strap" wins over "rope" and
        /// so on; within one word, the first match in resource order is taken. With no match it
        /// falls back to the gun's trigger grip pose, which may be null.
        /// </summary>
        static HandPose Pose(Gun gun)
        {
            if (!_poseSearched)
            {
                // Set before searching, so a thrown exception does not cause the search to repeat.
                _poseSearched = true;
                try
                {
                    var poses = Resources.FindObjectsOfTypeAll<HandPose>();
                    string[] words = { "strap", "rope", "sling", "handle", "fist" };
                    foreach (var word in words)
                    {
                        foreach (var p in poses)
                            if (p && p.name.ToLowerInvariant().Contains(word)) { _pose = p; break; }
                        if (_pose) break;
                    }
                    MelonLoader.MelonLogger.Msg("[GunSlings] Strap hand pose: " + (_pose ? _pose.name : "gun trigger pose"));
                }
                catch { _pose = null; }
            }
            if (_pose) return _pose;
            return gun && gun.triggerGrip ? gun.triggerGrip.handPose : null;
        }

        /// <summary>
        /// Edge-detects native grip state against _held, so Grab and Release each run once per
        /// transition.
        /// </summary>
        internal void Poll(Vector3[] p, int count, int occupiedNode)
        {
            if (!_rb || !_host) return;
            bool native = NativeHeld;
            if (native && !_held) Grab(p, count, occupiedNode);
            else if (!native && _held) Release();
            // Checked every 0.25 s; losing permission drops the joints, but the handle stays held.
            if (_held && GalriBexClock.Unscaled >= _nextOwnerCheck)
            {
                _nextOwnerCheck = GalriBexClock.Unscaled + 0.25f;
                _carryAllowed = GunSlingModule.CanCarry(_gunComponent);
                if (!_carryAllowed) DropRopes();
            }
        }

        /// <summary>
        /// Skipped while held; otherwise it arms or disarms on each change of whether the palm is
        /// within Reach and carrying is allowed.
        /// </summary>
        internal void Target(Vector3[] p, int count, Transform palm)
        {
            if (!_rb || !_host || _held) return;
            float best = Reach * Reach;
            int seg = -1;
            Vector3 at = default, hand = default;
            Near(palm, p, count, ref best, ref seg, ref at, ref hand);
            bool active = seg >= 0 && GunSlingModule.CanCarry(_gunComponent);
            if (active != _armed) Arm(active, at);
            if (!active) return;

            Vector3 axis = p[seg + 1] - p[seg];
            // A zero-length segment has no direction, so straight down is used instead.
            if (axis.sqrMagnitude < 1e-8f) axis = Vector3.down;
            // Strap slides along the sling segment; the palm's perpendicular position turns it.
            Vector3 rotation = hand - at;
            // Removes the along-axis part, leaving the perpendicular offset; with axis (0,0,1) and
            // offset (0.1,0,0.2) this leaves (0.1,0,0), which becomes the up vector for
            // LookRotation.
            rotation -= axis * (Vector3.Dot(rotation, axis) / axis.sqrMagnitude);
            // Fallback for when the palm lies on the axis and no perpendicular offset remains.
            if (rotation.sqrMagnitude < 1e-8f) rotation = Vector3.Cross(axis, Vector3.right);
            _target = at;
            _targetRotation = Quaternion.LookRotation(axis, rotation);
        }

        /// <summary>
        /// Each joint length is the node distance times rest plus 0.02 of slack. For example, with
        /// count 10, rest 0.05 and Node 3, the rear limit is 0.17 and the front limit is
        /// (10-1-3)×0.05+0.02 = 0.32.
        /// </summary>
        internal void Support(SlingHandle other, int count, float rest)
        {
            if (!_held || !_carryAllowed || !_gun) { DropRopes(); return; }
            bool separate = other._held && other._carryAllowed;
            // With one held handle, both flags are true and it ties to both ends. With two, the
            // lower Node takes the rear and the link to the other handle, and the higher Node
            // takes the front.
            bool neediest = !separate || Node < other.Node;
            bool rearmost = !separate || Node > other.Node;
            Joint(ref _toRear, neediest, _gun, _rearL, Node * rest + 0.02f);
            Joint(ref _toFront, rearmost, _gun, _frontL, (count - 1 - Node) * rest + 0.02f);
            Joint(ref _toOther, separate && neediest, other._rb, Vector3.zero, Math.Abs(other.Node - Node) * rest + 0.02f);
        }

        /// <summary>
        /// Projects the hand onto each segment, clamping t to 0..1, and keeps only distances below
        /// the incoming best. Because best is passed by ref, the caller's Reach² acts as the
        /// threshold.
        /// </summary>
        static bool Near(Transform hand, Vector3[] p, int count, ref float best, ref int seg, ref Vector3 at, ref Vector3 handAt)
        {
            if (!hand) return false;
            bool found = false;
            Vector3 h = hand.position;
            for (int i = 0; i < count - 1; i++)
            {
                Vector3 a = p[i], ab = p[i + 1] - a;
                // The Max guard avoids dividing by zero on coincident points.
                float t = Mathf.Clamp01(Vector3.Dot(h - a, ab) / Mathf.Max(ab.sqrMagnitude, 1e-8f));
                Vector3 q = a + ab * t;
                float d = (h - q).sqrMagnitude;
                if (d < best) { best = d; seg = i; at = q; handAt = h; found = true; }
            }
            return found;
        }

        /// <summary>
        /// Arming teleports the body to at, makes it dynamic and zeroes its motion; disarming stops
        /// it and makes it kinematic again.
        /// </summary>
        void Arm(bool armed, Vector3 at)
        {
            _armed = armed;
            if (armed)
            {
                _rb.transform.position = at; _rb.isKinematic = false; _rb.velocity = Vector3.zero; _rb.angularVelocity = Vector3.zero; _target = at;
            }
            else { _rb.velocity = Vector3.zero; _rb.isKinematic = true; }
            if (_zone) _zone.enabled = armed;
        }

        internal void FixedStep(float dt)
        {
            // Skipped once a hand touches the grip, so the native grip controls the body from then
            // on.
            if (!_rb || !_armed || _held || _rb.isKinematic || _host.HandCount() > 0) return;
            Vector3 step = _target - _rb.position;
            // Gaps over 0.3 m (0.09 squared) snap straight to the target. Smaller gaps become a
            // velocity, e.g. 0.02 m over dt 0.02 gives 1 m/s, capped at 15.
            if (step.sqrMagnitude > 0.09f) { _rb.position = _target; _rb.velocity = Vector3.zero; }
            else _rb.velocity = Vector3.ClampMagnitude(step / Mathf.Max(dt, 1e-4f), 15f);
            _rb.angularVelocity = Vector3.zero;
            _rb.rotation = _targetRotation;
        }

        void Grab(Vector3[] p, int count, int occupiedNode)
        {
            Node = SlingGripPolicy.NearestNode(p, count, _rb.position, occupiedNode);
            // Clears any attached hand first, so a grip rejected at node 0 or -1 is not left
            // holding the body.
            if (Node < 1) { LetGo(); Release(); return; }
            _held = true;
            if (!_armed) { _armed = true; _zone.enabled = true; }
            _rb.isKinematic = false;
            // Carrying needs both CanCarry and a live gun body.
            _carryAllowed = GunSlingModule.CanCarry(_gunComponent) && _gun;
            if (_carryAllowed) GunSlingModule.Claim(_gunComponent);
            // Delays the first permission recheck in Poll by 0.25 s.
            _nextOwnerCheck = GalriBexClock.Unscaled + 0.25f;
        }

        /// <summary>
        /// Adds or destroys the joint according to needed. The limit is refreshed on every call and
        /// never drops below 0.03.
        /// </summary>
        void Joint(ref ConfigurableJoint joint, bool needed, Rigidbody body, Vector3 local, float length)
        {
            if (!needed)
            {
                if (joint) UnityEngine.Object.Destroy(joint);
                joint = null; return;
            }
            if (!joint)
            {
                joint = _rb.gameObject.AddComponent<ConfigurableJoint>();
                joint.autoConfigureConnectedAnchor = false;
                joint.connectedBody = body; joint.anchor = Vector3.zero; joint.connectedAnchor = local;
                joint.xMotion = joint.yMotion = joint.zMotion = ConfigurableJointMotion.Limited;
                // Position is limited while rotation is free, so the strap acts like a rope of the
                // given length.
                joint.angularXMotion = joint.angularYMotion = joint.angularZMotion = ConfigurableJointMotion.Free;
                joint.enableCollision = false;
                float ratio = body.mass / Mass;
                if (ratio > MaxGunRatio) joint.connectedMassScale = ratio / MaxGunRatio;
            }
            // contactDistance 0.01 lets the limit engage slightly before the full length is
            // reached.
            joint.linearLimit = new SoftJointLimit { limit = Mathf.Max(length, 0.03f), contactDistance = 0.01f };
        }

        void DropRopes()
        {
            if (_toRear) UnityEngine.Object.Destroy(_toRear);
            if (_toFront) UnityEngine.Object.Destroy(_toFront);
            if (_toOther) UnityEngine.Object.Destroy(_toOther);
            _toRear = _toFront = _toOther = null;
        }

        void Release()
        {
            // Disarms in place, leaving the body kinematic where it was released.
            _held = _carryAllowed = false; Node = -1; DropRopes(); Arm(false, _rb.position);
        }

        internal void Disarm()
        {
            if (!_rb) return;
            LetGo(); Release();
        }

        void LetGo()
        {
            // Exceptions are swallowed, so teardown continues even when clearing hands fails.
            try { if (_host && _host.HandCount() > 0) _host.ClearAttachedHandsForDespawn(); } catch { }
        }

        internal void Destroy()
        {
            // The finally block removes the joints and root even if Disarm throws.
            try { Disarm(); }
            finally
            {
                DropRopes();
                if (_root) UnityEngine.Object.Destroy(_root);
            }
        }
    }
}
