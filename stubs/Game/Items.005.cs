// Stand-in for the game's own assembly: items with their shared data, armor, block power and tooltip, and the inventory.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour
{
    public partial class ItemData
    {
        public enum ItemType { None, OneHandedWeapon, Shield, Helmet, Chest, Legs, TwoHandedWeapon, TwoHandedWeaponLeft }

        public partial class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public Skills.SkillType m_skillType;
            public float m_armor, m_armorPerLevel, m_movementModifier;
            public float m_blockPower, m_blockPowerPerLevel, m_timedBlockBonus = 1.5f;
            public HitData.DamageTypes m_damages;
            public float m_attackForce;
            public Attack m_attack, m_secondaryAttack;
        }

        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_quality = 1;
        public bool m_equipped;

        public float GetArmor() => GetArmor(m_quality, 0f);

        /// <summary>The base armor plus its rise per quality level above the first.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetArmor(int quality, float worldLevel) => m_shared.m_armor + Mathf.Max(0, quality - 1) * m_shared.m_armorPerLevel;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetBaseBlockPower(int quality) => m_shared.m_blockPower + Mathf.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;

        /// <summary>The item's name and, where it has them, its armor and block power at the level shown.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool showAll = false)
        {
            string text = item.m_shared.m_name;
            if (item.m_shared.m_armor > 0f) text += "\nArmor: " + item.GetArmor(qualityLevel, worldLevel);
            if (item.m_shared.m_blockPower > 0f) text += "\nBlock power: " + item.GetBaseBlockPower(qualityLevel);
            return text;
        }
    }
}

public partial class Inventory
{
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.FindAll(i => i.m_equipped);
}
