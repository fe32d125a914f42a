// Stand-in for BepInEx, the loader that creates the plug-in: its attributes, BaseUnityPlugin with
// its settings file and log, ConfigFile and ManualLogSource. Settings files live where the loader
// keeps them: BepInEx/config/<guid>.cfg under the working directory, the game's folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is dropped here, while BepInEx keeps it as the plug-in's Version property.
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
        /// The GUID is discarded here, so nothing waits for or checks the dependency. BepInEx's
        /// loader loads dependencies first and skips a plug-in whose dependency is missing.
        /// </summary>
        public BepInDependency(string DependencyGUID)
        {
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        /// <summary>
        /// The setter is internal here, so code outside this assembly can't change a setting, while
        /// BepInEx lets any caller set Value.
        /// </summary>
        public T Value { get; internal set; }
    }

    public sealed class ConfigFile
    {
        private readonly Dictionary<string, string> fileValues = new Dictionary<string, string>();
        private readonly List<string> sections = new List<string>();
        private readonly Dictionary<string, StringBuilder> entries = new Dictionary<string, StringBuilder>();

        // Reads the values the file already has: "[Section]" lines, then "Key = value" lines.
        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int split = line.IndexOf('=');
                    fileValues[section + "\n" + line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
                }
            }
        }

        public string ConfigFilePath { get; }

        // The entry takes the file's value where the file has one, else the default; the file is
        // written again with every entry bound so far.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string text;
            T value = fileValues.TryGetValue(section + "\n" + key, out text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue;
            if (!entries.ContainsKey(section))
            {
                sections.Add(section);
                entries.Add(section, new StringBuilder());
            }
            entries[section].Append("## ").Append(description).AppendLine()
                .Append("# Default value: ").Append(Format(defaultValue)).AppendLine()
                .Append(key).Append(" = ").Append(Format(value)).AppendLine().AppendLine();
            Save();
            return new ConfigEntry<T> { Value = value };
        }

        private static string Format(object value)
        {
            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            return value is bool ? text.ToLowerInvariant() : text;
        }

        private void Save()
        {
            StringBuilder file = new StringBuilder();
            foreach (string section in sections)
                file.Append('[').Append(section).Append(']').AppendLine().AppendLine().Append(entries[section]);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, file.ToString());
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }

        private void Log(string level, object data)
        {
            Console.WriteLine("[{0,-7}:{1}] {2}", level, SourceName, data);
        }
    }
}
