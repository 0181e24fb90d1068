// Stand-in for the mod loader (BepInEx, BepInEx.Configuration, BepInEx.Logging): a plugin base class
// with a config file at Paths.ConfigPath/<GUID>.cfg and a logger that writes to the console; the one
// member of the loader's Harmony fork that the plugin calls (HarmonyLib.UnpatchSelf); and the input
// library's player maps (Rewired).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace BepInEx {
  using BepInEx.Configuration;
  using BepInEx.Logging;

  [AttributeUsage(AttributeTargets.Class)]
  public sealed class BepInPlugin : Attribute {
    public string GUID { get; private set; }
    public string Name { get; private set; }
    /// <summary>
    /// The Version argument is dropped; BepInEx's BepInPlugin parses it into a Version property,
    /// which this stub does not have.
    /// </summary>
    public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
  }

  /// <summary>
  /// ConfigPath can be set here and starts as a relative path; in BepInEx it cannot be set by
  /// plugins and the loader fills it in from the game's folder.
  /// </summary>
  public static class Paths { public static string ConfigPath { get; set; } = "BepInEx/config"; }

  public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour {
    protected BaseUnityPlugin() {
      var info = GetType().GetCustomAttribute<BepInPlugin>();
      Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
      Logger = new ManualLogSource(info.Name);
    }
    public ConfigFile Config { get; private set; }
    protected ManualLogSource Logger { get; private set; }
  }
}

namespace BepInEx.Logging {
  public sealed class ManualLogSource {
    readonly string source;
    public ManualLogSource(string source) { this.source = source; }
    void Log(string level, object data) { Console.WriteLine("[" + level.PadRight(7) + ": " + source + "] " + data); }
    public void LogInfo(object data) { Log("Info", data); }
    public void LogWarning(object data) { Log("Warning", data); }
    public void LogError(object data) { Log("Error", data); }
  }
}

namespace BepInEx.Configuration {
  public abstract class ConfigEntryBase {
    internal string Section, Key, Description;
    internal Type SettingType;
    internal object DefaultValue;
    internal abstract string Serialized { get; }
  }
  public sealed class ConfigEntry<T> : ConfigEntryBase {
    readonly ConfigFile file;
    T value;
    internal ConfigEntry(ConfigFile file, T value) { this.file = file; this.value = value; }
    /// <summary>
    /// Every set saves, even an equal value; BepInEx's ConfigEntry&lt;T&gt; returns early on an
    /// equal value and raises SettingChanged, an event this stub lacks.
    /// </summary>
    public T Value { get { return value; } set { this.value = value; file.Changed(); } }
    internal override string Serialized { get { return ConfigFile.Write(value); } }
  }

  /// <summary>A plain text file of [section] blocks with "## description" and "key = value" lines.</summary>
  public sealed class ConfigFile {
    readonly string path;
    readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
    // Values read from the file that no Bind has claimed yet; they are written back on Save.
    readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();
    public bool SaveOnConfigSet { get; set; } = true;
    public ConfigFile(string path, bool saveOnInit) {
      this.path = path;
      string section = "";
      if (File.Exists(path))
        foreach (string raw in File.ReadAllLines(path)) {
          string line = raw.Trim();
          if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
          else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("=")) {
            int at = line.IndexOf('=');
            stored[(section, line.Substring(0, at).Trim())] = line.Substring(at + 1).Trim();
          }
        }
      if (saveOnInit) Save();
    }
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) {
      var existing = entries.FirstOrDefault(e => e.Section == section && e.Key == key);
      if (existing != null) return (ConfigEntry<T>)existing;
      T value = defaultValue;
      string text;
      if (stored.TryGetValue((section, key), out text)) { try { value = (T)Read(text, typeof(T)); } catch (Exception) { value = defaultValue; } }
      stored.Remove((section, key));
      var entry = new ConfigEntry<T>(this, value) { Section = section, Key = key, Description = description, SettingType = typeof(T), DefaultValue = defaultValue };
      entries.Add(entry);
      if (SaveOnConfigSet) Save();
      return entry;
    }
    internal void Changed() { if (SaveOnConfigSet) Save(); }
    internal static string Write(object value) {
      return value is float f ? f.ToString("R", CultureInfo.InvariantCulture) : value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }
    static object Read(string text, Type type) {
      if (type == typeof(string)) return text;
      if (type.IsEnum) return Enum.Parse(type, text, true);
      return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }
    public void Save() {
      var text = new StringBuilder();
      var sections = entries.Select(e => e.Section).Concat(stored.Keys.Select(k => k.Item1)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
      foreach (string section in sections) {
        text.Append('[').Append(section).Append("]\n\n");
        foreach (ConfigEntryBase e in entries.Where(e => e.Section == section)) {
          text.Append("## ").Append(e.Description).Append('\n');
          text.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
          text.Append("# Default value: ").Append(Write(e.DefaultValue)).Append('\n');
          text.Append(e.Key).Append(" = ").Append(e.Serialized).Append("\n\n");
        }
        foreach (var pair in stored.Where(p => p.Key.Item1 == section)) text.Append(pair.Key.Item2).Append(" = ").Append(pair.Value).Append("\n\n");
      }
      Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
      File.WriteAllText(path, text.ToString(), new UTF8Encoding(false));
    }
  }
}

namespace HarmonyLib {
  public static class HarmonyUnpatchSelf {
    /// <summary>The loader's Harmony fork removes only this instance's patches.</summary>
    public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
  }
}

namespace Rewired {
  public sealed class ControllerMap { public bool enabled { get; set; } = true; public string name { get; set; } }
  public sealed class Player {
    public sealed class ControllerHelper {
      public sealed class MapHelper {
        internal readonly List<ControllerMap> maps = new List<ControllerMap>();
        public IEnumerable<ControllerMap> GetAllMaps() { return maps.ToArray(); }
        public void AddMap(ControllerMap map) { maps.Add(map); }
      }
      public MapHelper maps { get; } = new MapHelper();
    }
    public ControllerHelper controllers { get; } = new ControllerHelper();
  }
}
