using System;
using UnityEngine;

namespace TalbeRen.Boats
{
    /// <summary>
    /// Floats a boat on water and gives that surface a randomly drifting, bobbing motion.
    /// Holds its own tuning (ride height / spring / damping).
    ///
    /// Works through rigidbody forces; the only position writes are the anti-tunnel snap,
    /// done through <see cref="NetworkBoat.Teleport"/> when a boat is present.
    /// Uses <see cref="Physics.RaycastNonAlloc"/> with a reusable hit buffer.
    /// </summary>
    public class BoatWaterRide
    {
        private readonly Rigidbody _rb;
        private readonly NetworkBoat _boat;
        private readonly LayerMask _surfaceMask;
        private readonly Func<RaycastHit, bool> _isSurfaceHit;
        /// <summary>
        /// Hits beyond these 8 slots are not returned by RaycastNonAlloc.
        /// </summary>
        private readonly RaycastHit[] _hits = new RaycastHit[8];

        /// <summary>Target distance between the probe points and the water surface.</summary>
        public float RideHeight = 0.3f;
        /// <summary>How far above the probe point the ray starts before it goes down to find the surface.</summary>
        public float ProbeAboveHull = 0.45f;
        public float Spring = 42f;
        public float Damping = 7.5f;
        /// <summary>Radius of the probe ring.</summary>
        public float SampleRadius = 0.32f;
        /// <summary>
        /// Minimum dot(normal, up) to accept a hit. Steeper hits are ignored so we don't
        /// ride shore geometry like the steep side of a beach.
        /// </summary>
        public float MinUpDot = 0.55f;
        /// <summary>
        /// Minimum height above the probe point at which the ray starts.
        /// </summary>
        public float RideRayStartHeight = 2.5f;
        /// <summary>
        /// If any probe ends up more than this far under the surface, snap the hull up so the
        /// next probe pass sees it on the surface.
        /// </summary>
        public float AntiTunnelSnap = 0.5f;

        /// <summary>Number of surface probes laid around the floor. More = better wave smoothing, more raycasts/frame.</summary>
        public int PointCount = 8;
        /// <summary>How fast the surface drifts up and down at each probe location.</summary>
        public float BobFrequency = 0.5f;
        /// <summary>Wrap length of the surface wave in world units.</summary>
        public float BobWaveLength = 0.6f;
        /// <summary>Horizontal speed above which the bob starts to fade.</summary>
        public float BobSpeedThreshold = 3f;
        /// <summary>Speed range over which the bob fades from full amplitude to zero.</summary>
        public float BobFadeRange = 2f;

        private const float DebugArrowScale = 0.15f;
        private readonly Vector2 _waveDir;
        private readonly float _phaseOffset;

        /// <summary>Peak vertical excursion applied on top of the ride height.</summary>
        public float BobAmplitude;

        public BoatWaterRide(Rigidbody rb, NetworkBoat boat, LayerMask surfaceMask, Func<RaycastHit, bool> isSurfaceHit)
        {
            _rb = rb;
            _boat = boat;
            _surfaceMask = surfaceMask;
            _isSurfaceHit = isSurfaceHit;

            // Each instance gets its own random wave direction and phase, so boats do not bob in
            // step.
            float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            _waveDir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            _phaseOffset = UnityEngine.Random.Range(0f, 100f);
        }

        /// <summary>
        /// Probes a ring centered on the boat, each returning its own water surface
        /// height which also drifts over time. Tilt and swell fall out of the per-probe
        /// spring/damping automatically.
        /// </summary>
        public void Apply(Transform transform, bool drawForceArrows = false)
        {
            if (_rb == null) return;

            // Clamped to 0.1–1.1 whatever the field holds.
            float r = Mathf.Clamp(SampleRadius, 0.1f, 1.1f);
            float probeAbove = Mathf.Max(ProbeAboveHull, RideRayStartHeight);
            // With defaults, probeAbove is max(0.45, 2.5) = 2.5 and maxDistance is 3.55, so the
            // ray reaches 1.05 below the probe point.
            float maxDistance = probeAbove + Mathf.Max(0.05f, RideHeight) + 0.75f;  // +0.75m – ride height tolerance for steep waves.
            // At least one probe, matching the divisor used in ApplyPoint.
            int count = Mathf.Max(1, PointCount);

            // Bob fades out once the boat has real momentum — a fast boat is "riding
            // through" the swell instead of riding on top of it.
            Vector3 v = _rb.linearVelocity;
            float speed = new Vector2(v.x, v.z).magnitude;
            // The fade is 1 at or below BobSpeedThreshold and 0 at threshold + range. With
            // defaults, 4 m/s gives 0.5.
            float bobFade = 1f - Mathf.Clamp01((speed - BobSpeedThreshold) / Mathf.Max(0.01f, BobFadeRange));
            float bobAmplitude = BobAmplitude * bobFade;

            // Track worst-case penetration across probes this frame. Used by the snap fallback below.
            float maxPenetration = 0f;
            for (int i = 0; i < count; i++)
            {
                // Place probes on a ring around the boat.
                float theta = (float)i / count * Mathf.PI * 2f;
                // Probes are evenly spaced starting at local +X. With 8, they are 45° apart.
                float localX = Mathf.Cos(theta) * r;
                float localZ = Mathf.Sin(theta) * r;
                ApplyPoint(transform, localX, localZ, probeAbove, maxDistance, bobAmplitude, drawForceArrows, ref maxPenetration);
            }

            // Anti-tunneling: if any probe is more than AntiTunnelSnap under the surface,
            // snap the hull up by the excess.
            if (maxPenetration > AntiTunnelSnap)
            {
                // Cancel any downward velocity so the snap doesn't just get undone by gravity next step.
                var v2 = _rb.linearVelocity;
                // Upward velocity is kept, so a rising hull is not slowed.
                if (v2.y < 0f)
                {
                    v2.y = 0f;
                    _rb.linearVelocity = v2;
                }

                // Rotation is kept as it is; only the height changes.
                var snap = _rb.position + Vector3.up * (maxPenetration - AntiTunnelSnap);
                // When a boat is present, the position change goes through it instead of the
                // rigidbody.
                if (_boat != null)
                {
                    _boat.Teleport(snap, _rb.rotation);
                }
                else
                {
                    _rb.position = snap;
                }
            }
        }

        private void ApplyPoint(Transform transform, float localX, float localZ, float probeAbove, float maxDistance, float bobAmplitude, bool drawForceArrow, ref float maxPenetration)
        {
            // The probe point sits 0.5 m below the transform, in boat-local space.
            var probeOrigin = transform.TransformPoint(new Vector3(localX, -0.5f, localZ));
            var rayStart = probeOrigin + Vector3.up * probeAbove;

            // Check all hits along the ray and ride the closest one that passes the surface filter.
            int hitCount = Physics.RaycastNonAlloc(rayStart, Vector3.down, _hits, maxDistance,
                _surfaceMask, QueryTriggerInteraction.Ignore);

            float closestDist = float.PositiveInfinity;
            RaycastHit hit = default;
            bool haveHit = false;
            for (int i = 0; i < hitCount; i++)
            {
                var candidate = _hits[i];
                if (!_isSurfaceHit(candidate)) continue;
                if (Vector3.Dot(candidate.normal, Vector3.up) < MinUpDot) continue;  // shoreline / cliff guard
                // Using >= keeps the earlier of equal-distance hits, and the choice does not rely
                // on the buffer order.
                if (candidate.distance >= closestDist) continue;
                closestDist = candidate.distance;
                hit = candidate;
                haveHit = true;
            }
            // Without an accepted hit, this probe adds no force and no penetration.
            if (!haveHit) return;

            // Positive means the surface is below the probe point, negative means the probe is
            // under water. With probeAbove 2.5 and a hit at 2.0, the surface is 0.5 above the
            // probe, so penetration is 0.5.
            float surfaceBelowRayStart = hit.distance - probeAbove;
            float penetration = -surfaceBelowRayStart;
            if (penetration > maxPenetration) maxPenetration = penetration;

            // The surface drifts – the target ride height is offset by the wave at the
            // probe's world position.
            float targetHeight = RideHeight;
            if (bobAmplitude > 0f)
            {
                // Swell is a shared world-space wave front. localX/localZ are boat-local,
                // so dot the probe offset from the boat against the wave direction in world
                // XZ: phase then follows world position and isn't tied to the boat's rotation.
                float wavelength = Mathf.Max(0.05f, BobWaveLength);
                float worldOffsetX = probeOrigin.x - transform.position.x;
                float worldOffsetZ = probeOrigin.z - transform.position.z;
                // The phase is in wavelengths. A probe 0.3 along the wave direction with
                // wavelength 0.6 is half a cycle out from the centre.
                float phase = (worldOffsetX * _waveDir.x + worldOffsetZ * _waveDir.y) / wavelength;
                // Sine over t·2π repeats every 1, so only the fractional part of the random offset
                // shifts the swell between instances.
                float t = phase + Time.time * BobFrequency + _phaseOffset;
                targetHeight += Mathf.Sin(t * Mathf.PI * 2f) * bobAmplitude;
            }

            float compression = targetHeight - surfaceBelowRayStart;
            if (compression <= 0f) return; // hull is clear of this probe's local surface — nothing to do

            var velocityAtPoint = _rb.GetPointVelocity(probeOrigin);
            float dampingVelocity = Vector3.Dot(velocityAtPoint, hit.normal);
            float forceMag = compression * Spring - dampingVelocity * Damping;
            // Strong upward motion along the normal can cancel the spring, and the probe then adds
            // nothing. It never pulls the hull down.
            if (forceMag <= 0f) return;

            // Scaling by mass makes Spring and Damping independent of boat mass. With 8 probes
            // each compressed 0.1 and no damping, each adds 0.525 × mass, for 4.2 × mass in total.
            float scaled = forceMag * _rb.mass / Mathf.Max(1, PointCount);
            var force = hit.normal * scaled;
            _rb.AddForceAtPosition(force, probeOrigin, ForceMode.Force);
        }
    }
}
