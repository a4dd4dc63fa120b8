using UnityEngine;

namespace Talretro.Host
{
    public static partial class Boot
    {
        /// <summary>The green vine's prefab: a cell with its network view, its grow sensor and its block box.</summary>
        public static GameObject VinePrefab { get; private set; }

        // The network clock, the day length and the message hud, then the vine prefab (kept under an inactive root,
        // out of the world, as the game's prefabs are, and registered in the prefab scene).
        static partial void SetUp001()
        {
            new GameObject("_ZNet").AddComponent<ZNet>();
            new GameObject("_EnvMan").AddComponent<EnvMan>();
            new GameObject("_MessageHud").AddComponent<MessageHud>();

            var prefabs = new GameObject("_prefabs001");
            prefabs.SetActive(false);
            VinePrefab = new GameObject("VineGreen");
            VinePrefab.transform.SetParent(prefabs.transform, false);
            VinePrefab.AddComponent<ZNetView>();
            var vine = VinePrefab.AddComponent<Vine>();
            var block = VinePrefab.AddComponent<BoxCollider>();
            block.center = new Vector3(-0.2f, 0.8f, 0f);
            block.size = new Vector3(0.1f, 1f, 1f);
            vine.m_sensorBlockCollider = block;
            var sensor = new GameObject("sensor_grow");
            sensor.transform.SetParent(VinePrefab.transform, false);
            vine.m_sensorGrow = sensor.AddComponent<BoxCollider>();
            vine.m_sensorGrow.size = new Vector3(0.3f, 0.5f, 0.5f);
            vine.m_sensorGrow.isTrigger = true;
            vine.m_sensorGrowColliders.Add(vine.m_sensorGrow);
            Scene.m_prefabs.Add(VinePrefab);
        }
    }
}
