/*
 * Drives the CreatureComforts plugin inside a booted game host. Each fact spawns prefabs at its
 * own spot on the map, so facts stay out of each other's ranges, and calls private game methods
 * through reflection. It then checks positions, component fields, ZDO values and log lines. Every
 * fact shares the plugin's live ConfigFile and scene, so Dispose restores both afterwards. Log
 * checks take a Booted.Mark before acting and read only Booted.Since that mark, so output from
 * earlier facts cannot satisfy them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Talretro.CreatureComforts;
using Talretro.Host;
using UnityEngine;
using Xunit;
using CC = Talretro.CreatureComforts.Plugin;
using Object = UnityEngine.Object;

namespace Talretro.Tests
{
    /// <summary>
    /// Classes in the same xUnit collection never run in parallel, and every fact here changes one
    /// shared scene and one set of plugin settings.
    /// </summary>
    [Collection("game")]
    public class CreatureComfortsTests : IDisposable
    {
        /// <summary>
        /// Dispose destroys clones of only these prefabs. The set includes what the plugin itself
        /// produces (Boar from piglets, Chicken and ChickenEgg from hens, mushrooms from digging)
        /// as well as what facts spawn. The plain "target" objects are destroyed by their own
        /// facts.
        /// </summary>
        private static readonly HashSet<string> Prefabs = new HashSet<string> { "Boar", "Boar_piggy", "Hen", "Chicken", "ChickenEgg", "Hare", "Wolf", "Lox", "Asksvin", "Mushroom", "MushroomYellow", "straw_floor", "woodwall", "fire_pit", "vfx_dirt", "sfx_dirt" };
        /// <summary>
        /// Read anew on each use from the running plugin instance, so resets and reads reach the
        /// same entries the plugin consults.
        /// </summary>
        private static ConfigFile Config => Boot.Plugin<CC>().Config;

        public void Dispose()
        {
            // ToList snapshots the keys before the loop. Setting BoxedValue back to DefaultValue
            // undoes changes such as DogSpecies, FoodInterval or LogDetails that a fact made.
            foreach (var k in Config.Keys.ToList()) Config[k].BoxedValue = Config[k].DefaultValue;
            // Only instantiated copies carry the (Clone) suffix, so registered prefabs are never
            // touched. DestroyImmediate removes the clones now, before the next fact starts,
            // instead of at the end of a frame.
            foreach (var g in Object.FindObjectsOfType<GameObject>())
                if (g.name.EndsWith("(Clone)") && Prefabs.Contains(Utils.GetPrefabName(g))) Object.DestroyImmediate(g);
        }

        /// <summary>
        /// Creatures are tamed by default. Pieces, eggs and mushrooms have no Character, so the
        /// null-conditional call skips them.
        /// </summary>
        private static GameObject Spawn(string prefab, float x, float z, bool tame = true)
        {
            var g = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), new Vector3(x, 0f, z), Quaternion.identity);
            g.GetComponent<Character>()?.SetTamed(tame);
            return g;
        }
        /// <summary>
        /// Looks the method up on the runtime type, so private game methods such as Procreate,
        /// Follow or IsDue can be called directly. The boxed return value is what IsDue checks
        /// unbox.
        /// </summary>
        private static object Call(Component c, string method, params object[] args) => AccessTools.Method(c.GetType(), method).Invoke(c, args);
        private static ZDO Zdo(GameObject g) => g.GetComponent<ZNetView>().GetZDO();
        /// <summary>
        /// Gives a timestamp in ticks measured back from the network clock, the form the game keeps
        /// in ZDOs. For example, SecondsAgo(301) marks a pregnancy begun 301 s ago.
        /// </summary>
        private static long SecondsAgo(double s) => ZNet.instance.GetTime().AddSeconds(-s).Ticks;
        /// <summary>
        /// Clones the item data so that flags written to m_customData never reach the shared
        /// ObjectDB prefab. Each flag is stored with the value "1".
        /// </summary>
        private static ItemDrop.ItemData Item(string prefab, params string[] flags)
        {
            var it = ObjectDB.instance.m_items.Find(g => g.name == prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            foreach (var f in flags) it.m_customData[f] = "1";
            return it;
        }
        /// <summary>
        /// Uses the game's spawn counter around a point, which is how facts see what the plugin
        /// spawned, hatched or grew.
        /// </summary>
        private static int Near(string prefab, Vector3 at, float range) => SpawnSystem.GetNrOfInstances(ZNetScene.instance.GetPrefab(prefab), at, range);

        // ---------------------------------------------------------------- jobs

        [Fact]
        public void Loads_with_77_admin_only_settings_but_LogDetails_and_patches_24_methods()
        {
            // Pins the plugin's whole surface, 77 entries and 24 patched methods. Adding a setting
            // or a patch means updating these numbers.
            Assert.True(Booted.Logged("CreatureComforts 0.5.0 loaded"));
            Assert.Equal(77, Config.Count);
            // An entry counts as local when none of its ConfigurationManagerAttributes tags sets
            // IsAdminOnly. LogDetails must be the only such entry.
            var local = Config.Keys.Where(k => !Config[k].Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly)).ToList();
            Assert.Equal("LogDetails", Assert.Single(local).Key);
            // Counts only methods whose Harmony owners include this plugin's Guid, so patches by
            // other plugins in the host do not skew the total.
            Assert.Equal(24, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(CC.Guid)));
        }

        [Fact]
        public void Takes_over_the_predecessors_settings_but_not_its_old_defaults()
        {
            // Uses a fresh temporary folder, so neither the predecessor's file nor the new
            // ConfigFile touches the host's real configuration.
            var dir = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(dir, "talretro.animalhousebandry.cfg"),
                "[2 - Straw bonus]\nStrawRadius = 3\nBreedingSpeedMultiplierInStraw = 2\n[3 - PigHouse digging]\nDigSeconds = lots\n[6 - LoxHouse]\nSpecies = Lox,Troll\n");
            var c = new ConfigFile(Path.Combine(dir, "talretro.creaturecomforts.cfg"), false);
            // Keeps the static Migrated counter and a log mark, so the delta and the log check
            // cover only this fact and the finally block can undo the counter.
            int before = Migration.Migrated, mark = Booted.Mark();
            try
            {
                // Load reads the predecessor file before the Binds. Each Apply then overrides one
                // bound entry with the old value when it qualifies.
                Migration.Load(c);
                var radius = c.Bind("2 - Straw bonus", "StrawRadius", 1.5f, "");
                var breed = c.Bind("2 - Straw bonus", "BreedingSpeedMultiplierInStraw", 1.5f, "");
                var lox = c.Bind("6 - LoxHouse", "Species", "Lox,Asksvin", "");
                var dig = c.Bind("3 - PigHouse digging", "DigSeconds", 3f, "");
                Migration.Apply(radius, "2 - Straw bonus", "StrawRadius");
                Migration.Apply(breed, "2 - Straw bonus", "BreedingSpeedMultiplierInStraw");
                Migration.Apply(lox, "6 - LoxHouse", "Species");
                Migration.Apply(dig, "3 - PigHouse digging", "DigSeconds");
                // StrawRadius 3 and Species Lox,Troll are taken over.
                // BreedingSpeedMultiplierInStraw keeps 1.5 although the old file holds 2, as the
                // fact's name says old defaults are not carried. DigSeconds keeps 3 because "lots"
                // does not parse as a float.
                Assert.Equal((3f, 1.5f, "Lox,Troll", 3f), (radius.Value, breed.Value, lox.Value, dig.Value));
                // The unparsable DigSeconds value is reported on exactly one line. Migrated rises
                // by 2, one for each value actually carried over.
                Assert.Single(Booted.Since(mark), l => l.Contains("Migration: 3 - PigHouse digging/DigSeconds: "));
                Assert.Equal(2, Migration.Migrated - before);
            }
            finally
            {
                // Restores the shared static state: the counter, and the private static _old field
                // that Load filled. Clearing _old stops later calls from seeing this fact's file.
                Migration.Migrated = before;
                AccessTools.Field(typeof(Migration), "_old").SetValue(null, null);
            }
        }

        [Fact]
        public void A_changed_setting_is_seen_at_once()
        {
            var wolf = Spawn("Wolf", 200, 200);
            var target = new GameObject("target");
            target.transform.position = new Vector3(207, 0, 200);
            var ai = wolf.GetComponent<BaseAI>();
            // With the default DogSpecies, a Follow step toward a target 7 m away leaves the wolf
            // where it is.
            Call(ai, "Follow", target, 0.5f);
            Assert.Equal(200f, wolf.transform.position.x);
            // Once DogSpecies names Boar, the very next step moves the wolf 0.75 m, so the setting
            // is read on each call rather than captured at load.
            CC.DogSpecies.Value = "Boar";
            Call(ai, "Follow", target, 0.5f);
            Assert.Equal(200.75f, wolf.transform.position.x, 3);
            Object.DestroyImmediate(target);
        }

        [Fact]
        public void Straw_pieces_are_registered_while_they_stand()
        {
            // The registration line is written only while LogDetails is on.
            CC.LogDetails.Value = true;
            int mark = Booted.Mark();
            var straw = Spawn("straw_floor", 50, 50);
            var boar = Spawn("Boar", 50.5f, 51);
            Assert.Contains(Booted.Since(mark), l => l.Contains("Straw registered: straw_floor(Clone)"));
            // At.At is true for a boar 0.5 m and 1 m off the floor piece. Once the piece is
            // destroyed it turns false straight away, without a frame passing.
            Assert.True(Straw.At(boar.transform));
            Object.DestroyImmediate(straw);
            Assert.False(Straw.At(boar.transform));
        }

        [Fact]
        public void The_world_opening_reports_straw_pieces_and_breeders()
        {
            // Reads lines logged during the boot itself, not since a mark. The world-opening
            // report lists the straw pieces and the species with Procreation, and no drop prefab
            // lookup failed.
            Assert.True(Booted.Logged("CreatureComforts: straw/hay/nest pieces: straw_floor [matches]"));
            Assert.True(Booted.Logged("CreatureComforts: animals with Procreation: Boar, Hen(hen)"));
            Assert.False(Booted.Logged("drop prefab not found"));
        }

        [Fact]
        public void Boars_on_straw_breed_faster()
        {
            Spawn("straw_floor", 60, 60);
            var p = Spawn("Boar", 60, 60).GetComponent<Procreation>();
            // On straw, Procreate sets a 200 s pregnancy and 6 love points.
            Call(p, "Procreate");
            Assert.Equal((200f, 6), (p.m_pregnancyDuration, p.m_requiredLovePoints));
            // Moved 5 m off the straw, the same call sets 300 and 9. The values are worked out
            // again on every call from the current position and are not kept from the last one.
            p.transform.position = new Vector3(65, 0, 60);
            Call(p, "Procreate");
            Assert.Equal((300f, 9), (p.m_pregnancyDuration, p.m_requiredLovePoints));
        }

        [Fact]
        public void Piglets_on_straw_grow_up_faster()
        {
            Spawn("straw_floor", 70, 70);
            var onStraw = Spawn("Boar_piggy", 70, 70).GetComponent<Growup>();
            var off = Spawn("Boar_piggy", 80, 70).GetComponent<Growup>();
            // The spawn times are backdated only after one frame has run.
            Engine.Frame();
            foreach (var g in new[] { onStraw, off }) Zdo(g.gameObject).Set(ZDOVars.s_spawnTime, SecondsAgo(2500));
            // After 2500 s of age, only the piglet on straw has grown. Its growTime reads 3000 and
            // a Boar now stands at its spot, while none stands at the other piglet's spot 10 m
            // away.
            Call(onStraw, "GrowUpdate");
            Call(off, "GrowUpdate");
            Assert.Equal(3000f, onStraw.m_growTime);
            Assert.Equal(1, Near("Boar", new Vector3(70, 0, 70), 1f));
            Assert.Equal(0, Near("Boar", new Vector3(80, 0, 70), 1f));
        }

        [Fact]
        public void A_tame_boar_digs_up_a_mushroom_and_stands_still_meanwhile()
        {
            var boar = Spawn("Boar", 90, 90);
            // Level 3, a feeding just now, and a last dig under the talretro_pig_last key 10000 s
            // ago set the boar up for foraging.
            boar.GetComponent<Character>().m_level = 3;
            Assert.NotNull(boar.GetComponent<PigForager>());
            var z = Zdo(boar);
            z.Set(ZDOVars.s_tameLastFeeding, SecondsAgo(0));
            z.Set("talretro_pig_last".GetStableHashCode(), SecondsAgo(10000));
            // Steps up to 60 frames of 0.1 s until the boar's instance ID appears in the static
            // Digging set.
            for (int i = 0; i < 60 && !PigForager.Digging.Contains(boar.GetInstanceID()); i++) Engine.Frame(0.1f);
            Assert.Contains(boar.GetInstanceID(), PigForager.Digging);
            Assert.True(boar.GetComponent<Animator>().GetBool("consume"));
            var at = boar.transform.position;
            // While it digs, an idle step must leave the boar exactly where it is.
            Call(boar.GetComponent<BaseAI>(), "IdleMovement", 0.5f);
            Assert.Equal(at, boar.transform.position);
            // 4.5 s later digging has ended, and one or two mushrooms of either kind lie within 2
            // m of the spot.
            Engine.Run(4.5f, 0.1f);
            Assert.DoesNotContain(boar.GetInstanceID(), PigForager.Digging);
            Assert.InRange(Near("Mushroom", at, 2f) + Near("MushroomYellow", at, 2f), 1, 2);
            Assert.True(Booted.Logged("PigHouse effects: dirt = vfx_dirt, sound = sfx_dirt"));
        }

        [Fact]
        public void Boars_eat_a_wider_diet()
        {
            var boar = Spawn("Boar", 100, 100).GetComponent<MonsterAI>();
            var wolf = Spawn("Wolf", 105, 100).GetComponent<MonsterAI>();
            // The boar accepts Bread, Fish1 and Mushroom but refuses RawMeat and BarleySeeds. The
            // wolf refusing Bread shows that the wider diet applies to boars only.
            var eats = new[] { "Bread", "RawMeat", "BarleySeeds", "Fish1", "Mushroom" }.Select(n => boar.CanConsume(Item(n)));
            Assert.Equal(new[] { true, false, false, true, true }, eats);
            Assert.False(wolf.CanConsume(Item("Bread")));
        }

        [Fact]
        public void Boars_search_food_further_and_at_the_set_interval()
        {
            // With FoodInterval set to 4, the boar searches 8 m every 4 s, while the wolf keeps
            // its own 5 m and 10 s.
            CC.FoodInterval.Value = 4f;
            var boar = Spawn("Boar", 110, 110).GetComponent<MonsterAI>();
            var wolf = Spawn("Wolf", 115, 110).GetComponent<MonsterAI>();
            Assert.Equal((8f, 4f), (boar.m_consumeSearchRange, boar.m_consumeSearchInterval));
            Assert.Equal((5f, 10f), (wolf.m_consumeSearchRange, wolf.m_consumeSearchInterval));
        }

        [Fact]
        public void A_following_wolf_runs_when_far_walks_in_to_ApproachTo_and_then_waits()
        {
            var wolf = Spawn("Wolf", 120, 120);
            var ai = wolf.GetComponent<BaseAI>();
            var target = new GameObject("target");
            target.transform.position = new Vector3(140, 0, 120);
            // From 20 m out, one 0.5 s step covers 3 m.
            Call(ai, "Follow", target, 0.5f);
            Assert.Equal(123f, wolf.transform.position.x, 3);
            // Forty more steps bring the wolf to rest 6 m from the target.
            for (int i = 0; i < 40; i++) Call(ai, "Follow", target, 0.5f);
            Assert.Equal(6f, Vector3.Distance(wolf.transform.position, target.transform.position), 3);
            // Shifting the target 1.5 m keeps the gap within the waiting band, so the next step
            // does not move the wolf.
            target.transform.position += new Vector3(1.5f, 0, 0);
            var at = wolf.transform.position;
            Call(ai, "Follow", target, 0.5f);
            Assert.Equal(at, wolf.transform.position);
            Object.DestroyImmediate(target);
        }

        [Fact]
        public void Tame_lox_do_no_damage_to_buildings_and_each_case_is_logged_once()
        {
            var wall = Spawn("woodwall", 130, 130).GetComponent<WearNTear>();
            // Builds a 30-damage hit from a freshly spawned attacker 1 m from the wall. Lox and
            // Wolf are in the cleanup set.
            HitData Hit(string by) { var h = new HitData(); h.m_damage.m_damage = 30f; h.SetAttacker(Spawn(by, 131, 130).GetComponent<Character>()); return h; }
            int mark = Booted.Mark();
            // Two tame Lox hits leave the wall at full health, and a tame Wolf hit takes 30 off
            // it.
            wall.RPC_Damage(0, Hit("Lox"));
            wall.RPC_Damage(0, Hit("Lox"));
            Assert.Equal(100f, wall.m_health);
            wall.RPC_Damage(0, Hit("Wolf"));
            Assert.Equal(70f, wall.m_health);
            var lines = Booted.Since(mark);
            // Each species-and-piece combination is logged once, so the two Lox hits give one
            // BLOCKED line.
            Assert.Single(lines, l => l.Contains("LoxHouse: BLOCKED building hit by tame Lox on woodwall (hitType Undefined, damage 30); logged once per combination"));
            Assert.Single(lines, l => l.Contains("LoxHouse: not blocked building hit by tame Wolf on woodwall"));
        }

        [Fact]
        public void Hens_on_straw_lay_faster()
        {
            Spawn("straw_floor", 140, 140);
            var hen = Spawn("Hen", 140, 140).GetComponent<Procreation>();
            // On straw, a hen gets a 200 s pregnancy and 3 love points.
            Call(hen, "Procreate");
            Assert.Equal((200f, 3), (hen.m_pregnancyDuration, hen.m_requiredLovePoints));
        }

        [Fact]
        public void A_hen_at_max_population_lays_an_infertile_egg()
        {
            CC.LogDetails.Value = true;
            // Four hens placed 0.5 m apart form the population that the hen's count checks against
            // its cap of 4.
            var hens = Enumerable.Range(0, 4).Select(i => Spawn("Hen", 150 + i * 0.5f, 150)).ToList();
            var hen = hens[0].GetComponent<Procreation>();
            var z = Zdo(hens[0]);
            // Procreate is called up to 100 times until the first hen's pregnant timestamp is set.
            // Backdating it by 301 s then lets the next call lay an egg.
            for (int i = 0; i < 100 && z.GetLong(ZDOVars.s_pregnant, 0L) == 0L; i++) Call(hen, "Procreate");
            Assert.NotEqual(0L, z.GetLong(ZDOVars.s_pregnant, 0L));
            z.Set(ZDOVars.s_pregnant, SecondsAgo(301));
            int mark = Booted.Mark();
            Call(hen, "Procreate");
            var egg = Object.FindObjectsOfType<ItemDrop>().Single(d => d.name == "ChickenEgg(Clone)");
            // At the cap, the egg is marked henhouse.infertile, and the log line gives the counts
            // used: 4 layers plus 0 fertile eggs against a cap of 4.
            Assert.Equal("1", egg.m_itemData.m_customData["henhouse.infertile"]);
            Assert.Contains(Booted.Since(mark), l => l.Contains("Egg laid (ChickenEgg): INFERTILE (layers 4 + fertile eggs 0 vs cap 4)"));
        }

        [Fact]
        public void Infertile_eggs_never_hatch()
        {
            var infertile = Spawn("ChickenEgg", 160, 160).GetComponent<ItemDrop>();
            infertile.m_itemData.m_customData["henhouse.infertile"] = "1";
            Spawn("ChickenEgg", 170, 160);
            // Runs 70 s of game time in 0.5 s steps.
            Engine.Run(70f, 0.5f);
            // Unity's overloaded != treats a destroyed object as null, so this proves the flagged
            // egg still exists. The plain egg 10 m away has been replaced by one Chicken.
            Assert.True(infertile != null);
            Assert.Equal(0, Near("ChickenEgg", new Vector3(170, 0, 160), 1f));
            Assert.Equal(1, Near("Chicken", new Vector3(170, 0, 160), 1f));
        }

        [Fact]
        public void Eggs_laid_on_straw_hatch_faster()
        {
            var egg = Spawn("ChickenEgg", 180, 180);
            egg.GetComponent<ItemDrop>().m_itemData.m_customData["henhouse.straw"] = "1";
            var plain = Spawn("ChickenEgg", 185, 180);
            // The straw flag is set before this frame. After it, the flagged egg's growTime is 40
            // against the plain egg's 60.
            Engine.Frame();
            Assert.Equal(40f, egg.GetComponent<EggGrow>().m_growTime, 3);
            Assert.Equal(60f, plain.GetComponent<EggGrow>().m_growTime);
        }

        [Fact]
        public void Flagged_eggs_tell_it_in_hover_text_and_tooltip()
        {
            var egg = Spawn("ChickenEgg", 190, 190).GetComponent<ItemDrop>();
            egg.m_itemData.m_customData["henhouse.infertile"] = "1";
            // An infertile egg ends both its hover text and its item tooltip with a grey line.
            Assert.EndsWith("\n<color=#a0a0a0>infertile - will never hatch</color>", egg.GetComponent<EggGrow>().GetHoverText());
            Assert.EndsWith("\n<color=#a0a0a0>Infertile: will never hatch</color>", ItemDrop.ItemData.GetTooltip(egg.m_itemData, 1, false, 0f));
            var warm = Item("ChickenEgg", "henhouse.straw", "creaturecomforts.warm");
            // An egg carrying both henhouse.straw and creaturecomforts.warm gets one combined line
            // rather than two.
            Assert.EndsWith("\n<color=#c8b060>Laid on straw and by a warm mother: hatches faster</color>", ItemDrop.ItemData.GetTooltip(warm, 1, false, 0f));
        }

        [Fact]
        public void A_hen_about_to_lay_walks_to_straw_and_waits_for_it()
        {
            CC.HenSeekMaxWait.Value = 2f;
            Spawn("straw_floor", 210, 200);
            var hen = Spawn("Hen", 200, 200);
            // A pregnancy 301 s old makes the hen about to lay. Its idle step then goes 0.75 m
            // straight toward the straw 10 m east.
            Zdo(hen).Set(ZDOVars.s_pregnant, SecondsAgo(301));
            Call(hen.GetComponent<BaseAI>(), "IdleMovement", 0.5f);
            Assert.Equal(new Vector3(200.75f, 0, 200), hen.transform.position);
            var p = hen.GetComponent<Procreation>();
            // IsDue stays false while the hen waits for the straw. It turns true after 2.1 s, just
            // past the HenSeekMaxWait of 2 s.
            Assert.False((bool)Call(p, "IsDue"));
            Engine.Run(2.1f, 0.1f);
            Assert.True((bool)Call(p, "IsDue"));
        }

        [Fact]
        public void An_idle_tame_asksvin_walks_to_a_fire()
        {
            Spawn("fire_pit", 228, 220);
            var asksvin = Spawn("Asksvin", 220, 220);
            // An idle step moves the tame asksvin 0.75 m straight toward the fire pit 8 m east.
            Call(asksvin.GetComponent<BaseAI>(), "IdleMovement", 0.5f);
            Assert.Equal(new Vector3(220.75f, 0, 220), asksvin.transform.position);
        }

        [Fact]
        public void Eggs_stack_only_with_eggs_of_the_same_marks()
        {
            var inv = new Inventory("pen", null, 4, 2);
            // Reads the private item list, so stack sizes can be checked directly.
            var items = (List<ItemDrop.ItemData>)AccessTools.Field(typeof(Inventory), "m_inventory").GetValue(inv);
            // A plain egg and two infertile eggs give stacks 1 and 2. Infertile eggs merge with
            // each other but not with the plain one.
            Assert.True(inv.AddItem(Item("ChickenEgg")));
            Assert.True(inv.AddItem(Item("ChickenEgg", "henhouse.infertile")));
            Assert.True(inv.AddItem(Item("ChickenEgg", "henhouse.infertile")));
            // A straw egg cannot join the plain egg's slot at (0,0), and IsSameType also tells the
            // two apart.
            Assert.False(inv.AddItem(Item("ChickenEgg", "henhouse.straw"), new Vector2i(0, 0)));
            Assert.Equal(new[] { 1, 2 }, items.Select(i => i.m_stack));
            Assert.False(Item("ChickenEgg").IsSameType(Item("ChickenEgg", "henhouse.straw")));
        }

        [Fact]
        public void Creatures_slide_on_slopes_steeper_than_their_limit()
        {
            // A wild hare slides above 80 degrees and a tame boar above 60, while the local player
            // keeps 90.
            Assert.Equal(80f, Spawn("Hare", 240, 240, tame: false).GetComponent<Character>().GetSlideAngle());
            Assert.Equal(60f, Spawn("Boar", 245, 240).GetComponent<Character>().GetSlideAngle());
            Assert.Equal(90f, Boot.LocalPlayer.GetSlideAngle());
        }

        [Fact]
        public void Hares_hop()
        {
            var hare = Spawn("Hare", 250, 250, tame: false);
            Assert.Equal(6f, hare.GetComponent<Character>().m_jumpForce);
            // m_jumpInterval is private, so it is read through reflection.
            Assert.Equal(3f, AccessTools.Field(typeof(BaseAI), "m_jumpInterval").GetValue(hare.GetComponent<BaseAI>()));
        }

        [Fact]
        public void Detail_logs_only_with_LogDetails()
        {
            var hare = Spawn("Hare", 260, 260, tame: false).GetComponent<Character>();
            int mark = Booted.Mark();
            // Both checks read from the same mark. Only the later call, made with LogDetails on,
            // may add the ClimbLimit line.
            hare.GetSlideAngle();
            Assert.DoesNotContain(Booted.Since(mark), l => l.Contains("ClimbLimit:"));
            CC.LogDetails.Value = true;
            hare.GetSlideAngle();
            Assert.Contains(Booted.Since(mark), l => l.Contains("ClimbLimit: Hare (wild) slides above 80 degrees"));
        }

        [Fact]
        public void Name_lists_and_multipliers_combine_as_described()
        {
            // Tokens splits on commas and semicolons, trims each part and drops empty ones; null
            // gives an empty list. NameHas matches regardless of case inside a clone name.
            Assert.Equal(new[] { "Boar", "Wolf" }, Core.Tokens(" Boar, ;Wolf "));
            Assert.Empty(Core.Tokens(null));
            Assert.True(Core.NameHas("Boar(Clone)", new[] { "boar" }));
            // Combine(2, 1.5) gives the CombinedMax of 2.5. With the max at 2, Combine(1.5, 1.5)
            // gives 2 and Combine(3, 0.5) still gives 3.
            CC.CombinedMax.Value = 2.5f;
            Assert.Equal(2.5f, Core.Combine(2f, 1.5f));
            CC.CombinedMax.Value = 2f;
            Assert.Equal((2f, 3f), (Core.Combine(1.5f, 1.5f), Core.Combine(3f, 0.5f)));
            // The mushrooms at 270 and 275 lie within 8 m of the point and the one at 290 lies 20
            // m away, so CountLoose gives 2.
            Spawn("Mushroom", 270, 270); Spawn("MushroomYellow", 275, 270); Spawn("Mushroom", 290, 270);
            Assert.Equal(2, Core.CountLoose(new Vector3(270, 0, 270), 8f, "Mushroom", "MushroomYellow"));
        }

        // ---------------------------------------------------------------- rules

        [Fact]
        public void Not_loaded_beside_an_incompatible_plugin()
        {
            int mark = Booted.Mark();
            // Loading a plugin with the talretro.henhouse GUID alongside CreatureComforts makes
            // the chainloader refuse CreatureComforts with the incompatibility line.
            Chainloader.Load(new[] { typeof(HenHouse).Assembly, typeof(CC).Assembly });
            Assert.Contains(Booted.Since(mark), l => l.Contains("Could not load [CreatureComforts 0.5.0] because it is incompatible with: talretro.henhouse"));
            Object.DestroyImmediate(Chainloader.PluginInfos["talretro.henhouse"].Instance);
            Chainloader.PluginInfos.Remove("talretro.henhouse");
        }

        /// <summary>
        /// Exists only to carry the GUID that CreatureComforts names as incompatible.
        /// </summary>
        [BepInEx.BepInPlugin("talretro.henhouse", "HenHouse", "1.0.0")]
        private sealed class HenHouse : BepInEx.BaseUnityPlugin { }

        [Fact]
        public void A_Procreate_of_another_shape_is_left_alone_with_an_error()
        {
            int mark = Booted.Mark();
            // A body holding a lone ret has none of the instructions Rewrite looks for.
            var il = new List<CodeInstruction> { new CodeInstruction(System.Reflection.Emit.OpCodes.Ret) };
            // Rewrite returns the same list object unchanged and logs the zero counts it found.
            Assert.Same(il, HenProcreate_Patch.Rewrite(il));
            Assert.Single(il);
            Assert.Contains(Booted.Since(mark), l => l.Contains("Procreation.Procreate does not look as expected (max 0, counts 0, instantiate 0); patch skipped"));
        }

        [Fact]
        public void Only_tame_attackers_on_pieces_are_held_back()
        {
            // A wild Lox hit on a wall lands in full, taking health from 100 to 70.
            var wild = new HitData(); wild.m_damage.m_damage = 30f; wild.SetAttacker(Spawn("Lox", 301, 300, tame: false).GetComponent<Character>());
            var wall = Spawn("woodwall", 300, 300).GetComponent<WearNTear>();
            wall.RPC_Damage(0, wild);
            Assert.Equal(70f, wall.m_health);
            var tame = new HitData(); tame.m_damage.m_damage = 5f; tame.SetAttacker(Spawn("Lox", 305, 300).GetComponent<Character>());
            var rock = new GameObject("rock").AddComponent<Destructible>();
            // A tame Lox hit on a plain Destructible also lands and leaves health at 5, so only
            // hits on building pieces are held back.
            rock.RPC_Damage(0, tame);
            Assert.Equal(5f, rock.m_health);
            Object.DestroyImmediate(rock.gameObject);
        }
    }
}
