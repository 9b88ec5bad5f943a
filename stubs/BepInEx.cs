// Stand-in for the BepInEx plug-in loader: the plug-in attribute and base class, the .cfg settings
// file and log sources, written from what this plug-in calls. Not BepInEx itself.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    // ---- plug-in identity ----

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            // A version System.Version cannot read (e.g. "1.0.0-beta") is kept as 0.0 rather than
            // failing the plug-in's construction.
            this.Version = System.Version.TryParse(Version, out var v) ? v : new Version(0, 0);
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        // Settable so tests and the example can point the config files at a scratch folder.
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    // ---- the plug-in base class ----

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        public PluginInfo Info { get; }

        protected BaseUnityPlugin()
        {
            // Everything comes from the [BepInPlugin] attribute, as the loader does before Awake.
            var meta = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException($"{GetType().Name} has no [BepInPlugin] attribute.");
            Info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            // Real BepInEx builds this source through Logger.CreateLogSource, which registers it
            // so that global log listeners receive its messages. Here the source is not registered
            // anywhere and prints for itself.
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        /// <summary>
        /// Only four levels exist here; BepInEx also defines None, Fatal, Message and All.
        /// </summary>
        Error = 2, Warning = 4, Info = 16, Debug = 32,
    }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }

        public LogEventArgs(object data, LogLevel level, ManualLogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }
    }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void Log(LogLevel level, object data)
        {
            // Real ManualLogSource only raises LogEvent and leaves the printing to registered
            // listeners. This stub also writes every message to standard output itself.
            Console.Out.WriteLine($"[{level}:{SourceName}] {data}");
            LogEvent?.Invoke(this, new LogEventArgs(data, level, this));
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }

        public ConfigDescription(string description) => Description = description ?? "";
    }

    // ---- entries ----

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            Description = description;
        }

        internal abstract string Text { get; }
        internal abstract string DefaultText { get; }
        internal abstract Type SettingType { get; }
        internal abstract void SetText(string text);

        // Invariant culture both ways, so a file written on one machine reads the same on another.
        internal static string Write(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? "",
        };

        internal static object Read(string text, Type type) =>
            type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        public T DefaultValue { get; }

        public T Value
        {
            get => value;
            set
            {
                // BepInEx ignores an assignment equal to the current value, and otherwise raises
                // SettingChanged before saving when SaveOnConfigSet is on. This stub has no such
                // event and rewrites the whole file on every set.
                this.value = value;
                ConfigFile.Save();
            }
        }

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, description)
        {
            DefaultValue = defaultValue;
            value = defaultValue;
        }

        internal override string Text => Write(value);
        internal override string DefaultText => Write(DefaultValue);
        internal override Type SettingType => typeof(T);

        internal override void SetText(string text)
        {
            // A value that does not parse falls back to the default rather than breaking start-up.
            try { value = (T)Read(text, typeof(T)); }
            catch (Exception) { value = DefaultValue; }
        }
    }

    // ---- the settings file ----

    public class ConfigFile
    {
        private readonly Dictionary<(string Section, string Key), ConfigEntryBase> entries = new();
        // Lines in the file that nothing has bound (yet): kept so a save never loses them.
        private readonly Dictionary<(string Section, string Key), string> orphans = new();

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var id = (section, key);
            if (entries.TryGetValue(id, out var existing)) return (ConfigEntry<T>)existing;

            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
            entries[id] = entry;
            // What the user wrote wins over the default.
            if (orphans.TryGetValue(id, out string text))
            {
                entry.SetText(text);
                orphans.Remove(id);
            }
            Save();
            return entry;
        }

        public void Reload()
        {
            orphans.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var id = (section, line.Substring(0, eq).Trim());
                string text = line.Substring(eq + 1).Trim();
                if (entries.TryGetValue(id, out var entry)) entry.SetText(text);
                else orphans[id] = text;
            }
        }

        public void Save()
        {
            var blocks = new List<(string Section, string Key, string Text)>();
            foreach (var e in entries.Values)
            {
                var sb = new StringBuilder();
                string desc = e.Description.Description;
                if (desc.Length > 0)
                    foreach (string line in desc.Split('\n')) sb.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
                sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                sb.Append("# Default value: ").Append(e.DefaultText).Append('\n');
                sb.Append(e.Definition.Key).Append(" = ").Append(e.Text).Append('\n');
                blocks.Add((e.Definition.Section, e.Definition.Key, sb.ToString()));
            }
            foreach (var o in orphans) blocks.Add((o.Key.Section, o.Key.Key, $"{o.Key.Key} = {o.Value}\n"));

            // Sections and keys sorted, so the file's layout does not depend on bind order.
            var text = new StringBuilder();
            string current = null;
            foreach (var b in blocks.OrderBy(b => b.Section, StringComparer.Ordinal).ThenBy(b => b.Key, StringComparer.Ordinal))
            {
                if (b.Section != current) text.Append('[').Append(current = b.Section).Append("]\n\n");
                text.Append(b.Text).Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
