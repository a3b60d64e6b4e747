/*
 * Checks that the fall command hurts the legs, and at high speed the chest, of the local medical
 * profile once the match-only gate is off. It also checks that with default settings a landing
 * outside a match changes nothing. Each test first runs 300 frames so the module has settled.
 */
using DalvoRo.Modules.Medical;
using Xunit;

namespace DalvoRo.Tests;

[Collection("host")]
public sealed class FallDamageTests
{
    [Theory]
    [InlineData(5f, 0f, 0f, "Alive")]
    [InlineData(12f, 36.68f, 0f, "Injured")]
    [InlineData(25f, 0f, 140f, "Dead")]
    public void ALandingAboveTheSafeSpeedHurtsTheLegsAndAVeryHardOneTheChest(float speed, float legTrauma, float chestTrauma, string state)
    {
        HostFixture.BeginBehindTheLock();
        MedicalProfile profile = MedicalModule.LocalProfile;
        try
        {
            // Fall damage counts in a running milsim game unless the dashboard turns that limit off.
            FallDamageModule.SetMatchOnly(false);
            Host.Program.RunFrames(300);
            // At 12 m/s each leg gets 36.68 trauma and the player is Injured; at 25 m/s the chest
            // gets 140 and the player dies. At 5 m/s nothing is logged, since only speeds above 7
            // are checked for the landing line.
            string output = MedicalTests.Run($"fall {speed}");
            Assert.Equal(legTrauma, profile.GetTrauma(MedicalBodyRegion.LeftLeg), 1);
            Assert.Equal(legTrauma, profile.GetTrauma(MedicalBodyRegion.RightLeg), 1);
            if (chestTrauma > 0f) Assert.Equal(chestTrauma, profile.GetTrauma(MedicalBodyRegion.Chest), 1);
            Assert.Equal(state, profile.State.ToString());
            Assert.Equal(speed > 7f, output.Contains($"[FallDamage] Landed at {speed:0.00} m/s"));
        }
        finally
        {
            // Restores the match-only gate and the profile even when an assertion fails, so later
            // tests see the defaults.
            FallDamageModule.SetMatchOnly(true);
            MedicalTests.ResetProfile();
        }
    }

    [Fact]
    public void OutsideAMatchTheDefaultSettingsIgnoreLandings()
    {
        HostFixture.BeginBehindTheLock();
        Host.Program.RunFrames(300);
        MedicalTests.Run("fall 15");
        Assert.Equal(MedicalState.Alive, MedicalModule.LocalState);
        Assert.Equal("Fall damage applies during a running milsim game", FallDamageModule.GetStatusLine());
    }
}
