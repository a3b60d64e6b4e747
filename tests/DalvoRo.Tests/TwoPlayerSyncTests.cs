/*
 * Checks what the host and a second player share over a loopback lobby: vehicle damage, gun slings
 * and guns left lying about. The second player is a raw lobby connection in this process, and it
 * records every frame it receives. Each fact installs what it needs (a test truck pack or test
 * rifle crates), then hosts or joins. It steps game frames while waiting in real time and undoes
 * its changes in finally, so later tests in the shared "host" collection start clean. The last
 * theory runs the abandoned-weapon tracker alone on a two-second synthetic clock, with no network.
 */
using DalvoRo.Modules.FusionSync;
using DalvoRo.Modules.Milsim;
using DalvoRo.Modules.Slings;
using GameHost;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using UnityEngine;
using Xunit;
using Peer = DalvoRo.Tests.TwoPlayerTests.RawPeer;

namespace DalvoRo.Tests;

/// <summary>What the host and a second player (a raw lobby member) share: vehicle damage, slings, left guns.</summary>
[Collection("host")]
public sealed class TwoPlayerSyncTests : MilsimTestBase, IClassFixture<TwoPlayerTests.Cleanup>
{
    /// <summary>
    /// Each wait pumps game frames until the condition holds or the time runs out. A call whose
    /// condition is always false is therefore a fixed pause during which the game keeps updating.
    /// </summary>
    static bool WaitFor(Func<bool> condition, double seconds = 20) => TwoPlayerTests.OtherPlayer.WaitFor(condition, seconds);

    /// <summary>
    /// The host spawns the single Team1 truck, so the peer first sees its stage 0 state at 100 of
    /// 100 health, under the entity id from the spawn response. Blasts are then repeated, one per
    /// second and at most twelve, until a stage 3 state arrives. The received states must end at
    /// stage 3, flag destruction effects exactly once, and keep sequence and health in order.
    /// Clearing wrecks must then send the peer a despawn for that same entity.
    /// </summary>
    [Fact]
    public void TheHostsVehicleDamageReachesTheOtherPlayerStageByStageAndTheWreckGoesForBoth()
    {
        string previous = UseTruckPack(), result;
        LoopbackLobby.Host(0);
        try
        {
            using var peer = new Peer(TwoPlayerTests.OtherId, "Bob");
            // Sends are held for a while after the roster changes, so the spawn waits until they
            // flow to the new peer.
            Assert.True(WaitFor(() => FusionSyncModule.NetworkSendReady));
            var truck = MilsimLoadouts.GetFactionVehicles(MilsimTeam.Team1).Single();
            // The requester is the local platform id, so the host spawns the truck for itself; on
            // failure, result carries the reason into the assertion message.
            Assert.True(MilsimLoadouts.SpawnFactionVehicleForRequester(MilsimTeam.Team1, truck, MilsimModule.GetLocalPlatformId(), out result), result);
            // The inbox is decoded afresh on each call, so this delegate is re-invoked to see
            // newly arrived states.
            var states = () => peer.ReceivedModule<GalriBexVehicleDamageHandler, GalriBexVehicleDamageData>();
            Assert.True(WaitFor(() => states().Any()));
            var spawned = peer.Received<SpawnResponseData>(NativeMessageTag.SpawnResponse).Single(s => s.SpawnData.Barcode == "Test.Truck");
            var first = states()[0];
            Assert.Equal((spawned.EntityID, "Test.Truck", "Test Truck", 0, 100f, 100f), (first.EntityId, first.Barcode, first.DisplayName, first.Stage, first.Health, first.MaxHealth));

            // The local truck is the active pooled object whose crate barcode is the test one; it
            // is the centre of every blast.
            var poolee = UnityEngine.Object.FindObjectsOfType<Poolee>().Single(p => p.SpawnableCrate?.Barcode?.ID == "Test.Truck" && p.gameObject.activeInHierarchy);
            // The loop stops as soon as any received state reaches stage 3, so no further blasts
            // hit the wreck.
            for (int i = 0; i < 12 && !states().Any(s => s.Stage == 3); i++)
            {
                GameWorld.Explode(poolee.transform.position + Vector3.up, 4f, 2500f, 50f);
                WaitFor(() => false, 1);
            }
            var seen = states();
            Assert.Equal(3, seen[^1].Stage);
            Assert.Single(seen, s => s.TriggerDestructionEffects);
            // Each state is paired with the next one: the sequence may repeat but never fall, and
            // health may stay the same but never rise.
            Assert.True(seen.Zip(seen.Skip(1)).All(p => p.Second.Sequence >= p.First.Sequence && p.Second.Health <= p.First.Health));
            // A player joining later hears of the wreck from the host's repeat, without its one-shot blast.
            using var late = new Peer(42UL, "Late");
            // The peer that joins late gets up to 8 seconds to receive the host's repeated state
            // for the wreck.
            Assert.True(WaitFor(() => late.ReceivedModule<GalriBexVehicleDamageHandler, GalriBexVehicleDamageData>().Any(), 8));
            var repeat = late.ReceivedModule<GalriBexVehicleDamageHandler, GalriBexVehicleDamageData>()[0];
            // The repeat must carry the final stage and sequence, with TriggerDestructionEffects
            // false.
            Assert.Equal((spawned.EntityID, 3, seen[^1].Sequence, false), (repeat.EntityId, repeat.Stage, repeat.Sequence, repeat.TriggerDestructionEffects));

            // Clearing the wreck despawns it over the network, which the first peer sees as a
            // DespawnResponse for the spawned id.
            Assert.True(VehicleDamageModule.ClearAllWrecks(out result), result);
            Assert.True(WaitFor(() => peer.Received<DespawnResponseData>(NativeMessageTag.DespawnResponse).Any(d => d.Entity.ID == spawned.EntityID)));
        }
        finally
        {
            // This runs again in finally so that a failed assertion leaves no wreck behind; its
            // result is ignored here.
            VehicleDamageModule.ClearAllWrecks(out _);
            DropTruckPack(previous);
        }
    }

    /// <summary>A pack whose Ukraine side fields one 100 HP truck that explodes when destroyed.</summary>
    static string UseTruckPack()
    {
        // The storage key of the previous pack choice is returned, so DropTruckPack can restore
        // the player's choice afterwards.
        string previous = MilsimLoadouts.GetLocalPackChoice().StorageKey;
        // The crate builds a 2 by 2 by 4 body, which the pack then fields as a 100 HP truck that
        // explodes on destruction.
        GameWorld.InstallCrate("Test.Truck", "Test Truck", () => VehicleTests.Body("Test Truck", new Vector3(2f, 2f, 4f)));
        VehicleTests.UseVehiclePack("Test.Truck", "Test Truck", "Truck", 100, explodes: true);
        return previous;
    }

    static void DropTruckPack(string previous)
    {
        // The lobby is left first. Every Test.Truck object, active or pooled away, is then
        // destroyed before the previous pack returns. The two frames let Unity carry out the
        // deferred Destroy calls.
        TwoPlayerTests.EndLobby();
        foreach (var p in UnityEngine.Object.FindObjectsOfType<Poolee>().Where(p => p.SpawnableCrate?.Barcode?.ID == "Test.Truck"))
            UnityEngine.Object.Destroy(p.gameObject);
        VehicleTests.DropVehiclePack(previous);
        Host.Program.RunFrames(2);
    }

    /// <summary>
    /// Here this process is a client in a lobby hosted by a raw host, as player 1 of three. A local
    /// blast before any state arrives must leave the truck at stage 0. Six messages are then sent
    /// one at a time, each followed by a half-second pause and a check of the local stage. The
    /// stage moves only for sender 0 with protocol 30 and operation 2: stage 2 at sequence 5 holds
    /// against a stage 1 at sequence 4, and the final row moves it to 3 at sequence 6.
    /// </summary>
    [Fact]
    public void AClientTakesVehicleStatesFromTheHostAloneNewestFirstAndItsOwnBlastsDamageNothing()
    {
        string previous = UseTruckPack();
        try
        {
            // Hal hosts; this process is player 1 beside him and Bob (player 2).
            using var host = new TwoPlayerTests.RawHost((76561198000000033UL, "Hal"), (TwoPlayerTests.HostFixtureId, "Me"), (TwoPlayerTests.OtherId, "Bob"));
            // NetworkActive with CanManage false shows that the join has completed and that this
            // side is not the one managing the match.
            Assert.True(WaitFor(() => FusionSyncModule.NetworkActive && !MilsimModule.CanManage));
            // The host's spawn response creates the truck locally under entity id 1000, which
            // every later damage message names.
            host.Send(0, NativeMessageTag.SpawnResponse, NetWriter.Write(new SpawnResponseData { EntityID = 1000,
                SpawnData = new LabFusion.Marrow.Serialization.SerializedSpawnData { Barcode = "Test.Truck", SerializedTransform = new LabFusion.Data.SerializedTransform(new Vector3(0f, 1f, 8f), Quaternion.identity) } }));
            // The count reaching 1 shows that the client registered the host's truck as a live
            // Team1 vehicle.
            Assert.True(WaitFor(() => VehicleDamageModule.CountLiveVehicles(MilsimTeam.Team1, "Test.Truck") == 1));
            var truck = UnityEngine.Object.FindObjectsOfType<Poolee>().Single(p => p.SpawnableCrate?.Barcode?.ID == "Test.Truck").gameObject;
            // A truck the module holds no stage for reads as -1, so a missing entry fails the
            // equality rather than passing as stage 0.
            int Stage() => VehicleDamageModule.TryGetPlatformStage(truck, out int stage) ? stage : -1;
            GameWorld.Explode(truck.transform.position + Vector3.up, 4f, 2500f, 50f);
            // The blast is this client's own; after 90 frames the stage must still be 0, because
            // on a client only host messages change it.
            Host.Program.RunFrames(90);
            Assert.Equal(0, Stage());

            // The host's state, an older one, Bob's, another protocol's, another operation's, the host's newer one.
            foreach (var (sender, protocol, operation, stage, sequence, expected) in new[] { (0, 30, 2, 2, 5, 2), (0, 30, 2, 1, 4, 2), (2, 30, 2, 3, 9, 2), (0, 29, 2, 3, 9, 2), (0, 30, 1, 3, 9, 2), (0, 30, 2, 3, 6, 3) })
            {
                // Health follows the stage as 100 - 33 × stage: stage 2 sends 34, and stage 3
                // sends 1.
                host.SendModule<GalriBexVehicleDamageHandler, GalriBexVehicleDamageData>((byte)sender, new GalriBexVehicleDamageData { Protocol = protocol, Operation = operation, EntityId = 1000,
                    Sequence = sequence, Barcode = "Test.Truck", DisplayName = "Test Truck", Profile = "Transport", Health = 100f - 33f * stage, MaxHealth = 100f, Stage = stage, WreckLifetime = 60f });
                WaitFor(() => false, 0.5);
                Assert.Equal(expected, Stage());
            }
            // At stage 3 the truck no longer counts as live. Its effects object is searched among
            // all children, inactive ones included.
            Assert.Equal(0, VehicleDamageModule.CountLiveVehicles(MilsimTeam.Team1, "Test.Truck"));
            Assert.Contains(truck.GetComponentsInChildren<Transform>(true), t => t.name == "GalriBex_VehicleDamageFX");
        }
        finally
        {
            DropTruckPack(previous);
        }
    }

    /// <summary>
    /// Spawns the sling test rifle through the network spawn path and waits for the callback to
    /// hand over the object. The wait relies on Unity's object-to-bool conversion, which is false
    /// while the object is null.
    /// </summary>
    static Gun NetworkGun(Vector3 at)
    {
        GameObject spawned = null;
        Assert.True(FusionSyncCompat.NetworkSpawn("Test.SlingRifle", at, Quaternion.identity, go => spawned = go));
        Assert.True(WaitFor(() => spawned));
        return spawned.GetComponent<Gun>();
    }

    /// <summary>
    /// Puts the gun in the local right hand, runs frames so the press is not dropped as too soon,
    /// then performs the held action (add when true, remove when false). The status text it returns
    /// is what the callers assert on.
    /// </summary>
    static string Press(Gun gun, bool add)
    {
        GameWorld.LocalRig.physicsRig.rightHand.AttachObject(gun.triggerGrip.gameObject);
        Host.Program.RunFrames(30); // presses closer than a quarter second apart are ignored
        GunSlingModule.HeldAction(add);
        return GunSlingModule.Status;
    }

    /// <summary>
    /// Covers both directions of sling metadata. The host publishes its own sling as
    /// key:colour:length under SlingSyncFusion.Key. The peer's value, with rows split by
    /// semicolons, becomes remote slings owned by the peer. Those remote slings block local add and
    /// remove with their own messages, and removing the peer's key clears them.
    /// </summary>
    [Fact]
    public void EachPlayersSlingsReachTheOtherThroughTheirPlayerMetadata()
    {
        // The test rifle takes the shoulder slot, which the sling actions need in order to hold
        // it.
        GameWorld.InstallCrate("Test.SlingRifle", "Sling Rifle", () => GameWorld.BuildGun("Sling Rifle",
            GameWorld.CreateCartridge("5.56mm", 900f, 1f), SlotType.SHOULDER).gameObject);
        LoopbackLobby.Host(0);
        try
        {
            using var peer = new Peer(TwoPlayerTests.OtherId, "Bob");
            Assert.True(WaitFor(() => FusionSyncModule.NetworkSendReady));
            // There are three networked guns: one the host slings, one the peer claims with a
            // colour and length, and one the peer claims with a bare key.
            Gun mine = NetworkGun(new Vector3(1f, 1f, 0f)), bobs = NetworkGun(new Vector3(-1f, 1f, 0f)), other = NetworkGun(new Vector3(-2f, 1f, 0f));
            Assert.Equal("Sling added", Press(mine, true));
            Assert.True(SlingSyncFusion.TryKey(mine, out string key));
            string published = $"{key}:{GunSlingModule.Colour}:{GunSlingModule.Length}";
            // Waits for metadata from small id 0, the host, whose value matches exactly.
            Assert.True(WaitFor(() => peer.Received<PlayerMetadataData>(NativeMessageTag.PlayerMetadata)
                .Any(m => m.SmallId == 0 && m.Key == SlingSyncFusion.Key && m.Value == published)));

            // Rows: full, with the default colour and length, malformed, an unknown entity, and a fifth (only four are read).
            Assert.True(SlingSyncFusion.TryKey(bobs, out string bobsKey));
            Assert.True(SlingSyncFusion.TryKey(other, out string otherKey));
            // Reading row by row: "bobsKey:3:2" gives colour 3 and length 2, and a bare key gives
            // colour 0 and length 1. "x:0" and "999:0" yield nothing. The fifth row, naming the
            // host's own gun, lies past the four rows that are read.
            string value = $"{bobsKey}:3:2;{otherKey};x:0;999:0;{key}:1:0";
            peer.Send(NativeMessageTag.PlayerMetadata, RelayType.ToServer, NetWriter.Write(new PlayerMetadataData { SmallId = peer.SmallId, Key = SlingSyncFusion.Key, Value = value }));
            var remote = new List<GunSlingModule.Remote>();
            // The metadata is waited for; the module then takes remote slings up within a game second.
            Assert.True(WaitFor(() => { remote.Clear(); SlingSyncFusion.Collect(remote); return remote.Count > 0; }));
            Host.Program.RunFrames(90);
            Assert.Equal(new[] { (bobs, 3, 2), (other, 0, 1) }, remote.Select(r => (r.Gun, r.Colour, r.Length)));
            Assert.All(remote, r => Assert.Equal(peer.SmallId, r.Owner));
            Assert.Equal("Another player already slung this gun", Press(bobs, true));
            Assert.Equal("That sling belongs to another player", Press(bobs, false));
            // Remove set to true drops the peer's key, so the host's copy of the peer's slings
            // empties.
            peer.Send(NativeMessageTag.PlayerMetadata, RelayType.ToServer, NetWriter.Write(new PlayerMetadataData { SmallId = peer.SmallId, Key = SlingSyncFusion.Key, Remove = true }));
            Assert.True(WaitFor(() => { remote.Clear(); SlingSyncFusion.Collect(remote); return remote.Count == 0; }));
            Host.Program.RunFrames(90);
            Assert.Equal("This gun has no sling", Press(bobs, false));
        }
        finally
        {
            // Clears the local sling and empties the hand, so the next test starts without a held
            // or slung gun.
            GunSlingModule.ClearLocal();
            GameWorld.LocalRig.physicsRig.rightHand.DetachObject();
            TwoPlayerTests.EndLobby();
        }
    }

    /// <summary>
    /// The peer reports its position by heartbeat. Of three rifles, one lies a metre from the peer
    /// and two lie far away, and the peer slings the third. With a two-minute idle limit and a live
    /// session, 130 counted seconds must produce exactly one despawn, for the second rifle.
    /// </summary>
    [Fact]
    public void TheHostRemovesAPackGunLeftFarFromEveryoneButNotOneBesideTheOtherPlayerOrSlungByHim()
    {
        LoopbackLobby.Host(0);
        // The current limit is saved so that finally can restore it.
        int minutes = MilsimRules.AbandonedWeaponMinutes;
        try
        {
            using var peer = new Peer(TwoPlayerTests.OtherId, "Bob");
            var bob = new Vector3(10f, 0f, 10f);
            peer.SendModule<GalriBexFusionPresenceHandler, GalriBexFusionPresenceData>(TwoPlayerTests.Heartbeat(FusionSyncModule.ModuleVersion, bob));
            // The sweep needs the peer in the peer list with its position before it starts, or the
            // nearby rifle would count as left alone.
            Assert.True(WaitFor(() => FusionSyncModule.NetworkSendReady && FusionSyncModule.Peers.Any(p => p.PlatformId == TwoPlayerTests.OtherId)));
            Assert.True(MilsimModule.SetAbandonedWeaponMinutes(2, out string result), result);
            Assert.True(MilsimModule.SetSessionActive(true, out result), result);
            foreach (var at in new[] { bob + new Vector3(1f, 0.5f, 0f), new Vector3(-10f, 0.5f, -10f), new Vector3(-10f, 0.5f, 10f) })
                Assert.True(FusionSyncCompat.NetworkSpawn("Test.Rifle", at, Quaternion.identity));
            Assert.True(WaitFor(() => peer.Received<SpawnResponseData>(NativeMessageTag.SpawnResponse).Count(s => s.SpawnData.Barcode == "Test.Rifle") == 3));
            var rifles = peer.Received<SpawnResponseData>(NativeMessageTag.SpawnResponse).Where(s => s.SpawnData.Barcode == "Test.Rifle").ToList();
            // Bob slings the third, left far from everyone.
            peer.Send(NativeMessageTag.PlayerMetadata, RelayType.ToServer, NetWriter.Write(new PlayerMetadataData { SmallId = peer.SmallId, Key = SlingSyncFusion.Key, Value = rifles[2].EntityID + ":0" }));
            // Each pass renews the heartbeat so the peer stays present and placed, pauses for
            // delivery, then runs 900 frames. The loop counts each pass as ten seconds, giving
            // thirteen passes.
            for (int second = 0; second < 130; second += 10)
            {
                peer.SendModule<GalriBexFusionPresenceHandler, GalriBexFusionPresenceData>(TwoPlayerTests.Heartbeat(FusionSyncModule.ModuleVersion, bob));
                WaitFor(() => false, 0.2);
                Host.Program.RunFrames(900);
            }
            Assert.True(WaitFor(() => peer.Received<DespawnResponseData>(NativeMessageTag.DespawnResponse).Any(), 3));
            // Only the far, unslung rifle may be despawned: the first is beside the peer and the
            // third is slung by it.
            Assert.Equal(new[] { rifles[1].EntityID }, peer.Received<DespawnResponseData>(NativeMessageTag.DespawnResponse).Select(d => d.Entity.ID));
            Assert.Equal(1, MilsimAbandonedWeaponSweep.DespawnedThisSession);
        }
        finally
        {
            MilsimModule.SetAbandonedWeaponMinutes(minutes, out _);
            MilsimModule.SetSessionActive(false, out _);
            TwoPlayerTests.EndLobby();
        }
    }

    /// <summary>
    /// Entity 7 is observed every 2 s from 0 to 320. From 100 s on, it may be displaced along x,
    /// and at exactly 100 s it may be reported as no candidate. Left alone, it is due at 180 and
    /// retried at 190 and 200. A 0.4 nudge is too small to count as a move. A 0.6 move restarts the
    /// clock: 100 + 180 = 280. Dropped at 100, it is seen anew at 102, making it due at 282.
    /// </summary>
    [Theory]
    [InlineData(0f, true, "180,190,200")]   // left alone: three removal attempts ten seconds apart
    [InlineData(0.4f, true, "180,190,200")] // nudged less than half a metre at 100 s
    [InlineData(0.6f, true, "280,290,300")] // moved at 100 s: the idle clock starts again
    [InlineData(0f, false, "282,292,302")]  // near a player at 100 s: forgotten, then seen anew
    public void ALeftGunIsDueAfterItsIdleTimeThenRetriedTwiceUnlessMovedOrApproached(float moveAt100, bool candidateAt100, string due)
    {
        var tracker = new AbandonedWeaponTracker();
        var times = new List<float>();
        // A step of 2 is exact in float, so t lands on 100 exactly and the loop ends on 320.
        for (float t = 0f; t <= 320f; t += 2f)
        {
            float x = t >= 100f ? moveAt100 : 0f;
            var seen = new AbandonedWeaponTracker.Observation(7, "Test.Rifle", candidateAt100 || t != 100f, x, 0f, 0f);
            // Sweep returns the observations due at time t; each one records t, so the string
            // lists every due time in order.
            times.AddRange(tracker.Sweep(new[] { seen }, t).Select(d => t));
        }
        Assert.Equal(due, string.Join(",", times));
    }
}
