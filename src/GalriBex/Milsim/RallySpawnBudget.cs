/*
 * Grants each player at most one open reservation, and each player and request pair can be
 * reserved only once, even after Finish. Open reservations may not reach Remaining. Finish closes
 * a reservation only for its own request and uses up one of Remaining when used.
 */
using System.Collections.Generic;

namespace GalriBex.Milsim
{
    public sealed class RallySpawnBudget
    {
        public int Remaining = 10;
        public Dictionary<ulong, int> Reservations = new Dictionary<ulong, int>();

        public bool HasSeen(ulong player, int request) => _seen.Contains((player, request));

        public bool Reserve(ulong player, int request)
        {
            // With Remaining at 10 and ten open reservations, an eleventh is refused even from a
            // new player.
            if (request <= 0 || HasSeen(player, request) || Reservations.ContainsKey(player) || Reservations.Count >= Remaining) return false;
            _seen.Add((player, request)); Reservations.Add(player, request); return true;
        }

        public bool Finish(ulong player, int request, bool used)
        {
            if (!Reservations.TryGetValue(player, out var owned) || owned != request) return false;
            Reservations.Remove(player);
            if (used) Remaining--;
            return true;
        }

        private readonly HashSet<(ulong player, int request)> _seen = new HashSet<(ulong, int)>();
    }
}
