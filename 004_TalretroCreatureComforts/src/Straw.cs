/*
 * Keeps a registry of straw pieces, matched by name against StrawNames. The Piece Awake and
 * OnDestroy postfixes keep it current, and Rebuild refills it from the game's static piece list.
 * At and Nearest measure horizontal distance and skip pieces on the placement-ghost layer. The
 * breeding prefix speeds up pregnancy and lowers the love points needed near straw, working from
 * cached base values. The growth prefix shortens grow time by the combined straw and fire
 * multiplier for one call, and its postfix restores it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Talretro.CreatureComforts
{
    internal static class Straw
    {
        private static readonly List<Piece> _list = new List<Piece>();
        private static readonly FieldInfo _fAll = AccessTools.Field(typeof(Piece), "s_allPieces");
        private static readonly FieldInfo _fGhost = AccessTools.Field(typeof(Piece), "s_ghostLayer");
        /// <summary>
        /// -999 means not yet read; -1 means the field was not found, and then no piece is skipped
        /// as a ghost.
        /// </summary>
        private static int _ghost = -999;
        /// <summary>
        /// Limits registration logging to the first five pieces.
        /// </summary>
        private static int _logged;

        public static int Count { get { return _list.Count; } }

        /// <summary>
        /// Contains is a linear scan; it keeps Rebuild and repeated Awake calls from adding a piece
        /// twice.
        /// </summary>
        public static void OnAwake(Piece p)
        {
            if (p != null && Core.NameHas(p.gameObject.name, Core.Tokens(Plugin.StrawNames.Value)) && !_list.Contains(p))
            {
                _list.Add(p);
                if (Plugin.LogDetails.Value && _logged < 5)
                {
                    _logged++;
                    Plugin.Log.LogInfo("Straw registered: " + p.gameObject.name + " (" + _list.Count + " in the registry)");
                }
            }
        }

        // the nearest patch in range
        public static bool Nearest(Vector3 pos, float radius, out Vector3 where)
        {
            where = Vector3.zero;
            if (_list.Count == 0) return false;
            if (_ghost == -999) _ghost = _fGhost == null ? -1 : (int)_fGhost.GetValue(null);
            float best = radius * radius;
            bool found = false;
            // Walks backwards so removing destroyed entries does not skip the next one.
            for (int i = _list.Count - 1; i >= 0; i--)
            {
                Piece p = _list[i];
                if (p == null) { _list.RemoveAt(i); continue; }
                if (p.gameObject.layer == _ghost) continue;
                Vector3 d = p.transform.position - pos;
                // Height is ignored, so a piece on a floor above or below still counts.
                d.y = 0f;
                float d2 = d.sqrMagnitude;
                if (d2 <= best) { best = d2; where = p.transform.position; found = true; }
            }
            return found;
        }

        public static void OnDestroy(Piece p) { _list.Remove(p); }

        /// <summary>
        /// Re-filters every existing piece after StrawNames may have changed; any exception is
        /// logged and leaves the list as far as it got.
        /// </summary>
        public static void Rebuild()
        {
            try
            {
                _list.Clear();
                List<Piece> all = _fAll == null ? null : _fAll.GetValue(null) as List<Piece>;
                if (all == null) return;
                foreach (Piece p in all) OnAwake(p);
            }
            catch (System.Exception e) { Plugin.Log.LogError("Straw.Rebuild: " + e); }
        }

        // near this creature, and not a piece still in placement mode
        public static bool At(Component who)
        {
            if (who == null || _list.Count == 0) return false;
            Vector3 p = who.transform.position;
            float r = Plugin.StrawRadius.Value;
            float r2 = r * r;
            // Returns on the first piece in range. Destroyed entries are removed as they are met.
            for (int i = _list.Count - 1; i >= 0; i--)
            {
                Piece pc = _list[i];
                if (pc == null) { _list.RemoveAt(i); continue; }
                if (_ghost == -999) _ghost = _fGhost == null ? -1 : (int)_fGhost.GetValue(null);
                if (pc.gameObject.layer == _ghost) continue;
                Vector3 d = pc.transform.position - p;
                d.y = 0f;
                if (d.sqrMagnitude <= r2) return true;
            }
            return false;
        }
    }

// ---- placement / removal --------------------------------------------------

    [HarmonyPatch(typeof(Piece), "Awake")]
    internal static class PieceAwake_Patch
    {
        [HarmonyPostfix]
        private static void Postfix(Piece __instance) { Straw.OnAwake(__instance); }
    }

    [HarmonyPatch(typeof(Piece), "OnDestroy")]
    internal static class PieceDestroy_Patch
    {
        [HarmonyPostfix]
        private static void Postfix(Piece __instance) { Straw.OnDestroy(__instance); }
    }

// ---- breeding: shorter gestation + fewer feedings --------------------------

    [HarmonyPatch(typeof(Procreation), "Procreate")]
    internal static class Breed_Patch
    {
        // the vanilla base values, per creature, so the bonus never compounds
        private static readonly Dictionary<int, KeyValuePair<float, int>> _base = new Dictionary<int, KeyValuePair<float, int>>();

        [HarmonyPrefix]
        private static void Prefix(Procreation __instance)
        {
            try
            {
                Procreation p = __instance;
                // Egg-laying creatures are left alone, as is any creature not named in
                // BreedSpecies.
                if (p == null || Core.IsLayer(p) || !Core.Is(p, Plugin.BreedSpecies)) return;
                int id = p.GetInstanceID();
                KeyValuePair<float, int> b;
                // The base values are stored the first time a creature is seen, so each call
                // divides the original values and a bonus never compounds.
                if (!_base.TryGetValue(id, out b))
                {
                    if (_base.Count > 4096) _base.Clear();
                    b = new KeyValuePair<float, int>(p.m_pregnancyDuration, p.m_requiredLovePoints);
                    _base[id] = b;
                }
                // Example: base duration 60 and 4 love points with a multiplier of 2 give 30 and
                // 2. A multiplier of 3 gives 20 and RoundToInt(1.33) = 1, never below 1. Away from
                // straw m is 1, which restores the base values.
                float m = Plugin.StrawBreedMult.Value > 1f && Straw.At(p) ? Plugin.StrawBreedMult.Value : 1f;
                p.m_pregnancyDuration = b.Key / m;
                p.m_requiredLovePoints = Math.Max(1, Mathf.RoundToInt(b.Value / m));
            }
            catch (Exception e) { Plugin.Log.LogError("Breed prefix: " + e); }
        }
    }

// ---- growth: straw x fire, capped --------------------------------------------

    [HarmonyPatch(typeof(Growup), "GrowUpdate")]
    internal static class Grow_Patch
    {
        [HarmonyPrefix]
        private static void Prefix(Growup __instance, out float __state)
        {
            // -1 tells the postfix that grow time was not changed.
            __state = -1f;
            try
            {
                bool straw = Plugin.StrawGrowMult.Value > 1f && Core.Is(__instance, Plugin.GrowSpecies) && Straw.At(__instance);
                bool fire = Plugin.WarmEnabled.Value && Plugin.FireGrowMult.Value > 1f && Core.Is(__instance, Plugin.WarmSpecies) && Heat.At(__instance);
                float total = Core.Combine(straw ? Plugin.StrawGrowMult.Value : 1f, fire ? Plugin.FireGrowMult.Value : 1f);
                if (total <= 1f) return;
                __state = __instance.m_growTime;
                // Example: grow time 3000 with a total of 2 becomes 1500 for this call only. The
                // postfix puts back 3000, so the stored value never drifts.
                __instance.m_growTime = __state / total;
            }
            catch (Exception e) { Plugin.Log.LogError("Grow prefix: " + e); }
        }

        [HarmonyPostfix]
        private static void Postfix(Growup __instance, float __state)
        {
            if (__state >= 0f && __instance != null) __instance.m_growTime = __state;
        }
    }
}
