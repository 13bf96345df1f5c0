using System.Collections.Generic;
using HarmonyLib;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// The Megin skill in the skills panel's hover text. Nothing about Lodge
    /// ranks or affinities goes anywhere but the local player's own panel.
    /// </summary>
    internal static class MeginCard
    {
        /// <summary>The Megin skill's own level, plainly.</summary>
        internal static string LevelLine(Player player)
        {
            int shown = Lodge.MeginLevel(player);
            // Zero or below means the player has no Megin level to show. The empty string tells
            // Lines to start with the rank alone.
            if (shown <= 0) { return ""; }

            return TextApi.T("lodgew_megin_level_line", shown);
        }

        internal static string Lines(Player player)
        {
            string lines = LevelLine(player);
            string rank = TextApi.T("lodgew_ring_rank", Progression.RankName(Lodge.RankOf(player)));
            // The rank line is always present, so the tooltip never ends on a bare blank line.
            lines = lines.Length > 0 ? lines + "\n" + rank : rank;

            Affinity a = Lodge.AffinityOf(player);
            if (a != Affinity.None)
            {
                lines += "\n" + TextApi.T("lodgew_ring_aff", Progression.AffinityName(a));
            }

            return lines;
        }

        internal static void Patch(Harmony harmony)
        {
            harmony.PatchAll(typeof(SkillTooltip));
        }

        /// <summary>
        /// The Megin row's own hover text. The row is the panel's custom skill,
        /// so its tooltip is written here instead of the game's description.
        /// </summary>
        [HarmonyPatch(typeof(SkillsDialog), nameof(SkillsDialog.Setup))]
        private static class SkillTooltip
        {
            /// <summary>
            /// ___m_elements is the dialog's private row list, which Harmony injects by name. If
            /// the game renames that field, the patch cannot bind.
            /// </summary>
            private static void Postfix(Player player, List<GameObject> ___m_elements)
            {
                try
                {
                    // Only the local player's own dialog is touched, so no other hunter's rank or
                    // affinity is written into a tooltip.
                    if (!Lodge.On || player == null || player != Player.m_localPlayer)
                    {
                        return;
                    }

                    if (Lodge.MeginSkill == Skills.SkillType.None || ___m_elements == null) { return; }

                    List<Skills.Skill> list = player.GetSkills().GetSkillList();
                    // The skill list and the row list are matched by index, so this relies on the
                    // dialog building one row per skill in list order. Bounding by both counts
                    // keeps a shorter row list from throwing.
                    for (int i = 0; i < list.Count && i < ___m_elements.Count; i++)
                    {
                        if (list[i]?.m_info == null || list[i].m_info.m_skill != Lodge.MeginSkill)
                        {
                            continue;
                        }

                        GameObject element = ___m_elements[i];
                        if (element == null) { continue; }

                        UITooltip tip = element.GetComponentInChildren<UITooltip>();
                        // Only one Megin row exists, so once it is found the loop ends whether or
                        // not it has a tooltip.
                        if (tip == null) { break; }

                        // The game's description is kept first, and the Lodge lines follow after a
                        // blank line.
                        tip.m_text = list[i].m_info.m_description + "\n\n" + Lines(player);
                        break;
                    }
                }
                catch (System.Exception)
                {
                }
            }
        }
    }
}
