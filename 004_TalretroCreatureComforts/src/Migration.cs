/*
 * Copies settings from an older config file into the current one. Load must run first: it parses
 * the old file into section|key pairs, but only when the current config has no section headers
 * yet. Apply is then called once per setting. It copies the old value unless that value equals a
 * listed former default, and counts each copy in Migrated.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;

namespace Talretro.CreatureComforts
{
    internal static class Migration
    {
        /// <summary>
        /// Number of entries Apply has copied successfully; nothing here resets it.
        /// </summary>
        public static int Migrated;
        // Reads the old config file, unless the current config already has sections.
        public static void Load(ConfigFile c)
        {
            try
            {
                string dir = Path.GetDirectoryName(c.ConfigFilePath);
                string old = Path.Combine(dir, "talretro.animalhousebandry.cfg");
                if (!File.Exists(old)) return;
                // Any line starting with '[' means the current config already holds sections, so
                // its values win and nothing is migrated.
                if (File.Exists(c.ConfigFilePath))
                    foreach (string l0 in File.ReadAllLines(c.ConfigFilePath))
                        if (l0.TrimStart().StartsWith("[")) return;
                Dictionary<string, string> o = new Dictionary<string, string>();
                string sec = null;
                foreach (string l in File.ReadAllLines(old))
                {
                    string t = l.Trim();
                    if (t.Length == 0 || t.StartsWith("#")) continue;
                    // Section names are stored without their brackets, so "[7 - HenHouse]" becomes
                    // "7 - HenHouse", matching the section argument Apply builds its key from.
                    if (t.StartsWith("[") && t.EndsWith("]")) { sec = t.Substring(1, t.Length - 2); continue; }
                    int eq = t.IndexOf('=');
                    // Lines before the first section, and lines with no key before '=', are
                    // skipped; a repeated key keeps its last value.
                    if (sec == null || eq <= 0) continue;
                    o[sec + "|" + t.Substring(0, eq).Trim()] = t.Substring(eq + 1).Trim();
                }
                _old = o;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Migration: could not read the old config: " + e.Message); _old = null; }
        }
        /// <summary>
        /// Values that both parse as numbers under the invariant culture match within 1e-6, so "2"
        /// and "2.0" count as equal; anything else is compared as text, ignoring case.
        /// </summary>
        static bool Same(string a, string b)
        {
            double da, db;
            if (double.TryParse(a, NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out da)
                && double.TryParse(b, NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out db))
                return Math.Abs(da - db) < 1e-6;
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
        public static void Apply(ConfigEntryBase e, string section, string key)
        {
            if (_old == null) return;
            try
            {
                string s = section + "|" + key;
                string old;
                if (!_old.TryGetValue(s, out old)) return;
                string oldDefault;
                // An old value equal to its ChangedDefaults entry is not copied, so the setting
                // keeps its current default. For example, EggRateMultiplierInStraw = 2.0 in the
                // old file is left out.
                if (ChangedDefaults.TryGetValue(s, out oldDefault) && Same(old, oldDefault)) return;
                // Converted here so that a value that cannot be read throws to the warning below and is not counted.
                e.BoxedValue = TomlTypeConverter.ConvertToValue(old, e.SettingType);
                Migrated++;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Migration: " + section + "/" + key + ": " + ex.Message); }
        }
        static Dictionary<string, string> _old;

        /// <summary>
        /// Apply treats an old value listed here as an untouched default and does not carry it
        /// over.
        /// </summary>
        static readonly Dictionary<string, string> ChangedDefaults = new Dictionary<string, string>
        {
            { "2 - Straw bonus|BreedingSpeedMultiplierInStraw", "2" },
            { "2 - Straw bonus|GrowSpeedMultiplierInStraw", "2" },
            { "2 - Straw bonus|GrowingSpecies", "piggy,cub,calf" },
            { "3 - PigHouse digging|DigFasterInStraw", "2" },
            { "6 - LoxHouse|Species", "Lox" },
            { "7 - HenHouse|EggRateMultiplierInStraw", "2" },
            { "7 - HenHouse|InfertileCapMultiplierInStraw", "2" },
            { "7 - HenHouse|HatchSpeedMultiplierInStraw", "2" },
        };
    }
}
