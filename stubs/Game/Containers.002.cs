// Stand-in for the game's own assembly: containers and their inventories, the inventory window, networked objects with their ZDO, and the prefab registries (scene prefabs, items, ground cover).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public partial struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public partial class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public partial class ItemData
    {
        public partial class SharedData { public string m_name = ""; }
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_stack = 1;
        public Vector2i m_gridPos;
    }
}

public partial class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width, m_height;
    public Inventory(int w, int h) { m_width = w; m_height = h; }
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
}

public partial class Container : MonoBehaviour
{
    public int m_width = 1, m_height = 1;
    private Inventory m_inventory;

    /// <summary>Makes the container's inventory of its width and height.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_inventory = new Inventory(m_width, m_height);
    }

    public Inventory GetInventory() => m_inventory;
}

/// <summary>A networked object's shared data: string values by key, and the peer that owns it.</summary>
public partial class ZDO
{
    private readonly Dictionary<string, string> m_strings = new Dictionary<string, string>();
    public long m_owner;
    public string GetString(string name, string defaultValue = "") => m_strings.TryGetValue(name, out var v) ? v : defaultValue;
    public void Set(string name, string value) => m_strings[name] = value;
}

public partial class ZNetView : MonoBehaviour
{
    // This peer's id.
    public static long m_sessionID = 1;
    private ZDO m_zdo;

    private void Awake() => m_zdo = new ZDO { m_owner = m_sessionID };
    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.m_owner == m_sessionID;
    public void ClaimOwnership() { if (m_zdo != null) m_zdo.m_owner = m_sessionID; }
}

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();

    private void Awake() => instance = this;
    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p != null && p.name == name) ?? m_nonNetViewPrefabs.Find(p => p != null && p.name == name);
}

public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() => instance = this;
    public GameObject GetItemPrefab(string name) => m_items.Find(p => p != null && p.name == name);
}

public partial class Heightmap : MonoBehaviour
{
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16 }
}

public partial class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;

    public partial class Clutter
    {
        public string m_name = "";
        public Heightmap.Biome m_biome;
        public bool m_enabled = true;
        public bool m_instanced;
        public GameObject m_prefab;
        public float m_scaleMin = 1f, m_scaleMax = 1f;
    }

    public List<Clutter> m_clutter = new List<Clutter>();

    private void Awake() => instance = this;
}

public partial class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
}

/// <summary>Draws one mesh for many ground-cover instances; the prefab carries no MeshRenderer of its own.</summary>
public partial class InstanceRenderer : MonoBehaviour
{
    public Mesh m_mesh;
    public Material m_material;
    public Vector3 m_scale = Vector3.one;
}

/// <summary>The inventory window: the container's grid and the take-all button in the container panel.</summary>
public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_container;
    public Button m_takeAllButton;
    private InventoryGrid m_containerGrid;
    private Container m_currentContainer;

    private void Awake() => instance = this;

    /// <summary>Opens the window on a container: the panel shows and the grid lays out its slots.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup)
    {
        m_currentContainer = container;
        m_container.gameObject.SetActive(container != null);
        if (container != null) m_containerGrid.UpdateInventory(container.GetInventory());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        m_currentContainer = null;
        m_container.gameObject.SetActive(false);
    }
}

/// <summary>A grid of slot elements, one per inventory cell, laid out from the top left.</summary>
public partial class InventoryGrid : MonoBehaviour
{
    public partial class Element : MonoBehaviour
    {
        public Vector2i Position { get; set; }
    }

    public float m_elementSpace = 70f;
    private readonly List<Element> m_elements = new List<Element>();

    public void UpdateInventory(Inventory inventory)
    {
        foreach (var e in m_elements) Destroy(e.gameObject);
        m_elements.Clear();
        for (int y = 0; y < inventory.GetHeight(); y++)
            for (int x = 0; x < inventory.GetWidth(); x++)
            {
                var go = new GameObject("Element", typeof(RectTransform));
                go.transform.SetParent(transform, false);
                var rt = (RectTransform)go.transform;
                rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
                rt.sizeDelta = new Vector2(64f, 64f);
                rt.anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
                var e = go.AddComponent<Element>();
                e.Position = new Vector2i(x, y);
                m_elements.Add(e);
            }
    }
}
