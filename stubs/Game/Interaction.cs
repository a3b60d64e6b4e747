// Stands in for the game's interaction system: grips and what hosts them, force-pull, hand poses,
// holsters (InventorySlotReceiver with the WeaponSlot it holds), entities and bodies, the grab
// icon (Il2CppSLZ.Marrow, .Interaction, Il2CppSLZ.Interaction). Holstering runs
// InventorySlotReceiver.OnHandDrop -> InsertInSlot; taking out runs OnHandGrab -> DropWeapon.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow.Interaction;
using UnityEngine;

namespace Il2CppSLZ.Marrow.Interaction
{
    public enum Handedness { UNDEFINED, LEFT, RIGHT }

    public class MarrowEntity : MonoBehaviour
    {
        public bool validated;
        public bool preventDisableOnCull;
        public bool IsCulled;

        public void Validate() => validated = true;
        public void PreventDisableOnCull(bool prevent) => preventDisableOnCull = prevent;
    }

    public class MarrowBody : MonoBehaviour
    {
        public Rigidbody _rigidbody;
        public MarrowEntity _entity;

        public float Mass => _rigidbody ? _rigidbody.mass : 0f;

        public void Validate(Rigidbody body, MarrowEntity entity)
        {
            _rigidbody = body;
            _entity = entity;
        }
    }
}

namespace Il2CppSLZ.Marrow
{
    [Flags]
    public enum InteractionOptions { None = 0, DisableGrab = 1, DisableForcePull = 2, InsertableDropOut = 4 }

    /// <summary>A slot kind; the bits are hip, shoulder and on-body.</summary>
    [Flags]
    public enum SlotType { NONE = 0, HIP = 1, SHOULDER = 2, BODY = 4 }

    /// <summary>What a grip belongs to and a holster takes in.</summary>
    public interface IGrippable
    {
        T TryCast<T>() where T : class;
    }

    /// <summary>Finds the component registered for a collider's object.</summary>
    public class ComponentCache<T> where T : class
    {
        readonly Dictionary<GameObject, List<T>> _entries = new();

        public void Add(GameObject key, T value)
        {
            if (!_entries.TryGetValue(key, out List<T> list)) _entries[key] = list = new List<T>();
            if (!list.Contains(value)) list.Add(value);
        }

        public void Remove(GameObject key, T value)
        {
            if (_entries.TryGetValue(key, out List<T> list) && list.Remove(value) && list.Count == 0) _entries.Remove(key);
        }

        public T Get(GameObject key) => key && _entries.TryGetValue(key, out List<T> list) && list.Count > 0 ? list[0] : null;
    }

    public class HandReciever : MonoBehaviour
    {
        public static readonly ComponentCache<HandReciever> Cache = new();
    }

    public class HandPose : ScriptableObject { }

    public class Grip : HandReciever
    {
        public static new readonly ComponentCache<Grip> Cache = new();

        public Il2CppReferenceArray<Collider> gripColliders = new Il2CppReferenceArray<Collider>(0);
        public float gripDistance = 0.2f;
        public float gripDistanceSqr = 0.04f;
        public InteractionOptions gripOptions;
        public HandPose handPose;
        public IGrippable Host;

        public bool HasHost => Host != null;
        public bool IsEnabled => enabled && (gripOptions & InteractionOptions.DisableGrab) == 0;
        public bool IsFarHoverEnabled => Host is InteractableHost host && host.farHoverEnabled;

        /// <summary>The first hand holding the grip's host, or null.</summary>
        public Hand GetHand() => Host is InteractableHost host && host.HandCount() > 0 ? host.GetHand(0) : null;
    }

    public class TargetGrip : Grip
    {
        public Transform targetTransform;
        public Il2CppReferenceArray<Collider> additionalGripColliders = new Il2CppReferenceArray<Collider>(0);
        public HandPose handPoseOnFlippedPrimaryAxis;
        public HandPose _normalHandPose;
        public float radius;
        public float defaultGripDistance;
        public float priority;
        public float rotationPriorityBuffer;
        public bool targetFlipOnPrimaryAxis;
        public float minBreakForce;
        public float maxBreakForce;
        public float rotationLimit;
        public Vector3 primaryMovementAxis;
        public Vector3 secondaryMovementAxis;
        public AnimationCurve handleAmplifyCurve;

        /// <summary>Caches the normal and flipped poses from the grip's pose.</summary>
        public void InitializeHandPose()
        {
            if (!handPose) return;
            _normalHandPose = handPose;
            if (targetFlipOnPrimaryAxis && !handPoseOnFlippedPrimaryAxis) handPoseOnFlippedPrimaryAxis = handPose;
        }

        /// <summary>How well the hand lines up with the grip; zero when the grip has no pose.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float ValidateGripScore(Hand hand)
        {
            if (!_normalHandPose) InitializeHandPose();
            if (!hand || !_normalHandPose) return 0f;
            Transform target = targetTransform ? targetTransform : transform;
            float distance = Vector3.Distance(hand.transform.position, target.position);
            return Mathf.Clamp01(1f - distance / Mathf.Max(0.001f, defaultGripDistance)) * Mathf.Max(priority, 0.01f);
        }
    }

    public class ForcePullGrip : MonoBehaviour
    {
        public Grip _grip;
        public float maxSpeed;
        public bool _isEnabled;

        public void Enable() => _isEnabled = true;
    }

    /// <summary>The object the hands hold; its grips point back to it.</summary>
    public class InteractableHost : MonoBehaviour, IGrippable
    {
        public MarrowEntity marrowEntity;
        public MarrowBody _marrowBody;
        public List<ForcePullGrip> _fpGrips = new();
        public bool farHoverEnabled;
        public bool IsPulling;
        public bool IsInteractionDisabled;
        readonly List<Hand> _hands = new();

        public Rigidbody Rb => _marrowBody ? _marrowBody._rigidbody : GetComponent<Rigidbody>();
        public bool HasRigidbody => Rb;
        public bool IsAttached => _hands.Count > 0;

        public int HandCount() => _hands.Count;

        public Hand GetHand(int index) => index >= 0 && index < _hands.Count ? _hands[index] : null;

        public void EnableFarHover() => farHoverEnabled = true;

        /// <summary>Points every grip below the root at this host.</summary>
        public void DecorateHostOnChildGrips(Transform root)
        {
            if (!root) return;
            foreach (Grip grip in root.GetComponentsInChildren<Grip>(true)) grip.Host = this;
        }

        public void ClearAttachedHandsForDespawn()
        {
            foreach (Hand hand in _hands.ToArray()) if (hand) hand.DetachObject();
            _hands.Clear();
        }

        internal void OnHandAttached(Hand hand)
        {
            if (!_hands.Contains(hand)) _hands.Add(hand);
            InventorySlotReceiver holster = GetComponentInParent<InventorySlotReceiver>();
            if (holster && holster.GetHost() == (IGrippable)this) holster.OnHandGrab(hand);
        }

        internal void OnHandDetached(Hand hand) => _hands.Remove(hand);
    }

    /// <summary>The part of a holsterable item that a holster holds.</summary>
    public class WeaponSlot : MonoBehaviour
    {
        public SlotType slotType;
        public InteractableHost interactableHost;
    }

    /// <summary>A holster on the rig.</summary>
    public class InventorySlotReceiver : MonoBehaviour
    {
        public SlotType slotType;
        public WeaponSlot _slottedWeapon;
        InteractableHost _host;

        public IGrippable GetHost() => _host;

        /// <summary>A hand lets go of the host over this holster.</summary>
        public void OnHandDrop(IGrippable host)
        {
            if (host is InteractableHost interactable) InsertInSlot(interactable);
        }

        /// <summary>Seats the host's weapon slot here; false when the holster is taken or the kinds differ.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool InsertInSlot(InteractableHost host)
        {
            if (!host || _slottedWeapon) return false;
            WeaponSlot slot = host.GetComponentInChildren<WeaponSlot>(true);
            if (slot && slot.slotType != SlotType.NONE && slotType != SlotType.NONE && (slot.slotType & slotType) == 0) return false;
            _host = host;
            _slottedWeapon = slot;
            host.ClearAttachedHandsForDespawn();
            host.transform.SetParent(transform, false);
            host.transform.localPosition = Vector3.zero;
            host.transform.localRotation = Quaternion.identity;
            return true;
        }

        /// <summary>A hand takes the weapon out of the holster.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnHandGrab(Hand hand)
        {
            if (_host) DropWeapon();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DropWeapon()
        {
            if (!_host) return;
            InteractableHost host = _host;
            _host = null;
            _slottedWeapon = null;
            host.transform.SetParent(null, true);
        }
    }
}

namespace Il2CppSLZ.Interaction
{
    /// <summary>The grab dot shown over an interactable.</summary>
    public class InteractableIcon : MonoBehaviour
    {
        public Renderer iconRenderer;

        /// <summary>Engine message on creation: finds the dot's renderer.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Awake()
        {
            if (!iconRenderer) iconRenderer = GetComponentInChildren<Renderer>(true);
        }

        /// <summary>Engine message each time the icon is enabled: the dot shows again.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEnable()
        {
            if (iconRenderer) iconRenderer.enabled = true;
        }
    }
}
