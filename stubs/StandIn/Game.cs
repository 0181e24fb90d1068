// Stand-in for the game (RoR2, RoR2.Skills, EntityStates, HG): catalogs, language strings, the run,
// bodies with skills and inventories, the local user and profile, drops and the command cube, the
// pause commands. Plain data that the host example fills, with the behaviour the plugin waits for.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace HG {
  // The game's helper namespace; the plugin imports it and calls nothing in it.
  internal static class Namespace { }
}

namespace EntityStates {
  public struct SerializableEntityStateType {
    public SerializableEntityStateType(Type stateType) { this.stateType = stateType; }
    public Type stateType { get; set; }
  }
  public class EntityState { }
  public class BaseSkillState : EntityState { public const float baseDuration = 0.5f; }
  public class FireShot : BaseSkillState { public const float damageCoefficient = 1.2f; public const float procCoefficient = 1f; }
  public class ChargeShot : BaseSkillState { public const float damageCoefficient = 6f; public const float procCoefficient = 1f; public const float chargeDuration = 1.5f; }
  public class Slash : BaseSkillState { public const float damageCoefficient = 1.3f; public const float procCoefficient = 1f; }
  public class PlaceTurret : BaseSkillState { public const int maxTurrets = 2; }
  public class Dash : BaseSkillState { public const float dashDuration = 0.3f; }
  public class HealPulse : BaseSkillState { public const float healFraction = 0.1f; }
  namespace Commando.CommandoWeapon {
    public class FirePistol2 : BaseSkillState { public const float damageCoefficient = 1f; public const float procCoefficient = 1f; }
  }
}

namespace RoR2.Skills {
  public class SkillDef : ScriptableObject {
    public string skillName, skillNameToken, skillDescriptionToken;
    public EntityStates.SerializableEntityStateType activationState;
    public float baseRechargeInterval;
    public int baseMaxStock = 1;
    public bool attackSpeedBuffsRestockSpeed, isCooldownBlockedUntilManuallyReset;
    public float attackSpeedBuffsRestockSpeed_Multiplier = 1f;
  }
  public class SkillFamily : ScriptableObject {
    public struct Variant { public SkillDef skillDef; }
    public Variant[] variants = new Variant[0];
  }
}

namespace RoR2 {
  using RoR2.Skills;

  public enum ItemIndex { None = -1 }
  public enum EquipmentIndex { None = -1 }
  public enum BodyIndex { None = -1 }
  public enum ArtifactIndex { None = -1 }
  public enum ItemTier { Tier1, Tier2, Tier3, Lunar, Boss, NoTier, VoidTier1, VoidTier2, VoidTier3, VoidBoss }

  public static class ColorCatalog {
    public enum ColorIndex { None, Tier1Item, Tier2Item, Tier3Item, LunarItem, BossItem, VoidItem, Equipment }
    static readonly Color[] colors = { Color.white, new Color(1, 1, 1), new Color(.47f, .82f, .3f), new Color(.9f, .29f, .24f),
      new Color(.19f, .6f, .9f), new Color(.9f, .85f, .3f), new Color(.82f, .45f, .9f), new Color(1f, .6f, .2f) };
    public static Color GetColor(ColorIndex index) { int i = (int)index; return i >= 0 && i < colors.Length ? colors[i] : Color.white; }
  }

  public class ItemDef : ScriptableObject {
    public ItemIndex itemIndex = ItemIndex.None;
    public ItemTier tier;
    public string nameToken, descriptionToken;
    public bool hidden;
    public Sprite pickupIconSprite;
    /// <summary>Addressable key of the icon, used when no sprite is on the def.</summary>
    public string iconKey;
    public ColorCatalog.ColorIndex colorIndex {
      get {
        switch (tier) {
          case ItemTier.Tier1: return ColorCatalog.ColorIndex.Tier1Item;
          case ItemTier.Tier2: return ColorCatalog.ColorIndex.Tier2Item;
          case ItemTier.Tier3: return ColorCatalog.ColorIndex.Tier3Item;
          case ItemTier.Lunar: return ColorCatalog.ColorIndex.LunarItem;
          case ItemTier.Boss: return ColorCatalog.ColorIndex.BossItem;
          case ItemTier.NoTier: return ColorCatalog.ColorIndex.None;
          default: return ColorCatalog.ColorIndex.VoidItem;
        }
      }
    }
    public AssetReference GetIconReference() { return string.IsNullOrEmpty(iconKey) ? null : new AssetReference(iconKey); }
  }

  public class EquipmentDef : ScriptableObject {
    public EquipmentIndex equipmentIndex = EquipmentIndex.None;
    public string nameToken, descriptionToken;
    public Sprite pickupIconSprite;
    public string iconKey;
    public AssetReference GetIconReference() { return string.IsNullOrEmpty(iconKey) ? null : new AssetReference(iconKey); }
  }

  public static class ItemCatalog {
    static ItemDef[] defs = new ItemDef[0];
    public static IEnumerable<ItemDef> allItemDefs { get { return defs; } }
    public static void SetItemDefs(ItemDef[] value) { defs = value; for (int i = 0; i < defs.Length; i++) defs[i].itemIndex = (ItemIndex)i; }
    public static ItemDef GetItemDef(ItemIndex index) { int i = (int)index; return i >= 0 && i < defs.Length ? defs[i] : null; }
    public static ItemDef Find(string name) { return defs.FirstOrDefault(d => d.name == name); }
  }

  public static class EquipmentCatalog {
    static EquipmentDef[] defs = new EquipmentDef[0];
    public static int equipmentCount { get { return defs.Length; } }
    public static void SetEquipmentDefs(EquipmentDef[] value) { defs = value; for (int i = 0; i < defs.Length; i++) defs[i].equipmentIndex = (EquipmentIndex)i; }
    public static EquipmentDef GetEquipmentDef(EquipmentIndex index) { int i = (int)index; return i >= 0 && i < defs.Length ? defs[i] : null; }
    public static EquipmentDef Find(string name) { return defs.FirstOrDefault(d => d.name == name); }
  }

  public struct PickupIndex {
    public readonly int value;
    public PickupIndex(int value) { this.value = value; }
    public override string ToString() { return "PickupIndex(" + value + ")"; }
  }
  public sealed class PickupDef {
    public PickupIndex pickupIndex;
    public ItemIndex itemIndex = ItemIndex.None;
    public EquipmentIndex equipmentIndex = EquipmentIndex.None;
    public string nameToken, pickupToken;
  }
  /// <summary>One pickup per item, then one per equipment, built from the two catalogs.</summary>
  public static class PickupCatalog {
    static PickupDef[] defs = new PickupDef[0];
    public static void Build() {
      var list = ItemCatalog.allItemDefs.Select(d => new PickupDef { itemIndex = d.itemIndex, nameToken = d.nameToken, pickupToken = d.descriptionToken }).ToList();
      for (int i = 0; i < EquipmentCatalog.equipmentCount; i++) { var e = EquipmentCatalog.GetEquipmentDef((EquipmentIndex)i); list.Add(new PickupDef { equipmentIndex = e.equipmentIndex, nameToken = e.nameToken, pickupToken = e.descriptionToken }); }
      for (int i = 0; i < list.Count; i++) list[i].pickupIndex = new PickupIndex(i);
      defs = list.ToArray();
    }
    public static PickupDef GetPickupDef(PickupIndex index) { return index.value >= 0 && index.value < defs.Length ? defs[index.value] : null; }
    public static PickupIndex FindPickupIndex(ItemIndex item) { var d = defs.FirstOrDefault(p => p.itemIndex == item && item != ItemIndex.None); return d == null ? new PickupIndex(-1) : d.pickupIndex; }
  }

  public static class Language {
    static readonly Dictionary<string, Dictionary<string, string>> strings = new Dictionary<string, Dictionary<string, string>>();
    public static string currentLanguageName { get; set; } = "en";
    public static void SetString(string language, string token, string text) {
      if (!strings.ContainsKey(language)) strings[language] = new Dictionary<string, string>();
      strings[language][token] = text;
    }
    public static string GetString(string token) { return GetString(token, currentLanguageName); }
    /// <summary>The token itself when the language has no string for it.</summary>
    public static string GetString(string token, string language) {
      Dictionary<string, string> table; string text;
      return language != null && strings.TryGetValue(language, out table) && table.TryGetValue(token, out text) ? text : token;
    }
  }

  public sealed class ItemMask {
    readonly HashSet<ItemIndex> set = new HashSet<ItemIndex>();
    public bool Contains(ItemIndex index) { return set.Contains(index); }
    public void Add(ItemIndex index) { set.Add(index); }
    public void Remove(ItemIndex index) { set.Remove(index); }
  }
  public sealed class EquipmentMask {
    readonly HashSet<EquipmentIndex> set = new HashSet<EquipmentIndex>();
    public bool Contains(EquipmentIndex index) { return set.Contains(index); }
    public void Add(EquipmentIndex index) { set.Add(index); }
  }

  public class Run : MonoBehaviour {
    public static Run instance { get; private set; }
    public int stageClearCount;
    public List<PickupIndex> availableTier1DropList, availableTier2DropList, availableTier3DropList;
    public readonly ItemMask availableItems = new ItemMask();
    public readonly EquipmentMask availableEquipment = new EquipmentMask();
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>Every catalog item and equipment is available; the drop lists hold the three tiers.</summary>
    public void BuildDropLists() {
      foreach (ItemDef d in ItemCatalog.allItemDefs) if (!d.hidden && d.tier != ItemTier.NoTier) availableItems.Add(d.itemIndex);
      for (int i = 0; i < EquipmentCatalog.equipmentCount; i++) availableEquipment.Add((EquipmentIndex)i);
      Func<ItemTier, List<PickupIndex>> list = tier => ItemCatalog.allItemDefs.Where(d => d.tier == tier && availableItems.Contains(d.itemIndex)).Select(d => PickupCatalog.FindPickupIndex(d.itemIndex)).ToList();
      availableTier1DropList = list(ItemTier.Tier1); availableTier2DropList = list(ItemTier.Tier2); availableTier3DropList = list(ItemTier.Tier3);
    }
  }

  public class ArtifactDef : ScriptableObject {
    public string nameToken, cachedName;
  }
  public static class ArtifactCatalog {
    static ArtifactDef[] defs = new ArtifactDef[0];
    public static int artifactCount { get { return defs.Length; } }
    public static void SetArtifactDefs(ArtifactDef[] value) { defs = value; }
    public static ArtifactDef GetArtifactDef(ArtifactIndex index) { int i = (int)index; return i >= 0 && i < defs.Length ? defs[i] : null; }
    public static ArtifactDef FindArtifactDef(string name) { return defs.FirstOrDefault(d => d.cachedName == name); }
  }
  public class RunArtifactManager : MonoBehaviour {
    public static RunArtifactManager instance { get; private set; }
    readonly HashSet<ArtifactDef> enabledArtifacts = new HashSet<ArtifactDef>();
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    public bool IsArtifactEnabled(ArtifactDef def) { return def && enabledArtifacts.Contains(def); }
    public void SetArtifactEnabled(ArtifactDef def, bool value) { if (value) enabledArtifacts.Add(def); else enabledArtifacts.Remove(def); }
  }

  public struct EquipmentLocation {
    public uint slot, set;
    public override string ToString() { return slot + ":" + set; }
  }

  /// <summary>Permanent and temporary stacks; the effective count is both. Every change raises onInventoryChanged.</summary>
  public class Inventory : MonoBehaviour {
    readonly Dictionary<ItemIndex, int> permanent = new Dictionary<ItemIndex, int>(), temporary = new Dictionary<ItemIndex, int>();
    public event Action onInventoryChanged;
    public EquipmentIndex currentEquipmentIndex { get; private set; } = EquipmentIndex.None;
    public EquipmentLocation activeEquipmentLocation { get; private set; }
    static int Get(Dictionary<ItemIndex, int> counts, ItemDef def) { int n; return def && counts.TryGetValue(def.itemIndex, out n) ? n : 0; }
    public int GetItemCountPermanent(ItemDef def) { return Get(permanent, def); }
    public int GetItemCountEffective(ItemDef def) { return Get(permanent, def) + Get(temporary, def); }
    public void GiveItemPermanent(ItemDef def, int count) { Give(permanent, def, count); }
    public void GiveItemTemp(ItemDef def, int count) { Give(temporary, def, count); }
    void Give(Dictionary<ItemIndex, int> counts, ItemDef def, int count) {
      if (!def || count == 0) return;
      counts[def.itemIndex] = Math.Max(0, Get(counts, def) + count);
      onInventoryChanged?.Invoke();
    }
    public void SetEquipmentIndex(EquipmentIndex index, ref EquipmentLocation location) {
      currentEquipmentIndex = index;
      activeEquipmentLocation = location;
      onInventoryChanged?.Invoke();
    }
  }

  public class SkillLocator : MonoBehaviour {
    public struct PassiveSkill { public bool enabled; public string skillNameToken, skillDescriptionToken; }
    public GenericSkill primary, secondary, utility, special;
    public PassiveSkill passiveSkill;
  }
  public class GenericSkill : MonoBehaviour {
    public SkillFamily skillFamily;
    public SkillDef skillDef;
    public SkillDef baseSkill { get { return skillFamily && skillFamily.variants.Length > 0 ? skillFamily.variants[0].skillDef : null; } }
  }

  /// <summary>Raises onBodyStartGlobal in Start and onBodyInventoryChangedGlobal on each inventory change.</summary>
  public class CharacterBody : MonoBehaviour {
    public static event Action<CharacterBody> onBodyStartGlobal, onBodyInventoryChangedGlobal;
    Inventory watched;
    public string baseNameToken;
    public float baseCrit = 1f, levelCrit, level = 1f, critMultiplier = 2f;
    public Inventory inventory { get; set; }
    public SkillLocator skillLocator { get { return GetComponent<SkillLocator>(); } }
    void Start() {
      watched = inventory;
      if (watched) watched.onInventoryChanged += InventoryChanged;
      onBodyStartGlobal?.Invoke(this);
    }
    void InventoryChanged() { onBodyInventoryChangedGlobal?.Invoke(this); }
    void OnDestroy() { if (watched) watched.onInventoryChanged -= InventoryChanged; }
  }

  public static class BodyCatalog {
    static GameObject[] prefabs = new GameObject[0];
    public static void SetBodyPrefabs(GameObject[] value) { prefabs = value; }
    public static BodyIndex FindBodyIndex(string name) { int i = Array.FindIndex(prefabs, p => p.name == name); return i < 0 ? BodyIndex.None : (BodyIndex)i; }
    public static GameObject FindBodyPrefab(string name) { return prefabs.FirstOrDefault(p => p.name == name); }
  }

  public class SurvivorDef : ScriptableObject {
    public GameObject bodyPrefab;
    public string cachedName;
  }

  public sealed class Loadout {
    public sealed class BodyLoadoutManager {
      readonly Dictionary<(BodyIndex, int), uint> variants = new Dictionary<(BodyIndex, int), uint>();
      public uint GetSkillVariant(BodyIndex body, int skillSlot) { uint v; return variants.TryGetValue((body, skillSlot), out v) ? v : 0; }
      public void SetSkillVariant(BodyIndex body, int skillSlot, uint variant) { variants[(body, skillSlot)] = variant; }
    }
    public readonly BodyLoadoutManager bodyLoadoutManager = new BodyLoadoutManager();
  }

  /// <summary>Raises its two global events when the survivor preference or the loadout changes.</summary>
  public sealed class UserProfile {
    public static event Action<UserProfile> onSurvivorPreferenceChangedGlobal, onLoadoutChangedGlobal;
    SurvivorDef survivor;
    public readonly Loadout loadout = new Loadout();
    public SurvivorDef GetSurvivorPreference() { return survivor; }
    public void SetSurvivorPreference(SurvivorDef value) { survivor = value; onSurvivorPreferenceChangedGlobal?.Invoke(this); }
    public void SetSkillVariant(BodyIndex body, int skillSlot, uint variant) { loadout.bodyLoadoutManager.SetSkillVariant(body, skillSlot, variant); onLoadoutChangedGlobal?.Invoke(this); }
  }

  public class NetworkUser : MonoBehaviour {
    SurvivorDef survivor;
    public SurvivorDef GetSurvivorPreference() { return survivor; }
    public void SetSurvivorPreference(SurvivorDef value) { survivor = value; }
  }

  public sealed class LocalUser {
    public UserProfile userProfile;
    public NetworkUser currentNetworkUser;
    public CharacterBody cachedBody;
    public Rewired.Player inputPlayer;
  }
  public static class LocalUserManager {
    public static readonly List<LocalUser> localUsers = new List<LocalUser>();
    public static LocalUser GetFirstLocalUser() { return localUsers.Count > 0 ? localUsers[0] : null; }
  }

  /// <summary>The pause console commands toggle the game's pause.</summary>
  public static class PauseManager {
    public static bool isPaused { get; set; }
    [MethodImpl(MethodImplOptions.NoInlining)] public static void CCTogglePause() { isPaused = !isPaused; }
    [MethodImpl(MethodImplOptions.NoInlining)] public static void CCToggleMinimalPause() { isPaused = !isPaused; }
  }

  public struct UniquePickup {
    public PickupIndex pickupIndex;
    public int upgradeValue;
    public bool isTempItem, ignoreArtifactBasedPickupReplacements;
  }

  public class GenericPickupController : MonoBehaviour {
    public struct CreatePickupInfo { public UniquePickup pickup; }
    public static GenericPickupController CreatePickup(CreatePickupInfo info) {
      // Only the object's name comes from the info here: nothing is stored on the new controller,
      // so the dropped pickup cannot be read back from it, while the game's version gives the
      // controller that pickup.
      return new GameObject("GenericPickup " + info.pickup.pickupIndex).AddComponent<GenericPickupController>();
    }
  }

  /// <summary>Starts, lands on its first update, then becomes a command cube when Command is on, else a plain pickup.</summary>
  public class PickupDropletController : MonoBehaviour {
    UniquePickup pickupState;
    GenericPickupController.CreatePickupInfo createPickupInfo;
    public static PickupDropletController CreatePickupDroplet(GenericPickupController.CreatePickupInfo info) {
      var droplet = new GameObject("PickupDroplet").AddComponent<PickupDropletController>();
      droplet.createPickupInfo = info;
      droplet.pickupState = info.pickup;
      return droplet;
    }
    [MethodImpl(MethodImplOptions.NoInlining)] void Start() { }
    /// <summary>
    /// On the first frame after Start, the droplet becomes a cube or a pickup and destroys itself.
    /// The game's droplet first flies and creates these only when it hits the ground.
    /// </summary>
    void Update() {
      var command = ArtifactCatalog.FindArtifactDef("Command");
      if (RunArtifactManager.instance && RunArtifactManager.instance.IsArtifactEnabled(command)) CreateCommandCube();
      else GenericPickupController.CreatePickup(createPickupInfo);
      Destroy(gameObject);
    }
    /// <summary>The cube offers every pickup of the dropped item's tier from the run's drop list.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] void CreateCommandCube() {
      var def = PickupCatalog.GetPickupDef(createPickupInfo.pickup.pickupIndex);
      var item = def == null ? null : ItemCatalog.GetItemDef(def.itemIndex);
      List<PickupIndex> pool = !item || !Run.instance ? null : item.tier == ItemTier.Tier1 ? Run.instance.availableTier1DropList : item.tier == ItemTier.Tier2 ? Run.instance.availableTier2DropList : item.tier == ItemTier.Tier3 ? Run.instance.availableTier3DropList : null;
      var picker = new GameObject("CommandCube(Clone)").AddComponent<PickupPickerController>();
      picker.options = (pool ?? new List<PickupIndex> { createPickupInfo.pickup.pickupIndex }).Select(p => new PickupPickerController.Option {
        pickup = new UniquePickup { pickupIndex = p },
        available = Run.instance && Run.instance.availableItems.Contains(PickupCatalog.GetPickupDef(p).itemIndex)
      }).ToArray();
    }
  }

  /// <summary>The command cube: opening shows a picker panel; choosing gives the pickup and closes it.</summary>
  public class PickupPickerController : MonoBehaviour {
    public struct Option { public UniquePickup pickup; public bool available; }
    public Option[] options = new Option[0];
    UI.PickupPickerPanel panel;
    public UI.PickupPickerPanel Open(Transform parent) {
      if (panel) return panel;
      var go = new GameObject("PickupPickerPanel", typeof(RectTransform));
      go.transform.SetParent(parent, false);
      panel = go.AddComponent<UI.PickupPickerPanel>();
      panel.pickerController = this;
      panel.SetPickupOptions(options);
      return panel;
    }
    public void Close() { if (panel) { panel.gameObject.SetActive(false); Destroy(panel.gameObject); } panel = null; }
    public void Choose(int index) {
      if (index < 0 || index >= options.Length || !options[index].available) return;
      var def = PickupCatalog.GetPickupDef(options[index].pickup.pickupIndex);
      var body = LocalUserManager.GetFirstLocalUser()?.cachedBody;
      var item = def == null ? null : ItemCatalog.GetItemDef(def.itemIndex);
      if (body && body.inventory && item) body.inventory.GiveItemPermanent(item, 1);
      Close();
      Destroy(gameObject);
    }
  }
}
