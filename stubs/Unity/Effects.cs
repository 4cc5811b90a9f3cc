// Stand-in for Unity's particle systems (the system, its renderer, its modules as struct
// wrappers that write into the system, min-max curves and gradients, animation curves), the
// post-processing stacks' types and the ambient-occlusion image effect the plug-ins look at.
// Particles are kept and moved by Emit and Simulate; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// ParticleSystem keeps its settings in internal data fields, and each module property returns
    /// a new struct that holds only a reference to the system, so a module's setters write straight
    /// into the system without being assigned back. Emit appends particles to a growing array
    /// capped by the main module's maxParticles. Simulate then ages, moves and compacts them, and
    /// GetParticles copies them out. ParticleSystemRenderer.BakeMesh turns that copy into
    /// camera-facing quads. The post-processing models and the occlusion effect only hold settings
    /// with fixed defaults.
    /// </summary>
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, SingleSidedEdge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19, SpriteRenderer = 20 }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemSortMode { None, Distance, OldestInFront, YoungestInFront, Depth }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = outTangent = 0f; }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    /// <summary>A curve through keys; evaluated piecewise linearly between them.</summary>
    public class AnimationCurve
    {
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys ?? Array.Empty<Keyframe>(); }
        public Keyframe[] keys { get; set; }
        public int length => keys.Length;
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float slope = timeEnd == timeStart ? 0f : (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }
        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => Linear(timeStart, value, timeEnd, value);
        /// <summary>
        /// Keyframe tangents are ignored here, unlike Unity, which interpolates between keys with
        /// them. Curves built by Linear or Constant give the same values either way, but keys with
        /// other tangents do not.
        /// </summary>
        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (time <= keys[i].time)
                {
                    Keyframe a = keys[i - 1], b = keys[i];
                    return a.value + (b.value - a.value) * (time - a.time) / (b.time - a.time);
                }
            return keys[^1].value;
        }
    }

    public sealed class ParticleSystem : Component
    {
        public ParticleSystem()
        {
            // A particle system always comes with its renderer.
            if (gameObject != null && gameObject.GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
        }

        internal MainData Main = new();
        internal EmissionData EmissionState = new();
        internal ShapeData ShapeState = new();
        internal VelocityData Velocity;
        internal bool CollisionOn, SubEmittersOn, TriggerOn, LightsOn, NoiseOn, ColorOn, SizeOn, RotationOn;
        internal int SubEmitterCount;
        internal float NoiseFrequency = 0.5f, NoiseScrollSpeed, NoiseStrength = 1f;
        internal MinMaxGradient LifetimeColor = Color.white;
        internal MinMaxCurve LifetimeSize = new(1f, AnimationCurve.Linear(0f, 0f, 1f, 1f)), RotationZ = new(0.7853982f);
        Particle[] _particles = Array.Empty<Particle>();
        int _count;

        public MainModule main => new(this);
        public EmissionModule emission => new(this);
        public ShapeModule shape => new(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new(this);
        public CollisionModule collision => new(this);
        public SubEmittersModule subEmitters => new(this);
        public TriggerModule trigger => new(this);
        public LightsModule lights => new(this);
        public NoiseModule noise => new(this);
        public ColorOverLifetimeModule colorOverLifetime => new(this);
        public SizeOverLifetimeModule sizeOverLifetime => new(this);
        public RotationOverLifetimeModule rotationOverLifetime => new(this);

        public int particleCount => _count;
        public float time { get; set; }

        IEnumerable<ParticleSystem> WithChildren(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        /// <summary>Nothing emits on its own in the stand-in: playing changes nothing; stopping may clear.</summary>
        public void Play(bool withChildren = true) { }
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
                foreach (ParticleSystem s in WithChildren(withChildren)) { s._count = 0; s.time = 0f; }
        }

        public void Emit(int count)
        {
            // Every particle here starts at rest, with the maximum start size, the maximum start
            // lifetime and the main start colour. Unity instead places particles by the shape
            // module and gives them start speed and random values between min and max.
            for (int i = 0; i < count; i++)
                Add(new Particle
                {
                    position = Main.simulationSpace == ParticleSystemSimulationSpace.World ? transform.position : Vector3.zero,
                    startSize = Main.startSize.constantMax, startLifetime = Main.startLifetime.constantMax,
                    remainingLifetime = Main.startLifetime.constantMax, startColor = Main.startColor.color,
                });
        }
        public void Emit(EmitParams emitParams, int count)
        {
            for (int i = 0; i < count; i++)
            {
                float life = emitParams.StartLifetime ?? Main.startLifetime.constantMax;
                // Position and velocity always come from emitParams, so unset ones are zero here.
                // Unity falls back to the shape module and start speed for fields that are not
                // set.
                Add(new Particle
                {
                    position = emitParams.position, velocity = emitParams.velocity, rotation = emitParams.rotation,
                    startSize = emitParams.StartSize ?? Main.startSize.constantMax, startLifetime = life, remainingLifetime = life,
                    startColor = emitParams.StartColor ?? (Color32)Main.startColor.color,
                });
            }
        }
        void Add(Particle p)
        {
            if (_count >= Main.maxParticles) return;
            if (_count == _particles.Length) Array.Resize(ref _particles, Math.Max(16, _count * 2));
            _particles[_count++] = p;
        }

        /// <summary>Ages the particles by t seconds and moves them by their velocity; expired ones go.</summary>
        public void Simulate(float t, bool withChildren = true, bool restart = true, bool fixedTimeStep = true)
        {
            foreach (ParticleSystem s in WithChildren(withChildren))
            {
                // Restarting only clears here and emits nothing afterwards, unlike Unity, which
                // replays emission from the start of the simulation.
                if (restart) { s._count = 0; s.time = 0f; }
                int kept = 0;
                for (int i = 0; i < s._count; i++)
                {
                    Particle p = s._particles[i];
                    p.remainingLifetime -= t;
                    // Motion is velocity alone here, with no gravity, noise or over-lifetime
                    // modules applied as they are in Unity.
                    p.position += p.velocity * t;
                    if (p.remainingLifetime > 0f) s._particles[kept++] = p;
                }
                s._count = kept;
                s.time += t;
            }
        }

        public int GetParticles(Particle[] particles) => GetParticles(particles, particles.Length);
        public int GetParticles(Particle[] particles, int size)
        {
            int n = Math.Min(Math.Min(size, particles.Length), _count);
            Array.Copy(_particles, particles, n);
            return n;
        }
        public void SetParticles(Particle[] particles) => SetParticles(particles, particles.Length);
        public void SetParticles(Particle[] particles, int size)
        {
            _count = Math.Min(Math.Min(size, particles.Length), Main.maxParticles);
            _particles = new Particle[Math.Max(_count, 16)];
            Array.Copy(particles, _particles, _count);
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float rotation { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
            public float startLifetime { get; set; }
            public float remainingLifetime { get; set; }
        }

        public struct EmitParams
        {
            internal float? StartSize, StartLifetime;
            internal Color32? StartColor;
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float rotation { get; set; }
            public float startSize { get => StartSize ?? 0f; set => StartSize = value; }
            public float startLifetime { get => StartLifetime ?? 0f; set => StartLifetime = value; }
            public Color32 startColor { get => StartColor ?? default; set => StartColor = value; }
        }

        public struct Burst
        {
            public float time { get; set; }
            public MinMaxCurve count { get; set; }
            public Burst(float time, short count) { this.time = time; this.count = count; }
        }

        /// <summary>A constant, two constants, or a multiplier times one or two curves; constant and constantMax are the multiplier.</summary>
        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; curveMultiplier = constant; constantMin = 0f; curveMin = curveMax = null; }
            public MinMaxCurve(float min, float max) { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; curveMultiplier = max; curveMin = curveMax = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; curveMax = curve; curveMin = null; constantMin = 0f; }
            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) { mode = ParticleSystemCurveMode.TwoCurves; curveMultiplier = multiplier; curveMin = min; curveMax = max; constantMin = 0f; }
            public ParticleSystemCurveMode mode { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curveMin { get; set; }
            public AnimationCurve curveMax { get; set; }
            public AnimationCurve curve { get => curveMax; set => curveMax = value; }
            public float constantMin { get; set; }
            public float constantMax { get => curveMultiplier; set => curveMultiplier = value; }
            public float constant { get => curveMultiplier; set => curveMultiplier = value; }
            public float Evaluate(float time, float lerpFactor = 1f) => mode switch
            {
                ParticleSystemCurveMode.Constant => constant,
                ParticleSystemCurveMode.TwoConstants => constantMin + (constantMax - constantMin) * lerpFactor,
                ParticleSystemCurveMode.Curve => curveMultiplier * (curveMax?.Evaluate(time) ?? 0f),
                _ => curveMultiplier * ((curveMin?.Evaluate(time) ?? 0f) * (1f - lerpFactor) + (curveMax?.Evaluate(time) ?? 0f) * lerpFactor),
            };
            public static implicit operator MinMaxCurve(float constant) => new(constant);
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
            public ParticleSystemGradientMode mode { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Color color { get => colorMax; set => colorMax = value; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }
            public static implicit operator MinMaxGradient(Color color) => new(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new(gradient);
        }

        internal struct MainData
        {
            public MainData() { }
            public float duration = 5f, gravityModifierMultiplier;
            public bool loop = true, prewarm, playOnAwake = true;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation = 0f;
            public MinMaxGradient startColor = Color.white;
            public ParticleSystemSimulationSpace simulationSpace;
            public Transform customSimulationSpace;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public int maxParticles = 1000;
        }

        public readonly struct MainModule
        {
            readonly ParticleSystem _s;
            internal MainModule(ParticleSystem s) => _s = s;
            public float duration { get => _s.Main.duration; set => _s.Main.duration = value; }
            public bool loop { get => _s.Main.loop; set => _s.Main.loop = value; }
            public bool prewarm { get => _s.Main.prewarm; set => _s.Main.prewarm = value; }
            public bool playOnAwake { get => _s.Main.playOnAwake; set => _s.Main.playOnAwake = value; }
            public MinMaxCurve startLifetime { get => _s.Main.startLifetime; set => _s.Main.startLifetime = value; }
            public MinMaxCurve startSpeed { get => _s.Main.startSpeed; set => _s.Main.startSpeed = value; }
            public float startSpeedMultiplier { get => _s.Main.startSpeed.curveMultiplier; set => _s.Main.startSpeed.curveMultiplier = value; }
            public MinMaxCurve startSize { get => _s.Main.startSize; set => _s.Main.startSize = value; }
            public float startSizeMultiplier { get => _s.Main.startSize.curveMultiplier; set => _s.Main.startSize.curveMultiplier = value; }
            public MinMaxCurve startRotation { get => _s.Main.startRotation; set => _s.Main.startRotation = value; }
            public MinMaxGradient startColor { get => _s.Main.startColor; set => _s.Main.startColor = value; }
            public float gravityModifierMultiplier { get => _s.Main.gravityModifierMultiplier; set => _s.Main.gravityModifierMultiplier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => _s.Main.simulationSpace; set => _s.Main.simulationSpace = value; }
            public Transform customSimulationSpace { get => _s.Main.customSimulationSpace; set => _s.Main.customSimulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => _s.Main.scalingMode; set => _s.Main.scalingMode = value; }
            public int maxParticles { get => _s.Main.maxParticles; set => _s.Main.maxParticles = value; }
        }

        internal struct EmissionData
        {
            public EmissionData() { }
            public bool enabled = true;
            public MinMaxCurve rateOverTime = 10f;
            public Burst[] bursts = Array.Empty<Burst>();
        }

        public readonly struct EmissionModule
        {
            readonly ParticleSystem _s;
            internal EmissionModule(ParticleSystem s) => _s = s;
            public bool enabled { get => _s.EmissionState.enabled; set => _s.EmissionState.enabled = value; }
            public float rateOverTimeMultiplier { get => _s.EmissionState.rateOverTime.curveMultiplier; set => _s.EmissionState.rateOverTime.curveMultiplier = value; }
            public void SetBursts(Burst[] bursts) => _s.EmissionState.bursts = (Burst[])bursts.Clone();
        }

        internal struct ShapeData
        {
            public ShapeData() { }
            public bool enabled = true, alignToDirection;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public Vector3 position, rotation, scale = Vector3.one;
            public float radius = 1f, randomDirectionAmount, sphericalDirectionAmount;
        }

        public readonly struct ShapeModule
        {
            readonly ParticleSystem _s;
            internal ShapeModule(ParticleSystem s) => _s = s;
            public bool enabled { get => _s.ShapeState.enabled; set => _s.ShapeState.enabled = value; }
            public ParticleSystemShapeType shapeType { get => _s.ShapeState.shapeType; set => _s.ShapeState.shapeType = value; }
            public Vector3 position { get => _s.ShapeState.position; set => _s.ShapeState.position = value; }
            public Vector3 rotation { get => _s.ShapeState.rotation; set => _s.ShapeState.rotation = value; }
            public Vector3 scale { get => _s.ShapeState.scale; set => _s.ShapeState.scale = value; }
            public float radius { get => _s.ShapeState.radius; set => _s.ShapeState.radius = value; }
            public float randomDirectionAmount { get => _s.ShapeState.randomDirectionAmount; set => _s.ShapeState.randomDirectionAmount = value; }
            public float sphericalDirectionAmount { get => _s.ShapeState.sphericalDirectionAmount; set => _s.ShapeState.sphericalDirectionAmount = value; }
            public bool alignToDirection { get => _s.ShapeState.alignToDirection; set => _s.ShapeState.alignToDirection = value; }
        }

        internal struct VelocityData
        {
            public bool enabled;
            public ParticleSystemSimulationSpace space;
            public MinMaxCurve x, y, z;
        }

        public readonly struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem _s;
            internal VelocityOverLifetimeModule(ParticleSystem s) => _s = s;
            public bool enabled { get => _s.Velocity.enabled; set => _s.Velocity.enabled = value; }
            public ParticleSystemSimulationSpace space { get => _s.Velocity.space; set => _s.Velocity.space = value; }
            public MinMaxCurve x { get => _s.Velocity.x; set => _s.Velocity.x = value; }
            public MinMaxCurve y { get => _s.Velocity.y; set => _s.Velocity.y = value; }
            public MinMaxCurve z { get => _s.Velocity.z; set => _s.Velocity.z = value; }
        }

        public readonly struct CollisionModule
        {
            readonly ParticleSystem _s;
            internal CollisionModule(ParticleSystem s) => _s = s;
            public bool enabled { get => _s.CollisionOn; set => _s.CollisionOn = value; }
        }

        public readonly struct SubEmittersModule
        {
            readonly ParticleSystem _s;
            internal SubEmittersModule(ParticleSystem s) => _s = s;
            public bool enabled { get => _s.SubEmittersOn; set => _s.SubEmittersOn = value; }
            public int subEmittersCount => _s.SubEmitterCount;
        }

        public readonly struct TriggerModule
        {
            readonly ParticleSystem _s;
            internal TriggerModule(ParticleSystem s) => _s = s;
            public bool enabled { get => _s.TriggerOn; set => _s.TriggerOn = value; }
        }

        public readonly struct LightsModule
        {
            readonly ParticleSystem _s;
            internal LightsModule(ParticleSystem s) => _s = s;
            public bool enabled { get => _s.LightsOn; set => _s.LightsOn = value; }
        }

        public readonly struct NoiseModule
        {
            readonly ParticleSystem _s;
            internal NoiseModule(ParticleSystem s) => _s = s;
            public bool enabled { get => _s.NoiseOn; set => _s.NoiseOn = value; }
            public float frequency { get => _s.NoiseFrequency; set => _s.NoiseFrequency = value; }
            public float scrollSpeed { get => _s.NoiseScrollSpeed; set => _s.NoiseScrollSpeed = value; }
            /// <summary>
            /// Only the constant is kept, so a curve assigned here comes back as a plain constant,
            /// unlike Unity, which keeps the whole curve.
            /// </summary>
            public MinMaxCurve strength { get => _s.NoiseStrength; set => _s.NoiseStrength = value.constantMax; }
        }

        public readonly struct ColorOverLifetimeModule
        {
            readonly ParticleSystem _s;
            internal ColorOverLifetimeModule(ParticleSystem s) => _s = s;
            public bool enabled { get => _s.ColorOn; set => _s.ColorOn = value; }
            public MinMaxGradient color { get => _s.LifetimeColor; set => _s.LifetimeColor = value; }
        }

        public readonly struct SizeOverLifetimeModule
        {
            readonly ParticleSystem _s;
            internal SizeOverLifetimeModule(ParticleSystem s) => _s = s;
            public bool enabled { get => _s.SizeOn; set => _s.SizeOn = value; }
            public MinMaxCurve size { get => _s.LifetimeSize; set => _s.LifetimeSize = value; }
            public float sizeMultiplier { get => _s.LifetimeSize.curveMultiplier; set => _s.LifetimeSize.curveMultiplier = value; }
        }

        public readonly struct RotationOverLifetimeModule
        {
            readonly ParticleSystem _s;
            internal RotationOverLifetimeModule(ParticleSystem s) => _s = s;
            public bool enabled { get => _s.RotationOn; set => _s.RotationOn = value; }
            public MinMaxCurve z { get => _s.RotationZ; set => _s.RotationZ = value; }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
        public Mesh mesh { get; set; }

        /// <summary>One quad per live particle, at its position in simulation space, facing the camera.</summary>
        public void BakeMesh(Mesh mesh, Camera camera, bool useTransform = false)
        {
            // renderMode, useTransform, particle rotation and the over-lifetime modules are
            // ignored, and each quad takes only start size and start colour. Unity's baked mesh
            // follows the renderer's settings instead.
            ParticleSystem system = GetComponent<ParticleSystem>();
            var particles = new ParticleSystem.Particle[system != null ? system.particleCount : 0];
            int count = system != null ? system.GetParticles(particles) : 0;
            Vector3 right = camera.transform.right, up = camera.transform.up;
            var vertices = new Vector3[count * 4];
            var uvs = new Vector2[count * 4];
            var colors = new Color[count * 4];
            var triangles = new int[count * 6];
            for (int i = 0; i < count; i++)
            {
                ParticleSystem.Particle p = particles[i];
                Vector3 r = right * (p.startSize * 0.5f), u = up * (p.startSize * 0.5f);
                vertices[i * 4] = p.position - r - u; vertices[i * 4 + 1] = p.position + r - u;
                vertices[i * 4 + 2] = p.position + r + u; vertices[i * 4 + 3] = p.position - r + u;
                uvs[i * 4] = new Vector2(0f, 0f); uvs[i * 4 + 1] = new Vector2(1f, 0f); uvs[i * 4 + 2] = new Vector2(1f, 1f); uvs[i * 4 + 3] = new Vector2(0f, 1f);
                for (int c = 0; c < 4; c++) colors[i * 4 + c] = p.startColor;
                int[] quad = { 0, 2, 1, 0, 3, 2 };
                for (int t = 0; t < 6; t++) triangles[i * 6 + t] = i * 4 + quad[t];
            }
            mesh.Clear();
            mesh.vertices = vertices;
            mesh.uv = uvs;
            mesh.colors = colors;
            mesh.triangles = triangles;
            mesh.RecalculateBounds();
        }
    }
}

namespace UnityEngine.PostProcessing
{
    /// <summary>A post-processing effect's settings holder: switched on or off, with its settings.</summary>
    [Serializable]
    public abstract class PostProcessingModel
    {
        public bool enabled { get; set; }
    }

    [Serializable]
    public class FogModel : PostProcessingModel
    {
        [Serializable]
        public struct Settings
        {
            public bool excludeSkybox;
        }
        public Settings settings { get; set; } = new() { excludeSkybox = true };
    }

    [Serializable]
    public class AmbientOcclusionModel : PostProcessingModel
    {
        public enum SampleCount { Lowest = 3, Low = 6, Medium = 10, High = 16 }
        [Serializable]
        public struct Settings
        {
            public float intensity, radius;
            public SampleCount sampleCount;
            public bool downsampling, ambientOnly;
        }
        public Settings settings { get; set; } = new() { intensity = 1f, radius = 0.3f, sampleCount = SampleCount.Medium, downsampling = true, ambientOnly = true };
    }

    public class PostProcessingProfile : ScriptableObject
    {
        public FogModel fog = new();
        public AmbientOcclusionModel ambientOcclusion = new();
    }

    public class PostProcessingBehaviour : MonoBehaviour
    {
        public PostProcessingProfile profile;
    }
}

namespace UnityEngine.Rendering.PostProcessing
{
    /// <summary>The newer post-processing stack's camera layer; the plug-in only names the namespace.</summary>
    public sealed class PostProcessLayer : MonoBehaviour { }
}

/// <summary>The screen-space ambient-occlusion image effect (a third-party camera effect), in the global namespace.</summary>
public class AmplifyOcclusionEffect : UnityEngine.MonoBehaviour
{
    public enum ApplicationMethod { PostEffect, Deferred, Debug }
    public enum SampleCountLevel { Low, Medium, High, VeryHigh }
    public ApplicationMethod ApplyMethod = ApplicationMethod.PostEffect;
    public SampleCountLevel SampleCount = SampleCountLevel.Medium;
    public float Intensity = 1f, Radius = 2f, PowerExponent = 1.8f;
    public bool Downsample = true, BlurEnabled = true, FilterEnabled = true;
    void Update() { }
}
