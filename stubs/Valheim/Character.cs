// Stand-in for Valheim's Character (the game's assembly, not available here), written for this project:
// a living body with health kept in its network object, a faction, status effects, a level and taming;
// Damage runs RPC_Damage, which applies modifiers and ApplyDamage, and a body whose health reaches zero
// runs OnDeath (the killer's profile counts the kill, a boss sets its world key). Those steps are separate,
// non-inlined methods, so the plug-in's Harmony patches on them run.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A creature or player in the world.</summary>
public class Character : MonoBehaviour, Hoverable
{
    /// <summary>Sides that creatures take; the same faction does not fight itself.</summary>
    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters,
        Undead,
        Demon,
        MountainMonsters,
        SeaMonsters,
        PlainsMonsters,
        Boss,
        MistlandsMonsters,
        Dverger,
        PlayerSpawned,
        TrainingDummy
    }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public string m_group = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public string m_defeatSetGlobalKey = "";
    public float m_health = 10f;
    public HitData.DamageModifiers m_damageModifiers;
    public float m_staggerDamageFactor;
    public bool m_tolerateFire;
    public float m_walkSpeed = 5f;
    public float m_runSpeed = 10f;
    public Transform m_eye;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();

    protected ZNetView m_nview;
    protected SEMan m_seman;
    protected BaseAI m_baseAI;
    protected HitData m_lastHit;
    protected Vector3 m_lookDir = Vector3.forward;
    protected bool m_dead;
    protected float m_staggerDamage;
    protected float m_standUntil;
    protected float m_maxAirAltitude = -10000f;
    private float healthHere = -1f;
    private float maxHealthHere = -1f;
    private int levelHere = 1;
    private bool tamedHere;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this, m_nview);
        if (m_eye == null)
        {
            // The eyes sit at head height, as the game's bodies carry them.
            m_eye = new GameObject("EyePos").transform;
            m_eye.SetParent(transform, false);
            m_eye.localPosition = Vector3.up * (GetHeight() * 0.9f);
        }
    }

    protected virtual void Update()
    {
        if (!m_dead)
        {
            m_seman.Update(Time.deltaTime);
            // Stagger damage drains back over five seconds, so only blows close together stagger.
            m_staggerDamage = Mathf.Max(0f, m_staggerDamage - GetMaxHealth() * Mathf.Max(0.2f, m_staggerDamageFactor) / 5f * Time.deltaTime);
        }
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public static List<Character> GetAllCharacters() => s_characters;

    /// <summary>Adds every living character within the radius of the point to the list.</summary>
    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (Character c in s_characters)
        {
            if (c && Vector3.Distance(c.transform.position, point) <= radius)
            {
                characters.Add(c);
            }
        }
    }

    /// <summary>The character whose network object has the id, or null.</summary>
    public static Character FindByZDOID(ZDOID id)
    {
        if (id.IsNone())
        {
            return null;
        }
        foreach (Character c in s_characters)
        {
            if (c && c.GetZDOID() == id)
            {
                return c;
            }
        }
        return null;
    }

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    public SEMan GetSEMan() => m_seman;

    public BaseAI GetBaseAI() => m_baseAI;

    public virtual bool IsPlayer() => false;

    public Faction GetFaction() => m_faction;

    public bool IsBoss() => m_boss;

    public virtual bool IsDead() => m_dead;

    public Vector3 GetCenterPoint() => transform.position + Vector3.up * (GetHeight() * 0.5f);

    public Vector3 GetEyePoint() => m_eye != null ? m_eye.position : transform.position + Vector3.up * 1.6f;

    public virtual float GetRadius() => 0.5f;

    public virtual float GetHeight() => 1.8f;

    public Collider GetCollider() => GetComponent<Collider>();

    public Vector3 GetLookDir() => m_lookDir;

    public void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        if (dir.sqrMagnitude > 0.0001f)
        {
            m_lookDir = dir.normalized;
        }
    }

    public virtual string GetHoverName() => Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverText() => "";

    // ---- health ----

    public float GetHealth()
    {
        ZDO zdo = Zdo();
        if (zdo != null)
        {
            return zdo.GetFloat(ZDOVars.s_health, GetMaxHealth());
        }
        return healthHere < 0f ? GetMaxHealth() : healthHere;
    }

    public virtual void SetHealth(float health)
    {
        health = Mathf.Clamp(health, 0f, GetMaxHealth());
        ZDO zdo = Zdo();
        if (zdo != null)
        {
            zdo.Set(ZDOVars.s_health, health);
        }
        healthHere = health;
        if (health <= 0f && !IsDead())
        {
            OnDeath();
        }
    }

    public float GetMaxHealth()
    {
        ZDO zdo = Zdo();
        if (zdo != null)
        {
            return zdo.GetFloat(ZDOVars.s_maxHealth, maxHealthHere < 0f ? m_health * levelFactor() : maxHealthHere);
        }
        return maxHealthHere < 0f ? m_health * levelFactor() : maxHealthHere;
    }

    public void SetMaxHealth(float health)
    {
        maxHealthHere = health;
        ZDO zdo = Zdo();
        if (zdo != null)
        {
            zdo.Set(ZDOVars.s_maxHealth, health);
        }
        if (GetHealth() > health)
        {
            SetHealth(health);
        }
    }

    public float GetHealthPercentage() => GetMaxHealth() > 0f ? GetHealth() / GetMaxHealth() : 0f;

    public void Heal(float hp, bool showText = true)
    {
        if (hp > 0f && !IsDead())
        {
            SetHealth(Mathf.Min(GetHealth() + hp, GetMaxHealth()));
        }
    }

    public virtual void AddStamina(float v)
    {
    }

    public virtual void UseStamina(float v)
    {
    }

    public virtual bool HaveStamina(float amount = 0f) => true;

    // ---- level and taming ----

    public int GetLevel()
    {
        ZDO zdo = Zdo();
        return zdo != null ? zdo.GetInt(ZDOVars.s_level, levelHere) : levelHere;
    }

    public void SetLevel(int level)
    {
        levelHere = Mathf.Max(1, level);
        ZDO zdo = Zdo();
        if (zdo != null)
        {
            zdo.Set(ZDOVars.s_level, levelHere);
        }
    }

    private float levelFactor() => 1f + (GetLevel() - 1);

    public bool IsTamed()
    {
        ZDO zdo = Zdo();
        return zdo != null ? zdo.GetBool(ZDOVars.s_tamed, tamedHere) : tamedHere;
    }

    public void SetTamed(bool tamed)
    {
        tamedHere = tamed;
        ZDO zdo = Zdo();
        if (zdo != null)
        {
            zdo.Set(ZDOVars.s_tamed, tamed);
        }
    }

    // ---- states the code asks about; a plain body stands, on the ground, out of water ----

    public virtual bool InAttack() => false;

    public virtual bool IsBlocking() => false;

    public virtual bool InDodge() => false;

    public bool IsStaggering() => Time.time < m_standUntil;

    public virtual bool IsAttached() => false;

    public virtual bool IsSitting() => false;

    public virtual bool IsCrouching() => false;

    public virtual bool IsEncumbered() => false;

    public virtual bool IsTeleporting() => false;

    public virtual bool InCutscene() => false;

    public virtual bool IsPVPEnabled() => false;

    public bool IsSwimming() => false;

    public bool InWater() => false;

    public bool IsOnGround() => true;

    public bool InInterior() => InInterior(transform);

    /// <summary>Dungeon interiors lie high above the world.</summary>
    public static bool InInterior(Transform t) => t != null && InInterior(t.position);

    public static bool InInterior(Vector3 at) => at.y > 3000f;

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
    }

    /// <summary>Moves the body to the spot at once.</summary>
    public virtual bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos;
        transform.rotation = rot;
        return true;
    }

    public void Stagger(Vector3 forceDirection)
    {
        m_standUntil = Time.time + 1f;
    }

    /// <summary>Starts an attack; a plain body has none.</summary>
    public virtual bool StartAttack(Character target, bool secondaryAttack) => false;

    /// <summary>Called with each ragdoll the death leaves behind.</summary>
    public virtual void OnRagdollCreated(Ragdoll ragdoll)
    {
    }

    // ---- damage ----

    public virtual HitData.DamageModifiers GetDamageModifiers()
    {
        HitData.DamageModifiers mods = m_damageModifiers;
        m_seman.ModifyDamageMods(ref mods);
        return mods;
    }

    /// <summary>Deals the hit to this body; the owner's copy handles it in RPC_Damage.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (hit == null || !this || IsDead())
        {
            return;
        }
        // A body another joined player owns takes the hit in that player's own game.
        ZNetPeer owner = m_nview != null && m_nview.IsValid() && !m_nview.IsOwner() && ZNet.instance != null
            ? ZNet.instance.GetPeer(m_nview.GetZDO().GetOwner()) : null;
        if (owner != null)
        {
            ValheimHost.As(owner.m_playerName, () => RPC_Damage(0L, hit));
            return;
        }
        RPC_Damage(0L, hit);
    }

    /// <summary>The owner's handling of a hit: PvP rule, status effects, resistances, then the damage.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead() || GetHealth() <= 0f || IsTeleporting() || InCutscene())
        {
            return;
        }
        Character attacker = hit.GetAttacker();
        if (attacker != null && attacker.IsPlayer() && IsPlayer() && attacker != this && !hit.m_ignorePVP
            && (!IsPVPEnabled() || !attacker.IsPVPEnabled()))
        {
            return;
        }
        m_seman.OnDamaged(hit, attacker);
        HitData.DamageModifiers mods = GetDamageModifiers();
        hit.ApplyResistance(mods, out HitData.DamageModifier mod);
        OnBeforeDamage(hit);
        m_lastHit = hit;
        if (m_baseAI != null && attacker != null)
        {
            m_baseAI.OnDamaged(hit.GetTotalDamage(), attacker);
        }
        ApplyDamage(hit, true, true, mod);
        float stagger = hit.m_damage.GetTotalPhysicalDamage() * hit.m_staggerMultiplier;
        if (stagger > 0f && (m_staggerDamage += stagger) >= GetMaxHealth() * Mathf.Max(0.2f, m_staggerDamageFactor))
        {
            m_staggerDamage = 0f;
            Stagger(hit.m_dir);
        }
    }

    /// <summary>What a kind of body does to a hit before it lands (a player's armor).</summary>
    protected virtual void OnBeforeDamage(HitData hit)
    {
    }

    /// <summary>Lowers health by the hit's damage; at zero the body dies.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDead())
        {
            return;
        }
        float total = hit.GetTotalDamage();
        if (total <= 0f)
        {
            return;
        }
        float health = GetHealth() - total;
        ZDO zdo = Zdo();
        if (zdo != null)
        {
            zdo.Set(ZDOVars.s_health, Mathf.Max(0f, health));
        }
        healthHere = Mathf.Max(0f, health);
        if (health <= 0f)
        {
            OnDeath();
        }
    }

    /// <summary>The body dies: its drops fall and its object leaves the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDeath()
    {
        if (m_dead)
        {
            return;
        }
        m_dead = true;
        foreach (GameObject left in m_deathEffects.Create(transform.position, transform.rotation))
        {
            Ragdoll ragdoll = left.GetComponent<Ragdoll>();
            if (ragdoll != null)
            {
                OnRagdollCreated(ragdoll);
            }
        }
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop != null)
        {
            drop.OnDeath();
        }
        // A beaten boss is known to the whole world from now on.
        if (!string.IsNullOrEmpty(m_defeatSetGlobalKey) && ZoneSystem.instance != null)
        {
            ZoneSystem.instance.SetGlobalKey(m_defeatSetGlobalKey);
        }
        CreditKiller(PlayerStatType.EnemyKills);
        System.Console.WriteLine("[world] " + GetHoverName() + " died");
        if (ZNetScene.instance != null && m_nview != null && m_nview.IsValid())
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }
    }

    /// <summary>The profile of the player whose blow was the last one counts the kill.</summary>
    protected void CreditKiller(PlayerStatType stat)
    {
        Player killer = m_lastHit != null ? m_lastHit.GetAttacker() as Player : null;
        PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        if (killer != null && killer != this && profile != null && killer.GetPlayerID() == profile.GetPlayerID())
        {
            profile.IncrementStat(stat);
        }
    }

    private ZDO Zdo() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
}
