/*
 * Adjusts hen breeding and egg hatching through Harmony. Every Procreate call first goes through
 * Hens.ApplyRate, and its IL is rewritten so the creature cap, one nearby-offspring count and each
 * new offspring pass through Hens. Idle movement and the IsDue result are also handed to Hens.
 * Eggs read flags from their item to block infertile ones from growing, shorten grow time for
 * straw or warm ones, and add hover and tooltip notes. If Procreate's IL does not have the
 * expected shape, the rewrite is skipped and the other patches still act.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Talretro.CreatureComforts
{
    /// <summary>
    /// Harmony patches for hens and their eggs: straw-seeking while idle, a
    /// raised offspring cap, flagged eggs that hatch faster, and infertile eggs
    /// that never hatch.
    /// </summary>
    [HarmonyPatch(typeof(Procreation), "Procreate")]
    internal static class HenProcreate_Patch
    {
        /// <summary>
        /// Runs before every Procreate, so whatever Hens.ApplyRate does to the instance happens
        /// before the original body reads it.
        /// </summary>
        [HarmonyPrefix]
        static void Prefix(Procreation __instance) { Hens.ApplyRate(__instance); }

        // Routes Procreate's cap, its third offspring count and its Instantiate
        // result through Hens.
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return Rewrite(new List<CodeInstruction>(instructions));
        }

        /// <summary>
        /// Edits the list in place and returns it; if Procreate's body does not match the expected
        /// counts, the list comes back untouched rather than half-rewritten.
        /// </summary>
        internal static List<CodeInstruction> Rewrite(List<CodeInstruction> l)
        {
            FieldInfo maxField = AccessTools.Field(typeof(Procreation), "m_maxCreatures");
            FieldInfo offspringField = AccessTools.Field(typeof(Procreation), "m_offspringPrefab");
            // Only this five-parameter overload is matched, so calls to any other GetNrOfInstances
            // overload are neither counted nor replaced.
            MethodInfo countNearby = AccessTools.Method(typeof(SpawnSystem), "GetNrOfInstances",
                new Type[] { typeof(GameObject), typeof(Vector3), typeof(float), typeof(bool), typeof(bool) });
            List<int> maxUse = new List<int>(), cappedUse = new List<int>(), instantiate = new List<int>();
            for (int n = 0; n < l.Count; n++)
            {
                if (l[n].LoadsField(maxField, false)) maxUse.Add(n);
                if (l[n].Calls(countNearby)) cappedUse.Add(n);
                MethodInfo m = l[n].operand as MethodInfo;
                if (m != null && m.Name == "Instantiate" && m.IsGenericMethod
                    && m.GetGenericArguments()[0] == typeof(GameObject) && m.GetParameters().Length == 3)
                    instantiate.Add(n);
            }
            // 1 max load, 4 GetNrOfInstances calls, 1 Instantiate
            bool sane = maxUse.Count == 1 && cappedUse.Count == 4 && instantiate.Count == 1;
            // The third of the four counts (index 2) is taken as the offspring count, and it is
            // accepted only if m_offspringPrefab is loaded within the twelve instructions before
            // it.
            int offspringCountAt = sane ? cappedUse[2] : -1;
            if (sane)
            {
                sane = false;
                for (int n = Math.Max(0, offspringCountAt - 12); n < offspringCountAt; n++)
                    if (l[n].LoadsField(offspringField, false)) sane = true;
            }
            if (!sane)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("HenHouse module: Procreation.Procreate does not look as expected (max "
                    + maxUse.Count + ", counts " + cappedUse.Count + ", instantiate " + instantiate.Count + "); patch skipped, vanilla hens");
                // The game then runs its own Procreate body, with only the prefix applied.
                return l;
            }
            // m_maxCreatures and the third count go through Hens
            int maxAt = maxUse[0];
            int instantiateAt = instantiate[0];
            MethodInfo liftCap = AccessTools.Method(typeof(Hens), "MaxCreatures");
            MethodInfo countOffspring = AccessTools.Method(typeof(Hens), "CountOffspring");
            MethodInfo onLaid = AccessTools.Method(typeof(Hens), "OnLaid");
            // Swapping opcode and operand in place keeps any labels on these instructions. Each
            // Hens method must therefore take the same stack inputs the replaced instruction
            // consumed and leave one value in its place. Both swaps happen before the inserts
            // below, so maxAt and offspringCountAt still point at the right entries.
            l[maxAt].opcode = OpCodes.Call; l[maxAt].operand = liftCap;
            l[offspringCountAt].opcode = OpCodes.Call; l[offspringCountAt].operand = countOffspring;
            // after the Instantiate: hand the new offspring to Hens.OnLaid
            l.Insert(instantiateAt + 1, new CodeInstruction(OpCodes.Ldarg_0));
            // Ldarg_0 pushes the Procreation instance on top of the Instantiate result, so OnLaid
            // is called with the offspring first and the instance second.
            l.Insert(instantiateAt + 2, new CodeInstruction(OpCodes.Call, onLaid));
            return l;
        }
    }

    // Idle hens steer toward straw
    [HarmonyPatch(typeof(BaseAI), "IdleMovement")]
    internal static class HenIdle_Patch
    {
        /// <summary>
        /// Returning false from SteerToStraw skips the game's IdleMovement for that call; true lets
        /// it run.
        /// </summary>
        [HarmonyPrefix]
        static bool Prefix(BaseAI __instance, float dt) { return Hens.SteerToStraw(__instance, dt); }
    }

    [HarmonyPatch(typeof(Procreation), "IsDue")]
    internal static class HenIsDue_Patch
    {
        /// <summary>
        /// The game computes its answer first, and HoldForStraw has the final say.
        /// </summary>
        [HarmonyPostfix]
        static void Postfix(Procreation __instance, ref bool __result) { __result = Hens.HoldForStraw(__instance, __result); }
    }

    // Infertile eggs never grow
    [HarmonyPatch(typeof(EggGrow), "CanGrow")]
    internal static class EggCanGrow_Patch
    {
        [HarmonyPrefix]
        static bool Prefix(EggGrow __instance, ref bool __result)
        {
            // An infertile egg reports false and the original CanGrow is skipped; any other egg
            // falls through to the game's check.
            if (Hens.Has(Hens.EggItem(__instance), "henhouse.infertile")) { __result = false; return false; }
            return true;
        }
    }

    [HarmonyPatch(typeof(EggGrow), "Start")]
    internal static class EggStart_Patch
    {
        [HarmonyPostfix]
        static void Postfix(EggGrow __instance)
        {
            try
            {
                ItemDrop item = Hens.EggItem(__instance);
                if (!Plugin.HenEnabled.Value || Hens.Has(item, "henhouse.infertile")) return;
                // Math.Max clamps each multiplier to at least 1, so a configured value below 1
                // never slows hatching; eggs without the flag get 1.
                float spot = Hens.Has(item, "henhouse.straw") ? Math.Max(1f, Plugin.HenHatchMult.Value) : 1f;
                float fire = Hens.Has(item, "creaturecomforts.warm") ? Math.Max(1f, Plugin.FireHatchMult.Value) : 1f;
                float m = Core.Combine(spot, fire);
                // Grow time is divided, so a combined multiplier of 2 turns a grow time of 1800
                // into 900; at exactly 1, nothing changes.
                if (m > 1f) __instance.m_growTime = __instance.m_growTime / m;
            }
            catch (Exception e) { Plugin.Log.LogError("EggStart: " + e); }
        }
    }

    [HarmonyPatch(typeof(EggGrow), "GetHoverText")]
    internal static class EggHover_Patch
    {
        [HarmonyPostfix]
        static void Postfix(EggGrow __instance, ref string __result)
        {
            if (Hens.Has(Hens.EggItem(__instance), "henhouse.infertile")) __result += "\n<color=#a0a0a0>infertile - will never hatch</color>";
        }
    }

    // Item tooltip notes for flagged eggs
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    internal static class Tooltip_Patch
    {
        [HarmonyPostfix]
        static void Postfix(ItemDrop.ItemData __0, ref string __result)
        {
            // The infertile note takes precedence over the others. With both the straw and warm
            // flags, the note reads "Laid on straw and by a warm mother: hatches faster".
            if (Hens.Has(__0, "henhouse.infertile")) __result += "\n<color=#a0a0a0>Infertile: will never hatch</color>";
            else if (Hens.Has(__0, "henhouse.straw") || Hens.Has(__0, "creaturecomforts.warm"))
                __result += "\n<color=#c8b060>Laid " + (Hens.Has(__0, "henhouse.straw") ? "on straw" : "")
                    + (Hens.Has(__0, "henhouse.straw") && Hens.Has(__0, "creaturecomforts.warm") ? " and " : "")
                    + (Hens.Has(__0, "creaturecomforts.warm") ? "by a warm mother" : "") + ": hatches faster</color>";
        }
    }
}
