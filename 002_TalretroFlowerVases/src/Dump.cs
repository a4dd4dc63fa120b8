/*
 * Builds text reports of the game's prefabs for a loaded world and writes them to the BepInEx root
 * folder. Run gathers prefabs from the networked and non-networked ZNetScene lists and from the
 * ObjectDB items into one map keyed by name. It writes all names sorted, then a detailed
 * description of the names that contain any configured filter word. WriteClutter then lists the
 * ClutterSystem ground cover. Describe prints a prefab's own components, using PickableFields for
 * pickables, and Walk prints its child tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;

namespace Talretro.FlowerVases
{
    internal static class Dump
    {
        // --- Walk ZNetScene + ObjectDB, write every prefab name, describe the prefabs whose name contains a filter,
        // and list the ClutterSystem's ground cover. ---

        public static void Run()
        {
            try
            {
                // With no ZNetScene instance there is no world to read, so nothing is written and
                // Run returns.
                if (ZNetScene.instance == null) { Plugin.Log.LogWarning("Prefab list: load a world first."); return; }
                // Keys compare ordinally, so names differing only in case stay separate. The first
                // source to add a name wins, so a name found both in ZNetScene and in ObjectDB
                // keeps the ZNetScene object.
                Dictionary<string, GameObject> seen = new Dictionary<string, GameObject>(StringComparer.Ordinal);
                ZNetScene zn = ZNetScene.instance;
                if (zn.m_prefabs != null)
                {
                    foreach (GameObject p in zn.m_prefabs)
                        if (p != null && !seen.ContainsKey(p.name)) seen[p.name] = p;
                }
                if (zn.m_nonNetViewPrefabs != null)
                {
                    foreach (GameObject p in zn.m_nonNetViewPrefabs)
                        if (p != null && !seen.ContainsKey(p.name)) seen[p.name] = p;
                }
                if (ObjectDB.instance != null && ObjectDB.instance.m_items != null)
                {
                    foreach (GameObject p in ObjectDB.instance.m_items)
                        if (p != null && !seen.ContainsKey(p.name)) seen[p.name] = p;
                }
                List<string> all = new List<string>(seen.Keys);
                // The sort ignores case while the keys do not, so "Rock" and "rock" both appear,
                // side by side.
                all.Sort(StringComparer.OrdinalIgnoreCase);
                string folder = Paths.BepInExRootPath;
                File.WriteAllLines(Path.Combine(folder, "FlowerVases-all-prefab-names.txt"), all.ToArray());
                // A filter such as "flower, vase" becomes "flower" and "vase" after the trim
                // below. An entry of only spaces trims to empty and is skipped by the length
                // check, so an empty filter matches no prefab and the file holds only its header.
                string[] filters = Cfg.DumpFilter.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < filters.Length; i++) filters[i] = filters[i].Trim();
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                int matched = 0;
                foreach (string name in all)
                {
                    bool hit = false;
                    foreach (string f in filters) if (f.Length > 0 && name.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0) { hit = true; break; }
                    if (!hit) continue;
                    // The counter rises before the check, so on a 301st match the header and log
                    // report 301 while only 300 prefabs are described.
                    if (++matched > 300) { sb.AppendLine("... stopped at 300 prefabs; narrow PrefabListFilter"); break; }
                    Describe(sb, seen[name]);
                }
                // The header is inserted at the front after the loop because the match count is
                // known only then.
                sb.Insert(0, "FlowerVases prefab list: " + matched + " prefabs match [" + Cfg.DumpFilter.Value + "] of " + all.Count + " in total\n\n");
                File.WriteAllText(Path.Combine(folder, "FlowerVases-prefabs.txt"), sb.ToString());
                // Clutter is written last. If the ClutterSystem is missing, the two prefab files
                // are already written and only a warning follows.
                WriteClutter(folder);
                Plugin.Log.LogInfo(
                    "Prefab list written: " + matched + " matching prefabs, " + all.Count + " names in total (BepInEx folder).");
            }
            catch(Exception ex)
            {
                // Any exception ends the run with an error log. Files written before it stay on
                // disk.
                Plugin.Log.LogError("Prefab list failed: " + ex);
            }
        }

        // Ground cover (grass, flowers, stones): the ClutterSystem list, every entry with its prefab layout.
        static void WriteClutter(string dir)
        {
            ClutterSystem cs = ClutterSystem.instance;
            if (cs == null || cs.m_clutter == null) { Plugin.Log.LogWarning("Clutter list: ClutterSystem not found."); return; }
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine("FlowerVases clutter list (ground cover): " + cs.m_clutter.Count + " entries. Use the m_name or the prefab name in a flower's ModelPrefabs.\n");
            foreach (ClutterSystem.Clutter c in cs.m_clutter)
            {
                if (c == null) continue;
                sb.Append("## m_name=").Append(c.m_name).Append(" biome=").Append(c.m_biome).Append(" enabled=").Append(c.m_enabled)
                  .Append(" instanced=").Append(c.m_instanced)
                  .Append(" scale=").Append(c.m_scaleMin.ToString("0.##")).Append("-").Append(c.m_scaleMax.ToString("0.##")).AppendLine();
                // Describe ends every prefab with a blank line, and the no-prefab line carries its
                // own newline, so entries stay separated either way.
                if (c.m_prefab != null) Describe(sb, c.m_prefab); else sb.AppendLine("   (no prefab)\n");
            }
            File.WriteAllText(Path.Combine(dir, "FlowerVases-clutter.txt"), sb.ToString());
        }

        // The prefab's own components, one line each, then its child tree.
        static void Describe(System.Text.StringBuilder sb, GameObject go)
        {
            sb.Append("== ").Append(go.name);
            sb.Append("  (root scale ").Append(go.transform.localScale.ToString("0.###")).AppendLine(")");
            Component[] comps = go.GetComponents<Component>();
            foreach (Component c in comps)
            {
                // Null components are skipped, and so is the Transform, because its scale is
                // already on the header line.
                if (c == null || c is Transform) continue;
                sb.Append("   [").Append(c.GetType().Name).Append("]");
                // Each type check is independent, so a component gets extra details only for the
                // types it matches.
                Pickable pk = c as Pickable; if (pk != null) PickableFields(sb, pk);
                InstanceRenderer ir = c as InstanceRenderer;
                if (ir != null)
                {
                    // Mesh details are its name, vertex count and bounds size, with "readable"
                    // added when the mesh is CPU-readable. A missing mesh or material prints "-".
                    sb.Append(" mesh=").Append(ir.m_mesh != null ? ir.m_mesh.name + " v" + ir.m_mesh.vertexCount + " " + ir.m_mesh.bounds.size.ToString("0.##") + (ir.m_mesh.isReadable ? " readable" : "") : "-")
                      .Append(" mat=").Append(ir.m_material != null ? ir.m_material.name + "/" + (ir.m_material.shader != null ? ir.m_material.shader.name : "?") : "-")
                      .Append(" scale=").Append(ir.m_scale.ToString("0.##"));
                }
                ItemDrop id = c as ItemDrop; if (id != null && id.m_itemData != null && id.m_itemData.m_shared != null) sb.Append(" item ").Append(id.m_itemData.m_shared.m_name);
                sb.AppendLine();
            }
            // Children start at depth 1, which Walk indents by three spaces to match the component
            // lines above.
            Walk(sb, go.transform, 1, 0);
            sb.AppendLine();
        }

        static void PickableFields(System.Text.StringBuilder sb, Pickable pk)
        {
            // Reflection lists every public instance field of Pickable. Only fields typed
            // GameObject or GameObject[] are printed, by object name. Fields of any other type add
            // nothing.
            System.Reflection.FieldInfo[] fs = typeof(Pickable).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            foreach (System.Reflection.FieldInfo f in fs)
            {
                try
                {
                    // A field read that throws is swallowed by the empty catch, so one bad field
                    // does not stop the remaining fields or the report.
                    if (f.FieldType == typeof(GameObject))
                    { GameObject o = (GameObject)f.GetValue(pk); sb.Append(" ").Append(f.Name).Append("=").Append(o != null ? o.name : "-"); }
                    else if (f.FieldType == typeof(GameObject[]))
                    {
                        GameObject[] a = (GameObject[])f.GetValue(pk);
                        sb.Append(" ").Append(f.Name).Append("=[");
                        if (a != null) for (int i = 0; i < a.Length; i++) sb.Append(i > 0 ? "," : "").Append(a[i] != null ? a[i].name : "-");
                        sb.Append("]");
                    }
                }
                catch { }
            }
        }

        static void Walk(System.Text.StringBuilder sb, Transform t, int depth, int guard)
        {
            // Levels 1 to 6 are printed. A call at depth 7 returns at once, so anything below the
            // sixth level is left out.
            if (depth > 6) return;
            for (int i = 0; i < t.childCount; i++)
            {
                Transform c = t.GetChild(i);
                // Indent is depth*2+1 spaces: depth 1 gives 3 and depth 2 gives 5. Inactive
                // objects are marked by their own activeSelf flag.
                sb.Append(new string(' ', depth * 2 + 1)).Append("- ").Append(c.name).Append(c.gameObject.activeSelf ? "" : "  (INACTIVE)");
                Component[] comps = c.GetComponents<Component>();
                foreach (Component cc in comps)
                {
                    // MeshFilter is skipped because its mesh is already shown on the renderer's
                    // line through Geo.MeshOf.
                    if (cc == null || cc is Transform || cc is MeshFilter) continue;
                    Renderer r = cc as Renderer;
                    if (r != null)
                    {
                        // The result of MeshOf is ignored; a renderer without a mesh leaves m null
                        // and prints "-".
                        Mesh m; Geo.MeshOf(r, out m);
                        sb.Append("  <").Append(cc.GetType().Name).Append(r.enabled ? "" : " OFF").Append(" mesh=").Append(m != null ? m.name + " v" + m.vertexCount + " " + m.bounds.size.ToString("0.##") : "-").Append(" mats=");
                        Material[] mats = r.sharedMaterials;
                        for (int k = 0; k < mats.Length; k++) sb.Append(k > 0 ? "," : "").Append(mats[k] != null ? mats[k].name + "/" + (mats[k].shader != null ? mats[k].shader.name : "?") : "-");
                        sb.Append(">");
                        // Renderers are shown in angle brackets with mesh and materials, and
                        // continue skips the plain bracket line.
                        continue;
                    }
                    sb.Append("  [").Append(cc.GetType().Name).Append("]");
                }
                sb.AppendLine();
                // Recursion prints each child's subtree right under its line, depth first.
                Walk(sb, c, depth + 1, guard);
            }
        }
    }
}
