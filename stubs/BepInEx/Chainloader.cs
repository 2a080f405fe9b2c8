// Stand-in for BepInEx's chainloader: loads plug-in assemblies, orders the plug-ins by their dependencies and
// makes each one's object (Awake runs), recording them in PluginInfos.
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
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static string ConfigDir { get; private set; }

        static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        public static void Start(IEnumerable<string> pluginPaths, string configDir)
        {
            ConfigDir = Path.GetFullPath(configDir);
            Directory.CreateDirectory(ConfigDir);
            var found = new List<(Type type, PluginInfo info, BepInDependency[] deps)>();
            foreach (var path in pluginPaths)
            {
                Assembly asm;
                try { asm = Load(Path.GetFullPath(path)); }
                catch (Exception e) { Log.LogError($"Could not load [{Path.GetFileName(path)}]: {e.Message}"); continue; }
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types)
                {
                    if (t.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(t)) continue;
                    var meta = t.GetCustomAttribute<BepInPlugin>();
                    // A GUID seen again is skipped silently and the first one found is kept;
                    // BepInEx keeps the copy with the highest version and logs the others as
                    // skipped.
                    if (meta == null || PluginInfos.ContainsKey(meta.GUID) || found.Any(f => f.info.Metadata.GUID == meta.GUID)) continue;
                    found.Add((t, new PluginInfo { Metadata = meta, Location = asm.Location }, t.GetCustomAttributes<BepInDependency>().ToArray()));
                }
            }
            // Dependencies first (hard and soft), otherwise in the order found.
            var order = new List<(Type type, PluginInfo info, BepInDependency[] deps)>();
            void Visit((Type type, PluginInfo info, BepInDependency[] deps) p, HashSet<string> path)
            {
                if (order.Contains(p) || !path.Add(p.info.Metadata.GUID)) return;
                foreach (var d in p.deps)
                    foreach (var q in found.Where(f => f.info.Metadata.GUID == d.DependencyGUID)) Visit(q, path);
                order.Add(p);
            }
            foreach (var p in found) Visit(p, new HashSet<string>());

            foreach (var (type, info, deps) in order)
            {
                var missing = deps.FirstOrDefault(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0
                                                       && !PluginInfos.ContainsKey(d.DependencyGUID));
                if (missing != null)
                {
                    Log.LogError($"Could not load [{info}] because it has a missing dependency: {missing.DependencyGUID}");
                    continue;
                }
                Log.LogInfo($"Loading [{info}]");
                PluginInfos[info.Metadata.GUID] = info;
                try
                {
                    // Each plug-in gets its own GameObject named by its GUID here; BepInEx 5 adds
                    // every plug-in as a component of one shared manager object.
                    var go = new GameObject(info.Metadata.GUID);
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    info.Instance = (BaseUnityPlugin)go.AddComponent(type);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(info.Metadata.GUID);
                    Log.LogError($"Error loading [{info}]: {e}");
                }
            }
            Log.LogMessage("Chainloader startup complete");
        }

        // An assembly of that name already loaded (or found by the app's own probing) is reused; else the file.
        static Assembly Load(string path)
        {
            var name = AssemblyName.GetAssemblyName(path);
            var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name);
            if (asm != null) return asm;
            try { return Assembly.Load(name); }
            catch (FileNotFoundException) { return Assembly.LoadFrom(path); }
        }
    }
}
