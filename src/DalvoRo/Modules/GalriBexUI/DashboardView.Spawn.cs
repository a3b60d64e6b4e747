/*
 * Builds the dashboard pages for milsim team spawns: a paged spawn list, a single-spawn edit page,
 * the spawn rule and spawn protection pages, and an on-screen keyboard for text and number entry.
 * Button callbacks write shared static state such as _respawnsPage, _selectedRespawnId,
 * _milsimSpawnTeam and _feedback, then call ShowPage to rebuild the page from that state. Rule and
 * rename buttons call OpenKeyboard or OpenNumericKeyboard, which store a title, starting value,
 * return page and submit callback before showing the keyboard page. BuildMilsimKeyboard reads that
 * stored state and, on save, runs the callback and returns to the stored page.
 */
namespace DalvoRo.Modules.GalriBexUI;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DalvoRo.Modules.Milsim;
using UnityEngine;
using UnityEngine.UI;

internal static partial class DashboardView
{
    /// <summary>
    /// Users who pass CanEditServerSetup get every respawn, and a row click opens it for editing.
    /// Other users get only their local spawn choices, and a row click picks that spawn for their
    /// own deployment.
    /// </summary>
    private static void BuildMilsimRespawns()
    {
        CreatePageTitle("Team Spawns");

        bool canManage = MilsimModule.CanEditServerSetup;
        List<MilsimRespawnPoint> respawns = canManage
            ? MilsimModule.Respawns.ToList()
            : MilsimModule.GetLocalSpawnChoices(true);
        // GetRespawn may give null for the selected id, in which case the status line shows AUTO
        // deployment.
        MilsimRespawnPoint selected = MilsimModule.GetRespawn(MilsimModule.SelectedLocalSpawnId);
        MilsimTeam localTeam = MilsimModule.GetLocalTeam();

        if (!canManage && localTeam != MilsimTeam.NONE)
            CreateFlagChip(new Vector2(-232f, 184f), new Vector2(50f, 32f), localTeam);

        // The status text is built by a callback, but canManage, selected and localTeam are
        // captured once at build time; only Respawns.Count is read fresh on each call.
        SetStatusArea(new Vector2(0f, 184f), new Vector2(540f, 66f), () =>
        {
            return canManage
                ? $"{MilsimModule.Respawns.Count} spawn {Plural(MilsimModule.Respawns.Count, "point")} | Open a row to edit its name"
                : $"Deployment: <b>{(selected == null ? "AUTO" : MilsimModule.GetSpawnName(selected))}</b>\n" + $"TEAM  •  {localTeam.Tag()}";
        }, 15f);

        if (respawns.Count == 0)
            CreateText("NoSpawns", new Vector2(0f, 112f), new Vector2(540f, 50f), 22f, Il2CppTMPro.TextAlignmentOptions.Center, "No respawn points yet", DashboardTheme.TextDim);

        // The page size is 4, so the stored page index is clamped against the current count before
        // use. For example, with 9 spawns, page 2 skips 8 entries and shows only the ninth.
        _respawnsPage = ClampPage(_respawnsPage, respawns.Count, 4);
        List<MilsimRespawnPoint> visible = respawns.Skip(_respawnsPage * 4).Take(4).ToList();
        // Rows start at y 112 and step down 64 each, giving 112, 48, -16 and -80, which stays
        // above the pager at -142.
        float rowY = 112f;
        for (int index = 0; index < visible.Count; index++)
        {
            MilsimRespawnPoint spawn = visible[index];
            bool isSelected = spawn.Id == MilsimModule.SelectedLocalSpawnId;
            bool threatened = MilsimModule.IsSpawnThreatened(spawn);
            // spawn is declared inside the loop, so each row's click closure keeps its own spawn
            // rather than the last one.
            GameObject row = CreateButton($"Row_Spawn_{index}", new Vector2(0f, rowY), new Vector2(540f, 56f), "", 18f, () =>
            {
                if (canManage)
                {
                    _selectedRespawnId = spawn.Id;
                    ShowPage(PageId.MilsimRespawnEdit);
                }
                else
                {
                    // _feedback is copied before ShowPage rebuilds the list and written back
                    // afterwards, so the selection result is what the feedback bar shows.
                    MilsimModule.SelectRespawn(spawn, out _feedback);
                    string message = _feedback;
                    ShowPage(PageId.MilsimRespawns);
                    _feedback = message;
                    UpdateFeedbackText();
                }
            });
            // Only the row whose id matches SelectedLocalSpawnId is tinted in its team colour and
            // gets a check mark in its name.
            if (isSelected)
                TintButton(row, spawn.Team.TeamColor(), 0.42f);

            // Points with team NONE have no flag and are labelled SHARED instead.
            if (spawn.Team == MilsimTeam.NONE)
                CreateText($"SpawnShared_{index}", new Vector2(-208f, rowY), new Vector2(94f, 30f), 10f, Il2CppTMPro.TextAlignmentOptions.Center, "SHARED", DashboardTheme.TextDim);
            else
                CreateFlagChip(new Vector2(-208f, rowY), new Vector2(68f, 38f), spawn.Team);

            CreateText($"SpawnName_{index}", new Vector2(10f, rowY), new Vector2(280f, 34f), 16f, Il2CppTMPro.TextAlignmentOptions.Left,
                (isSelected ? "✓  " : "") + "<b>" + ShortLabel(MilsimModule.GetSpawnName(spawn), 22) + "</b>", DashboardTheme.TextWhite);
            CreateText($"SpawnThreat_{index}", new Vector2(208f, rowY), new Vector2(100f, 30f), 10f, Il2CppTMPro.TextAlignmentOptions.Center,
                threatened ? "THREAT" : "SAFE", threatened ? DashboardTheme.HealthCrit : DashboardTheme.HealthGood);
            rowY -= 64f;
        }

        CreatePager("Spawns", _respawnsPage, respawns.Count, 4, -142f, page =>
        {
            _respawnsPage = page;
            ShowPage(PageId.MilsimRespawns);
        });

        if (canManage)
        {
            // NONE is put first so the shared option leads the team choices. When there are more
            // than four choices, the boxes narrow from 126 to 102 and the spacing from 136 to 108.
            MilsimTeam[] flags = new[] { MilsimTeam.NONE }.Concat(MilsimFactions.ActiveTeams).ToArray();
            float boxWidth = flags.Length <= 4 ? 126f : 102f;
            float[] positions = SpreadPositions(flags.Length, flags.Length <= 4 ? 136f : 108f);
            for (int index = 0; index < flags.Length; index++)
            {
                MilsimTeam team = flags[index];
                CreateTeamFlagChoice($"SpawnFor_{team}", new Vector2(positions[index], -194f), new Vector2(boxWidth, 44f), team, "", _milsimSpawnTeam == team, () =>
                {
                    _milsimSpawnTeam = team;
                    ShowPage(PageId.MilsimRespawns);
                }, "SHARED");
            }

            CreateSmallButton(new Vector2(-135f, -256f), "SET HERE", () =>
            {
                // After a successful add, the last entry in Respawns is taken as the new point and
                // becomes the selected spawn for editing. _nextStatusRefresh is zeroed whether or
                // not the add worked.
                if (MilsimModule.AddRespawnHere(_milsimSpawnTeam, out _feedback))
                {
                    MilsimRespawnPoint created = MilsimModule.Respawns.LastOrDefault();
                    if (created != null)
                        _selectedRespawnId = created.Id;
                    ShowPage(PageId.MilsimRespawns);
                }
                _nextStatusRefresh = 0f;
            });
            CreateSmallButton(new Vector2(135f, -256f), "SPAWN RULES", () => ShowPage(PageId.MilsimSpawnRules));
        }
        else
        {
            // Non-managers get a single teleport to their chosen spawn in place of the add and
            // rules buttons.
            CreateWideButton(new Vector2(0f, -266f), "GO TO SELECTED SPAWN", () =>
            {
                MilsimModule.TeleportToTeamSpawn(out _feedback);
                _nextStatusRefresh = 0f;
            });
        }

        CreateFeedbackBar(-330f);
    }

    /// <summary>
    /// Edits the point stored in _selectedRespawnId. If that id no longer resolves, only a notice
    /// is drawn and no action buttons are created.
    /// </summary>
    private static void BuildMilsimRespawnEdit()
    {
        MilsimRespawnPoint spawn = MilsimModule.GetRespawn(_selectedRespawnId);
        CreatePageTitle("Team Spawn");
        if (spawn == null)
        {
            CreateText("SpawnMissing", new Vector2(0f, 60f), new Vector2(520f, 60f), 20f, Il2CppTMPro.TextAlignmentOptions.Center, "Spawn no longer exists", DashboardTheme.TextDim);
            return;
        }

        if (spawn.Team != MilsimTeam.NONE)
            CreateFlagChip(new Vector2(-232f, 172f), new Vector2(50f, 32f), spawn.Team);
        SetStatusArea(new Vector2(20f, 172f), new Vector2(492f, 84f), () =>
        {
            // Shows the name, then SHARED or the team tag, then the spawn's level name.
            return $"<b>{MilsimModule.GetSpawnName(spawn)}</b>\n{(spawn.Team == MilsimTeam.NONE ? "SHARED" : spawn.Team.Tag())}" + $"  •  {spawn.LevelName}";
        }, 18f);
        CreateWideButton(new Vector2(0f, 104f), "RENAME SPAWN", () =>
        {
            // Only the id is captured, and the spawn is looked up again by id when the name is
            // submitted. The rename therefore targets whatever point holds that id after the
            // keyboard page closes.
            int spawnId = spawn.Id;
            OpenKeyboard("Spawn name", MilsimModule.GetSpawnName(spawn), PageId.MilsimRespawnEdit, 24, value =>
                MilsimModule.RenameRespawn(MilsimModule.GetRespawn(spawnId), value, out _feedback));
        });
        CreateWideButton(new Vector2(0f, 30f), "RETURN TO TEAM SPAWN", () =>
        {
            MilsimModule.TeleportToSpawn(spawn, out _feedback);
            _nextStatusRefresh = 0f;
        });
        CreateWideButton(new Vector2(0f, -44f), "MOVE SPAWN HERE", () =>
        {
            MilsimModule.MoveRespawnHere(spawn.Id, out _feedback);
            _nextStatusRefresh = 0f;
        });
        CreateWideButton(new Vector2(0f, -118f), "SELECT FOR MY DEPLOYMENT", () =>
        {
            MilsimModule.SelectRespawn(spawn, out _feedback);
            _nextStatusRefresh = 0f;
        });
        // The confirm key includes the spawn id, so each spawn's remove confirmation is tracked
        // separately.
        CreateConfirmButton("RemoveSpawn", new Vector2(0f, -192f), new Vector2(300f, 58f), "REMOVE SPAWN", 20f, $"remove_spawn_{spawn.Id}", () =>
        {
            // On removal, the selection is cleared and the list page is shown. The removal message
            // is kept across the rebuild so it still appears there.
            if (MilsimModule.RemoveRespawn(spawn, out _feedback))
            {
                string message = _feedback;
                _selectedRespawnId = 0;
                ShowPage(PageId.MilsimRespawns);
                _feedback = message;
                UpdateFeedbackText();
            }
        });
        CreateFeedbackBar(-300f);
    }

    /// <summary>
    /// Every rule value of zero or less is shown as OFF. All three numeric rules open the keyboard
    /// with decimals allowed and return to this page.
    /// </summary>
    private static void BuildMilsimSpawnRules()
    {
        CreatePageTitle("Spawn Rules");
        SetStatusArea(new Vector2(0f, 194f), new Vector2(540f, 82f), () =>
        {
            return $"Wave <b>{(MilsimRules.RespawnWaveSeconds <= 0f ? "OFF" : $"{MilsimRules.RespawnWaveSeconds:0.##}s")}</b>" +
                $"  |  Delay <b>{MilsimRules.RespawnDelaySeconds:0.##}s</b>\n" +
                $"Threat avoidance <b>{(MilsimRules.SpawnEnemyRadius <= 0f ? "OFF" : $"{MilsimRules.SpawnEnemyRadius:0.##}m")}</b>";
        }, 16f);

        // The label is supplied as a callback rather than a fixed string, and it reads the current
        // value from MilsimRules.
        CreateDynamicButton("RespawnWaveRule", new Vector2(0f, 104f), new Vector2(500f, 62f), 17f,
            () => "RESPAWN WAVES   <b>" + (MilsimRules.RespawnWaveSeconds <= 0f ? "OFF" : $"EVERY {MilsimRules.RespawnWaveSeconds:0.##}s") + "</b>",
            () => OpenNumericKeyboard("RESPAWN WAVE", MilsimRules.RespawnWaveSeconds, PageId.MilsimSpawnRules, true,
                value => MilsimModule.SetRespawnWave(value, out _feedback)));
        CreateDynamicButton("SpawnSafetyRule", new Vector2(0f, 28f), new Vector2(500f, 62f), 17f,
            () => "THREAT AVOIDANCE   <b>" + (MilsimRules.SpawnEnemyRadius <= 0f ? "OFF" : $"{MilsimRules.SpawnEnemyRadius:0.##}m") + "</b>",
            () => OpenNumericKeyboard("THREAT RADIUS", MilsimRules.SpawnEnemyRadius, PageId.MilsimSpawnRules, true,
                value => MilsimModule.SetSpawnEnemyRadius(value, out _feedback)));
        CreateDynamicButton("SpawnDelayRule", new Vector2(0f, -48f), new Vector2(500f, 62f), 17f,
            () => $"RESPAWN DELAY   <b>{MilsimRules.RespawnDelaySeconds:0.##}s</b>",
            () => OpenNumericKeyboard("RESPAWN DELAY", MilsimRules.RespawnDelaySeconds, PageId.MilsimSpawnRules, true,
                value => MilsimModule.SetRespawnDelay(value, out _feedback)));
        // This is a navigation button: it summarises protection seconds and exclusion radius and
        // opens the protection sub-page.
        CreateDynamicButton("SpawnProtectionRules", new Vector2(0f, -124f), new Vector2(500f, 62f), 17f,
            () => $"SPAWN PROTECTION   <b>{MilsimRules.SpawnProtectionSeconds:0.##}s / {MilsimRules.SpawnExclusionRadius:0.##}m</b>   >",
            () => ShowPage(PageId.MilsimSpawnProtection));
        CreateFeedbackBar(-284f);
    }

    /// <summary>
    /// Mirrors the rules page, with its keyboards returning to the protection page instead.
    /// </summary>
    private static void BuildMilsimSpawnProtection()
    {
        CreatePageTitle("Spawn Protection");
        SetStatusArea(new Vector2(0f, 190f), new Vector2(540f, 94f), () =>
        {
            return $"Damage shield <b>{(MilsimRules.SpawnProtectionSeconds <= 0f ? "OFF" : $"{MilsimRules.SpawnProtectionSeconds:0.##}s")}</b>  |  " +
                $"Enemy zone <b>{(MilsimRules.SpawnExclusionRadius <= 0f ? "OFF" : $"{MilsimRules.SpawnExclusionRadius:0.##}m")}</b>\n" +
                $"Trespass: warning, direct fire blocked, then auto-return";
        }, 15f);
        CreateDynamicButton("SpawnDamageProtection", new Vector2(0f, 78f), new Vector2(500f, 68f), 17f,
            () => "DAMAGE PROTECTION   <b>" + (MilsimRules.SpawnProtectionSeconds <= 0f ? "OFF" : $"{MilsimRules.SpawnProtectionSeconds:0.##}s") + "</b>",
            () => OpenNumericKeyboard("PROTECTION SECONDS", MilsimRules.SpawnProtectionSeconds, PageId.MilsimSpawnProtection, true,
                value => MilsimModule.SetSpawnProtectionSeconds(value, out _feedback)));
        CreateDynamicButton("SpawnExclusionRadius", new Vector2(0f, -4f), new Vector2(500f, 68f), 17f,
            () => "ENEMY EXCLUSION RADIUS   <b>" + (MilsimRules.SpawnExclusionRadius <= 0f ? "OFF" : $"{MilsimRules.SpawnExclusionRadius:0.##}m") + "</b>",
            () => OpenNumericKeyboard("EXCLUSION RADIUS", MilsimRules.SpawnExclusionRadius, PageId.MilsimSpawnProtection, true,
                value => MilsimModule.SetSpawnExclusionRadius(value, out _feedback)));
        // Unlike the other rules, a grace of zero or less is shown as IMMEDIATE rather than OFF.
        CreateDynamicButton("SpawnTrespassGrace", new Vector2(0f, -86f), new Vector2(500f, 68f), 17f,
            () => "TRESPASS WARNING   <b>" + (MilsimRules.SpawnTrespassGraceSeconds <= 0f ? "IMMEDIATE" : $"{MilsimRules.SpawnTrespassGraceSeconds:0.##}s") + "</b>",
            () => OpenNumericKeyboard("WARNING SECONDS", MilsimRules.SpawnTrespassGraceSeconds, PageId.MilsimSpawnProtection, true,
                value => MilsimModule.SetSpawnTrespassGrace(value, out _feedback)));
        CreateFeedbackBar(-284f);
    }

    /// <summary>
    /// Prepares text entry. A blank title becomes NAME, the initial value is trimmed, and the
    /// maximum length is clamped to 1 to 32. A starting value longer than that limit is cut, so a
    /// 30-character name with limit 24 keeps its first 24 characters.
    /// </summary>
    private static void OpenKeyboard(string title, string initialValue, PageId returnPage, int maxLength, Func<string, bool> submit)
    {
        _keyboardTitle = string.IsNullOrWhiteSpace(title) ? "NAME" : title;
        _keyboardValue = (initialValue ?? "").Trim();
        _keyboardMaxLength = Mathf.Clamp(maxLength, 1, 32);
        if (_keyboardValue.Length > _keyboardMaxLength)
            _keyboardValue = _keyboardValue.Substring(0, _keyboardMaxLength);
        _keyboardReturnPage = returnPage;
        _keyboardSubmit = submit;
        _keyboardNumeric = false;
        _keyboardAllowDecimal = false;
        ShowPage(PageId.MilsimKeyboard);
    }

    private static void OpenNumericKeyboard(string title, float initialValue, PageId returnPage, bool allowDecimal, Func<float, bool> submit)
    {
        _keyboardTitle = title;
        // Invariant culture keeps the decimal separator a dot, matching the keyboard's "." key and
        // the invariant parse below. For example, 2.5 becomes "2.5" and 10 becomes "10".
        _keyboardValue = initialValue.ToString(allowDecimal ? "0.##" : "0", CultureInfo.InvariantCulture);
        _keyboardMaxLength = 8;
        _keyboardReturnPage = returnPage;
        _keyboardNumeric = true;
        _keyboardAllowDecimal = allowDecimal;
        // Wraps the float callback in a string one. Text that does not parse sets the feedback and
        // returns false, which keeps the keyboard open. _nextStatusRefresh is reset only when the
        // callback reports the value was applied.
        _keyboardSubmit = value =>
        {
            if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float number))
            {
                _feedback = "Enter a valid number";
                return false;
            }

            bool applied = submit(number);
            if (applied)
                _nextStatusRefresh = 0f;
            return applied;
        };
        ShowPage(PageId.MilsimKeyboard);
    }

    /// <summary>
    /// Draws whichever keyboard OpenKeyboard or OpenNumericKeyboard last configured, reading the
    /// stored title, value, mode and callback.
    /// </summary>
    private static void BuildMilsimKeyboard()
    {
        CreatePageTitle(_keyboardTitle);
        CreatePanel("KeyboardValuePanel", new Vector2(0f, 190f), new Vector2(540f, 58f), DashboardTheme.Coffee, 0.55f);
        // The text object is kept in _keyboardValueText so that key presses can update the shown
        // value without rebuilding the page.
        _keyboardValueText = CreateText("KeyboardValue", new Vector2(0f, 190f), new Vector2(510f, 42f), 22f, Il2CppTMPro.TextAlignmentOptions.Center, "", DashboardTheme.TextWhite);
        UpdateKeyboardValue();

        if (_keyboardNumeric)
        {
            // The numeric layout has only two digit rows, plus a decimal key when decimals are
            // allowed.
            CreateKeyboardRow("12345", 112f);
            CreateKeyboardRow("67890", 56f);
            if (_keyboardAllowDecimal)
                CreateButton("KeyboardDecimal", new Vector2(0f, 0f), new Vector2(80f, 44f), ".", 20f, () =>
                {
                    // At most one decimal point is allowed, and it is also subject to the length
                    // limit.
                    if (_keyboardValue.Length < _keyboardMaxLength && !_keyboardValue.Contains('.'))
                        _keyboardValue += ".";
                    UpdateKeyboardValue();
                });
        }
        else
        {
            CreateKeyboardRow("1234567890", 124f);
            CreateKeyboardRow("QWERTYUIOP", 70f);
            CreateKeyboardRow("ASDFGHJKL", 16f);
            CreateKeyboardRow("ZXCVBNM", -38f);
        }

        // The numeric layout has fewer rows, so its backspace, action buttons and feedback bar sit
        // 38 units higher than in the text layout.
        float backspaceY = _keyboardNumeric ? -70f : -108f;
        float actionY = _keyboardNumeric ? -146f : -184f;
        float feedbackY = _keyboardNumeric ? -254f : -292f;
        CreateButton("KeyboardBackspace", new Vector2(-190f, backspaceY), new Vector2(150f, 46f), "BACKSPACE", 14f, () =>
        {
            if (_keyboardValue.Length > 0)
                _keyboardValue = _keyboardValue.Substring(0, _keyboardValue.Length - 1);
            UpdateKeyboardValue();
        });
        if (!_keyboardNumeric)
        {
            CreateButton("KeyboardSpace", new Vector2(0f, backspaceY), new Vector2(210f, 46f), "SPACE", 14f, () =>
            {
                // A space is not added after an existing trailing space, so typed names never
                // contain two spaces in a row.
                if (_keyboardValue.Length < _keyboardMaxLength && !_keyboardValue.EndsWith(" ", StringComparison.Ordinal))
                    _keyboardValue += " ";
                UpdateKeyboardValue();
            });
        }

        CreateButton("KeyboardClear", new Vector2(190f, backspaceY), new Vector2(150f, 46f), "CLEAR", 14f, () =>
        {
            _keyboardValue = "";
            UpdateKeyboardValue();
        });
        CreateSmallButton(new Vector2(-135f, actionY), "CANCEL", () =>
        {
            // Clearing the callback first means nothing can submit once the user has left. The
            // history step and then ShowPage return to the page that opened the keyboard.
            _keyboardSubmit = null;
            StepBackInHistory();
            ShowPage(_keyboardReturnPage);
        });
        TintButton(CreateButton("KeyboardSave", new Vector2(135f, actionY), new Vector2(240f, 64f), _keyboardNumeric ? "SAVE VALUE" : "SAVE NAME", 20f, () =>
        {
            // The value is trimmed before it is checked and submitted, so input made only of
            // spaces counts as empty.
            string name = _keyboardValue.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                _feedback = _keyboardNumeric ? "Value cannot be empty" : "Name cannot be empty";
                UpdateFeedbackText();
                return;
            }

            // When the callback returns false, the keyboard stays open and shows the feedback the
            // callback left, such as the numeric parse message.
            Func<string, bool> submit = _keyboardSubmit;
            if (submit != null && !submit(name))
            {
                UpdateFeedbackText();
                return;
            }

            // On success, the callback is dropped and the result message is carried across the
            // page change so the return page shows it.
            _keyboardSubmit = null;
            string message = _feedback;
            StepBackInHistory();
            ShowPage(_keyboardReturnPage);
            _feedback = message;
            UpdateFeedbackText();
        }), DashboardTheme.Orange, 0.42f);
        CreateFeedbackBar(feedbackY);
    }

    /// <summary>
    /// Keys are 46 wide with a 5 gap, a pitch of 51, centred on x 0. For ten keys the width is 505,
    /// so the keys run from -229.5 to 229.5.
    /// </summary>
    private static void CreateKeyboardRow(string keys, float y)
    {
        float width = keys.Length * 46f + (keys.Length - 1) * 5f;
        float startX = -width * 0.5f + 23f;
        for (int index = 0; index < keys.Length; index++)
        {
            char captured = keys[index];
            CreateButton($"Key_{captured}", new Vector2(startX + index * 51f, y), new Vector2(46f, 44f), captured.ToString(), 17f, () =>
            {
                // Keys stop adding characters once the value reaches _keyboardMaxLength.
                if (_keyboardValue.Length < _keyboardMaxLength)
                    _keyboardValue += captured.ToString();
                UpdateKeyboardValue();
            });
        }
    }

    private static void UpdateKeyboardValue()
    {
        // An empty value is shown as "_" so the field never looks blank.
        if (_keyboardValueText != null)
            _keyboardValueText.text = string.IsNullOrEmpty(_keyboardValue) ? "_" : _keyboardValue;
    }

    /// <summary>
    /// Row 0 sits at y 166 and each later row is 44 lower, so row 3 is at 34.
    /// </summary>
    private static float SettingsRowY(int row) => 166f - row * 44f;

    private static void CreateSettingToggle(int row, string label, Func<bool> get, Action<bool> set)
    {
        CreateToggleSized(new Vector2(0f, SettingsRowY(row)), new Vector2(540f, 40f), 14f, label, get, set);
    }

    /// <summary>
    /// The value text is drawn once from get(), so each minus or plus press rebuilds the page to
    /// show the new value. Results are clamped, so with step 0.5 and max 2, pressing plus at 1.8
    /// stores 2.
    /// </summary>
    private static void CreateSettingStepper(int row, string label, Func<float> get, Action<float> set,
        float step, float min, float max, string format, PageId page)
    {
        float y = SettingsRowY(row);
        CreatePanel("SetRow_" + label, new Vector2(0f, y), new Vector2(540f, 40f), DashboardTheme.PanelDark, 0.22f);
        CreateText("SetLabel_" + label, new Vector2(-125f, y), new Vector2(280f, 30f), 14f, Il2CppTMPro.TextAlignmentOptions.Left, label, DashboardTheme.TextWhite);
        CreateText("SetValue_" + label, new Vector2(180f, y), new Vector2(68f, 30f), 15f, Il2CppTMPro.TextAlignmentOptions.Center,
            "<b>" + get().ToString(format, CultureInfo.InvariantCulture) + "</b>", DashboardTheme.Orange);
        CreateButton("SetMinus_" + label, new Vector2(120f, y), new Vector2(44f, 32f), "-", 18f,
            () => { set(Mathf.Clamp(get() - step, min, max)); ShowPage(page); });
        CreateButton("SetPlus_" + label, new Vector2(240f, y), new Vector2(44f, 32f), "+", 18f,
            () => { set(Mathf.Clamp(get() + step, min, max)); ShowPage(page); });
    }

    /// <summary>
    /// The button label is read once from getValue, so ShowPage after cycle redraws it with the new
    /// value.
    /// </summary>
    private static void CreateSettingCycle(int row, string label, Func<string> getValue, Action cycle, PageId page)
    {
        float y = SettingsRowY(row);
        CreatePanel("SetRow_" + label, new Vector2(0f, y), new Vector2(540f, 40f), DashboardTheme.PanelDark, 0.22f);
        CreateText("SetLabel_" + label, new Vector2(-125f, y), new Vector2(280f, 30f), 14f, Il2CppTMPro.TextAlignmentOptions.Left, label, DashboardTheme.TextWhite);
        CreateButton("SetCycle_" + label, new Vector2(180f, y), new Vector2(164f, 32f), getValue(), 13f,
            () => { cycle(); ShowPage(page); });
    }
}
