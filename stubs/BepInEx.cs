// Stand-in for BepInEx, the plug-in loader that the game runs under and that no registry serves:
// only the members that Main.cs uses, in their plainest working form.
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; }
    }

    public class BaseUnityPlugin
    {
        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }
    }

    /// <summary>Reads `key = value` lines under `[section]` headers of one file.</summary>
    public class ConfigFile
    {
        private readonly string path;
        public ConfigFile(string path) { this.path = path; }

        /// <summary>
        /// The file is read again on each call and never written, so a missing file or key just
        /// yields the default. BepInEx instead creates the file and saves the bound default into
        /// it.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string current = null;
            foreach (string raw in File.Exists(path) ? File.ReadAllLines(path) : Array.Empty<string>())
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) current = line.Substring(1, line.Length - 2);
                else if (current == section && line.Split('=') is [var k, var v] && k.Trim() == key)
                    return new ConfigEntry<T> { Value = (T)Convert.ChangeType(v.Trim(), typeof(T), CultureInfo.InvariantCulture) };
            }
            return new ConfigEntry<T> { Value = defaultValue };
        }
    }

    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;
        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        private void Log(string level, object data) => Console.WriteLine("[" + level + ":" + sourceName + "] " + data);
    }
}
