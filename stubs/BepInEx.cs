// Stand-in for the BepInEx mod loader: plug-in attributes, the chainloader, config files and the
// logger. Not the real mod loader.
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
    /// <summary>
    /// Imitates the BepInEx loader inside one process. Plug-in classes are found by their
    /// BepInPlugin attribute, and each gets a config file named after its GUID and a log source
    /// named after its Name. Values are read from an existing file on construction, and the whole
    /// file is rewritten on every Bind and every set.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is kept as the given string, whereas BepInEx parses it into a System.Version.
        /// </summary>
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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }
        public string DependencyGUID { get; }
    }

    public static class Paths
    {
        // The game folder; the config folder lies under it.
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), info);
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // Puts each [BepInPlugin] class of the assembly on its own object, kept across scene
        // loads; adding the component runs its Awake.
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            List<BaseUnityPlugin> loaded = new List<BaseUnityPlugin>();
            // BepInDependency attributes are not read here, so plug-ins load in GetTypes order
            // with no dependency check. BepInEx orders plug-ins by their dependencies and skips
            // one whose hard dependency is missing.
            foreach (Type type in assembly.GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null))
            {
                GameObject holder = new GameObject(type.Name);
                UnityEngine.Object.DontDestroyOnLoad(holder);
                loaded.Add((BaseUnityPlugin)holder.AddComponent(type));
            }
            return loaded;
        }

        public static List<BaseUnityPlugin> LoadPlugins(string assemblyPath) => LoadPlugins(Assembly.LoadFrom(assemblyPath));
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string source;

        public ManualLogSource(string source) { this.source = source; }

        // Every line written by any source, for the host to read.
        public static List<string> Lines { get; } = new List<string>();

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data)
        {
            string line = $"[{level,-7}:{source}] {data}";
            Lines.Add(line);
            Console.WriteLine(line);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(string section, string key, object defaultValue, string description)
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
        internal abstract object BoxedValue { get; }

        internal static string Write(object v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description, T value)
            : base(section, key, defaultValue, description)
        {
            this.file = file;
            this.value = value;
        }

        internal override object BoxedValue => value;

        public T Value
        {
            get => value;
            set
            {
                // Saves on every set, even of an unchanged value, and raises no SettingChanged
                // event, unlike BepInEx.
                this.value = value;
                file.Save();
            }
        }
    }

    public sealed class ConfigFile
    {
        private readonly BepInPlugin owner;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> read = new Dictionary<(string, string), string>();

        public ConfigFile(string path, BepInPlugin owner)
        {
            ConfigFilePath = path;
            this.owner = owner;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public string ConfigFilePath { get; }

        // Takes the value that the file holds for the key, when it reads as a T; else the default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            if (read.TryGetValue((section, key), out string text))
            {
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (SystemException) { }
            }
            // Each call adds a new entry, so binding the same section and key twice writes the key
            // twice. BepInEx hands back the entry already bound.
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, description, value);
            entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            StringBuilder text = new StringBuilder();
            text.AppendLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}");
            text.AppendLine($"## Plugin GUID: {owner.GUID}");
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(e => e.Section))
            {
                text.AppendLine().AppendLine($"[{section.Key}]");
                foreach (ConfigEntryBase e in section)
                {
                    text.AppendLine().AppendLine($"## {e.Description}");
                    text.AppendLine($"# Setting type: {e.DefaultValue.GetType().Name}");
                    text.AppendLine($"# Default value: {ConfigEntryBase.Write(e.DefaultValue)}");
                    text.AppendLine($"{e.Key} = {ConfigEntryBase.Write(e.BoxedValue)}");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
