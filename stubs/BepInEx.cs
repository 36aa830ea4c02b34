// Stand-in for the BepInEx plug-in loader (BepInEx, BepInEx.Configuration, BepInEx.Bootstrap): the parts that the
// plug-in calls. Each plug-in's settings live in BepInEx/config/<GUID>.cfg under the working directory; the log is the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is dropped here, unlike BepInEx, whose attribute keeps it.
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
    public sealed class BepInDependency : Attribute
    {
        /// <summary>
        /// Both arguments are ignored here, while BepInEx's attribute keeps the GUID and flags for
        /// ordering and checking plug-ins.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
        }

        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    public sealed class ManualLogSource
    {
        private readonly string source;

        public ManualLogSource(string source)
        {
            this.source = source;
        }

        public void LogInfo(object data)
        {
            Console.WriteLine("[Info:" + source + "] " + data);
        }

        public void LogWarning(object data)
        {
            Console.WriteLine("[Warning:" + source + "] " + data);
        }

        public void LogError(object data)
        {
            Console.WriteLine("[Error:" + source + "] " + data);
        }
    }

    /// <summary>
    /// Holds nothing here, unlike BepInEx, where it carries the plug-in's metadata and instance.
    /// </summary>
    public sealed class PluginInfo
    {
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly bool existed;
        private readonly Dictionary<string, string> stored = new Dictionary<string, string>();
        private readonly List<string> lines = new List<string>();

        public ConfigFile(string path)
        {
            this.path = path;
            existed = File.Exists(path);
            if (!existed) return;
            string section = "";
            foreach (string line in File.ReadAllLines(path).Select(text => text.Trim()))
            {
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && equals > 0) stored[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Each call makes a new entry here, while BepInEx returns the entry already bound to
            // the same section and key.
            ConfigEntry<T> entry = new ConfigEntry<T>(configDescription, defaultValue);
            if (stored.TryGetValue(section + "." + key, out string text))
            {
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            // A file that existed is never rewritten here, whereas BepInEx saves the file after
            // binding.
            if (existed) return entry;
            if (!lines.Contains("[" + section + "]")) lines.Add("[" + section + "]");
            lines.Add("# " + configDescription.Description);
            lines.Add(key + " = " + Convert.ToString(defaultValue, CultureInfo.InvariantCulture));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
            return entry;
        }
    }

    public sealed class ConfigEntry<T>
    {
        private readonly ConfigDescription description;
        private T value;

        internal ConfigEntry(ConfigDescription description, T defaultValue)
        {
            this.description = description;
            Value = defaultValue;
        }

        public T Value
        {
            get { return value; }
            set { this.value = description.AcceptableValues == null ? value : (T)description.AcceptableValues.Clamp(value); }
        }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues)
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

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T minValue, maxValue;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            this.minValue = minValue;
            this.maxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (minValue.CompareTo(value) > 0) return minValue;
            if (maxValue.CompareTo(value) < 0) return maxValue;
            return value;
        }
    }
}
