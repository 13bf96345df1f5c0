// Stand-in for Valheim's BaseAI (the game's assembly, not available here), written for this project:
// a creature's senses and movement: who is an enemy (by faction, taming and PvP), whether a target is
// seen (in range and in the view cone) or heard, alert and aggravated states, walking towards a point
// or a direction, and a patrol point. UpdateAI runs each frame from Update.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The base of creature brains.</summary>
public class BaseAI : MonoBehaviour
{
    /// <summary>Why a creature turned on the players.</summary>
    public enum AggravatedReason
    {
        Damage,
        Building,
        Theif
    }

    public float m_viewRange = 50f;
    public float m_viewAngle = 90f;
    public float m_hearRange = 9999f;
    public bool m_passiveAggresive;
    public EffectList m_alertedEffects = new EffectList();
    public EffectList m_idleSound = new EffectList();
    public float m_idleSoundChance = 0.5f;
    public float m_randomMoveInterval = 5f;
    public float m_randomMoveRange = 4f;
    public bool m_afraidOfFire;
    public bool m_avoidFire;
    public bool m_aggravatable;

    protected ZNetView m_nview;
    protected Character m_character;
    protected bool m_alerted;
    protected bool m_aggravated;
    protected Vector3 m_patrolPoint;
    protected bool m_patrol;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_patrolPoint = transform.position;
    }

    protected virtual void Update()
    {
        if (m_character != null && !m_character.IsDead() && (m_nview == null || !m_nview.IsValid() || m_nview.IsOwner()))
        {
            UpdateAI(Time.deltaTime);
        }
    }

    /// <summary>One step of the brain; true when it ran.</summary>
    public virtual bool UpdateAI(float dt) => true;

    public virtual Character GetTargetCreature() => null;

    /// <summary>Whether the two would fight: other factions, tamed creatures on the players' side, PvP players;
    /// passive animals, the Dverger and the players' side fight players only once aggravated.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b)
        {
            return false;
        }
        Character.Faction fa = a.IsTamed() ? Character.Faction.Players : a.GetFaction();
        Character.Faction fb = b.IsTamed() ? Character.Faction.Players : b.GetFaction();
        if (a.IsPlayer() && b.IsPlayer())
        {
            return a.IsPVPEnabled() && b.IsPVPEnabled();
        }
        if (fa == fb)
        {
            return false;
        }
        bool passive = fa == Character.Faction.AnimalsVeg || fb == Character.Faction.AnimalsVeg
            || fa == Character.Faction.Dverger || fb == Character.Faction.Dverger;
        if (fa != Character.Faction.Players && fb != Character.Faction.Players)
        {
            return !passive;
        }
        // Passive animals, the Dverger and the players' own side leave the players be until provoked.
        Character other = fa == Character.Faction.Players ? b : a;
        return (!passive && other.GetFaction() != Character.Faction.PlayerSpawned)
            || (other.GetBaseAI() != null && other.GetBaseAI().IsAggravated());
    }

    public bool IsEnemy(Character other) => IsEnemy(m_character, other);

    public bool CanSeeTarget(Character target)
    {
        return CanSeeTarget(transform, m_character.GetEyePoint(), m_viewRange, m_viewAngle, m_alerted, m_passiveAggresive, target);
    }

    /// <summary>Whether the target is within the view range, shortened by a player's stealth (a crouching player's
    /// is lower), and (unless alerted) the view cone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool CanSeeTarget(Transform me, Vector3 eyePoint, float viewRange, float viewAngle, bool isAlerted, bool passiveAggresive, Character target)
    {
        if (target == null || target.IsDead())
        {
            return false;
        }
        Vector3 to = target.GetCenterPoint() - eyePoint;
        if (to.magnitude > viewRange * (target is Player player ? player.GetStealthFactor() : 1f))
        {
            return false;
        }
        to.y = 0f;
        return isAlerted || to.sqrMagnitude < 0.01f || Vector3.Angle(me.forward, to) <= viewAngle;
    }

    public bool CanHearTarget(Character target) => CanHearTarget(transform, m_hearRange, target);

    /// <summary>Whether the target is near enough to be heard; a crouching player makes less noise.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool CanHearTarget(Transform me, float hearRange, Character target)
    {
        if (target == null || target.IsDead())
        {
            return false;
        }
        float noise = target.IsCrouching() ? 5f : 15f;
        return Vector3.Distance(me.position, target.transform.position) <= Mathf.Min(hearRange, noise);
    }

    /// <summary>The nearest enemy this creature sees or hears.</summary>
    protected Character FindEnemy()
    {
        Character best = null;
        float bestDistance = float.MaxValue;
        foreach (Character c in new List<Character>(Character.GetAllCharacters()))
        {
            if (!IsEnemy(c) || (!CanSeeTarget(c) && !CanHearTarget(c)))
            {
                continue;
            }
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d < bestDistance)
            {
                best = c;
                bestDistance = d;
            }
        }
        return best;
    }

    public bool IsAlerted() => m_alerted;

    protected virtual void SetAlerted(bool alert)
    {
        if (alert && !m_alerted)
        {
            m_alertedEffects.Create(transform.position, transform.rotation);
        }
        m_alerted = alert;
    }

    public void Alert()
    {
        SetAlerted(true);
    }

    public bool IsAggravated() => m_aggravated;

    public void SetAggravated(bool aggro, AggravatedReason reason)
    {
        m_aggravated = aggro;
        if (aggro)
        {
            SetAlerted(true);
        }
    }

    /// <summary>A hit makes the creature alert; a player's blow turns an aggravatable one (a Dverger) on the players.</summary>
    public virtual void OnDamaged(float damage, Character attacker)
    {
        SetAlerted(true);
        if (m_aggravatable && attacker != null && attacker.IsPlayer())
        {
            SetAggravated(true, AggravatedReason.Damage);
        }
    }

    /// <summary>Walks the creature along the direction for this frame.</summary>
    public void MoveTowards(Vector3 dir, bool run)
    {
        if (m_character == null || dir.sqrMagnitude < 0.0001f)
        {
            return;
        }
        float speed = run ? m_character.m_runSpeed : m_character.m_walkSpeed;
        m_character.GetSEMan().ModifySpeed(speed, ref speed, m_character, dir);
        Vector3 step = dir.normalized;
        transform.position += step * speed * Time.deltaTime;
        step.y = 0f;
        if (step.sqrMagnitude > 0.0001f)
        {
            transform.rotation = Quaternion.LookRotation(step);
        }
        m_character.SetLookDir(step);
    }

    /// <summary>Walks towards the point; true once within the distance of it.</summary>
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 to = point - transform.position;
        to.y = 0f;
        if (to.magnitude <= dist)
        {
            return true;
        }
        MoveTowards(to, run);
        return false;
    }

    public void SetPatrolPoint()
    {
        m_patrolPoint = transform.position;
        m_patrol = true;
    }
}
