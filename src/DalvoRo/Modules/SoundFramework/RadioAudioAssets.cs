/*
 * Loads up to four optional audio clips from sound files embedded in the assembly. It copies each
 * one to a folder under the MelonLoader user-data directory and passes that file path to
 * AudioImportLib. EnsureLoaded does its work at most once per process, even when loading fails.
 * Any clip can be left null: when AudioImportLib is not loaded, when no resource has that file
 * name, or when an exception stops the loading. Callers call EnsureLoaded and then read the static
 * properties, checking each one for null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;

namespace DalvoRo.Modules.SoundFramework
{
    internal static class RadioAudioAssets
    {
        /// <summary>
        /// Set before any work is done, so a missing library or a thrown exception is never retried
        /// on a later call.
        /// </summary>
        private static bool _attempted;

        internal static AudioClip Start  { get; private set; }
        internal static AudioClip Static { get; private set; }
        internal static AudioClip End    { get; private set; }
        internal static AudioClip RallyAmbience { get; private set; }

        internal static void EnsureLoaded()
        {
            if (_attempted) return;
            _attempted = true;

            try
            {
                // The check runs before any AudioImportLib type is used, so the import call is
                // only reached when that assembly is already present.
                if (!IsAudioImportLibLoaded())
                {
                    MelonLogger.Warning("[RadioAudio] AudioImportLib unavailable; using synthesized squad-radio feedback and no rally ambience");
                    return;
                }

                // A clip with no matching resource becomes null without affecting the others, but
                // an exception here skips the remaining loads and goes to the catch.
                Start  = LoadEmbedded("radio_start.wav");
                Static = LoadEmbedded("radio_static.wav");
                End    = LoadEmbedded("radio_end.wav");
                RallyAmbience = LoadEmbedded("radiobag_ambience_sound.mp3");

                MelonLogger.Msg($"[RadioAudio] Loaded supplied clips: start={Start != null}, static={Static != null}, end={End != null}, rally={RallyAmbience != null}");
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[RadioAudio] Supplied clip load failed: " + ex.Message);
            }
        }

        private static AudioClip LoadEmbedded(string fileName)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            // Manifest resource names carry a namespace prefix, so the file name is matched as a
            // case-insensitive suffix after a dot, and the first match is used; for example
            // "radio_start.wav" matches "Some.Namespace.radio_start.wav".
            string resourceName = assembly
                .GetManifestResourceNames()
                .FirstOrDefault(name => name.EndsWith("." + fileName, StringComparison.OrdinalIgnoreCase));

            if (string.IsNullOrWhiteSpace(resourceName)) return null;

            string directory = Path.Combine(MelonEnvironment.UserDataDirectory, "GalriBex", "RadioAudio");
            Directory.CreateDirectory(directory);

            // File.Create overwrites any copy left by an earlier run, so the file on disk always
            // matches the embedded resource.
            string path = Path.Combine(directory, fileName);
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            using (FileStream output = File.Create(path))
            {
                stream.CopyTo(output);
            }

            return LoadViaAudioImportLib(path);
        }

        private static bool IsAudioImportLibLoaded()
        {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                Assembly candidate = assemblies[i];
                // A full assembly name starts with the simple name followed by a comma, so this
                // prefix matches exactly "AudioImportLib" and not longer names that begin with it.
                if (candidate.FullName != null && candidate.FullName.StartsWith("AudioImportLib,", StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// NoInlining keeps the AudioImportLib reference in its own method, so that type is only
        /// resolved when this method is first compiled, after the assembly check has passed.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static AudioClip LoadViaAudioImportLib(string path)
            => AudioImportLib.API.LoadAudioClip(path, true);
    }
}
