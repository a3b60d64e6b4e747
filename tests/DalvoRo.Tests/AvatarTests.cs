/*
 * Checks that the Team1 Standard preset's avatar, taken from what the rig wore, is put on when the
 * match deploys and put back after the wearer swaps to another avatar. Finally clears the preset
 * and restores the avatar the rig started with.
 */
using DalvoRo.Modules.Milsim;
using GameHost;
using Xunit;

namespace DalvoRo.Tests;

[Collection("host")]
public sealed class AvatarTests : MilsimTestBase
{
    [Fact]
    public void TheLoadoutAvatarIsPutOnWhenTheMatchDeploysAndAgainAfterTheWearerSwapsAway()
    {
        var rig = GameWorld.LocalRig;
        string worn = rig.avatarID;
        GameWorld.InstallCrate("Test.Avatars.Rifleman", "Rifleman", null);
        try
        {
            rig.SwapAvatarCrate("Test.Avatars.Rifleman");
            Assert.True(MilsimLoadouts.SetPresetAvatarFromCurrent("Standard", MilsimTeam.Team1, out var result), result);
            rig.SwapAvatarCrate("Test.Avatars.Civilian");
            JoinWithKitAndSpawn();
            Start();
            Assert.Equal("Test.Avatars.Rifleman", rig.avatarID);
            rig.SwapAvatarCrate("Test.Avatars.Civilian");
            // 540 frames, 6 s at 90 frames a second, for the avatar to be put back.
            Host.Program.RunFrames(90 * 6);
            Assert.Equal("Test.Avatars.Rifleman", rig.avatarID);
        }
        finally
        {
            MilsimLoadouts.ClearPresetAvatar("Standard", MilsimTeam.Team1, out _);
            rig.SwapAvatarCrate(worn);
        }
    }
}
