using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Talretro.CombatEvolved;
using Talretro.Host;
using UnityEngine;
using Xunit;

namespace Talretro.Tests
{
    [Collection("game")]
    public class CombatEvolvedTests : IDisposable
    {
        private static Player P => Boot.LocalPlayer;
        private static ConfigFile Config => Boot.Plugin<Plugin>().Config;

        public void Dispose()
        {
            foreach (var k in Config.Keys.ToList()) Config[k].BoxedValue = Config[k].DefaultValue;
            P.transform.position = Vector3.zero;
            P.m_health = 100f; P.m_staggerDamage = 0f; P.m_blocking = false;
        }

        private static HitData Push(float force) => new HitData { m_pushForce = force, m_dir = Vector3.back };

        [Fact]
        public void Loads_its_settings_and_patches_and_takes_the_servers_admin_values()
        {
            Assert.True(Booted.Logged("CombatEvolved 0.4.0 loaded"));
            Assert.Equal(148, Config.Count);
            Assert.Equal(137, Config.Keys.Count(k => Config[k].Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly)));
            Assert.Equal(4, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.GUID)));

            SynchronizationManager.ReceiveServerValues(Config, new Dictionary<ConfigDefinition, string>
            {
                [new ConfigDefinition("2 - Sprint attack", "StepDistance")] = "4",
                [new ConfigDefinition("1 - General", "LogSwings")] = "true",
            });
            Assert.Equal(4f, Cfg.Get(false).StepDistance);
            Assert.False(Cfg.LogSwings.Value);
        }

        [Fact]
        public void Poise_cuts_the_knockback_of_open_blocked_and_parried_hits()
        {
            P.ApplyPushback(Push(100f));
            Assert.Equal(54.52f, Vector3.Distance(P.transform.position, Vector3.zero), 2);

            P.m_blocking = true;
            P.m_blockTimer = 0.5f;
            var blocked = Push(100f);
            P.Damage(blocked);
            P.m_blockTimer = 0.1f;
            var parried = Push(100f);
            P.Damage(parried);
            Assert.Equal(44.73f, blocked.m_pushForce, 2);
            Assert.Equal(71.28f, parried.m_pushForce, 2);
        }

        [Fact]
        public void Poise_cuts_stagger_buildup()
        {
            P.AddStaggerDamage(10f, Vector3.back, null);
            Assert.Equal(6.335f, P.m_staggerDamage, 3);
        }

        [Fact]
        public void Armor_tooltips_show_the_piece_and_worn_set_poise()
        {
            var chest = P.GetInventory().GetEquippedItems().First(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest);
            Assert.Equal("ArmorIronChest\nArmor: 50\nPoise: 54\nWorn set poise: 54", ItemDrop.ItemData.GetTooltip(chest, 1, false, 0f));
        }

        [Fact]
        public void Poise_logs_each_hit()
        {
            PoiseCfg.LogHits.Value = true;
            int mark = Booted.Mark();
            P.ApplyPushback(Push(100f));
            P.AddStaggerDamage(10f, Vector3.back, null);
            Assert.Contains(Booted.Since(mark), l => l.EndsWith("poise 54.0, Open hit, knockback x0.55"));
            Assert.Contains(Booted.Since(mark), l => l.EndsWith("poise 54.0, stagger buildup x0.63"));
        }
        [Fact]
        public void Poise_rules_classes_curves_and_what_is_left_alone()
        {
            Assert.Equal(PoiseClass.Heavy, PoiseMath.ClassOf("armorironchest", 1, 0f));
            Assert.Equal(PoiseClass.Medium, PoiseMath.ClassOf(null, 0, -0.1f));
            Assert.Equal(PoiseClass.Heavy, PoiseMath.ClassOf("Unknown", 2, -0.04f));
            Assert.Equal(PoiseClass.Light, PoiseMath.ClassOf("Unknown", 1, 0f));
            Assert.Equal(0.826f, PoiseMath.Effect(150f, 0.7f, 0.9f, 1f, 50f), 3);
            Assert.Equal(23f, PoiseMath.ParryPoise(40f, 5f, 30f), 3);

            // Hits on others, or with poise off, and tooltips of other items stay as the game made them.
            var boar = new GameObject("boar").AddComponent<Character>();
            var hit = Push(100f);
            boar.ApplyPushback(hit);
            UnityEngine.Object.DestroyImmediate(boar.gameObject);
            Assert.Equal("SwordIron\nBlock power: 20", ItemDrop.ItemData.GetTooltip(P.m_rightItem, 1, false, 0f));
            PoiseCfg.Enabled.Value = false;
            var off = Push(100f);
            P.ApplyPushback(off);
            Assert.Equal((100f, 100f), (hit.m_pushForce, off.m_pushForce));
        }
    }
}
