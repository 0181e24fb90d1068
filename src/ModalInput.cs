/*
 * Lets a modal window own mouse input. A mouse-only input module drives the window's EventSystem,
 * and two Harmony prefixes suppress pause toggling while the plugin owns modal input. A lease
 * disables the other EventSystems and the local player's Rewired maps, then restores what it
 * recorded on Dispose.
 */
using HarmonyLib; using System; using System.Collections.Generic; using Rewired; using RoR2; using UnityEngine; using UnityEngine.EventSystems;
namespace BeginnerBuilds {
 /// <summary>Mouse-only input module for the modal window's own EventSystem.</summary>
 public sealed class ModalMouseInput:StandaloneInputModule{
  public override bool ShouldActivateModule(){return isActiveAndEnabled;}
  /// <summary>
  /// Skips keyboard and controller navigation, handling only mouse events and updates to the
  /// selected object.
  /// </summary>
  public override void Process(){SendUpdateEventToSelectedObject();ProcessMouseEvent();}
 }
 [HarmonyPatch(typeof(PauseManager),"CCTogglePause")] static class ModalPauseGuard{
  /// <summary>
  /// Returning false skips the native pause toggle.
  /// </summary>
  static bool Prefix(){return !(Plugin.Instance&&Plugin.Instance.OwnsModalInput);}
 }
 [HarmonyPatch(typeof(PauseManager),"CCToggleMinimalPause")] static class ModalMinimalPauseGuard{
  static bool Prefix(){return !(Plugin.Instance&&Plugin.Instance.OwnsModalInput);}
 }
 /// <summary>Temporarily gives the window explicit control without leaking cursor/EventSystem state.</summary>
 internal sealed class ModalInputLease:IDisposable{
  readonly Dictionary<EventSystem,bool> systems=new Dictionary<EventSystem,bool>();
  readonly Dictionary<ControllerMap,bool> maps=new Dictionary<ControllerMap,bool>();
  EventSystem previous;CursorLockMode previousLock;bool previousVisible,active;float nextDiscovery;
  internal bool Active{get{return active;}}
  /// <summary>Acquire is deliberately idempotent: UI ordering may acquire it both immediately and from the frame update.</summary>
  internal void Acquire(EventSystem own){
   // Previous cursor and EventSystem state is captured only on the first Acquire, so repeated
   // calls don't record the window's own settings as the originals.
   if(!active){active=true;previous=EventSystem.current;if(previous==own)previous=null;previousLock=Cursor.lockState;previousVisible=Cursor.visible;}
   // Rescans at most every half second; systems already recorded keep their first-seen enabled
   // flag, so restore uses the pre-modal value.
   if(Time.unscaledTime>=nextDiscovery){nextDiscovery=Time.unscaledTime+.5f;foreach(EventSystem es in UnityEngine.Object.FindObjectsOfType<EventSystem>())if(es&&es!=own&&!systems.ContainsKey(es))systems.Add(es,es.enabled);}
   foreach(var kv in systems)if(kv.Key)kv.Key.enabled=false;
   Player input=LocalUserManager.GetFirstLocalUser()?.inputPlayer;if(input!=null)foreach(ControllerMap map in input.controllers.maps.GetAllMaps()){if(!maps.ContainsKey(map))maps.Add(map,map.enabled);map.enabled=false;}
   Cursor.lockState=CursorLockMode.None;Cursor.visible=false;if(own){own.enabled=true;EventSystem.current=own;}
  }
  public void Dispose(){
   if(!active)return;
   // Each restore is wrapped so one destroyed map or system does not stop the rest from being
   // restored.
   foreach(var kv in maps)try{kv.Key.enabled=kv.Value;}catch(Exception){}
   foreach(var kv in systems)try{if(kv.Key)kv.Key.enabled=kv.Value;}catch(Exception){}
   maps.Clear();systems.Clear();if(previous&&previous.isActiveAndEnabled)EventSystem.current=previous;Cursor.lockState=previousLock;Cursor.visible=previousVisible;active=false;nextDiscovery=0;
  }
 }
}
