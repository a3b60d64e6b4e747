using System.Diagnostics;
using DalvoRo.Modules.FusionSync;
using LabFusion.Network;
using Xunit;

namespace DalvoRo.Tests;

/// <summary>
/// Two copies of the start in one lobby: this test process (its mod begun behind the access lock)
/// and a second start (stubs/Host) run as its own process with its own UserData folder and player
/// id. The second start stays locked, so it runs no gameplay update; it still registers the mod's
/// handlers, answers the install handshake and handles the messages that reach it.
/// </summary>
[Collection("host")]
public sealed class TwoPlayerTests
{
    internal const ulong OtherId = 76561198000000022UL;

    /// <summary>Starts the second copy with a script; its output is read when it ends (bounded).</summary>
    internal sealed class OtherPlayer : IDisposable
    {
        private readonly Process _process;
        private readonly Task<string> _output;

        public OtherPlayer(params string[] script)
        {
            string dir = Path.Combine(Path.GetTempPath(), "dalvoro-peer-" + Environment.ProcessId);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);
            File.WriteAllLines(Path.Combine(dir, "script.txt"), script.Append("quit"));
            Host.Program.SetPreference(dir, "GalriBex_CloudSync", "ServiceUrl", "https://127.0.0.1:9");
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "Host.dll"), "--root", dir, "--frames", "10", "--script", Path.Combine(dir, "script.txt") })
                start.ArgumentList.Add(arg);
            start.Environment["DALVORO_STEAM_ID"] = OtherId.ToString();
            start.Environment["DALVORO_USERNAME"] = "Bob";
            _process = Process.Start(start);
            _process.ErrorDataReceived += (_, _) => { };
            _process.BeginErrorReadLine();
            _output = _process.StandardOutput.ReadToEndAsync();
        }

        /// <summary>Runs this side's frames in real time until the other copy ends (at most the timeout).</summary>
        public string Finish(double timeoutSeconds = 40)
        {
            var until = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            while (!_process.HasExited && DateTime.UtcNow < until) Host.Program.Run("wait 0.2");
            if (!_process.HasExited) { _process.Kill(true); Assert.Fail("the second start did not end in time"); }
            return _output.Result;
        }

        /// <summary>Runs this side's frames in real time until the condition holds (at most the timeout).</summary>
        public static bool WaitFor(Func<bool> condition, double timeoutSeconds = 20)
        {
            var until = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            while (!condition() && DateTime.UtcNow < until) Host.Program.Run("wait 0.1");
            return condition();
        }

        public void Dispose()
        {
            if (!_process.HasExited) _process.Kill(true);
            _process.Dispose();
            LoopbackLobby.Leave();
            Host.Program.RunFrames(2);
        }
    }

    [Fact]
    public void TheHostChallengesAJoinedSecondStartAndVerifiesItsAnswer()
    {
        HostFixture.BeginBehindTheLock();
        LoopbackLobby.Host(0);
        using var other = new OtherPlayer("join " + LoopbackLobby.Port, "wait 6");
        Assert.True(OtherPlayer.WaitFor(() => GalriBexInstallModule.Ledger.Players.Values
            .Any(e => e.PlatformId == OtherId && e.State == InstallVerification.Verified)), GalriBexInstallModule.PlayerStatus());
        Assert.Contains("Registered LabFusion module and presence handler", other.Finish());
    }

    [Fact]
    public void AClientAnswersTheChallengeOfASecondStartHostingAndReceivesItsAdmissionList()
    {
        HostFixture.BeginBehindTheLock();
        int port = FreePort();
        using var other = new OtherPlayer("host " + port, "wait 12");
        Assert.True(OtherPlayer.WaitFor(() => { if (!NetworkInfo.HasServer) LoopbackLobby.Join(port.ToString()); return NetworkInfo.HasServer; }));
        var local = LabFusion.Player.PlayerIDManager.LocalID;
        Assert.True(OtherPlayer.WaitFor(() => GalriBexInstallModule.View.IsVerified(HostFixtureId, local.SmallID, local)));
        Assert.Contains("ADMISSION_PLAYER_VERIFIED", other.Finish());
    }

    internal const ulong HostFixtureId = 76561198000000001UL;

    internal static int FreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
