/*
 * Boots the game and checks the audio manager's sources. One test checks that a menu button click
 * starts the SFX source once the library is preloaded. The other checks that the music follows the
 * game state: menu music first, then gameplay music at the volume the settings apply, and a sound
 * effect with no music once the race finishes. Sources are found by the object name
 * "AudioManager_" plus a role, so both tests depend on those names.
 */
using System.Linq;
using System.Reflection;
using ObveRa.Audio;
using ObveRa.TalbeRen;
using TalbeRen.Networking;
using TalbeRen.Settings;
using TalbeRen.Systems;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace Game.Tests
{
    public class AudioTests : EngineTest
    {
        /// <summary>
        /// Single throws when no source or more than one source has the name, so a test fails
        /// outright if the manager names its sources differently or creates them twice.
        /// </summary>
        static AudioSource Source(string name) =>
            Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Single(s => s.name == "AudioManager_" + name);

        // The music source that is playing at this volume while the other one is silent.
        static bool MusicAt(float volume) =>
            new[] { Source("Music_A"), Source("Music_B") }.Count(s => s.isPlaying) == 1
            && new[] { Source("Music_A"), Source("Music_B") }.Any(s => s.isPlaying && Mathf.Abs(s.volume - volume) < 0.001f);

        [Fact]
        public void A_menu_button_click_plays_the_library_click()
        {
            StandInPlayer.Boot(Assembly.Load("Game"));
            // An active, enabled feedback component means the menu is built and its buttons can
            // take a click.
            StepUntil(() => Object.FindObjectsByType<StudyMenuButtonFeedback>(FindObjectsSortMode.None).Any(f => f.isActiveAndEnabled), 1200);
            // The library is preloaded before the click. The silent SFX source after that shows
            // that boot and preload left it idle, so a playing source later comes from the click.
            Await(AudioManager.PreloadLibraryAsync());
            Assert.False(Source("SFX").isPlaying);

            var button = Object.FindObjectsByType<StudyMenuButtonFeedback>(FindObjectsSortMode.None).First(f => f.isActiveAndEnabled);
            // Sends the click through the event system straight to the button's object, so it
            // reaches the same handlers a real pointer click would.
            ExecuteEvents.Execute(button.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler);
            Assert.True(Source("SFX").isPlaying);
        }

        [Fact]
        public void The_music_follows_the_game_state_from_the_menu_into_a_match_at_the_settings_volume()
        {
            StandInPlayer.Boot(Assembly.Load("Game"));
            StepUntil(() => AudioManager.CurrentMusic != null, 1200);
            AudioLibrary library = AudioManager.Library;
            // Assert.Same compares references, so the current music must be the exact clip object
            // the library returns for the main menu.
            Assert.Same(library.Get(CommonMusic.MainMenu), AudioManager.CurrentMusic);

            // The settings' music slider, as its row applies it.
            GameSettings.MusicVolume = 0.25f;
            GameSettings.ApplyAudio();
            // The expected source volume is slider times master, e.g. a master of 0.8 gives 0.25 ×
            // 0.8 = 0.2.
            float volume = 0.25f * GameSettings.MasterVolume;
            StepUntil(() => MusicAt(volume), 120);

            StudyLocalMode.StartFromMenu();
            // Both conditions are checked together so that switching to gameplay music cannot
            // reset the volume unnoticed.
            StepUntil(() => AudioManager.CurrentMusic == library.Get(CommonMusic.Gameplay) && MusicAt(volume), 1200);

            var connection = CoreSystemHandler.Instance.GetSystem<ConnectionSystem>();
            StepUntil(() => connection.State == LauncherState.Racing, 600);
            Assert.False(Source("SFX").isPlaying);
            // SFX was silent just before, so a playing SFX once the connection reaches Finished
            // comes from the finish, and the music is cleared at that point.
            RaceState.Instance.ReportWinner(0);
            StepUntil(() => connection.State == LauncherState.Finished, 60);
            Assert.True(Source("SFX").isPlaying);
            Assert.Null(AudioManager.CurrentMusic);
        }
    }
}
