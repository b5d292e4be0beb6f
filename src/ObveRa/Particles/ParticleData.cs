/*
 * A ScriptableObject asset, created from the editor's asset menu, that holds the settings for one
 * effect: the root ParticleSystem prefab, its ParticleType category, pool sizing and whether an
 * instance goes back to the pool after it finishes playing. The fields are serialized privately
 * and exposed only through read-only properties.
 */
using UnityEngine;

namespace ObveRa.Particles
{
    [CreateAssetMenu(menuName = "ObveRa/Particles/Particle Data")]
    public class ParticleData : ScriptableObject
    {
        [Header("Prefab")]
        [Tooltip("Root ParticleSystem prefab. Child ParticleSystems are auto-detected.")]
        [SerializeField] private ParticleSystem prefab;

        [Header("Category")]
        [Tooltip("Category for independent intensity / mute control via ParticleManager.")]
        [SerializeField] private ParticleType particleType;

        [Header("Pooling")]
        [Tooltip("Pool size to prewarm on first use. 0 = no prewarm.")]
        [Min(0)]
        [SerializeField] private int initialPoolSize = 2;

        /// <summary>
        /// Unlike initialPoolSize, this field has no Min attribute, so the inspector accepts any
        /// negative value here.
        /// </summary>
        [Tooltip("Maximum pooled instances. -1 = unlimited.")]
        [SerializeField] private int maxPoolSize = 16;

        [Tooltip("Automatically return the particle to the pool when it finishes playing.")]
        [SerializeField] private bool autoReturn = true;

        public ParticleSystem Prefab => prefab;
        public ParticleType ParticleType => particleType;
        public int InitialPoolSize => initialPoolSize;
        public int MaxPoolSize => maxPoolSize;
        public bool AutoReturn => autoReturn;
    }
}
