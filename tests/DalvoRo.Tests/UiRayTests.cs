using DalvoRo.Modules.GalriBexUI;
using DalvoRo.Modules.Milsim;
using GalriBex.UI.Core;
using UnityEngine;
using LabFusion.Network;
using Xunit;

namespace DalvoRo.Tests;

/// <summary>The ready room and the tactical map as the player works them: a controller ray on a control and a trigger pull.</summary>
[Collection("host")]
public sealed class UiRayTests : MilsimTestBase
{
    public override void Dispose() { Il2CppSLZ.Bonelab.UIRig.Instance.popUpMenu.Deactivate(); base.Dispose(); }

    [Fact]
    public void TheReadyRoomsTeamKitAndDeployStepsAreTappedWithTheController()
    {
        LoopbackLobby.Host(7795);
        try
        {
            // Sends wait two seconds after joining a lobby; the panel's buttons wait for them.
            Host.Program.RunFrames(90 * 3);
            Assert.True(MilsimModule.JoinTeam(MilsimTeam.Team1, out var result), result);
            Assert.True(MilsimModule.AddRespawnHere(MilsimTeam.Team1, out result), result);
            Assert.True(MilsimModule.LeaveTeam(out result), result);
            Assert.True(MilsimModule.SetSessionActive(true, out result), result);
            Host.Program.RunFrames(60);
            Assert.Contains("Choose a team", UiTests.Texts("GalriBex_LocalReadyRoom"));
            Host.Program.Run("tap Ukraine");
            Assert.Equal(MilsimTeam.Team1, MilsimModule.ReadyRoomTeam);
            Assert.Contains("Choose a loadout", UiTests.Texts("GalriBex_LocalReadyRoom"));
            Host.Program.Run("tap Standard");
            Assert.Contains("Ready to deploy", UiTests.Texts("GalriBex_LocalReadyRoom"));
            Host.Program.Run("tap READY");
            for (int i = 0; i < 90 * 30 && !MilsimModule.IsLocalDeployed; i++) Host.Program.RunFrames(1);
            Assert.True(MilsimModule.IsLocalDeployed);
        }
        finally { LoopbackLobby.Leave(); }
    }

    [Fact]
    public void ASpawnTappedOnTheTacticalMapBecomesTheChosenSpawn()
    {
        JoinWithKitAndSpawn();
        MoveTo(14f, 0f, -12f);
        Assert.True(MilsimModule.AddRespawnHere(MilsimTeam.Team1, out var result), result);
        MilsimRespawnPoint far = MilsimModule.Respawns[^1];
        MoveTo(0f, 0f, 0f);
        Start();
        DashboardTests.PressRadial("Map");
        Host.Program.Run("tap MapSpawnBody_" + far.Id);
        Assert.Equal(far.Id, MilsimModule.SelectedLocalSpawnId);
    }

    /// <summary>Frames of the right trigger: "R" held, then the control under the pointer ("-" none); "g" a new layout, "x" input off.</summary>
    [Theory]
    [InlineData("0 R0 0", "0")]
    [InlineData("0 R0 R1 1", "")]
    [InlineData("R0 0", "")]
    [InlineData("0 R0 R0g 0", "")]
    [InlineData("0 R0 0x", "")]
    [InlineData("- R- -", "")]
    [InlineData("0 R0 0 R1 1", "01")]
    public void APanelPressCountsOnlyWhenReleasedOverTheControlItBeganOn(string frames, string clicks)
    {
        var capture = new PanelPressCapture();
        string got = "";
        int generation = 0;
        foreach (string frame in frames.Split(' '))
        {
            if (frame.Contains('g')) generation++;
            char target = frame.TrimStart('R')[0];
            int hit = capture.Update(false, frame[0] == 'R', -1, target == '-' ? -1 : target - '0', generation, !frame.Contains('x'));
            if (hit >= 0) got += hit;
        }
        Assert.Equal(clicks, got);
    }

    [Theory]
    [InlineData(0.01f, false)]
    [InlineData(1.2f, true)]
    [InlineData(3.4f, true)]
    [InlineData(3.6f, false)]
    public void AControllerRayReachesAPanelFromTwoCentimetresToThreeAndAHalfMetres(float metres, bool hits)
    {
        Transform hand = GameHost.GameWorld.LocalRig.ControllerRig.rightController.transform;
        hand.rotation = Quaternion.identity;
        var panel = new GameObject("RayPanel").AddComponent<RectTransform>();
        panel.position = hand.position + hand.forward * metres;
        try { Assert.Equal(hits, DashboardView.TryControllerPanelHit(panel, true, out _)); }
        finally { UnityEngine.Object.Destroy(panel.gameObject); }
    }
}
