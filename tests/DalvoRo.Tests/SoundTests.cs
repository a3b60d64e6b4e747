using DalvoRo.Modules;
using DalvoRo.Modules.SoundFramework;
using GameHost;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Audio;
using UnityEngine;
using Xunit;

namespace DalvoRo.Tests;

[Collection("host")]
public sealed class SoundTests
{
    /// <summary>Fires a gun of the name at the distance from the player's head; returns the added layers' volumes.</summary>
    static float[] ShootFrom(string name, float metres)
    {
        HostFixture.BeginBehindTheLock();
        Vector3 head = GalriBexPlayer.MainCamera.transform.position;
        var cartridge = GameWorld.CreateCartridge("5.56mm", 900f, 1f);
        Gun gun = GameWorld.BuildGun(name, cartridge, SlotType.SHOULDER);
        GameWorld.InsertMagazine(gun, GameWorld.BuildMagazine(cartridge, 30));
        gun.SlidePull();
        gun.transform.SetPositionAndRotation(head + Vector3.forward * metres, Quaternion.LookRotation(Vector3.up));
        try
        {
            int before = Audio3dManager.Played.Count + 1; // the gun's own report comes first
            gun.Fire();
            // The layers are derived from the shot's clip off the main thread, in real time.
            for (int i = 0; i < 60 && Audio3dManager.Played.Count <= before; i++)
            {
                Host.Program.RunFrames(1);
                Thread.Sleep(5);
            }
            return Audio3dManager.PlayedVolumes.Skip(before).ToArray();
        }
        finally
        {
            UnityEngine.Object.Destroy(gun.gameObject);
            Host.Program.RunFrames(2);
        }
    }

    [Fact]
    public void ARifleShotFarAwayAddsItsMidAndFarLayers()
    {
        float[] volumes = ShootFrom("Distant M4 Rifle", 150f);
        Assert.Equal("Rifle at 150 m | mid 0.51 | far 0.45", GunshotAcousticsModule.GetStatusLine().Split('\n')[0]);
        Assert.Equal(2, volumes.Length);
        Assert.All(volumes, volume => Assert.InRange(volume, 0.1f, 0.5f));
    }

    [Theory]
    [InlineData("Glock pistol", 280f, false)]
    [InlineData("M4 Rifle", 280f, true)]
    [InlineData("M4 Rifle", 30f, false)]
    [InlineData("M24 sniper", 350f, true)]
    [InlineData("M4 Rifle", 350f, false)]
    public void EachWeaponClassIsHeardOutToItsOwnRange(string name, float metres, bool layered)
        => Assert.Equal(layered, ShootFrom(name, metres).Length > 0);
}
