/*
 * Drives every host boat inside a circular zone around this object on each tick. Boats are pulled
 * toward the centre, weakened inside the core radius. A sideways swirl makes them circle, and
 * horizontal velocity is damped so they spiral in instead of overshooting. Each boat in the zone
 * also gets a Slow status. The zone radius comes from a sibling SphereCollider scaled by the
 * transform, or from the fallback value when none exists.
 */
using TalbeRen.Boats;
using UnityEngine;

namespace TalbeRen.Obstacles
{
    /// <summary>
    /// Girdap. Tekneleri merkeze çeker + yanlarına savurur, alan içinde yavaşlatır.
    /// Uygulama yeri host'un FixedTick'i — Rigidbody'leri oradan sürül.
    /// Radius: SphereCollider varsa local (lossyScale çarpanlı) yarıçap, yoksa serileştirilmiş değer.
    /// </summary>
    public class Whirlpool : Physics.PhysicsObstacleBase
    {
        [SerializeField] float _pullForce = 1100f;
        [SerializeField] float _swirlForce = 900f;
        [SerializeField] float _slowSeconds = 1f;

        [Tooltip("SphereCollider yoksa kullanılan alan yarıçapı (m).")]
        [SerializeField, Min(0.5f)] float _fallbackRadius = 8f;
        [Tooltip("Alan içinde yatay hıza uygulanan sönüm (1/sn, kütleden bağımsız). " +
                 "Olmazsa çekim tekneyi merkeze 15 m/s ile fırlatıp geçiriyordu; sönümle tekne " +
                 "spiral çizerek YAKALANIR ve merkez çevresinde döner.")]
        [SerializeField, Min(0f)] float _innerDrag = 2.5f;
        [Tooltip("Merkeze bu mesafeden yakında çekim kuvveti doğrusal azalır (merkezde titreşme/geçme " +
                 "olmasın); dönme sürer.")]
        [SerializeField, Min(0.1f)] float _coreRadius = 2f;

        SphereCollider _zone;
        readonly System.Collections.Generic.List<NetworkBoat> _boats =
            new System.Collections.Generic.List<NetworkBoat>(8);

        public float Radius
        {
            get
            {
                if (_zone == null) _zone = GetComponent<SphereCollider>();
                if (_zone == null) return _fallbackRadius;
                Vector3 s = transform.lossyScale;
                // The larger of the horizontal scales is used, so a non-uniformly scaled zone
                // takes its wider extent.
                return _zone.radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z));
            }
        }

        /// <summary>
        /// Overrides the pull and swirl strengths. Slow time and drag stay as serialized.
        /// </summary>
        public void Configure(float pull, float swirl)
        {
            _pullForce = pull;
            _swirlForce = swirl;
        }

        protected override void OnTick(int tick, float dt, float time)
        {
            // Fills _boats with the boats inside the radius; nothing is done when none are found.
            if (QueryHostBoats(transform.position, Radius, _boats) == 0) return;
            for (int i = 0; i < _boats.Count; i++)
            {
                NetworkBoat b = _boats[i];
                Rigidbody rb = b.Rigidbody;
                // Kinematic or missing bodies are skipped because forces would have no effect on
                // them.
                if (rb == null || rb.isKinematic) continue;
                Vector3 to = transform.position - rb.position;
                to.y = 0f;
                float d = to.magnitude;
                // A boat almost exactly at the centre has no usable direction, so normalising is
                // skipped.
                if (d < 0.05f) continue;
                to /= d;
                // Crossing up with the inward direction gives a horizontal tangent, so every boat
                // is pushed round the same way.
                Vector3 swirl = Vector3.Cross(Vector3.up, to);
                // Inside the core the pull scales linearly. With a core radius of 2, a boat 1 m
                // from the centre gets half the pull.
                float nearFactor = Mathf.Clamp01(d / _coreRadius); // merkezde 0 → çekim sessiz
                // Force multiplied by dt and applied as an impulse delivers the force's effect
                // over this tick.
                rb.AddForce(to * (_pullForce * nearFactor) * dt, ForceMode.Impulse);
                rb.AddForce(swirl * _swirlForce * dt, ForceMode.Impulse);
                // İç hız sönümü (kütle-bağımsız): tüm botlar spiral çizer/yakalanır.
                Vector3 v = rb.linearVelocity;
                // Acceleration mode ignores mass, so light and heavy boats are damped at the same
                // rate.
                rb.AddForce(new Vector3(-v.x, 0f, -v.z) * _innerDrag, ForceMode.Acceleration);
                // Reapplied every tick while inside, so the slow keeps being renewed until the
                // boat leaves the zone.
                b.ApplyStatus(BoatStatusSlot.Slow, BoatStatusFlags.Slow, _slowSeconds);
            }
        }
    }
}
