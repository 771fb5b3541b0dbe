// Stand-in for BepInEx, the mod loader that hosts the plug-in inside the game: it can't be had here.
// Only what the plug-in uses; the config file is the one part that does real work.
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }

        /// <summary>
        /// Name and Version are dropped here; BepInEx's attribute keeps them as its Name and
        /// Version properties.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName)
        {
        }
    }

    public abstract class BaseUnityPlugin
    {
        // BepInEx/config/<GUID>.cfg under the game's folder
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var my_guid = GetType().GetCustomAttribute<BepInPlugin>().GUID;
            // Relative to the working directory here, where BepInEx uses Paths.ConfigPath under
            // the game's folder.
            Config = new ConfigFile(Path.GetFullPath(Path.Combine("BepInEx", "config", my_guid + ".cfg")));
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string my_path;
        private readonly Dictionary<(string, string), string> my_stored_values = new Dictionary<(string, string), string>();
        private readonly List<(string section, string key, string description, Func<object> value)> my_entries = new List<(string, string, string, Func<object>)>();

        public ConfigFile(string path)
        {
            my_path = path;
            if (!File.Exists(path))
            {
                return;
            }
            string section = "";
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    var parts = line.Split('=', 2);
                    my_stored_values[(section, parts[0].Trim())] = parts[1].Trim();
                }
            }
        }

        // the value stored in the file, else the default
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var value = my_stored_values.TryGetValue((section, key), out var text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue;
            var entry = new ConfigEntry<T>(this, value);
            // Binding the same section and key twice adds a second entry here and writes the key
            // twice; BepInEx returns the entry already bound.
            my_entries.Add((section, key, description, () => entry.Value));
            Save();
            return entry;
        }

        // writes every bound entry, with its description and current value
        internal void Save()
        {
            var lines = new List<string>();
            foreach (var section in my_entries.GroupBy(e => e.section))
            {
                lines.Add("[" + section.Key + "]");
                foreach (var entry in section)
                {
                    lines.Add("");
                    lines.Add("## " + entry.description);
                    lines.Add(entry.key + " = " + Convert.ToString(entry.value(), CultureInfo.InvariantCulture));
                }
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(my_path));
            File.WriteAllLines(my_path, lines);
        }
    }

    public class ConfigEntry<T>
    {
        private readonly ConfigFile my_file;
        private T my_value;

        internal ConfigEntry(ConfigFile file, T value)
        {
            my_file = file;
            my_value = value;
        }

        public T Value
        {
            get { return my_value; }
            // Setting a value saves the file but raises no SettingChanged event, unlike BepInEx.
            set
            {
                my_value = value;
                my_file.Save();
            }
        }
    }
}
