// Stand-in for the Unity player's script lifecycle: finds the messages (Awake, OnEnable, Start, Update, ...) by reflection and calls them in order.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class Lifecycle
    {
        internal sealed class Messages
        {
            public MethodInfo Awake, OnEnable, Start, Update, FixedUpdate, LateUpdate, OnDisable, OnDestroy,
                OnApplicationQuit, OnApplicationPause, OnApplicationFocus;
            public int Order;
        }

        static readonly Dictionary<Type, Messages> cache = new Dictionary<Type, Messages>();
        // The enabled behaviours on active objects, in execution order.
        internal static readonly List<MonoBehaviour> Running = new List<MonoBehaviour>();

        internal static MethodInfo FindMethod(Type type, string name, params Type[] args)
        {
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
            {
                var m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, args, null);
                if (m != null) return m;
            }
            return null;
        }

        // Messages by name, found once per type (the physics step sends them every fixed step).
        static readonly Dictionary<(Type, string, bool), MethodInfo> byName = new Dictionary<(Type, string, bool), MethodInfo>();

        internal static MethodInfo FindMethod(Type type, string name, bool withArgument)
        {
            lock (byName)
            {
                if (byName.TryGetValue((type, name, withArgument), out var found)) return found;
                for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(object) && found == null; t = t.BaseType)
                    foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (m.Name == name && m.GetParameters().Length == (withArgument ? 1 : 0)) { found = m; break; }
                return byName[(type, name, withArgument)] = found;
            }
        }

        internal static Messages Of(Type type)
        {
            lock (cache)
            {
                if (cache.TryGetValue(type, out var m)) return m;
                m = new Messages
                {
                    Awake = FindMethod(type, "Awake", Type.EmptyTypes),
                    OnEnable = FindMethod(type, "OnEnable", Type.EmptyTypes),
                    Start = FindMethod(type, "Start", Type.EmptyTypes),
                    Update = FindMethod(type, "Update", Type.EmptyTypes),
                    FixedUpdate = FindMethod(type, "FixedUpdate", Type.EmptyTypes),
                    LateUpdate = FindMethod(type, "LateUpdate", Type.EmptyTypes),
                    OnDisable = FindMethod(type, "OnDisable", Type.EmptyTypes),
                    OnDestroy = FindMethod(type, "OnDestroy", Type.EmptyTypes),
                    OnApplicationQuit = FindMethod(type, "OnApplicationQuit", Type.EmptyTypes),
                    OnApplicationPause = FindMethod(type, "OnApplicationPause", typeof(bool)),
                    OnApplicationFocus = FindMethod(type, "OnApplicationFocus", typeof(bool)),
                };
                var order = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder), true);
                m.Order = order?.order ?? 0;
                cache[type] = m;
                return m;
            }
        }

        // Calls a message; an exception is logged as Unity does and the frame goes on.
        internal static object Call(object target, MethodInfo m, params object[] args)
        {
            if (m == null) return null;
            try { return m.Invoke(target, args.Length == 0 ? null : args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, target as Object); }
            catch (Exception e) { Debug.LogException(e, target as Object); }
            return null;
        }

        internal static bool CallByName(MonoBehaviour mb, string name, object arg)
        {
            var m = (arg != null ? FindMethod(mb.GetType(), name, true) : null) ?? FindMethod(mb.GetType(), name, false);
            if (m == null) return false;
            Call(mb, m, m.GetParameters().Length == 1 ? new[] { arg } : new object[0]);
            return true;
        }

        // ---- state changes ----
        internal static void Added(Component c)
        {
            if (c is MonoBehaviour mb && c.gameObject.activeInHierarchy)
            {
                Awake(mb);
                if (mb.enabled && !mb.destroyed && mb.gameObject.activeInHierarchy) Enable(mb);
            }
        }

        static void Awake(MonoBehaviour mb)
        {
            if (mb.awoken) return;
            mb.awoken = true;
            Call(mb, Of(mb.GetType()).Awake);
        }

        static void Enable(MonoBehaviour mb)
        {
            if (mb.enableCalled) return;
            mb.enableCalled = true;
            int order = Of(mb.GetType()).Order, i = Running.Count;
            while (i > 0 && Of(Running[i - 1].GetType()).Order > order) i--;
            Running.Insert(i, mb);
            Call(mb, Of(mb.GetType()).OnEnable);
        }

        static void Disable(MonoBehaviour mb)
        {
            if (!mb.enableCalled) return;
            mb.enableCalled = false;
            Running.Remove(mb);
            Call(mb, Of(mb.GetType()).OnDisable);
        }

        internal static void EnabledChanged(MonoBehaviour mb)
        {
            if (!mb.gameObject.activeInHierarchy) return;
            if (mb.enabled) { Awake(mb); if (mb.enabled) Enable(mb); }
            else Disable(mb);
        }

        // go and the objects under it whose own active flags are set, in hierarchy order.
        static List<GameObject> ActiveChain(GameObject go)
        {
            var list = new List<GameObject>();
            void Walk(GameObject g)
            {
                if ((g != go && !g.activeSelf) || g.destroyed) return;
                list.Add(g);
                foreach (var ch in g.transform.children.ToArray()) Walk(ch.gameObject);
            }
            Walk(go);
            return list;
        }

        static List<GameObject> All(GameObject go)
        {
            var list = new List<GameObject>();
            void Walk(GameObject g) { list.Add(g); foreach (var ch in g.transform.children.ToArray()) Walk(ch.gameObject); }
            Walk(go);
            return list;
        }

        internal static void Activate(GameObject go)
        {
            foreach (var g in ActiveChain(go))
                foreach (var mb in g.components.OfType<MonoBehaviour>().ToArray())
                {
                    if (mb.destroyed || !g.activeInHierarchy) continue;
                    Awake(mb);
                    if (mb.enabled && !mb.destroyed && g.activeInHierarchy) Enable(mb);
                }
        }

        internal static void Deactivate(GameObject go)
        {
            foreach (var g in ActiveChain(go))
                foreach (var mb in g.components.OfType<MonoBehaviour>().ToArray())
                {
                    Disable(mb);
                    Coroutines.Stop(mb, c => true);
                }
        }

        internal static void DestroyGameObject(GameObject go)
        {
            if (go.destroyed) return;
            var all = All(go);
            foreach (var g in all) g.destroyQueued = true;
            if (go.activeInHierarchy)
                foreach (var g in all)
                    foreach (var mb in g.components.OfType<MonoBehaviour>().ToArray()) Disable(mb);
            foreach (var g in all)
                foreach (var c in g.components.ToArray())
                    if (c is MonoBehaviour mb) Teardown(mb);
            var parent = go.transform.parent;
            if (parent != null) parent.children.Remove(go.transform);
            else SceneManagement.SceneManager.RemoveRoot(go);
            foreach (var g in all)
            {
                foreach (var c in g.components) c.MarkDestroyed();
                g.MarkDestroyed();
            }
        }

        internal static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            c.destroyQueued = true;
            if (c is MonoBehaviour mb) { Disable(mb); Teardown(mb); }
            c.gameObject?.components.Remove(c);
            c.MarkDestroyed();
        }

        static void Teardown(MonoBehaviour mb)
        {
            Coroutines.Stop(mb, c => true);
            Coroutines.CancelInvoke(mb, null);
            if (mb.awoken) Call(mb, Of(mb.GetType()).OnDestroy);
            mb.CancelDestroyToken();
        }

        // ---- frame phases ----
        internal static void RunStarts()
        {
            foreach (var mb in Running.ToArray())
            {
                if (mb.started || !mb.enableCalled || mb.destroyed) continue;
                mb.started = true;
                if (Call(mb, Of(mb.GetType()).Start) is IEnumerator routine && mb.gameObject.activeInHierarchy)
                    Coroutines.Start(mb, routine, "Start");
            }
        }

        internal static void RunPhase(Func<Messages, MethodInfo> pick)
        {
            foreach (var mb in Running.ToArray())
            {
                if (!mb.started || !mb.enableCalled || mb.destroyed) continue;
                var m = pick(Of(mb.GetType()));
                if (m != null) Call(mb, m);
            }
        }

        internal static void Broadcast(Func<Messages, MethodInfo> pick, params object[] args)
        {
            foreach (var mb in Running.ToArray())
            {
                if (mb.destroyed) continue;
                var m = pick(Of(mb.GetType()));
                if (m != null) Call(mb, m, args);
            }
        }
    }
}
