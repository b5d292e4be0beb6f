/*
 * Chooses background music from the connection's launcher state and the active scene, and
 * re-evaluates it on every state change and scene change. Start subscribes to scene changes and
 * binds to the connection system once it is ready. ApplyMusic waits for the music library preload
 * and uses a generation counter to drop calls overtaken by a newer call or by destruction. Racing,
 * or being in the configured gameplay scene, selects gameplay music, Finished fades music out, and
 * other states select menu music at a volume that depends on the state.
 */
using ObveRa.Audio;
using TalbeRen.Networking;
using TalbeRen.Systems;
using Cysharp.Threading.Tasks;
using ObveRa.Core;
using ObveRa.TalbeRen;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TalbeRen.Audio
{
    /// <summary>
    /// Per-scene background music: menu music in the lobby, gameplay music while racing
    /// or as soon as the gameplay scene is active; music stops when the race finishes.
    /// </summary>
    public class MusicController : MonoBehaviour
    {
        /// <summary>Fade in / fade out / crossfade duration (s).</summary>
        [Tooltip("Fade in / fade out / crossfade duration (s).")]
        [SerializeField] private float _fadeDuration = 1f;

        /// <summary>2D sound played once when the race finishes (every peer reaches Finished from the synced race state). Empty = silent.</summary>
        [Tooltip("2D sound played once when the race finishes (every peer reaches Finished from the synced race state). Empty = silent.")]
        [SerializeField] private SoundData _gameFinishedSound;

        /// <summary>
        /// Only the Lobby state uses this value. Connecting plays menu music at full volume, and
        /// other non-gameplay states pass no volume.
        /// </summary>
        [Tooltip("Menu music volume in the lobby, relative to the player's music volume setting.")]
        [SerializeField, Range(0f, 1f)] private float _lobbyVolume = 0.5f;

        /// <summary>Gameplay scene name.</summary>
        [Tooltip("Gameplay music starts as soon as this scene is active, before the countdown ends.")]
        [SerializeField] private string _gameplayScene = "PuffTest";

        /// <summary>
        /// Stays null until BindConnection runs, and ApplyMusic returns early before then, so scene
        /// changes before binding leave the music unchanged.
        /// </summary>
        private ConnectionSystem _connection;

        // Each apply bumps this so a slow preload can tell it has been superseded.
        private int _gen;

        private void Start()
        {
            SceneManager.activeSceneChanged += OnActiveSceneChanged;

            if (_gameFinishedSound != null)
                AudioManager.PreloadAsync(_gameFinishedSound).Forget();

            // Binding happens only when a CoreSystemHandler instance exists at Start; without one,
            // no music is ever applied.
            if (Singleton<CoreSystemHandler>.Instance != null)
                this.WhenSystemReady<ConnectionSystem, CoreSystemHandler>(BindConnection);
        }

        private void BindConnection(ConnectionSystem connection)
        {
            // Ignores a callback that arrives after this component is destroyed, and a second bind
            // that would subscribe to StateChanged twice.
            if (this == null || _connection != null) return;
            _connection = connection;
            _connection.StateChanged += OnStateChanged;
            ApplyMusic();
        }

        private void OnDestroy()
        {
            // Bumping the generation makes any ApplyMusic still awaiting the preload return as
            // soon as it resumes.
            _gen++;
            SceneManager.activeSceneChanged -= OnActiveSceneChanged;
            if (_connection != null)
                _connection.StateChanged -= OnStateChanged;
        }

        private void OnStateChanged(LauncherState previous, LauncherState next)
        {
            // The previous != next check keeps a repeated Finished notification from replaying the
            // sound.
            if (next == LauncherState.Finished && previous != next && _gameFinishedSound != null)
                AudioManager.PlaySound(_gameFinishedSound);
            ApplyMusic();
        }

        private void OnActiveSceneChanged(Scene previous, Scene next) => ApplyMusic();

        private async void ApplyMusic()
        {
            if (_connection == null) return;

            // Example: a state change sets _gen to 4, then a scene change sets it to 5. When the
            // first call resumes, 4 != 5, so only the later call applies music.
            int gen = ++_gen;
            await AudioManager.PreloadLibraryAsync();
            if (gen != _gen || this == null) return;

            LauncherState state = _connection.State;
            bool gameplay;
            switch (state)
            {
                case LauncherState.Racing:
                    gameplay = true;
                    break;
                case LauncherState.Finished:
                    AudioManager.StopMusic(_fadeDuration);
                    return;
                default:
                    // In states other than Racing or Finished, gameplay music is chosen only when
                    // the active scene name equals _gameplayScene exactly, for example during the
                    // countdown.
                    gameplay = SceneManager.GetActiveScene().name == _gameplayScene;
                    break;
            }

            if (gameplay)
                Play(CommonMusic.Gameplay, 1f);
            else
                switch (state)
                {
                    case LauncherState.Connecting:
                        Play(CommonMusic.MainMenu, 1f);
                        break;
                    case LauncherState.Lobby:
                        Play(CommonMusic.MainMenu, _lobbyVolume);
                        break;
                    default:
                        // A null volume leaves an already playing menu track at its current
                        // volume, while a newly started track fades up to 1.
                        Play(CommonMusic.MainMenu, null);
                        break;
                }
        }

        private void Play(CommonMusic music, float? volume)
        {
            MusicData data = AudioManager.Library != null ? AudioManager.Library.Get(music) : null;
            if (data == null) return;

            // When the same track is already playing it is not restarted; only its volume fades.
            // For example, moving from Connecting (1) to Lobby (0.5) fades the menu music to 0.5.
            if (AudioManager.CurrentMusic == data)
            {
                if (volume.HasValue)
                    AudioManager.FadeMusicVolume(volume.Value, _fadeDuration);
                return;
            }

            AudioManager.PlayMusic(data, _fadeDuration);

            // Start the new track silent and fade it up to the requested volume.
            if (AudioManager.CurrentMusic == data)
            {
                AudioManager.FadeMusicVolume(0f, 0f);
                // volume ?? 1f turns a null request into full volume for a newly started track;
                // the CurrentMusic check above skips these fades when PlayMusic did not switch to
                // this track.
                AudioManager.FadeMusicVolume(volume ?? 1f, _fadeDuration);
            }
        }
    }
}
