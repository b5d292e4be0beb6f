using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using ObveRa.TalbeRen;
using Servers;
using TalbeRen.Boats;
using TalbeRen.Networking;
using TalbeRen.Players;
using TalbeRen.Systems;
using TalbeRen.Track;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using Xunit;
using Object = UnityEngine.Object;

namespace Game.Tests
{
    public class MatchTests : EngineTest
    {
        public override void Dispose()
        {
            StudyLocalMode.AutoStart = false;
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
        public void A_friend_joins_the_hosts_room_by_code_and_plays_its_race_from_another_process()
        {
            using var servers = new StandInServers(StudyContentUpdates.Settings.api, "http" + StudyServiceEndpoints.Rooms.Substring(2));
            using var host = new OtherPlayer(Path.Combine(DataDir, "host"));
            host.Send("wait 2", "click JOGAR COMO CONVIDADO", "wait 2", "click JOGAR", "wait 2", "screen");
            StandInPlayer.Paced = true;
            StandInPlayer.Boot(Assembly.Load("Game"));
            Until(() => StudyFrontEnd.Instance && StudyFrontEnd.Instance.IsLogin, 20);
            StudyFrontEnd menu = StudyFrontEnd.Instance;
            menu.ContinueAsGuest();
            Until(() => !menu.IsLogin, 10);
            string code = null;
            Until(() => (code = host.Find(@"CÓDIGO DA SALA\n([A-Z0-9]{6})\n")) != null, 30);

            // The guest's own room page, then the code of the host's room.
            Click(menu, "JOGAR");
            Until(() => menu.FriendsRoomCode != "", 10);
            Click(menu, "ENTRAR COM CÓDIGO");
            menu.GetComponentsInChildren<TMP_InputField>().First(f => f.name == "Codigo para entrar").text = code;
            Click(menu, "ENTRAR NA SALA");
            Until(() => menu.FriendsMemberCount == 2, 10, () => menu.PreparationJoinMessage);
            host.Send("click INICIAR PARTIDA");

            // The host's match reaches this process: the race scene, the boats, this player's pirate on its seat.
            Until(() => RaceState.Instance && RaceState.Instance.RaceRunning && PiratePlayer.Local, 60);
            var connection = CoreSystemHandler.Instance.GetSystem<ConnectionSystem>();
            PiratePlayer pirate = PiratePlayer.Local;
            Assert.False(connection.IsHost);
            Assert.Equal("PuffTest", SceneManager.GetActiveScene().name);
            Assert.True(pirate.IsOwner && !pirate.IsServerInitialized);
            Assert.Equal(2, PiratePlayer.Active.Count(p => p.ClientId >= 0));
            Assert.NotEmpty(NetworkBoat.All);
            Assert.NotNull(connection.LocalBoat);
            Assert.False(menu.GetComponentInChildren<Canvas>().enabled);

            // This player's input turns its seat on the host; the host's angle comes back.
            float angle = pirate.AttachmentAngle;
            StandInInput.PressKey("d");
            Until(() => Mathf.Abs(Mathf.DeltaAngle(angle, pirate.AttachmentAngle)) > 10f, 10);
            StandInInput.ReleaseKey("d");

            // Both read the same race clock.
            host.Send("screen");
            string hostClock = null;
            Until(() => (hostClock = host.Find(@"== HUD\n(\d\d:\d\d\.\d\d)\n")) != null, 10);
            float guestSeconds = RaceState.Instance.RunElapsedSeconds;
            TimeSpan hostTime = TimeSpan.ParseExact(hostClock, @"mm\:ss\.ff", null);
            Assert.InRange(guestSeconds - (float)hostTime.TotalSeconds, -1f, 1f);
        }

        /// <summary>Runs frames at the real clock until the condition holds.</summary>
        static void Until(Func<bool> done, int seconds, Func<string> why = null)
        {
            var clock = Stopwatch.StartNew();
            while (!done() && clock.Elapsed < TimeSpan.FromSeconds(seconds)) StandInPlayer.Step();
            Assert.True(done(), $"the condition did not hold within {seconds} seconds {why?.Invoke()}");
        }

        static void Click(StudyFrontEnd menu, string label) => menu.GetComponentsInChildren<Button>()
            .First(b => b.GetComponentInChildren<TMP_Text>() is TMP_Text t && t.text == label).onClick.Invoke();

        /// <summary>Another player: the example program in a process of its own, driven on its standard input.</summary>
        sealed class OtherPlayer : IDisposable
        {
            readonly Process process;
            readonly StringBuilder output = new StringBuilder();

            public OtherPlayer(string dataDir)
            {
                var start = new ProcessStartInfo("dotnet", "Example.dll")
                {
                    WorkingDirectory = AppContext.BaseDirectory,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                };
                start.Environment["PROGRAM_DATA_DIR"] = dataDir;
                process = Process.Start(start);
                process.OutputDataReceived += (_, line) => { lock (output) output.Append(line.Data).Append('\n'); };
                process.BeginOutputReadLine();
            }

            public void Send(params string[] lines)
            {
                foreach (string line in lines) process.StandardInput.WriteLine(line);
            }

            /// <summary>The last match of the pattern's first group in what the program printed, or null.</summary>
            public string Find(string pattern)
            {
                lock (output)
                {
                    MatchCollection found = Regex.Matches(output.ToString(), pattern);
                    return found.Count > 0 ? found[found.Count - 1].Groups[1].Value : null;
                }
            }

            public void Dispose()
            {
                Send("quit");
                if (!process.WaitForExit(5000)) process.Kill(true);
                process.Dispose();
            }
        }
    }
}
