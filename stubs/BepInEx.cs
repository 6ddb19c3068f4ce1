// Stand-in for the BepInEx mod loader: plug-in attributes, the plug-in base class with its logger
// and config file, and the Chainloader that loads plug-ins in order.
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
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", metadata.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        private static GameObject manager;

        // Loads the plug-in types in the given order onto one manager object; a plug-in whose hard
        // dependency is not loaded yet is refused.
        public static void Load(params Type[] pluginTypes)
        {
            if (manager == null)
            {
                manager = new GameObject("BepInEx_Manager");
            }
            // Plug-ins load strictly in the order passed, with no sorting by dependency as BepInEx
            // does, so in this stub a hard dependency that comes later in the list counts as
            // missing.
            foreach (Type type in pluginTypes)
            {
                BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                string[] missing = type.GetCustomAttributes<BepInDependency>()
                    .Where(d => d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency) && !PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).ToArray();
                if (missing.Length > 0)
                {
                    Log.LogError("Could not load [" + metadata.Name + " " + metadata.Version + "]: missing hard dependencies " + string.Join(", ", missing));
                    continue;
                }
                PluginInfo info = new PluginInfo();
                PluginInfos[metadata.GUID] = info;
                info.Instance = (BaseUnityPlugin)manager.AddComponent(type);
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogInfo(object data)
        {
            Console.WriteLine("[Info   :" + sourceName + "] " + data);
        }

        public void LogWarning(object data)
        {
            Console.WriteLine("[Warning:" + sourceName + "] " + data);
        }

        public void LogError(object data)
        {
            Console.WriteLine("[Error  :" + sourceName + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    // Reads "[Section]" and "Key = value" lines; a setting that is absent keeps its default.
    public class ConfigFile
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public ConfigFile(string path)
        {
            string section = "";
            foreach (string raw in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (equals > 0 && !line.StartsWith("#"))
                {
                    values[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>();
            // Bind never writes the file or adds the default to it, unlike BepInEx, which saves
            // the config on bind; here the text goes through Convert.ChangeType, so text that does
            // not convert throws.
            entry.Value = values.TryGetValue(section + "." + key, out string text) ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
            return entry;
        }
    }

    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }
}
