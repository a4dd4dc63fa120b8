/*
 * Logs, once for each distinct prefab name, the growth fields a Vine carries as loaded from the
 * scene, read by reflection into one info line. Prefab strips any clone suffix from the name and
 * skips names already logged. It resolves the field handles lazily on first use and prints each
 * value with the invariant culture. Any exception switches the diag module off through Guard, so
 * later calls return at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Talretro.VineWrap
{
    // Once per prefab type: what growth values the scene file actually set, so
    // tweaks and bug reports start from fact.
    internal static class Diag
    {
        /// <summary>
        /// Base names already logged; Add returning false is what stops a repeat.
        /// </summary>
        private static readonly HashSet<string> s_done = new HashSet<string>();
        private static readonly string[] s_fields = { "m_maxGrowWidth", "m_extraGrowWidthPerHeight",
            "m_maxGrowUp", "m_maxGrowDown", "m_maxGrowEdgeIgnoreChance", "m_growSides", "m_growUp", "m_growDown",
            "m_closeEndChance", "m_closeEndChancePerBranch", "m_closeEndChancePerHeight", "m_maxCloseEndChance",
            "m_growCheckChance", "m_growCheckChancePerBranch", "m_growChance", "m_growTime", "m_growTimePerBranch",
            "m_size", "m_randomOffset" };
        private static FieldInfo[] s_infos;

        internal static void Prefab(Vine v)
        {
            if (!Guard.On("diag"))
            {
                return;
            }
            try
            {
                var n = v.name;
                // A name such as "X(Clone)" becomes "X"; a '(' at index 0, or none at all, leaves
                // the name whole.
                var p = n.IndexOf('(');
                if (p > 0)
                {
                    n = n.Substring(0, p);
                }
                if (!s_done.Add(n))
                {
                    return;
                }
                if (s_infos == null)
                {
                    s_infos = new FieldInfo[s_fields.Length];
                    for (var i = 0; i < s_fields.Length; i++)
                    {
                        // A field the Vine type lacks comes back null here and prints as "?" below
                        // instead of throwing.
                        s_infos[i] = AccessTools.Field(typeof(Vine), s_fields[i]);
                    }
                }
                var b = new System.Text.StringBuilder("vine prefab " + n + " growth values:");
                for (var i = 0; i < s_infos.Length; i++)
                {
                    // Substring(2) drops the "m_" prefix, so the log reads maxGrowWidth=... and so
                    // on.
                    b.Append(" ").Append(s_fields[i].Substring(2)).Append("=").Append(s_infos[i] != null ? Convert.ToString(s_infos[i].GetValue(v), CultureInfo.InvariantCulture) : "?");
                }
                Plugin.Log.LogInfo(b.ToString());
            }
            catch (Exception e)
            {
                Guard.Fail("diag", e);
            }
        }
    }
}
