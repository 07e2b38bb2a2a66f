// Stand-in for the BepInEx mod loader: the plug-in attribute, its base class, the log and the
// config file, with only the members that the plug-in and its host use. Paths are under the folder
// the host runs in.
using System;
using System.Collections.Generic;
using System.IO;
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
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string name;

        public ManualLogSource(string name) => this.name = name;

        public void LogInfo(object data) => Write("Info", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            var line = $"[{level}:{name}] {data}";
            Console.WriteLine(line);
            Directory.CreateDirectory("BepInEx");
            File.AppendAllText(Path.Combine("BepInEx", "LogOutput.log"), line + Environment.NewLine);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        internal ConfigEntry(T value) => Value = value;

        public T Value { get; set; }
    }

    public class ConfigFile
    {
        private readonly string path;
        // The values saved in the file when it was opened, by "section/key".
        private readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        // The file as written so far, one section header before each run of entries in that section.
        private readonly List<string> lines = new List<string>();
        private string lastSection;

        public ConfigFile(string path)
        {
            this.path = path;
            var section = "";
            foreach (var line in File.Exists(path) ? File.ReadAllLines(path) : Array.Empty<string>())
            {
                var text = line.Trim();
                if (text.StartsWith("[") && text.EndsWith("]"))
                {
                    section = text.Substring(1, text.Length - 2);
                }
                else if (!text.StartsWith("#") && text.Contains('='))
                {
                    var parts = text.Split('=', 2);
                    saved[section + "/" + parts[0].Trim()] = parts[1].Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var value = saved.TryGetValue(section + "/" + key, out var text)
                ? (T)Convert.ChangeType(text, typeof(T))
                : defaultValue;
            if (section != lastSection)
            {
                lines.Add($"[{section}]");
                lastSection = section;
            }

            // Bools are written as the file shows them, true or false.
            lines.AddRange(new[] { "# " + description, $"{key} = {Convert.ToString(value).ToLowerInvariant()}" });
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
            return new ConfigEntry<T>(value);
        }
    }
}
