// Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Configuration, BepInEx.Logging, BepInEx.Bootstrap): a plain replacement so the plug-in builds and runs without it.
//
// How a host loads a plug-in:
// - Before AddComponent it calls BaseUnityPlugin.Prepare(configDirectory, location). The plug-in's
//   constructor then opens "<configDirectory>/<GUID>.cfg" as its Config and sets Info.Location to
//   location (the plug-in dll path). The values stay in force for every plug-in created afterwards.
//   Without Prepare the folder is "config" beside the running program and the location is the
//   plug-in assembly's own path.
// - Log lines go to ManualLogSource.Output (Console.Out unless the host sets another TextWriter);
//   ManualLogSource.LogEvent hands every message (level, source name, text) to listeners as well.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class BepInPluginAttribute : Attribute
    {
        public BepInPluginAttribute(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public sealed class PluginInfo
    {
        internal PluginInfo(BepInPluginAttribute metadata, string location)
        {
            Metadata = metadata;
            Location = location;
        }

        public BepInPluginAttribute Metadata { get; }
        public string Location { get; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        private static string _configDirectory;
        private static string _location;

        internal static void Prepare(string configDirectory, string location)
        {
            _configDirectory = configDirectory;
            _location = location;
        }

        protected BaseUnityPlugin()
        {
            BepInPluginAttribute metadata = (BepInPluginAttribute)Attribute.GetCustomAttribute(GetType(), typeof(BepInPluginAttribute));
            if (metadata == null)
            {
                throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute.");
            }

            string directory = _configDirectory ?? Path.Combine(AppContext.BaseDirectory, "config");
            Info = new PluginInfo(metadata, _location ?? GetType().Assembly.Location);
            Config = new ConfigFile(Path.Combine(directory, metadata.GUID + ".cfg"), true);
            Logger = new ManualLogSource(metadata.Name);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other)
        {
            return other != null && Section == other.Section && Key == other.Key;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ConfigDefinition);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Section, Key);
        }

        public override string ToString()
        {
            return Section + "." + Key;
        }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? string.Empty;
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (minValue.CompareTo(maxValue) > 0)
            {
                throw new ArgumentException("minValue must not be greater than maxValue.");
            }

            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
            {
                return MinValue;
            }

            if (MaxValue.CompareTo(value) < 0)
            {
                return MaxValue;
            }

            return value;
        }

        public override bool IsValid(object value)
        {
            return MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + ConfigEntryBase.Serialize(MinValue) + " to " + ConfigEntryBase.Serialize(MaxValue);
        }
    }

    public abstract class ConfigEntryBase
    {
        private protected ConfigEntryBase(ConfigFile owner, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            Owner = owner;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        internal ConfigFile Owner { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue()
        {
            return Serialize(BoxedValue);
        }

        // Text that does not parse as SettingType leaves the value as it is.
        public void SetSerializedValue(string value)
        {
            // Text that fails to parse is dropped silently in this stub; BepInEx logs a warning
            // that names the setting and says the value will be ignored.
            if (TryParse(value, SettingType, out object parsed))
            {
                BoxedValue = parsed;
            }
        }

        internal static string Serialize(object value)
        {
            switch (value)
            {
                case null:
                    return string.Empty;
                case bool flag:
                    return flag ? "true" : "false";
                case IFormattable formattable:
                    return formattable.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return value.ToString();
            }
        }

        internal static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            text = (text ?? string.Empty).Trim();
            if (type == typeof(string))
            {
                value = text;
                return true;
            }

            if (type.IsEnum)
            {
                return Enum.TryParse(type, text, true, out value);
            }

            if (type == typeof(bool))
            {
                bool parsed;
                bool ok = bool.TryParse(text, out parsed);
                value = parsed;
                return ok;
            }

            try
            {
                value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is InvalidCastException)
            {
                return false;
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile owner, ConfigDefinition definition, T defaultValue, T value, ConfigDescription description)
            : base(owner, definition, typeof(T), defaultValue, description)
        {
            _value = Clamp(value);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                T clamped = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(_value, clamped))
                {
                    return;
                }

                _value = clamped;
                if (Owner.SaveOnConfigSet)
                {
                    Owner.Save();
                }

                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        private T Clamp(T value)
        {
            AcceptableValueBase range = Description.AcceptableValues;
            return range == null || range.IsValid(value) ? value : (T)range.Clamp(value);
        }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath))
            {
                Load();
            }

            if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public ICollection<ConfigDefinition> Keys => _entries.Keys.ToList();
        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];

        // Values read from the file that no Bind has claimed yet; Save writes them back unchanged.
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null)
        {
            ConfigDefinition definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out ConfigEntryBase existing))
            {
                return existing as ConfigEntry<T>
                    ?? throw new InvalidOperationException(definition + " is already bound as " + existing.SettingType.Name + ".");
            }

            T value = defaultValue;
            if (OrphanedEntries.Remove(definition, out string text) && ConfigEntryBase.TryParse(text, typeof(T), out object parsed))
            {
                value = (T)parsed;
            }

            ConfigEntry<T> entry = new ConfigEntry<T>(this, definition, defaultValue, value, description ?? new ConfigDescription(string.Empty));
            _entries.Add(definition, entry);
            if (SaveOnConfigSet)
            {
                Save();
            }

            return entry;
        }

        public void Save()
        {
            StringBuilder text = new StringBuilder();
            IEnumerable<string> sections = _entries.Keys.Select(definition => definition.Section)
                .Concat(OrphanedEntries.Keys.Select(definition => definition.Section))
                .Distinct()
                .OrderBy(section => section, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                text.Append('[').Append(section).Append(']').AppendLine();
                foreach (ConfigEntryBase entry in _entries.Values.Where(entry => entry.Definition.Section == section))
                {
                    text.AppendLine();
                    foreach (string line in entry.Description.Description.Split('\n'))
                    {
                        if (line.TrimEnd('\r').Length > 0)
                        {
                            text.Append("## ").Append(line.TrimEnd('\r')).AppendLine();
                        }
                    }

                    text.Append("# Setting type: ").Append(entry.SettingType.Name).AppendLine();
                    text.Append("# Default value: ").Append(ConfigEntryBase.Serialize(entry.DefaultValue)).AppendLine();
                    if (entry.Description.AcceptableValues != null)
                    {
                        text.Append(entry.Description.AcceptableValues.ToDescriptionString()).AppendLine();
                    }

                    text.Append(entry.Definition.Key).Append(" = ").Append(entry.GetSerializedValue()).AppendLine();
                }

                foreach (KeyValuePair<ConfigDefinition, string> orphan in OrphanedEntries.Where(pair => pair.Key.Section == section))
                {
                    text.AppendLine();
                    text.Append(orphan.Key.Key).Append(" = ").Append(orphan.Value).AppendLine();
                }

                text.AppendLine();
            }

            string directory = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
        }

        private void Load()
        {
            string section = string.Empty;
            foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }

                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                int split = line.IndexOf('=');
                if (split <= 0)
                {
                    continue;
                }

                OrphanedEntries[new ConfigDefinition(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
            }
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// This stub has only three levels, numbered 0 to 2. BepInEx's LogLevel is a flags enum that
    /// also has None, Fatal, Error, Message and All, and its values are powers of two.
    /// </summary>
    public enum LogLevel
    {
        Warning,
        Info,
        Debug
    }

    /// <summary>
    /// Only LogWarning, LogInfo and LogDebug are offered here. BepInEx's ManualLogSource also has
    /// LogFatal, LogError and LogMessage.
    /// </summary>
    public sealed class ManualLogSource
    {
        private static readonly object OutputLock = new object();

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public static TextWriter Output { get; set; } = Console.Out;
        public static event Action<LogLevel, string, string> LogEvent;

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            string message = data?.ToString() ?? string.Empty;
            lock (OutputLock)
            {
                TextWriter output = Output;
                if (output != null)
                {
                    output.WriteLine("[" + level.ToString().PadRight(7) + ":" + SourceName + "] " + message);
                    output.Flush();
                }
            }

            LogEvent?.Invoke(level, SourceName, message);
        }

        public void LogWarning(object data)
        {
            Log(LogLevel.Warning, data);
        }

        public void LogInfo(object data)
        {
            Log(LogLevel.Info, data);
        }

        public void LogDebug(object data)
        {
            Log(LogLevel.Debug, data);
        }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>Loads plug-ins as the mod loader does: each [BepInPlugin] class on a GameObject of its own.</summary>
    public static class Chainloader
    {
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly, string configDirectory)
        {
            List<BaseUnityPlugin> plugins = new List<BaseUnityPlugin>();
            foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPluginAttribute>() != null))
            {
                BaseUnityPlugin.Prepare(configDirectory, assembly.Location);
                // This stub makes a new BepInEx_Manager object for each plug-in. BepInEx's
                // chainloader creates one manager object and adds every plug-in to it as a
                // component.
                UnityEngine.GameObject manager = new UnityEngine.GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(manager);
                plugins.Add((BaseUnityPlugin)manager.AddComponent(type));
            }
            return plugins;
        }
    }
}

namespace HarmonyLib
{
    /// <summary>The mod loader's Harmony extension: removes every patch that this Harmony instance made.</summary>
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
