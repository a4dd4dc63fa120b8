/*
 * Drives GlowUi's Customize mode from the inventory panel. A per-frame component and a
 * crafting-panel postfix both call GlowUi.OnUpdatePanel; switching tabs and hiding the panel end
 * the mode through EndCustom. Private static GlowUi flags are read by reflection to keep the mode
 * open when entering through the Upgrade tab and to block new crafts while it is active.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Talretro.FoAP
{
    internal class GlowUiTick : MonoBehaviour
    {
        void Update()
        {
            // log what's underneath a click on the panel, so a miss says what it hit
            if (Cfg.LogDetails.Value)
            {
                try
                {
                    // Only the frame of a left-button press is logged, listing up to four hits
                    // with their parent names; errors here are swallowed.
                    if (Input.GetMouseButtonDown(0) && EventSystem.current != null)
                    {
                        var ped = new PointerEventData(EventSystem.current);
                        ped.position = Input.mousePosition;
                        var hits = new List<RaycastResult>();
                        EventSystem.current.RaycastAll(ped, hits);
                        System.Text.StringBuilder sb = new System.Text.StringBuilder("Customize mouse down over:");
                        for (int i = 0; i < hits.Count && i < 4; i++)
                            sb.Append(' ').Append(hits[i].gameObject.name).Append(" <")
                              .Append(hits[i].gameObject.transform.parent != null ? hits[i].gameObject.transform.parent.name : "").Append('>');
                        if (hits.Count == 0) sb.Append(" nothing");
                        Plugin.Log.LogInfo(sb.ToString());
                    }
                }
                catch (Exception) { }
            }
            // Runs every frame whether or not logging is on.
            UpdatePanel();
        }

        void UpdatePanel()
        {
            // Skipped while the inventory is hidden; errors are logged only when LogDetails is on.
            if (!InventoryGui.IsVisible()) return;
            InventoryGui gui = InventoryGui.instance;
            if (gui != null)
                try { GlowUi.OnUpdatePanel(gui); }
                catch (Exception e) { if (Cfg.LogDetails.Value) Plugin.Log.LogWarning("Customize tick: " + e); }
        }
    }

    // Customize closes when you switch tabs or close the panel.
    [HarmonyPatch(typeof(InventoryGui), "UpdateCraftingPanel")]
    internal static class CustomizePanelPatch
    {
        static void Postfix(InventoryGui __instance)
        {
            try { GlowUi.OnUpdatePanel(__instance); }
            catch (Exception e) { if (Cfg.LogDetails.Value) Plugin.Log.LogWarning("Customize panel: " + e); }
        }
    }
    [HarmonyPatch(typeof(InventoryGui), "OnTabCraftPressed")]
    internal static class CustomizeCraftTabPatch { static void Postfix() { GlowUi.EndCustom(); } }
    [HarmonyPatch(typeof(InventoryGui), "OnTabUpgradePressed")]
    internal static class CustomizeUpgradeTabPatch
    {
        // SelectCustomize pressed Upgrade on purpose
        static readonly FieldInfo Entering = AccessTools.Field(typeof(GlowUi), "entering");
        /// <summary>
        /// When the flag cannot be found, every Upgrade tab press ends Customize.
        /// </summary>
        static void Postfix() { if (Entering != null && (bool)Entering.GetValue(null)) return; GlowUi.EndCustom(); }
    }
    [HarmonyPatch(typeof(InventoryGui), "Hide")]
    internal static class CustomizeHidePatch { static void Postfix() { GlowUi.EndCustom(); } }
    // Customize finishes what it's doing; only a new craft is held back
    [HarmonyPatch(typeof(InventoryGui), "OnCraftPressed")]
    internal static class CustomizeNoCraftPatch
    {
        static readonly FieldInfo Custom = AccessTools.Field(typeof(GlowUi), "custom");
        /// <summary>
        /// Returning false skips the original craft press; if the field is missing, crafting is
        /// always allowed.
        /// </summary>
        static bool Prefix() { return Custom == null || !(bool)Custom.GetValue(null); }
    }
}
