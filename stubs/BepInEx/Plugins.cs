// Stand-in for the BepInEx mod loader: [BepInPlugin], BaseUnityPlugin (its Logger, Config and Info),
// the folders under the player's game folder, and the Chainloader, which loads a plugin DLL the way the
// loader does: every [BepInPlugin] class deriving BaseUnityPlugin goes on the manager object (which
// sends it Awake) and into PluginInfos.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public sealed class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; private set; } = "BepInEx";
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

        // The player's game folder, which holds BepInEx/config and BepInEx/LogOutput.log.
        public static void SetGameRoot(string folder) => BepInExRootPath = Path.Combine(folder, "BepInEx");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Instance = this };
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), metadata);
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
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
        static GameObject _manager;

        public static void Load(string path)
        {
            path = Path.GetFullPath(path);
            var context = AssemblyLoadContext.GetLoadContext(typeof(Chainloader).Assembly);
            // A plugin's own libraries lie beside it.
            context.Resolving += (ctx, name) =>
            {
                var beside = Path.Combine(Path.GetDirectoryName(path), name.Name + ".dll");
                return File.Exists(beside) ? ctx.LoadFromAssemblyPath(beside) : null;
            };
            var assembly = context.LoadFromAssemblyPath(path);
            _manager ??= new GameObject("BepInEx_Manager") { hideFlags = HideFlags.HideAndDontSave };
            foreach (var type in assembly.GetTypes().Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t)))
            {
                var metadata = type.GetCustomAttribute<BepInPlugin>();
                if (metadata == null) continue;
                var plugin = (BaseUnityPlugin)_manager.AddComponent(type);
                PluginInfos[metadata.GUID] = plugin.Info;
            }
        }
    }
}
