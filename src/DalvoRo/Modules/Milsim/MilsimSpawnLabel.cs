/*
 * Builds a hidden TextMeshPro label as a child of a spawn marker, and later refreshes the label's
 * text and color. Any exception tears the label down and leaves the marker itself in place. A
 * caller has to keep the null that Create returns on failure, and stop using a label once Update
 * returns false, because the label's object has then been destroyed. All failures share one
 * warning flag, so only the first fault is logged until Clear resets it.
 */
using System;
using MelonLoader;
using DalvoRo.Modules.Localization;
using DalvoRo.Modules.GalriBexUI;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DalvoRo.Modules.Milsim
{
    /// <summary>
    /// Prepares and updates the world-space text of optional spawn markers.
    /// If TextMeshPro creation or access faults, the physical marker is kept
    /// and only the additive name goes absent.
    /// </summary>
    internal static class MilsimSpawnLabel
    {
        private static bool _warned;

        internal static TextMeshPro Create(GameObject markerRoot, float height)
        {
            GameObject label = null;
            try
            {
                label = new GameObject("Spawn name");
                var text = label.AddComponent<TextMeshPro>();
                var font = DashboardTheme.GetFont();
                if (font != null) text.font = font;
                text.fontSize = 1.5f;
                text.alignment = TextAlignmentOptions.Center;
                text.rectTransform.sizeDelta = new Vector2(3.4f, 0.5f);
                text.richText = false;
                text.color = Color.white;
                text.outlineColor = new Color(0f, 0f, 0f, 0.95f);
                text.outlineWidth = 0.3f;
                text.enableWordWrapping = false;
                LocalizationText.Prepare(text, string.Empty);
                // The label is left inactive here; Create does not activate it, so showing it is
                // up to the caller.
                label.SetActive(false);
                // Passing false for worldPositionStays makes the label take the root's rotation
                // and scale, and the local height set on the next line is measured from the marker
                // root.
                label.transform.SetParent(markerRoot.transform, false);
                label.transform.localPosition = new Vector3(0f, height, 0f);
                return text;
            }
            catch (Exception ex)
            {
                // label is still null if the GameObject constructor itself threw, and DestroyLabel
                // checks for that before touching it.
                DestroyLabel(label);
                Report(ex);
                return null;
            }
        }

        internal static bool Update(TextMeshPro label, string name, Color color)
        {
            try
            {
                // Localization is re-prepared only when the text actually changes, so repeated
                // calls with the same name skip it, while the color is reapplied on every call.
                if (label.text != name)
                {
                    LocalizationText.Prepare(label, name);
                    label.text = name;
                }
                label.color = color;
                return true;
            }
            catch (Exception ex)
            {
                // A label that is already destroyed fails Unity's bool check and is skipped, and
                // the inner catch stops a second fault from preventing the first one from being
                // reported.
                try { if (label) DestroyLabel(label.gameObject); }
                catch { }
                Report(ex);
                return false;
            }
        }

        private static void DestroyLabel(GameObject label)
        {
            // The label is deactivated first so it disappears at once, because Unity's Destroy
            // only takes effect at the end of the frame.
            try { if (label) label.SetActive(false); }
            catch { }
            try { if (label) UnityEngine.Object.Destroy(label); }
            catch { }
        }

        private static void Report(Exception exception)
        {
            if (_warned) return;
            _warned = true;
            MelonLogger.Warning("[Milsim] Spawn name unavailable; physical marker retained: " +
                exception.Message);
        }

        internal static void Clear()
        {
            _warned = false;
        }
    }
}
