/*
 * Replaces the slope angle at which non-player, non-boss creatures start sliding, using
 * per-setting defaults for tamed and wild creatures and optional "name:angle" overrides. The
 * Harmony postfix only steps in when the game's own result is at or above 89.9 degrees. It then
 * asks AngleFor, which caches one computed angle per creature instance and recomputes it after
 * roughly two seconds. Reset clears the cache and the log-once set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace Talretro.CreatureComforts
{
  internal static class ClimbLimit
  {
    /// <summary>
    /// Angle is the cached result and Next is the game time after which it must be recomputed.
    /// </summary>
    private sealed class Entry { public float Angle; public float Next; }
    private static readonly Dictionary<int, Entry> _cache =
      new Dictionary<int, Entry>();
    private static readonly HashSet<string> _logged = new HashSet<string>();

    public static void Reset()
    {
      _cache.Clear();
      _logged.Clear();
    }

    public static float AngleFor(Character c)
    {
      int id = c.GetInstanceID();
      float now = Time.time;
      Entry e;
      // A live entry is returned as is; an expired one is kept and refilled below rather than
      // reallocated.
      if (_cache.TryGetValue(id, out e) && now < e.Next) return e.Angle;
      if (e == null)
      {
        // The cache is dropped completely past 4096 creatures, so it cannot grow without bound.
        if (_cache.Count > 4096) _cache.Clear();
        e = new Entry();
        _cache[id] = e;
      }
      e.Angle = Compute(c);
      // The id's low three bits spread refreshes over 2.0 to 2.7 seconds; for example, id 13 gives
      // 13 & 7 = 5, so Next = now + 2.5.
      e.Next = now + 2f + (id & 7) * 0.1f;
      return e.Angle;
    }

    private static float Compute(Character c)
    {
      try
      {
        if (c.IsPlayer() || c.IsBoss()) return 90f;
        bool tame = c.IsTamed();
        // A disabled category returns 90, which leaves the creature at the unpatched result.
        if (tame ? !Plugin.ClimbTamed.Value : !Plugin.ClimbWild.Value)
          return 90f;
        float angle = tame
          ? Plugin.ClimbTamedAngle.Value : Plugin.ClimbWildAngle.Value;
        string name = c.gameObject.name;
        foreach (string tok in Core.Tokens(
          (tame ? Plugin.ClimbTamedSteep : Plugin.ClimbWildSteep).Value))
        {
          // Tokens without a colon, or with nothing before it, are skipped; "Wolf:45" matches a
          // creature named "Wolf(Clone)" case-insensitively.
          int sep = tok.LastIndexOf(':');
          if (sep <= 0) continue;
          if (name.IndexOf(tok.Substring(0, sep).Trim(),
            StringComparison.OrdinalIgnoreCase) < 0) continue;
          float v;
          if (float.TryParse(tok.Substring(sep + 1).Trim(),
            NumberStyles.Float, CultureInfo.InvariantCulture, out v))
            angle = v;
          // The first matching token ends the search even when its angle fails to parse, and in
          // that case the category default stays.
          break;
        }
        angle = Mathf.Clamp(angle, 20f, 90f);
        if (Plugin.LogDetails.Value && _logged.Add(
          Utils.GetPrefabName(c.gameObject) + "|" + tame + "|" + angle))
          Plugin.Log.LogInfo("ClimbLimit: " +
            Utils.GetPrefabName(c.gameObject) +
            (tame ? " (tame)" : " (wild)") + " slides above " + angle +
            " degrees; logged once per combination");
        return angle;
      }
      catch (Exception x)
      {
        Plugin.Log.LogError("ClimbLimit: " + x);
        return 90f;
      }
    }
  }

  [HarmonyPatch(typeof(Character), "GetSlideAngle")]
  internal static class SlideAngle_Patch
  {
    [HarmonyPostfix]
    private static void Postfix(Character __instance, ref float __result)
    {
      // A result below 89.9 is left untouched.
      if (__result < 89.9f) return;
      if (!Plugin.ClimbTamed.Value && !Plugin.ClimbWild.Value) return;
      __result = ClimbLimit.AngleFor(__instance);
    }
  }
}
