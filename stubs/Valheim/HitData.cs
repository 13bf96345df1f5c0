// Stand-in for Valheim's HitData (the game's assembly, not available here), written for this project:
// one blow (its damage by type, push, stagger, attacker and skill) with the damage sums and scaling the
// game's damage code uses, and the damage types, modifiers and hit kinds.
using UnityEngine;

/// <summary>One blow dealt to a character or object.</summary>
public class HitData
{
    /// <summary>The kinds of damage a blow can carry.</summary>
    public enum DamageType
    {
        Blunt = 1,
        Slash = 2,
        Pierce = 4,
        Chop = 8,
        Pickaxe = 16,
        Fire = 32,
        Frost = 64,
        Lightning = 128,
        Poison = 256,
        Spirit = 512,
        Damage = 1024
    }

    /// <summary>How a target takes one kind of damage.</summary>
    public enum DamageModifier
    {
        Normal,
        Resistant,
        Weak,
        Immune,
        Ignore,
        VeryResistant,
        VeryWeak,
        SlightlyResistant,
        SlightlyWeak
    }

    /// <summary>What caused the hit.</summary>
    public enum HitType
    {
        Undefined,
        EnemyHit,
        PlayerHit,
        Fall,
        Drowning,
        Burning,
        Freezing,
        Poisoned,
        Water,
        Smoke,
        EdgeOfWorld,
        Impact,
        Cart,
        Tree,
        Self,
        Structural,
        Turret,
        Boat,
        Stalagtite,
        Catapult,
        CinderFire,
        AshlandsOcean
    }

    /// <summary>The damage of a blow by type.</summary>
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public DamageTypes Clone() => this;

        /// <summary>Scales every type by the factor.</summary>
        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier;
            m_blunt += other.m_blunt * multiplier;
            m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier;
            m_chop += other.m_chop * multiplier;
            m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier;
            m_frost += other.m_frost * multiplier;
            m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier;
            m_spirit += other.m_spirit * multiplier;
        }

        /// <summary>The damage that hurts a character: chop and pickaxe only harm trees and rocks.</summary>
        public float GetTotalDamage()
        {
            return m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        }

        public float GetTotalPhysicalDamage() => m_blunt + m_slash + m_pierce;

        /// <summary>Scales each type by the target's modifier for it.</summary>
        public void ApplyResistance(DamageModifiers mods)
        {
            m_blunt *= Factor(mods.m_blunt);
            m_slash *= Factor(mods.m_slash);
            m_pierce *= Factor(mods.m_pierce);
            m_chop *= Factor(mods.m_chop);
            m_pickaxe *= Factor(mods.m_pickaxe);
            m_fire *= Factor(mods.m_fire);
            m_frost *= Factor(mods.m_frost);
            m_lightning *= Factor(mods.m_lightning);
            m_poison *= Factor(mods.m_poison);
            m_spirit *= Factor(mods.m_spirit);
        }

        /// <summary>The damage multiplier a modifier stands for.</summary>
        public static float Factor(DamageModifier mod)
        {
            switch (mod)
            {
                case DamageModifier.Resistant: return 0.5f;
                case DamageModifier.VeryResistant: return 0.25f;
                case DamageModifier.SlightlyResistant: return 0.75f;
                case DamageModifier.Weak: return 1.5f;
                case DamageModifier.VeryWeak: return 2f;
                case DamageModifier.SlightlyWeak: return 1.25f;
                case DamageModifier.Immune:
                case DamageModifier.Ignore: return 0f;
                default: return 1f;
            }
        }

        public override string ToString()
        {
            return "damage " + GetTotalDamage().ToString("0.#");
        }
    }

    /// <summary>A target's modifier for each kind of damage.</summary>
    public struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
        public DamageModifier m_chop;
        public DamageModifier m_pickaxe;
        public DamageModifier m_fire;
        public DamageModifier m_frost;
        public DamageModifier m_lightning;
        public DamageModifier m_poison;
        public DamageModifier m_spirit;
    }

    public DamageTypes m_damage;
    public int m_toolTier;
    public bool m_dodgeable;
    public bool m_blockable;
    public bool m_ranged;
    public bool m_ignorePVP;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_point = Vector3.zero;
    public Vector3 m_dir = Vector3.zero;
    public ZDOID m_attacker = ZDOID.None;
    public Skills.SkillType m_skill;
    public float m_skillRaiseAmount = 1f;
    public HitType m_hitType;
    public Collider m_hitCollider;
    private Character attackerRef;

    public HitData()
    {
    }

    public HitData Clone() => (HitData)MemberwiseClone();

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    /// <summary>Scales the whole blow by the factor.</summary>
    public void ApplyModifier(float multiplier)
    {
        m_damage.Modify(multiplier);
    }

    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        m_damage.ApplyResistance(modifiers);
        significantModifier = DamageModifier.Normal;
    }

    /// <summary>Remembers who struck, by the network id of the attacker's object.</summary>
    public void SetAttacker(Character attacker)
    {
        m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
        attackerRef = attacker;
    }

    /// <summary>The character that struck, found again by its network id.</summary>
    public Character GetAttacker()
    {
        // A character without a network object is kept by reference, as it has no id to find it by.
        return Character.FindByZDOID(m_attacker) ?? (attackerRef ? attackerRef : null);
    }

    public override string ToString()
    {
        return "hit " + m_hitType + " " + m_damage + " by " + m_attacker;
    }
}
