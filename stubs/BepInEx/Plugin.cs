// Replacement of the BepInEx mod loader's library: paths, plug-in attributes, plug-in info and the
// plug-in base class.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public static class Paths
    {
        static Paths() => Set(AppContext.BaseDirectory, Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "game"));

        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string ProcessName { get; private set; }

        /// <summary>Points the paths at root/BepInEx and creates its config folder.</summary>
        public static void SetGameRoot(string root, string processName)
        {
            Set(root, processName);
            Directory.CreateDirectory(ConfigPath);
        }

        private static void Set(string root, string processName)
        {
            BepInExRootPath = Path.Combine(Path.GetFullPath(root), "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            ProcessName = processName;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// The version is kept as the given text; BepInEx parses it into a System.Version.
        /// </summary>
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }

        public string ProcessName { get; }
    }

    public class PluginInfo
    {
        internal PluginInfo(Type type, string location)
        {
            Type = type;
            Location = location;
            Metadata = type.GetCustomAttribute<BepInPlugin>();
            Processes = type.GetCustomAttributes<BepInProcess>().ToArray();
            Dependencies = type.GetCustomAttributes<BepInDependency>().ToArray();
        }

        internal Type Type { get; }
        public BepInPlugin Metadata { get; }
        public IEnumerable<BepInProcess> Processes { get; }
        public IEnumerable<BepInDependency> Dependencies { get; }
        public string Location { get; }
        public BaseUnityPlugin Instance { get; internal set; }

        public override string ToString() => $"{Metadata.Name} {Metadata.Version}";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>
        /// The file is made on the first read of Config, with saveOnInit set, so a missing file is
        /// written then; BepInEx makes it in the plug-in's constructor and does not write an empty
        /// one.
        /// </summary>
        private ConfigFile m_config;

        /// <summary>Takes the info the chainloader is loading, or makes one from the class's [BepInPlugin].</summary>
        protected BaseUnityPlugin()
        {
            var type = GetType();
            Info = Chainloader.Loading?.Type == type ? Chainloader.Loading : new PluginInfo(type, type.Assembly.Location);
            if (Info.Metadata == null) throw new InvalidOperationException($"{type} has no [BepInPlugin] attribute.");
            Info.Instance = this;
            Logger = Logging.Logger.CreateLogSource(Info.Metadata.Name);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }

        /// <summary>The plug-in's file &lt;ConfigPath&gt;/&lt;GUID&gt;.cfg, made on first use.</summary>
        public ConfigFile Config => m_config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"), true);
    }
}
