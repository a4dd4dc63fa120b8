/*
 * Exercises the boss-buff plug-in inside one shared game host, driving it by setting world keys,
 * editing its config and running frames with Tick. The constructor and Dispose both clear the
 * world keys the tests use, and Dispose also puts every config entry back to its default. Each
 * ends with a Tick, so the plug-in's timed refresh has seen the cleared state before the next test
 * reads the buff. Results are read back from the local player's status effect, food totals, damage
 * taken and the log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Talretro.Bossbound;
using Talretro.Host;
using UnityEngine;
using Xunit;

namespace Talretro.Tests
{
    /// <summary>
    /// The xUnit collection keeps these tests from running in parallel with others in the same
    /// collection, which share one world, one player and one config.
    /// </summary>
    [Collection("game")]
    public class BossboundTests : IDisposable
    {
        private static Player P => Boot.LocalPlayer;
        /// <summary>
        /// The buff's status effect is found on the player by the stable hash of its name.
        /// </summary>
        private static int Hash => BuffGame.SeName.GetStableHashCode();

        public BossboundTests()
        {
            // Every test starts with no boss defeated.
            foreach (var k in new[] { "defeated_eikthyr", "defeated_fader", "my_key" }) Boot.World.RemoveGlobalKey(k);
            Tick();
        }

        public void Dispose()
        {
            // Keys are copied with ToList before the loop sets values on the entries.
            foreach (var e in Boot.Plugin<Talretro.Bossbound.Plugin>().Config.Keys.ToList())
            {
                var entry = Boot.Plugin<Talretro.Bossbound.Plugin>().Config[e];
                entry.BoxedValue = entry.DefaultValue;
            }
            foreach (var k in new[] { "defeated_eikthyr", "defeated_fader", "my_key" }) Boot.World.RemoveGlobalKey(k);
            Tick();
        }

        // Frames past the plug-in's 2 s refresh; the engine calls Player.Update every frame.
        private static void Tick() => Engine.Run(2.1f, 0.1f);

        [Fact]
        public void Loads_with_its_config_file_and_three_patches()
        {
            Assert.True(Booted.Logged("Bossbound 0.1.1 loaded"));
            var cfg = Boot.Plugin<Talretro.Bossbound.Plugin>().Config;
            var text = File.ReadAllText(cfg.ConfigFilePath);
            Assert.EndsWith(Path.Combine("BepInEx", "config", "talretro.bossbound.cfg"), cfg.ConfigFilePath);
            Assert.Contains("[7 - Fader]", text);
            Assert.Contains("Buff1Amount = 5", text);
            Assert.Equal(59, cfg.Count);
            // Only methods whose patch owners include this plug-in's GUID are counted, so other
            // plug-ins' patches don't change the count of three.
            var mine = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Talretro.Bossbound.Plugin.GUID)).ToList();
            Assert.Equal(3, mine.Count);
        }

        [Fact]
        public void Unload_removes_only_its_own_patches()
        {
            var plugin = Boot.Plugin<Talretro.Bossbound.Plugin>();
            var other = new Harmony("test.other");
            // A second Harmony owner patches the same method the plug-in patches, so the unload
            // can be seen to leave foreign patches in place.
            other.Patch(AccessTools.Method(typeof(Player), "GetTotalFoodValue"), postfix: new HarmonyMethod(typeof(BossboundTests), nameof(NoOp)));
            try
            {
                Engine.Message(plugin, "OnDestroy");
                Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(Talretro.Bossbound.Plugin.GUID));
                Assert.Contains("test.other", Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), "GetTotalFoodValue")).Owners);
            }
            finally
            {
                other.UnpatchSelf();
                // Re-applying the plug-in's patches in finally keeps later tests working even when
                // an assertion above fails.
                new Harmony(Talretro.Bossbound.Plugin.GUID).PatchAll(typeof(Talretro.Bossbound.Plugin).Assembly);
            }
        }
        /// <summary>
        /// Empty postfix, only there to give "test.other" a patch.
        /// </summary>
        private static void NoOp() { }

        [Fact]
        public void A_defeated_boss_gives_the_status_effect_and_max_health()
        {
            Boot.World.SetGlobalKey("defeated_eikthyr");
            Tick();
            var se = (SE_Stats)P.GetSEMan().GetStatusEffect(Hash);
            Assert.Equal(10f, se.m_addMaxCarryWeight);
            Assert.Equal(-0.1f, se.m_runStaminaDrainModifier, 4);
            Assert.Equal(1f, se.m_damageModifier);
            P.GetTotalFoodValue(out float hp, out float stamina, out float eitr);
            // Eikthyr's health buff of 5 shows as food health 30 against the 25 the game gives the
            // other player below.
            Assert.Equal((30f, 50f, 0f), (hp, stamina, eitr));

            // A player that is not the local one keeps the game's value.
            var other = new GameObject("other").AddComponent<Player>();
            other.GetTotalFoodValue(out hp, out _, out _);
            Assert.Equal(25f, hp);
            UnityEngine.Object.Destroy(other.gameObject);

            // Disabled: the effect stays, refilled neutral.
            Cfg.Enabled.Value = false;
            Tick();
            se = (SE_Stats)P.GetSEMan().GetStatusEffect(Hash);
            Assert.Equal(0f, se.m_addMaxCarryWeight);
            Assert.Equal(0f, se.m_runStaminaDrainModifier);
            // Turning the plug-in off keeps the status effect on the player, but with zeroed stats
            // and no active buffs.
            Assert.Empty(BuffGame.Active);
        }

        [Fact]
        public void Physical_and_elemental_damage_taken_are_cut()
        {
            Boot.World.SetGlobalKey("defeated_eikthyr");
            Cfg.Bosses[0].Stat1.Value = "phys"; Cfg.Bosses[0].Amount1.Value = 20f;
            Cfg.Bosses[0].Stat2.Value = "elem"; Cfg.Bosses[0].Amount2.Value = 10f;
            Tick();
            P.m_health = 100f;
            var hit = new HitData();
            hit.m_damage.m_slash = 50f; hit.m_damage.m_fire = 50f; hit.m_damage.m_chop = 10f;
            // Worked case: slash 50 less 20% is 40 and fire 50 less 10% is 45, while chop stays
            // 10, so health goes 100 − 95 = 5.
            P.RPC_Damage(0, hit);
            Assert.Equal(40f, hit.m_damage.m_slash, 3);
            Assert.Equal(45f, hit.m_damage.m_fire, 3);
            Assert.Equal(10f, hit.m_damage.m_chop);
            Assert.Equal(5f, P.m_health, 3);
        }

        [Fact]
        public void Logs_a_change_once()
        {
            Boot.World.SetGlobalKey("defeated_eikthyr");
            int mark = Booted.Mark();
            // Two ticks with the same buffs must still give a single log line.
            Tick(); Tick();
            Assert.Single(Booted.Since(mark), l => l.Contains("Boss buffs now: Max health 5, Carry weight 10, Run stamina use, less 10%"));
            Boot.World.SetGlobalKey("defeated_fader");
            Tick();
            Assert.Contains(Booted.Since(mark), l => l.Contains("Boss buffs now: Max health 15, Carry weight 20, Run stamina use, less 10%, Adrenaline gain 10%"));
            Cfg.LogChanges.Value = false;
            mark = Booted.Mark();
            Boot.World.RemoveGlobalKey("defeated_fader");
            Tick();
            Assert.DoesNotContain(Booted.Since(mark), l => l.Contains("Boss buffs now"));
        }

        [Fact]
        public void Settings_from_the_file_and_from_the_server_count_at_the_next_tick()
        {
            var cfg = Boot.Plugin<Talretro.Bossbound.Plugin>().Config;
            Boot.World.SetGlobalKey("my_key");
            // Swaps the boss key to "my_key" and the strength to 150% in the file itself, then
            // reloads it.
            File.WriteAllText(cfg.ConfigFilePath, File.ReadAllText(cfg.ConfigFilePath)
                .Replace("WorldKey = defeated_eikthyr", "WorldKey = my_key").Replace("StrengthPercent = 100", "StrengthPercent = 150"));
            cfg.Reload();
            Tick();
            // 5 max health × 150% = 7.5.
            Assert.Equal(7.5f, BossMath.Get(BuffGame.Active, "hp"));

            SynchronizationManager.ReceiveServerValues(cfg, new Dictionary<ConfigDefinition, string>
            {
                [new ConfigDefinition("1 - General", "StrengthPercent")] = "100",
                [new ConfigDefinition("1 - Eikthyr", "Buff1Amount")] = "50",
                [new ConfigDefinition("1 - General", "LogChanges")] = "false",
            });
            Tick();
            // The server's strength 100 and amount 50 are taken, giving 50, but its LogChanges =
            // false is not, and 58 of the 59 entries are admin-only.
            Assert.Equal(50f, BossMath.Get(BuffGame.Active, "hp"));
            Assert.True(Cfg.LogChanges.Value);
            Assert.Equal(58, cfg.Keys.Count(k => cfg[k].Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly)));
        }

        [Fact]
        public void Settings_are_clamped_and_unknown_stats_fall_back_to_none()
        {
            Cfg.Bosses[0].Stat1.Value = "HP";
            Cfg.Bosses[0].Amount2.Value = 900f;
            Cfg.Strength.Value = -5f;
            // Assigning an invalid stat, an amount over 500 or a negative strength is corrected as
            // soon as it is set.
            Assert.Equal("none", Cfg.Bosses[0].Stat1.Value);
            Assert.Equal(500f, Cfg.Bosses[0].Amount2.Value);
            Assert.Equal(0f, Cfg.Strength.Value);
        }

        [Fact]
        public void Totals_sum_cap_and_skip()
        {
            // Two phys stats of 60 sum to 120 and are capped at 90. The "PHYS" spelling still
            // counts, the "bogus" stat, the switched-off boss and the null entry are skipped.
            var b = new BossSetup { On = true, Key = "k", Stat1 = "phys", Amount1 = 60, Stat2 = "PHYS", Amount2 = 60, Stat3 = "bogus", Amount3 = 5 };
            var off = new BossSetup { On = false, Key = "k", Stat1 = "hp", Amount1 = 5 };
            var t = BossMath.Totals(new List<BossSetup> { b, off, null }, k => k == "k", 100);
            Assert.Equal("phys=90;", BossMath.Signature(t));
            Assert.Equal("none", BossMath.Describe(new Dictionary<string, float>()));
        }
    }
}
