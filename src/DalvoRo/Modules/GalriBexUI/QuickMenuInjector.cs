/*
 * Maintains two extra buttons, GalriBex and Map, on the home page of BONELAB's quick-menu radial,
 * and can keep the game's magazine Eject button out of that ring while GalriBex has a direction of
 * its own. TryInject finds the menu through GetPopUpMenu, drops legacy entries, places GalriBex
 * and then Map with EnsureRadialItem and TryPickFreeDirection, and records the menu objects with
 * MarkInjected. Later calls are throttled; ValidateInjection compares those records and item
 * names, and either resets the state or moves our buttons off shared directions. UpdateStyling
 * swaps the button icons once per menu opening. Init installs Harmony prefixes whose decisions
 * read the same static placement flags, and OnSceneReady clears per-scene state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Bonelab;
using UnityEngine;
using UnityEngine.UI;
#nullable disable annotations

namespace DalvoRo.Modules.GalriBexUI
{
    /// <summary>
    /// Keeps two buttons in BONELAB's quick-menu radial: GalriBex, which toggles the dashboard, and
    /// Map, which opens the tactical map. It checks them again on a throttle and moves them when
    /// another button takes their direction. All state is static and is cleared per scene by
    /// OnSceneReady.
    /// </summary>
    internal static class QuickMenuInjector
    {
        /// <summary>
        /// Our buttons are recognised only by PageItem.name, so these strings must match exactly in
        /// every lookup.
        /// </summary>
        private const string ItemName = "GalriBex";
        private const string MapItemName = "Map";
        /// <summary>
        /// Names of older entries; TryInject deletes any home-page item carrying one of them before
        /// adding the current buttons.
        /// </summary>
        private const string LegacyItemName = "GalriBex Hub";
        private const string LegacyMedicalItemName = "Medical";
        /// <summary>
        /// Set by MarkInjected; cleared by ResetInjection, OnSceneReady and a failed injection.
        /// While it is true, TryInject only validates, and only once per ValidateInterval.
        /// </summary>
        private static bool _injected;
        private static bool _styledThisActivation;
        /// <summary>
        /// Measured in the same units as GalriBexClock.Now, which it is added to.
        /// </summary>
        private const float ValidateInterval = 0.5f;
        /// <summary>
        /// A value of zero lets the next TryInject run at once.
        /// </summary>
        private static float _nextValidateAt;
        /// <summary>
        /// Built lazily and kept across scenes; OnSceneReady does not clear the textures.
        /// </summary>
        private static Texture2D _iconTexture;
        private static Texture2D _mapIconTexture;
        /// <summary>
        /// The three references below come from MarkInjected; ValidateInjection treats any
        /// different instance as a new menu.
        /// </summary>
        private static PopUpMenuView _injectedPopUp;
        private static PageView _injectedPageView;
        private static Page _injectedHomePage;
        /// <summary>
        /// Each delegate is created once from its handler and reused for later injections;
        /// OnSceneReady does not clear it.
        /// </summary>
        private static Il2CppSystem.Action _radialCallback;
        private static Il2CppSystem.Action _mapCallback;

        // Whether each button got a direction on the home page.
        private static bool _galriBexPlaced;
        private static bool _mapPlaced;
        /// <summary>
        /// Limits the full-ring warning and its telemetry to once per scene.
        /// </summary>
        private static bool _fullRadialLogged;

        // BONELAB's quick-menu "Eject" button is added by PopUpMenuView.AddMagEjectMenu
        // and pushes the GalriBex button aside, so the patch skips that insertion while
        // the GalriBex button is in the ring.
        private static MelonLoader.MelonPreferences_Entry<bool> _blockEject;
        /// <summary>
        /// True between a skipped AddMagEjectMenu and the RemoveMagEjectMenu call that consumes it.
        /// </summary>
        private static bool _ejectSuppressed;
        /// <summary>
        /// Not reset by OnSceneReady, so this message appears once per process.
        /// </summary>
        private static bool _ejectHookLogged;

        /// <summary>
        /// Creates the preference and patches both Eject methods. If either method is missing,
        /// neither is patched, so a skipped add is never left without its matching skipped remove.
        /// Any exception is logged and not rethrown.
        /// </summary>
        internal static void Init(MelonLoader.MelonPreferences_Category prefs)
        {
            try
            {
                _blockEject = prefs.CreateEntry("BlockQuickMenuEject", true,
                    description: "Keep BONELAB's magazine Eject button out of the quick menu while GalriBex is in it (it pushed the GalriBex button aside).");

                MethodInfo add = AccessTools.Method(typeof(PopUpMenuView), "AddMagEjectMenu");
                MethodInfo remove = AccessTools.Method(typeof(PopUpMenuView), "RemoveMagEjectMenu");
                if (add == null || remove == null)
                {
                    MelonLoader.MelonLogger.Warning("[GalriBexUI] PopUpMenuView.AddMagEjectMenu/RemoveMagEjectMenu not found - the quick-menu Eject button stays as BONELAB adds it.");
                    return;
                }

                Harmony harmony = new Harmony("GalriBex.UI.QuickMenuEject");
                // A Harmony prefix that returns false skips the original method, so BeforeAddEject
                // and BeforeRemoveEject each decide per call.
                harmony.Patch(add, prefix: new HarmonyMethod(typeof(QuickMenuInjector).GetMethod(
                    nameof(BeforeAddEject), BindingFlags.Static | BindingFlags.NonPublic)));
                harmony.Patch(remove, prefix: new HarmonyMethod(typeof(QuickMenuInjector).GetMethod(
                    nameof(BeforeRemoveEject), BindingFlags.Static | BindingFlags.NonPublic)));
            }
            catch (Exception ex)
            {
                MelonLoader.MelonLogger.Warning("[GalriBexUI] Quick-menu Eject hook unavailable: " + ex.Message);
            }
        }

        /// <summary>
        /// Requires the GalriBex button to have actually got a direction; when the ring was full,
        /// the Eject button stays.
        /// </summary>
        private static bool EjectBlocked =>
            _blockEject != null && _blockEject.Value && GalriBexUIModule.Enabled
            && _injected && _galriBexPlaced;

        /// <summary>
        /// Returning true lets AddMagEjectMenu run. Any exception also returns true, so an error
        /// never removes the game's button.
        /// </summary>
        private static bool BeforeAddEject()
        {
            try
            {
                if (!EjectBlocked) return true;       // let the game add it when nothing is at stake

                // Remembered so the next RemoveMagEjectMenu, which would have nothing to remove,
                // is skipped as well.
                _ejectSuppressed = true;
                if (!_ejectHookLogged)
                {
                    _ejectHookLogged = true;
                    MelonLoader.MelonLogger.Msg("[GalriBexUI] BONELAB's quick-menu Eject button is kept out so the GalriBex button keeps its slot (GalriBex_UI.BlockQuickMenuEject).");
                }
                return false;                          // skip this AddMagEjectMenu only
            }
            catch { return true; }
        }

        /// <summary>
        /// Pairs with BeforeAddEject. After a skipped add the flag is true, so the next remove is
        /// skipped and the flag is cleared; any remove after that runs normally.
        /// </summary>
        private static bool BeforeRemoveEject()
        {
            if (!_ejectSuppressed) return true;

            _ejectSuppressed = false;                 // same activation → it was our skip
            return false;
        }

        /// <summary>
        /// Clears only per-scene state. Textures, callback delegates, the preference and
        /// _ejectHookLogged survive, so the next TryInject rebuilds the buttons against the new
        /// scene's menu.
        /// </summary>
        internal static void OnSceneReady()
        {
            _galriBexPlaced = _mapPlaced = _fullRadialLogged = _ejectSuppressed = _injected = _styledThisActivation = false;
            _injectedPopUp = null;
            _injectedPageView = null;
            _injectedHomePage = null;
            _nextValidateAt = 0f;
        }

        /// <summary>
        /// Adds the GalriBex and Map buttons to BONELAB's native quick-menu radial. Cheap until
        /// the menu exists, then bounded by the validation throttle.
        /// </summary>
        internal static void TryInject()
        {
            // With the mod off the buttons are still injected, so the dashboard that turns it back
            // on stays reachable.
            if (!GalriBexUIModule.Enabled && GalriBexRuntime.ModEnabled) return;
            // Before injection every call searches the menu. After injection, validation runs at
            // most once per interval.
            if (_injected)
            {
                // Validation goes through the throttled gate.
                if (GalriBexClock.Now < _nextValidateAt) return;
            }

            // Stamped on every pass, but the value is only read while _injected is true.
            _nextValidateAt = GalriBexClock.Now + ValidateInterval;

            try
            {
                PopUpMenuView popUp = GetPopUpMenu();
                if (popUp == null) return;

                PageView pageView = popUp.radialPageView;
                if (pageView == null) return;

                Page home = pageView.m_HomePage;
                if (home == null || home.items == null) return;

                // May call ResetInjection, which makes _injected false, so a changed menu is
                // re-injected in this same call.
                ValidateInjection(popUp, pageView, home);
                // Still injected means validation passed, and there is nothing to add.
                if (_injected) return;
                // An empty home page is left alone; a later call tries again.
                if (home.items.Count == 0) return;

                // Drop the legacy buttons ("GalriBex Hub" and "Medical").
                for (int i = home.items.Count - 1; i >= 0; i--)
                {
                    // The loop runs backwards so that RemoveAt does not shift an unchecked item
                    // into the index just visited.
                    PageItem existing = home.items[i];
                    if (existing == null) continue;
                    if (existing.name == LegacyItemName || existing.name == LegacyMedicalItemName)
                        home.items.RemoveAt(i);
                }

                // Order matters: GalriBex takes the first free preferred direction, and Map is
                // placed after it so GalriBex's direction already counts as taken.
                _galriBexPlaced = EnsureRadialItem(home, ItemName, ref _radialCallback, OnRadialSelected, ItemName);
                _mapPlaced = EnsureRadialItem(home, MapItemName, ref _mapCallback, OnMapSelected, MapItemName);
                if (!_galriBexPlaced || !_mapPlaced) LogFullRadialOnce(home);

                // Runs even when a button found no direction. ValidateInjection only checks
                // buttons that were placed, so an unplaced one is not tried again until a reset or
                // a new scene.
                MarkInjected(popUp, pageView, home);
            }
            catch (Exception ex)
            {
                // Stays not-injected so the next frame retries.
                _injected = false;
                // _nextValidateAt has already advanced, but the throttle applies only while
                // injected, so the next call retries at once.
                MelonLoader.MelonLogger.Warning("[GalriBexUI] Quick-menu injection failed, retrying next frame: " + ex.Message);
            }
        }

        /// <summary>
        /// Does nothing before injection. Otherwise it resets when the menu objects change or a
        /// placed button vanishes, and only then checks that our buttons have directions of their
        /// own.
        /// </summary>
        private static void ValidateInjection(PopUpMenuView popUp, PageView pageView, Page home)
        {
            if (!_injected) return;

            if (_injectedPopUp != popUp
                || _injectedPageView != pageView
                || !ReferenceEquals(_injectedHomePage, home))
            {
                ResetInjection("quick-menu page changed");
                return;
            }

            // && binds tighter than ||, so each name is checked only when that button was placed.
            if (_galriBexPlaced && !ContainsItem(home, ItemName)
                || _mapPlaced && !ContainsItem(home, MapItemName))
            {
                ResetInjection("radial item disappeared");
                return;
            }

            // Another button may have taken the direction of one of ours since it was placed;
            // move ours to a free direction.
            for (int i = 0; i < home.items.Count; i++)
            {
                PageItem item = home.items[i];
                if (item == null) continue;
                bool ownedByUs = item.name == ItemName || item.name == MapItemName;
                if (!ownedByUs) continue;

                if (!DirectionShared(home, item)) continue;

                // Passing the item as current keeps its own direction from counting as taken. For
                // example, GalriBex at NORTH with another button also at NORTH sees NORTH taken by
                // that button and moves to NORTHWEST if it is free. When nothing is free, the
                // stack stays and the warning is logged once.
                if (TryPickFreeDirection(home, item, out PageItem.Directions dir))
                {
                    item.direction = dir;
                    MelonLoader.MelonLogger.Msg($"[GalriBexUI] Moved {item.name} to {dir}: another quick-menu button took its direction");
                }
                else LogFullRadialOnce(home);
            }
        }

        /// <summary>
        /// Compares by reference, so the item itself never counts and an identically named copy
        /// does. Null entries are ignored.
        /// </summary>
        private static bool DirectionShared(Page home, PageItem item)
        {
            for (int i = 0; i < home.items.Count; i++)
                if (home.items[i] != null && !ReferenceEquals(home.items[i], item) && home.items[i].direction == item.direction)
                    return true;

            return false;
        }

        private static void LogFullRadialOnce(Page home)
        {
            if (_fullRadialLogged) return;
            _fullRadialLogged = true;

            List<string> taken = new List<string>();
            for (int i = 0; i < home.items.Count; i++)
                if (home.items[i] != null) taken.Add(home.items[i].name + "@" + home.items[i].direction);

            // Names GalriBex when it is unplaced and Map otherwise, including calls from
            // ValidateInjection when both are placed.
            MelonLoader.MelonLogger.Warning(
                "[GalriBexUI] The BONELAB quick menu has no free direction for "
                + (!_galriBexPlaced ? ItemName : MapItemName) + " (" + taken.Count
                + " buttons from the game and other mods: " + string.Join(", ", taken)
                + "). Open GalriBex from the BONELAB menu panel; the map is under Game overview > Tactical map.");
            // Sends the two placement flags and the number of buttons in the ring.
            DalvoRo.Modules.Diagnostics.DiagnosticsTelemetry.Event(
                "ui", "quick_menu_full", "warning",
                $"galribex={_galriBexPlaced} map={_mapPlaced} buttons={taken.Count}");
        }

        // Does the radial ring really carry our button? The Page lives across menu
        // activations, so membership is checked every time - not once per session.
        private static bool ContainsItem(Page home, string name)
        {
            // A null page or item list counts as not containing the button.
            if (home?.items == null) return false;
            for (int i = 0; i < home.items.Count; i++)
                if (home.items[i] != null && home.items[i].name == name) return true;
            return false;
        }

        /// <summary>
        /// Returns true when the button already exists, first moving it off a shared direction if a
        /// free one is found, or when a new item is added. Returns false only for a new button when
        /// no direction is free, and then adds nothing.
        /// </summary>
        private static bool EnsureRadialItem(Page home, string name, ref Il2CppSystem.Action callback, Action handler, string label)
        {
            for (int i = 0; i < home.items.Count; i++)
            {
                PageItem item = home.items[i];
                if (item != null && item.name == name)
                {
                    if (DirectionShared(home, item) && TryPickFreeDirection(home, item, out PageItem.Directions shift))
                        item.direction = shift;
                    return true; // already ours
                }
            }

            if (!TryPickFreeDirection(home, null, out PageItem.Directions dir))
                return false;

            // The cast turns the managed handler into an Il2Cpp delegate; the ref parameter stores
            // it back in the static field for reuse.
            if (callback == null) callback = (Il2CppSystem.Action)handler;

            home.items.Add(new PageItem(name, dir, callback));
            MelonLoader.MelonLogger.Msg($"[GalriBexUI] {label} added to the quick-menu radial ({dir})");
            return true;
        }

        /// <summary>
        /// Clearing _styledThisActivation makes UpdateStyling apply icons to the freshly recorded
        /// menu.
        /// </summary>
        private static void MarkInjected(PopUpMenuView popUp, PageView pageView, Page home)
        {
            _injected = true;
            _injectedPopUp = popUp;
            _injectedPageView = pageView;
            _injectedHomePage = home;
            _styledThisActivation = false;
        }

        /// <summary>
        /// Zeroing _nextValidateAt lets the next TryInject inject without waiting for the throttle.
        /// </summary>
        private static void ResetInjection(string reason)
        {
            _injected = false;
            _styledThisActivation = false;
            _injectedPopUp = null;
            _injectedPageView = null;
            _injectedHomePage = null;
            _nextValidateAt = 0f;
            MelonLoader.MelonLogger.Msg("[GalriBexUI] Rechecking quick-menu injection: " + reason);
        }

        /// <summary>
        /// Swaps the icons of our radial buttons for our own textures, once per menu activation.
        /// </summary>
        internal static void UpdateStyling()
        {
            // Closing the menu clears the flag, so every opening restyles once. If no button view
            // carries our names yet, the flag stays false and a later call retries.
            try
            {
                PopUpMenuView popUp = GetPopUpMenu();
                if (popUp == null || !popUp.isActive)
                {
                    _styledThisActivation = false;
                    return;
                }

                // Before injection there are no buttons of ours to style.
                if (_styledThisActivation || !_injected) return;

                PageView pageView = popUp.radialPageView;
                if (pageView == null || pageView.buttons == null) return;

                bool any = false;
                Il2CppReferenceArray<PageItemView> buttons = pageView.buttons;
                for (int i = 0; i < buttons.Length; i++)
                {
                    PageItemView view = buttons[i];
                    if (view == null || view.m_Data == null) continue;

                    if (view.m_Data.name == ItemName)
                    {
                        ApplyIcon(view, GetIconTexture(), "GalriBexIcon");
                        any = true;
                    }
                    else if (view.m_Data.name == MapItemName)
                    {
                        ApplyIcon(view, GetMapIconTexture(), "MapIcon");
                        any = true;
                    }
                }

                if (any) _styledThisActivation = true;
            }
            catch (Exception ex)
            {
                _styledThisActivation = true; // don't retry every frame on a broken menu
                MelonLoader.MelonLogger.Warning("[GalriBexUI] Radial icon styling failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Hides every Image and SpriteRenderer under the icon object, inactive ones included, then
        /// shows our RawImage child. RawImage is not an Image subclass, so the hide pass leaves our
        /// glyph alone on later openings.
        /// </summary>
        private static void ApplyIcon(PageItemView view, Texture2D texture, string iconName)
        {
            GameObject iconGo = view.icon;
            // With no icon object or no texture, the game's icon is left visible.
            if (iconGo == null || texture == null) return;

            // Hide the game's own icon graphics.
            Image[] images = iconGo.GetComponentsInChildren<Image>(true);
            for (int i = 0; i < images.Length; i++)
                images[i].enabled = false;

            SpriteRenderer[] sprites = iconGo.GetComponentsInChildren<SpriteRenderer>(true);
            for (int i = 0; i < sprites.Length; i++)
                sprites[i].enabled = false;

            // A glyph from an earlier opening is only reactivated. Its texture is not reassigned,
            // which matches because the textures are cached.
            Transform existing = iconGo.transform.Find(iconName);
            if (existing != null)
            {
                existing.gameObject.SetActive(true);
                return;
            }

            GameObject glyph = new GameObject(iconName);
            glyph.transform.SetParent(iconGo.transform, false);

            RawImage raw = glyph.AddComponent<RawImage>();
            raw.texture = texture;
            raw.color = Color.white;

            // Zero-to-one anchors with zero offsets stretch the glyph to fill the icon's
            // rectangle.
            RectTransform rect = raw.rectTransform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Builds a 64x64 RGBA32 texture without mipmaps once. Each bar covers its x range
        /// inclusively and rows where |py-32| ≤ widthFactor*32. The middle bar (0.85) has
        /// half-height 27.2, covering rows 5–59; the first bar (0.45) has 14.4, covering rows
        /// 18–46.
        /// </summary>
        private static Texture2D GetIconTexture()
        {
            if (_iconTexture != null) return _iconTexture;

            Color orange = DashboardTheme.Orange;
            Color clear = new Color(0, 0, 0, 0);

            _iconTexture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            // Keeps Unity's unused-asset unloading from destroying the cached texture between
            // scenes.
            _iconTexture.hideFlags = HideFlags.DontUnloadUnusedAsset;

            // Three vertical orange bars on a transparent background.
            (int xMin, int xMax, float widthFactor)[] bars =
            {
                (10, 22, 0.45f),
                (26, 38, 0.85f),
                (42, 54, 0.60f)
            };

            for (int py = 0; py < 64; py++)
            {
                for (int px = 0; px < 64; px++)
                {
                    bool inBar = false;
                    foreach ((int xMin, int xMax, float widthFactor) in bars)
                    {
                        if (px < xMin || px > xMax) continue;

                        float halfWidth = widthFactor * 64f / 2f;
                        if (Mathf.Abs(py - 32f) > halfWidth) continue;

                        inBar = true;
                        break;
                    }

                    _iconTexture.SetPixel(px, py, inBar ? orange : clear);
                }
            }

            // SetPixel only edits the CPU copy; Apply uploads it so the RawImage shows the bars.
            _iconTexture.Apply();
            return _iconTexture;
        }

        private static Texture2D GetMapIconTexture()
        {
            if (_mapIconTexture != null) return _mapIconTexture;

            // Caches whatever DashboardTheme returns; a null result is requested again on the next
            // call.
            _mapIconTexture = DashboardTheme.GetIconTexture(DashIcon.Map, DashboardTheme.Orange);
            return _mapIconTexture;
        }

        /// <summary>
        /// Prefers the UIRig's menu and falls back to the static instance; it may return null, and
        /// callers then stop.
        /// </summary>
        private static PopUpMenuView GetPopUpMenu()
        {
            UIRig rig = UIRig.Instance;
            if (rig != null && rig.popUpMenu != null)
                return rig.popUpMenu;

            return PopUpMenuView.instance;
        }

        // Takes the first direction, in a fixed order of preference, that no other button uses.
        // None free → take nothing, so no two buttons stack on top of each other.
        private static bool TryPickFreeDirection(Page home, PageItem current, out PageItem.Directions direction)
        {
            (PageItem.Directions dir, bool taken)[] candidates =
            {
                (PageItem.Directions.NORTH, false),
                (PageItem.Directions.NORTHWEST, false),
                (PageItem.Directions.NORTHEAST, false),
                (PageItem.Directions.WEST, false),
                (PageItem.Directions.EAST, false),
                (PageItem.Directions.SOUTHWEST, false),
                (PageItem.Directions.SOUTHEAST, false),
                (PageItem.Directions.SOUTH, false),
            };

            // Marks a candidate as taken when any non-null item other than current already uses
            // it. For example, with NORTH and NORTHWEST taken, GalriBex gets NORTHEAST, and Map,
            // placed next with GalriBex now in the list, gets WEST.
            for (int c = 0; c < candidates.Length; c++)
            {
                for (int i = 0; i < home.items.Count; i++)
                {
                    PageItem item = home.items[i];
                    if (item == null || item == current) continue;
                    if (item.direction == candidates[c].dir)
                        candidates[c].taken = true;
                }
            }

            int chosen = -1;
            for (int c = 0; c < candidates.Length; c++)
            {
                if (candidates[c].taken) continue;

                chosen = c;
                break;
            }

            if (chosen < 0)
            {
                // Callers read the direction only when the method returns true.
                direction = PageItem.Directions.NORTHWEST;
                return false;
            }

            direction = candidates[chosen].dir;
            return true;
        }

        /// <summary>
        /// Catches and logs exceptions so a failing dashboard never throws back into the game's
        /// button callback.
        /// </summary>
        private static void OnRadialSelected()
        {
            try
            {
                DashboardView.Toggle();
            }
            catch (Exception ex)
            {
                MelonLoader.MelonLogger.Warning("[GalriBexUI] Dashboard open failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Same guard as OnRadialSelected, for opening the map.
        /// </summary>
        private static void OnMapSelected()
        {
            try
            {
                DashboardView.OpenMap();
            }
            catch (Exception ex)
            {
                MelonLoader.MelonLogger.Warning("[GalriBexUI] Map open failed: " + ex.Message);
            }
        }
    }
}
