/*
 * Keeps chicken eggs that carry different marks (infertile, straw, warm) from merging into one
 * inventory stack or one dropped stack. Each egg gets a three-bit signature from its custom data.
 * IsSameType is vetoed when signatures differ. Both AddItem overloads publish the item being added
 * in a thread-local slot, so the FindFreeStackItem postfix can look for a stack with a matching
 * signature. Dropped eggs skip automatic world stacking entirely.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Talretro.CreatureComforts
{
  // Eggs only stack with eggs carrying the same marks.
  internal static class EggStack
  {
    /// <summary>
    /// This is set only for the duration of an AddItem call and restored by its finalizer, so
    /// nested calls see their own item.
    /// </summary>
    [ThreadStatic]
    internal static ItemDrop.ItemData Incoming;

    /// <summary>
    /// Infertile is bit 1, straw is bit 2 and warm is bit 4. An infertile egg laid in warmth gives
    /// 5, and an item with no custom data gives 0, the same as an unmarked egg.
    /// </summary>
    internal static int Sig(ItemDrop.ItemData it)
    {
      if (it == null || it.m_customData == null ||
        it.m_customData.Count == 0) return 0;
      int sig = 0;
      if (it.m_customData.ContainsKey(Hens.KeyInfertile)) sig |= 1;
      if (it.m_customData.ContainsKey(Hens.KeyStraw)) sig |= 2;
      if (it.m_customData.ContainsKey(Hens.KeyWarm)) sig |= 4;
      return sig;
    }

    internal static bool On
    {
      // If the setting is not bound yet, the feature counts as on.
      get { return Plugin.HenEnabled == null || Plugin.HenEnabled.Value; }
    }
  }

  [HarmonyPatch(typeof(ItemDrop.ItemData), "IsSameType")]
  internal static class EggSameType_Patch
  {
    [HarmonyPostfix]
    private static void Postfix(ItemDrop.ItemData __instance,
      ItemDrop.ItemData other, ref bool __result)
    {
      if (!__result || !EggStack.On) return;
      if (EggStack.Sig(__instance) != EggStack.Sig(other)) __result = false;
    }
  }

  [HarmonyPatch(typeof(Inventory), "AddItem",
    new Type[] { typeof(ItemDrop.ItemData) })]
  internal static class EggAdd1_Patch
  {
    [HarmonyPrefix]
    private static void Prefix(ItemDrop.ItemData item,
      out ItemDrop.ItemData __state)
    {
      // The previous value is stashed in __state so the finalizer can restore it, even if AddItem
      // throws.
      __state = EggStack.Incoming;
      EggStack.Incoming = item;
    }

    [HarmonyFinalizer]
    private static Exception Finalizer(ItemDrop.ItemData __state,
      Exception __exception)
    {
      EggStack.Incoming = __state;
      // The original exception is returned, so a failure still propagates after the slot is
      // restored.
      return __exception;
    }
  }

  [HarmonyPatch(typeof(Inventory), "AddItem",
    new Type[] { typeof(ItemDrop.ItemData), typeof(Vector2i) })]
  internal static class EggAdd2_Patch
  {
    [HarmonyPrefix]
    private static void Prefix(ItemDrop.ItemData item,
      out ItemDrop.ItemData __state)
    {
      __state = EggStack.Incoming;
      EggStack.Incoming = item;
    }

    [HarmonyFinalizer]
    private static Exception Finalizer(ItemDrop.ItemData __state,
      Exception __exception)
    {
      EggStack.Incoming = __state;
      return __exception;
    }
  }

  [HarmonyPatch(typeof(Inventory), "FindFreeStackItem")]
  internal static class EggFindStack_Patch
  {
    private static readonly FieldInfo _inv =
      AccessTools.Field(typeof(Inventory), "m_inventory");

    [HarmonyPostfix]
    private static void Postfix(Inventory __instance, string name,
      int quality, float worldLevel, ref ItemDrop.ItemData __result)
    {
      ItemDrop.ItemData incoming = EggStack.Incoming;
      // Only a stack the game already chose and whose signature differs needs replacing.
      if (__result == null || incoming == null || !EggStack.On) return;
      int sig = EggStack.Sig(incoming);
      if (EggStack.Sig(__result) == sig) return;
      ItemDrop.ItemData match = null;
      List<ItemDrop.ItemData> items = _inv == null
        ? null : _inv.GetValue(__instance) as List<ItemDrop.ItemData>;
      if (items != null)
      {
        foreach (ItemDrop.ItemData it in items)
        {
          // This applies the same criteria as the game's search (name, quality, free room, world
          // level) plus an equal signature. The first hit wins.
          if (it.m_shared.m_name == name && it.m_quality == quality &&
            it.m_stack < it.m_shared.m_maxStackSize &&
            it.m_worldLevel == worldLevel && EggStack.Sig(it) == sig)
          {
            match = it;
            break;
          }
        }
      }
      // A null result means no compatible stack was found.
      __result = match;
    }
  }

  [HarmonyPatch(typeof(ItemDrop), "AutoStackItems")]
  internal static class EggAutoStack_Patch
  {
    [HarmonyPrefix]
    private static bool Prefix(ItemDrop __instance)
    {
      // Returning false skips the original method for egg drops, so eggs lying in the world never
      // merge.
      return !(EggStack.On && Hens.IsEgg(__instance));
    }
  }
}
