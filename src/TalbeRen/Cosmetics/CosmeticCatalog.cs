/*
 * Describes every cosmetic slot through fixed tables: how many items it has, each item's localized
 * label, rarity, price and currency, a swatch colour, and Unity primitive models for hats, robes,
 * characters and garments. The item count comes from an optional registered delegate, with the
 * length of a placeholder colour table as the fallback. Public lookups first wrap the id
 * cyclically against that count. Colour-table reads then wrap again against the table's own
 * length, so a larger external count cannot index past a table. Rarity is derived from an item's
 * position within its slot, and currency and price are derived from rarity, so changing a slot's
 * count can change the rarity and price of existing ids.
 */
using ObveRa.Localization;
using TalbeRen.Visuals;
using UnityEngine;

namespace TalbeRen.Cosmetics
{
    // Catalogue of cosmetic items per slot: counts, labels, prices, rarity,
    // swatch colours and the primitive visual builders.
    public static class CosmeticCatalog
    {
        // Optional external source for the real per-slot item counts. When it
        // is null (or returns 0 for a slot), the placeholder counts below are
        // used instead.
        private static System.Func<CosmeticSlot, int> _countSource;

        /// <summary>
        /// Holds a single source; registering again replaces the earlier delegate without notice.
        /// </summary>
        public static void RegisterCountSource(System.Func<CosmeticSlot, int> source)
        {
            _countSource = source;
        }

        public static void UnregisterCountSource(System.Func<CosmeticSlot, int> source)
        {
            // Clears only when the given delegate equals the registered one, so an owner that
            // unregisters late cannot wipe out a source registered after it.
            if (_countSource == source) _countSource = null;
        }

        // Number of items in a slot. Uses the registered count source when it
        // reports a positive count, otherwise the placeholder table length.
        public static int Count(CosmeticSlot slot)
        {
            // The source is called on every Count call, and Clamp, RarityOf and Price each go
            // through Count, so it should be cheap and give the same answer on repeated calls.
            if (_countSource != null)
            {
                int n = _countSource(slot);
                // Zero or negative answers fall through to the placeholder table, which also keeps
                // the modulo in Clamp from dividing by zero.
                if (n > 0) return n;
            }
            // Every placeholder table is non-empty, so this result is at least 1.
            return PlaceholderCount(slot);
        }

        // Placeholder counts, taken from the backing colour tables below.
        private static int PlaceholderCount(CosmeticSlot slot)
        {
            // Clothing counts entries in _clothingHat rather than a colour table, because a
            // clothing item is a pair of hat and robe ids.
            switch (slot)
            {
                case CosmeticSlot.Hat:           return _hatColors.Length;
                case CosmeticSlot.Robe:          return _robeColors.Length;
                case CosmeticSlot.BoatSkin:      return _skinColors.Length;
                case CosmeticSlot.Character:     return _characterColors.Length;
                case CosmeticSlot.CharacterSkin:
                    return _charSkinColors.Length;
                case CosmeticSlot.CharacterPalette:
                    return _charPaletteColors.Length;
                // Themed clothing set — one entry wears a hat + robe that
                // match.
                case CosmeticSlot.Clothing:        return _clothingHat.Length;
                case CosmeticSlot.ProfileIcon:     return _profileIconColors.Length;
                case CosmeticSlot.BoatType:        return _boatTypeColors.Length;
                case CosmeticSlot.BoatPalette:     return _boatPaletteColors.Length;
                case CosmeticSlot.BoatAccessory:   return _boatAccessoryColors.Length;
                case CosmeticSlot.Eyewear:         return _eyewearColors.Length;
                case CosmeticSlot.Top:             return _topColors.Length;
                case CosmeticSlot.Bottom:          return _bottomColors.Length;
                case CosmeticSlot.Shoes:           return _shoesColors.Length;
                // An unknown slot has exactly one item, so Clamp maps every id for it to 0.
                default:                         return 1;
            }
        }

        // Cyclic clamp — negative or out-of-range ids wrap into range.
        public static int Clamp(CosmeticSlot slot, int id)
        {
            // Uses the full item count, which may come from the registered source, so the result
            // can exceed the length of a placeholder table.
            int n = Count(slot);
            // C# % keeps the sign of the dividend, so n is added before the second modulo. With n
            // = 5: id -1 gives (-1 + 5) % 5 = 4, and id 7 gives (2 + 5) % 5 = 2.
            return ((id % n) + n) % n;
        }

        // Modulo index for the placeholder swatch tables only — keeps every
        // table lookup in range regardless of the registered count source.
        private static int PlaceholderIndex(CosmeticSlot slot, int id)
        {
            // If the source reports 8 hats, Clamp keeps id 7, but this gives 7 % 6 = 1 against the
            // six-entry hat table.
            int n = PlaceholderCount(slot);
            return ((id % n) + n) % n;
        }

        // Display label per slot + id combination. Unknown ids fall back to
        // the numbered form.
        public static string Label(CosmeticSlot slot, int id)
        {
            // Labels are built from the clamped id, so out-of-range ids show the wrapped number in
            // the fallback text.
            id = Clamp(slot, id);
            switch (slot)
            {
                case CosmeticSlot.Hat:
                    // In the slots that use this two-way form, only id 0 gets a named label; every
                    // other id gets the fallback key with its number filled in.
                    return id == 0 ? Loc.Get("cosmetic.none")
                        : Loc.Get("cosmetic.fallback.hat", ("id", id));
                case CosmeticSlot.Robe:
                    return id == 0 ? Loc.Get("cosmetic.none")
                        : Loc.Get("cosmetic.fallback.robe", ("id", id));
                case CosmeticSlot.BoatSkin:
                    return id == 0 ? Loc.Get("cosmetic.default")
                        : Loc.Get("cosmetic.fallback.boat_skin", ("id", id));
                case CosmeticSlot.Character:
                    switch (id)
                    {
                        case 0: return Loc.Get("cosmetic.default");
                        case 1: return Loc.Get("cosmetic.character.bear");
                        case 2: return Loc.Get("cosmetic.character.panda");
                        case 3: return Loc.Get("cosmetic.character.polar_bear");
                        default: return Loc.Get("cosmetic.fallback.character", ("id", id));
                    }
                case CosmeticSlot.CharacterSkin:
                    switch (id)
                    {
                        case 0: return Loc.Get("cosmetic.character_skin.classic");
                        case 1: return Loc.Get("cosmetic.character_skin.pirate");
                        case 2: return Loc.Get("cosmetic.character_skin.ninja");
                        case 3: return Loc.Get("cosmetic.character_skin.robot");
                        case 4: return Loc.Get("cosmetic.character_skin.ghost");
                        default: return Loc.Get("cosmetic.fallback.character_skin", ("id", id));
                    }
                case CosmeticSlot.CharacterPalette:
                    return id == 0 ? Loc.Get("cosmetic.character_palette.natural")
                        : Loc.Get("cosmetic.fallback.character_palette", ("id", id));
                case CosmeticSlot.Clothing:
                    switch (id)
                    {
                        case 0: return Loc.Get("cosmetic.clothing.casual");
                        case 1: return Loc.Get("cosmetic.clothing.captain");
                        case 2: return Loc.Get("cosmetic.clothing.sailor");
                        case 3: return Loc.Get("cosmetic.clothing.royal");
                        case 4: return Loc.Get("cosmetic.clothing.shadow");
                        default: return Loc.Get("cosmetic.fallback.clothing", ("id", id));
                    }
                case CosmeticSlot.ProfileIcon:
                    return id == 0 ? Loc.Get("cosmetic.default")
                        : Loc.Get("cosmetic.fallback.profile_icon", ("id", id));
                case CosmeticSlot.BoatType:
                    switch (id)
                    {
                        case 0: return Loc.Get("cosmetic.boat_type.boat");
                        case 1: return Loc.Get("cosmetic.boat_type.catamaran");
                        case 2: return Loc.Get("cosmetic.boat_type.speed_boat");
                        case 3: return Loc.Get("cosmetic.boat_type.galley");
                        default: return Loc.Get("cosmetic.fallback.boat_type", ("id", id));
                    }
                case CosmeticSlot.BoatPalette:
                    return id == 0 ? Loc.Get("cosmetic.boat_palette.standard")
                        : Loc.Get("cosmetic.fallback.boat_palette", ("id", id));
                case CosmeticSlot.BoatAccessory:
                    switch (id)
                    {
                        case 0: return Loc.Get("cosmetic.none");
                        case 1: return Loc.Get("cosmetic.boat_accessory.flag");
                        case 2: return Loc.Get("cosmetic.boat_accessory.lantern");
                        case 3: return Loc.Get("cosmetic.boat_accessory.sail");
                        case 4: return Loc.Get("cosmetic.boat_accessory.balloon");
                        default: return Loc.Get("cosmetic.fallback.boat_accessory", ("id", id));
                    }
                case CosmeticSlot.Eyewear:
                    return id == 0 ? Loc.Get("cosmetic.none")
                        : Loc.Get("cosmetic.fallback.eyewear", ("id", id));
                case CosmeticSlot.Top:
                    return id == 0 ? Loc.Get("cosmetic.none")
                        : Loc.Get("cosmetic.fallback.top", ("id", id));
                case CosmeticSlot.Bottom:
                    return id == 0 ? Loc.Get("cosmetic.none")
                        : Loc.Get("cosmetic.fallback.bottom", ("id", id));
                case CosmeticSlot.Shoes:
                    return id == 0 ? Loc.Get("cosmetic.none")
                        : $"Ayakkabı {id}";
                // Unknown slots always clamp to 0, so this returns "0".
                default:
                    return id.ToString();
            }
        }

        // Efsanevi items cost diamonds; everything else costs coins.
        public static CurrencyKind CurrencyOf(CosmeticSlot slot, int id)
        {
            // RarityOf applies its own clamp, so callers may pass raw ids here.
            return RarityOf(slot, id) == Rarity.Efsanevi
                ? CurrencyKind.Diamonds
                : CurrencyKind.Coins;
        }

        // Price per rarity, rising by 25 coins / 5 diamonds per id:
        //   Standart  0       (starter id 0)
        //   Nadir     300 + 25·(id−1)
        //   Epik      600 + 25·(id−1)
        //   other     150 + 25·(id−1)
        //   Efsanevi   20 +  5·(id−1)  diamonds
        public static int Price(CosmeticSlot slot, int id)
        {
            // The clamp runs before the id-0 test, so an id that wraps to 0 (for example id 5 in a
            // five-item slot) is also free.
            id = Clamp(slot, id);
            if (id == 0) return 0;
            // With the five placeholder robes, id 4 is the last item, so it is Efsanevi and costs
            // 20 + 5·3 = 35 diamonds.
            if (CurrencyOf(slot, id) == CurrencyKind.Diamonds)
                return 20 + 5 * (id - 1);
            Rarity r = RarityOf(slot, id);
            // Same robes: id 3 is Epik at 600 + 25·2 = 650 coins, and id 2 is Nadir at 300 + 25·1
            // = 325 coins.
            int basePrice = r == Rarity.Epik ? 600 : r == Rarity.Nadir ? 300 : 150;
            return basePrice + 25 * (id - 1);
        }

        // ---- Backing palettes (used by SwatchColor, RobeColor,
        // BoatSkinColor and the visual builders).
        private static readonly Color[] _hatColors = new[]
        {
            Color.clear,                            // 0 = no hat
            new Color(0.85f, 0.15f, 0.15f),         // 1 = red headband
            new Color(0.15f, 0.35f, 0.85f),         // 2 = blue headband
            new Color(0.95f, 0.80f, 0.15f),         // 3 = gold crown
            new Color(0.15f, 0.15f, 0.15f),         // 4 = black tophat
            new Color(0.20f, 0.70f, 0.35f),         // 5 = green headband
        };

        /// <summary>
        /// The length of each table below sets that slot's placeholder count, so adding an entry
        /// also adds an item and can move the Efsanevi position to the new last id.
        /// </summary>
        private static readonly Color[] _robeColors = new[]
        {
            Color.clear,                            // 0 = no robe
            new Color(0.60f, 0.20f, 0.70f),         // 1 = purple robe
            new Color(0.90f, 0.90f, 0.95f),         // 2 = white robe
            new Color(0.80f, 0.45f, 0.10f),         // 3 = orange robe
            new Color(0.10f, 0.55f, 0.60f),         // 4 = teal robe
        };

        /// <summary>
        /// Feeds both the BoatSkin placeholder count and BoatSkinColor.
        /// </summary>
        private static readonly Color[] _skinColors = new[]
        {
            new Color(0.85f, 0.88f, 0.92f),         // 0 = default silver
            new Color(0.90f, 0.30f, 0.30f),         // 1 = red skin
            new Color(0.30f, 0.60f, 0.95f),         // 2 = blue skin
            new Color(0.20f, 0.20f, 0.25f),         // 3 = matte black skin
            new Color(0.95f, 0.75f, 0.20f),         // 4 = gold skin
        };

        // Character body colour table (id → body tint).
        private static readonly Color[] _characterColors = new[]
        {
            new Color(0.85f, 0.72f, 0.55f),         // 0 = starter — tan
            new Color(0.55f, 0.35f, 0.18f),         // 1 = bear — brown
            new Color(0.95f, 0.95f, 0.98f),         // 2 = panda — near-white
            new Color(0.90f, 0.92f, 0.96f),         // 3 = polar bear — white/ice
        };

        private static readonly Color[] _charSkinColors = new[]
        {
            new Color(0.85f, 0.72f, 0.55f),         // 0 = Classic
            new Color(0.60f, 0.45f, 0.30f),         // 1 = Pirate
            new Color(0.45f, 0.55f, 0.65f),         // 2 = Ninja
            new Color(0.72f, 0.45f, 0.42f),         // 3 = Robot
            new Color(0.88f, 0.92f, 0.96f),         // 4 = Ghost
        };

        private static readonly Color[] _charPaletteColors = new[]
        {
            new Color(0.85f, 0.72f, 0.55f),         // 0 = Natural
            new Color(0.95f, 0.35f, 0.35f),         // 1 = Red
            new Color(0.35f, 0.85f, 0.55f),         // 2 = Green
            new Color(0.45f, 0.55f, 0.95f),         // 3 = Blue
            new Color(0.95f, 0.80f, 0.30f),         // 4 = Gold
        };

        // Clothing set mapping. One themed set = one hat id + one robe id.
        //   0 = Casual (none)
        //   1 = Captain
        //   2 = Sailor
        //   3 = Royal
        //   4 = Shadow
        private static readonly int[] _clothingHat = new[] { 0, 1, 2, 4, 3 };
        /// <summary>
        /// Must stay the same length as _clothingHat, because the Clothing count comes from
        /// _clothingHat while ClothingRobe and SwatchColor index this table with that count.
        /// </summary>
        private static readonly int[] _clothingRobe = new[] { 0, 1, 3, 2, 1 };

        private static readonly Color[] _profileIconColors = new[]
        {
            new Color(0.45f, 0.55f, 0.70f),         // 0 = Default
            new Color(0.90f, 0.40f, 0.40f),         // 1 = Red
            new Color(0.40f, 0.75f, 0.95f),         // 2 = Blue
            new Color(0.55f, 0.85f, 0.50f),         // 3 = Green
            new Color(0.80f, 0.55f, 0.95f),         // 4 = Purple
            new Color(0.95f, 0.80f, 0.35f),         // 5 = Gold
        };

        private static readonly Color[] _boatTypeColors = new[]
        {
            new Color(0.72f, 0.55f, 0.35f),         // 0 = Boat (starter)
            new Color(0.35f, 0.62f, 0.72f),         // 1 = Catamaran
            new Color(0.85f, 0.30f, 0.35f),         // 2 = Speed Boat
            new Color(0.30f, 0.30f, 0.38f),         // 3 = Galley (dark)
        };

        private static readonly Color[] _boatPaletteColors = new[]
        {
            new Color(0.85f, 0.88f, 0.92f),         // 0 = Standard painted
            new Color(0.95f, 0.45f, 0.20f),         // 1 = Orange
            new Color(0.20f, 0.85f, 0.80f),         // 2 = Teal
            new Color(0.60f, 0.35f, 0.85f),         // 3 = Purple
            new Color(0.30f, 0.90f, 0.40f),         // 4 = Green
        };

        // 0 = None, 1-4 = flag / lantern / sail / balloon.
        private static readonly Color[] _boatAccessoryColors = new[]
        {
            new Color(0.40f, 0.40f, 0.45f),         // 0 = None
            new Color(0.90f, 0.25f, 0.30f),         // 1 = red flag
            new Color(0.98f, 0.85f, 0.45f),         // 2 = yellow lantern
            new Color(0.92f, 0.92f, 0.96f),         // 3 = white sail
            new Color(0.95f, 0.55f, 0.65f),         // 4 = pink balloon
        };

        private static readonly Color[] _eyewearColors = new[]
        {
            Color.clear,                              // 0 = None
            new Color(0.12f, 0.12f, 0.14f),           // 1 = jet-black eyewear
            new Color(0.35f, 0.55f, 0.85f),           // 2 = spark-blue eyewear
            new Color(0.85f, 0.75f, 0.25f),           // 3 = gold eyewear
        };

        private static readonly Color[] _topColors = new[]
        {
            Color.clear,                              // 0 = None
            new Color(0.90f, 0.90f, 0.92f),           // 1 = clean white top
            new Color(0.20f, 0.45f, 0.80f),           // 2 = sky-blue top
            new Color(0.85f, 0.25f, 0.30f),           // 3 = ember-red top
            new Color(0.20f, 0.65f, 0.40f),           // 4 = sea-green top
        };

        private static readonly Color[] _bottomColors = new[]
        {
            Color.clear,                              // 0 = None
            new Color(0.20f, 0.22f, 0.28f),           // 1 = charcoal bottom
            new Color(0.55f, 0.35f, 0.20f),           // 2 = khaki bottom
            new Color(0.85f, 0.85f, 0.90f),           // 3 = ivory bottom
        };

        private static readonly Color[] _shoesColors = new[]
        {
            Color.clear,                              // 0 = None
            new Color(0.35f, 0.25f, 0.18f),           // 1 = brown shoes
        };

        /// <summary>
        /// Wraps against the robe table only, so any int is accepted; for example id -1 reads the
        /// last robe.
        /// </summary>
        public static Color RobeColor(int id)
        {
            return _robeColors[PlaceholderIndex(CosmeticSlot.Robe, id)];
        }

        /// <summary>
        /// Like RobeColor, any int is accepted because of the wrap.
        /// </summary>
        public static Color BoatSkinColor(int id)
        {
            return _skinColors[PlaceholderIndex(CosmeticSlot.BoatSkin, id)];
        }

        // Swatch colour for any slot + id. Transparent entries (the "none"
        // items) come back as a neutral grey so they stay visible.
        public static Color SwatchColor(CosmeticSlot slot, int id)
        {
            // The id is reduced against this slot's own table before the switch, so every array
            // read below stays in range even if the registered count is larger.
            id = PlaceholderIndex(slot, id);
            Color c;
            switch (slot)
            {
                case CosmeticSlot.Hat:              c = _hatColors[id]; break;
                case CosmeticSlot.Robe:             c = _robeColors[id]; break;
                case CosmeticSlot.BoatSkin:         c = _skinColors[id]; break;
                case CosmeticSlot.Character:        c = _characterColors[id]; break;
                case CosmeticSlot.CharacterSkin:    c = _charSkinColors[id]; break;
                case CosmeticSlot.CharacterPalette: c = _charPaletteColors[id]; break;
                case CosmeticSlot.Clothing:
                    // A clothing swatch shows the colour of its robe. For id 3, _clothingRobe[3]
                    // is 2, so robe colour 2 is returned.
                    c = _robeColors[PlaceholderIndex(CosmeticSlot.Robe, _clothingRobe[id])];
                    break;
                case CosmeticSlot.ProfileIcon:      c = _profileIconColors[id]; break;
                case CosmeticSlot.BoatType:         c = _boatTypeColors[id]; break;
                case CosmeticSlot.BoatPalette:      c = _boatPaletteColors[id]; break;
                case CosmeticSlot.BoatAccessory:    c = _boatAccessoryColors[id]; break;
                case CosmeticSlot.Eyewear:          c = _eyewearColors[id]; break;
                case CosmeticSlot.Top:              c = _topColors[id]; break;
                case CosmeticSlot.Bottom:           c = _bottomColors[id]; break;
                case CosmeticSlot.Shoes:            c = _shoesColors[id]; break;
                default:                            c = Color.grey; break;
            }
            // Color.clear has alpha 0, so the "none" entries, and Clothing id 0 whose robe is 0,
            // come back as this grey.
            if (c.a < 0.01f) return new Color(0.4f, 0.4f, 0.45f);
            return c;
        }

        /// <summary>
        /// Returns a hat id meant to be passed to BuildHat; for example clothing id 4 gives hat 3.
        /// </summary>
        public static int ClothingHat(int id)
        {
            return _clothingHat[PlaceholderIndex(CosmeticSlot.Clothing, id)];
        }

        /// <summary>
        /// Returns a robe id for BuildRobe; clothing id 4 gives robe 1.
        /// </summary>
        public static int ClothingRobe(int id)
        {
            return _clothingRobe[PlaceholderIndex(CosmeticSlot.Clothing, id)];
        }

        // Rarity by position in the slot: id 0 is Standart, the last item
        // (in slots of at least 3) is Efsanevi, ids 1-2 are Nadir and the
        // rest Epik.
        public static Rarity RarityOf(CosmeticSlot slot, int id)
        {
            // Clamping first means a wrapped id gets the rarity of the position it lands on.
            id = Clamp(slot, id);
            if (id == 0) return Rarity.Standart;
            int n = Count(slot);
            // The last-item test comes before the Nadir test, so in a three-item slot id 2 is
            // Efsanevi, not Nadir. With six hats: id 5 is Efsanevi, ids 1–2 are Nadir and ids 3–4
            // are Epik.
            if (id >= n - 1 && n >= 3) return Rarity.Efsanevi;
            // In slots with fewer than three items nothing is Efsanevi; for example the two-item
            // Shoes slot makes id 1 Nadir.
            if (id < 3) return Rarity.Nadir;
            return Rarity.Epik;
        }

        public static Color RarityColor(Rarity r)
        {
            switch (r)
            {
                case Rarity.Nadir:     return new Color(0.28f, 0.66f, 1.00f); // blue
                case Rarity.Epik:      return new Color(0.70f, 0.43f, 1.00f); // purple
                case Rarity.Efsanevi:  return new Color(1.00f, 0.78f, 0.31f); // gold
                // Covers Standart and any rarity value not listed.
                default:               return new Color(0.58f, 0.63f, 0.70f);
            }
        }

        /// <summary>
        /// Only the three non-default rarities have their own keys; everything else falls back to
        /// the Standart key.
        /// </summary>
        public static string RarityLabel(Rarity r)
        {
            switch (r)
            {
                case Rarity.Nadir:    return Loc.Get("cosmetic.rarity.nadir");
                case Rarity.Epik:     return Loc.Get("cosmetic.rarity.epik");
                case Rarity.Efsanevi: return Loc.Get("cosmetic.rarity.efsanevi");
                default:              return Loc.Get("cosmetic.rarity.standart");
            }
        }

        // ---------- Slot glyph (builder-free) ----------
        // One representative emoji per slot, resolved straight from the slot
        // value so it works even when a slot has no items.
        public static string Glyph(CosmeticSlot slot)
        {
            switch (slot)
            {
                case CosmeticSlot.Character:        return "🐻";
                case CosmeticSlot.CharacterSkin:    return "🎭";
                case CosmeticSlot.CharacterPalette: return "🎨";
                case CosmeticSlot.Clothing:         return "👕";
                case CosmeticSlot.ProfileIcon:      return "🖼";
                case CosmeticSlot.BoatType:         return "⛵";
                case CosmeticSlot.BoatSkin:         return "🚤";
                case CosmeticSlot.BoatPalette:      return "🌈";
                case CosmeticSlot.BoatAccessory:    return "🎏";
                case CosmeticSlot.Hat:              return "🎩";
                case CosmeticSlot.Eyewear:          return "👓";
                // Top shares its glyph with Clothing, so the glyph alone does not tell these two
                // slots apart.
                case CosmeticSlot.Top:              return "👕";
                case CosmeticSlot.Bottom:           return "🩲";
                case CosmeticSlot.Shoes:            return "👟";
                default:                            return "🎁";
            }
        }

        // ---------- Visual builders (shared) ----------
        // Build simple primitive shapes for the cosmetic pieces.

        public static GameObject BuildHat(int id, Transform parent, float headRadius)
        {
            // The shape is chosen from this clamped id, but the colour comes from a second wrap
            // against the hat table below, and these two can differ when the registered count is
            // larger than the table.
            id = Clamp(CosmeticSlot.Hat, id);
            // Returns null when there is no hat, so callers must handle a null result.
            if (id == 0) return null;
            var go = new GameObject($"~Hat_{id}");
            go.transform.SetParent(parent, false);
            Color c = _hatColors[PlaceholderIndex(CosmeticSlot.Hat, id)];
            // The radius has a floor so that a zero or negative head radius still gives visible,
            // non-inverted scales.
            float r = Mathf.Max(0.05f, headRadius);
            switch (id)
            {
                // Only id 3 gets this shape; every other non-zero id gets the headband.
                case 3:
                    // A single tall, thin plume cylinder.
                    {
                        var plume = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                        Strip(plume);
                        plume.transform.SetParent(go.transform, false);
                        // Unity's cylinder primitive is 2 units tall at scale 1, so a y-scale of
                        // 1.8r gives a height of 3.6r. Centring it at 1.8r puts its base at the
                        // parent's origin.
                        plume.transform.localScale = new Vector3(r * 0.10f, r * 1.8f, r * 0.10f);
                        plume.transform.localPosition = new Vector3(0f, r * 1.8f, 0f);
                        Paint(plume, c);
                        break;
                    }
                default:
                    // Headband — cylinder wrap plus a wide flat brim.
                    {
                        var band = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                        Strip(band);
                        band.transform.SetParent(go.transform, false);
                        // Band height is 2.4r and it is centred at 1.2r, so it spans 0 to 2.4r.
                        // Its diameter is 1.6r, because the cylinder primitive is 1 unit wide.
                        band.transform.localScale = new Vector3(r * 1.6f, r * 1.2f, r * 1.6f);
                        band.transform.localPosition = new Vector3(0f, r * 1.2f, 0f);
                        Paint(band, c);
                        var brim = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                        Strip(brim);
                        brim.transform.SetParent(go.transform, false);
                        // A disc 3r wide and 0.16r thick, centred at 0.1r, so it sits at the
                        // bottom of the band.
                        brim.transform.localScale = new Vector3(r * 3f, r * 0.08f, r * 3f);
                        brim.transform.localPosition = new Vector3(0f, r * 0.10f, 0f);
                        Paint(brim, c);
                        break;
                    }
            }
            return go;
        }

        public static GameObject BuildRobe(int id, Transform parent, float bodyRadius, float bodyHeight)
        {
            // Any non-zero robe id gets the same cylinder shape; only the colour changes with the
            // id.
            id = Clamp(CosmeticSlot.Robe, id);
            if (id == 0) return null;
            var go = new GameObject($"~Robe_{id}");
            go.transform.SetParent(parent, false);
            Color c = _robeColors[PlaceholderIndex(CosmeticSlot.Robe, id)];
            var wrap = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            Strip(wrap);
            wrap.transform.SetParent(go.transform, false);
            // A unit-wide cylinder scaled by 1.25 × bodyRadius is that wide in the parent's local
            // units.
            float r = Mathf.Max(0.05f, bodyRadius) * 1.25f;
            // Half the body height as y-scale gives a cylinder as tall as the body; centring it at
            // h spans 0 to bodyHeight. For example bodyHeight 2 gives a span of 0 to 2.
            float h = Mathf.Max(0.1f, bodyHeight) * 0.5f;
            wrap.transform.localScale = new Vector3(r, h, r);
            wrap.transform.localPosition = new Vector3(0f, h, 0f);
            Paint(wrap, c);
            return go;
        }

        // Body of the chosen character built from spheres. Ids 0 and 1
        // return null (no geometry). Id 2 is the black-and-white panda with
        // eye patches; other ids use a near-white body.
        public static GameObject BuildCharacter(int id, Transform parent, float height, float radius)
        {
            // With the four placeholder characters only ids 2 and 3 build geometry; a larger
            // registered count lets more ids reach the else branch below.
            id = Clamp(CosmeticSlot.Character, id);
            if (id == 0 || id == 1) return null;
            var go = new GameObject($"CharModel_{id}");
            go.transform.SetParent(parent, false);
            Color body, head, dark, detail;
            if (id == 2)
            {
                body = Color.white;
                head = Color.white;
                dark = Color.black;
                detail = Color.black;
            }
            else
            {
                body = new Color(0.93f, 0.95f, 0.98f);
                head = body;
                dark = new Color(0.8f, 0.82f, 0.88f);
                detail = new Color(0.3f, 0.3f, 0.35f);
            }
            // Radius and height have floors so the sphere sizes and offsets stay positive for zero
            // or negative inputs.
            float r = Mathf.Max(0.1f, radius);
            float h = Mathf.Max(0.3f, height);
            // Sphere primitives are 1 unit wide, so scale equals diameter. With r = 0.5 and h = 2,
            // the body is 0.85 wide at y 0.7 and the head is 0.65 wide at y 1.6.
            Sphere(go.transform, new Vector3(0f, h * 0.35f, 0f),
                Vector3.one * (r * 1.7f), body);
            Sphere(go.transform, new Vector3(0f, h * 0.8f, 0f),
                Vector3.one * (r * 1.3f), head);
            // Two small spheres sit at ±0.6r on either side, just above h, using the dark colour.
            Sphere(go.transform, new Vector3(-r * 0.6f, h * 1.02f, 0f),
                Vector3.one * (r * 0.5f), dark);
            Sphere(go.transform, new Vector3(r * 0.6f, h * 1.02f, 0f),
                Vector3.one * (r * 0.5f), dark);
            // Muzzle on the front (+z).
            Sphere(go.transform, new Vector3(0f, h * 0.72f, r * 0.8f),
                Vector3.one * (r * 0.55f), detail);
            // The extra face spheres sit at z 0.7r, in front of the head centre, on the same side
            // as the muzzle.
            if (id == 2)
            {
                // Black eye patches on the face.
                Sphere(go.transform, new Vector3(-r * 0.35f, h * 0.85f, r * 0.7f),
                    Vector3.one * (r * 0.35f), Color.black);
                Sphere(go.transform, new Vector3(r * 0.35f, h * 0.85f, r * 0.7f),
                    Vector3.one * (r * 0.35f), Color.black);
            }
            return go;
        }

        // Outfit piece for the Eyewear, Top and Bottom slots:
        //   Eyewear — two lens spheres plus a cube nose bridge on the face.
        //   Top     — a cylinder wrap around the upper body.
        //   Bottom  — a cylinder wrap around the lower body.
        // Other slots build nothing.
        public static GameObject BuildGarment(CosmeticSlot slot, int id, Transform parent,
            float headTop, float bodyBottom, float bodyR, float bodyH)
        {
            // Clamping uses the slot's full count, so for slots other than the three built ones
            // this still creates an object before the default case removes it.
            id = Clamp(slot, id);
            if (id == 0) return null;
            // SwatchColor is used instead of a direct table read, so the colour is wrapped against
            // the slot's own table.
            Color c = SwatchColor(slot, id);
            float r = Mathf.Max(0.05f, bodyR);
            var go = new GameObject($"~Garment_{slot}_{id}");
            go.transform.SetParent(parent, false);
            switch (slot)
            {
                case CosmeticSlot.Eyewear:
                    {
                        // Eye height follows headTop, not the body values. With headTop 1.5: eyeY
                        // is 1.275, eyeR is 0.18, and the lenses sit at x ±0.234.
                        float eyeY = Mathf.Max(0.1f, headTop) * 0.85f;
                        // The outer Max keeps lenses at least 0.04 wide even for very small heads.
                        float eyeR = Mathf.Max(0.04f, Mathf.Max(0.1f, headTop) * 0.12f);
                        float faceZ = r * 0.9f;
                        Sphere(go.transform, new Vector3(-eyeR * 1.3f, eyeY, faceZ),
                            new Vector3(eyeR, eyeR, eyeR * 0.4f), c);
                        Sphere(go.transform, new Vector3(eyeR * 1.3f, eyeY, faceZ),
                            new Vector3(eyeR, eyeR, eyeR * 0.4f), c);
                        // Nose bridge: a thin flat box between the lenses.
                        var bridge = GameObject.CreatePrimitive(PrimitiveType.Cube);
                        Strip(bridge);
                        bridge.transform.SetParent(go.transform, false);
                        bridge.transform.localScale = new Vector3(eyeR * 1.2f, eyeR * 0.25f, eyeR * 0.25f);
                        bridge.transform.localPosition = new Vector3(0f, eyeY, faceZ);
                        Paint(bridge, c);
                        break;
                    }
                case CosmeticSlot.Top:
                    {
                        // Cylinder height is 2 × 0.42 × bodyH, and it is centred at 0.55 × bodyH
                        // above bodyBottom. That covers roughly 0.13 to 0.97 of the body height.
                        float band = Mathf.Max(0.1f, bodyH) * 0.42f;
                        var wrap = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                        Strip(wrap);
                        wrap.transform.SetParent(go.transform, false);
                        wrap.transform.localScale = new Vector3(r * 1.15f, band, r * 1.15f);
                        // The position uses the raw bodyH while the scale uses the floored value,
                        // so the two only agree when bodyH is at least 0.1.
                        wrap.transform.localPosition = new Vector3(0f, bodyBottom + bodyH * 0.55f, 0f);
                        Paint(wrap, c);
                        break;
                    }
                case CosmeticSlot.Bottom:
                    {
                        // Height is 0.4 × bodyH and it is centred at 0.18 × bodyH, so it spans
                        // about −0.02 to 0.38 of the body from bodyBottom.
                        float band = Mathf.Max(0.1f, bodyH) * 0.2f;
                        var cover = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                        Strip(cover);
                        cover.transform.SetParent(go.transform, false);
                        cover.transform.localScale = new Vector3(r * 1.08f, band, r * 1.08f);
                        cover.transform.localPosition = new Vector3(0f, bodyBottom + bodyH * 0.18f, 0f);
                        Paint(cover, c);
                        break;
                    }
                default:
                    // Unity's Object.Destroy takes effect at the end of the frame; null is
                    // returned so callers never receive the empty container.
                    UnityEngine.Object.Destroy(go);
                    return null;
            }
            return go;
        }

        /// <summary>
        /// Every sphere piece goes through the same steps in order: collider removal, parenting,
        /// local placement, then colour.
        /// </summary>
        private static GameObject Sphere(Transform parent, Vector3 pos, Vector3 scale, Color c)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Strip(go);
            // Passing false for worldPositionStays makes the pos and scale set next relative to
            // the parent.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localScale = scale;
            Paint(go, c);
            return go;
        }

        // Cosmetic pieces are purely visual — remove the collider that
        // CreatePrimitive adds.
        private static void Strip(GameObject go)
        {
            // Object.Destroy is deferred until the end of the frame, so the collider still exists
            // during the frame the piece is built.
            var c = go.GetComponent<Collider>();
            if (c != null) Object.Destroy(c);
        }

        private static void Paint(GameObject go, Color c)
        {
            var r = go.GetComponent<Renderer>();
            // Pieces without a Renderer are skipped; the colour itself is applied by
            // RendererColorUtility.
            if (r != null) RendererColorUtility.SetColor(r, c);
        }
    }
}
