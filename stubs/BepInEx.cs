// Small working replacement for the BepInEx mod loader's plugin base, settings file and log, which
// cannot be had here. A plugin gets a log named after it and a settings file at
// BepInEx/config/<GUID>.cfg under the current folder, as in a game folder.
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
    public class BepInPlugin : Attribute
    {
        public readonly string GUID;
        public readonly string Name;
        public readonly string Version;

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; private set; }
        public ConfigFile Config { get; private set; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string m_sourceName;

        public ManualLogSource(string sourceName)
        {
            m_sourceName = sourceName;
        }

        public void LogInfo(object data)
        {
            System.Console.WriteLine("[Info   :" + m_sourceName + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string m_path;
        // Values read from the file, by "Section/Key".
        private readonly Dictionary<string, string> m_saved = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            m_path = path;
            if (!File.Exists(path))
                return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int equals = line.IndexOf('=');
                    m_saved[section + "/" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        // The value from the file when it holds a readable one, else the default, kept within the
        // acceptable values. Saves the file with every entry bound so far.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            object value = defaultValue;
            string text;
            if (m_saved.TryGetValue(section + "/" + key, out text))
                value = ConfigText.Read(text, typeof(T)) ?? value;
            if (configDescription.AcceptableValues != null)
                value = configDescription.AcceptableValues.Clamp(value);

            // Each Bind adds a new entry and writes it to the file, even for a section and key
            // bound before. BepInEx returns the existing entry in that case.
            ConfigEntry<T> entry = new ConfigEntry<T>(section, key, configDescription, (T)value);
            m_entries.Add(entry);
            Save();
            return entry;
        }

        private void Save()
        {
            List<string> sections = new List<string>();
            foreach (ConfigEntryBase entry in m_entries)
            {
                if (!sections.Contains(entry.Section))
                    sections.Add(entry.Section);
            }
            StringBuilder file = new StringBuilder();
            foreach (string section in sections)
            {
                file.Append('[').Append(section).Append("]\n\n");
                foreach (ConfigEntryBase entry in m_entries)
                {
                    if (entry.Section != section)
                        continue;
                    file.Append("## ").Append(entry.Description.Description).Append('\n');
                    // Only the description and the key line are written. BepInEx also writes a
                    // plugin header and comment lines giving each setting's type, its default
                    // value and any acceptable range.
                    file.Append(entry.Key).Append(" = ").Append(ConfigText.Write(entry.BoxedValue)).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(m_path));
            File.WriteAllText(m_path, file.ToString());
        }
    }

    // How values stand in the file: true/false, floats with a dot, text as it is, a key by its
    // KeyCode name and a colour as RRGGBBAA hex.
    internal static class ConfigText
    {
        public static string Write(object value)
        {
            if (value is bool)
                return (bool)value ? "true" : "false";
            if (value is float)
                return ((float)value).ToString(CultureInfo.InvariantCulture);
            if (value is Color)
            {
                Color color = (Color)value;
                return ColorUtility.ToHtmlStringRGB(color) + ColorUtility.Channel(color.a);
            }
            return value.ToString();
        }

        // null when the text cannot be read as the type.
        public static object Read(string text, Type type)
        {
            bool flag;
            float number;
            KeyCode key;
            uint rgba;
            if (type == typeof(string))
                return text;
            if (type == typeof(bool))
                return bool.TryParse(text, out flag) ? (object)flag : null;
            if (type == typeof(float))
                return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? (object)number : null;
            if (type == typeof(KeyboardShortcut))
                return Enum.TryParse(text, out key) ? (object)new KeyboardShortcut(key) : null;
            if (type == typeof(Color) && text.Length == 8 && uint.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rgba))
                return new Color((rgba >> 24) / 255f, (rgba >> 16 & 0xFF) / 255f, (rgba >> 8 & 0xFF) / 255f, (rgba & 0xFF) / 255f);
            return null;
        }
    }

    public abstract class ConfigEntryBase
    {
        public readonly string Section;
        public readonly string Key;
        public readonly ConfigDescription Description;

        protected ConfigEntryBase(string section, string key, ConfigDescription description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        public abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// Setting Value here only stores it: it is not clamped to the acceptable values and the
        /// file is not saved. BepInEx clamps the value, raises SettingChanged and saves the file
        /// when it is set.
        /// </summary>
        public T Value { get; set; }

        internal ConfigEntry(string section, string key, ConfigDescription description, T value)
            : base(section, key, description)
        {
            Value = value;
        }

        public override object BoxedValue
        {
            get { return Value; }
        }
    }

    public class ConfigDescription
    {
        public readonly string Description;
        public readonly AcceptableValueBase AcceptableValues;

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public readonly T MinValue;
        public readonly T MaxValue;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
                return MinValue;
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }
    }

    public struct KeyboardShortcut
    {
        public readonly KeyCode MainKey;

        public KeyboardShortcut(KeyCode mainKey)
        {
            MainKey = mainKey;
        }

        // Pressed this frame.
        public bool IsDown()
        {
            return MainKey != KeyCode.None && Input.GetKeyDown(MainKey);
        }

        public override string ToString()
        {
            return MainKey.ToString();
        }
    }
}
