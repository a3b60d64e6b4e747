/*
 * Draws four screen effects as transparent quads fixed in front of a camera, as the fallback when
 * the post-process path is unavailable. Apply builds the quad rig on first use or when the camera
 * changes. It then turns each frame value into a layer color whose alpha sets the strength: gray
 * for desaturation, the radial vignette texture, black for darkening, and red or blue for tint.
 * The quad root, camera and four materials are shared static state. OnSceneReady forgets them so
 * the next Apply rebuilds, and Clear hides every layer without destroying it.
 */
using MelonLoader;
using UnityEngine;

namespace DalvoRo.Modules.VisualFX
{
    /// <summary>
    /// Fallback screen-effect backend: sibling quads parented to the camera, just
    /// in front of it, drawn with UI/Default (or Sprites/Default). Four layers:
    /// grayscale desaturation, vignette, underwater/dark darkening, color tint.
    /// </summary>
    internal static class OverlayFX
    {
        /// <summary>
        /// The quads sit 0.3 units in front of the camera and are 2.6 units wide, so each
        /// half-extent of 1.3 spans about 77 degrees off the view axis. A camera whose near clip
        /// plane lies beyond 0.3 would clip them.
        /// </summary>
        private const float QuadDistance = 0.3f;
        private const float QuadSize = 2.6f;

        /// <summary>
        /// _root and _cam record which camera the quads were built for, and Apply rebuilds when
        /// either no longer matches.
        /// </summary>
        private static GameObject _root;
        private static Camera _cam;

        private static Material _grayMat, _vignetteMat, _darkMat, _tintMat;
        private static Texture2D _vignetteTexture;

        internal static void OnSceneReady()
        {
            // Only the references are dropped, so the next Apply builds a fresh rig. The cached
            // vignette texture is kept.
            _root = null;
            _cam = null;
            _grayMat = _vignetteMat = _darkMat = _tintMat = null;
        }

        internal static void Apply(VisualFXFrame frame, Camera cam)
        {
            if (cam == null) return;
            // Unity's overloaded == treats a destroyed root as null, so a rig destroyed along with
            // its camera also triggers a rebuild.
            if (_root == null || _cam != cam) Build(cam);
            // Build leaves _root null when no shader is found, so the backend stays inert.
            if (_root == null) return;

            // Grayscale: colorful ground becomes a dull gray.
            float g = Mathf.Clamp01(-frame.Saturation / 100f) * 0.55f;
            SetColor(_grayMat, new Color(0.42f, 0.42f, 0.44f, g));

            // Vignette.
            Color vc = frame.VignetteColor;
            vc.a = Mathf.Clamp01(frame.Vignette);
            SetColor(_vignetteMat, vc);

            // Darkness (submerged look): exposure 0..-4.5 maps to alpha 0..0.96.
            float d = Mathf.Clamp01(1f - Mathf.Pow(2f, frame.Exposure));
            SetColor(_darkMat, new Color(0f, 0f, 0f, d));

            // Color tint (red/blue hit feedback).
            float r = Mathf.Clamp01(frame.ColorFilter.r - Mathf.Min(frame.ColorFilter.g, frame.ColorFilter.b));
            float b = Mathf.Clamp01(frame.ColorFilter.b - frame.ColorFilter.r);
            if (r >= b) SetColor(_tintMat, new Color(0.55f, 0.01f, 0.01f, r * 0.5f));
            else SetColor(_tintMat, new Color(0.62f, 0.72f, 0.90f, b * 0.35f));
        }

        /// <summary>
        /// Hides every layer by zeroing its alpha while keeping the quads. Layers not yet built are
        /// skipped by SetColor.
        /// </summary>
        internal static void Clear()
        {
            SetColor(_grayMat, Color.clear);
            SetColor(_vignetteMat, Color.clear);
            SetColor(_darkMat, Color.clear);
            SetColor(_tintMat, Color.clear);
        }

        private static void SetColor(Material mat, Color color)
        {
            if (mat != null) mat.color = color;
        }

        private static void Build(Camera cam)
        {
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _cam = cam;
            _root = new GameObject("GalriBex_VisualFX_Overlay");
            _root.transform.SetParent(cam.transform, false);
            _root.transform.localPosition = Vector3.zero;
            _root.transform.localRotation = Quaternion.identity;

            Shader shader = Shader.Find("UI/Default");
            // The always-pass depth test is only requested when UI/Default was found, not for the
            // Sprites/Default fallback.
            bool forceZTest = shader != null;
            if (shader == null) shader = Shader.Find("Sprites/Default");
            if (shader == null)
            {
                MelonLogger.Warning("[VisualFX] No overlay shader found; overlay backend disabled");
                UnityEngine.Object.Destroy(_root);
                _root = null;
                return;
            }

            // Rising render queues make the layers draw in this order, each blending over the one
            // before.
            _grayMat = CreateLayer("Gray", shader, forceZTest, Texture2D.whiteTexture, 4600);
            _vignetteMat = CreateLayer("Vignette", shader, forceZTest, GetVignetteTexture(), 4601);
            _darkMat = CreateLayer("Dark", shader, forceZTest, Texture2D.whiteTexture, 4602);
            _tintMat = CreateLayer("Tint", shader, forceZTest, Texture2D.whiteTexture, 4603);
            MelonLogger.Msg("[VisualFX] Overlay backend built (shader " + shader.name + ")");
        }

        private static Material CreateLayer(string name, Shader shader, bool forceZTest,
            Texture2D texture, int renderQueue)
        {
            Material mat = new Material(shader);
            mat.mainTexture = texture;
            // Starts fully transparent so nothing shows until Apply sets a color.
            mat.color = Color.clear;
            mat.renderQueue = renderQueue;
            if (forceZTest)
            {
                // UnityEngine.Rendering.CompareFunction.Always
                mat.SetInt("unity_GUIZTestMode", 8);
            }

            GameObject quad = new GameObject(name);
            quad.layer = _root.layer;
            quad.transform.SetParent(_root.transform, false);
            quad.transform.localPosition = new Vector3(0f, 0f, QuadDistance);
            quad.transform.localRotation = Quaternion.identity;

            Mesh mesh = new Mesh();
            float h = QuadSize / 2f;
            mesh.vertices = new[]
            {
                new Vector3(-h, -h, 0f), new Vector3(h, -h, 0f),
                new Vector3(-h, h, 0f), new Vector3(h, h, 0f)
            };
            mesh.uv = new[]
            {
                new Vector2(0f, 0f), new Vector2(1f, 0f),
                new Vector2(0f, 1f), new Vector2(1f, 1f)
            };
            // Seen from the camera these triangles wind clockwise, which Unity treats as
            // front-facing.
            mesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };
            mesh.RecalculateNormals();

            quad.AddComponent<MeshFilter>().mesh = mesh;
            MeshRenderer mr = quad.AddComponent<MeshRenderer>();
            mr.material = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return mat;
        }

        /// <summary>
        /// 256x256 white radial alpha gradient: fully transparent inside ~18% of the
        /// half-width, smoothstep to full opacity at ~78%.
        /// </summary>
        private static Texture2D GetVignetteTexture()
        {
            // Built once and cached across scenes. DontUnloadUnusedAsset keeps the texture from
            // being unloaded as unused between rebuilds.
            if (_vignetteTexture != null) return _vignetteTexture;
            const int size = 256;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // Clamp stops the opaque border from wrapping into the opposite edge when it is
            // sampled at the quad's borders.
            tex.wrapMode = TextureWrapMode.Clamp;
            float half = size / 2f;
            // Distances are normalized by 1.05 times the half-width (134.4 texels). The center is
            // fully clear, alpha starts rising about 24 texels out and reaches 1 about 105 texels
            // out, so edge midpoints (0.95) and corners (1.35) are fully opaque.
            float span = half * 1.05f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x - half, dy = y - half;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy) / span;
                    float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((dist - 0.18f) / 0.6f));
                    // White RGB lets the material color alone decide the vignette hue.
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, t));
                }
            }
            tex.Apply();
            _vignetteTexture = tex;
            return tex;
        }
    }
}
