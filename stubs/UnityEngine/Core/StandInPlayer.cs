// Stand-in for the Unity player itself (not a Unity API): boots the game assembly and runs the frames (fixed steps with the
// physics step, Update, coroutines, LateUpdate, end of frame).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// Boot claims the calling thread as main, then finds the game's parameterless static methods
    /// marked RuntimeInitializeOnLoadMethod and runs them by load type around the first scene's
    /// sceneLoaded event. Each Step advances the clocks and runs queued scene loads. It then
    /// catches fixed steps up to scaled time, at most ceil(maximumDeltaTime / fixedDeltaTime) per
    /// frame, and runs the per-frame phases. Work posted to the main-thread context runs after the
    /// Update coroutines, and queued destroys run last. Reset tears down every object and all
    /// static state so that a run can start again from time 0.
    /// </summary>
    public static class StandInPlayer
    {
        // The name of the scene the player starts in (build index 0).
        public static string FirstScene { get; set; } = "Boot";
        // True: frames keep to the real clock (the example). False: each Step advances the clocks by the fixed step (tests).
        public static bool Paced { get; set; }
        public static bool QuitRequested { get; internal set; }
        public static int ExitCode { get; internal set; }
        public static Assembly GameAssembly { get; private set; }
        public static string GameDirectory => GameAssembly != null && !string.IsNullOrEmpty(GameAssembly.Location)
            ? Path.GetDirectoryName(GameAssembly.Location) : AppContext.BaseDirectory;

        public static event Action OnEarlyUpdate, OnFixedUpdate, OnUpdate, OnLateUpdate, OnEndOfFrame, OnReset;

        static int mainThreadId = Thread.CurrentThread.ManagedThreadId;
        static readonly MainThreadContext context = new MainThreadContext();
        static readonly List<(Object obj, double at)> delayed = new List<(Object, double)>();
        static readonly List<Object> doomed = new List<Object>();
        static double lastFrameReal = -1;

        public static bool IsMainThread => Thread.CurrentThread.ManagedThreadId == mainThreadId;
        public static void Post(Action a) => context.Post(_ => a(), null);

        static void TakeMainThread()
        {
            mainThreadId = Thread.CurrentThread.ManagedThreadId;
            SynchronizationContext.SetSynchronizationContext(context);
        }

        public static void Boot(Assembly game)
        {
            TakeMainThread();
            GameAssembly = game;
            QuitRequested = false;
            var methods = game == null ? new List<(MethodInfo, RuntimeInitializeLoadType)>() :
                (from t in SafeTypes(game)
                 from m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                 let a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()
                 where a != null && m.GetParameters().Length == 0 && !m.ContainsGenericParameters
                 select (m, a.loadType)).ToList();
            void RunAll(RuntimeInitializeLoadType type)
            {
                foreach (var (m, t) in methods)
                    if (t == type) Lifecycle.Call(null, m);
            }
            RunAll(RuntimeInitializeLoadType.SubsystemRegistration);
            RunAll(RuntimeInitializeLoadType.AfterAssembliesLoaded);
            RunAll(RuntimeInitializeLoadType.BeforeSplashScreen);
            RunAll(RuntimeInitializeLoadType.BeforeSceneLoad);
            SceneManagement.SceneManager.LoadFirstScene();
            RunAll(RuntimeInitializeLoadType.AfterSceneLoad);
        }

        static IEnumerable<Type> SafeTypes(Assembly a)
        {
            try { return a.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        // One frame.
        public static void Step()
        {
            TakeMainThread();
            AdvanceClocks();
            Raise(OnEarlyUpdate);
            SceneManagement.SceneManager.RunPendingLoads();

            Lifecycle.RunStarts();
            double budget = Time.scaledTime;
            int steps = 0, maxSteps = Math.Max(1, (int)Math.Ceiling(Time.maximumDeltaTime / Time.fixedDeltaTime));
            while (Time.fixedTimeValue + Time.fixedDeltaTime <= budget + 1e-9 && steps++ < maxSteps)
            {
                Time.fixedTimeValue += Time.fixedDeltaTime;
                Time.fixedUnscaledTimeValue += Time.fixedDeltaTime;
                Time.inFixed = true;
                try
                {
                    Lifecycle.RunPhase(m => m.FixedUpdate);
                    Raise(OnFixedUpdate);
                    // Unity's own step, unless the game simulates physics itself.
                    if (Physics.simulationMode == SimulationMode.FixedUpdate) Physics.Simulate(Time.fixedDeltaTime);
                    Coroutines.Tick(Coroutines.PhaseFixed);
                }
                finally { Time.inFixed = false; }
            }
            if (Time.fixedTimeValue + Time.fixedDeltaTime <= budget) Time.fixedTimeValue = budget;

            Lifecycle.RunStarts();
            Lifecycle.RunPhase(m => m.Update);
            Coroutines.Tick(Coroutines.PhaseUpdate);
            context.RunPending();
            Raise(OnUpdate);
            Lifecycle.RunPhase(m => m.LateUpdate);
            Raise(OnLateUpdate);
            Application.RaiseBeforeRender();
            Coroutines.Tick(Coroutines.PhaseEndOfFrame);
            Raise(OnEndOfFrame);
            DestroyQueued();
        }

        static void AdvanceClocks()
        {
            float dt;
            if (Paced)
            {
                double interval = Application.targetFrameRate > 0 ? 1.0 / Application.targetFrameRate : 1.0 / 60.0;
                if (lastFrameReal >= 0)
                {
                    double wait = lastFrameReal + interval - Time.clock.Elapsed.TotalSeconds;
                    if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
                }
                double now = Time.clock.Elapsed.TotalSeconds;
                dt = lastFrameReal < 0 ? (float)interval : (float)(now - lastFrameReal);
                lastFrameReal = now;
            }
            else
            {
                dt = Time.fixedDeltaTime;
                Time.virtualRealtime += dt;
            }
            dt = Math.Min(dt, Time.maximumDeltaTime);
            Time.frameCount++;
            Time.unscaledDelta = dt;
            Time.unscaledTimeValue += dt;
            Time.delta = dt * Time.timeScale;
            Time.scaledTime += Time.delta;
        }

        static void Raise(Action e)
        {
            if (e == null) return;
            foreach (Action h in e.GetInvocationList())
            {
                try { h(); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
        }

        // Loops Step while keepGoing says so and nothing asked the player to quit.
        public static void Run(Func<bool> keepGoing)
        {
            while (!QuitRequested && (keepGoing == null || keepGoing())) Step();
        }

        // Destroys everything, clears static state and puts time back to 0.
        public static void Reset()
        {
            TakeMainThread();
            foreach (var go in Object.Snapshot().OfType<GameObject>().Where(g => g.transform.parent == null).ToArray())
                Object.DestroyImmediate(go);
            // Objects that a teardown took off their root go whole, before the loose components.
            foreach (var o in Object.Snapshot().OrderBy(o => o is GameObject ? 0 : 1)) o.DestroyNow();
            lock (Object.Live) Object.Live.Clear();
            Lifecycle.Running.Clear();
            Coroutines.Clear();
            delayed.Clear();
            doomed.Clear();
            context.Clear();
            Time.ResetClocks();
            lastFrameReal = -1;
            QuitRequested = false;
            ExitCode = 0;
            Application.ClearEvents();
            SceneManagement.SceneManager.ResetScenes();
            PlayerPrefs.Forget();
            Resources.Forget();
            Raise(OnReset);
        }

        internal static void QueueDestroy(Object o) => doomed.Add(o);
        internal static void DestroyLater(Object o, double at) => delayed.Add((o, at));

        static void DestroyQueued()
        {
            for (int i = delayed.Count - 1; i >= 0; i--)
                if (delayed[i].at <= Time.timeAsDouble) { doomed.Add(delayed[i].obj); delayed.RemoveAt(i); }
            while (doomed.Count > 0)
            {
                var batch = doomed.ToArray();
                doomed.Clear();
                foreach (var o in batch) if (!o.destroyed) o.DestroyNow();
            }
        }

        // The main thread's SynchronizationContext: posted work runs between frames, in Step.
        sealed class MainThreadContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback cb, object state)> queue = new ConcurrentQueue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));
            public override void Send(SendOrPostCallback d, object state)
            {
                if (IsMainThread) { d(state); return; }
                using (var done = new ManualResetEventSlim())
                {
                    queue.Enqueue((s => { try { d(s); } finally { done.Set(); } }, state));
                    done.Wait();
                }
            }
            public override SynchronizationContext CreateCopy() => this;

            internal void RunPending()
            {
                int n = queue.Count;
                while (n-- > 0 && queue.TryDequeue(out var item))
                {
                    try { item.cb(item.state); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
            internal void Clear() { while (queue.TryDequeue(out _)) { } }
        }
    }
}
