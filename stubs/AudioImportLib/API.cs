// Stand-in for the audio importer's API: loads a WAV file into an engine AudioClip. Other formats
// (MP3, OGG, ...) are not decoded here and give null.
using AudioImportLib.Converters;
using UnityEngine;

namespace AudioImportLib;

public static class API
{
    /// <summary>
    /// Reads the file at <paramref name="filePath"/> into a clip named after the file. A persistent
    /// clip is kept when unused assets are unloaded. Returns null for a format this reader lacks.
    /// </summary>
    public static AudioClip LoadAudioClip(string filePath, bool persistent = true)
    {
        if (!string.Equals(Path.GetExtension(filePath), ".wav", StringComparison.OrdinalIgnoreCase)) return null;
        var wav = WavConverter.Read(File.ReadAllBytes(filePath));
        var clip = AudioClip.Create(Path.GetFileNameWithoutExtension(filePath), wav.Samples.Length / wav.Channels, wav.Channels, wav.Frequency, false);
        clip.SetData(wav.Samples, 0);
        if (persistent) clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return clip;
    }
}
