// The game's set-up for 002_TalretroFlowerVases: pots, the flower items, plants and ground cover that the flower kinds name (plain placeholder meshes and textures, the game's art being missing), and the inventory window.
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace Talretro.Host
{
    public static partial class Boot
    {
        static partial void SetUp002()
        {
            // The host is a game client with a local player, not a dedicated server.
            Application.isBatchMode = false;
            var scene = Scene;
            var db = Items;
            var clutter = new GameObject("_ClutterSystem").AddComponent<ClutterSystem>();
            // Prefabs are assets: they sit under an inactive holder, so none of them wakes.
            var assets = new GameObject("_prefabs").transform;
            assets.gameObject.SetActive(false);

            var shader = Shader.Find("Custom/Vegetation").AddProperty("_MainTex", ShaderPropertyType.Texture)
                .AddProperty("_WindStrength", ShaderPropertyType.Range).AddProperty("_WindSpeed", ShaderPropertyType.Float)
                .AddProperty("_PushPower", ShaderPropertyType.Float).AddProperty("_CamCull", ShaderPropertyType.Float);
            // Texel 0 is a yellow bloom, texel 1 a green leaf.
            var tex = new Texture2D(2, 1, TextureFormat.RGBA32, false) { name = "flowers_d" };
            tex.SetPixels32(new[] { new Color32(200, 180, 40, 255), new Color32(60, 120, 50, 255) });
            var mat = new Material(shader) { name = "flowers" };
            mat.mainTexture = tex;
            mat.SetFloat("_WindStrength", 0.8f); mat.SetFloat("_WindSpeed", 2f); mat.SetFloat("_PushPower", 1f); mat.SetFloat("_CamCull", 1f);

            // Items lie on the ground, long side along x.
            foreach (var n in new[] { "Thistle", "Flax", "Dandelion", "Onion", "Carrot", "Turnip", "Fiddleheadfern", "FragrantBundle" })
            {
                var go = Model(assets, n, Plant(1, true), mat);
                var drop = go.AddComponent<ItemDrop>();
                drop.m_itemData.m_shared.m_name = "$item_" + n.ToLowerInvariant();
                drop.m_itemData.m_dropPrefab = go;
                db.m_items.Add(go);
                scene.m_prefabs.Add(go);
            }
            // Plants stand upright; those with growth stages keep them as children, the grown one switched off.
            foreach (var n in new[] { "Pickable_Thistle", "Pickable_Flax", "Pickable_Flax_Wild", "FernFiddleHeadAshlands", "Pickable_Fiddlehead", "Pickable_SeedCarrot", "Pickable_SeedTurnip" })
                scene.m_prefabs.Add(Model(assets, n, Plant(1, false), mat));
            foreach (var n in new[] { "sapling_flax", "sapling_seedonion", "sapling_seedcarrot", "sapling_seedturnip", "Pickable_SeedOnion" })
            {
                var go = new GameObject(n);
                go.transform.SetParent(assets, false);
                Model(go.transform, "healthy", Plant(1, false), mat);
                Model(go.transform, "healthy_grown", Plant(2, false), mat).SetActive(false);
                scene.m_prefabs.Add(go);
            }
            foreach (var go in scene.m_prefabs)
                if (go.name.StartsWith("Pickable_")) go.AddComponent<Pickable>().m_itemPrefab = db.GetItemPrefab(go.name.Substring(9).Replace("Seed", ""));

            // Ground cover is drawn instanced: a mesh and a material, no renderer of its own.
            var heath = new GameObject("instanced_heathflowers");
            heath.transform.SetParent(assets, false);
            var ir = heath.AddComponent<InstanceRenderer>();
            ir.m_mesh = Plant(2, false); ir.m_material = mat; ir.m_scale = new Vector3(0.5f, 0.5f, 0.5f);
            clutter.m_clutter.Add(new ClutterSystem.Clutter { m_name = "heathflowers", m_biome = Heightmap.Biome.Plains, m_instanced = true, m_prefab = heath, m_scaleMin = 0.8f, m_scaleMax = 1.2f });

            // Pots (1 and 2 slots) and a chest: a container with its network view and a body mesh 0.4 x 0.5 x 0.4 m.
            foreach (var (n, w, h) in new[] { ("piece_pot1", 1, 1), ("piece_pot2_red", 2, 1), ("piece_chest_wood", 5, 2) })
            {
                var go = new GameObject(n);
                go.transform.SetParent(assets, false);
                go.AddComponent<ZNetView>();
                var c = go.AddComponent<Container>();
                c.m_width = w; c.m_height = h;
                Model(go.transform, "body", Box(new Vector3(0.4f, 0.5f, 0.4f)), new Material(Shader.Find("Custom/Piece")) { name = "clay" });
                scene.m_prefabs.Add(go);
            }

            // The inventory window, closed: the container panel with its grid and the take-all button (a label and an icon).
            var canvas = new GameObject("InventoryGui", typeof(RectTransform));
            ((RectTransform)canvas.transform).sizeDelta = new Vector2(1920f, 1080f);
            var panel = Rect("Container", canvas.transform, new Vector2(600f, 400f), new Vector2(0f, -200f));
            panel.gameObject.SetActive(false);
            var grid = Rect("ContainerGrid", panel, new Vector2(560f, 300f), new Vector2(-280f, 160f)).gameObject.AddComponent<InventoryGrid>();
            var take = Rect("TakeAll", panel, new Vector2(160f, 30f), new Vector2(200f, -180f)).gameObject;
            take.AddComponent<Image>();
            take.AddComponent<Button>().colors = new ColorBlock { normalColor = Color.white, pressedColor = Color.gray };
            Rect("Text", take.transform, new Vector2(160f, 30f), Vector2.zero).gameObject.AddComponent<TextMeshProUGUI>().text = "Take all";
            Rect("Icon", take.transform, new Vector2(20f, 20f), Vector2.zero).gameObject.AddComponent<Image>();
            var gui = canvas.AddComponent<InventoryGui>();
            gui.m_container = panel;
            gui.m_takeAllButton = take.GetComponent<Button>();
            Traverse.Create(gui).Field("m_containerGrid").SetValue(grid);
        }

        static GameObject Model(Transform parent, string name, Mesh mesh, Material mat)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return go;
        }

        static RectTransform Rect(string name, Transform parent, Vector2 size, Vector2 pos)
        {
            var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rt.SetParent(parent, false);
            rt.sizeDelta = size;
            rt.anchoredPosition = pos;
            return rt;
        }

        /// <summary>
        /// A placeholder plant of n flowers side by side, each one connected piece one unit tall: a green stalk
        /// (2 triangles) and a yellow head (4 triangles, most of the vertices). Lying, the stalk runs along x.
        /// </summary>
        static Mesh Plant(int n, bool lying)
        {
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var tris = new List<int>();
            for (int f = 0; f < n; f++)
            {
                float o = f * 0.3f, w = 0.02f, r = 0.1f;
                var pts = new[] { new Vector3(-w, 0, 0), new Vector3(w, 0, 0), new Vector3(-w, 0.7f, 0), new Vector3(w, 0.7f, 0),
                                  new Vector3(-r, 1, 0), new Vector3(r, 1, 0), new Vector3(0, 1, -r), new Vector3(0, 1, r) };
                float[] us = { 0.9f, 0.9f, 0.4f, 0.4f, 0.1f, 0.1f, 0.1f, 0.1f };
                int b = v.Count;
                for (int i = 0; i < pts.Length; i++)
                {
                    var p = pts[i] + new Vector3(o, 0, 0);
                    v.Add(lying ? new Vector3(p.y, p.z, p.x) : p);
                    uv.Add(new Vector2(us[i], 0.5f));
                }
                foreach (var i in new[] { 0, 2, 1, 1, 2, 3, 2, 4, 5, 2, 5, 3, 2, 6, 7, 3, 7, 6 }) tris.Add(b + i);
            }
            var m = new Mesh { name = lying ? "item" : "plant" + n };
            m.SetVertices(v); m.SetUVs(0, uv); m.SetTriangles(tris, 0);
            return m;
        }

        static Mesh Box(Vector3 size)
        {
            var v = new List<Vector3>();
            for (int i = 0; i < 8; i++) v.Add(new Vector3(((i & 1) - 0.5f) * size.x, (i >> 1 & 1) * size.y, ((i >> 2 & 1) - 0.5f) * size.z));
            var m = new Mesh { name = "pot" };
            m.SetVertices(v);
            m.SetTriangles(new List<int> { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 }, 0);
            return m;
        }
    }
}
