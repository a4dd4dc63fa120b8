/*
 * Reads and writes per-pot style values as strings on the container's ZDO: a preset name, a mix
 * mode, a pattern and one packed entry per inventory grid cell. Getters fall back to defaults when
 * the ZDO is unavailable or a value is empty. Setters first request network ownership before
 * writing. Signature folds these strings into one hash so callers can tell when anything relevant
 * changed.
 */
using System.Collections.Generic;
using System.Globalization;

namespace Talretro.FlowerVases
{
    // ---------------------------------------------------------------------
    // The per-pot settings live on the container's ZDO so every player sees the
    // same thing and they survive logging out.
    // ---------------------------------------------------------------------
    internal static class PotSettings
    {
        /// <summary>
        /// Patterns[0] is the fallback GetPattern returns for missing or unknown values.
        /// </summary>
        public static readonly string[] Patterns = { "Even", "Random", "Rings" };
        /// <summary>
        /// Five entries, the same count as the Sz range -2..2 that GetSlot keeps.
        /// </summary>
        public static readonly float[] SizeMult = { 0.70f, 0.85f, 1.00f, 1.20f, 1.45f };
        /// <summary>
        /// The empty first entry matches what GetMix returns when nothing is stored.
        /// </summary>
        public static readonly string[] MixChoices = { "", "Interleaved", "Grouped by kind" };
        /// <summary>
        /// ColourNames and ColourHues are parallel arrays of nine entries each and must stay
        /// aligned.
        /// </summary>
        public static readonly string[] ColourNames = { "Default", "Red", "Orange", "Yellow",
                                                        "Green", "Teal", "Blue", "Purple", "Pink" };
        // Hue in degrees for each colour; -1 means leave the flower as it is.
        public static readonly int[]    ColourHues = { -1, 0, 25, 55, 120, 170, 220, 280, 320 };

        private const string KPreset  = "talretro_fv_preset";   // pot preset name (optional)
        private const string KMix     = "talretro_fv_mix";      // one of MixChoices
        private const string KPattern = "talretro_fv_pattern";  // "Even" | "Random" | "Rings"
        // Per slot: "Model|Hue|Count|Size"; empty fields mean the default.
        private static string Key(int x, int y) { return "talretro_fv_s_" + x + "_" + y; }

        /// <summary>
        /// Null when the container, its ZNetView or a valid view is missing; every caller treats
        /// null as no data to read and nothing to write.
        /// </summary>
        private static ZDO Zdo(Container c)
        {
            if (c == null) return null;
            ZNetView nv = c.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return null;
            return nv.GetZDO();
        }

        public static string GetPreset(Container c) { ZDO z = Zdo(c); return z == null ? "" : z.GetString(KPreset, ""); }
        public static string GetPattern(Container c)
        {
            ZDO z = Zdo(c);
            string v = z == null ? "" : z.GetString(KPattern, "");
            // Any stored value not in Patterns, including empty, reads as "Even".
            return System.Array.IndexOf(Patterns, v) < 0 ? Patterns[0] : v;
        }
        /// <summary>
        /// Writes the value unchecked; validation happens only on read in GetPattern.
        /// </summary>
        public static void   SetPattern(Container c, string v) { ZDO z; if (Own(c, out z)) z.Set(KPattern, v ?? ""); }

        public static string GetMix(Container c) { ZDO z = Zdo(c); return z == null ? "" : z.GetString(KMix, ""); }

        /// <summary>
        /// Defaults are Model null, Hue NaN, Cm 0 and Sz 0.
        /// </summary>
        public struct Slot { public string Model; public float Hue; public int Cm; public int Sz; }
        public static Slot GetSlot(Container c, int x, int y)
        {
            Slot s = new Slot { Model = null, Hue = float.NaN, Cm = 0, Sz = 0 };
            ZDO z = Zdo(c);
            if (z == null) return s;
            string v = z.GetString(Key(x, y), "");
            if (v.Length == 0) return s;
            // Example: "Rose|120|5|-1" gives Model "Rose", Hue 120, Cm 5, Sz -1. Missing trailing
            // fields keep their defaults, and an unparsable count stays 0 because TryParse outputs
            // 0 on failure.
            string[] f = v.Split('|');
            string model = f[0];
            string hue   = f.Length > 1 ? f[1] : "";
            int cm = 0; if (f.Length > 2) int.TryParse(f[2], out cm);
            // Out-of-range sizes are clamped, so a stored "9" reads as 2.
            int sz = 0; if (f.Length > 3 && int.TryParse(f[3], out sz)) s.Sz = System.Math.Max(-2, System.Math.Min(2, sz));
            if (model.Length > 0) s.Model = model;
            // Invariant culture keeps "12.5" parsing the same on any system locale.
            float hv; if (hue.Length > 0 && float.TryParse(hue, NumberStyles.Float, CultureInfo.InvariantCulture, out hv)) s.Hue = hv;
            s.Cm = cm;
            return s;
        }

        /// <summary>
        /// Requests ownership only when this client is not already the owner, then reports the ZDO
        /// as writable.
        /// </summary>
        private static bool Own(Container c, out ZDO z)
        {
            z = Zdo(c);
            if (z == null) return false;
            ZNetView nv = c.GetComponent<ZNetView>();
            if (!nv.IsOwner()) nv.ClaimOwnership();
            return true;
        }

        public static void SetPreset(Container c, string v) { ZDO z; if (Own(c, out z)) z.Set(KPreset, v ?? ""); }
        public static void SetMix(Container c, string v)    { ZDO z; if (Own(c, out z)) z.Set(KMix, v ?? ""); }
        public static void SetSlot(Container c, int x, int y, Slot s)
        {
            ZDO z; if (!Own(c, out z)) return;
            // A null Model concatenates as empty, and the hue is rounded to whole degrees, so
            // 172.6 is stored as "173".
            string v = s.Model + "|" + (float.IsNaN(s.Hue) ? "" : s.Hue.ToString("0", CultureInfo.InvariantCulture))
                       + "|" + (s.Cm != 0 ? s.Cm.ToString() : "")
                       + "|" + (s.Sz != 0 ? s.Sz.ToString() : "");
            // An all-default slot is stored as empty, which GetSlot reads back as defaults.
            if (v == "|||") v = "";
            z.Set(Key(x, y), v);
        }

        // Cheap signature of the pot's settings and the slots that hold items.
        public static int Signature(Container c, Inventory inv)
        {
            ZDO z = Zdo(c);
            if (z == null) return 0;
            // Standard 23/31 hash combining; int overflow wraps. Only cells that currently hold an
            // item contribute, in the order GetAllItems returns them, and inv must not be null.
            int h = 23;
            h = h * 31 + (z.GetString(KPreset, "")).GetHashCode();
            h = h * 31 + (z.GetString(KMix, "")).GetHashCode();
            h = h * 31 + (z.GetString(KPattern, "")).GetHashCode();
            List<ItemDrop.ItemData> all = inv.GetAllItems();
            for (int i = 0; i < all.Count; i++)
                h = h * 31 + (z.GetString(Key(all[i].m_gridPos.x, all[i].m_gridPos.y), "")).GetHashCode();
            return h;
        }
    }
}
