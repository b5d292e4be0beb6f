using System;
using Cysharp.Threading.Tasks;

namespace ObveRa.Core
{
    /// <summary>
    /// A system a coordinator registers and boots. SystemId is unique per coordinator and is the
    /// key of [RequireSystem("id")] dependencies.
    /// </summary>
    public interface IGameSystem
    {
        string SystemId { get; }
        UniTask Initialize();
    }

    /// <summary>Shut down in reverse initialization order when the coordinator stops.</summary>
    public interface IShutdownSystem : IGameSystem
    {
        UniTask Shutdown();
    }

    /// <summary>Driven every frame by the coordinator's Update.</summary>
    public interface IUpdateableSystem : IGameSystem
    {
        void OnUpdate(float deltaTime);
    }

    /// <summary>Told when the application loses or regains focus (OnApplicationPause).</summary>
    public interface IPausableSystem : IGameSystem
    {
        void OnPause();
        void OnResume();
    }

    /// <summary>Told, in reverse registration order, that the application is quitting.</summary>
    public interface IQuittableSystem : IGameSystem
    {
        void OnApplicationQuitting();
    }

    /// <summary>Called once every system of the boot has initialized or recovered.</summary>
    public interface IPostInitializeSystem : IGameSystem
    {
        UniTask OnSystemsInitialized();
    }

    /// <summary>Holds large data the coordinator loads and unloads in bulk.</summary>
    public interface IPreloadableSystem : IGameSystem
    {
        UniTask LoadPreloadablesAsync();
        UniTask UnloadPreloadablesAsync();
    }

    /// <summary>Decides whether its own initialization failure stops the whole boot.</summary>
    public interface IHaltableSystem : IGameSystem
    {
        bool ShouldHalt(Exception failure);
    }

    /// <summary>Falls back to a working state after its initialization failed.</summary>
    public interface IRecoverableSystem : IGameSystem
    {
        void OnRecovery(Exception failure);
    }

    /// <summary>Where one system stands in the boot.</summary>
    public enum SystemInitStatus
    {
        Pending,
        Initializing,
        Initialized,
        Skipped,
        Halted
    }

    /// <summary>How a boot ended.</summary>
    public enum SystemInitializationOutcome
    {
        Completed,
        Halted,
        Cancelled
    }
}
