using Cysharp.Threading.Tasks;
using ObveRa.Core;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.SceneManagement;

namespace ObveRa.Scene
{
    /// <summary>
    /// High-level scene flow orchestrator. Composes the SceneSystem with the
    /// SceneTransitionSystem (fade) and PreloadSystem (await-everything
    /// readiness pass) into one-call flows.
    ///
    /// The faded flows follow the same shape:
    ///   FadeOut → Load → Preload → FadeIn
    /// </summary>
    public class SceneFlowSystem : IGameSystem
    {
        private readonly SceneSystem _scene;
        private readonly PreloadSystem _preload;
        /// <summary>
        /// May be null. The fades then finish immediately, and the flows run unfaded.
        /// </summary>
        private SceneTransitionSystem _transition;
        /// <summary>
        /// Stays null until AssignLoadingScene is called, and LoadViaLoadingSceneAsync depends on
        /// it.
        /// </summary>
        private string _loadingSceneName;

        public string SystemId => "SceneFlowSystem";

        public SceneFlowSystem(SceneTransitionSystem transition, SceneSystem scene, PreloadSystem preload)
        {
            _transition = transition;
            _scene = scene;
            _preload = preload;
        }

        public UniTask Initialize() => UniTask.CompletedTask;

        /// <summary>Fade out → load → preload → fade in.</summary>
        public async UniTask LoadAsync(string sceneName)
        {
            await FadeOut();
            await _scene.LoadSceneAsync(sceneName, LoadSceneMode.Single);
            // A single-mode load makes the new scene the active one, which is what this preloads.
            await _preload.PreloadActiveSceneAsync();
            await FadeIn();
        }

        /// <summary>Addressable overload of <see cref="LoadAsync(string)"/>.</summary>
        public async UniTask LoadAsync(AssetReference sceneRef)
        {
            await FadeOut();

            // Activation is deferred and then awaited. Preloading must come after it, because an
            // unloaded scene is skipped with only a warning.
            var handle = sceneRef.LoadSceneAsync(LoadSceneMode.Single, activateOnLoad: false);
            var instance = await handle;
            await instance.ActivateAsync();

            await _preload.PreloadSceneAsync(instance.Scene);
            await FadeIn();
        }

        /// <summary>
        /// Additively load another scene on top of the current one (e.g. a gameplay
        /// scene on top of a menu). The new scene is left loaded and active.
        /// Uses the same fade → preload → reveal pipeline.
        /// </summary>
        public async UniTask LoadAdditiveAsync(string sceneName)
        {
            await FadeOut();
            await _scene.LoadSceneAsync(sceneName, LoadSceneMode.Additive);

            // Make the newly loaded scene active so its lighting/settings apply
            var newScene = SceneManager.GetSceneByName(sceneName);
            // GetSceneByName returns an invalid scene if the name is not loaded. Preload then only
            // warns and reports done.
            if (newScene.IsValid())
                SceneManager.SetActiveScene(newScene);

            await _preload.PreloadSceneAsync(newScene);
            await FadeIn();
        }

        /// <summary>
        /// Unload an additive scene and reveal a scene that was already loaded
        /// (e.g. return from a minigame to the parent gameplay scene).
        /// Uses the same fade → unload → fade pipeline.
        /// </summary>
        public async UniTask ReturnToKeptSceneAsync(string sceneToReveal, string sceneToUnload)
        {
            await FadeOut();
            await _scene.UnloadSceneAsync(sceneToUnload);

            // Make the revealed scene active again
            var parent = SceneManager.GetSceneByName(sceneToReveal);
            // If the scene to reveal is not loaded, Unity's choice of active scene is kept.
            if (parent.IsValid())
                SceneManager.SetActiveScene(parent);

            await FadeIn();
        }

        public void AssignSceneTransition(SceneTransitionSystem transition) => _transition = transition;

        public void AssignLoadingScene(string loadingSceneName) => _loadingSceneName = loadingSceneName;

        /// <summary>
        /// No fade is used here, because the loading scene covers the swap. loadMode is not passed
        /// to any load. It only selects the cleanup at the end.
        /// </summary>
        public async UniTask LoadViaLoadingSceneAsync(string sceneToUnload, string sceneToLoad, LoadSceneMode loadMode)
        {
            // The loading scene is loaded and made active before the old scene is unloaded, so a
            // scene always remains loaded. Unity refuses to unload the last loaded scene.
            await _scene.LoadSceneAsync(_loadingSceneName, LoadSceneMode.Additive);

            var loadingScene = SceneManager.GetSceneByName(_loadingSceneName);
            if (loadingScene.IsValid())
                SceneManager.SetActiveScene(loadingScene);

            // Looked up before the swap so progress can be shown while the new scene preloads.
            var loadingScreen = FindLoadingScreen(loadingScene);

            await _scene.UnloadSceneAsync(sceneToUnload);
            await _scene.LoadSceneAsync(sceneToLoad, LoadSceneMode.Additive);

            var loaded = SceneManager.GetSceneByName(sceneToLoad);
            // Progress<float> posts reports through the captured synchronization context, so the
            // screen may see each value a frame late.
            var progress = loadingScreen != null
                ? new System.Progress<float>(loadingScreen.ReportProgress)
                : null;

            await _preload.PreloadSceneAsync(loaded, progress);

            // In additive mode every scene except sceneToUnload and the loading scene stays
            // loaded.
            if (loadMode != LoadSceneMode.Single)
            {
                // Additive: drop only the loading placeholder.
                await _scene.UnloadSceneAsync(_loadingSceneName);
            }
            else
            {
                // Single mode: tear down every remaining scene except the one
                // we just loaded.
                for (int i = SceneManager.sceneCount - 1; i >= 0; i--)
                {
                    var candidate = SceneManager.GetSceneAt(i);
                    if (candidate != loaded)
                        await _scene.UnloadSceneAsync(candidate.name);
                }
            }

            // Set last because the loading scene, which was active, has been unloaded in both
            // branches.
            if (loaded.IsValid())
                SceneManager.SetActiveScene(loaded);
        }

        /// <summary>
        /// Returns the first ILoadingScreen in root order, inactive objects included, or null when
        /// the scene has none.
        /// </summary>
        private static ILoadingScreen FindLoadingScreen(UnityEngine.SceneManagement.Scene scene)
        {
            if (!scene.IsValid()) return null;

            var roots = scene.GetRootGameObjects();
            foreach (var root in roots)
            {
                var screen = root.GetComponentInChildren<ILoadingScreen>(true);
                if (screen != null) return screen;
            }
            return null;
        }

        // Internal fade helpers (no-op when no SceneTransitionSystem is registered)
        private UniTask FadeOut() => _transition != null ? _transition.TransitionOutAsync() : UniTask.CompletedTask;
        private UniTask FadeIn() => _transition != null ? _transition.TransitionInAsync() : UniTask.CompletedTask;
    }
}
