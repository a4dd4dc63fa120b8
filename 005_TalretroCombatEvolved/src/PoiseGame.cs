/*
 * Joins the game's items and hits to the pure formulas in PoiseMath, feeding them PoiseCfg
 * settings. Worn builds the set score from equipped armor through Of, PieceValue and SetValue;
 * PoiseFor and BlockerAddOf raise it on blocked or parried hits; Factor and StaggerFactor turn
 * poise into a multiplier from 0 to 1. LastHit, LastKind, InBlock and InBlockFrame are shared
 * static state written by the BlockAttack patch and read by the pushback and stagger patches.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Talretro.CombatEvolved
{
    internal static class PoiseGame
    {
        public static float PieceValue(ArmorPiece p)
        {
            // The class comes from the prefab table, or from slot and movement penalty when the
            // prefab is unknown or null.
            PoiseClass cls = PoiseMath.ClassOf(p.Prefab, p.Slot, p.Move);
            return PoiseCfg.Scale.Value / 100.0f * PoiseMath.PiecePoise(
                PoiseCfg.ClassValue(cls), p.Armor, PoiseCfg.TypeShare.Value / 100.0f, PoiseCfg.ArmorFull.Value);
        }

        /// <summary>
        /// Keeps one score per slot: a second piece in the same slot overwrites the first, and an
        /// empty slot stays 0.
        /// </summary>
        public static float SetValue(IList<ArmorPiece> worn)
        {
            float h = 0f, ch = 0f, l = 0f;
            foreach (ArmorPiece p in worn)
            {
                float v = PieceValue(p);
                if (p.Slot == 0) h = v;
                else if (p.Slot == 1) ch = v;
                else l = v;
            }
            return PoiseMath.SetPoise(h, ch, l,
                PoiseCfg.WHelmet.Value, PoiseCfg.WChest.Value, PoiseCfg.WLegs.Value);
        }

        /// <summary>
        /// Open hits use the unblocked knockback settings. At defaults, poise 50 on an open hit
        /// gives 1 - 0.431 ≈ 0.57 of the push force.
        /// </summary>
        public static float Factor(float poise, HitKind kind)
        {
            float max;
            if (kind == HitKind.Blocked)       max = PoiseMath.Effect(poise, PoiseCfg.MaxBlocked.Value / 100f, PoiseCfg.CeilBlocked.Value / 100f, PoiseCfg.ShapeBlocked.Value, PoiseCfg.DecayBlocked.Value, PoiseCfg.StartBlocked.Value);
            else if (kind == HitKind.Parried)  max = PoiseMath.Effect(poise, PoiseCfg.MaxParried.Value / 100f, PoiseCfg.CeilParried.Value / 100f, PoiseCfg.ShapeParried.Value, PoiseCfg.DecayParried.Value, PoiseCfg.StartParried.Value);
            else                               max = PoiseMath.Effect(poise, PoiseCfg.MaxKnock.Value   / 100f, PoiseCfg.CeilKnock.Value   / 100f, PoiseCfg.ShapeKnock.Value,   PoiseCfg.DecayKnock.Value,   PoiseCfg.StartKnock.Value);
            return PoiseMath.Clamp(1f - max * PoiseCfg.Strength.Value / 100f, 0f, 1f);
        }

        public static float StaggerFactor(float poise)
        {
            return PoiseMath.Clamp(1f - PoiseMath.Effect(poise, PoiseCfg.MaxStagger.Value / 100f, PoiseCfg.CeilStagger.Value / 100f, PoiseCfg.ShapeStagger.Value, PoiseCfg.DecayStagger.Value, PoiseCfg.StartStagger.Value) * PoiseCfg.Strength.Value / 100f, 0f, 1f);
        }

        public static float BlockerAdd(float blockPower, bool isShield)
        {
            return PoiseMath.BlockPoise(blockPower, PoiseCfg.ShieldBlockPower.Value,
                PoiseCfg.ShieldAdds.Value, isShield ? 1f : PoiseCfg.WeaponShare.Value / 100f);
        }

        /// <summary>
        /// Parry poise is computed from the set poise alone, before the blocker's share is added.
        /// </summary>
        public static float PoiseFor(float setPoise, HitKind kind, float blockerAdd)
        {
            if (kind == HitKind.Open) return setPoise;
            float p = setPoise + blockerAdd;
            if (kind == HitKind.Parried)
                p += PoiseMath.ParryPoise(setPoise, PoiseCfg.ParryFlat.Value, PoiseCfg.ParryUnderdog.Value);
            return p;
        }

        /// <summary>
        /// Slot 0 is helmet, 1 chest and anything else 2. Prefab is null when the item has no drop
        /// prefab, which sends ClassOf to its fallback.
        /// </summary>
        public static ArmorPiece Of(ItemDrop.ItemData it, float armor)
        {
            ItemDrop.ItemData.ItemType t = it.m_shared.m_itemType;
            return new ArmorPiece
            {
                Prefab = it.m_dropPrefab != null ? it.m_dropPrefab.name : null,
                Slot = t == ItemDrop.ItemData.ItemType.Helmet ? 0 : t == ItemDrop.ItemData.ItemType.Chest ? 1 : 2,
                Move = it.m_shared.m_movementModifier,
                Armor = armor
            };
        }

        public static bool IsArmor(ItemDrop.ItemData it)
        {
            if (it == null || it.m_shared == null) return false;
            ItemDrop.ItemData.ItemType t = it.m_shared.m_itemType;
            return t == ItemDrop.ItemData.ItemType.Helmet ||
                   t == ItemDrop.ItemData.ItemType.Chest ||
                   t == ItemDrop.ItemData.ItemType.Legs;
        }

        /// <summary>
        /// Recomputed from the equipped items on every call, each armor piece at its current
        /// GetArmor value.
        /// </summary>
        public static float Worn(Player p)
        {
            var set = new List<ArmorPiece>();
            foreach (ItemDrop.ItemData it in p.GetInventory().GetEquippedItems())
                if (IsArmor(it)) set.Add(Of(it, it.GetArmor()));
            return SetValue(set);
        }

        /// <summary>
        /// Looked up once by reflection; a method not found leaves the field null and callers fall
        /// back: no parry, and block power read from m_shared.
        /// </summary>
        private static readonly MethodInfo s_blocker = AccessTools.Method(
            typeof(Humanoid), "GetCurrentBlocker");
        private static readonly MethodInfo s_baseBlock = AccessTools.Method(
            typeof(ItemDrop.ItemData), "GetBaseBlockPower", new System.Type[] { typeof(int) });

        public static HitData LastHit;
        public static HitKind LastKind;
        public static Humanoid InBlock;
        public static int InBlockFrame;

        /// <summary>
        /// A parry needs a block timer from 0 up to but not including 0.25, and a blocker whose
        /// timed block bonus is above 1.
        /// </summary>
        public static bool IsParry(Humanoid h, float blockTimer)
        {
            if (blockTimer < 0f || blockTimer >= 0.25f) return false;
            ItemDrop.ItemData w = s_blocker != null ? s_blocker.Invoke(h, null) as ItemDrop.ItemData : null;
            return w != null && w.m_shared.m_timedBlockBonus > 1f;
        }

        /// <summary>
        /// Returns 0 before any reflection when every blocker and parry bonus is off. Block power
        /// is the base value for the blocker's quality, and only an item of type Shield counts at
        /// full share.
        /// </summary>
        public static float BlockerAddOf(Humanoid h)
        {
            if (PoiseCfg.ShieldAdds.Value <= 0f && PoiseCfg.ParryFlat.Value <= 0f &&
                PoiseCfg.ParryUnderdog.Value <= 0f) return 0f;
            ItemDrop.ItemData w = s_blocker != null ? s_blocker.Invoke(h, null) as ItemDrop.ItemData : null;
            if (w == null || w.m_shared == null) return 0f;
            float bp = s_baseBlock != null ? (float)s_baseBlock.Invoke(w, new object[] { w.m_quality }) : w.m_shared.m_blockPower;
            return BlockerAdd(bp, w.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield);
        }

        /// <summary>
        /// True only between the BlockAttack prefix and postfix in the same frame, so stagger added
        /// while a block is being resolved can include the blocker.
        /// </summary>
        public static bool BlockingNow(Humanoid h)
        {
            return h != null && InBlock == h && InBlockFrame == Time.frameCount;
        }

        /// <summary>
        /// Compared by reference: only the exact HitData the last player BlockAttack saw keeps its
        /// kind; any other hit counts as Open.
        /// </summary>
        public static HitKind KindFor(HitData hit)
        {
            return ReferenceEquals(hit, LastHit) ? LastKind : HitKind.Open;
        }
    }
}
