// Stand-in for the plug-in loader (BepInEx): the plug-in base class with its logger and config
// file, and the attributes the plug-in carries. A plain replacement written for this project; the
// real loader is not rebuilt here.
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
        /// <summary>
        /// Version is accepted and dropped here, whereas BepInEx's attribute parses it into the
        /// plug-in's Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        /// <summary>
        /// The dependency GUID is ignored, so nothing is ordered or checked by it; BepInEx uses it
        /// to order plug-in loading and skips a plug-in whose hard dependency is missing.
        /// </summary>
        public BepInDependency(string DependencyGUID) { }
    }

    public static class Paths
    {
        /// <summary>BepInEx/config under the working directory, unless the driver sets another.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private ManualLogSource logger;
        private ConfigFile config;
        private BepInPlugin Info => GetType().GetCustomAttribute<BepInPlugin>();

        protected ManualLogSource Logger => logger ??= new ManualLogSource(Info?.Name ?? GetType().Name);
        public ConfigFile Config => config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, (Info?.GUID ?? GetType().Name) + ".cfg"), true);
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;
        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }
        private void Log(string level, object data) => Console.WriteLine($"[{level} : {sourceName}] {data}");
        /// <summary>
        /// Only the Info level exists in this stub, and it writes straight to the console;
        /// BepInEx's ManualLogSource also offers warning, error, debug and other levels and passes
        /// each message to its log listeners.
        /// </summary>
        public void LogInfo(object data) => Log("Info", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public string Description { get; internal set; }
        internal abstract void SetFromText(string text);
        internal abstract string ToText();
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;
        internal ConfigEntry(ConfigFile file, T defaultValue) { this.file = file; value = defaultValue; }

        /// <summary>Setting a new value saves the file again.</summary>
        public T Value
        {
            get => value;
            // No SettingChanged event is raised here, and the file is always saved; BepInEx raises
            // that event on a change and saves only while the file's SaveOnConfigSet is on.
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                file.Save();
            }
        }

        internal override void SetFromText(string text)
        {
            text = text.Trim();
            object parsed;
            if (typeof(T) == typeof(bool)) parsed = bool.Parse(text);
            else if (typeof(T) == typeof(int)) parsed = int.Parse(text, CultureInfo.InvariantCulture);
            else if (typeof(T) == typeof(float)) parsed = float.Parse(text, CultureInfo.InvariantCulture);
            else if (typeof(T).IsEnum) parsed = Enum.Parse(typeof(T), text, true);
            else parsed = Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            value = (T)parsed;
        }

        internal override string ToText() => value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value?.ToString();
    }

    /// <summary>A config file of sections and `Key = Value` lines, each with its description as a comment.</summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> fromFile = new Dictionary<(string, string), string>();
        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Read();
            if (saveOnInit) Save();
        }

        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) fromFile[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var existing = entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null) return existing;
            var entry = new ConfigEntry<T>(this, defaultValue) { Section = section, Key = key, Description = description };
            // A value the file already holds wins over the default.
            if (fromFile.TryGetValue((section, key), out string text))
            {
                try { entry.SetFromText(text); }
                catch (FormatException) { }
                catch (ArgumentException) { }
                catch (OverflowException) { }
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var e in group)
                {
                    // Only the description comment and the Key = Value line are written; BepInEx
                    // also writes the setting's type and default value as comment lines.
                    sb.Append("## ").Append(e.Description).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(e.ToText()).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}

namespace UnityEngine.AddressableAssets
{
    public struct AsyncOperationHandle<T>
    {
        private readonly T result;
        internal AsyncOperationHandle(T result) { this.result = result; }
        /// <summary>
        /// The result is returned at once, with no load in the background; in Addressables,
        /// WaitForCompletion blocks until the load finishes.
        /// </summary>
        public T WaitForCompletion() => result;
    }

    /// <summary>
    /// A key ending in Master.prefab gives a master prefab, another GameObject key a plain
    /// placeholder object; textures and materials are not found (null).
    /// </summary>
    public static class Addressables
    {
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key)
        {
            object result = null;
            if (typeof(T) == typeof(GameObject)) result = StandIn.Assets.Prefab(key as string);
            return new AsyncOperationHandle<T>((T)result);
        }
    }
}
