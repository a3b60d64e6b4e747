/*
 * One wound on a body region, with trauma and bleed rate that change as it is treated or merged.
 * Severity is never set directly after creation: every change to trauma recomputes it from fixed
 * thresholds. Treatments, absorbing another injury and scaling all change the stored trauma, bleed
 * rate or both, and IsResolved reports when the wound no longer matters.
 */
using System;
using UnityEngine;

namespace DalvoRo.Modules.Medical
{
    internal sealed class MedicalInjury
    {
        /// <summary>
        /// Shared counter, so each injury created in the process gets a distinct increasing Id,
        /// starting at 1.
        /// </summary>
        private static int _nextId;

        internal int Id { get; }
        internal MedicalBodyRegion Region { get; }
        internal MedicalInjuryType Type { get; }
        internal MedicalSeverity Severity { get; private set; }
        internal float Trauma { get; private set; }
        internal float BleedRate { get; private set; }
        internal string SourceName { get; }
        internal string AttackerName { get; }
        internal float CreatedAt { get; }
        internal float LastTreatedAt { get; private set; }
        internal bool IsStabilized { get; private set; }

        /// <summary>
        /// A stabilized wound never counts as bleeding, even if a medkit left some bleed rate on
        /// it.
        /// </summary>
        internal bool IsActiveBleed
        {
            get { return BleedRate > 0.01f && !IsStabilized; }
        }

        /// <summary>
        /// Resolved once trauma is at most 1 and nothing is bleeding, e.g. a bandaged wound with
        /// trauma reduced to 0.
        /// </summary>
        internal bool IsResolved
        {
            get { return Trauma <= 1f && !IsActiveBleed; }
        }

        internal string DisplayName
        {
            get { return Severity.DisplayName() + " " + Type.DisplayName(); }
        }

        internal MedicalInjury(MedicalBodyRegion region, MedicalInjuryType type, MedicalSeverity severity, float trauma, float bleedRate, string sourceName, string attackerName, float now)
        {
            Id = ++_nextId;
            Region = region;
            Type = type;
            Severity = severity;
            Trauma = Mathf.Max(0f, trauma);
            BleedRate = Mathf.Max(0f, bleedRate);
            SourceName = string.IsNullOrWhiteSpace(sourceName) ? "Unknown" : sourceName.Trim();
            AttackerName = string.IsNullOrWhiteSpace(attackerName) ? "Unknown" : attackerName.Trim();
            CreatedAt = now;
            // −1 marks a wound that has never been treated.
            LastTreatedAt = -1f;
        }

        /// <summary>
        /// Records the treatment time for every treatment type, including ones with no listed
        /// effect, then recomputes severity.
        /// </summary>
        internal void ApplyTreatment(MedicalTreatmentType treatment, float now)
        {
            LastTreatedAt = now;

            switch (treatment)
            {
                case MedicalTreatmentType.Bandage:
                    IsStabilized = true;
                    BleedRate = 0f;
                    // A bandage stops all bleeding and removes a flat 5 trauma, never going below
                    // zero.
                    Trauma = Mathf.Max(0f, Trauma - 5f);
                    break;

                case MedicalTreatmentType.Splint:
                    // Splints only help arms and legs; on other regions only the timestamp
                    // changes.
                    if (Region.IsLimb())
                        Trauma *= 0.55f;
                    break;

                case MedicalTreatmentType.Medkit:
                    IsStabilized = true;
                    // A medkit cuts bleeding to a quarter and trauma to 65%, e.g. 60 trauma
                    // becomes 39, which drops from Severe to Moderate.
                    BleedRate *= 0.25f;
                    Trauma *= 0.65f;
                    break;
            }

            Severity = GetSeverityFromTrauma(Trauma);
        }

        internal void Absorb(MedicalInjury other)
        {
            if (other == null)
                return;

            Trauma = Mathf.Min(Trauma + other.Trauma, 140f);
            // The stronger bleed is kept and 35% of the weaker one is added: rates 0.4 and 0.2
            // give 0.47. Trauma above is summed but capped at 140.
            BleedRate = Mathf.Max(BleedRate, other.BleedRate) + Mathf.Min(BleedRate, other.BleedRate) * 0.35f;
            Severity = GetSeverityFromTrauma(Trauma);
        }

        internal void ScaleTrauma(float factor)
        {
            // The factor is clamped to 0..1, so this can only reduce trauma; a factor of 2 leaves
            // it unchanged.
            Trauma = Mathf.Max(0f, Trauma * Mathf.Clamp01(factor));
            Severity = GetSeverityFromTrauma(Trauma);
        }

        internal string FormatDetails(float now)
        {
            float age = Mathf.Max(0f, now - CreatedAt);
            string bleedText = IsActiveBleed ? $"bleeding {BleedRate:0.00}/s" : "stable";
            return $"#{Id} {DisplayName} | {Region.DisplayName()} | trauma {Trauma:0} | {bleedText} | {age:0}s old";
        }

        /// <summary>
        /// Thresholds: 80 and above is Critical, 45 is Severe, 20 is Moderate, and anything lower,
        /// including 0, is Minor.
        /// </summary>
        private static MedicalSeverity GetSeverityFromTrauma(float trauma)
        {
            if (trauma >= 80f)
                return MedicalSeverity.Critical;
            if (trauma >= 45f)
                return MedicalSeverity.Severe;
            if (trauma >= 20f)
                return MedicalSeverity.Moderate;
            return MedicalSeverity.Minor;
        }
    }
}
