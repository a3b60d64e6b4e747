using DalvoRo.Modules.Admin;
using DalvoRo.Modules.Medical;
using DalvoRo.Modules.Milsim;
using Il2CppTMPro;
using LabFusion.Network;
using UnityEngine;
using Xunit;

namespace DalvoRo.Tests;

/// <summary>The mod's own world-space surfaces: the lock screen, the HUD overlays and the ready room.</summary>
[Collection("host")]
public sealed class UiTests : IDisposable
{
    /// <summary>Closes the game's menu, as the player would, so no test leaves the dashboard open.</summary>
    public void Dispose() { Il2CppSLZ.Bonelab.UIRig.Instance.popUpMenu.Deactivate(); Host.Program.RunFrames(5); }

    static string[] Texts(string root)
    {
        var go = GameObject.Find(root);
        return go && go.activeInHierarchy
            ? go.GetComponentsInChildren<TMP_Text>().Where(t => t.gameObject.activeInHierarchy).Select(t => t.text).ToArray()
            : [];
    }

    static void ApplyList(bool released) => AccessControlModule.ApplyList(new AccessControlModule.AccessList
    {
        Version = AccessControlModule.ListVersion + 1, Released = released, ReleaseStage = released ? "public" : "private",
        UpdatedAt = DateTime.UtcNow.ToString("O"),
    }, "test", false);

    [Fact]
    public void TheLockScreenOffersPairingOnceAnAccessListIsLoadedAndHidesWhenUnlocked()
    {
        HostFixture.BeginBehindTheLock();
        ApplyList(false);
        try
        {
            Host.Program.RunFrames(60);
            Assert.True(AccessControlModule.LocalBlocked);
            string[] shown = Texts("GalriBexBlacklistScreen");
            Assert.Contains(shown, t => t.Contains("Support code: ACCESS_PRIVATE_NOT_WHITELISTED"));
            Assert.Contains("Check Pairing", shown);
            Host.Program.Run("button CheckPairing");
            Host.Program.RunFrames(60);
            Assert.True(AccessControlModule.LocalBlocked);
        }
        finally { ApplyList(true); Host.Program.RunFrames(60); }
        Assert.False(AccessControlModule.LocalBlocked);
        Assert.Empty(Texts("GalriBexBlacklistScreen"));
    }

    [Fact]
    public void TheDownTimerShowsWhileThePlayerIsKilledAndLeavesOnRecovery()
    {
        HostFixture.BeginBehindTheLock();
        try
        {
            Host.Program.Run("hit HEAD 5");
            Host.Program.RunFrames(60);
            Assert.Equal(MedicalState.Dead, MedicalModule.LocalProfile.State);
            string[] shown = Texts("GalriBexDownTimer");
            Assert.Contains(shown, t => t.Contains("Killed In Action"));
            Assert.Contains(shown, t => System.Text.RegularExpressions.Regex.IsMatch(t, @"^00:\d\d$"));
        }
        finally { MedicalModule.ResetLocalProfile("test"); Host.Program.RunFrames(60); }
        Assert.Empty(Texts("GalriBexDownTimer"));
    }

    [Fact]
    public void TheReadyRoomOfANetworkMatchStepsFromTeamToKit()
    {
        DashboardTests.OpenHome();
        LoopbackLobby.Host(7793);
        try
        {
            Host.Program.RunFrames(30);
            DashboardTests.Press("Workspace_Host");
            DashboardTests.Press("SetupPreflight");
            DashboardTests.Press("PreflightStart");
            Assert.True(MilsimModule.SessionActive);
            Assert.Contains("Choose a team", Texts("GalriBex_LocalReadyRoom"));
            Assert.True(MilsimModule.SelectNextTeam(MilsimTeam.Team1, out _));
            Host.Program.RunFrames(30);
            string[] shown = Texts("GalriBex_LocalReadyRoom");
            Assert.Contains("Choose a loadout", shown);
            Assert.Contains(shown, t => t.StartsWith("Standard"));
        }
        finally
        {
            MilsimModule.SetSessionActive(false, out _);
            MilsimModule.LeaveTeam(out _);
            LoopbackLobby.Leave();
            Host.Program.RunFrames(30);
        }
        Assert.Empty(Texts("GalriBex_LocalReadyRoom"));
    }

    [Fact]
    public void AnObjectivePlacedFromTheWorldPagesShowsTheCaptureOverlayToAPlayerStandingInIt()
    {
        DashboardTests.OpenHome();
        DashboardTests.Press("Workspace_Host");
        DashboardTests.Press("SetupWorld");
        DashboardTests.Press("WorldObjectives");
        DashboardTests.Press("Button_ADD POINT HERE");
        Assert.Equal("<b>Point A</b>", DashboardTests.Text("PointName_0"));
        try
        {
            DashboardTests.Press("Back");
            DashboardTests.Press("Back");
            DashboardTests.Press("SetupPreflight");
            DashboardTests.Press("PreflightStart");
            Assert.True(MilsimModule.SessionActive);
            DashboardTests.Press("Back");
            DashboardTests.Press("Workspace_Player");
            DashboardTests.Press("GameTeam");
            DashboardTests.Press("TeamPick_Team1");
            DashboardTests.Press("TeamPick_Team1");
            Host.Program.RunFrames(60);
            string[] shown = Texts("GalriBexCaptureOverlay");
            Assert.Contains("Point A", shown);
            Assert.Contains("CONTESTED", shown);
        }
        finally
        {
            MilsimModule.SetSessionActive(false, out _);
            MilsimModule.LeaveTeam(out _);
            DashboardTests.OpenHome();
            DashboardTests.Press("Workspace_Host");
            DashboardTests.Press("SetupWorld");
            DashboardTests.Press("WorldObjectives");
            DashboardTests.Press("Row_Point_0");
            DashboardTests.Press("RemoveObjective");
            DashboardTests.Press("RemoveObjective");
        }
        Assert.Equal("Point A removed", DashboardTests.Text("ActionFeedback"));
        Assert.Empty(Texts("GalriBexCaptureOverlay"));
    }

    [Fact]
    public void PreflightRefusesToStartWhileATeamWithPlayersHasNoSpawn()
    {
        DashboardTests.OpenHome();
        try
        {
            Assert.True(MilsimModule.SelectNextTeam(MilsimTeam.Team1, out _));
            Host.Program.RunFrames(30);
            DashboardTests.Press("Workspace_Host");
            DashboardTests.Press("SetupPreflight");
            DashboardTests.Press("PreflightStart");
            Assert.False(MilsimModule.SessionActive);
            Assert.StartsWith("Cannot start: Ukraine has no spawn", DashboardTests.Text("ActionFeedback"));
        }
        finally { MilsimModule.LeaveTeam(out _); }
    }
}
