/*
 * Tests the squad radio in a lobby this process hosts, where Bob, and Carol when a test asks for
 * her, are raw peers that send the module and native messages a lobby member would. The
 * constructor hosts the lobby and brings the local player in. Each test then calls StartWith so
 * the peers join a team, take the Standard kit, ready up and report alive before the match starts.
 * Outgoing voice is read from what the peers received, and incoming voice from the playback object
 * and the status line. Dispose undoes every shared change so the next test in the host collection
 * starts from the same state.
 */
using DalvoRo.Modules.FusionSync;
using DalvoRo.Modules.Medical;
using DalvoRo.Modules.Milsim;
using GameHost;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using UnityEngine;
using Xunit;
using static DalvoRo.Tests.TwoPlayerTests;

namespace DalvoRo.Tests;

/// <summary>
/// The squad radio in a running match this process hosts: the local player on Ukraine, Bob (a lobby
/// member speaking the lobby's transport) deployed on Ukraine unless a test puts him elsewhere.
/// </summary>
[Collection("host")]
public sealed class TwoPlayerRadioTests : MilsimTestBase, IClassFixture<TwoPlayerTests.Cleanup>
{
    /// <summary>
    /// Platform id for the optional third member, used only when StartWith is given a nonzero
    /// carolTeam.
    /// </summary>
    private const ulong CarolId = 42UL;
    private readonly RawPeer _bob;
    /// <summary>
    /// Not readonly because StartWith creates Carol only on demand; Dispose skips her while she is
    /// still null.
    /// </summary>
    private RawPeer _carol;
    /// <summary>
    /// Captured at construction because GoDown switches the immunity off and Dispose must put the
    /// rule back.
    /// </summary>
    private readonly bool _immunity = MilsimRules.PregameDamageImmunity;
    /// <summary>
    /// The Team2 Standard kit as it was before StartWith overwrites it with a single Test.Rifle;
    /// Dispose stores it back.
    /// </summary>
    private readonly List<string> _russianKit = StandardKit(MilsimTeam.Team2);

    public TwoPlayerRadioTests()
    {
        // The lobby must exist before Bob's RawPeer is created, so hosting comes first.
        LoopbackLobby.Host(0);
        _bob = new RawPeer(OtherId, "Bob");
        JoinWithKitAndSpawn();
    }

    /// <summary>The lobby members take a team and the kit and ready up; the match starts and they report alive.</summary>
    private void StartWith(int bobTeam = 1, int carolTeam = 0)
    {
        // Each tuple is (peer, platform id, name, team); a carolTeam of 0 means Carol is never
        // created.
        var peers = new List<(RawPeer, ulong, string, int)> { (_bob, OtherId, "Bob", bobTeam) };
        if (carolTeam > 0) peers.Add((_carol = new RawPeer(CarolId, "Carol"), CarolId, "Carol", carolTeam));
        // A Russian member can only ready up if Team2 has a Standard preset and a respawn point,
        // so both are set up first; the assert message carries the reason on failure.
        if (peers.Any(p => p.Item4 == 2))
        {
            Assert.True(MilsimLoadouts.StorePreset("Standard", MilsimTeam.Team2, new List<string> { "Test.Rifle" }));
            Assert.True(MilsimModule.AddRespawnHere(MilsimTeam.Team2, out string added), added);
        }
        // Each peer sends three requests in this order: join its team, pick the Standard loadout,
        // then ready with value 1.
        foreach (var (peer, id, name, team) in peers)
            foreach (var (kind, value, text) in new[] { (MilsimRequestKind.JoinTeam, team, ""), (MilsimRequestKind.SetOwnLoadout, 0, "Standard"), (MilsimRequestKind.SetReady, 1, "") })
                peer.SendModule<GalriBexMilsimRequestHandler, GalriBexMilsimRequestData>(GalriBexMilsimRequestData.Create((int)kind, name, id, peer.SmallId, 0UL, "", value, 0, text));
        // Every peer must show as ready in the roster before the local player readies, so the
        // match starts with all of them in it.
        Assert.True(OtherPlayer.WaitFor(() => peers.All(p => MilsimModule.GetRoster().Any(e => e.PlatformId == p.Item2 && e.IsReady))));
        Assert.True(MilsimModule.SetLocalReady(true, out string result), result);
        Start();
        // After the start each peer reports Alive; the final wait needs the sync module able to
        // send and listing every peer, otherwise radio routing has no one to send to.
        foreach (var (peer, id, name, _) in peers) Heartbeat(peer, id, name);
        Assert.True(OtherPlayer.WaitFor(() => FusionSyncModule.NetworkSendReady && peers.All(p => FusionSyncModule.Peers.Any(q => q.PlatformId == p.Item2))));
    }

    /// <summary>
    /// The medical state goes into two fields of the presence packet and is stamped with the
    /// current UTC ticks; tests pass Critical or Incapacitated to change what the host sees of Bob.
    /// </summary>
    private static void Heartbeat(RawPeer peer, ulong id, string name, string state = "Alive") =>
        peer.SendModule<GalriBexFusionPresenceHandler, GalriBexFusionPresenceData>(GalriBexFusionPresenceData.Create(name, FusionSyncModule.ModuleVersion,
            UnityEngine.SceneManagement.SceneManager.GetActiveScene().name, state, id, peer.SmallId, false, state, 0f, 0f, 1f, 1f, "Clear", "",
            0f, 0f, 0f, true, "", 1, "", "", "", "", DateTime.UtcNow.Ticks));

    /// <summary>The local player is shot down once the spawn protection is over; Bob keeps reporting.</summary>
    private void GoDown()
    {
        // Immunity is switched off and 90 × 16 = 1440 frames are run before the two explosive
        // chest hits, 40 frames apart, so the damage lands once spawn protection is over.
        Assert.True(MilsimModule.SetPregameDamageImmunity(false, out string result), result);
        Host.Program.RunFrames(90 * 16);
        foreach (string line in new[] { "hit CHEST 10 Explosive", "frames 40", "hit CHEST 2 Explosive", "frames 2" }) Host.Program.Run(line);
        // A fresh heartbeat after the long frame run keeps Bob listed as alive for the checks that
        // follow.
        Heartbeat(_bob, OtherId, "Bob");
        Assert.Equal(MedicalState.Incapacitated, MedicalModule.LocalProfile.State);
    }

    /// <summary>The lobby member's body moves there (as its position messages tell the host).</summary>
    private static void MoveTo(RawPeer peer, Vector3 position)
    {
        peer.Send(NativeMessageTag.PlayerRepTransform, RelayType.ToServer, NetWriter.Write(new LabFusion.Entities.PlayerRepTransformData { Position = position, Rotation = Quaternion.identity }));
        // The wait uses exact position equality, so it succeeds only once the host has applied
        // this transform to Bob's rig.
        Assert.True(OtherPlayer.WaitFor(() => LabFusion.Entities.NetworkPlayerManager.TryGetPlayer(peer.SmallId, out var player) && player.RigRefs.RigManager.transform.position == position));
    }

    /// <summary>The right hand reaches AWAY metres to the side of the neck point and pulls the trigger to TRIGGER.</summary>
    private static void HoldRadio(float away = 0f, float trigger = 0.6f)
    {
        // Invariant formatting keeps the decimal point a period in any culture; only the first
        // offset varies, giving the sideways distance from the neck point.
        Host.Program.Run(FormattableString.Invariant($"reach RIGHT {away} -0.19 0.06"));
        Host.Program.Run(FormattableString.Invariant($"trigger RIGHT {trigger}"));
        // Two frames let the radio read the new hand pose and trigger value.
        Host.Program.RunFrames(2);
    }

    /// <summary>
    /// Sums the one-shot sounds over every AudioSource on the radio root, and counts 0 while that
    /// object does not exist, so a before and after difference works from the first use.
    /// </summary>
    private static int Beeps => GameObject.Find("GalriBex_SquadRadio") is { } root ? root.GetComponents<AudioSource>().Sum(a => a.OneShots.Count) : 0;

    private List<GalriBexSquadRadioVoiceData> BobHeard => _bob.ReceivedModule<GalriBexSquadRadioVoiceHandler, GalriBexSquadRadioVoiceData>();

    [Fact]
    public void AnEmptyHandAtTheNeckWithTheTriggerHeldTransmitsTheVoiceToTheTeammate()
    {
        StartWith();
        int beeps = Beeps;
        HoldRadio();
        Assert.True(SquadRadioModule.IsArmed, SquadRadioModule.StatusLine);
        // Opening adds exactly one beep and sets a 0.22 haptic on the right controller.
        Assert.Equal((beeps + 1, 0.22f), (Beeps, BoneLib.Player.RightController.lastHaptic));
        Assert.True(GameObject.Find("GalriBex_RadioTransmitDot"));
        // The voice goes through the library's ordinary voice sender; with the radio open it is
        // expected to reach Bob as a radio packet instead.
        LabFusion.Senders.PlayerSender.SendPlayerVoiceChat(new byte[] { 1, 2, 3, 4 });
        Assert.True(OtherPlayer.WaitFor(() => BobHeard.Any(), 3));
        var packet = BobHeard.Single();
        // Channel 1 is the local team, the match id is the current session, the bytes arrive
        // unchanged, and a radio owner of 0 marks a direct send rather than a relayed copy.
        Assert.Equal((1, MilsimModule.SessionMatchId, "1,2,3,4", 0UL), (packet.ChannelTeam, packet.MatchId, string.Join(",", packet.VoiceBytes), packet.RadioOwnerPlatformId));
        Assert.Empty(_bob.Received<PlayerVoiceChatData>(NativeMessageTag.PlayerVoiceChat));
        Host.Program.Run("trigger RIGHT 0");
        Host.Program.RunFrames(2);
        Assert.False(SquadRadioModule.IsArmed);
        // Releasing the trigger closes the radio and adds a second beep.
        Assert.Equal(beeps + 2, Beeps);
    }

    /// <summary>The radio opens only inside 0.10 m of the neck point, with the trigger at 0.55 or more and nothing in the hand.</summary>
    [Theory]
    [InlineData(0.09f, 0.55f, false, true)]
    [InlineData(0.11f, 0.9f, false, false)]
    [InlineData(0f, 0.54f, false, false)]
    [InlineData(0f, 0.9f, true, false)]
    public void TheRadioOpensOnlyForAnEmptyHandAtTheNeckPastTheTriggerThreshold(float away, float trigger, bool holding, bool opens)
    {
        // The rows sit on each side of one limit at a time: 0.09 m with trigger 0.55 opens; 0.11
        // m, trigger 0.54, or a gun in the hand keep it shut.
        StartWith();
        if (holding) Host.Program.Run("gun");
        HoldRadio(away, trigger);
        Assert.Equal(opens, SquadRadioModule.IsArmed);
        LabFusion.Senders.PlayerSender.SendPlayerVoiceChat(new byte[] { 1, 2, 3, 4 });
        // The condition is never true, so this always waits the full timeout and gives any packet
        // a fixed time to arrive.
        OtherPlayer.WaitFor(() => false, 1);
        // With the radio shut, the same voice goes out as ordinary voice chat instead, so exactly
        // one of the two counts is 1.
        Assert.Equal((opens ? 1 : 0, opens ? 0 : 1), (BobHeard.Count, _bob.Received<PlayerVoiceChatData>(NativeMessageTag.PlayerVoiceChat).Count));
    }

    [Fact]
    public void AnIncapacitatedPlayerIsRefusedTheRadioWithOneBeepPerAttempt()
    {
        StartWith();
        GoDown();
        int beeps = Beeps;
        HoldRadio();
        // Ten extra frames with the trigger held show the refusal does not beep again every frame.
        Host.Program.RunFrames(10);
        Assert.False(SquadRadioModule.IsArmed);
        // A refused attempt reports RADIO DOWN, beeps once and uses a weaker 0.1 haptic than
        // opening.
        Assert.Equal(("RADIO DOWN", beeps + 1, 0.1f), (SquadRadioModule.StatusLine, Beeps, BoneLib.Player.RightController.lastHaptic));
    }

    /// <summary>Only a teammate in a state that can hear is sent the radio voice.</summary>
    [Theory]
    [InlineData("Critical", 1)]
    [InlineData("Incapacitated", 0)]
    public void OnlyATeammateWhoCanHearIsSentTheRadio(string bobsState, int packets)
    {
        StartWith();
        Heartbeat(_bob, OtherId, "Bob", bobsState);
        // Waits until the host has recorded Bob's new state, so routing sees it before the
        // transmission.
        Assert.True(OtherPlayer.WaitFor(() => FusionSyncModule.Peers.Any(p => p.PlatformId == OtherId && p.MedicalState == bobsState)));
        HoldRadio();
        LabFusion.Senders.PlayerSender.SendPlayerVoiceChat(new byte[] { 1, 2, 3, 4 });
        OtherPlayer.WaitFor(() => false, 1);
        Assert.Equal(packets, BobHeard.Count);
    }

    /// <summary>
    /// Builds an incoming radio packet on channel 1 for the current match by default; passing radio
    /// and radioId marks it as a copy relayed through that member's radio.
    /// </summary>
    private static void Speak(RawPeer peer, long sequence, int channel = 1, string matchId = null, RawPeer radio = null, ulong radioId = 0) =>
        peer.SendModule<GalriBexSquadRadioVoiceHandler, GalriBexSquadRadioVoiceData>(new GalriBexSquadRadioVoiceData
        {
            Protocol = 30, ChannelTeam = channel, Sequence = sequence, MatchId = matchId ?? MilsimModule.SessionMatchId, VoiceBytes = new byte[] { 0, 64, 0, 192 },
            RadioOwnerPlatformId = radioId, RadioOwnerSmallId = radio?.SmallId ?? 0,
        });

    /// <summary>
    /// The playback object is named after the speaker's small id and only exists once Bob's radio
    /// voice has been played.
    /// </summary>
    private GameObject Playback => GameObject.Find("GalriBex_RadioVoice_" + _bob.SmallId);

    [Fact]
    public void ATeammatesRadioVoiceIsPlayedWithItsSpeakerShown()
    {
        StartWith();
        Speak(_bob, 1);
        Assert.True(OtherPlayer.WaitFor(() => SquadRadioModule.StatusLine == "RADIO RX: Bob", 3), SquadRadioModule.StatusLine);
        var audio = Playback.GetComponent<AudioSource>();
        // A spatialBlend of 0 plays the radio voice flat rather than positioned in the world, at
        // full volume.
        Assert.Equal((0f, 1f), (audio.spatialBlend, audio.volume));
    }

    /// <summary>
    /// A radio packet is dropped for another match, a channel not the speaker's, another team's
    /// channel, a repeated sequence, a deafened or downed listener, or a downed speaker.
    /// </summary>
    [Theory]
    [InlineData("match")]
    [InlineData("channel")]
    [InlineData("team")]
    [InlineData("repeat")]
    [InlineData("deafened")]
    [InlineData("listener")]
    [InlineData("speaker")]
    public void ARadioPacketOutsideTheRulesIsNotPlayed(string fault)
    {
        // Only the team row moves Bob to Team2, so his channel-2 packet is his own team's channel
        // but not the listener's; in the channel row Bob stays on Team1 and speaks on channel 2.
        StartWith(bobTeam: fault == "team" ? 2 : 1);
        try
        {
            if (fault == "repeat")
            {
                // The repeat row first plays sequence 7, then runs 120 frames so the status line
                // clears before the same sequence is sent again.
                Speak(_bob, 7);
                Assert.True(OtherPlayer.WaitFor(() => SquadRadioModule.StatusLine == "RADIO RX: Bob", 3), SquadRadioModule.StatusLine);
                Host.Program.RunFrames(120);
            }
            // Deafening is global library state, so the finally block clears it for later tests.
            if (fault == "deafened") LabFusion.Voice.VoiceInfo.IsDeafened = true;
            if (fault == "speaker") Heartbeat(_bob, OtherId, "Bob", "Incapacitated");
            if (fault == "listener") GoDown();
            Host.Program.RunFrames(30);
            // Every row sends sequence 7; only one of channel, match or state differs from an
            // accepted packet.
            Speak(_bob, 7, fault is "channel" or "team" ? 2 : 1, fault == "match" ? "another match" : null);
            OtherPlayer.WaitFor(() => false, 1);
            Assert.Equal("", SquadRadioModule.StatusLine);
            // Only in the repeat row does the playback object exist, left over from the first
            // accepted packet.
            Assert.Equal(fault == "repeat", (bool)Playback);
        }
        finally
        {
            LabFusion.Voice.VoiceInfo.IsDeafened = false;
        }
    }

    /// <summary>
    /// Bob speaks on the Russian channel; the copy relayed through Carol's radio (a Russian
    /// teammate) is heard by a Ukrainian listener only within 2 m of that radio.
    /// </summary>
    [Theory]
    [InlineData(1.5f, true)]
    [InlineData(2.5f, false)]
    public void AnotherTeamsRadioIsOverheardOnlyWithinTwoMetres(float distance, bool heard)
    {
        // Bob and Carol are both on Team2 while the local player is on Team1.
        StartWith(bobTeam: 2, carolTeam: 2);
        MoveTo(_carol, GameWorld.LocalRig.transform.position + new Vector3(distance, 0f, 0f));
        // Bob speaks on channel 2 and the packet names Carol's radio as the one it was heard
        // through.
        Speak(_bob, 1, 2, null, _carol, CarolId);
        OtherPlayer.WaitFor(() => false, 1);
        Assert.Equal(heard, (bool)Playback);
        // An overheard copy plays fully positioned in the world (spatialBlend 1), unlike a
        // teammate's radio voice.
        if (heard) Assert.Equal(1f, Playback.GetComponent<AudioSource>().spatialBlend);
        // Overheard voice never sets the status line, which only names speakers on the listener's
        // own channel.
        Assert.Equal("", SquadRadioModule.StatusLine);
    }

    /// <summary>
    /// The local player speaks to Bob on the Ukrainian channel; Carol, a Russian near Bob's radio,
    /// is sent a copy naming Bob's radio only when her head is within 2 m of it.
    /// </summary>
    [Theory]
    [InlineData(1.5f, true)]
    [InlineData(2.5f, false)]
    public void AListenerNearATeammatesRadioIsSentAnOverheardCopy(float distance, bool sent)
    {
        StartWith(bobTeam: 1, carolTeam: 2);
        // Bob is placed 5 m along x from the local player and Carol a further distance metres
        // along x from Bob.
        var bob = GameWorld.LocalRig.transform.position + new Vector3(5f, 0f, 0f);
        MoveTo(_bob, bob);
        MoveTo(_carol, bob + new Vector3(distance, 0f, 0f));
        HoldRadio();
        LabFusion.Senders.PlayerSender.SendPlayerVoiceChat(new byte[] { 1, 2, 3, 4 });
        Assert.True(OtherPlayer.WaitFor(() => BobHeard.Any(), 3));
        OtherPlayer.WaitFor(() => false, 1);
        var copies = _carol.ReceivedModule<GalriBexSquadRadioVoiceHandler, GalriBexSquadRadioVoiceData>();
        Assert.Equal(sent ? 1 : 0, copies.Count);
        // The copy names Bob's platform id and small id as the radio, keeps the Ukrainian channel
        // 1 and reuses the sequence of Bob's own packet.
        if (sent) Assert.Equal((OtherId, _bob.SmallId, 1, BobHeard[0].Sequence), (copies[0].RadioOwnerPlatformId, copies[0].RadioOwnerSmallId, copies[0].ChannelTeam, copies[0].Sequence));
    }

    public override void Dispose()
    {
        // Releasing the trigger and moving the hand away from the neck keeps the radio from arming
        // at the start of the next test.
        Host.Program.Run("trigger RIGHT 0");
        Host.Program.Run("reach RIGHT 0.3 -0.5 0.3");
        MilsimModule.SetPregameDamageImmunity(_immunity, out _);
        // Each peer that was created leaves its team, and the host is given time to show it
        // unassigned before the peer is disposed, so the roster is empty for the next test.
        foreach (var (peer, id, name) in new[] { (_bob, OtherId, "Bob"), (_carol, CarolId, "Carol") }.Where(p => p.Item1 != null))
        {
            peer.SendModule<GalriBexMilsimRequestHandler, GalriBexMilsimRequestData>(GalriBexMilsimRequestData.Create((int)MilsimRequestKind.LeaveTeam, name, id, peer.SmallId, 0UL, "", 0, 0, ""));
            OtherPlayer.WaitFor(() => MilsimModule.GetTeam(id) == MilsimTeam.Unassigned);
            peer.Dispose();
        }
        MilsimLoadouts.StorePreset("Standard", MilsimTeam.Team2, _russianKit);
        var held = GameWorld.LocalRig.physicsRig.rightHand;
        // Drops the gun a theory row may have put in the right hand.
        if (held.m_CurrentAttachedGO) held.DetachObject();
        base.Dispose();
        // The lobby ends only after the base cleanup has run.
        EndLobby();
    }
}
