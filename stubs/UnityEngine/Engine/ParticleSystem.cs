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
            public AnimationCurve curve { get => m_CurveMax; set => m_CurveMax = value; }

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
            [SerializeField] float m_Time;
            [SerializeField] MinMaxCurve m_Count;

            public Burst(float time, short count) : this(time, new MinMaxCurve(count)) { }
            public Burst(float time, MinMaxCurve count) { m_Time = time; m_Count = count; }

            public float time { get => m_Time; set => m_Time = value; }
            public MinMaxCurve count { get => m_Count; set => m_Count = value; }
        }

        // The settings every module writes into; kept on the component so module copies write through, as in Unity.
        [Serializable]
        internal class Settings
        {
            public float duration = 5f;
            public bool loop = true, playOnAwake = true;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, gravityModifier = 0f;
            public MinMaxGradient startColor = Color.white;
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace;

            public bool emissionEnabled = true;
            public MinMaxCurve rateOverTime = 10f, rateOverDistance = 0f;
            public List<Burst> bursts = new List<Burst>();

            public bool shapeEnabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1f;
            public Vector3 shapeScale = Vector3.one;

            public bool velocityEnabled;
            public MinMaxCurve velX = 0f, velY = 0f, velZ = 0f;
            public ParticleSystemSimulationSpace velSpace;

            public bool colorEnabled;
            public MinMaxGradient colorOverLifetime = Color.white;

            public bool sizeEnabled;
            public MinMaxCurve sizeOverLifetime = 1f;
        }

        /// <summary>
        /// Only loop, duration, playOnAwake-free play state, startLifetime, maxParticles, emission
        /// enabled, rateOverTime and bursts feed the simulation below; rateOverDistance, shape,
        /// speed, size, colour, gravity and the over-lifetime modules are stored and read back but
        /// change nothing, whereas Unity uses them to emit, move, size and colour the particles.
        /// </summary>
        [SerializeField] internal Settings settings = new Settings();
        // The simulation is brought up to the game clock whenever it is asked: particles are born by rate over time
        // and by bursts while emitting, and die when their lifetime has run. Nothing is drawn.
        readonly List<float> deaths = new List<float>();
        readonly HashSet<int> burstsDone = new HashSet<int>();
        bool playing, emitting;
        float playStart, simulated, rateCarry;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);

        // A system that is not looping stops emitting once its duration has run, and stops playing when its last particle has died.
        public bool isPlaying { get { Advance(); return playing; } }
        public int particleCount { get { Advance(); return deaths.Count; } }
        public bool IsAlive() => IsAlive(true);
        public bool IsAlive(bool withChildren) { foreach (var ps in Systems(withChildren)) if (ps.isPlaying || ps.particleCount > 0) return true; return false; }

        void Advance()
        {
            float now = Time.time;
            if (playing && emitting && settings.emissionEnabled)
            {
                float end = settings.loop ? now : Mathf.Min(now, playStart + settings.duration);
                float from = Mathf.Max(simulated, playStart);
                if (end > from)
                {
                    float cycle = Mathf.Max(0.0001f, settings.duration);
                    // In this stub, the rate is sampled once at the start of the stretch and
                    // applied to all of it, so a rate curve is not followed across a long gap
                    // between calls, while Unity samples it as it steps each frame.
                    rateCarry += settings.rateOverTime.Evaluate(((from - playStart) % cycle) / cycle, Random.value) * (end - from);
                    int born = (int)rateCarry;
                    rateCarry -= born;
                    Born(born, end);
                    for (int i = 0; i < settings.bursts.Count; i++)
                    {
                        var b = settings.bursts[i];
                        // In this stub, only the cycle that holds end is checked, so when whole
                        // cycles pass between two calls, the bursts of the cycles skipped over
                        // never fire; Unity fires them in every cycle.
                        int loops = (int)((end - playStart) / cycle);
                        int key = i + 1000 * loops;
                        if (!burstsDone.Contains(key) && playStart + loops * cycle + b.time <= end)
                        {
                            burstsDone.Add(key);
                            Born(Mathf.RoundToInt(b.count.Evaluate(0f, Random.value)), playStart + loops * cycle + b.time);
                        }
                    }
                }
                simulated = now;
            }
            deaths.RemoveAll(d => d <= now);
            if (playing && emitting && !settings.loop && now >= playStart + settings.duration) emitting = false;
            if (playing && !emitting && deaths.Count == 0) playing = false;
        }

        void Born(int count, float at)
        {
            for (int i = 0; i < count && deaths.Count < settings.maxParticles; i++)
                deaths.Add(at + settings.startLifetime.Evaluate(0f, Random.value));
        }

        IEnumerable<ParticleSystem> Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            foreach (var ps in Systems(withChildren))
            {
                ps.Advance();
                if (ps.playing && ps.emitting) continue;
                ps.playing = ps.emitting = true;
                ps.playStart = ps.simulated = Time.time;
                ps.rateCarry = 0f;
                ps.burstsDone.Clear();
                ps.Advance();
            }
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var ps in Systems(withChildren))
            {
                ps.Advance();
                ps.emitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps.deaths.Clear();
                ps.Advance();
            }
        }

        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { foreach (var ps in Systems(withChildren)) { ps.Advance(); ps.deaths.Clear(); } }

        // Emits at once, whether or not the system plays; the particles live out their start lifetime.
        public void Emit(int count)
        {
            Advance();
            Born(count, Time.time);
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
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public MinMaxCurve gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }
            Settings s => ps.settings;
            public bool enabled { get => s.emissionEnabled; set => s.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
            /// <summary>
            /// In this stub, this reads and writes only constantMax, which Evaluate ignores in the
            /// curve modes, so there it changes nothing; in Unity it scales the curve too.
            /// </summary>
            public float rateOverTimeMultiplier { get => s.rateOverTime.constantMax; set => s.rateOverTime.constantMax = value; }
            public MinMaxCurve rateOverDistance { get => s.rateOverDistance; set => s.rateOverDistance = value; }
            public float rateOverDistanceMultiplier { get => s.rateOverDistance.constantMax; set => s.rateOverDistance.constantMax = value; }
            public int burstCount { get => s.bursts.Count; set { while (s.bursts.Count > value) s.bursts.RemoveAt(s.bursts.Count - 1); while (s.bursts.Count < value) s.bursts.Add(new Burst(0f, 30)); } }
            public void SetBursts(Burst[] bursts) => SetBursts(bursts, bursts.Length);
            public void SetBursts(Burst[] bursts, int size) { s.bursts.Clear(); for (int i = 0; i < size; i++) s.bursts.Add(bursts[i]); }
            public int GetBursts(Burst[] bursts) { int n = Mathf.Min(bursts.Length, s.bursts.Count); for (int i = 0; i < n; i++) bursts[i] = s.bursts[i]; return n; }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem ps;
            internal ShapeModule(ParticleSystem ps) { this.ps = ps; }
            Settings s => ps.settings;
            public bool enabled { get => s.shapeEnabled; set => s.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public float radius { get => s.radius; set => s.radius = value; }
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
    }

    public class ParticleSystemRenderer : Renderer
    {
        [SerializeField] ParticleSystemRenderMode m_RenderMode;
        public ParticleSystemRenderMode renderMode { get => m_RenderMode; set => m_RenderMode = value; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public float sortingFudge { get; set; }
    }
}
