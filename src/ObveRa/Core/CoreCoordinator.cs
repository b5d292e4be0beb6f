using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using ObveRa.Utils;
using UnityEngine;

namespace ObveRa.Core
{
    /// <summary>
    /// Inherit to define your own game coordinator.
    /// Call SetupSystemsAsync to register systems.
    /// IGameSystem components already attached as children are discovered automatically.
    /// </summary>
    public abstract class CoreCoordinator<T> : Singleton<T> where T : MonoBehaviour
    {
        // Cancelled when this coordinator is destroyed or shut down, so a boot still
        // in flight stops.
        private readonly CancellationTokenSource _lifetime = new CancellationTokenSource();

        /// <summary>
        /// Null until boot starts, which is why every public lookup below checks it.
        /// </summary>
        protected SystemCollection Systems { get; private set; }

        public bool IsInitialized { get; private set; }

        /// <summary>
        /// Result of the all-systems initialization round. Null until the round
        /// completes; set as well when the round halted.
        /// </summary>
        public SystemInitializationResult InitializationResult { get; private set; }

        public bool IsShutDown { get; private set; }

        private readonly List<Action> _whenReadyCallbacks = new List<Action>();
        private readonly Dictionary<Type, List<Action<IGameSystem>>> _whenSystemReadyCallbacks = new Dictionary<Type, List<Action<IGameSystem>>>();

        /// <summary>
        /// Separate from IsInitialized: that is set before systems are notified and cleared by
        /// shutdown, while this stays true once the event has fired.
        /// </summary>
        private bool _systemsInitializedFired;

        /// <summary>
        /// Invoked with the finished result even when the round failed. Called
        /// synchronously if the round has already completed.
        /// </summary>
        public event Action<SystemInitializationResult> OnInitializationDone
        {
            add
            {
                // Once a result exists, the stored handlers have already been drained, so a late
                // subscriber runs at once instead.
                if (InitializationResult != null)
                {
                    InvokeSafe(value, InitializationResult);
                    return;
                }

                _onInitializationDone += value;
            }
            remove => _onInitializationDone -= value;
        }

        private event Action<SystemInitializationResult> _onInitializationDone;

        /// <summary>
        /// Invoked once, when every system has initialized successfully and has been
        /// notified of it, before <see cref="OnSystemsReady"/> runs. Called
        /// synchronously if that has already happened. Not invoked when the round
        /// fails — use <see cref="OnInitializationDone"/> for the result itself.
        /// </summary>
        public event Action OnSystemsInitialized
        {
            add
            {
                if (_systemsInitializedFired)
                {
                    InvokeSafe(value);
                    return;
                }

                _onSystemsInitialized += value;
            }
            remove => _onSystemsInitialized -= value;
        }

        private event Action _onSystemsInitialized;

        /// <summary>Seam for concrete coordinators to register their systems.</summary>
        protected virtual UniTask SetupSystemsAsync(SystemCollection systems) => UniTask.CompletedTask;

        protected virtual UniTask OnSystemsReady() => UniTask.CompletedTask;

        /// <summary>
        /// Called when a system halts the initialization round, after the result
        /// has been delivered.
        /// </summary>
        protected virtual UniTask OnInitializationHalted(string systemId, Exception exception) =>
            UniTask.CompletedTask;

        /// <summary>
        /// Called when a skippable system fails but the round continues regardless.
        /// Use it to notify the player their game is running without that system.
        /// </summary>
        protected virtual void OnSystemSkipped(string systemId, Exception exception)
        {
        }

        /// <summary>
        /// Nothing awaits this method, so every exception must be caught here.
        /// </summary>
        private async void Start()
        {
            // A duplicate must not boot a second set of systems, since its destruction is deferred
            // and Start can still run.
            if (IsDuplicate || IsInitialized)
            {
                return;
            }

            try
            {
                await BootAsync(_lifetime.Token);
            }
            catch (OperationCanceledException)
            {
                // Torn down mid-boot. There is nothing left to report to.
            }
            catch (Exception exception)
            {
                // Still deliver a result, so listeners are not left waiting.
                GameLogger.Error("Initialization failed unexpectedly", exception, GetType().Name);
                // The coordinator's own type name stands as the halting system, so
                // OnInitializationDone listeners are still answered.
                if (InitializationResult == null)
                {
                    IsInitialized = false;
                    FinishBoot(SystemInitializationResult.HaltedBy(GetType().Name, exception, 0, 0, 0));
                }
            }
        }

        private async UniTask BootAsync(CancellationToken cancellationToken)
        {
            Systems = new SystemCollection();

            // Includes inactive children, so systems on disabled objects still register.
            foreach (var system in GetComponentsInChildren<IGameSystem>(true))
            {
                Systems.AddSystem(system);
            }

            // Stops here if the coordinator was destroyed while subclass setup was awaited.
            await SetupSystemsAsync(Systems);
            cancellationToken.ThrowIfCancellationRequested();

            // Subscribed before the round starts, so no per-system event is missed.
            Systems.Progress.OnSystemInitialized += HandleSystemInitialized;
            Systems.Progress.OnSystemInitializationSkipped += HandleSystemSkipped;
            SystemInitializationResult result =
                await Systems.InitializeAllAsync(cancellationToken);

            // A cancelled round means teardown; no result is delivered.
            if (result.Cancelled)
            {
                return;
            }

            if (result.Halted)
            {
                GameLogger.Error($"Initialization halted by {result.HaltedBySystemId}: {result.HaltException.Message}", GetType().Name);

                // The result goes out before the halted hook, so listeners learn of the failure
                // without waiting on that hook.
                FinishBoot(result);

                await OnInitializationHalted(result.HaltedBySystemId, result.HaltException);
                return;
            }

            // Set before notifying systems, so Update and pause forwarding begin, and WhenReady
            // calls made during notification run at once.
            IsInitialized = true;

            await Systems.NotifySystemsInitializedAsync();

            _systemsInitializedFired = true;

            // Taken and cleared before invoking, so a handler that subscribes again is run by the
            // add accessor instead of stored. Each handler is isolated, so one throwing does not
            // stop the rest.
            Action systemsInitialized = _onSystemsInitialized;
            _onSystemsInitialized = null;
            if (systemsInitialized != null)
            {
                foreach (Delegate handler in systemsInitialized.GetInvocationList())
                {
                    InvokeSafe((Action)handler);
                }
            }

            // Order on success: OnSystemsInitialized, WhenReady callbacks, OnInitializationDone,
            // then OnSystemsReady.
            FlushWhenReadyCallbacks();
            FinishBoot(result);

            if (result.SkippedCount > 0)
            {
                // Skipped systems do not fail the round; this only reports them.
                GameLogger.Warning($"Initialized with {result.SkippedCount} skipped, {result.RecoveredCount} recovered.", GetType().Name);
            }

            await OnSystemsReady();
        }

        // Delivers the round's outcome. A failed round would never resume parked
        // callbacks, so failure clears them here.
        private void FinishBoot(SystemInitializationResult result)
        {
            InitializationResult = result;

            // Same take-and-clear as above: each handler runs at most once, and later subscribers
            // are invoked directly.
            Action<SystemInitializationResult> done = _onInitializationDone;
            _onInitializationDone = null;

            if (done != null)
            {
                foreach (Delegate handler in done.GetInvocationList())
                {
                    InvokeSafe((Action<SystemInitializationResult>)handler, result);
                }
            }

            // After a failure the WhenReady and WhenSystemReady waiters are dropped, not run.
            if (!result.Success)
            {
                ClearPendingCallbacks();
            }
        }

        /// <summary>
        /// Systems tick only after a successful round and stop at shutdown.
        /// </summary>
        protected virtual void Update()
        {
            if (IsInitialized)
            {
                Systems.UpdateSystems(Time.deltaTime);
            }
        }

        protected virtual void OnApplicationPause(bool pauseStatus)
        {
            if (IsInitialized)
            {
                if (pauseStatus) Systems.PauseAll();
                else Systems.ResumeAll();
            }
        }

        protected virtual void OnApplicationQuit()
        {
            // Systems is null if quitting happens before boot starts.
            Systems?.NotifyQuitting();

            // Quit and destroy both reach ShutdownAsync; the IsShutDown check makes the second
            // call return at once.
            ShutdownAsync().Forget();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            // Cancelled first, so a boot still in flight stops before systems are shut down.
            CancelLifetime();

            ShutdownAsync().Forget();
        }

        private void CancelLifetime()
        {
            if (!_lifetime.IsCancellationRequested)
            {
                _lifetime.Cancel();
            }
        }

        // --- public API ---

        public TSystem GetSystem<TSystem>() where TSystem : class, IGameSystem
        {
            if (Systems != null)
            {
                return Systems.GetSystem<TSystem>();
            }

            // Explain the null, so the caller's later failure can be traced back here.
            GameLogger.Warning($"GetSystem<{typeof(TSystem).Name}>() called before {GetType().Name} finished booting.", GetType().Name);
            return null;
        }

        public bool TryGetSystem<TSystem>(out TSystem system) where TSystem : class, IGameSystem
        {
            if (Systems == null)
            {
                system = null;
                return false;
            }

            return Systems.TryGetSystem(out system);
        }

        /// <summary>
        /// Look a system up by its configured identity rather than its compile-time
        /// type. Prefer <see cref="GetSystem{TSystem}"/> and <see cref="WhenSystemReady{TSystem}"/>
        /// wherever only one instance can exist.
        /// </summary>
        public IGameSystem GetSystemById(string systemId) => Systems?.GetSystemById(systemId);

        public UniTask LoadAllPreloadablesAsync() =>
            Systems != null ? Systems.LoadAllPreloadablesAsync() : UniTask.CompletedTask;

        public UniTask UnloadAllPreloadablesAsync() =>
            Systems != null ? Systems.UnloadAllPreloadablesAsync() : UniTask.CompletedTask;

        public SystemInitializationProgress GetProgress() => Systems?.Progress;

        /// <summary>
        /// Runs <paramref name="callback"/> once every system has initialized — or
        /// immediately if that has already happened.
        ///
        /// A round that halts releases the pending callbacks without running them;
        /// a callback registered after a failed round is ignored.
        /// </summary>
        public void WhenReady(Action callback)
        {
            if (callback == null)
            {
                return;
            }

            if (IsInitialized)
            {
                InvokeSafe(callback);
                return;
            }

            // Once any result exists, a late callback is ignored: success already ran above, and
            // failure or shutdown will never run it.
            if (InitializationResult == null)
            {
                _whenReadyCallbacks.Add(callback);
            }
        }

        /// <summary>
        /// Runs <paramref name="callback"/> once a system of type <typeparamref name="TSystem"/>
        /// has initialized — or immediately if one already has.
        /// </summary>
        public void WhenSystemReady<TSystem>(Action<TSystem> callback) where TSystem : class, IGameSystem
        {
            if (callback == null)
            {
                return;
            }

            // A system that is already initialized runs the callback at once, even while the rest
            // of the round is still going.
            if (Systems != null && Systems.TryGetSystem(out TSystem system) &&
                Systems.Progress.IsSystemInitialized(system.SystemId))
            {
                InvokeSafe(callback, system);
                return;
            }

            if (InitializationResult == null)
            {
                Type type = typeof(TSystem);
                if (!_whenSystemReadyCallbacks.TryGetValue(type, out List<Action<IGameSystem>> callbacks))
                {
                    callbacks = new List<Action<IGameSystem>>();
                    _whenSystemReadyCallbacks[type] = callbacks;
                }

                // Stored under the requested type. Dispatch passes only systems whose concrete
                // type or interface equals that key, so the cast holds.
                callbacks.Add(s => callback(s as TSystem));
            }
        }

        private void HandleSystemInitialized(string systemId, float progress)
        {
            // Quick exit when nobody is waiting on a particular system.
            if (_whenSystemReadyCallbacks.Count == 0 ||
                !Systems.TryGetSystemById(systemId, out IGameSystem system))
            {
                return;
            }

            DispatchWhenSystemReady(system.GetType(), system);

            // Waiting for an interface must resolve as readily as waiting for a
            // concrete type.
            foreach (Type contract in system.GetType().GetInterfaces())
            {
                if (contract != typeof(IGameSystem) && typeof(IGameSystem).IsAssignableFrom(contract))
                {
                    DispatchWhenSystemReady(contract, system);
                }
            }
        }

        private void DispatchWhenSystemReady(Type type, IGameSystem system)
        {
            if (!_whenSystemReadyCallbacks.TryGetValue(type, out List<Action<IGameSystem>> callbacks))
            {
                return;
            }

            // Removed before invoking, so each waiter runs once and a callback registering for the
            // same type is kept for later.
            _whenSystemReadyCallbacks.Remove(type);

            foreach (Action<IGameSystem> callback in callbacks)
            {
                InvokeSafe(callback, system);
            }
        }

        private void HandleSystemSkipped(string systemId, Exception exception)
        {
            OnSystemSkipped(systemId, exception);
        }

        private void FlushWhenReadyCallbacks()
        {
            // Copied and cleared first, so a callback that adds to the list does not change it
            // mid-loop.
            Action[] pending = _whenReadyCallbacks.ToArray();
            _whenReadyCallbacks.Clear();

            foreach (Action callback in pending)
            {
                InvokeSafe(callback);
            }
        }

        private void ClearPendingCallbacks()
        {
            _whenReadyCallbacks.Clear();
            _whenSystemReadyCallbacks.Clear();
        }

        private static void InvokeSafe(Action callback)
        {
            if (callback == null) return;

            try
            {
                callback();
            }
            catch (Exception exception)
            {
                GameLogger.Error("Coordinator callback failed", exception, typeof(T).Name);
            }
        }

        private static void InvokeSafe<TArg>(Action<TArg> callback, TArg arg)
        {
            if (callback == null) return;

            try
            {
                callback(arg);
            }
            catch (Exception exception)
            {
                GameLogger.Error("Coordinator callback failed", exception, typeof(T).Name);
            }
        }

        public async UniTask ShutdownAsync()
        {
            if (IsShutDown)
            {
                return;
            }

            // Set before anything is awaited, so a second call returns at once and Update and
            // pause forwarding stop.
            IsShutDown = true;
            IsInitialized = false;

            CancelLifetime();
            ClearPendingCallbacks();

            if (Systems != null)
            {
                await Systems.ShutdownAll();
            }
        }
    }
}
