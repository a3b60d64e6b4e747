/*
 * Checks how editor spawn points are placed and used. Placement and moves snap to the floor and
 * are refused where there is no ground. A player who joins after the session starts picks a spawn,
 * deploys on it with the kit, and can return to it later. Distances are measured from RigAt to the
 * spawn's stored coordinates.
 */
using DalvoRo.Modules.Milsim;
using Xunit;

namespace DalvoRo.Tests;

[Collection("host")]
public sealed class MilsimSpawnTests : MilsimTestBase
{
    [Fact]
    public void SpawnsAreAddedMovedRenamedAndRemovedOnTheFloorOnly()
    {
        MoveTo(5f, 0f, 5f);
        Assert.True(MilsimModule.AddRespawnHere(MilsimTeam.Team1, out var result), result);
        var spawn = MilsimModule.Respawns[^1];
        Assert.True(MilsimModule.RenameRespawn(spawn, "Alpha", out result), result);
        Assert.Equal("Alpha", MilsimModule.GetSpawnName(spawn));
        // The rig is 0.5 m up, but the moved spawn is stored at Y 0, so spawns sit on the floor.
        MoveTo(20f, 0.5f, -10f);
        Assert.True(MilsimModule.MoveRespawnHere(spawn.Id, out result), result);
        Assert.Equal((20f, 0f, -10f), (spawn.X, spawn.Y, spawn.Z));
        // At X 500 there is no ground, so both adding and moving a spawn are refused.
        MoveTo(500f, 0f, 0f);
        Assert.False(MilsimModule.AddRespawnHere(MilsimTeam.Team1, out result));
        Assert.Equal("No safe ground in the current level", result);
        Assert.False(MilsimModule.MoveRespawnHere(spawn.Id, out result));
        Assert.True(MilsimModule.RemoveRespawn(spawn, out result), result);
        Assert.DoesNotContain(spawn, MilsimModule.Respawns);
    }

    [Fact]
    public void ALateJoinerSelectsASpawnDeploysWithTheKitAndReturnsToIt()
    {
        MoveTo(0f, 0f, 0f);
        Assert.True(MilsimModule.AddRespawnHere(MilsimTeam.Team1, out var result), result);
        MoveTo(-30f, 0f, 30f);
        Assert.True(MilsimModule.AddRespawnHere(MilsimTeam.Team1, out result), result);
        var far = MilsimModule.Respawns[^1];
        // The session is started before the player has a team, which makes this player a late
        // joiner.
        Assert.True(MilsimModule.SetSessionActive(true, out result), result);
        Host.Program.RunFrames(30);
        // Deploying is refused while the player has no team and no loadout.
        Assert.False(MilsimModule.DeploySelected(out result));

        Assert.True(MilsimModule.JoinTeam(MilsimTeam.Team1, out result), result);
        Assert.True(MilsimModule.SetOwnLoadout("Standard", out result), result);
        Assert.True(MilsimModule.SelectRespawn(far, out result), result);
        // The rig is moved away from the chosen spawn, so landing within 8 m of it shows the
        // deployment teleported the player.
        MoveTo(60f, 0f, 60f);
        Assert.True(MilsimModule.DeploySelected(out result), result);
        Host.Program.RunFrames(90 * 15);
        Assert.True(MilsimModule.IsLocalDeployed);
        Assert.True((RigAt - new UnityEngine.Vector3(far.X, far.Y, far.Z)).magnitude < 8f, RigAt.ToString());
        Assert.Contains(UnityEngine.Object.FindObjectsOfType<Il2CppSLZ.Marrow.Gun>(), gun => gun.name == "Test Rifle");

        MoveTo(80f, 0f, 0f);
        // Returning goes to the selected far spawn, not the first spawn that was added.
        Assert.True(MilsimModule.ReturnToTeamSpawnWithLoadout(out result), result);
        Host.Program.RunFrames(90);
        Assert.True((RigAt - new UnityEngine.Vector3(far.X, far.Y, far.Z)).magnitude < 8f, RigAt.ToString());
    }
}
