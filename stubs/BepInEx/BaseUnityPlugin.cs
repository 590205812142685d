/*
 * Stand-in for the BepInEx 5 mod loader's plugin base, written for this plugin: the BepInPlugin
 * attribute, BaseUnityPlugin with its Config (a ConfigFile at Paths.ConfigPath/<GUID>.cfg) and
 * Logger, and the Chainloader that creates each plugin the way the loader does: a GameObject
 * kept across scenes with the plugin component added, so its Awake runs, registered in
 * PluginInfos under its GUID.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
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
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException("A plugin needs a BepInPlugin attribute.");
            Info = new PluginInfo { Metadata = meta, Instance = this };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false,
                meta.Name, meta.GUID, meta.Version.ToString());
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Loads every plugin class of the assembly file.</summary>
        public static void LoadPlugins(string assemblyPath) =>
            LoadPlugins(Assembly.LoadFrom(Path.GetFullPath(assemblyPath)), assemblyPath);

        public static void LoadPlugins(Assembly assembly, string location = null)
        {
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            foreach (var type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var meta = type.GetCustomAttribute<BepInPlugin>();
                if (meta == null || PluginInfos.ContainsKey(meta.GUID)) continue;
                var info = new PluginInfo { Metadata = meta, Location = location ?? assembly.Location };
                PluginInfos[meta.GUID] = info;
                info.Instance = (BaseUnityPlugin)manager.AddComponent(type);
            }
        }
    }
}
