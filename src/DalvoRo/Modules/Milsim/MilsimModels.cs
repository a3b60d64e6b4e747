/*
 * Plain data holders for match state: capture points, respawn points (including rally points),
 * vehicle requests, team-join requests and player notices. Extension methods on MilsimTeam pass
 * display name, tag and colour lookups to MilsimFactions, and step through the active team order.
 */
namespace DalvoRo.Modules.Milsim
{
    internal sealed class MilsimPoint
    {
        internal int Id;
        internal string Name;
        internal MilsimTeam Owner;
        internal string CapturedBy;
        internal float X, Y, Z;
        internal string LevelName;
        /// <summary>
        /// Builds a new Vector3 from X, Y and Z on every read, so later reads pick up any change to
        /// those fields.
        /// </summary>
        internal UnityEngine.Vector3 Position => new UnityEngine.Vector3(X, Y, Z);
    }

    internal sealed class MilsimRespawnPoint
    {
        internal float Yaw;
        internal bool IsRally;
        internal bool EnemiesNearby;
        internal readonly GalriBex.Milsim.RallyDamageLedger DamageLedger = new GalriBex.Milsim.RallyDamageLedger();
        /// <summary>
        /// Keeps no state of its own. A read casts the ledger's integer state to the enum, and a
        /// write goes through Restore as an int.
        /// </summary>
        internal RallyDamageState RallyState
        {
            get => (RallyDamageState)DamageLedger.State;
            set => DamageLedger.Restore((int)value);
        }
        internal readonly GalriBex.Milsim.RallySpawnBudget RallyBudget = new GalriBex.Milsim.RallySpawnBudget();
        /// <summary>
        /// This property and RallyReservations (keyed by ulong platform id) are views over
        /// RallyBudget, so both read and write the budget object directly.
        /// </summary>
        internal int RallySpawnsRemaining
        {
            get => RallyBudget.Remaining;
            set => RallyBudget.Remaining = value;
        }
        internal System.Collections.Generic.Dictionary<ulong, int> RallyReservations
        {
            get => RallyBudget.Reservations;
            set => RallyBudget.Reservations = value;
        }
        internal float DisabledUntil;
        internal int Id;
        internal string Name;
        internal MilsimTeam Team;
        internal float X, Y, Z;
        internal string LevelName;
    }

    internal sealed class MilsimVehicleRequest
    {
        internal int Id;
        internal ulong RequesterPlatformId;
        internal string RequesterName;
        internal MilsimTeam Team;
        internal string VehicleBarcode;
        internal string VehicleName;
        internal float CreatedAt;
    }

    internal sealed class MilsimRequestNotice
    {
        internal int Id;
        internal ulong PlatformId;
        internal string Text = "";
        internal float CreatedAt;
        internal MilsimNoticeKind Kind;
    }

    internal sealed class MilsimTeamJoinRequest
    {
        internal int Id;
        internal ulong RequesterPlatformId;
        internal string RequesterName;
        internal MilsimTeam Team;
    }

    internal static class MilsimExtensions
    {
        internal static string DisplayName(this MilsimTeam team) => MilsimFactions.GetDisplayName(team);
        internal static string Tag(this MilsimTeam team) => MilsimFactions.GetTag(team);
        /// <summary>
        /// Uses the enum's integer value for assigned teams, so a team whose value is 2 gets "Team
        /// 2".
        /// </summary>
        internal static string DefaultName(this MilsimTeam team) => team == MilsimTeam.Unassigned ? "Unassigned" : $"Team {(int)team}";

        /// <summary>
        /// Unassigned moves to the first active team, and each team moves to the next one. The last
        /// team, a team not in the active list, or an empty list gives Unassigned. With active
        /// teams [A, B] the cycle is Unassigned → A → B → Unassigned.
        /// </summary>
        internal static MilsimTeam Next(this MilsimTeam team)
        {
            var teams = MilsimFactions.ActiveTeams;
            if (teams.Count == 0)
                return MilsimTeam.Unassigned;
            if (team == MilsimTeam.Unassigned)
                return teams[0];
            for (var i = 0; i < teams.Count; i++)
            {
                if (teams[i] == team)
                    return i + 1 < teams.Count ? teams[i + 1] : MilsimTeam.Unassigned;
            }
            return MilsimTeam.Unassigned;
        }

        internal static UnityEngine.Color TeamColor(this MilsimTeam team) => MilsimFactions.GetColor(team);
        internal static string TeamHex(this MilsimTeam team) => MilsimFactions.GetColorHex(team);
    }
}
