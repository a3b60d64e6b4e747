/*
 * Keeps a client-side copy of the host's per-player admission results, keyed by small id and tied
 * to the live connection object seen when each packet was applied. Apply takes a packet only if it
 * carries the current observer token and a strictly newer revision, then replaces the whole map.
 * Items whose live identity is not known yet wait in the unresolved list until RetryUnresolved can
 * match them. RotateObserverToken and Reset issue a new token and set the revision back to -1, so
 * packets under the old token are refused.
 */
using System.Collections.Generic;
using System.Linq;

namespace DalvoRo.Modules.FusionSync;

// Bounded client copy of host-confirmed remote posture. The token and revision
// prevent stale packets from retroactively revoking or upgrading membership.
internal sealed class GalriBexAdmissionView
{
    internal string ObserverToken { get; private set; } = System.Guid.NewGuid().ToString("N");
    /// <summary>
    /// Starts at -1 so that a first packet with revision 0 or higher passes the strictly-greater
    /// check.
    /// </summary>
    internal long Revision { get; private set; } = -1;
    private readonly Dictionary<byte, (ulong Platform, object Connection, InstallVerification State)> _players = new();
    private readonly List<Item> _unresolved = new();
    internal int UnresolvedCount => _unresolved.Count;

    internal void Reset()
    {
        _players.Clear();
        _unresolved.Clear();
        ObserverToken = System.Guid.NewGuid().ToString("N");
        Revision = -1;
    }

    internal void RemoveConnection(object connection)
    {
        // Keys are copied with ToArray first because removing from a dictionary while enumerating
        // it throws.
        foreach (var key in _players.Where(x => x.Value.Item2 == connection).Select(x => x.Key).ToArray()) _players.Remove(key);
    }

    internal void RotateObserverToken(System.Func<byte, (ulong Platform, object Connection)> live)
    {
        // Entries survive a rotation only if the live platform id and connection for their small
        // id still match, compared by reference.
        foreach (var entry in _players.ToArray())
        {
            var current = live(entry.Key);
            if (current.Platform != entry.Value.Platform || current.Connection != entry.Value.Connection) _players.Remove(entry.Key);
        }
        _unresolved.Clear();
        ObserverToken = System.Guid.NewGuid().ToString("N");
        Revision = -1;
    }

    internal bool Apply(string observerToken, long revision, IReadOnlyList<Item> items,
        System.Func<byte, (ulong Platform, object Connection)> live)
    {
        // An equal revision is refused as well as an older one; the 256 cap matches the number of
        // distinct byte small ids.
        if (observerToken != ObserverToken || revision <= Revision || items == null || items.Count > 256) return false;
        // Results go into new collections, so an invalid item returns false and leaves the current
        // state untouched.
        var next = new Dictionary<byte, (ulong Platform, object Connection, InstallVerification State)>();
        var unresolved = new List<Item>();
        foreach (var item in items)
        {
            // A zero platform id, a state whose numeric value is above 2, or a repeated small id
            // rejects the whole packet.
            if (item.PlatformId == 0 || (byte)item.State > 2 || next.ContainsKey(item.SmallId)) return false;
            var current = live(item.SmallId);
            if (current.Connection == null || current.Platform == 0) { unresolved.Add(item); continue; }
            // An item whose small id now belongs to a different platform id is dropped without
            // error.
            if (current.Platform == item.PlatformId) next.Add(item.SmallId, (item.PlatformId, current.Connection, item.State));
        }
        // The map is replaced wholesale, so players missing from the packet lose their admission.
        _players.Clear();
        foreach (var entry in next) _players.Add(entry.Key, entry.Value);
        _unresolved.Clear(); _unresolved.AddRange(unresolved);
        Revision = revision;
        return true;
    }

    internal bool RetryUnresolved(System.Func<byte, (ulong Platform, object Connection)> live)
    {
        if (_unresolved.Count == 0) return false;
        bool changed = false;
        // Walking backwards lets RemoveAt run without shifting the items not yet visited; resolved
        // items leave the list whether or not they match.
        for (int i = _unresolved.Count - 1; i >= 0; i--)
        {
            var item = _unresolved[i];
            var current = live(item.SmallId);
            if (current.Connection == null || current.Platform == 0) continue;
            _unresolved.RemoveAt(i);
            // Does not overwrite an entry that a later Apply already set; returns true only when
            // something was added.
            if (current.Platform == item.PlatformId && !_players.ContainsKey(item.SmallId))
            {
                _players.Add(item.SmallId, (item.PlatformId, current.Connection, item.State));
                changed = true;
            }
        }
        return changed;
    }

    internal bool IsVerified(ulong platform, byte small, object connection)
        => _players.TryGetValue(small, out var entry) && entry.Platform == platform &&
           entry.Connection == connection && entry.State == InstallVerification.Verified;

    internal readonly struct Item
    {
        internal readonly ulong PlatformId;
        internal readonly byte SmallId;
        internal readonly InstallVerification State;

        internal Item(ulong platformId, byte smallId, InstallVerification state)
        {
            PlatformId = platformId; SmallId = smallId; State = state;
        }
    }
}
