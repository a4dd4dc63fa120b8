// Stand-in for the game's own assembly: a growing plant and its check for open sky above it.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Plant : MonoBehaviour
{
    // The layers that count as a roof, shared by all plants.
    private static int m_roofMask;

    private void Awake()
    {
        if (m_roofMask == 0) m_roofMask = LayerMask.GetMask("Default", "static_solid", "piece");
    }

    /// <summary>The game's own check: one ray straight up from the plant, 100 m, on the roof layers.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRoof()
    {
        return Physics.Raycast(transform.position, Vector3.up, 100f, m_roofMask);
    }
}
