using DalvoRo.Modules.Milsim;
using DalvoRo.Modules.PlayerLifecycle;
using GameHost;
using UnityEngine;
using Xunit;

namespace DalvoRo.Tests;

[Collection("host")]
public sealed class MilsimMovementTests : MilsimTestBase
{
    [Fact]
    public void TheSpeedSettingScalesTheNativeWalkAndADownedPlayerCannotJump()
    {
        var saved = (MovementController.SpeedMultiplier, MovementController.ReadySpeedEnabled, MovementController.SlopeGripEnabled);
        var remap = GameWorld.LocalRig.remapHeptaRig;
        try
        {
            Assert.True(MovementController.SetReadySpeedEnabled(false));
            Assert.True(MovementController.SetSpeedMultiplier(2f));
            Assert.Equal(1.25f, MovementController.SpeedMultiplier);
            Assert.False(MovementController.SetSpeedMultiplier(float.NaN));
            Assert.True(MovementController.SetSpeedMultiplier(0.5f));
            Host.Program.RunFrames(2);
            float before = GameWorld.LocalRig.transform.position.z, cap = remap.maxVelocity;
            remap.ApplyMovement(new Vector2(0f, 1f), true, 1f);
            Assert.Equal(cap * 0.5f * 0.97f, GameWorld.LocalRig.transform.position.z - before, 3);
            Assert.Equal(cap, remap.maxVelocity);

            for (int i = 0; i < 30 && !PlayerLifecycleModule.Active; i++) { Host.Program.Run("hit HEAD 1000"); Host.Program.RunFrames(90); }
            remap.Jump();
            Assert.False(remap.jumping);
            for (int i = 0; i < 90 * 60 && PlayerLifecycleModule.Active; i++) Host.Program.RunFrames(1);
            remap.Jump();
            Assert.True(remap.jumping);
        }
        finally
        {
            remap.jumping = false;
            MovementController.SetSpeedMultiplier(saved.Item1);
            MovementController.SetReadySpeedEnabled(saved.Item2);
            MovementController.SetSlopeGripEnabled(saved.Item3);
        }
    }
}
