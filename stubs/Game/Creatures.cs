// Stand-in for the game's own assembly: creatures, their AI, taming, breeding and growing up.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Character
{
    public int m_level = 1;
    public bool m_boss;
    public float m_jumpForce = 10f;
    public float m_walkSpeed = 1.5f, m_runSpeed = 6f;
    protected float m_waterLevel = -10000f;
    private bool m_tamed;

    public bool IsTamed() => m_tamed;
    public void SetTamed(bool tamed) => m_tamed = tamed;
    public int GetLevel() => m_level;
    public bool IsPlayer() => this is Player;
    public bool IsBoss() => m_boss;
    public bool InWater() => transform.position.y < m_waterLevel;
    /// <summary>Standing on something: in ground contact, with a collider within 0.2 m below the feet.</summary>
    public bool IsOnGround() => m_groundContact && Physics.Raycast(transform.position + Vector3.up * 0.1f, Vector3.down, 0.3f);

    // The steepest slope this character walks up, in degrees.
    public float m_slideAngle = 90f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetSlideAngle() => m_slideAngle;
}

public partial class Humanoid
{
    public EffectList m_consumeItemEffects = new EffectList();
}

/// <summary>Effect prefabs spawned together (sounds, particles).</summary>
public partial class EffectList
{
    public GameObject[] m_effectPrefabs = new GameObject[0];

    /// <summary>
    /// The scale and variant arguments are ignored here; the game's list honours them and each
    /// effect's enabled flag.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var made = new GameObject[m_effectPrefabs.Length];
        for (int i = 0; i < made.Length; i++)
        {
            made[i] = UnityEngine.Object.Instantiate(m_effectPrefabs[i], basePos, baseRot);
            if (baseParent != null) made[i].transform.SetParent(baseParent);
        }
        return made;
    }
}

public partial class BaseAI : MonoBehaviour
{
    public float m_randomMoveRange = 5f;
    protected Character m_character;
    protected ZSyncAnimation m_animator;
    protected bool m_alerted;
    private float m_jumpInterval;
    private Vector3 m_spawnPoint, m_moveDir;
    private Vector3? m_randomMoveTarget;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_animator = GetComponent<ZSyncAnimation>();
        m_spawnPoint = transform.position;
    }

    public bool IsAlerted() => m_alerted;

    /// <summary>Wanders about its spawn point.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void IdleMovement(float dt)
    {
        if (m_randomMoveTarget == null || MoveTo(dt, m_randomMoveTarget.Value, 0.5f, false))
            m_randomMoveTarget = m_spawnPoint + new Vector3(UnityEngine.Random.Range(-m_randomMoveRange, m_randomMoveRange), 0f, UnityEngine.Random.Range(-m_randomMoveRange, m_randomMoveRange));
    }

    /// <summary>Keeps close to the followed object, running when far behind.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void Follow(GameObject go, float dt)
    {
        float d = Vector3.Distance(go.transform.position, transform.position);
        MoveTo(dt, go.transform.position, 3f, d > 10f);
    }

    /// <summary>Steps toward the point; true once within dist of it (horizontally).</summary>
    private bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 d = point - transform.position;
        d.y = 0f;
        float len = d.magnitude;
        if (len <= dist) { StopMoving(); return true; }
        m_moveDir = d / len;
        float speed = m_character == null ? 1f : run ? m_character.m_runSpeed : m_character.m_walkSpeed;
        // Moves the transform directly; in the game, BaseAI steers through pathfinding and sets
        // the character's move direction instead.
        transform.position += m_moveDir * Mathf.Min(speed * dt, len - dist);
        return false;
    }

    private void StopMoving() => m_moveDir = Vector3.zero;
}

public partial class MonsterAI : BaseAI
{
    public System.Collections.Generic.List<ItemDrop> m_consumeItems = new System.Collections.Generic.List<ItemDrop>();
    public float m_consumeSearchRange = 5f;
    public float m_consumeSearchInterval = 10f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake() => base.Awake();

    /// <summary>Eats only the items on its list.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanConsume(ItemDrop.ItemData item) => m_consumeItems.Exists(i => i != null && i.m_itemData.m_shared.m_name == item.m_shared.m_name);
}

public partial class Tameable : MonoBehaviour
{
    public float m_fedDuration = 30f;
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>Hungry once the last feeding is longer ago than the fed duration.</summary>
    public bool IsHungry()
    {
        if (m_nview == null || !m_nview.IsValid()) return false;
        long fed = m_nview.GetZDO().GetLong(ZDOVars.s_tameLastFeeding, 0L);
        return (ZNet.instance.GetTime() - new DateTime(fed)).TotalSeconds > m_fedDuration;
    }
}

public partial class Procreation : MonoBehaviour
{
    public GameObject m_offspring;
    public int m_maxCreatures = 4;
    public float m_totalCheckRange = 10f;
    public float m_partnerCheckRange = 3f;
    public float m_pregnancyChance = 0.5f;
    public float m_pregnancyDuration = 10f;
    public int m_requiredLovePoints = 4;
    public float m_updateInterval = 10f;
    public float m_spawnOffset = 1f;
    private GameObject m_myPrefab, m_offspringPrefab;
    private ZNetView m_nview;
    private Character m_character;
    private int m_lovePoints;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_myPrefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(gameObject));
        m_offspringPrefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(m_offspring));
        InvokeRepeating("Procreate", UnityEngine.Random.Range(m_updateInterval, m_updateInterval * 1.5f), m_updateInterval);
    }

    private bool IsPregnant() => m_nview.IsValid() && m_nview.GetZDO().GetLong(ZDOVars.s_pregnant, 0L) != 0L;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool IsDue()
        => (ZNet.instance.GetTime() - new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_pregnant, 0L))).TotalSeconds > m_pregnancyDuration;

    /// <summary>A tame creature with partners close by gains love points, then becomes pregnant,
    /// and when due gives birth behind itself; not while its kind and young nearby reach the maximum.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Procreate()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || m_character == null || !m_character.IsTamed()) return;
        if (IsPregnant())
        {
            if (IsDue())
            {
                m_nview.GetZDO().Set(ZDOVars.s_pregnant, 0L);
                GameObject young = UnityEngine.Object.Instantiate(m_offspringPrefab, transform.position - transform.forward * m_spawnOffset, Quaternion.identity);
                // The game also gives the young at least the parent's level; this stub leaves it
                // at the level its prefab has.
                Character child = young.GetComponent<Character>();
                if (child != null) child.SetTamed(true);
            }
            return;
        }
        // Unlike the game, no check for hunger or alertness is made here before looking for
        // partners.
        int total = SpawnSystem.GetNrOfInstances(m_myPrefab, transform.position, m_totalCheckRange);
        int partners = SpawnSystem.GetNrOfInstances(m_myPrefab, transform.position, m_partnerCheckRange, false, true);
        int offspring = SpawnSystem.GetNrOfInstances(m_offspringPrefab, transform.position, m_totalCheckRange);
        if (total + offspring >= m_maxCreatures || partners < 2) return;
        // every one of its kind close by, ready or not, gives a love point
        int near = SpawnSystem.GetNrOfInstances(m_myPrefab, transform.position, m_partnerCheckRange);
        // The game adds one love point per check and keeps the count on the networked object; here
        // a plain field gains the number of others nearby.
        m_lovePoints += near - 1;
        if (m_lovePoints < m_requiredLovePoints || UnityEngine.Random.value > m_pregnancyChance) return;
        m_lovePoints = 0;
        m_nview.GetZDO().Set(ZDOVars.s_pregnant, ZNet.instance.GetTime().Ticks);
    }
}

public partial class SpawnSystem : MonoBehaviour
{
    /// <summary>Counts the networked objects spawned from the prefab within range of the centre
    /// (everywhere when the range is 0); procreationOnly counts only those not pregnant.</summary>
    public static int GetNrOfInstances(GameObject prefab, Vector3 center, float maxRange, bool eventCreaturesOnly = false, bool procreationOnly = false)
    {
        if (eventCreaturesOnly) return 0; // no raids in this world
        int n = 0;
        foreach (var v in UnityEngine.Object.FindObjectsOfType<ZNetView>())
        {
            if (Utils.GetPrefabName(v.gameObject) != prefab.name) continue;
            if (maxRange > 0f && Vector3.Distance(v.transform.position, center) > maxRange) continue;
            if (procreationOnly && (v.GetComponent<Procreation>() == null || v.GetZDO().GetLong(ZDOVars.s_pregnant, 0L) != 0L)) continue;
            n++;
        }
        return n;
    }
}

public partial class Growup : MonoBehaviour
{
    public float m_growTime = 60f;
    public GameObject m_grownPrefab;
    private ZNetView m_nview;

    private void Start()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.IsValid() && m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime, 0L) == 0L) m_nview.GetZDO().Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks);
        InvokeRepeating("GrowUpdate", UnityEngine.Random.Range(10f, 15f), 10f);
    }

    /// <summary>Older than the grow time: the grown-up creature takes its place.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GrowUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        var age = ZNet.instance.GetTime() - new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime, 0L));
        if (age.TotalSeconds < m_growTime) return;
        GameObject grown = UnityEngine.Object.Instantiate(m_grownPrefab, transform.position, transform.rotation);
        Character adult = grown.GetComponent<Character>(), young = GetComponent<Character>();
        if (adult != null && young != null) { adult.SetTamed(young.IsTamed()); adult.m_level = young.m_level; }
        Destroy(gameObject);
    }
}

/// <summary>An egg lying in the world that hatches after its grow time.</summary>
public partial class EggGrow : MonoBehaviour
{
    public float m_growTime = 60f;
    public GameObject m_grownPrefab;
    private ItemDrop m_item;
    private float m_growStart = -1f;

    private void Awake() => m_item = GetComponent<ItemDrop>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => InvokeRepeating("GrowUpdate", UnityEngine.Random.Range(2.5f, 3f), 2.5f);

    private void GrowUpdate()
    {
        // Only the stack size gates growth here; the game's eggs also need a fire close by and a
        // roof, and keep their start time on the networked object rather than in a field.
        if (!CanGrow()) { m_growStart = -1f; return; }
        if (m_growStart < 0f) m_growStart = Time.time;
        if (Time.time - m_growStart < m_growTime) return;
        GameObject grown = Instantiate(m_grownPrefab, transform.position, transform.rotation);
        Character young = grown.GetComponent<Character>();
        if (young != null) young.SetTamed(true);
        Destroy(gameObject);
    }

    /// <summary>A single egg grows; a stack of them does not.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CanGrow() => m_item != null && m_item.m_itemData.m_stack == 1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_item.m_itemData.m_shared.m_name + (CanGrow() ? "\ngrowing" : "");
}
