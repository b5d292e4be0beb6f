using FishNet.Object;
using FishNet.Object.Synchronizing;
using TalbeRen.Boats;
using UnityEngine;

namespace TalbeRen.Players
{
    /// <summary>
    /// Networked gas resource for a pirate: tank level, depletion and recovery, regen delay,
    /// normal-tap bursts and the gas-boost ramp/release state used by visuals.
    /// Attach to the pirate prefab.
    /// </summary>
    [DisallowMultipleComponent]
    public class PirateGas : NetworkBehaviour
    {
        [Tooltip("Base gas tuning data (max fuel, regen rate, recovery threshold). Required.")]
        [SerializeField] private PirateGasConfig _config;

        // Host-only power fraction of the active gas boost (0..1).
        // Feeds the release-decay tail; never replicated (clients use the GasPowerFraction visual).
        private float _hostPowerFraction;
        private PiratePlayer _player;
        // Cached physics for the gas ramp/release curves used by the visual power model.
        private BoatPhysicsController _visualPhysics;

        public readonly SyncVar<float> _svGasEnergy = new(new SyncTypeSettings(0f));
        public readonly SyncVar<bool> _svGasDepleted = new(new SyncTypeSettings(0f));
        public readonly SyncVar<float> _svRegenDelayTimer = new(new SyncTypeSettings(0f));
        public readonly SyncVar<float> _svGasCharge = new(new SyncTypeSettings(0f));
        public readonly SyncVar<float> _svGasFxForce = new(new SyncTypeSettings(0f));

        // Max visual advance per GasPowerFraction sample, in seconds.
        private const float MaxVisualStep = 0.25f;
        private int _visualFrame = -1;
        private float _visualTime;
        // First field after the existing serialized sync fields so they keep their sync indices.
        public readonly SyncVar<int> _svGasBurstSequence = new(new SyncTypeSettings(0f));

        // Normal-tap burst state.
        public readonly SyncVar<bool> _svNormalTapWindowOpen = new(new SyncTypeSettings(0f));
        public readonly SyncVar<float> _svNormalTapPressTimer = new(new SyncTypeSettings(0f));
        public readonly SyncVar<bool> _svNormalTapConfirmedHold = new(new SyncTypeSettings(0f));
        public readonly SyncVar<int> _svGasTapSequence = new(new SyncTypeSettings(0f));

        // Release-decay state.
        public readonly SyncVar<float> _svReleaseFractionStart = new(new SyncTypeSettings(0f));
        public readonly SyncVar<float> _svReleaseChargeStart = new(new SyncTypeSettings(0f));
        public readonly SyncVar<float> _svReleaseTimer = new(new SyncTypeSettings(0f));

        // Mouse-release tracking so a long mouse hold registers exactly one burst.
        public readonly SyncVar<bool> _svMousePuffHeld = new(new SyncTypeSettings(0f));

        public readonly SyncVar<bool> _svIsGassing = new(new SyncTypeSettings(0f));

        public float GasEnergy
        {
            get => _svGasEnergy.Value;
            private set => _svGasEnergy.Value = value;
        }

        public bool GasDepleted
        {
            get => _svGasDepleted.Value;
            private set => _svGasDepleted.Value = value;
        }

        private float RegenDelayTimer
        {
            get => _svRegenDelayTimer.Value;
            set => _svRegenDelayTimer.Value = value;
        }

        /// <summary>Seconds of continuous gassing so far (0→GasRampSeconds). Drives the gentle ramp-up.</summary>
        public float GasCharge
        {
            get => _svGasCharge.Value;
            private set => _svGasCharge.Value = value;
        }

        /// <summary>
        /// Gas force applied while gassing (0 when not gassing); drives gas FX.
        /// </summary>
        public float GasFxForce
        {
            get => _svGasFxForce.Value;
            private set => _svGasFxForce.Value = value;
        }

        /// <summary>
        /// Current 0..1 fraction of the gas boost for FX, advanced locally at most once per frame
        /// from the replicated gassing state and the boat's ramp/release curves.
        /// </summary>
        public float GasPowerFraction
        {
            get
            {
                // Time.frameCount rebases at most once per frame; repeated callers reuse the result.
                if (_visualFrame != Time.frameCount)
                {
                    // The first sample uses zero elapsed time; later samples use the clamped time delta.
                    float dt = _visualFrame < 0 ? 0f : Mathf.Min(Time.time - _visualTime, MaxVisualStep);
                    _visualFrame = Time.frameCount;
                    _visualTime = Time.time;
                    AdvanceVisualPower(dt);
                }
                return _visualFraction;
            }
        }

        public int GasBurstSequence
        {
            get => _svGasBurstSequence.Value;
            private set => _svGasBurstSequence.Value = value;
        }

        public bool NormalTapWindowOpen
        {
            get => _svNormalTapWindowOpen.Value;
            private set => _svNormalTapWindowOpen.Value = value;
        }

        public float NormalTapPressTimer
        {
            get => _svNormalTapPressTimer.Value;
            private set => _svNormalTapPressTimer.Value = value;
        }

        public bool NormalTapConfirmedHold
        {
            get => _svNormalTapConfirmedHold.Value;
            private set => _svNormalTapConfirmedHold.Value = value;
        }

        public int GasTapSequence
        {
            get => _svGasTapSequence.Value;
            private set => _svGasTapSequence.Value = value;
        }

        private float ReleaseFractionStart
        {
            get => _svReleaseFractionStart.Value;
            set => _svReleaseFractionStart.Value = value;
        }

        private float ReleaseChargeStart
        {
            get => _svReleaseChargeStart.Value;
            set => _svReleaseChargeStart.Value = value;
        }

        private float ReleaseTimer
        {
            get => _svReleaseTimer.Value;
            set => _svReleaseTimer.Value = value;
        }

        private bool MousePuffHeld
        {
            get => _svMousePuffHeld.Value;
            set => _svMousePuffHeld.Value = value;
        }

        public bool IsGassing
        {
            get => _svIsGassing.Value;
            private set => _svIsGassing.Value = value;
        }

        private float _visualCharge;
        /// <summary>
        /// Client-side replay driven only by the replicated IsGassing flag and the boat's curves;
        /// the host-only _hostPowerFraction is never read here.
        /// </summary>
        private float _visualFraction;
        private bool _visualWasGassing;

        // Release-tail replay (matches the host's AdvanceReleaseDecay).
        private float _visualReleaseFractionStart;
        private float _visualReleaseChargeStart;
        private float _visualReleaseTimer;

        public override void OnStartNetwork()
        {
            base.OnStartNetwork();

            // Only logs and carries on; every member that reads _config (MaxGas, ConsumeGas,
            // RegenGas) will then throw.
            if (_config == null)
            {
                Debug.LogError($"[PirateGas] No PirateGasConfig assigned on '{name}' — gas will not function correctly.", this);
            }

            _player = GetComponent<PiratePlayer>();
            // Runs on server and clients alike, so every instance starts with no ramp and no
            // release tail.
            ResetVisualPower();
        }

        // Clears the locally simulated ramp/release state.
        private void ResetVisualPower()
        {
            _visualWasGassing = false;
            _visualCharge = 0f;
            _visualFraction = 0f;
            _visualReleaseFractionStart = 0f;
            _visualReleaseChargeStart = 0f;
            _visualReleaseTimer = 0f;
        }

        // `dt` is local time elapsed since the previous sample (already clamped by caller).
        // Mirrors the host's gas ramp and release-decay curves.
        private void AdvanceVisualPower(float dt)
        {
            var boat = _player != null ? _player.Boat : null;
            // Without a boat the whole replay is cleared, so the next boat ramps from zero instead
            // of finishing an old tail.
            if (boat == null)
            {
                ResetVisualPower();
                return;
            }

            // Re-fetched only when the boat object changes, which avoids a GetComponent call on
            // every sample.
            if (_visualPhysics == null || _visualPhysics.gameObject != boat.gameObject)
            {
                _visualPhysics = boat.GetComponent<BoatPhysicsController>();
            }

            if (_visualPhysics == null)
            {
                // State is left frozen, so GasPowerFraction keeps returning its last value until
                // physics is found.
                return;
            }

            bool gassing = IsGassing;
            if (gassing)
            {
                float rampSeconds = _visualPhysics.GasRampSeconds;
                // Charge stops at rampSeconds, so the curve is never sampled past 1. Example: 0.5
                // s ramp at 0.02 s per frame is full after 25 frames.
                _visualCharge = Mathf.Min(_visualCharge + dt, rampSeconds);
                // A ramp of 0.001 s or less counts as instant, which also avoids dividing by zero.
                float charge01 = rampSeconds > 0.001f ? Mathf.Clamp01(_visualCharge / rampSeconds) : 1f;
                AnimationCurve rampCurve = _visualPhysics.GasRampCurve;
                _visualFraction = rampCurve != null ? Mathf.Clamp01(rampCurve.Evaluate(charge01)) : charge01;
            }
            else
            {
                // On the first non-gassing sample, the release scales down from the fraction and
                // charge reached at that moment.
                if (_visualWasGassing)
                {
                    _visualReleaseFractionStart = _visualFraction;
                    _visualReleaseChargeStart = _visualCharge;
                    _visualReleaseTimer = 0f;
                }

                // The timer keeps growing while idle; time01 clamps at 1, so p holds at the
                // curve's end value.
                _visualReleaseTimer += dt;
                float releaseSeconds = _visualPhysics.GasReleaseSeconds;
                float time01 = releaseSeconds > 0.001f ? Mathf.Clamp01(_visualReleaseTimer / releaseSeconds) : 1f;
                AnimationCurve releaseCurve = _visualPhysics.GasReleaseCurve;
                // Default fade is linear. Example: release 0.4 s, timer 0.1 s gives p 0.75, so
                // fraction 0.8 becomes 0.6.
                float p = releaseCurve != null ? Mathf.Clamp01(releaseCurve.Evaluate(time01)) : 1f - time01;
                // Charge decays with the fraction, so gassing again mid-tail resumes the ramp from
                // the decayed charge, not from zero.
                _visualCharge = _visualReleaseChargeStart * p;
                _visualFraction = _visualReleaseFractionStart * p;
            }

            _visualWasGassing = gassing;
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            GasEnergy = MaxGas;
            IsGassing = false;
            GasFxForce = 0f;
            GasBurstSequence = 0;
            MousePuffHeld = false;
        }

        // ----- Per-tick ramp helpers -----

        /// <summary>Accumulates gas-boost ramp charge up to <paramref name="rampSeconds"/>. Server only.</summary>
        public void AddGasCharge(float dt, float rampSeconds)
        {
            if (IsServerInitialized)
            {
                GasCharge = Mathf.Min(GasCharge + dt, rampSeconds);
            }
        }

        /// <summary>Clears gas-boost ramp charge (gas ended). Server only.</summary>
        public void ResetGasCharge()
        {
            // Skips the SyncVar write when charge is already zero.
            if (IsServerInitialized && GasCharge != 0f)
            {
                GasCharge = 0f;
            }
        }

        /// <summary>
        /// Gas-boost ramp factor from the current charge, plus a multiplier that fades the boost
        /// as the tank falls below 30% of max.
        /// </summary>
        public GasRamp GasRampFactor(float rampSeconds, AnimationCurve rampCurve = null)
        {
            float t01 = rampSeconds > 0.001f ? Mathf.Clamp01(GasCharge / rampSeconds) : 1f;
            float chargeRamp = rampCurve != null ? Mathf.Clamp01(rampCurve.Evaluate(t01)) : t01;
            // A MaxGas of 0.001 or less counts as empty, giving a multiplier of 0.
            float fill = MaxGas > 0.001f ? GasEnergy / MaxGas : 0f;
            float recover = 0.3f;
            // The limit is fixed at 0.3 here, not read from GasRecoverPercent. Example: 15 of 100
            // gives fill 0.15 and a multiplier of 0.5; 30 or more gives 1.
            float depleteMul = recover > 0.001f ? Mathf.Clamp01(fill / recover) : 1f;
            return new GasRamp(chargeRamp, depleteMul);
        }

        /// <summary>
        /// One server tick of gas-boost ramp and depletion-recovery scaling.
        /// </summary>
        public readonly struct GasRamp
        {
            public readonly float ChargeRamp;
            public readonly float DepleteMul;

            public GasRamp(float chargeRamp, float depleteMul)
            {
                ChargeRamp = chargeRamp;
                DepleteMul = depleteMul;
            }
        }

        // ----- Normal-tap burst methods -----

        /// <summary>Opens the normal-tap detection window. Server only.</summary>
        public void BeginNormalTapWindow()
        {
            if (IsServerInitialized)
            {
                NormalTapWindowOpen = true;
                // Each new window times from zero.
                NormalTapPressTimer = 0f;
            }
        }

        /// <summary>Advances the normal-tap window timer and returns whether the threshold was exceeded. Server only.</summary>
        public bool AdvanceNormalTapWindow(float dt, float thresholdSeconds)
        {
            if (!IsServerInitialized)
            {
                return false;
            }

            NormalTapPressTimer += dt;
            // Keeps returning true on every later tick until BeginNormalTapWindow or
            // ResetNormalTapState zeroes the timer; window state is not checked.
            return NormalTapPressTimer >= thresholdSeconds;
        }

        /// <summary>
        /// Latches that a long hold has started on this normal press and
        /// closes the tap window. Server only.
        /// </summary>
        public void ConfirmNormalHold()
        {
            if (IsServerInitialized)
            {
                NormalTapWindowOpen = false;
                NormalTapConfirmedHold = true;
            }
        }

        /// <summary>Fires the short normal-tap burst (consumes tap gas + bumps the tap sequence). Server only.</summary>
        public void FireNormalTapBurst(float tapCost)
        {
            if (IsServerInitialized)
            {
                // Goes through ConsumeGas, so a tap restarts the regen delay and can deplete the
                // tank; cost above the current level just empties it to 0.
                ConsumeGas(tapCost);
                // Each burst leaves a distinct counter value, so a new tap can be told apart from
                // an earlier one.
                GasTapSequence++;
            }
        }

        /// <summary>Resets the normal-tap window/timer/confirm state without clearing <c>GasEnergy</c> or regen delay. Server only.</summary>
        public void ResetNormalTapState()
        {
            if (IsServerInitialized)
            {
                NormalTapWindowOpen = false;
                NormalTapConfirmedHold = false;
                NormalTapPressTimer = 0f;
            }
        }

        public void ConsumeGas(float amount)
        {
            if (IsServerInitialized)
            {
                GasEnergy = Mathf.Clamp(GasEnergy - amount, 0f, MaxGas);
                // Every call restarts the full delay, even a zero amount.
                RegenDelayTimer = _config.GasRegenDelay;
                // Treat near-empty as depleted to avoid float residue.
                if (GasEnergy <= 0.01f)
                {
                    // The depleted flag is set only here and cleared only by recovery in RegenGas,
                    // a respawn or an inspection refill.
                    GasDepleted = true;
                }
            }
        }

        public void RegenGas(float dt)
        {
            if (!IsServerInitialized)
            {
                return;
            }

            if (RegenDelayTimer > 0f)
            {
                RegenDelayTimer = Mathf.Max(0f, RegenDelayTimer - dt);
                // A tick spent counting down adds no gas and leftover dt is dropped. Example:
                // delay 1 s, then 18/s from empty reaches 35 of 100 after about 2.9 s.
                return;
            }

            GasEnergy = Mathf.Clamp(GasEnergy + _config.GasRegenPerSec * dt, 0f, MaxGas);

            // Hysteresis: once depleted, gas stays locked until RecoveryThreshold, not merely
            // above empty.
            if (GasDepleted && GasEnergy >= RecoveryThreshold)
            {
                GasDepleted = false;
            }
        }

        /// <summary>
        /// Host: sets the replicated gassing flag and FX force, latches the power fraction for the
        /// release tail, and bumps the burst sequence on each new mouse puff. Server only.
        /// </summary>
        public void SetGasVisual(bool on, float appliedForce, float powerFraction, bool mousePuff)
        {
            if (IsServerInitialized)
            {
                // Writes only on change so the replicated flag is not set again with the same
                // value.
                if (IsGassing != on)
                {
                    IsGassing = on;
                }

                GasFxForce = on ? Mathf.Max(0f, appliedForce) : 0f;
                // BeginRelease latches whatever was passed here last, so calling this with
                // on=false and fraction 0 first starts a tail from 0.
                _hostPowerFraction = Mathf.Clamp01(powerFraction);

                bool puff = on && mousePuff;
                // Counts only the rising edge of a puff: a held mouse bumps the sequence once, and
                // any call with on=false re-arms it.
                if (puff && !MousePuffHeld)
                {
                    GasBurstSequence++;
                }

                MousePuffHeld = puff;
            }
        }

        /// <summary>Latches the host power fraction + charge at the instant gas ends so the tail decays smoothly. Server only.</summary>
        public void BeginRelease()
        {
            if (IsServerInitialized)
            {
                ReleaseFractionStart = _hostPowerFraction;
                ReleaseChargeStart = GasCharge;
                ReleaseTimer = 0f;
            }
        }

        /// <summary>Advances the release-decay tail (per-tick curve-driven spool-down). Server only. Returns this tick's power fraction.</summary>
        public float AdvanceReleaseDecay(float dt, float releaseSeconds, AnimationCurve releaseCurve)
        {
            if (!IsServerInitialized)
            {
                return 0f;
            }

            // Nothing to decay: charge is zeroed and the timer is not advanced.
            if (ReleaseFractionStart <= 0f && ReleaseChargeStart <= 0f)
            {
                if (GasCharge != 0f)
                {
                    GasCharge = 0f;
                }
                return 0f;
            }

            ReleaseTimer += dt;
            float time01 = releaseSeconds > 0.001f ? Mathf.Clamp01(ReleaseTimer / releaseSeconds) : 1f;
            float p = releaseCurve != null ? Mathf.Clamp01(releaseCurve.Evaluate(time01)) : (1f - time01);

            // Like the client replay, charge decays with the fraction, so AddGasCharge resumes
            // from this value if gas restarts mid-tail.
            GasCharge = ReleaseChargeStart * p;
            return ReleaseFractionStart * p;
        }

        public void RefillForInspection()
        {
            if (!IsServerInitialized)
            {
                return;
            }

            // Refill happens only while StudyMapInspection.Enabled is true.
            if (!StudyMapInspection.Enabled)
            {
                return;
            }

            GasEnergy = MaxGas;
            GasDepleted = false;
            RegenDelayTimer = 0f;
        }

        /// <summary>Restores gas to full at a fresh spawn. Server only.</summary>
        public void ResetForRespawn()
        {
            if (IsServerInitialized)
            {
                GasEnergy = MaxGas;
                GasDepleted = false;
                RegenDelayTimer = 0f;
                GasCharge = 0f;
                ReleaseFractionStart = 0f;
                ReleaseChargeStart = 0f;
                ReleaseTimer = 0f;
                ResetNormalTapState();
                // Clears IsGassing, FX force, the host fraction and the mouse-puff latch; burst
                // and tap sequences keep counting.
                SetGasVisual(false, 0f, 0f, false);
            }
        }

        public void ForceStopGassing()
        {
            if (IsServerInitialized)
            {
                // Only the flag is cleared; FX force, charge and the puff latch are left as they
                // are, and clients start their own release tail from this edge.
                IsGassing = false;
            }
        }
        public float MaxGas
        {
            get
            {
                return _config.MaxGas;
            }
        }

        public bool HasGas
        {
            get
            {
                // A depleted tank stays unusable even after refilling past 0.01, until the
                // recovery threshold clears the flag.
                return !GasDepleted && GasEnergy > 0.01f;
            }
        }

        /// <summary>
        /// Gas level that must be refilled after depletion before gas can be used again.
        /// </summary>
        private float RecoveryThreshold
        {
            get
            {
                // Example: 100 max at 0.35 needs 35 gas before use resumes.
                return MaxGas * _config.GasRecoverPercent;
            }
        }

    }
}
