/*
 * Handles signed content updates: checks a release description, downloads its asset bundles,
 * mounts them and serves texture loads from them before Resources. Verify checks an RSA signature
 * with the key in Settings, then bounds every field. Download and ValidFile compare each bundle
 * file's size and SHA-256 with the release. Mount swaps the loaded bundles and the override map
 * only when every bundle loads. Commit stores the accepted envelope as active.json, and Prune
 * deletes bundle files the release does not list. mounted and mountedHashes stay index-aligned
 * across calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Networking;
using Object=UnityEngine.Object;

public static class StudyContentUpdates
{
    [Serializable]
    public class Config
    {
        /// <summary>
        /// api is the base URL that pack paths are appended to; modulus and exponent are the base64
        /// parts of the RSA public key Verify uses.
        /// </summary>
        public string api,modulus,exponent;
        public int clientBuild,bundledRevision;
    }

    [Serializable]
    public class Envelope
    {
        /// <summary>
        /// Both fields are base64; the signature covers the decoded payload bytes, which hold the
        /// Release JSON.
        /// </summary>
        public string payload,signature;
    }

    [Serializable]
    public class Release
    {
        public int schema,revision,minClientBuild;
        public string platform;
        public Pack[] bundles;
    }

    [Serializable]
    public class Pack
    {
        public string sha256,url;
        public long bytes;
        public Asset[] assets;
    }

    [Serializable]
    public class Asset
    {
        public string resource,asset;
    }

    private static Config configuration;
    /// <summary>
    /// Maps a resource path to the bundle and asset name that Load reads instead of Resources.
    /// </summary>
    private static readonly Dictionary<string,Tuple<AssetBundle,string>> overrides=new Dictionary<string,Tuple<AssetBundle,string>>();
    private static List<AssetBundle> mounted=new List<AssetBundle>();
    private static List<string> mountedHashes=new List<string>();

    public static Config Settings
    {
        get
        {
            // Loaded once from the Updates/Client text asset and cached.
            if(configuration==null)
            {
                TextAsset data=Resources.Load<TextAsset>("Updates/Client");
                configuration=JsonUtility.FromJson<Config>(data.text);
            }
            return configuration;
        }
    }

    public static string Platform
    {
        get
        {
            // The editor check comes first, so play mode in the editor uses its own folder and
            // release; unlisted platforms fall back to windows.
            if(Application.isEditor)return"editor";
            if(Application.platform==RuntimePlatform.Android)return"android";
            if(Application.platform==RuntimePlatform.IPhonePlayer)return"ios";
            if(Application.platform==RuntimePlatform.WebGLPlayer)return"webgl";
            return"windows";
        }
    }

    public static string Root{get{return Path.Combine(Application.persistentDataPath,"ContentUpdates",Platform);}}
    public static bool Ready{get;private set;}

    public static void BeginCheck(){Ready=false;}
    public static void AllowLogin(){Ready=true;}

    /// <summary>
    /// Accepts an absolute https address, or plain http only when the host is loopback.
    /// </summary>
    public static bool SafeApi(string value)
    {
        Uri uri;
        return Uri.TryCreate(value,UriKind.Absolute,out uri)&&
        (uri.Scheme=="https"||(uri.Scheme=="http"&&uri.IsLoopback));
    }

    /// <summary>
    /// Sets release and returns true only when every check passes; any exception, such as bad
    /// base64 or JSON, gives false.
    /// </summary>
    public static bool Verify(string json,out Release release)
    {
        release=null;
        try
        {
            // Caps the input at 128 KiB of text before parsing.
            if(string.IsNullOrEmpty(json)||json.Length>128*1024)return false;
            Envelope envelope=JsonUtility.FromJson<Envelope>(json);
            byte[] payload=Convert.FromBase64String(envelope.payload);
            byte[] signature=Convert.FromBase64String(envelope.signature);
            using(RSA rsa=RSA.Create())
            {
                rsa.ImportParameters(new RSAParameters
                {
                    Modulus=Convert.FromBase64String(Settings.modulus),
                    Exponent=Convert.FromBase64String(Settings.exponent)
                });
                // The signature must be PKCS#1 v1.5 over SHA-256 of the payload bytes.
                if(!rsa.VerifyData(payload,signature,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1))return false;
            }
            Release candidate=JsonUtility.FromJson<Release>(System.Text.Encoding.UTF8.GetString(payload));
            // Besides schema and platform, the revision may not fall below bundledRevision and at
            // most 64 packs are allowed.
            if(candidate==null||candidate.schema!=1||candidate.platform!=Platform||
            candidate.revision<Settings.bundledRevision||candidate.minClientBuild<1||candidate.bundles==null||
            candidate.bundles.Length>64)return false;
            long total=0;
            HashSet<string> seen=new HashSet<string>();
            foreach(Pack pack in candidate.bundles)
            {
                // Each pack needs a lowercase 64-hex hash, a size from 1 byte to 512 MiB, at most
                // 512 assets and a url equal to the exact path built from platform and hash.
                if(!Regex.IsMatch(pack.sha256??"",@"\A[a-f0-9]{64}\z")||pack.bytes<=0||pack.bytes>512L*1024*1024||
                pack.assets==null||pack.assets.Length>512||
                pack.url!="/updates/v1/files/"+Platform+"/"+pack.sha256+".bundle")return false;
                total+=pack.bytes;
                // The running sum caps the whole release at 1 GiB.
                if(total>1024L*1024*1024)return false;
                foreach(Asset item in pack.assets)
                {
                    // Resource paths must start with one of the listed folders and be unique
                    // across all packs, so map.Add in Mount never meets a duplicate for a verified
                    // release.
                    if(!Regex.IsMatch(item.resource??"",@"\A(MenuModes|MapScreenshots|ProfilePortraits|HudPortraits|MobileUI|MenuIcons)/[A-Za-z0-9_/-]+\z")||
                    item.resource.Contains("..")||!seen.Add(item.resource)||string.IsNullOrWhiteSpace(item.asset)||
                    item.asset.Contains(".."))return false;
                }
            }
            release=candidate;return true;
        }
        catch{return false;}
    }

    public static string FileFor(Pack pack){return Path.Combine(Root,pack.sha256+".bundle");}

    public static bool ValidFile(Pack pack)
    {
        try
        {
            string path=FileFor(pack);
            // Size is checked first, so a file of the wrong length is rejected without hashing.
            if(!File.Exists(path)||new FileInfo(path).Length!=pack.bytes)return false;
            // BitConverter writes dash-separated uppercase hex, so dashes are removed and case
            // lowered to match the lowercase hash.
            using(SHA256 hashAlgorithm=SHA256.Create())
            using(FileStream stream=File.OpenRead(path))
            return BitConverter.ToString(hashAlgorithm.ComputeHash(stream)).Replace("-","").ToLowerInvariant()==pack.sha256;
        }
        catch{return false;}
    }

    public static string CachedEnvelope()
    {
        try{return File.ReadAllText(Path.Combine(Root,"active.json"));}
        catch{return"";}
    }

    /// <summary>
    /// Sums declared sizes of packs that fail ValidFile; Download uses it as the progress total.
    /// </summary>
    public static long MissingBytes(Release release)
    {
        long total=0;
        foreach(Pack pack in release.bundles)if(!ValidFile(pack))total+=pack.bytes;
        return total;
    }

    /// <summary>
    /// Progress is a fraction of the missing bytes: with missing packs of 30 and 70 MB, finishing
    /// the first reports 0.3. Any failure calls done(false) and stops, leaving files already moved
    /// in place.
    /// </summary>
    public static IEnumerator Download(Release release,Action<float,string> progress,Action<bool> done)
    {
        Directory.CreateDirectory(Root);
        long total=MissingBytes(release),completed=0;
        foreach(Pack pack in release.bundles)
        {
            if(ValidFile(pack))continue;
            // Each bundle goes to a .part file and gets its final name only after size and hash
            // match.
            string temporary=FileFor(pack)+".part";
            if(File.Exists(temporary))File.Delete(temporary);
            using(UnityWebRequest request=UnityWebRequest.Get(Settings.api.TrimEnd('/')+pack.url))
            {
                request.downloadHandler=new DownloadHandlerFile(temporary){removeFileOnAbort=true};
                request.timeout=180;request.redirectLimit=0;
                UnityWebRequestAsyncOperation operation=request.SendWebRequest();
                while(!operation.isDone)
                {
                    // Stops once more bytes arrive than the pack declares.
                    if((long)request.downloadedBytes>pack.bytes){request.Abort();break;}
                    progress(total==0?1:(float)(completed+(long)request.downloadedBytes)/total,
                        "Baixando atualização...");
                    yield return null;
                }
                if(request.result!=UnityWebRequest.Result.Success||!File.Exists(temporary)||
                new FileInfo(temporary).Length!=pack.bytes)
                {if(File.Exists(temporary))File.Delete(temporary);done(false);yield break;}
            }
            bool matches;
            using(SHA256 hashAlgorithm=SHA256.Create())
            using(FileStream stream=File.OpenRead(temporary))
            matches=BitConverter.ToString(hashAlgorithm.ComputeHash(stream)).Replace("-","").ToLowerInvariant()==pack.sha256;
            if(!matches)
            {File.Delete(temporary);done(false);yield break;}
            // A file already at that name failed ValidFile above, so it is replaced.
            if(File.Exists(FileFor(pack)))File.Delete(FileFor(pack));
            File.Move(temporary,FileFor(pack));
            completed+=pack.bytes;progress(total==0?1:(float)completed/total,"Verificando arquivos...");
            yield return null;
        }
        done(true);
    }

    /// <summary>
    /// Bundles already mounted with the same hash are reused instead of loaded twice. Any failure
    /// unloads only bundles this call loaded and leaves the previous mount and overrides in place.
    /// </summary>
    public static IEnumerator Mount(Release release,Action<bool> done)
    {
        List<AssetBundle> next=new List<AssetBundle>();
        List<string> nextHashes=new List<string>();
        Dictionary<string,Tuple<AssetBundle,string>> map=new Dictionary<string,Tuple<AssetBundle,string>>();
        foreach(Pack pack in release.bundles)
        {
            if(!ValidFile(pack))
            {
                foreach(AssetBundle bundle in next)if(!mounted.Contains(bundle))bundle.Unload(false);done(false);yield break;
            }
            int shared=mountedHashes.IndexOf(pack.sha256);
            // A bundle unloaded since, as by a restart of the player, is loaded again.
            if(shared>=0&&!mounted[shared])shared=-1;
            AssetBundleCreateRequest request=shared>=0?null:AssetBundle.LoadFromFileAsync(FileFor(pack));
            if(request!=null)yield return request;
            AssetBundle assetBundle=shared>=0?mounted[shared]:request.assetBundle;
            if(!assetBundle)
            {
                foreach(AssetBundle bundle in next)if(!mounted.Contains(bundle))bundle.Unload(false);done(false);yield break;
            }
            next.Add(assetBundle);nextHashes.Add(pack.sha256);
            foreach(Asset item in pack.assets)
            {
                if(!assetBundle.Contains(item.asset))
                {
                    foreach(AssetBundle bundle in next)if(!mounted.Contains(bundle))bundle.Unload(false);done(false);yield break;
                }
                map.Add(item.resource,Tuple.Create(assetBundle,item.asset));
            }
        }
        // Only after every pack succeeded are old bundles outside the new set unloaded, with false
        // so assets already taken from them stay loaded.
        foreach(AssetBundle bundle in mounted)if(!next.Contains(bundle))bundle.Unload(false);
        mounted=next;mountedHashes=nextHashes;overrides.Clear();
        foreach(KeyValuePair<string,Tuple<AssetBundle,string>> pair in map)overrides.Add(pair.Key,pair.Value);
        done(true);
    }

    /// <summary>
    /// Writes a temporary file, then replaces or moves it over active.json so the file is swapped
    /// whole.
    /// </summary>
    public static void Commit(string envelope)
    {
        string path=Path.Combine(Root,"active.json"),temporary=path+".tmp";
        Directory.CreateDirectory(Root);File.WriteAllText(temporary,envelope);
        if(File.Exists(path))File.Replace(temporary,path,null);else File.Move(temporary,path);
    }

    public static void Prune(Release release)
    {
        HashSet<string> keep=new HashSet<string>();
        foreach(Pack pack in release.bundles){keep.Add(pack.sha256+".bundle");}
        // Deletion errors are ignored; a file left behind is tried again on the next prune.
        foreach(string file in Directory.GetFiles(Root,"*.bundle"))
        if(!keep.Contains(Path.GetFileName(file))){try{File.Delete(file);}catch{}}
    }

    /// <summary>
    /// Only Texture2D loads consult the overrides; other types, unmapped paths or an override that
    /// fails to load fall back to Resources.
    /// </summary>
    public static T Load<T>(string path) where T:Object
    {
        Tuple<AssetBundle,string> mapping;
        if(typeof(T)==typeof(Texture2D)&&overrides.TryGetValue(path,out mapping))
        {
            T asset=mapping.Item1.LoadAsset<T>(mapping.Item2);
            if(asset)return asset;
        }
        return Resources.Load<T>(path);
    }
}
