// The host example's world: reads world.txt into the game stand-in's catalogs, language strings, body
// prefabs and survivors.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace GameHost {
  public sealed class World {
    public readonly Dictionary<string, SurvivorDef> Survivors = new Dictionary<string, SurvivorDef>();
    readonly Dictionary<string, SkillDef> skills = new Dictionary<string, SkillDef>();
    readonly Dictionary<string, string[]> bodies = new Dictionary<string, string[]>();

    public World(string path) {
      var items = new List<ItemDef>();
      var equipment = new List<EquipmentDef>();
      var artifacts = new List<ArtifactDef>();
      var prefabs = new List<GameObject>();
      foreach (string raw in File.ReadAllLines(path)) {
        if (raw.Trim().Length == 0 || raw.StartsWith("#")) continue;
        string[] f = raw.Split('|');
        switch (f[0]) {
          case "item": {
            var def = ScriptableObject<ItemDef>(f[1]);
            def.tier = (ItemTier)Enum.Parse(typeof(ItemTier), f[2]);
            def.nameToken = "ITEM_" + f[1].ToUpperInvariant() + "_NAME";
            def.descriptionToken = "ITEM_" + f[1].ToUpperInvariant() + "_DESC";
            Names(def.nameToken, f[3], f[4]);
            if (f[5] == "sprite") def.pickupIconSprite = new Sprite { name = f[1] }; else def.iconKey = f[5];
            items.Add(def);
            break;
          }
          case "asset": Addressables.Catalog[f[1]] = new Sprite { name = f[1] }; break;
          case "equipment": {
            var def = ScriptableObject<EquipmentDef>(f[1]);
            def.nameToken = "EQUIPMENT_" + f[1].ToUpperInvariant() + "_NAME";
            def.descriptionToken = "EQUIPMENT_" + f[1].ToUpperInvariant() + "_DESC";
            Names(def.nameToken, f[2], f[3]);
            if (f[4] == "sprite") def.pickupIconSprite = new Sprite { name = f[1] }; else def.iconKey = f[4];
            equipment.Add(def);
            break;
          }
          case "artifact": {
            var def = ScriptableObject<ArtifactDef>(f[1]);
            def.cachedName = f[1];
            def.nameToken = "ARTIFACT_" + f[1].ToUpperInvariant() + "_NAME";
            Names(def.nameToken, f[2], f[3]);
            artifacts.Add(def);
            break;
          }
          case "skill": {
            var def = ScriptableObject<SkillDef>(f[1]);
            def.skillName = f[1];
            def.skillNameToken = f[2];
            def.skillDescriptionToken = f[2].Replace("_NAME", "_DESCRIPTION");
            def.activationState = new EntityStates.SerializableEntityStateType(typeof(EntityStates.EntityState).Assembly.GetType(f[3], true));
            def.baseRechargeInterval = float.Parse(f[4], CultureInfo.InvariantCulture);
            def.baseMaxStock = int.Parse(f[5], CultureInfo.InvariantCulture);
            def.attackSpeedBuffsRestockSpeed_Multiplier = float.Parse(f[6], CultureInfo.InvariantCulture);
            def.attackSpeedBuffsRestockSpeed = def.attackSpeedBuffsRestockSpeed_Multiplier > 0;
            def.isCooldownBlockedUntilManuallyReset = f[7] == "1";
            Language.SetString("zh-CN", def.skillNameToken, f[8]);
            Language.SetString("zh-CN", def.skillDescriptionToken, f[9]);
            skills[f[1]] = def;
            break;
          }
          case "body": {
            bodies[f[1]] = f;
            string token = f[1].ToUpperInvariant() + "_NAME";
            Language.SetString("zh-CN", token, f[2]);
            if (f[8].Length > 0) { Language.SetString("zh-CN", f[1].ToUpperInvariant() + "_PASSIVE_NAME", f[8]); Language.SetString("zh-CN", f[1].ToUpperInvariant() + "_PASSIVE_DESCRIPTION", f[9]); }
            GameObject prefab = Body(f[1], f[1], null);
            prefab.SetActive(false);
            prefabs.Add(prefab);
            var survivor = ScriptableObject<SurvivorDef>(f[1]);
            survivor.bodyPrefab = prefab;
            survivor.cachedName = f[1];
            Survivors[f[1]] = survivor;
            break;
          }
        }
      }
      ItemCatalog.SetItemDefs(items.ToArray());
      EquipmentCatalog.SetEquipmentDefs(equipment.ToArray());
      ArtifactCatalog.SetArtifactDefs(artifacts.ToArray());
      BodyCatalog.SetBodyPrefabs(prefabs.ToArray());
      PickupCatalog.Build();
    }

    static T ScriptableObject<T>(string name) where T : UnityEngine.ScriptableObject, new() { return new T { name = name }; }
    /// <summary>
    /// Token strings exist only for zh-CN and en here. The game reads them from its language files.
    /// </summary>
    static void Names(string token, string zh, string en) { Language.SetString("zh-CN", token, zh); Language.SetString("en", token, en); }

    /// <summary>
    /// Builds a body with its four skills in slot order and its passive; with a loadout, each slot
    /// gets the chosen variant as a spawned body does.
    /// </summary>
    public GameObject Body(string id, string objectName, Loadout loadout) {
      string[] f = bodies[id];
      var go = new GameObject(objectName);
      go.SetActive(false);
      var body = go.AddComponent<CharacterBody>();
      body.baseNameToken = id.ToUpperInvariant() + "_NAME";
      body.baseCrit = float.Parse(f[3], CultureInfo.InvariantCulture);
      var locator = go.AddComponent<SkillLocator>();
      var slots = new GenericSkill[4];
      for (int i = 0; i < 4; i++) {
        var family = ScriptableObject<SkillFamily>(id + "Family" + i);
        family.variants = f[4 + i].Split(',').Select(s => new SkillFamily.Variant { skillDef = skills[s] }).ToArray();
        slots[i] = go.AddComponent<GenericSkill>();
        slots[i].skillFamily = family;
        // Without a loadout every slot keeps a null skill here. A game GenericSkill takes its
        // family's default variant.
        uint variant = loadout == null ? 0 : loadout.bodyLoadoutManager.GetSkillVariant(BodyCatalog.FindBodyIndex(id), i);
        slots[i].skillDef = loadout == null ? null : family.variants[Math.Min(variant, (uint)family.variants.Length - 1)].skillDef;
      }
      locator.primary = slots[0]; locator.secondary = slots[1]; locator.utility = slots[2]; locator.special = slots[3];
      locator.passiveSkill = new SkillLocator.PassiveSkill { enabled = f[8].Length > 0, skillNameToken = id.ToUpperInvariant() + "_PASSIVE_NAME", skillDescriptionToken = id.ToUpperInvariant() + "_PASSIVE_DESCRIPTION" };
      return go;
    }
  }
}
