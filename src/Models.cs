/*
 * Recommends a beginner item build for a survivor from its skill texts, internal skill names, body
 * name and current inventory. Recommend first derives yes/no cues from keyword and regex matches
 * on the skill texts, then picks one of five play styles unless a style is passed in. It adds a
 * shared survival core, then the items for that style, and finally adjusts the list for owned
 * items. Repeated item suggestions are merged by BuildPlan.Add, and any item whose void
 * counterpart is already owned is removed at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BeginnerBuilds {
/// <summary>
/// Skill data gathered per slot; Recommend reads only Slot, Name, Description, InternalName and
/// Cooldown, and matches Slot against fixed Chinese slot labels.
/// </summary>
public sealed class SkillEvidence {
    public string Slot, Name, Description, InternalName, Source;
    public string CodeParameters;
    public bool AttackSpeedRestocks, ManualRecharge;
    public float Cooldown, RestockMultiplier = 1f;
    public int Stock;
}
public sealed class ItemAdvice {
    public string Id, Reason;
    public int Count, Priority;
    public ItemAdvice(string id, int count, int priority, string reason)
    { Id = id; Count = count; Priority = priority; Reason = reason; }
}
/// <summary>
/// Name, Play and the equipment fields hold one chosen style's text; Items can be changed after
/// Add, as Recommend does with RemoveAll.
/// </summary>
public sealed class BuildPlan {
    public string Name, Evidence, Play, Confidence, EquipmentId, EquipmentReason;
    public readonly List<ItemAdvice> Items = new List<ItemAdvice>();
    public readonly List<string> Warnings = new List<string>();
    /// <summary>
    /// Keeps one entry per item id: a repeat keeps the larger count and priority and appends its
    /// reason after a "；" separator. For example, adding BarrierOnKill (1, 76) and then (1, 94)
    /// leaves one entry with priority 94 and both reasons.
    /// </summary>
    public void Add(string id, int count, int priority, string reason)
    {
        var existing = Items.Find(i => i.Id == id);
        if (existing == null) Items.Add(new ItemAdvice(id, count, priority, reason));
        else {
            existing.Count = Math.Max(existing.Count, count);
            existing.Priority = Math.Max(existing.Priority, priority);
            existing.Reason += "；" + reason;
        }
    }
}
public static class BuildLogic {
    /// <summary>
    /// Maps an item to its void counterpart; both ring items map to the same void item, so owning
    /// it removes both ring suggestions.
    /// </summary>
    public static readonly Dictionary<string, string> VoidPairs =
        new Dictionary<string, string> {
            {"Bear","BearVoid"},{"CritGlasses","CritGlassesVoid"},{"ChainLightning","ChainLightningVoid"},
            {"Missile","MissileVoid"},{"Mushroom","MushroomVoid"},{"EquipmentMagazine","EquipmentMagazineVoid"},
            {"ExplodeOnDeath","ExplodeOnDeathVoid"},{"BleedOnHit","BleedOnHitVoid"},{"TreasureCache","TreasureCacheVoid"},
            {"ExtraLife","ExtraLifeVoid"},{"FireRing","ElementalRingVoid"},{"IceRing","ElementalRingVoid"}
        };
    /// <summary>
    /// Caps the target at 100 and treats a negative owned count as zero, so Missing(120, 30) gives
    /// 70 and Missing(5, 9) gives 0.
    /// </summary>
    public static int Missing(int target, int have) { return Math.Max(0, Math.Min(100, target) - Math.Max(0, have)); }
    /// <summary>
    /// True if any of the words appears anywhere in the text, ignoring case, so a short word also
    /// matches inside longer ones.
    /// </summary>
    static bool Has(string text, params string[] words) { return words.Any(w => text.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0); }
    static int Count(IDictionary<string,int> inventory, string id) { int c; return inventory.TryGetValue(id, out c) ? c : 0; }
    public static BuildPlan Recommend(string bodyName, SkillEvidence[] skills, IDictionary<string,int> inventory, int style, int scale)
    {
        // Clamps scale to 1 to 3; most item counts below are multiples of it.
        scale = Math.Max(1, Math.Min(3, scale));
        var plan = new BuildPlan();
        // Joins every skill's name, description and internal name into one string, so the keyword
        // checks can't tell which skill a match came from.
        var all = string.Join(" ", skills.Select(s => s.Name + " " + s.Description + " " + s.InternalName));
        var primary = string.Join(" ", skills.Where(s => s.Slot == "主要技能").Select(s => s.Name + " " + s.Description));
        // Counts as a stationary-turret build only on EngiBody when the special slot's internal
        // name matches one of the listed turret names.
        var startsThroughTurret = bodyName == "EngiBody" && skills.Any(s =>
            s.Slot == "特殊技能" && Has(s.InternalName, "EngiBodyPlaceTurret", "EngiBodyFireTurret", "ENGI_SPECIAL_NAME"));
        bool walkerVariant = bodyName == "EngiBody" && Has(all, "ENGI_SPECIAL_ALT1", "WalkerTurret", "移动炮塔", "移动</style>炮塔");
        // A walker-turret match anywhere cancels the stationary-turret case, so the turret style
        // is never chosen automatically for that variant.
        startsThroughTurret = startsThroughTurret && !walkerVariant;
        bool meleeClass = new [] {"CommandoBody","HuntressBody","CaptainBody"}.Contains(bodyName);
        bool burstClass = new [] {"LoaderBody","MageBody","RailgunnerBody","Bandit2Body"}.Contains(bodyName);
        bool meleeBody = new [] {"MercBody","LoaderBody","CrocoBody","FalseSonBody","ChefBody"}.Contains(bodyName);
        bool rapidText = Has(primary, "连续", "连射", "机关枪", "rapid", "repeatedly", "automatic", "每秒", "per second", "nailgun", "钉枪");
        bool highChargeText = Has(all, "蓄力", "charge up", "charged shot", "狙击", "sniper", "重拳");
        // Reads every percentage in the primary skill text; any value above 400, such as "500%",
        // counts as a big multiplier.
        bool bigMultiplier = System.Text.RegularExpressions.Regex.Matches(primary, @"(\d+(?:\.\d+)?)\s*%")
            .Cast<System.Text.RegularExpressions.Match>().Any(m => double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) > 400);
        bool meleeUsefulText = meleeBody || Has(primary, "近战", "melee", "斩击", "挥砍");
        // A big multiplier cancels the sustained-hit case even for the listed classes, which
        // pushes them toward burst.
        bool sustainedOrHigh = (meleeClass || rapidText) && !bigMultiplier;
        bool oneBurst = burstClass || highChargeText || bigMultiplier;
        bool certainCritText = Has(all, "必定暴击", "都会造成暴击", "always critically", "guaranteed critical");
        bool turretText = Has(all, "炮塔", "turret");
        bool healingText = Has(all, "治疗", "恢复生命", "heal");
        var evidence = new List<string>();
        if (rapidText) evidence.Add("主要技能说明包含连续/多次命中线索");
        if (highChargeText || bigMultiplier) evidence.Add("技能说明包含蓄力或高倍率线索（不等同于已知触发系数）");
        if (meleeUsefulText) evidence.Add("角色机制或主要技能提示近距离作战");
        if (turretText) evidence.Add("技能包含召唤炮塔；物品继承方式需看实际技能实现");
        if (healingText) evidence.Add("技能包含治疗线索，优先补机动和减伤");
        if (certainCritText) evidence.Add("技能说明包含必定暴击条件，不直接套用满暴击率目标");
        if (skills.Any(s => s.Cooldown >= 8 && s.Slot != "被动技能")) evidence.Add("存在较长冷却的技能，需管理爆发窗口");
        // Only affects the Confidence text, not which items are picked.
        bool confidentTemplate = meleeClass || burstClass || meleeBody ||
            new [] {"EngiBody","TreebotBody","VoidSurvivorBody","SeekerBody"}.Contains(bodyName);
        plan.Confidence = confidentTemplate
            ? "基础角色规则 + 当前技能文本；特殊技能变体仍需实测"
            : "文本推断；未读取到的触发系数、召唤物继承和隐藏机制均未知";
        if (evidence.Count == 0) evidence.Add("技能信息不足，使用通用生存与机动作为起点");
        plan.Evidence = string.Join("；", evidence);
        // With style 0 the first matching case wins: stationary turret 4, then sustained 2, then
        // burst 3, then melee 5, else 1. A CommandoBody with no percentage over 400 gets 2; the
        // same body with "500%" in its primary text falls through to 3. Any nonzero style is used
        // as the index directly.
        int got = style == 0
            ? (startsThroughTurret ? 4 : sustainedOrHigh ? 2 : oneBurst ? 3 : meleeUsefulText ? 5 : 1)
            : style;
        plan.Name = new [] {"自动分析","稳健生存","高频命中","单次爆发","固定炮台","近战游走"}[got];
        plan.EquipmentId = got == 5 ? "GainArmor" : got == 3 ? "Blackhole" : got == 2 ? "CommandMissile" : "Fruit";
        plan.EquipmentReason = got == 5 ? "进入近战危险窗口前使用护甲装备；保护窗口结束后撤离，不把短时护甲当永久无敌。"
            : got == 3 ? "先聚拢小怪再使用范围技能，增加一次攻击覆盖的目标数；黑洞聚怪本身不等于触发手环。"
            : got == 2 ? "导弹装备补主动爆发；配合燃料电池可获得更多使用机会，战争号角可在使用后提供攻速窗口。"
            : "保留一次主动治疗作为失误后的补救；固定炮台不会自动继承角色的主动装备使用。";
        // Movement speed gets the top priority 100 only when none is owned, and one more stack
        // than scale.
        plan.Add("Hoof", scale + 1, Count(inventory, "Hoof") == 0 ? 100 : 65, "持续移速帮助走位、跑图和躲避，不要求触发条件");
        plan.Add("HealWhileSafe", 1, 85, "脱战后恢复；受伤时先拉开距离，不依赖站桩吸血");
        plan.Add("Bear", scale, 78, "提供概率减伤；不能替代躲避，叠加收益不是简单线性相加");
        plan.Add("Feather", 1, 82, "额外跳跃用于躲避和调整落点，不是直接增伤");
        plan.Add("BarrierOnKill", scale, 76, "击杀杂兵获得临时屏障；对没有小怪的首领战收益有限");
        // Style 1 adds only generic survival and opener items on top of the shared core.
        if (got == 1) {
            plan.Add("SprintBonus", scale, 72, "奔跑时加速，与常驻移速覆盖不同移动状态");
            plan.Add("ArmorPlate", scale, 73, "削减小额多段伤害；大额攻击仍需躲避");
            plan.Add("Crowbar", scale, 62, "提高满血敌人的起手伤害；持续作战中不能反复享受满血门槛");
            plan.Play = "保持移动，先清小怪再打首领；受伤时脱战恢复。输出不足时再切换角色协同流派。";
        } else if (got == 2) {
            // Per-shot status and rocket checks benefit from faster valid hits; a low proc coefficient still prevents certainty.
            plan.Add("Syringe", 2 * scale, 90, "若主要攻击受攻速影响，可增加命中机会；持续光束和固定射速技能需实测");
            plan.Add("BleedOnHit", 2 * scale, 92, "更多有效命中可叠加流血，但实际触发几率还受技能触发系数影响");
            plan.Add("Missile", scale, 84, "有效命中带来导弹机会；多段低触发系数技能不能仅按命中次数估算收益");
            plan.Add("ChainLightning", 1, 87, "补范围清怪，配合击杀屏障形成清怪与生存联动");
            // Skips crit glasses for bodies whose crits come from their own mechanics or when the
            // text promises guaranteed crits.
            if (bodyName != "Bandit2Body" && bodyName != "RailgunnerBody" && !Has(all, "必定暴击", "都会造成暴击", "always critically", "guaranteed critical"))
                plan.Add("CritGlasses", 2 * scale, 80, "为可暴击攻击补充暴击率；不要无限堆叠暴击率");
            plan.Play = "保持安全射程并持续命中。多段攻击不代表高触发效率；先观察流血、导弹和清怪效果再加量。";
        } else if (got == 3) {
            plan.Add("Crowbar", 2 * scale, 95, "首发高伤害与敌人高生命门槛协同，优先处理未受伤的威胁目标");
            plan.Add("FireRing", scale, 91, "需要单次命中达到手环门槛；多段伤害合计很高不保证触发");
            plan.Add("IceRing", scale, 88, "补充爆发与减速，但与火环共享触发冷却，不能按两套独立冷却计算");
            plan.Add("SecondarySkillMagazine", scale, 70, "增加次要技能充能，适合有价值的次要技能；不是所有角色都受益");
            plan.Play = "先走位制造安全窗口，再用高伤害单次命中起手；手环冷却期间清杂兵、移动或等待下一轮。";
            if (bodyName == "RailgunnerBody") plan.Warnings.Add("磁轨炮手：暴击率会转为暴击伤害，眼镜并非无效，但这里优先补起手爆发与机动。弱点命中与普通暴击不同。");
            if (bodyName == "Bandit2Body") plan.Warnings.Add("盗贼：背后攻击已有必定暴击条件，优先改善绕后、起手伤害和生存，避免机械地堆满眼镜。");
        } else if (got == 4) {
            plan.Add("Mushroom", 2 * scale, 96, "仅在炮台静止且继承物品时，持续治疗区域才构成有效联动");
            plan.Add("Syringe", 2 * scale, 88, "可受攻速影响的继承型炮台获得更高射击频率");
            plan.Add("ChainLightning", 1, 85, "炮台命中触发范围输出，帮助清除围攻小怪");
            plan.Add("Missile", scale, 82, "炮台高频命中提供额外触发机会；仍受炮台触发系数限制");
            plan.Play = "把固定炮台放在能互相覆盖的位置，自己保持移动。移动炮台或不继承物品的召唤物应切换流派。";
            if (!startsThroughTurret) plan.Warnings.Add("没有确认当前技能为原版固定炮台：真菌和物品继承联动仅是假设，请先实测。");
        } else { // 5
            plan.Add("NearbyDamageBonus", 2 * scale, 95, "近距离伤害增益与贴近目标的攻击方式协同；离开作用距离即无效");
            plan.Add("ArmorPlate", scale, 80, "应对近战容易承受的小额连击，不用于硬扛首领大招");
            plan.Add("SprintBonus", scale, 86, "帮助接近与撤离，降低为了输出而暴露的时间");
            plan.Add("SecondarySkillMagazine", scale, 72, "有价值的次要技能增加使用次数；具体取决于当前技能变体");
            plan.Add("Crowbar", scale, 78, "先手击杀脆弱目标，与击杀屏障构成接近、击杀、撤离循环");
            plan.Play = "等敌人攻击结束后接近，优先击杀小怪取得屏障，再撤离危险范围。不要为了水晶加成一直站在首领脚下。";
        }
        if (walkerVariant) plan.Warnings.Add("检测到移动炮台：不自动推荐爆裂真菌，移动会打断其静止条件。");
        // Melee cues add the nearby-damage item to the sustained, burst and turret styles too;
        // styles 5 and 1 skip this step.
        if (meleeUsefulText && got != 5 && got != 1) plan.Add("NearbyDamageBonus", scale, 89, "技能显示近距离作战需求，即使以高频或爆发为主，也可叠加近距离增伤条件");
        if (certainCritText && bodyName != "Bandit2Body") plan.Warnings.Add("文本提示条件暴击：需要实际满足该条件，不能理解为全程必定暴击。");
        // Runs after the style items, so glasses added by style 2 are removed again once ten or
        // more are owned.
        if (Count(inventory, "CritGlasses") >= 10 && bodyName != "RailgunnerBody") {
            plan.Items.RemoveAll(i => i.Id == "CritGlasses");
            plan.Warnings.Add("已有至少10层眼镜，不再建议继续堆原版暴击率；特殊 Mod 改写上限时需自行调配。");
        }
        // Prefer already-owned clear/kill-sustain synergies over weaker generic suggestions.
        if (Count(inventory, "ChainLightning") > 0 && Count(inventory, "BarrierOnKill") == 0)
            plan.Add("BarrierOnKill", scale, 94, "你已有连锁清怪能力，补击杀屏障可把清怪速度转化为短时生存能力");
        // Uses its own threshold of eight, so this can be added even when the glasses themselves
        // were just removed.
        if (Count(inventory, "CritGlasses") >= 8 && bodyName != "Bandit2Body" && bodyName != "RailgunnerBody")
            plan.Add("HealOnCrit", 1, 90, "已有较高暴击率时，暴击治疗可与攻击频率联动；仍不能保证扛住大额伤害");
        if (Count(inventory, "BearVoid") > 0)
            plan.Warnings.Add("已持有更安全的空间：原版小熊会被虚空替代，自动补齐会跳过原版小熊。");
        // Runs last so it also removes suggestions added by the owned-item rules above.
        foreach (var pair in VoidPairs) if (Count(inventory, pair.Value) > 0) plan.Items.RemoveAll(i => i.Id == pair.Key);
        // Added to every plan, always as the last warning.
        plan.Warnings.Add("本推荐是机制分析与条件推断，不是伤害模拟器。隐藏触发系数、Mod 改写和技能实际命中表现可能改变收益。");
        return plan;
    }
}
}
