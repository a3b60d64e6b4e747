/*
 * Checks loadout weight and weapon stance for a MilsimTestBase player. The first test joins with a
 * kit and reads the weight module's mass and tier, then reads them again once both hands hold a
 * machine gun. The second raises and lowers a rifle and compares walk distances against the stance
 * speed factor.
 */
using DalvoRo.Modules.Milsim;
using GameHost;
using Il2CppSLZ.Marrow;
using Xunit;

namespace DalvoRo.Tests;

[Collection("host")]
public sealed class WeightTests : MilsimTestBase
{
    [Fact]
    public void TheDeployedKitWeighsOnTheBaseKitAndTwoMachineGunsInHandMakeTheSoldierAFightingLoad()
    {
        // The module is inactive until the kit is deployed and started. Sixty frames later the kit
        // alone must weigh 17 to 21.9 kg and rank Light.
        Assert.False(LoadoutWeightModule.Active);
        JoinWithKitAndSpawn();
        Start();
        Host.Program.RunFrames(60);
        Assert.True(LoadoutWeightModule.Active);
        Assert.InRange(LoadoutWeightModule.CurrentMassKg, 17f, 21.9f);
        Assert.Equal(EncumbranceTier.Light, LoadoutWeightModule.Tier);

        var cartridge = GameWorld.CreateCartridge("7.62mm", 850f, 1f);
        var left = GameWorld.BuildGun("M249 Machine Gun", cartridge, SlotType.SHOULDER);
        var right = GameWorld.BuildGun("M240 Machine Gun", cartridge, SlotType.SHOULDER);
        var rig = GameWorld.LocalRig.physicsRig;
        try
        {
            // A shoulder-slot machine gun in each hand must lift the tier to Fighting, with
            // nonzero encumbrance and a mass factor above 1.2.
            rig.leftHand.AttachObject(left.triggerGrip.gameObject);
            rig.rightHand.AttachObject(right.triggerGrip.gameObject);
            Host.Program.RunFrames(60);
            Assert.Equal(EncumbranceTier.Fighting, LoadoutWeightModule.Tier);
            Assert.True(LoadoutWeightModule.Encumbrance01 > 0f);
            Assert.True(LoadoutWeightModule.MassFactor > 1.2f, LoadoutWeightModule.MassFactor.ToString());
        }
        finally
        {
            rig.leftHand.DetachObject();
            rig.rightHand.DetachObject();
            UnityEngine.Object.Destroy(left.gameObject);
            UnityEngine.Object.Destroy(right.gameObject);
        }
    }

    [Fact]
    public void ARaisedRifleIsAimingAndSlowsTheWalkAndALoweredOneIsReadyAtFullSpeed()
    {
        // Measures the z distance the rig covers for one walk command, reading RigAt before and
        // after.
        float Walk() { float z = RigAt.z; MedicalTests.Run("walk 0 1 90"); return RigAt.z - z; }
        try
        {
            MedicalTests.Run("gun", "reach RIGHT 0 -0.2 0.3", "frames 90");
            Assert.Equal(WeaponStance.Stance.Aiming, WeaponStance.Current);
            Assert.Equal(0.65f, WeaponStance.SpeedFactor, 0.01f);
            float aiming = Walk();
            MedicalTests.Run("reach RIGHT 0 -0.7 0", "frames 90");
            Assert.Equal(WeaponStance.Stance.Ready, WeaponStance.Current);
            Assert.Equal(1f, WeaponStance.SpeedFactor, 0.02f);
            // The aiming walk must be 0.65 of the ready walk within 0.02; for example, 0.65 m
            // against 1 m. The factor must therefore show in actual movement, not only in the
            // reported value.
            Assert.Equal(0.65f, aiming / Walk(), 0.02f);
        }
        finally { MedicalTests.Run("release"); }
    }
}
