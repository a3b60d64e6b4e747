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
    readonly List<string> _standardKit = StandardKit(MilsimTeam.Team1);

    /// <summary>The items of the side's "Standard" preset now, to store again at the end.</summary>
    private protected static List<string> StandardKit(MilsimTeam team) => new(((dynamic)typeof(MilsimLoadouts).GetMethod("FindPreset",
        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.Invoke(null, new object[] { "Standard", team })!).Items);

    protected MilsimTestBase()
    {
        HostFixture.BeginBehindTheLock();
        // Players other tests left on the roster are moved off their teams, as the host would.
        foreach (var entry in MilsimModule.GetRoster().Skip(1).Where(e => e.Team != MilsimTeam.Unassigned))
            Assert.True(MilsimModule.SetTeam(entry, MilsimTeam.Unassigned, out var moved), moved);
        Ground = new GameObject("Ground");
        Ground.transform.position = new Vector3(0f, -0.5f, 0f);
        Ground.AddComponent<BoxCollider>().size = new Vector3(400f, 1f, 400f);
        MoveTo(0f, 0f, 0f);
        GameWorld.InstallCrate("Test.Rifle", "Test Rifle", () => GameWorld.BuildGun("Test Rifle",
            GameWorld.CreateCartridge("5.56mm", 900f, 1f), Il2CppSLZ.Marrow.SlotType.SHOULDER).gameObject);
        Assert.True(MilsimLoadouts.StorePreset("Standard", MilsimTeam.Team1, new List<string> { "Test.Rifle" }));
    }

    protected static Vector3 RigAt => GameWorld.LocalRig.transform.position;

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
        MilsimLoadouts.StorePreset("Standard", MilsimTeam.Team1, _standardKit);
        MedicalModule.ResetLocalProfile("test end");
        foreach (var gun in UnityEngine.Object.FindObjectsOfType<Il2CppSLZ.Marrow.Gun>()) UnityEngine.Object.Destroy(gun.gameObject);
        UnityEngine.Object.Destroy(Ground);
        Host.Program.RunFrames(2);
    }
}
