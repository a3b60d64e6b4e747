/*
 * Checks two spawn rules through MilsimTestBase's join-and-spawn helpers. A freshly deployed
 * soldier ignores hits until spawn protection runs out, and holding the left hand in the own
 * spawn's resupply crate long enough refills the kit's ammo. Time is driven in frames, 90 to a
 * second as the loops count it.
 */
using DalvoRo.Modules.Medical;
using DalvoRo.Modules.Milsim;
using GameHost;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using UnityEngine;
using Xunit;

namespace DalvoRo.Tests;

[Collection("host")]
public sealed class CrateTests : MilsimTestBase
{
    [Fact]
    public void AFreshlyDeployedSoldierTakesNoHitUntilTheSpawnProtectionEnds()
    {
        JoinWithKitAndSpawn();
        Start();
        Assert.True(MilsimModule.ShouldBlockLocalDamage());
        Host.Program.Run("hit CHEST 40");
        Host.Program.RunFrames(2);
        Assert.Equal(MedicalState.Alive, MedicalModule.LocalProfile.State);
        // 90 × 30 frames, thirty seconds at that rate, must outlast the protection. After that a
        // second 40-point chest hit must change the medical state.
        Host.Program.RunFrames(90 * 30);
        Assert.False(MilsimModule.ShouldBlockLocalDamage());
        Host.Program.Run("hit CHEST 40");
        Host.Program.RunFrames(2);
        Assert.NotEqual(MedicalState.Alive, MedicalModule.LocalProfile.State);
    }

    [Fact]
    public void TheLeftHandHeldAtTheOwnSpawnsResupplyCrateForTenSecondsRefillsTheKitsAmmo()
    {
        var cartridge = AmmoInventory.Instance.lightAmmoGroup.cartridges[0];
        // Gives the Standard preset 90 of the first ammo type and -1 for the other two. The
        // finally block sets all three back to -1.
        Assert.True(MilsimLoadouts.SetPresetAmmo("Standard", MilsimTeam.Team1, 90, -1, -1, out var result), result);
        try
        {
            JoinWithKitAndSpawn();
            Start();
            var crate = UnityEngine.Object.FindObjectsOfType<BoxCollider>().First(c => c.gameObject.activeInHierarchy && c.name == "Supplied ammo resupply crate");
            // Ammo is cleared after deploying so the refill is visible as a change from zero.
            AmmoInventory.Instance.ClearAmmo();
            var hand = GameWorld.LocalRig.physicsRig.leftHand.transform;
            // The hand is set back to the crate's centre on every frame so it never drifts out.
            // After nine seconds there is still no refill; two more seconds must give exactly the
            // preset's 90 rounds of the light cartridge.
            for (int frame = 0; frame < 90 * 9; frame++) { hand.position = crate.bounds.center; Host.Program.RunFrames(1); }
            Assert.Equal(0, AmmoInventory.Instance.GetCartridgeCount(cartridge));
            for (int frame = 0; frame < 90 * 2; frame++) { hand.position = crate.bounds.center; Host.Program.RunFrames(1); }
            Assert.Equal(90, AmmoInventory.Instance.GetCartridgeCount(cartridge));
        }
        finally
        {
            MilsimLoadouts.SetPresetAmmo("Standard", MilsimTeam.Team1, -1, -1, -1, out _);
            AmmoInventory.Instance.ClearAmmo();
        }
    }
}
