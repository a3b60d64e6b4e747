/*
 * Runs at most one timed medical treatment at a time, on the local player or on a selected remote
 * peer. Start checks CanStart, then snapshots the patient, region, clock, damage count and local
 * position into the shared Active run. Each Update call first checks ShouldCancel, which cancels
 * through Cancel and raises Interrupted. Once the duration has elapsed, it clears Active and
 * either applies the treatment locally or sends a request to the peer, then raises Completed.
 * Reset clears Active without raising any event.
 */
using System;
using System.Linq;
using MelonLoader;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.FusionSync;
using DalvoRo.Modules.GalriBexUI;
using UnityEngine;

namespace DalvoRo.Modules.Medical;

/// <summary>
/// Snapshot of one treatment run; later checks compare live game state against these start values.
/// </summary>
internal sealed class MedicalTreatmentRun
{
    internal string PatientKey;
    internal string PatientName;
    internal ulong PatientPlatformId;
    internal MedicalTreatmentOption Option;
    internal MedicalBodyRegion? Region;
    internal float StartedAt;
    internal float Duration;
    internal int StartDamageCount;
    internal Vector3 StartPosition;
    internal bool HasStartPosition;

    internal MedicalTreatmentType Treatment => Option.Treatment;
    /// <summary>
    /// Start stores the literal key "self" when no remote patient was selected, so this is the only
    /// self/remote switch.
    /// </summary>
    internal bool IsSelf => PatientKey == "self";
    /// <summary>
    /// Clamped at zero, so a clock reading earlier than StartedAt never gives negative elapsed
    /// time.
    /// </summary>
    internal float Elapsed => Mathf.Max(0f, GalriBexClock.Now - StartedAt);
    internal float Remaining => Mathf.Max(0f, Duration - Elapsed);
    /// <summary>
    /// For example, 1.5 s elapsed of a 3 s duration gives 0.5; durations of 0.01 s or less report
    /// complete.
    /// </summary>
    internal float Progress01 => Duration <= 0.01f ? 1f : Mathf.Clamp01(Elapsed / Duration);

    internal string RegionLabel => Region.HasValue ? Region.Value.DisplayName() : "Whole Body";
}

/// <summary>
/// Runs timed treatment actions on the local player or a remote patient.
/// A run completes once its duration has elapsed and is interrupted by damage,
/// movement, or losing the patient.
/// </summary>
internal static class MedicalTreatmentRunner
{
    /// <summary>
    /// The single run in progress, or null; Update, Cancel and Reset all act on this one value.
    /// </summary>
    internal static MedicalTreatmentRun Active { get; private set; }

    internal static bool IsRunning => Active != null;

    /// <summary>
    /// Completed receives the run, whether the apply or send succeeded, and its message;
    /// Interrupted receives the run and the cancel reason.
    /// </summary>
    internal static event Action<MedicalTreatmentRun, bool, string> Completed;
    internal static event Action<MedicalTreatmentRun, string> Interrupted;

    internal static void Reset()
    {
        Active = null;
    }

    /// <summary>
    /// Checks run in a fixed order and stop at the first failure: null option, self-treatment
    /// readiness (only when no remote peer is selected), supply (skipped for interactive CPR),
    /// remote eligibility, then range. result holds the text from the last check that ran.
    /// </summary>
    internal static bool CanStart(MedicalTreatmentOption option, out string result)
    {
        result = "Ready";
        if (option == null)
        {
            result = "No treatment selected";
            return false;
        }

        FusionSyncPeer targetPeer = MedicalTargeting.GetSelectedRemotePatient();
        if (targetPeer == null && !MedicalModule.CanStartSelfTreatment(out result))
            return false;

        if (!option.IsInteractiveCpr && !MedicalModule.CanUseTreatmentSupply(option.Treatment, out result))
            return false;

        if (targetPeer == null)
            return true;

        if (!MedicalModule.CanStartRemoteTreatment(targetPeer.PlatformId, targetPeer.DisplayName, option.Treatment, out result))
            return false;

        return MedicalTargeting.IsInTreatmentRange(targetPeer, out result);
    }

    internal static bool Start(MedicalTreatmentOption option, out string result)
    {
        if (!CanStart(option, out result))
        {
            DiagnosticsTelemetry.Event("medical_ui", "treatment_start_blocked", "warning",
                $"{Describe(option, MedicalTargeting.GetPatientLabel())} | {result}");
            return false;
        }

        FusionSyncPeer targetPeer = MedicalTargeting.GetSelectedRemotePatient();
        // If no local position is available, the movement-interrupt check is disabled for the
        // whole run.
        bool hasStartPosition = FusionSyncModule.TryGetLocalPosition(out Vector3 startPosition);

        // With no remote peer the platform id is 0; the region is only kept when the option uses
        // one, and null later means whole body. Duration is raised to at least 0.25 s, so an
        // option duration of 0 runs for 0.25 s.
        Active = new MedicalTreatmentRun
        {
            PatientKey = targetPeer == null ? "self" : targetPeer.Key,
            PatientName = targetPeer == null ? "Self" : targetPeer.DisplayName,
            PatientPlatformId = targetPeer != null ? targetPeer.PlatformId : 0UL,
            Option = option,
            Region = option.UsesRegion ? MedicalTargeting.SelectedRegion : null,
            StartedAt = GalriBexClock.Now,
            Duration = Mathf.Max(0.25f, option.Duration),
            StartDamageCount = MedicalModule.RealDamageCount,
            StartPosition = startPosition,
            HasStartPosition = hasStartPosition
        };

        result = $"{option.Label} started on {Active.PatientName}";
        DiagnosticsTelemetry.Event("medical_ui", "treatment_started", "info",
            $"{Describe(option, Active.PatientName)} | duration {Active.Duration:0.0}s | hasStartPosition {hasStartPosition}");
        return true;
    }

    /// <summary>
    /// Active is cleared before logging and raising Interrupted, so handlers already see IsRunning
    /// as false.
    /// </summary>
    internal static void Cancel(string reason)
    {
        MedicalTreatmentRun run = Active;
        if (run == null)
            return;

        Active = null;
        DiagnosticsTelemetry.Event("medical_ui", "treatment_interrupted", "warning",
            $"{Describe(run.Option, run.PatientName)} | elapsed {run.Elapsed:0.0}/{run.Duration:0.0}s | {reason}");
        Interrupted?.Invoke(run, reason);
    }

    internal static void Update()
    {
        MedicalTreatmentRun run = Active;
        if (run == null)
            return;

        // Cancellation is tested before completion, so damage taken on the finishing call still
        // interrupts the run instead of applying it.
        if (ShouldCancel(run, out string cancelReason))
        {
            Cancel(cancelReason);
            return;
        }

        if (run.Elapsed < run.Duration)
            return;

        // Cleared before applying, so Completed handlers see no active run even if the apply
        // fails.
        Active = null;
        bool ok;
        string message;

        if (run.IsSelf)
        {
            ok = MedicalModule.ApplyTreatment(run.Treatment, run.Region, out message);
            DiagnosticsTelemetry.Event("medical_ui", ok ? "self_treatment_completed" : "self_treatment_failed",
                ok ? "info" : "warning", $"{Describe(run.Option, run.PatientName)} | {message}");
        }
        else
        {
            // The peer is looked up again by key because it may have left since the last cancel
            // check.
            FusionSyncPeer peer = FusionSyncModule.Peers.FirstOrDefault(p => p.Key == run.PatientKey);
            if (peer == null)
            {
                ok = false;
                message = $"{run.PatientName} is no longer visible";
                DiagnosticsTelemetry.Event("medical_ui", "remote_treatment_send_failed", "warning",
                    $"{Describe(run.Option, run.PatientName)} | patient disappeared before send");
            }
            else
            {
                ok = FusionSyncModule.RequestTreatment(peer, run.Treatment, run.Region, out message);
                DiagnosticsTelemetry.Event("medical_ui", ok ? "remote_treatment_requested" : "remote_treatment_send_failed",
                    ok ? "info" : "warning", $"{Describe(run.Option, run.PatientName)} | {message}");
            }
        }

        // A heartbeat is requested only after a successful apply or send.
        if (ok)
            FusionSyncModule.RequestHeartbeat();

        Completed?.Invoke(run, ok, message);
    }

    /// <summary>
    /// Damage and movement apply to every run; visibility, range, staleness and patient state are
    /// checked only for remote runs, in that order. For example, moving 2.3 m past the limit yields
    /// "Interrupted: moved 2.3m".
    /// </summary>
    private static bool ShouldCancel(MedicalTreatmentRun run, out string reason)
    {
        reason = "";

        // Any change in the damage count since Start counts as damage, not only an increase.
        if (run.StartDamageCount != MedicalModule.RealDamageCount)
        {
            reason = "Interrupted: you took damage";
            return true;
        }

        if (run.HasStartPosition && FusionSyncModule.TryGetLocalPosition(out Vector3 current))
        {
            float moved = Vector3.Distance(run.StartPosition, current);
            if (moved > MedicalModule.TreatmentMoveCancelMeters)
            {
                reason = $"Interrupted: moved {moved:0.0}m";
                return true;
            }
        }

        if (run.IsSelf)
            return false;

        FusionSyncPeer peer = FusionSyncModule.Peers.FirstOrDefault(p => p.Key == run.PatientKey);
        if (peer == null)
        {
            reason = $"{run.PatientName} is no longer visible";
            return true;
        }

        if (!MedicalTargeting.IsInTreatmentRange(peer, out reason))
            return true;

        // Stale means the time since the peer was last seen exceeds PeerTimeout, even if the peer
        // is still listed.
        if (Mathf.Max(0f, GalriBexClock.Now - peer.LastSeenTime) > FusionSyncModule.PeerTimeout)
        {
            reason = $"{run.PatientName} telemetry is stale";
            return true;
        }

        // The peer's state is a string compared to enum names; a dead or respawning patient only
        // keeps a Revive run.
        if ((peer.MedicalState == MedicalState.Dead.ToString() || peer.MedicalState == MedicalState.Respawning.ToString())
            && run.Treatment != MedicalTreatmentType.Revive)
        {
            reason = $"{run.PatientName} can no longer receive {run.Option.Label}";
            return true;
        }

        return false;
    }

    /// <summary>
    /// The region text comes from the currently selected region, not the region stored on a run.
    /// </summary>
    private static string Describe(MedicalTreatmentOption option, string patientName)
    {
        string name = string.IsNullOrWhiteSpace(patientName) ? "unknown patient" : patientName;
        string action = option?.Label ?? "Treatment";
        string region = option != null && option.UsesRegion
            ? MedicalTargeting.SelectedRegion.DisplayName()
            : "all/no region";
        return $"{action} -> {name} | region {region}";
    }
}
