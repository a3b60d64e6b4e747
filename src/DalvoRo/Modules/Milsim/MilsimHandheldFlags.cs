/*
 * Coordinates one grabbable flag per player, either in a Fusion lobby or offline, and keeps every
 * machine's view of those flags in agreement. The local game is the authority when it is offline
 * or is the lobby host. The authority owns a FlagRegistry and sends each state change out as a
 * "state" message. Clients keep a FlagReplica fed by the host's "world" and "state" messages, and
 * send "hello", "spawn", "delete" and "check" requests. Messages that Enqueue receives on any
 * thread, and callbacks passed to CompleteOnMain, are handled on the main thread inside Update,
 * which must run every frame after Init. Each world gets an epoch, and messages carrying another
 * epoch are ignored.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Data;
using MelonLoader;
using DalvoRo.Modules.CloudSync;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.FusionSync;
using GalriBex.Handheld;
using GalriBex.UI.Core;
using Il2CppSLZ.Marrow;
using BoneLib;
using UnityEngine;

namespace DalvoRo.Modules.Milsim;
internal static class MilsimHandheldFlags
{
    /// <summary>
    /// Crate barcode that AssetReady looks up in the warehouse and that offline spawns reference.
    /// </summary>
    internal const string Barcode = "GalriBex.HandheldFlags.Spawnable.FactionCloth.v1";
    internal const string Pallet = "GalriBex.HandheldFlags";
    internal const string AssetVersion = "1.0.0";
    /// <summary>
    /// IncludeFields makes fields, not just properties, of the wire types serialize. MaxDepth
    /// limits how deeply incoming JSON may nest.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { IncludeFields = true, MaxDepth = 8 };
    /// <summary>
    /// Callbacks queued from other threads or asynchronous spawns; Update runs them first on the
    /// main thread.
    /// </summary>
    private static readonly ConcurrentQueue<Action> Completions = new();
    /// <summary>
    /// Capped at 256 entries by Enqueue; Update drains at most 32 per frame.
    /// </summary>
    private static readonly ConcurrentQueue<(ulong Sender, bool Host, string Text)> Inbox = new();
    /// <summary>
    /// Asset hash each remote player announced in its last hello (empty if that player has flags
    /// disabled) and when it arrived. CheckLobby treats entries older than 8 seconds as missing.
    /// </summary>
    private static readonly Dictionary<ulong, (string Hash, double At)> Ready = new();
    /// <summary>
    /// Time of the last accepted request from each sender, used to enforce 0.1 seconds between
    /// requests.
    /// </summary>
    private static readonly Dictionary<ulong, double> RequestsAt = new();
    /// <summary>
    /// Time a creator was first seen missing from the lobby roster. After 6 seconds their flags are
    /// cancelled and their absent states forgotten.
    /// </summary>
    private static readonly Dictionary<ulong, double> AbsentSince = new();
    /// <summary>
    /// Native flag objects keyed by the state's instance string.
    /// </summary>
    private static readonly Dictionary<string, NativeFlag> Bound = new(StringComparer.Ordinal);
    /// <summary>
    /// Registries from earlier worlds, ticked until they no longer track any entity.
    /// </summary>
    private static readonly List<FlagRegistry> Retired = new();
    private static readonly FlagReplica Replica = new();
    private static readonly HashSet<ulong> Live = new();
    /// <summary>
    /// Reused buffer for overlap tests in TryPlacement; only the hit count is read.
    /// </summary>
    private static readonly Collider[] PlacementHits = new Collider[32];
    private static MelonPreferences_Entry<bool>? _enabledPref;
    private static MelonPreferences_Entry<float>? _scalePref;
    private static FlagRegistry? _registry;
    /// <summary>
    /// _hostEnabled starts true so a client is not shown as disabled before its first world
    /// message.
    /// </summary>
    private static bool _network, _authority, _networkReady, _wasEnabled, _hostEnabled = true;
    private static ulong _host;
    /// <summary>
    /// _epoch of 0 means no world is known. _pendingRequest is the local request awaiting a final
    /// phase, or 0 when there is none.
    /// </summary>
    private static long _epoch, _request, _pendingRequest;
    private static string _scene = "", _assetHash = "", _assetReason = "Checking flag installation", _lobbyReason = "", _feedback = "";
    private static FlagPhase _pendingPhase;
    private static double _nextSweep, _nextHello, _nextSnapshot, _pendingAt, _nextNetworkTry;

    /// <summary>
    /// Falls back to 1 when the preference is missing or holds a scale that FlagDesign rejects.
    /// </summary>
    internal static float SpawnScale => FlagDesign.ValidScale(_scalePref?.Value ?? 1f) ? _scalePref?.Value ?? 1f : 1f;
    internal static void SetSpawnScale(float value)
    {
        if (_scalePref == null || !FlagDesign.ValidScale(value)) return;
        _scalePref.Value = value;
        MelonPreferences.Save();
    }
    /// <summary>
    /// Unscaled real time, so every timer here keeps running regardless of Time.timeScale.
    /// </summary>
    private static double Now => UnityEngine.Time.realtimeSinceStartup;
    internal static bool Enabled => _enabledPref?.Value ?? true;
    internal static ulong LocalId => MilsimModule.GetLocalPlatformId();

    internal static void Init()
    {
        _enabledPref = MelonPreferences.CreateCategory("GalriBex_HandheldFlags")
            .CreateEntry("Enabled", true);
        _scalePref = MelonPreferences.CreateCategory("GalriBex_HandheldFlags")
            .CreateEntry("SpawnScale", 1f);
        // Sets _assetHash, which hello messages, world messages and lobby checks compare between
        // players.
        VerifyInstallation();
        // On failure _networkReady stays false, and Update retries every 10 seconds while
        // connected.
        try { _networkReady = HandheldNetwork.Initialize(); }
        catch (Exception ex) { MelonLogger.Warning($"[Handheld] Fusion support unavailable: {ex.Message}"); }
        HandheldBoneMenu.Initialize();
    }
    internal static void CountRejected() => PerformanceDiagnostics.Increment("handheld.rejected");
    /// <summary>
    /// Safe to call from a network thread because it only queues the message; parsing happens in
    /// Receive during Update.
    /// </summary>
    internal static void Enqueue(ulong sender, bool host, string text)
    {
        // Bound ingress before retaining a remote string.
        if (Inbox.Count < 256) Inbox.Enqueue((sender, host, text));
        else CountRejected();
    }
    internal static void CompleteOnMain(Action action) => Completions.Enqueue(action);
    /// <summary>
    /// Forwards the despawn to every bound flag so each one can check whether the object is its
    /// own.
    /// </summary>
    internal static void OnNativeDespawn(GameObject go)
    {
        foreach (var flag in Bound.Values) flag.OnNativeDespawn(go);
    }
    /// <summary>
    /// True only on the authority, while a flag for this instance is still Spawning or Checking.
    /// </summary>
    internal static bool IsReserved(string instance) => _registry != null
        && _registry.States.Any(s => s.Instance == instance
            && (s.Phase == FlagPhase.Spawning || s.Phase == FlagPhase.Checking));
    /// <summary>
    /// Zeroing both timers makes the next Update sweep and send a hello or world message
    /// immediately.
    /// </summary>
    internal static void OnLevelReady(string scene) { _scene = scene ?? ""; ResetWorld(); _nextHello = _nextSweep = 0; }
    /// <summary>
    /// While _scene is empty, SpawnDenial tells the player to wait for the level.
    /// </summary>
    internal static void OnLevelLoading(LevelInfo _) { _scene = ""; ResetWorld(); }
    internal static void Shutdown()
    {
        _registry?.CancelAll();
        foreach (var old in Retired) old.CancelAll();
        DisposeBindings();
        HandheldNetwork.Shutdown();
    }
    private static void DisposeBindings()
    {
        foreach (var flag in Bound.Values) flag.Dispose();
        Bound.Clear();
    }
    /// <summary>
    /// Ends the current world by cancelling the registry, moving it to Retired, and clearing
    /// bindings and per-player data. Only the authority starts a new world. A client keeps epoch 0
    /// until a host world message supplies one.
    /// </summary>
    private static void ResetWorld()
    {
        if (_registry != null) { _registry.CancelAll(); Retired.Add(_registry); }
        _registry = null;
        DisposeBindings();
        Ready.Clear();
        AbsentSince.Clear();
        RequestsAt.Clear();
        HandheldNetwork.ResetPermits();
        _epoch = 0;
        Replica.Reset(0);
        _pendingRequest = 0;
        _nextSnapshot = 0;
        if (_authority)
        {
            if (_network) HandheldNetwork.CleanupManaged();
            // UTC ticks increase over time, so a newer world normally has a larger epoch, which
            // clients need to accept it.
            _epoch = DateTime.UtcNow.Ticks;
            _registry = new FlagRegistry(_epoch, _scene, new Spawner(), () => Now);
            var owning = _registry;
            // The handler captures its own registry. If that registry has been replaced but still
            // tracks entities, it is put back into Retired. Publish then drops its states because
            // their epoch no longer matches.
            owning.Changed += state =>
            {
                if (!ReferenceEquals(owning, _registry) && owning.HasTrackedEntities && !Retired.Contains(owning))
                    Retired.Add(owning);
                Publish(state);
            };
        }
    }
    /// <summary>
    /// Per frame: run completions, detect role changes, drain messages, tick registries and flags.
    /// Every 0.25 seconds it also reconciles bindings, reports gauges, and exchanges hello or world
    /// messages.
    /// </summary>
    internal static void Update()
    {
        while (Completions.TryDequeue(out var action))
        {
            try { action(); } catch (Exception ex) { MelonLogger.Warning($"[Handheld] Completion: {ex.Message}"); }
        }
        bool connected = HandheldNetwork.Connected;
        ulong host = connected ? HandheldNetwork.Host : LocalId;
        // Offline means authority. Online, authority requires a known host id that equals the
        // local id; an unknown host of 0 makes this side a client.
        bool authority = !connected || (host != 0 && host == LocalId);
        // A change in connection, host or role rebuilds the world, so state from the previous role
        // is never reused.
        if (connected != _network || host != _host || authority != _authority)
        {
            _network = connected;
            _host = host;
            _authority = authority;
            ResetWorld();
        }
        if (_network && !_networkReady && Now >= _nextNetworkTry)
        {
            _nextNetworkTry = Now + 10;
            try { _networkReady = HandheldNetwork.Initialize(); }
            catch (Exception ex) { MelonLogger.Warning($"[Handheld] Fusion support unavailable: {ex.Message}"); }
        }
        // Turning flags back on triggers an immediate hello.
        if (!_wasEnabled && Enabled) _nextHello = 0;
        if (_wasEnabled && (!Enabled || !GalriBexRuntime.ModEnabled)) Cleanup();
        _wasEnabled = Enabled && GalriBexRuntime.ModEnabled;
        // The counter is checked before TryDequeue, so hitting the 32-message cap never drops a
        // dequeued message.
        for (int consumed = 0; consumed++ < 32 && Inbox.TryDequeue(out var message);)
            Receive(message.Sender, message.Host, message.Text);
        _registry?.Tick();
        // Iterates backwards so that finished registries can be removed during the loop.
        for (int i = Retired.Count - 1; i >= 0; i--)
        {
            Retired[i].Tick();
            if (!Retired[i].HasTrackedEntities) Retired.RemoveAt(i);
        }
        foreach (var flag in Bound.Values) if (flag.Alive) flag.Update();
        if (Now < _nextSweep) return;
        _nextSweep = Now + .25;
        ReconcileBindings();
        PerformanceDiagnostics.Gauge("handheld.bound", Bound.Count);
        PerformanceDiagnostics.Gauge("handheld.inbox", Inbox.Count);
        int present = 0, pending = 0;
        foreach (var state in _authority ? _registry!.States : Replica.States)
            if (state.Phase == FlagPhase.Present) present++; else if (state.Phase != FlagPhase.Absent) pending++;
        PerformanceDiagnostics.Gauge("handheld.present", present);
        PerformanceDiagnostics.Gauge("handheld.pending", pending);
        // Present flags with no local object. For example, 3 present and 1 bound gives 2; the
        // value never goes below 0.
        PerformanceDiagnostics.Gauge("handheld.unresolved_bindings", Math.Max(0, present - Bound.Count));
        // Every 2 seconds the authority announces its world. A client says hello and sends its
        // asset hash only when the asset is actually loaded.
        if (_network && Now >= _nextHello)
        {
            _nextHello = Now + 2;
            if (_authority) BroadcastWorld();
            else Send(new FlagWire { Kind = "hello", Scene = _scene, Asset = AssetReady() ? _assetHash : "", Enabled = Enabled });
        }
        if (_authority)
        {
            CheckLobby();
            // A full resend every 4 seconds of the world and every state lets clients recover from
            // missed messages.
            if (Now >= _nextSnapshot)
            {
                _nextSnapshot = Now + 4;
                BroadcastWorld();
                foreach (var state in _registry!.States) Publish(state);
            }
        }
        HandheldBoneMenu.Refresh();
    }
    private static bool AssetReady()
    {
        // Needs both a verified hash and the crate present in the warehouse. Any exception counts
        // as not ready.
        try { return _assetHash.Length > 0 && AssetWarehouse.Instance != null && AssetWarehouse.Instance.HasCrate(new Barcode(Barcode)); }
        catch { return false; }
    }
    /// <summary>
    /// Checks the installed pallet folder against the embedded asset manifest. On failure it clears
    /// the hash, which blocks spawning with a repair message, and flags the required assets as
    /// missing.
    /// </summary>
    private static void VerifyInstallation()
    {
        try
        {
            string palletDir = Path.Combine(GalriBexAssetModule.ContentModsDirectory, Pallet);
            using var stream = typeof(MilsimHandheldFlags).Assembly.GetManifestResourceStream(
                "DalvoRo.Resources.handheld-assets.json")!;
            _assetHash = HandheldAssetVerifier.Verify(palletDir, stream);
            _assetReason = "Waiting for the flag asset to load";
        }
        catch (Exception ex)
        {
            _assetHash = "";
            _assetReason = "Grabbable flag assets need repair. Enable automatic asset downloads, then restart when prompted";
            MelonLogger.Warning($"[Handheld] Flag asset verification failed: {ex.Message}");
            GalriBexAssetModule.RequiredAssetsMissing();
        }
    }
    private static void Send(FlagWire wire, bool host = false)
    {
        // Every outgoing message carries the current epoch. Nothing is sent unless the network is
        // connected and initialized.
        wire.Epoch = _epoch;
        if (_network && _networkReady) HandheldNetwork.Send(JsonSerializer.Serialize(wire, Json), host);
    }
    private static void BroadcastWorld()
    {
        if (!_authority) return;
        Send(new FlagWire { Kind = "world", Scene = _scene, Enabled = Enabled && GalriBexRuntime.ModEnabled, Asset = _assetHash, Reason = _lobbyReason }, true);
    }
    /// <summary>
    /// Ignores states from other epochs. When the state answers the local player's own request, or
    /// a later one, a Present or Absent phase clears the pending request and records its latency.
    /// </summary>
    private static void Publish(FlagState state)
    {
        if (state.Epoch != _epoch) return;
        if (state.Creator == LocalId && state.Request >= _pendingRequest)
        {
            if (_pendingRequest > 0 && (state.Phase == FlagPhase.Present || state.Phase == FlagPhase.Absent))
                PerformanceDiagnostics.Gauge("handheld.last_request_ms", (Now - _pendingAt) * 1000);
            if (state.Phase == FlagPhase.Present || state.Phase == FlagPhase.Absent) _pendingRequest = 0;
        }
        Send(new FlagWire { Kind = "state", Scene = _scene, State = state }, true);
    }
    private static void Receive(ulong sender, bool fromHost, string text)
    {
        try
        {
            var wire = JsonSerializer.Deserialize<FlagWire>(text, Json);
            // Messages for another scene, or with an oversized scene name, are dropped.
            if (wire == null || wire.Scene != _scene || wire.Scene.Length > 256) return;
            if (fromHost)
            {
                // Host messages are only accepted by a client, and only from the current host.
                if (_authority || sender != _host) return;
                // A world message with an older epoch is ignored. A newer epoch discards bindings
                // and resets the replica. The same epoch only refreshes the host's enabled flag
                // and reason.
                if (wire.Kind == "world" && wire.Epoch > 0 && wire.Epoch >= _epoch)
                {
                    if (wire.Epoch != _epoch)
                    {
                        DisposeBindings();
                        _epoch = wire.Epoch;
                        Replica.Reset(_epoch);
                        _pendingRequest = 0;
                    }
                    _hostEnabled = wire.Enabled;
                    _lobbyReason = wire.Reason ?? "";
                    // A host asset hash that differs from the local one overrides the host's
                    // reason, which blocks spawning through SpawnDenial.
                    if (wire.Asset != _assetHash) _lobbyReason = "Host uses different flag assets";
                }
                else if (wire.Kind == "state" && wire.Epoch == _epoch && ValidState(wire.State))
                {
                    // When the replica accepts a state for the local player's current request, the
                    // request is finished and the host's reason becomes the feedback text.
                    if (Replica.Apply(wire.State!) && wire.State!.Creator == LocalId && wire.State.Request >= _pendingRequest)
                    {
                        _pendingRequest = 0;
                        _feedback = wire.State.Reason;
                    }
                }
                return;
            }
            // From here on the message is a client request, which only a networked authority
            // handles. Sender 0 is refused.
            if (!_authority || !_network || sender == 0) return;
            // Rate limit per sender. For example, a message 50 ms after the last accepted one is
            // counted as rejected and dropped.
            if (RequestsAt.TryGetValue(sender, out double last) && Now - last < .1) { CountRejected(); return; }
            // The sender must be in the lobby roster. The rate-limit timestamp is only stored
            // after this check passes.
            if (!FusionSyncCompat.TryEnumerateLobbyPlayers(out IReadOnlyList<FusionLobbyPlayer>? lobby) || !lobby.Any(p => p.PlatformId == sender)) return;
            RequestsAt[sender] = Now;
            // A hello records the sender's asset hash (empty if it has flags disabled), re-checks
            // the lobby, and answers with the world and every state.
            if (wire.Kind == "hello") { Ready[sender] = (wire.Enabled ? wire.Asset ?? "" : "", Now); CheckLobby(); BroadcastWorld(); foreach (var state in _registry!.States) Publish(state); return; }
            // Every other kind needs the current epoch and a positive request id.
            if (wire.Epoch != _epoch || wire.Request <= 0) return;
            if (wire.Kind == "delete") _registry!.Delete(sender, wire.Request, _epoch);
            else if (wire.Kind == "spawn")
            {
                if (!FlagDesign.ValidScale(wire.Scale) || wire.Selection == null || wire.Selection.Length > 80
                    || !MilsimFlags.IsKnownCode(wire.Selection))
                { CountRejected(); return; }
                // The denial is worked out on the authority for the requesting sender and handed
                // to the registry together with the design.
                _registry!.Spawn(sender, wire.Request, _epoch, Design(sender, wire.Selection, wire.Scale), SpawnDenial(sender));
            }
            else if (wire.Kind == "check") { _registry!.Reconcile(sender, wire.Request, _epoch); BroadcastWorld(); }
        }
        catch { CountRejected(); }
    }
    /// <summary>
    /// Bounds every string in a host state before the replica stores it. Null fields or oversized
    /// values reject the whole state.
    /// </summary>
    private static bool ValidState(FlagState? state) => state != null && state.Scene == _scene
        && state.Instance != null && state.Instance.Length <= 32 && state.Reason != null && state.Reason.Length <= 180
        && state.Design != null && state.Design.Faction != null && state.Design.Faction.Length <= 80
        && state.Design.Code != null && state.Design.Code.Length <= 80 && state.Design.Tag != null
        && state.Design.Tag!.Length <= 12 && state.Design.Color != null && state.Design.Color.Length <= 8
        && FlagDesign.ValidScale(state.Design.Scale);
    /// <summary>
    /// Only the normalized code and the scale come from the request. An unknown code becomes empty,
    /// and the tag is the upper-cased code only when it is 12 characters or fewer.
    /// </summary>
    private static FlagDesign Design(ulong creator, string selection, float scale)
    {
        string normalized = MilsimFlags.NormalizeCode(selection);
        if (!MilsimFlags.IsKnownCode(normalized)) normalized = "";
        return new FlagDesign { Faction = "", Code = normalized, Scale = scale,
            Color = "FFFFFF", Tag = normalized.Length <= 12 ? normalized.ToUpperInvariant() : "" };
    }
    /// <summary>
    /// Recomputes _lobbyReason, the set of live ids and the absence timers, then prunes data for
    /// players who left.
    /// </summary>
    private static void CheckLobby()
    {
        _lobbyReason = "";
        if (!_network) return;
        if (!FusionSyncCompat.TryEnumerateLobbyPlayers(out IReadOnlyList<FusionLobbyPlayer>? players) || players.Count == 0)
        { _lobbyReason = "Waiting for the lobby roster"; return; }
        Live.Clear(); Live.Add(LocalId);
        foreach (var player in players)
        {
            Live.Add(player.PlatformId);
            // A player blocks spawning when its hello is missing, older than 8 seconds, empty, or
            // reports a different asset hash.
            if (player.PlatformId != LocalId && (!Ready.TryGetValue(player.PlatformId, out var rec)
                || Now - rec.At > 8 || rec.Hash != _assetHash || rec.Hash.Length == 0))
                _lobbyReason = "Every player needs matching GalriBex flag assets and code";
        }
        foreach (var flag in _registry!.States)
        {
            if (Live.Contains(flag.Creator)) { AbsentSince.Remove(flag.Creator); continue; }
            // The first sighting only starts the timer; cancellation waits until the creator has
            // been gone for 6 seconds.
            if (!AbsentSince.TryGetValue(flag.Creator, out double since)) { AbsentSince[flag.Creator] = Now; continue; }
            if (Now - since >= 6) _registry.CancelCreator(flag.Creator);
        }
        // Copies the keys first because entries are removed inside the loop.
        foreach (var id in Ready.Keys.Where(id => !Live.Contains(id)).ToArray())
        {
            Ready.Remove(id);
            RequestsAt.Remove(id);
        }
        // Iterates over a copy because ForgetAbsent is called from inside the loop.
        foreach (var flag in _registry.States.ToArray())
            if (flag.Phase == FlagPhase.Absent && !Live.Contains(flag.Creator)
                && AbsentSince.TryGetValue(flag.Creator, out double since) && Now - since >= 6)
                _registry.ForgetAbsent(flag.Creator);
    }
    /// <summary>
    /// Returns the first reason that blocks a spawn for this creator, in a fixed order; an empty
    /// string means spawning is allowed. On the authority it re-checks the lobby first so
    /// _lobbyReason is current.
    /// </summary>
    internal static string SpawnDenial(ulong creator)
    {
        if (!HandheldNetwork.Connected) return "Join a Fusion lobby to spawn a grabbable flag";
        if (GalriBexRuntime.IsSingleplayerMode)
            return "Switch Session Mode to Multiplayer to spawn a flag in this Fusion lobby";
        if (_authority && _registry != null) CheckLobby();
        if (!GalriBexRuntime.ModEnabled) return "GalriBex is off";
        if (_scene.Length == 0) return "Wait for the level to load";
        // A client also respects the host's enabled setting from the last world message.
        if (!Enabled || (!_authority && !_hostEnabled)) return "Handheld flags are disabled";
        if (!AssetReady())
        {
            // The hint to enable downloads appears only when there is no verified hash and
            // auto-download is off.
            if (_assetHash.Length <= 0 && !GalriBexAssetModule.Enabled)
                return "Enable GalriBex asset auto-download in settings";
            return _assetReason;
        }
        // An epoch of 0 means a client has not received a world message yet.
        if (!_network || !FusionSyncModule.NetworkActive || !_networkReady || _epoch == 0)
            return "Waiting for compatible Fusion flag support";
        if (_lobbyReason.Length > 0) return _lobbyReason;
        if (!MilsimModule.CanSpawnHandheld(creator, out string moduleDenial)) return moduleDenial;
        // TryPlacement reads the physics rig's head, so a rig without one blocks spawning.
        if (!TryRig(creator, out RigManager? rig) || !rig!.physicsRig || !((Rig)rig.physicsRig).m_head)
            return "Wait for your physical rig";
        return "";
    }
    /// <summary>
    /// Finds the local rig directly, or a remote rig by matching platform id against the Fusion
    /// peers. The result depends on the rig object's Unity truthiness.
    /// </summary>
    private static bool TryRig(ulong creator, out RigManager? rig)
    {
        rig = null;
        if (creator == LocalId) rig = Player.RigManager;
        else foreach (var peer in FusionSyncModule.Peers)
            if (peer.PlatformId == creator) { FusionSyncCompat.TryGetRemoteRig(peer.SmallId, out rig); break; }
        return rig;
    }
    /// <summary>
    /// Shows the local player's flag from the registry or the replica. A pending request overrides
    /// the phase and becomes Unknown after 10 seconds without an answer.
    /// </summary>
    internal static UiHandheldFlagSnapshot Snapshot()
    {
        var state = _authority ? _registry?.Get(LocalId) : Replica.Get(LocalId);
        var phase = _pendingRequest > 0 ? (Now - _pendingAt >= 10 ? FlagPhase.Unknown : _pendingPhase) : state?.Phase ?? FlagPhase.Absent;
        // A denial is only worked out while no flag exists, because it only governs spawning.
        string denial = phase == FlagPhase.Absent ? SpawnDenial(LocalId) : "";
        return new UiHandheldFlagSnapshot { Phase = phase.ToString(), Status = denial.Length > 0 ? denial : state?.Reason ?? _feedback,
            Enabled = Enabled, CanSpawn = phase == FlagPhase.Absent && denial.Length == 0,
            CanDelete = phase == FlagPhase.Present, CanChangeEnabled = _authority };
    }
    /// <summary>
    /// Validates through Snapshot, then gives the request a new id and either applies it to the
    /// local registry or sends it to the host. Returns false with a reason when blocked.
    /// </summary>
    internal static bool Request(bool delete, out string result)
    {
        FlagDesign? desiredDesign = null;
        string denial = "", desiredSelection = PlayerFlags.LocalFlagCode;
        long own;
        try
        {
            var snapshot = Snapshot();
            if (delete ? !snapshot.CanDelete : !snapshot.CanSpawn)
            { string blocked = snapshot.Status.Length > 0 ? snapshot.Status : "Checking flag…"; _feedback = blocked; result = blocked;
                MelonLogger.Msg($"[Handheld] {(delete ? "Delete" : "Spawn")} blocked: {result}"); return false; }
            // On the authority the design and denial are built inside the try, so a failure is
            // reported instead of thrown.
            if (_authority && !delete)
            {
                desiredDesign = Design(LocalId, desiredSelection, SpawnScale);
                denial = SpawnDenial(LocalId);
            }
        }
        catch (Exception ex) { result = _feedback = "Flag request could not be prepared; try again"; MelonLogger.Warning($"[Handheld] Request preparation failed: {ex}"); return false; }
        // Ids only increase, so an answer to an older request cannot clear a newer pending one.
        own = ++_request; _pendingRequest = own; _pendingPhase = delete ? FlagPhase.Deleting : FlagPhase.Spawning; _pendingAt = Now;
        if (_authority)
        {
            if (delete) _registry!.Delete(LocalId, own, _epoch);
            else _registry!.Spawn(LocalId, own, _epoch, desiredDesign!, denial);
        }
        else Send(new FlagWire { Kind = delete ? "delete" : "spawn", Scene = _scene, Request = own,
            Selection = desiredSelection, Scale = SpawnScale });
        result = delete ? "Deleting…" : "Spawning…";
        return true;
    }
    internal static void SetEnabled(bool enabled)
    {
        // Only the authority can change the setting. Disabling cancels flags, and the broadcast
        // updates the clients' _hostEnabled.
        if (!_authority || _enabledPref == null) return;
        _enabledPref.Value = enabled; MelonPreferences.Save();
        if (!enabled) Cleanup();
        BroadcastWorld();
    }
    internal static void Cleanup() { if (_authority) _registry?.CancelAll(); }
    private static void ReconcileBindings()
    {
        // Clients bind each Present replica state to its networked object once HandheldNetwork can
        // find it.
        if (!_authority) foreach (var state in Replica.States)
            if (state.Phase == FlagPhase.Present && state.EntityId.HasValue && !Bound.ContainsKey(state.Instance))
            {
                var go = HandheldNetwork.Find(state.EntityId.Value, state.NativeToken, out var alive, out var destroy);
                if (go) Bound[state.Instance] = new NativeFlag(go, state, alive, destroy);
            }
        // An unanswered request is re-checked with the host after 10 seconds. Resends are limited
        // to the 0.3 seconds before each scheduled hello, so they happen about once per 2-second
        // cycle instead of on every sweep.
        if (!_authority && _pendingRequest > 0 && Now - _pendingAt >= 10 && Now >= _nextHello - .3)
            Send(new FlagWire { Kind = "check", Scene = _scene, Request = _pendingRequest });
        // Drops bindings whose object is gone, or whose creator's current state is missing, absent
        // or for another instance.
        foreach (var kv in Bound.ToArray())
        {
            var current = _authority ? _registry?.Get(kv.Value.Creator) : Replica.Get(kv.Value.Creator);
            if (!kv.Value.Alive || current == null || current.Instance != kv.Key || current.Phase == FlagPhase.Absent)
            { kv.Value.Dispose(); Bound.Remove(kv.Key); }
        }
    }
    /// <summary>
    /// Tries five box positions 0.35 below the head. Candidates 0 to 2 are 0.8 ahead at sideways
    /// offsets of -0.28, 0 and +0.28. Candidates 3 and 4 are 0.95 ahead at -0.28 and 0. A candidate
    /// is skipped if it is not finite, if the line from the head to it is blocked, or if the box
    /// overlaps any collider.
    /// </summary>
    private static bool TryPlacement(RigManager rig, out Vector3 position, out Quaternion rotation)
    {
        position = default; rotation = Quaternion.identity;
        Transform head = rig.physicsRig.m_head.transform;
        Vector3 ahead = Vector3.ProjectOnPlane(head.forward, Vector3.up).normalized;
        // normalized yields zero when the head looks straight up or down, so world forward is used
        // then.
        if (ahead.sqrMagnitude < .5f) ahead = Vector3.forward;
        Vector3 right = Vector3.Cross(Vector3.up, ahead);
        rotation = Quaternion.LookRotation(ahead);
        for (int i = 0; i < 5; i++)
        {
            Vector3 candidate = head.position + ahead * (.8f + .15f * (i / 3))
                - Vector3.up * .35f + right * ((i % 3 - 1) * .28f);
            if (!Finite(candidate) || Physics.Linecast(head.position, candidate, -1, QueryTriggerInteraction.Ignore)
                || Physics.OverlapBoxNonAlloc(candidate, new(.49f, .34f, .09f), PlacementHits,
                    rotation, -1, QueryTriggerInteraction.Ignore) != 0) continue;
            // The returned spawn point is shifted 0.45 to the left of the tested box centre and
            // 0.3 up.
            position = candidate - right * .45f + Vector3.up * .3f;
            return true;
        }
        _feedback = "No clear space nearby for the flag";
        return false;
    }
    /// <summary>
    /// Rejects NaN, infinity, and points 4000 units or more from the origin.
    /// </summary>
    internal static bool Finite(Vector3 p) => float.IsFinite(p.x) && float.IsFinite(p.y) && float.IsFinite(p.z) && p.sqrMagnitude < 4000f * 4000f;
    /// <summary>
    /// Spawner is what the registry calls: Check reuses SpawnDenial, and Spawn places the flag and
    /// reports the entity, or null, through completed.
    /// </summary>
    private sealed class Spawner : IFlagSpawner
    {
        public string Check(ulong creator, FlagDesign design) => SpawnDenial(creator);
        public void Spawn(FlagState reservation, Action<IFlagEntity?> completed)
        {
            if (!TryRig(reservation.Creator, out var rig) || !TryPlacement(rig!, out var position, out var rotation))
            { completed(null); return; }
            // Routes every spawn result through CompleteOnMain, so Bound and the registry are only
            // touched on the main thread. An invalid flag is despawned but still reported.
            void evt(GameObject? go, int? id, Func<bool> alive, Action destroy) => CompleteOnMain(() =>
            {
                if (!go) { completed(null); return; }
                var flag = new NativeFlag(go, reservation, alive, destroy, id);
                if (!flag.Valid) { flag.Despawn(); completed(flag); return; }
                Bound[reservation.Instance] = flag;
                completed(flag);
            });
            if (_network)
            {
                // When networked, HandheldNetwork creates the object, keyed by the reservation's
                // instance.
                HandheldNetwork.Spawn(reservation.Instance, position, rotation, evt);
                return;
            }
            // Offline path: registers and spawns the crate locally through the asset spawner.
            var spawnable = new Spawnable { crateRef = new SpawnableCrateReference(Barcode) };
            AssetSpawner.Register(spawnable);
            // The guard expects one local spawn; Forget undoes that when the spawn returns nothing
            // or throws.
            HandheldLocalGuard.Expect();
            try
            {
                AssetSpawner.Spawn(spawnable, position, rotation, null, null, false, null,
                    (Il2CppSystem.Action<GameObject>)new Action<GameObject>(go =>
                    {
                        if (!go) { HandheldLocalGuard.Forget(); evt(null, null, null!, null!); return; }
                        var lease = HandheldPoolLease.Capture(go);
                        // Both the alive check and the despawn action require the captured lease
                        // to report Live and the object to still exist.
                        evt(go, null, () => lease.Live && go, () => { if (lease.Live && go) go.GetComponent<Poolee>()?.Despawn(); });
                    }), null);
            }
            catch { HandheldLocalGuard.Forget(); throw; }
        }
    }
}
