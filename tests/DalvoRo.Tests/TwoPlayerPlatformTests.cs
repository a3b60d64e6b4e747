using DalvoRo.Modules.Ballistics;
using DalvoRo.Modules.Developer;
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

            // Bob stands at the gunner's seat, claims it and aims at 20 degrees; each accepted aim turns 1 degree.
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

    /// <summary>A gun the other player spawns: a seat at its root and a traverse axis, defined by its own SBP_Data.</summary>
    const string Gun = "{\"id\":\"test_gun\",\"crewRoles\":[\"gunner\"],\"components\":[{\"id\":\"seat\",\"type\":\"seat\",\"marker\":\"SBP_Seat_Gunner\",\"role\":\"gunner\",\"radius\":0.9},"
        + "{\"id\":\"traverse\",\"type\":\"axis\",\"marker\":\"SBP_Axis_Traverse\",\"role\":\"gunner\",\"min\":-45,\"max\":45}]}";

    static GameObject BuildGun()
    {
        var root = new GameObject("Test Gun");
        var data = new GameObject("SBP_Data"); data.transform.SetParent(root.transform, false);
        var chunk = new GameObject("0000"); chunk.transform.SetParent(data.transform, false);
        chunk.AddComponent<TextMesh>().text = Gun;
        data.SetActive(false);
        new GameObject("SBP_Seat_Gunner").transform.SetParent(root.transform, false);
        new GameObject("SBP_Axis_Traverse").transform.SetParent(root.transform, false);
        return root;
    }

    [Fact]
    public void TheHostsSeatRequestGoesOnToTheOtherPlayersGunAndTheirStateComesBackToTheHost()
    {
        HostFixture.BeginBehindTheLock();
        GameHost.GameWorld.InstallCrate("Test.Platform.Gun", "Test Gun", BuildGun);
        try
        {
            LoopbackLobby.Host(0);
            using var bob = new TwoPlayerTests.RawPeer(TwoPlayerTests.OtherId, "Bob");
            Assert.True(TwoPlayerTests.OtherPlayer.WaitFor(() => PlatformNetwork.Ready && PlatformNetwork.Epoch.Length == 32));
            Send(bob, new PlatformMessage { Op = PlatformOp.Hello, Nonce = Guid.NewGuid().ToString("N") });
            // Bob spawns his gun where the host stands, so the host sits in its seat.
            var head = BoneLib.Player.RigManager.physicsRig.m_head.position;
            bob.Send(NativeMessageTag.SpawnRequest, RelayType.ToServer, NetWriter.Write(new LabFusion.Marrow.Serialization.SerializedSpawnData
                { Barcode = "Test.Platform.Gun", TrackerID = 9, SerializedTransform = new LabFusion.Data.SerializedTransform(head, Quaternion.identity) }));
            Assert.True(TwoPlayerTests.OtherPlayer.WaitFor(() => Heard(bob).Any(h => h.Route == 2 && h.Message.Op == PlatformOp.SeatClaim), 5));
            var claim = Heard(bob).First(h => h.Route == 2 && h.Message.Op == PlatformOp.SeatClaim).Message;
            Assert.Equal((TwoPlayerTests.HostFixtureId, 0), (claim.Actor, claim.Index));
            var gun = PlatformRegistry.Find(claim.Id);
            Assert.Equal(0UL, gun.State.Seats[0]);

            // Bob's gun grants the seat and turns; his state reaches the host's copy.
            var state = new PlatformMessage { Op = PlatformOp.Snapshot, Epoch = PlatformNetwork.Epoch, Id = claim.Id, Definition = claim.Definition, Azimuth = 10f };
            state.Seats[0] = TwoPlayerTests.HostFixtureId;
            Send(bob, state, 1);
            Assert.True(TwoPlayerTests.OtherPlayer.WaitFor(() => gun.State.Seats[0] == TwoPlayerTests.HostFixtureId, 5));
            Assert.Equal(10f, gun.State.Azimuth);
        }
        finally
        {
            LoopbackLobby.Leave();
            Host.Program.RunFrames(2);
            UnityEngine.Object.Destroy(GameObject.Find("Test Gun"));
            Host.Program.RunFrames(2);
        }
    }
}
