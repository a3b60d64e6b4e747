/*
 * Gives qualifying cameras on spawned items their own copy of the render texture they draw into,
 * and repoints that item's materials to the copy. Update runs on a throttled interval: it first
 * releases clones whose camera has been destroyed, then scans every camera. A camera qualifies if
 * it is active, is not the main camera, draws into a texture that some material under its spawned
 * root samples, and the text built from its names, materials and crate matches scope keywords. The
 * owned-target map and the dedupe set of camera IDs are shared between these steps. OnSceneReady
 * must run on each scene change to destroy clones and reset both.
 */
using MelonLoader;
using UnityEngine;
using DalvoRo.Modules.Diagnostics;
using Object = UnityEngine.Object;

namespace DalvoRo.Modules.Combat;

internal static class ScopeRenderIsolationModule
{
    /// <summary>
    /// Checked only in Update, so turning it off stops scanning and releasing but leaves existing
    /// clones in place until OnSceneReady.
    /// </summary>
    internal static bool Enabled = true;
    /// <summary>
    /// Seconds between scans, measured against GalriBexClock.Now.
    /// </summary>
    private const float ScanIntervalSeconds = 1.25f;
    /// <summary>
    /// Size above which the dedupe set is trimmed in ReleaseDeadScopes.
    /// </summary>
    private const int MaxProcessedCameras = 512;
    // Cap per-camera logs; rely on the isolated_targets gauge
    // for the running count.
    private const int LoggedIsolationCeiling = 12;

    /// <summary>
    /// Keyed by camera instance ID. Holds the clone that must be released when that camera dies or
    /// the scene changes.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<int, IsolatedScope> _ownedTargets = new();
    // Cached so the per-scan dedupe doesn't allocate a HashSet every 1.25s.
    private static readonly System.Collections.Generic.HashSet<int> _processedCameras = new();
    /// <summary>
    /// Dead keys are collected first because the dictionary cannot be modified while it is being
    /// enumerated.
    /// </summary>
    private static readonly System.Collections.Generic.List<int> _releaseBuffer = new();
    /// <summary>
    /// Property names tried on every material. They are merged with the names the material reports
    /// itself in GetTexturePropertyCandidates.
    /// </summary>
    private static readonly string[] TextureProperties =
    {
        "_MainTex", "_BaseMap", "_EmissionMap", "_ScopeTex", "_ScopeTexture",
        "_RenderTexture", "_CameraTex", "_CameraTexture", "_LensTex", "_LensTexture",
        "_RenderTex", "_Render_Texture", "_RT", "_CameraRT", "_SightTex", "_SightTexture",
        "_OpticTex", "_OpticTexture", "_ReticleTex", "_ReticleTexture", "_ScreenTex",
        "_ScreenTexture", "_ViewTex", "_ViewTexture"
    };

    // Pre-sized so GetTexturePropertyCandidates rarely re-grows the list, since
    // it gets called per material per scan.
    private static readonly System.Collections.Generic.List<string> _propertyBuffer = new(TextureProperties.Length + 8);
    /// <summary>
    /// Ordinal, so names that differ only by case stay separate candidates.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> _propertySeen = new(System.StringComparer.Ordinal);
    /// <summary>
    /// Cached reflection lookup. The resolved flag makes the lookup run once even when it finds
    /// nothing.
    /// </summary>
    private static System.Reflection.MethodInfo _texturePropertyNames;
    private static bool _texturePropertyNamesResolved;

    /// <summary>
    /// Zero forces a scan on the first Update after a reset.
    /// </summary>
    private static float _nextScanAt;
    /// <summary>
    /// Used only to throttle logging. It drops when targets are released, so per-scope logging can
    /// resume after releases.
    /// </summary>
    private static int _isolatedCount;

    internal static void Init()
    {
        MelonLogger.Msg("[ScopeFix] Module initialized");
    }

    /// <summary>
    /// Instance IDs from the previous scene mean nothing afterwards, so clones are destroyed and
    /// all tracking is cleared.
    /// </summary>
    internal static void OnSceneReady()
    {
        // Release owned render textures and rebuild ownership tracking.
        foreach (var scope in _ownedTargets.Values) DestroyTarget(scope);
        _ownedTargets.Clear();
        _processedCameras.Clear();
        _releaseBuffer.Clear();
        _nextScanAt = 0f;
        _isolatedCount = 0;
    }

    internal static void Update()
    {
        if (!Enabled || GalriBexClock.Now < _nextScanAt) return;

        // The next time is set before the work, so a failure in the release step still waits a
        // full interval before retrying.
        _nextScanAt = GalriBexClock.Now + ScanIntervalSeconds;
        ReleaseDeadScopes();
        ScanActiveScopeCameras();
    }

    private static void ReleaseDeadScopes()
    {
        if (_ownedTargets.Count == 0)
        {
            // No active isolations: nothing to release. If the dedupe set has
            // grown past MaxProcessedCameras, reset it wholesale since there
            // are no owned targets to preserve.
            if (_processedCameras.Count > MaxProcessedCameras) _processedCameras.Clear();
            return;
        }

        _releaseBuffer.Clear();

        // Unity's bool conversion is false once the camera is destroyed, even though the C#
        // reference is still non-null.
        foreach (var item in _ownedTargets)
            if (!item.Value.Camera) _releaseBuffer.Add(item.Key);

        foreach (var key in _releaseBuffer)
        {
            if (_ownedTargets.TryGetValue(key, out var scope)) DestroyTarget(scope);
            _ownedTargets.Remove(key);
            // Also dropped from the dedupe set, so the set holds only cameras that still matter.
            _processedCameras.Remove(key);
        }

        if (_releaseBuffer.Count > 0)
        {
            _isolatedCount = Mathf.Max(0, _isolatedCount - _releaseBuffer.Count);
            PerformanceDiagnostics.Increment("scope_fix.targets_released", _releaseBuffer.Count);
        }
        _releaseBuffer.Clear();

        // Trim dedupe set if it grows past the cap. Keep entries that still map
        // to a live owned target so we don't reprocess scopes we already own.
        if (_processedCameras.Count > MaxProcessedCameras)
        {
            _processedCameras.Clear();
            // Example: 600 processed IDs and 3 owned leave just those 3 IDs. The other cameras are
            // rechecked on the next scan, and any that draw into a clone are re-added cheaply
            // through IsOwnedTarget.
            foreach (var id in _ownedTargets.Keys) _processedCameras.Add(id);
        }

        PerformanceDiagnostics.Gauge("scope_fix.isolated_targets", _ownedTargets.Count);
    }

    /// <summary>
    /// Frees the GPU memory before destroying the object. Errors are swallowed so that one bad
    /// entry cannot stop the loop in OnSceneReady.
    /// </summary>
    private static void DestroyTarget(IsolatedScope scope)
    {
        try
        {
            if (scope?.Target != null)
            {
                scope.Target.Release();
                Object.Destroy(scope.Target);
            }
        }
        catch { }
    }

    private static void ScanActiveScopeCameras()
    {
        var sample = PerformanceDiagnostics.BeginAlways();
        try
        {
            // By default FindObjectsOfType returns only active objects.
            var cameras = Object.FindObjectsOfType<Camera>();
            if (cameras == null) return;
            // An exception from one camera ends the rest of this scan. Cameras not yet marked as
            // processed are retried on the next interval.
            foreach (var camera in cameras)
                TryIsolateCamera(camera);
        }
        catch (System.Exception ex)
        {
            MelonLogger.Warning("[ScopeFix] Scan failed: " + ex.Message);
        }
        finally
        {
            PerformanceDiagnostics.EndAlways("scope_camera_scan", sample);
            PerformanceDiagnostics.Gauge("scope_fix.processed_cameras", _processedCameras.Count);
        }
    }

    private static void TryIsolateCamera(Camera camera)
    {
        // Only cameras that render into a texture are candidates. Cameras that draw to the screen
        // are skipped.
        if (camera == null || !camera.gameObject.activeInHierarchy || camera.targetTexture == null) return;

        // The main headset camera should never be retargeted.
        if (Camera.main != null && camera == Camera.main) return;

        var cameraId = camera.GetInstanceID();
        if (_processedCameras.Contains(cameraId)) return;

        var currentTarget = camera.targetTexture;
        // A camera already drawing into one of the clones is recognized by its name prefix and
        // marked done.
        if (currentTarget == null || IsOwnedTarget(currentTarget)) { _processedCameras.Add(cameraId); return; }

        var root = FindSpawnedRoot(camera.transform);
        // FindSpawnedRoot returns null only for a null transform.
        if (root == null) return;
        // A cheap usage check runs before building the context text. This early return and the
        // next do not mark the camera, so it is rechecked every scan.
        if (!RendererTreeUsesTexture(root, currentTarget)) return;
        if (!LooksLikeScopeContext(BuildScopeContext(camera, root, currentTarget))) return;

        // The clone is named with the camera ID prefix so that IsOwnedTarget recognizes it later.
        var cloned = CloneRenderTexture(currentTarget, cameraId);
        if (cloned == null) return;

        camera.targetTexture = cloned;
        var redirectedMaterials = ReplaceRenderTextureReferences(root, currentTarget, cloned);
        // If no material slot was redirected, the camera is switched back, the clone is destroyed,
        // and the camera is marked so it is not retried.
        if (redirectedMaterials <= 0)
        {
            camera.targetTexture = currentTarget;
            Object.Destroy(cloned);
            _processedCameras.Add(cameraId);
            return;
        }

        _ownedTargets[cameraId] = new IsolatedScope { Camera = camera, Target = cloned };
        _processedCameras.Add(cameraId);
        _isolatedCount++;
        // Logging discipline: only the first LoggedIsolationCeiling isolations
        // get an Msg line each. After that we proceed silently and rely on the
        // isolated_targets gauge for the live count.
        if (_isolatedCount < LoggedIsolationCeiling)
            MelonLogger.Msg($"[ScopeFix] Isolated native-quality scope on {Short(root.name)} ({redirectedMaterials} material link(s), {cloned.width}x{cloned.height})");
        else if (_isolatedCount == LoggedIsolationCeiling)
            MelonLogger.Msg($"[ScopeFix] {LoggedIsolationCeiling} scopes isolated; further isolations are not logged. Live count is the scope_fix.isolated_targets gauge.");
    }

    /// <summary>
    /// Prefers the nearest Poolee ancestor, so the camera and its item's renderers are grouped per
    /// spawned object. Otherwise falls back to the hierarchy root, and exceptions from the lookup
    /// also fall through to it.
    /// </summary>
    private static GameObject FindSpawnedRoot(Transform transform)
    {
        if (transform == null) return null;
        try
        {
            var poolee = transform.GetComponentInParent<Il2CppSLZ.Marrow.Pool.Poolee>();
            if (poolee != null) return poolee.gameObject;
        }
        catch { }
        return transform.root != null ? transform.root.gameObject : transform.gameObject;
    }

    private static RenderTexture CloneRenderTexture(RenderTexture source, int cameraId)
    {
        try
        {
            // The copy constructor copies the texture's descriptor (size, format), not its pixels.
            // Create allocates the GPU resource right away.
            var clone = new RenderTexture(source)
            {
                name = $"GalriBex_ScopeRT_{cameraId}"
            };
            clone.Create();
            return clone;
        }
        catch (System.Exception ex)
        {
            MelonLogger.Warning("[ScopeFix] Could not clone render texture: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Reads sharedMaterials, so the check creates no per-renderer material instances. Inactive
    /// children are included.
    /// </summary>
    private static bool RendererTreeUsesTexture(GameObject root, Texture texture)
    {
        var renderers = root.GetComponentsInChildren<Renderer>(true);
        if (renderers == null) return false;
        foreach (var renderer in renderers)
        {
            if (renderer == null) continue;
            var materials = renderer.sharedMaterials;
            if (materials == null) continue;
            foreach (var material in materials)
                if (MaterialUsesTexture(material, texture)) return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the number of property slots changed across all renderers under root, not the number
    /// of materials. Zero tells the caller to revert.
    /// </summary>
    private static int ReplaceRenderTextureReferences(GameObject root, Texture oldTexture, Texture newTexture)
    {
        var count = 0;
        var renderers = root.GetComponentsInChildren<Renderer>(true);
        if (renderers == null) return count;

        foreach (var renderer in renderers)
        {
            if (renderer == null) continue;
            var shared = renderer.sharedMaterials;
            if (shared == null) continue;

            var usesTarget = false;
            foreach (var material in shared)
            {
                if (!MaterialUsesTexture(material, oldTexture)) continue;
                usesTarget = true;
                break;
            }
            if (!usesTarget) continue;

            // Only instantiate renderer material copies when the target is
            // actually referenced.
            var materials = renderer.materials;
            // Reading renderer.materials gives this renderer its own material instances, so the
            // swap affects only this item and not other objects that share the material asset.
            if (materials == null) continue;
            foreach (var material in materials)
            {
                if (material == null) continue;
                foreach (var prop in GetTexturePropertyCandidates(material))
                {
                    try
                    {
                        // Only slots currently bound to the old texture change. A lens material
                        // with _MainTex bound to it and _EmissionMap bound elsewhere adds 1 to the
                        // count.
                        if (!material.HasProperty(prop) || material.GetTexture(prop) != oldTexture) continue;
                        material.SetTexture(prop, newTexture);
                        count++;
                    }
                    catch { }
                }
            }
        }
        return count;
    }

    private static bool MaterialUsesTexture(Material material, Texture texture)
    {
        if (material == null || texture == null) return false;
        foreach (var prop in GetTexturePropertyCandidates(material))
        {
            try
            {
                if (material.HasProperty(prop) && material.GetTexture(prop) == texture) return true;
            }
            catch { }
        }
        return false;
    }

    /// <summary>
    /// Returns the shared static buffer, so each caller must finish iterating before the next call.
    /// The method is not reentrant.
    /// </summary>
    private static System.Collections.Generic.List<string> GetTexturePropertyCandidates(Material material)
    {
        var list = _propertyBuffer;
        var seen = _propertySeen;
        list.Clear();
        seen.Clear();
        foreach (var name in TextureProperties)
            if (!string.IsNullOrWhiteSpace(name) && seen.Add(name)) list.Add(name);

        try
        {
            // Probe for GetTexturePropertyNames via reflection and merge its
            // results with the known property names when available.
            if (!_texturePropertyNamesResolved)
            {
                _texturePropertyNamesResolved = true;
                // EmptyTypes selects the parameterless overload, whose result can be enumerated
                // directly.
                _texturePropertyNames = typeof(Material).GetMethod("GetTexturePropertyNames", System.Type.EmptyTypes);
            }
            if (_texturePropertyNames?.Invoke(material, null) is System.Collections.IEnumerable names)
            {
                foreach (var value in names)
                {
                    // Entries that are not strings or are blank are skipped. seen keeps names
                    // already in the fixed list from being added twice.
                    if (value is not string name || string.IsNullOrWhiteSpace(name)) continue;
                    if (seen.Add(name)) list.Add(name);
                }
            }
        }
        catch { }
        return list;
    }

    /// <summary>
    /// Joins the camera, root and texture names, the crate details, and every renderer, material
    /// and shader name under root into one space-separated string for keyword matching. A failure
    /// partway through keeps the parts collected so far.
    /// </summary>
    private static string BuildScopeContext(Camera camera, GameObject root, Texture target)
    {
        var parts = new System.Collections.Generic.List<string>
        {
            camera != null ? camera.name : "",
            root != null ? root.name : "",
            target != null ? target.name : "",
            ResolveSpawnableContext(root)
        };
        try
        {
            var renderers = root != null ? root.GetComponentsInChildren<Renderer>(true) : null;
            if (renderers != null)
            {
                foreach (var renderer in renderers)
                {
                    if (renderer == null) continue;
                    parts.Add(renderer.name);
                    var materials = renderer.sharedMaterials;
                    if (materials != null)
                    {
                        foreach (var mat in materials)
                        {
                            if (mat == null) continue;
                            parts.Add(mat.name);
                            if (mat.shader != null) parts.Add(mat.shader.name);
                        }
                    }
                }
            }
        }
        catch { }
        return string.Join(" ", parts);
    }

    private static string ResolveSpawnableContext(GameObject root)
    {
        if (root == null) return "";

        try
        {
            var poolee = root.GetComponentInParent<Il2CppSLZ.Marrow.Pool.Poolee>();
            // Returns nothing unless the Poolee above root has a spawnable crate.
            if (poolee == null || !poolee.SpawnableCrate) return "";

            var crate = poolee.SpawnableCrate;
            var crateId = crate.Barcode != null ? crate.Barcode.ID : null;
            // Candidate names are tried in order, and the first non-blank string wins.
            var title = TryReadStringMember(crate, "Title", "DisplayName", "Name", "name");
            var pallet = crate.Pallet;
            var palletTitle = TryReadStringMember(pallet, "Title", "DisplayName", "Name", "name");
            var palletId = pallet != null && pallet.Barcode != null ? pallet.Barcode.ID : null;

            return $"{title} {crateId} {palletTitle} {palletId}";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// For each name, tries a public string property and then a public string field. Returns empty
    /// if no name gives a non-blank value.
    /// </summary>
    private static string TryReadStringMember(object target, params string[] names)
    {
        if (target == null) return "";
        var type = target.GetType();
        foreach (var name in names)
        {
            try
            {
                // GetProperty can throw on ambiguous matches. That is caught, and the field lookup
                // is still tried.
                var prop = type.GetProperty(name);
                if (prop != null && prop.PropertyType == typeof(string))
                {
                    var value = prop.GetValue(target) as string;
                    if (!string.IsNullOrWhiteSpace(value)) return value;
                }
            }
            catch { }

            try
            {
                var field = type.GetField(name);
                if (field != null && field.FieldType == typeof(string))
                {
                    var value = field.GetValue(target) as string;
                    if (!string.IsNullOrWhiteSpace(value)) return value;
                }
            }
            catch { }
        }
        return "";
    }

    private static bool LooksLikeScopeContext(string context)
    {
        if (string.IsNullOrWhiteSpace(context)) return false;
        // Lowercased once so the substring checks ignore case. For example, a shader named
        // "Custom/HoloSight" matches on "sight".
        var text = context.ToLowerInvariant();
        // Context from this weapon pack is accepted without any of the scope keywords.
        if (IsBonewarColdContext(text)) return true;
        return text.Contains("scope") || text.Contains("optic") || text.Contains("acog") ||
               text.Contains("sight") || text.Contains("lens") || text.Contains("reticle");
    }

    private static bool IsBonewarColdContext(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        return text.Contains("bonewar.coldweaponpack") ||
               text.Contains("coldweapon") ||
               text.Contains("cold weapon") ||
               (text.Contains("bonewar") && text.Contains("cold"));
    }

    private static bool IsOwnedTarget(RenderTexture target)
    {
        // The prefix must match the name set in CloneRenderTexture.
        return target != null && target.name != null &&
               target.name.StartsWith("GalriBex_ScopeRT_", System.StringComparison.Ordinal);
    }

    private static string Short(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "spawned item";
        value = value.Trim();
        // A 60-character name becomes its first 48 characters followed by "...".
        return value.Length <= 48 ? value : value[..48] + "...";
    }

    private sealed class IsolatedScope
    {
        internal Camera Camera;
        internal RenderTexture Target;
    }
}
