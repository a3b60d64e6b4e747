/*
 * Keeps the injuries of one body region and the totals derived from them. AddInjury, ScaleTrauma
 * and ApplyTreatment each end in Recalculate, which removes injuries reporting IsResolved and
 * rebuilds Trauma, ActiveBleedRate and ActiveBleedingWoundCount from what remains. The totals are
 * therefore cached and only as current as the last of those calls. Clear empties the list and
 * zeroes the totals directly, and the two Format methods only read the cached values.
 */
using System.Collections.Generic;
using DalvoRo.Modules.Combat;
using UnityEngine;

namespace DalvoRo.Modules.Medical
{
    internal sealed class MedicalBodyStatus
    {
        internal MedicalBodyRegion Region { get; }
        internal float Trauma { get; private set; }
        internal IReadOnlyList<MedicalInjury> Injuries => _injuries;
        internal float ActiveBleedRate { get; private set; }
        internal int ActiveBleedingWoundCount { get; private set; }
        internal bool HasInjuries => _injuries.Count > 0;
        /// <summary>
        /// The 0.01 cutoff is separate from ActiveBleedingWoundCount, so a region with a total rate
        /// of 0.005/s still counts its bleeding wounds but reports no active bleeding.
        /// </summary>
        internal bool HasActiveBleeding => ActiveBleedRate > 0.01f;

        private readonly List<MedicalInjury> _injuries = new List<MedicalInjury>();

        internal MedicalBodyStatus(MedicalBodyRegion region)
        {
            Region = region;
        }

        internal void AddInjury(MedicalInjury injury)
        {
            if (injury == null)
                return;

            // Only the most recent entry is compared. A new injury of the same type created within
            // 0.35 s of it, for example at 10.20 after one at 10.00, is merged through Absorb
            // rather than listed as a second wound. A stabilized last entry always starts a new
            // one.
            MedicalInjury last = _injuries.Count > 0 ? _injuries[_injuries.Count - 1] : null;
            bool sameWoundEvent =
                last != null
                && last.Type == injury.Type
                && !last.IsStabilized
                && injury.CreatedAt - last.CreatedAt <= 0.35f;

            if (sameWoundEvent)
                last.Absorb(injury);
            else
                _injuries.Add(injury);

            // Required after either branch, because merging changes the last injury's own values
            // just as adding changes the list.
            Recalculate();
        }

        internal void ScaleTrauma(float factor)
        {
            foreach (MedicalInjury injury in _injuries)
                injury.ScaleTrauma(factor);

            Recalculate();
        }

        internal void ApplyTreatment(MedicalTreatmentType treatment, float now)
        {
            foreach (MedicalInjury injury in _injuries)
                injury.ApplyTreatment(treatment, now);

            Recalculate();
        }

        internal void Clear()
        {
            _injuries.Clear();
            Trauma = 0f;
            ActiveBleedRate = 0f;
            ActiveBleedingWoundCount = 0;
        }

        internal string FormatSummary()
        {
            if (!HasInjuries)
                return MedicalEnumExtensions.DisplayName(Region) + ": clear";

            string bleed = HasActiveBleeding ? $" | bleed {ActiveBleedRate:0.00}/s" : "";
            return $"{MedicalEnumExtensions.DisplayName(Region)}: trauma {Trauma:0} | wounds {_injuries.Count}{bleed}";
        }

        internal string FormatDetails(float now)
        {
            if (!HasInjuries)
                return FormatSummary();

            string text = FormatSummary();
            foreach (MedicalInjury injury in _injuries)
                text += " | " + injury.FormatDetails(now);

            return text;
        }

        private void Recalculate()
        {
            // The loop runs backwards so RemoveAt does not shift the next unvisited entry into an
            // index already passed.
            for (int i = _injuries.Count - 1; i >= 0; i--)
            {
                if (_injuries[i].IsResolved)
                    _injuries.RemoveAt(i);
            }

            float trauma = 0f;
            float bleed = 0f;
            int bleedingWounds = 0;
            foreach (MedicalInjury injury in _injuries)
            {
                trauma += injury.Trauma;
                if (injury.IsActiveBleed)
                {
                    bleed += injury.BleedRate;
                    bleedingWounds++;
                }
            }

            // The trauma sum is capped at 160 however many wounds add up, while the bleed rate is
            // left uncapped.
            Trauma = Mathf.Clamp(trauma, 0f, 160f);
            ActiveBleedRate = bleed;
            ActiveBleedingWoundCount = bleedingWounds;
        }
    }
}
