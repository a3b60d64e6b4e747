/*
 * Binds a pooled handheld flag object to a flag design and drives its cloth, grips and texture
 * while it exists. The constructor checks the object's exact structure and, only if that passes,
 * rescales it, tunes its bodies, joint and grips, swaps in a per-instance material carrying a
 * rasterized tag texture, and builds a hidden ground rig of sphere-collider pairs that it hands to
 * ClothWorldContacts. Update is meant to run every frame: it retries force-grab setup, despawns on
 * non-finite positions, releases local hands, moves the cloth pins, resets the cloth after large
 * jumps, refreshes ground contact on a timer and swaps in the authored texture once loaded.
 * Dispose undoes the material, scale and collider changes and destroys what the constructor
 * created.
 */
using System;
using System.Diagnostics;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using MelonLoader;
using UnityEngine;
using GalriBex.Handheld;
using DalvoRo.Modules.Diagnostics;

namespace DalvoRo.Modules.Milsim
{
    internal sealed class NativeFlag : IFlagEntity, IDisposable
    {
        private readonly GameObject _go;
        /// <summary>
        /// When supplied, this delegate replaces the default liveness test in Alive.
        /// </summary>
        private readonly Func<bool> _alive;
        private readonly Action _despawn;
        private readonly FlagDesign _design;
        private readonly Cloth _cloth;
        private readonly SkinnedMeshRenderer _renderer;
        private readonly Rigidbody[] _bodies;
        private readonly Transform[] _pins;
        private readonly Transform[] _corners;
        private readonly Material _original;
        private Material _material;
        private Texture2D _fallback;
        private readonly GameObject _ground;
        private readonly ClothWorldContacts _worldContacts;
        /// <summary>
        /// Fixed buffer of 24 ground raycast hits. A full buffer counts as saturated in
        /// UpdateCollisions.
        /// </summary>
        private readonly Il2CppStructArray<RaycastHit> _groundHits = new Il2CppStructArray<RaycastHit>(24L);
        private bool _groundActive;
        private Vector3 _lastPosition;
        private Vector3 _lastRight;
        private float _nextCollision;
        private float _nextTexture;
        private float _nextReset;
        private float _nextStretchRelease;
        /// <summary>
        /// Corner distance above which local hands holding the flag are made to let go.
        /// </summary>
        private readonly float _maxCornerSeparation;
        private bool _disposed;
        private bool _textureReady;
        /// <summary>
        /// Starts at -1 so the first texture check always runs.
        /// </summary>
        private int _textureVersion = -1;
        private bool _despawned;
        private bool _reportedNativeState;
        private bool _reportedWorldContacts;
        private float _reportNativeAt;
        /// <summary>
        /// Frame at or before which force-grab setup will not be tried; it moves to the latest
        /// attempt's frame.
        /// </summary>
        private int _forceGrabAfterFrame;
        private bool _forceGrabReady;
        /// <summary>
        /// -1 means no release timer is running for that hand.
        /// </summary>
        private float _leftReleasedAt = -1f;
        private float _rightReleasedAt = -1f;

        public int? NetworkId { get; }
        public uint NativeToken { get; }
        internal readonly ulong Creator;
        internal bool Valid { get; }
        public bool Usable => Valid;
        /// <summary>
        /// Without a delegate, the flag is alive until a native despawn is seen or the GameObject
        /// is destroyed.
        /// </summary>
        public bool Alive => _alive?.Invoke() ?? (!_despawned && _go);

        /// <summary>
        /// The pool despawn hook calls this with the despawned object; only a match marks this flag
        /// despawned and disposes it.
        /// </summary>
        internal void OnNativeDespawn(GameObject go)
        {
            if (_go == go)
            {
                _despawned = true;
                Dispose();
            }
        }

        internal NativeFlag(GameObject go, FlagState state,
            Func<bool> alive, Action despawn, int? networkId = null)
        {
            _go = go;
            _alive = alive;
            _despawn = despawn;
            // An explicit networkId takes precedence over the state's entity ID. With neither, the
            // token is 0.
            NetworkId = networkId ?? state.EntityId;
            NativeToken = NetworkId == null
                ? 0U
                : DalvoRo.Modules.FusionSync.HandheldNetwork.Token(NetworkId.Value);
            Creator = state.Creator;
            // The design is copied, so later changes to the state's design do not reach this flag.
            _design = state.Design.Copy();
            _cloth = go.GetComponentInChildren<Cloth>(true);
            _renderer = go.GetComponentInChildren<SkinnedMeshRenderer>(true);
            _bodies = go.GetComponentsInChildren<Rigidbody>(true);
            _pins = _renderer ? _renderer.bones : Array.Empty<Transform>();
            _corners = new[] { go.transform.Find("LeftCorner"), go.transform.Find("RightCorner") };

            // Valid requires the expected barcode, a MarrowEntity, a 425-vertex skinned cloth,
            // exactly two bodies, two grips and two bone pins, with named pins and corners that
            // differ from each other. On failure the constructor returns before it changes
            // anything, leaving the object untouched and the material, ground rig and contacts
            // unset.
            Valid = go.GetComponent<Poolee>()?.SpawnableCrate?.Barcode?.ID == "GalriBex.HandheldFlags.Spawnable.FactionCloth.v1"
                && go.GetComponent<MarrowEntity>() && _cloth && _renderer && _renderer.sharedMesh
                && _renderer.sharedMesh.vertexCount == 425 && _bodies.Length == 2
                && go.GetComponentsInChildren<Grip>(true).Length == 2
                && _pins.Length == 2 && _pins[0] && _pins[1] && _corners[0] && _corners[1]
                && _pins[0] == go.transform.Find("ClothLeftPin")
                && _pins[1] == go.transform.Find("ClothRightPin")
                && _pins[0] != _corners[0] && _pins[1] != _corners[1];
            if (!Valid)
                return;
            // For example, a scale of 1 gives 1.05 m, while a scale of 0.1 gives 0.105, which is
            // raised to the 0.15 m floor.
            _maxCornerSeparation = Mathf.Max(0.15f, 1.05f * _design.Scale);

            // Only when the state has an entity ID and no explicit networkId are the bodies put
            // back at their pre-scale world positions, because scaling the root would otherwise
            // move them.
            bool apply = state.EntityId != null && networkId == null;
            Vector3[] base_ = new Vector3[_bodies.Length];
            for (int i = 0; i < _bodies.Length; i++)
                base_[i] = _bodies[i].position;
            go.transform.localScale = Vector3.one * _design.Scale;
            if (apply)
            {
                for (int i = 0; i < _bodies.Length; i++)
                    _bodies[i].position = base_[i];
            }
            ConfigurableJoint joint = go.GetComponentInChildren<ConfigurableJoint>(true);
            if (joint)
            {
                SoftJointLimit limit = joint.linearLimit;
                // The joint's linear limit follows the design scale: at scale 2 the corners may
                // move 1.8 apart.
                limit.limit = 0.9f * _design.Scale;
                limit.contactDistance = 0.005f * _design.Scale;
                joint.linearLimit = limit;
            }
            // Force-grab setup starts on a later frame than the one the flag was built in.
            _forceGrabAfterFrame = Time.frameCount;
            foreach (Rigidbody b in _bodies)
            {
                b.solverIterations = 16;
                b.solverVelocityIterations = 8;
                b.angularDrag = 2f;
                b.maxAngularVelocity = 6f;
            }
            foreach (Grip grip in go.GetComponentsInChildren<Grip>(true))
                grip.gripOptions &= ~InteractionOptions.DisableGrab;
            Collider[] leftColliders = _corners[0].GetComponentsInChildren<Collider>(true);
            Collider[] rightColliders = _corners[1].GetComponentsInChildren<Collider>(true);
            // The two corners' colliders are set to ignore each other, so the corners can pass
            // through one another instead of colliding.
            foreach (Collider left in leftColliders)
            {
                foreach (Collider right in rightColliders)
                {
                    if (left && right)
                        Physics.IgnoreCollision(left, right, true);
                }
            }
            // Keeps the shared material for restoring in Dispose and gives this flag its own copy,
            // so texture changes do not touch other instances.
            _original = _renderer.sharedMaterial;
            _material = new Material(_original);
            _renderer.sharedMaterial = _material;
            _fallback = FlagTagTexture.Create(_design.Tag, _design.Color);
            // A white base colour lets the base map show unchanged. The border uses the design
            // colour only when it parses.
            _material.SetColor("_BaseColor", Color.white);
            if (ColorUtility.TryParseHtmlString("#" + _design.Color, out Color borderColor))
                _material.SetColor("_BorderColor", borderColor);
            _material.SetTexture("_BaseMap", _fallback);
            _lastPosition = _bodies[0].position;
            _lastRight = _bodies[1].position;
            // Layer 2 is Unity's Ignore Raycast layer, so the ground rig stays out of this flag's
            // own downward raycasts.
            _ground = new GameObject("GalriBex cloth ground contact")
            {
                layer = 2
            };
            // Three capsule-like pairs at z = -0.75, 0 and 0.75. Each pair joins spheres of radius
            // 8 centred 8 units below the rig origin at x = ±1.2, so their tops touch the rig's
            // local y = 0 plane. The colliders are triggers and disabled, so they take no part in
            // ordinary physics.
            ClothSphereColliderPair[] pairs = new ClothSphereColliderPair[3];
            for (int p = 0; p < 3; p++)
            {
                SphereCollider[] caps = new SphereCollider[2];
                for (int side = 0; side < 2; side++)
                {
                    GameObject cap = new GameObject("Ground cap")
                    {
                        layer = 2
                    };
                    cap.transform.SetParent(_ground.transform, false);
                    cap.transform.localPosition = new Vector3(side == 0 ? -1.2f : 1.2f, -8f, (p - 1) * 0.75f);
                    caps[side] = cap.AddComponent<SphereCollider>();
                    caps[side].isTrigger = true;
                    caps[side].enabled = false;
                    caps[side].radius = 8f;
                }
                pairs[p] = new ClothSphereColliderPair { first = caps[0], second = caps[1] };
            }
            _worldContacts = new ClothWorldContacts(_cloth, _go.transform, pairs);
            // The rig stays hidden until UpdateCollisions finds ground below the flag.
            _ground.SetActive(false);
            MilsimFlags.Prefetch(_design.Code);
            UpdatePins();
            ResetCloth();
            // The one-time native binding diagnostic is logged about a second after construction.
            _reportNativeAt = Time.realtimeSinceStartup + 1f;
        }

        public void Despawn() => _despawn?.Invoke();

        /// <summary>
        /// Returns true only when every grip has a host, already had a ForcePullGrip, and its host
        /// casts to InteractableHost. A newly added ForcePullGrip returns false, so setup is
        /// finished on a later frame.
        /// </summary>
        private bool EnableForceGrab()
        {
            bool handReady = true;
            Grip[] grips = _go.GetComponentsInChildren<Grip>(true);
            foreach (Grip grip in grips)
            {
                if (!grip.HasHost)
                {
                    handReady = false;
                    continue;
                }
                grip.gripOptions &= ~InteractionOptions.DisableForcePull;
                ForcePullGrip pull = grip.GetComponent<ForcePullGrip>();
                if (!pull)
                {
                    pull = grip.gameObject.AddComponent<ForcePullGrip>();
                    pull._grip = grip;
                    handReady = false;
                    continue;
                }
                pull._grip = grip;
                pull.maxSpeed = 10f;
                if (!pull._isEnabled)
                    pull.Enable();
                InteractableHost host = grip.Host.TryCast<InteractableHost>();
                if (host)
                {
                    // Registers the pull with the host only once, so repeated calls do not add
                    // duplicates.
                    if (!host._fpGrips.Contains(pull))
                        host._fpGrips.Add(pull);
                    host.EnableFarHover();
                }
                else
                {
                    handReady = false;
                }
            }
            return handReady;
        }

        internal void Update()
        {
            // Also skips work while the object is inactive in the hierarchy, for example while
            // pooled.
            if (_disposed || !Valid || !Alive || !_go || !_go.activeInHierarchy)
                return;
            if (!_forceGrabReady && Time.frameCount > _forceGrabAfterFrame)
            {
                // Updating the frame marker means a failed attempt is retried no sooner than the
                // next frame.
                _forceGrabReady = EnableForceGrab();
                _forceGrabAfterFrame = Time.frameCount;
            }
            long started = Stopwatch.GetTimestamp();
            float now = Time.realtimeSinceStartup;
            if (!_reportedNativeState && now >= _reportNativeAt)
            {
                _reportedNativeState = true;
                MelonLogger.Msg($"[Handheld] Native binding: shader={_material.shader.name}, supported={_material.shader.isSupported}, " +
                    $"forward={_material.FindPass("ForwardLit")}, depth={_material.FindPass("DepthOnly")}, normals={_material.FindPass("DepthNormals")}, " +
                    $"renderer={_renderer.enabled}, forceOff={_renderer.forceRenderingOff}, shadows={_renderer.shadowCastingMode}, " +
                    $"groundContact={_groundActive}, groundCapsules=3, groundRadius=8, worldContacts={_worldContacts.ActiveCount}, " +
                    $"collisionQuerySaturation={_worldContacts.SaturatedQueries}");
                foreach (Grip grip in _go.GetComponentsInChildren<Grip>(true))
                {
                    InteractableHost host = grip.GetComponentInParent<InteractableHost>();
                    MelonLogger.Msg($"[Handheld] Corner: {grip.transform.parent.name}, layer={grip.gameObject.layer}, " +
                        $"enabled={grip.IsEnabled}, hasHost={grip.HasHost}, distanceSqr={grip.gripDistanceSqr}, " +
                        $"bodyLayer={grip.transform.parent.gameObject.layer}, hostBody={host && host.HasRigidbody}, " +
                        $"hostDisabled={host && host.IsInteractionDisabled}, farHover={grip.IsFarHoverEnabled}, " +
                        $"forcePull={grip.GetComponent<ForcePullGrip>() != null}");
                }
            }
            Vector3 left = _bodies[0].position;
            // A non-finite corner position despawns the flag before any cloth or pin work uses it.
            if (!MilsimHandheldFlags.Finite(left))
            {
                Despawn();
                return;
            }
            Vector3 right = _bodies[1].position;
            if (!MilsimHandheldFlags.Finite(right))
            {
                Despawn();
                return;
            }
            // Hand releases run before the pins move, so this frame's pin positions follow any
            // detach.
            ReleaseUnpressedLocalHands(now);
            TryReleaseOverstretchedLocalGrip(left, right, now);
            UpdatePins();
            // A squared distance above 9 means a corner jumped more than 3 m since the last
            // update, which is treated as a teleport.
            bool moved = (left - _lastPosition).sqrMagnitude > 9f
                || (right - _lastRight).sqrMagnitude > 9f;
            _lastPosition = left;
            _lastRight = right;
            // After a jump, ground contact is dropped and the cloth reset at most once per second.
            // Setting _nextCollision to 0 makes ground contact be rechecked at once.
            if (moved && now >= _nextReset)
            {
                _worldContacts.SetGround(false);
                _worldContacts.Reset();
                _groundActive = false;
                _nextCollision = 0f;
                ResetCloth();
                _nextReset = now + 1f;
            }
            if (now >= _nextCollision)
            {
                // The ground raycast runs at most every 0.05 s, about 20 times a second.
                _nextCollision = now + 0.05f;
                UpdateCollisions();
            }
            _worldContacts.Update(left, right, now);
            if (!_reportedWorldContacts && _worldContacts.ActiveCount > 0)
            {
                _reportedWorldContacts = true;
                MelonLogger.Msg($"[Handheld] Cloth world contacts active: count={_worldContacts.ActiveCount}, " +
                    $"querySaturation={_worldContacts.SaturatedQueries}, {_worldContacts.Describe()}");
            }
            if (now >= _nextTexture)
            {
                // The lookup runs at most once a second, and only until an authored texture is
                // applied or the loaded version changes; until then the fallback tag texture stays
                // in place.
                if (!_textureReady || _textureVersion != MilsimFlags.LoadedVersion)
                {
                    _nextTexture = now + 1f;
                    _textureVersion = MilsimFlags.LoadedVersion;
                    Texture2D authored = MilsimFlags.GetClothTexture(_design.Code);
                    if (authored)
                    {
                        _textureReady = true;
                        _material.SetTexture("_BaseMap", authored);
                    }
                }
            }
            PerformanceDiagnostics.RecordElapsedTicks("HandheldManaged",
                Stopwatch.GetTimestamp() - started);
        }

        /// <summary>
        /// For example, at scale 1 a separation of 1.2 m exceeds 1.05 m and detaches any local hand
        /// holding the flag. A 1-second cooldown applies after a release and after a failure.
        /// </summary>
        private void TryReleaseOverstretchedLocalGrip(
            Vector3 leftCorner, Vector3 rightCorner, float now)
        {
            float separation = Vector3.Distance(leftCorner, rightCorner);
            if (separation <= _maxCornerSeparation || now < _nextStretchRelease)
                return;
            try
            {
                PhysicsRig rig = BoneLib.Player.PhysicsRig;
                if (rig == null || !rig)
                    return;
                // The non-short-circuit | makes both hands be checked and detached even when the
                // left one releases.
                bool released = DetachIfHoldingThisFlag(rig.leftHand)
                    | DetachIfHoldingThisFlag(rig.rightHand);
                if (!released)
                    return;
                _nextStretchRelease = now + 1f;
                foreach (Rigidbody body in _bodies)
                {
                    // Velocities are cut to a quarter after a release so the corners do not spring
                    // apart.
                    body.velocity *= 0.25f;
                    body.angularVelocity *= 0.25f;
                }
                ResetCloth();
                _nextReset = now + 1f;
                PerformanceDiagnostics.Increment("handheld.flag_stretch_released");
                DiagnosticsTelemetry.Event("handheld", "flag_stretch_released", "warning",
                    $"corner separation {separation:0.00}m exceeded {_maxCornerSeparation:0.00}m");
            }
            catch (Exception ex)
            {
                _nextStretchRelease = now + 1f;
                PerformanceDiagnostics.Increment("handheld.flag_stretch_release_failed");
                PerformanceDiagnostics.Trace("handheld",
                    "flag_stretch_release_failed", ex.Message);
            }
        }

        private void ReleaseUnpressedLocalHands(float now)
        {
            RigManager rigManager = BoneLib.Player.RigManager;
            if (!rigManager || !rigManager.physicsRig || !rigManager.ControllerRig)
                return;
            ReleaseUnpressedHand(rigManager.physicsRig.leftHand,
                rigManager.ControllerRig.leftController, now, ref _leftReleasedAt);
            ReleaseUnpressedHand(rigManager.physicsRig.rightHand,
                rigManager.ControllerRig.rightController, now, ref _rightReleasedAt);
        }

        /// <summary>
        /// A hand holding this flag is detached once the secondary button has been up, with axis at
        /// most 0.1, for 0.2 s. Pressing the button, a missing controller or not holding the flag
        /// clears the timer.
        /// </summary>
        private void ReleaseUnpressedHand(Hand hand, BaseController controller,
            float now, ref float releasedAt)
        {
            GameObject attached = hand && hand.HasAttachedObject()
                ? hand.m_CurrentAttachedGO : null;
            if (!attached || (attached != _go && !attached.transform.IsChildOf(_go.transform)))
            {
                releasedAt = -1f;
                return;
            }
            if (!controller || controller.GetSecondaryInteractionButton()
                || controller.GetSecondaryInteractionButtonAxis() > 0.1f)
            {
                releasedAt = -1f;
                return;
            }
            if (releasedAt < 0f)
                releasedAt = now;
            if (now - releasedAt >= 0.2f && DetachIfHoldingThisFlag(hand))
                PerformanceDiagnostics.Increment("handheld.flag_unpressed_released");
        }

        private bool DetachIfHoldingThisFlag(Hand hand)
        {
            if (hand == null || !hand || !hand.HasAttachedObject())
                return false;
            GameObject attached = hand.m_CurrentAttachedGO;
            if (attached == null || !attached || attached.transform == null)
                return false;
            // Matches the flag root or any of its children.
            if (attached != _go && !attached.transform.IsChildOf(_go.transform))
                return false;
            hand.DetachObject();
            return true;
        }

        private void UpdatePins()
        {
            // The two cloth pin bones follow the corner transforms.
            for (int i = 0; i < 2; i++)
                ClothWorldContacts.MovePin(_pins[i], _corners[i].position);
            // The bounds are centred on the corners' midpoint with a size of 3 in the renderer's
            // local space, so culling follows the cloth as the corners move.
            _renderer.localBounds = new Bounds(
                _renderer.transform.InverseTransformPoint(
                    (_corners[0].position + _corners[1].position) * 0.5f),
                Vector3.one * 3f);
        }

        private void ResetCloth()
        {
            // Turning the cloth off, clearing its transform motion and turning it back on discards
            // motion built up before a jump.
            _cloth.enabled = false;
            _cloth.ClearTransformMotion();
            _cloth.enabled = true;
            PerformanceDiagnostics.Increment("handheld.cloth_resets");
        }

        private void UpdateCollisions()
        {
            // Casts from 0.25 m above the corners' midpoint, 3 m straight down against all layers,
            // ignoring triggers.
            int count = Physics.RaycastNonAlloc((_bodies[0].position + _bodies[1].position)
                * 0.5f + Vector3.up * 0.25f, Vector3.down, _groundHits, 3f, ~0,
                QueryTriggerInteraction.Ignore);
            int hitIndex = -1;
            float nearest = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = _groundHits[i];
                // Keeps the nearest hit on a static collider outside the flag whose normal has y
                // of at least 0.75, a slope of about 41 degrees or less.
                if (!hit.collider || hit.collider.attachedRigidbody
                    || hit.collider.transform.IsChildOf(_go.transform)
                    || hit.normal.y < 0.75f || hit.distance >= nearest)
                {
                    continue;
                }
                hitIndex = i;
                nearest = hit.distance;
            }
            // No usable hit, or a full buffer of 24 hits where nearer ones may be missing, turns
            // ground contact off.
            if (hitIndex < 0 || count == _groundHits.Length)
            {
                if (_groundActive)
                    _worldContacts.SetGround(false);
                _ground.SetActive(false);
                _groundActive = false;
                return;
            }
            RaycastHit selected = _groundHits[hitIndex];
            // The rig sits 1.5 cm above the hit along the surface normal.
            Vector3 target = selected.point + selected.normal * 0.015f;
            // While already active, the rig moves at most 0.1 m and turns at most 10 degrees per
            // update, about 2 m/s and 200 degrees/s at 0.05 s spacing. On first activation it
            // snaps to the target.
            _ground.transform.position = _groundActive
                ? Vector3.MoveTowards(_ground.transform.position, target, 0.1f)
                : target;
            Quaternion wanted = Quaternion.FromToRotation(Vector3.up, selected.normal);
            _ground.transform.rotation = _groundActive
                ? Quaternion.RotateTowards(_ground.transform.rotation, wanted, 10f)
                : wanted;
            if (!_groundActive)
            {
                _ground.SetActive(true);
                _worldContacts.SetGround(true);
                _groundActive = true;
            }
        }

        /// <summary>
        /// Safe to call more than once; only the first call does anything.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            // Material, scale and cloth colliders are restored only while this flag's material is
            // still assigned, so a renderer changed elsewhere is left alone.
            if (_renderer && _renderer.sharedMaterial == _material)
            {
                _renderer.sharedMaterial = _original;
                if (_go)
                    _go.transform.localScale = Vector3.one;
                if (_cloth)
                {
                    _cloth.sphereColliders = new Il2CppReferenceArray<ClothSphereColliderPair>(0L);
                    _cloth.enabled = true;
                }
            }
            if (_ground)
                UnityEngine.Object.Destroy(_ground);
            _worldContacts?.Dispose();
            // Only the per-instance material and the fallback texture are destroyed here; the
            // authored texture comes from MilsimFlags and is not destroyed.
            if (_material) UnityEngine.Object.Destroy(_material);
            if (_fallback) UnityEngine.Object.Destroy(_fallback);
        }
    }
}
