/*
 * After each creature AI wakes, members of the configured hare species get the configured hop
 * interval, written through reflection. Their jump force is raised to at least the configured
 * value. Force is only raised, never lowered. Details are logged once per object name.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Talretro.CreatureComforts
{
  [HarmonyPatch(typeof(BaseAI), "Awake")]
  internal static class HareJump_Patch
  {
    private static readonly FieldInfo _fInterval =
      AccessTools.Field(typeof(BaseAI), "m_jumpInterval");
    private static readonly HashSet<string> _logged = new HashSet<string>();

    [HarmonyPostfix]
    private static void Postfix(BaseAI __instance)
    {
      try
      {
        if (!Plugin.HareJump.Value ||
          !Core.Is(__instance, Plugin.HareSpecies)) return;
        Character ch = __instance.GetComponent<Character>();
        if (_fInterval != null)
          _fInterval.SetValue(__instance, Plugin.HareJumpInterval.Value);
        // The force is compared first, so a creature that already jumps harder keeps its own
        // force.
        if (ch != null && ch.m_jumpForce < Plugin.HareJumpForce.Value)
          ch.m_jumpForce = Plugin.HareJumpForce.Value;
        if (Plugin.LogDetails.Value &&
          _logged.Add(__instance.gameObject.name))
          Plugin.Log.LogInfo("HareJump: " +
            Utils.GetPrefabName(__instance.gameObject) + " now hops every " +
            Plugin.HareJumpInterval.Value + " s, jump force " +
            (ch == null ? -1f : ch.m_jumpForce));
      }
      catch (Exception x)
      {
        Plugin.Log.LogError("HareJump: " + x);
      }
    }
  }
}
