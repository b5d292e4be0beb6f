using System.Collections.Generic;
using UnityEngine;

namespace TalbeRen.Cosmetics
{
    /// <summary>
    /// The player's coin and diamond balances. Server cache when online, PlayerPrefs-backed offline.
    /// </summary>
    public static class CurrencyStore
    {
        private const string Key = "pp_coins";
        private const string DKey = "pp_diamonds";

        /// <summary>Offline-placeholder STARTER balance seed.</summary>
        private const int StartBalance = 9999;

        /// <summary>Offline-placeholder STARTER diamonds.</summary>
        private const int StartDiamonds = 50;

        static bool _online;
        static long _cache;   // authoritative server balances when online (int64 as long)
        static long _dCache;

        /// <summary>
        /// Offline, a missing key reads as the starter amount, so a fresh install shows 9999 coins.
        /// </summary>
        public static int Balance => _online ? ClampToInt(_cache) : PlayerPrefs.GetInt(Key, StartBalance);

        /// <summary>Wallet engine: diamonds. Local PlayerPrefs value when offline.</summary>
        public static int Diamonds => _online ? ClampToInt(_dCache) : PlayerPrefs.GetInt(DKey, StartDiamonds);

        /// <summary>Server → store. No local persistence.</summary>
        public static void Hydrate(long coins, long diamonds)
        {
            // SetOffline leaves these cached values in place, but offline reads go to PlayerPrefs
            // instead.
            _cache = coins; _dCache = diamonds; _online = true;
        }

        /// <summary>Sign-out: returns to the local PlayerPrefs path.</summary>
        public static void SetOffline() { _online = false; }

        /// <summary>Forget the local placeholder so the next open starts from the STARTER balance again.</summary>
        public static void ResetOfflinePlaceholder()
        {
            // With the keys gone, Balance and Diamonds fall back to StartBalance and
            // StartDiamonds.
            PlayerPrefs.DeleteKey(Key);
            PlayerPrefs.DeleteKey(DKey);
            PlayerPrefs.Save();
        }

        /// <summary>Server confirmation path. Cache only.</summary>
        public static void SetBalancesFromServer(long coins, long diamonds)
        {
            // This does not switch to online. While offline the getters keep reading PlayerPrefs,
            // so these values stay unseen.
            _cache = coins; _dCache = diamonds;
        }

        /// <summary>Back-compat shim.</summary>
        public static void SetBalanceFromServer(long coins) => _cache = coins;

        public static int BalanceOf(CurrencyKind c) => c == CurrencyKind.Diamonds ? Diamonds : Balance;

        public static bool CanAfford(int amount) => Balance >= amount;
        public static bool CanAfford(CurrencyKind c, int amount) => BalanceOf(c) >= amount;

        /// <summary>Deducts if affordable. In online mode this only updates the cache;
        /// offline mode persists locally.</summary>
        public static bool TrySpend(int amount) => TrySpend(CurrencyKind.Coins, amount);
        public static bool TrySpend(CurrencyKind c, int amount)
        {
            // Zero or negative amounts succeed without changing anything.
            if (amount <= 0) return true;
            int cur = BalanceOf(c);
            if (cur < amount) return false;
            SetLocal(c, cur - amount);
            return true;
        }

        public static void Add(int amount) => Add(CurrencyKind.Coins, amount);
        public static void Add(CurrencyKind c, int amount) { if (amount > 0) SetLocal(c, BalanceOf(c) + amount); }

        /// <summary>Widened to long. Display stays int (capped).</summary>
        static void SetLocal(CurrencyKind c, long v)
        {
            if (c == CurrencyKind.Diamonds) _dCache = v; else _cache = v;
            // Offline the cache is still written but not read, because the getters read
            // PlayerPrefs then.
            if (_online) return;                                    // cache is server-owned; displays still read it
            if (c == CurrencyKind.Diamonds) PlayerPrefs.SetInt(DKey, ClampToInt(v));
            else PlayerPrefs.SetInt(Key, ClampToInt(v));
            PlayerPrefs.Save();
        }

        /// <summary>Single int32 view funnel. The int64 cache is authoritative; display/spend paths
        /// use int, so clamp at the boundary (logged).</summary>
        static int ClampToInt(long v)
        {
            // For example, 3,000,000,000 is returned as 2,147,483,647 with a warning. Values below
            // int.MinValue clamp silently.
            if (v > int.MaxValue) { Debug.LogWarning($"[CurrencyStore] bakiye int sınırını aştı ({v}) — {int.MaxValue} olarak sınırlandı."); return int.MaxValue; }
            if (v < int.MinValue) return int.MinValue;
            return (int)v;
        }
    }

    /// <summary>
    /// Retargets a SkinnedMeshRenderer's bone references onto a character's skeleton by
    /// Transform.name. Unmatched bones keep their original reference, or fall back to the
    /// given root transform when missing.
    /// </summary>
    public static class SkinnedGarmentBinder
    {
        /// <summary>Name->Transform map over a character instance skeleton root.</summary>
        public static Dictionary<string, Transform> BuildBoneMap(Transform skeletonRoot)
        {
            var map = new Dictionary<string, Transform>();
            // A null root yields an empty map, so Rebind then keeps every original bone reference.
            if (skeletonRoot == null) return map;
            // Includes inactive children and the root itself.
            foreach (var t in skeletonRoot.GetComponentsInChildren<Transform>(true))
                map[t.name] = t;     // last wins on dup names
            return map;
        }

        /// <summary>Retargets one renderer's bone refs in place.</summary>
        public static SkinnedMeshRenderer Rebind(SkinnedMeshRenderer smr,
                                                 Dictionary<string, Transform> boneMap,
                                                 Transform fallbackRoot)
        {
            if (smr == null || boneMap == null) return smr;
            var src = smr.bones;
            // The new array must keep the same length and order, since the mesh's bone weights
            // index bones by position.
            var dst = new Transform[src.Length];
            for (int i = 0; i < src.Length; i++)
            {
                // A null source bone is replaced by fallbackRoot, which may itself be null.
                if (src[i] != null && boneMap.TryGetValue(src[i].name, out var m)) dst[i] = m;
                else dst[i] = src[i] != null ? src[i] : fallbackRoot;
            }
            smr.bones = dst;
            // The root bone is matched by name, else set to fallbackRoot when one is given, else
            // left unchanged.
            if (smr.rootBone != null && boneMap.TryGetValue(smr.rootBone.name, out var rm))
                smr.rootBone = rm;
            else if (fallbackRoot != null)
                smr.rootBone = fallbackRoot;
            return smr;
        }
    }
}
