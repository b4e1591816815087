// Stand-in for BepInEx (BepInEx, BepInEx.Configuration, BepInEx.Logging): the plug-in base class
// that reads [BepInPlugin], a logger that prints to the console, and the config file under
// BepInEx/config in the working folder, which a user edits and starts again.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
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
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>
        /// This stub roots the config folder in the process's working folder, which Program sets to
        /// the game folder. BepInEx itself takes it from its own root folder under the game,
        /// whatever the working folder is.
        /// </summary>
        public static string ConfigPath => Path.Combine(Path.Combine(Environment.CurrentDirectory, "BepInEx"), "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        /// <summary>
        /// This stub writes each message straight to the console. BepInEx instead passes log events
        /// to its registered listeners, such as its console and its log file.
        /// </summary>
        void Log(string level, object data) => Console.Out.WriteLine("[{0,-7}:{1}] {2}", level, SourceName, data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; }

        protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, string description)
        {
            ConfigFile = file; Section = section; Key = key; DefaultValue = defaultValue; Description = description;
        }

        internal static string Write(object v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T m_value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, defaultValue, description) { m_value = defaultValue; }

        public override object BoxedValue => m_value;

        public T Value
        {
            get => m_value;
            set { m_value = value; ConfigFile.Save(); }
        }

        internal void Load(string raw)
        {
            try { m_value = (T)Convert.ChangeType(raw, typeof(T), CultureInfo.InvariantCulture); }
            catch (FormatException) { }
        }
    }

    public class ConfigFile
    {
        readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        readonly Dictionary<string, string> m_fromFile = new Dictionary<string, string>();

        public string ConfigFilePath { get; }

        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = path;
            if (File.Exists(path))
            {
                string section = "";
                foreach (var raw in File.ReadAllLines(path))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int eq = line.IndexOf('=');
                    if (eq > 0) m_fromFile[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            if (saveOnInit) Save();
        }

        // Binding a key again returns the same entry; a new one takes the file's value, else the default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            foreach (var e in m_entries)
                if (e.Section == section && e.Key == key) return (ConfigEntry<T>)e;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (m_fromFile.TryGetValue(section + "\n" + key, out var raw)) entry.Load(raw);
            m_entries.Add(entry);
            Save();
            return entry;
        }

        // Every entry under its [Section], with its description, type and default.
        public void Save()
        {
            var sb = new StringBuilder();
            var sections = new List<string>();
            foreach (var e in m_entries)
                if (!sections.Contains(e.Section)) sections.Add(e.Section);
            foreach (var s in sections)
            {
                sb.Append('[').Append(s).Append("]\n\n");
                foreach (var e in m_entries)
                    if (e.Section == s)
                        sb.Append("## ").Append(e.Description).Append("\n# Setting type: ").Append(e.DefaultValue.GetType().Name)
                          .Append("\n# Default value: ").Append(ConfigEntryBase.Write(e.DefaultValue))
                          .Append('\n').Append(e.Key).Append(" = ").Append(ConfigEntryBase.Write(e.BoxedValue)).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
