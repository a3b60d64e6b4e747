namespace DalvoRo.Modules.Localization
{
    // Languages offered by the in-menu language dropdown.
    //
    // Whenever a language other than English is active, text asks LocalizationFont for its
    // fallback, which covers glyphs (such as Cyrillic for Russian and Ukrainian) that the game's
    // UI fonts lack.
    internal static class GalriBexLanguages
    {
        // The code stored in the preferences and passed to the translator.
        internal static string Code(GalriBexLanguage language)
        {
            // The codes are stored in preferences, so changing one makes the saved choice of that
            // language load as English.
            switch (language)
            {
                case GalriBexLanguage.Russian: return "ru";
                // "uk" is the ISO 639-1 code for Ukrainian.
                case GalriBexLanguage.Ukrainian: return "uk";
                case GalriBexLanguage.French: return "fr";
                case GalriBexLanguage.German: return "de";
                default: return "en";
            }
        }

        internal static GalriBexLanguage FromCode(string code)
        {
            // Must stay the exact inverse of Code. Any unknown code maps to English.
            switch (code)
            {
                case "ru": return GalriBexLanguage.Russian;
                case "uk": return GalriBexLanguage.Ukrainian;
                case "fr": return GalriBexLanguage.French;
                case "de": return GalriBexLanguage.German;
                default: return GalriBexLanguage.English;
            }
        }

        // How each language names itself. Shown identically in every language menu, because a menu
        // the user cannot read is exactly why the dropdown exists.
        internal static string NativeName(GalriBexLanguage language)
        {
            switch (language)
            {
                // These non-ASCII characters feed LocalizationFont.RequiredCharacters, so every
                // font candidate must cover them.
                case GalriBexLanguage.Russian: return "Русский";
                case GalriBexLanguage.Ukrainian: return "Українська";
                case GalriBexLanguage.French: return "Français";
                case GalriBexLanguage.German: return "Deutsch";
                default: return "English";
            }
        }

        internal static string EnglishName(GalriBexLanguage language)
        {
            switch (language)
            {
                case GalriBexLanguage.Russian: return "Russian";
                case GalriBexLanguage.Ukrainian: return "Ukrainian";
                case GalriBexLanguage.French: return "French";
                case GalriBexLanguage.German: return "German";
                default: return "English";
            }
        }

        /// <summary>
        /// The order defines the NextLanguage cycle and the size of the translation table array. A
        /// new language needs an entry here and in every switch above.
        /// </summary>
        internal static readonly GalriBexLanguage[] All =
        {
            GalriBexLanguage.English,
            GalriBexLanguage.Russian,
            GalriBexLanguage.Ukrainian,
            GalriBexLanguage.French,
            GalriBexLanguage.German,
        };

        internal static bool NeedsCyrillic(GalriBexLanguage language)
        {
            return language == GalriBexLanguage.Russian || language == GalriBexLanguage.Ukrainian;
        }
    }
}
