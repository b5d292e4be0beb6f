using System.Reflection;
using FishNet.Managing;
using FishNet.Object;
using TalbeRen.Boats;
using TalbeRen.Cosmetics;
using TalbeRen.Modes;
using TalbeRen.Networking;
using TalbeRen.Players;
using TalbeRen.Track;
using ObveRa.TalbeRen;
using ObveRa.TalbeRen.UI;
using ObveRa.TalbeRen.UI.Lobby;
using TalbeRen.Systems;
using TMPro;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class TalbeRenRulesTests : EngineTest
    {
        [Fact]
        public void A_player_leaving_shows_a_bad_alert_notification_with_the_players_name()
        {
            StandInPlayer.Boot(Assembly.Load("Game"));
            StepUntil(() => CoreSystemHandler.Instance != null && CoreSystemHandler.Instance.IsInitialized);

            // The leave reason Left is passed along with the player's name.
            CoreSystemHandler.Instance.GetSystem<ConnectionSystem>()
                .ShowPlayerLeftNotice("Ada", ConnectionSystem.PlayerLeaveReason.Left);
            StandInPlayer.Step();

            var item = Object.FindFirstObjectByType<NotificationItem>();
            Assert.NotNull(item);
            var label = item.GetComponentInChildren<TMP_Text>();
            Assert.Contains("Ada", label.text);
            // One argument means a bad alert: the system's bad colour.
            Assert.Equal(new Color(0.93f, 0.33f, 0.33f), label.color);
        }
        /// <summary>A host on the in-memory transport, as the game's solo session runs it.</summary>
        static NetworkManager Host()
        {
            // The transport goes on the object before the NetworkManager, and the server starts
            // before the client, so the client joins that server and the manager reports
            // IsHostStarted.
            var go = new GameObject("NetworkManager");
            go.AddComponent<StudyMemoryTransport>();
            var nm = go.AddComponent<NetworkManager>();
            nm.ServerManager.StartConnection();
            nm.ClientManager.StartConnection();
            StepUntil(() => nm.IsHostStarted);
            return nm;
        }

        static T Spawn<T>(NetworkManager nm, string name) where T : Component
        {
            var go = new GameObject(name);
            // NetworkObject is added before the component and the object is then spawned by the
            // server, so the component runs as a networked object of this host.
            go.AddComponent<NetworkObject>();
            var component = go.AddComponent<T>();
            nm.ServerManager.Spawn(go);
            return component;
        }

        [Fact]
        public void A_goal_scores_for_the_team_and_puts_the_scoring_boat_back_at_its_arena_spawn()
        {
            var nm = Host();
            var race = Spawn<RaceState>(nm, "Race");
            // Mode 2 with the race running; the boat's index 3 selects which arena spawn it
            // returns to.
            race._modeId.Value = 2;
            race._raceRunning.Value = true;
            var rules = Spawn<FutbolRules>(nm, "Rules");
            var boat = Spawn<NetworkBoat>(nm, "Boat");
            boat.BoatIndex = 3;
            boat.transform.position = new Vector3(30f, 1f, 5f);

            rules.ScoreGoal(1, boat);

            Assert.Equal(1, race.TeamScore[1]);
            // The goal moves boat index 3 to ArenaBoatSpawn(3, 4) and leaves it invulnerable and
            // alive.
            Assert.Equal(FbxTracks.ArenaBoatSpawn(3, 4), boat.transform.position);
            Assert.True(boat.IsInvulnerable);
            Assert.False(boat.IsDead);
        }
        [Fact]
        public void A_kill_zone_kills_the_boat_and_respawns_it_above_its_checkpoint()
        {
            var nm = Host();
            var track = new GameObject("Track").AddComponent<RaceTrack>();
            var checkpoint = new GameObject("Checkpoint");
            checkpoint.transform.position = new Vector3(10f, 0f, 20f);
            track.RegisterCheckpoint(0, checkpoint.transform);
            var boat = Spawn<NetworkBoat>(nm, "Boat");
            // The hull collider is what the kill zone receives, with the boat placed at y -8.
            boat.gameObject.AddComponent<Rigidbody>();
            var hull = boat.gameObject.AddComponent<BoxCollider>();
            boat.transform.position = new Vector3(0f, -8f, 0f);
            var zone = new GameObject("Void");
            zone.AddComponent<BoxCollider>().isTrigger = true;
            var kill = zone.AddComponent<RaceZone>();
            kill.Configure(RaceZone.ZoneKind.Kill, 0);

            // What the physics engine sends when the boat falls into the trigger.
            typeof(RaceZone).GetMethod("OnTriggerEnter", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(kill, new object[] { hull });

            Assert.True(boat.IsDead);
            Assert.Equal(DeathCause.Void, boat.DeathReason);
            // A single trigger counts exactly one death.
            Assert.Equal(1, boat.Deaths);
            StepUntil(() => !boat.IsDead);
            // The only checkpoint registered is at (10, 0, 20), and the respawn lands 1.5 m above
            // it, at (10, 1.5, 20).
            Assert.Equal(new Vector3(10f, 1.5f, 20f), boat.transform.position);
        }

        [Fact]
        public void A_team_request_in_the_lobby_moves_the_player_to_that_team()
        {
            StandInPlayer.Boot(Assembly.Load("Game"));
            StepUntil(() => CoreSystemHandler.Instance != null && CoreSystemHandler.Instance.IsInitialized);
            CoreSystemHandler.Instance.GetSystem<ConnectionSystem>().StartSolo();
            // Waits, with the higher limit 1200, until the solo session is in its lobby with a
            // local player on team 0.
            StepUntil(() => RaceState.Instance != null && RaceState.Instance.InLobby && PiratePlayer.Local != null
                            && PiratePlayer.Local.TeamId == 0, 1200);

            PiratePlayer.Local.RpcRequestTeam(1);

            // Checked without stepping: the request takes effect at once on this host.
            Assert.Equal(1, PiratePlayer.Local.TeamId);
            // The previous-character key wraps from the first skin to the last, the ghost.
            StepUntil(() => Object.FindObjectOfType<LobbyPanel>() != null);
            Press("left");
            Assert.Equal(4, CosmeticStore.Equipped(CosmeticSlot.CharacterSkin));
        }
    }
}
