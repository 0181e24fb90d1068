/*
 * Rule-based helpers turn item stack counts and read skill data into crit and proc estimates.
 * Refine annotates a recommendation pick with reason, basis, marginal-gain text and an optional
 * block reason. It reads only the context's flags and skills and changes the pick in place, so
 * later checks can overwrite text set by earlier ones.
 */
using System; using System.Collections.Generic; using System.Linq;
namespace BeginnerBuilds {
 public static class MechanicsLogic {
  /// <summary>
  /// Missing ids and negative counts both read as zero stacks.
  /// </summary>
  static int N(IDictionary<string,int> items,string id){int c;return items.TryGetValue(id,out c)?Math.Max(0,c):0;}
  /// <summary>
  /// Three items add a flat 5 at any stack count, while ShinyPearl adds 10 per stack: base 1 with
  /// two pearls and HealOnCrit gives 1+5+20=26.
  /// </summary>
  public static double NonGlassesCrit(double baseCrit,IDictionary<string,int> items){return Math.Max(0,baseCrit)+(N(items,"HealOnCrit")>0?5:0)+(N(items,"AttackSpeedOnCrit")>0?5:0)+(N(items,"BleedOnHitAndExplode")>0?5:0)+10*N(items,"ShinyPearl");}
  /// <summary>
  /// The product is capped at 1, with each factor floored at 0: 0.1 per stack, 12 stacks and proc 1
  /// give 1.0, not 1.2.
  /// </summary>
  public static double ProcChance(double chancePerStack,int stacks,double proc){return Math.Min(1,Math.Max(0,chancePerStack)*Math.Max(0,stacks)*Math.Max(0,proc));}
  /// <summary>
  /// A NaN multiplier fails the greater-than test and so counts as no restock.
  /// </summary>
  public static bool CooldownLimited(SkillEvidence[] skills){var p=skills.FirstOrDefault(s=>s.Slot=="主要技能");return p!=null&&p.Cooldown>.1f&&(!p.AttackSpeedRestocks||!(p.RestockMultiplier>0));}
  public static bool SpecialCrit(SkillEvidence[] skills){return skills.Any(s=>(s.InternalName??"").IndexOf("FireFlurrySeekingArrow",StringComparison.OrdinalIgnoreCase)>=0);}
  /// <summary>Explicit calculation input for a primary skill's 1.0x hit-count, not a player stat.</summary>
  public static double VerifiedPrimaryProc(SkillEvidence[] skills){return skills.Any(s=>s.Slot=="主要技能"&&(s.InternalName??"").Contains("EntityStates.Commando.CommandoWeapon.FirePistol2"))?1:double.NaN;}
  public static void Refine(GrowthContext c,GrowthPick p){
   p.Basis=p.Basis??"经验估计";
   if(p.Id=="CritGlasses"&&c.SpecialCrit){p.Reason+="当前连射技能在暴击时改变箭数，不能仅按普通暴击倍率计算总收益。";p.Marginal="存在额外箭数联动；此项仍为机制估计，不显示普通暴击的精确增幅。";}
   if(p.Id=="Syringe"&&!c.AttackSpeedApplies){p.Score*=.25;p.Reason+="当前主要技能有基础充能冷却，攻速不等于充能变快。";p.Marginal="可能缩短施放动作，但不能把攻速增幅直接视为整套技能DPS增幅。";}
   var primary=c.Skills.FirstOrDefault(s=>s.Slot=="主要技能");
   if(p.Id=="Syringe"&&primary!=null&&primary.AttackSpeedRestocks&&primary.RestockMultiplier>0){p.Basis="条件机制";p.Reason+="当前技能明确允许攻速影响充能。";p.Marginal="已读取充能换算系数 "+primary.RestockMultiplier.ToString("0.###")+"：充能速率按 1 +（当前攻速 − 基础攻速）×该系数变化；不直接等同于整套技能DPS增幅。";}
   // Example with proc 1: Have 9 gives 90% to 100%; at Have 10 both are 100%, so the pick is
   // blocked.
   if(p.Id=="BleedOnHit"&&!double.IsNaN(c.PrimaryProc)){double before=ProcChance(.1,p.Have,c.PrimaryProc),after=ProcChance(.1,p.Have+1,c.PrimaryProc);p.Marginal="已核对主要技能触发系数 "+c.PrimaryProc.ToString("0.##")+"：该技能命中流血概率 "+(before*100).ToString("0.#")+"% → "+(after*100).ToString("0.#")+"%；不代表其他技能或每秒伤害。";p.Basis="机制计算";if(after<=before)p.BlockReason="当前主要技能的标准流血触发概率已满";}
   // Only non-passive skills with a cooldown that are not manually recharged count; Have 1 shows
   // 0.75 to 0.5625.
   if(p.Id=="AlienHead"&&c.Skills.Length>0){if(!c.Skills.Any(s=>s.Slot!="被动技能"&&s.Cooldown>0&&!s.ManualRecharge))p.BlockReason="当前读取到的技能没有基础冷却";else{p.Basis="条件计算";p.Marginal="标准同类冷却系数 "+Math.Pow(.75,p.Have).ToString("0.###")+" → "+Math.Pow(.75,p.Have+1).ToString("0.###")+"；仅对可缩减的技能冷却成立，冷却重置和动作时间另算。";}}
   if(p.Id=="SecondarySkillMagazine"&&c.Skills.Length>0){var s=c.Skills.FirstOrDefault(x=>x.Slot=="次要技能");if(s==null||s.Stock<=0||s.Cooldown<=0)p.BlockReason="未读取到可增加充能的次要技能";else{p.Basis="条件计算";p.Marginal="次要技能标准储备次数 "+(s.Stock+p.Have)+" → "+(s.Stock+p.Have+1)+"；增加储备，不直接提高持续充能速度。";}}
   if(p.Id=="EquipmentMagazine")p.Marginal="多一份主动装备储备有助于集中使用；必须实际使用装备，不能把储备数量直接当作DPS倍率。";
   if(p.Id=="Mushroom"&&c.Body=="EngiBody"&&c.Skills.Any(s=>(s.InternalName??"").Contains("ENGI_SPECIAL_ALT1")||(s.InternalName??"").Contains("WalkerTurret")))p.BlockReason="移动炮台不满足持续静止条件";
   if(p.Id=="CritGlasses"&&c.Body!="RailgunnerBody"&&!c.SpecialCrit)p.Basis="条件计算";
   if(p.Id=="Bear"||p.Id=="Hoof")p.Basis="同类计算";
   // Brief prefers any block reason set above, so it must come last.
   p.Brief=p.BlockReason??(p.Have==0?"先补一种新的"+p.Category+"手段":(p.Have>=p.SoftGoal?"已有基础，比较其他短板后再叠":"继续补"+p.Category+"，同时留意其他短板"));
  }
 }
}
