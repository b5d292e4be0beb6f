/*
 * Holds a fixed table of seven pickup effects and a lookup by effect type. Each entry bundles the
 * status flag and slot it touches, a duration in seconds, a magnitude, a localization key, a
 * two-letter glyph, a display color, and whether it counts as a buff. Get scans the table and
 * falls back to the first entry, so callers always receive a definition. Only the key is stored;
 * the visible label text is resolved when Label is read.
 */
using ObveRa.Localization;
using TalbeRen.Boats;
using UnityEngine;

namespace TalbeRen.Obstacles
{
    /// <summary>
    /// Pickup efekt kataloğu (buff/nerf).
    /// </summary>
    public static class PickupCatalog
    {
        /// <summary>
        /// Index 0 (GasBoost) doubles as Get's fallback. SpeedBoost is the one entry with flag None
        /// and slot Count rather than a named slot.
        /// </summary>
        public static readonly PickupDef[] All =
        {
            new PickupDef(PickupEffectType.GasBoost, BoatStatusFlags.GasBoost, BoatStatusSlot.GasBoost, 4f, 1.5f,
                "status.tag.gas_boost", "GB", new Color(0.30f, 0.90f, 0.40f), true),
            new PickupDef(PickupEffectType.GasNerf, BoatStatusFlags.GasNerf, BoatStatusSlot.GasNerf, 4f, 0.55f,
                "status.tag.gas_nerf", "GN", new Color(0.90f, 0.40f, 0.30f), false),
            new PickupDef(PickupEffectType.MassHeavy, BoatStatusFlags.MassHeavy, BoatStatusSlot.MassHeavy, 5f, 1.6f,
                "status.tag.mass_heavy", "MH", new Color(0.60f, 0.50f, 0.40f), false),
            new PickupDef(PickupEffectType.MassLight, BoatStatusFlags.MassLight, BoatStatusSlot.MassLight, 5f, 0.7f,
                "status.tag.mass_light", "ML", new Color(0.50f, 0.80f, 0.95f), true),
            new PickupDef(PickupEffectType.Plank, BoatStatusFlags.Plank, BoatStatusSlot.Plank, 5f, 1.2f,
                "status.tag.plank", "PL", new Color(0.55f, 0.40f, 0.25f), false),
            new PickupDef(PickupEffectType.SpeedBoost, BoatStatusFlags.None, BoatStatusSlot.Count, 2.5f, 1f,
                "status.tag.speed_boost", "SB", new Color(0.95f, 0.85f, 0.30f), true),
            new PickupDef(PickupEffectType.Slow, BoatStatusFlags.Slow, BoatStatusSlot.Slow, 3f, 1f,
                "status.tag.slow", "SL", new Color(0.70f, 0.50f, 0.90f), false),
        };

        /// <summary>
        /// Linear scan over the seven entries. A type missing from the table returns All[0], the
        /// GasBoost definition, rather than throwing.
        /// </summary>
        public static PickupDef Get(PickupEffectType t)
        {
            for (int i = 0; i < All.Length; i++) if (All[i].Type == t) return All[i];
            return All[0];
        }
    }

    /// <summary>
    /// Immutable value bundle for one effect, built only by the constructor below.
    /// </summary>
    public readonly struct PickupDef
    {
        public readonly PickupEffectType Type;
        public readonly BoatStatusFlags Flag;
        public readonly BoatStatusSlot Slot;
        public readonly float Seconds;
        /// <summary>
        /// Values above 1 here are GasBoost 1.5, MassHeavy 1.6 and Plank 1.2. Values below 1 are
        /// GasNerf 0.55 and MassLight 0.7. SpeedBoost and Slow use 1.
        /// </summary>
        public readonly float Magnitude;
        /// <summary>i18n anahtarı; görünen ad yalnız Label ile çözülür.</summary>
        public readonly string LabelKey;
        public readonly string Glyph;
        public readonly Color Color;
        public readonly bool IsBuff;

        /// <summary>
        /// Calls Loc.Get on every read, so the text follows whatever language is active at that
        /// moment.
        /// </summary>
        public string Label => Loc.Get(LabelKey);

        public PickupDef(PickupEffectType t, BoatStatusFlags f, BoatStatusSlot s, float sec, float mag,
            string labelKey, string glyph, Color color, bool isBuff)
        {
            Type = t; Flag = f; Slot = s; Seconds = sec; Magnitude = mag;
            LabelKey = labelKey; Glyph = glyph; Color = color; IsBuff = isBuff;
        }
    }
}
