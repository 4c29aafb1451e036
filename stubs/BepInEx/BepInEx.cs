// Stand-in for the BepInEx 5 mod loader (assembly BepInEx): the plugin attribute, the plugin base class with its
// Logger and Config, the config path, a ConfigFile that reads and writes BepInEx-style .cfg files, and a console
// log source. The host does the loader's part of finding and starting plugins.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using IniParser;
using IniParser.Model;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; private set; }
        public string Name { get; private set; }
        public string Version { get; private set; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name; this.Version = Version;
        }
    }

    public static class Paths
    {
        public static string ConfigPath
        {
            // Built from the current working directory here, while BepInEx puts the config folder
            // under its own install root.
            get { return Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config"); }
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; private set; }
        public ConfigFile Config { get; private set; }

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), false);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; private set; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }

        /// <summary>
        /// Writes straight to the console here, where BepInEx hands the event to its registered log
        /// listeners.
        /// </summary>
        private void Log(string level, object data)
        {
            Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string _path;
        // Every value in the file, bound or not, so that saving keeps what other code wrote there.
        private readonly IniData _data;
        private readonly Dictionary<string, string> _descriptions = new Dictionary<string, string>();

        // Off, Bind and setting a value change only what is held here, and the file stays as it is.
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            _path = configPath;
            var parser = new FileIniDataParser();
            parser.Parser.Configuration.CommentString = "#";
            _data = File.Exists(configPath) ? parser.ReadFile(configPath) : new IniData();
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            string text = _data[section][key];
            if (text != null)
            {
                // Convert.ChangeType cannot turn text into an enum, so an enum entry keeps its
                // default here, while BepInEx parses enum names. Each Bind here also makes a new
                // entry, where BepInEx returns the entry already bound for that key.
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception) { }
            }
            _descriptions[section + "\n" + key] = description;
            Write(section, key, value);
            return new ConfigEntry<T>(this, section, key, value);
        }

        internal void Write(string section, string key, object value)
        {
            _data[section][key] = value is bool ? value.ToString().ToLowerInvariant()
                                                : Convert.ToString(value, CultureInfo.InvariantCulture);
            if (SaveOnConfigSet) Save();
        }

        private void Save()
        {
            var text = new StringBuilder();
            foreach (SectionData section in _data.Sections)
            {
                text.Append("[").Append(section.SectionName).AppendLine("]").AppendLine();
                foreach (KeyData key in section.Keys)
                {
                    string description;
                    if (_descriptions.TryGetValue(section.SectionName + "\n" + key.KeyName, out description))
                        text.Append("## ").AppendLine(description);
                    text.Append(key.KeyName).Append(" = ").AppendLine(key.Value).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, text.ToString());
        }
    }

    public sealed class ConfigEntry<T>
    {
        private readonly ConfigFile _file;
        private readonly string _section, _key;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T value)
        {
            _file = file; _section = section; _key = key; _value = value;
        }

        public T Value
        {
            get { return _value; }
            set { _value = value; _file.Write(_section, _key, value); }
        }
    }
}
