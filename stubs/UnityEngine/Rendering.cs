// Stand-in for the engine's rendering types: renderers, meshes, materials, shaders, textures,
// cameras, lights, Graphics, SystemInfo and UnityEngine.Rendering enums. Plain: they keep what is
// set on them and record calls. Texture2D keeps its pixels (see Texture.cs). The one drawing is a
// plain stand-in, not a renderer: Camera.Render clears a solid-colour camera's target, and an
// orthographic camera with a target then fills, for each enabled, active renderer on a layer in
// its culling mask, the rectangle its bounds cover in the view, farthest first, in its material's
// colour (opaque) or, without a material, in a grey by height (the lowest top drawn black, the
// highest white). No lighting, no meshes, no textures, no perspective drawing.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Renderers get their bounds from a MeshFilter's mesh, or from a skinned root bone, through
    /// Collider.BoxBounds, and Camera.DrawBounds projects those boxes. Materials declare each
    /// property they are given on their shader. Property ids from PropertyToID map back to names
    /// through NameOf, which is how globals and property blocks are keyed.
    /// </summary>
    public class Renderer : Component
    {
        Material[] _materials = { };
        public bool enabled { get; set; } = true;
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public uint renderingLayerMask { get; set; } = 1;
        public bool forceRenderingOff { get; set; }
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public int sortingLayerID { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }
        public Transform probeAnchor { get; set; }
        public int lightmapIndex { get; set; } = -1;
        public Vector4 lightmapScaleOffset { get; set; } = new(1, 1, 0, 0);
        public int realtimeLightmapIndex { get; set; } = -1;
        public Vector4 realtimeLightmapScaleOffset { get; set; } = new(1, 1, 0, 0);
        /// <summary>
        /// A plain Renderer reports zero-size bounds at its position, unlike Unity, where bounds is
        /// the world box of what it draws.
        /// </summary>
        public virtual Bounds bounds => new(transform.position, Vector3.zero);
        public Material sharedMaterial { get => _materials.Length > 0 ? _materials[0] : null; set => _materials = value == null ? new Material[0] : new[] { value }; }
        public Material material
        {
            get { if (_materials.Length > 0 && _materials[0] != null && !_materials[0].IsInstance) _materials[0] = new Material(_materials[0]) { IsInstance = true }; return sharedMaterial; }
            set => sharedMaterial = value;
        }
        public Il2CppReferenceArray<Material> sharedMaterials { get => new(_materials); set => _materials = value == null ? new Material[0] : value.ToArray(); }
        public Il2CppReferenceArray<Material> materials
        {
            get { for (int i = 0; i < _materials.Length; i++) if (_materials[i] != null && !_materials[i].IsInstance) _materials[i] = new Material(_materials[i]) { IsInstance = true }; return new(_materials); }
            set => sharedMaterials = value;
        }
        MaterialPropertyBlock _block;
        public void SetPropertyBlock(MaterialPropertyBlock block) => _block = block;
        public void GetPropertyBlock(MaterialPropertyBlock block) { if (_block != null) block.CopyFrom(_block); }
    }

    public class MeshRenderer : Renderer
    {
        public override Bounds bounds { get { var m = GetComponent<MeshFilter>()?.sharedMesh; return m != null ? Collider.BoxBounds(transform, m.bounds.center, m.bounds.size) : base.bounds; } }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Il2CppReferenceArray<Transform> bones { get; set; } = new(0);
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        Bounds? _localBounds;
        public Bounds localBounds { get => _localBounds ?? sharedMesh?.bounds ?? default; set => _localBounds = value; }
        public readonly Dictionary<int, float> BlendShapeWeights = new();
        public void SetBlendShapeWeight(int i, float w) => BlendShapeWeights[i] = w;
        /// <summary>
        /// BakeMesh only copies the shared mesh as it is; Unity applies the current bone pose and
        /// blend-shape weights.
        /// </summary>
        public void BakeMesh(Mesh mesh) { if (sharedMesh != null) mesh.CopyFrom(sharedMesh); }
        public override Bounds bounds => Collider.BoxBounds(rootBone ?? transform, localBounds.center, localBounds.size);
    }

    public class LineRenderer : Renderer
    {
        Vector3[] _points = { };
        public int positionCount { get => _points.Length; set => Array.Resize(ref _points, value); }
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public void SetPosition(int i, Vector3 p) => _points[i] = p;
        public void SetPositions(Il2CppStructArray<Vector3> points) { _points = points.ToArray(); }
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public bool emitting { get; set; } = true;
        public bool autodestruct { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float minVertexDistance { get; set; } = 0.1f;
        public int numCapVertices { get; set; }
        public int ClearCount { get; private set; }
        /// <summary>
        /// Clear only counts calls in this stub; in Unity it removes every point of the trail.
        /// </summary>
        public void Clear() => ClearCount++;
    }

    public enum LineAlignment { View, TransformZ }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }
    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Il2CppReferenceArray<Renderer> renderers;
        public LOD(float screenRelativeTransitionHeight, Il2CppReferenceArray<Renderer> renderers) { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers; }
    }

    public class LODGroup : Component
    {
        LOD[] _lods = { };
        public bool enabled { get; set; } = true;
        public LOD[] GetLODs() => (LOD[])_lods.Clone();
        public void SetLODs(LOD[] lods) => _lods = (LOD[])lods.Clone();
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// The getter returns the shared mesh itself, creating one if none is set, unlike Unity,
        /// which first replaces a shared mesh with a copy owned by this filter.
        /// </summary>
        public Mesh mesh { get => sharedMesh ??= new Mesh(); set => sharedMesh = value; }
    }

    public class Mesh : Object
    {
        Vector3[] _vertices = { }, _normals = { };
        Vector2[] _uv = { }, _uv3 = { };
        Vector4[] _tangents = { };
        Color32[] _colors = { };
        readonly List<int[]> _triangles = new() { new int[0] };
        public Mesh() => name = "";
        public Bounds bounds { get; set; }
        /// <summary>
        /// Always readable here; in Unity this depends on the mesh's import setting.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => _vertices.Length;
        public int subMeshCount { get => _triangles.Count; set { while (_triangles.Count < value) _triangles.Add(new int[0]); while (_triangles.Count > Math.Max(1, value)) _triangles.RemoveAt(_triangles.Count - 1); } }
        /// <summary>
        /// No blend shapes are ever reported here, whereas Unity counts those stored on the mesh.
        /// </summary>
        public int blendShapeCount => 0;
        public Il2CppStructArray<Vector3> vertices { get => _vertices; set => _vertices = value.ToArray(); }
        public Il2CppStructArray<Vector3> normals { get => _normals; set => _normals = value.ToArray(); }
        public Il2CppStructArray<Vector2> uv { get => _uv; set => _uv = value.ToArray(); }
        public Il2CppStructArray<Vector2> uv3 { get => _uv3; set => _uv3 = value.ToArray(); }
        public Il2CppStructArray<Vector4> tangents { get => _tangents; set => _tangents = value.ToArray(); }
        public Il2CppStructArray<Color32> colors32 { get => _colors; set => _colors = value.ToArray(); }
        public Il2CppStructArray<int> triangles { get => _triangles.SelectMany(t => t).ToArray(); set { _triangles.Clear(); _triangles.Add(value.ToArray()); } }
        public void SetVertices(Il2CppStructArray<Vector3> v) => vertices = v;
        /// <summary>
        /// Only channel 0 is kept; Unity stores every UV channel, so channel 2 set here never
        /// reaches uv3.
        /// </summary>
        public void SetUVs(int channel, Il2CppStructArray<Vector2> v) { if (channel == 0) uv = v; }
        public void SetColors(Il2CppStructArray<Color32> c) => colors32 = c;
        public void SetTriangles(Il2CppStructArray<int> t, int submesh) { subMeshCount = Math.Max(subMeshCount, submesh + 1); _triangles[submesh] = t.ToArray(); }
        public void SetTriangles(Il2CppStructArray<int> t, int submesh, bool calculateBounds) { SetTriangles(t, submesh); if (calculateBounds) RecalculateBounds(); }
        public Il2CppStructArray<int> GetTriangles(int submesh) => _triangles[submesh];
        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }
        /// <summary>
        /// Normals come out as zero vectors, unlike Unity, which computes them from the triangles.
        /// </summary>
        public void RecalculateNormals() => _normals = new Vector3[_vertices.Length];
        public void MarkDynamic() { }
        internal void CopyFrom(Mesh m)
        {
            _vertices = (Vector3[])m._vertices.Clone(); _normals = (Vector3[])m._normals.Clone(); _uv = (Vector2[])m._uv.Clone();
            _colors = (Color32[])m._colors.Clone(); _triangles.Clear(); _triangles.AddRange(m._triangles); bounds = m.bounds;
        }

        internal static Mesh Primitive(PrimitiveType type) => new()
        {
            name = type.ToString(),
            bounds = type switch
            {
                PrimitiveType.Plane => new Bounds(Vector3.zero, new Vector3(10, 0, 10)),
                PrimitiveType.Quad => new Bounds(Vector3.zero, new Vector3(1, 1, 0)),
                PrimitiveType.Capsule or PrimitiveType.Cylinder => new Bounds(Vector3.zero, new Vector3(1, 2, 1)),
                _ => new Bounds(Vector3.zero, Vector3.one),
            },
        };
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> Known = new();
        static readonly Dictionary<string, int> Ids = new();
        internal readonly List<(string Name, ShaderPropertyType Type)> Properties = new();
        public static Shader Find(string name)
        {
            // An unknown name creates and keeps a new shader here, while Unity's Shader.Find
            // returns null.
            lock (Known) { if (!Known.TryGetValue(name, out var s)) Known[name] = s = new Shader { name = name }; return s; }
        }
        public static int PropertyToID(string name) { lock (Ids) { if (!Ids.TryGetValue(name, out var id)) Ids[name] = id = Ids.Count + 1; return id; } }
        internal static string NameOf(int id) { lock (Ids) return Ids.FirstOrDefault(p => p.Value == id).Key ?? "#" + id; }
        public bool isSupported => true;
        public int GetPropertyCount() => Properties.Count;
        public string GetPropertyName(int i) => Properties[i].Name;
        public ShaderPropertyType GetPropertyType(int i) => Properties[i].Type;
        public int FindPropertyIndex(string name) => Properties.FindIndex(p => p.Name == name);
        /// <summary>
        /// Every property reports the range 0 to 1 here; Unity gives the limits the shader
        /// declares.
        /// </summary>
        public Vector2 GetPropertyRangeLimits(int i) => new(0f, 1f);
        internal void Declare(string name, ShaderPropertyType type) { if (FindPropertyIndex(name) < 0) Properties.Add((name, type)); }

        public static readonly Dictionary<string, object> Globals = new();
        public static void SetGlobalFloat(int id, float v) => Globals[NameOf(id)] = v;
        public static void SetGlobalVector(int id, Vector4 v) => Globals[NameOf(id)] = v;
        public static void SetGlobalVectorArray(int id, Il2CppStructArray<Vector4> v) => Globals[NameOf(id)] = v.ToArray();
        public static void SetGlobalTexture(int id, Texture t) => Globals[NameOf(id)] = t;
    }

    // Every material accepts every property: values set are kept and read back, and the shader
    // learns the property (for GetPropertyCount).
    public class Material : Object
    {
        readonly Dictionary<string, object> _values = new();
        internal readonly HashSet<string> Keywords = new();
        internal bool IsInstance;
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            foreach (var p in source._values) _values[p.Key] = p.Value;
            Keywords.UnionWith(source.Keywords);
        }
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        readonly Dictionary<string, bool> _passes = new();
        /// <summary>
        /// Always -1 in this stub, as if no pass had the name; Unity returns the pass index when it
        /// exists.
        /// </summary>
        public int FindPass(string pass) => -1;
        public void SetShaderPassEnabled(string pass, bool enabled) => _passes[pass] = enabled;
        public bool GetShaderPassEnabled(string pass) => !_passes.TryGetValue(pass, out var e) || e;
        public bool HasProperty(string name) => true;

        void Set(string n, object v, ShaderPropertyType t) { _values[n] = v; shader?.Declare(n, t); }
        T Get<T>(string n, T fallback) => _values.TryGetValue(n, out var v) && v is T t ? t : fallback;
        public void SetColor(string n, Color c) => Set(n, c, ShaderPropertyType.Color);
        public Color GetColor(string n) => Get(n, Color.white);
        public void SetFloat(string n, float v) => Set(n, v, ShaderPropertyType.Float);
        public float GetFloat(string n) => Get(n, 0f);
        public void SetInt(string n, int v) => SetFloat(n, v);
        public void SetVectorArray(string n, Il2CppStructArray<Vector4> v) => Set(n, v.ToArray(), ShaderPropertyType.Vector);
        public void SetTexture(string n, Texture t) => Set(n, t, ShaderPropertyType.Texture);
        public Texture GetTexture(string n) => Get<Texture>(n, null);
        public void SetTextureScale(string n, Vector2 s) => _values[n + "_ST.scale"] = s;
        public void SetTextureOffset(string n, Vector2 o) => _values[n + "_ST.offset"] = o;
        public void EnableKeyword(string k) => Keywords.Add(k);
        public void DisableKeyword(string k) => Keywords.Remove(k);
    }

    public class MaterialPropertyBlock
    {
        public readonly Dictionary<string, object> Values = new();
        public void SetFloat(int id, float v) => Values[Shader.NameOf(id)] = v;
        public void SetVector(int id, Vector4 v) => Values[Shader.NameOf(id)] = v;
        public void SetVectorArray(int id, Il2CppStructArray<Vector4> v) => Values[Shader.NameOf(id)] = v.ToArray();
        internal void CopyFrom(MaterialPropertyBlock b) { Values.Clear(); foreach (var p in b.Values) Values[p.Key] = p.Value; }
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Camera : Behaviour
    {
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float aspect { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = Color.black;
        public RenderTexture targetTexture { get; set; }
        public bool allowMSAA { get; set; }
        public int RenderCount { get; private set; }
        /// <summary>Whether the scene's fog was on for the last render.</summary>
        public bool LastRenderFog { get; private set; }
        public void Render()
        {
            RenderCount++;
            LastRenderFog = RenderSettings.fog;
            var target = targetTexture;
            if (target == null) return;
            if (clearFlags == CameraClearFlags.SolidColor) target.Fill(0, 0, target.W, target.H, backgroundColor);
            if (orthographic) DrawBounds(target);
        }

        // Each renderer's bounds, projected into the orthographic view, as a filled rectangle of
        // the pixels whose centres it covers, farthest first (by its nearest point).
        void DrawBounds(Texture target)
        {
            Quaternion toView = Quaternion.Inverse(transform.rotation);
            float halfHeight = orthographicSize, halfWidth = orthographicSize * aspect;
            var boxes = new List<(int X0, int Y0, int X1, int Y1, float Near, float Top, Material Material)>();
            foreach (var r in Object.FindObjectsOfType<Renderer>())
            {
                if (!r.isVisible || r.forceRenderingOff || (cullingMask & (1 << r.gameObject.layer)) == 0) continue;
                Bounds b = r.bounds;
                Vector3 min = Vector3.one * float.MaxValue, max = Vector3.one * float.MinValue;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 v = toView * (b.center + Vector3.Scale(b.extents, new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1)) - transform.position);
                    min = Vector3.Min(min, v); max = Vector3.Max(max, v);
                }
                if (max.z < nearClipPlane || min.z > farClipPlane) continue;
                int Px(float x, float half, int size) => Math.Clamp((int)MathF.Ceiling((x / half + 1f) * 0.5f * size - 0.5f), 0, size);
                int x0 = Px(min.x, halfWidth, target.W), y0 = Px(min.y, halfHeight, target.H), x1 = Px(max.x, halfWidth, target.W), y1 = Px(max.y, halfHeight, target.H);
                if (x0 < x1 && y0 < y1) boxes.Add((x0, y0, x1, y1, min.z, b.max.y, r.sharedMaterial));
            }
            var plain = boxes.Where(b => !b.Material).Select(b => b.Top).DefaultIfEmpty().ToArray();
            float low = plain.Min(), range = plain.Max() - low;
            foreach (var b in boxes.OrderByDescending(b => b.Near))
            {
                float grey = range > 0f ? (b.Top - low) / range : 0f;
                Color c = b.Material ? b.Material.color : new Color(grey, grey, grey);
                c.a = 1f;
                target.Fill(b.X0, b.Y0, b.X1, b.Y1, c);
            }
        }
    }

    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => (dest ?? RenderTexture.active)?.CopyFrom(source);
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) => (dest ?? RenderTexture.active)?.CopyFrom(source, scale, offset);
        public static void CopyTexture(Texture src, int srcElement, int srcMip, int srcX, int srcY, int srcWidth, int srcHeight, Texture dst, int dstElement, int dstMip, int dstX, int dstY)
        {
            // The element and mip indices are ignored, so only one 2D pixel grid is ever copied.
            for (int y = 0; y < srcHeight; y++)
                for (int x = 0; x < srcWidth; x++)
                {
                    int sx = srcX + x, sy = srcY + y, dx = dstX + x, dy = dstY + y;
                    if (sx < src.W && sy < src.H && dx < dst.W && dy < dst.H && sx >= 0 && sy >= 0 && dx >= 0 && dy >= 0)
                        dst.Set(dy * dst.W + dx, src.Get(sy * src.W + sx));
                }
        }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// These device values are fixed here; Unity reports the actual graphics device and its
        /// limits.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
        public static string graphicsDeviceName => "Null Device";
        public static int maxTextureSize => 16384;
        public static bool supportsAsyncGPUReadback => false;
        public static CopyTextureSupport copyTextureSupport => CopyTextureSupport.None;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
    public enum CullMode { Off, Front, Back }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLES3 = 11, Vulkan = 21 }
    [Flags] public enum CopyTextureSupport { None = 0, Basic = 1, Copy3D = 2, DifferentTypes = 4, TextureToRT = 8, RTToTexture = 16 }
}
