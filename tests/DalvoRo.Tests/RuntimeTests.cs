/*
 * Checks the runtime core against the running host: the start banner, the mod switch and session
 * mode with their stored preferences, the defaults applied at start, and the two gates that retry
 * failed settings steps and skip failed optional modules. Tests that change shared state put it
 * back in finally, so the other classes in the "host" collection find the mod on and in
 * multiplayer.
 */
using DalvoRo.Modules;
using DalvoRo.Modules.FusionSync;
using DalvoRo.Modules.Medical;
using MelonLoader;
using Xunit;

namespace DalvoRo.Tests;

[Collection("host")]
public sealed class RuntimeTests(HostFixture host)
{
    /// <summary>
    /// Reads the runtime's stored preferences through its own category and entry names. The tests
    /// rely on getting back the existing entry, so the fallback only counts when none is stored.
    /// </summary>
    static MelonPreferences_Entry<T> Pref<T>(string name, T fallback) =>
        MelonPreferences.CreateCategory("GalriBex_Runtime").CreateEntry(name, fallback);

    [Fact]
    public void TheStartPrintsTheBannerAndPassesTheRuntimeCheck()
    {
        // The version must have three numeric parts, and the runtime check must name the .NET
        // version this process runs on.
        Assert.Matches(@"MILSIM SYSTEM  v\d+\.\d+\.\d+", host.StartOutput);
        Assert.Contains("Runtime check passed: .NET " + Environment.Version, host.StartOutput);
    }

    [Fact]
    public void TheModSwitchStopsAndResumesGameplayAndSingleplayerTurnsMultiplayerOff()
    {
        HostFixture.BeginBehindTheLock();
        try
        {
            MedicalModule.ResetLocalProfile("test");
            // A left-leg shot starts bleeding, and 90 frames give a measurable loss to compare
            // against.
            MedicalModule.ApplyTrainingShot(MedicalBodyRegion.LeftLeg);
            Host.Program.RunFrames(90);
            float bled = MedicalModule.LocalProfile.BloodLoss;
            Assert.True(bled > 0f);

            GalriBexRuntime.SetModEnabled(false);
            Host.Program.RunFrames(90);
            // While the mod is off, gameplay updates stop, so the loss stays exactly where it was;
            // the switch is also written to the preference.
            Assert.Equal(bled, MedicalModule.LocalProfile.BloodLoss);
            Assert.False(Pref("ModEnabled", true).Value);

            GalriBexRuntime.SetModEnabled(true);
            Host.Program.RunFrames(90);
            Assert.True(MedicalModule.LocalProfile.BloodLoss > bled);

            GalriBexRuntime.SetSessionMode(GalriBexSessionMode.Singleplayer);
            Host.Program.RunFrames(2);
            Assert.Equal("Singleplayer mode", FusionSyncModule.GetStatusLine());
            // The mode is stored as its integer value.
            Assert.Equal((int)GalriBexSessionMode.Singleplayer, Pref("SessionMode", 0).Value);
            // From Singleplayer a toggle goes back to Multiplayer.
            GalriBexRuntime.ToggleSessionMode();
            Assert.True(GalriBexRuntime.IsMultiplayerMode);
        }
        finally
        {
            // Restores the state the other tests expect, even when an assertion above has failed.
            GalriBexRuntime.SetModEnabled(true);
            GalriBexRuntime.SetSessionMode(GalriBexSessionMode.Multiplayer);
            MedicalModule.ResetLocalProfile("test");
            Host.Program.RunFrames(2);
        }
    }

    [Fact]
    public void AtTheNextStartTheModIsForcedOnAndAnUnknownSessionModeFallsBack()
    {
        GalriBexRuntime.SetModEnabled(false);
        // 7 names no session mode, so Init must fall back and overwrite it.
        Pref("SessionMode", 0).Value = 7;
        GalriBexRuntime.Init();
        Assert.True(GalriBexRuntime.ModEnabledPreference);
        // With a fallback of false, a true can only come from the stored value.
        Assert.True(Pref("ModEnabled", false).Value);
        Assert.Equal(GalriBexSessionMode.Multiplayer, GalriBexRuntime.SessionMode);
        Assert.Equal(0, Pref("SessionMode", 7).Value);
    }

    [Fact]
    public void AFailedSettingsStepIsRetriedAloneAfterASecondAndItsRecoveryReported()
    {
        var failed = new List<string>();
        var recovered = new List<string>();
        var gate = new RuntimeSettingsRetryGate((name, _) => failed.Add(name), recovered.Add);
        int good = 0, bad = 0;
        // Each pass runs both steps through the gate, as a settings pass does.
        void Pass(float now)
        {
            gate.Begin(1, false, now);
            gate.Run("good", () => good++);
            gate.Run("bad", () => { if (++bad == 1) throw new InvalidOperationException(); });
        }
        Pass(10f);
        Assert.False(gate.AllSucceeded);
        // Half a second after the failure nothing is retried, so bad stays at 1.
        Pass(10.5f);
        Assert.False(gate.AllSucceeded);
        Assert.Equal(1, bad);
        // A second after the failure only the failed step runs again, and this time it succeeds:
        // good stays 1, bad becomes 2, and the failure and the recovery are each reported once.
        Pass(11f);
        Assert.True(gate.AllSucceeded);
        Assert.Equal((1, 2), (good, bad));
        Assert.Equal(new[] { "bad" }, failed);
        Assert.Equal(new[] { "bad" }, recovered);
    }

    [Fact]
    public void AFailedOptionalModuleIsNotRetriedAndGatesItsDottedDependents()
    {
        var reported = new List<string>();
        var gate = new ModuleInitializationGate((name, _) => reported.Add(name));
        int attempts = 0;
        gate.Optional("UI", () => { attempts++; throw new InvalidOperationException(); });
        // A name is not run again after its failure, so attempts stays at 1.
        gate.Optional("UI", () => attempts++);
        gate.Optional("Audio", () => { });
        Assert.Equal(1, attempts);
        Assert.Equal(new[] { "UI" }, reported);
        // A failed module makes the names under it, split at the dot, unavailable; a name never
        // registered counts as available.
        Assert.False(gate.Available("UI.Metrics"));
        Assert.True(gate.Available("Audio"));
        Assert.True(gate.Available("Never.Started"));
    }
}
