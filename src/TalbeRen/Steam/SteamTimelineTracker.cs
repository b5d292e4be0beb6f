/*
 * Drives the Steam timeline from the launcher's connection states and Futbol goals. Initialize
 * sets the menu mode and, when a ConnectionSystem exists, subscribes to its state changes and to
 * the static goal event; Shutdown unsubscribes and always ends the phase. Entering Racing opens a
 * phase tagged with the current mode's name, Finished records a win or loss event and closes it,
 * and goals add events only while a phase is open. The mode id is cached at match start so the
 * finish event can name the same mode.
 */
using Cysharp.Threading.Tasks;
using ObveRa.Core;
using ObveRa.Platforms.Steam;
using ObveRa.Utils;
using TalbeRen.Modes;
using TalbeRen.Networking;
using TalbeRen.Systems;
using UnityEngine;

namespace TalbeRen.Steam
{
    /// <summary>
    /// Publishes the Steam game timeline from this game's flow — the kit's
    /// <see cref="SteamTimelineSystem"/> knows nothing about matches, this class maps the launcher's
    /// states (<see cref="LauncherState"/>) and Futbol goals (<see cref="FutbolRules.GoalScored"/>)
    /// onto timeline modes, phases and events.
    /// </summary>
    [RequireSystem(typeof(SteamTimelineSystem))]
    [RequireSystem(typeof(ConnectionSystem), Optional = true)]
    public sealed class SteamTimelineTracker : IGameSystem, IShutdownSystem
    {
        public string SystemId => "SteamTimelineTracker";

        /// <summary>
        /// Event priorities: a win outranks a scored goal, which in turn outranks losses, conceded
        /// goals and the mode attribute.
        /// </summary>
        private const uint WinPriority = 1000;

        private const uint GoalPriority = 500;

        private const uint MinorPriority = 100;

        private readonly SteamTimelineSystem _timeline;

        private readonly ConnectionSystem _connection;

        /// <summary>
        /// Set only after both subscriptions are made, so Shutdown unsubscribes exactly when
        /// Initialize subscribed.
        /// </summary>
        private bool _subscribed;

        public SteamTimelineTracker(SteamTimelineSystem timeline, ConnectionSystem connection)
        {
            _timeline = timeline;
            _connection = connection;
        }

        /// <summary>
        /// Mode id of the current or last match, -1 when unknown; ModeName returns null for it.
        /// </summary>
        private int _mode = -1;

        public UniTask Initialize()
        {
            // With no usable timeline nothing is subscribed, so no state change or goal ever
            // reaches this tracker.
            if (!_timeline.IsAvailable)
            {
                return UniTask.CompletedTask;
            }

            _timeline.SetMode(SteamTimelineMode.Menus);
            // The connection is an optional dependency; without it the tracker stays in menu mode
            // for the whole session.
            if (_connection == null)
            {
                GameLogger.Warning(
                    "No ConnectionSystem — matches will not be marked on the Steam timeline.", SystemId);
                return UniTask.CompletedTask;
            }

            // OnStateChanged and OnGoalScored read _connection, which is non-null from here on.
            _connection.StateChanged += OnStateChanged;
            FutbolRules.GoalScored += OnGoalScored;
            _subscribed = true;
            return UniTask.CompletedTask;
        }

        public UniTask Shutdown()
        {
            if (_subscribed)
            {
                _connection.StateChanged -= OnStateChanged;
                FutbolRules.GoalScored -= OnGoalScored;
                _subscribed = false;
            }

            // Never strand "in this match" on Steam's overlay after the game process is gone.
            _timeline.EndPhase();
            return UniTask.CompletedTask;
        }

        private void OnStateChanged(LauncherState previous, LauncherState next)
        {
            // States not listed here leave the timeline as it is.
            switch (next)
            {
                case LauncherState.Menu:
                    // Back from a round (or first boot): the overlay must stop saying "in a match".
                    _timeline.EndPhase();
                    _timeline.SetMode(SteamTimelineMode.Menus);
                    break;
                case LauncherState.Connecting:
                    // Connecting changes only the mode and does not end an open phase.
                    _timeline.SetMode(SteamTimelineMode.LoadingScreen);
                    break;
                case LauncherState.Lobby:
                    // Closing the phase before staging keeps a match phase from running on into
                    // the lobby.
                    _timeline.EndPhase();
                    _timeline.SetMode(SteamTimelineMode.Staging);
                    break;
                case LauncherState.Racing:
                    BeginMatch();
                    break;
                case LauncherState.Finished:
                    FinishMatch();
                    break;
            }
        }

        private void BeginMatch()
        {
            _timeline.SetMode(SteamTimelineMode.Playing);
            _timeline.StartPhase(null);
            var race = RaceState.Instance;
            // Without a RaceState the mode stays -1 and the phase gets no mode tag or attribute.
            _mode = race != null ? race.ModeId : -1;
            string modeText = ModeName(_mode);
            if (modeText != null)
            {
                string group = Text("steam.timeline.group.mode", "Mode");
                _timeline.AddPhaseTag(modeText, "steam_flag", group, 0);
                _timeline.SetPhaseAttribute(group, modeText, MinorPriority);
            }
        }

        private void FinishMatch()
        {
            _timeline.SetMode(SteamTimelineMode.Staging);
            // With no open phase, such as a finish with no Racing state before it, only the mode
            // changes and no result is recorded.
            if (!_timeline.IsInPhase)
            {
                return;
            }

            var race = RaceState.Instance;
            var pirate = _connection.LocalPirate;
            // A result is recorded only when there is a race, a local pirate and a decided winner;
            // for example WinnerTeam 2 with TeamId 1 counts as a win, and with TeamId 0 as a loss.
            if (race != null && pirate != null && race.WinnerTeam > 0)
            {
                // WinnerTeam is 1-based (0 = no winner yet), TeamId 0-based.
                bool won = race.WinnerTeam - 1 == pirate.TeamId;
                string line = won ? Text("steam.timeline.win", "Victory!") : Text("steam.timeline.loss", "Defeat");
                if (won)
                {
                    // Wins get the trophy icon, the top priority and a featured clip; losses get a
                    // minor flag event with no clip.
                    _timeline.AddEvent(line, ModeName(_mode), "steam_trophy", WinPriority, 0f,
                        SteamTimelineClip.Featured);
                }
                else
                {
                    _timeline.AddEvent(line, ModeName(_mode), "steam_flag", MinorPriority, 0f, SteamTimelineClip.None);
                }

                _timeline.SetPhaseAttribute(Text("steam.timeline.group.result", "Result"), line, WinPriority);
            }

            // The phase is closed whether or not a result was recorded.
            _timeline.EndPhase();
        }

        /// <summary>Futbol goals, for or against the local pirate's team.</summary>
        private void OnGoalScored(int scoringTeam, Vector3 position)
        {
            // Goals outside an open match phase are ignored.
            if (!_timeline.IsInPhase)
            {
                return;
            }

            var local = _connection.LocalPirate;
            if (local == null)
            {
                return;
            }

            // scoringTeam is compared directly with the local pirate's TeamId, so a goal by any
            // other team counts as conceded.
            if (local.TeamId == scoringTeam)
            {
                _timeline.AddEvent(Text("steam.timeline.goal", "Goal!"), null, "steam_starburst",
                    GoalPriority, 0f, SteamTimelineClip.Standard);
            }
            else
            {
                _timeline.AddEvent(Text("steam.timeline.conceded", "Goal conceded"), null, "steam_x",
                    MinorPriority, 0f, SteamTimelineClip.None);
            }
        }

        /// <summary>
        /// Maps the three known mode ids to localized names; any other id, including -1, gives null
        /// so callers can skip the mode text.
        /// </summary>
        private static string ModeName(int modeId)
        {
            switch (modeId)
            {
                case 0:
                    return Text("lobby.mode.parkur", "Course");
                case 1:
                    return Text("lobby.mode.yaris", "Race");
                case 2:
                    return Text("lobby.mode.fartball", "Fartball");
                default:
                    return null;
            }
        }

        /// <summary>Localized text for <paramref name="key"/>, or the English fallback when the key is missing.</summary>
        private static string Text(string key, string english)
        {
            // Loc.Get is called only after Loc.Has confirms the key; otherwise the English text
            // passed by the caller is returned.
            return ObveRa.Localization.Loc.Has(key)
                ? ObveRa.Localization.Loc.Get(key)
                : english;
        }
    }
}
