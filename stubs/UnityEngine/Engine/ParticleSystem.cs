// Stand-in for UnityEngine.ParticleSystem: keeps the module settings set on it, counts the particles it emits and lets them age on the game clock; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 8, Circle = 10, SingleSidedEdge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19, SpriteRenderer = 20 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        [Serializable]
        public struct MinMaxCurve
        {
            [SerializeField] ParticleSystemCurveMode m_Mode;
            [SerializeField] float m_ConstantMin, m_ConstantMax, m_CurveMultiplier;
            [SerializeField] AnimationCurve m_CurveMin, m_CurveMax;

            public MinMaxCurve(float constant) : this() { m_Mode = ParticleSystemCurveMode.Constant; m_ConstantMin = m_ConstantMax = constant; m_CurveMultiplier = 1f; }
            public MinMaxCurve(float min, float max) : this() { m_Mode = ParticleSystemCurveMode.TwoConstants; m_ConstantMin = min; m_ConstantMax = max; m_CurveMultiplier = 1f; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { m_Mode = ParticleSystemCurveMode.Curve; m_CurveMultiplier = multiplier; m_CurveMax = curve; }
            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this() { m_Mode = ParticleSystemCurveMode.TwoCurves; m_CurveMultiplier = multiplier; m_CurveMin = min; m_CurveMax = max; }

            public ParticleSystemCurveMode mode { get => m_Mode; set => m_Mode = value; }
            public float constant { get => m_ConstantMax; set => m_ConstantMax = value; }
            public float constantMin { get => m_ConstantMin; set => m_ConstantMin = value; }
            public float constantMax { get => m_ConstantMax; set => m_ConstantMax = value; }
            public float curveMultiplier { get => m_CurveMultiplier; set => m_CurveMultiplier = value; }
            public AnimationCurve curve { get => m_CurveMax; set => m_CurveMax = value; }
            public AnimationCurve curveMin { get => m_CurveMin; set => m_CurveMin = value; }
            public AnimationCurve curveMax { get => m_CurveMax; set => m_CurveMax = value; }

            // The largest value the curve gives over a normalised time of 0..1.
            internal float Max
            {
                get
                {
                    switch (m_Mode)
                    {
                        case ParticleSystemCurveMode.Constant: return m_ConstantMax;
                        case ParticleSystemCurveMode.TwoConstants: return Mathf.Max(m_ConstantMin, m_ConstantMax);
                        default:
                            float best = 0f;
                            for (int i = 0; i <= 16; i++)
                            {
                                float t = i / 16f;
                                if (m_CurveMax != null) best = Mathf.Max(best, m_CurveMax.Evaluate(t));
                                if (m_CurveMin != null) best = Mathf.Max(best, m_CurveMin.Evaluate(t));
                            }
                            return best * m_CurveMultiplier;
                    }
                }
            }

            public float Evaluate(float time) => Evaluate(time, 1f);
            public float Evaluate(float time, float lerpFactor)
            {
                switch (m_Mode)
                {
                    case ParticleSystemCurveMode.Constant: return m_ConstantMax;
                    case ParticleSystemCurveMode.TwoConstants: return Mathf.Lerp(m_ConstantMin, m_ConstantMax, lerpFactor);
                    case ParticleSystemCurveMode.Curve: return (m_CurveMax != null ? m_CurveMax.Evaluate(time) : 0f) * m_CurveMultiplier;
                    default:
                        return Mathf.Lerp(m_CurveMin != null ? m_CurveMin.Evaluate(time) : 0f, m_CurveMax != null ? m_CurveMax.Evaluate(time) : 0f, lerpFactor) * m_CurveMultiplier;
                }
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            [SerializeField] ParticleSystemGradientMode m_Mode;
            [SerializeField] Gradient m_GradientMin, m_GradientMax;
            [SerializeField] Color m_ColorMin, m_ColorMax;

            public MinMaxGradient(Color color) : this() { m_Mode = ParticleSystemGradientMode.Color; m_ColorMin = m_ColorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { m_Mode = ParticleSystemGradientMode.TwoColors; m_ColorMin = min; m_ColorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { m_Mode = ParticleSystemGradientMode.Gradient; m_GradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { m_Mode = ParticleSystemGradientMode.TwoGradients; m_GradientMin = min; m_GradientMax = max; }

            public ParticleSystemGradientMode mode { get => m_Mode; set => m_Mode = value; }
            public Color color { get => m_ColorMax; set => m_ColorMax = value; }
            public Color colorMin { get => m_ColorMin; set => m_ColorMin = value; }
            public Color colorMax { get => m_ColorMax; set => m_ColorMax = value; }
            public Gradient gradient { get => m_GradientMax; set => m_GradientMax = value; }
            public Gradient gradientMin { get => m_GradientMin; set => m_GradientMin = value; }
            public Gradient gradientMax { get => m_GradientMax; set => m_GradientMax = value; }

            public Color Evaluate(float time) => Evaluate(time, 1f);
            public Color Evaluate(float time, float lerpFactor)
            {
                switch (m_Mode)
                {
                    case ParticleSystemGradientMode.Color: return m_ColorMax;
                    case ParticleSystemGradientMode.TwoColors: return Color.Lerp(m_ColorMin, m_ColorMax, lerpFactor);
                    case ParticleSystemGradientMode.TwoGradients:
                        return Color.Lerp(m_GradientMin != null ? m_GradientMin.Evaluate(time) : Color.white, m_GradientMax != null ? m_GradientMax.Evaluate(time) : Color.white, lerpFactor);
                    default: return m_GradientMax != null ? m_GradientMax.Evaluate(time) : Color.white;
                }
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        [Serializable]
        public struct Burst
        {
            [SerializeField] float m_Time, m_RepeatInterval, m_Probability;
            [SerializeField] MinMaxCurve m_Count;
            [SerializeField] int m_CycleCount;

            public Burst(float time, short count) : this(time, new MinMaxCurve(count)) { }
            public Burst(float time, short minCount, short maxCount) : this(time, new MinMaxCurve(minCount, maxCount)) { }
            public Burst(float time, MinMaxCurve count) : this() { m_Time = time; m_Count = count; m_CycleCount = 1; m_RepeatInterval = 0.01f; m_Probability = 1f; }
            public Burst(float time, short minCount, short maxCount, int cycleCount, float repeatInterval) : this(time, new MinMaxCurve(minCount, maxCount)) { m_CycleCount = cycleCount; m_RepeatInterval = repeatInterval; }

            public float time { get => m_Time; set => m_Time = value; }
            public MinMaxCurve count { get => m_Count; set => m_Count = value; }
            public short minCount { get => (short)m_Count.constantMin; set => m_Count.constantMin = value; }
            public short maxCount { get => (short)m_Count.constantMax; set => m_Count.constantMax = value; }
            public int cycleCount { get => m_CycleCount; set => m_CycleCount = value; }
            public float repeatInterval { get => m_RepeatInterval; set => m_RepeatInterval = value; }
            public float probability { get => m_Probability; set => m_Probability = value; }
        }

        public struct EmitParams
        {
            internal bool hasPosition, hasVelocity, hasLifetime, hasColor, hasSize;
            internal Vector3 pos, vel; internal float life, size; internal Color32 col;
            public Vector3 position { get => pos; set { pos = value; hasPosition = true; } }
            public Vector3 velocity { get => vel; set { vel = value; hasVelocity = true; } }
            public float startLifetime { get => life; set { life = value; hasLifetime = true; } }
            public float startSize { get => size; set { size = value; hasSize = true; } }
            public Color32 startColor { get => col; set { col = value; hasColor = true; } }
        }

        // The settings every module writes into; kept on the component so module copies write through, as in Unity.
        [Serializable]
        internal class Settings
        {
            public float duration = 5f, simulationSpeed = 1f;
            public bool loop = true, playOnAwake = true;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation = 0f, gravityModifier = 0f, startDelay = 0f;
            public MinMaxGradient startColor = Color.white;
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;

            public bool emissionEnabled = true;
            public MinMaxCurve rateOverTime = 10f, rateOverDistance = 0f;
            public List<Burst> bursts = new List<Burst>();

            public bool shapeEnabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1f, angle = 25f, arc = 360f, radiusThickness = 1f;
            public Vector3 shapePosition, shapeRotation, shapeScale = Vector3.one;

            public bool velocityEnabled;
            public MinMaxCurve velX = 0f, velY = 0f, velZ = 0f, speedModifier = 1f;
            public ParticleSystemSimulationSpace velSpace;

            public bool colorEnabled;
            public MinMaxGradient colorOverLifetime = Color.white;

            public bool sizeEnabled;
            public MinMaxCurve sizeOverLifetime = 1f;

            public bool noiseEnabled;
            public MinMaxCurve noiseStrength = 1f;
            public float noiseFrequency = 0.5f;

            public bool trailsEnabled;
            public MinMaxCurve trailLifetime = 1f;
        }

        [SerializeField] internal Settings settings = new Settings();
        readonly List<float> deaths = new List<float>();   // game time each live particle dies
        bool playing, emitting, paused;
        float playStart;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public TrailModule trails => new TrailModule(this);

        // A system that is not looping stops by itself once its duration has run and its last particle has died.
        public bool isPlaying { get { Advance(); return playing; } }
        public bool isEmitting { get { Advance(); return playing && emitting; } }
        public bool isStopped => !isPlaying && !paused;
        public bool isPaused => paused;
        public bool IsAlive() => IsAlive(true);
        public bool IsAlive(bool withChildren) { foreach (var ps in Systems(withChildren)) if (ps.isPlaying || ps.particleCount > 0) return true; return false; }
        public int particleCount { get { Advance(); return deaths.Count; } }
        public float time => playing ? Time.time - playStart : 0f;

        void Advance()
        {
            float now = Time.time;
            deaths.RemoveAll(d => d <= now);
            if (playing && emitting && !settings.loop && now - playStart >= settings.duration + settings.startDelay.Max) emitting = false;
            if (playing && !emitting && deaths.Count == 0 && !paused) playing = false;
        }

        IEnumerable<ParticleSystem> Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            foreach (var ps in Systems(withChildren)) ps.PlaySelf();
        }

        void PlaySelf()
        {
            Advance();
            if (paused) { paused = false; return; }
            if (playing && emitting) return;
            playing = emitting = true;
            playStart = Time.time;
            if (settings.emissionEnabled)
                foreach (var b in settings.bursts)
                    if (b.time <= 0f) EmitSelf(Mathf.RoundToInt(b.count.Evaluate(0f, Random.value)));
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var ps in Systems(withChildren))
            {
                ps.emitting = false; ps.paused = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps.deaths.Clear();
                ps.Advance();
            }
        }

        public void Pause() => Pause(true);
        public void Pause(bool withChildren) { foreach (var ps in Systems(withChildren)) ps.paused = ps.playing; }

        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { foreach (var ps in Systems(withChildren)) { ps.deaths.Clear(); ps.Advance(); } }

        public void Simulate(float t) => Simulate(t, true, true);
        public void Simulate(float t, bool withChildren, bool restart) { if (restart) Clear(withChildren); }

        public void Emit(int count) => EmitSelf(count);
        public void Emit(EmitParams emitParams, int count) => EmitSelf(count, emitParams.hasLifetime ? emitParams.startLifetime : -1f);

        void EmitSelf(int count, float lifetime = -1f)
        {
            float now = Time.time;
            deaths.RemoveAll(d => d <= now);
            for (int i = 0; i < count && deaths.Count < settings.maxParticles; i++)
                deaths.Add(now + (lifetime >= 0f ? lifetime : settings.startLifetime.Evaluate(0f, Random.value)));
            if (deaths.Count > 0 && !playing) { playing = true; playStart = now; }
        }

        public struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            Settings s => ps.settings;
            public float duration { get => s.duration; set => s.duration = value; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public float startLifetimeMultiplier { get => s.startLifetime.constantMax; set => s.startLifetime.constantMax = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public float startSpeedMultiplier { get => s.startSpeed.constantMax; set => s.startSpeed.constantMax = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public float startSizeMultiplier { get => s.startSize.constantMax; set => s.startSize.constantMax = value; }
            public MinMaxCurve startRotation { get => s.startRotation; set => s.startRotation = value; }
            public MinMaxCurve startDelay { get => s.startDelay; set => s.startDelay = value; }
            public MinMaxCurve gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            public float simulationSpeed { get => s.simulationSpeed; set => s.simulationSpeed = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => s.scalingMode; set => s.scalingMode = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }
            Settings s => ps.settings;
            public bool enabled { get => s.emissionEnabled; set => s.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
            public float rateOverTimeMultiplier { get => s.rateOverTime.constantMax; set => s.rateOverTime.constantMax = value; }
            public MinMaxCurve rateOverDistance { get => s.rateOverDistance; set => s.rateOverDistance = value; }
            public float rateOverDistanceMultiplier { get => s.rateOverDistance.constantMax; set => s.rateOverDistance.constantMax = value; }
            public int burstCount { get => s.bursts.Count; set { while (s.bursts.Count > value) s.bursts.RemoveAt(s.bursts.Count - 1); while (s.bursts.Count < value) s.bursts.Add(new Burst(0f, 30)); } }
            public void SetBursts(Burst[] bursts) => SetBursts(bursts, bursts.Length);
            public void SetBursts(Burst[] bursts, int size) { s.bursts.Clear(); for (int i = 0; i < size; i++) s.bursts.Add(bursts[i]); }
            public int GetBursts(Burst[] bursts) { int n = Mathf.Min(bursts.Length, s.bursts.Count); for (int i = 0; i < n; i++) bursts[i] = s.bursts[i]; return n; }
            public Burst GetBurst(int index) => s.bursts[index];
            public void SetBurst(int index, Burst burst) => s.bursts[index] = burst;
        }

        public struct ShapeModule
        {
            readonly ParticleSystem ps;
            internal ShapeModule(ParticleSystem ps) { this.ps = ps; }
            Settings s => ps.settings;
            public bool enabled { get => s.shapeEnabled; set => s.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public float radius { get => s.radius; set => s.radius = value; }
            public float radiusThickness { get => s.radiusThickness; set => s.radiusThickness = value; }
            public float angle { get => s.angle; set => s.angle = value; }
            public float arc { get => s.arc; set => s.arc = value; }
            public Vector3 position { get => s.shapePosition; set => s.shapePosition = value; }
            public Vector3 rotation { get => s.shapeRotation; set => s.shapeRotation = value; }
            public Vector3 scale { get => s.shapeScale; set => s.shapeScale = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal VelocityOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            Settings s => ps.settings;
            public bool enabled { get => s.velocityEnabled; set => s.velocityEnabled = value; }
            public MinMaxCurve x { get => s.velX; set => s.velX = value; }
            public MinMaxCurve y { get => s.velY; set => s.velY = value; }
            public MinMaxCurve z { get => s.velZ; set => s.velZ = value; }
            public MinMaxCurve speedModifier { get => s.speedModifier; set => s.speedModifier = value; }
            public ParticleSystemSimulationSpace space { get => s.velSpace; set => s.velSpace = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            Settings s => ps.settings;
            public bool enabled { get => s.colorEnabled; set => s.colorEnabled = value; }
            public MinMaxGradient color { get => s.colorOverLifetime; set => s.colorOverLifetime = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal SizeOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            Settings s => ps.settings;
            public bool enabled { get => s.sizeEnabled; set => s.sizeEnabled = value; }
            public MinMaxCurve size { get => s.sizeOverLifetime; set => s.sizeOverLifetime = value; }
        }

        public struct NoiseModule
        {
            readonly ParticleSystem ps;
            internal NoiseModule(ParticleSystem ps) { this.ps = ps; }
            Settings s => ps.settings;
            public bool enabled { get => s.noiseEnabled; set => s.noiseEnabled = value; }
            public MinMaxCurve strength { get => s.noiseStrength; set => s.noiseStrength = value; }
            public float frequency { get => s.noiseFrequency; set => s.noiseFrequency = value; }
        }

        public struct TrailModule
        {
            readonly ParticleSystem ps;
            internal TrailModule(ParticleSystem ps) { this.ps = ps; }
            Settings s => ps.settings;
            public bool enabled { get => s.trailsEnabled; set => s.trailsEnabled = value; }
            public MinMaxCurve lifetime { get => s.trailLifetime; set => s.trailLifetime = value; }
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        [SerializeField] ParticleSystemRenderMode m_RenderMode;
        public ParticleSystemRenderMode renderMode { get => m_RenderMode; set => m_RenderMode = value; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public float cameraVelocityScale { get; set; }
        public float sortingFudge { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public Material trailMaterial { get; set; }
        public Mesh mesh { get; set; }
    }
}
