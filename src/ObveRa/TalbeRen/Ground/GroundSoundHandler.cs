using System;
using Cysharp.Threading.Tasks;
using FishNet;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Transporting;
using ObveRa.Audio;
using TalbeRen.Audio;
using UnityEngine;

namespace ObveRa.TalbeRen.Ground
{
    /// <summary>
    /// Plays an impact sound when this body hits a ground surface.
    ///
    /// Contact detection runs on the server only, and the sound is sent to every observer.
    /// The server-side cooldown also limits how often the RPC is sent. Only the
    /// <see cref="GroundType"/> travels; each machine resolves its own configured clip.
    /// </summary>
    [DisallowMultipleComponent]
    public class GroundSoundHandler : NetworkBehaviour
    {
        [Serializable]
        private struct GroundSoundEntry
        {
            public GroundType GroundType;
            public SoundData Sound;
        }

        /// <summary>
        /// Defaults to an empty array so the loops need no null check.
        /// </summary>
        [SerializeField] private GroundSoundEntry[] _sounds = Array.Empty<GroundSoundEntry>();

        [Tooltip("Used when the hit IGround has no entry of its own. Leave empty to stay silent.")]
        [SerializeField] private SoundData _fallbackSound;

        [Tooltip("Relative speed (m/s) below which a contact makes no sound.")]
        [SerializeField, Min(0f)] private float _minImpactSpeed = 1.1f;

        [Tooltip("Relative speed (m/s) at which the sound reaches full volume.")]
        [SerializeField, Min(0.01f)] private float _maxImpactSpeed = 7f;

        [SerializeField, Range(0f, 1f)] private float _minVolume = 0.5f;

        [Tooltip("Minimum seconds between two sounds from this body, to avoid spam on scraping contacts.")]
        [SerializeField, Min(0f)] private float _cooldown = 0.12f;

        private float _nextAllowedTime;

        public override void OnStartNetwork()
        {
            base.OnStartNetwork();

            // Preload every clip so the first impact does not wait on a load.
            foreach (GroundSoundEntry entry in _sounds)
            {
                if (entry.Sound != null)
                    AudioManager.PreloadAsync(entry.Sound).Forget();
            }

            if (_fallbackSound != null)
                AudioManager.PreloadAsync(_fallbackSound).Forget();
        }

        private void OnCollisionEnter(Collision collision)
        {
            // Server only: the hit is handled once there and sent to every observer.
            if (!IsServerInitialized || collision == null) return;
            // The cooldown is per component and checked on the server only.
            if (Time.time < _nextAllowedTime) return;

            // Searches parents too, so a collider on a child of a ground object counts.
            IGround ground = collision.collider.GetComponentInParent<IGround>();
            if (ground == null) return;

            float impactSpeed = collision.relativeVelocity.magnitude;
            if (impactSpeed < _minImpactSpeed) return;

            int contactCount = collision.contactCount;
            // Guards the division by contactCount below.
            if (contactCount <= 0) return;

            // Average of all contact points. Contacts at (0,0,0) and (2,0,0) give (1,0,0).
            Vector3 point = Vector3.zero;
            for (int i = 0; i < contactCount; i++)
                point += collision.GetContact(i).point;
            point /= contactCount;

            // InverseLerp clamps to 0..1. With min 1.1, max 7 and a speed of 4.05: t = 2.95 / 5.9
            // = 0.5, volume = 0.5 + 0.5 * 0.5 = 0.75. Any speed at or above 7 gives 1.
            float volume = Mathf.Lerp(_minVolume, 1f,
                Mathf.InverseLerp(_minImpactSpeed, _maxImpactSpeed, impactSpeed));

            // The cooldown starts only when a sound is actually sent. Ignored contacts do not
            // delay the next one.
            _nextAllowedTime = Time.time + _cooldown;
            // Sent unreliably, so a lost impact sound is not resent.
            RpcPlayGroundSound(ground.GroundType, point, volume, Channel.Unreliable);
        }

        [ObserversRpc]
        private void RpcPlayGroundSound(GroundType groundType, Vector3 point, float volume, Channel channel = Channel.Unreliable)
        {
            SoundData sound = FindSound(groundType);
            if (sound != null)
                Sfx3D.Play(sound, point, volume);
        }

        private SoundData FindSound(GroundType groundType)
        {
            foreach (GroundSoundEntry entry in _sounds)
            {
                // The first matching entry wins. An entry with no sound falls through to later
                // entries, then to the fallback.
                if (entry.GroundType == groundType && entry.Sound != null)
                    return entry.Sound;
            }

            // May be null, which plays nothing.
            return _fallbackSound;
        }
    }
}
