using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Talretro.FoAP
{
    /// <summary>
    /// What the Forge panel shows of a refine: the item chosen for upgrade, its success chance from
    /// the success-curve settings, and the extra idols picked with the hotkeys.
    /// </summary>
    internal static class Forge
    {
        private static readonly FieldInfo SelectedF = AccessTools.Field(typeof(InventoryGui), "m_selectedUpgradeItem");

        /// <summary>Extra idols asked for with the hotkeys; the panel keeps it within 0..ExtraLimit().</summary>
        public static int ExtraWanted;

        /// <summary>The item chosen for upgrade in the open crafting panel, or null.</summary>
        public static ItemDrop.ItemData SelectedItem()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || !InventoryGui.IsVisible() || SelectedF == null) return null;
            return SelectedF.GetValue(gui) as ItemDrop.ItemData;
        }

        /// <summary>
        /// The most extra idols a refine takes: 0 when extra idols are off, else MaxExtraIdols, and
        /// never past the idol whose bonus would reach 0 (10, 8, 6, 4, 2 gives 5).
        /// </summary>
        public static int ExtraLimit()
        {
            if (!Cfg.XiEnabled.Value) return 0;
            int max = Math.Max(0, Cfg.XiMax.Value);
            float first = Cfg.XiFirstBonus.Value, drop = Cfg.XiBonusDrop.Value;
            if (drop <= 0f) return first > 0f ? max : 0;
            int n = 0;
            while (n < max && first - n * drop > 0f) n++;
            return n;
        }

        /// <summary>
        /// The extra idols a refine of the item would use: no more than wanted, the limit and the
        /// spare idols of the item's upgrade idol in the inventory (those the recipe itself does not
        /// need). The panel asks for display only (refine false).
        /// </summary>
        public static int ExtraUsable(ItemDrop.ItemData it, bool refine)
        {
            int n = Math.Min(ExtraWanted, ExtraLimit());
            if (n <= 0 || it == null) return 0;
            Piece.Requirement idol = Idol(it);
            Player p = Player.m_localPlayer;
            if (idol == null || p == null) return 0;
            string name = idol.m_resItem.m_itemData.m_shared.m_name;
            int have = 0;
            foreach (ItemDrop.ItemData i in p.GetInventory().GetAllItems())
                if (i != null && i.m_shared.m_name == name) have += i.m_stack;
            return Math.Max(0, Math.Min(n, have - idol.m_amount));
        }

        // The upgrade idol requirement of the item's first recipe that has one.
        private static Piece.Requirement Idol(ItemDrop.ItemData it)
        {
            ObjectDB db = ObjectDB.instance;
            string prefab = it.m_dropPrefab != null ? it.m_dropPrefab.name : null;
            if (db == null || prefab == null) return null;
            foreach (Recipe r in db.m_recipes)
            {
                if (r == null || r.m_item == null || r.m_item.name != prefab || r.m_resources == null) continue;
                foreach (Piece.Requirement q in r.m_resources)
                    if (q != null && q.m_upgraderResource && q.m_resItem != null) return q;
            }
            return null;
        }

        /// <summary>
        /// The chance in percent to refine the item one level, from its level before refining.
        /// A level override wins; otherwise the chance is TopChance up to StartLevel, then falls
        /// towards FloorChance, halfway there HalfwayLevels later:
        /// floor + (top - floor) * 0.5^(((L - start) / halfway)^shape). With scaling on, L is
        /// stretched by the reference max level over the item's own cap. Armor and shields use the
        /// Armor entries.
        /// </summary>
        public static float Chance(ItemDrop.ItemData it)
        {
            ItemPlan p = Plan.Get(it);
            bool armor = p != null && p.Kind == ItemKind.Armor;
            int level = it.m_quality;
            foreach (var kv in Parse.Pairs(armor ? Cfg.ArmorLevelOverrides.Value : Cfg.LevelOverrides.Value))
            {
                int l;
                if (int.TryParse(kv.Key, out l) && l == level) return Mathf.Clamp(Parse.F(kv.Value, 0f), 0f, 100f);
            }
            float top = armor ? Cfg.ArmorTopChance.Value : Cfg.TopChance.Value;
            float floor = armor ? Cfg.ArmorFloorChance.Value : Cfg.FloorChance.Value;
            float start = armor ? Cfg.ArmorStartLevel.Value : Cfg.StartLevel.Value;
            float half = armor ? Cfg.ArmorHalfwayLevels.Value : Cfg.HalfwayLevels.Value;
            float shape = armor ? Cfg.ArmorShape.Value : Cfg.Shape.Value;
            bool scale = armor ? Cfg.ArmorScaleChance.Value : Cfg.ScaleChance.Value;
            int refLevel = armor ? Cfg.ArmorChanceRefLevel.Value : Cfg.ChanceRefLevel.Value;

            float x = level;
            if (scale && p != null && refLevel > 0)
            {
                int cap = Plan.CapOf(p, it.m_shared.m_maxQuality);
                if (cap > 0) x = level * (float)refLevel / cap;
            }
            if (x <= start) return Mathf.Clamp(top, 0f, 100f);
            float steps = (x - start) / Math.Max(0.0001f, half);
            float c = floor + (top - floor) * Mathf.Pow(0.5f, Mathf.Pow(steps, Math.Max(0.0001f, shape)));
            return Mathf.Clamp(c, 0f, 100f);
        }

        /// <summary>The chance with the bonus of extra idols, never above 100.</summary>
        public static float ChanceWith(ItemDrop.ItemData it, int extra)
        {
            return Math.Min(100f, Chance(it) + ExtraBonus(extra));
        }

        /// <summary>The summed bonus of n extra idols: the first bonus, less the drop for each idol before, never below 0.</summary>
        public static float ExtraBonus(int n)
        {
            float sum = 0f;
            for (int k = 0; k < n; k++) sum += Math.Max(0f, Cfg.XiFirstBonus.Value - k * Cfg.XiBonusDrop.Value);
            return sum;
        }
    }
}
