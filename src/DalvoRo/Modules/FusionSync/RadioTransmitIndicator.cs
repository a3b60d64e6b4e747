/*
 * Shows a small orange dot in front of the main camera while transmitting. Update builds a
 * world-space canvas as a child of the camera on first use and hides it when not transmitting or
 * when there is no camera. It rebuilds the canvas when the camera changes. The dot texture is
 * created once and reused across rebuilds.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace DalvoRo.Modules.FusionSync;

// Pure Unity overlay with no networking side effect. Clear() destroys only
// the indicator's own canvas.
internal static class RadioTransmitIndicator
{
    private static GameObject _root;
    private static Camera _camera;
    private static Texture2D _texture;

    internal static void Update(bool transmitting)
    {
        Camera camera = GalriBexPlayer.MainCamera;
        if (!transmitting || !camera)
        {
            if (_root) _root.SetActive(false);
            return;
        }
        // The canvas is parented to the old camera, so a camera change destroys it and builds a
        // new one.
        if (_camera != camera) Clear();
        if (!_root)
        {
            _camera = camera;
            _root = new GameObject("GalriBex_RadioTransmitDot");
            // HideAndDontSave keeps the object out of the hierarchy and out of scene saving and
            // unloading.
            _root.hideFlags = HideFlags.HideAndDontSave;
            // Layer 5 is Unity's built-in UI layer.
            _root.layer = 5;
            Canvas canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace; canvas.worldCamera = camera; canvas.sortingOrder = 32000;
            _root.transform.SetParent(camera.transform, false);
            // Scale 0.000125 turns the 32-unit image into a dot 0.004 m wide, placed 0.65 m ahead
            // and below-right in camera space.
            _root.transform.localPosition = new Vector3(0.055f, -0.09f, 0.65f); _root.transform.localScale = Vector3.one * 0.000125f;
            GameObject dot = new GameObject("Dot") { layer = 5 };
            dot.transform.SetParent(_root.transform, false);
            RawImage image = dot.AddComponent<RawImage>();
            image.texture = GetTexture(); image.color = new Color(1f, 0.36f, 0.04f, 0.95f); image.raycastTarget = false;
            image.rectTransform.sizeDelta = new Vector2(32f, 32f);
        }
        _root.SetActive(true);
    }

    private static Texture2D GetTexture()
    {
        if (_texture) return _texture;
        _texture = new Texture2D(32, 32, TextureFormat.RGBA32, false); _texture.name = "GalriBex_RadioDot"; _texture.hideFlags = HideFlags.HideAndDontSave;
        for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++)
        {
            // Alpha is 14.5 minus the distance from the centre at 15.5, clamped to 0..1. Pixels
            // are opaque within 13.5 units and fade to clear by 14.5, giving a one-pixel soft
            // edge.
            float d = new Vector2(x - 15.5f, y - 15.5f).magnitude;
            _texture.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(14.5f - d)));
        }
        // Builds no mipmaps and releases the CPU-side pixel copy.
        _texture.Apply(false, true);
        return _texture;
    }

    internal static void Clear()
    {
        // Destroy completes at the end of the frame. Clearing the fields now makes the next Update
        // rebuild, while the texture is kept.
        if (_root) UnityEngine.Object.Destroy(_root);
        _root = null; _camera = null;
    }
}
