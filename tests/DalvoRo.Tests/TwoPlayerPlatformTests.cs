using DalvoRo.Modules.Ballistics;
using DalvoRo.Modules.Developer;
using DalvoRo.Modules.FusionSync;
using DalvoRo.Modules.Platforms;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using UnityEngine;
using Xunit;

namespace DalvoRo.Tests;

/// <summary>
/// A crew-served platform shared through the host: this test process hosts the lobby and the
/// platform, the other player (TwoPlayerTests.RawPeer) speaks the platform relay's own messages.
/// </summary>
[Collection("host")]
public sealed class TwoPlayerPlatformTests(HostFixture host) : IClassFixture<TwoPlayerTests.Cleanup>
{
    static long _sequence;

    static void Send(TwoPlayerTests.RawPeer bob, PlatformMessage m, byte route = 0)
    {
        m.Actor = TwoPlayerTests.OtherId; m.Sequence = ++_sequence;
        bob.SendModule<GalriBexPlatformHandler, GalriBexPlatformData>(new GalriBexPlatformData { Version = 1, Route = route, Payload = PlatformWire.Encode(m) });
    }

    static List<(byte Route, PlatformMessage Message)> Heard(TwoPlayerTests.RawPeer bob) =>
        bob.ReceivedModule<GalriBexPlatformHandler, GalriBexPlatformData>()
            .Select(d => (d.Route, PlatformWire.TryDecode(d.Payload, out var m) ? m : null)).ToList();

    [Fact]
    public void AnotherPlayersSeatAndAimReachTheHostsMortarAndItsStateAndShotReachThemBack()
    {
        HostFixture.BeginBehindTheLock();
        Steamworks.SteamSignIn.Id = PlatformTests.CodedDeveloperId;
        try
        {
            Host.Program.Run("floor 0");
            DeveloperSimulationModule.SetModeEnabled(true);
            LoopbackLobby.Host(0);
            using var bob = new TwoPlayerTests.RawPeer(TwoPlayerTests.OtherId, "Bob");
            Assert.True(TwoPlayerTests.OtherPlayer.WaitFor(() => PlatformNetwork.Ready && PlatformNetwork.Epoch.Length == 32));
            Assert.StartsWith("Debug mortar spawned", PlatformDebug.Spawn());
            Send(bob, new PlatformMessage { Op = PlatformOp.Hello, Nonce = Guid.NewGuid().ToString("N") });
            Assert.True(TwoPlayerTests.OtherPlayer.WaitFor(() => Heard(bob).Any(h => h.Message.Op == PlatformOp.Snapshot)));
            var heard = Heard(bob);
            Assert.Contains(heard, h => h.Route == 3 && h.Message.Op == PlatformOp.Welcome && h.Message.Epoch == PlatformNetwork.Epoch);
            var mortar = PlatformRegistry.Find(heard.Single(h => h.Route == 3 && h.Message.Op == PlatformOp.DebugSpawn).Message.Id);
            Assert.NotNull(mortar);
            Assert.Equal(0UL, mortar.State.Seats[0]);

            // Bob stands at the gunner's seat, claims it and turns the mortar 20 degrees.
            LabFusion.Entities.NetworkPlayerManager.TryGetPlayer(bob.SmallId, out var rep);
            var rig = rep.RigRefs.RigManager;
            Vector3 at = mortar.RoleMarker(0).position - (rig.physicsRig.m_head.position - rig.transform.position);
            bob.Send(NativeMessageTag.PlayerRepTransform, RelayType.ToServer, NetWriter.Write(new LabFusion.Entities.PlayerRepTransformData { Position = at, Rotation = Quaternion.identity }));
            Host.Program.RunFrames(5);
            Send(bob, new PlatformMessage { Op = PlatformOp.SeatClaim, Epoch = PlatformNetwork.Epoch, Id = mortar.Id, Definition = mortar.Fingerprint });
            Assert.True(TwoPlayerTests.OtherPlayer.WaitFor(() => mortar.State.Seats[0] == TwoPlayerTests.OtherId, 5));
            for (int i = 0; i < 3; i++)
            {
                Send(bob, new PlatformMessage { Op = PlatformOp.Aim, Epoch = PlatformNetwork.Epoch, Id = mortar.Id, Definition = mortar.Fingerprint, Azimuth = 20f, Elevation = 60f });
                TwoPlayerTests.OtherPlayer.WaitFor(() => false, 0.2);
            }
            Assert.Equal(3f, mortar.State.Azimuth, 0.01f);
            Assert.True(TwoPlayerTests.OtherPlayer.WaitFor(() => Heard(bob).Any(h => h.Route == 3 && h.Message.Op == PlatformOp.Aim && h.Message.Azimuth == 3f
                && h.Message.Seats[0] == TwoPlayerTests.OtherId), 5));

            // The host loads a round; the mortar fires by itself and the shot reaches Bob.
            Assert.StartsWith("Round spawned", PlatformDebug.Round());
            Host.Program.Run("put SBP_Loader_0 Debug 82mm round");
            Assert.True(TwoPlayerTests.OtherPlayer.WaitFor(() => Heard(bob).Any(h => h.Message.Op == PlatformOp.Fire), 5));
            var shot = Heard(bob).Single(h => h.Message.Op == PlatformOp.Fire).Message;
            Assert.Equal((mortar.Id, 1L, 3f), (shot.Id, shot.Shot, shot.Azimuth));
            Assert.Equal(DeterministicTrajectory.EventId(PlatformNetwork.Epoch + mortar.Id, 1), shot.Event);
        }
        finally
        {
            PlatformDebug.RemoveAll();
            DeveloperSimulationModule.SetModeEnabled(false);
            UnityEngine.Object.Destroy(GameObject.Find("Floor"));
            LoopbackLobby.Leave();
            Steamworks.SteamSignIn.Id = TwoPlayerTests.HostFixtureId;
            Host.Program.RunFrames(2);
        }
    }
}
