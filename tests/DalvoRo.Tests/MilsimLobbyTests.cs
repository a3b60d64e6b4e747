/*
 * Runs the milsim rules that only apply while the local player hosts a networked lobby on the
 * loopback interface. The constructor finds a free port, hosts on it, and runs frames until the
 * network is up and the player may manage the match. Dispose undoes the frozen-player, menu-policy
 * and pregame-immunity settings before the base cleanup, then leaves the lobby. The tests count
 * time in frames, written as 90 times a number of seconds.
 */
using System.Net;
using System.Net.Sockets;
using BoneLib.BoneMenu;
using DalvoRo.Modules.FusionSync;
using DalvoRo.Modules.Medical;
using DalvoRo.Modules.Milsim;
using GameHost;
using LabFusion.Network;
using Xunit;

namespace DalvoRo.Tests;

/// <summary>The local player hosts a lobby on this machine: the rules that only hold in a lobby.</summary>
[Collection("host")]
public sealed class MilsimLobbyTests : MilsimTestBase
{
    /// <summary>
    /// The menu-policy and pregame-immunity values are captured before any test runs, so Dispose
    /// can put both back whatever the test changed.
    /// </summary>
    readonly bool _menuPolicy = MilsimBoneMenuPolicy.Enabled, _pregameImmunity = MilsimRules.PregameDamageImmunity;

    public MilsimLobbyTests()
    {
        // Binding to port 0 makes the operating system choose an unused port. The listener reads
        // that port and stops, which frees the port for the lobby to bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        LoopbackLobby.Host(port);
        // Hosting settles over frames, so the asserts below only hold after these 90 frames have
        // run.
        Host.Program.RunFrames(90);
        Assert.True(FusionSyncModule.NetworkActive);
        Assert.True(MilsimModule.CanManage);
    }

    public override void Dispose()
    {
        MilsimModule.SetPlayersFrozen(false, out _);
        MilsimBoneMenuPolicy.SetEnabled(_menuPolicy, out _);
        MilsimModule.SetPregameDamageImmunity(_pregameImmunity, out _);
        base.Dispose();
        // The lobby is left only after the milsim settings are reset, so those resets happen while
        // the player can still manage the match.
        LoopbackLobby.Leave();
        Host.Program.RunFrames(90);
    }

    [Fact]
    public void BeforeTheMatchThePlayerIsImmuneSpawnProtectionFollowsDeploymentAndCleanupClearsTheKit()
    {
        // Pregame immunity is on before the match starts, so the lethal head hit below must leave
        // the player alive.
        Assert.True(MilsimModule.ShouldBlockLocalDamage());
        Host.Program.Run("hit HEAD 1000");
        Host.Program.RunFrames(10);
        Assert.Equal(MedicalState.Alive, MedicalModule.LocalProfile.State);
        Assert.True(MilsimModule.SetPregameDamageImmunity(false, out var result), result);
        Assert.False(MilsimModule.ShouldBlockLocalDamage());

        // With immunity off, joining, readying and starting should turn blocking back on through
        // spawn protection. The protection has ended by 90 * 16 frames later.
        JoinWithKitAndSpawn();
        Assert.True(MilsimModule.SetLocalReady(true, out result), result);
        Start();
        Assert.True(MilsimModule.ShouldBlockLocalDamage());
        Host.Program.RunFrames(90 * 16);
        Assert.False(MilsimModule.ShouldBlockLocalDamage());

        Assert.Contains(UnityEngine.Object.FindObjectsOfType<Il2CppSLZ.Marrow.Gun>(), gun => gun.name == "Test Rifle");
        Assert.True(MilsimModule.CleanupSpawnedItemsNow(out result), result);
        Host.Program.RunFrames(30);
        // The check only fails on an active rifle, so a cleanup that leaves an inactive rifle
        // object behind still passes.
        Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<Il2CppSLZ.Marrow.Gun>(), gun => gun.name == "Test Rifle" && gun.gameObject.activeInHierarchy);
    }

    [Fact]
    public void TheHostFreezesOthersButNotItselfAndLocksTheMenuToAllowedPages()
    {
        // The host's freeze applies to other players; ShouldFreezeLocalPlayer stays false for the
        // host itself.
        Assert.True(MilsimModule.SetPlayersFrozen(true, out var result), result);
        Assert.True(MilsimModule.PlayersFrozen);
        Assert.False(MilsimModule.ShouldFreezeLocalPlayer);

        var other = Page.Root.CreatePage("Other Mod", UnityEngine.Color.white);
        Assert.True(MilsimBoneMenuPolicy.SetEnabled(true, out result), result);
        Host.Program.RunFrames(90);
        Assert.True(MilsimBoneMenuPolicy.IsEnforcing);
        Menu.OpenPage(other);
        // While the policy is enforcing, opening a page that is not allowed leaves the current
        // page unchanged.
        Assert.NotEqual(other, Menu.CurrentPage);
        Assert.True(MilsimBoneMenuPolicy.SetAllowed("Other Mod", true, out result), result);
        Host.Program.RunFrames(90);
        Menu.OpenPage(other);
        Assert.Equal(other, Menu.CurrentPage);
        // Allowing the page is withdrawn again, so later tests see the policy's list as this test
        // found it.
        Assert.True(MilsimBoneMenuPolicy.SetAllowed("Other Mod", false, out result), result);

    }
}
