// Stand-in for the BepInEx plug-in loader: the plug-in base class, its attributes, the paths and the Chainloader.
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
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInIncompatibility : Attribute
    {
        public BepInIncompatibility(string IncompatibilityGUID) { this.IncompatibilityGUID = IncompatibilityGUID; }
        public string IncompatibilityGUID { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
        public Type Type { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = meta, Instance = this, Type = GetType(), Location = GetType().Assembly.Location };
            // Metadata is used without a null check, so a subclass lacking [BepInPlugin] fails
            // here with a NullReferenceException; BepInEx throws an InvalidOperationException
            // saying the attribute is missing.
            Logger = Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
        }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; private set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        /// <summary>Puts the BepInEx folder under a game folder of the host's choosing.</summary>
        public static void SetGameRoot(string gameRoot) { BepInExRootPath = Path.Combine(gameRoot, "BepInEx"); Directory.CreateDirectory(ConfigPath); }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }
        private static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");

        /// <summary>Finds the [BepInPlugin] classes in the assemblies, orders them by their dependencies,
        /// drops those with a missing hard dependency or an incompatible plug-in, and adds the rest to the manager object.</summary>
        public static void Load(IEnumerable<Assembly> assemblies)
        {
            if (ManagerObject == null) { ManagerObject = new GameObject("BepInEx_Manager"); UnityEngine.Object.DontDestroyOnLoad(ManagerObject); }
            var found = new Dictionary<string, Type>();
            foreach (var asm in assemblies)
                foreach (var t in SafeTypes(asm))
                {
                    var meta = t.GetCustomAttribute<BepInPlugin>();
                    if (meta == null || !typeof(BaseUnityPlugin).IsAssignableFrom(t) || t.IsAbstract) continue;
                    found[meta.GUID] = t;
                }
            Log.LogInfo($"{found.Count} plugins to load");
            var ordered = new List<string>();
            var visiting = new HashSet<string>();
            void Visit(string guid)
            {
                if (ordered.Contains(guid) || !visiting.Add(guid)) return;
                foreach (var d in found[guid].GetCustomAttributes<BepInDependency>())
                    if (found.ContainsKey(d.DependencyGUID)) Visit(d.DependencyGUID);
                ordered.Add(guid);
            }
            foreach (var g in found.Keys.OrderBy(g => g)) Visit(g);

            foreach (var guid in ordered)
            {
                var t = found[guid];
                var meta = t.GetCustomAttribute<BepInPlugin>();
                var missing = t.GetCustomAttributes<BepInDependency>()
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID)).ToList();
                if (missing.Count > 0)
                {
                    Log.LogError($"Could not load [{meta.Name} {meta.Version}] because it has missing dependencies: {string.Join(", ", missing.Select(d => d.DependencyGUID))}");
                    continue;
                }
                var clash = t.GetCustomAttributes<BepInIncompatibility>().Where(i => PluginInfos.ContainsKey(i.IncompatibilityGUID) || found.ContainsKey(i.IncompatibilityGUID)).ToList();
                if (clash.Count > 0)
                {
                    Log.LogError($"Could not load [{meta.Name} {meta.Version}] because it is incompatible with: {string.Join(", ", clash.Select(i => i.IncompatibilityGUID))}");
                    continue;
                }
                Log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                try
                {
                    var p = (BaseUnityPlugin)ManagerObject.AddComponent(t);
                    PluginInfos[guid] = p.Info;
                }
                catch (Exception e) { Log.LogError($"Error loading [{meta.Name}]: {e}"); }
            }
            Log.LogMessage("Chainloader startup complete");
        }

        private static IEnumerable<Type> SafeTypes(Assembly a)
        {
            try { return a.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public static class Logger
    {
        /// <summary>Every line written by any log source, in order.</summary>
        public static readonly List<string> Lines = new List<string>();
        public static bool Echo = true;
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
        /// <summary>
        /// Every line goes to this list and, while Echo is true, to the console; BepInEx instead
        /// hands log events to its registered listeners.
        /// </summary>
        internal static void Write(string line) { lock (Lines) Lines.Add(line); if (Echo) Console.WriteLine(line); }
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void Log(LogLevel level, object data) => Logger.Write($"[{level,-7}:{SourceName,10}] {data}");
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>BepInEx's Harmony member: removes only the patches made under this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
