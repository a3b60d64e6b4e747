/*
 * Tracks one player's medical condition: injury status for each body region, accumulated blood
 * loss, a morphine window, and a state machine running through Alive, Injured, Critical,
 * Incapacitated, Dead and Respawning. Damage, treatments and the per-frame Update all funnel into
 * EvaluateState, which compares chest trauma, total trauma and blood loss against MedicalSettings
 * thresholds. Apart from Reset, every state change goes through SetState. Timers are stored as
 * start times, with -1 meaning unset, and remaining time is worked out from a caller-supplied now.
 * Respawn runs Dead, then Respawning, then CompleteRespawn, which calls Reset.
 */
using System;
using System.Collections.Generic;
using DalvoRo.Modules.Combat;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.Milsim;
using UnityEngine;

namespace DalvoRo.Modules.Medical
{
    internal sealed class MedicalProfile
    {
        /// <summary>
        /// The dictionary gives lookup by region and the array keeps the order of
        /// MedicalRules.BodyRegions for iteration. The constructor fills both with the same status
        /// objects, so a change made through either is seen by both.
        /// </summary>
        private readonly Dictionary<MedicalBodyRegion, MedicalBodyStatus> _body = new Dictionary<MedicalBodyRegion, MedicalBodyStatus>();
        private readonly MedicalBodyStatus[] _bodyStatuses;

        internal MedicalProfile(string playerKey, string displayName)
        {
            PlayerKey = string.IsNullOrWhiteSpace(playerKey) ? "local" : playerKey.Trim();
            DisplayName = string.IsNullOrWhiteSpace(displayName) ? "Local Player" : displayName.Trim();
            TeamId = "None";
            _bodyStatuses = new MedicalBodyStatus[MedicalRules.BodyRegions.Length];
            for (int i = 0; i < MedicalRules.BodyRegions.Length; i++)
            {
                MedicalBodyRegion region = MedicalRules.BodyRegions[i];
                MedicalBodyStatus status = new MedicalBodyStatus(region);
                _body[region] = status;
                _bodyStatuses[i] = status;
            }
            // Reset is what puts State at Alive and sets the timers and morphine end to -1;
            // without this call they would hold their default values.
            Reset(0f, "Profile created");
        }
        internal string PlayerKey { get; }
        internal string DisplayName { get; set; }
        internal string TeamId { get; set; }
        internal MedicalState State { get; private set; }
        internal float BloodLoss { get; private set; }
        internal string LastEvent { get; private set; }
        internal float LastStateChangeTime { get; private set; }
        internal float IncapacitatedStartedAt { get; private set; }
        internal float DeadStartedAt { get; private set; }
        internal float MorphineUntil { get; private set; }
        /// <summary>
        /// Compares against GalriBexClock.Now rather than any now parameter, so morphine expiry
        /// follows that clock even where other methods are driven by the caller's time.
        /// </summary>
        internal bool MorphineActive => GalriBexClock.Now < MorphineUntil;
        internal float SymptomScalar => MorphineActive ? 0.15f : 1f;
        internal IReadOnlyList<MedicalBodyStatus> BodyStatuses => _bodyStatuses;

        internal float TotalTrauma
        {
            get
            {
                float t = 0f;
                foreach (MedicalBodyStatus b in _bodyStatuses) t += b.Trauma;
                return t;
            }
        }

        internal float TotalBleedRate
        {
            get
            {
                float b = 0f;
                foreach (MedicalBodyStatus s in _bodyStatuses) b += s.ActiveBleedRate;
                return b;
            }
        }

        /// <summary>
        /// The 0.01 threshold keeps a tiny residual bleed rate from counting as active bleeding.
        /// </summary>
        internal bool HasActiveBleeding => TotalBleedRate > 0.01f;

        internal int ActiveBleedingWoundCount
        {
            get
            {
                int result = 0;
                foreach (MedicalBodyStatus s in _bodyStatuses) result += s.ActiveBleedingWoundCount;
                return result;
            }
        }

        internal float MovementScalar
        {
            get
            {
                float leftLeg = _body[MedicalBodyRegion.LeftLeg].Trauma;
                float rightLeg = _body[MedicalBodyRegion.RightLeg].Trauma;
                float worstLegTrauma = Mathf.Max(leftLeg, rightLeg);
                float bothLegsHurt = Mathf.Min(leftLeg, rightLeg) > 20f ? 0.12f : 0f;
                // Example: worst leg at 60 and the other at 30 gives 1 - 0.39 - 0.12 = 0.49. Worst
                // leg at 100 with both legs above 20 gives 0.23, which is clamped up to the 0.35
                // floor. Morphine overrides this to 1.
                float value = Mathf.Clamp(1f - (worstLegTrauma * 0.0065f) - bothLegsHurt, 0.35f, 1f);
                return MorphineActive ? 1f : value;
            }
        }

	        /// <summary>
	        /// The weaker arm sets the value, so one injured arm is enough to reduce handling.
	        /// </summary>
	        internal float HandlingScalar
	        {
	            get
	            {
	                float leftHand = GetHandlingScalar(MedicalBodyRegion.LeftArm);
	                float rightHand = GetHandlingScalar(MedicalBodyRegion.RightArm);
	                float worstHand = Mathf.Min(leftHand, rightHand);
	                return MorphineActive ? 1f : worstHand;
	            }
	        }

        /// <summary>
        /// Returns 0 for a region missing from the map instead of throwing.
        /// </summary>
        internal float GetTrauma(MedicalBodyRegion region) => _body.TryGetValue(region, out MedicalBodyStatus status) ? status.Trauma : 0f;

	        internal float GetHandlingScalar(MedicalBodyRegion region)
	        {
	            if (!region.IsArm()) return 1f;
	            if (MorphineActive) return 1f;

	            // An uninjured arm has no penalty. An injured arm always loses at least 0.14.
	            // Example: trauma 50 with 3 injuries gives 0.14 + 0.05 + 0.04 = 0.23, so the
	            // result is 0.77.
	            if (!_body.TryGetValue(region, out MedicalBodyStatus status) || !status.HasInjuries) return 1f;

	            float basePenalty = 0.14f;
	            float traumaPenalty = Mathf.Clamp(status.Trauma * 0.001f, 0f, 0.1f);
	            float woundPenalty = Mathf.Clamp((status.Injuries.Count - 1) * 0.02f, 0f, 0.08f);
	            return Mathf.Clamp(1f - basePenalty - traumaPenalty - woundPenalty, 0.65f, 1f);
	        }

        /// <summary>
        /// Clears every region and the morphine window as well as the state and timers, so the
        /// profile returns to its freshly created condition.
        /// </summary>
        internal void Reset(float now, string reason)
        {
            foreach (MedicalBodyStatus status in _bodyStatuses) status.Clear();
            BloodLoss = 0f;
            State = MedicalState.Alive;
            LastEvent = string.IsNullOrWhiteSpace(reason) ? "Reset" : reason;
            LastStateChangeTime = now;
            IncapacitatedStartedAt = -1f;
            DeadStartedAt = -1f;
            MorphineUntil = -1f;
        }

        /// <summary>
        /// Dead only waits out the death timer and Respawning is frozen here; leaving Respawning
        /// depends on CompleteRespawn. Bleeding is applied before the incapacitation timeout and
        /// EvaluateState, so this frame's blood loss can already cause death.
        /// </summary>
        internal void Update(float deltaTime, MedicalSettings settings, float now)
        {
            if (settings == null) return;
            if (State == MedicalState.Dead)
            {
                if (GetDeadRemaining(settings, now) <= 0f) SetState(MedicalState.Respawning, now, "Death timer complete");
                return;
            }
            if (State == MedicalState.Respawning) return;

            ApplyBleeding(deltaTime, settings);
            if (State == MedicalState.Incapacitated && GetIncapacitatedRemaining(settings, now) <= 0f)
            {
                Kill(now, "Incapacitated timer expired");
                return;
            }
            EvaluateState(settings, now);
        }

        internal MedicalInjury ApplyDamage(MedicalDamagePacket packet, MedicalSettings settings, float now)
        {
            // Returns null with no effect when settings are missing or the player is dead or
            // respawning.
            if (settings == null || State == MedicalState.Dead || State == MedicalState.Respawning) return null;
            MedicalInjury injury = MedicalRules.CreateInjury(packet, now);
            // Indexing the dictionary directly throws KeyNotFoundException if packet.Region is not
            // one of MedicalRules.BodyRegions.
            _body[packet.Region].AddInjury(injury);
            LastEvent = $"{injury.DisplayName} to {packet.Region.DisplayName()}";
	            // The injury is recorded before the instant-kill checks, so a lethal hit still
	            // appears in the body status.
	            if (packet.IsHeadshot && settings.HeadshotsInstantKill)
	            {
	                Kill(now, "Headshot");
	                return injury;
	            }
            // Soft lethal semantics are intentionally narrow.  A sniper-rifle
            // torso hit has enough energy that medical state treats it as lethal.
            if (packet.IsProjectile && packet.WeaponType == GalriBexWeaponType.SniperRifle &&
                (packet.Region == MedicalBodyRegion.Chest || packet.Region == MedicalBodyRegion.Abdomen))
            {
                Kill(now, "Sniper rifle torso hit");
                return injury;
            }
            EvaluateState(settings, now);
            return injury;
        }

        /// <summary>
        /// Revive is handled before the dead check because it has its own precondition, the
        /// Incapacitated state; every other treatment is refused when the player is Dead or
        /// Respawning.
        /// </summary>
        internal bool ApplyTreatment(MedicalTreatmentType treatment, MedicalBodyRegion? region, MedicalSettings settings, float now, out string result)
        {
            result = "No treatment applied";
            if (settings == null) return false;
            if (treatment == MedicalTreatmentType.Revive)
            {
                if (State != MedicalState.Incapacitated)
                {
                    result = "Revive only works on incapacitated players";
                    return false;
                }
                // Caps blood loss at the critical threshold, then bandages only the regions that
                // are still bleeding, so the player is not pushed straight back over the line.
                BloodLoss = Mathf.Min(BloodLoss, settings.BloodLossCritical);
                foreach (MedicalBodyStatus status in _bodyStatuses)
                    if (status.HasActiveBleeding) status.ApplyTreatment(MedicalTreatmentType.Bandage, now);
                ReduceTraumaBelowIncapacitation(settings);
                // Sets Critical directly rather than calling EvaluateState, because blood loss may
                // still sit exactly at the critical threshold.
                SetState(MedicalState.Critical, now, "Revived into critical condition");
                result = "Player revived into critical condition";
                return true;
            }
            if (State == MedicalState.Dead || State == MedicalState.Respawning)
            {
                result = "Cannot treat a dead or respawning player";
                return false;
            }
            if (treatment == MedicalTreatmentType.Morphine)
            {
                // Stacks the doses: with MorphineUntil at 100 and now at 70 the window ends at
                // 190; if it had already lapsed it would end at now + 90.
                MorphineUntil = Mathf.Max(MorphineUntil, now) + 90f;
                result = "Morphine administered; pain and handling penalties eased for 90 seconds";
                LastEvent = result;
                return true;
            }
            if (treatment == MedicalTreatmentType.Saline)
            {
                if (BloodLoss <= 0.1f)
                {
                    result = "Saline is not needed; blood volume is stable";
                    return false;
                }
                // Replaces at most 28 points: blood loss 40 becomes 12, and 15 becomes 0.
                float replaced = Mathf.Min(28f, BloodLoss);
                BloodLoss = Mathf.Max(0f, BloodLoss - replaced);
                result = $"Saline infused; blood loss improved by {replaced:0}%";
                LastEvent = result;
                EvaluateState(settings, now);
                return true;
            }

            // With no region given, the treatment is applied to every region.
            if (region.HasValue)
            {
                _body[region.Value].ApplyTreatment(treatment, now);
                result = $"{treatment.DisplayName()} applied to {region.Value.DisplayName()}";
            }
            else
            {
                foreach (MedicalBodyStatus status in _bodyStatuses) status.ApplyTreatment(treatment, now);
                result = $"{treatment.DisplayName()} applied to all regions";
            }
            // Medkit also restores 20 points of blood volume, floored at 0, in addition to its
            // per-region effect.
            if (treatment == MedicalTreatmentType.Medkit) BloodLoss = Mathf.Max(0f, BloodLoss - 20f);
            LastEvent = result;
            EvaluateState(settings, now);
            return true;
        }

        internal float GetIncapacitatedRemaining(MedicalSettings settings, float now)
        {
            // Example: IncapacitatedSeconds of 30, started at 100 and now at 112 leaves 18. An
            // unset start returns 0.
            if (State != MedicalState.Incapacitated || IncapacitatedStartedAt < 0f) return 0f;
            return Mathf.Max(0f, settings.IncapacitatedSeconds - (now - IncapacitatedStartedAt));
        }

        internal float GetDeadRemaining(MedicalSettings settings, float now)
        {
            if (State != MedicalState.Dead || DeadStartedAt < 0f) return 0f;
            // A Milsim session adds its respawn delay; the earliest respawn time is then handed to
            // the respawn-wave calculation, which returns the remaining time.
            float respawnDelay = MilsimModule.SessionActive ? MilsimRules.RespawnDelaySeconds : 0f;
            return MilsimModule.GetRespawnWaveRemaining(DeadStartedAt + settings.DeadSeconds + respawnDelay, now);
        }

        internal float GetRespawningRemaining(MedicalSettings settings, float now)
        {
            if (State != MedicalState.Respawning) return 0f;
            // Measured from LastStateChangeTime, which SetState stamped when Respawning was
            // entered.
            return Mathf.Max(0f, settings.RespawnResetSeconds - (now - LastStateChangeTime));
        }

        internal void ApplyExternalDeath(float now, string reason)
        {
            // Already dead or respawning players are left alone, so an outside death event cannot
            // restart the death timer.
            if (State == MedicalState.Dead || State == MedicalState.Respawning) return;
            Kill(now, string.IsNullOrWhiteSpace(reason) ? "BONELAB player death" : reason);
        }

        internal bool ApplyExternalRespawn(float now, string reason)
        {
            // Only a Dead profile can be moved to Respawning this way; the return value tells the
            // caller whether it happened.
            if (State != MedicalState.Dead) return false;
            SetState(MedicalState.Respawning, now, string.IsNullOrWhiteSpace(reason) ? "BONELAB respawn" : reason);
            return true;
        }

        internal bool CompleteRespawn(float now, string reason)
        {
            if (State != MedicalState.Respawning) return false;
            Reset(now, string.IsNullOrWhiteSpace(reason) ? "Respawn transaction complete" : reason);
            return true;
        }

        internal string FormatStatusLine(MedicalSettings settings, float now)
        {
            // Adds only the timer for the current state: incapacitation countdown, death
            // countdown, or nothing.
            string timers = State == MedicalState.Incapacitated
                ? $" | incap {GetIncapacitatedRemaining(settings, now):0}s"
                : State == MedicalState.Dead
                    ? $" | dead {GetDeadRemaining(settings, now):0}s"
                    : "";
            string meds = MorphineActive ? $" | morphine {Mathf.Max(0f, MorphineUntil - now):0}s" : "";
            return $"{DisplayName} | {State.DisplayName()} | trauma {TotalTrauma:0} | blood loss {BloodLoss:0}% | move {MovementScalar:0.00} | handling {HandlingScalar:0.00}{timers}{meds}";
        }

        private void ReduceTraumaBelowIncapacitation(MedicalSettings settings)
        {
            // Revive is a medical concession, not the same thing as clearing
            // wounds.  Scale body traumas only far enough to re-enter critical,
            // while deliberately leaving bleeding and morphine state untouched.
            for (int pass = 0; pass < 6; pass++)
            {
                float chest = _body[MedicalBodyRegion.Chest].Trauma;
                float total = TotalTrauma;
                float scale = 1f;
                if (chest > 0f) scale = Mathf.Min(scale, (settings.ChestIncapacitatedTrauma * 0.9f) / chest);
                if (total > 0f) scale = Mathf.Min(scale, (settings.TotalIncapacitatedTrauma * 0.9f) / total);
                if (scale >= 1f) return;
                foreach (MedicalBodyStatus status in _bodyStatuses) status.ScaleTrauma(scale);
            }
        }

        private void ApplyBleeding(float deltaTime, MedicalSettings settings)
        {
            if (deltaTime <= 0f || !HasActiveBleeding) return;
            // Blood loss grows by total bleed rate times BleedoutScale times deltaTime and is
            // clamped to the range 0 to 120.
            BloodLoss = Mathf.Clamp(BloodLoss + TotalBleedRate * settings.BleedoutScale * deltaTime, 0f, 120f);
        }

        private void EvaluateState(MedicalSettings settings, float now)
        {
            // Death thresholds are checked before the Incapacitated early return, so an
            // incapacitated player can still die here but is never improved by evaluation. Within
            // this class, Incapacitated is left only through Revive, Kill or Reset.
            if (State == MedicalState.Dead || State == MedicalState.Respawning) return;
            float chest = _body[MedicalBodyRegion.Chest].Trauma;
            if (chest >= settings.ChestDeathTrauma || BloodLoss >= settings.BloodLossDeath)
            {
                Kill(now, chest >= settings.ChestDeathTrauma ? "Fatal chest trauma" : "Blood loss");
                return;
            }
            if (State == MedicalState.Incapacitated) return;
            // Thresholds run from most to least severe, and the first one matched wins.
            if (chest >= settings.ChestIncapacitatedTrauma || BloodLoss >= settings.BloodLossIncapacitated || TotalTrauma >= settings.TotalIncapacitatedTrauma)
            {
                SetState(MedicalState.Incapacitated, now, "Medical threshold reached");
                return;
            }
            if (chest >= settings.ChestCriticalTrauma || BloodLoss >= settings.BloodLossCritical || TotalTrauma >= settings.TotalCriticalTrauma)
            {
                SetState(MedicalState.Critical, now, "Critical injuries detected");
                return;
            }
            // The small 0.1 margins let floating-point residue count as Alive.
            if (TotalTrauma > 0.1f || BloodLoss > 0.1f)
            {
                SetState(MedicalState.Injured, now, "Injuries detected");
                return;
            }
            SetState(MedicalState.Alive, now, "Stable");
        }

        private void Kill(float now, string reason)
        {
            SetState(MedicalState.Dead, now, reason);
            // DeadStartedAt is stamped here because SetState only clears it, and a dead player
            // cannot also carry an incapacitation start.
            DeadStartedAt = now;
            IncapacitatedStartedAt = -1f;
        }

        private void SetState(MedicalState newState, float now, string reason)
        {
            // A repeat of the current state only updates LastEvent, so repeated evaluations keep
            // the existing timers and emit no telemetry.
            if (State == newState)
            {
                LastEvent = reason;
                return;
            }
            MedicalState oldState = State;
            State = newState;
            LastStateChangeTime = now;
            LastEvent = reason;
            // Incapacitation start is kept when moving to Dead and cleared for every other state;
            // Kill clears it afterwards anyway.
            if (newState == MedicalState.Incapacitated) IncapacitatedStartedAt = now;
            else if (newState != MedicalState.Dead) IncapacitatedStartedAt = -1f;
            if (newState != MedicalState.Dead) DeadStartedAt = -1f;
            // Emits one telemetry event per real transition, with a snapshot of trauma, blood loss
            // and bleed rate taken after the change.
            DiagnosticsTelemetry.Event(
                "medical",
                "profile_state_changed",
                "info",
                $"{DisplayName} | {oldState.DisplayName()} -> {newState.DisplayName()} | reason {reason} | trauma {TotalTrauma:0.#} | blood {BloodLoss:0.#}% | bleed {TotalBleedRate:0.###}/s");
        }
    }
}
