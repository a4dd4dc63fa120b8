// Stand-in for the game's own assembly: recipes, crafting stations, worn equipment and its set effects.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public partial class HitData
{
    public partial struct DamageTypes
    {
        public void Add(DamageTypes o, float times = 1f)
        {
            m_damage += o.m_damage * times; m_blunt += o.m_blunt * times; m_slash += o.m_slash * times; m_pierce += o.m_pierce * times;
            m_chop += o.m_chop * times; m_pickaxe += o.m_pickaxe * times; m_fire += o.m_fire * times; m_frost += o.m_frost * times;
            m_lightning += o.m_lightning * times; m_poison += o.m_poison * times; m_spirit += o.m_spirit * times;
        }
    }
}

public partial class Piece : MonoBehaviour
{
    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_upgraderResource;
    }
}

public partial class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public partial class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public bool m_upgrader;
}

public partial class Inventory
{
    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.FindAll(i => i.m_equipped);
    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);
}

public partial class Humanoid
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public ItemDrop.ItemData m_rightItem, m_leftItem;
    protected ItemDrop.ItemData m_helmetItem, m_chestItem, m_legItem, m_hiddenRightItem, m_hiddenLeftItem;
    private readonly List<StatusEffect> m_equipmentStatusEffects = new List<StatusEffect>();

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public ItemDrop.ItemData GetLeftItem() => m_leftItem;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? m_leftItem;

    /// <summary>Wears the item (taken into the inventory) in the slot of its type, and shows a hand item.</summary>
    public void EquipItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.GetAllItems().Contains(item)) m_inventory.AddItem(item);
        // Unlike the game's EquipItem, a two-handed weapon here takes the right slot without
        // freeing the left, and no requirement check is made.
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet: Swap(ref m_helmetItem, item); break;
            case ItemDrop.ItemData.ItemType.Chest: Swap(ref m_chestItem, item); break;
            case ItemDrop.ItemData.ItemType.Legs: Swap(ref m_legItem, item); break;
            case ItemDrop.ItemData.ItemType.Shield: case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft: Swap(ref m_leftItem, item); break;
            default: Swap(ref m_rightItem, item); break;
        }
        UpdateEquipment();
    }

    public void UnequipItem(ItemDrop.ItemData item)
    {
        if (item == null) return;
        item.m_equipped = false;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        UpdateEquipment();
    }

    private static void Swap(ref ItemDrop.ItemData slot, ItemDrop.ItemData item)
    {
        if (slot != null) slot.m_equipped = false;
        slot = item;
        item.m_equipped = true;
    }

    private void UpdateEquipment()
    {
        UpdateEquipmentStatusEffects();
        var vis = GetComponent<VisEquipment>();
        if (vis == null) return;
        vis.SetRightItem(m_rightItem?.m_dropPrefab != null ? m_rightItem.m_dropPrefab.name : "", m_rightItem?.m_quality ?? 0);
        vis.SetLeftItem(m_leftItem?.m_dropPrefab != null ? m_leftItem.m_dropPrefab.name : "", m_leftItem?.m_quality ?? 0);
    }

    /// <summary>A worn item has its set effect when enough worn pieces share its set name.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveSetEffect(ItemDrop.ItemData item)
    {
        if (item == null || string.IsNullOrEmpty(item.m_shared.m_setName)) return false;
        int n = 0;
        foreach (var w in new[] { m_helmetItem, m_chestItem, m_legItem, m_rightItem, m_leftItem })
            if (w != null && w.m_shared.m_setName == item.m_shared.m_setName) n++;
        return n >= item.m_shared.m_setSize;
    }

    /// <summary>Gives the set effects of the worn items that have them, and takes away the others.</summary>
    protected void UpdateEquipmentStatusEffects()
    {
        var want = new List<StatusEffect>();
        // Only set effects are handled here; the game also applies each worn item's own equip
        // status effect.
        foreach (var w in new[] { m_helmetItem, m_chestItem, m_legItem, m_rightItem, m_leftItem })
            if (w != null && w.m_shared.m_setStatusEffect != null && HaveSetEffect(w) && !want.Contains(w.m_shared.m_setStatusEffect)) want.Add(w.m_shared.m_setStatusEffect);
        var sem = GetSEMan();
        foreach (var se in m_equipmentStatusEffects) if (!want.Contains(se)) sem.RemoveStatusEffect(se.NameHash());
        foreach (var se in want) if (!m_equipmentStatusEffects.Contains(se)) sem.AddStatusEffect(se);
        m_equipmentStatusEffects.Clear();
        m_equipmentStatusEffects.AddRange(want);
    }
}

public partial class Player
{
    public partial class MinorActionData
    {
        public float m_staminaDrain;
    }

    private readonly List<MinorActionData> m_actionQueue = new List<MinorActionData>();
    private CraftingStation m_currentStation;

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;
    public float GetMaxAdrenaline() => m_maxAdrenaline;

    /// <summary>Queues the reload of the current weapon, with its stamina drain.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QueueReloadAction()
    {
        var w = GetCurrentWeapon();
        if (w == null) return;
        // The game's reload action also carries its type, duration and animation; here only the
        // stamina drain is queued.
        m_actionQueue.Add(new MinorActionData { m_staminaDrain = w.m_shared.m_attack.m_reloadStaminaDrain });
    }

    /// <summary>The sum of the worn items' movement modifiers.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetEquipmentMovementModifier()
    {
        float m = 0f;
        foreach (var w in new[] { m_helmetItem, m_chestItem, m_legItem, m_rightItem, m_leftItem })
            if (w != null) m += w.m_shared.m_movementModifier;
        return m;
    }
}

public partial class SEMan
{
    public bool RemoveStatusEffect(int nameHash, bool quiet) => RemoveStatusEffect(nameHash);
}

public partial class StatusEffect
{
    public string m_tooltip = "";
}

public partial class SE_Stats
{
    public float m_attackStaminaUseModifier, m_addArmor;
    public HitData.DamageTypes m_percentigeDamageModifiers;
}
