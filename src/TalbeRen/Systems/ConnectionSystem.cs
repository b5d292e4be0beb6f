using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Scened;
using FishNet.Managing.Timing;
using FishNet.Object;
using FishNet.Transporting;
using ObveRa;
using ObveRa.Core;
using ObveRa.Localization;
using ObveRa.TalbeRen;
using ObveRa.Scene;
using TalbeRen.Boats;
using TalbeRen.Net;
using TalbeRen.Players;
using TalbeRen.Networking;
using TalbeRen.Net.Steam;
using TalbeRen.Steam;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using SceneManager = UnityEngine.SceneManagement.SceneManager;

namespace TalbeRen.Systems
{
    /// <summary>
    /// Game-layer networking hub — the single entry point for every screen and
    /// object in the game to reach the network. Steam matchmaking
    /// (<see cref="SteamLobbyService"/>) finds, joins and creates rooms and
    /// exchanges the join address; the FishNet NetworkManager carries the
    /// gameplay traffic. Solo and local-transport sessions skip the lobby.
    /// </summary>
    [RequireSystem(typeof(TalbeRen.Steam.PuffSteamPresence))]
    public class ConnectionSystem : MonoBehaviour, IGameSystem
    {
        [SerializeField]
        private NetworkManager _networkManagerPrefab;

        [SerializeField]
        private NetworkObject _playerPrefab;

        [SerializeField]
        private NetworkObject _raceStatePrefab;

        public NetworkManager Network => _nm;

        public string SystemId => "ConnectionSystem";
        /// <summary>
        /// The code alphabet leaves out I, O, Q, W, X, 0 and 1, which gives 29 symbols. Six
        /// characters give 29^6 = 594,823,321 possible codes.
        /// </summary>
        private const string CodeChars = "ABCDEFGHJKLMNPRSTUVYZ23456789";

        /// <summary>
        /// Version string exchanged through the lobby so mismatched builds can
        /// be refused or warned about.
        /// </summary>
        public static string NetworkVersion => "v" + Application.version;

        private NetworkManager _nm;
        private bool _isSolo;
        /// <summary>
        /// True when the current session runs on the local transport — such
        /// sessions never touch the lobby.
        /// </summary>
        private bool _sessionLocal;
        private int _sessionSerial;
        /// <summary>Last room code this client started a session with —
        /// the reconnect path joins it again.</summary>
        private string _lastRoomCode;
        private PuffSteamPresence _presence;
        private bool _starting;
        private bool _leaving;

        public bool IsSessionRunning => _nm != null && (_nm.IsServerStarted || _nm.IsClientStarted);

        public int SessionSerial => _sessionSerial;

        public int MaxPlayers => _maxPlayers;

        public bool IsHost => _nm != null && _nm.IsServerStarted;

        public bool IsSolo => IsSessionRunning && _isSolo;

        public PiratePlayer LocalPirate => IsSessionRunning ? PiratePlayer.Local : null;

        public NetworkBoat LocalBoat
        {
            get
            {
                var pirate = LocalPirate;
                if (pirate == null || pirate.BoatIndex < 0) return null;
                return NetworkBoat.FindByIndex(pirate.BoatIndex);
            }
        }

        private int MapId => RaceState.Instance != null ? RaceState.Instance.MapId : 0;

        /// <summary>
        /// THE launcher state — the start screen, the lobby cards and the race
        /// state all listen here.
        /// </summary>
        public LauncherState State
        {
            get => _state;
            internal set
            {
                if (_state != value)
                {
                    var old = _state;
                    _state = value;
                    // Presence counts both Racing and Finished as racing.
                    _presence?.SetRacing(value == LauncherState.Racing || value == LauncherState.Finished);
                    StateChanged?.Invoke(old, value);
                }
            }
        }
        private LauncherState _state;

        /// <summary>
        /// Localized text of the last start failure, read against the current
        /// language each time.
        /// </summary>
        public string LastError => !string.IsNullOrEmpty(_lastErrorKey)
            ? Loc.Get(_lastErrorKey, _lastErrorArgs)
            : "";
        private string _lastErrorKey;
        private static readonly (string k, object v)[] NoErrorArgs = Array.Empty<(string, object)>();
        private (string k, object v)[] _lastErrorArgs = NoErrorArgs;

        public UniTask Initialize()
        {
            // While a RaceState exists, the notice goes through it; otherwise it is shown only on
            // this machine.
            _lobby.VersionMismatchReported += theirVersion =>
            {
                if (RaceState.Instance != null)
                {
                    RaceState.Instance.RpcVersionNotice(theirVersion);
                    return;
                }
                ShowVersionNotice(theirVersion);
            };

            if (_networkManagerPrefab == null)
            {
                Debug.LogError("[ConnectionSystem] _networkManagerPrefab unassigned — networking is disabled.");
            }
            else
            {
                _nm = Object.Instantiate(_networkManagerPrefab);
                // If the NetworkManager fails to initialize, _nm stays null. Every start then
                // returns at its first guard, so networking stays off for the whole run.
                if (_nm == null || !_nm.Initialized)
                {
                    Debug.LogError("[ConnectionSystem] NetworkManager failed to initialize — see the first FishNet error above. Networking is disabled.");
                    if (_nm != null)
                        Destroy(_nm.gameObject);
                    _nm = null;
                    return UniTask.CompletedTask;
                }
                // The NetworkManager has to survive the menu, lobby and game scene loads.
                DontDestroyOnLoad(_nm.gameObject);
                _nm.ServerManager.OnRemoteConnectionState += OnServerRemoteConnectionState;
                _nm.ClientManager.OnClientConnectionState += OnLocalClientConnectionState;
                _nm.ClientManager.OnRemoteConnectionState += OnClientRemoteConnectionState;
                _nm.SceneManager.OnClientLoadedStartScenes += OnClientLoadedStartScenes;
                _nm.SceneManager.OnLoadStart += OnSceneLoadStart;
                _nm.SceneManager.OnLoadEnd += OnSceneLoadEnd;
            }

            if (this.TryGetSystem<PuffSteamPresence, CoreSystemHandler>(out _presence) && _presence.IsAvailable)
            {
                _presence.OnJoinRequested += OnSteamJoinRequested;
                // A join code handed over at launch is used at once, as if the invite had just
                // been accepted.
                if (_presence.TryTakeLaunchJoinCode(out var launchCode))
                    OnSteamJoinRequested(launchCode);
            }
            return UniTask.CompletedTask;
        }

        private void OnSteamJoinRequested(string roomCode)
        {
            RoomCode = roomCode;
            StartClient();
        }

        public void SetError(string key, params (string k, object v)[] args)
        {
            _lastErrorKey = key;
            // Null args become the shared empty array, so LastError never formats with null.
            _lastErrorArgs = args ?? NoErrorArgs;
            ErrorChanged?.Invoke();
        }
        /// <summary>
        /// The event fires only when an error was actually set.
        /// </summary>
        private void ClearError()
        {
            if (_lastErrorKey != null)
            {
                _lastErrorKey = null;
                ErrorChanged?.Invoke();
            }
        }

        public void RaiseToast(string message) => Toast?.Invoke(message);

        public void StartHost()
        {
            if (StudyLocalMode.Enabled)
            {
                StudyLocalMode.StartFromMenu();
                return;
            }
            RoomCode = NewRoomCode();
            StartGame(ConnectMode.Host);
        }

        public void StartClient() => StartGame(ConnectMode.Client);

        public void StartSolo() => StartGame(ConnectMode.Solo);

        public void StartQuickPlay() => StartGame(ConnectMode.QuickPlay);

        public static string NewRoomCode()
        {
            var chars = new char[6];
            for (var i = 0; i < chars.Length; i++)
                chars[i] = CodeChars[UnityEngine.Random.Range(0, CodeChars.Length)];
            return new string(chars);
        }

        public void CopyRoomCode()
        {
            GUIUtility.systemCopyBuffer = RoomCode;
            Toast?.Invoke(Loc.Get("net.toast.room_code_copied", ("code", RoomCode)));
        }

        /// <summary>
        /// Host-only: fills the free slots with local test bots and removes
        /// bots that sit on an invalid or duplicate slot.
        /// </summary>
        public void StudyCreateBots(int count = 4)
        {
            if (!StudyLocalMode.Enabled || !IsHost) return;

            var taken = new HashSet<int>();
            foreach (var pirate in PiratePlayer.Active.ToArray())
            {
                if (pirate == null || !pirate.IsServerInitialized || pirate == LocalPirate) continue;
                var bot = pirate.GetComponent<StudyBot>();
                if (bot == null || bot.IsHuman) continue;
                // Valid bot slots are 1 to count - 1, with slot 0 left out; for count 4 that is 1,
                // 2 and 3. A bot outside that range or repeating a slot is despawned.
                if (bot.Slot < 1 || bot.Slot >= count || !taken.Add(bot.Slot))
                {
                    var netObj = pirate.GetComponent<NetworkObject>();
                    if (netObj != null && netObj.IsSpawned)
                        _nm.ServerManager.Despawn(netObj, DespawnType.Destroy);
                }
            }

            for (var slot = 1; slot < count; slot++)
            {
                // Slots that StudyOnlineLink holds for humans are never filled with bots.
                if (StudyOnlineLink.Active && StudyOnlineLink.Instance.HumanAt(slot)) continue;
                if (taken.Contains(slot)) continue;

                var obj = Object.Instantiate(_playerPrefab);
                var bot = obj.GetComponent<StudyBot>();
                if (bot == null)
                    bot = obj.gameObject.AddComponent<StudyBot>();
                bot.Slot = slot;
                obj.SetIsGlobal(true);
                _nm.ServerManager.Spawn(obj);
                var pirate = obj.GetComponent<PiratePlayer>();
                // The team is the slot divided by crew size. With a crew size of 2, slot 1 is team
                // 0 and slots 2 and 3 are team 1.
                pirate.SetTeam(slot / StudyGameModes.CrewSize(RaceState.Instance.ModeId));
                pirate.HostSetReady(true);
                pirate.PlayerName = StudyBotNames.ForSlot(slot);
                taken.Add(slot);
            }
        }

        /// <summary>
        /// Host-only: disconnects a client and marks it so its leave notice
        /// says "kicked". The host's own connection can't be kicked.
        /// </summary>
        public void Kick(int clientId)
        {
            if (!IsHost) return;
            var own = _nm.ClientManager.Connection;
            if (own != null && clientId == own.ClientId) return;
            // The mark is set before disconnecting so the stop handler finds it and reports a
            // kick.
            _kicked.Add(clientId);
            if (_nm.ServerManager.Clients.TryGetValue(clientId, out var conn))
                conn.Disconnect(true);
        }

        public void NotePlayerLeaving(int clientId)
        {
            if (IsHost)
                _announcedLeaving.Add(clientId);
        }

        public void NotePlayerName(int clientId, string name)
        {
            // Empty names are ignored, so the stored name or the "Player N" fallback stays.
            if (IsHost && !string.IsNullOrEmpty(name))
                _namesByClient[clientId] = name;
        }

        private readonly SteamLobbyService _lobby = new();

        [SerializeField]
        private int _maxPlayers = 4;
        private int _reconnectAttempts;
        private const int MaxReconnectAttempts = 2;
        private bool _reconnecting;
        private ConnectMode _lastConnectMode = ConnectMode.Solo;
        private const string LobbySceneName = "LobbyScene";
        private const int LeaveAnnounceDelayMs = 250;
        private const int AloneGraceMs = 12000;

        public const int MinPlayersToStart = 2;

        private bool _intentionalLeave = true;
        /// <summary>
        /// Clients that announced they are leaving cleanly, keyed by ClientId,
        /// server side only.
        /// </summary>
        private readonly HashSet<int> _announcedLeaving = new();
        /// <summary>
        /// Clients the host kicked, entry removed when their connection stops (server only).
        /// </summary>
        private readonly HashSet<int> _kicked = new();
        /// <summary>
        /// ClientId → player name, host-side only, so a drop can still be named
        /// once the player object is gone. Fallback is "Player N".
        /// </summary>
        private readonly Dictionary<int, string> _namesByClient = new();

        /// <summary>Single-fire guard: the end of a session is handled once per session.</summary>
        private int _endHandledSerial = -1;
        /// <summary>
        /// Set once the local client connection has started, so a stop before
        /// that is reported as a timeout rather than a drop.
        /// </summary>
        private bool _clientEverStarted;
        /// <summary>
        /// True once the host announced it is closing the room, so the drop
        /// that follows is treated as the host leaving, not as a reason to
        /// reconnect.
        /// </summary>
        private bool _hostClosedRoom;

        /// <summary>
        /// Called on clients when the host announces it is closing the room:
        /// the client leaves at once with the right message.
        /// </summary>
        public void NoteHostClosing()
        {
            if (IsHost) return;
            _hostClosedRoom = true;
            LeaveOnHostClosingAsync(_sessionSerial).Forget();
        }
        private async UniTaskVoid LeaveOnHostClosingAsync(int serial)
        {
            await UniTask.Yield(PlayerLoopTiming.Update);
            // This runs one frame after the notice and re-checks that the same session is still
            // running.
            if (this == null || serial != _sessionSerial || !IsSessionRunning) return;
            _intentionalLeave = true;
            SetError("net.error.host_left");
            NetTransportSelector.StopAll(_nm);
        }

        /// <summary>
        /// Raises the visible notice for a peer with a different version.
        /// Called locally, or relayed through RaceState while a session runs.
        /// </summary>
        public void ShowVersionNotice(string theirVersion)
        {
            if (LobbyMeta.IsNewer(theirVersion, NetworkVersion))
                Toast?.Invoke(Loc.Get("net.toast.host_old_version"));
            else if (LobbyMeta.IsNewer(NetworkVersion, theirVersion))
                Toast?.Invoke(Loc.Get("net.toast.player_old_version"));
        }

        /// <summary>
        /// Why a player left the room — drives the message so a kick or a
        /// dropped connection is told apart from the player walking out.
        /// </summary>
        public enum PlayerLeaveReason
        {
            /// <summary>The player backed out of the room themselves.</summary>
            Left,
            /// <summary>The player's connection dropped.</summary>
            Dropped,
            /// <summary>The host kicked the player.</summary>
            Kicked,
        }

        /// <summary>
        /// Tells the local player another player is gone, so the room never
        /// drops them without explanation.
        /// </summary>
        public void ShowPlayerLeftNotice(string playerName, PlayerLeaveReason reason)
        {
            var text = reason switch
            {
                PlayerLeaveReason.Kicked => Loc.Get("net.toast.player_kicked", ("name", playerName)),
                PlayerLeaveReason.Dropped => Loc.Get("net.toast.player_dropped", ("name", playerName)),
                _ => Loc.Get("net.toast.player_left", ("name", playerName)),
            };
            Toast?.Invoke(text);
        }

        /// <summary>
        /// One-shot game session start: joins, finds or creates the Steam
        /// lobby as the mode requires, then starts the FishNet host or client.
        /// Solo and local sessions skip the lobby entirely.
        /// </summary>
        private async void StartGame(ConnectMode mode, bool isReconnectAttempt = false)
        {
            if (_starting || IsSessionRunning || _nm == null) return;
            _starting = true;
            // Each start takes a new serial. Every async step below captures it and gives up once
            // it no longer matches, so a superseded start never touches the newer session's state.
            // The end-of-session guard compares against the same value.
            var serial = ++_sessionSerial;
            ClearError();
            State = LauncherState.Connecting;
            Changed?.Invoke();
            var loading = ResolveLoadingSystem();
            if (!(loading is null)) loading.ShowAsync().Forget();

            try
            {
                // A fresh start resets the attempt count, while a retry keeps it. The count is
                // reset again only once a transport start succeeds.
                if (!isReconnectAttempt) _reconnectAttempts = 0;
                _reconnecting = isReconnectAttempt;
                _lastConnectMode = mode;
                // Only online modes clear the flag, so their later stop counts as unexpected. A
                // Solo session is excluded from reconnecting anyway.
                if (mode != ConnectMode.Solo) _intentionalLeave = false;
                _leaving = false;
                _hostClosedRoom = false;
                _announcedLeaving.Clear();
                _kicked.Clear();
                _namesByClient.Clear();
                _clientEverStarted = false;
                _isSolo = mode == ConnectMode.Solo;

                // An online start must refuse up front when Steam is unavailable.
                var steam = _presence != null && _presence.IsAvailable;
                if (mode != ConnectMode.Solo && !steam)
                {
                    Debug.LogWarning("[ConnectionSystem] Online play blocked: Steam is not available (see the SteamSystem warning at boot for why).");
                    FailStart("net.error.steam_unavailable", NoErrorArgs);
                    return;
                }
                _sessionLocal = mode == ConnectMode.Solo || NetTransportSelector.UseLocalTransport(steam);

                var addr = 0UL;
                bool ownsSession;

                if (_sessionLocal)
                {
                    // On the local transport, everyone except a Client or a StudyOnlineLink guest
                    // hosts, and that includes QuickPlay.
                    ownsSession = mode != ConnectMode.Client && !StudyOnlineLink.Guest;
                }
                else
                {
                    var joinError = LobbyJoinError.None;
                    // Online, only Host owns the session at first. QuickPlay becomes the owner
                    // below when no room is found.
                    ownsSession = mode == ConnectMode.Host;

                    if (mode == ConnectMode.Client || isReconnectAttempt)
                    {
                        // A reconnect joins the last room this client actually started in, not the
                        // current RoomCode. A reconnect always arrives here as ConnectMode.Client.
                        var codeToJoin = isReconnectAttempt ? _lastRoomCode : RoomCode;
                        (addr, joinError) = await _lobby.JoinByCodeAsync(codeToJoin, NetworkVersion);
                    }
                    else if (mode == ConnectMode.QuickPlay)
                    {
                        string quickCode;
                        (addr, quickCode, joinError) = await _lobby.FindQuickPlayAsync(NetworkVersion);
                        if (joinError == LobbyJoinError.NotFound)
                        {
                            // Jittered re-probe: a room published moments ago
                            // can miss the first search.
                            await UniTask.Delay(UnityEngine.Random.Range(300, 1500), true, PlayerLoopTiming.Update);
                            // After every await, bail out if the component is gone or a newer
                            // start took over.
                            if (this == null || serial != _sessionSerial) return;
                            (addr, quickCode, joinError) = await _lobby.FindQuickPlayAsync(NetworkVersion);
                        }
                        if (joinError == LobbyJoinError.None)
                        {
                            RoomCode = quickCode;
                        }
                        else if (joinError == LobbyJoinError.NotFound)
                        {
                            // No quick play room anywhere: this player hosts one.
                            ownsSession = true;
                            RoomCode = NewRoomCode();
                            joinError = LobbyJoinError.None;
                        }
                    }

                    // The same check applies after the join or search, before a lobby is created.
                    if (this == null || serial != _sessionSerial) return;

                    if (ownsSession && joinError == LobbyJoinError.None)
                    {
                        var created = await _lobby.CreateAsync(
                            RoomCode,
                            mode == ConnectMode.QuickPlay,
                            _maxPlayers,
                            MapId,
                            NetworkVersion);
                        // Only the error part is used; the owner starts its own server and needs
                        // no join address.
                        joinError = created.Item2;
                        if (this == null || serial != _sessionSerial) return;
                    }

                    switch (joinError)
                    {
                        case LobbyJoinError.None:
                            break;
                        case LobbyJoinError.NotFound:
                            // Reconnecting: the room never appears again — host left for good.
                            var notFoundKey = isReconnectAttempt ? "net.error.host_left" : "net.error.game_not_found";
                            FailStart(notFoundKey, NoErrorArgs);
                            return;
                        case LobbyJoinError.VersionMismatch:
                            FailStart("net.error.version_mismatch", NoErrorArgs);
                            return;
                        case LobbyJoinError.HostOlder:
                            FailStart("net.error.host_older", NoErrorArgs);
                            return;
                        case LobbyJoinError.Full:
                            FailStart("net.error.game_full", NoErrorArgs);
                            return;
                        default:
                            // Only SteamError adds an "error" = "Steam" argument; any other
                            // unlisted value passes none.
                            FailStart("net.error.unknown", joinError != LobbyJoinError.SteamError
                                ? NoErrorArgs
                                : new (string k, object v)[] { ("error", "Steam") });
                            return;
                    }
                }

                // FishNet's TimeManager drives physics for the session. CleanupRunner hands it
                // back to Unity.
                _nm.TimeManager.SetPhysicsMode(PhysicsMode.TimeManager);

                bool started;
                if (ownsSession)
                    started = NetTransportSelector.StartHost(_nm, _sessionLocal, mode == ConnectMode.Solo ? 1 : _maxPlayers);
                else if (_sessionLocal)
                    started = NetTransportSelector.StartClientLocal(_nm);
                else
                    started = NetTransportSelector.StartClientSteam(_nm, addr);
                if (!started)
                {
                    FailStart("net.error.start_failed", new (string k, object v)[] { ("error", "transport") });
                    return;
                }

                // This is recorded only after the transport started, so a reconnect targets a room
                // that was actually reached.
                _lastRoomCode = RoomCode;
                // After a successful start, any later drop gets the full number of attempts again.
                _reconnectAttempts = 0; // a successful start re-arms reconnect tolerance

                // Solo never advertises into the friends list.
                if (mode != ConnectMode.Solo)
                    _presence?.SetInRoom(RoomCode);

                if (ownsSession)
                {
                    // The host runs both a server and a local client, so this waits for both to be
                    // up. It gives up after 10 s of real time. The lambda also returns true when
                    // the component is destroyed or the session is superseded, so the wait can't
                    // outlive its session.
                    var timedOut = await UniTask.WaitUntil(() => this == null
                                                                 || serial != _sessionSerial
                                                                 || (_nm.IsServerStarted && _nm.IsClientStarted),
                            PlayerLoopTiming.Update)
                        .TimeoutWithoutException(TimeSpan.FromSeconds(10), DelayType.Realtime, PlayerLoopTiming.Update);
                    if (this == null || serial != _sessionSerial) return;

                    if (timedOut)
                    {
                        Debug.LogError($"[ConnectionSystem] Host did not finish starting within 10 s (server={_nm.IsServerStarted}, client={_nm.IsClientStarted}).");
                        FailStart("net.error.timeout", NoErrorArgs);
                        return;
                    }

                    if (_raceStatePrefab == null)
                    {
                        Debug.LogError("[ConnectionSystem] _raceStatePrefab unassigned.");
                    }
                    else
                    {
                        // RaceState is spawned global before the lobby scene loads, so it isn't
                        // tied to that scene.
                        SpawnGlobal(_raceStatePrefab, Vector3.zero, Quaternion.identity, null);
                    }

                    // ReplaceOption.None keeps the scenes already loaded. The client-side load-end
                    // handler unloads MenuScene afterwards.
                    var sceneLoad = new SceneLoadData(LobbySceneName)
                    {
                        ReplaceScenes = ReplaceOption.None,
                        PreferredActiveScene = new PreferredScene(
                            new SceneLookupData(LobbySceneName)),
                    };
                    _nm.SceneManager.LoadGlobalScenes(sceneLoad);
                }

                // A joining client reaches Lobby once its transport starts; the scene itself comes
                // from the host.
                State = LauncherState.Lobby;
                Changed?.Invoke();
            }
            catch (Exception ex)
            {
                // Exceptions from a superseded start are dropped without a message.
                if (this != null && serial == _sessionSerial)
                {
                    Debug.LogException(ex, this);
                    FailStart("net.error.start_failed", new (string k, object v)[] { ("error", ex.Message) });
                }
            }
            finally
            {
                // These flags are reset only by the start that still owns the current serial.
                if (this != null && serial == _sessionSerial)
                {
                    _starting = false;
                    _reconnecting = false;
                }
            }
        }

        /// <summary>
        /// Server-side: instantiates a prefab and spawns it as a global network object.
        /// </summary>
        private NetworkObject SpawnGlobal(
            NetworkObject prefab,
            Vector3 position,
            Quaternion rotation,
            NetworkConnection owner)
        {
            var obj = Object.Instantiate(prefab, position, rotation);
            obj.SetIsGlobal(true);
            _nm.ServerManager.Spawn(obj, owner);
            return obj;
        }

        private void FailStart(string key, (string k, object v)[] args)
        {
            Debug.LogError($"[ConnectionSystem] FailStart: {key}" + (args is { Length: > 0 } ? $" ({string.Join(", ", args.Select(a => $"{a.k}={a.v}"))})" : ""));
            // Single-fire: a late disconnect must not run the failure path again
            // and double-toast. A new session bumps _sessionSerial.
            _endHandledSerial = _sessionSerial;
            // The transport stop that cleanup triggers must not be read as a drop.
            _intentionalLeave = true;
            SetError(key, args);
            Toast?.Invoke(Loc.Get(key, args));
            // Teardown runs before the menu return so the menu is entered with no session running.
            CleanupRunner();
            ReturnToMenu();
            Changed?.Invoke();
        }

        /// <summary>
        /// Handles a session that ended without the player leaving: a closed
        /// room goes back to the menu, a client drop reconnects while attempts
        /// remain, everything else returns to the menu with the message.
        /// </summary>
        private void HandleUnexpectedDrop(string toastMessage)
        {
            // While a reconnect is pending, further stops are ignored.
            if (_reconnecting) return;
            _endHandledSerial = _sessionSerial;
            // A room the host closed on purpose is terminal — never reconnect to it.
            if (_hostClosedRoom && !_intentionalLeave)
            {
                _intentionalLeave = true;
                SetError("net.error.host_left");
                DeferredAfterDrop(false).Forget();
                return;
            }
            // Reconnecting applies only to an online, non-local client that has a room code and
            // attempts left. With MaxReconnectAttempts at 2, the third drop in a row goes to the
            // menu.
            if (!_intentionalLeave
                && _lastConnectMode != ConnectMode.Solo
                && !_sessionLocal
                && !IsHost
                && !string.IsNullOrEmpty(_lastRoomCode)
                && _reconnectAttempts < MaxReconnectAttempts)
            {
                _reconnecting = true;
                _reconnectAttempts++;
                Toast?.Invoke(Loc.Get("net.toast.reconnecting", ("attempt", _reconnectAttempts), ("max", MaxReconnectAttempts)));
                DeferredAfterDrop(true).Forget();
                return;
            }
            _intentionalLeave = true;
            if (toastMessage != null) Toast?.Invoke(toastMessage);
            DeferredAfterDrop(false).Forget();
        }

        /// <summary>
        /// Tears the session down one frame later, then either rejoins the last
        /// room as a client or returns to the menu.
        /// </summary>
        private async UniTaskVoid DeferredAfterDrop(bool reconnect)
        {
            // The teardown waits one frame so it does not run inside the connection-state event
            // that triggered it.
            await UniTask.Yield(PlayerLoopTiming.Update);
            if (this == null) return;

            CleanupRunner();

            if (reconnect)
            {
                // StartGame sets the flag again from its isReconnectAttempt argument.
                _reconnecting = false;
                StartGame(ConnectMode.Client, true);
            }
            else
            {
                ReturnToMenu();
                Changed?.Invoke();
            }
        }

        /// <summary>
        /// Leaves the current room (or would-be room) and restores the menu
        /// state — the intentional exit.
        /// </summary>
        public void Leave()
        {
            LeaveAsync().Forget();
        }

        /// <summary>
        /// Awaitable leave: announces the departure, then stops the transport,
        /// or cleans up and returns to the menu when no session runs.
        /// </summary>
        public async UniTask LeaveAsync()
        {
            // Only StartGame clears _leaving, so once a leave has begun, repeated calls do nothing
            // until the next start.
            if (_leaving) return;
            _leaving = true;
            _intentionalLeave = true;
            var serial = _sessionSerial;

            if (IsSessionRunning)
            {
                if (AnnounceLeave())
                {
                    // Give the farewell a beat to leave the socket before the
                    // teardown races it.
                    await UniTask.Delay(LeaveAnnounceDelayMs,
                        true, PlayerLoopTiming.Update);
                    // If the transport already stopped during the delay, the stop handler has
                    // taken over and nothing is left to do here.
                    if (this == null || serial != _sessionSerial || !IsSessionRunning)
                        return;
                }

                // Stopping the transport raises the local Stopped event. Because the leave is
                // marked intentional, the drop handling sends this player to the menu instead of
                // reconnecting.
                NetTransportSelector.StopAll(_nm);
            }
            else
            {
                CleanupRunner();
                ReturnToMenu();
            }

            Changed?.Invoke();
        }

        /// <summary>
        /// True when a farewell was sent: the host tells clients it is closing
        /// the room, a client announces it is leaving. Solo sends nothing.
        /// </summary>
        private bool AnnounceLeave()
        {
            if (IsSolo) return false;

            if (IsHost)
            {
                // A host with nobody else in the room, or with no RaceState to carry the RPC,
                // sends nothing and so skips the delay.
                if (PiratePlayer.Active.Count <= 1 || RaceState.Instance == null) return false;
                RaceState.Instance.RpcHostClosing();
                return true;
            }

            var local = LocalPirate;
            if (local == null) return false;
            local.RpcAnnounceLeaving();
            return true;
        }

        private void ReturnToMenu()
        {
            // A second return is ignored while one is still loading.
            if (_returningToMenu) return;
            _presence?.SetInMenu();
            State = LauncherState.Menu;
            // Already in the menu scene: only the loading screen needs hiding.
            if (SceneManager.GetActiveScene().name == "MenuScene")
            {
                var loadingLocal = ResolveLoadingSystem();
                if (loadingLocal is null) return;
                loadingLocal.HideAsync("MenuScene").Forget();
                return;
            }
            var core = Singleton<CoreSystemHandler>.Instance;
            var flow = core != null ? core.GetSystem<SceneFlowSystem>() : null;
            var loading = core != null ? core.GetSystem<LoadingSystem>() : null;
            if (flow != null)
                ReturnToMenuAsync(flow, loading).Forget();
            else
                SceneManager.LoadScene("MenuScene");
        }

        /// <summary>Guard so a second return can't start while one is loading.</summary>
        private bool _returningToMenu;
        private async UniTaskVoid ReturnToMenuAsync(SceneFlowSystem sceneFlow, LoadingSystem loading)
        {
            _returningToMenu = true;
            try
            {
                // Show the loading screen, load the menu, then hide it.
                if (loading != null) await loading.ShowAsync();
                await sceneFlow.LoadAsync("MenuScene");
                if (loading != null) await loading.HideAsync("MenuScene");
            }
            finally { _returningToMenu = false; }
        }

        /// <summary>
        /// Stops the transports, hands physics back to Unity, leaves the lobby
        /// and resets the per-session state.
        /// </summary>
        private void CleanupRunner()
        {
            NetTransportSelector.StopAll(_nm);
            if (_nm != null)
            {
                _nm.TimeManager.SetPhysicsMode(PhysicsMode.Unity);
            }
            // Leaving the lobby is part of every teardown; solo and local sessions run it too.
            _lobby.Leave();
            _namesByClient.Clear();
            _isSolo = false;
            // Cleanup clears _starting so that a new start is accepted.
            _starting = false;
            RunnerCleanedUp?.Invoke();
        }

        private void OnClientLoadedStartScenes(NetworkConnection conn, bool asServer)
        {
            if (!asServer) return;

            // A connection that already owns a player object does not get a second one.
            if (PiratePlayer.TryGet(conn.ClientId, out _))
            {
                // Already has a player object — no second spawn.
                Changed?.Invoke();
                return;
            }

            if (_playerPrefab == null)
            {
                Debug.LogError("[ConnectionSystem] _playerPrefab unassigned.");
                return;
            }

            var player = SpawnGlobal(
                _playerPrefab,
                new Vector3(0f, 1f, -50f),
                Quaternion.identity,
                conn).GetComponent<PiratePlayer>();
            if (player == null)
            {
                Debug.LogError("[ConnectionSystem] _playerPrefab has no PiratePlayer.");
                return;
            }
            var raceState = RaceState.Instance;
            var isReconnectMidRace = raceState != null && !raceState.InLobby;
            PlayerObjectSpawned?.Invoke(player, isReconnectMidRace);
            Changed?.Invoke();
        }

        /// <summary>
        /// Host-only server bookkeeping for client drops: despawns the leaver's
        /// player object and sends the leave notice with its reason.
        /// </summary>
        private void OnServerRemoteConnectionState(NetworkConnection conn, RemoteConnectionStateArgs args)
        {
            // States other than Stopped only refresh listeners.
            if (args.ConnectionState != RemoteConnectionState.Stopped)
            {
                Changed?.Invoke();
                return;
            }

            var clientId = conn.ClientId;
            // The name recorded by NotePlayerName outlives the player object, but a live object's
            // name wins. If neither is known, client 3 is shown as "Player 3".
            var playerName = _namesByClient.TryGetValue(clientId, out var tracked)
                ? tracked : null;
            if (PiratePlayer.TryGet(clientId, out var leaving))
            {
                if (!string.IsNullOrEmpty(leaving.PlayerName)) playerName = leaving.PlayerName;
                PlayerObjectDespawning?.Invoke(clientId);
                if (leaving.IsSpawned)
                    _nm.ServerManager.Despawn(leaving.NetworkObject);
            }
            if (string.IsNullOrEmpty(playerName))
                playerName = $"Player {clientId}";

            _namesByClient.Remove(clientId);
            // A kick mark means "kicked", else a prior announce is "left",
            // else the link dropped.
            var reason = _kicked.Remove(clientId)
                ? PlayerLeaveReason.Kicked
                : _announcedLeaving.Remove(clientId)
                    ? PlayerLeaveReason.Left
                    : PlayerLeaveReason.Dropped;

            // Through RaceState the notice reaches every player; without it, only the host sees
            // it.
            if (RaceState.Instance != null)
                RaceState.Instance.RpcPlayerLeftNotice(playerName, (int)reason);
            else
                ShowPlayerLeftNotice(playerName, reason);
            // Only a dropped connection gets the grace period; a leave or a kick ends a lone race
            // at once.
            LeaveIfAloneMidRace(clientId, waitForReconnect: reason == PlayerLeaveReason.Dropped);
            Changed?.Invoke();
        }

        private void OnClientRemoteConnectionState(RemoteConnectionStateArgs args)
        {
            Changed?.Invoke();
        }

        /// <summary>
        /// Ends a running race when the host is left alone in it. A dropped
        /// player gets a grace period to reconnect first.
        /// </summary>
        private void LeaveIfAloneMidRace(int leaverClientId, bool waitForReconnect)
        {
            if (IsSolo) return;
            var raceState = RaceState.Instance;
            if (raceState == null || !raceState.RaceRunning) return;
            // The host's own connection is counted in the server client list. A result of 1
            // therefore means only the host is left. With three connections and the leaver still
            // listed, 3 - 1 = 2, so the race goes on.
            if (PlayersOtherThan(leaverClientId) > 1) return;

            if (waitForReconnect)
                LeaveIfStillAloneAsync(leaverClientId, _sessionSerial).Forget();
            else
                Leave();
        }

        private async UniTaskVoid LeaveIfStillAloneAsync(
            int leaverClientId, int serial)
        {
            // This waits 12 s of real time, ignoring time scale, then re-checks every condition,
            // since the player may have rejoined or the race may have ended.
            await UniTask.Delay(AloneGraceMs, true);
            if (this == null || serial != _sessionSerial || !IsHost) return;
            var raceState = RaceState.Instance;
            if (raceState == null || !raceState.RaceRunning) return;
            if (PlayersOtherThan(leaverClientId) > 1) return;
            Leave();
        }

        private int PlayersOtherThan(int leaverClientId)
        {
            var count = _nm.ServerManager.Clients.Count;
            if (_nm.ServerManager.Clients.ContainsKey(leaverClientId))
                count--;
            return count;
        }

        /// <summary>
        /// The local client connection stopping ends the session for this
        /// player: a stop before it ever started is a timeout, anything else
        /// goes through the drop handling.
        /// </summary>
        private void OnLocalClientConnectionState(ClientConnectionStateArgs args)
        {
            if (args.ConnectionState == LocalConnectionState.Started)
            {
                _clientEverStarted = true;
                return;
            }
            if (args.ConnectionState != LocalConnectionState.Stopped) return;
            // The end of a session is handled at most once. FailStart and the drop handling both
            // stamp the serial before any late Stopped event arrives.
            if (_endHandledSerial == _sessionSerial) return;

            // A stop before the client ever reached Started, with no leave intended, is reported
            // as a timeout and never reconnects.
            if (!_clientEverStarted && !_intentionalLeave)
            {
                _endHandledSerial = _sessionSerial;
                _intentionalLeave = true;
                SetError("net.error.timeout");
                Toast?.Invoke(Loc.Get("net.error.timeout"));
                DeferredAfterDrop(reconnect: false).Forget();
                return;
            }
            // The host gets no toast here, nor a client that is leaving; any other client is told
            // the host left.
            HandleUnexpectedDrop(IsHost || (_leaving && !_hostClosedRoom) ? null : Loc.Get("net.error.host_left"));
        }

        private static LoadingSystem ResolveLoadingSystem()
        {
            return Singleton<CoreSystemHandler>.Instance == null
                ? null
                : Singleton<CoreSystemHandler>.Instance.GetSystem<LoadingSystem>();
        }

        private void OnSceneLoadStart(SceneLoadStartEventArgs args)
        {
            var loading = ResolveLoadingSystem();
            if (loading is null) return;
            loading.ShowAsync().Forget();
        }

        /// <summary>
        /// Hides the loading screen once a networked scene finished loading and
        /// unloads the menu scene behind it.
        /// </summary>
        private void OnSceneLoadEnd(SceneLoadEndEventArgs args)
        {
            // The server-side event only signals completion. On a host, the client-side event for
            // the same load does the UI work, and the check at the end keeps SceneLoadDone from
            // firing twice.
            if (args.QueueData.AsServer)
            {
                SceneLoadDone?.Invoke();
                return;
            }

            // The game scene is checked first, so when it is loaded its name is the one used to
            // hide the loading screen.
            if (SceneManager.GetSceneByName("PuffTest").isLoaded)
            {
                UnloadContentSceneIfLoaded("MenuScene");
                var gameLoading = ResolveLoadingSystem();
                if (gameLoading != null)
                    gameLoading.HideAsync("PuffTest").Forget();
            }
            else if (SceneManager.GetSceneByName(LobbySceneName).isLoaded)
            {
                UnloadContentSceneIfLoaded("MenuScene");
                var lobbyLoading = ResolveLoadingSystem();
                if (lobbyLoading != null)
                    lobbyLoading.HideAsync(LobbySceneName).Forget();
            }

            // On a host, SceneLoadDone was already raised by the server-side event.
            if (!IsServerStartedSafe())
                SceneLoadDone?.Invoke();
        }

        private bool IsServerStartedSafe()
            => _nm != null && _nm.IsServerStarted;

        private static void UnloadContentSceneIfLoaded(string sceneName)
        {
            var scene = SceneManager.GetSceneByName(sceneName);
            if (scene.IsValid() && scene.isLoaded)
                SceneManager.UnloadSceneAsync(scene);
        }

        private enum ConnectMode { Host, Client, Solo, QuickPlay }
        /// <summary>
        /// A Client start that never set a code joins with this default.
        /// </summary>
        public string RoomCode { get; set; } = "PUFF01";
        public event Action Changed;
        public event Action<string> Toast;
        /// <summary>
        /// Host-only, on top of Changed: lets other systems react to the exact
        /// moment one player object is spawned without polling.
        /// </summary>
        public event Action<PiratePlayer, bool> PlayerObjectSpawned;
        public event Action<int> PlayerObjectDespawning;
        public event Action RunnerCleanedUp;
        public event Action<LauncherState, LauncherState> StateChanged;
        /// <summary>A networked scene load finished.</summary>
        public event Action SceneLoadDone;
        /// <summary>
        /// Fires when the start failure is set or cleared — that is when
        /// LastError should be re-read.
        /// </summary>
        public event Action ErrorChanged;
    }
}
