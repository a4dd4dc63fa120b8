using System;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;

namespace Talretro.FoAP
{
    /// <summary>Scales how long an upgrade at the forge takes. The game reads two fields to
    ///          size it (base seconds plus seconds per extra quality level). Both are set to
    ///          the game's own values times the configured multiplier before the panel
    ///          updates.</summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipe))]
    internal static class PanelPatch
    {
        private static readonly FieldInfo DurF = AccessTools.Field(typeof(InventoryGui), "m_upgraderDuration");
        private static readonly FieldInfo DurLvlF =
            AccessTools.Field(typeof(InventoryGui), "m_upgraderDurationPerLevel");

        /// <summary>
        /// -1 means the game's durations are not captured yet. Only the first call reads them, so
        /// each update scales the originals and never an already scaled field: 2 s with multiplier
        /// 3 stays 6 s instead of growing to 18 s.
        /// </summary>
        private static float origDur = -1f;
        private static float origLvl = -1f;
        /// <summary>
        /// f is never below 0.01, so the -1 start always differs and the first call logs; after
        /// that only a changed multiplier is logged.
        /// </summary>
        private static float lastLogged = -1f;

        /// <summary>
        /// Ends our appended block so the next panel update can find and strip it before appending
        /// again. It is zero-width, so it never shows.
        /// </summary>
        private const string Marker = "\u200B"; // zero-width space
        private static readonly FieldInfo CraftTypeF = AccessTools.Field(typeof(InventoryGui), "m_itemCraftType");

        private static void Prefix(InventoryGui __instance)
        {
            if (DurF == null || DurLvlF == null)
                return;
            if (origDur < 0f) // remember the game's own values, once
            {
                origDur = (float)DurF.GetValue(__instance);
                origLvl = (float)DurLvlF.GetValue(__instance);
            }

            // The 0.01 floor keeps durations above zero. Disabled means a factor of 1, which
            // writes the game's own values back.
            float f = Cfg.Enabled.Value ? Math.Max(0.01f, Cfg.ForgeTimeMultiplier.Value) : 1f;
            if (f != lastLogged)
            {
                lastLogged = f;
                Plugin.Log.LogInfo("Forge time multiplier " + f.ToString("0.##", CultureInfo.InvariantCulture) +
                    " (game: " + origDur + " s + " + origLvl + " s per level)");
            }

            DurF.SetValue(__instance, origDur * f);
            DurLvlF.SetValue(__instance, origLvl * f);
        }

        /// <summary>Adds the odds line to the Description window. __instance is
        ///          InventoryGui, so the game's private panel fields are right there -
        ///          the one that matters is m_recipeDecription, the window text.</summary>
        private static void Postfix(InventoryGui __instance, Player player)
        {
            if (!Cfg.Enabled.Value || player == null)
                return;

            // an item with no breakage keeps the piece's usual line: an empty red break line
            // alongside "Chance to succeed" only adds noise
            if (Cfg.HideBreakWarning.Value && Cfg.BreakChanceOnFailure.Value <= 0f && CraftTypeF != null)
            {
                CraftingStation sta = player.GetCurrentCraftingStation();
                if (sta != null && sta.m_upgrader)
                {
                    // m_itemCraftType is read as the text element and blanked only when it holds
                    // something.
                    TMP_Text warn = CraftTypeF.GetValue(__instance) as TMP_Text;
                    if (warn != null && !string.IsNullOrEmpty(warn.text))
                        warn.text = "";
                }
            }

            if (!Cfg.ShowChanceInForge.Value)
                return;

            ItemDrop.ItemData it = Forge.SelectedItem();
            if (it == null)
                return;
            CraftingStation station = player.GetCurrentCraftingStation();
            if (station == null || !station.m_upgrader)
                return;

            int cap = Plan.Cap(it);
            // Blocked when the next level would pass the cap. A cap of int.MaxValue means no cap
            // and is shown as "-".
            bool blocked = it.m_quality + 1 > cap;
            if (blocked && __instance.m_craftButton != null)
                __instance.m_craftButton.interactable = false;

            TMP_Text desc = __instance.m_recipeDecription;
            if (desc == null || desc.text == null)
                return;

            // the line - "Use more idols" first, so the odds shown get the extra ones
            string line;
            if (blocked)
            {
                line = "<color=#ff8a65>Fully refined (level " + cap + ")</color>";
            }
            else
            {
                if (Cfg.XiEnabled.Value)
                {
                    bool more = Input.GetKeyDown(Cfg.XiMoreKey.Value) || ZInput.GetKeyDown(Cfg.XiMoreKey.Value, true);
                    bool less = Input.GetKeyDown(Cfg.XiLessKey.Value) || ZInput.GetKeyDown(Cfg.XiLessKey.Value, true);
                    // The wanted count stays within 0..ExtraLimit() but may exceed what the
                    // inventory holds, which the odds line reports in red.
                    if (more)
                        Forge.ExtraWanted = Math.Min(Forge.ExtraLimit(), Forge.ExtraWanted + 1);
                    if (less)
                        Forge.ExtraWanted = Math.Max(0, Forge.ExtraWanted - 1);
                    if ((more || less) && Cfg.LogDetails.Value)
                        Plugin.Log.LogInfo("extra idols key: wanted " + Forge.ExtraWanted);
                }

                int usable = Forge.ExtraUsable(it, false);
                Forge.Chance(it);
                float p = Forge.ChanceWith(it, usable);
                // 60% and above is green, 30% up to 60% is yellow, below 30% is red.
                string col = p >= 60f ? "#9ccc65" : (p >= 30f ? "#ffd54f" : "#ff8a65");
                line = "Chance to succeed: <color=" + col + ">" + p.ToString("0.#", CultureInfo.InvariantCulture) + "%</color>  ("
                    + "level " + it.m_quality + " → " + (it.m_quality + 1)
                    + ", max " + (cap == int.MaxValue ? "-" : cap.ToString()) + ")";
                if (Cfg.XiEnabled.Value)
                {
                    // how much the next idol would be worth - only shown while there is one to add
                    float next = Forge.ExtraBonus(usable + 1) - Forge.ExtraBonus(usable);
                    line += "\nExtra idols: <color=#ffd54f>" + usable + "</color>"
                        + (usable > 0 ? " (+" + Forge.ExtraBonus(usable).ToString("0.#", CultureInfo.InvariantCulture) + "%)" : "")
                        + (usable < Forge.ExtraLimit() && next > 0f ? ", next +" + next.ToString("0.#", CultureInfo.InvariantCulture) + "%" : "")
                        + (Forge.ExtraWanted > usable
                            ? ", <color=#ff8a65>" + Forge.ExtraWanted + " wanted, but you need "
                              + (Forge.ExtraWanted - usable) + " more idol" + (Forge.ExtraWanted - usable == 1 ? "" : "s")
                              + " in your inventory</color>"
                            : "")
                        + "  [" + Cfg.XiMoreKey.Value + " / " + Cfg.XiLessKey.Value + "]";
                }
            }

            // strip our previous block (marker + preceding blank line), then append fresh
            string d = desc.text;
            int m = d.IndexOf(Marker, StringComparison.Ordinal);
            if (m >= 0)
            {
                // Cut at the blank line written before the marker; if there is none, cut at the
                // marker itself. The extra-idols line uses a single "\n", so it never matches
                // here.
                int cut = d.LastIndexOf("\n\n", m, StringComparison.Ordinal);
                d = cut >= 0 ? d.Substring(0, cut) : d.Substring(0, m);
            }
            string nd = d + "\n\n" + line + Marker;
            // Skips reassigning identical text on every panel update.
            if (nd != desc.text)
                desc.text = nd;
        }
    }
}
