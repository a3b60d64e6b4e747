/*
 * Turns raw hit damage into bounded trauma values and builds injury records from them.
 * NormalizeDamage and NormalizeProjectileDamage map raw numbers onto fixed ranges. CreateInjury
 * then scales the normalized value by a per-region multiplier and applies projectile floors. From
 * that trauma it derives severity, injury type and bleed rate, in that order, because severity
 * feeds the bleed rate. Everything here is stateless; the region array is the only shared data,
 * and the targeting code indexes into it.
 */
using DalvoRo.Modules.Combat;
using UnityEngine;

namespace DalvoRo.Modules.Medical
{
    internal static class MedicalRules
    {
        /// <summary>
        /// Fixed region order used for iteration and, by index, in the targeting code, where index
        /// 1 (Chest) is the default selection; reordering changes which region that default picks
        /// and the order region cycling visits.
        /// </summary>
        internal static readonly MedicalBodyRegion[] BodyRegions =
        {
            MedicalBodyRegion.Head,
            MedicalBodyRegion.Chest,
            MedicalBodyRegion.Abdomen,
            MedicalBodyRegion.LeftArm,
            MedicalBodyRegion.RightArm,
            MedicalBodyRegion.LeftLeg,
            MedicalBodyRegion.RightLeg
        };

        /// <summary>
        /// For non-projectile hits, raw values up to 1.5 are read as fractions and scaled by 18
        /// into 4..32, while larger ones are taken as-is into 4..70; a 10% boost then keeps the
        /// result in 4..75. For example, 0.5 gives 9 then 9.9, 40 gives 44, and 100 clamps to 70,
        /// then 77, then 75.
        /// </summary>
        internal static float NormalizeDamage(float rawDamage, bool isProjectile, GalriBexWeaponType weaponType = GalriBexWeaponType.Unknown)
        {
            if (isProjectile)
            {
                // Sniper rifle hits get a 120 floor after normalization, so even a zero or
                // negative raw value yields 120.
                float projectileTrauma = NormalizeProjectileDamage(rawDamage);
                return weaponType == GalriBexWeaponType.SniperRifle
                    ? Mathf.Max(projectileTrauma, 120f)
                    : projectileTrauma;
            }

            // Non-positive raw damage produces no trauma on the non-projectile path.
            if (rawDamage <= 0f)
            {
                return 0f;
            }

            float normalized = rawDamage <= 1.5f
                ? Mathf.Clamp(rawDamage * 18f, 4f, 32f)
                : Mathf.Clamp(rawDamage, 4f, 70f);

            return Mathf.Clamp(normalized * 1.1f, 4f, 75f);
        }

        /// <summary>
        /// Uses three bands: up to 1.5 is scaled by 28 into 8..45, up to 10 maps to 12 + 4x into
        /// 14..55, and above that the value is taken directly into 10..95. The result is then
        /// multiplied by 1.18 and held to 10..105. Worked examples: 1 gives 28 then 33.04, 5 gives
        /// 32 then 37.76, and 200 gives 95 then 112.1, which clamps to 105.
        /// </summary>
        internal static float NormalizeProjectileDamage(float rawDamage)
        {
            if (rawDamage <= 0f)
            {
                return 0f;
            }

            float sourceScaled;
            if (rawDamage <= 1.5f)
            {
                sourceScaled = Mathf.Clamp(rawDamage * 28f, 8f, 45f);
            }
            else if (rawDamage <= 10f)
            {
                sourceScaled = Mathf.Clamp(12f + rawDamage * 4f, 14f, 55f);
            }
            else
            {
                sourceScaled = Mathf.Clamp(rawDamage, 10f, 95f);
            }

            return Mathf.Clamp(sourceScaled * 1.18f, 10f, 105f);
        }

        /// <summary>
        /// Builds a synthetic simulator hit with a fixed per-region value placed in both damage
        /// arguments, so the table value reaches CreateInjury unnormalized. A head value of 120
        /// becomes trauma 140 after the 1.35 multiplier and clamp.
        /// </summary>
        internal static MedicalDamagePacket CreateTrainingShot(MedicalBodyRegion region)
        {
            float baseDamage = region switch
            {
                MedicalBodyRegion.Head => 120f,
                MedicalBodyRegion.Chest => 38f,
                MedicalBodyRegion.Abdomen => 34f,
                MedicalBodyRegion.LeftArm => 24f,
                MedicalBodyRegion.RightArm => 24f,
                MedicalBodyRegion.LeftLeg => 28f,
                MedicalBodyRegion.RightLeg => 28f,
                _ => 25f
            };

            return new MedicalDamagePacket(
                region,
                baseDamage,
                baseDamage,
                "Medical simulator",
                "Training",
                true,
                null,
                GalriBexWeaponType.Unknown);
        }

        /// <summary>
        /// Scales normalized damage by the region multiplier and clamps it to 1..140, so even zero
        /// damage yields trauma 1 (Minor). The projectile floors must run before GetSeverity,
        /// because severity is read from the final trauma. Example: a projectile with normalized
        /// 33.04 hitting an arm becomes 23.8, which is Moderate, a Gunshot, with bleed 0.22.
        /// </summary>
        internal static MedicalInjury CreateInjury(MedicalDamagePacket packet, float now)
        {
            float trauma = Mathf.Clamp(packet.NormalizedDamage * GetRegionTraumaMultiplier(packet.Region), 1f, 140f);
            // Projectile chest hits are floored at 32 and abdomen hits at 24, so both are at least
            // Moderate.
            if (packet.IsProjectile && packet.Region == MedicalBodyRegion.Chest)
            {
                trauma = Mathf.Max(trauma, 32f);
            }

            if (packet.IsProjectile && packet.Region == MedicalBodyRegion.Abdomen)
            {
                trauma = Mathf.Max(trauma, 24f);
            }

            MedicalSeverity severity = GetSeverity(trauma);
            MedicalInjuryType type = GetPrimaryInjuryType(packet, trauma);
            float bleed = GetBleedRate(packet.Region, severity, packet.IsProjectile);
            return new MedicalInjury(
                packet.Region,
                type,
                severity,
                trauma,
                bleed,
                packet.SourceName,
                packet.AttackerName,
                now);
        }

        /// <summary>
        /// Returns a sentence fragment with no subject; any treatment not in the table gets a
        /// generic phrase.
        /// </summary>
        internal static string DescribeTreatment(MedicalTreatmentType treatment)
        {
            return treatment switch
            {
                MedicalTreatmentType.Bandage => "stabilizes active bleeding on a region.",
                MedicalTreatmentType.Splint => "reduces limb trauma and fracture penalties.",
                MedicalTreatmentType.Medkit => "reduces trauma, blood loss, and light bleeding.",
                MedicalTreatmentType.Morphine => "temporarily eases pain, movement, and handling penalties.",
                MedicalTreatmentType.Saline => "restores blood volume but does not stop active bleeding.",
                MedicalTreatmentType.Revive => "returns an incapacitated player to critical condition.",
                _ => "applies medical care."
            };
        }

        /// <summary>
        /// Head hits are amplified and limbs damped; any region not in the table uses 1.
        /// </summary>
        private static float GetRegionTraumaMultiplier(MedicalBodyRegion region)
        {
            return region switch
            {
                MedicalBodyRegion.Head => 1.35f,
                MedicalBodyRegion.Chest => 1.0f,
                MedicalBodyRegion.Abdomen => 0.9f,
                MedicalBodyRegion.LeftArm => 0.72f,
                MedicalBodyRegion.RightArm => 0.72f,
                MedicalBodyRegion.LeftLeg => 0.78f,
                MedicalBodyRegion.RightLeg => 0.78f,
                _ => 1.0f
            };
        }

        /// <summary>
        /// Thresholds are inclusive lower bounds: 80 and up is Critical, 45 is Severe, 20 is
        /// Moderate, and anything below is Minor; for example, 44.9 is Moderate.
        /// </summary>
        private static MedicalSeverity GetSeverity(float trauma)
        {
            if (trauma >= 80f)
            {
                return MedicalSeverity.Critical;
            }

            if (trauma >= 45f)
            {
                return MedicalSeverity.Severe;
            }

            if (trauma >= 20f)
            {
                return MedicalSeverity.Moderate;
            }

            return MedicalSeverity.Minor;
        }

        /// <summary>
        /// Every projectile wound is a gunshot regardless of trauma. Otherwise, regions accepted by
        /// IsLimb become fractures at 45 trauma or more, and everything else is blunt trauma.
        /// </summary>
        private static MedicalInjuryType GetPrimaryInjuryType(MedicalDamagePacket packet, float trauma)
        {
            if (packet.IsProjectile)
            {
                return MedicalInjuryType.Gunshot;
            }

            if (packet.Region.IsLimb() && trauma >= 45f)
            {
                return MedicalInjuryType.Fracture;
            }

            return MedicalInjuryType.BluntTrauma;
        }

        /// <summary>
        /// Non-projectile wounds bleed at a flat 0.12 once Moderate or worse, a comparison that
        /// depends on the declared order of MedicalSeverity. Projectile rates rise with severity
        /// and are then scaled by region: head 0.4x, chest and abdomen 1.2x, limbs unchanged. A
        /// Moderate chest gunshot gives 0.22 × 1.2 = 0.264.
        /// </summary>
        private static float GetBleedRate(MedicalBodyRegion region, MedicalSeverity severity, bool projectile)
        {
            if (!projectile)
            {
                return severity >= MedicalSeverity.Moderate ? 0.12f : 0f;
            }

            float withoutRegion = severity switch
            {
                MedicalSeverity.Critical => 0.65f,
                MedicalSeverity.Severe => 0.42f,
                MedicalSeverity.Moderate => 0.22f,
                _ => 0.08f
            };

            if (region == MedicalBodyRegion.Head)
            {
                return withoutRegion * 0.4f;
            }

            if (region == MedicalBodyRegion.Chest || region == MedicalBodyRegion.Abdomen)
            {
                return withoutRegion * 1.2f;
            }

            return withoutRegion;
        }
    }
}
