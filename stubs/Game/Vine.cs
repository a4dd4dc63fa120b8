// Stand-in for the game's own assembly: vines that grow cell by cell over building pieces, and the pieces.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Vine : MonoBehaviour
{
    public enum VineState { Growing, ClosedEnd }

    public static List<Vine> s_allVines = new List<Vine>();
    public static int s_pieceMask = LayerMask.GetMask("piece", "piece_nonsolid");
    public static int s_solidMask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");

    public ZNetView m_nview;
    public VineState m_vineState;
    public BoxCollider m_sensorGrow;
    public List<BoxCollider> m_sensorGrowColliders = new List<BoxCollider>();
    public float m_growCollidersMinimum = 0.5f;
    public BoxCollider m_sensorBlockCollider;
    public float m_size = 1f;
    public float m_minScale = 1f, m_maxScale = 1f;
    public float m_growChance = 0.5f;
    public float m_closeEndChance = 0.2f, m_closeEndChancePerBranch, m_closeEndChancePerHeight, m_maxCloseEndChance = 1f;
    private Vector3 m_originOffset;

    /// <summary>Takes its network view, joins the loaded vines and stamps its plant time once.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allVines.Add(this);
        if (m_nview != null && m_nview.IsValid() && ZNet.instance != null && m_nview.GetZDO().GetLong(ZDOVars.s_plantTime, 0L) == 0L)
            m_nview.GetZDO().Set(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks);
    }

    private void OnDestroy() => s_allVines.Remove(this);

    public Vector3 GetOriginOffset() => m_originOffset;
    public void SetOriginOffset(Vector3 offset) => m_originOffset = offset;

    /// <summary>A cell holds on while a piece is within its own size around it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsSupported()
    {
        return Physics.CheckBox(transform.position, Vector3.one * (m_size * 0.5f), transform.rotation, s_pieceMask);
    }

    /// <summary>Moves the grow sensor to the offset and grows there when enough of its boxes touch a piece;
    /// returns 1 when a cell was grown, else 0.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int CheckGrow(Vector3 offset, int branches, Vector3 direction, float height, bool newBranch)
    {
        m_sensorGrow.transform.localPosition = offset * m_size;
        int touching = 0;
        foreach (var c in m_sensorGrowColliders)
            if (Physics.CheckBox(c.transform.TransformPoint(c.center), Vector3.Scale(c.size, c.transform.lossyScale) * 0.5f, c.transform.rotation, s_pieceMask)) touching++;
        if (m_sensorGrowColliders.Count == 0 || touching < m_sensorGrowColliders.Count * m_growCollidersMinimum) return 0;
        Grow(offset, direction, branches, height, newBranch);
        return 1;
    }

    /// <summary>Instantiates the new cell from the vine's prefab at the offset, sized within the scale range, one step
    /// further from the root, closed at its end by the close-end chance; it joins the loaded vines on its Awake.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Grow(Vector3 offset, Vector3 direction, int branches, float height, bool newBranch)
    {
        var prefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(gameObject));
        var cell = Instantiate(prefab, transform.position + transform.rotation * (offset * m_size), transform.rotation).GetComponent<Vine>();
        cell.transform.localScale = Vector3.one * Random.Range(m_minScale, m_maxScale);
        cell.m_originOffset = m_originOffset + direction;
        float close = Mathf.Min(m_maxCloseEndChance, m_closeEndChance + m_closeEndChancePerBranch * (branches + (newBranch ? 1 : 0)) + m_closeEndChancePerHeight * height);
        cell.m_vineState = Random.value < close ? VineState.ClosedEnd : VineState.Growing;
    }
}

/// <summary>A building piece; its colliders sit on a piece layer.</summary>
public partial class Piece : MonoBehaviour
{
}

/// <summary>The terrain's height field.</summary>
public partial class Heightmap : MonoBehaviour
{
}
