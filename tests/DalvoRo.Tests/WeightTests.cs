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
}
