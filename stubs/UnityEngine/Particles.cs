// Stand-in for the engine's particle systems: ParticleSystem with its modules (classes here, so a
// module read from the system and changed changes the system), MinMaxCurve/MinMaxGradient,
// EmitParams and ParticleSystemRenderer. Plain: nothing is simulated; Play/Stop set the playing
// state, Emit counts particles (up to maxParticles) and records the emit parameters, Clear empties.

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10 }
    public enum ParticleSystemNoiseQuality { Low, Medium, High }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemRenderSpace { View, World, Local, Facing, Velocity }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = curveMultiplier = constant; curve = null; }
            public MinMaxCurve(float min, float max) { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { mode = ParticleSystemCurveMode.Curve; constantMin = constantMax = 0f; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new(constant);
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin, colorMax;
            public Gradient gradient;
            public MinMaxGradient(Color color) { mode = ParticleSystemGradientMode.Color; colorMin = colorMax = color; gradient = null; }
            public MinMaxGradient(Color min, Color max) { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; gradient = null; }
            public MinMaxGradient(Gradient gradient) { mode = ParticleSystemGradientMode.Gradient; colorMin = colorMax = Color.white; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new(color);
        }

        public struct Particle
        {
            public Vector3 position, velocity, rotation3D;
            public uint randomSeed;
        }

        public struct EmitParams
        {
            public Particle m_Particle;
            public bool m_RotationSet, m_RandomSeedSet;
            public Vector3 position { get => m_Particle.position; set => m_Particle.position = value; }
            public Vector3 velocity { get => m_Particle.velocity; set => m_Particle.velocity = value; }
            public float startSize { get; set; }
            public float startLifetime { get; set; }
            public Color32 startColor { get; set; }
        }

        public class MainModule
        {
            public bool loop = true, playOnAwake = true;
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation = 0f, gravityModifier = 0f;
            public MinMaxGradient startColor = Color.white;
        }

        public class EmissionModule
        {
            public bool enabled = true;
            public MinMaxCurve rateOverTime = 10f;
        }

        public class ShapeModule
        {
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float angle = 25f, radius = 1f;
        }

        public class SizeOverLifetimeModule { public bool enabled; public MinMaxCurve size = 1f; }
        public class ColorOverLifetimeModule { public bool enabled; public MinMaxGradient color = Color.white; }
        public class RotationOverLifetimeModule { public bool enabled; public MinMaxCurve z = 0f; }

        public class NoiseModule
        {
            public bool enabled;
            public ParticleSystemNoiseQuality quality = ParticleSystemNoiseQuality.High;
            public MinMaxCurve strength = 1f, scrollSpeed = 0f;
            public float frequency = 0.5f;
            public bool damping = true;
        }

        public MainModule main { get; } = new();
        public EmissionModule emission { get; } = new();
        public ShapeModule shape { get; } = new();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new();
        public RotationOverLifetimeModule rotationOverLifetime { get; } = new();
        public NoiseModule noise { get; } = new();

        public bool isPlaying { get; private set; }
        public int particleCount { get; private set; }
        /// <summary>
        /// Not part of Unity's ParticleSystem: the stub records each EmitParams passed to Emit
        /// here, in call order, and empties the list when the system is cleared.
        /// </summary>
        public readonly List<EmitParams> Emitted = new();

        internal override void OnAdded() => gameObject.AddComponent<ParticleSystemRenderer>();

        public void Play() => Play(true);
        /// <summary>
        /// Play only sets isPlaying on each system in this stub, while Unity also starts emission
        /// and simulation, so no particles appear unless Emit is called.
        /// </summary>
        public void Play(bool withChildren) { foreach (var p in Systems(withChildren)) p.isPlaying = true; }
        public void Stop(bool withChildren, ParticleSystemStopBehavior behavior)
        {
            foreach (var p in Systems(withChildren)) { p.isPlaying = false; if (behavior == ParticleSystemStopBehavior.StopEmittingAndClear) p.ClearOwn(); }
        }
        public void Clear(bool withChildren) { foreach (var p in Systems(withChildren)) p.ClearOwn(); }
        void ClearOwn() { particleCount = 0; Emitted.Clear(); }
        /// <summary>
        /// This stub only raises the particle count, capped at main.maxParticles, and ignores
        /// negative counts. Unity spawns particles that then live, move and die, which lowers
        /// particleCount over time; here the count drops only on Clear or a clearing Stop.
        /// </summary>
        public void Emit(int count) => particleCount = Math.Min(main.maxParticles, particleCount + Math.Max(0, count));
        public void Emit(EmitParams emitParams, int count) { Emit(count); Emitted.Add(emitParams); }
        IEnumerable<ParticleSystem> Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public float sortingFudge { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum LightProbeUsage { Off = 0, BlendProbes = 1 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
}
