using DalvoRo.Modules.Medical;
using Xunit;

namespace DalvoRo.Tests;

/// <summary>In a running match the kit's supplies are counted and used up, and a fresh deployment is protected.</summary>
[Collection("host")]
public sealed class MedicalSupplyTests : MilsimTestBase
{
    [Fact]
    public void InAMatchSpawnProtectionBlocksHitsAndEachTreatmentUsesOneOfTheKitsSupplies()
    {
        JoinWithKitAndSpawn();
        Start();
        try
        {
            Assert.Equal("B2 | S1 | K0 | M1 | IV0", MedicalModule.GetSupplyStatusLine());
            int count = MedicalModule.RealDamageCount;
            MedicalTests.Run("hit LEFTLOWERLEG 20 Explosive", "frames 2");
            Assert.Equal((count, MedicalState.Alive), (MedicalModule.RealDamageCount, MedicalModule.LocalState));

            Host.Program.RunFrames(90 * 12);
            MedicalTests.Run("hit LEFTLOWERLEG 20 Explosive", "frames 2");
            Assert.Equal(MedicalState.Injured, MedicalModule.LocalState);
            MedicalTreatmentTests.OpenWithBinding();
            MedicalTreatmentTests.Press("TagFill_LeftLeg");
            MedicalTreatmentTests.Press("SlotIcon_1");
            Host.Program.RunFrames(300);
            Assert.False(MedicalModule.LocalProfile.HasActiveBleeding);
            Assert.Equal("1x", MedicalTreatmentCatalog.FormatSupply(MedicalTreatmentCatalog.Options[0]));
            MedicalTreatmentTests.Press("SlotIcon_3");
            Assert.False(MedicalTreatmentRunner.IsRunning);

            Assert.False(MedicalModule.ApplyTreatment(MedicalTreatmentType.Medkit, MedicalBodyRegion.LeftLeg, out string refusal));
            Assert.Equal("No medkits remaining", refusal);
            Assert.True(MedicalModule.ApplyTreatment(MedicalTreatmentType.Morphine, null, out _));
            Assert.Equal("B1 | S1 | K0 | M0 | IV0", MedicalModule.GetSupplyStatusLine());
        }
        finally { MedicalQuickMenu.Close("test end"); }
    }
}
