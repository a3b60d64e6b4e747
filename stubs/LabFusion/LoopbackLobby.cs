// Stands in for the multiplayer library's network layer and lobby: a TCP loopback transport
// between copies of the start on this machine (127.0.0.1), with length-prefixed frames.
//
// Host hooks:
//   LoopbackLobby.Host(port[, lobbyName])  become the lobby host, listening on 127.0.0.1:port.
//   LoopbackLobby.Join(code)               join a lobby; the code is the host's port ("7777") or "127.0.0.1:7777".
//                                          NetworkHelper.JoinServerByCode(code) does the same.
//   LoopbackLobby.Pump()                   call once a frame: handles what arrived since the last call
//                                          (all handlers run on the caller's thread) and sends the local
//                                          player's position.
//   LoopbackLobby.Leave()                  leave or close the lobby.
//   The level comes from the menu library's level hooks (BoneLib.Hooking), or FusionSceneManager.SetLevel.
//   Load this assembly before the mod starts, as the loader does with every mod (the mod looks for it
//   among the loaded assemblies, and the level hooks are followed from then on).
// The local identity is the Steam sign-in stand-in's id (Steamworks.SteamSignIn.Id) and LocalPlayer.Username.
// The host is small id 0; joiners get 1, 2, ... The host relays every message on by its route
// (ToServer, ToClients, ToOtherClients, ToTarget/ToTargets) and stamps the sender's small id and
// platform id from the connection it came on. Every channel is carried reliably.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using LabFusion.Player;
using LabFusion.Network.Serialization;
using LabFusion.Scene;
using LabFusion.Utilities;

namespace LabFusion.Network
{
    public static class LoopbackLobby
    {
        internal sealed class Connection
        {
            internal TcpClient Client;
            internal NetworkStream Stream;
            internal readonly object WriteLock = new();
            internal byte? SmallId;
            internal ulong PlatformId;
        }

        private struct Frame
        {
            internal NativeMessageTag Tag;
            internal MessageRoute Route;
            internal byte? Sender;
            internal ulong? Platform;
            internal byte[] Bytes;
        }

        private static TcpListener _listener;
        private static Connection _server;
        private static readonly List<Connection> _clients = new();
        private static readonly ConcurrentQueue<(Connection From, Frame? Frame, bool Opened)> _inbox = new();
        private static long _nextRepSend;

        public static int Port { get; private set; }
        public static string Code => Port > 0 ? Port.ToString() : "";
        public static bool IsActive => _listener != null || _server != null;

        /// <summary>The connection whose message the host is handling now (null otherwise).</summary>
        internal static Connection CurrentConnection { get; private set; }

        public static void Host(int port, string lobbyName = null)
        {
            Leave();
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            var listener = _listener;
            new Thread(() => AcceptLoop(listener)) { IsBackground = true, Name = "Loopback accept" }.Start();
            LobbyInfoManager.LobbyInfo = new LobbyInfo { LobbyName = lobbyName ?? LocalPlayer.Username + "'s lobby" };
            NetworkInfo.IsHost = true;
            NetworkInfo.HasServer = true;
            var local = new PlayerID(0, LocalPlatformId(), true, LocalPlayer.Username);
            PlayerIDManager.SetLocal(local);
            PlayerIDManager.InsertPlayerID(local);
            Log("Hosting lobby \"" + LobbyInfoManager.LobbyInfo.LobbyName + "\" on 127.0.0.1:" + Port + " (code " + Code + ")");
        }

        public static void Join(string code)
        {
            Leave();
            code = (code ?? "").Trim();
            int colon = code.LastIndexOf(':');
            int port = int.Parse(colon >= 0 ? code[(colon + 1)..] : code);
            var client = new TcpClient();
            try { client.Connect(IPAddress.Loopback, port); }
            catch (SocketException e) { client.Dispose(); Log("Could not reach lobby " + code + ": " + e.Message); return; }
            _server = new Connection { Client = client, Stream = client.GetStream() };
            Port = port;
            var server = _server;
            new Thread(() => ReadLoop(server)) { IsBackground = true, Name = "Loopback read" }.Start();
            var request = new ConnectionRequestData { PlatformID = LocalPlatformId(), Username = LocalPlayer.Username };
            Write(_server, new Frame { Tag = NativeMessageTag.ConnectionRequest, Route = new MessageRoute(RelayType.None, NetworkChannel.Reliable), Platform = request.PlatformID, Bytes = NetWriter.Write(request) });
            Log("Joining lobby " + code);
        }

        public static void Leave()
        {
            if (!IsActive) return;
            bool hadServer = NetworkInfo.HasServer;
            try { _listener?.Stop(); } catch { }
            foreach (var c in _clients) Close(c);
            if (_server != null) Close(_server);
            _listener = null; _server = null; _clients.Clear(); Port = 0;
            while (_inbox.TryDequeue(out _)) { }
            NetworkInfo.HasServer = false;
            NetworkInfo.IsHost = false;
            PlayerIDManager.Clear();
            LabFusion.Entities.NetworkEntityManager.Reset();
            LabFusion.RPC.NetworkAssetSpawner.Reset();
            if (hadServer) MultiplayerHooking.InvokeOnDisconnected();
            Log("Left the lobby");
        }

        public static void Pump()
        {
            while (_inbox.TryDequeue(out var item))
            {
                if (item.Opened) { _clients.Add(item.From); continue; }
                if (item.Frame == null) { Closed(item.From); continue; }
                if (_listener != null) AtHost(item.From, item.Frame.Value);
                else if (item.From == _server) HandleLocal(item.Frame.Value, false);
            }
            if (NetworkInfo.HasServer && Environment.TickCount64 >= _nextRepSend)
            {
                _nextRepSend = Environment.TickCount64 + 100;
                LabFusion.Entities.NetworkPlayerManager.SendLocalTransform();
            }
            LabFusion.Entities.NetworkPlayerManager.UpdateReps();
        }

        /// <summary>Sends a native message from this peer by its route.</summary>
        internal static void Send(NativeMessageTag tag, MessageRoute route, byte[] bytes)
        {
            if (!NetworkInfo.HasServer) return;
            var local = PlayerIDManager.LocalID;
            var frame = new Frame { Tag = tag, Route = route, Sender = local?.SmallID, Platform = local?.PlatformID, Bytes = bytes };
            if (_listener == null) { if (_server != null) Write(_server, frame); return; }
            switch (route.Type)
            {
                case RelayType.None:
                case RelayType.ToServer: HandleLocal(frame, true); break;
                case RelayType.ToClients:
                case RelayType.ToOtherClients: foreach (var c in Joined()) Write(c, frame); break;
                default:
                    foreach (byte target in route.Targets ?? Array.Empty<byte>())
                    {
                        if (target == local?.SmallID) HandleLocal(frame, true);
                        else if (ClientOf(target) is { } c) Write(c, frame);
                    }
                    break;
            }
        }

        /// <summary>Host side, before handling a message that came in: relays it to the peers its
        /// route names and tells whether the host is a receiver too. Module messages sent to the
        /// clients are not the host's; native ones are (the host is a player too).</summary>
        internal static bool RelayOn(NativeMessageHandler handler, ReceivedMessage received)
        {
            if (_listener == null) return true;
            var frame = new Frame { Tag = handler.Tag, Route = received.Route, Sender = received.Sender, Platform = received.PlatformID, Bytes = received.Bytes };
            byte? local = PlayerIDManager.LocalID?.SmallID;
            switch (received.Route.Type)
            {
                case RelayType.ToClients:
                case RelayType.ToOtherClients:
                    foreach (var c in Joined())
                        if (received.Route.Type == RelayType.ToClients || c.SmallId != received.Sender) Write(c, frame);
                    return handler.Tag != NativeMessageTag.Module && received.Sender != local;
                case RelayType.ToTarget:
                case RelayType.ToTargets:
                    bool mine = false;
                    foreach (byte target in received.Route.Targets ?? Array.Empty<byte>())
                    {
                        if (target == local) mine = true;
                        else if (ClientOf(target) is { } c) Write(c, frame);
                    }
                    return mine;
                default:
                    return true;
            }
        }

        /// <summary>Host: a message every peer handles, the host included (spawns and despawns).</summary>
        internal static void SendToAll(NativeMessageTag tag, byte[] bytes)
        {
            var local = PlayerIDManager.LocalID;
            var frame = new Frame { Tag = tag, Route = CommonMessageRoutes.ReliableToClients, Sender = local?.SmallID, Platform = local?.PlatformID, Bytes = bytes };
            foreach (var c in Joined()) Write(c, frame);
            frame.Route = new MessageRoute(RelayType.None, NetworkChannel.Reliable);
            HandleLocal(frame, true);
        }

        /// <summary>Host: sends one native message straight down one connection (joined or not).</summary>
        internal static void SendDirect(Connection connection, NativeMessageTag tag, byte[] bytes)
        {
            var local = PlayerIDManager.LocalID;
            Write(connection, new Frame { Tag = tag, Route = new MessageRoute(RelayType.None, NetworkChannel.Reliable), Sender = local?.SmallID, Platform = local?.PlatformID, Bytes = bytes });
        }

        /// <summary>Host: drops a player's connection, telling them why first.</summary>
        internal static void Drop(Connection connection, string reason)
        {
            SendDirect(connection, NativeMessageTag.Disconnect, NetWriter.Write(new DisconnectData { SmallId = connection.SmallId ?? 255, Reason = reason ?? "" }));
            Closed(connection);
        }

        internal static Connection ClientOf(byte smallId) => _clients.FirstOrDefault(c => c.SmallId == smallId);

        internal static ulong LocalPlatformId() => Steamworks.SteamClient.IsValid ? Steamworks.SteamClient.SteamId.Value : 0UL;

        internal static void Log(string message) => Console.Out.WriteLine("[Fusion] " + message);

        private static IEnumerable<Connection> Joined() => _clients.Where(c => c.SmallId.HasValue).ToList();

        private static void AtHost(Connection from, Frame frame)
        {
            if (!_clients.Contains(from) || (!from.SmallId.HasValue && frame.Tag != NativeMessageTag.ConnectionRequest)) return;
            if (from.SmallId.HasValue) { frame.Sender = from.SmallId; frame.Platform = from.PlatformId; }
            else frame.Sender = null;
            CurrentConnection = from;
            try { HandleLocal(frame, true); }
            finally { CurrentConnection = null; }
        }

        private static void HandleLocal(Frame frame, bool serverHandled)
        {
            var handler = NativeMessageHandler.Get(frame.Tag);
            if (handler == null) { Log("No handler for native message " + frame.Tag); return; }
            var message = new ReceivedMessage { Tag = frame.Tag, Sender = frame.Sender, PlatformID = frame.Platform, Route = frame.Route, Bytes = frame.Bytes, IsServerHandled = serverHandled };
            try { handler.Handle(message); }
            catch (Exception e) { Log(frame.Tag + " handler failed: " + e); }
        }

        private static void Closed(Connection connection)
        {
            Close(connection);
            if (connection == _server)
            {
                Log("Connection to the host closed");
                Leave();
                return;
            }
            if (!_clients.Remove(connection) || !connection.SmallId.HasValue) return;
            var player = PlayerIDManager.GetPlayerID(connection.SmallId.Value);
            if (player == null) return;
            PlayerIDManager.RemovePlayerID(player);
            MessageRelay.RelayNative(new DisconnectData { SmallId = player.SmallID, Reason = "left" }, NativeMessageTag.Disconnect, CommonMessageRoutes.ReliableToClients);
            NetworkNotifications.SendPlayerLeftNotification(MetadataHelper.TryGetDisplayName(player, out string name) ? name : "Player " + player.SmallID);
        }

        private static void Close(Connection connection)
        {
            try { connection.Client?.Close(); } catch { }
        }

        private static void Write(Connection connection, Frame frame)
        {
            var buffer = new MemoryStream();
            var w = new BinaryWriter(buffer);
            w.Write(0);
            w.Write((byte)frame.Tag);
            w.Write((byte)frame.Route.Type);
            w.Write((byte)frame.Route.Channel);
            w.Write((byte)(frame.Route.Targets?.Length ?? 0));
            if (frame.Route.Targets != null) w.Write(frame.Route.Targets);
            w.Write(frame.Sender.HasValue); w.Write(frame.Sender ?? 0);
            w.Write(frame.Platform.HasValue); w.Write(frame.Platform ?? 0UL);
            w.Write(frame.Bytes ?? Array.Empty<byte>());
            w.Flush();
            byte[] bytes = buffer.ToArray();
            BitConverter.TryWriteBytes(bytes.AsSpan(0, 4), bytes.Length - 4);
            try { lock (connection.WriteLock) connection.Stream.Write(bytes, 0, bytes.Length); }
            catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException) { }
        }

        private static void AcceptLoop(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    client.NoDelay = true;
                    var connection = new Connection { Client = client, Stream = client.GetStream() };
                    _inbox.Enqueue((connection, null, true));
                    new Thread(() => ReadLoop(connection)) { IsBackground = true, Name = "Loopback read" }.Start();
                }
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException or InvalidOperationException) { }
        }

        private static void ReadLoop(Connection connection)
        {
            try
            {
                var r = new BinaryReader(connection.Stream);
                while (true)
                {
                    int length = r.ReadInt32();
                    var f = new BinaryReader(new MemoryStream(r.ReadBytes(length)));
                    var frame = new Frame { Tag = (NativeMessageTag)f.ReadByte() };
                    var type = (RelayType)f.ReadByte();
                    var channel = (NetworkChannel)f.ReadByte();
                    int targets = f.ReadByte();
                    frame.Route = new MessageRoute(type, channel, targets > 0 ? f.ReadBytes(targets) : null);
                    bool hasSender = f.ReadBoolean(); byte sender = f.ReadByte();
                    bool hasPlatform = f.ReadBoolean(); ulong platform = f.ReadUInt64();
                    frame.Sender = hasSender ? sender : null;
                    frame.Platform = hasPlatform ? platform : null;
                    frame.Bytes = f.ReadBytes(length);
                    _inbox.Enqueue((connection, frame, false));
                }
            }
            catch (Exception e) when (e is IOException or EndOfStreamException or ObjectDisposedException or InvalidOperationException) { }
            _inbox.Enqueue((connection, null, false));
        }
    }

    /// <summary>
    /// In Fusion this is an abstract base with a concrete layer for each platform; here it is one
    /// sealed class whose only member is the server code, which is the loopback port as text, or
    /// empty while no lobby is open.
    /// </summary>
    public sealed class NetworkLayer
    {
        public string ServerCode => LoopbackLobby.Code;
    }

    public static class NetworkInfo
    {
        private static readonly NetworkLayer _layer = new();
        /// <summary>
        /// Always true in this stub, because the layer is one fixed instance; in Fusion it is true
        /// only while a network layer is loaded.
        /// </summary>
        public static bool HasLayer => true;
        public static bool HasServer { get; internal set; }
        public static bool IsHost { get; internal set; }
        public static NetworkLayer CurrentNetworkLayer => _layer;
    }

    public static class NetworkHelper
    {
        public static void JoinServerByCode(string code) => LoopbackLobby.Join(code);

        /// <summary>Host only: disconnects the player, telling them they were kicked.</summary>
        public static void KickUser(PlayerID id)
        {
            if (!NetworkInfo.IsHost || id == null || id.IsMe) return;
            if (LoopbackLobby.ClientOf(id.SmallID) is { } connection) LoopbackLobby.Drop(connection, "kicked");
        }
    }

    public sealed class LobbyInfo
    {
        public string LobbyName { get; set; }
    }

    public static class LobbyInfoManager
    {
        public static LobbyInfo LobbyInfo { get; internal set; }
    }

    public sealed class ConnectionRequestData : INetSerializable
    {
        public ulong PlatformID;
        public string Username;
        public int? GetSize() => null;
        public void Serialize(INetSerializer serializer) { serializer.SerializeValue(ref PlatformID); serializer.SerializeValue(ref Username); }
    }

    /// <summary>One lobby member as the host describes it: small id, platform id, host flag and metadata.</summary>
    public sealed class PlayerRow : INetSerializable
    {
        public byte SmallId;
        public ulong PlatformId;
        public bool IsHost;
        public string[] Keys;
        public string[] Values;

        public static PlayerRow Of(PlayerID id)
        {
            var pairs = id.Metadata.Metadata.Snapshot();
            return new PlayerRow { SmallId = id.SmallID, PlatformId = id.PlatformID, IsHost = id.IsHost, Keys = pairs.Keys.ToArray(), Values = pairs.Values.ToArray() };
        }

        public PlayerID ToPlayer()
        {
            var id = new PlayerID(SmallId, PlatformId, IsHost, null);
            for (int i = 0; i < (Keys?.Length ?? 0); i++) id.Metadata.Metadata.Apply(Keys[i], Values[i]);
            return id;
        }

        public int? GetSize() => null;
        public void Serialize(INetSerializer s) { s.SerializeValue(ref SmallId); s.SerializeValue(ref PlatformId); s.SerializeValue(ref IsHost); s.SerializeValue(ref Keys); s.SerializeValue(ref Values); }
    }

    public sealed class ConnectionResponseData : INetSerializable
    {
        public bool Accepted;
        public string Reason;
        public byte YourId;
        public string LobbyName;
        public string Level;
        public PlayerRow[] Players = Array.Empty<PlayerRow>();

        public int? GetSize() => null;
        public void Serialize(INetSerializer s)
        {
            s.SerializeValue(ref Accepted); s.SerializeValue(ref Reason); s.SerializeValue(ref YourId); s.SerializeValue(ref LobbyName); s.SerializeValue(ref Level);
            int count = Players.Length;
            s.SerializeValue(ref count);
            if (s.IsReader) Players = new PlayerRow[count];
            for (int i = 0; i < count; i++) { if (s.IsReader) Players[i] = new PlayerRow(); Players[i].Serialize(s); }
        }
    }

    public sealed class DisconnectData : INetSerializable
    {
        public byte SmallId;
        public string Reason;
        public int? GetSize() => null;
        public void Serialize(INetSerializer s) { s.SerializeValue(ref SmallId); s.SerializeValue(ref Reason); }
    }

    /// <summary>Host: a peer asks to join. The hooks may refuse it; otherwise it gets the next small
    /// id, the roster, and the catch-up spawns, and the others hear of it.</summary>
    public sealed class ConnectionRequestMessage : NativeMessageHandler
    {
        public override NativeMessageTag Tag => NativeMessageTag.ConnectionRequest;
        protected override ExpectedReceiver ExpectedReceiver => ExpectedReceiver.ServerOnly;

        public override void OnHandleMessage(ReceivedMessage received)
        {
            var connection = LoopbackLobby.CurrentConnection;
            if (connection == null || connection.SmallId.HasValue) return;
            var data = received.ReadData<ConnectionRequestData>();
            byte smallId = 1;
            while (PlayerIDManager.HasPlayerID(smallId) && smallId < 254) smallId++;
            var player = new PlayerID(smallId, data.PlatformID, false, data.Username);
            string reason = "no platform id";
            if (data.PlatformID == 0UL || !MultiplayerHooking.CheckShouldAllowConnection(player, out reason))
            {
                LoopbackLobby.Drop(connection, reason);
                return;
            }
            connection.SmallId = smallId;
            connection.PlatformId = data.PlatformID;
            var rows = PlayerIDManager.PlayerIDs.Select(PlayerRow.Of).Append(PlayerRow.Of(player)).ToArray();
            LoopbackLobby.SendDirect(connection, NativeMessageTag.ConnectionResponse, NetWriter.Write(new ConnectionResponseData
            { Accepted = true, YourId = smallId, LobbyName = LobbyInfoManager.LobbyInfo?.LobbyName, Level = FusionSceneManager.Barcode, Players = rows }));
            PlayerIDManager.InsertPlayerID(player);
            MessageRelay.RelayNative(PlayerRow.Of(player), NativeMessageTag.PlayerJoined, CommonMessageRoutes.ReliableToOtherClients);
            NetworkNotifications.SendPlayerJoinedNotification(data.Username ?? "Player " + smallId);
            LabFusion.Senders.SpawnSender.SendCatchupSpawns(smallId);
        }
    }

    public sealed class ConnectionResponseMessage : NativeMessageHandler
    {
        public override NativeMessageTag Tag => NativeMessageTag.ConnectionResponse;

        public override void OnHandleMessage(ReceivedMessage received)
        {
            if (NetworkInfo.IsHost || NetworkInfo.HasServer) return;
            var data = received.ReadData<ConnectionResponseData>();
            LobbyInfoManager.LobbyInfo = new LobbyInfo { LobbyName = data.LobbyName };
            NetworkInfo.HasServer = true;
            foreach (var row in data.Players)
            {
                var id = row.ToPlayer();
                if (row.SmallId == data.YourId) PlayerIDManager.SetLocal(id);
                PlayerIDManager.InsertPlayerID(id);
            }
            LoopbackLobby.Log("Joined lobby \"" + data.LobbyName + "\" as player " + data.YourId + " (host level " + data.Level + ")");
        }
    }

    public sealed class PlayerJoinedMessage : NativeMessageHandler
    {
        public override NativeMessageTag Tag => NativeMessageTag.PlayerJoined;

        public override void OnHandleMessage(ReceivedMessage received)
        {
            var row = received.ReadData<PlayerRow>();
            if (PlayerIDManager.HasPlayerID(row.SmallId)) return;
            var id = row.ToPlayer();
            PlayerIDManager.InsertPlayerID(id);
            NetworkNotifications.SendPlayerJoinedNotification(MetadataHelper.TryGetDisplayName(id, out string name) ? name : "Player " + id.SmallID);
        }
    }

    /// <summary>A player left or was kicked; when it is this peer, it leaves the lobby.</summary>
    public sealed class DisconnectMessage : NativeMessageHandler
    {
        public override NativeMessageTag Tag => NativeMessageTag.Disconnect;

        public override void OnHandleMessage(ReceivedMessage received)
        {
            if (NetworkInfo.IsHost) return;
            var data = received.ReadData<DisconnectData>();
            var local = PlayerIDManager.LocalID;
            if (local == null || data.SmallId == local.SmallID || data.SmallId == 255)
            {
                LoopbackLobby.Log("Disconnected by the host: " + data.Reason);
                LoopbackLobby.Leave();
                return;
            }
            var player = PlayerIDManager.GetPlayerID(data.SmallId);
            if (player == null) return;
            PlayerIDManager.RemovePlayerID(player);
            NetworkNotifications.SendPlayerLeftNotification(MetadataHelper.TryGetDisplayName(player, out string name) ? name : "Player " + player.SmallID);
        }
    }
}

namespace LabFusion.Utilities
{
    using LabFusion.Player;

    public delegate bool ConnectionCheck(PlayerID playerId, out string reason);

    public static class MultiplayerHooking
    {
        public static event ConnectionCheck OnShouldAllowConnection;
        public static event Action OnDisconnected;

        internal static bool CheckShouldAllowConnection(PlayerID playerId, out string reason)
        {
            reason = "";
            if (OnShouldAllowConnection == null) return true;
            foreach (ConnectionCheck check in OnShouldAllowConnection.GetInvocationList())
                if (!check(playerId, out reason)) return false;
            return true;
        }

        internal static void InvokeOnDisconnected() => OnDisconnected?.Invoke();
    }

    public static class NetworkNotifications
    {
        public static void SendPlayerJoinedNotification(string name) => Console.Out.WriteLine("[Fusion] Notification: " + name + " joined the server.");
        public static void SendPlayerLeftNotification(string name) => Console.Out.WriteLine("[Fusion] Notification: " + name + " left the server.");
    }
}

namespace LabFusion.Scene
{
    using LabFusion.Player;

    /// <summary>The level this peer is in; while it loads, the others see the player as loading.</summary>
    public static class FusionSceneManager
    {
        private static bool _loading;
        public static string Barcode { get; private set; }
        public static bool IsLoading() => _loading;

        public static void SetLevel(string barcode, bool loading = false)
        {
            Barcode = barcode;
            _loading = loading;
            PlayerIDManager.LocalID?.Metadata.Metadata.TrySetMetadata("Loading", loading.ToString());
        }

#pragma warning disable CA2255 // runs when the loader loads this assembly, before any level loads
        [System.Runtime.CompilerServices.ModuleInitializer]
#pragma warning restore CA2255
        internal static void Follow()
        {
            BoneLib.Hooking.OnLevelLoading += info => SetLevel(info.barcode, true);
            BoneLib.Hooking.OnLevelLoaded += info => SetLevel(info.barcode, false);
        }
    }
}
