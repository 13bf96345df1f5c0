// Stand-in for Valheim's StatusEffect (the game's assembly, not available here), written for this project:
// a timed effect on a character. Each character's SEMan runs a copy of it: Setup, SetLevel, a tick per
// frame that counts its time against m_ttl, the hooks that let it change damage, speed and the rest, and Stop;
// and SE_Stats, an effect that changes stats (carry weight, speed, stamina regeneration).
using UnityEngine;

/// <summary>An effect on a character that lasts m_ttl seconds (or for good when m_ttl is zero).</summary>
public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public Sprite m_icon;
    public string m_tooltip = "";
    public string m_startMessage = "";
    public string m_stopMessage = "";
    public MessageHud.MessageType m_startMessageType = MessageHud.MessageType.TopLeft;
    public float m_ttl;

    public float m_time;
    public Character m_character;

    public int NameHash() => name.GetStableHashCode();

    public StatusEffect Clone() => Instantiate(this);

    public virtual bool CanAdd(Character character) => true;

    public virtual void Setup(Character character)
    {
        m_character = character;
        if (!string.IsNullOrEmpty(m_startMessage))
        {
            character.Message(m_startMessageType, m_startMessage);
        }
    }

    public virtual void SetLevel(int itemLevel, float skillLevel)
    {
    }

    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }

    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    public virtual void ResetTime()
    {
        m_time = 0f;
    }

    public float GetRemaningTime() => m_ttl - m_time;

    public virtual void Stop()
    {
        if (!string.IsNullOrEmpty(m_stopMessage) && m_character != null)
        {
            m_character.Message(MessageHud.MessageType.TopLeft, m_stopMessage);
        }
    }

    public virtual void OnDestroy()
    {
    }

    // ---- what an effect may change; each does nothing unless overridden ----

    public virtual void OnDamaged(HitData hit, Character attacker)
    {
    }

    public virtual void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
    {
    }

    public virtual void ModifyArmorMods(ref float armor)
    {
    }

    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
    {
    }

    public virtual void ModifyJump(Vector3 baseJump, ref Vector3 jump)
    {
    }

    public virtual void ModifyNoise(float baseNoise, ref float noise)
    {
    }

    public virtual void ModifyStealth(float baseStealth, ref float stealth)
    {
    }

    public virtual void ModifyStaminaRegen(ref float staminaRegen)
    {
    }

    public virtual void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
    }
}

/// <summary>A status effect that changes the holder's stats while it lasts.</summary>
public class SE_Stats : StatusEffect
{
    public float m_addMaxCarryWeight;
    public float m_speedModifier;
    public float m_staminaRegenMultiplier = 1f;

    public override void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
        limit += m_addMaxCarryWeight;
    }

    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
    {
        speed += baseSpeed * m_speedModifier;
    }

    public override void ModifyStaminaRegen(ref float staminaRegen)
    {
        staminaRegen *= m_staminaRegenMultiplier;
    }
}
