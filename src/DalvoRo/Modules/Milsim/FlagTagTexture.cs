/*
 * Builds a 384×256 RGBA texture filled with a hex colour and, when a tag is given, draws the tag's
 * characters centred across it in black or white, whichever contrasts with the fill. The glyphs
 * come from a dynamic OS font: its atlas is copied through a temporary render texture into a
 * readable texture, and each glyph quad is then resampled pixel by pixel into the output array.
 * Any failure while drawing text is logged as a warning, and the texture still comes back with the
 * plain fill plus any glyphs already drawn.
 */
using System;
using MelonLoader;
using UnityEngine;

namespace DalvoRo.Modules.Milsim
{
    internal static class FlagTagTexture
    {
        internal static Texture2D Create(string tag, string color)
        {
            // The colour string is given without a leading '#', so one is added before parsing;
            // the parse result is not checked.
            ColorUtility.TryParseHtmlString("#" + color, out Color fill);
            // The output texture has no mipmaps; the caller owns it and must destroy it.
            Texture2D texture = new Texture2D(384, 256, TextureFormat.RGBA32, false);
            Color[] pixels = new Color[384 * 256];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = fill;
            // An empty or whitespace-only tag skips all font work, leaving a solid fill.
            if (!string.IsNullOrWhiteSpace(tag))
            {
                Font font = null;
                Texture2D atlas = null;
                // The currently active render texture is saved so the finally block can restore it
                // after ReadPixels has changed it.
                RenderTexture rt = null, previous = RenderTexture.active;
                try
                {
                    font = Font.CreateDynamicFontFromOSFont("Arial", 64);
                    // Adding the characters to the font atlas first gives GetCharacterInfo and the
                    // atlas texture valid data for them.
                    font.RequestCharactersInTexture(tag, 64, FontStyle.Bold);
                    Texture source = font.material.mainTexture;
                    // The font atlas cannot be read directly, so it is blitted into a temporary
                    // render texture and read back into the readable Texture2D atlas.
                    rt = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32);
                    Graphics.Blit(source, rt);
                    // ReadPixels copies from the active render texture, so rt has to be made
                    // active before the next read.
                    RenderTexture.active = rt;
                    atlas = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false);
                    atlas.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
                    atlas.Apply();
                    // Total pen advance of the tag at size 64, counting only characters the font
                    // can supply.
                    int width = 0;
                    foreach (char c in tag)
                    {
                        if (font.GetCharacterInfo(c, out CharacterInfo info, 64, FontStyle.Bold))
                            width += info.advance;
                    }
                    // Scales the text to fit 320 of the 384 pixels, with an upper limit of 1.8.
                    // For a width of 400 the scale is 0.8 and x starts at 32. For a width of 100
                    // it is min(1.8, 3.2) = 1.8 and x is (384-180)/2 = 102. Max(1, width) guards
                    // against division by zero.
                    float scale = Math.Min(1.8f, 320f / Math.Max(1, width));
                    float x = (384 - width * scale) / 2f;
                    // Light fills (grayscale above 0.55) get black ink and darker fills get white.
                    Color ink = fill.grayscale > 0.55f ? Color.black : Color.white;
                    foreach (char c in tag)
                    {
                        if (!font.GetCharacterInfo(c, out CharacterInfo info, 64, FontStyle.Bold))
                            continue;
                        int w = Math.Max(1, Mathf.RoundToInt((info.maxX - info.minX) * scale));
                        int h = Math.Max(1, Mathf.RoundToInt((info.maxY - info.minY) * scale));
                        for (int py = 0; py < h; py++)
                        {
                            for (int px = 0; px < w; px++)
                            {
                                // Maps the output pixel to atlas UVs by interpolating the glyph's
                                // four UV corners, bottom to top, which covers glyphs stored
                                // rotated in the atlas.
                                Vector2 u = Vector2.Lerp(
                                    Vector2.Lerp(info.uvBottomLeft, info.uvBottomRight, (float)px / w),
                                    Vector2.Lerp(info.uvTopLeft, info.uvTopRight, (float)px / w),
                                    (float)py / h);
                                int dx = Mathf.RoundToInt(x + info.minX * scale) + px;
                                // The baseline sits at y = 100 in the output; minY puts descenders
                                // below it.
                                int dy = Mathf.RoundToInt(100 + info.minY * scale) + py;
                                if (dx < 0 || dx >= 384 || dy < 0 || dy >= 256)
                                    continue;
                                float alpha = atlas.GetPixelBilinear(u.x, u.y).a;
                                // The atlas alpha blends between fill and ink, which antialiases
                                // the edges.
                                pixels[dy * 384 + dx] = Color.Lerp(fill, ink, alpha);
                            }
                        }
                        // The pen moves forward by the scaled advance, so skipped characters take
                        // up no space.
                        x += info.advance * scale;
                    }
                }
                catch (Exception ex)
                {
                    MelonLogger.Warning("[Handheld] Tag rasterization: " + ex.Message);
                }
                finally
                {
                    RenderTexture.active = previous;
                    if (rt) RenderTexture.ReleaseTemporary(rt);
                    // Destroying the temporary atlas and font in finally frees them on both the
                    // success and the failure path.
                    if (atlas) UnityEngine.Object.Destroy(atlas);
                    if (font) UnityEngine.Object.Destroy(font);
                }
            }
            texture.SetPixels(pixels);
            texture.Apply();
            return texture;
        }
    }
}
