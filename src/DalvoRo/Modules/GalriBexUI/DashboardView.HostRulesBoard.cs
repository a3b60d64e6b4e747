/*
 * Builds the host's game-rules page and the gun-sling settings rows for the dashboard.
 * BuildHostRulesBoard draws one tab per rule category and then only the rows of the category held
 * in _hostRuleCategory. Each row is made by one of four row helpers: toggle, value, confirmation
 * or action. Each one pairs a shared label strip with a button on the right. Setters report
 * through the shared _feedback field, and the page is then rebuilt so every label re-reads live
 * module state. The sling and check-row methods do not draw at once; they queue closures in
 * _settingRows, which the settings page lays out by row index.
 */
using System;
using System.Linq;
using Il2CppTMPro;
using DalvoRo.Modules.GalriBexUI;
using UnityEngine;
using UnityEngine.UI;

namespace DalvoRo.Modules.GalriBexUI
{
    internal static partial class DashboardView
    {
        /// <summary>
        /// Rebuilt from scratch on every page show, so each label and tint reflects module state at
        /// the moment of the rebuild. Rows sit at fixed y offsets, mostly 52 apart from 132
        /// downward, and the feedback bar closes the page at -286.
        /// </summary>
        private static void BuildHostRulesBoard()
        {
            CreatePageTitle("RULES");
            // Tabs are 84 wide and spaced 88 apart, centred on x = 0 from -220 to 220. This leaves
            // a 4-unit gap between neighbours.
            CreateHostRuleTab(new Vector2(-220f, 205f), "MATCH", HostRuleCategory.Match);
            CreateHostRuleTab(new Vector2(-132f, 205f), "COMBAT", HostRuleCategory.Combat);
            CreateHostRuleTab(new Vector2(-44f, 205f), "SPAWN", HostRuleCategory.Spawn);
            CreateHostRuleTab(new Vector2(44f, 205f), "MEDICAL", HostRuleCategory.Medical);
            CreateHostRuleTab(new Vector2(132f, 205f), "VEHICLES", HostRuleCategory.Vehicles);
            CreateHostRuleTab(new Vector2(220f, 205f), "ADVANCED", HostRuleCategory.Advanced);

            // Locomotion has no tab of its own. It can only be reached through the MOVEMENT row in
            // Advanced, and it leaves through its BACK row.
            switch (_hostRuleCategory)
            {
                case HostRuleCategory.Match:
                    // Toggle setters and numeric callbacks all write their result message into
                    // _feedback through an out argument. The helpers then rebuild the page in a
                    // way that keeps that message shown.
                    CreateHostRuleToggle("RuleLives", 132f, "TICKETS", () => Modules.Milsim.MilsimModule.RespawnTokensEnabled,
                        value => Modules.Milsim.MilsimModule.SetRespawnTokensEnabled(value, out _feedback));
                    // The ticket count is a whole number. The keyboard's value is rounded with
                    // Mathf.RoundToInt before it is stored, so an entry of 12.6 becomes 13.
                    CreateHostRuleValue("RuleTickets", 80f, "TICKETS PER SIDE",
                        () => Modules.Milsim.MilsimModule.RespawnTokensPerTeam.ToString(),
                        () => OpenNumericKeyboard("TICKETS", Modules.Milsim.MilsimModule.RespawnTokensPerTeam, PageId.HostSettings, false,
                            value => Modules.Milsim.MilsimModule.SetRespawnTokens(Mathf.RoundToInt(value), out _feedback)));
                    // The "0.##" format drops trailing zeros: 30 shows as "30s" and 12.5 as
                    // "12.5s". The fourth keyboard argument is true here and for the other
                    // fractional values, and false for whole-number counts.
                    CreateHostRuleValue("RuleHold", 28f, "CAPTURE TIME",
                        () => $"{Modules.Milsim.MilsimModule.CaptureHoldSeconds:0.##}s",
                        () => OpenNumericKeyboard("CAPTURE TIME", Modules.Milsim.MilsimModule.CaptureHoldSeconds, PageId.HostSettings, true,
                            value => Modules.Milsim.MilsimModule.SetCaptureHold(value, out _feedback)));
                    CreateHostRuleValue("RuleRadius", -24f, "CAPTURE RADIUS",
                        () => $"{Modules.Milsim.MilsimModule.CaptureRadius:0.##}m",
                        () => OpenNumericKeyboard("CAPTURE RADIUS", Modules.Milsim.MilsimModule.CaptureRadius, PageId.HostSettings, true,
                            value => Modules.Milsim.MilsimModule.SetCaptureRadius(value, out _feedback)));
                    // Zero or any negative rate is shown as OFF rather than a number. The keyboard
                    // title tells the host that entering 0 switches the income off.
                    CreateHostRuleValue("RulePointIncome", -76f, "TICKETS / POINT / MIN",
                        () => Modules.Milsim.MilsimRules.CaptureTicketsPerMinute <= 0
                            ? "OFF"
                            : Modules.Milsim.MilsimRules.CaptureTicketsPerMinute.ToString(),
                        () => OpenNumericKeyboard("TICKETS / POINT / MIN (0 OFF)", Modules.Milsim.MilsimRules.CaptureTicketsPerMinute,
                            PageId.HostSettings, false,
                            value => Modules.Milsim.MilsimModule.SetCaptureTicketsPerMinute(value, out _feedback)));
                    // This is a cycle rather than a typed value. Each click advances the module's
                    // setting, and the label is re-read from TeamBalancingLabel after the rebuild.
                    CreateHostRuleValue("RuleTeamBalance", -128f, "TEAM BALANCING",
                        () => Modules.Milsim.MilsimModule.TeamBalancingLabel,
                        () =>
                        {
                            Modules.Milsim.MilsimModule.CycleTeamBalancing(out _feedback);
                            // The rebuild is needed because CreateHostRuleValue reads its label
                            // only once, at build time. Without it the button would keep showing
                            // the old setting.
                            ShowPagePreservingFeedback(PageId.HostSettings);
                        });
                    CreateHostRuleToggle("RuleCleanupStart", -180f, "CLEAN MAP ON GAME START",
                        () => Modules.Milsim.MilsimRules.CleanupOnGameStart,
                        value => Modules.Milsim.MilsimModule.SetCleanupOnGameStart(value, out _feedback));
                    // Same cycle pattern as team balancing: the module steps the abandoned-weapon
                    // minutes and supplies the label text.
                    CreateHostRuleValue("RuleLeftGunCleanup", -232f, "LEFT GUN CLEANUP",
                        () => Modules.Milsim.MilsimModule.AbandonedWeaponLabel,
                        () =>
                        {
                            Modules.Milsim.MilsimModule.CycleAbandonedWeaponMinutes(out _feedback);
                            ShowPagePreservingFeedback(PageId.HostSettings);
                        });
                    break;
                case HostRuleCategory.Combat:
                    CreateHostRuleToggle("RulePregameImmunity", 132f, "NO DAMAGE BEFORE MATCH",
                        () => Modules.Milsim.MilsimRules.PregameDamageImmunity,
                        value => Modules.Milsim.MilsimModule.SetPregameDamageImmunity(value, out _feedback));
                    // The toggle reads its state from RecoilDynamicsModule but writes through
                    // MilsimModule. Both must agree for the ON/OFF label to follow the click.
                    CreateHostRuleToggle("RuleDynamicRecoil", 80f, "DYNAMIC RECOIL",
                        () => Modules.Combat.RecoilDynamicsModule.Enabled,
                        value => Modules.Milsim.MilsimModule.SetRealisticRecoilEnabled(value, out _feedback));
                    CreateHostRuleValue("RuleRecoilStrength", 28f, "RECOIL STRENGTH",
                        () => $"{Modules.Combat.RecoilDynamicsModule.Strength:0.##}x",
                        () => OpenNumericKeyboard("RECOIL", Modules.Combat.RecoilDynamicsModule.Strength, PageId.HostSettings, true,
                            value => Modules.Milsim.MilsimModule.SetRecoilStrength(value, out _feedback)));
                    CreateHostRuleToggle("RuleFriendlyFire", -24f, "FRIENDLY FIRE",
                        () => Modules.Milsim.MilsimModule.FriendlyFireEnabled,
                        value => Modules.Milsim.MilsimModule.SetFriendlyFireEnabled(value, out _feedback));
                    CreateHostRuleToggle("RuleSquadRadio", -76f, "SQUAD RADIO",
                        () => Modules.Milsim.MilsimModule.SquadRadioEnabled,
                        value => Modules.Milsim.MilsimModule.SetSquadRadioEnabled(value, out _feedback));
                    break;
                case HostRuleCategory.Spawn:
                    CreateHostRuleValue("RuleRespawnDelay", 132f, "RESPAWN DELAY",
                        () => $"{Modules.Milsim.MilsimRules.RespawnDelaySeconds:0.##}s",
                        () => OpenNumericKeyboard("RESPAWN DELAY", Modules.Milsim.MilsimRules.RespawnDelaySeconds, PageId.HostSettings, true,
                            value => Modules.Milsim.MilsimModule.SetRespawnDelay(value, out _feedback)));
                    // A wave time of zero or less is displayed as OFF. Any positive value is shown
                    // in seconds with the same "0.##" format.
                    CreateHostRuleValue("RuleRespawnWave", 80f, "RESPAWN WAVE",
                        () => Modules.Milsim.MilsimRules.RespawnWaveSeconds <= 0f
                            ? "OFF"
                            : $"{Modules.Milsim.MilsimRules.RespawnWaveSeconds:0.##}s",
                        () => OpenNumericKeyboard("RESPAWN WAVE", Modules.Milsim.MilsimRules.RespawnWaveSeconds, PageId.HostSettings, true,
                            value => Modules.Milsim.MilsimModule.SetRespawnWave(value, out _feedback)));
                    // Opens a separate editor page and passes HostSettings as the page to come
                    // back to.
                    CreateHostRuleAction("RuleSpawnSafety", 28f, "ADVANCED SPAWN RULES", "OPEN",
                        () => OpenWorkflowEditor(PageId.MilsimRespawns, PageId.HostSettings));
                    CreateHostRuleValue("RuleCaptureTickets", -24f, "ONE-TIME CAPTURE BONUS",
                        () => Modules.Milsim.MilsimRules.CaptureTicketReward.ToString(),
                        () => OpenNumericKeyboard("ONE-TIME CAPTURE BONUS", Modules.Milsim.MilsimRules.CaptureTicketReward,
                            PageId.HostSettings, false,
                            value => Modules.Milsim.MilsimModule.SetCaptureTicketReward(value, out _feedback)));
                    break;
                case HostRuleCategory.Medical:
                    // The medical rows read their values from MedicalModule but change them only
                    // through MilsimModule setters.
                    CreateHostRuleValue("RuleIncap", 132f, "INCAPACITATED TIME",
                        () => $"{Modules.Medical.MedicalModule.IncapacitatedSeconds:0.##}s",
                        () => OpenNumericKeyboard("INCAP TIME", Modules.Medical.MedicalModule.IncapacitatedSeconds,
                            PageId.HostSettings, true,
                            value => Modules.Milsim.MilsimModule.SetIncapacitationTime(value, out _feedback)));
                    CreateHostRuleValue("RuleDeath", 80f, "DEATH TIME",
                        () => $"{Modules.Medical.MedicalModule.DeadSeconds:0.##}s",
                        () => OpenNumericKeyboard("DEATH TIME", Modules.Medical.MedicalModule.DeadSeconds,
                            PageId.HostSettings, true,
                            value => Modules.Milsim.MilsimModule.SetDeathTime(value, out _feedback)));
                    CreateHostRuleValue("RuleBleed", 28f, "BLEEDOUT SPEED",
                        () => $"{Modules.Medical.MedicalModule.BleedoutScale:0.##}x",
                        () => OpenNumericKeyboard("BLEED SPEED", Modules.Medical.MedicalModule.BleedoutScale,
                            PageId.HostSettings, true,
                            value => Modules.Milsim.MilsimModule.SetBleedSpeed(value, out _feedback)));
                    CreateHostRuleToggle("RuleBodies", -24f, "DEAD BODIES",
                        () => Modules.Milsim.MilsimModule.DeadBodiesEnabled,
                        value => Modules.Milsim.MilsimModule.SetDeadBodiesEnabled(value, out _feedback));
                    // The label comes from DeadBodyLifetimeLabel, while the keyboard starts from
                    // the raw DeadBodyLifetime value.
                    CreateHostRuleValue("RuleBodyTime", -76f, "CORPSE LIFETIME",
                        () => Modules.Milsim.MilsimModule.DeadBodyLifetimeLabel,
                        () => OpenNumericKeyboard("BODY TIME", Modules.Milsim.MilsimModule.DeadBodyLifetime,
                            PageId.HostSettings, true,
                            value => Modules.Milsim.MilsimModule.SetDeadBodyLifetime(value, out _feedback)));
                    break;
                case HostRuleCategory.Vehicles:
                    CreateHostRuleAction("RuleVehicles", 132f, "TEAM VEHICLES", "EDIT",
                        () => OpenWorkflowEditor(PageId.MilsimFactionVehicles, PageId.HostSettings));
                    // The initial-vehicles row exists only while no session is active. During a
                    // session its y slot at 78 is left empty rather than closed up.
                    if (!Modules.Milsim.MilsimModule.SessionActive)
                    {
                        CreateHostRuleAction("RuleInitialVehicles", 78f, "INITIAL VEHICLES", "EDIT",
                            () => ShowPage(PageId.InitialVehicles));
                    }
                    // Clearing wrecks goes through a confirmation button instead of a plain
                    // action. After clearing, the page is rebuilt with the module's feedback
                    // message kept.
                    CreateHostRuleConfirmation("RuleWrecks", 24f, "CLEAR WRECKS", "CLEAR", () =>
                    {
                        Modules.Milsim.VehicleDamageModule.ClearAllWrecks(out _feedback);
                        ShowPagePreservingFeedback(PageId.HostSettings);
                    });
                    break;
                // The rows here are spaced 80 apart instead of 52, so five rows fill the same
                // height as the other categories.
                case HostRuleCategory.Locomotion:
                    // The "0.00" format always shows two decimals, so a multiplier of 1 reads
                    // "1.00x".
                    CreateHostRuleValue("RuleMovementSpeed", 132f, "MOVEMENT SPEED MULTIPLIER",
                        () => $"{Modules.Milsim.MovementController.Settings.SpeedMultiplier:0.00}x",
                        () => OpenNumericKeyboard("MOVEMENT SPEED MULTIPLIER",
                            Modules.Milsim.MovementController.Settings.SpeedMultiplier, PageId.HostSettings, true,
                            v => Modules.Milsim.MilsimModule.SetLocomotionRule("locomotion_speed", v, out _feedback)));
                    // SetLocomotionRule takes a numeric value under a string key, so booleans are
                    // passed as 1 for on and 0 for off.
                    CreateHostRuleToggle("RuleWeaponStance", 52f, "SLOWER WHILE AIMING",
                        () => Modules.Milsim.MovementController.Settings.WeaponStanceEnabled,
                        v => Modules.Milsim.MilsimModule.SetLocomotionRule(
                            "locomotion_weapon_stance", v ? 1 : 0, out _feedback));
                    CreateHostRuleToggle("RuleStandingGrip", -28f, "STANDING GRIP (NO SLOPE SLIDING)",
                        () => Modules.Milsim.MovementController.Settings.StandingGripEnabled,
                        v => Modules.Milsim.MilsimModule.SetLocomotionRule(
                            "locomotion_standing_grip", v ? 1 : 0, out _feedback));
                    // The method group is passed directly as the setter. Unlike the other toggles,
                    // this one writes nothing into _feedback.
                    CreateHostRuleToggle("RuleMovementDiagnostics", -108f, "MOVEMENT DIAGNOSTICS",
                        () => Modules.Milsim.MovementController.DiagnosticsEnabled,
                        Modules.Milsim.MovementController.SetDiagnostics);
                    // Switches the category back and reshows the page with ShowPage, not the
                    // feedback-preserving variant.
                    CreateHostRuleAction("RuleMovementBack", -188f, "ADVANCED RULES", "BACK", () =>
                    {
                        _hostRuleCategory = HostRuleCategory.Advanced;
                        ShowPage(PageId.HostSettings);
                    });
                    break;
                case HostRuleCategory.Advanced:
                    CreateHostRuleToggle("RuleStaticWeapons", 132f, "STATIC HOLSTER WEAPON MODELS",
                        () => Modules.Milsim.MilsimModule.StaticWeaponVisualsEnabled,
                        value => Modules.Milsim.MilsimModule.SetStaticWeaponVisualsEnabled(value, out _feedback));
                    CreateHostRuleToggle("RuleArmStamina", 80f, "ARM STAMINA",
                        () => Modules.Combat.ArmsStaminaModule.Enabled,
                        value => Modules.Milsim.MilsimModule.SetArmsStaminaEnabled(value, out _feedback));
                    CreateHostRuleValue("RuleArmStaminaStrength", 28f, "ARM STAMINA STRENGTH",
                        () => $"{Modules.Combat.ArmsStaminaModule.Strength:0.##}x",
                        () => OpenNumericKeyboard("ARM STAMINA", Modules.Combat.ArmsStaminaModule.Strength, PageId.HostSettings, true,
                            value => Modules.Milsim.MilsimModule.SetArmsStaminaStrength(value, out _feedback)));
                    CreateHostRuleToggle("RuleRequireGalriBex", -24f, "REQUIRE GALRIBEX MOD",
                        () => Modules.Milsim.MilsimModule.RequireGalriBexInstalled,
                        value => Modules.Milsim.MilsimModule.SetRequireGalriBexInstalled(value, out _feedback));
                    CreateHostRuleToggle("RuleCodeModGate", -76f, "CODE MOD GATE",
                        () => Modules.Milsim.MilsimModule.CodeModGateEnabled,
                        value => Modules.Milsim.MilsimModule.SetCodeModGateEnabled(value, out _feedback));
                    CreateHostRuleAction("RuleBoneMenu", -128f, "BONEMENU UI WHITELIST", "OPEN",
                        () => ShowPage(PageId.MilsimBoneMenuWhitelist));
                    CreateHostRuleConfirmation("RuleCleanupNow", -180f, "CLEAN SPAWNED ITEMS NOW", "CLEAN", () =>
                    {
                        Modules.Milsim.MilsimModule.CleanupSpawnedItemsNow(out _feedback);
                        ShowPagePreservingFeedback(PageId.HostSettings);
                    });
                    // This row is the only entry point into the Locomotion category.
                    CreateHostRuleAction("RuleLocomotionLink", -232f, "MOVEMENT", "OPEN", () =>
                    {
                        _hostRuleCategory = HostRuleCategory.Locomotion;
                        ShowPage(PageId.HostSettings);
                    });
                    break;
            }
            CreateFeedbackBar(-286f);
            return;
        }

        /// <summary>
        /// Builds one category tab. The tab whose category matches _hostRuleCategory is tinted
        /// orange at 0.46; every other tab is tinted button brown at 0.78.
        /// </summary>
        private static void CreateHostRuleTab(Vector2 pos, string label, HostRuleCategory category)
        {
            var active = _hostRuleCategory == category;
            // The label is also part of the object name, so the six tabs get distinct names
            // because their labels differ.
            TintButton(CreateButton("HostRuleTab_" + label, pos, new Vector2(84f, 30f), label, 10f, () =>
            {
                _hostRuleCategory = category;
                ShowPage(PageId.HostSettings);
            }), active ? DashboardTheme.Orange : DashboardTheme.ButtonBrown, active ? 0.46f : 0.78f);
        }

        /// <summary>
        /// Draws the shared left part of every rule row. It has a 530x48 background, an orange
        /// divider near the left edge, and a left-aligned label. The right-hand button sits at x =
        /// 178 and is added by the caller.
        /// </summary>
        private static void CreateHostRuleRow(string name, float y, string label)
        {
            CreatePanel(name + "_Row", new Vector2(0f, y), new Vector2(530f, 48f), DashboardTheme.Coffee, 0.52f);
            // The row spans x from -265 to 265, so a divider at -260 sits just inside its left
            // edge.
            CreateDivider(new Vector2(-260f, y), new Vector2(5f, 36f), DashboardTheme.Orange, 0.9f);
            CreateText(name + "_Label", new Vector2(-124f, y), new Vector2(260f, 28f), 12f,
                TextAlignmentOptions.Left, label, DashboardTheme.TextWhite);
        }

        /// <summary>
        /// get is called once at build time to pick the ON/OFF text and tint. The click handler
        /// calls get again, so it always inverts the module's current state even if the drawn label
        /// is stale.
        /// </summary>
        private static void CreateHostRuleToggle(
            string name, float y, string label, Func<bool> get, Action<bool> set)
        {
            CreateHostRuleRow(name, y, label);
            var enabled = get();
            TintButton(CreateButton(name + "_Toggle", new Vector2(178f, y), new Vector2(164f, 34f),
                enabled ? "ON" : "OFF", 11f, () =>
                {
                    set(!get());
                    // Rebuilding refreshes the label and tint; without it the button would keep
                    // showing the old state.
                    ShowPagePreservingFeedback(PageId.HostSettings);
                }), enabled ? DashboardTheme.Orange : DashboardTheme.OutlineGray, enabled ? 0.34f : 0.3f);
        }

        /// <summary>
        /// value is evaluated only here, during the build, so the button text is a snapshot.
        /// onClick must rebuild the page, directly or through the keyboard, for a change to become
        /// visible.
        /// </summary>
        private static void CreateHostRuleValue(
            string name, float y, string label, Func<string> value, Action onClick)
        {
            CreateHostRuleRow(name, y, label);
            TintButton(CreateButton(name + "_Value", new Vector2(178f, y), new Vector2(164f, 34f),
                value(), 11f, onClick), DashboardTheme.ButtonBrown, 0.74f);
        }

        /// <summary>
        /// Passes the row name as an extra argument to CreateConfirmButton alongside the action
        /// text. The action text is drawn at size 12, against 10 for plain action buttons.
        /// </summary>
        private static void CreateHostRuleConfirmation(
            string name, float y, string label, string action, Action onClick)
        {
            CreateHostRuleRow(name, y, label);
            CreateConfirmButton(name + "_Action", new Vector2(178f, y), new Vector2(164f, 34f),
                action, 12f, name, onClick);
        }

        /// <summary>
        /// A plain navigation or command button with a fixed brown tint. Its text does not depend
        /// on any setting.
        /// </summary>
        private static void CreateHostRuleAction(
            string name, float y, string label, string action, Action onClick)
        {
            CreateHostRuleRow(name, y, label);
            TintButton(CreateButton(name + "_Action", new Vector2(178f, y), new Vector2(164f, 34f),
                action, 10f, onClick), DashboardTheme.ButtonBrown, 0.74f);
        }

        /// <summary>
        /// Returns an empty string for null, empty or whitespace-only input. Otherwise it keeps
        /// only letters and digits, lower-cased with the invariant culture, so "My-Pack 2" becomes
        /// "mypack2".
        /// </summary>
        private static string NormalizePackIdentity(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            // char.IsLetterOrDigit accepts Unicode letters and digits, not just ASCII, so accented
            // or non-Latin characters are kept.
            return new string(value.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        }

        /// <summary>
        /// Queues the sling rows in display order; they are drawn later by the settings page. Rows
        /// built with a lambda re-read module state when drawn, but the strap-pattern label below
        /// is concatenated now, at collection time.
        /// </summary>
        private static void CollectSlingSettings()
        {
            AddHeaderRow("GUN SLINGS");
            AddToggleRow("Show Gun Slings",
                () => Modules.Slings.GunSlingModule.Enabled, Modules.Slings.GunSlingModule.SetEnabled);
            AddToggleRow("Show Other Players’ Slings",
                () => Modules.Slings.GunSlingModule.ShowOthers, Modules.Slings.GunSlingModule.SetShowOthers);
            // Sets _slingPickerOpen before reshowing the category page so that the rebuild can
            // show the pattern picker.
            AddActionRow("Strap Pattern: " + Modules.Slings.GunSlingModule.ColourName, "CHOOSE", () =>
            {
                _slingPickerOpen = true; ShowPage(PageId.SettingsCategory);
            });
            AddCycleRow("Strap Length", () => Modules.Slings.GunSlingModule.LengthName,
                Modules.Slings.GunSlingModule.CycleLength);
            // The held-gun selector appears only when DualGuns is true. _slingHeldLeft keeps its
            // last value otherwise and is still passed to both HeldAction calls.
            if (Modules.Slings.GunSlingModule.DualGuns)
                AddCycleRow("Held Gun", () => _slingHeldLeft ? "LEFT HAND" : "RIGHT HAND",
                    () => { _slingHeldLeft = !_slingHeldLeft; });
            // HeldAction takes true to add a sling and false to remove it, together with the hand
            // chosen above.
            AddActionRow("Add Sling to Held Gun", "ADD", () =>
                Modules.Slings.GunSlingModule.HeldAction(true, _slingHeldLeft));
            AddCheckRow("Auto-Sling Loadout Guns", () => Modules.Slings.GunSlingModule.AutoLoadout,
                Modules.Slings.GunSlingModule.SetAutoLoadout);
            AddActionRow("Remove Sling from Held Gun", "REMOVE", () =>
                Modules.Slings.GunSlingModule.HeldAction(false, _slingHeldLeft));
            // The status line is read through a lambda, so it shows the module's message at draw
            // time.
            AddInfoRow(() => Modules.Slings.GunSlingModule.Status);
        }

        /// <summary>
        /// Queues a checkbox row; the closure gets its row index and turns it into a y position
        /// with SettingsRowY. The state is read once, when the row is drawn, and a click flips the
        /// live state and reshows the settings category.
        /// </summary>
        private static void AddCheckRow(string label, Func<bool> get, Action<bool> set)
        {
            _settingRows.Add(row =>
            {
                var y = SettingsRowY(row);
                var value = get();
                // An unlabeled button covering the full 540-wide row is created first. The label,
                // box and mark are added after it, and Unity draws later siblings on top of it.
                CreateButton("Check_" + label, new Vector2(0f, y), new Vector2(540f, 40f), "", 14f, () =>
                { set(!get()); ShowPage(PageId.SettingsCategory); });
                CreateText("CheckLabel_" + label, new Vector2(-125f, y), new Vector2(280f, 30f), 14f,
                    TextAlignmentOptions.Left, label, DashboardTheme.TextWhite);
                // The 26x26 box is filled orange when checked and outline gray when not.
                CreatePanel("CheckBox_" + label, new Vector2(236f, y), new Vector2(26f, 26f),
                    value ? DashboardTheme.Orange : DashboardTheme.OutlineGray, 1f);
                // When unchecked, a 22x22 dark panel over the box leaves only a 2-unit gray
                // border, so the box reads as empty.
                if (!value) CreatePanel("CheckHole_" + label, new Vector2(236f, y), new Vector2(22f, 22f), DashboardTheme.PanelDark, 1f);
                // The check mark text is a bold ✓ when checked and an empty string otherwise.
                CreateText("CheckMark_" + label, new Vector2(236f, y), new Vector2(26f, 26f), 17f,
                    TextAlignmentOptions.Center, value ? "<b>✓</b>" : "", DashboardTheme.TextBlack);
            });
        }
    }
}
