using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using FishNet.Object;
using ObveRa.Core;
using TalbeRen.Networking;
using TalbeRen.Players;
using UnityEngine;

namespace TalbeRen.Systems
{
    /// <summary>
    /// Lobby facade over RaceState + the live PiratePlayer roster. The roster is
    /// rebuilt from spawned player objects each tick, so joins/leaves need no
    /// explicit callbacks; host actions are applied directly, and client requests
    /// go through PiratePlayer RPCs.
    /// </summary>
    [RequireSystem(typeof(ConnectionSystem))]
    public class LobbySystem : IGameSystem, IUpdateableSystem
    {
        /// <summary>
        /// 0.2 s allows at most five roster scans per second while racing.
        /// </summary>
        private const float PlayerScanInterval = 0.2f;

        /// <summary>Editor'den oyun başlatmak için kilidi aç.</summary>
        public static bool EditorSoloStart;

        private readonly ConnectionSystem _connection;

        // Next roster scan time while racing.
        private float _nextPlayerScan;

        public string SystemId => nameof(LobbySystem);

        public event Action Changed;
        public event Action<string> Toast;

        public int TeamCount => TalbeRen.Networking.RaceState.Instance != null ? TalbeRen.Networking.RaceState.Instance.TeamCount : 2;
        public int TeamSize => TalbeRen.Networking.RaceState.Instance != null ? TalbeRen.Networking.RaceState.Instance.TeamSize : 2;
        public int MapId => TalbeRen.Networking.RaceState.Instance != null ? TalbeRen.Networking.RaceState.Instance.MapId : 0;
        public int ThemeId => TalbeRen.Networking.RaceState.Instance != null ? TalbeRen.Networking.RaceState.Instance.ThemeId : 0;
        public int ModeId => TalbeRen.Networking.RaceState.Instance != null ? TalbeRen.Networking.RaceState.Instance.ModeId : 0;
        public int BoatCount => TalbeRen.Networking.RaceState.Instance != null ? TalbeRen.Networking.RaceState.Instance.BoatCount : 2;
        public int LapCount => TalbeRen.Networking.RaceState.Instance != null ? TalbeRen.Networking.RaceState.Instance.LapCount : 3;
        public bool IsFootball => TalbeRen.Networking.RaceState.Instance != null ? TalbeRen.Networking.RaceState.Instance.IsFootball : false;
        public bool IsRaceMode => TalbeRen.Networking.RaceState.Instance != null ? TalbeRen.Networking.RaceState.Instance.IsRace : false;

        /// <summary>Team rosters can be launched: a single seated player is always valid;
        /// Football needs each of the two sides to hold BoatCount players; otherwise every
        /// team must hold the same count, between 1 and TeamSize.</summary>
        public bool TeamsValid
        {
            get
            {
                if (Players.Count == 0) return false;
                var r = RaceState.Instance;
                if (r == null) return false;
                int teams = r.TeamCount;
                foreach (var p in Players)
                    if (p.TeamId < 0 || p.TeamId >= teams) return false;
                if (Players.Count == 1) return true;
                if (r.IsFootball)
                {
                    // Only teams 0 and 1 are checked in Football; both must hold exactly BoatCount
                    // players.
                    int oneBoat = r.BoatCount;
                    return PlayersInTeam(0) == oneBoat && PlayersInTeam(1) == oneBoat;
                }
                int first = PlayersInTeam(0);
                // Example: TeamSize 3 and team 0 has 2 players, so every other team must also have
                // exactly 2.
                if (first < 1 || first > r.TeamSize) return false;
                for (int t = 1; t < teams; t++) if (PlayersInTeam(t) != first) return false;
                return true;
            }
        }

        public int TeamCapacity
        {
            get
            {
                var rs = RaceState.Instance;
                // With no RaceState, capacity defaults to 2.
                if (rs == null) return 2;   // güvenli varsayılan
                if (!rs.IsFootball) return rs.TeamSize;                         // 1v1 / 2v2 / 3v3
                return rs.BoatCount;
            }
        }

        public bool AllReady
        {
            get
            {
                if (Players.Count == 0) return false;
                foreach (var p in Players)
                    if (!p.IsReady) return false;
                return true;
            }
        }

        /// <summary>
        /// At least two players are needed unless the session is solo or the editor unlock is set.
        /// </summary>
        public bool HasEnoughPlayers => _connection.IsSolo || EditorSoloStart || Players.Count >= ConnectionSystem.MinPlayersToStart;
        /// <summary>
        /// Only the host can see everyone ready; on clients this is always false.
        /// </summary>
        public bool EveryoneReady => _connection.IsHost && AllReady;
        public bool CanStart => EveryoneReady && HasEnoughPlayers;

        /// <summary>Re-sync correction on the host at countdown start so race assignments
        /// don't use stale lobby ownership if a client disconnected mid-lobby.</summary>
        public void RefreshForStart() => RebuildPlayers();

        // ---------- Roster ----------

        public readonly List<PlayerSlot> Players = new List<PlayerSlot>();

        public LobbySystem(ConnectionSystem connection)
        {
            _connection = connection;
        }

        public UniTask Initialize()
        {
            _connection.PlayerObjectSpawned += HandlePlayerObjectSpawned;
            return UniTask.CompletedTask;
        }

        public void OnUpdate(float deltaTime) => RebuildPlayers();

        private void RebuildPlayers()
        {
            // Outside a session the roster is emptied once, and Changed fires only if it had
            // entries.
            if (!_connection.IsSessionRunning)
            {
                if (Players.Count > 0)
                {
                    Players.Clear();
                    Changed?.Invoke();
                }
                return;
            }

            // While racing the roster scan is throttled to PlayerScanInterval.
            if (_connection.State == LauncherState.Racing)
            {
                // Unscaled time, so time-scale changes do not stall the throttle.
                if (Time.unscaledTime < _nextPlayerScan) return;
                _nextPlayerScan = Time.unscaledTime + PlayerScanInterval;
            }

            // Update the Players list IN PLACE instead of Clear+rebuild.
            bool changed = false;
            // Slot n follows the order of PiratePlayer.Active with null entries skipped, so
            // indices stay compact.
            int n = 0;
            var pirates = PiratePlayer.Active;
            for (int i = 0; i < pirates.Count; i++)
            {
                var p = pirates[i];
                if (p == null) continue;
                var slot = new PlayerSlot
                {
                    ClientId = p.ClientId,
                    TeamId = p.TeamId,
                    IsLocal = p.IsOwner,
                    IsReady = p.IsReady,
                };
                if (n < Players.Count)
                {
                    var cur = Players[n];
                    if (cur.ClientId != slot.ClientId || cur.TeamId != slot.TeamId || cur.IsReady != slot.IsReady)
                    {
                        Players[n] = slot;
                        changed = true;
                    }
                }
                else { Players.Add(slot); changed = true; }
                n++;
            }
            // Trailing entries past the live count belong to players who left.
            while (Players.Count > n) { Players.RemoveAt(Players.Count - 1); changed = true; }
            if (changed) Changed?.Invoke();
        }

        // ---------- Queries ----------

        public int PlayersInTeam(int team)
        {
            // During a session teams are counted from live players, not from the roster, which may
            // lag by a throttled scan.
            if (_connection.IsSessionRunning) return CountPlayersInTeam(team);

            int count = 0;
            foreach (var p in Players)
                if (p.TeamId == team) count++;
            return count;
        }

        // Allocation-free count over the live players.
        private static int CountPlayersInTeam(int team)
        {
            int count = 0;
            var pirates = PiratePlayer.Active;
            for (int i = 0; i < pirates.Count; i++)
                if (pirates[i] != null && pirates[i].TeamId == team) count++;
            return count;
        }

        // ---------- Host commands ----------

        public void SetTeamCount(int n)
        {
            if (!_connection.IsHost) return;
            RaceState.Instance?.SetTeamCount(n);
            // Shrinking the team count would leave players on missing teams, so they are reseated.
            ReseatOutOfRangePlayers();
        }

        public void SetTeamSize(int n)
        {
            if (!_connection.IsHost) return;
            RaceState.Instance?.SetTeamSize(n);
        }

        public void SetMode(int modeId)
        {
            if (!_connection.IsHost) return;
            RaceState.Instance?.SetMode(modeId);
            // A roster that fit before a mode switch might not fit after one, so reseat.
            ReseatOutOfRangePlayers();
            Toast?.Invoke(ObveRa.Localization.Loc.Get("net.toast.mode_changed", ("mode", TalbeRen.Modes.GameModes.Name(modeId))));
        }

        public void SetBoatCount(int n)
        {
            if (!_connection.IsHost) return;
            RaceState.Instance?.SetBoatCount(n);
            ReseatOutOfRangePlayers(); // a team index may no longer exist after the switch
        }

        public void SetLapCount(int n)
        {
            if (_connection.IsHost) RaceState.Instance?.SetLapCount(n);
        }

        /// <summary>Players on a team index that no longer exists are sent back to
        /// unassigned — they can re-pick and READY again, and start won't be blocked by a
        /// phantom team.</summary>
        private void ReseatOutOfRangePlayers()
        {
            if (!_connection.IsHost) return;
            int teams = TeamCount;
            var pirates = PiratePlayer.Active;
            for (int i = 0; i < pirates.Count; i++)
                if (pirates[i] != null && pirates[i].TeamId >= teams) pirates[i].SetTeam(-1);
        }

        // ---------- Player commands ----------

        public void RequestTeam(int team)
        {
            var pirate = _connection.LocalPirate;
            if (pirate == null) return;

            if (_connection.IsHost)
            {
                // The host applies its own pick directly; clients ask through an RPC and the host
                // decides.
                HostAssignTeam(pirate.ClientId, team, respectCapacity: true);
            }
            else
            {
                pirate.RpcRequestTeam(team);
            }
        }

        /// <summary>Host authority for team changes (own pick or a player sent back to the pool).</summary>
        public void HostAssignTeam(int clientId, int team, bool respectCapacity = false)
        {
            if (!_connection.IsHost) return;
            var rs = RaceState.Instance;
            // Team changes are accepted only while the race state is in the lobby.
            if (rs == null || !rs.InLobby) return;

            int teams = rs.TeamCount;
            // -1 is allowed and means unassigned.
            if (team < -1 || team >= teams) return;
            if (!PiratePlayer.TryGet(clientId, out var pirate)) return;
            // Picking the current team is a no-op and raises no Changed.
            if (pirate.TeamId == team) return;

            // The capacity check is skipped for -1 and when respectCapacity is false.
            if (respectCapacity && team >= 0 && PlayersInTeam(team) >= TeamCapacity)
            {
                // Only the local owner sees the "team full" toast.
                if (pirate.IsOwner) Toast?.Invoke(ObveRa.Localization.Loc.Get("net.toast.team_full"));
                return;
            }

            pirate.SetTeam(team);
            Changed?.Invoke();
        }

        public void ToggleReady()
        {
            var pirate = _connection.LocalPirate;
            if (pirate != null) pirate.RpcSetReady(!pirate.IsReady);
        }

        private void HandlePlayerObjectSpawned(PiratePlayer pirate, bool isReconnectMidRace)
        {
            var rs = RaceState.Instance;
            // Reset first, so a player who finds no free team stays unassigned.
            pirate.TeamId = -1;

            int teams = rs != null ? rs.TeamCount : 2;
            int capacity = TeamCapacity;
            // Seats the player on the lowest-indexed team with room. Example: team 0 is full, so
            // the player goes to team 1.
            for (int t = 0; t < teams; t++)
            {
                if (PlayersInTeam(t) < capacity)
                {
                    pirate.TeamId = t;
                    return;
                }
            }
            // Lobby full: stays unassigned.
        }

        /// <summary>
        /// A PiratePlayer's replicated snapshot, captured as a struct.
        /// </summary>
        public struct PlayerSlot
        {
            public int ClientId;
            public int TeamId;
            public bool IsLocal;
            public bool IsReady;
        }
    }
}
