/*
 * Declares the field-only holder classes that DashboardView uses for body-region widgets, map
 * units, animated overlays and text pulses, plus an internal runtime adapter. The holders have no
 * methods, so DashboardView's other partial code must fill and read their fields. BonelabUiRuntime
 * keeps no state of its own and hands every IUiRuntime call to DashboardView's static methods.
 */
using UnityEngine;
using UnityEngine.UI;
using Il2CppTMPro;
using DalvoRo.Modules.Medical;
using DalvoRo.Modules.Milsim;

namespace DalvoRo.Modules.GalriBexUI
{
    internal static partial class DashboardView
    {
        // One body region shown by the paper-doll widget.
        private sealed class RegionWidget
        {
            internal MedicalBodyRegion Region;
            internal RawImage PartImg;
            internal GameObject PartSel;
            internal RawImage TagOutline;
            internal TextMeshProUGUI NameText, ValueText;
            internal RawImage BarFillImg;
            internal RectTransform BarFillRect;
            internal float BarTrack;
        }
        private sealed class MapUnit
        {
            internal string Name;
            internal ulong PlatformId;
            internal MilsimTeam Team;
            internal Vector3 Position;
            internal bool IsLocal, IsIncapacitated, IsDead, IsSquadLeader;
            internal float HeadingDegrees;
        }
        // One overlay rendered with shared entry/exit motion.
        private sealed class TransientSurface
        {
            internal GameObject Root;
            internal RectTransform Rect;
            internal CanvasGroup Group;
            internal Vector3 BaseScale;
            internal float Visibility;
            internal bool TargetVisible;
            /// <summary>
            /// Starts as an empty string rather than null.
            /// </summary>
            internal string ContentKey = "";
            /// <summary>
            /// Starts at -1 rather than the float default of zero.
            /// </summary>
            internal float ContentPulseStarted = -1f;
        }
        private sealed class TextPulse
        {
            internal TextMeshProUGUI Text;
            internal float Started;
        }

        // Core Runtime adapter — implements IUiRuntime.
        internal sealed class BonelabUiRuntime : GalriBex.UI.Core.IUiRuntime
        {
            public string RuntimeName => "BonelabUiRuntime";
            /// <summary>
            /// Calls BuildUiSnapshot afresh on every request and caches nothing here.
            /// </summary>
            public GalriBex.UI.Core.UiSnapshot GetSnapshot() => DashboardView.BuildUiSnapshot();
            /// <summary>
            /// Passes the action through unchanged and returns DashboardView's result as is.
            /// </summary>
            public GalriBex.UI.Core.UiActionResult Execute(GalriBex.UI.Core.UiAction action) => DashboardView.ExecuteUiAction(action);
        }
    }
}
