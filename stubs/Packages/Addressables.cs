// Stand-in for Unity Addressables and ResourceManagement: keys resolve to assets under Resources/; a missing asset fails with no result; scenes load through SceneManager.
using System;
using System.Threading.Tasks;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    // The shared state behind the handle copies.
    internal sealed class Operation
    {
        internal AsyncOperationStatus status;
        internal object result;
        internal Exception exception;
        internal bool done, released;
        internal float percent;
        internal Action<Operation> completed;

        internal void Finish(object value, Exception error)
        {
            result = value;
            exception = error;
            status = error == null ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
            percent = 1f;
            done = true;
            var c = completed;
            completed = null;
            c?.Invoke(this);
        }
    }

    public struct AsyncOperationHandle
    {
        internal Operation op;
        internal AsyncOperationHandle(Operation op) { this.op = op; }

        public bool IsValid() => op != null && !op.released;
        public bool IsDone => op != null && op.done;
        /// <summary>
        /// A default handle reads as None, null or zero here, and a released handle still reads its
        /// old values, while Addressables throws when an invalid handle is used.
        /// </summary>
        public AsyncOperationStatus Status => op?.status ?? AsyncOperationStatus.None;
        public object Result => op?.result;
        public Exception OperationException => op?.exception;
        public float PercentComplete => op?.percent ?? 0f;
        public Task<object> Task => AsyncOperationHandle<object>.TaskOf<object>(op);
        public event Action<AsyncOperationHandle> Completed
        {
            add { var o = op; Action<Operation> h = _ => value(new AsyncOperationHandle(o)); if (o.done) h(o); else o.completed += h; }
            // Removing a Completed handler does nothing in this stub, unlike Addressables, where
            // removal unsubscribes it.
            remove { }
        }
    }

    public struct AsyncOperationHandle<TObject>
    {
        internal Operation op;
        internal AsyncOperationHandle(Operation op) { this.op = op; }

        public bool IsValid() => op != null && !op.released;
        public bool IsDone => op != null && op.done;
        public AsyncOperationStatus Status => op?.status ?? AsyncOperationStatus.None;
        public TObject Result => op != null && op.result is TObject r ? r : default;
        public Exception OperationException => op?.exception;
        public float PercentComplete => op?.percent ?? 0f;
        public Task<TObject> Task => TaskOf<TObject>(op);
        public event Action<AsyncOperationHandle<TObject>> Completed
        {
            add { var o = op; Action<Operation> h = _ => value(new AsyncOperationHandle<TObject>(o)); if (o.done) h(o); else o.completed += h; }
            remove { }
        }

        public static implicit operator AsyncOperationHandle(AsyncOperationHandle<TObject> handle) => new AsyncOperationHandle(handle.op);

        internal static Task<T> TaskOf<T>(Operation o)
        {
            var tcs = new TaskCompletionSource<T>();
            Action<Operation> h = x => tcs.TrySetResult(x.result is T r ? r : default);
            if (o.done) h(o); else o.completed += h;
            return tcs.Task;
        }
    }
}

namespace UnityEngine.ResourceManagement.ResourceProviders
{
    public struct SceneInstance
    {
        internal string name;
        internal AsyncOperation operation;

        public Scene Scene => SceneManager.GetSceneByName(name);

        // Lets a scene loaded with activateOnLoad false finish loading.
        public AsyncOperation ActivateAsync()
        {
            operation.allowSceneActivation = true;
            return operation;
        }
    }
}

namespace UnityEngine.AddressableAssets
{
    public class InvalidKeyException : Exception
    {
        public object Key { get; }
        public InvalidKeyException(object key) : base($"No Location found for Key={key}") { Key = key; }
    }

    public static class Addressables
    {
        static object KeyOf(object key) => key is AssetReference r ? r.RuntimeKey : key;

        // Completes at once: the asset found under Resources/ by its key, or a failure with no result.
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            var op = new Operation();
            object k = KeyOf(key);
            Object asset = k is string path && typeof(Object).IsAssignableFrom(typeof(TObject)) ? Resources.Load(path, typeof(TObject)) : null;
            if (asset != null) op.Finish(asset, null);
            else op.Finish(null, new InvalidKeyException(k));
            return new AsyncOperationHandle<TObject>(op);
        }

        // Loads the scene named by the key; with activateOnLoad false the handle completes loaded but not activated.
        public static AsyncOperationHandle<SceneInstance> LoadSceneAsync(object key, LoadSceneMode loadMode = LoadSceneMode.Single, bool activateOnLoad = true, int priority = 100)
        {
            var op = new Operation();
            string name = KeyOf(key)?.ToString();
            var load = SceneManager.LoadSceneAsync(name, loadMode);
            if (load == null) { op.Finish(null, new InvalidKeyException(name)); return new AsyncOperationHandle<SceneInstance>(op); }
            load.allowSceneActivation = activateOnLoad;
            var instance = new SceneInstance { name = name, operation = load };
            if (activateOnLoad) load.completed += _ => op.Finish(instance, null);
            else op.Finish(instance, null);
            return new AsyncOperationHandle<SceneInstance>(op);
        }

        public static void Release<TObject>(AsyncOperationHandle<TObject> handle) => Release((AsyncOperationHandle)handle);
        /// <summary>
        /// Only marks the shared operation released, so IsValid turns false on every copy; no
        /// reference count drops and nothing, scenes included, is unloaded, unlike Addressables.
        /// </summary>
        public static void Release(AsyncOperationHandle handle) { if (handle.op != null) handle.op.released = true; }
        /// <summary>
        /// Does nothing in this stub, whereas Addressables releases the handle that loaded the
        /// object.
        /// </summary>
        public static void Release<TObject>(TObject obj) { }
    }

    [Serializable]
    public class AssetReference
    {
        [SerializeField] protected string m_AssetGUID = "";
        [SerializeField] string m_SubObjectName;

        public AssetReference() { }
        public AssetReference(string guid) { m_AssetGUID = guid; }

        public string AssetGUID => m_AssetGUID;
        public virtual object RuntimeKey => string.IsNullOrEmpty(m_SubObjectName) ? m_AssetGUID : $"{m_AssetGUID}[{m_SubObjectName}]";
        public AsyncOperationHandle OperationHandle { get; internal set; }
        public virtual Object Asset => OperationHandle.Result as Object;
        public bool IsValid() => OperationHandle.IsValid();
        public bool IsDone => OperationHandle.IsDone;

        // A key is valid when the GUID parses.
        public virtual bool RuntimeKeyIsValid() => Guid.TryParse(m_AssetGUID, out _);

        public virtual AsyncOperationHandle<TObject> LoadAssetAsync<TObject>()
        {
            var h = Addressables.LoadAssetAsync<TObject>(RuntimeKey);
            OperationHandle = h;
            return h;
        }

        public virtual AsyncOperationHandle<SceneInstance> LoadSceneAsync(LoadSceneMode loadMode = LoadSceneMode.Single, bool activateOnLoad = true, int priority = 100)
        {
            var h = Addressables.LoadSceneAsync(RuntimeKey, loadMode, activateOnLoad, priority);
            OperationHandle = h;
            return h;
        }

        public override string ToString() => $"[{m_AssetGUID}]";
    }

    [Serializable]
    public class AssetReferenceT<TObject> : AssetReference where TObject : Object
    {
        public AssetReferenceT(string guid) : base(guid) { }
        public virtual AsyncOperationHandle<TObject> LoadAssetAsync() => LoadAssetAsync<TObject>();
        public new TObject Asset => base.Asset as TObject;
    }
}
