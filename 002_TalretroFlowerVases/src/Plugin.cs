/*
 * Loads as a BepInEx plugin that, outside batch mode, binds the settings and applies every Harmony
 * patch in the assembly. One of those patches runs after each container's Awake and adds a
 * PotBouquet component when the object's name, with its "(Clone)" suffix removed, matches a
 * configured prefix or an exact extra name. Settings are bound before patching because that patch
 * reads Cfg.Prefixes and Cfg.ExtraPrefabs.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Talretro.FlowerVases
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "talretro.flowervases";
        public const string NAME = "FlowerVases";
        public const string VERSION = "0.0.15";

        internal static BepInEx.Logging.ManualLogSource Log;
        private Harmony _harmony;

        private void Awake()
        {
            // Assigned first so the batch-mode message and every patch can log through the shared
            // static logger.
            Log = Logger;
            // A dedicated server has no UI to show, so stay idle there and apply no patches.
            if (Application.isBatchMode)
            {
                Log.LogInfo(NAME + " " + VERSION + ": dedicated server, nothing to show here; staying idle.");
                return;
            }
            Cfg.Bind(Config);
            _harmony = new Harmony(GUID);
            // Scans this assembly for HarmonyPatch classes, which picks up the container patch and
            // the InventoryGui patches.
            _harmony.PatchAll(typeof(Plugin).Assembly);
            Log.LogInfo(NAME + " " + VERSION + " loaded");
        }

        private void OnDestroy()
        {
            // _harmony stays null when Awake returned early in batch mode.
            if (_harmony != null) _harmony.UnpatchSelf();
        }
    }

    // ---------------------------------------------------------------------
    // Attaching to containers
    //
    // Any container whose prefab name starts with a configured prefix, or is in
    // the extra list, becomes a pot.
    // ---------------------------------------------------------------------
    [HarmonyPatch(typeof(Container), "Awake")]
    internal static class ContainerAwakePatch
    {
        private static void Postfix(Container __instance)
        {
            try
            {
                if (Cfg.Flowers == null || __instance == null) return;
                // Only add the behaviour once.
                if (__instance.GetComponent<PotBouquet>() != null) return;

                string n = __instance.gameObject.name;
                // Ordinal search for the suffix Unity adds to instantiated objects, e.g.
                // "Pot(Clone)" or "Pot (Clone)" both become "Pot" after Substring and Trim.
                int i = n.IndexOf("(Clone)", System.StringComparison.Ordinal);
                if (i >= 0) n = n.Substring(0, i).Trim();
                if (!IsPot(n)) return;

                __instance.gameObject.AddComponent<PotBouquet>();
            }
            catch (System.Exception e)
            {
                // Catching here keeps a failure from being thrown out of the container's own
                // Awake.
                Plugin.Log.LogWarning("FlowerVases: could not attach to a container: " + e.Message);
            }
        }

        /// <summary>
        /// Prefixes match case-insensitively at the start of the name, while extra entries must
        /// equal the whole name. Entries are comma-separated and blank ones are skipped, so with
        /// prefixes "vase_, pot," the name "Pot_large" matches and a trailing comma is harmless.
        /// </summary>
        private static bool IsPot(string prefabName)
        {
            foreach (string p in Cfg.Prefixes.Value.Split(','))
            {
                string t = p.Trim();
                if (t.Length > 0 && prefabName.StartsWith(t, System.StringComparison.OrdinalIgnoreCase)) return true;
            }
            foreach (string p in Cfg.ExtraPrefabs.Value.Split(','))
            {
                string t = p.Trim();
                if (t.Length > 0 && string.Equals(prefabName, t, System.StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
    }
}
