/*
 * Drives the admin command channel end to end and checks the state the host reaches. Command
 * writes a JSON command file where the console would, moves its write time forward and runs enough
 * frames for the poll to act. Each test starts behind the lock and signs in as the coded developer
 * where it needs an admin. In finally it restores the default account id and runs frames, so the
 * next test starts from a settled host. The shared static counter keeps write times rising and
 * supplies the CommandIds the tests build.
 */
using DalvoRo.Modules.Admin;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.Medical;
using Xunit;

namespace DalvoRo.Tests;

[Collection("host")]
public sealed class AdminTests(HostFixture host)
{
    /// <summary>
    /// Shared by every test in the class and raised once per Command, so write times keep rising
    /// across tests and each id built from it differs from the one before.
    /// </summary>
    static int _writes;

    /// <summary>Writes the command file as the administration console does, then lets the 0.5 s poll see it.</summary>
    static void Command(string json)
    {
        string path = Path.Combine(DiagnosticsTelemetry.DirectoryPath, "admin-command.json");
        File.WriteAllText(path, json);
        // Each call stamps the file one second later than the previous call did, so every write
        // has a later time than any before it, even when two commands are saved within the same
        // clock tick.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddSeconds(++_writes));
        // 60 frames of 1/90 s are about 0.67 s, longer than the 0.5 s poll.
        Host.Program.RunFrames(60);
    }

    [Fact]
    public void TheLockPanelShownWhenThePlayerSignsOutNamesItsSupportCodeAsLogged()
    {
        HostFixture.BeginBehindTheLock();
        try
        {
            // An id of 0 signs the player out; the 120 frames give the access decision and its
            // lock panel time to appear.
            Steamworks.SteamSignIn.Id = 0UL;
            Host.Program.RunFrames(120);
            Assert.True(AccessControlModule.LocalBlocked);
            var texts = UnityEngine.Object.FindObjectsOfType<Il2CppTMPro.TMP_Text>()
                .Where(t => t.transform.root.name == "GalriBexBlacklistScreen").Select(t => t.text).ToList();
            Assert.Contains(texts, t => t.Contains("pairing does not grant access"));
            // The support code has to close the text, directly before the size tag ends.
            Assert.Contains(texts, t => t.EndsWith("Support code: " + AccessControlModule.LocalDecisionCode + "</size>"));
        }
        finally
        {
            // Signs the default test account back in and lets the lock clear, even when an assert
            // failed.
            Steamworks.SteamSignIn.Id = 76561198000000001UL;
            Host.Program.RunFrames(120);
        }
    }

    [Fact]
    public void AnAdminsCommandFileAppliesItsMedicalSettingsAndThenItsAction()
    {
        HostFixture.BeginBehindTheLock();
        Steamworks.SteamSignIn.Id = PlatformTests.CodedDeveloperId;
        try
        {
            Host.Program.RunFrames(60);
            Assert.True(AdminControlModule.IsAdmin);
            MedicalModule.ResetLocalProfile("test");
            // One file carries both a setting and an action, and both asserts below must hold: the
            // setting was applied and the simulated hit landed on the left arm.
            Command("{\"CommandId\":\"shot-" + _writes + "\",\"Action\":\"simulate\",\"Region\":\"Left Arm\",\"LogRealDamage\":false}");
            Assert.False(MedicalModule.LogRealDamage);
            Assert.True(MedicalModule.LocalProfile.GetTrauma(MedicalBodyRegion.LeftArm) > 0f);
            Command("{\"CommandId\":\"reset-" + _writes + "\",\"Action\":\"reset\",\"LogRealDamage\":true}");
            Assert.True(MedicalModule.LogRealDamage);
            Assert.Equal(0f, MedicalModule.LocalProfile.GetTrauma(MedicalBodyRegion.LeftArm));
        }
        finally
        {
            MedicalModule.ResetLocalProfile("test");
            Steamworks.SteamSignIn.Id = 76561198000000001UL;
            Host.Program.RunFrames(60);
        }
    }

    [Fact]
    public void AnAdminsReviveCommandBringsTheDownedPlayerBackIntoCriticalCondition()
    {
        HostFixture.BeginBehindTheLock();
        Steamworks.SteamSignIn.Id = PlatformTests.CodedDeveloperId;
        try
        {
            MedicalModule.SetBleedoutScale(0f);
            // Two explosive chest hits 40 frames apart, with the bleedout scaled to 0, leave the
            // player Incapacitated; finally puts the scale back to 1.
            MedicalTests.Run("frames 60", "hit CHEST 10 Explosive", "frames 40", "hit CHEST 2 Explosive");
            Assert.Equal(MedicalState.Incapacitated, MedicalModule.LocalState);
            Command("{\"CommandId\":\"revive-" + _writes + "\",\"Action\":\"revive\"}");
            // Revive lifts the player only to Critical, not back to full health.
            Assert.Equal(MedicalState.Critical, MedicalModule.LocalState);
        }
        finally
        {
            MedicalModule.SetBleedoutScale(1f);
            MedicalTests.ResetProfile();
            Steamworks.SteamSignIn.Id = 76561198000000001UL;
            Host.Program.RunFrames(60);
        }
    }

    [Fact]
    public void APlayersCommandIsIgnoredAndNotReplayedOnceTheyAreAdmin()
    {
        HostFixture.BeginBehindTheLock();
        try
        {
            Host.Program.RunFrames(60);
            Assert.False(AdminControlModule.IsAdmin);
            MedicalModule.ResetLocalProfile("test");
            // Fixed once so that both saves below carry the same CommandId.
            string id = "player-" + _writes;
            Command("{\"CommandId\":\"" + id + "\",\"Action\":\"simulate\",\"Region\":\"Head\"}");
            Assert.Equal(0f, MedicalModule.LocalProfile.TotalTrauma);
            // The same command, saved again after the admin signs in, stays consumed.
            Steamworks.SteamSignIn.Id = PlatformTests.CodedDeveloperId;
            Host.Program.RunFrames(60);
            // The refused command is saved again under the same id once the player is admin; zero
            // trauma afterwards shows it was marked consumed when it was refused, not just
            // skipped.
            Command("{\"CommandId\":\"" + id + "\",\"Action\":\"simulate\",\"Region\":\"Head\"}");
            Assert.True(AdminControlModule.IsAdmin);
            Assert.Equal(0f, MedicalModule.LocalProfile.TotalTrauma);
        }
        finally
        {
            MedicalModule.ResetLocalProfile("test");
            Steamworks.SteamSignIn.Id = 76561198000000001UL;
            Host.Program.RunFrames(60);
        }
    }
}
