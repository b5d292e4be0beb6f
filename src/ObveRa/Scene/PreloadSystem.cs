/*
 * Gives every IPreloadable component in a loaded scene a chance to finish its async preparation,
 * running them all at once and reporting progress as the fraction finished. The shorter overloads
 * funnel into the three-argument version, which collects the components, starts each PreloadAsync
 * and awaits the whole set.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using ObveRa.Core;
using ObveRa.Utils;
using UnityEngine.SceneManagement;

namespace ObveRa.Scene
{
    public class PreloadSystem : IGameSystem
    {
        public string SystemId => "PreloadSystem";

        public UniTask Initialize() => UniTask.CompletedTask;

        public UniTask PreloadActiveSceneAsync()
            => PreloadSceneAsync(SceneManager.GetActiveScene());

        public UniTask PreloadSceneAsync(UnityEngine.SceneManagement.Scene scene)
            => PreloadSceneAsync(scene, null);

        public async UniTask PreloadSceneAsync(UnityEngine.SceneManagement.Scene scene, System.IProgress<float> progress)
        {
            // An invalid or unloaded scene still reports full progress, so a waiting loading
            // screen can finish.
            if (!scene.IsValid() || !scene.isLoaded)
            {
                GameLogger.Warning($"[PreloadSystem] Scene '{scene.name}' is not loaded; nothing to preload.");
                progress?.Report(1f);
                return;
            }

            var preloadables = CollectPreloadables(scene);
            if (preloadables.Count == 0)
            {
                progress?.Report(1f);
                return;
            }

            int completed = 0;
            int total = preloadables.Count;
            progress?.Report(0f);

            await UniTask.WhenAll(System.Linq.Enumerable.Select(preloadables, p =>
            {
                // Each finish bumps the shared counter; with 4 components, the third to finish
                // reports 3 / 4 = 0.75.
                async UniTask Wrap() { await p.PreloadAsync(); completed++; progress?.Report((float)completed / total); }
                return Wrap();
            }));
        }

        private static List<IPreloadable> CollectPreloadables(UnityEngine.SceneManagement.Scene scene)
        {
            var list = new List<IPreloadable>();
            var roots = scene.GetRootGameObjects();
            foreach (var root in roots)
                list.AddRange(root.GetComponentsInChildren<IPreloadable>(includeInactive: true));
            return list;
        }
    }
}
