/*
 * Keeps the pool of known factions and the ordered lineup of up to four that play a match. Each
 * match slot number (MilsimTeam value) maps to a faction id by its position in the lineup. A
 * single count splits the lineup into two sides: the first N entries are Side 1 and the rest are
 * Side 2, so inserting or moving a faction renumbers the slots after it. Reads go through Pool and
 * Active, which use the host-sent synced copies on a connected client that cannot manage, and
 * otherwise the local state, which is seeded on first use. Lineup edits are refused while a
 * session runs, and per-faction edits need management rights; every successful edit saves the
 * registry through MilsimLoadouts. Export, Import, ImportActiveAssignment and ApplySynced move the
 * registry in and out as RegistryState.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using UnityEngine;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.FusionSync;

namespace DalvoRo.Modules.Milsim
{
    /// <summary>
    /// The team pool. Up to four factions can be active, split over two sides.
    /// Each match-local MilsimTeam slot still maps to one Fusion PlayerID.team value. Faction identity and display data travel separately, so friendly fire, spectator
    /// labels and nameplates ask MilsimFactions.
    /// </summary>
    internal static class MilsimFactions
    {
        /// <summary>
        /// A lineup needs at least two factions so each side can hold one. Four is the hard cap,
        /// used to clamp ActiveTeams, lineup additions and imported lineups.
        /// </summary>
        internal const int MinActive = 2;
        internal const int MaxActive = 4;

        /// <summary>
        /// Fallback colours indexed by slot value, used when a faction has no valid colour. Entry 0
        /// is reached only by a slot value of 0 or below, and AddFaction picks only from entries 1
        /// to 4.
        /// </summary>
        private static readonly string[] SlotFallbackHex = { "C7B5A1", "E05A01", "4D8CF2", "4DC254", "E0A030" };

        /// <summary>
        /// All known factions keyed by id. Keys compare case-insensitively, so "UA" and "ua" are
        /// the same entry.
        /// </summary>
        private static readonly Dictionary<string, MilsimFaction> _pool =
            new Dictionary<string, MilsimFaction>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Ordered ids of the playing factions; position i is slot i+1. May hold "" entries padded
        /// in by SetActiveFaction, which resolve to no faction.
        /// </summary>
        private static readonly List<string> _active = new List<string>();
        /// <summary>
        /// Number of leading _active entries that form Side 1. It is stored raw and normalized with
        /// NormalizeSideOneCount wherever it is read, so the stored value may be out of range after
        /// list edits.
        /// </summary>
        private static int _sideOneCount = 1;
        /// <summary>
        /// Set by Import so that a pool imported empty is not refilled with the default factions by
        /// EnsureSeeded.
        /// </summary>
        private static bool _registryImported;
        /// <summary>
        /// Host-sent copies written only by ApplySynced and cleared by ApplySynced on incomplete
        /// state or by OnNetworkLost. While they are null, all reads use local state.
        /// </summary>
        private static Dictionary<string, MilsimFaction> _syncedPool;
        private static List<string> _syncedActive;
        private static int _syncedSideOneCount = 1;

        /// <summary>Seeds the default pool (UA/RU/US/MEI) and activates UA against RU.</summary>
        internal static void EnsureSeeded()
        {
            // Seeding runs only while the pool is empty and nothing was imported, so a populated
            // pool is never topped up with the defaults again.
            if (_pool.Count > 0 || _registryImported) return;
            SeedStandardFactions(_pool);
            // Only an empty lineup gets the default pairing, which keeps any lineup that already
            // exists.
            if (_active.Count == 0)
            {
                _active.Add("ua");
                _active.Add("ru");
                _sideOneCount = 1;
            }
        }

        /// <summary>
        /// Adds the four built-in factions without replacing entries already present, so existing
        /// entries keep their edited values.
        /// </summary>
        internal static void SeedStandardFactions(Dictionary<string, MilsimFaction> pool)
        {
            AddIfMissing(pool, new MilsimFaction { Id = "ua", Name = "Ukraine", Tag = "UA", FlagCode = "ua", ColorHex = "4D8CF2" });
            AddIfMissing(pool, new MilsimFaction { Id = "ru", Name = "Russia",  Tag = "RU", FlagCode = "ru", ColorHex = "E04A3A" });
            AddIfMissing(pool, new MilsimFaction { Id = "us", Name = "USA",     Tag = "US", FlagCode = "us", ColorHex = "4DC254" });
            AddIfMissing(pool, new MilsimFaction { Id = "mei", Name = "Insurgents", Tag = "MEI", FlagCode = "ins", ColorHex = "E0A030" });
        }

        private static void AddIfMissing(Dictionary<string, MilsimFaction> pool, MilsimFaction faction)
        {
            if (!pool.ContainsKey(faction.Id))
                pool[faction.Id] = faction;
        }

        /// <summary>
        /// A connected client without manage rights reads the host's state; the host, and offline
        /// play, read local state.
        /// </summary>
        private static bool UseSynced =>
            !MilsimModule.CanManage &&
            FusionSyncModule.NetworkActive &&
            _syncedPool != null;

        private static Dictionary<string, MilsimFaction> Pool => UseSynced ? _syncedPool : Ensure();
        /// <summary>
        /// Falls back to the local lineup when the synced list is null or empty, even while Pool is
        /// the synced pool.
        /// </summary>
        private static List<string> Active => UseSynced && _syncedActive?.Count > 0 ? _syncedActive : EnsureActive();

        private static Dictionary<string, MilsimFaction> Ensure()
        {
            EnsureSeeded();
            return _pool;
        }

        private static List<string> EnsureActive()
        {
            EnsureSeeded();
            return _active;
        }

        /// <summary>
        /// Example: with 3 factions playing and a stored count of 5, this clamps to 2, giving Side
        /// 1 slots 1–2 and Side 2 slot 3.
        /// </summary>
        internal static int SideOneCount =>
            NormalizeSideOneCount(Active.Count, UseSynced ? _syncedSideOneCount : _sideOneCount);

        internal static IReadOnlyList<MilsimTeam> ActiveTeams
        {
            get
            {
                // Slots are numbered from 1 in lineup order; with 3 factions playing the result is
                // slots 1, 2 and 3.
                int count = Mathf.Clamp(Active.Count, 0, MaxActive);
                List<MilsimTeam> result = new List<MilsimTeam>(count);
                for (int i = 0; i < count; i++) result.Add((MilsimTeam)(i + 1));
                return result;
            }
        }

        internal static bool IsActive(MilsimTeam team)
        {
            int index = (int)team;
            // A padded "" slot still counts as active here, even though it resolves to no faction.
            return index >= 1 && index <= Active.Count;
        }

        internal static int GetSide(MilsimTeam team)
        {
            int index = (int)team;
            // Example with 4 playing and a side count of 2: slots 1–2 give 1, slots 3–4 give 2,
            // and slot 0 or 5 gives 0.
            if (index < 1 || index > Active.Count) return 0;
            return index <= SideOneCount ? 1 : 2;
        }

        internal static bool AreAllied(MilsimTeam first, MilsimTeam second)
        {
            int firstSide = GetSide(first);
            // Side 0 (not playing) is never allied, not even with itself.
            return firstSide != 0 && firstSide == GetSide(second);
        }

        internal static bool AreEnemies(MilsimTeam first, MilsimTeam second)
        {
            int firstSide = GetSide(first);
            int secondSide = GetSide(second);
            // Both teams must be on a real side; a slot that is not playing is neither ally nor
            // enemy.
            return firstSide != 0 && secondSide != 0 && firstSide != secondSide;
        }

        internal static IReadOnlyList<MilsimTeam> GetSideTeams(int side)
        {
            // Keeps slot order, so the first entry is the lowest-numbered slot on that side.
            return ActiveTeams.Where(team => GetSide(team) == side).ToList();
        }

        internal static MilsimTeam GetFirstTeamOnSide(int side)
        {
            // Returns default(MilsimTeam) when the side has no teams.
            return GetSideTeams(side).FirstOrDefault();
        }

        internal static string GetSideDisplayName(int side, bool useTags = false)
        {
            var teams = GetSideTeams(side);
            // An empty side yields a "Side N" placeholder. Otherwise the names are joined, e.g.
            // "Ukraine & USA", or "UA & US" with tags.
            if (teams.Count == 0) return $"Side {side}";
            return string.Join(" & ", teams.Select(team => useTags ? team.Tag() : team.DisplayName()));
        }

        /// <summary>Stable faction id for a match-local slot ("" when the slot is off or unassigned).</summary>
        internal static string GetId(MilsimTeam team)
        {
            // Reads Active, so on a synced client this follows the host's lineup.
            int index = (int)team;
            List<string> active = Active;
            return index >= 1 && index <= active.Count ? active[index - 1] : "";
        }

        /// <summary>Match-local slot of an active faction, Unassigned when it is not playing.</summary>
        internal static MilsimTeam GetTeam(string factionId)
        {
            // The match is case-insensitive, but factionId is not trimmed here, unlike in GetById.
            if (string.IsNullOrWhiteSpace(factionId)) return MilsimTeam.Unassigned;
            List<string> active = Active;
            for (int i = 0; i < active.Count; i++)
                if (string.Equals(active[i], factionId, StringComparison.OrdinalIgnoreCase))
                    return (MilsimTeam)(i + 1);
            return MilsimTeam.Unassigned;
        }

        internal static MilsimFaction Get(MilsimTeam team)
        {
            string id = GetId(team);
            // Gives null for slots that are out of range or padded, and for ids missing from the
            // pool.
            return id.Length > 0 && Pool.TryGetValue(id, out var faction) ? faction : null;
        }

        internal static MilsimFaction GetById(string factionId)
        {
            // Trims the id before the case-insensitive lookup; blank input gives null.
            return !string.IsNullOrWhiteSpace(factionId) &&
                   Pool.TryGetValue(factionId.Trim(), out var faction) ? faction : null;
        }

        /// <summary>
        /// Returns a new list sorted by name, so callers cannot reorder or alter the pool
        /// dictionary through it.
        /// </summary>
        internal static IReadOnlyList<MilsimFaction> GetPool() =>
            Pool.Values.OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList();

        internal static string GetDisplayName(MilsimTeam team)
        {
            // Falls back to team.DefaultName() when the slot has no faction or the faction's name
            // is blank.
            if (team == MilsimTeam.Unassigned) return "Unassigned";
            var faction = Get(team);
            return faction != null && !string.IsNullOrWhiteSpace(faction.Name) ? faction.Name : team.DefaultName();
        }

        internal static string GetTag(MilsimTeam team)
        {
            if (team == MilsimTeam.Unassigned) return "FREE";
            var faction = Get(team);
            // No faction in the slot gives "T" plus the slot number, e.g. slot 3 gives "T3".
            if (faction == null) return $"T{(int)team}";
            if (!string.IsNullOrWhiteSpace(faction.Tag)) return faction.Tag;
            string name = faction.Name ?? "";
            // A blank tag is derived from the name, e.g. "Insurgents" gives "INS" and "Ru" gives
            // "RU".
            return name.Length <= 3 ? name.ToUpperInvariant() : name.Substring(0, 3).ToUpperInvariant();
        }

        internal static string GetFlagCode(MilsimTeam team) => Get(team)?.FlagCode ?? "";

        /// <summary>
        /// Clamped to 0–64, where 0 means no limit; an empty slot also gives 0.
        /// </summary>
        internal static int GetTeamLimit(MilsimTeam team) => Mathf.Clamp(Get(team)?.TeamLimit ?? 0, 0, 64);

        internal static string GetColorHex(MilsimTeam team)
        {
            var faction = Get(team);
            // Stored colours are returned without a leading '#' and in uppercase, e.g. "#4d8cf2"
            // gives "4D8CF2".
            if (faction != null && IsValidHex(faction.ColorHex))
                return faction.ColorHex.TrimStart('#').ToUpperInvariant();
            // Slot values outside the table are clamped to its ends, so every slot value maps to
            // some fallback entry.
            int index = Mathf.Clamp((int)team, 0, SlotFallbackHex.Length - 1);
            return SlotFallbackHex[index];
        }

        internal static Color GetColor(MilsimTeam team)
        {
            // Unity's parser needs the leading '#'. If parsing still fails, a fixed colour is
            // returned.
            return ColorUtility.TryParseHtmlString("#" + GetColorHex(team), out var result)
                ? result
                : new Color(0.78f, 0.71f, 0.63f, 1f);
        }

        private static bool IsValidHex(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            string hex = value.TrimStart('#');
            // Requires exactly six hex digits after stripping any leading '#', so three-digit
            // shorthand is rejected.
            return hex.Length == 6 && hex.All(Uri.IsHexDigit);
        }

        /// <summary>Adds a faction to the roster (inactive until enlisted into a team slot).</summary>
        internal static bool AddFaction(string name, out string result)
        {
            EnsureSeeded();
            // The name is cleaned first, so both the slug and the stored name come from the
            // trimmed value of at most 24 characters.
            name = CleanName(name);
            if (string.IsNullOrWhiteSpace(name)) { result = "Faction name cannot be empty"; return false; }
            string id = MakeSlug(name);
            // Duplicates are detected by slug, not by display name: "Red Army" and "RED ARMY!"
            // both become "redarmy" and clash.
            if (_pool.ContainsKey(id)) { result = $"A faction named {name} already exists"; return false; }
            _pool[id] = new MilsimFaction
            {
                Id = id,
                Name = name,
                Tag = name.Length > 3 ? name.Substring(0, 3).ToUpperInvariant() : name.ToUpperInvariant(),
                ColorHex = SlotFallbackHex[(_pool.Count % (SlotFallbackHex.Length - 1)) + 1]
            };
            // The new faction is saved to the pool but stays out of the lineup until it is
            // enlisted.
            MilsimLoadouts.SaveFactionRegistry();
            result = $"Faction {name} added to the pool";
            DiagnosticsTelemetry.Event("milsim", "faction_added", "info", $"{id} | {name}");
            return true;
        }

        /// <summary>Removes a faction from the roster entirely (deactivated slots only, kits included).</summary>
        internal static bool RemoveFaction(string factionId, out string result)
        {
            EnsureSeeded();
            // Null becomes "", and the pool lookup below is case-insensitive.
            factionId = (factionId ?? "").Trim();
            if (!_pool.ContainsKey(factionId)) { result = "Faction not found"; return false; }
            // Checks only the local lineup, not a synced one.
            if (_active.Any(id => string.Equals(id, factionId, StringComparison.OrdinalIgnoreCase)))
            { result = "Deactivate the faction before removing it"; return false; }
            string name = _pool[factionId].Name;
            _pool.Remove(factionId);
            // Content kept for this faction by MilsimLoadouts is removed before the registry is
            // saved.
            MilsimLoadouts.RemoveFactionContent(factionId);
            MilsimLoadouts.SaveFactionRegistry();
            result = $"Faction {name} removed";
            DiagnosticsTelemetry.Event("milsim", "faction_removed", "info", factionId);
            return true;
        }

        /// <summary>Puts a pool faction into a team slot (1-4).</summary>
        internal static bool SetActiveFaction(MilsimTeam team, string factionId, out string result)
        {
            if (MilsimModule.SessionActive) { result = "Stop match before editing team slots"; return false; }
            EnsureSeeded();
            int index = (int)team;
            // The slot is checked against MaxActive, not the current lineup length, so slot 4 can
            // be set while only two factions play.
            if (index < 1 || index > MaxActive) { result = "Invalid team slot"; return false; }
            if (!_pool.TryGetValue((factionId ?? "").Trim(), out var faction)) { result = "Faction not found in the pool"; return false; }
            // Looks for the same id in every other slot, skipping the one being replaced. For slot
            // 3 in a two-entry list, Take(2) plus Skip(3) checks both existing entries. Putting a
            // faction back into its own slot passes.
            if (_active.Take(Mathf.Min(index - 1, _active.Count)).Concat(_active.Skip(index))
                       .Any(id => string.Equals(id, faction.Id, StringComparison.OrdinalIgnoreCase)))
            { result = $"{faction.Name} is already playing in this match"; return false; }
            // Slots can be set in any order: pad with "off" entries until slot N exists.
            while (_active.Count < index) _active.Add("");
            // The stored side count is left unchanged, so the sides of padded slots follow from
            // normalizing that count against the longer list.
            _active[index - 1] = faction.Id;
            MilsimLoadouts.SaveFactionRegistry();
            result = $"Slot {index}: {faction.Name}";
            DiagnosticsTelemetry.Event("milsim", "faction_slot_set", "info", $"slot {index} -> {faction.Id}");
            return true;
        }

        internal static bool AddActiveSlot(out string result)
        {
            if (MilsimModule.SessionActive) { result = "Stop match before editing team slots"; return false; }
            EnsureSeeded();
            if (_active.Count >= MaxActive) { result = $"A match supports at most {MaxActive} factions"; return false; }
            // Takes the first pool key that is not playing, in dictionary enumeration order.
            string available = _pool.Keys.FirstOrDefault(id =>
                !_active.Any(active => string.Equals(active, id, StringComparison.OrdinalIgnoreCase)));
            if (available == null) { result = "Every pool faction is already active - add a new faction first"; return false; }
            int side = NormalizeSideOneCount(_active.Count, _sideOneCount);
            int side2 = _active.Count - side;
            // The new faction joins the smaller side, and Side 1 on a tie. Example: a 1 vs 2 split
            // inserts at index 1 and sets the count to 2, giving 2 vs 2. Inserting into Side 1
            // shifts every Side 2 slot number up by one.
            if (side <= side2)
            {
                _active.Insert(side, available);
                _sideOneCount = side + 1;
            }
            else
            {
                // Appending puts the faction at the end of Side 2 and keeps the normalized Side 1
                // count.
                _active.Add(available);
                _sideOneCount = side;
            }
            MilsimLoadouts.SaveFactionRegistry();
            // The side is read back through GetTeam, because the insert position decides the new
            // slot number.
            int resultSide = GetSide(GetTeam(available));
            result = $"{_pool[available].Name} joins Side {resultSide} ({_active.Count} factions)";
            return true;
        }

        internal static bool RemoveActiveSlot(out string result)
        {
            if (MilsimModule.SessionActive) { result = "Stop match before editing team slots"; return false; }
            EnsureSeeded();
            if (_active.Count <= MinActive) { result = $"A match needs at least {MinActive} factions"; return false; }
            int side = NormalizeSideOneCount(_active.Count, _sideOneCount);
            int side2 = _active.Count - side;
            int removeIndex;
            // Removes from the larger side, and from Side 2 on a tie. Example: 3 vs 1 removes
            // index 2, giving 2 vs 1. A 2 vs 2 split removes index 3, giving 2 vs 1.
            if (side > side2)
            {
                removeIndex = side - 1;
                _sideOneCount = side - 1;
            }
            else
            {
                removeIndex = _active.Count - 1;
                _sideOneCount = side;
            }
            string removed = _active[removeIndex];
            _active.RemoveAt(removeIndex);
            MilsimLoadouts.SaveFactionRegistry();
            // Falls back to the raw id when the faction can no longer be found.
            result = $"{(GetById(removed)?.Name ?? removed)} sits this match out";
            return true;
        }

        internal static bool IsFactionActive(string factionId) =>
            !string.IsNullOrWhiteSpace(factionId) &&
            _active.Any(id => string.Equals(id, factionId.Trim(), StringComparison.OrdinalIgnoreCase));

        /// <summary>Lets a faction play, appended on a side (1 or 2), up to the 4-faction slot limit.</summary>
        internal static bool AddFactionToMatch(string factionId, int side, out string result)
        {
            if (MilsimModule.SessionActive) { result = "Stop match before choosing factions"; return false; }
            EnsureSeeded();
            if (!_pool.TryGetValue((factionId ?? "").Trim(), out var faction)) { result = "Faction not found in the pool"; return false; }
            if (IsFactionActive(faction.Id)) { result = $"{faction.Name} is already playing"; return false; }
            if (_active.Count >= MaxActive)
            { result = $"{MaxActive} factions max - tap one that plays to take it out first"; return false; }
            // A lineup of 0 normalizes to 0 and 1 normalizes to 1, so with one faction the split
            // is 1 vs 0.
            int side1Count = NormalizeSideOneCount(_active.Count, _sideOneCount);
            if (_active.Count == 0) side1Count = 0;
            int side2Count = _active.Count - side1Count;
            // Side 1 or 2 forces that side. Any other value picks the smaller side, and Side 1 on
            // a tie.
            bool toSideOne = side == 1 || (side != 2 && side1Count <= side2Count);
            if (toSideOne)
            {
                // Inserting at the Side 1 boundary makes the faction the last Side 1 slot and
                // renumbers all Side 2 slots.
                _active.Insert(side1Count, faction.Id);
                _sideOneCount = side1Count + 1;
            }
            else
            {
                _active.Add(faction.Id);
                // Example: with an empty lineup and side 2 requested, the faction is appended as
                // the only entry and the count becomes 1. With one faction playing,
                // NormalizeSideOneCount still reports it as Side 1.
                _sideOneCount = Math.Max(side1Count, 1);
            }
            MilsimLoadouts.SaveFactionRegistry();
            // With fewer than two factions, the message asks for another one instead of naming a
            // side.
            result = _active.Count < MinActive
                ? $"{faction.Name} plays - pick one more faction"
                : $"{faction.Name} joins Side {GetSide(GetTeam(faction.Id))}";
            DiagnosticsTelemetry.Event("milsim", "faction_pool_added", "info", faction.Id);
            return true;
        }

        /// <summary>Takes a playing faction out for this match (two are always required).</summary>
        internal static bool RemoveFactionFromMatch(string factionId, out string result)
        {
            if (MilsimModule.SessionActive) { result = "Stop match before choosing factions"; return false; }
            EnsureSeeded();
            // The id is trimmed and matched case-insensitively against the local lineup.
            int index = _active.FindIndex(id => string.Equals(id, (factionId ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
            if (index < 0) { result = "That faction is not playing"; return false; }
            string name = GetById(_active[index])?.Name ?? _active[index];
            if (_active.Count <= MinActive)
            { result = $"A match needs {MinActive} factions - pick another one first, then take {name} out"; return false; }
            // The side count is read before removal so it can be corrected for the removed
            // position.
            int side1Count = NormalizeSideOneCount(_active.Count, _sideOneCount);
            _active.RemoveAt(index);
            // Removing a Side 1 faction shrinks Side 1. The clamp keeps both sides non-empty: in a
            // 1 vs 2 split, removing index 0 gives 0, which is clamped to 1, so the first
            // remaining Side 2 faction becomes Side 1.
            if (index < side1Count) side1Count--;
            _sideOneCount = Mathf.Clamp(side1Count, 1, _active.Count - 1);
            MilsimLoadouts.SaveFactionRegistry();
            result = $"{name} sits this match out";
            DiagnosticsTelemetry.Event("milsim", "faction_pool_removed", "info", factionId);
            return true;
        }

        /// <summary>Toggles a playing faction between Side 1 and Side 2.</summary>
        internal static bool MoveToOtherSide(MilsimTeam team, out string result)
        {
            if (MilsimModule.SessionActive) { result = "Stop match before editing allied teams"; return false; }
            EnsureSeeded();
            int index = (int)team - 1;
            if (index < 0 || index >= _active.Count) { result = "Invalid faction slot"; return false; }
            int side1Count = NormalizeSideOneCount(_active.Count, _sideOneCount);
            string factionId = _active[index];
            // A Side 1 faction moves to the end of the list; a Side 2 faction moves to the last
            // Side 1 position. Example: [a,b | c,d] moving a gives [b | c,d,a]. Other factions'
            // slot numbers change, so earlier MilsimTeam values may now refer to different
            // factions.
            if (index < side1Count)
            {
                if (side1Count <= 1) { result = "Side 1 needs at least one faction"; return false; }
                _active.RemoveAt(index);
                _active.Add(factionId);
                _sideOneCount = side1Count - 1;
            }
            else
            {
                if (_active.Count - side1Count <= 1) { result = "Side 2 needs at least one faction"; return false; }
                _active.RemoveAt(index);
                _active.Insert(side1Count, factionId);
                _sideOneCount = side1Count + 1;
            }
            MilsimLoadouts.SaveFactionRegistry();
            // The slot is looked up again because the move changed the faction's position.
            MilsimTeam factionTeam = GetTeam(factionId);
            result = $"{GetById(factionId)?.Name ?? factionId} moved to Side {GetSide(factionTeam)}";
            DiagnosticsTelemetry.Event("milsim", "faction_side_changed", "info", $"{factionId} -> side {GetSide(factionTeam)}");
            return true;
        }

        internal static bool RenameFaction(MilsimTeam team, string name, out string result)
        {
            // GetEditable checks rights and slot occupancy, and on refusal sets result to the
            // message returned.
            var faction = GetEditable(team, out result);
            if (faction == null) return false;
            name = CleanName(name);
            if (string.IsNullOrWhiteSpace(name)) { result = "Faction name cannot be empty"; return false; }
            // Only the display name changes; the id stays, so the pool key and lineup entries
            // still refer to this faction.
            faction.Name = name;
            MilsimLoadouts.SaveFactionRegistry();
            result = $"Faction renamed to {name}";
            return true;
        }

        internal static bool SetFactionTag(MilsimTeam team, string tag, out string result)
        {
            var faction = GetEditable(team, out result);
            if (faction == null) return false;
            // Trimmed and uppercased before the length check, so " ua " becomes "UA" and passes.
            tag = (tag ?? "").Trim().ToUpperInvariant();
            if (tag.Length < 1 || tag.Length > 5) { result = "Tags are 1-5 characters (like UA or MEI)"; return false; }
            faction.Tag = tag;
            MilsimLoadouts.SaveFactionRegistry();
            result = $"Tag set to {tag}";
            return true;
        }

        /// <summary>An empty code switches the player list back to the tag panel instead of a flag.</summary>
        internal static bool SetFactionFlag(MilsimTeam team, string flagCode, out string result)
        {
            var faction = GetEditable(team, out result);
            if (faction == null) return false;
            // Stored lowercase and trimmed; an empty code is accepted and clears the flag.
            faction.FlagCode = (flagCode ?? "").Trim().ToLowerInvariant();
            MilsimLoadouts.SaveFactionRegistry();
            result = string.IsNullOrWhiteSpace(faction.FlagCode)
                ? $"{faction.Name}: flag cleared (tag panel is shown instead)"
                : $"{faction.Name}: flag set to {MilsimFlags.GetFlagName(faction.FlagCode)}";
            // Prefetches only real codes, after the result message has been built.
            if (!string.IsNullOrWhiteSpace(faction.FlagCode)) MilsimFlags.Prefetch(faction.FlagCode);
            return true;
        }

        /// <summary>0 = no limit.</summary>
        internal static bool SetTeamLimit(MilsimTeam team, int limit, out string result)
        {
            var faction = GetEditable(team, out result);
            if (faction == null) return false;
            // Example: 100 is stored as 64 and -3 as 0, which means no limit.
            faction.TeamLimit = Mathf.Clamp(limit, 0, 64);
            MilsimLoadouts.SaveFactionRegistry();
            result = faction.TeamLimit == 0
                ? $"{faction.Name}: no player limit"
                : $"{faction.Name}: max {faction.TeamLimit} players";
            return true;
        }

        private static MilsimFaction GetEditable(MilsimTeam team, out string result)
        {
            // Checks management rights but not SessionActive, so these per-faction edits are
            // allowed during a match.
            if (!MilsimModule.CanManage) { result = "Only the lobby host can edit factions"; return null; }
            EnsureSeeded();
            var faction = Get(team);
            if (faction == null) { result = "No faction in that slot"; return null; }
            result = "";
            return faction;
        }

        internal static string CleanName(string value)
        {
            // Three control characters become spaces before trimming. The result is capped at 24
            // characters and trimmed again so a cut does not leave trailing spaces.
            string trimmed = (value ?? "")
                .Replace('\u001D', ' ').Replace('\u001E', ' ').Replace('\u001F', ' ').Trim();
            return trimmed.Length <= 24 ? trimmed : trimmed.Substring(0, 24).Trim();
        }

        internal static string MakeSlug(string name)
        {
            // Keeps only lowercase letters, digits and hyphens, e.g. "Red Army 2!" gives
            // "redarmy2".
            string slug = new string((name ?? "").Trim().ToLowerInvariant()
                .Where(c => char.IsLetterOrDigit(c) || c == '-').ToArray());
            if (slug.Length > 24) slug = slug.Substring(0, 24);
            // When nothing survives, e.g. a name made only of symbols, the id is "faction" plus a
            // clock-derived number from 0 to 9999. That number can repeat, and AddFaction's
            // duplicate check rejects a repeat.
            return string.IsNullOrWhiteSpace(slug) ? $"faction{DateTime.UtcNow.Ticks % 10000}" : slug;
        }

        internal static RegistryState Export()
        {
            // Factions are cloned and the lineup is copied, so changes made through the export do
            // not reach live state; the side count is exported already normalized.
            EnsureSeeded();
            return new RegistryState
            {
                Pool = _pool.ToDictionary(pair => pair.Key, pair => pair.Value.Clone(), StringComparer.OrdinalIgnoreCase),
                Active = _active.ToList(),
                SideOneCount = NormalizeSideOneCount(_active.Count, _sideOneCount)
            };
        }

        /// <summary>
        /// Snapshots local state only, not the synced copies. Factions are cloned, so later edits
        /// to live faction objects do not change the snapshot.
        /// </summary>
        internal static Action CaptureLocalRollback()
        {
            var pool = _pool.ToDictionary(
                pair => pair.Key, pair => pair.Value.Clone(), StringComparer.OrdinalIgnoreCase);
            var active = _active.ToList();
            int side = _sideOneCount;
            bool imported = _registryImported;
            // The returned action restores the snapshot into the existing collections rather than
            // replacing them.
            return () =>
            {
                _pool.Clear();
                foreach (var pair in pool) _pool[pair.Key] = pair.Value;
                _active.Clear();
                _active.AddRange(active);
                _sideOneCount = side;
                _registryImported = imported;
            };
        }

        /// <summary>
        /// Restores a host-authored registry. Importing is ignored while a match is running.
        /// </summary>
        internal static void Import(RegistryState state)
        {
            // During a match the import is dropped and logged, leaving the current registry
            // untouched.
            if (MilsimModule.SessionActive)
            {
                DiagnosticsTelemetry.Event(
                    "milsim", "faction_import_blocked", "warning",
                    "Faction registry import ignored while game is running");
                return;
            }
            // All local state is reset first, so anything the incoming state omits or fails the
            // checks below is gone afterwards.
            _pool.Clear();
            _active.Clear();
            _sideOneCount = 1;
            // Set even when the state is null or empty, which stops EnsureSeeded from adding the
            // defaults back.
            _registryImported = true;
            if (state?.Pool != null)
            {
                foreach (var pair in state.Pool)
                {
                    if (pair.Value == null) continue;
                    var faction = pair.Value.Clone();
                    // The faction's own id wins over the dictionary key, and the entry is stored
                    // under that id. A blank id falls back to the trimmed key, and entries still
                    // blank are skipped.
                    faction.Id = string.IsNullOrWhiteSpace(faction.Id) ? pair.Key.Trim() : faction.Id.Trim();
                    if (!string.IsNullOrWhiteSpace(faction.Id)) _pool[faction.Id] = faction;
                }
            }
            if (state?.Active != null)
            {
                foreach (string id in state.Active)
                {
                    // Lineup ids that are blank, not in the pool or repeated are skipped, and the
                    // list stops at four.
                    string trimmed = (id ?? "").Trim();
                    if (trimmed.Length == 0) continue;
                    if (!_pool.ContainsKey(trimmed)) continue;
                    if (_active.Count >= MaxActive) break;
                    if (!_active.Any(active => string.Equals(active, trimmed, StringComparison.OrdinalIgnoreCase)))
                        _active.Add(trimmed);
                }
            }
            // Tops the lineup up to two from pool keys in enumeration order. A pool with fewer
            // than two factions leaves the lineup short.
            if (_active.Count < MinActive)
            {
                foreach (string available in _pool.Keys)
                {
                    if (_active.Count >= MinActive) break;
                    if (!_active.Any(active => string.Equals(active, available, StringComparison.OrdinalIgnoreCase)))
                        _active.Add(available);
                }
            }
            // A null state requests a count of 1, which is then normalized against the lineup
            // length.
            _sideOneCount = NormalizeSideOneCount(_active.Count, state?.SideOneCount ?? 1);
            PrefetchActiveFlags();
        }

        internal static void ImportActiveAssignment(RegistryState state)
        {
            // Replaces only the lineup and side count against the existing local pool. Unlike
            // Import, it leaves the pool and _registryImported alone.
            if (state?.Active == null || MilsimModule.SessionActive) return;
            EnsureSeeded();
            _active.Clear();
            foreach (string id in state.Active)
            {
                string trimmed = (id ?? "").Trim();
                if (trimmed.Length == 0 || !_pool.ContainsKey(trimmed)) continue;
                if (_active.Count >= MaxActive) break;
                if (!_active.Any(active => string.Equals(active, trimmed, StringComparison.OrdinalIgnoreCase)))
                    _active.Add(trimmed);
            }
            if (_active.Count < MinActive)
            {
                foreach (string available in _pool.Keys)
                {
                    if (_active.Count >= MinActive) break;
                    if (!_active.Any(active => string.Equals(active, available, StringComparison.OrdinalIgnoreCase)))
                        _active.Add(available);
                }
            }
            _sideOneCount = NormalizeSideOneCount(_active.Count, state.SideOneCount);
            PrefetchActiveFlags();
        }

        internal static void ApplySynced(RegistryState state)
        {
            // Incomplete state clears the synced copies, so reads fall back to local state.
            if (state?.Pool == null || state.Pool.Count == 0 || state.Active == null || state.Active.Count == 0)
            {
                _syncedPool = null;
                _syncedActive = null;
                _syncedSideOneCount = 1;
                return;
            }

            _syncedPool = new Dictionary<string, MilsimFaction>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in state.Pool)
            {
                if (pair.Value == null) continue;
                var faction = pair.Value.Clone();
                // Same id rule as Import: the faction's own id, or else the trimmed key.
                faction.Id = string.IsNullOrWhiteSpace(faction.Id) ? pair.Key.Trim() : faction.Id.Trim();
                if (faction.Id.Length > 0) _syncedPool[faction.Id] = faction;
            }

            // Ids are trimmed, must exist in the synced pool, are de-duplicated case-insensitively
            // and capped at four. Unlike Import, there is no top-up to two.
            _syncedActive = state.Active
                .Where(id => !string.IsNullOrWhiteSpace(id) && _syncedPool.ContainsKey(id.Trim()))
                .Select(id => id.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(MaxActive)
                .ToList();
            _syncedSideOneCount = NormalizeSideOneCount(_syncedActive.Count, state.SideOneCount);
            // Prefetching goes through ActiveTeams, so it uses the synced lineup only when
            // UseSynced holds.
            PrefetchActiveFlags();
        }

        internal static void OnNetworkLost()
        {
            // Dropping the synced copies makes UseSynced false, so later reads use local state.
            _syncedPool = null;
            _syncedActive = null;
            _syncedSideOneCount = 1;
        }

        private static int NormalizeSideOneCount(int activeCount, int requested)
        {
            // Examples: 0 factions give 0, 1 gives 1; with 4 factions, a request of 0 gives 1 and
            // a request of 9 gives 3.
            if (activeCount < MinActive) return activeCount > 0 ? 1 : 0;
            return Mathf.Clamp(requested <= 0 ? 1 : requested, 1, activeCount - 1);
        }

        private static void PrefetchActiveFlags()
        {
            foreach (MilsimTeam team in ActiveTeams)
            {
                // Resolves through Get, so slots whose faction has no flag code are skipped.
                string flag = GetFlagCode(team);
                if (!string.IsNullOrWhiteSpace(flag)) MilsimFlags.Prefetch(flag);
            }
        }

        /// <summary>Maps a legacy team slot number to its faction id (1 = ua, 2 = ru, 3 = us).</summary>
        internal static string LegacySlotToFactionId(int legacySlot)
        {
            // Any other slot number gives "", which lookups such as GetById treat as no faction.
            switch (legacySlot)
            {
                case 1: return "ua";
                case 2: return "ru";
                case 3: return "us";
                default: return "";
            }
        }

        // ---------- registry persistence (wire type) ----------

        internal sealed class RegistryState
        {
            /// <summary>
            /// JSON names of the registry wire format read and written through Export, Import and
            /// ApplySynced.
            /// </summary>
            [JsonPropertyName("pool")]
            public Dictionary<string, MilsimFaction> Pool { get; set; } =
                new Dictionary<string, MilsimFaction>(StringComparer.OrdinalIgnoreCase);
            [JsonPropertyName("active")]
            public List<string> Active { get; set; } = new List<string>();
            /// <summary>
            /// Defaults to 1, and every reader normalizes it against the lineup length.
            /// </summary>
            [JsonPropertyName("sideOneCount")]
            public int SideOneCount { get; set; } = 1;
        }
    }
}
