/*
 * Turns a networked boat's movement into water foam, once per LateUpdate. It measures the boat's
 * horizontal displacement since the previous frame and smooths it into a speed. While the stern
 * has water contact, that speed drives two outputs. The first is a static segment ring shared by
 * every instance and uploaded as shader globals. The second is an unparented world-space particle
 * system that is moved to the stern each frame and emits by distance travelled. Any stop condition
 * goes through StopWake, which zeroes emission and drops the sample anchor so the next shader
 * segment restarts at the stern. OnEnable must run first: it caches the boat and buoyant body and
 * builds the particle system.
 */
using FishNet.Object;
using TalbeRen.Water;
using UnityEngine;
using UnityEngine.Rendering;

namespace TalbeRen.Boats
{
    /// <summary>
    /// Boat wake foam. Foam is written to the shared _BoatWakePoints/_BoatWakeData shader
    /// globals that StylizedWater.shader reads, plus an optional particle trail.
    ///
    ///  (1) The wake engages only on CONTACT. The stern must lie in the water channel the
    ///      buoyant body is in, and the hull bottom must sit within the contact band around
    ///      that channel's water height. Speed alone never starts it. _BoatWakePoints is a
    ///      48-entry ring with a 2.6 s lifetime, so a single false sample stays visible
    ///      for its whole lifetime.
    ///
    ///  (2) Shader samples are recorded in FIXED world spacing and capped per frame
    ///      (MaxSamplesPerFrame). Appending at the boat's real velocity would leave dotted
    ///      gaps whenever the boat slows down.
    ///
    ///  (3) A boat that teleported or is mid-respawn emits nothing.
    /// </summary>
    [RequireComponent(typeof(NetworkBoat))]
    [DisallowMultipleComponent]
    public sealed class BoatWakeVisual : MonoBehaviour
    {
        /// <summary>
        /// WaterFoamColor re-reads the current channel's water material on a timer. FixedColor
        /// writes _fixedColor on every frame the particles are driven.
        /// </summary>
        public enum TintMode
        {
            WaterFoamColor,
            FixedColor
        }

        /// <summary>
        /// Floors the delta time used as a divisor in the speed calculation, and is the threshold
        /// below which the flattened forward vector is treated as degenerate.
        /// </summary>
        private const float MinDeltaTime = 0.0001f;
        /// <summary>
        /// Compared squared (64) against one frame's displacement. A 9 m jump gives 81 &gt; 64 and
        /// counts as a teleport.
        /// </summary>
        private const float TeleportDistance = 8f;
        /// <summary>
        /// Ring capacity. Once it is full, each new segment overwrites the oldest.
        /// </summary>
        private const int MaxWakeSamples = 48;
        /// <summary>
        /// Any distance beyond this many spacings stays pending because the anchor only advances
        /// per recorded segment. With 0.76 m spacing, one frame covers at most 3.04 m and the rest
        /// carries over to later frames.
        /// </summary>
        private const int MaxSamplesPerFrame = 4;

        private static readonly int WakePointsId = Shader.PropertyToID("_BoatWakePoints");
        private static readonly int WakeDataId = Shader.PropertyToID("_BoatWakeData");
        private static readonly int WakeCountId = Shader.PropertyToID("_BoatWakeCount");
        /// <summary>
        /// Static, so every boat writes into the same ring. Slot i here and slot i in WakeData
        /// describe the same segment.
        /// </summary>
        private static readonly Vector4[] WakePoints = new Vector4[MaxWakeSamples];
        private static readonly Vector4[] WakeData = new Vector4[MaxWakeSamples];
        /// <summary>
        /// Next slot to overwrite. It wraps modulo MaxWakeSamples.
        /// </summary>
        private static int _wakeWriteIndex;
        /// <summary>
        /// Count of valid slots. It saturates at MaxWakeSamples, after which every slot is live.
        /// </summary>
        private static int _wakeSampleCount;

        [Header("Outputs")]
        [Tooltip("Spawn the visible foam particles behind the boat.")]
        [SerializeField] private bool _emitParticles = true;
        /// <summary>
        /// When off, the sample anchor is cleared every frame, so turning it back on starts fresh
        /// instead of bridging the gap.
        /// </summary>
        [Tooltip("Write wake segments to the _BoatWakePoints shader globals (only StylizedWater.shader reads them).")]
        [SerializeField] private bool _writeShaderWake = true;

        [Header("Water Contact")]
        [Tooltip("Local Y of the hull bottom (same convention as BoatSurfaceDragFx).")]
        [SerializeField] private float _hullBottomLocalY = -0.5f;
        [Tooltip("Hull bottom higher than this above the water surface (m) counts as airborne: no wake.")]
        [SerializeField, Min(0)] private float _maxContactHeight = 0.6f;
        [Tooltip("Hull bottom deeper than this below the water surface (m) counts as submerged: no wake.")]
        [SerializeField, Min(0)] private float _maxSubmergedDepth = 3f;
        [Tooltip("Keep emitting this long (s) after contact is lost, to bridge tiny bounces. 0 = stop immediately.")]
        [SerializeField, Min(0)] private float _contactGraceTime = 0f;

        [Header("Speed Response")]
        // Speed is measured horizontally from the transform position, so the vertical
        // buoyancy bob does not count.
        [SerializeField, Min(0)] private float _minWakeSpeed = 0.65f;
        /// <summary>
        /// Speed at which strength reaches 1. With the defaults, a filtered speed of 5.825 m/s
        /// gives (5.825 - 0.65) / 10.35 = 0.5.
        /// </summary>
        [SerializeField, Min(0.1f)] private float _fullWakeSpeed = 11f;
        /// <summary>
        /// Rate of exponential smoothing. At 60 fps, t = 1 - e^(-8/60) ≈ 0.125, so each frame moves
        /// about 12.5% of the way to the instant speed.
        /// </summary>
        [SerializeField, Min(0.1f)] private float _speedLerp = 8f;

        [Header("Shape")]
        [Tooltip("Wake width = boat diameter x this.")]
        [SerializeField, Range(0.8f, 1.4f)] private float _widthMultiplier = 1f;
        [Tooltip("How far behind the boat center the wake starts, as a fraction of the diameter.")]
        [SerializeField, Range(0.1f, 0.7f)] private float _sternOffsetRatio = 0.4f;

        [Header("Shader Foam")]
        [SerializeField, Range(0.2f, 0.7f)] private float _sampleSpacingRatio = 0.38f;
        /// <summary>
        /// Scaled by Lerp(0.72, 1, strength), so a segment lives 1.872 s at strength 0 and 2.6 s at
        /// strength 1.
        /// </summary>
        [SerializeField, Min(0.5f)] private float _wakeLifetime = 2.6f;
        /// <summary>
        /// Scaled by Lerp(0.5, 1, strength) before being stored per segment.
        /// </summary>
        [SerializeField, Range(0f, 1.5f)] private float _foamIntensity = 1f;
        [SerializeField, Min(0.05f)] private float _minimumSampleDistance = 0.2f;

        [Header("Particles - Look")]
        [Tooltip("Optional material. Empty = Sprites/Default with the foam texture below.")]
        [SerializeField] private Material _particleMaterial;
        [Tooltip("Optional foam texture. Empty = generated soft round dot. Ignored when a material is set.")]
        [SerializeField] private Texture2D _foamTexture;

        [Header("Particles - Density")]
        [Tooltip("Particles per meter travelled at low speed.")]
        [SerializeField, Min(0)] private float _minParticlesPerMeter = 14f;
        [Tooltip("Particles per meter travelled at full speed.")]
        [SerializeField, Min(0.1f)] private float _maxParticlesPerMeter = 28f;

        [Header("Particles - Emission")]
        [Tooltip("Particle lifetime in seconds. Independent from the shader wake lifetime.")]
        [SerializeField, Min(0.1f)] private float _particleLifetime = 2.6f;
        [Tooltip("Minimum particle pool. Raised automatically if the density needs more to avoid gaps.")]
        [SerializeField, Min(16)] private int _maxParticles = 300;
        [Tooltip("Highest speed (m/s) the boat can reach, boosts included. Sizes the pool: " +
                 "if it is too small the pool fills up and the trail right behind the boat disappears.")]
        [SerializeField, Min(1)] private float _maxExpectedSpeed = 30f;
        [Tooltip("Particle size = wake width x this.")]
        [SerializeField, Range(0.05f, 1.5f)] private float _particleSizeRatio = 0.4f;
        [Tooltip("Size variation between particles. 0 = all the same size.")]
        [SerializeField, Range(0f, 0.9f)] private float _particleSizeRandomness = 0.15f;
        [Tooltip("Outward speed of particles at spawn.")]
        [SerializeField, Range(0f, 2f)] private float _particleStartSpeed = 0.18f;
        [Tooltip("Emitter width = wake width x this.")]
        [SerializeField, Range(0.1f, 2.5f)] private float _emitterWidthMultiplier = 1f;
        [Tooltip("Emitter front-to-back depth. Small values give a thin stern line.")]
        [SerializeField, Range(0.005f, 1f)] private float _emitterDepth = 0.05f;
        [Tooltip("Height of the foam above the water surface.")]
        [SerializeField, Range(-0.05f, 0.2f)] private float _surfaceOffset = 0.03f;
        [Tooltip("Renderer sorting fudge. Negative draws the foam on top of the water.")]
        [SerializeField] private float _sortingFudge = -2f;

        [Header("Particles - Scale Over Lifetime")]
        [SerializeField, Range(0.05f, 2f)] private float _startScale = 0.5f;
        [SerializeField, Range(0.05f, 3f)] private float _midScale = 1f;
        [SerializeField, Range(0.05f, 4f)] private float _endScale = 1.4f;
        [SerializeField, Range(0.01f, 0.99f)] private float _scaleMidTime = 0.35f;

        [Header("Particles - Fade")]
        [SerializeField, Range(0, 1)] private float _startAlpha = 0.85f;
        [SerializeField, Range(0, 1)] private float _midAlpha = 0.55f;
        [SerializeField, Range(0.01f, 0.99f)] private float _fadeMidTime = 0.3f;

        [Header("Particles - Color")]
        [SerializeField] private TintMode _tintMode = TintMode.WaterFoamColor;
        [Tooltip("Used when Tint Mode is FixedColor.")]
        [SerializeField] private Color _fixedColor = Color.white;
        [Tooltip("WaterFoamColor only: 0 = water foam color, 1 = pure white.")]
        [SerializeField, Range(0, 1)] private float _waterTintToWhite = 0.5f;
        [Tooltip("WaterFoamColor only: how often (s) the water material color is re-read.")]
        [SerializeField, Min(0.1f)] private float _tintRefreshInterval = 1f;

        [Header("Debug")]
        [Tooltip("Log why the wake stops/starts and warn when the particle pool is full.")]
        [SerializeField] private bool _debugLog;

        /// <summary>
        /// LateUpdate does nothing while this is null.
        /// </summary>
        private NetworkBoat _boat;
        /// <summary>
        /// May be null. Then TryGetWaterContact finds no channel and the wake never starts, except
        /// during a grace window.
        /// </summary>
        private BuoyantBody _buoy;
        /// <summary>
        /// Transform position at the previous LateUpdate. Speed and teleport detection come from
        /// the difference to it.
        /// </summary>
        private Vector3 _lastPosition;
        /// <summary>
        /// End of the last recorded segment and start of the next. It is only meaningful while
        /// _hasSamplePosition is true.
        /// </summary>
        private Vector3 _lastSamplePosition;
        private float _filteredSpeed;
        /// <summary>
        /// Holds its last value after the wake stops and is zeroed only in OnDisable. OnValidate
        /// falls back to 1 when it is 0.
        /// </summary>
        private float _currentWakeWidth;
        /// <summary>
        /// Negative infinity makes Time.time minus this infinite, so the grace check fails until a
        /// real contact happens.
        /// </summary>
        private float _lastContactTime = float.NegativeInfinity;
        private bool _hasSamplePosition;
        /// <summary>
        /// Surface height and channel from the last real contact, returned during the grace window.
        /// </summary>
        private float _lastSurfaceY;
        private WaterChannel _lastChannel;

        /// <summary>
        /// Lives on a separate GameObject owned by this component and destroyed in OnDestroy.
        /// </summary>
        private ParticleSystem _ps;
        /// <summary>
        /// Cached module struct. Writes through it change the live system.
        /// </summary>
        private ParticleSystem.EmissionModule _emission;
        private ParticleSystemRenderer _psr;
        /// <summary>
        /// Material generated by this component. It is destroyed with the component; the serialized
        /// _particleMaterial is not.
        /// </summary>
        private Material _particleMat;
        /// <summary>
        /// False right after a stop. The next drive spends one frame at zero density before normal
        /// emission starts.
        /// </summary>
        private bool _emitterArmed;
        /// <summary>
        /// -1 never matches a real width (floored at 0.4), so the first drive always reapplies the
        /// particle settings.
        /// </summary>
        private float _lastParticleWidth = -1f;

        private WaterChannel _tintChannel;
        /// <summary>
        /// Seconds until the foam color is re-read. It only counts down while particles are being
        /// driven.
        /// </summary>
        private float _tintTimer;
        /// <summary>
        /// Static, so one generated dot texture serves every instance.
        /// </summary>
        private static Texture2D _softTex;

        /// <summary>
        /// Set once and never reset, so the pool-full warning appears at most once per instance.
        /// </summary>
        private bool _warnedPoolFull;
        /// <summary>
        /// Starts as an empty string rather than null, so the first LogState(null) logs "started".
        /// </summary>
        private string _lastStopReason = "";

        // Shader wake index + count must reset on domain reload.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetWakeBuffer()
        {
            // Only the index and count are reset. Stale vectors in the arrays stay hidden because
            // the uploaded count is 0.
            _wakeWriteIndex = 0;
            _wakeSampleCount = 0;
            Shader.SetGlobalInt(WakeCountId, 0);
        }

        private void OnEnable()
        {
            _boat = GetComponent<NetworkBoat>();
            _buoy = GetComponentInChildren<BuoyantBody>();
            // Zero delta on the first frame, so re-enabling after a move is not read as a
            // teleport.
            _lastPosition = transform.position;
            // Prevents the grace window from bridging the time the component was disabled.
            _lastContactTime = float.NegativeInfinity;
            _hasSamplePosition = false;

            // Particle system lives in its own unparented GameObject so the boat's
            // transform never touches it. It is built once and reused on later enables.
            if (_ps == null)
                BuildParticleSystem();

            // Disarms the emitter and zeroes density until the first valid contact frame.
            StopParticles();
        }

        private void OnDisable()
        {
            _filteredSpeed = 0f;
            _currentWakeWidth = 0f;
            _hasSamplePosition = false;
            // The particle system itself stays alive. Already-emitted particles finish their
            // lifetime in world space.
            StopParticles();
            // The static ring is NOT cleared here: it holds the world-position foam
            // history of every boat.
        }

        private void OnDestroy()
        {
            if (_ps != null)
                Destroy(_ps.gameObject);
            // Only the generated material is destroyed. An assigned asset material is left alone.
            if (_particleMat != null)
                Destroy(_particleMat);
        }

        private void OnValidate()
        {
            // Inspector edits made before the system exists have nothing to apply to; OnEnable
            // builds it with current values.
            if (_ps == null)
                return;
            float width = _currentWakeWidth > 0f ? _currentWakeWidth : 1f;
            ApplyParticleSettings(width);
            // Clearing the cached channel and timer forces the next drive to re-read the foam
            // color after an edit.
            _tintChannel = null;
            _tintTimer = 0f;
        }

        private void LateUpdate()
        {
            if (_boat == null)
                return;

            Vector3 position = transform.position;
            Vector3 delta = position - _lastPosition;
            // Squared comparison avoids a square root.
            bool teleported = delta.sqrMagnitude > TeleportDistance * TeleportDistance;
            // Updated before the wake logic runs, so the next frame measures from here even if
            // this frame stopped the wake.
            _lastPosition = position;

            UpdateFilteredSpeed(delta, teleported);
            UpdateWake(position, teleported);
        }

        private void UpdateFilteredSpeed(Vector3 movement, bool teleported)
        {
            // A teleport or respawn zeroes the speed outright, so the wake restarts from zero
            // instead of decaying from a huge value.
            if (teleported || _boat.IsRespawning)
            {
                _filteredSpeed = 0f;
                return;
            }

            // Flattening removes buoyancy bob from the speed.
            movement.y = 0f;
            // Example: 0.2 m moved at dt = 1/60 gives 12 m/s.
            float instantSpeed = movement.magnitude / Mathf.Max(Time.deltaTime, MinDeltaTime);
            // Exponential factor, so smoothing behaves the same at any frame rate.
            float t = 1f - Mathf.Exp(-_speedLerp * Time.deltaTime);
            // From 0 toward 10 m/s at 60 fps, the first frame yields about 1.25 m/s. That is
            // already above 0.65, so the wake can engage on that frame.
            _filteredSpeed = Mathf.Lerp(_filteredSpeed, instantSpeed, t);
        }

        private void UpdateWake(Vector3 boatPosition, bool teleported)
        {
            // InverseLerp clamps, so any filtered speed at or below _minWakeSpeed gives 0 and
            // stops the wake below.
            float speedStrength = Mathf.InverseLerp(_minWakeSpeed, _fullWakeSpeed, _filteredSpeed);

            // No wake while the boat teleported, is respawning, is too slow or is out of
            // water contact.
            if (teleported || _boat.IsRespawning)
            {
                StopWake("teleport/respawn");
                return;
            }
            if (speedStrength <= 0f)
            {
                StopWake("too slow");
                return;
            }

            BoatSizeDef size = BoatSizes.Get(_boat.SizeId);
            // Stored for OnValidate. The 0.4 m floor keeps tiny hulls from producing a near-zero
            // wake.
            float wakeWidth = _currentWakeWidth = Mathf.Max(0.4f, size.Diameter * _widthMultiplier);

            Vector3 forward = transform.forward;
            forward.y = 0f;
            // A boat pointing straight up or down has no horizontal heading, so world forward is
            // used instead.
            if (forward.sqrMagnitude < MinDeltaTime)
                forward = Vector3.forward;
            forward.Normalize();

            // Example: a boat at (0, 0, 0) facing +Z with 2 m diameter and ratio 0.4 gets its
            // stern at (0, 0, -0.8).
            Vector3 sternPosition = boatPosition - forward * (size.Diameter * _sternOffsetRatio);
            if (!TryGetWaterContact(sternPosition, out float surfaceY, out WaterChannel channel))
            {
                // The reason only tells the two failure cases apart for the debug log. Both stop
                // the wake the same way.
                StopWake(_buoy != null && _buoy.InWater
                    ? "hull off the surface"
                    : "not in a water channel");
                return;
            }
            // Null marks the running state. It logs "started" once after each stop.
            LogState(null);

            if (_emitParticles)
                DriveWakeParticles(sternPosition, surfaceY, channel, forward, wakeWidth, speedStrength);
            else
                StopParticles();

            if (_writeShaderWake)
                WriteShaderSamples(sternPosition, wakeWidth, speedStrength);
            else
                _hasSamplePosition = false;
        }

        /// <summary>
        /// Requires the stern inside the buoyant body's water channel and the hull bottom
        /// within the contact band around that channel's water height. The height check
        /// applies even with _contactGraceTime = 0.
        /// </summary>
        private bool TryGetWaterContact(Vector3 sternPosition, out float surfaceY, out WaterChannel channel)
        {
            surfaceY = 0f;
            // Contact is only looked for in the channel the buoyant body reports while it is in
            // water.
            channel = _buoy != null && _buoy.InWater ? _buoy.Channel : null;
            // TryWaterHeight is checked at the stern, not at the boat center.
            if (channel != null && channel.TryWaterHeight(sternPosition, out surfaceY))
            {
                // World Y of the local point (0, _hullBottomLocalY, 0).
                float hullBottomY = transform.TransformPoint(
                    new Vector3(0f, _hullBottomLocalY, 0f)).y;
                float clearance = hullBottomY - surfaceY;
                // Both bounds are inclusive. Above the band counts as airborne; below it counts as
                // too deep.
                if (clearance <= _maxContactHeight &&
                    clearance >= -_maxSubmergedDepth)
                {
                    // Only real contacts refresh this cache, so the grace window always replays
                    // the last real contact.
                    _lastContactTime = Time.time;
                    _lastSurfaceY = surfaceY;
                    _lastChannel = channel;
                    return true;
                }
            }

            // Grace window bridges tiny contact bounces; never engages with grace = 0.
            if (_contactGraceTime > 0f && Time.time - _lastContactTime <= _contactGraceTime)
            {
                surfaceY = _lastSurfaceY;
                channel = _lastChannel;
                return true;
            }
            return false;
        }

        private void StopWake(string reason)
        {
            LogState(reason);
            // Nothing may land between segments while the wake is frozen.
            _hasSamplePosition = false;
            StopParticles();
        }

        /// <summary>Logs once per state change (logging every frame would flood the console).</summary>
        private void LogState(string stopReason)
        {
            // Null and strings compare by value here, so each distinct reason logs once until the
            // state changes.
            if (!_debugLog || stopReason == _lastStopReason)
                return;
            _lastStopReason = stopReason;
            // "proxy" means spawned but not server-initialized. Everything else, including an
            // unspawned boat, is labelled "authority".
            string who = _boat != null && _boat.IsSpawned && !_boat.IsServerInitialized
                ? "proxy"
                : "authority";
            Debug.Log(stopReason == null
                ? $"[BoatWake] {name} ({who}) started"
                : $"[BoatWake] {name} ({who}) stopped: {stopReason}", this);
        }

        private void WriteShaderSamples(Vector3 sternPosition, float wakeWidth, float strength)
        {
            // The first call after any reset only plants the anchor at the stern and records
            // nothing.
            if (!_hasSamplePosition)
            {
                _lastSamplePosition = sternPosition;
                _hasSamplePosition = true;
                return;
            }

            float spacing = Mathf.Max(_minimumSampleDistance, wakeWidth * _sampleSpacingRatio);
            int recorded = 0;
            Vector3 delta = sternPosition - _lastSamplePosition;
            // Horizontal distance only, because segments are stored as XZ pairs.
            delta.y = 0f;
            float distance = delta.magnitude;

            // With spacing 0.76 and 2.0 m pending, two segments are cut (to 0.76 and 1.52) and
            // 0.48 m carries over to later frames.
            while (distance >= spacing && recorded < MaxSamplesPerFrame)
            {
                Vector3 start = _lastSamplePosition;
                // Unit direction times spacing, so every segment has exactly the spacing length
                // regardless of frame speed.
                Vector3 end = start + delta / distance * spacing;
                RecordWakeSample(start, end, wakeWidth, strength);
                _lastSamplePosition = end;
                recorded++;

                delta = sternPosition - _lastSamplePosition;
                delta.y = 0f;
                distance = delta.magnitude;
            }

            // Uploads only when the ring changed. Frames with no new segment leave the globals
            // untouched.
            if (recorded > 0)
                UploadWakeBuffer();
        }

        private void RecordWakeSample(Vector3 segmentStart, Vector3 segmentEnd, float width, float strength)
        {
            // Stores only X and Z of both ends. The Y values are dropped.
            WakePoints[_wakeWriteIndex] = new Vector4(
                segmentStart.x, segmentStart.z,
                segmentEnd.x, segmentEnd.z);
            // Strength 0.5 gives 2.6 × 0.86 = 2.236 s.
            float lifetime = _wakeLifetime * Mathf.Lerp(0.72f, 1f, strength);
            float foam = _foamIntensity * Mathf.Lerp(0.5f, 1f, strength);
            // Packs half width, start time, lifetime and foam amount for the matching slot in
            // WakePoints.
            WakeData[_wakeWriteIndex] = new Vector4(width * 0.5f, Time.time, lifetime, foam);

            _wakeWriteIndex = (_wakeWriteIndex + 1) % MaxWakeSamples;
            // Saturates at capacity while the index keeps wrapping.
            _wakeSampleCount = Mathf.Min(_wakeSampleCount + 1, MaxWakeSamples);
        }

        private static void UploadWakeBuffer()
        {
            // Uploads the full arrays every time. Only the count set next marks how many entries
            // are valid.
            Shader.SetGlobalVectorArray(WakePointsId, WakePoints);
            Shader.SetGlobalVectorArray(WakeDataId, WakeData);
            Shader.SetGlobalInt(WakeCountId, _wakeSampleCount);
        }

        // ------------------------------------------------------------------
        //  Particle trail (standalone ParticleSystem)
        // ------------------------------------------------------------------

        private void BuildParticleSystem()
        {
            // Unparented, so the boat's transform never moves or scales already-emitted particles.
            var psGo = new GameObject("WakeFX_" + name);
            _ps = psGo.AddComponent<ParticleSystem>();
            // Clears anything the new system may have started before it is configured.
            _ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = _ps.main;
            // World space keeps emitted particles where they spawned while the emitter follows the
            // stern.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = 0f;
            // Placeholder. RefreshTint overwrites the start color on each driven frame.
            main.startColor = Color.white;

            _emission = _ps.emission;
            _emission.enabled = true;
            // Both rates start at zero. Only SetParticleDensity turns emission on, through rate
            // over distance.
            _emission.rateOverTime = 0;
            _emission.rateOverDistance = 0;

            var shape = _ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;

            _psr = psGo.GetComponent<ParticleSystemRenderer>();
            // Horizontal billboards lie flat, so the foam reads as a layer on the water.
            _psr.renderMode = ParticleSystemRenderMode.HorizontalBillboard;
            _psr.shadowCastingMode = ShadowCastingMode.Off;
            _psr.receiveShadows = false;

            // Width 1 is a placeholder. The first drive reapplies the real width because
            // _lastParticleWidth is still -1.
            ApplyParticleSettings(1f);
            // Playing is harmless here because both emission rates are zero.
            _ps.Play();
        }

        private void ApplyParticleSettings(float width)
        {
            if (_ps == null)
                return;
            width = Mathf.Max(0.1f, width);
            float size = Mathf.Max(0.02f, width * _particleSizeRatio);
            float sizeRandomness = Mathf.Clamp01(_particleSizeRandomness);

            var main = _ps.main;
            main.startLifetime = Mathf.Max(0.1f, _particleLifetime);
            main.startSpeed = Mathf.Max(0f, _particleStartSpeed);
            // Pool must outlast the trail: density * max expected speed * life, plus 35% headroom,
            // so a fast boat never starves the emitter and deletes the near-boat trail.
            int requiredParticles = Mathf.CeilToInt(Mathf.Max(1f, _maxParticlesPerMeter)
                                          * Mathf.Max(_fullWakeSpeed, _maxExpectedSpeed)
                                          * Mathf.Max(0.1f, _particleLifetime)
                                          * 1.35f);
            // Never below 16, the serialized minimum, or the computed requirement, whichever is
            // largest.
            main.maxParticles = Mathf.Max(16, Mathf.Max(_maxParticles, requiredParticles));
            if (sizeRandomness <= 0.001f)
            {
                main.startSize = size;
            }
            else
            {
                float minSize = Mathf.Max(0.01f, size * (1f - sizeRandomness));
                float maxSize = Mathf.Max(0.01f, size * (1f + sizeRandomness));
                main.startSize = new ParticleSystem.MinMaxCurve(minSize, maxSize);
            }

            var shape = _ps.shape;
            // X spans the wake width, Y is a thin 0.02 and Z is the emitter depth along the
            // heading.
            shape.scale = new Vector3(
                Mathf.Max(0.1f, width * _emitterWidthMultiplier),
                0.02f,
                Mathf.Max(0.005f, _emitterDepth));

            var col = _ps.colorOverLifetime;
            col.enabled = true;
            var gradient = new Gradient();
            // The color keys stay white, so tint comes only from the start color and this gradient
            // only fades alpha.
            gradient.SetKeys(
                new GradientColorKey[]
                {
                    new GradientColorKey(Color.white, 0f),
                    new GradientColorKey(Color.white, 1f)
                },
                new GradientAlphaKey[]
                {
                    new GradientAlphaKey(_startAlpha, 0f),
                    new GradientAlphaKey(_midAlpha, Mathf.Clamp(_fadeMidTime, 0.01f, 0.99f)),
                    new GradientAlphaKey(0f, 1f)
                });
            col.color = gradient;

            var sizeLife = _ps.sizeOverLifetime;
            sizeLife.enabled = true;
            var curve = new AnimationCurve(
                new Keyframe(0f, _startScale),
                new Keyframe(Mathf.Clamp(_scaleMidTime, 0.01f, 0.99f), _midScale),
                new Keyframe(1f, _endScale));
            // Multiplier 1, so the curve values are used directly as scale factors on the start
            // size.
            sizeLife.size = new ParticleSystem.MinMaxCurve(1f, curve);

            ApplyParticleMaterial();
        }

        private void ApplyParticleMaterial()
        {
            if (_psr == null)
                return;
            // Applied even when an external material is used.
            _psr.sortingFudge = _sortingFudge;
            if (_particleMaterial != null)
            {
                _psr.sharedMaterial = _particleMaterial;
                return;
            }
            if (_particleMat == null)
                _particleMat = new Material(Shader.Find("Sprites/Default")) { name = "WakeParticleMat" };
            // An explicit foam texture wins. Otherwise the shared generated dot is used.
            _particleMat.mainTexture = _foamTexture != null ? _foamTexture : SoftTex();
            _psr.sharedMaterial = _particleMat;
        }

        private void DriveWakeParticles(Vector3 sternPosition,
            float surfaceY,
            WaterChannel channel,
            Vector3 forward,
            float width,
            float strength)
        {
            if (_ps == null)
                return;

            // Rotated so the box's Z axis follows the horizontal heading and X spans the wake
            // width.
            _ps.transform.SetPositionAndRotation(
                new Vector3(sternPosition.x, surfaceY + _surfaceOffset, sternPosition.z),
                Quaternion.LookRotation(forward, Vector3.up));

            // Re-size only when the wake width actually changes, instead of every frame.
            if (!Mathf.Approximately(width, _lastParticleWidth))
            {
                _lastParticleWidth = width;
                ApplyParticleSettings(width);
            }

            RefreshTint(channel);

            // First frame only arms continuous emission at 0 so a fresh start begins clean.
            if (!_emitterArmed)
            {
                _emitterArmed = true;
                SetParticleDensity(0f);
                return;
            }

            SetParticleDensity(Mathf.Lerp(_minParticlesPerMeter, _maxParticlesPerMeter,
                Mathf.Clamp01(strength)));

            // A full pool means new particles cannot spawn, so the trail right behind the boat
            // goes missing.
            if (_debugLog && !_warnedPoolFull && _ps.particleCount >= _ps.main.maxParticles)
            {
                _warnedPoolFull = true;
                Debug.LogWarning($"[BoatWake] {name}: particle pool full ({_ps.main.maxParticles}) at " +
                                 $"{_filteredSpeed:F1} m/s — raise Max Expected Speed.", this);
            }
        }

        private void StopParticles()
        {
            // Disarming means the next resume again spends one frame at zero density.
            _emitterArmed = false;
            SetParticleDensity(0f);
        }

        private void SetParticleDensity(float particlesPerMeter)
        {
            if (_ps == null)
                return;
            // Rate over time is forced to zero on each call, so only distance travelled can emit.
            _emission.rateOverTime = 0;
            // Skip redundant writes.
            float target = Mathf.Max(0f, particlesPerMeter);
            // Writes only when the value differs from the current constant.
            if (!Mathf.Approximately(_emission.rateOverDistance.constant, target))
                _emission.rateOverDistance = target;
        }

        private void RefreshTint(WaterChannel channel)
        {
            // A fixed color is written on every call with no timer.
            if (_tintMode == TintMode.FixedColor)
            {
                SetStartColor(_fixedColor);
                return;
            }

            _tintTimer -= Time.deltaTime;
            // Re-read only when the channel changes or the interval has run out.
            if (channel == _tintChannel && _tintTimer > 0f)
                return;
            _tintChannel = channel;
            _tintTimer = _tintRefreshInterval;

            Renderer waterRenderer = channel != null ? channel.WaterSurface : null;
            Material waterMaterial = waterRenderer != null ? waterRenderer.sharedMaterial : null;
            Color color = Color.white;
            if (waterMaterial != null)
            {
                // The first foam property found wins. If none matches, white is used.
                if (waterMaterial.HasProperty("_SurfFoam_Color"))
                    color = waterMaterial.GetColor("_SurfFoam_Color");
                else if (waterMaterial.HasProperty("_FoamColor"))
                    color = waterMaterial.GetColor("_FoamColor");
                else if (waterMaterial.HasProperty("_Color_Shallow"))
                    color = waterMaterial.GetColor("_Color_Shallow");
            }

            // Foam (0.2, 0.6, 0.8) at 0.5 becomes (0.6, 0.8, 0.9).
            color = Color.Lerp(color, Color.white, _waterTintToWhite);
            // Alpha is forced to 1 so transparency comes only from the lifetime gradient.
            color.a = 1f;
            SetStartColor(color);
        }

        private void SetStartColor(Color c)
        {
            var main = _ps.main;
            main.startColor = c;
        }

        private static Texture2D SoftTex()
        {
            // Built once and shared by every instance.
            if (_softTex != null)
                return _softTex;
            _softTex = new Texture2D(64, 64, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp
            };
            var px = new Color32[64 * 64];
            // 31.5 is the midpoint of pixel centers 0..63, so the dot is symmetric.
            Vector2 center = new Vector2(31.5f, 31.5f);
            float radius = 32f;
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // Squared linear falloff. A pixel 16 px from the center gives d = 0.5 and
                    // alpha 0.25 (byte 63), while the corners clamp to 0.
                    float d = Vector2.Distance(new Vector2(x, y), center) / radius;
                    float a = Mathf.Clamp01(1f - d);
                    a *= a;
                    px[y * 64 + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            }

            _softTex.SetPixels32(px);
            // Apply uploads the pixel data to the GPU before the texture is used.
            _softTex.Apply();
            return _softTex;
        }
    }
}
