/*
 * Caches one local player's Lodge state and power set, read as JSON from player data, and derives
 * the Megin pool, level, slots and reserves from the Megin skill and the stored rank. State and
 * Powers load lazily through Load whenever the cached owner differs from the player asked about,
 * and the save paths write JSON back through PlayerDataApi. Stamp copies rank and affinity onto
 * the player's ZDO so that other clients can read them through Seen and RankSeen. Changes are
 * announced through StateChanged via Raise, and Forget drops the cache so the next call reloads.
 */
using BepInEx.Logging;
using Jotunn.Managers;
using MidgardPlus.Api;
using UnityEngine;
using UnityEngine.UI;

namespace MidgardPlus.Lodge {
    public static class Lodge {
        /// <summary>Whether this process runs without graphics, as a dedicated server does. Worked out once and kept.</summary>
        internal static bool Headless {
            get {
                // A negative value means not yet worked out, so the graphics check runs on the
                // first read and the stored 1 or 0 answers every later read.
                if (_headless < 0)
                    _headless = GUIManager.IsHeadless() || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null ? 1 : 0;
                return _headless == 1;
            }
        }
        private static int _headless = -1;

        /// <summary>The Megin skill's type; None until it has been registered.</summary>
        internal static Skills.SkillType Skill = Skills.SkillType.None;
        /// <summary>Whether the Lodge is registered, awake and switched on in the settings.</summary>
        public static bool On => Plugin.Registered && !Asleep && LodgeSettings.Master != null && LodgeSettings.Master.Value;

        /// <summary>The local player's current Megin pool.</summary>
        public static float Megin
        {
            get
            {
                var player = Player.m_localPlayer;
                // With no local player the pool reads as zero, not as an error.
                return player != null ? State(player).megin : 0f;
            }
        }

        public static Skills.SkillType MeginSkill => Skill;

        /// <summary>
        /// Hashed once so that RankSeen's reads of remote players need no string hashing.
        /// </summary>
        private static readonly int RankHash = "MPL_Rank".GetStableHashCode();
        /// <summary>
        /// The cached state and powers belong only to _owner; every accessor reloads when asked
        /// about a different player.
        /// </summary>
        private static LodgeState _state;
        private static PowerSet _powers;
        private static Player _owner;
        internal static bool Asleep;

        public static LodgeState State(Player player)
        {
            // A null player gets a throwaway empty state that is never cached, so writes to it are
            // lost.
            if (player == null) return new LodgeState();
            // Remote players get a fresh state built from their ZDO each call, carrying only rank
            // and affinity.
            if (player != Player.m_localPlayer) return Seen(player);
            if (_owner != player || _state == null) Load(player);
            return _state;
        }

        public static void SaveState(Player player)
        {
            if (player == null || player != Player.m_localPlayer) return;
            // The order is write to player data, then stamp the ZDO, then notify, so listeners see
            // the published rank.
            var state = State(player);
            PlayerDataApi.Set(player, "MPL_State", Wire.ToJson(state));
            Stamp(player, state);
            Raise(player);
        }

        public static PowerSet Powers(Player player)
        {
            if (player == null || player != Player.m_localPlayer) return new PowerSet();
            if (_owner != player || _powers == null) Load(player);
            return _powers;
        }

        public static void SavePowers(Player player, PowerSet set)
        {
            if (player == null || player != Player.m_localPlayer) return;
            // Loading first sets _owner, so a later State call does not reload and discard the
            // powers set here.
            if (_owner != player || _state == null) Load(player);
            // A null set is stored as an empty one, and an empty slot list is added, so later
            // readers never meet null.
            _powers = set ?? new PowerSet();
            if (_powers.slots == null) _powers.slots = new System.Collections.Generic.List<PowerDef>();
            PlayerDataApi.Set(player, "MPL_Powers", Wire.ToJson(_powers));
            Raise(player);
        }

        public static Affinity AffinityOf(Player player)
        {
            int a = State(player).aff;
            // Only 1 to 6 name an affinity; for example 0 or 7 both read as None.
            return a < 1 || a > 6 ? Affinity.None : (Affinity)a;
        }

        public static Rank RankOf(Player player)
        {
            // Remote ranks come from the ZDO only, because their state is never loaded here.
            if (player != null && player != Player.m_localPlayer)
                return RankSeen(player.GetComponent<ZNetView>());
            return (Rank)Mathf.Clamp(State(player).rank, 0, 4);
        }

        internal static Rank RankSeen(ZNetView view)
        {
            var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            // A missing view or ZDO reads as rank 0, and any stored value is clamped to 0..4.
            return (Rank)Mathf.Clamp(zdo != null ? zdo.GetInt(RankHash, 0) : 0, 0, 4);
        }

        public static int MeginLevel(Player player)
        {
            // A local player at ThaneBadge or above with the skill registered reads at least level
            // 1, even at skill level 0; for example 37.9 floors to 37.
            if (player == null || player != Player.m_localPlayer || Skill == Skills.SkillType.None || RankOf(player) < Rank.ThaneBadge) return 0;
            return Mathf.Clamp(Mathf.FloorToInt(player.GetSkills().GetSkillLevel(Skill)), 1, 100);
        }

        public static float MeginMax(Player player)
        {
            int level = MeginLevel(player);
            // For example, level 10 gives 50 + 15 = 65 plus the Leidir pool; an unranked player
            // gets 0.
            return level > 0 ? MaxAt(level) + Leidir.Pool(player) : 0f;
        }

        public static bool SpendMegin(float amount)
        {
            var player = Player.m_localPlayer;
            if (!On || player == null || amount < 0f || RankOf(player) < Rank.ThaneBadge) return false;
            var state = State(player);
            // The 0.001 slack lets float drift pass: 9.9995 can pay 10, and Max then floors the
            // pool at 0 instead of going negative.
            if (state.megin + 0.001f < amount) return false;
            state.megin = Mathf.Max(0f, state.megin - amount);
            // Only a successful spend resets the pause, to 3.
            RegenPause = 3f;
            return true;
        }

        internal static float RegenScale = 1f;
        /// <summary>Set after every spend, so regeneration waits.</summary>
        internal static float RegenPause;

        public static void RaiseMegin(float xp, bool reward = false)
        {
            var player = Player.m_localPlayer;
            // Both the skill and ThaneBadge rank are required, so unranked players gain no Megin
            // experience.
            if (!On || player == null || xp <= 0f || Skill == Skills.SkillType.None || RankOf(player) < Rank.ThaneBadge) return;
            float growth = LodgeSettings.MeginGrowth != null ? LodgeSettings.MeginGrowth.Value : 1f;
            float share = SourceShare(reward);
            if (share <= 0f) return;
            int before = MeginLevel(player);
            // For example, xp 10 with growth 2 and share 1.5 raises the skill by 30; growth is
            // clamped to 0.25..5 first.
            player.RaiseSkill(Skill, xp * Mathf.Clamp(growth, 0.25f, 5f) * share);
            // Listeners are told only when the whole level changes, not on every gain.
            if (MeginLevel(player) != before) Raise(player);
        }

        /// <summary>A source's growth multiplier, clamped; one where its setting is missing.</summary>
        public static float SourceShare(bool reward) {
            var s = reward ? LodgeSettings.RewardGrowth : LodgeSettings.CastGrowth;
            // A negative setting clamps to 0, which RaiseMegin treats as no growth from that
            // source.
            return s == null ? 1f : Mathf.Clamp(s.Value, 0f, 5f);
        }

        /// <summary>The Megin growth times the larger source share, never lowered below the plain growth.</summary>
        public static float CheckedGrowth() {
            // For example, growth 2 with shares 0.5 and 3 gives 6, and with shares 0.5 and 0.5
            // gives 2, since the share factor never drops below 1; growth itself is not clamped
            // here.
            return (LodgeSettings.MeginGrowth != null ? LodgeSettings.MeginGrowth.Value : 1f)
                * Mathf.Max(1f, Mathf.Max(SourceShare(false), SourceShare(true)));
        }

        public static int SlotsOpen(Player player)
        {
            if (RankOf(player) < Rank.ThaneBadge || AffinityOf(player) == Affinity.None) return 0;
            // A missing setting caps at 4, and a set one is held to 1..4.
            int cap = LodgeSettings.PowerSlots != null ? Mathf.Clamp(LodgeSettings.PowerSlots.Value, 1, 4) : 4;
            // For example, level 50 opens 3 slots by level, but a cap of 2 gives 2.
            return Mathf.Min(SlotsAt(MeginLevel(player)), cap);
        }

        /// <summary>One slot's own reserve: the shared one, and a bonus where this slot is the mastered one.</summary>
        public static int BudgetOf(Player player, int slot)
        {
            var state = State(player);
            // A negative master means no mastered slot; at level 23 each slot has 14 and the
            // mastered slot has 19.
            return BudgetAt(MeginLevel(player)) + (state.master >= 0 && state.master == slot ? 5 : 0);
        }

        /// <summary>The pool's size at a given Megin level.</summary>
        public static float MaxAt(int level) => level > 0 ? 50f + 1.5f * level : 0f;

        /// <summary>Regeneration at a given Megin level.</summary>
        public static float RegenAt(int level)
        {
            // For example, level 50 regenerates at 2.0 and level 0 at 0.
            return level > 0 ? 1f + 0.02f * level : 0f;
        }

        private static readonly string[] BossKeys = { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader" };

        /// <summary>How many of the bosses the world counts have been beaten. With no zone system yet, all of them count.</summary>
        public static int BossesBeaten()
        {
            var zones = ZoneSystem.instance;
            // Without a zone system every key is counted, so this returns 7.
            if (zones == null) return BossKeys.Length;
            int beaten = 0;
            foreach (var key in BossKeys) if (zones.GetGlobalKey(key)) beaten++;
            return beaten;
        }

        /// <summary>Might at a given Megin level.</summary>
        public static float MightAt(int level)
        {
            // For example, level 100 gives 180.
            return level > 0 ? 20f + 1.6f * level : 0f;
        }

        /// <summary>The shared reserve at a given level.</summary>
        public static int BudgetAt(int level)
        {
            // Integer division steps the reserve every five levels: level 14 gives 12, and
            // negatives give 10.
            return 10 + Mathf.Max(0, level) / 5;
        }

        public static int SlotsAt(int level)
        {
            // Checked from the top down, so level 44 gives 2 and level 70 gives 4.
            if (level >= 70) return 4;
            if (level >= 45) return 3;
            if (level >= 20) return 2;
            return level >= 1 ? 1 : 0;
        }

        public static LodgeState Parse(string json)
        {
            LodgeState state = null;
            if (!string.IsNullOrEmpty(json))
            {
                // A parse failure is logged and falls through to the empty state below instead of
                // throwing.
                try { state = Wire.FromJson<LodgeState>(json); }
                catch (System.Exception e) { Plugin.Log.LogWarning("Could not read a Lodge state: " + e.Message); }
            }
            if (state == null) state = new LodgeState();
            // After Parse every list is non-null and path is a string, so callers iterate without
            // checks.
            if (state.trials == null) state.trials = new System.Collections.Generic.List<string>();
            if (state.dayUsed == null) state.dayUsed = new System.Collections.Generic.List<string>();
            if (state.mastery == null) state.mastery = new System.Collections.Generic.List<string>();
            if (state.path == null) state.path = "";
            if (state.perks == null) state.perks = new System.Collections.Generic.List<string>();
            if (state.stats == null) state.stats = new System.Collections.Generic.List<string>();
            return state;
        }

        public static PowerSet ParsePowers(string json)
        {
            PowerSet set = null;
            if (!string.IsNullOrEmpty(json))
            {
                try { set = Wire.FromJson<PowerSet>(json); }
                catch (System.Exception e) { Plugin.Log.LogWarning("Could not read the Lodge powers: " + e.Message); }
            }
            // Same fallback as Parse: unreadable or empty text gives an empty set with an empty
            // slot list.
            if (set == null) set = new PowerSet();
            if (set.slots == null) set.slots = new System.Collections.Generic.List<PowerDef>();
            return set;
        }

        /// <summary>Takes levels straight off the Megin skill, never below level one, and says how many were taken.</summary>
        public static int LoseMeginLevels(int levels)
        {
            var player = Player.m_localPlayer;
            if (player == null || levels <= 0 || RankOf(player) < Rank.ThaneBadge) return 0;
            int before = MeginLevel(player);

            // SetMeginLevel clamps at 1, so from level 5 losing 10 levels sets 1 and reports 4
            // taken.
            return before - SetMeginLevel(player, before - levels);
        }

        /// <summary>Sets the Megin skill to an exact level, clamped from 1 to 100, and clamps the pool to the
        /// new cap. Returns the level set, or zero where the skill could not be found.</summary>
        public static int SetMeginLevel(Player player, int level)
        {
            if (player == null || player != Player.m_localPlayer || Skill == Skills.SkillType.None) return 0;
            level = Mathf.Clamp(level, 1, 100);
            var skill = FindSkill(player);
            if (skill == null)
            {
                // A tiny raise makes the skill appear in the player's list so it can be found and
                // set.
                player.RaiseSkill(Skill, 0.0001f);
                skill = FindSkill(player);
            }
            if (skill == null) return 0;
            skill.m_level = level;
            // Clearing the accumulator drops any progress toward the next level, so the new level
            // starts fresh.
            skill.m_accumulator = 0f;
            var state = State(player);
            // The cap uses the level just written, not MeginLevel, and only shrinks the pool; it
            // never fills it.
            state.megin = Mathf.Min(state.megin, MaxAt(level) + Leidir.Pool(player));
            Raise(player);
            return level;
        }

        /// <summary>The skill's exact level: zero when the player holds none, minus one when there is no player or skill.</summary>
        internal static float MeginSkillLevel(Player player)
        {
            // Minus one marks no player or no registered skill, and zero marks a player who has
            // not learned it yet.
            if (player == null || Skill == Skills.SkillType.None) return -1f;
            var skill = FindSkill(player);
            return skill == null ? 0f : skill.m_level;
        }

        /// <summary>Puts the skill back at an exact level, clamped from 0 to 100.</summary>
        internal static bool KeepMeginSkill(Player player, float level)
        {
            if (player == null || player != Player.m_localPlayer || Skill == Skills.SkillType.None) return false;
            var skill = FindSkill(player);
            if (skill == null)
            {
                player.RaiseSkill(Skill, 0.0001f);
                skill = FindSkill(player);
            }
            if (skill == null) return false;
            // Unlike SetMeginLevel this allows level 0 and fractional levels, so an exact earlier
            // reading can be restored.
            skill.m_level = Mathf.Clamp(level, 0f, 100f);
            skill.m_accumulator = 0f;
            Raise(player);
            return true;
        }

        /// <summary>Resets the Megin skill entirely.</summary>
        internal static void ClearMeginLevel(Player player)
        {
            if (player == null || player != Player.m_localPlayer || Skill == Skills.SkillType.None) return;
            // The pool is not clamped here.
            player.GetSkills().ResetSkill(Skill);
            Raise(player);
        }

        private static Skills.Skill FindSkill(Player player)
        {
            foreach (var skill in player.GetSkills().GetSkillList())
                if (skill != null && skill.m_info != null && skill.m_info.m_skill == Skill) return skill;
            return null;
        }

        /// <summary>Adopts a state the far end answered with, keeping this pool's current Megin.</summary>
        public static void Adopt(Player player, string stateJson)
        {
            if (player == null || player != Player.m_localPlayer || string.IsNullOrEmpty(stateJson)) return;
            if (_owner != player || _state == null) Load(player);
            // The incoming state replaces the cache, but Megin is carried over from the local
            // state.
            var old = _state;
            _state = Parse(stateJson);
            _state.megin = old.megin;
            SaveState(player);
        }

        internal static void Refresh(Player player)
        {
            if (player == null || player != Player.m_localPlayer) return;
            // Re-stamping publishes the current rank and affinity, or zeros while the Lodge is
            // off, without writing player data.
            Stamp(player, State(player));
            Raise(player);
        }

        /// <summary>Starts the local player over with an empty state and no powers, and saves both.</summary>
        internal static void Wipe(Player player)
        {
            if (player == null || player != Player.m_localPlayer) return;
            // Setting the owner and state first keeps SaveState's State call from reloading the
            // old data over the fresh state.
            _owner = player;
            _state = new LodgeState();
            _powers = new PowerSet();
            PlayerDataApi.Set(player, "MPL_Powers", Wire.ToJson(_powers));
            SaveState(player);
        }

        /// <summary>Drops the cached state and resets the regeneration values.</summary>
        internal static void Forget()
        {
            // With the owner cleared, the next State or Powers call reloads from player data.
            _owner = null;
            _state = null;
            _powers = null;
            RegenPause = 0f;
            RegenScale = 1f;
        }

        /// <summary>Writes the cached state and powers back to the player's data, without stamping or raising.</summary>
        internal static void Keep(Player player)
        {
            // This writes only when the cache belongs to this player, so another player's data is
            // never overwritten.
            if (player == null || player != _owner || _state == null) return;
            PlayerDataApi.Set(player, "MPL_State", Wire.ToJson(_state));
            if (_powers != null) PlayerDataApi.Set(player, "MPL_Powers", Wire.ToJson(_powers));
        }

        /// <summary>
        /// Raised whenever the Lodge state changes; each listener is called on its own, so one that fails
        /// does not stop the rest.
        /// </summary>
        public static event System.Action<Player> StateChanged;

        internal static void Raise(Player player)
        {
            if (StateChanged == null) return;
            // Calling each delegate on its own means one throwing listener is logged and the rest
            // still run.
            foreach (System.Delegate handler in StateChanged.GetInvocationList())
                try { ((System.Action<Player>)handler)(player); }
                catch (System.Exception e) { Plugin.Log.LogError("A Lodge state listener failed: " + e); }
        }

        private static void Load(Player player)
        {
            _owner = player;
            _state = Parse(PlayerDataApi.Get(player, "MPL_State"));
            _powers = ParsePowers(PlayerDataApi.Get(player, "MPL_Powers"));
            // Loading also stamps, so remote clients see this player's rank as soon as the state
            // is first read.
            Stamp(player, _state);
        }

        private static LodgeState Seen(Player player)
        {
            var state = new LodgeState();
            var view = player.GetComponent<ZNetView>();
            var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo != null)
            {
                // Every other field stays at its default, so a remote state reads as holding no
                // Megin, perks or powers.
                state.rank = zdo.GetInt("MPL_Rank", 0);
                state.aff = zdo.GetInt("MPL_Aff", 0);
            }
            return state;
        }

        private static void Stamp(Player player, LodgeState state)
        {
            var view = player.GetComponent<ZNetView>();
            // Only the ZDO's owner writes to it; elsewhere this returns without a change.
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            var zdo = view.GetZDO();
            // While the Lodge is off, rank and affinity are published as 0.
            int rank = On ? state.rank : 0;
            int aff = On ? state.aff : 0;
            // Values are written only when they differ from what the ZDO already holds.
            if (zdo.GetInt("MPL_Rank", 0) != rank) zdo.Set("MPL_Rank", rank);
            if (zdo.GetInt("MPL_Aff", 0) != aff) zdo.Set("MPL_Aff", aff);
        }
    }
}
