// Stands in for the game's player rig: RigManager with its physics, remap and controller rigs,
// hands, controllers, health and damage receivers (namespace Il2CppSLZ.Marrow). GameHost.GameWorld
// builds one such rig for the host.
using System.Runtime.CompilerServices;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public class RigManager : MonoBehaviour
    {
        public PhysicsRig physicsRig;
        public RemapRig remapHeptaRig;
        public RemapRig[] remapRigs = Array.Empty<RemapRig>();
        public OpenControllerRig openControllerRig;
        public Player_Health health;
        public Il2CppSLZ.VRMK.Avatar avatar;
        public string avatarID = "";
        public AvatarCrate AvatarCrate;
        public Seat activeSeat;
        public Vector3 checkpointPosition;

        public ControllerRig ControllerRig => openControllerRig;

        /// <summary>Changes the worn avatar to the crate with the barcode (the warehouse's crate when installed).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SwapAvatarCrate(string barcode)
        {
            // In this stub the avatar barcode and crate are only recorded and the avatar field is
            // left unchanged, whereas the game's RigManager.SwapAvatarCrate also loads the avatar
            // and puts it on the rig.
            avatarID = barcode ?? "";
            AvatarCrate = CrateFilterer.HasCrate<AvatarCrate>(new Barcode(avatarID));
        }
    }

    /// <summary>Bones shared by the rigs; the physics rig is read through it as <c>(Rig)physicsRig</c>.</summary>
    public class Rig : MonoBehaviour
    {
        public RigManager manager;
        public Transform m_head;
        public Transform m_chest;
        public Transform m_pelvis;
        public Transform m_handLf;
        public Transform m_handRt;
        public Transform m_kneeLf;
        public Transform m_kneeRt;
        public Transform m_footLf;
        public Transform m_footRt;
    }

    public class PhysicsRig : Rig
    {
        public MarrowEntity marrowEntity;
        public Hand leftHand;
        public Hand rightHand;
        public PhysTorso torso;
        public PhysGrounder physG;
        public GameObject feet;
        public Rigidbody rbFeet;
        public Rigidbody rbKnee;
        public Vector3 wholeBodyVelocity;
        public Vector3 groundVelocity;
        public float footSupported = 1f;
        public bool ungroundedThisFrame;
        public int onLadder;
        public bool shutdown;
        public bool ballLocoEnabled = true;
        public bool _legsKinematic;
        public bool ragdolled;

        public void ShutdownRig() { shutdown = true; ballLocoEnabled = false; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TurnOnRig() { shutdown = false; }
        public void RagdollRig() { ragdolled = true; _legsKinematic = false; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UnRagdollRig() { ragdolled = false; }
        public void KinematicLegs() { _legsKinematic = true; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnableBallLoco() { ballLocoEnabled = true; _legsKinematic = true; }
        public void DisableBallLoco() { ballLocoEnabled = false; }
    }

    public class PhysTorso : MonoBehaviour
    {
        public Rigidbody rbPelvis, rbSpine, rbChest, rbNeck, rbHead;
    }

    public class PhysGrounder : MonoBehaviour
    {
        public bool isGrounded = true;
        public Vector3 groundNormal = Vector3.up;
    }

    public class RemapRig : Rig
    {
        public enum TraversalState { GROUNDED, ONTOGROUND, ONLADDER, PULLINGLADDER }
        public enum VertState { RESET, CLIMBMID, CLIMBEND, CLIMBQUICK, RESET_TO_TRAV }

        public TraversalState travState;
        public VertState vertState;
        public float maxVelocity = 3.5f;
        public bool jumping;
        Vector3 _velocity, _acceleration;

        public Vector3 GetVelocity() => _velocity;
        public Vector3 GetAcceleration() => _acceleration;

        /// <summary>Walks the rig by the stick input, capped at maxVelocity, for one frame.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyMovement(Vector2 axis, bool run, float deltaTime)
        {
            Vector3 target = new Vector3(axis.x, 0f, axis.y) * (run ? maxVelocity : maxVelocity * 0.5f);
            _acceleration = deltaTime > 0f ? (target - _velocity) / deltaTime : Vector3.zero;
            _velocity = target;
            Transform root = manager ? manager.transform : transform;
            root.position += _velocity * deltaTime;
            if (manager && manager.physicsRig) manager.physicsRig.wholeBodyVelocity = _velocity;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Jump()
        {
            if (travState != TraversalState.GROUNDED) return;
            jumping = true;
            _velocity.y = 4f;
        }
    }

    public class ControllerRig : MonoBehaviour
    {
        public BaseController leftController;
        public BaseController rightController;
    }

    public class OpenControllerRig : ControllerRig
    {
        public Transform headset;
    }

    /// <summary>One hand's controller; the host sets the button and stick state.</summary>
    public class BaseController : MonoBehaviour
    {
        public Handedness handedness;
        public bool _primaryInteractionButton;
        public bool _primaryInteractionButtonDown;
        public float _primaryInteractionButtonAxis;
        public bool _secondaryInteractionButton;
        public float _secondaryInteractionButtonAxis;
        public bool _aButton;
        public bool _bButton;
        public Vector2 _thumbstickAxis;
        public bool _thumbstickDown;
        public float lastHaptic;

        public bool GetPrimaryInteractionButton() => _primaryInteractionButton;
        public bool GetPrimaryInteractionButtonDown() => _primaryInteractionButtonDown;
        public float GetPrimaryInteractionButtonAxis() => _primaryInteractionButtonAxis;
        public bool GetSecondaryInteractionButton() => _secondaryInteractionButton;
        public float GetSecondaryInteractionButtonAxis() => _secondaryInteractionButtonAxis;
        public bool GetAButton() => _aButton;
        public bool GetBButton() => _bButton;
        public Vector2 GetThumbStickAxis() => _thumbstickAxis;
        public bool GetThumbStickDown() => _thumbstickDown;
        public void Haptic(float amplitude) { lastHaptic = amplitude; }
    }

    public class Hand : MonoBehaviour
    {
        public Handedness handedness;
        public RigManager manager;
        public Transform palmPositionTransform;
        public HandPoseAnimator Animator;
        public PhysHand physHand;
        public GameObject m_CurrentAttachedGO;

        public bool HasAttachedObject() => m_CurrentAttachedGO;

        /// <summary>Takes hold of the object's grip host, which then sits in the palm.</summary>
        public void AttachObject(GameObject target)
        {
            if (HasAttachedObject()) DetachObject();
            m_CurrentAttachedGO = target;
            InteractableHost host = target ? target.GetComponentInParent<InteractableHost>() : null;
            if (host) host.OnHandAttached(this);
            FollowPalm();
        }

        /// <summary>Keeps the held object in the palm.</summary>
        internal void FollowPalm()
        {
            if (!m_CurrentAttachedGO) return;
            InteractableHost host = m_CurrentAttachedGO.GetComponentInParent<InteractableHost>();
            Transform held = host ? host.transform : m_CurrentAttachedGO.transform;
            // A jointed part (a handwheel, a lever) stays on its joint; the hand follows it instead.
            if (held.GetComponent<UnityEngine.Joint>()) return;
            Transform palm = palmPositionTransform ? palmPositionTransform : transform;
            held.SetPositionAndRotation(palm.position, palm.rotation);
        }

        public void DetachObject()
        {
            GameObject held = m_CurrentAttachedGO;
            m_CurrentAttachedGO = null;
            InteractableHost host = held ? held.GetComponentInParent<InteractableHost>() : null;
            if (host) host.OnHandDetached(this);
        }
    }

    /// <summary>The hand's pose driver; only its default pose is read.</summary>
    public class HandPoseAnimator : MonoBehaviour
    {
        public HandPose defaultHandPose;
    }

    public class PhysHand : MonoBehaviour
    {
        public Hand hand;
        public PhysicsRig physBody;
        public bool shutdown;
        public ConfigurableJoint joint;
        public float lastGripInput;

        /// <summary>Drives the hand joint towards the controller pose for one physics step.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FixedUpdateArm(Vector3 targetLocalPos, Quaternion targetRotation, ConfigurableJoint armJoint, float gripInput, bool isLeft, bool kinematic)
        {
            if (shutdown) return;
            lastGripInput = gripInput;
            if (!kinematic) transform.localPosition = targetLocalPos;
            transform.localRotation = targetRotation;
        }
    }

    public class Health : MonoBehaviour
    {
        public enum HealthMode { Invincible, Mortal }

        public HealthMode healthMode = HealthMode.Mortal;
        public float max_Health = 100f;
        public float curr_Health = 100f;
        public bool deathIsImminent;
        public bool reloadLevelOnDeath = true;
        public bool slowMoOnDeath = true;
        public Renderer[] Renderers = Array.Empty<Renderer>();
        public Vector4[] HitPos = new Vector4[4];
        public Vector4[] CutPos = new Vector4[4];
        public int respawnCount;

        public virtual void SetFullHealth()
        {
            curr_Health = max_Health;
            deathIsImminent = false;
        }

        /// <summary>Returns the body to full health after a death.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Respawn()
        {
            respawnCount++;
            SetFullHealth();
        }

        /// <summary>Writes the hit and cut positions into the renderers' buffers.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateArray()
        {
            for (int i = 0; i < Renderers.Length; i++)
                if (Renderers[i] && Renderers[i].material) Renderers[i].material.SetVectorArray("_HitPos", HitPos);
        }
    }

    public class Player_Health : Health
    {
        /// <summary>Game-side delegate for the player's death (converts from System.Action).</summary>
        public sealed class PlayerDeath
        {
            readonly Action _call;
            PlayerDeath(Action call) { _call = call; }
            public static implicit operator PlayerDeath(Action call) => call == null ? null : new PlayerDeath(call);
            public static PlayerDeath operator +(PlayerDeath a, PlayerDeath b) => Join(a?._call, b?._call, true);
            public static PlayerDeath operator -(PlayerDeath a, PlayerDeath b) => Join(a?._call, b?._call, false);
            static PlayerDeath Join(Action a, Action b, bool add) => (Action)(add ? Delegate.Combine(a, b) : Delegate.Remove(a, b));
            public void Invoke() => _call?.Invoke();
        }

        /// <summary>Game-side delegate for damage the player took (converts from System.Action&lt;float&gt;).</summary>
        public sealed class PlayerDamageReceived
        {
            readonly Action<float> _call;
            PlayerDamageReceived(Action<float> call) { _call = call; }
            public static implicit operator PlayerDamageReceived(Action<float> call) => call == null ? null : new PlayerDamageReceived(call);
            public static PlayerDamageReceived operator +(PlayerDamageReceived a, PlayerDamageReceived b) => Join(a?._call, b?._call, true);
            public static PlayerDamageReceived operator -(PlayerDamageReceived a, PlayerDamageReceived b) => Join(a?._call, b?._call, false);
            static PlayerDamageReceived Join(Action<float> a, Action<float> b, bool add) => (Action<float>)(add ? Delegate.Combine(a, b) : Delegate.Remove(a, b));
            public void Invoke(float damage) => _call?.Invoke(damage);
        }

        public static PlayerDeath OnPlayerDeath;
        public static PlayerDamageReceived OnPlayerDamageReceived;

        public bool isDead;
        public int deathCount;
        /// <summary>The static damage and death callbacks speak for the local player only.</summary>
        internal bool isLocalPlayer;

        /// <summary>A hit on one of the player's body parts: scaled by the part, then taken.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnReceivedDamage(Attack attack, PlayerDamageReceiver.BodyPart part)
        {
            if (attack == null) return;
            float scale = part <= PlayerDamageReceiver.BodyPart.NECK ? 2f : part <= PlayerDamageReceiver.BodyPart.STOMACH ? 1f : 0.75f;
            TAKEDAMAGE(attack.damage * scale);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TAKEDAMAGE(float damage)
        {
            if (isDead || damage <= 0f) return;
            if (isLocalPlayer) OnPlayerDamageReceived?.Invoke(damage);
            if (healthMode == HealthMode.Invincible) return;
            curr_Health -= damage;
            if (curr_Health <= 0f) ApplyKillDamage();
        }

        /// <summary>Kills the player: health to zero, then the death callbacks.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyKillDamage()
        {
            if (isDead) return;
            curr_Health = 0f;
            deathIsImminent = true;
            Dying();
        }

        void Dying()
        {
            isDead = true;
            deathCount++;
            if (isLocalPlayer) OnPlayerDeath?.Invoke();
        }

        public override void SetFullHealth()
        {
            isDead = false;
            base.SetFullHealth();
        }
    }

    public class PlayerDamageReceiver : MonoBehaviour, IAttackReceiver
    {
        public enum BodyPart { HEAD, NECK, CHEST, BACK, STOMACH, LEFTUPPERARM, LEFTFOREARM, LEFTHAND, RIGHTUPPERARM, RIGHTFOREARM, RIGHTHAND, LEFTUPPERLEG, LEFTLOWERLEG, LEFTFOOT, RIGHTUPPERLEG, RIGHTLOWERLEG, RIGHTFOOT }

        public BodyPart bodyPart;
        public Player_Health health;
        public Hand hand;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveAttack(Attack attack)
        {
            if (attack == null) return;
            Player_Health target = health ? health : GetComponentInParent<Player_Health>();
            if (target) target.OnReceivedDamage(attack, bodyPart);
        }
    }
}
