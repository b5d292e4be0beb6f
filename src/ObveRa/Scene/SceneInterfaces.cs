using Cysharp.Threading.Tasks;

namespace ObveRa.Scene
{
    /// <summary>
    /// A scene component that must finish loading its data before the scene is revealed;
    /// PreloadSystem awaits every one in a loaded scene.
    /// </summary>
    public interface IPreloadable
    {
        UniTask PreloadAsync();
    }

    /// <summary>A component of the loading scene that shows how far the next scene has loaded (0..1).</summary>
    public interface ILoadingScreen
    {
        void ReportProgress(float progress);
    }

    /// <summary>The cover played between scenes: Out hides the screen, In reveals it.</summary>
    public interface ISceneTransition
    {
        UniTask TransitionOutAsync();
        UniTask TransitionInAsync();
    }
}
