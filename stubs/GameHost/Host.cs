// The host example: does what the loader, the game and the player do around the plugin. It loads the
// plugin as the loader does, builds the game's lobby, run, body, HUD and command cube from world.txt,
// and runs one command a line with frames between them; `screen` prints what would be on screen.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace GameHost {
  /// <summary>The game's own key handling: Esc runs the pause command; game keys act only while the player's maps are on.</summary>
  sealed class GameInput : MonoBehaviour {
    internal Rewired.Player Player;
    internal int Actions;
    void Update() {
      if (Input.GetKeyDown(KeyCode.Escape)) PauseManager.CCTogglePause();
      if (Input.GetKeyDown(KeyCode.Space) && Player.controllers.maps.GetAllMaps().All(m => m.enabled)) Actions++;
    }
  }

  public sealed class Host {
    public const int FramesPerCommand = 30;
    readonly TextWriter output;
    readonly World world;
    readonly LocalUser user;
    readonly GameInput gameInput;
    readonly HashSet<string> artifacts = new HashSet<string>();
    GameObject manager, runObject, hudObject, body;
    Inventory master;
    HUD hud;
    public bool Quit { get; private set; }
    public string GameFolder { get; private set; }

    public Host(string gameFolder, TextWriter output) {
      this.output = output;
      GameFolder = Path.GetFullPath(gameFolder);
      Engine.Reset();
      Addressables.Catalog.Clear();
      LocalUserManager.localUsers.Clear();
      PauseManager.isPaused = false;
      NetworkServer.active = true;
      TMP_Settings.defaultFontAsset = new TMP_FontAsset { name = "DefaultFont" };
      world = new World(Path.Combine(AppContext.BaseDirectory, "world.txt"));
      // The game's event system, the local user with a profile, a network user and input maps.
      var events = new GameObject("MPEventSystem");
      EventSystem.current = events.AddComponent<EventSystem>();
      events.AddComponent<StandaloneInputModule>();
      var player = new Rewired.Player();
      player.controllers.maps.AddMap(new Rewired.ControllerMap { name = "Gameplay" });
      player.controllers.maps.AddMap(new Rewired.ControllerMap { name = "UI" });
      user = new LocalUser { userProfile = new UserProfile(), currentNetworkUser = new GameObject("NetworkUser").AddComponent<NetworkUser>(), inputPlayer = player };
      LocalUserManager.localUsers.Add(user);
      gameInput = new GameObject("GameInput").AddComponent<GameInput>();
      gameInput.Player = player;
      // The loader: config under the game folder, then every [BepInPlugin] type in the plugin assembly.
      Paths.ConfigPath = Path.Combine(GameFolder, "BepInEx", "config");
      Directory.CreateDirectory(Paths.ConfigPath);
      LoadPlugins();
    }

    /// <summary>
    /// Only the one assembly next to the host is loaded, and its plugin types are added in
    /// reflection order. The BepInEx chainloader instead scans the plugins folder, then orders and
    /// filters plugins by their declared dependencies and incompatibilities.
    /// </summary>
    void LoadPlugins() {
      manager = new GameObject("BepInEx_Manager");
      Assembly assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "BeginnerBuilds.dll"));
      foreach (Type type in assembly.GetTypes())
        if (typeof(BaseUnityPlugin).IsAssignableFrom(type) && !type.IsAbstract && type.GetCustomAttribute<BepInPlugin>() != null) manager.AddComponent(type);
    }

    BaseUnityPlugin[] Plugins { get { return manager ? manager.GetComponents<BaseUnityPlugin>() : new BaseUnityPlugin[0]; } }

    public void Frames(int count) { for (int i = 0; i < count; i++) Engine.Frame(); }

    /// <summary>Runs one command, then half a second of frames (or the given count).</summary>
    public void Execute(string line, int frames = FramesPerCommand) {
      line = line.Trim();
      if (line.Length == 0 || line.StartsWith("#")) return;
      string[] a = line.Split(' ');
      string rest = line.Substring(a[0].Length).Trim();
      try { Command(a, rest); }
      catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException || e is InvalidOperationException || e is KeyNotFoundException) { output.WriteLine("! " + line + ": " + e.Message); }
      if (!Quit) Frames(frames);
    }

    void Command(string[] a, string rest) {
      switch (a[0]) {
        case "survivor": { var s = world.Survivors[a[1]]; user.currentNetworkUser.SetSurvivorPreference(s); user.userProfile.SetSurvivorPreference(s); break; }
        case "variant": user.userProfile.SetSkillVariant(BodyCatalog.FindBodyIndex(a[1]), int.Parse(a[2]), uint.Parse(a[3])); break;
        case "run": if (a[1] == "start") StartRun(); else EndRun(); break;
        // A stage advance here only raises the clear count and respawns the same body. The game
        // loads a new scene for each stage.
        case "stage": Need(Run.instance).stageClearCount++; if (body) Spawn(body.name.Replace("(Clone)", "")); break;
        case "spawn": Spawn(a.Length > 1 ? a[1] : Need(user.userProfile.GetSurvivorPreference()).cachedName); break;
        case "die": Despawn(); break;
        case "give": Need(master).GiveItemPermanent(Item(a[1]), Count(a)); break;
        case "temp": Need(master).GiveItemTemp(Item(a[1]), Count(a)); break;
        case "equip": { var location = Need(master).activeEquipmentLocation; master.SetEquipmentIndex(Need(EquipmentCatalog.Find(a[1])).equipmentIndex, ref location); break; }
        case "pool": if (a[2] == "off") Need(Run.instance).availableItems.Remove(Item(a[1]).itemIndex); else Need(Run.instance).availableItems.Add(Item(a[1]).itemIndex); break;
        case "artifact": if (a[2] == "on") artifacts.Add(a[1]); else artifacts.Remove(a[1]); ApplyArtifacts(); break;
        case "drop": PickupDropletController.CreatePickupDroplet(new GenericPickupController.CreatePickupInfo { pickup = new UniquePickup { pickupIndex = PickupCatalog.FindPickupIndex(Item(a[1]).itemIndex) } }); break;
        case "open": Need(UnityEngine.Object.FindObjectsOfType<PickupPickerController>().LastOrDefault()).Open(Need(hud).mainContainer.transform); break;
        case "pick": StandaloneInputModule.QueueClick(Options()[int.Parse(a[1]) - 1].gameObject); break;
        case "close": foreach (var picker in UnityEngine.Object.FindObjectsOfType<PickupPickerController>()) picker.Close(); break;
        case "press": Input.Press(Key(a[1])); break;
        case "hold": Input.Hold(Key(a[1])); break;
        case "release": Input.Release(Key(a[1])); break;
        case "click": { int nth = 1; bool numbered = a.Length > 2 && int.TryParse(a[a.Length - 1], out nth); Click(numbered ? rest.Substring(0, rest.LastIndexOf(' ')) : rest, numbered ? nth : 1); break; }
        case "type": Type(int.Parse(a[1]), rest.Substring(a[1].Length).TrimStart()); break;
        case "slider": SetSlider(rest.Substring(0, rest.LastIndexOf(' ')), float.Parse(a[a.Length - 1], CultureInfo.InvariantCulture)); break;
        case "wait": Frames((int)(float.Parse(a[1], CultureInfo.InvariantCulture) * 60)); break;
        case "scoreboard": Need(hud).scoreboardPanel.SetActive(a[1] == "on"); break;
        case "allies": Allies(int.Parse(a[1])); break;
        case "mouse": Input.mousePosition = new Vector3(float.Parse(a[1], CultureInfo.InvariantCulture), float.Parse(a[2], CultureInfo.InvariantCulture)); break;
        case "resolution": UnityEngine.Screen.SetResolution(int.Parse(a[1]), int.Parse(a[2]), true); break;
        case "host": NetworkServer.active = true; break;
        case "client": NetworkServer.active = false; break;
        case "plugin": foreach (var plugin in Plugins) plugin.enabled = a[1] == "enable"; break;
        case "quit": if (manager) { UnityEngine.Object.Destroy(manager); Frames(1); } Quit = true; break;
        case "screen": output.Write(Screen()); break;
        default: throw new ArgumentException("unknown command");
      }
    }

    static T Need<T>(T value) where T : class { if (value == null || value is UnityEngine.Object o && !o) throw new InvalidOperationException("not available now"); return value; }
    static ItemDef Item(string id) { return Need(ItemCatalog.Find(id)); }
    static int Count(string[] a) { return a.Length > 2 ? int.Parse(a[2]) : 1; }
    static KeyCode Key(string name) { return (KeyCode)Enum.Parse(typeof(KeyCode), name, true); }

    void StartRun() {
      EndRun();
      runObject = new GameObject("Run");
      runObject.AddComponent<Run>().BuildDropLists();
      runObject.AddComponent<RunArtifactManager>();
      // The player's inventory sits on the run object here. In the game it belongs to the player's
      // CharacterMaster, which this host never creates.
      master = runObject.AddComponent<Inventory>();
      ApplyArtifacts();
      BuildHud();
      if (user.userProfile.GetSurvivorPreference()) Spawn(user.userProfile.GetSurvivorPreference().cachedName);
    }

    void EndRun() {
      Despawn();
      if (hudObject) UnityEngine.Object.Destroy(hudObject);
      if (runObject) UnityEngine.Object.Destroy(runObject);
      hud = null; master = null;
    }

    void ApplyArtifacts() {
      if (!RunArtifactManager.instance) return;
      for (int i = 0; i < ArtifactCatalog.artifactCount; i++) { var def = ArtifactCatalog.GetArtifactDef((ArtifactIndex)i); RunArtifactManager.instance.SetArtifactEnabled(def, artifacts.Contains(def.cachedName)); }
    }

    void Spawn(string id) {
      Need(Run.instance);
      Despawn();
      body = world.Body(id, id + "(Clone)", user.userProfile.loadout);
      var character = body.GetComponent<CharacterBody>();
      character.inventory = master;
      body.SetActive(true);
      user.cachedBody = character;
      if (hud) hud.targetBodyObject = body;
    }

    void Despawn() {
      if (body) UnityEngine.Object.Destroy(body);
      body = null;
      user.cachedBody = null;
      if (hud) hud.targetBodyObject = null;
    }

    static RectTransform Rect(string name, Transform parent, Vector2 anchor, Vector2 position, Vector2 size) {
      var r = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
      r.SetParent(parent, false);
      r.anchorMin = r.anchorMax = r.pivot = anchor;
      r.anchoredPosition = position; r.sizeDelta = size;
      return r;
    }

    /// <summary>
    /// A game HUD: currency group top-left (money, lunar and void coins), ally cards under it, health bar
    /// bottom-left, a hidden scoreboard, all in a main container that fills a canvas scaled from 1920x1080.
    /// </summary>
    void BuildHud() {
      // The game instantiates its full HUD prefab. This builds only the parts named above, by
      // hand, so any other HUD element is absent.
      hudObject = new GameObject("HUDSimple(Clone)", typeof(RectTransform));
      hudObject.AddComponent<Canvas>();
      var scaler = hudObject.AddComponent<CanvasScaler>();
      scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; scaler.referenceResolution = new Vector2(1920, 1080); scaler.matchWidthOrHeight = .5f;
      hud = hudObject.AddComponent<HUD>();
      var main = Rect("MainContainer", hudObject.transform, Vector2.zero, Vector2.zero, Vector2.zero);
      main.anchorMax = Vector2.one;
      hud.mainContainer = main.gameObject;
      var top = new Vector2(0, 1);
      var cluster = Rect("UpperLeftCluster", main, top, new Vector2(20, -20), new Vector2(300, 60));
      var money = Rect("MoneyRoot", cluster, top, Vector2.zero, new Vector2(200, 30));
      hud.moneyText = money.gameObject.AddComponent<MoneyText>();
      var label = money.gameObject.AddComponent<HGTextMeshProUGUI>();
      label.font = new TMP_FontAsset { name = "GameFont" };
      label.text = "$0";
      hud.lunarCoinContainer = Rect("LunarCoinRoot", cluster, top, new Vector2(0, -30), new Vector2(110, 24)).gameObject;
      hud.voidCoinContainer = Rect("VoidCoinRoot", cluster, top, new Vector2(120, -30), new Vector2(110, 24)).gameObject;
      hud.allyCardManager = Rect("AllyCardContainer", main, top, new Vector2(20, -90), new Vector2(260, 0)).gameObject.AddComponent<AllyCardManager>();
      hud.healthBar = Rect("HealthBar", main, Vector2.zero, new Vector2(20, 20), new Vector2(500, 40)).gameObject.AddComponent<HealthBar>();
      hud.scoreboardPanel = Rect("ScoreboardPanel", main, top, Vector2.zero, new Vector2(1920, 1080)).gameObject;
      hud.scoreboardPanel.SetActive(false);
      hud.localUserViewer = user;
      hud.targetBodyObject = body;
    }

    void Allies(int count) {
      Transform cards = Need(hud).allyCardManager.transform;
      // Cards are added or removed to match the given count and have no ally behind them. The
      // game's AllyCardManager fills its cards from the player's team members.
      for (int i = cards.childCount; i < count; i++) Rect("AllyCard", cards, new Vector2(0, 1), new Vector2(0, -64 * i), new Vector2(260, 60)).gameObject.AddComponent<AllyCardController>();
      for (int i = cards.childCount - 1; i >= count; i--) { cards.GetChild(i).gameObject.SetActive(false); UnityEngine.Object.Destroy(cards.GetChild(i).gameObject); }
    }

    // ---- what is on screen ----

    /// <summary>Active canvases' controls and texts, in hierarchy order.</summary>
    static IEnumerable<Component> Elements() {
      var found = new List<Component>();
      foreach (GameObject root in Engine.Objects.Where(o => o.activeInHierarchy && o.GetComponent<Canvas>() && !(o.transform.parent is RectTransform))) Walk(root, found);
      return found;
    }
    static void Walk(GameObject g, List<Component> found) {
      if (!g.activeInHierarchy) return;
      Component control = (Component)g.GetComponent<Button>() ?? (Component)g.GetComponent<Slider>() ?? g.GetComponent<TMP_InputField>();
      if (control) { found.Add(control); return; }
      var text = g.GetComponent<TMP_Text>();
      if (text && text.enabled) found.Add(text);
      var image = g.GetComponent<Image>();
      if (image && image.enabled && image.sprite) found.Add(image);
      for (int i = 0; i < g.transform.childCount; i++) Walk(g.transform.GetChild(i).gameObject, found);
    }
    static string Label(Component control) { var t = control.GetComponentInChildren<TMP_Text>(); return t ? t.text : ""; }

    static MPButton[] Options() {
      var panel = Need(UnityEngine.Object.FindObjectsOfType<PickupPickerPanel>().LastOrDefault());
      return panel.GetComponentsInChildren<MPButton>();
    }

    void Click(string label, int nth) {
      var matches = Elements().OfType<Button>().Where(b => Label(b) == label).ToList();
      if (matches.Count == 0) matches = Elements().OfType<Button>().Where(b => Label(b).StartsWith(label, StringComparison.Ordinal)).ToList();
      if (matches.Count < nth) throw new ArgumentException("no control labelled " + label);
      StandaloneInputModule.QueueClick(matches[nth - 1].gameObject);
    }

    void Type(int nth, string text) {
      var fields = Elements().OfType<TMP_InputField>().ToList();
      // A negative number counts from the last field.
      int index = nth < 0 ? fields.Count + nth : nth - 1;
      if (index < 0 || index >= fields.Count) throw new ArgumentException("no input field " + nth);
      StandaloneInputModule.QueueClick(fields[index].gameObject);
      Frames(1);
      StandaloneInputModule.QueueTyping((text.Length == 0 ? "\b" : text) + "\n");
    }

    void SetSlider(string label, float value) {
      var list = Elements().ToList();
      int at = list.FindIndex(e => e is TMP_Text t && t.text.StartsWith(label + "  ", StringComparison.Ordinal));
      var slider = at < 0 ? null : list.Skip(at).OfType<Slider>().FirstOrDefault();
      Need(slider).value = value;
    }

    static string Format(float value) { return value.ToString("0.##", CultureInfo.InvariantCulture); }

    public string Screen() {
      var s = new StringBuilder();
      var maps = user.inputPlayer.controllers.maps.GetAllMaps().ToList();
      s.AppendLine("== frame " + Time.frameCount + " · " + UnityEngine.Screen.width + "x" + UnityEngine.Screen.height + " · paused=" + PauseManager.isPaused + " · cursor=" + Cursor.lockState + (Cursor.visible ? "/visible" : "/hidden")
        + " · events=" + (EventSystem.current ? EventSystem.current.name : "none") + " · enabled event systems " + UnityEngine.Object.FindObjectsOfType<EventSystem>().Count(e => e.enabled) + " · maps " + string.Join(",", maps.Select(m => m.name + "=" + (m.enabled ? "on" : "off"))) + " · player actions " + gameInput.Actions);
      s.AppendLine("   survivor=" + (user.userProfile.GetSurvivorPreference() ? user.userProfile.GetSurvivorPreference().cachedName : "-") + " · run=" + (Run.instance ? "stage " + (Run.instance.stageClearCount + 1) : "none") + " · body=" + (user.cachedBody ? user.cachedBody.name : "none") + " · host=" + NetworkServer.active + " · plugin=" + string.Join(",", Plugins.Select(p => p.enabled ? "enabled" : "disabled")));
      foreach (GameObject dock in Engine.Objects.Where(o => o.name == "BeginnerBuilds_AdviceHUD" && o.transform.parent.gameObject.activeInHierarchy)) {
        var r = (RectTransform)dock.transform;
        var corners = new Vector3[4];
        r.GetWorldCorners(corners);
        s.AppendLine("   dock: " + (dock.activeSelf ? "top-left at (" + Format(corners[1].x) + ", " + Format(UnityEngine.Screen.height - corners[1].y) + ") px, scale " + Format(r.localScale.x) + ", opacity " + Format(dock.GetComponent<Image>().color.a) : "hidden"));
      }
      foreach (GameObject menu in Engine.Objects.Where(o => o.name == "Menu" && o.activeInHierarchy && o.transform.parent.name == "BeginnerBuilds_NativeModal"))
        s.AppendLine("   menu: scale " + Format(menu.transform.localScale.x) + " of canvas " + Format(((RectTransform)menu.transform.parent).rect.width) + "x" + Format(((RectTransform)menu.transform.parent).rect.height));
      foreach (Graphic pointer in UnityEngine.Object.FindObjectsOfType<Graphic>().Where(g => g.name == "VisiblePointer"))
        s.AppendLine("   pointer: " + pointer.Mesh.currentVertCount + " vertices at " + pointer.rectTransform.anchoredPosition);
      foreach (Component e in Elements()) {
        if (e is Button b) s.AppendLine("   [" + Label(b) + "]" + (b.interactable ? "" : " (disabled)") + (Selected(b) ? " (selected)" : "") + Badge(b));
        else if (e is Slider slider) s.AppendLine("   <slider " + Format(slider.value) + " of " + Format(slider.minValue) + ".." + Format(slider.maxValue) + ">");
        else if (e is TMP_InputField field) s.AppendLine("   {" + field.text + "}" + (field.isFocused ? " editing" : ""));
        else if (e is Image image) s.AppendLine("   (icon " + image.sprite.name + ")");
        else if (e is TMP_Text text && text.text.Length > 0 && !text.name.StartsWith("Level")) s.AppendLine("   " + text.text.Replace("\n", " / "));
      }
      return s.ToString();
    }

    /// <summary>A selected menu button is drawn with a gold label.</summary>
    static bool Selected(Button button) { var t = button.GetComponentInChildren<TMP_Text>(); return t && t.color.r > .9f && t.color.b < .5f; }

    static string Badge(Button button) {
      var mark = button.GetComponentsInChildren<TMP_Text>().FirstOrDefault(t => t.name == "Level");
      var tooltip = button.GetComponent<TooltipProvider>();
      string badge = mark ? " badge=" + mark.text + " border=" + button.GetComponentsInChildren<Image>().First(i => i.name == "PriorityBorder").color : "";
      string tip = tooltip && tooltip.enabled ? " tooltip=" + Language.GetString(tooltip.titleToken ?? "") + " :: " + (string.IsNullOrEmpty(tooltip.overrideBodyText) ? Language.GetString(tooltip.bodyToken ?? "") : tooltip.overrideBodyText).Replace("\n", " / ") : "";
      return badge + tip;
    }
  }
}
