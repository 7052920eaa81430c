// Stand-in for the Unity engine: UnityEngine.AddressableAssets and UnityEngine.ResourceManagement (loads complete at once through a host-set loader).
using System;
using System.Collections;
using System.Threading.Tasks;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    internal sealed class Op
    {
        public object result; public AsyncOperationStatus status; public Exception exception; public bool released; public string name;
    }

    public struct AsyncOperationHandle<TObject> : IEnumerator, IEquatable<AsyncOperationHandle<TObject>>
    {
        internal Op m_Op;
        internal AsyncOperationHandle(Op op) { m_Op = op; }
        public bool IsValid() => m_Op != null && !m_Op.released;
        /// <summary>
        /// Loads here finish inside the call, so IsDone is true for any handle that has an
        /// operation. In Unity a handle stays not done until its asynchronous load ends.
        /// </summary>
        public bool IsDone => m_Op != null;
        public AsyncOperationStatus Status => IsValid() ? m_Op.status : AsyncOperationStatus.None;
        /// <summary>
        /// Reading Result through a released or empty handle gives default here, whereas Unity
        /// throws for an invalid handle.
        /// </summary>
        public TObject Result => IsValid() && m_Op.result is TObject t ? t : default;
        public Exception OperationException => m_Op?.exception;
        public float PercentComplete => IsDone ? 1f : 0f;
        public string DebugName => m_Op?.name ?? "";
        public Task<TObject> Task => System.Threading.Tasks.Task.FromResult(Result);
        public TObject WaitForCompletion() => Result;
        public event Action<AsyncOperationHandle<TObject>> Completed { add { value?.Invoke(this); } remove { } }
        public event Action<AsyncOperationHandle> CompletedTypeless { add { value?.Invoke(this); } remove { } }
        public static implicit operator AsyncOperationHandle(AsyncOperationHandle<TObject> h) => new AsyncOperationHandle(h.m_Op);
        /// <summary>
        /// Acquire hands back the same handle without counting a reference. In Unity each Acquire
        /// needs its own Release before the operation is freed.
        /// </summary>
        public AsyncOperationHandle<TObject> Acquire() => this;
        public void Release() { if (m_Op != null) m_Op.released = true; }
        object IEnumerator.Current => Result;
        bool IEnumerator.MoveNext() => !IsDone;
        void IEnumerator.Reset() { }
        public bool Equals(AsyncOperationHandle<TObject> other) => m_Op == other.m_Op;
        public override bool Equals(object obj) => obj is AsyncOperationHandle<TObject> h && Equals(h);
        public override int GetHashCode() => m_Op?.GetHashCode() ?? 0;
    }

    public struct AsyncOperationHandle : IEnumerator
    {
        internal Op m_Op;
        internal AsyncOperationHandle(Op op) { m_Op = op; }
        public bool IsValid() => m_Op != null && !m_Op.released;
        public bool IsDone => m_Op != null;
        public AsyncOperationStatus Status => IsValid() ? m_Op.status : AsyncOperationStatus.None;
        public object Result => IsValid() ? m_Op.result : null;
        public Exception OperationException => m_Op?.exception;
        public float PercentComplete => IsDone ? 1f : 0f;
        public object WaitForCompletion() => Result;
        public AsyncOperationHandle<T> Convert<T>() => new AsyncOperationHandle<T>(m_Op);
        public event Action<AsyncOperationHandle> Completed { add { value?.Invoke(this); } remove { } }
        public void Release() { if (m_Op != null) m_Op.released = true; }
        object IEnumerator.Current => Result;
        bool IEnumerator.MoveNext() => !IsDone;
        void IEnumerator.Reset() { }
    }
}

namespace UnityEngine.ResourceManagement.ResourceProviders
{
    public struct SceneInstance { public SceneManagement.Scene Scene { get; set; } }
}

namespace UnityEngine.AddressableAssets
{
    public class InvalidKeyException : Exception
    {
        public object Key { get; }
        public Type Type { get; }
        public InvalidKeyException(object key, Type type) : base("No Location found for Key=" + key + ", Type=" + type) { Key = key; Type = type; }
    }

    public static class Addressables
    {
        // Stand-in only: the host's loader, called with (key, requested type); return the asset or null.
        public static Func<object, Type, object> Loader;

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            var op = new Op { name = key?.ToString() };
            try
            {
                object r = Loader?.Invoke(key is AssetReference ar ? ar.RuntimeKey : key, typeof(TObject));
                if (r is TObject) { op.result = r; op.status = AsyncOperationStatus.Succeeded; }
                else { op.status = AsyncOperationStatus.Failed; op.exception = new InvalidKeyException(key, typeof(TObject)); }
            }
            catch (Exception e) { op.status = AsyncOperationStatus.Failed; op.exception = e; }
            if (op.status == AsyncOperationStatus.Failed) Debug.LogError(op.exception.Message);
            return new AsyncOperationHandle<TObject>(op);
        }
        public static AsyncOperationHandle<GameObject> InstantiateAsync(object key, Transform parent = null, bool instantiateInWorldSpace = false, bool trackHandle = true)
        {
            var h = LoadAssetAsync<GameObject>(key);
            if (h.Status == AsyncOperationStatus.Succeeded) h.m_Op.result = Object.Instantiate(h.Result, parent, instantiateInWorldSpace);
            return h;
        }
        public static AsyncOperationHandle<GameObject> InstantiateAsync(object key, Vector3 position, Quaternion rotation, Transform parent = null, bool trackHandle = true)
        {
            var h = LoadAssetAsync<GameObject>(key);
            if (h.Status == AsyncOperationStatus.Succeeded) h.m_Op.result = Object.Instantiate(h.Result, position, rotation, parent);
            return h;
        }
        /// <summary>
        /// This overload does nothing, unlike Unity, which releases the load operation behind the
        /// given asset.
        /// </summary>
        public static void Release<TObject>(TObject obj) { }
        public static void Release<TObject>(AsyncOperationHandle<TObject> handle) => handle.Release();
        public static void Release(AsyncOperationHandle handle) => handle.Release();
        public static bool ReleaseInstance(GameObject instance) { if (instance != null) Object.Destroy(instance); return true; }
        public static bool ReleaseInstance(AsyncOperationHandle handle) { if (handle.Result is GameObject g) Object.Destroy(g); handle.Release(); return true; }
    }

    [Serializable]
    public class AssetReference : IKeyEvaluator
    {
        public string m_AssetGUID = "";
        public string m_SubObjectName;
        AsyncOperationHandle m_Operation;
        public AssetReference() { }
        public AssetReference(string guid) { m_AssetGUID = guid ?? ""; }
        public virtual object RuntimeKey => string.IsNullOrEmpty(m_SubObjectName) ? m_AssetGUID : m_AssetGUID + "[" + m_SubObjectName + "]";
        public virtual string AssetGUID => m_AssetGUID;
        public string SubObjectName { get => m_SubObjectName; set => m_SubObjectName = value; }
        public AsyncOperationHandle OperationHandle => m_Operation;
        public bool IsValid() => m_Operation.IsValid();
        public bool IsDone => m_Operation.IsDone;
        public virtual Object Asset => m_Operation.IsValid() ? m_Operation.Result as Object : null;
        /// <summary>
        /// Any non-empty GUID passes here, while Unity also requires it to parse as a GUID.
        /// </summary>
        public virtual bool RuntimeKeyIsValid() => !string.IsNullOrEmpty(m_AssetGUID);
        /// <summary>
        /// A second load simply replaces the stored handle, while Unity reports an error when the
        /// reference already holds a valid load.
        /// </summary>
        public virtual AsyncOperationHandle<TObject> LoadAssetAsync<TObject>() { var h = Addressables.LoadAssetAsync<TObject>(RuntimeKey); m_Operation = h; return h; }
        public virtual AsyncOperationHandle<GameObject> InstantiateAsync(Transform parent = null, bool instantiateInWorldSpace = false) => Addressables.InstantiateAsync(RuntimeKey, parent, instantiateInWorldSpace);
        public virtual AsyncOperationHandle<GameObject> InstantiateAsync(Vector3 position, Quaternion rotation, Transform parent = null) => Addressables.InstantiateAsync(RuntimeKey, position, rotation, parent);
        public virtual void ReleaseAsset() { m_Operation.Release(); m_Operation = default; }
        public virtual void ReleaseInstance(GameObject obj) => Addressables.ReleaseInstance(obj);
        public override string ToString() => "[" + m_AssetGUID + "]";
    }
    public interface IKeyEvaluator { object RuntimeKey { get; } bool RuntimeKeyIsValid(); }
    [Serializable]
    public class AssetReferenceT<TObject> : AssetReference where TObject : Object
    {
        public AssetReferenceT(string guid) : base(guid) { }
        public virtual AsyncOperationHandle<TObject> LoadAssetAsync() => LoadAssetAsync<TObject>();
        public new TObject Asset => base.Asset as TObject;
    }
    [Serializable] public class AssetReferenceGameObject : AssetReferenceT<GameObject> { public AssetReferenceGameObject(string guid) : base(guid) { } }
    [Serializable] public class AssetReferenceSprite : AssetReferenceT<Sprite> { public AssetReferenceSprite(string guid) : base(guid) { } }
    [Serializable] public class AssetReferenceTexture2D : AssetReferenceT<Texture2D> { public AssetReferenceTexture2D(string guid) : base(guid) { } }
}
