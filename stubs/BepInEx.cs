// Stand-in for the BepInEx 5 plug-in loader (BepInEx, BepInEx.Configuration, BepInEx.Logging),
// written from what the plug-in calls: the plug-in attribute, the plug-in base class with its log
// and its settings file, and a log that writes to the console.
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
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    /// <summary>A plug-in gets its log and its settings file (BepInEx/config/GUID.cfg under the working folder) before Awake.</summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string m_source;

        public ManualLogSource(string sourceName) => m_source = sourceName;

        public void LogDebug(object data) => Log("Debug", data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{m_source,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A plain .cfg file of [Section] headers and "Key = value" lines, each setting under its
    /// description. Values read from the file win over the defaults; the file is written again
    /// whenever a setting is bound or changed.
    /// </summary>
    public class ConfigFile
    {
        private readonly string m_path;
        private readonly Dictionary<(string, string), string> m_read = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            m_path = path;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var line in File.ReadAllLines(path).Select(line => line.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                    m_read[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        /// <summary>A setting bound before is given back as it is.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var bound = m_entries.OfType<ConfigEntry<T>>().FirstOrDefault(entry => entry.Section == section && entry.Key == key);
            if (bound != null) return bound;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (m_read.TryGetValue((section, key), out var text)) entry.Parse(text);
            m_entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(m_path));
            var lines = new List<string>();
            foreach (var group in m_entries.GroupBy(entry => entry.Section))
            {
                lines.Add($"[{group.Key}]");
                foreach (var entry in group)
                    lines.AddRange(new[] { "", "## " + entry.Description, "# Default value: " + entry.Text(entry.DefaultValue), $"{entry.Key} = {entry.Text(entry.BoxedValue)}" });
                lines.Add("");
            }
            File.WriteAllLines(m_path, lines);
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public string Description { get; protected set; }
        public object DefaultValue { get; protected set; }
        public abstract object BoxedValue { get; }

        internal string Text(object value) => value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        internal abstract void Parse(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile m_file;
        private T m_value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
        {
            m_file = file;
            Section = section;
            Key = key;
            DefaultValue = m_value = defaultValue;
            Description = description;
        }

        public event EventHandler SettingChanged;

        public override object BoxedValue => m_value;

        /// <summary>A new value is saved to the file and announced to SettingChanged.</summary>
        public T Value
        {
            get => m_value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(value, m_value)) return;
                m_value = value;
                m_file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        // A value the file cannot hold for this type leaves the default in place.
        internal override void Parse(string text)
        {
            try
            {
                m_value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
            }
        }
    }
}
