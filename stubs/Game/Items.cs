// Stand-in for the game's own assembly: items lying in the world, their data and stats, and inventories.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour
{
    private static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();
    private ZNetView m_nview;

    private void Awake()
    {
        m_itemData = m_itemData.Clone();
        m_nview = GetComponent<ZNetView>();
        s_instances.Add(this);
    }
    private void Start() => AutoStackItems();
    private void OnDestroy() => s_instances.Remove(this);

    /// <summary>Writes the item's custom data to its networked object.</summary>
    private void Save()
    {
        // Only custom data is written here; the game's save also stores stack, quality, durability
        // and the item's other per-item values.
        if (m_nview == null || !m_nview.IsValid()) return;
        foreach (var kv in m_itemData.m_customData) m_nview.GetZDO().Set(("data_" + kv.Key).GetStableHashCode(), kv.Value);
    }

    /// <summary>Merges drops of the same item lying close by into this one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AutoStackItems()
    {
        if (m_itemData.m_stack <= 0) return; // already merged into another drop
        foreach (var o in s_instances.ToList())
        {
            int room = m_itemData.m_shared.m_maxStackSize - m_itemData.m_stack;
            if (room <= 0) return;
            if (o == this || o == null || !m_itemData.IsSameType(o.m_itemData) || o.m_itemData.m_quality != m_itemData.m_quality) continue;
            if (Vector3.Distance(o.transform.position, transform.position) > 4f) continue;
            int n = Math.Min(room, o.m_itemData.m_stack);
            m_itemData.m_stack += n;
            o.m_itemData.m_stack -= n;
            if (o.m_itemData.m_stack <= 0) Destroy(o.gameObject);
        }
    }

    public partial class ItemData
    {
        public SharedData m_shared = new SharedData();
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_worldLevel;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;

        public partial class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_food;
            public Sprite[] m_icons = new Sprite[0];
            public HitData.DamageTypes m_damages, m_damagesPerLevel;
            public float m_armor, m_armorPerLevel;
            public float m_blockPower, m_blockPowerPerLevel;
            public float m_movementModifier, m_eitrRegenModifier;
            public string m_setName = "";
            public int m_setSize;
            public StatusEffect m_setStatusEffect, m_fullAdrenalineSE;
            public Skills.SkillType m_skillType;
            public Attack m_attack, m_secondaryAttack;
            public float m_timedBlockBonus = 1.5f;
            public float m_attackForce;
        }

        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Shield, Helmet, Chest, Legs, TwoHandedWeapon, TwoHandedWeaponLeft, Fish }

        /// <summary>A new item of the same kind (the shared data stays shared), with its own custom data.</summary>
        public ItemData Clone()
        {
            var c = (ItemData)MemberwiseClone();
            c.m_customData = new Dictionary<string, string>(m_customData);
            return c;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsSameType(ItemData other) => other != null && m_shared.m_name == other.m_shared.m_name;

        /// <summary>The base damage plus the per-level damage for every level above 1.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            var d = m_shared.m_damages;
            // The world level is ignored here; the game raises gear damage with it.
            d.Add(m_shared.m_damagesPerLevel, Math.Max(0, quality - 1));
            return d;
        }

        public float GetArmor() => GetArmor(m_quality, 0f);

        /// <summary>
        /// Armour likewise ignores the world level here, which the game adds to it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetArmor(int quality, float worldLevel) => m_shared.m_armor + Math.Max(0, quality - 1) * m_shared.m_armorPerLevel;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetBaseBlockPower(int quality) => m_shared.m_blockPower + Math.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetDrawStaminaDrain() => m_shared.m_attack?.m_drawStaminaDrain ?? 0f;

        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;

        /// <summary>The item's text for the given level: name, then each stat it has.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool showStats = true)
        {
            // Fixed English labels and a few stats here; the game's tooltip is localized and lists
            // many more.
            var ci = CultureInfo.InvariantCulture;
            var s = item.m_shared;
            var sb = new StringBuilder(s.m_name);
            if (s.m_maxStackSize > 1) sb.Append("\nStack: ").Append(stackOverride >= 0 ? stackOverride : item.m_stack).Append('/').Append(s.m_maxStackSize);
            float dmg = item.GetDamage(qualityLevel, worldLevel).GetTotalDamage();
            if (dmg > 0f) sb.Append("\nDamage: ").Append(dmg.ToString(ci));
            float armor = item.GetArmor(qualityLevel, worldLevel);
            if (armor > 0f) sb.Append("\nArmor: ").Append(armor.ToString(ci));
            float block = item.GetBaseBlockPower(qualityLevel);
            if (block > 0f) sb.Append("\nBlock: ").Append(block.ToString(ci));
            var a = s.m_attack;
            if (a != null && a.m_attackStamina > 0f) sb.Append("\nAttack stamina: ").Append(a.m_attackStamina.ToString(ci));
            if (a != null && a.m_attackEitr > 0f) sb.Append("\nAttack eitr: ").Append(a.m_attackEitr.ToString(ci));
            if (a != null && a.m_drawStaminaDrain > 0f) sb.Append("\nDraw stamina: ").Append(a.m_drawStaminaDrain.ToString(ci));
            if (s.m_movementModifier != 0f) sb.Append("\nMovement: ").Append((s.m_movementModifier * 100f).ToString(ci)).Append('%');
            return sb.ToString();
        }
    }
}

public partial struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public partial class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width, m_height;

    public Inventory(string name, Sprite bkg, int w, int h) { m_width = w; m_height = h; }

    /// <summary>Fills free stacks of the same item first, then the first empty slot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        for (var s = FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel); s != null && item.m_stack > 0;
             s = FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel))
        {
            int n = Math.Min(s.m_shared.m_maxStackSize - s.m_stack, item.m_stack);
            s.m_stack += n;
            item.m_stack -= n;
        }
        if (item.m_stack <= 0) return true;
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (ItemAt(x, y) == null) return AddItem(item, new Vector2i(x, y));
        return false;
    }

    /// <summary>Puts the item in the slot, or onto the same item's stack there.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        var at = ItemAt(pos.x, pos.y);
        if (at == null) { item.m_gridPos = pos; m_inventory.Add(item); return true; }
        if (!at.IsSameType(item) || at.m_quality != item.m_quality || at.m_stack + item.m_stack > at.m_shared.m_maxStackSize) return false;
        at.m_stack += item.m_stack;
        return true;
    }

    /// <summary>The first stack of that item that is not full.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData FindFreeStackItem(string name, int quality, float worldLevel)
        => m_inventory.FirstOrDefault(i => i.m_shared.m_name == name && i.m_quality == quality && i.m_worldLevel == worldLevel && i.m_stack < i.m_shared.m_maxStackSize);

    private ItemDrop.ItemData ItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
}
