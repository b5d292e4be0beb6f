// Stand-in for UnityEngine.Object: identity, Unity's null rules, Destroy/Instantiate/Find, kept in a live-object registry.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Objects get increasing positive ids from a shared counter and stay in Live until destroyed,
    /// so every Find walks Live in ascending id order. A plain Destroy only flags the object and
    /// hands it to StandInPlayer, which tears it down at the end of the frame. DestroyImmediate
    /// tears it down at once through the virtual DestroyNow.
    /// </summary>
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }

    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public class Object
    {
        static int nextId;
        // Every live object by instance id, in creation order.
        internal static readonly SortedDictionary<int, Object> Live = new SortedDictionary<int, Object>();

        int instanceId;
        string objectName = "";
        internal bool destroyed;
        internal bool destroyQueued;

        public Object() { Register(); }

        internal void Register()
        {
            instanceId = System.Threading.Interlocked.Increment(ref nextId);
            lock (Live) Live[instanceId] = this;
        }

        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => instanceId;
        public EntityId GetEntityId() => new EntityId(instanceId);
        public override int GetHashCode() => instanceId;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override string ToString() => $"{name} ({GetType().FullName})";

        internal static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = ReferenceEquals(a, null), bn = ReferenceEquals(b, null);
            if (an && bn) return true;
            if (bn) return a.destroyed;
            if (an) return b.destroyed;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);

        // ---- destruction ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj)) return;
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); return; }
            if (t > 0f) { StandInPlayer.DestroyLater(obj, Time.time + t); return; }
            obj.destroyQueued = true;
            StandInPlayer.QueueDestroy(obj);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// allowDestroyingAssets is ignored and every live object is destroyed at once, whereas
        /// Unity refuses to destroy an asset unless this is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!Alive(obj)) return;
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); return; }
            obj.DestroyNow();
        }

        // Runs the object's own teardown (messages, detaching) and marks it dead.
        internal virtual void DestroyNow() => MarkDestroyed();

        internal void MarkDestroyed()
        {
            destroyed = true;
            lock (Live) Live.Remove(instanceId);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (!Alive(go)) return;
            go.transform.root.gameObject.MoveToScene(SceneManagement.SceneManager.DontDestroyScene);
        }

        // ---- instantiation ----
        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Instantiate((Object)original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Instantiate((Object)original, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Instantiate((Object)original, position, rotation, parent);

        public static Object Instantiate(Object original) => Cloner.Clone(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => Cloner.Clone(original, parent, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Cloner.Clone(original, parent, instantiateInWorldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Cloner.Clone(original, null, false, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Cloner.Clone(original, parent, false, position, rotation);

        // ---- finding ----
        internal static List<Object> Snapshot()
        {
            lock (Live) return Live.Values.ToList();
        }

        static bool InScene(Object o, bool includeInactive)
        {
            if (o.destroyed) return false;
            if (o is GameObject g) return includeInactive || g.activeInHierarchy;
            if (o is Component c) return Alive(c.gameObject) && (includeInactive || c.gameObject.activeInHierarchy);
            return true;
        }

        /// <summary>
        /// sortMode is ignored, and results always come in ascending instance id order. Unity
        /// promises that order only for InstanceID, but None gives the same order here.
        /// </summary>
        public static Object[] FindObjectsByType(Type type, FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode)
        {
            bool inc = findObjectsInactive == FindObjectsInactive.Include;
            return Snapshot().Where(o => type.IsInstanceOfType(o) && InScene(o, inc)).ToArray();
        }
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) => FindObjectsByType(type, FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => FindObjectsByType(typeof(T), findObjectsInactive, sortMode).Cast<T>().ToArray();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
            => FindObjectsByType<T>(includeInactive ? FindObjectsInactive.Include : FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID);

        public static Object FindFirstObjectByType(Type type, FindObjectsInactive findObjectsInactive = FindObjectsInactive.Exclude)
        {
            bool inc = findObjectsInactive == FindObjectsInactive.Include;
            return Snapshot().FirstOrDefault(o => type.IsInstanceOfType(o) && InScene(o, inc));
        }
        public static T FindFirstObjectByType<T>() where T : Object => (T)FindFirstObjectByType(typeof(T));
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => (T)FindFirstObjectByType(typeof(T), findObjectsInactive);
        public static T FindAnyObjectByType<T>() where T : Object => (T)FindFirstObjectByType(typeof(T));
        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => (T)FindFirstObjectByType(typeof(T), findObjectsInactive);
        public static T FindObjectOfType<T>() where T : Object => (T)FindFirstObjectByType(typeof(T));
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object
            => (T)FindFirstObjectByType(typeof(T), includeInactive ? FindObjectsInactive.Include : FindObjectsInactive.Exclude);
    }

    // Stand-in for UnityEngine.EntityId: an object's identity as a value.
    public struct EntityId : IEquatable<EntityId>
    {
        readonly int id;
        public EntityId(int id) { this.id = id; }
        public bool Equals(EntityId other) => id == other.id;
        public override bool Equals(object obj) => obj is EntityId e && e.id == id;
        public override int GetHashCode() => id;
        public override string ToString() => id.ToString();
        public static bool operator ==(EntityId a, EntityId b) => a.id == b.id;
        public static bool operator !=(EntityId a, EntityId b) => a.id != b.id;
    }
}
