// Stand-in for the engine's UI: RectTransform, Canvas, CanvasGroup, fonts, sprites, TextMesh,
// UnityEngine.UI (Graphic, Image, RawImage, Text, Button),
// UnityEngine.Events (UnityEvent) and UnityEngine.EventSystems. A RectTransform is laid out from its
// anchors in its parent's rect (so points and rays land on it where it is shown); nothing is drawn
// and the other components keep what is set on them. Button.onClick.Invoke() runs the listeners, which is how
// a press is simulated.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector3 anchoredPosition3D { get => new(anchoredPosition.x, anchoredPosition.y, localPosition.z); set { anchoredPosition = value; var p = localPosition; p.z = value.z; localPosition = p; } }
        public Vector2 sizeDelta { get; set; } = new(100f, 100f);
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { var d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { var d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
        }
        // Size of the parent rectangle times the anchor spread, plus sizeDelta.
        public Rect rect
        {
            get
            {
                var parentSize = parent is RectTransform p ? p.rect.size : Vector2.zero;
                var size = sizeDelta + Vector2.Scale(parentSize, anchorMax - anchorMin);
                return new Rect(-Vector2.Scale(size, pivot), size);
            }
        }
        // The pivot sits at anchoredPosition from the anchor reference point: the anchors' rectangle
        // in the parent's rect, taken at the pivot's fraction.
        Vector2 AnchorReference
        {
            get
            {
                if (parent is not RectTransform p) return Vector2.zero;
                var r = p.rect;
                return new Vector2(r.xMin, r.yMin) + Vector2.Scale(r.size, anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot));
            }
        }
        public override Vector3 localPosition
        {
            get { var at = AnchorReference + anchoredPosition; return new Vector3(at.x, at.y, base.localPosition.z); }
            set { base.localPosition = value; anchoredPosition = new Vector2(value.x, value.y) - AnchorReference; }
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public static class ColorUtility
    {
        public static bool TryParseHtmlString(string s, out Color color)
        {
            color = Color.clear;
            // Only '#' hex forms parse in this stub, so a colour name such as "red" or "blue"
            // gives false, unlike Unity, which also accepts a small set of colour names.
            if (string.IsNullOrEmpty(s) || s[0] != '#') return false;
            var hex = s[1..];
            if (hex.Length is 3 or 4) hex = string.Concat(hex.Select(c => new string(c, 2)));
            if (hex.Length is not (6 or 8) || !uint.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out uint v)) return false;
            if (hex.Length == 6) v = (v << 8) | 0xFF;
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }
    }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class Canvas : Behaviour
    {
        internal override bool NeedsRectTransform => true;
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public struct CharacterInfo
    {
        public int index, advance, minX, maxX, minY, maxY;
        public Vector2 uvBottomLeft, uvBottomRight, uvTopLeft, uvTopRight;
    }

    // Plain: a font has an empty glyph atlas and yields no glyphs.
    public class Font : Object
    {
        public Font() { }
        public Font(string name) => this.name = name;
        Material _material;
        public Material material { get => _material ??= new Material(Shader.Find("GUI/Text Shader")) { mainTexture = new Texture2D(256, 256, TextureFormat.Alpha8, false) }; set => _material = value; }
        public void RequestCharactersInTexture(string characters, int size, FontStyle style) { }
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size, FontStyle style) { info = default; return false; }
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new(fontname);
        /// <summary>
        /// Always empty in this stub, unlike Unity, which lists the fonts installed on the machine.
        /// </summary>
        public static string[] GetOSInstalledFontNames() => new string[0];
    }

    public class SpriteRenderer : Renderer { }

    public class TextMesh : Component
    {
        public string text { get; set; } = "";
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
    }
}

namespace UnityEngine.Events
{
    // The engine's delegate types, reached from managed delegates by implicit conversion.
    public class UnityAction : Il2CppSystem.Object
    {
        readonly Action _body;
        public UnityAction(Action body) => _body = body;
        public void Invoke() => _body?.Invoke();
        public static implicit operator UnityAction(Action body) => body == null ? null : new UnityAction(body);
    }

    public class UnityEventBase
    {
        protected readonly List<object> Listeners = new();
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Listeners.Add(call);
        public void Invoke() { foreach (UnityAction a in Listeners.ToArray()) a.Invoke(); }
    }

}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
        internal override bool NeedsRectTransform => true;
    }

    public class BaseEventData { }
}

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public virtual Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
        /// <summary>
        /// Does nothing in this stub, unlike Unity, where it marks the graphic's layout, vertices
        /// and material for rebuilding.
        /// </summary>
        public void SetAllDirty() { }
    }

    public class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic { }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new(0, 0, 1, 1);
    }

    public class Text : MaskableGraphic { }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float fadeDuration;
        public static ColorBlock defaultColorBlock => new()
        {
            normalColor = Color.white, highlightedColor = new(0.96f, 0.96f, 0.96f), pressedColor = new(0.78f, 0.78f, 0.78f),
            selectedColor = new(0.96f, 0.96f, 0.96f), disabledColor = new(0.78f, 0.78f, 0.78f, 0.5f), fadeDuration = 0.1f,
        };
    }

    public struct Navigation
    {
        [Flags] public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode;
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public bool interactable { get; set; } = true;
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public Navigation navigation { get; set; } = new() { mode = Navigation.Mode.Automatic };
        public Graphic targetGraphic { get; set; }
        // Interactable unless a CanvasGroup above it (up to one ignoring its parents) forbids it.
        public bool IsInteractable()
        {
            if (!interactable) return false;
            for (var t = transform; t != null; t = t.parent)
                foreach (var g in t.GetComponents<CanvasGroup>())
                {
                    if (g.enabled && !g.interactable) return false;
                    if (g.ignoreParentGroups) return true;
                }
            return true;
        }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new();
    }
}
