/*
 * Checks that the movement speed multiplier scales the native walk, and that a downed player can
 * neither walk nor jump until the downed state ends. The three movement settings are saved before
 * the test and restored in finally, even if an assert fails.
 */
using DalvoRo.Modules.Milsim;
using DalvoRo.Modules.PlayerLifecycle;
using GameHost;
using Xunit;

namespace DalvoRo.Tests;

[Collection("host")]
public sealed class MilsimMovementTests : MilsimTestBase
{
    [Fact]
    public void TheSpeedSettingScalesTheNativeWalkAndADownedPlayerCannotWalkOrJump()
    {
        var saved = (MovementController.SpeedMultiplier, MovementController.ReadySpeedEnabled, MovementController.SlopeGripEnabled);
        var remap = GameWorld.LocalRig.remapHeptaRig;
        try
        {
            Assert.True(MovementController.SetReadySpeedEnabled(false));
            Assert.True(MovementController.SetSpeedMultiplier(2f));
            // A request of 2 is accepted but stored as 1.25, the top of the allowed range.
            Assert.Equal(1.25f, MovementController.SpeedMultiplier);
            Assert.False(MovementController.SetSpeedMultiplier(float.NaN));
            Assert.True(MovementController.SetSpeedMultiplier(0.5f));
            // The walk runs 90 frames at multiplier 0.5. It should cover maxVelocity × 0.5 × 0.97
            // to three decimal places, so a cap of 3 gives 1.455 m. The cap itself stays
            // unchanged.
            float before = RigAt.z, cap = remap.maxVelocity;
            MedicalTests.Run("walk 0 1 90");
            Assert.Equal(cap * 0.5f * 0.97f, RigAt.z - before, 3);
            Assert.Equal(cap, remap.maxVelocity);

            // The lethal hit is repeated, at most 30 times a second apart, until the lifecycle
            // module reports the player down.
            for (int i = 0; i < 30 && !PlayerLifecycleModule.Active; i++) { Host.Program.Run("hit HEAD 1000"); Host.Program.RunFrames(90); }
            Assert.Contains("walked 0.00 m", MedicalTests.Run("walk 0 1 90"));
            Assert.Contains("jump: stayed on the ground", MedicalTests.Run("jump"));
            // This waits up to 60 seconds for the downed state to end, after which a jump works
            // again.
            for (int i = 0; i < 90 * 60 && PlayerLifecycleModule.Active; i++) Host.Program.RunFrames(1);
            Assert.Contains("jump: jumped", MedicalTests.Run("jump"));
        }
        finally
        {
            MovementController.SetSpeedMultiplier(saved.Item1);
            MovementController.SetReadySpeedEnabled(saved.Item2);
            MovementController.SetSlopeGripEnabled(saved.Item3);
        }
    }
}
