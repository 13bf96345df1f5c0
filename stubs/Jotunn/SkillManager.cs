// Stand-in for Jotunn's SkillManager (the Jotunn modding library, not available here): makes a
// plug-in's skill known to every player's Skills under a type made from its identifier.
using Jotunn.Configs;

namespace Jotunn.Managers
{
    /// <summary>Registers custom skills with the game.</summary>
    public class SkillManager
    {
        private static SkillManager _instance;

        public static SkillManager Instance { get { return _instance ?? (_instance = new SkillManager()); } }

        /// <summary>The skill's type, the hash of its identifier; None when the identifier is empty.</summary>
        public Skills.SkillType AddSkill(SkillConfig skillConfig)
        {
            if (skillConfig == null || string.IsNullOrEmpty(skillConfig.Identifier))
            {
                Main.Logger.LogWarning("A custom skill needs an identifier; it is left out.");
                return Skills.SkillType.None;
            }
            Skills.SkillType type = (Skills.SkillType)skillConfig.Identifier.GetStableHashCode();
            if (Skills.s_registeredDefs.Exists(d => d.m_skill == type)) return type;
            Skills.s_registeredDefs.Add(new Skills.SkillDef
            {
                m_skill = type,
                m_description = skillConfig.Description ?? "",
                m_increseStep = skillConfig.IncreaseStep
            });
            // The skill's name is the game's word for "$skill_<type>", as for the game's own skills.
            Localization.instance.AddWord(Skills.NameToken(type), Localization.instance.Localize(skillConfig.Name ?? ""));
            return type;
        }
    }
}
