/*
 * Supplies item and equipment icons, using a def's own sprite when it has one and otherwise
 * starting an Addressables load cached by runtime key. Callers poll: they get null until the
 * handle finishes, and the sprite afterwards. Failed reports a missing key, a warned entry, or a
 * finished unsuccessful load. Dispose releases every valid handle.
 */
using RoR2;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace BeginnerBuilds {
  /// <summary>Async Addressable icon loader whose handles are owned by the plugin lifetime.</summary>
  internal sealed class IconAssets:IDisposable {
    /// <summary>
    /// Warned makes each key warn at most once.
    /// </summary>
    sealed class Entry{internal AsyncOperationHandle<Sprite> Handle;internal bool Warned;}
    readonly Action<string> warn;readonly Dictionary<object,Entry> cache=new Dictionary<object,Entry>();
    internal IconAssets(Action<string> warning){warn=warning;}
    internal Sprite Item(ItemDef def){return def?(def.pickupIconSprite?def.pickupIconSprite:Load(def.GetIconReference()?.RuntimeKey,def.name)):null;}
    internal Sprite Equipment(EquipmentDef def){return def?(def.pickupIconSprite?def.pickupIconSprite:Load(def.GetIconReference()?.RuntimeKey,def.name)):null;}
    internal bool ItemFailed(ItemDef def){return def&&Failed(def.GetIconReference()?.RuntimeKey);}
    internal bool EquipmentFailed(EquipmentDef def){return def&&Failed(def.GetIconReference()?.RuntimeKey);}
    bool Failed(object key){Entry entry;return key==null||string.IsNullOrEmpty(key.ToString())||(cache.TryGetValue(key,out entry)&&(entry.Warned||(entry.Handle.IsValid()&&entry.Handle.IsDone&&entry.Handle.Status!=AsyncOperationStatus.Succeeded)));}
    Sprite Load(object key,string label){
      if(key==null||string.IsNullOrEmpty(key.ToString()))return null;
      // When starting the load throws, the entry stays cached and marked as warned, so that key is
      // not retried until Dispose clears the cache.
      Entry entry; if(!cache.TryGetValue(key,out entry)){entry=new Entry();cache[key]=entry;try{entry.Handle=Addressables.LoadAssetAsync<Sprite>(key);}catch(Exception e){entry.Warned=true;warn("图标加载失败 "+label+": "+e.Message);return null;}}
      if(!entry.Handle.IsValid()||!entry.Handle.IsDone)return null;
      if(entry.Handle.Status==AsyncOperationStatus.Succeeded)return entry.Handle.Result;
      if(!entry.Warned){entry.Warned=true;warn("图标资源未能加载："+label+"，可在设置中重新加载图标。");}return null;
    }
    /// <summary>
    /// Each release has its own try, so one failure does not stop the others from being released.
    /// </summary>
    public void Dispose(){foreach(var entry in cache.Values){try{if(entry.Handle.IsValid())Addressables.Release(entry.Handle);}catch(Exception e){warn("图标句柄释放失败："+e.Message);}}cache.Clear();}
  }
}
