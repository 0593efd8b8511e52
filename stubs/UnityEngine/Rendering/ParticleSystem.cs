// Stand-in for the Unity engine (UnityEngine.dll): ParticleSystem, its modules and renderer. Settings are kept as set and no
// particle is simulated; a finished system whose stop action is Destroy destroys its GameObject when its last particle would die.
using System;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear,
        StopEmitting
    }

    public enum ParticleSystemSimulationSpace
    {
        Local,
        World,
        Custom
    }

    public enum ParticleSystemStopAction
    {
        None,
        Disable,
        Destroy,
        Callback
    }

    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Hemisphere = 2,
        Cone = 4,
        Box = 5,
        Circle = 10,
        Edge = 12
    }

    public enum ParticleSystemNoiseQuality
    {
        Low,
        Medium,
        High
    }

    public enum ParticleSystemRenderMode
    {
        Billboard,
        Stretch,
        HorizontalBillboard,
        VerticalBillboard,
        Mesh,
        None
    }

    public enum ParticleSystemCurveMode
    {
        Constant,
        Curve,
        TwoCurves,
        TwoConstants
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        readonly MainData m_Main = new MainData();
        readonly EmissionData m_Emission = new EmissionData();
        readonly ShapeData m_Shape = new ShapeData();
        readonly VelocityData m_Velocity = new VelocityData();
        readonly NoiseData m_Noise = new NoiseData();
        readonly ColorData m_Color = new ColorData();
        readonly SizeData m_Size = new SizeData();

        /// <summary>A new system plays at once, its main module's playOnAwake being on.</summary>
        public bool isPlaying { get; private set; } = true;

        public MainModule main => new MainModule(m_Main);
        public EmissionModule emission => new EmissionModule(m_Emission);
        public ShapeModule shape => new ShapeModule(m_Shape);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(m_Velocity);
        public NoiseModule noise => new NoiseModule(m_Noise);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(m_Color);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(m_Size);

        /// <summary>A system that does not loop ends after its duration, and its last particles a lifetime later.</summary>
        public void Play()
        {
            isPlaying = true;
            // Only the Destroy stop action is acted on here; Disable and Callback do nothing,
            // where Unity deactivates the GameObject or calls OnParticleSystemStopped when the
            // system finishes.
            if (!m_Main.loop && m_Main.stopAction == ParticleSystemStopAction.Destroy)
            {
                // The delay is the longest any particle could live, not when the last one really
                // dies: with duration 5 and a start lifetime between 2 and 3, the object goes
                // after 8 seconds even if nothing was emitted, while Unity waits only for the
                // particles actually alive.
                Destroy(gameObject, m_Main.duration + m_Main.startLifetime.Longest);
            }
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            // withChildren is ignored, so child systems keep playing here; Unity stops them too
            // when it is true.
            bool wasPlaying = isPlaying;
            isPlaying = false;
            if (wasPlaying && m_Main.stopAction == ParticleSystemStopAction.Destroy)
            {
                Destroy(gameObject, stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear ? 0f : m_Main.startLifetime.Longest);
            }
        }

        /// <summary>No particle is alive here, so there is nothing to clear.</summary>
        public void Clear()
        {
        }

        internal sealed class MainData
        {
            public bool loop = true;
            public float duration = 5f;
            /// <summary>
            /// Turning playOnAwake off does not change isPlaying, which starts true here; in Unity
            /// such a system is not playing until Play is called.
            /// </summary>
            public bool playOnAwake = true;
            public MinMaxCurve startLifetime = 5f;
            public MinMaxCurve startSpeed = 5f;
            public MinMaxCurve startSize = 1f;
            public MinMaxGradient startColor = Color.white;
            public MinMaxCurve startRotation = 0f;
            public MinMaxCurve gravityModifier = 0f;
            public ParticleSystemSimulationSpace simulationSpace;
            public int maxParticles = 1000;
            public ParticleSystemStopAction stopAction;
        }

        internal sealed class EmissionData
        {
            public bool enabled = true;
            public MinMaxCurve rateOverTime = 10f;
            public MinMaxCurve rateOverDistance = 0f;
            public Burst[] bursts = new Burst[0];
        }

        internal sealed class ShapeData
        {
            public bool enabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1f;
            public float angle = 25f;
            public float radiusThickness = 1f;
        }

        internal sealed class VelocityData
        {
            public bool enabled;
            public ParticleSystemSimulationSpace space;
            public MinMaxCurve x = 0f;
            public MinMaxCurve y = 0f;
            public MinMaxCurve z = 0f;
            public MinMaxCurve orbitalY = 0f;
        }

        internal sealed class NoiseData
        {
            public bool enabled;
            public MinMaxCurve strength = 1f;
            public float frequency = 0.5f;
            public ParticleSystemNoiseQuality quality = ParticleSystemNoiseQuality.High;
        }

        internal sealed class ColorData
        {
            public bool enabled;
            public MinMaxGradient color = Color.white;
        }

        internal sealed class SizeData
        {
            public bool enabled;
            public MinMaxCurve size = 1f;
        }

        /// <summary>Like Unity's modules, a copy of the struct still sets its system.</summary>
        public struct MainModule
        {
            readonly MainData m;

            internal MainModule(MainData data) => m = data;

            public bool loop { get => m.loop; set => m.loop = value; }
            public float duration { get => m.duration; set => m.duration = value; }
            public bool playOnAwake { get => m.playOnAwake; set => m.playOnAwake = value; }
            public MinMaxCurve startLifetime { get => m.startLifetime; set => m.startLifetime = value; }
            public MinMaxCurve startSpeed { get => m.startSpeed; set => m.startSpeed = value; }
            public MinMaxCurve startSize { get => m.startSize; set => m.startSize = value; }
            public MinMaxGradient startColor { get => m.startColor; set => m.startColor = value; }
            public MinMaxCurve startRotation { get => m.startRotation; set => m.startRotation = value; }
            public MinMaxCurve gravityModifier { get => m.gravityModifier; set => m.gravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => m.simulationSpace; set => m.simulationSpace = value; }
            public int maxParticles { get => m.maxParticles; set => m.maxParticles = value; }
            public ParticleSystemStopAction stopAction { get => m.stopAction; set => m.stopAction = value; }
        }

        public struct EmissionModule
        {
            readonly EmissionData m;

            internal EmissionModule(EmissionData data) => m = data;

            public bool enabled { get => m.enabled; set => m.enabled = value; }
            public MinMaxCurve rateOverTime { get => m.rateOverTime; set => m.rateOverTime = value; }
            public MinMaxCurve rateOverDistance { get => m.rateOverDistance; set => m.rateOverDistance = value; }
            public void SetBursts(Burst[] bursts) => m.bursts = (Burst[])bursts.Clone();
        }

        public struct ShapeModule
        {
            readonly ShapeData m;

            internal ShapeModule(ShapeData data) => m = data;

            public bool enabled { get => m.enabled; set => m.enabled = value; }
            public ParticleSystemShapeType shapeType { get => m.shapeType; set => m.shapeType = value; }
            public float radius { get => m.radius; set => m.radius = value; }
            public float angle { get => m.angle; set => m.angle = value; }
            public float radiusThickness { get => m.radiusThickness; set => m.radiusThickness = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly VelocityData m;

            internal VelocityOverLifetimeModule(VelocityData data) => m = data;

            public bool enabled { get => m.enabled; set => m.enabled = value; }
            public ParticleSystemSimulationSpace space { get => m.space; set => m.space = value; }
            public MinMaxCurve x { get => m.x; set => m.x = value; }
            public MinMaxCurve y { get => m.y; set => m.y = value; }
            public MinMaxCurve z { get => m.z; set => m.z = value; }
            public MinMaxCurve orbitalY { get => m.orbitalY; set => m.orbitalY = value; }
        }

        public struct NoiseModule
        {
            readonly NoiseData m;

            internal NoiseModule(NoiseData data) => m = data;

            public bool enabled { get => m.enabled; set => m.enabled = value; }
            public MinMaxCurve strength { get => m.strength; set => m.strength = value; }
            public float frequency { get => m.frequency; set => m.frequency = value; }
            public ParticleSystemNoiseQuality quality { get => m.quality; set => m.quality = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ColorData m;

            internal ColorOverLifetimeModule(ColorData data) => m = data;

            public bool enabled { get => m.enabled; set => m.enabled = value; }
            public MinMaxGradient color { get => m.color; set => m.color = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly SizeData m;

            internal SizeOverLifetimeModule(SizeData data) => m = data;

            public bool enabled { get => m.enabled; set => m.enabled = value; }
            public MinMaxCurve size { get => m.size; set => m.size = value; }
        }

        public struct Burst
        {
            public Burst(float time, short count)
            {
                this.time = time;
                this.count = count;
            }

            public float time { get; set; }
            public MinMaxCurve count { get; set; }
        }

        /// <summary>A value: one constant, two constants (a random pick between them) or a curve times a multiplier.</summary>
        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant)
            {
                mode = ParticleSystemCurveMode.Constant;
                constantMin = 0f;
                constantMax = constant;
                curve = null;
                curveMultiplier = 0f;
            }

            public MinMaxCurve(float min, float max)
            {
                mode = ParticleSystemCurveMode.TwoConstants;
                constantMin = min;
                constantMax = max;
                curve = null;
                curveMultiplier = 0f;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                mode = ParticleSystemCurveMode.Curve;
                constantMin = 0f;
                constantMax = 0f;
                this.curve = curve;
                curveMultiplier = multiplier;
            }

            public ParticleSystemCurveMode mode { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public AnimationCurve curve { get; set; }
            public float curveMultiplier { get; set; }

            /// <summary>The largest value it can give (the curve's highest key for a curve).</summary>
            internal float Longest
            {
                get
                {
                    if (mode != ParticleSystemCurveMode.Curve && mode != ParticleSystemCurveMode.TwoCurves)
                    {
                        return Math.Max(constantMin, constantMax);
                    }
                    float highest = 0f;
                    foreach (Keyframe key in curve?.keys ?? new Keyframe[0])
                    {
                        highest = Math.Max(highest, key.value);
                    }
                    return highest * curveMultiplier;
                }
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        /// <summary>A colour or a gradient.</summary>
        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color)
            {
                this.color = color;
                gradient = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                color = Color.white;
                this.gradient = gradient;
            }

            public Color color { get; set; }
            public Gradient gradient { get; set; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);

            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }
    }
}
