/*
 * Plays a heartbeat sound while a hurt profile is bleeding heavily, or is in a Critical or
 * Incapacitated state. Update is meant to be called often: it checks the state, waits until the
 * next beat is due, then plays one beat. Each beat's volume, pitch and the gap to the next beat
 * scale with a 0–1 severity. On each beat the same severity is passed to
 * VisualFXModule.OnHeartbeat. The audio source object and the beat clip are created lazily on
 * first use. Reset destroys the source object; the clip is kept.
 */
using System;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using DalvoRo.Modules.VisualFX;
using UnityEngine;

namespace DalvoRo.Modules.Medical
{
    internal static class MedicalFeedbackAudio
    {
        /// <summary>
        /// Sample rate of the generated clip; sample counts and times in GetHeartbeatClip are
        /// derived from it.
        /// </summary>
        private const int SampleRate = 44100;

        private static AudioClip _heartbeatClip;
        private static GameObject _sourceObject;
        private static AudioSource _source;
        /// <summary>
        /// Clock time before which no new beat plays; zero lets the first beat play at once.
        /// </summary>
        private static float _nextBeatTime;

        /// <summary>
        /// Turning the feature off tears down the audio object, so enabling it again starts fresh
        /// with an immediate beat.
        /// </summary>
        internal static void Update(MedicalProfile profile, bool enabled)
        {
            if (!enabled)
            {
                if (_sourceObject != null)
                    Reset();
                return;
            }

            // No heartbeat while Alive, Dead or Respawning, so only Injured, Critical and
            // Incapacitated get past this point.
            if (profile == null || profile.State == MedicalState.Dead || profile.State == MedicalState.Respawning || profile.State == MedicalState.Alive)
                return;

            // "Falling" means active bleeding with either 15 or more blood loss or a total bleed
            // rate of at least 0.35 per second. An Injured profile with a light bleed stays
            // silent.
            bool falling = profile.HasActiveBleeding && (profile.BloodLoss >= 15f || profile.TotalBleedRate >= 0.35f);
            bool critical = profile.State == MedicalState.Critical || profile.State == MedicalState.Incapacitated;
            if (!falling && !critical)
                return;

            if (GalriBexClock.Now < _nextBeatTime)
                return;

            try
            {
                EnsureSource();
                if (_source == null)
                    return;

                // Example: blood loss 30 and bleed rate 0.5 give 0.3 + 0.175 = 0.475. If Critical,
                // the floor below raises it to 0.65, and Incapacitated raises it to at least 0.82.
                float severity = Mathf.Clamp01(profile.BloodLoss / 100f + profile.TotalBleedRate * 0.35f);
                if (profile.State == MedicalState.Critical)
                    severity = Mathf.Max(severity, 0.65f);
                if (profile.State == MedicalState.Incapacitated)
                    severity = Mathf.Max(severity, 0.82f);

                // At severity 0.65 this gives volume 0.382 and pitch 1.024, so worse states are
                // louder and slightly higher.
                _source.volume = Mathf.Lerp(0.2f, 0.48f, severity);
                _source.pitch = Mathf.Lerp(0.92f, 1.08f, severity);
                _source.PlayOneShot(GetHeartbeatClip(), 1f);
                VisualFXModule.OnHeartbeat(severity);

                // Incapacitated uses a fixed 1.05 s rhythm. Other states speed up with severity,
                // for example 0.65 gives 1.1 − 0.42 × 0.65 ≈ 0.83 s.
                float interval = profile.State == MedicalState.Incapacitated
                    ? 1.05f
                    : Mathf.Lerp(1.1f, 0.68f, severity);
                _nextBeatTime = GalriBexClock.Now + interval;
            }
            catch (Exception ex)
            {
                // Backs off for three seconds after an error, so a failing source does not throw
                // and log on every call.
                _nextBeatTime = GalriBexClock.Now + 3f;
                MelonLogger.Warning("[Medical] Heartbeat feedback failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Clears the references and the beat timer even when no object existed, so the next
        /// enabled Update rebuilds everything.
        /// </summary>
        internal static void Reset()
        {
            if (_sourceObject != null)
                UnityEngine.Object.Destroy(_sourceObject);

            _sourceObject = null;
            _source = null;
            _nextBeatTime = 0f;
        }

        private static void EnsureSource()
        {
            if (_source != null)
                return;

            // Hidden from scene saving; the source is 2D, with Doppler off and listener volume
            // ignored, so the beat plays at the volume set in Update wherever the camera is.
            _sourceObject = new GameObject("GalriBex_MedicalHeartbeat");
            _sourceObject.hideFlags = HideFlags.DontSave;
            _source = _sourceObject.AddComponent<AudioSource>();
            _source.playOnAwake = false;
            _source.loop = false;
            _source.spatialBlend = 0f;
            _source.dopplerLevel = 0f;
            _source.ignoreListenerVolume = true;
        }

        /// <summary>
        /// Builds the clip once and caches it. The clip is 0.38 s long: 16758 mono samples at 44100
        /// Hz.
        /// </summary>
        private static AudioClip GetHeartbeatClip()
        {
            if (_heartbeatClip != null)
                return _heartbeatClip;

            int length = Mathf.CeilToInt(SampleRate * 0.38f);
            float[] samples = new float[length];

            for (int i = 0; i < length; i++)
            {
                float time = i / (float)SampleRate;
                // The first thump starts at 0 s and the weaker second one at 0.16 s. Each lasts
                // 0.14 s, so the clip ends with about 0.08 s of silence. The mix is scaled by 0.62
                // and clamped to the valid −1..1 sample range.
                float lubb = HeartPulse(time, 0f, 62f, 1f);
                float dubb = HeartPulse(time, 0.16f, 56f, 0.58f);
                samples[i] = Mathf.Clamp((lubb + dubb) * 0.62f, -1f, 1f);
            }

            _heartbeatClip = AudioClip.Create("GalriBex_Heartbeat", length, 1, SampleRate, false);
            _heartbeatClip.SetData(new Il2CppStructArray<float>(samples), 0);
            // Flagged so Unity's unused-asset unloading does not free the cached clip while
            // _heartbeatClip still points to it.
            _heartbeatClip.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return _heartbeatClip;
        }

        /// <summary>
        /// One thump: a sine at the given frequency plus a half-frequency sine at 35% strength,
        /// shaped by a fast exponential decay and scaled by gain.
        /// </summary>
        private static float HeartPulse(float time, float start, float frequency, float gain)
        {
            float local = time - start;
            // Silent outside the 0.14 s window that begins at start.
            if (local < 0f || local > 0.14f)
                return 0f;

            float wave = Mathf.Sin(Mathf.PI * 2f * frequency * local);
            float subWave = Mathf.Sin(Mathf.PI * 2f * (frequency * 0.5f) * local) * 0.35f;
            // Decays to about 3.5% of its start by 0.14 s, so the cut-off at the window's end is
            // nearly inaudible.
            float envelope = Mathf.Exp(-local * 24f);
            return (wave + subWave) * envelope * gain;
        }
    }
}
