/*
 * Keeps wall damage in step from the host to clients over Fusion module messages.
 * GalriBexWallStateHandler checks each message's size, sender and field bounds, then hands it to
 * WallFusion.Receive, which queues it for WallFusion.Update to drain each tick. A client sends a
 * hello (operation 0) with a nonce and its layout every 2 s. The host records the client as a
 * member, answers with a welcome (1) that echoes the nonce, and broadcasts updates (2) when its
 * damage revision advances. WallSnapshotState decodes payloads and orders epochs and revisions on
 * the client, and WallNetwork gates every call on Fusion being available.
 */
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using LabFusion.Scene;
using GalriBex.Milsim;
using DalvoRo.Modules.Diagnostics;
using System;
using System.Collections.Generic;

namespace DalvoRo.Modules.FusionSync
{
    /// <summary>
    /// Serialize writes the fields in a fixed order, so both peers must keep that order.
    /// </summary>
    public struct GalriBexWallStateData : INetSerializable
    {
        public int Version;
        /// <summary>
        /// 0 is a client hello, 1 is the host's welcome answering a hello, and 2 is a host
        /// broadcast.
        /// </summary>
        public byte Operation;
        public int Cells;
        /// <summary>
        /// The host's counter, raised each time the driver's StateRevision changes.
        /// </summary>
        public long Revision;
        /// <summary>
        /// Epoch is a 32-character "N" GUID the host picks per binding, Nonce is the client's
        /// pending hello GUID, Layout is 64 hex characters, and Payload is the Base64 damage
        /// bitmap.
        /// </summary>
        public string Level, Epoch, Nonce, Layout, Payload;
        public int? GetSize() => null;
        public void Serialize(INetSerializer serializer)
        {
            serializer.SerializeValue(ref Version);
            serializer.SerializeValue(ref Operation);
            serializer.SerializeValue(ref Cells);
            serializer.SerializeValue(ref Revision);
            serializer.SerializeValue(ref Level);
            serializer.SerializeValue(ref Epoch);
            serializer.SerializeValue(ref Nonce);
            serializer.SerializeValue(ref Layout);
            serializer.SerializeValue(ref Payload);
        }
    }

    public sealed class GalriBexWallStateHandler : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            try
            {
                if (received.Bytes == null || received.Bytes.Length > 8192) return;
                // The host accepts any authoritative sender; a client accepts only the host.
                bool resolved = NetworkInfo.IsHost
                    ? FusionMessageIdentity.TryResolveAuthoritativeSender(received, out _, out _)
                    : FusionMessageIdentity.TryResolveAuthoritativeHost(received, out _, out _);
                if (!resolved) return;
                var d = received.ReadData<GalriBexWallStateData>();
                // The 2732-character cap fits the largest bitmap: 16384 cells give 2048 bytes, and
                // Base64 turns those into 4 × 683 = 2732 characters.
                if (d.Version != 1 || d.Operation > 2 || d.Cells < 0 || d.Cells > WallSnapshotState.MaximumCells ||
                    d.Revision < 0 || (d.Level?.Length ?? 0) > 256 || (d.Epoch?.Length ?? 0) > 32 ||
                    (d.Nonce?.Length ?? 0) > 32 || (d.Layout?.Length ?? 0) > 64 || (d.Payload?.Length ?? 0) > 2732)
                    return;
                WallFusion.Receive(PlayerIDManager.GetPlayerID(received.Sender!.Value), d);
            }
            catch (Exception exception)
            {
                // Any exception while reading or validating drops the message with a warning.
                DiagnosticLog.Warning("Walls", "receive", "WALL_STATE_REJECTED",
                    "result=discarded", exception);
            }
        }
    }

    internal static class WallFusion
    {
        /// <summary>
        /// Connection detects when a SmallID has been reused by a new player; Seen is the time of
        /// the last accepted hello.
        /// </summary>
        sealed class Member { internal PlayerID Connection; internal float Seen; }
        static readonly Dictionary<byte, Member> Members = new Dictionary<byte, Member>();
        static readonly Queue<(PlayerID Sender, GalriBexWallStateData Data)> Inbox = new Queue<(PlayerID, GalriBexWallStateData)>();
        static readonly WallSnapshotState Receiver = new WallSnapshotState();
        static readonly List<byte> Expired = new List<byte>();
        static PlayerID _local, _host; static object _registry;
        static string _level = "", _epoch = "", _nonce = "", _payload = "";
        /// <summary>
        /// _binding mirrors the driver's BindingGeneration; _driverRevision is the last
        /// StateRevision captured; _sentRevision is the last _revision broadcast.
        /// </summary>
        static int _binding = -1; static long _driverRevision = -1, _revision, _sentRevision = -1;
        static bool _registered;
        static float _nextHello, _nextBroadcast;

        /// <summary>
        /// A PlayerID also counts as gone once the manager returns a different object for its
        /// SmallID.
        /// </summary>
        static bool Live(PlayerID id) => !PlayerID.IsNullOrInvalid(id) && ReferenceEquals(PlayerIDManager.GetPlayerID(id.SmallID), id);
        internal static bool Remote => FusionSyncModule.NetworkActive && NetworkInfo.HasServer && !NetworkInfo.IsHost;
        /// <summary>
        /// Clients always get false. On the host, every other live player must be a member with the
        /// same connection object and a hello within the last 8 s; with no other players it returns
        /// true.
        /// </summary>
        internal static bool AllPeersReady()
        {
            if (!_registered || !NetworkInfo.HasServer || !FusionSyncModule.NetworkSendReady) return false;
            if (!NetworkInfo.IsHost) return false;
            for (int i = 0; i <= byte.MaxValue; i++)
            {
                PlayerID id = PlayerIDManager.GetPlayerID((byte)i);
                if (!Live(id) || id.IsMe) continue;
                if (!Members.TryGetValue((byte)i, out var member) || !ReferenceEquals(member.Connection, id) ||
                    GalriBexClock.Unscaled - member.Seen > 8f) return false;
            }
            return true;
        }

        internal static void Init()
        {
            // Registers only when no handler of this type exists yet, so repeated Init calls
            // register once.
            if (ModuleMessageManager.GetHandlerByType(typeof(GalriBexWallStateHandler)) == null)
                ModuleMessageManager.RegisterHandler<GalriBexWallStateHandler>();
            _registered = true;
        }

        /// <summary>
        /// With restore, the driver's damage is reset only if a session was bound or a snapshot
        /// applied; Update's rebinding path passes false and keeps the damage.
        /// </summary>
        internal static void Reset(bool restore)
        {
            if (restore && (_local != null || Receiver.Ready))
                WarWallFxDriver.ResetDamage();
            _host = null; _local = null; _registry = null; _level = _epoch = _nonce = _payload = ""; _binding = -1;
            _driverRevision = _sentRevision = -1; _revision = 0; _nextHello = _nextBroadcast = 0;
            Members.Clear(); Inbox.Clear(); Receiver.Reset();
        }

        internal static void Receive(PlayerID sender, GalriBexWallStateData data)
        {
            if (!_registered || !Live(sender) || sender.IsMe || Inbox.Count >= 128) return;
            // The host takes only hellos; a client takes only operations 1 and 2, and only from
            // the current host.
            if (NetworkInfo.IsHost ? data.Operation != 0 : data.Operation == 0 || !ReferenceEquals(sender, PlayerIDManager.GetHostID())) return;
            Inbox.Enqueue((sender, data));
        }

        internal static void Update()
        {
            if (!_registered) return;
            if (!FusionSyncModule.NetworkActive || !NetworkInfo.HasServer || FusionSceneManager.IsLoading())
            { if (_local != null) Reset(true); return; }
            PlayerID local = PlayerIDManager.LocalID, host = PlayerIDManager.GetHostID();
            if (!Live(local) || !Live(host)) { Reset(true); return; }
            string level = FusionSceneManager.Barcode ?? "";
            object registry = NetworkEntityManager.IDManager.RegisteredEntities;
            // A change of local or host player, entity registry, level barcode or binding
            // generation starts a new session. The host then picks a new epoch, so clients treat
            // its next welcome as a new snapshot.
            if (!ReferenceEquals(local, _local) || !ReferenceEquals(host, _host) || !ReferenceEquals(registry, _registry) ||
                _level != level || _binding != WarWallFxDriver.BindingGeneration)
            {
                Reset(false); _local = local; _host = host; _registry = registry; _level = level; _binding = WarWallFxDriver.BindingGeneration;
                if (NetworkInfo.IsHost) _epoch = Guid.NewGuid().ToString("N");
            }
            // Until the driver has a valid layout, nothing is sent and queued packets wait.
            if (!FusionSyncModule.NetworkSendReady || WarWallFxDriver.CellCount <= 0 || WarWallFxDriver.CellCount > WallSnapshotState.MaximumCells || WarWallFxDriver.LayoutKey.Length != 64) return;
            float now = GalriBexClock.Unscaled;
            // After a reset _driverRevision is -1, so the next tick raises _revision to 1 and
            // captures a fresh payload.
            if (NetworkInfo.IsHost && _driverRevision != WarWallFxDriver.StateRevision)
            {
                _driverRevision = WarWallFxDriver.StateRevision; _revision++;
                _payload = Convert.ToBase64String(WarWallFxDriver.CaptureDamage());
            }
            // The same nonce is resent every 2 s until a matching welcome clears it.
            if (!NetworkInfo.IsHost && now >= _nextHello)
            {
                _nextHello = now + 2; if (_nonce.Length == 0) _nonce = Guid.NewGuid().ToString("N");
                Send(new GalriBexWallStateData { Operation = 0, Nonce = _nonce, Layout = WarWallFxDriver.LayoutKey, Cells = WarWallFxDriver.CellCount }, host.SmallID);
            }
            // At most 32 packets are handled per Update; the rest wait for later ticks.
            for (int drained = 32; Inbox.Count > 0 && drained-- > 0;)
            {
                var packet = Inbox.Dequeue(); var data = packet.Data;
                // Packets for another level, such as those queued before a level change, are
                // dropped.
                if (!Live(packet.Sender) || data.Level != _level) continue;
                if (NetworkInfo.IsHost)
                {
                    if (data.Nonce?.Length != 32 || !Guid.TryParseExact(data.Nonce, "N", out _)) continue;
                    if (data.Layout != WarWallFxDriver.LayoutKey || data.Cells != WarWallFxDriver.CellCount)
                    { DiagnosticLog.Warning("Walls", "handshake", "WALL_LAYOUT_MISMATCH", "action=install_matching_map_content", null); continue; }
                    // A hello within 0.5 s of the member's last accepted one gets no new welcome.
                    if (Members.TryGetValue(packet.Sender.SmallID, out var existing) && now - existing.Seen < 0.5f) continue;
                    // Caps membership at 64; existing members can still refresh.
                    if (Members.Count >= 64 && !Members.ContainsKey(packet.Sender.SmallID)) continue;
                    Members[packet.Sender.SmallID] = new Member { Connection = packet.Sender, Seen = now };
                    // The welcome carries the full current payload and echoes the client's nonce.
                    Send(State(1, data.Nonce), packet.Sender.SmallID);
                }
                else
                {
                    bool welcome = data.Operation == 1;
                    // A welcome must echo the outstanding nonce; both welcomes and broadcasts must
                    // then pass CanAccept and Decode.
                    if (!ReferenceEquals(packet.Sender, host) || (welcome && (_nonce.Length == 0 || data.Nonce != _nonce)) ||
                        !Receiver.CanAccept(data.Epoch, data.Revision, welcome) || !WallSnapshotState.Decode(data.Layout, data.Cells, data.Payload, out byte[] bits)) continue;
                    // Only broadcasts after an applied snapshot animate; welcomes and the first
                    // apply change state directly.
                    bool animate = Receiver.Ready && !welcome;
                    if (!WarWallFxDriver.ApplyDamage(data.Layout, data.Cells, bits, animate))
                    { DiagnosticLog.Warning("Walls", "apply", "WALL_LAYOUT_MISMATCH", "action=install_matching_map_content", null); continue; }
                    // Clearing the nonce makes a late duplicate welcome fail the nonce check, and
                    // the next hello picks a new nonce.
                    Receiver.Applied(data.Epoch, data.Revision); if (welcome) _nonce = "";
                }
            }
            if (!NetworkInfo.IsHost) return;
            Expired.Clear();
            // Members are dropped after 8 s without a hello or once their connection is no longer
            // live.
            foreach (var item in Members) if (!Live(item.Value.Connection) || now - item.Value.Seen > 8) Expired.Add(item.Key);
            foreach (byte key in Expired) Members.Remove(key);
            // Broadcasts happen at most every 0.25 s and carry the latest revision, so several
            // driver changes inside that window produce one message.
            if (_revision == _sentRevision || now < _nextBroadcast) return;
            _nextBroadcast = now + 0.25f; _sentRevision = _revision;
            foreach (Member member in Members.Values) Send(State(2, ""), member.Connection.SmallID);
        }

        static GalriBexWallStateData State(byte operation, string nonce) => new GalriBexWallStateData
        { Operation = operation, Epoch = _epoch, Nonce = nonce, Revision = _revision, Layout = WarWallFxDriver.LayoutKey, Cells = WarWallFxDriver.CellCount, Payload = _payload };
        static void Send(GalriBexWallStateData data, byte target)
        {
            // Fills the version, current level and any null strings, then sends reliably to the
            // one SmallID.
            data.Version = 1; data.Level = _level;
            data.Epoch ??= ""; data.Nonce ??= ""; data.Layout ??= ""; data.Payload ??= "";
            MessageRelay.RelayModule<GalriBexWallStateHandler, GalriBexWallStateData>(data, new MessageRoute(target, NetworkChannel.Reliable));
        }
    }

    // Native-thunk isolation keeps mod startup valid when Fusion cannot link.
    internal static class WallNetwork
    {
        /// <summary>
        /// Set only after InitNative returns.
        /// </summary>
        static bool _initialized;
        /// <summary>
        /// Local damage is always allowed offline or without Fusion. In a session it needs Init, a
        /// valid layout and a host whose peers are all ready, so clients never damage locally.
        /// </summary>
        internal static bool CanDamageLocally => !FusionSyncCompat.IsAvailable || !FusionSyncModule.NetworkActive ||
            (_initialized && WarWallFxDriver.CellCount > 0 && WarWallFxDriver.CellCount <= WallSnapshotState.MaximumCells &&
             WarWallFxDriver.LayoutKey.Length == 64 && AllPeersReadyNative());
        internal static bool RemoteAuthority => FusionSyncCompat.IsAvailable && RemoteNative();
        internal static void Init() { if (FusionSyncCompat.IsAvailable) { InitNative(); _initialized = true; } }
        internal static void Update() { if (FusionSyncCompat.IsAvailable) UpdateNative(); }
        internal static void Shutdown() { if (FusionSyncCompat.IsAvailable) ResetNative(); }
        /// <summary>
        /// Each WallFusion reference sits in its own non-inlined method, reached only behind an
        /// IsAvailable check.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static bool RemoteNative() => WallFusion.Remote;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static bool AllPeersReadyNative() => WallFusion.AllPeersReady();
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void InitNative() => WallFusion.Init();
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void UpdateNative() => WallFusion.Update();
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void ResetNative() => WallFusion.Reset(true);
    }

    /// <summary>
    /// Holds the epoch and revision a client last applied, and validates incoming bitmaps.
    /// </summary>
    internal sealed class WallSnapshotState
    {
        internal const int MaximumCells = 16384;
        internal string Epoch { get; private set; } = "";
        internal long Revision { get; private set; } = -1;
        /// <summary>
        /// Ready once a 32-character epoch has been applied.
        /// </summary>
        internal bool Ready => Epoch.Length == 32;
        internal void Reset() { Epoch = ""; Revision = -1; }
        internal static bool Decode(string layout, int cells, string payload, out byte[] bits)
        {
            bits = null;
            if (layout?.Length != 64 || cells <= 0 || cells > MaximumCells || payload == null || payload.Length > 2732) return false;
            // Only lowercase hex digits are allowed.
            foreach (char c in layout) if (!(c is >= '0' and <= '9' or >= 'a' and <= 'f')) return false;
            try { bits = Convert.FromBase64String(payload); } catch (FormatException) { return false; }
            // The byte count must be ceil(cells / 8) and unused high bits must be zero. For
            // example, 10 cells need 2 bytes, and the last byte shifted right by 2 must be 0.
            return bits.Length == (cells + 7) >> 3 && (cells % 8 == 0 || (bits[^1] >> cells % 8) == 0);
        }
        /// <summary>
        /// With epoch E at revision 5, a welcome for E at 5 passes, a broadcast at 5 fails and one
        /// at 6 passes; a welcome with a new epoch passes at any revision. Broadcasts fail until a
        /// welcome has set an epoch.
        /// </summary>
        internal bool CanAccept(string epoch, long revision, bool welcome) =>
            Guid.TryParseExact(epoch, "N", out _) && revision >= 0 &&
            (welcome ? epoch != Epoch || revision >= Revision : epoch == Epoch && revision > Revision);
        internal void Applied(string epoch, long revision) { Epoch = epoch; Revision = revision; }
    }
}
