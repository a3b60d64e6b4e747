using System;
using System.Collections.Generic;
using MelonLoader;
using DalvoRo.Modules.Diagnostics;
using UnityEngine;
using UnityEngine.UI;
using Il2CppTMPro;

namespace DalvoRo.Modules.Localization
{
    internal static class LocalizationText
    {
        // Every TMP_Text the fallback has touched. Destroyed objects are pruned from the list;
        // the cap keeps it bounded when live objects keep piling up.
        private static readonly List<TMP_Text> Tracked = new List<TMP_Text>();
        private static readonly HashSet<int> TrackedIds = new HashSet<int>();
        private const int MaxTracked = 4096;

        internal static int TrackedCount => Tracked.Count;

        // Called for every TMP assignment; returning early keeps the cost at a set lookup + an id
        // insert. Preparing the font is the rare branch.
        internal static void Prepare(TMP_Text text, string content)
        {
            if (text == null)
            {
                return;
            }

            // Tracked before the fallback check, so Latin-only text is still re-laid out on a
            // later language change.
            Track(text);

            if (!LocalizationFont.NeedsFallback(content))
            {
                return;
            }

            try
            {
                bool wasPending = _retryPending;
                LocalizationFont.Prepare(text.font);
                // Cleared as soon as a fallback exists. Otherwise Update keeps retrying.
                _retryPending = !LocalizationFont.Available;
                if (wasPending && !_retryPending)
                {
                    RefreshAll();
                }
            }
            catch (Exception e)
            {
                // Diagnostics only: must never turn a text assignment into a failure.
                PerformanceDiagnostics.Trace("localization", "prepare_failed", e.Message);
            }
        }

        private static void Track(TMP_Text text)
        {
            int id = text.GetInstanceID();
            if (TrackedIds.Contains(id))
            {
                return;
            }
            // Dead objects are pruned only when the cap is hit. If the list is still full of live
            // objects, the new one is not tracked and misses later refreshes.
            if (Tracked.Count >= MaxTracked)
            {
                Prune();
            }
            if (Tracked.Count >= MaxTracked)
            {
                return;
            }
            Tracked.Add(text);
            TrackedIds.Add(id);
        }

        private static void Prune()
        {
            // The id set is rebuilt from the survivors so that it matches Tracked exactly.
            TrackedIds.Clear();
            for (int i = Tracked.Count - 1; i >= 0; i--)
            {
                if (!Tracked[i])
                {
                    Tracked.RemoveAt(i);
                }
                else
                {
                    TrackedIds.Add(Tracked[i].GetInstanceID());
                }
            }
        }

        // ---- Deferred fallback retry ----------------------------------------------------------
        // When text needed the fallback before it could be built, this retries every few seconds
        // until the fallback exists and then refreshes every tracked text object.
        private static bool _retryPending;
        private static float _nextRetryAt;

        internal static void Update()
        {
            if (!_retryPending || GalriBexClock.Unscaled < _nextRetryAt)
            {
                return;
            }
            // Slightly longer than the 2 s attempt throttle in LocalizationFont, so each retry
            // finds an attempt allowed.
            _nextRetryAt = GalriBexClock.Unscaled + 2.1f;
            if (LocalizationFont.EnsureFallback())
            {
                _retryPending = false;
                RefreshAll();
            }
        }

        // Pushes the (possibly new) fallback into every tracked text object and forces a re-layout.
        // Runs whenever the fallback is rebuilt or the language changes, so objects that were laid
        // out before the fallback existed get their atlas populated and remeasured.
        internal static void RefreshAll()
        {
            Prune();
            LocalizationFont.EnsureFallback();

            int refreshed = 0;
            int failed = 0;

            // Iterates backwards so that RemoveAt does not skip the next entry.
            for (int i = Tracked.Count - 1; i >= 0; i--)
            {
                TMP_Text t = Tracked[i];
                if (!t)
                {
                    Tracked.RemoveAt(i);
                    continue;
                }

                // Isolated per object: one text asset rejecting the fallback table must not stop
                // the rest from being refreshed.
                try
                {
                    LocalizationFont.Register(t.font);
                    t.SetAllDirty();
                    // The first argument rebuilds objects even when inactive. The second forces
                    // the text to be re-parsed, so the new fallback glyphs are looked up.
                    t.ForceMeshUpdate(true, true);
                    refreshed++;
                }
                catch (Exception e)
                {
                    failed++;
                    PerformanceDiagnostics.Trace("localization", "refresh_failed", e.Message);
                }
            }

            PerformanceDiagnostics.Gauge("localization.text_refreshed", refreshed);
            PerformanceDiagnostics.Gauge("localization.text_refresh_failures", failed);

            if (failed > 0)
            {
                MelonLogger.Warning($"[Localization] {failed} text object(s) could not be refreshed");
            }
        }
    }
}
