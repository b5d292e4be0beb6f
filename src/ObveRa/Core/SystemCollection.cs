using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Cysharp.Threading.Tasks;
using System.Threading;
using ObveRa.Utils;

namespace ObveRa.Core
{
    /// <summary>
    /// Manages a collection of systems and drives their lifecycle. Initialization runs
    /// in dependency order (see InitializeAllAsync).
    /// </summary>
    public class SystemCollection
    {
        /// <summary>
        /// Kept in registration order. ResolveDependencyLevels walks this list, so systems within
        /// one level start in the order they were added.
        /// </summary>
        private readonly List<IGameSystem> _systems = new();
        /// <summary>
        /// Keyed by each system's concrete type and by every IGameSystem-derived service interface
        /// it implements. The first system registered for an interface keeps that key.
        /// </summary>
        private readonly Dictionary<Type, IGameSystem> _systemsByType = new();
        private readonly Dictionary<string, IGameSystem> _systemsById = new();

        /// <summary>
        /// The capability lists are filled at registration, not at initialization, so they also
        /// hold systems that were later skipped or halted.
        /// </summary>
        private readonly List<IUpdateableSystem> _updateableSystems = new();
        private readonly List<IPausableSystem> _pausableSystems = new();
        private readonly List<IPreloadableSystem> _preloadableSystems = new();
        private readonly List<IQuittableSystem> _quittableSystems = new();

        /// <summary>Systems that finished initialization, in the order they finished.</summary>
        private readonly List<IGameSystem> _initializedOrder = new();
        /// <summary>
        /// Filled only by MarkUp, in completion order, so only systems that initialized or
        /// recovered are notified.
        /// </summary>
        private readonly List<IPostInitializeSystem> _postInitializeSystems = new();

        /// <summary>Progress tracking for system initialization.</summary>
        public SystemInitializationProgress Progress { get; } = new SystemInitializationProgress();

        /// <summary>
        /// Whether any registered system defines per-frame work. Coordinators can use this
        /// to avoid driving the update loop at all on coordinators that have nothing ticking.
        /// </summary>
        public bool HasUpdateableSystems => _updateableSystems.Count > 0;

        /// <summary>
        /// Sets up a new instance of SystemCollection
        /// </summary>
        public SystemCollection()
        {
        }

        /// <summary>
        /// Adds a system to the collection
        /// </summary>
        /// <param name="system">The system to add</param>
        public void AddSystem(IGameSystem system)
        {
            // A null system is logged and dropped rather than thrown, so the remaining
            // registrations still go through. A system whose SystemId is null passes this check
            // but throws ArgumentNullException at the id lookup below, because Dictionary rejects
            // null keys.
            if (system == null)
            {
                GameLogger.Error("Cannot add null system", nameof(SystemCollection));
                return;
            }

            // SystemId is the contract for explicit dependencies, so it must be unique.
            // A duplicate would let two systems satisfy the same [RequireSystem] id.
            if (_systemsById.TryGetValue(system.SystemId, out var clash))
            {
                GameLogger.Error(
                    $"A system with id {system.SystemId} is already registered " +
                    $"({clash.GetType().Name}). Ignoring the duplicate ({system.GetType().Name}). " +
                    "SystemId must be unique — use nameof(YourSystem).",
                    nameof(SystemCollection));
                return;
            }

            // Reached only with an unused id, so this check catches a second instance of the same
            // concrete type registered under a different id.
            if (_systemsByType.ContainsKey(system.GetType()))
            {
                GameLogger.Error(
                    $"A system of type {system.GetType().Name} is already registered. Ignoring the duplicate.",
                    nameof(SystemCollection));
                return;
            }

            // All three maps are written only after both duplicate checks pass, so a rejected
            // system leaves no partial registration behind.
            _systems.Add(system);
            _systemsById[system.SystemId] = system;
            _systemsByType[system.GetType()] = system;

            // Make the system resolvable through every non-lifecycle interface it implements.
            RegisterInterfaces(system);

            // Register its optional capabilities
            RegisterCapabilities(system);
        }

        /// <summary>
        /// Registers the system under each of its own interfaces, so a consumer can write
        /// GetSystem&lt;IShopSystem&gt;() and get the implementation without knowing the
        /// concrete type. Lifecycle interfaces (IGameSystem and its capability markers) are
        /// skipped: those are how the collection drives the system, not services anyone asks
        /// for by interface.
        /// </summary>
        private void RegisterInterfaces(IGameSystem system)
        {
            // GetInterfaces also returns inherited interfaces, so a system is registered under
            // every IGameSystem-derived interface in its hierarchy, not only the ones it names
            // directly.
            foreach (var interfaceType in system.GetType().GetInterfaces())
            {
                // Only IGameSystem-derived interfaces become keys, which matches the IGameSystem
                // constraint on GetSystem<T>. Unrelated interfaces such as IDisposable cannot be
                // resolved.
                if (!typeof(IGameSystem).IsAssignableFrom(interfaceType) || IsLifecycleInterface(interfaceType))
                {
                    continue;
                }

                if (_systemsByType.TryGetValue(interfaceType, out var existing))
                {
                    // A different implementation than the one already serving this interface —
                    // keep both registered, the first one keeps resolving the shared interface.
                    GameLogger.Warning(
                        $"{interfaceType.Name} is already served by {existing.GetType().Name}; " +
                        $"{system.GetType().Name} stays reachable by its concrete type only.",
                        nameof(SystemCollection));
                    continue;
                }

                _systemsByType[interfaceType] = system;
            }
        }

        /// <summary>
        /// Every capability marker must be listed here. A marker left out would be registered as a
        /// service, and the first system implementing it would claim GetSystem for that marker.
        /// </summary>
        private static bool IsLifecycleInterface(Type type)
        {
            return type == typeof(IGameSystem) ||
                   type == typeof(IHaltableSystem) ||
                   type == typeof(IRecoverableSystem) ||
                   type == typeof(IShutdownSystem) ||
                   type == typeof(IUpdateableSystem) ||
                   type == typeof(IPausableSystem) ||
                   type == typeof(IPreloadableSystem) ||
                   type == typeof(IPostInitializeSystem) ||
                   type == typeof(IQuittableSystem);
        }

        /// <summary>
        /// Each list keeps registration order. That is the order of updates, pauses and resumes,
        /// and NotifyQuitting walks the quit list in reverse.
        /// </summary>
        private void RegisterCapabilities(IGameSystem system)
        {
            if (system is IUpdateableSystem updateable)
            {
                _updateableSystems.Add(updateable);
            }

            if (system is IPausableSystem pausable)
            {
                _pausableSystems.Add(pausable);
            }

            if (system is IPreloadableSystem preloadable)
            {
                _preloadableSystems.Add(preloadable);
            }

            if (system is IQuittableSystem quittable)
            {
                _quittableSystems.Add(quittable);
            }
        }

        /// <summary>
        /// Initializes every registered system in dependency order.
        ///
        /// A system may declare what it depends on with
        /// <see cref="RequireSystemAttribute"/>; the systems are grouped into levels so that
        /// every required system has FINISHED initializing before the declaring system starts.
        /// Levels run one after another. The systems within a level declared no dependency on
        /// each other and are initialized in parallel; a level with a single system is
        /// awaited directly.
        ///
        /// A failing system is either HALTED (surfaced to the host, stops the boot) or
        /// SKIPPED (logged, boot continues). A system that exposes one or more
        /// <see cref="IRecoverableSystem"/> fallbacks gets a chance to recover before either
        /// of those happens.
        ///
        /// A dependency cycle is a programming error and throws a
        /// <see cref="System.InvalidOperationException"/> before anything is initialized;
        /// a required system that is not registered is logged and imposes no ordering.
        /// </summary>
        public async UniTask<SystemInitializationResult> InitializeAllAsync(CancellationToken cancellationToken = default)
        {
            // Runs before anything is initialized, so a dependency cycle throws with no system
            // started and with Progress still holding the previous run.
            var levels = ResolveDependencyLevels();

            // Seed progress with every system up front, in the order they will run, so
            // pollers can see the full picture before initialization begins.
            var orderedIds = new List<string>(_systems.Count);
            foreach (var level in levels)
            {
                foreach (var system in level)
                {
                    orderedIds.Add(system.SystemId);
                }
            }
            Progress.Initialize(orderedIds);

            // One instance is shared by every system in a level. It is a class, so the parallel
            // StartSystemAsync calls all update the same counters.
            var tally = new InitTally();

            for (int levelIndex = 0; levelIndex < levels.Count; levelIndex++)
            {
                var level = levels[levelIndex];
                // An empty collection still yields one empty level, because maxLevel starts at 0.
                // That level is skipped, and the result is Succeeded(0, 0, 0).
                if (level.Count == 0) continue;

                // Cancellation is checked only between levels. A level that has started runs to
                // completion, and the token is not passed to Initialize. Systems in later levels
                // stay Pending in Progress and appear in no count.
                if (cancellationToken.IsCancellationRequested)
                {
                    GameLogger.Warning($"Initialization cancelled before level {levelIndex}.", nameof(SystemCollection));
                    return SystemInitializationResult.CancelledAfter(tally.Initialized, tally.Recovered, tally.Skipped);
                }

                // One slot per system in the level. Each StartSystemAsync writes only its own
                // slot, so parallel inits never write the same element.
                var haltRequests = new Exception[level.Count];
                if (level.Count == 1)
                {
                    // The common (serial) case stays alloc-free: the sole system's
                    // UniTask state machine is awaited directly with no copy/overhead.
                    await StartSystemAsync(level[0], tally, haltRequests, 0);
                }
                else
                {
                    // Systems in the same level declared no dependency on each other,
                    // so they are initialized in parallel. WhenAll awaits every system
                    // even if one halts, so they all reach their terminal state before
                    // the loop below decides the outcome.
                    var tasks = new UniTask[level.Count];
                    for (int i = 0; i < level.Count; i++)
                    {
                        tasks[i] = StartSystemAsync(level[i], tally, haltRequests, i);
                    }
                    await UniTask.WhenAll(tasks);
                }

                // Level-end halt semantics: the whole level joins first, then ALL
                // halts in that level propagate — reported in registration (slot)
                // order, with the first one deciding the outcome — so no system in
                // this level is left mid-initialization. Level boundaries are
                // barriers: if this level halted, no later level opens.
                int firstHaltedSlot = -1;
                for (int i = 0; i < level.Count; i++)
                {
                    if (haltRequests[i] == null) continue;

                    GameLogger.Error("System halted initialization", haltRequests[i], level[i].SystemId);
                    // Halted systems are marked here rather than in StartSystemAsync, so they
                    // still show as Initializing in Progress until the whole level has joined.
                    Progress.MarkSystemHalted(level[i].SystemId, haltRequests[i]);
                    if (firstHaltedSlot < 0) firstHaltedSlot = i;
                }
                if (firstHaltedSlot >= 0)
                {
                    // The counts exclude the halted systems themselves; those appear only in
                    // Progress.FailedSystemIds.
                    return SystemInitializationResult.HaltedBy(
                        level[firstHaltedSlot].SystemId, haltRequests[firstHaltedSlot],
                        tally.Initialized, tally.Recovered, tally.Skipped);
                }
            }

            // Reaching here means nothing halted. Skipped systems still produce a Completed
            // outcome.
            return SystemInitializationResult.Succeeded(tally.Initialized, tally.Recovered, tally.Skipped);
        }

        /// <summary>
        /// Brings a single system to a terminal state and tallies it
        /// (initialized / recovered / halted / skipped). A halt is communicated through
        /// <paramref name="haltRequests"/> instead of a return value so a whole level's
        /// inits can run under one <see cref="UniTask.WhenAll"/> join.
        /// </summary>
        private async UniTask StartSystemAsync(
            IGameSystem system, InitTally tally, Exception[] haltRequests, int slot)
        {
            // An exception from Initialize, whether thrown synchronously or from the awaited task,
            // lands in the catch below.
            try
            {
                Progress.MarkSystemStarted(system.SystemId);
                await system.Initialize();
                Progress.MarkSystemInitialized(system.SystemId);
                // Each system ends in exactly one of Initialized, Recovered, Skipped or a halt
                // slot, never in two.
                tally.Initialized++;
                MarkUp(system);
            }
            catch (Exception exception)
            {
                // ShouldHalt is advisory: when in doubt (including when the host itself
                // throws while deciding), the failure is fatal.
                if (ShouldHaltFor(system, exception))
                {
                    // ShouldHalt is consulted before recovery, so a failure judged fatal never
                    // reaches OnRecovery.
                    haltRequests[slot] = exception;
                    return;
                }

                // Supervisor fallback: a failed system that exposes a recovery path gets
                // one more chance to supply a working result.
                if (TryRecover(system, exception))
                {
                    // A recovered system is reported to Progress as initialized, so
                    // Progress.InitializedSystems equals InitializedCount plus RecoveredCount.
                    Progress.MarkSystemInitialized(system.SystemId);
                    tally.Recovered++;
                    MarkUp(system);
                    return;
                }

                // Skipped systems never go through MarkUp, so they get no OnSystemsInitialized
                // call and no Shutdown.
                GameLogger.Error("Failed to initialize, skipping", exception, system.SystemId);
                Progress.MarkSystemSkipped(system.SystemId, exception);
                tally.Skipped++;
            }
        }

        /// <summary>
        /// Records a system that reached the UP state, so it receives the cross-system
        /// notification and participates in a later shutdown.
        /// </summary>
        private void MarkUp(IGameSystem system)
        {
            // Appended in completion order. In a parallel level this can differ from registration
            // order, and ShutdownAll walks this list in reverse.
            _initializedOrder.Add(system);
            if (system is IPostInitializeSystem postInit)
            {
                _postInitializeSystems.Add(postInit);
            }
        }

        /// <summary>
        /// Asks a system whether its failure is fatal. Only systems that opted in with
        /// <see cref="IHaltableSystem"/> can halt; a host exception while deciding is itself
        /// treated as fatal — it is the safe default and surfaces the problem through the
        /// normal halt path instead of hiding it.
        /// </summary>
        private static bool ShouldHaltFor(IGameSystem system, Exception failure)
        {
            // A system without IHaltableSystem is never fatal; it is either recovered or skipped.
            if (system is not IHaltableSystem haltable)
            {
                return false;
            }

            try
            {
                return haltable.ShouldHalt(failure);
            }
            catch (Exception haltHostException)
            {
                GameLogger.Error("Error in ShouldHalt — treating the failure as fatal", haltHostException, system.SystemId);
                return true;
            }
        }

        /// <summary>
        /// Runs a failed system's own recovery path, if it has one. Returns whether the
        /// system is now in a working degraded state.
        /// </summary>
        private static bool TryRecover(IGameSystem system, Exception failure)
        {
            // Recovery is synchronous and attempted once. OnRecovery returning without an
            // exception counts as recovered.
            if (system is not IRecoverableSystem recoverable)
            {
                return false;
            }

            try
            {
                recoverable.OnRecovery(failure);
                GameLogger.Warning("System recovered from failure", system.SystemId);
                return true;
            }
            catch (Exception recoveryException)
            {
                GameLogger.Error("Recovery failed", recoveryException, system.SystemId);
                return false;
            }
        }

        /// <summary>
        /// Gets a system by its type. Lookup is dictionary based (works for interfaces too).
        /// </summary>
        /// <typeparam name="T">The type of system to get</typeparam>
        /// <returns>The system of the specified type, or null if not found</returns>
        public T GetSystem<T>() where T : class, IGameSystem
        {
            if (TryGetSystem<T>(out var system))
            {
                return system;
            }

            GameLogger.Warning($"System of type {typeof(T).Name} not found", nameof(SystemCollection));
            return null;
        }

        /// <summary>
        /// Gets a system by its type without logging on a miss.
        /// </summary>
        public bool TryGetSystem<T>(out T system) where T : class, IGameSystem
        {
            // An interface key returns the first system registered for that interface (see
            // RegisterInterfaces).
            if (_systemsByType.TryGetValue(typeof(T), out var found))
            {
                system = found as T;
                return system != null;
            }

            system = null;
            return false;
        }

        /// <summary>
        /// Gets a system by its id
        /// </summary>
        /// <param name="systemId">The id of the system to get</param>
        /// <returns>The system with the specified id, or null if not found</returns>
        public IGameSystem GetSystemById(string systemId)
        {
            if (TryGetSystemById(systemId, out var system))
            {
                return system;
            }

            GameLogger.Warning($"System with ID {systemId} not found", nameof(SystemCollection));
            return null;
        }

        /// <summary>
        /// Gets a system by its id without logging on a miss.
        /// </summary>
        public bool TryGetSystemById(string systemId, out IGameSystem system)
        {
            // Null is mapped to a non-null key so the Dictionary lookup does not throw
            // ArgumentNullException.
            return _systemsById.TryGetValue(systemId ?? string.Empty, out system);
        }

        /// <summary>
        /// Called after every system has been initialized, in initialization order —
        /// the one place where cross-references between systems are safe to wire up.
        /// </summary>
        public async UniTask NotifySystemsInitializedAsync()
        {
            if (_postInitializeSystems.Count == 0)
            {
                return;
            }

            // Awaited one at a time, in the order the systems came up. A failing handler is logged
            // and the remaining handlers still run.
            foreach (var system in _postInitializeSystems)
            {
                try
                {
                    await system.OnSystemsInitialized();
                }
                catch (Exception exception)
                {
                    GameLogger.Error("Error in OnSystemsInitialized", exception, system.SystemId);
                }
            }
        }

        /// <summary>
        /// Loads every system's "large data" — the catalogs/configs a coordinator
        /// asks for to pay that cost. Systems are independent of one another here
        /// (no registration-order contract), so their loads are started together and
        /// the pass completes when the slowest one does. A failing system is logged
        /// and skipped; it never halts the others.
        /// </summary>
        public UniTask LoadAllPreloadablesAsync()
        {
            return RunPreloadPassAsync(load: true);
        }

        /// <summary>
        /// Releases every preloaded "large data" as one bounded pass (mirrors
        /// <see cref="LoadAllPreloadablesAsync"/>). A failing system is logged and
        /// skipped; it does not abort the others.
        /// </summary>
        public UniTask UnloadAllPreloadablesAsync()
        {
            return RunPreloadPassAsync(load: false);
        }

        private UniTask RunPreloadPassAsync(bool load)
        {
            if (_preloadableSystems.Count == 0)
            {
                return UniTask.CompletedTask;
            }

            // Every registered preloadable system is included, whether or not its initialization
            // succeeded.
            var tasks = new UniTask[_preloadableSystems.Count];
            for (int i = 0; i < _preloadableSystems.Count; i++)
            {
                // Each task catches its own exceptions, so WhenAll completes once every load has
                // settled and never faults because of one system.
                tasks[i] = PreloadGuardedAsync(_preloadableSystems[i], load);
            }

            return UniTask.WhenAll(tasks);
        }

        private static async UniTask PreloadGuardedAsync(IPreloadableSystem system, bool load)
        {
            try
            {
                if (load)
                {
                    await system.LoadPreloadablesAsync();
                }
                else
                {
                    await system.UnloadPreloadablesAsync();
                }
            }
            catch (Exception exception)
            {
                GameLogger.Error(load ? "Error loading preloadables" : "Error unloading preloadables", exception, system.SystemId);
            }
        }

        /// <summary>
        /// Tells interested systems the application is quitting, in reverse
        /// registration order. Synchronous: the quit sequence must not be delayed.
        /// </summary>
        public void NotifyQuitting()
        {
            if (_quittableSystems.Count == 0)
            {
                return;
            }

            // This is reverse registration order, not reverse initialization order. The list is
            // separate from _initializedOrder and includes systems that never came up.
            for (int i = _quittableSystems.Count - 1; i >= 0; i--)
            {
                var system = _quittableSystems[i];
                try
                {
                    system.OnApplicationQuitting();
                }
                catch (Exception exception)
                {
                    GameLogger.Error("Error in OnApplicationQuitting", exception, system.SystemId);
                }
            }
        }

        /// <summary>
        /// Shuts down every system that reached the UP state, in REVERSE
        /// initialization order: a system is handled before the ones it was
        /// initialized after, i.e. before the systems it depends on. A failing
        /// shutdown is logged and skipped, and the remaining systems still get to run.
        ///
        /// Only systems that finished initialization are shut down: one that failed or
        /// halted its own init may have left its resources half-initialized, so its
        /// Shutdown is skipped.
        /// </summary>
        public async UniTask ShutdownAll()
        {
            // Reverse of completion order. Example: C at level 0, B and D at level 1 finishing D
            // then B, and A at level 2 shut down as A, B, D, C.
            for (int i = _initializedOrder.Count - 1; i >= 0; i--)
            {
                var system = _initializedOrder[i];
                if (system is not IShutdownSystem shutdownSystem)
                {
                    continue;
                }

                try
                {
                    await shutdownSystem.Shutdown();
                }
                catch (Exception exception)
                {
                    GameLogger.Error("Error shutting down", exception, shutdownSystem.SystemId);
                }
            }

            // Clearing makes a second ShutdownAll do nothing and leaves both lists empty for a
            // later InitializeAllAsync.
            _initializedOrder.Clear();
            _postInitializeSystems.Clear();
        }

        /// <summary>
        /// Updates all updateable systems
        /// </summary>
        /// <param name="deltaTime">Time elapsed since last update</param>
        public void UpdateSystems(float deltaTime)
        {
            // Indexed loop: zero allocation per frame (no enumerator for List<IUpdateableSystem>).
            for (int i = 0; i < _updateableSystems.Count; i++)
            {
                // A throwing system is logged on every frame it throws and does not stop the
                // systems after it.
                var system = _updateableSystems[i];
                try
                {
                    system.OnUpdate(deltaTime);
                }
                catch (Exception exception)
                {
                    GameLogger.Error("Error updating system", exception, system.SystemId);
                }
            }
        }

        /// <summary>
        /// Pauses all pausable systems
        /// </summary>
        public void PauseAll()
        {
            ForEachPausable(pause: true);
        }

        /// <summary>
        /// Resumes all pausable systems
        /// </summary>
        public void ResumeAll()
        {
            ForEachPausable(pause: false);
        }

        private void ForEachPausable(bool pause)
        {
            // foreach enumerator: adding a system from inside OnPause or OnResume makes the next
            // MoveNext throw InvalidOperationException, outside the try.
            foreach (var system in _pausableSystems)
            {
                try
                {
                    if (pause)
                    {
                        system.OnPause();
                    }
                    else
                    {
                        system.OnResume();
                    }
                }
                catch (Exception exception)
                {
                    GameLogger.Error(pause ? "Error pausing system" : "Error resuming system", exception, system.SystemId);
                }
            }
        }

        // ------------------------------------------------------------------
        // Dependency-ordered initialization (RequireSystemAttribute)
        // ------------------------------------------------------------------

        /// <summary>
        /// Groups the registered systems into dependency LEVELS for initialization.
        /// A system's level is one above the deepest level among the systems its
        /// <see cref="RequireSystemAttribute"/> declarations resolve to — so every
        /// required system lands in a STRICTLY earlier level than its declarer, and
        /// levels can be initialized in order with no in-flight requirement.
        ///
        /// Systems within one level declared no dependency on each other. That
        /// independence is what lets InitializeAllAsync initialize a whole level
        /// in parallel. Within a level, systems keep their registration order.
        ///
        /// A required system that is not in the collection is skipped (with a warning
        /// unless <see cref="RequireSystemAttribute.Optional"/> is set); a dependency
        /// cycle is a programming error and throws — before a single system is
        /// initialized.
        /// </summary>
        private List<List<IGameSystem>> ResolveDependencyLevels()
        {
            // levelOf memoizes finished systems, so a shared dependency is resolved only once.
            // path holds the chain of systems still being resolved, and it is what detects a
            // cycle.
            var levelOf = new Dictionary<IGameSystem, int>();
            var path = new List<IGameSystem>();
            int maxLevel = 0;

            foreach (var system in _systems)
            {
                int level = ResolveLevel(system, levelOf, path);
                if (level > maxLevel) maxLevel = level;
            }

            // Every index from 0 to maxLevel gets a list. A system at level k requires one at
            // level k - 1, so only an empty collection produces an empty level.
            var levels = new List<List<IGameSystem>>(maxLevel + 1);
            for (int i = 0; i <= maxLevel; i++)
            {
                levels.Add(new List<IGameSystem>());
            }

            // A second pass over _systems makes each level keep registration order, regardless of
            // which system the recursion resolved first.
            foreach (var system in _systems)
            {
                levels[levelOf[system]].Add(system);
            }

            return levels;
        }

        private int ResolveLevel(IGameSystem system, Dictionary<IGameSystem, int> levelOf, List<IGameSystem> path)
        {
            // The memo check comes before the cycle check, so a finished system reached through
            // two paths is not mistaken for a cycle.
            if (levelOf.TryGetValue(system, out int done))
            {
                return done;
            }

            int cycleStart = path.IndexOf(system);
            if (cycleStart >= 0)
            {
                // Coming back to a system that is still being resolved: a cycle.
                throw new InvalidOperationException(DescribeCycle(path, cycleStart, system));
            }

            path.Add(system);

            // Example: A requires B and C, B requires C, and C requires nothing. Then C = 0, B = 1
            // and A = max(1 + 1, 0 + 1) = 2. A system with no attributes stays at 0.
            int level = 0;
            // With inherit: false, a [RequireSystem] on a base class does not apply to its
            // subclasses.
            var attributes = system.GetType().GetCustomAttributes(typeof(RequireSystemAttribute), inherit: false);
            foreach (RequireSystemAttribute attr in attributes)
            {
                var dependency = ResolveDependency(attr, out string label);
                if (dependency == null)
                {
                    if (!attr.Optional)
                    {
                        GameLogger.Warning(
                            $"[RequireSystem] {system.SystemId} depends on {label}, but it was not found in the collection.",
                            nameof(SystemCollection));
                    }
                    continue; // unresolved requirements impose no ordering
                }

                // Recursion depth grows with the longest dependency chain.
                int requiredLevel = ResolveLevel(dependency, levelOf, path);
                if (requiredLevel + 1 > level)
                {
                    level = requiredLevel + 1;
                }
            }

            // Popped before memoizing, so path only ever holds the chain currently being resolved.
            path.RemoveAt(path.Count - 1);
            levelOf[system] = level;
            return level;
        }

        private IGameSystem ResolveDependency(RequireSystemAttribute attr, out string label)
        {
            // SystemType wins when it is set, and SystemId is used only otherwise. A type lookup
            // goes through _systemsByType, so an interface type resolves to the first system
            // registered for it.
            if (attr.SystemType != null)
            {
                label = attr.SystemType.Name;
                _systemsByType.TryGetValue(attr.SystemType, out var byType);
                return byType;
            }

            label = attr.SystemId;
            TryGetSystemById(attr.SystemId, out var byId);
            return byId;
        }

        private static string DescribeCycle(List<IGameSystem> path, int cycleStart, IGameSystem system)
        {
            var cycle = new StringBuilder();
            // Example: path A, B, C with system B and cycleStart 1 produces "B → C → B".
            for (int i = cycleStart; i < path.Count; i++)
            {
                cycle.Append(path[i].SystemId).Append(" → ");
            }
            cycle.Append(system.SystemId);

            return $"Circular [RequireSystem] dependency: {cycle}. " +
                   "Break the loop by removing one of the attributes — a system that only needs another after startup should wire up in IPostInitializeSystem.OnSystemsInitialized instead.";
        }

        /// <summary>
        /// Mutable outcome counters shared by the serial and parallel init paths.
        /// </summary>
        private sealed class InitTally
        {
            public int Initialized;
            public int Recovered;
            public int Skipped;
        }
    }
}
