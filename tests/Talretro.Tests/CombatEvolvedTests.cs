/*
 * Tests the combat plug-in's poise, sprint attack, swing tilting, hit stop and debug view on the
 * shared host's local player. Helpers put the player in a running state, spawn creatures at a
 * chosen centre and swing until the hit lands, and many tests read values back from the log or
 * from Sprint and Swing state. Dispose undoes each test in order: it stops the run and plays
 * frames, resets every config entry, destroys spawned creatures, and plays past the refresh. Only
 * then does it restore the player's position, health, stagger, block, stamina, adrenaline and the
 * camera shake. The pure rule tests call the maths helpers with literal numbers.
 */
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

        private static Animator Anim => P.GetComponent<Animator>();
        /// <summary>
        /// Every creature the Creature helper makes is kept here so Dispose can destroy it,
        /// whichever test made it.
        /// </summary>
        private static readonly List<Character> s_spawned = new List<Character>();

        public void Dispose()
        {
            // Clearing the run input and playing 1.5 s of frames lets a started swing finish while
            // the test's settings still hold, before they are reset below.
            P.m_run = false; P.m_moveDir = Vector3.zero;
            Engine.Run(1.5f, 0.05f);
            foreach (var k in Config.Keys.ToList()) Config[k].BoxedValue = Config[k].DefaultValue;
            foreach (var c in s_spawned) UnityEngine.Object.DestroyImmediate(c.gameObject);
            s_spawned.Clear();
            Engine.Run(2.1f, 0.1f);
            P.transform.position = Vector3.zero;
            P.m_health = 100f; P.m_staggerDamage = 0f; P.m_blocking = false; P.m_stamina = 100f; P.m_adrenaline = 0f;
            GameCamera.instance.m_shake = 0f;
        }

        /// <summary>
        /// Sets an entry by section and key through BoxedValue, so the value has to be of the
        /// entry's own type, e.g. an int for a combo hit and a float for a percent.
        /// </summary>
        private static void Set(string section, string key, object value) => Config[new ConfigDefinition(section, key)].BoxedValue = value;

        private static void Running(float adrenaline)
        {
            // Running forward with adrenaline is the state in which StartAttack is tested as a
            // sprint attack.
            P.m_run = true; P.m_moveDir = Vector3.forward; P.m_adrenaline = adrenaline;
        }

        // A creature whose centre stands at the point.
        private static Character Creature(Vector3 center)
        {
            var g = new GameObject("Boar");
            // The object stands 0.9 below the point and its collider centre sits 0.9 above the
            // object, so the collider centre lands on the point.
            g.transform.position = center - Vector3.up * 0.9f;
            g.AddComponent<CapsuleCollider>().center = Vector3.up * 0.9f;
            var c = g.AddComponent<Character>();
            c.m_faction = Character.Faction.ForestMonsters;
            s_spawned.Add(c);
            return c;
        }

        // A plain swing, run until its hit trigger has passed.
        private static void SwingUntilTrigger(Character target)
        {
            Assert.True(P.StartAttack(null, false));
            // Plays at most 40 frames of 0.02 s and stops once the target's health falls from 100,
            // so the target must start at full health; a miss just returns after 0.8 s.
            for (int i = 0; i < 40 && target.m_health == 100f; i++) Engine.Frame(0.02f);
        }

        /// <summary>
        /// A hit whose only content is a push of the given force towards −z.
        /// </summary>
        private static HitData Push(float force) => new HitData { m_pushForce = force, m_dir = Vector3.back };

        [Fact]
        public void Loads_its_settings_and_patches_and_takes_the_servers_admin_values()
        {
            Assert.True(Booted.Logged("CombatEvolved 0.4.0 loaded"));
            Assert.Equal(148, Config.Count);
            // Of 148 settings, 137 are admin-only and can be set by the server.
            Assert.Equal(137, Config.Keys.Count(k => Config[k].Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly)));
            Assert.Equal(12, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.GUID)));

            SynchronizationManager.ReceiveServerValues(Config, new Dictionary<ConfigDefinition, string>
            {
                [new ConfigDefinition("2 - Sprint attack", "StepDistance")] = "4",
                [new ConfigDefinition("1 - General", "LogSwings")] = "true",
            });
            // The admin-only StepDistance follows the server, while LogSwings, which the server
            // also sent, keeps its local false.
            Assert.Equal(4f, Cfg.Get(false).StepDistance);
            Assert.False(Cfg.LogSwings.Value);
        }

        [Fact]
        public void Poise_cuts_the_knockback_of_open_blocked_and_parried_hits()
        {
            P.ApplyPushback(Push(100f));
            // An open hit of 100 carries the player 54.52 m, matching the logged knockback factor
            // of 0.55 for poise 54.
            Assert.Equal(54.52f, Vector3.Distance(P.transform.position, Vector3.zero), 2);

            P.m_blocking = true;
            P.m_blockTimer = 0.5f;
            var blocked = Push(100f);
            P.Damage(blocked);
            // A block timer of 0.5 is scored as a plain block and 0.1 as a parry, and the two give
            // different knockback.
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
            // Stagger of 10 is cut to 6.335, the logged factor 0.63 at poise 54.
            Assert.Equal(6.335f, P.m_staggerDamage, 3);

            // Stagger from a blocked hit builds up inside the block, so the blocker's poise counts too.
            P.m_staggerDamage = 0f;
            PoiseCfg.ShieldAdds.Value = 20f;
            P.m_leftItem = Boot.Item005("ShieldWood", ItemDrop.ItemData.ItemType.Shield);
            P.m_leftItem.m_shared.m_blockPower = 70f;
            P.m_blocking = true;
            P.m_blockTimer = 0.5f;
            var hit = Push(0f);
            hit.m_damage.m_slash = 10f;
            P.Damage(hit);
            P.m_leftItem = null;
            // The shield's extra poise from ShieldAdds, counted inside the block, cuts the same 10
            // stagger further to 5.801.
            Assert.Equal(5.801f, P.m_staggerDamage, 3);
        }

        [Fact]
        public void Armor_tooltips_show_the_piece_and_worn_set_poise()
        {
            var chest = P.GetInventory().GetEquippedItems().First(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest);
            // The armour tooltip gains the piece's poise and the poise of the whole worn set, both
            // 54 with only this chest counting.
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
            // These pin exact outputs of the pure poise rules so that any change in a formula or
            // class boundary shows up here.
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
            Assert.Equal("SwordIron\nDamage: 30\nBlock: 20\nAttack stamina: 10", ItemDrop.ItemData.GetTooltip(P.m_rightItem, 1, false, 0f));
            PoiseCfg.Enabled.Value = false;
            var off = Push(100f);
            P.ApplyPushback(off);
            // The creature's hit and the hit with poise off both keep the 100 the game gave them.
            Assert.Equal((100f, 100f), (hit.m_pushForce, off.m_pushForce));
        }
        [Fact]
        public void A_running_attack_is_the_sprint_attack_with_its_lunge_and_scaled_range()
        {
            Cfg.VolRange.Value = 120f;
            // A press whose attack the game refuses for want of stamina keeps its adrenaline.
            Running(40f);
            P.m_stamina = 5f;
            // Five stamina is too little for the attack, and the refused press must not spend
            // adrenaline.
            Assert.False(P.StartAttack(null, false));
            Assert.Equal(40f, P.m_adrenaline);
            P.m_stamina = 100f;
            Running(50f);
            int mark = Booted.Mark();
            Assert.True(P.StartAttack(null, false));
            // The sprint attack spends 15 adrenaline (50 → 35) and 12.5 stamina (100 → 87.5).
            Assert.Equal((35f, 87.5f), (P.m_adrenaline, P.m_stamina));
            Assert.Equal(1.3f, Anim.speed, 3);
            // The sword's 2.0 m range times VolRange 120% gives 2.4.
            Assert.Equal(2.4f, Sprint.Current.m_attackRange, 3);
            for (int i = 0; i < 10; i++) Engine.Frame(0.02f);
            // The lunge speed is the logged step over its time, 2.5 m / 0.40 s = 6.25 m/s.
            Assert.Equal(6.25f, P.GetComponent<Rigidbody>().linearVelocity.z, 2);
            Engine.Run(1.2f, 0.02f);
            Assert.Equal(1f, Anim.speed);
            Assert.Contains("Sprint attack: Sword, combo hit 1, step 2.5 m over 0.40 s, swing x1.30", Booted.Since(mark)[0]);
            Assert.Contains(Booted.Since(mark), l => l.EndsWith("Sprint attack: hit trigger after 0.48 s"));
            Assert.Contains(Booted.Since(mark), l => l.Contains("Sprint attack ended (swing done): moved "));
        }

        [Fact]
        public void The_sprint_attack_plays_the_chosen_combo_hit_with_its_damage_bonus()
        {
            var boar = Creature(new Vector3(0f, 1f, 1.5f));
            // A plain swing first, then the same creature is used for the sprint attack with its
            // combo hit and bonus.
            SwingUntilTrigger(boar);
            Engine.Run(1f, 0.05f);
            Set("4 - Combo hit used", "Sword", 3);
            Set("2 - Sprint attack", "DamageBonusPercent", 50f);
            boar.m_health = 100f;
            // Ahead of where the lunge and the run carry the player by the hit.
            boar.transform.position = new Vector3(0f, 0.1f, 4.5f);
            Running(50f);
            SwingUntilTrigger(boar);
            Assert.Equal(2, Sprint.Current.m_currentAttackChainLevel);
            // Combo hit 3 shows as chain level 2, and the sword's 30 damage plus 50% takes 45 off,
            // leaving 55.
            Assert.Equal(55f, boar.m_health, 3);
        }

        [Fact]
        public void The_sprint_swing_plays_windup_strike_and_recovery_and_learns_its_hit_time()
        {
            Set("2 - Sprint attack", "StrikeSpeedBonusPercent", 100f);
            Set("2 - Sprint attack", "RecoverySpeedBonusPercent", -50f);
            Running(50f);
            Assert.True(P.StartAttack(null, false));
            var speeds = new List<float> { Anim.speed };
            for (int i = 0; i < 80; i++)
            {
                Engine.Frame(0.02f);
                if (Math.Abs(Anim.speed - speeds.Last()) > 0.001f) speeds.Add(Anim.speed);
            }
            // The swing speed goes windup 1.3, then strike 2.0 with +100%, then recovery 0.5 with
            // −50%, then back to 1.
            Assert.Equal(new[] { 1.3f, 2f, 0.5f, 1f }, speeds.Select(v => (float)Math.Round(v, 3)));

            Set("2 - Sprint attack", "StepTiming", Cfg.TimingWindup);
            int mark = Booted.Mark();
            Assert.True(P.StartAttack(null, false));
            // With step timing on the windup the step lasts 0.48 s, the hit trigger time the
            // earlier sprint swing logged.
            Assert.Contains("step 2.5 m over 0.48 s", Booted.Since(mark)[0]);
        }

        [Fact]
        public void Normal_swings_get_their_own_speeds_without_adrenaline_or_log()
        {
            Cfg.NormalWindup.Value = -20f;
            P.m_adrenaline = 50f;
            int mark = Booted.Mark();
            Assert.True(P.StartAttack(null, false));
            // A windup of −20% plays a normal swing at 0.8 and leaves adrenaline untouched.
            Assert.Equal((0.8f, 50f), (Anim.speed, P.m_adrenaline));
            Engine.Run(1.6f, 0.02f);
            Assert.Equal(1f, Anim.speed);
            Assert.DoesNotContain(Booted.Since(mark), l => l.Contains("Sprint attack"));
        }

        [Fact]
        public void Melee_swings_tilt_to_the_enemy_and_deal_scaled_knockback_and_stagger()
        {
            Cfg.KnockbackPercent.Value = 200f;
            Cfg.StaggerPercent.Value = 50f;
            Cfg.LogSwings.Value = true;
            var boar = Creature(new Vector3(0f, 2.2f, 2f));
            int mark = Booted.Mark();
            SwingUntilTrigger(boar);
            Assert.Equal(("lock", 30f), (Swing.LastWhy, Swing.LastTilt));
            Assert.Equal(0.5f, Swing.LastDir.y, 3);
            // The creature's centre above the player makes the lock tilt the swing by its 30°,
            // giving direction y = sin 30° = 0.5. The sword's 30 damage leaves 70 health,
            // StaggerPercent 50 leaves 15 stagger, and 200% knockback moves the creature 40 m.
            Assert.Equal(70f, boar.m_health, 3);
            Assert.Equal(15f, boar.m_staggerDamage, 3);
            Assert.Equal(40f, Vector3.Distance(boar.GetCenterPoint(), new Vector3(0f, 2.2f, 2f)), 3);
            Assert.Contains(Booted.Since(mark), l => l.EndsWith("swing Sword range=2.00 width=0.30 arc=90 tilt=30.0 (lock) hit=True creature=True"));
        }

        [Fact]
        public void A_hit_freezes_both_sides_and_shakes_the_camera()
        {
            Cfg.HitStopPercent.Value = 200f;
            Cfg.TargetFreeze.Value = 0.1f;
            Cfg.ShakeEnabled.Value = true;
            var boar = Creature(new Vector3(0f, 1f, 1.5f));
            SwingUntilTrigger(boar);
            // The creature's own tick of that frame has already taken 0.02 s off its freeze.
            Assert.Equal((0.3f, 0.08f), (P.m_freezeTimer, boar.m_freezeTimer));
            // HitStopPercent 200 gives the player 0.3 s of freeze and the camera a shake of 2.
            Assert.Equal(2f, GameCamera.instance.m_shake, 3);
        }

        [Fact]
        public void The_debug_view_shows_swings_and_enemy_bounds_and_toggles_on_its_key()
        {
            // Alt+F7 pressed over one frame toggles the debug view on.
            Input.Press(KeyCode.LeftAlt);
            Input.Press(KeyCode.F7);
            Engine.Frame();
            Input.Release(KeyCode.F7);
            Input.Release(KeyCode.LeftAlt);
            Assert.True(Cfg.ShowVol.Value);
            var boar = Creature(new Vector3(0f, 1f, 1.5f));
            Creature(new Vector3(0f, 1f, -3f));
            SwingUntilTrigger(boar);
            Engine.Frame(0.02f);
            // Only the swing is shown, and in green because it hit.
            Assert.Equal(Color.green, Assert.Single(DebugView.Shown).Colors[0]);
            var lines = UnityEngine.Object.FindObjectsOfType<LineRenderer>().Where(l => l.transform.parent?.name == "CombatEvolved_debug").ToList();
            // 22 + 12 debug lines exist, 12 of them white, with two creatures in the scene.
            Assert.Equal(22 + 12, lines.Count);
            Assert.Equal(12, lines.Count(l => l.startColor == Color.white));
            Engine.Run(2.1f, 0.1f);
            // After 2.1 s of frames the shown swing has gone.
            Assert.Empty(DebugView.Shown);
        }

        [Fact]
        public void Sprint_attack_rules_gates_categories_and_timing()
        {
            Running(10f);
            // No sprint attack is pending with adrenaline 10, when Decide is called with true, or
            // when the sword's combo hit is 0.
            Sprint.Decide(P, false);
            Assert.Null(Sprint.Pending);
            P.m_adrenaline = 50f;
            Sprint.Decide(P, true);
            Assert.Null(Sprint.Pending);
            Set("4 - Combo hit used", "Sword", 0);
            Sprint.Decide(P, false);
            Assert.Null(Sprint.Pending);

            var bow = Boot.Item005("Bow", ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft);
            bow.m_shared.m_attack = new Attack { m_attackType = Attack.AttackType.Projectile };
            var dual = Boot.Item005("AxeDual", ItemDrop.ItemData.ItemType.TwoHandedWeapon);
            dual.m_shared.m_attack = new Attack { m_attackAnimation = "DualAxes_swing" };
            var great = Boot.Item005("GreatSword", ItemDrop.ItemData.ItemType.TwoHandedWeapon);
            great.m_shared.m_attack = new Attack();
            great.m_shared.m_skillType = Skills.SkillType.Swords;
            // A projectile weapon has no category, dual axes are found by their animation name and
            // a two-handed sword by its skill.
            Assert.Equal(new[] { null, "DualAxes", "Greatsword" }, new[] { bow, dual, great }.Select(Sprint.CategoryOf));
            Assert.Equal(0.75f, Sprint.RampSpeed(0.5f, 1.5f, 2f, 0.5f), 4);
            // 0.6 / 1.3 = 0.4615 s of real windup.
            Assert.Equal(0.4615f, Sprint.WindupRealSeconds(0.6f, 1.3f, 1.3f, 1f), 4);
        }

        [Fact]
        public void Swing_rules_pitch_choice_and_hit_stop()
        {
            // Rising 1.2 over 2 forward is atan(0.6) = 30.96°.
            Assert.Equal(30.96f, Geo.PitchTo(1.2f, 2f), 2);
            Assert.Equal(20f, Geo.SlopePitch(new Vector3(0f, (float)Math.Cos(0.349f), -(float)Math.Sin(0.349f)), Vector3.forward), 1);
            // A look of about −20° (atan 0.364) comes back as −10 with these settings.
            Assert.Equal(-10f, Swing.LookPitch(Geo.PitchOf(new Vector3(0f, -0.364f, 1f)), 100f, 50f), 1);
            Assert.True(float.IsNaN(Swing.LockPitch("When needed", 0.3f, 2f, 0.6f)));
            // With no lock pitch (NaN) the look pitch is chosen, and its −40 comes back as −30.
            Assert.Equal(-30f, Swing.ChoosePitch(float.NaN, 0.5f, -40f, true, true, 30f, 30f, out string why));
            Assert.Equal("look", why);
            Assert.Equal(0f, Swing.HitStop(0.15f, 100f, 100f, true, false, true, 0.1f));
            Assert.Equal(0.25f, Swing.HitStop(0.15f, 100f, 100f, true, true, true, 0.1f), 4);
        }
        [Fact]
        public void Unload_ends_the_sprint_attack_and_removes_only_its_own_patches()
        {
            Running(50f);
            Assert.True(P.StartAttack(null, false));
            try
            {
                Engine.Message(Boot.Plugin<Plugin>(), "OnDestroy");
                // Unloading mid sprint attack clears it and puts the animation speed back to 1.
                Assert.Equal((null, 1f), (Sprint.Current, Anim.speed));
                var owners = Harmony.GetAllPatchedMethods().SelectMany(m => Harmony.GetPatchInfo(m).Owners).ToList();
                Assert.DoesNotContain(Plugin.GUID, owners);
                // The boss-buff plug-in's patches stay in place.
                Assert.Contains(Talretro.Bossbound.Plugin.GUID, owners);
            }
            finally
            {
                // Re-patching in finally restores this plug-in for later tests even if an
                // assertion fails.
                new Harmony(Plugin.GUID).PatchAll(typeof(Plugin).Assembly);
            }
        }
    }
}
