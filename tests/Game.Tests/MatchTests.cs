using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using ObveRa.Localization;
using ObveRa.TalbeRen;
using Servers;
using TalbeRen.Boats;
using TalbeRen.Modes;
using TalbeRen.Networking;
using TalbeRen.Players;
using TalbeRen.Systems;
using TalbeRen.Track;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Host = Example.Program;
using Object = UnityEngine.Object;

namespace Game.Tests
{
    public class MatchTests : EngineTest
    {
        public override void Dispose()
        {
            // Without these resets, a later test would boot straight into a race or onto a course
            // chosen by an earlier one.
            StudyLocalMode.AutoStart = false;
            // The chained assignment sets Variant to 0 and then SelectedMode to that same 0.
            StudyGameModes.SelectedMode = StudyModeCourses.Variant = 0;
            base.Dispose();
        }

        [Fact]
        public void A_local_match_builds_the_race_seats_the_player_on_a_boat_and_leaving_returns_to_the_menu()
        {
            // The host's switch: the boot hands over to the local driver instead of the menu.
            StudyLocalMode.AutoStart = true;
            StandInPlayer.Boot(Assembly.Load("Game"));
            // A positive countdown means the race scene, track and boats exist, while movement is
            // still locked.
            StepUntil(() => RaceState.Instance && RaceState.Instance.CountdownRemaining > 0f, 1200);

            var connection = CoreSystemHandler.Instance.GetSystem<ConnectionSystem>();
            Assert.True(connection.IsHost);
            Assert.Equal("PuffTest", SceneManager.GetActiveScene().name);
            Assert.True(RaceTrack.Instance.CheckpointCount > 0);
            Assert.NotNull(connection.LocalBoat);
            // Seat index 0 means the local pirate took the first seat on its boat.
            Assert.Equal(0, connection.LocalPirate.BoatIndex);
            Assert.False(RaceState.Instance.CanMove);

            StepUntil(() => RaceState.Instance.RaceRunning, 600);
            Assert.Equal(LauncherState.Racing, connection.State);

            // The pause key opens the pause page; its leave button, once confirmed, ends the session.
            Press("escape");
            // The first Leave click opens a confirmation. The step lets it build, and the second
            // Leave confirms it.
            Assert.True(Host.Click("Leave"));
            StandInPlayer.Step();
            Assert.True(Host.Click("Leave"));
            // Confirming ends the session, loads the menu scene and destroys the race state.
            StepUntil(() => SceneManager.GetActiveScene().name == "MenuScene" && StudyFrontEnd.Instance != null);
            Assert.False(connection.IsSessionRunning);
            Assert.Null(RaceState.Instance);
        }

        [Fact]
        public void The_arrow_keys_walk_the_pause_page_and_enter_on_leave_asks_first()
        {
            using var servers = new StandInServers(StudyContentUpdates.Settings.api, "http" + StudyServiceEndpoints.Rooms.Substring(2));
            StudyFrontEnd menu = StartAsGuest();
            Click(Labelled(menu, "JOGAR"));
            StepFor(() => Shows(menu, "INICIAR PARTIDA"));
            Click(Labelled(menu, "INICIAR PARTIDA"));
            // The guest flow waits for CanMove, past the countdown, before opening the pause page.
            StepUntil(() => RaceState.Instance && RaceState.Instance.CanMove, 1200);

            // The page opens on Continue; down and up move along its buttons to Leave, whose confirmation opens on Cancel.
            Press("escape");
            // The page opens with Continue selected, so one down moves to Settings.
            Press("down");
            Assert.Equal("Settings", EventSystem.current.currentSelectedGameObject.name);
            Press("up");
            Assert.Equal("Continue", EventSystem.current.currentSelectedGameObject.name);
            // From Continue, two downs pass Settings and reach Leave. Enter then opens the leave
            // confirmation with Cancel selected.
            Press("down");
            Press("down");
            Press("enter");
            Assert.Contains("Leave Race\nDo you want to leave the race?\n[Leave]\n[Cancel]\n", Host.Screen());
            // Enter on the selected Cancel closes the confirmation and puts the selection back on
            // Leave, with the session still running.
            Press("enter");
            Assert.Equal("Leave", EventSystem.current.currentSelectedGameObject.name);
            Assert.True(CoreSystemHandler.Instance.GetSystem<ConnectionSystem>().IsSessionRunning);
        }

        [Fact]
        public void A_rumble_decided_by_its_rules_shows_the_result_and_its_button_returns_to_the_menu_with_a_new_room()
        {
            using var servers = new StandInServers(StudyContentUpdates.Settings.api, "http" + StudyServiceEndpoints.Rooms.Substring(2));
            StudyFrontEnd menu = StartAsGuest();
            // Mode 3 is picked before JOGAR, so the match that starts is the one RaftRumbleRules
            // decides.
            menu.SelectMode(3);
            Click(Labelled(menu, "JOGAR"));
            StepFor(() => Shows(menu, "INICIAR PARTIDA"));
            // Kept so the end of the test can check that the room opened after the match is a new
            // one.
            string room = menu.FriendsRoomCode;
            Click(Labelled(menu, "INICIAR PARTIDA"));
            StepFor(() => StudyOnlineLink.Active);
            StepUntil(() => RaceState.Instance && RaceState.Instance.CanMove, 1200);

            // The rules knock the player's boat out first: the match goes on, the player is out.
            var rules = RaftRumbleRules.Instance;
            NetworkBoat mine = CoreSystemHandler.Instance.GetSystem<ConnectionSystem>().LocalBoat;
            // 1000 damage with DeathCause.Void knocks the player's boat out. The next frame shows
            // the elimination screen while the match has no winner yet.
            rules.Damage(mine, 1000, DeathCause.Void);
            StandInPlayer.Step();
            var result = Object.FindFirstObjectByType<StudyEliminationScreen>();
            Assert.True(Shows(result, "VOCÊ FOI ELIMINADO"));
            Assert.False(RaceState.Instance.HasWinner);

            // Then every team but one: the last team afloat wins.
            int last = NetworkBoat.All.First(b => b.OwnerTeam != mine.OwnerTeam).OwnerTeam;
            foreach (NetworkBoat boat in NetworkBoat.All.ToList()) if (boat.OwnerTeam != last) rules.Damage(boat, 1000, DeathCause.Void);
            StepUntil(() => RaceState.Instance.HasWinner);
            StandInPlayer.Step();
            // The expected title is built from the winning team's color name in upper case.
            Assert.True(Shows(result, "EQUIPE " + StudyArenaTeamColors.Names[last].ToUpper() + " VENCEU!"));
            Assert.True(Shows(result, "Sua equipe perdeu. Fica para a próxima!"));

            // Its button leaves the session; the menu comes back and JOGAR opens a new room.
            Click(Labelled(result, "VOLTAR AO MENU"));
            StepUntil(() => SceneManager.GetActiveScene().name == "MenuScene" && StudyFrontEnd.Visible);
            Click(Labelled(menu, "JOGAR"));
            // A new room differs from the one saved before the match, and it must be ready to
            // start.
            StepFor(() => menu.FriendsCanStart && menu.FriendsRoomCode != room);
        }

        [Fact]
        public void The_main_camera_looks_down_at_the_local_boat_and_follows_it_when_it_moves()
        {
            StudyLocalMode.AutoStart = true;
            StandInPlayer.Boot(Assembly.Load("Game"));
            StepUntil(() => RaceState.Instance && RaceState.Instance.CountdownRemaining > 0f, 1200);
            NetworkBoat boat = CoreSystemHandler.Instance.GetSystem<ConnectionSystem>().LocalBoat;
            // Passes when the camera is more than 3 m above the boat, 5 to 20 m from it
            // horizontally, and looking within 10 degrees of it. For example, a camera at (0, 8,
            // -10) with the boat at the origin gives toBoat (0, -8, 10): y is -8 and the
            // horizontal distance is 10.
            bool BehindAndAbove()
            {
                Transform view = Camera.main.transform;
                Vector3 toBoat = boat.transform.position - view.position;
                float across = new Vector2(toBoat.x, toBoat.z).magnitude;
                return toBoat.y < -3f && across > 5f && across < 20f && Vector3.Angle(view.forward, toBoat) < 10f;
            }
            StepUntil(BehindAndAbove, 120);

            // Moving the boat 30 m in x and 40 m in z (50 m flat) means the camera must be back in
            // place within two steps, so it follows the boat instead of sliding after it.
            boat.RespawnAt(boat.transform.position + new Vector3(30f, 0f, 40f), Quaternion.identity, 0f, DeathCause.None);
            StepUntil(BehindAndAbove, 2);
        }

        [Fact]
        public void The_local_pirate_gasses_its_boat_while_the_gas_key_is_held()
        {
            StudyLocalMode.AutoStart = true;
            StandInPlayer.Boot(Assembly.Load("Game"));
            StepUntil(() => RaceState.Instance && RaceState.Instance.RaceRunning, 1800);
            var connection = CoreSystemHandler.Instance.GetSystem<ConnectionSystem>();
            var gas = connection.LocalPirate.Gas;
            // Energy is read before gassing so a drop proves gas was actually spent.
            float full = gas.GasEnergy;

            // The owner's input reaches Simulate as created data, so the server keeps it and the boat applies it.
            StandInInput.PressKey("space");
            // Both conditions are needed: the pirate reports gassing, and energy falls below the
            // level read before the key went down.
            StepUntil(() => gas.IsGassing && gas.GasEnergy < full, 120);

            // Leaving ends the session so the test finishes back in the menu scene.
            connection.Leave();
            StepUntil(() => SceneManager.GetActiveScene().name == "MenuScene");
        }

        [Fact]
        public void The_hud_options_overlay_sets_an_option_and_holds_the_boat_while_open()
        {
            StudyLocalMode.AutoStart = true;
            StandInPlayer.Boot(Assembly.Load("Game"));
            StepUntil(() => RaceState.Instance && RaceState.Instance.RaceRunning, 1800);
            var input = CoreSystemHandler.Instance.GetSystem<PlayerInputSystem>();
            StandInInput.PressKey("space");
            // The held space key is first seen as local gas before the overlay opens.
            StepUntil(() => input.LocalGasHeld);
            Assert.True(Host.Click("Options"));
            Assert.True(StudySettingsMenu.IsOpen);
            // While the options overlay is open, gas reads as released even though space is still
            // held, which keeps the boat from moving.
            StepUntil(() => !input.LocalGasHeld);
            Assert.True(Host.Click("60 FPS"));
            // The 60 FPS option is both saved under its key and applied to the target frame rate.
            // Restoring graphics then puts the frame rate back to DefaultFps.
            Assert.Equal(60, PlayerPrefs.GetInt("Study.Options.Fps"));
            Assert.Equal(60, Application.targetFrameRate);
            Assert.True(Host.Click("RESTAURAR GRÁFICOS"));
            Assert.Equal(StudyGameOptions.DefaultFps, Application.targetFrameRate);

            Assert.True(Host.Click("FECHAR"));
            StandInPlayer.Step();
            Assert.False(StudySettingsMenu.IsOpen);
            // Closing the overlay lets the still-held key count as gas again. The key is released
            // afterwards so it does not stay pressed.
            StepUntil(() => input.LocalGasHeld);
            StandInInput.ReleaseKey("space");
        }

        [Fact]
        public void On_a_phone_the_joystick_and_the_gas_button_drive_the_local_pirate()
        {
            // The platform variable makes the player run as a phone so the mobile controls are
            // built. The finally block clears it whatever the outcome.
            System.Environment.SetEnvironmentVariable("PROGRAM_PLATFORM", "Android");
            try
            {
                StudyLocalMode.AutoStart = true;
                StandInPlayer.Boot(Assembly.Load("Game"));
                StepUntil(() => RaceState.Instance && RaceState.Instance.RaceRunning, 1800);
                var pirate = CoreSystemHandler.Instance.GetSystem<ConnectionSystem>().LocalPirate;
                var hud = Object.FindFirstObjectByType<StudyMobileControls>();
                // The label text sits on a child of the control, so its parent is the object that
                // receives the pointer events.
                GameObject Control(string label) => hud.GetComponentsInChildren<TMP_Text>().Single(t => t.text == label).transform.parent.gameObject;

                // A finger holds the gas button while another pushes the joystick to the right.
                ExecuteEvents.Execute(Control("GÁS"), new PointerEventData(EventSystem.current), ExecuteEvents.pointerDownHandler);
                // The stick finger gets its own pointerId so its press and drag are not mixed up
                // with the gas finger.
                var stick = new PointerEventData(EventSystem.current) { pointerId = 1 };
                ExecuteEvents.Execute(Control("DIREÇÃO"), stick, ExecuteEvents.pointerDownHandler);
                // The drag moves to x 120, a push to the right. The test expects that to show up
                // as a negative CircularMovement.
                stick.position = new Vector2(120, 0);
                ExecuteEvents.Execute(Control("DIREÇÃO"), stick, ExecuteEvents.dragHandler);
                PirateInput input = default;
                // Reads the input as the server holds it, so the check covers the trip from the
                // touch controls to the server.
                StepUntil(() => pirate.TryGetServerInput(out input) && input.NormalGas && pirate.Gas.IsGassing, 120);
                Assert.True(input.CircularMovement < 0f);

                ExecuteEvents.Execute(Control("GÁS"), new PointerEventData(EventSystem.current), ExecuteEvents.pointerUpHandler);
                // Lifting the gas finger must clear NormalGas in the server's copy of the input.
                StepUntil(() => pirate.TryGetServerInput(out input) && !input.NormalGas, 120);
            }
            finally { System.Environment.SetEnvironmentVariable("PROGRAM_PLATFORM", null); }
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
            // The profile index 2 reaches the pirate as the network skin id that HumanNetworkSkin
            // gives for index 2, within 60 steps.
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

            // Mode 1 with variant 2 yields map 6. Its four checkpoints are one more than the three
            // validation gates checked at indices 1 to 3.
            Assert.Equal(6, RaceState.Instance.MapId);
            Assert.Equal(4, RaceTrack.Instance.CheckpointCount);
            for (int gate = 1; gate <= 3; gate++)
                Assert.Equal("Deserto - validacao " + gate, RaceTrack.Instance.GetCheckpoint(gate).name);
            var hud = Object.FindFirstObjectByType<StudyTimedRaceHud>();
            // The timed HUD's label must start with zero of three gates passed within 10 steps of
            // the race running.
            StepUntil(() => hud.Label.StartsWith("Validacao 0/3"), 10);
        }

        [Fact]
        public void A_boat_crossing_the_gust_of_the_river_race_is_pushed_along_the_gust()
        {
            // The competition mode's fourth course, map 7, where the builder places a gust over the course at y 2.
            StudyGameModes.SelectedMode = 1;
            StudyModeCourses.Variant = 3;
            StudyLocalMode.AutoStart = true;
            StandInPlayer.Boot(Assembly.Load("Game"));
            StepUntil(() => RaceState.Instance && RaceState.Instance.CanMove, 1800);

            var gust = Object.FindObjectsByType<TalbeRen.Obstacles.GustZone>(FindObjectsSortMode.None).Single(g => g.name == "Gust");
            NetworkBoat boat = CoreSystemHandler.Instance.GetSystem<ConnectionSystem>().LocalBoat;
            // On the water 6 m short of the gust, heading through it at 6 m/s.
            Vector3 start = gust.transform.position - Vector3.forward * 6f;
            // The height is copied from the boat so the teleport keeps it at its current water
            // level.
            start.y = boat.transform.position.y;
            boat.Teleport(start, Quaternion.identity);
            boat.Rigidbody.linearVelocity = Vector3.forward * 6f;
            // The displacement is projected onto gust.WorldDirection, so only movement along the
            // gust counts toward the 2 m.
            StepUntil(() => Vector3.Dot(boat.transform.position - start, gust.WorldDirection) > 2f, 120);
        }

        [Fact]
        public void A_friend_joins_the_hosts_room_by_code_and_plays_its_race_from_another_process()
        {
            using var servers = new StandInServers(StudyContentUpdates.Settings.api, "http" + StudyServiceEndpoints.Rooms.Substring(2));
            // The host opens its room and reads out its code.
            using var host = new OtherPlayer(Path.Combine(DataDir, "host"));
            host.Look(@"\[(JOGAR COMO CONVIDADO)\]");
            host.Send("click JOGAR COMO CONVIDADO");
            host.Look(@"\[(JOGAR)\]");
            host.Send("click JOGAR");
            // The pattern captures the six uppercase letters or digits printed on the line after
            // the room-code heading.
            string code = host.Look(@"CÓDIGO DA SALA\n([A-Z0-9]{6})\n");

            StandInPlayer.Paced = true;
            StudyFrontEnd menu = StartAsGuest();

            // The guest's own room page, then the code of the host's room.
            Click(menu, "JOGAR");
            // Waits for this player's own room to get a code before switching to joining by code.
            StepFor(() => menu.FriendsRoomCode != "", 10);
            Click(menu, "ENTRAR COM CÓDIGO");
            menu.GetComponentsInChildren<TMP_InputField>().First(f => f.name == "Codigo para entrar").text = code;
            Click(menu, "ENTRAR NA SALA");
            StepFor(() => menu.FriendsMemberCount == 2, 10, () => menu.PreparationJoinMessage);
            host.Send("click INICIAR PARTIDA");

            // The host's match reaches this process: the race scene, the boats, this player's pirate on its seat.
            StepFor(() => RaceState.Instance && RaceState.Instance.RaceRunning && PiratePlayer.Local, 60);
            var connection = CoreSystemHandler.Instance.GetSystem<ConnectionSystem>();
            PiratePlayer pirate = PiratePlayer.Local;
            Assert.False(connection.IsHost);
            Assert.Equal("PuffTest", SceneManager.GetActiveScene().name);
            // An owned pirate that is not server-initialized is a client's pirate, which confirms
            // this process joined rather than hosts.
            Assert.True(pirate.IsOwner && !pirate.IsServerInitialized);
            // Players with a ClientId of 0 or more are counted; two means the host and this guest.
            Assert.Equal(2, PiratePlayer.Active.Count(p => p.ClientId >= 0));
            Assert.NotEmpty(NetworkBoat.All);
            Assert.NotNull(connection.LocalBoat);
            // The menu's canvas is hidden while the race runs.
            Assert.False(menu.GetComponentInChildren<Canvas>().enabled);
            // The name this player sent the host comes back on its pirate.
            StepFor(() => pirate.PlayerName == StudyFrontEnd.PlayerName, 10);

            // This player's input turns its seat on the host; the host's angle comes back.
            float angle = pirate.AttachmentAngle;
            StandInInput.PressKey("d");
            // DeltaAngle measures the shortest turn, so a change from 355 to 5 degrees counts as
            // 10 and not 350.
            StepFor(() => Mathf.Abs(Mathf.DeltaAngle(angle, pirate.AttachmentAngle)) > 10f, 10);
            StandInInput.ReleaseKey("d");

            // Both read the same race clock.
            host.Send("screen");
            string hostClock = null;
            // Lazily skips lines after the "== HUD" heading up to the first mm:ss.ff clock line.
            // ParseExact needs the escaped colon and dot in its format.
            StepFor(() => (hostClock = host.Find(@"== HUD\n(?:.*\n)*?(\d\d:\d\d\.\d\d)\n")) != null, 10);
            float guestSeconds = RaceState.Instance.RunElapsedSeconds;
            TimeSpan hostTime = TimeSpan.ParseExact(hostClock, @"mm\:ss\.ff", null);
            // The two clocks are read at slightly different moments, so they must only agree
            // within one second.
            Assert.InRange(guestSeconds - (float)hostTime.TotalSeconds, -1f, 1f);

            // Leaving takes this player back to its menu, with no word that the host left; the host is told it is gone.
            var toasts = new List<string>();
            // Collects every toast shown while leaving, so the test can check the host-left
            // message was not among them.
            connection.Toast += toasts.Add;
            connection.Leave();
            StepFor(() => SceneManager.GetActiveScene().name == "MenuScene", 10);
            Assert.DoesNotContain(Loc.Get("net.error.host_left"), toasts);
            // Each element holds a newline, so WriteLine sends "screen" and "wait 0.5" as two
            // lines. Eight of them give the host about four seconds of screen prints to show the
            // notification.
            host.Send(Enumerable.Repeat("screen\nwait 0.5", 8).ToArray());
            // The host's notification stack must name this player as having lost connection.
            StepFor(() => host.Find(@"== NotificationStackView\n(\w+) lost connection\.") == StudyFrontEnd.PlayerName, 10);
        }

        /// <summary>Another player: the example program in a process of its own, driven on its standard input.</summary>
        sealed class OtherPlayer : IDisposable
        {
            /// <summary>
            /// Started once in the constructor and ended in Dispose.
            /// </summary>
            readonly Process process;
            /// <summary>
            /// Every line the program printed, appended from the output event and read by Find,
            /// both under a lock on this builder.
            /// </summary>
            readonly StringBuilder output = new StringBuilder();

            public OtherPlayer(string dataDir)
            {
                // Runs Example.dll with dotnet from the test's base directory, with stdin and
                // stdout redirected so the test can type commands and read the screen.
                var start = new ProcessStartInfo("dotnet", "Example.dll")
                {
                    WorkingDirectory = AppContext.BaseDirectory,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                };
                // PROGRAM_DATA_DIR points the second program at its own data directory.
                start.Environment["PROGRAM_DATA_DIR"] = dataDir;
                process = Process.Start(start);
                // The output event fires on another thread while Find reads the builder, hence the
                // lock. Each line gets its own newline so the multi-line patterns can match.
                process.OutputDataReceived += (_, line) => { lock (output) output.Append(line.Data).Append('\n'); };
                process.BeginOutputReadLine();
            }

            public void Send(params string[] lines)
            {
                foreach (string line in lines) process.StandardInput.WriteLine(line);
            }

            /// <summary>Looks at the program's screen every half second until the pattern shows; its first group.</summary>
            public string Look(string pattern)
            {
                var clock = Stopwatch.StartNew();
                string found;
                // Checks for a match before the first "screen" command, so text already printed
                // returns at once. After 30 seconds it gives up.
                while ((found = Find(pattern)) == null && clock.Elapsed < TimeSpan.FromSeconds(30))
                {
                    Send("screen");
                    System.Threading.Thread.Sleep(500);
                }
                // Fails the test with the pattern in the message instead of returning null to the
                // caller.
                Assert.True(found != null, "the other player's screen never showed " + pattern);
                return found;
            }

            /// <summary>The last match of the pattern's first group in what the program printed, or null.</summary>
            public string Find(string pattern)
            {
                lock (output)
                {
                    MatchCollection found = Regex.Matches(output.ToString(), pattern);
                    // The last match is taken so the newest screen wins over older prints. Only
                    // group 1 is returned.
                    return found.Count > 0 ? found[found.Count - 1].Groups[1].Value : null;
                }
            }

            public void Dispose()
            {
                Send("quit");
                // Asks the program to quit, then kills it and its child processes if it has not
                // exited within 5 seconds.
                if (!process.WaitForExit(5000)) process.Kill(true);
                process.Dispose();
            }
        }
    }
}
