// Stand-in for the game's own assembly: the crafting panel of the inventory window (tabs, recipe, description, upgrade timer), key input and text localization.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class InventoryGui : MonoBehaviour
{
    public Button m_tabCraft, m_tabUpgrade, m_craftButton, m_repairButton;
    public TMP_Text m_recipeName, m_recipeDecription, m_itemCraftType;
    public Image m_recipeIcon;
    public RectTransform m_recipeListRoot;
    private float m_upgraderDuration = 2f, m_upgraderDurationPerLevel = 1f;
    private bool m_visible;
    private Recipe m_selectedRecipe;
    private ItemDrop.ItemData m_selectedUpgradeItem;
    private float m_craftTimer = -1f;

    public static bool IsVisible() => instance != null && instance.m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTabCraftPressed()
    {
        m_tabCraft.interactable = false;
        m_tabUpgrade.interactable = true;
        OnSelectedRecipe(null, null);
        UpdateCraftingPanel();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTabUpgradePressed()
    {
        m_tabCraft.interactable = true;
        m_tabUpgrade.interactable = false;
        OnSelectedRecipe(null, null);
        UpdateCraftingPanel();
    }

    /// <summary>The Upgrade tab is offered while the player is at a crafting station.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCraftingPanel()
    {
        var p = Player.m_localPlayer;
        m_tabUpgrade.gameObject.SetActive(p != null && p.GetCurrentCraftingStation() != null);
    }

    /// <summary>A recipe picked in the list; in the Upgrade tab with the carried item it upgrades.</summary>
    public void OnSelectedRecipe(Recipe recipe, ItemDrop.ItemData upgradeItem)
    {
        m_selectedRecipe = recipe;
        m_selectedUpgradeItem = upgradeItem;
        m_craftTimer = -1f;
        if (recipe == null) { m_recipeName.text = ""; m_recipeDecription.text = ""; m_itemCraftType.text = ""; return; }
        var item = upgradeItem ?? recipe.m_item.m_itemData;
        int next = upgradeItem != null ? upgradeItem.m_quality + 1 : 1;
        m_recipeName.text = item.m_shared.m_name;
        m_recipeDecription.text = ItemDrop.ItemData.GetTooltip(item, next, true, 0f, 1, true);
        m_itemCraftType.text = upgradeItem != null && next > item.m_shared.m_maxQuality ? "Maximum safe quality. Refinement may break your item." : "";
        m_craftButton.interactable = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCraftPressed()
    {
        if (m_selectedRecipe == null || !m_craftButton.interactable) return;
        m_craftTimer = 0f;
    }

    /// <summary>Runs the craft under way: an upgrade takes the base time plus the time per level of the item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRecipe(Player player, float dt)
    {
        if (m_craftTimer < 0f || m_selectedRecipe == null) return;
        m_craftTimer += dt;
        int level = m_selectedUpgradeItem != null ? m_selectedUpgradeItem.m_quality : 0;
        if (m_craftTimer < m_upgraderDuration + m_upgraderDurationPerLevel * level) return;
        m_craftTimer = -1f;
        if (m_selectedUpgradeItem != null) m_selectedUpgradeItem.m_quality++;
        else player.GetInventory().AddItem(m_selectedRecipe.m_item.m_itemData.Clone());
        OnSelectedRecipe(m_selectedRecipe, m_selectedUpgradeItem);
    }

    private void Update()
    {
        if (!m_visible) return;
        UpdateCraftingPanel();
        UpdateRecipe(Player.m_localPlayer, Time.deltaTime);
    }
}

/// <summary>The game's key reading, from the same key state as Input.</summary>
public static partial class ZInput
{
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
}

/// <summary>Turns "$token" texts into the words of the language in use; unknown texts stay as they are.</summary>
public partial class Localization
{
    public static Localization instance;
    public Dictionary<string, string> m_translations = new Dictionary<string, string>();
    public string Localize(string text) => text != null && text.StartsWith("$") && m_translations.TryGetValue(text.Substring(1), out var w) ? w : text;
}
