/*
 * A ScriptableObject asset that stores the designer-set gas numbers, which PirateGas reads each
 * tick through read-only getters, so edits to the asset affect every pirate that references it.
 */
using UnityEngine;

namespace TalbeRen.Players
{
    /// <summary>
    /// Per-player gas tuning data: tank capacity, regen rate, regen delay and the post-depletion recovery
    /// fraction. Referenced by <see cref="PirateGas"/>.
    /// </summary>
    [CreateAssetMenu(
        fileName = "PirateGasConfig",
        menuName = "ObveRa/Pirate/GasConfig")]
    public class PirateGasConfig : ScriptableObject
    {
        /// <summary>
        /// Min(1) keeps the tank capacity at least 1 in the Inspector, since PirateGas clamps
        /// energy to this value and divides by it.
        /// </summary>
        [SerializeField, Min(1f)] private float _maxGas = 100f;
        /// <summary>
        /// With the defaults, a tank of 100 refilling at 18 per second goes from empty to full in
        /// about 5.6 seconds after the delay.
        /// </summary>
        [SerializeField, Min(0f)] private float _gasRegenPerSec = 18f;
        [Tooltip("Seconds regen stays paused after gas was last consumed (hold drain or tap burst). Every consume restarts the countdown.")]
        [SerializeField, Min(0f)] private float _gasRegenDelay = 1f;
        [Tooltip("Fraction of max gas that must refill after depletion before gas can be used again (0.35 = 35%).")]
        [SerializeField, Range(0.05f, 0.9f)] private float _gasRecoverPercent = 0.35f;

        public float MaxGas
        {
            get
            {
                return _maxGas;
            }
        }

        public float GasRegenPerSec
        {
            get
            {
                return _gasRegenPerSec;
            }
        }

        public float GasRegenDelay
        {
            get
            {
                return _gasRegenDelay;
            }
        }

        public float GasRecoverPercent
        {
            get
            {
                // With defaults, 100 × 0.35 gives a threshold of 35, reached about 1.9 seconds
                // after regen resumes from empty.
                return _gasRecoverPercent;
            }
        }
    }
}
