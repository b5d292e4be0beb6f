/*
 * Loads and unloads Unity scenes by name or build index, raising events around each load and
 * wrapping Single loads in an optional screen transition. A load raises OnSceneLoadStarted, waits
 * for the outgoing transition, and loads while forwarding progress to OnLoadProgress. It then
 * starts the incoming transition without waiting and raises OnSceneLoadCompleted. Additive loads
 * skip both transitions, and unloads raise no events.
 */
using System;
using System.IO;
using Cysharp.Threading.Tasks;
using ObveRa.Core;
using ObveRa.Utils;
using UnityEngine.SceneManagement;


namespace ObveRa.Scene
{
  public class SceneSystem : IGameSystem
  {
    readonly SceneTransitionSystem _transition;

    public string SystemId => nameof(SceneSystem);
    public string CurrentSceneName => SceneManager.GetActiveScene().name;
    public int CurrentSceneIndex => SceneManager.GetActiveScene().buildIndex;

    /// <summary>
    /// Receives the scene name; for index loads, this is the name from SceneNameFromIndex.
    /// </summary>
    public event Action<string> OnSceneLoadStarted;
    public event Action<string> OnSceneLoadCompleted;
    public event Action<float> OnLoadProgress;

    public SceneSystem(SceneTransitionSystem sceneTransitionSystem = null)
    {
      _transition = sceneTransitionSystem;
    }

    public UniTask Initialize() => UniTask.CompletedTask;

    public async UniTask LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
    {
      OnSceneLoadStarted?.Invoke(sceneName);

      // Additive loads keep the current scene visible, so only outgoing Single loads transition.
      if (mode == LoadSceneMode.Single)
        await RunTransitionOut();
      IProgress<float> progress = Progress.Create<float>(p => OnLoadProgress?.Invoke(p));
      // If this throws, neither the incoming transition nor OnSceneLoadCompleted runs.
      await SceneManager.LoadSceneAsync(sceneName, mode).ToUniTask(progress);

      // The incoming transition is not awaited, so OnSceneLoadCompleted fires while it may still
      // be playing.
      if (mode == LoadSceneMode.Single)
        RunTransitionIn().Forget();

      OnSceneLoadCompleted?.Invoke(sceneName);
    }

    public async UniTask LoadSceneAsync(int buildIndex, LoadSceneMode mode = LoadSceneMode.Single)
    {
      string sceneName = SceneNameFromIndex(buildIndex);
      OnSceneLoadStarted?.Invoke(sceneName);

      if (mode == LoadSceneMode.Single)
        await RunTransitionOut();
      IProgress<float> progress = Progress.Create<float>(p => OnLoadProgress?.Invoke(p));
      await SceneManager.LoadSceneAsync(buildIndex, mode).ToUniTask(progress);

      if (mode == LoadSceneMode.Single)
        RunTransitionIn().Forget();

      OnSceneLoadCompleted?.Invoke(sceneName);
    }

    /// <summary>
    /// Always a Single load of the active scene's build index, so it goes through both transitions.
    /// </summary>
    public UniTask ReloadCurrentSceneAsync() => LoadSceneAsync(CurrentSceneIndex);

    public async UniTask UnloadSceneAsync(string sceneName)
      => await SceneManager.UnloadSceneAsync(sceneName).ToUniTask();

    public async UniTask UnloadSceneAsync(int buildIndex)
      => await SceneManager.UnloadSceneAsync(buildIndex).ToUniTask();

    /// <summary>
    /// Without a transition system, both helpers finish at once.
    /// </summary>
    UniTask RunTransitionOut()
      => _transition == null ? UniTask.CompletedTask : _transition.TransitionOutAsync();

    UniTask RunTransitionIn()
      => _transition == null ? UniTask.CompletedTask : _transition.TransitionInAsync();

    static string SceneNameFromIndex(int buildIndex)
    {
      string path = SceneUtility.GetScenePathByBuildIndex(buildIndex);
      // An index with no scene path, e.g. 7, is reported as "7"; otherwise the result is the file
      // name without its extension.
      return string.IsNullOrEmpty(path) ? buildIndex.ToString() : Path.GetFileNameWithoutExtension(path);
    }
  }
}
