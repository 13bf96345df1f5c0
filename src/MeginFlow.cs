using System;
using UnityEngine;
using MidgardPlus.Api;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// The Megin skill's presentation, owned by the Lodge: a player skill in the
    /// skills panel, a MidgardPlus bar, and the sit at night under the open sky
    /// that triples Megin regeneration.
    /// </summary>
    public static class MeginFlow
    {
        /// <summary>Set while the hunter sits at night under the open sky.</summary>
        public static bool Utiseta { get; private set; }

        /// <summary>
        /// Also the text token of the bar's label.
        /// </summary>
        public const string BarId = "lodgew_megin";
        private static bool _registered;

        internal static void Register()
        {
            // Runs once even if the skill cannot be had, so there is no retry in that session.
            if (_registered) return;
            _registered = true;
            try
            {
                Jotunn.Configs.SkillConfig skill = new Jotunn.Configs.SkillConfig
                {
                    Identifier = "midgardplus.lodge.megin",
                    Name = TextApi.Token("lodgew_megin_skill"),
                    Description = TextApi.Token("lodgew_megin_skill_desc"),
                    IncreaseStep = 1f
                };
                Lodge.Skill = Jotunn.Managers.SkillManager.Instance.AddSkill(skill);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("The Megin skill could not be registered: " + ex.Message);
            }
            if (Lodge.Skill == Skills.SkillType.None)
            {
                // Without the skill the Lodge stays asleep for this session.
                Lodge.Asleep = true;
                Plugin.Log.LogWarning("The game refused the Megin skill, most likely because another mod replaces the skill system."
                    + " The Lodge turns itself off for this session.");
                return;
            }
            // The bar, saving and frame work are wired only once the skill exists.
            BarApi.Add(new BarSpec
            {
                Id = BarId, LabelToken = TextApi.Token(BarId),
                Fill = new Color(0.36f, 0.72f, 0.86f, 1f),
                Visible = BarVisible, Value = () => Lodge.Megin,
                Max = () => Mathf.Max(1f, Lodge.MeginMax(Player.m_localPlayer)),
                Word = BarWord
            });
            PlayerDataApi.Saving += Lodge.Keep;
            MidgardApi.LocalPlayerReady += Ready;
            SettingsApi.Changed += SettingsChanged;
            Plugin.Frame += Step;
        }

        private static bool BarVisible()
        {
            Player player = Player.m_localPlayer;
            // The bar shows from rank 2 on.
            if (player == null || !Lodge.On || (int)Lodge.RankOf(player) < 2) return false;
            return LodgeSettings.HideBar == null || !LodgeSettings.HideBar.Value;
        }

        // The bar's word, rebuilt only when what it says changes.
        private static string _word;
        private static int _wordMegin;
        private static int _wordMax;
        private static int _wordTier;
        private static StanceInfo _wordStance;
        private static string _wordLanguage;

        private static string BarWord()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return "";
            // Megin is floored and the maximum rounded: 12.7 of 49.6 shows "12 / 50".
            int megin = Mathf.FloorToInt(Lodge.Megin), max = Mathf.RoundToInt(Lodge.MeginMax(player));
            int tier = Tiers.Of(Lodge.MeginLevel(player));
            StanceInfo stance = Stances.Active;
            string language = TextApi.Current();
            // A different StanceInfo object counts as a change even if its contents are equal.
            if (_word != null && megin == _wordMegin && max == _wordMax && tier == _wordTier
                && ReferenceEquals(stance, _wordStance) && string.Equals(language, _wordLanguage, StringComparison.Ordinal))
                return _word;
            // The tier's name follows once one is reached, and the stance's name once one is active.
            string name = TextApi.T(BarId) + " " + megin + " / " + max;
            if (tier >= 1) name += "  " + Glossary.Named(Tiers.Key(tier));
            if (stance != null) name += "  " + Glossary.Stance(stance.id);
            _wordMegin = megin; _wordMax = max; _wordTier = tier; _wordStance = stance; _wordLanguage = language;
            return _word = name;
        }

        private static void Ready(Player player)
        {
            if (player == null || player != Player.m_localPlayer) return;
            LodgeState ld = Lodge.State(player);
            // Lodge.On and rank are checked before the skill level is touched.
            if (Lodge.On && ld.rank >= 2)
            {
                // A hunter of that rank needs at least level 1 of the skill, and Megin within its maximum.
                if (player.GetSkills().GetSkillLevel(Lodge.MeginSkill) < 1f)
                    Lodge.SetMeginLevel(player, 1);
                ld.megin = Mathf.Clamp(ld.megin, 0f, Lodge.MeginMax(player));
            }
            Lodge.Refresh(player);
        }

        private static void SettingsChanged()
        {
            Lodge.Refresh(Player.m_localPlayer);
        }

        /// <summary>
        /// Every frame: regeneration (paused after casts), the sit at night, and a
        /// save every half minute so Megin earned keeps with the character.
        /// </summary>
        /// <param name="dt">Frame time from Plugin.Frame.</param>
        private static void Step(float dt)
        {
            Player player = Player.m_localPlayer;
            if (player == null || !Lodge.On) { Utiseta = false; return; }
            LodgeState ld = Lodge.State(player);
            if (ld.rank < 2 || player.IsDead()) { Utiseta = false; return; }
            int level = Lodge.MeginLevel(player);
            float max = Lodge.MeginMax(player);
            Utiseta = player.IsSitting() && global::EnvMan.IsNight() && !player.InShelter() && !player.InInterior();
            // While a pause runs there is no regeneration. It resumes on the frame after the pause
            // falls to zero or below.
            if (Lodge.RegenPause > 0f) Lodge.RegenPause -= dt;
            else if (ld.megin < max)
                ld.megin = Mathf.Min(max, ld.megin + Lodge.RegenAt(level) * Leidir.Regen(player)
                    * (Utiseta ? 3f : 1f) * Mathf.Clamp01(Lodge.RegenScale) * dt);
            // Also trims Megin when the maximum has fallen since the last frame.
            if (ld.megin > max) ld.megin = max;
            // _nextKeep starts at 0, so the first active frame saves at once.
            if (Time.time >= _nextKeep) { _nextKeep = Time.time + 30f; Lodge.Keep(player); }
        }

        private static float _nextKeep;
    }
}
