using DalvoRo.Modules.Milsim;
using Xunit;

namespace DalvoRo.Tests;

[Collection("host")]
public sealed class MilsimRallyTests : MilsimTestBase
{
    [Fact]
    public void TheSquadLeaderPlacesARallyAheadRespawnsOnItAndABlastDestroysIt()
    {
        Assert.False(MilsimModule.PlaceRallyHere(false, out var result));
        JoinWithKitAndSpawn();
        Start();
        MoveTo(30f, 0f, 0f);
        Assert.True(MilsimModule.PlaceRallyHere(false, out result), result);
        var rally = Assert.Single(MilsimModule.Respawns, spawn => spawn.IsRally);
        Assert.Equal((30f, 1.25f), (rally.X, rally.Z));
        Assert.False(MilsimModule.PlaceRallyHere(false, out result));
        Assert.Equal("Your team already has a rally", result);

        Assert.True(MilsimModule.SelectRespawn(rally, out result), result);
        int before = rally.RallySpawnsRemaining;
        Host.Program.RunFrames(90 * 16);
        MoveTo(-40f, 0f, 0f);
        Host.Program.Run("hit HEAD 1000");
        Host.Program.RunFrames(90 * 40);
        Assert.True((RigAt - new UnityEngine.Vector3(rally.X, rally.Y, rally.Z)).magnitude < 6f, RigAt.ToString());
        Assert.Equal(before - 1, rally.RallySpawnsRemaining);

        Host.Program.Run($"explode {rally.X} 0.5 {rally.Z + 1f} 4");
        Assert.Equal(RallyDamageState.Destroyed, rally.RallyState);
        Assert.True(MilsimModule.TryDequeueLocalRequestNotice(out var notice));
        Assert.Equal("Rally destroyed", notice);
        Host.Program.RunFrames(2);
        Assert.False(MilsimModule.PlaceRallyHere(false, out result));
    }

    [Fact]
    public void ARallyIsRemovedOnlyWithinFourMetresAndComesBackAfterTheCooldown()
    {
        JoinWithKitAndSpawn();
        Start();
        MoveTo(0f, 0f, 0f);
        Assert.True(MilsimModule.PlaceRallyHere(false, out var result), result);
        MoveTo(10f, 0f, 0f);
        Assert.False(MilsimModule.PlaceRallyHere(true, out result));
        Assert.Equal("Move within 4 m of your rally to remove it", result);
        MoveTo(0f, 0f, 0f);
        Assert.True(MilsimModule.PlaceRallyHere(true, out result), result);
        Assert.DoesNotContain(MilsimModule.Respawns, spawn => spawn.IsRally);
        Assert.False(MilsimModule.PlaceRallyHere(false, out result));
        Assert.StartsWith("Rally ready in 18", result);
        Host.Program.RunFrames(90 * 181);
        Assert.True(MilsimModule.PlaceRallyHere(false, out result), result);
    }
}
