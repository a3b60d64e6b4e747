using DalvoRo.Modules.Combat;
using DalvoRo.Modules.Medical;
using GameHost;
using Il2CppSLZ.Marrow;
using UnityEngine;
using Xunit;

namespace DalvoRo.Tests;

[Collection("host")]
public sealed class CombatTests
{
    static Gun HoldGun()
    {
        HostFixture.BeginBehindTheLock();
        Host.Program.Run("gun");
        Host.Program.RunFrames(10);
        return GameWorld.LocalRig.physicsRig.rightHand.m_CurrentAttachedGO.GetComponentInParent<Gun>();
    }

    static void Drop(Gun gun)
    {
        GameWorld.LocalRig.physicsRig.rightHand.DetachObject();
        UnityEngine.Object.Destroy(gun.gameObject);
        Host.Program.RunFrames(10);
    }

    [Fact]
    public void AHeldRifleShotIsClassifiedAndKicksTheGunOnce()
    {
        Gun gun = HoldGun();
        try
        {
            var body = gun.GetComponent<Rigidbody>();
            gun.Fire();
            gun.Fire(); // the same shot seen again within the dedupe window
            Host.Program.RunFrames(6);
            Assert.Equal(GalriBexWeaponType.Rifle, RecoilDynamicsModule.LastWeaponType);
            Assert.Equal(GalriBexAmmoClass.Medium, RecoilDynamicsModule.LastAmmoClass);
            Assert.True(RecoilDynamicsModule.StatusLine.StartsWith("M4 Rifle | Rifle/Medium ammo"), RecoilDynamicsModule.StatusLine);
            Assert.Contains("heat 0.00", RecoilDynamicsModule.StatusLine);
            Assert.True(body.velocity.z < 0f, body.velocity.ToString());
        }
        finally { Drop(gun); }
    }

    [Theory]
    [InlineData("M320 grenade launcher", "GrenadeLauncher")]
    [InlineData("M72 LAW", "AntiTankLauncher")]
    [InlineData("lawnmower", "Unknown")]
    [InlineData("M24 sniper rifle", "SniperRifle")]
    [InlineData("M1911", "Handgun")]
    [InlineData("MP5", "SubmachineGun")]
    [InlineData("M249 SAW", "MachineGun")]
    [InlineData("Mossberg 500 shotgun", "Shotgun")]
    [InlineData("M4 Rifle", "Rifle")]
    public void TheClassifierTakesTheFirstMatchingClass(string name, string expected)
        => Assert.Equal(expected, WeaponClassifier.Classify(name).ToString());

    [Fact]
    public void ALightHandgunProfileHasItsTunedNumbers()
    {
        RecoilProfile profile = RecoilProfileResolver.Resolve(GalriBexWeaponType.Handgun, "Glock 9mm");
        Assert.Equal(0.341f, profile.RearVelocity, 3);
        Assert.Equal(6.38f, profile.SnapDegrees, 2);
        Assert.InRange(profile.ShoveTicks, 1, 8);
    }

    [Fact]
    public void ASimpleJamDryFiresUntilTheSlideIsPulled()
    {
        Gun gun = HoldGun();
        try
        {
            WeaponJammingModule.ForceNextSimpleJam = true;
            gun.Fire();
            Assert.Equal((0, 1), (gun.shotsFired, gun.dryFires));
            Host.Program.RunFrames(20);
            gun.Fire();
            Assert.Equal(0, gun.shotsFired);
            gun.SlidePull();
            Host.Program.RunFrames(2);
            gun.Fire();
            Assert.Equal(1, gun.shotsFired);
        }
        finally { Drop(gun); }
    }

    [Fact]
    public void AMajorJamNeedsTheMagazineOutTheActionCycledAndAMagazineIn()
    {
        Gun gun = HoldGun();
        try
        {
            WeaponJammingModule.ForceNextMajorJam = true;
            gun.Fire();
            Host.Program.RunFrames(2);
            gun.SlidePull(); // with the magazine still in: ignored
            Host.Program.RunFrames(20);
            gun.Fire();
            Assert.Equal((0, 2), (gun.shotsFired, gun.dryFires));
            Magazine magazine = GameWorld.EjectMagazine(gun);
            Host.Program.RunFrames(2);
            gun.SlidePull();
            GameWorld.InsertMagazine(gun, magazine);
            Host.Program.RunFrames(2);
            gun.SlidePull();
            gun.Fire();
            Assert.Equal(1, gun.shotsFired);
        }
        finally { Drop(gun); }
    }

    [Fact]
    public void AMagazineKeepsItsRoundsAcrossEjectAndInsert()
    {
        Gun gun = HoldGun();
        try
        {
            Magazine magazine = GameWorld.EjectMagazine(gun);
            Assert.Equal(29, magazine.magazineState.AmmoCount);
            GameWorld.InsertMagazine(gun, magazine);
            Assert.Equal(29, magazine.magazineState.AmmoCount);
        }
        finally { Drop(gun); }
    }
}
