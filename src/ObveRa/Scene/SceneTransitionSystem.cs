/*
 * Guards an ISceneTransition with a flag so that out and in transitions alternate. The flag starts
 * in the "in" state: an out call runs only from there, an in call runs only after an out, and
 * repeated calls in the same direction return at once.
 */
using Cysharp.Threading.Tasks;
using ObveRa.Core;
using ObveRa.Utils;


namespace ObveRa.Scene
{
  public class SceneTransitionSystem : IGameSystem
  {
    public string SystemId => nameof(SceneTransitionSystem);

    private ISceneTransition _transition;
    private bool _isTransitionIn = true;

    public SceneTransitionSystem(ISceneTransition sceneTransition)
    {
      _transition = sceneTransition;
    }

    public UniTask Initialize() => UniTask.CompletedTask;

    public async UniTask TransitionOutAsync()
    {
      // Without a transition it logs an error and returns, leaving the flag as it was.
      if (_transition == null) { GameLogger.Error("SceneTransition is not assigned.", SystemId); return; }
      if (!_isTransitionIn) { return; }
      // Set before awaiting, so a second call made while this transition plays is ignored.
      _isTransitionIn = false;
      await _transition.TransitionOutAsync();
    }

    public async UniTask TransitionInAsync()
    {
      if (_transition == null) { GameLogger.Error("SceneTransition is not assigned.", SystemId); return; }
      if (_isTransitionIn) { return; }
      _isTransitionIn = true;
      await _transition.TransitionInAsync();
    }

    public void AssignSceneTransition(ISceneTransition transition)
    {
      // Swapping the transition keeps the current in/out state.
      _transition = transition ?? throw new System.ArgumentNullException(nameof(transition));
    }
  }
}
