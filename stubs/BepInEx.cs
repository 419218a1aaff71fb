// Stand-in for the BepInEx mod loader (BepInEx.dll): the plugin base class, its attribute, the
// loader's folders and a plain .cfg file of `[section]` and `key = value` lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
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

        public string GUID { get; private set; }

        public string Name { get; private set; }

        public string Version { get; private set; }
    }

    // The loader's folders, which the host sets.
    public static class Paths
    {
        public static string PluginPath { get; set; }

        public static string ConfigPath { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public ConfigFile Config { get; private set; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
        }

        public string ConfigFilePath { get; private set; }

        // Gives the value that the file holds under [section], else the default, which is then
        // written into the file under its section.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            List<string> lines = File.Exists(ConfigFilePath) ? new List<string>(File.ReadAllLines(ConfigFilePath)) : new List<string>();
            string[] entry = new string[] { "# " + description, key + " = " + Convert.ToString(defaultValue, CultureInfo.InvariantCulture), "" };
            int start = lines.IndexOf("[" + section + "]");
            if (start < 0)
            {
                lines.Add("[" + section + "]");
                lines.AddRange(entry);
            }
            else
            {
                int i = start + 1;
                for (; i < lines.Count && !lines[i].StartsWith("["); i++)
                {
                    int equals = lines[i].IndexOf('=');
                    if (equals > 0 && lines[i].Substring(0, equals).Trim() == key)
                        return new ConfigEntry<T>((T)Convert.ChangeType(lines[i].Substring(equals + 1).Trim(), typeof(T), CultureInfo.InvariantCulture));
                }
                lines.InsertRange(i, entry);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllLines(ConfigFilePath, lines.ToArray());
            return new ConfigEntry<T>(defaultValue);
        }
    }

    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value)
        {
            Value = value;
        }

        public T Value { get; private set; }
    }
}
