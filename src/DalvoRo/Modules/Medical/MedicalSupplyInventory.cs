/*
 * Tracks the local player's finite medical kit counts during a milsim session. Counts live in a
 * static map that is filled lazily from the local preset's supply rule on the first read through
 * EnsureInitialized. Outside a session, and for Revive, every query returns -1, meaning unlimited.
 * Issuing, consuming, refunding and clearing each notify the loadout weight module, and all but
 * clearing also log telemetry. Clear empties the map so that the next read reissues the kit.
 */
using System.Collections.Generic;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.Milsim;

namespace DalvoRo.Modules.Medical
{
    /// <summary>
    /// Preset-backed finite medical kit contents for MilSim deployments.
    /// </summary>
    internal static class MedicalSupplyInventory
    {
        /// <summary>
        /// Remaining count per treatment; a missing key reads as zero.
        /// </summary>
        private static readonly Dictionary<MedicalTreatmentType, int> _remaining = new();
        /// <summary>
        /// False until a kit is issued; EnsureInitialized checks it to issue lazily on the first
        /// read.
        /// </summary>
        private static bool _initialized;

        /// <summary>
        /// _initialized is set before issuing so the FormatSummary call below, which reads counts
        /// back through EnsureInitialized, does not re-enter this method. With a session but no
        /// team, the map stays empty and the kit is left unissued, so the first read with a team
        /// issues it.
        /// </summary>
        internal static void ResetForDeployment()
        {
            _remaining.Clear();
            _initialized = true;

            if (!MilsimModule.SessionActive || MilsimModule.GetLocalTeam() == MilsimTeam.None)
            {
                _initialized = false;
                return;
            }

            // A missing preset or supply block falls back to a fresh rule whose unset (-1) fields
            // resolve to the standard defaults.
            var supplies = MilsimLoadouts.GetLocalPreset()?.MedicalSupplies ?? new MedicalSupplyRule();
            Set(MedicalTreatmentType.Bandage, supplies.Resolve(MedicalTreatmentType.Bandage));
            Set(MedicalTreatmentType.Splint, supplies.Resolve(MedicalTreatmentType.Splint));
            Set(MedicalTreatmentType.Medkit, supplies.Resolve(MedicalTreatmentType.Medkit));
            Set(MedicalTreatmentType.Morphine, supplies.Resolve(MedicalTreatmentType.Morphine));
            Set(MedicalTreatmentType.Saline, supplies.Resolve(MedicalTreatmentType.Saline));
            DiagnosticsTelemetry.Event("medical", "supplies_issued", "info", FormatSummary());
            // Signals the loadout weight module that carried supplies changed, as TryConsume,
            // Refund and Clear also do.
            LoadoutWeightModule.Invalidate("supplies_issued");
        }

        /// <summary>
        /// Drops all counts and marks the kit unissued, so the next read during a session issues a
        /// fresh kit from the preset.
        /// </summary>
        internal static void Clear()
        {
            _remaining.Clear();
            _initialized = false;
            LoadoutWeightModule.Invalidate("supplies_cleared");
        }

        /// <summary>
        /// Returns -1 for unlimited (Revive, or no active session); otherwise it returns the count
        /// after a lazy issue. With a session but no team, the map stays empty, so this returns 0
        /// and retries the issue on every call.
        /// </summary>
        internal static int GetRemaining(MedicalTreatmentType treatment)
        {
            if (treatment == MedicalTreatmentType.Revive)
            {
                return -1;
            }

            if (!MilsimModule.SessionActive)
            {
                return -1;
            }

            EnsureInitialized();
            return _remaining.TryGetValue(treatment, out int value) ? value : 0;
        }

        /// <summary>
        /// Only an exact zero blocks use; the -1 unlimited value counts as ready.
        /// </summary>
        internal static bool CanUse(MedicalTreatmentType treatment, out string result)
        {
            int remaining = GetRemaining(treatment);
            if (remaining != 0)
            {
                result = "Ready";
                return true;
            }

            result = "No " + SupplyName(treatment) + " remaining";
            return false;
        }

        /// <summary>
        /// Decrements a finite count and reports what is left; for example, 2 bandages become 1
        /// with "bandages: 1 remaining". Unlimited returns true without touching the map, and zero
        /// fails without telemetry.
        /// </summary>
        internal static bool TryConsume(MedicalTreatmentType treatment, out string result)
        {
            int remaining = GetRemaining(treatment);
            if (remaining < 0)
            {
                result = "Unlimited outside milsim";
                return true;
            }

            if (remaining <= 0)
            {
                result = "No " + SupplyName(treatment) + " remaining";
                return false;
            }

            _remaining[treatment] = remaining - 1;
            result = $"{SupplyName(treatment)}: {_remaining[treatment]} remaining";
            DiagnosticsTelemetry.Event("medical", "supply_used", "info", result);
            LoadoutWeightModule.Invalidate("supply_used");
            return true;
        }

        /// <summary>
        /// Adds one back with no upper cap, starting from zero if the treatment has no entry;
        /// outside a session nothing is recorded.
        /// </summary>
        internal static void Refund(MedicalTreatmentType treatment)
        {
            if (!MilsimModule.SessionActive)
            {
                return;
            }

            EnsureInitialized();
            _remaining.TryGetValue(treatment, out int remaining);
            _remaining[treatment] = remaining + 1;
            DiagnosticsTelemetry.Event("medical", "supply_refunded", "info", SupplyName(treatment));
            LoadoutWeightModule.Invalidate("supply_refunded");
        }

        /// <summary>
        /// -1 renders as "INF", the string the treatment catalog matches to show INFINITE.
        /// </summary>
        internal static string FormatCount(MedicalTreatmentType treatment)
        {
            int remaining = GetRemaining(treatment);
            return remaining < 0 ? "INF" : remaining.ToString();
        }

        /// <summary>
        /// Produces a one-line count list (B bandage, S splint, K medkit, M morphine, IV saline);
        /// with standard defaults it reads "B2 | S1 | K0 | M1 | IV0". Each count goes through
        /// FormatCount, which may trigger the lazy issue.
        /// </summary>
        internal static string FormatSummary()
        {
            if (!MilsimModule.SessionActive)
            {
                return "Medical supplies unlimited";
            }

            return $"B{FormatCount(MedicalTreatmentType.Bandage)} | S{FormatCount(MedicalTreatmentType.Splint)} | " +
                   $"K{FormatCount(MedicalTreatmentType.Medkit)} | M{FormatCount(MedicalTreatmentType.Morphine)} | " +
                   $"IV{FormatCount(MedicalTreatmentType.Saline)}";
        }

        private static void EnsureInitialized()
        {
            if (!_initialized)
            {
                ResetForDeployment();
            }
        }

        private static void Set(MedicalTreatmentType treatment, int count)
        {
            _remaining[treatment] = count;
        }

        /// <summary>
        /// Plural names used in user messages; unmatched treatments, including Revive, read
        /// "medical supplies".
        /// </summary>
        private static string SupplyName(MedicalTreatmentType treatment)
        {
            return treatment switch
            {
                MedicalTreatmentType.Bandage => "bandages",
                MedicalTreatmentType.Splint => "splints",
                MedicalTreatmentType.Medkit => "medkits",
                MedicalTreatmentType.Morphine => "morphine",
                MedicalTreatmentType.Saline => "saline",
                _ => "medical supplies"
            };
        }
    }
}
