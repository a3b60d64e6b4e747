/*
 * Loads the prop bundle through a state machine that advances one step per Pump call and never
 * blocks. From NotStarted it finds the bundle file and starts an async load, then waits for it and
 * starts an async load of every GameObject asset. It then picks the two prefabs by name, pins
 * them, unloads the bundle while keeping the loaded objects, and marks the prefabs Ready and newly
 * arrived. A missing file, a missing prefab or any exception ends in Unavailable, and the prefab
 * getters return null.
 */
using System;
using System.IO;
using Il2CppInterop.Runtime;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
namespace DalvoRo.Modules.Milsim;

/// <summary>
/// Owns the market's visual spawn crates and command rally radio as one runtime AssetBundle.
/// The embedded-geometry implementations remain only for the incomplete game pipeline where
/// the bundle cannot be found or loaded.
/// </summary>
internal static class MilsimNativeProps
{
    private const string BundleFileName = "galribex_milsimprops.bundle";
    private const string SpawnPrefabName = "GalriBex_SpawnCrates";
    private const string RallyPrefabName = "GalriBex_RallyRadio";
    /// <summary>
    /// Ready and Unavailable have no case in Pump, so once either is reached further Pump calls do
    /// nothing and no load is retried.
    /// </summary>
    private enum LoadState { NotStarted, LoadingBundle, LoadingAssets, Ready, Unavailable }

    private static LoadState _state;
    private static AssetBundleCreateRequest _bundleRequest;
    private static AssetBundleRequest _assetRequest;
    private static AssetBundle _bundle;
    private static GameObject _spawnPrefab;
    private static GameObject _rallyPrefab;
    private static bool _arrived;

    /// <summary>
    /// Unity's bool test on an Object is false for destroyed objects, so these getters also return
    /// null if a prefab has been destroyed.
    /// </summary>
    internal static GameObject SpawnPrefab => _state == LoadState.Ready && _spawnPrefab ? _spawnPrefab : null;
    internal static GameObject RallyPrefab => _state == LoadState.Ready && _rallyPrefab ? _rallyPrefab : null;
    /// <summary>
    /// One-shot signal: the first call after a successful load returns true and clears the flag,
    /// and later calls return false.
    /// </summary>
    internal static bool ConsumeArrived() { bool arrived = _arrived; _arrived = false; return arrived; }

    internal static void Pump()
    {
        try
        {
            switch (_state)
            {
                case LoadState.NotStarted:
                    BeginLoad();
                    break;
                case LoadState.LoadingBundle:
                    // Polls without waiting: the call returns until the request reports isDone and
                    // is checked again on a later Pump.
                    if (_bundleRequest == null || !_bundleRequest.isDone) return;
                    _bundle = _bundleRequest.assetBundle;
                    _bundleRequest = null;
                    if (!_bundle)
                    {
                        Fail("bundle failed to load");
                        break;
                    }
                    // Loads only GameObject assets, using Il2CppType because the request goes
                    // through the IL2CPP runtime.
                    _assetRequest = _bundle.LoadAllAssetsAsync(Il2CppType.Of<GameObject>());
                    _state = LoadState.LoadingAssets;
                    break;
                case LoadState.LoadingAssets:
                    if (_assetRequest == null || !_assetRequest.isDone) return;
                    // If two assets share a prefab name, the last one enumerated is kept.
                    foreach (UnityEngine.Object raw in _assetRequest.allAssets)
                    {
                        // Assets come back typed as the base Object, so each is cast to
                        // GameObject; a failed cast gives a false value and is skipped.
                        var asset = raw?.TryCast<GameObject>();
                        if (!asset) continue;
                        if (asset.name == SpawnPrefabName) _spawnPrefab = asset;
                        else if (asset.name == RallyPrefabName) _rallyPrefab = asset;
                    }
                    _assetRequest = null;
                    if (!_spawnPrefab || !_rallyPrefab)
                    {
                        Fail("missing prefab(s): crates=" + (_spawnPrefab ? "yes" : "no") + ", rally=" + (_rallyPrefab ? "yes" : "no"));
                        break;
                    }
                    // Pinning must happen before Unload(false), which drops the bundle but keeps
                    // already loaded objects; the DontUnloadUnusedAsset flag keeps those objects
                    // from being swept as unused later.
                    Pin(_spawnPrefab);
                    Pin(_rallyPrefab);
                    _bundle.Unload(false);
                    _bundle = null;
                    _state = LoadState.Ready;
                    _arrived = true;
                    MelonLogger.Msg("[Milsim] Loaded Unity-authored crate and rally prefabs (6 compound crate colliders, 1 rally body collider, flat materials)");
                    break;
            }
        }
        catch (Exception ex)
        {
            // An exception at any stage goes through Fail, which resets every field and ends in
            // Unavailable.
            Fail(ex.Message);
        }
    }

    private static void BeginLoad()
    {
        string path = ResolveBundlePath();
        if (path == null)
        {
            _state = LoadState.Unavailable;
            MelonLogger.Warning("[Milsim] " + BundleFileName + " missing; using embedded prop fallback");
            return;
        }
        // A null request is treated as a failure rather than left waiting in LoadingBundle
        // forever.
        _bundleRequest = AssetBundle.LoadFromFileAsync(path);
        if (_bundleRequest == null)
        {
            Fail("async load unavailable");
            return;
        }
        _state = LoadState.LoadingBundle;
        MelonLogger.Msg("[Milsim] Loading native prop bundle in the background from " + path);
    }

    private static string ResolveBundlePath()
    {
        // The first candidate that exists wins; an exception while probing a path counts as not
        // found and the search moves on.
        foreach (string candidate in Candidates())
        {
            try { if (File.Exists(candidate)) return candidate; }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Searched in this order: an Assets subfolder under the mod's user-data folder, that folder
    /// itself, the user-data root, and finally the game's Mods folder.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<string> Candidates()
    {
        string userData = MelonEnvironment.UserDataDirectory;
        yield return Path.Combine(userData, "GalriBex", "Assets", BundleFileName);
        yield return Path.Combine(userData, "GalriBex", BundleFileName);
        yield return Path.Combine(userData, BundleFileName);
        yield return Path.Combine(MelonEnvironment.GameRootDirectory, "Mods", BundleFileName);
    }

    /// <summary>
    /// Flags the prefab, every MeshFilter mesh under it (inactive children included), each shared
    /// material, and both its main texture and its _BaseMap texture where the shader has one.
    /// </summary>
    private static void Pin(GameObject prefab)
    {
        prefab.hideFlags = HideFlags.DontUnloadUnusedAsset;
        foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
        {
            MeshFilter filter = renderer.GetComponent<MeshFilter>();
            if (filter && filter.sharedMesh) filter.sharedMesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
            foreach (Material material in renderer.sharedMaterials)
            {
                if (!material) continue;
                material.hideFlags = HideFlags.DontUnloadUnusedAsset;
                if (material.mainTexture) material.mainTexture.hideFlags = HideFlags.DontUnloadUnusedAsset;
                if (material.HasProperty("_BaseMap"))
                {
                    Texture baseMap = material.GetTexture("_BaseMap");
                    if (baseMap) baseMap.hideFlags = HideFlags.DontUnloadUnusedAsset;
                }
            }
        }
    }

    /// <summary>
    /// Can be called from any stage. It unloads any open bundle, clears every request and prefab
    /// reference, and leaves the state at Unavailable.
    /// </summary>
    private static void Fail(string reason)
    {
        try { if (_bundle) _bundle.Unload(false); } catch { }
        _bundle = null;
        _bundleRequest = null;
        _assetRequest = null;
        _spawnPrefab = null;
        _rallyPrefab = null;
        _state = LoadState.Unavailable;
        MelonLogger.Warning("[Milsim] Native prop bundle unavailable (" + reason + "); using embedded fallback");
    }
}
