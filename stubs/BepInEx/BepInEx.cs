// Stand-in for the BepInEx mod loader: plugin attributes and base class, the plugin registry the loader fills,
// Paths, a logger that prints to the console (and to any added listener) and a config file that reads and
// writes its .cfg file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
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
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        // Path of the plug-in's DLL as the loader found it.
        public string Location { get; set; }
    }

    public static class Paths
    {
        // BepInEx/config under the game folder; the run points it there.
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    /// <summary>
    /// No Config property exists here, unlike BepInEx's BaseUnityPlugin, which gives each plug-in a
    /// ConfigFile named after its GUID in the config folder.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false).First();
            Info = Bootstrap.Chainloader.PluginInfos.TryGetValue(meta.GUID, out PluginInfo info)
                ? info : new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            Logger = Logging.Logger.CreateLogSource(meta.Name);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // Filled by the loader for each plug-in it found, by GUID.
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    [Flags] public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }
        public LogEventArgs(object data, LogLevel level, ManualLogSource source) { Data = data; Level = level; Source = source; }
        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    public interface ILogListener { void LogEvent(object sender, LogEventArgs eventArgs); }

    // Prints everything but Debug, as the loader's console does by default.
    public class ConsoleLogListener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs e) { if (e.Level != LogLevel.Debug) Console.WriteLine(e); }
    }

    public static class Logger
    {
        public static readonly List<ILogListener> Listeners = new List<ILogListener> { new ConsoleLogListener() };
        public static ManualLogSource CreateLogSource(string name) => new ManualLogSource(name);
    }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string name) { SourceName = name; }
        public void Log(LogLevel level, object data)
        {
            var e = new LogEventArgs(data, level, this);
            foreach (ILogListener l in Logger.Listeners.ToArray()) l.LogEvent(this, e);
        }
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public string Description { get; internal set; }
        public object DefaultValue { get; internal set; }
        public abstract object BoxedValue { get; set; }
        internal ConfigFile File;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T m_value;
        /// <summary>
        /// Each set rewrites the whole file and raises nothing, unlike BepInEx, whose entry raises
        /// a SettingChanged event that plug-ins can subscribe to.
        /// </summary>
        public T Value { get => m_value; set { m_value = value; File.Save(); } }
        public override object BoxedValue { get => m_value; set => Value = (T)value; }
    }

    // A .cfg file: "[Section]" headers, "## description" comments and "Key = value" lines.
    public class ConfigFile
    {
        readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        readonly Dictionary<(string, string), string> m_fileValues = new Dictionary<(string, string), string>();
        readonly BepInPlugin m_owner;
        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            m_owner = ownerMetadata;
            if (System.IO.File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        /// <summary>
        /// Values read here only reach entries bound afterwards. BepInEx's Reload also sets the
        /// values of entries that are already bound.
        /// </summary>
        public void Reload()
        {
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("#") || line.Length == 0) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) m_fileValues[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>
        /// Binding the same section and key twice adds a second entry, which Save then writes
        /// twice. BepInEx returns the entry that is already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var e = new ConfigEntry<T> { Section = section, Key = key, Description = description, DefaultValue = defaultValue, File = this };
            T value = defaultValue;
            if (m_fileValues.TryGetValue((section, key), out string s))
                try { value = (T)Convert.ChangeType(s, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception) { }
            m_entries.Add(e);
            e.BoxedValue = value;
            return e;
        }

        static string Text(object v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);

        public void Save()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"## Settings file was created by plugin {m_owner?.Name} v{m_owner?.Version}");
            sb.AppendLine($"## Plugin GUID: {m_owner?.GUID}");
            foreach (IGrouping<string, ConfigEntryBase> g in m_entries.GroupBy(e => e.Section))
            {
                sb.AppendLine().AppendLine($"[{g.Key}]");
                foreach (ConfigEntryBase e in g)
                {
                    sb.AppendLine().AppendLine("## " + e.Description);
                    sb.AppendLine($"# Setting type: {e.DefaultValue?.GetType().Name}");
                    sb.AppendLine($"# Default value: {Text(e.DefaultValue)}");
                    sb.AppendLine($"{e.Key} = {Text(e.BoxedValue)}");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            System.IO.File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
