/*
 * Hooks the two-argument InventoryGui.Show and InventoryGui.Hide so that PotPanel.Open receives
 * the container being shown and PotPanel.Close runs whenever the inventory is hidden.
 */
using HarmonyLib;
using UnityEngine;

namespace Talretro.FlowerVases
{
    // ---------------------------------------------------------------------
    // Opens and closes the style window together with the container inventory.
    // ---------------------------------------------------------------------
    [HarmonyPatch(typeof(InventoryGui), "Show", new System.Type[] { typeof(Container), typeof(int) })]
    internal static class GuiShowPatch
    {
        // Harmony supplies container by matching the name of Show's parameter.
        private static void Postfix(InventoryGui __instance, Container container)
        {
            // Failures are logged with the full exception, so opening the inventory still
            // proceeds.
            try { PotPanel.Open(__instance, container); }
            catch (System.Exception e) { Plugin.Log.LogWarning("FlowerVases: pot window options failed: " + e); }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "Hide")]
    internal static class GuiHidePatch
    {
        /// <summary>
        /// Runs on every Hide, including when no container was shown.
        /// </summary>
        private static void Postfix() { PotPanel.Close(); }
    }
}
