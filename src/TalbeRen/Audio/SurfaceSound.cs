using ObveRa.Audio;
using UnityEngine;

namespace TalbeRen.Audio
{
    /// <summary>
    /// Lets a hand-built course own its surface sounds: put this on a surface
    /// (or any ancestor of its colliders) and choose its kind, overriding the
    /// guess made from object and material names.
    ///
    /// The guess walks up at most four levels and stops at the first level
    /// carrying a LevelDefinition, so names above a level never leak into it.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class SurfaceSound : MonoBehaviour
    {
        [SerializeField] private SurfaceKind _kind;

        /// <summary>
        /// Tokens match as case-insensitive substrings, so "Background" counts as soil through
        /// "ground". Stone is tested first, so a name holding both counts as stone.
        /// </summary>
        private static readonly string[] StoneTokens = { "rock", "stone", "boulder", "cliff", "kaya", "taş" };
        private static readonly string[] SoilTokens = { "road", "ground", "soil", "dirt", "terrain", "floor", "grass", "yol", "zemin", "toprak" };

        public static CommonSound SoundFor(SurfaceKind kind)
            => kind switch
            {
                SurfaceKind.Stone => CommonSound.BumpStone,
                SurfaceKind.Soil => CommonSound.BumpSoil,
                _ => CommonSound.BumpMaterial,
            };

        /// <summary>
        /// Explicit SurfaceSound wins; otherwise a keyword guess over the
        /// object and material names up the ancestor chain, capped at the
        /// level that carries a LevelDefinition.
        /// </summary>
        public static SurfaceKind Classify(Collider c)
        {
            if (c == null) return SurfaceKind.Material;
            // This search climbs every ancestor with no level cap and does not stop at a
            // LevelDefinition.
            var mark = c.GetComponentInParent<SurfaceSound>();
            if (mark != null) return mark._kind;
            var t = c.transform;
            // Four levels means the collider's own object plus three ancestors.
            for (var i = 0; i < 4 && t != null; i++, t = t.parent)
            {
                if (t.GetComponent<TalbeRen.Track.LevelDefinition>() != null)
                    break;
                var name = t.name;
                var rend = t.GetComponent<Renderer>();
                // sharedMaterial reads the first material without making a per-renderer copy.
                if (rend != null && rend.sharedMaterial != null)
                    name += " " + rend.sharedMaterial.name;
                if (Has(name, StoneTokens)) return SurfaceKind.Stone;
                if (Has(name, SoilTokens)) return SurfaceKind.Soil;
            }
            return SurfaceKind.Material;
        }

        private static bool Has(string s, string[] tokens)
        {
            foreach (var k in tokens)
                if (s.IndexOf(k, System.StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            return false;
        }
    }
}
