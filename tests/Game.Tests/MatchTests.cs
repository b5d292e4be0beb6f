using System.Linq;
using System.Reflection;
using ObveRa.TalbeRen;
using TalbeRen.Networking;
using TalbeRen.Systems;
using TalbeRen.Track;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    public class MatchTests : EngineTest
    {
        public override void Dispose()
        {
            StudyLocalMode.AutoStart = false;
            StudyGameModes.SelectedMode = StudyModeCourses.Variant = 0;
            base.Dispose();
        }

        [Fact]
        public void A_local_match_builds_the_race_seats_the_player_on_a_boat_and_leaving_returns_to_the_menu()
        {
            // The host's switch: the boot hands over to the local driver instead of the menu.
            StudyLocalMode.AutoStart = true;
            StandInPlayer.Boot(Assembly.Load("Game"));
            StepUntil(() => RaceState.Instance && RaceState.Instance.CountdownRemaining > 0f, 1200);

            var connection = CoreSystemHandler.Instance.GetSystem<ConnectionSystem>();
            Assert.True(connection.IsHost);
            Assert.Equal("PuffTest", SceneManager.GetActiveScene().name);
            Assert.True(RaceTrack.Instance.CheckpointCount > 0);
            Assert.NotNull(connection.LocalBoat);
            Assert.Equal(0, connection.LocalPirate.BoatIndex);
            Assert.False(RaceState.Instance.CanMove);

            StepUntil(() => RaceState.Instance.RaceRunning, 600);
            Assert.Equal(LauncherState.Racing, connection.State);

            // The pause key opens the pause page; its leave button ends the session.
            StandInInput.PressKey("escape");
            StandInPlayer.Step();
            StandInInput.ReleaseKey("escape");
            Button leave = Object.FindObjectsByType<Button>(FindObjectsSortMode.None).Single(b => b.name == "Leave");
            Assert.True(leave.gameObject.activeInHierarchy);
            ExecuteEvents.Execute(leave.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler);
            StepUntil(() => SceneManager.GetActiveScene().name == "MenuScene" && StudyFrontEnd.Instance != null);
            Assert.False(connection.IsSessionRunning);
            Assert.Null(RaceState.Instance);
        }

        [Fact]
        public void The_local_pirate_gasses_its_boat_while_the_gas_key_is_held()
        {
            StudyLocalMode.AutoStart = true;
            StandInPlayer.Boot(Assembly.Load("Game"));
            StepUntil(() => RaceState.Instance && RaceState.Instance.RaceRunning, 1800);
            var connection = CoreSystemHandler.Instance.GetSystem<ConnectionSystem>();
            var gas = connection.LocalPirate.Gas;
            float full = gas.GasEnergy;

            // The owner's input reaches Simulate as created data, so the server keeps it and the boat applies it.
            StandInInput.PressKey("space");
            StepUntil(() => gas.IsGassing && gas.GasEnergy < full, 120);

            connection.Leave();
            StepUntil(() => SceneManager.GetActiveScene().name == "MenuScene");
        }

        [Fact]
        public void The_coat_chosen_on_the_profile_page_is_the_local_pirates_coat_in_the_match()
        {
            // The profile page keeps the chosen coat here.
            PlayerPrefs.SetInt("Study.Capybara.Skin", 2);
            StudyLocalMode.AutoStart = true;
            StandInPlayer.Boot(Assembly.Load("Game"));
            StepUntil(() => RaceState.Instance && RaceState.Instance.CountdownRemaining > 0f, 1200);

            var pirate = CoreSystemHandler.Instance.GetSystem<ConnectionSystem>().LocalPirate;
            StepUntil(() => pirate.Cosmetics.SkinId == StudyBotAppearance.HumanNetworkSkin(2), 60);
        }

        [Fact]
        public void A_sprint_on_map_6_shows_its_timed_hud_and_builds_its_three_validation_gates()
        {
            // The competition mode's third course, as the menu's mode and map buttons choose it.
            StudyGameModes.SelectedMode = 1;
            StudyModeCourses.Variant = 2;
            StudyLocalMode.AutoStart = true;
            StandInPlayer.Boot(Assembly.Load("Game"));
            StepUntil(() => RaceState.Instance && RaceState.Instance.RaceRunning, 1800);

            Assert.Equal(6, RaceState.Instance.MapId);
            Assert.Equal(4, RaceTrack.Instance.CheckpointCount);
            for (int gate = 1; gate <= 3; gate++)
                Assert.Equal("Deserto - validacao " + gate, RaceTrack.Instance.GetCheckpoint(gate).name);
            var hud = Object.FindFirstObjectByType<StudyTimedRaceHud>();
            StepUntil(() => hud.Label.StartsWith("Validacao 0/3"), 10);
        }
    }
}
