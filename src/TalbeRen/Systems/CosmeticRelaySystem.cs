/*
 * Lets the player equip cosmetics and builds the 3D garment and body visuals for them. Equip
 * writes the choice to CosmeticStore at once and tells the local pirate by RPC. When online, it
 * also sends the choice to the backend, and replies are matched against a per-slot sequence
 * counter so that only the latest request can confirm or roll back the choice. The rendering half
 * places rigid prefabs, rebinds skinned garments to a bone map cached per skeleton root, and swaps
 * the body mesh and materials using CharacterData looked up by skin id. Initialize must run so the
 * catalog reads CharacterSkin counts from here; OnDestroy removes that hook.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using ObveRa.Core;
using TalbeRen.Backend;
using TalbeRen.Cosmetics;
using TalbeRen.Players;
using UnityEngine;

namespace TalbeRen.Systems
{
    public class CosmeticRelaySystem : MonoBehaviour, IGameSystem
    {
        /// <summary>
        /// Each array is indexed directly by cosmetic id, so slot 0 stays empty and a garment with
        /// id 3 must sit at index 3.
        /// </summary>
        [Header("Skinned garment FBX prefabları (id0=yok; id1.. giysi)")]
        [SerializeField] private GameObject[] _hat;
        [SerializeField] private GameObject[] _top;
        [SerializeField] private GameObject[] _bottom;
        [SerializeField] private GameObject[] _shoes;
        [SerializeField] private GameObject[] _eyewear;

        [Header("Karakterler (CharacterSkin id → mesh+materyal+ikonlar) — ScriptableObject asset")]
        [SerializeField] private TalbeRen.Cosmetics.CharacterDataConfig _characterData;

        /// <summary>
        /// The bone map is cached together with the skeleton root it was built from, so it is
        /// reused until BuildSkinned gets a different root.
        /// </summary>
        private Dictionary<string, Transform> _boneMap;
        private Transform _boneMapRoot;

        public string SystemId => nameof(CosmeticRelaySystem);

        /// <summary>
        /// Changed is raised after every change to the store, including rollbacks and server
        /// corrections; Toast carries either a label or a localized failure message.
        /// </summary>
        public event Action Changed;
        public event Action<string> Toast;

        public UniTask Initialize()
        {
            // Katalog sayıları bu sistemden okunur (CharacterSkin için CharacterData asset'i).
            CosmeticCatalog.RegisterCountSource(RealCount);
            return UniTask.CompletedTask;
        }

        private void OnDestroy() => CosmeticCatalog.UnregisterCountSource(RealCount);

        private int RealCount(CosmeticSlot slot)
        {
            // Only CharacterSkin gets its count from this system, using the asset's entry count;
            // every other slot reports 0 here.
            if (slot == CosmeticSlot.CharacterSkin) return CharacterCount; // CharacterData asset'i
            return 0;
        }

        // ---------- Equipping ----------

        public void Equip(CosmeticSlot slot, int id, PiratePlayer localPirate)
        {
            id = CosmeticCatalog.Clamp(slot, id);
            // Only slots whose enum value comes before Character take the server path, and only
            // while the backend is online.
            bool online = BackendBootstrap.Online && slot < CosmeticSlot.Character;
            // The current id is read before it is overwritten, so the async path has a value to
            // restore if the server rejects the change.
            int previous = CosmeticStore.Equipped(slot);
            // Offline, the item is granted as well as equipped, so the local store stays
            // consistent with no server to confirm ownership.
            if (!online) CosmeticStore.Grant(slot, id); // offline → optimistic

            CosmeticStore.SetEquipped(slot, id);

            if (online)
            {
                // The per-slot counter goes up on every online equip. For example, two quick hat
                // equips get seq 1 and 2; if the reply for seq 1 arrives last, it is ignored.
                var seq = _equipSeq.TryGetValue(slot, out var s) ? _equipSeq[slot] = s + 1 : _equipSeq[slot] = 1;
                // FartTogether: kuşanma server'a yapılır — başarısız olursa yerel seçim
                // geri alınır, tutarlılık otoritede kalır.
                _ = EquipOnlineAsync(slot, id, previous, seq);
            }

            // A clothing id fans out into a hat and a robe id. Each recursive Equip sends its own
            // RPC, toast and Changed before the outer clothing toast is raised.
            if (slot == CosmeticSlot.Clothing)
            {
                Equip(CosmeticSlot.Hat, CosmeticCatalog.ClothingHat(id), localPirate);
                Equip(CosmeticSlot.Robe, CosmeticCatalog.ClothingRobe(id), localPirate);
            }

            if (localPirate != null)
                localPirate.Cosmetics.RpcRequestCosmetic((int)slot, id);

            Toast?.Invoke(CosmeticCatalog.Label(slot, id) ?? "");
            Changed?.Invoke();
        }

        private readonly Dictionary<CosmeticSlot, int> _equipSeq = new Dictionary<CosmeticSlot, int>();

        /// <summary>Server'a kuşanma. Optimistic local-first: sadece BEKLEYEN SON kuşanma
        /// için sonucu uygula (sıra numarasıyla eşleştir — eski bir cevap yenisini ezmesin).</summary>
        private async System.Threading.Tasks.Task EquipOnlineAsync(CosmeticSlot slot, int id, int previous, int seq)
        {
            try
            {
                var loadout = await BackendBootstrap.Api.EquipAsync((int)slot, id);
                // This check comes right after the await, because a newer Equip may have bumped
                // the counter while the request was in flight.
                if (_equipSeq[slot] != seq) return; // daha yenisi kuşanıldı — bu cevap eskidi
                if (loadout == null)
                {
                    // Soft-fail: geri al.
                    CosmeticStore.SetEquipped(slot, previous);
                    Toast?.Invoke(ObveRa.Localization.Loc.Get("net.toast.equip_failed"));
                    Changed?.Invoke();
                    return;
                }
                // Sunucunun onayladığı değeri yansıt.
                var confirmed = CosmeticCatalog.Clamp(slot, LoadoutEquippedFor(loadout, slot));
                if (confirmed != CosmeticStore.Equipped(slot))
                {
                    CosmeticStore.SetEquipped(slot, confirmed);
                    Changed?.Invoke();
                }
            }
            catch (Exception e)
            {
                // A stale failure is dropped too, so it cannot roll back a newer successful
                // choice.
                if (_equipSeq[slot] != seq) return;
                CosmeticStore.SetEquipped(slot, previous);
                Debug.LogWarning($"[CosmeticRelaySystem] /loadout/equip failed — equip rolled back: {e.Message}");
                Toast?.Invoke(ObveRa.Localization.Loc.Get("net.toast.equip_failed"));
                Changed?.Invoke();
            }
        }

        /// <summary>
        /// Slots with no loadout field fall back to the current local value, so the confirm step
        /// leaves them unchanged.
        /// </summary>
        private static int LoadoutEquippedFor(FartTogetherApi.LoadoutResponse l, CosmeticSlot slot) => slot switch
        {
            CosmeticSlot.Hat => l.hatId, CosmeticSlot.Robe => l.robeId,
            CosmeticSlot.BoatSkin => l.boatSkinId, CosmeticSlot.Character => l.characterId,
            CosmeticSlot.CharacterSkin => l.characterSkinId, CosmeticSlot.CharacterPalette => l.characterPaletteId,
            CosmeticSlot.Clothing => l.clothingId, CosmeticSlot.ProfileIcon => l.profileIconId,
            CosmeticSlot.BoatType => l.boatTypeId, CosmeticSlot.BoatPalette => l.boatPaletteId,
            CosmeticSlot.BoatAccessory => l.boatAccessoryId,
            _ => CosmeticStore.Equipped(slot),
        };

        // ---------- Rendering (shared by GameLoop and the avatar) ----------

        private GameObject[] ArrayFor(CosmeticSlot slot) => slot switch
        {
            CosmeticSlot.Hat => _hat,
            CosmeticSlot.Top => _top,
            CosmeticSlot.Bottom => _bottom,
            CosmeticSlot.Shoes => _shoes,
            CosmeticSlot.Eyewear => _eyewear,
            _ => null,
        };

        /// <summary>
        /// This is true only for Hat, Top, Bottom, Shoes and Eyewear, and only when that slot's
        /// array has at least one entry.
        /// </summary>
        public bool HasArt(CosmeticSlot slot) => ArrayFor(slot) is { Length: > 0 };

        /// <summary>Rigid giysi: prefab <paramref name="parent"/> altına kopyalanır; gözlük kafa
        /// hizasına, üst/alt giysi gövde ortasına yerleştirilir.</summary>
        public GameObject Build(CosmeticSlot slot, int id, Transform parent, float headTop, float bodyBottom, float bodyR, float bodyH)
        {
            // Rigid building supports only Eyewear, Top and Bottom; any other slot returns null.
            GameObject[] prefabs = slot switch
            {
                CosmeticSlot.Eyewear => _eyewear,
                CosmeticSlot.Top => _top,
                CosmeticSlot.Bottom => _bottom,
                _ => null,
            };
            // Id 0 means nothing equipped, so it and out-of-range or empty entries produce no
            // object.
            if (prefabs == null || id <= 0 || id >= prefabs.Length || prefabs[id] == null) return null;

            GameObject created = Instantiate(prefabs[id], parent, false);
            // Eyewear goes at 90% of the head top, so headTop 2 gives y 1.8. Other garments go at
            // mid-body, so bodyBottom 0.5 with bodyH 1 gives y 1.0.
            float y = slot == CosmeticSlot.Eyewear ? headTop * 0.9f : bodyBottom + bodyH * 0.5f;
            created.transform.localPosition = new Vector3(0f, y, 0f);
            return created;
        }

        /// <summary>
        /// Skinned garment: kopyanın SkinnedMeshRenderer'ı canlı iskeletteki kemiklere
        /// (isimden kurulan kemik haritası) yeniden bağlanır ve modelin altına yerleştirilir.
        /// <paramref name="model"/> = kapsülün altındaki MaskotModel, <paramref name="skeletonRoot"/>
        /// = o modelin altındaki Skeleton (PiratePlayer.MaskotSkeletonRoot).
        /// </summary>
        public GameObject BuildSkinned(CosmeticSlot slot, int id, Transform model, Transform skeletonRoot)
        {
            GameObject[] a = ArrayFor(slot);
            if (a == null || id <= 0 || id >= a.Length || a[id] == null) return null;
            if (model == null || skeletonRoot == null) return null;

            // Kemik haritası iskelet değişince yeniden kurulur.
            if (_boneMap == null || _boneMapRoot != skeletonRoot)
            {
                _boneMap = SkinnedGarmentBinder.BuildBoneMap(skeletonRoot);
                _boneMapRoot = skeletonRoot;
            }

            GameObject src = Instantiate(a[id]);
            // The search includes inactive children, so a disabled renderer inside the prefab is
            // still found.
            SkinnedMeshRenderer smr = src.GetComponentInChildren<SkinnedMeshRenderer>(true);
            // A prefab with no skinned renderer is removed at once, so no orphan object is left in
            // the scene.
            if (smr == null) { Destroy(src); return null; }

            SkinnedGarmentBinder.Rebind(smr, _boneMap, skeletonRoot);

            // Only the renderer's object is kept. It is reparented under the model before src is
            // destroyed, so when it is a child of src it survives that destroy.
            GameObject created = smr.gameObject;
            created.name = $"~Garment_{slot}_{id}"; // aynı slot'taki eski parçayı silerken de tanır
            created.transform.SetParent(model, false);
            created.transform.localPosition = Vector3.zero;
            created.transform.localRotation = Quaternion.identity;
            created.transform.localScale = Vector3.one;
            if (src != created) Destroy(src);
            return created;
        }

        /// <summary>Vücut SMR'ına CharacterSkin id'sine göre mesh+materyal ata.</summary>
        public void ApplyBodySkin(SkinnedMeshRenderer bodySmr, int skinId)
        {
            // In study local mode, skinId may be a network-encoded bot or human appearance instead
            // of a character index. In those cases, character data 0 supplies the base mesh and
            // materials.
            var isBot = StudyLocalMode.Enabled
                        && StudyBotAppearance.DecodeNetworkSkin(skinId, out _, out _);
            var isHuman = StudyLocalMode.Enabled
                          && StudyBotAppearance.DecodeHumanNetworkSkin(skinId, out _);
            CharacterData cd = GetCharacterData(isBot || isHuman ? 0 : skinId);
            if (bodySmr == null || cd == null) return;
            if (cd.Mesh != null) bodySmr.sharedMesh = cd.Mesh;
            if (cd.Materials != null)
                bodySmr.sharedMaterials = cd.Materials;

            if (isBot)
            {
                // The species and variation come from a second decode, because the first decode
                // only tested whether the id matched.
                StudyBotAppearance.DecodeNetworkSkin(skinId, out int species, out int botVariation);
                StudyImportedCapybaraVisual.Apply(bodySmr, species);
                var skin = bodySmr.GetComponent<StudyCapybaraSkin>();
                if (skin) skin.SetBotVariation(botVariation);
            }
            else if (isHuman)
            {
                StudyBotAppearance.DecodeHumanNetworkSkin(skinId, out int visualSpecies);
                StudyImportedCapybaraVisual.Apply(bodySmr, visualSpecies);
                var skin = bodySmr.GetComponent<StudyCapybaraSkin>();
                // Human players clear any bot variation left on a reused renderer.
                if (skin) skin.ClearBotVariation();
            }
            else
            {
                // A plain skin id is passed straight through as the species for the imported
                // visual.
                StudyImportedCapybaraVisual.Apply(bodySmr, skinId);
            }
        }

        /// <summary>CharacterSkin id'ye göre ikonları ve rengi döndürür.</summary>
        public CharacterData GetCharacterData(int skinId)
            => _characterData != null ? _characterData.Get(skinId) : null;

        /// <summary>Ana menü avatarı ikonu (lobby/seçim sprite'ı).</summary>
        public Sprite GetLobbyIcon(int skinId) => GetCharacterData(skinId)?.LobbyIcon;

        /// <summary>2D HUD avatarı ikonu (oyun içi sprite).</summary>
        public Sprite GetGameIcon(int skinId) => GetCharacterData(skinId)?.GameIcon;

        /// <summary>Team identity color for HUD rails and the long navigation arrow.</summary>
        public Color? GetAccentColor(int skinId) => GetCharacterData(skinId)?.AccentColor;

        /// <summary>CharacterData asset'inden yüklenen skin sayısı.</summary>
        public int CharacterCount => _characterData != null ? _characterData.Count : 0;

        /// <summary>Tüm yüklenen CharacterData listesini döndürür (SkinMenu için).</summary>
        public IReadOnlyList<CharacterData> AllCharacters =>
            _characterData != null ? _characterData.All : Array.Empty<CharacterData>();

        public int Count(CosmeticSlot slot) => TalbeRen.Cosmetics.CosmeticCatalog.Count(slot);
        /// <summary>
        /// The enumeration includes id 0, the empty choice, so n ids are yielded from 0 to n-1.
        /// </summary>
        public IEnumerable<int> AllIds(CosmeticSlot slot)
        {
            int n = Count(slot);
            for (int id = 0; id < n; id++) yield return id;
        }
        public string GetLabel(CosmeticSlot slot, int id) => TalbeRen.Cosmetics.CosmeticCatalog.Label(slot, id);
        public int Equipped(CosmeticSlot slot) => TalbeRen.Cosmetics.CosmeticStore.Equipped(slot);
    }
}
