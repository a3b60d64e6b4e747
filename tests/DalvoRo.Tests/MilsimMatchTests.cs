using DalvoRo.Modules.Medical;
using DalvoRo.Modules.Milsim;
using GameHost;
using UnityEngine;
using Xunit;

namespace DalvoRo.Tests;

/// <summary>
/// A level floor, the local player on Ukraine with a one-rifle "Standard" kit, and the undoing of
/// everything a milsim test sets up (match, points, spawns, team, kit, rules, floor).
/// </summary>
public abstract class MilsimTestBase : IDisposable
{
    protected readonly GameObject Ground;
    readonly float _hold = MilsimModule.CaptureHoldSeconds;
    readonly bool _tokensOn = MilsimRules.RespawnTokensEnabled;
    readonly int _tokens = MilsimRules.RespawnTokensPerTeam;
    readonly int _reward = MilsimRules.CaptureTicketReward, _income = MilsimRules.CaptureTicketsPerMinute;

    protected MilsimTestBase()
    {
        HostFixture.BeginBehindTheLock();
        Ground = new GameObject("Ground");
        Ground.transform.position = new Vector3(0f, -0.5f, 0f);
        Ground.AddComponent<BoxCollider>().size = new Vector3(400f, 1f, 400f);
        MoveTo(0f, 0f, 0f);
        GameWorld.InstallCrate("Test.Rifle", "Test Rifle", () => GameWorld.BuildGun("Test Rifle",
            GameWorld.CreateCartridge("5.56mm", 900f, 1f), Il2CppSLZ.Marrow.SlotType.SHOULDER).gameObject);
        Assert.True(MilsimLoadouts.StorePreset("Standard", MilsimTeam.Team1, new List<string> { "Test.Rifle" }));
    }

    protected static RigPosition Rig => new(GameWorld.LocalRig.transform.position);
    protected readonly record struct RigPosition(Vector3 At);

    protected static void MoveTo(float x, float y, float z)
    {
        GameWorld.LocalRig.transform.position = new Vector3(x, y, z);
        Host.Program.RunFrames(2);
    }

    /// <summary>Joins Ukraine, takes the kit and puts a Ukraine spawn at the origin.</summary>
    private protected static MilsimRespawnPoint JoinWithKitAndSpawn()
    {
        Assert.True(MilsimModule.JoinTeam(MilsimTeam.Team1, out var result), result);
        Assert.True(MilsimModule.SetOwnLoadout("Standard", out result), result);
        MoveTo(0f, 0f, 0f);
        Assert.True(MilsimModule.AddRespawnHere(MilsimTeam.Team1, out result), result);
        return MilsimModule.Respawns[^1];
    }

    protected static void Start()
    {
        Assert.True(MilsimModule.SetSessionActive(true, out var result), result);
        Host.Program.RunFrames(300);
        Assert.True(MilsimModule.IsLocalDeployed);
    }

    public virtual void Dispose()
    {
        MilsimModule.SetSessionActive(false, out _);
        foreach (var point in MilsimModule.Points.ToArray()) MilsimModule.RemovePoint(point, out _);
        foreach (var spawn in MilsimModule.Respawns.ToArray()) MilsimModule.RemoveRespawn(spawn, out _);
        MilsimModule.LeaveTeam(out _);
        MilsimModule.SetCaptureHold(_hold, out _);
        MilsimModule.SetRespawnTokensEnabled(_tokensOn, out _);
        MilsimModule.SetRespawnTokens(_tokens, out _);
        MilsimModule.SetCaptureTicketReward(_reward, out _);
        MilsimModule.SetCaptureTicketsPerMinute(_income, out _);
        MilsimLoadouts.StorePreset("Standard", MilsimTeam.Team1, new List<string>());
        MedicalModule.ResetLocalProfile("test end");
        UnityEngine.Object.Destroy(Ground);
        Host.Program.RunFrames(2);
    }
}

[Collection("host")]
public sealed class MilsimMatchTests : MilsimTestBase
{
    [Fact]
    public void AMatchStartsWhenReadyDeploysTheKitAndEndsWhenASideRunsOutOfTickets()
    {
        Assert.True(MilsimModule.JoinTeam(MilsimTeam.Team1, out var result), result);
        Assert.False(MilsimModule.SetSessionActive(true, out result));
        Assert.Contains("has no spawn", result);
        JoinWithKitAndSpawn();
        MoveTo(40f, 0f, 40f);
        Assert.True(MilsimModule.SetRespawnTokensEnabled(true, out result), result);
        Assert.True(MilsimModule.SetRespawnTokens(1, out result), result);
        Start();
        Assert.True(Rig.At.magnitude < 8f, Rig.At.ToString());
        Assert.Contains(UnityEngine.Object.FindObjectsOfType<Il2CppSLZ.Marrow.Gun>(), gun => gun.name == "Test Rifle");
        Assert.Equal(1, MilsimModule.GetTeamTokens(MilsimTeam.Team1));

        Host.Program.RunFrames(90 * 16);
        Host.Program.Run("hit HEAD 1000");
        for (int i = 0; i < 90 * 60 && !MilsimModule.GameOverActive; i++) Host.Program.RunFrames(1);
        Assert.True(MilsimModule.GameOverActive);
        Assert.Equal(MilsimTeam.Team1, MilsimModule.GameOverLoser);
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
        int tokens = MilsimModule.GetTeamTokens(MilsimTeam.Team1);
        MoveTo(point.X + 3f, point.Y, point.Z);
        Host.Program.RunFrames(90 * 2);
        Assert.True("CAPTURING" == MilsimModule.CaptureVerb, $"{MilsimModule.CaptureLabel} {MilsimModule.CaptureVerb} {MilsimModule.CaptureProgress01} rig {Rig.At} point {point.X},{point.Y},{point.Z} {point.LevelName} {MilsimModule.CurrentSceneName} dep {MilsimModule.IsLocalDeployed} {MilsimModule.SessionActive}");
        Assert.Equal(MilsimTeam.Unassigned, point.Owner);
        Host.Program.RunFrames(90 * 4);
        Assert.Equal(MilsimTeam.Team1, point.Owner);
        Assert.InRange(MilsimModule.GetTeamTokens(MilsimTeam.Team1), tokens + 7, tokens + 8);
        MoveTo(0f, 0f, 0f);
        Host.Program.RunFrames(90 * 10);
        Assert.InRange(MilsimModule.GetTeamTokens(MilsimTeam.Team1), tokens + 7 + 9, tokens + 7 + 11);
    }
}
