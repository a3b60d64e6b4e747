/*
 * Plain mutable data holders for a UI snapshot: a setup summary, overlay status, and the view's
 * navigation and display state. Field defaults make a new instance usable before anything fills
 * it.
 */
using System.Collections.Generic;

namespace GalriBex.UI.Core
{
    public sealed class UiSetupSnapshot
    {
        public int ActiveFactionCount = 2;
        public bool HasRequiredSpawns = true;
        public List<string> TemplateNames = new List<string>();
        public List<string> LoadoutNames = new List<string>();
        public List<string> PackNames = new List<string>();
    }

    public sealed class UiOverlaySnapshot
    {
        public bool CaptureVisible;
        public string CaptureLabel = string.Empty;
        public int CapturePercent;
        public string CaptureVerb = "CAPTURING";
        public bool RuntimeNoticeVisible;
        public string RuntimeNotice = string.Empty;
        public bool GameOverVisible;
        public UiTeam GameOverWinner;
        public string GameOverHeadline = string.Empty;
        public string GameOverDetail = string.Empty;
        public bool VrCursorVisible;
        public UiVector2 VrCursorPosition;
    }

    public sealed class UiViewState
    {
        /// <summary>
        /// Starts at Missing, which the navigation code treats as a page with no tabs, no
        /// breadcrumb, and one that clears the back history when visited.
        /// </summary>
        public UiPageId CurrentPage = UiPageId.Missing;
        public int NotificationPage;
        public int ObjectivePage;
        public UiWorkspace ActiveWorkspace = UiWorkspace.Player;
        public int SpawnPage;
        public int InitialVehiclePage;
        public int RosterPage;
        public int VehiclePage;
        public int SquadQueuePage;
        public UiSquadQueueFilter SquadQueueFilter;
        /// <summary>
        /// Return-page fields are where a detail or picker page goes back to; UiRouter.ParentPage
        /// reads them for Medical, Language, FeedbackDetails, MilsimLoadoutSelect, MilsimFlagPicker
        /// and MilsimKeyboard.
        /// </summary>
        public UiPageId MedicalReturnPage;
        public UiPageId LanguageReturnPage;
        public UiPageId LoadoutSelectorReturnPage = UiPageId.PlayerReadyLobby;
        public UiPageId FeedbackReturnPage;
        public int FeedbackPage;
        public string FeedbackDetails = string.Empty;
        public UiPageId FlagPickerReturnPage = UiPageId.MilsimFactionsPage;
        public UiPageId KeyboardReturnPage = UiPageId.MilsimRespawns;
        public float ConfirmationRemainingSeconds;
        public string ArmedConfirmKey = string.Empty;
        public string Language = "en";
        public bool TranslateInComposition = true;
        public bool ShowBounds;
        public bool ShowIds;
        public bool LocalizationStressTest;

        /// <summary>
        /// MemberwiseClone gives a shallow copy: value fields are copied and any reference field is
        /// shared with the original.
        /// </summary>
        public UiViewState Clone() => (UiViewState)MemberwiseClone();
    }
}
