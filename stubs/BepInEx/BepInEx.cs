// Stand-in for the BepInEx 5 loader: the plug-in attribute and base class, the config file in
// the loader's format, the log source, the paths and a chainloader that loads the plug-in.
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
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        internal string GUID { get; }
        internal string Name { get; }
        internal string Version { get; }
    }

    public sealed class PluginInfo
    {
        internal BepInPlugin Metadata { get; set; }
        public string Location { get; internal set; }
        internal BaseUnityPlugin Instance { get; set; }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; internal set; } = Path.GetFullPath("BepInEx");
        internal static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location, Instance = this };
            // A class without [BepInPlugin] fails here with a NullReferenceException on meta;
            // BepInEx's constructor checks for the attribute and throws an
            // InvalidOperationException naming the class.
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    internal static class Chainloader
    {
        public static GameObject ManagerObject { get; private set; }
        public static readonly List<PluginInfo> Plugins = new List<PluginInfo>();

        /// <summary>
        /// Sets the loader's root, then adds every [BepInPlugin] class of the assembly to one kept
        /// GameObject, as the loader does when the game starts.
        /// </summary>
        public static List<PluginInfo> Start(string root, Assembly assembly)
        {
            Paths.BepInExRootPath = Path.GetFullPath(root);
            Directory.CreateDirectory(Paths.ConfigPath);
            ManualLogSource.LogFile = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
            File.WriteAllText(ManualLogSource.LogFile, "");
            var log = new ManualLogSource("BepInEx");
            ManagerObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            // Only the one given assembly is searched, and its plug-ins are added in the order
            // reflection returns them; BepInEx's chainloader scans the plugins folder, sorts
            // plug-ins by their declared dependencies and skips those whose dependencies are
            // missing.
            foreach (var type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var meta = type.GetCustomAttribute<BepInPlugin>();
                if (meta == null) continue;
                log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                var plugin = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                Plugins.Add(plugin.Info);
            }
            log.LogMessage("Chainloader startup complete");
            return Plugins;
        }
    }
}

namespace BepInEx.Logging
{
    internal enum LogLevel { Fatal, Error, Warning, Message, Info, Debug }

    public class ManualLogSource
    {
        internal static string LogFile;
        static readonly object write = new object();
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        internal void Log(LogLevel level, object data)
        {
            var line = $"[{level,-7}:{SourceName,10}] {data}";
            lock (write)
            {
                Console.WriteLine(line);
                if (LogFile != null) File.AppendAllText(LogFile, line + Environment.NewLine);
            }
        }

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        internal void LogMessage(object data) => Log(LogLevel.Message, data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal ConfigFile File;
        internal string Section, Key, Description;
        internal object Default;
        internal abstract string Text { get; }
        internal abstract Type Type { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(T value) { this.value = value; }
        public T Value
        {
            get => value;
            // Every set writes the whole file, even when the value is unchanged, and no
            // SettingChanged event is raised. In BepInEx an equal value is ignored, a changed one
            // raises SettingChanged, and the file is saved only while SaveOnConfigSet is true.
            set { this.value = value; File.Save(); }
        }
        internal override string Text => ConfigFile.Write(value);
        internal override Type Type => typeof(T);
    }

    /// <summary>
    /// The loader's config file: "[Section]", the description as a comment line, then
    /// "Key = value". Created with the defaults when missing, read back when present, and saved
    /// whenever an entry's Value is set.
    /// </summary>
    public class ConfigFile
    {
        readonly string path;
        readonly BepInPlugin owner;
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        readonly Dictionary<(string, string), string> read = new Dictionary<(string, string), string>();

        internal ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            path = configPath;
            owner = ownerMetadata;
            // saveOnInit is ignored, so a missing file is first written by Bind; BepInEx saves at
            // once when the file is missing and saveOnInit is true.
            if (!System.IO.File.Exists(path)) return;
            string section = "";
            foreach (var raw in System.IO.File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("#") || line.Length == 0) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                var eq = line.IndexOf('=');
                if (eq > 0) read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var value = defaultValue;
            if (read.TryGetValue((section, key), out var text))
            {
                // Parse reads only string, bool, int, float, double and enums, and any other type
                // throws, so the catch below keeps the default. BepInEx's converter also handles
                // other number types and Unity vectors and colours, and it rejects an unsupported
                // type in Bind itself.
                try { value = (T)Parse(text, typeof(T)); }
                catch (Exception) { value = defaultValue; }
            }
            var entry = new ConfigEntry<T>(value) { File = this, Section = section, Key = key, Description = description, Default = defaultValue };
            // Binding the same section and key a second time adds another entry, so Save writes
            // the key twice; BepInEx returns the entry bound first.
            entries.Add(entry);
            Save();
            return entry;
        }

        static object Parse(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(int)) return int.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(float)) return float.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(double)) return double.Parse(text, CultureInfo.InvariantCulture);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            throw new NotSupportedException(type.Name);
        }

        internal static string Write(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            null => "",
            _ => value.ToString(),
        };

        internal void Save()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}");
            sb.AppendLine($"## Plugin GUID: {owner.GUID}");
            var bound = entries.Select(e => (e.Section, e.Key)).ToHashSet();
            var sections = entries.Select(e => e.Section).Concat(read.Keys.Select(k => k.Item1)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (var section in sections)
            {
                sb.AppendLine().AppendLine($"[{section}]");
                foreach (var e in entries.Where(e => e.Section == section).OrderBy(e => e.Key, StringComparer.Ordinal))
                {
                    sb.AppendLine().AppendLine("## " + e.Description);
                    sb.AppendLine("# Setting type: " + e.Type.Name);
                    sb.AppendLine("# Default value: " + Write(e.Default));
                    sb.AppendLine($"{e.Key} = {e.Text}");
                }
                foreach (var kv in read.Where(kv => kv.Key.Item1 == section && !bound.Contains(kv.Key)))
                    sb.AppendLine().AppendLine($"{kv.Key.Item2} = {kv.Value}");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            System.IO.File.WriteAllText(path, sb.ToString());
        }
    }
}
