// Stand-in for UnityEngine.SceneManagement: scenes are named containers of root objects; loading one makes an empty
// scene of that name and raises the events; Single mode destroys what is not kept with DontDestroyOnLoad or DontSave.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// A Scene value holds only a handle and looks up its Data on every access, so once its scene
    /// is unloaded it reports itself invalid, with a null name and build index -1. Loads and
    /// unloads wait as actions in pending and run when StandInPlayer.Step calls RunPendingLoads.
    /// Each load creates a fresh scene with no objects of its own.
    /// </summary>
    public enum LoadSceneMode { Single = 0, Additive = 1 }
    public enum LocalPhysicsMode { None = 0, Physics2D = 1, Physics3D = 2 }
    public enum UnloadSceneOptions { None = 0, UnloadAllEmbeddedSceneObjects = 1 }

    public struct LoadSceneParameters
    {
        public LoadSceneMode loadSceneMode;
        public LocalPhysicsMode localPhysicsMode;
        public LoadSceneParameters(LoadSceneMode mode) { loadSceneMode = mode; localPhysicsMode = LocalPhysicsMode.None; }
    }

    public struct Scene : IEquatable<Scene>
    {
        readonly int sceneHandle;
        internal Scene(int handle) { sceneHandle = handle; }
        SceneManager.Data D => SceneManager.Get(sceneHandle);

        public int handle => sceneHandle;
        public string name => D?.name;
        /// <summary>
        /// The path is built from the name under Assets/Scenes rather than read from a project, so
        /// it does not show where a real scene file would live.
        /// </summary>
        public string path => D != null ? "Assets/Scenes/" + D.name + ".unity" : null;
        public int buildIndex => D?.buildIndex ?? -1;
        public bool isLoaded => D != null && D.loaded;
        public bool IsValid() => D != null;
        public GameObject[] GetRootGameObjects() => D?.roots.Where(g => g).ToArray() ?? new GameObject[0];
        public void GetRootGameObjects(List<GameObject> roots) { roots.Clear(); roots.AddRange(GetRootGameObjects()); }

        public bool Equals(Scene other) => sceneHandle == other.sceneHandle;
        public override bool Equals(object obj) => obj is Scene s && s.sceneHandle == sceneHandle;
        public override int GetHashCode() => sceneHandle;
        public static bool operator ==(Scene a, Scene b) => a.sceneHandle == b.sceneHandle;
        public static bool operator !=(Scene a, Scene b) => a.sceneHandle != b.sceneHandle;
    }

    public static class SceneManager
    {
        internal sealed class Data
        {
            public int handle, buildIndex;
            public string name;
            public bool loaded;
            public readonly List<GameObject> roots = new List<GameObject>();
        }

        static readonly Dictionary<int, Data> scenes = new Dictionary<int, Data>();
        static readonly List<Data> loadedOrder = new List<Data>();
        static readonly List<string> buildNames = new List<string>();
        static readonly List<Action> pending = new List<Action>();
        static int nextHandle;
        static int activeHandle;
        static int ddolHandle;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        static SceneManager() { ResetScenes(); }

        internal static void ResetScenes()
        {
            scenes.Clear(); loadedOrder.Clear(); buildNames.Clear(); pending.Clear();
            sceneLoaded = null; sceneUnloaded = null; activeSceneChanged = null;
            ddolHandle = 0;
            activeHandle = Create(StandInPlayer.FirstScene).handle;
        }

        internal static Data Get(int handle) => scenes.TryGetValue(handle, out var d) ? d : null;
        internal static int ActiveHandle => activeHandle;

        // The hidden scene that DontDestroyOnLoad moves objects to.
        internal static int DontDestroyScene
        {
            get
            {
                if (ddolHandle == 0)
                {
                    var d = new Data { handle = ++nextHandle, name = "DontDestroyOnLoad", buildIndex = -1, loaded = true };
                    scenes[d.handle] = d;
                    ddolHandle = d.handle;
                }
                return ddolHandle;
            }
        }

        static int BuildIndexOf(string name)
        {
            int i = buildNames.IndexOf(name);
            if (i < 0) { buildNames.Add(name); i = buildNames.Count - 1; }
            return i;
        }

        static Data Create(string name)
        {
            var d = new Data { handle = ++nextHandle, name = name, buildIndex = BuildIndexOf(name), loaded = true };
            scenes[d.handle] = d;
            loadedOrder.Add(d);
            return d;
        }

        internal static void AddRoot(GameObject go)
        {
            var d = Get(go.sceneHandle) ?? Get(activeHandle);
            go.sceneHandle = d.handle;
            if (!d.roots.Contains(go)) d.roots.Add(go);
        }
        internal static void RemoveRoot(GameObject go) => Get(go.sceneHandle)?.roots.Remove(go);
        internal static IEnumerable<GameObject> AllRoots() => scenes.Values.SelectMany(d => d.roots).ToArray();
        internal static int RootIndex(GameObject go) => Get(go.sceneHandle)?.roots.IndexOf(go) ?? 0;
        internal static void SetRootIndex(GameObject go, int index)
        {
            var roots = Get(go.sceneHandle)?.roots;
            if (roots == null) return;
            roots.Remove(go);
            roots.Insert(Math.Max(0, Math.Min(index, roots.Count)), go);
        }

        internal static void LoadFirstScene()
        {
            var d = Get(activeHandle);
            Raise(() => sceneLoaded?.Invoke(new Scene(d.handle), LoadSceneMode.Single));
        }

        internal static void RunPendingLoads()
        {
            var work = pending.ToArray();
            pending.Clear();
            foreach (var a in work) a();
        }

        static void Raise(Action a)
        {
            try { a(); } catch (Exception e) { Debug.LogException(e); }
        }

        static void DoLoad(string name, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
                foreach (var old in loadedOrder.ToArray()) DoUnload(old);
            var d = Create(name);
            var previous = new Scene(activeHandle);
            if (mode == LoadSceneMode.Single || Get(activeHandle) == null || !Get(activeHandle).loaded) activeHandle = d.handle;
            Time.levelLoadTime = Time.scaledTime;
            Raise(() => sceneLoaded?.Invoke(new Scene(d.handle), mode));
            if (activeHandle == d.handle) Raise(() => activeSceneChanged?.Invoke(previous, new Scene(d.handle)));
        }

        static void DoUnload(Data d)
        {
            if (!d.loaded) return;
            // Objects flagged DontSave outlive their scene, as in Unity: they move to the hidden scene.
            foreach (var go in d.roots.ToArray())
                if ((go.hideFlags & HideFlags.DontSave) == HideFlags.DontSave) go.MoveToScene(DontDestroyScene);
                else Object.DestroyImmediate(go);
            d.loaded = false;
            loadedOrder.Remove(d);
            Raise(() => sceneUnloaded?.Invoke(new Scene(d.handle)));
            scenes.Remove(d.handle);
            if (activeHandle == d.handle && loadedOrder.Count > 0) activeHandle = loadedOrder[0].handle;
        }

        internal static string NameOf(int buildIndex) => buildIndex >= 0 && buildIndex < buildNames.Count ? buildNames[buildIndex] : null;
        static bool Known(string name, int buildIndex)
        {
            if (name != null) return true;
            Debug.LogError($"Scene with build index {buildIndex} couldn't be loaded because it has not been added to the build settings.");
            return false;
        }

        // Loads at the start of the next frame, as Unity does.
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        /// <summary>
        /// Any name loads, and an unseen name simply takes the next build index, whereas Unity logs
        /// that the scene is not in the build settings and loads nothing.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode) => pending.Add(() => DoLoad(sceneName, mode));
        public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex, LoadSceneMode.Single);
        /// <summary>
        /// Only build indices handed out by earlier loads resolve, so an index that no name has
        /// reached yet logs the build-settings error and loads nothing.
        /// </summary>
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) { var n = NameOf(sceneBuildIndex); if (Known(n, sceneBuildIndex)) LoadScene(n, mode); }
        public static Scene LoadScene(string sceneName, LoadSceneParameters parameters)
        {
            LoadScene(sceneName, parameters.loadSceneMode);
            return new Scene(nextHandle + 1);
        }

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) => LoadSceneAsync(sceneBuildIndex, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode)
        {
            var n = NameOf(sceneBuildIndex);
            return Known(n, sceneBuildIndex) ? LoadSceneAsync(n, mode) : null;
        }
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneParameters parameters) => LoadSceneAsync(sceneName, parameters.loadSceneMode);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            var op = new AsyncOperation();
            // Progress is 0.9 from the start, and the whole load then happens in one later frame
            // with no steps between. Unity instead climbs toward 0.9 during the load and stops
            // there only while allowSceneActivation is false.
            op.SetProgress(0.9f);
            void Try()
            {
                if (!op.allowSceneActivation) { pending.Add(Try); return; }
                DoLoad(sceneName, mode);
                op.Complete();
            }
            pending.Add(Try);
            return op;
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));
        public static AsyncOperation UnloadSceneAsync(int sceneBuildIndex) => UnloadSceneAsync(GetSceneByBuildIndex(sceneBuildIndex));
        public static AsyncOperation UnloadSceneAsync(Scene scene) => UnloadSceneAsync(scene, UnloadSceneOptions.None);
        public static AsyncOperation UnloadSceneAsync(Scene scene, UnloadSceneOptions options)
        {
            var d = Get(scene.handle);
            if (d == null || !d.loaded || loadedOrder.Count <= 1) return null;
            var op = new AsyncOperation();
            pending.Add(() => { DoUnload(d); op.Complete(); });
            return op;
        }

        public static Scene GetActiveScene() => new Scene(activeHandle);
        public static bool SetActiveScene(Scene scene)
        {
            var d = Get(scene.handle);
            if (d == null || !d.loaded || d.handle == ddolHandle) return false;
            if (d.handle == activeHandle) return true;
            var previous = new Scene(activeHandle);
            activeHandle = d.handle;
            Raise(() => activeSceneChanged?.Invoke(previous, scene));
            return true;
        }

        public static int sceneCount => loadedOrder.Count;
        public static Scene GetSceneAt(int index) => new Scene(loadedOrder[index].handle);
        public static Scene GetSceneByName(string name) => new Scene(loadedOrder.FirstOrDefault(d => d.name == name)?.handle ?? 0);
        public static Scene GetSceneByBuildIndex(int buildIndex) => new Scene(loadedOrder.FirstOrDefault(d => d.buildIndex == buildIndex)?.handle ?? 0);

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go == null || go.transform.parent != null || Get(scene.handle) == null) return;
            go.MoveToScene(scene.handle);
        }
    }

    // Build settings hold the scenes in the order they were first loaded.
    public static class SceneUtility
    {
        public static string GetScenePathByBuildIndex(int buildIndex)
        {
            var n = SceneManager.NameOf(buildIndex);
            return n == null ? "" : "Assets/Scenes/" + n + ".unity";
        }
    }
}
