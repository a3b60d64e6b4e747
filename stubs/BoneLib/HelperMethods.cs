// Stand-in for the menu library's helper methods: spawning a crate by barcode through the game's
// spawner (Il2CppSLZ.Marrow.Pool.AssetSpawner).
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace BoneLib;

public static class HelperMethods
{
    /// <summary>Spawns the crate with that barcode at the pose; the callback gets the spawned object.</summary>
    public static void SpawnCrate(string barcode, Vector3 position, Quaternion rotation, Vector3 scale, bool ignorePolicy = false,
        Action<GameObject> spawnAction = null, Action<GameObject> despawnAction = null)
    {
        var spawnable = new Spawnable { crateRef = new SpawnableCrateReference(barcode) };
        AssetSpawner.Register(spawnable);
        AssetSpawner.Spawn(spawnable, position, rotation, new Il2CppSystem.Nullable<Vector3>(scale), null, ignorePolicy, null,
            spawnAction, despawnAction);
    }
}
