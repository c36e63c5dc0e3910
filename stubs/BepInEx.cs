// Stand-in for BepInEx, the mod loader (BepInEx, BepInEx.Configuration, BepInEx.Logging,
// BepInEx.Bootstrap): only the members that the plug-in calls, written from those calls. The config
// file is read and written for real, and the chainloader creates each plug-in on a GameObject.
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
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = new Version(version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// Both arguments are ignored in this stub, and its chainloader never reads dependencies.
        /// BepInEx records the GUID and flags, loads a plug-in after its hard dependencies and
        /// skips it when one of them is missing.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata;
        public BaseUnityPlugin Instance;
    }

    public static class Paths
    {
        /// <summary>
        /// Rooted at the current working directory in this stub, whereas BepInEx roots it in the
        /// game's folder.
        /// </summary>
        public static string BepInExRootPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Loads the plug-in classes of the given assembly, of every DLL in BepInEx/plugins and the
        /// extra types given: all are listed in PluginInfos first, then each is created on its own
        /// GameObject, which calls its Awake.
        /// </summary>
        public static List<BaseUnityPlugin> Start(Assembly assembly, params Type[] extra)
        {
            var dlls = Directory.Exists(Paths.PluginPath) ? Directory.GetFiles(Paths.PluginPath, "*.dll") : new string[0];
            var types = new[] { assembly }.Concat(dlls.Select(Assembly.LoadFrom)).SelectMany(a => a.GetTypes())
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
                .Concat(extra).ToList();
            var infos = types.Select(t => new PluginInfo { Metadata = t.GetCustomAttribute<BepInPlugin>() }).ToList();
            foreach (var info in infos) PluginInfos[info.Metadata.GUID] = info;
            for (int i = 0; i < types.Count; i++)
                infos[i].Instance = (BaseUnityPlugin)new GameObject(infos[i].Metadata.Name).AddComponent(types[i]);
            return infos.Select(i => i.Instance).ToList();
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _source;
        public ManualLogSource(string sourceName) { _source = sourceName; }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{_source}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// Section and key are not checked here, whereas BepInEx throws an ArgumentException when
        /// they contain characters such as '=', brackets or line breaks.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// Nothing checks here that MinValue is at most MaxValue; BepInEx enforces this by throwing
        /// an ArgumentException.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() => $"# Acceptable value range: From {ConfigEntryBase.Write(MinValue)} to {ConfigEntryBase.Write(MaxValue)}";
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public object DefaultValue { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, ConfigDescription description, object defaultValue)
        { ConfigFile = file; Definition = definition; Description = description; DefaultValue = defaultValue; }

        internal static string Write(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        public string GetSerializedValue() => Write(BoxedValue);

        /// <summary>A value that cannot be read as the setting's type is ignored.</summary>
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = SettingType.IsEnum ? Enum.Parse(SettingType, value, true) : Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture); }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, description, defaultValue) { _value = Clamp(defaultValue); }

        public override Type SettingType => typeof(T);
        public override object BoxedValue { get => Value; set => Value = (T)value; }

        /// <summary>Clamped to the acceptable values; a change raises SettingChanged and saves the file.</summary>
        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (Equals(value, _value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.SaveOnSet();
            }
        }

        private T Clamp(T value) => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }

    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> _entries = new Dictionary<(string, string), ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> _orphaned = new Dictionary<(string, string), string>();
        private readonly BepInPlugin _owner;
        private bool _reloading;

        public string ConfigFilePath { get; }
        public ICollection<ConfigDefinition> Keys => _entries.Values.Select(e => e.Definition).ToList();
        public ConfigEntryBase this[ConfigDefinition key] => _entries[(key.Section, key.Key)];

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            _owner = ownerMetadata;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>A value already in the file wins over the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (_entries.TryGetValue((section, key), out var found)) return (ConfigEntry<T>)found;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription ?? new ConfigDescription(""));
            _entries[(section, key)] = entry;
            if (_orphaned.TryGetValue((section, key), out var saved))
            {
                _orphaned.Remove((section, key));
                _reloading = true;
                entry.SetSerializedValue(saved);
                _reloading = false;
            }
            Save();
            return entry;
        }

        /// <summary>Reads the file again; each bound setting whose value changed raises SettingChanged.</summary>
        public void Reload()
        {
            string section = "";
            _reloading = true;
            try
            {
                foreach (var raw in File.ReadAllLines(ConfigFilePath))
                {
                    var line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (!line.StartsWith("#") && line.Contains('='))
                    {
                        var parts = line.Split(new[] { '=' }, 2);
                        var key = (section, parts[0].Trim());
                        if (_entries.TryGetValue(key, out var entry)) entry.SetSerializedValue(parts[1].Trim());
                        else _orphaned[key] = parts[1].Trim();
                    }
                }
            }
            finally { _reloading = false; }
        }

        internal void SaveOnSet() { if (!_reloading) Save(); }

        public void Save()
        {
            var text = new StringBuilder();
            if (_owner != null)
                text.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}\n## Plugin GUID: {_owner.GUID}\n");
            var lines = _entries.Values.Select(e => (e.Definition.Section, e.Definition.Key, (ConfigEntryBase)e, e.GetSerializedValue()))
                .Concat(_orphaned.Select(o => (o.Key.Item1, o.Key.Item2, (ConfigEntryBase)null, o.Value)));
            foreach (var group in lines.GroupBy(l => l.Item1).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.AppendLine($"[{group.Key}]\n");
                foreach (var (_, key, entry, value) in group)
                {
                    if (entry != null)
                    {
                        text.AppendLine($"## {entry.Description.Description}\n# Setting type: {entry.SettingType.Name}\n# Default value: {ConfigEntryBase.Write(entry.DefaultValue)}");
                        if (entry.Description.AcceptableValues != null) text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    }
                    text.AppendLine($"{key} = {value}\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
