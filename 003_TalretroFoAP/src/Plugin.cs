using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Talretro.FoAP
{
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "talretro.foap";
        public const string NAME = "FoAP";
        public const string VERSION = "1.8.14";

        internal static BepInEx.Logging.ManualLogSource Log;
        private Harmony _harmony;
        // The object database the power plan was last built from.
        private ObjectDB _planned;

        private void Awake()
        {
            Log = Logger;
            // Config is bound before patching, since the patches read Cfg entries as soon as they
            // run.
            Cfg.Bind(Config);
            ArmorBonus.Reload();
            // Local changes, a reloaded file and values adopted from the server all rebuild the
            // plan and the armor bonus lists.
            Config.SettingChanged += (_, _) => Refresh();
            Config.ConfigReloaded += (_, _) => Refresh();
            SynchronizationManager.OnConfigurationSynchronized += (_, _) => Refresh();
            _harmony = new Harmony(GUID);
            _harmony.PatchAll(typeof(Plugin).Assembly);
            Log.LogInfo(NAME + " " + VERSION + " loaded");
        }

        private static void Refresh()
        {
            Plan.Apply();
            ArmorBonus.Reload();
        }

        private void Update()
        {
            // The plan is built once the game's object database holds its recipes, and again for
            // every new database.
            ObjectDB db = ObjectDB.instance;
            if (db != null && db != _planned && db.m_recipes != null && db.m_recipes.Count > 0)
            {
                _planned = db;
                Plan.Apply();
            }
            ArmorBonus.Update(Time.deltaTime);
        }

        private void OnDestroy()
        {
            // Removes only the patches made under this GUID.
            if (_harmony != null) _harmony.UnpatchSelf();
        }
    }
}
