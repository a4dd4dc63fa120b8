/*
 * Turns a list of boss setups into per-stat buff totals and into text, without touching any game
 * type. Totals walks each enabled boss whose key the supplied predicate reports as set, scales its
 * three amounts by the strength percent, and sums them by stat id through Add and Find. It then
 * clamps every stat that has a cap. Get reads a total as 0 when it is absent. Signature and
 * Describe both walk the Stats table in order, so their output follows that table rather than
 * dictionary order.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;

namespace Talretro.Bossbound
{
    // One buff the mod can grant: id used in the config, display name, unit
    // and cap.
    internal sealed class StatDef
    {
        /// <summary>
        /// Find matches it case-insensitively, and it is the key used in every totals dictionary.
        /// </summary>
        public string Id;
        public string Name;
        public string Unit;
        /// <summary>
        /// A cap of 0 means Totals never clamps this stat; a positive cap is the largest total
        /// allowed.
        /// </summary>
        public float Cap;

        public StatDef(string id, string name, string unit, float cap)
        {
            Id = id;
            Name = name;
            Unit = unit;
            Cap = cap;
        }
    }

    // How one boss window is set up, copied out of the BepInEx config.
    internal sealed class BossSetup
    {
        public string Name, Key, Stat1, Stat2, Stat3;
        public bool On;
        public float Amount1, Amount2, Amount3;
    }

    // Game-free half of the mod.
    internal static class BossMath
    {
        /// <summary>
        /// Id of the empty-slot entry. Add skips it, and Describe returns it when nothing is
        /// granted.
        /// </summary>
        public const string None = "none";

        // Last field is the percent-stat cap. Percent stats get clamped where
        // the math is doubtful (100% less fall damage is immunity). Flat stats
        // are left alone.
        public static readonly StatDef[] Stats = {
            new StatDef(None,        "(empty slot)",              "",  0f),
            new StatDef("hp",        "Max health",                "",  0f),
            new StatDef("sta",       "Max stamina",               "",  0f),
            new StatDef("eitr",      "Max Eitr",                  "",  0f),
            new StatDef("carry",     "Carry weight",              "",  0f),
            new StatDef("staRegen",  "Stamina regen",             "%", 0f),
            new StatDef("hpRegen",   "Health regen",              "%", 0f),
            new StatDef("eitrRegen", "Eitr regen",                "%", 0f),
            new StatDef("runUse",    "Run stamina use, less",     "%", 90f),
            new StatDef("jumpUse",   "Jump stamina use, less",    "%", 90f),
            new StatDef("swimUse",   "Swim stamina use, less",    "%", 90f),
            new StatDef("speed",     "Move speed",                "%", 0f),
            new StatDef("fall",      "Fall damage taken, less",   "%", 100f),
            new StatDef("dmg",       "Damage dealt",              "%", 0f),
            new StatDef("phys",      "Physical damage taken, less", "%", 90f),
            new StatDef("elem",      "Elemental damage taken, less", "%", 90f),
            new StatDef("adren",     "Adrenaline gain",           "%", 0f),
        };

        /// <summary>
        /// Ids in table order; Cfg uses them as the accepted list for buff entries and in their
        /// help text.
        /// </summary>
        public static string[] StatIds()
        {
            var ids = new string[Stats.Length];
            for (int i = 0; i < Stats.Length; i++) ids[i] = Stats[i].Id;
            return ids;
        }

        /// <summary>
        /// Linear, case-insensitive lookup that returns the table's own entry, so "HP" resolves to
        /// the canonical "hp". A null or unknown id yields null, which Add treats as nothing to
        /// add.
        /// </summary>
        public static StatDef Find(string id)
        {
            if (id == null) return null;
            foreach (var s in Stats)
                if (string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase)) return s;
            return null;
        }

        // Sum every defeated window's buffs. `defeated` names the world keys
        // that are set; `strengthPercent` scales everything, 100 keeps the
        // numbers as written.
        public static Dictionary<string, float> Totals(IList<BossSetup> bosses,
            Func<string, bool> defeated, float strengthPercent)
        {
            var t = new Dictionary<string, float>();
            // Negative strength counts as 0, which makes every amount 0, and Add drops those.
            // Example: 150 gives scale 1.5, so an amount of 10 becomes 15.
            float scale = Math.Max(0f, strengthPercent) / 100f;
            foreach (var b in bosses)
            {
                // Null, switched-off or keyless windows are skipped before the predicate runs, so
                // it never sees an empty key.
                if (b == null || !b.On || string.IsNullOrEmpty(b.Key)) continue;
                if (!defeated(b.Key)) continue;
                Add(t, b.Stat1, b.Amount1 * scale);
                Add(t, b.Stat2, b.Amount2 * scale);
                Add(t, b.Stat3, b.Amount3 * scale);
            }
            // Caps apply to the summed total, not per boss. Two windows granting 60% fall each sum
            // to 120, which is clamped to 100.
            foreach (var s in Stats)
                if (s.Cap > 0f && t.TryGetValue(s.Id, out float v) && v > s.Cap) t[s.Id] = s.Cap;
            return t;
        }

        private static void Add(Dictionary<string, float> t, string stat, float amount)
        {
            var s = Find(stat);
            // Empty slots, unknown ids and zero or negative amounts add nothing, so every entry in
            // the totals is positive.
            if (s == null || s.Id == None || amount <= 0f) return;
            // A missing key leaves cur at 0, so the first amount becomes the total.
            t.TryGetValue(s.Id, out float cur);
            t[s.Id] = cur + amount;
        }

        /// <summary>
        /// A null dictionary or a missing id reads as 0, so callers need no checks.
        /// </summary>
        public static float Get(Dictionary<string, float> t, string id)
        {
            return t != null && t.TryGetValue(id, out float v) ? v : 0f;
        }

        // Stable text of what is granted, so a change can be noticed.
        public static string Signature(Dictionary<string, float> t)
        {
            var sb = new StringBuilder();
            foreach (var s in Stats)
            {
                float v = Get(t, s.Id);
                // Only positive totals are written, with invariant culture and up to three
                // decimals, so equal totals give equal text on any locale. Example: hp 10 and fall
                // 20 give "hp=10;fall=20;". No buffs give "".
                if (v > 0f) sb.Append(s.Id).Append('=').Append(v.ToString("0.###", CultureInfo.InvariantCulture)).Append(';');
            }
            return sb.ToString();
        }

        public static string Describe(Dictionary<string, float> t)
        {
            var sb = new StringBuilder();
            foreach (var s in Stats)
            {
                float v = Get(t, s.Id);
                if (v <= 0f) continue;
                if (sb.Length > 0) sb.Append(", ");
                // One decimal, name then unit. Example: "Max health 10, Fall damage taken, less
                // 20%".
                sb.Append(s.Name).Append(' ').Append(v.ToString("0.#", CultureInfo.InvariantCulture)).Append(s.Unit);
            }
            return sb.Length == 0 ? None : sb.ToString();
        }
    }
}
