/*
 * Silences Fusion voice for players whose medical state is Incapacitated, Dead or Respawning, in
 * both directions. Init installs a Harmony prefix on outgoing voice sends and a postfix on each
 * remote rig's voice update. The postfix keeps one playback record per voice ID and forces flat 3D
 * playback on every tracked AudioSource, saving the original settings first. When the peer whose
 * SmallId equals the voice ID has a silenced medical state, it mutes that source and sets its
 * volume to zero; otherwise it undoes that mute. ResetTrackedPlayback puts every tracked source
 * back to its saved values and clears all caches; it runs on scene load and when the mod is
 * disabled.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using LabFusion.Entities;
using LabFusion.Senders;
using LabFusion.Voice;
using MelonLoader;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.Medical;
using UnityEngine;

namespace DalvoRo.Modules.FusionSync
{
    internal static class FusionVoicePrivacyModule
    {
        /// <summary>
        /// Tolerance for deciding whether the game changed a volume that this module had
        /// overridden.
        /// </summary>
        private const float VolumeEpsilon = 0.001f;

        /// <summary>
        /// Voice IDs this module has muted. Only these are unmuted on restore, so mutes applied by
        /// the game itself are left alone.
        /// </summary>
        private static readonly HashSet<int> _attenuatedVoiceIds = new HashSet<int>();
        /// <summary>
        /// Playback records keyed by voice ID. They hold the original audio settings that
        /// RestorePlaybackState writes back.
        /// </summary>
        private static readonly Dictionary<int, VoicePlaybackState> _voicePlayback =
            new Dictionary<int, VoicePlaybackState>();
        /// <summary>
        /// Per-voice cache of the last parsed medical-state text, so the string is parsed again
        /// only when it changes.
        /// </summary>
        private static readonly Dictionary<int, ParsedMedicalState> _parsedStates =
            new Dictionary<int, ParsedMedicalState>();
        private static Harmony _harmony;
        /// <summary>
        /// Used only to detect local state transitions, so the telemetry event fires once per
        /// change and not on every voice packet.
        /// </summary>
        private static MedicalState _lastLocalVoiceState = MedicalState.Alive;

        internal static void Init()
        {
            try
            {
                // Makes repeated calls no-ops once a Harmony instance exists.
                if (_harmony != null) return;
                _harmony = new Harmony("GalriBex.FusionSync.VoicePrivacy");

                // Each patch is applied only when both the target method and the patch method
                // resolve, so a missing lookup skips that hook and does not throw.
                var sendMethod = AccessTools.Method(typeof(PlayerSender), "SendPlayerVoiceChat", new[] { typeof(byte[]) });
                var sendPrefix = AccessTools.Method(typeof(FusionVoicePrivacyModule), nameof(SendPlayerVoiceChatPrefix));
                if (sendMethod != null && sendPrefix != null)
                    _harmony.Patch(sendMethod, prefix: new HarmonyMethod(sendPrefix));

                var updateMethod = AccessTools.Method(typeof(RigVoiceSource), "UpdateVoiceSource",
                    new[] { typeof(float), typeof(float) });
                var updatePostfix = AccessTools.Method(typeof(FusionVoicePrivacyModule), nameof(UpdateVoiceSourcePostfix));
                if (updateMethod != null && updatePostfix != null)
                    _harmony.Patch(updateMethod, postfix: new HarmonyMethod(updatePostfix));

                MelonLogger.Msg("[FusionVoice] Voice privacy hooks installed");
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[FusionVoice] Failed to install voice privacy hooks: " + ex.Message);
                DiagnosticsTelemetry.Event("fusion", "voice_privacy_patch_failed", "warning", ex.Message);
            }
        }

        internal static void OnSceneReady()
        {
            ResetTrackedPlayback();
        }

        internal static void OnRuntimeSettingsChanged()
        {
            // Tracked sources are restored only when the whole mod is switched off; other settings
            // changes leave them as they are.
            if (!GalriBexRuntime.ModEnabled) ResetTrackedPlayback();
        }

        private static void ResetTrackedPlayback()
        {
            // Unmutes and restores the volume only for IDs this module muted, but restores the
            // saved spatial settings for every record before all state is cleared.
            foreach (var entry in _voicePlayback)
            {
                var playback = entry.Value;
                if (_attenuatedVoiceIds.Contains(entry.Key))
                {
                    if (playback?.Source != null)
                    {
                        playback.Source.Muted = false;
                        RestoreAudioVolume(playback.Source, playback);
                    }
                }

                RestorePlaybackState(playback);
            }

            _voicePlayback.Clear();
            _attenuatedVoiceIds.Clear();
            _parsedStates.Clear();
            // Resetting to Alive lets the next send log a change if the local player is still in a
            // silenced state.
            _lastLocalVoiceState = MedicalState.Alive;
        }

        /// <summary>
        /// Returning false from this Harmony prefix skips the game's own send. __0 is the encoded
        /// voice buffer, and a null or empty buffer passes through unchanged.
        /// </summary>
        private static bool SendPlayerVoiceChatPrefix(ref byte[] __0)
        {
            if (!GalriBexRuntime.ModEnabled || !MedicalModule.Enabled || __0 == null || __0.Length == 0) return true;

            var state = MedicalModule.LocalProfile.State;
            if (state != _lastLocalVoiceState)
            {
                _lastLocalVoiceState = state;
                DiagnosticsTelemetry.Event("fusion", "local_voice_state_changed", "info", "voice rule state " + state.DisplayName());
            }
            // In a silenced state the buffer still goes to the radio module, but the normal send
            // is suppressed whatever that call returns. In other states the normal send is skipped
            // only when the radio module reports that it handled the voice.
            if (IsSilencedState(state)) { SquadRadioModule.HandleOutgoingVoice(__0, state); return false; }
            if (SquadRadioModule.HandleOutgoingVoice(__0, state)) return false;
            return true;  // not handled, let game send normally
        }

        internal static bool IsSilencedState(MedicalState state)
        {
            return state == MedicalState.Incapacitated
                || state == MedicalState.Dead
                || state == MedicalState.Respawning;
        }

        /// <summary>
        /// Runs after the game's own voice update on each call, so the mute and zero volume set
        /// here override whatever that update set for the source.
        /// </summary>
        private static void UpdateVoiceSourcePostfix(RigVoiceSource __instance, float distanceSqr)
        {
            if (!GalriBexRuntime.ModEnabled || __instance == null) return;
            var source = __instance.VoiceSource;
            if (source == null) return;

            int voiceId = source.ID;
            var playback = TrackVoicePlayback(voiceId, source);
            // Spatial sanitizing applies to every remote voice source, whether it is silenced or
            // not.
            SanitizeVoicePlayback(playback);

            FusionSyncPeer peer;
            MedicalState state;
            // Any failed step, such as no matching peer, medical text that does not parse, or a
            // state that is not silenced, takes the restore path.
            if (!TryGetRemotePeerByVoiceId(voiceId, out peer)
                || !TryGetMedicalState(voiceId, peer.MedicalState, out state)
                || !IsSilencedState(state))
            {
                RestoreVoiceSourceIfNeeded(voiceId, source, playback);
                return;
            }

            // Recording the ID before muting is what lets RestoreVoiceSourceIfNeeded and
            // ResetTrackedPlayback undo this mute later.
            _attenuatedVoiceIds.Add(voiceId);
            source.Muted = true;
            SetAudioVolume(source, playback, 0f);
            // Clears the jaw animation so a silenced player's mouth does not keep moving.
            __instance.JawFlapper?.ClearJaw();
        }

        private static bool TryGetRemotePeerByVoiceId(int voiceId, out FusionSyncPeer peer)
        {
            peer = null;
            // Voice IDs are compared with byte small IDs, so anything outside 0 to 255, such as
            // 300 or -1, cannot match. The loop returns the first peer found.
            if (voiceId < 0 || voiceId > byte.MaxValue) return false;
            var smallId = (byte)voiceId;
            var peers = FusionSyncModule.Peers;
            for (int i = 0; i < peers.Count; i++)
            {
                var candidate = peers[i];
                if (candidate == null || candidate.SmallId != smallId) continue;
                peer = candidate;
                return true;
            }
            return false;
        }

        private static bool TryGetMedicalState(int voiceId, string text, out MedicalState state)
        {
            ParsedMedicalState cached;
            // A cache hit requires exactly the same text, compared ordinally. A cached failed
            // parse returns false again without parsing again.
            if (_parsedStates.TryGetValue(voiceId, out cached) && string.Equals(cached.Text, text, StringComparison.Ordinal))
            {
                state = cached.State;
                return cached.Valid;
            }

            // Enum.TryParse returns false for null or unknown text. That result is cached, so
            // until the text changes the source is treated as not silenced.
            bool valid = Enum.TryParse(text, out state);
            _parsedStates[voiceId] = new ParsedMedicalState(text, state, valid);
            return valid;
        }

        private static VoicePlaybackState TrackVoicePlayback(int voiceId, VoiceSource source)
        {
            try
            {
                // Creates a record the first time a voice ID is seen. If the VoiceSource or its
                // AudioSource object later changes, the saved settings are first written back to
                // the old audio and the record is then reset so its capture starts again.
                var audio = source?.AudioSource;
                if (!_voicePlayback.TryGetValue(voiceId, out var playback))
                {
                    playback = new VoicePlaybackState();
                    _voicePlayback[voiceId] = playback;
                }

                if (playback.Source != source || playback.Audio != audio)
                {
                    RestorePlaybackState(playback);
                    playback.Source = source;
                    playback.Audio = audio;
                    playback.EchoFilter = null;
                    playback.ReverbFilter = null;
                    playback.EchoFilterWasEnabled = false;
                    playback.ReverbFilterWasEnabled = false;
                    playback.Captured = false;
                    playback.BaseVolume = audio != null ? Mathf.Clamp01(audio.volume) : 1f;
                    playback.LastSpectrumVolume = -1f;
                    playback.VolumeOverridden = false;
                }

                if (audio != null)
                {
                    // Adopts the current volume as the base unless it is the value this module
                    // wrote. For example, if the module set 0 and the game has since set 0.8, the
                    // difference exceeds the tolerance and 0.8 becomes the restore target.
                    if (!playback.VolumeOverridden
                        || Mathf.Abs(audio.volume - playback.LastSpectrumVolume) > VolumeEpsilon)
                    {
                        playback.BaseVolume = Mathf.Clamp01(audio.volume);
                    }
                }

                return playback;
            }
            catch { return null; }
        }

        private static void SanitizeVoicePlayback(VoicePlaybackState state)
        {
            var audio = state?.Audio;
            if (audio == null) return;

            try
            {
                // Originals are captured only once per audio object, so a restore returns the
                // game's values and not the overridden ones written below.
                if (!state.Captured)
                {
                    state.SpatialBlend = audio.spatialBlend;
                    state.DopplerLevel = audio.dopplerLevel;
                    state.Spread = audio.spread;
                    state.ReverbZoneMix = audio.reverbZoneMix;
                    state.BypassReverbZones = audio.bypassReverbZones;
#pragma warning disable CS0618
                    state.EchoFilter = audio.GetComponent<AudioEchoFilter>();
                    state.ReverbFilter = audio.GetComponent<AudioReverbFilter>();
#pragma warning restore CS0618
                    state.EchoFilterWasEnabled = state.EchoFilter != null && state.EchoFilter.enabled;
                    state.ReverbFilterWasEnabled = state.ReverbFilter != null && state.ReverbFilter.enabled;
                    state.Captured = true;
                }

                // Each property is written only when it differs from the forced value. The result
                // is fully 3D playback with no Doppler, no spread, no reverb zone mix and both
                // filters disabled.
                if (audio.spatialBlend < 0.99f) audio.spatialBlend = 1f;
                if (audio.dopplerLevel > 0f) audio.dopplerLevel = 0f;
                if (audio.spread > 0f) audio.spread = 0f;
                if (audio.reverbZoneMix > 0f) audio.reverbZoneMix = 0f;
                if (!audio.bypassReverbZones) audio.bypassReverbZones = true;
                if (state.EchoFilter != null && state.EchoFilter.enabled) state.EchoFilter.enabled = false;
                if (state.ReverbFilter != null && state.ReverbFilter.enabled) state.ReverbFilter.enabled = false;
            }
            catch { }
        }

        private static void RestoreVoiceSourceIfNeeded(int voiceId, VoiceSource source, VoicePlaybackState playback)
        {
            // Remove returns false for IDs this module did not mute, and in that case the source
            // is not touched.
            if (!_attenuatedVoiceIds.Remove(voiceId)) return;
            source.Muted = false;
            RestoreAudioVolume(source, playback);
        }

        private static void SetAudioVolume(VoiceSource source, VoicePlaybackState playback, float volume)
        {
            try
            {
                var audio = source.AudioSource;
                if (audio == null) return;
                // The clamped value is stored as LastSpectrumVolume so that TrackVoicePlayback can
                // recognise it as this module's own write.
                float clamped = Mathf.Clamp01(volume);
                audio.volume = clamped;
                if (playback != null)
                {
                    playback.LastSpectrumVolume = clamped;
                    playback.VolumeOverridden = true;
                }
            }
            catch { }
        }

        private static void RestoreAudioVolume(VoiceSource source, VoicePlaybackState playback)
        {
            try
            {
                var audio = source.AudioSource;
                if (audio == null) return;
                // With no playback record the volume returns to full, which is 1.
                audio.volume = Mathf.Clamp01(playback?.BaseVolume ?? 1f);
                if (playback != null)
                {
                    // -1 lies outside the clamped 0 to 1 range, so it cannot match any real
                    // volume.
                    playback.LastSpectrumVolume = -1f;
                    playback.VolumeOverridden = false;
                }
            }
            catch { }
        }

        private static void RestorePlaybackState(VoicePlaybackState state)
        {
            var audio = state?.Audio;
            // If nothing was captured, there are no originals to write back.
            if (audio == null || !state.Captured) return;

            try
            {
                audio.spatialBlend = state.SpatialBlend;
                audio.dopplerLevel = state.DopplerLevel;
                audio.spread = state.Spread;
                audio.reverbZoneMix = state.ReverbZoneMix;
                audio.bypassReverbZones = state.BypassReverbZones;
                if (state.EchoFilter != null) state.EchoFilter.enabled = state.EchoFilterWasEnabled;
                if (state.ReverbFilter != null) state.ReverbFilter.enabled = state.ReverbFilterWasEnabled;
            }
            catch { }
        }

        /// <summary>
        /// Per-voice record of the bound source, the audio settings captured before they were
        /// overridden, and the volume bookkeeping.
        /// </summary>
        private sealed class VoicePlaybackState
        {
            internal VoiceSource Source;
            internal AudioSource Audio;
            internal AudioEchoFilter EchoFilter;
            internal AudioReverbFilter ReverbFilter;
            internal bool EchoFilterWasEnabled;
            internal bool ReverbFilterWasEnabled;
            internal bool Captured;
            internal bool VolumeOverridden;
            internal float SpatialBlend;
            internal float DopplerLevel;
            internal float Spread;
            internal float ReverbZoneMix;
            internal bool BypassReverbZones;
            internal float BaseVolume = 1f;
            internal float LastSpectrumVolume = -1f;
        }

        /// <summary>
        /// Cache entry pairing the raw medical text with its parsed state and whether the parse
        /// succeeded.
        /// </summary>
        private readonly struct ParsedMedicalState
        {
            internal readonly string Text;
            internal readonly MedicalState State;
            internal readonly bool Valid;

            internal ParsedMedicalState(string text, MedicalState state, bool valid)
            {
                Text = text;
                State = state;
                Valid = valid;
            }
        }
    }
}
