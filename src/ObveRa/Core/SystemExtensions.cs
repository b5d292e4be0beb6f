using System;
using ObveRa.Utils;

namespace ObveRa.Core
{
    /// <summary>
    /// Extension methods for working with systems through a coordinator.
    /// </summary>
    public static class SystemExtensions
    {
        /// <summary>
        /// Gets a system of the given type from the specified coordinator.
        /// </summary>
        /// <typeparam name="TSystem">The system type to resolve.</typeparam>
        /// <typeparam name="TCoordinator">The coordinator that owns the system.</typeparam>
        /// <param name="_">The target object (unused, required for extension method syntax)</param>
        /// <exception cref="InvalidOperationException">Thrown when the coordinator is not found or the system is not registered on it.</exception>
        public static TSystem GetSystem<TSystem, TCoordinator>(this object _)
            where TSystem : class, IGameSystem
            where TCoordinator : CoreCoordinator<TCoordinator>
        {
            // The receiver is never read; the coordinator comes only from
            // Singleton<TCoordinator>.Instance, which is why any object can make this call.
            var coordinator = Singleton<TCoordinator>.Instance;
            if (coordinator is null)
            {
                throw new InvalidOperationException($"Coordinator \'{typeof(TCoordinator).Name}\' not found. Ensure it exists in the scene and has been initialized before calling GetSystem.");
            }

            // A null result is turned into an exception, so this method never returns null.
            var system = coordinator.GetSystem<TSystem>();
            if (system != null)
            {
                return system;
            }

            throw new InvalidOperationException($"System \'{typeof(TSystem).Name}\' is not registered on coordinator \'{typeof(TCoordinator).Name}\'. Ensure it is added in SetupSystemsAsync.");
        }

        /// <summary>
        /// Gets a system of the given type from the specified coordinator without
        /// throwing. Returns false when the coordinator does not exist or the system
        /// is not registered on it.
        /// </summary>
        public static bool TryGetSystem<TSystem, TCoordinator>(this object _, out TSystem system)
            where TSystem : class, IGameSystem
            where TCoordinator : CoreCoordinator<TCoordinator>
        {
            // Never throws. A missing coordinator returns false with system set to null.
            var coordinator = Singleton<TCoordinator>.Instance;
            if (coordinator == null)
            {
                system = null;
                return false;
            }

            return coordinator.TryGetSystem(out system);
        }

        /// <summary>
        /// Gets the initialization progress from the specified coordinator.
        /// </summary>
        /// <typeparam name="TCoordinator">The coordinator</typeparam>
        /// <param name="_">The target object (unused, required for extension method syntax)</param>
        /// <returns>The progress tracking object, or null if no coordinator exists</returns>
        public static SystemInitializationProgress GetProgress<TCoordinator>(this object _)
            where TCoordinator : CoreCoordinator<TCoordinator>
        {
            var coordinator = Singleton<TCoordinator>.Instance;
            // Returns null instead of throwing when no coordinator exists, unlike GetSystem and
            // WhenReady.
            return coordinator != null ? coordinator.GetProgress() : null;
        }

        /// <summary>
        /// Registers a callback to be executed when the specified coordinator is fully ready.
        /// </summary>
        /// <typeparam name="TCoordinator">The coordinator to wait for</typeparam>
        /// <param name="_">The target object (unused, required for extension method syntax)</param>
        /// <param name="callback">The callback to execute when ready</param>
        /// <exception cref="InvalidOperationException">Thrown when the specified coordinator is not found.</exception>
        public static void WhenReady<TCoordinator>(this object _, Action callback)
            where TCoordinator : CoreCoordinator<TCoordinator>
        {
            var coordinator = Singleton<TCoordinator>.Instance;
            if (coordinator is null)
            {
                throw new InvalidOperationException($"Coordinator \'{typeof(TCoordinator).Name}\' not found. Ensure it exists in the scene before calling WhenReady.");
            }

            // Only the coordinator's existence is checked here; when the callback runs is decided
            // by the coordinator.
            coordinator.WhenReady(callback);
        }

        /// <summary>
        /// Registers a callback to be executed when a specific system is ready on the
        /// given coordinator.
        /// </summary>
        /// <typeparam name="TSystem">The system type to wait for.</typeparam>
        /// <typeparam name="TCoordinator">The coordinator that owns the system.</typeparam>
        /// <param name="_">The target object (unused, required for extension method syntax)</param>
        /// <param name="callback">The callback to execute when the system is ready</param>
        /// <exception cref="InvalidOperationException">Thrown when the coordinator is not found.</exception>
        public static void WhenSystemReady<TSystem, TCoordinator>(this object _, Action<TSystem> callback)
            where TSystem : class, IGameSystem
            where TCoordinator : CoreCoordinator<TCoordinator>
        {
            var coordinator = Singleton<TCoordinator>.Instance;
            if (coordinator is null)
            {
                throw new InvalidOperationException($"Coordinator \'{typeof(TCoordinator).Name}\' not found. Ensure it exists in the scene before calling WhenSystemReady.");
            }

            // An unregistered TSystem is not detected at this point; only a missing coordinator
            // throws here.
            coordinator.WhenSystemReady(callback);
        }
    }
}
