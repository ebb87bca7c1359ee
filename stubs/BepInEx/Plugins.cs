// Stand-in for the loader itself (BepInEx, BepInEx.Bootstrap): the plug-in attribute, the base class with
// its Config and Logger, the loader's paths, and the chain loader that creates each plug-in as a
// component of its manager GameObject (so the engine runs its Awake) and lists it in PluginInfos.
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
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// A plain string here, unlike BepInEx, which parses it into a System.Version.
        /// </summary>
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }
        public string DependencyGUID { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        public static string GameRootPath { get; private set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        internal static void SetGameRoot(string root) => GameRootPath = Path.GetFullPath(root);
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            if (meta == null) throw new InvalidOperationException("Plugin " + GetType() + " has no BepInPlugin attribute.");
            Info = new PluginInfo { Metadata = meta, Instance = this, Location = GetType().Assembly.Location };
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Sets the game folder (BepInEx/config beneath it) and creates the manager object.</summary>
        public static void Initialize(string gameRoot)
        {
            Paths.SetGameRoot(gameRoot);
            Directory.CreateDirectory(Paths.ConfigPath);
            ManagerObject = new GameObject("BepInEx_Manager");
        }

        /// <summary>Loads every plug-in class of the assemblies, in the order found.</summary>
        public static void Start(params Assembly[] assemblies)
        {
            // Dependency attributes are ignored here, unlike BepInEx, which orders plug-ins by
            // their BepInDependency entries and skips any whose dependencies are missing.
            foreach (Assembly a in assemblies)
                foreach (Type t in a.GetTypes())
                    if (!t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null)
                        LoadPlugin(t);
        }

        public static PluginInfo LoadPlugin(Type type)
        {
            var meta = type.GetCustomAttribute<BepInPlugin>();
            var info = new PluginInfo { Metadata = meta, Location = type.Assembly.Location };
            // A second plug-in with the same GUID overwrites the entry and is still created here,
            // unlike BepInEx, which skips duplicate GUIDs.
            PluginInfos[meta.GUID] = info;
            var plugin = (BaseUnityPlugin)ManagerObject.AddComponent(type);
            info.Instance = plugin;
            return info;
        }
    }
}
