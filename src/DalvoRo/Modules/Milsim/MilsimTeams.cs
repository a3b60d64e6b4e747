/*
 * Holds the roster entry record, hides staged remote players, covers a staged local player's view
 * with a privacy sphere, checks team-change requests against a balance limit, and carries
 * inventory across teleports. MilsimStagingModule.Update updates the sphere on every call but
 * rescans the lobby at most every 0.25 seconds. During a rescan, each staged remote player's
 * colliders are disabled and their renderers acquired through OwnedRendererVisibility, with the
 * original states kept per platform id in Suppressed. Those states are restored once the player is
 * no longer staged or has left, and any exception restores everyone and removes the sphere.
 * MilsimTeleportInventoryPatch captures carried items before every TeleportToPosition overload
 * runs and returns them afterward.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BoneLib.BoneMenu;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Equipment;
using Il2CppSLZ.Marrow.Pool;
using LabFusion.Extensions;
using LabFusion.Marrow;
using LabFusion.Player;
using LabFusion.Utilities;
using MelonLoader;
using HarmonyLib;
using DalvoRo.Modules.Corpses;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.FusionSync;
using UnityEngine;
using UnityEngine.Rendering;

namespace DalvoRo.Modules.Milsim;

internal sealed class MilsimRosterEntry
{
    internal string Name;
    internal ulong PlatformId;
    internal MilsimTeam Team;
    internal bool IsSquadLeader;
    internal bool IsReady;
    internal int DeployToken = 0;
    internal int DeploySpawnId = 0;
    internal bool IsLocal;
    internal string LoadoutName = "";
    internal string FlagCode = "";
    internal float HostAssignedAt = -1f;
}

internal static class MilsimStagingModule
{
    /// <summary>
    /// Maps each remote platform id to the rig being hidden and every renderer and collider changed
    /// on it, so each one can be put back.
    /// </summary>
    private static readonly Dictionary<ulong, SuppressedRig> Suppressed = new();
    /// <summary>
    /// A reusable list of ids to restore, filled before restoring so that Suppressed is not changed
    /// while it is being enumerated.
    /// </summary>
    private static readonly List<ulong> RemovalBuffer = new();
    /// <summary>
    /// Holds the remote ids seen in the latest lobby scan and is used only to detect players who
    /// have left.
    /// </summary>
    private static readonly HashSet<ulong> LivePlayers = new();
    /// <summary>
    /// The time of the next lobby rescan; setting it to zero forces a rescan on the next Update.
    /// </summary>
    private static float _nextRefreshAt;
    /// <summary>
    /// The last known staged state of the local player, kept so the enter and exit telemetry events
    /// fire only when that state changes.
    /// </summary>
    private static bool _localStaged;
    private static readonly Color GalriBexPrivacyColor = new(0.024f, 0.031f, 0.039f, 1f);
    private static GameObject _localPrivacySphere;
    private static Material _localPrivacyMaterial;
    /// <summary>
    /// The camera the sphere is parented to; a different main camera causes the sphere to be
    /// rebuilt.
    /// </summary>
    private static Camera _localPrivacyCamera;

    internal static void Update()
    {
        try
        {
            UpdateCore();
        }
        catch (Exception ex)
        {
            // The failsafe makes every hidden player visible again instead of leaving anyone
            // hidden after a fault.
            DestroyLocalPrivacySphere("update_exception");
            RestoreAll("update_exception");
            DiagnosticsTelemetry.Event("milsim", "late_join_visibility_restore_failsafe",
                "warning", ex.Message);
        }
    }

    private static void UpdateCore()
    {
        bool staged = GalriBexRuntime.ModEnabled && MilsimModule.IsLocalStaged;
        if (staged != _localStaged)
        {
            _localStaged = staged;
            DiagnosticsTelemetry.Event("milsim", staged
                ? "late_join_staging_enter"
                : "late_join_staging_exit", "info",
                staged ? "local gameplay participation suppressed" : "local gameplay participation restored");
        }
        // This runs on every call, ahead of the session check and the 0.25 s throttle, so the
        // sphere follows the local staged state without delay.
        UpdateLocalPrivacySphere();
        // Outside an active session, nobody stays hidden.
        if (!GalriBexRuntime.ModEnabled || !MilsimModule.SessionActive)
        { RestoreAll("inactive"); return; }
        if (GalriBexClock.Now < _nextRefreshAt) return;
        _nextRefreshAt = GalriBexClock.Now + 0.25f;

        bool playersAvailable = FusionSyncCompat.TryEnumerateLobbyPlayers(out var players);
        LivePlayers.Clear();
        ulong localId = MilsimModule.GetLocalPlatformId();
        // If enumeration fails, players may be null and the loop is skipped, and playersAvailable
        // then keeps the removal pass from treating everyone as disconnected.
        if (players != null) foreach (FusionLobbyPlayer player in players)
        {
            // Id 0 and the local player are skipped; the local player is covered by the sphere
            // instead.
            if (player.PlatformId == 0 || player.PlatformId == localId) continue;
            LivePlayers.Add(player.PlatformId);
            if (MilsimModule.IsPlayerStaged(player.PlatformId))
                Suppress(player.PlatformId, player.SmallId, player.Username);
        }
        RemovalBuffer.Clear();
        // A hidden player is restored once they are no longer staged, or, only when the lobby list
        // was readable, once they are missing from it. For example, while enumeration fails a
        // staged player stays hidden, but as soon as IsPlayerStaged turns false they are restored
        // anyway.
        foreach (var pair in Suppressed)
            if (!MilsimModule.IsPlayerStaged(pair.Key) ||
                (playersAvailable && !LivePlayers.Contains(pair.Key)))
                RemovalBuffer.Add(pair.Key);
        foreach (ulong id in RemovalBuffer) Restore(id, "verified_deployed_or_disconnected");
    }

    internal static void RefreshAdmissionVisibility()
    {
        // Forces the next Update to rescan immediately instead of waiting up to 0.25 s.
        _nextRefreshAt = 0f;
    }

    internal static void Reset(string reason)
    {
        // Clears the local state, removes the sphere and restores every hidden player, so the next
        // Update starts again from scratch.
        _localStaged = false;
        _nextRefreshAt = 0f;
        DestroyLocalPrivacySphere(reason);
        RestoreAll(reason);
    }

    private static void UpdateLocalPrivacySphere()
    {
        // The sphere is shown only while the local player is staged and the game is not over.
        bool shouldShow = GalriBexRuntime.ModEnabled && !MilsimModule.GameOverActive &&
            MilsimModule.IsLocalStaged;
        Camera camera = shouldShow ? GalriBexPlayer.MainCamera : null;
        if (!shouldShow || !camera)
        {
            DestroyLocalPrivacySphere(shouldShow ? "camera_unavailable" : "deployment_complete_or_inactive");
            return;
        }
        // If the sphere already exists for this camera there is nothing to do; otherwise any old
        // sphere is destroyed before a new one is built.
        if (_localPrivacySphere && _localPrivacyCamera == camera) return;
        DestroyLocalPrivacySphere("camera_changed");
        try
        {
            _localPrivacySphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            _localPrivacySphere.name = "GalriBex_LocalStagingPrivacySphere";
            // HideAndDontSave keeps the sphere out of the hierarchy and out of scene saving, which
            // is why DestroyLocalPrivacySphere destroys it explicitly.
            _localPrivacySphere.hideFlags = HideFlags.HideAndDontSave;
            // Layer 2 is Unity's built-in Ignore Raycast layer.
            _localPrivacySphere.layer = 2;
            _localPrivacySphere.transform.SetParent(camera.transform, false);
            _localPrivacySphere.transform.localPosition = Vector3.zero;
            _localPrivacySphere.transform.localRotation = Quaternion.identity;
            // With the camera at its center, the mirrored x scale flips face winding so the inner
            // faces can be drawn; _Cull is also turned off below when the shader has that
            // property.
            _localPrivacySphere.transform.localScale = new Vector3(-0.55f, 0.55f, 0.55f);
            Collider collider = _localPrivacySphere.GetComponent<Collider>();
            // The collider is disabled before Destroy because Destroy is deferred, so the sphere
            // cannot touch physics for the rest of this frame.
            if (collider) { collider.enabled = false; UnityEngine.Object.Destroy(collider); }
            MeshRenderer renderer = _localPrivacySphere.GetComponent<MeshRenderer>();
            if (!renderer) throw new InvalidOperationException("Privacy sphere renderer was not created");
            // Tries UI/Default, then Sprites/Default, and falls back to a scene material from
            // MilsimBeacons when neither shader is found.
            Shader shader = Shader.Find("UI/Default") ?? Shader.Find("Sprites/Default");
            _localPrivacyMaterial = shader
                ? new Material(shader)
                : MilsimBeacons.NewSceneMaterial("GalriBex_LocalStagingPrivacy_Mat",
                    GalriBexPrivacyColor, 1f);
            if (!_localPrivacyMaterial)
                throw new InvalidOperationException("No compatible privacy sphere material was available");
            _localPrivacyMaterial.name = "GalriBex_LocalStagingPrivacy_Mat";
            _localPrivacyMaterial.hideFlags = HideFlags.HideAndDontSave;
            _localPrivacyMaterial.color = GalriBexPrivacyColor;
            _localPrivacyMaterial.mainTexture = Texture2D.whiteTexture;
            // RenderQueue.Transparent is 3000, so this queues the material at 2990, just before
            // ordinary transparent geometry.
            _localPrivacyMaterial.renderQueue = (int)RenderQueue.Transparent - 10;
            // Each property is set only if the chosen shader exposes it: culling is turned off,
            // depth writes are turned off, and the depth test always passes so the sphere draws
            // over the scene.
            if (_localPrivacyMaterial.HasProperty("_Cull")) _localPrivacyMaterial.SetInt("_Cull", (int)CullMode.Off);
            if (_localPrivacyMaterial.HasProperty("_ZWrite")) _localPrivacyMaterial.SetInt("_ZWrite", 0);
            if (_localPrivacyMaterial.HasProperty("unity_GUIZTestMode")) _localPrivacyMaterial.SetInt("unity_GUIZTestMode", (int)CompareFunction.Always);
            renderer.sharedMaterial = _localPrivacyMaterial;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            _localPrivacyCamera = camera;
            DiagnosticsTelemetry.Event("milsim", "local_staging_privacy_shown", "info", "local staged player is unassigned");
        }
        catch (Exception ex)
        {
            // A partly built sphere is torn down so that the next Update can try again.
            DestroyLocalPrivacySphere("create_failed");
            DiagnosticsTelemetry.Event("milsim", "local_staging_privacy_failed", "warning", ex.Message);
        }
    }

    private static void DestroyLocalPrivacySphere(string reason)
    {
        // With nothing to destroy, this only clears the camera and returns without logging a
        // hidden event.
        if (!_localPrivacySphere && !_localPrivacyMaterial) { _localPrivacyCamera = null; return; }
        try
        {
            if (_localPrivacySphere) UnityEngine.Object.Destroy(_localPrivacySphere);
            if (_localPrivacyMaterial) UnityEngine.Object.Destroy(_localPrivacyMaterial);
        }
        catch { }
        _localPrivacySphere = null;
        _localPrivacyMaterial = null;
        _localPrivacyCamera = null;
        DiagnosticsTelemetry.Event("milsim", "local_staging_privacy_hidden", "info", reason);
    }

    private static void Suppress(ulong platformId, byte smallId, string displayName)
    {
        // If there is no rig yet, or it has been destroyed, the player is skipped on this pass and
        // tried again on the next.
        if (!FusionSyncCompat.TryGetRemoteRig(smallId, out var rig) || !rig) return;
        int rigId = rig.GetInstanceID();
        SuppressedRig state;
        bool newlySuppressed = false;
        if (Suppressed.TryGetValue(platformId, out state))
        {
            if (state.RigInstanceId != rigId)
            {
                // Restore removes the old record and shows the old rig's components before a
                // record is created for the new rig.
                Restore(platformId, "remote_rig_replaced");
                state = CreateSuppressedRig(platformId, rigId);
                newlySuppressed = true;
            }
        }
        else
        {
            state = CreateSuppressedRig(platformId, rigId);
            newlySuppressed = true;
        }
        try
        {
            int rendererCount = 0, colliderCount = 0;
            // Destroyed components are dropped first; the seen sets are then rebuilt from this
            // scan so RestoreDetachedComponents can release anything no longer found on the rig or
            // in its equipment.
            PruneDestroyedComponents(state);
            state.SeenRigRendererIds.Clear();
            state.SeenRigColliderIds.Clear();
            Il2CppArrayBase<Renderer> rigRenderers = rig.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < rigRenderers.Count; i++)
            {
                Renderer renderer = rigRenderers[i];
                if (!renderer) continue;
                int id = renderer.GetInstanceID();
                state.SeenRigRendererIds.Add(id);
                // Acquire runs for every renderer on every scan, whether the renderer is new or
                // already recorded, but only new ids are added to the list and counted.
                OwnedRendererVisibility.Acquire(renderer, state);
                if (state.RendererIds.Add(id))
                {
                    state.Renderers.Add((renderer, id));
                    rendererCount++;
                }
            }
            state.SeenExternalRendererIds.Clear();
            // Items held in either hand and weapons in inventory slots are hidden as well.
            SuppressEquipmentRenderers(state, rig.physicsRig?.leftHand?.m_CurrentAttachedGO);
            SuppressEquipmentRenderers(state, rig.physicsRig?.rightHand?.m_CurrentAttachedGO);
            foreach (InventorySlotReceiver slot in rig.GetComponentsInChildren<InventorySlotReceiver>(true))
            {
                if (!slot || !slot._slottedWeapon) continue;
                SuppressEquipmentRenderers(state, slot._slottedWeapon.gameObject);
            }
            Il2CppArrayBase<Collider> rigColliders = rig.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < rigColliders.Count; i++)
            {
                Collider collider = rigColliders[i];
                if (!collider) continue;
                int id = collider.GetInstanceID();
                state.SeenRigColliderIds.Add(id);
                if (state.ColliderIds.Add(id))
                {
                    // The collider's enabled state is saved before it is disabled, so restoring it
                    // puts back what it was rather than simply enabling it.
                    state.Colliders.Add((collider, id, collider.enabled));
                    collider.enabled = false;
                    colliderCount++;
                }
            }
            // Anything recorded earlier but not found in this scan, such as a dropped weapon, is
            // made visible again.
            RestoreDetachedComponents(state);
            // Telemetry fires only when something new was hidden, so a rescan that finds nothing
            // new logs nothing.
            if (rendererCount > 0 || colliderCount > 0)
                DiagnosticsTelemetry.Event("milsim",
                    newlySuppressed ? "late_join_visibility_hidden"
                        : "late_join_staging_components_extended", "info",
                    $"{displayName} ({platformId}) | renderers +{rendererCount} | colliders +{colliderCount}");
        }
        catch (Exception ex)
        {
            // If a scan fails, the whole player is restored instead of being left partly hidden.
            Restore(platformId, "component_scan_exception");
            DiagnosticsTelemetry.Event("milsim", "late_join_visibility_restore_failsafe", "warning", ex.Message);
        }
    }

    private static void SuppressEquipmentRenderers(SuppressedRig state, GameObject source)
    {
        if (!source) return;
        // Looking up Poolee walks up to the pooled item's root, so holding a child part of an item
        // still hides the whole item.
        var pooled = source.GetComponentInParent<Poolee>();
        GameObject equipmentRoot = pooled ? pooled.gameObject : source;
        Il2CppArrayBase<Renderer> renderers = equipmentRoot.GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < renderers.Count; i++)
        {
            Renderer renderer = renderers[i];
            if (!renderer) continue;
            int id = renderer.GetInstanceID();
            state.SeenExternalRendererIds.Add(id);
            OwnedRendererVisibility.Acquire(renderer, state);
            if (state.RendererIds.Add(id))
                state.Renderers.Add((renderer, id));
        }
    }

    /// <summary>
    /// Both loops run backward so that RemoveAt does not skip any entries.
    /// </summary>
    private static void RestoreDetachedComponents(SuppressedRig state)
    {
        for (int i = state.Renderers.Count - 1; i >= 0; i--)
        {
            var item = state.Renderers[i];
            if (state.SeenRigRendererIds.Contains(item.Id) ||
                state.SeenExternalRendererIds.Contains(item.Id)) continue;
            OwnedRendererVisibility.Release(item.Renderer, item.Id, state);
            state.Renderers.RemoveAt(i);
            state.RendererIds.Remove(item.Id);
        }
        for (int i = state.Colliders.Count - 1; i >= 0; i--)
        {
            var item = state.Colliders[i];
            if (state.SeenRigColliderIds.Contains(item.Id)) continue;
            // A collider that other code has already enabled is left alone, while one that is
            // still disabled gets its saved state back.
            if (item.Collider && !item.Collider.enabled) item.Collider.enabled = item.OriginalEnabled;
            state.Colliders.RemoveAt(i);
            state.ColliderIds.Remove(item.Id);
        }
    }

    private static SuppressedRig CreateSuppressedRig(ulong platformId, int rigInstanceId)
    {
        var state = new SuppressedRig { RigInstanceId = rigInstanceId };
        Suppressed[platformId] = state;
        return state;
    }

    private static void PruneDestroyedComponents(SuppressedRig state)
    {
        for (int i = state.Renderers.Count - 1; i >= 0; i--)
        {
            var item = state.Renderers[i];
            if (item.Renderer) continue;
            // A destroyed renderer is still passed to Release together with its saved id before
            // its entry is dropped.
            OwnedRendererVisibility.Release(item.Renderer, item.Id, state);
            state.Renderers.RemoveAt(i);
            state.RendererIds.Remove(item.Id);
        }
        for (int i = state.Colliders.Count - 1; i >= 0; i--)
        {
            var item = state.Colliders[i];
            if (item.Collider) continue;
            state.Colliders.RemoveAt(i);
            state.ColliderIds.Remove(item.Id);
        }
    }

    private static void Restore(ulong platformId, string reason)
    {
        if (!Suppressed.TryGetValue(platformId, out SuppressedRig state)) return;
        // The record is removed before restoring, so a fault during the restore cannot leave the
        // player listed as suppressed.
        Suppressed.Remove(platformId);
        RestoreState(state);
        DiagnosticsTelemetry.Event("milsim", "late_join_visibility_restored", "info", $"{platformId} | {reason}");
    }

    private static void RestoreAll(string reason)
    {
        if (Suppressed.Count == 0) return;
        RemovalBuffer.Clear();
        // The keys are copied into RemovalBuffer first because Restore removes entries from
        // Suppressed during the loop.
        RemovalBuffer.AddRange(Suppressed.Keys);
        foreach (ulong id in RemovalBuffer) Restore(id, reason);
    }

    /// <summary>
    /// The Seen sets are rebuilt on every scan, while Renderers, Colliders and their id sets
    /// persist across scans and are added to and removed from together.
    /// </summary>
    private sealed class SuppressedRig
    {
        internal int RigInstanceId;
        internal readonly List<(Renderer Renderer, int Id)> Renderers = new();
        internal readonly HashSet<int> RendererIds = new();
        internal readonly HashSet<int> SeenRigRendererIds = new();
        internal readonly HashSet<int> SeenRigColliderIds = new();
        internal readonly HashSet<int> SeenExternalRendererIds = new();
        internal readonly List<(Collider Collider, int Id, bool OriginalEnabled)> Colliders = new();
        internal readonly HashSet<int> ColliderIds = new();
    }

    private static void RestoreState(SuppressedRig state)
    {
        foreach (var item in state.Renderers)
        {
            // Each release and each collider restore is caught separately, so one failure does not
            // stop the rest.
            try { OwnedRendererVisibility.Release(item.Renderer, item.Id, state); } catch { }
        }
        foreach (var item in state.Colliders)
        {
            try { if (item.Collider && !item.Collider.enabled) item.Collider.enabled = item.OriginalEnabled; }
            catch { }
        }
        state.Renderers.Clear();
        state.RendererIds.Clear();
        state.SeenRigRendererIds.Clear();
        state.SeenRigColliderIds.Clear();
        state.SeenExternalRendererIds.Clear();
        state.Colliders.Clear();
        state.ColliderIds.Clear();
    }
}

internal static class MilsimTeamBalance
{
    internal const int MinDifference = 1;
    internal const int MaxDifference = 3;
    internal const int DefaultDifference = 2;

    /// <summary>
    /// For example, Clamp(0) gives 1 and Clamp(5) gives 3.
    /// </summary>
    internal static int Clamp(int value) => Math.Clamp(value, MinDifference, MaxDifference);

    /// <summary>
    /// countsWithoutRequester maps each side to its head count without the requester, and a
    /// currentSide of 0 means the requester is on no side yet.
    /// </summary>
    internal static bool Allows(IReadOnlyDictionary<int, int> countsWithoutRequester,
        int requestedSide, int currentSide, int maxDifference, out int smallerSide)
    {
        smallerSide = 0;
        // With fewer than two sides, or when the requested side is missing from the counts, the
        // request is allowed without any checks.
        if (countsWithoutRequester == null || countsWithoutRequester.Count < 2 ||
            !countsWithoutRequester.ContainsKey(requestedSide))
            return true;
        // current holds the counts if the requester stays where they are, and requested holds the
        // counts after the requester joins the requested side.
        Dictionary<int, int> current = new(countsWithoutRequester);
        if (currentSide != 0 && current.ContainsKey(currentSide)) current[currentSide]++;
        Dictionary<int, int> requested = new(countsWithoutRequester);
        requested[requestedSide]++;
        int currentSpread = Spread(current), requestedSpread = Spread(requested);
        // The request is allowed when the new spread is within the limit, shrinks the spread, or,
        // for a player already on a side, does not grow it. For example, with counts {1:4, 2:2}, a
        // limit of 2 and an unassigned requester asking for side 1, requested becomes {5,2} with a
        // spread of 3 and current stays {4,2} with a spread of 2. Since 3 is above 2, not below 2,
        // and currentSide is 0, the request is refused with smallerSide 2.
        if (requestedSpread <= Clamp(maxDifference) || requestedSpread < currentSpread ||
            (currentSide != 0 && requestedSpread <= currentSpread))
            return true;
        int fewest = countsWithoutRequester.Values.Min();
        // When several sides tie for the lowest count, smallerSide is whichever of them the
        // dictionary enumerates first.
        smallerSide = countsWithoutRequester.First(pair => pair.Value == fewest).Key;
        return false;
    }

    /// <summary>
    /// The spread is the largest count minus the smallest count.
    /// </summary>
    private static int Spread(Dictionary<int, int> counts) =>
        counts.Values.Max() - counts.Values.Min();
}

[HarmonyPatch]
internal static class MilsimTeleportInventoryPatch
{
    /// <summary>
    /// Every public static TeleportToPosition overload on RigManagerExtensions gets the same prefix
    /// and postfix.
    /// </summary>
    private static IEnumerable<System.Reflection.MethodBase> TargetMethods() =>
        typeof(RigManagerExtensions).GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
            .Where(method => method.Name == "TeleportToPosition");

    /// <summary>
    /// Harmony hands __state from Prefix to Postfix, and it stays null if either capture throws.
    /// Because the corpse capture runs first, a fault there means carried items are not captured
    /// either.
    /// </summary>
    private static void Prefix(RigManager rigManager, out MilsimLoadouts.CarriedTeleport __state)
    {
        __state = null;
        try
        {
            CorpseModule.CaptureRemoteBeforeRecovery(rigManager);
            __state = MilsimLoadouts.CaptureCarriedTeleport(rigManager);
        }
        catch (Exception ex) { PerformanceDiagnostics.Trace("loadout", "teleport_capture_failed", ex.Message); }
    }

    private static void Postfix(MilsimLoadouts.CarriedTeleport __state)
    {
        // Exceptions here are traced and swallowed, so a failed return does not interrupt the
        // teleport.
        try { MilsimLoadouts.ReturnCarriedTeleport(__state); }
        catch (Exception ex) { PerformanceDiagnostics.Trace("loadout", "teleport_return_failed", ex.Message); }
    }
}
