// Stand-in for BepInEx 6 (IL2CPP): the plugin attribute, the plugin base with its log and
// config, the chainloader that loads plugins, and a small working config system that keeps each
// plugin's settings in BepInEx/config/<GUID>.cfg under the current folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public static class Paths
    {
        /// <summary>
        /// Built from the current working folder in this stub, whereas BepInEx derives it from its
        /// own root folder beside the game.
        /// </summary>
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; init; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }

        public SettingChangedEventArgs(ConfigEntryBase changed) { ChangedSetting = changed; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public string Description { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, object defaultValue, string description)
        {
            ConfigFile = file; Definition = definition; DefaultValue = defaultValue; Description = description;
        }

        internal static string Write(object value) => value switch
        {
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            bool b => b ? "true" : "false",
            IFormattable x => x.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? "",
        };

        internal object Read(string text)
        {
            var type = DefaultValue.GetType();
            if (type.IsEnum) return Enum.Parse(type, text.Trim(), true);
            return Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture);
        }

        public string GetSerializedValue() => Write(BoxedValue);

        /// <summary>
        /// Text that cannot be converted throws here, so Reload stops at the first bad value;
        /// BepInEx catches that failure in SetSerializedValue, logs a warning and keeps the old
        /// value.
        /// </summary>
        public void SetSerializedValue(string text) => BoxedValue = Read(text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, string description)
            : base(file, definition, defaultValue, description) { value = defaultValue; }

        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>One plugin's settings file: "[Section]" headers, "Key = Value" lines, and the
    /// description as a "##" comment above each key.</summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new();
        private Dictionary<(string, string), string> stored;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            stored = ReadFile();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key) is ConfigEntry<T> had) return had;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, description);
            // A value already in the file wins over the default; one that cannot be read is replaced.
            if (stored.TryGetValue((section, key), out var text))
                try { entry.SetSerializedValue(text); } catch (Exception) { }
            entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Reads the file again and sets every entry from it; an entry's setter skips unchanged values.</summary>
        public void Reload()
        {
            stored = ReadFile();
            foreach (var e in entries)
                if (stored.TryGetValue((e.Definition.Section, e.Definition.Key), out var text)) e.SetSerializedValue(text);
        }

        /// <summary>
        /// Writes only bound entries, so a key in the file that nothing has bound is lost on save,
        /// while BepInEx keeps such orphaned entries. It also writes no file header and no "#
        /// Setting type" lines, unlike BepInEx.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var lines = new List<string>();
            foreach (var section in entries.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                lines.Add($"[{section.Key}]");
                lines.Add("");
                foreach (var e in section)
                {
                    lines.Add("## " + e.Description);
                    lines.Add("# Default value: " + ConfigEntryBase.Write(e.DefaultValue));
                    lines.Add($"{e.Definition.Key} = {e.GetSerializedValue()}");
                    lines.Add("");
                }
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet) Save();
        }

        private Dictionary<(string, string), string> ReadFile()
        {
            var values = new Dictionary<(string, string), string>();
            if (!File.Exists(ConfigFilePath)) return values;
            var section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                var eq = line.IndexOf('=');
                if (eq > 0) values[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            return values;
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; internal set; }
        public ConfigFile Config { get; internal set; }

        public abstract void Load();

        /// <summary>Adds a component to the loader's own object, which is kept across scenes.</summary>
        public T AddComponent<T>() where T : UnityEngine.Component
        {
            Il2CppInterop.Runtime.Injection.ClassInjector.RegisterTypeInIl2Cpp<T>();
            return IL2CPPChainloader.Instance.Manager.AddComponent<T>();
        }
    }

    public sealed class IL2CPPChainloader
    {
        private UnityEngine.GameObject manager;

        public static IL2CPPChainloader Instance { get; } = new();
        public Dictionary<string, PluginInfo> Plugins { get; } = new();

        internal UnityEngine.GameObject Manager
        {
            get
            {
                if (manager == null)
                {
                    manager = new UnityEngine.GameObject("BepInEx_Manager");
                    UnityEngine.Object.DontDestroyOnLoad(manager);
                }
                return manager;
            }
        }

        /// <summary>Creates a plugin, gives it its log and settings file, lists it and loads it.</summary>
        public BasePlugin LoadPlugin(Type type)
        {
            var meta = type.GetCustomAttribute<BepInPlugin>() ?? throw new ArgumentException(type.Name + " has no BepInPlugin attribute");
            var plugin = (BasePlugin)Activator.CreateInstance(type);
            plugin.Log = new ManualLogSource(meta.Name);
            plugin.Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
            Plugins[meta.GUID] = new PluginInfo { Metadata = meta };
            plugin.Load();
            return plugin;
        }

        /// <summary>Lists a plugin that is installed beside the ones loaded here.</summary>
        public void AddInstalled(string guid) => Plugins[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, guid, "") };
    }
}

namespace BepInEx.Unity.IL2CPP.Utils
{
    /// <summary>Coroutine helpers; the plugin only imports this namespace.</summary>
    public static class MonoBehaviourExtensions { }
}
