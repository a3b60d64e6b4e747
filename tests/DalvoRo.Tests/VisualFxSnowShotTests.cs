using DalvoRo.Modules.VisualFX;
using GameHost;
using Il2CppSLZ.Marrow;
using UnityEngine;
using Xunit;

namespace DalvoRo.Tests;

[Collection("host")]
public sealed class VisualFxSnowShotTests
{
    [Fact]
    public void OnASnowMapABulletLeavesAPrintWhereItStrikesTheGround()
    {
        HostFixture.BeginBehindTheLock();
        Host.Program.LoadLevel("Snow Range", "Host.SnowRange");
        var snow = new GameObject("NML_SnowLayer");
        var ground = new GameObject("NML_Terrain");
        ground.transform.position = new Vector3(0f, -0.5f, 0f);
        ground.AddComponent<BoxCollider>().size = new Vector3(200f, 1f, 200f);
        ground.AddComponent<ImpactProperties>();
        var cartridge = GameWorld.CreateCartridge("5.56mm", 900f, 1f);
        Gun gun = GameWorld.BuildGun("Snow Rifle", cartridge, SlotType.SHOULDER);
        GameWorld.InsertMagazine(gun, GameWorld.BuildMagazine(cartridge, 30));
        gun.SlidePull();
        gun.transform.SetPositionAndRotation(new Vector3(6f, 1.5f, 6f), Quaternion.LookRotation(Vector3.down));
        try
        {
            Host.Program.RunFrames(90);
            static int Tiles() => int.Parse(SnowTrails.Status.Split(' ')[2]);
            Assert.StartsWith("active - ", SnowTrails.Status);
            int prints = Tiles();
            gun.Fire();
            Host.Program.RunFrames(30);
            Assert.True(Tiles() > prints, SnowTrails.Status);
        }
        finally
        {
            UnityEngine.Object.Destroy(gun.gameObject);
            UnityEngine.Object.Destroy(snow);
            UnityEngine.Object.Destroy(ground);
            Host.Program.LoadLevel("Test Range", "Host.TestRange");
            Host.Program.RunFrames(30);
        }
    }
}
