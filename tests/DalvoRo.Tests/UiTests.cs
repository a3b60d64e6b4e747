/*
 * Drives the mod's in-world UI through the shared host. Each test sets up a state with module
 * calls, console commands sent through Host.Program.Run, or dashboard presses, then advances
 * frames so the UI can refresh, and finally reads the visible TextMeshPro strings under a named
 * root object with Texts. All three classes share the "host" collection, so xUnit runs them one at
 * a time against the same static module state. Each test undoes its changes in finally blocks or
 * Dispose so the next one starts from the same baseline. UiCloudTests points cloud sync at a
 * CloudReplacement server and polls it with Pump, and UiMatchTests builds on MilsimTestBase's
 * match helpers.
 */
using System.Reflection;
using DalvoRo.Modules.Admin;
using DalvoRo.Modules.CloudSync;
using DalvoRo.Modules.GalriBexUI;
using DalvoRo.Modules.Medical;
using DalvoRo.Modules.Milsim;
using GalriBex.UI.Core;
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

    /// <summary>
    /// Returns every active text under the named root, or an empty array when the root is missing
    /// or inactive, so "the overlay has gone" can be asserted with Assert.Empty.
    /// </summary>
    internal static string[] Texts(string root)
    {
        // GameObject.Find only finds active objects, and Unity's bool conversion treats a
        // destroyed object as false, so both cases fall through to the empty array.
        var go = GameObject.Find(root);
        return go && go.activeInHierarchy
            ? go.GetComponentsInChildren<TMP_Text>().Where(t => t.gameObject.activeInHierarchy).Select(t => t.text).ToArray()
            : [];
    }

    [Fact]
    public void TheLockScreenOffersPairingOnceAnAccessListIsLoadedAndHidesWhenUnlocked()
    {
        HostFixture.BeginBehindTheLock();
        // The local player is not on the private list, so the lock screen should come up with the
        // matching support code.
        AccessListTests.Apply("private");
        try
        {
            Host.Program.RunFrames(60);
            Assert.True(AccessControlModule.LocalBlocked);
            string[] shown = Texts("GalriBexBlacklistScreen");
            Assert.Contains(shown, t => t.Contains("Support code: ACCESS_PRIVATE_NOT_WHITELISTED"));
            Assert.Contains("Check Pairing", shown);
            // Pressing Check Pairing on a device that has not been paired must leave the block in
            // place, which the next assertion checks.
            Host.Program.Run("button CheckPairing");
            Host.Program.RunFrames(60);
            Assert.True(AccessControlModule.LocalBlocked);
        }
        finally { AccessListTests.Apply("public"); }
        // This runs after the finally block, so it checks that switching back to the public list
        // unlocks the player and removes the screen.
        Assert.False(AccessControlModule.LocalBlocked);
        Assert.Empty(Texts("GalriBexBlacklistScreen"));
    }

    [Fact]
    public void TheDownTimerShowsWhileThePlayerIsKilledAndLeavesOnRecovery()
    {
        HostFixture.BeginBehindTheLock();
        try
        {
            // The head hit must kill the player, not just wound them, so the Dead state and the
            // "Killed In Action" banner appear together.
            Host.Program.Run("hit HEAD 5");
            Host.Program.RunFrames(60);
            Assert.Equal(MedicalState.Dead, MedicalModule.LocalProfile.State);
            string[] shown = Texts("GalriBexDownTimer");
            Assert.Contains(shown, t => t.Contains("Killed In Action"));
            // The countdown must be an exact "00:ss" string, so it has to read under one minute in
            // two-digit minutes and seconds.
            Assert.Contains(shown, t => System.Text.RegularExpressions.Regex.IsMatch(t, @"^00:\d\d$"));
        }
        finally { MedicalModule.ResetLocalProfile("test"); Host.Program.RunFrames(60); }
        Assert.Empty(Texts("GalriBexDownTimer"));
    }

    [Fact]
    public void AnObjectivePlacedFromTheWorldPagesShowsTheCaptureOverlayToAPlayerStandingInIt()
    {
        DashboardTests.OpenHome();
        DashboardTests.Press("Workspace_Host");
        DashboardTests.Press("SetupWorld");
        DashboardTests.Press("WorldObjectives");
        // The new point is expected at index 0 and named "Point A", so this assumes no objectives
        // exist when the test begins.
        DashboardTests.Press("Button_ADD POINT HERE");
        Assert.Equal("<b>Point A</b>", DashboardTests.Text("PointName_0"));
        try
        {
            DashboardTests.Press("Back");
            DashboardTests.Press("Back");
            // The session is started from the preflight page, so the objective must already exist
            // when it starts.
            DashboardTests.Press("SetupPreflight");
            DashboardTests.Press("PreflightStart");
            Assert.True(MilsimModule.SessionActive);
            DashboardTests.Press("Back");
            DashboardTests.Press("Workspace_Player");
            DashboardTests.Press("GameTeam");
            DashboardTests.Press("TeamPick_Team1");
            DashboardTests.Press("TeamPick_Team1");
            Host.Program.RunFrames(60);
            // The overlay only appears for a player on a team who is standing inside the point,
            // which was placed at the player's own position.
            string[] shown = Texts("GalriBexCaptureOverlay");
            Assert.Contains("Point A", shown);
            Assert.Contains("CONTESTED", shown);
        }
        finally
        {
            // The session is ended and the team left before the point is removed, so the overlay
            // has nothing left to show.
            MilsimModule.SetSessionActive(false, out _);
            MilsimModule.LeaveTeam(out _);
            DashboardTests.OpenHome();
            DashboardTests.Press("Workspace_Host");
            DashboardTests.Press("SetupWorld");
            DashboardTests.Press("WorldObjectives");
            // The row is selected first so RemoveObjective acts on Point A; feedback is only
            // checked after the second press.
            DashboardTests.Press("Row_Point_0");
            DashboardTests.Press("RemoveObjective");
            DashboardTests.Press("RemoveObjective");
        }
        Assert.Equal("Point A removed", DashboardTests.Text("ActionFeedback"));
        Assert.Empty(Texts("GalriBexCaptureOverlay"));
    }

    /// <summary>No control opens the medical page; the dashboard's own OpenMedical action routes to it.</summary>
    [Fact]
    public void TheMedicalPageShowsAWoundedLegAndSelectsTheRegionTappedOnTheBodyDiagram()
    {
        DashboardTests.OpenHome();
        // SelectedRegion is static and shared between tests, so it is saved here and restored in
        // the finally block.
        MedicalBodyRegion before = MedicalTargeting.SelectedRegion;
        // Head is selected first so the later tap proves the selection actually moved to LeftLeg.
        MedicalTargeting.SelectRegion(MedicalBodyRegion.Head);
        try
        {
            Host.Program.Run("hit LEFTLOWERLEG 0.3");
            // The private method is looked up by name, so renaming it or changing its parameters
            // fails here at runtime and not at build time.
            typeof(DashboardView).GetMethod("DispatchSharedAction", BindingFlags.NonPublic | BindingFlags.Static)!
                .Invoke(null, [GalriBex.UI.Core.UiAction.Of(GalriBex.UI.Core.UiActionId.OpenMedical)]);
            Host.Program.RunFrames(60);
            Assert.Equal("<b>Medical</b>", DashboardTests.Text("PageTitle"));
            // The value may carry a trailing '*' or '%', which is stripped before parsing. A
            // reading from 1 to 99 means the leg is wounded but not destroyed.
            Assert.InRange(int.Parse(DashboardTests.Text("TagVal_LeftLeg").TrimEnd('*', '%')), 1, 99);
            // The head was not hit, so it must still read full health.
            Assert.Equal("100%", DashboardTests.Text("TagVal_Head"));
            Host.Program.Run("tap MedTag_LeftLeg");
            Assert.Equal(MedicalBodyRegion.LeftLeg, MedicalTargeting.SelectedRegion);
            DashboardTests.Press("Back");
            Assert.Equal("<b>Main Menu</b>", DashboardTests.Text("PageTitle"));
        }
        finally { MedicalModule.ResetLocalProfile("test"); MedicalTargeting.SelectRegion(before); }
    }

    [Fact]
    public void PreflightRefusesToStartWhileATeamWithPlayersHasNoSpawn()
    {
        DashboardTests.OpenHome();
        try
        {
            // Joining Team1 without a spawn point creates the blocking case: a team that has
            // players but no spawn.
            Assert.True(MilsimModule.SelectNextTeam(MilsimTeam.Team1, out _));
            Host.Program.RunFrames(30);
            DashboardTests.Press("Workspace_Host");
            DashboardTests.Press("SetupPreflight");
            DashboardTests.Press("PreflightStart");
            Assert.False(MilsimModule.SessionActive);
            // Team1 is shown to the player as "Ukraine".
            Assert.StartsWith("Cannot start: Ukraine has no spawn", DashboardTests.Text("ActionFeedback"));
        }
        finally { MilsimModule.LeaveTeam(out _); }
    }
}

/// <summary>The dashboard's account and inbox pages against the cloud replacement.</summary>
[Collection("host")]
public sealed class UiCloudTests : IClassFixture<CloudReplacement>, IDisposable
{
    readonly CloudReplacement _cloud;
    /// <summary>
    /// The initializer runs before the constructor replaces ServiceUrl, so the real address is
    /// captured here and restored in Dispose.
    /// </summary>
    readonly string _previousUrl = GalriBexCloudSyncModule.ServiceUrl;

    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts behind the lock and talks to
    /// the replacement server.
    /// </summary>
    public UiCloudTests(CloudReplacement cloud)
    {
        _cloud = cloud;
        HostFixture.BeginBehindTheLock();
        GalriBexCloudSyncModule.ServiceUrl = cloud.Url;
    }

    public void Dispose()
    {
        // Unpairing only when paired keeps Dispose from failing after a test that never finished
        // pairing.
        if (GalriBexCloudSyncModule.IsPaired) GalriBexCloudSyncModule.Unpair();
        AccessListTests.Apply("public");
        GalriBexCloudSyncModule.ServiceUrl = _previousUrl;
        Il2CppSLZ.Bonelab.UIRig.Instance.popUpMenu.Deactivate();
        Host.Program.RunFrames(5);
    }

    /// <summary>
    /// Polls done once per frame, sleeping 10 ms between polls so background HTTP work can finish.
    /// After 20 seconds it fails with the pairing status as its message.
    /// </summary>
    static void Pump(Func<bool> done)
    {
        for (var until = DateTime.UtcNow.AddSeconds(20); !done(); Thread.Sleep(10))
        {
            Assert.True(DateTime.UtcNow < until, GalriBexCloudSyncModule.GetLaunchPairingStatus());
            Host.Program.RunFrames(1);
        }
    }

    [Fact]
    public void TheAccountPagePairsAndTheInboxDeclinesAWebsiteInvite()
    {
        // A paired device needs a signed lease, which the replacement refuses; the test's list names the player a developer.
        AccessListTests.Apply("public", developer: Steamworks.SteamSignIn.Id);
        // Waits for any sync work started by the access-list change so it cannot race the pairing
        // request.
        Pump(() => !GalriBexCloudSyncModule.IsBusy);
        DashboardTests.OpenHome();
        DashboardTests.Press("HomeAccount");
        DashboardTests.Press("PairAccount");
        // The code is requested in the background, so the test waits until it is non-empty before
        // using it.
        Pump(() => GalriBexCloudSyncModule.PairingCode.Length > 0);
        // Acts as the website: confirms the pairing code on the server for the account "player".
        _cloud.Send(HttpMethod.Post, "/milsim/pair", new Dictionary<string, string> { ["code"] = GalriBexCloudSyncModule.PairingCode, ["account"] = "player" });
        DashboardTests.Press("CheckPairing");
        Pump(() => GalriBexCloudSyncModule.IsPaired);

        // The other lobby's listening port becomes the join code the website request names.
        var lobby = _cloud.OtherLobby("Requested lobby");
        string code = ((System.Net.IPEndPoint)lobby.LocalEndpoint).Port.ToString();
        // The request id returned by the server is later used to look up how the request was
        // resolved.
        long id = _cloud.Send(HttpMethod.Post, "/website/join_request", new { account = "player", joinCode = code })["requestId"].GetValue<long>();
        Pump(() => GalriBexCloudSyncModule.HasPendingJoin);
        Host.Program.RunFrames(30);
        DashboardTests.Press("NotificationBell");
        DashboardTests.Press("InboxDecline");
        Assert.Equal("Invite dismissed", DashboardTests.Text("ActionFeedback"));
        // Declining in the inbox must reach the server, and there the request's resolution becomes
        // "declined".
        Pump(() => _cloud.Get("/website/join_request/" + id)["resolution"]?.GetValue<string>() == "declined");
        lobby.Stop();
    }
}

/// <summary>The overlays and panels of a running match (by module calls or a controller ray), on the match set-up the Milsim tests use.</summary>
[Collection("host")]
public sealed class UiMatchTests : MilsimTestBase
{
    /// <summary>
    /// The menu is closed before the base class tears down the match.
    /// </summary>
    public override void Dispose() { Il2CppSLZ.Bonelab.UIRig.Instance.popUpMenu.Deactivate(); base.Dispose(); }

    [Fact]
    public void TheGameOverOverlayShowsDefeatToTheSideThatRanOutOfTickets()
    {
        JoinWithKitAndSpawn();
        // With tokens on and set to 1, a single death uses up the side's tickets.
        Assert.True(MilsimModule.SetRespawnTokensEnabled(true, out var result), result);
        Assert.True(MilsimModule.SetRespawnTokens(1, out result), result);
        Start();
        Host.Program.RunFrames(90 * 16);
        Host.Program.Run("hit HEAD 1000");
        // The loop is bounded, so if the game never ends the test fails at the assertion instead
        // of hanging.
        for (int i = 0; i < 90 * 60 && !MilsimModule.GameOverActive; i++) Host.Program.RunFrames(1);
        Host.Program.RunFrames(30);
        Assert.Contains(UiTests.Texts("GalriBexGameOver"), t => t.Contains("DEFEAT"));
        // The game-over overlay is timed; after this further wait it must have gone.
        Host.Program.RunFrames(90 * 7);
        Assert.Empty(UiTests.Texts("GalriBexGameOver"));
    }

    /// <summary>Hosts a lobby and starts its match with a Ukraine spawn and the local player on no team.</summary>
    static void HostAMatchAtTheReadyRoom()
    {
        LoopbackLobby.Host(0);
        // Sends wait two seconds after joining a lobby; the panel's buttons wait for them.
        Host.Program.RunFrames(90 * 3);
        // The player joins Team1 only to place a spawn at their own position, then leaves, which
        // leaves the match with a spawn and the player on no team.
        Assert.True(MilsimModule.JoinTeam(MilsimTeam.Team1, out var result), result);
        Assert.True(MilsimModule.AddRespawnHere(MilsimTeam.Team1, out result), result);
        Assert.True(MilsimModule.LeaveTeam(out result), result);
        Assert.True(MilsimModule.SetSessionActive(true, out result), result);
        Host.Program.RunFrames(60);
        // A teamless player in a running session is shown the ready room's first step.
        Assert.Contains("Choose a team", UiTests.Texts("GalriBex_LocalReadyRoom"));
    }

    [Fact]
    public void TheReadyRoomOfANetworkMatchStepsThroughTeamKitAndDeploy()
    {
        try
        {
            HostAMatchAtTheReadyRoom();
            // Each selection advances the ready room by one step, which the text after 60 frames
            // confirms.
            Assert.True(MilsimModule.SelectNextTeam(MilsimTeam.Team1, out var result), result);
            Host.Program.RunFrames(60);
            Assert.Contains("Choose a loadout", UiTests.Texts("GalriBex_LocalReadyRoom"));
            Assert.True(MilsimModule.SelectNextLoadout("Standard", out result), result);
            Host.Program.RunFrames(60);
            string[] shown = UiTests.Texts("GalriBex_LocalReadyRoom");
            Assert.Contains("Ready to deploy", shown);
            Assert.Contains("DEPLOY", shown);
            Assert.Contains("Automatic spawn", shown);
            Assert.True(MilsimModule.SetLocalReady(true, out result), result);
            // Deployment follows a countdown, so the test polls up to a bounded number of frames.
            for (int i = 0; i < 90 * 30 && !MilsimModule.IsLocalDeployed; i++) Host.Program.RunFrames(1);
            Assert.True(MilsimModule.IsLocalDeployed);
            // The ready room hides after deployment, which may take extra frames.
            for (int i = 0; i < 90 * 10 && UiTests.Texts("GalriBex_LocalReadyRoom").Length > 0; i++) Host.Program.RunFrames(1);
            Assert.Empty(UiTests.Texts("GalriBex_LocalReadyRoom"));
        }
        finally { LoopbackLobby.Leave(); }
    }

    [Fact]
    public void TheReadyRoomsTeamKitAndDeployStepsAreTappedWithTheController()
    {
        try
        {
            HostAMatchAtTheReadyRoom();
            // The state is asserted with no frames in between, so the tap must apply the choice
            // and refresh the panel within the command itself.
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
        // Respawns[^1] is the spawn just added, placed away from the origin.
        MilsimRespawnPoint far = MilsimModule.Respawns[^1];
        // Moving back to the origin makes the far spawn something other than the nearest default.
        MoveTo(0f, 0f, 0f);
        Start();
        DashboardTests.PressRadial("Map");
        // Map markers are named by spawn Id, so the tap targets exactly the far spawn.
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
        // Trace of "0 R0 R1 1": the press begins over 0, moves to 1 and is released over 1, so no
        // click is counted. In "0 R0 0 R1 1" each press is released over its own control, which
        // gives "01".
        foreach (string frame in frames.Split(' '))
        {
            // A 'g' frame raises the generation while the trigger is held, as in "0 R0 R0g 0", and
            // then the release counts nothing.
            if (frame.Contains('g')) generation++;
            // Stripping a leading 'R' leaves the target as the first character, for example '0'
            // from "R0g".
            char target = frame.TrimStart('R')[0];
            // A digit becomes its index ('1' - '0' = 1) and '-' becomes -1. An 'x' in the frame
            // passes false as the last argument.
            int hit = capture.Update(false, frame[0] == 'R', -1, target == '-' ? -1 : target - '0', generation, !frame.Contains('x'));
            // Update returns the index of the pressed control on a counted release and a negative
            // value otherwise.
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
        // A fixed rotation makes the controller's forward direction known, so the panel sits
        // straight down the ray.
        hand.rotation = Quaternion.identity;
        var panel = new GameObject("RayPanel").AddComponent<RectTransform>();
        panel.position = hand.position + hand.forward * metres;
        // Per the data, 0.01 m and 3.6 m miss while 1.2 m and 3.4 m hit. The panel is destroyed in
        // every case.
        try { Assert.Equal(hits, DashboardView.TryControllerPanelHit(panel, true, out _)); }
        finally { UnityEngine.Object.Destroy(panel.gameObject); }
    }

    [Fact]
    public void TheGamePagesRedeployButtonRedeploysOnTheSecondPress()
    {
        JoinWithKitAndSpawn();
        Start();
        // Moving 40 units away from the origin makes the redeploy visible as the rig's return.
        MoveTo(40f, 0f, 40f);
        DashboardTests.OpenHome();
        DashboardTests.Press("HomeContinue");
        Assert.Equal("<b>REDEPLOY</b>", DashboardTests.Text("GamePrimary_Title"));
        // The first press does not redeploy; the feedback text is only checked after the second.
        DashboardTests.Press("GamePrimary");
        DashboardTests.Press("GamePrimary");
        Assert.Equal("Deployment countdown started", DashboardTests.Text("ActionFeedback"));
        // Polls a bounded number of frames until the rig is back within 8 units of the world
        // origin.
        for (int i = 0; i < 90 * 30 && RigAt.magnitude > 8f; i++) Host.Program.RunFrames(1);
        Assert.True(RigAt.magnitude < 8f, RigAt.ToString());
    }

    [Fact]
    public void InARunningMatchAPlayerWithoutATeamIsNoticedAndTheWorldPageOpensTeamVehicles()
    {
        Assert.True(MilsimModule.SetSessionActive(true, out var result), result);
        Host.Program.RunFrames(60);
        // A running session with the player on no team raises this notice.
        Assert.Contains(UiTests.Texts("GalriBexRuntimeNotice"), t => t.Contains("Choose a Team First"));
        DashboardTests.OpenHome();
        DashboardTests.Press("Workspace_Host");
        DashboardTests.Press("Section_WORLD");
        DashboardTests.Press("WorldVehicles");
        Assert.Equal("<b>Team Vehicles</b>", DashboardTests.Text("PageTitle"));
        // Ending the session must remove the notice, which the final assertion checks after 60
        // frames.
        MilsimModule.SetSessionActive(false, out _);
        Host.Program.RunFrames(60);
        Assert.Empty(UiTests.Texts("GalriBexRuntimeNotice"));
    }
}
