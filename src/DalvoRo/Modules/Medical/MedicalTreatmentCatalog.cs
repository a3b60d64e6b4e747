/*
 * Defines the fixed list of treatment choices the medical UI offers and formats each choice's
 * supply count for display. Each option carries its label, icon, whether it acts on the selected
 * region, whether it is the interactive CPR entry, and a duration value. FormatSupply reads the
 * count from the medical module and rewrites the unlimited marker.
 */
using System.Collections.Generic;

namespace DalvoRo.Modules.Medical
{
    /// <summary>
    /// Plain data row for one treatment choice; Duration is 0 for CPR because that entry is
    /// interactive rather than timed.
    /// </summary>
    internal sealed class MedicalTreatmentOption
    {
        internal MedicalTreatmentType Treatment;
        internal string Label;
        internal MedIcon Icon;
        internal bool UsesRegion;
        internal bool IsInteractiveCpr;
        internal float Duration;
    }

    internal static class MedicalTreatmentCatalog
    {
        /// <summary>
        /// Listed in display order; bandage, splint and medkit act on the selected region, while
        /// morphine, saline and CPR do not.
        /// </summary>
        private static readonly List<MedicalTreatmentOption> _options = new()
        {
            new MedicalTreatmentOption { Treatment = MedicalTreatmentType.Bandage, Label = "BANDAGE", Icon = MedIcon.Bandage, UsesRegion = true, Duration = 3f },
            new MedicalTreatmentOption { Treatment = MedicalTreatmentType.Splint, Label = "SPLINT", Icon = MedIcon.Splint, UsesRegion = true, Duration = 4f },
            new MedicalTreatmentOption { Treatment = MedicalTreatmentType.Medkit, Label = "MEDKIT", Icon = MedIcon.Medkit, UsesRegion = true, Duration = 5f },
            new MedicalTreatmentOption { Treatment = MedicalTreatmentType.Morphine, Label = "MORPHINE", Icon = MedIcon.Syringe, UsesRegion = false, Duration = 2.5f },
            new MedicalTreatmentOption { Treatment = MedicalTreatmentType.Saline, Label = "SALINE", Icon = MedIcon.IvBag, UsesRegion = false, Duration = 5f },
            new MedicalTreatmentOption { Treatment = MedicalTreatmentType.Revive, Label = "START CPR", Icon = MedIcon.Cpr, UsesRegion = false, IsInteractiveCpr = true, Duration = 0f }
        };

        /// <summary>
        /// Read-only view over the same list instance.
        /// </summary>
        internal static IReadOnlyList<MedicalTreatmentOption> Options => _options;

        /// <summary>
        /// A null option shows nothing, and CPR always shows INFINITE. Otherwise, the count string
        /// "INF" (any case) becomes INFINITE and any other count gets an "x", so "2" shows as "2x".
        /// </summary>
        internal static string FormatSupply(MedicalTreatmentOption option)
        {
            if (option == null) return "";
            if (option.IsInteractiveCpr) return "INFINITE";
            string count = MedicalModule.GetTreatmentSupplyCount(option.Treatment);
            return string.Equals(count, "INF", System.StringComparison.OrdinalIgnoreCase) ? "INFINITE" : count + "x";
        }
    }
}
