using BoneLib.BoneMenu;
using DalvoRo.Modules.Milsim;
using GameHost;
using LabFusion.Network;
using UnityEngine;
using Xunit;

namespace DalvoRo.Tests;

[Collection("host")]
public sealed class HandheldTests
{
    public HandheldTests() => HostFixture.BeginBehindTheLock();

    [Fact]
    public void TheFlagPageCyclesTheSizeRefusesOutsideALobbyAndDespawnsAFlagThatIsNotTheAuthoredCloth()
    {
        float scale = MilsimHandheldFlags.SpawnScale;
        GameObject built = null;
        GameWorld.InstallCrate(MilsimHandheldFlags.Barcode, "Faction Cloth", () => built = new GameObject("Faction Cloth"));
        try
        {
            Host.Program.RunFrames(2);
            Assert.True(Menu.Press("GalriBex/Milsim/Handheld Flag/Spawn size: " + scale.ToString("0.00") + "x"));
            Assert.Equal(scale + 0.25f > 2f ? 0.5f : scale + 0.25f, MilsimHandheldFlags.SpawnScale);
            Assert.False(MilsimHandheldFlags.Request(false, out var result));
            Assert.Equal("Join a Fusion lobby to spawn a grabbable flag", result);

            LoopbackLobby.Host(0);
            Host.Program.RunFrames(30);
            Assert.True(Menu.Press("GalriBex/Milsim/Handheld Flag/Spawn Your Flag"));
            Host.Program.RunFrames(180);
            Assert.NotNull(built);
            Assert.False(built.activeInHierarchy);
            Assert.Equal("Absent", MilsimHandheldFlags.Snapshot().Phase);
        }
        finally
        {
            MilsimHandheldFlags.SetSpawnScale(scale);
            LoopbackLobby.Leave();
            Host.Program.RunFrames(2);
        }
    }
}

[Collection("host")]
public sealed class HandheldWorldFlagTests : MilsimTestBase
{
    [Fact]
    public void ACapturePointGetsAFlagPoleWhileTheMatchRunsAndLosesItWhenItEnds()
    {
        JoinWithKitAndSpawn();
        MoveTo(20f, 0f, 20f);
        Assert.True(MilsimModule.AddPointHere(out var result), result);
        string pole = "GalriBexFlagPole_" + MilsimModule.Points[^1].Id;
        Assert.Null(GameObject.Find(pole));
        Start();
        Assert.NotNull(GameObject.Find(pole));
        Assert.True(MilsimModule.SetSessionActive(false, out result), result);
        Host.Program.RunFrames(5);
        Assert.Null(GameObject.Find(pole));
    }
}
