// Stand-in for the Unity engine: ParticleSystem keeps its module settings and play state; no particles are simulated.
namespace UnityEngine
{
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12 }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public float sortingFudge { get; set; }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get; set; }
            public float constant { get => constantMax; set { constantMin = value; constantMax = value; } }
            public MinMaxCurve(float constant) : this() { this.constant = constant; }
            public MinMaxCurve(float min, float max) : this() { constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }
        public struct MinMaxGradient
        {
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get; set; }
            public MinMaxGradient(Color color) : this() { colorMin = color; colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }
        public struct EmitParams
        {
            public bool applyShapeToPosition { get; set; }
        }

        // Module settings live on the system; the module structs read and write them through.
        internal bool loop = true, playOnAwake = true, emEnabled = true, shEnabled = true;
        internal bool colEnabled, sizeEnabled, rotEnabled, velEnabled, noiseEnabled;
        internal float gravityModifier, noiseFrequency = 0.5f, shRadius = 1f, shAngle = 25f;
        internal int maxParticles = 1000, noiseOctaves = 1;
        internal ParticleSystemSimulationSpace simulationSpace, velSpace;
        internal MinMaxGradient startColor = Color.white, colColor = Color.white;
        internal MinMaxCurve startLifetime = 5f, startSize = 1f, startSpeed = 5f, startRotation = 0f, rate = 10f, sizeCurve = 1f, rotZ = 0f, noiseStrength = 1f, noiseScroll = 0f, velX = 0f, velY = 0f, velZ = 0f;
        internal ParticleSystemShapeType shType = ParticleSystemShapeType.Cone;
        internal Vector3 shRotation;
        /// <summary>
        /// Both flags start false and only Play sets them, so playOnAwake never starts a system
        /// here. In Unity, a system with playOnAwake begins playing when it awakes and reports
        /// isPlaying.
        /// </summary>
        bool playing, emitting;

        public struct MainModule
        {
            internal ParticleSystem p;
            public bool loop { get => p.loop; set => p.loop = value; }
            public bool playOnAwake { get => p.playOnAwake; set => p.playOnAwake = value; }
            public float gravityModifier { get => p.gravityModifier; set => p.gravityModifier = value; }
            public int maxParticles { get => p.maxParticles; set => p.maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => p.simulationSpace; set => p.simulationSpace = value; }
            public MinMaxGradient startColor { get => p.startColor; set => p.startColor = value; }
            public MinMaxCurve startLifetime { get => p.startLifetime; set => p.startLifetime = value; }
            public MinMaxCurve startSize { get => p.startSize; set => p.startSize = value; }
            public MinMaxCurve startSpeed { get => p.startSpeed; set => p.startSpeed = value; }
            public MinMaxCurve startRotation { get => p.startRotation; set => p.startRotation = value; }
        }
        public struct EmissionModule
        {
            internal ParticleSystem p;
            public bool enabled { get => p.emEnabled; set => p.emEnabled = value; }
            public MinMaxCurve rateOverTime { get => p.rate; set => p.rate = value; }
        }
        public struct ShapeModule
        {
            internal ParticleSystem p;
            public bool enabled { get => p.shEnabled; set => p.shEnabled = value; }
            public ParticleSystemShapeType shapeType { get => p.shType; set => p.shType = value; }
            public float radius { get => p.shRadius; set => p.shRadius = value; }
            public float angle { get => p.shAngle; set => p.shAngle = value; }
            public Vector3 rotation { get => p.shRotation; set => p.shRotation = value; }
        }
        public struct ColorOverLifetimeModule
        {
            internal ParticleSystem p;
            public bool enabled { get => p.colEnabled; set => p.colEnabled = value; }
            public MinMaxGradient color { get => p.colColor; set => p.colColor = value; }
        }
        public struct SizeOverLifetimeModule
        {
            internal ParticleSystem p;
            public bool enabled { get => p.sizeEnabled; set => p.sizeEnabled = value; }
            public MinMaxCurve size { get => p.sizeCurve; set => p.sizeCurve = value; }
        }
        public struct RotationOverLifetimeModule
        {
            internal ParticleSystem p;
            public bool enabled { get => p.rotEnabled; set => p.rotEnabled = value; }
            public MinMaxCurve z { get => p.rotZ; set => p.rotZ = value; }
        }
        public struct VelocityOverLifetimeModule
        {
            internal ParticleSystem p;
            public bool enabled { get => p.velEnabled; set => p.velEnabled = value; }
            public ParticleSystemSimulationSpace space { get => p.velSpace; set => p.velSpace = value; }
            public MinMaxCurve x { get => p.velX; set => p.velX = value; }
            public MinMaxCurve y { get => p.velY; set => p.velY = value; }
            public MinMaxCurve z { get => p.velZ; set => p.velZ = value; }
        }
        public struct NoiseModule
        {
            internal ParticleSystem p;
            public bool enabled { get => p.noiseEnabled; set => p.noiseEnabled = value; }
            public MinMaxCurve strength { get => p.noiseStrength; set => p.noiseStrength = value; }
            public float frequency { get => p.noiseFrequency; set => p.noiseFrequency = value; }
            public MinMaxCurve scrollSpeed { get => p.noiseScroll; set => p.noiseScroll = value; }
            public int octaveCount { get => p.noiseOctaves; set => p.noiseOctaves = value; }
        }

        public MainModule main => new MainModule { p = this };
        public EmissionModule emission => new EmissionModule { p = this };
        public ShapeModule shape => new ShapeModule { p = this };
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { p = this };
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule { p = this };
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule { p = this };
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule { p = this };
        public NoiseModule noise => new NoiseModule { p = this };

        public bool isPlaying => playing;
        public bool isEmitting => emitting;
        public void Play() => Play(true);
        public void Play(bool withChildren) { playing = emitting = true; if (withChildren) foreach (var c in GetComponentsInChildren<ParticleSystem>()) if (c != this) c.Play(false); }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        /// <summary>
        /// stopBehavior changes nothing for this system because there are no particles to keep or
        /// clear; it is only passed on to the children. In Unity, StopEmittingAndClear also removes
        /// the live particles.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            playing = emitting = false;
            if (withChildren) foreach (var c in GetComponentsInChildren<ParticleSystem>()) if (c != this) c.Stop(false, stopBehavior);
        }
        /// <summary>
        /// Both Emit overloads have empty bodies, so no particles exist afterwards. Unity spawns
        /// count particles at once.
        /// </summary>
        public void Emit(int count) { }
        public void Emit(EmitParams emitParams, int count) { }
    }
}
