/*
 * Describes a preset's medical kit as JSON-mapped counts, with -1 meaning a field is unset.
 * Resolve turns each treatment into a usable count by substituting the standard default for unset
 * fields and clamping to 0..99. Static helpers supply the standard kit, older per-preset kits
 * chosen by name, and a clamp for values that keeps the unset marker.
 */
using System;
using System.Text.Json.Serialization;
using UnityEngine;

namespace DalvoRo.Modules.Medical
{
    internal sealed class MedicalSupplyRule
    {
        /// <summary>
        /// A negative value in any field counts as unset; Resolve substitutes the standard default
        /// for it.
        /// </summary>
        [JsonPropertyName("bandages")]
        public int Bandages { get; set; } = -1;
        [JsonPropertyName("splints")]
        public int Splints { get; set; } = -1;
        [JsonPropertyName("medkits")]
        public int Medkits { get; set; } = -1;
        [JsonPropertyName("morphine")]
        public int Morphine { get; set; } = -1;
        [JsonPropertyName("saline")]
        public int Saline { get; set; } = -1;

        /// <summary>
        /// Builds fresh defaults on each call and returns the configured count or its default,
        /// clamped to 0..99. Revive draws on the medkit count, and any other unlisted treatment
        /// resolves to 0. Example: Bandages -1 resolves to 2, and Bandages 150 resolves to 99.
        /// </summary>
        internal int Resolve(MedicalTreatmentType treatment)
        {
            MedicalSupplyRule defaults = StandardDefaults();
            return treatment switch
            {
                MedicalTreatmentType.Bandage => ResolveValue(Bandages, defaults.Bandages),
                MedicalTreatmentType.Splint => ResolveValue(Splints, defaults.Splints),
                MedicalTreatmentType.Medkit or MedicalTreatmentType.Revive => ResolveValue(Medkits, defaults.Medkits),
                MedicalTreatmentType.Morphine => ResolveValue(Morphine, defaults.Morphine),
                MedicalTreatmentType.Saline => ResolveValue(Saline, defaults.Saline),
                _ => 0
            };
        }

        /// <summary>
        /// Copies the raw configured values, so -1 markers survive and still resolve to defaults
        /// later.
        /// </summary>
        internal MedicalSupplyRule Clone()
        {
            return new MedicalSupplyRule
            {
                Bandages = Bandages,
                Splints = Splints,
                Medkits = Medkits,
                Morphine = Morphine,
                Saline = Saline
            };
        }

        /// <summary>
        /// Baseline kit used for any unset field: two bandages, one splint, one morphine, and no
        /// medkits or saline.
        /// </summary>
        internal static MedicalSupplyRule StandardDefaults()
        {
            return new MedicalSupplyRule
            {
                Bandages = 2,
                Splints = 1,
                Medkits = 0,
                Morphine = 1,
                Saline = 0
            };
        }

        /// <summary>
        /// Matches preset names case-insensitively: "SquadLeader" and "Squad Leader" both get the
        /// leader kit, and any other name, including null, gets the standard defaults.
        /// </summary>
        internal static MedicalSupplyRule LegacyDefaultsForPreset(string presetName)
        {
            if (string.Equals(presetName, "Medic", StringComparison.OrdinalIgnoreCase))
            {
                return new MedicalSupplyRule
                {
                    Bandages = 6,
                    Splints = 4,
                    Medkits = 3,
                    Morphine = 4,
                    Saline = 4
                };
            }

            if (string.Equals(presetName, "SquadLeader", StringComparison.OrdinalIgnoreCase)
                || string.Equals(presetName, "Squad Leader", StringComparison.OrdinalIgnoreCase))
            {
                return new MedicalSupplyRule
                {
                    Bandages = 3,
                    Splints = 1,
                    Medkits = 1,
                    Morphine = 2,
                    Saline = 1
                };
            }

            return StandardDefaults();
        }

        /// <summary>
        /// Keeps the unset marker distinct from zero: any negative becomes -1 and other values are
        /// held to 0..99, so -7 gives -1 and 150 gives 99.
        /// </summary>
        internal static int ClampWireValue(int value)
        {
            return value < 0 ? -1 : Mathf.Clamp(value, 0, 99);
        }

        /// <summary>
        /// Any negative configured value picks the fallback, and the result always lands in 0..99.
        /// </summary>
        private static int ResolveValue(int configured, int fallback)
        {
            return Mathf.Clamp(configured < 0 ? fallback : configured, 0, 99);
        }
    }
}
