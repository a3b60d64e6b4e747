using DalvoRo.Modules.Medical;
using DalvoRo.Modules.Milsim;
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
        Host.Program.RunFrames(90 * 30);
        Assert.False(MilsimModule.ShouldBlockLocalDamage());
        Host.Program.Run("hit CHEST 40");
        Host.Program.RunFrames(2);
        Assert.NotEqual(MedicalState.Alive, MedicalModule.LocalProfile.State);
    }
}
