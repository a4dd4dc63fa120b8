// Stand-in for the game's own assembly: shown equipment, item stands and the quality glow of items.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The glow of an item's effect, growing with the item's quality above the effect's max quality.</summary>
public partial class ParticleIntensityScaler : MonoBehaviour
{
    public float intensity = 1f;
    public float itemDropLevelMultiplier = 0.5f;
    public int maxQuality = 1;
    public bool affectStartColor = true, affectColorOverLifetime = true;
    private ItemDrop itemdrop;

    /// <summary>A dropped item's effect takes its quality from the item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        itemdrop = GetComponentInParent<ItemDrop>();
        if (itemdrop != null) SetQuality(itemdrop.m_itemData.m_quality);
    }

    public void SetQuality(int quality)
    {
        intensity = quality > maxQuality ? 1f + (quality - maxQuality) * itemDropLevelMultiplier : 0f;
        ApplyIntensity();
    }

    private void ApplyIntensity()
    {
        foreach (var l in GetComponentsInChildren<Light>(true)) l.intensity = intensity;
    }
}

/// <summary>What a character shows of its equipment: the item models in its hands and on its body.</summary>
public partial class VisEquipment : MonoBehaviour
{
    public bool m_isPlayer;
    public Transform m_rightHand, m_leftHand;
    private ZNetView m_nview;
    private GameObject m_rightItemInstance, m_leftItemInstance, m_rightBackItemInstance, m_leftBackItemInstance;
    private int m_currentRightItemHash, m_currentLeftItemHash, m_currentRightBackItemHash, m_currentLeftBackItemHash;
    private int m_currentRightItemQuality, m_currentLeftItemQuality, m_currentRightBackItemQuality, m_currentLeftBackItemQuality;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (m_rightHand == null) m_rightHand = transform;
        if (m_leftHand == null) m_leftHand = transform;
    }

    public void SetRightItem(string name, int quality) => Set(name, quality, m_rightHand, ref m_rightItemInstance, ref m_currentRightItemHash, ref m_currentRightItemQuality);
    public void SetLeftItem(string name, int quality) => Set(name, quality, m_leftHand, ref m_leftItemInstance, ref m_currentLeftItemHash, ref m_currentLeftItemQuality);

    private void Set(string name, int quality, Transform joint, ref GameObject inst, ref int hash, ref int q)
    {
        int h = string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();
        if (h == hash && quality == q) return;
        if (inst != null) Destroy(inst);
        hash = h; q = quality;
        inst = h != 0 ? AttachItem(h, quality, joint != null ? joint : transform) : null;
    }

    /// <summary>Shows the item's model at the joint, its glow at the quality given.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject AttachItem(int itemHash, int quality, Transform joint) => ItemModel.Show(itemHash, quality, joint);

    /// <summary>Shows a worn armor piece on the body, its glow at the quality given.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject AttachArmor(int itemHash, int quality) => ItemModel.Show(itemHash, quality, transform);
}

/// <summary>A stand that shows an item placed on it.</summary>
public partial class ItemStand : MonoBehaviour
{
    private GameObject m_visualItem;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetVisualItem(int itemHash, int quality)
    {
        if (m_visualItem != null) Destroy(m_visualItem);
        m_visualItem = ItemModel.Show(itemHash, quality, transform);
    }
}

internal static class ItemModel
{
    /// <summary>A copy of the item prefab's "attach" model (or of the prefab) under the parent, its glow set to the quality.</summary>
    public static GameObject Show(int itemHash, int quality, Transform parent)
    {
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        if (prefab == null) return null;
        var model = prefab.transform.Find("attach");
        var inst = Object.Instantiate(model != null ? model.gameObject : prefab, parent, false);
        inst.SetActive(true);
        foreach (var sc in inst.GetComponentsInChildren<ParticleIntensityScaler>(true)) sc.SetQuality(quality);
        return inst;
    }
}
