/*
 * Replicates a pirate's equipped cosmetics and drives its overhead labels. When the owning client
 * starts, it sends each equipped id to the server through RpcRequestCosmetic; the server clamps
 * the id and writes it to a SyncVar that every client receives, except boat skins, which go
 * straight to the boat. On every client Update tick, TimeManager_OnUpdate refreshes the name tag,
 * then the lobby markers (which need the tag found first), re-sends the boat skin after a boat
 * switch, and calls ApplyCosmetics. ApplyCosmetics compares each synced id with an _applied* cache
 * and only redoes work when they differ.
 */
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Serializing;
using ObveRa.Core;
using TalbeRen.Cosmetics;
using TalbeRen.Networking;
using TalbeRen.Systems;
using TMPro;
using UnityEngine;
using FishNet.Utility.Template;


namespace TalbeRen.Players
{
    /// <summary>
    /// Replicates the body cosmetics a pirate has equipped. The owner sends its
    /// equipped ids to the server, which stores them in SyncVars so every client
    /// sees them. Character skins come through via <see cref="CosmeticRelaySystem.ApplyBodySkin"/>.
    /// Also shows the floating name tag and the lobby ready / local-player markers.
    /// </summary>
    [RequireComponent(typeof(PiratePlayer))]
    [DisallowMultipleComponent]
    public class PirateCosmetics : TickNetworkBehaviour
    {
        /// <summary>
        /// Set in Awake; RequireComponent guarantees the PiratePlayer exists, so later code
        /// dereferences it without checks.
        /// </summary>
        private PiratePlayer _player;
        CosmeticRelaySystem _cosmeticRelay;
        Transform _nameTagTr;
        TextMeshPro _nameLabel;       // floating name in the scene (hidden on the local pirate)
        /// <summary>
        /// Set once the NameTag child is found; the local-versus-remote choice made at that moment
        /// is never re-evaluated.
        /// </summary>
        bool _nameTagInit;
        /// <summary>
        /// Starts null so the first non-null PlayerName differs and gets written to the label.
        /// </summary>
        string _shownName = null;
        Camera _nameCam;

        TextMeshPro _readyLabel;      // green ✓ above a ready pirate's head (lobby)
        TextMeshPro _localArrowLabel; // small yellow ▼ above the local pirate's head — visible from any camera angle
        /// <summary>
        /// Labels are created at most once, and only after _nameTagTr exists, because they are
        /// positioned relative to it.
        /// </summary>
        bool _lobbyIndicatorsInit;

        GameObject _hatGo;
        GameObject _robeGo;
        GameObject _eyewearGo, _topGo, _bottomGo, _charGo, _shoesGo;
        // Skinned (rigged) garments: relay-built SMRs + the body's skeleton root.
        // Garments stay off while this is false.
        const bool ShowGarments = false;
        /// <summary>
        /// The first skinned renderer under Model whose name does not start with "~"; stays null if
        /// there is none.
        /// </summary>
        SkinnedMeshRenderer _bodySmr;
        Transform _skeletonRoot;
        /// <summary>
        /// Set true on the first pass that finds Model, even when no body mesh was found, so the
        /// search never repeats.
        /// </summary>
        bool _riggedResolved;
        // Fit metrics of the bare model, measured once.
        bool _defCached; float _defTop, _defRadius, _defBottom, _defHeight;
        Transform _modelTransform;
        /// <summary>
        /// int.MinValue starts out different from the synced values, so the first comparison
        /// triggers an apply; resetting a field to it forces that item to re-apply.
        /// </summary>
        int _appliedHat = int.MinValue, _appliedRobe = int.MinValue;
        int _appliedEyewear = int.MinValue, _appliedTop = int.MinValue, _appliedBottom = int.MinValue;
        int _appliedChar = int.MinValue, _appliedCharBoatSize = int.MinValue, _appliedShoes = int.MinValue, _appliedSkin = int.MinValue;
        /// <summary>
        /// Boat index the skin was last pushed for; starting at int.MinValue makes the first tick
        /// with a boat push once.
        /// </summary>
        int _boatSkinPushedForIndex = int.MinValue;


        /// <summary>
        /// Written only on the server (setters are private and used from server paths) and
        /// replicated to every client; the zero send setting applies no send-interval delay.
        /// </summary>
        public readonly FishNet.Object.Synchronizing.SyncVar<int> _svHatId = new(new SyncTypeSettings(0f));
        public readonly FishNet.Object.Synchronizing.SyncVar<int> _svRobeId = new(new SyncTypeSettings(0f));
        public readonly FishNet.Object.Synchronizing.SyncVar<int> _svCharacterId = new(new SyncTypeSettings(0f));
        public readonly FishNet.Object.Synchronizing.SyncVar<int> _svEyewearId = new(new SyncTypeSettings(0f));
        public readonly FishNet.Object.Synchronizing.SyncVar<int> _svTopId = new(new SyncTypeSettings(0f));
        public readonly FishNet.Object.Synchronizing.SyncVar<int> _svBottomId = new(new SyncTypeSettings(0f));
        public readonly FishNet.Object.Synchronizing.SyncVar<int> _svShoesId = new(new SyncTypeSettings(0f));
        public readonly FishNet.Object.Synchronizing.SyncVar<int> _svSkinId = new(new SyncTypeSettings(0f));
        public int HatId { get => _svHatId.Value; private set => _svHatId.Value = value; }
        public int RobeId { get => _svRobeId.Value; private set => _svRobeId.Value = value; }
        public int CharacterId { get => _svCharacterId.Value; private set => _svCharacterId.Value = value; }
        public int EyewearId { get => _svEyewearId.Value; private set => _svEyewearId.Value = value; }
        public int TopId { get => _svTopId.Value; private set => _svTopId.Value = value; }
        public int BottomId { get => _svBottomId.Value; private set => _svBottomId.Value = value; }
        public int ShoesId { get => _svShoesId.Value; private set => _svShoesId.Value = value; }
        public int SkinId { get => _svSkinId.Value; private set => _svSkinId.Value = value; }

        public override void Awake()
        {
            base.Awake();
            // Without this registration TimeManager_OnUpdate would never run and no cosmetics or
            // labels would update.
            SetTickCallbacks(TickCallback.Update);
            _player = GetComponent<PiratePlayer>();
        }

        // Lazily re-resolve (covers app-load ordering if awake couldn't find it).
        private CosmeticRelaySystem CosmeticRelay()
        {
            // Retried on every call until the system is found, so callers must still handle a null
            // result.
            if (_cosmeticRelay == null)
                SystemExtensions.TryGetSystem<CosmeticRelaySystem, ObveRa.TalbeRen.CoreSystemHandler>(this, out _cosmeticRelay);
            return _cosmeticRelay;
        }

        public void SetStudyBotAppearance(int skin, int variation)
        {
            // Server-only, and only for pirates whose ClientId is negative; anything else returns
            // without writing SkinId.
            if (!IsServerInitialized || !_player || _player.ClientId >= 0) return;
            SkinId = StudyBotAppearance.NetworkSkin(skin, variation);
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            // Send our equipped cosmetics to the server, which broadcasts them.
            if (IsOwner)
            {
                // Runs only on the owning client, so each pirate sends its own equipped set once.
                // The skin request (slot 4) goes last.
                RpcRequestCosmetic(0, CosmeticStore.Equipped(CosmeticSlot.Hat));
                RpcRequestCosmetic(1, CosmeticStore.Equipped(CosmeticSlot.Robe));
                RpcRequestCosmetic(2, CosmeticStore.Equipped(CosmeticSlot.BoatSkin));  // boat look
                RpcRequestCosmetic(3, CosmeticStore.Equipped(CosmeticSlot.Character));
                RpcRequestCosmetic(11, CosmeticStore.Equipped(CosmeticSlot.Eyewear));
                RpcRequestCosmetic(12, CosmeticStore.Equipped(CosmeticSlot.Top));
                RpcRequestCosmetic(13, CosmeticStore.Equipped(CosmeticSlot.Bottom));
                RpcRequestCosmetic(14, CosmeticStore.Equipped(CosmeticSlot.Shoes));
                RpcRequestCosmetic(4, CosmeticStore.Equipped(CosmeticSlot.CharacterSkin));
            }
        }

        /// <summary>slot: 0=Hat, 1=Robe, 2=BoatSkin, 3=Character, 4=CharacterSkin,
        /// 11=Eyewear, 12=Top, 13=Bottom, 14=Shoes.
        /// Sent by the owning client; the server sets the SyncVar → broadcast to all.</summary>
        [ServerRpc]
        public void RpcRequestCosmetic(int slot, int id)
        {
            // In local mode, a slot 4 id that decodes as a human network skin skips catalog
            // clamping. Instead the skin is filtered by supporter status and the method returns
            // early.
            if (StudyLocalMode.Enabled && slot == 4 && StudyBotAppearance.DecodeHumanNetworkSkin(id, out int requestedSkin))
            {
                bool supporter = false;
                if (StudyOnlineLink.Active)
                {
                    // On the server, IsOwner means the host's own pirate, so the link's own slot
                    // is checked.
                    if (IsOwner)
                    {
                        supporter = StudyOnlineLink.Instance.SupporterAt(StudyOnlineLink.Instance.Slot);
                    }
                    else
                    {
                        // A remote owner's address must look like "slot:N", for example "slot:3",
                        // which gives ownerSlot 3. A null address or a parse failure leaves
                        // supporter false.
                        string address = Owner?.GetAddress();
                        if (address != null && address.StartsWith("slot:") && int.TryParse(address.Substring(5), out int ownerSlot))
                            supporter = StudyOnlineLink.Instance.SupporterAt(ownerSlot);
                    }
                }
                else if (IsOwner)
                {
                    // Without an online link, only the host's own pirate can count as a supporter,
                    // through the no-ads purchase; remote owners stay false.
                    supporter = StudyRemoveAdsStore.Ensure().NoAds;
                }
                SkinId = StudyBotAppearance.HumanNetworkSkin(StudyBotAppearance.AllowedHumanSkin(requestedSkin, supporter));
                return;
            }

            // The raw slot number is cast to CosmeticSlot, so the numeric codes callers send must
            // match the enum values for Clamp to check the right slot.
            id = CosmeticCatalog.Clamp((CosmeticSlot)slot, id);
            switch (slot)
            {
                case 0: HatId = id; break;
                case 1: RobeId = id; break;
                // Boat skins are not stored in a SyncVar. With no boat the request is dropped,
                // which is why TimeManager_OnUpdate re-sends it when the boat index changes.
                case 2: _player.Boat?.SetSkin(id); break;
                case 3: CharacterId = id; break;
                case 4: SkinId = id; break;
                case 11: EyewearId = id; break;
                case 12: TopId = id; break;
                case 13: BottomId = id; break;
                case 14: ShoesId = id; break;
            }
        }

        /// <summary>
        /// Server-side equivalent of RpcRequestCosmetic keyed by enum; BoatSkin and any other
        /// unlisted slot change nothing here.
        /// </summary>
        public void SetCosmetic(CosmeticSlot slot, int id)
        {
            if (!IsServerInitialized) return;
            id = CosmeticCatalog.Clamp(slot, id);    // reject unknown ids
            if (slot == CosmeticSlot.Hat) HatId = id;
            if (slot == CosmeticSlot.Robe) RobeId = id;
            if (slot == CosmeticSlot.Character) CharacterId = id;
            if (slot == CosmeticSlot.Eyewear) EyewearId = id;
            if (slot == CosmeticSlot.Top) TopId = id;
            if (slot == CosmeticSlot.Bottom) BottomId = id;
            if (slot == CosmeticSlot.Shoes) ShoesId = id;
            if (slot == CosmeticSlot.CharacterSkin) SkinId = id;
        }

        // ---------------------------------------------------------------
        // Floating name in the scene over every other pirate.
        // ---------------------------------------------------------------
        /// <summary>The floating name. Hidden on the local pirate. Billboarded to
        /// face the camera. Initialized lazily once the child NameTag is in place.</summary>
        private void UpdateNameTag()
        {
            if (!_nameTagInit)
            {
                // Find searches direct children only, so the tag must sit directly under this
                // object.
                Transform tag = transform.Find("NameTag");
                if (tag == null)
                    return;                           // not built yet — retry next frame
                _nameTagInit = true;
                _nameTagTr = tag;
                // The local pirate's tag is deactivated, and no label is fetched for it, so the
                // check below stops every later frame.
                bool local = IsSpawned && IsOwner;
                tag.gameObject.SetActive(!local);     // own pirate gets no overhead tag
                if (!local)
                    _nameLabel = tag.GetComponentInChildren<TextMeshPro>(true);
            }
            if (_nameTagTr == null || _nameLabel == null || !_nameTagTr.gameObject.activeSelf)
                return;

            if (_player.PlayerName != _shownName)
            {
                _shownName = _player.PlayerName;
                string displayName = _player.PlayerName;
                if (StudyLocalMode.Enabled)
                    StudyBotNames.SupportName(_nameLabel, displayName);
                // An empty name falls back to the owner id; for example, OwnerId 3 shows "Player
                // 3".
                _nameLabel.text = string.IsNullOrEmpty(displayName) ? "Player " + OwnerId : displayName;
            }
            // The cached camera is replaced when it becomes inactive, so camera switches are
            // followed.
            if (_nameCam == null || !_nameCam.isActiveAndEnabled) _nameCam = Camera.main;
            if (_nameCam != null)
                _nameTagTr.rotation = Quaternion.LookRotation(_nameTagTr.position - _nameCam.transform.position, Vector3.up);
        }

        // Lobby indicators above each pirate's head: a green ✓ over a pirate
        // that's marked ready, and a small yellow ▼ over the local one (so you can
        // spot yourself). Both hide once the race starts (the lobby phase is over).
        private void UpdateLobbyIndicators()
        {
            var race = RaceState.Instance;
            // Lobby phase means in the lobby with no countdown running; markers hide as soon as
            // the countdown exceeds 0.01.
            bool inLobbyPhase = race != null && race.InLobby && race.CountdownRemaining <= 0.01f;

            // Relies on UpdateNameTag running first in the same tick to set _nameTagTr.
            if (!_lobbyIndicatorsInit && _nameTagTr != null)
            {
                _lobbyIndicatorsInit = true;
                _readyLabel = CreateWorldLabel("ReadyIcon", "✓", Color.green, 0.5f);
                // Only the owned pirate gets the arrow; remote pirates get the ready check only.
                if (IsSpawned && IsOwner) _localArrowLabel = CreateWorldLabel("LocalArrow", "▼", Color.yellow, 0.8f);
            }

            bool showReady = inLobbyPhase && _player.IsReady;
            // Visibility is reapplied every tick, so readiness changes show on the next frame.
            if (_readyLabel != null) _readyLabel.gameObject.SetActive(showReady);
            if (_localArrowLabel != null) _localArrowLabel.gameObject.SetActive(inLobbyPhase);
            if (!inLobbyPhase) return;

            if (_nameCam == null || !_nameCam.isActiveAndEnabled) _nameCam = Camera.main;
            // With no usable camera, the labels keep their last rotation.
            if (_nameCam == null) return;
            if (showReady && _readyLabel != null) BillboardTo(_readyLabel.transform);
            if (_localArrowLabel != null) BillboardTo(_localArrowLabel.transform);
        }
        /// <summary>
        /// Uses _nameCam without a null check; callers must ensure it is set.
        /// </summary>
        private void BillboardTo(Transform t) =>
            t.rotation = Quaternion.LookRotation(t.position - _nameCam.transform.position, Vector3.up);

        /// <summary>A small in-scene TextMeshPro label placed beside the NameTag.</summary>
        private TextMeshPro CreateWorldLabel(string name, string text, Color color, float heightOffset)
        {
            var go = new GameObject(name);
            // Parented to the tag's parent, not the tag, so the local pirate's deactivated tag
            // does not hide these labels. Offsets 0.5 and 0.8 stack them above it.
            go.transform.SetParent(_nameTagTr.parent, false);
            go.transform.localPosition = _nameTagTr.localPosition + Vector3.up * heightOffset;
            var t = go.AddComponent<TextMeshPro>();
            t.text = text; t.color = color; t.fontSize = 6f;
            t.alignment = TextAlignmentOptions.Center;
            return t;
        }

        protected override void TimeManager_OnUpdate()
        {
            // A server-only instance skips every visual update.
            if (!IsClientInitialized)
                return;

            UpdateNameTag();
            UpdateLobbyIndicators();

            // On boat switch, re-push our boat skin so the new boat wears it.
            if (_player.Boat != null && IsOwner && _boatSkinPushedForIndex != _player.BoatIndex)
            {
                // The index is recorded before sending, so the request goes out once per boat
                // index rather than every tick.
                _boatSkinPushedForIndex = _player.BoatIndex;
                RpcRequestCosmetic(2, CosmeticStore.Equipped(CosmeticSlot.BoatSkin));
            }
            ApplyCosmetics();
        }

        private void ApplyCosmetics()
        {
            // Looked up each call until a child named Model exists.
            if (_modelTransform == null) _modelTransform = transform.Find("Model");
            Transform model = _modelTransform;
            // Falls back to the root, so measurement and renderer resets still work before Model
            // exists.
            Transform host = model != null ? model : transform;

            // Resolve the body mesh + skeleton once (after Model init / on first pass).
            if (!_riggedResolved && model != null)
            {
                _riggedResolved = true;
                foreach (var smr in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    if (!smr.transform.name.StartsWith("~")) { _bodySmr = smr; break; }
                if (_bodySmr != null && _bodySmr.rootBone != null)
                {
                    Transform r = _bodySmr.rootBone;
                    while (r.parent != null && r.parent != model) r = r.parent;
                    _skeletonRoot = r;
                }
            }

            if (_appliedSkin != SkinId)
            {
                var r = CosmeticRelay();
                // _appliedSkin changes only on success, so the skin is retried every tick while
                // the relay or body mesh is missing.
                if (r != null && _bodySmr != null) { r.ApplyBodySkin(_bodySmr, SkinId); _appliedSkin = SkinId; }
            }

            if (!_defCached)
            {
                // Measured once; if Model is not present yet, the root's renderers are measured
                // instead.
                MeasureModel(host, out _defTop, out _defRadius, out _defBottom, out _defHeight);
                _defCached = true;
            }

            // Character change: drop any legacy item, turn every body renderer back on
            // and force all garments to re-apply.
            if (_appliedChar != CharacterId)
            {
                if (_charGo != null) { Destroy(_charGo); _charGo = null; }
                // Re-enables every body renderer except particle and line renderers and those
                // named with "~", undoing any hiding from the previous character.
                foreach (var r in host.GetComponentsInChildren<Renderer>(true))
                    if (!(r is ParticleSystemRenderer) && !(r is LineRenderer) && !r.transform.name.StartsWith("~"))
                        r.enabled = true;
                // Resetting the boat-size cache makes the refit below run again for the new
                // character.
                _appliedCharBoatSize = int.MinValue;
                _appliedChar = CharacterId;
                _appliedHat = _appliedRobe = _appliedEyewear = _appliedTop = _appliedBottom = _appliedShoes = int.MinValue;
            }

            // Preset characters 0 and 1 re-fit their garments whenever the boat size changes.
            bool isBare = CharacterId == 0 || CharacterId == 1;
            // Without a boat, size 2 is assumed.
            int boatSize = _player.Boat != null ? _player.Boat.SizeId : 2;
            // For characters 0 and 1, a boat size change resets the garment caches, except shoes,
            // so they re-apply.
            if (model != null && isBare && _appliedCharBoatSize != boatSize)
            {
                _appliedCharBoatSize = boatSize;
                _appliedHat = _appliedRobe = _appliedEyewear = _appliedTop = _appliedBottom = int.MinValue;
            }
        }

        private bool TryApplySkinnedGarment(CosmeticSlot slot, int id, ref int applied, ref GameObject go, Transform model)
        {
            var r = CosmeticRelay();
            // Returns false, leaving applied and go untouched, when the relay, skeleton, model or
            // slot art is missing.
            if (r == null || _skeletonRoot == null || model == null || !r.HasArt(slot)) return false;
            if (applied != id)
            {
                // The previous garment is destroyed before building the new one, so at most one
                // object per slot exists; applied and go are updated through ref.
                if (go != null) Destroy(go);
                go = r.BuildSkinned(slot, id, model, _skeletonRoot);
                applied = id;
            }
            return true;
        }

        /// <summary>Fit metrics of the visible model in the host's local space, taken
        /// from its enabled renderers' bounds; defaults when there are none.</summary>
        private static void MeasureModel(Transform host, out float top, out float radius, out float bottom, out float height)
        {
            // Defaults used when no visible renderer is found.
            top = 1.5f; radius = 0.35f; bottom = 0f; height = 1.2f;
            var rens = host.GetComponentsInChildren<Renderer>(true);
            bool found = false; Bounds b = default;
            foreach (var r in rens)
            {
                // Disabled renderers are skipped, so the result depends on which renderers are
                // enabled at call time.
                if (r is ParticleSystemRenderer || r is LineRenderer || r.transform.name.StartsWith("~") || !r.enabled) continue;
                // The first bounds seed b; encapsulating into default bounds would wrongly include
                // the world origin.
                if (!found) { b = r.bounds; found = true; }
                else b.Encapsulate(r.bounds);
            }
            if (found)
            {
                // The bottom and top are sampled at the bounds' center in world space, then
                // converted to host space. Min and Max handle rotations or negative scales that
                // swap them.
                Vector3 lowW = new Vector3(b.center.x, b.min.y, b.center.z), highW = new Vector3(b.center.x, b.max.y, b.center.z);
                Vector3 low = host.InverseTransformPoint(lowW), high = host.InverseTransformPoint(highW);
                bottom = Mathf.Min(low.y, high.y);
                top = Mathf.Max(low.y, high.y);
                height = Mathf.Abs(top - bottom);
                // World extents are converted to local units by the host's x scale, with a floor
                // of 0.0001 against zero; for example, extent 0.7 at scale 2 gives radius 0.35.
                radius = Mathf.Max(b.extents.x, b.extents.z) / Mathf.Max(0.0001f, host.lossyScale.x);
            }
        }
    }
}
