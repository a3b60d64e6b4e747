/*
 * Exercises the mod's handling of the multiplayer library's native messages and of its shared war
 * effects and wall state, with this process as host and a raw peer as the second player, or with
 * the other player hosting and this process joining. The constructor installs three test crates, a
 * hip sidearm, a two-round magazine with renderers on body and round, and a flying gun with its
 * sound and trigger grip, which SpawnFor and SpawnOwn spawn through the peer's request or the
 * host's own call, returning the entity id. Each test opens a lobby, drives messages and frames,
 * asserts on spawned objects or on messages the peer received, and ends the lobby in finally.
 */
using DalvoRo.Modules.FusionSync;
using GameHost;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using LabFusion.Entities;
using LabFusion.Marrow.Extenders;
using LabFusion.Marrow.Messages;
using LabFusion.Marrow.Serialization;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using UnityEngine;
using Xunit;
using static DalvoRo.Tests.TwoPlayerTests;

namespace DalvoRo.Tests;

/// <summary>
/// The mod's repairs of the multiplayer library's native messages and its shared war effects and
/// walls, with a second player in the lobby: inserts and grabs waiting for their weapon, remote
/// magazines kept visible, the flying gun's no-clip switch only from its owner, spawns completed
/// through their tracker, and the host's blasts and wall breaks reaching the other player.
/// </summary>
[Collection("host")]
public sealed class TwoPlayerRepairTests : IClassFixture<TwoPlayerTests.Cleanup>
{
    /// <summary>
    /// Barcodes of the test crates; xUnit builds a new instance for each test, so the constructor
    /// installs them before every test.
    /// </summary>
    const string Sidearm = "Test.Repair.Sidearm", Mag = "Test.Repair.Magazine", Nimbus = "Test.Repair.Nimbus";

    public TwoPlayerRepairTests()
    {
        // Clears the access lock so the gated modules run.
        HostFixture.BeginBehindTheLock();
        // One 9 mm cartridge shared by the sidearm and the magazine.
        var cartridge = GameWorld.CreateCartridge("9mm", 350f, 1f);
        GameWorld.InstallCrate(Sidearm, "Sidearm", () => GameWorld.BuildGun("Sidearm", cartridge, SlotType.HIP).gameObject);
        GameWorld.InstallCrate(Mag, "Magazine", () =>
        {
            var magazine = GameWorld.BuildMagazine(cartridge, 2);
            // Renderers on the magazine body and on its first-round target give the visibility
            // test something to hide and check.
            magazine.gameObject.AddComponent<MeshRenderer>();
            magazine.firstCartridgeTarget = new GameObject("Round");
            magazine.firstCartridgeTarget.transform.SetParent(magazine.transform, false);
            magazine.firstCartridgeTarget.AddComponent<MeshRenderer>();
            return magazine.gameObject;
        });
        GameWorld.InstallCrate(Nimbus, "Nimbus", () =>
        {
            var gun = new GameObject("Nimbus").AddComponent<FlyingGun>();
            // The no-clip test counts releases on this sound component.
            gun.sfx = gun.gameObject.AddComponent<FlyingGunSFX>();
            gun.triggerGrip = gun.gameObject.AddComponent<Grip>();
            return gun.gameObject;
        });
    }

    /// <summary>The other player asks the host to spawn a crate; the entity id the host gave it.</summary>
    static ushort SpawnFor(RawPeer peer, string barcode)
    {
        // Counting responses first makes the response to this request the one at index before,
        // even when earlier spawns were answered.
        int before = peer.Received<SpawnResponseData>(NativeMessageTag.SpawnResponse).Count;
        peer.Send(NativeMessageTag.SpawnRequest, RelayType.ToServer, NetWriter.Write(new SerializedSpawnData { Barcode = barcode, TrackerID = 9 }));
        Assert.True(OtherPlayer.WaitFor(() => peer.Received<SpawnResponseData>(NativeMessageTag.SpawnResponse).Count > before, 5));
        return peer.Received<SpawnResponseData>(NativeMessageTag.SpawnResponse)[before].EntityID;
    }

    /// <summary>The host spawns a crate of its own through the mod (sends are held 2 s after the roster changes).</summary>
    static ushort SpawnOwn(string barcode)
    {
        // Waits out the hold the mod puts on sends after a roster change.
        Assert.True(OtherPlayer.WaitFor(() => FusionSyncModule.NetworkSendReady));
        GameObject spawned = null;
        // As host the callback has run by the time the call returns, which the next check relies
        // on.
        Assert.True(FusionSyncCompat.NetworkSpawn(barcode, Vector3.zero, Quaternion.identity, go => spawned = go, null));
        // Unity's bool conversion of the object: false for null or destroyed.
        Assert.True(spawned);
        // Finds the entity whose poolee component sits on the spawned object; Single fails when
        // none or several match.
        return NetworkEntityManager.IDManager.RegisteredEntities.IDEntityLookup.Values.Single(e => e.GetExtender<PooleeExtender>()?.Component.gameObject == spawned).ID;
    }

    /// <summary>
    /// The component T anywhere under the entity's poolee object, inactive children included.
    /// </summary>
    static T Spawned<T>(ushort entity) where T : Component =>
        NetworkEntityManager.IDManager.RegisteredEntities.GetEntity(entity).GetExtender<PooleeExtender>().Component.GetComponentInChildren<T>(true);

    static void EndLobby()
    {
        // The entities are copied first so the loop does not walk the lookup while their objects
        // are destroyed.
        foreach (var entity in NetworkEntityManager.IDManager.RegisteredEntities.IDEntityLookup.Values.ToList())
            if (entity.GetExtender<PooleeExtender>()?.Component is { } poolee && poolee) UnityEngine.Object.Destroy(poolee.gameObject);
        LoopbackLobby.Leave();
        // Two frames for the leave and the destructions to take effect before the next test.
        Host.Program.RunFrames(2);
    }

    /// <summary>
    /// An insert and a grab are applied once the weapon arrives; an insert that has waited 12.5 s
    /// is dropped; an insert undone by a slot drop, or a grab undone by a release, before the
    /// weapon arrives is not applied.
    /// </summary>
    [Theory]
    [InlineData(false, "", true)]
    [InlineData(true, "", true)]
    [InlineData(false, "12.5 s", false)]
    [InlineData(false, "slot drop", false)]
    [InlineData(true, "release", false)]
    public void AnInsertOrGrabArrivingBeforeItsWeaponWaitsAndIsAppliedOnceTheWeaponIsSpawnedUnlessLateOrUndone(bool grab, string then, bool applied)
    {
        LoopbackLobby.Host(0);
        try
        {
            using var peer = new RawPeer(OtherId, "Bob");
            // The first sidearm takes some id N; the test names N + 1, the id the next spawn will
            // take, so the insert or grab refers to a weapon not yet spawned.
            ushort weapon = (ushort)(SpawnFor(peer, Sidearm) + 1);
            // The peer's player body is the entity at its small id plus one.
            var body = NetworkEntityManager.IDManager.RegisteredEntities.GetEntity((ushort)(peer.SmallId + 1));
            var holster = body.GetExtender<InventorySlotReceiverExtender>().Components[0];
            var hand = body.GetExtender<NetworkPlayer>().RigRefs.RigManager.physicsRig.rightHand;
            if (grab) peer.Send(NativeMessageTag.PlayerRepGrab, RelayType.ToServer, NetWriter.Write(new PlayerRepGrabData { Handedness = Handedness.RIGHT,
                Group = LabFusion.Grabbables.GrabGroup.PRIMARY, SerializedGrab = new SerializedEntityGrab { IsGrabbed = true, id = weapon, index = 0 } }));
            else peer.Send(NativeMessageTag.InventorySlotInsert, RelayType.ToServer, NetWriter.Write(new InventorySlotInsertData { SlotEntityID = body.ID, SlotIndex = 0, WeaponID = weapon }));
            // The mod holds the message until its weapon exists: exactly one waiting.
            Assert.True(OtherPlayer.WaitFor(() => FusionInventoryReadinessModule.PendingCount == 1, 5));
            // 1125 frames, 12.5 s at the host's 90 frames a second, run out the wait before the
            // weapon spawns.
            if (then == "12.5 s") Host.Program.RunFrames(1125);
            if (then == "slot drop") peer.Send(NativeMessageTag.InventorySlotDrop, RelayType.ToServer, NetWriter.Write(new InventorySlotDropData { SlotEntityID = body.ID, SlotIndex = 0 }));
            if (then == "release") peer.Send(NativeMessageTag.PlayerRepRelease, RelayType.ToServer, NetWriter.Write(new PlayerRepReleaseData { Handedness = Handedness.RIGHT }));
            // The second spawn takes the predicted id, so the weapon the waiting message named now
            // exists.
            Assert.Equal(weapon, SpawnFor(peer, Sidearm));
            // Once the weapon exists the waiting entry is either applied or dropped.
            Assert.True(OtherPlayer.WaitFor(() => FusionInventoryReadinessModule.PendingCount == 0, 5));
            Host.Program.RunFrames(2);
            // When applied, the hand holds the weapon's grip object or the holster holds its
            // weapon slot; otherwise each holds nothing.
            if (grab) Assert.Equal(applied ? Spawned<Grip>(weapon).gameObject : null, hand.m_CurrentAttachedGO);
            else Assert.Equal(applied ? Spawned<WeaponSlot>(weapon) : null, holster._slottedWeapon);
        }
        finally { EndLobby(); }
    }

    /// <summary>
    /// A magazine spawned for the peer has its hidden body shown again, one the host spawned stays
    /// hidden, and in both cases the round target stays hidden.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ARemoteMagazinesHiddenBodyIsShownAgainButNotItsRoundsNorALocalOne(bool remote)
    {
        LoopbackLobby.Host(0);
        try
        {
            using var peer = new RawPeer(OtherId, "Bob");
            var magazine = Spawned<Magazine>(remote ? SpawnFor(peer, Mag) : SpawnOwn(Mag));
            var body = magazine.GetComponent<MeshRenderer>();
            var round = magazine.firstCartridgeTarget.GetComponent<MeshRenderer>();
            // Both renderers hidden; 45 frames give the mod time to act on them.
            body.enabled = round.enabled = false;
            Host.Program.RunFrames(45);
            Assert.Equal((remote, false), (body.enabled, round.enabled));
        }
        finally { EndLobby(); }
    }

    /// <summary>
    /// The peer asks for no clip on its own gun and on the host's gun; only the owner's request
    /// applies.
    /// </summary>
    [Theory]
    [InlineData(true, true)]
    [InlineData(false, false)]
    public void TheFlyingGunsNoClipFollowsOnlyItsOwnersMessage(bool bobsGun, bool applied)
    {
        LoopbackLobby.Host(0);
        try
        {
            using var peer = new RawPeer(OtherId, "Bob");
            ushort id = bobsGun ? SpawnFor(peer, Nimbus) : SpawnOwn(Nimbus);
            var gun = Spawned<FlyingGun>(id);
            peer.Send(NativeMessageTag.NimbusGunNoClip, RelayType.ToServer, NetWriter.Write(new NimbusGunNoClipData { NimbusGunID = id, NoClip = true }));
            // The result is not asserted here: in the refused case the wait simply runs out after
            // 2 s.
            OtherPlayer.WaitFor(() => gun.noClip, 2);
            // Applying no clip also plays one release on the gun's sound component; none when
            // refused.
            Assert.Equal((applied, applied ? 1 : 0), (gun.noClip, gun.sfx.releases));
        }
        finally { EndLobby(); }
    }

    /// <summary>
    /// Roles swapped: another process hosts on a free port and this process joins, so the spawn is
    /// asked of that host.
    /// </summary>
    [Fact]
    public void ASpawnAskedOfAnotherPlayersLobbyReachesItsCallerOrItsFailureWhenTheCrateIsMissing()
    {
        int port = FreePort();
        using var other = new OtherPlayer("host " + port, "wait 12");
        try
        {
            // Keeps trying to join until the other process's lobby accepts.
            Assert.True(OtherPlayer.WaitFor(() => { if (!NetworkInfo.HasServer) LoopbackLobby.Join(port.ToString()); return NetworkInfo.HasServer; }));
            Assert.True(OtherPlayer.WaitFor(() => FusionSyncModule.NetworkSendReady));
            GameObject spawned = null;
            string failure = null;
            int calls = 0;
            // As a client the spawn is asked of the host, so the call returns before the object
            // exists.
            Assert.True(FusionSyncCompat.NetworkSpawn(Sidearm, new Vector3(1f, 0f, 2f), Quaternion.identity, go => { spawned = go; calls++; }, m => failure = m));
            Assert.Null(spawned);
            // Any failure message becomes the assertion text.
            Assert.True(OtherPlayer.WaitFor(() => spawned, 5), failure);
            // The library's own callback and the finish of the bound tracker both arrive; one counts.
            Host.Program.RunFrames(5);
            // Placed where asked, and the callback counted once though two finishes arrive.
            Assert.Equal((new Vector3(1f, 0f, 2f), 1), (spawned.transform.position, calls));
            // A barcode with no installed crate is reported through the failure callback, naming
            // the barcode.
            Assert.True(FusionSyncCompat.NetworkSpawn("Test.Repair.NotInstalled", Vector3.zero, Quaternion.identity, go => spawned = go, m => failure = m));
            Assert.True(OtherPlayer.WaitFor(() => failure != null, 5));
            Assert.Contains("Test.Repair.NotInstalled", failure);
        }
        finally { EndLobby(); }
    }

    /// <summary>
    /// A peer's hello (operation 0) naming the host's level and match id is welcomed with operation
    /// 1 and the same nonce, and only then does the host's blast reach it as operation 2; a hello
    /// for another level gets neither.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void TheHostsBlastReachesAPlayerWhoseHelloNamedTheHostsLevel(bool sameLevel)
    {
        // The effect objects are set up before the level-loaded call, which is repeated in finally
        // after they are destroyed.
        var area = WarTerrainTests.EffectArea();
        DalvoRo.Modules.Milsim.WarTerrainVfx.OnLevelLoaded();
        LoopbackLobby.Host(0);
        try
        {
            using var peer = new RawPeer(OtherId, "Bob");
            Assert.True(OtherPlayer.WaitFor(() => FusionSyncModule.NetworkSendReady));
            // The level key is the scene barcode and the match id joined by '|'.
            string level = LabFusion.Scene.FusionSceneManager.Barcode + "|" + DalvoRo.Modules.Milsim.MilsimModule.SessionMatchId;
            string nonce = Guid.NewGuid().ToString("N");
            peer.SendModule<GalriBexWarVfxHandler, GalriBexWarVfxData>(new GalriBexWarVfxData { Version = 1, Operation = 0, Nonce = nonce, Level = sameLevel ? level : "Elsewhere|", Epoch = "", Payload = "" });
            // Waited up to 3 s and asserted together with the event count below.
            bool welcomed = OtherPlayer.WaitFor(() => peer.ReceivedModule<GalriBexWarVfxHandler, GalriBexWarVfxData>().Any(d => d.Operation == 1 && d.Nonce == nonce), 3);
            GameWorld.Explode(new Vector3(20f, 0.2f, 20f), 4f, 1500f, 10f);
            // In the other-level case this wait runs out after 3 s.
            OtherPlayer.WaitFor(() => peer.ReceivedModule<GalriBexWarVfxHandler, GalriBexWarVfxData>().Any(d => d.Operation == 2), 3);
            var events = peer.ReceivedModule<GalriBexWarVfxHandler, GalriBexWarVfxData>().Where(d => d.Operation == 2).ToList();
            Assert.Equal((sameLevel, sameLevel ? 1 : 0), (welcomed, events.Count));
            if (!sameLevel) return;
            Assert.True(DalvoRo.Modules.Milsim.WarVfxSharedEvent.TryDecode(events[0].Payload, out var blast));
            // The decoded event carries the explosion kind and the blast's x and z.
            Assert.Equal((DalvoRo.Modules.Milsim.WarVfxEventKind.Explosion, 20f, 20f), (blast.Kind, blast.X, blast.Z));
        }
        finally
        {
            EndLobby();
            foreach (var go in area) UnityEngine.Object.Destroy(go);
            Host.Program.RunFrames(1);
            DalvoRo.Modules.Milsim.WarTerrainVfx.OnLevelLoaded();
        }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void WallsHoldUntilThePlayerHasShakenHandsWithTheSameWallsThenTheHostsBreakReachesIt(bool sameWalls)
    {
        // A wall of two cells at (-30, 0, -30), with components for its left and right cells.
        var (wall, left, right) = WarTerrainTests.Wall(new Vector3(-30f, 0f, -30f));
        DalvoRo.Modules.Milsim.WarTerrainWalls.OnLevelLoaded();
        LoopbackLobby.Host(0);
        try
        {
            using var peer = new RawPeer(OtherId, "Bob");
            Assert.True(OtherPlayer.WaitFor(() => FusionSyncModule.NetworkSendReady));
            // Before any peer has shaken hands, a blast by the left cell leaves it standing.
            GameWorld.Explode(new Vector3(-31.2f, 1.6f, -30f), 1f, 300f, 10f);
            Host.Program.RunFrames(10);
            Assert.True(left.enabled);

            string nonce = Guid.NewGuid().ToString("N");
            peer.SendModule<GalriBexWallStateHandler, GalriBexWallStateData>(new GalriBexWallStateData { Version = 1, Operation = 0, Nonce = nonce,
                Level = LabFusion.Scene.FusionSceneManager.Barcode, Layout = sameWalls ? GalriBex.Milsim.WarWallFxDriver.LayoutKey : new string('0', 64), Cells = GalriBex.Milsim.WarWallFxDriver.CellCount, Epoch = "", Payload = "" });
            // Welcomed only when the layouts match.
            Assert.Equal(sameWalls, OtherPlayer.WaitFor(() => peer.ReceivedModule<GalriBexWallStateHandler, GalriBexWallStateData>().Any(d => d.Operation == 1 && d.Nonce == nonce), 3));
            Host.Program.RunFrames(2);
            GameWorld.Explode(new Vector3(-31.2f, 1f, -30f), 1f, 300f, 10f);
            Host.Program.RunFrames(10);
            // After the handshake a blast by the left cell breaks that cell only; with a
            // mismatched layout the walls still hold.
            Assert.Equal((!sameWalls, true), (left.enabled, right.enabled));
            if (!sameWalls) return;
            Assert.True(OtherPlayer.WaitFor(() => peer.ReceivedModule<GalriBexWallStateHandler, GalriBexWallStateData>().Any(d => d.Operation == 2), 3));
            var update = peer.ReceivedModule<GalriBexWallStateHandler, GalriBexWallStateData>().Last(d => d.Operation == 2);
            // The update's payload is the single byte 1, the same state that breaks the left cell
            // in the client test.
            Assert.Equal(new byte[] { 1 }, Convert.FromBase64String(update.Payload));
        }
        finally
        {
            EndLobby();
            UnityEngine.Object.Destroy(wall);
            Host.Program.RunFrames(1);
            DalvoRo.Modules.Milsim.WarTerrainWalls.OnLevelLoaded();
        }
    }

    /// <summary>The other player hosts a lobby this process joins as player 1; it waits until the mod may send.</summary>
    internal static RawHost BobHosts()
    {
        // The peer hosts with its own id as the first player and this process's id as the second.
        var host = new RawHost((OtherId, "Bob"), (HostFixtureId, "Me"));
        Assert.True(OtherPlayer.WaitFor(() => FusionSyncModule.NetworkSendReady));
        return host;
    }

    [Fact]
    public void AsAClientTheHostsSharedBlastShowsAndTheClientsOwnBlastLeavesItToTheHost()
    {
        var area = WarTerrainTests.EffectArea();
        var smoke = area[0].GetComponentsInChildren<ParticleSystem>()[1];
        DalvoRo.Modules.Milsim.WarTerrainVfx.OnLevelLoaded();
        try
        {
            using var host = BobHosts();
            // Waits up to 10 s for this process's hello.
            Assert.True(OtherPlayer.WaitFor(() => host.ReceivedModule<GalriBexWarVfxHandler, GalriBexWarVfxData>().Any(d => d.Operation == 0), 10));
            var hello = host.ReceivedModule<GalriBexWarVfxHandler, GalriBexWarVfxData>().First(d => d.Operation == 0);
            string epoch = Guid.NewGuid().ToString("N");
            // Answers the hello with a welcome echoing its nonce and level and giving a fresh
            // epoch.
            host.SendModule<GalriBexWarVfxHandler, GalriBexWarVfxData>(0, new GalriBexWarVfxData { Version = 1, Operation = 1, Epoch = epoch, Nonce = hello.Nonce, Level = hello.Level, Payload = "" });
            // Shared means the client now leaves blast effects to the host.
            Assert.True(OtherPlayer.WaitFor(() => WarVfxNetwork.Shared, 5));
            GameWorld.Explode(new Vector3(20f, 0.2f, 20f), 4f, 1500f, 10f);
            Host.Program.RunFrames(5);
            // The client's own blast emits no smoke locally.
            Assert.Empty(smoke.Emitted);
            // A host blast at x = 30, z = 30, to show through the same smoke emitter.
            var blast = new DalvoRo.Modules.Milsim.WarVfxSharedEvent { Kind = DalvoRo.Modules.Milsim.WarVfxEventKind.Explosion, Sequence = 1, X = 30f, Y = 0.2f, Z = 30f, Strength = 4f, Surface = 255 };
            // Sent with the epoch of the welcome.
            host.SendModule<GalriBexWarVfxHandler, GalriBexWarVfxData>(0, new GalriBexWarVfxData { Version = 1, Operation = 2, Epoch = epoch, Nonce = "", Level = hello.Level, Payload = blast.Encode() });
            Assert.True(OtherPlayer.WaitFor(() => smoke.Emitted.Count > 0, 5));
        }
        finally
        {
            EndLobby();
            foreach (var go in area) UnityEngine.Object.Destroy(go);
            Host.Program.RunFrames(1);
            DalvoRo.Modules.Milsim.WarTerrainVfx.OnLevelLoaded();
        }
    }

    [Fact]
    public void AsAClientTheHostsWallStateBreaksTheCellAndTheClientsOwnBlastDoesNot()
    {
        var (wall, left, right) = WarTerrainTests.Wall(new Vector3(-30f, 0f, -30f));
        DalvoRo.Modules.Milsim.WarTerrainWalls.OnLevelLoaded();
        try
        {
            using var host = BobHosts();
            Assert.True(OtherPlayer.WaitFor(() => host.ReceivedModule<GalriBexWallStateHandler, GalriBexWallStateData>().Any(d => d.Operation == 0), 10));
            var hello = host.ReceivedModule<GalriBexWallStateHandler, GalriBexWallStateData>().First(d => d.Operation == 0);
            // The client's own blast by the left cell leaves it standing.
            GameWorld.Explode(new Vector3(-31.2f, 1f, -30f), 1f, 300f, 10f);
            Host.Program.RunFrames(10);
            Assert.True(left.enabled);
            // The host's welcome carries revision 1 and a payload of the single byte 1, the state
            // that breaks the left cell.
            host.SendModule<GalriBexWallStateHandler, GalriBexWallStateData>(0, new GalriBexWallStateData { Version = 1, Operation = 1, Epoch = Guid.NewGuid().ToString("N"),
                Nonce = hello.Nonce, Revision = 1, Level = hello.Level, Layout = hello.Layout, Cells = hello.Cells, Payload = Convert.ToBase64String(new byte[] { 1 }) });
            Assert.True(OtherPlayer.WaitFor(() => !left.enabled, 5));
            // Only the left cell breaks; the right one stays.
            Assert.True(right.enabled);
        }
        finally
        {
            EndLobby();
            UnityEngine.Object.Destroy(wall);
            Host.Program.RunFrames(1);
            DalvoRo.Modules.Milsim.WarTerrainWalls.OnLevelLoaded();
        }
    }
}
