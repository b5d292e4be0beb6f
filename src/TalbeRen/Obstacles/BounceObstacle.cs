/*
 * Knocks a boat horizontally away from the obstacle's center when it touches it, by trigger or by
 * solid collision, and asks the boat to play the bounce sound, rate-limited per obstacle. Enabled
 * obstacles register in a shared static list, so PlaySfxNear can later play the sound at whichever
 * one is closest to a given position. The sound is preloaded asynchronously on enable without
 * waiting for it.
 */
using Cysharp.Threading.Tasks;
using ObveRa.Audio;
using TalbeRen.Audio;
using TalbeRen.Boats;
using System.Collections.Generic;
using UnityEngine;

namespace TalbeRen.Obstacles
{
    public class BounceObstacle : FieldObstacle
    {
        [Tooltip("3D sound played on top of the obstacle when a boat bounces off it. Empty = silent.")]
        [SerializeField] private SoundData _bounceSound;
        [Tooltip("Velocity change (m/s) applied to the boat, away from the obstacle center.")]
        [SerializeField] private float _knockbackImpulse = 6f;
        [Tooltip("Minimum seconds between two bounce sounds from this obstacle (collision + trigger or jittery contacts).")]
        [SerializeField, Min(0f)] private float _sfxCooldownSeconds = 0.15f;

        /// <summary>
        /// Every enabled instance, added in OnEnable and removed in OnDisable; PlaySfxNear searches
        /// it.
        /// </summary>
        private static readonly List<BounceObstacle> Active = new();

        /// <summary>
        /// Shared by both hit paths and all boats, so a contact reported as both a collision and a
        /// trigger in quick succession plays one sound.
        /// </summary>
        private float _nextSfxAllowed;

        private void OnEnable()
        {
            Active.Add(this);
            if (_bounceSound != null)
                AudioManager.PreloadAsync(_bounceSound).Forget();
        }

        private void OnDisable() => Active.Remove(this);

        private void OnTriggerEnter(Collider other) => Hit(other);
        private void OnCollisionEnter(Collision collision) => Hit(collision.collider);

        private void Hit(Collider other)
        {
            var boat = HostBoat(other);
            if (boat == null || boat.IsInvulnerable) return;
            var rb = BodyOf(boat);
            if (rb == null) return;

            Vector3 away = rb.position - transform.position;
            away.y = 0f;
            // Skip the push when the boat is almost at the center (within about 3 cm), where the
            // direction cannot be normalized meaningfully; VelocityChange adds the value as m/s
            // regardless of mass.
            if (away.sqrMagnitude > 0.001f)
                rb.AddForce(away.normalized * _knockbackImpulse, ForceMode.VelocityChange);

            if (_bounceSound != null && Time.time >= _nextSfxAllowed)
            {
                _nextSfxAllowed = Time.time + _sfxCooldownSeconds;
                boat.PlayBounceSfx(transform.position);
            }
        }

        /// <summary>Verilen konuma en yakın aktif engelin çarpma sesini o engelin üstünde çalar.</summary>
        public static void PlaySfxNear(Vector3 position)
        {
            BounceObstacle nearest = null;
            float best = float.MaxValue;
            for (int i = 0; i < Active.Count; i++)
            {
                float d = (Active[i].transform.position - position).sqrMagnitude;
                if (d < best)
                {
                    best = d;
                    nearest = Active[i];
                }
            }
            // Only the closest obstacle is considered: if it has no sound, nothing plays, even if
            // a farther one has one; an empty list leaves nearest null.
            if (nearest != null && nearest._bounceSound != null)
                Sfx3D.Play(nearest._bounceSound, nearest.transform.position, 1f);
        }
    }
}
