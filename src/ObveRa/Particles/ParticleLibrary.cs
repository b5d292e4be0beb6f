/*
 * Maps CommonParticle keys to ParticleData assets listed in an entries array edited in the
 * inspector. Get builds the lookup dictionary on its first call. Rebuild, which OnEnable also
 * calls, only drops the dictionary, so the next Get rebuilds it from the current entries.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ObveRa.Particles
{
    [CreateAssetMenu(menuName = "ObveRa/Particles/Particle Library", order = 10)]
    public class ParticleLibrary : ScriptableObject
    {
        [Header("Particles")]
        [SerializeField] private CommonParticleEntry[] entries;

        private Dictionary<CommonParticle, ParticleData> _map;

        public IReadOnlyList<CommonParticleEntry> Entries => entries ?? Array.Empty<CommonParticleEntry>();

        public ParticleData Get(CommonParticle particle)
        {
            if (_map == null) BuildMap();
            _map.TryGetValue(particle, out ParticleData data);
            return data;
        }

        public void Rebuild() => _map = null;

        private void OnEnable() => Rebuild();

        private void BuildMap()
        {
            _map = new Dictionary<CommonParticle, ParticleData>();
            if (entries == null) return;
            for (int i = 0; i < entries.Length; i++)
            {
                CommonParticleEntry entry = entries[i];
                // Entries with null data are skipped, so Get returns null for their type. If a
                // type appears more than once, the later entry overwrites the earlier one.
                if (entry.data != null) _map[entry.type] = entry.data;
            }
        }
    }
}
