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
public sealed class UiTests(HostFixture host)
{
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
}
