/*
 * Immutable record of one hit on a body region. It carries raw and normalized damage, what caused
 * the hit and who fired it, and whether it was a projectile. The constructor cleans its text
 * inputs, so readers never see null or padded names. It works out the headshot flag from the
 * region instead of taking it as an argument.
 */
using DalvoRo.Modules.Combat;

namespace DalvoRo.Modules.Medical
{
    internal readonly struct MedicalDamagePacket
    {
        internal MedicalBodyRegion Region { get; }
        internal float RawDamage { get; }
        internal float NormalizedDamage { get; }
        internal string SourceName { get; }
        internal string AttackerName { get; }
        internal string DebugDetails { get; }
        internal bool IsProjectile { get; }
        internal bool IsHeadshot { get; }
        internal GalriBexWeaponType WeaponType { get; }

        internal MedicalDamagePacket(MedicalBodyRegion region, float rawDamage, float normalizedDamage, string sourceName, string attackerName, bool isProjectile, string debugDetails = null, GalriBexWeaponType weaponType = GalriBexWeaponType.Unknown)
        {
            Region = region;
            RawDamage = rawDamage;
            NormalizedDamage = normalizedDamage;
            // Null, empty or whitespace-only names become "Unknown" and all others are trimmed, so
            // " Rifle " is stored as "Rifle"; the attacker name below follows the same rule.
            SourceName = string.IsNullOrWhiteSpace(sourceName) ? "Unknown" : sourceName.Trim();
            AttackerName = string.IsNullOrWhiteSpace(attackerName) ? "Unknown" : attackerName.Trim();
            // Missing debug text becomes an empty string rather than "Unknown", so it can be
            // appended to logs without a placeholder word.
            DebugDetails = string.IsNullOrWhiteSpace(debugDetails) ? string.Empty : debugDetails.Trim();
            IsProjectile = isProjectile;
            // Derived here, so a packet can never claim a headshot on a non-head region.
            IsHeadshot = region == MedicalBodyRegion.Head;
            WeaponType = weaponType;
        }
    }
}
