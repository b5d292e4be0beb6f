/*
 * Pushes boats along the pad's forward direction on every physics step they overlap its trigger.
 * It also asks the boat to play the boost sound at most once per cooldown for each boat index. A
 * StudyCurrentVisual is attached while the pad is enabled and is told when the force is
 * reconfigured.
 */
using TalbeRen.Boats;
using System.Collections.Generic;
using UnityEngine;

namespace TalbeRen.Obstacles
{
    public class BoostPad : FieldObstacle
    {
        [SerializeField] private float _force = 2600f;
        [Tooltip("SES: OnTriggerStay HER FİZİK TICK'İNDE çağrılır — debounce olmasa aynı geçiş boyunca sürekli çalardı.")]
        [SerializeField, Min(0.1f)] private float _sfxCooldownSeconds = 1.2f;
        /// <summary>
        /// Earliest time each boat index may trigger the sound again; keyed by index so boats are
        /// debounced independently.
        /// </summary>
        private readonly Dictionary<int, float> _nextSfxAllowed = new();

        public float Force => _force;

        private void OnEnable() => StudyCurrentVisual.Attach(this);

        private void OnDisable()
        {
            var cur = GetComponent<StudyCurrentVisual>();
            if (cur) cur.enabled = false;
        }

        public void Configure(float force)
        {
            _force = force;
            GetComponent<StudyCurrentVisual>()?.DirectionChanged();
        }

        private void OnTriggerStay(Collider other)
        {
            var boat = HostBoat(other);
            if (boat == null) return;
            var rb = BodyOf(boat);
            if (rb == null) return;

            rb.AddForce(transform.forward * (_force * Dt(boat)), ForceMode.Force);

            // Ses bu tekneye (this ve ilgili oyuncu) debounce'a takıldıysa boşa RPC atılmasın.
            float now = Time.time;
            if (!_nextSfxAllowed.TryGetValue(boat.BoatIndex, out float next) || now >= next)
            {
                // A missing entry means first contact, so the sound plays; e.g. played at 5.0 s
                // with a 1.2 s cooldown, the next one is allowed from 6.2 s.
                _nextSfxAllowed[boat.BoatIndex] = now + _sfxCooldownSeconds;
                boat.PokeBoostPadSfx();
            }
        }
    }
}
