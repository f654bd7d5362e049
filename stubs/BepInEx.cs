// Stand-in for the BepInEx mod loader: the plugin attribute, the plugin base class with its config
// file, and the config folder.
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public readonly string GUID;

        public BepInPlugin(string guid, string name, string version) { GUID = guid; }
    }

    public static class Paths
    {
        /// <summary>BepInEx/config under the working folder, unless the host points it elsewhere.</summary>
        public static string ConfigPath = Path.GetFullPath(Path.Combine("BepInEx", "config"));
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>The plugin's own GUID.cfg in the config folder as it is when the plugin is created.</summary>
        public ConfigFile Config { get; private set; }

        protected BaseUnityPlugin()
        {
            var guid = GetType().GetCustomAttribute<BepInPlugin>().GUID;
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, guid + ".cfg"));
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    public class ConfigFile
    {
        private readonly string _path;

        public ConfigFile(string path) { _path = path; }

        /// <summary>The value of the "Key = Value" line under [section] when the file has one, else the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (!File.Exists(_path))
                return entry;
            var current = "";
            foreach (var raw in File.ReadAllLines(_path))
            {
                var line = raw.Trim();
                var eq = line.IndexOf('=');
                if (line.StartsWith("["))
                    current = line.Trim('[', ']');
                else if (current == section && eq > 0 && line.Substring(0, eq).Trim() == key)
                {
                    var text = line.Substring(eq + 1).Trim();
                    entry.Value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
            }
            return entry;
        }
    }
}
