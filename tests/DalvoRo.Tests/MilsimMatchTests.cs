/*
 * Drives a whole local match without a lobby: teams, kits, deployment, respawn tickets, and
 * capture points that trade ownership and earn tickets. Each test builds its setup through the
 * base class's JoinWithKitAndSpawn, MoveTo and Start. It then advances time frame by frame and
 * checks the module's public state.
 */
using DalvoRo.Modules.Medical;
using DalvoRo.Modules.Milsim;
using GameHost;
using UnityEngine;
using Xunit;

namespace DalvoRo.Tests;

[Collection("host")]
public sealed class MilsimMatchTests : MilsimTestBase
{
    [Fact]
    public void AMatchStartsWhenReadyDeploysTheKitAndEndsWhenASideRunsOutOfTickets()
    {
        Assert.True(MilsimModule.JoinTeam(MilsimTeam.Team1, out var result), result);
        // A team with no spawn point cannot begin a session, and the refusal text says so.
        Assert.False(MilsimModule.SetSessionActive(true, out result));
        Assert.Contains("has no spawn", result);
        JoinWithKitAndSpawn();
        // The rig is moved away first, so the distance check after Start proves the deployment
        // moved it back within 8 m of the origin.
        MoveTo(40f, 0f, 40f);
        Assert.True(MilsimModule.SetRespawnTokensEnabled(true, out result), result);
        Assert.True(MilsimModule.SetRespawnTokens(1, out result), result);
        Start();
        Assert.True(RigAt.magnitude < 8f, RigAt.ToString());
        Assert.Contains(UnityEngine.Object.FindObjectsOfType<Il2CppSLZ.Marrow.Gun>(), gun => gun.name == "Test Rifle");
        Assert.Equal(1, MilsimModule.GetTeamTokens(MilsimTeam.Team1));

        // Spawn protection is waited out first; otherwise the lethal hit would be blocked.
        Host.Program.RunFrames(90 * 16);
        Host.Program.Run("hit HEAD 1000");
        // This waits at most 60 seconds and stops on the first frame that shows game over.
        for (int i = 0; i < 90 * 60 && !MilsimModule.GameOverActive; i++) Host.Program.RunFrames(1);
        Assert.True(MilsimModule.GameOverActive);
        // Team1 loses because the one player spent the team's only ticket by dying.
        Assert.Equal(MilsimTeam.Team1, MilsimModule.GameOverLoser);
        // After 7 more seconds the game-over screen and the session both end. Team1's tickets are
        // back at the configured 1.
        Host.Program.RunFrames(90 * 7);
        Assert.False(MilsimModule.SessionActive);
        Assert.False(MilsimModule.GameOverActive);
        Assert.Equal(1, MilsimModule.GetTeamTokens(MilsimTeam.Team1));
    }

    [Fact]
    public void StandingInsideAPointForTheHoldTimeCapturesItAndItsTicketsFollow()
    {
        JoinWithKitAndSpawn();
        MoveTo(30f, 0f, 0f);
        Assert.True(MilsimModule.AddPointHere(out var result), result);
        var point = MilsimModule.Points[^1];
        Assert.True(MilsimModule.SetCaptureHold(5f, out result), result);
        Assert.True(MilsimModule.SetRespawnTokensEnabled(true, out result), result);
        Assert.True(MilsimModule.SetCaptureTicketReward(7f, out result), result);
        Assert.True(MilsimModule.SetCaptureTicketsPerMinute(60f, out result), result);
        Start();
        // Standing 3 m from a point the player's own team owns does not start a capture, so
        // progress stays at 0.
        Assert.True(MilsimModule.SetPointOwner(point, MilsimTeam.Team1, out result), result);
        MoveTo(point.X + 3f, point.Y, point.Z);
        Host.Program.RunFrames(90 * 2);
        Assert.Equal(0f, MilsimModule.CaptureProgress01);
        // Once the point belongs to Team2, 2 seconds inside it show CAPTURING while the owner is
        // still Team2.
        Assert.True(MilsimModule.SetPointOwner(point, MilsimTeam.Team2, out result), result);
        Host.Program.RunFrames(90 * 2);
        Assert.Equal("CAPTURING", MilsimModule.CaptureVerb);
        Assert.Equal(MilsimTeam.Team2, point.Owner);
        int tokens = MilsimModule.GetTeamTokens(MilsimTeam.Team1);
        // A total of 6 seconds inside passes the 5-second hold, so the point flips to Team1. Team1
        // gains the 7-ticket reward, plus at most one tick at 60 per minute.
        Host.Program.RunFrames(90 * 4);
        Assert.Equal(MilsimTeam.Team1, point.Owner);
        Assert.InRange(MilsimModule.GetTeamTokens(MilsimTeam.Team1), tokens + 7, tokens + 8);
        MoveTo(0f, 0f, 0f);
        // Away from the point, Team1 still earns about 1 ticket a second while it owns it, so 10
        // seconds add 9 to 11.
        Host.Program.RunFrames(90 * 10);
        Assert.InRange(MilsimModule.GetTeamTokens(MilsimTeam.Team1), tokens + 7 + 9, tokens + 7 + 11);
    }
}
