// Stand-in for BepInEx 5's plug-in loading, paths and logging: only what src/ and the host call.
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
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; internal set; }
        public static string BepInExConfigPath { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // Each plug-in gets its own config file, named after its GUID, in the config folder.
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
            Logger = new ManualLogSource(metadata.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // The host's part: points Paths at bepInExDir and loads every DLL in its plugins folder.
        public static void Initialize(string bepInExDir)
        {
            Paths.ConfigPath = Path.GetFullPath(Path.Combine(bepInExDir, "config"));
            Paths.BepInExConfigPath = Path.Combine(Paths.ConfigPath, "BepInEx.cfg");
            Directory.CreateDirectory(Paths.ConfigPath);
            var plugins = Path.Combine(bepInExDir, "plugins");
            if (!Directory.Exists(plugins)) return;
            foreach (var dll in Directory.GetFiles(plugins, "*.dll"))
            {
                try { Load(Assembly.LoadFrom(dll)); }
                catch (Exception e) { Log.LogError($"Could not load {Path.GetFileName(dll)}: {e.Message}"); }
            }
        }

        // Creates and wakes each plug-in type of the assembly, its PluginInfo registered first.
        public static void Load(Assembly assembly)
        {
            // Plug-ins start in the order of the assembly's types, with no dependency or version
            // checks, unlike BepInEx's chainloader.
            foreach (var type in assembly.GetTypes())
            {
                var metadata = type.GetCustomAttribute<BepInPlugin>();
                if (metadata == null || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                var info = new PluginInfo { Metadata = metadata };
                PluginInfos[metadata.GUID] = info;
                try
                {
                    info.Instance = (BaseUnityPlugin)Activator.CreateInstance(type, true);
                    info.Instance.SendMessage("Awake");
                    Log.LogInfo($"Loaded {metadata.Name} {metadata.Version}");
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(metadata.GUID);
                    Log.LogError($"Could not start {metadata.GUID}: {(e.InnerException ?? e).Message}");
                }
            }
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        public void LogDebug(object data) => Write("Debug", data);

        /// <summary>
        /// Writes straight to the console; BepInEx's ManualLogSource raises log events that its
        /// listeners write out.
        /// </summary>
        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{sourceName}] {data}");
    }
}
