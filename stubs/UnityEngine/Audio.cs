// Stand-in for the engine's audio: AudioSource, AudioClip (keeps its samples), AudioListener,
// audio filters and UnityEngine.Audio mixer groups. Plain: nothing is heard; a source remembers
// its settings and whether it plays (until Stop, or the clip's end by Time.time unless it loops),
// and PlayOneShot calls are recorded.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }

    public class AudioClip : Object
    {
        float[] _data = { };
        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };
        public bool SetData(Il2CppStructArray<float> data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            if (data == null || start < 0 || start > _data.Length) return false;
            for (int i = 0; i < data.Length && start + i < _data.Length; i++) _data[start + i] = data[i];
            return true;
        }
        /// <summary>
        /// Reading past the clip's end stops at the end here and leaves the rest of data untouched,
        /// whereas Unity's GetData wraps around and reads the remaining samples from the start of
        /// the clip.
        /// </summary>
        public bool GetData(Il2CppStructArray<float> data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            if (data == null || start < 0 || start > _data.Length) return false;
            for (int i = 0; i < data.Length && start + i < _data.Length; i++) data[i] = _data[start + i];
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public float reverbZoneMix { get; set; } = 1f;
        public int priority { get; set; } = 128;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public bool bypassReverbZones { get; set; }
        public bool ignoreListenerVolume { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        float _started, _offset;
        bool _playing;
        float Elapsed => _offset + (Time.time - _started) * MathF.Abs(pitch);
        // Plays from Play() until Stop(), or until the clip's end when it does not loop (by Time.time).
        public bool isPlaying => _playing && clip != null && (loop || Elapsed < clip.length);
        public float time
        {
            get => !isPlaying ? _offset : loop && clip.length > 0 ? Elapsed % clip.length : Elapsed;
            set { _offset = value; _started = Time.time; }
        }
        public readonly List<(AudioClip Clip, float Volume)> OneShots = new();
        public readonly Dictionary<AudioSourceCurveType, AnimationCurve> CustomCurves = new();

        public void Play() { _playing = clip != null; _started = Time.time; }
        public void Stop() { _playing = false; _offset = 0f; }
        public void PlayOneShot(AudioClip c, float volumeScale) => OneShots.Add((c, volumeScale));
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => CustomCurves[type] = curve;
    }

    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }

    /// <summary>
    /// These filters have no properties and change no sound here, unlike Unity's AudioReverbFilter
    /// and AudioEchoFilter, which carry settings such as reverb level, echo delay and decay ratio.
    /// </summary>
    public class AudioReverbFilter : Behaviour { }
    public class AudioEchoFilter : Behaviour { }
}

namespace UnityEngine.Audio
{
    /// <summary>
    /// Empty in this stub, unlike Unity's AudioMixerGroup, which exposes the mixer it belongs to.
    /// </summary>
    public class AudioMixerGroup : Object { }
}
