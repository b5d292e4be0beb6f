/*
 * Tracks, per cosmetic slot, which item ids the player owns and which one is equipped, using one
 * of two backends picked by _online: in-memory dictionaries filled by Hydrate, or PlayerPrefs keys
 * when offline. Hydrate turns the online path on and SetOffline turns it off; SetOffline leaves
 * the dictionaries as they are, and offline writes never touch them. Every id is passed through
 * CosmeticCatalog.Clamp before it is stored, checked or returned. Offline ownership is kept as a
 * comma-separated id string that is parsed again on each read.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TalbeRen.Cosmetics
{
    /// <summary>
    /// Character + boat cosmetics. PlayerPrefs-backed offline, server cache online.
    /// Index 0 of every slot is the free default and is always owned.
    /// </summary>
    public static class CosmeticStore
    {
        /// <summary>
        /// Each slot has its own PlayerPrefs key here and in EqKey; a slot missing from the list
        /// falls to the last arm, so a newly added slot would share that key unless an arm is added
        /// for it.
        /// </summary>
        private static string OwnedKey(CosmeticSlot s) => s switch
        {
            CosmeticSlot.Hat         => "pp_owned_hats",
            CosmeticSlot.Robe        => "pp_owned_robes",
            CosmeticSlot.BoatSkin    => "pp_owned_skins",
            CosmeticSlot.Character        => "pp_owned_chars",
            CosmeticSlot.CharacterSkin    => "pp_owned_cskin",
            CosmeticSlot.CharacterPalette => "pp_owned_cpal",
            CosmeticSlot.Clothing         => "pp_owned_cloth",
            CosmeticSlot.ProfileIcon      => "pp_owned_picon",
            CosmeticSlot.BoatType         => "pp_owned_btype",
            CosmeticSlot.BoatPalette      => "pp_owned_bpal",
            CosmeticSlot.Eyewear          => "pp_owned_eyewear",
            CosmeticSlot.Top              => "pp_owned_top",
            CosmeticSlot.Bottom           => "pp_owned_bottom",
            CosmeticSlot.Shoes            => "pp_owned_shoes",
            _                             => "pp_owned_bacc"
        };

        private static string EqKey(CosmeticSlot s) => s switch
        {
            CosmeticSlot.Hat         => "pp_eq_hat",
            CosmeticSlot.Robe        => "pp_eq_robe",
            CosmeticSlot.BoatSkin    => "pp_eq_skin",
            CosmeticSlot.Character        => "pp_eq_char",
            CosmeticSlot.CharacterSkin    => "pp_eq_cskin",
            CosmeticSlot.CharacterPalette => "pp_eq_cpal",
            CosmeticSlot.Clothing         => "pp_eq_cloth",
            CosmeticSlot.ProfileIcon      => "pp_eq_picon",
            CosmeticSlot.BoatType         => "pp_eq_btype",
            CosmeticSlot.BoatPalette      => "pp_eq_bpal",
            CosmeticSlot.Eyewear          => "pp_eq_eyewear",
            CosmeticSlot.Top              => "pp_eq_top",
            CosmeticSlot.Bottom           => "pp_eq_bottom",
            CosmeticSlot.Shoes            => "pp_eq_shoes",
            _                             => "pp_eq_bacc"
        };

        // ---- Online mode: server-authoritative cache ----
        // When online, ownership/loadout come from the server via Hydrate.
        // Offline = local PlayerPrefs path.
        static readonly Dictionary<CosmeticSlot, HashSet<int>> _owned    = new();
        static readonly Dictionary<CosmeticSlot, int>          _equipped = new();
        /// <summary>
        /// Chooses the backend for every read and write below; it stays false until Hydrate runs.
        /// </summary>
        static bool _online;

        /// Server → store.
        public static void Hydrate(List<KeyValuePair<int,int>> inventory, int[] loadoutBySlot)
        {
            _online = true;
            _owned.Clear(); _equipped.Clear();
            // Builds an entry for each slot value from 0 to 14. If loadoutBySlot has 3 entries,
            // slots 3 to 14 get 0. Loadout ids are stored unclamped here; Equipped clamps them
            // when read.
            for (int s = 0; s <= 14; s++)
            {
                var slot = (CosmeticSlot)s;
                _owned[slot] = new HashSet<int> { 0 };                                   // slot default always owned
                _equipped[slot] = loadoutBySlot != null && s < loadoutBySlot.Length ? loadoutBySlot[s] : 0;
            }
            if (inventory != null)
                foreach (var kv in inventory)
                {
                    var slot = (CosmeticSlot)kv.Key;
                    // An inventory key outside 0 to 14 has no set, so it is dropped; repeated ids
                    // merge into one entry in the HashSet.
                    if (_owned.TryGetValue(slot, out var set)) set.Add(CosmeticCatalog.Clamp(slot, kv.Value));
                }
        }

        /// <summary>Sign-out: reactivates the local PlayerPrefs path.</summary>
        public static void SetOffline() { _online = false; }

        public static HashSet<int> Owned(CosmeticSlot slot)
        {
            if (_online)
                return _owned.TryGetValue(slot, out var set) ? new HashSet<int>(set) : new HashSet<int> { 0 };

            var set2 = new HashSet<int> { 0 };
            // A missing key reads as "0"; pieces that do not parse are skipped, so "0,3,x" gives
            // {0,3} after clamping.
            foreach (string p in PlayerPrefs.GetString(OwnedKey(slot), "0").Split(','))
                if (int.TryParse(p, out int v)) set2.Add(CosmeticCatalog.Clamp(slot, v));
            return set2;
        }

        public static bool IsOwned(CosmeticSlot slot, int id)
        {
            id = CosmeticCatalog.Clamp(slot, id);
            // Reads the cached set directly, without the copy that Owned makes.
            if (_online) return id == 0 || (_owned.TryGetValue(slot, out var set) && set.Contains(id));
            return Owned(slot).Contains(id);
        }

        /// <summary>
        /// In the online path this is a pure cache update; offline it persists to PlayerPrefs.
        /// </summary>
        public static void Grant(CosmeticSlot slot, int id)
        {
            id = CosmeticCatalog.Clamp(slot, id);
            if (_online)
            {
                if (_owned.TryGetValue(slot, out var set)) set.Add(id);
                else _owned[slot] = new HashSet<int> { 0, id };
            }
            else
            {
                // Reparses PlayerPrefs; the set it returns always contains 0, so 0 is written back
                // with every grant.
                var set = Owned(slot);
                // Add returns false for an id that is already owned, which skips the write and the
                // Save.
                if (set.Add(id))
                {
                    PlayerPrefs.SetString(OwnedKey(slot), string.Join(",", set));
                    PlayerPrefs.Save();
                }
            }
        }

        public static int Equipped(CosmeticSlot slot)
        {
            // A slot with no cached entry reads as equipped default 0.
            if (_online) return _equipped.TryGetValue(slot, out var id) ? CosmeticCatalog.Clamp(slot, id) : 0;
            return CosmeticCatalog.Clamp(slot, PlayerPrefs.GetInt(EqKey(slot), 0));
        }

        public static void SetEquipped(CosmeticSlot slot, int id)
        {
            id = CosmeticCatalog.Clamp(slot, id);
            // Online changes exist only in memory; the PlayerPrefs value stays unchanged and is
            // used again after SetOffline.
            if (_online) { _equipped[slot] = id; return; }
            PlayerPrefs.SetInt(EqKey(slot), id);
            PlayerPrefs.Save();
        }
    }
}
