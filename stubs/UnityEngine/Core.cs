// Stand-in for the engine's core services: Time, LayerMask, Application, QualitySettings,
// RenderSettings, animation curves, gradients and the serialization attribute.
//
// Host hooks (public, called by the program that plays the game's part):
//   Time.AdvanceFrame(float dt)      ends the current frame (runs its Destroy calls) and starts the
//                                    next one, dt seconds later (scaled by Time.timeScale).
//   LayerMask.DefineLayer(int, name) names a layer for NameToLayer / LayerToName.
//   SceneManager.LoadScene(name)     replaces the loaded scene (see Objects.cs).

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; } = 1f / 90f;
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; } = 1f / 90f;
        public static float fixedTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 1f / 90f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        public static float timeSinceLevelLoad => time - _levelLoadTime;
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
        static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
        static float _levelLoadTime;

        // Host hook: ends the current frame and starts the next one, dt real seconds later.
        public static void AdvanceFrame(float dt)
        {
            Object.ProcessPendingDestroys();
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
            fixedTime = time;
            frameCount++;
        }

        internal static void MarkLevelLoad() => _levelLoadTime = time;
    }

    public struct LayerMask
    {
        static readonly Dictionary<int, string> Names = new() { [0] = "Default", [1] = "TransparentFX", [2] = "Ignore Raycast", [4] = "Water", [5] = "UI" };
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new() { value = v };
        public static int NameToLayer(string name) => Names.FirstOrDefault(p => p.Value == name, new(-1, null)).Key;
        public static string LayerToName(int layer) => Names.TryGetValue(layer, out var n) ? n : "";

        // Host hook: gives a layer its name (the game's project settings).
        public static void DefineLayer(int layer, string name) => Names[layer] = name;
    }

    public enum RuntimePlatform { WindowsPlayer = 2, Android = 11 }

    public static class Application
    {
        public static bool isPlaying => true;
        public static string version => "1.0";
        public static string unityVersion => "2022.3";
        public static RuntimePlatform platform => OperatingSystem.IsAndroid() ? RuntimePlatform.Android : RuntimePlatform.WindowsPlayer;
        // Host hook: the start puts the game's data folder under its own root.
        public static string persistentDataPath { get; set; } = Path.Combine(Path.GetTempPath(), "persistent");
    }

    public static class QualitySettings
    {
        public static int antiAliasing { get; set; }
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static Color ambientLight { get; set; } = new(0.2f, 0.2f, 0.2f, 1f);
    }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = outTangent = 0f; }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    // Curves and gradients keep their keys; nothing in the mod evaluates them.
    public class AnimationCurve
    {
        readonly List<Keyframe> _keys = new();
        public AnimationCurve() { }
        public AnimationCurve(params Keyframe[] keys) { _keys.AddRange(keys); _keys.Sort((a, b) => a.time.CompareTo(b.time)); }
        public static AnimationCurve Linear(float t0, float v0, float t1, float v1)
        {
            float s = t1 != t0 ? (v1 - v0) / (t1 - t0) : 0f;
            return new AnimationCurve(new Keyframe(t0, v0, 0f, s), new Keyframe(t1, v1, s, 0f));
        }
        public int AddKey(float time, float value)
        {
            int i = _keys.FindIndex(k => k.time > time);
            if (i < 0) i = _keys.Count;
            _keys.Insert(i, new Keyframe(time, value));
            return i;
        }
    }

    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color color, float time) { this.color = color; this.time = time; } }
    public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }

    public class Gradient
    {
        GradientColorKey[] _colors = { new(Color.white, 0f), new(Color.white, 1f) };
        GradientAlphaKey[] _alphas = { new(1f, 0f), new(1f, 1f) };
        public void SetKeys(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<GradientColorKey> colors, Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<GradientAlphaKey> alphas)
        {
            _colors = colors.OrderBy(k => k.time).ToArray(); _alphas = alphas.OrderBy(k => k.time).ToArray();
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }
}
