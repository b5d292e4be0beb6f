/*
 * Runs this boat's physics on the server, one network tick at a time. OnStartNetwork must run
 * first: it caches the Rigidbody and BuoyantBody, copies the tunables from BoatPhysicsConfig and
 * builds the water-ride and ground-stabilizer motors. Each tick then applies biome wind and drag,
 * and floats the boat either through BuoyantBody or through the two motors. It also recomputes
 * mass from status flags and applies gas from every pirate on this boat. The item boost and a soft
 * horizontal speed clamp come last. The grounded check and both motors share IsSurfaceHit, so they
 * all ignore the same colliders.
 */
using TalbeRen.Biomes;
using TalbeRen.Networking;
using TalbeRen.Players;
using TalbeRen.Track;
using TalbeRen.Water;
using FishNet.Object;
using FishNet.Utility.Template;
using System.Collections.Generic;
using UnityEngine;

namespace TalbeRen.Boats
{
    /// <summary>
    /// Boat physics, driven one shared tick stream for predictable replay.
    /// Sim code belongs in <see cref="TimeManager_OnTick"/>; pass tick delta into simple motors.
    /// </summary>
    [RequireComponent(typeof(NetworkBoat))]
    [DisallowMultipleComponent]
    public class BoatPhysicsController : TickNetworkBehaviour
    {
        [Tooltip("Base physics tuning data (gas force, water ride, ground alignment, flip recovery, tilt clamp). Required.")]
        [SerializeField] private BoatPhysicsConfig _config;

        /// <summary>
        /// Runtime copies of config values, seeded in OnStartNetwork; the public properties clamp
        /// them on write so other code can retune the boat mid-race.
        /// </summary>
        private float _glideFriction;
        private bool _noGasWhenAirborne;
        private float _waterRideHeight;
        private float _gasRampSeconds;
        private float _minGasForce;
        private float _gasReleaseSeconds;
        private float _waterBobAmplitude;
        private float _waterBobFrequency;
        private float _waterBobWaveLength;
        private float _waterBobSpeedThreshold;
        private float _waterBobFadeRange;

        /// <summary>Kayma sürtünmesi (yatay hız × bu değer, yerdeyken itilir). 0 = sürtünme yok.</summary>
        public float GlideFriction
        {
            get => _glideFriction;
            // The friction force is minus horizontal velocity times this value, so it is clamped
            // at zero to stay a damping term.
            set => _glideFriction = Mathf.Max(0f, value);
        }
        /// <summary>Tekne kütlesi (artefakt / yardım aracı için okuma + yazma).</summary>
        public float Mass
        {
            // Returns 0 and ignores writes until OnStartNetwork caches the Rigidbody. While the
            // boat's BaseMass is positive, the tick reassigns mass every tick, so a value written
            // here lasts only until the next tick.
            get => _rb != null ? _rb.mass : 0f;
            set { if (_rb != null) _rb.mass = Mathf.Max(0.1f, value); }
        }
        /// <summary>Tekne havadayken hiçbir pirate gaz uygulamasın.</summary>
        public bool NoGasWhenAirborne { get => _noGasWhenAirborne; set => _noGasWhenAirborne = value; }
        /// <summary>Normal gazın 0→tam kuvvete rampa süresi (sn).</summary>
        public float GasRampSeconds { get => _gasRampSeconds; set => _gasRampSeconds = Mathf.Max(0.01f, value); }
        /// <summary>Rampa boyunca minimum gaz kuvveti.</summary>
        public float MinGasForce { get => _minGasForce; set => _minGasForce = Mathf.Max(0f, value); }
        /// <summary>Bırakınca yavaş enerji (sn).</summary>
        public float GasReleaseSeconds { get => _gasReleaseSeconds; set => _gasReleaseSeconds = Mathf.Max(0.01f, value); }
        /// <summary>
        /// The curves are read straight from config rather than cached, and both are null when no
        /// config is assigned.
        /// </summary>
        public AnimationCurve GasRampCurve => _config != null ? _config.GasRampCurve : null;
        public AnimationCurve GasReleaseCurve => _config != null ? _config.GasReleaseCurve : null;

        /// <summary>Artefakt menzilli WaterRide ayarları — su sürüşü ve zemin dengeleyicisine birlikte uygulanır.</summary>
        public float WaterRideHeight
        {
            // Before OnStartNetwork builds the motor, this reads the cached field. Writes clamp to
            // at least 0.05 and push the same value into both motors so their ride heights agree;
            // writing 0.02 stores 0.05 everywhere.
            get => _waterRide != null ? _waterRide.RideHeight : _waterRideHeight;
            set
            {
                _waterRideHeight = Mathf.Max(0.05f, value);
                if (_waterRide != null) _waterRide.RideHeight = _waterRideHeight;
                if (_groundStabilizer != null) _groundStabilizer.WaterRideHeight = _waterRideHeight;
            }
        }
        /// <summary>Tekne dalgalanma genliği (m, zirve-zirve ≈ 2×). Artefakt menzili.</summary>
        public float WaterBobAmplitude
        {
            // The bob properties follow the same pattern: read from the motor once it exists,
            // clamp on write, then forward the value to the motor.
            get => _waterRide != null ? _waterRide.BobAmplitude : _waterBobAmplitude;
            set { _waterBobAmplitude = Mathf.Max(0f, value); if (_waterRide != null) _waterRide.BobAmplitude = _waterBobAmplitude; }
        }
        /// <summary>Dalgalanma frekansı (Hz). Artefakt menzili.</summary>
        public float WaterBobFrequency
        {
            get => _waterRide != null ? _waterRide.BobFrequency : _waterBobFrequency;
            set { _waterBobFrequency = Mathf.Max(0f, value); if (_waterRide != null) _waterRide.BobFrequency = _waterBobFrequency; }
        }
        /// <summary>Dalga boyu (m). Artefakt menzili.</summary>
        public float WaterBobWaveLength
        {
            get => _waterRide != null ? _waterRide.BobWaveLength : _waterBobWaveLength;
            set { _waterBobWaveLength = Mathf.Max(0.05f, value); if (_waterRide != null) _waterRide.BobWaveLength = _waterBobWaveLength; }
        }
        /// <summary>Durgunken tam etki için hız eşiği (m/s). Artefakt menzili.</summary>
        public float WaterBobSpeedThreshold
        {
            get => _waterRide != null ? _waterRide.BobSpeedThreshold : _waterBobSpeedThreshold;
            set { _waterBobSpeedThreshold = Mathf.Max(0f, value); if (_waterRide != null) _waterRide.BobSpeedThreshold = _waterBobSpeedThreshold; }
        }
        /// <summary>Hız eşiğinin üstünde tam söndürme (m/s). Artefakt menzili.</summary>
        public float WaterBobFadeRange
        {
            get => _waterRide != null ? _waterRide.BobFadeRange : _waterBobFadeRange;
            set { _waterBobFadeRange = Mathf.Max(0.01f, value); if (_waterRide != null) _waterRide.BobFadeRange = _waterBobFadeRange; }
        }

        // Cached per-boat physics components (resolved in OnStartNetwork).
        private NetworkBoat _boat;
        private Rigidbody _rb;
        private BuoyantBody _buoyancy;
        private BoatWaterRide _waterRide;
        private BoatGroundStabilizer _groundStabilizer;
        /// <summary>
        /// Reusable hit buffer for the grounded ray; hits beyond the first 8 are dropped.
        /// </summary>
        private readonly RaycastHit[] _groundedHits = new RaycastHit[8];
        /// <summary>
        /// Ids of every collider under this boat, filled once in OnStartNetwork and checked by
        /// IsSurfaceHit.
        /// </summary>
        private readonly HashSet<int> _ownColliderIds = new HashSet<int>();

        public override void Awake()
        {
            // Only the Tick callback is registered, so TimeManager_OnTick is the single simulation
            // entry point.
            SetTickCallbacks(TickCallback.Tick);
        }

        public override void OnStartNetwork()
        {
            base.OnStartNetwork();

            // Only logs; startup continues past this point.
            if (_config == null)
                Debug.LogError($"[BoatPhysicsController] No BoatPhysicsConfig assigned on '{name}' — boat physics will not function correctly.", this);

            _boat = GetComponent<NetworkBoat>();
            _rb = _boat.Rigidbody;

            // Continuous collision is set only on the server and only for a non-kinematic body,
            // because that is where the tick pushes the body.
            if (IsServerInitialized && _rb != null && !_rb.isKinematic)
                _rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;

            if (_rb != null) _rb.centerOfMass = new Vector3(0f, _config.CenterOfMassY, 0f);

            // BuoyantBody kuvvetlerini kendisi uygulamaz; bu controller'ın tick'i sürer.
            _buoyancy = GetComponent<BuoyantBody>();
            if (_buoyancy != null) _buoyancy.DrivenExternally = true;

            // Kendi collider'larımız — yer kontrolünde ve ışın isabetlerinde görmezden geliyoruz.
            _ownColliderIds.Clear();
            // Passing true includes inactive children, so colliders that are switched on later are
            // still excluded.
            Collider[] ownCols = GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < ownCols.Length; i++)
                if (ownCols[i] != null) _ownColliderIds.Add(StudyObjectIdentity.StudyInstanceId(ownCols[i]));

            // Runtime state seeded from designer config.
            _glideFriction = _config.GlideFriction;
            _noGasWhenAirborne = _config.NoGasWhenAirborne;
            _waterRideHeight = _config.WaterRideHeight;
            _gasRampSeconds = _config.GasRampSeconds;
            _minGasForce = _config.MinGasForce;
            _gasReleaseSeconds = _config.GasReleaseSeconds;
            _waterBobAmplitude = _config.WaterBobAmplitude;
            _waterBobFrequency = _config.WaterBobFrequency;
            _waterBobWaveLength = _config.WaterBobWaveLength;
            _waterBobSpeedThreshold = _config.WaterBobSpeedThreshold;
            _waterBobFadeRange = _config.WaterBobFadeRange;

            // Su/zemin motorları — parametreler tamamen BoatPhysicsConfig'ten.
            System.Func<RaycastHit, bool> surfaceTest = IsSurfaceHit;
            // Both motors get the same mask and the same IsSurfaceHit delegate as ComputeGrounded,
            // so all three agree on what counts as support.
            _waterRide = new BoatWaterRide(_rb, _boat, _config.WaterSurfaceMask, surfaceTest)
            {
                RideHeight = _waterRideHeight,
                ProbeAboveHull = _config.WaterProbeAboveHull,
                Spring = _config.WaterSpring,
                Damping = _config.WaterDamping,
                SampleRadius = _config.WaterSampleRadius,
                MinUpDot = _config.WaterMinUpDot,
                RideRayStartHeight = _config.RideRayStartHeight,
                AntiTunnelSnap = _config.AntiTunnelSnap,
                PointCount = _config.WaterSamplePointCount,
                BobAmplitude = _waterBobAmplitude,
                BobFrequency = _waterBobFrequency,
                BobWaveLength = _waterBobWaveLength,
                BobSpeedThreshold = _waterBobSpeedThreshold,
                BobFadeRange = _waterBobFadeRange,
            };
            // The stabilizer receives the same ride height as the water ride so that ground
            // alignment and hovering target one height.
            _groundStabilizer = new BoatGroundStabilizer(_rb, _boat, _config.WaterSurfaceMask, surfaceTest)
            {
                ConformToGround = _config.ConformToGround,
                AlignSpring = _config.GroundAlignSpring,
                AlignDamping = _config.GroundAlignDamping,
                AlignMinUpDot = _config.GroundAlignMinUpDot,
                MaxTiltDeg = _config.GroundAlignMaxTiltDeg,
                FlipUprightDot = _config.FlipUprightDot,
                FlipRecoverLift = _config.FlipRecoverLift,
                TiltClampMargin = _config.TiltClampMargin,
                TiltClampLerp = _config.TiltClampLerp,
                WaterProbeAboveHull = _config.WaterProbeAboveHull,
                WaterRideHeight = _waterRideHeight,
            };
        }

        protected override void TimeManager_OnTick()
        {
            // Nothing is simulated on clients or for a dead boat.
            if (!IsServerInitialized || _boat.IsDead)
                return;

            ApplyBiomePhysics();

            RaceState race = RaceState.Instance;
            // With no LevelBuilder present, buoyancy is assumed to be in use.
            bool useBuoyancy = LevelBuilder.Instance == null || LevelBuilder.UsesBuoyancy(LevelBuilder.Instance.CurrentMap);

            // Buoyancy maps with a confirmed water hit are driven by BuoyantBody;
            // everything else uses the ride/ground motors.
            bool grounded = ComputeGrounded();
            // All three must hold: a BuoyantBody exists, it reports InWater, and the map uses
            // buoyancy. Otherwise the ride and ground motors take over.
            if (_buoyancy != null && _buoyancy.InWater && useBuoyancy)
            {
                _buoyancy.ApplyBuoyancy((float)TimeManager.TickDelta, true);
                _groundStabilizer.ClampTilt(transform);
            }
            else
            {
                // Order matters: hover first, then align to the ground, then right a flipped hull,
                // and clamp tilt last so the clamp has the final say.
                _waterRide.Apply(transform, true);
                _groundStabilizer.ApplyGroundAlign(transform);
                _groundStabilizer.RecoverIfFlipped(transform);
                _groundStabilizer.ClampTilt(transform);

                // Kayma sürtünmesi: yerdeyken yatay hız bu değerle orantılı olarak sönümlenir.
                if (_glideFriction > 0f && grounded && _rb != null)
                {
                    // Vertical speed is untouched. Friction 0.5 with velocity (4, 1, 3) gives an
                    // acceleration of (-2, 0, -1.5).
                    Vector3 v = _rb.linearVelocity;
                    Vector3 flatVel = new Vector3(v.x, 0f, v.z);
                    _rb.AddForce(-flatVel * _glideFriction, ForceMode.Acceleration);
                }
            }

            // Heavy outranks Light, and Plank multiplies on top. For BaseMass 60 with Heavy and
            // Plank, 60 × 1.6 × 1.2 = 115.2, which also becomes the buoyancy displacement mass.
            if (_rb != null && _boat.BaseMass > 0f)
            {
                bool heavy = _boat.HasStatus(BoatStatusFlags.MassHeavy);
                bool light = _boat.HasStatus(BoatStatusFlags.MassLight);
                bool hasPlank = _boat.HasStatus(BoatStatusFlags.Plank);
                float mult = heavy ? 1.6f : (light ? 0.7f : 1f);
                if (hasPlank) mult *= 1.2f;
                float finalMass = _boat.BaseMass * mult;
                _rb.mass = finalMass;
                if (_buoyancy != null) _buoyancy.DisplacementMass = finalMass;
                _rb.centerOfMass = new Vector3(0f, _config.CenterOfMassY, 0f);
                if (hasPlank)
                {
                    // A plank adds horizontal drag of twice the horizontal velocity as
                    // acceleration, on top of any glide friction.
                    Vector3 v = _rb.linearVelocity;
                    Vector3 flatVel = new Vector3(v.x, 0f, v.z);
                    _rb.AddForce(-flatVel * 2f, ForceMode.Acceleration);
                }
            }

            // While the race forbids movement, gas state is cleared and the tick stops before gas,
            // boost and the speed clamp. Biome forces, the motors and mass have already been
            // applied above.
            if (race != null && !race.CanMove)
            {
                ClearGasVisuals();
                return;
            }

            BoatDefinition def = _boat.Definition;
            float radius = _boat.AttachmentRadius;
            float maxSpeed = _boat.MaxSpeed;
            float efficiency = def != null ? def.GasEfficiency : 1f;
            float tickDelta = (float)TimeManager.TickDelta;
            // Values from RaceState override the config whenever a race exists.
            float gasForce = race != null ? race.NormalGasForce : _config.NormalGasForce;
            float swirlBias = race != null ? race.SwirlBias : _config.SwirlBias;
            // The two statuses multiply, so a boat with both gets 1.5 × 0.55 = 0.825 of the base
            // force.
            float boostMul = (_boat.HasStatus(BoatStatusFlags.GasBoost) ? 1.5f : 1f) * (_boat.HasStatus(BoatStatusFlags.GasNerf) ? 0.55f : 1f);
            gasForce *= boostMul;
            float rampSeconds = _gasRampSeconds;
            float minGas = _minGasForce;
            float slowMul = _boat.HasStatus(BoatStatusFlags.Slow) ? _config.SlowMultiplier : 1f;

            // Boat index ile aktif pirate'ları bul (aynı boata binen tüm pirate'lar izlenir).
            IReadOnlyList<PiratePlayer> active = PiratePlayer.Active;
            // Every active pirate whose BoatIndex matches this boat applies its own gas, so
            // several pirates on one boat stack their forces.
            for (int k = 0; k < active.Count; k++)
            {
                PiratePlayer p = active[k];
                if (p == null || p.BoatIndex != _boat.BoatIndex) continue;

                TryApplyGasFromPlayer(p, radius, gasForce, swirlBias, rampSeconds, minGas, efficiency, slowMul,
                    tickDelta, grounded);
            }

            // The impulse is scaled by tick delta, so over one second it adds up to
            // ItemBoxBoostForce.
            if (_boat.IsSpeedBoosted)
                _rb.AddForce(transform.forward * _config.ItemBoxBoostForce * tickDelta, ForceMode.Impulse);

            SoftClampSpeed(maxSpeed);
        }

        /// <summary>Biome wind/drag — only while the shared tick still drives this boat.</summary>
        private void ApplyBiomePhysics()
        {
            if (_rb == null)
                return;

            // Wind is an acceleration, so it pushes boats of every mass equally; a near-zero
            // vector is skipped.
            Vector3 wind = BiomeController.WindForce;
            if (wind.sqrMagnitude > 0.0001f)
                _rb.AddForce(wind, ForceMode.Acceleration);

            float drag = BiomeController.LinearDragMul;
            // A multiplier of 1 or less adds no drag. At 1.5 with horizontal velocity (6, 0, 0),
            // the added acceleration is (-3, 0, 0).
            if (drag <= 1.0001f)
                return;

            Vector3 v = _rb.linearVelocity;
            Vector3 flat = new Vector3(v.x, 0f, v.z);
            _rb.AddForce(-flat * (drag - 1f), ForceMode.Acceleration);
        }

        private void ClearGasVisuals()
        {
            // Clears visuals, charge and tap state for this boat's pirates, so nothing carries
            // over while movement is frozen.
            IReadOnlyList<PiratePlayer> active = PiratePlayer.Active;
            for (int i = 0; i < active.Count; i++)
            {
                PiratePlayer p = active[i];
                if (p == null || p.BoatIndex != _boat.BoatIndex)
                    continue;
                p.Gas.SetGasVisual(false, 0f, 0f, false);
                p.Gas.ResetGasCharge();
                p.Gas.ResetNormalTapState();
            }
        }

        private Vector3 GasForceDir(PiratePlayer player, PirateInput input, float swirlBias)
        {
            // The push points opposite the pirate's outward direction, plus a tangential swirl
            // scaled by circular input clamped to ±1 and by the bias. With outward (1, 0, 0),
            // input 1 and bias 1, the swirl term is (0, 0, -1), giving about (-0.707, 0, -0.707).
            Vector3 outwardDir = player.GetOutwardDir(transform);
            Vector3 swirlBase = Vector3.Cross(Vector3.up, outwardDir);
            float swirlIntent = Mathf.Clamp(input.CircularMovement, -1f, 1f) * swirlBias;
            return (-outwardDir + (swirlBase * swirlIntent)).normalized;
        }

        private Vector3 GasThrustWorldPos(PiratePlayer player, float radius)
        {
            // Keeps the pirate's horizontal attach point but replaces its height, so the thrust
            // always acts at a fixed depth below the centre of mass.
            Vector3 thrustPos = player.GetAttachWorldPos(transform, radius);
            // Kuvveti kütle merkezinin GasForceDrop kadar altına uygula.
            thrustPos.y = _rb.worldCenterOfMass.y - _config.GasForceDrop;
            return thrustPos;
        }

        private bool TryApplyGasFromPlayer(PiratePlayer player, float radius,
            float gasForceBase, float swirlBias,
            float rampSeconds, float minGas, float efficiency, float slowMul, float tickDelta, bool grounded)
        {
            // Sersemlemiş pirate'lar gaz basamaz → tekne yalnızca ataletle kaymaya devam eder.
            if (!player.IsStunned && player.TryGetServerInput(out PirateInput input))
            {
                // NORMAL GAZ — tap=itme darbesi, hold=şarj. Basılıyken tap penceresi ilerler ve eşik
                // aşılınca basılı tutma onaylanır; bırakıldığında pencere hâlâ açıksa tap darbesi ateşlenir.
                if (input.NormalGas)
                {
                    // Tap-or-hold: the first pressed tick opens a window, and each held tick
                    // advances it until the threshold confirms a hold. Releasing while the window
                    // is still open fires the burst below; any open or confirmed state is reset on
                    // release.
                    if (!player.Gas.NormalTapConfirmedHold)
                    {
                        if (!player.Gas.NormalTapWindowOpen)
                            player.Gas.BeginNormalTapWindow();
                        if (player.Gas.AdvanceNormalTapWindow(tickDelta, _config.NormalGasTapThresholdSeconds))
                            player.Gas.ConfirmNormalHold();
                    }
                }
                else
                {
                    if (player.Gas.NormalTapWindowOpen)
                    {
                        Vector3 tapDir = GasForceDir(player, input, swirlBias);
                        Vector3 tapPos = GasThrustWorldPos(player, radius);
                        // The burst uses the tap force from config scaled only by efficiency and
                        // slow; race gas force and boost or nerf do not affect it.
                        _rb.AddForceAtPosition(tapDir * _config.NormalGasTapBurstForce * efficiency * slowMul,
                            tapPos, ForceMode.Impulse);
                        player.Gas.FireNormalTapBurst(_config.NormalGasTapCost);
                    }
                    if (player.Gas.NormalTapWindowOpen || player.Gas.NormalTapConfirmedHold)
                        player.Gas.ResetNormalTapState();
                }

                // Sustained thrust needs a confirmed hold, gas remaining, and either ground
                // contact or airborne gas being allowed.
                if (input.NormalGas && player.Gas.NormalTapConfirmedHold && player.Gas.HasGas
                    && (grounded || !_noGasWhenAirborne))
                {
                    Vector3 forceDir = GasForceDir(player, input, swirlBias);
                    player.Gas.AddGasCharge(tickDelta, rampSeconds);
                    var ramp = player.Gas.GasRampFactor(rampSeconds, _config.GasRampCurve);

                    // ChargeRamp blends from the minimum force to the depleted base force. For min
                    // 2, base 10, DepleteMul 1 and ramp 0.5, the force is 6, then efficiency and
                    // slow scale it.
                    float force = Mathf.Lerp(minGas, gasForceBase * ramp.DepleteMul, ramp.ChargeRamp);
                    float finalForce = force * efficiency * slowMul;

                    Vector3 thrustPos = GasThrustWorldPos(player, radius);

                    // ForceMode.Force at an off-centre point also adds torque; the gas cost is
                    // scaled by tick delta to match.
                    _rb.AddForceAtPosition(forceDir * finalForce, thrustPos, ForceMode.Force);

                    player.Gas.ConsumeGas(_config.NormalGasCost * tickDelta);

                    // The visual gets the force before efficiency and slow are applied.
                    player.Gas.SetGasVisual(true, force, ramp.ChargeRamp, input.MousePuff);
                    // Returning here skips release and regeneration, so gas regenerates only on
                    // ticks without sustained thrust, including ticks inside an unconfirmed tap
                    // window.
                    return true;
                }
            }
            else
                player.Gas.ResetNormalTapState();

            // Bırakınca yavaş enerji: eski görsel şiddetten 0'a kayar, ardından gaz yenilenir.
            if (player.Gas.IsGassing)
                player.Gas.BeginRelease();

            // The release visual decays from its last intensity over the release time, and gas
            // regenerates on the same tick.
            float decayIntensity = player.Gas.AdvanceReleaseDecay(tickDelta, _gasReleaseSeconds, _config.GasReleaseCurve);
            player.Gas.SetGasVisual(false, 0f, decayIntensity, false);
            player.Gas.RegenGas(tickDelta);
            return false;
        }

        private bool ComputeGrounded()
        {
            // With no Rigidbody, the boat counts as grounded.
            if (_rb == null)
                return true;

            // In water with a readable height, the boat is grounded when the local point 0.5 below
            // the pivot is within GroundContactDistance above the water surface.
            if (_buoyancy != null && _buoyancy.InWater && _buoyancy.Channel != null
                && _buoyancy.Channel.TryWaterHeight(transform.position, out float waterYNow))
            {
                Vector3 bottomNow = transform.TransformPoint(new Vector3(0f, -0.5f, 0f));
                return bottomNow.y <= waterYNow + _config.GroundContactDistance;
            }

            // The ray starts 0.2 above the pivot, so it reaches GroundContactDistance below the
            // pivot; a distance of 0.3 gives a 0.5 ray.
            Vector3 rayOrigin = transform.position + Vector3.up * 0.2f;
            float rayDist = 0.2f + _config.GroundContactDistance;

            // Triggers are ignored, and any hit that passes IsSurfaceHit is enough.
            int hitCount = Physics.RaycastNonAlloc(rayOrigin, Vector3.down, _groundedHits, rayDist, _config.WaterSurfaceMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hitCount; i++)
                if (IsSurfaceHit(_groundedHits[i])) return true;
            return false;
        }

        /// <summary>Supporting-surface test shared by grounded/align: counts geometry but never our own body,
        /// its colliders, or another boat or pirate — so climbing onto a hull can't tilt/hover anyone.</summary>
        private bool IsSurfaceHit(RaycastHit hit)
        {
            Collider c = hit.collider;
            if (c == null) return false;
            if (hit.rigidbody == _rb) return false;
            if (_ownColliderIds.Contains(StudyObjectIdentity.StudyInstanceId(c))) return false;
            // Only hits with a Rigidbody go through the boat and pirate lookups; static geometry
            // is accepted once it passes the earlier checks.
            if (hit.rigidbody != null)
            {
                if (c.GetComponentInParent<NetworkBoat>() != null) return false;
                if (c.GetComponentInParent<PiratePlayer>() != null) return false;
            }
            return true;
        }

        private void SoftClampSpeed(float maxSpeed)
        {
            Vector3 v = _rb.linearVelocity;
            Vector3 flat = new Vector3(v.x, 0f, v.z);
            float speed = flat.magnitude;
            // Only horizontal speed is clamped. Each tick removes half of the overshoot as a
            // velocity change, so at speed 20 with a limit of 15, 2.5 m/s is taken off.
            if (speed > maxSpeed && speed > 0.001f)
            {
                float overflow = speed - maxSpeed;
                _rb.AddForce(-flat.normalized * overflow * 0.5f, ForceMode.VelocityChange);
            }
        }
    }
}
