/*
 * Checks that switching the runtime to singleplayer empties the fusion peer list and makes it
 * ignore a raw lobby member's heartbeats, and that the next heartbeat after switching back lists
 * the peer again; finally restores multiplayer mode before ending the lobby.
 */
using DalvoRo.Modules;
using DalvoRo.Modules.FusionSync;
using LabFusion.Network;
using UnityEngine;
using Xunit;

namespace DalvoRo.Tests;

[Collection("host")]
public sealed class TwoPlayerRuntimeTests(HostFixture host) : IClassFixture<TwoPlayerTests.Cleanup>
{
    [Fact]
    public void SingleplayerModeForgetsTheLobbysPeersAndIgnoresThemUntilMultiplayerIsBack()
    {
        HostFixture.BeginBehindTheLock();
        LoopbackLobby.Host(0);
        try
        {
            using var bob = new TwoPlayerTests.RawPeer(TwoPlayerTests.OtherId, "Bob");
            var heartbeat = TwoPlayerTests.Heartbeat(FusionSyncModule.ModuleVersion, Vector3.zero);
            bob.SendModule<GalriBexFusionPresenceHandler, GalriBexFusionPresenceData>(heartbeat);
            Assert.True(TwoPlayerTests.OtherPlayer.WaitFor(() => FusionSyncModule.Peers.Any(p => p.PlatformId == TwoPlayerTests.OtherId)));

            GalriBexRuntime.SetSessionMode(GalriBexSessionMode.Singleplayer);
            // Two frames let the mode change clear the peer list before it is checked.
            Host.Program.RunFrames(2);
            Assert.Empty(FusionSyncModule.Peers);
            bob.SendModule<GalriBexFusionPresenceHandler, GalriBexFusionPresenceData>(heartbeat);
            // A condition that never holds just runs one real second of frames, so a heartbeat
            // that was handled would have shown up by now.
            TwoPlayerTests.OtherPlayer.WaitFor(() => false, 1);
            Assert.Empty(FusionSyncModule.Peers);

            GalriBexRuntime.SetSessionMode(GalriBexSessionMode.Multiplayer);
            bob.SendModule<GalriBexFusionPresenceHandler, GalriBexFusionPresenceData>(heartbeat);
            Assert.True(TwoPlayerTests.OtherPlayer.WaitFor(() => FusionSyncModule.Peers.Any(p => p.PlatformId == TwoPlayerTests.OtherId)));
        }
        finally
        {
            GalriBexRuntime.SetSessionMode(GalriBexSessionMode.Multiplayer);
            TwoPlayerTests.EndLobby();
        }
    }
}
