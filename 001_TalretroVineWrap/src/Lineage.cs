using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Talretro.VineWrap
{
    // Lineage: the child's story starts where its parent's ended. Kept on every
    // cell's ZDO, so a dedicated server keeps it too:
    //  - age: a child takes over its line's earlier birth time, so the whole
    //    line ages as one instead of each cell starting over.
    //  - lead: a run of cells that keeps one heading, counted per line and
    //    capped by the tuning's LeadSteps (GrowthPolicy.LeadNext); a lead child
    //    keeps its parent's origin offset z.
    //  - heading: the sign of a z step, inherited by a lead child so that a run
    //    keeps growing toward the same side.
    internal static class Lineage
    {
        internal const string Born = "talretro_vw_born";
        internal const string Run = "talretro_vw_lead";
        internal const string Push = "talretro_vw_push";
        internal const string Head = "talretro_vw_head";
        private static readonly FieldInfo FAll = AccessTools.Field(typeof(Vine), "s_allVines");
        private static readonly MethodInfo MGetOff = AccessTools.Method(typeof(Vine), "GetOriginOffset");
        private static readonly MethodInfo MSetOff = AccessTools.Method(typeof(Vine), "SetOriginOffset");

        internal static List<Vine> All()
        {
            return FAll != null ? FAll.GetValue(null) as List<Vine> : null;
        }

        internal static int LoadedCount()
        {
            var all = All();
            return all == null ? 0 : all.Count;
        }

        // unit = the grown direction in the parent's frame (dominant axis + sign)
        internal static void OnGrown(Vine parent, Vine child, Vector3 unitLocal, float relax, Tuning t)
        {
            if (parent == null || child == null)
            {
                return;
            }
            var pz = VineData.Zdo(parent);
            var cz = VineData.Zdo(child);
            if (pz == null || cz == null)
            {
                return;
            }
            if (Cfg.LineageAge.Value && Guard.On("lineage"))
            {
                try
                {
                    // A parent without a Born value starts the line from its own plant time.
                    var earliest = pz.GetLong(Born, 0);
                    if (earliest <= 0)
                    {
                        earliest = pz.GetLong(ZDOVars.s_plantTime, 0);
                    }
                    var own = cz.GetLong(ZDOVars.s_plantTime, 0);
                    // Born only ever moves earlier. A child with no plant time of its own takes
                    // the line's, so the whole line carries its oldest ancestor's birth.
                    if (earliest > 0 && (own <= 0 || earliest < own))
                    {
                        cz.Set(Born, earliest);
                    }
                }
                catch (Exception e)
                {
                    Guard.Fail("lineage", e);
                }
            }
            if (Guard.On("lead"))
            {
                try
                {
                    LeadStep(parent, child, pz, cz, unitLocal, relax, t);
                }
                catch (Exception e)
                {
                    Guard.Fail("lead", e);
                }
            }
        }

        private static void LeadStep(Vine parent, Vine child, ZDO pz, ZDO cz, Vector3 unitLocal, float relax, Tuning t)
        {
            var ppush = pz.GetInt(Push, 0);
            // With leads switched off, the push count is still handed down, so turning them back
            // on does not reset a line's budget. Run and heading are not written.
            if (!Cfg.LeadEnabled.Value)
            {
                if (ppush > 0)
                {
                    cz.Set(Push, ppush);
                }
                return;
            }
            var dom = WrapPolicy.Dominant(unitLocal.x, unitLocal.y, unitLocal.z);
            // Only a step mainly along z has a heading. Any other axis gives 0, which ends the run
            // in LeadNext.
            var head = dom == 2 ? (unitLocal.z > 0 ? 1 : -1) : 0;
            // The step cap grows with the line's relax. For example, LeadSteps 6 at relax 1 with
            // bonus 1 gives 12.
            var cap = GrowthPolicy.AgedCount(t.LeadSteps, relax, Cfg.LeadAgeBonus.Value);
            int run, push;
            var keep = GrowthPolicy.LeadNext(pz.GetInt(Run, 0), ppush, pz.GetInt(Head, 0), head, cap, UnityEngine.Random.value, t.LeadChance, out run, out push);
            // A reached cell cap cancels the lead and leaves push at the parent's count rather
            // than the raised one.
            if (keep && Caps.Check(child.transform.position, null, "lead") != null)
            {
                keep = false;
                run = 0;
                push = ppush;
            }
            // A zero push is not written, because the ZDO reads 0 when the key is absent.
            if (push > 0)
            {
                cz.Set(Push, push);
            }
            // The origin offset changes only for a kept lead.
            if (!keep || MGetOff == null || MSetOff == null)
            {
                return;
            }
            cz.Set(Run, run);
            cz.Set(Head, head);
            var off = (Vector3)MGetOff.Invoke(parent, null);
            var co = (Vector3)MGetOff.Invoke(child, null);
            co.z = GrowthPolicy.LeadOffsetZ(off.z);
            MSetOff.Invoke(child, new object[] { co });
            // Run 1 marks a fresh start; higher values continue a run.
            if (run == 1)
            {
                Stats.LeadStarts++;
            }
            else
            {
                Stats.LeadPushes++;
            }
            if (Cfg.LogProbes.Value)
            {
                Plugin.Log.LogInfo("lead vine " + run + " (line " + push + "/" + cap + ") at " + child.transform.position.ToString("0.00") +
                    ", heading " + (head > 0 ? "+z" : "-z") + ", offset z kept at " + co.z.ToString("0"));
            }
        }

    }
}
