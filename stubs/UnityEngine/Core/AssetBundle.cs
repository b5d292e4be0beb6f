// Stand-in for UnityEngine.AssetBundle: the engine's own bundle format can't be read here, so a bundle file is a zip whose
// entries are its assets by name; an image entry (PNG or JPEG) loads as a Texture2D through the texture stand-in. A file
// that is no such zip loads as no bundle.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        readonly Dictionary<string, Object> assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            var request = new AssetBundleCreateRequest();
            StandInPlayer.Post(() => { request.assetBundle = Read(path); request.Complete(); });
            return request;
        }

        static AssetBundle Read(string path)
        {
            try
            {
                using (var zip = ZipFile.OpenRead(path))
                {
                    var bundle = new AssetBundle { name = Path.GetFileNameWithoutExtension(path) };
                    foreach (var entry in zip.Entries)
                    {
                        var data = new MemoryStream();
                        using (var stream = entry.Open()) stream.CopyTo(data);
                        var texture = new Texture2D(2, 2) { name = Path.GetFileNameWithoutExtension(entry.Name) };
                        // An asset answers to its entry name and to its file name without the extension, as Unity's names do.
                        if (texture.LoadImage(data.ToArray())) bundle.assets[entry.FullName] = bundle.assets[texture.name] = texture;
                        else DestroyImmediate(texture);
                    }
                    return bundle;
                }
            }
            catch (Exception e) when (e is IOException || e is InvalidDataException || e is UnauthorizedAccessException)
            {
                Debug.LogError($"Unable to read header from archive file: {path}");
                return null;
            }
        }

        public bool Contains(string name) => assets.ContainsKey(name);
        public T LoadAsset<T>(string name) where T : Object => assets.TryGetValue(name, out var asset) ? asset as T : null;
        public void Unload(bool unloadAllLoadedObjects) => DestroyImmediate(this);
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle { get; internal set; }
    }

    public interface ISerializationCallbackReceiver
    {
        void OnBeforeSerialize();
        void OnAfterDeserialize();
    }
}
