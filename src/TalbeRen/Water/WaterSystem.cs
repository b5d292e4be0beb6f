/*
 * Keeps a static registry of water channels and finds the channel whose surface lies nearest a
 * point. It also reference-counts requests to make a layer ignore collisions with layer 0,
 * restoring that layer's previous setting when the last request is released. ResetRegistry runs at
 * subsystem registration to restore those settings and empty all state, so each entry into play
 * mode starts clean.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TalbeRen.Water
{
    public static class WaterSystem
    {
        private static readonly List<WaterChannel> _channels = new();
        private static readonly Dictionary<int, int> _defaultLayerIgnoreRefs = new();
        private static readonly Dictionary<int, bool> _defaultLayerOriginalStates = new();

        public static IReadOnlyList<WaterChannel> Channels => _channels;

        public static void Register(WaterChannel c)
        {
            // Null and duplicate registrations are ignored, so each channel is tested once.
            if (c != null && !_channels.Contains(c))
                _channels.Add(c);
        }

        public static void Unregister(WaterChannel c) => _channels.Remove(c);

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRegistry()
        {
            foreach (var kvp in _defaultLayerOriginalStates)
                Physics.IgnoreLayerCollision(kvp.Key, 0, kvp.Value);
            _defaultLayerIgnoreRefs.Clear();
            _defaultLayerOriginalStates.Clear();
            _channels.Clear();
        }

        static internal void AcquireDefaultLayerIgnore(int layer)
        {
            // Layer 0 itself and negative values are rejected.
            if (layer <= 0)
                return;
            if (_defaultLayerIgnoreRefs.TryGetValue(layer, out int refs))
            {
                _defaultLayerIgnoreRefs[layer] = refs + 1;
                return;
            }
            // Only the first acquire records the layer's previous setting; later ones just raise
            // the count.
            bool original = Physics.GetIgnoreLayerCollision(layer, 0);
            _defaultLayerOriginalStates[layer] = original;
            _defaultLayerIgnoreRefs[layer] = 1;
            if (!original)
                Physics.IgnoreLayerCollision(layer, 0, true);
        }

        static internal void ReleaseDefaultLayerIgnore(int layer)
        {
            if (layer <= 0 || !_defaultLayerIgnoreRefs.TryGetValue(layer, out int refs))
                return;
            if (refs <= 1)
            {
                // A missing record counts as not ignored.
                bool original = _defaultLayerOriginalStates.TryGetValue(layer, out bool o) && o;
                Physics.IgnoreLayerCollision(layer, 0, original);
                _defaultLayerIgnoreRefs.Remove(layer);
                _defaultLayerOriginalStates.Remove(layer);
            }
            else
            {
                _defaultLayerIgnoreRefs[layer] = refs - 1;
            }
        }

        public static bool TrySampleWater(Vector3 worldPos, out float waterY, out WaterChannel channel)
        {
            waterY  = 0f;
            channel = null;
            float best = float.MaxValue;
            for (int i = 0; i < _channels.Count; i++)
            {
                WaterChannel c = _channels[i];
                if (c == null) continue;
                // Channels whose Contains rejects the point are skipped. Among the rest, the
                // surface height closest to the point's y wins: at y=1, surfaces at 0.5 and 3 give
                // distances 0.5 and 2, so the first wins.
                if (!c.Contains(worldPos, out float cy)) continue;
                float dist = Mathf.Abs(worldPos.y - cy);
                // The strict comparison keeps the earlier-registered channel on ties.
                if (dist < best)
                {
                    best    = dist;
                    waterY  = cy;
                    channel = c;
                }
            }
            return channel != null;
        }
    }
}
