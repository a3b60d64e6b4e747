/*
 * Keeps the local player's avatar within the Milsim team policy: a loadout preset avatar if one is
 * set, otherwise the team's avatar whitelist. Update polls on a timer and re-checks only when the
 * observed barcode, the team or the policy signature has changed, or while a strict retry window
 * is open. EnforceNow forces a check, and reasons containing game_start, deploy, respawn or
 * loadout open an eight-second strict window with faster retries. EnforceLocalAvatar compares the
 * current barcode with the allowed list, narrows it to avatars choosable on this PC, picks one and
 * swaps through Fusion when a network is active, or through a reflected SwapAvatarCrate method
 * otherwise. All of this state lives in static fields shared by these paths; OnSceneReady and
 * OnNetworkLost reset it, and every check is deferred while the player is medically down or the
 * rig is missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BoneLib;
using MelonLoader;
using RigManager = Il2CppSLZ.Marrow.RigManager;
using UnityEngine;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.FusionSync;
using DalvoRo.Modules.Medical;

namespace DalvoRo.Modules.Milsim
{
    internal static class MilsimAvatarWhitelist
    {
        /// <summary>
        /// Normal gap between Update checks when no strict retry is pending.
        /// </summary>
        private const float AvatarChangePollSeconds = 1f;
        /// <summary>
        /// Minimum time between swap attempts; success, failure and the nothing-installed skip all
        /// restart it, and EnforceLocalAvatar returns early inside it.
        /// </summary>
        private const float SwapCooldownSeconds = 4f;
        /// <summary>
        /// Faster poll gap used during a strict retry window that is not yet satisfied, and after
        /// medical or missing-rig deferrals.
        /// </summary>
        private const float StrictRetryIntervalSeconds = 0.35f;

        /// <summary>
        /// Used for every reflection lookup, so private and static members of the game's wrapper
        /// types are found as well.
        /// </summary>
        private static readonly BindingFlags AnyMember =
            BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Starts far in the past so the first enforcement after load is not blocked by the swap
        /// cooldown.
        /// </summary>
        private static float _lastSwapAt = -100f;
        private static float _nextEnforceAt = 0f;
        /// <summary>
        /// Last barcode successfully swapped to; PickAvatar tries to avoid choosing it again.
        /// </summary>
        private static string _lastForcedBarcode = "";
        /// <summary>
        /// Barcode seen at the last check, compared in Update to detect an avatar change; it is
        /// empty when the barcode could not be read.
        /// </summary>
        private static string _lastObservedBarcode = "";
        /// <summary>
        /// Result of PolicySignature at the last check; any change in loadout avatar or whitelist
        /// makes Update re-check.
        /// </summary>
        private static string _lastPolicySignature = "";
        private static MilsimTeam _lastPolicyTeam = MilsimTeam.Unassigned;
        /// <summary>
        /// True once the current avatar matched policy or no policy applies; while it is true and
        /// nothing changed, Update does no work.
        /// </summary>
        private static bool _policySatisfied;
        private static float _nextPolicyLogAt;
        private static float _nextRejectLogAt;
        /// <summary>
        /// Clock time at which the strict retry window ends; -1 means no window is open.
        /// </summary>
        private static float _strictRetryUntil = -1f;
        private static string _strictRetryReason = "";
        /// <summary>
        /// Swap-method cache filled by ResolveSwapMethod. No reset method clears it, so it is
        /// resolved once and kept, even when the lookup found nothing.
        /// </summary>
        private static MethodInfo? _swapMethod;
        private static bool _swapMethodResolved;
        private static bool _swapMethodIsInstance;

        internal static void Init()
        {
            MelonLogger.Msg("[Milsim] Avatar whitelist ready");
        }

        /// <summary>
        /// Clears all tracking, including the swap cooldown, so the first Update after a scene load
        /// checks and may swap at once.
        /// </summary>
        internal static void OnSceneReady()
        {
            _nextEnforceAt = 0f;
            _lastSwapAt = -100f;
            _lastForcedBarcode = "";
            _lastObservedBarcode = "";
            _lastPolicySignature = "";
            _lastPolicyTeam = MilsimTeam.Unassigned;
            _policySatisfied = false;
            _strictRetryUntil = -1f;
            _strictRetryReason = "";
            _nextPolicyLogAt = 0f;
            MilsimAvatarAvailability.OnSceneReady();
        }

        /// <summary>
        /// Same reset as OnSceneReady except that _lastSwapAt is kept, so a recent swap's cooldown
        /// still applies, and availability data is not reset.
        /// </summary>
        internal static void OnNetworkLost()
        {
            _nextEnforceAt = 0f;
            _lastForcedBarcode = "";
            _lastObservedBarcode = "";
            _lastPolicySignature = "";
            _lastPolicyTeam = MilsimTeam.Unassigned;
            _policySatisfied = false;
            _strictRetryUntil = -1f;
            _strictRetryReason = "";
            _nextPolicyLogAt = 0f;
        }

        /// <summary>
        /// Empty for Unassigned. For example, no preset and a whitelist of a.b and c.d gives
        /// "#a.b,c.d", so editing either part changes the signature.
        /// </summary>
        private static string PolicySignature(MilsimTeam team)
        {
            if (team == MilsimTeam.Unassigned)
                return "";

            return MilsimLoadouts.GetLocalPresetAvatar() + "#" +
                   string.Join(",", MilsimLoadouts.GetTeamAvatarWhitelist(team));
        }

        internal static void Update()
        {
            // Read before the time gate so that the strict state also decides the length of the
            // next interval.
            var strictPending = GalriBexClock.Now < _strictRetryUntil && !_policySatisfied;
            if (!MilsimModule.SessionActive || GalriBexClock.Now < _nextEnforceAt)
                return;

            // Rescheduled before any early return; the medical and rig deferrals later overwrite
            // this with their own short retry.
            _nextEnforceAt = GalriBexClock.Now + (strictPending ? StrictRetryIntervalSeconds : AvatarChangePollSeconds);

            MilsimAvatarAvailability.UpdateHostWarnings();

            if (DeferWhileMedicalDown("poll"))
                return;

            var team = MilsimModule.GetLocalTeam();
            // An unreadable barcode becomes "", which counts as a change when the previous reading
            // was a real barcode.
            string currentBarcode = TryGetCurrentAvatarBarcode(out var observedBarcode) ? observedBarcode : "";
            var avatarChanged = !string.Equals(currentBarcode, _lastObservedBarcode, StringComparison.OrdinalIgnoreCase);
            var policySignature = PolicySignature(team);
            var policyChanged = team != _lastPolicyTeam ||
                                !string.Equals(policySignature, _lastPolicySignature, StringComparison.OrdinalIgnoreCase);

            // Fast path: nothing changed since a satisfied check and no strict retry is pending.
            if (!strictPending && !avatarChanged && !policyChanged && _policySatisfied)
                return;

            // The snapshot is stored before enforcing, so the same state on the next poll is not
            // treated as a change again.
            _lastObservedBarcode = currentBarcode;
            _lastPolicyTeam = team;
            _lastPolicySignature = policySignature;
            PerformanceDiagnostics.Increment("avatar.policy_checks");
            PerformanceDiagnostics.Trace("avatar", avatarChanged ? "avatar_changed" : "policy_changed",
                $"team {team} | avatar {ShortBarcode(currentBarcode)} | stateVersion {MilsimModule.StateVersion}");

            // The reason reported follows this order: strict retry first, then avatar change, then
            // policy change.
            EnforceLocalAvatar(strictPending ? "strict_retry:" + _strictRetryReason : avatarChanged ? "avatar_changed" : "policy_changed");
        }

        /// <summary>
        /// Forces an immediate check. Strict reasons also blank the stored signature and team so
        /// that later polls see a policy change, clear the swap cooldown, and keep retrying for
        /// eight seconds until satisfied.
        /// </summary>
        internal static void EnforceNow(string reason)
        {
            var strict = IsStrictReason(reason);
            // Strict reasons make the next poll due at once; other reasons push it a full poll
            // interval away, since the check runs here anyway.
            _nextEnforceAt = strict ? GalriBexClock.Now : GalriBexClock.Now + AvatarChangePollSeconds;
            _lastPolicySignature = strict ? "" : PolicySignature(MilsimModule.GetLocalTeam());
            _lastPolicyTeam = strict ? MilsimTeam.Unassigned : MilsimModule.GetLocalTeam();
            _policySatisfied = false;
            if (strict)
            {
                // Clearing the cooldown lets a strict enforcement swap even right after a previous
                // swap.
                _lastSwapAt = -100f;
                _strictRetryUntil = GalriBexClock.Now + 8f;
                // Stored so that retries from Update log as "strict_retry:" plus this reason.
                _strictRetryReason = reason ?? "strict";
            }

            if (DeferWhileMedicalDown(reason ?? "enforce_now"))
                return;

            string currentBarcode;
            // Updated only on a successful read, so a failed read keeps the previous observation.
            if (TryGetCurrentAvatarBarcode(out currentBarcode))
                _lastObservedBarcode = currentBarcode;

            PerformanceDiagnostics.Increment("avatar.forced_checks");
            PerformanceDiagnostics.Trace("avatar", "enforce_now", reason ?? "unknown");
            MelonLogger.Msg(
                $"[Milsim][AvatarPolicy] EnforceNow reason={reason ?? "unknown"} strict={strict} " +
                $"session={MilsimModule.SessionActive} team={MilsimModule.GetLocalTeam()} " +
                $"stateVersion={MilsimModule.StateVersion} current={ShortBarcode(_lastObservedBarcode)}");

            EnforceLocalAvatar(reason);
            // A satisfied check closes the strict window; otherwise a strict call schedules its
            // next retry at the short interval.
            if (_policySatisfied)
            {
                _strictRetryUntil = -1f;
                _strictRetryReason = "";
                return;
            }
            if (strict)
                _nextEnforceAt = GalriBexClock.Now + StrictRetryIntervalSeconds;
        }

        /// <summary>
        /// Reads the live barcode and hands it to MilsimLoadouts; when it cannot be read, result
        /// explains this and nothing is added.
        /// </summary>
        internal static bool AddCurrentAvatarToTeam(MilsimTeam team, out string result)
        {
            string barcode;
            if (!TryGetCurrentAvatarBarcode(out barcode))
            {
                result = "Current avatar barcode not found";
                return false;
            }

            return MilsimLoadouts.AddTeamAvatar(team, barcode, out result);
        }

        /// <summary>
        /// Short display name of the current avatar, or "unknown avatar" when the barcode cannot be
        /// read.
        /// </summary>
        internal static string GetCurrentAvatarLabel()
        {
            string barcode;
            return TryGetCurrentAvatarBarcode(out barcode) ? ShortBarcode(barcode) : "unknown avatar";
        }

        /// <summary>
        /// Tries the direct crate barcode, then avatarID, then a reflective search of the rig. It
        /// returns true only when IsUsableAvatarBarcode accepts the value; on false, barcode may
        /// still hold the last rejected candidate.
        /// </summary>
        internal static bool TryGetCurrentAvatarBarcode(out string barcode)
        {
            barcode = "";
            try
            {
                RigManager rig = BoneLib.Player.RigManager;
                if (rig == null)
                    return false;

                // The crate barcode comes first; avatarID is only a fallback when the crate value
                // is missing or looks unusable.
                barcode = rig.AvatarCrate?.Barcode?.ID?.Trim() ?? "";
                if (IsUsableAvatarBarcode(barcode))
                    return true;

                barcode = rig.avatarID?.Trim() ?? "";
                if (IsUsableAvatarBarcode(barcode))
                    return true;
            }
            catch
            {
                // Fall through to reflection-based probing.
            }

            // The second attempt re-reads the rig and searches its members by name through
            // ExtractBarcode, starting at depth 0.
            try
            {
                RigManager rig = BoneLib.Player.RigManager;
                if (rig == null)
                    return false;

                barcode = ExtractBarcode(rig, 0);
                return IsUsableAvatarBarcode(barcode);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Incapacitated / Dead / Respawning must not race avatar swaps.
        /// </summary>
        private static bool DeferWhileMedicalDown(string reason)
        {
            // Any of these three states marks the policy unsatisfied and schedules a short retry,
            // so enforcement resumes soon after the player recovers.
            var med = MedicalModule.LocalState;
            if (med != MedicalState.Incapacitated &&
                med != MedicalState.Dead &&
                med != MedicalState.Respawning)
                return false;

            _policySatisfied = false;
            _nextEnforceAt = GalriBexClock.Now + StrictRetryIntervalSeconds;
            PerformanceDiagnostics.Increment("avatar.deferred_medical_down");
            PerformanceDiagnostics.Trace("avatar", "deferred_medical_down", $"{med.DisplayName()} | {reason}");
            LogPolicy("deferred_medical_down", $"state={med.DisplayName()} reason={reason}");
            return true;
        }

        /// <summary>
        /// Defers enforcement while the local rig is not available yet; tries again shortly.
        /// </summary>
        private static bool DeferWhileRigUnavailable(string reason)
        {
            try
            {
                // Relies on the Unity object truth test, which is false for a missing rig as well
                // as a destroyed one.
                if (BoneLib.Player.RigManager)
                    return false;
            }
            catch
            {
                // Treat a throwing BoneLib getter the same as "not ready".
            }

            // Like the medical deferral, this leaves the policy unsatisfied and retries on the
            // short interval.
            _policySatisfied = false;
            _nextEnforceAt = GalriBexClock.Now + StrictRetryIntervalSeconds;
            PerformanceDiagnostics.Increment("avatar.deferred_rig_unavailable");
            PerformanceDiagnostics.Trace("avatar", "deferred_rig_unavailable", reason ?? "unknown");
            LogPolicy("deferred_rig_unavailable", "reason=" + reason);
            return true;
        }

        /// <summary>
        /// Core check and swap. Unassigned teams and empty allowed lists count as satisfied unless
        /// a strict window is open. A matching avatar sets _policySatisfied; otherwise, outside the
        /// cooldown, it filters to installed avatars, picks one and swaps.
        /// </summary>
        private static void EnforceLocalAvatar(string reason)
        {
            if (DeferWhileRigUnavailable(reason))
                return;

            MilsimTeam team = MilsimModule.GetLocalTeam();
            if (team == MilsimTeam.Unassigned)
            {
                // Inside a strict window it stays unsatisfied, so Update keeps polling while the
                // team assignment may still be arriving.
                var pending = GalriBexClock.Now < _strictRetryUntil;
                _policySatisfied = !pending;
                LogPolicy(pending ? "team_unassigned_retry" : "team_unassigned_skip",
                    $"reason={reason} strictPending={pending} current={GetCurrentAvatarLabel()}");
                return;
            }

            var presetAvatar = MilsimLoadouts.GetLocalPresetAvatar();
            // A loadout preset replaces the whitelist completely as the only allowed avatar.
            IReadOnlyList<string> allowed = string.IsNullOrWhiteSpace(presetAvatar)
                ? MilsimLoadouts.GetTeamAvatarWhitelist(team)
                : new[] { presetAvatar };

            if (allowed.Count == 0)
            {
                var pending = GalriBexClock.Now < _strictRetryUntil;
                _policySatisfied = !pending;
                LogPolicy(pending ? "allowed_empty_retry" : "allowed_empty_skip",
                    $"team={team.DisplayName()} reason={reason} loadoutAvatar={ShortBarcode(presetAvatar)}");
                return;
            }

            // Reset before matching so that every early return below, other than a match, leaves
            // the policy unsatisfied.
            _policySatisfied = false;
            var source = string.IsNullOrWhiteSpace(presetAvatar) ? "team whitelist" : "loadout avatar";
            string current;
            if (TryGetCurrentAvatarBarcode(out current))
            {
                // Exact barcode match that ignores case; no prefix or partial matching is done.
                for (int i = 0; i < allowed.Count; i++)
                {
                    if (!string.Equals(allowed[i], current, StringComparison.OrdinalIgnoreCase))
                        continue;

                    PerformanceDiagnostics.Increment("avatar.allowed");
                    _policySatisfied = true;
                    LogPolicy("allowed", $"team={team.DisplayName()} current={ShortBarcode(current)} source={source} " +
                                         $"allowedCount={allowed.Count} reason={reason}");
                    return;
                }

                // The rejection warning has its own once-per-second limit, separate from
                // LogPolicy's shared limit.
                if (GalriBexClock.Now >= _nextRejectLogAt)
                {
                    _nextRejectLogAt = GalriBexClock.Now + 1f;
                    MelonLogger.Warning(
                        $"[Milsim][AvatarPolicy] Current avatar rejected. team={team.DisplayName()} " +
                        $"current={current} source={source} allowedCount={allowed.Count} " +
                        $"sample={FormatAllowedSample(allowed)} reason={reason}");
                }
            }
            else
            {
                MelonLogger.Warning(
                    $"[Milsim][AvatarPolicy] Current avatar barcode could not be read. " +
                    $"team={team.DisplayName()} source={source} allowedCount={allowed.Count} reason={reason}");
            }

            // Example: a swap at clock 10 and a check at 12.5 gives 2.5 elapsed, so it returns and
            // logs cooldownRemaining=1.50s.
            if (GalriBexClock.Now - _lastSwapAt < SwapCooldownSeconds)
            {
                LogPolicy("swap_cooldown", $"team={team.DisplayName()} cooldownRemaining={(SwapCooldownSeconds - (GalriBexClock.Now - _lastSwapAt)):0.00}s reason={reason}");
                return;
            }

            // Only ever swap to an avatar whose crate actually resolves on this PC.
            IReadOnlyList<string> installed = MilsimAvatarAvailability.Choosable(allowed, out var everyPlayerHasAll);
            // With nothing installed the check counts as satisfied, closes the strict window and
            // starts the cooldown, so Update stops retrying until something changes.
            if (installed.Count == 0)
            {
                _lastSwapAt = GalriBexClock.Now;
                _policySatisfied = true;
                _strictRetryUntil = -1f;
                _strictRetryReason = "";
                DiagnosticsTelemetry.Event("milsim", "avatar_enforce_skipped", "warning", $"{team.DisplayName()} | none of {allowed.Count} allowed avatar(s) installed here | keeping {GetCurrentAvatarLabel()}");
                MelonLogger.Warning(
                    $"[Milsim][AvatarPolicy] No allowed avatar is installed on this PC; keeping the current avatar. " +
                    $"team={team.DisplayName()} allowedCount={allowed.Count} sample={FormatAllowedSample(allowed)}");
                return;
            }
            else if (!everyPlayerHasAll)
            {
                DiagnosticsTelemetry.Event("milsim", "avatar_choice_not_universal", "warning",
                    $"{team.DisplayName()} | every installed allowed avatar is missing for at least one player");
            }

            // Chooses from the installed subset only, never from the full allowed list.
            var target = PickAvatar(installed);
            if (string.IsNullOrWhiteSpace(target))
            {
                MelonLogger.Warning(
                    $"[Milsim][AvatarPolicy] PickAvatar returned empty. team={team.DisplayName()} " +
                    $"allowedCount={allowed.Count} reason={reason}");
                return;
            }

            MelonLogger.Warning(
                $"[Milsim][AvatarPolicy] Swapping avatar. team={team.DisplayName()} " +
                $"target={target} source={source} reason={reason}");

            string result;
            if (SwapAvatar(target, out result))
            {
                // Starts the cooldown, so the next swap attempt comes no sooner than four seconds
                // later.
                _lastSwapAt = GalriBexClock.Now;

                _lastForcedBarcode = target;
                // Recording the target as observed means the next poll compares the live avatar
                // against what was requested.
                _lastObservedBarcode = target;
                DiagnosticsTelemetry.Event("milsim", "avatar_enforced", "info", $"{team.DisplayName()} -> {ShortBarcode(target)} ({reason}; {(string.IsNullOrWhiteSpace(presetAvatar) ? "faction whitelist" : "loadout")})");
                PerformanceDiagnostics.Increment("avatar.swaps");
                PerformanceDiagnostics.Trace("avatar", "swap_success",
                    $"{team.DisplayName()} -> {target} | {reason} | {(string.IsNullOrWhiteSpace(presetAvatar) ? "faction" : "loadout")}");
                // A successful swap closes the strict window, but _policySatisfied stays false
                // until a later check sees the matching avatar.
                _strictRetryUntil = -1f;
                _strictRetryReason = "";
            }
            else
            {
                // A failed swap also starts the cooldown, which limits retries to one every four
                // seconds.
                _lastSwapAt = GalriBexClock.Now;
                DiagnosticsTelemetry.Event("milsim", "avatar_enforce_failed", "warning", result);
                PerformanceDiagnostics.Increment("avatar.swap_failures");
                PerformanceDiagnostics.Trace("avatar", "swap_failed", result + " | " + reason);
                MelonLogger.Warning("[Milsim][AvatarPolicy] Avatar swap failed: " + result);
            }
        }

        /// <summary>
        /// Substring test ignoring case; for example "player_respawned" contains "respawn" and is
        /// strict, while null or blank is never strict.
        /// </summary>
        private static bool IsStrictReason(string reason)
        {
            if (string.IsNullOrWhiteSpace(reason))
                return false;

            return reason.IndexOf("game_start", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   reason.IndexOf("deploy", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   reason.IndexOf("respawn", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   reason.IndexOf("loadout", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// With several candidates it makes up to eight random draws looking for one other than
        /// _lastForcedBarcode. With two options, each draw has a one-in-two chance of avoiding it,
        /// and the final unconditional draw may still repeat it.
        /// </summary>
        private static string PickAvatar(IReadOnlyList<string> allowed)
        {
            if (allowed == null || allowed.Count == 0)
                return "";

            if (allowed.Count == 1)
                return allowed[0];

            for (int attempt = 0; attempt < 8; attempt++)
            {
                // The integer overload of Random.Range excludes the upper bound, so the index
                // stays within 0 to Count-1.
                var candidate = allowed[UnityEngine.Random.Range(0, allowed.Count)];
                if (!string.Equals(candidate, _lastForcedBarcode, StringComparison.OrdinalIgnoreCase))
                    return candidate;
            }

            return allowed[UnityEngine.Random.Range(0, allowed.Count)];
        }

        /// <summary>
        /// Trims and rejects an empty barcode, then tries Fusion when the network is active, and
        /// otherwise (or when Fusion throws) invokes the reflected swap method on the rig or a
        /// static helper.
        /// </summary>
        private static bool SwapAvatar(string barcode, out string result)
        {
            barcode = barcode?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(barcode))
            {
                result = "Avatar barcode is empty";
                return false;
            }

            // Use Fusion's own avatar pipeline when a network is active. Only fall back
            // to the raw RigManager reflection path otherwise or when that fails.
            if (FusionSyncModule.NetworkActive && TrySwapViaFusion(barcode, out result))
                return true;

            try
            {
                RigManager rig = BoneLib.Player.RigManager;
                if (rig == null)
                {
                    result = "No local rig to swap avatar on";
                    return false;
                }

                // For an instance method, target is the current rig; for the static helper it is
                // null.
                MethodInfo? method = ResolveSwapMethod(rig, out var target);
                if (method == null)
                {
                    result = "No SwapAvatarCrate method found on RigManager or BoneLib";
                    return false;
                }

                var parameters = method.GetParameters();
                var args = BuildSwapArguments(parameters, barcode);
                if (args == null)
                {
                    result = "Could not build SwapAvatarCrate arguments for " +
                             method.DeclaringType?.Name;
                    return false;
                }

                // Reflection wraps errors thrown by the method itself, which is why the catch
                // below prefers the inner exception's message.
                method.Invoke(target, args);
                result = "Changed avatar to " + ShortBarcode(barcode);
                return true;
            }
            catch (Exception ex)
            {
                result = "Avatar swap failed: " + (ex.InnerException?.Message ?? ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Swap the local avatar through Fusion's local avatar helper.
        /// </summary>
        private static bool TrySwapViaFusion(string barcode, out string result)
        {
            try
            {
                LabFusion.Player.LocalAvatar.SwapAvatarCrate(barcode);
                result = "Changed avatar to " + ShortBarcode(barcode) + " (Fusion)";
                return true;
            }
            catch (Exception ex)
            {
                result = "Fusion avatar swap failed: " + (ex.InnerException?.Message ?? ex.Message);
                return false;
            }
        }

        /// <summary>
        /// On the first call it looks for a non-static SwapAvatarCrate with at least one parameter
        /// on the rig's type, preferring the fewest parameters, then a static one on
        /// BoneLib.HelperMethods. Later calls return the cache and pair an instance method with
        /// whatever rig is passed in.
        /// </summary>
        private static MethodInfo? ResolveSwapMethod(object? rig, out object? target)
        {
            if (_swapMethodResolved)
            {
                target = _swapMethodIsInstance ? rig : null;
                return _swapMethod;
            }

            // Marked resolved before searching, so a failed search is cached too and never
            // repeated.
            _swapMethodResolved = true;
            _swapMethod = null;
            _swapMethodIsInstance = false;

            if (rig != null)
            {
                var rigParams = rig.GetType().GetMethods(AnyMember)
                    .Where(m => !m.IsStatic &&
                                string.Equals(m.Name, "SwapAvatarCrate", StringComparison.Ordinal) &&
                                m.GetParameters().Length > 0)
                    .OrderBy(m => m.GetParameters().Length)
                    .FirstOrDefault();
                if (rigParams != null)
                {
                    _swapMethod = rigParams;
                    _swapMethodIsInstance = true;
                    MelonLogger.Msg(
                        $"[Milsim][AvatarPolicy] Avatar swap via {rigParams.DeclaringType?.Name}." +
                        $"SwapAvatarCrate({string.Join(",", rigParams.GetParameters().Select(p => p.ParameterType.Name))})");
                    target = rig;
                    return _swapMethod;
                }
            }

            // Only reached when the rig has no usable instance overload, or when rig was null on
            // the first call.
            var helper = typeof(HelperMethods).GetMethods(AnyMember)
                .Where(m => m.IsStatic &&
                            string.Equals(m.Name, "SwapAvatarCrate", StringComparison.Ordinal) &&
                            m.GetParameters().Length > 0)
                .OrderBy(m => m.GetParameters().Length)
                .FirstOrDefault();
            if (helper != null)
            {
                _swapMethod = helper;
                _swapMethodIsInstance = false;
                MelonLogger.Msg(
                    $"[Milsim][AvatarPolicy] Avatar swap via BoneLib.HelperMethods.SwapAvatarCrate (legacy)");
            }
            else
            {
                MelonLogger.Warning(
                    "[Milsim][AvatarPolicy] No SwapAvatarCrate method found on RigManager or BoneLib; " +
                    "avatar enforcement cannot swap avatars");
            }

            target = _swapMethodIsInstance ? rig : null;
            return _swapMethod;
        }

        /// <summary>
        /// Fills each parameter in turn: strings get the barcode, other types get a
        /// barcode-carrying object if one can be built, then the declared default, then false for
        /// bool. Any other value type aborts with null, and other reference types get null.
        /// </summary>
        private static object[]? BuildSwapArguments(ParameterInfo[] parameters, string barcode)
        {
            if (parameters == null || parameters.Length == 0)
                return null;

            var args = new object[parameters.Length];
            for (var i = 0; i < parameters.Length; i++)
            {
                var param = parameters[i];
                var type = param.ParameterType;

                if (type == typeof(string))
                {
                    args[i] = barcode;
                    continue;
                }

                // Tried before defaults, so even an optional parameter receives a barcode object
                // when its type can carry one.
                var crateArg = TryCreateBarcodeArgument(type, barcode);
                if (crateArg != null)
                {
                    args[i] = crateArg;
                    continue;
                }

                if (param.HasDefaultValue)
                {
                    args[i] = param.DefaultValue!;
                    continue;
                }

                if (type.IsValueType)
                {
                    if (type == typeof(bool))
                        args[i] = false;
                    else
                        return null;
                    continue;
                }

                args[i] = null!;
            }

            return args;
        }

        /// <summary>
        /// A single once-per-second limit is shared by all actions; messages arriving inside the
        /// window are dropped, not queued.
        /// </summary>
        private static void LogPolicy(string action, string detail)
        {
            if (GalriBexClock.Now < _nextPolicyLogAt)
                return;
            _nextPolicyLogAt = GalriBexClock.Now + 1f;
            MelonLogger.Msg($"[Milsim][AvatarPolicy] {action}: {detail}");
        }

        /// <summary>
        /// At most the first four entries are shown, each shortened through ShortBarcode.
        /// </summary>
        private static string FormatAllowedSample(IReadOnlyList<string> allowed)
        {
            if (allowed == null || allowed.Count == 0)
                return "none";
            return string.Join(", ", allowed.Take(4).Select(ShortBarcode));
        }

        /// <summary>
        /// Tries a constructor taking one string first; failing that, it builds a default instance
        /// and sets the first writable string property or string field named Barcode, barcode or
        /// _barcode. Returns null when neither works.
        /// </summary>
        private static object? TryCreateBarcodeArgument(Type? type, string barcode)
        {
            if (type == null)
                return null;

            try
            {
                var ctor = type.GetConstructor(new[] { typeof(string) });
                if (ctor != null)
                    return ctor.Invoke(new object[] { barcode });
            }
            catch
            {
            }

            try
            {
                // Types without a parameterless constructor throw here and end up returning null
                // through the catch.
                var instance = Activator.CreateInstance(type);
                if (instance == null)
                    return null;

                var names = new[] { "Barcode", "barcode", "_barcode" };
                foreach (var name in names)
                {
                    var prop = type.GetProperty(name, AnyMember);
                    if (prop != null && prop.CanWrite && prop.PropertyType == typeof(string))
                    {
                        prop.SetValue(instance, barcode);
                        return instance;
                    }

                    var field = type.GetField(name, AnyMember);
                    if (field != null && field.FieldType == typeof(string))
                    {
                        field.SetValue(instance, barcode);
                        return instance;
                    }
                }
            }
            catch
            {
                return null;
            }

            return null;
        }

        /// <summary>
        /// Recursive search: strings are returned only when usable, other objects are searched
        /// through the listed member names in order, properties before fields, and ToString is the
        /// last resort. Depth above 4 stops recursion, so at most five levels are visited.
        /// </summary>
        private static string ExtractBarcode(object target, int depth)
        {
            if (target == null || depth > 4)
                return "";

            if (target is string s)
            {
                if (!IsUsableAvatarBarcode(s))
                    return "";
                return s.Trim();
            }

            var type = target.GetType();
            var names = new[] { "AvatarCrate", "_avatarCrate", "avatarCrate", "Barcode", "barcode", "_barcode", "CrateReference", "crateReference", "Crate", "crate", "avatarID", "_avatarID", "ID", "Id" };

            foreach (var name in names)
            {
                try
                {
                    var prop = type.GetProperty(name, AnyMember);
                    // Indexed properties are skipped because they cannot be read without
                    // arguments.
                    if (prop != null && prop.GetIndexParameters().Length == 0)
                    {
                        var value = ExtractBarcode(prop.GetValue(target), depth + 1);
                        if (!string.IsNullOrWhiteSpace(value))
                            return value.Trim();
                    }
                }
                catch
                {
                    // Ignore inaccessible members. This is deliberately tolerant because Il2Cpp wrappers vary.
                }

                try
                {
                    var field = type.GetField(name, AnyMember);
                    if (field != null)
                    {
                        var value = ExtractBarcode(field.GetValue(target), depth + 1);
                        if (!string.IsNullOrWhiteSpace(value))
                            return value.Trim();
                    }
                }
                catch
                {
                    // Ignore inaccessible members. This is deliberately tolerant because Il2Cpp wrappers vary.
                }
            }

            try
            {
                var text = target.ToString();
                return IsUsableAvatarBarcode(text) ? text.Trim() : "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Accepts a trimmed value of at least eight characters containing a dot or slash, and
        /// rejects type-name-like text. For example, "Mod.Pack.Avatar" is rejected by the ".Avatar"
        /// ending, while "Mod.Pack.Avatar.Heavy" passes.
        /// </summary>
        internal static bool IsUsableAvatarBarcode(string value)
        {
            value = value?.Trim() ?? "";
            if (value.Length < 8)
                return false;
            if (!value.Contains('.') && !value.Contains('/'))
                return false;
            if (value.StartsWith("Il2Cpp", StringComparison.OrdinalIgnoreCase) ||
                value.StartsWith("System.", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(value, "Avatar", StringComparison.OrdinalIgnoreCase) ||
                value.EndsWith(".Avatar", StringComparison.OrdinalIgnoreCase))
                return false;

            return true;
        }

        /// <summary>
        /// Returns the text after the last '/' or '.', capped at 28 characters; for example
        /// "Mod.Pack.Avatar.Heavy" becomes "Heavy". A trailing separator keeps the whole string,
        /// also capped, and blank input gives "avatar".
        /// </summary>
        internal static string ShortBarcode(string barcode)
        {
            if (string.IsNullOrWhiteSpace(barcode))
                return "avatar";

            var slash = Math.Max(barcode.LastIndexOf('/'), barcode.LastIndexOf('.'));
            var shortName = slash >= 0 && slash < barcode.Length - 1 ? barcode.Substring(slash + 1) : barcode;
            return shortName.Length > 28 ? shortName.Substring(0, 28) : shortName;
        }
    }
}
