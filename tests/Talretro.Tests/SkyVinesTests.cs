/*
 * Runs the sky-check plug-in inside the booted game host. Each fact builds saplings and roof slabs
 * as real GameObjects and calls Plant.HaveRoof, the one method the plug-in patches. It then reads
 * the answer, the decision lines in the log, or the LineRenderers of the ray view. The plug-in's
 * config entries, the local player's hover target and the log are shared by every fact, so Dispose
 * resets all of them. The last two facts call SkyRule directly with fixed numbers to pin the ray
 * geometry, the share rule and the override parser.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Talretro.Host;
using Talretro.SkyVines;
using UnityEngine;
using Xunit;

namespace Talretro.Tests
{
    [Collection("game")]
    public class SkyVinesTests : IDisposable
    {
        private static Talretro.SkyVines.Plugin Plugin => Boot.Plugin<Talretro.SkyVines.Plugin>();
        /// <summary>
        /// Every object made through Make, so that Dispose can remove it and a slab from one fact
        /// never stands over the sapling of the next.
        /// </summary>
        private readonly List<GameObject> _made = new List<GameObject>();

        public void Dispose()
        {
            // DestroyImmediate is used because Destroy would wait until the end of the frame,
            // after the next fact has already started casting rays.
            foreach (var g in _made) UnityEngine.Object.DestroyImmediate(g);
            Boot.LocalPlayer.m_hovering = null;
            // Puts every entry back to its default value, including the entries that facts change
            // such as Enabled, PerPlant, LogDecisions and ShowRays. The keys are copied with
            // ToList before any value is written.
            foreach (var k in Plugin.Config.Keys.ToList()) Plugin.Config[k].BoxedValue = Plugin.Config[k].DefaultValue;
            // One frame lets the per-frame ray view react to the restored ShowRays value.
            Engine.Frame();
        }

        private GameObject Make(string name, Vector3 at)
        {
            var go = new GameObject(name);
            go.transform.position = at;
            _made.Add(go);
            return go;
        }

        /// <summary>
        /// The name ends in (Clone), as an instantiated prefab's would. The plug-in logs and
        /// matches overrides by the name without that suffix, as VineGreen_sapling in the decision
        /// lines shows.
        /// </summary>
        private Plant Sapling(float x = 0f) => Make("VineGreen_sapling(Clone)", new Vector3(x, 0f, 0f)).AddComponent<Plant>();

        // A roof slab 0.2 m thick on the piece layer, centred at (x, y, 0).
        private GameObject Slab(float x, float y, float sx, float sz)
        {
            var go = Make("roof", new Vector3(x, y, 0f));
            go.layer = LayerMask.NameToLayer("piece");
            // The slab is 0.2 m thick, so its underside sits 0.1 m below its centre. A slab at y 5
            // is first hit at 4.9, the end point the ray view fact checks.
            go.AddComponent<BoxCollider>().size = new Vector3(sx, 0.2f, sz);
            return go;
        }

        // The active lines of the ray view, in pool order.
        private static LineRenderer[] Lines() => GameObject.Find("SkyVines_rays").GetComponentsInChildren<LineRenderer>();

        // The decision logged by one check, from the counts on.
        private static string Decide(Plant plant)
        {
            int mark = Booted.Mark();
            plant.HaveRoof();
            // Single requires that the check logs exactly one decision line, so a missing line or
            // a repeated line fails the fact.
            var l = Booted.Since(mark).Single(s => s.Contains("rays hit within"));
            // This cuts everything up to the first "): ". For example "...VineGreen_sapling at
            // (0.0, 0.0, 0.0): 1/9 rays hit within 12 m ..." becomes "1/9 rays hit within 12 m
            // ...".
            return l.Substring(l.IndexOf("): ") + 3);
        }

        // Makes the plug-in's own rays throw; the game's own ray still runs.
        private static Harmony FailRays()
        {
            var h = new Harmony("test.skyvines.fail");
            // The patch targets the five-argument RaycastAll overload (origin, direction,
            // distance, layer mask, trigger mode).
            h.Patch(AccessTools.Method(typeof(Physics), nameof(Physics.RaycastAll),
                new[] { typeof(Vector3), typeof(Vector3), typeof(float), typeof(int), typeof(QueryTriggerInteraction) }),
                prefix: new HarmonyMethod(typeof(SkyVinesTests), nameof(Throw)));
            // The caller owns the returned instance and must call UnpatchSelf, which every fact
            // does in a finally block.
            return h;
        }
        private static void Throw()
        {
            // The stack text is read on every call, so a raycast fails only while a
            // Talretro.SkyVines method is on the stack.
            if (Environment.StackTrace.Contains("Talretro.SkyVines.")) throw new InvalidOperationException("no physics");
        }

        [Fact]
        public void Loads_and_unloads_only_its_own_patch()
        {
            Assert.True(Booted.Logged("SkyVines 0.0.3 loaded"));
            // This lists every method whose patch info names the plug-in's GUID as an owner.
            // Exactly one must exist, and it must be HaveRoof.
            var mine = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Talretro.SkyVines.Plugin.GUID)).ToList();
            Assert.Equal("HaveRoof", Assert.Single(mine).Name);
            // A patch from a different owner is put in place so the fact can show that unloading
            // removes only the plug-in's own patches.
            var other = FailRays();
            try
            {
                Engine.Message(Plugin, "OnDestroy");
                Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(Talretro.SkyVines.Plugin.GUID));
                Assert.Single(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains("test.skyvines.fail"));
            }
            finally
            {
                other.UnpatchSelf();
                // The plug-in's patches are re-applied under its GUID so the facts that follow
                // still run against a patched HaveRoof.
                new Harmony(Talretro.SkyVines.Plugin.GUID).PatchAll(typeof(Talretro.SkyVines.Plugin).Assembly);
            }
        }

        [Fact]
        public void A_small_or_high_roof_is_overruled_and_a_wide_low_one_is_not()
        {
            var plant = Sapling();
            // With nothing overhead, both the game and the plug-in answer that there is no roof.
            Assert.False(plant.HaveRoof());
            var small = Slab(0f, 5f, 0.5f, 0.5f);
            // Only the centre ray of nine meets a 0.5 m slab. That is 1 of 9, about 11%, below the
            // default 60% share, so the plug-in answers false even though the game itself sees a
            // roof.
            Assert.False(plant.HaveRoof());
            Cfg.Enabled.Value = false;
            // Once the plug-in is switched off, the game's own answer, true, comes through
            // unchanged.
            Assert.True(plant.HaveRoof());
            Cfg.Enabled.Value = true;
            UnityEngine.Object.DestroyImmediate(small);
            var high = Slab(0f, 20f, 6f, 6f);
            // A slab 20 m up lies beyond the default 12 m reach, so every ray misses it.
            Assert.False(plant.HaveRoof());
            UnityEngine.Object.DestroyImmediate(high);
            Slab(0f, 5f, 6f, 6f);
            Assert.True(plant.HaveRoof());
        }

        [Fact]
        public void A_failing_check_keeps_the_games_result_and_logs_once()
        {
            var plant = Sapling();
            Slab(0f, 5f, 0.5f, 0.5f);
            var h = FailRays();
            try
            {
                int mark = Booted.Mark();
                // A check that throws answers with the game's own true result. It does so again on
                // the second call, and the failure is logged only once.
                Assert.True(plant.HaveRoof());
                Assert.True(plant.HaveRoof());
                Assert.Single(Booted.Since(mark), l => l.Contains("Sky check failed, using the game's own result from now on for failing plants"));
            }
            finally { h.UnpatchSelf(); }
        }

        [Fact]
        public void Per_plant_overrides_set_the_height_or_switch_the_need_off()
        {
            var plant = Sapling();
            Slab(0f, 20f, 6f, 6f);
            Cfg.PerPlant.Value = "VineGreen_sapling:30";
            // The override raises the reach to 30 m, so the slab at 20 m now counts as a roof.
            Assert.True(plant.HaveRoof());
            Cfg.PerPlant.Value = "vinegreen_sapling:off";
            // The lower-case key still matches the sapling. "off" makes the check answer false,
            // which the decision log calls "never needs sky".
            Assert.False(plant.HaveRoof());

            int mark = Booted.Mark();
            Cfg.PerPlant.Value = "junk";
            // An entry that cannot be parsed leaves the plant on the defaults, so the 12 m reach
            // misses the slab. Over two checks the parse error is logged only once.
            Assert.False(plant.HaveRoof());
            Assert.False(plant.HaveRoof());
            Assert.Single(Booted.Since(mark), l => l.Contains("PerPlantOverrides: 'junk': expected prefab:height[:share] or prefab:off"));
        }

        [Fact]
        public void A_changed_reloaded_or_synced_setting_reaches_overridden_plants()
        {
            var plant = Sapling();
            Slab(0f, 5f, 6f, 6f);
            Cfg.PerPlant.Value = "VineGreen_sapling:30";
            Cfg.LogDecisions.Value = true;
            // A 6 m slab covers the centre ray and all eight default ring rays, giving 9/9.
            Assert.Equal("9/9 rays hit within 30 m (tilt 0), need 60% -> roofed", Decide(plant));
            Cfg.RingRays.Value = 4; Cfg.RingTilt.Value = 30f; Cfg.RingRadius.Value = 1f;
            // The ring rays start 1 m out and lean 30 degrees outward. Each reaches the underside
            // at about 1 + 4.9·tan 30 ≈ 3.8 m from the centre, past the slab's 3 m half-width, so
            // only the centre ray hits.
            Assert.Equal("1/5 rays hit within 30 m (tilt 30), need 60% -> OPEN", Decide(plant));

            var cfg = Plugin.Config;
            File.WriteAllText(cfg.ConfigFilePath, File.ReadAllText(cfg.ConfigFilePath).Replace("RingTilt = 30", "RingTilt = 0"));
            // Reload picks up the edited file. The next check then uses tilt 0, and all five rays
            // hit.
            cfg.Reload();
            Assert.Equal("5/5 rays hit within 30 m (tilt 0), need 60% -> roofed", Decide(plant));

            // Admin-only entries take the server's value; local ones keep their own.
            SynchronizationManager.ReceiveServerValues(cfg, new Dictionary<ConfigDefinition, string>
            {
                [new ConfigDefinition("2 - Sky rules", "RingRays")] = "0",
                [new ConfigDefinition("1 - General", "LogDecisions")] = "false",
            });
            // RingRays is admin-only and takes the server's 0, which leaves only the centre ray.
            // LogDecisions is local and stays true, so the line is still logged.
            Assert.Equal("1/1 rays hit within 30 m (tilt 0), need 60% -> roofed", Decide(plant));
        }

        [Fact]
        public void Each_overruled_decision_is_logged_when_asked()
        {
            var plant = Sapling();
            Slab(0f, 5f, 0.5f, 0.5f);
            int mark = Booted.Mark();
            plant.HaveRoof();
            // With LogDecisions at its default, a check writes no decision line.
            Assert.DoesNotContain(Booted.Since(mark), l => l.Contains("rays hit within"));
            Cfg.LogDecisions.Value = true;
            plant.HaveRoof();
            Assert.Contains(Booted.Since(mark), l => l.EndsWith("] VineGreen_sapling at (0.0, 0.0, 0.0): 1/9 rays hit within 12 m (tilt 0), need 60% -> OPEN"));
            Cfg.PerPlant.Value = "VineGreen_sapling:off";
            // An "off" override casts no rays at all, so it reports 0/0.
            Assert.Equal("0/0 rays hit within 12 m (tilt 0), need 60% -> never needs sky", Decide(plant));
        }

        [Fact]
        public void The_ray_view_draws_the_hovered_plant_red_where_a_ray_hits_and_hides_when_off()
        {
            var plant = Sapling();
            var leaf = Make("leaf", Vector3.zero);
            leaf.transform.SetParent(plant.transform);
            Slab(-1.25f, 5f, 3.5f, 6f);
            // The hover target is a child of the plant, so the ray view has to find the plant
            // above the hovered object.
            Boot.LocalPlayer.m_hovering = leaf;
            Cfg.ShowRays.Value = true;
            Engine.Frame();
            var lines = Lines();
            Assert.Equal(9, lines.Length);
            // Red on the centre ray and the four ring rays over the slab (90 to 270 degrees).
            Assert.Equal(new[] { 0, 3, 4, 5, 6, 7 }, Enumerable.Range(0, 9).Where(i => lines[i].startColor.r == 1f));
            // A ray that hits ends at the hit point, the underside at 5 − 0.1 = 4.9. A ray that
            // misses runs its full 12 m, as ring ray 1 does at 1.5 m out along +x.
            Assert.Equal(new Vector3(0f, 4.9f, 0f), lines[0].GetPosition(1));
            Assert.Equal(new Vector3(1.5f, 12f, 0f), lines[1].GetPosition(1));

            Cfg.ShowRays.Value = false;
            Engine.Frame();
            Assert.Empty(Lines());
        }

        [Fact]
        public void The_ray_view_for_all_nearby_draws_the_plants_within_the_radius()
        {
            // Two saplings stand at the same spot. With four ring rays each plant draws five
            // lines, so 15 lines means three of the four plants fall within the radius.
            foreach (var x in new[] { 0f, 0f, 10f, 20f }) Sapling(x);
            Cfg.RingRays.Value = 4;
            Cfg.ShowAllNearby.Value = true;
            Cfg.ShowRays.Value = true;
            Engine.Run(1.1f);
            Assert.Equal(15, Lines().Length);
        }

        [Fact]
        public void A_failing_ray_view_switches_itself_off_and_hides_its_lines()
        {
            // Here the sapling itself is hovered, with no child object in between.
            Boot.LocalPlayer.m_hovering = Sapling().gameObject;
            Cfg.ShowRays.Value = true;
            Engine.Frame();
            Assert.Equal(9, Lines().Length);
            var h = FailRays();
            try
            {
                int mark = Booted.Mark();
                Engine.Frame();
                Engine.Frame();
                // Over two frames the failure is logged once. After that ShowRays is false, so the
                // second frame never reaches the raycast.
                Assert.Single(Booted.Since(mark), l => l.Contains("Ray view failed, switching it off: no physics"));
                Assert.False(Cfg.ShowRays.Value);
                Assert.Empty(Lines());
            }
            finally { h.UnpatchSelf(); }
        }

        [Fact]
        public void Eleven_settings_seven_from_the_server_read_live_and_clamped()
        {
            var cfg = Plugin.Config;
            Assert.Equal(11, cfg.Count);
            var admin = cfg.Keys.Where(k => cfg[k].Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly)).Select(k => k.Key).OrderBy(k => k);
            Assert.Equal(new[] { "BlockedShare", "Enabled", "MaxRoofHeight", "PerPlantOverrides", "RingRadius", "RingRays", "RingTilt" }, admin);
            Cfg.RingRays.Value = 99;
            // A value above the allowed range is stored as the upper limit, 32.
            Assert.Equal(32, Cfg.RingRays.Value);

            var plant = Sapling();
            Slab(0f, 5f, 0.5f, 0.5f);
            Cfg.BlockedShare.Value = 1f;
            // With the needed share at 1, a single hit out of nine is enough to count as roofed.
            Assert.True(plant.HaveRoof());
        }

        [Fact]
        public void Rays_lean_outward_within_the_height_and_the_share_decides()
        {
            var s = new SkySettings { MaxHeight = 12f, Rays = 8, Radius = 1.5f, SharePercent = 60f };
            var r = SkyRule.Ray(s, 2);
            // Eight rays are spaced 45 degrees apart, so ray 2 starts at 1.5·cos 45 ≈ 1.061 on
            // both x and z. Without tilt its length equals the 12 m reach.
            Assert.Equal((1.061f, 1.061f, 12f), ((float)Math.Round(r.Dx, 3), (float)Math.Round(r.Dz, 3), r.Length));
            s.TiltDeg = 30f;
            r = SkyRule.Ray(s, 1);
            // At a 30 degree tilt, ray 1 points along (sin 30, cos 30, 0). Its length is 12 / cos
            // 30 ≈ 13.856, so it still rises only 12 m.
            Assert.Equal((0.5f, 0.866f, 0f, 13.856f), ((float)Math.Round(r.Ux, 3), (float)Math.Round(r.Uy, 3), r.Uz, (float)Math.Round(r.Length, 3)));
            Assert.Equal((0f, 1f, 12f), (SkyRule.Ray(s, 0).Ux, SkyRule.Ray(s, 0).Uy, SkyRule.Ray(s, 0).Length));
            s.TiltDeg = 89f;
            // An 89 degree tilt gives the length for 80 degrees, so the tilt is held at 80.
            Assert.Equal(12f / Math.Cos(80 * Math.PI / 180), SkyRule.Ray(s, 1).Length, 3);

            int n = 0;
            var six = SkyRule.Evaluate(s, _ => n++ < 6);
            // Six hits of nine total is 66.7%, at least 60%, so the plant is roofed. The first six
            // calls hit, so Hit follows the order of the calls.
            Assert.Equal((true, 6, 9, true), (six.Roofed, six.Hits, six.Total, six.Hit[5]));
            n = 0;
            // Five hits of nine is 55.6%, below 60%, so the plant is open.
            Assert.False(SkyRule.Evaluate(s, _ => n++ < 5).Roofed);
            s.Rays = -3;
            // A negative ray count leaves only the centre ray.
            Assert.Equal(1, SkyRule.Evaluate(s, _ => true).Total);
        }

        [Fact]
        public void Overrides_parse_with_one_error_per_bad_entry()
        {
            var d = new SkySettings { MaxHeight = 12f, Rays = 8, Radius = 1.5f, SharePercent = 60f };
            var errs = new List<string>();
            // Entries are split on commas, semicolons and newlines, and spaces around an entry are
            // ignored.
            var map = SkyRule.ParseOverrides("VineGreen_sapling:30:100,Beech_Sapling:off; bad ;x:0;y:5:0;z:off:50;:4", d, errs);
            // Keys match regardless of case. Fields an entry leaves out, here the ray count, come
            // from the defaults.
            Assert.Equal((30f, 100f, 8, false), (map["vinegreen_sapling"].MaxHeight, map["VineGreen_sapling"].SharePercent, map["VineGreen_sapling"].Rays, map["VineGreen_sapling"].Off));
            Assert.True(map["Beech_Sapling"].Off);
            // Only the two valid entries are kept. Each rejected entry adds one error instead.
            Assert.Equal(2, map.Count);
            Assert.Equal(new[]
            {
                "'bad': expected prefab:height[:share] or prefab:off",
                "'x:0': height must be a number above 0",
                "'y:5:0': share must be 1-100",
                "'z:off:50': height must be a number above 0",
                "':4': expected prefab:height[:share] or prefab:off",
            }, errs);
            // When the same key appears twice, the later entry wins, and "A" finds the key written
            // as "a".
            Assert.Equal(7f, SkyRule.ParseOverrides("a:5\na:7", d, errs)["A"].MaxHeight);
        }
    }
}
