// Stand-in for BepInEx 6 (IL2CPP): the plugin attribute, BasePlugin with its Log and Config, the
// logger, the .cfg config file, and the IL2CPP StartCoroutine helper. Only what src/ uses.
using System;
using System.Collections;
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
    public class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }

    /// <summary>Where the loader keeps its files; the host points it at the game folder.</summary>
    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), info);
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();

        public virtual bool Unload() => true;
    }
}

namespace BepInEx.Unity.IL2CPP.Utils
{
    public static class MonoBehaviourExtensions
    {
        public static UnityEngine.Coroutine StartCoroutine(this UnityEngine.MonoBehaviour self, IEnumerator coroutine)
            => self.StartCoroutineInternal(coroutine);
    }
}

namespace BepInEx.Core.Logging.Interpolation
{
    /// <summary>BepInEx's interpolated log handler; src/ imports the namespace only.</summary>
    public struct BepInExInfoLogInterpolatedStringHandler;
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string sourceName)
    {
        public string SourceName { get; } = sourceName;

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        /// <summary>
        /// Each message goes straight to the console here, unlike BepInEx, where a log source hands
        /// its events to the registered listeners, such as the console and the log file.
        /// </summary>
        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class SettingChangedEventArgs(ConfigEntryBase changedSetting) : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; } = changedSetting;
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigFile File;
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public string Description { get; internal set; }
        public abstract Type SettingType { get; }
        public abstract object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        internal static string Write(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        internal static object Read(Type type, string text)
        {
            text = text.Trim();
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        internal T Default;

        public override Type SettingType => typeof(T);
        public override object DefaultValue => Default;

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                File.OnSettingChanged(this);
            }
        }

        /// <summary>
        /// Setting BoxedValue here stores the value with no save and no SettingChanged event,
        /// unlike BepInEx, where it goes through the Value setter.
        /// </summary>
        public override object BoxedValue { get => _value; set => _value = (T)value; }
    }

    /// <summary>A BepInEx-style .cfg file: sections, "## description", defaults and "Key = value" lines.</summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new();
        private readonly BepInPlugin _owner;
        private Dictionary<string, string> _fromFile = new();

        public ConfigFile(string path, BepInPlugin owner)
        {
            ConfigFilePath = path;
            _owner = owner;
            _fromFile = ReadFile();
        }

        public string ConfigFilePath { get; }

        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // A second Bind of the same section and key makes a new entry here, unlike BepInEx,
            // which hands back the entry already bound.
            var entry = new ConfigEntry<T> { File = this, Section = section, Key = key, Description = description, Default = defaultValue };
            entry.BoxedValue = defaultValue;
            if (_fromFile.TryGetValue(section + "\0" + key, out var text)) TryRead(entry, text);
            _entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>Reads the file again into every bound entry, then raises ConfigReloaded.</summary>
        public void Reload()
        {
            _fromFile = ReadFile();
            foreach (var entry in _entries)
            {
                if (_fromFile.TryGetValue(entry.Section + "\0" + entry.Key, out var text)) TryRead(entry, text);
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Finds a bound entry by its key, as a configuration manager lists it.</summary>
        public ConfigEntryBase Find(string key) => _entries.FirstOrDefault(e => e.Key == key);

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }

        private static void TryRead(ConfigEntryBase entry, string text)
        {
            try { entry.BoxedValue = ConfigEntryBase.Read(entry.SettingType, text); }
            catch (Exception) { Console.WriteLine($"[Warning:BepInEx] {entry.Key}: '{text}' is not a {entry.SettingType.Name}; the default stays."); }
        }

        private Dictionary<string, string> ReadFile()
        {
            var values = new Dictionary<string, string>();
            if (!System.IO.File.Exists(ConfigFilePath)) return values;
            var section = "";
            foreach (var raw in System.IO.File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1]; continue; }
                var eq = line.IndexOf('=');
                if (eq > 0) values[section + "\0" + line[..eq].Trim()] = line[(eq + 1)..].Trim();
            }
            return values;
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            var lines = new List<string>
            {
                $"## Settings file was created by plugin {_owner.Name} v{_owner.Version}",
                $"## Plugin GUID: {_owner.GUID}",
            };
            // Only bound entries are written, so lines the file held for keys that were never
            // bound are lost on save, unlike BepInEx, which writes such orphaned entries back.
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                lines.Add("");
                lines.Add($"[{group.Key}]");
                foreach (var entry in group)
                {
                    lines.Add("");
                    lines.Add("## " + entry.Description);
                    lines.Add("# Setting type: " + entry.SettingType.Name);
                    lines.Add("# Default value: " + ConfigEntryBase.Write(entry.DefaultValue));
                    lines.Add($"{entry.Key} = {ConfigEntryBase.Write(entry.BoxedValue)}");
                }
            }
            System.IO.File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
