/*
 * Runs a game plugin that reads the local player's body, skills and inventory, asks BuildLogic,
 * RouteLogic and GrowthLogic for a build plan and per-item growth scores, and shows the result in
 * three places: a native HUD panel, hints on the command picker, and an F2 modal menu. Update
 * drives everything. It resets per-run state when Run.instance changes, calls Refresh when game
 * events set refreshDirty, when the body changes, or on a two-second audit, then runs deferred UI
 * actions and ticks the menu. The HUD, picker and menu all read the same plan, growthPicks and
 * config entries. In modes 1 and 2 on the host, ApplyPlan tops items up to configured targets
 * after a signature check. Item drops are only logged for diagnostics.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;
using TMPro;

namespace BeginnerBuilds
{
    /// <summary>
    /// The GUID is reused as the Harmony id in Awake. The very low execution order makes this
    /// Update run before scripts at the default order in each frame.
    /// </summary>
    [BepInPlugin("local.beginnerbuilds.assistant", "新手流派助手", "0.6.3")]
    [DefaultExecutionOrder(-20000)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy, but only if it still points at this instance.
        /// </summary>
        internal static Plugin Instance;
        Harmony harmony;
        ConfigEntry<KeyCode> key;
        ConfigEntry<int> style;
        ConfigEntry<int> scale;
        ConfigEntry<int> iconSize;
        ConfigEntry<int> equipmentChoice;
        ConfigEntry<int> growthFocus;
        ConfigEntry<bool> enhanceCommand;
        ConfigEntry<bool> showHud;
        ConfigEntry<float> interfaceScale;
        ConfigEntry<float> hudX;
        ConfigEntry<float> hudY;
        ConfigEntry<float> nativeHudScale;
        ConfigEntry<float> hudOpacity;
        ConfigEntry<bool> hudShowRed;
        ConfigEntry<bool> hudShowEquipment;
        ConfigEntry<bool> hudAutoDock;
        ConfigEntry<bool> beginnerHelp;
        ConfigEntry<bool> detailInPicker;
        ConfigEntry<bool> oldRouteMigrated;
        /// <summary>
        /// Only bridges whose IsCommand is true are kept here; the last one registered wins.
        /// </summary>
        AdvisorPickerBridge pickerBridge;
        bool pickerErrorLogged;
        /// <summary>
        /// Holds the previous frame's "menu should be shown" result, so TickNativeMenu can spot the
        /// falling edge and schedule a one-frame input release.
        /// </summary>
        bool modalHadDesired;
        /// <summary>
        /// The route RouteLogic.Transition suggests moving to; null when there is none or when
        /// analysis is cleared.
        /// </summary>
        RouteOption transition;
        int recoveries;
        float nextUiHealth;
        bool analysisErrorLogged;
        /// <summary>
        /// 0 normal (advice only), 1 trial (confirmed top-up), 2 test (automatic top-up per body
        /// and stage); only the Loadout buttons change it.
        /// </summary>
        int mode;
        bool open;
        bool autoArmed;
        /// <summary>
        /// Unscaled time before which the half-second scan in Update is skipped.
        /// </summary>
        float nextScan;
        /// <summary>
        /// autoBody, autoRun and autoStage record the body instance, run and stage-clear count at
        /// which automatic top-up last ran; autoStage -1 means never.
        /// </summary>
        int autoBody;
        Run autoRun;
        /// <summary>
        /// Starts at -1 so that stage 0 also counts as not yet handled.
        /// </summary>
        int autoStage = -1;
        CharacterBody currentBody;
        bool lobbyPreview;
        float nextAudit;
        /// <summary>
        /// Incremented at the end of every Refresh that reaches the growth evaluation, so outside
        /// readers can tell when recommendations change.
        /// </summary>
        int recommendationVersion;
        BuildPlan plan;
        /// <summary>
        /// While confirm is true, confirmSignature holds the Signature captured when the dialog
        /// opened; applying needs both to still match.
        /// </summary>
        bool confirm;
        bool applyEquipment;
        string confirmSignature;
        /// <summary>
        /// Index of the menu page, 0 to 3: next pick, loadout, skills, settings.
        /// </summary>
        int workspace;
        List<RouteOption> routeOptions = new List<RouteOption>();
        readonly RecommendationMemory recommendationMemory = new RecommendationMemory();
        string bodyId = "";
        string bodyLabel = "尚未进入对局";
        SkillEvidence[] skills = new SkillEvidence[0];
        /// <summary>
        /// inventory holds permanent counts used for top-up and change tracking; effectiveInventory
        /// holds effective counts used for scoring and void checks. Both include only items with a
        /// count above zero.
        /// </summary>
        Dictionary<string, int> inventory = new Dictionary<string, int>();
        Dictionary<string, int> effectiveInventory = new Dictionary<string, int>();
        List<GrowthPick> growthPicks = new List<GrowthPick>();
        /// <summary>
        /// Items the player chose to skip for this run; cleared when Run.instance changes.
        /// </summary>
        readonly HashSet<string> ignoredItems = new HashSet<string>();
        /// <summary>
        /// Short text lines describing inventory changes, capped at six entries in Refresh.
        /// </summary>
        readonly Queue<string> recentChanges = new Queue<string>();
        /// <summary>
        /// ReadConstants results keyed by skill state type, since reflection over the same type
        /// always yields the same string.
        /// </summary>
        readonly Dictionary<Type, string> constantCache = new Dictionary<Type, string>();
        string detection = "等待检测角色";
        string lastDetectedSkills = "";
        /// <summary>
        /// Starts true so the first Update runs a full Refresh.
        /// </summary>
        bool refreshDirty = true;
        /// <summary>
        /// Filled from ItemCatalog during Refresh and matched case-insensitively, so Def finds
        /// nothing until the first Refresh reaches the inventory step.
        /// </summary>
        readonly Dictionary<string, ItemDef> defs = new Dictionary<string, ItemDef>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Caches the config entries bound by CountEntry, keyed by CountKey, so each section/item
        /// pair is bound only once.
        /// </summary>
        readonly Dictionary<string, ConfigEntry<int>> customCounts = new Dictionary<string, ConfigEntry<int>>();
        string status = "正常模式只提供建议。F2 打开或关闭助手。";
        string search = "";
        /// <summary>
        /// UI callbacks are queued here and run from Update, outside Unity's event dispatch. The
        /// queue is cleared whenever the character or skill set changes.
        /// </summary>
        readonly Queue<Action> pending = new Queue<Action>();
        string selectedGrowth = "";
        string lastIgnored = "";
        /// <summary>
        /// Shared across instances and never cleared; it fills only with tokens that actually
        /// resolved to text.
        /// </summary>
        static readonly Dictionary<string, string> chineseTextCache = new Dictionary<string, string>();
        internal int RecommendationVersion { get { return recommendationVersion; } }
        /// <summary>
        /// Non-command bridges are ignored, so only the command picker affects CommandVisible.
        /// </summary>
        internal void RegisterPicker(AdvisorPickerBridge bridge) { if (bridge.IsCommand) pickerBridge = bridge; }

        /// <summary>
        /// Picker enhancement needs this plugin enabled, the config switch on, and a live, active
        /// command bridge that has options.
        /// </summary>
        internal bool ShouldEnhance(AdvisorPickerBridge bridge) {
            return isActiveAndEnabled && enhanceCommand.Value && bridge && bridge.IsCommand && bridge.isActiveAndEnabled && bridge.Options != null;
        }

        /// <summary>
        /// True while the game's command picker bridge is active; several parts of the F2 menu and
        /// HUD back off while it is.
        /// </summary>
        bool CommandVisible { get { return pickerBridge && pickerBridge.IsCommand && pickerBridge.isActiveAndEnabled; } }
        /// <summary>
        /// Equipment pickups and null pickups resolve to no ItemDef, so only item pickups can find
        /// a growth entry.
        /// </summary>
        GrowthPick GrowthForPickup(PickupDef pickup) {
            var item = pickup == null ? null : ItemCatalog.GetItemDef(pickup.itemIndex);
            return item ? Growth(item.name) : null;
        }

        /// <summary>
        /// Item pickups score their growth entry's Score when it is actionable and passes
        /// PriorityLogic.Valid, otherwise 0. Equipment pickups score a flat 50 only when they match
        /// SuggestedEquipment and are not already held. With no plan, every pickup scores 0.
        /// </summary>
        internal double PickerScore(PickupDef pickup) {
            if (plan == null) return 0;
            var growth = GrowthForPickup(pickup);
            if (growth != null) return growth.Actionable && PriorityLogic.Valid(growth.Score) ? growth.Score : 0;
            if (pickup == null || pickup.equipmentIndex == EquipmentIndex.None) return 0;
            if (currentBody && currentBody.inventory && currentBody.inventory.currentEquipmentIndex == pickup.equipmentIndex) return 0;
            var suggested = SuggestedEquipment();
            return suggested && suggested.equipmentIndex == pickup.equipmentIndex ? 50 : 0;
        }

        /// <summary>
        /// A level of 0 or less means no badge, so no text is returned. Equipment that earned a
        /// level gets a fixed suggestion line; items get the strength of the best score plus
        /// counts, category, basis and tips, and the longer reason only when detailInPicker is on.
        /// </summary>
        internal string PickerReason(PickupDef pickup, int level, double best) {
            if (level <= 0) return "";
            var growth = GrowthForPickup(pickup);
            string header = "流派推荐 · " + PriorityLogic.Label(level) + "\n";
            if (growth == null) return header + "符合当前流派的主动装备建议；是否替换仍由你选择。";
            return header + AdvicePresentation.Strength(best) + "\n已有 " + growth.Have + " / 软参考 " + growth.SoftGoal + " · " + growth.Category + " · " + growth.Basis + "\n" + AdvicePresentation.StackTip(growth) + "。" + AdvicePresentation.ShortReason(growth) + (detailInPicker.Value ? "\n" + growth.Reason + "\n" + growth.Marginal : "") + "\n等级是本次相对优先级；F2可查看联动与计算条件。";
        }
        /// <summary>
        /// Only the first picker failure is recorded; later ones return at once until
        /// RebuildAssistantUi clears the flag.
        /// </summary>
        internal void PickerFailure(Exception ex) {
            if (pickerErrorLogged) return;
            pickerErrorLogged = true;
            RecordUiIncident("统率标记已回退原版", ex);
        }

        // Observe each item's drop source and chosen quality on the server.
        // Diagnostics only: the observer changes no drop odds, pools, loot, or inventories.
        readonly DropLedger dropLedger = new DropLedger();
        /// <summary>
        /// The run the drop ledger belongs to; compared by reference on every Update.
        /// </summary>
        Run observedRun;
        DateTime dropObservationSince;
        bool dropObservationFailed;
        /// <summary>
        /// Resets the ledger and start time whenever Run.instance differs from the observed run,
        /// including when the run ends and becomes null.
        /// </summary>
        void EnsureDropRun() {
            if (observedRun == Run.instance) return;
            observedRun = Run.instance;
            dropLedger.Reset();
            dropObservationSince = DateTime.UtcNow;
            dropObservationFailed = false;
        }
        /// <summary>
        /// Runs only on the host during a run. cube selects which of the two source labels the drop
        /// is counted under.
        /// </summary>
        internal void ObserveDrop(UniquePickup state, bool cube) {
            if (!isActiveAndEnabled || !NetworkServer.active || !Run.instance) return;
            try {
                EnsureDropRun();
                var index = state.pickupIndex;
                var pickup = PickupCatalog.GetPickupDef(index);
                // A pickup index with no PickupDef is only counted as invalid, not recorded.
                if (pickup == null) { dropLedger.Invalid(); return; }
                var item = ItemCatalog.GetItemDef(pickup.itemIndex);
                // Equipment and other non-item pickups have no ItemDef, so they share one fallback
                // tier label.
                string tier = item ? item.tier.ToString() : "Equipment/Other";
                string source = cube ? "统率方块" : "掉落球";
                // The diagnostics later look counts up by keys of the form source / tier, such as
                // the cube label with Tier2. The third argument is the detailed history line with
                // stage, upgrade and temporary flags.
                dropLedger.Record(source, tier, "关卡" + (Run.instance.stageClearCount + 1) + " / " + source + " / " + tier + " / " + (item ? item.name : index.ToString()) + " / 升级标记=" + state.upgradeValue + " / 临时=" + state.isTempItem + " / 忽略神器替换=" + state.ignoreArtifactBasedPickupReplacements);
            } catch (Exception ex) {
                // Each failure goes into the ledger, but the warning is logged only once per
                // observed run because EnsureDropRun clears the flag.
                dropLedger.Fail(ex.GetType().Name + "：" + ex.Message);
                if (!dropObservationFailed) { dropObservationFailed = true; Logger.LogWarning("掉落只读诊断不可用：" + ex.Message); }
            }
        }
        /// <summary>
        /// Calls EnsureDropRun first so that a report taken after a run change does not show the
        /// previous run's ledger.
        /// </summary>
        void AppendDropDiagnostics(StringBuilder report) {
            EnsureDropRun();
            report.AppendLine("--- 掉落只读诊断 ---");
            report.AppendLine("模式：" + mode + "（0正常，1体验，2测试）；补齐配装不计入世界掉落。");
            report.AppendLine("仅统计本Mod启动后、当前主机观察到的掉落球和统率方块。两类为同一掉落的不同阶段，请勿相加；客户端不能代表主机掉落总数。直接生成、交换、发放物品可能不经过掉落球。统计不能证明概率正确或屏幕渲染成功。");
            if (!Run.instance) { report.AppendLine("当前不在对局。"); return; }
            report.AppendLine("主机：" + NetworkServer.active + "；关卡：" + (Run.instance.stageClearCount + 1));
            // Each drop list may be null early in a run, so it is printed as not yet built instead
            // of a count.
            report.AppendLine("当前可用池数量：白=" + (Run.instance.availableTier1DropList == null ? "尚未建立" : Run.instance.availableTier1DropList.Count.ToString()) + "，绿=" + (Run.instance.availableTier2DropList == null ? "尚未建立" : Run.instance.availableTier2DropList.Count.ToString()) + "，红=" + (Run.instance.availableTier3DropList == null ? "尚未建立" : Run.instance.availableTier3DropList.Count.ToString()));
            report.AppendLine("本局观察开始（UTC）：" + dropObservationSince.ToString("O") + "；未分类事件：" + dropLedger.Unclassified);
            report.AppendLine("诊断状态：" + (dropLedger.Failure ?? "尚未记录到异常") + "；无异常记录不能证明事件覆盖完整。");
            report.AppendLine("按源物品品质归类，升级／临时标记见事件明细；不据此保证最终统率选项的品质。");
            var artifacts = RunArtifactManager.instance;
            // The loop condition also tests the artifact manager, so nothing is listed when it is
            // absent.
            for (int i = 0; artifacts && i < ArtifactCatalog.artifactCount; i++) {
                var artifact = ArtifactCatalog.GetArtifactDef((ArtifactIndex)i);
                if (artifact && artifacts.IsArtifactEnabled(artifact)) report.AppendLine("已启用神器：" + Chinese(artifact.nameToken) + " / " + artifact.cachedName);
            }
            // The six tier keys are printed in a fixed order, paired by source, so the two stages
            // of one drop sit side by side.
            foreach (string key in new[] { "掉落球 / Tier1", "统率方块 / Tier1", "掉落球 / Tier2", "统率方块 / Tier2", "掉落球 / Tier3", "统率方块 / Tier3" }) report.AppendLine(key + " = " + dropLedger.Count(key));
            // Any other key, such as equipment or untiered items, is printed after the fixed six.
            foreach (var pair in dropLedger.Counts) if (!pair.Key.EndsWith(" / Tier1") && !pair.Key.EndsWith(" / Tier2") && !pair.Key.EndsWith(" / Tier3")) report.AppendLine(pair.Key + " = " + pair.Value);
            report.AppendLine("最近最多64条事件：");
            foreach (var entry in dropLedger.History) report.AppendLine(entry);
        }

        /// <summary>
        /// Replaced by the settings page's reload button, which disposes the old instance first.
        /// </summary>
        IconAssets iconAssets;

        /// <summary>
        /// Both lookups return null until Awake has created iconAssets.
        /// </summary>
        Sprite ItemIcon(ItemDef def) { return iconAssets?.Item(def); }
        Sprite EquipmentIcon(EquipmentDef def) { return iconAssets?.Equipment(def); }

        /// <summary>
        /// Every HUD that has had the advice view attached. Views remove themselves through
        /// ForgetNativeHud; the set is also used to destroy them on rebuild and shutdown.
        /// </summary>
        readonly HashSet<NativeAdviceHud> nativeHuds = new HashSet<NativeAdviceHud>();
        bool nativeHudErrorLogged;

        /// <summary>
        /// Reuses an existing view on the HUD and calls Initialize again in both cases, so calling
        /// this twice does not add a second component.
        /// </summary>
        internal void AttachNativeHud(HUD hud) {
            if (!hud) return;
            var view = hud.GetComponent<NativeAdviceHud>();
            if (!view) view = hud.gameObject.AddComponent<NativeAdviceHud>();
            view.Initialize(hud);
            nativeHuds.Add(view);
        }

        internal void ForgetNativeHud(NativeAdviceHud view) {
            nativeHuds.Remove(view);
        }

        /// <summary>
        /// Records only the first HUD failure; RebuildAssistantUi resets the flag.
        /// </summary>
        internal void NativeHudFailure(Exception ex) {
            if (nativeHudErrorLogged) return;
            nativeHudErrorLogged = true;
            RecordUiIncident("推荐HUD已隐藏，F2仍可使用", ex);
        }

        /// <summary>
        /// The HUD panel shows only when the setting is on, a plan exists, neither the F2 menu nor
        /// the picker is open, the HUD belongs to the first local user and targets the current
        /// body, and the scoreboard is not showing.
        /// </summary>
        internal bool NativeHudVisible(HUD hud) {
            var localUser = LocalUserManager.GetFirstLocalUser();
            return isActiveAndEnabled && showHud.Value && currentBody && plan != null && !open && !CommandVisible && hud && hud.localUserViewer == localUser && hud.targetBodyObject == currentBody.gameObject && (!hud.scoreboardPanel || !hud.scoreboardPanel.activeSelf);
        }
        internal bool NativeHudAutoDock { get { return hudAutoDock.Value; } }
        internal float NativeHudX { get { return hudX.Value; } }
        internal float NativeHudY { get { return hudY.Value; } }
        internal float NativeHudScale { get { return nativeHudScale.Value; } }
        internal float NativeHudOpacity { get { return hudOpacity.Value; } }
        internal string NativeHudRole { get { return bodyLabel; } }
        /// <summary>
        /// One row for each of the white and green tiers, plus red when hudShowRed is set. A tier
        /// with no pick or an unknown item is skipped, so the list can be empty.
        /// </summary>
        internal List<NativeHudItem> NativeHudRows() {
            var rows = new List<NativeHudItem>();
            for (int tier = 1; tier <= (hudShowRed.Value ? 3 : 2); tier++) {
                var p = BestForTier(tier);
                var d = p == null ? null : Def(p.Id);
                // IconState shows "?" when icon loading failed for this item and "…" while the
                // icon may still arrive.
                if (d) rows.Add(new NativeHudItem {
                    Icon = ItemIcon(d),
                    IconState = iconAssets.ItemFailed(d) ? "?" : "…",
                    Name = Chinese(d.nameToken),
                    Color = ColorCatalog.GetColor(d.colorIndex),
                    Detail = p.Category + " · " + (p.Have == 0 ? "先拿1件" : p.Have >= p.SoftGoal ? "已有基础，比较其他短板" : "已有 " + p.Have + " / 参考 " + p.SoftGoal)
                });
            }
            // The equipment row is added only when a suggestion resolves to a real EquipmentDef.
            if (hudShowEquipment.Value) {
                var e = SuggestedEquipment();
                if (e) {
                    // Compares only the active equipment slot of the current body.
                    bool owned = currentBody && currentBody.inventory && currentBody.inventory.currentEquipmentIndex == e.equipmentIndex;
                    rows.Add(new NativeHudItem {
                        Icon = EquipmentIcon(e),
                        IconState = iconAssets.EquipmentFailed(e) ? "?" : "…",
                        Name = Chinese(e.nameToken),
                        Color = new Color(1f, 0.72f, 0.3f),
                        Detail = "主动装备 · " + (owned ? "已持有" : "流派备选")
                    });
                }
            }
            return rows;
        }
        /// <summary>
        /// Stays true for one frame after the menu closes (modalReleaseFrame), so the key press
        /// that closed it is not passed on to the game underneath.
        /// </summary>
        internal bool OwnsModalInput { get { return isActiveAndEnabled && !CommandVisible && (open || Time.frameCount <= modalReleaseFrame); } }

        NativeMenu menu;
        readonly ModalInputLease menuInput = new ModalInputLease();
        int modalReleaseFrame = -1;

        /// <summary>
        /// Runs every Update through TickNativeMenuSafe. If the picker appears while F2 is open,
        /// the menu is closed first so the two never hold input together.
        /// </summary>
        void TickNativeMenu() {
            if (CommandVisible && open) { SetOpen(false); modalReleaseFrame = -1; }
            bool desired = open && !CommandVisible;
            // On the frame "desired" turns false, input stays held through the next frame;
            // SetOpen(false) sets the same frame.
            if (modalHadDesired && !desired) modalReleaseFrame = Time.frameCount + 1;
            modalHadDesired = desired;
            bool ownsModal = OwnsModalInput;
            // The menu is built lazily the first time input is owned; its constructor throws if no
            // game font is loaded yet.
            if (ownsModal) {
                if (menu == null) menu = new NativeMenu(this);
                if (!menuInput.Active) menuInput.Acquire(menu.EventSystem);
                // During the grace frame the root is active but the panel is hidden, so the
                // blocker still takes clicks.
                menu.Activate(open && !CommandVisible);
                menuInput.Acquire(menu.EventSystem);
                menu.Tick();
            } else {
                if (menu != null) menu.Hide();
                menuInput.Dispose();
            }
        }

        void InvalidateMenu() { if (menu != null) menu.Invalidate(); }

        /// <summary>
        /// On any exception all derived state is dropped, including the auto-top-up arm and queued
        /// actions, so nothing acts on a half-built plan. The incident is logged once until a
        /// Refresh succeeds again.
        /// </summary>
        void RefreshSafely() {
            try { Refresh(); analysisErrorLogged = false; }
            catch (Exception ex) {
                if (!analysisErrorLogged) { RecordUiIncident("角色分析异常", ex); analysisErrorLogged = true; }
                plan = null; growthPicks.Clear(); routeOptions.Clear(); transition = null; confirm = false; autoArmed = false; pending.Clear();
                status = "角色分析暂时失败，已暂停推荐和自动配置；F2仍可关闭或导出诊断。";
                InvalidateMenu();
            }
        }

        /// <summary>
        /// Each body id gets its own config entry for the locked route. The first time this runs,
        /// the old global style is moved into it, but only when that style is among the body's
        /// current route options; the migration flag is then set for good.
        /// </summary>
        ConfigEntry<int> RouteLock() {
            int initial = 0;
            if (!oldRouteMigrated.Value) {
                if (style.Value > 0 && RouteLogic.Options(bodyId, skills, inventory).Any(r => r.Style == style.Value)) initial = style.Value;
                oldRouteMigrated.Value = true;
            }
            var entry = Config.Bind("角色流派." + bodyId, "固定方向", initial, "0按技能自动；1生存2高频3爆发4固定炮台5近战。仅推荐，不自动发物品。");
            // Values outside 0 to 5 are clamped and written back to the entry.
            entry.Value = Math.Max(0, Math.Min(5, entry.Value));
            return entry;
        }
        /// <summary>
        /// Ignored before a plan exists or when the style is not among the current route options;
        /// 0, meaning automatic, is always accepted. The choice is saved, auto top-up is disarmed,
        /// and a full Refresh rebuilds the plan.
        /// </summary>
        void SelectRoute(int selected) {
            if (plan == null || string.IsNullOrEmpty(bodyId)) return;
            if (selected != 0 && !routeOptions.Any(r => r.Style == selected)) return;
            RouteLock().Value = selected;
            style.Value = selected;
            autoArmed = false;
            confirm = false;
            selectedGrowth = "";
            Config.Save();
            Refresh();
            InvalidateMenu();
            status = selected == 0 ? "已恢复按技能推荐；转型建议仍需手动选择。" : "已记住这个角色的流派，只调整推荐；背包未改变。";
        }

        /// <summary>
        /// Captures count section, skill set and body instance. A numeric field edit finishing
        /// after any of these changed is discarded in NumberField.
        /// </summary>
        string EditContext { get { return CountSection + "/" + lastDetectedSkills + "/" + (currentBody ? currentBody.GetInstanceID() : 0); } }

        /// <summary>
        /// Picks the wording from the category of the first actionable pick: recovery or defense,
        /// mobility, or anything else.
        /// </summary>
        string BeginnerSummary() {
            if (plan == null) return "先在大厅选择角色，进入对局后会按背包更新。";
            var top = growthPicks.FirstOrDefault(p => p.Actionable);
            return (top == null ? "本次没有足够依据的候选" : top.Category == "恢复" || top.Category == "防护" ? "先补容错，再追求伤害" : top.Category == "机动" ? "先补跑图与躲避能力" : "优先完善当前输出与清怪手段") + "。先看本次物品品质，再拿对应推荐；参考数量不是一次要拿满。";
        }

        /// <summary>
        /// Keeps only the 12 newest incidents and counts every call in recoveries.
        /// </summary>
        void RecordUiIncident(string area, Exception ex) {
            recoveries++;
            string entry = DateTime.Now.ToString("HH:mm:ss") + " " + area + "：" + ex.GetType().Name + " " + ex.Message;
            uiIncidents.Enqueue(entry);
            while (uiIncidents.Count > 12) uiIncidents.Dequeue();
            Logger.LogWarning(entry);
        }

        /// <summary>
        /// Clears the open state and grace frame first. The finally block ensures the input lease
        /// is released even if hiding the menu throws.
        /// </summary>
        void ReleaseModal()
        {
            open = false;
            confirm = false;
            modalReleaseFrame = -1;
            modalHadDesired = false;
            try { if (menu != null) menu.Hide(); }
            finally { menuInput.Dispose(); }
        }

        /// <summary>
        /// If ticking throws, input is released, the menu is thrown away, and any leftover modal
        /// roots under this object are destroyed. This also covers a root left behind when
        /// NativeMenu's constructor threw after creating it.
        /// </summary>
        void TickNativeMenuSafe()
        {
            try { TickNativeMenu(); }
            catch (Exception ex)
            {
                RecordUiIncident("F2异常恢复", ex);
                try { ReleaseModal(); } catch (Exception releaseError) { Logger.LogError(releaseError); }
                try { if (menu != null) menu.Dispose(); } catch (Exception disposeError) { Logger.LogError(disposeError); }
                menu = null;
                // Iterates backwards because children are removed during the loop. They are
                // deactivated at once because Destroy only takes effect at the end of the frame.
                for (int i = transform.childCount - 1; i >= 0; i--)
                {
                    Transform child = transform.GetChild(i);
                    if (child.name == "BeginnerBuilds_NativeModal")
                    {
                        child.gameObject.SetActive(false);
                        Destroy(child.gameObject);
                    }
                }
                status = "助手界面异常，已释放输入。可以再次按F2重试；诊断页可导出记录。";
            }
        }

        /// <summary>
        /// Acquires the input lease again after every Update has run, while the menu owns input. A
        /// failure here releases the modal instead of leaving input half held.
        /// </summary>
        void LateModalSafe()
        {
            if (!OwnsModalInput || menu == null) return;
            try { menuInput.Acquire(menu.EventSystem); }
            catch (Exception ex)
            {
                RecordUiIncident("输入恢复", ex);
                try { ReleaseModal(); } catch (Exception releaseError) { Logger.LogError(releaseError); }
            }
        }

        /// <summary>
        /// Runs at most every five seconds of unscaled time. If the lease is still held while the
        /// menu should not own input, it is released and logged as an incident.
        /// </summary>
        void CheckUiHealth()
        {
            if (Time.unscaledTime < nextUiHealth) return;
            nextUiHealth = Time.unscaledTime + 5f;
            if (menuInput.Active && !OwnsModalInput)
            {
                RecordUiIncident("输入占用自检", new InvalidOperationException("界面已退出，输入占用尚未释放"));
                try { ReleaseModal(); } catch (Exception ex) { Logger.LogError(ex); }
            }
            uiHealth = (menuInput.Active == OwnsModalInput ? "当前助手输入状态一致" : "界面正在切换，稍后复核") + "；累计异常恢复 " + recoveries + " 次";
        }

        /// <summary>
        /// Disabling the plugin drops queued and automatic work, releases input, and puts every
        /// picker bridge back to its original state.
        /// </summary>
        void OnDisable()
        {
            autoArmed = false;
            pending.Clear();
            try { ReleaseModal(); } catch (Exception ex) { Logger.LogError(ex); }
            foreach (AdvisorPickerBridge bridge in UnityEngine.Object.FindObjectsOfType<AdvisorPickerBridge>()) bridge.Restore();
        }

        /// <summary>
        /// Tears down the menu and every HUD view and re-enables the once-only error logging. HUD
        /// views are re-attached by the half-second scan in Update; the menu is rebuilt on the next
        /// F2.
        /// </summary>
        void RebuildAssistantUi()
        {
            ReleaseModal();
            if (menu != null) { menu.Dispose(); menu = null; }
            foreach (NativeAdviceHud view in nativeHuds.ToArray()) if (view) Destroy(view);
            nativeHudErrorLogged = false;
            pickerErrorLogged = false;
            foreach (AdvisorPickerBridge bridge in UnityEngine.Object.FindObjectsOfType<AdvisorPickerBridge>()) bridge.Retry();
            status = "已清理并重建助手界面。F2重新打开；原版HUD和统率面板保留。";
        }

        /// <summary>
        /// Writes a UTF-8 file without a byte-order mark to the BepInEx config folder, replacing
        /// any earlier report.
        /// </summary>
        void ExportDiagnostics()
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("新手流派助手 0.6.3 诊断（当前状态快照，不代表游戏内验收通过）");
            builder.AppendLine("角色：" + bodyLabel + " / " + bodyId + "；流派：" + (plan != null ? plan.Name : null));
            builder.AppendLine("分辨率：" + Screen.width + "×" + Screen.height + "；统率打开：" + CommandVisible + "；F2打开：" + open);
            builder.AppendLine("助手占用输入：" + menuInput.Active + "；当前应占用：" + OwnsModalInput + "；自动恢复次数：" + recoveries);
            builder.AppendLine("已建立推荐HUD：" + nativeHuds.Count + "；可评分物品：" + growthPicks.Count(p => p.Actionable));
            builder.AppendLine("界面自检：" + uiHealth);
            foreach (var view in nativeHuds) if (view) builder.AppendLine("HUD布局：" + view.PlacementStatus);
            foreach (var eventSystem in UnityEngine.Object.FindObjectsOfType<EventSystem>()) builder.AppendLine("事件系统：" + eventSystem.GetType().Name + " / " + eventSystem.name + " / enabled=" + eventSystem.enabled);
            AppendDropDiagnostics(builder);
            foreach (var entry in uiIncidents) builder.AppendLine(entry);
            string path = Path.Combine(Paths.ConfigPath, "BeginnerBuilds-diagnostics.txt");
            File.WriteAllText(path, builder.ToString(), new UTF8Encoding(false));
            status = "诊断已保存：" + path;
        }

        readonly Queue<string> uiIncidents = new Queue<string>();
        string uiHealth = "等待首次界面检查";

        /// <summary>
        /// Queued actions run at the next Update, after the UI event that queued them has finished.
        /// </summary>
        void Defer(Action action)
        {
            pending.Enqueue(action);
        }

        /// <summary>
        /// Removes anything shaped like a tag, so localized text with markup shows as plain text.
        /// </summary>
        static string Plain(string text)
        {
            return Regex.Replace(text ?? "", "<[^>]+>", "");
        }

        /// <summary>
        /// Tries zh-CN, then the current language, then English, treating "returned the token
        /// itself" as not found. Only a real translation is cached; a miss is retried on later
        /// calls in case languages load later.
        /// </summary>
        internal static string Chinese(string token)
        {
            if (string.IsNullOrEmpty(token)) return "";
            string cached;
            if (chineseTextCache.TryGetValue(token, out cached)) return cached;
            string text = Language.GetString(token, "zh-CN");
            if (text == token) text = Language.GetString(token);
            if (text == token) text = Language.GetString(token, "en");
            string plain = Plain(text);
            if (!string.IsNullOrEmpty(text) && text != token) chineseTextCache[token] = plain;
            return plain;
        }

        /// <summary>
        /// SaveOnConfigSet is off, so config writes stay in memory until an explicit Save: closing
        /// the menu, SelectRoute, the save buttons, or OnDestroy. The clamps below write corrected
        /// values back into the entries.
        /// </summary>
        void Awake()
        {
            Instance = this;
            iconAssets = new IconAssets(message => Logger.LogWarning(message));
            Config.SaveOnConfigSet = false;
            beginnerHelp = Config.Bind("新手引导", "简明提示", true, "显示先拿什么、是否继续叠层的简短提示");
            oldRouteMigrated = Config.Bind("角色流派", "旧版方向已迁移", false, "内部迁移标记：将旧版全局方向迁入首次检测到的兼容角色");
            detailInPicker = Config.Bind("新手引导", "统率详细计算", false, "原版悬停提示中展开计算细节；默认只展示简短理由");
            key = Config.Bind("界面", "快捷键", KeyCode.F2, "打开流派助手，避免与 FirstMod 默认快捷键冲突");
            style = Config.Bind("推荐", "流派方向", 0, "0自动 1生存 2高频 3爆发 4固定炮台 5近战");
            scale = Config.Bind("推荐", "配装规模", 1, "1起步 2进阶 3练习成型；不是关卡难度");
            iconSize = Config.Bind("统率界面", "图标大小", 88, "旧版大图界面的兼容配置；原版统率高亮不改变图标大小");
            equipmentChoice = Config.Bind("推荐", "主动装备选择", 0, "0自动 1水果 2导弹 3黑洞 4护甲 5雷电 6飞行");
            equipmentChoice.Value = Mathf.Clamp(equipmentChoice.Value, 0, 6);
            enhanceCommand = Config.Bind("统率界面", "启用", true, "在原版统率按钮上显示S/A/B/C推荐标记；保留原版鼠标、布局和选择操作");
            growthFocus = Config.Bind("成长推荐", "优先补足", 0, "0均衡 1生存 2输出 3机动；影响下一件推荐，不自动发物品");
            growthFocus.Value = Mathf.Clamp(growthFocus.Value, 0, 3);
            showHud = Config.Bind("界面", "精简推荐条", true, "显示下一件推荐，F3可随时隐藏");
            interfaceScale = Config.Bind("界面", "界面缩放", 1f, "界面和字体大小，0.85到1.35");
            // FiniteClamp takes a fallback as its last argument, separate from the bounds.
            interfaceScale.Value = NumericRules.FiniteClamp(interfaceScale.Value, 0.85f, 1.35f, 1f);
            hudAutoDock = Config.Bind("原生HUD", "自动避让队友与无人机", true, "跟随左侧资金与队友卡片底边；空间不足时放到卡片右侧，关闭后使用手动位置");
            hudX = Config.Bind("界面", "推荐条横向位置", 0.015f, "0最左 1最右");
            hudX.Value = NumericRules.FiniteClamp(hudX.Value, 0f, 1f, 0.015f);
            hudY = Config.Bind("界面", "推荐条纵向位置", 0.21f, "0最上 1最下");
            hudY.Value = NumericRules.FiniteClamp(hudY.Value, 0f, 1f, 0.21f);
            nativeHudScale = Config.Bind("原生HUD", "独立缩放", 1f, "随原生HUD缩放，再乘以此倍率，0.7到1.5");
            nativeHudScale.Value = NumericRules.FiniteClamp(nativeHudScale.Value, 0.7f, 1.5f, 1f);
            hudOpacity = Config.Bind("原生HUD", "背景不透明度", 0.08f, "0完全透明，最大0.6；只改变自己的推荐面板");
            hudOpacity.Value = NumericRules.FiniteClamp(hudOpacity.Value, 0f, 0.6f, 0.08f);
            hudShowRed = Config.Bind("原生HUD", "显示红装建议", false, "在白绿装建议外增加红装一行");
            hudShowEquipment = Config.Bind("原生HUD", "显示主动装备建议", true, "使用游戏原生图标展示主动装备建议");
            style.Value = Mathf.Clamp(style.Value, 0, 5);
            scale.Value = Mathf.Clamp(scale.Value, 1, 3);
            iconSize.Value = Mathf.Clamp(iconSize.Value, 64, 128);
            harmony = new Harmony("local.beginnerbuilds.assistant");
            // A patch failure is logged and loading continues; the menu and HUD do not depend on
            // the patches.
            try { harmony.PatchAll(typeof(Plugin).Assembly); }
            catch (Exception ex) { Logger.LogWarning("统率界面增强未能挂接，流派助手仍可使用：" + ex); }
            // Each of these four subscriptions is removed in OnDestroy.
            CharacterBody.onBodyStartGlobal += OnBodyObserved;
            CharacterBody.onBodyInventoryChangedGlobal += OnBodyObserved;
            UserProfile.onSurvivorPreferenceChangedGlobal += OnProfileObserved;
            UserProfile.onLoadoutChangedGlobal += OnProfileObserved;
            Logger.LogInfo("新手流派助手 0.6.3 已加载；新手诊断、机制分层评分与角色流派路线。");
        }

        /// <summary>
        /// Closing schedules the one-frame input grace, drops any pending confirmation, and saves
        /// config.
        /// </summary>
        void SetOpen(bool value)
        {
            if (open && !value) modalReleaseFrame = Time.frameCount + 1;
            open = value;
            InvalidateMenu();
            if (!open) { confirm = false; Config.Save(); }
        }

        /// <summary>
        /// Each teardown step is guarded or null-checked so one failure does not skip removing the
        /// event handlers or unpatching.
        /// </summary>
        void OnDestroy()
        {
            try { Config.Save(); } catch (Exception ex) { Logger.LogWarning(ex); }
            try { ReleaseModal(); } catch (Exception ex) { Logger.LogError(ex); }
            if (menu != null) menu.Dispose();
            if (iconAssets != null) iconAssets.Dispose();
            foreach (NativeAdviceHud view in nativeHuds.ToArray()) if (view) Destroy(view);
            CharacterBody.onBodyStartGlobal -= OnBodyObserved;
            CharacterBody.onBodyInventoryChangedGlobal -= OnBodyObserved;
            UserProfile.onSurvivorPreferenceChangedGlobal -= OnProfileObserved;
            UserProfile.onLoadoutChangedGlobal -= OnProfileObserved;
            if (pickerBridge) pickerBridge.Restore();
            if (harmony != null) harmony.UnpatchSelf();
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Order matters. Run and body changes are handled before deferred actions, so actions see
        /// fresh state. Key input comes before the menu tick, so a toggle takes effect in the same
        /// frame.
        /// </summary>
        void Update()
        {
            EnsureDropRun();
            // A new run, or leaving a run, disarms auto top-up, clears ignored items and change
            // history, and forces a refresh.
            if (autoRun != Run.instance)
            {
                autoRun = Run.instance;
                autoArmed = false;
                autoBody = 0;
                autoStage = -1;
                ignoredItems.Clear();
                lastIgnored = "";
                recentChanges.Clear();
                refreshDirty = true;
            }
            CharacterBody localBody = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            // A body change refreshes at once, not at the next half-second scan, and pushes the
            // audit back two seconds.
            if (refreshDirty || localBody != currentBody)
            {
                RefreshSafely();
                refreshDirty = false;
                nextAudit = Time.unscaledTime + 2f;
            }
            // Each action runs under its own try, so one failing action does not block the rest of
            // the queue.
            while (pending.Count > 0)
            {
                try { pending.Dequeue()(); }
                catch (Exception ex)
                {
                    status = "操作失败，详情见日志：" + ex.Message;
                    Logger.LogError(ex);
                }
            }
            // While the picker is showing, F2 can only close an already open menu, not open a new
            // one.
            if (Input.GetKeyDown(key.Value) && (!CommandVisible || open)) SetOpen(!open);
            if (Input.GetKeyDown(KeyCode.F3)) showHud.Value = !showHud.Value;
            // Esc first dismisses an open confirmation dialog; only when there was none does it
            // close the menu.
            if (Input.GetKeyDown(KeyCode.Escape) && open && !CommandVisible)
            {
                if (!(menu != null && menu.CancelConfirmation())) SetOpen(false);
            }
            TickNativeMenuSafe();
            CheckUiHealth();
            // The HUD attach scan, the audit refresh and the auto top-up below run at most twice
            // per second.
            if (Time.unscaledTime < nextScan) return;
            nextScan = Time.unscaledTime + 0.5f;
            // HUD instances created by the game get the advice view once; the component check
            // stops it being attached again.
            foreach (HUD hud in HUD.readOnlyInstanceList)
                if (hud && !hud.GetComponent<NativeAdviceHud>()) AttachNativeHud(hud);
            CharacterBody scannedBody = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            // Also refreshes every two seconds even without events, so changes that raised no
            // event are picked up.
            if (refreshDirty || scannedBody != currentBody || Time.unscaledTime >= nextAudit)
            {
                RefreshSafely();
                refreshDirty = false;
                nextAudit = Time.unscaledTime + 2f;
            }
            // Test mode re-applies once for each new body instance or stage-clear count. A failed
            // apply disarms it, so it does not retry every scan.
            if (autoArmed && mode == 2 && currentBody && Run.instance && NetworkServer.active)
            {
                int stage = Run.instance.stageClearCount;
                if (autoBody != currentBody.GetInstanceID() || autoStage != stage)
                {
                    if (!ApplyPlan(Signature)) { autoArmed = false; return; }
                    autoBody = currentBody.GetInstanceID();
                    autoStage = stage;
                }
            }
        }

        void LateUpdate()
        {
            LateModalSafe();
        }

        /// <summary>
        /// Game events for any body only mark a refresh when they concern the first local user's
        /// body.
        /// </summary>
        void OnBodyObserved(CharacterBody body)
        {
            if (body && body == LocalUserManager.GetFirstLocalUser()?.cachedBody) refreshDirty = true;
        }

        void OnProfileObserved(UserProfile profile)
        {
            if (profile == LocalUserManager.GetFirstLocalUser()?.userProfile) refreshDirty = true;
        }

        /// <summary>
        /// Builds the whole analysis from scratch. It is called directly by UI actions and
        /// ApplyPlan, not only from RefreshSafely, so exceptions can reach those callers.
        /// </summary>
        void Refresh()
        {
            int previousBody = currentBody ? currentBody.GetInstanceID() : 0;
            currentBody = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            LocalUser localUser = LocalUserManager.GetFirstLocalUser();
            CharacterBody body = currentBody;
            lobbyPreview = false;
            // Outside a run with no body, the prefab of the survivor the profile prefers is
            // analysed instead, and lobbyPreview marks the results as a preview.
            if (!body && !Run.instance)
            {
                SurvivorDef survivor = localUser != null && localUser.currentNetworkUser ? localUser.currentNetworkUser.GetSurvivorPreference() : localUser?.userProfile?.GetSurvivorPreference();
                if (survivor && survivor.bodyPrefab) body = survivor.bodyPrefab.GetComponent<CharacterBody>();
                lobbyPreview = body;
            }
            // Remembers whether there was anything to tear down, so the no-body branch only clears
            // the queue and invalidates the menu on the transition.
            bool hadAnalysis = plan != null || previousBody != 0;
            if (!body)
            {
                detection = Run.instance ? "等待角色生成或复活" : "等待大厅选择角色";
                bodyLabel = detection;
                skills = new SkillEvidence[0];
                plan = null;
                growthPicks.Clear();
                routeOptions.Clear();
                transition = null;
                confirm = false;
                if (hadAnalysis) { pending.Clear(); InvalidateMenu(); }
                return;
            }
            string previousId = bodyId;
            // Instantiated bodies carry a "(Clone)" suffix; removing it lets live bodies and
            // prefabs share one id and one config section.
            bodyId = body.name.Replace("(Clone)", "");
            bodyLabel = Chinese(body.baseNameToken);
            var detected = new List<SkillEvidence>();
            SkillLocator locator = body.skillLocator;
            if (locator)
            {
                GenericSkill[] slots = { locator.primary, locator.secondary, locator.utility, locator.special };
                string[] slotNames = { "主要技能", "次要技能", "辅助技能", "特殊技能" };
                GenericSkill[] allSkills = body.GetComponents<GenericSkill>();
                for (int i = 0; i < slots.Length; i++)
                {
                    SkillDef preview = null;
                    // In lobby preview the prefab's skill is not the one the player picked. The
                    // variant is read from the profile loadout using the slot's index among all
                    // GenericSkill components on the body.
                    if (lobbyPreview && slots[i] && localUser?.userProfile?.loadout != null)
                    {
                        int slotIndex = Array.IndexOf(allSkills, slots[i]);
                        SkillFamily family = slots[i].skillFamily;
                        BodyIndex bodyIndex = BodyCatalog.FindBodyIndex(bodyId);
                        if (slotIndex >= 0 && family && family.variants != null && bodyIndex != BodyIndex.None)
                        {
                            uint variant = localUser.userProfile.loadout.bodyLoadoutManager.GetSkillVariant(bodyIndex, slotIndex);
                            // A variant number beyond the family's list is ignored, and the
                            // prefab's own skill is used.
                            if (variant < family.variants.Length) preview = family.variants[(int)variant].skillDef;
                        }
                    }
                    ReadSkill(detected, slotNames[i], slots[i], preview);
                }
                // The passive is recorded with no cooldown data and stock 0.
                if (locator.passiveSkill.enabled)
                    detected.Add(new SkillEvidence { Slot = "被动技能", Name = Chinese(locator.passiveSkill.skillNameToken), Description = Chinese(locator.passiveSkill.skillDescriptionToken), InternalName = locator.passiveSkill.skillNameToken, Stock = 0 });
            }
            skills = detected.ToArray();
            // Joins every skill's internal name. Any change in loadout or order changes the key,
            // which drives the reset and "changed" messages below.
            string skillKey = string.Join("|", skills.Select(s => s.InternalName));
            // Queued actions belong to the old character or skill set, so they are dropped.
            if (previousBody != (currentBody ? currentBody.GetInstanceID() : 0) || previousId != bodyId || skillKey != lastDetectedSkills) pending.Clear();
            int locked = RouteLock().Value;
            int effective = RouteLogic.EffectiveStyle(bodyId, skills, locked);
            // A change in the effective style disarms auto top-up and cancels confirmation before
            // the style is stored.
            if (style.Value != effective) { autoArmed = false; confirm = false; }
            style.Value = effective;
            // The lock is kept in config but not used when the current skills do not support that
            // route; the message is shown only on a change of body or skills.
            if (locked != effective && (previousId != bodyId || skillKey != lastDetectedSkills))
                status = "当前技能不符合固定路线条件，本次使用按技能推荐；保存的偏好保留。";
            if (previousId != bodyId || skillKey != lastDetectedSkills)
            {
                detection = (lobbyPreview ? "大厅自动预览 · " : "已自动识别 · ") + bodyLabel + " · " + skills.Length + "项技能";
                // The first detection has an empty previous key, so it does not report a change or
                // disarm anything.
                if (!string.IsNullOrEmpty(lastDetectedSkills))
                {
                    confirm = false;
                    autoArmed = false;
                    status = "角色或技能已变化，已重新分析；测试自动配置需要重新启用。";
                }
                lastDetectedSkills = skillKey;
            }
            else
            {
                detection = (lobbyPreview ? "大厅预览 · " : "实时检测 · ") + bodyLabel + " · " + skills.Length + "项技能";
            }
            // The old permanent counts are kept only for the change list at the end.
            Dictionary<string, int> previousInventory = inventory;
            inventory = new Dictionary<string, int>();
            effectiveInventory = new Dictionary<string, int>();
            Inventory bodyInventory = currentBody ? currentBody.inventory : null;
            foreach (ItemDef def in ItemCatalog.allItemDefs)
            {
                if (!def) continue;
                defs[def.name] = def;
                if (bodyInventory)
                {
                    // Permanent counts are compared against targets; effective counts also include
                    // whatever GetItemCountEffective adds, and feed scoring.
                    int permanent = bodyInventory.GetItemCountPermanent(def);
                    if (permanent > 0) inventory[def.name] = permanent;
                    int effectiveCount = bodyInventory.GetItemCountEffective(def);
                    if (effectiveCount > 0) effectiveInventory[def.name] = effectiveCount;
                }
            }
            // Uses style.Value, which by now holds the effective style, not the raw lock.
            plan = BuildLogic.Recommend(bodyId, skills, inventory, style.Value, scale.Value);
            // Manually added items not already in the plan join at priority 50 with a count of 1.
            // Blank or unknown names, hidden items and untiered items are skipped.
            foreach (string name in Config.Bind(CountSection, "自选物品列表", "", "手动加入的物品内部名称，以逗号分隔").Value.Split(','))
            {
                ItemDef item = Def(name.Trim());
                if (item && !item.hidden && item.tier != ItemTier.NoTier && !plan.Items.Any(i => i.Id == item.name))
                    plan.Add(item.name, 1, 50, "你手动加入的物品；请结合实际技能验证收益");
            }
            // Manual items are sorted in with the rest by priority, highest first.
            plan.Items.Sort((a, b) => b.Priority.CompareTo(a.Priority));
            EquipmentDef equipment = bodyInventory ? EquipmentCatalog.GetEquipmentDef(bodyInventory.currentEquipmentIndex) : null;
            var context = new GrowthContext
            {
                Body = bodyId,
                Equipment = equipment ? equipment.name : "",
                Inventory = effectiveInventory,
                BaseCrit = (float)MechanicsLogic.NonGlassesCrit(body.baseCrit + body.levelCrit * Math.Max(0f, body.level - 1f), effectiveInventory),
                Skills = skills,
                AttackSpeedApplies = !MechanicsLogic.CooldownLimited(skills),
                SpecialCrit = MechanicsLogic.SpecialCrit(skills),
                PrimaryProc = MechanicsLogic.VerifiedPrimaryProc(skills),
                CritDamageMultiplier = body.critMultiplier > 0f ? body.critMultiplier : 2f,
                Stage = Run.instance ? Run.instance.stageClearCount : 0,
                Focus = growthFocus.Value,
                Ignored = ignoredItems
            };
            // Plan items whose configured target is 0 are passed to scoring as disabled.
            foreach (ItemAdvice advice in plan.Items) if (Target(advice) == 0) context.Disabled.Add(advice.Id);
            routeOptions = RouteLogic.Options(bodyId, skills, effectiveInventory);
            transition = RouteLogic.Transition(routeOptions, RouteLogic.StyleForName(plan.Name));
            growthPicks = GrowthLogic.Evaluate(context, plan);
            // Picks that are unavailable in this run, replaced by a void item, or set to target 0
            // keep their entry but drop to score 0 with the reason as their state.
            foreach (GrowthPick pick in growthPicks)
            {
                string blocked = Blocked(Def(pick.Id));
                // Uses the pick's soft goal, or at least 1, as the default target, so an item
                // without a bound entry is not treated as disabled.
                if (Target(new ItemAdvice(pick.Id, Math.Max(1, pick.SoftGoal), 0, pick.Reason)) == 0) blocked = "你已将体验目标设为0";
                if (blocked != null)
                {
                    pick.BlockReason = blocked;
                    pick.State = blocked;
                    pick.Score = 0;
                }
            }
            // Equal scores are ordered by id with ordinal comparison, so the list order does not
            // change between refreshes.
            growthPicks = growthPicks.OrderByDescending(p => p.Score).ThenBy(p => p.Id, StringComparer.Ordinal).ToList();
            recommendationVersion++;
            // Change tracking runs only for the same body id with a live body, so lobby previews
            // and character swaps do not produce fake gains or losses.
            if (previousId == bodyId && currentBody)
            {
                var changes = new List<string>();
                foreach (var pair in inventory)
                {
                    int before;
                    previousInventory.TryGetValue(pair.Key, out before);
                    if (pair.Value > before)
                    {
                        ItemDef def = Def(pair.Key);
                        changes.Add((def ? Chinese(def.nameToken) : pair.Key) + " +" + (pair.Value - before));
                    }
                }
                foreach (var pair in previousInventory)
                {
                    int after;
                    inventory.TryGetValue(pair.Key, out after);
                    if (after < pair.Value)
                    {
                        ItemDef def = Def(pair.Key);
                        changes.Add((def ? Chinese(def.nameToken) : pair.Key) + " -" + (pair.Value - after));
                    }
                }
                if (changes.Count > 0)
                {
                    // Only the first three changes are joined. For example, five changed items
                    // produce one line naming three of them.
                    recentChanges.Enqueue(string.Join("、", changes.Take(3)) + " → 已重算下一件推荐");
                    while (recentChanges.Count > 6) recentChanges.Dequeue();
                }
            }
        }

        /// <summary>
        /// The lobby preview skill wins, then the slot's current skill, then its base skill; empty
        /// slots add nothing.
        /// </summary>
        void ReadSkill(List<SkillEvidence> list, string slot, GenericSkill skill, SkillDef previewDef = null)
        {
            SkillDef def = previewDef ? previewDef : skill ? (skill.skillDef ? skill.skillDef : skill.baseSkill) : null;
            if (!def) return;
            Type stateType = def.activationState.stateType;
            list.Add(new SkillEvidence
            {
                Slot = slot,
                Name = Chinese(def.skillNameToken),
                Description = Chinese(def.skillDescriptionToken),
                InternalName = def.skillName + " " + def.skillNameToken + " " + (stateType != null ? stateType.FullName : null),
                Cooldown = def.baseRechargeInterval,
                Stock = def.baseMaxStock,
                AttackSpeedRestocks = def.attackSpeedBuffsRestockSpeed,
                RestockMultiplier = def.attackSpeedBuffsRestockSpeed_Multiplier,
                ManualRecharge = def.isCooldownBlockedUntilManuallyReset,
                Source = stateType == null ? "技能没有公开激活状态类型" : stateType.Assembly.GetName().Name + ".dll / " + stateType.FullName,
                CodeParameters = ReadConstants(stateType)
            });
        }

        /// <summary>
        /// Looks only at compile-time constants of number type on the state type and its bases
        /// whose names contain damage, proc or duration. Both a hit and the "none found" text are
        /// cached for the type.
        /// </summary>
        string ReadConstants(Type stateType)
        {
            if (stateType == null) return "未公开";
            string cached;
            if (constantCache.TryGetValue(stateType, out cached)) return cached;
            var found = new List<string>();
            foreach (FieldInfo field in stateType.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy))
            {
                if (!field.IsLiteral) continue;
                if (field.FieldType != typeof(float) && field.FieldType != typeof(double) && field.FieldType != typeof(int)) continue;
                if (field.Name.IndexOf("damage", StringComparison.OrdinalIgnoreCase) >= 0 || field.Name.IndexOf("proc", StringComparison.OrdinalIgnoreCase) >= 0 || field.Name.IndexOf("duration", StringComparison.OrdinalIgnoreCase) >= 0)
                    found.Add(field.Name + "=" + Convert.ToString(field.GetRawConstantValue(), CultureInfo.InvariantCulture));
            }
            // Numbers are formatted with the invariant culture, so the report does not depend on
            // the system locale.
            return constantCache[stateType] = found.Count == 0 ? "未公开可安全读取的伤害/触发常量；不会仅凭描述假定其数值" : string.Join("；", found) + "（候选常量，不代表每次实际命中）";
        }

        /// <summary>
        /// Targets are kept per body, effective style and scale, so changing the route or scale
        /// switches to a separate set of counts.
        /// </summary>
        string CountSection { get { return "配装." + bodyId + "." + style.Value + "." + scale.Value; } }

        string CountKey(string id) { return CountSection + "/" + id; }

        /// <summary>
        /// The first bind uses the plan's count as the default; later calls return the cached entry
        /// even if the plan's count has changed.
        /// </summary>
        ConfigEntry<int> CountEntry(ItemAdvice item)
        {
            string entryKey = CountKey(item.Id);
            ConfigEntry<int> entry;
            if (!customCounts.TryGetValue(entryKey, out entry))
                customCounts[entryKey] = entry = Config.Bind(CountSection, item.Id, item.Count, "目标总数量，0禁用；只补不足，不清空背包");
            return entry;
        }

        /// <summary>
        /// Stored values outside 0 to 100 are clamped when read but left unchanged in config.
        /// </summary>
        int Target(ItemAdvice item) { return Mathf.Clamp(CountEntry(item).Value, 0, 100); }

        /// <summary>
        /// Reads permanent counts only; 0 when the item is absent.
        /// </summary>
        int Have(string id)
        {
            int count;
            return inventory.TryGetValue(id, out count) ? count : 0;
        }

        ItemDef Def(string id)
        {
            ItemDef def;
            return defs.TryGetValue(id, out def) ? def : null;
        }

        /// <summary>
        /// Returns a reason, or null when the item can be given. Unknown items, items not in this
        /// run's pool, and items whose void counterpart is held are blocked.
        /// </summary>
        string Blocked(ItemDef def)
        {
            if (!def) return "当前版本未找到此物品";
            if (Run.instance && !Run.instance.availableItems.Contains(def.itemIndex)) return "本局物品池不可用或未启用";
            string voidItem;
            int voidCount;
            if (BuildLogic.VoidPairs.TryGetValue(def.name, out voidItem) && effectiveInventory.TryGetValue(voidItem, out voidCount) && voidCount > 0) return "已被虚空物品替代";
            return null;
        }

        /// <summary>
        /// Captures everything that would change what ApplyPlan does: body, style, scale, mode,
        /// equipment choice, run, stage, skills, current equipment when replacing, every target and
        /// the inventory. Any change invalidates a pending confirmation.
        /// </summary>
        string Signature
        {
            get
            {
                string head = bodyId + "/" + style.Value + "/" + scale.Value + "/" + mode + "/" + equipmentChoice.Value + "/" + applyEquipment + "/" + (currentBody ? currentBody.GetInstanceID() : 0) + "/" + (Run.instance ? Run.instance.GetInstanceID() : 0) + "/" + lastDetectedSkills + "/" + (Run.instance ? Run.instance.stageClearCount : 0) + "/" + (applyEquipment && currentBody && currentBody.inventory ? currentBody.inventory.currentEquipmentIndex + "@" + currentBody.inventory.activeEquipmentLocation : "");
                IEnumerable<KeyValuePair<string, int>> targets = plan != null ? plan.Items.Select(i => new KeyValuePair<string, int>(i.Id, Target(i))) : new KeyValuePair<string, int>[0];
                return PlanStamp.Create(head, targets, inventory);
            }
        }

        /// <summary>
        /// Choice 0 uses the plan's equipment; 1 to 6 index a fixed name list that matches the
        /// Awake description. The catalog is then searched by name, giving null when nothing
        /// matches.
        /// </summary>
        EquipmentDef SuggestedEquipment()
        {
            if (plan == null) return null;
            string id = equipmentChoice.Value == 0 ? plan.EquipmentId : new[] { "", "Fruit", "CommandMissile", "Blackhole", "GainArmor", "Lightning", "Jetpack" }[equipmentChoice.Value];
            for (int i = 0; i < EquipmentCatalog.equipmentCount; i++)
            {
                EquipmentDef def = EquipmentCatalog.GetEquipmentDef((EquipmentIndex)i);
                if (def && def.name == id) return def;
            }
            return null;
        }

        /// <summary>
        /// Checks preconditions, refreshes, then checks again together with the signature, so a
        /// plan confirmed against old state is never applied.
        /// </summary>
        bool ApplyPlan(string expectedSignature)
        {
            if (!isActiveAndEnabled || mode == 0 || !NetworkServer.active || !Run.instance || !currentBody || !currentBody.inventory || plan == null)
            {
                status = "未应用：需要体验/测试模式、存活角色，以及单人或本机房主权限。";
                return false;
            }
            Refresh();
            if (!isActiveAndEnabled || mode == 0 || !NetworkServer.active || !Run.instance || !currentBody || !currentBody.inventory || plan == null || Signature != expectedSignature)
            {
                confirm = false;
                autoArmed = false;
                status = "配装预览已过期或对局状态已变化，请重新预览确认。";
                return false;
            }
            int given = 0;
            int skipped = 0;
            foreach (ItemAdvice advice in plan.Items)
            {
                ItemDef def = Def(advice.Id);
                if (Blocked(def) != null) { skipped++; continue; }
                // Compares the target with the live permanent count, not the cached inventory, and
                // gives only the shortfall reported by Missing.
                int missing = BuildLogic.Missing(Target(advice), currentBody.inventory.GetItemCountPermanent(def));
                if (missing != 0)
                {
                    currentBody.inventory.GiveItemPermanent(def, missing);
                    given += missing;
                }
            }
            EquipmentDef equipment = SuggestedEquipment();
            bool equipped = false;
            // Equipment is replaced only when the option is on, the item is in this run's pool and
            // it is not already active, and only in the active slot.
            if (applyEquipment && equipment && Run.instance.availableEquipment.Contains(equipment.equipmentIndex) && currentBody.inventory.currentEquipmentIndex != equipment.equipmentIndex)
            {
                EquipmentLocation location = currentBody.inventory.activeEquipmentLocation;
                currentBody.inventory.SetEquipmentIndex(equipment.equipmentIndex, ref location);
                equipped = true;
            }
            status = "已补齐 " + given + " 件物品；跳过 " + skipped + " 项不可用物品。" + (equipped ? "已设置当前槽位主动装备。" : "主动装备未改变。") + "保留原有被动物品。";
            Logger.LogInfo(status);
            confirm = false;
            // Refreshes again so inventory and scores reflect the items just given.
            Refresh();
            return true;
        }

        /// <summary>
        /// Writes a UTF-8 report without a byte-order mark to the config folder, replacing the last
        /// one.
        /// </summary>
        void ExportEvidence()
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("新手流派助手：运行时技能读取报告");
            builder.AppendLine("角色：" + bodyLabel + " / " + bodyId);
            builder.AppendLine("来源：游戏和已加载 Mod 提供的实际 SkillDef；不等于完整反编译技能算法。");
            foreach (SkillEvidence skill in skills)
                builder.AppendLine(skill.Slot + "：" + skill.Name + "\n内部标识：" + skill.InternalName + "\n代码来源：" + skill.Source + "\n候选常量：" + skill.CodeParameters + "\n基础冷却：" + skill.Cooldown + " 秒；基础充能：" + skill.Stock + "\n说明：" + skill.Description + "\n");
            if (plan != null)
            {
                builder.AppendLine("推荐：" + plan.Name + "\n依据：" + plan.Evidence + "\n置信说明：" + plan.Confidence);
                foreach (ItemAdvice item in plan.Items) builder.AppendLine(item.Id + " 目标 " + Target(item) + "：" + item.Reason);
                foreach (string warning in plan.Warnings) builder.AppendLine("注意：" + warning);
                builder.AppendLine("\n成长推荐（有效物品数量，独立于体验补齐数量）：");
                foreach (GrowthPick pick in growthPicks)
                    builder.AppendLine(pick.Id + " 已有=" + pick.Have + " 参考=" + pick.SoftGoal + " 评分=" + pick.Score.ToString("0.##") + " 状态=" + pick.State + "\n原因：" + pick.Reason + "\n下一层：" + pick.Marginal);
            }
            string path = Path.Combine(Paths.ConfigPath, "BeginnerBuilds-skill-report.txt");
            File.WriteAllText(path, builder.ToString(), new UTF8Encoding(false));
            status = "技能与推导报告已保存：" + path;
        }

        string PickName(string id)
        {
            ItemDef def = Def(id);
            return def ? Chinese(def.nameToken) : id;
        }

        GrowthPick Growth(string id)
        {
            return growthPicks.FirstOrDefault(p => p.Id == id);
        }

        /// <summary>
        /// Picks go through recommendationMemory with a key built from body, skills, style, scale,
        /// focus and run instance. Whatever Select keeps is scoped by that key.
        /// </summary>
        GrowthPick BestForTier(int tier)
        {
            return recommendationMemory.Select(tier, growthPicks.Where(p => MatchesTier(p.Id, tier)), bodyId + "/" + lastDetectedSkills + "/" + style.Value + "/" + scale.Value + "/" + growthFocus.Value + "/" + (Run.instance ? Run.instance.GetInstanceID() : 0));
        }

        string TierLabel(string id)
        {
            ItemDef def = Def(id);
            if (!def) return "其他";
            if (def.tier == ItemTier.Tier1) return "白色";
            if (def.tier == ItemTier.Tier2) return "绿色";
            if (def.tier == ItemTier.Tier3) return "红色";
            return "其他";
        }

        /// <summary>
        /// Filter 0 accepts any item, 1 to 3 match white, green and red, and any other value
        /// matches items outside those three tiers. Unknown ids never match a non-zero filter.
        /// </summary>
        bool MatchesTier(string id, int filter)
        {
            if (filter == 0) return true;
            ItemDef def = Def(id);
            if (!def) return false;
            switch (filter)
            {
                case 1: return def.tier == ItemTier.Tier1;
                case 2: return def.tier == ItemTier.Tier2;
                case 3: return def.tier == ItemTier.Tier3;
            }
            return def.tier != ItemTier.Tier1 && def.tier != ItemTier.Tier2 && def.tier != ItemTier.Tier3;
        }

        /// <summary>
        /// Owns the modal canvas: the plugin creates it lazily, Activate and Hide switch it on and
        /// off, Tick rebuilds page content only when marked dirty, and every button callback goes
        /// back through the plugin's deferred queue.
        /// </summary>
        class NativeMenu : IDisposable
        {
            /// <summary>
            /// A separate, initially disabled event system on the modal root; the input lease in
            /// the plugin is acquired against it.
            /// </summary>
            internal readonly EventSystem EventSystem;
            readonly Plugin p;
            readonly GameObject root;
            readonly RectTransform canvasRect;
            readonly RectTransform shell;
            readonly RectTransform body;
            readonly RectTransform sidebar;
            readonly Image shade;
            readonly AdvicePointer pointer;
            readonly TextMeshProUGUI role;
            readonly TextMeshProUGUI summary;
            readonly TextMeshProUGUI statusText;
            TMP_FontAsset nativeFont;
            Material nativeMaterial;
            ScrollRect scroll;
            RectTransform content;
            GameObject confirmation;
            bool shown;
            /// <summary>
            /// Set by Invalidate, button clicks and content changes; Tick clears it only when it
            /// actually rebuilds.
            /// </summary>
            bool dirty = true;
            /// <summary>
            /// Width of the scrolling content; the cards and rows are laid out against it.
            /// </summary>
            float width = 1010f;
            /// <summary>
            /// Running top offset while a page is laid out. Each builder adds the height it used,
            /// and Rebuild sizes the content from the final value.
            /// </summary>
            float y;
            string stamp = "";
            /// <summary>
            /// The page last built, so scroll position is kept only when the same page is rebuilt.
            /// </summary>
            int builtWorkspace = -1;
            static readonly Color Paper = new Color(0.94f, 0.94f, 0.9f);
            static readonly Color Muted = new Color(0.62f, 0.65f, 0.65f);
            static readonly Color Gold = new Color(0.95f, 0.76f, 0.36f);

            /// <summary>
            /// The root is named BeginnerBuilds_NativeModal and parented to the plugin before the
            /// font check. If the constructor throws, TickNativeMenuSafe can find and destroy that
            /// root by name.
            /// </summary>
            internal NativeMenu(Plugin plugin)
            {
                p = plugin;
                root = new GameObject("BeginnerBuilds_NativeModal", typeof(RectTransform));
                root.SetActive(false);
                root.transform.SetParent(p.transform, false);
                canvasRect = (RectTransform)root.transform;
                Canvas canvas = root.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // A very high sorting order keeps the overlay above the game's own canvases.
                canvas.sortingOrder = 32750;
                CanvasScaler scaler = root.AddComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                // Layout coordinates below are written for a 1600×900 reference and scaled evenly
                // between width and height.
                scaler.referenceResolution = new Vector2(1600f, 900f);
                scaler.matchWidthOrHeight = .5f;
                root.AddComponent<GraphicRaycaster>();
                EventSystem = root.AddComponent<EventSystem>();
                EventSystem.enabled = false;
                EventSystem.sendNavigationEvents = false;
                root.AddComponent<ModalMouseInput>();
                FindFont();
                // Text without the game's font would not render properly, so construction stops
                // here and the next F2 tries again.
                if (!nativeFont) throw new InvalidOperationException("游戏字体尚未就绪；已取消界面接管，请稍后再按F2。");
                // Full-screen blocker that takes raycasts, so clicks never reach UI behind the
                // menu.
                shade = Panel("ModalBlocker", canvasRect, 0, 0, 1600, 900, new Color(0, 0, 0, .68f));
                Stretch(shade.rectTransform); shade.raycastTarget = true;
                shell = Box("Menu", canvasRect);
                shell.anchorMin = shell.anchorMax = shell.pivot = new Vector2(.5f, .5f);
                shell.sizeDelta = new Vector2(1280, 760);
                shell.gameObject.AddComponent<Image>().color = new Color(.055f, .065f, .07f, .985f);
                shell.GetComponent<Image>().raycastTarget = true;
                Panel("HeaderRule", shell, 24, 74, 1232, 1, new Color(1, 1, 1, .09f));
                role = Text("Role", shell, 26, 17, 800, 30, 24, Paper);
                summary = Text("Context", shell, 27, 49, 970, 20, 13, Muted);
                // Buttons run their action through Defer, so these run in Update and then mark the
                // menu dirty.
                Button("重新检测", shell, 1058, 24, 100, 34, () => { p.Refresh(); dirty = true; });
                Button("关闭 ×", shell, 1168, 24, 86, 34, () => p.SetOpen(false));
                sidebar = Box("Navigation", shell); Place(sidebar, 24, 94, 174, 590);
                body = Box("Page", shell); Place(body, 222, 94, 1034, 606);
                statusText = Text("Status", shell, 24, 718, 1228, 24, 13, Muted);
                RectTransform pointerRect = Box("VisiblePointer", canvasRect);
                pointerRect.anchorMin = pointerRect.anchorMax = pointerRect.pivot = new Vector2(.5f, .5f);
                pointerRect.sizeDelta = new Vector2(24, 28);
                pointer = pointerRect.gameObject.AddComponent<AdvicePointer>();
                pointer.raycastTarget = false;
            }
            /// <summary>
            /// Prefers a text label from a live HUD, then any loaded text with a font, then
            /// TextMeshPro's default font asset; the material is copied only from a real label.
            /// </summary>
            void FindFont()
            {
                TextMeshProUGUI label = null;
                foreach (HUD hud in HUD.readOnlyInstanceList)
                {
                    if (!hud) continue;
                    label = hud.GetComponentInChildren<HGTextMeshProUGUI>(true);
                    if (label && label.font) break;
                }
                if (!label) label = UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>().FirstOrDefault(t => t.font);
                nativeFont = label ? label.font : TMP_Settings.defaultFontAsset;
                nativeMaterial = label ? label.fontSharedMaterial : null;
            }
            /// <summary>
            /// Every box is anchored and pivoted at its parent's top-left, so Place can treat "top"
            /// as a positive distance downward.
            /// </summary>
            RectTransform Box(string name, Transform parent)
            {
                GameObject go = new GameObject(name, typeof(RectTransform));
                go.transform.SetParent(parent, false);
                RectTransform r = (RectTransform)go.transform;
                r.pivot = new Vector2(0, 1); r.anchorMax = r.anchorMin = new Vector2(0, 1);
                return r;
            }
            void Place(RectTransform r, float x, float top, float w, float h)
            {
                r.anchoredPosition = new Vector2(x, -top); r.sizeDelta = new Vector2(w, h);
            }
            void Stretch(RectTransform r)
            {
                r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one; r.offsetMin = r.offsetMax = Vector2.zero;
            }
            Image Panel(string name, Transform parent, float x, float top, float w, float h, Color color)
            {
                RectTransform r = Box(name, parent); Place(r, x, top, w, h);
                Image image = r.gameObject.AddComponent<Image>();
                image.color = color; image.raycastTarget = false;
                return image;
            }
            /// <summary>
            /// Rich text is off so item and skill text cannot inject markup. The size is fixed and
            /// overflow becomes an ellipsis.
            /// </summary>
            TextMeshProUGUI Text(string name, Transform parent, float x, float top, float w, float h, float size, Color color, string value = "", bool wrap = false)
            {
                RectTransform r = Box(name, parent); Place(r, x, top, w, h);
                TextMeshProUGUI t = r.gameObject.AddComponent<HGTextMeshProUGUI>();
                if (nativeFont) t.font = nativeFont;
                if (nativeMaterial) t.fontSharedMaterial = nativeMaterial;
                t.fontSize = t.fontSizeMin = t.fontSizeMax = size;
                t.enableAutoSizing = false;
                t.enableWordWrapping = wrap; t.richText = false; t.overflowMode = TextOverflowModes.Ellipsis;
                t.alignment = TextAlignmentOptions.MidlineLeft;
                t.color = color; t.raycastTarget = false; t.text = value;
                return t;
            }
            /// <summary>
            /// The label text doubles as the GameObject name, and "selected" only changes colours.
            /// Keyboard navigation is turned off.
            /// </summary>
            Button Button(string label, Transform parent, float x, float top, float w, float h, Action action, bool selected = false)
            {
                Image graphic = Panel(label, parent, x, top, w, h, selected ? new Color(.25f, .23f, .16f) : new Color(.13f, .15f, .16f));
                graphic.raycastTarget = true;
                Button button = graphic.gameObject.AddComponent<Button>();
                button.targetGraphic = graphic;
                ColorBlock colors = button.colors;
                colors.normalColor = Color.white; colors.highlightedColor = new Color(1.3f, 1.3f, 1.2f);
                colors.pressedColor = new Color(.85f, .85f, .8f); colors.selectedColor = colors.highlightedColor;
                button.colors = colors; button.navigation = new Navigation { mode = Navigation.Mode.None };
                Text("Label", graphic.transform, 8, 0, w - 16, h, 15, selected ? Gold : Paper, label).alignment = TextAlignmentOptions.Center;
                // The click only queues work. The action and the dirty mark run in the plugin's
                // Update, after the click event has finished.
                button.onClick.AddListener(() => p.Defer(() => { action(); dirty = true; }));
                return button;
            }
            /// <summary>
            /// The sprite is resolved later by AsyncAdviceIcon, which is given the image and the
            /// "…" label to update.
            /// </summary>
            void Icon(Transform parent, float x, float top, float size, Func<Sprite> resolve)
            {
                Image frame = Panel("IconFrame", parent, x, top, size, size, new Color(1, 1, 1, .035f));
                Image image = Panel("Icon", frame.transform, 3, 3, size - 6, size - 6, Color.white);
                image.preserveAspect = true;
                TextMeshProUGUI label = Text("Loading", frame.transform, 0, 0, size, size, 13, Muted, "…");
                label.alignment = TextAlignmentOptions.Center;
                AsyncAdviceIcon async = frame.gameObject.AddComponent<AsyncAdviceIcon>();
                async.Resolve = resolve; async.Image = image; async.Loading = label;
            }
            /// <summary>
            /// Called while input is owned. With showMenu false (the release grace frame) the root
            /// stays active with a transparent blocker, so clicks are still absorbed while nothing
            /// is visible.
            /// </summary>
            internal void Activate(bool showMenu)
            {
                root.SetActive(true);
                if (!showMenu) CancelConfirmation();
                shown = showMenu;
                shell.gameObject.SetActive(showMenu);
                shade.color = new Color(0, 0, 0, showMenu ? .68f : 0);
                pointer.gameObject.SetActive(showMenu);
            }
            /// <summary>
            /// Returns whether a dialog was actually closed; Update uses this to decide whether Esc
            /// should close the whole menu.
            /// </summary>
            internal bool CancelConfirmation()
            {
                if (!confirmation) return false;
                Destroy(confirmation);
                confirmation = null;
                p.confirm = false;
                return true;
            }
            internal void Hide()
            {
                CancelConfirmation();
                root.SetActive(false);
            }
            internal void Invalidate() { dirty = true; }
            /// <summary>
            /// The custom pointer follows the mouse and the shell rescales every tick even when
            /// hidden. Page content is only refreshed while shown.
            /// </summary>
            internal void Tick()
            {
                Vector2 local;
                RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, Input.mousePosition, null, out local);
                pointer.rectTransform.anchoredPosition = local;
                pointer.transform.SetAsLastSibling();
                float scaleFactor = LayoutRules.FitMenu(canvasRect.rect.width, canvasRect.rect.height, p.interfaceScale.Value);
                shell.localScale = Vector3.one * scaleFactor;
                if (!shown) return;
                // A confirmation dialog is closed as soon as the plugin's state no longer matches
                // the captured signature.
                if (confirmation && (!p.confirm || p.Signature != p.confirmSignature)) { p.status = "配装预览已过期，请重新预览确认。"; CancelConfirmation(); }
                role.text = p.bodyLabel;
                summary.text = p.detection + "  ·  " + (p.plan == null ? "等待分析" : p.plan.Name);
                statusText.text = p.status;
                // Builds a page-specific fingerprint. The loadout page watches style and route
                // support; the home page watches each pick's id, count and score rounded to one
                // decimal, so small score changes do not cause a rebuild.
                string signature = p.workspace + "/" + p.bodyId + "/" + p.lastDetectedSkills + (p.workspace == 1 ? "/" + p.style.Value + "/" + string.Join(";", p.routeOptions.Select(r => r.Style + ":" + r.Support)) : "") + (p.workspace == 0 ? "/" + string.Join(";", p.growthPicks.Select(g => g.Id + ":" + g.Have + ":" + Math.Round(g.Score, 1))) : "");
                if (signature != stamp) { stamp = signature; dirty = true; }
                GameObject selected = EventSystem.currentSelectedGameObject;
                var selectedInput = selected ? selected.GetComponent<TMP_InputField>() : null;
                // Rebuilding while a mouse button is down can destroy the clicked
                // control between press and release. Keep the stable UI until the
                // ordinary click completes, then apply the pending content change.
                if (dirty && !Input.GetMouseButton(0) && (!selectedInput || !selectedInput.isFocused)) { dirty = false; Rebuild(); }
            }
            /// <summary>
            /// Children are deactivated before Destroy, which only runs at the end of the frame, so
            /// old and new content never show together.
            /// </summary>
            void Clear(Transform parent)
            {
                for (int i = parent.childCount - 1; i >= 0; i--)
                {
                    GameObject child = parent.GetChild(i).gameObject;
                    child.SetActive(false);
                    Destroy(child);
                }
            }
            /// <summary>
            /// Rebuilds the sidebar and the current page from scratch, including a new scroll view;
            /// the old scroll offset is reapplied only for the same page.
            /// </summary>
            void Rebuild()
            {
                float restoreScroll = scroll && builtWorkspace == p.workspace ? scroll.verticalNormalizedPosition : 1f;
                builtWorkspace = p.workspace;
                Clear(sidebar); Clear(body);
                string[] pages = { "下一件推荐", "配装与体验", "角色与技能", "显示与操作" };
                for (int i = 0; i < pages.Length; i++)
                {
                    int index = i;
                    // index is copied per iteration so each lambda gets its own page number.
                    Button(pages[i], sidebar, 0, i * 54, 174, 44, () => p.workspace = index, i == p.workspace);
                }
                Text("Help", sidebar, 8, 470, 160, 98, 13, Muted, "F2 / Esc 关闭\nF3 推荐HUD\n更改后自动保留\n关闭菜单时保存", true);
                Image clip = Panel("Scroll", body, 0, 0, 1034, 606, Color.clear);
                clip.raycastTarget = true; clip.gameObject.AddComponent<RectMask2D>();
                scroll = clip.gameObject.AddComponent<ScrollRect>();
                scroll.horizontal = false; scroll.vertical = true;
                scroll.movementType = ScrollRect.MovementType.Clamped;
                scroll.scrollSensitivity = 28;
                content = Box("Content", clip.transform); content.sizeDelta = new Vector2(width, 606);
                scroll.viewport = clip.rectTransform; scroll.content = content;
                y = 0;
                Image rail = Panel("ScrollRail", body, 1022, 0, 8, 606, new Color(1, 1, 1, .035f));
                rail.raycastTarget = true;
                Image grip = Panel("ScrollThumb", rail.transform, 0, 0, 8, 80, new Color(.42f, .45f, .44f));
                grip.raycastTarget = true;
                Scrollbar scrollbar = rail.gameObject.AddComponent<Scrollbar>();
                scrollbar.direction = Scrollbar.Direction.BottomToTop;
                scrollbar.handleRect = grip.rectTransform; scrollbar.targetGraphic = grip;
                scrollbar.navigation = new Navigation { mode = Navigation.Mode.None };
                scroll.verticalScrollbar = scrollbar;
                // Page 1 is Loadout, which also draws Routes; any value of 3 or more shows
                // Settings.
                if (p.workspace == 0) Home(); else if (p.workspace == 1) Loadout(); else if (p.workspace == 2) Skills(); else Settings();
                // Content is at least the viewport height, plus 20 units of bottom padding after
                // the last row.
                content.sizeDelta = new Vector2(width, Mathf.Max(606, y + 20));
                scroll.verticalNormalizedPosition = restoreScroll;
            }
            /// <summary>
            /// The subheading is drawn only when sub is non-empty.
            /// </summary>
            void Heading(string text, string sub = "")
            {
                Text("Heading", content, 0, y, width, 32, 23, Paper, text); y += 38;
                if (sub != "") { Text("Subheading", content, 0, y, width, 42, 14, Muted, sub, true); y += 48; }
            }
            void Home()
            {
                Heading("下一件怎么选", "按当前技能、背包和物品品质分别推荐；软参考量不是硬上限。");
                if (p.beginnerHelp.Value)
                {
                    Text("Beginner", content, 0, y, width, 58, 16, Paper, p.BeginnerSummary(), true);
                    y += 70;
                }
                // Index 0 to 2 hold the white, green and red picks; any may be null.
                GrowthPick[] tier = { p.BestForTier(1), p.BestForTier(2), p.BestForTier(3) };
                for (int t = 0; t < 3; t++)
                {
                    // Three 326-wide cards spaced 338 apart leave a 12-unit gap.
                    float x = t * 338;
                    GrowthPick pick = tier[t];
                    Panel("Card", content, x, y, 326, 146, new Color(.10f, .12f, .13f));
                    if (pick == null) { Text("Empty", content, x + 14, y + 25, 298, 60, 15, Muted, "本品质暂无有依据的建议", true); continue; }
                    ItemDef def = p.Def(pick.Id);
                    Color color = def ? ColorCatalog.GetColor(def.colorIndex) : Paper;
                    Text("Tier", content, x + 14, y + 10, 290, 22, 13, color, p.TierLabel(pick.Id) + "优先");
                    Icon(content, x + 14, y + 42, 58, () => p.ItemIcon(def));
                    Text("Name", content, x + 84, y + 41, 228, 30, 18, Paper, p.PickName(pick.Id));
                    Text("Count", content, x + 84, y + 74, 224, 24, 13, Muted, "已有 " + pick.Have + " / 参考 " + pick.SoftGoal + " · " + pick.Category);
                    string id = pick.Id;
                    Button("查看联动与下一层收益", content, x + 14, y + 108, 298, 28, () => p.selectedGrowth = id);
                }
                y += 162;
                Text("Focus", content, 0, y, 90, 34, 14, Muted, "当前优先");
                string[] focuses = { "均衡成长", "补生存", "补输出", "补机动" };
                for (int f = 0; f < 4; f++)
                {
                    int index = f;
                    Button(focuses[f], content, 100 + f * 132, y, 122, 34, () => { p.growthFocus.Value = index; p.Refresh(); }, p.growthFocus.Value == index);
                }
                y += 50;
                if (p.transition != null)
                {
                    Text("Transition", content, 0, y, 770, 48, 15, Gold, "可考虑转向「" + p.transition.Name + "」：" + p.transition.Reason + "。不会自动切换。", true);
                    Button("查看流派路线", content, 810, y + 5, 190, 34, () => p.workspace = 1);
                    y += 60;
                }
                // Shows the pick the user chose, or else the first non-null tier card.
                GrowthPick detail = p.Growth(p.selectedGrowth) ?? tier.FirstOrDefault(g => g != null);
                if (detail != null)
                {
                    Text("DetailTitle", content, 0, y, width, 28, 19, Gold, p.PickName(detail.Id) + " · 为什么推荐");
                    y += 34;
                    Text("Reason", content, 0, y, width, 90, 15, Paper, AdvicePresentation.StackTip(detail) + " · " + detail.Basis + "\n" + detail.Reason, true);
                    y += 96;
                    Text("Marginal", content, 0, y, width, 88, 14, Muted, detail.Marginal, true);
                    y += 94;
                    string id = detail.Id;
                    // Ignoring feeds into the growth context on the next Refresh; only the last
                    // ignored id can be undone.
                    Button("本局忽略这件", content, 0, y, 160, 32, () => { p.ignoredItems.Add(id); p.lastIgnored = id; p.Refresh(); });
                    if (p.lastIgnored != "") Button("撤销上次忽略", content, 172, y, 160, 32, () => { p.ignoredItems.Remove(p.lastIgnored); p.lastIgnored = ""; p.Refresh(); });
                    y += 48;
                }
                if (p.recentChanges.Count > 0) { Text("Recent", content, 0, y, width, 42, 13, Muted, p.recentChanges.Last(), true); y += 50; }
                Heading("其他成长候选", "");
                // Lists at most 24 actionable picks, in the score order set by Refresh.
                foreach (GrowthPick pick in p.growthPicks.Where(g => g.Actionable).Take(24))
                {
                    ItemDef def = p.Def(pick.Id);
                    Icon(content, 0, y, 42, () => p.ItemIcon(def));
                    Text("Item", content, 56, y, width - 210, 24, 16, Paper, p.PickName(pick.Id) + " · " + pick.Category);
                    Text("ItemHint", content, 56, y + 25, width - 210, 20, 13, Muted, "已有 " + pick.Have + " / 参考 " + pick.SoftGoal + " · " + pick.State);
                    string id = pick.Id;
                    Button("详情", content, width - 80, y + 5, 80, 32, () => p.selectedGrowth = id);
                    y += 60;
                }
            }
            void Skills()
            {
                Heading("当前技能与依据", p.plan?.Confidence ?? "选择角色后自动读取。");
                if (p.plan != null) { Text("Play", content, 0, y, width, 74, 16, Paper, p.plan.Play, true); y += 86; }
                foreach (SkillEvidence skill in p.skills)
                {
                    Text("Skill", content, 0, y, width, 30, 19, Gold, skill.Slot + " · " + skill.Name); y += 34;
                    Text("Stats", content, 0, y, width, 22, 13, Muted, "基础冷却 " + skill.Cooldown.ToString("0.##") + " 秒 · 基础充能 " + skill.Stock); y += 28;
                    Text("Description", content, 0, y, width, 82, 16, Paper, skill.Description, true); y += 90;
                }
                Button("导出技能及成长评分报告", content, 0, y, 250, 36, p.ExportEvidence);
                y += 48;
            }
            /// <summary>
            /// Clicking writes the inverse of the value read at click time, so a change made
            /// elsewhere is not overwritten with an old value.
            /// </summary>
            void Toggle(string title, float x, float top, float w, Func<bool> read, Action<bool> write)
            {
                Text("ToggleLabel", content, x, top, w - 100, 34, 15, Paper, title);
                Button(read() ? "已开启" : "已关闭", content, x + w - 90, top, 90, 32, () => write(!read()), read());
            }
            /// <summary>
            /// Writes happen live as the handle moves, and only the label is updated; config is
            /// saved when the menu closes or a save button is used.
            /// </summary>
            void Slider(string title, float x, float top, float w, float min, float max, Func<float> read, Action<float> write, string format = "0.00")
            {
                TextMeshProUGUI label = Text("SliderLabel", content, x, top, w, 24, 14, Muted, title + "  " + read().ToString(format));
                RectTransform r = Box("Slider", content); Place(r, x, top + 29, w, 28);
                Slider slider = r.gameObject.AddComponent<Slider>();
                slider.navigation = new Navigation { mode = Navigation.Mode.None };
                Panel("Track", r, 0, 12, w, 3, new Color(.2f, .22f, .23f)).raycastTarget = true;
                Image fill = Panel("Fill", r, 0, 12, w, 3, Gold); Image handle = Panel("Handle", r, 0, 6, 12, 16, Paper); handle.raycastTarget = true;
                slider.fillRect = fill.rectTransform; slider.handleRect = handle.rectTransform; slider.targetGraphic = handle;
                slider.minValue = min; slider.maxValue = max; slider.value = read();
                slider.onValueChanged.AddListener(value => { write(value); label.text = title + "  " + value.ToString(format); });
            }
            void Settings()
            {
                Heading("显示与操作", "设置按组排列；滑块可实时调整，关闭菜单时保存。");
                float top = y, w = 480;
                Text("Group", content, 0, top, w, 28, 19, Gold, "界面显示"); Text("Group", content, 530, top, w, 28, 19, Gold, "推荐HUD");
                y = top + 40;
                Toggle("局内推荐HUD", 0, y, w, () => p.showHud.Value, v => p.showHud.Value = v);
                Toggle("主动装备建议", 530, y, w, () => p.hudShowEquipment.Value, v => p.hudShowEquipment.Value = v);
                y += 48;
                Toggle("统率推荐高亮", 0, y, w, () => p.enhanceCommand.Value, v => p.enhanceCommand.Value = v);
                Toggle("增加红装一行", 530, y, w, () => p.hudShowRed.Value, v => p.hudShowRed.Value = v);
                y += 58;
                Slider("菜单大小", 0, y, w, .85f, 1.25f, () => p.interfaceScale.Value, v => p.interfaceScale.Value = v);
                Slider("HUD大小", 530, y, w, .70f, 1.50f, () => p.nativeHudScale.Value, v => p.nativeHudScale.Value = v);
                y += 78;
                Text("NativePicker", content, 0, y, w, 58, 14, Muted, "统率使用原版界面与鼠标\nS 首选 · A 优先 · B 可选 · C 备选", true);
                Slider("背景不透明度", 530, y, w, 0f, .6f, () => p.hudOpacity.Value, v => p.hudOpacity.Value = v);
                y += 78;
                Toggle("自动避让队友与无人机", 0, y, w, () => p.hudAutoDock.Value, v => p.hudAutoDock.Value = v);
                Text("DockHelp", content, 530, y, w, 40, 13, Muted, "自动模式跟随左侧HUD；关闭后使用下方手动位置。", true);
                y += 52;
                Slider("HUD横向位置", 0, y, w, 0f, 1f, () => p.hudX.Value, v => p.hudX.Value = v);
                Slider("HUD纵向位置", 530, y, w, 0f, 1f, () => p.hudY.Value, v => p.hudY.Value = v);
                y += 84;
                Button("保存并预览HUD", content, 0, y, 220, 36, () => { p.Config.Save(); p.SetOpen(false); });
                Button("完全透明", content, 234, y, 150, 36, () => p.hudOpacity.Value = 0f);
                // These values match the defaults bound in Awake.
                Button("恢复HUD默认", content, 530, y, 220, 36, () => { p.hudAutoDock.Value = true; p.hudOpacity.Value = .08f; p.nativeHudScale.Value = 1f; p.hudX.Value = .015f; p.hudY.Value = .21f; p.hudShowEquipment.Value = true; p.showHud.Value = true; });
                y += 56;
                Button("清空本局忽略（" + p.ignoredItems.Count + "）", content, 0, y, 260, 36, () => { p.ignoredItems.Clear(); p.lastIgnored = ""; p.Refresh(); });
                // Disposes the current icon cache and starts a new one; icons already requested
                // belong to the old instance.
                Button("重新加载图标", content, 530, y, 220, 36, () => { p.iconAssets.Dispose(); p.iconAssets = new IconAssets(s => p.Logger.LogWarning(s)); });
                y += 58;
                Text("HelpGroup", content, 0, y, width, 28, 19, Gold, "新手引导与界面恢复"); y += 40;
                Toggle("显示新手简明提示", 0, y, w, () => p.beginnerHelp.Value, v => p.beginnerHelp.Value = v);
                Toggle("统率展开计算细节", 530, y, w, () => p.detailInPicker.Value, v => p.detailInPicker.Value = v);
                y += 52;
                Text("Health", content, 0, y, width, 24, 13, Muted, p.uiHealth); y += 34;
                Button("导出界面与掉落诊断", content, 0, y, 240, 36, p.ExportDiagnostics);
                Button("清理并重建助手界面", content, 530, y, 260, 36, p.RebuildAssistantUi);
                y += 54;
                Text("InputHelp", content, 0, y, width, 76, 14, Muted, "打开助手时会隔离后方菜单和角色输入。Esc只关闭当前助手，不会顺带操作暂停菜单；关闭后恢复此前输入状态。\nHUD默认显示白、绿两条建议和主动装备，红装可以按需开启。", true);
                y += 90;
            }
            /// <summary>
            /// One card per route option; picking one locks it for this body through SelectRoute.
            /// </summary>
            void Routes()
            {
                Text("RouteTitle", content, 0, y, width, 28, 20, Gold, "这个角色的流派路线");
                y += 34;
                Text("RouteState", content, 0, y, 760, 34, 14, Muted, (p.style.Value == 0 ? "按技能自动推荐" : "已固定此角色方向") + " · " + (p.plan?.Name ?? "等待读取") + "；切换只改变建议，保留背包。");
                Button("按技能自动", content, 810, y, 190, 32, () => p.SelectRoute(0), p.style.Value == 0);
                y += 48;
                foreach (RouteOption option in p.routeOptions)
                {
                    RouteOption route = option;
                    Panel("Route", content, 0, y, width, 112, new Color(.10f, .12f, .13f));
                    Text("Name", content, 14, y + 8, 760, 26, 18, Paper, route.Name + (p.plan != null && p.plan.Name == route.Name ? " · 当前" : ""));
                    Text("Condition", content, 14, y + 38, 760, 30, 14, Muted, route.Condition);
                    Text("Support", content, 14, y + 72, 760, 26, 14, Muted, route.Reason);
                    Button(p.style.Value == route.Style ? "已固定" : "选择并记住", content, 810, y + 37, 184, 34, () => p.SelectRoute(route.Style), p.style.Value == route.Style);
                    y += 124;
                }
            }
            /// <summary>
            /// Changing mode, scale, equipment, counts or items disarms test-mode auto top-up, so
            /// it only runs again after a new confirmation.
            /// </summary>
            void Loadout()
            {
                Heading("配装与体验", "正常模式只提供建议；体验与测试操作需要确认，并且只作用于自己。");
                string[] modes = { "正常：只推荐", "体验：确认补齐", "测试：本局自动" };
                for (int i = 0; i < 3; i++) { int index = i; Button(modes[i], content, i * 258, y, 246, 36, () => { p.mode = index; p.autoArmed = false; p.confirm = false; }, p.mode == i); }
                y += 52;
                Routes();
                for (int i = 1; i <= 3; i++) { int index = i; Button(new[] { "起步", "进阶", "成型练习" }[i - 1], content, (i - 1) * 160, y, 150, 32, () => { p.scale.Value = index; p.autoArmed = false; p.Refresh(); }, p.scale.Value == i); }
                y += 48;
                if (p.plan == null) { Text("Empty", content, 0, y, width, 40, 16, Muted, "等待角色读取。"); y += 50; return; }
                EquipmentDef suggested = p.SuggestedEquipment();
                if (suggested) Icon(content, 0, y, 44, () => p.EquipmentIcon(suggested));
                Text("Equip", content, 58, y, width - 60, 44, 16, Paper, "主动装备建议：" + (suggested ? Plugin.Chinese(suggested.nameToken) : "未知"));
                y += 56;
                string[] options = { "自动", "治疗", "导弹", "聚怪", "护甲", "雷电", "飞行" };
                for (int i = 0; i < options.Length; i++) { int index = i; Button(options[i], content, i * 110, y, 100, 30, () => { p.equipmentChoice.Value = index; p.autoArmed = false; }, p.equipmentChoice.Value == i); }
                y += 44;
                Toggle("应用时替换当前主动装备", 0, y, 500, () => p.applyEquipment, v => { p.applyEquipment = v; p.autoArmed = false; });
                y += 48;
                // Mirrors the first check in ApplyPlan, so the button is disabled in normal mode,
                // without a body, or on a client.
                bool canMutate = p.mode != 0 && p.currentBody && Run.instance && NetworkServer.active;
                // In test mode with auto armed, the same button only disarms; otherwise it opens
                // the confirmation dialog.
                var apply = Button(p.mode == 2 && p.autoArmed ? "停止本局自动配置" : "预览并应用配装", content, 0, y, 250, 38, () => { if (p.mode == 2 && p.autoArmed) p.autoArmed = false; else Confirm(); });
                apply.interactable = canMutate;
                Button("保存调配", content, 268, y, 150, 38, p.Config.Save);
                // Writes the plan's default count back into each item's entry for the current
                // section.
                Button("恢复默认数量", content, 436, y, 190, 38, () => { foreach (ItemAdvice item in p.plan.Items) p.CountEntry(item).Value = item.Count; p.autoArmed = false; p.Refresh(); });
                y += 56;
                foreach (ItemAdvice item in p.plan.Items)
                {
                    ItemDef def = p.Def(item.Id);
                    Icon(content, 0, y, 44, () => p.ItemIcon(def));
                    Text("Item", content, 58, y, 650, 24, 16, Paper, p.PickName(item.Id));
                    Text("Count", content, 58, y + 24, 650, 22, 13, Muted, "已有 " + p.Have(item.Id) + " · 目标 " + p.Target(item) + " · " + (p.Blocked(def) ?? "只补不足数量"));
                    // Shift makes the step 5. For example, a target of 3 minus 5 stops at 0, and
                    // 98 plus 5 stops at 100.
                    Button("−", content, 774, y + 6, 42, 32, () => { int step = Input.GetKey(KeyCode.LeftShift) ? 5 : 1; p.CountEntry(item).Value = Mathf.Max(0, p.Target(item) - step); p.autoArmed = false; p.Refresh(); });
                    // Text that is not a number is ignored; valid numbers are clamped to 0 to 100.
                    NumberField(content, 824, y + 5, 70, 34, p.Target(item).ToString(), text => { int value; if (int.TryParse(text, out value)) { p.CountEntry(item).Value = Mathf.Clamp(value, 0, 100); p.autoArmed = false; p.Refresh(); } });
                    Button("+", content, 902, y + 6, 42, 32, () => { int step = Input.GetKey(KeyCode.LeftShift) ? 5 : 1; p.CountEntry(item).Value = Mathf.Min(100, p.Target(item) + step); p.autoArmed = false; p.Refresh(); });
                    y += 60;
                }
                Heading("加入其他物品", "输入中文名或内部名称后回车搜索。");
                // The search field is non-numeric, so its text is kept even after the context
                // changes.
                NumberField(content, 0, y, 700, 38, p.search, value => p.search = value, false);
                y += 50;
                if (!string.IsNullOrWhiteSpace(p.search))
                {
                    // Matches the Chinese name or the internal name without regard to case,
                    // skipping hidden and untiered items, and shows at most 12 results.
                    foreach (ItemDef item in ItemCatalog.allItemDefs.Where(d => d && !d.hidden && d.tier != ItemTier.NoTier && (Plugin.Chinese(d.nameToken).IndexOf(p.search, StringComparison.OrdinalIgnoreCase) >= 0 || d.name.IndexOf(p.search, StringComparison.OrdinalIgnoreCase) >= 0)).Take(12))
                    {
                        ItemDef chosen = item;
                        // Adds the internal name to this section's comma list without duplicates
                        // and sets its target to 1. The next Refresh adds it to the plan at
                        // priority 50.
                        Button("加入 · " + Plugin.Chinese(item.nameToken), content, 0, y, 700, 34, () => { ConfigEntry<string> list = p.Config.Bind(p.CountSection, "自选物品列表", "", "手动加入的物品内部名称，以逗号分隔"); List<string> names = list.Value.Split(',').Where(s => !string.IsNullOrWhiteSpace(s)).ToList(); if (!names.Contains(chosen.name)) names.Add(chosen.name); list.Value = string.Join(",", names); p.CountEntry(new ItemAdvice(chosen.name, 1, 50, "手动加入")).Value = 1; p.autoArmed = false; p.Refresh(); });
                        y += 42;
                    }
                }
            }
            /// <summary>
            /// Numeric fields allow at most three characters; text fields allow 80.
            /// </summary>
            void NumberField(Transform parent, float x, float top, float w, float h, string initial, Action<string> save, bool numeric = true)
            {
                Image image = Panel("Input", parent, x, top, w, h, new Color(.08f, .09f, .10f));
                image.raycastTarget = true;
                TMP_InputField field = image.gameObject.AddComponent<TMP_InputField>();
                TextMeshProUGUI text = Text("Text", image.transform, 8, 0, w - 16, h, 16, Paper, initial);
                field.textComponent = text; field.textViewport = image.rectTransform;
                field.contentType = numeric ? TMP_InputField.ContentType.IntegerNumber : TMP_InputField.ContentType.Standard;
                field.characterLimit = numeric ? 3 : 80;
                field.customCaretColor = true; field.caretColor = Paper; field.selectionColor = new Color(.7f, .55f, .2f, .3f);
                field.text = initial;
                string section = p.EditContext;
                // A numeric edit is saved only if a plan still exists and the edit context matches
                // the one captured at build time. This stops an edit from landing on another
                // body's or route's counts.
                field.onEndEdit.AddListener(value => p.Defer(() => { if (!numeric || p.plan != null && p.EditContext == section) save(value); dirty = true; }));
            }
            /// <summary>
            /// Refreshes first so the signature and totals reflect the latest state. Nothing is
            /// shown when the apply conditions do not hold.
            /// </summary>
            void Confirm()
            {
                if (confirmation) Destroy(confirmation);
                p.Refresh();
                if (p.plan == null || !p.currentBody || !Run.instance || p.mode == 0 || !NetworkServer.active) return;
                p.confirm = true;
                p.confirmSignature = p.Signature;
                Image back = Panel("ConfirmBlocker", shell, 0, 0, 1280, 760, new Color(0, 0, 0, .75f));
                back.raycastTarget = true; confirmation = back.gameObject;
                Image box = Panel("Confirm", back.transform, 360, 245, 560, 250, new Color(.09f, .105f, .11f));
                box.raycastTarget = true;
                // Counts only items that are not blocked. Example: targets 3 and 2 with 1 and 2
                // held give 2 + 0 = 2 items.
                int total = p.plan.Items.Where(i => p.Blocked(p.Def(i.Id)) == null).Sum(i => BuildLogic.Missing(p.Target(i), p.Have(i.Id)));
                Text("Title", box.transform, 22, 18, 516, 32, 22, Paper, "确认修改当前配装");
                Text("Message", box.transform, 22, 62, 516, 100, 16, Paper, "将为自己补充 " + total + " 件物品。\n" + (p.applyEquipment ? "将替换当前槽位主动装备。" : "保留当前主动装备。") + (p.mode == 2 ? "\n同时启用本局角色生成、换关后的自动补齐。" : ""), true);
                // Applies only if the confirmation still matches. In test mode a successful apply
                // arms auto top-up for the current run, body and stage, so Update will not
                // re-apply until one of them changes.
                Button("确认应用", box.transform, 22, 185, 245, 40, () => { if (p.confirm && p.Signature == p.confirmSignature && p.ApplyPlan(p.confirmSignature) && p.mode == 2 && p.currentBody && Run.instance && NetworkServer.active) { p.autoRun = Run.instance; p.autoBody = p.currentBody.GetInstanceID(); p.autoStage = Run.instance.stageClearCount; p.autoArmed = true; } CancelConfirmation(); });
                Button("取消", box.transform, 280, 185, 258, 40, () => CancelConfirmation());
            }
            /// <summary>
            /// Destroying the root removes the whole modal hierarchy, including its event system.
            /// </summary>
            public void Dispose() { if (root) Destroy(root); }
        }
    }
}
