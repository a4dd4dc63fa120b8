using System;
using System.Reflection;
using UnityEngine;

namespace Talretro.VineWrap;

/// <summary>
/// Two ways a vine keeps growing once its surface is taken.
///
/// UNDER: growing under a ceiling, switched by Cfg.DrapeUnder.
///
/// HANG: a downward run of cells with no surface in between, capped by the
/// tuning's drape length. The run count is stored on each hung cell, so
/// saving and reloading does not restart the run. The new cell is shrunk
/// by HangScale.
/// </summary>
internal static class Drape
{
    /// <summary>
    /// Saved cells hold their run count under this key, so renaming it makes every stored hang read
    /// as 0.
    /// </summary>
    internal const string HangKey = "talretro_vw_hang";

    internal static bool UnderOn()
    {
        return Cfg.DrapeEnabled.Value && Cfg.DrapeUnder.Value && Guard.On("under");
    }

    internal static int HangOf(Vine v)
    {
        ZDO z = VineData.Zdo(v);
        // A cell with no ZDO or no key reads 0, meaning it is not a hang.
        return z == null ? 0 : z.GetInt(HangKey, 0);
    }

    /// <summary>
    /// Grow one cell hanging below this one, straight down, keeping the run
    /// going while it is shorter than the allowed length. Runs only when
    /// GrowthPolicy.CanHang says so.
    /// </summary>
    internal static bool TryHang(Vine v, Vector3 unitLocal, bool parentOnFace, float relax, Tuning t,
        object[] args, float roll, float size, long retryKey)
    {
        if (!Cfg.DrapeEnabled.Value || !Cfg.DrapeHang.Value || !Guard.On("hang")) return false;
        try
        {
            Transform tf = v.transform;
            Vector3 dir = (tf.rotation * unitLocal).normalized;

            int inRun = HangOf(v);
            int childHang;
            int max = GrowthPolicy.AgedCount(t.DrapeLength, relax, Cfg.DrapeAgeBonus.Value);
            // Besides the yes or no, CanHang gives the run count the new cell will store.
            if (!GrowthPolicy.CanHang(dir.y, inRun, parentOnFace, max, roll, t.DrapeChance, out childHang)) return false;

            bool log = Cfg.LogProbes.Value;
            // This turns the step direction to straight down, applied on top of the parent's
            // rotation.
            Quaternion rot = Quaternion.FromToRotation(dir, Vector3.down);

            float hangScale = GrowthPolicy.HangScale(Cfg.HangTaper.Value);
            ProbeResult r = new ProbeResult
            {
                CellPos = tf.position,
                Pos = tf.position + dir * size,
                Rot = rot * tf.rotation,
                Scale = tf.localScale * hangScale,
                StepUnit = unitLocal,
                HavePose = true,
                Allowed = true,
                Crowding = t.Crowding,
                Until = Time.time + Cfg.ShowSeconds.Value,
                Verdict = "HANG " + childHang + "/" + max
            };
            // The uniform scale is the largest axis of the shrunk scale.
            r.UniformScale = Mathf.Max(r.Scale.x, Mathf.Max(r.Scale.y, r.Scale.z));

            // A cell already there, close enough to cover the new one - the same
            // refusal the cover check gives.
            if (Cfg.CoverRadius.Value > 0f
                && VineData.CoveredAt(v, r.Pos, r.Rot * Vector3.right, Cfg.CoverRadius.Value))
            {
                // Refusals return true, so the caller stops here rather than falling through to a
                // sideways wrap.
                Probe.Retry(retryKey, 3f);
                return true;
            }

            // No piece is passed, so only the area and world caps apply to a hang.
            string capped = Caps.Check(r.Pos, null, "drape");
            if (capped != null) { Probe.Retry(retryKey, 3f); return true; }

            // Clear air is the point here; anything solid refuses the hang.
            string bad = Probe.BlockedBy(v, r);
            if (bad != null)
            {
                if (log) Plugin.Log.LogInfo("hang not grown at " + r.Pos.ToString("0.00") + ": blocked by " + bad);
                Probe.Retry(retryKey, 1f);
                return true;
            }

            Vine child = Probe.GrowAt(v, r, args);
            if (child == null)
            {
                // Grown but the new cell was not found: do not let the caller
                // fall through to a sideways wrap.
                if (log) Plugin.Log.LogInfo("hang grown at " + r.Pos.ToString("0.00") + " but the new cell was not found");
                return true;
            }
            VineData.ApplyScale(child, r.Scale);

            ZDO z = VineData.Zdo(child);
            // Without the stored count the child reads as not hung. SupportPatch then would not
            // hold it up, and the next run would start from 0.
            if (z != null) z.Set(HangKey, childHang);

            // Lineage is only told about a cell that was actually found after growing.
            Lineage.OnGrown(v, child, unitLocal, relax, t);
            Stats.Hangs++;
            if (log)
                Plugin.Log.LogInfo("HUNG at " + r.Pos.ToString("0.00") + " hang " + childHang + "/" + max
                    + " scale=" + r.Scale.ToString("0.00") + (inRun == 0 ? " (below an edge)" : ""));
            return true;
        }
        catch (Exception e) { Guard.Fail("hang", e); return false; }
    }
}

/// <summary>
/// A cell marked as a hang stays supported while another vine stands above
/// it within a little more than one cell size. Without this the game removes
/// a hung cell on its next grow tick, and no drop ever survives to grow the
/// one below it.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(Vine), "IsSupported")]
internal static class SupportPatch
{
    private static readonly FieldInfo FSize = HarmonyLib.AccessTools.Field(typeof(Vine), "m_size");

    private static void Postfix(Vine __instance, ref bool __result)
    {
        // This patch only turns false into true and never takes support away.
        if (__result) return;   // game already says supported - nothing changed
        // Any error leaves the game's own false answer in place.
        try
        {
            if (Drape.HangOf(__instance) <= 0) return;         // not a hang cell - original answer stands
            var all = Lineage.All();
            if (all == null) return;
            // If m_size cannot be found, a size of 1.5 is assumed.
            float size = FSize != null ? (float)FSize.GetValue(__instance) : 1.5f;
            // With size 1.5 the reach is 1.95, so r2 is about 3.80.
            float r2 = size * 1.3f * (size * 1.3f);             // one bit more than one step of height/reach
            Vector3 pos = __instance.transform.position;
            for (int i = 0; i < all.Count; i++)
            {
                Vine o = all[i];
                if (o == null || o == __instance) continue;
                Vector3 op = o.transform.position;
                // A vine must stand more than 0.3 higher to count, so a neighbour at the same
                // height does not hold the cell.
                if (op.y <= pos.y + 0.3f) continue;  // not actually above it
                if ((op - pos).sqrMagnitude <= r2) { __result = true; return; }
            }
        }
        catch { }
    }
}
