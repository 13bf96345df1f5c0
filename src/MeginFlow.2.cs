using System;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// Megin in play. One game skill grows it, and Megin itself is a pool held in
    /// script and kept with the character. This file registers the skill and the
    /// bar, keeps the pool below its ceiling, keeps the bar's word up to date and
    /// puts Megin back over time.
    /// </summary>
    public static class MeginFlow
    {
        public const string BarId = "lodgew_megin";

        private static bool _registered;
        private static float _nextKeep;

        // The bar asks for its word often and it changes only a few times a session,
        // and every rebuild is a fresh string the collector has to reclaim.
        // It is remade only when what it shows changes.
        private static string _word;
        /// <summary>
        /// These are the inputs the cached word was built from. BarWord compares all of them before
        /// reusing _word.
        /// </summary>
        private static int _wordMegin;
        private static int _wordMax;
        private static int _wordTier;
        private static StanceInfo _wordStance;
        private static string _wordLanguage;

        /// <summary>
        /// True while the local player sits outdoors at night, out of shelter,
        /// the state in which Megin comes back faster.
        /// </summary>
        public static bool Utiseta { get; private set; }

        internal static void Register()
        {
            if (_registered) { return; }
            _registered = true;

            try
            {
                // The identifier is the key the skill is saved under. Changing it would give every
                // character a new, empty Megin skill.
                Jotunn.Configs.SkillConfig skill = new Jotunn.Configs.SkillConfig
                {
                    Identifier = "midgardplus.lodge.megin",
                    Name = TextApi.Token("lodgew_megin_skill"),
                    Description = TextApi.Token("lodgew_megin_skill_desc"),
                    // One step each, the game's own curve: a level needs
                    // (level + 1) to the power 1.5 times 0.5, plus 0.5 points.
                    IncreaseStep = 1f
                };

                Lodge.Skill = Jotunn.Managers.SkillManager.Instance.AddSkill(skill);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("The Megin skill could not be registered: " + ex.Message);
            }

            // Skill stays None both when registration threw and when the game refused the skill,
            // so this one check covers both.
            if (Lodge.Skill == Skills.SkillType.None)
            {
                // Without the skill there is nothing to keep Megin in, so the Lodge
                // turns itself off for this session.
                Lodge.Asleep = true;
                Plugin.Log.LogWarning(
                    "The game refused the Megin skill, most likely because another mod replaces the " +
                    "skill system. The Lodge turns itself off for this session.");
                return;
            }

            BarApi.Add(new BarSpec
            {
                Id = BarId,
                LabelToken = TextApi.Token(BarId),
                Fill = new Color(0.36f, 0.72f, 0.86f, 1f),
                Visible = BarVisible,
                Value = () => Lodge.Megin,
                Max = () => Mathf.Max(1f, Lodge.MeginMax(Player.m_localPlayer)),
                Word = BarWord
            });

            // These hooks are attached only when the skill exists, so an asleep Lodge never saves,
            // regenerates or redraws.
            PlayerDataApi.Saving += Lodge.Keep;
            MidgardApi.LocalPlayerReady += Ready;
            SettingsApi.Changed += SettingsChanged;
            Plugin.Frame += Step;
        }

        private static bool BarVisible()
        {
            Player player = Player.m_localPlayer;
            if (player == null || !Lodge.On || Lodge.RankOf(player) < Rank.Ulfhednir) { return false; }

            return LodgeSettings.HideBar == null || !LodgeSettings.HideBar.Value;
        }

        private static string BarWord()
        {
            Player player = Player.m_localPlayer;
            if (player == null) { return ""; }

            // Megin is floored and the ceiling rounded, so a pool of 49.9 of 50 reads "49 / 50"
            // until it truly fills.
            int megin = Mathf.FloorToInt(Lodge.Megin);
            int max = Mathf.RoundToInt(Lodge.MeginMax(player));
            int tier = Tiers.Of(Lodge.MeginLevel(player));

            StanceInfo stance = Stances.Active;
            string lang = TextApi.Current();

            // Remake only when something the word shows has changed, and keep handing
            // back the same string until then.
            if (_word != null && megin == _wordMegin && max == _wordMax &&
                tier == _wordTier && ReferenceEquals(stance, _wordStance) &&
                string.Equals(lang, _wordLanguage, StringComparison.Ordinal))
            {
                return _word;
            }

            string word = TextApi.T(BarId) + " " + megin + " / " + max;

            // From the first tier on, the tier's title follows.
            if (tier >= 1) { word += "  " + TextApi.T(Tiers.Key(tier)); }

            // An active stance names itself on the bar, in its own words.
            if (stance != null) { word += "  " + TextApi.T("lodge_stance_" + stance.id + "_name"); }

            _wordMegin = megin;
            _wordMax = max;
            _wordTier = tier;
            _wordStance = stance;
            _wordLanguage = lang;
            _word = word;
            return word;
        }

        private static void Ready(Player player)
        {
            if (player == null || player != Player.m_localPlayer) { return; }

            LodgeState state = Lodge.State(player);
            if (Lodge.On && state.rank >= (int)Rank.Ulfhednir)
            {
                // A sworn Ulfhednir is lifted to at least level 1, matching the rule that
                // Hamskipti never leaves the level below 1.
                if (player.GetSkills().GetSkillLevel(Lodge.MeginSkill) < 1f)
                {
                    Lodge.SetMeginLevel(player, 1);
                }

                // The stored pool may exceed a ceiling that shrank since the last save, or be
                // negative, so it is clamped once on load.
                state.megin = Mathf.Clamp(state.megin, 0f, Lodge.MeginMax(player));
            }

            Lodge.Refresh(player);
        }

        private static void SettingsChanged()
        {
            Lodge.Refresh(Player.m_localPlayer);
        }

        private static void Step(float dt)
        {
            Player player = Player.m_localPlayer;
            if (player == null || !Lodge.On) { Utiseta = false; return; }

            LodgeState state = Lodge.State(player);
            if (state.rank < (int)Rank.Ulfhednir || player.IsDead()) { Utiseta = false; return; }

            int level = Lodge.MeginLevel(player);
            float max = Lodge.MeginMax(player);

            // Sitting at night, out of shelter and not indoors, triples the recovery.
            Utiseta = player.IsSitting() && EnvMan.IsNight() &&
                      !player.InShelter() && !player.InInterior();

            // While the pause runs, no Megin returns. Leftover pause time is not carried into the
            // regen of the same frame.
            if (Lodge.RegenPause > 0f) { Lodge.RegenPause -= dt; }
            else if (state.megin < max)
            {
                // Example: regen 2 per second, a path factor of 1, Utiseta, a scale of 1 and dt
                // 0.5 gives 2 * 1 * 3 * 1 * 0.5 = 3 Megin. RegenScale is clamped to 0..1, so it
                // can slow regen but never speed it.
                state.megin = Mathf.Min(max, state.megin +
                    Lodge.RegenAt(level) * Leidir.Regen(player) * (Utiseta ? 3f : 1f) *
                    Mathf.Clamp01(Lodge.RegenScale) * dt);
            }

            // This caps a pool above a ceiling that dropped mid-session, for example after a
            // setting change, which the regen branch alone would leave untouched.
            if (state.megin > max) { state.megin = max; }

            // The values change every second, so the state is also kept every
            // thirty seconds beside the saves that already happen.
            if (Time.time >= _nextKeep) { _nextKeep = Time.time + 30f; Lodge.Keep(player); }
        }
    }
}
