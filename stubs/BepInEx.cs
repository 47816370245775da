// Ersättning (stand-in) för BepInEx 5: BepInEx, BepInEx.Configuration och BepInEx.Logging, bara det
// som pluginet anropar. Loggen skrivs till konsolen som BepInEx gör; inställningar läses ur
// BepInEx/config/<GUID>.cfg under arbetsmappen om filen finns.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
        public string GUID { get; }
        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }
        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName,10}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{SourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        // Rader "Nyckel = Värde" under [Sektion]; # inleder en kommentar.
        public ConfigFile(string configPath)
        {
            if (!File.Exists(configPath)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                var line = raw.Trim();
                var eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
                else if (eq > 0 && !line.StartsWith("#")) values[section + "." + line[..eq].Trim()] = line[(eq + 1)..].Trim();
            }
        }

        /// <summary>
        /// BepInEx writes missing defaults and descriptions to the .cfg file; this stub only reads
        /// the file and ignores the description.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            new ConfigEntry<T> { Value = values.TryGetValue(section + "." + key, out var text) ? Parse<T>(text) : defaultValue };

        private static T Parse<T>(string text) => typeof(T) == typeof(KeyboardShortcut)
            ? (T)(object)new KeyboardShortcut((KeyCode)Enum.Parse(typeof(KeyCode), text, true))
            : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
    }

    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey) => MainKey = mainKey;
        public KeyCode MainKey { get; }
        /// <summary>
        /// BepInEx also requires the shortcut's modifier keys to be held; this stub checks only the
        /// main key.
        /// </summary>
        public bool IsDown() => Input.GetKeyDown(MainKey);
    }
}
