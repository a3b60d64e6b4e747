/*
 * Holds the medical tunables: state timers, treatment reach, the distance that cancels a treatment
 * when moving, and the blood-loss and trauma levels for each state.
 */
namespace DalvoRo.Modules.Medical
{
    internal sealed class MedicalSettings
    {
        /// <summary>
        /// Expression-bodied getter, so unlike the other fields this cannot be changed at runtime
        /// and always reads true.
        /// </summary>
        internal bool HeadshotsInstantKill => true;
        internal bool AllowTreatAnyone = true;
        internal float IncapacitatedSeconds = 60f;
        internal float DeadSeconds = 20f;
        internal float RespawnResetSeconds = 2f;
        internal float TreatmentRangeMeters = 4f;
        internal float TreatmentMoveCancelMeters = 1.4f;
        /// <summary>
        /// Blood-loss levels ascend 45, 75, 100, and the chest trauma levels ascend the same way.
        /// </summary>
        internal float BloodLossCritical = 45f;
        internal float BloodLossIncapacitated = 75f;
        internal float BloodLossDeath = 100f;
        internal float BleedoutScale = 1f;
        internal float ChestCriticalTrauma = 55f;
        internal float ChestIncapacitatedTrauma = 80f;
        internal float ChestDeathTrauma = 110f;
        internal float TotalCriticalTrauma = 120f;
        internal float TotalIncapacitatedTrauma = 170f;
    }
}
