/*
 * xUnit tests that pin down the build-advice engine from skill evidence and held items down to
 * on-screen text and layout. BuildLogic.Recommend produces a BuildPlan, which GrowthLogic.Evaluate
 * scores into GrowthPick entries. MechanicsLogic and DamageModel refine and quantify those picks,
 * and RouteLogic, PriorityLogic and RecommendationMemory rank and stabilise them. The remaining
 * classes cover presentation text, the drop ledger and HUD geometry. Expected values are fixed
 * numbers, so each assertion doubles as a worked example of a rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BeginnerBuilds;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BeginnerBuilds.Tests {
  /// <summary>
  /// Checks how Recommend picks a route from body name and skills, scales item counts, adjusts
  /// priorities for held items, and orders its warnings.
  /// </summary>
  public class BuildLogicTests {
    /// <summary>
    /// Builds a SkillEvidence with an empty description; the optional internal name is what several
    /// rules match on, so tests that need a specific skill variant pass it here.
    /// </summary>
    internal static SkillEvidence Skill(string slot, string name, string internalName = "", float cooldown = 0, int stock = 1) {
      return new SkillEvidence { Slot = slot, Name = name, Description = "", InternalName = internalName, Cooldown = cooldown, Stock = stock };
    }
    /// <summary>
    /// One shared empty holdings dictionary reused by many tests and the static Plan in
    /// GrowthLogicTests; tests only read it, so no test may add to it.
    /// </summary>
    internal static readonly Dictionary<string, int> None = new Dictionary<string, int>();
    /// <summary>
    /// Style 0 asks Recommend to choose the route itself, and scale 1 is the neutral count
    /// multiplier.
    /// </summary>
    static BuildPlan Auto(string body, params SkillEvidence[] skills) { return BuildLogic.Recommend(body, skills, None, 0, 1); }

    [Fact]
    public void AutomaticRouteFollowsThePrecedence() {
      var rapid = Skill("主要技能", "连续射击");
      Assert.Equal("固定炮台", Auto("EngiBody", rapid, Skill("特殊技能", "炮塔", "EngiBodyPlaceTurret")).Name);
      // The walker turret is told apart from the fixed turret only by its internal name, so the
      // route falls back to the rapid-hit one and a warning records what was detected.
      var walker = Auto("EngiBody", rapid, Skill("特殊技能", "移动炮塔", "EngiBodyPlaceWalkerTurret ENGI_SPECIAL_ALT1_NAME"));
      Assert.Equal("高频命中", walker.Name);
      Assert.Contains(walker.Warnings, w => w.Contains("检测到移动炮台"));
      // A primary whose text mentions a large damage percentage is enough to select the burst
      // route and its equipment, even on a body that would otherwise get a different route.
      var big = Auto("CommandoBody", Skill("主要技能", "重击，造成500%伤害"));
      Assert.Equal("单次爆发", big.Name);
      Assert.Equal("Blackhole", big.EquipmentId);
      Assert.Equal("单次爆发", Auto("LoaderBody", Skill("主要技能", "出拳")).Name);
      Assert.Equal("近战游走", Auto("MercBody", Skill("主要技能", "挥剑")).Name);
      // An unknown body with no telling skill text falls through to the survival route, with the
      // generic evidence sentence and Fruit equipment.
      var plain = Auto("SomeBody", Skill("主要技能", "射击"));
      Assert.Equal("稳健生存", plain.Name);
      Assert.Equal("技能信息不足，使用通用生存与机动作为起点", plain.Evidence);
      Assert.Equal("Fruit", plain.EquipmentId);
    }

    [Fact]
    public void ExplicitStyleAndClampedScaleSetNameAndCounts() {
      var skills = new[] { Skill("主要技能", "射击") };
      var big = BuildLogic.Recommend("CommandoBody", skills, None, 2, 9);
      Assert.Equal("高频命中", big.Name);
      Assert.Equal(4, big.Items.Single(i => i.Id == "Hoof").Count);
      Assert.Equal(6, big.Items.Single(i => i.Id == "Syringe").Count);
      var small = BuildLogic.Recommend("CommandoBody", skills, None, 2, 0);
      Assert.Equal(2, small.Items.Single(i => i.Id == "Hoof").Count);
      Assert.Equal("近战游走", BuildLogic.Recommend("CommandoBody", skills, None, 5, 1).Name);
      // Holding one Hoof lowers its priority from 100 to 65, so owned items sink rather than
      // disappear.
      Assert.Equal(100, small.Items.Single(i => i.Id == "Hoof").Priority);
      Assert.Equal(65, BuildLogic.Recommend("CommandoBody", skills, new Dictionary<string, int> { { "Hoof", 1 } }, 2, 1).Items.Single(i => i.Id == "Hoof").Priority);
    }

    [Fact]
    public void HeldVoidItemsRemoveTheirBaseItems() {
      var skills = new[] { Skill("主要技能", "火球") };
      var plan = BuildLogic.Recommend("MageBody", skills, new Dictionary<string, int> { { "ElementalRingVoid", 1 }, { "BearVoid", 1 } }, 0, 1);
      Assert.DoesNotContain(plan.Items, i => i.Id == "FireRing" || i.Id == "IceRing" || i.Id == "Bear");
      Assert.Contains(plan.Warnings, w => w.Contains("原版小熊会被虚空替代"));
      // Control case: without the void ring the fire ring is still recommended, so its absence
      // above is caused by the holding.
      Assert.Contains(BuildLogic.Recommend("MageBody", skills, None, 0, 1).Items, i => i.Id == "FireRing");
    }

    [Fact]
    public void TenGlassesStopTheGlassesAdvice() {
      var skills = new[] { Skill("主要技能", "射击") };
      var nine = BuildLogic.Recommend("CommandoBody", skills, new Dictionary<string, int> { { "CritGlasses", 9 } }, 0, 1);
      Assert.Contains(nine.Items, i => i.Id == "CritGlasses");
      Assert.Contains(nine.Items, i => i.Id == "HealOnCrit" && i.Priority == 90);
      var ten = BuildLogic.Recommend("CommandoBody", skills, new Dictionary<string, int> { { "CritGlasses", 10 } }, 0, 1);
      Assert.DoesNotContain(ten.Items, i => i.Id == "CritGlasses");
      Assert.Contains(ten.Warnings, w => w.Contains("至少10层眼镜"));
    }

    [Fact]
    public void WarningsEndWithTheClosingNote() {
      var plan = BuildLogic.Recommend("CommandoBody", new[] { Skill("主要技能", "射击，必定暴击") }, None, 4, 1);
      Assert.Contains(plan.Warnings, w => w.StartsWith("没有确认当前技能为原版固定炮台"));
      Assert.Contains(plan.Warnings, w => w.StartsWith("文本提示条件暴击"));
      Assert.StartsWith("本推荐是机制分析与条件推断", plan.Warnings.Last());
      // With skill text that promises a guaranteed crit, crit glasses are left out of the plan.
      Assert.DoesNotContain(BuildLogic.Recommend("CommandoBody", new[] { Skill("主要技能", "射击，必定暴击") }, None, 2, 1).Items, i => i.Id == "CritGlasses");
    }

    [Fact]
    public void MissingCapsTheTargetAndIgnoresNegativeHoldings() {
      Assert.Equal(3, BuildLogic.Missing(5, 2));
      Assert.Equal(60, BuildLogic.Missing(150, 40));
      Assert.Equal(0, BuildLogic.Missing(3, 7));
      Assert.Equal(3, BuildLogic.Missing(3, -2));
    }
  }

  /// <summary>
  /// Tests GrowthLogic.Evaluate, which turns a plan plus a run context into scored, ranked picks
  /// with soft goals, states and block reasons.
  /// </summary>
  public class GrowthLogicTests {
    /// <summary>
    /// Shared baseline plan: unknown body, no skills, style 1, scale 1; Pick falls back to it when
    /// a test passes no plan.
    /// </summary>
    static readonly BuildPlan Plan = BuildLogic.Recommend("SomeBody", new SkillEvidence[0], BuildLogicTests.None, 1, 1);
    static GrowthPick Pick(GrowthContext c, string id, BuildPlan plan = null) { return GrowthLogic.Evaluate(c, plan ?? Plan).Single(p => p.Id == id); }

    [Fact]
    public void NullPlanGivesNoPicks() { Assert.Empty(GrowthLogic.Evaluate(new GrowthContext(), null)); }

    [Fact]
    public void SoftGoalsGrowWithProgress() {
      var c = new GrowthContext { Stage = 5, Inventory = new Dictionary<string, int> { { "FlatHealth", 40 } } };
      Assert.Equal(5, Pick(c, "Hoof").SoftGoal);
      Assert.Equal(2, Pick(c, "Feather").SoftGoal);
      Assert.Equal(1, Pick(c, "HealWhileSafe").SoftGoal);
      var glasses = new GrowthContext { Inventory = new Dictionary<string, int> { { "CritGlasses", 10 } } };
      Assert.Equal(10, Pick(glasses, "CritGlasses").SoftGoal);
      Assert.Equal(3, Pick(new GrowthContext { Body = "RailgunnerBody" }, "CritGlasses").SoftGoal);
    }

    [Fact]
    public void BlockReasonsFollowTheirPrecedence() {
      var c = new GrowthContext { Inventory = new Dictionary<string, int> { { "BearVoid", 1 } } };
      c.Disabled.UnionWith(new[] { "Hoof", "Bear", "Crowbar" });
      c.Ignored.UnionWith(new[] { "Hoof", "Bear" });
      var picks = GrowthLogic.Evaluate(c, Plan);
      Assert.Equal("本局已忽略，可撤销", picks.Single(p => p.Id == "Hoof").BlockReason);
      Assert.Equal("已被虚空物品替代", picks.Single(p => p.Id == "Bear").BlockReason);
      var crowbar = picks.Single(p => p.Id == "Crowbar");
      // A disabled item stays listed but scores 0 and is not actionable, so it sorts to the
      // bottom.
      Assert.Equal("你已将体验目标设为0", crowbar.State);
      Assert.False(crowbar.Actionable);
      Assert.Equal(0, crowbar.Score);
      // Picks come back sorted by score, highest first.
      Assert.True(picks.Select(p => p.Score).SequenceEqual(picks.Select(p => p.Score).OrderByDescending(s => s)));
    }

    [Fact]
    public void GapAndFocusFactorsScaleTheScore() {
      double none = Pick(new GrowthContext(), "Hoof").Score;
      double withMobility = Pick(new GrowthContext { Inventory = new Dictionary<string, int> { { "SprintBonus", 1 } } }, "Hoof").Score;
      Assert.Equal(1.65 / 1.15, none / withMobility, 6);
      Assert.Equal(1.8, Pick(new GrowthContext { Focus = 3 }, "Hoof").Score / none, 6);
      Assert.Equal(1.65, Pick(new GrowthContext { Focus = 1 }, "Bear").Score / Pick(new GrowthContext(), "Bear").Score, 6);
      Assert.Equal(1.0, Pick(new GrowthContext { Focus = 2 }, "Bear").Score / Pick(new GrowthContext(), "Bear").Score, 6);
    }

    [Fact]
    public void ReachingTheSoftGoalHalvesTheScore() {
      var pick = Pick(new GrowthContext { Inventory = new Dictionary<string, int> { { "HealWhileSafe", 1 } } }, "HealWhileSafe");
      Assert.Equal("基础目标已够，可换方向", pick.State);
      Assert.Equal(85 * .32 * .5, pick.Score, 6);
      Assert.True(pick.Actionable);
    }

    [Fact]
    public void ModelledBranchesReplaceTheGenericEstimate() {
      var commando = BuildLogic.Recommend("CommandoBody", new[] { BuildLogicTests.Skill("主要技能", "射击") }, BuildLogicTests.None, 0, 1);
      var syringe = Pick(new GrowthContext(), "Syringe", commando);
      Assert.Equal("条件倍率计算", syringe.Basis);
      Assert.StartsWith("已建模部分的组合倍率 1.01 → 1.162", syringe.Marginal);
      Assert.Contains("约 13 个百分点", Pick(new GrowthContext(), "Bear").Marginal);
      // Base crit 95 plus ten glasses passes the standard crit limit, so the pick is blocked
      // instead of scored.
      var capped = Pick(new GrowthContext { BaseCrit = 95, Inventory = new Dictionary<string, int> { { "CritGlasses", 10 } } }, "CritGlasses");
      Assert.Equal("标准暴击率已达到上限", capped.BlockReason);
    }
  }

  /// <summary>
  /// Tests the mechanism helpers and the damage product that refine picks with concrete numbers.
  /// </summary>
  public class MechanicsTests {
    static readonly SkillEvidence[] Skills = { BuildLogicTests.Skill("主要技能", "射击"), BuildLogicTests.Skill("次要技能", "投弹", cooldown: 3, stock: 2) };
    /// <summary>
    /// Refine edits the pick it is given in place; the fixed start of score 10 and soft goal 5
    /// makes the expected changes easy to read.
    /// </summary>
    static GrowthPick Refined(string id, int have, GrowthContext c = null) {
      var p = new GrowthPick { Id = id, Have = have, Category = GrowthLogic.Category(id), Score = 10, SoftGoal = 5 };
      MechanicsLogic.Refine(c ?? new GrowthContext { Skills = Skills }, p);
      return p;
    }

    [Fact]
    public void CritAndChanceHelpers() {
      // Non-glasses crit is summed from base and crit items; negative base or stack counts do not
      // lower the total below the positive contributions.
      Assert.Equal(26, MechanicsLogic.NonGlassesCrit(1, new Dictionary<string, int> { { "ShinyPearl", 2 }, { "HealOnCrit", 3 } }));
      Assert.Equal(5, MechanicsLogic.NonGlassesCrit(-4, new Dictionary<string, int> { { "AttackSpeedOnCrit", 1 }, { "ShinyPearl", -1 } }));
      // Proc chance scales linearly with stacks and is capped at 1: .1 × 3 = .3, while 12 stacks
      // would exceed 1.
      Assert.Equal(.3, MechanicsLogic.ProcChance(.1, 3, 1), 9);
      Assert.Equal(1, MechanicsLogic.ProcChance(.1, 12, 1));
      Assert.True(MechanicsLogic.CooldownLimited(new[] { BuildLogicTests.Skill("主要技能", "a", cooldown: 5) }));
      // A cooldown skill that restocks with attack speed does not count as cooldown-limited, and
      // an empty skill list is never limited.
      Assert.False(MechanicsLogic.CooldownLimited(new[] { new SkillEvidence { Slot = "主要技能", Cooldown = 5, AttackSpeedRestocks = true, RestockMultiplier = 1 } }));
      Assert.False(MechanicsLogic.CooldownLimited(new SkillEvidence[0]));
      Assert.True(MechanicsLogic.SpecialCrit(new[] { BuildLogicTests.Skill("特殊技能", "a", "FireFlurrySeekingArrow") }));
      // A recognised primary state yields a proc coefficient of 1; unrecognised skills give NaN so
      // callers can tell unknown apart from zero.
      Assert.Equal(1, MechanicsLogic.VerifiedPrimaryProc(new[] { BuildLogicTests.Skill("主要技能", "a", "x EntityStates.Commando.CommandoWeapon.FirePistol2") }));
      Assert.True(double.IsNaN(MechanicsLogic.VerifiedPrimaryProc(Skills)));
    }

    [Fact]
    public void RefineBlocksAndExplainsByMechanism() {
      // When attack speed does not apply, the starting score of 10 is cut to 2.5.
      Assert.Equal(2.5, Refined("Syringe", 0, new GrowthContext { Skills = Skills, AttackSpeedApplies = false }).Score);
      var verified = new GrowthContext { Skills = Skills, PrimaryProc = 1 };
      Assert.Equal("当前主要技能的标准流血触发概率已满", Refined("BleedOnHit", 10, verified).BlockReason);
      // With proc coefficient 1, bleed chance goes 30% → 40% from 3 to 4 stacks, and 10 stacks
      // fill the chance, so the pick is blocked.
      Assert.Contains("30% → 40%", Refined("BleedOnHit", 3, verified).Marginal);
      Assert.Equal("当前读取到的技能没有基础冷却", Refined("AlienHead", 0, new GrowthContext { Skills = new[] { Skills[0] } }).BlockReason);
      Assert.Contains("1 → 0.75", Refined("AlienHead", 0).Marginal);
      // A secondary with stock 2 plus one held magazine has 3 charges, and the next item makes 4.
      Assert.Contains("3 → 4", Refined("SecondarySkillMagazine", 1).Marginal);
      Assert.Equal("未读取到可增加充能的次要技能", Refined("SecondarySkillMagazine", 0, new GrowthContext { Skills = new[] { Skills[0] } }).Brief);
      // The mobile turret's internal name blocks the item that needs standing still.
      Assert.Equal("移动炮台不满足持续静止条件", Refined("Mushroom", 0, new GrowthContext { Body = "EngiBody", Skills = new[] { BuildLogicTests.Skill("特殊技能", "a", "ENGI_SPECIAL_ALT1_NAME") } }).BlockReason);
      Assert.Equal("先补一种新的机动手段", Refined("Hoof", 0).Brief);
      // Hoof's brief depends on whether any are held: 0 asks for new mobility, 5 says compare
      // other gaps first.
      Assert.Equal("已有基础，比较其他短板后再叠", Refined("Hoof", 5).Brief);
    }

    [Fact]
    public void DamageProductMultipliesIndependentTerms() {
      // Two glasses on 1% base crit give 21% crit, a factor of 1.21. Syringe and Crowbar multiply
      // to 1.15 × 1.75 = 2.0125 with the fourth argument set. Negative stacks count as none.
      Assert.Equal(1.21, DamageModel.Product(new Dictionary<string, int> { { "CritGlasses", 2 } }, 1, false, false), 9);
      Assert.Equal(2.0125, DamageModel.Product(new Dictionary<string, int> { { "Syringe", 1 }, { "Crowbar", 1 } }, 0, false, true), 9);
      Assert.Equal(1, DamageModel.Product(new Dictionary<string, int> { { "Syringe", -3 }, { "Crowbar", 2 } }, 0, false, false), 9);
      // With the fifth argument set and .5 as the last argument, base crit 50 adds nothing to the
      // product.
      Assert.Equal(1, DamageModel.Product(new Dictionary<string, int>(), 50, false, false, true, .5), 9);
    }

    [Fact]
    public void DamageNextModelsOnlyItsOwnTerms() {
      var c = new GrowthContext { Inventory = new Dictionary<string, int> { { "Syringe", 1 } } };
      Assert.Equal(.15 / 1.15, DamageModel.Next(c, "Syringe").RelativeGain, 9);
      Assert.Equal(1, c.Inventory["Syringe"]);
      // Next returns null for items outside the model and where the body, guaranteed special crit
      // or attack speed rules make the term not apply.
      Assert.Null(DamageModel.Next(c, "Hoof"));
      Assert.Null(DamageModel.Next(new GrowthContext { Body = "RailgunnerBody" }, "Crowbar"));
      Assert.Null(DamageModel.Next(new GrowthContext { SpecialCrit = true }, "CritGlasses"));
      Assert.Null(DamageModel.Next(new GrowthContext { AttackSpeedApplies = false }, "Syringe"));
      Assert.Null(DamageModel.Next(new GrowthContext { Skills = new[] { new SkillEvidence { Slot = "主要技能", AttackSpeedRestocks = true, RestockMultiplier = 1 } } }, "Syringe"));
    }
  }

  /// <summary>
  /// Tests route options, route compatibility and transitions, priority levels, pick memory and
  /// plan stamps.
  /// </summary>
  public class RouteAndPriorityTests {
    static readonly SkillEvidence[] Shot = { BuildLogicTests.Skill("主要技能", "射击") };

    [Fact]
    public void OptionsOfferTheBodysRoutesRankedBySupport() {
      var routes = RouteLogic.Options("CommandoBody", Shot, new Dictionary<string, int> { { "BleedOnHit", 3 }, { "Missile", 1 } });
      Assert.Equal(new[] { 2, 1 }, routes.Select(r => r.Style));
      Assert.Equal(2, routes[0].Anchors);
      Assert.Equal(55 + 24, routes[0].Support);
      Assert.Equal(new[] { 1 }, RouteLogic.Options("ToolbotBody", new[] { BuildLogicTests.Skill("主要技能", "a", cooldown: 5) }, BuildLogicTests.None).Select(r => r.Style));
      Assert.Equal(new[] { 1, 2 }, RouteLogic.Options("ToolbotBody", Shot, BuildLogicTests.None).Select(r => r.Style).OrderBy(s => s));
      Assert.Equal(3, RouteLogic.StyleForName("单次爆发"));
      Assert.Equal(1, RouteLogic.StyleForName("其他"));
    }

    [Fact]
    public void FixedTurretRouteIsCompatibleOnlyWhereOffered() {
      var turret = new[] { BuildLogicTests.Skill("特殊技能", "炮塔", "EngiBodyPlaceTurret") };
      Assert.True(RouteLogic.Compatible("EngiBody", turret, 4));
      Assert.False(RouteLogic.Compatible("CommandoBody", Shot, 4));
      Assert.False(RouteLogic.Compatible("CommandoBody", Shot, 6));
      Assert.False(RouteLogic.Compatible("CommandoBody", Shot, -1));
      Assert.Equal(0, RouteLogic.EffectiveStyle("CommandoBody", Shot, 4));
      Assert.Equal(3, RouteLogic.EffectiveStyle("CommandoBody", Shot, 3));
    }

    [Fact]
    public void TransitionNeedsAnchorsAndALead() {
      var survival = RouteLogic.Options("CommandoBody", Shot, new Dictionary<string, int> { { "Bear", 2 }, { "ArmorPlate", 2 }, { "Feather", 2 } });
      Assert.Equal(1, RouteLogic.Transition(survival, 2).Style);
      Assert.Null(RouteLogic.Transition(survival, 1));
      Assert.Null(RouteLogic.Transition(survival, 4));
      Assert.Null(RouteLogic.Transition(RouteLogic.Options("CommandoBody", Shot, new Dictionary<string, int> { { "Bear", 2 } }), 2));
    }

    [Fact]
    public void PriorityLevelsAreRelativeToTheBest() {
      Assert.Equal(4, PriorityLogic.Classify(50, 50, true));
      Assert.Equal(3, PriorityLogic.Classify(35, 50, true));
      Assert.Equal(2, PriorityLogic.Classify(20, 50, true));
      Assert.Equal(1, PriorityLogic.Classify(19.9, 50, true));
      Assert.Equal(0, PriorityLogic.Classify(50, 50, false));
      Assert.Equal(0, PriorityLogic.Classify(double.NaN, 50, true));
      Assert.Equal(0, PriorityLogic.Classify(10, 0, true));
      Assert.Equal("S 首选", PriorityLogic.Label(4));
      Assert.Equal("暂无评分", PriorityLogic.Label(0));
    }

    /// <summary>
    /// Minimal pick: memory looks only at id, score and held count.
    /// </summary>
    static GrowthPick P(string id, double score, int have = 0) { return new GrowthPick { Id = id, Score = score, Have = have }; }

    [Fact]
    public void MemoryKeepsAPickWithinEightPercent() {
      var memory = new RecommendationMemory();
      Assert.Equal("A", memory.Select(1, new[] { P("A", 50), P("B", 40) }, "s").Id);
      Assert.Equal("A", memory.Select(1, new[] { P("A", 50), P("B", 54) }, "s").Id);
      Assert.Equal("B", memory.Select(1, new[] { P("A", 50), P("B", 54.1) }, "s").Id);
      Assert.Equal("B", memory.Select(2, new[] { P("A", 50), P("B", 52) }, "s").Id);
      Assert.Equal("A", memory.Select(1, new[] { P("A", 58), P("B", 54, 1) }, "s").Id);
      Assert.Equal("B", memory.Select(1, new[] { P("A", 50), P("B", 52) }, "t").Id);
      Assert.Null(memory.Select(1, new[] { P("A", 0) }, "t"));
      Assert.Equal("A", memory.Select(1, new[] { P("A", 50), P("B", 49) }, "t").Id);
    }

    [Fact]
    public void StampIsUnambiguousAndOrderFree() {
      var none = new KeyValuePair<string, int>[0];
      Assert.NotEqual(PlanStamp.Create("a|b", none, none), PlanStamp.Create("a", new[] { new KeyValuePair<string, int>("|b", 0) }, none));
      Assert.Equal("1:x|1:a1:11:b1:2|", PlanStamp.Create("x", new[] { new KeyValuePair<string, int>("b", 2), new KeyValuePair<string, int>("a", 1) }, none));
    }
  }

  /// <summary>
  /// Tests the short texts shown with each pick and the drop ledger.
  /// </summary>
  public class PresentationTests {
    [Fact]
    public void ShortReasonKeepsTheFirstSentence() {
      Assert.Equal("理由一", AdvicePresentation.ShortReason(new GrowthPick { Category = "输出", Reason = "补充新的输出手段。理由一。理由二" }));
      Assert.Equal(new string('长', 72) + "…", AdvicePresentation.ShortReason(new GrowthPick { Reason = new string('长', 80) }));
      Assert.Equal("简述", AdvicePresentation.ShortReason(new GrowthPick { Brief = "简述" }));
      Assert.Equal("结合当前技能选择", AdvicePresentation.ShortReason(new GrowthPick()));
    }

    [Fact]
    public void StrengthAndStackTipBranches() {
      Assert.Equal("按当前流派与短板优先比较", AdvicePresentation.Strength(55));
      Assert.Equal("本组主要是补充选择", AdvicePresentation.Strength(20));
      Assert.Equal("本组估计收益有限，首选也不代表必拿", AdvicePresentation.Strength(19.9));
      Assert.Equal("被挡", AdvicePresentation.StackTip(new GrowthPick { BlockReason = "被挡", Score = 5 }));
      Assert.Equal("先拿1件，再看下一件推荐", AdvicePresentation.StackTip(new GrowthPick { Score = 5 }));
      Assert.Equal("可以继续补，达到参考量后重新比较", AdvicePresentation.StackTip(new GrowthPick { Score = 5, Have = 1, SoftGoal = 2 }));
      Assert.Equal("已到软参考量，优先比较其他短板", AdvicePresentation.StackTip(new GrowthPick { Score = 5, Have = 2, SoftGoal = 2 }));
    }

    [Fact]
    public void RemoveOwnedLeavesOtherText() {
      Assert.Equal("原文", TooltipText.RemoveOwned("原文\n\n理由", "\n\n理由"));
      Assert.Equal("原文", TooltipText.RemoveOwned("原文", ""));
      Assert.Null(TooltipText.RemoveOwned(null, "x"));
    }

    [Fact]
    public void LedgerKeepsSixtyFourEventsAndResets() {
      var ledger = new DropLedger();
      for (int i = 0; i < 70; i++) ledger.Record("掉落球", "Tier1", "e" + i);
      Assert.Equal(70, ledger.Count("掉落球 / Tier1"));
      Assert.Equal(64, ledger.History.Count());
      Assert.Equal("e6", ledger.History.First());
      ledger.Invalid();
      ledger.Fail(null);
      Assert.Equal("未知错误", ledger.Failure);
      Assert.Equal(1, ledger.Unclassified);
      ledger.Reset();
      Assert.Empty(ledger.Counts);
      Assert.Empty(ledger.History);
      Assert.Null(ledger.Failure);
      Assert.Equal(0, ledger.Unclassified);
    }
  }

  /// <summary>
  /// Tests dock placement, menu fitting and the finite clamp used by layout code.
  /// </summary>
  public class LayoutTests {
    [Fact]
    public void DockGoesBelowThenBesideThenHides() {
      var below = HudDockLayout.Place(1920, 1080, 20, 172.8f, 172.8f, 200, 799, 352, 192, 1);
      Assert.True(below.Visible && !below.Beside);
      Assert.Equal(20, below.X);
      Assert.Equal(184.8f, below.Y, 3);
      var beside = HudDockLayout.Place(1920, 1080, 20, 172.8f, 700, 280, 799, 352, 192, 1);
      Assert.True(beside.Visible && beside.Beside);
      Assert.Equal(292, beside.X);
      Assert.False(HudDockLayout.Place(400, 1080, 20, 172.8f, 700, 280, 799, 352, 192, 1).Visible);
      Assert.False(HudDockLayout.Place(float.NaN, 1080, 20, 0, 0, 0, 799, 352, 192, 1).Visible);
      Assert.False(HudDockLayout.Place(24, 1080, 20, 0, 0, 0, 799, 352, 192, 1).Visible);
      Assert.Equal(1.5f, HudDockLayout.Place(1920, 1080, 20, 0, 0, 0, 1000, 352, 192, 3).Scale);
    }

    [Fact]
    public void MenuFitsTheScreenWithinItsScale() {
      Assert.Equal(1, LayoutRules.FitMenu(1600, 900, 1));
      Assert.Equal(760f / 1280, LayoutRules.FitMenu(800, 600, 1), 5);
      Assert.Equal(1.25f, LayoutRules.FitMenu(3000, 2000, 2));
      Assert.Equal(.1f, LayoutRules.FitMenu(40, 40, 1), 5);
      Assert.Equal(1, LayoutRules.FitMenu(1600, 900, float.NaN));
    }

    [Fact]
    public void FiniteClampFallsBackOnNonFinite() {
      Assert.Equal(.5f, NumericRules.FiniteClamp(float.NaN, 0, 1, .5f));
      Assert.Equal(.5f, NumericRules.FiniteClamp(float.PositiveInfinity, 0, 1, .5f));
      Assert.Equal(1, NumericRules.FiniteClamp(2, 0, 1, .5f));
      Assert.Equal(0, NumericRules.FiniteClamp(-1, 0, 1, .5f));
    }
  }
}
