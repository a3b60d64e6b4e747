namespace DalvoRo.Modules.Milsim;

/// <summary>
/// A match-local team slot. The number travels in the state snapshot and in requests, so the
/// values are fixed: 0 is no team, 1 to 4 are the active faction slots in order.
/// </summary>
internal enum MilsimTeam
{
    Unassigned = 0,
    /// <summary>Other names callers use for "no team": a player who has not joined, a neutral objective.</summary>
    None = Unassigned,
    NONE = Unassigned,
    Neutral = Unassigned,
    ToBeAssigned = Unassigned,
    Spectator = Unassigned,
    Team1 = 1,
    Team2 = 2,
    Team3 = 3,
    Team4 = 4
}
