/*
 * Runs the plugin end to end inside a scripted host world and checks its log, the screen text the
 * host draws, the files it writes and its Harmony patches. Game gives a test a fresh temporary
 * folder, an optional pre-written config file and a console redirected into Log, then builds a
 * GameHost.Host over that folder. Run feeds the host command lines in order, and Screen reads what
 * it currently shows. Each test is a script of host commands followed by assertions on the
 * resulting text, so the expected strings are the plugin's own output. Dispose quits the host if
 * the test has not, puts the console back and deletes the folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Xunit;

namespace BeginnerBuilds.Tests {
  /// <summary>A fresh host world in its own game folder, with the console captured for the plugin's log.</summary>
  public sealed class Game : IDisposable {
    /// <summary>
    /// Captured by the field initializer, before the constructor calls SetOut, so Dispose can
    /// restore the console that was in place when the game was built.
    /// </summary>
    readonly TextWriter console = Console.Out;
    public readonly StringWriter Log = new StringWriter();
    public readonly string Folder;
    public GameHost.Host Host;
    /// <summary>
    /// The config text is written before the host starts so the plugin reads it on load, and the
    /// console is redirected before the host is built so every log line written through Console
    /// lands in Log.
    /// </summary>
    public Game(string config = null) {
      // A GUID in the folder name keeps each game's files apart from those of any other game.
      Folder = Path.Combine(Path.GetTempPath(), "bb-" + Guid.NewGuid().ToString("N"));
      if (config != null) { Directory.CreateDirectory(ConfigDir); System.IO.File.WriteAllText(ConfigFile, config); }
      Console.SetOut(Log);
      Host = new GameHost.Host(Folder, Log);
    }
    public string ConfigDir { get { return Path.Combine(Folder, "BepInEx", "config"); } }
    /// <summary>
    /// The file name is the plugin GUID that Owned looks for, plus .cfg, as the stub
    /// BaseUnityPlugin names its config file.
    /// </summary>
    public string ConfigFile { get { return Path.Combine(ConfigDir, "local.beginnerbuilds.assistant.cfg"); } }
    public string File(string name) { return System.IO.File.ReadAllText(Path.Combine(ConfigDir, name)); }
    /// <summary>
    /// Returns the game itself so a test can chain commands and then read Screen or Log.
    /// </summary>
    public Game Run(params string[] lines) { foreach (string line in lines) Host.Execute(line); return this; }
    public string Screen { get { return Host.Screen(); } }
    /// <summary>
    /// Quits the running host and builds a new one on the same folder and the same Log, so files
    /// saved by the first load are read back by the second.
    /// </summary>
    public void Restart() { Host.Execute("quit"); Host = new GameHost.Host(Folder, Log); }
    public void Dispose() {
      // Skipped when the test has already quit, as J1 and J13 do.
      if (!Host.Quit) Host.Execute("quit");
      Console.SetOut(console);
      // A folder that cannot be deleted is left behind instead of failing the test; only
      // IOException is caught.
      try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
  }

  public class JobTests {
    /// <summary>
    /// Searches public and non-public, instance and static members, since patched targets such as
    /// HUD.Awake are private.
    /// </summary>
    static MethodInfo Patched(Type type, string name) { return type.GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic); }
    /// <summary>
    /// GetPatchInfo gives null for a method with no patches, so an unpatched method counts as not
    /// owned.
    /// </summary>
    static bool Owned(MethodInfo method) { var info = Harmony.GetPatchInfo(method); return info != null && info.Owners.Contains("local.beginnerbuilds.assistant"); }

    [Fact]
    public void J1_LoadBindsClampsPatchesAndLogs() {
      using (var game = new Game("[推荐]\n主动装备选择 = 9\n\n[原生HUD]\n独立缩放 = 7\n")) {
        // The logger pads the level to seven characters, so "Info" appears as "Info   " before the
        // colon.
        Assert.Contains("[Info   : 新手流派助手] 新手流派助手 0.6.3 已加载", game.Log.ToString());
        Assert.True(Owned(Patched(typeof(RoR2.UI.HUD), "Awake")));
        Assert.True(Owned(Patched(typeof(RoR2.PauseManager), "CCTogglePause")));
        Assert.True(Owned(Patched(typeof(RoR2.PickupDropletController), "CreateCommandCube")));
        // The file is read after quit, so anything the plugin saves while shutting down is
        // included.
        game.Run("quit");
        string config = System.IO.File.ReadAllText(game.ConfigFile);
        // The values 9 and 7 written before load come back as 6 and 1.5, so loading brings both
        // into range, and a key absent from the file is added with its default F2.
        Assert.Contains("主动装备选择 = 6", config);
        Assert.Contains("独立缩放 = 1.5", config);
        Assert.Contains("快捷键 = F2", config);
      }
    }

    [Fact]
    public void J2_RunDetectionFollowsBodyAndInventory() {
      using (var game = new Game()) {
        game.Run("survivor CommandoBody", "run start");
        Assert.Contains("下一件推荐 · 突击兵", game.Screen);
        Assert.Contains("导弹齐射", game.Screen);
        game.Run("give Hoof 2", "temp Hoof 3", "press F2");
        Assert.Contains("疾行蹄 +2 → 已重算下一件推荐", game.Screen);
        // Two permanent and three temporary copies show as 5 owned, so the count adds both kinds.
        Assert.Contains("已有 5 / 参考 2", game.Screen);
        // Spawning another body mid-run, without a new run start, makes the header name the new
        // body.
        game.Run("press F2", "spawn MercBody");
        Assert.Contains("下一件推荐 · 雇佣兵", game.Screen);
        Assert.Contains("临时护甲", game.Screen);
      }
    }

    [Fact]
    public void J3_LobbyPreviewReadsTheLoadoutVariant() {
      using (var game = new Game()) {
        game.Run("survivor EngiBody", "press F2");
        Assert.Contains("大厅自动预览 · 工程师 · 4项技能  ·  固定炮台", game.Screen);
        // Changing the lobby loadout variant changes the direction named in the preview without
        // starting a run.
        game.Run("variant EngiBody 3 1");
        Assert.Contains("大厅自动预览 · 工程师 · 4项技能  ·  稳健生存", game.Screen);
      }
    }

    [Fact]
    public void J4_DockPlacesItselfAndHides() {
      using (var game = new Game()) {
        game.Run("survivor EngiBody", "run start");
        Assert.Contains("dock: top-left at (20, 184.8) px, scale 1, opacity 0.08", game.Screen);
        game.Run("allies 3");
        // Each later assertion checks only part of the dock line: the position after the ally
        // count changes, then hidden for a very short screen, an open scoreboard, or F3.
        Assert.Contains("dock: top-left at (20, 290) px", game.Screen);
        game.Run("allies 9");
        Assert.Contains("dock: top-left at (297.6, 184.8) px", game.Screen);
        game.Run("resolution 1920 50");
        Assert.Contains("dock: hidden", game.Screen);
        game.Run("resolution 1920 1080", "allies 0", "scoreboard on");
        Assert.Contains("dock: hidden", game.Screen);
        game.Run("scoreboard off", "press F3");
        Assert.Contains("dock: hidden", game.Screen);
        // The second F3 shows the dock again; the settings clicks and sliders then set the
        // horizontal position and opacity that the next dock line reports as x 784 and opacity
        // 0.3.
        game.Run("press F3", "press F2", "click 显示与操作", "click 已开启 4", "slider HUD横向位置 0.5", "slider 背景不透明度 0.3", "press F2");
        Assert.Contains("dock: top-left at (784, 186.48) px, scale 1, opacity 0.3", game.Screen);
        game.Run("press F2", "resolution 800 1000");
        Assert.Contains("menu: scale 0.81", game.Screen);
      }
    }

    [Fact]
    public void J5_NextPickPageFocusAndIgnore() {
      using (var game = new Game()) {
        game.Run("survivor CommandoBody", "run start", "press F2", "click 补机动");
        Assert.Contains("[补机动] (selected)", game.Screen);
        Assert.Contains("疾行蹄 · 为什么推荐", game.Screen);
        // Ignoring the item removes its card and offers an undo, and the undo brings the card
        // back.
        game.Run("click 本局忽略这件");
        Assert.DoesNotContain("疾行蹄 · 为什么推荐", game.Screen);
        Assert.Contains("[撤销上次忽略]", game.Screen);
        game.Run("click 撤销上次忽略");
        Assert.Contains("疾行蹄 · 为什么推荐", game.Screen);
        game.Run("click 详情 2");
        Assert.Contains("[查看联动与下一层收益]", game.Screen);
      }
    }

    [Fact]
    public void J6_LoadoutGivesOnlyTheMissingItems() {
      using (var game = new Game()) {
        game.Run("survivor EngiBody", "run start", "give Hoof 1", "press F2", "click 配装与体验");
        // The apply button stays disabled until the confirm button is clicked on the next line.
        Assert.Contains("[预览并应用配装] (disabled)", game.Screen);
        game.Run("click 体验：确认补齐", "click 预览并应用配装");
        // With one Hoof already given, the confirmation counts 11 items to add, so only the
        // missing items are given.
        Assert.Contains("将为自己补充 11 件物品。", game.Screen);
        game.Run("click 确认应用");
        Assert.Contains("已补齐 11 件物品", game.Log.ToString());
        // Typing 500 into the first target field leaves the target at 100, so typed targets are
        // capped there; a shift-click on − then lowers it by 5, from 100 to 95.
        game.Run("type 1 500");
        Assert.Contains("已有 2 · 目标 100", game.Screen);
        game.Run("type 1", "hold LeftShift", "click − 1", "release LeftShift");
        Assert.Contains("已有 2 · 目标 95", game.Screen);
        game.Run("type -1 幸运", "click 加入 · 幸运草");
        // The item name and its counts sit on two screen lines; replacing the line break and
        // indent with " / " lets one Contains match both.
        Assert.Contains("幸运草 / 已有 0 · 目标 1", game.Screen.Replace("\n   ", " / "));
        game.Run("click 选择并记住 2", "click 测试：本局自动", "click 预览并应用配装", "click 确认应用");
        Assert.Contains("已补齐 3 件物品", game.Log.ToString());
        // With the per-run auto option on, the next stage applies the loadout again and finds
        // nothing missing.
        game.Run("stage");
        Assert.Contains("已补齐 0 件物品", game.Log.ToString());
        Assert.Contains("[停止本局自动配置]", game.Screen);
        Assert.Contains("自选物品列表 = Clover", System.IO.File.ReadAllText(game.ConfigFile));
        // After a restart on the same folder the chosen direction is still fixed, read back from
        // the saved config.
        game.Restart();
        game.Run("survivor EngiBody", "run start", "press F2", "click 配装与体验");
        Assert.Contains("已固定此角色方向 · 稳健生存", game.Screen);
      }
    }

    [Fact]
    public void J7_SkillPageAndReport() {
      using (var game = new Game()) {
        game.Run("survivor MageBody", "run start", "press F2", "click 角色与技能");
        Assert.Contains("次要技能 · 电浆炸弹", game.Screen);
        Assert.Contains("基础冷却 5 秒 · 基础充能 1", game.Screen);
        game.Run("click 导出技能及成长评分报告");
        // Reports are written into the config folder, where File reads them by name.
        string report = game.File("BeginnerBuilds-skill-report.txt");
        Assert.Contains("候选常量：damageCoefficient=6；procCoefficient=1；chargeDuration=1.5；baseDuration=0.5", report);
        Assert.Contains("推荐：单次爆发", report);
      }
    }

    [Fact]
    public void J8_SettingsPageTogglesAndExports() {
      using (var game = new Game()) {
        game.Run("survivor CommandoBody", "run start", "press F2", "click 显示与操作", "click 已关闭 1", "click 完全透明", "click 导出界面与掉落诊断");
        Assert.Contains("HUD布局：", game.File("BeginnerBuilds-diagnostics.txt"));
        game.Run("click 清理并重建助手界面");
        // The line break after 0 keeps a longer value such as 0.08 or 0.3 from matching as a
        // prefix.
        Assert.Contains("opacity 0\n", game.Screen);
        Assert.Contains("复活护符", game.Screen);
        game.Run("press F2");
        Assert.Contains("已清理并重建助手界面", game.Screen);
      }
    }

    [Fact]
    public void J9_MenuIsolatesInputAndEscClosesInOrder() {
      using (var game = new Game()) {
        game.Run("survivor CommandoBody", "run start", "press Space", "mouse 960 540", "press F2", "press Space");
        // Space pressed while the menu is open must not reach the game; the status line shows both
        // input maps off and the menu's own event system in use.
        Assert.Contains("pointer: 8 vertices at (0.00, 0.00)", game.Screen);
        Assert.Contains("cursor=None/hidden · events=BeginnerBuilds_NativeModal · enabled event systems 1 · maps Gameplay=off,UI=off · player actions 1", game.Screen);
        // The first Escape closes only the confirmation dialog and leaves the page open; the
        // second closes the menu and restores cursor, event system and maps.
        game.Run("click 配装与体验", "click 体验：确认补齐", "click 预览并应用配装", "press Escape");
        Assert.DoesNotContain("确认修改当前配装", game.Screen);
        Assert.Contains("配装与体验", game.Screen);
        game.Run("press Escape", "press Space");
        Assert.Contains("paused=False · cursor=Locked/hidden · events=MPEventSystem · enabled event systems 1 · maps Gameplay=on,UI=on · player actions 2", game.Screen);
        // With the command picker open, F2 shows no menu close button and the picker keeps its
        // badge.
        game.Run("press F2", "artifact Command on", "drop Syringe", "open");
        Assert.DoesNotContain("[关闭 ×]", game.Screen);
        game.Run("press F2");
        Assert.DoesNotContain("[关闭 ×]", game.Screen);
        Assert.Contains("badge=S", game.Screen);
      }
    }

    [Fact]
    public void J9_MenuFailureReleasesInput() {
      using (var game = new Game()) {
        // Without a default font the menu fails to build; the test checks that the failure is
        // logged and the input maps are turned back on.
        TMPro.TMP_Settings.defaultFontAsset = null;
        game.Run("survivor CommandoBody", "press F2");
        Assert.Contains("F2异常恢复：InvalidOperationException", game.Log.ToString());
        Assert.Contains("maps Gameplay=on,UI=on", game.Screen);
      }
    }

    [Fact]
    public void J10_PickerMarksRankAndRestore() {
      using (var game = new Game()) {
        game.Run("survivor CommandoBody", "artifact Command on", "run start", "pool Crowbar off", "drop Syringe", "open");
        // Only picker option lines carry "tooltip=", so options holds one line per option.
        string[] options = game.Screen.Split('\n').Where(l => l.Contains("tooltip=")).ToArray();
        // Exactly one option has the S badge, and the option disabled by "pool Crowbar off" gets
        // none.
        Assert.Single(options, l => l.Contains("badge=S"));
        Assert.DoesNotContain("badge", options.Single(l => l.Contains("[Door Crowbar] (disabled)")));
        Assert.Contains("流派推荐 · S 首选", options.Single(l => l.Contains("badge=S")));
        game.Run("close", "press F2", "click 显示与操作", "click 已关闭 2", "press F2", "drop Syringe", "open");
        Assert.Contains("等级是本次相对优先级", game.Screen);
        Assert.Contains("已建模部分的组合倍率", game.Screen);
        // After "pick 2" no badge remains on screen.
        game.Run("pick 2");
        Assert.DoesNotContain("badge", game.Screen);
        game.Run("press F2", "click 显示与操作", "click 已开启 3", "press F2", "drop Syringe", "open");
        Assert.DoesNotContain("badge", game.Screen);
        // With the third toggle on, no badge is drawn and the line break right after the body
        // token shows nothing is appended to the tooltip.
        Assert.Contains("tooltip=Rapid Syringe :: ITEM_SYRINGE_DESC\n", game.Screen);
      }
    }

    [Fact]
    public void J11_DropsAreCountedOnTheHostOnly() {
      using (var game = new Game()) {
        // Syringe is dropped twice, but the second drop happens after "client", and the report
        // counts one Tier1 droplet, so drops made in the client role are not counted.
        game.Run("survivor CommandoBody", "run start", "drop Syringe", "artifact Command on", "drop Missile", "client", "drop Syringe", "host", "press F2", "click 显示与操作", "click 导出界面与掉落诊断");
        string report = game.File("BeginnerBuilds-diagnostics.txt");
        Assert.Contains("掉落球 / Tier1 = 1", report);
        Assert.Contains("掉落球 / Tier2 = 1", report);
        Assert.Contains("统率方块 / Tier2 = 1", report);
        Assert.Contains("已启用神器：统率 / Command", report);
        Assert.Contains("当前可用池数量：白=19，绿=12，红=6", report);
        // A new run start resets the counts to zero.
        game.Run("run start", "click 导出界面与掉落诊断");
        Assert.Contains("掉落球 / Tier2 = 0", game.File("BeginnerBuilds-diagnostics.txt"));
      }
    }

    [Fact]
    public void J12_IconsLoadAsynchronously() {
      using (var game = new Game()) {
        game.Run("survivor EngiBody");
        // Execute gets 1 as a second argument, unlike Run, and the screen still shows the ellipsis
        // where the icon goes until Host.Frames(20) has run.
        game.Host.Execute("run start", 1);
        Assert.Contains("回春果\n   主动装备 · 流派备选\n   …", game.Screen);
        game.Host.Frames(20);
        Assert.Contains("(icon icons/fruit)", game.Screen);
        game.Run("spawn CommandoBody");
        Assert.Contains("轻羽\n   机动 · 先拿1件\n   ?", game.Screen);
        game.Run("press F2", "click 显示与操作", "click 重新加载图标", "press F2");
        // Split yields one more piece than there are matches, so the failure message appears
        // exactly twice: it is logged again after the reload click.
        Assert.Equal(2, game.Log.ToString().Split("图标资源未能加载：Feather").Length - 1);
      }
    }

    [Fact]
    public void J13_ShutdownRestoresAndSaves() {
      using (var game = new Game()) {
        // Disabling the plugin takes the badges off the open picker, and enabling it again puts
        // them back.
        game.Run("survivor CommandoBody", "artifact Command on", "run start", "press F3", "drop Syringe", "open", "plugin disable");
        Assert.DoesNotContain("badge", game.Screen);
        Assert.Contains("plugin=disabled", game.Screen);
        game.Run("plugin enable");
        Assert.Contains("badge=S", game.Screen);
        game.Run("quit");
        // The value toggled by F3 during the run is in the file saved on quit.
        Assert.Contains("精简推荐条 = false", System.IO.File.ReadAllText(game.ConfigFile));
        Assert.False(Owned(Patched(typeof(RoR2.UI.HUD), "Awake")));
        // A null value means no handler is left on onBodyStartGlobal after shutdown.
        Assert.Null(typeof(RoR2.CharacterBody).GetField("onBodyStartGlobal", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null));
      }
    }
  }
}
