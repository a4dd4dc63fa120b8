/*
 * BepInEx entry point for the mod, which depends on Jotunn. Jotunn is told that every client must
 * have the mod at a matching minor version and that admin-only entries are always synced. Awake
 * stores the logger for BuffGame, binds the config before patching so the patches find their
 * entries, and applies every Harmony patch in the assembly. OnDestroy removes them again.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Utils;

namespace Talretro.Bossbound
{
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "talretro.bossbound";
        public const string NAME = "Bossbound";
        public const string VERSION = "0.1.1";

        internal static BepInEx.Logging.ManualLogSource Log;
        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;
            Cfg.Bind(Config);
            _harmony = new Harmony(GUID);
            // Finds all HarmonyPatch classes in this assembly, including the three in BuffGame.cs.
            _harmony.PatchAll(typeof(Plugin).Assembly);
            Log.LogInfo(NAME + " " + VERSION + " loaded");
        }

        private void OnDestroy()
        {
            // Removes only the patches applied under this GUID.
            if (_harmony != null) _harmony.UnpatchSelf();
        }
    }
}
