/*
 * Makes strap and hardware materials by cloning a lit material from one of the gun's renderers. It
 * strips the clone's extra maps and keywords, then binds a generated webbing print and a flat
 * metallic texture. Fabric materials are cached per pattern index, and one metal material is
 * shared. Textures are created lazily and kept across scene loads. When the gun has no usable
 * material, a scene material from MilsimBeacons is used instead. ResetMaterials destroys the
 * cached materials so the next request rebuilds them, while the textures stay.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DalvoRo.Modules.Slings
{
    // Copies a lit material from the gun itself and swaps in a generated webbing print,
    // so the strap shares the weapon's shading.
    internal static class SlingLook
    {
        /// <summary>
        /// Indexed by pattern, with the same length as SlingPatterns.Names.
        /// </summary>
        static readonly Material[] Fabric = new Material[SlingPatterns.Names.Length];
        static readonly Texture2D[] Prints = new Texture2D[SlingPatterns.Names.Length];
        /// <summary>
        /// V coordinates are multiplied by 0.0625, so one full print spans 16 units of the mesh's V
        /// coordinate.
        /// </summary>
        static readonly Vector2 PrintScale = new Vector2(1f, 0.0625f);
        static Material _metal;
        static Texture2D _plain, _masFabric, _masMetal;
        static bool _logged;

        /// <summary>
        /// Removed from the cloned material so the gun's own surface detail does not appear on the
        /// strap.
        /// </summary>
        static readonly string[] ClearedMaps = { "_BumpMap", "_NormalMap", "_DetailMap", "_DetailAlbedoMap", "_DetailNormalMap", "_DetailMask", "_EmissionMap", "_OcclusionMap", "_ParallaxMap", "_HeightMap", "_ThicknessMap", "_CoatMask" };

        static readonly string[] ClearedKeywords = { "_NORMALMAP", "_DETAIL_MULX2", "_DETAIL_SCALED", "_DETAILS_ON", "_EMISSION", "_PARALLAXMAP", "_CLEARCOAT", "_CLEARCOATMAP", "_SPECULAR_SETUP" };

        internal static string[] ColourNames => SlingPatterns.Names;

        internal static Material GetFabric(int colour, UnityEngine.Renderer donor)
        {
            // Out-of-range indices clamp to the first or last pattern.
            colour = Mathf.Clamp(colour, 0, Fabric.Length - 1);
            var existing = Fabric[colour];
            // A cached material whose shader has gone is rebuilt rather than reused.
            if (existing && existing.shader) return existing;
            Textures();
            var albedo = Print(colour);
            // Returns null when the print could not be generated.
            if (!albedo) return null;
            existing = Fabric[colour] = Build("GalriBex sling webbing " + ColourNames[colour], donor, albedo, _masFabric, Color.white, PrintScale);
            // The shader name is logged only for the first fabric built.
            if (existing && !_logged)
            {
                _logged = true;
                MelonLoader.MelonLogger.Msg("[GunSlings] Strap shader: " + existing.shader.name);
            }
            return existing;
        }

        internal static Material GetMetal(UnityEngine.Renderer donor)
        {
            if (_metal && _metal.shader) return _metal;
            Textures();
            _metal = Build("GalriBex sling hardware", donor, _plain, _masMetal, new Color(0.17f, 0.175f, 0.18f, 1f), Vector2.one);
            return _metal;
        }

        /// <summary>
        /// Scans children, including inactive ones, and returns the first enabled renderer whose
        /// sharedMaterial passes Usable. Any exception yields null.
        /// </summary>
        internal static UnityEngine.Renderer Donor(Gun gun)
        {
            if (!gun) return null;
            try
            {
                foreach (var renderer in gun.GetComponentsInChildren<UnityEngine.Renderer>(true))
                {
                    if (!renderer || !renderer.enabled) continue;
                    // Particle, line and trail renderers decorate the weapon but are not its body material.
                    if (renderer.TryCast<ParticleSystemRenderer>() ||
                        renderer.TryCast<LineRenderer>() ||
                        renderer.TryCast<TrailRenderer>()) continue;
                    if (Usable(renderer.sharedMaterial)) return renderer;
                }
            }
            catch { }
            return null;
        }

        static bool Usable(Material m)
        {
            if (!m || !m.shader || !m.shader.isSupported) return false;
            // Unity's AlphaTest queue starts at 2450, so alpha-tested and transparent materials
            // are rejected.
            if (m.renderQueue >= 2450) return false;
            string shader = m.shader.name ?? "";
            // Case-insensitive name filters that exclude special-purpose shaders.
            return shader.IndexOf("Hidden", System.StringComparison.OrdinalIgnoreCase) < 0 &&
                shader.IndexOf("Unlit", System.StringComparison.OrdinalIgnoreCase) < 0 &&
                shader.IndexOf("Transparent", System.StringComparison.OrdinalIgnoreCase) < 0 &&
                shader.IndexOf("Particle", System.StringComparison.OrdinalIgnoreCase) < 0 &&
                shader.IndexOf("Hologram", System.StringComparison.OrdinalIgnoreCase) < 0;
        }

        internal static Texture2D PreviewTexture(int pattern)
        {
            // The bounds check lives here because Print indexes Prints directly.
            if (pattern < 0 || pattern >= Prints.Length) return null;
            return Print(pattern);
        }

        static Texture2D Print(int pattern)
        {
            if (Prints[pattern]) return Prints[pattern];
            try
            {
                var pixels = SlingPatterns.Build(pattern);
                // SetPixels32 needs width × height = 65,536 colours; any mismatch throws, is
                // caught below, and leaves the print null.
                const int width = 64, height = 1024;
                var texture = new Texture2D(width, height, TextureFormat.RGBA32, true) { name = "GalriBex sling print " + ColourNames[pattern] };
                // Copied into an Il2Cpp array for the native SetPixels32 call.
                var colours = new Il2CppStructArray<Color32>(pixels.Length);
                for (int i = 0; i < pixels.Length; i++) colours[i] = pixels[i];
                texture.SetPixels32(colours);
                texture.wrapMode = TextureWrapMode.Repeat;
                texture.filterMode = FilterMode.Trilinear;
                texture.anisoLevel = 8;
                // Builds mipmaps and keeps the texture readable.
                texture.Apply(true, false);
                UnityEngine.Object.DontDestroyOnLoad(texture);
                Prints[pattern] = texture;
                return texture;
            }
            catch (System.Exception e)
            {
                MelonLoader.MelonLogger.Warning("[GunSlings] Strap pattern failed: " + e.Message);
                return null;
            }
        }

        static Material Build(string name, UnityEngine.Renderer donor, Texture2D albedo, Texture2D mas, Color tint, Vector2 scale)
        {
            Material template = null;
            try
            {
                // Takes the first usable entry of sharedMaterials, which may differ from the
                // sharedMaterial Donor checked.
                if (donor)
                    foreach (var m in donor.sharedMaterials)
                        if (Usable(m)) { template = m; break; }
            }
            catch { template = null; }

            if (!template)
            {
                var fallback = Milsim.MilsimBeacons.NewTexturedSceneMaterial(name, albedo, 0.05f, true);
                if (fallback)
                {
                    Tint(fallback, tint);
                    foreach (var key in new[] { "_BaseMap", "_MainTex", "_EmissionMap" })
                        if (fallback.HasProperty(key)) fallback.SetTextureScale(key, scale);
                }
                return fallback;
            }

            // The clone leaves the donor's material untouched.
            var material = new Material(template) { name = name };
            try
            {
                // A weapon may carry detail or parallax bound to another UV transform.
                foreach (var key in ClearedMaps)
                    if (material.HasProperty(key)) material.SetTexture(key, null);
                foreach (var keyword in ClearedKeywords) material.DisableKeyword(keyword);
                foreach (var key in new[] { "_BaseMap", "_MainTex" })
                    if (material.HasProperty(key))
                    {
                        material.SetTexture(key, albedo);
                        material.SetTextureScale(key, scale);
                        material.SetTextureOffset(key, Vector2.zero);
                    }
                material.mainTexture = albedo;
                // Only shaders with this slot receive the metallic texture and its keyword.
                if (material.HasProperty("_MetallicGlossMap"))
                {
                    material.SetTexture("_MetallicGlossMap", mas);
                    material.EnableKeyword("_METALLICSPECGLOSSMAP");
                }
                if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black);
                if (material.HasProperty("_Emission")) material.SetFloat("_Emission", 0f);
                if (material.HasProperty("_DetailsOn")) material.SetFloat("_DetailsOn", 0f);
                if (material.HasProperty("_Normals")) material.SetFloat("_Normals", 0f);
                if (material.HasProperty("_Details")) material.SetFloat("_Details", 0f);
                Tint(material, tint);
            }
            catch (System.Exception e) { MelonLoader.MelonLogger.Warning("[GunSlings] Strap material setup partial: " + e.Message); }
            return material;
        }

        static void Tint(Material m, Color c)
        {
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
        }

        /// <summary>
        /// Creates each flat texture only when it is missing.
        /// </summary>
        static void Textures()
        {
            if (!_plain) _plain = Flat("GalriBex sling plain", new Color(1f, 1f, 1f, 1f));
            // R=0 keeps the weave non-metallic.
            if (!_masFabric) _masFabric = Flat("GalriBex sling MAS fabric", new Color(0.0f, 1.0f, 0.26f, 0.26f), true);
            // R 0.85 makes the hardware strongly metallic.
            if (!_masMetal) _masMetal = Flat("GalriBex sling MAS metal", new Color(0.85f, 1.0f, 0.48f, 0.48f), true);
        }

        /// <summary>
        /// A 4×4 single-colour texture without mipmaps; linear is used for the data textures so
        /// their values are read without sRGB conversion.
        /// </summary>
        static Texture2D Flat(string name, Color c, bool linear = false)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false, linear) { name = name };
            for (int y = 0; y < 4; y++) for (int x = 0; x < 4; x++) t.SetPixel(x, y, c);
            t.Apply(false, false);
            UnityEngine.Object.DontDestroyOnLoad(t);
            return t;
        }

        /// <summary>
        /// Prints and flat textures are kept; only materials are destroyed and rebuilt on the next
        /// request.
        /// </summary>
        internal static void ResetMaterials()
        {
            for (int i = 0; i < Fabric.Length; i++)
            {
                if (Fabric[i]) Object.Destroy(Fabric[i]);
                Fabric[i] = null;
            }
            if (_metal) Object.Destroy(_metal);
            _metal = null;
        }
    }
}
