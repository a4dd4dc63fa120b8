namespace Talretro.FlowerVases
{
    using System.Collections.Generic;
    using UnityEngine;

    // Turns a configured model prefab into a "template": a copy of the model, stripped of
    // behaviours, physics and effects, stood upright and scaled so that its bounding box spans
    // y = 0..1 in the template's local space. A grown flower then only changes the scale of
    // its own copy, no matter how big the source mesh is in metres.
    //
    // Knobs taken from the [Flower]:
    //  * Keep: at 100 the whole model, at e.g. 75 the upper 75% of its height, at -40 the
    //    lower 40%.
    //  * AutoUpright: turns the longest side up (with the head end up), unless the model is
    //    already about as tall as it is long (Cfg.UprightRatio).
    //  * Sway / Push / NearFade: shader tuning of the model's materials.
    //  * Bloom: size of the blossom triangles, in percent.
    //  * Split: one template per connected part of the mesh that carries a bloom.
    //  * Hue: recolours the blossom texels (negative = no recolouring).
    // Reading a mesh needs isReadable; models whose meshes are not readable are used as they are.
    internal static class Models
    {
        // Templates by request key (models, part, pose, cut and tuning); failed builds are kept as null.
        private static readonly Dictionary<string, Template> _cache = new Dictionary<string, Template>();
        // shaders whose property list was already logged
        private static readonly HashSet<string> _shadersLogged = new HashSet<string>();

        // Source textures, read back once each (uncompressed RGBA, at most 1024 px per side).
        // A texture that could not be read is remembered as null.
        private static readonly Dictionary<int, Pix> _pix = new Dictionary<int, Pix>();

        // recoloured copies of the source textures per wanted hue (shared by all templates)
        private static readonly Dictionary<string, Texture2D> _recolored = new Dictionary<string, Texture2D>();
        // the source texture of each recoloured copy, by the copy's instance id
        private static readonly Dictionary<int, Texture> _sourceOf = new Dictionary<int, Texture>();

        // Read-back texels of a texture.
        private sealed class Pix
        {
            /// <summary>
            /// Texels are stored row by row, W per row, W × H entries in all.
            /// </summary>
            public Color32[] C;
            public int W;
            public int H;
        }

        public static Template Get(Flower f)
        {
            // no model label and no hue override ⇒ only the flower's own settings
            return Get(f, null, float.NaN);
        }

        // modelLabel / hueOverride: null & NaN ⇒ the flower's own settings.
        public static Template Get(Flower f, string modelLabel, float hueOverride)
        {
            string csv = f.EffModels(modelLabel);
            string only = f.EffOnly(modelLabel) ?? "";
            // A negative hue turns recolouring off.
            float hue = float.IsNaN(hueOverride) ? f.Hue.Value : hueOverride;

            // Every input that changes the build is in the key, rounded as formatted. Keep 74.6
            // and 75.4 both give "75" and share whichever template was built first.
            string key = csv + "|" + f.AutoUpright.Value + "|" + Cfg.UprightRatio.Value.ToString("0.00")
                + "|" + only + "|" + f.Keep.Value.ToString("0") + "|" + f.Sway.Value.ToString("0")
                + "|" + f.Push.Value + "|" + f.NearFade.Value.ToString()
                + "|" + f.Bloom.Value.ToString("0") + "|" + f.Split.Value + "|" + hue.ToString("0");
            Template tpl;
            if (_cache.TryGetValue(key, out tpl)) { return tpl; }
            try { tpl = Build(csv, f.AutoUpright.Value, only, f.Keep.Value, f.Sway.Value, f.Push.Value, f.NearFade.Value, f.Bloom.Value, f.Split.Value, hue); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Flower model '" + csv + "' failed: " + e); tpl = null; }
            // A failed build is stored as null too, so the same key never retries. A model whose
            // prefab did not exist yet when it was first asked for stays missing under that key.
            _cache[key] = tpl;
            return tpl;
        }

        // Looks up a prefab by name: scene prefab, then item, then clutter (matched by the
        // clutter entry's name or its prefab's name).
        private static GameObject Find(string name)
        {
            GameObject go = null;
            // The sources are tried in order, and the first hit wins. Before the game's registries
            // exist, nothing is found.
            if (ZNetScene.instance != null) { go = ZNetScene.instance.GetPrefab(name); }
            if (go == null && ObjectDB.instance != null) { go = ObjectDB.instance.GetItemPrefab(name); }
            if (go == null && ClutterSystem.instance != null && ClutterSystem.instance.m_clutter != null)
            {
                // clutter entries have their own name, which the prefabs do not necessarily share
                foreach (ClutterSystem.Clutter cl in ClutterSystem.instance.m_clutter)
                {
                    if (cl == null || cl.m_prefab == null) { continue; }
                    if (System.String.Equals(cl.m_name, name, System.StringComparison.OrdinalIgnoreCase)
                        || System.String.Equals(cl.m_prefab.name, name, System.StringComparison.OrdinalIgnoreCase))
                    {
                        go = cl.m_prefab;
                        break;
                    }
                }
            }
            return go;
        }

        // Templates live under a permanently inactive holder object, so a stored template is
        // never active or rendered itself; only the copies made from it are.
        private static Transform _holder;

        private static void EnsureHolder()
        {
            // A destroyed holder compares equal to null and is made anew.
            if (_holder != null) { return; }
            GameObject go = new GameObject("FlowerVases_templates");
            // The holder is set inactive before any template is parented to it, so no copy under
            // it is ever active.
            go.SetActive(false);
            // The holder survives scene loads, so cached templates stay usable.
            Object.DontDestroyOnLoad(go);
            _holder = go.transform;
        }

        private static Template Build(string csv, bool auto, string only, float keep, float sway,
                                      bool push, bool nearFade, float bloom, bool split, float hue)
        {
            GameObject src = null;
            string used = null;
            // The first name in the list that resolves is used; empty entries are skipped.
            string[] names = csv.Split(new char[] { ',' }, System.StringSplitOptions.None);
            for (int i = 0; i < names.Length; i++)
            {
                string n = names[i].Trim();
                if (n.Length == 0) { continue; }
                src = Find(n);
                if (src != null) { used = n; break; }
            }
            if (src == null)
            {
                Plugin.Log.LogWarning("Flower model: none of the prefabs '" + csv + "' exist (yet). Check the ModelPrefabs setting.");
                return null;
            }

            EnsureHolder();
            GameObject wrapperGo = new GameObject("tpl_" + used);
            wrapperGo.transform.SetParent(_holder, false);

            // Under the inactive holder, the copy's scripts are not awakened before Strip removes
            // them.
            GameObject inst = Object.Instantiate(src, wrapperGo.transform, false);
            inst.name = "model";
            inst.transform.localPosition = Vector3.zero;
            inst.transform.localRotation = Quaternion.identity;

            // Instanced prefabs draw their mesh through an InstanceRenderer and have no
            // MeshRenderer of their own; the stripping below would leave nothing to see. Give
            // them one plain MeshFilter+MeshRenderer child with that mesh instead.
            InstanceRenderer ir = inst.GetComponent<InstanceRenderer>();
            // This applies only when the model has no MeshRenderer at all, inactive ones included.
            if (ir != null && ir.m_mesh != null && inst.GetComponentInChildren<MeshRenderer>(true) == null)
            {
                GameObject single = new GameObject("instanced");
                single.transform.SetParent(inst.transform, false);
                // A zero scale falls back to one so the mesh stays visible.
                single.transform.localScale = ir.m_scale.sqrMagnitude > 1e-6f ? ir.m_scale : Vector3.one;
                single.AddComponent<MeshFilter>().sharedMesh = ir.m_mesh;
                single.AddComponent<MeshRenderer>().sharedMaterial = ir.m_material;
                auto = false; // instanced models are not reoriented
            }

            // Only the renderers below the first child of that name are kept; its parents are
            // activated and the LOD groups removed, so nothing hides the kept part.
            if (only.Length > 0)
            {
                Transform sel = FindDeep(inst.transform, only);
                if (sel != null)
                {
                    Transform t = sel;
                    // The walk stops at inst, so the wrapper and the holder above it stay
                    // inactive. The activated chain also keeps Strip from dropping the kept part
                    // as an inactive child.
                    while (t != null) { t.gameObject.SetActive(true); if (t == inst.transform) { break; } t = t.parent; }
                    // The LOD groups go here, before Strip, so Strip does not disable the kept
                    // renderers when they sit in a lower LOD level.
                    foreach (LODGroup lg in inst.GetComponentsInChildren<LODGroup>(true)) { Object.DestroyImmediate(lg); }
                    List<Object> kill = new List<Object>();
                    foreach (Renderer r in inst.GetComponentsInChildren<Renderer>(true))
                    {
                        // IsChildOf is also true for sel itself, so renderers on it are kept.
                        if (!r.transform.IsChildOf(sel)) { kill.Add(r); }
                    }
                    Kill(kill);
                }
                else { Plugin.Log.LogWarning("Flower model '" + used + "': no object named '" + only + "' in it; using the whole model."); }
            }

            // Strip runs first so only surviving renderers are tuned. Tune then gives each
            // renderer its own material copies, which recolouring forces. Recolor below therefore
            // edits those copies and not the prefab's shared materials. Bloom runs before Recolor,
            // so it judges blooms on the original textures.
            Strip(inst);
            Tune(inst, used, sway, push, nearFade, hue >= 0f); // wind sway, wind push and camera fade of the materials
            // The 0.5 tolerance leaves values from 99.5 to 100.5 untouched.
            if (System.Math.Abs(bloom - 100f) > 0.5f) { Bloom(inst, wrapperGo.transform, used, bloom); }
            if (hue >= 0f) { Recolor(inst, used, hue); }

            Bounds b;
            if (!Geo.BoundsOf(wrapperGo.transform, null, out b) || b.size.sqrMagnitude < 1e-8f)
            {
                Plugin.Log.LogWarning("Flower model '" + used + "' has no visible mesh after stripping; skipped.");
                Object.Destroy(wrapperGo);
                return null;
            }

            // Split models become one template per connected part with a bloom, each stood
            // upright on its own; they skip the reorientation below. Without such parts the
            // whole model is used.
            if (split)
            {
                Template sp = BuildSplit(wrapperGo, inst, used, b);
                if (sp != null) { return sp; }
            }

            // Longest side of the bounding box. A model whose longest horizontal side is not
            // clearly longer than its height (Cfg.UprightRatio) counts as upright.
            Vector3 s0 = b.size;
            // The longest axis is picked, with ties favouring x over y over z. Example with
            // UprightRatio 1.5: size 1 x 0.8 x 0.3 picks x, but 1 < 0.8 × 1.5, so the model counts
            // as upright (y).
            int axis = 2;
            if (s0.x >= s0.y && s0.x >= s0.z) { axis = 0; }
            else if (s0.y >= s0.z) { axis = 1; }
            float longest0 = axis == 0 ? s0.x : (axis == 1 ? s0.y : s0.z);
            if (axis != 1 && longest0 < s0.y * Cfg.UprightRatio.Value) { axis = 1; }

            bool readable;
            // The head side is measured in the unturned pose, the same frame that b and the axis
            // choice use.
            float head = HeadSide(wrapperGo.transform, b, axis, out readable); // clearly negative ⇒ head at the low end

            string orient = "kept as is";
            if (auto && axis != 1) { orient = "long side " + "XYZ"[axis] + " turned up"; }
            if (auto)
            {
                Quaternion rot = Quaternion.identity;
                // A head side of 0, as given when no mesh is readable, counts as positive.
                if (axis == 0) { rot = Quaternion.Euler(0f, 0f, head >= 0f ? 90f : -90f); }           // head ⇒ +Y
                else if (axis == 2) { rot = Quaternion.Euler(head >= 0f ? -90f : 90f, 0f, 0f); }       // head ⇒ +Y
                else if (head < -0.1f) { rot = Quaternion.Euler(180f, 0f, 0f); }                        // upright but upside down
                inst.transform.localRotation = rot;
                if (axis == 1 && head < -0.1f) { orient = "flipped (head was at the bottom)"; }
            }

            // Only now, as the final pose is up instead of sideways, does a 75% cut mean
            // 75% of its height rather than of its length.
            if (!Geo.BoundsOf(wrapperGo.transform, null, out b)) { Object.Destroy(wrapperGo); return null; }
            // Both 100 and -100 mean the whole model. Keep 0 puts the cut at the very bottom edge.
            if (System.Math.Abs(keep) < 99.5f)
            {
                // This counts the meshes replaced. It is 0 when every mesh is unreadable or would
                // be left empty.
                int cut = Trim(wrapperGo.transform, b, keep);
                if (cut > 0)
                {
                    orient += "; cut to " + keep.ToString("0") + "%";
                    if (!Geo.BoundsOf(wrapperGo.transform, null, out b)) { Object.Destroy(wrapperGo); return null; }
                }
                else { Plugin.Log.LogWarning("Flower model '" + used + "': could not cut it (mesh not readable or nothing left)."); }
            }

            // Put the base at y=0 and the top at y=1, the bottom centre at the origin; the grown
            // flower scales its copy further from there.
            float h = b.size.y;
            if (h < 0.0001f) { Object.Destroy(wrapperGo); return null; }
            // Scaling relies on inst sitting at the wrapper origin, as set after instantiating.
            // Scaling inst by k maps the box to k times b, and the shift then brings the bottom
            // centre to the origin. Example: height 2.5, min.y -0.5 and centre x 0.1, z 0.2 give k
            // 0.4 and position (-0.04, 0.2, -0.08).
            float k = 1f / h;
            Vector3 bottom = new Vector3(b.center.x, b.min.y, b.center.z);
            // This multiplies the prefab's own scale, so its proportions are kept.
            Vector3 ws = inst.transform.localScale;
            inst.transform.localScale = new Vector3(ws.x * k, ws.y * k, ws.z * k);
            inst.transform.localPosition = -k * bottom;

            if (Cfg.LogModels.Value)
            {
                Plugin.Log.LogInfo("Flower model '" + used + "': size " + s0.x.ToString("0.###") + " x " + s0.y.ToString("0.###") + " x " + s0.z.ToString("0.###")
                    + " (" + orient + "; mesh readable: " + readable + ", head side " + head.ToString("0.00") + ")");
            }
            return new Template { Wrapper = wrapperGo, Source = used };
        }

        private static Transform FindDeep(Transform root, string name)
        {
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                if (string.Equals(t.name, name, System.StringComparison.OrdinalIgnoreCase)) { return t; }
            }
            return null;
        }

        // Cuts the readable meshes: keep>0 = the upper part, keep<0 = the lower part. Whole
        // triangles are kept or dropped by their mean height in wrapper space (no cap where
        // the cut is). Returns the number of meshes replaced.
        private static int Trim(Transform wrapper, Bounds b, float keep)
        {
            // Example: keep 75 on bounds with min.y 0 and height 2 gives cutY 0.5 and keeps
            // triangles with a mean height of at least 0.5. Keep -40 gives cutY 0.8 and keeps
            // those of at most 0.8.
            float frac = Mathf.Clamp01(Mathf.Abs(keep) / 100f);
            bool upper = keep > 0f;
            float cutY = upper ? b.min.y + (1f - frac) * b.size.y : b.min.y + frac * b.size.y;
            Matrix4x4 toW = wrapper.worldToLocalMatrix;

            int changed = 0;
            // Only MeshFilter meshes are reached here; SkinnedMeshRenderer meshes are not cut.
            foreach (MeshFilter mf in wrapper.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh src = mf.sharedMesh;
                // Unreadable meshes stay whole, at full height.
                if (src == null || !src.isReadable) { continue; }
                // This matrix maps mesh space to wrapper space, the space of b and cutY.
                Matrix4x4 mat = toW * mf.transform.localToWorldMatrix;
                Mesh trimmed = TrimMesh(src, mat, cutY, upper);
                // The new mesh goes on this filter only; the source mesh asset is not changed.
                if (trimmed != null) { mf.sharedMesh = trimmed; changed++; }
            }
            return changed;
        }

        // Keeps each submesh's triangles by average vertex height (y via "mat"); shared
        // vertices are copied once and references rewritten accordingly.
        private static Mesh TrimMesh(Mesh m, Matrix4x4 mat, float cutY, bool upper)
        {
            Vector3[] verts = m.vertices;
            Vector3[] norms = m.normals;
            Vector2[] uvs = m.uv;
            Vector2[] uvs2 = m.uv2;
            Vector4[] tangents = m.tangents;
            Color[] cols = m.colors;
            // Only attributes with one entry per vertex are carried over. UV3 and higher, bone
            // weights and blend shapes are not copied.
            bool hasN = norms.Length == verts.Length;
            bool hasUv = uvs.Length == verts.Length;
            bool hasUv2 = uvs2.Length == verts.Length;
            bool hasC = cols.Length == verts.Length;
            bool hasT = tangents.Length == verts.Length;

            // -1 marks a vertex not yet copied. Each kept vertex is copied once, even when several
            // kept triangles use it.
            int[] remap = new int[verts.Length];
            for (int i = 0; i < remap.Length; i++) { remap[i] = -1; }
            List<Vector3> nv = new List<Vector3>();
            List<Vector3> nn = new List<Vector3>();
            List<Vector2> nu = new List<Vector2>();
            List<Vector2> nu2 = new List<Vector2>();
            List<Vector4> nt = new List<Vector4>();
            List<Color> nc = new List<Color>();

            int subs = m.subMeshCount;
            List<int>[] newTris = new List<int>[subs];
            int kept = 0;
            for (int s = 0; s < subs; s++)
            {
                newTris[s] = new List<int>();
                int[] tris = m.GetTriangles(s);
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    float avg = (mat.MultiplyPoint3x4(verts[tris[i]]).y
                               + mat.MultiplyPoint3x4(verts[tris[i + 1]]).y
                               + mat.MultiplyPoint3x4(verts[tris[i + 2]]).y) / 3f;
                    // A triangle whose mean equals cutY is kept in either direction.
                    bool drop = upper ? avg < cutY : avg > cutY;
                    if (drop) { continue; }
                    kept++;
                    for (int c = 0; c < 3; c++)
                    {
                        int src = tris[i + c];
                        if (remap[src] < 0)
                        {
                            remap[src] = nv.Count;
                            nv.Add(verts[src]);
                            if (hasN) { nn.Add(norms[src]); }
                            if (hasUv) { nu.Add(uvs[src]); }
                            if (hasUv2) { nu2.Add(uvs2[src]); }
                            if (hasT) { nt.Add(tangents[src]); }
                            if (hasC) { nc.Add(cols[src]); }
                        }
                        newTris[s].Add(remap[src]);
                    }
                }
            }
            if (kept == 0) { return null; } // nothing would be left; keep as is

            Mesh mesh = new Mesh();
            mesh.name = m.name + "_cut";
            mesh.SetVertices(nv);
            if (hasN) { mesh.SetNormals(nn); }
            if (hasUv) { mesh.SetUVs(0, nu); }
            if (hasUv2) { mesh.SetUVs(1, nu2); }
            if (hasC) { mesh.SetColors(nc); }
            if (hasT) { mesh.SetTangents(nt); }
            // The submesh count stays the same so material indices still line up. A submesh may
            // end up empty.
            mesh.subMeshCount = subs;
            for (int s = 0; s < subs; s++) { mesh.SetTriangles(newTris[s], s); }
            mesh.RecalculateBounds();
            return mesh;
        }

        // true if "lo" contains any of the parts
        private static bool Has(string lo, params string[] parts)
        {
            for (int i = 0; i < parts.Length; i++) { if (lo.Contains(parts[i])) { return true; } }
            return false;
        }

        // Tunes the float properties of the model's materials (on instanced copies, only when
        // something is to change):
        //  * Sway other than 100%: the wind motion properties are scaled by Sway.Scaled.
        //  * Push off: properties with "push" in their name are set to 0.
        //  * NearFade off: camera fade properties ("camcull", "nearfade", "camfade") are set to 0.
        // Recolouring also needs own material copies, so it asks for them too.
        // With Cfg.LogModels the changes and, once per shader, its property list are logged.
        private static void Tune(GameObject inst, string used, float sway, bool push, bool nearFade, bool recolor)
        {
            // Without any change, materials are only read through sharedMaterials for logging, so
            // no per-renderer copies are made.
            bool work = sway < 99.5f || sway > 100.5f || !push || !nearFade || recolor;
            foreach (Renderer r in inst.GetComponentsInChildren<Renderer>(true))
            {
                // Reading Renderer.materials gives this renderer its own material copies. Changes
                // to them leave other users of the shared materials untouched.
                Material[] mats = work ? r.materials : r.sharedMaterials;
                for (int j = 0; j < mats.Length; j++)
                {
                    Material mat = mats[j];
                    if (mat == null || mat.shader == null) { continue; }
                    Shader sh = mat.shader;
                    System.Text.StringBuilder log = new System.Text.StringBuilder();
                    System.Text.StringBuilder props = new System.Text.StringBuilder();
                    int n = sh.GetPropertyCount();
                    for (int i = 0; i < n; i++)
                    {
                        string name = sh.GetPropertyName(i);
                        UnityEngine.Rendering.ShaderPropertyType t = sh.GetPropertyType(i);
                        bool isNum = t == UnityEngine.Rendering.ShaderPropertyType.Float || t == UnityEngine.Rendering.ShaderPropertyType.Range;
                        props.Append(name).Append(isNum ? "(f) " : " ");
                        if (!work) { continue; }
                        if (!isNum) { continue; }
                        string low = name.ToLowerInvariant();
                        float val = mat.GetFloat(name);
                        // a wind motion property is only scaled, nothing else is checked for it
                        if (sway < 99.5f || sway > 100.5f)
                        {
                            if (Sway.IsMotion(name))
                            {
                                float val2 = Sway.Scaled(name, val, sway);
                                if (val2 == val) { continue; }
                                log.Append(name).Append("=").Append(val.ToString("0.###")).Append("->").Append(val2.ToString("0.###")).Append(" ");
                                mat.SetFloat(name, val2);
                                // This skips the push and fade checks, so a motion property is
                                // never zeroed as well.
                                continue;
                            }
                        }
                        // no wind push
                        if (!push && low.Contains("push")) { log.Append(name).Append("=").Append(val.ToString("0.###")).Append("->0 "); mat.SetFloat(name, 0f); }
                        // no camera fade
                        else if (!nearFade && Has(low, "camcull", "nearfade", "camfade"))
                        {
                            log.Append(name).Append("=").Append(val.ToString("0.###")).Append("->0 ");
                            mat.SetFloat(name, 0f);
                        }
                    }
                    if (Cfg.LogModels.Value)
                    {
                        if (log.Length > 0) { Plugin.Log.LogInfo("Material tuning '" + used + "' material '" + mat.name + "' shader '" + sh.name + "': changed [" + log.ToString().Trim() + "]"); }
                        if (_shadersLogged.Add(sh.name)) { Plugin.Log.LogInfo("Shader '" + sh.name + "' properties: " + props.ToString().Trim()); }
                    }
                }
                // The copies holding the changes are written back to the renderer.
                if (work) { r.materials = mats; }
            }
        }

        private static Pix PixelsOf(Texture tex)
        {
            if (tex == null) { return null; }
            // The cache is keyed by instance id, so a texture shared by many materials is read
            // once.
            int id = tex.GetInstanceID();
            Pix hit;
            if (_pix.TryGetValue(id, out hit)) { return hit; }
            try
            {
                // Larger textures are shrunk to at most 1024 per side. Blit stretches the whole
                // texture into rt, so UV lookups stay valid; 2048 x 512, for example, is read as
                // 1024 x 512.
                int w = Mathf.Min(tex.width, 1024);
                int h = Mathf.Min(tex.height, 1024);
                // Reading through the GPU also works for textures not marked readable, which
                // GetPixels would refuse.
                RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
                Graphics.Blit(tex, rt);
                RenderTexture prev = RenderTexture.active;
                RenderTexture.active = rt;
                Texture2D rd = new Texture2D(w, h, TextureFormat.RGBA32, false);
                rd.ReadPixels(new Rect(0f, 0f, w, h), 0, 0);
                rd.Apply();
                // The previous render target is restored before the temporary one is released.
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
                hit = new Pix { C = rd.GetPixels32(), W = w, H = h };
                Object.Destroy(rd);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Could not read texture '" + tex.name + "': " + e.Message);
                hit = null; // also remembered, no retries
            }
            _pix[id] = hit;
            return hit;
        }

        // Whether the texel at the given UV position is a bloom texel; UVs outside 0..1 wrap
        // around. No texture ⇒ no bloom.
        private static bool IsBloom(Pix p, Vector2 uv)
        {
            if (p == null) { return false; }
            // Example: uv.x of 1.25 and of -0.75 both become 0.25. The clamp catches a product
            // that rounds up to W.
            int x = Mathf.Clamp((int)((uv.x - Mathf.Floor(uv.x)) * p.W), 0, p.W - 1);
            int y = Mathf.Clamp((int)((uv.y - Mathf.Floor(uv.y)) * p.H), 0, p.H - 1);
            // GetPixels32 rows run bottom to top, like UV v, so row y starts at y * W.
            return IsBloomTexel(p.C[y * p.W + x]);
        }

        // A bloom texel is one that is not clearly green (foliage is). Nearly transparent
        // texels (alpha < 40/255) never count.
        private static bool IsBloomTexel(Color32 c)
        {
            if (c.a < 40) { return false; }
            // Example: (200, 180, 40) counts as bloom, since 180 < 210. (60, 120, 50) does not, as
            // 120 is over both 63 and 52.5. Grey and white count too, since their g is below 1.05
            // × r.
            return c.g < c.r * 1.05f || c.g < c.b * 1.05f;
        }

        // Recolours the main and emission textures; the emission colour only where one already is (so nothing grows a new faint glow).
        private static void Recolor(GameObject inst, string used, float hueDeg)
        {
            foreach (Renderer r in inst.GetComponentsInChildren<Renderer>(true))
            {
                // After Tune these are this renderer's own copies, because recolouring made Tune
                // copy them. The source prefab keeps its colours.
                foreach (Material mat in r.sharedMaterials)
                {
                    if (mat == null) { continue; }
                    Texture tex = mat.mainTexture;
                    if (tex != null)
                    {
                        Texture2D nt = HueTexture(tex, hueDeg, false, used);
                        // An unreadable texture yields null and stays as it was.
                        if (nt != null) { mat.mainTexture = nt; }
                    }
                    foreach (string ep in new string[] { "_EmissiveTex", "_EmissionMap" })
                    {
                        if (!mat.HasProperty(ep)) { continue; }
                        Texture etx = mat.GetTexture(ep);
                        if (etx == null) { continue; }
                        Texture2D nt = HueTexture(etx, hueDeg, true, used);
                        if (nt != null) { mat.SetTexture(ep, nt); }
                    }
                    if (mat.HasProperty("_EmissionColor"))
                    {
                        float eh, es, ev;
                        Color.RGBToHSV(mat.GetColor("_EmissionColor"), out eh, out es, out ev);
                        // Only an existing emission that is visibly bright and coloured gets the
                        // new hue; its saturation and brightness stay.
                        if (ev > 0.01f && es >= 0.1f)
                        {
                            mat.SetColor("_EmissionColor", Color.HSVToRGB(hueDeg / 360f, es, ev));
                            if (Cfg.LogModels.Value) { Plugin.Log.LogInfo("Recolor '" + used + "': emission colour of '" + mat.name + "' set to hue " + hueDeg.ToString("0")); }
                        }
                    }
                }
            }
        }

        // Recoloured copy of a texture: the hue of the bloom texels (emission: the lit, coloured
        // ones) is set to the wanted hue, saturation and brightness stay. Cached per texture and hue.
        private static Texture2D HueTexture(Texture tex, float hueDeg, bool emissive, string used)
        {
            // Emissive is part of the key because the same texture picks different texels as an
            // emission map than as a main map.
            string key = tex.GetInstanceID() + "|" + hueDeg.ToString("0.#") + (emissive ? "|e" : "");
            Texture2D hit;
            // The null check also rebuilds an entry whose texture Unity has destroyed.
            if (_recolored.TryGetValue(key, out hit) && hit != null) { return hit; }
            Pix src = PixelsOf(tex);
            if (src == null) { return null; }
            Color32[] px = new Color32[src.C.Length];
            int n = 0;
            float want = hueDeg / 360f;
            for (int i = 0; i < px.Length; i++)
            {
                Color32 c0 = src.C[i];
                px[i] = c0;
                float h, s, v;
                Color.RGBToHSV(c0, out h, out s, out v);
                // Emission maps change only lit, coloured texels. Main maps change only bloom
                // texels with some colour, so grey and white ones stay.
                if (emissive)
                {
                    if (v < 0.05f || s < 0.1f) { continue; }
                }
                else if (!IsBloomTexel(c0) || s < 0.15f) { continue; }
                Color32 c1 = Color.HSVToRGB(want, s, v);
                // The source alpha is kept, since HSVToRGB gives full alpha.
                c1.a = c0.a;
                px[i] = c1;
                n++;
            }
            // The copy is built at the read-back size, so a texture above 1024 per side is
            // replaced by a smaller copy.
            hit = new Texture2D(src.W, src.H, TextureFormat.RGBA32, true); // with mipmaps
            hit.SetPixels32(px);
            hit.Apply(true);
            hit.wrapMode = tex.wrapMode;
            hit.filterMode = tex.filterMode;
            hit.anisoLevel = tex.anisoLevel;
            hit.name = tex.name + "_hue" + hueDeg.ToString("0");
            _recolored[key] = hit;
            _sourceOf[hit.GetInstanceID()] = tex;
            if (Cfg.LogModels.Value) { Plugin.Log.LogInfo("Recolor '" + used + "': " + (emissive ? "emission " : "") + "texture '" + tex.name + "' " + src.W + "x" + src.H + ", " + n + " texels set to hue " + hueDeg.ToString("0")); }
            return hit;
        }

        // Bloom size: every triangle whose texel under its mean UV counts as bloom is scaled
        // about its own centre. Triangles get their own vertices for that; each submesh is
        // judged by its own material's main texture.
        private static void Bloom(GameObject inst, Transform wrapper, string used, float percent)
        {
            // Example: at 150, a vertex 1 unit from its triangle centre ends up 1.5 units from it.
            float k = percent / 100f;
            int total = 0;
            int hit = 0;
            foreach (MeshFilter mf in inst.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh src = mf.sharedMesh;
                Renderer rd = mf.GetComponent<Renderer>();
                if (src == null || !src.isReadable || rd == null) { continue; }
                Material[] mats = rd.sharedMaterials;
                Vector3[] verts = src.vertices;
                Vector3[] norms = src.normals;
                Vector2[] uvs = src.uv;
                Color[] cols = src.colors;
                // Without one UV per vertex nothing can be judged, so the mesh stays as it is.
                if (uvs.Length != verts.Length) { continue; }
                bool hasN = norms.Length == verts.Length;
                bool hasC = cols.Length == verts.Length;
                List<Vector3> nv = new List<Vector3>();
                List<Vector3> nn = new List<Vector3>();
                List<Vector2> nu = new List<Vector2>();
                List<Color> nc = new List<Color>();
                int subs = src.subMeshCount;
                List<int>[] tris = new List<int>[subs];
                for (int s = 0; s < subs; s++)
                {
                    tris[s] = new List<int>();
                    // Submesh s uses material s, and extra submeshes use the last one. With no
                    // materials at all, nothing counts as bloom.
                    Material mat = mats.Length != 0 ? mats[Mathf.Min(s, mats.Length - 1)] : null;
                    Pix mask = PixelsOf(mat != null ? mat.mainTexture : null);
                    int[] t = src.GetTriangles(s);
                    for (int i = 0; i + 2 < t.Length; i += 3)
                    {
                        int a = t[i], b = t[i + 1], c = t[i + 2];
                        Vector2 avgUv = (uvs[a] + uvs[b] + uvs[c]) / 3f;
                        bool petal = IsBloom(mask, avgUv);
                        total++;
                        Vector3 ctr = (verts[a] + verts[b] + verts[c]) / 3f; // triangle centre
                        if (petal) { hit++; }
                        // Each triangle gets three vertices of its own, even when it is not
                        // scaled, so a scaled petal does not drag its neighbours. The mesh ends
                        // with three vertices per triangle.
                        int[] set = { a, b, c };
                        for (int j = 0; j < 3; j++)
                        {
                            int q = set[j];
                            nv.Add(petal ? ctr + (verts[q] - ctr) * k : verts[q]);
                            nu.Add(uvs[q]);
                            if (hasN) { nn.Add(norms[q]); }
                            if (hasC) { nc.Add(cols[q]); }
                            tris[s].Add(nv.Count - 1);
                        }
                    }
                }
                // Only positions, UV0, normals and colours are carried over; the source asset is
                // not changed.
                Mesh nm = new Mesh();
                nm.name = src.name + "_bloom";
                if (nv.Count > 65535) { nm.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32; }
                nm.SetVertices(nv);
                nm.SetUVs(0, nu);
                if (hasN) { nm.SetNormals(nn); }
                if (hasC) { nm.SetColors(nc); }
                nm.subMeshCount = subs;
                for (int s = 0; s < subs; s++) { nm.SetTriangles(tris[s], s); }
                nm.RecalculateBounds();
                mf.sharedMesh = nm;
            }
            if (Cfg.LogModels.Value) { Plugin.Log.LogInfo("Bloom size '" + used + "': " + hit + " of " + total + " triangles counted as blooms, scaled to " + percent.ToString("0") + "%"); }
        }

        // Splits the first readable mesh with a MeshRenderer into its connected parts (by
        // shared vertices). Each part with at least one bloom triangle becomes a stalk: a
        // template of its own under the holder, turned so that the line from its vertex
        // nearest to the model's centre to its farthest vertex points up, and scaled to unit
        // height. Returns null (whole model used) when no stalk comes out.
        private static Template BuildSplit(GameObject wrapperGo, GameObject inst, string used, Bounds whole)
        {
            MeshFilter best = null;
            foreach (MeshFilter mf in inst.GetComponentsInChildren<MeshFilter>(true))
            {
                // Only the first such mesh is split; other meshes of the model become part of no
                // stalk.
                if (mf.sharedMesh != null && mf.sharedMesh.isReadable && mf.GetComponent<MeshRenderer>() != null) { best = mf; break; }
            }
            if (best == null) { Plugin.Log.LogWarning("Split '" + used + "': no readable mesh, using the whole model."); return null; }

            Mesh src = best.sharedMesh;
            Material[] mats = best.GetComponent<MeshRenderer>().sharedMaterials;
            Matrix4x4 toW = wrapperGo.transform.worldToLocalMatrix * best.transform.localToWorldMatrix; // mesh ⇒ wrapper space
            Vector3[] verts = src.vertices;
            Vector2[] uvs = src.uv;
            Vector3[] norms = src.normals;
            Color[] cols = src.colors;
            bool hasU = uvs.Length == verts.Length;
            bool hasN2 = norms.Length == verts.Length;
            bool hasC2 = cols.Length == verts.Length;
            Vector3[] w = new Vector3[verts.Length];
            // Positions are taken in wrapper space, the same space as whole, whose centre picks
            // each stalk's base.
            for (int i = 0; i < verts.Length; i++) { w[i] = toW.MultiplyPoint3x4(verts[i]); }

            // connected parts by union-find over the triangles' vertex indices
            int[] parent = new int[w.Length];
            for (int i = 0; i < parent.Length; i++) { parent[i] = i; }
            System.Func<int, int> find = null;
            // Path halving keeps the trees flat, so find stays cheap on large meshes.
            find = delegate(int x) { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; };
            int subs = src.subMeshCount;
            List<int[]> all = new List<int[]>(); // { submesh, a, b, c } original indices
            for (int s = 0; s < subs; s++)
            {
                int[] ts = src.GetTriangles(s);
                for (int t = 0; t + 2 < ts.Length; t += 3)
                {
                    all.Add(new int[] { s, ts[t], ts[t + 1], ts[t + 2] });
                    // Parts join only through shared vertex indices. Two vertices at the same
                    // position but with different indices, as along UV seams or hard edges, do not
                    // join their triangles.
                    int ra = find(ts[t]), rb = find(ts[t + 1]), rc = find(ts[t + 2]);
                    parent[rb] = ra; parent[find(rc)] = find(ra);
                }
            }
            Dictionary<int, List<int[]>> groups = new Dictionary<int, List<int[]>>();
            foreach (int[] tr in all)
            {
                // Every vertex of a triangle shares one root after the union, so the first vertex
                // is enough.
                int root = find(tr[1]);
                List<int[]> g;
                if (!groups.TryGetValue(root, out g)) { g = new List<int[]>(); groups[root] = g; }
                g.Add(tr);
            }

            List<GameObject> stalks = new List<GameObject>();
            int blossoms = 0;
            System.Text.StringBuilder sizes = new System.Text.StringBuilder();
            foreach (KeyValuePair<int, List<int[]>> kv in groups)
            {
                List<int[]> grp = kv.Value;
                bool bloom = false;
                if (hasU)
                {
                    foreach (int[] tr in grp)
                    {
                        Material m = mats.Length != 0 ? mats[Mathf.Min(tr[0], mats.Length - 1)] : null;
                        // Blooms are judged on the original texture, as Bloom does: after Recolor
                        // the main texture is the recoloured copy, whose blooms may be green.
                        Texture tx = m != null ? m.mainTexture : null;
                        Texture orig;
                        if (tx != null && _sourceOf.TryGetValue(tx.GetInstanceID(), out orig)) { tx = orig; }
                        if (IsBloom(PixelsOf(tx), (uvs[tr[1]] + uvs[tr[2]] + uvs[tr[3]]) / 3f)) { bloom = true; break; }
                    }
                }
                sizes.Append(grp.Count).Append(bloom ? "*" : "").Append(' ');
                if (bloom) { blossoms++; }
                if (!bloom) { continue; } // only parts with a bloom become stalks

                // the part's own vertices, in wrapper space
                Dictionary<int, int> remap = new Dictionary<int, int>();
                List<Vector3> local = new List<Vector3>();
                List<int> origOf = new List<int>(); // new vertex ⇒ original vertex (normal/UV/tint)
                foreach (int[] tr in grp)
                {
                    for (int j = 1; j <= 3; j++) { if (!remap.ContainsKey(tr[j])) { remap[tr[j]] = local.Count; local.Add(w[tr[j]]); origOf.Add(tr[j]); } }
                }
                // The stalk's base is its vertex nearest the whole model's centre, and its tip is
                // the vertex farthest from that base. Example: base (0, 0.1, 0) and tip (0.3, 0.5,
                // 0) give the axis (0.3, 0.4, 0) of length 0.5. After the turn and shift the tip
                // is at (0, 0.5, 0).
                Vector3 ctr0 = whole.center;
                int start = 0; float sdist = float.MaxValue;
                for (int i = 0; i < local.Count; i++) { float d = (local[i] - ctr0).sqrMagnitude; if (d < sdist) { sdist = d; start = i; } }
                Vector3 org = local[start];
                int far = start; float fdist = -1f;
                for (int i = 0; i < local.Count; i++) { float d = (local[i] - org).sqrMagnitude; if (d > fdist) { fdist = d; far = i; } }
                Vector3 axisDir = local[far] - org;
                // A part whose farthest vertex coincides with its base has no direction and is
                // skipped.
                if (axisDir.sqrMagnitude < 1e-8f) { continue; }
                Quaternion upRot = Quaternion.FromToRotation(axisDir.normalized, Vector3.up);

                List<Vector3> nv = new List<Vector3>();
                List<Vector3> nn = new List<Vector3>();
                List<Vector2> nu = new List<Vector2>();
                List<Color> nc = new List<Color>();
                for (int i = 0; i < local.Count; i++)
                {
                    nv.Add(upRot * (local[i] - org));
                    int q = origOf[i];
                    if (hasN2) { nn.Add(upRot * toW.MultiplyVector(norms[q]).normalized); }
                    if (hasU) { nu.Add(uvs[q]); }
                    if (hasC2) { nc.Add(cols[q]); }
                }
                Mesh sm = new Mesh();
                sm.name = src.name + "_stalk" + stalks.Count;
                sm.SetVertices(nv);
                if (hasN2) { sm.SetNormals(nn); }
                if (hasU) { sm.SetUVs(0, nu); }
                if (hasC2) { sm.SetColors(nc); }
                // All submesh slots are kept, even empty ones, so submesh s still matches material
                // s of mats.
                sm.subMeshCount = subs;
                for (int s = 0; s < subs; s++)
                {
                    List<int> tris = new List<int>();
                    foreach (int[] tr in grp)
                    {
                        if (tr[0] == s) { tris.Add(remap[tr[1]]); tris.Add(remap[tr[2]]); tris.Add(remap[tr[3]]); }
                    }
                    sm.SetTriangles(tris, s);
                }
                sm.RecalculateBounds();

                GameObject go = new GameObject("tpl_" + used + "_stalk" + stalks.Count);
                // The holder exists because Build called EnsureHolder. Stalk templates sit beside
                // the wrapper, not in it, so destroying the wrapper leaves them.
                go.transform.SetParent(_holder, false);
                GameObject part = new GameObject("part");
                part.transform.SetParent(go.transform, false);
                part.AddComponent<MeshFilter>().sharedMesh = sm;
                part.AddComponent<MeshRenderer>().sharedMaterials = mats;

                Bounds sb = sm.bounds;
                if (sb.size.y < 0.0001f) { Object.Destroy(go); continue; }
                // Example: a stalk 0.5 high gives k 2.
                float k = 1f / sb.size.y;
                part.transform.localScale = Vector3.one * k;
                part.transform.localPosition = -k * new Vector3(sb.center.x, sb.min.y, sb.center.z);
                stalks.Add(go);
            }

            if (Cfg.LogModels.Value) { Plugin.Log.LogInfo("Split '" + used + "': " + groups.Count + " connected parts (triangles per part, * = has a bloom): " + sizes.ToString().Trim() + "; " + stalks.Count + " stalks used."); }
            if (stalks.Count == 0) { Plugin.Log.LogWarning("Split '" + used + "': found no stalk with a bloom; using the whole model."); return null; }
            // The wrapper is only destroyed when stalks exist; otherwise the caller goes on with
            // it as a whole model.
            Object.Destroy(wrapperGo);
            // The first stalk serves as the default Wrapper, and all stalks are listed in
            // Variants.
            return new Template { Wrapper = stalks[0], Variants = stalks, Source = used };
        }

        // Mean vertex position along "axis" (0=x, 1=y, 2=z) relative to the bounding box centre,
        // as a fraction of the box size; readable meshes only (0 if there are none).
        // Negative ⇒ the mass of the model, taken as its head, lies toward the negative side.
        private static float HeadSide(Transform root, Bounds b, int axis, out bool readable)
        {
            readable = false;
            double sum = 0; long n = 0;
            Matrix4x4 toRoot = root.worldToLocalMatrix;
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                Mesh m;
                if (!Geo.MeshOf(r, out m) || !m.isReadable) { continue; }
                Matrix4x4 local = toRoot * r.transform.localToWorldMatrix;
                Vector3[] verts = m.vertices;
                // Below 8000 vertices every vertex is used. Above that about 4000 to 8000 are
                // sampled; 10000 vertices, for example, give step 2.
                int step = Mathf.Max(1, verts.Length / 4000);
                for (int i = 0; i < verts.Length; i += step)
                {
                    Vector3 v = local.MultiplyPoint3x4(verts[i]);
                    sum += axis == 1 ? v.y : (axis == 0 ? v.x : v.z);
                    n++;
                }
            }
            // With no readable mesh the result 0 counts as the head at the positive end and never
            // flips an upright model.
            if (n == 0) { return 0f; }
            readable = true;
            float p = (float)(sum / n);
            float center = axis == 1 ? b.center.y : (axis == 0 ? b.center.x : b.center.z);
            float size = axis == 1 ? b.size.y : (axis == 0 ? b.size.x : b.size.z);
            // Example: a mean of 0.3 on an axis with centre 0 and size 2 gives 0.15. The mean
            // follows vertex density, so the denser end counts as the head.
            return (p - center) / Mathf.Max(size, 0.0001f);
        }

        // Leaves only the model's visible mesh: LOD groups go (lower levels hidden), then all
        // behaviours, joints, colliders, rigidbodies and animators, child objects that only
        // carry lights, sounds, particles, trails or lines, inactive child objects, and every
        // renderer that is not an enabled Mesh/SkinnedMeshRenderer or only casts shadows.
        private static void Strip(GameObject inst)
        {
            List<Object> list = new List<Object>();
            foreach (LODGroup lg in inst.GetComponentsInChildren<LODGroup>(true))
            {
                LOD[] lods = lg.GetLODs();
                // Level 0 stays. Renderers of the other levels are disabled here and removed by
                // the last pass, which drops disabled renderers.
                for (int i = 1; i < lods.Length; i++)
                {
                    foreach (Renderer r in lods[i].renderers) { if (r != null) { r.enabled = false; } }
                }
                Object.DestroyImmediate(lg);
            }
            foreach (MonoBehaviour mb in inst.GetComponentsInChildren<MonoBehaviour>(true)) { list.Add(mb); }
            Kill(list); // before joints and bodies: these scripts may depend on them
            // Joints go before rigidbodies because Unity refuses to destroy a Rigidbody that a
            // Joint still requires.
            foreach (Joint j in inst.GetComponentsInChildren<Joint>(true)) { list.Add(j); }
            Kill(list);
            foreach (Collider c in inst.GetComponentsInChildren<Collider>(true)) { list.Add(c); }
            Kill(list);
            foreach (Rigidbody rb in inst.GetComponentsInChildren<Rigidbody>(true)) { list.Add(rb); }
            foreach (Animator an in inst.GetComponentsInChildren<Animator>(true)) { list.Add(an); }
            Kill(list);
            foreach (Transform t in inst.GetComponentsInChildren<Transform>(true))
            {
                // Destroying a child object also destroys its children. They stay in this snapshot
                // array and then compare equal to null.
                if (t == null || t.gameObject == inst) { continue; }
                bool extra = t.GetComponent<Light>() != null || t.GetComponent<AudioSource>() != null
                          || t.GetComponent<ParticleSystem>() != null || t.GetComponent<TrailRenderer>() != null
                          || t.GetComponent<LineRenderer>() != null;
                bool body = t.GetComponent<MeshRenderer>() != null || t.GetComponent<SkinnedMeshRenderer>() != null;
                if (extra && !body) { list.Add(t.gameObject); }
            }
            Kill(list);
            foreach (Transform t in inst.GetComponentsInChildren<Transform>(true))
            {
                if (t == null || t.gameObject == inst) { continue; }
                // This runs after the parents of the "only" part were activated, so that part
                // survives. Everything else the prefab carries inactive goes.
                if (!t.gameObject.activeSelf) { list.Add(t.gameObject); }
            }
            Kill(list);
            foreach (Renderer r in inst.GetComponentsInChildren<Renderer>(true))
            {
                // Renderers disabled above, those of higher LOD levels, are removed here too.
                if ((r is MeshRenderer || r is SkinnedMeshRenderer) && r.enabled && r.shadowCastingMode != UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly) { continue; }
                list.Add(r);
            }
            Kill(list);
        }

        // Destroys at once, so later lookups no longer find these objects; objects already
        // gone are skipped. The list is cleared for reuse.
        private static void Kill(List<Object> list)
        {
            // The Unity null check skips components already gone with a destroyed parent object.
            foreach (Object o in list) { if (o != null) { Object.DestroyImmediate(o); } }
            list.Clear();
        }
    }
}
