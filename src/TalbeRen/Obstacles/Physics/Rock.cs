using TalbeRen.Boats;
using UnityEngine;

namespace TalbeRen.Obstacles.Physics
{
    /// <summary>
    /// Dynamic falling rock ("Kaya"). Not kinematic: it carries its own gravity + collider and, on a collision
    /// with a <see cref="NetworkBoat"/>, pushes a momentum-weighted impulse into that boat (host-evaluated only).
    ///
    /// Impact VFX (kozmetik): <see cref="OnCollisionEnter"/> also spawns a short-lived local hit burst
    /// (<c>_hitVfxPrefab</c>) at the contact point on every machine — it is a plain
    /// <c>UnityEngine.GameObject</c>, not a NetworkObject, so it stays a local-only instance on every peer.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    [DisallowMultipleComponent]
    public sealed class Rock : MonoBehaviour
    {
        [Header("Çarpışma VFX (kozmetik)")]
        [Tooltip("Bota çarpınca temas noktasında oynatılır (Assets/Break_Items_Toon_VFX/Prefabs/VFX_Toxic_Hit). " +
                 "Kozmetik + client-yerel — " +
                 "her makine kendi kayasının kendi çarpışmasında tetikler, host-gate yok.")]
        [SerializeField] private GameObject _hitVfxPrefab;     // spawned on impact

        [Header("Bot İtme Ayarı")]
        [Tooltip("Bota aktarılan itkinin, kayanın momentumuna (kütle × hız) uygulanan çarpanı — " +
                 "büyük/hızlı kaya daha güçlü iter.")]
        [SerializeField, Min(0f)] private float _pushForceMultiplier = 1f;

        [Tooltip("İtkiye eklenen sabit dikey (yukarı) bileşen — botu hafifçe kaldırıp çarpışmayı daha 'fiziksel' hissettirir.")]
        [SerializeField, Min(0f)] private float _pushUpwardBoost = 1.5f;

        [SerializeField, Min(0.1f)] private float _hitVfxLifetime = 2f;

        private Rigidbody _rigidbody;

        public Rigidbody Body => _rigidbody;

        private void Awake()
        {
            _rigidbody = GetComponent<Rigidbody>();
        }

        /// <summary>
        /// Applies the given scale and mass, resets the rock's motion and gives it a one-shot launch impulse.
        /// </summary>
        public void Configure(float uniformScale, float mass, Vector3 launchImpulse)
        {
            // Scale is floored at 0.05 and applied even when the rigidbody is missing.
            transform.localScale = Vector3.one * Mathf.Max(0.05f, uniformScale);

            if (_rigidbody == null)
            {
                return;
            }

            // Mass is set before the impulse, so launch speed is launchImpulse / mass; 10 at mass
            // 2 gives 5 units/s. Zeroed velocities and WakeUp make a reused or sleeping rock start
            // fresh.
            _rigidbody.mass = Mathf.Max(0.01f, mass);
            _rigidbody.linearVelocity = Vector3.zero;
            _rigidbody.angularVelocity = Vector3.zero;
            _rigidbody.WakeUp();
            _rigidbody.AddForce(launchImpulse, ForceMode.Impulse);
        }

        /// <summary>
        /// On contact with a <see cref="NetworkBoat"/>: plays the local hit VFX, then (host only) transmits an
        /// impulse along this rock's velocity, sized by its momentum (mass × speed) times
        /// <see cref="_pushForceMultiplier"/>, plus a fixed <see cref="_pushUpwardBoost"/> on Y.
        /// </summary>
        private void OnCollisionEnter(Collision collision)
        {
            if (_rigidbody == null || collision == null || collision.collider == null)
            {
                return;
            }

            // Collisions with anything that is not a boat, such as the ground, do nothing.
            NetworkBoat boat = collision.collider.GetComponentInParent<NetworkBoat>();
            if (boat == null)
            {
                return;
            }

            // Played before the server check, so every machine shows the burst. It uses the first
            // contact only.
            PlayHitVfx(collision.GetContact(0).point);

            if (!boat.IsServerInitialized)
            {
                return;
            }

            Rigidbody boatBody = boat.Rigidbody;
            if (boatBody == null)
            {
                return;
            }

            // Direction: along the rock's own travel vector — a rock that has nearly stopped still needs SOME
            // direction, so when its velocity is ~zero we fall back to pushing against the contact normal.
            Vector3 rockVelocity = _rigidbody.linearVelocity;
            // The squared threshold of 0.05 means speeds under about 0.224 use the contact normal.
            // Above it, the direction is the full 3D velocity, so a rock falling straight down
            // pushes the boat downward.
            Vector3 pushDirection = rockVelocity.sqrMagnitude > 0.05f
                ? rockVelocity.normalized
                : -collision.GetContact(0).normal;

            // Momentum (mass × speed) drives the push's magnitude — scale it up, add the fixed upward boost,
            // and transmit it to the boat's own rigidbody as a single impulse.
            float momentum = _rigidbody.mass * rockVelocity.magnitude;
            // With mass 20, speed 5 and multiplier 1, the push is 100 along travel plus 1.5 up.
            // The boost is not scaled by momentum, so even a slow rock lifts the boat.
            Vector3 impulse = (pushDirection * (momentum * _pushForceMultiplier)) + (Vector3.up * _pushUpwardBoost);

            boatBody.AddForce(impulse, ForceMode.Impulse);
        }

        private void PlayHitVfx(Vector3 point)
        {
            if (_hitVfxPrefab == null)
            {
                return;
            }

            GameObject vfx = Instantiate(_hitVfxPrefab, point, Quaternion.identity);
            // Each hit creates its own instance, which is removed after _hitVfxLifetime seconds.
            Destroy(vfx, _hitVfxLifetime);
        }
    }
}
