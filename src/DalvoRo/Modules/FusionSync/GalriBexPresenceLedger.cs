/*
 * Tracks each connected player by small id on the host through a challenge handshake, then drives
 * kicks for players who fail it. Observe registers or replaces a player, and Verify accepts a
 * challenge response and records the observer token. While enforcing, Enforce rejects players
 * whose deadline has passed and sends kicks with increasing gaps. Remove, reached through
 * Reconcile, RemoveConnection or an identity change, records kicked unverified platforms as recent
 * failures for 120 time units, and a rejoining platform then gets a 3-unit deadline instead of 12.
 * Revision goes up on every change callers might mirror, and Emit and AdmissionChanged report
 * events and admission.
 */
using System.Collections.Generic;
using System.Linq;

namespace DalvoRo.Modules.FusionSync;

internal sealed class GalriBexPresenceLedger
{
    internal sealed class Entry
    {
        internal ulong PlatformId;
        internal byte SmallId;
        internal object Connection;
        internal string Username;
        internal string Version = "";
        internal int Protocol;
        /// <summary>
        /// A "N"-format Guid is 32 lowercase hex digits, so a fresh challenge always passes
        /// ValidToken.
        /// </summary>
        internal string Challenge = System.Guid.NewGuid().ToString("N");
        internal int KickAttempts, ChallengeAttempts;
        internal double FirstSeenAt, HandshakeReceivedAt, Deadline, NextKickAt, NextChallengeAt;
        internal bool RecentFailure, ChallengeSent, KickFailed;
        internal string LastKickResult = "", ObserverToken = "";
        internal InstallVerification State;
        internal System.Exception LastFailure;
    }

    private readonly int _protocol;
    private readonly string _version;

    internal GalriBexPresenceLedger(int protocol, string version)
    {
        _protocol = protocol;
        _version = version;
    }

    internal bool Enforcing { get; private set; }
    internal System.Action<string, Entry> Emit;
    internal System.Action<Entry, bool> AdmissionChanged;
    internal long Revision { get; private set; }
    internal readonly Dictionary<byte, Entry> Players = new();
    /// <summary>
    /// Maps a platform id to the time its recent-failure mark expires; expired marks are pruned in
    /// Observe.
    /// </summary>
    private readonly Dictionary<ulong, double> _recentFailures = new();

    internal void Reset()
    {
        Players.Clear();
        _recentFailures.Clear();
        Enforcing = false;
        Revision++;
    }

    /// <summary>
    /// Every entry that is not Verified, including Rejected and kick-failed ones, gets a fresh
    /// challenge, cleared counters and a deadline 12 units from now.
    /// </summary>
    internal void SetEnforcing(bool value, double now)
    {
        if (Enforcing == value) return;
        Enforcing = value;
        Revision++;
        foreach (var entry in Players.Values)
        {
            if (entry.State != InstallVerification.Verified)
            {
                entry.State = InstallVerification.Unverified;
                entry.Challenge = System.Guid.NewGuid().ToString("N");
                entry.ChallengeSent = false;
                entry.ChallengeAttempts = entry.KickAttempts = 0;
                entry.KickFailed = false; entry.LastFailure = null;
                entry.NextChallengeAt = 0;
                entry.ObserverToken = "";
                entry.LastKickResult = "";
                entry.Deadline = now + 12;
                // RecentFailure is kept when enforcement turns on, so a later Verify can still
                // emit the rejoin event.
                if (!value) entry.RecentFailure = false;
            }
            // With enforcement off, every player is reported as admitted; with it on, only
            // Verified players are.
            AdmissionChanged?.Invoke(entry, !value || entry.State == InstallVerification.Verified);
        }
        if (!value) _recentFailures.Clear();
    }

    internal Entry Observe(ulong platform, byte small, object connection, string name, double now)
    {
        // Returns null for a zero platform id or a null connection, so callers must handle a
        // missing entry.
        if (platform == 0 || connection == null) return null;
        if (Players.TryGetValue(small, out var entry))
        {
            if (entry.PlatformId == platform && entry.Connection == connection)
            {
                entry.Username = name; return entry;
            }
            // A different platform or connection on the same small id counts as a new identity,
            // and the old entry goes through Remove first.
            Remove(entry, now);
            Emit?.Invoke("galribex_identity_changed", entry);
        }
        foreach (var expired in _recentFailures.Where(x => x.Value <= now).Select(x => x.Key).ToArray()) _recentFailures.Remove(expired);
        bool recent = _recentFailures.ContainsKey(platform);
        entry = new Entry { PlatformId = platform, SmallId = small, Connection = connection, Username = name,
            FirstSeenAt = now, Deadline = now + (recent ? 3 : 12), RecentFailure = recent };
        Players[small] = entry;
        Revision++;
        if (Enforcing) AdmissionChanged?.Invoke(entry, false);
        return entry;
    }

    internal bool IsVerified(ulong platform, byte small, object connection)
        => Players.TryGetValue(small, out var e) && e.PlatformId == platform && e.Connection == connection && e.State == InstallVerification.Verified;

    internal bool RefreshObserver(ulong platform, byte small, object connection, string token)
    {
        // Only a Verified entry with a well-formed token can refresh it, and Revision moves only
        // when the token actually changes.
        if (!IsVerified(platform, small, connection) || !ValidToken(token)) return false;
        var entry = Players[small];
        if (entry.ObserverToken != token) { entry.ObserverToken = token; Revision++; }
        return true;
    }

    internal void Reconcile(System.Collections.Generic.ISet<byte> live, double now)
    {
        // Any entry whose small id is missing from the live set is removed, which can record
        // failures.
        foreach (var entry in Players.Values.Where(x => !live.Contains(x.SmallId)).ToArray()) Remove(entry, now);
    }

    internal void RemoveConnection(object connection, double now)
    {
        foreach (var entry in Players.Values.Where(x => x.Connection == connection).ToArray()) Remove(entry, now);
    }

    private void Remove(Entry entry, double now)
    {
        // An unverified player who had been kicked is marked as a recent failure, so a quick
        // rejoin gets the short deadline.
        if (entry.KickAttempts > 0) Emit?.Invoke("non_galribex_kick_confirmed", entry);
        if (entry.State != InstallVerification.Verified && entry.KickAttempts > 0) RememberFailure(entry.PlatformId, now);
        Players.Remove(entry.SmallId);
        Revision++;
    }

    private void RememberFailure(ulong platform, double now)
    {
        // When 256 platforms are already marked, adding a new one evicts the mark with the
        // earliest expiry; refreshing an existing platform evicts nothing.
        if (_recentFailures.Count >= 256 && !_recentFailures.ContainsKey(platform))
            _recentFailures.Remove(_recentFailures.OrderBy(x => x.Value).First().Key);
        _recentFailures[platform] = now + 120;
    }

    /// <summary>
    /// Only lowercase hex digits are accepted, so an uppercase token is refused.
    /// </summary>
    internal static bool ValidToken(string token) => token != null && token.Length == 32 && token.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    internal bool Verify(ulong platform, byte small, object connection, string challenge, int protocol, string version, double now, string observerToken)
    {
        // ChallengeSent must have been set elsewhere before a response counts, and a Rejected
        // entry can never recover through Verify.
        if (!Players.TryGetValue(small, out var entry) || entry.PlatformId != platform || connection != entry.Connection ||
            !entry.ChallengeSent || !ValidToken(challenge) || challenge != entry.Challenge || !ValidToken(observerToken) || entry.State == InstallVerification.Rejected) return false;
        // The deadline applies only before first verification, so a Verified player can answer
        // again later just to update the observer token.
        if (entry.State != InstallVerification.Verified && now >= entry.Deadline)
        {
            Reject(entry, "Verification deadline expired", now);
            return false;
        }
        if (protocol != _protocol || !string.Equals(version, _version, System.StringComparison.Ordinal))
        {
            // A mismatch rejects only a not-yet-verified entry; a Verified entry keeps its state
            // and the call simply returns false.
            if (entry.State != InstallVerification.Verified)
            {
                entry.Version = version ?? ""; entry.Protocol = protocol;
                Reject(entry, "Incompatible GalriBex protocol or version", now);
            }
            return false;
        }
        bool firstVerification = entry.State != InstallVerification.Verified, tokenChanged = entry.ObserverToken != observerToken;
        entry.Version = version; entry.Protocol = protocol; entry.HandshakeReceivedAt = now;
        entry.State = InstallVerification.Verified;
        entry.ObserverToken = observerToken;
        entry.NextKickAt = double.PositiveInfinity;
        entry.LastKickResult = "Verified current connection challenge";
        // A repeat verification with the same token leaves Revision unchanged.
        if (firstVerification || tokenChanged) Revision++;
        if (firstVerification)
        {
            Emit?.Invoke("galribex_handshake_received", entry);
            Emit?.Invoke("galribex_player_verified", entry);
            AdmissionChanged?.Invoke(entry, true);
        }
        if (entry.RecentFailure)
        {
            Emit?.Invoke("galribex_rejoin_verified", entry);
            entry.RecentFailure = false;
        }
        // Success clears the platform's failure mark, so its next join gets the normal 12-unit
        // deadline.
        _recentFailures.Remove(platform);
        return true;
    }

    private void Reject(Entry entry, string reason, double now)
    {
        entry.State = InstallVerification.Rejected;
        entry.LastKickResult = reason;
        // Setting NextKickAt to now makes the next Enforce pass kick at once, including the same
        // pass when Reject is called from Enforce.
        entry.NextKickAt = now;
        Revision++;
        RememberFailure(entry.PlatformId, now);
        Emit?.Invoke("galribex_handshake_rejected", entry);
        if (Enforcing) AdmissionChanged?.Invoke(entry, false);
    }

    internal void Enforce(double now, System.Func<Entry, string> kick)
    {
        if (!Enforcing) return;
        // Loops over a snapshot, so a callback that removes players does not break the
        // enumeration.
        foreach (var entry in Players.Values.ToArray())
        {
            // Kick-failed entries are skipped until they are removed or SetEnforcing resets them.
            if (entry.State == InstallVerification.Verified || entry.KickFailed) continue;
            if (entry.State == InstallVerification.Unverified)
            {
                if (now < entry.Deadline) continue;
                Reject(entry, "No compatible GalriBex challenge response", now);
                Emit?.Invoke("galribex_handshake_timeout", entry);
            }
            if (now < entry.NextKickAt) continue;
            // Example: rejected at t, kicks go out at t, t+2 and t+6, and at t+10 the entry is
            // marked kick-failed with no further attempts.
            if (entry.KickAttempts >= 3)
            {
                entry.KickFailed = true;
                Revision++;
                entry.LastKickResult = "Player remains in complete roster after 3 kick requests: " + entry.LastKickResult;
                Emit?.Invoke("non_galribex_kick_failed", entry);
                continue;
            }
            entry.KickAttempts++;
            entry.LastFailure = null;
            // A throwing kick callback still counts as an attempt, with the exception stored for
            // reporting.
            try { entry.LastKickResult = kick(entry); } catch (System.Exception ex) { entry.LastFailure = ex; entry.LastKickResult = "Kick API failed"; }
            entry.NextKickAt = now + (entry.KickAttempts == 1 ? 2 : 4);
            Emit?.Invoke("non_galribex_kick_requested", entry);
        }
    }

    /// <summary>
    /// Rejected players that are also kick-failed appear only in the removal-failed count.
    /// </summary>
    internal string Summary =>
        $"{Players.Values.Count(x => x.State == InstallVerification.Verified)} verified | " +
        $"{Players.Values.Count(x => x.State == InstallVerification.Unverified)} unverified | " +
        $"{Players.Values.Count(x => x.State == InstallVerification.Rejected && !x.KickFailed)} rejected | " +
        $"{Players.Values.Count(x => x.KickFailed)} removal failed";
}
