// Stand-in for Valheim's Projectile, Aoe and TimedDestruction (the game's assembly, not available here),
// written for this project: a shot that Setup launches with its owner, velocity and hit; it flies each
// frame (falling by its gravity) and strikes the first character it reaches, or every enemy within its
// area radius, then leaves; an area effect that hits what stands in it; and an object that removes itself.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A flying shot.</summary>
public class Projectile : MonoBehaviour
{
    public float m_gravity;
    public float m_aoe;
    public float m_ttl = 4f;
    public float m_rayRadius = 0.3f;
    public HitData.DamageTypes m_damage;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_hitWaterEffects = new EffectList();
    public EffectList m_spawnOnHitEffects = new EffectList();
    public GameObject m_spawnOnHit;

    protected Character m_owner;
    protected Vector3 m_vel;
    protected HitData m_originalHitData;
    protected ItemDrop.ItemData m_weapon;
    protected ItemDrop.ItemData m_ammo;
    protected bool m_didHit;

    /// <summary>Launches the shot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        // The stub ignores hitNoise, while the game's projectile keeps it to make noise where it
        // hits.
        m_owner = owner;
        m_vel = velocity;
        m_originalHitData = hitData;
        m_weapon = item;
        m_ammo = ammo;
        if (velocity.sqrMagnitude > 0.0001f)
        {
            transform.rotation = Quaternion.LookRotation(velocity);
        }
    }

    protected virtual void Update()
    {
        if (m_didHit)
        {
            return;
        }
        float dt = Time.deltaTime;
        m_ttl -= dt;
        m_vel += Vector3.down * m_gravity * dt;
        Vector3 from = transform.position;
        Vector3 to = from + m_vel * dt;
        // Only characters are tested along the path, with no physics cast. So unlike the game's
        // projectile, this shot never strikes terrain, pieces or water, and flies on until its ttl
        // runs out. m_hitWaterEffects and m_spawnOnHitEffects are never used.
        Character struck = FirstOnPath(from, to);
        transform.position = to;
        if (struck != null)
        {
            OnHit(struck, struck.GetCenterPoint());
        }
        else if (m_ttl <= 0f)
        {
            Leave();
        }
    }

    /// <summary>The nearest character other than the owner whose body the segment passes through.</summary>
    private Character FirstOnPath(Vector3 from, Vector3 to)
    {
        Character best = null;
        float bestAlong = float.MaxValue;
        Vector3 path = to - from;
        float length = path.magnitude;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == m_owner || c.IsDead())
            {
                continue;
            }
            Vector3 rel = c.GetCenterPoint() - from;
            float along = length > 0f ? Mathf.Clamp(Vector3.Dot(rel, path / length), 0f, length) : 0f;
            Vector3 nearest = from + (length > 0f ? path / length * along : Vector3.zero);
            if (Vector3.Distance(nearest, c.GetCenterPoint()) <= c.GetRadius() + m_rayRadius + c.GetHeight() * 0.25f && along < bestAlong)
            {
                best = c;
                bestAlong = along;
            }
        }
        return best;
    }

    private void OnHit(Character struck, Vector3 point)
    {
        m_didHit = true;
        m_hitEffects.Create(point, Quaternion.identity);
        if (m_spawnOnHit != null)
        {
            Instantiate(m_spawnOnHit, point, Quaternion.identity);
        }
        var targets = new List<Character>();
        if (m_aoe > 0f)
        {
            Character.GetCharactersInRange(point, m_aoe, targets);
        }
        else
        {
            targets.Add(struck);
        }
        foreach (Character c in targets)
        {
            if (c == m_owner || c.IsDead() || (m_owner != null && !m_owner.IsPlayer() && !BaseAI.IsEnemy(m_owner, c)))
            {
                continue;
            }
            HitData hit = m_originalHitData != null ? m_originalHitData.Clone() : new HitData { m_damage = m_damage };
            hit.m_point = point;
            hit.m_dir = m_vel.normalized;
            hit.m_ranged = true;
            if (m_owner != null)
            {
                hit.SetAttacker(m_owner);
            }
            c.Damage(hit);
        }
        Leave();
    }

    private void Leave()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (ZNetScene.instance != null && view != null && view.IsValid())
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }
    }
}

/// <summary>An area that damages the enemies standing in it, once per interval.</summary>
public class Aoe : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public float m_radius = 4f;
    public float m_hitInterval = 1f;
    public float m_ttl = 4f;

    private Character m_owner;
    private float m_nextHit;

    protected virtual void Update()
    {
        m_ttl -= Time.deltaTime;
        if (m_ttl <= 0f)
        {
            Destroy(gameObject);
            return;
        }
        if (Time.time < m_nextHit)
        {
            return;
        }
        m_nextHit = Time.time + m_hitInterval;
        var inside = new List<Character>();
        Character.GetCharactersInRange(transform.position, m_radius, inside);
        foreach (Character c in inside)
        {
            if (c != m_owner && (m_owner == null || m_owner.IsPlayer() || BaseAI.IsEnemy(m_owner, c)))
            {
                var hit = new HitData { m_damage = m_damage, m_point = c.GetCenterPoint() };
                if (m_owner != null)
                {
                    hit.SetAttacker(m_owner);
                }
                c.Damage(hit);
            }
        }
    }
}

/// <summary>Removes its object after a time.</summary>
public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    public bool m_triggerOnAwake;

    protected virtual void Awake()
    {
        if (m_triggerOnAwake)
        {
            Trigger();
        }
    }

    public void Trigger()
    {
        // Unity's timed Destroy removes only this local object. The game's TimedDestruction
        // removes a networked object through ZNetScene, and only where it owns it.
        Destroy(gameObject, m_timeout);
    }
}
