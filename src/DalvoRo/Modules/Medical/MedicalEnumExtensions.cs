/*
 * Extension helpers over the medical enums. They turn states, regions, injury types, severities
 * and treatments into display text, and classify body regions into arms, legs, limbs and core.
 * Each DisplayName has its own fallback word for values its switch does not list, so callers
 * always get a non-null string. Region checks build on each other: IsLimb is defined through IsArm
 * and IsLeg.
 */
namespace DalvoRo.Modules.Medical
{
    internal static class MedicalEnumExtensions
    {
        /// <summary>
        /// Only Alive, Injured and Critical qualify; Incapacitated, Dead, Respawning and any
        /// unlisted state return false.
        /// </summary>
        internal static bool CanTreatOthers(this MedicalState state)
        {
            return state == MedicalState.Alive
                || state == MedicalState.Injured
                || state == MedicalState.Critical;
        }

        /// <summary>
        /// Returns spaced, capitalised names for the two-sided regions, such as "Left Arm", and
        /// "Unknown" for anything not listed.
        /// </summary>
        internal static string DisplayName(this MedicalBodyRegion region)
        {
            switch (region)
            {
                case MedicalBodyRegion.Head: return "Head";
                case MedicalBodyRegion.Chest: return "Chest";
                case MedicalBodyRegion.Abdomen: return "Abdomen";
                case MedicalBodyRegion.LeftArm: return "Left Arm";
                case MedicalBodyRegion.RightArm: return "Right Arm";
                case MedicalBodyRegion.LeftLeg: return "Left Leg";
                case MedicalBodyRegion.RightLeg: return "Right Leg";
                default: return "Unknown";
            }
        }

        internal static string DisplayName(this MedicalState state)
        {
            switch (state)
            {
                case MedicalState.Alive: return "Alive";
                case MedicalState.Injured: return "Injured";
                case MedicalState.Critical: return "Critical";
                case MedicalState.Incapacitated: return "Incapacitated";
                case MedicalState.Dead: return "Dead";
                case MedicalState.Respawning: return "Respawning";
                default: return "Unknown";
            }
        }

        /// <summary>
        /// Returns lowercase noun phrases so they can follow a severity word;
        /// MedicalInjury.DisplayName joins them into text such as "Severe gunshot wound". Unlisted
        /// types read as "injury".
        /// </summary>
        internal static string DisplayName(this MedicalInjuryType type)
        {
            switch (type)
            {
                case MedicalInjuryType.Gunshot: return "gunshot wound";
                case MedicalInjuryType.BluntTrauma: return "trauma";
                case MedicalInjuryType.Fracture: return "fracture";
                case MedicalInjuryType.Bleeding: return "bleeding wound";
                case MedicalInjuryType.Shock: return "shock";
                default: return "injury";
            }
        }

        internal static string DisplayName(this MedicalSeverity severity)
        {
            switch (severity)
            {
                case MedicalSeverity.Minor: return "Minor";
                case MedicalSeverity.Moderate: return "Moderate";
                case MedicalSeverity.Severe: return "Severe";
                case MedicalSeverity.Critical: return "Critical";
                default: return "Unknown";
            }
        }

        /// <summary>
        /// Unlisted treatments fall back to the generic word "Treatment".
        /// </summary>
        internal static string DisplayName(this MedicalTreatmentType treatment)
        {
            switch (treatment)
            {
                case MedicalTreatmentType.Bandage: return "Bandage";
                case MedicalTreatmentType.Splint: return "Splint";
                case MedicalTreatmentType.Medkit: return "Medkit";
                case MedicalTreatmentType.Morphine: return "Morphine";
                case MedicalTreatmentType.Saline: return "Saline";
                // The Revive treatment is shown to players as "CPR", not by its enum name.
                case MedicalTreatmentType.Revive: return "CPR";
                default: return "Treatment";
            }
        }

        internal static bool IsArm(this MedicalBodyRegion region)
        {
            return region == MedicalBodyRegion.LeftArm || region == MedicalBodyRegion.RightArm;
        }

        internal static bool IsLeg(this MedicalBodyRegion region)
        {
            return region == MedicalBodyRegion.LeftLeg || region == MedicalBodyRegion.RightLeg;
        }

        /// <summary>
        /// True for exactly four regions: both arms and both legs. MedicalInjury uses this to
        /// decide whether a splint has any effect.
        /// </summary>
        internal static bool IsLimb(this MedicalBodyRegion region)
        {
            return IsArm(region) || IsLeg(region);
        }

        /// <summary>
        /// Head is neither core nor limb, so code that branches on these two checks must handle it
        /// on its own.
        /// </summary>
        internal static bool IsCore(this MedicalBodyRegion region)
        {
            return region == MedicalBodyRegion.Chest || region == MedicalBodyRegion.Abdomen;
        }
    }
}
