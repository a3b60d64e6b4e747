// Stands in for the game's audio: the 3D audio manager, the managed players a gun's sound is
// mapped to, and footsteps (Il2CppSLZ.Marrow.Audio). Playback is only recorded.
using System.Runtime.CompilerServices;
using Il2CppSLZ.Marrow.Audio;
using UnityEngine;
using UnityEngine.Audio;

namespace Il2CppSLZ.Marrow.Audio
{
    public static class Audio3dManager
    {
        public static AudioMixerGroup gunShot = new() { name = "Gunshot" };

        /// <summary>The clips played so far and their volumes, newest last.</summary>
        public static readonly List<AudioClip> Played = new();
        public static readonly List<float> PlayedVolumes = new();

        public static void PlayAtPoint(AudioClip clip, Vector3 position, AudioMixerGroup mixerGroup, float volume, float pitch, Il2CppSystem.Nullable<float>? minDistance, Il2CppSystem.Nullable<float>? maxDistance, Il2CppSystem.Nullable<float>? spatialBlend)
        {
            if (!clip) return;
            Played.Add(clip);
            PlayedVolumes.Add(volume);
        }
    }

    /// <summary>A pooled audio source with the clip and levels it plays with.</summary>
    public class ManagedAudioPlayer : MonoBehaviour
    {
        public AudioClip _clip;
        public AudioMixerGroup _mixerGroup;
        public float _volume = 1f;
        public float _pitch = 1f;
    }

    public class FootstepSFX : MonoBehaviour
    {
        public AudioClip[] steps = Array.Empty<AudioClip>();
        public int stepCount;

        /// <summary>Plays the next step sound at the foot.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayStep()
        {
            AudioClip clip = steps.Length > 0 ? steps[stepCount % steps.Length] : null;
            stepCount++;
            if (clip) Audio3dManager.PlayAtPoint(clip, transform.position, null, 1f, 1f, null, null, null);
        }
    }
}
