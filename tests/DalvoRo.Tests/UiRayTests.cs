using DalvoRo.Modules.Milsim;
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
}
