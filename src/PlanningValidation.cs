/*
 * Turns build inputs into ranked, stable advice. PlanStamp reduces a context and two item-count
 * maps to one order-independent key. RecommendationMemory uses that key to keep each tier's pick
 * steady until the inputs change. RouteLogic scores candidate play styles for a body from the key
 * items the player holds. The remaining helpers map scores and picks onto short display text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BeginnerBuilds
{
    public static class PlanStamp
    {
        /// <summary>
        /// The length prefix keeps values apart even when they contain ':' or '|': "a","bc" gives
        /// "1:a2:bc" while "ab","c" gives "2:ab1:c". Null is written as "0:".
        /// </summary>
        private static void Add(System.Text.StringBuilder s, string value)
        {
            value = value ?? "";
            s.Append(value.Length).Append(':').Append(value);
        }
        public static string Create(string context, IEnumerable<KeyValuePair<string, int>> targets, IEnumerable<KeyValuePair<string, int>> inventory)
        {
            var s = new System.Text.StringBuilder();
            Add(s, context);
            // Pairs are sorted ordinally, so dictionary enumeration order cannot change the stamp.
            // Targets always come before inventory, each side after its own '|'. Invariant culture
            // keeps numbers identical across locales.
            foreach (var side in new[] { targets, inventory })
            {
                s.Append('|');
                foreach (var p in side.OrderBy(p => p.Key, StringComparer.Ordinal))
                {
                    Add(s, p.Key);
                    Add(s, p.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
            }
            return s.ToString();
        }
    }

    public static class PriorityLogic
    {
        /// <summary>
        /// Only finite, strictly positive numbers pass; zero, negatives, NaN and infinities fail.
        /// </summary>
        public static bool Valid(double value) => value > 0 && !double.IsNaN(value) && !double.IsInfinity(value);

        /// <summary>
        /// Returns 0 when unavailable or when either number is invalid; otherwise bands score/best.
        /// For example, 35/50 = 0.70 gives 3. A ratio within one millionth of 1, or above 1, gives
        /// 4.
        /// </summary>
        public static int Classify(double score, double best, bool available)
        {
            if (!available || !Valid(score) || !Valid(best)) return 0;
            var ratio = score / best;
            if (ratio >= .999999) return 4;
            if (ratio >= .70) return 3;
            if (ratio >= .40) return 2;
            return 1;
        }

        /// <summary>
        /// Any level outside 1–4, including Classify's 0, gets the no-score label.
        /// </summary>
        public static string Label(int level)
        {
            switch (level)
            {
                case 4: return "S 首选";
                case 3: return "A 优先";
                case 2: return "B 可选";
                case 1: return "C 备选";
                default: return "暂无评分";
            }
        }
    }

    /// <summary>
    /// Style indexes the tables in RouteLogic.Options (1–5), Anchors counts the distinct key items
    /// held, and Support is the ranking score.
    /// </summary>
    public sealed class RouteOption
    {
        public int Style;
        public int Support;
        public int Anchors;
        public string Name;
        public string Condition;
        public string Reason;
    }

    public static class RouteLogic
    {
        /// <summary>
        /// Unknown names, null included, fall back to style 1.
        /// </summary>
        public static int StyleForName(string name)
        {
            if (name == "高频命中") return 2;
            if (name == "单次爆发") return 3;
            if (name == "固定炮台") return 4;
            if (name == "近战游走") return 5;
            return 1;
        }

        /// <summary>
        /// Style 1 and the style named by the recommended plan are always offered. The body lists
        /// add more, and a body in two lists (LoaderBody, FalseSonBody) gains both 3 and 5.
        /// </summary>
        public static List<RouteOption> Options(string body, SkillEvidence[] skills, IDictionary<string, int> items)
        {
            var plan = BuildLogic.Recommend(body, skills, items, 0, 1);
            var preferred = StyleForName(plan.Name);
            var styles = new HashSet<int> { 1, preferred };
            if (new[] { "CommandoBody", "HuntressBody", "CaptainBody", "TreebotBody", "VoidSurvivorBody" }.Contains(body)) styles.Add(2);
            if (new[] { "MageBody", "RailgunnerBody", "Bandit2Body", "LoaderBody", "FalseSonBody" }.Contains(body)) styles.Add(3);
            if (new[] { "MercBody", "CrocoBody", "LoaderBody", "FalseSonBody", "ChefBody" }.Contains(body)) styles.Add(5);
            if (body == "EngiBody") { if (preferred == 4) styles.Add(4); else styles.Add(2); }
            if (body == "ToolbotBody" && !MechanicsLogic.CooldownLimited(skills)) styles.Add(preferred == 3 ? 3 : 2);
            // Index 0 is an empty placeholder so that the arrays line up with style numbers.
            var names = new[] { "", "稳健生存", "高频命中", "单次爆发", "固定炮台", "近战游走" };
            var keys = new[] { new string[0], new[] { "Bear", "ArmorPlate", "Feather", "HealWhileSafe" },
                new[] { "BleedOnHit", "Missile", "ChainLightning", "AttackSpeedOnCrit" },
                new[] { "Crowbar", "FireRing", "IceRing", "AlienHead" },
                new[] { "Mushroom", "Missile", "ChainLightning", "Syringe" },
                new[] { "NearbyDamageBonus", "ArmorPlate", "SprintBonus", "BarrierOnKill" } };
            var condition = new[] { "", "先学走位与脱战恢复，适合熟悉角色", "需要持续有效命中；低触发系数技能收益另算", "依靠单次高伤害或技能窗口；手环需满足触发门槛", "仅适用于已确认的固定继承物品炮台", "需要接近目标，并在危险窗口撤离" };
            // Each held key item adds one anchor and 8 per copy, up to 2 copies, with the item
            // bonus capped at 48. The preferred style starts at 55 and the others at 30. For
            // example, preferred with Crowbar×1 and AlienHead×5 gives 2 anchors and 55+24=79.
            // Results sort by Support, and ties go to the lower style number.
            return styles.Select(style =>
            {
                int anchors = 0, support = 0;
                foreach (var k in keys[style])
                {
                    int n; if (items.TryGetValue(k, out n) && n > 0) { anchors++; support += Math.Min(n, 2) * 8; }
                }
                return new RouteOption { Style = style, Name = names[style], Condition = condition[style], Anchors = anchors,
                    Support = (style == preferred ? 55 : 30) + Math.Min(48, support),
                    Reason = anchors == 0 ? "按当前技能提供的备选方向，尚未积累关键物品" : "背包已有 " + anchors + " 类相关物品，可考虑顺势搭配" };
            }).OrderByDescending(r => r.Support).ThenBy(r => r.Style).ToList();
        }

        public static int EffectiveStyle(string body, SkillEvidence[] skills, int requested)
        {
            // An incompatible request falls back to style 0.
            return Compatible(body, skills, requested) ? requested : 0;
        }

        /// <summary>
        /// Style 0 is accepted. Style 4 counts only if Options, run with an empty inventory, offers
        /// it, so each check reruns the plan recommendation.
        /// </summary>
        public static bool Compatible(string body, SkillEvidence[] skills, int style)
        {
            if (style < 0 || style > 5) return false;
            if (style == 4) return Options(body, skills, new Dictionary<string, int>()).Any(r => r.Style == 4);
            return true;
        }

        /// <summary>
        /// Relies on routes being sorted as Options returns them. It returns null when current is
        /// absent or the top route is current. It also returns null when the top route has fewer
        /// than two anchors or leads by less than 15: current 55 with top 70 switches, but top 69
        /// does not.
        /// </summary>
        public static RouteOption Transition(List<RouteOption> routes, int current)
        {
            var cur = routes.FirstOrDefault(r => r.Style == current);
            var best = routes.FirstOrDefault();
            if (cur == null || best == null || best.Style == current || best.Anchors < 2 || best.Support < cur.Support + 15) return null;
            return best;
        }
    }

    /// <summary>
    /// Remembers, per tier, the last chosen id and its Have count at the time it was chosen.
    /// </summary>
    public sealed class RecommendationMemory
    {
        string context = "";
        readonly Dictionary<int, string> ids = new Dictionary<int, string>();
        readonly Dictionary<int, int> counts = new Dictionary<int, int>();

        /* Keep the previous purchase only while it remains actionable and
           within the same tier.  A meaningful score lead always wins. */
        public GrowthPick Select(int tier, IEnumerable<GrowthPick> candidates, string stamp)
        {
            // A new stamp drops every tier's memory.
            if (context != stamp) { context = stamp; ids.Clear(); counts.Clear(); }
            var ranked = candidates.Where(p => p.Actionable)
                .OrderByDescending(p => p.Score).ThenBy(p => p.Id, StringComparer.Ordinal).ToList();
            // With nothing actionable, the tier is forgotten.
            if (ranked.Count == 0) { ids.Remove(tier); counts.Remove(tier); return null; }
            GrowthPick previous = null; string id;
            if (ids.TryGetValue(tier, out id)) previous = ranked.FirstOrDefault(p => p.Id == id);
            var chosen = ranked[0];
            // The previous pick is held only while its Have count is unchanged, so acquiring it
            // releases the hold. A previous score of 50 survives a top score of 54 but not 54.1.
            if (previous != null && counts.ContainsKey(tier) && previous.Have == counts[tier]
                    && chosen.Score <= previous.Score * 1.08) chosen = previous;
            ids[tier] = chosen.Id; counts[tier] = chosen.Have;
            return chosen;
        }
    }

    public static class AdvicePresentation
    {
        public static string ShortReason(GrowthPick p)
        {
            // Falls back to a fixed phrase when both Reason and Brief are null. It then strips the
            // category prefix, cuts at the first full-width full stop, and caps the length at 72
            // characters.
            var r = p.Reason ?? p.Brief ?? "结合当前技能选择"; var prefix = "补充新的" + p.Category + "手段。";
            if (r.StartsWith(prefix, StringComparison.Ordinal)) r = r.Substring(prefix.Length);
            var stop = r.IndexOf('。'); if (stop >= 0) r = r.Substring(0, stop);
            return r.Length <= 72 ? r : r.Substring(0, 72) + "…";
        }
        public static string Strength(double best)
        {
            // Thresholds apply to the group's best score: 55 and above, 20 and above, then
            // anything lower.
            if (best >= 55) return "按当前流派与短板优先比较";
            if (best >= 20) return "本组主要是补充选择";
            return "本组估计收益有限，首选也不代表必拿";
        }
        public static string StackTip(GrowthPick p)
        {
            if (!p.Actionable) return p.BlockReason;
            if (p.Have == 0) return "先拿1件，再看下一件推荐";
            return p.Have < p.SoftGoal ? "可以继续补，达到参考量后重新比较" : "已到软参考量，优先比较其他短板";
        }
    }

    public static class TooltipText
    {
        /// <summary>
        /// The guard also prevents Replace being called with an empty search string; otherwise
        /// every occurrence of owned is removed.
        /// </summary>
        public static string RemoveOwned(string text, string owned)
        {
            return string.IsNullOrEmpty(text) || string.IsNullOrEmpty(owned) ? text : text.Replace(owned, "");
        }
    }

    public struct HudDockResult { public float X, Y, Scale; public bool Beside, Visible; }
}
