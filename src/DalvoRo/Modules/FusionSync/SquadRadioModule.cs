/*
 * Runs a push-to-talk squad radio over a networked session. The local player opens it by holding a
 * trigger with a free hand inside a small zone at the neck. While the radio is armed, outgoing
 * voice packets go only to eligible teammates on the same channel, and extra relayed copies let
 * nearby players on other channels overhear a teammate's worn radio. Incoming packets are checked
 * for match, channel, medical state and sequence order, then decoded, filtered into a radio sound
 * and queued on a per-sender voice source. Update must run every frame, and Init must run before
 * preferences can be saved.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using LabFusion.Player;
using LabFusion.Voice;
using MelonLoader;
using UnityEngine;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.Medical;
using DalvoRo.Modules.Milsim;
using DalvoRo.Modules.SoundFramework;

namespace DalvoRo.Modules.FusionSync
{
    internal static class SquadRadioModule
    {
        /// <summary>
        /// Upper bound on encoded voice bytes, used for both sending and receiving; bigger packets
        /// are dropped and counted, never sent or decoded.
        /// </summary>
        internal const int MaxVoicePacketBytes = 64 * 1024;
        /// <summary>
        /// Distance the neck gesture point sits below the headset, used only by IsInsideRadioZone.
        /// </summary>
        private const float NeckDropMeters = 0.19f;
        private const float NeckForwardMeters = 0.06f;
        /// <summary>
        /// The enter and exit radii form a hysteresis band: a hand enters at 0.10 m but counts as
        /// inside until it passes 0.14 m, so jitter at the edge does not flicker the zone.
        /// </summary>
        private const float EnterRadius = 0.10f;
        private const float ExitRadius = 0.14f;
        /// <summary>
        /// After the hand leaves the zone radius, the zone stays reported as occupied for this
        /// long; see UpdateInputZone.
        /// </summary>
        private const float ZoneGraceSeconds = 0.12f;
        /// <summary>
        /// Analog trigger value at or above which the trigger counts as held, unless the digital
        /// button already reports pressed.
        /// </summary>
        private const float TriggerThreshold = 0.55f;
        /// <summary>
        /// A playback source that gets no new samples for longer than this is muted in
        /// UpdateRadioSources.
        /// </summary>
        private const float RadioPlaybackTimeout = 0.9f;
        /// <summary>
        /// Sets the volume of the looping carrier while armed, and also the level of the 92 Hz
        /// thump inside the synthesized click clips.
        /// </summary>
        private const float TransmitCarrierVolume = 0.34f;
        /// <summary>
        /// Radio voice sources get ids above this base, so small id 5 becomes 1029, keeping them
        /// apart from ids in the byte range.
        /// </summary>
        private const int RadioVoiceIdBase = 1024;
        /// <summary>
        /// Lifetime of the cached recipient list, and also the window after the last send during
        /// which IsTransmitting stays true.
        /// </summary>
        private const float RecipientCacheSeconds = 0.2f;
        /// <summary>
        /// User-facing settings; Init loads them from preferences and SavePrefs writes them back.
        /// </summary>
        internal static float FeedbackVolume = 1f;
        internal static bool ShowRadioUi = false;
        internal static bool EndBeepEnabled = true;
        internal static bool TransmitDotEnabled = true;
        private static MelonLoader.MelonPreferences_Category _prefs;
        private static MelonLoader.MelonPreferences_Entry<float> _pFeedbackVolume;
        private static MelonLoader.MelonPreferences_Entry<bool> _pShowRadioUi;
        private static MelonLoader.MelonPreferences_Entry<bool> _pEndBeepEnabled;
        private static MelonLoader.MelonPreferences_Entry<bool> _pTransmitDotEnabled;
        /// <summary>
        /// Stored marker for one-time preference migrations, checked in Init.
        /// </summary>
        private static MelonLoader.MelonPreferences_Entry<int> _pPresentationVersion;
        /// <summary>
        /// Per-hand zone, grip and trigger flags, refreshed each frame by UpdateInputZone and read
        /// by UpdateRadioState and UpdateStatus.
        /// </summary>
        private static bool _leftInZone;
        private static bool _rightInZone;
        private static bool _leftHandClear;
        private static bool _rightHandClear;
        private static float _leftZoneGraceUntil;
        private static float _rightZoneGraceUntil;
        private static bool _leftTriggerHeld;
        private static bool _rightTriggerHeld;
        /// <summary>
        /// True while the radio is open; _armedRightHand records which hand opened it, so only that
        /// hand can keep it open.
        /// </summary>
        private static bool _armed;
        private static bool _armedRightHand;
        /// <summary>
        /// Set on the first denied press so the denial beep, haptic pulse and telemetry fire once
        /// per press; it clears when no hand is ready.
        /// </summary>
        private static bool _deniedLatched;
        private static string _deniedReason = "";
        /// <summary>
        /// Team captured when the radio opened; a different live team closes the radio with
        /// "channel_changed".
        /// </summary>
        private static MilsimTeam _armedChannel = MilsimTeam.Unassigned;
        /// <summary>
        /// Starting at -10 s puts these timestamps outside the 0.2 s transmit window and the 1.2 s
        /// receive window at startup.
        /// </summary>
        private static float _lastTransmitAt = -10f;
        private static float _lastReceiveAt = -10f;
        private static string _lastSpeakerName = "";
        private static string _status = "";
        private static float _nextSourceFailureReportAt;
        private static GameObject _root;
        private static AudioSource _feedbackSource;
        private static AudioSource _carrierSource;
        /// <summary>
        /// Small ids of the current direct recipients; only the first _recipientCount entries are
        /// valid, and the array caps recipients at 32.
        /// </summary>
        private static readonly byte[] _recipientTargets = new byte[32];
        private static int _recipientCount;
        /// <summary>
        /// Cache key for _recipientTargets: channel, roster version and expiry time must all match
        /// for GetRecipientTargets to reuse the list.
        /// </summary>
        private static MilsimTeam _recipientChannel = MilsimTeam.Unassigned;
        private static int _recipientRosterVersion = -1;
        private static float _recipientCacheUntil = -1f;
        /// <summary>
        /// Session match id that the current playback and sequence state belong to;
        /// EnsureMatchContext resets both when the match changes.
        /// </summary>
        private static string _playbackMatchId = "";
        /// <summary>
        /// Last accepted sequence for each sender platform id, with the peer object it came from,
        /// so that a reconnect (a new peer object) starts ordering afresh.
        /// </summary>
        private static readonly Dictionary<ulong, (FusionSyncPeer Sender, long Sequence)> _receivedSequences = new();
        /// <summary>
        /// Reused scratch buffers for SendPhysicalRadioVoice, so no allocation is needed per
        /// packet.
        /// </summary>
        private static readonly PhysicalRadioPolicy.Endpoint[] _radioEndpoints = new PhysicalRadioPolicy.Endpoint[32];
        private static readonly byte[] _overhearTarget = new byte[1];
        /// <summary>
        /// Playback state keyed by sender small id; entries are created lazily by EnsurePlayback
        /// and pruned in UpdateRadioSources.
        /// </summary>
        private static readonly Dictionary<byte, RadioPlaybackState> _playback = new();
        /// <summary>
        /// Keys collected during enumeration and removed afterwards, because a Dictionary cannot be
        /// changed while it is being enumerated.
        /// </summary>
        private static readonly List<byte> _staleSpeakerIds = new();

        /// <summary>
        /// Per-sender playback: the Unity objects, the last accepted envelope used to re-check
        /// eligibility, and the running filter and noise state used by ProcessRadioSample.
        /// </summary>
        private sealed class RadioPlaybackState
        {
            internal GameObject Root;
            internal VoiceSource Voice;
            internal AudioSource Audio;
            internal float LastInputAt;
            internal GalriBexSquadRadioVoiceData Envelope;
            internal FusionSyncPeer SenderPeer;
            internal bool SpatialConfigured;
            internal bool Physical;
            internal float HighPass;
            internal float HighPassLastInput;
            internal float LowPass;
            internal readonly List<VoiceSource> Sources = new(1);
            internal uint Noise = 0x6D2B79F5u;
        }

        /// <summary>
        /// Arming sets _lastTransmitAt, so this also reads true for 0.2 s right after opening, even
        /// before any voice has been sent.
        /// </summary>
        internal static bool IsArmed => _armed;
        internal static bool IsTransmitting =>
            _armed && GalriBexClock.Now - _lastTransmitAt < RecipientCacheSeconds;
        internal static string StatusLine => _status ?? "";

        /// <summary>
        /// Creates or loads the preference entries, applies the one-time migrations, and then
        /// copies the values into the public static fields. The entries stay null until this runs.
        /// </summary>
        internal static void Init()
        {
            _prefs = MelonPreferences.CreateCategory("GalriBex_SquadRadio");
            _pFeedbackVolume = _prefs.CreateEntry(
                "RadioFeedbackVolume",
                FeedbackVolume);
            _pShowRadioUi = _prefs.CreateEntry("ShowRadioUi", false);
            _pEndBeepEnabled = _prefs.CreateEntry("EndBeepEnabled", true);
            _pTransmitDotEnabled = _prefs.CreateEntry(
                "TransmitDotEnabled",
                true);
            _pPresentationVersion = _prefs.CreateEntry(
                "PresentationVersion",
                0);
            // One-time migration to the standard end beep. A later user choice is preserved.
            if (_pPresentationVersion.Value < 1)
            {
                _pEndBeepEnabled.Value = true;
                _pPresentationVersion.Value = 1;
                _prefs.SaveToFile(false);
            }
            TransmitDotEnabled = _pTransmitDotEnabled.Value;
            ShowRadioUi = _pShowRadioUi.Value;
            EndBeepEnabled = _pEndBeepEnabled.Value;
            // Stored volume is clamped to 0..1 before it is used, so a hand-edited value such as 3
            // becomes 1.
            FeedbackVolume = Mathf.Clamp01(_pFeedbackVolume.Value);
            // Migration from the old too-loud beep volume.
            if (Mathf.Abs(FeedbackVolume - 0.8f) < 0.001f)
            {
                FeedbackVolume = 1f;
                _pFeedbackVolume.Value = FeedbackVolume;
                _prefs.SaveToFile(false);
            }
            MelonLogger.Msg(
                $"[SquadRadio] Initialized | feedback volume {FeedbackVolume:0.00}");
        }

        /// <summary>
        /// Does nothing before Init, since the entries are still null; the volume is clamped again
        /// because FeedbackVolume is a public field that can be set directly.
        /// </summary>
        internal static void SavePrefs()
        {
            if (_pFeedbackVolume == null)
                return;
            FeedbackVolume = Mathf.Clamp01(FeedbackVolume);
            _pFeedbackVolume.Value = FeedbackVolume;
            _pShowRadioUi.Value = ShowRadioUi;
            _pEndBeepEnabled.Value = EndBeepEnabled;
            _pTransmitDotEnabled.Value = TransmitDotEnabled;
            _prefs.SaveToFile(false);
        }

        internal static void SetFeedbackVolume(float value)
        {
            FeedbackVolume = Mathf.Clamp01(value);
            SavePrefs();
        }

        /// <summary>
        /// Tears down all radio state for a new scene. Playback objects are parented under _root,
        /// and references are nulled right away so that later calls build fresh objects instead of
        /// reusing ones that Unity's deferred Destroy has only queued.
        /// </summary>
        internal static void OnSceneReady()
        {
            RadioTransmitIndicator.Clear();
            CloseRadio("scene_ready", feedback: false);
            // The denial latch is cleared after CloseRadio, which leaves it untouched, so a held
            // trigger in the new scene can show a denial again.
            _deniedLatched = false;
            _deniedReason = "";
            DestroyPlayback();
            _receivedSequences.Clear();
            _playbackMatchId = "";
            _recipientCacheUntil = -1f;
            DestroyAudioRoot();
            _root = null;
            _feedbackSource = null;
            _carrierSource = null;
        }

        /// <summary>
        /// Only reacts when the mod is turned off; turning it back on needs no action here, because
        /// everything is created lazily again.
        /// </summary>
        internal static void OnRuntimeSettingsChanged()
        {
            if (!GalriBexRuntime.ModEnabled)
            {
                CloseRadio("runtime_disabled", feedback: false);
                DestroyPlayback();
                RadioTransmitIndicator.Clear();
            }
        }

        /// <summary>
        /// Per-frame driver. If the session context is gone, all state is reset and the status is
        /// cleared. Otherwise the steps run in dependency order.
        /// </summary>
        internal static void Update()
        {
            if (!ReceiveContextActive())
            {
                CloseRadio("context_ended", feedback: false);
                DestroyPlayback();
                _receivedSequences.Clear();
                _recipientCacheUntil = -1f;
                RadioTransmitIndicator.Clear();
                UpdateStatus(false);
                return;
            }

            // The match check comes first so that playback from an earlier match is dropped before
            // anything else uses it. Input must update before radio state, because
            // UpdateRadioState reads the trigger, zone and clear flags it writes.
            EnsureMatchContext();
            UpdateInputZone();
            UpdateRadioState();
            RadioTransmitIndicator.Update(TransmitDotEnabled && _armed);
            UpdateRadioSources();
            UpdateTransmitMonitor();
            UpdateStatus(false);
        }

        /// <summary>
        /// Returns false only when the radio is not armed. True means the radio path took the
        /// packet, whether or not anything was actually sent.
        /// </summary>
        internal static bool HandleOutgoingVoice(
            byte[] voiceBytes,
            MedicalState state)
        {
            if (!_armed)
                return false;

            // If the player becomes ineligible mid-transmission (for example incapacitated), the
            // radio closes and the packet is still swallowed.
            if (!CanUseRadio(state, out MilsimTeam channel, out string denial))
            {
                CloseRadio(denial, feedback: true);
                return true;
            }

            if (voiceBytes == null || voiceBytes.Length == 0)
                return true;
            if (voiceBytes.Length > MaxVoicePacketBytes)
            {
                PerformanceDiagnostics.Increment(
                    "squad_radio.voice_oversize_rejected");
                return true;
            }

            int count = GetRecipientTargets(channel);
            // With no recipients the send time is still refreshed, so the status keeps showing
            // TRANSMITTING while the player talks to an empty channel.
            if (count <= 0)
            {
                _lastTransmitAt = GalriBexClock.Now;
                PerformanceDiagnostics.Increment(
                    "squad_radio.voice_no_recipient");
                return true;
            }

            // The physical relays below reuse this one sequence number, so a receiver that gets
            // both a direct and a relayed copy accepts only the first.
            long sequence = FusionSyncModule.NextRequestSequence();
            // The two trailing zeros leave the radio owner unset, which ReceiveRadioVoice and
            // CanReceiveRadio treat as a direct squad packet.
            if (FusionSyncCompat.SendSquadRadioVoice(
                voiceBytes,
                (int)channel,
                _recipientTargets,
                count,
                sequence,
                0,
                0))
            {
                _lastTransmitAt = GalriBexClock.Now;
                PerformanceDiagnostics.Increment("squad_radio.voice_sent");
                // Runs only after a successful direct send, and relies on _recipientTargets having
                // just been filled by GetRecipientTargets for the same channel.
                SendPhysicalRadioVoice(voiceBytes, channel, sequence);
            }
            return true;
        }

        /// <summary>
        /// Validates, deduplicates, decodes and filters one incoming packet, then queues it on the
        /// sender's voice source. Decode and playback errors are reported as telemetry instead of
        /// being thrown.
        /// </summary>
        internal static void ReceiveRadioVoice(
            GalriBexSquadRadioVoiceData data)
        {
            if (data.VoiceBytes == null || data.VoiceBytes.Length == 0 ||
                data.VoiceBytes.Length > MaxVoicePacketBytes)
                return;
            // Drops the player's own packets when either the small id or the platform id matches
            // the local identity.
            if (FusionSyncCompat.TryGetLocalIdentity(
                out var localIdentity))
            {
                if (localIdentity.SmallId == data.SenderSmallId ||
                    localIdentity.PlatformId == data.SenderPlatformId)
                    return;
            }
            if (!CanReceiveRadio(data, out string denial))
            {
                if (!string.IsNullOrWhiteSpace(denial))
                    PerformanceDiagnostics.Increment(
                        "squad_radio.receive_denied");
                return;
            }

            EnsureMatchContext();
            var sender = FusionSyncModule.GetPeerByPlatformId(
                data.SenderPlatformId);
            // A packet is stale only if it comes from the same peer object and its sequence is not
            // newer. With 41 stored, 40 and 41 are dropped and 42 passes; after a reconnect the
            // peer object differs, so any sequence passes.
            if (_receivedSequences.TryGetValue(
                    data.SenderPlatformId,
                    out var receivedSequence) &&
                ReferenceEquals(receivedSequence.Sender, sender) &&
                data.Sequence <= receivedSequence.Sequence)
                return;

            var state = EnsurePlayback(data.SenderSmallId);
            if (state == null)
                return;

            try
            {
                short[] pcm = VoiceConverter.Decode(data.VoiceBytes);
                if (pcm == null || pcm.Length == 0)
                    return;
                // When the sender object, the channel or the direct/physical mode changes, the
                // source is silenced and the filter and noise state are reset, so the old stream's
                // filter tail does not bleed into the new one.
                if (!ReferenceEquals(state.SenderPeer, sender) ||
                    state.Envelope.ChannelTeam != data.ChannelTeam ||
                    (state.Envelope.RadioOwnerPlatformId == 0ul) !=
                        (data.RadioOwnerPlatformId == 0ul))
                {
                    state.Voice.Muted = true;
                    state.Voice.ReceivingInput = false;
                    state.Voice.StreamFilter?.ClearValues();
                    state.HighPass = state.HighPassLastInput =
                        state.LowPass = 0f;
                    state.Noise = 0x6D2B79F5u;
                }
                state.SenderPeer = sender;
                state.Envelope = data;
                // UpdateRadioSources needs only the routing fields of the stored envelope, so its
                // voice buffer is cleared.
                state.Envelope.VoiceBytes = null;
                ConfigurePlayback(state, data);

                // The peak absolute filtered sample becomes the source amplitude. For example,
                // samples of 0.2, -0.6 and 0.4 give 0.6.
                float peak = 0f;
                for (int i = 0; i < pcm.Length; i++)
                {
                    float filtered = ProcessRadioSample(
                        state,
                        pcm[i] / 32768f);
                    peak = Mathf.Max(peak, Mathf.Abs(filtered));
                    VoiceSourceManager.EnqueueSample(
                        state.Sources,
                        filtered);
                }

                state.Voice.Muted = false;
                if (!state.Voice.ReceivingInput)
                    state.Voice.ReceivingInput = true;
                state.Voice.Amplitude = peak;
                state.LastInputAt = GalriBexClock.Now;
                // The sequence is recorded only after a successful decode and enqueue, so a failed
                // packet does not block a retry with the same number.
                _receivedSequences[data.SenderPlatformId] =
                    (sender, data.Sequence);
                // Only direct packets update the receive status and speaker name; overheard
                // physical audio does not show as RADIO RX.
                if (data.RadioOwnerPlatformId == 0ul)
                {
                    _lastReceiveAt = GalriBexClock.Now;
                    _lastSpeakerName = ResolveSpeakerName(
                        data.SenderPlatformId);
                }
                PerformanceDiagnostics.Increment(data.RadioOwnerPlatformId == 0ul ? "squad_radio.voice_received" : "squad_radio.physical_received");
            }
            catch (Exception e)
            {
                DiagnosticsTelemetry.Event(
                    "fusion",
                    "squad_radio_decode_failed",
                    "warning",
                    e.Message);
            }
        }

        /// <summary>
        /// Samples both triggers and hands each frame. A hand can be in the zone only if it is
        /// clear. The previous in-zone flag picks the enter or exit radius, and the grace time
        /// extends occupancy: a hand that leaves at t = 5.00 still counts until 5.12.
        /// </summary>
        private static void UpdateInputZone()
        {
            _leftTriggerHeld = ReadTrigger(rightHand: false);
            _rightTriggerHeld = ReadTrigger(rightHand: true);
            bool leftValid =
                TryGetRadioHand(false, out Vector3 leftHand, out bool leftClear);
            bool rightValid =
                TryGetRadioHand(true, out Vector3 rightHand, out bool rightClear);
            _leftHandClear = leftValid && leftClear;
            _rightHandClear = rightValid && rightClear;
            bool nearLeft = _leftHandClear && IsInsideRadioZone(leftHand, _leftInZone);
            bool nearRight = _rightHandClear && IsInsideRadioZone(rightHand, _rightInZone);
            float now = GalriBexClock.Now;
            if (nearLeft)
                _leftZoneGraceUntil = now + ZoneGraceSeconds;
            if (nearRight)
                _rightZoneGraceUntil = now + ZoneGraceSeconds;
            _leftInZone = nearLeft || now < _leftZoneGraceUntil;
            _rightInZone = nearRight || now < _rightZoneGraceUntil;
        }

        private static void UpdateRadioState()
        {
            if (_armed)
            {
                // Once armed, only the arming hand's trigger and grip matter; the zone is not
                // checked again, so the hand may leave the neck while the trigger stays held.
                bool held = _armedRightHand ? _rightTriggerHeld : _leftTriggerHeld;
                bool clear = _armedRightHand ? _rightHandClear : _leftHandClear;
                if (!held || !clear)
                {
                    CloseRadio(held ? "hand_occupied" : "trigger_released", feedback: true);
                    return;
                }
                if (!CanUseRadio(MedicalModule.LocalProfile.State, out MilsimTeam liveTeam,
                        out string liveDenial))
                {
                    CloseRadio(liveDenial, feedback: true);
                    return;
                }
                // If the channel was unset at arming, the first live team is adopted instead of
                // closing the radio.
                if (_armedChannel != MilsimTeam.Unassigned && liveTeam != _armedChannel)
                {
                    CloseRadio("channel_changed", feedback: true);
                    return;
                }
                _armedChannel = liveTeam;
                return;
            }

            // If both hands are ready, the right hand wins, because rightReady alone decides the
            // arming hand.
            bool rightReady = _rightTriggerHeld && _rightInZone && _rightHandClear;
            bool leftReady = _leftTriggerHeld && _leftInZone && _leftHandClear;
            if (!rightReady && !leftReady)
            {
                _deniedLatched = false;
                _deniedReason = "";
                return;
            }

            // The arming hand is stored even on denial, so a later CloseRadio pulse goes to the
            // last hand that tried.
            bool rightHand = rightReady;
            _armedRightHand = rightHand;
            if (!CanUseRadio(MedicalModule.LocalProfile.State,
                out MilsimTeam team, out string denyReason))
            {
                _armedChannel = MilsimTeam.Unassigned;
                _deniedReason = denyReason ?? "";
                _status = DeniedStatus(denyReason);
                // The beep, haptic pulse and telemetry fire only on the first denied frame; the
                // status text refreshes every frame.
                if (!_deniedLatched)
                {
                    _deniedLatched = true;
                    PlayFeedback(opening: false);
                    PulseHaptics(rightHand, 0.10f);
                    DiagnosticsTelemetry.Event(
                        "fusion",
                        "squad_radio_denied",
                        "info",
                        denyReason ?? "");
                }
                return;
            }

            _deniedLatched = false;
            _deniedReason = "";
            _armed = true;
            _armedChannel = team;
            // Seeds the transmit time so IsTransmitting and the status read TRANSMITTING at once.
            _lastTransmitAt = GalriBexClock.Now;
            PlayFeedback(opening: true);
            PulseHaptics(rightHand, 0.22f);
            DiagnosticsTelemetry.Event(
                "fusion",
                "squad_radio_open",
                "info",
                "channel " + team.DisplayName());
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure names the reason, so a player who is
        /// offline and dead reports "offline". The channel is set before any check, so callers
        /// always get the local team.
        /// </summary>
        private static bool CanUseRadio(
            MedicalState state,
            out MilsimTeam channel,
            out string reason)
        {
            channel = MilsimModule.GetLocalTeam();
            if (!MilsimRules.SquadRadioEnabled)
            {
                reason = "disabled";
                return false;
            }
            if (!FusionSyncModule.NetworkActive)
            {
                reason = "offline";
                return false;
            }
            if (!MilsimModule.IsLocalDeployed)
            {
                reason = "not_deployed";
                return false;
            }
            if (channel == MilsimTeam.Unassigned)
            {
                reason = "no_channel";
                return false;
            }
            if (state == MedicalState.Dead ||
                state == MedicalState.Respawning)
            {
                reason = "dead";
                return false;
            }
            if (state == MedicalState.Incapacitated)
            {
                reason = "incapacitated";
                return false;
            }
            reason = "";
            return true;
        }

        /// <summary>
        /// Context-level rejections leave the reason empty, so ReceiveRadioVoice does not count
        /// them as denials. Direct packets need a listener on the radio channel. Physical packets
        /// need a listener on a different channel who can hear a valid relay's worn radio.
        /// </summary>
        private static bool CanReceiveRadio(
            GalriBexSquadRadioVoiceData data,
            out string reason)
        {
            reason = "";
            if (!ReceiveContextActive() || VoiceInfo.IsDeafened ||
                data.Sequence <= 0 || string.IsNullOrEmpty(data.MatchId) ||
                !string.Equals(data.MatchId, MilsimModule.SessionMatchId, StringComparison.Ordinal))
                return false;
            var radioChannel = ParseChannel(data.ChannelTeam);
            MilsimTeam localTeam = MilsimModule.GetLocalTeam();
            // The sender's current team must equal the packet's channel, so a packet stamped with
            // an old team is refused.
            if (!MilsimModule.IsLocalDeployed || radioChannel == MilsimTeam.Unassigned || MilsimModule.GetTeam(data.SenderPlatformId) != radioChannel)
            { reason = "channel_mismatch"; return false; }
            if (!CanHearMedical(MedicalModule.LocalProfile.State))
            { reason = "local_medical"; return false; }
            var sender = FusionSyncModule.GetPeerByPlatformId(data.SenderPlatformId);
            if (!EligiblePeer(sender) || sender.SmallId != data.SenderSmallId)
            { reason = "sender_state_unavailable"; return false; }
            // A direct packet must also have a zero owner small id, and the listener must be on
            // the packet's channel.
            if (data.RadioOwnerPlatformId == 0ul) return data.RadioOwnerSmallId == 0 && localTeam == radioChannel;
            var relay = FusionSyncModule.GetPeerByPlatformId(data.RadioOwnerPlatformId);
            // For a relayed packet, the relay must differ from the sender, be eligible and on the
            // channel, and have a known radio position at which the attenuation at the listener's
            // head is above zero.
            if (localTeam == radioChannel || data.RadioOwnerPlatformId == data.SenderPlatformId ||
                !EligiblePeer(relay) || relay.SmallId != data.RadioOwnerSmallId ||
                MilsimModule.GetTeam(relay.PlatformId) != radioChannel ||
                !TryPhysicalPosition(relay.SmallId, out Vector3 radioPosition) ||
                !TryLocalHead(out Vector3 listener) ||
                PhysicalRadioPolicy.Attenuation(Vector3.Distance(listener, radioPosition)) <= 0f)
            { reason = "physical_radio_unavailable"; return false; }
            return true;
        }
        /// <summary>
        /// Shared gate for receiving and for Update: mod enabled, radio allowed by the rules,
        /// session active and network active.
        /// </summary>
        private static bool ReceiveContextActive()
            => GalriBexRuntime.ModEnabled && MilsimRules.SquadRadioEnabled &&
               MilsimModule.SessionActive && FusionSyncModule.NetworkActive;
        /// <summary>
        /// Compares match ids by value; on a change, all playback, sequence history and the
        /// recipient cache are reset before the new id is stored.
        /// </summary>
        private static void EnsureMatchContext()
        {
            if (_playbackMatchId == MilsimModule.SessionMatchId) return;
            DestroyPlayback();
            _receivedSequences.Clear();
            _recipientCacheUntil = -1f;
            _playbackMatchId = MilsimModule.SessionMatchId;
        }

        /// <summary>
        /// Medical states that can still hear and be heard on the radio; every other state,
        /// including incapacitated, cannot.
        /// </summary>
        private static bool CanHearMedical(MedicalState state)
            => state == MedicalState.Alive ||
               state == MedicalState.Injured ||
               state == MedicalState.Critical;

        /// <summary>
        /// A peer qualifies only if it is a remote, deployed player with a matching native
        /// identity, a parseable medical state that can hear, and a reliable message seen within
        /// min(PeerTimeout, 6) seconds.
        /// </summary>
        private static bool EligiblePeer(FusionSyncPeer peer)
            => peer != null &&
               peer.PlatformId != 0 &&
               !peer.IsLocal &&
               CurrentNativeIdentity(peer) &&
               MilsimModule.IsPlayerDeployed(peer.PlatformId) &&
               GalriBexClock.Now - peer.ReliableLastSeenTime <=
                    Mathf.Min(FusionSyncModule.PeerTimeout, 6f) &&
               TryParseMedical(peer.MedicalState, out var medical) &&
               CanHearMedical(medical);

        /// <summary>
        /// Confirms that the Fusion player id for the small id still maps to the same platform id,
        /// so a small id reused by another player is rejected. Any exception counts as a mismatch.
        /// </summary>
        private static bool CurrentNativeIdentity(FusionSyncPeer peer)
        {
            try
            {
                var id = PlayerIDManager.GetPlayerID(peer.SmallId);
                return id != null && id.IsValid &&
                       FusionPlatformIdReader.Get(id) == peer.PlatformId;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds an endpoint for each eligible peer with a known head position, marking as
        /// radio-capable only those with a known worn-radio position who were among this packet's
        /// direct recipients. For each endpoint, PhysicalRadioPolicy.SelectReceiver picks a relay
        /// index or a negative value; each chosen pair sends one packet addressed only to that
        /// listener and stamped with the relay's ids.
        /// </summary>
        private static void SendPhysicalRadioVoice(byte[] voiceBytes,
            MilsimTeam channel, long sequence)
        {
            if (!FusionSyncCompat.TryGetLocalIdentity(out var local)) return;
            int count = 0;
            var peers = FusionSyncModule.Peers;
            // Stops at 32 endpoints, the size of the scratch array.
            for (int i = 0; i < peers.Count && count < _radioEndpoints.Length; i++)
            {
                var peer = peers[i];
                if (EligiblePeer(peer) && TryRemoteHead(peer.SmallId, out Vector3 head))
                {
                    bool radioPositionKnown = TryPhysicalPosition(peer.SmallId, out Vector3 radioPosition);
                    // When the radio position is unknown it stays at the default zero vector, but
                    // RadioAvailable is false, so it should not be used as a relay.
                    _radioEndpoints[count++] = new PhysicalRadioPolicy.Endpoint {
                        PlatformId = peer.PlatformId, SmallId = peer.SmallId,
                        Channel = (int)MilsimModule.GetTeam(peer.PlatformId), Eligible = true,
                        RadioAvailable = radioPositionKnown && Array.IndexOf(_recipientTargets, peer.SmallId, 0, _recipientCount) >= 0,
                        Head = Numerics(head), Radio = Numerics(radioPosition) };
                }
            }
            for (int i = 0; i < count; i++)
            {
                int relay = PhysicalRadioPolicy.SelectReceiver(_radioEndpoints, count, i,
                    (int)channel, local.PlatformId);
                if (relay < 0) continue;
                // The single-entry target array is reused for every listener, which is possible
                // only because each send completes before the next overwrite.
                _overhearTarget[0] = _radioEndpoints[i].SmallId;
                var receiver = _radioEndpoints[relay];
                if (FusionSyncCompat.SendSquadRadioVoice(voiceBytes, (int)channel,
                        _overhearTarget, 1, sequence, receiver.PlatformId, receiver.SmallId))
                    PerformanceDiagnostics.Increment("squad_radio.physical_sent");
            }
        }
        private static System.Numerics.Vector3 Numerics(Vector3 p) => new(p.x, p.y, p.z);
        /// <summary>
        /// Rejects NaN and infinite coordinates, so broken rigs produce no position.
        /// </summary>
        private static bool Finite(Vector3 p) => float.IsFinite(p.x) && float.IsFinite(p.y) && float.IsFinite(p.z);
        /// <summary>
        /// The listener's head is the main camera position; it fails when there is no camera or the
        /// position is not finite.
        /// </summary>
        private static bool TryLocalHead(out Vector3 position)
        {
            var camera = GalriBexPlayer.MainCamera;
            position = camera ? camera.transform.position : default;
            return camera && Finite(position);
        }
        /// <summary>
        /// Prefers the physics rig head and falls back to the humanoid animator head bone; it fails
        /// when neither exists.
        /// </summary>
        private static bool TryRemoteHead(byte smallId, out Vector3 position)
        {
            position = default;
            if (!FusionSyncCompat.TryGetRemoteRig(smallId, out var rig) || !rig) return false;
            Transform head = rig.physicsRig ? rig.physicsRig.m_head : null;
            if (!head && rig.avatar && rig.avatar.animator && rig.avatar.animator.isHuman)
                head = rig.avatar.animator.GetBoneTransform(HumanBodyBones.Head);
            if (!head) return false;
            position = head.position;
            return Finite(position);
        }
        /// <summary>
        /// Estimates where a remote player's radio sits on the upper chest. Chest and head come
        /// from the physics rig or the humanoid bones. Offsets are scaled by head-to-chest distance
        /// over 0.4 m, clamped to 0.65..1.5.
        /// </summary>
        private static bool TryPhysicalPosition(byte smallId, out Vector3 position)
        {
            position = default;
            if (!FusionSyncCompat.TryGetRemoteRig(smallId, out var rig) || !rig)
                return false;
            Transform chest = rig.physicsRig ? rig.physicsRig.m_chest : null;
            Transform head = rig.physicsRig ? rig.physicsRig.m_head : null;
            if (!chest || !head)
            {
                if (rig.avatar && rig.avatar.animator &&
                    rig.avatar.animator.isHuman)
                {
                    if (!chest)
                        chest = rig.avatar.animator.GetBoneTransform(
                            HumanBodyBones.Chest);
                    if (!head)
                        head = rig.avatar.animator.GetBoneTransform(
                            HumanBodyBones.Head);
                }
            }
            if (!chest || !head) return false;
            // Scale the offsets by the head-to-chest distance.
            float torso = Mathf.Clamp(
                Vector3.Distance(head.position, chest.position) / 0.4f,
                0.65f,
                1.5f);
            position = chest.position +
                       chest.up * 0.12f * torso -
                       chest.right * 0.14f * torso +
                       chest.forward * 0.13f * torso;
            return Finite(position);
        }

        /// <summary>
        /// Spatial settings are rewritten only on the first call or when the mode flips. Physical
        /// playback is fully 3D with a custom rolloff curve; direct playback is 2D at full volume
        /// and follows the listener's head.
        /// </summary>
        private static void ConfigurePlayback(
            RadioPlaybackState state,
            GalriBexSquadRadioVoiceData data)
        {
            bool physical = data.RadioOwnerPlatformId != 0;
            if (!state.SpatialConfigured || state.Physical != physical)
            {
                state.Audio.spatialBlend = physical ? 1f : 0f;
                state.Audio.minDistance = physical ? 0.5f : 0.01f;
                state.Audio.maxDistance = physical ? 2f : 1f;
                if (physical)
                {
                    // The curve holds full level out to 95% of maxDistance and falls to zero at
                    // maxDistance, which is 2 m here. It is built once and shared by all sources.
                    _physicalRolloff ??= new AnimationCurve(new Keyframe[]
                    {
                        new Keyframe(0f, 1f),
                        new Keyframe(0.95f, 1f),
                        new Keyframe(1f, 0f)
                    });
                    state.Audio.SetCustomCurve(
                        AudioSourceCurveType.CustomRolloff,
                        _physicalRolloff);
                }
                state.Audio.rolloffMode = physical
                    ? AudioRolloffMode.Custom
                    : AudioRolloffMode.Linear;
                state.SpatialConfigured = true;
                state.Physical = physical;
            }
            if (physical)
            {
                if (TryPhysicalPosition(data.RadioOwnerSmallId,
                        out Vector3 relayPosition) &&
                    TryLocalHead(out Vector3 listener))
                {
                    state.Root.transform.position = relayPosition;
                    // Relayed audio is placed at the relay's chest and scaled to 70% of the
                    // policy's distance attenuation, which is applied on top of Unity's own
                    // rolloff.
                    state.Audio.volume = 0.7f *
                        PhysicalRadioPolicy.Attenuation(
                            Vector3.Distance(listener, relayPosition));
                }
                else
                {
                    // If either position is unknown the source stays silent rather than playing at
                    // a stale spot.
                    state.Audio.volume = 0f;
                }
                return;
            }
            state.Audio.volume = 1f;
            if (TryLocalHead(out Vector3 headPosition))
                state.Root.transform.position = headPosition;
        }

        /// <summary>
        /// Returns how many small ids were written to _recipientTargets. The list is reused while
        /// the channel and roster version are unchanged and it is less than 0.2 s old; otherwise it
        /// is rebuilt from eligible peers on the channel, up to 32.
        /// </summary>
        private static int GetRecipientTargets(MilsimTeam channel)
        {
            if (_recipientChannel == channel &&
                _recipientRosterVersion == MilsimModule.StateVersion &&
                GalriBexClock.Now < _recipientCacheUntil)
                return _recipientCount;

            _recipientCount = 0;
            _recipientChannel = channel;
            _recipientRosterVersion = MilsimModule.StateVersion;
            _recipientCacheUntil = GalriBexClock.Now + RecipientCacheSeconds;
            var peers = FusionSyncModule.Peers;
            for (int i = 0; i < peers.Count && _recipientCount < _recipientTargets.Length; i++)
            {
                var peer = peers[i];
                if (EligiblePeer(peer) &&
                    MilsimModule.GetTeam(peer.PlatformId) == channel)
                    _recipientTargets[_recipientCount++] = peer.SmallId;
            }
            return _recipientCount;
        }

        /// <summary>
        /// Compares squared distance against squared radius to skip a square root. For example, a
        /// hand 0.12 m from the neck point is outside when entering (0.10) but still inside once in
        /// the zone (0.14).
        /// </summary>
        private static bool IsInsideRadioZone(
            Vector3 handPosition,
            bool currentlyInside)
        {
            Camera cam = GalriBexPlayer.MainCamera;
            if (!cam)
                return false;

            Transform head = cam.transform;
            // Gesture zone at the neck, below and slightly in front of the headset.
            Vector3 neck = head.position
                - head.up * NeckDropMeters
                + head.forward * NeckForwardMeters;
            float radius = currentlyInside ? ExitRadius : EnterRadius;
            Vector3 delta = handPosition - neck;
            return delta.sqrMagnitude <= radius * radius;
        }

        /// <summary>
        /// Returns false with a zero position and clear set to false when the hand or its transform
        /// is missing, or when reading them throws.
        /// </summary>
        private static bool TryGetRadioHand(
            bool rightHand,
            out Vector3 position,
            out bool clear)
        {
            position = Vector3.zero;
            clear = false;
            try
            {
                Il2CppSLZ.Marrow.Hand hand = rightHand
                    ? BoneLib.Player.RightHand
                    : BoneLib.Player.LeftHand;
                if (hand == null || hand.transform == null)
                    return false;
                position = hand.transform.position;
                clear = IsRadioHandClear(hand);
                return true;
            }
            catch
            {
                position = Vector3.zero;
                clear = false;
                return false;
            }
        }

        /// <summary>
        /// A hand with nothing attached is clear. A hand holding an object whose lowercased name
        /// contains one of the listed hand-pose markers also counts as clear; anything else, or any
        /// exception, counts as occupied.
        /// </summary>
        private static bool IsRadioHandClear(Il2CppSLZ.Marrow.Hand hand)
        {
            try
            {
                if (hand == null || !hand || !hand.HasAttachedObject())
                    return true;
                GameObject attached = hand.m_CurrentAttachedGO;
                if (attached == null || !attached)
                    return true;
                string name = (attached.name ?? "").Trim().ToLowerInvariant();
                return name.Contains("fist") ||
                       name.Contains("closedhand") ||
                       name.Contains("openhand") ||
                       name.Contains("handproxy");
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Counts as held if either the digital button reports pressed or the analog axis reaches
        /// TriggerThreshold. A missing rig, missing controller or exception reads as released.
        /// </summary>
        private static bool ReadTrigger(bool rightHand)
        {
            try
            {
                if (!BoneLib.Player.ControllersExist ||
                    BoneLib.Player.RigManager == null)
                    return false;
                var controller = rightHand
                    ? BoneLib.Player.RigManager.ControllerRig?.rightController
                    : BoneLib.Player.RigManager.ControllerRig?.leftController;
                if (controller == null)
                    return false;
                return controller.GetPrimaryInteractionButton() ||
                       controller.GetPrimaryInteractionButtonAxis() >=
                           TriggerThreshold;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reuses a valid state for the small id. Otherwise it creates a hidden, non-saved child of
        /// the root with a voice source and starts it as 2D. A failure destroys the partial object
        /// and returns null, so the caller skips the packet.
        /// </summary>
        private static RadioPlaybackState EnsurePlayback(byte smallId)
        {
            if (_playback.TryGetValue(smallId, out var state) &&
                state?.Voice != null &&
                state.Root != null)
                return state;

            GameObject go = null;
            try
            {
                EnsureRoot();
                go = new GameObject($"GalriBex_RadioVoice_{smallId}");
                go.hideFlags = HideFlags.HideAndDontSave;
                go.transform.SetParent(_root.transform, false);
                var voice = VoiceSourceManager.CreateVoiceSource(
                    go,
                    RadioVoiceIdBase + smallId);
                if (voice == null || voice.AudioSource == null)
                {
                    DestroyPlaybackObject(go);
                    return null;
                }

                AudioSource audio = voice.AudioSource;
                audio.spatialBlend = 0f;
                audio.dopplerLevel = 0f;
                audio.spread = 0f;
                audio.reverbZoneMix = 0f;
                audio.bypassReverbZones = true;
                audio.priority = 28;
                audio.volume = 1f;
                audio.minDistance = 0.01f;
                audio.maxDistance = 1f;
                audio.rolloffMode = AudioRolloffMode.Linear;
                state = new RadioPlaybackState
                {
                    Root = go,
                    Voice = voice,
                    Audio = audio,
                    LastInputAt = GalriBexClock.Now
                };
                state.Sources.Add(voice);
                _playback[smallId] = state;
                return state;
            }
            catch (Exception e)
            {
                DestroyPlaybackObject(go);
                ReportRadioSourceFailure("source", e);
                return null;
            }
        }

        private static void DestroyPlaybackObject(GameObject go)
        {
            try { if (go != null) UnityEngine.Object.Destroy(go); }
            catch { }
        }

        /// <summary>
        /// Throttles failure telemetry to one event every 10 seconds; failures in between are
        /// dropped silently.
        /// </summary>
        private static void ReportRadioSourceFailure(
            string stage,
            Exception e)
        {
            if (GalriBexClock.Now < _nextSourceFailureReportAt)
                return;

            _nextSourceFailureReportAt =
                GalriBexClock.Now + 10f;
            DiagnosticsTelemetry.Event(
                "fusion",
                "squad_radio_source_failed",
                "warning",
                stage + ": " + e.Message);
        }

        /// <summary>
        /// Uses Unity's boolean check, so a destroyed root is recreated too, not just a null one.
        /// </summary>
        private static void EnsureRoot()
        {
            if (_root)
                return;
            _root = new GameObject("GalriBex_SquadRadio");
            _root.hideFlags = HideFlags.HideAndDontSave;
        }

        /// <summary>
        /// Next time the sequence history is pruned, at most once per second.
        /// </summary>
        private static float _nextSequencePruneAt;
        private static readonly List<ulong> _departedSequenceIds = new();

        /// <summary>
        /// Once per second, drops sequence history for senders whose current peer object differs
        /// from the stored one. Then, for each playback, it removes broken entries, destroys
        /// entries idle for more than 30 s, mutes entries whose sender changed, can no longer be
        /// heard or has been silent for more than 0.9 s, and otherwise reapplies volume and
        /// position so relayed audio follows movement.
        /// </summary>
        private static void UpdateRadioSources()
        {
            float now = GalriBexClock.Now;
            if (now >= _nextSequencePruneAt)
            {
                _nextSequencePruneAt = now + 1f;
                _departedSequenceIds.Clear();
                foreach (var entry in _receivedSequences)
                {
                    if (!ReferenceEquals(entry.Value.Sender,
                            FusionSyncModule.GetPeerByPlatformId(entry.Key)))
                        _departedSequenceIds.Add(entry.Key);
                }
                for (int i = 0; i < _departedSequenceIds.Count; i++)
                    _receivedSequences.Remove(_departedSequenceIds[i]);
            }

            _staleSpeakerIds.Clear();
            foreach (var entry in _playback)
            {
                var state = entry.Value;
                if (state == null ||
                    state.Root == null ||
                    state.Voice == null)
                {
                    DestroyPlaybackObject(state?.Root);
                    _staleSpeakerIds.Add(entry.Key);
                    continue;
                }
                if (now - state.LastInputAt > 30f)
                {
                    DestroyPlaybackObject(state.Root);
                    _staleSpeakerIds.Add(entry.Key);
                    continue;
                }

                // Eligibility is checked again every frame using the stored envelope, so a
                // listener who dies or changes team stops hearing even mid-sentence.
                if (!ReferenceEquals(state.SenderPeer, FusionSyncModule.GetPeerByPlatformId(state.Envelope.SenderPlatformId)) || !CanReceiveRadio(state.Envelope, out string _) ||
                    now - state.LastInputAt > RadioPlaybackTimeout)
                {
                    state.Audio.volume = 0f;
                    state.Voice.Muted = true;
                    state.Voice.ReceivingInput = false;
                    state.Voice.Amplitude = 0f;
                }
                else
                    ConfigurePlayback(state, state.Envelope);
            }
            // Removal happens after the enumeration ends; the entries' objects were already
            // destroyed inside the loop.
            for (int i = 0; i < _staleSpeakerIds.Count; i++)
                _playback.Remove(_staleSpeakerIds[i]);
        }

        /// <summary>
        /// Turns one sample into radio sound: a one-pole high-pass (alpha 0.95), a one-pole
        /// low-pass (coefficient 0.34), a knee above 0.42 with slope 0.32, 12x drive into
        /// x/(1+|x|), a small cubic shave and faint noise. For example, a first input of 0.5 from
        /// zero state gives high-pass 0.475, low-pass 0.1615, a driven value of 1.938, a soft clip
        /// of 0.660 and about 0.625 after the shave, plus or minus 0.014 of noise.
        /// </summary>
        private static float ProcessRadioSample(
            RadioPlaybackState state,
            float input)
        {
            const float alpha = 0.95f;
            float highPass =
                alpha * (state.HighPass + input - state.HighPassLastInput);
            state.HighPass = highPass;
            state.HighPassLastInput = input;
            state.LowPass += 0.34f * (highPass - state.LowPass);

            float radio = state.LowPass;
            // Add mild saturation for the radio voice character.
            const float radioDrive = 12f;
            float absRadio = Mathf.Abs(radio);
            if (absRadio > 0.42f)
            {
                float compressed =
                    0.42f + (absRadio - 0.42f) * 0.32f;
                radio = Mathf.Sign(radio) * compressed;
            }
            radio *= radioDrive;
            radio /= 1f + Mathf.Abs(radio);
            // Shallow odd-harmonic saturation.
            radio -= radio * radio * radio * 0.12f;
            // A 32-bit linear congruential step that wraps on overflow; bits 9 to 31 give a 23-bit
            // value scaled into -1..1.
            state.Noise = state.Noise * 1664525u + 1013904223u;
            // Bipolar noise.
            float noise =
                ((state.Noise >> 9 & 0x7FFFFFu) / 8388607f) * 2f - 1f;
            radio += noise * 0.014f;
            // Do not enforce dead air. Fusion's Opus tail must decay through the
            // normal path, otherwise speech can be chopped into machine-gun words.
            return Mathf.Clamp(radio, -1f, 1f);
        }

        /// <summary>
        /// Plays the open or close beep once on a 2D source on the root. It prefers loaded asset
        /// clips and otherwise synthesizes and caches a click. Denials call it with release false,
        /// so the close sound still plays when EndBeepEnabled is off.
        /// </summary>
        private static void PlayFeedback(bool opening, bool release = false)
        {
            // The && binds first: it returns when the volume is effectively zero, or when this is
            // a release and the end beep is disabled.
            if (FeedbackVolume <= 0.001f || release && !EndBeepEnabled)
                return;

            try
            {
                EnsureRoot();
                if (_feedbackSource == null)
                {
                    _feedbackSource = _root.AddComponent<AudioSource>();
                    _feedbackSource.spatialBlend = 0f;
                    _feedbackSource.dopplerLevel = 0f;
                    _feedbackSource.priority = 20;
                    _feedbackSource.bypassReverbZones = true;
                }

                RadioAudioAssets.EnsureLoaded();
                var clip = opening
                    ? RadioAudioAssets.Start ?? _openClip ??
                      (_openClip = BuildStaticClickClip("GalriBex_RadioOpen", 0.11f, 3737844653u))
                    : RadioAudioAssets.End ?? _closeClip ??
                      (_closeClip = BuildStaticClickClip("GalriBex_RadioClose", 0.16f, 1369948382u));
                if (clip == null)
                    return;
                _feedbackSource.volume = Mathf.Clamp01(FeedbackVolume);
                _feedbackSource.PlayOneShot(
                    clip,
                    Mathf.Clamp01(FeedbackVolume));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Synthesized fallback clips, built at most once each and reused.
        /// </summary>
        private static AudioClip _openClip;
        private static AudioClip _closeClip;
        private static AudioClip _carrierClip;
        /// <summary>
        /// Shared rolloff curve for physical playback, created on first use in ConfigurePlayback.
        /// </summary>
        private static AnimationCurve _physicalRolloff;

        /// <summary>
        /// Builds a mono 24 kHz click. A name containing "Open" selects the opening shape. The
        /// click mixes a 92 Hz thump that decays with a 7.5 ms time constant, a swept tone (1150 to
        /// 760 Hz when opening, 620 to 310 Hz when closing) and differentiated noise with a 4 ms
        /// attack. For example, 0.11 s gives 2640 frames.
        /// </summary>
        private static AudioClip BuildStaticClickClip(
            string name,
            float seconds,
            uint seed)
        {
            const int sampleRate = 24000;
            int frames = Mathf.Max(1, Mathf.RoundToInt(sampleRate * seconds));
            float[] data = new float[frames];
            uint rng = seed;
            float lastNoise = 0f;
            bool opening =
                (name ?? "").IndexOf(
                    "Open",
                    StringComparison.OrdinalIgnoreCase) >= 0;

            for (int i = 0; i < frames; i++)
            {
                float t = i / (float)sampleRate;
                float progress = i / (float)frames;
                rng = rng * 1664525u + 1013904223u;
                // Bipolar noise.
                float rawNoise =
                    ((rng >> 9 & 0x7FFFFFu) / 8388607f) * 2f - 1f;
                const float highPassStrength =
                    0.78f;
                const float attack = 0.004f;
                // The closing body decays more slowly, but is also faded linearly by progress, so
                // it reaches 25% of its exponential level at the last frame.
                float bodyDecay = opening
                    ? Mathf.Exp(-t / 0.03f)
                    : Mathf.Exp(-t / 0.055f) *
                      (1f - Mathf.Clamp01(progress * 0.75f));
                float clickDecay = Mathf.Exp(-t / 0.0075f);
                float lowTone = opening
                    ? Mathf.Lerp(1150f, 760f, progress)
                    : Mathf.Lerp(620f, 310f, progress);
                // Differencing consecutive noise values acts as a crude high-pass, making the hiss
                // brighter than raw white noise.
                float highNoise =
                    Mathf.Clamp(
                        (rawNoise - lastNoise) *
                        highPassStrength,
                        -1f,
                        1f);
                lastNoise = rawNoise;
                float envelope =
                    Mathf.Clamp01(t / attack);
                float carrier =
                    Mathf.Sin(
                        t * Mathf.PI * 2f * 92f) *
                    clickDecay *
                    TransmitCarrierVolume;
                float tone =
                    Mathf.Sin(
                        t * Mathf.PI * 2f * lowTone) *
                    bodyDecay *
                    0.13f;
                float noise =
                    highNoise * envelope *
                    bodyDecay *
                    (opening ? 0.46f : 0.58f);
                data[i] = Mathf.Clamp(
                    carrier + tone + noise,
                    -1f,
                    1f);
            }

            // A non-streaming clip, so SetData can fill every frame at once.
            var clip = AudioClip.Create(
                name,
                frames,
                1,
                sampleRate,
                false);
            clip.SetData(
                (Il2CppStructArray<float>)data,
                0);
            return clip;
        }

        /// <summary>
        /// Keeps a looping carrier hiss playing while armed at 0.34 times the feedback volume (0.17
        /// at volume 0.5), and stops it when disarmed or when that level rounds to silence. It
        /// creates its source lazily on the root.
        /// </summary>
        private static void UpdateTransmitMonitor()
        {
            float targetVolume = _armed
                ? TransmitCarrierVolume * Mathf.Clamp01(FeedbackVolume)
                : 0f;
            try
            {
                if (targetVolume <= 0.0005f)
                {
                    if (_carrierSource != null &&
                        _carrierSource.isPlaying)
                        _carrierSource.Stop();
                    return;
                }

                EnsureRoot();
                if (_carrierSource == null)
                {
                    RadioAudioAssets.EnsureLoaded();
                    _carrierSource =
                        _root.AddComponent<AudioSource>();
                    _carrierSource.spatialBlend = 0f;
                    _carrierSource.dopplerLevel = 0f;
                    _carrierSource.priority = 21;
                    _carrierSource.bypassReverbZones = true;
                    _carrierSource.loop = true;
                    _carrierSource.clip = RadioAudioAssets.Static ?? _carrierClip ??
                        (_carrierClip = BuildRadioCarrierClip());
                }
                // Refills the clip on an existing source whose clip is missing, for example one
                // created before the assets loaded.
                if (_carrierSource.clip == null)
                    _carrierSource.clip = RadioAudioAssets.Static ?? _carrierClip ??
                        (_carrierClip = BuildRadioCarrierClip());
                _carrierSource.volume = Mathf.Clamp01(targetVolume);
                if (!_carrierSource.isPlaying)
                    _carrierSource.Play();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds a one-second loop at 24 kHz: differentiated noise at 0.22 plus sines at 145 Hz
        /// and 1880 Hz. The fixed seed makes each build identical.
        /// </summary>
        private static AudioClip BuildRadioCarrierClip()
        {
            const int sampleRate = 24000;
            int frames = sampleRate;
            float[] data = new float[frames];
            uint rng = 0xBADC0DEu;
            float lastNoise = 0f;
            for (int i = 0; i < frames; i++)
            {
                float t = i / (float)sampleRate;
                const float carrierFrequency = 145f;
                rng = rng * 1664525u + 1013904223u;
                // Bipolar noise.
                float rawNoise =
                    ((rng >> 9 & 0x7FFFFFu) / 8388607f) * 2f - 1f;
                float highPassNoise =
                    Mathf.Clamp((rawNoise - lastNoise) * 0.55f, -1f, 1f);
                lastNoise = rawNoise;
                float hum = Mathf.Sin(
                    t * Mathf.PI * 2f * carrierFrequency) * 0.025f;
                float mainsHum = Mathf.Sin(
                    t * Mathf.PI * 2f * 1880f) * 0.018f;
                data[i] = Mathf.Clamp(
                    highPassNoise * 0.22f + hum + mainsHum,
                    -1f,
                    1f);
            }

            var clip = AudioClip.Create(
                "GalriBex_RadioCarrier",
                frames,
                1,
                sampleRate,
                false);
            clip.SetData((Il2CppStructArray<float>)data, 0);
            return clip;
        }

        /// <summary>
        /// Does nothing when not armed. It clears the armed state and then calls
        /// UpdateTransmitMonitor so the carrier stops at once. The end beep plays only for a
        /// trigger release with feedback on, while the haptic pulse on the arming hand always
        /// fires.
        /// </summary>
        private static void CloseRadio(string reason, bool feedback)
        {
            if (!_armed)
                return;
            _armed = false;
            _armedChannel = MilsimTeam.Unassigned;
            UpdateTransmitMonitor();
            if (feedback && reason == "trigger_released")
                PlayFeedback(opening: false, release: true);
            PulseHaptics(_armedRightHand, 0.12f);
            DiagnosticsTelemetry.Event("fusion", "squad_radio_close",
                "info", reason ?? "");
        }

        private static void PulseHaptics(bool rightHand, float strength)
        {
            try
            {
                if (rightHand)
                    BoneLib.Player.RightController?.Haptic(strength);
                else
                    BoneLib.Player.LeftController?.Haptic(strength);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Silences and destroys every playback object. The recipient cache is reset here as well,
        /// so the next send rebuilds it.
        /// </summary>
        private static void DestroyPlayback()
        {
            foreach (var state in _playback.Values)
            {
                try
                {
                    if (state?.Voice != null)
                    {
                        state.Voice.ReceivingInput = false;
                        state.Voice.Amplitude = 0f;
                    }
                    if (state?.Root != null)
                        UnityEngine.Object.Destroy(state.Root);
                }
                catch
                {
                }
            }
            _playback.Clear();
            _recipientCount = 0;
            _recipientCacheUntil = -1f;
        }

        /// <summary>
        /// Stops the carrier first because Destroy is deferred and the loop would otherwise keep
        /// sounding until the end of the frame.
        /// </summary>
        private static void DestroyAudioRoot()
        {
            try
            {
                if (_carrierSource != null && _carrierSource.isPlaying)
                    _carrierSource.Stop();
                if (_root != null)
                    UnityEngine.Object.Destroy(_root);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds the status from the first matching case: forced, radio disabled, a latched
        /// denial, no team while the hand is in the zone or the radio is armed, transmitting,
        /// armed, a receive within the last 1.2 s, and otherwise empty.
        /// </summary>
        private static void UpdateStatus(bool forceNoChannel)
        {
            if (forceNoChannel)
            {
                _status = "NO CHANNEL";
                return;
            }
            if (!MilsimRules.SquadRadioEnabled)
            {
                _status = _deniedLatched ? DeniedStatus("disabled") : "";
                return;
            }
            if (_deniedLatched)
            {
                _status = DeniedStatus(_deniedReason);
                return;
            }
            if (MilsimModule.GetLocalTeam() == MilsimTeam.Unassigned &&
                (_leftInZone || _rightInZone || _armed))
            {
                _status = "NO CHANNEL";
                return;
            }
            if (IsTransmitting)
            {
                _status = "TRANSMITTING";
                return;
            }
            if (_armed)
            {
                _status = "RADIO ACTIVE";
                return;
            }
            if (GalriBexClock.Now - _lastReceiveAt < 1.2f)
            {
                _status = string.IsNullOrWhiteSpace(_lastSpeakerName)
                    ? "RADIO RX"
                    : "RADIO RX: " + _lastSpeakerName;
                return;
            }
            _status = "";
        }

        /// <summary>
        /// Both the dead and incapacitated reasons show the same text, and any unlisted reason,
        /// including "not_deployed", falls back to NO CHANNEL.
        /// </summary>
        private static string DeniedStatus(string reason)
        {
            return reason switch
            {
                "offline" => "RADIO NEEDS A LOBBY",
                "disabled" => "RADIO OFF",
                "dead" => "RADIO DOWN",
                "incapacitated" => "RADIO DOWN",
                _ => "NO CHANNEL"
            };
        }

        /// <summary>
        /// Any integer that is not a defined team maps to Unassigned, which CanReceiveRadio then
        /// rejects.
        /// </summary>
        private static MilsimTeam ParseChannel(int channel) =>
            Enum.IsDefined(typeof(MilsimTeam), channel)
                ? (MilsimTeam)channel
                : MilsimTeam.Unassigned;

        /// <summary>
        /// Fails for null or unrecognized text, so EligiblePeer rejects peers with an unknown
        /// medical state.
        /// </summary>
        private static bool TryParseMedical(string text, out MedicalState state)
        {
            return Enum.TryParse(text, out state);
        }

        /// <summary>
        /// Falls back to "SQUAD" for an unknown or blank name, and cuts longer names to 18
        /// characters for the status line.
        /// </summary>
        private static string ResolveSpeakerName(ulong platformId)
        {
            string name = FusionSyncModule.GetPeerByPlatformId(platformId)?.DisplayName ?? "";
            if (string.IsNullOrWhiteSpace(name))
                name = "SQUAD";
            return name.Length > 18 ? name.Substring(0, 18) : name;
        }
    }
}
