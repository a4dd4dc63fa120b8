/*
 * Keeps the run-time state shared across the mod. Guard holds the set of modules switched off
 * after a failure. Tune caches the resolved Tuning and recomputes it lazily after any config
 * change. Stats counts events that other code increments and prints them as a summary every few
 * minutes. Callers check Guard.On before a module's work and call Guard.Fail in their catch, and
 * Tune.Hook must be given the config file before any change can mark the cache stale.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Talretro.VineWrap
{
    // A broken patch costs one feature until restart, not the core: each module
    // is switched off on first failure, logged once, and wrapping goes on.
    internal static class Guard
    {
        /// <summary>
        /// Module names that have failed; nothing removes them, so a module stays off until the
        /// process restarts.
        /// </summary>
        private static readonly HashSet<string> s_off = new HashSet<string>();

        internal static bool On(string module)
        {
            return !s_off.Contains(module);
        }

        internal static void Fail(string module, Exception e)
        {
            // Add is false for a module that is already off, so only its first failure is logged.
            if (s_off.Add(module))
            {
                Plugin.Log.LogWarning("VineWrap module '" + module + "' failed and is off until restart (wrapping goes on): " + e);
            }
        }
    }

    internal static class Tune
    {
        private static Tuning s_cur;
        private static bool s_dirty = true;

        internal static void Hook(ConfigFile c)
        {
            // Any setting change, relevant or not, only marks the cache stale; the work happens on
            // the next read of Cur.
            c.SettingChanged += (s, e) => s_dirty = true;
        }

        internal static Tuning Cur
        {
            get
            {
                // Recomputes on first read or after a change; the log line is written only when
                // the resolved tuning's text differs from the previous one, so unrelated setting
                // changes add no line.
                if (s_cur == null || s_dirty)
                {
                    s_dirty = false;
                    var t = Compute();
                    var was = s_cur != null ? s_cur.ToString() : "";
                    s_cur = t;
                    if (t.ToString() != was)
                    {
                        Plugin.Log.LogInfo("Character " + Cfg.CharacterPick.Value + " (Thickness " + Cfg.Thickness.Value.ToString("0") +
                            ", Drape " + Cfg.Drape.Value.ToString("0") + ", SpreadDistance " + Cfg.Spread.Value.ToString("0") +
                            ", GrowthMode " + Cfg.Growth.Value + ") -> " + t);
                    }
                }
                return s_cur;
            }
        }

        private static Tuning Compute()
        {
            try
            {
                var own = new Tuning
                {
                    Fluff = Cfg.Fluff.Value, Reach = Cfg.Reach.Value, Variety = Cfg.Variety.Value, Runs = Cfg.Runs.Value,
                    Patchiness = Cfg.Patchiness.Value, Narrowing = Cfg.Narrowing.Value, Crowding = Cfg.Crowding.Value, WrapAmount = Cfg.WrapAmount.Value,
                    DrapeChance = Cfg.DrapeChance.Value, DrapeLength = Cfg.DrapeLength.Value, LeadChance = Cfg.LeadChance.Value, LeadSteps = Cfg.LeadSteps.Value,
                };
                return GrowthPolicy.Resolve(Cfg.CharacterPick.Value, own, Cfg.Thickness.Value, Cfg.Drape.Value, Cfg.Spread.Value);
            }
            catch (Exception e)
            {
                Guard.Fail("character", e);
                // Fallback: the player's raw custom values, with drape, lead and the preset-only
                // extras all left at 0, so those features stay off.
                return new Tuning
                {
                    Fluff = Cfg.Fluff.Value, Reach = Cfg.Reach.Value, Variety = Cfg.Variety.Value, Runs = Cfg.Runs.Value,
                    Patchiness = Cfg.Patchiness.Value, Narrowing = Cfg.Narrowing.Value, Crowding = Cfg.Crowding.Value, WrapAmount = Cfg.WrapAmount.Value,
                };
            }
        }
    }

    // A periodic summary in the log: how many wraps, hangs, leads, cap stops,
    // rolls and gap fills happened since the last one.
    internal static class Stats
    {
        internal static int Wraps, Under, Hangs, LeadStarts, LeadPushes, CapStops, Tries, TryWaits, GapFills, RoofSearch, Relieved;
        /// <summary>
        /// Negative means not started; the first Tick only schedules the first summary one interval
        /// ahead.
        /// </summary>
        private static float s_next = -1f;

        internal static void Tick()
        {
            var m = Cfg.StatsMinutes.Value;
            if (m <= 0 || !Cfg.LogProbes.Value)
            {
                return;
            }
            if (s_next < 0)
            {
                s_next = Time.time + m * 60f;
                return;
            }
            if (Time.time < s_next)
            {
                return;
            }
            s_next = Time.time + m * 60f;
            // An interval with no counted events writes nothing but still moves the schedule
            // forward.
            if (Wraps + Under + Hangs + LeadStarts + LeadPushes + CapStops + Tries + GapFills + RoofSearch + Relieved == 0)
            {
                return;
            }
            Plugin.Log.LogInfo("summary (last " + m.ToString("0") + " min): wraps " + Wraps + " (of them Under " + Under + "), hanging " + Hangs +
                ", lead starts " + LeadStarts + ", lead pushes " + LeadPushes + ", cap stops " + CapStops +
                ", random rolls " + Tries + " (said wait " + TryWaits + "), gaps filled " + GapFills + ", loaded cells " + Lineage.LoadedCount());
            // The counters restart at zero after each printed summary, so the next line covers
            // only the next interval.
            Wraps = Under = Hangs = LeadStarts = LeadPushes = CapStops = Tries = TryWaits = GapFills = RoofSearch = Relieved = 0;
        }
    }
}
