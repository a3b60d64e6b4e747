namespace DalvoRo.Modules.Medical
{
    /// <summary>
    /// Numbered because the number is sent in a peer's region data ("id:trauma:wounds:bleed");
    /// MedicalRules.BodyRegions lists them in this order.
    /// </summary>
    internal enum MedicalBodyRegion
    {
        Head = 0,
        Chest = 1,
        Abdomen = 2,
        LeftArm = 3,
        RightArm = 4,
        LeftLeg = 5,
        RightLeg = 6,
    }

    /// <summary>
    /// Sent by name in treatment requests.
    /// </summary>
    internal enum MedicalTreatmentType
    {
        Bandage,
        Splint,
        Medkit,
        Morphine,
        Saline,
        Revive,
    }

    /// <summary>
    /// Sent by name in presence data and compared by name with peers' states.
    /// </summary>
    internal enum MedicalState
    {
        Alive,
        Injured,
        Critical,
        Incapacitated,
        Dead,
        Respawning,
    }

    /// <summary>
    /// Ascending; rules compare severities with &gt;=.
    /// </summary>
    internal enum MedicalSeverity
    {
        Minor,
        Moderate,
        Severe,
        Critical,
    }

    internal enum MedicalInjuryType
    {
        Gunshot,
        BluntTrauma,
        Fracture,
        Bleeding,
        Shock,
    }

    internal enum MedicalMenuState
    {
        Hidden,
        Ring,
        Treating,
        Cpr,
        Success,
    }

    /// <summary>
    /// Saved as a number in the GalriBex_MedicalQuickMenu preferences. LeftStickClick is no longer
    /// offered and a saved value of it falls back to LeftLowerPress.
    /// </summary>
    internal enum MedicalMenuBinding
    {
        LeftLowerPress = 0,
        LeftFaceChord = 1,
        RightFaceChord = 2,
        LeftLowerHold = 3,
        LeftStickClick = 4,
    }

    internal enum CprPrompt
    {
        PlaceHands,
        Compress,
        TooFast,
        TooSlow,
        Good,
        Lost,
    }

    internal enum MedIcon
    {
        Bandage,
        Splint,
        Medkit,
        Syringe,
        IvBag,
        Cpr,
        Close,
        Check,
    }

    /// <summary>
    /// Only changes the button labels and which XR usages stand in for face buttons.
    /// </summary>
    internal enum VrControllerFamily
    {
        Unknown,
        MetaTouch,
        ValveIndex,
        Pico,
        ViveXr,
        WindowsMr,
        ViveWand,
        HpReverbG2,
    }
}
