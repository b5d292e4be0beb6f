/*
 * Pushes anything that stays inside this trigger along a direction given in the object's own axes.
 * A shark gets the push handed over as a current. A boat gets a Rigidbody impulse scaled by the
 * tick length, and only on the server. Configure rewrites direction and strength at runtime and
 * refreshes the attached visual.
 */
using UnityEngine;

namespace TalbeRen.Obstacles
{
    /// <summary>
    /// Bölge içindeki bota yön/kuvvet uygular.
    /// </summary>
    public class GustZone : FieldObstacle
    {
        [Tooltip("YEREL eksen (prefab'ın kendi rotasyonuna göre) — sahnede objeyi döndürmek itiş yönünü değiştirir.")]
        [SerializeField] private Vector3 _localDir = Vector3.right;
        [SerializeField] private float _force = 950f;

        /// <summary>
        /// Normalising keeps _force the only magnitude: a local (2,0,0) becomes one unit along the
        /// object's rotated X.
        /// </summary>
        public Vector3 WorldDirection => transform.TransformDirection(_localDir.normalized);
        public float Force => _force;

        private void OnEnable() => StudyCurrentVisual.Attach(this);

        private void OnDisable()
        {
            var visual = GetComponent<StudyCurrentVisual>();
            if (visual) visual.enabled = false;
        }

        public void Configure(Vector3 localDir, float force)
        {
            _localDir = localDir.normalized;
            _force = force;
            GetComponent<StudyCurrentVisual>()?.DirectionChanged();
        }

        private void OnTriggerStay(Collider other)
        {
            var shark = other.GetComponentInParent<Shark>();
            if (shark != null)
            {
                // Sharks take the raw force with no tick scaling, and the early return keeps them
                // out of the boat branch.
                shark.AddCurrent(WorldDirection * _force);
                return;
            }
            var boat = HostBoat(other);
            if (boat == null)
                return;
            var body = BodyOf(boat);
            if (body == null)
                return;
            // host simülasyonu
            body.AddForce(WorldDirection * _force * Dt(boat), ForceMode.Impulse);
        }
    }
}
