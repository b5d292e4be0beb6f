/*
 * Runs the pre-race lobby screen: room code, ready toggle, the host's start button with a
 * confirmation popup, a character skin carousel and a Steam invite button. Awake wires the buttons
 * and defers system lookup to the core system handler's ready callback; ResolveSystems then
 * subscribes to the connection, lobby and cosmetic change events, settles the UI once and
 * subscribes the input actions. Each state change re-derives the room code, ready panels, start
 * button and popup, and flags the host's room configuration, which Update retries each frame until
 * it succeeds. Input and clicks funnel into SetReady, CycleCharacter, OpenStartConfirm,
 * HandleStartGame and HandleLeave, and OnDestroy detaches every handler the panel registered.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using ObveRa.Audio;
using ObveRa.Core;
using ObveRa.Inputs;
using ObveRa.Localization;
using TalbeRen.Cosmetics;
using TalbeRen.Networking;
using TalbeRen.Players;
using TalbeRen.Steam;
using TalbeRen.Systems;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace ObveRa.TalbeRen.UI.Lobby
{
    /// <summary>
    /// The lobby panel, driven by <see cref="ConnectionSystem"/> and <see cref="LobbySystem"/>;
    /// the host starts the race through <see cref="RaceLauncherSystem"/>.
    ///
    /// <para>Ready shows the ready content, Unready the unready content; the host
    /// can open the start confirmation once everyone is ready.</para>
    /// </summary>
    public class LobbyPanel : MonoBehaviour
    {
        [Header("Room code")]
        [SerializeField] private TMP_Text _roomCodeText;
        [SerializeField] private Button _copyCodeButton;

        [Header("Steam invite (hidden unless Steam is running)")]
        [Tooltip("Opens Steam's own invite-friends overlay for this room.")]
        [SerializeField] private Button _inviteFriendsButton;

        [Header("Ready state (two panels, toggled by IsReady — see mockup's bottom bar)")]
        [Tooltip("Single button hosting both contents below — a click toggles ready/unready (same as Space/X).")]
        [SerializeField] private Button _readyToggleButton;
        [SerializeField] private GameObject _readyContent;
        [SerializeField] private GameObject _unreadyContent;

        [Header("Start (host only, and only once EVERYONE in the room is ready)")]
        [SerializeField] private Button _startGameButton;

        [Header("Start confirmation (\"nobody can join after this\" — Yes starts, No/Esc closes)")]
        [SerializeField] private UIPopupAnimator _startConfirmPopup;
        [SerializeField] private Button _startConfirmYesButton;
        [SerializeField] private Button _startConfirmNoButton;
        [Tooltip("Single label showing body1 + body2 — LocalizedText takes one key, so filled here.")]
        [SerializeField] private TMP_Text _startConfirmBody;

        [Header("Character selection carousel (one lobby_character_selection per catalog entry)")]
        [SerializeField] private Transform _characterSelectionContainer;
        [SerializeField] private LobbyCharacterSelectionItem _characterItemPrefab;

        private ConnectionSystem _connection;
        private LobbySystem _lobby;
        private RaceLauncherSystem _raceLauncher;
        private CosmeticRelaySystem _cosmetics;
        private NotificationSystem _notifications;
        private PuffSteamPresence _steamPresence;

        private readonly List<IDisposable> _inputSubscriptions = new List<IDisposable>();
        private readonly List<LobbyCharacterSelectionItem> _characterItems = new List<LobbyCharacterSelectionItem>();
        /// <summary>
        /// Last skin id painted as selected; starting at int.MinValue makes the first
        /// RefreshCharacterSelection see a difference and paint the items for any other equipped
        /// id.
        /// </summary>
        private int _shownCharacterId = int.MinValue;
        private InputPlayer _inputPlayer;
        /// <summary>
        /// Set by HandleLeave and not cleared here; it blocks a second Leave call and silences
        /// input actions, state refreshes and Update afterwards.
        /// </summary>
        private bool _leftRequested;
        /// <summary>
        /// Set on every lobby state change and cleared by Update only once SyncHostRoomConfig
        /// reports done, so a host whose race state is not up yet retries on later frames.
        /// </summary>
        private bool _roomConfigPending;

        /// <summary>
        /// Upper bound for the single co-op team's size: 6 lobby players still give a team size of
        /// 4, and an empty player list gives 1.
        /// </summary>
        private const int CoopCrewCapacity = 4;

        // Input is read only while this panel is active, the player hasn't left,
        // and the connection is known.
        private bool CanReadInput => isActiveAndEnabled
            && !_leftRequested
            && _connection != null;

        /// <summary>
        /// Dereferences _connection, so it is only read after CanReadInput or another null check
        /// has passed.
        /// </summary>
        private bool IsLocalReady => _connection.LocalPirate != null && _connection.LocalPirate.IsReady;

        private bool IsStartConfirmOpen => _startConfirmPopup != null && _startConfirmPopup.IsOpen;

        private void Awake()
        {
            // Adds StudyModeCards at runtime when the object lacks one, so a copy is present
            // either way.
            if (!GetComponent<StudyModeCards>())
            {
                gameObject.AddComponent<StudyModeCards>();
            }

            if (Singleton<CoreSystemHandler>.Instance != null)
            {
                // Without a handler instance the systems are never looked up, _connection stays
                // null and the state and input handlers stay inert.
                Singleton<CoreSystemHandler>.Instance.WhenReady(ResolveSystems);
            }

            if (_copyCodeButton != null) _copyCodeButton.onClick.AddListener(HandleCopyCode);
            if (_readyToggleButton != null) _readyToggleButton.onClick.AddListener(HandleReadyToggleClicked);
            if (_startGameButton != null) _startGameButton.onClick.AddListener(HandleStartGameClicked);
            if (_startConfirmYesButton != null) _startConfirmYesButton.onClick.AddListener(HandleConfirmYesClicked);
            if (_startConfirmNoButton != null) _startConfirmNoButton.onClick.AddListener(HandleConfirmNoClicked);
            UISelection.LinkPair(_startConfirmYesButton, _startConfirmNoButton);
            SetupInviteButton();

            // The confirmation popup starts hidden.
            if (_startConfirmPopup != null) _startConfirmPopup.Hide(true);
            LanguageFollow.Label(_startConfirmBody);
            ApplyStartConfirmBody();

            Loc.OnLanguageChanged += HandleLanguageChanged;

            // Spawned at Awake, before ResolveSystems may have run; with no cosmetic relay yet,
            // CharacterCount falls back to CosmeticCatalog and the items get no icon or accent
            // colour.
            SpawnCharacterItems();
            // Does nothing if no items were spawned.
            RefreshCharacterSelection();
        }

        private void OnDestroy()
        {
            if (_copyCodeButton != null) _copyCodeButton.onClick.RemoveListener(HandleCopyCode);
            if (_readyToggleButton != null) _readyToggleButton.onClick.RemoveListener(HandleReadyToggleClicked);
            if (_startGameButton != null) _startGameButton.onClick.RemoveListener(HandleStartGameClicked);
            if (_startConfirmYesButton != null) _startConfirmYesButton.onClick.RemoveListener(HandleConfirmYesClicked);
            if (_startConfirmNoButton != null) _startConfirmNoButton.onClick.RemoveListener(HandleConfirmNoClicked);
            if (_inviteFriendsButton != null) _inviteFriendsButton.onClick.RemoveListener(HandleInviteFriends);
            Loc.OnLanguageChanged -= HandleLanguageChanged;

            if (_connection != null)
            {
                _connection.Changed -= HandleLobbyStateChanged;
            }

            if (_lobby != null)
            {
                _lobby.Changed -= HandleLobbyStateChanged;
            }

            if (_cosmetics != null) _cosmetics.Changed -= RefreshCharacterSelection;

            // Disposing each subscription detaches the input handlers added in SubscribeInput.
            foreach (IDisposable sub in _inputSubscriptions)
            {
                sub.Dispose();
            }

            _inputSubscriptions.Clear();
        }

        private void ResolveSystems()
        {
            // Unity's overloaded == reports a destroyed component as null, so a ready callback
            // arriving after destruction leaves the panel untouched.
            if (this == null)
            {
                return;
            }

            // Any lookup can leave its field null; the handlers below check the fields they rely
            // on before use.
            this.TryGetSystem<ConnectionSystem, CoreSystemHandler>(out _connection);
            this.TryGetSystem<LobbySystem, CoreSystemHandler>(out _lobby);
            this.TryGetSystem<RaceLauncherSystem, CoreSystemHandler>(out _raceLauncher);
            this.TryGetSystem<CosmeticRelaySystem, CoreSystemHandler>(out _cosmetics);
            this.TryGetSystem<NotificationSystem, CoreSystemHandler>(out _notifications);

            if (_connection != null)
            {
                _connection.Changed += HandleLobbyStateChanged;
            }

            if (_lobby != null)
            {
                _lobby.Changed += HandleLobbyStateChanged;
            }

            if (_cosmetics != null) _cosmetics.Changed += RefreshCharacterSelection;

            // Changes raised before these listeners existed were missed, so
            // settle the UI once now.
            HandleLobbyStateChanged();
            RefreshCharacterSelection();

            // Input is subscribed only after the systems are resolved, so every input handler runs
            // with _connection already looked up.
            SubscribeInput();
        }

        private void SubscribeInput()
        {
            // With no input system or no player, no lobby input is subscribed and _inputPlayer
            // stays null, which HandleReadyPressed treats like a non-gamepad device.
            if (this.TryGetSystem<PlayerInputSystem, CoreSystemHandler>(out PlayerInputSystem system) && system.Player != null)
            {
                InputPlayer player = _inputPlayer = system.Player;
                // Each returned IDisposable is kept so OnDestroy can unsubscribe it.
                _inputSubscriptions.Add(player.Subscribe("Lobby/Ready", InputActionTrigger.Performed, HandleReadyPressed));
                _inputSubscriptions.Add(player.Subscribe("Lobby/Unready", InputActionTrigger.Performed, HandleUnreadyPressed));
                _inputSubscriptions.Add(player.Subscribe("Lobby/StartGame", InputActionTrigger.Performed, HandleStartGamePressed));
                _inputSubscriptions.Add(player.Subscribe("Lobby/NextCharacter", InputActionTrigger.Performed, HandleNextCharacterPressed));
                _inputSubscriptions.Add(player.Subscribe("Lobby/PreviousCharacter", InputActionTrigger.Performed, HandlePreviousCharacterPressed));
                _inputSubscriptions.Add(player.Subscribe("UI/Cancel", InputActionTrigger.Performed, HandleCancelPressed));
            }
    
        }

        private void Update()
        {
            if (_leftRequested || _connection == null)
            {
                return;
            }

            if (_roomConfigPending)
            {
                // Stays pending only while SyncHostRoomConfig returns false, which happens just
                // for a host whose RaceState.Instance is still null.
                _roomConfigPending = !SyncHostRoomConfig();
            }
            if (!IsStartConfirmOpen)
            {
                // Any selected Button is deselected every frame while the confirmation is closed;
                // the Yes selection in OpenStartConfirm is posted to the end of the frame so this
                // does not undo it.
                ClearButtonSelection();
            }
        }

        private static void ClearButtonSelection()
        {
            EventSystem eventSystem = EventSystem.current;
            // Only a selected object carrying a Button is cleared; other selected objects keep
            // focus.
            if (eventSystem == null || eventSystem.currentSelectedGameObject == null
                || !eventSystem.currentSelectedGameObject.TryGetComponent<Button>(out _))
            {
                return;
            }

            eventSystem.SetSelectedGameObject(null);
        }

        // Both the connection and the lobby raise this; the panel state below is
        // recomputed from them each time.
        private void HandleLobbyStateChanged()
        {
            if (_leftRequested || _connection == null)
            {
                return;
            }

            // Room configuration is deferred to Update rather than run inside the event callback.
            _roomConfigPending = true;
            RefreshRoomCode();
            RefreshReadyPanel();
            RefreshStartButton();
            RefreshStartConfirm();
        }

        private bool SyncHostRoomConfig()
        {
            // Non-hosts and a missing lobby have nothing to configure, so true clears the pending
            // flag.
            if (_lobby == null || !_connection.IsHost)
            {
                return true;
            }

            // Returning false keeps the flag set so Update tries again next frame.
            if (RaceState.Instance == null)
            {
                return false;
            }

            // A non-zero mode id hands configuration to StudyGameModes and skips the co-op crew
            // setup below.
            if (RaceState.Instance.ModeId != 0)
            {
                StudyGameModes.ConfigureLocal(RaceState.Instance);
                return true;
            }

            // Mode 0 becomes a single team sized to the player count clamped to 1..4; with 3
            // players the lobby gets one team of size 3.
            int crewSize = Mathf.Clamp(_lobby.Players.Count, 1, CoopCrewCapacity);
            if (_lobby.TeamCount != 1)
            {
                // Each setter runs only when the value differs, so repeated state changes issue no
                // redundant writes.
                _lobby.SetTeamCount(1);
            }

            if (_lobby.TeamSize != crewSize)
            {
                _lobby.SetTeamSize(crewSize);
            }

            for (int i = 0; i < _lobby.Players.Count; i++)
            {
                LobbySystem.PlayerSlot slot = _lobby.Players[i];
                // Only players with a negative team id are put into team 0; players already on a
                // team keep it.
                if (slot.TeamId < 0)
                {
                    _lobby.HostAssignTeam(slot.ClientId, 0);
                }
            }
            return true;
        }

        // On a gamepad, pressing Ready while already ready lets the host open the
        // start confirmation; otherwise it marks the local player ready.
        private void HandleReadyPressed()
        {
            if (!CanReadInput || IsStartConfirmOpen)
            {
                return;
            }

            // A non-host on a gamepad who is already ready gets no effect; any other device always
            // calls SetReady(true), even for a player who is already ready.
            if (_inputPlayer != null && _inputPlayer.LastUsedDevice is Gamepad && IsLocalReady)
            {
                if (_connection.IsHost)
                {
                    OpenStartConfirm();
                    return;
                }
            }
            else
            {
                SetReady(true);
            }
        }

        private void HandleUnreadyPressed()
        {
            if (CanReadInput && !IsStartConfirmOpen)
            {
                SetReady(false);
            }
        }

        private void HandleStartGamePressed()
        {
            if (CanReadInput && !IsStartConfirmOpen)
            {
                OpenStartConfirm();
            }
        }

        private void HandleNextCharacterPressed()
        {
            if (CanReadInput && !IsStartConfirmOpen)
            {
                CycleCharacter(+1);
            }
        }

        private void HandlePreviousCharacterPressed()
        {
            if (CanReadInput && !IsStartConfirmOpen)
            {
                CycleCharacter(-1);
            }
        }

        // The generic cancel binding (Esc/B) cancels first the open start
        // confirmation and only then leaves the lobby.
        private void HandleCancelPressed()
        {
            if (!CanReadInput)
            {
                return;
            }

            if (IsStartConfirmOpen)
            {
                CloseStartConfirm();
            }
            else
            {
                HandleLeave();
            }
        }

        private void SetReady(bool ready)
        {
            PiratePlayer local = _connection.LocalPirate;
            if (local == null)
            {
                return;
            }

            // SetReady changes no UI itself; the ready panels follow once a Changed event reaches
            // HandleLobbyStateChanged.
            local.RpcSetReady(ready);
        }

        // The catalog count is the ceiling for the carousel.
        private int CharacterCount()
        {
            // Prefers the relay's count and falls back to the static catalog while the relay is
            // unresolved.
            return _cosmetics != null
                ? _cosmetics.Count(CosmeticSlot.CharacterSkin)
                : CosmeticCatalog.Count(CosmeticSlot.CharacterSkin);
        }

        private void CycleCharacter(int direction)
        {
            int count = CharacterCount();
            if (count <= 0)
            {
                return;
            }

            int current = CosmeticStore.Equipped(CosmeticSlot.CharacterSkin);
            // The double modulo keeps negative steps in range: with 5 skins, current 0 and
            // direction -1 give ((-1 % 5) + 5) % 5 = 4, and current 4 with +1 gives 0.
            int next = ((current + direction) % count + count) % count;
            EquipCharacter(next);
        }

        private void EquipCharacter(int id)
        {
            // Without the relay nothing is equipped, including from carousel items, which receive
            // this method as their callback in SpawnCharacterItems.
            if (_cosmetics == null) return;
            _cosmetics.Equip(CosmeticSlot.CharacterSkin, id, _connection.LocalPirate);
        }

        private void SpawnCharacterItems()
        {
            if (_characterSelectionContainer == null || _characterItemPrefab == null)
            {
                return;
            }

            int count = CharacterCount();
            for (int i = 0; i < count; i++)
            {
                LobbyCharacterSelectionItem item = Instantiate(_characterItemPrefab, _characterSelectionContainer);
                // Icon and accent colour come from the relay for index i; without it both are
                // passed as null.
                Sprite icon = _cosmetics != null ? _cosmetics.GetLobbyIcon(i) : null;
                Color? accent = _cosmetics != null ? _cosmetics.GetAccentColor(i) : null;
                item.Setup(i, icon, accent, EquipCharacter);
                _characterItems.Add(item);
            }
        }

        private void RefreshCharacterSelection()
        {
            if (_characterItems.Count == 0)
            {
                return;
            }

            int selected = CosmeticStore.Equipped(CosmeticSlot.CharacterSkin);
            // Repainting is skipped while the equipped id is unchanged; an id outside 0..count-1
            // leaves every item unselected.
            if (selected == _shownCharacterId)
            {
                return;
            }
            _shownCharacterId = selected;

            for (int i = 0; i < _characterItems.Count; i++)
            {
                _characterItems[i].SetSelected(i == selected);
            }
        }

        private void RefreshRoomCode()
        {
            // The text is written only when it differs from the current room code.
            if (_roomCodeText != null && _roomCodeText.text != _connection.RoomCode)
            {
                _roomCodeText.text = _connection.RoomCode;
            }
        }

        // Toggles the two ready panels: _readyContent while not ready,
        // _unreadyContent once ready.
        private void RefreshReadyPanel()
        {
            bool ready = _connection.LocalPirate != null && _connection.LocalPirate.IsReady;
            if (_readyContent != null)
            {
                _readyContent.SetActive(!ready);
            }

            if (_unreadyContent != null)
            {
                _unreadyContent.SetActive(ready);
            }
        }

        // Shown only once every player in the lobby is ready.
        private void RefreshStartButton()
        {
            if (_startGameButton != null)
            {
                // Hidden while the lobby system is unresolved.
                bool shouldShow = _lobby != null && _lobby.EveryoneReady;
                _startGameButton.gameObject.SetActive(shouldShow);
            }
        }

        // The invite button stays hidden until the Steam presence system is ready
        // and reports itself available.
        private void SetupInviteButton()
        {
            if (_inviteFriendsButton == null)
            {
                return;
            }

            _inviteFriendsButton.gameObject.SetActive(false);
            _inviteFriendsButton.onClick.AddListener(HandleInviteFriends);
            this.WhenSystemReady<PuffSteamPresence, CoreSystemHandler>(presence =>
            {
                // Rechecks that the panel still exists, since the presence system may become ready
                // after destruction; an unavailable presence keeps the button hidden.
                if (this != null && _inviteFriendsButton != null && presence.IsAvailable)
                {
                    _steamPresence = presence;
                    _inviteFriendsButton.gameObject.SetActive(true);
                }
            });
        }

        private void HandleInviteFriends()
        {
            if (_leftRequested || _steamPresence == null)
            {
                return;
            }

            AudioManager.PlaySound(CommonSound.ButtonClick);
            // A false return only logs a warning; the user gets no other feedback.
            if (!_steamPresence.InviteFriends())
            {
                Debug.LogWarning("[LobbyPanel] Steam invite dialog could not open (no room yet, or overlay disabled).");
            }
        }

        private void HandleCopyCode()
        {
            AudioManager.PlaySound(CommonSound.ButtonClick);
            _connection.CopyRoomCode();
            // The toast fills the localized string's "code" placeholder with the current room
            // code.
            _notifications?.Show(Loc.Get("net.toast.room_code_copied", ("code", _connection.RoomCode)), true);
        }

        private void HandleReadyToggleClicked()
        {
            if (_leftRequested || _connection == null)
            {
                return;
            }

            PiratePlayer local = _connection.LocalPirate;
            if (local == null)
            {
                return;
            }
            
            AudioManager.PlaySound(CommonSound.ButtonClick);
            SetReady(!local.IsReady);
        }

        private void HandleStartGameClicked()
        {
            AudioManager.PlaySound(CommonSound.ButtonClick);
            OpenStartConfirm();
        }

        private void HandleConfirmYesClicked()
        {
            AudioManager.PlaySound(CommonSound.ButtonClick);
            HandleStartGame();
        }

        private void HandleConfirmNoClicked()
        {
            AudioManager.PlaySound(CommonSound.ButtonClick);
            CloseStartConfirm();
        }

        // Warns when everyone is ready but there are too few players; without a
        // popup the race starts directly.
        private void OpenStartConfirm()
        {
            if (_lobby == null)
            {
                return;
            }

            // Checked before CanStart so a too-small ready lobby gets a toast instead of a silent
            // return; MinPlayersToStart is passed to the toast as "min".
            if (_lobby.EveryoneReady && !_lobby.HasEnoughPlayers)
            {
                _notifications?.Show(Loc.Get(
                    "net.toast.need_more_players",
                    ("min", ConnectionSystem.MinPlayersToStart)), false);
                return;
            }

            // Any other case where the lobby cannot start returns without a message.
            if (!_lobby.CanStart)
            {
                return;
            }

            if (_startConfirmPopup == null)
            {
                HandleStartGame();
                return;
            }

            _startConfirmPopup.Show();
            // Select the Yes button at the end of the frame, after this frame's
            // selection clearing in Update has run.
            UniTask.Post(
                () =>
                {
                    // Rechecked at end of frame because the panel may have been destroyed or the
                    // popup closed since Show.
                    if (this != null && IsStartConfirmOpen)
                    {
                        UISelection.Select(_startConfirmYesButton);
                    }
                },
                PlayerLoopTiming.LastPostLateUpdate);
        }

        private void HandleLanguageChanged(string language)
        {
            // Rewrites the body so the popup text follows the current language.
            ApplyStartConfirmBody();
        }

        private void ApplyStartConfirmBody()
        {
            if (_startConfirmBody == null)
            {
                return;
            }

            _startConfirmBody.text = (Loc.Get("lobby.startconfirm.body1"));
        }

        private void CloseStartConfirm()
        {
            if (_startConfirmPopup != null)
            {
                _startConfirmPopup.Hide(false);
            }
        }

        // Closes an open confirmation once the lobby can no longer start.
        private void RefreshStartConfirm()
        {
            if (!IsStartConfirmOpen)
            {
                return;
            }

            if (_lobby == null || !_lobby.CanStart)
            {
                // Closes the popup when the lobby system is missing or CanStart has turned false
                // after the latest state change.
                CloseStartConfirm();
            }
        }

        // Everyone must already be ready (LobbySystem.CanStart).
        private void HandleStartGame()
        {
            // CanStart is checked again here because the Yes click can arrive after the state that
            // allowed the popup has changed.
            if (_raceLauncher == null || _lobby == null || !_lobby.CanStart)
            {
                return;
            }

            // The popup is closed before the race is launched.
            CloseStartConfirm();

            _raceLauncher.BeginRace();
        }

        private void HandleLeave()
        {
            if (_leftRequested)
            {
                return;
            }

            // Set before Leave is called, so a repeated cancel during or after leaving returns at
            // the check above.
            _leftRequested = true;

            _connection.Leave();
        }
    }
}
