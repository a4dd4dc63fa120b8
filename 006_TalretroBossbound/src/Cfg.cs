/*
 * Binds the BepInEx settings and copies them into plain BossSetup objects. Bind must run before
 * anything calls Setup. It creates the general entries, then one numbered section per Defaults
 * row, each with a switch, a world key and three stat and amount pairs. Each section is kept as a
 * BossEntries in Bosses. Setup builds new objects from the current values on every call, so config
 * edits take effect at the next Tick.
 */
using System.Collections.Generic;
using BepInEx.Configuration;

namespace Talretro.Bossbound
{
    internal static class Cfg
    {
        public static ConfigEntry<bool> Enabled, LogChanges;
        public static ConfigEntry<float> Strength;

        // One window per boss. Key is the world key the game sets when that
        // boss dies; if one ever differs, type the new key here, nothing else
        // in the mod changes.
        internal sealed class BossEntries
        {
            public string Name;
            public ConfigEntry<bool> On;
            public ConfigEntry<string> Key, Stat1, Stat2, Stat3;
            public ConfigEntry<float> Amount1, Amount2, Amount3;
        }

        /// <summary>
        /// Filled by Bind in the same order as Defaults; Setup reads it.
        /// </summary>
        public static readonly List<BossEntries> Bosses = new List<BossEntries>();

        /// <summary>
        /// Bind reads the rows by index and casts them, so amounts must stay float literals such as
        /// 5f or the unboxing cast fails. The third buff is the same for every boss (carry 10) and
        /// is not listed here.
        /// </summary>
        private static readonly object[][] Defaults = {
            // name, world key, stat, amount, stat, amount
            new object[] {"Eikthyr",   "defeated_eikthyr",  "hp",   5f,  "runUse", 10f},
            new object[] {"The Elder", "defeated_gdking",   "hp",   5f,  "hpRegen", 10f},
            new object[] {"Bonemass",  "defeated_bonemass", "hp",   10f, "staRegen", 10f},
            new object[] {"Moder",     "defeated_dragon",   "hp",   10f, "fall", 20f},
            new object[] {"Yagluth",   "defeated_goblinking","hp",  10f, "sta", 25f},
            new object[] {"The Queen", "defeated_queen",    "eitr", 25f, "eitrRegen", 10f},
            new object[] {"Fader",     "defeated_fader",    "hp",   10f, "adren", 10f},
        };

        // Admin-only entries, with their order in the configuration manager.
        private static ConfigurationManagerAttributes AdminTag(int order)
        {
            return new ConfigurationManagerAttributes { IsAdminOnly = true, Order = order };
        }

        /// <summary>
        /// Binds an admin-only entry, with an optional range or list, and passes the order value on
        /// to the configuration manager.
        /// </summary>
        private static ConfigEntry<T> Adm<T>(ConfigFile c, string s, string k, T v, string d, AcceptableValueBase range, int order)
        {
            return c.Bind(s, k, v, new ConfigDescription(d, range, AdminTag(order)));
        }

        public static void Bind(ConfigFile c)
        {
            Enabled = Adm(c, "1 - General", "Enabled", true,
                "Defeated bosses give every player permanent buffs. Off: nothing is applied.", null, 20);
            Strength = Adm(c, "1 - General", "StrengthPercent", 100f,
                "Scales every buff below. 100 = the amounts as written, 50 = half of each.",
                new AcceptableValueRange<float>(0f, 300f), 10);
            LogChanges = c.Bind("1 - General", "LogChanges", true,
                "Write a line to the BepInEx log whenever your active buffs change. Local only.");

            // Buff entries accept only ids from the Stats table.
            var any = new AcceptableValueList<string>(BossMath.StatIds());

            int n = 0;
            // Amounts are limited to 0 to 500, before scaling and caps.
            var free = new AcceptableValueRange<float>(0f, 500f);
            foreach (var d in Defaults)
            {
                n++;
                // Gives section names such as "1 - Eikthyr", numbered in Defaults order.
                string s = n + " - " + (string)d[0];
                var e = new BossEntries { Name = (string)d[0] };
                // Order values give the display order within a section, from Active at 60 down to
                // Buff3Amount at 5.
                e.On     = Adm(c, s, "Active", true,
                    "Switch this boss's buffs off without touching the amounts.", null, 60);
                e.Key    = Adm(c, s, "WorldKey", (string)d[1],
                    "The world key the game sets when this boss dies. Only change it for a modded boss. " +
                    "List the keys in game with the listkeys console command.", null, 50);
                e.Stat3  = Adm(c, s, "Buff3", "carry",
                    "Third buff, same list.", any, 6);
                e.Amount3 = Adm(c, s, "Buff3Amount", 10f,
                    "Amount of the third buff (default: +10 carry weight).", free, 5);
                e.Stat1  = Adm(c, s, "Buff1", (string)d[2],
                    "First buff. One of: " + string.Join(", ", BossMath.StatIds()) + ".", any, 40);
                e.Amount1 = Adm(c, s, "Buff1Amount", (float)d[3],
                    "Amount of the first buff: points for hp, sta, eitr and carry; percent for the rest.", free, 30);
                e.Stat2  = Adm(c, s, "Buff2", (string)d[4],
                    "Second buff, same list.", any, 20);
                e.Amount2 = Adm(c, s, "Buff2Amount", (float)d[5],
                    "Amount of the second buff.", free, 10);
                Bosses.Add(e);
            }
        }

        /// <summary>
        /// A fresh snapshot each call, so Totals never reads a ConfigEntry directly.
        /// </summary>
        public static List<BossSetup> Setup()
        {
            var list = new List<BossSetup>();
            foreach (var e in Bosses)
                list.Add(new BossSetup {
                    Name = e.Name, On = e.On.Value, Key = e.Key.Value,
                    Stat1 = e.Stat1.Value, Amount1 = e.Amount1.Value,
                    Stat2 = e.Stat2.Value, Amount2 = e.Amount2.Value,
                    Stat3 = e.Stat3.Value, Amount3 = e.Amount3.Value,
                });
            return list;
        }
    }
}
