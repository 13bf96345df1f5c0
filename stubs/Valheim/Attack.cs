// Stand-in for Valheim's Attack (the game's assembly, not available here), written for this project:
// a weapon's attack settings, and the attack in progress: when it triggers, a melee attack strikes the
// nearest foe in front within reach with a HitData built from the weapon, and a ranged one looses its
// projectile through Projectile.Setup.
using System.Collections.Generic;
using UnityEngine;

/// <summary>One attack of a weapon.</summary>
public class Attack
{
    public float m_attackStamina = 10f;
    public float m_attackEitr;
    public float m_attackHealth;
    public float m_attackHealthPercentage;
    public float m_damageMultiplier = 1f;
    public float m_forceMultiplier = 1f;
    public float m_staggerMultiplier = 1f;
    public float m_attackRange = 2f;
    public float m_attackAngle = 90f;
    public float m_attackDuration = 0.6f;
    public float m_speedFactor = 0.2f;
    public float m_reloadTime = 2f;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public int m_projectiles = 1;

    private Humanoid m_character;
    private Character m_target;
    private ItemDrop.ItemData m_weapon;

    public Attack Clone() => (Attack)MemberwiseClone();

    /// <summary>Begins the attack; refused when the attacker lacks the stamina, eitr or health it costs.</summary>
    public bool Start(Humanoid character, Character target, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_target = target;
        m_weapon = weapon;
        if (m_attackHealth > 0f && character.GetHealth() <= m_attackHealth)
        {
            return false;
        }
        if (!character.HaveStamina(m_attackStamina))
        {
            return false;
        }
        character.UseStamina(m_attackStamina);
        if (m_attackHealth > 0f)
        {
            character.SetHealth(character.GetHealth() - m_attackHealth);
        }
        return true;
    }

    /// <summary>The blow of the attack, built from the weapon's damage.</summary>
    public HitData MakeHit(Vector3 point, Vector3 dir)
    {
        ItemDrop.ItemData.SharedData shared = m_weapon.m_shared;
        var hit = new HitData();
        hit.m_damage = m_weapon.GetDamage();
        hit.m_damage.Modify(m_damageMultiplier);
        hit.m_pushForce = shared.m_attackForce * m_forceMultiplier;
        hit.m_backstabBonus = shared.m_backstabBonus;
        hit.m_staggerMultiplier = m_staggerMultiplier;
        hit.m_toolTier = shared.m_toolTier;
        hit.m_skill = shared.m_skillType;
        hit.m_blockable = shared.m_blockable;
        hit.m_dodgeable = shared.m_dodgeable;
        hit.m_point = point;
        hit.m_dir = dir;
        hit.m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
        hit.SetAttacker(m_character);
        return hit;
    }

    public void OnAttackTrigger()
    {
        if (m_character == null || m_weapon == null)
        {
            return;
        }
        if (m_attackProjectile != null)
        {
            FireProjectile();
            return;
        }
        Character target = m_target != null && !m_target.IsDead() ? m_target : FindTarget();
        if (target == null)
        {
            return;
        }
        Vector3 dir = (target.GetCenterPoint() - m_character.GetCenterPoint()).normalized;
        target.Damage(MakeHit(target.GetCenterPoint(), dir));
        if (m_character is Player player)
        {
            player.RaiseSkill(m_weapon.m_shared.m_skillType, 1f);
        }
    }

    /// <summary>The nearest foe in front of the attacker within the weapon's reach.</summary>
    private Character FindTarget()
    {
        Character best = null;
        float bestDistance = float.MaxValue;
        Vector3 from = m_character.transform.position;
        Vector3 forward = m_character.transform.forward;
        foreach (Character c in new List<Character>(Character.GetAllCharacters()))
        {
            if (c == null || c == m_character || c.IsDead())
            {
                continue;
            }
            Vector3 to = c.transform.position - from;
            float distance = to.magnitude - c.GetRadius();
            if (distance > m_attackRange + m_character.GetRadius() || distance >= bestDistance)
            {
                continue;
            }
            to.y = 0f;
            if (to.sqrMagnitude > 0.0001f && Vector3.Angle(forward, to) > m_attackAngle * 0.5f)
            {
                continue;
            }
            // A player's blow lands on whatever it reaches (RPC_Damage keeps the PvP rule); a creature's on its enemies.
            bool foe = m_character.IsPlayer() || BaseAI.IsEnemy(m_character, c);
            if (foe)
            {
                best = c;
                bestDistance = distance;
            }
        }
        return best;
    }

    private void FireProjectile()
    {
        Vector3 dir = m_character.GetLookDir();
        Vector3 spawn = m_character.GetEyePoint() + dir * 0.5f;
        for (int i = 0; i < Mathf.Max(1, m_projectiles); i++)
        {
            GameObject shot = Object.Instantiate(m_attackProjectile, spawn, Quaternion.LookRotation(dir));
            Projectile projectile = shot.GetComponent<Projectile>();
            if (projectile != null)
            {
                projectile.Setup(m_character, dir * m_projectileVel, -1f, MakeHit(spawn, dir), m_weapon, m_character.GetAmmoItem());
            }
        }
    }
}
