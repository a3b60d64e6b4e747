/*
 * Holds the active language, loads and persists it through a MelonPreferences entry, and
 * translates literal strings via UiTranslation behind an ordinal cache. Init must run first: it
 * fills the per-language tables that NonAsciiCatalogCharacters later scans and caches for the font
 * fallback. Apart from Init, SetLanguage is the only writer of Language; it clears the cache,
 * bumps StateVersion, saves the preference, resets font fallback state, refreshes tracked text and
 * then raises LanguageChanged.
 */
using System;
using System.Collections.Generic;
using MelonLoader;

namespace DalvoRo.Modules.Localization
{
    // GalriBex-owned localisation: keeps the active language, stores it in the preferences and
    // delegates the translation of literal strings to GalriBex.UI.Core.UiTranslation.
    internal static class LocalizationModule
    {
        // One dictionary per language, filled once in Init() by LocalizationCatalog.
        private static readonly Dictionary<string, string>[] _tables =
            new Dictionary<string, string>[GalriBexLanguages.All.Length];

        // Translation cache for literal strings. Callers tend to re-ask for the same label on
        // every UI refresh; the cache is cleared on a language change or once it reaches CacheLimit.
        private static readonly Dictionary<string, string> _cache =
            new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Reaching this many entries clears the whole cache instead of evicting single entries;
        /// the 6001st distinct string empties it and becomes its only entry.
        /// </summary>
        private const int CacheLimit = 6000;

        private static MelonPreferences_Category _prefs;
        private static MelonPreferences_Entry<string> _pLanguage;

        internal static GalriBexLanguage Language { get; private set; } =
            GalriBexLanguage.English;

        // Bumped whenever the active language changes; lets UI code detect a language change
        // without subscribing to an event.
        internal static int StateVersion { get; private set; }

        /// <summary>
        /// Any non-English language counts, which also makes NeedsFallback request the font
        /// fallback for every string.
        /// </summary>
        internal static bool Translating => Language != GalriBexLanguage.English;

        internal static event Action LanguageChanged;

        internal static void Init()
        {
            LocalizationCatalog.Build(_tables);

            _prefs = MelonPreferences.CreateCategory("GalriBex_Localization");
            _pLanguage = _prefs.CreateEntry<string>(
                "Language", GalriBexLanguages.Code(GalriBexLanguage.English));
            // A null, empty or unknown stored code maps to English through FromCode's default.
            Language = GalriBexLanguages.FromCode(_pLanguage.Value);

            int entries = 0;
            for (int i = 0; i < _tables.Length; i++)
            {
                entries += _tables[i] == null ? 0 : _tables[i].Count;
            }
            MelonLogger.Msg(
                $"[Localization] Initialized | language {GalriBexLanguages.Code(Language)} | " +
                $"{entries} catalog entries");
        }

        /// <summary>
        /// The cache is cleared and StateVersion bumped before the font and text refresh, so
        /// lookups during the refresh already see the new language; a failed preference save is
        /// only logged and the switch still completes.
        /// </summary>
        internal static void SetLanguage(GalriBexLanguage language)
        {
            if (language == Language)
            {
                return;
            }

            Language = language;
            _cache.Clear();
            StateVersion++;
            if (_pLanguage != null)
            {
                _pLanguage.Value = GalriBexLanguages.Code(language);
                try
                {
                    MelonPreferences.Save();
                }
                catch (Exception e)
                {
                    MelonLogger.Warning("[Localization] Preference save failed: " + e.Message);
                }
            }

            LocalizationFont.OnLanguageChanged(language);
            LocalizationText.RefreshAll();
            MelonLogger.Msg("[Localization] Language set to " + GalriBexLanguages.EnglishName(language));
            try
            {
                // A throwing listener is caught and logged so SetLanguage itself does not fail on
                // listener code.
                LanguageChanged?.Invoke();
            }
            catch (Exception e)
            {
                MelonLogger.Warning("[Localization] Language change listener failed: " + e.Message);
            }
        }

        /// <summary>
        /// Example: German at index 4 gives (4+1) % 5 = 0, English; a language absent from All
        /// gives index -1, which also yields English.
        /// </summary>
        internal static GalriBexLanguage NextLanguage()
        {
            int index = Array.IndexOf(GalriBexLanguages.All, Language);
            return GalriBexLanguages.All[(index + 1) % GalriBexLanguages.All.Length];
        }

        /// <summary>
        /// Null and empty input return unchanged; a failed translation caches the source text
        /// itself, so that string is not retried until the cache is cleared.
        /// </summary>
        internal static string T(string source)
        {
            if (string.IsNullOrEmpty(source))
            {
                return source;
            }
            if (_cache.TryGetValue(source, out string cached))
            {
                return cached;
            }

            string result;
            try
            {
                result = GalriBex.UI.Core.UiTranslation.Translate(source, GalriBexLanguages.Code(Language));
            }
            catch (Exception e)
            {
                MelonLogger.Warning("[Localization] Translation failed for \"" + Clip(source) + "\": " + e.Message);
                result = source;
            }

            if (_cache.Count >= CacheLimit)
            {
                _cache.Clear();
            }
            _cache[source] = result;
            return result;
        }

        private static string Clip(string value)
        {
            return value.Length > 40 ? value.Substring(0, 40) + "..." : value;
        }

        private static string _nonAsciiCatalogCharacters;

        // Every non-ASCII character, across all catalog languages, that a translated string can
        // contain. The font fallback is built to cover exactly this set.
        internal static string NonAsciiCatalogCharacters()
        {
            // Built once and kept; called before Init it would cache an empty string, since every
            // table is still null.
            if (_nonAsciiCatalogCharacters != null)
            {
                return _nonAsciiCatalogCharacters;
            }

            SortedSet<char> unique = new SortedSet<char>();
            for (int t = 0; t < _tables.Length; t++)
            {
                Dictionary<string, string> table = _tables[t];
                if (table == null)
                {
                    continue;
                }
                foreach (KeyValuePair<string, string> kvp in table)
                {
                    string value = kvp.Value;
                    if (string.IsNullOrEmpty(value))
                    {
                        continue;
                    }
                    for (int i = 0; i < value.Length; i++)
                    {
                        // Only values are scanned, not keys, and anything above 127 counts, which
                        // includes the Latin-1 accents of French and German entries.
                        if (value[i] > 127)
                        {
                            unique.Add(value[i]);
                        }
                    }
                }
            }

            System.Text.StringBuilder sb = new System.Text.StringBuilder(unique.Count);
            foreach (char c in unique)
            {
                sb.Append(c);
            }
            _nonAsciiCatalogCharacters = sb.ToString();
            return _nonAsciiCatalogCharacters;
        }

        // UI code uses this to line up comparisons and lookups.
        internal static string Normalize(string source)
        {
            return GalriBex.UI.Core.UiTranslation.Normalize(source);
        }
    }
}
