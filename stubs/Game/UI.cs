// Stands in for the game's in-world UI: the UI rig with its two pointer inputs, the radial pop-up
// menu and its pages, the preferences panel, and the button hover/click feedback
// (Il2CppSLZ.Bonelab). Opening the menu runs PopUpMenuView.Activate -> AddMagEjectMenu; closing it
// runs Deactivate -> RemoveMagEjectMenu.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Il2CppSLZ.Bonelab
{
    public class UIRig : MonoBehaviour
    {
        public static UIRig Instance;

        public PopUpMenuView popUpMenu;
        public UIControllerInput leftUIController;
        public UIControllerInput rightUIController;
    }

    /// <summary>A hand's UI pointer; a set override takes the cursor instead of the hand.</summary>
    public class UIControllerInput : MonoBehaviour
    {
        public Transform _cursorTargetOverride;
        public Transform _cursorTarget;

        public Transform CursorTarget => _cursorTargetOverride ? _cursorTargetOverride : _cursorTarget;
    }

    public class PageItem
    {
        public enum Directions { NORTH, NORTHWEST, NORTHEAST, WEST, EAST, SOUTHWEST, SOUTHEAST, SOUTH }

        public string name;
        public Directions direction;
        public Il2CppSystem.Action callback;

        public PageItem(string name, Directions direction, Il2CppSystem.Action callback)
        {
            this.name = name;
            this.direction = direction;
            this.callback = callback;
        }
    }

    public class Page
    {
        public List<PageItem> items = new();
    }

    /// <summary>One button of the radial page, showing one item.</summary>
    public class PageItemView : MonoBehaviour
    {
        public PageItem m_Data;
        public GameObject icon;
    }

    public class PageView : MonoBehaviour
    {
        public Page m_HomePage = new Page();
        public Il2CppReferenceArray<PageItemView> buttons = new Il2CppReferenceArray<PageItemView>(0);
    }

    public class PreferencesPanelView : MonoBehaviour
    {
        public Il2CppReferenceArray<GameObject> pages = new Il2CppReferenceArray<GameObject>(0);
        public int defaultPage;
        public int currentPage = -1;

        /// <summary>Shows the page at the index and hides the others.</summary>
        public void PAGESELECT(int index)
        {
            if (pages == null) return;
            for (int i = 0; i < pages.Length; i++)
                if (pages[i]) pages[i].SetActive(i == index);
            currentPage = index;
        }
    }

    public class PopUpMenuView : MonoBehaviour
    {
        public static PopUpMenuView instance;

        public PageView radialPageView;
        public PreferencesPanelView preferencesPanelView;
        public GameObject cursorStart;
        public GameObject cursorMid;
        public GameObject cursorEnd;
        public bool m_IsActivated;
        public const string MagEjectItem = "Eject";

        public bool isActive => m_IsActivated;

        /// <summary>Opens the menu; a held magazine-fed gun gets its Eject item.</summary>
        public void Activate()
        {
            m_IsActivated = true;
            AddMagEjectMenu();
        }

        public void Deactivate()
        {
            RemoveMagEjectMenu();
            m_IsActivated = false;
            if (preferencesPanelView) preferencesPanelView.gameObject.SetActive(false);
        }

        /// <summary>The menu's per-frame work: the cursor rail follows the right hand's UI pointer, a metre long.</summary>
        public void Update()
        {
            Transform pointer = UIRig.Instance && UIRig.Instance.rightUIController ? UIRig.Instance.rightUIController.CursorTarget : null;
            if (!m_IsActivated || !pointer) return;
            if (cursorStart) cursorStart.transform.position = pointer.position;
            if (cursorMid) cursorMid.transform.position = pointer.position + pointer.forward * 0.5f;
            if (cursorEnd) cursorEnd.transform.position = pointer.position + pointer.forward;
        }

        /// <summary>Opens the preferences panel straight on its default page.</summary>
        public void BypassToPreferences()
        {
            m_IsActivated = true;
            if (!preferencesPanelView) return;
            preferencesPanelView.gameObject.SetActive(true);
            preferencesPanelView.PAGESELECT(preferencesPanelView.defaultPage);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddMagEjectMenu()
        {
            Page home = radialPageView ? radialPageView.m_HomePage : null;
            if (home == null || home.items.Exists(i => i != null && i.name == MagEjectItem)) return;
            home.items.Add(new PageItem(MagEjectItem, PageItem.Directions.SOUTH, null));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveMagEjectMenu()
        {
            Page home = radialPageView ? radialPageView.m_HomePage : null;
            home?.items.RemoveAll(i => i != null && i.name == MagEjectItem);
        }
    }

    /// <summary>The controller buzz a UI button gives.</summary>
    public class Feedback_Tactile : MonoBehaviour
    {
        public int pulses;
    }

    /// <summary>The sound a UI button gives.</summary>
    public class Feedback_Audio : MonoBehaviour
    {
        public int sounds;
    }

    public class ButtonHoverClick : MonoBehaviour
    {
        public Feedback_Tactile feedback_tactile;
        public Feedback_Audio feedback_audio;
        public bool confirmer;

        public void HIGHLIGHT()
        {
            if (feedback_tactile) feedback_tactile.pulses++;
            if (feedback_audio) feedback_audio.sounds++;
        }

        public void CLICK()
        {
            if (feedback_tactile) feedback_tactile.pulses++;
            if (feedback_audio) feedback_audio.sounds += confirmer ? 2 : 1;
        }
    }
}
