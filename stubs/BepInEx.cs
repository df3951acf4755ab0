// Stand-in for the plug-in loader's API (BepInEx, BepInEx.Configuration, BepInEx.Logging), which
// no registry serves: plug-in attribute, config file, keyboard shortcuts and a console log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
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
        /// The version argument is dropped here, whereas BepInEx's attribute keeps it as a Version
        /// property.
        /// </summary>
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } =
            Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(),
                typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// Entries read their value from the file as it was when opened; the file is written again,
    /// with every entry bound so far, after each Bind and each change of a value.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string, string), string> saved =
            new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && equals > 0)
                    saved[(section, line.Substring(0, equals).Trim())] =
                        line.Substring(equals + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue,
            ConfigDescription description)
        {
            ConfigEntryBase bound = entries.Find(entry => entry.Section == section &&
                entry.Key == key);
            if (bound != null) return (ConfigEntry<T>)bound;
            ConfigEntry<T> result = new ConfigEntry<T>(this, section, key, description);
            result.Load(defaultValue, saved.TryGetValue((section, key), out string text) ?
                text : null);
            entries.Add(result);
            Save();
            return result;
        }

        /// <summary>
        /// Writes only the entries bound in this run, so values read from the file for keys that
        /// are never bound are lost; BepInEx keeps such orphaned entries and writes them back.
        /// </summary>
        internal void Save()
        {
            StringBuilder text = new StringBuilder();
            foreach (string section in entries.Select(entry => entry.Section).Distinct())
            {
                text.AppendLine("[" + section + "]");
                foreach (ConfigEntryBase entry in entries.Where(item => item.Section == section))
                    text.AppendLine().AppendLine("## " + entry.Description?.Description)
                        .AppendLine(entry.Key + " = " + entry.Text);
                text.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public ConfigDescription Description { get; protected set; }
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key,
            ConfigDescription description)
        {
            this.file = file;
            Section = section;
            Key = key;
            Description = description;
        }

        public T Value
        {
            get => value;
            // Saves even when the clamped value equals the old one, whereas BepInEx returns
            // without saving or raising SettingChanged in that case.
            set
            {
                this.value = Clamp(value);
                file.Save();
            }
        }

        internal override string Text => Convert.ToString(value, CultureInfo.InvariantCulture);

        /// <summary>
        /// Takes the file's text for this entry where it is readable, else the default.
        /// </summary>
        internal void Load(T defaultValue, string text)
        {
            value = Clamp(defaultValue);
            if (text == null) return;
            try
            {
                value = Clamp(typeof(T) == typeof(KeyboardShortcut) ?
                    (T)(object)KeyboardShortcut.Deserialize(text) : typeof(T).IsEnum ?
                    (T)Enum.Parse(typeof(T), text, true) :
                    (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
            }
            catch (Exception error) when (error is FormatException || error is ArgumentException ||
                error is OverflowException)
            {
            }
        }

        private T Clamp(T given)
        {
            AcceptableValueBase range = Description?.AcceptableValues;
            return range == null ? given : (T)range.Clamp(given);
        }
    }

    public sealed class ConfigDescription
    {
        /// <summary>
        /// The tags are dropped here, whereas BepInEx keeps them in a Tags property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues,
            params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// Any bounds are accepted here, whereas BepInEx throws ArgumentException when the minimum
        /// is above the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }
    }

    /// <summary>
    /// A main key and the modifiers held with it, written as "LeftShift + F5" or "None".
    /// </summary>
    public struct KeyboardShortcut
    {
        private readonly KeyCode[] modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            this.modifiers = modifiers;
        }

        public static KeyboardShortcut Empty => new KeyboardShortcut(KeyCode.None);

        public KeyCode MainKey { get; }

        private IEnumerable<KeyCode> Modifiers => modifiers ?? Enumerable.Empty<KeyCode>();

        public bool IsDown()
        {
            return MainKey != KeyCode.None && Input.GetKeyDown(MainKey) &&
                Modifiers.All(Input.GetKey);
        }

        public override string ToString()
        {
            return MainKey == KeyCode.None ? "None" :
                string.Join(" + ", Modifiers.Append(MainKey));
        }

        public static KeyboardShortcut Deserialize(string text)
        {
            KeyCode[] keys = text.Split('+')
                .Select(part => (KeyCode)Enum.Parse(typeof(KeyCode), part.Trim(), true)).ToArray();
            return new KeyboardShortcut(keys[keys.Length - 1],
                keys.Take(keys.Length - 1).ToArray());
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

        public void LogInfo(object data)
        {
            Console.WriteLine("[Info   :" + SourceName + "] " + data);
        }
    }
}
