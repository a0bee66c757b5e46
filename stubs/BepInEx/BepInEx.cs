// Stand-in for BepInEx 5, the mod loader that loads the plug-in into the game, which can't be had
// here: only the members that the plug-in, example/ and the tests use.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = new Version(version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        // Only the loader orders plug-ins by their dependencies; the stand-in loads one.
        public BepInDependency(string guid, DependencyFlags flags) { }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; set; } = null!;
        // The plug-in's .dll file.
        public string Location { get; set; } = "";
    }

    public static class Paths
    {
        // The game's BepInEx folder; the game's folder is the working folder.
        public static string BepInExRootPath { get; set; } = Path.GetFullPath("BepInEx");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        // Set up before Awake runs. The loader registers a plug-in's info before it creates the
        // plug-in; one created without it registers its own, located at its own assembly.
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>()!;
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info)) Chainloader.PluginInfos[metadata.GUID] = info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
            Info = info;
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.BepInExRootPath, "config", metadata.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly string _path;
        public ConfigFile(string path) { _path = path; Directory.CreateDirectory(Path.GetDirectoryName(path)!); }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));

        // Reads the entry from the file, or writes it there with its description and default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            string? current = null, text = null;
            foreach (var line in (File.Exists(_path) ? File.ReadAllLines(_path) : new string[0]).Select(x => x.Trim()))
            {
                int split = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) current = line.Substring(1, line.Length - 2).Trim();
                else if (current == section && split > 0 && !line.StartsWith("#") && line.Substring(0, split).Trim() == key) text = line.Substring(split + 1).Trim();
            }
            if (text == null)
            {
                string defaultText = Convert.ToString(defaultValue, CultureInfo.InvariantCulture) ?? "";
                File.AppendAllText(_path, (current == section ? "" : "\n[" + section + "]\n") + "\n## " + description.Description + "\n# Setting type: " + typeof(T).Name + "\n# Default value: " + defaultText + (description.AcceptableValues != null ? "\n# Acceptable values: " + description.AcceptableValues : "") + "\n" + key + " = " + defaultText + "\n");
                return new ConfigEntry<T>(defaultValue);
            }
            // A value that doesn't parse, or that the acceptable values refuse, falls back to the default.
            try
            {
                var value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                return new ConfigEntry<T>(description.AcceptableValues == null || description.AcceptableValues.IsValid(value) ? value : defaultValue);
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException) { return new ConfigEntry<T>(defaultValue); }
        }
    }

    public sealed class ConfigEntry<T>
    {
        public T Value { get; }
        public ConfigEntry(T value) { Value = value; }
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase? AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract bool IsValid(object? value);
    }

    public sealed class AcceptableValueList<T> : AcceptableValueBase
    {
        private readonly T[] _values;
        public AcceptableValueList(params T[] values) { _values = values; }
        public override bool IsValid(object? value) => value is T item && _values.Contains(item);
        public override string ToString() => string.Join(", ", _values);
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _name;
        public ManualLogSource(string name) { _name = name; }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        private void Log(string level, object data) => Console.WriteLine("[" + level.PadRight(7) + ": " + _name + "] " + data);
    }
}

namespace HarmonyLib
{
    // Stand-in for the member that the Harmony build shipped with BepInEx has and Lib.Harmony
    // lacks: removes every patch this Harmony instance made.
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
