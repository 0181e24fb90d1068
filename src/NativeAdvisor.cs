/*
 * Adds recommendation marks to the buttons of the item picker panel when its controller's name
 * contains "CommandCube". A Harmony postfix on the panel's option setup attaches or reuses one
 * AdvisorPickerBridge and hands it the current options. The bridge's LateUpdate runs at most every
 * 0.2 seconds of unscaled time and reads the panel's private button allocator. It keeps one mark
 * per button and repaints only when the buttons, their availability or the plugin's recommendation
 * version change. Any exception removes all marks and stops refreshing until Retry is called.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using HarmonyLib;
namespace BeginnerBuilds {
[HarmonyPatch(typeof(RoR2.UI.PickupPickerPanel), "SetPickupOptions")]
static class PickerPatch {
    /// <summary>
    /// __0 is the patched method's first argument, the option array the panel was just given.
    /// </summary>
    static void Postfix(RoR2.UI.PickupPickerPanel __instance, PickupPickerController.Option[] __0) {
        if (!Plugin.Instance || !__instance) return;
        var bridge = __instance.GetComponent<AdvisorPickerBridge>();
        if (!bridge) bridge = __instance.gameObject.AddComponent<AdvisorPickerBridge>();
        bridge.Set(__instance, __0);
    }
}
public sealed class AdvisorPickerBridge : MonoBehaviour {
    internal RoR2.UI.PickupPickerPanel Panel;
    internal PickupPickerController.Option[] Options;
    readonly List<NativePickerMark> marks = new List<NativePickerMark>();
    /// <summary>
    /// Unscaled time before which LateUpdate skips work; unscaled so a paused game still refreshes.
    /// </summary>
    float next;
    /// <summary>
    /// version starts at -1 so the first pass always paints; lastAvailability holds a running hash
    /// of button states.
    /// </summary>
    int version=-1,lastAvailability;
    bool dirty=true,failed;
    internal bool IsCommand { get { return Panel && Panel.pickerController && Panel.pickerController.name.IndexOf("CommandCube", StringComparison.OrdinalIgnoreCase) >= 0; } }
    internal void Set(RoR2.UI.PickupPickerPanel panel, PickupPickerController.Option[] options)
    {
        // Clears marks left from a previous option set before storing the new one.
        Restore(); Panel=panel; Options=options; dirty=true; failed=false;
        if (Plugin.Instance) Plugin.Instance.RegisterPicker(this);
    }
    void LateUpdate()
    {
        var plugin=Plugin.Instance;
        if (!plugin || !IsCommand) { Restore(); return; }
        plugin.RegisterPicker(this);
        if (!plugin.ShouldEnhance(this)) { Restore(); return; }
        if (failed || Time.unscaledTime<next) return;
        next=Time.unscaledTime+0.2f;
        try
        {
            var allocator=Traverse.Create(Panel).Field("buttonAllocator").GetValue<RoR2.UI.UIElementAllocator<RoR2.UI.MPButton>>();
            if (allocator==null || Options==null) return;
            int count=Math.Min(Options.Length,allocator.elements.Count); bool rebind=marks.Count!=count;
            // Rebuilds when the mark count differs or any mark is gone or sits on a different
            // button than the allocator now holds.
            for(int i=0;!rebind && i<count;i++) rebind=!marks[i] || marks[i].Button!=allocator.elements[i];
            if (rebind)
            {
                Restore(); for(int i=0;i<count;i++){ var button=allocator.elements[i]; if(!button){Restore();return;}
                    var mark=button.gameObject.AddComponent<NativePickerMark>(); marks.Add(mark); mark.Initialize(button);
                } dirty=true;
            }
            int availability=17;
            // Folds each option's availability and each button's interactable state into one hash,
            // so a change to either forces a repaint.
            for(int i=0;i<count;i++){ availability=availability*31+(Options[i].available?1:0)+(allocator.elements[i].interactable?2:0); if(marks[i].NeedsRefresh) dirty=true; }
            if(availability!=lastAvailability) { lastAvailability=availability; dirty=true; }
            if(!dirty && version==plugin.RecommendationVersion) return;
            dirty=false; version=plugin.RecommendationVersion;
            // Only options that are both available and interactable count toward the best score
            // that each option is ranked against.
            double best=0; // rank is relative to this specific command menu, not absolute global item quality
            for(int i=0;i<count;i++) if(Options[i].available && allocator.elements[i].interactable) best=Math.Max(best,plugin.PickerScore(PickupCatalog.GetPickupDef(Options[i].pickup.pickupIndex)));
            for(int i=0;i<count;i++){
                var def=PickupCatalog.GetPickupDef(Options[i].pickup.pickupIndex);
                int priority=PriorityLogic.Classify(plugin.PickerScore(def), best, Options[i].available && allocator.elements[i].interactable);
                marks[i].Paint(priority, def, plugin.PickerReason(def, priority, best));
            }
        }
        catch(Exception e){ Restore(); failed=true; plugin.PickerFailure(e); }
    }
    internal void Retry(){failed=false;dirty=true;next=0;}
    /// <summary>
    /// Also resets version and dirty, so the next successful pass repaints everything.
    /// </summary>
    internal void Restore(){ foreach(var m in marks){ if(m){m.Restore(); m.enabled=false; Destroy(m);} } marks.Clear(); dirty=true;version=-1; }
    void OnDisable(){Restore();}void OnDestroy(){Restore();}
}
}
