/*
 * Builds the settings rows for the environment, handheld flag and combat categories of the
 * dashboard. Each Collect method appends rows in display order, and most rows pair a getter, read
 * for the shown value, with a setter that writes straight to a module's static state.
 * CollectCombatSettings calls CollectHandheldFlagSettings first, so the flag rows head the combat
 * page. Explosion and ballistics setters assign a field and then call that module's SavePrefs. The
 * other modules take their values through their own Set methods.
 */
using GalriBex.UI.Core;
using DalvoRo.Modules.VisualFX;
using DalvoRo.Modules.Milsim;
using DalvoRo.Modules.Combat;
using DalvoRo.Modules.Ballistics;
using DalvoRo.Modules.Medical;
using DalvoRo.Modules;
using System;
namespace DalvoRo.Modules.GalriBexUI
{
	internal static partial class DashboardView
	{
		private static void CollectEnvironmentSettings()
		{
			AddHeaderRow("SNOW");
			AddToggleRow("SNOW PRINTS", () => SnowTrails.Enabled, v => SnowTrails.Enabled = v);
			AddToggleRow("OBJECTS PRESS INTO SNOW", () => SnowTrails.ObjectPrints, v => SnowTrails.ObjectPrints = v);
			AddToggleRow("BULLET HOLES IN SNOW", () => SnowTrails.ShotHoles, v => SnowTrails.ShotHoles = v);
			AddToggleRow("EXPLOSION CRATERS", () => SnowTrails.BlastCraters, v => SnowTrails.BlastCraters = v);
			AddStepperRow("CRATER SIZE x", () => SnowTrails.BlastScale, v => SnowTrails.BlastScale = v, 0.25f, 0.5f, 2f, "0.00");
			// The label shows 0 or less as NEVER, under 60 as seconds and otherwise as whole
			// minutes, so 45 gives "45 S" and 120 gives "2 MIN". Advancing looks up the current
			// value in SnowRecoverSteps by exact match. A value not in the array gives index -1,
			// which (−1+1) % Length turns into the first step. The last step wraps to the first.
			AddCycleRow("PRINTS FILL IN", () => { float s = SnowTrails.RecoverSeconds; return s <= 0f ? "NEVER" : s < 60f ? $"{s:0} S" : $"{s / 60f:0} MIN"; }, () => { int i = Array.IndexOf(SnowRecoverSteps, SnowTrails.RecoverSeconds); SnowTrails.RecoverSeconds = SnowRecoverSteps[(i + 1) % SnowRecoverSteps.Length]; });
			// Cycles LOW (512 or less) to 1024, 1024 to 2048, and 2048 or more back to 512. Any
			// value from 513 to 2047 shows as MEDIUM and steps to 2048.
			AddCycleRow("SNOW DETAIL", () => SnowTrails.Resolution <= 512 ? "LOW" : SnowTrails.Resolution >= 2048 ? "HIGH" : "MEDIUM", () => SnowTrails.Resolution = SnowTrails.Resolution <= 512 ? 1024 : SnowTrails.Resolution >= 2048 ? 512 : 2048);
			// The status is passed as a lambda, so the text is read through the getter rather than
			// fixed when the rows are collected.
			AddInfoRow(() => "Snow: " + SnowTrails.Status);
			AddHeaderRow("GRASS");
			AddToggleRow("GRASS REACTS TO SHOTS & BLASTS", () => GrassDisturbance.Enabled, v => GrassDisturbance.Enabled = v);
			AddToggleRow("SNOW DEBUG LOG", () => SnowTrails.DebugLog, v => SnowTrails.DebugLog = v);
		}

		private static void CollectHandheldFlagSettings()
		{
			AddHeaderRow("HANDHELD FLAG");
			// The button label is computed once, when the rows are collected, not through a
			// getter. An empty flag code shows NONE, and any other code shows its description in
			// upper case, shortened by ShortLabel to 16. The picker state is set before ShowPage,
			// so the picker opens in player mode on its first page and later returns to the
			// settings category.
			AddActionRow("YOUR PLAYER FLAG", PlayerFlags.LocalFlagCode.Length == 0 ? "NONE" : ShortLabel(PlayerFlags.DescribeLoadState(PlayerFlags.LocalFlagCode).ToUpperInvariant(), 16), () => { _flagPickerForPlayer = true; _flagPickerReturnPage = PageId.SettingsCategory; _flagPickerPage = 0; ShowPage(PageId.MilsimFlagPicker); });
			// Adds a custom row builder directly, which places the button at the position that
			// SettingsRowY gives for the row index.
			_settingRows.Add(row =>
			{
				// Declared before the button exists so that the label lambda can capture it. It is
				// assigned only after CreateDynamicButton returns.
				UnityEngine.UI.Button button = null;
				var go = CreateDynamicButton("HandheldFlagAction", new UnityEngine.Vector2(0f, SettingsRowY(row)), new UnityEngine.Vector2(520f, 36f), 13f, () =>
				{
					var snapshot = MilsimHandheldFlags.Snapshot();
					// Unity's bool conversion is false for a null or destroyed button, so a label
					// read before the assignment below skips the interactable update.
					if (button)
						button.interactable = snapshot.CanRequest;
					// Each label read takes a fresh snapshot, so the text and the enabled state
					// follow the current flag state.
					return snapshot.Button;
				}, () =>
				{
					// Takes a new snapshot instead of reusing the one from the label, so the click
					// acts on the state at click time. An action that IsNone does nothing.
					var snapshot = MilsimHandheldFlags.Snapshot();
					if (snapshot.Action.IsNone)
						return;
					_feedback = ExecuteUiAction(snapshot.Action).Message;
					UpdateFeedbackText();
				});
				button = go.GetComponent<UnityEngine.UI.Button>();
			});
			AddStepperRow("FLAG SPAWN SIZE x", () => MilsimHandheldFlags.SpawnScale, MilsimHandheldFlags.SetSpawnScale, 0.25f, 0.5f, 2f, "0.00");
			AddInfoRow(() => MilsimHandheldFlags.Snapshot().Status);
			// Checked once at collection time, so the toggle appears only if changing was allowed
			// when the page was built.
			if (MilsimHandheldFlags.Snapshot().CanChangeEnabled)
				AddToggleRow("HANDHELD FLAGS", () => MilsimHandheldFlags.Enabled, MilsimHandheldFlags.SetEnabled);
		}

		private static void CollectCombatSettings()
		{
			CollectHandheldFlagSettings();
			AddHeaderRow("EXPLOSIONS & SHRAPNEL");
			// Every explosion setter saves prefs right after assigning, so each change is stored
			// on its own.
			AddToggleRow("EXPLOSION EFFECTS", () => ExplosionModule.Enabled, v => { ExplosionModule.Enabled = v; ExplosionModule.SavePrefs(); });
			AddToggleRow("SHRAPNEL WOUNDS", () => ExplosionModule.ShrapnelEnabled, v => { ExplosionModule.ShrapnelEnabled = v; ExplosionModule.SavePrefs(); });
			AddToggleRow("BLAST KNOCKDOWN", () => ExplosionModule.RagdollEnabled, v => { ExplosionModule.RagdollEnabled = v; ExplosionModule.SavePrefs(); });
			AddToggleRow("DEAFENING + TINNITUS", () => ExplosionModule.DeafenEnabled, v => { ExplosionModule.DeafenEnabled = v; ExplosionModule.SavePrefs(); });
			AddToggleRow("WALLS BLOCK SHRAPNEL", () => ExplosionModule.CoverProtects, v => { ExplosionModule.CoverProtects = v; ExplosionModule.SavePrefs(); });
			AddToggleRow("EXPLOSION SPARKS", () => ExplosionModule.SparksEnabled, v => { ExplosionModule.SparksEnabled = v; ExplosionModule.SavePrefs(); });
			AddToggleRow("DETONATION FLASH", () => ExplosionModule.DetonationFlashEnabled, v => { ExplosionModule.DetonationFlashEnabled = v; ExplosionModule.SavePrefs(); });
			AddToggleRow("RARE GRENADE FIRE", () => ExplosionModule.GrenadeGroundFireEnabled, v => { ExplosionModule.GrenadeGroundFireEnabled = v; ExplosionModule.SavePrefs(); });
			AddStepperRow("BLAST RANGE x", () => ExplosionModule.RangeScale, v => { ExplosionModule.RangeScale = v; ExplosionModule.SavePrefs(); }, 0.1f, 0.25f, 3f, "0.0");
			AddStepperRow("WOUND SEVERITY x", () => ExplosionModule.LethalityScale, v => { ExplosionModule.LethalityScale = v; ExplosionModule.SavePrefs(); }, 0.1f, 0.25f, 3f, "0.0");
			AddInfoRow(() => ExplosionModule.GetStatusLine());
			AddHeaderRow("BALLISTICS");
			AddToggleRow("BULLET DROP", () => BallisticsModule.DropEnabled, v => { BallisticsModule.DropEnabled = v; BallisticsModule.SavePrefs(); });
			AddStepperRow("DROP INTENSITY", () => BallisticsModule.DropMultiplier, v => { BallisticsModule.DropMultiplier = v; BallisticsModule.SavePrefs(); }, 0.25f, 0.25f, 4f, "0.00");
			AddToggleRow("TRACERS", () => BallisticsModule.TracersEnabled, v => { BallisticsModule.TracersEnabled = v; BallisticsModule.SavePrefs(); });
			// The stepper works in floats, and RoundToInt turns the value back into the integer
			// interval, so 3.0 becomes 3.
			AddStepperRow("TRACER EVERY NTH ROUND", () => BallisticsModule.TracerInterval, v => { BallisticsModule.TracerInterval = UnityEngine.Mathf.RoundToInt(v); BallisticsModule.SavePrefs(); }, 1f, 1f, 10f, "0");
			// Steps to the next enum value by integer, and the % Enum.GetValues count wraps the
			// last value back to 0.
			AddCycleRow("TRACER COLOR", () => BallisticsModule.TracerTint.ToString().ToUpperInvariant(), () => { BallisticsModule.TracerTint = (BallisticsModule.TracerColor)(((int)BallisticsModule.TracerTint + 1) % Enum.GetValues(typeof(BallisticsModule.TracerColor)).Length); BallisticsModule.SavePrefs(); });
			AddStepperRow("TRACER BULLET SIZE", () => BallisticsModule.TracerSize, v => { BallisticsModule.TracerSize = v; BallisticsModule.SavePrefs(); }, 0.005f, 0.01f, 0.1f, "0.000");
			AddStepperRow("STREAK WIDTH", () => BallisticsModule.TracerWidth, v => { BallisticsModule.TracerWidth = v; BallisticsModule.SavePrefs(); }, 0.005f, 0f, 0.05f, "0.000");
			AddStepperRow("STREAK LENGTH (S)", () => BallisticsModule.TracerLength, v => { BallisticsModule.TracerLength = v; BallisticsModule.SavePrefs(); }, 0.02f, 0f, 0.3f, "0.00");
			AddStepperRow("TRACER BRIGHTNESS", () => BallisticsModule.TracerBrightness, v => { BallisticsModule.TracerBrightness = v; BallisticsModule.SavePrefs(); }, 0.5f, 1f, 8f, "0.0");
			AddToggleRow("TRACER GLOW LIGHT (PERF)", () => BallisticsModule.TracerLightEnabled, v => { BallisticsModule.TracerLightEnabled = v; BallisticsModule.SavePrefs(); });
			AddToggleRow("RICOCHET EMBERS", () => BallisticsModule.RicochetEnabled, v => { BallisticsModule.RicochetEnabled = v; BallisticsModule.SavePrefs(); });
			AddStepperRow("EMBER GLOW (S)", () => BallisticsModule.EmberLifetime, v => { BallisticsModule.EmberLifetime = v; BallisticsModule.SavePrefs(); }, 0.5f, 0.5f, 6f, "0.0");
			AddHeaderRow("WEAPON HANDLING");
			// Recoil state goes through the module's SetEnabled and SetStrength method groups
			// rather than a field assignment followed by SavePrefs.
			AddToggleRow("DYNAMIC RECOIL", () => RecoilDynamicsModule.Enabled, RecoilDynamicsModule.SetEnabled);
			AddStepperRow("RECOIL STRENGTH", () => RecoilDynamicsModule.Strength, RecoilDynamicsModule.SetStrength, 0.1f, 0.75f, 1.35f, "0.0");
			AddInfoRow(() => RecoilDynamicsModule.StatusLine);
			AddToggleRow("WEAPON JAMMING", () => WeaponJammingModule.Enabled, v => { WeaponJammingModule.Enabled = v; WeaponJammingModule.SavePrefs(); });
			AddToggleRow("ARM STAMINA", () => ArmsStaminaModule.Enabled, ArmsStaminaModule.SetEnabled);
			AddStepperRow("ARM STAMINA STRENGTH", () => ArmsStaminaModule.Strength, ArmsStaminaModule.SetStrength, 0.1f, 0.5f, 1.5f, "0.0");
			// The status getter is passed as a method group, so it is invoked each time the row
			// reads its text rather than once here.
			AddInfoRow(ArmsStaminaModule.GetStatusLine);
			AddHeaderRow("FPV DRONES");
			AddToggleRow("DRONE HITBOX ASSIST", () => DroneHitboxModule.Enabled, v => DroneHitboxModule.SetEnabled(v));
			AddStepperRow("DRONE HITBOX x", () => DroneHitboxModule.HitboxScale, v => DroneHitboxModule.SetHitboxScale(v), 0.5f, 1f, 8f, "0.0");
			AddInfoRow(DroneHitboxModule.GetStatusLine);
			AddHeaderRow("CARRIED WEIGHT");
			// Weight tracking and the mass source are changed only through LoadoutWeightModule's
			// setters. The two info rows below report tracking status and which mass source is in
			// use.
			AddToggleRow("LOADOUT WEIGHT TRACKING", () => LoadoutWeightModule.Enabled, v => LoadoutWeightModule.SetEnabled(v));
			AddToggleRow("USE IN-GAME ITEM MASS", () => LoadoutWeightModule.UseGameMassEstimates, v => LoadoutWeightModule.SetUseGameMassEstimates(v));
			AddInfoRow(LoadoutWeightModule.GetStatusLine);
			AddInfoRow(LoadoutWeightModule.GetMassSourceLine);
			AddHeaderRow("MOVEMENT");
			// Speed and the ready and slope options are routed through MovementController's Set
			// methods, not written to the properties directly.
			AddStepperRow("MOVEMENT SPEED MULTIPLIER", () => MovementController.SpeedMultiplier, v => MovementController.SetSpeedMultiplier(v), 0.05f, 0.1f, 1.25f, "0.00");
			AddToggleRow("SLOWER WHILE AIMING (FAST AT LOW/HIGH READY)", () => MovementController.ReadySpeedEnabled, v => MovementController.SetReadySpeedEnabled(v));
			AddToggleRow("STANDING GRIP (NO SLIDING WHEN STANDING ON SLOPES)", () => MovementController.SlopeGripEnabled, v => MovementController.SetSlopeGripEnabled(v));
			AddToggleRow("MOVEMENT DIAGNOSTICS", () => MovementController.DiagnosticsEnabled, MovementController.SetDiagnostics);
			AddInfoRow(() => MovementController.GetStatusLine());
			AddHeaderRow("FALL DAMAGE");
			AddToggleRow("FALL DAMAGE", () => FallDamageModule.FallDamageEnabled, v => FallDamageModule.SetFallDamageEnabled(v));
			// Fall damage settings go through FallDamageModule's setters. The severity stepper is
			// the only combat stepper here whose numeric arguments include 0.
			AddToggleRow("ONLY DURING A MATCH", () => FallDamageModule.MatchOnly, v => FallDamageModule.SetMatchOnly(v));
			AddStepperRow("FALL DAMAGE SEVERITY", () => FallDamageModule.Severity, v => FallDamageModule.SetSeverity(v), 0.1f, 0f, 2f, "0.0");
			AddInfoRow(FallDamageModule.GetStatusLine);
		}
	}
}
