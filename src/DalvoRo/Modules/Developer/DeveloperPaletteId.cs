namespace DalvoRo.Modules.Developer
{
    /// <summary>
    /// The palette choice stored as an integer in the developer simulation preferences. The order
    /// is the cycle of DeveloperPalettes.Next, and an unknown stored value falls back to Spectrum.
    /// </summary>
    internal enum DeveloperPaletteId
    {
        Spectrum = 0,
        Blueprint = 1,
        Thermal = 2,
        Matrix = 3,
        Mono = 4,
    }
}
