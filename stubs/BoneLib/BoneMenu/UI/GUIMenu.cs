// Stand-in for the menu library's on-screen BoneMenu: one object whose view is shown or hidden.
// Menu.Initialize makes it with the view hidden; the host shows it with GUIMenu.Instance.ShowView(true).
using UnityEngine;

namespace BoneLib.BoneMenu.UI;

public class GUIMenu : MonoBehaviour
{
    public static GUIMenu Instance { get; private set; }

    /// <summary>The panel that shows the open page.</summary>
    public Transform ActiveView { get; private set; }

    public void ShowView(bool show)
    {
        if (ActiveView != null) ActiveView.gameObject.SetActive(show);
    }

    internal static void Create()
    {
        if (Instance != null) Destroy(Instance.gameObject);
        var root = new GameObject("BoneMenu");
        Instance = root.AddComponent<GUIMenu>();
        var view = new GameObject("PageView");
        view.transform.SetParent(root.transform, false);
        view.SetActive(false);
        Instance.ActiveView = view.transform;
    }
}
