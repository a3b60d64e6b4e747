/*
 * Tests the host's side of a two-player match: this process hosts a loopback lobby and a raw peer
 * plays the second player, sending milsim requests and presence heartbeats whose positions the
 * host uses for him. StartWithBob builds the match, with both teams' kits, the peer's join, kit
 * and ready requests, both spawns and an optional capture point with a 5 s hold, and starts it.
 * BobAt and Hold then move the peer and advance the match in whole seconds, and the tests read the
 * host's capture, damage, token and teleport decisions from the module's state and from the
 * messages the peer receives. Dispose removes the peer and lobby and restores the rules before the
 * base undoes the rest.
 */
using DalvoRo.Modules.FusionSync;
using DalvoRo.Modules.Medical;
using DalvoRo.Modules.Milsim;
using Il2CppSLZ.Marrow;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using UnityEngine;
using Xunit;
using static DalvoRo.Tests.TwoPlayerTests;

namespace DalvoRo.Tests;

/// <summary>
/// A match this process hosts with a second player, Bob (a raw lobby member whose position comes
/// from his presence heartbeats): capture points, hits between the two and the host's spawn-zone
/// enforcement. Ukraine (the local side) spawns at the origin, Russia at x = -40.
/// </summary>
[Collection("host")]
public sealed class TwoPlayerMilsimTests : MilsimTestBase, IClassFixture<TwoPlayerTests.Cleanup>
{
    /// <summary>
    /// Team1 spawns at the origin and Team2 40 m away along x; Far is where the remote player
    /// stands when he must count for nothing.
    /// </summary>
    private static readonly Vector3 RussiaSpawn = new(-40f, 0f, 0f), Far = new(100f, 0f, 100f);
    /// <summary>
    /// Read at construction so Dispose can put back the Team2 kit and the two rules a test may
    /// change.
    /// </summary>
    private readonly List<string> _russianKit = StandardKit(MilsimTeam.Team2);
    private readonly bool _friendlyFire = MilsimRules.FriendlyFireEnabled;
    private readonly float _grace = MilsimRules.SpawnTrespassGraceSeconds;
    private RawPeer _bob;

    /// <summary>
    /// The host's record of the remote player, found by platform id; null until his first message
    /// has arrived, hence the null handling in BobAt.
    /// </summary>
    private static FusionSyncPeer Bob => FusionSyncModule.Peers.FirstOrDefault(p => p.PlatformId == OtherId);

    /// <summary>Bob joins the team with the kit and readies, both sides get a spawn, the match starts.</summary>
    private void StartWithBob(MilsimTeam team, Vector3? point = null)
    {
        // Team2's preset also holds only the test rifle, so whichever team the peer joins has a
        // kit to take.
        Assert.True(MilsimLoadouts.StorePreset("Standard", MilsimTeam.Team2, new List<string> { "Test.Rifle" }));
        JoinWithKitAndSpawn();
        LoopbackLobby.Host(0);
        _bob = new RawPeer(OtherId, "Bob");
        // Each request is made just before it is sent: the host drops one older than the last.
        _bob.SendModule<GalriBexMilsimRequestHandler, GalriBexMilsimRequestData>(Request(_bob, MilsimRequestKind.JoinTeam, (int)team));
        // The loadout request carries the preset name in its string field.
        var kit = Request(_bob, MilsimRequestKind.SetOwnLoadout, 0);
        kit.StringValue = "Standard";
        _bob.SendModule<GalriBexMilsimRequestHandler, GalriBexMilsimRequestData>(kit);
        _bob.SendModule<GalriBexMilsimRequestHandler, GalriBexMilsimRequestData>(Request(_bob, MilsimRequestKind.SetReady, 1));
        // Waits until the host's roster shows the peer on the team and ready, so the start that
        // follows finds him ready.
        Assert.True(OtherPlayer.WaitFor(() => MilsimModule.GetRoster().Any(e => e.PlatformId == OtherId && e.Team == team && e.IsReady)));
        // The local rig is moved to place Team2's spawn, because AddRespawnHere takes the rig's
        // position.
        MoveTo(RussiaSpawn.x, RussiaSpawn.y, RussiaSpawn.z);
        Assert.True(MilsimModule.AddRespawnHere(MilsimTeam.Team2, out var result), result);
        if (point is { } at)
        {
            MoveTo(at.x, at.y, at.z);
            Assert.True(MilsimModule.AddPointHere(out result), result);
            // A 5 s hold keeps a full capture within the few seconds the tests hold.
            Assert.True(MilsimModule.SetCaptureHold(5f, out result), result);
        }
        Assert.True(MilsimModule.SetLocalReady(true, out result), result);
        Start();
        // Start has already waited for the local deployment; the peer must be deployed by then
        // too.
        Assert.True(MilsimModule.IsPlayerDeployed(OtherId));
    }

    /// <summary>Bob's heartbeat from where he stands, waited for until the host has it.</summary>
    private void BobAt(Vector3 at, string state = "Alive")
    {
        // -1 when no heartbeat is known yet, so any recorded time passes; waiting for a later time
        // shows that this heartbeat, not an older one, reached the host.
        float seen = Bob?.LastSeenTime ?? -1f;
        _bob.SendModule<GalriBexFusionPresenceHandler, GalriBexFusionPresenceData>(Heartbeat(FusionSyncModule.ModuleVersion, at, state));
        Assert.True(OtherPlayer.WaitFor(() => Bob is { } bob && bob.LastSeenTime > seen));
    }

    /// <summary>Runs the match for whole seconds while Bob stays where he is.</summary>
    private void Hold(Vector3 bob, float seconds, string state = "Alive")
    {
        // One heartbeat then 90 frames per loop, a second of the host's time; a fractional count
        // rounds up because the loop runs while i < seconds.
        for (int i = 0; i < seconds; i++) { BobAt(bob, state); Host.Program.RunFrames(90); }
    }

    /// <summary>
    /// The teleports the host has sent to the peer, read afresh on each access.
    /// </summary>
    private List<PlayerRepTeleportData> Teleports => _bob.Received<PlayerRepTeleportData>(NativeMessageTag.PlayerRepTeleport);

    [Fact]
    public void AnEnemyInsideThePointWithTheLocalPlayerHoldsItContestedUntilHeLeaves()
    {
        StartWithBob(MilsimTeam.Team2, new Vector3(30f, 0f, 0f));
        var point = MilsimModule.Points[^1];
        // The local player stands 2 m from the point's centre while the peer is far, so two held
        // seconds start a Team1 capture.
        MoveTo(point.X + 2f, point.Y, point.Z);
        Hold(Far, 2);
        Assert.Equal("CAPTURING", MilsimModule.CaptureVerb);
        // The capture runs on until the host has Bob's heartbeat from inside, however long that takes.
        var inside = new Vector3(point.X - 2f, point.Y, point.Z);
        BobAt(inside);
        float progress = MilsimModule.CaptureProgress01;
        // After about 2 of the 5 hold seconds progress is near 0.4; the range allows for however
        // long the heartbeat took to arrive.
        Assert.InRange(progress, 0.2f, 0.6f);

        Hold(inside, 6);
        // Six more seconds would finish an uncontested capture, so unchanged progress and no owner
        // show that the enemy froze it.
        Assert.Equal(("CONTESTED", progress, MilsimTeam.Unassigned), (MilsimModule.CaptureVerb, MilsimModule.CaptureProgress01, point.Owner));
        // The peer must also have been sent the contested capture state, not only the host showing
        // it.
        Assert.True(OtherPlayer.WaitFor(() => _bob.ReceivedModule<GalriBexCaptureStateHandler, GalriBexCaptureStateData>()
            .Any(s => s.Payload.StartsWith($"{point.Id},1,") && s.Payload.EndsWith(",1"))));

        // With the peer gone the remaining progress completes within 4 s and Team1 takes the point
        // alone.
        Hold(Far, 4);
        Assert.Equal((MilsimTeam.Team1, "1v0 majority"), (point.Owner, point.CapturedBy));
    }

    /// <summary>
    /// A downed Team2 player inside does not count, so the local player captures 1v0; standing 10.5
    /// m from the centre he is outside the point; on Team1 he adds to the local side for 2v0; with
    /// the local player 40 m away the peer captures alone for Team2.
    /// </summary>
    [Theory]
    [InlineData(2, "Incapacitated", 0f, true, 1, "1v0 majority")]
    [InlineData(2, "Alive", 10.5f, true, 1, "1v0 majority")]
    [InlineData(1, "Alive", 0f, true, 1, "2v0 majority")]
    [InlineData(2, "Alive", 0f, false, 2, "1v0 majority")]
    public void ADeployedEffectivePlayerInsideThePointCountsForItsSide(int team, string state, float offset, bool localInside, int owner, string by)
    {
        StartWithBob((MilsimTeam)team, new Vector3(30f, 0f, 0f));
        var point = MilsimModule.Points[^1];
        MoveTo(point.X + (localInside ? 0f : 40f), point.Y, point.Z + 2f);
        // Seven seconds cover the 5 s hold with room to spare.
        Hold(new Vector3(point.X + offset, point.Y, point.Z), 7, state);
        Assert.Equal(((MilsimTeam)owner, by), (point.Owner, point.CapturedBy));
    }

    /// <summary>
    /// Allies without friendly fire are blocked and allowed with it; an enemy at x = 60 hits; an
    /// enemy at x = 10, inside Team1's spawn zone at the origin, is blocked; at x = -20, where that
    /// zone overlaps his own, he is not.
    /// </summary>
    [Theory]
    [InlineData(1, false, 60f, "friendly fire disabled for Side 1")]
    [InlineData(1, true, 60f, "")]
    [InlineData(2, false, 60f, "")]
    [InlineData(2, true, 10f, "Bob inside Ukraine Spawn 1")]
    [InlineData(2, true, -20f, "")]
    public void ARemoteHitIsBlockedBetweenAlliesWithoutFriendlyFireAndFromInsideTheLocalSidesSpawnZone(int team, bool friendlyFire, float bobX, string blockedFor)
    {
        StartWithBob((MilsimTeam)team);
        Assert.True(MilsimModule.SetFriendlyFireEnabled(friendlyFire, out var result), result);
        while (MilsimModule.LocalSpawnProtectionActive) Host.Program.RunFrames(90);
        BobAt(new Vector3(bobX, 0f, 0f));
        // A hit of 2 piercing damage on the chest, sent as the library's native damage message
        // straight to the local player's small id.
        _bob.Send(NativeMessageTag.PlayerRepDamage, RelayType.ToTarget, NetWriter.Write(new PlayerRepDamageData
            { Damage = 2f, AttackType = (int)Il2CppSLZ.Marrow.Data.AttackType.Piercing, Part = (int)PlayerDamageReceiver.BodyPart.CHEST }),
            LabFusion.Player.PlayerIDManager.LocalID.SmallID);
        // Sent after the damage, so waiting for this heartbeat also waits past the damage message.
        BobAt(new Vector3(bobX, 0f, 0f));
        // The reason text names the rule that blocked the hit and is empty when none did.
        Assert.Equal(blockedFor != "", MilsimModule.ShouldBlockFusionPlayerDamage(OtherId, out string reason));
        Assert.Equal(blockedFor, reason);
        // One hit of 2 on the chest, as MedicalTests has it: trauma 4.4.
        Assert.Equal(blockedFor != "" ? 0f : 4.4f, MedicalModule.LocalProfile.TotalTrauma, 1);
    }

    [Fact]
    public void AnUnconfirmedDeploymentSpendsItsTokenOnceAndTheNextDeploymentIsAdmitted()
    {
        // Two tokens per team, so one can be spent and the count checked.
        Assert.True(MilsimModule.SetRespawnTokensEnabled(true, out var result), result);
        Assert.True(MilsimModule.SetRespawnTokens(2, out result), result);
        StartWithBob(MilsimTeam.Team2);
        int tokens = MilsimModule.GetTeamTokens(MilsimTeam.Team2);
        void Deploy(int token)
        {
            var deploy = Request(_bob, MilsimRequestKind.Deploy, token);
            // The match id, team and preset joined by '|', with the token number as the request's
            // int value.
            deploy.StringValue = $"{MilsimModule.SessionMatchId}|{(int)MilsimTeam.Team2}|Standard";
            _bob.SendModule<GalriBexMilsimRequestHandler, GalriBexMilsimRequestData>(deploy);
        }
        // Bob's roster row in the host's state: id, name, team, leader, loadout, ready, deploy token, spawn.
        bool Admitted(int token) => MilsimModule.Encode().Split('\u001d')[1].Split('\u001e')
            .Any(row => row.StartsWith(OtherId + "\u001f") && row.Split('\u001f')[6] == token.ToString());
        // Admitted when the host's encoded roster row for the peer carries this token in its
        // deploy-token column.
        Deploy(5);
        Assert.True(OtherPlayer.WaitFor(() => Admitted(5)));
        // Bob never confirms: after 30 s the host closes the admission and spends one token.
        Hold(RussiaSpawn, 31);
        // Exactly one token spent over the 31 s, not one per second.
        Assert.Equal(tokens - 1, MilsimModule.GetTeamTokens(MilsimTeam.Team2));
        // A new token is admitted once the old admission has closed.
        Deploy(6);
        Assert.True(OtherPlayer.WaitFor(() => Admitted(6)));
    }

    [Fact]
    public void TheHostSendsAnEnemyLingeringInItsSpawnZoneBackToHisOwnSpawnAfterTheWarning()
    {
        StartWithBob(MilsimTeam.Team2);
        // A 3 s warning before the host acts.
        Assert.True(MilsimModule.SetSpawnTrespassGrace(3f, out var result), result);
        var inside = new Vector3(5f, 0f, 0f);
        // x = 5 lies inside Team1's spawn zone; 2 s is within the warning, so nothing is sent yet.
        Hold(inside, 2);
        Assert.Empty(Teleports);
        // Past the warning time, and again on each newer heartbeat that still shows him inside.
        Hold(inside, 3);
        // At least two: one once the warning ran out and one for a newer heartbeat still showing
        // him inside.
        Assert.True(OtherPlayer.WaitFor(() => Teleports.Count >= 2), Teleports.Count.ToString());
        Vector3 destination = Teleports[0].Position;
        // The destination lies within 8 m of Team2's spawn.
        Assert.True((destination - RussiaSpawn).magnitude < 8f, destination.ToString());
        Hold(destination, 2);
        int sent = Teleports.Count;
        Hold(destination, 2);
        // Standing at the destination, outside the zone, he is sent no further teleports.
        Assert.Equal(sent, Teleports.Count);
    }

    [Theory]
    [InlineData("Incapacitated", 5f)]
    [InlineData("Alive", -20f)]
    public void NoTeleportForADownedTrespasserOrOneStandingInHisOwnOverlappingZone(string state, float bobX)
    {
        StartWithBob(MilsimTeam.Team2);
        // A grace of 0 would send any trespasser back at once, so an empty list shows the
        // exemption itself.
        Assert.True(MilsimModule.SetSpawnTrespassGrace(0f, out var result), result);
        Hold(new Vector3(bobX, 0f, 0f), 3, state);
        Assert.Empty(Teleports);
    }

    public override void Dispose()
    {
        // The peer leaves its team and is closed and the lobby ended before the rules are restored
        // and the base undoes session, spawns and teams.
        if (_bob != null) { LeaveTeam(_bob); _bob.Dispose(); EndLobby(); }
        MilsimModule.SetFriendlyFireEnabled(_friendlyFire, out _);
        MilsimModule.SetSpawnTrespassGrace(_grace, out _);
        MilsimLoadouts.StorePreset("Standard", MilsimTeam.Team2, _russianKit);
        base.Dispose();
    }
}
