/*
 * Runs the vine-wrapping plug-in inside the booted game host. Facts build pieces as box colliders
 * on the piece layer and instantiate the game's vine prefab beside them. They then call
 * Vine.CheckGrow and read its count, Vine.s_allVines, the new cell's transform and ZDO values, the
 * Stats counters and the log. The constructor sets up a repeatable scene and marks the log, so
 * Said only sees lines from the current fact, and Dispose clears vines, pieces, config, random
 * source and hover target. The later facts call GrowthPolicy, WrapPolicy and Caps directly with
 * fixed numbers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using Talretro.Host;
using Talretro.VineWrap;
using UnityEngine;
using Xunit;
using VPlugin = Talretro.VineWrap.Plugin;
using Look = Talretro.VineWrap.Character;

namespace Talretro.Tests
{
    [Collection("game")]
    public class VineWrapTests : IDisposable
    {
        /// <summary>
        /// These are the grow offsets the facts pass to CheckGrow: forward along +z, and down along
        /// −y for drapes and hangs.
        /// </summary>
        private static readonly Vector3 Fwd = new Vector3(0, 0, 1), Down = new Vector3(0, -1, 0);
        private readonly int _mark;

        public VineWrapTests()
        {
            // The invariant culture makes logged decimals use a dot, so text such as "1.00"
            // matches.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            // The deterministic wrap setting: no look jitter, no random gate on the wrap itself.
            Cfg.CharacterPick.Value = Look.Custom;
            Cfg.Variety.Value = 0; Cfg.Runs.Value = 0; Cfg.Patchiness.Value = 0;
            Cfg.Growth.Value = GrowthMode.Classic;
            Cfg.StatsMinutes.Value = 0;
            // Probes recorded by earlier facts are forgotten before this fact starts.
            Probe.Recent.Clear();
            // Log and Said only see lines written after this mark.
            _mark = Booted.Mark();
        }

        public void Dispose()
        {
            // ToList copies the list first, because destroying a vine may change s_allVines while
            // the loop runs.
            foreach (var v in Vine.s_allVines.ToList()) UnityEngine.Object.DestroyImmediate(v.gameObject);
            foreach (var p in UnityEngine.Object.FindObjectsOfType<Piece>()) UnityEngine.Object.DestroyImmediate(p.gameObject);
            var cfg = Boot.Plugin<VPlugin>().Config;
            foreach (var k in cfg.Keys.ToList()) cfg[k].BoxedValue = cfg[k].DefaultValue;
            // This drops any fixed random value a fact has set.
            UnityEngine.Random.ValueSource = null;
            Boot.LocalPlayer.m_hovering = null;
        }

        private static Piece PieceAt(string name, Vector3 size, Vector3 centre)
        {
            var g = new GameObject(name) { layer = LayerMask.NameToLayer("piece") };
            g.transform.position = centre;
            g.AddComponent<BoxCollider>().size = size;
            return g.AddComponent<Piece>();
        }

        /// <summary>
        /// Instantiating the game's prefab runs its Awake, which the plug-in patches, so every cell
        /// starts the way it would in the game.
        /// </summary>
        private static Vine VineAt(Vector3 pos, Quaternion rot)
            => UnityEngine.Object.Instantiate(Boot.VinePrefab, pos, rot).GetComponent<Vine>();

        // The reference scene: a vine 0.05 m off a 0.3 m beam, facing it.
        private static Vine Beam(float z)
        {
            PieceAt("woodbeam", new Vector3(0.3f, 4, 0.3f), new Vector3(0, 2, z));
            return VineAt(new Vector3(-0.2f, 1, z), Quaternion.identity);
        }

        // A vine on a wall 4 m long, where the game itself grows along the wall.
        private static Vine Wall(float z)
        {
            // The wall is 4 m long along z, so growing forward stays on the wall and needs no
            // wrap.
            PieceAt("woodwall", new Vector3(0.3f, 4, 4), new Vector3(0, 2, z));
            return VineAt(new Vector3(-0.2f, 1, z), Quaternion.identity);
        }

        /// <summary>
        /// This returns what CheckGrow returns. The facts expect 1 when a cell is grown and 0 when
        /// the grow is skipped or waits.
        /// </summary>
        private static int Grow(Vine v, Vector3 offset) => v.CheckGrow(offset, 0, offset, 0f, false);
        private static ZDO Zdo(Vine v) => v.m_nview.GetZDO();
        /// <summary>
        /// The most recently created vine, which is the cell a grow has just made.
        /// </summary>
        private static Vine Newest => Vine.s_allVines[Vine.s_allVines.Count - 1];
        private string[] Log => Booted.Since(_mark);
        private bool Said(string text) => Log.Any(l => l.Contains(text));
        /// <summary>
        /// The names of the methods patched under the plug-in's GUID, sorted so that a plain list
        /// comparison works.
        /// </summary>
        private static List<string> Mine() => Harmony.GetAllPatchedMethods()
            .Where(m => Harmony.GetPatchInfo(m).Owners.Contains(VPlugin.GUID)).Select(m => m.Name).OrderBy(n => n).ToList();

        // ------------------------------------------------------------------ jobs

        [Fact]
        public void Loads_patches_three_vine_methods_and_unloads_only_its_own()
        {
            Assert.True(Booted.Logged("VineWrap 0.9.2 loaded (wraps only where a real surface is under the new cell; SpawnWraps=false for probe only). Character=OvergrownMax, GrowthMode=Random, Deterministic=True, AgeCurve=TwoStage"));
            Assert.True(Booted.Logged("Character OvergrownMax (Thickness 50, Drape 50, SpreadDistance 50, GrowthMode Random) -> Fluff 65, Reach 70"));
            // Exactly three vine methods carry the plug-in's patches.
            Assert.Equal(new[] { "Awake", "CheckGrow", "IsSupported" }, Mine());
            var plugin = Boot.Plugin<VPlugin>();
            Engine.Message(plugin, "OnDestroy");
            // OnDestroy removes all three patches. Awake then puts all three back.
            Assert.Empty(Mine());
            Engine.Message(plugin, "Awake");
            Assert.Equal(3, Mine().Count);
        }

        [Fact]
        public void A_missing_vine_member_patches_nothing_and_warns()
        {
            var plugin = Boot.Plugin<VPlugin>();
            var gate = new Harmony("test.gate");
            // The plug-in is unloaded first, so every patch seen afterwards comes from the next
            // Awake.
            Engine.Message(plugin, "OnDestroy");
            // Probe.Ok is forced to report false before the plug-in loads again.
            gate.Patch(AccessTools.Method(typeof(Probe), "Ok"), prefix: new HarmonyMethod(typeof(VineWrapTests), nameof(NotOk)));
            try
            {
                Engine.Message(plugin, "Awake");
                Engine.Frame();
                Assert.True(Said("Vine fields changed in this game version; probe is off."));
                // When the check fails, Awake logs a warning and patches nothing at all.
                Assert.Empty(Mine());
            }
            finally { gate.UnpatchSelf(); Engine.Message(plugin, "Awake"); }
            Assert.Equal(3, Mine().Count);
        }
        /// <summary>
        /// The prefix returns false, which makes Harmony skip the original method and return the
        /// __result set here.
        /// </summary>
        private static bool NotOk(ref bool __result) { __result = false; return false; }

        [Fact]
        public void The_beam_scene_grows_a_cell_folded_round_the_edge()
        {
            var v = Beam(0);
            // Growing sideways from a 0.3 m beam finds no surface ahead, so the new cell folds
            // round the edge.
            Assert.Equal(1, Grow(v, Fwd));
            Assert.True(Said("probe at -0.2,1.0,0.0: WOULD WRAP (Sideways, Hinge, run 0.3 m, z x0.24, surface 9/9) on=woodbeam piece=woodbeam size=0.30x4.00x0.30"));
            Assert.True(Said("WRAPPED at (0.00, 1.00, 0.20) method=Hinge on=woodbeam run=0.3 surface=9/9 scale=(1.00, 1.00, 0.24)"));
            Assert.Equal(2, Vine.s_allVines.Count);
            var cell = Newest;
            // The beam's +z face is at 0.15. The cell sits 0.05 m off it at z 0.2, centred on the
            // beam at x 0.
            Assert.True(cell.transform.position == new Vector3(0, 1, 0.2f));
            // The cell is turned so that its right axis points along −z.
            Assert.True(cell.transform.rotation * Vector3.right == new Vector3(0, 0, -1));
            Assert.Equal(0.2362f, cell.transform.localScale.z, 3);
            // The narrowed scale is also stored in the cell's ZDO, which is what lets a loaded
            // cell take it back.
            Assert.Equal(0.2362f, Zdo(cell).GetFloat("talretro_vw_sz", 0f), 3);
            Assert.Equal(1f, Zdo(cell).GetFloat("talretro_vw_sx", 0f));
        }

        [Fact]
        public void Random_mode_rolls_then_waits_the_recheck_delay()
        {
            Cfg.Growth.Value = GrowthMode.Random;
            Cfg.RandomBaseChance.Value = 0f;
            UnityEngine.Random.ValueSource = () => 0.5f;
            var v = Beam(40);
            int tries = Stats.Tries, waits = Stats.TryWaits;
            // The base chance is 0 and the random value is 0.5, so the first try fails. The second
            // call falls inside the recheck delay and only waits.
            Assert.Equal(0, Grow(v, Fwd));
            Assert.Equal(0, Grow(v, Fwd));
            Assert.Equal((tries + 1, waits + 1), (Stats.Tries, Stats.TryWaits));
            // Neither call gets as far as probing.
            Assert.False(Said("probe at"));
            // The host runs 20.5 s in 0.5 s steps. After that a new try is counted.
            Engine.Run(20.5f, 0.5f);
            Grow(v, Fwd);
            Assert.Equal(tries + 2, Stats.Tries);

            // A try that goes ahead takes the cell's looks from the spot's hash, not the random source.
            Cfg.RandomBaseChance.Value = 1f; Cfg.Variety.Value = 100;
            var w = Beam(45);
            Assert.Equal(1, Grow(w, Fwd));
            // This scale is compared below with a grow at the same spot under a different random
            // value.
            var first = Newest.transform.localScale;
            // The first cell is removed so the spot is free for the second grow.
            UnityEngine.Object.DestroyImmediate(Newest.gameObject);
            UnityEngine.Random.ValueSource = () => 0f;
            Assert.Equal(1, Grow(w, Fwd));
            // Both grows give the same scale, so the looks do not depend on the random source.
            Assert.True(first == Newest.transform.localScale);
        }

        [Fact]
        public void Classic_random_mode_waits_on_the_vines_growth_chance()
        {
            Cfg.Deterministic.Value = false;
            UnityEngine.Random.ValueSource = () => 0.9f;
            var v = Beam(50);
            // A random value of 0.9 is above the prefab's growth chance of 0.5, so the wrap waits.
            Assert.Equal(0, Grow(v, Fwd));
            Assert.True(Said("wrap waiting at (0.00, 1.00, 50.20) (growth chance)"));
            Assert.Single(Vine.s_allVines);
        }

        [Fact]
        public void A_character_change_is_resolved_and_logged()
        {
            Cfg.CharacterPick.Value = Look.Curtain;
            Cfg.Drape.Value = 75;
            // Drape 75 on the Curtain character resolves to a drape length of 6, the "x6" in the
            // logged line.
            Assert.Equal(6, Tune.Cur.DrapeLength);
            Assert.True(Said("Character Curtain (Thickness 50, Drape 75, SpreadDistance 50, GrowthMode Classic) -> Fluff 55, Reach 60, Variety 60, Runs 50, Patchiness 10, Narrowing 30, Crowding 75, WrapAmount 100, drape 90 % x6, lead 5 % x2"));
        }

        [Fact]
        public void A_grown_cell_takes_its_lines_earlier_birth_and_age()
        {
            var v = Wall(80);
            // The vine is backdated by three spans of 1800 s, counted in 100 ns ticks (10,000,000
            // per second).
            long planted = ZNet.instance.GetTime().Ticks - 3L * 1800 * 10_000_000;
            Zdo(v).Set(ZDOVars.s_plantTime, planted);
            Assert.Equal(1, Grow(v, Fwd));
            var cell = Newest;
            // The new cell inherits the plant time of its line, not the moment it was grown.
            Assert.Equal(planted, Zdo(cell).GetLong("talretro_vw_born", 0L));
            Assert.Equal(3f, Probe.AgeDays(cell), 2);
            // At an age of three days the rules are relaxed by 0.4, the "relaxed 40 %" seen in the
            // log.
            Assert.Equal(0.4f, Probe.RelaxFor(Probe.AgeDays(cell)), 3);
        }

        [Fact]
        public void An_aged_vine_has_loosened_rules_and_says_so()
        {
            Cfg.PretendAgeDays.Value = 3;
            PieceAt("woodwall", new Vector3(2, 4, 0.3f), new Vector3(0, 2, 90));
            // The wall is 2 m wide along x. The vine sits 0.05 m off its −x face at −1.
            var v = VineAt(new Vector3(-1.05f, 1, 90), Quaternion.identity);
            Assert.Equal(0, Grow(v, Fwd));
            // The same wall without age is rejected against a limit of 0.80, as the repeated-probe
            // fact shows. Age raises the limit to 1.48, which is still below 2.00.
            Assert.True(Said("skip: piece too wide (mid edge 2.00 > 1.48) [age 3.0 d, relaxed 40 %]"));
        }

        [Fact]
        public void The_roof_edge_search_finds_a_lower_roof_piece()
        {
            Cfg.RoofEdgeSearch.Value = true;
            PieceAt("wood_roof_a", new Vector3(2, 0.1f, 2), new Vector3(0, 9.95f, 119));
            PieceAt("wood_roof_b", new Vector3(2, 0.5f, 2.3f), new Vector3(0, 9.45f, 119.15f));
            // The vine is rotated −90 degrees about z and rests 0.05 m above roof a, whose top is
            // at 10.0.
            var v = VineAt(new Vector3(0, 10.05f, 119.5f), Quaternion.AngleAxis(-90, Vector3.forward));
            int found = Stats.RoofSearch;
            Grow(v, Fwd);
            Assert.True(Said("roof search found wood_roof_b (along 1.0, depth 0.5)"));
            // Stats.RoofSearch counts each successful search once.
            Assert.Equal(found + 1, Stats.RoofSearch);
        }

        [Fact]
        public void A_drape_wraps_under_a_horizontal_beam()
        {
            Cfg.Drape.Value = 100;
            PieceAt("woodbeam_h", new Vector3(4, 0.3f, 0.3f), new Vector3(0, 3, 60));
            // Turned −90 degrees about y, the vine sits 0.05 m off the beam's −z face at 59.85.
            var v = VineAt(new Vector3(0, 3, 59.8f), Quaternion.AngleAxis(-90, Vector3.up));
            int under = Stats.Under;
            // Growing down from the beam's face folds the cell under the beam.
            Assert.Equal(1, Grow(v, Down));
            Assert.True(Said("WRAPPED at (0.00, 2.80, 60.20) method=Hinge drape=Under on=woodbeam_h"));
            Assert.Equal(under + 1, Stats.Under);
        }

        [Fact]
        public void A_hanging_cell_grows_the_next_one_down()
        {
            Cfg.Drape.Value = 100;
            var v = VineAt(new Vector3(5, 3, 0), Quaternion.identity);
            // A HangKey of 1 marks the vine as the first cell of a hang.
            Zdo(v).Set(Drape.HangKey, 1);
            // CheckGrow returns 0 even though a hung cell is made.
            Assert.Equal(0, Grow(v, Down));
            // The next cell hangs 1 m lower, at step 2 of 8.
            Assert.True(Said("HUNG at (5.00, 2.00, 0.00) hang 2/8 scale=(0.92, 0.92, 0.92)"));
            var cell = Newest;
            Assert.NotSame(v, cell);
            Assert.Equal(2, Zdo(cell).GetInt(Drape.HangKey, 0));
            Assert.True(cell.transform.position == new Vector3(5, 2, 0));
            // A hung cell's minimum and maximum scale are both fixed at 1.
            Assert.Equal((1f, 1f), (cell.m_minScale, cell.m_maxScale));
        }

        [Fact]
        public void A_hang_cell_is_held_by_a_vine_above_it()
        {
            var above = VineAt(new Vector3(5, 3, 10), Quaternion.identity);
            var hung = VineAt(new Vector3(5, 2, 10), Quaternion.identity);
            var plain = VineAt(new Vector3(5, 2, 11), Quaternion.identity);
            Zdo(hung).Set(Drape.HangKey, 1);
            // A hang cell is supported by the vine directly above it. A plain cell at the same
            // height is not.
            Assert.True(hung.IsSupported());
            Assert.False(plain.IsSupported());
            UnityEngine.Object.DestroyImmediate(above.gameObject);
            // Once the vine above is gone, the hang cell loses its support.
            Assert.False(hung.IsSupported());
        }

        [Fact]
        public void A_lead_vine_keeps_its_origin_offset_z()
        {
            var v = Wall(100);
            // All three lineage values are set to 1 before the grow.
            Zdo(v).Set(Lineage.Run, 1); Zdo(v).Set(Lineage.Head, 1); Zdo(v).Set(Lineage.Push, 1);
            v.SetOriginOffset(new Vector3(0, 0, 2));
            Assert.Equal(1, Grow(v, Fwd));
            var cell = Newest;
            Assert.True(Said("lead vine 2 (line 2/4) at (-0.20, 1.00, 101.00), heading +z, offset z kept at 2"));
            // The grown cell carries Run and Push forward as 2.
            Assert.Equal((2, 2), (Zdo(cell).GetInt(Lineage.Run, 0), Zdo(cell).GetInt(Lineage.Push, 0)));
            Assert.True(cell.GetOriginOffset() == new Vector3(0, 0, 2));
        }

        [Fact]
        public void Tip_relief_lowers_the_close_end_chance_for_the_call_only()
        {
            Cfg.CharacterPick.Value = Look.OvergrownMax;
            Cfg.PretendAgeDays.Value = 3;
            var v = Wall(130);
            // 0.15 closes the new end at the plain 0.2 chance, not at the relieved 0.2 x 0.72.
            UnityEngine.Random.ValueSource = () => 0.15f;
            Assert.Equal(1, Grow(v, Fwd));
            Assert.Equal(Vine.VineState.Growing, Newest.m_vineState);
            // The parent's chance is back at 0.2 after the call.
            Assert.Equal(0.2f, v.m_closeEndChance);
            // The new cell comes from the prefab, so it takes none of the relieved chances as its own.
            Assert.Equal((0.2f, 1f), (Newest.m_closeEndChance, Newest.m_maxCloseEndChance));
        }

        [Fact]
        public void A_grown_cell_inherits_the_narrowing_of_its_parent()
        {
            var v = Wall(140);
            // The parent's stored scale narrows z to 0.3.
            Zdo(v).Set(VineData.SX, 1f); Zdo(v).Set(VineData.SY, 1f); Zdo(v).Set(VineData.SZ, 0.3f);
            Assert.Equal(1, Grow(v, Fwd));
            Assert.True(Said("grown cell keeps the wrap's narrowing x1.00,1.00,0.72 at (-0.20, 1.00, 141.00)"));
            // The child takes 0.72 on z, the value logged as the wrap's narrowing.
            Assert.Equal(0.72f, Newest.transform.localScale.z, 2);
        }

        [Fact]
        public void A_loaded_cell_takes_back_its_stored_scale()
        {
            var g = new GameObject("VineGreen");
            // The stored values go into the ZDO before the Vine component is added, so the patched
            // Awake sees them.
            var z = g.AddComponent<ZNetView>().GetZDO();
            z.Set(VineData.SX, 1f); z.Set(VineData.SY, 1f); z.Set(VineData.SZ, 0.5f);
            var v = g.AddComponent<Vine>();
            Assert.True(v.transform.localScale == new Vector3(1, 1, 0.5f));
        }

        [Fact]
        public void The_loaded_cells_cap_stops_a_hang()
        {
            Cfg.Drape.Value = 100;
            // With a cap of one loaded cell, the single vine already fills it.
            Cfg.MaxLoadedCells.Value = 1;
            var v = VineAt(new Vector3(5, 3, 20), Quaternion.identity);
            Zdo(v).Set(Drape.HangKey, 1);
            int stops = Stats.CapStops;
            Grow(v, Down);
            Assert.True(Said("cap stopped drape at (5.00, 2.00, 20.00): loaded cells 1/1"));
            // No hung cell is made, so only the original vine is left.
            Assert.Single(Vine.s_allVines);
            Assert.Equal(stops + 1, Stats.CapStops);
        }

        [Fact]
        public void The_flat_key_marks_the_hovered_vine_which_then_stays_flat()
        {
            Cfg.FlatKey.Value = new KeyboardShortcut(KeyCode.F8);
            var v = Beam(150);
            var shown = MessageHud.instance.m_shown;
            Boot.LocalPlayer.m_hovering = v.gameObject;
            // A press marks the hovered vine as flat and says so in the top-left message.
            Press();
            Assert.Equal("TopLeft: VineWrap: this vine stays flat", shown.Last());
            Assert.Equal(0, Grow(v, Fwd));
            Assert.True(Said("skip: this vine is marked flat"));
            Press();
            Assert.Equal("TopLeft: VineWrap: this vine may wrap", shown.Last());
            // A second press clears the mark again.
            Assert.False(VineData.IsFlat(v));
            Boot.LocalPlayer.m_hovering = null;
            Press();
            Assert.Equal("TopLeft: VineWrap: no vine under the crosshair", shown.Last());
        }
        /// <summary>
        /// The key is held for one frame and released for one, so the plug-in sees a single press.
        /// </summary>
        private static void Press() { Input.Press(KeyCode.F8); Engine.Frame(); Input.Release(KeyCode.F8); Engine.Frame(); }

        [Fact]
        public void A_repeated_probe_of_the_same_spot_stays_quiet()
        {
            PieceAt("woodwall", new Vector3(2, 4, 0.3f), new Vector3(0, 2, 160));
            Grow(VineAt(new Vector3(-1.05f, 1, 160), Quaternion.identity), Fwd);
            Grow(VineAt(new Vector3(-1.05f, 1, 160), Quaternion.identity), Fwd);
            // Two vines probe the same spot one after the other, but the skip is logged only once.
            Assert.Single(Log, l => l.Contains("probe at -1.1,1.0,160.0: skip: piece too wide (mid edge 2.00 > 0.80)"));
        }

        [Fact]
        public void The_probe_view_draws_the_last_probe_and_hides_it_when_switched_off()
        {
            Grow(Beam(170), Fwd);
            Engine.Frame();
            var root = GameObject.Find("VineWrap_probes").transform;
            int Active() => root.Cast<Transform>().Count(t => t.gameObject.activeSelf);
            // The last probe is drawn with 17 active lines.
            Assert.Equal(17, Active());
            Cfg.ShowProbes.Value = false;
            // Two frames pass before the lines are counted again.
            Engine.Frame(); Engine.Frame();
            Assert.Equal(0, Active());

            // A draw that fails switches the view off, and the lines still go.
            Cfg.ShowProbes.Value = true;
            Grow(Beam(175), Fwd);
            Engine.Frame();
            Assert.Equal(17, Active());
            var fault = new Harmony("test.draw");
            // The prefix throws on the first Tick after s_fail is set, and never after that.
            fault.Patch(AccessTools.Method(typeof(ProbeDraw), "Tick"), prefix: new HarmonyMethod(typeof(VineWrapTests), nameof(FailOnce)));
            try { s_fail = true; Engine.Frame(); Engine.Frame(); }
            finally { fault.UnpatchSelf(); }
            // The failed draw switched the view off and hid its lines, even though the next Tick
            // runs without error.
            Assert.False(Cfg.ShowProbes.Value);
            Assert.Equal(0, Active());
        }
        private static bool s_fail;
        private static void FailOnce() { if (s_fail) { s_fail = false; throw new InvalidOperationException("no lines"); } }

        [Fact]
        public void The_stats_summary_counts_the_wraps_of_the_period()
        {
            Grow(Beam(180), Fwd);
            int wraps = Stats.Wraps;
            Cfg.StatsMinutes.Value = 5;
            // The host runs 605 s in 5 s steps, so a 5 minute summary period is sure to end.
            Engine.Run(605f, 5f);
            Assert.Contains(Log, l => l.Contains("summary (last 5 min): wraps " + wraps + " (of them Under"));
            // Writing the summary resets the wrap count for the next period.
            Assert.Equal(0, Stats.Wraps);
        }

        [Fact]
        public void The_prefab_growth_values_are_dumped_once()
        {
            var v = Beam(190);
            Grow(v, Fwd); Grow(v, new Vector3(0, 0, -1));
            // Since(0) reads the log from boot. So "once" means once across every fact, not just
            // once within this one.
            Assert.Single(Booted.Since(0), l => l.Contains("vine prefab VineGreen growth values: maxGrowWidth=? ") && l.Contains("closeEndChance=0.2 ") && l.Contains("growChance=0.5 ") && l.Contains("size=1 "));
        }

        [Fact]
        public void A_failing_module_is_switched_off_once_and_wrapping_goes_on()
        {
            var fault = new Harmony("test.fault");
            // Caps.PieceBounds throws on every call while this patch is in place.
            fault.Patch(AccessTools.Method(typeof(Caps), "PieceBounds"), prefix: new HarmonyMethod(typeof(VineWrapTests), nameof(Throw)));
            try
            {
                // The wrap still succeeds while the caps module is broken.
                Assert.Equal(1, Grow(Beam(200), Fwd));
                Assert.Equal(1, Grow(Beam(210), Fwd));
                // After the first failure the module is off, so the second wrap neither throws nor
                // logs again.
                Assert.Single(Log, l => l.Contains("VineWrap module 'caps' failed and is off until restart (wrapping goes on)"));
            }
            finally
            {
                fault.UnpatchSelf();
                ((HashSet<string>)AccessTools.Field(typeof(Guard), "s_off").GetValue(null)).Remove("caps");
            }
        }
        /// <summary>
        /// The prefix throws before its return value is used.
        /// </summary>
        private static bool Throw() => throw new InvalidOperationException("broken piece");

        [Fact]
        public void Admin_only_settings_follow_the_server_and_local_ones_stay()
        {
            var cfg = Boot.Plugin<VPlugin>().Config;
            // The plug-in has 89 entries, and 84 of them are admin-only.
            Assert.Equal(89, cfg.Count);
            Assert.Equal(84, cfg.Keys.Count(k => cfg[k].Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly)));
            var nc = typeof(VPlugin).GetCustomAttribute<NetworkCompatibilityAttribute>();
            Assert.Equal((CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor), (nc.EnforceModOnClients, nc.EnforceSameVersion));
            Assert.Equal(AdminOnlyStrictness.Always, typeof(VPlugin).GetCustomAttribute<SynchronizationModeAttribute>().EnforceAdminOnly);
            SynchronizationManager.ReceiveServerValues(cfg, new Dictionary<ConfigDefinition, string>
            {
                [new ConfigDefinition("0 - Character", "Character")] = "Tidy",
                [new ConfigDefinition("5 - Debug and tools", "LogProbes")] = "false",
            });
            // Character is admin-only, so it takes the server's value, Tidy.
            Assert.Equal(Look.Tidy, Cfg.CharacterPick.Value);
            // LogProbes is local, so it keeps its own value, true.
            Assert.True(Cfg.LogProbes.Value);
            // Reading Tune.Cur resolves the new character and logs it.
            _ = Tune.Cur;
            Assert.True(Said("Character Tidy (Thickness 50"));
        }

        // ------------------------------------------------------------------ rules the jobs rest on

        [Fact]
        public void A_thick_piece_is_wrapped_with_a_mitre()
        {
            // The wall is 1 m deep. The vine sits 0.05 m off its −x face at −1.
            PieceAt("stone_wall", new Vector3(2, 4, 1), new Vector3(0, 2, 30));
            var v = VineAt(new Vector3(-1.05f, 1, 30), Quaternion.identity);
            Assert.Equal(1, Grow(v, Fwd));
            // A piece this deep is wrapped with a mitre rather than a hinge.
            Assert.True(Said("WOULD WRAP (Sideways, Mitre, surface 6/6)"));
            Assert.True(Said("WRAPPED at (-0.75, 1.00, 30.82) method=Mitre"));
        }

        [Fact]
        public void A_cell_already_wrapped_or_a_piece_in_the_way_stops_the_wrap()
        {
            var v = Beam(220);
            Assert.Equal(1, Grow(v, Fwd));
            Engine.Run(30.5f, 0.5f); // past the quiet time of the first probe
            // A second vine at the same spot grows nothing, because a cell already covers that
            // spot.
            Assert.Equal(0, Grow(VineAt(new Vector3(-0.2f, 1, 220), Quaternion.identity), Fwd));
            Assert.True(Said("wrap not grown at (0.00, 1.00, 220.20): already wrapped here (#"));
            // Three vines remain: the two placed vines and the one wrapped cell.
            Assert.Equal(3, Vine.s_allVines.Count);
            var w = Beam(230);
            // The crate overlaps the spot where the wrap would go.
            PieceAt("crate", new Vector3(0.3f, 0.3f, 0.3f), new Vector3(0.2f, 1.8f, 230.2f));
            Assert.Equal(0, Grow(w, Fwd));
            Assert.True(Said("wrap not grown at (0.10, 1.00, 230.20): blocked by crate"));
        }

        [Fact]
        public void Area_and_piece_caps_log_apart()
        {
            var p = PieceAt("woodwall", new Vector3(0.3f, 4, 4), new Vector3(0, 2, 240));
            VineAt(new Vector3(-0.2f, 1, 240), Quaternion.identity);
            var at = new Vector3(-0.2f, 1, 241);
            Cfg.MaxCellsPerArea.Value = 1;
            // Check returns the reason the cap stopped the grow. Here the one vine on the wall
            // fills the area cap.
            Assert.Equal("cells in area 1/1", Caps.Check(at, p, "wrap"));
            Cfg.MaxCellsPerArea.Value = 250; Cfg.MaxCellsPerPiece.Value = 1;
            // With the area cap raised, the cap per piece stops the grow instead.
            Assert.Equal("cells on piece 1/1", Caps.Check(at, p, "wrap"));
            Assert.True(Said("cap stopped wrap at (-0.20, 1.00, 241.00): cells in area 1/1 (piece woodwall)"));
            // Each cap logs its own reason and names the piece.
            Assert.True(Said("cap stopped wrap at (-0.20, 1.00, 241.00): cells on piece 1/1 (piece woodwall)"));
        }

        [Fact]
        public void Age_curves_relax_linearly_or_in_two_stages()
        {
            Assert.Equal(0.5f, GrowthPolicy.Relax(AgeCurve.Linear, 1.5f, 3, 0.4f, 180, -1), 4);
            Assert.Equal(0f, GrowthPolicy.Relax(AgeCurve.TwoStage, 10f, 0, 0.4f, 180, -1));
            Assert.Equal(0.853f, GrowthPolicy.TwoStage(6, 2, 0.6f, 4), 3);
            // A NaN age gives 0.
            Assert.Equal(0f, GrowthPolicy.TwoStage(float.NaN, 2, 0.6f, 4));
        }

        [Fact]
        public void Growth_rules_follow_their_documented_examples()
        {
            // The values below are pinned examples of each rule.
            Assert.Equal(0.15f, GrowthPolicy.Toward(0.3f, 1, 25), 4);
            // Resolve turns a LeadChance of 0.95 into 0.8.
            Assert.Equal(0.8f, GrowthPolicy.Resolve(Look.Custom, new Tuning { LeadChance = 0.95f }, 50, 50, 50).LeadChance);
            Assert.Equal(0.6f, GrowthPolicy.AttemptChance(0.2f, 0.5f), 4);
            Assert.Equal(0.925f, GrowthPolicy.WrapChance(85, 0.5f), 4);
            Assert.Equal(9, GrowthPolicy.AgedCount(6, 0.5f, 1));
            // On success, CanHang also returns the start step through its out parameter, here 1.
            Assert.True(GrowthPolicy.CanHang(-1, 0, true, 2, 0.29f, 0.3f, out int start) && start == 1);
            Assert.False(GrowthPolicy.CanHang(-1, 0, true, 2, 0.31f, 0.3f, out _));
            Assert.True(GrowthPolicy.CanHang(-1, 1, false, 2, 0.64f, 0.3f, out _));
            Assert.False(GrowthPolicy.CanHang(-1, 2, false, 2, 0f, 0.3f, out _));
            // LeadNext returns false and sets push to 4.
            Assert.False(GrowthPolicy.LeadNext(0, 4, 0, 1, 4, 0f, 1f, out _, out int push) || push != 4);
        }

        [Fact]
        public void Wrap_rules_follow_their_documented_examples()
        {
            Assert.Equal(1f, WrapPolicy.MidEdge(0.2f, 3, 1), 5);
            // Values below −0.6 count as under, values above 0.6 as over, and values in between as
            // sideways.
            Assert.Equal(WrapDir.Under, WrapPolicy.Classify(-0.6f, 30));
            Assert.Equal(WrapDir.Sideways, WrapPolicy.Classify(-0.3f, 30));
            Assert.Equal(WrapDir.Over, WrapPolicy.Classify(0.6f, 30));
            // The twist is symmetric: 100 gives +10 and 80 gives −10.
            Assert.Equal(10f, WrapPolicy.AlignTwist(100), 3);
            Assert.Equal(-10f, WrapPolicy.AlignTwist(80), 3);
            WrapPolicy.FitAlong(1, 0.2f, 2, 0.5f, 1, 0.1f, 0, true, out float width, out float along);
            Assert.Equal((0.6f, 0.2f), ((float)Math.Round(width, 4), (float)Math.Round(along, 4)));
            var run = new[] { false, true, true, false };
            Assert.Equal(0.75f, WrapPolicy.RunLength(i => run[i], 4, 1, 0.25f), 4);
            // The hash of the origin is pinned, so looks taken from a spot's hash stay the same
            // from run to run.
            Assert.Equal(0.4233535f, WrapPolicy.Hash01(0, 0, 0, 0), 6);
            // An empty list matches any name, and a null name does not match. Entries are split on
            // commas and matched without regard to case, so "roof" matches wood_ROOF_45.
            Assert.True(WrapPolicy.NameMatches("", "x", true) && !WrapPolicy.NameMatches("roof", null, true) && WrapPolicy.NameMatches("stone, roof", "wood_ROOF_45", false));
        }
    }
}
