// Stand-in for the game's own assembly: a weapon's attack, its costs, its clock at the animation's speed, its hit trigger and melee hit.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType;
    public bool m_requiresReload;
    public string m_attackAnimation = "";
    public float m_attackStamina = 10f, m_attackEitr, m_drawStaminaDrain, m_reloadStaminaDrain;
    public int m_attackChainLevels = 1;
    public float m_attackRange = 1.5f, m_attackRayWidth, m_attackAngle = 90f, m_attackHeight = 1f, m_attackOffset;
    public float m_attackRayWidthCharExtra, m_attackHeightChar1, m_attackHeightChar2;
    public float m_damageMultiplier = 1f, m_forceMultiplier = 1f, m_staggerMultiplier = 1f;
    // In animation seconds: the hit lands at m_hitTime and the swing ends at m_animLength.
    public float m_hitTime = 0.6f, m_animLength = 1.2f;
    public int m_currentAttackChainLevel;
    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;
    private int m_nextAttackChainLevel;
    private float m_time;
    private bool m_triggered, m_done;

    public Attack Clone() => (Attack)MemberwiseClone();

    /// <summary>Takes the combo hit the last attack handed on, pays the stamina, and starts if there is enough.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Start(Humanoid character, ItemDrop.ItemData weapon, Attack previousAttack)
    {
        m_character = character;
        m_weapon = weapon;
        m_currentAttackChainLevel = previousAttack != null ? previousAttack.m_nextAttackChainLevel : 0;
        m_nextAttackChainLevel = (m_currentAttackChainLevel + 1) % Math.Max(1, m_attackChainLevels);
        float stamina = GetAttackStamina();
        if (!character.HaveStamina(stamina)) return false;
        character.UseStamina(stamina);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackStamina() => m_attackStamina;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetAttackEitr(Character character, ItemDrop.ItemData weapon) => weapon.m_shared.m_attack.m_attackEitr;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsDone() => m_done;

    public void Update(float dt)
    {
        if (m_done) return;
        m_time += dt * (m_character.m_animator != null ? m_character.m_animator.speed : 1f);
        if (!m_triggered && m_time >= m_hitTime) { m_triggered = true; OnAttackTrigger(); }
        if (m_time >= m_animLength) m_done = true;
    }

    /// <summary>A melee swing hits every other character within its range and arc with the weapon's damage at its quality,
    /// and the attacker freezes on any hit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttackTrigger()
    {
        if (m_attackType != AttackType.Horizontal && m_attackType != AttackType.Vertical) return;
        Transform t = m_character.transform;
        Vector3 origin = t.position + Vector3.up * m_attackHeight + t.right * m_attackOffset;
        GetMeleeAttackDir(out _, out Vector3 dir);
        bool hitAny = Physics.Raycast(origin, dir, out RaycastHit rh, m_attackRange) && rh.collider.GetComponentInParent<Character>() == null;
        foreach (Character c in Character.GetAllCharacters())
        {
            Vector3 to = c.GetCenterPoint() - origin;
            if (c == m_character || c.IsDead() || Vector3.Angle(dir, to) > m_attackAngle / 2f ||
                to.magnitude > m_attackRange + c.GetRadius() + m_attackRayWidth + m_attackRayWidthCharExtra) continue;
            var hit = new HitData { m_damage = m_weapon.GetDamage(m_weapon.m_quality, m_weapon.m_worldLevel), m_dir = dir, m_point = c.GetCenterPoint(),
                                    m_pushForce = m_weapon.m_shared.m_attackForce * m_forceMultiplier, m_staggerMultiplier = m_staggerMultiplier };
            hit.m_damage.Modify(m_damageMultiplier);
            c.Damage(hit);
            hitAny = true;
        }
        if (hitAny) m_character.FreezeFrame(0.15f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GetMeleeAttackDir(out Transform originJoint, out Vector3 attackDir)
    {
        originJoint = m_character.transform;
        attackDir = originJoint.forward;
    }
}
