/*
 * Driven by a per-frame call to Update, which first advances a background asset-bundle load, then
 * builds one pole per objective point of the current scene, and afterwards only reskins, culls,
 * animates and turns labels until the set of points changes. A hash of the scene name, point ids
 * and rounded positions decides when poles are torn down and rebuilt. The same pass refills the id
 * lookup that the reskin step reads, so it must run first each frame. Poles own their instantiated
 * objects, procedural flag meshes and material copies, and DestroyAll frees them together; the
 * procedural pole and finial materials and the scene template material are cached statics that are
 * forgotten on scene load. Any exception during an update resets everything, so the next
 * successful frame rebuilds from scratch.
 */
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppTMPro;
using MelonLoader;
using MelonLoader.Utils;
using DalvoRo.Modules.GalriBexUI;

namespace DalvoRo.Modules.Milsim;

/// <summary>
/// Flag poles at every milsim objective point of the current level: the bundled flag-pole model
/// once it has loaded in the background, otherwise a procedural pole, finial and waving flag.
/// Each pole is tinted with the owning team's colour, or skinned with its faction flag when one
/// is available, carries a billboard name label, and is culled and animated by its distance from
/// the player's head.
/// </summary>
internal static class MilsimBeacons
{
    /// <summary>
    /// Pole dimensions in metres at scale 1; the primitive built from them is 5.5 m tall and 0.09 m
    /// across.
    /// </summary>
    private const float PoleHeight = 5.5f;        // procedural pole
    private const float PoleRadius = 0.045f;
    private const float FlagWidth = 1.5f;         // procedural flag
    private const float FlagHeight = 0.92f;
    private const int FlagSegX = 14;              // 15 x 7 vertex grid = 105 verts, 168 triangles
    private const int FlagSegY = 6;
    private const float FlagTopDrop = 0.20f;      // flag top edge below the pole tip
    private const float IndoorPoleScale = 0.58f;    // ~3.2 m poles under a near ceiling
    /// <summary>
    /// Length of each upward ceiling probe, measured from 0.12 m above the point.
    /// </summary>
    private const float IndoorCeilingProbeHeight = 7.5f;
    /// <summary>
    /// Compared as a square (25600) against the squared head distance in CullAndAnimate.
    /// </summary>
    private const float MaxVisibleDistance = 160f;  // cull distance
    /// <summary>
    /// Labels are re-aimed at most ten times a second.
    /// </summary>
    private const float LabelBillboardInterval = 0.1f;
    /// <summary>
    /// Poles farther than this keep their last flag pose; compared squared, 3025.
    /// </summary>
    private const float MaxAnimatedDistance = 55f;
    /// <summary>
    /// Flag animation is throttled to about 45 ticks a second (about 22 ms), and the tick is shared
    /// by all poles.
    /// </summary>
    private const float FlagAnimationInterval = 1f / 45f;
    /// <summary>
    /// Travelling-wave speed plus the spatial frequencies and amplitudes, in metres, of the two
    /// sine terms that AnimateFlag sums; the free edge swings at most 0.09 + 0.035 = 0.125 m.
    /// </summary>
    private const float WaveSpeed = 3.1f;
    private const float WaveFreqA = 6.4f;
    private const float WaveAmpA = 0.09f;
    private const float WaveFreqB = 11.3f;
    private const float WaveAmpB = 0.035f;
    private const float BlendLoopSeconds = 16f;         // full trip through the prefab's blend shapes
    private const string BundleFileName = "galribex_flagpole.bundle";
    private const string PrefabName = "GalriBex_FlagPole";  // asset name inside the bundle
    private const string FlagChildHint = "flag";     // child-name assist for renderer discovery
    /// <summary>
    /// Name of a direct child of the model root; when such a child is present, it fixes the label
    /// position.
    /// </summary>
    private const string LabelAnchorName = "LabelAnchor";
    /// <summary>
    /// Emission levels for flag faces: model front faces use the lower value, while the model
    /// reverse face and the two-sided procedural flag use the higher one.
    /// </summary>
    private const float FrontFaceEmission = 0.46f;
    private const float ReverseFaceEmission = 0.82f;
    private static readonly Color PoleColor = new(0.38f, 0.375f, 0.365f, 1f); // dark zinc
    private static readonly Color FinialColor = new(0.30f, 0.295f, 0.288f, 1f); // dark worn zinc
    private const float HardwareEmission = 0.22f;   // ambient floor for pole and finial
    // Packed-template UV: map panel coordinates onto the exact footprint of the unwarped modeled panel.
    private const float ModelFlagUvMinU = 0.43525353f;
    private const float ModelFlagUvMaxU = 0.9748849f;
    private const float ModelFlagUvMinV = 0.01697183f;
    private const float ModelFlagUvMaxV = 0.9724612f;
    /// <summary>
    /// Packed flag textures are 512 x 512 RGBA32 with mipmaps, about 1 MiB each plus a third for
    /// the mips, so the cap of 64 bounds the cache near 85 MiB.
    /// </summary>
    private const int PackedFlagSize = 512;
    private const int MaxPackedFlagTextures = 64;
    /// <summary>
    /// State of the background load driven by PumpPrefabLoad; the bundle and both requests are
    /// cleared once the prefab is pinned or the load fails.
    /// </summary>
    private static GameObject _prefab;
    private static AssetBundle _bundle;
    private static AssetBundleCreateRequest _bundleRequest;
    private static AssetBundleRequest _assetRequest;
    private static PrefabLoadState _prefabState = PrefabLoadState.NotStarted;
    /// <summary>
    /// One-shot signal set when the prefab becomes ready; Update consumes it to force a rebuild
    /// that replaces procedural poles with model poles.
    /// </summary>
    private static bool _prefabArrived;
    private static Material _poleMaterial;    // shared procedural-fallback mesh materials
    private static Material _finialMaterial;
    /// <summary>
    /// Scene-borrowed template that NewModelMaterial copies; it stays null until GetWorldMaterial
    /// finds a usable Lit material.
    /// </summary>
    private static Material _worldMaterial;

    /// <summary>
    /// Ready and Unavailable are the resting states. Unavailable is left only through
    /// RetryBundleLoad, and Ready falls back to NotStarted when ResolvePrefab finds the prefab
    /// destroyed.
    /// </summary>
    private enum PrefabLoadState
    {
        NotStarted,
        LoadingBundle,
        LoadingAssets,
        Ready,
        Unavailable
    }

    /// <summary>
    /// Per-point state: the spawned hierarchy, its label, the flag surfaces for either build path,
    /// the last animation indices and the skin inputs last applied.
    /// </summary>
    private sealed class FlagPole
    {
        public GameObject Root;
        public Transform LabelTransform;
        public TextMeshPro Label;
        public Material FlagMaterial;
        public Material FlagBackMaterial;
        /// <summary>
        /// True for model poles; ApplySkin uses it to choose packed textures and back-face culling.
        /// </summary>
        public bool FromPrefab;
        public Mesh FlagMesh;            // procedural flag
        /// <summary>
        /// Vertex buffer reused by every AnimateFlag call and assigned to FlagMesh, so no array is
        /// allocated per tick.
        /// </summary>
        public Vector3[] Work;
        public SkinnedMeshRenderer FlagSkinned;   // prefab flag
        public SkinnedMeshRenderer FlagSkinnedBack;
        public int BlendShapeCount;
        /// <summary>
        /// Blend-shape indices weighted on the previous DriveBlendshapes call. They are zeroed
        /// before the next pair is set, and both start at 0.
        /// </summary>
        public int LastI0;
        public int LastI1;
        /// <summary>
        /// Mirrors the active state of Root, so SetActive is only called when the in-range result
        /// flips; it starts true because new roots are active.
        /// </summary>
        public bool Visible = true;
        public int PointId;
        /// <summary>
        /// Yaw and wave phase, both derived from PointId by NewPole.
        /// </summary>
        public float HeadingRad;
        public float PhaseOffset;
        /// <summary>
        /// An out-of-range owner, so the first RefreshSkins always applies a skin.
        /// </summary>
        public MilsimTeam AppliedOwner = (MilsimTeam)(-1);
        public string AppliedName;
        public int AppliedFlagVersion = -1;  // flag texture set version applied
        /// <summary>
        /// Material copies created for this pole; DestroyAll destroys them along with Root.
        /// </summary>
        public readonly List<Material> OwnedMaterials = new();
    }

    /// <summary>
    /// Poles of the current build; Rebuild clears and refills it.
    /// </summary>
    private static readonly List<FlagPole> Poles = new();
    /// <summary>
    /// Points of the current scene by id, refilled by ComputeTopologyHash on every update; when ids
    /// repeat, the first point wins.
    /// </summary>
    private static readonly Dictionary<int, MilsimPoint> PointsById = new();
    /// <summary>
    /// Hash of the last build and whether poles are currently built; Update rebuilds when either
    /// one no longer matches.
    /// </summary>
    private static int _builtHash;
    private static bool _builtActive;
    /// <summary>
    /// Next times at which labels are re-aimed and flags animated, in GalriBexClock.Now units.
    /// </summary>
    private static float _nextLabelBillboardAt;
    private static float _nextFlagAnimationAt;
    /// <summary>
    /// Packed model-flag textures keyed by the instance id of their source; nothing here clears
    /// them on scene load or rebuild.
    /// </summary>
    private static readonly Dictionary<int, Texture2D> _packedModelFlags = new();
    /// <summary>
    /// Never reset: the model structure is logged once per session, and after the first skin is
    /// logged, later skins log only on owner change.
    /// </summary>
    private static bool _loggedModelInfo;
    private static bool _loggedSkin;

    /// <summary>
    /// Destroys all poles and clears the build state; zeroed timers make labels and flags update on
    /// the next frame. Cached materials and the bundle load state are left untouched.
    /// </summary>
    internal static void Reset()
    {
        DestroyAll();
        _builtHash = 0;
        _builtActive = false;
        _nextLabelBillboardAt = 0f;
        _nextFlagAnimationAt = 0f;
        PointsById.Clear();
    }

    /// <summary>
    /// Besides resetting, drops the cached materials so that EnsureSharedMaterials and
    /// GetWorldMaterial create new ones from the new scene.
    /// </summary>
    internal static void OnSceneReady()
    {
        Reset();
        ReleaseMaterials();
    }

    // The base material and mesh materials are per-scene assets - forget them on scene load so
    // nothing tries to destroy the previous scene's handles.
    private static void ReleaseMaterials()
    {
        _poleMaterial = null;
        _finialMaterial = null;
        _worldMaterial = null;
    }

    /// <summary>
    /// The bundle load advances even while poles are not wanted, so the model can already be ready
    /// when a session starts.
    /// </summary>
    internal static void Update(string sceneName)
    {
        try
        {
            PumpPrefabLoad();
            // Poles exist only with the mod enabled, outside cinematic mode, in an active session
            // with at least one point; otherwise built poles are torn down once.
            bool wanted = GalriBexRuntime.ModEnabled && !GalriBexRuntime.CinematicMode
                && MilsimModule.SessionActive && MilsimModule.Points.Count > 0;
            if (!wanted)
            {
                if (_builtActive) Reset();
                return;
            }

            // Also refills PointsById, which RefreshSkins reads below.
            int hash = ComputeTopologyHash(sceneName);
            // Read and cleared in one step, so a single arrival causes exactly one rebuild.
            bool prefabJustArrived = _prefabArrived;
            _prefabArrived = false;
            bool rebuildRequired = !_builtActive || hash != _builtHash || prefabJustArrived;
            if (rebuildRequired) Rebuild(sceneName, hash);
            // Runs every frame after any rebuild, so fresh poles get their flag and label text in
            // the same update that builds them.
            RefreshSkins();
            CullAndAnimate();
            BillboardLabels();
        }
        catch (Exception ex)
        {
            MelonLogger.Warning($"[Milsim] Flag pole update failed: {ex.Message}");
            Diagnostics.PerformanceDiagnostics.Increment("beacon.failures");
            Diagnostics.PerformanceDiagnostics.Trace("beacon", "update_failed", ex.ToString());
            Reset();
        }
    }

    // -------------------------------------------------------------------- topology

    private static int ComputeTopologyHash(string sceneName)
    {
        // Rolling 17/31 hash over the scene name, then each rendered point's id and its position
        // quantised to 1/8 m. Example: X = 10.06 gives RoundToInt(80.48) = 80 and X = 10.10 gives
        // 81, so moves of a few centimetres may not trigger a rebuild. The order of
        // MilsimModule.Points enters the hash, so reordering alone forces a rebuild.
        PointsById.Clear();
        int hash = 17;
        hash = hash * 31 + (sceneName?.GetHashCode() ?? 0);
        foreach (var point in MilsimModule.Points)
        {
            if (!ShouldRenderPoint(point, sceneName)) continue;
            if (!PointsById.ContainsKey(point.Id))
                PointsById.Add(point.Id, point);
            hash = hash * 31 + point.Id;
            // Identity and position but not owner: ownership is skin-only, so a flag change
            // recolors live poles rather than rebuilding them.
            hash = hash * 31 + Mathf.RoundToInt(point.X * 8f);
            hash = hash * 31 + Mathf.RoundToInt(point.Y * 8f);
            hash = hash * 31 + Mathf.RoundToInt(point.Z * 8f);
        }
        return hash;
    }

    /// <summary>
    /// The hash and built flag are stored before building. A pole that throws is logged and skipped
    /// without causing a rebuild every frame, and the log line compares built with attempted
    /// counts.
    /// </summary>
    private static void Rebuild(string sceneName, int hash)
    {
        DestroyAll();
        _builtHash = hash;
        _builtActive = true;
        // May rewind the load state if the prefab object was destroyed, in which case this build
        // uses procedural poles.
        var prefab = ResolvePrefab();
        int visibleCount = 0;
        foreach (var point in MilsimModule.Points)
        {
            if (!ShouldRenderPoint(point, sceneName)) continue;
            visibleCount++;
            try
            {
                // Points sharing an id each get a pole, but FindPoint gives all of them the skin
                // of the first such point.
                Poles.Add(prefab != null ? CreatePrefabPole(point, prefab) : CreateProceduralPole(point));
            }
            catch (Exception ex)
            {
                MelonLogger.Warning($"[Milsim] Flag pole '{point.Name}' (#{point.Id}) build failed: {ex}");
            }
        }

        Diagnostics.PerformanceDiagnostics.Increment("beacon.rebuilds");
        string detail = $"scene {sceneName} | {Poles.Count} pole(s) | {(prefab != null ? "model" : "procedural")}";
        Diagnostics.PerformanceDiagnostics.Trace("beacon", "rebuilt", detail);
        MelonLogger.Msg($"[Milsim] Flag poles rebuilt: {Poles.Count}/{visibleCount} in '{sceneName}' " +
            $"| source {(prefab != null ? "model bundle" : "procedural")}");
    }

    /// <summary>
    /// Null points and points of other levels are skipped both when hashing and when building, so
    /// the two passes agree.
    /// </summary>
    private static bool ShouldRenderPoint(MilsimPoint point, string sceneName)
    {
        // Strict scene match: no point from another map.
        if (point == null) return false;
        return point.LevelName == sceneName;
    }

    // -------------------------------------------------------------------- asset bundle

    private static GameObject ResolvePrefab()
    {
        // Returns the prefab only in the Ready state. Unity's overloaded null test catches a
        // prefab destroyed after loading; the state is then rewound so PumpPrefabLoad starts a
        // fresh bundle load on the next update.
        if (_prefabState != PrefabLoadState.Ready) return null;
        if (!_prefab)
        {
            MelonLogger.Warning("[Milsim] Flag-pole model was unloaded after loading; reloading the bundle and using procedural poles until it returns");
            _prefabState = PrefabLoadState.NotStarted;
            _bundle = null;
            return null;
        }
        return _prefab;
    }

    /// <summary>Async driver, called every update: starts the bundle load once, then loads its
    /// GameObjects and picks the prefab when Unity reports completion, so the bundle never loads
    /// synchronously within a frame.</summary>
    internal static void PumpPrefabLoad()
    {
        try
        {
            // Advances at most one stage per call; each loading stage polls isDone and returns
            // until Unity finishes.
            switch (_prefabState)
            {
                case PrefabLoadState.NotStarted:
                    BeginBundleLoad();
                    break;
                case PrefabLoadState.LoadingBundle:
                    // A missing request ends the load as Unavailable instead of waiting forever.
                    if (_bundleRequest == null)
                    {
                        _prefabState = PrefabLoadState.Unavailable;
                        break;
                    }
                    if (!_bundleRequest.isDone) break;
                    _bundle = _bundleRequest.assetBundle;
                    _bundleRequest = null;
                    if (_bundle == null)
                    {
                        MelonLogger.Warning("[Milsim] Flag-pole bundle failed to load; using procedural poles");
                        _prefabState = PrefabLoadState.Unavailable;
                        break;
                    }
                    // Loads every GameObject in the bundle; PickLoadedPrefab chooses among them.
                    _assetRequest = _bundle.LoadAllAssetsAsync(Il2CppType.Of<GameObject>());
                    _prefabState = PrefabLoadState.LoadingAssets;
                    break;
                case PrefabLoadState.LoadingAssets:
                    if (_assetRequest == null)
                    {
                        _prefabState = PrefabLoadState.Unavailable;
                        break;
                    }
                    if (!_assetRequest.isDone) break;
                    _prefab = PickLoadedPrefab(_assetRequest);
                    _assetRequest = null;
                    if (_prefab == null)
                    {
                        MelonLogger.Warning("[Milsim] Bundle holds no usable GameObject; using procedural poles");
                        _prefabState = PrefabLoadState.Unavailable;
                        break;
                    }
                    // Pinned before the container is unloaded: Unload(false) frees the bundle but
                    // leaves loaded objects alive, and the hide flags keep an unused-asset sweep
                    // from removing them.
                    _prefab.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    PinPrefabAssets(_prefab);
                    try { _bundle.Unload(false); }
                    catch (Exception ex) { MelonLogger.Warning($"[Milsim] Flag-pole bundle container could not be released: {ex.Message}"); }
                    _bundle = null;
                    _prefabState = PrefabLoadState.Ready;
                    // Tells Update to rebuild with model poles.
                    _prefabArrived = true;
                    MelonLogger.Msg($"[Milsim] Loaded flag-pole model '{_prefab.name}' from bundle (async)");
                    break;
            }
        }
        catch (Exception ex)
        {
            // Any exception ends in Unavailable with all requests dropped; only RetryBundleLoad
            // starts over.
            MelonLogger.Warning($"[Milsim] Flag-pole bundle error, using procedural poles: {ex.Message}");
            _bundleRequest = null;
            _assetRequest = null;
            _prefab = null;
            _prefabState = PrefabLoadState.Unavailable;
        }
    }

    /// <summary>Mark the prefab's meshes, materials and main textures so unloading unused assets
    /// cannot drop them once the bundle container has been released.</summary>
    private static void PinPrefabAssets(GameObject prefab)
    {
        try
        {
            // Covers skinned meshes, plain MeshFilter meshes, every shared material and each
            // material's main texture; no other texture slot is flagged.
            foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null) continue;
                var smr = renderer.TryCast<SkinnedMeshRenderer>();
                if (smr != null && smr.sharedMesh != null)
                    smr.sharedMesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
                var mf = renderer.GetComponent<MeshFilter>();
                if (mf != null && mf.sharedMesh != null)
                    mf.sharedMesh.hideFlags = HideFlags.DontUnloadUnusedAsset;

                foreach (var material in renderer.sharedMaterials)
                {
                    if (material == null) continue;
                    material.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    if (material.mainTexture != null)
                        material.mainTexture.hideFlags = HideFlags.DontUnloadUnusedAsset;
                }
            }
        }
        catch (Exception ex)
        {
            MelonLogger.Warning($"[Milsim] Pinning the flag-pole assets failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Default bundle location, which EnumerateBundleCandidates also yields second.
    /// </summary>
    internal static string PreferredBundlePath =>
        Path.Combine(MelonEnvironment.UserDataDirectory, "GalriBex", BundleFileName);

    /// <summary>
    /// Yields candidate paths lazily in priority order; ResolveBundlePath stops at the first one
    /// that exists, so later paths are not computed.
    /// </summary>
    private static IEnumerable<string> EnumerateBundleCandidates()
    {
        // Canonical location first, then the legacy locations.
        yield return Path.Combine(MelonEnvironment.UserDataDirectory, "GalriBex", "Assets", BundleFileName);
        yield return PreferredBundlePath;
        string userData = MelonEnvironment.UserDataDirectory;
        yield return Path.Combine(userData, BundleFileName);
        yield return Path.Combine(userData, "GalriBex", "Updates", BundleFileName);
        string gameRoot = MelonEnvironment.GameRootDirectory;
        yield return Path.Combine(gameRoot, "Mods", BundleFileName);
        yield return Path.Combine(gameRoot, "Mods", "GalriBex", BundleFileName);
        yield return Path.Combine(gameRoot, BundleFileName);
        string assemblyDirectory = null;
        try
        {
            // Assembly.Location can be empty or throw; either case just skips this last candidate.
            string location = typeof(Core).Assembly.Location;
            if (!string.IsNullOrWhiteSpace(location)) assemblyDirectory = Path.GetDirectoryName(location);
        }
        catch
        {
            // Keep the lookup resilient.
        }
        if (!string.IsNullOrWhiteSpace(assemblyDirectory))
            yield return Path.Combine(assemblyDirectory, BundleFileName);
    }

    /// <summary>
    /// Returns the first existing candidate or null; a path whose existence check throws is
    /// skipped.
    /// </summary>
    internal static string ResolveBundlePath()
    {
        foreach (string path in EnumerateBundleCandidates())
        {
            try { if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) return path; }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Restarts only a load that has given up, leaving a load in progress or a ready prefab alone;
    /// the next PumpPrefabLoad call searches the paths again.
    /// </summary>
    internal static void RetryBundleLoad()
    {
        if (_prefabState != PrefabLoadState.Unavailable) return;
        _prefabState = PrefabLoadState.NotStarted;
        _bundle = null;
        _prefab = null;
    }

    /// <summary>
    /// A missing path or request ends in Unavailable; otherwise the state moves to LoadingBundle
    /// for PumpPrefabLoad to poll.
    /// </summary>
    private static void BeginBundleLoad()
    {
        string path = ResolveBundlePath();
        if (path == null)
        {
            MelonLogger.Msg($"[Milsim] No {BundleFileName} found (looked in UserData\\GalriBex, UserData, Mods and the mod folder); using procedural poles until a copy arrives");
            _prefabState = PrefabLoadState.Unavailable;
            return;
        }
        _bundleRequest = AssetBundle.LoadFromFileAsync(path);
        if (_bundleRequest == null)
        {
            MelonLogger.Warning("[Milsim] Async bundle load unavailable; using procedural poles");
            _prefabState = PrefabLoadState.Unavailable;
            return;
        }
        _prefabState = PrefabLoadState.LoadingBundle;
        MelonLogger.Msg($"[Milsim] Loading flag-pole model bundle in the background from {path}");
    }

    /// <summary>
    /// Prefers the first GameObject whose lower-cased name contains any of the three name hints,
    /// and otherwise takes the first GameObject. An exception mid-scan keeps whatever was found so
    /// far, and every name seen is logged.
    /// </summary>
    private static GameObject PickLoadedPrefab(AssetBundleRequest request)
    {
        GameObject any = null;
        GameObject nameMatch = null;
        var seen = new List<string>();
        try
        {
            var allAssets = request.allAssets;
            if (allAssets == null) return null;
            foreach (var asset in allAssets)
            {
                var go = asset != null ? asset.TryCast<GameObject>() : null;
                if (go == null) continue;
                seen.Add(go.name);
                if (any == null) any = go;
                string lower = (go.name ?? "").ToLowerInvariant();
                if (nameMatch == null && (lower.Contains(FlagChildHint) || lower.Contains("pole") || lower.Contains("galribex")))
                    nameMatch = go;
            }
        }
        catch (Exception ex)
        {
            MelonLogger.Warning($"[Milsim] Bundle scan failed: {ex.Message}");
        }
        MelonLogger.Msg($"[Milsim] Bundle GameObjects [{seen.Count}]: {string.Join(", ", seen)}");
        return nameMatch ?? any;
    }

    /// <summary>Instantiate the bundled model at a point: placed, scaled and grounded, stripped of
    /// colliders, cameras, listeners and lights, re-materialed, with blend-shape flag animation,
    /// a pole collider and a name label above its top.</summary>
    private static FlagPole CreatePrefabPole(MilsimPoint point, GameObject prefab)
    {
        // Order matters here. Scaling comes before grounding so the lowest bound is measured at
        // final size. Materials are remapped before the flag renderer is looked up, so
        // FlagMaterial is the pole's own copy that ApplySkin edits.
        var pole = NewPole(point);
        var go = UnityEngine.Object.Instantiate<GameObject>(prefab);
        go.name = $"GalriBexFlagPole_{point.Id}";
        go.hideFlags = HideFlags.DontUnloadUnusedAsset;
        go.transform.position = point.Position;
        // Yaw from NewPole, converted to degrees for Euler.
        go.transform.rotation = Quaternion.Euler(0f, pole.HeadingRad * Mathf.Rad2Deg, 0f);
        ApplyPlacementScale(go, point);
        pole.Root = go;
        pole.FromPrefab = true;
        GroundModel(go, point.Position);
        StripPrefabHazards(go);
        RemapMaterialsToUrp(go, pole);

        var flagRenderer = FindFlagRenderer(go);
        if (flagRenderer != null) pole.FlagMaterial = flagRenderer.sharedMaterial;

        var flagSmr = flagRenderer != null ? flagRenderer.TryCast<SkinnedMeshRenderer>() : null;
        // Blend-shape animation is used only when the chosen flag renderer is skinned and its mesh
        // has shapes. Otherwise the model flag stays static, because AnimateFlag returns early
        // without a procedural mesh.
        if (flagSmr != null && flagSmr.sharedMesh != null && flagSmr.sharedMesh.blendShapeCount > 0)
        {
            pole.FlagSkinned = flagSmr;
            pole.FlagSkinnedBack = CreateBackSideRenderer(flagSmr, pole);
            pole.BlendShapeCount = flagSmr.sharedMesh.blendShapeCount;
            // Only in the blend-shape case; other models keep any Animator or Animation components
            // running.
            DisableModelAnimators(go);
        }

        // Added after StripPrefabHazards has collected the model's colliders, so this capsule is
        // not among those destroyed.
        AddPoleCollider(go);

        if (!_loggedModelInfo)
        {
            _loggedModelInfo = true;
            LogModelInfo(go, flagRenderer);
        }

        // Half a metre above the highest renderer bound, or above PoleHeight when the model is
        // shorter; BuildLabel prefers a LabelAnchor child if the model has one.
        float labelY = ComputeTopLocalY(go) + 0.5f;
        BuildLabel(pole, go.transform, labelY);
        return pole;
    }

    /// <summary>A second skinned renderer sharing the flag's mesh and bones, with its own copies
    /// of the flag materials so the reverse face can be styled separately.</summary>
    private static SkinnedMeshRenderer CreateBackSideRenderer(SkinnedMeshRenderer front, FlagPole pole)
    {
        try
        {
            // Parented with an identity local pose to the front renderer's object. Sharing the
            // mesh, root bone and bones makes it deform identically, and SetFlagBlendShapeWeight
            // mirrors every weight onto it.
            var backObj = new GameObject("GalriBex_Flag_Back");
            backObj.transform.SetParent(front.transform, false);
            var back = backObj.AddComponent<SkinnedMeshRenderer>();
            back.sharedMesh = front.sharedMesh;
            back.rootBone = front.rootBone;
            back.bones = front.bones;
            back.localBounds = front.localBounds;
            back.updateWhenOffscreen = front.updateWhenOffscreen;
            back.shadowCastingMode = front.shadowCastingMode;
            back.receiveShadows = front.receiveShadows;

            // The front renderer's shared materials are already the pole's remapped copies, and
            // each is copied again here and owned by the pole. A null slot gets a fresh model
            // material, and a null result stays null in its slot.
            var source = front.sharedMaterials;
            var materials = new Material[source.Length];
            for (int i = 0; i < source.Length; i++)
            {
                var material = source[i] != null ? new Material(source[i]) : NewModelMaterial();
                if (material != null)
                {
                    material.name = "GalriBex_Flag_Back_Mat";
                    pole.OwnedMaterials.Add(material);
                }
                materials[i] = material;
            }
            back.sharedMaterials = materials;
            // ApplySkin styles only the first material slot.
            pole.FlagBackMaterial = back.sharedMaterial;
            return back;
        }
        catch (Exception ex)
        {
            MelonLogger.Warning($"[Milsim] Flag reverse-face renderer failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>Replace every model material with a matte scene-compatible copy: skinned
    /// renderers (the flag) keep their main texture, everything else becomes pole hardware.</summary>
    private static void RemapMaterialsToUrp(GameObject root, FlagPole pole)
    {
        // Each renderer is handled separately, so a failure skips only that renderer. Any skinned
        // renderer counts as flag, including one that FindFlagRenderer later does not choose.
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer == null) continue;
            try
            {
                var source = renderer.sharedMaterials;
                int count = source != null ? source.Length : 0;
                if (count == 0) continue;
                bool isFlag = renderer.TryCast<SkinnedMeshRenderer>() != null;
                var materials = new Material[count];
                for (int i = 0; i < count; i++)
                {
                    var original = source[i];
                    // With neither a template nor a fallback shader, the original material stays
                    // in the slot.
                    var material = NewModelMaterial();
                    if (material == null)
                    {
                        materials[i] = original;
                        continue;
                    }
                    if (isFlag)
                    {
                        material.name = "GalriBex_Flag_Mat";
                        MakeMatte(material);
                        // The flag keeps the model's own texture until ApplySkin replaces it.
                        SetMaterialTexture(material, original != null ? original.mainTexture : null);
                        SetMaterialColor(material, Color.white);
                    }
                    else
                    {
                        material.name = "GalriBex_PoleMatte_Mat";
                        MakeMatte(material);
                        SetMaterialTexture(material, null);
                        SetMaterialColor(material, PoleColor);
                        ApplyAmbientFloor(material, PoleColor, HardwareEmission);
                    }
                    materials[i] = material;
                    pole.OwnedMaterials.Add(material);
                }
                renderer.sharedMaterials = materials;
            }
            catch (Exception ex)
            {
                MelonLogger.Warning($"[Milsim] Material remap skipped a renderer: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Diagnostic dump, run once per session: the chosen flag renderer, whether animator-type
    /// components exist, and up to 16 renderers with their blend-shape count, world size and
    /// material count.
    /// </summary>
    private static void LogModelInfo(GameObject root, Renderer flag)
    {
        try
        {
            string chosen = "none";
            if (flag != null)
            {
                var flagSmr = flag.TryCast<SkinnedMeshRenderer>();
                if (flagSmr != null)
                {
                    var mesh = flagSmr.sharedMesh;
                    chosen = $"'{flag.gameObject.name}' skinned | blendshapes {(mesh != null ? mesh.blendShapeCount : 0)} " +
                        $"| verts {(mesh != null ? mesh.vertexCount : 0)}";
                }
                else
                {
                    chosen = $"'{flag.gameObject.name}' meshrenderer";
                }
            }

            bool hasAnimator = false;
            bool hasLegacyAnimation = false;
            foreach (var component in root.GetComponentsInChildren<Component>(true))
            {
                if (component == null) continue;
                string typeName = component.GetIl2CppType().Name;
                if (typeName.Contains("Animator")) hasAnimator = true;
                else if (typeName == "Animation") hasLegacyAnimation = true;
            }
            MelonLogger.Msg($"[Milsim] Flag model info: chosen flag {chosen} | animator {hasAnimator} | legacyAnim {hasLegacyAnimation}");

            int logged = 0;
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null) continue;
                // The counter keeps rising past 16, so later renderers are skipped without
                // breaking the loop.
                if (logged++ >= 16) continue;
                var smr = renderer.TryCast<SkinnedMeshRenderer>();
                int blend = smr != null && smr.sharedMesh != null ? smr.sharedMesh.blendShapeCount : 0;
                var size = renderer.bounds.size;
                MelonLogger.Msg($"[Milsim]   renderer '{renderer.gameObject.name}' | {(smr != null ? "skinned" : "mesh")} | blend {blend} | enabled {renderer.enabled} | " +
                    $"size {size.x:0.00}x{size.y:0.00}x{size.z:0.00} | mats {renderer.sharedMaterials.Length}");
            }
        }
        catch (Exception ex)
        {
            MelonLogger.Warning($"[Milsim] Flag model info dump failed: {ex.Message}");
        }
    }

    /// <summary>Flag renderer by preference: first one named like a flag, then the first skinned
    /// renderer with blend shapes, then the horizontally widest renderer.</summary>
    private static Renderer FindFlagRenderer(GameObject root)
    {
        // All three candidates are gathered in one pass. Ties on width keep the earlier renderer
        // because the test is strictly greater. Widths come from world bounds, so the pole's yaw
        // affects them.
        Renderer byName = null;
        Renderer byBlendShapes = null;
        Renderer widest = null;
        float widestSize = -1f;
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer == null) continue;
            if (byName == null && (renderer.gameObject.name ?? "").ToLowerInvariant().Contains(FlagChildHint))
                byName = renderer;
            var smr = renderer.TryCast<SkinnedMeshRenderer>();
            if (byBlendShapes == null && smr != null && smr.sharedMesh != null && smr.sharedMesh.blendShapeCount > 0)
                byBlendShapes = renderer;
            var size = renderer.bounds.size;
            float horizontal = Mathf.Max(size.x, size.z);
            if (horizontal > widestSize)
            {
                widestSize = horizontal;
                widest = renderer;
            }
        }
        return byName ?? byBlendShapes ?? widest;
    }

    /// <summary>
    /// Returns a world-space height above the root position: the larger of PoleHeight and the
    /// highest renderer bound. Example: a root at y = 2 with a top bound at 8.3 gives 6.3.
    /// </summary>
    private static float ComputeTopLocalY(GameObject root)
    {
        float baseY = root.transform.position.y;
        float top = baseY + PoleHeight;
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer != null) top = Mathf.Max(top, renderer.bounds.max.y);
        }
        return top - baseY;
    }

    /// <summary>
    /// Shared pole and finial materials are created first. The label sits at local 6.1, which the
    /// indoor scale lowers to 6.1 x 0.58, about 3.54 m; procedural poles get no collider.
    /// </summary>
    private static FlagPole CreateProceduralPole(MilsimPoint point)
    {
        EnsureSharedMaterials();
        var pole = NewPole(point);
        var go = new GameObject($"GalriBexFlagPole_{point.Id}");
        go.hideFlags = HideFlags.DontUnloadUnusedAsset;
        go.transform.position = point.Position;
        go.transform.rotation = Quaternion.Euler(0f, pole.HeadingRad * Mathf.Rad2Deg, 0f);
        ApplyPlacementScale(go, point);
        pole.Root = go;
        BuildPole(go.transform);
        BuildFinial(go.transform);
        BuildProceduralFlag(pole, go.transform);
        BuildLabel(pole, go.transform, 6.1f);
        return pole;
    }

    /// <summary>
    /// Shrink a pole standing under a ceiling: five upward probes around the point, and when at
    /// least two of them hit something within the probe height the pole uses the indoor scale.
    /// </summary>
    private static void ApplyPlacementScale(GameObject root, MilsimPoint point)
    {
        if (root == null || point == null) return;

        // The probes start 0.12 m above the point: one at the centre and four at 0.42 m along
        // world plus and minus X and Z, unaffected by the pole's yaw.
        var probeOrigin = point.Position + Vector3.up * 0.12f;
        Vector3[] probeDirections =
        {
            Vector3.zero,
            new Vector3(0.42f, 0f, 0f),
            new Vector3(-0.42f, 0f, 0f),
            new Vector3(0f, 0f, 0.42f),
            new Vector3(0f, 0f, -0.42f)
        };
        int indoorHits = 0;
        for (int i = 0; i < probeDirections.Length; i++)
        {
            // The mask excludes the Ignore Raycast layer, and trigger colliders do not count as
            // hits.
            if (Physics.Raycast(probeOrigin + probeDirections[i], Vector3.up,
                out _, IndoorCeilingProbeHeight, ~Physics.IgnoreRaycastLayer, QueryTriggerInteraction.Ignore))
                indoorHits++;
        }
        // Two of the five probes must hit, so one overhead beam alone keeps full size. The scale
        // is set absolutely, replacing any scale the model root had.
        float scale = indoorHits >= 2 ? IndoorPoleScale : 1f;
        root.transform.localScale = Vector3.one * scale;
        if (scale < 1f)
            Diagnostics.DiagnosticsTelemetry.Event("milsim", "objective_indoor_scale", "info",
                $"{point.Name} #{point.Id}: {scale:0.00} ({indoorHits}/{probeDirections.Length} ceiling probes)");
    }

    /// <summary>
    /// Heading and phase are fixed functions of the id, so a pole looks the same after every
    /// rebuild. Example: id 10 gives a heading of 7.0 mod 2π, about 0.717 rad or 41°, and a phase
    /// of 13.7 mod 2π, about 1.134.
    /// </summary>
    private static FlagPole NewPole(MilsimPoint point) => new()
    {
        PointId = point.Id,
        HeadingRad = point.Id * 0.7f % (2f * Mathf.PI),
        PhaseOffset = ((point.Id * 1.37f) % (2f * Mathf.PI))
    };

    // -------------------------------------------------------------------- geometry

    private static void BuildPole(Transform parent)
    {
        // Unity's cylinder primitive is 2 units tall and 1 wide. A Y scale of PoleHeight/2 and X
        // and Z scales of twice the radius give a 5.5 m by 0.09 m pole, raised by half its height
        // to stand on the root.
        var pole = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        pole.name = "Pole";
        StripCollider(pole);
        pole.transform.SetParent(parent, false);
        pole.transform.localScale = new Vector3(PoleRadius * 2f, PoleHeight / 2f, PoleRadius * 2f);
        pole.transform.localPosition = Vector3.up * (PoleHeight / 2f);
        var mr = pole.GetComponent<MeshRenderer>();
        mr.sharedMaterial = _poleMaterial;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;
    }

    private static void BuildFinial(Transform parent)
    {
        // Unit sphere scaled to a 0.153 m diameter, centred 0.063 m above the pole top.
        var finial = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        finial.name = "Finial";
        StripCollider(finial);
        finial.transform.SetParent(parent, false);
        finial.transform.localScale = Vector3.one * 0.153f;
        finial.transform.localPosition = Vector3.up * (PoleHeight + 0.063f);
        var mr = finial.GetComponent<MeshRenderer>();
        mr.sharedMaterial = _finialMaterial;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;
    }

    /// <summary>Procedural flag: a 15 x 7 vertex grid hanging from just below the pole tip,
    /// two-sided and team-tinted; AnimateFlag waves it with the pole edge pinned.</summary>
    private static void BuildProceduralFlag(FlagPole pole, Transform parent)
    {
        var flagObj = new GameObject("Flag");
        flagObj.transform.SetParent(parent, false);
        // The flag origin sits at the pole surface, 0.2 m below the tip; vertices hang down and
        // extend outward along local +X from there.
        flagObj.transform.localPosition = new Vector3(PoleRadius, PoleHeight - FlagTopDrop, 0f);

        int vx = FlagSegX + 1;
        int vy = FlagSegY + 1;
        int count = vx * vy;
        pole.Work = new Vector3[count];
        var uv = new Vector2[count];
        for (int y = 0; y < vy; y++)
        {
            float fy = y / (float)FlagSegY;
            // 0 at the top edge, 1 at the bottom edge.
            float drop = fy;
            for (int x = 0; x < vx; x++)
            {
                float fx = x / (float)FlagSegX;
                // Row-major index: vertex (x, y) is y * 15 + x, so (3, 2) is 33; AnimateFlag
                // writes the same layout.
                int i = y * vx + x;
                pole.Work[i] = new Vector3(fx * FlagWidth, -drop * FlagHeight, 0f);
                // V runs from 1 at the top edge to 0 at the bottom, so the top of a texture faces
                // up.
                uv[i] = new Vector2(fx, 1f - fy);
            }
        }

        // Two triangles per cell: 14 x 6 cells x 6 indices = 504 indices. Vertices a and b are on
        // one row, and c and d on the row below.
        var tris = new int[FlagSegX * FlagSegY * 6];
        int ti = 0;
        for (int y = 0; y < FlagSegY; y++)
            for (int x = 0; x < FlagSegX; x++)
            {
                int a = y * vx + x;
                int b = a + 1;
                int c = a + vx;
                int d = c + 1;
                tris[ti++] = a; tris[ti++] = c; tris[ti++] = b;
                tris[ti++] = b; tris[ti++] = c; tris[ti++] = d;
            }

        var mesh = new Mesh { name = "GalriBex_Flag" };
        // Marked dynamic because AnimateFlag rewrites the vertices on every animation tick.
        mesh.MarkDynamic();
        mesh.vertices = pole.Work;
        mesh.uv = uv;
        mesh.triangles = tris;
        mesh.RecalculateBounds();
        pole.FlagMesh = mesh;

        var mat = NewModelMaterial();
        mat.name = "GalriBex_Flag_Mat";
        MakeMatte(mat);
        SetMaterialTexture(mat, null);
        if (mat.HasProperty("_Cull")) mat.SetInt("_Cull", 0); // two-sided
        pole.FlagMaterial = mat;
        pole.OwnedMaterials.Add(mat);

        flagObj.AddComponent<MeshFilter>().mesh = mesh;
        var mr = flagObj.AddComponent<MeshRenderer>();
        mr.sharedMaterial = mat;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;

        // The initial pose is set once, so the flag is not flat before its first animation tick.
        AnimateFlag(pole, GalriBexClock.Now);
    }

    /// <summary>Name label above the pole, at the model's label anchor when it has one.</summary>
    private static void BuildLabel(FlagPole pole, Transform parent, float localY)
    {
        // Transform.Find with a plain name searches only direct children. The anchor's world
        // position is converted into root-local space, so the label inherits the root's scale and
        // yaw.
        var anchor = parent.Find(LabelAnchorName);
        var labelObj = new GameObject("GalriBexLabel");
        labelObj.transform.SetParent(parent, false);
        labelObj.transform.localPosition = anchor != null ? parent.InverseTransformPoint(anchor.position) : Vector3.up * localY;
        // At 0.034 scale, the 18 x 6 rect is about 0.61 x 0.2 m before the root scale applies.
        labelObj.transform.localScale = Vector3.one * 0.034f;

        var label = labelObj.AddComponent<TextMeshPro>();
        var font = DashboardTheme.GetFont();
        if (font != null) label.font = font;
        Localization.LocalizationText.Prepare(label, "");
        label.fontSize = 10.5f;
        label.alignment = TextAlignmentOptions.Center;
        label.richText = true;
        label.color = Color.white;
        label.outlineColor = new Color(0f, 0f, 0f, 0.95f);
        label.outlineWidth = 0.3f;
        label.enableWordWrapping = false;
        label.rectTransform.sizeDelta = new Vector2(18f, 6f);

        pole.Label = label;
        pole.LabelTransform = labelObj.transform;
    }

    // -------------------------------------------------------------------- per-frame skinning

    // Re-skin a pole when its point's owner or name changes, or when a newer set of flag
    // textures has loaded (version bump).
    private static void RefreshSkins()
    {
        if (Poles.Count == 0) return;
        int flagVersion = MilsimFlags.LoadedVersion;
        foreach (var pole in Poles)
        {
            var point = FindPoint(pole.PointId);
            // A pole whose point left PointsById this frame keeps its last skin.
            if (point == null) continue;
            if (pole.AppliedOwner != point.Owner || pole.AppliedName != point.Name || pole.AppliedFlagVersion != flagVersion)
                ApplySkin(pole, point, flagVersion);
        }
    }

    private static void ApplySkin(FlagPole pole, MilsimPoint point, int flagVersion)
    {
        // Compared before the Applied fields are updated at the end.
        bool ownerChanged = pole.AppliedOwner != point.Owner;
        Color teamColor = MilsimExtensions.TeamColor(point.Owner);
        // Alpha is forced to 1 whatever alpha the team colour carries.
        var tint = new Color(teamColor.r, teamColor.g, teamColor.b, 1f);
        string flagCode = MilsimFactions.GetFlagCode(point.Owner);
        // With no flag code or no loaded texture, the texture is null and the flag shows the team
        // tint until the texture set version changes.
        Texture2D flagTexture = string.IsNullOrWhiteSpace(flagCode) ? null : MilsimFlags.GetTexture(flagCode);
        // Model flags use the repacked layout; procedural flags use the source texture with their
        // own 0 to 1 UVs.
        Texture2D texture = pole.FromPrefab ? GetPackedModelFlag(flagTexture) : flagTexture;
        // Model front faces cull back faces, and the reverse renderer, when present, culls front
        // faces, so each side is styled separately. The procedural flag draws both sides with a
        // single material.
        var frontCull = pole.FromPrefab ? UnityEngine.Rendering.CullMode.Back : UnityEngine.Rendering.CullMode.Off;

        if (pole.FlagMaterial != null)
            ApplyFlagSurface(pole.FlagMaterial, texture, texture != null ? Color.white : tint, frontCull, !pole.FromPrefab);
        if (pole.FlagBackMaterial != null)
            ApplyFlagSurface(pole.FlagBackMaterial, texture, texture != null ? Color.white : tint, UnityEngine.Rendering.CullMode.Front, true);

        if (ownerChanged || !_loggedSkin)
        {
            _loggedSkin = true;
            MelonLogger.Msg($"[Milsim] Flag skin: point {point.Id} owner {point.Owner} ({MilsimExtensions.DisplayName(point.Owner)}) | " +
                $"flagCode '{flagCode}' | texture {(texture != null ? "ready" : "none/downloading")}");
        }

        if (pole.Label != null)
        {
            // The first line is the upper-cased point name in bold; the second, at 72% size, is
            // the owner's display name coloured with TeamHex.
            pole.Label.text = $"<b>{(point.Name ?? "").ToUpperInvariant()}</b>\n" +
                $"<size=72%>CONTROLLED BY  <color=#{MilsimExtensions.TeamHex(point.Owner)}><b>{MilsimExtensions.DisplayName(point.Owner).ToUpperInvariant()}</b></color></size>";
        }

        pole.AppliedOwner = point.Owner;
        pole.AppliedName = point.Name;
        pole.AppliedFlagVersion = flagVersion;
    }

    private static void CullAndAnimate()
    {
        // Without a head position nothing is culled or animated this frame, and visibility stays
        // as it was.
        if (!GalriBexPlayer.TryGetHeadPosition(out Vector3 head)) return;
        const float visibleSqr = MaxVisibleDistance * MaxVisibleDistance;
        const float animatedSqr = MaxAnimatedDistance * MaxAnimatedDistance;
        float now = GalriBexClock.Now;
        // The next animation time advances once per frame, before the loop, so every pole in range
        // animates on the same tick.
        bool animateThisFrame = now >= _nextFlagAnimationAt;
        if (animateThisFrame) _nextFlagAnimationAt = now + FlagAnimationInterval;

        int visible = 0;
        int animated = 0;
        foreach (var pole in Poles)
        {
            if (pole.Root == null) continue;
            float distanceSqr = (pole.Root.transform.position - head).sqrMagnitude;
            bool inRange = distanceSqr <= visibleSqr;
            // SetActive is only called on a change, tracked in Visible.
            if (pole.Visible != inRange)
            {
                pole.Root.SetActive(inRange);
                pole.Visible = inRange;
            }
            if (!inRange) continue;
            visible++;
            // A pole in range but beyond 55 m, or any pole between ticks, holds its last flag
            // pose.
            if (!animateThisFrame || distanceSqr > animatedSqr) continue;
            // An animation failure is swallowed, so one pole cannot stop the others or trigger the
            // reset in Update.
            try { AnimatePole(pole, now); }
            catch { }
            animated++;
        }

        Diagnostics.PerformanceDiagnostics.Increment("beacon.billboard_ticks");
        Diagnostics.PerformanceDiagnostics.Gauge("beacon.total", Poles.Count);
        Diagnostics.PerformanceDiagnostics.Gauge("beacon.visible", visible);
        Diagnostics.PerformanceDiagnostics.Gauge("beacon.animated", animated);
    }

    private static void AnimatePole(FlagPole pole, float time)
    {
        if (pole.FlagSkinned != null)
        {
            DriveBlendshapes(pole, time);
            return;
        }
        AnimateFlag(pole, time);
    }

    // Cross-fade between neighbouring blend shapes, looping through all of them once per
    // BlendLoopSeconds, each pole at its own phase.
    private static void DriveBlendshapes(FlagPole pole, float time)
    {
        if (pole.FlagSkinned == null) return;
        int count = pole.BlendShapeCount;
        if (count <= 0) return;
        // With a single shape, the weight oscillates between 0 and 100 at 2.4 rad/s, a period of
        // about 2.6 s.
        if (count == 1)
        {
            SetFlagBlendShapeWeight(pole, 0, (Mathf.Sin(time * 2.4f) * 0.5f + 0.5f) * 100f);
            return;
        }

        // Example with 4 shapes: time plus phase = 10 gives cycle 0.625 and position 2.5, so
        // shapes 2 and 3 each get 50. At position 3.7 the pair is 3 and 0, wrapping to the first
        // shape with weights 30 and 70.
        float cycle = (time + pole.PhaseOffset) / BlendLoopSeconds;
        float position = (cycle - Mathf.Floor(cycle)) * count;
        int i0 = (int)position;
        // Guards against a fraction whose product rounds up to exactly count.
        if (i0 >= count) i0 = count - 1;
        int i1 = (i0 + 1) % count;
        float blend = position - i0;

        // The previous pair is zeroed first; a reused index is set again right after, so at most
        // two shapes carry weight.
        SetFlagBlendShapeWeight(pole, pole.LastI0, 0f);
        SetFlagBlendShapeWeight(pole, pole.LastI1, 0f);
        SetFlagBlendShapeWeight(pole, i0, (1f - blend) * 100f);
        SetFlagBlendShapeWeight(pole, i1, blend * 100f);
        pole.LastI0 = i0;
        pole.LastI1 = i1;
    }

    private static void SetFlagBlendShapeWeight(FlagPole pole, int index, float weight)
    {
        // Weights go to the front and back renderers alike, so both faces deform together.
        pole.FlagSkinned.SetBlendShapeWeight(index, weight);
        if (pole.FlagSkinnedBack != null) pole.FlagSkinnedBack.SetBlendShapeWeight(index, weight);
    }

    private static void DisableModelAnimators(GameObject root)
    {
        // Matched exactly on the Il2Cpp type name, so only Animator and legacy Animation
        // components are disabled; none are destroyed.
        foreach (var behaviour in root.GetComponentsInChildren<Behaviour>(true))
        {
            if (behaviour == null) continue;
            string typeName = behaviour.GetIl2CppType().Name;
            if (typeName == "Animator" || typeName == "Animation") behaviour.enabled = false;
        }
    }

    /// <summary>Stand the model on the ground using its renderers' lowest bound, so the result
    /// does not depend on where the model's pivot sits.</summary>
    private static void GroundModel(GameObject root, Vector3 target)
    {
        try
        {
            // Lowest point across the world bounds of all renderers, measured after the placement
            // scale.
            float lowest = float.MaxValue;
            bool found = false;
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null) continue;
                lowest = Mathf.Min(lowest, renderer.bounds.min.y);
                found = true;
            }
            if (!found) return;

            float groundY = target.y;
            // The ground probe runs straight down from 1.5 m above the point for 6 m, reaching 4.5
            // m below it; with no hit, the point's own Y counts as ground. Example: a lowest bound
            // at 9.8 with a ground hit at 10.0 raises the root by 0.2.
            if (Physics.Raycast(target + Vector3.up * 1.5f, Vector3.down, out RaycastHit hit, 6f))
                groundY = hit.point.y;
            float delta = groundY - lowest;
            // Shifts under a millimetre are ignored.
            if (Mathf.Abs(delta) > 0.001f)
                root.transform.position += new Vector3(0f, delta, 0f);
        }
        catch (Exception ex)
        {
            MelonLogger.Warning($"[Milsim] Grounding the flag pole failed: {ex.Message}");
        }
    }

    /// <summary>Upright capsule around the most pole-like renderer (tallest relative to its width).</summary>
    private static void AddPoleCollider(GameObject root)
    {
        try
        {
            Renderer best = null;
            float bestRatio = -1f;
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null) continue;
                var size = renderer.bounds.size;
                // Height divided by summed width: a 0.1 x 5 x 0.1 pole scores 25, while a 1.5 x 1
                // x 0.05 flag scores about 0.65. The 0.001 floor avoids dividing by zero for flat
                // renderers.
                float ratio = size.y / Mathf.Max(0.001f, size.x + size.z);
                if (ratio > bestRatio)
                {
                    bestRatio = ratio;
                    best = renderer;
                }
            }
            if (best == null) return;

            // Bounds are in world space, so the centre goes through InverseTransformPoint and
            // sizes are divided by the lossy scale. At indoor scale 0.58, a 3.19 m world height
            // becomes 5.5 local. Direction 1 is the Y axis, and the radius stays at least 0.03
            // local units.
            var bounds = best.bounds;
            var scale = root.transform.lossyScale;
            var capsule = root.AddComponent<CapsuleCollider>();
            capsule.direction = 1;
            capsule.center = root.transform.InverseTransformPoint(bounds.center);
            capsule.height = bounds.size.y / Mathf.Max(0.0001f, scale.y);
            float radius = Mathf.Min(bounds.size.x, bounds.size.z) * 0.5f;
            capsule.radius = Mathf.Max(0.03f, radius / Mathf.Max(0.0001f, Mathf.Max(scale.x, scale.z)));
        }
        catch (Exception ex)
        {
            MelonLogger.Warning($"[Milsim] Pole collider add failed: {ex.Message}");
        }
    }

    private static void AnimateFlag(FlagPole pole, float time)
    {
        if (pole.FlagMesh == null || pole.Work == null) return;
        int vx = FlagSegX + 1;
        int vy = FlagSegY + 1;
        // One phase per pole. The second sine term moves 1.7 times faster and also varies down the
        // flag, so the rows do not move in lockstep.
        float phase = time * WaveSpeed + pole.PhaseOffset;
        for (int y = 0; y < vy; y++)
        {
            float fy = y / (float)FlagSegY;
            float baseY = -fy * FlagHeight;
            for (int x = 0; x < vx; x++)
            {
                float fx = x / (float)FlagSegX;
                float wave = Mathf.Sin(fx * WaveFreqA - phase) * WaveAmpA
                    + Mathf.Sin(fx * WaveFreqB + fy * 3.3f - phase * 1.7f) * WaveAmpB;
                float weight = fx; // pinned at the pole, growing toward the free edge
                int i = y * vx + x;
                // Column x = 0 has weight 0 and stays on the pole. At the free edge the flag
                // swings up to 0.125 m along Z, is pulled in along X by up to 0.125 x 0.12 = 0.015
                // m, and ripples vertically by up to 0.025 m.
                pole.Work[i] = new Vector3(
                    fx * FlagWidth - Mathf.Abs(wave) * weight * 0.12f,
                    baseY + Mathf.Sin(fx * 3f - phase * 0.9f) * 0.025f * weight,
                    wave * weight);
            }
        }
        // Reassigns the shared buffer, then recomputes the bounds to cover the displaced vertices.
        pole.FlagMesh.vertices = pole.Work;
        pole.FlagMesh.RecalculateBounds();
    }

    private static void BillboardLabels()
    {
        // Throttled by LabelBillboardInterval; the timer advances even when no head position is
        // available.
        if (GalriBexClock.Now < _nextLabelBillboardAt) return;
        _nextLabelBillboardAt = GalriBexClock.Now + LabelBillboardInterval;
        if (!GalriBexPlayer.TryGetHeadPosition(out Vector3 head)) return;
        foreach (var pole in Poles)
        {
            // Culled poles keep their last label rotation.
            if (!pole.Visible || pole.LabelTransform == null) continue;
            var toLabel = pole.LabelTransform.position - head;
            // Labels within 0.1 m of the head are skipped, which avoids a zero look direction.
            // Each label's forward axis is turned to point away from the head.
            if (toLabel.sqrMagnitude > 0.01f)
                pole.LabelTransform.rotation = Quaternion.LookRotation(toLabel, Vector3.up);
        }
    }

    /// <summary>
    /// Reads the map filled by ComputeTopologyHash this frame; returns null for ids that are no
    /// longer rendered.
    /// </summary>
    private static MilsimPoint FindPoint(int id) =>
        PointsById.TryGetValue(id, out var point) ? point : null;

    // -------------------------------------------------------------------- materials

    private static void EnsureSharedMaterials()
    {
        // Unity's null test also recreates a material that was destroyed. MakeMatte clears
        // emission, and ApplyAmbientFloor then turns it back on, so their order matters.
        if (!_poleMaterial)
        {
            _poleMaterial = NewModelMaterial();
            if (_poleMaterial != null)
            {
                _poleMaterial.name = "GalriBex_Pole_Mat";
                MakeMatte(_poleMaterial);
                SetMaterialTexture(_poleMaterial, null);
                SetMaterialColor(_poleMaterial, PoleColor);
                ApplyAmbientFloor(_poleMaterial, PoleColor, HardwareEmission);
            }
        }
        if (!_finialMaterial)
        {
            _finialMaterial = NewModelMaterial();
            if (_finialMaterial != null)
            {
                _finialMaterial.name = "GalriBex_Finial_Mat";
                MakeMatte(_finialMaterial);
                SetMaterialTexture(_finialMaterial, null);
                SetMaterialColor(_finialMaterial, FinialColor);
                ApplyAmbientFloor(_finialMaterial, FinialColor, HardwareEmission);
            }
        }
    }

    /// <summary>
    /// Plain coloured material for other modules, built like the pole hardware; null when neither a
    /// template nor a fallback shader exists.
    /// </summary>
    internal static Material NewSceneMaterial(string name, Color color, float emission)
    {
        var material = NewModelMaterial();
        if (material == null) return null;
        material.name = name;
        MakeMatte(material);
        SetMaterialTexture(material, null);
        SetMaterialColor(material, color);
        ApplyAmbientFloor(material, color, emission);
        return material;
    }

    /// <summary>
    /// With requireSceneMaterial, the result is only ever a copy of the scene template, or null
    /// without one; otherwise it may come from the Shader.Find fallback. The texture doubles as the
    /// emission map at the given level.
    /// </summary>
    internal static Material NewTexturedSceneMaterial(string name, Texture texture, float emission, bool requireSceneMaterial = false)
    {
        var world = requireSceneMaterial ? GetWorldMaterial() : null;
        var material = requireSceneMaterial ? (world ? new Material(world) : null) : NewModelMaterial();
        if (material == null) return null;
        material.name = name;
        MakeMatte(material);
        SetMaterialTexture(material, texture);
        SetMaterialColor(material, Color.white);
        try
        {
            if (material.HasProperty("_Emission")) material.SetFloat("_Emission", 1f);
            if (material.HasProperty("_EmissionMap")) material.SetTexture("_EmissionMap", texture);
            if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", new Color(emission, emission, emission, 1f));
            if (material.HasProperty("_EmissionFalloff")) material.SetFloat("_EmissionFalloff", 0f);
            if (material.HasProperty("_BakedMutiplier")) material.SetFloat("_BakedMutiplier", 1f);
            material.EnableKeyword("_EMISSION");
        }
        catch { }
        return material;
    }

    /// <summary>Template material borrowed from the scene: the first URP Lit material, else an
    /// SLZ Lit one, else any other Lit shader, copied once per scene with all textures removed.</summary>
    private static Material GetWorldMaterial()
    {
        // Cached per scene until ReleaseMaterials clears it. When no template is found the field
        // stays null, so each later call scans the scene's mesh renderers again.
        if (_worldMaterial) return _worldMaterial;
        try
        {
            var seen = new HashSet<string>();
            Material urpLit = null;
            Material slzLit = null;
            Material anyLit = null;
            foreach (var obj in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<MeshRenderer>()))
            {
                var meshRenderer = obj != null ? obj.TryCast<MeshRenderer>() : null;
                var material = meshRenderer != null ? meshRenderer.sharedMaterial : null;
                var shader = material != null ? material.shader : null;
                if (shader == null) continue;
                string shaderName = shader.name ?? "";
                if (seen.Count < 24) seen.Add(shaderName);
                // Filtering first keeps Unlit shaders from passing the "Lit" substring tests
                // below.
                if (IsUnusableShader(shaderName)) continue;
                // An exact URP Lit match ends the scan; for SLZ and generic Lit shaders, only the
                // first match of each is kept.
                if (shaderName == "Universal Render Pipeline/Lit")
                {
                    urpLit = material;
                    break;
                }
                if (slzLit == null && shaderName.StartsWith("SLZ/", StringComparison.Ordinal) && shaderName.Contains("Lit"))
                    slzLit = material;
                else if (anyLit == null && shaderName.Contains("Lit"))
                    anyLit = material;
            }

            var template = urpLit ?? slzLit ?? anyLit;
            if (template)
            {
                _worldMaterial = new Material(template) { name = "GalriBex_PoleTemplate_Mat" };
                // Textures are stripped, so no map from the borrowed scene surface reaches poles
                // or flags.
                StripAllTextures(_worldMaterial);
            }
            // Only the first 24 distinct shader names are collected for the log.
            MelonLogger.Msg($"[Milsim] Scene shaders seen: {string.Join(" | ", seen)}");
        }
        catch (Exception ex)
        {
            MelonLogger.Warning($"[Milsim] World material scan failed: {ex.Message}");
        }
        MelonLogger.Msg($"[Milsim] Flag pole base shader: '{(_worldMaterial ? _worldMaterial.shader.name : "NONE - Shader.Find fallback")}'");
        return _worldMaterial;
    }

    /// <summary>
    /// Emission equals colour times level with no map. For example, PoleColor at 0.22 gives about
    /// (0.084, 0.083, 0.080).
    /// </summary>
    private static void ApplyAmbientFloor(Material material, Color color, float level)
    {
        if (material == null) return;
        try
        {
            if (material.HasProperty("_Emission")) material.SetFloat("_Emission", 1f);
            if (material.HasProperty("_EmissionMap")) material.SetTexture("_EmissionMap", null);
            if (material.HasProperty("_EmissionColor"))
                material.SetColor("_EmissionColor", new Color(color.r * level, color.g * level, color.b * level, 1f));
            if (material.HasProperty("_EmissionFalloff")) material.SetFloat("_EmissionFalloff", 0f);
            material.EnableKeyword("_EMISSION");
        }
        catch { }
    }

    /// <summary>Flag face styling: texture (or team tint), emission at the front or reverse level,
    /// and the given cull mode.</summary>
    private static void ApplyFlagSurface(Material material, Texture texture, Color color, UnityEngine.Rendering.CullMode cullMode, bool illuminateReverse)
    {
        if (material == null) return;
        try
        {
            SetMaterialTexture(material, texture);
            SetMaterialColor(material, texture != null ? Color.white : color);
            // Example: a textured model front face gets grey emission at 0.46 with the texture as
            // its map, while an untextured reverse face with tint (1, 0, 0) gets (0.82, 0, 0).
            float emissionLevel = illuminateReverse ? ReverseFaceEmission : FrontFaceEmission;
            if (material.HasProperty("_Emission")) material.SetFloat("_Emission", 1f);
            if (material.HasProperty("_EmissionMap")) material.SetTexture("_EmissionMap", texture);
            if (material.HasProperty("_EmissionColor"))
            {
                var emissiveColor = texture != null
                    ? new Color(emissionLevel, emissionLevel, emissionLevel, 1f)
                    : new Color(color.r * emissionLevel, color.g * emissionLevel, color.b * emissionLevel, 1f);
                material.SetColor("_EmissionColor", emissiveColor);
            }
            if (material.HasProperty("_EmissionFalloff")) material.SetFloat("_EmissionFalloff", 0f);
            if (material.HasProperty("_BakedMutiplier")) material.SetFloat("_BakedMutiplier", 1f);
            material.EnableKeyword("_EMISSION");
            // The cull mode is written as the shader's integer _Cull value: Off, Front or Back.
            if (material.HasProperty("_Cull")) material.SetInt("_Cull", (int)cullMode);
        }
        catch { }
    }

    /// <summary>Resample a flag texture into a 512 x 512 texture laid out for the model's flag UV
    /// footprint. Results are cached per source texture, up to MaxPackedFlagTextures; past that,
    /// or on failure, the raw texture is used.</summary>
    private static Texture2D GetPackedModelFlag(Texture2D source)
    {
        if (source == null) return null;
        int key = source.GetInstanceID();
        // A cached texture that was destroyed is rebuilt under the same key. Once the cap is
        // reached, new sources get the raw texture.
        if (_packedModelFlags.TryGetValue(key, out var cached) && cached != null) return cached;
        if (_packedModelFlags.Count >= MaxPackedFlagTextures) return source;
        try
        {
            int width = source.width;
            int height = source.height;
            // GetPixels needs a CPU-readable source; when it throws, the catch returns the raw
            // texture.
            var pixels = source.GetPixels();
            var packed = new Color[PackedFlagSize * PackedFlagSize];
            float spanU = ModelFlagUvMaxU - ModelFlagUvMinU;
            float spanV = ModelFlagUvMaxV - ModelFlagUvMinV;
            for (int row = 0; row < PackedFlagSize; row++)
            {
                // Each packed texel centre is mapped from the model's UV footprint back to the 0
                // to 1 range and clamped, so texels outside the footprint repeat the edge. Packed
                // rows pick source columns and packed columns pick source rows with u reversed,
                // which turns the image a quarter turn. Example: row 256 gives v of about 0.507,
                // and column 0 clamps u to 0 and reads the top source row.
                float v = Mathf.Clamp01(((row + 0.5f) / PackedFlagSize - ModelFlagUvMinV) / spanV);
                int sourceX = Mathf.Clamp(Mathf.RoundToInt(v * (width - 1)), 0, width - 1);
                for (int column = 0; column < PackedFlagSize; column++)
                {
                    float u = Mathf.Clamp01(((column + 0.5f) / PackedFlagSize - ModelFlagUvMinU) / spanU);
                    int sourceY = Mathf.Clamp(Mathf.RoundToInt((1f - u) * (height - 1)), 0, height - 1);
                    packed[row * PackedFlagSize + column] = pixels[sourceY * width + sourceX];
                }
            }

            var texture = new Texture2D(PackedFlagSize, PackedFlagSize, TextureFormat.RGBA32, true)
            {
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            texture.anisoLevel = 2;
            texture.SetPixels(packed);
            // Generates mipmaps and keeps the pixels readable; the result is pinned against
            // unused-asset unloads, and nothing here destroys it.
            texture.Apply(true, false);
            _packedModelFlags[key] = texture;
            return texture;
        }
        catch (Exception ex)
        {
            MelonLogger.Warning($"[Milsim] Flag atlas packing failed, using raw: {ex.Message}");
            return source;
        }
    }

    /// <summary>
    /// Case-sensitive substring tests; any single hit rules the shader out as a template.
    /// </summary>
    private static bool IsUnusableShader(string name)
    {
        return name.Contains("UI") || name.Contains("Dither") || name.Contains("Transparent")
            || name.Contains("Unlit") || name.Contains("Decal") || name.Contains("Particle")
            || name.Contains("Glass") || name.Contains("Water") || name.Contains("Skybox")
            || name.Contains("Hologram") || name.Contains("Volume") || name.Contains("Sprite");
    }

    /// <summary>
    /// Returns a copy of the scene template when one exists. Otherwise it uses the first shader
    /// that Shader.Find locates among URP Lit, URP Unlit and Sprites/Default, or returns null when
    /// none is found. Each call returns a new material that the caller owns.
    /// </summary>
    private static Material NewModelMaterial()
    {
        var world = GetWorldMaterial();
        if (world) return new Material(world);
        var fallback = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Sprites/Default");
        return fallback != null ? new Material(fallback) : null;
    }

    /// <summary>Make a material matte and opaque: clear normal, metallic and occlusion maps and
    /// emission, switch off specular highlights and environment reflections, zero every
    /// reflective scalar and colour the shader declares, and clear secondary textures.</summary>
    private static void MakeMatte(Material material)
    {
        if (material == null) return;
        try
        {
            if (material.HasProperty("_BumpMap")) material.SetTexture("_BumpMap", null);
            if (material.HasProperty("_MetallicGlossMap")) material.SetTexture("_MetallicGlossMap", null);
            if (material.HasProperty("_OcclusionMap")) material.SetTexture("_OcclusionMap", null);
            if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black);
            // Emission is switched off here; callers that want a glow re-enable it afterwards, so
            // they must call this first.
            material.DisableKeyword("_EMISSION");
            material.DisableKeyword("_NORMALMAP");
            material.DisableKeyword("_METALLICSPECGLOSSMAP");
            material.DisableKeyword("_SPECULARHIGHLIGHTS_ON");
            material.DisableKeyword("_ENVIRONMENTREFLECTIONS_ON");
            material.DisableKeyword("_CLEARCOAT");
            material.DisableKeyword("_CLEARCOATMAP");
            material.DisableKeyword("_SPECULAR_SETUP");
            material.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
            material.EnableKeyword("_ENVIRONMENTREFLECTIONS_OFF");
            ClearReflectiveScalars(material);
            ClearReflectiveColors(material);
            ClearSecondaryTextures(material);
            ForceOpaque(material);
        }
        catch { }
    }

    private static void ClearReflectiveScalars(Material material)
    {
        try
        {
            var shader = material.shader;
            if (!shader) return;
            int count = shader.GetPropertyCount();
            for (int i = 0; i < count; i++)
            {
                var type = shader.GetPropertyType(i);
                if (type != UnityEngine.Rendering.ShaderPropertyType.Float && type != UnityEngine.Rendering.ShaderPropertyType.Range) continue;
                var name = shader.GetPropertyName(i);
                if (string.IsNullOrEmpty(name) || !IsReflectiveScalar(name)) continue;
                // Floats are set to 0, and ranges to 0 clamped into their limits, so a [0.1, 1]
                // range gets 0.1.
                float value = 0f;
                if (type == UnityEngine.Rendering.ShaderPropertyType.Range)
                {
                    var limits = shader.GetPropertyRangeLimits(i);
                    value = Mathf.Clamp(0f, limits.x, limits.y);
                }
                material.SetFloat(name, value);
            }
        }
        catch { }
    }

    /// <summary>
    /// Case-insensitive substring test, so any property whose name contains one of these fragments
    /// matches, for example _Smoothness or _GlossMapScale.
    /// </summary>
    private static bool IsReflectiveScalar(string property) =>
        property.IndexOf("metal", StringComparison.OrdinalIgnoreCase) >= 0 ||
        property.IndexOf("smooth", StringComparison.OrdinalIgnoreCase) >= 0 ||
        property.IndexOf("gloss", StringComparison.OrdinalIgnoreCase) >= 0 ||
        property.IndexOf("specular", StringComparison.OrdinalIgnoreCase) >= 0 ||
        property.IndexOf("spec", StringComparison.OrdinalIgnoreCase) >= 0 ||
        property.IndexOf("reflect", StringComparison.OrdinalIgnoreCase) >= 0 ||
        property.IndexOf("coat", StringComparison.OrdinalIgnoreCase) >= 0 ||
        property.IndexOf("sheen", StringComparison.OrdinalIgnoreCase) >= 0 ||
        property.IndexOf("fresnel", StringComparison.OrdinalIgnoreCase) >= 0 ||
        property.IndexOf("shininess", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>Colour and vector properties whose names mark them as reflective are blackened.</summary>
    private static void ClearReflectiveColors(Material material)
    {
        try
        {
            var shader = material.shader;
            if (!shader) return;
            int count = shader.GetPropertyCount();
            for (int i = 0; i < count; i++)
            {
                var type = shader.GetPropertyType(i);
                if (type != UnityEngine.Rendering.ShaderPropertyType.Color
                    && type != UnityEngine.Rendering.ShaderPropertyType.Vector) continue;
                var name = shader.GetPropertyName(i);
                // Colours and vectors reuse the scalar name test.
                if (string.IsNullOrEmpty(name) || !IsReflectiveScalar(name)) continue;
                material.SetColor(name, Color.black);
            }
        }
        catch { }
    }

    // Clear every texture slot the shader declares.
    private static void StripAllTextures(Material material)
    {
        try
        {
            var shader = material != null ? material.shader : null;
            if (!shader) return;
            int count = shader.GetPropertyCount();
            for (int i = 0; i < count; i++)
            {
                // Unlike ClearSecondaryTextures, this also clears _BaseMap and _MainTex.
                if (shader.GetPropertyType(i) != UnityEngine.Rendering.ShaderPropertyType.Texture) continue;
                var name = shader.GetPropertyName(i);
                if (string.IsNullOrEmpty(name)) continue;
                material.SetTexture(name, null);
            }
        }
        catch { }
    }

    private static void ClearSecondaryTextures(Material material)
    {
        try
        {
            var shader = material.shader;
            if (!shader) return;
            int count = shader.GetPropertyCount();
            for (int i = 0; i < count; i++)
            {
                if (shader.GetPropertyType(i) != UnityEngine.Rendering.ShaderPropertyType.Texture) continue;
                var name = shader.GetPropertyName(i);
                // Keeps only the two main-texture slots that SetMaterialTexture writes.
                if (string.IsNullOrEmpty(name) || name == "_BaseMap" || name == "_MainTex") continue;
                material.SetTexture(name, null);
            }
        }
        catch { }
    }

    /// <summary>Reset the surface, blend, depth-write and alpha-clip state to opaque geometry.</summary>
    private static void ForceOpaque(Material material)
    {
        if (material == null) return;
        try
        {
            if (material.HasProperty("_Surface")) material.SetFloat("_Surface", 0f);
            if (material.HasProperty("_Blend")) material.SetFloat("_Blend", 0f);
            if (material.HasProperty("_ZWrite")) material.SetFloat("_ZWrite", 1f);
            if (material.HasProperty("_SrcBlend")) material.SetFloat("_SrcBlend", 1f);
            if (material.HasProperty("_DstBlend")) material.SetFloat("_DstBlend", 0f);
            if (material.HasProperty("_AlphaClip")) material.SetFloat("_AlphaClip", 0f);
            material.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
            material.DisableKeyword("_ALPHABLEND_ON");
            material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            material.DisableKeyword("_ALPHATEST_ON");
            // 2000 is Unity's Geometry queue, the opaque default.
            material.renderQueue = 2000;
        }
        catch { }
    }

    private static void SetMaterialColor(Material material, Color color)
    {
        if (material == null) return;
        // Writes both the URP and the legacy colour property plus Material.color, so the template
        // shader gets the value whichever name it reads.
        if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
        if (material.HasProperty("_Color")) material.SetColor("_Color", color);
        material.color = color;
    }

    private static void SetMaterialTexture(Material material, Texture texture)
    {
        if (material == null) return;
        // Same pattern for the main texture, under both the URP and the legacy name.
        if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", texture);
        if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", texture);
        material.mainTexture = texture;
    }

    // -------------------------------------------------------------------- misc

    private static void StripCollider(GameObject go)
    {
        var c = go.GetComponent<Collider>();
        // Destroy takes effect at the end of the frame.
        if (c != null) UnityEngine.Object.Destroy(c);
    }

    /// <summary>Remove colliders, cameras, audio listeners and lights from the model instance.</summary>
    private static void StripPrefabHazards(GameObject root)
    {
        // Removed from the instance only, while the prefab keeps them; the capsule from
        // AddPoleCollider becomes the only collider.
        StripComponents<Collider>(root);
        StripComponents<Camera>(root);
        StripComponents<AudioListener>(root);
        StripComponents<Light>(root);
    }

    private static void StripComponents<T>(GameObject root) where T : Component
    {
        // Includes inactive children.
        foreach (var component in root.GetComponentsInChildren<T>(true))
            if (component != null) UnityEngine.Object.Destroy(component);
    }

    private static void DestroyAll()
    {
        // Destroying Root also destroys its children, including the label and the reverse flag
        // renderer. Procedural flag meshes and owned materials are separate assets and are
        // destroyed explicitly, but the shared pole and finial materials, the prefab and the
        // packed textures are not.
        for (int i = 0; i < Poles.Count; i++)
        {
            var pole = Poles[i];
            if (pole.Root != null) UnityEngine.Object.Destroy(pole.Root);
            if (pole.FlagMesh != null) UnityEngine.Object.Destroy(pole.FlagMesh);
            foreach (var m in pole.OwnedMaterials)
                if (m != null) UnityEngine.Object.Destroy(m);
            pole.OwnedMaterials.Clear();
        }
        Poles.Clear();
    }
}
