/*
 * Harmony patches that apply poise to the player. The BlockAttack patch records which hit was
 * blocked or parried and marks the blocking character for the frame; the pushback and stagger
 * prefixes then scale the game's push force and stagger damage by PoiseGame factors before the
 * original methods run. A tooltip postfix appends poise lines to armor.
 */
using HarmonyLib;
using UnityEngine;

namespace Talretro.CombatEvolved
{
    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    internal static class PoiseP_Block
    {
        /// <summary>
        /// Clearing a matching LastHit first stops a reused HitData from keeping a kind recorded by
        /// an earlier BlockAttack.
        /// </summary>
        static void Prefix(Humanoid __instance, HitData hit)
        {
            if (ReferenceEquals(hit, PoiseGame.LastHit)) PoiseGame.LastHit = null;
            PoiseGame.InBlock = __instance;
            PoiseGame.InBlockFrame = Time.frameCount;
        }

        /// <summary>
        /// __result tells whether the block succeeded. InBlock is cleared for every character, but
        /// only players record a kind.
        /// </summary>
        static void Postfix(Humanoid __instance, HitData hit, bool __result, float ___m_blockTimer)
        {
            PoiseGame.InBlock = null;
            if (!(__instance is Player)) return;
            PoiseGame.LastHit = hit;
            PoiseGame.LastKind = __result ? (PoiseGame.IsParry(__instance, ___m_blockTimer) ? HitKind.Parried : HitKind.Blocked) : HitKind.Open;
        }
    }

    [HarmonyPatch(typeof(Character), "ApplyPushback", new System.Type[] { typeof(HitData) })]
    internal static class PoiseP_Push
    {
        // Runs before the game applies the push, so scaling m_pushForce changes the knockback it
        // uses.
        static void Prefix(Character __instance, HitData hit)
        {
            if (!PoiseCfg.Enabled.Value || hit == null) return;
            Player p = __instance as Player;
            if (p == null) return;
            float set = PoiseGame.Worn(p);
            HitKind kind = PoiseGame.KindFor(hit);
            float poise = kind == HitKind.Open ? set : PoiseGame.PoiseFor(set, kind, PoiseGame.BlockerAddOf(p));
            float f = PoiseGame.Factor(poise, kind);
            if (PoiseCfg.LogHits.Value)
                Plugin.Log.LogInfo("poise " + set.ToString("0.0") + (poise != set ? " (+" + (poise - set).ToString("0.0") + " from the blocker)" : "") + ", " + kind + " hit, knockback x" + f.ToString("0.00"));
            hit.m_pushForce *= f;
        }
    }

    [HarmonyPatch(typeof(Character), "AddStaggerDamage")]
    internal static class PoiseP_Stagger
    {
        /// <summary>
        /// Blocker poise is added only when this runs inside a BlockAttack of the same player in
        /// this frame; parry bonuses never apply here.
        /// </summary>
        static void Prefix(Character __instance, ref float damage)
        {
            if (!PoiseCfg.Enabled.Value) return;
            Player p = __instance as Player;
            if (p == null) return;
            float poise = PoiseGame.Worn(p);
            if (PoiseGame.BlockingNow(p)) poise += PoiseGame.BlockerAddOf(p);
            float f = PoiseGame.StaggerFactor(poise);
            if (PoiseCfg.LogHits.Value)
                Plugin.Log.LogInfo("poise " + poise.ToString("0.0") + ", stagger buildup x" + f.ToString("0.00"));
            damage = damage * f;
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip",
        new System.Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    internal static class PoiseP_Tooltip
    {
        // Harmony binds these parameters by name. The piece score uses armor at the tooltip's
        // quality and world level, while the set line uses what the local player wears now.
        static void Postfix(ItemDrop.ItemData item, int qualityLevel, float worldLevel, ref string __result)
        {
            if (!PoiseCfg.Enabled.Value || !PoiseCfg.ShowTooltip.Value || !PoiseGame.IsArmor(item)) return;
            float p = PoiseGame.PieceValue(PoiseGame.Of(item, item.GetArmor(qualityLevel, worldLevel)));
            __result += "\nPoise: " + Mathf.RoundToInt(p);
            Player me = Player.m_localPlayer;
            if (me != null) __result += "\nWorn set poise: " + Mathf.RoundToInt(PoiseGame.Worn(me));
        }
    }
}
