/*
 * Server-driven enemy that walks a NavMeshAgent toward the closest non-invulnerable boat within
 * detection range, stops within bite range, turns to face it and bites on a cooldown. A bite kills
 * the boat via Shark.Kill and tells observers to play the bite animation. Awake disables the agent
 * everywhere, OnStartServer snaps the crocodile onto the NavMesh and enables the agent only on the
 * server, and Update does nothing elsewhere.
 */
using UnityEngine;
using UnityEngine.AI;
using FishNet.Object;
using TalbeRen.Boats;

namespace TalbeRen.Obstacles
{
    /// <summary>
    /// Timsah (sunucu otoritesi): NavMesh üzerinde menzildeki en yakın teknenin peşinden
    /// gidip ısırır; ısırık tekneyi Shark'taki gibi öldürür.
    /// Isırık animasyonu ObserversRpc.
    /// </summary>
    [RequireComponent(typeof(NavMeshAgent))]
    public class Crocodile : NetworkBehaviour
    {
        [SerializeField] private float _speed = 5f;
        [SerializeField] private float _detectRange = 14f;
        [SerializeField] private float _biteRange = 3f;
        [SerializeField] private float _biteCooldown = 1.5f;
        [SerializeField] private float _respawnInvuln = 2f;

        private Animator _anim;
        private NavMeshAgent _agent;
        /// <summary>
        /// Time.time from which the next bite is allowed.
        /// </summary>
        private float _biteReadyAt;
        /// <summary>
        /// Throttles SetDestination to once every 0.2 s while chasing.
        /// </summary>
        private float _nextRepath;

        public override void OnStartServer()
        {
            base.OnStartServer();
            // Searches within 10 m for the nearest NavMesh point; without one the agent is not on
            // the mesh and Update returns early.
            if (NavMesh.SamplePosition(transform.position, out var hit, 10f, NavMesh.AllAreas))
                transform.position = hit.position; // agent spawn yüksekliğinin üstünde spawnlasa bile oturt
            else
                Debug.LogWarning($"[Crocodile] {name}: yakında NavMesh yok — level'a NavMeshSurface ekleyip Bake edin.", this);

            _agent.enabled = true;
            _agent.speed = _speed;
        }

        private void Update()
        {
            if (!IsServerInitialized || !_agent.isOnNavMesh) return;

            NetworkBoat target = null;
            // The squared range is the starting best, so only boats closer than the detect range
            // win; e.g. 14 m gives 196, and a boat 10 m away horizontally (100) becomes the
            // target. Heights are ignored.
            float best = _detectRange * _detectRange;
            foreach (var b in NetworkBoat.All)
            {
                if (b == null || !b.IsServerInitialized || b.IsInvulnerable) continue;
                var to = b.Rigidbody.position - transform.position; to.y = 0f;
                if (to.sqrMagnitude < best) { best = to.sqrMagnitude; target = b; }
            }

            if (target == null)
            {
                _agent.ResetPath();
                return;
            }

            var pos = target.Rigidbody.position;
            var d = pos - transform.position; d.y = 0f;

            if (d.sqrMagnitude > _biteRange * _biteRange)
            {
                if (Time.time >= _nextRepath) { _nextRepath = Time.time + 0.2f; _agent.SetDestination(pos); }
                return;
            }

            // Stop moving while in bite range; the rotation uses only the flattened direction, so
            // the body stays level.
            _agent.ResetPath();
            if (d.sqrMagnitude > 0.0001f)
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(d), 10f * Time.deltaTime);
            if (Time.time < _biteReadyAt) return;
            // The cooldown starts at the bite, before the kill, so the next bite comes at least
            // _biteCooldown later.
            _biteReadyAt = Time.time + _biteCooldown;
            RpcBite();
            Shark.Kill(target, DeathCause.Crocodile, _respawnInvuln);
        }

        [ObserversRpc]
        private void RpcBite()
        {
            if (_anim != null) _anim.SetTrigger("Bite");
        }

        private void Awake()
        {
            _anim = GetComponentInChildren<Animator>();
            _agent = GetComponent<NavMeshAgent>();
            _agent.enabled = false;
        }
    }
}
