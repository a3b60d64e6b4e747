/*
 * Shares war terrain VFX events across a LabFusion session, with the host as the only source. A
 * client sends a hello carrying a random nonce every 2 units of the unscaled clock; the host
 * records it as a member and answers with its per-context epoch, which gives the client a lease of
 * 6. The host then applies each accepted impact or explosion locally and sends it encoded to every
 * live member, and clients apply events that match their epoch, level and replay window. Update
 * drives the handshake, inbox draining and member expiry, Receive only queues, and any change of
 * identity, entity registry or level resets all state. WarVfxNetwork is a wrapper that touches the
 * Fusion-dependent class only when Fusion is available.
 */
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using LabFusion.Scene;
using DalvoRo.Modules.Admin;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.Milsim;
using UnityEngine;

namespace DalvoRo.Modules.FusionSync;

internal static class WarVfxFusion
{
    static PlayerID _local, _host; static object _registry; static bool _registered, _ready;
    static float _nextHello, _leaseUntil, _window; static int _impacts, _blasts, _impactBytes, _blastBytes;
    static readonly System.Collections.Generic.Dictionary<byte, Member> Members = new();
    static readonly System.Collections.Generic.Dictionary<byte, float> HelloTimes = new();
    static readonly System.Collections.Generic.Queue<(PlayerID, GalriBexWarVfxData)> Inbox = new();
    static readonly WarVfxReplayWindow Replay = new();
    static readonly System.Collections.Generic.HashSet<ulong> SourceTokens = new();
    static string _level = "", _epoch = "", _nonce = "";
    static long _sequence;

    /// <summary>
    /// CaptureHost holds only on the host while Current holds, whereas SuppressNative holds on both
    /// sides.
    /// </summary>
    internal static bool CaptureHost => Current() && NetworkInfo.IsHost;
    internal static bool SuppressNative => Current();
    static string LevelContext => FusionSceneManager.Barcode + "|" + MilsimModule.SessionMatchId;
    /// <summary>
    /// Checks every cached identity against the live managers by reference, so a replaced PlayerID,
    /// registry or level context turns sharing off until Update captures the new context. The host
    /// also needs network content, and a client needs an unexpired lease.
    /// </summary>
    static bool Current() => _ready && GalriBexRuntime.ModEnabled && !GalriBexRuntime.IsSingleplayerMode &&
        !AccessControlModule.LocalBlocked && FusionSyncModule.NetworkActive && FusionSyncModule.NetworkSendReady &&
        NetworkInfo.HasServer && !FusionSceneManager.IsLoading() && Live(_local) && Live(_host) &&
        ReferenceEquals(_local, PlayerIDManager.LocalID) && ReferenceEquals(_host, PlayerIDManager.GetHostID()) &&
        ReferenceEquals(_registry, NetworkEntityManager.IDManager.RegisteredEntities) && _level == LevelContext &&
        (NetworkInfo.IsHost ? WarTerrainVfx.NetworkContentAvailable : GalriBexClock.Unscaled <= _leaseUntil);

    internal static void Init()
    {
        if (!FusionSyncCompat.IsAvailable) return;
        try { Register(); }
        catch (System.Exception e) { MelonLoader.MelonLogger.Warning("[WarVfxNetwork] Shared identity unavailable: " + e.Message); }
    }
    /// <summary>
    /// Because Register is a separate method that is never inlined, Fusion types are resolved when
    /// Register is compiled, inside Init's try, rather than when Init is.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void Register()
    {
        // The handler is registered only once; a handler that is already registered is kept.
        if (ModuleMessageManager.GetHandlerByType(typeof(GalriBexWarVfxHandler)) == null) ModuleMessageManager.RegisterHandler<GalriBexWarVfxHandler>();
        _registered = true;
    }
    internal static void Reset(string reason)
    {
        _ready = false; _epoch = _nonce = ""; _nextHello = _leaseUntil = 0f; _sequence = 0; _window = 0f; _blastBytes = _impactBytes = _impacts = _blasts = 0; SourceTokens.Clear(); Replay.Reset(""); Members.Clear(); HelloTimes.Clear(); Inbox.Clear(); ExpiredMembers.Clear(); _host = _local = null; _registry = null; _level = "";
    }
    static bool Live(PlayerID player) => !PlayerID.IsNullOrInvalid(player) && ReferenceEquals(PlayerIDManager.GetPlayerID(player.SmallID), player);
    internal static void Receive(PlayerID sender, GalriBexWarVfxData data)
    {
        // Once the inbox holds 256 messages, further ones are dropped until Update drains it.
        if (!_registered || Inbox.Count >= 256 || !Live(sender)) return;
        if (NetworkInfo.IsHost)
        {
            // The host accepts only hellos (Operation 0). It drops hellos from the same SmallID
            // that arrive less than 1 apart, for example keeping 10.0 and dropping 10.5, and
            // tracks at most 64 senders after purging entries older than 6.
            if (data.Operation != 0) return;
            float now = GalriBexClock.Unscaled;
            ExpiredMembers.Clear();
            foreach (var entry in HelloTimes) if (now - entry.Value > 6f) ExpiredMembers.Add(entry.Key);
            foreach (var key in ExpiredMembers) HelloTimes.Remove(key);
            if (HelloTimes.TryGetValue(sender.SmallID, out var previous) && now - previous < 1f) return;
            if (HelloTimes.Count >= 64 && !HelloTimes.ContainsKey(sender.SmallID)) return;
            HelloTimes[sender.SmallID] = now;
        }
        else if (data.Operation == 0 || !ReferenceEquals(sender, PlayerIDManager.GetHostID())) return;
        Inbox.Enqueue((sender, data));
    }
    internal static void Update()
    {
        if (!_registered) return;
        // When sharing becomes inactive, state is reset only if something is pending, so the reset
        // is not repeated every frame.
        if (!GalriBexRuntime.ModEnabled || GalriBexRuntime.IsSingleplayerMode || AccessControlModule.LocalBlocked || !FusionSyncModule.NetworkActive || !NetworkInfo.HasServer || FusionSceneManager.IsLoading()) { if (_ready || Inbox.Count > 0) Reset("inactive"); return; }
        PlayerID local = PlayerIDManager.LocalID, host = PlayerIDManager.GetHostID(); if (NetworkInfo.IsHost && !WarTerrainVfx.NetworkContentAvailable) { if (_local != null || Inbox.Count > 0) Reset("content unavailable"); return; }
        var registry = NetworkEntityManager.IDManager.RegisteredEntities; var level = LevelContext;
        if (!Live(local) || !Live(host)) { Reset("identity"); return; }
        // On a context change, state is reset and the new identities are captured; the host
        // creates a fresh epoch and is ready at once, while a client waits for an acknowledgement.
        if (!ReferenceEquals(_local, local) || !ReferenceEquals(_host, host) || !ReferenceEquals(_registry, registry) || _level != level) { Reset("context"); _local = local; _host = host; _registry = registry; _level = level; if (NetworkInfo.IsHost) { _epoch = Guid.NewGuid().ToString("N"); _ready = true; Replay.Reset(_epoch); } }
        // Makes sure the host has an epoch and is ready even when the context did not change.
        if (NetworkInfo.IsHost && !_ready) { _epoch = Guid.NewGuid().ToString("N"); _ready = true; Replay.Reset(_epoch); }
        if (!FusionSyncModule.NetworkSendReady) return;
        float now = GalriBexClock.Unscaled;
        if (!NetworkInfo.IsHost && now >= _nextHello)
        {
            // The nonce is kept until an acknowledgement clears it, so a late reply to an earlier
            // hello still matches.
            _nextHello = now + 2f; if (_nonce.Length == 0) _nonce = Guid.NewGuid().ToString("N");
            Send(new GalriBexWarVfxData { Operation = 0, Nonce = _nonce }, host.SmallID, true);
        }
        // When the lease runs out, the client stops sharing and notifies WarTerrainVfx of the
        // epoch change.
        if (!NetworkInfo.IsHost && _ready && now > _leaseUntil)
        {
            _ready = false;
            WarTerrainVfx.SharedEpochChanged();
        }
        if (NetworkInfo.IsHost)
        {
            ExpiredMembers.Clear();
            // Members are expired when they are no longer live or were not seen for 6, and their
            // hello throttle entries go with them.
            foreach (var entry in Members) if (!Live(entry.Value.Connection) || now - entry.Value.Seen > 6f) ExpiredMembers.Add(entry.Key);
            foreach (var key in ExpiredMembers) { Members.Remove(key); HelloTimes.Remove(key); }
        }
        // At most 64 messages are handled per Update and the rest wait for later calls; messages
        // tagged with another level are discarded.
        int budget = 64; while (Inbox.Count > 0 && budget-- > 0)
        {
            var (sender, data) = Inbox.Dequeue(); if (!Live(sender) || data.Level != _level) continue;
            if (NetworkInfo.IsHost)
            {
                // A hello needs a 32-character nonce, the length of a Guid in "N" format. New
                // members are capped at 64 while known members may always refresh, and the
                // acknowledgement echoes the nonce so the client can match it.
                if (_ready && data.Operation == 0 && data.Nonce?.Length == 32 && (Members.Count < 64 || Members.ContainsKey(sender.SmallID)))
                {
                    Members[sender.SmallID] = new Member { Connection = sender, Seen = now };
                    Send(new GalriBexWarVfxData { Operation = 1, Epoch = _epoch, Nonce = data.Nonce }, sender.SmallID, true);
                }
            }
            else if (ReferenceEquals(sender, _host))
            {
                // An acknowledgement counts only if it echoes the pending nonce and carries an
                // N-format Guid epoch. A new epoch resets the replay window, the lease is extended
                // by 6, and the nonce is cleared so the next hello gets a fresh one.
                if (data.Operation == 1 && _nonce.Length == 32 && data.Nonce == _nonce && Guid.TryParseExact(data.Epoch, "N", out _))
                {
                    if (_epoch != data.Epoch) { _epoch = data.Epoch; Replay.Reset(_epoch); WarTerrainVfx.SharedEpochChanged(); }
                    _ready = true; _leaseUntil = now + 6f; _nonce = "";
                }
                else if (data.Operation == 2 && _ready && data.Epoch == _epoch && WarVfxSharedEvent.TryDecode(data.Payload, out var decoded) && Replay.Accept(_epoch, decoded.Sequence))
                {
                    PerformanceDiagnostics.Trace("war_vfx", "canonical_received", $"{_epoch} | {decoded.Sequence} | {decoded.Kind} | source {decoded.SourceToken}");
                    WarTerrainVfx.DeliverShared(decoded);
                }
            }
        }
    }
    static void Send(GalriBexWarVfxData data, byte target, bool reliable)
    {
        // Stamps the version and level and replaces null strings with empty ones before the
        // message is relayed.
        data.Version = 1; data.Level = _level; data.Epoch ??= ""; data.Nonce ??= ""; data.Payload ??= "";
        MessageRelay.RelayModule<GalriBexWarVfxHandler, GalriBexWarVfxData>(data, new MessageRoute(target, reliable ? NetworkChannel.Reliable : NetworkChannel.Unreliable));
    }
    internal static void Publish(WarVfxEventKind kind, Vector3 p, Vector3 direction, float strength, byte surface, ulong sourceToken = 0)
    {
        if (!CaptureHost || !FusionSyncModule.NetworkSendReady) return;
        // Counters restart once 1 has passed since the window began, allowing 24 explosions and
        // 240 impacts per window.
        float now = GalriBexClock.Unscaled; if (now - _window >= 1f) { _window = now; _blasts = _impacts = _blastBytes = _impactBytes = 0; }
        bool explosion = kind == WarVfxEventKind.Explosion;
        if (explosion ? _blasts >= 24 : _impacts >= 240)
        {
            PerformanceDiagnostics.Increment("war_vfx.net_budget");
            return;
        }
        int peers = 0; foreach (var member in Members.Values) if (Live(member.Connection) && now - member.Seen < 6f) peers++;
        // Estimated cost is 192 plus the UTF-8 length of the level string, per peer; for example,
        // 3 peers with a 40-byte level cost 3 × 232 = 696 against the 65536 blast or 196608 impact
        // budget.
        int wireBytes = peers * (192 + System.Text.Encoding.UTF8.GetByteCount(_level));
        if (explosion ? _blastBytes + wireBytes > 65536 : _impactBytes + wireBytes > 196608)
        {
            PerformanceDiagnostics.Increment("war_vfx.net_byte_budget");
            return;
        }
        var shared = new WarVfxSharedEvent { Kind = kind, Sequence = ++_sequence, SourceToken = sourceToken, X = p.x, Y = p.y, Z = p.z, NX = direction.x, NY = direction.y, NZ = direction.z, Strength = strength, Surface = surface };
        if (!shared.Valid) return;
        // An explosion's nonzero source token is published once; the set is emptied only by Reset,
        // and at 16384 tokens any new token is refused.
        if (explosion && sourceToken != 0)
        {
            if (SourceTokens.Contains(sourceToken)) return;
            if (SourceTokens.Count >= 16384) { PerformanceDiagnostics.Increment("war_vfx.source_token_capacity"); return; }
            SourceTokens.Add(sourceToken);
        }
        // Counters change only after every check has passed, so rejected events use no budget.
        if (explosion) { _blasts++; _blastBytes += wireBytes; }
        else { _impacts++; _impactBytes += wireBytes; }
        PerformanceDiagnostics.Trace("war_vfx", "canonical_accepted", $"{_epoch} | {shared.Sequence} | {shared.Kind} | source {sourceToken} | peers {peers}");
        // The host applies the event locally before sending; explosions go on the reliable channel
        // and impacts on the unreliable one.
        WarTerrainVfx.DeliverShared(shared);
        var packet = new GalriBexWarVfxData { Operation = 2, Epoch = _epoch, Payload = shared.Encode() };
        foreach (var member in Members.Values) if (Live(member.Connection) && now - member.Seen < 6f) Send(packet, member.Connection.SmallID, explosion);
        PerformanceDiagnostics.Increment("war_vfx.canonical_events");
    }
    sealed class Member { internal PlayerID Connection; internal float Seen; }
    /// <summary>
    /// This scratch list collects keys to remove, because a dictionary cannot be changed while it
    /// is being enumerated.
    /// </summary>
    static readonly System.Collections.Generic.List<byte> ExpiredMembers = new();
}

/// <summary>
/// Each entry point checks FusionSyncCompat.IsAvailable before calling a non-inlined method that
/// references WarVfxFusion, so without Fusion those methods are not compiled and WarVfxFusion is
/// not touched.
/// </summary>
internal static class WarVfxNetwork
{
    internal static bool CaptureHost => FusionSyncCompat.IsAvailable && HostNative();
    internal static bool Shared => FusionSyncCompat.IsAvailable && SharedNative();
    internal static void Init() { if (FusionSyncCompat.IsAvailable) InitNative(); }
    internal static void Update() { if (FusionSyncCompat.IsAvailable) UpdateNative(); }
    internal static void Reset(string reason) { if (FusionSyncCompat.IsAvailable) ResetNative(reason); }
    internal static void Publish(WarVfxEventKind kind, Vector3 p, Vector3 direction, float strength, byte surface, ulong token = 0)
    { if (FusionSyncCompat.IsAvailable) PublishNative(kind, p, direction, strength, surface, token); }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static bool HostNative() => WarVfxFusion.CaptureHost;
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static bool SharedNative() => WarVfxFusion.SuppressNative;
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void InitNative() => WarVfxFusion.Init();
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void UpdateNative() => WarVfxFusion.Update();
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void ResetNative(string reason) => WarVfxFusion.Reset(reason);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void PublishNative(WarVfxEventKind kind, Vector3 p, Vector3 n, float strength, byte surface, ulong token)
    { WarVfxFusion.Publish(kind, p, n, strength, surface, token); }
}
