/*
 * Harmony patches on the damage RPCs of WearNTear and Destructible pieces cancel hits from tamed
 * animals, handing each decision to LoxGuard.Block, which checks the config switches, tameness and
 * species, and can log each distinct outcome once. A ZNetScene Awake postfix rebuilds the straw
 * data, then logs straw, hay and nest pieces, every prefab with Procreation, and any configured
 * drop prefab the scene lacks. Exceptions are caught and logged, and on failure Block returns
 * false so the hit goes through.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using BepInEx;
using BepInEx.Configuration;
using static StatusEffect;

namespace Talretro.CreatureComforts
{
    internal static class LoxGuard
    {
        /// <summary>
        /// Holds the keys already logged; it is never cleared, so each combination is logged at
        /// most once per session.
        /// </summary>
        private static readonly HashSet<string> _seen = new HashSet<string>();

        // Returns true if the hit should be cancelled: blocking is enabled and the attacker is a tamed
        // animal of the configured species, or any tamed animal when that option is set.
        public static bool Block(Component target, HitData hit, string kind)
        {
            try
            {
                if (!Plugin.LoxEnabled.Value || hit == null) return false;
                Character attacker = hit.GetAttacker();
                if (attacker == null || !attacker.IsTamed()) return false;
                // LoxBlockAllTamed short-circuits, so the species check only runs when that option
                // is off.
                bool block = Plugin.LoxBlockAllTamed.Value || Core.Is(attacker, Plugin.LoxSpecies);
                if (Plugin.LoxLogHits.Value)
                {
                    // The blocked flag is part of the key, so if the outcome for the same attacker
                    // and target changes, it is logged again.
                    string key = kind + "|" + attacker.gameObject.name + "|" + target.gameObject.name + "|" + block;
                    if (_seen.Add(key)) // log each attacker/target/blocked combination once
                        Plugin.Log.LogInfo("LoxHouse: " + (block ? "BLOCKED" : "not blocked") + " " + kind + " hit by tame " + Utils.GetPrefabName(attacker.gameObject) + " on " + Utils.GetPrefabName(target.gameObject) + " (hitType " + hit.m_hitType + ", damage " + hit.GetTotalDamage() + "); logged once per combination");
                }
                return block;
            }
            catch (Exception ex) { Plugin.Log.LogError("LoxGuard: " + ex); return false; }
        }
    }

    // Buildings: WearNTear handles wooden walls, floors, roofs and so on.
    [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
    internal static class WearDamage_Patch
    {
        /// <summary>
        /// A Harmony prefix that returns false skips the original RPC_Damage, so a blocked hit
        /// never damages the building.
        /// </summary>
        [HarmonyPrefix]
        static bool Prefix(WearNTear __instance, HitData hit) => !LoxGuard.Block(__instance, hit, "building");
    }

    // Destructible structures; only those that are pieces are guarded.
    [HarmonyPatch(typeof(Destructible), "RPC_Damage")]
    internal static class DestructDamage_Patch
    {
        [HarmonyPrefix]
        static bool Prefix(Destructible __instance, HitData hit)
        {
            // Destructibles without a Piece component return true and take damage as usual.
            if (__instance.GetComponent<Piece>() == null) return true; // only pieces
            return !LoxGuard.Block(__instance, hit, "piece");
        }
    }

    // ---------------------------------------------------------------- report straw, nests and egg layers
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class SceneLog_Patch
    {
        [HarmonyPostfix]
        static void Postfix(ZNetScene __instance)
        {
            try
            {
                Straw.Rebuild();
                string[] tokens = Core.Tokens(Plugin.StrawNames.Value);
                // Hay and nest widen what gets listed, but only names matching the configured
                // straw tokens get the [matches] tag.
                string[] watch = tokens.Concat(new[] { "hay", "nest" }).ToArray();
                var pieces = new List<string>();
                var breeders = new List<string>();
                foreach (GameObject g in __instance.m_prefabs)
                {
                    if (g == null) continue;
                    if (g.GetComponent<Piece>() != null && Core.NameHas(g.name, watch))
                        pieces.Add(g.name + (Core.NameHas(g.name, tokens) ? " [matches]" : ""));
                    Procreation pr = g.GetComponent<Procreation>();
                    if (pr != null)
                        breeders.Add(g.name + (Core.IsHen(pr) ? "(hen)" : (Core.IsLayer(pr) ? "(egg layer, egg " + Core.EggName(pr) + ")" : "")));
                }
                Plugin.Log.LogInfo("CreatureComforts: straw/hay/nest pieces: " + (pieces.Count == 0 ? "(none)" : string.Join(", ", pieces.ToArray())));
                // Unlike the piece list, this line prints an empty list with no "(none)" marker.
                Plugin.Log.LogInfo("CreatureComforts: animals with Procreation: " + string.Join(", ", breeders.ToArray()));
                // Each configured drop name is looked up among the scene's prefabs, and a missing
                // one only triggers a warning.
                foreach (string drop in new[] { Plugin.DefaultDrop.Value, Plugin.RareDrop.Value })
                    if (__instance.GetPrefab(drop) == null)
                        Plugin.Log.LogWarning("CreatureComforts: drop prefab not found: " + drop);
            }
            catch (Exception ex) { Plugin.Log.LogError("SceneLog: " + ex); }
        }
    }
}
