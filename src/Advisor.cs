/*
 * Ranks item suggestions for the current run and counts observed drops. GrowthLogic.Evaluate takes
 * the plan's items plus fixed extra candidates and starts each from its priority. It scales that
 * by a per-item diminishing estimate, or by DamageModel's before/after damage product where one
 * applies, then by category gaps and the Focus setting. It then marks blocked items and sorts the
 * list. Two Harmony postfixes pass each spawned droplet and command cube to
 * Plugin.Instance.ObserveDrop, and DropLedger holds per-key drop counts and a short detail
 * history.
 */
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BeginnerBuilds {
  public sealed class DamageEstimate { public double Before, After, RelativeGain; public string Conditions;}
  /// <summary>Interaction-specific estimates only; this deliberately omits all other additive terms.</summary>
  public static class DamageModel {
    /// <summary>
    /// A missing id and a negative stored count both count as zero.
    /// </summary>
    static int N(IDictionary<string,int> items,string id){int c;return items.TryGetValue(id,out c)?Math.Max(0,c):0;}
    public static double Product(IDictionary<string,int> items,double baseCrit,bool close,bool opening,bool attackSpeedApplies=true,double critDamageMultiplier=2){
      // Each factor is at least 1, so the product is never below 1. The crit rate is clamped to
      // 0..100 and the crit multiplier is floored at 1. For example, 2 Syringe with base crit 1
      // and 3 CritGlasses at multiplier 2 give 1.3 × 1.31 = 1.703. The nearby and crowbar terms
      // count only when their flags are set.
      double attack=attackSpeedApplies?1+.15*N(items,"Syringe"):1,crit=1+Math.Min(100,Math.Max(0,baseCrit+10*N(items,"CritGlasses")))/100*(Math.Max(1,critDamageMultiplier)-1),nearby=close?1+.2*N(items,"NearbyDamageBonus"):1,crowbar=opening?1+.75*N(items,"Crowbar"):1;
      return attack*crit*nearby*crowbar;
    }
    /// <summary>
    /// Returns null when the item is not one of the four modeled ids, or when the model does not
    /// hold. That covers a RailgunnerBody, glasses when SpecialCrit is set, and Syringe when attack
    /// speed does not apply or a primary skill restocks with attack speed.
    /// </summary>
    public static DamageEstimate Next(GrowthContext context,string id){
      if(id=="Syringe"&&Array.Exists(context.Skills,s=>s.Slot=="主要技能"&&s.AttackSpeedRestocks&&s.RestockMultiplier>0f))return null;
      if(context.Body=="RailgunnerBody"||(id=="CritGlasses"&&context.SpecialCrit)||(id=="Syringe"&&!context.AttackSpeedApplies))return null;
      // The close and opening conditions turn on only for the item being scored, so the nearby and
      // crowbar terms never enter another item's estimate.
      bool close=id=="NearbyDamageBonus",opening=id=="Crowbar";
      if(id!="Syringe"&&id!="CritGlasses"&&!close&&!opening)return null;
      var after=new Dictionary<string,int>();
      // Works on a copy so that context.Inventory is left unchanged for the other candidates.
      foreach(var p in context.Inventory)after[p.Key]=p.Value;
      after[id]=N(context.Inventory,id)+1;
      double before=Product(context.Inventory,context.BaseCrit,close,opening,context.AttackSpeedApplies,context.CritDamageMultiplier),next=Product(after,context.BaseCrit,close,opening,context.AttackSpeedApplies,context.CritDamageMultiplier);
      // Because Before is at least 1, the ratio never divides by zero. Going from 0 to 1 Syringe
      // gives RelativeGain 0.15.
      return new DamageEstimate{Before=before,After=next,RelativeGain=next/before-1,Conditions=(context.AttackSpeedApplies?"技能受攻速影响，攻击可正常暴击":"已排除攻速吞吐，攻击可正常暴击")+(close?"，且处于近距离作用范围":"")+(opening?"，且命中满足撬棍生命门槛的目标":"")+"；只计算注射器、眼镜与当前条件下的独立增伤来源，不含触发链和其他Mod改写"};
    }
  }
  /// <summary>
  /// Runs after a droplet's Start and reads its private pickupState field. The call is skipped
  /// while Plugin.Instance is unset.
  /// </summary>
  [HarmonyLib.HarmonyPatch(typeof(PickupDropletController), "Start")]
  static class DropObservationPatch {
    static void Postfix(UniquePickup ___pickupState) {if(Plugin.Instance)Plugin.Instance.ObserveDrop(___pickupState,false);}
  }
  /// <summary>
  /// Does the same for command cubes, passing true so that ObserveDrop can tell them apart from
  /// plain droplets.
  /// </summary>
  [HarmonyLib.HarmonyPatch(typeof(PickupDropletController), "CreateCommandCube")]
  static class CubeObservationPatch {
    static void Postfix(GenericPickupController.CreatePickupInfo ___createPickupInfo) {if(Plugin.Instance)Plugin.Instance.ObserveDrop(___createPickupInfo.pickup,true);}
  }
  public sealed class DropLedger {
    readonly Dictionary<string,int> counts=new Dictionary<string,int>();
    readonly Queue<string> history=new Queue<string>();
    public IEnumerable<KeyValuePair<string,int>> Counts{get{return counts;}}
    public IEnumerable<string> History{get{return history;}}
    public int Unclassified{get;private set;}
    public string Failure{get;private set;}
    public void Reset(){counts.Clear();history.Clear();Unclassified=0;Failure=null;}
    /// <summary>
    /// The count saturates at int.MaxValue instead of wrapping.
    /// </summary>
    public void Invalid(){if(Unclassified<int.MaxValue)Unclassified++;}
    /// <summary>
    /// A null message is replaced with a default text, so Failure is non-null after any Fail call.
    /// </summary>
    public void Fail(string message){Failure=message??"未知错误";}
    public int Count(string key){int c;return counts.TryGetValue(key,out c)?c:0;}
    /// <summary>
    /// Counts are keyed by "kind / tier" and saturate at int.MaxValue. Only the latest 64 detail
    /// strings are kept, and older ones are dropped first.
    /// </summary>
    public void Record(string kind,string tier,string details){string key=kind+" / "+tier;int c=Count(key);counts[key]=c<int.MaxValue?c+1:c;history.Enqueue(details);while(history.Count>64)history.Dequeue();}
  }

  /// <summary>
  /// Holds the inputs to Evaluate. Evaluate reads Focus values 1, 2 and 3, and an id in Disabled or
  /// Ignored blocks that pick.
  /// </summary>
  public sealed class GrowthContext {
    public string Body="",Equipment="";public int Stage,Focus;public bool SpecialCrit;public SkillEvidence[] Skills=new SkillEvidence[0];
    public bool AttackSpeedApplies=true;public double PrimaryProc=double.NaN;public float BaseCrit=1f,CritDamageMultiplier=2f;
    public IDictionary<string,int> Inventory=new Dictionary<string,int>();public ISet<string> Disabled=new HashSet<string>(),Ignored=new HashSet<string>();
  }
  /// <summary>
  /// A pick is actionable only when no block reason is set and its score is positive.
  /// </summary>
  public sealed class GrowthPick { public string Id,Category,Reason,Marginal,State,BlockReason,Basis,Brief;public int Have,SoftGoal;public double Score;public bool Actionable{get{return string.IsNullOrEmpty(BlockReason)&&Score>0;}} }

  public static class GrowthLogic {
    /// <summary>
    /// These lists only feed the per-category holdings used for gap bonuses. A pick's own category
    /// comes from Category, which uses separate id lists.
    /// </summary>
    static readonly string[] Mobility={"Hoof","SprintBonus","Feather","SprintOutOfCombat"};
    static readonly string[] Healing={"HealWhileSafe","Mushroom","MushroomVoid","HealOnCrit","Seed","Medkit","Tooth"};
    static readonly string[] Defense={"Bear","BearVoid","ArmorPlate","FlatHealth","BarrierOnKill","ExtraLife"};
    static readonly string[] Clear={"ChainLightning","ChainLightningVoid","ExplodeOnDeath","ExplodeOnDeathVoid","Behemoth","Firework"};

    /// <summary>
    /// Maps an id to one of the mobility, healing, defense, clear or skill-and-equipment labels.
    /// Any other id defaults to the output label.
    /// </summary>
    public static string Category(string id) {
      if(id=="Hoof"||id=="SprintBonus"||id=="Feather")return "机动";
      if(id=="Seed"||id=="HealWhileSafe"||id=="Mushroom"||id=="HealOnCrit"||id=="IncreaseHealing")return "恢复";
      if(id=="Bear"||id=="BarrierOnKill"||id=="BearVoid"||id=="ArmorPlate"||id=="FlatHealth"||id=="ExtraLife")return "防护";
      if(id=="Firework"||id=="Behemoth"||id=="ChainLightning"||id=="ExplodeOnDeath")return "清杂";
      if(id=="AlienHead"||id=="SecondarySkillMagazine"||id=="EquipmentMagazine"||id=="EnergizedOnEquipmentUse")return "技能与装备";
      return "输出";
    }
    static int N(GrowthContext c,string id) {int n;return c.Inventory.TryGetValue(id,out n)?Math.Max(0,n):0;}
    public static List<GrowthPick> Evaluate(GrowthContext context,BuildPlan plan) {
      // A null plan yields an empty list.
      if(plan==null)return new List<GrowthPick>();
      var candidates=new Dictionary<string,ItemAdvice>();
      foreach(var item in plan.Items)candidates[item.Id]=new ItemAdvice(item.Id,item.Count,item.Priority,item.Reason);
      // Only inserts an id that is not there yet, so plan entries and earlier additions keep their
      // count, weight and reason.
      Action<string,int,int,string> add=(id,count,weight,why)=>{if(!candidates.ContainsKey(id))candidates[id]=new ItemAdvice(id,count,weight,why);};
      // Universal teaching items that a plan's static list may leave out.
      add("SprintBonus",1,65,"补奔跑阶段的机动，帮助跑图和脱离危险");
      add("ArmorPlate",1,64,"用固定伤害削减应对多段小伤害，不用于硬扛大招");
      add("FlatHealth",2,45,"基础生命补充；随着等级和已有生命增长，相对价值会下降");
      add("Firework",1,43,"开箱和交互时补一次清杂，适合缺少范围攻击的起步阶段");
      add("ExplodeOnDeath",1,63,"击杀触发范围伤害，与已有击杀屏障构成清杂和短时防护联动");
      add("Behemoth",1,58,"为命中补范围爆炸；实际收益依技能命中和 Mod 实现而变");
      add("ExtraLife",1,66,"新手容错；复活机会不能代替持续防护和走位");
      bool repeat=plan.Name=="高频命中"||plan.Name=="固定炮台";
      // Glasses come back as a candidate at 10 or more stacks, or always for RailgunnerBody, which
      // gets weight 60 instead of 45.
      if(N(context,"CritGlasses")>=10||context.Body=="RailgunnerBody") add("CritGlasses",3,context.Body=="RailgunnerBody"?60:45,"重新评估暴击叠层，区分普通暴击率封顶与磁轨炮手的暴击转伤");
      if(repeat){add("Clover",1,70,"重掷受运气影响的随机效果；不提高小熊格挡概率，也不能让零触发系数变为可触发");add("StickyBomb",2,55,"增加另一种命中触发来源；仍受技能触发系数影响");}
      if(plan.Name=="单次爆发"||plan.Name=="近战游走") add("AlienHead",1,64,"缩短可受冷却缩减影响的技能间隔，补下一轮输出窗口");
      if(!string.IsNullOrEmpty(context.Equipment)){add("EquipmentMagazine",1,67,"已有主动装备，增加使用机会；被动型或特殊装备需另行验证");if(repeat)add("EnergizedOnEquipmentUse",1,65,"主动装备使用后衔接受攻速影响的输出，避免只堆装备次数而不利用窗口");}
      if(N(context,"CritGlasses")>=5&&context.Body!="RailgunnerBody") add("HealOnCrit",1,80,"已有暴击基础，补暴击治疗可把有效命中转为恢复；不能保证扛住大额伤害");

      int mobility=Mobility.Sum(id=>N(context,id)),healing=Healing.Sum(id=>N(context,id)),defense=Defense.Sum(id=>N(context,id)),clear=Clear.Sum(id=>N(context,id));
      // For example, stage 5 with 45 items held gives 5/2 + 45/30 = 3. Every soft goal rises by
      // this amount, up to a cap of 6.
      int itemCount=context.Inventory.Values.Sum(),entering=Math.Min(6,Math.Max(0,context.Stage)/2+itemCount/30);
      var result=new List<GrowthPick>();
      foreach(var item in candidates.Values) {
        int have=N(context,item.Id);
        var pick=new GrowthPick{Id=item.Id,Category=Category(item.Id),Have=have,SoftGoal=Math.Min(100,item.Count+entering),Reason=item.Reason,State="建议补足"};
        // For other bodies the goal is the number of glasses that reaches 100% crit: with base
        // crit 1 that is ceil(99/10) = 10. RailgunnerBody keeps at least 3.
        if(item.Id=="CritGlasses")pick.SoftGoal=context.Body=="RailgunnerBody"?Math.Max(3,pick.SoftGoal):Math.Max(0,(int)Math.Ceiling((100f-context.BaseCrit)/10f));
        // The goal is 1 until entering reaches 3, then 2.
        if(item.Id=="Feather")pick.SoftGoal=1+Math.Min(1,entering/3);
        // The goal becomes 2 once entering reaches 4 to 6.
        if(item.Id=="ExtraLife"||item.Id=="Firework"||item.Id=="ChainLightning"||item.Id=="HealWhileSafe")pick.SoftGoal=1+entering/4;
        pick.Score=item.Priority;
        // Default: diminishing identical stacks. Effect-specific branches below replace this with bounded interaction facts.
        double marginal=1/(1+.24*have);pick.Marginal="使用同类叠层的递减估计；不是精确伤害提升";
        switch(item.Id){
        case "Syringe":marginal=1/(1+.15*have);pick.Marginal="按标准叠层，下一层相对同类攻速约 +"+(15/(1+.15*have)).ToString("0.#")+"%（不含其他攻速来源）";break;
        case "Hoof":marginal=1/(1+.14*have);pick.Marginal="按标准叠层，下一层相对同类移速约 +"+(14/(1+.14*have)).ToString("0.#")+"%（不含其他移速来源）";break;
        case "Crowbar":marginal=1/(1+.75*have);pick.Marginal="仅在敌人满足高生命门槛时增伤；同类增伤越多，相对增幅越低";break;
        case "NearbyDamageBonus":marginal=1/(1+.2*have);pick.Marginal="必须处于作用距离；已有同类增伤后逐步降低继续堆叠的优先级";break;
        // This equals the rise in hyperbolic block chance divided by 0.15. From 0 to 1 stack the
        // chance goes to 0.15/1.15 ≈ 13%, so the factor is 1/1.15.
        case "Bear":marginal=1/((1+.15*have)*(1+.15*(have+1)));pick.Marginal="标准格挡概率下一层增加约 "+(100*(.15*(have+1)/(1+.15*(have+1))-.15*have/(1+.15*have))).ToString("0.#")+" 个百分点；不存在简单线性满格挡";break;
        case "CritGlasses":{
          if(context.Body=="RailgunnerBody"){marginal=1/(1+.1*have);pick.Marginal="该角色暴击率转为暴击伤害，不按普通角色100%暴击率封顶处理";break;}
          // Gain is the crit rate still below the cap. With base crit 1 and 9 glasses it is 9, so
          // the factor is 0.9/1.9 ≈ 0.47. At 0 or below, the pick is blocked.
          double gain=Math.Max(0,100-context.BaseCrit-10*have);
          marginal=Math.Min(10,gain)/10/(1+.1*have);pick.Marginal="按基础暴击与眼镜估计，下一层有效暴击率约 +"+Math.Min(10,gain).ToString("0.#")+" 个百分点；不含隐藏 Mod 加成";
          if(gain<=0)pick.BlockReason="标准暴击率已达到上限";break;}
        case "Feather":marginal=have==0?1.4:have==1?.45:.15/have;pick.Marginal="第一层提供新的躲避与落点选择；已有多次跳跃后优先补其他短板";break;
        case "HealWhileSafe":marginal=have==0?1.3:.32/have;pick.Marginal="第一层建立脱战恢复手段；已有恢复后通常先补防护或输出";break;
        // The first stack scores 1.2. Later stacks fall off with the square root, so 3 held gives
        // 0.5/2 = 0.25.
        case "ChainLightning":case "ExplodeOnDeath":case "Firework":marginal=have==0?1.2:.5/Math.Sqrt(have+1);pick.Marginal="第一层解锁新的范围输出来源；更多层数主要改善覆盖，不等同于同比例单体增伤";break;
        case "ExtraLife":marginal=have==0?1.05:.2/have;pick.Marginal="一层复活提供容错；已有机会后更应补持续作战能力";break;
        // Outside the two repeat-hit plans the clover value is cut to 40%.
        case "Clover":marginal=have==0?1:.5/have;if(!repeat)marginal*=.4;pick.Marginal="多种可受运气影响的触发来源越充分，第一层价值越高；非所有概率效果都受运气影响";break;
        // Stage also lowers flat health: 0 held at stage 3 gives 1/2.05 ≈ 0.49.
        case "FlatHealth":marginal=1/(1+.4*have+.35*Math.Max(0,context.Stage));pick.Marginal="关卡与等级成长后，固定生命的相对价值下降；不要只堆生命忽略机动与恢复";break;
        case "BleedOnHit":marginal=1/(1+.14*have);if(have>=10)marginal*=.15;pick.Marginal="触发系数未知时不宣称10层必满；高叠层后降低优先级，留给实测调整";break;
        }
        // Nonlinear condition estimates replace the generic diminishing estimate only inside their modeled terms.
        var model=DamageModel.Next(context,item.Id);
        if(model!=null){
          marginal=Math.Max(0,model.RelativeGain)*7;
          if(item.Id=="Crowbar")marginal*=plan.Name=="单次爆发"?.65:.35;
          if(item.Id=="NearbyDamageBonus")marginal*=plan.Name=="近战游走"?.9:.65;
          pick.Marginal="已建模部分的组合倍率 "+model.Before.ToString("0.###")+" → "+model.After.ToString("0.###")+"，下一层相对提升约 "+(model.RelativeGain*100).ToString("0.#")+"%。条件："+model.Conditions;
        }
        // Basis is assigned after Refine, so modeled items always end up with this label.
        MechanicsLogic.Refine(context,pick);if(model!=null)pick.Basis="条件倍率计算";
        // Fill gaps first, then apply the user strategy focus, then scale by the marginal estimate.
        if(pick.Category=="机动")pick.Score*=mobility==0?1.65:mobility<3?1.15:1;
        if(pick.Category=="恢复")pick.Score*=healing==0?1.3:1;
        if(pick.Category=="防护")pick.Score*=defense==0?1.25:1;
        if(pick.Category=="清杂")pick.Score*=clear==0?1.3:1;
        if(context.Focus==1&&(pick.Category=="恢复"||pick.Category=="防护"))pick.Score*=1.65;
        if(context.Focus==2&&(pick.Category=="输出"||pick.Category=="清杂"||pick.Category=="技能与装备"))pick.Score*=1.65;
        if(context.Focus==3&&pick.Category=="机动")pick.Score*=1.8;
        pick.Score*=marginal;
        // The score is halved once the soft goal is met. Glasses with a goal of 0 are halved even
        // at 0 held.
        if(have>=pick.SoftGoal){pick.Score*=.5;pick.State="基础目标已够，可换方向";}
        if(have==0)pick.Reason="补充新的"+pick.Category+"手段。"+pick.Reason;
        // Later checks overwrite earlier ones, so void replacement wins over ignored, and ignored
        // wins over disabled.
        if(context.Disabled.Contains(pick.Id))pick.BlockReason="你已将体验目标设为0";
        if(context.Ignored.Contains(pick.Id))pick.BlockReason="本局已忽略，可撤销";
        string voidKey; if(BuildLogic.VoidPairs.TryGetValue(pick.Id,out voidKey)&&N(context,voidKey)>0)pick.BlockReason="已被虚空物品替代";
        // Blocked picks stay in the list with score 0 and show the reason as both their state and
        // their brief.
        if(pick.BlockReason!=null){pick.Score=0;pick.State=pick.BlockReason;pick.Brief=pick.BlockReason;}
        result.Add(pick);
      }
      // Ties are broken by ordinal id so that the order stays stable.
      return result.OrderByDescending(p=>p.Score).ThenBy(p=>p.Id,StringComparer.Ordinal).ToList();
    }
  }
}
