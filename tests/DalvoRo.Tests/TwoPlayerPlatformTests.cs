/*
 * Every message the fake player sends goes through Data, which fills in Bob's id as actor and a
 * fresh sequence unless the test set them, and wraps the PlatformWire encoding with version 1 and
 * a route byte. Heard decodes everything the raw link has received and keeps the route beside each
 * message. Each test starts behind the lock, sets up the lobby and waits with OtherPlayer.WaitFor
 * for effects on either side. In finally it leaves or ends the lobby, removes what it spawned and
 * puts back the fixture's sign-in id.
 */
using DalvoRo.Modules.Ballistics;
using DalvoRo.Modules.Developer;
using DalvoRo.Modules.Platforms;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using UnityEngine;
using Xunit;

namespace DalvoRo.Tests;

/// <summary>
/// A crew-served platform shared through the host, between this test process and another player
/// speaking the platform relay's own messages: as a lobby member (TwoPlayerTests.RawPeer) while
/// this process hosts, or as the host of a lobby this process joins (TwoPlayerTests.RawHost), since the
/// second start stays locked and runs no platform update.
/// </summary>
[Collection("host")]
public sealed class TwoPlayerPlatformTests(HostFixture host) : IClassFixture<TwoPlayerTests.Cleanup>
{
    /// <summary>
    /// Shared by all tests and only ever incremented, so each defaulted sequence is new within the
    /// process.
    /// </summary>
    static long _sequence;

    /// <summary>
    /// Route 0 unless a test gives another; the snapshots from Bob's side go on route 1.
    /// </summary>
    static void Send(TwoPlayerTests.RawPeer bob, PlatformMessage m, byte route = 0) => bob.SendModule<GalriBexPlatformHandler, GalriBexPlatformData>(Data(m, route));

    static GalriBexPlatformData Data(PlatformMessage m, byte route)
    {
        // Data writes into the message it is given, so a caller that keeps the message sees the
        // actor and sequence that were sent.
        if (m.Actor == 0) m.Actor = TwoPlayerTests.OtherId;
        if (m.Sequence == 0) m.Sequence = ++_sequence;
        return new GalriBexPlatformData { Version = 1, Route = route, Payload = PlatformWire.Encode(m) };
    }

    static List<(byte Route, PlatformMessage Message)> Heard(TwoPlayerTests.RawLink bob) =>
        bob.ReceivedModule<GalriBexPlatformHandler, GalriBexPlatformData>()
            .Select(d => (d.Route, PlatformWire.TryDecode(d.Payload, out var m) ? m : null)).ToList();

    [Fact]
    public void AnotherPlayersSeatAndAimReachTheHostsMortarAndItsStateAndShotReachThemBack()
    {
        HostFixture.BeginBehindTheLock();
        // Signs in with PlatformTests.CodedDeveloperId for this test; finally puts back the
        // fixture's id.
        Steamworks.SteamSignIn.Id = PlatformTests.CodedDeveloperId;
        try
        {
            Host.Program.Run("floor 0");
            DeveloperSimulationModule.SetModeEnabled(true);
            LoopbackLobby.Host(0);
            using var bob = new TwoPlayerTests.RawPeer(TwoPlayerTests.OtherId, "Bob");
            // The other tests here make epochs as Guid N strings, which are 32 characters long.
            Assert.True(TwoPlayerTests.OtherPlayer.WaitFor(() => PlatformNetwork.Ready && PlatformNetwork.Epoch.Length == 32));
            Assert.StartsWith("Debug mortar spawned", PlatformDebug.Spawn());
            // A hello with a fresh nonce gets the host's answer. The snapshot is awaited last;
            // then the welcome carrying the host's epoch and the debug spawn naming the mortar are
            // looked for on route 3.
            Send(bob, new PlatformMessage { Op = PlatformOp.Hello, Nonce = Guid.NewGuid().ToString("N") });
            Assert.True(TwoPlayerTests.OtherPlayer.WaitFor(() => Heard(bob).Any(h => h.Message.Op == PlatformOp.Snapshot)));
            var heard = Heard(bob);
            Assert.Contains(heard, h => h.Route == 3 && h.Message.Op == PlatformOp.Welcome && h.Message.Epoch == PlatformNetwork.Epoch);
            // The mortar's id comes from the debug spawn the host broadcast.
            var mortar = PlatformRegistry.Find(heard.Single(h => h.Route == 3 && h.Message.Op == PlatformOp.DebugSpawn).Message.Id);
            Assert.NotNull(mortar);
            // Seat 0 is empty, shown as 0.
            Assert.Equal(0UL, mortar.State.Seats[0]);

            // Bob stands at the gunner's seat, claims it and aims at 20 degrees; each accepted aim turns 1 degree.
            LabFusion.Entities.NetworkPlayerManager.TryGetPlayer(bob.SmallId, out var rep);
            var rig = rep.RigRefs.RigManager;
            // Subtracts the head's offset from the rig root, so that Bob's head, not his feet,
            // lands on the gunner's marker.
            Vector3 at = mortar.RoleMarker(0).position - (rig.physicsRig.m_head.position - rig.transform.position);
            bob.Send(NativeMessageTag.PlayerRepTransform, RelayType.ToServer, NetWriter.Write(new LabFusion.Entities.PlayerRepTransformData { Position = at, Rotation = Quaternion.identity }));
            // A few frames let the host place Bob's rep before the claim.
            Host.Program.RunFrames(5);
            Send(bob, new PlatformMessage { Op = PlatformOp.SeatClaim, Epoch = PlatformNetwork.Epoch, Id = mortar.Id, Definition = mortar.Fingerprint });
            Assert.True(TwoPlayerTests.OtherPlayer.WaitFor(() => mortar.State.Seats[0] == TwoPlayerTests.OtherId, 5));
            for (int i = 0; i < 3; i++)
            {
                Send(bob, new PlatformMessage { Op = PlatformOp.Aim, Epoch = PlatformNetwork.Epoch, Id = mortar.Id, Definition = mortar.Fingerprint, Azimuth = 20f, Elevation = 60f });
                // A wait that never succeeds serves as a 0.2-second pause between aims.
                TwoPlayerTests.OtherPlayer.WaitFor(() => false, 0.2);
            }
            // Three aims toward 20 degrees give 3 degrees, not 20.
            Assert.Equal(3f, mortar.State.Azimuth, 0.01f);
            // The host rebroadcasts the accepted aim on route 3, with azimuth 3 and Bob in seat 0.
            Assert.True(TwoPlayerTests.OtherPlayer.WaitFor(() => Heard(bob).Any(h => h.Route == 3 && h.Message.Op == PlatformOp.Aim && h.Message.Azimuth == 3f
                && h.Message.Seats[0] == TwoPlayerTests.OtherId), 5));
            // The mortar is the host's: a state Bob publishes for it is not taken.
            Send(bob, new PlatformMessage { Op = PlatformOp.Snapshot, Epoch = PlatformNetwork.Epoch, Id = mortar.Id, Definition = mortar.Fingerprint, Azimuth = 30f, Elevation = 60f, Stock = 16 }, 1);
            TwoPlayerTests.OtherPlayer.WaitFor(() => false, 0.5);
            Assert.Equal(3f, mortar.State.Azimuth, 0.01f);

            // The host loads a round; the mortar fires by itself and the shot reaches Bob.
            Assert.StartsWith("Round spawned", PlatformDebug.Round());
            // The host command puts the round into the mortar's loader marker.
            Host.Program.Run("put SBP_Loader_0 Debug 82mm round");
            Assert.True(TwoPlayerTests.OtherPlayer.WaitFor(() => Heard(bob).Any(h => h.Message.Op == PlatformOp.Fire), 5));
            var shot = Heard(bob).Single(h => h.Message.Op == PlatformOp.Fire).Message;
            // The first shot is numbered 1 and fired at the current 3-degree azimuth.
            Assert.Equal((mortar.Id, 1L, 3f), (shot.Id, shot.Shot, shot.Azimuth));
            // The event id must recompute from the epoch joined to the mortar id and the shot
            // number.
            Assert.Equal(DeterministicTrajectory.EventId(PlatformNetwork.Epoch + mortar.Id, 1), shot.Event);
            Assert.Equal("Debug platforms removed", PlatformDebug.RemoveAll());
            Assert.True(TwoPlayerTests.OtherPlayer.WaitFor(() => Heard(bob).Any(h => h.Route == 3 && h.Message.Op == PlatformOp.DebugRemove && h.Message.Id == mortar.Id), 5));
        }
        finally
        {
            // Removing the debug platforms again here covers a failure before the test's own
            // removal.
            PlatformDebug.RemoveAll();
            DeveloperSimulationModule.SetModeEnabled(false);
            // Destroys the object the floor command made.
            UnityEngine.Object.Destroy(GameObject.Find("Floor"));
            LoopbackLobby.Leave();
            Steamworks.SteamSignIn.Id = TwoPlayerTests.HostFixtureId;
            Host.Program.RunFrames(2);
        }
    }

    /// <summary>A gun the other player spawns: a seat at its root and a traverse axis, defined by its own SBP_Data.</summary>
    const string Gun = "{\"id\":\"test_gun\",\"crewRoles\":[\"gunner\"],\"components\":[{\"id\":\"seat\",\"type\":\"seat\",\"marker\":\"SBP_Seat_Gunner\",\"role\":\"gunner\",\"radius\":0.9},"
        + "{\"id\":\"traverse\",\"type\":\"axis\",\"marker\":\"SBP_Axis_Traverse\",\"role\":\"gunner\",\"min\":-45,\"max\":45}]}";

    /// <summary>
    /// Stores the definition as TextMesh text in a chunk named 0000 under an inactive SBP_Data.
    /// Both markers sit at the root's origin, so the seat is where the gun is spawned.
    /// </summary>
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
        // The crate is built by BuildGun whenever its barcode is spawned.
        GameHost.GameWorld.InstallCrate("Test.Platform.Gun", "Test Gun", BuildGun);
        try
        {
            LoopbackLobby.Host(0);
            using var bob = new TwoPlayerTests.RawPeer(TwoPlayerTests.OtherId, "Bob");
            Assert.True(TwoPlayerTests.OtherPlayer.WaitFor(() => PlatformNetwork.Ready && PlatformNetwork.Epoch.Length == 32));
            Send(bob, new PlatformMessage { Op = PlatformOp.Hello, Nonce = Guid.NewGuid().ToString("N") });
            // Bob spawns his gun where the host stands, so the host sits in its seat.
            var head = BoneLib.Player.RigManager.physicsRig.m_head.position;
            // Spawning at the host's head puts the host within the seat's 0.9 radius, so the host
            // claims the seat.
            bob.Send(NativeMessageTag.SpawnRequest, RelayType.ToServer, NetWriter.Write(new LabFusion.Marrow.Serialization.SerializedSpawnData
                { Barcode = "Test.Platform.Gun", TrackerID = 9, SerializedTransform = new LabFusion.Data.SerializedTransform(head, Quaternion.identity) }));
            // The claim goes on route 2 to Bob, whose gun it is; the host's own copy still shows
            // the seat empty.
            Assert.True(TwoPlayerTests.OtherPlayer.WaitFor(() => Heard(bob).Any(h => h.Route == 2 && h.Message.Op == PlatformOp.SeatClaim), 5));
            var claim = Heard(bob).First(h => h.Route == 2 && h.Message.Op == PlatformOp.SeatClaim).Message;
            Assert.Equal((TwoPlayerTests.HostFixtureId, 0), (claim.Actor, claim.Index));
            var gun = PlatformRegistry.Find(claim.Id);
            Assert.Equal(0UL, gun.State.Seats[0]);

            // Bob's gun grants the seat and turns; his state reaches the host's copy.
            var state = new PlatformMessage { Op = PlatformOp.Snapshot, Epoch = PlatformNetwork.Epoch, Id = claim.Id, Definition = claim.Definition, Azimuth = 10f };
            // Bob's answer is a snapshot on route 1 that grants seat 0 to the host and turns the
            // gun to 10.
            state.Seats[0] = TwoPlayerTests.HostFixtureId;
            Send(bob, state, 1);
            Assert.True(TwoPlayerTests.OtherPlayer.WaitFor(() => gun.State.Seats[0] == TwoPlayerTests.HostFixtureId, 5));
            // Bob's azimuth 10 replaces the value in the host's copy as well.
            Assert.Equal(10f, gun.State.Azimuth);

            // A player joining later is told of the gun with its spawn's own tracker, so the
            // gun's network identity is the same on their side.
            using var carol = new TwoPlayerTests.RawPeer(42UL, "Carol");
            // Carol, id 42, joins after the spawn. Her spawn response must carry the tracker 9
            // that Bob gave, and the platform id is built as n:entity:owner:tracker.
            Assert.True(TwoPlayerTests.OtherPlayer.WaitFor(() => carol.Received<SpawnResponseData>(NativeMessageTag.SpawnResponse).Any(r => r.SpawnData.Barcode == "Test.Platform.Gun"), 5));
            var told = carol.Received<SpawnResponseData>(NativeMessageTag.SpawnResponse).Single(r => r.SpawnData.Barcode == "Test.Platform.Gun");
            Assert.Equal(claim.Id, $"n:{told.EntityID}:{told.OwnerID}:{told.SpawnData.TrackerID}");
        }
        finally
        {
            TwoPlayerTests.EndLobby();
            UnityEngine.Object.Destroy(GameObject.Find("Test Gun"));
            Host.Program.RunFrames(2);
        }
    }

    /// <summary>Bob hosts a lobby this process joins as player 1.</summary>
    static TwoPlayerTests.RawHost BobHosts() => new((TwoPlayerTests.OtherId, "Bob"), (PlatformTests.CodedDeveloperId, "Me"));

    /// <summary>This side's hello is welcomed and the host's debug mortar is built here.</summary>
    static PlatformInstance Welcome(TwoPlayerTests.RawHost bob, out string epoch)
    {
        // The welcome must echo the nonce of the latest hello, and the epoch it brings is returned
        // for later sends.
        Assert.True(TwoPlayerTests.OtherPlayer.WaitFor(() => Heard(bob).Any(h => h.Message.Op == PlatformOp.Hello)));
        string id = "d:" + Guid.NewGuid().ToString("N");
        epoch = Guid.NewGuid().ToString("N");
        Send(bob, new PlatformMessage { Op = PlatformOp.Welcome, Nonce = Heard(bob).Last(h => h.Message.Op == PlatformOp.Hello).Message.Nonce }, epoch);
        // A debug mortar with a d: id, 2 m along z; on this side it must not be the authority.
        Send(bob, new PlatformMessage { Op = PlatformOp.DebugSpawn, Id = id, Z = 2f }, epoch);
        Assert.True(TwoPlayerTests.OtherPlayer.WaitFor(() => PlatformRegistry.Find(id) != null, 5));
        Assert.False(PlatformRegistry.Find(id).IsAuthority);
        return PlatformRegistry.Find(id);
    }

    /// <summary>Sends as the host on route 3; the actor and sequence are the host's unless given.</summary>
    static void Send(TwoPlayerTests.RawHost bob, PlatformMessage m, string epoch)
    {
        // The epoch is always overwritten here; the actor stays Bob's id through Data unless it
        // was set.
        m.Epoch = epoch;
        bob.SendModule<GalriBexPlatformHandler, GalriBexPlatformData>(0, Data(m, 3));
    }

    [Fact]
    public void AsAClientTheHostsMortarIsBuiltTurnedAndFiredHereAndTheLocalSeatClaimGoesToTheHost()
    {
        HostFixture.BeginBehindTheLock();
        Steamworks.SteamSignIn.Id = PlatformTests.CodedDeveloperId;
        try
        {
            Host.Program.RunFrames(60);
            DeveloperSimulationModule.SetModeEnabled(true);
            DeveloperSimulationModule.ClearVisuals();
            using var bob = BobHosts();
            var mortar = Welcome(bob, out string epoch);
            string id = mortar.Id;

            Send(bob, new PlatformMessage { Op = PlatformOp.Snapshot, Id = id, Definition = mortar.Fingerprint, Azimuth = 12f, Elevation = 70f, Stock = 15 }, epoch);
            TwoPlayerTests.OtherPlayer.WaitFor(() => false, 0.5);
            // The sight shows angles in whole mils at 6400 to a turn: 12° is 213.3 and 70° is
            // 1244.4.
            Assert.StartsWith("AZ 213  EL 1244 mils", GameObject.Find("SBP_Sight_0").GetComponent<TextMesh>().text);
            Assert.Contains("STOCK 15", GameObject.Find("SBP_Sight_0").GetComponent<TextMesh>().text);

            // The host's shot flies here too, and its impact explodes here.
            ulong shot = DeterministicTrajectory.EventId(epoch + id, 1);
            var muzzle = mortar.Muzzle.position;
            // The seed folds the event id's high 32 bits into its low 32, and the shot starts at
            // the mortar's muzzle on this side.
            Send(bob, new PlatformMessage { Op = PlatformOp.Fire, Id = id, Definition = mortar.Fingerprint, Shot = 1, Charge = 1, Event = shot, Seed = (uint)(shot ^ (shot >> 32)),
                Azimuth = 12f, Elevation = 70f, X = muzzle.x, Y = muzzle.y, Z = muzzle.z }, epoch);
            Assert.True(TwoPlayerTests.OtherPlayer.WaitFor(() => mortar.State.Shot == 1, 5));
            // An impact for the same shot and event at x 30, z 40 must set off an explosion in the
            // simulation's event line.
            Send(bob, new PlatformMessage { Op = PlatformOp.Impact, Id = id, Definition = mortar.Fingerprint, Shot = 1, Event = shot, X = 30f, Z = 40f }, epoch);
            Assert.True(TwoPlayerTests.OtherPlayer.WaitFor(() => DeveloperSimulationModule.GetLastEventLine().Contains("EXPLOSION  REFERENCE 82MM MORTAR"), 5));

            // Standing at the gunner's seat here sends the claim to the host.
            var rig = BoneLib.Player.RigManager;
            var at = mortar.RoleMarker(0).position - (rig.physicsRig.m_head.position - rig.transform.position);
            // The same head-on-marker offset as in the first test, applied through the host's move
            // command.
            Host.Program.Run($"move {at.x} {at.y} {at.z}");
            Assert.True(TwoPlayerTests.OtherPlayer.WaitFor(() => Heard(bob).Any(h => h.Message.Op == PlatformOp.SeatClaim && h.Message.Id == id && h.Message.Epoch == epoch), 5));

            // Only the host spawns and removes debug platforms; its removal reaches here.
            Assert.Equal(("The Fusion host spawns debug platforms", "Only the host removes debug platforms"), (PlatformDebug.Spawn(), PlatformDebug.RemoveAll()));
            Send(bob, new PlatformMessage { Op = PlatformOp.DebugRemove, Id = id }, epoch);
            // Both the registry entry and the built mortar object must be gone.
            Assert.True(TwoPlayerTests.OtherPlayer.WaitFor(() => PlatformRegistry.Find(id) == null && !GameObject.Find("SB debug crew-served platform"), 5));
        }
        finally
        {
            // Moves back to the origin for later tests.
            Host.Program.Run("move 0 0 0");
            DeveloperSimulationModule.SetModeEnabled(false);
            LoopbackLobby.Leave();
            Steamworks.SteamSignIn.Id = TwoPlayerTests.HostFixtureId;
            Host.Program.RunFrames(2);
        }
    }

    [Theory]
    [InlineData("another epoch")]
    [InlineData("a sequence already seen")]
    [InlineData("another actor")]
    [InlineData("a shot whose event id does not recompute")]
    public void AsAClientTheHostsStateIsDroppedWith(string fault)
    {
        HostFixture.BeginBehindTheLock();
        try
        {
            using var bob = BobHosts();
            var mortar = Welcome(bob, out string epoch);
            var state = new PlatformMessage { Op = PlatformOp.Snapshot, Id = mortar.Id, Definition = mortar.Fingerprint, Azimuth = 12f, Elevation = 70f };
            // A good snapshot first shows that the path works; Data has now written its sequence
            // into state, which the repeated-sequence row reuses.
            Send(bob, state, epoch);
            Assert.True(TwoPlayerTests.OtherPlayer.WaitFor(() => mortar.State.Azimuth == 12f, 5));

            var bad = new PlatformMessage { Op = PlatformOp.Snapshot, Id = mortar.Id, Definition = mortar.Fingerprint, Azimuth = 30f, Elevation = 70f };
            if (fault == "a sequence already seen") bad.Sequence = state.Sequence;
            // An actor other than Bob, who is the host.
            if (fault == "another actor") bad.Actor = 42UL;
            if (fault == "a shot whose event id does not recompute")
            {
                // One more than the recomputed event id for shot 1.
                ulong shot = DeterministicTrajectory.EventId(epoch + mortar.Id, 1) + 1;
                (bad.Op, bad.Shot, bad.Event, bad.Seed, bad.Y) = (PlatformOp.Fire, 1, shot, (uint)shot, 1f);
            }
            // A fresh Guid gives an epoch the mortar has never seen.
            Send(bob, bad, fault == "another epoch" ? Guid.NewGuid().ToString("N") : epoch);
            TwoPlayerTests.OtherPlayer.WaitFor(() => false, 0.5);
            // After half a second, neither the azimuth 30 nor a shot may have been applied.
            Assert.Equal((12f, 0L), (mortar.State.Azimuth, mortar.State.Shot));
        }
        finally
        {
            TwoPlayerTests.EndLobby();
        }
    }
}
