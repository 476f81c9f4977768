// Stand-in for BepInEx, the plug-in loader: the plug-in attribute, the plug-in base class, the folders
// and the settings file. Only the members that BririVel, ServersideQoL's stand-in and the start call; written from those calls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // Info here is the attribute itself; in BepInEx it is a PluginInfo that holds the
            // attribute as its Metadata.
            Info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"), true);
        }

        public BepInPlugin Info { get; }
        public ConfigFile Config { get; }
    }

    // The loader's folders, under BepInEx/ in the working folder.
    public static class Paths
    {
        /// <summary>
        /// Taken from the working folder here; BepInEx roots this in the game's folder.
        /// </summary>
        public static string BepInExRootPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
    }
}

namespace BepInEx.Configuration
{
    // A settings file of [Section] blocks and "Key = value" lines: every bound setting is written with its
    // description and default, and a value edited in the file is read back when the setting is bound.
    public sealed class ConfigFile
    {
        readonly Dictionary<string, string> _stored = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            Directory.CreateDirectory(Path.GetDirectoryName(configPath));
            if (File.Exists(configPath))
            {
                var section = string.Empty;
                foreach (var raw in File.ReadAllLines(configPath))
                {
                    var line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                    else if (!line.StartsWith("#") && line.Contains("="))
                        _stored[section + "." + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
                }
            }
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding the same section and key again adds a second entry here, which is written
            // twice on save; BepInEx hands back the entry already bound.
            var entry = new ConfigEntry<T>(section, key, defaultValue, description);
            if (_stored.TryGetValue(section + "." + key, out var text))
            {
                try
                {
                    entry.Value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromString(null, CultureInfo.InvariantCulture, text);
                }
                catch (Exception)
                {
                    entry.Value = defaultValue;
                }
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var builder = new StringBuilder();
            foreach (var section in _entries.GroupBy(entry => entry.Section))
            {
                builder.Append('[').Append(section.Key).Append("]\n\n");
                foreach (var entry in section)
                {
                    builder.Append("## ").Append(entry.Description).Append('\n')
                        .Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n')
                        .Append("# Default value: ").Append(entry.Format(entry.DefaultValue)).Append('\n')
                        .Append(entry.Key).Append(" = ").Append(entry.Format(entry.BoxedValue)).Append("\n\n");
                }
            }
            File.WriteAllText(ConfigFilePath, builder.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, object defaultValue, string description)
        {
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public object DefaultValue { get; }
        public string Description { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; }

        internal string Format(object value)
        {
            return value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(string section, string key, T defaultValue, string description) : base(section, key, defaultValue, description)
        {
            Value = defaultValue;
        }

        public T Value { get; set; }
        public override Type SettingType => typeof(T);
        public override object BoxedValue => Value;
    }
}
