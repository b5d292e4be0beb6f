// Stand-in for Unity's Instantiate: a deep copy of a hierarchy and its components by their serialized fields;
// references inside the copied hierarchy point at the copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloner
    {
        internal static Object Clone(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if (!Object.Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcRoot = original as GameObject ?? (original as Component)?.gameObject;
            if (srcRoot == null) return CloneAsset(original);

            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var rootCopy = CopyTree(srcRoot, map);
            rootCopy.name = srcRoot.name + "(Clone)";
            foreach (var pair in map.ToArray())
                if (pair.Key is Component sc && !(sc is Transform)) CopyFields(sc, pair.Value, map, typeof(Component));

            var t = rootCopy.transform;
            if (parent != null)
            {
                t.SetParent(parent, false);
                if (worldSpace && position == null) { t.position = srcRoot.transform.position; t.rotation = srcRoot.transform.rotation; }
            }
            if (position != null) t.position = position.Value;
            if (rotation != null) t.rotation = rotation.Value;

            if (rootCopy.activeInHierarchy) Lifecycle.Activate(rootCopy);
            return map[original];
        }

        static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            var st = src.transform;
            var tt = (Transform)Activator.CreateInstance(st.GetType(), true);
            var copy = new GameObject(src.name, src.activeSelf, tt) { tag = src.tag, layer = src.layer, isStatic = src.isStatic };
            map[src] = copy;
            map[st] = tt;
            if (st is RectTransform sr)
            {
                var r = (RectTransform)tt;
                r.anchorMin = sr.anchorMin; r.anchorMax = sr.anchorMax; r.pivot = sr.pivot; r.sizeDelta = sr.sizeDelta;
                r.anchoredPosition3D = sr.anchoredPosition3D;
            }
            else tt.localPosition = st.localPosition;
            tt.localRotation = st.localRotation;
            tt.localScale = st.localScale;

            foreach (var c in src.components.Skip(1).Where(c => !c.destroyed))
            {
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                cc.attachedObject = copy;
                copy.components.Add(cc);
                map[c] = cc;
                if (c is Behaviour b) ((Behaviour)cc).enabledValue = b.enabled;
            }
            foreach (var child in st.children)
            {
                var cg = CopyTree(child.gameObject, map);
                SceneManagement.SceneManager.RemoveRoot(cg);
                cg.transform.parentTransform = tt;
                tt.children.Add(cg.transform);
            }
            return copy;
        }

        /// <summary>
        /// Unity copies only an asset's serialized fields and gives the copy its own instances of
        /// [Serializable] class values. This stub copies every field through CopyFields. With no
        /// map, CopyValue also hands the original's instances of such classes to the copy, so the
        /// original and the copy share them. Only arrays, lists and dictionaries come out as new
        /// collections.
        /// </summary>
        static Object CloneAsset(Object original)
        {
            var copy = (Object)CreateInstance(original.GetType());
            if (copy.GetInstanceID() == 0) copy.Register();
            CopyFields(original, copy, null, typeof(Object));
            copy.name = original.name + "(Clone)";
            if (copy is ScriptableObject so) so.Awaken();
            return copy;
        }

        // Copies the fields declared below `stopAt`: serialized ones deeply, engine objects through the map.
        // The engine's own components (stand-ins) keep all their state but event handlers, as Unity's native side does.
        // Assets (no map) copy every field, arrays and lists as new collections.
        static void CopyFields(object src, object dst, Dictionary<Object, Object> map, Type stopAt)
        {
            for (var t = src.GetType(); t != null && t != stopAt && t != typeof(object); t = t.BaseType)
            {
                if (t == typeof(MonoBehaviour) || t == typeof(Behaviour)) continue;
                bool engine = t.Assembly == typeof(Object).Assembly;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsLiteral) continue;
                    if (map != null && !(engine ? !typeof(Delegate).IsAssignableFrom(f.FieldType) : JsonUtility.IsSerialized(f))) continue;
                    f.SetValue(dst, CopyValue(f.GetValue(src), map, 0));
                }
            }
        }

        static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            switch (v)
            {
                case null: return null;
                case string _: return v;
                case Object o: return map != null && map.TryGetValue(o, out var m) ? m : o;
                case Array a:
                {
                    var copy = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) copy.SetValue(CopyValue(a.GetValue(i), map, depth + 1), i);
                    return copy;
                }
                case IList list when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                {
                    var copy = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var item in list) copy.Add(CopyValue(item, map, depth + 1));
                    return copy;
                }
                case IDictionary dict when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(Dictionary<,>):
                {
                    var copy = (IDictionary)Activator.CreateInstance(v.GetType());
                    foreach (DictionaryEntry e in dict) copy[CopyValue(e.Key, map, depth + 1)] = CopyValue(e.Value, map, depth + 1);
                    return copy;
                }
            }
            var type = v.GetType();
            if (map == null || type.IsPrimitive || type.IsEnum || depth > 10) return v;
            if (type.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(type)
                && (type.IsValueType || !(type.Namespace ?? "").StartsWith("System")))
            {
                object copy = type.IsValueType ? v : CreateInstance(type);
                if (copy != null && !type.IsValueType)
                {
                    CopyFieldsOfPlain(v, copy, map, depth + 1);
                    return copy;
                }
            }
            return v;
        }

        static void CopyFieldsOfPlain(object src, object dst, Dictionary<Object, Object> map, int depth)
        {
            for (var t = src.GetType(); t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsLiteral && JsonUtility.IsSerialized(f)) f.SetValue(dst, CopyValue(f.GetValue(src), map, depth));
        }

        static object CreateInstance(Type type)
        {
            try { return Activator.CreateInstance(type, true); }
            catch (MissingMethodException) { return RuntimeHelpers.GetUninitializedObject(type); }
        }
    }
}
