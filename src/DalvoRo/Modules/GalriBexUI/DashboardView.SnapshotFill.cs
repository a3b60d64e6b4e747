/*
 * Copies live match, medical and request state from the static modules into the parts of a UI
 * snapshot that it is given. Each method fills its own section of the snapshot, and none of them
 * reads what another writes, so they can run in any order. Every list is cleared before it is
 * filled again, so calling these methods on the same snapshot object again does not stack up
 * duplicate entries. Null strings from the modules become empty strings or a fixed default, so the
 * UI side gets text rather than null for them.
 */
using System.Linq;

using BoneLib;

using UnityEngine;

using DalvoRo.Modules.Medical;
using DalvoRo.Modules.Milsim;

namespace DalvoRo.Modules.GalriBexUI
{
    internal static partial class DashboardView
    {

        /// <summary>
        /// Fills the match rules, objectives, spawn selection, initial-vehicle plan, spawn list and
        /// setup state. Most values are plain copies of the module's current values.
        /// </summary>
        private static void FillMatch(GalriBex.UI.Core.UiSnapshot s)
        {
            var m = s.Match;
            m.RespawnTokensEnabled = MilsimRules.RespawnTokensEnabled;
            m.RespawnTokensPerTeam = MilsimModule.RespawnTokensPerTeam;
            m.RespawnDelaySeconds  = MilsimRules.RespawnDelaySeconds;
            m.CaptureHoldSeconds   = MilsimModule.CaptureHoldSeconds;
            m.CaptureRadius        = MilsimModule.CaptureRadius;
            m.FriendlyFireEnabled  = MilsimModule.FriendlyFireEnabled;
            m.HeadshotsInstantKill = MedicalModule.HeadshotsInstantKill;
            m.SpawnProtectionSeconds = MilsimRules.SpawnProtectionSeconds;
            m.SpawnExclusionRadius   = MilsimRules.SpawnExclusionRadius;
            m.TeamBalancingEnabled = MilsimModule.TeamBalancingEnabled;
            m.PlayersFrozen = MilsimModule.PlayersFrozen;
            m.SquadRadioEnabled = MilsimModule.SquadRadioEnabled;
            m.ActiveTemplateName = MilsimModule.ActiveMatchTemplateName ?? string.Empty;
            m.ActivePackStatusLine = MilsimLoadouts.GetActivePackStatusLine() ?? string.Empty;
            // The loadout count is read straight from the active pack choice. It has no null
            // fallback, unlike the status line above it.
            m.ActivePackLoadoutCount = MilsimLoadouts.GetActivePackChoice().LoadoutCount;
            m.CaptureProgress01    = MilsimModule.CaptureProgress01;
            m.CaptureLabel         = MilsimModule.CaptureLabel   ?? string.Empty;
            // When no verb is set, the UI shows "CAPTURING" rather than a blank label.
            m.CaptureVerb          = MilsimModule.CaptureVerb    ?? "CAPTURING";
            // The readiness flag comes from the return value and its explanation comes through the
            // out parameter. Both come from the same call, so they always describe the same check.
            m.StartReady = MilsimModule.GetStartReadiness(out string startSummary);
            m.StartReadinessSummary = startSummary ?? string.Empty;

            m.Objectives.Clear();
            foreach (var p in MilsimModule.Points)
                m.Objectives.Add(new GalriBex.UI.Core.UiObjectiveSnapshot
                {
                    Id        = p.Id,
                    Name      = p.Name ?? string.Empty,
                    Owner     = UiTypeBridge.ToUi(p.Owner),
                    OwnerSide = MilsimFactions.GetSide(p.Owner)
                });

            // Spawn tab — current selection + its threat state.
            var sel = MilsimModule.GetRespawn(MilsimModule.SelectedLocalSpawnId);
            // Id 0 means no manual choice. An id whose respawn lookup returns null, for example a
            // removed spawn, shows the fallback text. A spawn that is found but threatened shows
            // its name with the threatened suffix. Otherwise only the name is shown.
            s.SpawnSelectionStatus = MilsimModule.SelectedLocalSpawnId == 0
                ? "Automatic"
                : sel == null
                    ? "Selected spawn unavailable — automatic fallback"
                    : MilsimModule.IsSelectedSpawnThreatened(sel)
                        ? sel.Name + " — threatened; safer spawn preferred"
                        : sel.Name;

            s.InitialVehicleStatus = MilsimModule.InitialVehicleStatus;
            s.InitialVehicleOptions.Clear();
            foreach (var team in MilsimFactions.ActiveTeams)
                foreach (var vehicle in MilsimLoadouts.GetFactionVehicles(team))
                {
                    // A vehicle is matched to its plan by team number and by barcode, ignoring
                    // case, so "Truck" and "TRUCK" match. A vehicle with no plan reports Count 0
                    // and SpawnId 0.
                    var plan = MilsimModule.InitialVehicles.FirstOrDefault(plan =>
                        plan.Team == (int)team && string.Equals(plan.Barcode, vehicle.Barcode, System.StringComparison.OrdinalIgnoreCase));
                    s.InitialVehicleOptions.Add(new GalriBex.UI.Core.UiInitialVehicleOption
                    {
                        Team = UiTypeBridge.ToUi(team),
                        Name = vehicle.Name,
                        Barcode = vehicle.Barcode,
                        Count = plan?.Count ?? 0,
                        SpawnId = plan?.SpawnId ?? 0,
                        Limit = vehicle.MaxSpawns
                    });
                }

            // Computed once: the spawns the local player could select now (team, rally state and
            // budget, threat). Each listed respawn is marked eligible only if its Id is in this list.
            var eligible = MilsimModule.GetLocalSpawnChoices().Where(r => MilsimModule.CanSelectRespawn(r, out _)).ToList();
            // Eligible is a lookup by Id against the precomputed list, so each spawn row does not
            // repeat the selection checks.
            m.Spawns.Clear();
            // Respawns of other scenes never reach the spawn list, even if one is still the selected id.
            foreach (var rp in MilsimModule.Respawns.Where(r => r.LevelName == MilsimModule.CurrentSceneName))
                m.Spawns.Add(new GalriBex.UI.Core.UiSpawnSnapshot
                {
                    Id        = rp.Id,
                    Name      = MilsimModule.GetSpawnName(rp) ?? string.Empty,
                    Team      = UiTypeBridge.ToUi(rp.Team),
                    Eligible  = eligible.Any(e => e.Id == rp.Id),
                    IsRally   = rp.IsRally,
                    Damaged   = rp.IsRally && rp.RallyState != RallyDamageState.Operational,
                    Threatened = rp.EnemiesNearby || MilsimModule.IsSelectedSpawnThreatened(rp),
                    Selected  = rp.Id == MilsimModule.SelectedLocalSpawnId
                });

            // Setup tab state.
            s.Setup.ActiveFactionCount = MilsimFactions.ActiveTeams.Count;
            // Only roster entries placed on a team count toward the required-spawn check.
            s.Setup.HasRequiredSpawns  = HasRequiredSpawns(
                MilsimModule.GetRoster().Where(r => r.Team != MilsimTeam.Unassigned).ToList());

            // Preset names follow the team from GetSelectedTeam. An unassigned player gets an
            // empty list.
            s.Setup.LoadoutNames.Clear();
            var localTeam = MilsimModule.GetSelectedTeam();
            if (localTeam != MilsimTeam.Unassigned)
                s.Setup.LoadoutNames.AddRange(MilsimLoadouts.GetPresetNames(localTeam));
        }


        /// <summary>
        /// Lists only the join and vehicle requests that the local reviewer is given, plus the
        /// vehicles of the local team with their current spawn counts.
        /// </summary>
        private static void FillRequests(GalriBex.UI.Core.UiSnapshot s)
        {
            s.JoinRequests.Clear();
            foreach (var r in MilsimModule.GetTeamJoinRequestsForLocalReviewer())
                s.JoinRequests.Add(new GalriBex.UI.Core.UiJoinRequestSnapshot
                {
                    Id = r.Id, RequesterName = r.RequesterName ?? string.Empty, RequesterPlatformId = r.RequesterPlatformId,
                    Team = UiTypeBridge.ToUi(r.Team)
                });
            s.VehicleRequests.Clear();
            foreach (var r in MilsimModule.GetVehicleRequestsForLocalReviewer())
                s.VehicleRequests.Add(new GalriBex.UI.Core.UiVehicleRequestSnapshot
                {
                    Id = r.Id, RequesterName = r.RequesterName ?? string.Empty, RequesterPlatformId = r.RequesterPlatformId,
                    Team = UiTypeBridge.ToUi(r.Team), VehicleName = r.VehicleName ?? string.Empty
                });

            // Vehicles available to the local team.
            s.AvailableVehicles.Clear();
            // This uses GetLocalTeam, not the GetSelectedTeam call in FillMatch. An unassigned
            // local team leaves AvailableVehicles empty.
            var lt = MilsimModule.GetLocalTeam();
            if (lt != MilsimTeam.Unassigned)
                foreach (var v in MilsimLoadouts.GetFactionVehicles(lt))
                    s.AvailableVehicles.Add(new GalriBex.UI.Core.UiVehicleSnapshot
                    {
                        Name = v.Name ?? string.Empty, VehicleClass = v.VehicleClass ?? string.Empty,
                        CrewRequirement = v.CrewRequirement, TicketCost = v.TicketCost,
                        MaxSpawns = v.MaxSpawns, ActiveSpawns = MilsimLoadouts.GetVehicleSpawnCount(lt, v),
                        Team = UiTypeBridge.ToUi(lt)
                    });
        }


        /// <summary>
        /// Builds the local player's medical view. This includes per-region integrity and their
        /// average.
        /// </summary>
        private static void FillMedical(GalriBex.UI.Core.UiSnapshot s)
        {
            var p = MedicalModule.LocalProfile;
            var m = s.Medical;
            m.Enabled = MedicalModule.Enabled;
            m.State   = UiTypeBridge.ToUi(p.State);
            m.Bleeding = p.HasActiveBleeding;
            // If there is no patient label, the label reads "Self".
            m.PatientLabel = MedicalTargeting.GetPatientLabel() ?? "Self";
            m.SelectedRegion = UiTypeBridge.ToUi(MedicalTargeting.SelectedRegion);
            m.QuickMenuBinding = MedicalQuickMenuBinding.DescribeBinding() ?? string.Empty;

            m.Regions.Clear();
            float agg = 0f; int n = 0;
            foreach (var r in MedicalRules.BodyRegions)
            {
                // Integrity is the inverse of clamped trauma. Trauma 0.3 gives 0.7, trauma 1.5
                // gives 0, and negative trauma gives 1.
                float integrity = 1f - Mathf.Clamp01(p.GetTrauma(r));
                m.Regions.Add(new GalriBex.UI.Core.UiBodyRegionSnapshot { Region = UiTypeBridge.ToUi(r), Integrity01 = integrity });
                agg += integrity; n++;
            }
            // Overall is the plain mean of region integrities. Regions at 0.7 and 1.0 give 0.85.
            // With no regions the result is 1, which avoids dividing by zero.
            m.Overall01 = n == 0 ? 1f : agg / n;
            m.ConditionLine = "";
        }

        private static void FillOverlays(GalriBex.UI.Core.UiSnapshot s)
        {
            // Capture progress bar.
            var o = s.Overlays;
            // Progress at or below 0.001 hides the bar, so leftover values near zero do not show
            // an empty bar.
            o.CaptureVisible = MilsimModule.CaptureProgress01 > 0.001f;
            // Progress is turned into a whole percent. For example, 0.456 becomes 46.
            o.CapturePercent = Mathf.RoundToInt(MilsimModule.CaptureProgress01 * 100f);
            o.CaptureLabel   = MilsimModule.CaptureLabel ?? string.Empty;
            o.CaptureVerb    = MilsimModule.CaptureVerb  ?? "CAPTURING";

            // Game-over banner.
            o.GameOverVisible = MilsimModule.GameOverActive;
            // The winner is passed through the same type bridge as the other enums. It is set even
            // while the banner is hidden.
            o.GameOverWinner  = UiTypeBridge.ToUi(MilsimModule.GameOverWinner);
        }
    }
}
