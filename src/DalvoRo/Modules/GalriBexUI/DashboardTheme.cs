using GalriBex.UI.Core;
using Il2CppTMPro;
using UnityEngine;

namespace DalvoRo.Modules.GalriBexUI;

/// <summary>
/// Colours, textures and font shared by the dashboard and the mod's other screens. The colours
/// are the palette of <see cref="UiTheme"/>; the textures are white shapes made once per size and
/// tinted by the image that shows them.
/// </summary>
internal static class DashboardTheme
{
  internal static readonly Color Orange = UiTheme.Orange.ToUnity();
  internal static readonly Color PanelDark = UiTheme.PanelDark.ToUnity();
  internal static readonly Color Coffee = UiTheme.Coffee.ToUnity();
  internal static readonly Color ButtonBrown = UiTheme.ButtonBrown.ToUnity();
  internal static readonly Color ButtonBrownHot = UiTheme.ButtonBrownHot.ToUnity();
  internal static readonly Color OutlineGray = UiTheme.OutlineGray.ToUnity();
  internal static readonly Color TextWhite = UiTheme.TextWhite.ToUnity();
  internal static readonly Color TextDim = UiTheme.TextDim.ToUnity();
  internal static readonly Color TextBlack = UiTheme.TextBlack.ToUnity();
  internal static readonly Color ToggleOn = UiTheme.ToggleOn.ToUnity();
  internal static readonly Color HealthGood = UiTheme.HealthGood.ToUnity();
  internal static readonly Color HealthWarn = UiTheme.HealthWarn.ToUnity();
  internal static readonly Color HealthCrit = UiTheme.HealthCrit.ToUnity();
  internal static readonly Color HealthBleed = UiTheme.HealthBleed.ToUnity();
  internal static readonly Color HealthUnknown = UiTheme.HealthUnknown.ToUnity();

  /// <summary>Another player's medical state; the palette's blue (the Team1 colour).</summary>
  internal static readonly Color MedicalRemote = UiTheme.Team1.ToUnity();

  /// <summary>Outline stroke in texture pixels.</summary>
  private const int OutlinePixels = 2;
  private const int CircleSize = 128;
  /// <summary>Ring stroke in texture pixels at <see cref="CircleSize"/>.</summary>
  private const float RingPixels = 8f;
  private const int IconSize = 64;
  /// <summary>Textures are capped at this edge so a mistaken size cannot allocate a huge one.</summary>
  private const int MaxEdge = 2048;
  private const float FontRetrySeconds = 2f;

  private static readonly Dictionary<long, Texture2D> FillCache = new();
  private static readonly Dictionary<long, Texture2D> OutlineCache = new();
  private static readonly Texture2D[] CircleCache = new Texture2D[2];
  private static readonly Dictionary<long, Texture2D> IconCache = new();
  private static TMP_FontAsset _font;
  private static float _nextFontLookup;

  /// <summary>
  /// The host's TextMeshPro font: the first font asset loaded that the mod did not build itself.
  /// Null while the host has none; the lookup is then retried every two seconds.
  /// </summary>
  internal static TMP_FontAsset GetFont()
  {
    if (_font != null || GalriBexClock.Unscaled < _nextFontLookup) return _font;
    _nextFontLookup = GalriBexClock.Unscaled + FontRetrySeconds;
    foreach (var asset in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
      if (asset != null && !(asset.name ?? "").StartsWith("GalriBex", StringComparison.Ordinal)) return _font = asset;
    return null;
  }

  /// <summary>A white rectangle of the given size.</summary>
  internal static Texture2D GetFillTexture(int width, int height)
    => Cached(FillCache, Key(width, height), () => Paint("GalriBex_DashFill", Edge(width), Edge(height), (x, y, w, h) => 1f));

  /// <summary>A white border <see cref="OutlinePixels"/> wide around a clear middle.</summary>
  internal static Texture2D GetOutlineTexture(int width, int height)
    => Cached(OutlineCache, Key(width, height), () => Paint("GalriBex_DashOutline", Edge(width), Edge(height),
      (x, y, w, h) => x < OutlinePixels || y < OutlinePixels || x >= w - OutlinePixels || y >= h - OutlinePixels ? 1f : 0f));

  /// <summary>A white disc, or with <paramref name="ring"/> only its rim, with a soft one-pixel edge.</summary>
  internal static Texture2D GetCircleTexture(bool ring)
  {
    var index = ring ? 1 : 0;
    if (CircleCache[index] != null) return CircleCache[index];
    const float radius = CircleSize * 0.5f - 1f;
    return CircleCache[index] = Paint(ring ? "GalriBex_DashRing" : "GalriBex_DashCircle", CircleSize, CircleSize, (x, y, w, h) =>
    {
      var dx = x + 0.5f - w * 0.5f;
      var dy = y + 0.5f - h * 0.5f;
      var distance = Mathf.Sqrt(dx * dx + dy * dy) - radius;
      var alpha = Mathf.Clamp01(0.5f - distance);
      return ring ? alpha * Mathf.Clamp01(distance + RingPixels + 0.5f) : alpha;
    });
  }

  /// <summary>The icon's texture. No icon art ships with the mod, so every icon is a clear placeholder.</summary>
  internal static Texture2D GetIconTexture(DashIcon icon)
    => Cached(IconCache, (long)icon, () => Paint("GalriBex_DashIcon_" + icon, IconSize, IconSize, (x, y, w, h) => 0f));

  /// <summary>The icon with <paramref name="tint"/> baked in, for images that cannot be tinted; the clear placeholder stays clear.</summary>
  internal static Texture2D GetIconTexture(DashIcon icon, Color tint) => GetIconTexture(icon);

  private static int Edge(int size) => Mathf.Clamp(size, 1, MaxEdge);

  private static long Key(int width, int height) => ((long)Edge(width) << 32) | (uint)Edge(height);

  /// <summary>A texture destroyed by the host (a scene unload) is made again.</summary>
  private static Texture2D Cached(Dictionary<long, Texture2D> cache, long key, Func<Texture2D> make)
  {
    if (cache.TryGetValue(key, out var texture) && texture != null) return texture;
    return cache[key] = make();
  }

  /// <summary>A white width x height texture whose pixels take the alpha the shape gives them.</summary>
  private static Texture2D Paint(string name, int width, int height, Func<int, int, int, int, float> alpha)
  {
    var pixels = new Color32[width * height];
    for (var y = 0; y < height; y++)
      for (var x = 0; x < width; x++)
        pixels[y * width + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(Mathf.Clamp01(alpha(x, y, width, height)) * 255f));
    var texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
    {
      name = name + "_" + width + "x" + height,
      hideFlags = HideFlags.DontUnloadUnusedAsset,
      wrapMode = TextureWrapMode.Clamp,
      filterMode = FilterMode.Bilinear
    };
    texture.SetPixels32(pixels);
    texture.Apply();
    return texture;
  }
}
