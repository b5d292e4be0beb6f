using UnityEngine;

namespace TalbeRen.Obstacles.Physics
{
    /// <summary>
    /// Tiny returned-to-pool controller for a pooled particle-burst VFX prefab — pooled so the per-fire burst
    /// costs no <c>Instantiate</c>/<c>Destroy</c> GC spike. Fully client-local and cosmetic: never reads
    /// replicated state and never gates gameplay.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class PooledVfx : MonoBehaviour
    {
        [SerializeField] private ParticleSystem _particles;     // root FX emitter; auto-located if left unset

        /// <summary>Pool this instance reports back to on completion; assigned by the owning pool right after <c>Get</c>.</summary>
        public ObstaclePool<PooledVfx> OwnerPool { get; set; }

        private void Awake()
        {
            if (_particles == null)
            {
                // Passing true also finds emitters on inactive children.
                _particles = GetComponentInChildren<ParticleSystem>(true);
            }
        }

        /// <summary>Restarts the burst from a clean (cleared) state.</summary>
        public void Play()
        {
            // Cancels any pending return from an earlier play, so a replayed instance is not
            // pulled back mid-burst.
            CancelInvoke(nameof(ReturnToPool));

            if (_particles == null)
            {
                return;
            }

            // Clearing first stops leftover particles from the previous use from showing at the
            // new pose.
            _particles.Clear(true);
            _particles.Play(true);

            // Without an owner pool no return is scheduled, and the object stays active.
            if (OwnerPool != null)
            {
                Invoke(nameof(ReturnToPool), ComputeLifetime());
            }
        }

        // Lifetime estimate: particle duration + max startLifetime, floored so a degenerate prefab still returns.
        private float ComputeLifetime()
        {
            ParticleSystem.MainModule main = _particles.main;
            // Curve-based lifetimes count as 0 here, so only the duration covers them. A duration
            // of 1 with a lifetime of 0.3–0.8 returns after 1.8 s.
            float maxLife = main.startLifetime.mode == ParticleSystemCurveMode.Constant ||
                            main.startLifetime.mode == ParticleSystemCurveMode.TwoConstants
                ? Mathf.Max(main.startLifetime.constantMin, main.startLifetime.constantMax)
                : 0f;

            return Mathf.Max(0.05f, main.duration + maxLife);
        }

        private void ReturnToPool()
        {
            OwnerPool?.Return(this);
        }

        private void OnDisable()
        {
            // A deactivated instance (including one just returned) never fires a stale return.
            CancelInvoke(nameof(ReturnToPool));
        }
    }
}
