/*
 * Declares the dashboard's private page, category, filter and workspace enums, and the small
 * helper classes its UI callbacks capture. A confirm button keeps its resting look in
 * ConfirmButtonLook, so each refresh can switch it between the armed warning style and its
 * original style. SettingAccessors maps settings controls onto module statics. Most setters save
 * prefs at once, while the locomotion setters go through MilsimModule and report into
 * DashboardView._feedback. The remaining classes hold captured values (team, spawn, action, player
 * id) that list predicates read when they are called, and AmmoStepper and SharedButtonBinding
 * redraw or dispatch through DashboardView's static methods.
 */
using BoneLib;
using Il2CppTMPro;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using LabFusion.Network;
using Il2CppSLZ.Marrow;
using MelonLoader;
using DalvoRo.Modules.Combat;
using DalvoRo.Modules.Ballistics;
using DalvoRo.Modules.Localization;
using DalvoRo.Modules.Milsim;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using FilePath = System.IO.Path;

using UnityEngine.XR;
using UiColor = GalriBex.UI.Core.UiColor;

namespace DalvoRo.Modules.GalriBexUI
{
    internal static partial class DashboardView
    {
        /// <summary>
        /// Same names in the same order as GalriBex.UI.Core.UiPageId: the two are cast into each
        /// other (DashboardView.SharedPages.cs), so a page is added to both at the same place.
        /// </summary>
        private enum PageId
        {
            Home,
            Medical,
            Misc,
            Notifications,
            AccountPairing,
            AboutUpdates,
            Credits,
            Language,
            Game,
            Settings,
            SettingsCategory,
            DeveloperBoard,
            Fusion,
            ServerBrowser,
            PlayerKit,
            PlayerReadyLobby,
            PlayerReadyLive,
            PlayerField,
            PlayerBrief,
            PlayerRoster,
            PlayerKitSupplies,
            PlayerVehicleRequest,
            TeamControl,
            PlayerMedic,
            SquadAssembly,
            SquadCommand,
            SquadQueue,
            SquadRoster,
            SquadPolicy,
            SquadPoints,
            HostSetup,
            HostSetupOverview,
            HostLiveControl,
            HostWorld,
            HostPreflight,
            HostLiveActions,
            SetupTemplates,
            SetupContent,
            SetupWorld,
            HostOptions,
            HostSettings,
            HostInitialVehicles,
            HostLiveVehicles,
            HostRespawnTokens,
            PlayerTeamsLoadout,
            MilsimLateJoin,
            MilsimOverview,
            MilsimSlOptions,
            MilsimTeams,
            MilsimPlayerEdit,
            MilsimSquad,
            MilsimPoints,
            MilsimPointEdit,
            MilsimRespawns,
            MilsimRespawnEdit,
            MilsimSpawnRules,
            MilsimSpawnProtection,
            MilsimKeyboard,
            MilsimLoadout,
            MilsimLoadoutSelect,
            MilsimLoadoutAmmo,
            MilsimLoadoutAvatar,
            MilsimTeamAvatars,
            MilsimFactionVehicles,
            MilsimFactionsPage,
            MilsimFlagPicker,
            MilsimPacks,
            MilsimBoneMenuWhitelist,
            MilsimMap,
            PlayerSpawns,
            InitialVehicles,
            DeveloperLayers,
            DeveloperTelemetry,
            FeedbackDetails,
            DeveloperPlatforms,
            SettingsAccessibility,
            SettingsTelemetry,
            SettingsIdentity,
            JoinConfirm,
            CommunityConnect,
            Maps,
            Missions,
            SquadBoard,
            PlayerEquipmentAssess,
            Missing
        }

        private enum SettingsCategory
        {
            Combat,
            Audio,
            Visuals,
            System,
            Environment
        }

        private enum SquadQueueFilter
        {
            All,
            Join,
            Vehicle
        }

        private enum HostRuleCategory
        {
            Match,
            Combat,
            Spawn,
            Medical,
            Vehicles,
            Advanced,
            Locomotion
        }

        private enum Workspace
        {
            Player,
            Squad,
            Host
        }

        /// <summary>
        /// Remembers a confirm button's resting colors, sizes and label so RefreshText can apply
        /// the armed style and undo it exactly. The fields are filled by the code that builds the
        /// button, and RefreshText reads them on each call.
        /// </summary>
        private sealed class ConfirmButtonLook
        {
            public Il2CppTMPro.TextMeshProUGUI text;
            public string key;
            public GameObject button;
            public ColorBlock originalColors;
            public Color originalTextColor;
            public RawImage outline;
            public Color originalOutline;
            public bool compact;
            public Vector2 size;
            public float fontSize;
            public TextMeshProUGUI hint;
            public RawImage background;
            public string original;

            /// <summary>
            /// Matches only when the binding drives this same label object, so a binding can be
            /// tied back to the confirm button it belongs to.
            /// </summary>
            internal bool IsBoundTo(DashboardView.DynamicLabelBinding binding) => binding.Text == text;

            internal string RefreshText()
            {
                // The armed state is read from the shared confirm state on every call, so one
                // refresh loop serves both arming and disarming.
                var armed = DashboardView.IsConfirmArmed(key); var liveButton = button.GetComponent<Button>();
                // Disarming restores the stored colors rather than re-deriving them. The outline
                // is restored only when one exists, because Unity's bool conversion is false for a
                // missing or destroyed object.
                if (armed) { DashboardView.TintButton(button, DashboardTheme.HealthWarn, 1f); text.color = DashboardTheme.Coffee; }
                else { liveButton.colors = originalColors; text.color = originalTextColor; if ((bool)outline) outline.color = originalOutline; }
                // Armed size is 13 when compact, 15 when the stored width is under 260 and 19
                // otherwise; unarmed uses the stored fontSize, all times _scale. Example: armed,
                // not compact, width 240 and _scale 1.5 give 15 × 1.5 = 22.5.
                text.fontSize = (armed ? compact ? 13f : size.x < 260f ? 15f : 19f : fontSize) * DashboardView._scale;
                // Seconds left on the confirm window, clamped so an expired window reads 0 rather
                // than going negative. For example, until 12.0 and now 10.5 give 1.5.
                var remaining = Math.Max(0f, DashboardView._confirmActionUntil - GalriBexClock.Unscaled);
                // The hint and its background are switched off in every case except armed plus
                // compact, so a stale countdown never stays visible after disarming.
                hint.gameObject.SetActive(armed && compact); background.gameObject.SetActive(armed && compact);
                // A compact button shows compact text on itself, while the hint beside it carries
                // the full, non-compact countdown text.
                if (armed && compact) hint.text = GalriBex.UI.Core.UiConfirmation.ButtonText(original, remaining, false);
                // The label text is returned rather than assigned here; the caller decides where
                // it goes. Unarmed always yields the stored original text.
                return armed ? GalriBex.UI.Core.UiConfirmation.ButtonText(original, remaining, compact) : original;
            }
        }

        private sealed partial class SettingAccessors
        {
            /// <summary>
            /// Each setter that writes a module static calls that module's SavePrefs right away, so
            /// every control change is persisted at the moment it is made.
            /// </summary>
            internal void SetTracersEnabled(bool v) { DalvoRo.Modules.Ballistics.BallisticsModule.TracersEnabled = v; DalvoRo.Modules.Ballistics.BallisticsModule.SavePrefs(); }
            internal float GetTracerInterval() => DalvoRo.Modules.Ballistics.BallisticsModule.TracerInterval;
            /// <summary>
            /// The interval is stored rounded. Unity's RoundToInt gives 2.6 → 3, and a half goes to
            /// the even neighbour, so 2.5 → 2.
            /// </summary>
            internal void SetTracerInterval(float v) { DalvoRo.Modules.Ballistics.BallisticsModule.TracerInterval = Mathf.RoundToInt(v); DalvoRo.Modules.Ballistics.BallisticsModule.SavePrefs(); }
            /// <summary>
            /// Shows the current tint's enum name in upper case, using invariant casing so the
            /// label does not depend on the system culture.
            /// </summary>
            internal string GetTracerTintLabel() => DalvoRo.Modules.Ballistics.BallisticsModule.TracerTint.ToString().ToUpperInvariant();
            /// <summary>
            /// Advances to the next tint and wraps from the last back to the first through the
            /// modulo of the value count. This relies on the enum's values running 0 to n-1.
            /// </summary>
            internal void CycleTracerTint() { DalvoRo.Modules.Ballistics.BallisticsModule.TracerTint = (DalvoRo.Modules.Ballistics.BallisticsModule.TracerColor)(((int)DalvoRo.Modules.Ballistics.BallisticsModule.TracerTint + 1) % Enum.GetValues(typeof(DalvoRo.Modules.Ballistics.BallisticsModule.TracerColor)).Length); DalvoRo.Modules.Ballistics.BallisticsModule.SavePrefs(); }
            internal float GetTracerSize() => DalvoRo.Modules.Ballistics.BallisticsModule.TracerSize;
            internal void SetTracerSize(float v) { DalvoRo.Modules.Ballistics.BallisticsModule.TracerSize = v; DalvoRo.Modules.Ballistics.BallisticsModule.SavePrefs(); }
            internal float GetTracerWidth() => DalvoRo.Modules.Ballistics.BallisticsModule.TracerWidth;
            internal void SetTracerWidth(float v) { DalvoRo.Modules.Ballistics.BallisticsModule.TracerWidth = v; DalvoRo.Modules.Ballistics.BallisticsModule.SavePrefs(); }
            internal float GetTracerLength() => DalvoRo.Modules.Ballistics.BallisticsModule.TracerLength;
            internal void SetTracerLength(float v) { DalvoRo.Modules.Ballistics.BallisticsModule.TracerLength = v; DalvoRo.Modules.Ballistics.BallisticsModule.SavePrefs(); }
            internal float GetTracerBrightness() => DalvoRo.Modules.Ballistics.BallisticsModule.TracerBrightness;
            internal void SetTracerBrightness(float v) { DalvoRo.Modules.Ballistics.BallisticsModule.TracerBrightness = v; DalvoRo.Modules.Ballistics.BallisticsModule.SavePrefs(); }
            internal bool GetTracerLightEnabled() => DalvoRo.Modules.Ballistics.BallisticsModule.TracerLightEnabled;
            internal void SetTracerLightEnabled(bool v) { DalvoRo.Modules.Ballistics.BallisticsModule.TracerLightEnabled = v; DalvoRo.Modules.Ballistics.BallisticsModule.SavePrefs(); }
            internal bool GetRicochetEnabled() => DalvoRo.Modules.Ballistics.BallisticsModule.RicochetEnabled;
            internal void SetRicochetEnabled(bool v) { DalvoRo.Modules.Ballistics.BallisticsModule.RicochetEnabled = v; DalvoRo.Modules.Ballistics.BallisticsModule.SavePrefs(); }
            internal float GetEmberLifetime() => DalvoRo.Modules.Ballistics.BallisticsModule.EmberLifetime;
            internal void SetEmberLifetime(float v) { DalvoRo.Modules.Ballistics.BallisticsModule.EmberLifetime = v; DalvoRo.Modules.Ballistics.BallisticsModule.SavePrefs(); }
            internal bool GetRecoilEnabled() => DalvoRo.Modules.Combat.RecoilDynamicsModule.Enabled;
            internal float GetRecoilStrength() => DalvoRo.Modules.Combat.RecoilDynamicsModule.Strength;
            internal string GetRecoilStatus() => DalvoRo.Modules.Combat.RecoilDynamicsModule.StatusLine;
            internal bool GetJammingEnabled() => DalvoRo.Modules.Combat.WeaponJammingModule.Enabled;
            internal void SetJammingEnabled(bool v) { DalvoRo.Modules.Combat.WeaponJammingModule.Enabled = v; DalvoRo.Modules.Combat.WeaponJammingModule.SavePrefs(); }
            internal bool GetArmsStaminaEnabled() => DalvoRo.Modules.Combat.ArmsStaminaModule.Enabled;
            internal float GetArmsStaminaStrength() => DalvoRo.Modules.Combat.ArmsStaminaModule.Strength;
            internal bool GetDroneHitboxEnabled() => DalvoRo.Modules.Milsim.DroneHitboxModule.Enabled;
            internal void SetDroneHitboxEnabled(bool v) { DalvoRo.Modules.Milsim.DroneHitboxModule.Enabled = v; DalvoRo.Modules.Milsim.DroneHitboxModule.SavePrefs(); }
            internal float GetDroneHitboxScale() => DalvoRo.Modules.Milsim.DroneHitboxModule.HitboxScale;
            internal void SetDroneHitboxScale(float v) { DalvoRo.Modules.Milsim.DroneHitboxModule.HitboxScale = v; DalvoRo.Modules.Milsim.DroneHitboxModule.SavePrefs(); }
            internal bool GetLoadoutWeightEnabled() => LoadoutWeightModule.Enabled;
            internal void SetLoadoutWeightEnabled(bool v) { LoadoutWeightModule.Enabled = v; LoadoutWeightModule.SavePrefs(); }
            internal bool GetUsePhysicalMass() => LoadoutWeightModule.UsePhysicalMass;
            internal void SetUsePhysicalMass(bool v) { LoadoutWeightModule.UsePhysicalMass = v; LoadoutWeightModule.SavePrefs(); }
            internal float GetLocomotionSpeed() => MovementController.Settings.SpeedMultiplier;
            /// <summary>
            /// Locomotion values go through MilsimModule.SetLocomotionRule under a rule key, with
            /// any message written to DashboardView._feedback. The getters read the live
            /// MovementController.Settings instead.
            /// </summary>
            internal void SetLocomotionSpeed(float v) => MilsimModule.SetLocomotionRule("locomotion_speed", v, out DashboardView._feedback);
            internal bool GetWeaponStanceEnabled() => MovementController.Settings.WeaponStanceEnabled;
            /// <summary>
            /// Boolean rules are encoded as 1f for on and 0f for off, because the rule call takes a
            /// float.
            /// </summary>
            internal void SetWeaponStanceEnabled(bool v) => MilsimModule.SetLocomotionRule("locomotion_weapon_stance", v ? 1f : 0f, out DashboardView._feedback);
            internal bool GetStandingGripEnabled() => MovementController.Settings.StandingGripEnabled;
            internal void SetStandingGripEnabled(bool v) => MilsimModule.SetLocomotionRule("locomotion_standing_grip", v ? 1f : 0f, out DashboardView._feedback);
            internal bool GetMovementDiagnosticsEnabled() => MovementController.DiagnosticsEnabled;
            internal string GetMovementStatus() => MovementController.StatusLine;
            internal bool GetFallDamageEnabled() => DalvoRo.Modules.Medical.FallDamageModule.Enabled;
            internal void SetFallDamageEnabled(bool v) { DalvoRo.Modules.Medical.FallDamageModule.Enabled = v; DalvoRo.Modules.Medical.FallDamageModule.SavePrefs(); }
            internal bool GetFallDamageMatchOnly() => DalvoRo.Modules.Medical.FallDamageModule.MatchOnly;
            internal void SetFallDamageMatchOnly(bool v) { DalvoRo.Modules.Medical.FallDamageModule.MatchOnly = v; DalvoRo.Modules.Medical.FallDamageModule.SavePrefs(); }
            internal float GetFallDamageSeverity() => DalvoRo.Modules.Medical.FallDamageModule.Severity;
            internal void SetFallDamageSeverity(float v) { DalvoRo.Modules.Medical.FallDamageModule.Severity = v; DalvoRo.Modules.Medical.FallDamageModule.SavePrefs(); }

            /// <summary>
            /// Any team other than Unassigned counts as being on a team.
            /// </summary>
            internal bool IsOnTeam(MilsimRosterEntry entry) => entry.Team != MilsimTeam.Unassigned;
        }

        /// <summary>
        /// Edits an ammo count through captured get and set delegates. A value of -1 means off, and
        /// 0 to 9999 is the allowed count range.
        /// </summary>
        private sealed class AmmoStepper
        {
            public Func<int> @get; public Action<int> @set;
            /// <summary>
            /// From off (-1), stepping up starts at delta and stepping down stays at 0 before
            /// clamping. From 0 or below, a step down turns the count off. Traces: -1 +10 → 10; 30
            /// −50 → −20, which clamps to 0 because 30 was positive; 0 −10 → −1; 9990 +50 → 9999.
            /// The ammo page is then rebuilt to show the new value.
            /// </summary>
            internal void Step(int delta) { var current = get(); var next = current < 0 ? Mathf.Max(delta, 0) : current + delta; @set(next <= 0 && delta < 0 && current <= 0 ? -1 : Mathf.Clamp(next, 0, 9999)); ShowPage(PageId.MilsimLoadoutAmmo); }
            internal void StepDown50() => Step(-50);
            internal void StepDown10() => Step(-10);
            internal void StepUp10() => Step(10);
            internal void StepUp50() => Step(50);
            /// <summary>
            /// Writes the off value directly, whatever the current count is, and redraws the page.
            /// </summary>
            internal void SetOff() { set(-1); ShowPage(PageId.MilsimLoadoutAmmo); }
        }

        private sealed class ToggleReader
        {
            public GalriBex.UI.Core.UiToggle toggle;
            /// <summary>
            /// Reads the toggle's state when called, not when this reader was created.
            /// </summary>
            internal bool IsOn() => toggle.On;
        }

        /// <summary>
        /// Links a shared UiButton description to the Unity object built for it. The stored button
        /// copy is kept current by Refresh, and the click handlers read from it.
        /// </summary>
        private sealed class SharedButtonBinding
        {
            public GalriBex.UI.Core.UiButton button;
            public GameObject created;
            public TextMeshProUGUI label;
            /// <summary>
            /// Both click paths dispatch only while the last refreshed state is enabled, so a click
            /// on a disabled button does nothing.
            /// </summary>
            internal void OnTransparentClick() { if (button.Enabled) DispatchSharedAction(button.Action); }
            internal void OnClick() { if (button.Enabled) DispatchSharedAction(button.Action); }

            internal void Refresh(GalriBex.UI.Core.UiElement element)
            {
                // Expects a UiButton element; the cast throws for any other element type. Action
                // and Enabled are copied into the stored button so later clicks use the new
                // values.
                var item = (GalriBex.UI.Core.UiButton)element; button.Action = item.Action; button.Enabled = item.Enabled;
                // Interactable is set only when a Button component is present.
                var buttonComponent = created.GetComponent<Button>(); if ((bool)buttonComponent) buttonComponent.interactable = item.Enabled;
                // Transparent buttons keep their look. Others are tinted, and disabled ones drop
                // to 0.25 alpha.
                if (!item.Transparent) TintButton(created, UiTypeBridge.ToUnity(item.Tint), item.Enabled ? item.TintAlpha : 0.25f);
                if ((bool)label)
                {
                    // The text is re-localized and the font re-scaled on each refresh, so a
                    // language or scale change takes effect at the next refresh.
                    label.fontSize = item.FontSize * DashboardView._scale; label.text = LocalizationModule.T(item.Text);
                    // Disabled buttons always use the dim theme color, whatever text color the
                    // element asks for.
                    label.color = item.Enabled ? UiTypeBridge.ToUnity(item.TextColor) : DashboardTheme.TextDim;
                }
            }
        }

        private sealed class SpawnListFilter
        {
            public List<MilsimRespawnPoint> eligibleSpawns;
            public Func<MilsimRespawnPoint, bool> filter;
            /// <summary>
            /// Lists a spawn only if it is in the current scene. It must also either be viewable as
            /// a tactical spawn or have an Id found among eligibleSpawns. The eligibility list is
            /// scanned only when the tactical check fails.
            /// </summary>
            internal bool IsListed(MilsimRespawnPoint s) => s.LevelName == MilsimModule.CurrentSceneName && (MilsimModule.CanViewTacticalSpawn(s) || eligibleSpawns.Any(choice => choice.Id == s.Id));
        }

        private sealed class TeamCapture
        {
            /// <summary>
            /// Shared by reference, so every predicate holding this capture sees a later change to
            /// team.
            /// </summary>
            public MilsimTeam team;
        }

        private sealed class VehiclePlanMatch
        {
            public MilsimLoadouts.VehicleDefinition vehicle; public TeamCapture teamCapture;
            /// <summary>
            /// Plans store the team as an int, so the enum is cast before comparing. The barcode
            /// must also match exactly.
            /// </summary>
            internal bool Matches(MilsimModule.InitialVehiclePlan p) => p.Team == (int)teamCapture.team && p.Barcode == vehicle.Barcode;
        }

        private sealed class SpawnIdMatch
        {
            public MilsimRespawnPoint spawn;
            internal bool Matches(MilsimRespawnPoint s) => s.Id == spawn.Id;
        }

        private sealed class ActionCapture
        {
            public GalriBex.UI.Core.UiAction action;
            /// <summary>
            /// Compares vehicle names with the action's Text, ignoring case.
            /// </summary>
            internal bool NameMatches(MilsimLoadouts.VehicleDefinition candidate) => string.Equals(candidate.Name, action.Text, StringComparison.OrdinalIgnoreCase);
        }

        private sealed class TeamVehiclePlanMatch
        {
            public MilsimTeam team; public MilsimModule.InitialVehiclePlan plan; public ActionCapture actionCapture;
            /// <summary>
            /// Here the action's Text is compared with the plan's barcode using an exact,
            /// case-sensitive string comparison.
            /// </summary>
            internal bool PlanMatches(MilsimModule.InitialVehiclePlan p) => p.Team == (int)team && p.Barcode == actionCapture.action.Text;
            /// <summary>
            /// Accepts non-rally spawns in the current scene that belong to this team or to
            /// Unassigned, which any team may use.
            /// </summary>
            internal bool IsTeamSpawn(MilsimRespawnPoint s) => !s.IsRally && s.LevelName == MilsimModule.CurrentSceneName && (s.Team == team || s.Team == MilsimTeam.Unassigned);
            /// <summary>
            /// A null plan makes plan?.SpawnId null, so no spawn with a set Id matches.
            /// </summary>
            internal bool IsPlanSpawn(MilsimRespawnPoint s) => s.Id == plan?.SpawnId;
        }

        private sealed class RosterPlayerMatch
        {
            public ulong playerId; public ActionCapture actionCapture;
            /// <summary>
            /// A flagged action picks the local player's entry. Otherwise a playerId of 0 matches
            /// nobody, and any other value must equal the entry's PlatformId.
            /// </summary>
            internal bool Matches(MilsimRosterEntry candidate) => actionCapture.action.Flag ? candidate.IsLocal : playerId != 0 && candidate.PlatformId == playerId;
        }
    }
}
