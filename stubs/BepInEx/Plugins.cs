// Stand-in for the BepInEx plug-in loader: the plug-in base class, its attributes, the loaded
// plug-in table (the host registers the plug-ins it wants present), the config folder and logging
// to the console.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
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

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType() + " has no BepInPlugin attribute.");
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Fatal and Message are missing here, though BepInEx's LogLevel has them; the levels given
    /// keep BepInEx's values.
    /// </summary>
    public enum LogLevel { Error = 2, Warning = 4, Info = 16, Debug = 32 }

    public static class Logger
    {
        /// <summary>Raised for every line any log source writes.</summary>
        public static event Action<LogLevel, string, string> Written;
        internal static void Write(LogLevel level, string source, string text) => Written?.Invoke(level, source, text);
    }

    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        /// <summary>
        /// Prints to the console itself and then raises the Written event, which BepInEx does not
        /// have. In BepInEx a source only raises its LogEvent, and registered listeners, such as
        /// the console listener, write the line.
        /// </summary>
        private void Log(LogLevel level, object data)
        {
            var text = data?.ToString() ?? "";
            Console.WriteLine($"[{level,-7}:{SourceName,10}] {text}");
            Logger.Write(level, SourceName, text);
        }

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace HarmonyLib
{
    /// <summary>Stand-in for the one HarmonyX member the plug-in calls: it hands on to Lib.Harmony.</summary>
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
