// Stand-in for the game's own assembly: the block and attack data of items, and their armor at their own level.
using UnityEngine;

public partial class ItemDrop : MonoBehaviour
{
    public partial class ItemData
    {
        public partial class SharedData
        {
            public float m_timedBlockBonus = 1.5f;
            public float m_attackForce;
            public Attack m_secondaryAttack;
        }

        public float GetArmor() => GetArmor(m_quality, 0f);
    }
}
