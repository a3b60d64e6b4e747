using System.Collections.Generic;

namespace GalriBex.Milsim
{
    // Records committed requests by owner, with a cap on how many each owner may hold.
    public sealed class GameplayTransactionLedger
    {
        private readonly int _capacity;
        private readonly Dictionary<ulong, HashSet<int>> _seen = new Dictionary<ulong, HashSet<int>>();

        /// <summary>
        /// The cap is per owner. An owner that reaches it commits nothing more until Clear.
        /// </summary>
        public GameplayTransactionLedger(int capacity = 4096)
        {
            _capacity = capacity;
        }

        public bool Contains(ulong player, int request) =>
            _seen.TryGetValue(player, out var values) && values.Contains(request);

        // Only positive request IDs from a nonzero owner commit; a repeated ID does not commit again.
        public bool TryCommit(ulong player, int request)
        {
            if (player == 0 || request <= 0) return false;
            // An owner's set is created on the first valid call, even if that call does not
            // commit.
            if (!_seen.TryGetValue(player, out var values)) _seen[player] = values = new HashSet<int>();
            return values.Count < _capacity && values.Add(request);
        }

        public void Clear() => _seen.Clear();
    }
}
