/*
 * Builds the rows of three dashboard settings pages (audio, visual and system) by registering
 * header, toggle, stepper, cycle, action and info rows. Each row gets a getter delegate that reads
 * a module's current value, and a setter or action delegate that writes the value back. Most
 * setters then call that module's SavePrefs so the change is stored. The system page chooses its
 * website-pairing rows from cloud-sync state at the time it is collected. Its pairing actions call
 * ShowPage so the page is rebuilt after that state changes. BuildGame chooses between the
 * late-join view and the main game dashboard.
 */
using DalvoRo.Modules.BulletFX;

namespace DalvoRo.Modules.GalriBexUI
{
    internal static partial class DashboardView
    {
        /// <summary>
        /// Registers rows in display order: ambience, squad radio, combat sounds, then suppression
        /// and hearing; headers are plain rows, so moving a row changes the section it appears
        /// under.
        /// </summary>
        private static void CollectAudioSettings()
        {
            AddHeaderRow("AMBIENCE");
            AddToggleRow("AMBIENT WIND",
                () => Modules.SoundFramework.AmbienceModule.Enabled,
                Modules.SoundFramework.AmbienceModule.SetEnabled);
            // The stepper numbers are passed as increment, lower bound, upper bound and display
            // format; here 0.1 steps from 0 to 2 give 21 possible values, shown with one decimal.
            AddStepperRow("WIND VOLUME", () => Modules.SoundFramework.AmbienceModule.Volume,
                v => { Modules.SoundFramework.AmbienceModule.Volume = v; Modules.SoundFramework.AmbienceModule.SavePrefs(); },
                0.1f, 0f, 2f, "0.0");
            AddToggleRow("AMBIENT RAIN",
                () => Modules.SoundFramework.AmbienceModule.RainEnabled,
                Modules.SoundFramework.AmbienceModule.SetRainEnabled);
            AddStepperRow("RAIN VOLUME", () => Modules.SoundFramework.AmbienceModule.RainVolume,
                v => { Modules.SoundFramework.AmbienceModule.RainVolume = v; Modules.SoundFramework.AmbienceModule.SavePrefs(); },
                0.1f, 0f, 2f, "0.0");
            AddHeaderRow("SQUAD RADIO");
            // Writes the property and then saves prefs, so the toggle takes effect and is also
            // stored.
            AddToggleRow("SHOW RADIO UI",
                () => Modules.FusionSync.SquadRadioModule.ShowRadioUi,
                v =>
                {
                    Modules.FusionSync.SquadRadioModule.ShowRadioUi = v;
                    Modules.FusionSync.SquadRadioModule.SavePrefs();
                });
            AddToggleRow("RADIO RELEASE BEEP",
                () => Modules.FusionSync.SquadRadioModule.EndBeepEnabled,
                v =>
                {
                    Modules.FusionSync.SquadRadioModule.EndBeepEnabled = v;
                    Modules.FusionSync.SquadRadioModule.SavePrefs();
                });
            AddToggleRow("RADIO TRANSMIT DOT",
                () => Modules.FusionSync.SquadRadioModule.TransmitDotEnabled,
                v =>
                {
                    Modules.FusionSync.SquadRadioModule.TransmitDotEnabled = v;
                    Modules.FusionSync.SquadRadioModule.SavePrefs();
                });
            // Passes the module's own setter method directly instead of assigning and saving
            // inline; the cap of 1 is lower than the 2 used for the ambience volumes.
            AddStepperRow("RADIO FEEDBACK VOLUME", () => Modules.FusionSync.SquadRadioModule.FeedbackVolume,
                Modules.FusionSync.SquadRadioModule.SetFeedbackVolume, 0.1f, 0f, 1f, "0.0");
            // The status text is read through a delegate rather than copied once, so the row can
            // show the radio state current whenever it is evaluated.
            AddInfoRow(() => Modules.FusionSync.SquadRadioModule.StatusLine);
            AddHeaderRow("COMBAT SOUNDS");
            AddToggleRow("DISTANCE-AWARE GUNSHOTS",
                () => Modules.SoundFramework.GunshotAcousticsModule.Enabled,
                Modules.SoundFramework.GunshotAcousticsModule.SetEnabled);
            AddStepperRow("GUNSHOT LAYER VOLUME",
                () => Modules.SoundFramework.GunshotAcousticsModule.LayerVolume,
                v => { Modules.SoundFramework.GunshotAcousticsModule.LayerVolume = v; Modules.SoundFramework.GunshotAcousticsModule.SavePrefs(); },
                0.1f, 0f, 2f, "0.0");
            // Bound to the same BulletFXModule.Enabled property as the COMBAT SOUND ENHANCER row
            // on the system page, so both rows always show the same state.
            AddToggleRow("COMBAT SOUND ENHANCER", () => BulletFXModule.Enabled,
                v => { BulletFXModule.Enabled = v; BulletFXModule.SavePrefs(); });
            AddStepperRow("IMPACT VOLUME", () => BulletFXModule.ImpactVolume,
                v => { BulletFXModule.ImpactVolume = v; BulletFXModule.SavePrefs(); },
                0.1f, 0f, 2f, "0.0");
            // Whole-meter steps from 2 to 60 with format "0", so values such as 2, 3 … 60 show
            // without decimals.
            AddStepperRow("IMPACT MAX DIST (M)", () => BulletFXModule.FalloffDistance,
                v => { BulletFXModule.FalloffDistance = v; BulletFXModule.SavePrefs(); },
                1f, 2f, 60f, "0");
            AddStepperRow("WHIZ VOLUME", () => BulletFXModule.WhizVolume,
                v => { BulletFXModule.WhizVolume = v; BulletFXModule.SavePrefs(); },
                0.1f, 0f, 1f, "0.0");
            // Both the increment and the lower bound are 0.25, so the radius can never reach zero;
            // the two-decimal format is needed to show values such as 0.25 and 0.75 exactly.
            AddStepperRow("WHIZ RADIUS (M)", () => BulletFXModule.WhizRadius,
                v => { BulletFXModule.WhizRadius = v; BulletFXModule.SavePrefs(); },
                0.25f, 0.25f, 5f, "0.00");
            AddHeaderRow("SUPPRESSION & HEARING");
            AddToggleRow("SUPPRESSION MUFFLE", () => BulletFXModule.SuppressionEnabled,
                v =>
                {
                    BulletFXModule.SuppressionEnabled = v;
                    // Switching suppression off also calls SuppressionFX.Reset before saving, so
                    // the off state starts from a reset SuppressionFX rather than carrying over
                    // its last values.
                    if (!v) SuppressionFX.Reset();
                    BulletFXModule.SavePrefs();
                });
            AddToggleRow("TINNITUS RING", () => BulletFXModule.TinnitusEnabled,
                v => { BulletFXModule.TinnitusEnabled = v; BulletFXModule.SavePrefs(); });
            AddStepperRow("TINNITUS VOLUME", () => BulletFXModule.TinnitusVolume,
                v => { BulletFXModule.TinnitusVolume = v; BulletFXModule.SavePrefs(); },
                0.05f, 0f, 1f, "0.00");
            AddStepperRow("MUFFLE LEVEL", () => BulletFXModule.MuffleLevel,
                v => { BulletFXModule.MuffleLevel = v; BulletFXModule.SavePrefs(); },
                0.05f, 0f, 1f, "0.00");
            AddStepperRow("SUPPRESSION TIME (S)", () => BulletFXModule.SuppressionDuration,
                v => { BulletFXModule.SuppressionDuration = v; BulletFXModule.SavePrefs(); },
                0.5f, 1f, 10f, "0.0");
            // Coarse 15-second steps over 0 to 600 give 41 positions instead of hundreds.
            AddStepperRow("SUPPRESSION COOLDOWN (S)", () => BulletFXModule.SuppressionCooldown,
                v => { BulletFXModule.SuppressionCooldown = v; BulletFXModule.SavePrefs(); },
                15f, 0f, 600f, "0");
            AddStepperRow("SUPPRESSION RADIUS (M)", () => BulletFXModule.SuppressionRadius,
                v => { BulletFXModule.SuppressionRadius = v; BulletFXModule.SavePrefs(); },
                0.5f, 0.5f, 10f, "0.0");
            // Fixed text explaining that explosion deafening and heartbeat or breathing are
            // handled by other systems.
            AddInfoRow(() => "Explosions deafen through this system too.\nHeartbeat and breathing come from the medical system.");
        }

        /// <summary>
        /// Sling and VFX rows come first from their own collectors, then world interaction,
        /// in-headset feedback and hit feedback.
        /// </summary>
        private static void CollectVisualSettings()
        {
            CollectSlingSettings();
            CollectVfxSettings();
            AddHeaderRow("WORLD INTERACTION");
            AddToggleRow("HIDE ITEM GRAB DOTS",
                () => Modules.VisualFX.GrabDotVisibilityModule.HideGrabDots,
                Modules.VisualFX.GrabDotVisibilityModule.SetHideGrabDots);
            AddHeaderRow("IN-HEADSET FEEDBACK");
            AddToggleRow("VISUAL FEEDBACK", () => Modules.VisualFX.VisualFXModule.Enabled,
                v => { Modules.VisualFX.VisualFXModule.Enabled = v; Modules.VisualFX.VisualFXModule.SavePrefs(); });
            AddToggleRow("SUPPRESSION VISUALS", () => Modules.VisualFX.VisualFXModule.SuppressionVisuals,
                v => { Modules.VisualFX.VisualFXModule.SuppressionVisuals = v; Modules.VisualFX.VisualFXModule.SavePrefs(); });
            AddStepperRow("SUPPRESSION STRENGTH", () => Modules.VisualFX.VisualFXModule.SuppressionIntensity,
                v => { Modules.VisualFX.VisualFXModule.SuppressionIntensity = v; Modules.VisualFX.VisualFXModule.SavePrefs(); },
                0.1f, 0f, 2f, "0.0");
            AddToggleRow("MEDICAL VISUALS", () => Modules.VisualFX.VisualFXModule.MedicalVisuals,
                v => { Modules.VisualFX.VisualFXModule.MedicalVisuals = v; Modules.VisualFX.VisualFXModule.SavePrefs(); });
            AddStepperRow("MEDICAL STRENGTH", () => Modules.VisualFX.VisualFXModule.MedicalIntensity,
                v => { Modules.VisualFX.VisualFXModule.MedicalIntensity = v; Modules.VisualFX.VisualFXModule.SavePrefs(); },
                0.1f, 0f, 2f, "0.0");
            // The label maps the two named modes and shows "AUTO" for any other value.
            AddCycleRow("RENDERER",
                () => Modules.VisualFX.VisualFXModule.Mode switch
                {
                    Modules.VisualFX.VisualFXModule.RenderMode.PostProcessOnly => "POST ONLY",
                    Modules.VisualFX.VisualFXModule.RenderMode.OverlayOnly => "OVERLAY ONLY",
                    _ => "AUTO"
                },
                () =>
                {
                    // Steps through the enum by its integer value modulo 3, so three values cycle
                    // in turn; from value 2 the next is (2 + 1) % 3 = 0, which wraps back to the
                    // first.
                    Modules.VisualFX.VisualFXModule.Mode = (Modules.VisualFX.VisualFXModule.RenderMode)(((int)Modules.VisualFX.VisualFXModule.Mode + 1) % 3);
                    Modules.VisualFX.VisualFXModule.SavePrefs();
                });
            // Shows which backend is in use, read through a delegate so it tracks the current
            // value of ActiveBackendName.
            AddInfoRow(() => "Active renderer: " + Modules.VisualFX.VisualFXModule.ActiveBackendName);
            AddHeaderRow("HIT FEEDBACK");
            // The toggle is inverted against the stored flag: it reads "on" when
            // DisableBloodSplatter is false, and turning it on stores DisableBloodSplatter =
            // false.
            AddToggleRow("WORLD BLOOD SPLATTER",
                () => !Modules.VisualFX.WorldBloodModule.DisableBloodSplatter,
                v => { Modules.VisualFX.WorldBloodModule.DisableBloodSplatter = !v; Modules.VisualFX.WorldBloodModule.SavePrefs(); });
            AddStepperRow("FX RADIUS (M)", () => BulletFXModule.FXRadius,
                v => { BulletFXModule.FXRadius = v; BulletFXModule.SavePrefs(); },
                0.5f, 0.5f, 10f, "0.0");
            AddToggleRow("VIGNETTE", () => BulletFXModule.VignetteEnabled,
                v => { BulletFXModule.VignetteEnabled = v; BulletFXModule.SavePrefs(); });
            AddStepperRow("VIGNETTE INTENSITY", () => BulletFXModule.VignetteIntensity,
                v => { BulletFXModule.VignetteIntensity = v; BulletFXModule.SavePrefs(); },
                0.1f, 0f, 1f, "0.0");
            AddStepperRow("EFFECT DURATION (S)",
                () => BulletFXModule.EffectDuration,
                v => { BulletFXModule.EffectDuration = v; BulletFXModule.SavePrefs(); },
                0.1f, 0.1f, 2f, "0.0");
            AddToggleRow("SCREEN SHAKE", () => BulletFXModule.ShakeEnabled,
                v => { BulletFXModule.ShakeEnabled = v; BulletFXModule.SavePrefs(); });
            // The 0.005 increment needs the three-decimal format; with "0.00", 0.005 would round
            // to display as 0.01.
            AddStepperRow("SHAKE AMPLITUDE", () => BulletFXModule.ShakeAmplitude,
                v => { BulletFXModule.ShakeAmplitude = v; BulletFXModule.SavePrefs(); },
                0.005f, 0f, 0.1f, "0.000");
            // 10-second steps from 0 to 180.
            AddStepperRow("SHAKE COOLDOWN (S)", () => BulletFXModule.ShakeCooldown,
                v => { BulletFXModule.ShakeCooldown = v; BulletFXModule.SavePrefs(); },
                10f, 0f, 180f, "0");
        }

        /// <summary>
        /// Builds the diagnostics export, module switches, quick menu, mod updates, website sync
        /// and hook status rows.
        /// </summary>
        private static void CollectSystemSettings()
        {
            AddActionRow("Bug bundle", "EXPORT ZIP",
                Modules.Diagnostics.DiagnosticBundleExport.Request);
            AddInfoRow(() => Modules.Diagnostics.DiagnosticBundleExport.Status);
            AddHeaderRow("MODULES");
            // The combat and visual switches below repeat rows from the audio and visual pages and
            // bind to the same properties.
            AddToggleRow("MULTIPLAYER SYNC",
                () => Modules.FusionSync.FusionSyncModule.Enabled,
                v => { Modules.FusionSync.FusionSyncModule.Enabled = v; Modules.FusionSync.FusionSyncModule.SavePrefs(); });
            AddToggleRow("COMBAT SOUND ENHANCER", () => BulletFXModule.Enabled,
                v => { BulletFXModule.Enabled = v; BulletFXModule.SavePrefs(); });
            AddToggleRow("VISUAL FEEDBACK", () => Modules.VisualFX.VisualFXModule.Enabled,
                v => { Modules.VisualFX.VisualFXModule.Enabled = v; Modules.VisualFX.VisualFXModule.SavePrefs(); });
            AddHeaderRow("QUICK MENU");
            // Both the label and the cycle action are method groups on the binding class, so it
            // formats and advances the binding itself.
            AddCycleRow("MEDICAL MENU BUTTON",
                Modules.Medical.MedicalQuickMenuBinding.DescribeBinding,
                Modules.Medical.MedicalQuickMenuBinding.CycleBinding);
            AddToggleRow("GALRIBEX BUTTON",
                () => GalriBexUIModule.Enabled,
                GalriBexUIModule.SetEnabled);

            AddHeaderRow("MOD UPDATES");
            // After saving, _nextStatusRefresh is set to 0 alongside the change; the asset and
            // website-sync toggles below do the same.
            AddToggleRow("AUTO UPDATE",
                () => Modules.CloudSync.ModAutoUpdateModule.Enabled,
                v => { Modules.CloudSync.ModAutoUpdateModule.Enabled = v; Modules.CloudSync.ModAutoUpdateModule.SavePrefs(); _nextStatusRefresh = 0f; });
            // Starts both the mod update check and the asset check, then sets _feedback and calls
            // UpdateFeedbackText so the message is shown at once rather than waiting for the
            // status rows.
            AddActionRow("CHECK FOR UPDATE", "CHECK NOW", () =>
            {
                Modules.CloudSync.ModAutoUpdateModule.RequestManualCheck();
                Modules.CloudSync.GalriBexAssetModule.RequestCheck();
                _feedback = "Checking modhub.example for a GalriBex update";
                UpdateFeedbackText();
            });
            AddInfoRow(() => "INSTALLED " + Modules.CloudSync.ModAutoUpdateModule.InstalledVersion);
            AddInfoRow(() => Modules.CloudSync.ModAutoUpdateModule.StatusLine);
            AddToggleRow("AUTO-DOWNLOAD GALRIBEX ASSETS",
                () => Modules.CloudSync.GalriBexAssetModule.Enabled,
                v => { Modules.CloudSync.GalriBexAssetModule.Enabled = v; Modules.CloudSync.GalriBexAssetModule.SavePrefs(); _nextStatusRefresh = 0f; });
            // While a download runs the row shows the progress label; otherwise it shows the asset
            // status line in upper case.
            AddInfoRow(() => Modules.CloudSync.GalriBexAssetModule.DownloadInProgress
                ? "GALRIBEX ASSETS " + Modules.CloudSync.GalriBexAssetModule.ProgressLabel
                : Modules.CloudSync.GalriBexAssetModule.StatusLine.ToUpperInvariant());

            AddHeaderRow("ACCOUNT & WEBSITE SYNC");
            AddToggleRow("WEBSITE SYNC",
                () => Modules.CloudSync.GalriBexCloudSyncModule.Enabled,
                v => { Modules.CloudSync.GalriBexCloudSyncModule.Enabled = v; Modules.CloudSync.GalriBexCloudSyncModule.SavePrefs(); _nextStatusRefresh = 0f; });
            // These rows are chosen only when the page is collected, so they change only when the
            // page is rebuilt.
            if (Modules.CloudSync.GalriBexCloudSyncModule.Enabled)
            {
                if (!Modules.CloudSync.GalriBexCloudSyncModule.IsPaired)
                {
                    // A pairing code that is not blank means pairing has already begun: the button
                    // then reads "NEW CODE" and a CHECK APPROVAL row is added.
                    bool hasFreshCode = !string.IsNullOrWhiteSpace(Modules.CloudSync.GalriBexCloudSyncModule.PairingCode);
                    AddActionRow("PAIR THIS GAME", hasFreshCode ? "NEW CODE" : "START", () =>
                    {
                        Modules.CloudSync.GalriBexCloudSyncModule.BeginPairing();
                        _nextStatusRefresh = 0f;
                        // Reopens the settings category so the row set is collected again for the
                        // new pairing state.
                        ShowPage(PageId.SettingsCategory);
                    });
                    if (hasFreshCode)
                    {
                        AddActionRow("CHECK APPROVAL", "CHECK NOW", () =>
                        {
                            Modules.CloudSync.GalriBexCloudSyncModule.CheckPairing();
                            _nextStatusRefresh = 0f;
                            ShowPage(PageId.SettingsCategory);
                        });
                    }
                }
                else
                {
                    // This check only zeroes _nextStatusRefresh and does not rebuild the page.
                    AddActionRow("CHECK PAIRING", "CHECK NOW", () =>
                    {
                        Modules.CloudSync.GalriBexCloudSyncModule.CheckPairing();
                        _nextStatusRefresh = 0f;
                    });
                    // Two rows share one label; the argument to ResolveProfileConflict picks the
                    // side: true keeps the local profile, false takes the website one.
                    if (Modules.CloudSync.GalriBexCloudSyncModule.HasProfileConflict)
                    {
                        AddActionRow("PROFILE CONFLICT", "KEEP LOCAL", () =>
                            Modules.CloudSync.GalriBexCloudSyncModule.ResolveProfileConflict(true));
                        AddActionRow("PROFILE CONFLICT", "USE WEBSITE", () =>
                            Modules.CloudSync.GalriBexCloudSyncModule.ResolveProfileConflict(false));
                    }
                    // Requests a loadout pull with true and sets a feedback message at once, since
                    // the result comes later.
                    AddActionRow("PULL FROM WEBSITE", "CHECK NOW", () =>
                    {
                        Modules.CloudSync.GalriBexCloudSyncModule.PullLoadouts(true);
                        _feedback = "Checking the website for loadout changes";
                        UpdateFeedbackText();
                    });
                    // Unpairing rebuilds the page, so the paired-only rows are replaced by the
                    // pairing rows.
                    AddActionRow("UNPAIR THIS GAME", "UNPAIR", () =>
                    {
                        Modules.CloudSync.GalriBexCloudSyncModule.Unpair();
                        _nextStatusRefresh = 0f;
                        ShowPage(PageId.SettingsCategory);
                    });
                }
                // Shown for both paired and unpaired states while sync is enabled.
                AddInfoRow(Modules.CloudSync.GalriBexCloudSyncModule.GetStatusLine);
            }

            AddHeaderRow("DIAGNOSTICS");
            // Reports whether the explosion and weapon-fire hooks are registered; an unregistered
            // fire hook is reported as the GunSFX fallback rather than as an error, followed by
            // the explosion and blast-cover status lines.
            AddInfoRow(() => $"Explosion hook: {(Modules.Combat.ExplosionModule.HookRegistered ? "active" : "NOT REGISTERED")}  •  " +
                             $"Weapon fire hook: {(Modules.Combat.WeaponRealismModule.FireHookRegistered ? "active" : "GunSFX fallback")}" +
                             $"\n{Modules.Combat.ExplosionModule.GetStatusLine()}" +
                             $"\nBlast cover: {Modules.Combat.BlastCover.GetStatusLine()}");
        }

        /// <summary>
        /// Chooses the game page content.
        /// </summary>
        private static void BuildGame()
        {
            // The late-join flow takes priority and returns early, so the dashboard is not built
            // while it is active; otherwise CanManage is passed to the dashboard builder.
            if (IsLateJoinFlowActive())
            {
                BuildMilsimLateJoin();
                return;
            }
            BuildMilsimDashboard(Modules.Milsim.MilsimModule.CanManage);
        }
    }
}
