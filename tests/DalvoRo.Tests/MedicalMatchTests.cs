/*
 * Runs medical and lifecycle checks inside a live match started through the shared milsim base.
 * Hits are ignored during spawn protection, and treatments draw down the kit counts shown as B, S,
 * K, M and IV. A player who picks a team late still receives the kit, and death retires the kit's
 * weapons before the respawn redeploys them.
 */
using DalvoRo.Modules.Medical;
using DalvoRo.Modules.Milsim;
using DalvoRo.Modules.PlayerLifecycle;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using UnityEngine;
using Xunit;

namespace DalvoRo.Tests;

/// <summary>Medical and lifecycle jobs inside a running match: spawn protection, the kit's supplies, death and redeployment.</summary>
[Collection("host")]
public sealed class MedicalMatchTests : MilsimTestBase
{
    [Fact]
    public void InAMatchSpawnProtectionBlocksHitsAndEachTreatmentUsesOneOfTheKitsSupplies()
    {
        JoinWithKitAndSpawn();
        Start();
        try
        {
            // The counts are bandage, splint, medkit, morphine and saline. The kit 2, 1, 0, 1, 0
            // is the same one the Rifleman preset and a default supply rule resolve to.
            Assert.Equal("B2 | S1 | K0 | M1 | IV0", MedicalModule.GetSupplyStatusLine());
            int count = MedicalModule.RealDamageCount;
            MedicalTests.Run("hit LEFTLOWERLEG 20 Explosive", "frames 2");
            // Right after the start, spawn protection absorbs the hit: the real-damage counter
            // stays put and the player stays Alive.
            Assert.Equal((count, MedicalState.Alive), (MedicalModule.RealDamageCount, MedicalModule.LocalState));

            // At 90 frames a second this is 12 seconds, long enough for spawn protection to lapse
            // so the next hit lands.
            Host.Program.RunFrames(90 * 12);
            MedicalTests.Run("hit LEFTLOWERLEG 20 Explosive", "frames 2");
            Assert.Equal(MedicalState.Injured, MedicalModule.LocalState);
            MedicalTreatmentTests.OpenWithBinding();
            MedicalTreatmentTests.Press("TagFill_LeftLeg");
            MedicalTreatmentTests.Press("SlotIcon_1");
            Host.Program.RunFrames(300);
            Assert.False(MedicalModule.LocalProfile.HasActiveBleeding);
            // One bandage was spent, leaving 1 of the kit's 2.
            Assert.Equal("1x", MedicalTreatmentCatalog.FormatSupply(MedicalTreatmentCatalog.Options[0]));
            MedicalTreatmentTests.Press("SlotIcon_3");
            // Slot 3 is the medkit, and with K0 the runner refuses to start.
            Assert.False(MedicalTreatmentRunner.IsRunning);

            Assert.False(MedicalModule.ApplyTreatment(MedicalTreatmentType.Medkit, MedicalBodyRegion.LeftLeg, out string refusal));
            Assert.Equal("No medkits remaining", refusal);
            Assert.True(MedicalModule.ApplyTreatment(MedicalTreatmentType.Morphine, null, out _));
            Assert.Equal("B1 | S1 | K0 | M0 | IV0", MedicalModule.GetSupplyStatusLine());
        }
        finally { MedicalQuickMenu.Close("test end"); }
    }

    [Fact]
    public void APlayerWhoPicksATeamOnTheDashboardAfterTheStartIsIssuedTheKitsSupplies()
    {
        Assert.True(MilsimModule.AddRespawnHere(MilsimTeam.Team1, out var result), result);
        Assert.True(MilsimModule.SetSessionActive(true, out result), result);
        DashboardTests.OpenHome();
        try
        {
            // Back leads from the team page to the supplies page, where the kit detail must show
            // the same counts as in the match test above.
            foreach (var name in new[] { "HomeContinue", "GameTeam", "TeamPick_Team1", "TeamPick_Team1", "Back", "GameSupplies" }) DashboardTests.Press(name);
            Assert.Equal("B2 | S1 | K0 | M1 | IV0", DashboardTests.Text("KitMedical_Detail"));
        }
        finally { UIRig.Instance.popUpMenu.Deactivate(); }
    }

    [Fact]
    public void DeathInAMatchRetiresTheKitsWeaponsAtTheCorpseBarrierAndTheRespawnRedeploysTheKit()
    {
        JoinWithKitAndSpawn();
        Start();
        Host.Program.RunFrames(90 * 12);
        Gun rifle = GameHost.GameWorld.LocalRig.GetComponentInChildren<Gun>();
        Assert.NotNull(rifle);
        MedicalTests.Run("hit HEAD 2", "frames 2");
        Assert.Equal(PlayerLifecyclePhase.DeadHold, PlayerLifecycleModule.Phase);
        // Waits in 10-frame steps, at most 6000 frames, while the lifecycle is still holding the
        // death or waiting at the corpse barrier.
        for (int i = 0; i < 600 && PlayerLifecycleModule.Phase is PlayerLifecyclePhase.DeadHold or PlayerLifecyclePhase.CorpseSnapshotBarrier; i++)
            Host.Program.RunFrames(10);
        Assert.False(rifle.gameObject.activeInHierarchy);
        Host.Program.RunFrames(90 * 6);
        Assert.Equal((PlayerLifecyclePhase.Idle, MedicalState.Alive), (PlayerLifecycleModule.Phase, MedicalModule.LocalState));
        // The respawn puts the rig within 6 m of the world origin.
        Assert.InRange(Vector3.Distance(GameHost.GameWorld.LocalRig.transform.position, Vector3.zero), 0f, 6f);
        Gun redeployed = GameHost.GameWorld.LocalRig.GetComponentInChildren<Gun>();
        Assert.True(redeployed && redeployed.gameObject.activeInHierarchy);
    }
}
