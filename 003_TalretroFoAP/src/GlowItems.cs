/*
 * Maps a forged item's quality onto a bounded glow level and feeds it to the game's glow on worn
 * gear, item stands and dropped items. It also holds per-item glow preferences and the progress
 * rules that unlock them. Glow.Clamp resolves an item hash to its prefab, max quality and plan,
 * and ClampFor rescales the quality. GlowSettings round-trips a pipe-separated string.
 * GlowRules.Validate trims parsed settings to what progress p has unlocked, and Intensity bounds
 * the final strength. Config values are read on every call rather than cached.
 */
using System;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;

namespace Talretro.FoAP
{
    // Glow clamp. The game's quality glow grows with item quality; forged items go past
    // their normal maximum, so the quality handed to the glow is mapped back onto a few
    // levels above the maximum (GlowFullLevels), reached at the item's planned cap.
    internal static class Glow
    {
        /// <summary>
        /// Levels above mq map linearly from (mq, cap] onto 1..GlowFullLevels extra levels, and
        /// anything past cap counts as cap. Example: mq 4, cap 10, GlowFullLevels 3, quality 8
        /// gives t = 4/6, 2 extra levels, result 6; quality 10 or more gives 7.
        /// </summary>
        public static int ClampFor(ItemPlan p, int mq, int quality)
        {
            if (p == null || quality <= mq)
                return quality;
            int cap = Plan.CapOf(p, mq);
            // A cap at or below mq would divide by zero or a negative span, so the raw quality
            // passes through.
            if (cap <= mq)
                return quality;
            float t = Mathf.Clamp01((float)(quality - mq) / (cap - mq));
            // Math.Max(1, …) on the result keeps any forged level at least one step above mq. The
            // inner Max guards a zero or negative GlowFullLevels setting.
            return mq + Math.Max(1, Mathf.RoundToInt(t * Math.Max(1, Cfg.GlowFullLevels.Value)));
        }

        /// <summary>
        /// The patches only know a prefab hash, so this looks up the prefab in ObjectDB, reads its
        /// max quality from the ItemDrop shared data and finds the plan by prefab name. Any missing
        /// link returns the quality unchanged, as does a quality of zero or below.
        /// </summary>
        public static int Clamp(int itemHash, int quality)
        {
            if (!Cfg.Enabled.Value || !Cfg.GlowClamp.Value || quality <= 0)
                return quality;
            try
            {
                ObjectDB db = ObjectDB.instance;
                GameObject prefab = db != null ? db.GetItemPrefab(itemHash) : null;
                if (prefab == null)
                    return quality;
                ItemDrop drop = prefab.GetComponent<ItemDrop>();
                if (drop == null)
                    return quality;
                ItemPlan p;
                if (!Plan.Items.TryGetValue(prefab.name, out p))
                    return quality;
                return ClampFor(p, drop.m_itemData.m_shared.m_maxQuality, quality);
            }
            catch (Exception)
            {
                return quality; // the glow must never break equipping
            }
        }
    }

    // equipped armour
    [HarmonyPatch(typeof(VisEquipment), "AttachArmor")]
    internal static class GlowArmorPatch
    {
        /// <summary>
        /// Rewrites the quality argument before the game's method runs, so the armour glow is built
        /// from the clamped level.
        /// </summary>
        private static void Prefix(int itemHash, ref int quality)
        {
            quality = Glow.Clamp(itemHash, quality);
        }
    }

    // equipped items
    [HarmonyPatch(typeof(VisEquipment), "AttachItem")]
    internal static class GlowItemPatch
    {
        private static void Prefix(int itemHash, ref int quality)
        {
            quality = Glow.Clamp(itemHash, quality);
        }
    }

    // placed item stands
    [HarmonyPatch(typeof(ItemStand), "SetVisualItem")]
    internal static class GlowStandPatch
    {
        private static void Prefix(int itemHash, ref int quality)
        {
            quality = Glow.Clamp(itemHash, quality);
        }
    }

    // dropped item on the ground: the forged quality rides along in the drop's ItemData
    [HarmonyPatch(typeof(ParticleIntensityScaler), "Start")]
    internal static class GlowDropPatch
    {
        /// <summary>
        /// Start has already sized the effect from the raw quality, so the clamped value is applied
        /// afterwards. The plan key is the drop prefab's name, the same key Clamp gets from
        /// prefab.name.
        /// </summary>
        private static void Postfix(ParticleIntensityScaler __instance, ItemDrop ___itemdrop)
        {
            if (!Cfg.Enabled.Value || !Cfg.GlowClamp.Value ||
                ___itemdrop == null || ___itemdrop.m_itemData == null || ___itemdrop.m_itemData.m_shared == null)
                return;
            ItemDrop.ItemData data = ___itemdrop.m_itemData;
            string prefab = data.m_dropPrefab != null ? data.m_dropPrefab.name : null;
            if (prefab == null)
                return;
            ItemPlan p;
            if (!Plan.Items.TryGetValue(prefab, out p))
                return;
            int q = data.m_quality, c = Glow.ClampFor(p, data.m_shared.m_maxQuality, q);
            // SetQuality is only called when clamping changed the level; unplanned or in-range
            // drops keep what Start set.
            if (c != q)
                __instance.SetQuality(c);
        }
    }

    // the per-item glow preferences, stored as one line of custom data:
    // "RRGGBB|strength|anchor", optionally followed by "|size" and
    // "|ox,oy,oz;ox,oy,oz;ox,oy,oz;ox,oy,oz" (offsets for each of the four anchors).
    // "-" before the first "|" means no colour, both size and offsets are optional, and anything unreadable
    // falls back to the standard look.
    internal struct GlowSettings
    {
        public bool HasColour;
        public byte R, G, B;
        public float Strength; // multiplier on the archetype's own intensity
        public int Anchor;     // 0 standard, 1 tip, 2 middle, 3 hilt
        public float Size;     // 0.25-3
        /// <summary>
        /// Flat array of 12 entries indexed anchor * 3 + axis, so anchor 2, axis 1 is entry 7.
        /// </summary>
        public int[] Off;      // per anchor, x/y/z offset steps (-20..20); null = none

        public const int MaxStep = 20;
        public const float SizeMin = 0.25f, SizeMax = 3f;

        public static GlowSettings Standard
        {
            get { return new GlowSettings { Strength = 1f, Size = 1f }; }
        }

        /// <summary>the chosen colour, fully opaque</summary>
        public Color32 Colour
        {
            get { return new Color32(R, G, B, 255); }
        }

        public bool IsStandard
        {
            // The 0.005 tolerance matches Serialize's two-decimal format: a strength of 1.004 is
            // written as "1" and counts as standard.
            get { return !HasColour && Math.Abs(Strength - 1f) < 0.005f && Anchor == 0 && Math.Abs(Size - 1f) < 0.005f && !AnyOff; }
        }

        public bool AnyOff
        {
            get { if (Off == null) return false;
                  for (int i = 0; i < Off.Length; i++) if (Off[i] != 0) return true; return false; }
        }

        public int GetOff(int anchor, int axis)
        {
            // Anchor is clamped to 0..3, while axis is used as given.
            return Off == null ? 0 : Off[Math.Max(0, Math.Min(3, anchor)) * 3 + axis];
        }

        /// <summary>
        /// Struct copies share the same Off array, so the values are written into a fresh copy to
        /// keep other copies of these settings unchanged. Values are clamped to ±MaxStep.
        /// </summary>
        public void SetOff(int anchor, int axis, int v)
        {
            int[] a = new int[12];
            if (Off != null)
                Array.Copy(Off, a, 12);
            a[Math.Max(0, Math.Min(3, anchor)) * 3 + axis] = Math.Max(-MaxStep, Math.Min(MaxStep, v));
            Off = a;
        }

        /// <summary>
        /// Example: colour (255,122,26), strength 1.5, anchor 1, default size and no offsets give
        /// "ff7a1a|1.5|1".
        /// </summary>
        public string Serialize()
        {
            string c = HasColour
                ? R.ToString("x2") + G.ToString("x2") + B.ToString("x2")
                : "-";
            string s = c + "|" + Strength.ToString("0.##", CultureInfo.InvariantCulture)
                + "|" + Anchor.ToString();
            // Offsets are positional as the fifth field, so size is written whenever offsets are,
            // even at its default.
            if (Math.Abs(Size - 1f) >= 0.005f || AnyOff)
                s += "|" + Size.ToString("0.##", CultureInfo.InvariantCulture);
            if (AnyOff)
            {
                string[] parts = new string[4];
                for (int a = 0; a < 4; a++)
                    parts[a] = Off[a * 3] + "," + Off[a * 3 + 1] + "," + Off[a * 3 + 2];
                s += "|" + string.Join(";", parts);
            }
            return s;
        }

        /// <summary>
        /// On false, callers such as Load discard r, since a partly read r may already hold a
        /// colour. Missing or unreadable size and offsets leave the defaults and do not fail the
        /// parse.
        /// </summary>
        public static bool TryParse(string s, out GlowSettings r)
        {
            r = Standard;
            if (string.IsNullOrEmpty(s))
                return false;
            string[] f = s.Split('|');
            if (f.Length < 3)
                return false;
            if (f[0] != "-")
            {
                int v;
                // Exactly six hex digits are required; a shorter or longer string fails the whole
                // parse.
                if (f[0].Length != 6 || !int.TryParse(f[0],
                        NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v))
                    return false;
                r.HasColour = true;
                // For "ff7a1a", v is 0xFF7A1A; the shifts plus byte casts keep the low 8 bits of
                // each, giving 0xFF, 0x7A, 0x1A.
                r.R = (byte)(v >> 16);
                r.G = (byte)(v >> 8);
                r.B = (byte)v;
            }
            float strength;
            if (!float.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out strength) ||
                float.IsNaN(strength) || float.IsInfinity(strength))
                return false;
            int anchor;
            if (!int.TryParse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out anchor))
                return false;
            r.Strength = strength;
            // An out-of-range anchor is clamped rather than rejected, so 7 becomes 3.
            r.Anchor = Math.Max(0, Math.Min(3, anchor));
            float size;
            if (f.Length > 3 && float.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out size) &&
                !float.IsNaN(size) && !float.IsInfinity(size))
                r.Size = Math.Max(SizeMin, Math.Min(SizeMax, size));
            if (f.Length > 4)
            {
                string[] parts = f[4].Split(';');
                // Offsets apply only with exactly four groups. A group is taken only when all
                // three of its integers parse; otherwise that anchor keeps zero.
                if (parts.Length == 4)
                    for (int a = 0; a < 4; a++)
                    {
                        string[] c = parts[a].Split(',');
                        int ox, oy, oz;
                        if (c.Length == 3 && int.TryParse(c[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out ox) &&
                            int.TryParse(c[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out oy) &&
                            int.TryParse(c[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out oz))
                        {
                            r.SetOff(a, 0, ox);
                            r.SetOff(a, 1, oy);
                            r.SetOff(a, 2, oz);
                        }
                    }
            }
            return true;
        }
    }

    // which glow preferences an item's progress unlocks; p is the progress (0..1), the
    // unlock settings are percentages
    internal static class GlowRules
    {
        /// <summary>
        /// Index-aligned with PresetColours; order matters because PresetsOpen unlocks presets from
        /// the front of the list.
        /// </summary>
        public static readonly string[] PresetNames =
            { "Fire", "Frost", "Poison", "Lightning", "Spirit", "Blood", "Violet", "Gold", "Rose", "White" };
        public static readonly Color32[] PresetColours =
        {
            new Color32(255, 122, 26, 255), new Color32(92, 200, 255, 255), new Color32(124, 255, 58, 255),
            new Color32(255, 241, 118, 255), new Color32(179, 240, 255, 255), new Color32(224, 27, 36, 255),
            new Color32(168, 85, 247, 255), new Color32(255, 200, 61, 255), new Color32(255, 111, 181, 255),
            new Color32(255, 255, 255, 255)
        };
        public static readonly string[] AnchorNames = { "Standard", "Tip", "Middle", "Hilt" };
        /// <summary>
        /// While false, Validate clears anchor and offsets whatever progress allows.
        /// </summary>
        public static bool PlacementUi = false;

        /// <summary>
        /// The 0.001 slack stops float error from missing a threshold exactly reached: p = 0.5
        /// gives 50.001, which meets 50.
        /// </summary>
        private static bool At(float p, float pct) { return p * 100f + 0.001f >= pct; }

        public static bool StrengthOpen(float p) { return p > 0f && At(p, Cfg.GlowStrengthUnlock.Value); }
        /// <summary>
        /// Grows linearly from the cap at unlock to the cap at full progress, and never drops below
        /// 1. Example: unlock 40%, caps 1.5 and 3, p 0.7 gives t = 0.3 / 0.6 = 0.5 and a cap of
        /// 2.25. An unlock of 100% is treated as t = 1, which avoids dividing by zero.
        /// </summary>
        public static float StrengthCap(float p)
        {
            if (!StrengthOpen(p))
                return 1f;
            float u = Mathf.Clamp(Cfg.GlowStrengthUnlock.Value / 100f, 0f, 1f);
            float t = u >= 1f ? 1f : Mathf.Clamp01((p - u) / (1f - u));
            return Math.Max(1f, Mathf.Lerp(Cfg.GlowStrengthCapAtUnlock.Value, Cfg.GlowStrengthCapAtMax.Value, t));
        }
        public static bool SizeOpen(float p) { return p > 0f && At(p, Cfg.GlowSizeUnlock.Value); }
        /// <summary>
        /// Same curve as StrengthCap, but the result is held between 1 and SizeMax.
        /// </summary>
        public static float SizeCap(float p)
        {
            if (!SizeOpen(p))
                return 1f;
            float u = Mathf.Clamp(Cfg.GlowSizeUnlock.Value / 100f, 0f, 1f);
            float t = u >= 1f ? 1f : Mathf.Clamp01((p - u) / (1f - u));
            return Mathf.Clamp(Mathf.Lerp(Cfg.GlowSizeCapAtUnlock.Value, Cfg.GlowSizeCapAtMax.Value, t), 1f, GlowSettings.SizeMax);
        }
        public static float StrengthMin() { return Mathf.Clamp(Cfg.GlowStrengthMin.Value, 0f, 1f); }
        /// <summary>
        /// Returns how many presets are open, counted from the start. The all-presets threshold is
        /// checked first, so it wins when both are met. Example: first at 20% with count 4 and all
        /// at 80%; p 0.5 opens Fire, Frost, Poison and Lightning.
        /// </summary>
        public static int PresetsOpen(float p)
        {
            if (p <= 0f)
                return 0;
            if (At(p, Cfg.GlowPresetsAllAt.Value))
                return PresetNames.Length;
            if (At(p, Cfg.GlowPresetsFirstAt.Value))
                return Math.Min(PresetNames.Length, Cfg.GlowPresetsFirstCount.Value);
            return 0;
        }
        public static bool PlacementOpen(float p) { return p > 0f && At(p, Cfg.GlowPlacementUnlock.Value); }
        public static bool FullColourOpen(float p) { return p > 0f && At(p, Cfg.GlowFullColourUnlock.Value); }

        /// <summary>
        /// Only the first open presets count, and the RGB values must match exactly.
        /// </summary>
        private static bool IsPreset(GlowSettings s, int open)
        {
            for (int i = 0; i < open && i < PresetColours.Length; i++)
                if (PresetColours[i].r == s.R && PresetColours[i].g == s.G && PresetColours[i].b == s.B)
                    return true;
            return false;
        }

        /// <summary>clamp preferences to what the item's progress has unlocked - an illegal
        ///          value can only come from a sender who ignores the sliders, so nothing unlocks.</summary>
        public static GlowSettings Validate(GlowSettings s, float p)
        {
            if (p <= 0f)
                return GlowSettings.Standard;
            if (s.HasColour && !FullColourOpen(p) && !IsPreset(s, PresetsOpen(p)))
                s.HasColour = false;
            if (!StrengthOpen(p))
                s.Strength = 1f;
            else
                s.Strength = Mathf.Clamp(s.Strength, StrengthMin(), StrengthCap(p));
            if (!SizeOpen(p))
                s.Size = 1f;
            else
                s.Size = Mathf.Clamp(s.Size <= 0f ? 1f : s.Size, GlowSettings.SizeMin, SizeCap(p));
            if (!PlacementOpen(p))
            {
                s.Anchor = 0;
                s.Off = null;
            }
            else if (s.Off != null)
            {
                // The clamped values go into a new array so the caller's array, shared through the
                // struct copy, is left unchanged.
                int[] a = new int[12];
                for (int i = 0; i < 12; i++)
                    a[i] = Math.Max(-GlowSettings.MaxStep, Math.Min(GlowSettings.MaxStep, s.Off[i]));
                s.Off = a;
            }
            if (!PlacementUi)
            {
                s.Anchor = 0;
                s.Off = null;
            }
            return s;
        }

        /// <summary>effective intensity: the archetype's own intensity times the item's
        ///          preference, never above the configured ceiling, and the ceiling never
        ///          below the archetype itself.</summary>
        public static float Intensity(float baseIntensity, float strength)
        {
            float max = Math.Max(1f, Cfg.GlowMaxIntensity.Value);
            if (baseIntensity <= 0f)
                return 0f;
            return Math.Min(baseIntensity * strength, Math.Max(max, baseIntensity));
        }
    }
}
