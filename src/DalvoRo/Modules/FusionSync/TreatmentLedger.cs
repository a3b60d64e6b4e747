/*
 * Tracks treatment requests keyed by request id, caregiver, target, treatment and region, in two
 * separate flows. AddPending and Consume hold short-lived pending entries. Begin and Complete
 * deduplicate: Begin reserves a key and raises the caregiver's highest accepted request id,
 * Complete stores the outcome, and a repeated Begin returns that stored outcome. AddPending,
 * Consume and Begin each call Expire first with the caller's clock.
 */
using System;
using System.Collections.Generic;

namespace DalvoRo.Modules.FusionSync
{
    internal sealed class TreatmentLedger
    {
        /// <summary>
        /// Keys compare by value over all five fields, so the same request id with a different
        /// region is a separate entry.
        /// </summary>
        internal readonly record struct Key(long RequestId, ulong Caregiver, ulong Target, string Treatment, string Region);
        internal readonly record struct Result(bool Accepted, string Message);
        internal const int Capacity = 128;
        internal const double PendingSeconds = 30;
        internal const double RetentionSeconds = 120;

        readonly Dictionary<Key, double> _pending = new Dictionary<Key, double>();
        /// <summary>
        /// A null Result means Begin accepted the key but Complete has not run yet; Complete
        /// rewrites Created, so retention counts from completion.
        /// </summary>
        readonly Dictionary<Key, (double Created, Result? Result)> _completed = new Dictionary<Key, (double, Result?)>();
        /// <summary>
        /// The highest request id Begin accepted per caregiver; Expire never removes these, only
        /// Reset does.
        /// </summary>
        readonly Dictionary<ulong, long> _highWater = new Dictionary<ulong, long>();
        internal bool AddPending(Key key, double now)
        {
            Expire(now);
            // Fails for ids of zero or below, when 128 entries are already pending, or for a
            // duplicate key, which keeps its first timestamp.
            return key.RequestId > 0 && _pending.Count < Capacity && _pending.TryAdd(key, now);
        }
        internal bool Consume(Key key, double now)
        {
            Expire(now); return _pending.Remove(key);
        }
        internal bool Begin(Key key, double now, out Result? cached)
        {
            Expire(now);
            // Until Complete runs, cached is null, the same as for a rejection.
            if (_completed.TryGetValue(key, out var result)) { cached = result.Result; return false; }
            cached = null;
            // For example, if caregiver 7 is at 5, id 5 is refused and id 6 is accepted, raising
            // the mark to 6. A caregiver not yet tracked is refused once 128 caregivers are
            // tracked.
            if (key.RequestId <= 0 || key.Caregiver == 0 || key.Target == 0 ||
                (_highWater.TryGetValue(key.Caregiver, out long previous) && key.RequestId <= previous) ||
                _completed.Count >= Capacity || (!_highWater.ContainsKey(key.Caregiver) && _highWater.Count >= Capacity)) return false;
            _highWater[key.Caregiver] = key.RequestId;
            _completed[key] = (now, null); return true;
        }
        internal void Complete(Key key, bool accepted, string message, double now)
        {
            // Keys that were never begun or have expired are ignored; a null message is stored as
            // "".
            if (_completed.ContainsKey(key)) _completed[key] = (now, new Result(accepted, message ?? ""));
        }
        /// <summary>
        /// Returns only the number of pending entries dropped. Keys are collected first and removed
        /// afterwards, because a Dictionary cannot be changed while it is enumerated.
        /// </summary>
        internal int Expire(double now)
        {
            var completedKeys = new List<Key>();
            int pending = 0;
            // For example, an entry added at 10 is dropped at now 40, since 30 >= 30.
            foreach (var item in _pending) if (now - item.Value >= PendingSeconds) completedKeys.Add(item.Key);
            foreach (var key in completedKeys) _pending.Remove(key);
            pending = completedKeys.Count; completedKeys.Clear();
            foreach (var item in _completed) if (now - item.Value.Created >= RetentionSeconds) completedKeys.Add(item.Key);
            foreach (var key in completedKeys) _completed.Remove(key);
            return pending;
        }
        internal void Reset() { _pending.Clear(); _completed.Clear(); _highWater.Clear(); }
    }
}
