/*
 * Handles roster changes for the milsim mode: team moves, squad leadership and loadout picks,
 * checks for late-join deployment, and the lobby prompts shown on the HUD. When CanManage is true
 * (the lobby host), a change is applied at once through SetTeamInternal, SetLoadoutInternal or
 * SetSquadLeaderInternal, all of which edit the shared _teams roster keyed by platform id and then
 * call MarkDirty. Otherwise the change goes to the host as a numbered
 * FusionSyncCompat.SendMilsimRequest. Team and own-loadout requests also hold a local intent, and
 * late-join readiness refuses to go ahead while either intent is held. Every HUD prompt getter
 * passes through ShouldShowPrompt, so each keyed message is shown only for a limited window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalvoRo.Modules.FusionSync;
using DalvoRo.Modules.Medical;
using DalvoRo.Modules.Diagnostics;
using UnityEngine;

namespace DalvoRo.Modules.Milsim;

internal static partial class MilsimModule
{
    /// <summary>
    /// Only entries on the given team whose loadout matches the old name, ignoring case, get the
    /// new name. MarkDirty runs even when no entry matched.
    /// </summary>
    internal static void OnPresetRenamed(MilsimTeam team, string oldName, string newName)
    {
        foreach (MilsimRosterEntry entry in _teams.Values.Where(entry => entry.Team == team))
        {
            if (string.Equals(entry.LoadoutName, oldName, System.StringComparison.OrdinalIgnoreCase))
                entry.LoadoutName = newName;
        }
        MarkDirty();
    }

    internal static bool IsLocalSquadLeaderOf(MilsimTeam team)
    {
        // An unassigned player can never count as the leader of the Unassigned pseudo-team.
        if (team == MilsimTeam.Unassigned)
            return false;

        ulong localId = GetLocalId();
        return GetTeam(localId) == team && IsSquadLeader(localId);
    }

    internal static bool CycleTeam(MilsimRosterEntry player, out string result)
    {
        // Admission is checked only for a non-null player; a null player falls through to the
        // permission check and then to the "No player selected" branch.
        if (player != null && !CheckPlayerAdmission(player.PlatformId, out result))
            return false;
        if (!CanManage)
        {
            result = "Only the lobby host can move other players";
            return false;
        }

        if (player == null || player.PlatformId == 0)
        {
            result = "No player selected";
            return false;
        }

        // Moves the player one step through the team order from their current team, so repeated
        // calls rotate them through the teams.
        MilsimTeam next = GetTeam(player.PlatformId).Next();
        SetTeamInternal(player.PlatformId, player.Name, next);
        result = $"{player.Name} -> {next.DisplayName()}";
        return true;
    }

    internal static bool SetTeam(MilsimRosterEntry player, MilsimTeam team, out string result)
    {
        if (player != null && !CheckPlayerAdmission(player.PlatformId, out result))
            return false;

        // A non-host with server-setup rights only relays request 23 to the host. A true result
        // here means the request was sent, not that the team changed.
        if (!CanManage && CanEditServerSetup)
        {
            if (player == null || player.PlatformId == 0)
            {
                result = "No player selected";
                return false;
            }
            FusionSyncCompat.SendMilsimRequest(23,
                player.PlatformId, player.Name, (int)team, 0, "");
            result = $"{player.Name} assignment sent to host";
            return true;
        }

        if (!CanManage)
        {
            result = "Only the lobby host can move other players";
            return false;
        }

        if (player == null || player.PlatformId == 0)
        {
            result = "No player selected";
            return false;
        }

        SetTeamInternal(player.PlatformId, player.Name, team);
        result = $"{player.Name} assigned to {team.DisplayName()}";
        return true;
    }

    internal static bool JoinTeam(MilsimTeam team, out string result)
    {
        ulong id = GetLocalId();
        string name = GetLocalName();
        // Team balance is enforced only for non-hosts, so the host can place itself on any team
        // that CanJoinTeamSlot otherwise allows.
        if (!CanJoinTeamSlot(id, team, enforceBalance: !CanManage,
                out result))
        {
            // Throttles the refusal telemetry to at most one event every 2 seconds, so repeated
            // clicks on a full team do not flood the log.
            if (GalriBexClock.Now >= _nextLocalTeamRefusalLogAt)
            {
                _nextLocalTeamRefusalLogAt = GalriBexClock.Now + 2f;
                DiagnosticsTelemetry.Event("milsim", "team_join_refused_locally", "info",
                    $"{team.DisplayName()} | {result} | balancing " +
                    $"{(MilsimRules.TeamBalancingEnabled ? "max " + MilsimRules.MaxTeamDifference : "off")}");
            }
            return false;
        }

        if (CanManage)
        {
            SetTeamInternal(id, name, team);
            result = $"You joined <color=#{team.TeamHex()}>{team.DisplayName()}</color>";
            return true;
        }

        // The request carries no id or name, only the team index.
        FusionSyncCompat.SendMilsimRequest(1,
            0, "", (int)team, 0, "");
        // Holds the chosen team locally until the host confirms it. While the intent is held,
        // GetLateJoinDeploymentReadiness reports "Waiting for host to confirm your selections".
        HoldLocalTeamIntent(team);
        result = "Team selection sent to host: " + team.DisplayName();
        return true;
    }

    internal static bool LeaveTeam(out string result)
    {
        ulong id = GetLocalId();
        string name = GetLocalName();

        // Checked before the host branch, so neither the host nor a client sends or applies a
        // no-op leave.
        if (GetLocalTeam() == MilsimTeam.Unassigned)
        {
            result = "You are already unassigned";
            return false;
        }

        if (CanManage)
        {
            SetTeamInternal(id, name, MilsimTeam.Unassigned);
            result = "You left your team";
            return true;
        }

        FusionSyncCompat.SendMilsimRequest(6,
            0, "", 0, 0, "");
        result = "Requested to leave team";
        return true;
    }

    internal static bool SetOwnLoadout(string loadoutName, out string result)
    {
        ulong id = GetLocalId();
        string name = GetLocalName();
        // A null name becomes empty and surrounding spaces are dropped, so "  Rifleman " is
        // checked and stored as "Rifleman".
        loadoutName = loadoutName?.Trim() ?? "";
        // The checks run in order and the first failure sets the message. A team is needed first,
        // then a non-blank name, then a preset open to the local team, then CanUseLoadout.
        if (!CanSelectOwnLoadout())
        {
            result = "Choose a team before selecting a loadout";
            return false;
        }
        if (string.IsNullOrWhiteSpace(loadoutName))
        {
            result = "No loadout selected";
            return false;
        }
        if (!MilsimLoadouts.IsPresetAvailable(loadoutName, GetLocalTeam()))
        {
            result = loadoutName + " is not available to your team";
            return false;
        }
        if (!CanUseLoadout(id, GetLocalTeam(), loadoutName, out result))
            return false;

        if (CanManage)
        {
            SetLoadoutInternal(id, name, loadoutName);
            result = "Selected loadout " + loadoutName;
            return true;
        }

        // Unlike the team request, this loadout request carries the local id and name along with
        // the preset name.
        FusionSyncCompat.SendMilsimRequest(7,
            id, name, 0, 0, loadoutName);
        HoldLocalLoadoutIntent(loadoutName);
        result = "Loadout selection sent to host: " + loadoutName;
        return true;
    }

    internal static bool BeginLateJoinDeployment(out string result)
    {
        // A non-negative _lateJoinDeployAt marks a countdown or a deployment already under way.
        // Example: with 2.3 seconds left the message reads "Deploying in 3", because the remainder
        // is rounded up. Once the time has passed, it reads "Deployment in progress".
        if (_lateJoinDeployAt >= 0f)
        {
            result = _lateJoinDeployAt > GalriBexClock.Now
                ? $"Deploying in {Mathf.CeilToInt(_lateJoinDeployAt - GalriBexClock.Now)}"
                : "Deployment in progress";
            return false;
        }
        if (!GetLateJoinDeploymentReadiness(out result))
            return false;

        // Ends any unfinished rally spawn and suppresses pending spawn side effects before the new
        // countdown state is set up.
        FinishRallySpawn(false);
        SuppressPendingSpawnSideEffects("manual_deployment");
        _localDeploymentFailure = "";
        // GetInt32(1, int.MaxValue) always yields a positive token, which can never equal the zero
        // used for "no token" elsewhere in this class.
        _deployToken = System.Security.Cryptography.RandomNumberGenerator.GetInt32(1, int.MaxValue);
        _deployIdentity = DeploymentIdentity();
        // The deployment fires 4 seconds from now and must finish within 12 seconds after that, so
        // the deadline is 16 seconds after this call.
        _lateJoinDeployAt = GalriBexClock.Now + 4f;
        _lateJoinDeployDeadline = _lateJoinDeployAt + 12f;
        // Resets the request-sent flag and the retry time so the first deploy request can go out
        // once the countdown ends.
        _lateJoinDeployRequestSent = false;
        _nextLateJoinDeployRequestAt = -1f;
        result = "Deployment countdown started";
        DiagnosticsTelemetry.Event("milsim", "late_join_auto_deploy", "info",
            GetLocalName() + " | countdown 4 seconds");
        // Bumping StateVersion signals that the deployment state has changed.
        StateVersion++;
        return true;
    }

    /// <summary>
    /// Runs a fixed chain of checks and the first failure wins: admission, no countdown, no
    /// unfinished previous deployment, an active session that is not over, no unconfirmed intents,
    /// a living local player, a team, a loadout, an active faction with the preset available,
    /// loadout permission, a kit with at least one item, a usable spawn, and a ticket.
    /// </summary>
    internal static bool GetLateJoinDeploymentReadiness(out string result)
    {
        if (!CheckPlayerAdmission(GetLocalId(), out result))
            return false;

        if (_lateJoinDeployAt >= 0f)
        {
            result = "Deployment in progress";
            return false;
        }
        // Either finish token being non-zero means the previous deployment has not been closed out
        // yet.
        if (_finishToken > 0 || _placedFinishToken > 0)
        {
            result = "Finishing previous deployment";
            return false;
        }
        if (!SessionActive || GameOverActive)
        {
            result = "No late-join deployment is pending";
            return false;
        }
        if (_hasLocalTeamIntent || _hasLocalLoadoutIntent)
        {
            result = "Waiting for host to confirm your selections";
            return false;
        }

        MedicalState medicalState = MedicalModule.LocalProfile.State;
        if (medicalState is MedicalState.Dead or MedicalState.Respawning)
        {
            result = "Waiting for respawn or recovery";
            return false;
        }

        MilsimTeam team = GetTeam(GetLocalId());
        if (team == MilsimTeam.Unassigned)
        {
            result = "Choose a team first";
            return false;
        }
        string loadout = GetLoadout(GetLocalId());
        if (string.IsNullOrWhiteSpace(loadout))
        {
            result = "Choose a loadout first";
            return false;
        }
        if (!MilsimFactions.IsActive(team)
            || !MilsimLoadouts.IsPresetAvailable(loadout, team))
        {
            result = "Choose an available team and loadout";
            return false;
        }
        if (!CanUseLoadout(GetLocalId(), team, loadout, out result))
            return false;
        // A preset that exists but holds zero items would deploy the player with nothing, so it is
        // refused here.
        if (MilsimLoadouts.GetPresetItemCount(loadout, team) == 0)
        {
            result = "Choose a loadout with items before deploying";
            return false;
        }

        // With forSelection false the spawn is resolved for an actual deployment rather than for a
        // menu pick.
        MilsimRespawnPoint spawn = ResolveLocalSpawn(forSelection: false);
        if (spawn == null)
        {
            result = "No " + team.DisplayName() + " spawn exists in this level";
            return false;
        }
        if (!CanSelectRespawn(spawn, out result, forSelection: false))
            return false;
        if (!CanAffordLateJoinTicket(team, out result))
            return false;

        result = "Ready to deploy";
        return true;
    }

    internal static string GetLateJoinSpawnName()
    {
        // Resolves the spawn in selection mode while a deployment is pending, and in deployment
        // mode otherwise.
        MilsimRespawnPoint spawn = ResolveLocalSpawn(HasPendingDeployment);
        return spawn == null ? "NO TEAM SPAWN" : GetSpawnName(spawn);
    }

    internal static string GetLateJoinTicketStatus()
    {
        if (!MilsimRules.RespawnTokensEnabled)
            return "TICKETS DISABLED";
        MilsimTeam team = GetLocalTeam();
        if (team == MilsimTeam.Unassigned)
            return "CHOOSE A TEAM";
        int tokens = GetTeamTokens(team);
        // Gives the singular form only for exactly one: 1 gives "1 TICKET LEFT | COST 1", and 0
        // gives "0 TICKETS LEFT | COST 1".
        return $"{tokens} TICKET{(tokens == 1 ? "" : "S")} LEFT | COST 1";
    }

    internal static bool LoadoutSelectionAlertActive
    {
        get
        {
            // Each read calls ShouldShowPrompt, so the first read of a new message opens its
            // display window.
            return TryGetLoadoutSelectionAlert(out _);
        }
    }

    internal static string LoadoutSelectionAlertMessage
    {
        get
        {
            return TryGetLoadoutSelectionAlert(out string message) ? message : "";
        }
    }

    // True once any lobby activity exists while networked - a point or spawn was placed,
    // or someone picked a team. The onboarding prompts stay hidden until then, and the
    // pre-game damage-immunity notice is tied to the same moment.
    private static bool IsMatchBeingSetUp()
    {
        if (!FusionSyncModule.NetworkActive)
            return false;
        if (_points.Count > 0 || _respawns.Count > 0)
            return true;
        // Null roster entries are skipped. Any single player on a real team is enough to count as
        // setup.
        foreach (MilsimRosterEntry entry in _teams.Values)
        {
            if (entry != null && entry.Team != MilsimTeam.Unassigned)
                return true;
        }
        return false;
    }

    // Shows a prompt for a limited time after its message first appears, then hides it.
    // A changed message for the same key starts a fresh window.
    private static bool ShouldShowPrompt(string key, string message)
    {
        if (!_promptWindows.TryGetValue(key, out PromptWindow window))
        {
            window = new PromptWindow();
            _promptWindows[key] = window;
        }
        // Ordinal comparison means even a change of letter case counts as a new message and
        // restarts the window.
        if (!string.Equals(message, window.Message, System.StringComparison.Ordinal))
        {
            window.Message = message;
            // Several alerts share the "onboarding" key, so moving from step 1 to step 2 changes
            // the message and shows the new step for a full window.
            window.Until = GalriBexClock.Now + OnboardingPromptSeconds;
            return true;
        }
        // Inside the window: show it; outside: the player either got the point or
        // is ignoring the HUD, so stop showing it.
        return GalriBexClock.Now < window.Until;
    }

    // Clears the prompt windows so every prompt shows again.
    internal static void RearmOnboardingPrompts()
    {
        _promptWindows.Clear();
    }

    // Reports when a recently heard peer runs a different mod version than ours.
    // Only checked while the mod is enabled and networked.
    internal static bool TryGetVersionMismatchNotice(out string notice)
    {
        notice = "";
        if (!GalriBexRuntime.ModEnabled || !FusionSyncModule.NetworkActive)
            return false;

        string mine = CloudSync.ModAutoUpdateModule.InstalledVersion;
        string mineBase = NormalizeVersionForCompare(mine);
        // Skips the check when the local version is blank, exactly "0.0.0", or has no parsable
        // number, since there is nothing meaningful to compare against.
        if (string.IsNullOrWhiteSpace(mine) || mine == "0.0.0" || string.IsNullOrWhiteSpace(mineBase))
            return false;

        // A peer can show up more than once; keep the most recently heard record per key.
        Dictionary<string, FusionSyncPeer> freshPeers =
            new Dictionary<string, FusionSyncPeer>(StringComparer.Ordinal);
        foreach (FusionSyncPeer peer in FusionSyncModule.Peers)
        {
            // The local peer and peers not heard from reliably within the timeout are left out.
            if (peer == null || peer.IsLocal || !IsFreshVersionPeer(peer))
                continue;
            string peerKey = GetVersionPeerKey(peer);
            // A key seen twice keeps the record with the later reliable-seen time.
            if (!freshPeers.TryGetValue(peerKey, out FusionSyncPeer existing)
                || GetReliableVersionSeenTime(peer) > GetReliableVersionSeenTime(existing))
            {
                freshPeers[peerKey] = peer;
            }
        }

        string offenderName = null;
        int offenders = 0;
        foreach (FusionSyncPeer peer in freshPeers.Values)
        {
            string theirs = peer.ModVersion;
            string theirsBase = NormalizeVersionForCompare(theirs);
            // Peers reporting a blank or "unknown" version, or one with no parsable number, are
            // ignored. Versions are compared after normalizing, so "v1.2.0" and "1.2" count as the
            // same.
            if (string.IsNullOrWhiteSpace(theirs) || string.Equals(theirs, "unknown", System.StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrWhiteSpace(theirsBase)
                || string.Equals(theirsBase, mineBase, System.StringComparison.OrdinalIgnoreCase))
                continue;
            offenders++;
            // Only the first mismatching peer is named; with two or more, the notice gives just a
            // count.
            offenderName ??= peer.DisplayName + " (" + theirs + ")";
        }
        if (offenders == 0)
            return false;

        notice = offenders == 1
            ? $"<b>VERSION MISMATCH</b>  |  {offenderName.ToUpperInvariant()} vs {mine}" +
              "  |  THEY WILL NOT RECEIVE MATCH STATE"
            : $"<b>VERSION MISMATCH</b>  |  {offenders} PLAYERS ON A DIFFERENT BUILD" +
              "  |  THEY WILL NOT RECEIVE MATCH STATE";
        // The notice disappears after its window unless its text changes, for example when the
        // number of mismatching peers changes.
        return ShouldShowPrompt("version_mismatch", notice);
    }

    private static bool IsFreshVersionPeer(FusionSyncPeer peer)
    {
        float reliableSeen = GetReliableVersionSeenTime(peer);
        // A non-positive seen time means the peer was never heard from reliably.
        if (reliableSeen <= 0f)
            return false;
        // Only peers heard from reliably within the peer timeout (at least 30 seconds) count.
        float age = Mathf.Max(0f, GalriBexClock.Now - reliableSeen);
        return age <= Mathf.Max(30f, FusionSyncModule.PeerTimeout);
    }

    private static float GetReliableVersionSeenTime(FusionSyncPeer peer)
    {
        // A null peer and a negative seen time both read as 0, which IsFreshVersionPeer treats as
        // never heard.
        return peer == null ? 0f : Mathf.Max(peer.ReliableLastSeenTime, 0f);
    }

    private static string GetVersionPeerKey(FusionSyncPeer peer)
    {
        // Prefers the small id, then the platform id, then the display name. The prefixes keep the
        // three from colliding, so small id 5 and platform id 5 become "s:5" and "p:5".
        if (peer.SmallId != 0)
            return "s:" + peer.SmallId;
        if (peer.PlatformId != 0)
            return "p:" + peer.PlatformId;
        return "n:" + peer.DisplayName;
    }

    /// <summary>
    /// Reduces a version string to dot-joined integers with trailing zeros removed. Example:
    /// "v1.4.0-beta" loses the "v", parses as 1, 4 and 0 (the "-" ends parsing), drops the trailing
    /// 0, and returns "1.4".
    /// </summary>
    private static string NormalizeVersionForCompare(string version)
    {
        if (string.IsNullOrWhiteSpace(version))
            return "";

        string text = version.Trim();
        // The length check keeps a lone "v" as it is; the digit scan below then finds no digit and
        // returns "".
        if (text.Length > 1 && (text[0] == 'v' || text[0] == 'V'))
            text = text.Substring(1).TrimStart();

        int start = 0;
        // Skips leading non-digits, so "build 2.3" is read as "2.3".
        while (start < text.Length && (text[start] < '0' || text[start] > '9'))
            start++;
        if (start >= text.Length)
            return "";

        text = text.Substring(start);
        List<int> parts = new List<int>(4);
        int current = 0;
        bool haveDigit = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c >= '0' && c <= '9')
            {
                haveDigit = true;
                current = current * 10 + (c - '0');
                continue;
            }
            // A dot closes a number only when digits came before it.
            if (c == '.' && haveDigit)
            {
                parts.Add(current);
                current = 0;
                haveDigit = false;
                continue;
            }
            // A character other than a digit or dot, met right after a dot, ends parsing. So
            // "1..2" yields just "1".
            if (!haveDigit)
                break;
            // Any other character after digits closes the current number and stops, which drops
            // suffixes such as "-beta" or "+abc".
            parts.Add(current);
            haveDigit = false;
            break;
        }
        if (haveDigit)
            parts.Add(current);
        // Trailing zeros are stripped but one part is always kept, so "1.10.0" becomes "1.10" and
        // "0.0" becomes "0".
        while (parts.Count > 1 && parts[parts.Count - 1] == 0)
            parts.RemoveAt(parts.Count - 1);
        return parts.Count == 0 ? "" : string.Join(".", parts);
    }

    // Tells players in a lobby being set up that damage is off until the match starts.
    internal static bool TryGetPregameImmunityNotice(out string notice)
    {
        notice = "";
        // Shown only while pre-game immunity is on and the lobby shows setup activity. It has its
        // own "immunity" key, so its window runs apart from the onboarding steps.
        if (!PregameDamageImmunityActive || !IsMatchBeingSetUp())
            return false;
        notice = "<b>NO DAMAGE UNTIL THE MATCH STARTS</b>  |  LOBBY SETUP";
        return ShouldShowPrompt("immunity", notice);
    }

    private static bool TryGetLoadoutSelectionAlert(out string message)
    {
        message = "";
        // No onboarding once a session is running or a late join is pending, since those flows
        // carry their own guidance.
        if (!GalriBexRuntime.ModEnabled || SessionActive || LateJoinPending)
            return false;
        // Keeps a solo boot from nagging about a team and loadout nobody has to pick yet;
        // the prompt appears once someone has actually set a lobby up.
        if (!IsMatchBeingSetUp())
            return false;

        MilsimTeam team = GetLocalTeam();
        if (team == MilsimTeam.Unassigned)
        {
            message = "<b>STEP 1 OF 3  -  CHOOSE A TEAM</b>  |  MENU BUTTON / GALRIBEX / GAME SETUP";
            return ShouldShowPrompt("onboarding", message);
        }

        string loadout = GetLocalLoadoutName();
        if (string.IsNullOrWhiteSpace(loadout))
        {
            message = "<b>STEP 2 OF 3  -  PICK A LOADOUT</b>  |  MENU BUTTON / GALRIBEX / GAME SETUP";
            return ShouldShowPrompt("onboarding", message);
        }
        // A kit with no items is treated like having no loadout and sends the player back to step
        // 2.
        if (MilsimLoadouts.GetPresetItemCount(loadout, team) <= 0)
        {
            message = "<b>STEP 2 OF 3  -  PICK A LOADOUT</b>  |  CURRENT KIT HAS NO ITEMS  |  MENU BUTTON / GALRIBEX / GAME SETUP";
            return ShouldShowPrompt("onboarding", message);
        }
        if (!CanUseLoadout(GetLocalId(), team, loadout, out string denial))
        {
            // The denial text from CanUseLoadout is shown in upper case after the step label.
            message = "<b>STEP 2 OF 3  -  PICK A DIFFERENT LOADOUT</b>  |  " + denial.ToUpperInvariant();
            return ShouldShowPrompt("onboarding", message);
        }

        // With team and kit both valid there is no loadout alert; the ready-up alert covers step 3
        // instead.
        return false;
    }

    internal static bool ReadyUpAlertActive
    {
        get
        {
            return TryGetReadyUpAlert(out _);
        }
    }

    internal static string ReadyUpAlertMessage
    {
        get
        {
            return TryGetReadyUpAlert(out string message) ? message : "";
        }
    }

    /// <summary>
    /// Its guards are the exact opposite of every failure case in TryGetLoadoutSelectionAlert, so
    /// for a given state at most one of the two produces a message. It also stays silent once the
    /// local player is ready.
    /// </summary>
    private static bool TryGetReadyUpAlert(out string message)
    {
        message = "";
        if (!GalriBexRuntime.ModEnabled || SessionActive || LateJoinPending)
            return false;
        if (!IsMatchBeingSetUp())
            return false;
        if (IsLocalReady())
            return false;

        MilsimTeam team = GetLocalTeam();
        if (team == MilsimTeam.Unassigned)
            return false;
        string loadout = GetLocalLoadoutName();
        if (string.IsNullOrWhiteSpace(loadout))
            return false;
        if (MilsimLoadouts.GetPresetItemCount(loadout, team) <= 0)
            return false;
        if (!CanUseLoadout(GetLocalId(), team, loadout, out _))
            return false;

        message = "<b>STEP 3 OF 3  -  PRESS READY UP</b>  |  TEAM AND KIT ARE SET  |  MENU BUTTON / GALRIBEX / GAME SETUP";
        // Shares the "onboarding" key, so reaching step 3 changes the message and opens a new
        // window.
        return ShouldShowPrompt("onboarding", message);
    }

    // Counts ready players among those on a team while a lobby is being set up.
    internal static bool TryGetLobbyReadinessSummary(out string summary)
    {
        summary = "";
        if (!GalriBexRuntime.ModEnabled || SessionActive || LateJoinPending)
            return false;
        if (!IsMatchBeingSetUp())
            return false;

        int assigned = 0;
        int ready = 0;
        // Only entries on a team count, so unassigned players never hold back the "ALL READY"
        // line.
        foreach (MilsimRosterEntry entry in _teams.Values)
        {
            if (entry == null || entry.Team == MilsimTeam.Unassigned)
                continue;
            assigned++;
            if (entry.IsReady)
                ready++;
        }
        if (assigned == 0)
            return false;

        int waiting = assigned - ready;
        // Example: 3 assigned with 1 ready gives "1/3 READY - WAITING ON 2 PLAYER(S)". With all 3
        // ready it gives "ALL 3 PLAYER(S) READY - HOST CAN START".
        summary = waiting <= 0
            ? $"ALL {ready} PLAYER(S) READY  -  HOST CAN START"
            : $"{ready}/{assigned} READY  -  WAITING ON {waiting} PLAYER(S)";
        return ShouldShowPrompt("readiness", summary);
    }

    private static bool CanAffordLateJoinTicket(MilsimTeam team, out string result)
    {
        // With respawn tokens off, a ticket is never needed.
        if (!MilsimRules.RespawnTokensEnabled)
        {
            result = "Ready";
            return true;
        }
        if (team == MilsimTeam.Unassigned)
        {
            result = "Choose a team first";
            return false;
        }
        // Only checks that the team has at least one token; nothing is deducted here.
        if (GetTeamTokens(team) <= 0)
        {
            result = team.DisplayName() + " has no deployment tickets";
            return false;
        }
        result = "Ready";
        return true;
    }

    internal static bool SetSquadLeader(MilsimRosterEntry target, out string result)
    {
        if (target != null && !CheckPlayerAdmission(target.PlatformId, out result))
            return false;
        if (target == null || target.PlatformId == 0)
        {
            result = "No player selected";
            return false;
        }

        // The host applies the change at once. Server-setup editors and the target team's current
        // squad leader both send request 3, but with different result text.
        if (CanManage)
            return SetSquadLeaderInternal(target.PlatformId, target.Name, out result);

        if (CanEditServerSetup)
        {
            FusionSyncCompat.SendMilsimRequest(3,
                target.PlatformId, target.Name, 0, 0, "");
            result = "Squad leadership change sent to host for " + target.Name;
            return true;
        }

        // Leadership can be handed on only within the team the target is on, and only by that
        // team's current leader.
        if (IsLocalSquadLeaderOf(GetTeam(target.PlatformId)))
        {
            FusionSyncCompat.SendMilsimRequest(3,
                target.PlatformId, target.Name, 0, 0, "");
            result = "Transferring squad leadership to " + target.Name;
            return true;
        }

        result = "Only the host or current squad leader can transfer leadership";
        return false;
    }

    internal static bool SetLoadout(MilsimRosterEntry target, string loadoutName, out string result)
    {
        if (target != null && !CheckPlayerAdmission(target.PlatformId, out result))
            return false;
        if (target == null || target.PlatformId == 0)
        {
            result = "No player selected";
            return false;
        }

        // Availability is checked against the team stored on the passed entry.
        if (!MilsimLoadouts.IsPresetAvailable(loadoutName, target.Team))
        {
            result = loadoutName + " is not available to " + target.Team.DisplayName();
            return false;
        }
        if (!CanUseLoadout(target.PlatformId, target.Team, loadoutName, out result))
            return false;
        if (CanManage)
        {
            SetLoadoutInternal(target.PlatformId, target.Name, loadoutName);
            result = target.Name + " -> loadout " + loadoutName;
            return true;
        }

        if (CanEditServerSetup)
        {
            FusionSyncCompat.SendMilsimRequest(4,
                target.PlatformId, target.Name, 0, 0, loadoutName);
            result = "Loadout change sent to host for " + target.Name;
            return true;
        }

        // A squad leader may ask for loadouts only for players on their own team.
        if (IsLocalSquadLeaderOf(GetTeam(target.PlatformId)))
        {
            FusionSyncCompat.SendMilsimRequest(4,
                target.PlatformId, target.Name, 0, 0, loadoutName);
            result = "Requested loadout " + loadoutName + " for " + target.Name;
            return true;
        }

        result = "Only the host or their squad leader can set loadouts";
        return false;
    }

    internal static bool AutoAssignTeams(out string result)
    {
        if (!CanManage)
        {
            result = "Only the lobby host can assign teams";
            return false;
        }

        // Sorting by name makes the order of assignment repeatable for the same roster.
        List<MilsimRosterEntry> players = GetRoster()
            .Where(r => r.PlatformId != 0)
            .OrderBy(r => r.Name)
            .ToList();
        MilsimTeam[] activeTeams = MilsimFactions.ActiveTeams.ToArray();
        if (activeTeams.Length == 0)
        {
            result = "No active factions to assign players to";
            return false;
        }

        // The dictionary has keys 1 and 2 only, so GetSide must return 1 or 2 for every active
        // team; any other value would throw KeyNotFoundException.
        Dictionary<MilsimTeam, int> counts = activeTeams
            .ToDictionary(team => team, _ => 0);
        Dictionary<int, int> sideCounts = new Dictionary<int, int>
        {
            [1] = 0,
            [2] = 0
        };
        int assigned = 0;
        int unassigned = 0;
        foreach (MilsimRosterEntry player in players)
        {
            // Teams with a limit of zero or less are uncapped. Among the teams with room, the one
            // on the emptier side wins, and ties go to the emptier team. Example with A on side 1
            // and B on side 2, no caps: the first player goes to A (stable sort keeps list order),
            // the second to B, and the third to A.
            List<MilsimTeam> candidates = activeTeams
                .Where(team =>
                {
                    int limit = MilsimFactions.GetTeamLimit(team);
                    return limit <= 0 || counts[team] < limit;
                })
                .OrderBy(team => sideCounts[MilsimFactions.GetSide(team)])
                .ThenBy(team => counts[team])
                .ToList();
            if (candidates.Count == 0)
            {
                // A player who fits nowhere is moved off any team they held before, not left where
                // they were.
                SetTeamInternal(player.PlatformId, player.Name, MilsimTeam.Unassigned);
                unassigned++;
                continue;
            }
            MilsimTeam chosen = candidates[0];
            SetTeamInternal(player.PlatformId, player.Name, chosen);
            counts[chosen]++;
            sideCounts[MilsimFactions.GetSide(chosen)]++;
            assigned++;
        }

        // The text always names sides 1 and 2, whatever the active factions are.
        result = $"Balanced {assigned} player(s) across {MilsimFactions.GetSideDisplayName(1, true)} vs {MilsimFactions.GetSideDisplayName(2, true)}";
        if (unassigned > 0)
            result += $" | {unassigned} unassigned because team caps are full";
        DiagnosticsTelemetry.Event("milsim", "teams_auto_assigned", "info", result);
        return true;
    }

    /// <summary>
    /// Returns the existing entry or creates a blank unassigned one. A blank name never overwrites
    /// a stored name.
    /// </summary>
    private static MilsimRosterEntry EnsureEntry(ulong platformId, string name)
    {
        if (!_teams.TryGetValue(platformId, out var entry))
        {
            entry = new MilsimRosterEntry
            {
                PlatformId = platformId,
                Team = MilsimTeam.Unassigned,
                IsSquadLeader = false,
                LoadoutName = "",
                IsReady = false
            };
            _teams[platformId] = entry;
        }

        if (!string.IsNullOrWhiteSpace(name))
            entry.Name = name;
        return entry;
    }

    private static void SetTeamInternal(ulong platformId, string name,
        MilsimTeam team)
    {
        // A zero id, or a player GalriBexInstallModule does not allow to take part, is ignored
        // without any change or telemetry.
        if (platformId == 0 || !GalriBexInstallModule.CanParticipate(platformId))
            return;

        MilsimRosterEntry entry = EnsureEntry(platformId, name);
        MilsimTeam oldTeam = entry.Team;
        // Every reset below runs only on a real team change; assigning the same team leaves
        // loadout, ready state and leadership as they were.
        if (entry.Team != team)
        {
            // Any deployment admitted under the old team is finished before the player moves.
            if (Admissions.TryGetValue(platformId, out Admission admission))
                FinishDeployment(platformId, admission.Token, false, true);
            if (platformId == GetLocalId())
                CancelPendingLateJoinDeployment("team_changed");
            _vehicleRequests.RemoveAll(request =>
                request != null && request.RequesterPlatformId == platformId);
            _teamJoinRequests.RemoveAll(request =>
                request != null && request.RequesterPlatformId == platformId);
            entry.Team = team;
            // Leadership is cleared before EnsureTeamHasLeader runs, so a departing leader's old
            // team gets a new leader.
            entry.IsSquadLeader = false;
            entry.LoadoutName = "";
            entry.IsReady = false;
            entry.DeployToken = 0;
            // Drops this player's rally reservations and map markers, which belonged to the old
            // team.
            foreach (MilsimRespawnPoint rally in _respawns.Where(r => r.IsRally))
                rally.RallyReservations.Remove(platformId);
            _mapMarkers.RemoveAll(m => m.OwnerPlatformId == platformId);
            if (SessionActive && team != MilsimTeam.Unassigned)
                _hostLateJoiners.Add(platformId);
            if (platformId == GetLocalId())
                InvalidateLocalAffiliation();
            EnsureTeamHasLeader(oldTeam);
            EnsureTeamHasLeader(team);
        }
        // The assignment time, affiliation record and telemetry are updated on every call, even
        // when the team did not change.
        entry.HostAssignedAt = GalriBexClock.Now;
        if (SessionActive && team != MilsimTeam.Unassigned
            && oldTeam == MilsimTeam.Unassigned
            && platformId != GetLocalId())
        {
            _hostLateJoiners.Add(platformId);
        }
        MatchRecordModule.RecordAffiliation(platformId, team);
        DiagnosticsTelemetry.Event("milsim", "team_assigned", "info",
            entry.Name + " -> " + team.DisplayName());
        MarkDirty();
    }

    private static bool SetSquadLeaderInternal(ulong platformId, string name,
        out string result)
    {
        // Admission is checked before the zero-id check.
        if (!CheckPlayerAdmission(platformId, out result))
            return false;
        if (platformId == 0)
        {
            result = "Player identity unavailable";
            return false;
        }

        MilsimRosterEntry entry = EnsureEntry(platformId, name);
        if (entry.Team == MilsimTeam.Unassigned)
        {
            result = "Assign the player to a team first";
            return false;
        }

        // Each teammate's flag is set to whether it is the target, so afterwards the target is the
        // only entry on that team marked as leader.
        foreach (MilsimRosterEntry teammate in _teams.Values.Where(teammate =>
            teammate.Team == entry.Team))
            teammate.IsSquadLeader = teammate.PlatformId == platformId;

        DiagnosticsTelemetry.Event("milsim", "squad_leader_assigned", "info",
            entry.Name + " -> " + entry.Team.DisplayName());
        MarkDirty();
        result = $"{entry.Name} is now squad leader";
        return true;
    }
}
