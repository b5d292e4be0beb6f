// Stand-in for UnityEngine.GameObject: components, active state and the lifecycle messages that follow it.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }
    public enum SendMessageOptions { RequireReceiver = 0, DontRequireReceiver = 1 }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool activeSelfValue = true;
        internal int sceneHandle;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            sceneHandle = SceneManager.ActiveHandle;
            SceneManager.AddRoot(this);
            bool rect = components != null && components.Contains(typeof(RectTransform));
            AttachTransform(rect ? new RectTransform() : new Transform());
            if (components != null)
                foreach (var t in components)
                    if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }

        // Used by the cloner: a bare object with no activation yet.
        internal GameObject(string name, bool active, Transform transform)
        {
            this.name = name;
            activeSelfValue = active;
            sceneHandle = SceneManager.ActiveHandle;
            SceneManager.AddRoot(this);
            AttachTransform(transform);
        }

        internal void AttachTransform(Transform t)
        {
            t.attachedObject = this;
            components.Insert(0, t);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// Any int is kept here; Unity accepts only layers 0 to 31 and logs an error for any other
        /// value.
        /// </summary>
        public int layer { get; set; }
        public bool isStatic { get; set; }
        public Scene scene => new Scene(sceneHandle);
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => activeSelfValue && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (value == activeSelfValue || destroyed) return;
            bool wasActive = activeInHierarchy;
            activeSelfValue = value;
            bool isActive = activeInHierarchy;
            if (!wasActive && isActive) Lifecycle.Activate(this);
            else if (wasActive && !isActive) Lifecycle.Deactivate(this);
        }

        // ---- components ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (destroyed) return null;
            if (type == typeof(Transform)) return transform;
            if (type == typeof(RectTransform)) return ToRectTransform();
            if (Attribute.IsDefined(type, typeof(DisallowMultipleComponent), true) && components.Any(c => type.IsInstanceOfType(c)))
            {
                Debug.LogWarning($"The component {type.Name} can't be added to '{name}' because it already has one.");
                return null;
            }
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var need in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (need != null && GetComponent(need) == null && !need.IsAbstract) AddComponent(need);
            var comp = (Component)Activator.CreateInstance(type, true);
            comp.attachedObject = this;
            JsonUtility.FillSerializedFields(comp);
            components.Add(comp);
            Lifecycle.Added(comp);
            return comp;
        }

        RectTransform ToRectTransform()
        {
            if (transform is RectTransform r) return r;
            var old = transform;
            r = new RectTransform();
            r.CopyFrom(old);
            components.RemoveAt(0);
            AttachTransform(r);
            old.MarkDestroyed();
            return r;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public Component GetComponent(string type) => components.FirstOrDefault(c => !c.destroyed && c.GetType().Name == type);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public bool TryGetComponent(Type type, out Component component) { component = GetComponent(type); return component != null; }
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed && c is T).Cast<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public Component[] GetComponents(Type type) => components.Where(c => !c.destroyed && type.IsInstanceOfType(c)).ToArray();

        internal IEnumerable<GameObject> SelfAndDescendants(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var child in transform.children.ToArray())
                foreach (var g in child.gameObject.SelfAndDescendants(includeInactive)) yield return g;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false)
            => SelfAndDescendants(includeInactive).Select(g => g.GetComponent(type)).FirstOrDefault(c => c != null);
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => SelfAndDescendants(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
            => SelfAndDescendants(includeInactive).SelectMany(g => g.GetComponents(type)).ToArray();

        internal IEnumerable<GameObject> SelfAndAncestors(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) yield return t.gameObject;
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public Component GetComponentInParent(Type type, bool includeInactive = false)
            => SelfAndAncestors(includeInactive).Select(g => g.GetComponent(type)).FirstOrDefault(c => c != null);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => SelfAndAncestors(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();

        // ---- messages ----
        public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool any = false;
            foreach (var c in components.OfType<MonoBehaviour>().ToArray())
                any |= Lifecycle.CallByName(c, methodName, value);
            if (!any && options == SendMessageOptions.RequireReceiver)
                Debug.LogError($"SendMessage {methodName} has no receiver!");
        }
        /// <summary>
        /// The options argument is ignored and every object gets DontRequireReceiver, so no error
        /// is ever logged when nothing receives the message, unlike Unity, where RequireReceiver
        /// logs one.
        /// </summary>
        public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            foreach (var g in SelfAndDescendants(true).ToArray()) g.SendMessage(methodName, parameter, SendMessageOptions.DontRequireReceiver);
        }

        // ---- scene / lookup ----
        internal void MoveToScene(int handle)
        {
            foreach (var g in SelfAndDescendants(true))
            {
                if (g == this) SceneManager.RemoveRoot(g);
                g.sceneHandle = handle;
            }
            if (transform.parent == null) SceneManager.AddRoot(this);
        }

        public static GameObject Find(string name)
        {
            if (name.Contains("/"))
            {
                var parts = name.TrimStart('/').Split(new[] { '/' }, 2);
                foreach (var root in SceneManager.AllRoots())
                    if (root.name == parts[0] && root.activeInHierarchy)
                    {
                        var t = parts.Length > 1 ? root.transform.Find(parts[1]) : root.transform;
                        if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                    }
                return null;
            }
            return Snapshot().OfType<GameObject>().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        }
        /// <summary>
        /// A tag that is not defined just finds nothing in this stub, unlike Unity, which throws
        /// for an undefined tag.
        /// </summary>
        public static GameObject FindGameObjectWithTag(string tag) => Snapshot().OfType<GameObject>().FirstOrDefault(g => g.tag == tag && g.activeInHierarchy);

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // A Cylinder gets a MeshCollider here, whereas Unity gives it a CapsuleCollider. The
            // renderer and collider types are also added only where this assembly defines them,
            // while Unity always adds them.
            string collider = type == PrimitiveType.Sphere ? "SphereCollider" : type == PrimitiveType.Capsule ? "CapsuleCollider"
                : type == PrimitiveType.Cube ? "BoxCollider" : "MeshCollider";
            foreach (var n in new[] { "MeshFilter", "MeshRenderer", collider })
            {
                var t = typeof(GameObject).Assembly.GetType("UnityEngine." + n);
                if (t != null) go.AddComponent(t);
            }
            return go;
        }

        internal override void DestroyNow() => Lifecycle.DestroyGameObject(this);
    }
}
