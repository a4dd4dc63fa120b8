/*
 * Patches the game's vine growth check so that a side growth the game declines can instead become
 * a cell wrapped around a building corner. Prefix records the vine's state and the grow sensor's
 * position, and Postfix compares the vine against that record after the game's own check has run.
 * When the game grew by itself, Postfix only passes flat, scale and lineage data to the new cell.
 * Otherwise the growth passes a chain of gates: hanging, gaps, amount, chance, probe result,
 * existing cover, other mods and blockers. Each gate either returns, usually after scheduling a
 * retry through Probe.Retry, or falls through to Probe.GrowAt.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Talretro.VineWrap
{
    [HarmonyPatch(typeof(Vine), "CheckGrow")]
    internal static class CheckGrowPatch
    {
        /// <summary>
        /// While set, Postfix does nothing; the catch block clears it so a thrown probe cannot
        /// leave it set.
        /// </summary>
        internal static bool Busy;

        /// <summary>
        /// Harmony calls Prepare before patching and skips the whole patch when it returns false,
        /// so nothing here runs unless Probe.Ok() succeeds.
        /// </summary>
        private static bool Prepare() => Probe.Ok();

        /// <summary>
        /// Harmony hands this from Prefix to Postfix through __state; when the mod is disabled it
        /// stays default.
        /// </summary>
        private struct St { public int State; public Vector3 Sensor; }
        private static readonly System.Reflection.FieldInfo FState = AccessTools.Field(typeof(Vine), "m_vineState");
        private static readonly System.Reflection.FieldInfo FGrow = AccessTools.Field(typeof(Vine), "m_sensorGrow");

        /// <summary>
        /// The sensor's local offset is zeroed before its world position is read, so Sensor holds
        /// the position of its parent's origin rather than wherever the offset last put it.
        /// </summary>
        private static void Prefix(Vine __instance, out St __state)
        {
            __state = default;
            if (!Cfg.Enabled.Value) return;
            __state.State = Convert.ToInt32(FState.GetValue(__instance));
            var g = (BoxCollider)FGrow.GetValue(__instance);
            if (g != null)
            {
                g.transform.localPosition = Vector3.zero;
                __state.Sensor = g.transform.position;
            }
        }

        private static void Postfix(Vine __instance, ref int __result, St __state, object[] __args)
        {
            if (Busy || !Cfg.Enabled.Value) return;
            try
            {
                Diag.Prefab(__instance);

                // A nonzero result means the game's own roll produced a cell; that cell only
                // inherits data here and no wrap is tried.
                if (__result != 0)
                {
                    // The game grew (on its own roll) - not us.
                    VineData.InheritFlat(__instance);
                    VineData.InheritScale(__instance);
                    var pos0 = (Vector3)__args[0];
                    // A near-zero step vector marks a root growth, which has no side direction to
                    // record in the lineage.
                    if (pos0.sqrMagnitude > 1e-6f)
                    {
                        // The new cell is looked up as the newest vine within 4 units of this one.
                        var born = VineData.NewestNear(
                            __instance, __instance.transform.position, 4f);
                        if (born != null)
                            Lineage.OnGrown(
                                __instance, born, Probe.Unit(pos0),
                                Probe.RelaxFor(Probe.AgeDays(__instance)), Tune.Cur);
                    }
                    return; // game's step
                }
                // If CheckGrow changed the vine's state, the call did something other than decline
                // a side growth, so it is left alone.
                if (Convert.ToInt32(FState.GetValue(__instance)) != __state.State) return;

                var pos = (Vector3)__args[0];
                if (pos.sqrMagnitude < 1e-6f) return; // root: not a side growth

                // The key ties retries to this vine and step; while its delay is pending, the
                // whole attempt is skipped.
                long key = Probe.RetryKey(__instance, pos);
                if (Probe.Waiting(key)) return;

                var t0 = Tune.Cur;
                bool rnd = Cfg.Growth.Value == GrowthMode.Random;
                // Deterministic mode: the world's answers replace our rolls,
                // so a load replays exactly. The game's own pick stays random.
                bool det = !rnd && Cfg.Deterministic.Value;
                bool wrapOn = Cfg.SpawnWraps.Value;
                float ageDays = Probe.AgeDays(__instance);
                float relax = Probe.RelaxFor(ageDays);
                var stepUnit = Probe.Unit(pos);

                var here = __instance.transform.position;
                // The position is snapped to a quarter-unit grid so that hashed rolls stay the
                // same for a spot across loads, for example x = 1.37 gives 5.48, which rounds to
                // 5. The salts passed to Hash01 (1, 13, 14) give independent rolls from the same
                // cell.
                int kx = Mathf.RoundToInt(here.x * 4f);
                int ky = Mathf.RoundToInt(here.y * 4f);
                int kz = Mathf.RoundToInt(here.z * 4f);

                // A hanging vine grows down its own string.
                if (Drape.HangOf(__instance) > 0)
                {
                    // A hanging vine ends here whether or not TryHang grows anything.
                    if (wrapOn)
                        Drape.TryHang(__instance, stepUnit, false, relax, t0,
                        __args, det ? WrapPolicy.Hash01(kx, ky, kz, 13) : UnityEngine.Random.value,
                        Probe.StepSize(__instance), key);
                    return;
                }

                if (wrapOn)
                {
                    // Gaps use a coarser 2-unit grid so whole patches share one decision, for
                    // example x = 3.2 gives 1.6, which rounds to 2.
                    int gx = Mathf.RoundToInt(here.x / 2f);
                    int gy = Mathf.RoundToInt(here.y / 2f);
                    int gz = Mathf.RoundToInt(here.z / 2f);
                    if (WrapPolicy.InGap(WrapPolicy.Hash01(gx, gy, gz, 7),
                        t0.Patchiness))
                    {
                        // Outside Random mode a gap always holds. In Random mode GapHolds may let
                        // it erode, and each erosion is counted in GapFills.
                        if (!rnd || GrowthPolicy.GapHolds(relax,
                            Cfg.GapErode.Value, UnityEngine.Random.value))
                        {
                            Probe.Retry(key, 3f); // revisited, never permanent
                            return;
                        }
                        Stats.GapFills++;
                    }

                    // Wrap amount: the share of wall growths that go around a corner.
                    if (det && WrapPolicy.Hash01(kx, ky, kz, 1) * 100f
                        >= t0.WrapAmount)
                    {
                        Probe.Retry(key, 3f);
                        return;
                    }

                    // Random mode rolls twice, first whether to try at all and then whether to
                    // wrap, and both thresholds grow easier with relax.
                    if (rnd)
                    {
                        Stats.Tries++;
                        var chance = GrowthPolicy.AttemptChance(
                            Cfg.RandomBaseChance.Value, relax);
                        if (UnityEngine.Random.value >= chance)
                        {
                            Stats.TryWaits++;
                            Probe.Retry(key, 1f);
                            return;
                        }
                        if (UnityEngine.Random.value >= GrowthPolicy.WrapChance(
                            t0.WrapAmount, relax))
                        {
                            Probe.Retry(key, 1f);
                            return;
                        }
                    }
                }

                // Only Random mode draws a relax value for this attempt; the other modes use the
                // vine's age relax directly.
                float picked = rnd
                    ? GrowthPolicy.AttemptRelax(relax, UnityEngine.Random.value)
                    : relax;
                float dr = det
                    ? WrapPolicy.Hash01(kx, ky, kz, 14)
                    : UnityEngine.Random.value;
                bool makeDrape = Drape.UnderOn() && dr < t0.DrapeChance;
                var r = Probe.Run(__instance, __state.Sensor, pos, ageDays, picked, makeDrape, rnd);
                if (r == null) return;

                // When the probe refused because it found no surface or found an Under face, a
                // hanging growth is tried instead, and success ends the call.
                if (wrapOn && !r.Allowed && (!r.Found || r.Dir == WrapDir.Under))
                    if (Drape.TryHang(__instance, r.StepUnit, true, relax, t0, __args,
                        det ? WrapPolicy.Hash01(kx, ky, kz, 13) : UnityEngine.Random.value,
                        Probe.StepSize(__instance), key)) return;

                if (!r.Allowed || !r.HavePose || !wrapOn)
                {
                    Probe.Retry(key, 1f); // settled: idle, but keep watching
                    return;
                }
                bool talk = Cfg.LogProbes.Value && !r.Quiet;
                // In Classic mode without determinism, the amount gate and the vine's own growth
                // chance are rolled here, and these returns schedule no retry.
                if (!rnd && !det)
                {
                    // The amount gate.
                    if (UnityEngine.Random.value * 100f >= t0.WrapAmount)
                        return;
                    if (UnityEngine.Random.value >= (float)Probe.FChance.GetValue(__instance))
                    {
                        if (talk) Plugin.Log.LogInfo(
                            "wrap waiting at " + r.Pos.ToString("0.00") + " (growth chance)");
                        return;
                    }
                }

                // A wrap already at this corner.
                if (Cfg.CoverRadius.Value > 0f &&
                    VineData.CoveredAt(__instance, r.Pos, r.Rot * Vector3.right, Cfg.CoverRadius.Value))
                {
                    if (talk) Plugin.Log.LogInfo(
                        "wrap not grown at " + r.Pos.ToString("0.00") + ": already wrapped here (#"
                        + (++Probe.CoveredCount) + ")");
                    Probe.Retry(key, 3f);
                    return;
                }

                // Other mods can forbid the growth by name or by place.
                if (Caps.Check(r.Pos, r.SidePiece, "wrap") != null)
                {
                    Probe.Retry(key, 3f);
                    return;
                }

                string blockedBy = Probe.BlockedBy(__instance, r);
                if (blockedBy != null)
                {
                    if (talk) Plugin.Log.LogInfo(
                        "wrap not grown at " + r.Pos.ToString("0.00") + ": blocked by "
                        + blockedBy + r.AgeNote);
                    Probe.Retry(key, 1f);
                    return;
                }

                var grown = Probe.GrowAt(__instance, r, __args);
                // Setting the result to 1 reports a growth to the caller even when GrowAt found no
                // new cell to return.
                __result = 1;
                r.Wrapped = true;
                if (grown != null)
                {
                    VineData.ApplyScale(grown, r.Scale);
                    Lineage.OnGrown(__instance, grown, r.StepUnit, relax, t0);
                }

                Stats.Wraps++;
                if (r.Drape) Stats.Under++;
                if (Cfg.LogProbes.Value)
                    Plugin.Log.LogInfo("WRAPPED at " + r.Pos.ToString("0.00")
                        + " method=" + r.Method + (r.Drape ? " drape=Under" : "")
                        + " on=" + r.Piece + " run=" + r.Run.ToString("0.0")
                        + (Math.Abs(r.Slide) > 0.01f ? " slid=" + r.Slide.ToString("0.00") : "")
                        + " surface=" + r.Hits + "/" + r.Total
                        + " scale=" + r.Scale.ToString("0.00") + r.AgeNote
                        + (grown == null ? " (new cell not found: fitted scale not applied)" : ""));
            }
            catch (Exception e)
            {
                // Busy is cleared so a failure cannot leave the postfix switched off.
                Busy = false;
                Plugin.Log.LogWarning("Probe/wrap failed: " + e);
            }
        }
    }
}
