// A plain stand-in for the BepInEx mod loader and the HarmonyX it ships, which no registry
// serves: only the members that the plugins, the example and the tests call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped in this stub, unlike BepInEx, which keeps it as a parsed
        /// Version property.
        /// </summary>
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
        }

        /// <summary>
        /// Both arguments are ignored here, unlike BepInEx, which keeps the GUID and flags so the
        /// loader can order and check dependencies.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags)
        {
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
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A plugin's settings file, under the working directory. A value already in the file wins;
    /// else the default is written there.
    /// </summary>
    public class ConfigFile
    {
        private readonly string _path;
        // By "section.key", as read from the file or bound since.
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();
        private readonly List<(string Section, string Key, string Description)> _bound = new List<(string, string, string)>();

        internal ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path))
                return;

            string section = "";
            foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                string[] parts = line.Split('=', 2);
                if (line.StartsWith("["))
                    section = line.Trim('[', ']');
                else if (parts.Length == 2 && !line.StartsWith("#"))
                    _values[section + "." + parts[0].Trim()] = parts[1].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string id = section + "." + key;
            if (!_values.TryGetValue(id, out string text))
                _values[id] = text = Convert.ToString(defaultValue, CultureInfo.InvariantCulture);

            _bound.Add((section, key, description));
            Save();

            object value = typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            return new ConfigEntry<T> { Value = (T)value };
        }

        private void Save()
        {
            List<string> lines = new List<string>();
            foreach (var section in _bound.GroupBy(b => b.Section))
            {
                lines.Add($"[{section.Key}]");
                foreach (var b in section)
                    lines.AddRange(new[] { "", $"## {b.Description}", $"{b.Key} = {_values[b.Section + "." + b.Key]}" });
                lines.Add("");
            }

            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, lines);
        }
    }

    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here only changes this object and never writes the file, unlike BepInEx,
        /// whose entries update the ConfigFile and by default save it.
        /// </summary>
        public T Value { get; set; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Writes "[Info   : Source] text" lines to the console.
    /// </summary>
    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogInfo(object data)
        {
            Log("Info", data);
        }

        public void LogError(object data)
        {
            Log("Error", data);
        }

        private void Log(string level, object data)
        {
            Console.WriteLine($"[{level,-7}: {_sourceName}] {data}");
        }
    }
}

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>
        /// Removes every patch made under this instance's id.
        /// </summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
