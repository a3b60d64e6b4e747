using DalvoRo.Modules.Slings;
using GameHost;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Warehouse;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.RPC;
using UnityEngine;
using Xunit;

namespace DalvoRo.Tests;

[Collection("host")]
public sealed class TwoPlayerSlingTests : IClassFixture<TwoPlayerTests.Cleanup>
{
    static Gun SpawnNetworkGun(Vector3 at)
    {
        Gun gun = null;
        NetworkAssetSpawner.Spawn(new NetworkAssetSpawner.SpawnRequestInfo
        {
            Spawnable = new Spawnable { crateRef = new SpawnableCrateReference("Test.SlingRifle") },
            Position = at, Rotation = Quaternion.identity,
            SpawnCallback = info => gun = info.Spawned.GetComponent<Gun>(),
        });
        Assert.True(TwoPlayerTests.OtherPlayer.WaitFor(() => gun, 5));
        return gun;
    }

    static string Press(Gun gun, bool add)
    {
        GameWorld.LocalRig.physicsRig.rightHand.AttachObject(gun.triggerGrip.gameObject);
        Host.Program.RunFrames(30); // presses closer than a quarter second apart are ignored
        GunSlingModule.HeldAction(add);
        GameWorld.LocalRig.physicsRig.rightHand.DetachObject();
        return GunSlingModule.Status;
    }

    [Fact]
    public void ASlingOnANetworkGunIsPublishedAndAnotherPlayersSlingIsShownHereUntilTheyTakeItOff()
    {
        HostFixture.BeginBehindTheLock();
        GameWorld.InstallCrate("Test.SlingRifle", "Sling Rifle", () =>
            GameWorld.BuildGun("Sling Rifle", GameWorld.CreateCartridge("5.56mm", 900f, 1f), SlotType.SHOULDER).gameObject);
        LoopbackLobby.Host(0);
        Gun mine = null, theirs = null;
        try
        {
            using var peer = new TwoPlayerTests.RawPeer(TwoPlayerTests.OtherId, "Bob");
            mine = SpawnNetworkGun(new Vector3(1f, 1f, 1f));
            theirs = SpawnNetworkGun(new Vector3(-1f, 1f, 1f));
            Assert.True(SlingSyncFusion.TryKey(mine, out string mineKey));
            Assert.True(SlingSyncFusion.TryKey(theirs, out string theirKey));

            Assert.Equal("Sling added", Press(mine, true));
            string expected = $"{mineKey}:{GunSlingModule.Colour}:{GunSlingModule.Length}";
            Assert.True(TwoPlayerTests.OtherPlayer.WaitFor(() => peer.Received<PlayerMetadataData>(NativeMessageTag.PlayerMetadata)
                .Any(m => m.Key == SlingSyncFusion.Key && m.Value == expected), 5));

            void Publish(string value) => peer.Send(NativeMessageTag.PlayerMetadata, RelayType.ToServer, NetWriter.Write(new PlayerMetadataData
                { SmallId = peer.SmallId, Key = SlingSyncFusion.Key, Value = value, Remove = value == null }));
            Publish(theirKey + ":3:2");
            Assert.True(TwoPlayerTests.OtherPlayer.WaitFor(() => Press(theirs, false) == "That sling belongs to another player", 5));
            Assert.Equal("Another player already slung this gun", Press(theirs, true));
            Publish(null);
            Assert.True(TwoPlayerTests.OtherPlayer.WaitFor(() => Press(theirs, false) == "This gun has no sling", 5));
        }
        finally
        {
            GunSlingModule.ClearLocal();
            LoopbackLobby.Leave();
            foreach (Gun gun in new[] { mine, theirs }) if (gun) UnityEngine.Object.Destroy(gun.gameObject);
            Host.Program.RunFrames(2);
        }
    }
}
