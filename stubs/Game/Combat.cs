// Stands in for the game's combat: guns and their sound, triggers, magazines and ammo, cartridges,
// projectiles, attacks and the things that receive them, and the explosion force
// (Il2CppSLZ.Marrow, .Data, .Combat, .AI, Il2CppSLZ.Bonelab). A gun dry-fires and its slide is
// pulled (Gun.DryFire, Gun.SlidePull); an ejected magazine comes out empty. A shot runs Gun.Fire -> Gun.OnFire ->
// GunSFX.GunShot and a Projectile (SetBulletObject, then Update each frame, then
// ExecuteEventCallback on the receiver it hits).
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Audio;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Il2CppSLZ.Marrow.Data
{
    public enum AttackType { None, Piercing, Blunt, Explosive }

    public class CartridgeData : ScriptableObject
    {
        public string Name = "";
        public ProjectileData projectile;
    }

    public class ProjectileData : ScriptableObject
    {
        public float startVelocity = 400f;
        public float mass = 0.01f;
        public float damageMultiplier = 1f;
        public int count = 1;
        public AttackType attackType = AttackType.Piercing;
    }
}

namespace Il2CppSLZ.Marrow.Combat
{
    public interface IAttackReceiver
    {
        void ReceiveAttack(Attack attack);
    }

    public class Attack : Il2CppObjectBase
    {
        public float damage;
        public AttackType attackType;
        public Vector3 origin;
        public Vector3 direction;
        public Vector3 normal;
        public Collider collider;
        public TriggerRefProxy proxy;
    }
}

namespace Il2CppSLZ.Marrow.AI
{
    /// <summary>Marks who a shot or an attack belongs to.</summary>
    public class TriggerRefProxy : MonoBehaviour
    {
        public enum TriggerType { Player, Npc, Object }

        public TriggerType triggerType;
        public GameObject root;
    }
}

namespace Il2CppSLZ.Marrow
{
    public class Gun : MonoBehaviour
    {
        public InteractableHost host;
        public Grip triggerGrip;
        public Transform firePointTransform;
        public CartridgeData defaultCartridge;
        public CartridgeData chamberedCartridge;
        public Magazine magazine;
        public GunSFX gunSFX;
        public float muzzleVelocity = 400f;
        public bool isSilenced;
        public int shotsFired;
        public int dryFires;

        /// <summary>Pulls the trigger: a chambered round fires, an empty chamber clicks.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Fire()
        {
            if (!chamberedCartridge) return;
            OnFire();
        }

        /// <summary>The shot itself: sound, the projectile, then the next round from the magazine.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnFire()
        {
            CartridgeData round = chamberedCartridge;
            shotsFired++;
            if (gunSFX) gunSFX.GunShot();
            if (round && round.projectile)
            {
                for (int i = 0; i < Math.Max(1, round.projectile.count); i++)
                {
                    var bullet = new GameObject("Projectile").AddComponent<Projectile>();
                    Hand holder = host && host.HandCount() > 0 ? host.GetHand(0) : null;
                    TriggerRefProxy proxy = holder && holder.manager ? holder.manager.GetComponent<TriggerRefProxy>() : GetComponentInParent<TriggerRefProxy>();
                    Rigidbody body = host ? host.Rb : null;
                    bullet.SetBulletObject(round.projectile, firePointTransform ? firePointTransform : transform, Vector3.zero, Quaternion.identity, body, proxy);
                }
            }
            chamberedCartridge = null;
            if (magazine && magazine.magazineState != null && magazine.magazineState.AmmoCount > 0)
            {
                magazine.magazineState.SetCartridge(magazine.magazineState.AmmoCount - 1);
                chamberedCartridge = magazine.magazineState.cartridgeData ? magazine.magazineState.cartridgeData : defaultCartridge;
            }
        }

        /// <summary>The hammer falls on nothing: the empty click.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DryFire() => dryFires++;

        /// <summary>Racks the action: the chambered round is thrown out and the next one is chambered.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SlidePull()
        {
            chamberedCartridge = null;
            if (magazine && magazine.magazineState != null && magazine.magazineState.AmmoCount > 0)
            {
                magazine.magazineState.SetCartridge(magazine.magazineState.AmmoCount - 1);
                chamberedCartridge = magazine.magazineState.cartridgeData ? magazine.magazineState.cartridgeData : defaultCartridge;
            }
        }

        /// <summary>Drops everything the gun holds before it returns to its pool.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnPoolDeInitialize()
        {
            chamberedCartridge = null;
            shotsFired = 0;
        }
    }

    public class GunSFX : MonoBehaviour
    {
        public Il2CppReferenceArray<AudioClip> fire;
        public ManagedAudioPlayer _gunshotMap;
        public int shotsPlayed;

        /// <summary>Plays the shot at the muzzle through the 3D audio manager.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GunShot()
        {
            shotsPlayed++;
            AudioClip clip = _gunshotMap != null && _gunshotMap._clip ? _gunshotMap._clip
                : fire != null && fire.Length > 0 ? fire[0] : null;
            if (clip) Audio3dManager.PlayAtPoint(clip, transform.position, _gunshotMap?._mixerGroup ?? Audio3dManager.gunShot, _gunshotMap?._volume ?? 1f, _gunshotMap?._pitch ?? 1f, null, null, null);
        }
    }

    public class GunTrigger : MonoBehaviour
    {
        public Gun gun;
        public Grip triggerGrip;
        public Transform triggerObj;
        public bool pulled;
        bool _wasPulled;

        /// <summary>Fires the gun on the frame the trigger goes down.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            if (pulled && !_wasPulled && gun) gun.Fire();
            _wasPulled = pulled;
        }
    }

    public class MagazineState : Il2CppObjectBase
    {
        public CartridgeData cartridgeData;
        public int maxRounds = 30;
        int _count;

        public int AmmoCount => _count;

        public void SetCartridge(int count) => _count = Math.Clamp(count, 0, maxRounds);
    }

    public class Magazine : MonoBehaviour
    {
        public MagazineState magazineState = new MagazineState();
        public GameObject firstCartridgeTarget;
        public GameObject secondCartridgeTarget;
        public int bulletArtShown;
        public bool claimed;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnPoolInitialize() { claimed = false; CheckBulletArt(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Claim() => claimed = true;

        /// <summary>Seated in a gun; the slide is pulled to chamber its top round.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnInsert() => CheckBulletArt();

        /// <summary>Leaves the gun: its rounds go back to the player's pouch and it comes out empty.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEject()
        {
            magazineState.SetCartridge(0);
            CheckBulletArt();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnGrab(Hand hand) => claimed = hand;

        /// <summary>Shows as many cartridge models as there are rounds, two at most.</summary>
        public void CheckBulletArt()
        {
            bulletArtShown = Math.Min(2, magazineState.AmmoCount);
            if (firstCartridgeTarget) firstCartridgeTarget.SetActive(bulletArtShown > 0);
            if (secondCartridgeTarget) secondCartridgeTarget.SetActive(bulletArtShown > 1);
        }
    }

    /// <summary>A loose cartridge model, as found under a magazine.</summary>
    public class FirearmCartridge : MonoBehaviour
    {
        public CartridgeData cartridgeData;
    }

    public class AmmoGroup : ScriptableObject
    {
        public CartridgeData[] cartridges = Array.Empty<CartridgeData>();
    }

    /// <summary>The player's ammo pouch: rounds counted per cartridge, handed out by group.</summary>
    public class AmmoInventory : MonoBehaviour
    {
        public static AmmoInventory Instance;

        public AmmoGroup lightAmmoGroup;
        public AmmoGroup mediumAmmoGroup;
        public AmmoGroup heavyAmmoGroup;
        readonly Dictionary<CartridgeData, int> _counts = new();

        public void ClearAmmo() => _counts.Clear();

        public void AddCartridge(AmmoGroup group, int count)
        {
            if (!group || group.cartridges == null) return;
            foreach (CartridgeData cartridge in group.cartridges)
                if (cartridge) _counts[cartridge] = Math.Max(0, GetCartridgeCount(cartridge) + count);
        }

        public int GetCartridgeCount(CartridgeData cartridge) =>
            cartridge && _counts.TryGetValue(cartridge, out int count) ? count : 0;
    }

    public class Projectile : MonoBehaviour
    {
        public ProjectileData _data;
        public Attack _attack;
        public TriggerRefProxy _proxy;
        public Vector3 _direction;
        public float currentSpeed;
        public bool allowBulletDrop = true;
        public bool isFinished = true;
        public AttackType ammoAttribute;
        public LayerMask collisionLayers = ~0;
        public float maxDistance = 500f;
        float _travelled;

        /// <summary>Loads the projectile with its data and launches it from the start transform.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetBulletObject(ProjectileData data, Transform startTransform, Vector3 locPos, Quaternion locRot, Rigidbody emittingRigidbody, TriggerRefProxy proxy)
        {
            _data = data;
            _proxy = proxy;
            ammoAttribute = data ? data.attackType : AttackType.Piercing;
            transform.position = startTransform ? startTransform.TransformPoint(locPos) : locPos;
            _direction = startTransform ? (startTransform.rotation * locRot * Vector3.forward).normalized : Vector3.forward;
            currentSpeed = data ? data.startVelocity : 0f;
            _travelled = 0f;
            isFinished = false;
            _attack = new Attack
            {
                damage = data ? data.damageMultiplier : 1f,
                attackType = ammoAttribute,
                origin = transform.position,
                direction = _direction,
                proxy = proxy,
            };
        }

        /// <summary>Flies one frame; on a hit the receiver under the collider gets the attack.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            if (isFinished) return;
            float step = currentSpeed * Time.deltaTime;
            if (Physics.Raycast(transform.position, _direction, out RaycastHit hit, step, collisionLayers.value))
            {
                transform.position = hit.point;
                _attack.origin = hit.point;
                _attack.normal = hit.normal;
                _attack.collider = hit.collider;
                IAttackReceiver receiver = FindReceiver(hit.collider);
                if (receiver != null) ExecuteEventCallback(receiver, null);
                Finish();
                return;
            }
            transform.position += _direction * step;
            _travelled += step;
            if (_travelled >= maxDistance) Finish();
        }

        static IAttackReceiver FindReceiver(Collider collider)
        {
            if (!collider) return null;
            PlayerDamageReceiver player = collider.GetComponentInParent<PlayerDamageReceiver>();
            if (player) return player;
            ObjectDestructible destructible = collider.GetComponentInParent<ObjectDestructible>();
            if (destructible) return destructible;
            ImpactProperties impact = collider.GetComponentInParent<ImpactProperties>();
            return impact ? impact : null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ExecuteEventCallback(IAttackReceiver handler, BaseEventData eventData)
        {
            if (handler != null && _attack != null) handler.ReceiveAttack(_attack);
        }

        void Finish()
        {
            isFinished = true;
            Destroy(gameObject);
        }
    }

    /// <summary>The surface kind of what was hit.</summary>
    public class SurfaceData : ScriptableObject
    {
        public PhysicMaterial physicMaterial;
    }

    public class ImpactProperties : MonoBehaviour, IAttackReceiver
    {
        public SurfaceData surfaceData;
        public SurfaceData _cachedSurfaceData;
        public int hitsReceived;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveAttack(Attack attack)
        {
            if (attack != null) hitsReceived++;
        }
    }

    public class ObjectDestructible : MonoBehaviour, IAttackReceiver
    {
        public Rigidbody _rb;
        public GameObject spawnTarget;
        public bool damageFromAttack = true;
        public bool damageFromImpact = true;
        public float maxHealth = 100f;
        public float _health = 100f;
        public bool destroyed;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Awake()
        {
            _health = maxHealth;
            if (!_rb) _rb = GetComponent<Rigidbody>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveAttack(Attack attack)
        {
            if (attack == null || !damageFromAttack) return;
            TakeDamage(attack.damage);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(float damage)
        {
            if (destroyed) return;
            _health -= damage;
            if (_health > 0f) return;
            destroyed = true;
            if (spawnTarget) spawnTarget.SetActive(true);
            gameObject.SetActive(false);
        }
    }
}

namespace Il2CppSLZ.Bonelab
{
    /// <summary>An explosion: on enable it pushes and damages what lies within its radius.</summary>
    public class SimpleExplosionForce : MonoBehaviour
    {
        public float power = 1000f;
        public float radius = 5f;
        public float damage = 100f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEnable()
        {
            Vector3 center = transform.position;
            var hit = new HashSet<UnityEngine.Object>();
            foreach (Collider collider in Physics.OverlapSphere(center, radius))
            {
                if (!collider) continue;
                if (collider.attachedRigidbody) collider.attachedRigidbody.AddExplosionForce(power, center, radius);
                float falloff = 1f - Mathf.Clamp01(Vector3.Distance(center, collider.transform.position) / radius);
                var attack = new Attack { damage = damage * falloff, attackType = AttackType.Explosive, origin = center, collider = collider, direction = (collider.transform.position - center).normalized };
                // Each body or object takes the blast once, through the first of its colliders found.
                PlayerDamageReceiver player = collider.GetComponentInParent<PlayerDamageReceiver>();
                if (player) { if (hit.Add(player.health ? player.health : player)) player.ReceiveAttack(attack); continue; }
                ObjectDestructible destructible = collider.GetComponentInParent<ObjectDestructible>();
                if (destructible && hit.Add(destructible)) destructible.ReceiveAttack(attack);
            }
        }
    }
}
