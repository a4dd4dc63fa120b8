// The game's set-up that 004 (CreatureComforts) needs: the network clock, the ground, the item database,
// the prefabs of its animals, eggs, drops, straw and fire, and the prefab scene opened once the plug-ins are loaded.
using System;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

namespace Talretro.Host
{
    public static partial class Boot
    {
        static partial void SetUp004()
        {
            var db = Items;
            var ground = new GameObject("_Terrain") { layer = LayerMask.NameToLayer("terrain") };
            ground.AddComponent<TerrainCollider>();

            // Prefabs sit under an inactive holder, so they never wake; their copies do.
            var holder = new GameObject("_Prefabs004");
            holder.SetActive(false);
            // Parents each new object under the inactive holder before adding components, so none
            // of them runs Awake while it is being built.
            GameObject Prefab(string name, params Type[] components)
            {
                var g = new GameObject(name);
                g.transform.SetParent(holder.transform, false);
                foreach (var t in components) g.AddComponent(t);
                return g;
            }
            // Item prefabs carry ItemDrop and ZNetView plus any extra components, and go into
            // db.m_items. For example, Mushroom is a consumable with food 15 that stacks to 50.
            GameObject Item(string name, string shared, ItemType type, float food, int maxStack, params Type[] more)
            {
                var g = Prefab(name, typeof(ItemDrop), typeof(ZNetView));
                foreach (var t in more) g.AddComponent(t);
                var s = g.GetComponent<ItemDrop>().m_itemData.m_shared;
                s.m_name = shared; s.m_itemType = type; s.m_food = food; s.m_maxStackSize = maxStack;
                db.m_items.Add(g);
                return g;
            }
            GameObject Animal(string name, params Type[] more)
            {
                var g = Prefab(name, typeof(Humanoid), typeof(ZNetView), typeof(Animator), typeof(ZSyncAnimation));
                foreach (var t in more) g.AddComponent(t);
                return g;
            }

            var mushroom = Item("Mushroom", "$item_mushroom", ItemType.Consumable, 15f, 50);
            var yellow = Item("MushroomYellow", "$item_mushroomyellow", ItemType.Consumable, 20f, 50);
            Item("Bread", "$item_bread", ItemType.Consumable, 40f, 10);
            Item("RawMeat", "$item_boar_meat", ItemType.Material, 0f, 20);
            Item("BarleySeeds", "$item_barleyseeds", ItemType.Consumable, 5f, 100);
            Item("Fish1", "$item_fish1", ItemType.Fish, 0f, 1);
            var egg = Item("ChickenEgg", "$item_chicken_egg", ItemType.Material, 0f, 20, typeof(EggGrow));

            // A tame boar eats mushrooms. A piggy grows into a boar after 3000, and once it has 9
            // love points a boar carries a piggy for 300.
            var boar = Animal("Boar", typeof(MonsterAI), typeof(Tameable), typeof(Procreation));
            boar.GetComponent<MonsterAI>().m_consumeItems.Add(mushroom.GetComponent<ItemDrop>());
            var piggy = Animal("Boar_piggy", typeof(MonsterAI), typeof(Growup));
            piggy.GetComponent<Growup>().m_grownPrefab = boar;
            piggy.GetComponent<Growup>().m_growTime = 3000f;
            Breeds(boar, piggy, 300f, 9);
            var hen = Animal("Hen", typeof(MonsterAI), typeof(Tameable), typeof(Procreation));
            var chick = Animal("Chicken", typeof(MonsterAI), typeof(Growup));
            chick.GetComponent<Growup>().m_grownPrefab = hen;
            // Hens lay the egg item rather than a chick: Procreation yields ChickenEgg, its
            // EggGrow hatches a Chicken after 60, and that chick's Growup yields a Hen, with its
            // grow time left at the default.
            Breeds(hen, egg, 300f, 4);
            var eggGrow = egg.GetComponent<EggGrow>();
            eggGrow.m_grownPrefab = chick; eggGrow.m_growTime = 60f;
            var hare = Animal("Hare", typeof(MonsterAI));
            hare.GetComponent<Humanoid>().m_jumpForce = 3f;
            var others = new[] { Animal("Wolf", typeof(MonsterAI), typeof(Tameable)), Animal("Lox", typeof(MonsterAI), typeof(Tameable)), Animal("Asksvin", typeof(MonsterAI), typeof(Tameable)) };

            var straw = Prefab("straw_floor", typeof(Piece), typeof(WearNTear));
            var wall = Prefab("woodwall", typeof(Piece), typeof(WearNTear));
            // The fire pit's trigger sphere of radius 1.5 carries an EffectArea whose type
            // combines the Heat and Fire flags.
            var fire = Prefab("fire_pit", typeof(Piece), typeof(WearNTear), typeof(SphereCollider), typeof(EffectArea));
            fire.GetComponent<SphereCollider>().isTrigger = true;
            fire.GetComponent<SphereCollider>().radius = 1.5f;
            fire.GetComponent<EffectArea>().m_type = EffectArea.Type.Heat | EffectArea.Type.Fire;

            var scene = Scene;
            // Every item now in the database goes into the scene's prefab list. After it come the
            // animals, the building pieces, two empty effect prefabs made on the spot, and the
            // three tameable animals that don't breed.
            scene.m_prefabs.AddRange(db.m_items);
            scene.m_prefabs.AddRange(new[] { boar, piggy, hen, chick, hare, straw, wall, fire, Prefab("vfx_dirt"), Prefab("sfx_dirt") });
            scene.m_prefabs.AddRange(others);
        }

        /// <summary>
        /// The parent must carry a Procreation component, as Boar and Hen do; the offspring can be
        /// an animal or an item prefab.
        /// </summary>
        private static void Breeds(GameObject parent, GameObject offspring, float duration, int love)
        {
            var p = parent.GetComponent<Procreation>();
            p.m_offspring = offspring; p.m_pregnancyDuration = duration; p.m_requiredLovePoints = love;
        }
    }
}
