// Stand-in for Valheim's MonsterAI (the game's assembly, not available here), written for this project:
// the brain of hostile and tamed creatures. Each step it picks the nearest enemy it sees or hears as its
// target, runs to where it last sensed it and attacks when in reach (through Humanoid.StartAttack), gives
// up a target it has not sensed for a while and calms down, or follows its follow target, or returns to
// its patrol point. A sleeping creature wakes when an enemy comes near.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A creature's fighting brain.</summary>
public class MonsterAI : BaseAI
{
    public bool m_enableHuntPlayer;
    public bool m_attackPlayerObjects = true;
    public float m_maxChaseDistance;
    public float m_fleeIfLowHealth;
    public bool m_fleeIfNotAlerted;
    public bool m_sleeping;
    // Two seconds between strikes, the game's usual interval for a weapon's AI, so a body staggered for a second by one
    // blow can answer before the next.
    public float m_attackInterval = 2f;

    protected Character m_targetCreature;
    protected GameObject m_follow;
    protected float m_nextAttack;
    protected Vector3 m_lastKnownTargetPos;
    protected float m_timeSinceSensedTargetCreature;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake()
    {
        base.Awake();
    }

    public override Character GetTargetCreature() => m_targetCreature;

    public void SetTarget(Character target)
    {
        m_targetCreature = target;
        if (target != null)
        {
            m_lastKnownTargetPos = target.transform.position;
            m_timeSinceSensedTargetCreature = 0f;
            SetAlerted(true);
        }
    }

    public GameObject GetFollowTarget() => m_follow;

    public void SetFollowTarget(GameObject go)
    {
        m_follow = go;
    }

    public void Wakeup()
    {
        m_sleeping = false;
    }

    public override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        m_sleeping = false;
        if (attacker != null && (m_targetCreature == null || m_targetCreature.IsDead()) && attacker != m_character
            && (IsEnemy(attacker) || m_aggravated || !attacker.IsPlayer()))
        {
            SetTarget(attacker);
        }
    }

    /// <summary>One step of the brain: wake, choose a target, chase and strike, or follow.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        if (m_sleeping)
        {
            Character near = FindEnemy();
            if (near != null && Vector3.Distance(near.transform.position, transform.position) < 10f)
            {
                Wakeup();
            }
            return true;
        }
        if (m_targetCreature != null && (m_targetCreature.IsDead() || !m_targetCreature))
        {
            m_targetCreature = null;
        }
        if (m_targetCreature == null)
        {
            Character found = FindEnemy();
            if (found != null && (!found.IsPlayer() || !m_character.IsTamed()))
            {
                SetTarget(found);
            }
        }
        if (m_targetCreature != null)
        {
            // A target out of sight and earshot is sought where it was last sensed, and given up after ten seconds.
            if (CanSeeTarget(m_targetCreature) || CanHearTarget(m_targetCreature))
            {
                m_lastKnownTargetPos = m_targetCreature.transform.position;
                m_timeSinceSensedTargetCreature = 0f;
            }
            else if ((m_timeSinceSensedTargetCreature += dt) > 10f)
            {
                m_targetCreature = null;
                SetAlerted(false);
                return true;
            }
            float reach = m_character.GetRadius() + m_targetCreature.GetRadius() + AttackRange();
            if (MoveTo(dt, m_lastKnownTargetPos, reach, true) && m_timeSinceSensedTargetCreature == 0f)
            {
                Vector3 to = m_targetCreature.transform.position - transform.position;
                to.y = 0f;
                if (to.sqrMagnitude > 0.0001f)
                {
                    transform.rotation = Quaternion.LookRotation(to);
                    m_character.SetLookDir(to);
                }
                if (Time.time >= m_nextAttack && m_character is Humanoid humanoid && humanoid.StartAttack(m_targetCreature, false))
                {
                    m_nextAttack = Time.time + m_attackInterval;
                }
            }
            return true;
        }
        if (m_follow != null)
        {
            MoveTo(dt, m_follow.transform.position, 3f, Vector3.Distance(m_follow.transform.position, transform.position) > 10f);
            return true;
        }
        if (m_patrol)
        {
            MoveTo(dt, m_patrolPoint, 2f, false);
        }
        return true;
    }

    private float AttackRange()
    {
        ItemDrop.ItemData weapon = m_character is Humanoid h ? h.GetCurrentWeapon() : null;
        return weapon != null && weapon.m_shared.m_attack != null ? weapon.m_shared.m_attack.m_attackRange : 1.5f;
    }
}
