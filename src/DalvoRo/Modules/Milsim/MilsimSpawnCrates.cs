/*
 * Keeps scene props in step with MilsimModule.Respawns for the current level, with one Marker per
 * spawn id. A marker is either a supply crate with a faction flag and a label, or a rally radio
 * with looping audio and damage sparks. Update syncs the set every quarter second: it removes
 * markers whose spawns are gone, builds at most two missing ones per tick, and re-poses the rest.
 * UpdatePresentation and UpdateResupply then run on every call. Props come from MilsimNativeProps
 * prefabs when those exist, otherwise from an embedded crate mesh or MilsimRallyVisual, and shared
 * materials are cached in static fields. Clear drops all markers and cached state, so the next
 * Update rebuilds everything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Il2CppSLZ.Marrow;
using Il2CppTMPro;
using MelonLoader;
using DalvoRo.Modules.SoundFramework;
using DalvoRo.Modules.GalriBexUI;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace DalvoRo.Modules.Milsim;

/// <summary>
/// Presentation for team spawn selections.
/// </summary>
internal static class MilsimSpawnCrates
{
    private const float MainCrateScale = 1.65f;
    private const float ResupplyCrateScale = 1.15f;
    private const float CrateHeight = 0.56f;
    private const float ResupplyGap = 0.35f;
    /// <summary>
    /// Largest hand-to-collider distance, in metres, that still counts as touching a resupply
    /// crate; UpdateResupply compares squared distances against 0.22² = 0.0484.
    /// </summary>
    private const float ResupplyReach = 0.22f;
    private const float CrateGroundSink = 0.035f;
    /// <summary>
    /// Time a hand must stay at one crate before ammo is refilled; UpdateResupply divides elapsed
    /// time by this to get a 0–1 fill.
    /// </summary>
    private const float ResupplySeconds = 10f;
    private const float RallyAmbienceVolume = 0.55f;
    private const float LabelVisibilityMeters = 8f;
    /// <summary>
    /// Live markers keyed by spawn id. Entries are only added in Update and only removed through
    /// Remove.
    /// </summary>
    private static readonly Dictionary<int, Marker> Markers = new();
    private static readonly List<RawImage> ResupplySegments = new();
    /// <summary>
    /// Number of radial segments currently shown; -1 means unknown, so the next comparison in
    /// UpdateResupply always differs and refreshes every segment.
    /// </summary>
    private static int _visibleResupplySegments = -1;

    /// <summary>
    /// Per-spawn presentation state. Root owns every child object, so destroying Root discards the
    /// label, flag, colliders, audio and sparks together.
    /// </summary>
    private sealed class Marker
    {
        public int Id;
        public GameObject Root;
        public TextMeshPro Label;
        public BoxCollider[] ResupplyColliders;
        public MilsimTeam Team;
        public bool IsRally;
        public AudioSource RallyAmbience;
        /// <summary>
        /// -1 means no resupply fill is running; otherwise it holds the clock time at which the
        /// current fill started, which can lie in the future during the cooldown.
        /// </summary>
        public float ResupplyStartedAt = -1f;
        public RallyDamageState RallyState;
        public ParticleSystem DamageSparks;
        public bool SparksReady;
        public float NextSparkRetry;
        public GameObject FlagRoot;
        public RawImage FlagImage;
        public string AppliedFlagCode;
        /// <summary>
        /// -1 never equals a loaded flag version, so the first RefreshFlag always applies a
        /// texture.
        /// </summary>
        public int AppliedFlagVersion = -1;
        /// <summary>
        /// NaN never compares equal, so the first Update always treats the pose as changed and
        /// grounds the crate.
        /// </summary>
        public Vector3 SourcePosition = new(float.NaN, float.NaN, float.NaN);
        public float SourceYaw = float.NaN;
        public Vector3 VisualPosition;
    }

    private static Material _modelMaterial;
    private static Material _nativeCrateMaterial;
    private static Material _nativeRallyMaterial;
    private static Texture2D _matteMask;
    private static Mesh _modelMesh;
    private static Texture2D _modelAlbedo;
    private static GameObject _resupplyRadial;
    /// <summary>
    /// Id of the marker whose resupply fill is in progress; 0 means none.
    /// </summary>
    private static int _activeResupplyMarker;
    private static float _nextUpdate;
    private static bool _warnedNoMaterial;
    private static bool _warnedBuildFailure;
    private static bool _warnedFlagFailure;

    internal static void Update(string level)
    {
        MilsimNativeProps.Pump();
        // A true result clears everything, so the next tick rebuilds markers through
        // BuildContents, which reads MilsimNativeProps' prefabs.
        if (MilsimNativeProps.ConsumeArrived()) Clear();
        if (!GalriBexRuntime.ModEnabled || GalriBexRuntime.CinematicMode)
        {
            // When the mod is disabled or in cinematic mode, all props are torn down rather than
            // hidden. They come back only through a rebuild after re-enabling.
            if (Markers.Count > 0 || _resupplyRadial) Clear();
            return;
        }
        if (GalriBexClock.Now >= _nextUpdate)
        {
            _nextUpdate = GalriBexClock.Now + .25f;
            // Only spawns for the given level are shown, capped at the first 128.
            var spawns = MilsimModule.Respawns.Where(s => s.LevelName == level).Take(128).ToList();
            var ids = new HashSet<int>(spawns.Select(s => s.Id));
            // ToArray snapshots the keys first, because Remove edits Markers while the loop runs.
            foreach (int id in Markers.Keys.Where(id => !ids.Contains(id)).ToArray()) Remove(id);
            int rebuilds = 0;
            foreach (var s in spawns)
            {
                // A missing entry, or one whose Root Unity has destroyed, needs a fresh build.
                if (!Markers.TryGetValue(s.Id, out var marker) || !marker.Root)
                {
                    // At most two builds per tick spread the cost of instantiation. For example,
                    // five new spawns appear over three ticks: 2, 2, then 1. Failed builds still
                    // use up the budget.
                    if (rebuilds >= 2) continue;
                    rebuilds++;
                    // Clears any stale entry with a dead root before the replacement is stored.
                    Remove(s.Id);
                    marker = Build(s.Id, s.IsRally);
                    // A null build is not cached, so the spawn is tried again on a later tick.
                    if (marker == null) continue;
                    Markers[s.Id] = marker;
                }
                marker.Team = s.Team; marker.IsRally = s.IsRally;
                // A change of damage state stops the ambience. The check further down restarts it
                // only when the new state is Operational, so damaged radios stay silent.
                if (s.IsRally && s.RallyState != marker.RallyState)
                {
                    marker.RallyState = s.RallyState;
                    if (marker.RallyAmbience) marker.RallyAmbience.Stop();
                }
                if (s.IsRally && s.RallyState != RallyDamageState.Operational)
                {
                    if (!marker.DamageSparks)
                    {
                        marker.DamageSparks = CreateDamageSparks(marker.Root);
                        marker.SparksReady = false;
                    }
                    var sparkRenderer = marker.DamageSparks.GetComponent<ParticleSystemRenderer>();
                    // Readiness is revoked if the renderer is gone, disabled or has no material,
                    // which sends configuration back through the retry below.
                    if (marker.SparksReady && (!sparkRenderer || !sparkRenderer.enabled || !sparkRenderer.sharedMaterial))
                        marker.SparksReady = false;
                    // Configuration is retried at most every 2 seconds until
                    // ExplosionVisualEffects.ConfigureRallySparks reports success.
                    if (!marker.SparksReady && GalriBexClock.Now >= marker.NextSparkRetry)
                    {
                        marker.NextSparkRetry = GalriBexClock.Now + 2f;
                        marker.SparksReady = DalvoRo.Modules.Combat.ExplosionVisualEffects.ConfigureRallySparks(marker.DamageSparks);
                    }
                }
                var yaw = Quaternion.Euler(0f, s.Yaw, 0f);
                var proposedPosition = new Vector3(s.X, s.Y, s.Z);
                // Rally radios sit exactly at the spawn point. Crates are offset 3.4 m along the
                // spawn's local -Z, grounded and sunk slightly, and that is redone only when the
                // source position or yaw changes.
                if (s.IsRally)
                {
                    marker.VisualPosition = proposedPosition;
                }
                else if (marker.SourcePosition != proposedPosition || !Mathf.Approximately(marker.SourceYaw, s.Yaw))
                {
                    var crate = GroundVisual(marker, proposedPosition + yaw * new Vector3(0f, 0f, -3.4f));
                    // Pushes the crate 0.035 m into the ground below the probed point.
                    marker.VisualPosition = crate + Vector3.down * CrateGroundSink;
                }
                marker.SourcePosition = proposedPosition;
                marker.SourceYaw = s.Yaw;
                marker.Root.transform.position = marker.VisualPosition;
                marker.Root.transform.rotation = yaw;
                marker.Root.transform.localScale = Vector3.one;
                if (marker.Label)
                {
                    var label = MilsimModule.GetSpawnName(s);
                    // A false result drops the label reference, so later ticks stop updating it.
                    if (!MilsimSpawnLabel.Update(
                        marker.Label,
                        label,
                        MilsimExtensions.TeamColor(s.Team)))
                        marker.Label = null;
                }
                RefreshFlag(marker, s.Team);
                // Ambience restarts only for operational rallies whose root is active and whose
                // source has stopped, for example after a state change stopped it.
                if (marker.IsRally && marker.RallyState == RallyDamageState.Operational &&
                    marker.Root.activeInHierarchy &&
                    marker.RallyAmbience && !marker.RallyAmbience.isPlaying) marker.RallyAmbience.Play();
            }
        }
        // Presentation and resupply run on every call, not just on the quarter-second sync.
        UpdatePresentation();
        UpdateResupply();
    }

    /// <summary>Returns rally spawn ID if collider belongs to a rally marker. 0 otherwise.</summary>
    internal static int RallyAtCollider(UnityEngine.Collider collider)
    {
        // 0 is the "no rally" result. Dictionary order decides which rally wins if a collider were
        // under more than one root.
        if (!collider) return 0;
        foreach (var kv in Markers)
        {
            var m = kv.Value;
            if (!m.IsRally || !m.Root) continue;
            // IsChildOf also matches the root transform itself.
            if (collider.transform.IsChildOf(m.Root.transform)) return m.Id;
        }
        return 0;
    }

    /// <summary>True when a collider belongs to any spawn crate or rally radio.</summary>
    internal static bool IsMarkerCollider(UnityEngine.Collider collider)
    {
        if (!collider) return false;
        foreach (var kv in Markers)
        {
            var marker = kv.Value;
            if (marker.Root && collider.transform.IsChildOf(marker.Root.transform)) return true;
        }
        return false;
    }

    /// <summary>
    /// For projectiles: returns rally id if the position is near a live rally collider.
    /// </summary>
    internal static int RallyAtContact(Vector3 position)
    {
        foreach (var kv in Markers)
        {
            var m = kv.Value;
            if (!m.IsRally || !m.Root) continue;
            // Includes colliders on inactive children, but the enabled check below skips disabled
            // ones.
            foreach (var c in m.Root.GetComponentsInChildren<UnityEngine.Collider>(true))
            {
                if (!c || !c.enabled) continue;
                var b = c.bounds;
                // Bounds.Expand grows the total size, so 0.06 adds 3 cm on each side of the
                // world-space box before the containment test.
                b.Expand(.06f);
                if (b.Contains(position)) return m.Id;
            }
        }
        return 0;
    }

    private static ParticleSystem CreateDamageSparks(GameObject root)
    {
        var go = new GameObject("Rally electrical fault");
        go.transform.SetParent(root.transform, false);
        // Fallback spark position used when the prop has no usable box collider.
        var position = new Vector3(0f, 0.22f, -.12f);
        BoxCollider clearest = null;
        float clearestVolume = 0f;
        // Picks the non-trigger BoxCollider with the largest local volume (size before scaling) as
        // the body the sparks attach to.
        foreach (var collider in root.GetComponentsInChildren<BoxCollider>(true))
        {
            if (!collider || collider.isTrigger) continue;
            var size = collider.size;
            float volume = Mathf.Abs(size.x * size.y * size.z);
            if (volume > clearestVolume)
            {
                clearest = collider;
                clearestVolume = volume;
            }
        }
        if (clearest) position = RallySparkPlacement.FrontCenter(root.transform, clearest);
        go.transform.localPosition = position;
        go.transform.localRotation = Quaternion.Euler(-90f, 0, 0);
        var ps = go.AddComponent<ParticleSystem>();
        // The system starts stopped and emptied; nothing emits until ConfigureRallySparks sets it
        // up.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        return ps;
    }

    /// <summary>Ground a cosmetic visual near its authored point. Never used as the authority.</summary>
    private static Vector3 GroundVisual(Marker marker, Vector3 proposed)
    {
        // Any exception from the probe falls back to the unprobed point, so a crate is still
        // placed even where ground probing fails.
        try { return SpawnGroundProbe.TryGround(proposed, out var grounded, false, .65f) ? grounded : proposed; }
        catch { return proposed; }
    }
    private static void UpdatePresentation()
    {
        var camera = GalriBexPlayer.MainCamera;
        // Without a main camera, nothing changes: active states and facing are kept from the last
        // frame.
        if (!camera) return;
        var cameraPosition = camera.transform.position;
        var cameraRotation = camera.transform.rotation;
        // Rally radios stay active at any range; other markers are suspended
        // beyond 160m. Labels/flags rotate only for props that stay active.
        const float maximumSqrDistance = 160f * 160f;
        foreach (var kv in Markers)
        {
            var marker = kv.Value;
            if (marker == null || !marker.Root) continue;
            float sqrDistance =
                (cameraPosition - marker.Root.transform.position).sqrMagnitude;
            // Deactivating a far crate also makes it fail the activeInHierarchy checks in Update
            // and UpdateResupply.
            bool tracked = marker.IsRally ||
                           sqrDistance < maximumSqrDistance;
            if (marker.Root.activeSelf != tracked)
                marker.Root.SetActive(tracked);
            if (!tracked) continue;
            if (marker.Label)
            {
                // Labels show only within 8 m, which is 64 in squared distance.
                bool readable = sqrDistance <= LabelVisibilityMeters *
                                             LabelVisibilityMeters;
                if (marker.Label.gameObject.activeSelf != readable)
                    marker.Label.gameObject.SetActive(readable);
                // Copying the camera rotation keeps the label facing the view, as the flag does
                // below.
                if (readable) marker.Label.transform.rotation = cameraRotation;
            }
            if (marker.FlagRoot) marker.FlagRoot.transform.rotation = cameraRotation;
        }
    }

    private static void RefreshFlag(Marker marker, MilsimTeam team)
    {
        // Rally markers never get a flag, and markers whose flag build failed have null references
        // here.
        if (marker == null || marker.IsRally || !marker.FlagRoot || !marker.FlagImage) return;
        // A null flag code is treated as an empty string, so the comparison below stays
        // well-defined.
        string code = MilsimFactions.GetFlagCode(team) ?? "";
        // Nothing is done unless the loaded flag version changed or the team's code changed,
        // ignoring letter case.
        if (marker.AppliedFlagVersion == MilsimFlags.LoadedVersion &&
            string.Equals(marker.AppliedFlagCode, code,
                          StringComparison.OrdinalIgnoreCase)) return;
        marker.AppliedFlagCode = code;
        marker.AppliedFlagVersion = MilsimFlags.LoadedVersion;
        var texture = MilsimFlags.GetTexture(code);
        marker.FlagImage.texture = texture;
        // With no texture for the code, the flag is hidden rather than shown blank.
        marker.FlagRoot.SetActive(texture != null);
    }

    private static bool EnsureSharedMaterials()
    {
        // The crate material depends on the embedded model's albedo, so it is only made once
        // EnsureModelAsset succeeds.
        if (!_modelMaterial && EnsureModelAsset())
            _modelMaterial = MilsimBeacons.NewTexturedSceneMaterial(
                "GalriBex_SpawnCrate_Mat", _modelAlbedo, .04f, false);
        // Success re-arms the warning, so a later loss of the material logs again.
        if (_modelMaterial) { _warnedNoMaterial = false; return true; }
        if (!_warnedNoMaterial)
        {
            _warnedNoMaterial = true;
            MelonLogger.Warning("[Milsim] Spawn crate material unavailable - no scene donor yet, retrying.");
        }
        return false;
    }

    private static Marker Build(int id, bool rally)
    {
        // Root is created before BuildContents so every branch can parent into it; each failure
        // path has to destroy it.
        var marker = new Marker { Id = id, Root = new GameObject($"GalriBex_SpawnCrate_{id}"), IsRally = rally };
        try { return BuildContents(marker, rally); }
        catch (Exception ex)
        {
            // The root may already exist when building fails. Never cache that partial root.
            try { if (marker.Root) UnityEngine.Object.Destroy(marker.Root); } catch { }
            // Only the first build failure is logged until Clear resets the flag.
            if (!_warnedBuildFailure)
            {
                _warnedBuildFailure = true;
                MelonLogger.Warning("[Milsim] Spawn marker build failed; partial root removed: " + ex.Message);
            }
            return null;
        }
    }

    private static Marker BuildContents(Marker marker, bool rally)
    {
        var nativePrefab = rally ? MilsimNativeProps.RallyPrefab : MilsimNativeProps.SpawnPrefab;
        if (nativePrefab)
        {
            // Give every renderer the runtime matte material and turn off
            // light/reflection probe usage.
            var nativeMaterial = ResolveNativeMaterial(nativePrefab, rally);
            // Without a resolvable material the native prop is refused outright instead of being
            // shown with its own materials.
            if (!nativeMaterial)
            {
                UnityEngine.Object.Destroy(marker.Root);
                return null;
            }
            var visual = UnityEngine.Object.Instantiate(nativePrefab, marker.Root.transform, false);
            visual.name = nativePrefab.name;
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = Quaternion.identity;
            visual.transform.localScale = Vector3.one;
            foreach (var r in visual.GetComponentsInChildren<Renderer>(true))
            {
                r.sharedMaterial = nativeMaterial;
                r.lightProbeUsage = LightProbeUsage.Off;
                r.reflectionProbeUsage = ReflectionProbeUsage.Off;
            }
            if (!rally)
            {
                // The native crate prefab carries its resupply colliders on its AmmoCrate child.
                var resupply = visual.transform.Find("AmmoCrate");
                // Crates must expose box colliders on that child, since UpdateResupply measures
                // hand distance against them; without them the prop is rejected.
                marker.ResupplyColliders = resupply
                    ? resupply.GetComponents<BoxCollider>()
                    : null;
                if (marker.ResupplyColliders == null || marker.ResupplyColliders.Length == 0)
                {
                    MelonLogger.Warning("[Milsim] Authored ammo crate collider missing; rejecting native prefab");
                    UnityEngine.Object.Destroy(marker.Root);
                    return null;
                }
            }
        }
        else if (rally)
        {
            // No native radio prefab; build the fallback rally visual or fail locally.
            if (!MilsimRallyVisual.Build(marker.Root))
            {
                UnityEngine.Object.Destroy(marker.Root);
                return null;
            }
        }
        else
        {
            // Fallback crate path: the embedded mesh and the shared textured material.
            if (!EnsureSharedMaterials())
            {
                UnityEngine.Object.Destroy(marker.Root);
                return null;
            }
            // Derive the resupply crate's X spacing from mesh bounds (already
            // computed when EnsureModelAsset succeeded above).
            float poleHalfWidth = _modelMesh.bounds.extents.x * MainCrateScale;
            float resupplyHalfWidth = _modelMesh.bounds.extents.x * ResupplyCrateScale;
            // Places the resupply crate to the left of the main crate with a 0.35 m gap between
            // their scaled X extents. For example, with a mesh extent of 0.5: 0.825 + 0.575 + 0.35
            // gives X = -1.75.
            float resupplyX = -(poleHalfWidth + resupplyHalfWidth + ResupplyGap);
            Model(marker.Root, "Supplied military spawn crate", Vector3.zero,
                Vector3.one * MainCrateScale);
            // Only the smaller crate's colliders count as resupply colliders; the main crate's
            // colliders are left out.
            marker.ResupplyColliders = Model(marker.Root, "Supplied ammo resupply crate",
                new Vector3(resupplyX, 0f, 0f), Vector3.one * ResupplyCrateScale);
        }
        if (rally)
        {
            // Give every rally collider ImpactProperties so bullet hits register on it.
            foreach (var collider in marker.Root.GetComponentsInChildren<UnityEngine.Collider>(true))
            {
                if (!collider) continue;
                if (!collider.GetComponent<ImpactProperties>())
                    collider.gameObject.AddComponent<ImpactProperties>();
            }
            // Ambience is optional: without a loaded clip the rally radio is built silent and the
            // replay check in Update never fires.
            RadioAudioAssets.EnsureLoaded();
            if (RadioAudioAssets.RallyAmbience)
            {
                marker.RallyAmbience = marker.Root.AddComponent<AudioSource>();
                marker.RallyAmbience.clip = RadioAudioAssets.RallyAmbience;
                marker.RallyAmbience.loop = true;
                marker.RallyAmbience.playOnAwake = false;
                marker.RallyAmbience.spatialBlend = 1f;
                marker.RallyAmbience.dopplerLevel = 0f;
                marker.RallyAmbience.reverbZoneMix = .25f;
                marker.RallyAmbience.rolloffMode = AudioRolloffMode.Linear;
                marker.RallyAmbience.minDistance = 1.5f;
                // Linear rolloff makes the loop fade to nothing at 14 m.
                marker.RallyAmbience.maxDistance = 14f;
                marker.RallyAmbience.volume = RallyAmbienceVolume;
                marker.RallyAmbience.Play();
            }
        }
        else
        {
            // The label height equals the flag's height set in BuildFlag.
            marker.Label = MilsimSpawnLabel.Create(marker.Root, 2f * .652f);
            // A failed flag build is undone but keeps the marker; only the flag is given up.
            try { BuildFlag(marker); }
            catch (Exception ex)
            {
                try { if (marker.FlagRoot) UnityEngine.Object.Destroy(marker.FlagRoot); } catch { }
                marker.FlagRoot = null;
                marker.FlagImage = null;
                if (!_warnedFlagFailure)
                {
                    _warnedFlagFailure = true;
                    MelonLogger.Warning("[Milsim] Spawn flag unavailable; physical marker retained: " + ex.Message);
                }
            }
        }
        return marker;
    }

    private static void BuildFlag(Marker marker)
    {
        // A world-space canvas, 120×72 units at 0.0065 scale, about 0.78×0.47 m, placed 1.28 m to
        // the crate's left.
        marker.FlagRoot = new GameObject("Spawn faction flag");
        marker.FlagRoot.transform.SetParent(marker.Root.transform, false);
        marker.FlagRoot.transform.localPosition = new Vector3(-1.28f, 2f * .652f, 0f);
        var canvas = marker.FlagRoot.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.WorldSpace;
        canvas.overrideSorting = true;
        canvas.sortingOrder = -100;
        var rect = canvas.GetComponent<RectTransform>();
        rect.sizeDelta = new Vector2(120, 72);
        rect.localScale = Vector3.one * .0065f;
        var imageGO = new GameObject("Flag image");
        imageGO.transform.SetParent(marker.FlagRoot.transform, false);
        marker.FlagImage = imageGO.AddComponent<RawImage>();
        marker.FlagImage.raycastTarget = false;
        marker.FlagImage.color = Color.white;
        marker.FlagImage.rectTransform.anchorMin = Vector2.zero;
        marker.FlagImage.rectTransform.anchorMax = Vector2.one;
        marker.FlagImage.rectTransform.offsetMin = Vector2.zero;
        marker.FlagImage.rectTransform.offsetMax = Vector2.zero;
        // Starts hidden until RefreshFlag finds a texture for the team.
        marker.FlagRoot.SetActive(false);
    }

    private static Material ResolveNativeMaterial(GameObject prefab, bool rally)
    {
        // One cached runtime material per prop kind.
        var existing = rally ? _nativeRallyMaterial : _nativeCrateMaterial;
        if (existing) return existing;
        Texture texture = null;
        var renderer = prefab.GetComponentInChildren<Renderer>(true);
        var donor = renderer ? renderer.sharedMaterial : null;
        // Prefer the material's _BaseMap, then its main texture.
        if (donor)
        {
            // Prefers the _BaseMap texture and falls back to mainTexture when the donor lacks it
            // or it is unset.
            if (donor.HasProperty("_BaseMap")) texture = donor.GetTexture("_BaseMap");
            if (!texture) texture = donor.mainTexture;
        }
        if (!texture)
        {
            MelonLogger.Warning("[Milsim] Authored " +
                (rally ? "rally" : "crate") + " texture missing");
            return null;
        }
        string name = rally ? "GalriBex_RallyRadio_RuntimeMatte" : "GalriBex_SpawnCrate_RuntimeMatte";
        var material = MilsimBeacons.NewTexturedSceneMaterial(name, texture, 0f, false);
        // Reflection properties are flattened before the material is cached, so every reuse gets
        // the matte version.
        ApplyPackedMatteMask(material);
        if (rally) _nativeRallyMaterial = material; else _nativeCrateMaterial = material;
        if (material) MelonLogger.Msg(
            $"[Milsim] Remapped authored {(rally ? "rally" : "crate")} to runtime shader '{material.shader.name}'");
        return material;
    }

    /// <summary>
    /// Mute reflection on the runtime material: packed mask textures get a flat
    /// mask, roughness goes to 1 and reflective floats go to 0.
    /// </summary>
    private static void ApplyPackedMatteMask(Material material)
    {
        if (!material || !material.shader) return;
        // A single 2×2 point-filtered texture of one constant colour, made once and kept across
        // scene unloads.
        if (!_matteMask)
        {
            _matteMask = new Texture2D(2, 2, TextureFormat.RGBA32, false)
            { name = "GalriBex_Matte_MAS", filterMode = FilterMode.Point,
              wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontUnloadUnusedAsset };
            var mask = new Color32(0, 255, 0, 0);
            _matteMask.SetPixels32(new[] { mask, mask, mask, mask });
            _matteMask.Apply(false, true);
        }
        try
        {
            var shader = material.shader;
            for (int i = 0; i < shader.GetPropertyCount(); i++)
            {
                var type = shader.GetPropertyType(i);
                var name = shader.GetPropertyName(i);
                var lower = name?.ToLowerInvariant() ?? "";
                // Matching is by lower-case substring. For example, "_MetallicGlossMap" as a
                // texture takes the mask, "_Roughness" goes to 1, and "_Smoothness" goes to 0.
                if (type == ShaderPropertyType.Texture && (lower.Contains("mas") ||
                    lower.Contains("mask") || lower.Contains("metallicgloss")))
                { material.SetTexture(name, _matteMask); continue; }
                // Only float and range properties are zeroed or raised; colours and vectors are
                // left alone.
                if (type != ShaderPropertyType.Float && type != ShaderPropertyType.Range) continue;
                if (lower.Contains("rough")) material.SetFloat(name, 1f);
                else if (lower.Contains("metal") || lower.Contains("smooth") ||
                         lower.Contains("gloss") || lower.Contains("spec") ||
                         lower.Contains("reflect") || lower.Contains("coat") ||
                         lower.Contains("sheen") || lower.Contains("fresnel"))
                    material.SetFloat(name, 0f);
            }
        }
        catch { }
    }

    private static BoxCollider[] Model(GameObject root, string name, Vector3 position, Vector3 scale)
    {
        var go = new GameObject(name);
        go.transform.SetParent(root.transform, false);
        go.transform.localPosition = position;
        go.transform.localScale = scale;
        go.AddComponent<MeshFilter>().sharedMesh = _modelMesh;
        var renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = _modelMaterial;
        // Shadows and probes are off, which matches the native-prop branch.
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.lightProbeUsage = LightProbeUsage.Off;
        renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
        return AddCrateCompoundColliders(go);
    }

    private static BoxCollider[] AddCrateCompoundColliders(GameObject model)
    {
        // Box colliders approximating the crate mesh; no MeshCollider.
        return new[]
        {
            AddCollider(model, new Vector3(-.314f, .146f, -.377f), new Vector3(.885f, .239f, .467f)),
            AddCollider(model, new Vector3(-.314f, .412f, -.377f), new Vector3(.885f, .239f, .467f)),
            AddCollider(model, new Vector3(.516f, .146f, .174f), new Vector3(.467f, .239f, .885f))
        };
    }

    private static BoxCollider AddCollider(GameObject model, Vector3 center, Vector3 size)
    {
        // ImpactProperties lets bullet hits register on these colliders.
        if (!model.GetComponent<ImpactProperties>()) model.AddComponent<ImpactProperties>();
        var col = model.AddComponent<BoxCollider>();
        col.center = center;
        col.size = size;
        col.isTrigger = false;
        return col;
    }

    /// <summary>Loads the crate mesh and albedo from the embedded resource.</summary>
    private static bool EnsureModelAsset()
    {
        if (_modelMesh && _modelAlbedo) return true;
        try
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            // Single throws if no resource, or more than one, ends with ".SpawnCrate.bin"; the
            // catch below turns that into a false result.
            string resource = assembly.GetManifestResourceNames().Single(
                n => n.EndsWith(".SpawnCrate.bin", StringComparison.Ordinal));
            using var stream = assembly.GetManifestResourceStream(resource);
            using var reader = new BinaryReader(stream!);
            // Layout: a format version that must be 1, the vertex and index counts, then per
            // vertex position, normal and UV as eight floats, then the triangle indices, then a
            // PNG length and its bytes.
            if (reader.ReadInt32() != 1) throw new InvalidDataException("Unknown spawn crate model format");
            int vertexCount = reader.ReadInt32();
            int triangleCount = reader.ReadInt32();
            var vertices = new Vector3[vertexCount];
            var normals = new Vector3[vertexCount];
            var uv = new Vector2[vertexCount];
            for (int i = 0; i < vertexCount; i++)
            {
                vertices[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                normals[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                uv[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
            }
            var triangles = new int[triangleCount];
            for (int i = 0; i < triangleCount; i++) triangles[i] = reader.ReadInt32();
            _modelMesh = new Mesh
            {
                name = "GalriBex supplied military box",
                vertices = vertices,
                normals = normals,
                uv = uv,
                triangles = triangles,
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            // The bounds are needed by BuildContents, which sizes the resupply crate's offset from
            // them.
            _modelMesh.RecalculateBounds();
            _modelAlbedo = new Texture2D(2, 2, TextureFormat.RGBA32, true)
            { hideFlags = HideFlags.DontUnloadUnusedAsset, wrapMode = TextureWrapMode.Repeat,
              filterMode = FilterMode.Bilinear, anisoLevel = 2 };
            int png = reader.ReadInt32();
            if (!ImageConversion.LoadImage(_modelAlbedo, reader.ReadBytes(png), false))
                throw new InvalidDataException("Spawn crate texture failed to load");
            // Mesh and albedo are cached statically and never rebuilt once both exist.
            return true;
        }
        catch (Exception ex)
        {
            MelonLogger.Warning("[Milsim] Spawn crate model unavailable: " + ex.Message);
            return false;
        }
    }

    private static void EnsureResupplyRadial()
    {
        if (_resupplyRadial) return;
        var root = new GameObject("Local left-hand ammo resupply radial");
        var canvas = root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.WorldSpace;
        canvas.overrideSorting = true;
        canvas.sortingOrder = 610;
        var rect = root.GetComponent<RectTransform>();
        rect.sizeDelta = new Vector2(240, 240);
        // The 240-unit canvas at 0.00042 scale is about 0.1 m across.
        rect.localScale = Vector3.one * .00042f;
        AddRadialImage("Backdrop", root.transform, Vector2.zero, new Vector2(150, 150),
                       DashboardTheme.GetCircleTexture(false),
                       new Color(.04f, .05f, .06f, .92f));
        AddRadialImage("Ammo symbol", root.transform, Vector2.zero, new Vector2(66, 66),
                       DashboardTheme.GetIconTexture(DashIcon.Gunplay),
                       DashboardTheme.TextWhite);
        // 48 segments at 7.5° each cover exactly 360°.
        const int segments = 48;
        // Tile the ring at equal pitch.
        const float pitchDegrees = 7.5f;
        // Chord length on a ring of diameter 184: 184 × sin(3.75°) ≈ 12.0 units; the 2 extra units
        // close the gaps between segments.
        float segmentLength = 184f * Mathf.Sin(
            pitchDegrees * .5f * Mathf.Deg2Rad);
        for (int i = 0; i < segments; i++) {
            // Segment 0 sits at the top (90°), and later segments step clockwise.
            float angle = 90f - i * pitchDegrees;
            var direction = new Vector2(Mathf.Cos(angle * Mathf.Deg2Rad),
                                        Mathf.Sin(angle * Mathf.Deg2Rad)) * (184f * .5f);
            var segment = AddRadialImage($"Ammo progress {i}", root.transform,
                direction, new Vector2(segmentLength + 2f, 10f),
                Texture2D.whiteTexture, DashboardTheme.HealthGood);
            // Adding 90° turns each bar tangent to the ring.
            segment.rectTransform.localEulerAngles = new Vector3(
                0f, 0f, angle + 90f);
            segment.gameObject.SetActive(false);
            ResupplySegments.Add(segment);
        }
        // Segments are created hidden, and the 0 count matches that.
        root.SetActive(false); _resupplyRadial = root; _visibleResupplySegments = 0;
    }

    private static RawImage AddRadialImage(string name, Transform parent, Vector2 position,
        Vector2 size, Texture texture, Color color)
    {
        var go = new GameObject(name); go.transform.SetParent(parent, false);
        var image = go.AddComponent<RawImage>(); image.texture = texture; image.color = color;
        image.raycastTarget = false; image.rectTransform.anchoredPosition = position;
        image.rectTransform.sizeDelta = size; return image;
    }

    private static void UpdateResupply()
    {
        var rig = BoneLib.Player.RigManager;
        var hand = rig && rig.physicsRig ? rig.physicsRig.leftHand : null;
        Marker nearby = null;
        // Any collider closer than the reach wins over the nearer ones found so far; markers with
        // no collider within reach are skipped.
        float nearestSqr = ResupplyReach * ResupplyReach;
        if (hand)
        {
            var handPosition = hand.transform.position;
            var team = MilsimModule.GetLocalTeam();
            foreach (var marker in Markers.Values)
            {
                // Only active, same-team supply crates with resupply colliders qualify. Rally
                // radios never do.
                if (marker == null || marker.IsRally || marker.Team != team ||
                    !marker.Root || !marker.Root.activeInHierarchy ||
                    marker.ResupplyColliders == null || marker.ResupplyColliders.Length == 0) continue;
                foreach (var collider in marker.ResupplyColliders)
                {
                    if (!collider) continue;
                    // ClosestPoint returns the hand position itself when the hand is inside a
                    // collider, which gives distance 0.
                    var closest = collider.ClosestPoint(handPosition);
                    float sqr = (handPosition - closest).sqrMagnitude;
                    if (sqr < nearestSqr) { nearestSqr = sqr; nearby = marker; }
                }
            }
        }
        if (nearby == null)
        {
            // Leaving all crates cancels the fill in progress, so returning starts a fresh 10
            // seconds.
            if (_activeResupplyMarker != 0 && Markers.TryGetValue(_activeResupplyMarker, out var previous))
                previous.ResupplyStartedAt = -1f;
            _activeResupplyMarker = 0;
            if (_resupplyRadial) _resupplyRadial.SetActive(false);
            return;
        }
        int markerId = nearby.Id;
        // Moving to a different crate resets both the old and the new timers.
        if (_activeResupplyMarker != markerId)
        {
            if (_activeResupplyMarker != 0 && Markers.TryGetValue(_activeResupplyMarker, out var previous))
                previous.ResupplyStartedAt = -1f;
            _activeResupplyMarker = markerId;
            nearby.ResupplyStartedAt = -1f;
        }
        EnsureResupplyRadial();
        // The fill starts on the first frame near the crate.
        if (nearby.ResupplyStartedAt < 0) nearby.ResupplyStartedAt = GalriBexClock.Now;
        // Holds the clamped fill fraction. For example, 5 seconds in gives 0.5, and the next line
        // shows ceil(0.5 × 48) = 24 segments.
        float left = Mathf.Clamp01((GalriBexClock.Now - nearby.ResupplyStartedAt) / ResupplySeconds);
        var camera = GalriBexPlayer.MainCamera;
        var handPos = hand.transform.position;
        // Sits 0.13 m above the hand and 0.035 m further from the camera.
        _resupplyRadial.transform.position = handPos + Vector3.up * .13f +
            (camera ? (handPos - camera.transform.position).normalized * 0.035f : Vector3.zero);
        if (camera)
            _resupplyRadial.transform.rotation =
                Quaternion.LookRotation(_resupplyRadial.transform.position - camera.transform.position, Vector3.up);
        _resupplyRadial.SetActive(true);
        int visible = Mathf.CeilToInt(left * ResupplySegments.Count);
        // Segments are only toggled when the visible count changes, not on every frame.
        if (visible != _visibleResupplySegments)
        {
            for (int i = 0; i < ResupplySegments.Count; i++) ResupplySegments[i].gameObject.SetActive(i < visible);
            _visibleResupplySegments = visible;
        }
        // When the fill completes, ammo is applied and the start time is set 2 seconds ahead. The
        // fraction stays clamped at 0 for that cooldown, then another 10-second fill begins.
        if (left >= 1f) { MilsimLoadouts.ApplyLoadoutAmmo(); nearby.ResupplyStartedAt = GalriBexClock.Now + 2f; }
    }

    private static void Remove(int id, bool destructionEffect = true)
    {
        if (!Markers.TryGetValue(id, out var marker)) return;
        if (marker.Root)
        {
            // Includes inactive children, so every audio source under the root is stopped.
            foreach (var source in marker.Root.GetComponentsInChildren<AudioSource>(true))
            {
                // Stop looping audio before the root is destroyed.
                source.loop = false;
                source.Stop();
            }
            UnityEngine.Object.Destroy(marker.Root);
        }
        // If the removed marker held the resupply fill, the radial is hidden so it does not
        // linger.
        if (_activeResupplyMarker == id)
        { _activeResupplyMarker = 0; if (_resupplyRadial) _resupplyRadial.SetActive(false); }
        Markers.Remove(id);
    }

    internal static void Clear()
    {
        // Snapshots the keys because Remove edits the dictionary.
        foreach (var id in Markers.Keys.ToArray()) Remove(id, false);
        if (_resupplyRadial) UnityEngine.Object.Destroy(_resupplyRadial);
        // Segments are owned by the destroyed radial, so the list is emptied and the count reset
        // to its unknown sentinel.
        _resupplyRadial = null; ResupplySegments.Clear(); _activeResupplyMarker = 0; _visibleResupplySegments = -1;
        _modelMaterial = null; _nativeCrateMaterial = null; _nativeRallyMaterial = null;
        MilsimRallyVisual.Clear();
        _warnedNoMaterial = false;
        _warnedBuildFailure = false; _warnedFlagFailure = false;
        MilsimSpawnLabel.Clear();
        // Zero makes the next Update sync immediately instead of waiting up to 0.25 s.
        _nextUpdate = 0f;
    }
}
