/*
 * Evaluate classifies a kill report. A rejection is tallied by reason. An accepted report stores
 * its event id and raises both accepted counters. NoteDropped adds reasons found before a report
 * reached Evaluate. BeginSession clears only the per-session figures, and Summary formats them.
 */
namespace GalriBex.UI.Core.Statistics;

using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// Ordered pipeline for local kill confirmation: gate, then event identity, then
/// local attribution, then deduplication.
/// </summary>
public sealed class KillConfirmationLedger
{
    /// <summary>
    /// At this size the whole set is cleared before the next id is added, so an id accepted before
    /// the clear can be accepted again.
    /// </summary>
    public const int MaxRememberedEvents = 512;

    private readonly HashSet<string> _seenEventIds = new(StringComparer.Ordinal);
    private readonly Dictionary<StatisticsIgnoreReason, int> _ignored = new();

    public int AcceptedThisSession { get; private set; }
    public int AcceptedTotal { get; private set; }
    public int RememberedEventCount => _seenEventIds.Count;

    /// <summary>
    /// The live dictionary is exposed, so it reflects later tallies and resets.
    /// </summary>
    public IReadOnlyDictionary<StatisticsIgnoreReason, int> IgnoredThisSession => _ignored;

    public int IgnoredCount(StatisticsIgnoreReason reason)
    {
        return _ignored.TryGetValue(reason, out int count) ? count : 0;
    }

    public StatisticsIgnoreReason Evaluate(
        in StatisticsGate gate,
        string? eventId,
        ulong killerPlatformId,
        ulong victimPlatformId,
        ulong localPlatformId)
    {
        StatisticsIgnoreReason reason = Classify(gate, eventId, killerPlatformId, victimPlatformId, localPlatformId);
        if (reason != StatisticsIgnoreReason.None)
        {
            Tally(reason);
            return reason;
        }

        // The id cannot be null here, since Classify returns MissingEventId for a null or blank
        // id.
        Remember(eventId!);
        AcceptedThisSession++;
        AcceptedTotal++;
        return StatisticsIgnoreReason.None;
    }

    /// <summary>Notes why a raw report arrived but never reached this ledger's tally.</summary>
    public void NoteDropped(StatisticsIgnoreReason reason)
    {
        // None is skipped so it never appears in the tally.
        if (reason != StatisticsIgnoreReason.None)
            Tally(reason);
    }

    /// <summary>
    /// Starts a fresh session tally. Total and remembered events are left untouched.
    /// </summary>
    public void BeginSession()
    {
        // Total and remembered ids survive, so a duplicate is still rejected across sessions.
        _ignored.Clear();
        AcceptedThisSession = 0;
    }

    /// <summary>Compact session summary for diagnostics, e.g. "confirmed 3 | ignored duplicate_kill_event=2".</summary>
    public string Summary()
    {
        StringBuilder sb = new();
        // E.g. 2 accepted and 1 self-kill give "confirmed 2 | ignored self_kill=1". Reasons follow
        // the dictionary's enumeration order.
        sb.Append("confirmed ").Append(AcceptedThisSession);
        if (_ignored.Count > 0)
        {
            sb.Append(" | ignored");
            foreach (KeyValuePair<StatisticsIgnoreReason, int> entry in _ignored)
            {
                if (entry.Value > 0)
                    sb.Append(' ').Append(StatisticsEligibility.Token(entry.Key)).Append('=').Append(entry.Value);
            }
        }

        return sb.ToString();
    }

    private StatisticsIgnoreReason Classify(
        in StatisticsGate gate,
        string? eventId,
        ulong killerPlatformId,
        ulong victimPlatformId,
        ulong localPlatformId)
    {
        // The gate runs first, so a disabled mod reports ModDisabled even when other fields are
        // missing.
        StatisticsIgnoreReason gateReason = StatisticsEligibility.EvaluateKillConfirmation(gate);
        if (gateReason != StatisticsIgnoreReason.None)
            return gateReason;

        if (string.IsNullOrWhiteSpace(eventId))
            return StatisticsIgnoreReason.MissingEventId;

        if (localPlatformId == 0)
            return StatisticsIgnoreReason.MissingLocalPlatformId;
        if (victimPlatformId == 0)
            return StatisticsIgnoreReason.MissingVictimId;
        // A killer other than the local id is rejected whatever the victim is. Killer, victim and
        // local all equal gives SelfKill.
        if (killerPlatformId != localPlatformId)
            return StatisticsIgnoreReason.NotAddressedToLocal;
        if (victimPlatformId == localPlatformId)
            return StatisticsIgnoreReason.SelfKill;

        // Duplicates are checked last, so only otherwise eligible reports count as DuplicateEvent.
        if (_seenEventIds.Contains(eventId!))
            return StatisticsIgnoreReason.DuplicateEvent;

        return StatisticsIgnoreReason.None;
    }

    private void Remember(string eventId)
    {
        if (_seenEventIds.Count >= MaxRememberedEvents)
            _seenEventIds.Clear();
        _seenEventIds.Add(eventId);
    }

    private void Tally(StatisticsIgnoreReason reason)
    {
        _ignored.TryGetValue(reason, out int count);
        _ignored[reason] = count + 1;
    }
}
