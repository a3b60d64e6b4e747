/*
 * Counts at most two hits, each needing a new positive shot ID from a nonzero shooter, with at
 * most two IDs per shooter.
 */
namespace GalriBex.Milsim
{
    public sealed class RallyDamageLedger
    {
        public int State { get; private set; }
        /// <summary>
        /// Sets the count only; shot IDs already recorded still stay refused.
        /// </summary>
        public void Restore(int state) => State = state;

        public bool TryHit(ulong shooter, int shot)
        {
            if (State >= 2 || !_shots.TryCommit(shooter, shot)) return false;
            State++;
            return true;
        }

        private readonly GameplayTransactionLedger _shots = new GameplayTransactionLedger(2);
    }
}
