/*
 * Builds a BoneMenu page under GalriBex > Milsim > Handheld Flag and keeps its labels in step with
 * MilsimHandheldFlags. Refresh recreates the page whenever Page.Root is a different object from
 * the cached one, then rewrites every label from a fresh snapshot. Each button performs its action
 * and then calls Refresh, so the labels change right after a press.
 */
using BoneLib.BoneMenu;
using UnityEngine;
using GalriBex.UI.Core;

namespace DalvoRo.Modules.Milsim
{
    internal static class HandheldBoneMenu
    {
        private static Page _root, _page;
        private static FunctionElement _action, _status, _size;
        /// <summary>
        /// Clearing the cached root makes the next Refresh rebuild the page, even if Page.Root is
        /// unchanged.
        /// </summary>
        internal static void Initialize() { _root = null; }
        internal static void Refresh()
        {
            if (Page.Root == null) return;
            // A new root object means the old elements belong to a discarded menu, so the whole
            // page chain is built again.
            if (!ReferenceEquals(_root, Page.Root))
            {
                _root = Page.Root;
                _page = _root.CreatePage("GalriBex", new Color(0.9f, 0.4f, 0.1f))
                    .CreatePage("Milsim", Color.white).CreatePage("Handheld Flag", Color.white);
                _action = _page.CreateFunction("Spawn Your Flag", Color.white, () =>
                {
                    var s = MilsimHandheldFlags.Snapshot();
                    // Does nothing unless the snapshot allows a request; CanDelete is passed
                    // through to Request, and the out result is discarded.
                    if (s.CanRequest) MilsimHandheldFlags.Request(s.CanDelete, out _);
                    Refresh();
                });
                _size = _page.CreateFunction("", Color.white, () =>
                {
                    float next = MilsimHandheldFlags.SpawnScale + 0.25f;
                    // Cycles the size in 0.25 steps and wraps past 2: 1.75 becomes 2.0, but 2.0
                    // would become 2.25, which exceeds 2 and becomes 0.5.
                    MilsimHandheldFlags.SetSpawnScale(next > 2f ? 0.5f : next);
                    Refresh();
                });
                // A display-only row whose action does nothing.
                _status = _page.CreateFunction("", Color.gray, () => { });
            }
            var snapshot = MilsimHandheldFlags.Snapshot();
            _size.ElementName = $"Spawn size: {MilsimHandheldFlags.SpawnScale:0.00}x";
            _action.ElementName = snapshot.Button;
            _action.ElementColor = snapshot.CanRequest ? Color.white : Color.gray;
            // Shows a grab hint when the snapshot's status is empty.
            _status.ElementName = snapshot.Status.Length > 0 ? snapshot.Status : "Grab either fabric corner";
        }
    }
}
