using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace Talretro.VineWrap;

/// <summary>
/// Every client must run the mod, with a matching minor version, and config sync uses Jotunn's
/// admin-only strictness.
/// </summary>
[BepInPlugin(GUID, NAME, VERSION)]
[BepInDependency(Jotunn.Main.ModGuid)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
[SynchronizationMode(AdminOnlyStrictness.Always)]
public class Plugin : BaseUnityPlugin
{
    public const string GUID = "talretro.vinewrap";
    public const string NAME = "VineWrap";
    /// <summary>
    /// The minor part of this version is compared between players under the network check.
    /// </summary>
    public const string VERSION = "0.9.2";

    internal static ManualLogSource Log;
    Harmony _harmony;
    bool _drawing;

    void Awake()
    {
        Log = Logger;
        Cfg.Bind(Config);
        Tune.Hook(Config);
        _harmony = new Harmony(GUID);

        // When this check fails nothing is patched, but Update still runs the stats and flat-key
        // ticks.
        if (!Probe.Ok())
        {
            Log.LogWarning("Vine fields changed in this game version; probe is off.");
            return;   // patch nothing when the vine fields are not as expected
        }

        _harmony.PatchAll(typeof(Plugin).Assembly);
        Log.LogInfo(NAME + " " + VERSION + " loaded (wraps only where a real surface is under the new cell; SpawnWraps=false for probe only). Character="
            + Cfg.CharacterPick.Value + ", GrowthMode=" + Cfg.Growth.Value + ", Deterministic=" + Cfg.Deterministic.Value
            + ", AgeCurve=" + Cfg.Curve.Value
            + ", AgeDays=" + Cfg.AgeDays.Value + ", AgeSlowDays=" + Cfg.AgeSlowDays.Value + ", LineageAge=" + Cfg.LineageAge.Value + ", PretendAgeDays=" + Cfg.PretendAgeDays.Value
            + ", AgeSpeed=" + Cfg.AgeSpeed.Value + ", Drape=" + Cfg.DrapeEnabled.Value
            + " (Under " + Cfg.DrapeUnder.Value + ", Hang " + Cfg.DrapeHang.Value + "), Leads=" + Cfg.LeadEnabled.Value
            + ", Caps=" + Cfg.CapsEnabled.Value);
        // Reading Tune.Cur here forces the preset to be chosen at load rather than at the first
        // growth.
        _ = Tune.Cur;   // pick the level now, so a wrong preset name says so at start
    }

    void Update()
    {
        // This stays null until Cfg.Bind has set it.
        if (Cfg.ShowProbes == null) return;   // before the config is bound
        try { Stats.Tick(); } catch (Exception e) { Log.LogWarning("Stats failed: " + e.Message); }
        try { VineData.Tick(); } catch (Exception e) { Log.LogWarning("Flat key failed: " + e.Message); }
        // _drawing gives ProbeDraw.Tick one more call after ShowProbes is switched off; with the
        // recent probes dropped, that call hides every line.
        if (!Cfg.ShowProbes.Value && !_drawing) return;
        try
        {
            if (!Cfg.ShowProbes.Value) Probe.Recent.Clear();
            ProbeDraw.Tick();
            _drawing = Cfg.ShowProbes.Value;
        }
        catch (Exception e)
        {
            Log.LogWarning("Probe view failed, switching it off: " + e.Message);
            // The view is switched off so the same failure is not logged every frame. A failure
            // while drawing still gets the one more call that hides the lines.
            _drawing = Cfg.ShowProbes.Value;
            Cfg.ShowProbes.Value = false;
        }
    }

    void OnDestroy()
    {
        // _harmony is null if Awake stopped before creating it.
        if (_harmony != null) _harmony.UnpatchSelf();
    }
}
