using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Talretro.Host
{
    /// <summary>
    /// Plays the host's part: sets up the stand-in game, lets the Chainloader load the plug-ins the way
    /// BepInEx does, and leaves the frames to the caller. The start and the tests both boot through here.
    /// </summary>
    public static partial class Boot
    {
        public static Player LocalPlayer { get; private set; }
        public static ZoneSystem World { get; private set; }
        /// <summary>The prefab scene and the item database; they wake once the plug-ins are loaded, as the game opens its world.</summary>
        public static ZNetScene Scene { get; private set; }
        public static ObjectDB Items { get; private set; }
        public static bool Started { get; private set; }

        /// <summary>Boots once per process, with the BepInEx folder under <paramref name="gameRoot"/>.</summary>
        public static void Start(string gameRoot)
        {
            if (Started) return;
            Started = true;
            Paths.SetGameRoot(gameRoot);
            SetUpGame();
            Chainloader.Load(PluginAssemblies());
            Items.gameObject.SetActive(true);
            Scene.gameObject.SetActive(true);
            Engine.Frame();
        }

        private static void SetUpGame()
        {
            World = new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
            Items = Asleep("_ObjectDB").AddComponent<ObjectDB>();
            Scene = Asleep("_ZNetScene").AddComponent<ZNetScene>();
            LocalPlayer = new GameObject("Player").AddComponent<Player>();
            Player.m_localPlayer = LocalPlayer;
            SetUp001(); SetUp002(); SetUp003(); SetUp004(); SetUp005(); SetUp006(); SetUp007();
        }

        private static GameObject Asleep(string name) { var g = new GameObject(name); g.SetActive(false); return g; }

        // Each plug-in folder's part of the game's set-up (prefabs and objects its jobs look up), in host/Setup.NNN.cs.
        static partial void SetUp001();
        static partial void SetUp002();
        static partial void SetUp003();
        static partial void SetUp004();
        static partial void SetUp005();
        static partial void SetUp006();
        static partial void SetUp007();

        /// <summary>The Jotunn library and the plug-in assemblies beside the host, as BepInEx's plugins folder holds them.</summary>
        public static IEnumerable<Assembly> PluginAssemblies()
        {
            yield return typeof(Jotunn.Main).Assembly;
            var dir = Path.GetDirectoryName(typeof(Boot).Assembly.Location);
            foreach (var f in Directory.GetFiles(dir, "Talretro*.dll").OrderBy(f => f))
                if (!f.EndsWith(".Tests.dll")) yield return Assembly.Load(AssemblyName.GetAssemblyName(f));
        }

        public static T Plugin<T>() where T : BaseUnityPlugin
            => (T)Chainloader.PluginInfos.Values.First(p => p.Instance is T).Instance;
    }
}
