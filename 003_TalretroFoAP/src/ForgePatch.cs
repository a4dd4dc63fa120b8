/*
 * Lets Forge-crafted items refine past their stock maximum quality. Plan.Apply reads the config,
 * walks the object database's recipes, finds each recipe's upgrader idol and stores an ItemPlan
 * per crafted prefab with its tier, kind and level cap, swapping the idol where ItemOverrides
 * asks. Apply needs the recipes loaded and can run again, because it rebuilds Items and restores
 * idols from a remembered first-seen value. The Harmony postfixes take the stat at the stock top
 * quality and scale it by Plan.Mult for higher levels. Attack, draw and reload costs shrink by the
 * part of the weapon multiplier not spent on damage, while tooltip and movement patches apply the
 * heavy and light armor speed rules.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace Talretro.FoAP
{
    /// <summary>
    /// Per-prefab plan built by Plan.Apply and looked up by Plan.Get from the item's drop prefab
    /// name.
    /// </summary>
    internal class ItemPlan
    {
        public string Prefab;
        public int    Tier;
        public int    Kind;     // 0 weapon, 1 armor
        /// <summary>
        /// Target level cap, from the tier table or the third ItemOverrides field; levels above the
        /// stock m_maxQuality up to this value get boosted stats.
        /// </summary>
        public int    MaxLevel;

        /// <summary>
        /// Set whenever an ItemOverrides entry exists for the prefab, even if every field after the
        /// idol is "-".
        /// </summary>
        public bool   HasOv;
        /// <summary>
        /// Zero means no boost was given, and Mult then falls back to the tier curve.
        /// </summary>
        public float  OvBoost;  // armor at this item's own cap
        /// <summary>
        /// Only set when the entry has a shape and an exponent field; used only for non-shield
        /// armor.
        /// </summary>
        public string OvShape;
        public float  OvExp;
    }

    internal static class Plan
    {
        /// <summary>
        /// Per-tier tables indexed by tier 0..7, replaced on each ReadConfig; the Max tables hold
        /// level caps as floats, the K tables hold the multipliers reached at cap.
        /// </summary>
        public static float[] WMax = new float[8], WK = new float[8], WExp = new float[8];
        public static float[] AMax = new float[8], AK = new float[8], BK = new float[8], AExp = new float[8];
        public static string[] WShape = new string[8], AShape = new string[8];
        /// <summary>
        /// Fraction of a weapon's multiplier spent on damage; the rest lowers costs. With 0.85 and
        /// multiplier 2, damage scales by 2^0.85 ≈ 1.80 and costs by 2^-0.15 ≈ 0.90.
        /// </summary>
        public static float DmgShare = 0.85f;

        /// <summary>
        /// Used for armor and block results, so they are rounded only while RoundStats is on.
        /// </summary>
        public static float Whole(float v)
        {
            return Cfg.RoundStats.Value ? Round(v) : v;
        }

        static float Round(float v)
        {
            // Away from zero, so 2.5 becomes 3 rather than the banker's 2.
            return (float)Math.Round(v, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Tooltip cost values are rounded to TooltipDecimals, clamped to 0..3, only while
        /// TidyTooltips is on.
        /// </summary>
        public static float Dec(float v)
        {
            if (!Cfg.TidyTooltips.Value) return v;
            return (float)Math.Round(v, Math.Max(0, Math.Min(3, Cfg.TooltipDecimals.Value)),
                MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Rounds every damage type without checking RoundStats; DamagePatch checks it before
        /// calling.
        /// </summary>
        public static void RoundDamage(ref HitData.DamageTypes d)
        {
            d.m_damage   = Round(d.m_damage);
            d.m_blunt    = Round(d.m_blunt);
            d.m_slash    = Round(d.m_slash);
            d.m_pierce   = Round(d.m_pierce);
            d.m_chop     = Round(d.m_chop);
            d.m_pickaxe  = Round(d.m_pickaxe);
            d.m_fire     = Round(d.m_fire);
            d.m_frost    = Round(d.m_frost);
            d.m_lightning = Round(d.m_lightning);
            d.m_poison   = Round(d.m_poison);
            d.m_spirit   = Round(d.m_spirit);
        }

        /// <summary>
        /// Matches digits, a dot or comma, then two or more fraction digits, so numbers with one
        /// decimal are left as they are.
        /// </summary>
        static readonly Regex LongDecimal = new Regex(@"(\d+)([.,])(\d{2,})",
            RegexOptions.Compiled);

        /// <summary>
        /// Rewrites each long decimal in the text. With places 2, "12,3456" parses as 12.3456,
        /// rounds to 12.35 and returns as "12,35"; "4.5012" becomes "4.5" because the '#' format
        /// drops trailing zeros.
        /// </summary>
        public static string Tidy(string text, int places)
        {
            places = Math.Max(0, Math.Min(3, places));
            return LongDecimal.Replace(text, m =>
            {
                double v;
                // The parts are rejoined with a dot so invariant-culture parsing works whichever
                // separator matched; an unparsable match is returned unchanged.
                if (!double.TryParse(m.Groups[1].Value + "." + m.Groups[3].Value,
                        NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v))
                    return m.Value;
                double r = Math.Round(v, places, MidpointRounding.AwayFromZero);
                string res = r.ToString(places == 0 ? "0" : "0." + new string('#', places),
                    System.Globalization.CultureInfo.InvariantCulture);
                return places > 0 ? res.Replace(".", m.Groups[2].Value) : res;   // keep your comma
            });
        }

        /// <summary>
        /// Maps progress x, clamped to 0..1, onto 0..1. An exponent at or below 0.0001 becomes 1.
        /// Shape names are case-insensitive: "s" is an S-curve, "reverses" is the S-curve with 1/e,
        /// and anything else, null included, is x^e. Example with e = 2 and x = 0.5: power gives
        /// 0.25, "s" gives 0.5.
        /// </summary>
        public static float Growth(string shape, float e, float x)
        {
            x = Mathf.Clamp01(x);
            if (e <= 0.0001f) e = 1f;
            switch ((shape ?? "Power").ToLowerInvariant())
            {
                case "s": return S(x, e);
                case "reverses": return S(x, 1f / e);
                default: return Mathf.Pow(x, e);
            }
        }

        /// <summary>
        /// x^e / (x^e + (1-x)^e) hits exactly 0 and 1 at the ends and 0.5 in the middle. With e = 2
        /// and x = 0.25 it gives 0.0625/0.625 = 0.1; e above 1 steepens the middle and e below 1
        /// flattens it.
        /// </summary>
        static float S(float x, float e)
        {
            float up = Mathf.Pow(x, e), down = Mathf.Pow(1f - x, e);
            return (up + down) > 0f ? up / (up + down) : 0f;
        }

        /// <summary>
        /// Rebuilt by every Apply and keyed by exact prefab name.
        /// </summary>
        public static readonly Dictionary<string, ItemPlan> Items =
            new Dictionary<string, ItemPlan>(StringComparer.Ordinal);
        /// <summary>
        /// Prefab name to tier; ReadConfig keeps only integers 0..7, so tier lookups stay inside
        /// the 8-slot tables.
        /// </summary>
        public static Dictionary<string, int> TierOv = new Dictionary<string, int>();
        /// <summary>
        /// Prefab name to its raw colon-split fields, with field 0 being the prefab itself.
        /// </summary>
        public static Dictionary<string, string[]> ItemOv = new Dictionary<string, string[]>();

        public static void ReadConfig()
        {
            WMax  = Parse.Tiers(Cfg.MaxLevel.Value, 0f);
            WK    = Parse.Tiers(Cfg.PowerAtMaxLevel.Value, 1f);
            WShape = Parse.TierWords(Cfg.GrowthShape.Value, "Power");
            WExp  = Parse.Tiers(Cfg.GrowthExponent.Value, 1f);
            AMax  = Parse.Tiers(Cfg.ArmorMaxLevel.Value, 0f);
            AK    = Parse.Tiers(Cfg.ArmorAtMaxLevel.Value, 1f);
            BK    = Parse.Tiers(Cfg.BlockAtMaxLevel.Value, 1f);
            AShape = Parse.TierWords(Cfg.ArmorGrowthShape.Value, "Power");
            AExp  = Parse.Tiers(Cfg.ArmorGrowthExponent.Value, 1f);
            // DamageShare is a percent, clamped to 0..100 before becoming a fraction.
            DmgShare = Mathf.Clamp(Cfg.DamageShare.Value, 0f, 100f) / 100f;

            TierOv.Clear();
            foreach (KeyValuePair<string, string> p in Parse.Pairs(Cfg.TierOverrides.Value))
            {
                int t;
                if (int.TryParse(p.Value, out t) && t >= 0 && t < 8)
                    TierOv[p.Key] = t;
            }
            ItemOv.Clear();
            // Entries are comma-separated and fields colon-separated, in the order
            // prefab:idol:cap:boost:shape:exponent, where "-" skips a field. Entries with fewer
            // than two fields are dropped, and a later entry for the same prefab replaces an
            // earlier one.
            foreach (string seg in (Cfg.ItemOverrides.Value ?? "").Split(','))
            {
                string s = seg.Trim();
                if (s.Length == 0) continue;
                string[] f = s.Split(':');
                if (f.Length >= 2) ItemOv[f[0].Trim()] = f;
            }
        }

        /// <summary>
        /// Only idols named Upgrader, one digit and Weapon or Armor are planned; the digit is the
        /// stock tier.
        /// </summary>
        static readonly Regex IdolName = new Regex(@"^Upgrader(\d)(Weapon|Armor)$",
            RegexOptions.Compiled);

        // each Forge recipe's idol, remembered because it gets replaced
        static readonly Dictionary<Piece.Requirement, ItemDrop> OriginalIdol =
            new Dictionary<Piece.Requirement, ItemDrop>();

        /// <summary>
        /// Must run after the object database holds recipes; it reloads config first so tables and
        /// overrides match the current settings.
        /// </summary>
        public static void Apply()
        {
            ReadConfig();
            Items.Clear();
            ObjectDB db = ObjectDB.instance;
            // Leaves Items empty when the database is not ready, so every patch treats items as
            // unplanned.
            if (db == null || db.m_recipes == null || db.m_recipes.Count == 0) return;

            int n = 0, swaps = 0;
            foreach (Recipe r in db.m_recipes)
            {
                if (r == null || r.m_item == null || r.m_resources == null) continue;

                Piece.Requirement idol = null;
                // The first requirement flagged as upgrader resource is taken as the idol.
                foreach (Piece.Requirement q in r.m_resources)
                    if (q != null && q.m_upgraderResource && q.m_resItem != null)
                    { idol = q; break; }
                if (idol == null) continue;

                ItemDrop original;
                // The remembered original is used on every later run, so a re-run still matches
                // the stock idol name after an earlier swap.
                if (!OriginalIdol.TryGetValue(idol, out original))
                {
                    original = idol.m_resItem;
                    OriginalIdol[idol] = original;
                }
                Match nm = IdolName.Match(original.name);
                if (!nm.Success) continue;           // nothing to swap from

                string prefab = r.m_item.name;
                // The first recipe seen for a prefab wins; later recipes for it are neither
                // planned nor swapped.
                if (Items.ContainsKey(prefab)) continue;

                int stockTier = int.Parse(nm.Groups[1].Value);
                int kind = nm.Groups[2].Value == "Weapon" ? ItemKind.Weapon : ItemKind.Armor;
                int tier;
                float cap;
                if (!TierOv.TryGetValue(prefab, out tier)) tier = stockTier;
                // The cast truncates the float cap, so a configured 7.9 gives a cap of 7.
                cap = kind == ItemKind.Weapon ? WMax[tier] : AMax[tier];

                ItemPlan p = new ItemPlan { Prefab = prefab, Tier = tier, Kind = kind, MaxLevel = (int)cap };
                ItemDrop use = original;              // the idol the recipe should ask for

                string[] ov;
                if (ItemOv.TryGetValue(prefab, out ov))
                {
                    p.HasOv = true;
                    // A replacement idol prefab that cannot be found is logged and the original
                    // idol is kept.
                    if (ov.Length > 1 && ov[1].Trim() != "-" && ov[1].Trim().Length > 0)
                    {
                        GameObject g = db.GetItemPrefab(ov[1].Trim());
                        ItemDrop d = g != null ? g.GetComponent<ItemDrop>() : null;
                        if (d != null) use = d;
                        else Plugin.Log.LogWarning(prefab + ": ItemOverrides idol '" + ov[1] + "' not found, keeping " + original.name);
                    }
                    int capIn;
                    // A cap that is not an integer is ignored; a negative one clamps to 0, which
                    // then disables boosting.
                    if (ov.Length > 2 && ov[2].Trim() != "-" && int.TryParse(ov[2].Trim(), out capIn))
                        p.MaxLevel = Math.Max(0, capIn);
                    if (ov.Length > 3 && ov[3].Trim() != "-")
                        p.OvBoost = Parse.F(ov[3], 0f);
                    // Needs both fields 4 and 5, so a shape without an exponent field is ignored.
                    if (ov.Length > 5 && ov[4].Trim() != "-")
                    {
                        p.OvShape = ov[4].Trim();
                        p.OvExp = Parse.F(ov[5], 1f);
                    }
                }

                // Assigning only on change makes swaps count real changes; with no override, use
                // is the original, which restores a previously swapped idol.
                if (idol.m_resItem != use) { idol.m_resItem = use; swaps++; }
                Items[prefab] = p;
                n++;
                if (Cfg.LogDetails.Value)
                    Plugin.Log.LogInfo("plan: " + prefab + " tier " + tier + (kind == ItemKind.Weapon ? " weapon" : " armor")
                        + ", max level " + p.MaxLevel + (p.HasOv ? ", overridden" : ""));
            }
            Plugin.Log.LogInfo("Power plan applied to " + n + " Forge items (" + swaps + " idol swaps)");
        }

        /// <summary>
        /// Returns null for a null item, an item without a drop prefab, or one not in the plan.
        /// </summary>
        public static ItemPlan Get(ItemDrop.ItemData it)
        {
            if (it == null) return null;
            string prefab = it.m_dropPrefab != null ? it.m_dropPrefab.name : null;
            ItemPlan p;
            return prefab != null && Items.TryGetValue(prefab, out p) ? p : null;
        }

        public static int Cap(ItemDrop.ItemData it)
        {
            ItemPlan p = Get(it);
            // int.MaxValue means this plan puts no limit on unplanned items.
            return p != null ? CapOf(p, it.m_shared.m_maxQuality) : int.MaxValue;
        }

        // 0 at the stock top, 1 at this item's own cap
        public static float Progress(ItemDrop.ItemData it, int L)
        {
            ItemPlan p = Get(it);
            if (p == null) return 0f;
            int mq = it.m_shared.m_maxQuality;
            int cap = CapOf(p, mq);
            // With stock maximum 4, cap 10 and level 7, this gives 3/6 = 0.5. Unlike Mult, it uses
            // CapOf, so the global MaxRefineLevel shortens the ramp.
            if (cap <= mq || L <= mq) return 0f;
            return Mathf.Clamp01((float)(L - mq) / (cap - mq));
        }

        /// <summary>
        /// Multiplier against the stat at the stock maximum: 1 at or below it, otherwise growth
        /// toward the tier or override value, with the level clamped to the plan cap. For a weapon
        /// with WK 2, a linear curve, stock maximum 4, cap 8 and level 6, x is 0.5 and the result
        /// is 1.5.
        /// </summary>
        public static float Mult(ItemDrop.ItemData it, ItemPlan p, int L, bool block)
        {
            int mq = it.m_shared.m_maxQuality;
            if (p == null || L <= mq) return 1f;
            int cap = p.MaxLevel;
            if (cap <= mq) return 1f;
            L = Math.Min(L, cap);

            int t = p.Tier;
            if (p.Kind == ItemKind.Weapon)
            {
                float x = (float)(L - mq) / (cap - mq);
                return 1f + (WK[t] - 1f) * Growth(WShape[t], WExp[t], x);
            }

            // Shields asking for block use the BK table; armor values use AK.
            float atCap = block ? BK[t] : AK[t];
            int stockCap = (int)AMax[t];
            // Overrides only reshape armor values, never shield block.
            if (p.HasOv && !block)
            {
                // A custom shape with a boost runs a single curve from 1 straight to OvBoost at
                // the item's cap.
                if (p.OvShape != null && p.OvBoost > 0f)
                    return 1f + (p.OvBoost - 1f) * Growth(p.OvShape, p.OvExp, (float)(L - mq) / (cap - mq));
                // Without a shape, when the cap is raised past the tier's stock cap, the tier
                // curve reaches atCap at the stock cap and a straight line then runs to OvBoost.
                // With stock maximum 4, stock cap 8, cap 12, atCap 2, boost 3 and level 10, the
                // result is 2 + 1·2/4 = 2.5.
                if (p.OvBoost > 0f && stockCap > mq && cap > stockCap)
                {
                    if (L <= stockCap)
                        return 1f + (atCap - 1f) * Growth(AShape[t], AExp[t], (float)(L - mq) / (stockCap - mq));
                    return atCap + (p.OvBoost - atCap) * (L - stockCap) / (cap - stockCap);
                }
                // With no usable boost, the tier curve is stretched over this item's own cap and
                // OvBoost plays no part.
                return 1f + (atCap - 1f) * Growth(AShape[t], AExp[t], (float)(L - mq) / (cap - mq));
            }
            return 1f + (atCap - 1f) * Growth(AShape[t], AExp[t], (float)(L - mq) / (cap - mq));
        }

        /// <summary>
        /// Cost multiplier at the item's current quality: Mult^-(1-DmgShare). It returns 1 when the
        /// mod is disabled or the item is not a planned weapon.
        /// </summary>
        public static float CostFactor(ItemDrop.ItemData w)
        {
            if (!Cfg.Enabled.Value || w == null || w.m_shared == null) return 1f;
            ItemPlan p = Get(w);
            if (p == null || p.Kind != ItemKind.Weapon) return 1f;
            float dmg = Mult(w, p, w.m_quality, false);
            return dmg != 1f ? Mathf.Pow(dmg, -(1f - DmgShare)) : 1f;
        }

        /// <summary>
        /// Same as CostFactor but at a given quality, so tooltips can show another level's cost.
        /// </summary>
        public static float CostFactorAt(ItemDrop.ItemData w, int quality)
        {
            if (!Cfg.Enabled.Value || w == null || w.m_shared == null) return 1f;
            ItemPlan p = Get(w);
            if (p == null || p.Kind != ItemKind.Weapon) return 1f;
            float dmg = Mult(w, p, quality, false);
            return dmg != 1f ? Mathf.Pow(dmg, -(1f - DmgShare)) : 1f;
        }

        /// <summary>
        /// A MaxRefineLevel of 0 or less sets no global limit. Otherwise the cap is the smaller of
        /// the plan cap and that limit, but never below the stock maximum; with plan cap 10 and
        /// stock maximum 4, a limit of 6 gives 6 and a limit of 2 gives 4.
        /// </summary>
        public static int CapOf(ItemPlan p, int mq)
        {
            if (p.MaxLevel <= mq) return mq;
            int max = Cfg.MaxRefineLevel.Value;
            if (max <= 0) return p.MaxLevel;
            return Math.Min(p.MaxLevel, Math.Max(max, mq));
        }

        static bool IsWornSlot(ItemDrop.ItemData it)
        {
            ItemDrop.ItemData.ItemType t = it.m_shared.m_itemType;
            return t == ItemDrop.ItemData.ItemType.Helmet
                || t == ItemDrop.ItemData.ItemType.Chest
                || t == ItemDrop.ItemData.ItemType.Legs;
        }

        /// <summary>
        /// Fraction from 0 to 1 by which a planned heavy head, chest or legs piece has its negative
        /// movement penalty reduced above stock quality.
        /// </summary>
        public static float SpeedCut(ItemDrop.ItemData it, int L)
        {
            if (!Cfg.Enabled.Value || !Cfg.HeavySpeedEnabled.Value) return 0f;
            if (it == null || it.m_shared == null) return 0f;
            if (it.m_shared.m_movementModifier >= 0f) return 0f;
            if (!IsWornSlot(it)) return 0f;
            if (Get(it) == null) return 0f;
            int mq = it.m_shared.m_maxQuality;
            if (L <= mq) return 0f;
            if (ArmorBonus.ClassOf(it) != "heavy") return 0f;
            float g;
            int full = Cfg.HeavySpeedFullLevel.Value;
            // With a full level set, the cut ramps linearly from the stock maximum to that level,
            // which is kept at least one above it so the divisor is never zero; with stock maximum
            // 4, full level 8 and level 6, the ramp gives 0.5.
            if (full > 0)
            {
                int span = Math.Max(mq + 1, full);
                g = Math.Min(1f, (float)(L - mq) / (span - mq));
            }
            else g = Progress(it, L);
            // The percent setting is clamped to 0..100 before scaling the ramp.
            return Math.Max(0f, Math.Min(1f, Cfg.HeavySpeedCutAtMax.Value / 100f)) * g;
        }

        /// <summary>
        /// Additive movement bonus for planned light worn pieces: LightSpeedAtMax percent, with
        /// negatives treated as 0, times Progress.
        /// </summary>
        public static float LightSpeed(ItemDrop.ItemData it, int L)
        {
            if (!Cfg.Enabled.Value || !Cfg.LightSpeedEnabled.Value) return 0f;
            if (it == null || it.m_shared == null) return 0f;
            if (!IsWornSlot(it) || L <= it.m_shared.m_maxQuality) return 0f;
            if (Get(it) == null || ArmorBonus.ClassOf(it) != "light") return 0f;
            return Math.Max(0f, Cfg.LightSpeedAtMax.Value) / 100f * Progress(it, L);
        }
    }

    /// <summary>
    /// Replaces weapon damage above stock quality with the stock-top damage scaled by the DmgShare
    /// power of Mult.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDamage), new Type[] { typeof(int), typeof(float) })]
    internal static class DamagePatch
    {
        [HarmonyPostfix]
        static void Postfix(ItemDrop.ItemData __instance, int quality, float worldLevel, ref HitData.DamageTypes __result)
        {
            if (!Cfg.Enabled.Value) return;
            int mq = __instance.m_shared.m_maxQuality;
            if (quality <= mq) return;
            ItemPlan p = Plan.Get(__instance);
            if (p == null || p.Kind != ItemKind.Weapon) return;
            float mult = Plan.Mult(__instance, p, quality, false);
            if (mult == 1f) return;

            // This nested call is at the stock maximum quality, so its own postfix returns early
            // and cannot recurse.
            HitData.DamageTypes d = __instance.GetDamage(mq, worldLevel);
            d.Modify(Mathf.Pow(mult, Plan.DmgShare));
            if (Cfg.RoundStats.Value) Plan.RoundDamage(ref d);
            __result = d;
        }
    }

    /// <summary>
    /// Shields are skipped here; BlockPatch scales them through block power.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetArmor), new Type[] { typeof(int), typeof(float) })]
    internal static class ArmorPatch
    {
        [HarmonyPostfix]
        static void Postfix(ItemDrop.ItemData __instance, int quality, float worldLevel, ref float __result)
        {
            if (!Cfg.Enabled.Value) return;
            int mq = __instance.m_shared.m_maxQuality;
            if (quality <= mq) return;
            ItemPlan p = Plan.Get(__instance);
            if (p == null || p.Kind != ItemKind.Armor) return;
            if (__instance.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) return;
            float mult = Plan.Mult(__instance, p, quality, false);
            if (mult == 1f) return;
            // The nested GetArmor call at the stock maximum returns from this postfix at once, so
            // the base is the unboosted stock-top armor.
            __result = Plan.Whole(__instance.GetArmor(mq, worldLevel) * mult);
        }
    }

    /// <summary>
    /// Weapons that can block get part of their damage multiplier as block power, while shields use
    /// the BK block curve.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetBaseBlockPower), new Type[] { typeof(int) })]
    internal static class BlockPatch
    {
        [HarmonyPostfix]
        static void Postfix(ItemDrop.ItemData __instance, int quality, ref float __result)
        {
            if (!Cfg.Enabled.Value) return;
            int mq = __instance.m_shared.m_maxQuality;
            if (quality <= mq) return;

            ItemPlan p = Plan.Get(__instance);
            if (p != null && p.Kind == ItemKind.Weapon && Cfg.WeaponBlockEnabled.Value
                && __instance.m_shared.m_blockPower > 0f)
            {
                ItemDrop.ItemData.ItemType wit = __instance.m_shared.m_itemType;
                bool isTwoHand = wit == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                    || wit == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
                // One-handed weapons qualify only when WeaponBlockTwoHandedOnly is off.
                if (!Cfg.WeaponBlockTwoHandedOnly.Value
                    && wit == ItemDrop.ItemData.ItemType.OneHandedWeapon)
                    isTwoHand = true;
                if (!isTwoHand) return;
                float full = Plan.Mult(__instance, p, quality, false);
                if (full == 1f) return;
                float share = Math.Max(0f, Cfg.WeaponBlockShare.Value) / 100f;
                // Only WeaponBlockShare percent of the gain is applied; a full multiplier of 1.6
                // with share 50 gives 1.3.
                float m = 1f + (full - 1f) * share;
                __result = Plan.Whole(__instance.GetBaseBlockPower(mq) * m);
                return;
            }

            if (p == null || p.Kind != ItemKind.Armor) return;
            if (__instance.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield) return;
            // Passing block selects BK and bypasses the override branches of Mult.
            float mult = Plan.Mult(__instance, p, quality, true);
            if (mult == 1f) return;
            __result = Plan.Whole(__instance.GetBaseBlockPower(mq) * mult);
        }
    }

    [HarmonyPatch(typeof(Attack), "GetAttackStamina")]
    internal static class AttackStaminaPatch
    {
        [HarmonyPostfix]
        static void Postfix(ItemDrop.ItemData ___m_weapon, ref float __result)
        {
            // Zero or negative costs are left as they are; CostFactor itself returns 1 when the
            // mod is off.
            if (__result <= 0f) return;
            __result *= Plan.CostFactor(___m_weapon);
        }
    }

    [HarmonyPatch(typeof(Attack), "GetAttackEitr", new Type[] { typeof(Character), typeof(ItemDrop.ItemData) })]
    internal static class AttackEitrPatch
    {
        [HarmonyPostfix]
        static void Postfix(ItemDrop.ItemData weapon, ref float __result)
        {
            if (__result <= 0f) return;
            __result *= Plan.CostFactor(weapon);
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDrawStaminaDrain))]
    internal static class DrawDrainPatch
    {
        [HarmonyPostfix]
        static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            if (__result <= 0f) return;
            __result *= Plan.CostFactor(__instance);
        }
    }

    /// <summary>
    /// Scales the stamina drain of the reload action that the original method queued.
    /// </summary>
    [HarmonyPatch(typeof(Player), "QueueReloadAction")]
    internal static class ReloadPatch
    {
        static readonly FieldInfo Queue = AccessTools.Field(typeof(Player), "m_actionQueue");

        [HarmonyPostfix]
        static void Postfix(Player __instance)
        {
            float f = Plan.CostFactor(__instance.GetCurrentWeapon());
            // A factor of exactly 1 or a missing queue field leaves the action untouched.
            if (f == 1f || Queue == null) return;
            var q = Queue.GetValue(__instance) as System.Collections.IList;
            if (q == null || q.Count == 0) return;
            // The last entry is taken as the one just queued by the original method.
            object act = q[q.Count - 1];
            // Looked up on the action's runtime type on every call; when the field is absent
            // nothing changes.
            FieldInfo df = AccessTools.Field(act.GetType(), "m_staminaDrain");
            if (df != null)
                df.SetValue(act, (float)df.GetValue(act) * f);
        }
    }

    /// <summary>
    /// The prefix writes scaled costs and movement values into the item's shared data so the
    /// tooltip shows them, the postfix tidies decimals, and the finalizer restores the saved values
    /// even if GetTooltip throws.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
                  new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    internal static class TooltipCostPatch
    {
        [HarmonyPrefix]
        static void Prefix(ItemDrop.ItemData item, int qualityLevel, out float[] __state)
        {
            // A null state tells the finalizer that nothing was changed.
            __state = null;
            if (!Cfg.Enabled.Value || item == null || item.m_shared == null) return;

            Attack a = item.m_shared.m_attack;
            float f = a != null ? Plan.CostFactorAt(item, qualityLevel) : 1f;
            float cut = Plan.SpeedCut(item, qualityLevel);
            float light = Plan.LightSpeed(item, qualityLevel);
            // Nothing is saved or changed when no cost or speed adjustment applies at this
            // quality.
            if (f == 1f && cut <= 0f && light <= 0f) return;

            // The finalizer reads these slots by position: stamina, eitr, draw drain, movement
            // modifier.
            __state = new float[]
            {
                a != null ? a.m_attackStamina : 0f,
                a != null ? a.m_attackEitr : 0f,
                a != null ? a.m_drawStaminaDrain : 0f,
                item.m_shared.m_movementModifier
            };
            if (a != null && f != 1f)
            {
                a.m_attackStamina = Plan.Dec(a.m_attackStamina * f);
                a.m_attackEitr = Plan.Dec(a.m_attackEitr * f);
                a.m_drawStaminaDrain = Plan.Dec(a.m_drawStaminaDrain * f);
            }
            // The cut shrinks the negative modifier toward zero, and the light bonus is added
            // after it.
            if (cut > 0f) item.m_shared.m_movementModifier *= (1f - cut);
            if (light > 0f) item.m_shared.m_movementModifier += light;
        }

        [HarmonyPostfix]
        static void Postfix(ref string __result)
        {
            if (!Cfg.Enabled.Value || !Cfg.TidyTooltips.Value || string.IsNullOrEmpty(__result)) return;
            __result = Plan.Tidy(__result, Cfg.TooltipDecimals.Value);
        }

        [HarmonyFinalizer]
        static void Finalizer(ItemDrop.ItemData item, float[] __state)
        {
            if (__state == null) return;
            Attack a = item.m_shared.m_attack;
            if (a != null)
            {
                a.m_attackStamina = __state[0];
                a.m_attackEitr = __state[1];
                a.m_drawStaminaDrain = __state[2];
            }
            item.m_shared.m_movementModifier = __state[3];
        }
    }

    /// <summary>
    /// For each worn head, chest and legs piece, lessens heavy penalties and adds light bonuses to
    /// the player's total movement modifier.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.GetEquipmentMovementModifier))]
    internal static class HeavySpeedPatch
    {
        [HarmonyPostfix]
        static void Postfix(Player __instance, ref float __result)
        {
            if (!Cfg.Enabled.Value) return;
            string[] slots = { "head", "chest", "legs" };
            for (int i = 0; i < slots.Length; i++)
            {
                ItemDrop.ItemData it = ArmorBonus.Piece(__instance, slots[i]);
                if (it == null) continue;
                float cut = Plan.SpeedCut(it, it.m_quality);
                // The modifier is negative, so subtracting it times the cut raises the total; a
                // modifier of -0.05 with a cut of 0.5 adds 0.025.
                if (cut > 0f) __result -= it.m_shared.m_movementModifier * cut;
                float light = Plan.LightSpeed(it, it.m_quality);
                if (light > 0f) __result += light;
            }
        }
    }
}
