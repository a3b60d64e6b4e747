// Stand-in for the menu library's BoneMenu state: the open page and the open dialog.
// Host hooks: Menu.Initialize() builds a new root page and the hidden on-screen menu (as the
// game's menu does when it starts);
// Menu.List() gives the tree as lines; Menu.Press("A/B/Element") opens the pages named A and B
// from the root through their links, then presses the element so named; Menu.ActiveDialog can be
// set to stand for an open dialog.

namespace BoneLib.BoneMenu;

/// <summary>A dialog shown over the menu.</summary>
public sealed class Dialog
{
    public Dialog(string title, string message) { Title = title; Message = message; }
    public string Title { get; }
    public string Message { get; }
}

public static class Menu
{
    public static Page CurrentPage { get; private set; }
    public static Dialog ActiveDialog { get; set; }

    public static void OpenPage(Page page)
    {
        if (page == null) return;
        CurrentPage = page;
    }

    public static void Initialize()
    {
        Page.Root = new Page("BoneMenu", UnityEngine.Color.white);
        CurrentPage = Page.Root;
        UI.GUIMenu.Create();
    }

    public static IReadOnlyList<string> List()
    {
        var lines = new List<string>();
        if (Page.Root != null) List(Page.Root, "", lines, new HashSet<Page>());
        return lines;
    }

    private static void List(Page page, string indent, List<string> lines, HashSet<Page> seen)
    {
        if (!seen.Add(page)) return;
        foreach (var element in page.Elements)
        {
            var link = element as PageLinkElement;
            lines.Add(indent + (link != null ? "> " : "- ") + element.ElementName);
            if (link?.LinkedPage != null) List(link.LinkedPage, indent + "  ", lines, seen);
        }
    }

    /// <summary>Presses the element at a '/'-separated path of names; false when a name is not found.</summary>
    public static bool Press(string path)
    {
        var names = path.Split('/');
        Page page = Page.Root;
        if (page == null) return false;
        OpenPage(page);
        for (int i = 0; i < names.Length; i++)
        {
            var element = page.Elements.FirstOrDefault(e => e.ElementName == names[i].Trim());
            if (element == null) return false;
            element.OnElementSelected();
            if (i == names.Length - 1) return true;
            if (element is not PageLinkElement link || CurrentPage != link.LinkedPage) return false;
            page = CurrentPage;
        }
        return false;
    }
}
