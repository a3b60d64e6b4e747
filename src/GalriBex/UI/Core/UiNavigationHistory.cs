/*
 * Keeps a bounded back stack of visited pages. Visit pushes the page being left, Back pops until
 * an entry routes to a usable page, and the returning flag makes the transition that follows Back
 * or Reset skip recording, so the page just left is not pushed again.
 */
using System.Collections.Generic;

namespace GalriBex.UI.Core
{
    public sealed class UiNavigationHistory
    {
        private readonly List<UiPageId> pages = new List<UiPageId>();
        private bool returning;

        public void Reset()
        {
            pages.Clear();
            returning = true;
        }

        public void Visit(UiPageId previous, UiPageId next)
        {
            if (previous == next)
            {
                returning = false;
                return;
            }
            if (next == UiPageId.Missing)
            {
                pages.Clear();
                returning = false;
                return;
            }
            if (returning)
            {
                returning = false;
                return;
            }
            // Consecutive duplicates are collapsed and the stack holds at most 64 pages, dropping
            // the oldest.
            if (pages.Count == 0 || pages[pages.Count - 1] != previous) pages.Add(previous);
            if (pages.Count > 64) pages.RemoveAt(0);
        }

        public UiPageId Back(UiSnapshot state)
        {
            returning = true;
            while (pages.Count > 0)
            {
                UiPageId page = pages[pages.Count - 1];
                pages.RemoveAt(pages.Count - 1);
                UiRouter.RouteDecision route = UiRouter.Resolve(state, page);
                if (!route.Redirected && route.Page != state.View.CurrentPage) return route.Page;
            }
            return UiPageId.Home;
        }
    }
}
