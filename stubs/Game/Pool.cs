// Stands in for the game's spawning and pooling: Spawnable, AssetSpawner, the Poolee on every
// spawned object, and the spawn gun (Il2CppSLZ.Marrow.Data, .Pool, Il2CppSLZ.Bonelab). A spawn runs
// AssetSpawner.Spawn -> Poolee.OnSpawn -> Poolee.OnSpawnEvent -> the spawn callback; a despawn runs
// Poolee.Despawn -> Poolee.OnDespawnEvent; a copy taken from the pool again comes out with its guns
// loaded as its crate made it.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace Il2CppSLZ.Marrow.Data
{
    public class Spawnable : Il2CppObjectBase
    {
        public SpawnableCrateReference crateRef;
    }
}

namespace Il2CppSLZ.Marrow.Pool
{
    public class Poolee : MonoBehaviour
    {
        public SpawnableCrate SpawnableCrate;
        public bool IsInPool = true;
        public int spawnCount;
        internal Il2CppSystem.Action<GameObject> despawnCallback;

        /// <summary>Taken out of the pool and placed in the world.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSpawn()
        {
            IsInPool = false;
            spawnCount++;
            gameObject.SetActive(true);
            OnSpawnEvent();
        }

        /// <summary>The guns' loads as the crate made them: a copy taken from the pool again comes out so loaded.</summary>
        (Gun Gun, CartridgeData Chambered, int Rounds)[] _made;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSpawnEvent()
        {
            _made ??= GetComponentsInChildren<Gun>(true).Select(g => (g, g.chamberedCartridge, g.magazine ? g.magazine.magazineState.AmmoCount : 0)).ToArray();
            foreach (var (gun, chambered, rounds) in _made)
            {
                gun.chamberedCartridge = chambered;
                if (gun.magazine) gun.magazine.magazineState.SetCartridge(rounds);
            }
            foreach (Magazine magazine in GetComponentsInChildren<Magazine>(true)) magazine.OnPoolInitialize();
        }

        /// <summary>Returns the object to its pool.</summary>
        public void Despawn()
        {
            if (IsInPool) return;
            OnDespawnEvent();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDespawnEvent()
        {
            foreach (Gun gun in GetComponentsInChildren<Gun>(true)) gun.OnPoolDeInitialize();
            IsInPool = true;
            gameObject.SetActive(false);
            Il2CppSystem.Action<GameObject> callback = despawnCallback;
            despawnCallback = null;
            callback?.Invoke(gameObject);
        }
    }

    public static class AssetSpawner
    {
        static readonly HashSet<string> Registered = new();
        static readonly Dictionary<string, List<Poolee>> Pools = new();

        public static void Register(Spawnable spawnable)
        {
            string id = spawnable?.crateRef?.Barcode?.ID;
            if (!string.IsNullOrEmpty(id)) Registered.Add(id);
        }

        /// <summary>Spawns the crate at the pose, reusing a pooled copy when one is free; the callback gets null when the spawnable was not registered or its crate is not installed.</summary>
        public static void Spawn(Spawnable spawnable, Vector3 position, Quaternion rotation, Il2CppSystem.Nullable<Vector3>? scale, Transform parent, bool ignorePolicy, Il2CppSystem.Nullable<int>? groupId, Il2CppSystem.Action<GameObject> spawnCallback, Il2CppSystem.Action<GameObject> despawnCallback)
        {
            string id = spawnable?.crateRef?.Barcode?.ID;
            SpawnableCrate crate = id != null && Registered.Contains(id) ? spawnable.crateRef.Crate : null;
            if (!crate || crate.Build == null) { spawnCallback?.Invoke(null); return; }
            if (!Pools.TryGetValue(crate.Barcode.ID, out List<Poolee> pool)) Pools[crate.Barcode.ID] = pool = new List<Poolee>();
            Poolee poolee = pool.Find(p => p && p.IsInPool);
            if (!poolee)
            {
                GameObject built = crate.Build();
                built.name = crate.name;
                poolee = built.GetComponent<Poolee>();
                if (!poolee) poolee = built.AddComponent<Poolee>();
                poolee.SpawnableCrate = crate;
                pool.Add(poolee);
            }
            Transform root = poolee.transform;
            if (parent) root.SetParent(parent);
            root.SetPositionAndRotation(position, rotation);
            if (scale is { HasValue: true } size) root.localScale = size.Value;
            poolee.despawnCallback = despawnCallback;
            poolee.OnSpawn();
            spawnCallback?.Invoke(poolee.gameObject);
        }
    }
}

namespace Il2CppSLZ.Bonelab
{
    /// <summary>The spawn gun: spawns its selected crate in front of the muzzle.</summary>
    public class SpawnGun : MonoBehaviour
    {
        public SpawnableCrate _selectedCrate;
        public GameObject lastSpawned;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnCrate()
        {
            if (!_selectedCrate) return;
            var spawnable = new Spawnable { crateRef = new SpawnableCrateReference(_selectedCrate.Barcode.ID) };
            AssetSpawner.Register(spawnable);
            AssetSpawner.Spawn(spawnable, transform.position + transform.forward, transform.rotation, null, null, false, null, (Il2CppSystem.Action<GameObject>)new Action<GameObject>(go => lastSpawned = go), null);
        }
    }
}
