/*
 * Tests the mod across a lobby in two ways. One is a second copy of the host program, run as a
 * child process with its own folder and player id, that joins or hosts. The other is raw lobby
 * connections in this process that speak the loopback lobby's framing directly. RawLink owns the
 * socket, writes length-prefixed frames, and keeps incoming frames in an inbox filled by a
 * background thread; RawPeer joins a lobby this process hosts, while RawHost hosts one this
 * process joins as player 1. Each test opens a lobby behind the lock, sends messages built from
 * the mod's own data types, waits by pumping frames, and ends the lobby in finally.
 */
using System.Diagnostics;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.FusionSync;
using DalvoRo.Modules.Medical;
using DalvoRo.Modules.Milsim;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using UnityEngine;
using Xunit;

namespace DalvoRo.Tests;

/// <summary>
/// Two copies of the start in one lobby: this test process (its mod begun behind the access lock)
/// and a second start (stubs/Host) run as its own process with its own UserData folder and player
/// id. The second start stays locked, so it runs no gameplay update; it still registers the mod's
/// handlers, answers the install handshake and handles the messages that reach it.
/// </summary>
[Collection("host")]
public sealed class TwoPlayerTests : IClassFixture<TwoPlayerTests.Cleanup>
{
    /// <summary>
    /// The platform id of the other player in every test, used both in the child's environment and
    /// for raw peers.
    /// </summary>
    internal const ulong OtherId = 76561198000000022UL;

    /// <summary>Starts the second copy with a script; its output is read when it ends (bounded).</summary>
    internal sealed class OtherPlayer : IDisposable
    {
        private readonly Process _process;
        /// <summary>
        /// Standard output is read from launch onward so the pipe keeps draining while the child
        /// runs; Finish takes the full text after it exits.
        /// </summary>
        private readonly Task<string> _output;

        public OtherPlayer(params string[] script)
        {
            // The folder is keyed to this process id and recreated empty, so each child starts
            // with no saved data from an earlier run.
            string dir = Path.Combine(Path.GetTempPath(), "dalvoro-peer-" + Environment.ProcessId);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);
            // "quit" is appended so the child exits once its script is done, which is what Finish
            // waits for.
            File.WriteAllLines(Path.Combine(dir, "script.txt"), script.Append("quit"));
            // This preference is written into the child's root before the process starts.
            Host.Program.SetPreference(dir, "GalriBex_CloudSync", "ServiceUrl", "https://127.0.0.1:9");
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "Host.dll"), "--root", dir, "--frames", "10", "--script", Path.Combine(dir, "script.txt") })
                start.ArgumentList.Add(arg);
            // The child takes its player id and username from these environment variables.
            start.Environment["DALVORO_STEAM_ID"] = OtherId.ToString();
            start.Environment["DALVORO_USERNAME"] = "Bob";
            _process = Process.Start(start);
            // Standard error is drained and discarded so the child cannot stall on a full pipe.
            _process.ErrorDataReceived += (_, _) => { };
            _process.BeginErrorReadLine();
            _output = _process.StandardOutput.ReadToEndAsync();
        }

        /// <summary>Runs this side's frames in real time until the other copy ends (at most the timeout).</summary>
        public string Finish(double timeoutSeconds = 40)
        {
            // This side keeps running frames in 0.2 s steps so its lobby keeps answering the
            // child. On timeout the whole process tree is killed and the test fails.
            var until = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            while (!_process.HasExited && DateTime.UtcNow < until) Host.Program.Run("wait 0.2");
            if (!_process.HasExited) { _process.Kill(true); Assert.Fail("the second start did not end in time"); }
            return _output.Result;
        }

        /// <summary>Runs this side's frames in real time until the condition holds (at most the timeout).</summary>
        public static bool WaitFor(Func<bool> condition, double timeoutSeconds = 20)
        {
            // The condition is checked once more after the loop, so one that becomes true at the
            // deadline still returns true. Callers that only want a pause ignore the result.
            var until = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            while (!condition() && DateTime.UtcNow < until) Host.Program.Run("wait 0.1");
            return condition();
        }

        public void Dispose()
        {
            // Kills the child and its process tree if it is still running, then leaves the lobby
            // this process was in.
            if (!_process.HasExited) _process.Kill(true);
            _process.Dispose();
            EndLobby();
        }
    }

    /// <summary>
    /// One end of a lobby connection without the mod, in this test process: it speaks the stand-in
    /// lobby's transport itself (length-prefixed frames, as LoopbackLobby writes them), sends the
    /// mod's messages made with the mod's own data types, and keeps what it gets.
    /// </summary>
    internal abstract class RawLink : IDisposable
    {
        /// <summary>
        /// The inbox list also serves as the lock that serialises socket writes against each other.
        /// </summary>
        private readonly List<(NativeMessageTag Tag, byte[] Bytes)> _inbox = new();
        protected System.Net.Sockets.TcpClient Client;

        /// <summary>
        /// Frame layout: tag, route, the Reliable channel, a target flag (0 or 1) with the target
        /// byte only when present, a has-sender flag, the sender (0 if none), a true flag, the
        /// 8-byte platform id, and the payload.
        /// </summary>
        protected void Write(NativeMessageTag tag, RelayType route, byte? target, byte? sender, ulong platformId, byte[] payload)
        {
            var w = new BinaryWriter(new MemoryStream());
            w.Write((byte)tag); w.Write((byte)route); w.Write((byte)NetworkChannel.Reliable);
            w.Write((byte)(target.HasValue ? 1 : 0)); if (target.HasValue) w.Write(target.Value);
            w.Write(sender.HasValue); w.Write(sender ?? 0); w.Write(true); w.Write(platformId); w.Write(payload);
            byte[] frame = ((MemoryStream)w.BaseStream).ToArray();
            var stream = Client.GetStream();
            // The Int32 length goes before the frame, which Read takes back with ReadInt32.
            // Writing both under the lock stops concurrent sends from interleaving a prefix with
            // another frame.
            lock (_inbox) { stream.Write(BitConverter.GetBytes(frame.Length)); stream.Write(frame); }
        }

        /// <summary>A module message's payload: the handler's tag, then the data.</summary>
        protected static byte[] Module<THandler, TData>(TData data) where TData : INetSerializable
        {
            // A module payload is the handler's 8-byte big-endian tag followed by the serialized
            // data; data of 20 bytes gives 28.
            byte[] payload = NetWriter.Write(data), bytes = new byte[8 + payload.Length];
            System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(bytes, ModuleMessageManager.GetHandlerTagByType(typeof(THandler)).Value);
            payload.CopyTo(bytes, 8);
            return bytes;
        }

        /// <summary>
        /// All matching frames are decoded on every call into a new list, so callers poll by
        /// calling again.
        /// </summary>
        public List<TData> Received<TData>(NativeMessageTag tag) where TData : INetSerializable, new()
        {
            lock (_inbox) return _inbox.Where(m => m.Tag == tag).Select(m => NetReader.Read<TData>(m.Bytes)).ToList();
        }

        public List<TData> ReceivedModule<THandler, TData>() where TData : INetSerializable, new()
        {
            // Frames shorter than 8 bytes, or carrying another handler's tag, are skipped; the
            // data is decoded from after the tag.
            long tag = ModuleMessageManager.GetHandlerTagByType(typeof(THandler)).Value;
            lock (_inbox) return _inbox.Where(m => m.Tag == NativeMessageTag.Module && m.Bytes.Length >= 8 && System.Buffers.Binary.BinaryPrimitives.ReadInt64BigEndian(m.Bytes) == tag)
                .Select(m => NetReader.Read<TData>(m.Bytes[8..])).ToList();
        }

        /// <summary>Called for each frame as it arrives, before it is kept.</summary>
        protected virtual void Heard(NativeMessageTag tag) { }

        /// <summary>
        /// Runs on a background thread, reading one length-prefixed frame at a time until the
        /// socket closes or fails. The listed exceptions end the loop quietly, as happens when
        /// Dispose closes the client.
        /// </summary>
        protected void Read()
        {
            try
            {
                var r = new BinaryReader(Client.GetStream());
                while (true)
                {
                    var f = new BinaryReader(new MemoryStream(r.ReadBytes(r.ReadInt32())));
                    var tag = (NativeMessageTag)f.ReadByte();
                    // Skips route and channel, then reads the target flag as a count of target
                    // bytes to skip (Write makes it 0 or 1). It then skips the sender flag,
                    // sender, extra flag and 8-byte platform id, leaving only the payload.
                    f.ReadBytes(2); f.ReadBytes(f.ReadByte()); f.ReadBytes(1 + 1 + 1 + 8);
                    byte[] bytes = f.ReadBytes((int)(f.BaseStream.Length - f.BaseStream.Position));
                    Heard(tag);
                    lock (_inbox) _inbox.Add((tag, bytes));
                }
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException or EndOfStreamException or InvalidOperationException) { }
        }

        /// <summary>
        /// Closing the client also ends the Read thread through one of the exceptions it catches.
        /// </summary>
        public void Dispose() => Client.Dispose();
    }

    /// <summary>A lobby member without the mod: it joins the lobby this process hosts.</summary>
    internal sealed class RawPeer : RawLink
    {
        private readonly ulong _platformId;

        /// <summary>
        /// Connects to the lobby this process hosts, starts the reader, and sends a connection
        /// request without a route. It then waits until the host lists this platform id and takes
        /// the small id the host assigned.
        /// </summary>
        public RawPeer(ulong platformId, string name)
        {
            _platformId = platformId;
            Client = new System.Net.Sockets.TcpClient("127.0.0.1", LoopbackLobby.Port);
            new Thread(Read) { IsBackground = true }.Start();
            Send(NativeMessageTag.ConnectionRequest, RelayType.None, NetWriter.Write(new ConnectionRequestData { PlatformID = platformId, Username = name }));
            Assert.True(OtherPlayer.WaitFor(() => PlayerIDManager.PlayerIDs.Any(p => p.PlatformID == platformId)));
            SmallId = PlayerIDManager.PlayerIDs.First(p => p.PlatformID == platformId).SmallID;
        }

        public byte SmallId { get; }

        /// <summary>
        /// Frames from a peer carry no sender stamp and always carry this peer's platform id.
        /// </summary>
        public void Send(NativeMessageTag tag, RelayType route, byte[] payload, byte? target = null) => Write(tag, route, target, null, _platformId, payload);

        public void SendModule<THandler, TData>(TData data, RelayType route = RelayType.ToServer) where TData : INetSerializable =>
            Send(NativeMessageTag.Module, route, Module<THandler, TData>(data));
    }

    /// <summary>
    /// A lobby host without the mod: this process joins its lobby as player 1 of the players given
    /// (player 0 hosts); it sends frames stamped as from any of them.
    /// </summary>
    internal sealed class RawHost : RawLink
    {
        /// <summary>
        /// The index in this array is each player's small id, and index 0 is the lobby's host.
        /// </summary>
        private readonly (ulong Id, string Name)[] _players;

        /// <summary>
        /// Port 0 lets the system pick a free loopback port. The accept starts before Join so the
        /// incoming connection is taken, and Result blocks until it is. The listener then stops,
        /// since only one connection is used.
        /// </summary>
        public RawHost(params (ulong Id, string Name)[] players)
        {
            _players = players;
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            var accepted = listener.AcceptTcpClientAsync();
            LoopbackLobby.Join(((System.Net.IPEndPoint)listener.LocalEndpoint).Port.ToString());
            Client = accepted.Result;
            listener.Stop();
            new Thread(Read) { IsBackground = true }.Start();
            Assert.True(OtherPlayer.WaitFor(() => NetworkInfo.HasServer));
        }

        /// <summary>
        /// Stamps the frame as coming from the player at that index, with that player's platform
        /// id, routed to clients.
        /// </summary>
        public void Send(byte sender, NativeMessageTag tag, byte[] payload) => Write(tag, RelayType.ToClients, null, sender, _players[sender].Id, payload);

        public void SendModule<THandler, TData>(byte sender, TData data) where TData : INetSerializable =>
            Send(sender, NativeMessageTag.Module, Module<THandler, TData>(data));

        /// <summary>
        /// Runs on the reader thread. It answers this process's connection request with an accepted
        /// response that lists every player, with the host flag on index 0. The response also gives
        /// this process small id 1 and the level the local scene manager reports.
        /// </summary>
        protected override void Heard(NativeMessageTag tag)
        {
            if (tag != NativeMessageTag.ConnectionRequest) return;
            var rows = _players.Select((p, i) => PlayerRow.Of(new PlayerID((byte)i, p.Id, i == 0, p.Name))).ToArray();
            Send(0, NativeMessageTag.ConnectionResponse, NetWriter.Write(new ConnectionResponseData
                { Accepted = true, YourId = 1, LobbyName = _players[0].Name + "'s lobby", Level = LabFusion.Scene.FusionSceneManager.Barcode, Players = rows }));
        }
    }

    /// <summary>
    /// The child joins this lobby, waits 6 s and quits. Meanwhile the host's ledger must mark the
    /// child's platform id as Verified, and the child's output must show that it registered the
    /// module and presence handler.
    /// </summary>
    [Fact]
    public void TheHostChallengesAJoinedSecondStartAndVerifiesItsAnswer()
    {
        HostFixture.BeginBehindTheLock();
        LoopbackLobby.Host(0);
        using var other = new OtherPlayer("join " + LoopbackLobby.Port, "wait 6");
        Assert.True(OtherPlayer.WaitFor(() => GalriBexInstallModule.Ledger.Players.Values
            .Any(e => e.PlatformId == OtherId && e.State == InstallVerification.Verified)), GalriBexInstallModule.PlayerStatus());
        Assert.Contains("Registered LabFusion module and presence handler", other.Finish());
    }

    [Fact]
    public void AClientAnswersTheChallengeOfASecondStartHostingAndReceivesItsAdmissionList()
    {
        HostFixture.BeginBehindTheLock();
        // The free port is handed to the child, which hosts on it.
        int port = FreePort();
        using var other = new OtherPlayer("host " + port, "wait 12");
        // The join is retried on each pass while there is no server, because the child may not be
        // listening yet when the first attempt runs.
        Assert.True(OtherPlayer.WaitFor(() => { if (!NetworkInfo.HasServer) LoopbackLobby.Join(port.ToString()); return NetworkInfo.HasServer; }));
        var local = LabFusion.Player.PlayerIDManager.LocalID;
        // The client's own view must count the local player as verified by the child host.
        Assert.True(OtherPlayer.WaitFor(() => GalriBexInstallModule.View.IsVerified(HostFixtureId, local.SmallID, local)));
        Assert.Contains("ADMISSION_PLAYER_VERIFIED", other.Finish());
    }

    /// <summary>
    /// With the install rule on, a peer without the mod (small id 1) sends a nickname change. A
    /// second later the name must still be the original, showing its packets are dropped. Within 20
    /// s the player must be gone, with a disconnect whose reason is "kicked".
    /// </summary>
    [Fact]
    public void WithTheRuleOnTheHostDropsAnUnverifiedPlayersPacketsAndKicksThemAfterTheDeadline()
    {
        HostFixture.BeginBehindTheLock();
        LoopbackLobby.Host(0);
        Assert.True(DalvoRo.Modules.Milsim.MilsimModule.SetRequireGalriBexInstalled(true, out string result), result);
        try
        {
            using var peer = new RawPeer(42UL, "NoMod");
            peer.Send(NativeMessageTag.PlayerMetadata, RelayType.ToServer, NetWriter.Write(new PlayerMetadataData { SmallId = 1, Key = "Nickname", Value = "Renamed" }));
            OtherPlayer.WaitFor(() => false, 1);
            Assert.True(MetadataHelper.TryGetDisplayName(PlayerIDManager.GetPlayerID(1), out string name) && name == "NoMod", name);
            Assert.True(OtherPlayer.WaitFor(() => !PlayerIDManager.HasPlayerID(1), 20), GalriBexInstallModule.PlayerStatus());
            Assert.True(OtherPlayer.WaitFor(() => peer.Received<DisconnectData>(NativeMessageTag.Disconnect).Any(d => d.Reason == "kicked"), 5));
        }
        finally
        {
            DalvoRo.Modules.Milsim.MilsimModule.SetRequireGalriBexInstalled(false, out _);
            EndLobby();
        }
    }

    /// <summary>The other player's heartbeat, made by the mod's own presence data type.</summary>
    internal static GalriBexFusionPresenceData Heartbeat(string version, Vector3 position, string state = "Alive")
    {
        // Builds the peer's presence from the given version, position and state, stamped with the
        // current time in ticks. The life id is fixed for the whole run, so treatment requests
        // aimed at the peer name that life.
        var data = GalriBexFusionPresenceData.Create("Bob", version, Level, state, OtherId, 1, false, state, 0f, 0f, 1f, 1f, "Clear", "",
            position.x, position.y, position.z, true, "", 1, "", "", "", "", DateTime.UtcNow.Ticks);
        data.MedicalLifeId = BobsLife;
        return data;
    }

    /// <summary>The level both players are in: the one loaded last.</summary>
    internal static string Level => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;

    /// <summary>
    /// One random id per test run, shared by every heartbeat this class builds.
    /// </summary>
    private static readonly string BobsLife = Guid.NewGuid().ToString("N");

    /// <summary>
    /// A match request of the given kind and value, sent with the peer's identity and small id.
    /// </summary>
    internal static GalriBexMilsimRequestData Request(RawPeer peer, MilsimRequestKind kind, int value) =>
        GalriBexMilsimRequestData.Create((int)kind, "Bob", OtherId, peer.SmallId, 0UL, "", value, 0, "");

    /// <summary>
    /// The peer's heartbeat with version "0.9.0" must add it to the peer list with its name, level,
    /// state and position, and log a version mismatch. The host's own heartbeat must reach the
    /// peer, carrying the host id, level, version and host flag.
    /// </summary>
    [Fact]
    public void HeartbeatsBuildEachSidesPeerListAndAnotherVersionIsReported()
    {
        HostFixture.BeginBehindTheLock();
        LoopbackLobby.Host(0);
        var log = new StringWriter();
        var console = Console.Out;
        // Console output is captured so the mismatch line can be found; finally restores the
        // console.
        Console.SetOut(log);
        try
        {
            using var peer = new RawPeer(OtherId, "Bob");
            peer.SendModule<GalriBexFusionPresenceHandler, GalriBexFusionPresenceData>(Heartbeat("0.9.0", new Vector3(3f, 0f, 4f), "Injured"));
            Assert.True(OtherPlayer.WaitFor(() => FusionSyncModule.Peers.Any(p => p.PlatformId == OtherId)));
            var bob = FusionSyncModule.Peers.Single(p => p.PlatformId == OtherId);
            Assert.Equal(("Bob", Level, "Injured", 4f, false), (bob.DisplayName, bob.LevelName, bob.MedicalState, bob.PositionZ, bob.IsHost));
            Assert.Contains("FUSION_PEER_VERSION_MISMATCH", log.ToString());
            Assert.True(OtherPlayer.WaitFor(() => peer.ReceivedModule<GalriBexFusionPresenceHandler, GalriBexFusionPresenceData>().Any()));
            var host = peer.ReceivedModule<GalriBexFusionPresenceHandler, GalriBexFusionPresenceData>()[0];
            Assert.Equal((HostFixtureId, Level, FusionSyncModule.ModuleVersion, true), (host.PlatformId, host.LevelName, host.ModVersion, host.IsHost));
        }
        finally
        {
            Console.SetOut(console);
            EndLobby();
        }
    }

    /// <summary>
    /// The patient is this process. The peer's heartbeat places it the given distance along x from
    /// the patient's reported position. At 0.5 with the current life id the bandage is accepted; at
    /// 2.5 it is refused as too far; with a new random life id it is refused because the patient
    /// has respawned.
    /// </summary>
    [Theory]
    [InlineData(0.5f, true, true, "applied Bandage")]
    [InlineData(2.5f, true, false, "too far away")]
    [InlineData(0.5f, false, false, "patient has respawned")]
    public void ATeammatesTreatmentIsCheckedByThePatientAndTheResultGoesBack(float distance, bool currentLife, bool accepted, string expected)
    {
        HostFixture.BeginBehindTheLock();
        LoopbackLobby.Host(0);
        try
        {
            using var peer = new RawPeer(OtherId, "Bob");
            Assert.True(OtherPlayer.WaitFor(() => peer.ReceivedModule<GalriBexFusionPresenceHandler, GalriBexFusionPresenceData>().Any()));
            var patient = peer.ReceivedModule<GalriBexFusionPresenceHandler, GalriBexFusionPresenceData>()[0];
            // Wounds the local left lower leg before the treatment arrives.
            Host.Program.Run("hit LEFTLOWERLEG 30");
            var at = new Vector3(patient.PositionX + distance, patient.PositionY, patient.PositionZ);
            peer.SendModule<GalriBexFusionPresenceHandler, GalriBexFusionPresenceData>(Heartbeat(FusionSyncModule.ModuleVersion, at));
            Assert.True(OtherPlayer.WaitFor(() => FusionSyncModule.Peers.Any(p => p.PlatformId == OtherId)));
            var request = GalriBexMedicalTreatmentData.Create(DateTime.UtcNow.Ticks, "Bob", OtherId, peer.SmallId, patient.PlatformId, patient.SmallId,
                patient.Username, "Bandage", "", DalvoRo.Modules.GalriBexClock.Now);
            request.TargetLifeId = currentLife ? patient.MedicalLifeId : Guid.NewGuid().ToString("N");
            peer.SendModule<GalriBexMedicalTreatmentHandler, GalriBexMedicalTreatmentData>(request);
            // The result is the treatment message flagged as a result, and it must carry the same
            // RequestId as the request.
            Assert.True(OtherPlayer.WaitFor(() => peer.ReceivedModule<GalriBexMedicalTreatmentHandler, GalriBexMedicalTreatmentData>().Any(r => r.IsResult)));
            var result = peer.ReceivedModule<GalriBexMedicalTreatmentHandler, GalriBexMedicalTreatmentData>().Single(r => r.IsResult);
            Assert.Equal(request.RequestId, result.RequestId);
            Assert.True(result.ResultAccepted == accepted, result.ResultMessage);
            Assert.Contains(expected, result.ResultMessage);
        }
        finally
        {
            DalvoRo.Modules.Medical.MedicalModule.ResetLocalProfile("test end");
            EndLobby();
        }
    }

    /// <summary>
    /// The peer joins Team1 and readies up. It then asks to join team 2, which is refused with a
    /// notice. The client must receive a state snapshot that it accepts and parses, whose roster
    /// section holds the peer's row and whose section 13 holds the refusal.
    /// </summary>
    [Fact]
    public void AClientsRequestsReachTheHostAndTheHostsStateWithItsNoticesReachesTheClient()
    {
        HostFixture.BeginBehindTheLock();
        LoopbackLobby.Host(0);
        try
        {
            using var peer = new RawPeer(OtherId, "Bob");
            peer.SendModule<GalriBexMilsimRequestHandler, GalriBexMilsimRequestData>(Request(peer, MilsimRequestKind.JoinTeam, 1));
            peer.SendModule<GalriBexMilsimRequestHandler, GalriBexMilsimRequestData>(Request(peer, MilsimRequestKind.SetReady, 1));
            Assert.True(OtherPlayer.WaitFor(() => MilsimModule.GetTeam(OtherId) == MilsimTeam.Team1));
            // A roster change while the refusal's notice lives reaches the client in a snapshot its own check takes.
            peer.SendModule<GalriBexMilsimRequestHandler, GalriBexMilsimRequestData>(Request(peer, MilsimRequestKind.JoinTeam, 2));
            SnapshotWire wire = null;
            Assert.True(OtherPlayer.WaitFor(() => peer.ReceivedModule<GalriBexMilsimStateHandler, GalriBexMilsimStateData>().Any(c => MilsimStateTransport.TryAccept(c.HostPlatformId,
                c.Payload, out string state, out _) && SnapshotWire.TryParse(state, out wire, out _) && wire.Sections[1].Contains(OtherId + "\u001fBob\u001f2"))));
            Assert.Contains("choose a valid loadout first", wire.Sections[13]);
            // The host keeps a departed player's entry, so the peer leaves its team before the
            // lobby ends.
            LeaveTeam(peer);
        }
        finally
        {
            EndLobby();
        }
    }

    [Fact]
    public void AClientTakesAHostsMarkerOfAKindItDoesNotKnowAsAnEnemyMarker()
    {
        HostFixture.BeginBehindTheLock();
        string[] sections = MilsimModule.Encode().Split('\u001d');
        sections[14] = string.Join('\u001f', "1", HostFixtureId, "Me", "1", "9", "5", "0", "5", Level);
        try
        {
            using var host = TwoPlayerRepairTests.BobHosts();
            Assert.True(MilsimModule.ApplyRemoteState("Bob", string.Join('\u001d', sections)));
            Assert.Equal(MilsimMarkerKind.Enemy, Assert.Single(MilsimModule.MapMarkers).Kind);
        }
        finally
        {
            EndLobby();
            MilsimModule.ClearOwnMapMarkers(out _);
        }
    }

    /// <summary>
    /// With the session live, a kill confirmation from the victim must raise the local kill count
    /// by one. A bandage request to the peer uses one bandage and names the peer's life id. The
    /// peer's rejection must show as feedback prefixed with its name and give the bandage back.
    /// </summary>
    [Fact]
    public void InAMatchAVictimsKillConfirmationCountsAndARejectedTreatmentRefundsTheSupply()
    {
        HostFixture.BeginBehindTheLock();
        LoopbackLobby.Host(0);
        try
        {
            using var peer = new RawPeer(OtherId, "Bob");
            Assert.True(MilsimModule.JoinTeam(MilsimTeam.Team1, out string result), result);
            Assert.True(MilsimModule.SetSessionActive(true, out result), result);
            int kills = GameplayStatisticsModule.Kills;
            peer.SendModule<GalriBexKillConfirmedHandler, GalriBexKillConfirmedData>(new GalriBexKillConfirmedData
                { Protocol = 30, EventId = Guid.NewGuid().ToString("N"), KillerPlatformId = HostFixtureId, VictimPlatformId = OtherId, VictimFactionId = "ru" });
            // The kill counts because the killer id is this process and the victim id is the peer.
            Assert.True(OtherPlayer.WaitFor(() => GameplayStatisticsModule.Kills == kills + 1));

            peer.SendModule<GalriBexFusionPresenceHandler, GalriBexFusionPresenceData>(Heartbeat(FusionSyncModule.ModuleVersion, Vector3.zero));
            // Sends are held for 2 s after the roster changes.
            Assert.True(OtherPlayer.WaitFor(() => FusionSyncModule.NetworkSendReady && FusionSyncModule.Peers.Any(p => p.PlatformId == OtherId)));
            int bandages = MedicalSupplyInventory.GetRemaining(MedicalTreatmentType.Bandage);
            Assert.True(FusionSyncModule.RequestTreatment(FusionSyncModule.Peers.Single(p => p.PlatformId == OtherId), MedicalTreatmentType.Bandage, null, out result), result);
            // The bandage is taken as soon as the request is made, before any answer.
            Assert.Equal(bandages - 1, MedicalSupplyInventory.GetRemaining(MedicalTreatmentType.Bandage));
            Assert.True(OtherPlayer.WaitFor(() => peer.ReceivedModule<GalriBexMedicalTreatmentHandler, GalriBexMedicalTreatmentData>().Any()));
            var request = peer.ReceivedModule<GalriBexMedicalTreatmentHandler, GalriBexMedicalTreatmentData>()[0];
            Assert.Equal((BobsLife, OtherId, "Bandage"), (request.TargetLifeId, request.TargetPlatformId, request.Treatment));
            peer.SendModule<GalriBexMedicalTreatmentHandler, GalriBexMedicalTreatmentData>(GalriBexMedicalTreatmentData.CreateResult(request, false, "not now"));
            Assert.True(OtherPlayer.WaitFor(() => FusionSyncModule.LastTreatmentFeedback == "Bob: not now"), FusionSyncModule.LastTreatmentFeedback);
            // The rejection brings the count back to its value before the request.
            Assert.Equal(bandages, MedicalSupplyInventory.GetRemaining(MedicalTreatmentType.Bandage));
        }
        finally
        {
            MilsimModule.SetSessionActive(false, out _);
            MilsimModule.LeaveTeam(out _);
            EndLobby();
        }
    }

    /// <summary>
    /// The peer joins team 2 and asks to add a point before having rights, which must leave the
    /// point count unchanged. After the host grants co-host access, the peer must hear the
    /// permission change. A resend with a new request id must then add the point at (5, 0, 5).
    /// </summary>
    [Fact]
    public void ACoHostsObjectiveIsRefusedUntilTheHostGrantsAccessWhichTheClientHears()
    {
        HostFixture.BeginBehindTheLock();
        LoopbackLobby.Host(0);
        int points = MilsimModule.Points.Count;
        try
        {
            using var peer = new RawPeer(OtherId, "Bob");
            var place = Request(peer, MilsimRequestKind.AddPoint, 0);
            place.StringValue = "5\u001F0\u001F5\u001F" + Level;
            peer.SendModule<GalriBexMilsimRequestHandler, GalriBexMilsimRequestData>(Request(peer, MilsimRequestKind.JoinTeam, 2));
            peer.SendModule<GalriBexMilsimRequestHandler, GalriBexMilsimRequestData>(place);
            Assert.True(OtherPlayer.WaitFor(() => MilsimModule.GetTeam(OtherId) == MilsimTeam.Team2));
            Assert.True(OtherPlayer.WaitFor(() => FusionSyncModule.NetworkSendReady));
            Assert.Equal(points, MilsimModule.Points.Count);

            Assert.True(MilsimHostAccessModule.GrantHostAccess(MilsimModule.GetRoster().Single(p => p.PlatformId == OtherId), out string result), result);
            Assert.True(OtherPlayer.WaitFor(() => peer.ReceivedModule<GalriBexPermissionChangeHandler, GalriBexPermissionChangeData>()
                .Any(c => c.TargetPlatformId == OtherId && c.PermissionLevel == (int)GalriBexPermissionLevel.CoHost && c.IssuerPlatformId == HostFixtureId)));
            // The resend takes a fresh id from the module's request sequence.
            place.RequestId = FusionSyncModule.NextRequestSequence();
            peer.SendModule<GalriBexMilsimRequestHandler, GalriBexMilsimRequestData>(place);
            Assert.True(OtherPlayer.WaitFor(() => MilsimModule.Points.Count == points + 1));
            Assert.Equal(new Vector3(5f, 0f, 5f), MilsimModule.Points[^1].Position);
            LeaveTeam(peer);
        }
        finally
        {
            // Removes the point this test added and revokes the peer's access if it is still on
            // the roster.
            if (MilsimModule.Points.Count > points) MilsimModule.RemovePoint(MilsimModule.Points[^1], out _);
            if (MilsimModule.GetRoster().FirstOrDefault(p => p.PlatformId == OtherId) is { } bob) MilsimHostAccessModule.RemoveHostAccess(bob, out _);
            EndLobby();
        }
    }

    /// <summary>
    /// A dead heartbeat and a respawn boundary must leave a corpse named after the peer and turn
    /// off rendering of its body. Moving the peer's rig and sending a completed presentation must
    /// show the body again while the corpse stays.
    /// </summary>
    [Fact]
    public void ARespawnBoundaryLeavesTheRemoteCorpseAndHidesTheAvatarUntilItsRespawnIsComplete()
    {
        HostFixture.BeginBehindTheLock();
        LoopbackLobby.Host(0);
        try
        {
            using var peer = new RawPeer(OtherId, "Bob");
            peer.SendModule<GalriBexFusionPresenceHandler, GalriBexFusionPresenceData>(Heartbeat(FusionSyncModule.ModuleVersion, Vector3.zero, "Dead"));
            Assert.True(OtherPlayer.WaitFor(() => FusionSyncModule.Peers.Any(p => p.PlatformId == OtherId)));
            LabFusion.Entities.NetworkPlayerManager.TryGetPlayer(peer.SmallId, out var bob);
            var body = bob.RigRefs.RigManager.GetComponentInChildren<SkinnedMeshRenderer>();
            peer.SendModule<GalriBexRespawnBoundaryHandler, GalriBexRespawnBoundaryData>(new GalriBexRespawnBoundaryData { Protocol = 30, DeathSequence = 1 });
            Assert.True(OtherPlayer.WaitFor(() => GameObject.Find("GalriBexCorpse_Bob") && body.forceRenderingOff));

            var rig = bob.RigRefs.RigManager;
            // This is where the head will be once the rig root moves to (3, 0, 3): the new root
            // plus the head's current offset from the root.
            Vector3 head = new Vector3(3f, 0f, 3f) + (rig.physicsRig.m_head.position - rig.transform.position);
            peer.Send(NativeMessageTag.PlayerRepTransform, RelayType.ToServer, NetWriter.Write(new LabFusion.Entities.PlayerRepTransformData { Position = new Vector3(3f, 0f, 3f), Rotation = Quaternion.identity }));
            peer.SendModule<GalriBexRespawnPresentationHandler, GalriBexRespawnPresentationData>(new GalriBexRespawnPresentationData { Protocol = 30, DeathSequence = 1, Completed = true, X = head.x, Y = head.y, Z = head.z });
            Assert.True(OtherPlayer.WaitFor(() => !body.forceRenderingOff, 5));
            Assert.True(GameObject.Find("GalriBexCorpse_Bob"));
        }
        finally
        {
            DalvoRo.Modules.Corpses.CorpseModule.ClearAll();
            EndLobby();
        }
    }

    /// <summary>
    /// The first voice frame must reach the peer. Once a head hit has put the local player in a
    /// silenced state, a second frame must not arrive, leaving exactly one.
    /// </summary>
    [Fact]
    public void TheLocalVoiceReachesTheOtherPlayerOnlyWhileAlive()
    {
        HostFixture.BeginBehindTheLock();
        LoopbackLobby.Host(0);
        bool immunity = MilsimRules.PregameDamageImmunity;
        try
        {
            using var peer = new RawPeer(OtherId, "Bob");
            LabFusion.Senders.PlayerSender.SendPlayerVoiceChat(new byte[] { 1, 2, 3, 4 });
            Assert.True(OtherPlayer.WaitFor(() => peer.Received<PlayerVoiceChatData>(NativeMessageTag.PlayerVoiceChat).Count == 1, 3));
            // Pregame immunity is turned off so that the head hit takes effect; finally restores
            // the saved setting.
            Assert.True(MilsimModule.SetPregameDamageImmunity(false, out string result), result);
            Host.Program.Run("hit HEAD 500");
            Host.Program.RunFrames(30);
            Assert.True(FusionVoicePrivacyModule.IsSilencedState(MedicalModule.LocalProfile.State), MedicalModule.LocalProfile.State.ToString());
            LabFusion.Senders.PlayerSender.SendPlayerVoiceChat(new byte[] { 1, 2, 3, 4 });
            OtherPlayer.WaitFor(() => false, 1);
            Assert.Single(peer.Received<PlayerVoiceChatData>(NativeMessageTag.PlayerVoiceChat));
        }
        finally
        {
            MilsimModule.SetPregameDamageImmunity(immunity, out _);
            MedicalModule.ResetLocalProfile("test end");
            EndLobby();
        }
    }

    /// <summary>
    /// The peer requests the handheld flag and then a crate with the same tracker id. Only the
    /// crate may get a spawn response; Single shows that the flag got none.
    /// </summary>
    [Fact]
    public void OnlyTheHostMaySpawnTheHandheldFlagAnotherPlayersSpawnsGoThrough()
    {
        HostFixture.BeginBehindTheLock();
        LoopbackLobby.Host(0);
        try
        {
            using var peer = new RawPeer(OtherId, "Bob");
            foreach (string barcode in new[] { "GalriBex.HandheldFlags.Spawnable.FactionCloth.v1", "Host.Crate.Box" })
                peer.Send(NativeMessageTag.SpawnRequest, RelayType.ToServer, NetWriter.Write(new LabFusion.Marrow.Serialization.SerializedSpawnData { Barcode = barcode, TrackerID = 7 }));
            Assert.True(OtherPlayer.WaitFor(() => peer.Received<LabFusion.Network.SpawnResponseData>(NativeMessageTag.SpawnResponse).Any(r => r.SpawnData.Barcode == "Host.Crate.Box"), 5));
            Assert.Single(peer.Received<LabFusion.Network.SpawnResponseData>(NativeMessageTag.SpawnResponse));
        }
        finally
        {
            EndLobby();
        }
    }

    /// <summary>
    /// Leaves the lobby and runs two frames so the leave takes effect before the next step.
    /// </summary>
    internal static void EndLobby()
    {
        LoopbackLobby.Leave();
        Host.Program.RunFrames(2);
    }

    /// <summary>
    /// The host keeps the roster entries of players who left (for a rejoin); after these tests a
    /// lobby hosted without them lets the host's roster sweep drop them again.
    /// </summary>
    public sealed class Cleanup : IDisposable
    {
        /// <summary>
        /// Skipped when local access is blocked. Otherwise it hosts a lobby without the test
        /// players and waits up to 10 s for the roster to drop both test platform ids.
        /// </summary>
        public void Dispose()
        {
            if (DalvoRo.Modules.Admin.AccessControlModule.LocalBlocked) return;
            LoopbackLobby.Host(0);
            // A departed player is dropped after 3 sweeps and 6 s of absence.
            OtherPlayer.WaitFor(() => !MilsimModule.GetRoster().Any(r => r.PlatformId is OtherId or 42UL), 10);
            EndLobby();
        }
    }

    /// <summary>The other player leaves its team again, as the host keeps a departed player's entry.</summary>
    internal static void LeaveTeam(RawPeer peer)
    {
        // The peer asks to leave its team; the wait ends when the host shows it as unassigned.
        peer.SendModule<GalriBexMilsimRequestHandler, GalriBexMilsimRequestData>(Request(peer, MilsimRequestKind.LeaveTeam, 0));
        Assert.True(OtherPlayer.WaitFor(() => MilsimModule.GetTeam(OtherId) == MilsimTeam.Unassigned));
    }

    /// <summary>
    /// The platform id these tests expect this process to run under.
    /// </summary>
    internal const ulong HostFixtureId = 76561198000000001UL;

    /// <summary>
    /// Binds to port 0, reads the port the system assigned, and releases it so a child process can
    /// host on it.
    /// </summary>
    internal static int FreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
