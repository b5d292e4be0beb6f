/*
 * Runs the host side of starting a match. BeginRace checks that the lobby is ready, sets a pending
 * flag and asks FishNet to load the game scene for everyone. When the scene-load callback or the
 * per-frame poll finds the track and level builder, a coroutine builds the level, spawns boats
 * (and, on an initial start, the ball and sharks) and starts the countdown. Crews are seated in
 * angular sectors around each boat, sized from crew count and boat capacity; mid-race reconnects
 * and departures reseat just one team. A generation counter, bumped by cleanup, rematch and each
 * new preparation, makes older preparation coroutines stop at their next validity check.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using Cysharp.Threading.Tasks;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Managing.Scened;
using ObveRa.Core;
using ObveRa.Localization;
using ObveRa.TalbeRen;
using TalbeRen.Boats;
using TalbeRen.Modes;
using TalbeRen.Obstacles;
using TalbeRen.Networking;
using TalbeRen.Players;
using TalbeRen.Save;
using TalbeRen.Track;
using TalbeRen.Utils;
using TalbeRen.Water;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TalbeRen.Systems
{
    /// <summary>
    /// Host'un oyunu başlatması: sahne "PuffTest"e geçer -> takım başına bir tekne doğar -> korsanlar teknelerdeki sektörlere oturtulur.
    /// </summary>
    [RequireSystem(typeof(ConnectionSystem))]
    [RequireSystem(typeof(LobbySystem))]
    [RequireSystem(typeof(HostRunSystem))]
    public class RaceLauncherSystem : MonoBehaviour, IGameSystem, IPostInitializeSystem, IUpdateableSystem
    {
        public string SystemId => "RaceLauncherSystem";

        public NetworkBoat LocalBoat => _connection.LocalBoat;

        /// <summary>
        /// Raised when a watched RaceState setting or the launcher state changes, and after start
        /// failures and rematches, so listeners can refresh.
        /// </summary>
        public event Action Changed;
        /// <summary>
        /// Carries already-localized messages for the user; raised for refused starts, spawn
        /// failures and rematches.
        /// </summary>
        public event Action<string> Toast;

        /// <summary>
        /// Default boat; required, since SpawnBoats records an error and leaves the session when it
        /// is unassigned.
        /// </summary>
        [SerializeField] private NetworkObject _boatPrefab;
        [Tooltip("Used when a team has 3 players (TeamSize==3). Falls back to _boatPrefab if unset.")]
        [SerializeField] private NetworkObject _boat3Prefab;
        [Tooltip("Used when a team has 4 players (TeamSize==4). Falls back to _boatPrefab if unset.")]
        [SerializeField] private NetworkObject _boat4Prefab;
        [Tooltip("FARTBALL's actual ball. Sits by the boats on the field, can be pushed around.")]
        [SerializeField] private NetworkObject _fartBallPrefab;
        [Tooltip("Shark spawned at every SharkSpawnPoint in the level when the race starts.")]
        [SerializeField] private NetworkObject _sharkPrefab;
        /// <summary>
        /// Countdown length unless the Study loading screen supplies its own remaining search time.
        /// </summary>
        [SerializeField] private float _countdownSec = 3f;

        private ConnectionSystem _connection;
        private LobbySystem _lobby;
        private HostRunSystem _runs;
        /// <summary>
        /// Spawned boats keyed by boat index. Living entries are skipped when boats are spawned
        /// again, so a repeat pass only fills gaps. Cleared on runner cleanup, rematch and spawn
        /// failure.
        /// </summary>
        private readonly Dictionary<int, NetworkObject> _boats = new();
        /// <summary>
        /// Kept so SpawnFartBall spawns the ball at most once until Rematch clears it.
        /// </summary>
        private NetworkObject _fartBall;
        /// <summary>
        /// Every shark spawned here, so Rematch can despawn them.
        /// </summary>
        private readonly List<NetworkObject> _sharks = new();
        /// <summary>
        /// Set by BeginRace before the scene load. Cleared when preparation starts, when the load
        /// throws, or on runner cleanup.
        /// </summary>
        private bool _pendingBeginRace;
        /// <summary>
        /// Height added above a spawn point or water surface so a boat does not spawn inside the
        /// surface.
        /// </summary>
        private const float BoatSpawnLift = 1.5f;

        /// <summary>
        /// Last seen RaceState values. Starting at -1 means any non-negative value on the first
        /// frame raises Changed.
        /// </summary>
        private int _lastTc = -1, _lastTs = -1, _lastMode = -1, _lastBoats = -1, _lastLaps = -1, _lastTheme = -1;

        /// <summary>
        /// Must run before any handler below, because they all read the three systems resolved
        /// here.
        /// </summary>
        public UniTask Initialize()
        {
            _connection = this.GetSystem<ConnectionSystem, CoreSystemHandler>();
            _lobby = this.GetSystem<LobbySystem, CoreSystemHandler>();
            _runs = this.GetSystem<HostRunSystem, CoreSystemHandler>();
            _connection.PlayerObjectSpawned += HandlePlayerObjectSpawned;
            _connection.PlayerObjectDespawning += HandlePlayerLeft;
            _connection.RunnerCleanedUp += HandleRunnerCleanedUp;
            _connection.SceneLoadDone += HandleSceneLoadDone;
            return UniTask.CompletedTask;
        }

        public UniTask OnSystemsInitialized() => UniTask.CompletedTask;

        /// <summary>
        /// Each PrepareAndStart captures the value it was started with and aborts once this has
        /// moved on.
        /// </summary>
        private int preparationGeneration;

        /// <summary>
        /// Safe to call early, because CompletePendingBeginRace does nothing until the track and
        /// level builder exist; OnUpdate keeps retrying after that.
        /// </summary>
        private void HandleSceneLoadDone()
        {
            if (_connection.IsHost)
                CompletePendingBeginRace();
        }

        /// <summary>
        /// Bumping the generation first makes a running preparation coroutine quit at its next
        /// check, before the run and spawned references are released.
        /// </summary>
        private void HandleRunnerCleanedUp()
        {
            preparationGeneration++;
            _runs.ReleaseActiveRun();
            _boats.Clear();
            _fartBall = null;
            _pendingBeginRace = false;
        }

        public void OnUpdate(float deltaTime)
        {
            var race = RaceState.Instance;
            if (race == null) return;

            // Polls as a fallback for when the scene-load callback fired before RaceTrack or
            // LevelBuilder had registered.
            if (_pendingBeginRace)
            {
                if (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "PuffTest"
                    && RaceTrack.Instance && LevelBuilder.Instance)
                {
                    CompletePendingBeginRace();
                }
            }

            // Any change to these six settings raises Changed once and refreshes the snapshot.
            if (race.TeamCount != _lastTc || race.TeamSize != _lastTs || race.ModeId != _lastMode || race.BoatCount != _lastBoats
                || race.LapCount != _lastLaps || race.ThemeId != _lastTheme)
            {
                _lastTc = race.TeamCount; _lastTs = race.TeamSize; _lastMode = race.ModeId; _lastBoats = race.BoatCount;
                _lastLaps = race.LapCount; _lastTheme = race.ThemeId;
                Changed?.Invoke();
            }

            // Counting the pending flag lets the state switch to InGame while the scene is still
            // loading.
            var inGame = _pendingBeginRace || UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "PuffTest";
            // Precedence is winner, then movement, then in-game, then running session; otherwise
            // the current state is kept. For example, HasWinner with CanMove still true gives
            // Finished.
            var state = race.HasWinner ? LauncherState.Finished
                : race.CanMove ? LauncherState.Racing
                : inGame ? LauncherState.InGame
                : _connection.IsSessionRunning ? LauncherState.InLobby
                : _connection.State;
            // Side effects run only on a transition: entering Racing starts a backend match, and
            // entering Finished completes the host's active run.
            if (state != _connection.State)
            {
                if (state == LauncherState.Racing) Backend.BackendBootstrap.BeginNewMatch();
                if (state == LauncherState.Finished && _connection.IsHost) _runs.CompleteActiveRun();
                _connection.State = state;
                Changed?.Invoke();
            }

            // While boats can move, the host feeds the race clock into the run every frame so
            // saved progress stays current.
            if (_connection.IsHost && race.CanMove)
                _runs.TrackElapsed(race.RunElapsedSeconds);
        }

        public void BeginRace()
        {
            // The readiness check comes before the player-count check, so one refused start
            // produces exactly one toast.
            if (!_connection.IsHost) return; // only the host can start
            if (!_lobby.AllReady)
            {
                Toast?.Invoke(Loc.Get("net.toast.not_all_ready"));
                return;
            }
            if (!_lobby.HasEnoughPlayers)
            {
                Toast?.Invoke(Loc.Get("net.toast.need_more_players", ("min", ConnectionSystem.MinPlayersToStart)));
                return;
            }

            // Set before the load so OnUpdate reports InGame at once and the scene-load callback
            // knows to continue.
            _pendingBeginRace = true;
            LoadGameSceneForRace();
        }

        private void LoadGameSceneForRace()
        {
            try
            {
                // Replaces the current online scenes and makes PuffTest active, which OnUpdate and
                // the pending check test by name.
                var sceneData = new SceneLoadData("PuffTest")
                {
                    ReplaceScenes = ReplaceOption.OnlineOnly,
                    PreferredActiveScene = new PreferredScene(new SceneLookupData("PuffTest"))
                };
                _connection.Network.SceneManager.LoadGlobalScenes(sceneData);
            }
            catch (Exception e)
            {
                // Skips error reporting when this Unity object has already been destroyed;
                // otherwise clears the pending start so it is not completed later.
                if (this != null)
                {
                    Debug.LogException(e, this);
                    _pendingBeginRace = false;
                    _connection.SetError("net.error.start_failed", ("error", e.Message));
                    Toast?.Invoke(Loc.Get("net.error.start_failed", ("error", e.Message)));
                    Changed?.Invoke();
                }
            }
        }

        public void CompletePendingBeginRace()
        {
            // Both guards are needed because this is reached from the scene-load callback, the
            // per-frame poll and outside callers.
            if (!_pendingBeginRace) return;
            if (!RaceTrack.Instance || !LevelBuilder.Instance) return;

            // Cleared before the coroutine starts so a second caller in the same frame cannot
            // start another preparation.
            _pendingBeginRace = false;
            StartCoroutine(PrepareAndStart(++preparationGeneration, true));
        }

        /// <summary>
        /// initial is true for a lobby start and false for Study mode switches; that decides
        /// whether the ball, sharks and football duration are used.
        /// </summary>
        private System.Collections.IEnumerator PrepareAndStart(int version, bool initial)
        {
            var race = RaceState.Instance;
            // Re-checked after each yield. Capturing race also aborts when a different RaceState
            // instance has taken over.
            Func<bool> valid = () => this && race && RaceState.Instance == race && version == preparationGeneration && _connection != null && _connection.IsHost;
            if (!valid()) yield break;
            // Modes are configured before the map is built because the build reads race.MapId.
            StudyGameModes.ConfigureLocal(race);
            LevelBuilder.Instance?.Build(race.MapId);
            if (StudyLocalMode.Enabled)
            {
                var meadow = FindFirstObjectByType<StudyMeadow>();
                // The Study meadow is built asynchronously under a load budget that keeps checking
                // validity and that the meadow still exists.
                if (meadow) yield return StudyLoadBudget.Guard(meadow.BuildAsync(), () => valid() && meadow);
            }
            if (!valid()) yield break;
            // Extras and the countdown follow only when every boat spawned; a failed spawn has
            // already left the session.
            if (SpawnBoats())
            {
                if (initial)
                {
                    if (_lobby.IsFootball) SpawnFartBall();
                    SpawnSharks();
                }
                var cfg = CoreSystemHandler.Instance ? CoreSystemHandler.Instance.GetSystem<MatchConfigSystem>() : null;
                // The second argument is the football match duration only on an initial start with
                // a MatchConfigSystem present; otherwise it is 0.
                race.BeginCountdown(SearchCountdownSeconds(), initial && _lobby.IsFootball && cfg != null ? cfg.MatchDuration : 0f);
            }
            // Reached whether or not boats spawned, but skipped when a validity check aborted the
            // coroutine.
            StudyMapLoading.Complete();
        }

        private float SearchCountdownSeconds()
        {
            var frontEnd = StudyFrontEnd.Instance;
            // Returns the Study front end's remaining search time only while it is loading in
            // local mode.
            if (!StudyLocalMode.Enabled || !frontEnd || !frontEnd.IsLoading) return _countdownSec;
            return frontEnd.SearchRemaining;
        }

        private bool SpawnBoats()
        {
            var race = RaceState.Instance;
            var track = RaceTrack.Instance;
            if (race == null) return false;

            // Rumble rounds are reset before boats appear so the new round starts from a clean
            // state.
            if (race.IsRumble)
                RaftRumbleRules.Instance?.ResetRound();
            track = RaceTrack.Instance;
            // Pushes pending Transform changes from the freshly built level into physics before
            // spawn poses and water are sampled.
            Physics.SyncTransforms();
            var network = _connection.Network;
            if (_boatPrefab == null)
            {
                Debug.LogError("[RaceLauncherSystem] _boatPrefab unassigned — could not spawn boats.");
                _connection.SetError("net.error.boat_prefab_missing");
                Toast?.Invoke(Loc.Get("net.error.boat_prefab_missing"));
                _connection.Leave();
                Changed?.Invoke();
                return false;
            }

            // Seeds the race clock with the active run's elapsed seconds so a resumed run keeps
            // its time.
            race.HostSetRunBaseSeconds(_runs.GetOrStartActiveRun().elapsedSeconds);
            _runs.SetMap(race.MapId);

            try
            {
                for (int i = 0; i < race.BoatCount; i++)
                {
                    if (_boats.TryGetValue(i, out NetworkObject existing) && existing != null)
                        continue;

                    Vector3 pos;
                    Quaternion rot;
                    // Falls back from the lifted team pose to the team spawn transform, then to a
                    // row of points. For example, boat 2 with no track goes to (10, 1.2, -44).
                    if (track == null || !track.TryGetTeamSpawnPose(i, BoatSpawnLift, out pos, out rot))
                    {
                        Transform spawn = track != null ? track.GetTeamSpawn(i) : null;
                        pos = spawn != null ? spawn.position : new Vector3(i * 5f, 1.2f, -44f);
                        rot = spawn != null ? spawn.rotation : Quaternion.identity;
                    }

                    // Study timed and rumble modes replace that pose with a course-specific one.
                    if (StudyLocalMode.Enabled)
                    {
                        if (StudyTimedRace.IsMode(race) || race.IsRumble)
                            StudyModeCourses.SpawnPose(race.ModeId, i, out pos, out rot);
                    }

                    // Resuming from a saved checkpoint applies only on non-looping maps. If no
                    // safe pose exists, the id drops to 0 so the boat is not told it reached a
                    // checkpoint.
                    int checkpointId = track != null && !LevelBuilder.IsLoopingMap(race.MapId)
                        ? _runs.GetCheckpoint(i) : 0;
                    if (checkpointId > 0 && track.TryGetSafeRespawnPose(checkpointId, BoatSpawnLift, out var savedPos, out var savedRot))
                    {
                        pos = savedPos;
                        rot = savedRot;
                    }
                    else checkpointId = 0;

                    NetworkObject prefab = _boatPrefab;
                    // In Study mode, a spawn that samples no water while water channels exist is
                    // moved onto checkpoint checkpointId, at its water height plus the lift.
                    if (StudyLocalMode.Enabled && track && WaterSystem.Channels.Count > 0 && !WaterSystem.TrySampleWater(pos, out _, out _))
                    {
                        var checkpoint = track.GetCheckpoint(checkpointId);
                        if (checkpoint && WaterSystem.TrySampleWater(checkpoint.position, out float safeWaterY, out _))
                        {
                            pos = new Vector3(checkpoint.position.x, safeWaterY + BoatSpawnLift, checkpoint.position.z);
                            rot = checkpoint.rotation;
                            Debug.Log($"[StudySpawn] Replaced dry legacy spawn with checkpoint {checkpointId} on playable water: {pos}");
                        }
                    }
                    // TeamSize 4 or more uses the four-seat prefab and exactly 3 uses the
                    // three-seat one. Otherwise, or when the chosen prefab is unset, the default
                    // is used: TeamSize 4 without a four-seat prefab gets _boatPrefab, not the
                    // three-seat one.
                    if (race.TeamSize >= 4 && _boat4Prefab != null) prefab = _boat4Prefab;
                    else if (race.TeamSize == 3 && _boat3Prefab != null) prefab = _boat3Prefab;

                    NetworkObject no = UnityEngine.Object.Instantiate(prefab, pos, rot);
                    // The instance is destroyed before throwing so no unspawned boat is left in
                    // the scene.
                    if (!no.TryGetComponent(out NetworkBoat boat))
                    {
                        UnityEngine.Object.Destroy(no.gameObject);
                        throw new Exception("Boat prefab " + prefab.name + " has no NetworkBoat.");
                    }
                    network.ServerManager.Spawn(no);
                    // Spawn is verified because a prefab the network manager does not know is left
                    // unspawned.
                    if (!no.IsSpawned) throw new Exception($"Could not spawn boat {i}.");
                    boat.BoatIndex = i;
                    if (StudyLocalMode.Enabled && StudyDemo.Enabled)
                        boat.SetCrewCapacity(Mathf.Max(2, StudyGameModes.CrewForTeam(i, race.ModeId)));
                    // Restores saved progress, then subscribes so later checkpoints and deaths are
                    // written back to the run.
                    if (checkpointId > 0) boat.RestoreCheckpoint(checkpointId);
                    boat.RestoreDeaths(_runs.GetDeaths(i));
                    boat.OnCheckpointRecorded += HandleBoatCheckpointRecorded;
                    boat.OnDeathRecorded += HandleBoatDeathRecorded;
                    // In team-owned modes the owner team equals the boat index; otherwise -1.
                    boat.OwnerTeam = GameModes.BoatsAreTeamOwned(race.ModeId) ? i : -1;
                    if (StudyMapCatalog.Competition(race) && !boat.GetComponent<StudyArenaTeamColors>())
                        boat.gameObject.AddComponent<StudyArenaTeamColors>();
                    _boats[i] = no;
                }
            }
            catch (Exception e)
            {
                Debug.LogError("[RaceLauncherSystem] Could not spawn boats (prefab missing from DefaultPrefabObjects?): " + e.Message);
                _connection.SetError("net.error.boats_spawn_failed", ("error", e.Message));
                Toast?.Invoke(Loc.Get("net.error.boats_spawn_failed", ("error", e.Message)));
                // Despawns every boat in the map, including ones from earlier passes, so the
                // failed start leaves no partial set.
                foreach (var kv in _boats)
                    if (kv.Value != null && kv.Value.IsSpawned) network.ServerManager.Despawn(kv.Value);
                _boats.Clear();
                _connection.Leave();
                Changed?.Invoke();
                return false;
            }

            // Seating happens after all boats exist because sector counts read each boat's crew
            // capacity through FindByIndex.
            AssignPiratesToBoats();
            if (StudyLocalMode.Enabled && StudyDemo.Enabled) StudyBot.SeatCrew();
            return true;
        }

        private void HandleBoatCheckpointRecorded(NetworkBoat boat)
        {
            // Records only while boats can move; TryTrackRunElapsed first updates the run's
            // elapsed time.
            if (TryTrackRunElapsed()) _runs.RecordCheckpoint(boat.BoatIndex, boat.CurrentCheckpointId);
        }

        private void HandleBoatDeathRecorded(NetworkBoat boat)
        {
            if (TryTrackRunElapsed()) _runs.RecordDeaths(boat.BoatIndex, boat.Deaths);
        }

        private bool TryTrackRunElapsed()
        {
            var race = RaceState.Instance;
            if (race == null || !race.CanMove) return false;
            _runs.TrackElapsed(race.RunElapsedSeconds);
            return true;
        }

        private void AssignPiratesToBoats()
        {
            var race = RaceState.Instance;
            if (race == null || !_connection.IsHost) return;

            // Both strategies leave some pirates unseated (football ignores team ids other than 0
            // and 1), so stragglers are always swept up afterwards.
            if (race.IsFootball) AssignFootball(race);
            else AssignTeamOwned(race);
            SeatStragglers(race);
        }

        private void SeatStragglers(RaceState race)
        {
            var network = _connection.Network;
            if (network == null) return;

            // Only logs clients without a pirate object; nothing is done for them.
            foreach (int clientId in network.ServerManager.Clients.Keys)
            {
                if (!PiratePlayer.TryGet(clientId, out _))
                    Debug.LogError($"[RaceLauncherSystem] Client {clientId} has no pirate object — this player can't join the race.");
            }

            var active = PiratePlayer.Active;
            for (int i = 0; i < active.Count; i++)
            {
                var p = active[i];
                // Pirates with a boat index of 0 or more were seated by the assignment above and
                // are skipped.
                if (p == null || p.BoatIndex >= 0) continue;
                Debug.LogWarning($"[RaceLauncherSystem] Korsan (ClientId {p.ClientId}) hiçbir bota " +
                    $"oturtulamadı — TeamId={p.TeamId}, TeamCount={race.TeamCount}, " +
                    $"BoatCount={race.BoatCount}. Lobide takım atanmamış demektir; " +
                    $"0 numaralı bota alınıyor.");
                // A team id outside the range falls back to team 0; for example, TeamId 5 with
                // TeamCount 2 becomes 0. The whole team is then reseated, so the straggler gets
                // its own sector.
                int team = p.TeamId >= 0 && p.TeamId < race.TeamCount ? p.TeamId : 0;
                if (p.TeamId != team) p.SetTeam(team);
                ReseatTeam(team, race);
            }
        }

        private void AssignTeamOwned(RaceState race)
        {
            for (int team = 0; team < race.TeamCount; team++)
                ReseatTeam(team, race);
        }

        /// <summary>
        /// Scratch list shared by ReseatTeam and ReshuffleBoatSeats; its contents are valid only
        /// until the next call to either.
        /// </summary>
        private readonly List<PiratePlayer> _crew = new();
        private static readonly System.Random _crewRng = new();

        /// <summary>
        /// Boat index equals team index here. A leaving client is excluded before sectors are
        /// computed, so the remaining crew spreads over the freed seats. Member i takes sector i,
        /// in PiratePlayer.Active order.
        /// </summary>
        private void ReseatTeam(int team, RaceState race, int? leavingClientId = null)
        {
            _crew.Clear();
            var active = PiratePlayer.Active;
            for (int i = 0; i < active.Count; i++)
            {
                var p = active[i];
                if (p == null || p.TeamId != team) continue;
                if (leavingClientId.HasValue && p.ClientId == leavingClientId.Value) continue;
                _crew.Add(p);
            }
            var members = _crew;
            int count = SectorCountFor(team, members.Count, race);
            float half = SectorHalfWidthFor(count);

            for (int i = 0; i < members.Count; i++)
            {
                var m = members[i];
                float angle = SectorCenterFor(i, count);
                m.SetBoatIndex(team);
                m.AttachmentAngle = angle;
                m.SetSector(angle, half);
            }
        }

        private static int SectorCountFor(int boatIndex, int crewCount, RaceState race)
        {
            var boat = NetworkBoat.FindByIndex(boatIndex);
            // Uses the boat's crew capacity when positive, else TeamSize, but never fewer sectors
            // than crew or than 1. For example, capacity 2 with 3 crew gives 3.
            int capacity = boat != null && boat.CrewCapacity > 0 ? boat.CrewCapacity : race.TeamSize;
            return Mathf.Max(1, Mathf.Max(crewCount, capacity));
        }

        private static float SectorHalfWidthFor(int sectorCount)
        {
            // Half a sector minus half the gizmo gap, with a floor of 5 degrees; 4 sectors give 45
            // minus half of GapDeg.
            return Mathf.Max(5f, 360f / Mathf.Max(1, sectorCount) * 0.5f
                - BoatCrewGizmo.GapDeg * 0.5f);
        }

        private static float SectorCenterFor(int sectorIndex, int sectorCount)
        {
            int count = Mathf.Max(1, sectorCount);
            int index = Mathf.Clamp(sectorIndex, 0, count - 1);
            // With two or more sectors, every center is shifted by one sector width; a single
            // sector uses StartAngleDeg. For count 4, index 0 gives 0.5*90+90=135 and index 3
            // gives 405, which wraps to 45.
            float startOffset = count >= 2 ? 360f / count : BoatCrewGizmo.StartAngleDeg;
            return Mathf.Repeat((index + 0.5f) * (360f / count) + startOffset, 360f);
        }

        public void ReshuffleBoatSeats(int boatIndex, bool randomize = true)
        {
            if (!_connection.IsHost) return;
            var race = RaceState.Instance;
            if (race == null) return;

            _crew.Clear();
            var active = PiratePlayer.Active;
            for (int i = 0; i < active.Count; i++)
            {
                if (active[i] != null && active[i].BoatIndex == boatIndex)
                    _crew.Add(active[i]);
            }
            var crew = _crew;
            // With zero or one crew member there is nothing to reorder.
            if (crew.Count <= 1) return;

            int count = SectorCountFor(boatIndex, crew.Count, race);
            float half = SectorHalfWidthFor(count);

            // Without randomizing, members keep their circular order: they are sorted by current
            // center, the lowest one's offset from canonical slot 0 is kept, and all are re-spaced
            // evenly from there. AttachmentAngle is only rewritten for members whose seat actually
            // moves.
            if (!randomize)
            {
                crew.Sort((a, b) => a.SectorCenter.CompareTo(b.SectorCenter));
                float inverseOffset = Mathf.DeltaAngle(SectorCenterFor(0, count), crew[0].SectorCenter);
                for (int j = 0; j < crew.Count; j++)
                {
                    float angle = Mathf.Repeat(SectorCenterFor(j, count) + inverseOffset, 360f);
                    if (!Mathf.Approximately(Mathf.DeltaAngle(crew[j].SectorCenter, angle), 0f))
                        crew[j].AttachmentAngle = angle;
                    crew[j].SetSector(angle, half);
                }
                return;
            }
            // With randomizing, the sorted member j moves to canonical slot order[j] from
            // CrewLayoutMath.Derangement, without the preserved offset.
            crew.Sort((a, b) => a.SectorCenter.CompareTo(b.SectorCenter));
            var order = CrewLayoutMath.Derangement(crew.Count, _crewRng);
            for (int j = 0; j < crew.Count; j++)
            {
                var member = crew[j];
                float angle = member.AttachmentAngle = SectorCenterFor(order[j], count);
                member.SetSector(angle, half);
            }
        }

        private void AssignFootball(RaceState race)
        {
            int boats = Mathf.Max(1, race.BoatCount);
            var active = PiratePlayer.Active;
            var filled = new int[boats];
            // Pirates on teams 0 and 1 are dealt round-robin across boats, each team counting
            // separately. For example, with 2 boats, three team-0 pirates land on boats 0, 1 and
            // 0. Team 0 faces 180 degrees and team 1 faces 0.
            for (int team = 0; team < 2; team++)
            {
                int order = 0;
                for (int i = 0; i < active.Count; i++)
                {
                    var p = active[i];
                    if (p == null || p.TeamId != team) continue;
                    int boat = order % boats;
                    p.SetBoatIndex(boat);
                    p.AttachmentAngle = team == 0 ? 180f : 0f;
                    filled[boat]++;
                    order++;
                }
            }
            for (int i = 0; i < active.Count; i++)
            {
                var p = active[i];
                if (p == null) continue;
                int boat = p.BoatIndex;
                if (boat < 0 || boat >= boats) continue;
                // The sector count is the larger of TeamSize and that boat's head count, and the
                // sector index is the team id, so teammates on one boat share a sector.
                int count = Mathf.Max(race.TeamSize, filled[boat]);
                int index = Mathf.Clamp(p.TeamId, 0, count - 1);
                p.SetSector(SectorCenterFor(index, count), SectorHalfWidthFor(count));
            }
        }

        private void SpawnFartBall()
        {
            if (!_connection.IsHost) return;
            if (_fartBallPrefab == null) { Debug.LogError("[RaceLauncherSystem] _fartBallPrefab unassigned — could not spawn the FARTBALL ball."); return; }
            // Returns when a ball from an earlier start still exists, because only Rematch clears
            // it.
            if (_fartBall != null) return;
            _fartBall = UnityEngine.Object.Instantiate(_fartBallPrefab, FutbolRules.BallSpawnPoint, Quaternion.identity);
            _connection.Network.ServerManager.Spawn(_fartBall);
        }

        private void SpawnSharks()
        {
            if (!_connection.IsHost || _sharkPrefab == null) return;
            // One shark at every SharkSpawnPoint found in the loaded scenes, with its position and
            // rotation.
            var points = UnityEngine.Object.FindObjectsByType<SharkSpawnPoint>(FindObjectsSortMode.None);
            foreach (var sp in points)
            {
                var no = UnityEngine.Object.Instantiate(_sharkPrefab, sp.transform.position, sp.transform.rotation);
                _connection.Network.ServerManager.Spawn(no);
                _sharks.Add(no);
            }
        }

        /// <summary>Mid-race bir pirate gecikmeli PlayerObject'iyle spawn olduğunda onu otoriter tekne + sektörüne bir kez konumlar.</summary>
        private void ReattachSinglePirate(RaceState race, PiratePlayer pirate)
        {
            if (pirate == null || !_connection.IsHost) return;
            var active = PiratePlayer.Active;
            int team = pirate.TeamId;
            // Pirates without a team are left unseated.
            if (team < 0) return;

            if (race.IsFootball)
            {
                int boats = Mathf.Max(1, race.BoatCount);
                // Counts teammates who are already seated, so the newcomer continues the
                // round-robin of AssignFootball.
                int filled = 0;
                for (int i = 0; i < active.Count; i++)
                {
                    var p = active[i];
                    if (p == null || p == pirate || p.TeamId != team || p.BoatIndex < 0) continue;
                    filled++;
                }
                int boat = filled % boats;
                pirate.SetBoatIndex(boat);
                pirate.AttachmentAngle = team == 0 ? 180f : 0f;
                // The count includes the newcomer, whose boat index was just set.
                int count = 0;
                for (int i = 0; i < active.Count; i++)
                    if (active[i] != null && active[i].BoatIndex == boat) count++;
                int resolved = Mathf.Max(race.TeamSize, count);
                int index = Mathf.Clamp(pirate.TeamId, 0, Mathf.Max(1, resolved) - 1);
                pirate.SetSector(SectorCenterFor(index, resolved), SectorHalfWidthFor(resolved));
            }
            else
            {
                // Outside football, the team's boat is resized to the current crew and the whole
                // team reseated.
                FitBoatToCrew(team, race);
            }
        }

        private void HandlePlayerObjectSpawned(PiratePlayer pirate, bool isReconnectMidRace)
        {
            // Only mid-race reconnects are handled here; normal joins are seated when the boats
            // spawn.
            if (!isReconnectMidRace) return;
            var race = RaceState.Instance;
            if (race == null) return;
            ReattachSinglePirate(race, pirate);
        }

        private void HandlePlayerLeft(int clientId)
        {
            var race = RaceState.Instance;
            // Football and lobby departures leave seating untouched.
            if (race == null || !_connection.IsHost || race.InLobby || race.IsFootball) return;
            // Runs while the player object is despawning, so the leaver is still registered and is
            // excluded by client id further down.
            if (!PiratePlayer.TryGet(clientId, out var p) || p.TeamId < 0) return;
            FitBoatToCrew(p.TeamId, race, clientId);
        }

        private void FitBoatToCrew(int team, RaceState race, int? leavingClientId = null)
        {
            // Only teams of two or more resize their boat. Capacity is clamped to 2..4, so 1
            // remaining crew gives 2 and 5 gives 4.
            if (race.TeamSize >= 2)
            {
                int crew = 0;
                var active = PiratePlayer.Active;
                for (int i = 0; i < active.Count; i++)
                {
                    var p = active[i];
                    if (p == null || p.TeamId != team) continue;
                    if (leavingClientId.HasValue && p.ClientId == leavingClientId.Value) continue;
                    crew++;
                }
                var boat = NetworkBoat.FindByIndex(team);
                if (boat != null)
                {
                    boat.SetCrewCapacity(Mathf.Clamp(crew, 2, 4));
                }
            }
            ReseatTeam(team, race, leavingClientId);
        }

        public void Rematch()
        {
            // Bumped before the host check so any running preparation stops even on a client.
            preparationGeneration++;
            if (!_connection.IsHost) return;
            var network = _connection.Network;
            foreach (var kv in _boats)
                if (kv.Value != null && kv.Value.IsSpawned)
                    network.ServerManager.Despawn(kv.Value);
            _boats.Clear();
            if (_fartBall != null) { if (_fartBall.IsSpawned) network.ServerManager.Despawn(_fartBall); _fartBall = null; }
            foreach (var shark in _sharks) if (shark != null && shark.IsSpawned) network.ServerManager.Despawn(shark);
            _sharks.Clear();
            var players = PiratePlayer.Active;
            // Every player becomes unready, so BeginRace needs a fresh ready-up.
            for (int i = 0; i < players.Count; i++)
                if (players[i] != null) players[i].HostSetReady(false);

            RaceTrack.Instance?.ResetFinishCounter();
            YarisRules.Instance?.ResetForRematch();

            // Resetting to the lobby comes after all despawns and rule resets, before listeners
            // are notified.
            RaceState.Instance?.ResetToLobby();
            Toast?.Invoke(Loc.Get("net.toast.rematch"));
            Changed?.Invoke();
        }

        /// <summary>Study-only personal match-to-match navigation.</summary>
        public void StudyNextMap(int map)
        {
            if (!StudyLocalMode.Enabled || !StudyDemo.Enabled || !_connection.IsHost) return;
            // Map 5 selects mode 1; map 4 selects RaftRumble when that is already the selected
            // mode, otherwise 2; every other map selects 0.
            int mode = map == 5 ? 1 : map == 4 ? (StudyGameModes.SelectedMode == GameModes.RaftRumble ? GameModes.RaftRumble : 2) : 0;
            StudyStartMode(mode, map);
        }

        /// <summary>
        /// Study-only personal mode-to-mode navigation. Tears down the active match and starts
        /// the given mode on the given map, or on the mode's default map when none is given.
        /// </summary>
        public void StudyStartMode(int mode, int map = -1)
        {
            if (!StudyLocalMode.Enabled || !_connection.IsHost || RaceState.Instance == null) return;
            // Tears down the current match and starts a new run before the new mode and map are
            // written. The scene is not reloaded; preparation restarts directly with initial
            // false, so no ball, sharks or football duration.
            Rematch();
            _runs.StartNew();
            RaceState.Instance.SetMode(mode);
            RaceState.Instance._mapId.Value = map >= 0 ? map : StudyGameModes.MapForMode(mode);
            _connection.StudyCreateBots(StudyGameModes.PlayerCount(mode));
            StudyGameModes.ConfigureLocal(RaceState.Instance);
            // Every active player is marked ready to match the state BeginRace would require.
            foreach (var p in PiratePlayer.Active) { if (p) p.HostSetReady(true); }
            StartCoroutine(PrepareAndStart(++preparationGeneration, false));
        }
    }
}
