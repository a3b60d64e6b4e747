namespace DalvoRo.Modules.Medical
{
    /// <summary>
    /// One body region of a patient as shown by the menus: the local profile, or a peer's region
    /// data. Integrity runs from 1 (untouched) to 0.
    /// </summary>
    internal sealed class MedicalRegionVital
    {
        internal bool Known;
        internal float Integrity;
        internal float Trauma;
        internal int Wounds;
        internal bool Bleeding;
    }
}
