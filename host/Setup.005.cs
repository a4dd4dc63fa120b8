using UnityEngine;
using Type = ItemDrop.ItemData.ItemType;

namespace Talretro.Host
{
    public static partial class Boot
    {
        /// <summary>The local player's body and animation, the game camera, an iron set worn and an iron sword in hand.</summary>
        static partial void SetUp005()
        {
            GameObject g = LocalPlayer.gameObject;
            g.AddComponent<Rigidbody>();
            g.AddComponent<Animator>();
            g.AddComponent<ZSyncAnimation>();
            new GameObject("_GameCamera").AddComponent<GameCamera>();
            foreach (var (prefab, type) in new[] { ("HelmetIron", Type.Helmet), ("ArmorIronChest", Type.Chest), ("ArmorIronLegs", Type.Legs) })
            {
                var armor = Item005(prefab, type);
                armor.m_shared.m_armor = 50f;
                LocalPlayer.EquipItem(armor);
            }
            var sword = Item005("SwordIron", Type.OneHandedWeapon);
            sword.m_shared.m_skillType = Skills.SkillType.Swords;
            sword.m_shared.m_damages.m_slash = 30f;
            sword.m_shared.m_attackForce = 20f;
            sword.m_shared.m_blockPower = 20f;
            sword.m_shared.m_attack = new Attack { m_attackType = Attack.AttackType.Horizontal, m_attackAnimation = "swing_longsword",
                                                   m_attackChainLevels = 3, m_attackRange = 2f, m_attackRayWidth = 0.3f, m_attackAngle = 90f };
            LocalPlayer.EquipItem(sword);
        }

        /// <summary>An item of the type, with its drop prefab (kept out of the scene) named as the game names it.</summary>
        public static ItemDrop.ItemData Item005(string prefab, Type type)
        {
            var p = new GameObject(prefab);
            p.SetActive(false);
            return new ItemDrop.ItemData { m_dropPrefab = p, m_shared = { m_name = prefab, m_itemType = type } };
        }
    }
}
