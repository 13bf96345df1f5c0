/*
 * Keeps the local player's Lodge state and power set in memory, read from player data on first use
 * and written back by SaveState, SavePowers, Wipe and Keep. State, Powers and the Megin helpers
 * read through a cache tied to _owner, and Load refills it whenever a different player object asks
 * or Forget has cleared it. For other players only rank and affinity can be seen, read from the
 * values the owner stamps onto its network object. Megin level is a game skill, floored and
 * clamped to 1..100, and it drives the pool, regen, slot and budget curves. Changes go out through
 * StateChanged, with each listener called on its own.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    public static class Lodge
    {
        /// <summary>
        /// Player data keys that hold the JSON of the state and of the power set.
        /// </summary>
        private const string StateKey = "MPL_State";
        private const string PowersKey = "MPL_Powers";
        /// <summary>
        /// Range that MeginLevel and SetMeginLevel clamp the Megin level into.
        /// </summary>
        private const int MinLevel = 1;
        private const int MaxLevel = 100;
        /// <summary>
        /// Seconds written to RegenPause by each successful SpendMegin.
        /// </summary>
        private const float PauseSeconds = 3f;
        /// <summary>
        /// Upper bound for the slot setting, and the count used when that setting is not bound.
        /// </summary>
        private const int MaxSlots = 4;
        /// <summary>
        /// Extra budget that BudgetOf gives to the slot matching state.master.
        /// </summary>
        private const int BonusNext = 5;
        /// <summary>
        /// Megin levels at which SlotsAt opens the first through the fourth slot.
        /// </summary>
        private const int Slot1At = 1;
        private const int Slot2At = 20;
        private const int Slot3At = 45;
        private const int Slot4At = 70;

        private static readonly int RankHash = StringExtensionMethods.GetStableHashCode("MPL_Rank");

        /// <summary>
        /// Cache of the local player's data; _owner records which player object it was loaded for.
        /// </summary>
        private static LodgeState _state;
        private static PowerSet _powers;
        private static Player _owner;

        /// <summary>
        /// Stays None until it is assigned; while it is None every Megin level method returns 0, -1
        /// or false.
        /// </summary>
        internal static Skills.SkillType Skill = Skills.SkillType.None;
        internal static float RegenScale = 1f;

        /// <summary>
        /// While true, On is false, so spending, training and stamping act as if the Lodge were
        /// off.
        /// </summary>
        internal static bool Asleep;
        /// <summary>
        /// Set by SpendMegin and cleared by Forget.
        /// </summary>
        internal static float RegenPause;
        private static readonly string[] BossKeys = {
            "defeated_eikthyr", "defeated_gdking", "defeated_bonemass",
            "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader" };
        /// <summary>
        /// -1 means not yet checked; otherwise 1 for headless and 0 for a normal client.
        /// </summary>
        private static int _headless = -1;

        internal static bool Headless
        {
            get
            {
                // Worked out once and cached: headless if Jotunn says so or if there is no
                // graphics device.
                if (_headless < 0)
                    _headless = Jotunn.Managers.GUIManager.IsHeadless()
                        || UnityEngine.SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null
                            ? 1 : 0;
                return _headless == 1;
            }
        }

        /// <summary>
        /// True only when the plugin is registered, not asleep, and the master setting is bound and
        /// on.
        /// </summary>
        public static bool On => Plugin.Registered && !Asleep && LodgeSettings.Master != null
                                && LodgeSettings.Master.Value;

        /// <summary>Raised after the Lodge state of a player changes.</summary>
        public static event Action<Player> StateChanged;

        /// <summary>The saved Lodge state of a player; Empty if there is none.</summary>
        public static LodgeState State(Player player)
        {
            // A null player gets a new state that is not cached and not saved.
            if (player == null) return new LodgeState();
            // Other players never touch the cache; their rank and affinity come from their network
            // object.
            if (player != Player.m_localPlayer) return Seen(player);
            // Reloads when the cache belongs to another player object or was cleared by Forget.
            if (_owner != player || _state == null) Load(player);
            return _state;
        }

        /// <summary>Writes the state back to their own save and stamps what others need to see.</summary>
        public static void SaveState(Player player)
        {
            // Only the local player's own state is ever written.
            if (player == null || player != Player.m_localPlayer) return;
            // Going through State loads the saved data first if the cache is empty, so nothing
            // empty is written over it.
            var state = State(player);
            PlayerDataApi.Set(player, StateKey, Wire.ToJson(state));
            Stamp(player, state);
            Raise(player);
        }

        // ---- Friendly surface ------------------------------------------------

        public static float Megin => Player.m_localPlayer == null ? 0f : State(Player.m_localPlayer).megin;
        public static Skills.SkillType MeginSkill => Skill;

        public static PowerSet Powers(Player player)
        {
            // Power sets are never read for other players; they get a new, empty set.
            if (player == null) return new PowerSet();
            if (player != Player.m_localPlayer) return new PowerSet();
            if (_owner != player || _powers == null) Load(player);
            return _powers;
        }

        public static void SavePowers(Player player, PowerSet set)
        {
            if (player == null || player != Player.m_localPlayer) return;
            // Setting _owner and _state here first means a later State or Powers call does not run
            // Load and replace the set assigned below with the saved one.
            if (_owner != player || _state == null) Load(player);
            _powers = set ?? new PowerSet();
            // Keeps slots non-null so the saved JSON and any later reader always have a list.
            if (_powers.slots == null) _powers.slots = new List<PowerDef>();
            PlayerDataApi.Set(player, PowersKey, Wire.ToJson(_powers));
            Raise(player);
        }

        public static Affinity AffinityOf(Player player)
        {
            int a = State(player).aff;
            // Only stored values 1 through 6 count as an affinity; 0, 7 or a negative value all
            // give None.
            return a >= 1 && a <= 6 ? (Affinity)a : Affinity.None;
        }

        public static Rank RankOf(Player player)
        {
            // Other players are read from their stamped rank; the local player or null comes from
            // State, clamped to 0..4.
            if (player != null && player != Player.m_localPlayer) return RankSeen(player.GetComponent<ZNetView>());
            return (Rank)Mathf.Clamp(State(player).rank, 0, 4);
        }

        internal static Rank RankSeen(ZNetView view)
        {
            // An invalid or missing view, or no ZDO, reads as rank 0.
            var z = view != null && view.IsValid() ? view.GetZDO() : null;
            return (Rank)Mathf.Clamp(z != null ? z.GetInt(RankHash, 0) : 0, 0, 4);
        }

        /// <summary>Stamped by the owner on their own player object, so others see it too.</summary>
        private static void Stamp(Player player, LodgeState state)
        {
            var view = player.GetComponent<ZNetView>();
            // Only the owner of the network object may write to it; for anyone else this does
            // nothing.
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            var z = view.GetZDO();
            // While the Lodge is off, rank and affinity are stamped as 0, so others see nothing.
            int rank = On ? state.rank : 0, aff = On ? state.aff : 0;
            // Writes only when the value differs, so repeated stamps with the same value do not
            // write again.
            if (z.GetInt(RankHash, 0) != rank) z.Set(RankHash, rank);
            if (z.GetInt("MPL_Aff", 0) != aff) z.Set("MPL_Aff", aff);
        }

        // ---- Megin training --------------------------------------------------

        public static int MeginLevel(Player player)
        {
            // Returns 0 for other players, when no skill is set, or below Veidimadr rank.
            if (player == null || player != Player.m_localPlayer || Skill == Skills.SkillType.None
                || RankOf(player) < Rank.Veidimadr) return 0;
            // A skill level of 37.9 reads as 37, and a fresh 0.3 reads as 1 because of the floor
            // at MinLevel.
            return Mathf.Clamp(Mathf.FloorToInt(player.GetSkills().GetSkillLevel(Skill)), MinLevel, MaxLevel);
        }

        public static float MeginMax(Player player)
        {
            int level = MeginLevel(player);
            // At level 20 this gives 50 + 30 = 80, plus whatever Leidir.Pool adds.
            return level > 0 ? MaxAt(level) + Leidir.Pool(player) : 0f;
        }

        /// <summary>Pays for a cast, floored at the empty pool; false means not now.</summary>
        public static bool SpendMegin(float amount)
        {
            var player = Player.m_localPlayer;
            // A negative amount is refused, as are callers below Veidimadr rank or with the Lodge
            // off.
            if (!On || player == null || amount < 0f || RankOf(player) < Rank.Veidimadr) return false;
            var state = State(player);
            // The 0.001 slack forgives rounding: with 9.9995 Megin a cost of 10 passes, and the
            // next line floors the pool at 0.
            if (state.megin + 0.001f < amount) return false;
            state.megin = Mathf.Max(0f, state.megin - amount);
            // Each paid cast restarts the regen pause.
            RegenPause = PauseSeconds;
            return true;
        }

        /// <summary>Trains the Megin skill; the growth setting and the cast or reward share scale xp,
        /// and a share of 0 stops it.</summary>
        public static void RaiseMegin(float xp, bool reward = false)
        {
            var player = Player.m_localPlayer;
            if (!On || player == null || xp <= 0f || Skill == Skills.SkillType.None
                || RankOf(player) < Rank.Veidimadr) return;
            // With the growth setting not bound, growth is 1.
            float growth = LodgeSettings.MeginGrowth != null ? LodgeSettings.MeginGrowth.Value : 1f;
            float share = SourceShare(reward);
            if (share <= 0f) return;
            int before = MeginLevel(player);
            // Growth is clamped to 0.25..5; xp 2 with growth 1.5 and share 0.5 raises the skill by
            // 1.5.
            player.RaiseSkill(Skill, xp * Mathf.Clamp(growth, 0.25f, 5f) * share);
            if (MeginLevel(player) != before) Raise(player); // the shown skill just moved
        }

        /// <summary>The cast or reward setting, clamped; 1f when the setting is not bound.</summary>
        public static float SourceShare(bool reward)
        {
            // A reward reads RewardGrowth, anything else reads CastGrowth; both are clamped to
            // 0..5 on the next line.
            var source = reward ? LodgeSettings.RewardGrowth : LodgeSettings.CastGrowth;
            return source == null ? 1f : Mathf.Clamp(source.Value, 0f, 5f);
        }

        /// <summary>The growth multipliers that can apply to a stroke.</summary>
        public static float CheckedGrowth()
        {
            float g = LodgeSettings.MeginGrowth != null ? LodgeSettings.MeginGrowth.Value : 1f;
            // The raw growth value times the larger share, never less than 1: growth 2 with shares
            // 0.5 and 3 gives 6, and with both shares at 0.5 it gives 2.
            return g * Mathf.Max(1f, Mathf.Max(SourceShare(false), SourceShare(true)));
        }

        public static int SlotsOpen(Player player)
        {
            // No slots below Veidimadr or without an affinity, whatever the level.
            if (RankOf(player) < Rank.Veidimadr || AffinityOf(player) == Affinity.None) return 0;
            // The setting is clamped to 1..4; when it is not bound it does not limit anything.
            int config = LodgeSettings.PowerSlots != null
                ? Mathf.Clamp(LodgeSettings.PowerSlots.Value, 1, MaxSlots) : MaxSlots;
            // Level 50 opens 3 slots by the curve, but a setting of 2 caps it at 2.
            return Mathf.Min(SlotsAt(MeginLevel(player)), config);
        }

        /// <summary>Five more on the master slot, on top of the curve.</summary>
        public static int BudgetOf(Player player, int slot)
        {
            var state = State(player);
            // A negative master means no master slot, so no slot gets the bonus.
            int bonus = state.master >= 0 && state.master == slot ? BonusNext : 0;
            // Level 37 gives 10 + 7 = 17, or 22 on the master slot.
            return BudgetAt(MeginLevel(player)) + bonus;
        }

        // ---- The curve -------------------------------------------------------

        /// <summary>Max Megin added by the derived curve; the Leidir talent adds its own.</summary>
        public static float MaxAt(int level) { return level <= 0 ? 0f : 50f + 1.5f * level; }

        /// <summary>
        /// Level 50 regenerates 1 + 1 = 2.
        /// </summary>
        public static float RegenAt(int level) { return level <= 0 ? 0f : 1f + 0.02f * level; }

        /// <summary>Guardians down, counting Eikthyr through Yagluth and the two later ones.</summary>
        public static int BossesBeaten()
        {
            var zones = ZoneSystem.instance;
            // With no zone system, as before a world loads, every guardian counts as beaten.
            if (zones == null) return BossKeys.Length;
            int beaten = 0;
            // Each global key counts on its own, so order does not matter and gaps are possible.
            foreach (string key in BossKeys)
                if (zones.GetGlobalKey(key)) beaten++;
            return beaten;
        }

        /// <summary>
        /// Level 10 gives 20 + 16 = 36.
        /// </summary>
        public static float MightAt(int level) { return level <= 0 ? 0f : 20f + 1.6f * level; }

        /// <summary>
        /// Integer division steps every five levels: level 24 gives 14; a negative level counts as
        /// 0.
        /// </summary>
        public static int BudgetAt(int level) { return 10 + Mathf.Max(0, level) / 5; }

        /// <summary>
        /// Level 0 gives 0 slots, 19 gives 1, 20 gives 2, 45 gives 3 and 70 or more gives 4.
        /// </summary>
        public static int SlotsAt(int level)
        {
            if (level >= Slot4At) return 4;
            if (level >= Slot3At) return 3;
            if (level >= Slot2At) return 2;
            return level >= Slot1At ? 1 : 0;
        }

        // ---- Persistence wire forms ------------------------------------------

        public static LodgeState Parse(string json)
        {
            LodgeState state = null;
            // Unreadable JSON is logged and treated like missing data.
            if (!string.IsNullOrEmpty(json))
                try { state = Wire.FromJson<LodgeState>(json); }
                catch (Exception ex) { Plugin.Log.LogWarning("Could not read a Lodge state: " + ex.Message); }
            if (state == null) state = new LodgeState();
            // Every list and the path are filled in, so callers never meet a null field from a
            // partial or old save.
            if (state.trials == null) state.trials = new List<string>();
            if (state.dayUsed == null) state.dayUsed = new List<string>();
            if (state.mastery == null) state.mastery = new List<string>();
            if (state.path == null) state.path = "";
            if (state.perks == null) state.perks = new List<string>();
            if (state.stats == null) state.stats = new List<string>();
            return state;
        }

        public static PowerSet ParsePowers(string json)
        {
            PowerSet set = null;
            // Same handling as Parse: bad JSON is logged and yields an empty set with a non-null
            // slot list.
            if (!string.IsNullOrEmpty(json))
                try { set = Wire.FromJson<PowerSet>(json); }
                catch (Exception ex) { Plugin.Log.LogWarning("Could not read the Lodge powers: " + ex.Message); }
            if (set == null) set = new PowerSet();
            if (set.slots == null) set.slots = new List<PowerDef>();
            return set;
        }

        /// <summary>Takes levels off Megin; never below 1.</summary>
        public static int LoseMeginLevels(int levels)
        {
            var player = Player.m_localPlayer;
            if (player == null || levels <= 0 || RankOf(player) < Rank.Veidimadr) return 0;
            // Returns the levels actually removed: at level 3, losing 5 stops at 1 and returns 2.
            int before = MeginLevel(player);
            int after = SetMeginLevel(player, before - levels);
            return before - after;
        }

        public static int SetMeginLevel(Player player, int level)
        {
            if (player == null || player != Player.m_localPlayer || Skill == Skills.SkillType.None) return 0;
            // Levels outside 1..100 are pulled into range before they are applied.
            level = Mathf.Clamp(level, MinLevel, MaxLevel);
            var skill = FindSkill(player);
            if (skill == null)
            {
                // A hidden skill does not exist until something raises it.
                player.RaiseSkill(Skill, 0.0001f);
                skill = FindSkill(player);
            }
            // If the skill still cannot be found, nothing changes and 0 is returned.
            if (skill == null) return 0;
            // Writes the level directly and clears the accumulator, so progress starts fresh at
            // the new level.
            skill.m_level = level;
            skill.m_accumulator = 0f;
            var state = State(player);
            // Current Megin is trimmed to the new maximum, so lowering a level cannot leave an
            // overfull pool.
            state.megin = Mathf.Min(state.megin, MaxAt(level) + Leidir.Pool(player));
            Raise(player);
            return level;
        }

        /// <summary>The raw skill level: 0 before the skill exists, -1 without a skill.</summary>
        internal static float MeginSkillLevel(Player player)
        {
            // -1 when there is no skill type, 0 when the player has not learned the skill yet.
            if (player == null || Skill == Skills.SkillType.None) return -1f;
            var skill = FindSkill(player);
            return skill == null ? 0f : skill.m_level;
        }

        /// <summary>Restores the bare level, without the pool trim or the level-1 floor of SetMeginLevel.</summary>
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
            // Clamped to 0..100 and kept as a float, so a fractional level survives.
            skill.m_level = Mathf.Clamp(level, 0f, MaxLevel);
            skill.m_accumulator = 0f;
            Raise(player);
            return true;
        }

        internal static void ClearMeginLevel(Player player)
        {
            if (player == null || player != Player.m_localPlayer || Skill == Skills.SkillType.None) return;
            // Uses the game's own reset for this skill.
            player.GetSkills().ResetSkill(Skill);
            Raise(player);
        }

        private static Skills.Skill FindSkill(Player player)
        {
            // Linear search of the learned skills for the one with the Megin skill type.
            foreach (var skill in player.GetSkills().GetSkillList())
                if (skill != null && skill.m_info != null && skill.m_info.m_skill == Skill) return skill;
            return null;
        }

        /// <summary>Adopt a saved Lodge state wholesale.</summary>
        public static void Adopt(Player player, string stateJson)
        {
            // An empty string leaves everything as it was.
            if (player == null || player != Player.m_localPlayer || string.IsNullOrEmpty(stateJson)) return;
            if (_owner != player || _state == null) Load(player);
            // The current Megin is carried over, so taking on a saved state does not change the
            // pool.
            var carried = _state;
            _state = Parse(stateJson);
            _state.megin = carried.megin;
            SaveState(player);
        }

        /// <summary>Re-stamps what others see of the player and raises the change.</summary>
        internal static void Refresh(Player player)
        {
            if (player == null || player != Player.m_localPlayer) return;
            Stamp(player, State(player));
            Raise(player);
        }

        /// <summary>Starts over with an empty state and no powers.</summary>
        internal static void Wipe(Player player)
        {
            if (player == null || player != Player.m_localPlayer) return;
            // Setting _owner first stops the State call inside SaveState from running Load and
            // reading the old saved state back in.
            _owner = player;
            _state = new LodgeState();
            _powers = new PowerSet();
            // The empty power set is written here, and SaveState writes the empty state and stamps
            // it.
            PlayerDataApi.Set(player, PowersKey, Wire.ToJson(_powers));
            SaveState(player);
        }

        internal static void Forget()
        {
            // Nothing is written here; in-memory changes are dropped, and the next State or Powers
            // call loads from player data.
            _owner = null;
            _state = null;
            _powers = null;
            RegenPause = 0f;
            RegenScale = 1f;
        }

        /// <summary>Called when the player object goes away, so the next one is read fresh.</summary>
        internal static void Keep(Player player)
        {
            // Writes only when the cache belongs to this player and has been loaded.
            if (player == null || player != _owner || _state == null) return;
            PlayerDataApi.Set(player, StateKey, Wire.ToJson(_state));
            if (_powers != null) PlayerDataApi.Set(player, PowersKey, Wire.ToJson(_powers));
        }

        internal static void Raise(Player player)
        {
            if (StateChanged == null) return;
            // Each listener runs on its own, so one that throws is logged and the rest still run.
            foreach (Action<Player> listen in StateChanged.GetInvocationList())
                try { listen(player); }
                catch (Exception ex) { Plugin.Log.LogError("A Lodge state listener failed: " + ex); }
        }

        private static void Load(Player player)
        {
            _owner = player;
            // Missing or bad data comes back from Parse and ParsePowers as empty, usable objects.
            _state = Parse(PlayerDataApi.Get(player, StateKey));
            _powers = ParsePowers(PlayerDataApi.Get(player, PowersKey));
            // Stamping on load means others see this player's rank and affinity before anything is
            // changed.
            Stamp(player, _state);
        }

        private static LodgeState Seen(Player player)
        {
            // A throwaway state holding only rank and affinity; all other fields stay at their
            // defaults.
            var state = new LodgeState();
            var view = player.GetComponent<ZNetView>();
            var z = view != null && view.IsValid() ? view.GetZDO() : null;
            if (z != null)
            {
                state.rank = z.GetInt("MPL_Rank", 0);
                state.aff = z.GetInt("MPL_Aff", 0);
            }
            return state;
        }
    }
}
