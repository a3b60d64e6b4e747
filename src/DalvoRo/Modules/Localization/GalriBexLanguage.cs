namespace DalvoRo.Modules.Localization
{
    /// <summary>
    /// The languages of the language dropdown. The numeric values index the translation tables
    /// and follow the column order of LocalizationCatalog, so English stays 0.
    /// </summary>
    internal enum GalriBexLanguage
    {
        English = 0,
        Russian = 1,
        Ukrainian = 2,
        French = 3,
        German = 4,
    }
}
