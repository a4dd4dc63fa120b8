// Stand-in for the game's own assembly: containers, the inventory window and its grid, and the ground-cover registry.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public partial class Inventory
{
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
        m_inventory = new Inventory(name, null, m_width, m_height);
    }

    public Inventory GetInventory() => m_inventory;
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
        m_visible = true;
        m_currentContainer = container;
        m_container?.gameObject.SetActive(container != null);
        if (container != null) m_containerGrid.UpdateInventory(container.GetInventory());
        UpdateCraftingPanel();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        m_visible = false;
        m_craftTimer = -1f;
        m_currentContainer = null;
        m_container?.gameObject.SetActive(false);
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
