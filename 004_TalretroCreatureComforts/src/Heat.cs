/*
 * Answers whether a component stands inside a heat effect area, either fresh or from a
 * per-instance cache refreshed at most once per second or per configured interval. Nearest also
 * scans the game's static list of all effect areas for the closest heat source on the horizontal
 * plane. Reset empties the cache.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Talretro.CreatureComforts
{
  internal static class Heat
  {
    private sealed class Entry { public float Next; public bool Warm; }
    private static readonly Dictionary<int, Entry> _cache =
      new Dictionary<int, Entry>();
    private static readonly FieldInfo _fAll =
      AccessTools.Field(typeof(EffectArea), "s_allAreas");

    public static void Reset() { _cache.Clear(); }

    // Uncached check: is the component inside any heat area right now.
    public static bool AtNow(Component c)
    {
      if (c == null) return false;
      // A negative radius setting is raised to zero.
      return EffectArea.IsPointInsideArea(c.transform.position,
        EffectArea.Type.Heat, Math.Max(0f, Plugin.HeatRadius.Value)) != null;
    }

    // Cached check, refreshed every HeatCheckInterval seconds.
    public static bool At(Component c)
    {
      if (c == null || !Plugin.WarmEnabled.Value) return false;
      int id = c.GetInstanceID();
      float now = Time.time;
      Entry e;
      if (!_cache.TryGetValue(id, out e))
      {
        // The cache is cleared wholesale beyond 4096 entries.
        if (_cache.Count > 4096) _cache.Clear();
        e = new Entry();
        _cache[id] = e;
        e.Warm = AtNow(c);
        // A first lookup computes immediately and schedules the next check at least one second
        // later.
        e.Next = now + Math.Max(1f, Plugin.HeatCheckInterval.Value);
        return e.Warm;
      }
      if (now >= e.Next)
      {
        e.Warm = AtNow(c);
        e.Next = now + Math.Max(1f, Plugin.HeatCheckInterval.Value);
      }
      return e.Warm;
    }

    // Closest heat area within radius, measured flat on the ground.
    public static bool Nearest(Vector3 pos, float radius, out Vector3 where)
    {
      where = Vector3.zero;
      List<EffectArea> all = _fAll == null
        ? null : _fAll.GetValue(null) as List<EffectArea>;
      if (all == null) return false;
      // Squared distances avoid square roots. With a radius of 10 the starting bound is 100, and
      // an area offset (6, any height, 8) qualifies at exactly 100.
      float best = radius * radius;
      bool found = false;
      for (int i = 0; i < all.Count; i++)
      {
        EffectArea a = all[i];
        if (a == null || (a.m_type & EffectArea.Type.Heat) == 0) continue;
        Vector3 delta = a.transform.position - pos;
        // Height is ignored, so a fire on a ledge above still counts by its ground distance.
        delta.y = 0f;
        float d = delta.sqrMagnitude;
        // Using <= means that among equally distant areas the later one in the list wins.
        if (d <= best)
        {
          best = d;
          where = a.transform.position;
          found = true;
        }
      }
      return found;
    }
  }
}
