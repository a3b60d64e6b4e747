namespace GalriBex.UI.Core.Statistics;

/// <summary>Point-in-time facts the eligibility evaluation reads.</summary>
public readonly struct StatisticsGate
{
    public readonly bool ModEnabled;
    public readonly bool SessionActive;
    public readonly bool TeamAssigned;

    /// <summary>
    /// Seconds since the session ended, or a negative value when no end has been recorded.
    /// </summary>
    public readonly float SecondsSinceSessionEnd;

    /// <summary>Whether an assignment existed when that session closed.</summary>
    public readonly bool TeamAssignedAtSessionEnd;

    /// <summary>
    /// The defaults record no session end and no team at close, so a gate built from three
    /// arguments never gets the post-session grace.
    /// </summary>
    public StatisticsGate(
        bool modEnabled,
        bool sessionActive,
        bool teamAssigned,
        float secondsSinceSessionEnd = -1f,
        bool teamAssignedAtSessionEnd = false)
    {
        ModEnabled = modEnabled;
        SessionActive = sessionActive;
        TeamAssigned = teamAssigned;
        SecondsSinceSessionEnd = secondsSinceSessionEnd;
        TeamAssignedAtSessionEnd = teamAssignedAtSessionEnd;
    }
}

/// <summary>
/// Pure eligibility rules, kept free of Unity and LabFusion.
/// </summary>
public static class StatisticsEligibility
{
    /// <summary>Late-arriving kills still count within this window after a session ends.</summary>
    public const float SessionEndGraceSeconds = 8f;

    /// <summary>
    /// The first failing check decides the reason: mod, then session, then team.
    /// </summary>
    public static StatisticsIgnoreReason Evaluate(in StatisticsGate gate)
    {
        if (!gate.ModEnabled)
            return StatisticsIgnoreReason.ModDisabled;
        if (!gate.SessionActive)
            return StatisticsIgnoreReason.SessionInactive;
        if (!gate.TeamAssigned)
            return StatisticsIgnoreReason.Unassigned;
        return StatisticsIgnoreReason.None;
    }

    /// <summary>
    /// Eligibility for confirming a kill, which unlike <see cref="Evaluate"/> tolerates the
    /// short window after a session ends.
    /// </summary>
    public static StatisticsIgnoreReason EvaluateKillConfirmation(in StatisticsGate gate)
    {
        if (!gate.ModEnabled)
            return StatisticsIgnoreReason.ModDisabled;
        // During an active session only the current assignment matters; the values captured at
        // session end are ignored.
        if (gate.SessionActive)
            return gate.TeamAssigned ? StatisticsIgnoreReason.None : StatisticsIgnoreReason.Unassigned;

        // Inclusive window from 0 to 8 s. A negative value means no end was recorded, and NaN
        // fails both comparisons; either gives SessionInactive.
        bool withinGrace = gate.SecondsSinceSessionEnd >= 0f
                        && gate.SecondsSinceSessionEnd <= SessionEndGraceSeconds;
        if (!withinGrace)
            return StatisticsIgnoreReason.SessionInactive;
        // After the end, the assignment captured at close is used instead of TeamAssigned.
        if (!gate.TeamAssignedAtSessionEnd)
            return StatisticsIgnoreReason.Unassigned;
        return StatisticsIgnoreReason.None;
    }

    /// <summary>Short machine token for logs and the statistics trace.</summary>
    public static string Token(StatisticsIgnoreReason reason) => reason switch
    {
        StatisticsIgnoreReason.None => "none",
        StatisticsIgnoreReason.ModDisabled => "mod_disabled",
        StatisticsIgnoreReason.SessionInactive => "session_inactive",
        StatisticsIgnoreReason.Unassigned => "unassigned",
        StatisticsIgnoreReason.MissingEventId => "missing_event_id",
        StatisticsIgnoreReason.MissingLocalPlatformId => "missing_platform_id",
        StatisticsIgnoreReason.NotAddressedToLocal => "not_addressed_to_local",
        StatisticsIgnoreReason.SelfKill => "self_kill",
        StatisticsIgnoreReason.DuplicateEvent => "duplicate_kill_event",
        StatisticsIgnoreReason.ProtocolMismatch => "protocol_mismatch",
        StatisticsIgnoreReason.UnresolvedSender => "unresolved_sender",
        StatisticsIgnoreReason.MissingVictimId => "missing_victim_id",
        StatisticsIgnoreReason.StalePeer => "stale_peer",
        _ => reason.ToString().ToLowerInvariant(),
    };
}
