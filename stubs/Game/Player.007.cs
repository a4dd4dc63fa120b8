// Stand-in for the game's own assembly: what the local player's crosshair rests on.
using UnityEngine;

public partial class Player
{
    // Set by the host as a player's aim would set it.
    public GameObject m_hovering;

    public GameObject GetHoverObject() => m_hovering;
}
