// Stand-in for the BepInEx plugin loader: plugin attributes, BaseUnityPlugin, Paths, Logging and
// Configuration. ConfigFile really reads and writes its .cfg file ([Section] and Key = value
// lines); entries read from the file but not bound are kept as orphans and written back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// The flags are dropped here, while BepInEx keeps them on the attribute as Flags.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = guid; }
        /// <summary>
        /// The minimum version is dropped here, while BepInEx keeps it on the attribute.
        /// </summary>
        public BepInDependency(string guid, string minimumVersion) { DependencyGUID = guid; }
        public string DependencyGUID { get; }
    }

    /// <summary>Folders the loader hands to plugins; the host sets the root before it loads one.</summary>
    public static class Paths
    {
        /// <summary>
        /// Any code can set this root here, while in BepInEx the loader sets it and plugins can
        /// only read it.
        /// </summary>
        public static string BepInExRootPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string CachePath => Path.Combine(BepInExRootPath, "cache");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // A plugin class without BepInPlugin falls back to its type name here, while BepInEx
            // refuses to create such a plugin and throws.
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new Logging.ManualLogSource(info?.Name ?? GetType().Name);
            Config = new Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, (info?.GUID ?? GetType().Name) + ".cfg"), true);
        }
        public Configuration.ConfigFile Config { get; }
        protected Logging.ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        /// <summary>Every line written, for a host or test that wants to read the log back.</summary>
        public static event Action<string, string> Written;
        void Write(string level, object data)
        {
            // Each line goes straight to standard error here, while BepInEx hands log events to
            // its registered listeners.
            System.Console.Error.WriteLine("[" + level + ": " + SourceName + "] " + data);
            Written?.Invoke(level, data?.ToString());
        }
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        public void LogDebug(object data) => Write("Debug", data);
    }
}

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; Modifiers = modifiers ?? Array.Empty<KeyCode>(); }
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get; }
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && (Modifiers ?? Array.Empty<KeyCode>()).All(Input.GetKey);
        public override string ToString() =>
            MainKey == KeyCode.None ? "Not set" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers ?? Array.Empty<KeyCode>()));
        public static KeyboardShortcut Deserialize(string text)
        {
            var keys = (text ?? "").Split('+').Select(s => s.Trim()).Where(s => s.Length > 0)
                .Select(s => Enum.TryParse(s, out KeyCode k) ? k : KeyCode.None).ToArray();
            return keys.Length == 0 ? new KeyboardShortcut(KeyCode.None) : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }

    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Section and key are not checked here, while BepInEx throws for names with characters
        /// that would break the file, such as = or line breaks.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) => other != null && other.Section == Section && other.Key == Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// Nothing checks that the minimum is below the maximum here, while BepInEx throws an
        /// ArgumentException when it is not.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public sealed class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        /// <summary>
        /// An empty list is accepted here, and Clamp then lets any value through, while BepInEx
        /// throws when no acceptable value is given.
        /// </summary>
        public AcceptableValueList(params T[] acceptableValues) { AcceptableValues = acceptableValues; }
        public T[] AcceptableValues { get; }
        public override object Clamp(object value) =>
            AcceptableValues.Contains((T)value) ? value : AcceptableValues.Length > 0 ? AcceptableValues[0] : value;
    }

    public sealed class ConfigDescription
    {
        /// <summary>
        /// The tags are dropped here, while BepInEx keeps them in a Tags property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        { Description = description; AcceptableValues = acceptableValues; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigFile File;
        public ConfigDefinition Definition { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public abstract object BoxedValue { get; set; }
        internal static string Write(object value) =>
            value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value is bool b ? (b ? "true" : "false") : value?.ToString() ?? "";
        internal static object Parse(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public T DefaultValue { get; internal set; }
        public event EventHandler SettingChanged;
        public T Value
        {
            get => value;
            set
            {
                var kept = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                if (Equals(kept, this.value)) return;
                this.value = kept;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                if (File != null && File.SaveOnConfigSet) File.Save();
            }
        }
        public override object BoxedValue { get => value; set => Value = (T)value; }
        internal void Load(T loaded) { value = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(loaded) : loaded; }
    }

    public sealed class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out var had)) return (ConfigEntry<T>)had;
            var entry = new ConfigEntry<T> { Definition = definition, Description = configDescription, DefaultValue = defaultValue };
            entry.Load(defaultValue);
            if (OrphanedEntries.TryGetValue(definition, out string text))
            {
                try { entry.Load((T)ConfigEntryBase.Parse(text, typeof(T))); } catch (Exception) { }
                OrphanedEntries.Remove(definition);
            }
            entry.File = this;
            entries[definition] = entry;
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entries.TryGetValue(new ConfigDefinition(section, key), out var found);
            entry = found as ConfigEntry<T>;
            return entry != null;
        }

        /// <summary>Reads the file again: bound entries take its values, the rest become orphans.</summary>
        public void Reload()
        {
            OrphanedEntries.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string text = line.Substring(eq + 1).Trim();
                if (entries.TryGetValue(definition, out var entry))
                {
                    try { entry.BoxedValue = ConfigEntryBase.Parse(text, entry.BoxedValue?.GetType() ?? typeof(string)); } catch (Exception) { }
                }
                else OrphanedEntries[definition] = text;
            }
        }

        /// <summary>
        /// Only section headers, description lines and key = value lines are written here, while
        /// BepInEx also writes a file header and comments with each setting's type and default
        /// value.
        /// </summary>
        public void Save()
        {
            var all = entries.Select(e => (e.Key, Text: ConfigEntryBase.Write(e.Value.BoxedValue), e.Value.Description?.Description))
                .Concat(OrphanedEntries.Select(o => (o.Key, Text: o.Value, Description: (string)null)));
            var text = new StringBuilder();
            foreach (var group in all.GroupBy(e => e.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var e in group)
                {
                    if (!string.IsNullOrEmpty(e.Description)) text.Append("## ").Append(e.Description.Replace("\n", " ")).Append('\n');
                    text.Append(e.Key.Key).Append(" = ").Append(e.Text).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
