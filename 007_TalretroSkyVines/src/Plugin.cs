using BepInEx;
using HarmonyLib;
using Jotunn.Utils;
using Jotunn.Managers;

namespace Talretro.SkyVines;

[BepInPlugin(GUID, NAME, VERSION)]
[BepInDependency(Jotunn.Main.ModGuid)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
[SynchronizationMode(AdminOnlyStrictness.Always)]
public class Plugin : BaseUnityPlugin
{
    public const string GUID = "talretro.skyvines";
    public const string NAME = "SkyVines";
    public const string VERSION = "0.0.3";

    internal static BepInEx.Logging.ManualLogSource Log;
    private Harmony _harmony;

    private void Awake()
    {
        Log = Logger;
        Cfg.Bind(Config);
        // Local changes, a reloaded file and values adopted from the server all drop the
        // cached per-plant overrides.
        Config.SettingChanged += (_, _) => Sky.Invalidate();
        Config.ConfigReloaded += (_, _) => Sky.Invalidate();
        SynchronizationManager.OnConfigurationSynchronized += (_, _) => Sky.Invalidate();
        _harmony = new Harmony(GUID);
        _harmony.PatchAll(typeof(Plugin).Assembly);
        Log.LogInfo($"{NAME} {VERSION} loaded");
    }

    private bool _drawing;

    private void Update()
    {
        // Runs one more tick after ShowRays turns off. That tick draws nothing and hides the
        // pooled lines.
        if (!Cfg.ShowRays.Value && !_drawing) return;
        try
        {
            RayDraw.Tick();
            // Tracks ShowRays only after a successful tick, so the tick after switching off still
            // runs.
            _drawing = Cfg.ShowRays.Value;
        }
        catch (System.Exception e)
        {
            Log.LogWarning($"Ray view failed, switching it off: {e.Message}");
            // Switching the setting off stops the per-frame retry, so the warning is logged once
            // rather than every frame. A failure while drawing still gets the one more tick that
            // hides the lines.
            _drawing = Cfg.ShowRays.Value;
            Cfg.ShowRays.Value = false;
        }
    }

    private void OnDestroy()
    {
        // Removes only the patches made under this plugin's Harmony id.
        _harmony?.UnpatchSelf();
    }
}
