using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using MidgardPlus.Api;

namespace MidgardPlus.Lodge
{
    internal static class MeginCard
    {
        /// <summary>The Megin level line, empty while the level is not above zero.</summary>
        internal static string LevelLine(Player player)
        {
            // A level of zero or below gives an empty line.
            int level = Lodge.MeginLevel(player);
            return level <= 0 ? "" : TextApi.T("lodgew_megin_level_line", level);
        }

        /// <summary>The level and rank, and the affinity once it is sworn, as one lines string.</summary>
        internal static string Lines(Player player)
        {
            string lines = LevelLine(player);
            string rank = TextApi.T("lodgew_ring_rank", Progression.RankName(Lodge.RankOf(player)));
            // The rank line is always there. A newline is added only when the level line comes
            // first.
            lines = lines.Length > 0 ? lines + "\n" + rank : rank;
            Affinity aff = Lodge.AffinityOf(player);
            if (aff != Affinity.None) lines += "\n" + TextApi.T("lodgew_ring_aff", Progression.AffinityName(aff));
            return lines;
        }

        internal static void Patch(Harmony harmony)
        {
            harmony.PatchAll(typeof(SkillTooltip));
        }

        // The Megin skill's hover tooltip carries the level and rank as well; any
        // failure leaves the tooltip as the game made it.
        [HarmonyPatch(typeof(SkillsDialog), nameof(SkillsDialog.Setup))]
        private static class SkillTooltip
        {
            private static void Postfix(Player player, List<GameObject> ___m_elements)
            {
                try
                {
                    if (!Lodge.On || player == null || player != Player.m_localPlayer
                        || Lodge.MeginSkill == Skills.SkillType.None
                        || ___m_elements == null) return;
                    List<Skills.Skill> skills = player.GetSkills().GetSkillList();
                    // The dialog's elements are taken to follow GetSkillList's order. The loop
                    // stops at the shorter list.
                    for (int i = 0; i < skills.Count && i < ___m_elements.Count; i++)
                    {
                        Skills.Skill skill = skills[i];
                        if (skill == null || skill.m_info == null
                            || skill.m_info.m_skill != Lodge.MeginSkill || ___m_elements[i] == null) continue;
                        UITooltip tooltip = ___m_elements[i].GetComponentInChildren<UITooltip>();
                        // Only the Megin row is changed. Once it is found the loop ends, with or
                        // without a tooltip.
                        if (tooltip == null) break;
                        // Rebuilt from the skill's description each time, so repeated Setup calls
                        // do not stack the lines.
                        tooltip.m_text = skill.m_info.m_description + "\n\n" + Lines(player);
                        break;
                    }
                }
                catch (Exception) { }
            }
        }
    }
}
