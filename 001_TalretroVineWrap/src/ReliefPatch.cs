/*
 * Harmony's Prepare hook enables the patch only when all four close-end fields resolve. The prefix
 * then saves each field's value in St, multiplies it by the relief factor for the vine's age, and
 * lets CheckGrow run with the lowered chances. The finalizer writes the saved values back, driven
 * only by St.Set.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Talretro.VineWrap;

/// <summary>
/// While a vine runs CheckGrow, its close-end chances are scaled DOWN by a
/// factor that depends on the relief setting and the vine's age. The original
/// fields are restored afterwards, so nothing persists.
/// </summary>
[HarmonyPatch(typeof(Vine), "CheckGrow")]
internal static class ReliefPatch
{
    /// <summary>
    /// Returning false makes Harmony skip this patch, so Prefix and Finalizer never use a null
    /// FieldInfo.
    /// </summary>
    static bool Prepare()
    {
        return FBranch != null && FHeight != null && FMax != null && FBase != null;
    }

    static void Prefix(Vine __instance, out St __state)
    {
        // The out state must be set on every path. The default leaves Set false, so an early
        // return or a caught exception restores nothing.
        __state = default;
        try
        {
            if (!Cfg.Enabled.Value || !Cfg.ReliefOn.Value || !Guard.On("relief")) return;
            // The larger of the preset's and the config's value is used. Zero or below means no
            // relief.
            float r = Math.Max(Tune.Cur.Relief, Cfg.TipRelief.Value);   // a preset may set its own divider
            if (r <= 0f) return;
            float relax = Probe.RelaxFor(Probe.AgeDays(__instance));
            float f = GrowthPolicy.ReliefFactor(r, relax);
            // A factor this close to one changes almost nothing, so the fields stay untouched.
            if (f >= 0.999f) return;

            __state.Set = true;
            __state.B = (float)FBranch.GetValue(__instance);
            __state.H = (float)FHeight.GetValue(__instance);
            __state.M = (float)FMax.GetValue(__instance);
            __state.C = (float)FBase.GetValue(__instance);
            FBranch.SetValue(__instance, __state.B * f);
            FHeight.SetValue(__instance, __state.H * f);
            FMax.SetValue(__instance, __state.M * f);
            FBase.SetValue(__instance, __state.C * f);
            Stats.Relieved++;
        }
        catch (Exception e) { Guard.Fail("relief", e); }
    }

    /// <summary>
    /// A finalizer runs even when CheckGrow throws, so the saved values are written back either
    /// way.
    /// </summary>
    static void Finalizer(Vine __instance, St __state)
    {
        if (!__state.Set) return;
        try
        {
            FBranch.SetValue(__instance, __state.B);
            FHeight.SetValue(__instance, __state.H);
            FMax.SetValue(__instance, __state.M);
            FBase.SetValue(__instance, __state.C);
        }
        catch (Exception e) { Guard.Fail("relief", e); }
    }

    static readonly FieldInfo FBranch = AccessTools.Field(typeof(Vine), "m_closeEndChancePerBranch");
    static readonly FieldInfo FHeight = AccessTools.Field(typeof(Vine), "m_closeEndChancePerHeight");
    static readonly FieldInfo FMax = AccessTools.Field(typeof(Vine), "m_maxCloseEndChance");
    static readonly FieldInfo FBase = AccessTools.Field(typeof(Vine), "m_closeEndChance");

    struct St
    {
        public bool Set;
        public float B, H, M, C;
    }
}
