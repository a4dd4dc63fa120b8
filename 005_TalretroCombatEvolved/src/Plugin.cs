/*
 * Loads the combat plug-in: binds the settings and patches the game. Each frame it advances the
 * sprint attack, toggles the hit-volume view with its key and redraws that view. On unload it ends
 * any running sprint attack, then removes the patches.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Utils;

namespace Talretro.CombatEvolved
{
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "talretro.combatevolved";
        public const string NAME = "CombatEvolved";
        public const string VERSION = "0.4.0";

        internal static BepInEx.Logging.ManualLogSource Log;
        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;
            // Cfg.Bind binds PoiseCfg too. Both come before patching, since the patches read their
            // entries as soon as they run.
            Cfg.Bind(Config);
            _harmony = new Harmony(GUID);
            _harmony.PatchAll(typeof(Plugin).Assembly);
            Log.LogInfo(NAME + " " + VERSION + " loaded");
        }

        private void Update()
        {
            Sprint.Tick();
            // The toggle comes before DebugView.Tick, so the lines show or hide in the same frame.
            if (Cfg.DebugKey.Value.IsDown()) Cfg.ShowVol.Value = !Cfg.ShowVol.Value;
            DebugView.Tick();
        }

        private void OnDestroy()
        {
            // A sprint attack still running is ended here, since no patch runs once unpatched.
            Sprint.End("unload");
            if (_harmony != null) _harmony.UnpatchSelf();
        }
    }
}
