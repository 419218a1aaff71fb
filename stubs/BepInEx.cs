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
        }

        public string GUID { get; private set; }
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
        private readonly string _path;

        public ConfigFile(string configPath)
        {
            _path = configPath;
        }

        // Gives the value that the file holds under [section], else the default, which is then
        // written into the file under its section.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            List<string> lines = File.Exists(_path) ? new List<string>(File.ReadAllLines(_path)) : new List<string>();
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
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, lines.ToArray());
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
