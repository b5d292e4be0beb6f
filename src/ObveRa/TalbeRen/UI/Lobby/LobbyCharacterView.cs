using FishNet.Object;
using TMPro;
using UnityEngine;
using TalbeRen.Players;
using TalbeRen.Systems;

namespace ObveRa.TalbeRen.UI.Lobby
{
    /// <summary>
    /// One seated character in the lobby stage: the model in the skin its
    /// pirate currently carries, with a name tag and a ready badge. The body is
    /// the first skinned mesh whose name does not start with "~".
    /// </summary>
    public class LobbyCharacterView : MonoBehaviour
    {
        #region HOOKS
        [Header("Name tags — two separate objects (different size/sprite), never both on")]
        [Tooltip("Shown ONLY on the local player's own character (the \"You\" tag).")]
        [SerializeField]
        private GameObject _localTag;
        [Tooltip("Shown on every OTHER player's character — carries the real name.")]
        [SerializeField]
        private GameObject _remoteTag;
        [Tooltip("The name text inside the remote tag.")]
        [SerializeField]
        private TMP_Text _nameLabel;

        [Header("Ready indicator")]
        [SerializeField]
        private GameObject _readyBadge;
        #endregion

        private PiratePlayer _pirate;
        private CosmeticRelaySystem _cosmetics;
        private SkinnedMeshRenderer _bodySmr;
        private bool _bodyResolved;
        /// <summary>
        /// int.MinValue means no skin applied yet, so the first Refresh applies whatever SkinId
        /// holds.
        /// </summary>
        private int _appliedSkin = int.MinValue;
        private string _shownName;
        private bool _shownReady;
        private bool _readyStateKnown;
        private bool _tagsApplied;

        public PiratePlayer Pirate => _pirate;

        /// <summary>
        /// Points the view at a pirate. Refresh() does the work every frame.
        /// </summary>
        public void Bind(PiratePlayer pirate, CosmeticRelaySystem cosmetics)
        {
            _pirate = pirate;
            _cosmetics = cosmetics;
            // Bind resets every cache so a rebound view applies everything again.
            _appliedSkin = int.MinValue;
            _shownName = null;
            _readyStateKnown = false;
            _tagsApplied = false;
        }

        public void Refresh()
        {
            if (_pirate == null)
            {
                return;
            }

            ApplySkin();
            ApplyTags();
            ApplyReady();
        }

        #region APPLY
        private void ApplySkin()
        {
            CosmeticRelaySystem cosmetics = _cosmetics;
            PirateCosmetics loadout = _pirate.Cosmetics;
            // Skipped until both are available and tried again on the next Refresh.
            if (cosmetics == null || loadout == null)
            {
                return;
            }

            // The search runs once, including inactive children. If no body is found, the skin is
            // never applied and the search is not repeated.
            if (!_bodyResolved)
            {
                _bodyResolved = true;
                SkinnedMeshRenderer[] renderers = GetComponentsInChildren<SkinnedMeshRenderer>(true);
                for (int i = 0; i < renderers.Length; i++)
                {
                    if (!renderers[i].transform.name.StartsWith("~"))
                    {
                        _bodySmr = renderers[i];
                        break;
                    }
                }
            }

            // Applied only when the id changes, since this runs every frame.
            if (_bodySmr != null && _appliedSkin != loadout.SkinId)
            {
                cosmetics.ApplyBodySkin(_bodySmr, loadout.SkinId);
                _appliedSkin = loadout.SkinId;
            }
        }

        /// <summary>
        /// Exactly one tag is ever active: the local player's own character shows
        /// the "You" tag and hides its name; every other seat shows the name, or
        /// "Player"/"Player &lt;id&gt;" while it has not arrived.
        /// </summary>
        private void ApplyTags()
        {
            bool spawned = _pirate.IsSpawned;
            // Ownership is only read once the pirate is spawned.
            bool own = spawned && _pirate.IsOwner;

            // The tags are chosen once per Bind, from the first Refresh; a later change in
            // ownership does not switch them.
            if (!_tagsApplied)
            {
                _tagsApplied = true;
                if (_localTag != null)
                {
                    _localTag.SetActive(own);
                }

                if (_remoteTag != null)
                {
                    _remoteTag.SetActive(!own);
                }
            }

            if (!own && _nameLabel != null)
            {
                string name = _pirate.PlayerName;
                if (string.IsNullOrEmpty(name))
                {
                    // OwnerId is only added once the pirate is spawned.
                    name = spawned ? "Player " + _pirate.OwnerId : "Player";
                }

                // The text is written only when it changes, not every frame.
                if (name != _shownName)
                {
                    _shownName = name;
                    _nameLabel.text = name;
                }
            }
        }

        private void ApplyReady()
        {
            if (_readyBadge != null)
            {
                bool ready = _pirate.IsReady;
                // The known flag forces the first write, whatever state the badge had in the
                // prefab.
                if (!_readyStateKnown || ready != _shownReady)
                {
                    _readyStateKnown = true;
                    _shownReady = ready;
                    _readyBadge.SetActive(ready);
                }
            }
        }
        #endregion
    }
}
