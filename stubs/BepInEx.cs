// Stand-in for the BepInEx mod loader, which can't run here: the plugin attributes, the config folder,
// the plugin base class with its logger and config file, and HarmonyX's PatchAll(Type), which the
// served Lib.Harmony lacks. Log lines are printed as "[Level : Source] text".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is dropped in this stub, while BepInEx keeps it as the plugin's version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// Both arguments are ignored in this stub, while BepInEx uses them to order loading and
        /// skips a plugin whose hard dependency is missing.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { }
    }

    public static class Paths
    {
        // BepInEx/config in the game folder, the current directory.
        public static string ConfigPath => Directory.CreateDirectory(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config")).FullName;
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string source;

        public ManualLogSource(string sourceName) => source = sourceName;

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        private void Log(string level, object data) => Console.WriteLine($"[{level} : {source}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string path;
        // "Section.Key" to the value text found in the file.
        private readonly Dictionary<string, string> found = new();
        private readonly List<ConfigEntryBase> entries = new();

        public ConfigFile(string configPath)
        {
            path = configPath;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                var eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
                else if (!line.StartsWith("#") && eq > 0) found[section + "." + line[..eq].Trim()] = line[(eq + 1)..].Trim();
            }
        }

        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        // A value in the file wins over the default; one that doesn't parse leaves the default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var value = defaultValue;
            if (found.TryGetValue(section + "." + key, out var text))
            {
                try { value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception) { }
            }
            var entry = new ConfigEntry<T>(this, section, key, value, configDescription);
            entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>
        /// This stub writes only bound entries, each with a one-line description, while BepInEx
        /// also writes type and default lines and keeps entries found in the file that nothing
        /// bound.
        /// </summary>
        public void Save()
        {
            var b = new StringBuilder();
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                b.AppendLine($"[{group.Key}]").AppendLine();
                foreach (var e in group) b.AppendLine("# " + e.Description.Description).AppendLine($"{e.Key} = {e.Text}").AppendLine();
            }
            File.WriteAllText(path, b.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal ConfigDescription Description;
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T value, ConfigDescription description)
        {
            this.file = file;
            Section = section;
            Key = key;
            Description = description;
            this.value = Held(value);
        }

        public T Value
        {
            get => value;
            set
            {
                this.value = Held(value);
                if (file.SaveOnConfigSet) file.Save();
            }
        }

        // A value outside the acceptable range is held to it.
        private T Held(T v) => Description.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);

        internal override string Text => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T min, max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            min = minValue;
            max = maxValue;
        }

        public override object Clamp(object value) =>
            ((T)value).CompareTo(min) < 0 ? min : ((T)value).CompareTo(max) > 0 ? max : value;
    }
}

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        // HarmonyX's PatchAll(Type): the patches of one class, through Lib.Harmony's class processor.
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
