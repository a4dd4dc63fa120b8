/*
 * Connects the configuration to SkyRule and hooks the result into the game. A Harmony postfix on
 * Plant.HaveRoof resolves the settings for the plant's prefab, casts the rays with Unity physics
 * on the game's roof mask, and replaces the game's answer. The parsed overrides live in static
 * state that Plugin clears on any setting change.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Talretro.SkyVines;

// Thin BepInEx wiring only. The rule itself is in SkyRule.
internal static class Sky
{
    private static Dictionary<string, SkySettings> s_overrides;
    private static string s_overrideText;
    private static FieldInfo s_maskField;
    private static bool s_warnedFailure;

    internal static void Invalidate() => s_overrides = null;

    internal static SkySettings Defaults() => new()
    {
        MaxHeight = Cfg.MaxRoofHeight.Value,
        Rays = Cfg.RingRays.Value,
        Radius = Cfg.RingRadius.Value,
        TiltDeg = Cfg.RingTilt.Value,
        SharePercent = Cfg.BlockedShare.Value,
        Off = false
    };

    internal static string PrefabName(Plant p)
    {
        string n = p.gameObject.name;
        int i = n.IndexOf("(Clone)", System.StringComparison.Ordinal);
        // 'Beech_Sapling(Clone)' becomes 'Beech_Sapling', which is the form matched
        // case-insensitively against override keys.
        return (i >= 0 ? n.Substring(0, i) : n).Trim();
    }

    internal static SkySettings Resolve(Plant p)
    {
        SkySettings s = Defaults();
        string text = Cfg.PerPlant.Value ?? "";
        // The parsed overrides hold a copy of the defaults from when they were parsed. A change to
        // any other sky setting reaches them only after Invalidate clears the cache.
        if (s_overrides == null || s_overrideText != text)
        {
            System.Collections.Generic.List<string> errs = new();
            s_overrides = SkyRule.ParseOverrides(text, s, errs);
            s_overrideText = text;
            foreach (string e in errs) Plugin.Log.LogWarning($"PerPlantOverrides: {e}");
        }
        return s_overrides.TryGetValue(PrefabName(p), out SkySettings o) ? o : s;
    }

    internal static int Mask()
    {
        s_maskField ??= AccessTools.Field(typeof(Plant), "m_roofMask");
        // The field is read as a static. A missing field or a zero mask falls back to the three
        // named layers.
        int m = s_maskField != null ? (int)s_maskField.GetValue(null) : 0;
        return m != 0 ? m : LayerMask.GetMask("Default", "static_solid", "piece");
    }

    internal static SkyResult Check(Plant p, SkySettings s)
    {
        Vector3 origin = p.transform.position;
        int mask = Mask();
        return SkyRule.Evaluate(s, ray => Physics.Raycast(origin + new Vector3(ray.Dx, 0, ray.Dz),
            new Vector3(ray.Ux, ray.Uy, ray.Uz), ray.Length, mask));
    }

    internal static void Fail(System.Exception e)
    {
        // Only the first failure is logged. Later failures return silently, and the postfix leaves
        // the game's result as it is.
        if (s_warnedFailure) return;
        s_warnedFailure = true;
        Plugin.Log.LogError($"Sky check failed, using the game's own result from now on for failing plants: {e}");
    }
}

[HarmonyPatch(typeof(Plant), "HaveRoof")]
internal static class HaveRoofPatch
{
    private static void Postfix(Plant __instance, ref bool __result)
    {
        // Only a roofed result is looked at again, so the patch can turn roofed into open but
        // never open into roofed. For example, 5 of 9 rays hitting at 60% gives OPEN, and an off
        // plant always counts as open.
        if (!__result) return;       // no roof on the game's own ray: keep that
        if (!Cfg.Enabled.Value) return;
        try
        {
            SkySettings s = Sky.Resolve(__instance);
            SkyResult r = Sky.Check(__instance, s);
            if (Cfg.LogDecisions.Value)
                Plugin.Log.LogInfo($"{Sky.PrefabName(__instance)} at {__instance.transform.position:0.0}: " +
                    $"{r.Hits}/{r.Total} rays hit within {s.MaxHeight:0.#} m (tilt {s.TiltDeg:0.#}), need {s.SharePercent:0.#}% -> " +
                    (s.Off ? "never needs sky" : r.Roofed ? "roofed" : "OPEN"));
            __result = r.Roofed;
        }
        catch (System.Exception e) { Sky.Fail(e); }
    }
}
