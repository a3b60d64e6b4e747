/*
 * Translates Marrow damage data into the medical system's terms. MapBodyPart folds each
 * PlayerDamageReceiver body part into a medical region, FormatSource and FormatAttacker build
 * display text, and ClassifyWeapon picks a GalriBexWeaponType. Every read of the attack's collider
 * or proxy sits in a try block whose catch falls back to "Unknown", an empty string or the next
 * classification step. Object names pass through CleanObjectName, which trims them and strips
 * Unity's "(Clone)" suffix.
 */
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using DalvoRo.Modules.Combat;
using UnityEngine;

namespace DalvoRo.Modules.Medical
{
    internal static class MedicalDamageMapper
    {
        internal static MedicalBodyRegion MapBodyPart(PlayerDamageReceiver.BodyPart bodyPart)
        {
            // The neck counts as head and the back as chest. Any body part not listed also lands
            // on the chest.
            return bodyPart switch
            {
                PlayerDamageReceiver.BodyPart.HEAD => MedicalBodyRegion.Head,
                PlayerDamageReceiver.BodyPart.NECK => MedicalBodyRegion.Head,

                PlayerDamageReceiver.BodyPart.CHEST => MedicalBodyRegion.Chest,
                PlayerDamageReceiver.BodyPart.BACK => MedicalBodyRegion.Chest,
                PlayerDamageReceiver.BodyPart.STOMACH => MedicalBodyRegion.Abdomen,

                PlayerDamageReceiver.BodyPart.LEFTUPPERARM => MedicalBodyRegion.LeftArm,
                PlayerDamageReceiver.BodyPart.LEFTFOREARM => MedicalBodyRegion.LeftArm,
                PlayerDamageReceiver.BodyPart.LEFTHAND => MedicalBodyRegion.LeftArm,

                PlayerDamageReceiver.BodyPart.RIGHTFOREARM => MedicalBodyRegion.RightArm,
                PlayerDamageReceiver.BodyPart.RIGHTUPPERARM => MedicalBodyRegion.RightArm,
                PlayerDamageReceiver.BodyPart.RIGHTHAND => MedicalBodyRegion.RightArm,

                PlayerDamageReceiver.BodyPart.LEFTUPPERLEG => MedicalBodyRegion.LeftLeg,
                PlayerDamageReceiver.BodyPart.LEFTLOWERLEG => MedicalBodyRegion.LeftLeg,
                PlayerDamageReceiver.BodyPart.LEFTFOOT => MedicalBodyRegion.LeftLeg,

                PlayerDamageReceiver.BodyPart.RIGHTUPPERLEG => MedicalBodyRegion.RightLeg,
                PlayerDamageReceiver.BodyPart.RIGHTLOWERLEG => MedicalBodyRegion.RightLeg,
                PlayerDamageReceiver.BodyPart.RIGHTFOOT => MedicalBodyRegion.RightLeg,

                _ => MedicalBodyRegion.Chest,
            };
        }

        /// <summary>
        /// TryGetColliderName returns an empty string only when there is no usable collider object.
        /// A collider whose name is blank still yields "via Unknown". For example, a collider
        /// object named "Knife(Clone)" produces "&lt;type&gt; damage via Knife".
        /// </summary>
        internal static string FormatSource(Attack attack, Il2CppSLZ.Marrow.Data.AttackType attackType)
        {
            string type = attackType.ToString();
            string source = TryGetColliderName(attack);

            if (!string.IsNullOrWhiteSpace(source))
                return type + " damage via " + source;

            return type + " damage";
        }

        internal static string FormatAttacker(Attack attack)
        {
            try
            {
                // The bare root check relies on Unity's object truthiness, which is false for
                // destroyed objects as well as null.
                if (attack?.proxy != null && attack.proxy.root)
                    return CleanObjectName(attack.proxy.root.name);
            }
            catch
            {
            }

            return "Unknown";
        }

        // Work out what kind of weapon made a hit: first from the collider, then from the collider
        // and attacker object names.
        internal static GalriBexWeaponType ClassifyWeapon(Attack attack)
        {
            // A null attack gets no classification at all, not even from names.
            if (attack == null)
                return GalriBexWeaponType.Unknown;

            try
            {
                // If the collider alone identifies the weapon, its answer is returned. Unknown, or
                // any exception, falls through to name matching.
                GalriBexWeaponType byCollider = WeaponClassifier.Classify(attack.collider);
                if (byCollider != GalriBexWeaponType.Unknown)
                    return byCollider;
            }
            catch
            {
            }

            // The collider name may be empty, in which case the attacker's root name is appended
            // after a leading space.
            string name = TryGetColliderName(attack);
            try
            {
                if (attack.proxy != null && attack.proxy.root)
                    name += " " + attack.proxy.root.name;
            }
            catch
            {
            }

            // Name-based classification runs even if both names are missing, in which case the
            // text passed in is empty.
            return WeaponClassifier.Classify(name);
        }

        private static string TryGetColliderName(Attack attack)
        {
            try
            {
                Collider collider = attack?.collider;
                // Both the null check and Unity's truthiness on the game object must pass before
                // the name is read.
                if (collider != null && collider.gameObject)
                    return CleanObjectName(collider.gameObject.name);
            }
            catch
            {
            }

            return string.Empty;
        }

        private static string CleanObjectName(string value)
        {
            // Blank names become "Unknown", so callers only ever get an empty string from
            // TryGetColliderName itself.
            if (string.IsNullOrWhiteSpace(value))
                return "Unknown";

            value = value.Trim();

            // Unity appends this suffix to instantiated copies. For example, "Rifle(Clone)" is
            // returned as "Rifle", with trailing space trimmed.
            const string cloneSuffix = "(Clone)";
            if (value.EndsWith(cloneSuffix))
                return value.Substring(0, value.Length - cloneSuffix.Length).Trim();

            return value;
        }
    }
}
