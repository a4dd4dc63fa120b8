/*
 * Holds the poise formulas with no game types: classifying a piece, scoring it, weighting a set,
 * and mapping poise to a reduction. A case-insensitive prefab table fixes the class of known
 * pieces, with a fallback from slot and movement penalty for the rest. PiecePoise, Effect,
 * BlockPoise and ParryPoise clamp their inputs so negative values or small divisors still give
 * finite results.
 */
using System;
using System.Collections.Generic;

namespace Talretro.CombatEvolved
{
    // Pure poise maths. No game types, no UnityEngine.
    internal static class PoiseMath
    {
        /// <summary>
        /// Rows are flat triples of prefab name, class and slot (0 helmet, 1 chest, 2 legs);
        /// ClassOf reads only the class.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<PoiseClass, int>> s_table = Build(new object[]{
"ArmorLeatherChest",PoiseClass.Light,1,
"ArmorLeatherLegs",PoiseClass.Light,2,
"ArmorRagsChest",PoiseClass.Light,1,
"ArmorRagsLegs",PoiseClass.Light,2,
"HelmetDNHeavy",PoiseClass.Heavy,0,
"HelmetLeather",PoiseClass.Light,0,
"ArmorBerserkerChest",PoiseClass.Light,1,
"ArmorBerserkerLegs",PoiseClass.Light,2,
"ArmorBronzeChest",PoiseClass.Heavy,1,
"ArmorBronzeLegs",PoiseClass.Heavy,2,
"ArmorTrollLeatherChest",PoiseClass.Light,1,
"ArmorTrollLeatherLegs",PoiseClass.Light,2,
"HelmetBronze",PoiseClass.Heavy,0,
"ArmorIronChest",PoiseClass.Heavy,1,
"ArmorIronLegs",PoiseClass.Heavy,2,
"ArmorRootChest",PoiseClass.Medium,1,
"ArmorRootLegs",PoiseClass.Medium,2,
"HelmetIron",PoiseClass.Heavy,0,
"ArmorFenringChest",PoiseClass.Light,1,
"ArmorFenringLegs",PoiseClass.Light,2,
"ArmorWolfChest",PoiseClass.Heavy,1,
"ArmorWolfLegs",PoiseClass.Heavy,2,
"HelmetDrake",PoiseClass.Heavy,0,
"ArmorBerserkerUndeadChest",PoiseClass.Medium,1,
"ArmorBerserkerUndeadLegs",PoiseClass.Medium,2,
"ArmorLoxChest",PoiseClass.Medium,1,
"ArmorLoxLegs",PoiseClass.Medium,2,
"ArmorPaddedCuirass",PoiseClass.Heavy,1,
"ArmorPaddedGreaves",PoiseClass.Heavy,2,
"HelmetPadded",PoiseClass.Heavy,0,
"ArmorCarapaceChest",PoiseClass.Heavy,1,
"ArmorCarapaceLegs",PoiseClass.Heavy,2,
"ArmorMageChest",PoiseClass.Mage,1,
"ArmorMageLegs",PoiseClass.Mage,2,
"HelmetBerserkerHood",PoiseClass.Light,0,
"HelmetBerserkerUndead",PoiseClass.Medium,0,
"HelmetCarapace",PoiseClass.Heavy,0,
"HelmetFenring",PoiseClass.Light,0,
"HelmetLox",PoiseClass.Medium,0,
"HelmetMage",PoiseClass.Mage,0,
"HelmetRoot",PoiseClass.Medium,0,
"HelmetTrollLeather",PoiseClass.Light,0,
"ArmorAshlandsMediumChest",PoiseClass.Medium,1,
"ArmorAshlandsMediumlegs",PoiseClass.Medium,2,
"ArmorFlametalChest",PoiseClass.Heavy,1,
"ArmorFlametalLegs",PoiseClass.Heavy,2,
"ArmorMageChest_Ashlands",PoiseClass.Mage,1,
"ArmorMageLegs_Ashlands",PoiseClass.Mage,2,
"HelmetAshlandsMediumHood",PoiseClass.Medium,0,
"HelmetFlametal",PoiseClass.Heavy,0,
"HelmetMage_Ashlands",PoiseClass.Mage,0,
"ArmorDeepNorthHeavyChest",PoiseClass.Heavy,1,
"ArmorDeepNorthHeavylegs",PoiseClass.Heavy,2,
"ArmorDeepNorthMageChest",PoiseClass.Mage,1,
"ArmorDeepNorthMagelegs",PoiseClass.Mage,2,
"ArmorDeepNorthMediumChest",PoiseClass.Medium,1,
"ArmorDeepNorthMediumlegs",PoiseClass.Medium,2,
"HelmetDNMage",PoiseClass.Mage,0,
"HelmetDNMediumHood",PoiseClass.Medium,0
        });

        /// <summary>
        /// Reads the array three entries at a time, so its length must be a multiple of three. A
        /// repeated name keeps its last row, and lookups ignore case.
        /// </summary>
        private static Dictionary<string, KeyValuePair<PoiseClass, int>> Build(object[] flat)
        {
            var d = new Dictionary<string, KeyValuePair<PoiseClass, int>>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < flat.Length; i += 3)
                d[(string)flat[i]] = new KeyValuePair<PoiseClass, int>((PoiseClass)flat[i + 1], (int)flat[i + 2]);
            return d;
        }

        public static int KnownPieces { get { return s_table.Count; } }

        /// <summary>
        /// For an unknown or null prefab a helmet counts as Medium, otherwise the movement modifier
        /// decides: -0.05 gives Heavy, -0.02 Medium, 0 or above Light.
        /// </summary>
        public static PoiseClass ClassOf(string prefab, int slot, float movementModifier)
        {
            KeyValuePair<PoiseClass, int> row;
            if (prefab != null && s_table.TryGetValue(prefab, out row)) return row.Key;
            if (slot == 0) return PoiseClass.Medium;
            if (movementModifier <= -0.04f) return PoiseClass.Heavy;
            if (movementModifier < 0f) return PoiseClass.Medium;
            return PoiseClass.Light;
        }

        /// <summary>
        /// Blends class and armor value by typeShare and scales a full piece to 100. typeShare is
        /// clamped to 0..1, negative armor counts as 0, and armorFull below 1 counts as 1.
        /// </summary>
        public static float PiecePoise(float classPoise, float armor, float typeShare, float armorFull)
        {
            float t = Clamp(typeShare, 0f, 1f);
            float big = Math.Max(1f, armorFull);
            return 100f * (t * classPoise + (1f - t) * (Math.Max(0f, armor) / big));
        }

        /// <summary>
        /// A plain weighted sum; the weights are neither clamped nor normalised.
        /// </summary>
        public static float SetPoise(float helmet, float chest, float legs,
                                            float wH, float wC, float wL)
        {
            return wH * helmet + wC * chest + wL * legs;
        }

        // One shape: reach 'max' at 'knee' poise, crawl toward 'ceiling' past it, never reach it.
        // At the knee the result is exactly max; below it (and at 0) max * (poise/knee)^shape.
        // 'knee' at 100 is the 0.3.x curve.
        public static float Effect(float poise, float max, float ceiling, float shape, float decay, float knee = 100)
        {
            // Negative poise counts as 0, shape never drops below 0.05, and knee and decay never
            // below 1. Both branches give exactly max at the knee, so the curve has no jump there.
            float p = Math.Max(0f, poise);
            float hi = Math.Max(max, ceiling);
            float k = Math.Max(1f, knee);
            if (p <= k) return max * (float)Math.Pow(p / k, Math.Max(0.05f, shape));
            return max + (hi - max) * (1f - (float)Math.Exp(-(p - k) / Math.Max(1f, decay)));
        }

        // What the blocker adds to poise on a blocked or parried hit, never on an open one.
        public static float BlockPoise(float blockPower, float blockPowerForFull,
                                              float addForFull, float weight)
        {
            // Linear in block power: at blockPower equal to blockPowerForFull and weight 1 it adds
            // exactly addForFull. Negative inputs count as 0.
            return Math.Max(0f, addForFull) * Math.Max(0f, weight) *
                   Math.Max(0f, blockPower) / Math.Max(1f, blockPowerForFull);
        }

        public static float ParryPoise(float setPoise, float flat, float underdog)
        {
            // Flat is added whole; underdog fades linearly from full at set poise 0 to nothing at
            // 100 and above.
            return Math.Max(0f, flat) + Math.Max(0f, underdog) * (1f - Clamp(setPoise / 100f, 0f, 1f));
        }

        public static float Clamp(float v, float lo, float hi)
        {
            return v < lo ? lo : (v > hi ? hi : v);
        }
    }
}
