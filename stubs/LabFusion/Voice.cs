// Stands in for the multiplayer library's voice chat: voice bytes are 16-bit little-endian PCM
// (VoiceConverter.Decode), voice sources keep the samples queued for them (nothing is played),
// and a remote player's RigVoiceSource sets its source's volume by distance each frame.
using UnityEngine;

namespace LabFusion.Voice
{
    public static class VoiceInfo
    {
        public static bool IsDeafened { get; set; }
    }

    public static class VoiceConverter
    {
        public static short[] Decode(byte[] bytes)
        {
            if (bytes == null) return Array.Empty<short>();
            var samples = new short[bytes.Length / 2];
            Buffer.BlockCopy(bytes, 0, samples, 0, samples.Length * 2);
            return samples;
        }
    }

    /// <summary>The samples waiting to be played on one voice source.</summary>
    public sealed class AudioStreamFilter
    {
        private readonly Queue<float> _samples = new();
        public int Count => _samples.Count;
        public void Enqueue(float sample) { _samples.Enqueue(sample); while (_samples.Count > 48000) _samples.Dequeue(); }
        public void ClearValues() => _samples.Clear();
    }

    public sealed class VoiceSource
    {
        public int ID { get; internal set; }
        public bool Muted { get; set; }
        public bool ReceivingInput { get; set; }
        public float Amplitude { get; set; }
        public AudioSource AudioSource { get; internal set; }
        public AudioStreamFilter StreamFilter { get; } = new();
    }

    public static class VoiceSourceManager
    {
        public static VoiceSource CreateVoiceSource(GameObject gameObject, int id)
            => new VoiceSource { ID = id, AudioSource = gameObject.AddComponent<AudioSource>() };

        public static void EnqueueSample(List<VoiceSource> sources, float sample)
        {
            foreach (var source in sources) source?.StreamFilter.Enqueue(sample);
        }
    }

    /// <summary>Moves a rig's jaw with the voice; here it only keeps the last opening.</summary>
    public sealed class JawFlapper
    {
        public float Angle { get; private set; }
        public void UpdateJaw(float amplitude) => Angle = Mathf.Clamp01(amplitude) * 40f;
        public void ClearJaw() => Angle = 0f;
    }

    public sealed class RigVoiceSource
    {
        public RigVoiceSource(VoiceSource voiceSource) { VoiceSource = voiceSource; }
        public VoiceSource VoiceSource { get; }
        public JawFlapper JawFlapper { get; } = new();

        public void UpdateVoiceSource(float distanceSqr, float radiusSqr)
        {
            if (VoiceSource?.AudioSource == null) return;
            VoiceSource.AudioSource.volume = VoiceSource.Muted || radiusSqr <= 0f ? 0f : Mathf.Clamp01(1f - distanceSqr / radiusSqr);
            JawFlapper.UpdateJaw(VoiceSource.Muted ? 0f : VoiceSource.Amplitude);
        }
    }
}
