// Stand-in for UnityEngine.ScriptableObject, TextAsset and Resources: assets come from `Resources/` beside the game
// assembly; a TextAsset from a .json/.txt/.bytes file, a ScriptableObject filled from its JSON file, an AudioClip from
// its .wav file; missing gives null.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type) => CreateInstance(type, null);

        // A loaded asset has its data before it wakes.
        internal static ScriptableObject CreateInstance(Type type, string json)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            JsonUtility.FillSerializedFields(so);
            if (json != null) JsonUtility.FromJsonOverwrite(json, so);
            so.Awaken();
            return so;
        }

        internal void Awaken()
        {
            Lifecycle.Call(this, Lifecycle.FindMethod(GetType(), "Awake", Type.EmptyTypes));
            Lifecycle.Call(this, Lifecycle.FindMethod(GetType(), "OnEnable", Type.EmptyTypes));
        }

        internal override void DestroyNow()
        {
            Lifecycle.Call(this, Lifecycle.FindMethod(GetType(), "OnDisable", Type.EmptyTypes));
            Lifecycle.Call(this, Lifecycle.FindMethod(GetType(), "OnDestroy", Type.EmptyTypes));
            MarkDestroyed();
        }
    }

    public class TextAsset : Object
    {
        readonly byte[] data;
        public TextAsset() : this("") { }
        public TextAsset(string text) { data = Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(byte[] bytes) { data = bytes; }
        public string text => Encoding.UTF8.GetString(data).TrimStart('\uFEFF');
        public byte[] bytes => (byte[])data.Clone();
        public override string ToString() => text;
    }

    public class ResourceRequest : AsyncOperation
    {
        internal Object loaded;
        public Object asset => loaded;
    }

    public static class Resources
    {
        /// <summary>
        /// The trailing empty extension lets a path that already names its extension, such as one
        /// ending in .txt, resolve to that file. Unity's Resources.Load wants the extension left
        /// off and finds nothing for such a path.
        /// </summary>
        static readonly string[] extensions = { ".json", ".txt", ".bytes", ".asset", ".csv", ".xml", ".wav", "" };
        static readonly Dictionary<(string, Type), Object> cache = new Dictionary<(string, Type), Object>();

        internal static void Forget() => cache.Clear();

        static string Root => Path.Combine(StandInPlayer.GameDirectory, "Resources");

        static string FileFor(string path)
        {
            foreach (var ext in extensions)
            {
                var f = Path.Combine(Root, path + ext);
                if (File.Exists(f)) return f;
            }
            return null;
        }

        static Object FromFile(string file, Type type)
        {
            string name = Path.GetFileNameWithoutExtension(file);
            if (file.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
                return type.IsAssignableFrom(typeof(AudioClip)) ? AudioClip.FromWav(name, File.ReadAllBytes(file)) : null;
            if (type.IsAssignableFrom(typeof(TextAsset)))
                return new TextAsset(File.ReadAllBytes(file)) { name = name };
            if (typeof(ScriptableObject).IsAssignableFrom(type) && !type.IsAbstract)
            {
                var so = ScriptableObject.CreateInstance(type, File.ReadAllText(file));
                so.name = name;
                return so;
            }
            return null;
        }

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path) => Load(path, typeof(Object));
        public static Object Load(string path, Type systemTypeInstance)
        {
            var key = (path, systemTypeInstance);
            if (cache.TryGetValue(key, out var hit) && hit) return hit;
            var file = FileFor(path);
            var asset = file == null ? null : FromFile(file, systemTypeInstance);
            if (asset != null) cache[key] = asset;
            return asset;
        }

        public static T[] LoadAll<T>(string path) where T : Object => LoadAll(path, typeof(T)).Cast<T>().ToArray();
        public static Object[] LoadAll(string path) => LoadAll(path, typeof(Object));
        public static Object[] LoadAll(string path, Type systemTypeInstance)
        {
            var dir = Path.Combine(Root, path);
            var result = new List<Object>();
            var single = FileFor(path);
            if (single != null) result.Add(Load(path, systemTypeInstance));
            if (Directory.Exists(dir))
                foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                {
                    var rel = Path.GetRelativePath(Root, f);
                    rel = Path.Combine(Path.GetDirectoryName(rel), Path.GetFileNameWithoutExtension(rel)).Replace('\\', '/');
                    result.Add(Load(rel, systemTypeInstance));
                }
            return result.Where(o => o != null).Distinct().ToArray();
        }

        public static ResourceRequest LoadAsync<T>(string path) where T : Object => LoadAsync(path, typeof(T));
        public static ResourceRequest LoadAsync(string path) => LoadAsync(path, typeof(Object));
        public static ResourceRequest LoadAsync(string path, Type type)
        {
            var req = new ResourceRequest();
            StandInPlayer.Post(() => { req.loaded = Load(path, type); req.Complete(); });
            return req;
        }

        public static void UnloadAsset(Object assetToUnload)
        {
            foreach (var k in cache.Where(p => p.Value == (object)assetToUnload).Select(p => p.Key).ToArray()) cache.Remove(k);
        }

        public static AsyncOperation UnloadUnusedAssets()
        {
            var op = new AsyncOperation();
            // Frees nothing: the operation only completes once the posted action runs, and the
            // cache keeps every loaded asset. Unity instead unloads assets that nothing
            // references.
            StandInPlayer.Post(op.Complete);
            return op;
        }
    }
}
