/*
 * Tracks weapons that sit still and reports them for despawn once they have been idle long enough.
 * Each Sweep call takes the full current set of observed weapons and updates a per-id entry
 * holding position, barcode, idle start and retry state. It returns the entries that are due.
 * Entries whose ids are absent from a sweep are dropped, so a weapon missing from one call
 * restarts its idle timer when it is seen again. NormalizeMinutes and NextMinutes map a minute
 * setting onto the 0, 2, 3 and 5 choices.
 */
namespace DalvoRo.Modules.Milsim;

/// <summary>Removes physically abandoned weapons after a bounded idle period.</summary>
internal sealed class AbandonedWeaponTracker
{
    internal const float IdleSeconds=180f, MoveResetMeters=0.5f, RetrySeconds=10f;
    internal const int DefaultMinutes=3;
    internal const int MaxAttempts=3;
    internal static readonly int[] MinuteOptions={0,2,3,5};
    private readonly Dictionary<int,Entry> _entries=new();
    private readonly HashSet<int> _seen=new();
    private readonly List<int> _remove=new();

    /// <summary>
    /// Rounds up to the next option: 1 becomes 2, 4 becomes 5, anything above 3 becomes 5, and zero
    /// or negative stays 0.
    /// </summary>
    internal static int NormalizeMinutes(int minutes)=>minutes<=0?0:minutes<=2?2:minutes<=3?3:5;

    internal static int NextMinutes(int minutes)
    {
        // Normalizing first means IndexOf always finds the value; stepping then cycles, so 5 is
        // index 3 and wraps to index 0, giving 0.
        int index=Array.IndexOf(MinuteOptions,NormalizeMinutes(minutes));
        return MinuteOptions[(index+1)%MinuteOptions.Length];
    }

    internal int Count=>_entries.Count;
    internal void Clear()=>_entries.Clear();

    internal List<Despawn> Sweep(IEnumerable<Observation> observations,float now,float idleSeconds=IdleSeconds)
    {
        var due=new List<Despawn>();
        _seen.Clear();
        foreach(var o in observations)
        {
            // Invalid ids and non-finite positions are skipped without being marked seen, so any
            // existing entry for them is pruned below.
            if(o.Id<=0||!float.IsFinite(o.X)||!float.IsFinite(o.Y)||!float.IsFinite(o.Z))continue;
            _seen.Add(o.Id);
            if(!o.Candidate){_entries.Remove(o.Id);continue;}
            // A new id, or a barcode that differs ignoring case, starts a fresh idle timer at now.
            if(!_entries.TryGetValue(o.Id,out Entry e)||!string.Equals(e.Barcode,o.Barcode,StringComparison.OrdinalIgnoreCase))
            {
                _entries[o.Id]=new Entry{IdleSince=now,X=o.X,Y=o.Y,Z=o.Z,Barcode=o.Barcode};
                continue;
            }
            float dx=o.X-e.X,dy=o.Y-e.Y,dz=o.Z-e.Z;
            // Comparing the squared distance with 0.25 means a move of more than 0.5 m resets the
            // timer and the retry count.
            if(dx*dx+dy*dy+dz*dz>0.25f)
            {
                // Entry is a class, so these writes through e update the stored entry in place.
                e.IdleSince=now;e.X=o.X;e.Y=o.Y;e.Z=o.Z;
                e.Attempts=0;e.NextAttemptAt=0;
            }
            else
            {
                // With the defaults, a weapon idle since 100 is due at 280 as attempt 1, then at
                // 290 and 300; after the third attempt nothing more is reported until it moves or
                // is re-registered.
                if(now-e.IdleSince<idleSeconds||now<e.NextAttemptAt||e.Attempts>=MaxAttempts)continue;
                due.Add(new(o.Id,e.Barcode,now-e.IdleSince,++e.Attempts));
                e.NextAttemptAt=now+RetrySeconds;
            }
        }
        _remove.Clear();
        // Keys are collected first and removed afterwards because a Dictionary cannot be modified
        // while its keys are being enumerated.
        foreach(int key in _entries.Keys) if(!_seen.Contains(key))_remove.Add(key);
        foreach(int key in _remove) _entries.Remove(key);
        return due;
    }

    internal readonly struct Observation
    {
        internal readonly int Id;
        internal readonly string Barcode;
        internal readonly bool Candidate;
        internal readonly float X,Y,Z;
        internal Observation(int id,string barcode,bool candidate,float x,float y,float z){Id=id;Barcode=barcode??"";Candidate=candidate;X=x;Y=y;Z=z;}
    }

    internal readonly struct Despawn
    {
        internal readonly int Id;
        internal readonly string Barcode;
        internal readonly float IdleFor;
        internal readonly int Attempt;
        /// <summary>
        /// Attempt counts from 1, and IdleFor is the number of seconds since the idle timer
        /// started.
        /// </summary>
        internal Despawn(int id,string barcode,float idleFor,int attempt){Id=id;Barcode=barcode;IdleFor=idleFor;Attempt=attempt;}
    }

    private sealed class Entry
    {
        internal float IdleSince,X,Y,Z,NextAttemptAt;
        internal int Attempts;
        internal string Barcode;
    }
}
