// Stand-in for the engine's networking flag (UnityEngine.Networking) and the Addressables asset loader
// (UnityEngine.AddressableAssets, UnityEngine.ResourceManagement.AsyncOperations): a load completes on a
// later frame, Succeeded with the host's asset for a known key and Failed for an unknown one.
using System;
using System.Collections.Generic;

namespace UnityEngine.Networking {
  public static class NetworkServer { public static bool active { get; set; } }
}

namespace UnityEngine.ResourceManagement.AsyncOperations {
  public enum AsyncOperationStatus { None, Succeeded, Failed }
  internal sealed class Operation { internal object Asset; internal int StartFrame; internal bool Released; }
  public struct AsyncOperationHandle<TObject> {
    internal Operation operation;
    public bool IsValid() { return operation != null && !operation.Released; }
    public bool IsDone { get { return IsValid() && Time.frameCount > operation.StartFrame; } }
    public AsyncOperationStatus Status { get { return !IsDone ? AsyncOperationStatus.None : operation.Asset is TObject ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed; } }
    public TObject Result { get { return Status == AsyncOperationStatus.Succeeded ? (TObject)operation.Asset : default(TObject); } }
  }
}

namespace UnityEngine.AddressableAssets {
  using UnityEngine.ResourceManagement.AsyncOperations;
  public class AssetReference {
    public AssetReference(string guid) { RuntimeKey = guid; }
    public object RuntimeKey { get; private set; }
  }
  public static class Addressables {
    /// <summary>Host: the assets that can be loaded, by key.</summary>
    public static readonly Dictionary<object, Object> Catalog = new Dictionary<object, Object>();
    public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key) {
      Object asset;
      Catalog.TryGetValue(key, out asset);
      return new AsyncOperationHandle<TObject> { operation = new Operation { Asset = asset, StartFrame = Time.frameCount } };
    }
    public static void Release<TObject>(AsyncOperationHandle<TObject> handle) {
      if (!handle.IsValid()) throw new InvalidOperationException("Attempting to release an invalid handle.");
      handle.operation.Released = true;
    }
  }
}
