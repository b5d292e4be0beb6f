using Cysharp.Threading.Tasks;
using ObveRa.Core;
using ObveRa.TalbeRen;
using ObveRa.TalbeRen.UI;
using ObveRa.Scene;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TalbeRen.Systems
{
    /// <summary>
    /// Full-screen transition cover between flows. The view is kept across scene
    /// loads (DontDestroyOnLoad); HideAsync optionally waits for a scene preload
    /// before taking the cover down.
    /// </summary>
    public class LoadingSystem : MonoBehaviour, IGameSystem
    {
        [SerializeField] private LoadingCoverView _view;

        public string SystemId => nameof(LoadingSystem);

        public UniTask Initialize()
        {
            // Requires _view to be assigned; it is dereferenced here without a check.
            DontDestroyOnLoad(_view.gameObject);
            return UniTask.CompletedTask;
        }

        public UniTask ShowAsync()
        {
            // Shows the persisted transition cover.
            if (_view != null) _view.Show();
            return UniTask.CompletedTask;
        }

        /// <summary>
        /// When the named scene is valid and loaded, awaits the preload system's
        /// PreloadSceneAsync for it first; then hides the cover.
        /// </summary>
        public async UniTask HideAsync(string preloadScene = null)
        {
            // Preloading happens only when a scene name is given and the core handler exists.
            if (!string.IsNullOrEmpty(preloadScene) && CoreSystemHandler.Instance != null)
            {
                var preload = CoreSystemHandler.Instance.GetSystem<PreloadSystem>();
                var scene = SceneManager.GetSceneByName(preloadScene);
                // An unknown or unloaded scene skips the preload, and the cover is hidden right
                // away.
                if (preload != null && scene.IsValid() && scene.isLoaded)
                    await preload.PreloadSceneAsync(scene);
            }
            if (_view != null) _view.Hide();
        }
    }
}
