// Stand-in for the text library (namespace Il2CppTMPro): TMP_Text, TextMeshProUGUI, TextMeshPro,
// TMP_FontAsset and TMP_Settings. Plain: text components keep their text and the properties set
// on them; a font asset built from a font holds the characters added to it.
// The namespace TMPro is imported beside Il2CppTMPro by one file and only has to exist.
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppTMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
    }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32 }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    public enum AtlasPopulationMode { Static, Dynamic }

    public class TMP_FontAsset : ScriptableObject
    {
        readonly HashSet<uint> _characters = new();
        public AtlasPopulationMode atlasPopulationMode { get; set; }
        public Material material { get; set; }
        public Il2CppSystem.Collections.Generic.List<TMP_FontAsset> fallbackFontAssetTable { get; set; }
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Texture2D> atlasTextures { get; } = new(new[] { new Texture2D(1024, 1024, TextureFormat.Alpha8, false) });
        public static TMP_FontAsset CreateFontAsset(Font font) => font == null ? null : new TMP_FontAsset { name = font.name, atlasPopulationMode = AtlasPopulationMode.Dynamic, material = new Material(Shader.Find("TextMeshPro/Distance Field")) };
        public bool TryAddCharacters(string characters, bool includeFontFeatures)
        {
            if (atlasPopulationMode != AtlasPopulationMode.Dynamic) return false;
            // In dynamic mode every character is stored and true is returned, whether or not the
            // font has a glyph for it; TextMeshPro adds only characters the source font contains
            // and returns false when some are missing.
            foreach (var c in characters) _characters.Add(c);
            return true;
        }
        public bool HasCharacter(char c, bool searchFallbacks, bool tryAddCharacter) =>
            _characters.Contains(c) || (tryAddCharacter && TryAddCharacters(c.ToString(), false))
            || (searchFallbacks && fallbackFontAssetTable != null && fallbackFontAssetTable.Any(f => f != null && f.HasCharacter(c, false, false)));
    }

    public static class TMP_Settings
    {
        public static Il2CppSystem.Collections.Generic.List<TMP_FontAsset> fallbackFontAssets { get; set; } = new();
    }

    public class TMP_Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public float outlineWidth { get; set; }
        public bool isOverlay { get; set; }
        public Color32 outlineColor { get; set; } = new(0, 0, 0, 255);
        public int MeshUpdates { get; private set; }
        /// <summary>
        /// Only counts the calls; no text is laid out and no mesh is built, unlike TextMeshPro.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) => MeshUpdates++;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TextMeshPro : TMP_Text { }
}

namespace TMPro
{
    public static class TMP_Namespace { }
}
