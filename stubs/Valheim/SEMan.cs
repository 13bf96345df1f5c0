// Stand-in for Valheim's SEMan (the game's assembly, not available here), written for this project:
// a character's running status effects. It adds copies of the ObjectDB's effects by name hash, ticks
// them each frame, removes the ones whose time ran out, and asks them to change hits, damage
// modifiers, speed, noise, stealth and carry weight.
using System.Collections.Generic;
using UnityEngine;

/// <summary>The status effects running on one character.</summary>
public class SEMan
{
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();
    public static readonly int s_statusEffectFrost = "Frost".GetStableHashCode();
    public static readonly int s_statusEffectPoison = "Poison".GetStableHashCode();

    private readonly Character m_character;
    private readonly ZNetView m_nview;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(se => se.NameHash() == nameHash);

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    /// <summary>Adds the ObjectDB's effect with the name hash; null when unknown or refused.</summary>
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int worldLevel = -1)
    {
        StatusEffect prefab = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return prefab != null ? AddStatusEffect(prefab, resetTime, itemLevel, skillLevel) : null;
    }

    /// <summary>Starts a copy of the effect, or restarts the running one when resetTime is set.</summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (statusEffect == null || m_character == null || m_character.IsDead())
        {
            return null;
        }
        StatusEffect running = GetStatusEffect(statusEffect.NameHash());
        if (running != null)
        {
            if (resetTime)
            {
                running.ResetTime();
                running.SetLevel(itemLevel, skillLevel);
            }
            return running;
        }
        if (!statusEffect.CanAdd(m_character))
        {
            return null;
        }
        StatusEffect copy = statusEffect.Clone();
        copy.name = statusEffect.name;
        copy.m_time = 0f;
        m_statusEffects.Add(copy);
        copy.Setup(m_character);
        copy.SetLevel(itemLevel, skillLevel);
        return copy;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect se = GetStatusEffect(nameHash);
        if (se == null)
        {
            return false;
        }
        Stop(se);
        return true;
    }

    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false) => se != null && RemoveStatusEffect(se.NameHash(), quiet);

    public void RemoveAllStatusEffects(bool quiet = false)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            Stop(se);
        }
    }

    private void Stop(StatusEffect se)
    {
        m_statusEffects.Remove(se);
        se.Stop();
        se.OnDestroy();
    }

    /// <summary>Ticks every effect and ends those that are done.</summary>
    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            if (!m_statusEffects.Contains(se))
            {
                continue;
            }
            se.UpdateStatusEffect(dt);
            if (se.IsDone())
            {
                Stop(se);
            }
        }
    }

    // ---- the hooks the owner asks the effects through ----

    public void OnDamaged(HitData hit, Character attacker)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            se.OnDamaged(hit, attacker);
        }
    }

    public void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifyDamageMods(ref modifiers);
        }
    }

    public void ModifyArmor(ref float armor)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifyArmorMods(ref armor);
        }
    }

    public void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifySpeed(baseSpeed, ref speed, character, dir);
        }
    }

    public void ModifyStealth(float baseStealth, ref float stealth)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifyStealth(baseStealth, ref stealth);
        }
    }

    public void ModifyStaminaRegen(ref float staminaRegen)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifyStaminaRegen(ref staminaRegen);
        }
    }

    public void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifyMaxCarryWeight(baseLimit, ref limit);
        }
    }
}
