/*
 * Runs at most one CPR attempt at a time, entirely in static state. TryStart checks the selected
 * patient and arms the session. Update, called each frame while Active, looks the patient up
 * again, feeds both hands into TrackCompressions, enforces the stall limit and hands off to
 * Complete once enough compressions are counted. Complete and Abort both call Reset before raising
 * Finished. Prompt, HandsOnChest, Compressions and DescribeRate are there for display code to
 * poll.
 */
using System;
using System.Linq;
using BoneLib;
using Il2CppSLZ.Marrow;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.FusionSync;
using UnityEngine;

namespace DalvoRo.Modules.Medical
{
    // CPR, made of the medic's hands rather than a menu. The rescuer places both hands over the
    // survivor's chest and presses down; each completed downstroke is one compression. Ten count as a
    // cycle, after which the ordinary revive request goes out.
    //
    // The attempt is abandoned when the patient disappears, leaves treatment range, dies or
    // respawns, or when compressions stall.
    internal static class MedicalCprSession
    {
        internal const int RequiredCompressions = 10;
        private const float HandReachMeters = 0.70f;

        // How far the hands must travel below the baseline before a downstroke opens.
        private const float CompressionDepthMeters = 0.055f;

        // How close to the baseline the hands must come back before a downstroke is counted.
        private const float ReleaseDepthMeters = 0.022f;

        // A counted compression may not follow another this quickly; this throws away jitter from
        // tracking noise.
        private const float MinCompressionIntervalSeconds = 0.22f;

        // After this long without a counted compression the attempt is dropped.
        private const float StallSeconds = 12f;

        // Target interval between compressions and the tolerance around it for the rhythm prompt.
        private const float IdealIntervalSeconds = 0.55f;
        private const float RhythmToleranceSeconds = 0.22f;

        private static float _handBaselineHeight;
        private static bool _hasBaseline;
        private static bool _inDownstroke;
        private static float _lastActivityAt;
        private static float _lastRhythmInterval;

        /// <summary>
        /// Matched against FusionSyncPeer.Key every frame in Update. It is empty whenever no
        /// attempt is running.
        /// </summary>
        internal static string PatientKey { get; private set; } = "";
        internal static string PatientName { get; private set; } = "";
        internal static bool Active { get; private set; }
        internal static int Compressions { get; private set; }
        internal static CprPrompt Prompt { get; private set; } = CprPrompt.PlaceHands;
        internal static float LastCompressionAt { get; private set; }
        internal static bool HandsOnChest { get; private set; }

        /// <summary>
        /// Fraction of the cycle still to do. For example, 4 of 10 compressions gives 1 − 0.4 =
        /// 0.6.
        /// </summary>
        internal static float Remaining01 =>
            1f - Mathf.Clamp01(Compressions / (float)RequiredCompressions);

        /// <summary>
        /// Carries a success flag and a message. Abort always passes false, and Complete passes
        /// whether the revive request was sent.
        /// </summary>
        internal static event Action<bool, string> Finished;

        /// <summary>
        /// Does not clear LastCompressionAt or _lastActivityAt, because TryStart sets both right
        /// after calling it. _handBaselineHeight is also kept but ignored while _hasBaseline is
        /// false.
        /// </summary>
        internal static void Reset()
        {
            Active = false;
            PatientKey = "";
            PatientName = "";
            Compressions = 0;
            Prompt = CprPrompt.PlaceHands;
            HandsOnChest = false;
            _hasBaseline = false;
            _inDownstroke = false;
            _lastRhythmInterval = 0f;
        }

        internal static bool TryStart(out string result)
        {
            FusionSyncPeer patient = MedicalTargeting.GetSelectedRemotePatient();
            if (patient == null)
            {
                result = "CPR is for a downed teammate - select them first";
                return false;
            }

            // On failure, IsInTreatmentRange fills result with the message that is returned to the
            // caller.
            if (!MedicalTargeting.IsInTreatmentRange(patient, out result))
                return false;

            // Only an incapacitated teammate can be revived.
            if (
                !string.Equals(
                    patient.MedicalState,
                    MedicalState.Incapacitated.ToString(),
                    StringComparison.Ordinal
                )
            )
            {
                result = patient.DisplayName + " is not incapacitated";
                return false;
            }

            // Checked before anything starts, not just at the end.
            if (!MedicalModule.CanStartRemoteTreatment(patient.PlatformId, patient.DisplayName,
                    MedicalTreatmentType.Revive, out result))
                return false;

            // Clears whatever was left over from an earlier attempt before the new patient is
            // recorded.
            Reset();
            Active = true;
            PatientKey = patient.Key;
            PatientName = patient.DisplayName;
            _lastActivityAt = GalriBexClock.Now;
            // Zero means no compression has been counted yet. This lets the first stroke skip the
            // minimum interval and be rated against the ideal interval.
            LastCompressionAt = 0f;
            result = "CPR started on " + patient.DisplayName;
            DiagnosticsTelemetry.Event(
                "medical_ui",
                "cpr_started",
                "info",
                $"{patient.DisplayName} ({patient.PlatformId}) | required {RequiredCompressions}"
            );
            return true;
        }

        internal static void Abort(string reason)
        {
            // Aborting an inactive session neither logs an event nor raises Finished.
            if (!Active)
                return;

            DiagnosticsTelemetry.Event(
                "medical_ui",
                "cpr_aborted",
                "warning",
                $"{PatientName} | compressions {Compressions}/{RequiredCompressions} | {reason}"
            );
            // The reset comes first, so Finished handlers already see an inactive session with its
            // counters cleared.
            Reset();
            Finished?.Invoke(false, reason);
        }

        internal static void Update()
        {
            if (!Active)
                return;

            // The patient is found again by key each frame, so a peer that drops out of the list
            // ends the attempt.
            FusionSyncPeer patient = FusionSyncModule.Peers.FirstOrDefault(p => p.Key == PatientKey);
            if (patient == null)
            {
                Abort(PatientName + " is no longer visible");
                return;
            }

            if (!MedicalTargeting.IsInTreatmentRange(patient, out string rangeResult))
            {
                Abort(rangeResult);
                return;
            }

            // Uses the same ordinal comparison against enum names as TryStart, so the peer's state
            // text must match exactly.
            if (
                string.Equals(patient.MedicalState, MedicalState.Dead.ToString(), StringComparison.Ordinal)
                || string.Equals(patient.MedicalState, MedicalState.Respawning.ToString(), StringComparison.Ordinal)
            )
            {
                Abort(PatientName + " could not be saved");
                return;
            }

            // Tracking runs before the stall check, so a compression counted this frame refreshes
            // _lastActivityAt in time.
            TrackCompressions(patient);

            // Measured from the start or from the last counted compression. Keeping hands on the
            // chest without completing strokes does not reset it, so 12 s of hands resting there
            // still aborts.
            if (GalriBexClock.Now - _lastActivityAt > StallSeconds)
            {
                Abort("CPR stopped - compressions were not continued");
                return;
            }

            // Completion is checked only after every abort check has passed this frame.
            if (Compressions < RequiredCompressions)
                return;

            Complete(patient);
        }

        /// <summary>
        /// The chest point is simply the peer's remote position, which the 0.70 m reach is measured
        /// from.
        /// </summary>
        internal static Vector3 GetChestPosition(FusionSyncPeer patient)
        {
            return MedicalTargeting.RemotePosition(patient);
        }

        private static void TrackCompressions(FusionSyncPeer patient)
        {
            Vector3 chest = GetChestPosition(patient);

            // Both hands are required.
            bool leftOnChest = TryGetHand(false, out Vector3 left)
                && Vector3.Distance(left, chest) <= HandReachMeters;
            // If either hand is out of reach or cannot be read, the hands do not count as on the
            // chest.
            bool rightOnChest = TryGetHand(true, out Vector3 right)
                && Vector3.Distance(right, chest) <= HandReachMeters;
            HandsOnChest = leftOnChest && rightOnChest;

            // Losing contact drops the baseline and any open stroke, so the next contact starts
            // measuring from a new baseline. The prompt shows Lost only once at least one
            // compression has been counted.
            if (!HandsOnChest)
            {
                _hasBaseline = false;
                _inDownstroke = false;
                Prompt = Compressions > 0 ? CprPrompt.Lost : CprPrompt.PlaceHands;
                return;
            }

            // The stroke is measured on the average height of both palms.
            float averageHeight = (left.y + right.y) * 0.5f;
            if (!_hasBaseline)
            {
                // The first frame with both hands on the chest only records the baseline, and
                // depth is judged from the next frame on.
                _handBaselineHeight = averageHeight;
                _hasBaseline = true;
                Prompt = CprPrompt.Compress;
                return;
            }

            // The baseline follows the hands upward and sinks slowly, so tracking noise cannot
            // masquerade as a stroke.
            _handBaselineHeight = Mathf.Max(
                averageHeight,
                _handBaselineHeight - GalriBexClock.Delta * 0.05f
            );

            // The baseline sinks at no more than 0.05 m per second and never below the hands.
            // Hands drifting down at, say, 0.03 m/s therefore drag the baseline with them, and
            // depth stays near zero. A press is needed to open a stroke.
            float depth = _handBaselineHeight - averageHeight;
            if (!_inDownstroke)
            {
                // For example, pushing the hands 6 cm below the baseline exceeds 0.055 m and opens
                // a downstroke.
                if (depth >= CompressionDepthMeters)
                    _inDownstroke = true;
                return;
            }

            // The gap between the 0.055 m opening depth and the 0.022 m release depth is a
            // hysteresis band. A stroke opened at 6 cm counts only once the hands rise back to
            // within 2.2 cm of the baseline.
            if (depth > ReleaseDepthMeters)
                return;

            // The baseline snaps to the current height so the next stroke is measured from where
            // this one was released.
            _inDownstroke = false;
            _handBaselineHeight = averageHeight;

            float now = GalriBexClock.Now;
            // A stroke that closes within 0.22 s of the last counted one is dropped. Because the
            // downstroke is already closed, it refreshes neither the count nor the activity time.
            if (LastCompressionAt > 0f && now - LastCompressionAt < MinCompressionIntervalSeconds)
                return;

            // The first counted compression is given the ideal interval, so it always rates Good.
            float interval = LastCompressionAt > 0f ? now - LastCompressionAt : IdealIntervalSeconds;
            _lastRhythmInterval = interval;
            LastCompressionAt = now;
            _lastActivityAt = now;

            Compressions++;

            // With 0.55 ± 0.22 s, intervals under 0.33 s rate TooFast and over 0.77 s rate
            // TooSlow. For example, 0.40 s rates Good and 0.30 s rates TooFast.
            Prompt = interval < IdealIntervalSeconds - RhythmToleranceSeconds
                ? CprPrompt.TooFast
                : interval > IdealIntervalSeconds + RhythmToleranceSeconds
                    ? CprPrompt.TooSlow
                    : CprPrompt.Good;
            PulseHaptics();
        }

        /// <summary>
        /// Name and count are copied before Reset clears them, because the telemetry and the
        /// Finished message still need them.
        /// </summary>
        private static void Complete(FusionSyncPeer patient)
        {
            string name = PatientName;
            int count = Compressions;
            Reset();

            // The server still decides from its own copy of the state.
            bool sent = FusionSyncModule.RequestTreatment(
                patient,
                MedicalTreatmentType.Revive,
                null,
                out string result
            );
            // The event name and level depend only on whether the request was sent, not on whether
            // the revive later takes effect.
            DiagnosticsTelemetry.Event(
                "medical_ui",
                sent ? "cpr_completed" : "cpr_send_failed",
                sent ? "info" : "warning",
                $"{name} | compressions {count} | {result}"
            );
            // A heartbeat is requested only after a successful send.
            if (sent)
                FusionSyncModule.RequestHeartbeat();
            Finished?.Invoke(
                sent,
                sent ? "CPR sent to " + name + "; waiting for confirmation" : result
            );
        }

        internal static string DescribePrompt()
        {
            return Prompt switch
            {
                CprPrompt.PlaceHands => "PLACE BOTH HANDS ON THE CHEST",
                CprPrompt.Compress => "PUSH DOWN - HARD AND FAST",
                CprPrompt.TooFast => "SLOW DOWN",
                CprPrompt.TooSlow => "FASTER",
                CprPrompt.Good => "GOOD RHYTHM - KEEP GOING",
                CprPrompt.Lost => "HANDS BACK ON THE CHEST",
                _ => "",
            };
        }

        internal static string DescribeRate()
        {
            // Converts the last interval to compressions per minute. For example, 0.55 s gives 60
            // / 0.55 ≈ 109 CPM. Before any compression the interval is 0, so dashes are shown.
            return _lastRhythmInterval <= 0.01f
                ? "-- CPM"
                : $"{Mathf.RoundToInt(60f / _lastRhythmInterval)} CPM";
        }

        /// <summary>
        /// Prefers the palm transform and falls back to the hand's own transform. Any exception
        /// leaves position at zero and returns false.
        /// </summary>
        private static bool TryGetHand(bool rightHand, out Vector3 position)
        {
            position = Vector3.zero;
            try
            {
                Hand hand = rightHand ? Player.RightHand : Player.LeftHand;
                if (hand == null)
                    return false;

                Transform palm = hand.palmPositionTransform;
                position = palm != null ? palm.position : hand.transform.position;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Any failure while pulsing the controllers is swallowed, so haptics cannot interrupt
        /// compression counting.
        /// </summary>
        private static void PulseHaptics()
        {
            try
            {
                if (!Player.ControllersExist)
                    return;
                Player.LeftController?.Haptic(0.6f);
                Player.RightController?.Haptic(0.6f);
            }
            catch
            {
            }
        }
    }
}
