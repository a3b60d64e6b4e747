/*
 * Converts between the mod's team, medical, colour, vector and icon values and the UI library's
 * types. Most of these are switch mappings that send any value without its own arm to a fixed
 * fallback. Colours and vectors are copied field by field.
 */
using GalriBex.UI.Core;
using DalvoRo.Modules.Medical;
using DalvoRo.Modules.Milsim;

namespace DalvoRo.Modules.GalriBexUI;

/// <summary>
/// Pure conversions between the library's gameplay-agnostic value types
/// and the mod's existing enums/Unity types, so gameplay code never touches
/// library enums and the library never touches mod enums.
/// </summary>
internal static class UiTypeBridge
{
  /// <summary>
  /// Only the four numbered teams map across; anything else, including Unassigned, becomes
  /// UiTeam.Unassigned. A round trip through ToMilsim therefore keeps the four teams unchanged.
  /// </summary>
  internal static UiTeam ToUi(this MilsimTeam team) => team switch {
    MilsimTeam.Team1 => UiTeam.Team1,
    MilsimTeam.Team2 => UiTeam.Team2,
    MilsimTeam.Team3 => UiTeam.Team3,
    MilsimTeam.Team4 => UiTeam.Team4,
    _ => UiTeam.Unassigned
  };

  internal static MilsimTeam ToMilsim(this UiTeam team) => team switch {
    UiTeam.Team1 => MilsimTeam.Team1,
    UiTeam.Team2 => MilsimTeam.Team2,
    UiTeam.Team3 => MilsimTeam.Team3,
    UiTeam.Team4 => MilsimTeam.Team4,
    _ => MilsimTeam.Unassigned
  };

  /// <summary>
  /// Alive has no arm of its own and is reached only through the discard arm, which also catches
  /// any unlisted value.
  /// </summary>
  internal static UiMedicalState ToUi(this MedicalState state) => state switch {
    MedicalState.Injured       => UiMedicalState.Injured,
    MedicalState.Critical      => UiMedicalState.Critical,
    MedicalState.Incapacitated => UiMedicalState.Incapacitated,
    MedicalState.Dead          => UiMedicalState.Dead,
    MedicalState.Respawning    => UiMedicalState.Respawning,
    _ => UiMedicalState.Alive
  };

  /// <summary>
  /// The discard arm returns RightLeg, so RightLeg and any unlisted value both land on RightLeg
  /// rather than on a neutral value. ToMedical uses the same fallback in the reverse direction.
  /// </summary>
  internal static UiBodyRegion ToUi(this MedicalBodyRegion region) => region switch {
    MedicalBodyRegion.Head     => UiBodyRegion.Head,
    MedicalBodyRegion.Chest    => UiBodyRegion.Chest,
    MedicalBodyRegion.Abdomen  => UiBodyRegion.Abdomen,
    MedicalBodyRegion.LeftArm  => UiBodyRegion.LeftArm,
    MedicalBodyRegion.RightArm => UiBodyRegion.RightArm,
    MedicalBodyRegion.LeftLeg  => UiBodyRegion.LeftLeg,
    _ => UiBodyRegion.RightLeg
  };

  internal static MedicalBodyRegion ToMedical(this UiBodyRegion region) => region switch {
    UiBodyRegion.Head     => MedicalBodyRegion.Head,
    UiBodyRegion.Chest    => MedicalBodyRegion.Chest,
    UiBodyRegion.Abdomen  => MedicalBodyRegion.Abdomen,
    UiBodyRegion.LeftArm  => MedicalBodyRegion.LeftArm,
    UiBodyRegion.RightArm => MedicalBodyRegion.RightArm,
    UiBodyRegion.LeftLeg  => MedicalBodyRegion.LeftLeg,
    _ => MedicalBodyRegion.RightLeg
  };

  /// <summary>Server-side medical-state string to the library's enum.</summary>
  internal static UiMedicalState ParseMedicalState(string? value)
  {
    // Null, empty or whitespace input counts as Alive. Otherwise the value is trimmed and
    // upper-cased before matching, so " dead " gives Dead, and any unrecognised word also gives
    // Alive.
    if (string.IsNullOrWhiteSpace(value)) return UiMedicalState.Alive;
    return value.Trim().ToUpperInvariant() switch {
      "INJURED"       => UiMedicalState.Injured,
      "CRITICAL"      => UiMedicalState.Critical,
      "INCAPACITATED" => UiMedicalState.Incapacitated,
      "DEAD"          => UiMedicalState.Dead,
      "RESPAWNING"    => UiMedicalState.Respawning,
      _ => UiMedicalState.Alive
    };
  }

  /// <summary>
  /// The four channels are copied unchanged, with no colour-space or range conversion.
  /// </summary>
  internal static UiColor ToUi(this UnityEngine.Color color)
    => new(color.r, color.g, color.b, color.a);

  internal static UnityEngine.Color ToUnity(this UiColor color)
    => new(color.R, color.G, color.B, color.A);

  /// <summary>
  /// Copies X and Y directly; ToUnity reverses this exactly.
  /// </summary>
  internal static UiVector2 ToUi(this UnityEngine.Vector2 value)
    => new(value.x, value.y);

  internal static UnityEngine.Vector2 ToUnity(this UiVector2 value)
    => new(value.X, value.Y);

  /// <summary>
  /// Only four alignments have their own arm; every other alignment becomes Center.
  /// </summary>
  internal static Il2CppTMPro.TextAlignmentOptions ToTmp(this UiAlignment alignment) => alignment switch {
    UiAlignment.Left => Il2CppTMPro.TextAlignmentOptions.Left,
    UiAlignment.Right => Il2CppTMPro.TextAlignmentOptions.Right,
    UiAlignment.TopLeft => Il2CppTMPro.TextAlignmentOptions.TopLeft,
    UiAlignment.BottomLeft => Il2CppTMPro.TextAlignmentOptions.BottomLeft,
    _ => Il2CppTMPro.TextAlignmentOptions.Center
  };

  /// <summary>
  /// Each listed icon maps to the DashIcon of the same name. Any icon without an arm falls back to
  /// DashIcon.Globe.
  /// </summary>
  internal static DashIcon ToDashIcon(this UiIcon icon) => icon switch {
    UiIcon.Medical => DashIcon.Medical,
    UiIcon.Tools => DashIcon.Tools,
    UiIcon.SoundFX => DashIcon.SoundFX,
    UiIcon.Gunplay => DashIcon.Gunplay,
    UiIcon.Feedback => DashIcon.Feedback,
    UiIcon.Cloud => DashIcon.Cloud,
    UiIcon.Systems => DashIcon.Systems,
    UiIcon.Fusion => DashIcon.Fusion,
    UiIcon.Settings => DashIcon.Settings,
    UiIcon.Milsim => DashIcon.Milsim,
    UiIcon.Overview => DashIcon.Overview,
    UiIcon.Teams => DashIcon.Teams,
    UiIcon.Objective => DashIcon.Objective,
    UiIcon.Spawn => DashIcon.Spawn,
    UiIcon.Loadout => DashIcon.Loadout,
    UiIcon.Home => DashIcon.Home,
    UiIcon.Notifications => DashIcon.Notifications,
    UiIcon.Account => DashIcon.Account,
    UiIcon.Shield => DashIcon.Shield,
    UiIcon.Folder => DashIcon.Folder,
    UiIcon.Flag => DashIcon.Flag,
    UiIcon.Play => DashIcon.Play,
    UiIcon.Map => DashIcon.Map,
    _ => DashIcon.Globe
  };
}
