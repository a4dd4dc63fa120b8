/*
 * Fills the object database for the Forge upgrades: a Forge station flagged as upgrader, a Rested
 * status effect, sixteen idol items, ten upgradable weapons and armor pieces, and one Forge recipe
 * for each piece whose only cost is its idol. Prefab appends each item GameObject to db.m_items
 * and returns its shared data, which the caller or Armor then tunes. Glow relies on the order of
 * that list. The recipes come after all the items because they find them by name. Last, the
 * crafting panel widgets are wired into the inventory GUI and the local player gets its equipment
 * display.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Talretro.Host
{
    public static partial class Boot
    {
        public static CraftingStation Forge { get; private set; }

        // The object database with the Forge-upgradable items, their idols and recipes, the Forge,
        // the crafting panel, and the local player's shown equipment.
        static partial void SetUp003()
        {
            var db = Items;
            Forge = new GameObject("forge").AddComponent<CraftingStation>();
            Forge.m_name = "$piece_forge";
            Forge.m_upgrader = true;
            var rested = ScriptableObject.CreateInstance<StatusEffect>();
            rested.name = "Rested";
            rested.m_icon = new Sprite();
            db.m_StatusEffects.Add(rested);
            // Makes Upgrader0Weapon, Upgrader0Armor and so on up to Upgrader7Armor: sixteen items
            // of type None with max quality 1.
            for (int t = 0; t < 8; t++)
                foreach (var k in new[] { "Weapon", "Armor" }) Prefab(db, "Upgrader" + t + k, ItemDrop.ItemData.ItemType.None, 1);

            var sword = Prefab(db, "SwordIron", ItemDrop.ItemData.ItemType.OneHandedWeapon, 4);
            sword.m_damages.m_slash = 70f; sword.m_damagesPerLevel.m_slash = 10f;
            sword.m_attack.m_attackStamina = 20f;
            // Prefab has just appended the sword, so the last entry in the list is its GameObject;
            // another Prefab call placed between these two lines would attach the glow to the
            // wrong item.
            Glow(sword, db.m_items[db.m_items.Count - 1]);
            var atgeir = Prefab(db, "AtgeirGold", ItemDrop.ItemData.ItemType.TwoHandedWeapon, 4);
            atgeir.m_blockPower = 50f; atgeir.m_blockPowerPerLevel = 2f; atgeir.m_damages.m_pierce = 60f;
            var shield = Prefab(db, "ShieldWood", ItemDrop.ItemData.ItemType.Shield, 3);
            shield.m_blockPower = 7f; shield.m_blockPowerPerLevel = 1f;
            Armor(db, "ArmorBronzeChest", ItemDrop.ItemData.ItemType.Chest, -0.05f);
            Armor(db, "HelmetIron", ItemDrop.ItemData.ItemType.Helmet, -0.05f);
            Armor(db, "ArmorIronChest", ItemDrop.ItemData.ItemType.Chest, -0.05f);
            Armor(db, "ArmorIronLegs", ItemDrop.ItemData.ItemType.Legs, -0.05f);
            Armor(db, "HelmetLeather", ItemDrop.ItemData.ItemType.Helmet, 0f);
            Armor(db, "ArmorLeatherChest", ItemDrop.ItemData.ItemType.Chest, 0f);
            var troll = Armor(db, "HelmetTrollLeather", ItemDrop.ItemData.ItemType.Helmet, 0f);
            troll.m_setName = "TrollArmor"; troll.m_setSize = 3;
            troll.m_setStatusEffect = ScriptableObject.CreateInstance<SE_Stats>();
            troll.m_setStatusEffect.name = "SetEffect_TrollArmor";

            // Maps each item's prefab name to the idol its recipe consumes. Values repeat freely
            // (Upgrader2Armor serves four pieces), while a repeated key in this indexer form would
            // silently replace the earlier entry instead of throwing.
            var idols = new Dictionary<string, string>
            {
                ["SwordIron"] = "Upgrader2Weapon", ["AtgeirGold"] = "Upgrader3Weapon", ["ShieldWood"] = "Upgrader0Armor",
                ["ArmorBronzeChest"] = "Upgrader1Armor", ["HelmetIron"] = "Upgrader2Armor", ["ArmorIronChest"] = "Upgrader2Armor",
                ["ArmorIronLegs"] = "Upgrader2Armor", ["HelmetLeather"] = "Upgrader0Armor", ["ArmorLeatherChest"] = "Upgrader0Armor",
                ["HelmetTrollLeather"] = "Upgrader2Armor",
            };
            foreach (var kv in idols)
            {
                // Each pair gives one recipe, for example Recipe_SwordIron, made at the Forge from
                // Upgrader2Weapon. Both the result and the cost are looked up by prefab name, so
                // every item and idol must already be in the database.
                var r = ScriptableObject.CreateInstance<Recipe>();
                r.name = "Recipe_" + kv.Key;
                r.m_item = db.GetItemPrefab(kv.Key).GetComponent<ItemDrop>();
                r.m_craftingStation = Forge;
                r.m_resources = new[] { new Piece.Requirement { m_resItem = db.GetItemPrefab(kv.Value).GetComponent<ItemDrop>(), m_upgraderResource = true } };
                db.m_recipes.Add(r);
            }

            CraftingPanel();
            new GameObject("EventSystem").AddComponent<EventSystem>();
            LocalPlayer.gameObject.AddComponent<ZNetView>();
            LocalPlayer.gameObject.AddComponent<VisEquipment>().m_isPlayer = true;
        }

        // An item prefab (kept inactive, as prefabs are) whose item data knows it as its drop prefab.
        private static ItemDrop.ItemData.SharedData Prefab(ObjectDB db, string name, ItemDrop.ItemData.ItemType type, int maxQuality)
        {
            var go = new GameObject(name);
            // The object is switched off before ItemDrop is added, so Unity defers that
            // component's Awake until the object is activated.
            go.SetActive(false);
            var data = go.AddComponent<ItemDrop>().m_itemData;
            data.m_dropPrefab = go;
            // SwordIron becomes $item_swordiron; the invariant lower-casing gives the same token
            // under every culture.
            data.m_shared.m_name = "$item_" + name.ToLowerInvariant();
            data.m_shared.m_itemType = type;
            data.m_shared.m_maxQuality = maxQuality;
            if (type == ItemDrop.ItemData.ItemType.OneHandedWeapon || type == ItemDrop.ItemData.ItemType.TwoHandedWeapon) data.m_shared.m_attack = new Attack { m_attackStamina = 0f };
            db.m_items.Add(go);
            return data.m_shared;
        }

        private static ItemDrop.ItemData.SharedData Armor(ObjectDB db, string name, ItemDrop.ItemData.ItemType type, float movement)
        {
            var s = Prefab(db, name, type, 4);
            s.m_armor = 14f; s.m_armorPerLevel = 2f;
            s.m_movementModifier = movement;
            return s;
        }

        // The item's shown model with the quality glow: one particle system (white, half alpha) and one light.
        private static void Glow(ItemDrop.ItemData.SharedData s, GameObject prefab)
        {
            var attach = new GameObject("attach");
            attach.transform.SetParent(prefab.transform, false);
            attach.AddComponent<MeshRenderer>().bounds = new Bounds(new Vector3(0f, 0.5f, 0f), new Vector3(0.1f, 1f, 0.05f));
            var glow = new GameObject("glow");
            glow.transform.SetParent(attach.transform, false);
            var sc = glow.AddComponent<ParticleIntensityScaler>();
            // Copies the item's top quality (4 for the sword), so it needs Prefab to have set
            // m_maxQuality first.
            sc.maxQuality = s.m_maxQuality;
            var fx = new GameObject("sparks");
            fx.transform.SetParent(glow.transform, false);
            // MainModule is a handle onto the particle system, so assigning startColor through
            // this local copy changes the system itself.
            var main = fx.AddComponent<ParticleSystem>().main;
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 1f, 1f, 0.5f));
            var light = new GameObject("light");
            light.transform.SetParent(glow.transform, false);
            light.AddComponent<Light>().range = 2f;
        }

        // The inventory window's crafting panel: tabs, recipe list, icon, name, description, the
        // break-warning line and the craft and repair buttons.
        private static void CraftingPanel()
        {
            var root = Ui("InventoryGui", null, 0, 0, 1920, 1080);
            // Each widget below is written into this instance's fields, so it must be non-null by
            // the time CraftingPanel runs.
            var gui = InventoryGui.instance;
            var tabs = Ui("Tabs", root, -300, 300, 600, 40);
            gui.m_tabCraft = Btn("TabCraft", tabs, -200, 0, "Craft");
            gui.m_tabUpgrade = Btn("TabUpgrade", tabs, -50, 0, "Upgrade");
            gui.m_tabUpgrade.gameObject.SetActive(false);
            var panel = Ui("Crafting", root, 0, 0, 900, 560);
            gui.m_recipeListRoot = Ui("RecipeList", panel, -250, 0, 360, 500);
            gui.m_recipeIcon = Ui("Icon", panel, 100, 200, 64, 64).gameObject.AddComponent<Image>();
            gui.m_recipeName = Text("Name", panel, 250, 200, 300, 40);
            gui.m_recipeDecription = Text("Description", panel, 200, 20, 400, 300);
            gui.m_itemCraftType = Text("CraftType", panel, 200, -150, 400, 30);
            gui.m_craftButton = Btn("Craft", panel, 250, -220, "Craft");
            gui.m_repairButton = Btn("Repair", panel, 80, -220, "");
        }

        private static RectTransform Ui(string name, RectTransform parent, float x, float y, float w, float h)
        {
            // Naming RectTransform in the constructor makes the object's transform a
            // RectTransform, which the cast needs; without it the transform would be a plain
            // Transform and the cast would throw.
            var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            if (parent != null) rt.SetParent(parent, false);
            // A new RectTransform has its anchors and pivot at the centre, so sizeDelta is the
            // full size and anchoredPosition is an offset from the parent's centre. For example,
            // Tabs at (-300, 300) lies 300 left of and 300 above the root's middle.
            rt.sizeDelta = new Vector2(w, h);
            rt.anchoredPosition = new Vector2(x, y);
            return rt;
        }

        private static TMP_Text Text(string name, RectTransform parent, float x, float y, float w, float h)
            => Ui(name, parent, x, y, w, h).gameObject.AddComponent<TextMeshProUGUI>();

        /// <summary>
        /// Every button is 140 by 36, with a child TMP label named Text that covers the whole
        /// button.
        /// </summary>
        private static Button Btn(string name, RectTransform parent, float x, float y, string label)
        {
            var rt = Ui(name, parent, x, y, 140, 36);
            rt.gameObject.AddComponent<Image>();
            var b = rt.gameObject.AddComponent<Button>();
            Text("Text", rt, 0, 0, 140, 36).text = label;
            return b;
        }
    }
}
