// Stand-in for Valheim's breakable things (the game's assembly, not available here), written for this
// project: IDestructible and its DestructibleType, WearNTear (a built piece's health; Damage runs
// RPC_Damage, and RPC_Remove takes the piece down), Destructible (a rock, stump or pot), MineRock and
// MineRock5 (ore), TreeBase and TreeLog. A hit's damage (with chop and pickaxe) lowers their health;
// at zero they are destroyed.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>What kind of thing a destructible is.</summary>
public enum DestructibleType
{
    None = 0,
    Default = 1,
    Tree = 2,
    Character = 4,
    Everything = 7
}

/// <summary>Something a hit can break.</summary>
public interface IDestructible
{
    void Damage(HitData hit);
}

/// <summary>Shared health keeping of the breakable things.</summary>
public abstract class Breakable : MonoBehaviour
{
    public float m_health = 100f;

    protected ZNetView m_nview;
    private float healthHere = -1f;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public float GetHealth()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            return m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health);
        }
        return healthHere < 0f ? m_health : healthHere;
    }

    /// <summary>Takes the damage off the health; at zero the thing is destroyed.</summary>
    protected void TakeDamage(float damage)
    {
        if (damage <= 0f)
        {
            return;
        }
        float health = GetHealth() - damage;
        healthHere = health;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_health, health);
        }
        if (health <= 0f)
        {
            Break();
        }
    }

    protected void Break()
    {
        if (ZNetScene.instance != null && m_nview != null && m_nview.IsValid())
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }
    }
}

/// <summary>A built piece's wear and health.</summary>
public class WearNTear : Breakable, IDestructible
{
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public bool m_noRoofWear = true;
    public bool m_noSupportWear = true;
    public bool m_supports = true;
    public HitData.DamageModifiers m_damages;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        RPC_Damage(0L, hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        hit.ApplyResistance(m_damages, out HitData.DamageModifier mod);
        TakeDamage(hit.GetTotalDamage() + hit.m_damage.m_chop + hit.m_damage.m_pickaxe);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Remove(long sender)
    {
        Break();
    }
}

/// <summary>A rock, stump, pot or other simple breakable thing.</summary>
public class Destructible : Breakable, IDestructible
{
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public int m_minToolTier;
    public HitData.DamageModifiers m_damages;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        RPC_Damage(0L, hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (hit.m_toolTier < m_minToolTier)
        {
            return;
        }
        hit.ApplyResistance(m_damages, out HitData.DamageModifier mod);
        TakeDamage(hit.GetTotalDamage() + hit.m_damage.m_chop + hit.m_damage.m_pickaxe);
    }
}

/// <summary>A single ore rock.</summary>
public class MineRock : Breakable, IDestructible
{
    public int m_minToolTier;

    public void Damage(HitData hit)
    {
        if (hit.m_toolTier >= m_minToolTier)
        {
            TakeDamage(hit.m_damage.m_pickaxe);
        }
    }
}

/// <summary>A large ore deposit.</summary>
public class MineRock5 : Breakable, IDestructible
{
    public int m_minToolTier;

    public void Damage(HitData hit)
    {
        if (hit.m_toolTier >= m_minToolTier)
        {
            TakeDamage(hit.m_damage.m_pickaxe);
        }
    }
}

/// <summary>A standing tree.</summary>
public class TreeBase : Breakable, IDestructible
{
    public void Damage(HitData hit)
    {
        TakeDamage(hit.m_damage.m_chop);
    }
}

/// <summary>A felled log.</summary>
public class TreeLog : Breakable, IDestructible
{
    public void Damage(HitData hit)
    {
        TakeDamage(hit.m_damage.m_chop);
    }
}
