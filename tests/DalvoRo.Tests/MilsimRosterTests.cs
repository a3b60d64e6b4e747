/*
 * Walks the local player through the roster rules, from joining a team to leaving it, and checks
 * the team-balance helper against a table of team sizes. Roster actions return false with a
 * message when their precondition is missing. Each step's state, such as team, loadout, ready and
 * lock, is read back through the module.
 */
using DalvoRo.Modules.Milsim;
using Xunit;

namespace DalvoRo.Tests;

[Collection("host")]
public sealed class MilsimRosterTests : MilsimTestBase
{
    /// <summary>
    /// The tests treat roster entry 0 as the local player.
    /// </summary>
    static MilsimRosterEntry Me => MilsimModule.GetRoster()[0];

    [Fact]
    public void ThePlayerJoinsLeadsChoosesAKitReadiesLocksAndLeavesATeam()
    {
        // Without a team, choosing a loadout, leaving and readying are all refused. Only the ready
        // refusal's message is checked.
        Assert.False(MilsimModule.SetOwnLoadout("Standard", out var result));
        Assert.False(MilsimModule.LeaveTeam(out result));
        Assert.False(MilsimModule.SetLocalReady(true, out result));
        Assert.Equal("Choose a team first", result);

        Assert.True(MilsimModule.JoinTeam(MilsimTeam.Team1, out result), result);
        Assert.Equal(MilsimTeam.Team1, Me.Team);
        // The first player to join a team becomes its squad leader.
        Assert.True(MilsimModule.IsLocalSquadLeader());
        Assert.False(MilsimModule.SetLocalReady(true, out result));
        Assert.Equal("Choose a loadout first", result);
        Assert.True(MilsimModule.SetOwnLoadout("Standard", out result), result);
        Assert.Equal("Standard", MilsimModule.GetLocalLoadoutName());
        Assert.True(MilsimModule.SetLocalReady(true, out result), result);
        Assert.True(MilsimModule.IsLocalReady());
        Assert.True(MilsimModule.SetLocalTeamLock(MilsimTeam.Team1, true, out result), result);
        Assert.True(MilsimModule.IsTeamLocked(MilsimTeam.Team1));
        // The leader may lock the team they are on, but not the other team.
        Assert.False(MilsimModule.SetLocalTeamLock(MilsimTeam.Team2, true, out result));
        Assert.True(MilsimModule.SetLocalTeamLock(MilsimTeam.Team1, false, out result), result);

        Assert.True(MilsimModule.SetTeam(Me, MilsimTeam.Team2, out result), result);
        Assert.Equal(MilsimTeam.Team2, MilsimModule.GetLocalTeam());
        // Changing team clears the chosen loadout.
        Assert.Equal("", MilsimModule.GetLocalLoadoutName());
        Assert.True(MilsimModule.LeaveTeam(out result), result);
        Assert.Equal(MilsimTeam.Unassigned, MilsimModule.GetLocalTeam());
        Assert.True(MilsimModule.AutoAssignTeams(out result), result);
        Assert.NotEqual(MilsimTeam.Unassigned, MilsimModule.GetLocalTeam());
        Assert.True(MilsimModule.SetSquadLeader(Me, out result), result);
        Assert.True(MilsimModule.IsLocalSquadLeader());
    }

    [Theory]
    [InlineData(5, 3, 1, 0, 2, false, 2)]
    [InlineData(5, 3, 2, 0, 2, true, 0)]
    [InlineData(3, 5, 1, 2, 1, true, 0)]
    [InlineData(5, 3, 1, 2, 1, false, 2)]
    [InlineData(4, 4, 1, 0, 0, true, 0)]
    public void TeamBalanceRefusesAJoinThatWidensTheGapPastTheLimit(int side1, int side2, int requested, int current, int max, bool allowed, int suggested)
    {
        // Sides are keyed 1 and 2, and the counts include the moving player. In row 1, an
        // unassigned player joining side 1 makes 6 against 3. That gap of 3 is past the limit of
        // 2, so the join is refused and side 2 is suggested. In row 3, a player moving from side 2
        // to side 1 makes 4 against 4, which is allowed, and 0 is suggested. The last row shows a
        // limit of 0 allowing a join that makes the gap 1.
        var counts = new Dictionary<int, int> { [1] = side1, [2] = side2 };
        Assert.Equal(allowed, MilsimTeamBalance.Allows(counts, requested, current, max, out int smaller));
        Assert.Equal(suggested, smaller);
    }
}
