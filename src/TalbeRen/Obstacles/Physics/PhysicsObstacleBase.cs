using System.Collections.Generic;
using TalbeRen.Boats;
using UnityEngine;

namespace TalbeRen.Obstacles.Physics
{
    /// <summary>
    /// Base for deterministic physics obstacles (e.g. Punch). Subclasses register into <see cref="Ticked"/>
    /// while enabled and receive <see cref="ITickedObstacle.ObstacleTick"/> calls. Every pseudorandom choice
    /// mixes the tick number into the instance's own seed, so the same (seed, tick) produces the same result
    /// on every machine.
    /// </summary>
    [DisallowMultipleComponent]
    public abstract class PhysicsObstacleBase : MonoBehaviour, ITickedObstacle
    {
        /// <summary>Registry of every enabled instance.</summary>
        public static readonly List<ITickedObstacle> Ticked = new();

        [Header("Aktiflik")]
        [Tooltip("Awake'te başlangıç aktiflik durumu.")]
        [SerializeField] private bool _startActive = true;

        [Header("Deterministik RNG")]
        [Tooltip("Bu örneğe özel tohum — aynı sahnedeki iki engel aynı tick'te FARKLI (ama yine deterministik) " +
                 "rastgelelik üretsin diye. Aynı (seed, tick, salt) HER makinede AYNI sonucu verir.")]
        [SerializeField] private int _seed;

        public bool IsActive { get; private set; }

        protected virtual void Awake()
        {
            // Assigned directly, so OnActivated and OnDeactivated do not fire for the starting
            // state.
            IsActive = _startActive;
        }

        protected virtual void OnEnable()
        {
            // The Contains check prevents double registration, so one instance is never ticked
            // twice for the same tick.
            if (!Ticked.Contains(this))
            {
                Ticked.Add(this);
            }
        }

        protected virtual void OnDisable()
        {
            // Safe even if never added — List.Remove is a no-op.
            Ticked.Remove(this);
        }

        /// <summary>
        /// Toggles activity; raises <see cref="OnActivated"/> or <see cref="OnDeactivated"/> when the state changes.
        /// </summary>
        public void SetActive(bool on)
        {
            // Same-state calls return early, so the hooks fire only on real transitions.
            if (IsActive == on)
            {
                return;
            }

            IsActive = on;

            if (on)
            {
                OnActivated();
            }
            else
            {
                OnDeactivated();
            }
        }

        protected virtual void OnActivated() { }

        protected virtual void OnDeactivated() { }

        void ITickedObstacle.ObstacleTick(int tick, float dt, float time)
        {
            // Inactive obstacles stay in Ticked but skip OnTick. Disabling the component removes
            // them from Ticked instead.
            if (!IsActive)
            {
                return;
            }

            OnTick(tick, dt, time);
        }

        protected virtual void OnTick(int tick, float dt, float time) { }

        /// <summary>
        /// 32-bit integer hash (Wang-style avalanche) mixing seed ⊕ tick ⊕ salt, so consecutive ticks produce
        /// unrelated outputs.
        /// </summary>
        protected uint HashTick(int tick, int salt)
        {
            // Relies on wrapping (unchecked) uint arithmetic. The cast keeps negative seeds and
            // ticks usable.
            uint x = (uint)(_seed ^ tick ^ salt);
            x = (x ^ 61u) ^ (x >> 16);
            x += x << 3;
            x ^= x >> 4;
            x *= 0x27D4EB2D;
            x ^= x >> 15;
            return x;
        }

        /// <summary>Deterministic float in [min, max] derived from (seed, tick, salt).</summary>
        protected float RandRange(int tick, int salt, float min, float max)
        {
            // Divides by 2^32, so t runs from 0 to just under 1 before float rounding. A hash of
            // 2147483648 gives t = 0.5, so RandRange(..., -0.5, 0.5) returns 0.
            float t = HashTick(tick, salt) / 4294967296f;               // [0, 1]
            return Mathf.Lerp(min, max, t);
        }

        /// <summary>Deterministic int in [minInclusive, maxExclusive) derived from (seed, tick, salt).</summary>
        protected int RandInt(int tick, int salt, int minInclusive, int maxExclusive)
        {
            // An empty or inverted range returns minInclusive instead of taking a modulo by zero.
            if (maxExclusive <= minInclusive)
            {
                return minInclusive;
            }

            // Computing the span as uint keeps very wide ranges correct under wrapping. With min 2
            // and max 5, span is 3; a hash of 10 gives 10 % 3 = 1, so the result is 3.
            uint span = (uint)(maxExclusive - minInclusive);
            return minInclusive + (int)(HashTick(tick, salt) % span);
        }

        [Header("Bot Filtresi (opsiyonel optimizasyon)")]
        [Tooltip("OverlapSphere sorgusunu daraltmak için katman maskesi. Projede özel bir Boat katmanı YOK — " +
                 "gerçek/otoriter filtre NetworkBoat component kontrolüdür (QueryHostBoats zaten bunu yapar). " +
                 "Bu alan yalnızca kalabalık sahnelerde fizik sorgusunu ucuzlatan bir optimizasyondur; " +
                 "varsayılan 'Everything' güvenlidir.")]
        [SerializeField] protected LayerMask _boatMask = ~0;        // Everything (varsayılan, güvenli)

        // Reusable buffers — keep per-tick queries allocation-free.
        private static readonly Collider[] _overlapBuffer = new Collider[64];
        /// <summary>
        /// Kept per instance. The overlap buffer above is static and shared by every obstacle, so
        /// it is only read within a single QueryHostBoats call.
        /// </summary>
        private readonly HashSet<NetworkBoat> _seenBoats = new();

        /// <summary>
        /// Host-only radial query for live boats. Returns the number of distinct, server-initialized
        /// <see cref="NetworkBoat"/> roots within <paramref name="radius"/> of <paramref name="center"/>, written
        /// into the caller-provided <paramref name="results"/> list (cleared first).
        /// </summary>
        protected int QueryHostBoats(Vector3 center, float radius, List<NetworkBoat> results)
        {
            // Cleared before the radius check, so callers never see boats from an earlier query,
            // even on the early return.
            results.Clear();

            if (radius <= 0f)
            {
                return 0;
            }

            _seenBoats.Clear();

            // At most 64 colliders are reported, and a boat built from several colliders takes
            // several of those slots.
            int hitCount = UnityEngine.Physics.OverlapSphereNonAlloc(
                center, radius, _overlapBuffer, _boatMask, QueryTriggerInteraction.Ignore);

            for (int i = 0; i < hitCount; i++)
            {
                Collider collider = _overlapBuffer[i];
                if (collider == null)
                {
                    continue;
                }

                NetworkBoat boat = collider.GetComponentInParent<NetworkBoat>();
                // Boats count only when server-initialized, so this returns 0 on a machine that is
                // not the server.
                if (boat == null || !boat.IsServerInitialized)
                {
                    continue;
                }

                // Deduplicates boats that have several colliders, keeping them in first-hit order.
                if (_seenBoats.Add(boat))
                {
                    results.Add(boat);
                }
            }

            return results.Count;
        }

        /// <summary>
        /// Applies a radial impulse to a boat's server Rigidbody: a horizontal push pointing away from
        /// <paramref name="origin"/>, tilted <paramref name="upwardAngleDeg"/> degrees toward +Y, plus a separate
        /// world-up component. If <paramref name="distanceFalloff"/> is enabled, the whole impulse is scaled
        /// linearly to 0 at <paramref name="falloffRadius"/>. No-ops unless the boat is server-initialized.
        /// </summary>
        protected static void ApplyRadialImpulse(
            NetworkBoat boat,
            Vector3 origin,
            float horizontalForce,
            float upwardForce,
            float upwardAngleDeg,
            bool distanceFalloff,
            float falloffRadius)
        {
            if (boat == null || !boat.IsServerInitialized || boat.Rigidbody == null)
            {
                return;
            }

            Rigidbody rb = boat.Rigidbody;
            Vector3 toBoat = rb.position - origin;
            // Distance is measured horizontally only. Height difference does not affect the
            // falloff.
            float horizontalDistance = new Vector2(toBoat.x, toBoat.z).magnitude;

            Vector3 away = new Vector3(toBoat.x, 0f, toBoat.z);
            // The 0.0001 squared threshold means a horizontal offset under 0.01 units counts as
            // dead-center.
            if (away.sqrMagnitude < 0.0001f)
            {
                // Boat dead-center on the blast: fall back to a stable, deterministic horizontal direction.
                away = Vector3.forward;
            }
            else
            {
                away.Normalize();
            }

            // Tilt the horizontal direction upward by upwardAngleDeg around the horizontal axis perpendicular to `away`.
            Vector3 rollAxis = Vector3.Cross(Vector3.up, away);
            if (rollAxis.sqrMagnitude < 0.0001f)
            {
                rollAxis = Vector3.right;
            }
            // Rotating by the negative angle about up × away tilts the push upward. With away =
            // forward and 30°, the direction is about (0, 0.5, 0.866).
            Vector3 tiltedDirection = Quaternion.AngleAxis(-upwardAngleDeg, rollAxis.normalized) * away;

            // Optional linear falloff of the entire impulse (horizontal + upward) to 0 at falloffRadius.
            float strengthScale = 1f;
            if (distanceFalloff && falloffRadius > 0.001f)
            {
                // With falloffRadius 10 and a boat 4 units away, the scale is 0.6; at 10 or more
                // units it is 0. A radius of 0.001 or less disables the falloff.
                strengthScale = Mathf.Lerp(1f, 0f, Mathf.Clamp01(horizontalDistance / falloffRadius));
            }

            // upwardForce is added on top of the tilted push, so a non-zero angle adds even more
            // vertical impulse.
            Vector3 impulse = (tiltedDirection * (horizontalForce * strengthScale))
                              + (Vector3.up * (upwardForce * strengthScale));

            rb.AddForce(impulse, ForceMode.Impulse);
        }

        /// <summary>Draws a wire sphere using the given color, restoring the previous Gizmos color afterwards.</summary>
        internal static void GizmoSphere(Vector3 c, float r, Color color)
        {
            Color previous = Gizmos.color;
            Gizmos.color = color;
            Gizmos.DrawWireSphere(c, r);
            Gizmos.color = previous;
        }

        /// <summary>Draws a wire circle (32 segments) of radius <paramref name="r"/> around <paramref name="c"/>, perpendicular to <paramref name="normal"/>.</summary>
        internal static void GizmoDisc(Vector3 c, float r, Vector3 normal, Color color)
        {
            if (r <= 0f)
            {
                return;
            }

            Vector3 n = normal.sqrMagnitude > 0.0001f ? normal.normalized : Vector3.up;
            Vector3 tangent = Vector3.Cross(n, Vector3.up);
            if (tangent.sqrMagnitude < 0.0001f)
            {
                // Needed when the normal is parallel to world up, where the cross product with up
                // is zero.
                tangent = Vector3.Cross(n, Vector3.right);
            }
            tangent.Normalize();
            Vector3 bitangent = Vector3.Cross(n, tangent);

            const int segments = 32;
            Color previous = Gizmos.color;
            Gizmos.color = color;

            Vector3 prev = c + tangent * r;
            for (int i = 1; i <= segments; i++)
            {
                // i runs up to segments, so the last point lands at 2π and closes the loop.
                float ang = (i / (float)segments) * Mathf.PI * 2f;
                Vector3 next = c + (tangent * Mathf.Cos(ang) + bitangent * Mathf.Sin(ang)) * r;
                Gizmos.DrawLine(prev, next);
                prev = next;
            }

            Gizmos.color = previous;
        }

        /// <summary>Draws a ray from <paramref name="from"/> along <paramref name="dir"/> with small perpendicular arrowhead wings.</summary>
        internal static void GizmoArrow(Vector3 from, Vector3 dir, Color color)
        {
            if (dir.sqrMagnitude < 0.0001f)
            {
                return;
            }

            Color previous = Gizmos.color;
            Gizmos.color = color;

            Vector3 tip = from + dir;
            Gizmos.DrawLine(from, tip);

            Vector3 back = -dir.normalized;
            Vector3 side = Vector3.Cross(dir.normalized, Vector3.up);
            if (side.sqrMagnitude < 0.0001f)
            {
                side = Vector3.Cross(dir.normalized, Vector3.right);
            }
            side.Normalize();

            // Wings are a quarter of the arrow's length, capped at 0.3 units. A 0.8-unit arrow
            // gets 0.2-unit wings.
            float wing = Mathf.Min(0.3f, dir.magnitude * 0.25f);
            Gizmos.DrawLine(tip, tip + (back + side).normalized * wing);
            Gizmos.DrawLine(tip, tip + (back - side).normalized * wing);

            Gizmos.color = previous;
        }
    }
}
