/*
 * Builds the widened pig diet as a set of item names, cached until Dirty is set or the item
 * database instance changes. The CanConsume prefix answers from that set for pig species and
 * defers to the original for any other creature. The Awake postfix widens how far and how often
 * pigs search for food. The Follow prefix gives dog species a stop-and-catch-up following pattern
 * in place of the original.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Talretro.CreatureComforts
{
    internal static class Diet
    {
        /// <summary>
        /// Set by Core.Invalidate so the next Get rebuilds the set.
        /// </summary>
        public static bool Dirty = true;
        private static HashSet<string> _names = new HashSet<string>();
        private static ObjectDB _db;

        /// <summary>
        /// One set serves every pig. Its vanilla part comes from the consume list of whichever
        /// creature triggers the rebuild.
        /// </summary>
        public static HashSet<string> Get(MonsterAI ai)
        {
            if (!Dirty && _db == ObjectDB.instance) return _names;

            HashSet<string> s = new HashSet<string>();
            _db = ObjectDB.instance;
            // Cleared before building. If the build throws, the previous set stays in use and is
            // not rebuilt until Dirty is set again.
            Dirty = false;
            try
            {
                if (ai.m_consumeItems != null)
                    foreach (ItemDrop d in ai.m_consumeItems)
                        if (d != null && d.m_itemData != null) s.Add(d.m_itemData.m_shared.m_name);

                if (_db != null)
                {
                    string[] seeds = Core.Tokens(Plugin.SeedWords.Value);
                    string[] extra = Core.Tokens(Plugin.ExtraFood.Value);
                    foreach (GameObject go in _db.m_items)
                    {
                        if (go == null) continue;
                        ItemDrop it = go.GetComponent<ItemDrop>();
                        if (it == null || it.m_itemData == null) continue;
                        ItemDrop.ItemData.SharedData sh = it.m_itemData.m_shared;
                        string prefab = go.name;

                        // Extra foods match the prefab name exactly and are added before the seed
                        // and boar filters, so they bypass both.
                        foreach (string ex in extra)
                            if (string.Equals(ex, prefab, StringComparison.OrdinalIgnoreCase))
                            { s.Add(sh.m_name); break; }

                        if (!Plugin.EatSeeds.Value && Core.NameHas(prefab, seeds)) continue;
                        // RawMeat and any name containing "boar" count as boar items and are
                        // skipped unless Cannibal is on.
                        bool hasBoar = prefab.Equals("RawMeat", StringComparison.OrdinalIgnoreCase) || prefab.IndexOf("boar", StringComparison.OrdinalIgnoreCase) >= 0;
                        if (!Plugin.Cannibal.Value && hasBoar) continue;

                        // An item is accepted by the first matching rule: fish item type, raw fish
                        // names, uncooked names ending in "Meat" or NeckTail, then any consumable
                        // with food value.
                        bool ok = false;
                        if (Plugin.EatFish.Value
                            && sh.m_itemType == ItemDrop.ItemData.ItemType.Fish)
                            ok = true;
                        else
                        {
                        if (Plugin.EatRawFish.Value
                            && (prefab.IndexOf("FishRaw", StringComparison.OrdinalIgnoreCase) >= 0
                                || prefab.IndexOf("FishAngler", StringComparison.OrdinalIgnoreCase) >= 0))
                            ok = true;
                        if (!ok && Plugin.EatRawMeat.Value
                            && (prefab.EndsWith("Meat", StringComparison.OrdinalIgnoreCase) || prefab.Equals("NeckTail", StringComparison.OrdinalIgnoreCase))
                            && prefab.IndexOf("cooked", StringComparison.OrdinalIgnoreCase) < 0)
                            ok = true;
                        if (!ok && Plugin.EatFood.Value && sh.m_itemType == ItemDrop.ItemData.ItemType.Consumable && sh.m_food > 0f)
                            ok = true;
                        }
                        // Stores the shared item name, the same field the CanConsume prefix
                        // compares against.
                        if (ok) s.Add(sh.m_name);
                    }
                }
                _names = s;
                if (Plugin.LogDetails.Value) Plugin.Log.LogInfo("PigHouse diet: " + s.Count + " item types");
            }
            catch (Exception e) { Plugin.Log.LogError("Diet.Get: " + e); }
            return _names;
        }
    }

    // a boar eats from the widened diet instead of only its vanilla list
    [HarmonyPatch(typeof(MonsterAI), "CanConsume")]
    internal static class CanConsume_Patch
    {
        [HarmonyPrefix]
        private static bool Prefix(MonsterAI __instance, ItemDrop.ItemData item, ref bool __result)
        {
            try
            {
                // Returning true runs the original check; false replaces it with __result.
                if (!Plugin.PigEnabled.Value || item == null || !Core.Is(__instance, Plugin.PigSpecies)) return true;
                __result = Diet.Get(__instance).Contains(item.m_shared.m_name);
                return false;
            }
            catch (Exception e) { Plugin.Log.LogError("CanConsume: " + e); return true; }
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "Awake")]
    internal static class FoodSearch_Patch
    {
        [HarmonyPostfix]
        private static void Postfix(MonsterAI __instance)
        {
            try
            {
                if (!Plugin.PigEnabled.Value || !Core.Is(__instance, Plugin.PigSpecies)) return;
                // The search range is only ever raised, never lowered, while the search interval
                // is overwritten.
                if (Plugin.FoodRange.Value > 0f)
                    __instance.m_consumeSearchRange = Math.Max(__instance.m_consumeSearchRange, Plugin.FoodRange.Value);
                if (Plugin.FoodInterval.Value > 0f)
                    __instance.m_consumeSearchInterval = Plugin.FoodInterval.Value;
            }
            catch (Exception e) { Plugin.Log.LogError("FoodSearch: " + e); }
        }
    }

    // a follower stops within the set distance and runs only when far behind
    [HarmonyPatch(typeof(BaseAI), "Follow")]
    internal static class Follow_Patch
    {
        // followers that fell behind FollowDistance and walk in until ApproachTo
        private static readonly HashSet<int> _catchingUp = new HashSet<int>();

        /// <summary>
        /// Example: with far 6 and settle 3, the follower starts walking once 6 or more away and
        /// keeps going until within 3. It then stands still until the gap reaches 6 again. It runs
        /// only while farther than FollowRunDistance.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(BaseAI __instance, GameObject go, float dt)
        {
            try
            {
                if (!Plugin.DogEnabled.Value || go == null || !Core.Is(__instance, Plugin.DogSpecies)) return true;
                float far = Plugin.FollowDistance.Value;
                // The settle distance is clamped to the follow distance, so the walking band never
                // inverts.
                float near = Math.Min(Plugin.FollowSettle.Value, far);
                float d = Vector3.Distance(go.transform.position, __instance.transform.position);
                int id = __instance.GetInstanceID();
                if (d >= far) _catchingUp.Add(id);
                else if (d <= near) _catchingUp.Remove(id);
                // Inside the follow distance the follower stands still, unless it is still
                // catching up to the settle distance.
                if (!_catchingUp.Contains(id)) { Core.StopMoving.Invoke(__instance); return false; }
                Core.MoveTo.Invoke(__instance, dt, go.transform.position, near, d > Plugin.FollowRunDistance.Value);
                return false;
            }
            catch (Exception e) { Plugin.Log.LogError("Follow prefix: " + e); return true; }
        }
    }
}
