/*
 * Keeps one shared list of the scene's AudioSources. Each call to Update can refresh it with a
 * full FindObjectsOfType scan, but only once two seconds have passed since the last scan by
 * GalriBexClock. Both a successful scan and OnSceneReady increase the version number; a failed
 * scan leaves it unchanged. Each scan is timed and counted through PerformanceDiagnostics.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using DalvoRo.Modules.Diagnostics;

namespace DalvoRo.Modules.SoundFramework
{
    // Shared infrequent scene snapshot. Consumers use the version counter to know when
    // they should refresh their compact subscriber lists instead of each module walking
    // every AudioSource independently.
    internal static class SceneAudioSourceRegistry
    {
        private const float ScanIntervalSeconds = 2.0f;
        /// <summary>
        /// Sources returns this same list, so its contents are replaced in place on every scan
        /// rather than handed out as a copy.
        /// </summary>
        private static readonly List<AudioSource> ActiveSources = new(512);
        private static float _nextScanAt;
        private static int _version;

        internal static IReadOnlyList<AudioSource> Sources => ActiveSources;
        internal static int Version => _version;

        internal static void OnSceneReady()
        {
            ActiveSources.Clear();
            // Resetting the deadline makes the next Update rescan right away instead of waiting
            // out the interval set in the previous scene.
            _nextScanAt = 0f;
            // The version is raised even though the list is now empty, so consumers drop
            // references to the previous scene's sources.
            _version++;
        }

        internal static void Update()
        {
            if (GalriBexClock.Now < _nextScanAt) return;
            // The next deadline is set before the scan runs, so a scan that throws is still
            // retried only after the full interval.
            _nextScanAt = GalriBexClock.Now + ScanIntervalSeconds;

            long started = PerformanceDiagnostics.BeginAlways();
            try
            {
                var found = UnityEngine.Object.FindObjectsOfType<AudioSource>();
                ActiveSources.Clear();
                if (found != null)
                    for (int i = 0; i < found.Length; i++)
                    {
                        AudioSource source = found[i];
                        // Unity's overloaded null check also filters out sources whose objects
                        // were already destroyed.
                        if (source != null) ActiveSources.Add(source);
                    }
                _version++;
                PerformanceDiagnostics.Gauge("audio_registry.sources", ActiveSources.Count);
                PerformanceDiagnostics.Increment("audio_registry.scans");
            }
            catch (Exception ex)
            {
                PerformanceDiagnostics.Increment("audio_registry.scan_failures");
                PerformanceDiagnostics.Trace("audio_registry", "scan_failed", ex.Message);
            }
            finally { PerformanceDiagnostics.EndAlways("audio_registry_scan", started); }
        }
    }
}
