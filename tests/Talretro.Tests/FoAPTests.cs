/*
 * Runs the plugin inside a live game host under xUnit and checks how it behaves in play. Each test
 * makes items on the local player, drives the inventory screen, forge, input and game loop, and
 * checks damage, armor, stamina, status effects, forge odds, panel text, logging, server sync and
 * weapon glow. Items made through Item are recorded so that Dispose can remove them, equip the
 * player's earlier gear again, clear the station and extra idols, and reset every changed setting.
 * Tests change settings through Cfg and read results through Plan, Forge and game objects, so each
 * setting is changed before the value that depends on it is read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Talretro.FoAP;
using Talretro.Host;
using UnityEngine;
using Xunit;

namespace Talretro.Tests
{
    /// <summary>
    /// xUnit never runs tests of one collection in parallel, and these tests all share one local
    /// player, one inventory screen and one config file.
    /// </summary>
    [Collection("game")]
    public class FoAPTests : IDisposable
    {
        private static Player P => Boot.LocalPlayer;
        private static InventoryGui Gui => InventoryGui.instance;
        private static ConfigFile Config => Boot.Plugin<Plugin>().Config;
        private readonly List<ItemDrop.ItemData> _items = new List<ItemDrop.ItemData>();
        /// <summary>
        /// Read when xUnit builds the instance, which it does once per test, so this holds what the
        /// player wore before the test began. Dispose equips these items again after removing the
        /// test's own items.
        /// </summary>
        private readonly List<ItemDrop.ItemData> _worn = P.GetInventory().GetEquippedItems();

        /// <summary>
        /// Hides the screen first so no open forge panel is showing when items go away. Each test
        /// item is unequipped before it is removed, so no removed item stays worn. The short run at
        /// the end lets gear-dependent effects catch up before the next test.
        /// </summary>
        public void Dispose()
        {
            Gui.Hide();
            foreach (var it in _items) { P.UnequipItem(it); P.GetInventory().RemoveItem(it); }
            foreach (var it in _worn) P.EquipItem(it);
            P.SetCraftingStation(null);
            // ExtraWanted is static forge state. If it were left nonzero, the next test would
            // start with other odds and other panel text.
            Forge.ExtraWanted = 0;
            // Equals compares the boxed values by value rather than by reference, so only entries
            // that really differ from their default are written back.
            foreach (var k in Config.Keys.ToList())
                if (!Equals(Config[k].BoxedValue, Config[k].DefaultValue)) Config[k].BoxedValue = Config[k].DefaultValue;
            Engine.Run(0.3f, 0.1f);
        }

        /// <summary>
        /// The item data is cloned, so the quality set here lands on a new item and not on the
        /// prefab's own. Values under m_shared that tests change are not undone here, and the tests
        /// reset them in finally blocks.
        /// </summary>
        private ItemDrop.ItemData Item(string prefab, int quality, bool wear = false)
        {
            var it = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            it.m_quality = quality;
            _items.Add(it);
            if (wear) P.EquipItem(it); else P.GetInventory().AddItem(it);
            return it;
        }

        /// <summary>
        /// Matches by the object name of the crafted item. First throws if no recipe makes the
        /// prefab.
        /// </summary>
        private static Recipe RecipeOf(string prefab) => ObjectDB.instance.m_recipes.First(r => r.m_item.name == prefab);

        // At the Forge with the Upgrade tab open and the item selected for upgrade.
        private static void AtForge(ItemDrop.ItemData it)
        {
            // The upgrade tab needs a crafting station. The last Frame lets the panel draw the
            // selection, so tests can read its text right away.
            P.SetCraftingStation(Boot.Forge);
            Gui.Show(null, 1);
            Gui.OnTabUpgradePressed();
            Gui.OnSelectedRecipe(RecipeOf(it.m_dropPrefab.name), it);
            Engine.Frame();
        }

        /// <summary>
        /// Adding or removing a setting, an admin-only tag or a patch owned by the plugin's GUID
        /// changes these counts: 133 settings, 118 of them admin-only and 23 patched methods.
        /// </summary>
        [Fact]
        public void Loads_with_its_settings_patches_and_power_plan()
        {
            Assert.True(Booted.Logged("FoAP 1.8.14 loaded"));
            Assert.True(Booted.Logged("Power plan applied to 10 Forge items (1 idol swaps)"));
            Assert.Equal(133, Config.Count);
            Assert.Equal(118, Config.Keys.Count(k => Config[k].Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly)));
            Assert.Equal(23, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.GUID)));
        }

        [Fact]
        public void Power_plan_sets_tiers_caps_overrides_and_idol_swaps()
        {
            // A shield counts as armor here, with tier 0 and a cap of 24.
            var sword = Plan.Items["SwordIron"];
            Assert.Equal((2, ItemKind.Weapon, 26), (sword.Tier, sword.Kind, sword.MaxLevel));
            Assert.Equal((7, 16), (Plan.Items["AtgeirGold"].Tier, Plan.Items["AtgeirGold"].MaxLevel));
            Assert.Equal((0, ItemKind.Armor, 24), (Plan.Items["ShieldWood"].Tier, Plan.Items["ShieldWood"].Kind, Plan.Items["ShieldWood"].MaxLevel));
            Assert.True(Plan.Items["HelmetTrollLeather"].HasOv);
            // Read before the override changes. The later assertion reads this same requirement
            // object, so the idol swap edits the recipe in place.
            var req = RecipeOf("HelmetTrollLeather").m_resources[0];
            Assert.Equal("Upgrader1Armor", req.m_resItem.name);

            // An unknown idol warns and puts the recipe's own idol back.
            int mark = Booted.Mark();
            // Setting ItemOverrides rebuilds the plan at once, and the log lines appear without
            // running the game. The unknown idol is reported and the recipe gets Upgrader2Armor
            // back, yet the level 30 from the same entry still applies.
            Cfg.ItemOverrides.Value = "HelmetTrollLeather:UpgraderXArmor:30:-";
            Assert.Contains(Booted.Since(mark), l => l.Contains("HelmetTrollLeather: ItemOverrides idol 'UpgraderXArmor' not found, keeping Upgrader2Armor"));
            Assert.Contains(Booted.Since(mark), l => l.Contains("Power plan applied to 10 Forge items (1 idol swaps)"));
            Assert.Equal("Upgrader2Armor", req.m_resItem.name);
            Assert.Equal(30, Plan.Items["HelmetTrollLeather"].MaxLevel);
        }

        [Fact]
        public void Weapon_damage_past_the_stock_max_follows_the_curve()
        {
            // Damage at quality 15 comes from the curve, 143 slash, against 100 at quality 4. With
            // the plugin disabled the same item gives 210.
            var sword = Item("SwordIron", 15, wear: true);
            Assert.Equal(143f, sword.GetDamage(15, 0f).m_slash);
            Assert.Equal(100f, sword.GetDamage(4, 0f).m_slash);
            // A swing's hit takes the damage at the sword's own quality.
            var boar = new GameObject("Boar").AddComponent<Character>();
            // Placed one metre up and one ahead in the player's facing, so the swing reaches it.
            // The drop from 1000 to 857 is exactly 143, the curve's damage at quality 15.
            boar.transform.position = P.transform.position + P.transform.rotation * new Vector3(0f, 1f, 1f);
            boar.m_health = 1000f;
            Assert.True(P.StartAttack(null, false));
            Engine.Run(1.5f, 0.05f);
            // m_health is a plain field, so it can still be read after the object is destroyed.
            UnityEngine.Object.DestroyImmediate(boar.gameObject);
            Assert.Equal(857f, boar.m_health);
            Cfg.Enabled.Value = false;
            Assert.Equal(210f, sword.GetDamage(15, 0f).m_slash);
        }

        [Fact]
        public void Armor_past_the_stock_max_follows_the_curve()
        {
            Assert.Equal(38f, Item("ArmorBronzeChest", 13).GetArmor(13, 0f));
            Assert.Equal(20f, Item("ArmorBronzeChest", 4).GetArmor(4, 0f));
        }

        [Fact]
        public void Block_power_grows_for_shields_and_two_handed_weapons_only()
        {
            // The expected block power is 24 for the shield at quality 13 and 67 for the
            // two-handed atgeir at quality 12.
            Assert.Equal(24f, Item("ShieldWood", 13).GetBaseBlockPower(13));
            Assert.Equal(67f, Item("AtgeirGold", 12).GetBaseBlockPower(12));
            // A shield's armor stays stock; a one-handed weapon keeps its block power.
            Assert.Equal(0f, Item("ShieldWood", 13).GetArmor(13, 0f));
            var sword = Item("SwordIron", 15);
            // m_shared values outlive the item, so the finally block puts the block power back to
            // 0.
            sword.m_shared.m_blockPower = 10f;
            try
            {
                Assert.Equal(10f, sword.GetBaseBlockPower(15));
                // With the two-handed-only rule off, the one-handed sword's block power grows past
                // its stock 10.
                Cfg.WeaponBlockTwoHandedOnly.Value = false;
                Assert.True(sword.GetBaseBlockPower(15) > 10f);
            }
            finally { sword.m_shared.m_blockPower = 0f; }
        }

        [Fact]
        public void Refined_weapons_make_attacks_cheaper()
        {
            // Every expected cost is about 0.914 of its stock value at quality 15: stamina 20
            // becomes 18.287, eitr 10 becomes 9.143, draw 5 becomes 4.572 and reload 10 becomes
            // 9.143.
            var sword = Item("SwordIron", 15, wear: true);
            var a = sword.m_shared.m_attack;
            a.m_attackEitr = 10f; a.m_drawStaminaDrain = 5f; a.m_reloadStaminaDrain = 10f;
            try
            {
                // Start is called first so GetAttackStamina has an attack in progress to read.
                a.Start(P, sword, null);
                Assert.Equal(18.287f, a.GetAttackStamina(), 3);
                Assert.Equal(9.143f, Attack.GetAttackEitr(P, sword), 3);
                Assert.Equal(4.572f, sword.GetDrawStaminaDrain(), 3);
                P.QueueReloadAction();
                // The reload drain is only visible in the player's private action queue, which is
                // read through reflection. Clearing the queue keeps the queued reload from running
                // later.
                var queue = (List<Player.MinorActionData>)AccessTools.Field(typeof(Player), "m_actionQueue").GetValue(P);
                Assert.Equal(9.143f, queue.Last().m_staminaDrain, 3);
                queue.Clear();
            }
            finally { a.m_attackEitr = a.m_drawStaminaDrain = a.m_reloadStaminaDrain = 0f; }
        }

        [Fact]
        public void Tooltips_show_scaled_costs_and_put_the_shared_values_back()
        {
            var sword = Item("SwordIron", 15);
            // The tooltip shows the scaled cost, 18.3. m_attackStamina reads 20 again afterwards,
            // so any scaling used for the text is undone.
            string tip = ItemDrop.ItemData.GetTooltip(sword, 15, false, 0f, 1, true);
            Assert.Contains("Damage: 143", tip);
            Assert.Contains("Attack stamina: 18.3", tip);
            Assert.Equal(20f, sword.m_shared.m_attack.m_attackStamina);
            // Only numbers with a dot are rounded to two places; 1.5 stays as it is and the
            // comma-separated 3,14159 is left whole.
            Assert.Equal("x 12.35, 1.5 and 3,14", Plan.Tidy("x 12.3456, 1.5 and 3,14159", 2));
        }
    
        [Fact]
        public void Heavy_armor_loses_part_of_its_penalty_and_light_armor_gains_speed()
        {
            Item("HelmetIron", 12, wear: true);
            Item("ArmorLeatherChest", 14, wear: true);
            // The 0.0125 is expected only while HeavySpeedEnabled is on, since turning it off
            // drops just that term; the 0.005 from the leather chest stays.
            Assert.Equal(-0.05f + 0.0125f + 0.005f, P.GetEquipmentMovementModifier(), 5);
            Cfg.HeavySpeedEnabled.Value = false;
            Assert.Equal(-0.05f + 0.005f, P.GetEquipmentMovementModifier(), 5);
        }

        [Fact]
        public void Class_mastery_gives_its_effect_and_max_health_while_the_armor_is_refined()
        {
            // The status effect is looked up by the stable hash of its name. hp0 is the max health
            // read before any test armor is worn.
            int se = "FoAP_ArmorClass".GetStableHashCode();
            P.GetTotalFoodValue(out float hp0, out _, out _);
            var helmet = Item("HelmetIron", 20, wear: true);
            Item("ArmorIronChest", 20, wear: true);
            Item("ArmorIronLegs", 20, wear: true);
            Engine.Run(0.3f, 0.1f);
            // Three iron pieces at quality 20 give rank II, which adds 10% health regen and a 0.04
            // slash modifier.
            var fx = (SE_Stats)P.GetSEMan().GetStatusEffect(se);
            Assert.Equal("Class Mastery II", fx.m_name);
            Assert.Equal(1.1f, fx.m_healthRegenMultiplier, 4);
            Assert.Equal(0.04f, fx.m_percentigeDamageModifiers.m_slash, 4);
            Assert.Contains("Health regen: <color=orange>+10%</color>", fx.m_tooltip);

            // The unknown stat Foo is logged and skipped, while MaxHealth:30 still raises max
            // health by 6 over the baseline.
            Cfg.AbHeavy.Value = "MaxHealth:30, Foo:5";
            Engine.Run(0.3f, 0.1f);
            Assert.True(Booted.Logged("Max-level armor: unknown stat 'Foo' ignored"));
            P.GetTotalFoodValue(out float hp, out _, out _);
            Assert.Equal(hp0 + 6f, hp, 3);

            // Half way is rank I at half strength; a piece below it ends the bonus.
            helmet.m_quality = 12;
            Engine.Run(0.3f, 0.1f);
            Assert.Equal("Class Mastery I", P.GetSEMan().GetStatusEffect(se).m_name);
            // Quality is edited directly, and each run lets the bonus be checked again. At 11 the
            // effect is gone and health is back at exactly hp0.
            helmet.m_quality = 11;
            Engine.Run(0.3f, 0.1f);
            Assert.False(P.GetSEMan().HaveStatusEffect(se));
            P.GetTotalFoodValue(out hp, out _, out _);
            Assert.Equal(hp0, hp);
        }

        [Fact]
        public void Mixed_refined_armor_borrows_the_set_effect_of_one_piece()
        {
            // Only the troll helmet reports the set effect, and the troll set's status effect is
            // active even though the other two pieces are iron.
            var helmet = Item("HelmetTrollLeather", 12, wear: true);
            var chest = Item("ArmorIronChest", 12, wear: true);
            Item("ArmorIronLegs", 12, wear: true);
            Assert.True(P.HaveSetEffect(helmet));
            Assert.False(P.HaveSetEffect(chest));
            Assert.True(P.GetSEMan().HaveStatusEffect("SetEffect_TrollArmor".GetStableHashCode()));
            // Another character keeps the game's answer.
            var other = new GameObject("other").AddComponent<Humanoid>();
            Assert.False(other.HaveSetEffect(helmet));
            UnityEngine.Object.Destroy(other.gameObject);
        }

        [Fact]
        public void Forge_upgrades_take_the_scaled_time()
        {
            var sword = Item("SwordIron", 5);
            AtForge(sword);
            // At this level the game's own time is several seconds. Scaled by 0.1, the upgrade
            // fits inside the 0.8 s run and the quality reaches 6.
            Assert.True(Booted.Logged("Forge time multiplier 0.1 (game: 2 s + 1 s per level)"));
            Gui.OnCraftPressed();
            Engine.Run(0.8f, 0.1f);
            Assert.Equal(6, sword.m_quality);
        }

        [Fact]
        public void Forge_panel_shows_the_odds_extra_idols_and_the_cap()
        {
            var sword = Item("SwordIron", 5);
            AtForge(sword);
            Engine.Frame();
            // The zero-width space closes the added block. Assert.Single then shows the block was
            // added once, even though the panel was drawn on two frames.
            const string block = "\n\nChance to succeed: <color=#9ccc65>80%</color>  (level 5 → 6, max 26)\nExtra idols: <color=#ffd54f>0</color>, next +10%  [PageUp / PageDown]\u200B";
            Assert.EndsWith(block, Gui.m_recipeDecription.text);
            Assert.Single(Gui.m_recipeDecription.text.Split("Chance to succeed").Skip(1));
            // The craft-type line is expected to be empty while the upgrade odds are shown.
            Assert.Equal("", Gui.m_itemCraftType.text);

            // PageUp asks for an extra idol; the inventory holds none to spare, then three.
            Input.Press(KeyCode.PageUp); Engine.Frame(); Input.Release(KeyCode.PageUp);
            Assert.Equal(1, Forge.ExtraWanted);
            Assert.Contains("1 wanted, but you need 1 more idol in your inventory", Gui.m_recipeDecription.text);
            // With three idols in the inventory, the odds rise from 80% to 90%. The next +8% is
            // ExtraBonus(2) − ExtraBonus(1), that is 18 − 10.
            Item("Upgrader2Weapon", 1).m_stack = 3;
            Engine.Frame();
            Assert.Contains("Chance to succeed: <color=#9ccc65>90%</color>", Gui.m_recipeDecription.text);
            Assert.Contains("Extra idols: <color=#ffd54f>1</color> (+10%), next +8%", Gui.m_recipeDecription.text);

            // At the cap of 26 shown earlier, the odds give way to the fully refined line and the
            // craft button is off.
            sword.m_quality = 26;
            Gui.OnSelectedRecipe(RecipeOf("SwordIron"), sword);
            Engine.Frame();
            Assert.EndsWith("<color=#ff8a65>Fully refined (level 26)</color>\u200B", Gui.m_recipeDecription.text);
            Assert.False(Gui.m_craftButton.interactable);
        }

        [Fact]
        public void Server_values_replace_admin_settings_and_rebuild_the_plan()
        {
            var values = new Dictionary<ConfigDefinition, string>
            {
                [new ConfigDefinition("13 - Power plan", "MaxLevel")] = "0:32, 1:29, 2:30",
                [new ConfigDefinition("1 - General", "LogDetails")] = "true",
            };
            // SwordIron is tier 2, so it takes 30. AtgeirGold is tier 7, which the list leaves
            // out, so it gets 0. LogDetails is expected to stay false, so that value from the
            // server is not taken.
            SynchronizationManager.ReceiveServerValues(Config, values);
            Assert.Equal(30, Plan.Items["SwordIron"].MaxLevel);
            Assert.Equal(0, Plan.Items["AtgeirGold"].MaxLevel);
            Assert.False(Cfg.LogDetails.Value);
        }

        [Fact]
        public void Detailed_logging_lists_every_plan()
        {
            int mark = Booted.Mark();
            Cfg.LogDetails.Value = true;
            Assert.Contains(Booted.Since(mark), l => l.Contains("plan: SwordIron tier 2 weapon, max level 26"));
            Assert.Contains(Booted.Since(mark), l => l.Contains("plan: HelmetTrollLeather tier 2 armor, max level 20, overridden"));
            AtForge(Item("SwordIron", 5));
            // A click far off screen lands on no element, and the detailed log reports "nothing".
            Input.mousePosition = new Vector3(-5000f, -5000f, 0f);
            Input.Press(KeyCode.Mouse0); Engine.Frame(); Input.Release(KeyCode.Mouse0);
            Assert.Contains(Booted.Since(mark), l => l.Contains("Customize mouse down over: nothing"));
        }

        private static ParticleIntensityScaler Glow(GameObject inst) => inst.GetComponentInChildren<ParticleIntensityScaler>(true);
        private static GameObject Field(VisEquipment vis, string name) => (GameObject)AccessTools.Field(typeof(VisEquipment), name).GetValue(vis);

        [Fact]
        public void Shown_items_glow_at_the_clamped_quality()
        {
            var vis = P.GetComponent<VisEquipment>();
            int hash = "SwordIron".GetStableHashCode();
            var sword = Item("SwordIron", 15, wear: true);
            // The expected glow is 1 plus 0.5 per level above 4. The worn quality 15 counts as 12,
            // so 1 + 8 × 0.5 = 5. The armor at 26 counts as 20, giving 9. The stand at 5 gives
            // 1.5.
            Assert.Equal(1f + (12 - 4) * 0.5f, Glow(Field(vis, "m_rightItemInstance")).intensity);
            Assert.Equal(1f + (20 - 4) * 0.5f, Glow(vis.AttachArmor(hash, 26)).intensity);
            var stand = new GameObject("stand").AddComponent<ItemStand>();
            stand.SetVisualItem(hash, 5);
            Assert.Equal(1.5f, Glow(stand.gameObject).intensity);

            var drop = UnityEngine.Object.Instantiate(ObjectDB.instance.GetItemPrefab("SwordIron"));
            // A dropped copy of the sword takes the same clamped glow, 5, after one frame.
            drop.GetComponent<ItemDrop>().m_itemData = sword;
            drop.SetActive(true);
            Engine.Frame();
            Assert.Equal(5f, Glow(drop).intensity);
            // With the clamp off, quality 15 gives 1 + 11 × 0.5 = 6.5.
            Cfg.GlowClamp.Value = false;
            stand.SetVisualItem(hash, 15);
            Engine.Frame();
            Assert.Equal(6.5f, Glow(stand.gameObject).intensity);
            UnityEngine.Object.Destroy(drop);
            UnityEngine.Object.Destroy(stand.gameObject);
        }

        [Fact]
        public void Customize_tab_saves_the_glow_picked_for_a_refined_weapon()
        {
            var sword = Item("SwordIron", 15, wear: true);
            AtForge(sword);
            Assert.True(Booted.Logged("Customize tab built"));
            var tab = GameObject.Find("FoapTabCustomize").GetComponent<UnityEngine.UI.Button>();
            Assert.Equal("Customize", tab.GetComponentInChildren<TMPro.TMP_Text>().text);
            tab.OnPointerClick(null);
            var panel = GameObject.Find("FoapCustomizePanel");
            Assert.False(Gui.m_craftButton.interactable);
            // The expected 50% matches (15 − 4) / (26 − 4) = 11 / 22.
            Assert.Contains(panel.GetComponentsInChildren<TMPro.TMP_Text>(), t => t.text == "Progress 50%  (level 15 of 26). Free to change.\n<size=11>Saved: standard glow</size>");

            // Preset colour 0 is stored as ff7a1a. Moving slider 0 to 2 stores 1.75, so the saved
            // number is not the slider's raw value.
            var fire = panel.GetComponentsInChildren<UnityEngine.UI.Button>().First(b => b.targetGraphic.color == (Color)GlowRules.PresetColours[0]);
            fire.OnPointerClick(null);
            Assert.Equal("ff7a1a|1|0", sword.m_customData["foap_glow"]);
            panel.GetComponentsInChildren<UnityEngine.UI.Slider>()[0].value = 2f;
            Assert.Equal("ff7a1a|1.75|0", sword.m_customData["foap_glow"]);

            // Crafting is held back while the window is open; closing the window ends it.
            Gui.m_craftButton.interactable = true;
            Gui.OnCraftPressed();
            Engine.Run(2f, 0.1f);
            Assert.Equal(15, sword.m_quality);
            Engine.Run(0.3f, 0.1f);
            // The saved look reaches the player's object data under foap_glowR once the game has
            // run a little.
            Assert.Equal("ff7a1a|1.75|0", P.GetComponent<ZNetView>().GetZDO().GetString("foap_glowR"));
            Gui.Hide();
            Assert.False(panel.activeSelf);
            Assert.True(tab.interactable);
        }

        [Fact]
        public void Customize_window_explains_items_it_cannot_change()
        {
            AtForge(Item("SwordIron", 4));
            GameObject.Find("FoapTabCustomize").GetComponent<UnityEngine.UI.Button>().OnPointerClick(null);
            var texts = GameObject.Find("FoapCustomizePanel").GetComponentsInChildren<TMPro.TMP_Text>(true);
            Assert.Contains(texts, t => t.text == "Refine this weapon first. The glow starts at its first refined level.");
            Assert.False(GlowSettings.TryParse("zz|1|0", out _));
            // Below the first refined level, quality 4, the tab only explains. At progress 0.5
            // validation turns the custom colour part into "-", and at progress 1 the colour is
            // kept.
            GlowSettings.TryParse("010203|1|0", out var custom);
            Assert.Equal("-|1|0", GlowRules.Validate(custom, 0.5f).Serialize());
            Assert.Equal("010203|1|0", GlowRules.Validate(custom, 1f).Serialize());
        }

        [Fact]
        public void Glow_settings_published_by_the_owner_are_applied_on_every_client()
        {
            var sword = Item("SwordIron", 15, wear: true);
            sword.m_customData["foap_glow"] = "ff7a1a|1|0";
            // Only the right-hand key is filled, because only the right-hand item has a saved
            // look.
            Engine.Run(0.4f, 0.1f);
            var zdo = P.GetComponent<ZNetView>().GetZDO();
            Assert.Equal(("ff7a1a|1|0", "", "", ""), (zdo.GetString("foap_glowR"), zdo.GetString("foap_glowL"), zdo.GetString("foap_glowRB"), zdo.GetString("foap_glowLB")));

            // Another player's equipment, owned elsewhere, shows what its object data holds.
            var remote = new GameObject("remote");
            var view = remote.AddComponent<ZNetView>();
            // Owner 2 marks the object as someone else's. The light then shows preset 1 from the
            // object data, and the local side leaves that data unchanged.
            view.GetZDO().m_owner = 2;
            view.GetZDO().Set("foap_glowR", "5cc8ff|1|0");
            var vis = remote.AddComponent<VisEquipment>();
            vis.m_isPlayer = true;
            Engine.Frame();
            vis.SetRightItem("SwordIron", 15);
            Engine.Run(0.4f, 0.1f);
            Assert.Equal((Color)GlowRules.PresetColours[1], Field(vis, "m_rightItemInstance").GetComponentInChildren<Light>().color);
            Assert.Equal("5cc8ff|1|0", view.GetZDO().GetString("foap_glowR"));
            UnityEngine.Object.Destroy(remote);
        }

        [Fact]
        public void Glow_look_changes_an_item_and_standard_settings_restore_it()
        {
            var inst = UnityEngine.Object.Instantiate(ObjectDB.instance.GetItemPrefab("SwordIron").transform.Find("attach").gameObject);
            inst.SetActive(true);
            var sc = Glow(inst);
            sc.intensity = 2f;
            var ps = inst.GetComponentInChildren<ParticleSystem>();
            var light = inst.GetComponentInChildren<Light>();
            GlowSettings.TryParse("ff7a1a|1.5|0|2", out var s);
            // Applying the look scales intensity by 1.5, from 2 to 3. The particles take the
            // colour at alpha 0.5 and the light at alpha 1. The fourth field doubles the particle
            // scale and the light range, from 2 to 4, with hierarchy scaling.
            Assert.True(GlowApply.Apply(inst, "SwordIron".GetStableHashCode(), 15, s, null));
            Assert.Equal(3f, sc.intensity);
            Assert.Equal(new Color(1f, 122 / 255f, 26 / 255f, 0.5f), ps.main.startColor.color);
            Assert.Equal(new Color(1f, 122 / 255f, 26 / 255f, 1f), light.color);
            Assert.Equal((Vector3.one * 2f, 4f, ParticleSystemScalingMode.Hierarchy), (ps.transform.localScale, light.range, ps.main.scalingMode));

            // The standard look puts back the intensity 2, white colours, range 2 and local
            // scaling. An object with no glow parts returns false.
            GlowApply.Apply(inst, "SwordIron".GetStableHashCode(), 15, GlowSettings.Standard, null);
            Assert.Equal((2f, new Color(1f, 1f, 1f, 0.5f), Color.white), (sc.intensity, ps.main.startColor.color, light.color));
            Assert.Equal((Vector3.one, 2f, ParticleSystemScalingMode.Local), (ps.transform.localScale, light.range, ps.main.scalingMode));
            Assert.False(GlowApply.Apply(new GameObject("bare"), "SwordIron".GetStableHashCode(), 15, s, null));
            UnityEngine.Object.Destroy(inst);

            // A new object database forgets which prefabs glow; the next use scans again.
            int mark = Booted.Mark();
            var db = ObjectDB.instance;
            // Adding the component runs the new database's setup, so the loaded database is put
            // back right after. The scan that follows still logs that it found SwordIron.
            var fresh = new GameObject("ObjectDB2").AddComponent<ObjectDB>();
            ObjectDB.instance = db;
            UnityEngine.Object.Destroy(fresh.gameObject);
            Assert.True(GlowStore.PrefabGlows("SwordIron"));
            Assert.Contains(Booted.Since(mark), l => l.Contains("Glow: 1 item prefabs glow in the game, fist glow copies the effect of SwordIron"));
        }

        // ---- the rules the jobs rest on

        [Fact]
        public void Setting_lists_parse_with_defaults_and_repeats()
        {
            // Entries are trimmed and kept in order, repeats included, and "junk" has no colon and
            // is dropped.
            var pairs = Parse.Pairs(" a : 1, b:2 ,junk, a:3");
            Assert.Equal(new[] { "a=1", "b=2", "a=3" }, pairs.Select(p => p.Key + "=" + p.Value));
            // The tier list has eight slots filled with the default 1. Tier 9 is out of range and
            // is ignored, and "x" does not parse, so tier 3 keeps 1.
            Assert.Equal(new[] { 5f, 1f, 2.5f, 1f, 1f, 1f, 1f, 1f }, Parse.Tiers("0:5, 2: 2.5, 9:4, 3:x", 1f));
            Assert.Equal("S", Parse.TierWords("1:S", "Power")[1]);
            // Text around a number is trimmed, and text that does not parse falls back to the
            // given default.
            Assert.Equal(0.5f, Parse.F(" 0.5 ", 1f));
            Assert.Equal(1f, Parse.F("half", 1f));
        }

        [Fact]
        public void Success_chance_follows_the_curve_overrides_and_extra_idol_bonus()
        {
            var sword = Item("SwordIron", 5);
            Cfg.ScaleChance.Value = false;
            sword.m_quality = 11;                    // StartLevel 7 + HalfwayLevels 4: half way to the floor
            // With chance scaling off, quality 11 sits half way between start and floor, which
            // gives 50%.
            Assert.Equal(50f, Forge.Chance(sword), 3);
            Cfg.LevelOverrides.Value = "11:33";
            Assert.Equal(33f, Forge.Chance(sword));
            // ArmorBronzeChest at quality 3 is expected to have a 75% chance.
            Assert.Equal(75f, Forge.Chance(Item("ArmorBronzeChest", 3)));
            // The bonus steps shrink by two each time, 10, 8, 6, 4, 2, 0, so it stops growing
            // after five extra idols, which matches ExtraLimit of 5.
            Assert.Equal(new[] { 0f, 10f, 18f, 24f, 28f, 30f, 30f }, Enumerable.Range(0, 7).Select(Forge.ExtraBonus));
            Assert.Equal(5, Forge.ExtraLimit());
            sword.m_quality = 3;
            // At quality 3 with five extra idols the chance reaches 100.
            Assert.Equal(100f, Forge.ChanceWith(sword, 5));
            // With extra idols turned off, no extra idol may be used.
            Cfg.XiEnabled.Value = false;
            Assert.Equal(0, Forge.ExtraLimit());
        }

        [Fact]
        public void Growth_curves()
        {
            // Power with exponent 2 gives 0.5² = 0.25. The input 2, past the end of the curve,
            // gives 1, not 2³ = 8.
            Assert.Equal(0.25f, Plan.Growth("Power", 2f, 0.5f), 5);
            Assert.Equal(0.1f, Plan.Growth("s", 2f, 0.25f), 5);
            Assert.Equal(0.5f, Plan.Growth("ReverseS", 3f, 0.5f), 5);
            Assert.Equal(1f, Plan.Growth("Power", 3f, 2f));
        }
    }
}
