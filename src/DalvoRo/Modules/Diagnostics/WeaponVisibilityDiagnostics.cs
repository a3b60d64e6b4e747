/*
 * Records how networked weapon spawns progress on this peer, as rate-limited weapon_visibility
 * telemetry events. WeaponVisibilityDiagnostics is the gate: a preference turns the hooks on for
 * the whole session, and otherwise EnableForIncident turns them on for a five-minute window that
 * its Update closes. WeaponVisibilityTraceFusion installs Harmony hooks on LabFusion spawn,
 * entity, inventory, grab, despawn and catch-up code. A spawn response opens a Watch keyed by
 * entity id, and later hooks bind the watch's object and entity. Update then samples watches
 * round-robin into snapshot events.
 */
using MelonLoader;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using LabFusion.Entities;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using HarmonyLib;
using LabFusion.Data;
using LabFusion.Marrow;
using LabFusion.Marrow.Extenders;
using LabFusion.Marrow.Messages;
using LabFusion.Marrow.Serialization;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.RPC;
using LabFusion.Scene;
using LabFusion.Senders;
using DalvoRo.Modules.FusionSync;
using UnityEngine;

namespace DalvoRo.Modules.Diagnostics;

internal static class WeaponVisibilityDiagnostics
{
    /// <summary>
    /// True only while the trace hooks are installed; Issue, Update and Reset do nothing while it
    /// is false.
    /// </summary>
    private static bool _enabled;
    /// <summary>
    /// Read once in Init. When true, capture lasts the whole session and the incident path and the
    /// expiry window are skipped.
    /// </summary>
    private static bool _explicitRequested;
    /// <summary>
    /// End of the automatic capture window in unscaled clock seconds; it is only checked when
    /// capture was not explicitly requested.
    /// </summary>
    private static float _automaticUntil;
    private static float _retryAfter;

    internal static void Init()
    {
        var category = MelonPreferences.CreateCategory("GalriBex_WeaponVisibilityDiagnostics");
        _explicitRequested = category.CreateEntry("Enabled", false).Value;
        // Without the preference nothing is hooked here, and capture can only start through
        // EnableForIncident.
        if (!_explicitRequested || !FusionSyncCompat.IsAvailable) return;
        try { _enabled = InitializeFusion(); }
        catch (Exception exception) { MelonLogger.Warning($"[WeaponVisibility] Observation unavailable: {exception.Message}"); }
    }

    internal static void EnableForIncident(string reason)
    {
        if (_explicitRequested || !FusionSyncCompat.IsAvailable) return;
        // While disabled, an incident less than 60 s after the last attempt is ignored. The next
        // line moves the mark on every attempt that passes, successful or not, so a failing
        // initialization is retried at most once a minute.
        if (!_enabled && GalriBexClock.Unscaled < _retryAfter) return;
        _retryAfter = GalriBexClock.Unscaled + 60f;
        try
        {
            if (!_enabled) _enabled = InitializeFusion();
            if (!_enabled) return;
            // Each incident restarts the window. An incident at t=100 captures until 400; a second
            // one at t=130, while still enabled, extends it to 430.
            _automaticUntil = GalriBexClock.Unscaled + 300f;
            DiagnosticsTelemetry.Event("weapon_visibility", "automatic_capture", "warning", reason);
        }
        catch (Exception exception) { MelonLogger.Warning($"[WeaponVisibility] Capture unavailable: {exception.Message}"); }
    }

    /// <summary>
    /// NoInlining keeps this body, and its reference to the Fusion-facing class, from being
    /// compiled into its callers. Issue, Update and Reset carry the same attribute.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool InitializeFusion() => WeaponVisibilityTraceFusion.Init();

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static IDisposable? Issue(string barcode, string reason, int generation)
    {
        // Returns null while disabled, which a using statement accepts, so callers need no check
        // of their own.
        if (!_enabled) return null;
        return WeaponVisibilityTraceFusion.Issue(barcode, reason, generation);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void Update()
    {
        if (!_enabled) return;
        // Only automatic captures expire. The hooks are removed, and a later incident must
        // initialize them again, subject to the retry delay.
        if (!_explicitRequested && GalriBexClock.Unscaled >= _automaticUntil)
        {
            WeaponVisibilityTraceFusion.Shutdown();
            _enabled = false;
            return;
        }
        WeaponVisibilityTraceFusion.Update();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void Reset(string reason)
    {
        if (_enabled) WeaponVisibilityTraceFusion.Reset(reason);
    }
}

internal static class WeaponVisibilityTraceFusion
{
    /// <summary>
    /// Tracked state for one spawned entity id. It is created from a spawn response and bound later
    /// to its pooled GameObject and NetworkEntity. State keeps the last emitted snapshot text so
    /// that unchanged samples can be skipped.
    /// </summary>
    private sealed class Watch
    {
        internal ushort Id;
        internal byte Creator;
        internal uint Tracker;
        internal string Barcode;
        internal string State;
        internal NetworkEntity Entity;
        internal GameObject Object;
        internal bool Completed;
        internal float Started;
        internal float NextSample;
        internal float NextHeartbeat;
    }

    /// <summary>
    /// Captures the current _issue at construction and restores it on Dispose, so nested scopes
    /// come out right only when they are disposed in reverse order.
    /// </summary>
    private sealed class IssueScope : IDisposable
    {
        private readonly string _previous = _issue;
        internal IssueScope(string value) => _issue = value;
        public void Dispose() => _issue = _previous;
    }

    /// <summary>
    /// Limits: at most 512 watches at once, 4 watches examined per 0.1 s tick, and 32 renderers
    /// described per snapshot.
    /// </summary>
    private const int Capacity = 512;
    private const int SamplesPerTick = 4;
    private const int RendererLimit = 32;
    private static readonly List<Watch> Watches = new();
    private static HarmonyLib.Harmony? _harmony;
    private static bool _enabled;
    /// <summary>
    /// Context string of the innermost active IssueScope; it is attached to spawn_request events
    /// raised while it is set.
    /// </summary>
    private static string? _issue;
    /// <summary>
    /// Registry, local id and host id seen by the last Update. A change in any of them resets every
    /// watch.
    /// </summary>
    private static object? _registry;
    private static PlayerID? _local;
    private static PlayerID? _host;
    private static int _cursor;
    /// <summary>
    /// Events sent and events dropped in the current one-second budget window, which ends at
    /// _budgetUntil.
    /// </summary>
    private static int _events;
    private static int _suppressed;
    private static float _nextTick;
    private static float _budgetUntil;

    internal static bool Init()
    {
        // Patch throws for any hook target it cannot find. The catch then removes every hook
        // already applied, so the hooks are installed together or not at all.
        try
        {
        _harmony = new HarmonyLib.Harmony("GalriBex.Diagnostics.WeaponVisibility");
        Patch(typeof(NetworkAssetSpawner), nameof(NetworkAssetSpawner.Spawn), new[] { typeof(NetworkAssetSpawner.SpawnRequestInfo) }, nameof(RequestPrefix));
        Patch(typeof(SpawnRequestMessage), "OnHandleMessage", new[] { typeof(ReceivedMessage) }, nameof(ServerRequestPrefix));
        Patch(typeof(SpawnResponseMessage), "OnHandleMessage", new[] { typeof(ReceivedMessage) }, nameof(ResponsePrefix));
        Patch(typeof(SpawnResponseMessage), "OnSpawnFinished", new[] { typeof(SpawnResponseData), typeof(Poolee) }, nameof(FinishedPostfix), postfix: true);
        Patch(typeof(NetworkEntity), nameof(NetworkEntity.Register), new[] { typeof(ushort) }, nameof(RegisteredPostfix), postfix: true);
        Patch(typeof(NetworkEntity), nameof(NetworkEntity.Unregister), System.Type.EmptyTypes, nameof(UnregisterPrefix));
        Patch(typeof(NetworkEntity), nameof(NetworkEntity.SetOwner), new[] { typeof(PlayerID) }, nameof(OwnerPostfix), postfix: true);
        Patch(typeof(InventorySlotInsertMessage), "OnHandleMessage", new[] { typeof(ReceivedMessage) }, nameof(InsertPrefix));
        Patch(typeof(PlayerRepGrabMessage), "OnHandleMessage", new[] { typeof(ReceivedMessage) }, nameof(GrabPrefix));
        Patch(typeof(DespawnResponseMessage), "OnHandleMessage", new[] { typeof(ReceivedMessage) }, nameof(DespawnPrefix));
        Patch(typeof(SpawnSender), nameof(SpawnSender.SendCatchupSpawn), new[] { typeof(byte), typeof(string), typeof(ushort), typeof(SerializedTransform), typeof(byte), typeof(EntitySource) }, nameof(CatchupPrefix));
        _enabled = true;
        MelonLogger.Msg("[WeaponVisibility] Observation enabled; collect Diagnostics/events.jsonl from every peer");
        return true;
        }
        catch (Exception exception)
        {
            _harmony?.UnpatchSelf();
            _harmony = null;
            _enabled = false;
            MelonLogger.Warning($"[WeaponVisibility] Observation hooks unavailable: {exception.Message}");
            return false;
        }
    }

    internal static void Shutdown()
    {
        // Reset runs while _enabled is still true, because Emit drops events once disabled and the
        // context_reset event would otherwise be lost.
        Reset("automatic_capture_complete");
        _harmony?.UnpatchSelf();
        _harmony = null;
        _enabled = false;
    }

    private static void Patch(System.Type type, string name, System.Type[] args, string hook, bool postfix = false)
    {
        // DeclaredMethod looks only at methods declared on the given type, so an inherited or
        // renamed target counts as missing and aborts Init.
        var method = AccessTools.DeclaredMethod(type, name, args) ?? throw new MissingMethodException(type.FullName, name);
        // Priority.First runs these hooks ahead of lower-priority patches on the same method. The
        // prefixes return void, so the original methods always run.
        var patch = new HarmonyLib.HarmonyMethod(AccessTools.DeclaredMethod(typeof(WeaponVisibilityTraceFusion), hook)) { priority = HarmonyLib.Priority.First };
        _harmony!.Patch(method, prefix: postfix ? null : patch, postfix: postfix ? patch : null);
    }

    internal static IDisposable? Issue(string barcode, string reason, int generation)
        => !_enabled ? null : new IssueScope($"barcode={barcode} source={reason} issueGeneration={generation}");

    /// <summary>
    /// Clears every watch and the cached network context, and zeroes _nextTick so that the next
    /// Update samples at once. The event budget and any active _issue stay as they are.
    /// </summary>
    internal static void Reset(string reason)
    {
        if (_enabled && Watches.Count > 0) Emit("context_reset", $"reason={reason} tracked={Watches.Count}");
        Watches.Clear();
        _cursor = 0;
        _registry = null;
        _host = null;
        _local = null;
        _nextTick = 0f;
    }

    /// <summary>
    /// A null player is shown as "missing" instead of throwing.
    /// </summary>
    private static string Player(PlayerID player) => player?.SmallID.ToString() ?? "missing";

    private static string Key(Watch watch) =>
        $"entity={watch.Id} creator={watch.Creator} tracker={watch.Tracker} barcode={watch.Barcode}";

    /// <summary>
    /// Linear search over at most 512 watches. Ids stay unique because ResponsePrefix never adds an
    /// id that is already tracked.
    /// </summary>
    private static Watch Find(ushort id) => Watches.Find(w => w.Id == id);

    private static void Emit(string phase, string detail)
    {
        if (!_enabled) return;
        // The whole body is guarded, and failures are swallowed, so telemetry errors never
        // propagate into the patched game methods.
        try
        {
            var now = GalriBexClock.Unscaled;
            // Budget example: 55 calls within one second send 40 events and count 15. The first
            // call after the window ends reports count=15 directly, outside the budget, before it
            // starts a fresh window.
            if (now >= _budgetUntil)
            {
                if (_suppressed > 0)
                    DiagnosticsTelemetry.Event("weapon_visibility", "trace_suppressed", "info", $"count={_suppressed}");
                _events = _suppressed = 0;
                _budgetUntil = now + 1f;
            }
            if (_events++ >= 40) { _suppressed++; return; }
            DiagnosticsTelemetry.Event("weapon_visibility", phase, "info",
                $"observer={Player(PlayerIDManager.LocalID)} host={Player(PlayerIDManager.GetHostID())} level={FusionSceneManager.Barcode} loading={FusionSceneManager.IsLoading()} sendReady={FusionSyncModule.NetworkSendReady} | {detail}");
        }
        catch { }
    }

    private static void Fault(string phase, Exception exception)
    {
        // Probe failures go through Emit, so they share the 40-per-second budget with ordinary
        // events.
        Emit("probe_failed", $"phase={phase} error={exception.GetType().Name}:{exception.Message}");
    }

    /// <summary>
    /// Harmony passes the first argument as __0 and injects the private field _lastTrackedSpawnable
    /// through the parameter with four leading underscores. As a prefix, the hook sees that field's
    /// value from before Spawn runs.
    /// </summary>
    private static void RequestPrefix(NetworkAssetSpawner.SpawnRequestInfo __0, uint ____lastTrackedSpawnable)
    {
        if (!_enabled) return;
        // Without an active IssueScope, the request is tagged source=other_native_spawner.
        try { Emit("spawn_request", $"creator={Player(PlayerIDManager.LocalID)} tracker={____lastTrackedSpawnable} barcode={__0.Spawnable?.crateRef?.Barcode?.ID} {_issue ?? "source=other_native_spawner"}"); }
        catch (Exception exception) { Fault("request", exception); }
    }

    private static void ServerRequestPrefix(ReceivedMessage __0)
    {
        if (!_enabled) return;
        try
        {
            // The data is read before the original handler runs. This hook only logs and opens no
            // watch.
            var data = __0.ReadData<SerializedSpawnData>();
            Emit("server_spawn_request", $"creator={__0.Sender} tracker={data.TrackerID} barcode={data.Barcode}");
        }
        catch (Exception exception) { Fault("server_request", exception); }
    }

    private static void ResponsePrefix(ReceivedMessage __0)
    {
        if (!_enabled) return;
        try
        {
            var response = __0.ReadData<SpawnResponseData>();
            var old = Find(response.EntityID);
            // crateLocal tells whether this peer has a spawnable crate for the barcode.
            var crate = CrateFilterer.HasCrate<SpawnableCrate>(new Il2CppSLZ.Marrow.Warehouse.Barcode(response.SpawnData.Barcode));
            Emit("spawn_response", $"entity={response.EntityID} creator={response.OwnerID} tracker={response.SpawnData.TrackerID} barcode={response.SpawnData.Barcode} crateLocal={crate} alreadyTracked={old != null}");
            // A repeated response for a tracked id is logged but keeps the existing watch. Once
            // 512 watches exist, new entities are reported and left untracked.
            if (old != null) return;
            if (Watches.Count >= Capacity) { Emit("watch_capacity", $"entity={response.EntityID} limit={Capacity}"); return; }
            Watches.Add(new Watch
            {
                Id = response.EntityID,
                Creator = response.OwnerID,
                Tracker = response.SpawnData.TrackerID,
                Barcode = response.SpawnData.Barcode,
                Started = GalriBexClock.Unscaled
            });
        }
        catch (Exception exception) { Fault("response", exception); }
    }

    private static void FinishedPostfix(SpawnResponseData data, Poolee poolee)
    {
        if (!_enabled) return;
        try
        {
            var watch = Find(data.EntityID);
            if (watch == null) return;
            watch.Completed = true;
            watch.Object = poolee ? poolee.gameObject : null;
            var entity = NetworkEntityManager.IDManager.RegisteredEntities.GetEntity(data.EntityID);
            watch.Entity = entity;
            Emit("spawn_finished", $"{Key(watch)} object={(bool)watch.Object} registered={entity?.IsRegistered} owner={Player(entity?.OwnerID)}");
            // Objects with no Gun anywhere in their hierarchy, inactive children included, stop
            // being watched. When poolee is null, the watch stays and is still snapshotted.
            if (poolee && !poolee.GetComponentInChildren<Gun>(true)) { Watches.Remove(watch); return; }
            // Passing true forces an emission even when the text matches the last snapshot.
            Snapshot(watch, true);
        }
        catch (Exception exception) { Fault("finished", exception); }
    }

    private static void RegisteredPostfix(NetworkEntity __instance, ushort __0)
    {
        if (!_enabled) return;
        try
        {
            var watch = Find(__0);
            if (watch == null) return;
            // A different instance registering under the same id is reported before the watch is
            // rebound to it.
            if (watch.Entity != null && watch.Entity != __instance) Emit("entity_replaced", Key(watch));
            watch.Entity = __instance;
            Emit("registered", $"{Key(watch)} owner={Player(__instance.OwnerID)} registryExact={NetworkEntityManager.IDManager.RegisteredEntities.GetEntity(__0) == __instance}");
        }
        catch (Exception exception) { Fault("register", exception); }
    }

    private static void UnregisterPrefix(NetworkEntity __instance)
    {
        if (!_enabled) return;
        try
        {
            var watch = Find(__instance.ID);
            // An unregister from an instance other than the bound one, such as an older entity
            // that used the same id, leaves the watch in place. Running as a prefix means the id
            // is read before Unregister runs.
            if (watch == null || (watch.Entity != null && watch.Entity != __instance)) return;
            Emit("unregister", $"{Key(watch)} object={(bool)watch.Object} owner={Player(__instance.OwnerID)}");
            Watches.Remove(watch);
        }
        catch (Exception exception) { Fault("unregister", exception); }
    }

    private static void OwnerPostfix(NetworkEntity __instance)
    {
        if (!_enabled) return;
        try
        {
            var watch = Find(__instance.ID);
            // Ownership changes are reported only for the instance the watch is bound to.
            if (watch != null && watch.Entity == __instance)
                Emit("owner_observed", $"{Key(watch)} owner={Player(__instance.OwnerID)}");
        }
        catch (Exception exception) { Fault("owner", exception); }
    }

    private static void InsertPrefix(ReceivedMessage __0)
    {
        if (!_enabled) return;
        try
        {
            var data = __0.ReadData<InventorySlotInsertData>();
            Emit("insert_received", $"entity={data.WeaponID} slot={data.SlotEntityID}:{data.SlotIndex} sender={__0.Sender} weaponExists={NetworkEntityManager.IDManager.RegisteredEntities.GetEntity(data.WeaponID) != null} slotExists={NetworkEntityManager.IDManager.RegisteredEntities.GetEntity(data.SlotEntityID) != null}");
            var watch = Find(data.WeaponID);
            // Zeroing NextSample makes the watch due at once, so its next round-robin visit
            // samples it instead of waiting up to a second.
            if (watch != null) watch.NextSample = 0f;
        }
        catch (Exception exception) { Fault("insert", exception); }
    }

    private static void GrabPrefix(ReceivedMessage __0)
    {
        if (!_enabled) return;
        try
        {
            var data = __0.ReadData<PlayerRepGrabData>();
            // Only entity grabs are reported; other serialized grab kinds return here.
            if (data.SerializedGrab is not SerializedEntityGrab grab) return;
            var rig = __0.Sender.HasValue && NetworkPlayerManager.TryGetPlayer(__0.Sender.Value, out var sender) && sender.HasRig;
            Emit("grab_received", $"entity={grab.id} sender={__0.Sender} hand={data.Handedness} rigReady={rig} weaponExists={NetworkEntityManager.IDManager.RegisteredEntities.GetEntity(grab.id) != null}");
            var watch = Find(grab.id);
            if (watch != null) watch.NextSample = 0f;
        }
        catch (Exception exception) { Fault("grab", exception); }
    }

    private static void DespawnPrefix(ReceivedMessage __0)
    {
        if (!_enabled) return;
        try
        {
            var data = __0.ReadData<DespawnResponseData>();
            // A despawn is only logged; its watch is dropped when the entity unregisters.
            Emit("despawn_received", $"entity={data.Entity.ID} sender={__0.Sender}");
        }
        catch (Exception exception) { Fault("despawn", exception); }
    }

    /// <summary>
    /// Harmony binds these parameters by index, so the transform argument and the last argument can
    /// be left out. __4 is reported as target.
    /// </summary>
    private static void CatchupPrefix(byte __0, string __1, ushort __2, byte __4)
    {
        if (!_enabled) return;
        try { Emit("creation_catchup", $"entity={__2} creator={__0} barcode={__1} target={__4}"); }
        catch (Exception exception) { Fault("catchup", exception); }
    }

    internal static void Update()
    {
        if (!_enabled) return;
        try
        {
            if (!NetworkInfo.HasServer)
            {
                // Losing the server clears the watches once; later calls with nothing tracked just
                // return.
                if (Watches.Count > 0) Reset("disconnected");
                return;
            }
            var registry = NetworkEntityManager.IDManager.RegisteredEntities;
            var local = PlayerIDManager.LocalID;
            var host = PlayerIDManager.GetHostID();
            // The first pass after a reset only caches the context, because _registry is null
            // then.
            if (_registry != null && (_registry != registry || _local != local || _host != host))
                Reset("network_context_changed");
            _registry = registry;
            _local = local;
            _host = host;
            var now = GalriBexClock.Unscaled;
            if (now < _nextTick) return;
            _nextTick = now + .1f;
            // Up to 4 watches per 0.1 s tick. With 20 watches a full cycle takes 5 ticks (0.5 s),
            // so the one-second NextSample skips one visit. With 100 watches a cycle takes 25
            // ticks, and each watch is seen about every 2.5 s.
            var budget = Math.Min(SamplesPerTick, Watches.Count);
            for (var samples = 0; samples < budget && Watches.Count > 0; samples++)
            {
                if (_cursor >= Watches.Count) _cursor = 0;
                var watch = Watches[_cursor++];
                // A watch that is not yet due still uses one of this tick's slots.
                if (now < watch.NextSample) continue;
                watch.NextSample = now + 1f;
                Snapshot(watch, now >= watch.NextHeartbeat);
                // A watch not completed 30 s after its spawn response is reported once and
                // dropped. The check only runs when the watch is sampled.
                if (!watch.Completed && now - watch.Started > 30f)
                {
                    Emit("spawn_completion_unobserved", Key(watch) + " waited=30s; no retry requested");
                    Watches.Remove(watch);
                }
            }
        }
        catch (Exception exception) { Fault("update", exception); }
    }

    /// <summary>
    /// Describes the registry entity, its owner's rig, extenders, Marrow culling and up to 32
    /// renderers as one text. The text is emitted only when it changed or heartbeat is true.
    /// NextHeartbeat starts at 0, so the first sample from Update always emits.
    /// </summary>
    private static void Snapshot(Watch watch, bool heartbeat)
    {
        var entity = NetworkEntityManager.IDManager.RegisteredEntities.GetEntity(watch.Id);
        var go = watch.Object;
        var state = new StringBuilder(
            $"completed={watch.Completed} entityExists={entity != null} registered={entity?.IsRegistered} " +
            $"lifetimeExact={entity == watch.Entity} owner={Player(entity?.OwnerID)} object={(bool)go}");
        var rigReady = entity?.OwnerID != null &&
            NetworkPlayerManager.TryGetPlayer(entity.OwnerID.SmallID, out var owner) && owner.HasRig;
        state.Append($" ownerRigReady={rigReady} weaponSlot={(bool)entity?.GetExtender<WeaponSlotExtender>()?.Component} grips={entity?.GetExtender<GripExtender>()?.Components?.Length}");
        var marrow = entity?.GetExtender<IMarrowEntityExtender>()?.MarrowEntity;
        state.Append($" marrow={(bool)marrow} culled={(marrow ? marrow.IsCulled.ToString() : "unknown")}");
        if (go)
        {
            state.Append($" instance={go.GetInstanceID()} name={go.name} activeSelf={go.activeSelf} activeHierarchy={go.activeInHierarchy} layer={go.layer}");
            var renderers = go.GetComponentsInChildren<Renderer>(true);
            state.Append($" renderers={renderers.Length} sampled={Math.Min(RendererLimit, renderers.Length)}");
            for (var i = 0; i < renderers.Length && i < RendererLimit; i++)
            {
                var renderer = renderers[i];
                if (!renderer) continue;
                var filter = renderer.GetComponent<MeshFilter>();
                var skinned = renderer.TryCast<SkinnedMeshRenderer>();
                // mesh checks the SkinnedMeshRenderer's shared mesh when TryCast finds one,
                // otherwise the MeshFilter's shared mesh, and is false when neither exists.
                state.Append($" [{renderer.name}:enabled={renderer.enabled},forcedOff={renderer.forceRenderingOff},active={renderer.gameObject.activeInHierarchy},layer={renderer.gameObject.layer},mesh={(skinned ? (bool)skinned.sharedMesh : filter ? (bool)filter.sharedMesh : false)}]");
            }
        }
        var text = state.ToString();
        // Unchanged text is skipped unless a heartbeat is due. Each emission moves the next
        // heartbeat 15 s out, so a stable watch is reported about every 15 s.
        if (!heartbeat && watch.State == text) return;
        watch.State = text;
        watch.NextHeartbeat = GalriBexClock.Unscaled + 15f;
        // Position and parent are added after the comparison, so movement alone never produces a
        // snapshot.
        var position = go ? $" position={go.transform.position} parent={go.transform.parent?.name}" : "";
        Emit("snapshot", $"{Key(watch)} {text}{position}");
    }
}
