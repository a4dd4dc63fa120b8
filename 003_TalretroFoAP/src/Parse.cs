using System.Collections.Generic;
using System.Globalization;

namespace Talretro.FoAP
{
    /// <summary>Reads the comma lists of the settings: "key:value" entries and "tier:value" tables.</summary>
    internal static class Parse
    {
        /// <summary>
        /// The key:value entries of a comma list, key and value trimmed, in order. A key given twice
        /// stays twice; entries without a colon are skipped. The value is everything after the first
        /// colon.
        /// </summary>
        public static List<KeyValuePair<string, string>> Pairs(string text)
        {
            var list = new List<KeyValuePair<string, string>>();
            if (string.IsNullOrEmpty(text)) return list;
            foreach (string seg in text.Split(','))
            {
                int c = seg.IndexOf(':');
                if (c < 0) continue;
                string k = seg.Substring(0, c).Trim();
                if (k.Length > 0) list.Add(new KeyValuePair<string, string>(k, seg.Substring(c + 1).Trim()));
            }
            return list;
        }

        /// <summary>An invariant float, or def when the text does not read as one.</summary>
        public static float F(string text, float def)
        {
            float v;
            return text != null && float.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : def;
        }

        /// <summary>Eight per-tier values from "tier:value" entries; a missing or bad tier keeps def.</summary>
        public static float[] Tiers(string text, float def)
        {
            var t = new float[8];
            for (int i = 0; i < t.Length; i++) t[i] = def;
            foreach (var kv in Pairs(text))
            {
                int i;
                if (int.TryParse(kv.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out i) && i >= 0 && i < t.Length)
                    t[i] = F(kv.Value, def);
            }
            return t;
        }

        /// <summary>Eight per-tier words from "tier:word" entries; a missing tier keeps def.</summary>
        public static string[] TierWords(string text, string def)
        {
            var t = new string[8];
            for (int i = 0; i < t.Length; i++) t[i] = def;
            foreach (var kv in Pairs(text))
            {
                int i;
                if (int.TryParse(kv.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out i) && i >= 0 && i < t.Length && kv.Value.Length > 0)
                    t[i] = kv.Value;
            }
            return t;
        }
    }
}
