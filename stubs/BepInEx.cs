// Stand-in for the BepInEx mod loader: the plug-in attribute, its base class, the log and the
// config file, with only the members that the plug-in and its host use. Paths are under the folder
// the host runs in.
using System;
using System.Collections.Generic;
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
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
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
        private readonly List<(string Section, string Text)> entries = new List<(string, string)>();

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
            // Bools are written as the file shows them, true or false.
            entries.Add((section, $"# {description}{Environment.NewLine}{key} = {Convert.ToString(value).ToLowerInvariant()}"));
            Save();
            return new ConfigEntry<T>(value);
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, entries.GroupBy(e => e.Section)
                .SelectMany(g => new[] { $"[{g.Key}]" }.Concat(g.Select(e => e.Text)).Append("")));
        }
    }
}
