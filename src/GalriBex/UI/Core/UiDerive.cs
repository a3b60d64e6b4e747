/*
 * Turns a UI snapshot into strings, colours, counts and ordered lists for screens, reading the
 * snapshot without changing it. MemberHasProblem decides the sort order in LocalSquad, and
 * MemberState gives the matching per-member label. IncompleteRosterCount applies only the
 * team-and-loadout part of that readiness check. The next-page title and detail helpers map a page
 * id through switch tables with a generic fallback.
 */
namespace GalriBex.UI.Core;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Pure read models computed from a snapshot. They take no display-framework types, so
/// they are reusable by any screen that declares against <see cref="UiElement"/>.
/// </summary>
public static class UiDerive
{
    /// <summary>Plain-language read for the player's own body, with the semantic colour to show it.</summary>
    public static bool DescribeCondition(UiMedicalSnapshot medical, out string line, out UiColor accent)
    {
        // The return value means the condition deserves attention. It is false when the system is
        // off and when the player is uninjured, and true for every down, dead, respawning,
        // critical or injured state and for bleeding on its own.
        if (medical == null || !medical.Enabled)
        {
            line = "MEDICAL SYSTEM IS OFF"; accent = UiTheme.TextDim; return false;
        }
        switch (medical.State)
        {
            case UiMedicalState.Dead:
                line = "<b>YOU ARE DEAD</b> — waiting to respawn"; accent = UiTheme.HealthCrit; return true;
            case UiMedicalState.Respawning:
                line = "<b>RESPAWNING</b>"; accent = UiTheme.Orange; return true;
            case UiMedicalState.Incapacitated:
                line = "<b>YOU ARE DOWN</b> — someone has to revive you"; accent = UiTheme.HealthCrit; return true;
            case UiMedicalState.Critical:
                line = medical.Bleeding ? "<b>CRITICAL</b> — bleeding out, treat now" : "<b>CRITICAL</b> — treat now";
                accent = UiTheme.HealthCrit; return true;
            case UiMedicalState.Injured:
                line = medical.Bleeding ? "<b>WOUNDED</b> — you are bleeding" : "<b>WOUNDED</b> — trauma is slowing you down";
                accent = UiTheme.HealthWarn; return true;
            default:
                // Any other state, including an unknown one, still returns true with a warning
                // when the player is bleeding.
                if (medical.Bleeding) { line = "<b>BLEEDING</b> — bandage it before it gets worse"; accent = UiTheme.HealthWarn; return true; }
                line = "<b>UNINJURED</b> — good to go"; accent = UiTheme.HealthGood; return false;
        }
    }

    /// <summary>True when a squad member has anything that still needs doing to be ready.</summary>
    public static bool MemberHasProblem(UiSnapshot state, UiPlayerSnapshot entry)
    {
        // A missing entry counts as a problem, so it sorts to the top of the squad instead of
        // being hidden.
        if (entry == null) return true;
        if (entry.Team == UiTeam.Neutral || string.IsNullOrWhiteSpace(entry.LoadoutName)) return true;
        UiMedicalState condition = entry.MedicalState;
        // Once the member is ready, or the session is live, only being down, dead, respawning or
        // critical counts. An injured or bleeding member is not a problem then. Before that, any
        // member who has not readied is always a problem.
        if (entry.IsReady || state.Session.SessionActive)
            return condition == UiMedicalState.Incapacitated
                || condition == UiMedicalState.Dead
                || condition == UiMedicalState.Respawning
                || condition == UiMedicalState.Critical;
        return true;
    }

    public static string MemberState(UiSnapshot state, UiPlayerSnapshot entry)
    {
        if (entry.Team == UiTeam.Neutral) return "NO TEAM";
        if (string.IsNullOrWhiteSpace(entry.LoadoutName)) return "NO LOADOUT";
        // A known medical state outranks readiness and shows as the upper-cased enum name, so
        // readiness text appears only when the state is Unknown.
        if (entry.MedicalState != UiMedicalState.Unknown) return entry.MedicalState.ToString().ToUpperInvariant();
        return state.Session.SessionActive ? "ACTIVE" : entry.IsReady ? "READY" : "NOT READY";
    }

    public static List<UiPlayerSnapshot> LocalSquad(UiSnapshot state)
    {
        // While a deployment is pending, the squad comes from CurrentTeam rather than Team.
        UiTeam team = state.Local.HasPendingDeployment ? state.Local.CurrentTeam : state.Local.Team;
        // Members with a problem get key 0 and sort first, then names sort ignoring case. For
        // example, an unready Zed comes before a ready Amy.
        return state.Roster.Where(entry => entry.Team == team)
            .OrderBy(entry => MemberHasProblem(state, entry) ? 0 : 1)
            .ThenBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static string LocalRoleSummary(UiSnapshot state)
    {
        string command = state.Session.IsSquadLeader ? "SL" : "NONE";
        return state.Session.CanManage ? "COMMAND: " + command + "  •  ADMIN: HOST" : "COMMAND: " + command;
    }

    /// <summary>
    /// Always returns PlayerField, whatever the snapshot holds.
    /// </summary>
    public static UiPageId PrimaryNextPage(UiSnapshot state) { return UiPageId.PlayerField; }

    public static string PrimaryNextTitle(UiPageId page)
    {
        switch (page)
        {
            case UiPageId.PlayerReadyLobby: return "Complete player setup";
            case UiPageId.PlayerReadyLive: return "Complete deployment";
            case UiPageId.PlayerField: return "GAME";
            case UiPageId.SquadCommand: return "Resolve command decisions";
            case UiPageId.HostSetupOverview: return "Continue match setup";
            default: return "Continue";
        }
    }

    public static string PrimaryNextDetail(UiPageId page)
    {
        switch (page)
        {
            case UiPageId.PlayerReadyLobby: return "Choose team, choose loadout, ready up";
            case UiPageId.PlayerReadyLive: return "Team, loadout and deployment";
            case UiPageId.PlayerField: return "Team, loadout and deployment";
            case UiPageId.SquadCommand: return "Join and vehicle requests are waiting";
            case UiPageId.HostSetupOverview: return "Fix setup blockers before preflight";
            default: return "Open the active workspace";
        }
    }

    public static string CompactMatchState(UiSnapshot state)
    {
        List<UiTeamSnapshot> teams = state.ActiveTeams;
        // With no active teams, the token and objective summary is skipped entirely.
        if (teams.Count == 0) return "MATCH LIVE";
        // Only the first two teams are shown, giving text like "RED 5  /  BLU 3  •  4 OBJECTIVES".
        string tokens = state.Match.RespawnTokensEnabled
            ? string.Join("  /  ", teams.Take(2).Select(team => team.Tag + " " + team.Tokens).ToArray())
            : "UNLIMITED LIVES";
        return tokens + "  •  " + state.Match.Objectives.Count + " OBJECTIVES";
    }

    public static UiVehicleRequestSnapshot LocalPendingVehicleRequest(UiSnapshot state)
    {
        // A request matches on platform id when the local id is non-zero, or on a case-insensitive
        // name match. Either test alone is enough, and the first matching request wins.
        return state.VehicleRequests.FirstOrDefault(request =>
            (state.Local.PlatformId != 0 && request.RequesterPlatformId == state.Local.PlatformId) ||
            string.Equals(request.RequesterName, state.Session.LocalPlayerName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Count of roster members that still need attention before everyone is ready.</summary>
    public static int IncompleteRosterCount(UiSnapshot state)
    {
        // Counts only members missing a team or a loadout. Unlike MemberHasProblem, it ignores
        // readiness and medical state.
        return state.Roster.Count(entry => entry.Team == UiTeam.Neutral || string.IsNullOrWhiteSpace(entry.LoadoutName));
    }

    /// <summary>Colour for a 0..1 value where high is good (health, supply).</summary>
    public static UiColor HealthColor(float integrity01)
    {
        // Values of 0.75 and above are good, 0.40 up to 0.75 is a warning, and anything below is
        // critical. For example, 0.5 shows as a warning.
        if (integrity01 >= 0.75f) return UiTheme.HealthGood;
        if (integrity01 >= 0.40f) return UiTheme.HealthWarn;
        return UiTheme.HealthCrit;
    }
}
