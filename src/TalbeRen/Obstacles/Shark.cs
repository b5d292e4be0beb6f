/*
 * Runs a server-side NavMesh shark that patrols, spots boats inside a triangle ahead of it, chases
 * them and bites. Each server frame, Update first recovers if the agent left the mesh, then adds
 * any short-lived current set by AddCurrent. It refreshes the corridor timer every 0.25 s and sets
 * speed: chase or patrol, times the narrow multiplier after enough corridor time. Then it either
 * chases or looks and wanders. A bite clears the target, starts a cooldown during which Look
 * ignores boats, and sends the boat through the static Kill to its checkpoint. Clients keep the
 * agent disabled.
 */
using FishNet.Component.Transforming;
using FishNet.Object;
using TalbeRen.Boats;
using TalbeRen.Track;
using UnityEngine;
using UnityEngine.AI;

namespace TalbeRen.Obstacles
{
    /// <summary>
    /// AI-driven shark: NavMesh patrol + dar/uzun koridorda hız artışı + görüş üçgeni
    /// (tepe köpek balığında) + görüşteki boata kovalama/ısırma + <c>GustZone</c> akıntısı sürükler.
    ///
    /// NavMeshAgent YALNIZ server'da açık; client yalnız NetworkTransform ile izler.
    /// </summary>
    [RequireComponent(typeof(NavMeshAgent), typeof(Rigidbody))]
    public class Shark : NetworkBehaviour
    {
        [Header("Hız")]
        [SerializeField] private float _patrolSpeed = 3.5f;
        [SerializeField] private float _chaseSpeed = 6f;
        [Tooltip("Dar/uzun koridorda hız çarpanı.")]
        [SerializeField] private float _narrowSpeedMul = 1.1f;
        [Tooltip("Koridor sayılması için iki duvar arası yarı-genişlik eşiği (m).")]
        [SerializeField] private float _narrowHalfWidth = 3f;
        [Tooltip("Dar yerde bu kadar sn kalınca 'uzun koridor' sayılır → hız artar.")]
        [SerializeField] private float _narrowSeconds = 1.5f;

        [Header("Görüş (üçgen: tepe köpek balığında)")]
        [SerializeField] private float _viewLength = 14f;
        [Tooltip("Üçgenin uzak ucundaki yarı genişlik (m).")]
        [SerializeField] private float _viewHalfWidth = 6f;
        [Tooltip("Hedef üçgenden çıkınca kovalamayı bu kadar sn sonra bırak.")]
        [SerializeField] private float _giveUpSeconds = 3f;

        [Header("Isırma")]
        [SerializeField] private float _biteRange = 2.2f;
        [SerializeField] private float _biteCooldown = 3f;
        [SerializeField] private float _respawnInvuln = 2f;

        [Header("Gezinme")]
        [SerializeField] private float _wanderRadius = 25f;
        [SerializeField] private Vector2 _wanderPause = new Vector2(0.5f, 3f);

        [Header("Akıntı / düşme")]
        [Tooltip("GustZone kuvveti (N) → hız (m/s) çevrimi. 950 N × 0.005 ≈ 4.75 m/s.")]
        [SerializeField] private float _currentPush = 0.005f;
        [Tooltip("Düşünce ışınlanılan nokta botlardan en az bu kadar uzak olsun (m).")]
        [SerializeField] private float _minPlayerDistance = 20f;

        private NavMeshAgent _agent;
        private NetworkBoat _target;
        /// <summary>
        /// Last position seen on the mesh outside an off-mesh link. Recover searches around it.
        /// </summary>
        private Vector3 _lastGood;
        private Vector3 _flow;
        /// <summary>
        /// Time.time after which the current stops being applied.
        /// </summary>
        private float _flowUntil;
        /// <summary>
        /// Seconds the target has spent outside the view triangle. It resets to 0 whenever the
        /// target is seen.
        /// </summary>
        private float _lostTimer;
        /// <summary>
        /// Accumulated time in a corridor, in 0.25 s steps, reset to 0 as soon as a check finds
        /// open water.
        /// </summary>
        private float _narrowTime;
        private float _nextCheck;
        private float _nextRepath;
        private float _nextWander;
        /// <summary>
        /// Until this time, Look refuses to pick a target.
        /// </summary>
        private float _biteReadyAt;

        private void Awake()
        {
            _agent = GetComponent<NavMeshAgent>();
            // Agent'ı server açar (OnStartServer); client'ta kapalı kalır.
            _agent.enabled = false;
            var rb = GetComponent<Rigidbody>();
            // Kinematic with no gravity, so the agent, not physics, positions the body.
            rb.isKinematic = true;
            rb.useGravity = false;
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            // NavMesh'e snap (10 m içinde yürünebilir yoksa olduğu yerde kalır).
            if (NavMesh.SamplePosition(transform.position, out var hit, 10f, NavMesh.AllAreas))
                transform.position = hit.position;
            else Debug.LogWarning($"[Shark] {name}: yakında NavMesh yok — level'a NavMeshSurface ekleyip Bake edin.", this);
            _agent.enabled = true;
            _lastGood = transform.position;
        }

        /// <summary>
        /// GustZone'dan akıntı; <c>_flow</c> agent.Move'a enjekte edilir (kısa TTL — zone çıkınca durur).
        /// </summary>
        public void AddCurrent(Vector3 force)
        {
            if (!IsServerInitialized) return;
            // Only the horizontal part is kept. The 0.1 s lifetime means the push lasts only while
            // AddCurrent keeps being called. Each call overwrites the last, so overlapping zones
            // do not add up.
            _flow = new Vector3(force.x, 0f, force.z) * _currentPush;
            _flowUntil = Time.time + 0.1f;
        }

        private void Update()
        {
            // Clients, and a server before OnStartServer enabled the agent, skip everything.
            if (!IsServerInitialized || !_agent.enabled) return;

            // Being on an off-mesh link counts as valid, so link traversal never triggers Recover.
            if (!_agent.isOnNavMesh && !_agent.isOnOffMeshLink)
            {
                Recover();
                return;
            }
            if (!_agent.isOnOffMeshLink) _lastGood = transform.position; // off-mesh link'te koordinat güvenilmez

            // Move shifts the agent directly, on top of whatever its path is doing.
            if (Time.time < _flowUntil) _agent.Move(_flow * Time.deltaTime);

            if (Time.time >= _nextCheck)
            {
                _nextCheck = Time.time + 0.25f;
                // The fixed 0.25 is passed as dt. With _narrowSeconds 1.5, six corridor checks in
                // a row are needed before the multiplier applies.
                UpdateNarrow(0.25f);
            }

            bool chasing = _target != null;
            // For example, chasing in a long corridor gives 6 × 1.1 = 6.6 m/s, while patrolling in
            // the open gives 3.5 m/s.
            _agent.speed = (chasing ? _chaseSpeed : _patrolSpeed) *
                           (_narrowTime >= _narrowSeconds ? _narrowSpeedMul : 1f);

            if (chasing) Chase();
            else
            {
                Look();
                Wander();
            }
        }

        // === Görüş üçgeni =====
        private bool InView(Vector3 p)
        {
            Vector3 rel = p - transform.position;
            float along = Vector3.Dot(rel, transform.forward);
            // Points behind the shark or more than _viewLength ahead are outside the triangle.
            if (along <= 0f || along > _viewLength) return false;
            // Allowed sideways offset grows linearly from the apex. With length 14 and half width
            // 6, a boat 7 m ahead is seen only within 3 m of the centre line.
            return Mathf.Abs(Vector3.Dot(rel, transform.right)) <= _viewHalfWidth * along / _viewLength;
        }

        private static bool Targetable(NetworkBoat b) =>
            b != null && b.IsServerInitialized && !b.IsInvulnerable;

        private void Look()
        {
            // During the bite cooldown the shark picks no target and only wanders.
            if (Time.time < _biteReadyAt) return; // ısırma sonrası geri çekilme
            // Keeps the nearest targetable boat inside the triangle by squared distance. On equal
            // distances, the earlier one in the list wins.
            float best = float.MaxValue;
            var boats = NetworkBoat.All;
            for (int i = 0; i < boats.Count; i++)
            {
                var b = boats[i];
                if (!Targetable(b)) continue;
                Vector3 p = b.Rigidbody.position;
                float d = (p - transform.position).sqrMagnitude;
                if (d >= best || !InView(p)) continue;
                best = d;
                _target = b;
                _lostTimer = 0f;
            }
        }

        private void Chase()
        {
            // Drops the target once it is gone, not server-initialized, or invulnerable.
            if (!Targetable(_target)) { _target = null; return; }
            Vector3 p = _target.Rigidbody.position;
            _lostTimer = InView(p) ? 0f : _lostTimer + Time.deltaTime;
            // The chase ends only after more than _giveUpSeconds continuously out of view.
            if (_lostTimer > _giveUpSeconds) { _target = null; return; }

            // Compared squared: the default 2.2 m range means 4.84.
            if ((p - transform.position).sqrMagnitude <= _biteRange * _biteRange)
            {
                Bite(_target);
                return;
            }
            // Re-targets the path at most every 0.2 s instead of every frame.
            if (Time.time >= _nextRepath)
            {
                _nextRepath = Time.time + 0.2f;
                _agent.SetDestination(p);
            }
        }

        private void Bite(NetworkBoat boat)
        {
            _target = null;
            _biteReadyAt = Time.time + _biteCooldown;
            // Stops the current path. Since the target is now null, Wander picks a new point on a
            // later frame.
            _agent.ResetPath();
            Kill(boat, DeathCause.Shark, _respawnInvuln);
        }

        /// <summary>
        /// Checkpoint ölüm akışı: boatı son checkpoint'in güvenli respawn noktasına ışınlar.
        /// </summary>
        public static void Kill(NetworkBoat boat, DeathCause cause, float invuln)
        {
            var track = RaceTrack.Instance;
            // Without a track, nothing happens and the boat is not respawned.
            if (track == null) return;
            int cp = boat.CurrentCheckpointId;
            // When no safe pose exists, uses the checkpoint transform raised 1.5 m. If that
            // checkpoint is also missing, uses (0, 2, 0) with no rotation.
            if (!track.TryGetSafeRespawnPose(cp, 1.5f, out Vector3 pos, out Quaternion rot))
            {
                var tf = track.GetCheckpoint(cp);
                pos = tf != null ? tf.position + Vector3.up * 1.5f : new Vector3(0f, 2f, 0f);
                rot = tf != null ? tf.rotation : Quaternion.identity;
            }
            boat.RespawnAt(pos, rot, invuln, cause);
        }

        private void Wander()
        {
            // Waits while a path is being computed or the pause has not elapsed.
            if (_agent.pathPending || Time.time < _nextWander) return;
            // Keeps following a path until less than 0.5 m remains.
            if (_agent.hasPath && _agent.remainingDistance > 0.5f) return;
            _nextWander = Time.time + Random.Range(_wanderPause.x, _wanderPause.y);
            // Picks a random point within the radius, height included, then snaps it within 5 m.
            // If no mesh is found, no destination is set, and the next try waits for another
            // pause.
            Vector3 r = transform.position + Random.insideUnitSphere * _wanderRadius;
            if (NavMesh.SamplePosition(r, out var hit, 5f, NavMesh.AllAreas))
                _agent.SetDestination(hit.position);
        }

        /// <summary>
        /// Counts as a corridor when the nearest edge is closer than the half width and a ray away
        /// from that wall meets another edge within twice the half width. With 3 m, that is a wall
        /// under 3 m on one side and a boundary within 6 m on the other.
        /// </summary>
        private void UpdateNarrow(float dt)
        {
            bool corridor = false;
            Vector3 p = transform.position;
            if (NavMesh.FindClosestEdge(p, out var edge, NavMesh.AllAreas) &&
                edge.distance < _narrowHalfWidth)
            {
                Vector3 toWall = p - edge.position;
                toWall.y = 0f;
                // Standing exactly on the edge gives no direction, so that check counts as open.
                if (toWall.sqrMagnitude > 0.0001f)
                    corridor = NavMesh.Raycast(p, p + toWall.normalized * (2f * _narrowHalfWidth), out _, NavMesh.AllAreas);
            }
            _narrowTime = corridor ? _narrowTime + dt : 0f;
        }

        /// <summary>
        /// Düştü/sıkıştı: son sağlam yer çevresinde, botlardan uzak ortalanmış noktaya ışınlan.
        /// </summary>
        private void Recover()
        {
            _target = null;
            // Target is cleared first so the shark does not resume a chase from its new spot.
            var pos = PickRecoverPoint(_lastGood);
            _agent.Warp(pos);
            var nt = GetComponent<NetworkTransform>();
            // Marks the jump as a teleport for NetworkTransform, so clients see a jump rather than
            // a slide.
            if (nt != null) nt.Teleport();
        }

        private Vector3 PickRecoverPoint(Vector3 origin)
        {
            // Attempt 0 tests the origin itself. Attempts 1–15 try random horizontal offsets
            // between _minPlayerDistance and that plus 20 m (20–40 m by default).
            for (int i = 0; i < 16; i++)
            {
                Vector3 c = origin;
                if (i > 0)
                {
                    Vector2 r = Random.insideUnitCircle.normalized * Random.Range(_minPlayerDistance, _minPlayerDistance + 20f);
                    c += new Vector3(r.x, 0f, r.y);
                }
                if (!NavMesh.SamplePosition(c, out var hit, 6f, NavMesh.AllAreas)) continue;
                Vector3 center = PathCenter(hit.position);
                if (FarFromBoats(center)) return center;
            }
            // If no try lands away from boats, it centres at the origin anyway, even if boats are
            // near.
            return PathCenter(origin);
        }

        /// <summary>
        /// Uses each boat's transform position and skips null entries. With no boats, any point
        /// passes.
        /// </summary>
        private bool FarFromBoats(Vector3 p)
        {
            float sqr = _minPlayerDistance * _minPlayerDistance;
            var boats = NetworkBoat.All;
            for (int i = 0; i < boats.Count; i++)
            {
                var b = boats[i];
                if (b == null) continue;
                if ((b.transform.position - p).sqrMagnitude < sqr) return false;
            }
            return true;
        }

        /// <summary>Dar yol koridorunda ortala: kenardan içeri bak (karşı kenar bulunmazsa yerinde kalır).</summary>
        private static Vector3 PathCenter(Vector3 p)
        {
            // Looks from the nearest edge into the walkway, using the edge normal reversed when p
            // sits on the edge. It casts up to 60 m. With no hit, the area is wide and p is kept.
            // With a hit, it returns the midpoint between the two edges, snapped to the mesh
            // within 3 m.
            if (!NavMesh.FindClosestEdge(p, out var edge, NavMesh.AllAreas)) return p;
            Vector3 dir = p - edge.position;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f) dir = -edge.normal;
            dir.Normalize();
            if (!NavMesh.Raycast(p, p + dir * 60f, out var blocker, NavMesh.AllAreas))
                return p; // geniş alan: zaten ortası
            if (NavMesh.SamplePosition((edge.position + blocker.position) * 0.5f, out var mid, 3f, NavMesh.AllAreas))
                return mid.position;
            return p;
        }
    }
}
