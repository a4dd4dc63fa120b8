/*
 * Drives the FlowerVases plugin in the booted game host. Containers whose prefab names match the
 * pot settings get a PotBouquet, which builds a TalretroFlowerBouquet child of stems from the
 * pot's inventory. Facts check the stems, models, meshes, materials and textures that come out,
 * the per-pot settings stored on the ZDO, the pot window's buttons and the prefab dump files.
 * Bouquets refresh on the pots' periodic tick, so after a change a fact runs Tick before looking.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Talretro.FlowerVases;
using Talretro.Host;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Talretro.Tests
{
    /// <summary>
    /// Shares the game collection, so xUnit never runs these facts alongside others that change the
    /// same scene.
    /// </summary>
    [Collection("game")]
    public class FlowerVasesTests : IDisposable
    {
        /// <summary>
        /// Every container made by Spawn is kept here so that Dispose can destroy it.
        /// </summary>
        private readonly List<GameObject> _spawned = new List<GameObject>();
        /// <summary>
        /// The first configured flower is the thistle. Facts tune its entries directly, and Dispose
        /// resets them with the rest of the config.
        /// </summary>
        private static Flower Thistle => Cfg.Flowers[0];

        public void Dispose()
        {
            var cfg = Boot.Plugin<Talretro.FlowerVases.Plugin>().Config;
            // Resets every entry to its default, so settings such as Enabled, RedPots, Preset or
            // DumpNow do not carry into the next fact.
            foreach (var k in cfg.Keys.ToList()) cfg[k].BoxedValue = cfg[k].DefaultValue;
            InventoryGui.instance.Hide();
            foreach (var go in _spawned) UnityEngine.Object.Destroy(go);
            // One fact moves the player 50 m away to hide bouquets, so the player is returned to
            // the origin. The closing Tick lets pots react to the reset settings.
            Boot.LocalPlayer.transform.position = Vector3.zero;
            Tick();
        }

        // Past one 0.25 s tick of every pot.
        private static void Tick() => Engine.Run(0.3f, 0.05f);

        /// <summary>
        /// Items are written straight into the inventory list, bypassing AddItem and its stacking.
        /// Each tuple becomes exactly one item at its given grid slot.
        /// </summary>
        private Container Spawn(string prefab, params (string item, int stack, int x, int y)[] items)
        {
            var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab));
            _spawned.Add(go);
            var c = go.GetComponent<Container>();
            foreach (var (item, stack, x, y) in items)
                c.GetInventory().GetAllItems().Add(new ItemDrop.ItemData { m_dropPrefab = ObjectDB.instance.GetItemPrefab(item), m_stack = stack, m_gridPos = new Vector2i(x, y) });
            return c;
        }

        private static Transform Bouquet(Container c) => c.transform.Find("TalretroFlowerBouquet");
        /// <summary>
        /// Each stem's first child is the flower model named after its kind, so this lists the
        /// kinds in stem order.
        /// </summary>
        private static string[] Kinds(Container c) => Bouquet(c).Cast<Transform>().Select(s => s.GetChild(0).name).ToArray();
        /// <summary>
        /// Passes when the two vectors are within 1e-4 of each other in length. On failure it
        /// reports both values.
        /// </summary>
        private static void Near(Vector3 want, Vector3 got) => Assert.True((want - got).sqrMagnitude < 1e-8f, want + " != " + got);
        /// <summary>
        /// Includes inactive renderers, since template wrappers may sit inactive.
        /// </summary>
        private static Material Mat(Template t) => t.Wrapper.GetComponentInChildren<MeshRenderer>(true).sharedMaterial;

        [Fact]
        public void Loads_patches_three_methods_and_unloads_only_its_own()
        {
            Assert.True(Booted.Logged("FlowerVases 0.0.15 loaded"));
            Assert.Contains("[5 - Plains Flowers]", File.ReadAllText(Boot.Plugin<Talretro.FlowerVases.Plugin>().Config.ConfigFilePath));
            // Lists this plugin's patches as Type.Method, sorted, so the comparison does not
            // depend on patch order.
            List<string> Mine() => Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Talretro.FlowerVases.Plugin.GUID)).Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n).ToList();
            Assert.Equal(new[] { "Container.Awake", "InventoryGui.Hide", "InventoryGui.Show" }, Mine());

            // A dedicated server stays idle: no patches of its own.
            Application.isBatchMode = true;
            var idle = new GameObject("server").AddComponent<Talretro.FlowerVases.Plugin>();
            Application.isBatchMode = false;
            Assert.True(Booted.Logged("FlowerVases 0.0.15: dedicated server, nothing to show here; staying idle."));
            UnityEngine.Object.DestroyImmediate(idle.gameObject);
            Assert.Equal(3, Mine().Count);

            try
            {
                // OnDestroy on the live instance must remove all its patches.
                Engine.Message(Boot.Plugin<Talretro.FlowerVases.Plugin>(), "OnDestroy");
                Assert.Empty(Mine());
            }
            finally { new Harmony(Talretro.FlowerVases.Plugin.GUID).PatchAll(typeof(Talretro.FlowerVases.Plugin).Assembly); }
        }

        [Fact]
        public void Containers_named_as_pots_become_pots()
        {
            // By default piece_pot1 matches and the wood chest does not.
            Assert.NotNull(Spawn("piece_pot1").GetComponent<PotBouquet>());
            Assert.Null(Spawn("piece_chest_wood").GetComponent<PotBouquet>());
            // After the change, piece_pot1 no longer matches. The extra name matches the chest
            // regardless of case, and the blank items in the comma-padded list are ignored.
            Cfg.Prefixes.Value = "PIECE_POT2";
            Cfg.ExtraPrefabs.Value = " , PIECE_chest_wood,";
            Assert.Null(Spawn("piece_pot1").GetComponent<PotBouquet>());
            var chest = Spawn("piece_chest_wood");
            Assert.NotNull(chest.GetComponent<PotBouquet>());
            // A second Awake on the same container must not add a second PotBouquet.
            Engine.Message(chest, "Awake");
            Assert.Single(chest.GetComponents<PotBouquet>());
        }

        [Fact]
        public void A_pot_holding_thistle_shows_a_stem_in_its_mouth()
        {
            // Zero height and scale variation fix the stem at y 0.42 and the model's height at
            // 0.45, so exact values can be checked.
            Cfg.HeightVar.Value = 0f; Cfg.ScaleVar.Value = 0f;
            var pot = Spawn("piece_pot1", ("Thistle", 1, 0, 0));
            Tick();
            var stem = Bouquet(pot).Cast<Transform>().Single();
            Assert.Equal("stem", stem.name);
            Near(new Vector3(0f, 0.42f, 0f), stem.localPosition);
            var model = stem.GetChild(0);
            Assert.Equal(("Thistle", 0.45f), (model.name, model.localScale.y));
            Assert.NotNull(model.GetComponentInChildren<MeshFilter>().sharedMesh);
            // The one thistle fills a single stem in a pot whose one slot allows up to 6.
            Assert.True(Booted.Logged("Bouquet in 'piece_pot1' (1 slot, cap 6): Thistle x1 -> 1 stems; pot size 0.40 x 0.50 x 0.40 m"));

            // Out of range it is hidden; switched off it is gone.
            Boot.LocalPlayer.transform.position = new Vector3(50f, 0f, 0f);
            Tick();
            Assert.False(Bouquet(pot).gameObject.activeSelf);
            Boot.LocalPlayer.transform.position = Vector3.zero;
            Tick();
            Assert.True(Bouquet(pot).gameObject.activeSelf);
            // With the plugin disabled, the bouquet is removed entirely.
            Cfg.Enabled.Value = false;
            Tick();
            Assert.Null(Bouquet(pot));
        }

        [Fact]
        public void Kinds_share_the_stems_and_interleave()
        {
            // Eight thistles and three flax in a two-slot pot with a cap of 10 become 2 thistle
            // stems and 1 flax stem.
            var pot = Spawn("piece_pot2_red", ("Thistle", 8, 0, 0), ("Flax", 3, 1, 0));
            Tick();
            // The default mix interleaves kinds as T F T. After SetMix to "Grouped by kind", the
            // same stems come out as T T F.
            Assert.Equal(new[] { "Thistle", "Flax", "Thistle" }, Kinds(pot));
            Assert.True(Booted.Logged("Bouquet in 'piece_pot2_red' (2 slots, cap 10): Thistle x8 -> 2 stems, Flax x3 -> 1 stems"));
            PotSettings.SetMix(pot, "Grouped by kind");
            Tick();
            Assert.Equal(new[] { "Thistle", "Thistle", "Flax" }, Kinds(pot));
            // With RedPots off, this red pot loses its bouquet.
            Cfg.RedPots.Value = false;
            Tick();
            Assert.Null(Bouquet(pot));
        }

        [Fact]
        public void Stems_below_the_rim_are_squeezed_into_the_mouth()
        {
            // An 80-degree lean tilts stems far out, so parts below the rim at y 0.5 would
            // otherwise leave the mouth.
            Cfg.Lean.Value = 80f;
            var pot = Spawn("piece_pot1", ("Thistle", 40, 0, 0));
            Tick();
            var pts = Bouquet(pot).GetComponentsInChildren<MeshFilter>().SelectMany(mf => mf.sharedMesh.vertices.Select(v => pot.transform.InverseTransformPoint(mf.transform.TransformPoint(v)))).ToList();
            // Forty thistles fill the cap of 6 stems, giving 6 * 8 transformed points in pot
            // space.
            Assert.Equal(6 * 8, pts.Count);
            // Every point below the rim lies within 0.08 of the axis. Some point above the rim
            // still reaches past 0.1, so only the part inside the pot is pulled in.
            Assert.All(pts.Where(p => p.y < 0.5f), p => Assert.True(new Vector2(p.x, p.z).magnitude <= 0.08f + 1e-4f));
            Assert.Contains(pts, p => p.y > 0.5f && new Vector2(p.x, p.z).magnitude > 0.1f);
        }

        [Fact]
        public void Stalk_length_and_clip_reshape_a_copy_of_the_mesh()
        {
            var stem = new GameObject("stem");
            var model = new GameObject("model");
            model.transform.SetParent(stem.transform, false);
            var src = new Mesh();
            // Four source vertices: two on the axis at y 0.2 and 0.4, and two off the axis at x
            // 0.2.
            src.SetVertices(new List<Vector3> { new Vector3(0, 0.2f, 0), new Vector3(0, 0.4f, 0), new Vector3(0.2f, 0.3f, 0), new Vector3(0.2f, 0.6f, 0) });
            model.AddComponent<MeshFilter>().sharedMesh = src;
            var made = new List<Mesh>();
            // With the clip flag off and 60, the two axis vertices come out at y 0.12 and 0.3.
            StemMesh.Apply(model, stem.transform, stem.transform, new Bounds(new Vector3(0, 0.25f, 0), new Vector3(0.4f, 0.5f, 0.4f)), 0.08f, false, 60f, 50f, 0.5f, made);
            Assert.Equal(new[] { 0.12f, 0.3f }, made[0].vertices.Take(2).Select(v => (float)Math.Round(v.y, 4)));
            // Puts the untouched source back, so the second call starts from the same mesh.
            model.GetComponent<MeshFilter>().sharedMesh = src;
            // With the clip flag on and 100, the vertex at y 0.3 is pulled in to x 0.08, while the
            // one at y 0.6 keeps x 0.2.
            StemMesh.Apply(model, stem.transform, stem.transform, new Bounds(new Vector3(0, 0.25f, 0), new Vector3(0.4f, 0.5f, 0.4f)), 0.08f, true, 100f, 50f, 0.5f, made);
            Near(new Vector3(0.08f, 0.3f, 0), made[1].vertices[2]);
            Near(new Vector3(0.2f, 0.6f, 0), made[1].vertices[3]);
            // The source mesh still has y 0.2 and the filter now holds the newest copy from made.
            // Apply reshapes a copy and leaves the shared mesh unchanged.
            Assert.Equal(0.2f, src.vertices[0].y);
            Assert.Same(made[1], model.GetComponent<MeshFilter>().sharedMesh);
            UnityEngine.Object.Destroy(stem);
        }

        [Fact]
        public void Shares_fill_the_cap_by_stack_and_order_the_stems()
        {
            // The cap is shared by stack size: stacks 10 and 2 under a cap of 5 get 4 and 1. The
            // flags change the split, giving 5 and 1 for 9 and 3 under 6, and 3 and 2 for 10 and 2
            // with both off.
            Assert.Equal(new[] { 4, 1 }, Alloc.Allocate(new[] { 10, 2 }, 5, true, true));
            Assert.Equal(new[] { 5, 1 }, Alloc.Allocate(new[] { 9, 3 }, 6, false, true));
            Assert.Equal(new[] { 3, 2 }, Alloc.Allocate(new[] { 10, 2 }, 5, false, false));
            // With more kinds than the cap allows, the last kind gets none. A negative stack
            // counts as zero, and a cap of 0 gives nothing.
            Assert.Equal(new[] { 1, 1, 0 }, Alloc.Allocate(new[] { 3, 1, 1 }, 2, true, true));
            Assert.Equal(new[] { 0, 4 }, Alloc.Allocate(new[] { -3, 4 }, 10, true, true));
            Assert.Equal(new[] { 0, 0, 0 }, Alloc.Allocate(new[] { 6, 6, 6 }, 0, true, true));
            // Kinds that ask for nothing do not count against the cap.
            Assert.Equal(new[] { 2, 0, 0 }, Alloc.Allocate(new[] { 5, 0, 0 }, 2, true, true));
            // Order expands counts 2 and 1 into one kind index per stem: interleaved 0 1 0, or
            // grouped 0 0 1. The counts array is left unchanged.
            var counts = new[] { 2, 1 };
            Assert.Equal(new[] { 0, 1, 0 }, Alloc.Order(counts, true));
            Assert.Equal(new[] { 0, 0, 1 }, Alloc.Order(counts, false));
            Assert.Equal(new[] { 2, 1 }, counts);
        }

        [Fact]
        public void A_lying_item_becomes_an_upright_unit_high_template()
        {
            // NaN and a null option ask for the flower's default model.
            var t = Models.Get(Thistle, null, float.NaN);
            Assert.Equal("tpl_Thistle", t.Wrapper.name);
            Assert.Equal("FlowerVases_templates", t.Wrapper.transform.parent.name);
            var model = t.Wrapper.transform.Find("model");
            // The item lies along X. Its template turns the model 90 degrees about Z so the long
            // side points up, scales it to height 1 and sets its base at y 0.
            Assert.Equal(Quaternion.Euler(0, 0, 90), model.localRotation);
            Assert.True(Geo.BoundsOf(t.Wrapper.transform, null, out var b));
            Assert.Equal((1f, 0f), ((float)Math.Round(b.size.y, 4), (float)Math.Round(b.min.y, 4)));
            // A second Get with the same arguments returns the same cached template.
            Assert.Same(t, Models.Get(Thistle, null, float.NaN));
            Assert.True(Booted.Logged("Flower model 'Thistle': size 1 x 0.2 x 0.2 (long side X turned up; mesh readable: True, head side 0."));

            // Keeping 40% gives a new template built on the cut copy of the mesh.
            Thistle.Keep.Value = 40f;
            var cut = Models.Get(Thistle, null, float.NaN);
            Assert.Equal("item_cut", cut.Wrapper.GetComponentInChildren<MeshFilter>(true).sharedMesh.name);
            Assert.True(Booted.Logged("turned up; cut to 40%"));
        }

        [Fact]
        public void Model_names_that_resolve_to_nothing_give_no_template_and_a_warning()
        {
            // With the custom choice and only unknown names, including a blank entry, Get returns
            // null and warns with the raw list.
            Thistle.Choice.Value = Flower.CustomChoice;
            Thistle.Models.Value = "NoSuchPrefab, ,Nor_This";
            Assert.Null(Models.Get(Thistle, null, float.NaN));
            Assert.True(Booted.Logged("Flower model: none of the prefabs 'NoSuchPrefab, ,Nor_This' exist (yet). Check the ModelPrefabs setting."));
            // A named model still resolves through its option; the clutter by its own name.
            Assert.Equal("tpl_Pickable_Thistle", Models.Get(Thistle, "Plant model", float.NaN).Wrapper.name);
            // A custom name for flower 7 is matched against clutter regardless of case, and the
            // template keeps the name as typed.
            Cfg.Flowers[7].Models.Value = "HEATHFLOWERS";
            Cfg.Flowers[7].Choice.Value = Flower.CustomChoice;
            Assert.Equal("tpl_HEATHFLOWERS", Models.Get(Cfg.Flowers[7], null, float.NaN).Wrapper.name);
        }

        [Fact]
        public void Material_tuning_scales_sway_and_turns_push_and_fade_off_on_copies()
        {
            // Sway 50 halves _WindStrength from 0.8 to 0.4 and leaves _WindSpeed alone. NearFade
            // off zeroes _PushPower and _CamCull.
            Thistle.Sway.Value = 50f; Thistle.NearFade.Value = false;
            var mat = Mat(Models.Get(Thistle, null, float.NaN));
            Assert.Equal((0.4f, 2f, 0f, 0f), (mat.GetFloat("_WindStrength"), mat.GetFloat("_WindSpeed"), mat.GetFloat("_PushPower"), mat.GetFloat("_CamCull")));
            // The item prefab's own material still reads 0.8, so tuning is applied to a material
            // copy.
            Assert.Equal(0.8f, ObjectDB.instance.GetItemPrefab("Thistle").GetComponent<MeshRenderer>().sharedMaterial.GetFloat("_WindStrength"));
            Assert.True(Booted.Logged("Material tuning 'Thistle' material 'flowers (Instance)' shader 'Custom/Vegetation': changed [_WindStrength=0.8->0.4 _PushPower=1->0 _CamCull=1->0]"));
            Assert.True(Booted.Logged("Shader 'Custom/Vegetation' properties: _MainTex _WindStrength(f) _WindSpeed(f) _PushPower(f) _CamCull(f)"));
        }

        [Fact]
        public void Motion_names_are_scaled_except_speeds_and_deadzones()
        {
            // A factor of 0 drives a motion value to 0.
            Assert.Equal(0f, Sway.Scaled("_WindStrength", 0.8f, 0f));
            // Flutter names count as motion, while deadzone names are excluded in the same way as
            // speeds.
            Assert.True(Sway.IsMotion("_LeafFlutter"));
            Assert.False(Sway.IsMotion("_WindDeadzone"));
        }

        [Fact]
        public void Bloom_size_scales_the_non_green_triangles()
        {
            // Bloom 150 gives an item_bloom mesh of 18 vertices, one per corner of its 6
            // triangles.
            Thistle.Bloom.Value = 150f;
            var mesh = Models.Get(Thistle, null, float.NaN).Wrapper.GetComponentInChildren<MeshFilter>(true).sharedMesh;
            var src = ObjectDB.instance.GetItemPrefab("Thistle").GetComponent<MeshFilter>().sharedMesh;
            Assert.Equal(("item_bloom", 18), (mesh.name, mesh.vertexCount));
            // Gives the offset of triangle corner i from its own triangle's centroid, so growth
            // about each triangle's centre can be compared.
            Vector3 Spread(Vector3[] v, int[] t, int i) => v[t[i]] - (v[t[i / 3 * 3]] + v[t[i / 3 * 3 + 1]] + v[t[i / 3 * 3 + 2]]) / 3f;
            int[] st = src.GetTriangles(0), mt = mesh.GetTriangles(0);
            // The first triangle keeps its spread unchanged, while the third (index 6) grows 1.5
            // times, so bloom triangles scale about their own centres.
            Near(Spread(src.vertices, st, 0), Spread(mesh.vertices, mt, 0));
            Near(Spread(src.vertices, st, 6) * 1.5f, Spread(mesh.vertices, mt, 6));
            Assert.True(Booted.Logged("Bloom size 'Thistle': 4 of 6 triangles counted as blooms, scaled to 150%"));
        }

        [Fact]
        public void A_slot_colour_recolours_the_bloom_texels_of_a_texture_copy()
        {
            var pot = Spawn("piece_pot1", ("Thistle", 1, 0, 0));
            // A hue of 220 on slot (0,0) makes the bouquet's material use a texture copy named
            // after the hue.
            PotSettings.SetSlot(pot, 0, 0, new PotSettings.Slot { Hue = 220f });
            Tick();
            var mat = Bouquet(pot).GetComponentInChildren<MeshRenderer>().sharedMaterial;
            var tex = (Texture2D)mat.mainTexture;
            Assert.Equal("flowers_d_hue220", tex.name);
            var px = tex.GetPixels32();
            // Of the 2x1 texture, only texel 0 counts as bloom and takes the new colour; texel 1
            // keeps its own. The item prefab still shows flowers_d.
            Assert.Equal((40, 93, 200, 255, 60, 120, 50), (px[0].r, px[0].g, px[0].b, px[0].a, px[1].r, px[1].g, px[1].b));
            Assert.Equal("flowers_d", ObjectDB.instance.GetItemPrefab("Thistle").GetComponent<MeshRenderer>().sharedMaterial.mainTexture.name);
            Assert.True(Booted.Logged("Recolor 'Thistle': texture 'flowers_d' 2x1, 1 texels set to hue 220"));
            Assert.True(Booted.Logged("Thistle hue 220 x1 -> 1 stems"));
        }

        [Fact]
        public void Ground_cover_splits_into_one_stalk_per_bloom_even_after_a_green_recolour()
        {
            var heath = Cfg.Flowers[7];
            heath.Split.Value = true;
            // The split is run with no hue (-1) and again with a green hue of 120.
            foreach (var hue in new[] { -1f, 120f })
            {
                heath.Hue.Value = hue;
                var t = Models.Get(heath, null, float.NaN);
                // Both runs give two stalk variants of unit height, and Pick(3) returns the
                // second. A green recolour does not hide the blooms the split relies on.
                Assert.Equal(new[] { "tpl_instanced_heathflowers_stalk0", "tpl_instanced_heathflowers_stalk1" }, t.Variants.Select(v => v.name));
                Assert.Same(t.Variants[1], t.Pick(3));
                Assert.True(Geo.BoundsOf(t.Variants[0].transform, null, out var b) && Math.Abs(b.size.y - 1f) < 1e-4f);
            }
            Assert.True(Booted.Logged("Split 'instanced_heathflowers': 2 connected parts (triangles per part, * = has a bloom): 6* 6*; 2 stalks used."));
        }

        [Fact]
        public void A_look_preset_writes_the_sliders_and_custom_leaves_them()
        {
            int v = Cfg.Version;
            // Choosing the "Neat bunch" look writes its values into the slider entries and raises
            // Cfg.Version.
            Cfg.Preset.Value = "Neat bunch";
            Assert.Equal(new[] { 4, 7, 10, 4 }, new[] { Cfg.MaxSmall.Value, Cfg.MaxMedium.Value, Cfg.MaxLarge.Value, Cfg.ItemsPerStem.Value });
            Assert.Equal(new[] { 55f, 8f, 3f, 0.42f, 8f, 5f }, new[] { Cfg.Spread.Value, Cfg.Lean.Value, Cfg.RandomTilt.Value, Cfg.BaseHeight.Value, Cfg.HeightVar.Value, Cfg.ScaleVar.Value });
            Assert.True(Cfg.Version > v);
            // Switching to Custom keeps whatever the sliders hold, here 99.
            Cfg.Spread.Value = 99f;
            Cfg.Preset.Value = Cfg.Custom;
            Assert.Equal(99f, Cfg.Spread.Value);
            // LookFor returns a named look's own values, and falls back to the sliders for an
            // empty name.
            Assert.Equal(0.9f, Cfg.LookFor("Tall spray").Height);
            Assert.Equal(99f, Cfg.LookFor("").Spread);
        }

        [Fact]
        public void Pot_settings_live_on_the_zdo_and_claim_it_first()
        {
            var pot = Spawn("piece_pot1", ("Thistle", 1, 1, 0));
            var zdo = pot.GetComponent<ZNetView>().GetZDO();
            int sig = PotSettings.Signature(pot, pot.GetInventory());
            // Another owner holds the ZDO before the write.
            zdo.m_owner = 2;
            // SetSlot stores model|hue|cm|size with the hue rounded to 220, and takes ownership
            // for this session. The signature changes with it.
            PotSettings.SetSlot(pot, 1, 0, new PotSettings.Slot { Model = "X", Hue = 220.4f, Sz = -1 });
            Assert.Equal(("X|220||-1", ZNetView.m_sessionID), (zdo.GetString("talretro_fv_s_1_0", null), zdo.m_owner));
            Assert.NotEqual(sig, PotSettings.Signature(pot, pot.GetInventory()));
            // A stored "||2|5" reads as no model, a NaN hue, Cm 2 and Sz 2.
            zdo.Set("talretro_fv_s_0_0", "||2|5");
            var s = PotSettings.GetSlot(pot, 0, 0);
            Assert.Equal(((string)null, true, 2, 2), (s.Model, float.IsNaN(s.Hue), s.Cm, s.Sz));
            // An unknown pattern name reads back as Even.
            zdo.Set("talretro_fv_pattern", "Zigzag");
            Assert.Equal("Even", PotSettings.GetPattern(pot));
            // A slot whose only value is a NaN hue is stored as an empty string.
            PotSettings.SetSlot(pot, 1, 0, new PotSettings.Slot { Hue = float.NaN });
            Assert.Equal("", zdo.GetString("talretro_fv_s_1_0", null));
        }

        [Fact]
        public void The_pot_window_shows_options_that_write_the_slot()
        {
            var pot = Spawn("piece_pot1", ("Thistle", 1, 0, 0));
            var gui = InventoryGui.instance;
            // Showing the pot opens TalretroFlowerPanel inside the container area, with one row of
            // controls for its single slot.
            gui.Show(pot, 1);
            var panel = gui.m_container.Find("TalretroFlowerPanel");
            Assert.True(panel.gameObject.activeInHierarchy);
            Button B(string n) => panel.Find(n).GetComponent<Button>();
            string Text(string n) => panel.Find(n).GetComponentInChildren<TMP_Text>(true).text;
            Assert.Equal(new[] { "Look: Default", "Colour: Default", "+", "-", "Item model" }, new[] { "FV_Look", "FV_Colour0", "FV_Plus0", "FV_Minus0", "FV_Model0" }.Select(Text));
            // The mix box is hidden in this one-slot pot, and so is the Plus button's icon.
            Assert.False(panel.Find("FV_Mix").gameObject.activeSelf);
            Assert.False(panel.Find("FV_Plus0/Icon").gameObject.activeSelf);
            // The lone Look box is centred over the grid, halfway between the size and colour buttons' slot edges.
            float X(string n) => ((RectTransform)panel.Find(n)).anchoredPosition.x;
            Assert.Equal((X("FV_Plus0") + 32f + X("FV_Colour0") - 66f) / 2f, X("FV_Look") + 75f, 3);

            var zdo = pot.GetComponent<ZNetView>().GetZDO();
            // Plus writes size 1 into slot (0,0), and Up then writes Cm 2 beside it.
            B("FV_Plus0").onClick.Invoke();
            Assert.Equal("|||1", zdo.GetString("talretro_fv_s_0_0", null));
            B("FV_Up0").onClick.Invoke();
            Assert.Equal("||2|1", zdo.GetString("talretro_fv_s_0_0", null));
            // Colour opens a popup whose first item is marked as the current Default. Item 6 sets
            // hue 220.
            B("FV_Colour0").onClick.Invoke();
            Assert.Equal("> Default", panel.Find("FV_Popup/FV_Item0").GetComponentInChildren<TMP_Text>(true).text);
            panel.Find("FV_Popup/FV_Item6").GetComponent<Button>().onClick.Invoke();
            Assert.Equal("|220|2|1", zdo.GetString("talretro_fv_s_0_0", null));
            // After a frame, the colour label reads Blue and the popup is gone.
            Engine.Frame();
            Assert.Equal("Colour: Blue", Text("FV_Colour0"));
            Assert.Null(panel.Find("FV_Popup"));

            // Hiding the window deactivates the panel, and opening a plain chest leaves it hidden.
            gui.Hide();
            Assert.False(panel.gameObject.activeSelf);
            gui.Show(Spawn("piece_chest_wood"), 1);
            Assert.False(panel.gameObject.activeSelf);
        }

        [Fact]
        public void An_empty_pot_shows_a_preview_until_it_holds_something()
        {
            // An empty pot with Preview on shows 6 stems from three sample kinds of 12 each.
            Cfg.Preview.Value = true;
            var pot = Spawn("piece_pot1");
            Tick();
            Assert.Equal(6, Bouquet(pot).childCount);
            Assert.True(Booted.Logged("(1 slot, cap 6): Plains Flowers x12 -> 2 stems, Thistle x12 -> 2 stems, Flax x12 -> 2 stems"));
            // A single real Flax item replaces the whole preview with flax only.
            pot.GetInventory().GetAllItems().Add(new ItemDrop.ItemData { m_dropPrefab = ObjectDB.instance.GetItemPrefab("Flax"), m_stack = 1 });
            Tick();
            Assert.Equal(new[] { "Flax" }, Kinds(pot));
        }

        [Fact]
        public void The_prefab_list_is_written_to_the_bepinex_folder_and_switches_off()
        {
            int mark = Booted.Mark();
            // Setting DumpNow writes the files and switches the entry straight back to false.
            Cfg.DumpNow.Value = true;
            Assert.False(Cfg.DumpNow.Value);
            string Read(string f) => File.ReadAllText(Path.Combine(BepInEx.Paths.BepInExRootPath, f));
            // The full list holds the distinct names of scene prefabs and items, sorted regardless
            // of case.
            var names = ZNetScene.instance.m_prefabs.Concat(ObjectDB.instance.m_items).Select(p => p.name).Distinct().OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToArray();
            Assert.Equal(names, File.ReadAllLines(Path.Combine(BepInEx.Paths.BepInExRootPath, "FlowerVases-all-prefab-names.txt")));
            // Computed the way the header expects: a name matches when it contains any
            // comma-separated part of DumpFilter, regardless of case.
            int matched = names.Count(n => Cfg.DumpFilter.Value.Split(',').Any(f => n.Contains(f, StringComparison.OrdinalIgnoreCase)));
            var prefabs = Read("FlowerVases-prefabs.txt");
            Assert.StartsWith("FlowerVases prefab list: " + matched + " prefabs match [" + Cfg.DumpFilter.Value + "] of " + names.Length + " in total", prefabs);
            // Carriage returns are stripped, so the multi-line entry matches whatever line endings
            // were written.
            Assert.Contains("== Thistle  (root scale (1, 1, 1))\n   [MeshFilter]\n   [MeshRenderer]\n   [ItemDrop] item $item_thistle", prefabs.Replace("\r", ""));
            Assert.Contains("== sapling_flax", prefabs);
            // Children are listed with their active state and renderer details: mesh name, vertex
            // count, size and material/shader.
            Assert.Contains("   - healthy_grown  (INACTIVE)  <MeshRenderer mesh=plant2 v16 (0.5, 1, 0.2) mats=flowers/Custom/Vegetation>", prefabs);
            Assert.Contains("## m_name=heathflowers biome=Plains enabled=True instanced=True scale=0.8-1.2", Read("FlowerVases-clutter.txt"));
            Assert.Contains(Booted.Since(mark), l => l.Contains("Prefab list written: " + matched + " matching prefabs, " + names.Length + " names in total (BepInEx folder)."));
        }
    }
}
