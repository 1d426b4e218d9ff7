// Stand-in for the BepInEx plug-in loader: only the members that the plug-in calls. The
// settings file and the log lines work as a user sees them; loading plug-ins is the host's.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped here, while BepInEx keeps it as the attribute's Version.
        /// </summary>
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public static class Paths
    {
        // Set by the host before it loads the plug-ins.
        public static string ConfigPath = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section;
        public string Key;
        public string Description;
        public abstract object BoxedValue { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// Setting Value here only stores it: no change event fires and the file isn't saved, while
        /// BepInEx raises SettingChanged and saves the file by default.
        /// </summary>
        public T Value { get; set; }
        public override object BoxedValue => Value;
    }

    // Keeps the values read from the file, so an entry bound later still gets the user's value.
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _stored = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;

            var section = "";
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                var equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && equals > 0)
                    _stored[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = _entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            if (entry != null) return entry;

            entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, Value = defaultValue };
            if (_stored.TryGetValue(section + "." + key, out var text))
                entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            _entries.Add(entry);
            Save();
            return entry;
        }

        private void Save()
        {
            // Only the description goes above each key, while BepInEx also writes a header and the
            // setting's type and default value.
            var lines = new List<string>();
            foreach (var section in _entries.GroupBy(e => e.Section))
            {
                lines.Add($"[{section.Key}]");
                lines.Add("");
                foreach (var entry in section)
                {
                    lines.Add("# " + entry.Description);
                    lines.Add($"{entry.Key} = {Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture)}");
                    lines.Add("");
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, lines);
        }
    }
}

namespace BepInEx.Logging
{
    // Writes each line to the console, as the loader's console shows it.
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  :{SourceName}] {data}");
    }
}
