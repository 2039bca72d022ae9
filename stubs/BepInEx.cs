// Stand-in for BepInEx 6 (IL2CPP), the mod loader: the plug-in attribute and base class, a loader that
// creates a plug-in the way BepInEx does, a config file that is written and re-read for real, and a
// log that goes to the console. Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    /// <summary>
    /// ConfigPath here comes from the working directory of the process. Real BepInEx builds it from
    /// its own root folder, so there it does not move with the working directory.
    /// </summary>
    public static class Paths
    {
        /// <summary>BepInEx/config in the folder the game runs from.</summary>
        public static string ConfigPath => Path.GetFullPath(Path.Combine("BepInEx", "config"));
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        /// <summary>As in BepInEx: the log is named after the plug-in, the config file after its GUID.</summary>
        protected BasePlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }

        public abstract void Load();
    }

    /// <summary>The loader: loads a plug-in's DLL beside the host, creates its plug-in class and calls Load.</summary>
    public static class IL2CPPChainloader
    {
        public static BasePlugin LoadPlugin(string dllPath)
        {
            var host = AssemblyLoadContext.GetLoadContext(typeof(BasePlugin).Assembly);
            var type = host.LoadFromAssemblyPath(Path.GetFullPath(dllPath)).GetTypes()
                .First(t => t.IsSubclassOf(typeof(BasePlugin)) && t.GetCustomAttribute<BepInPlugin>() != null);
            var meta = type.GetCustomAttribute<BepInPlugin>();
            Console.WriteLine($"[Info   :   BepInEx] Loading [{meta.Name} {meta.Version}]");
            var plugin = (BasePlugin)Activator.CreateInstance(type);
            plugin.Load();
            return plugin;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        /// <summary>
        /// Lines go only to the console here. Real BepInEx hands them to its log listeners, which
        /// also write a log file.
        /// </summary>
        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// The minimum is not checked against the maximum here. Real BepInEx rejects a minimum
        /// above the maximum with an exception.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value) =>
            MaxValue.CompareTo(value) < 0 ? MaxValue : MinValue.CompareTo(value) > 0 ? MinValue : value;
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; internal init; }
        public string Key { get; internal init; }
        public ConfigDescription Description { get; internal init; }
        internal abstract string Text { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;
        internal ConfigEntry(ConfigFile file, T value) { this.file = file; this.value = value; }

        /// <summary>Setting it saves the file, as BepInEx does by default.</summary>
        public T Value
        {
            get => value;
            set { this.value = Clamped(value); file.Save(); }
        }

        internal override string Text
        {
            get => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
            // Only a FormatException is swallowed here, so an out-of-range number still throws.
            // Real BepInEx catches any parse failure and logs a warning instead.
            set
            {
                // Like BepInEx, a value that doesn't parse is ignored and the old one stays.
                try { this.value = Clamped((T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture)); }
                catch (FormatException) { }
            }
        }

        private T Clamped(T v) => Description.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new();
        private readonly Dictionary<(string, string), string> read = new();
        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>A setting, with the value the file holds for it if any; binding it again gives the same entry.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var old = entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (old != null) return (ConfigEntry<T>)old;
            var entry = new ConfigEntry<T>(this, defaultValue) { Section = section, Key = key, Description = configDescription };
            entries.Add(entry);
            if (read.TryGetValue((section, key), out var text)) entry.Text = text;
            Save();
            return entry;
        }

        /// <summary>Re-reads the file and takes its values.</summary>
        public void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
                var kv = line.Split('=', 2);
                if (line.StartsWith("#") || kv.Length != 2) continue;
                read[(section, kv[0].Trim())] = kv[1].Trim();
            }
            foreach (var e in entries)
                if (read.TryGetValue((e.Section, e.Key), out var text)) e.Text = text;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            foreach (var section in entries.GroupBy(e => e.Section))
            {
                sb.Append($"[{section.Key}]\n\n");
                // The file here holds only each setting's description and value. Real BepInEx also
                // writes a header and comment lines giving each setting's type and default.
                foreach (var e in section) sb.Append($"## {e.Description.Description}\n{e.Key} = {e.Text}\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
