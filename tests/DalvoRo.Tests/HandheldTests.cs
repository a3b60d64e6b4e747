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
