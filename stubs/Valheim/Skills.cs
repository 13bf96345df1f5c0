// Stand-in for Valheim's Skills (the game's assembly, not available here), written for this project:
// a player's skills. Each rises as RaiseSkill fills its accumulator up to the next level's requirement,
// and tells the player when it levels. The definitions are the player's own list plus the ones mods
// register (Jotunn's SkillManager adds its custom skills to s_registeredDefs).
using System.Collections.Generic;
using UnityEngine;

/// <summary>The skills of one player.</summary>
public class Skills : MonoBehaviour
{
    /// <summary>The game's skills; mods add their own as hashes cast to this type.</summary>
    public enum SkillType
    {
        None = 0,
        Swords = 1,
        Knives = 2,
        Clubs = 3,
        Polearms = 4,
        Spears = 5,
        Blocking = 6,
        Axes = 7,
        Bows = 8,
        ElementalMagic = 9,
        BloodMagic = 10,
        Unarmed = 11,
        Pickaxes = 12,
        WoodCutting = 13,
        Crossbows = 14,
        Jump = 100,
        Sneak = 101,
        Run = 102,
        Swim = 103,
        Fishing = 104,
        Cooking = 105,
        Farming = 106,
        Crafting = 107,
        Ride = 110,
        All = 999
    }

    /// <summary>What a skill is: its type, icon, description and how fast it rises.</summary>
    public class SkillDef
    {
        public SkillType m_skill = SkillType.Swords;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    /// <summary>A player's progress in one skill.</summary>
    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info)
        {
            m_info = info;
        }

        /// <summary>Adds to the accumulator; true when that reached a new level.</summary>
        public bool Raise(float factor)
        {
            if (m_level >= 100f)
            {
                return false;
            }
            m_accumulator += m_info.m_increseStep * factor;
            float need = GetNextLevelRequirement();
            if (m_accumulator < need)
            {
                return false;
            }
            m_level = Mathf.Min(100f, m_level + 1f);
            m_accumulator -= need;
            return true;
        }

        /// <summary>What the accumulator must reach for the next level; higher levels need more.</summary>
        public float GetNextLevelRequirement() => Mathf.Pow(m_level + 1f, 1.5f) * 0.5f + 0.5f;
    }

    /// <summary>Skills that mods register, known to every player.</summary>
    public static readonly List<SkillDef> s_registeredDefs = new List<SkillDef>();

    public List<SkillDef> m_skills = new List<SkillDef>();
    public float m_DeathLowerFactor = 0.25f;

    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    private Player m_player;

    protected virtual void Awake()
    {
        m_player = GetComponent<Player>();
    }

    /// <summary>The game's word for the skill's name, "skill_<type>" (without its "$").</summary>
    internal static string NameToken(SkillType type) => "skill_" + type.ToString().ToLowerInvariant();

    /// <summary>The skill's definition: the player's own, a mod's, or a plain one for the game's skills.</summary>
    public SkillDef GetSkillDef(SkillType type)
    {
        SkillDef def = m_skills.Find(d => d.m_skill == type) ?? s_registeredDefs.Find(d => d.m_skill == type);
        if (def == null && type != SkillType.None && type != SkillType.All && System.Enum.IsDefined(typeof(SkillType), type))
        {
            def = new SkillDef { m_skill = type, m_description = "$" + NameToken(type) };
            m_skills.Add(def);
        }
        return def;
    }

    /// <summary>The player's progress in the skill, made when first asked for; null for an unknown skill.</summary>
    public Skill GetSkill(SkillType type)
    {
        if (m_skillData.TryGetValue(type, out Skill skill))
        {
            return skill;
        }
        SkillDef def = GetSkillDef(type);
        if (def == null)
        {
            return null;
        }
        skill = new Skill(def);
        m_skillData[type] = skill;
        return skill;
    }

    public List<Skill> GetSkillList() => new List<Skill>(m_skillData.Values);

    public float GetSkillLevel(SkillType type) => m_skillData.TryGetValue(type, out Skill skill) ? skill.m_level : 0f;

    public float GetSkillFactor(SkillType type) => GetSkillLevel(type) / 100f;

    public void GetRandomSkillRange(out float min, out float max, SkillType type)
    {
        float factor = GetSkillFactor(type);
        min = Mathf.Lerp(0.4f, 1f, factor * 0.8f);
        max = Mathf.Lerp(0.4f, 1f, Mathf.Min(1f, factor * 1.2f));
    }

    public float GetRandomSkillFactor(SkillType type)
    {
        GetRandomSkillRange(out float min, out float max, type);
        return Random.Range(min, max);
    }

    /// <summary>Raises the skill by the factor and tells the player on a new level.</summary>
    public void RaiseSkill(SkillType type, float factor = 1f)
    {
        if (type == SkillType.None)
        {
            return;
        }
        Skill skill = GetSkill(type);
        if (skill != null && skill.Raise(factor) && m_player != null)
        {
            m_player.OnSkillLevelup(type, skill.m_level);
            m_player.Message(MessageHud.MessageType.TopLeft, "Skill improved $" + NameToken(type) + " (" + (int)skill.m_level + ")");
        }
    }

    public void ResetSkill(SkillType type)
    {
        m_skillData.Remove(type);
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_skillData.Count);
        foreach (Skill skill in m_skillData.Values)
        {
            pkg.Write((int)skill.m_info.m_skill);
            pkg.Write(skill.m_level);
            pkg.Write(skill.m_accumulator);
        }
    }

    public void Load(ZPackage pkg)
    {
        m_skillData.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            Skill skill = GetSkill((SkillType)pkg.ReadInt());
            float level = pkg.ReadSingle(), accumulator = pkg.ReadSingle();
            if (skill != null)
            {
                skill.m_level = level;
                skill.m_accumulator = accumulator;
            }
        }
    }

    /// <summary>Loses a share of every skill on death.</summary>
    public void OnDeath()
    {
        foreach (Skill skill in m_skillData.Values)
        {
            skill.m_level -= skill.m_level * m_DeathLowerFactor;
            skill.m_accumulator = 0f;
        }
    }
}
