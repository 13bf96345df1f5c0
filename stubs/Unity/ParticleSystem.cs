// Stand-in for UnityEngine's ParticleSystem, its modules and ParticleSystemRenderer (Unity engine, not available here),
// written for this project: modules are views onto the system's settings as in Unity (setting main.loop changes the
// system); Play and Stop keep the playing state. No particles are simulated.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>An emitter's settings and playing state.</summary>
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        private readonly Settings data = new Settings();

        public bool isPlaying { get; private set; }

        public bool isEmitting { get; private set; }

        public MainModule main => new MainModule(data);

        public EmissionModule emission => new EmissionModule(data);

        public ShapeModule shape => new ShapeModule(data);

        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(data);

        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(data);

        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(data);

        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(data);

        public void Play(bool withChildren = true)
        {
            foreach (ParticleSystem ps in Family(withChildren))
            {
                ps.isPlaying = ps.isEmitting = true;
            }
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (ParticleSystem ps in Family(withChildren))
            {
                // With StopEmitting, isPlaying stays true here until a later Stop with
                // StopEmittingAndClear, because no particles are simulated and so none ever die.
                // In Unity it turns false once the last live particle has died.
                ps.isEmitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
                {
                    ps.isPlaying = false;
                }
            }
        }

        private IEnumerable<ParticleSystem> Family(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        /// <summary>Every module's values, shared by the module views.</summary>
        private sealed class Settings
        {
            internal float duration = 5f, simulationSpeed = 1f;
            internal bool loop = true, playOnAwake = true, emissionEnabled = true, shapeEnabled = true, colorEnabled, sizeEnabled;
            internal int maxParticles = 1000;
            internal MinMaxCurve gravityModifier = 0f, startLifetime = 5f, startSize = 1f, startSpeed = 5f, startRotation = 0f, rateOverTime = 10f, rateOverDistance = 0f, size = 1f;
            internal MinMaxGradient startColor = Color.white, color = Color.white;
            internal ParticleSystemSimulationSpace simulationSpace;
            internal ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            internal ParticleSystemStopAction stopAction;
            internal List<Burst> bursts = new List<Burst>();
            internal ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            internal float radius = 1f, radiusThickness = 1f, arc = 360f, angle = 25f;
            internal Vector3 rotation;
            internal bool velocityEnabled, rotationEnabled;
            internal ParticleSystemSimulationSpace velocitySpace;
            internal MinMaxCurve velocityX = 0f, velocityY = 0f, velocityZ = 0f, spinZ = 0f;
        }

        /// <summary>The system's main settings.</summary>
        public struct MainModule
        {
            private readonly Settings s;

            internal MainModule(object settings) => s = (Settings)settings;

            public float duration { get => s.duration; set => s.duration = value; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public MinMaxCurve startRotation { get => s.startRotation; set => s.startRotation = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
            public MinMaxCurve gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value; }
            public float simulationSpeed { get => s.simulationSpeed; set => s.simulationSpeed = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => s.scalingMode; set => s.scalingMode = value; }
            public ParticleSystemStopAction stopAction { get => s.stopAction; set => s.stopAction = value; }
        }

        /// <summary>How many particles are emitted.</summary>
        public struct EmissionModule
        {
            private readonly Settings s;

            internal EmissionModule(object settings) => s = (Settings)settings;

            public bool enabled { get => s.emissionEnabled; set => s.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
            public MinMaxCurve rateOverDistance { get => s.rateOverDistance; set => s.rateOverDistance = value; }
            public int burstCount => s.bursts.Count;

            public void SetBursts(Burst[] bursts) => s.bursts = new List<Burst>(bursts);
            public Burst GetBurst(int index) => s.bursts[index];
            public void SetBurst(int index, Burst burst) => s.bursts[index] = burst;
        }

        /// <summary>The shape particles start from.</summary>
        public struct ShapeModule
        {
            private readonly Settings s;

            internal ShapeModule(object settings) => s = (Settings)settings;

            public bool enabled { get => s.shapeEnabled; set => s.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public float radius { get => s.radius; set => s.radius = value; }
            public float radiusThickness { get => s.radiusThickness; set => s.radiusThickness = value; }
            public float arc { get => s.arc; set => s.arc = value; }
            public float angle { get => s.angle; set => s.angle = value; }
            public Vector3 rotation { get => s.rotation; set => s.rotation = value; }
        }

        /// <summary>Colour over a particle's life.</summary>
        public struct ColorOverLifetimeModule
        {
            private readonly Settings s;

            internal ColorOverLifetimeModule(object settings) => s = (Settings)settings;

            public bool enabled { get => s.colorEnabled; set => s.colorEnabled = value; }
            public MinMaxGradient color { get => s.color; set => s.color = value; }
        }

        /// <summary>Size over a particle's life.</summary>
        public struct SizeOverLifetimeModule
        {
            private readonly Settings s;

            internal SizeOverLifetimeModule(object settings) => s = (Settings)settings;

            public bool enabled { get => s.sizeEnabled; set => s.sizeEnabled = value; }
            public MinMaxCurve size { get => s.size; set => s.size = value; }

            /// <summary>The curve's multiplier (the constant when the size is a constant).</summary>
            public float sizeMultiplier
            {
                get => s.size.mode == ParticleSystemCurveMode.Constant ? s.size.constant : s.size.curveMultiplier;
                set
                {
                    MinMaxCurve c = s.size;
                    c.curveMultiplier = value;
                    if (c.mode == ParticleSystemCurveMode.Constant)
                    {
                        c.constant = value;
                    }
                    s.size = c;
                }
            }
        }

        /// <summary>Velocity over a particle's life.</summary>
        public struct VelocityOverLifetimeModule
        {
            private readonly Settings s;

            internal VelocityOverLifetimeModule(object settings) => s = (Settings)settings;

            public bool enabled { get => s.velocityEnabled; set => s.velocityEnabled = value; }
            public ParticleSystemSimulationSpace space { get => s.velocitySpace; set => s.velocitySpace = value; }
            public MinMaxCurve x { get => s.velocityX; set => s.velocityX = value; }
            public MinMaxCurve y { get => s.velocityY; set => s.velocityY = value; }
            public MinMaxCurve z { get => s.velocityZ; set => s.velocityZ = value; }
        }

        /// <summary>Spin over a particle's life (radians per second).</summary>
        public struct RotationOverLifetimeModule
        {
            private readonly Settings s;

            internal RotationOverLifetimeModule(object settings) => s = (Settings)settings;

            public bool enabled { get => s.rotationEnabled; set => s.rotationEnabled = value; }
            public MinMaxCurve z { get => s.spinZ; set => s.spinZ = value; }
        }

        /// <summary>A number given as a constant, a range, or curves.</summary>
        [Serializable]
        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant) : this()
            {
                mode = ParticleSystemCurveMode.Constant;
                this.constant = constant;
                curveMultiplier = constant;
            }

            public MinMaxCurve(float min, float max) : this()
            {
                mode = ParticleSystemCurveMode.TwoConstants;
                constantMin = min;
                constantMax = max;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve) : this()
            {
                mode = ParticleSystemCurveMode.Curve;
                curveMultiplier = multiplier;
                this.curve = curve;
            }

            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this()
            {
                mode = ParticleSystemCurveMode.TwoCurves;
                curveMultiplier = multiplier;
                curveMin = min;
                curveMax = max;
            }

            public ParticleSystemCurveMode mode { get; set; }
            public float constant { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get; set; }
            public AnimationCurve curveMin { get; set; }
            public AnimationCurve curveMax { get; set; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        /// <summary>A colour given as one colour, two, or gradients.</summary>
        [Serializable]
        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color) : this()
            {
                mode = ParticleSystemGradientMode.Color;
                this.color = color;
            }

            public MinMaxGradient(Color min, Color max) : this()
            {
                mode = ParticleSystemGradientMode.TwoColors;
                colorMin = min;
                colorMax = max;
            }

            public MinMaxGradient(Gradient gradient) : this()
            {
                mode = ParticleSystemGradientMode.Gradient;
                this.gradient = gradient;
            }

            public MinMaxGradient(Gradient min, Gradient max) : this()
            {
                mode = ParticleSystemGradientMode.TwoGradients;
                gradientMin = min;
                gradientMax = max;
            }

            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get; set; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        /// <summary>A number of particles emitted at once at a time of the cycle.</summary>
        [Serializable]
        public struct Burst
        {
            public Burst(float time, short count) : this()
            {
                this.time = time;
                this.count = count;
            }

            public float time { get; set; }
            public MinMaxCurve count { get; set; }
        }
    }

    /// <summary>Draws a particle system's particles (holds its settings only).</summary>
    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }

        public float maxParticleSize { get; set; } = 0.5f;

        public float lengthScale { get; set; } = 2f;

        public float velocityScale { get; set; }
    }

    // The particle settings enums.
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }

    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }

    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }

    public enum ParticleSystemShapeType { Sphere, Hemisphere, Cone, Box, Mesh, Circle = 10, Edge = 12 }

    public enum ParticleSystemSimulationSpace { Local, World, Custom }

    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
}
