// Stand-in of the BepInEx mod loader's chainloader: finds the plug-ins in a folder's DLLs and creates
// them on one manager object, dependencies first.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = Logger.Internal;

        /// <summary>The plug-in being created, picked up by BaseUnityPlugin's constructor.</summary>
        internal static PluginInfo Loading;

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        public static void LoadPlugins(string folder, string processName)
        {
            var found = new Dictionary<string, PluginInfo>();
            // Only DLLs directly in the given folder are scanned, each by loading its assembly;
            // BepInEx's chainloader also searches the subfolders of its plugins folder.
            foreach (var dll in Directory.GetFiles(folder, "*.dll").OrderBy(f => f, StringComparer.Ordinal))
                foreach (var type in LoadableTypes(dll))
                {
                    var info = TryGetInfo(type, dll);
                    if (info == null) continue;
                    // A plug-in whose GUID was already found is skipped, so the first one in
                    // file-name order wins; BepInEx keeps the highest version among duplicates.
                    string guid = info.Metadata.GUID;
                    if (info.Processes.Any() && !info.Processes.Any(p => SameProcess(p.ProcessName, processName)))
                        Log.LogInfo($"Skipping [{info}]: not made for process {processName}");
                    else if (PluginInfos.ContainsKey(guid) || found.ContainsKey(guid))
                        Log.LogWarning($"Skipping [{info}]: a plug-in with GUID {guid} is already loaded");
                    else
                        found[guid] = info;
                }

            bool removed;
            do
            {
                removed = false;
                foreach (var info in found.Values.ToArray())
                {
                    var missing = info.Dependencies.FirstOrDefault(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0
                        && !found.ContainsKey(d.DependencyGUID) && !PluginInfos.ContainsKey(d.DependencyGUID));
                    if (missing == null) continue;
                    Log.LogWarning($"Skipping [{info}]: it needs the missing plug-in {missing.DependencyGUID}");
                    found.Remove(info.Metadata.GUID);
                    removed = true;
                }
            }
            while (removed);

            var order = new List<PluginInfo>();
            var visited = new HashSet<string>();
            void Visit(PluginInfo info)
            {
                if (!visited.Add(info.Metadata.GUID)) return;
                foreach (var d in info.Dependencies)
                    if (found.TryGetValue(d.DependencyGUID, out var dependency)) Visit(dependency);
                order.Add(info);
            }
            foreach (var guid in found.Keys.OrderBy(g => g, StringComparer.Ordinal)) Visit(found[guid]);

            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            foreach (var info in order)
            {
                Log.LogInfo($"Loading [{info}]");
                PluginInfos[info.Metadata.GUID] = info;
                Loading = info;
                try
                {
                    ManagerObject.AddComponent(info.Type);
                }
                catch (Exception e)
                {
                    // Plug-ins that depend on one that failed here are still created; BepInEx
                    // skips them.
                    PluginInfos.Remove(info.Metadata.GUID);
                    Log.LogError($"Error loading [{info}]: {(e is TargetInvocationException t ? t.InnerException : e)}");
                }
                finally
                {
                    Loading = null;
                }
            }
        }

        /// <summary>"valheim.exe" and "valheim.x86_64" both name the process "valheim".</summary>
        private static bool SameProcess(string a, string b) =>
            string.Equals(Path.GetFileNameWithoutExtension(a), Path.GetFileNameWithoutExtension(b), StringComparison.OrdinalIgnoreCase);

        private static IEnumerable<Type> LoadableTypes(string dll)
        {
            try
            {
                return Assembly.LoadFrom(dll).GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
            catch (Exception)
            {
                return Type.EmptyTypes;
            }
        }

        private static PluginInfo TryGetInfo(Type type, string dll)
        {
            try
            {
                if (type.IsAbstract || !type.IsSubclassOf(typeof(BaseUnityPlugin))) return null;
                var info = new PluginInfo(type, dll);
                return info.Metadata == null ? null : info;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
