// Stand-in for BepInEx, the plug-in loader that a Valheim dedicated server runs: the attribute,
// the plug-in base class, the .cfg settings file, the log, and the loader that starts a plug-in.
// Only the members the mod and its host call.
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
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = new System.Version(version);
        }

        public string GUID { get; }
        public string Name { get; }
        public System.Version Version { get; }
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; internal set; }
        public ManualLogSource Logger { get; internal set; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    /// <summary>
    /// One .cfg file of "[Section]" and "Key = value" lines. What the owner left in it is read at
    /// start; every Bind writes the file again with each setting's description and default.
    /// </summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string, string), string> saved = new Dictionary<(string, string), string>();
        private readonly List<(string Section, string Key, string Description, object Default, Func<object> Value)> entries =
            new List<(string, string, string, object, Func<object>)>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0) saved[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            // A value that doesn't read as the setting's type leaves the default in place.
            if (saved.TryGetValue((section, key), out string text))
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            entries.Add((section, key, description, defaultValue, () => entry.Value));
            Save();
            return entry;
        }

        private void Save()
        {
            var lines = new List<string>();
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + group.Key + "]");
                foreach (var e in group)
                {
                    lines.Add("");
                    lines.Add("## " + e.Description);
                    lines.Add("# Setting type: " + e.Default.GetType().Name);
                    lines.Add("# Default value: " + Text(e.Default));
                    lines.Add(e.Key + " = " + Text(e.Value()));
                }
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
        }

        private static string Text(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}

namespace BepInEx.Logging
{
    /// <summary>Prints each line with its level and the plug-in's name, as BepInEx's console does.</summary>
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{sourceName}] {data}");

        public void LogWarning(object data) => Console.WriteLine($"[Warning:{sourceName}] {data}");
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>
    /// The loader's part: starts each plug-in of an assembly, then runs the game's frames.
    /// </summary>
    public static class Chainloader
    {
        private static readonly List<(BaseUnityPlugin Plugin, MethodInfo Update)> Running =
            new List<(BaseUnityPlugin, MethodInfo)>();

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Creates each [BepInPlugin] class in the assembly with its Config at
        /// gameFolder/BepInEx/config/GUID.cfg and its Logger, lists it in PluginInfos and calls
        /// its Awake once. A new Load is a new start: the plug-ins of the last one stop.
        /// </summary>
        public static void Load(Assembly assembly, string gameFolder)
        {
            Running.Clear();
            PluginInfos.Clear();
            foreach (Type type in assembly.GetTypes())
            {
                var metadata = type.GetCustomAttribute<BepInPlugin>();
                if (metadata == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;

                var plugin = (BaseUnityPlugin)Activator.CreateInstance(type);
                plugin.Config = new ConfigFile(Path.Combine(gameFolder, "BepInEx", "config", metadata.GUID + ".cfg"));
                plugin.Logger = new ManualLogSource(metadata.Name);
                PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata };
                Method(type, "Awake")?.Invoke(plugin, null);
                Running.Add((plugin, Method(type, "Update")));
            }
        }

        /// <summary>One frame: the clock moves to now, then every plug-in's Update runs.</summary>
        public static void Frame(float now)
        {
            Time.realtimeSinceStartup = now;
            foreach (var (plugin, update) in Running) update?.Invoke(plugin, null);
        }

        private static MethodInfo Method(Type type, string name) =>
            type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
    }
}
