// Stand-in for the menu library's BoneMenu pages and elements: a tree of pages under Page.Root,
// each holding elements; a page made with CreatePage is reached through a link element on its
// parent. Pages are not split into index pages here, so IndexPages stays empty.
using UnityEngine;

namespace BoneLib.BoneMenu;

public class Page
{
    private readonly List<Element> _elements = new();
    private readonly List<Page> _indexPages = new();

    public Page(string name, Color color, Page parent = null)
    {
        Name = name; Color = color; Parent = parent;
    }

    /// <summary>The menu's top page; made by Menu.Initialize.</summary>
    public static Page Root { get; internal set; }

    public string Name { get; set; }
    public Color Color { get; set; }
    public Page Parent { get; private set; }
    public IReadOnlyList<Element> Elements => _elements;
    public IReadOnlyList<Page> IndexPages => _indexPages;

    /// <summary>Makes a sub-page and a link to it on this page.</summary>
    public Page CreatePage(string name, Color color)
    {
        var page = new Page(name, color, this);
        Add(new PageLinkElement(name, color, page));
        return page;
    }

    public FunctionElement CreateFunction(string name, Color color, Action callback)
    {
        var element = new FunctionElement(name, color, callback);
        Add(element);
        return element;
    }

    public void Add(Element element)
    {
        if (element != null && !_elements.Contains(element)) _elements.Add(element);
    }

    public void Remove(Element element) => _elements.Remove(element);
}

/// <summary>One line of a page. The host presses it with OnElementSelected.</summary>
public abstract class Element
{
    protected Element(string name, Color color) { ElementName = name; ElementColor = color; }

    public string ElementName { get; set; }
    public Color ElementColor { get; set; }

    public abstract void OnElementSelected();
}

public class FunctionElement : Element
{
    private readonly Action _callback;

    public FunctionElement(string name, Color color, Action callback) : base(name, color) { _callback = callback; }

    public override void OnElementSelected() => _callback?.Invoke();
}

/// <summary>A line that opens another page.</summary>
public class PageLinkElement : Element
{
    public PageLinkElement(string name, Color color, Page page) : base(name, color) { LinkedPage = page; }

    public Page LinkedPage { get; private set; }

    public void AssignPage(Page page) => LinkedPage = page;

    public override void OnElementSelected() => Menu.OpenPage(LinkedPage);
}
