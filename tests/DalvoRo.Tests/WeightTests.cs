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
        var rig = GameWorld.LocalRig.physicsRig;
        var rifle = GameWorld.BuildGun("M4 Rifle", GameWorld.CreateCartridge("5.56mm", 900f, 1f), SlotType.SHOULDER);
        rig.rightHand.AttachObject(rifle.triggerGrip.gameObject);
        try
        {
            UnityEngine.Transform head = BoneLib.Player.Head;
            for (int i = 0; i < 90; i++)
            {
                rig.rightHand.transform.SetPositionAndRotation(head.position + head.forward * 0.3f - UnityEngine.Vector3.up * 0.2f, head.rotation);
                Host.Program.RunFrames(1);
            }
            Assert.Equal(WeaponStance.Stance.Aiming, WeaponStance.Current);
            Assert.Equal(0.65f, WeaponStance.SpeedFactor, 0.01f);
            for (int i = 0; i < 90; i++)
            {
                rig.rightHand.transform.SetPositionAndRotation(head.position - UnityEngine.Vector3.up * 0.7f, UnityEngine.Quaternion.LookRotation(UnityEngine.Vector3.down));
                Host.Program.RunFrames(1);
            }
            Assert.Equal(WeaponStance.Stance.Ready, WeaponStance.Current);
            Assert.Equal(1f, WeaponStance.SpeedFactor, 0.02f);
        }
        finally
        {
            rig.rightHand.DetachObject();
            UnityEngine.Object.Destroy(rifle.gameObject);
        }
    }
}
