using System;
using System.Collections.Generic;

namespace DalvoRo.Modules.Milsim;

/// <summary>
/// Turns continuous time into discrete whole tickets per capture point. Fractional
/// credit is retained per point and discarded on ownership or rate changes, invalid
/// input, removal and clearing.
/// </summary>
internal sealed class PointTicketIncome {
    /// <summary>The shipped default rate.</summary>
    internal const int DefaultTicketsPerMinute=5;
    internal const int MaxTicketsPerMinute=10_000;

    internal void Clear()=>_points.Clear();
    internal void Remove(int pointId)=>_points.Remove(pointId);

    /// <summary>Returns whole tickets earned for this exact point/owner/rate epoch.
    /// The first observation only establishes the baseline and earns nothing; resumed
    /// ownership is likewise a fresh epoch and never credits its completed real idle time.
    /// A negative delta re-baselines the same epoch and drops the fractional credit.</summary>
    internal int Advance(int pointId,int owner,double now,int ticketsPerMinute) {
        int rate=Math.Clamp(ticketsPerMinute,0,MaxTicketsPerMinute);
        // Owners outside 1 to 4, a rate of 0, non-positive ids and non-finite times all discard
        // the point's balance.
        if(pointId<=0||owner<1||owner>4||rate==0||!double.IsFinite(now)) { Remove(pointId); return 0; }
        if(!_points.TryGetValue(pointId,out Balance balance)||balance.Owner!=owner||balance.Rate!=rate) {
            _points[pointId]=new Balance { Owner=owner,Rate=rate,LastAt=now };
            return 0;
        }
        double elapsed=now-balance.LastAt;
        balance.LastAt=now;
        if(elapsed<0) { balance.Credit=0; return 0; }
        // Example: at 5 per minute, 30 seconds adds 2.5. Two tickets are paid and 0.5 is kept. The
        // cap keeps the later cast to int from overflowing.
        balance.Credit=Math.Min(int.MaxValue,balance.Credit+elapsed*rate/60.0);
        // The 1e-9 tolerance makes a sum like 2.9999999999, left by floating-point error, pay 3.
        // Max(0) absorbs the resulting tiny negative remainder.
        int whole=(int)Math.Min((double)int.MaxValue,Math.Floor(balance.Credit+1e-9));
        balance.Credit=Math.Max(0,balance.Credit-whole);
        return whole;
    }

    private sealed class Balance {
        internal int Owner;
        internal int Rate;
        internal double LastAt;
        internal double Credit;
    }
    private readonly Dictionary<int,Balance> _points=new();
}
