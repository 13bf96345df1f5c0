using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using MidgardPlus.Api;
using MLog = MidgardPlus.Lodge.Plugin;

namespace MidgardPlus.Lodge
{
    // Spellcraft: the spells a character knows, the Ond that pays for them, and casting from either hand.
    [HarmonyPatch]
    public static class Spellcraft
    {
        /// <summary>
        /// Returned by Buy when the bag is full. SpellText.Reason turns it into the bag message.
        /// </summary>
        public const string Bag = "bag";

        private const float SaveEvery = 20f;
        private const float BossesEvery = 2f;
        // Regen waits this long after a cast.
        private const float RegenPause = 1f;

        private const string CoinName = "$item_coins";

        private static SpellState _state;
        private static Player _owner;
        private static bool _dirty;
        private static float _saveAt;
        private static float _regenAt;
        // What the grip said, for a frame or two - a hitch can skip a frame.
        private static bool _rightHeld;
        private static bool _leftHeld;
        private static float _heardAt;
        private static float _cloakNext;
        private const float CloakBeat = 0.5f;
        private static readonly SpellFlow Flow = new SpellFlow();
        private static readonly List<SpellLoose> Loosed = new List<SpellLoose>();
        // A stream cast keeps its hand busy for a moment after it fires.
        private static readonly float[] BusyUntil = new float[2];
        // A pose held a moment after a cast.
        private static readonly float[] PoseUntil = new float[2];
        private const float BusyFor = 0.45f;
        private const float PoseFor = 0.4f;

        // The pose worn last frame, remembered so only a change is sent.
        private static int _sentRight = -1;
        private static int _sentLeft = -1;
        private static int _sentFx = -1;
        private static string _cloak = "";
        /// <summary>
        /// The veil is published packed at phase 0, and as 0 when none is worn.
        /// </summary>
        internal static int CloakPack { get { return _cloak.Length > 0 ? SpellRules.Pack(_cloak, 0) : 0; } }

        private static float _bossesAt = -100f;
        private static int _bosses;

        public static string Cloak { get { return _cloak; } }

        // ---- what the rest of the lodge may know ----

        public static bool On { get { return SpellSettings.On; } }
        public static event Action Changed;

        public static float LastPower { get; private set; }
        public static float LastCost { get; private set; }
        public static bool LastDual { get; private set; }
        public static int LastHits { get; private set; }
        public static int Casts { get; private set; }

        public static int Bosses
        {
            get
            {
                // The count is read again every BossesEvery seconds, or when Time.time has gone
                // back past the stamp, as after a restart of the clock. Setting _bossesAt to -100
                // forces the next read.
                if (Time.time - _bossesAt > BossesEvery || Time.time < _bossesAt)
                {
                    _bossesAt = Time.time;
                    _bosses = Lodge.BossesBeaten();
                }
                return _bosses;
            }
        }

        public static float Ond { get { return SpellRules.Ond(State(Player.m_localPlayer), Bosses); } }
        public static float OndMax { get { return SpellRules.OndMax(State(Player.m_localPlayer), Bosses); } }

        public static SpellState State(Player player)
        {
            // Other players get a fresh empty state each call, so nothing of theirs can be written
            // into this character's data.
            if (player == null || player != Player.m_localPlayer) { return new SpellState(); }   // read, never stored
            // A different local player reloads from their own data. _dirty is cleared because what
            // was just read matches what is saved.
            if (_owner != player || _state == null)
            {
                _owner = player;
                _state = SpellRules.Parse(PlayerDataApi.Get(player, "MPL_Spells"));
                // Clearing here keeps the previous character's unsaved changes from being written
                // over the new one.
                _dirty = false;
            }
            return _state;
        }

        public static bool Known(string id) { return SpellRules.Knows(State(Player.m_localPlayer), id); }
        public static string InHand(int hand) { return SpellRules.InHand(State(Player.m_localPlayer), hand); }
        public static int SkillLevel(string school) { return SpellRules.SkillLevel(State(Player.m_localPlayer), school); }

        /// Sets a school's skill level for this character and saves it.
        public static void SetSkill(string school, int level)
        {
            Player player = Player.m_localPlayer;
            if (player == null) { return; }
            SpellRules.SetSkill(State(player), school, level);
            Save(player);
        }

        /// Fills the pool to its cap.
        public static void FillOnd()
        {
            Player player = Player.m_localPlayer;
            if (player == null) { return; }
            State(player).ond = SpellRules.OndMax(State(player), Bosses);
        }

        // ---- learning ----

        /// "" or why, in words the notice can carry.
        public static string CanLearn(string id)
        {
            Player player = Player.m_localPlayer;
            return player == null ? "off" : SpellRules.CanLearn(State(player), id, On, Bosses);
        }

        /// Refused while the bosses are short - that is what the menu said.
        public static string Learn(string id)
        {
            Player player = Player.m_localPlayer;
            if (player == null) { return "off"; }
            // The bosses may have changed since the page opened, so they are counted afresh.
            _bossesAt = -100f;                              // the count may have changed since the page opened
            SpellState state = State(player);
            string why = SpellRules.Learn(state, id, On, Bosses);
            if (why.Length > 0) { return why; }
            // The first spell learned fills an empty right hand.
            if (state.right.Length == 0) { state.right = id; }
            Save(player);
            MLog.Log.LogInfo("Spellcraft: learned " + id + ".");
            return "";
        }

        /// "" or why - learning first, then the purse.
        public static string CanBuy(string id)
        {
            Player player = Player.m_localPlayer;
            if (player == null) { return "off"; }
            string why = SpellRules.CanLearn(State(player), id, On, Bosses);
            return why.Length > 0 ? why : SpellRules.CanBuy(id, On, LodgeNet.Coins(player));
        }

        /// Buys the tome. Nothing is taken if the bag turns out to be full - the purse is only
        /// touched once the tome itself is in hand.
        public static string Buy(string id)
        {
            Player player = Player.m_localPlayer;
            if (player == null) { return "off"; }
            _bossesAt = -100f;                              // the page may have been open a while
            string why = CanBuy(id);
            if (why.Length > 0) { return why; }
            SpellInfo spell = SpellBook.Spell(id);
            // The tome is handed over before any coin is taken. When the bag is full, Give fails
            // and Buy returns Bag with the purse untouched. Swapping these two lines would take
            // coin for nothing.
            if (!SpellTomes.Give(player, id)) { return Bag; }
            if (spell.coin > 0) { player.GetInventory().RemoveItem(CoinName, spell.coin, -1, true); }
            MLog.Log.LogInfo("Spellcraft: sold the tome of " + id + " for " + spell.coin + " coin.");
            return "";
        }

        // ---- hands ----

        /// "" or why: every hand goes through here, the one the menu uses and the keys too.
        public static string Equip(int hand, string id)
        {
            Player player = Player.m_localPlayer;
            if (player == null || !On) { return "off"; }
            string why = SpellRules.Equip(State(player), hand, id);
            // A charge built for the old spell must not fire the new one.
            if (why.Length == 0) { Flow.Reset(); Save(player); }   // a cast does not ride the new hand
            return why;
        }

        /// Faved or not - a second click unfaves.
        public static bool ToggleFav(string id)
        {
            Player player = Player.m_localPlayer;
            if (player == null || !On) { return false; }
            bool star = SpellRules.ToggleFav(State(player), id);
            Save(player);
            return star;
        }

        /// The right (0) or the left (1) hand's next favorite spell. "" when there is nothing at all.
        public static string NextFav(int hand)
        {
            Player player = Player.m_localPlayer;
            if (player == null || !On) { return ""; }
            SpellState state = State(player);
            string was = SpellRules.InHand(state, hand);
            string now = SpellRules.NextFav(state, hand);
            // Nothing is saved or reset when the cycle lands on the spell already held.
            if (now != was) { Flow.Reset(); Save(player); }
            return now;
        }

        /// May this hand answer right now - a spell there, open, and a hand free.
        public static bool Shown(Player player, int hand)
        {
            if (player == null || player != Player.m_localPlayer || !On || player.IsDead()) { return false; }
            SpellInfo spell = SpellBook.Spell(SpellRules.InHand(State(player), hand));
            return spell != null && SpellRules.Open(spell) && Free(player, hand);
        }

        /// One spell, one cast, right now.
        public static bool CastNow(int hand, bool dual)
        {
            Player player = Player.m_localPlayer;
            if (player == null) { return false; }
            SpellState state = State(player);
            string id = SpellRules.InHand(state, hand);
            SpellInfo spell = SpellBook.Spell(id);
            // A dual cast needs the twin perk and either a dual-capable spell or one marked both.
            if (spell == null || (dual && (!SpellRules.Twin(state) || (!SpellRules.DualOk(state, spell) && !spell.both))))
            {
                return false;
            }
            // Both hands must be able to answer for a dual cast, not just the loosing hand.
            if (!Shown(player, hand) || (dual && !Shown(player, 1 - hand))) { return false; }
            return Cast(player, new SpellLoose { Hand = hand, Spell = id, Dual = dual }, true);
        }

        /// The charge shown for a hand: the flow's own clock.
        internal static float ChargeShown(int hand) { return Flow.ChargeOf(hand, Time.time); }
        /// A cast still working this hand.
        internal static bool Busy(int hand) { return hand >= 0 && hand < 2 && Time.time < BusyUntil[hand] && Time.time > BusyUntil[hand] - 5f; }
        /// What this hand is doing: rest (0), wind-up (1) or work (2).
        internal static int Phase(int hand)
        {
            if (hand < 0 || hand > 1 || !On) { return SpellRules.PhaseNone; }
            if (Flow.Charging(hand)) { return SpellRules.PhaseCharging; }
            // Same window as Busy: a PoseUntil more than 5 seconds ahead is treated as stale.
            if (Flow.Streaming(hand) || Busy(hand) || (Time.time < PoseUntil[hand] && Time.time > PoseUntil[hand] - 5f)) { return SpellRules.PhaseActive; }
            return SpellRules.PhaseNone;
        }
        internal static bool Posing(int hand) { return Phase(hand) != SpellRules.PhaseNone; }
        public static bool Casting { get { return Posing(0) || Posing(1); } }

        /// Writes the state into the character's data when it has changed.
        internal static void Keep(Player player)
        {
            if (player != null && player == _owner && _state != null && _dirty)
            {
                PlayerDataApi.Set(player, "MPL_Spells", Wire.ToJson(_state));
                _dirty = false;
            }
        }

        /// A new character on this machine: the old one's books do not follow.
        public static void Forget()
        {
            _owner = null;
            _state = null;
            _dirty = false;
            _rightHeld = false;
            _leftHeld = false;
            _sentRight = -1;
            _sentLeft = -1;
            _sentFx = -1;
            _cloak = "";
            _bossesAt = -100f;
            // Pose and busy timers are zeroed so nothing from the last character shows in the new
            // one's hands.
            BusyUntil[0] = BusyUntil[1] = PoseUntil[0] = PoseUntil[1] = 0f;
            SpellAnim.Forget();
            Flow.Reset();
            SpellCasts.Forget();
        }

        /// Once a frame.
        internal static void Step(float dt)
        {
            Player player = Player.m_localPlayer;
            if (player == null || !On)
            {
                Flow.Reset();        // a charge or a held key does not survive a logoff or an exit
                _rightHeld = false;
                _leftHeld = false;
                // Switched off: the pose is dropped, the veil released and zeros published, so
                // other players stop seeing a spell in either hand.
                if (player != null) { SpellAnim.Step(player, ""); _cloak = ""; Publish(player, 0, 0); }
                return;
            }

            SpellState state = State(player);
            // Regen runs once the pause is over. It also runs when _regenAt lies more than
            // RegenPause + 1 second ahead, which can only mean the clock went back.
            if (Time.time >= _regenAt || Time.time < _regenAt - RegenPause - 1f)
            {
                float was = SpellRules.Ond(state, Bosses);
                SpellRules.Refill(state, Bosses, dt, player.IsTargeted(), SpellSettings.RegenScale);
                // Touch only on a real change, so a full pool does not keep the state dirty.
                if (state.ond != was) { Touch(); }
            }

            if (_cloak.Length > 0) { Mantle(player, state); }

            // No controls heard for a while means no grip either - a hitch must not leave one held down.
            if (Time.time - _heardAt > 0.5f || Time.time < _heardAt) { _rightHeld = false; _leftHeld = false; }

            if (SpellMenu.IsOpen)
            {
                Flow.Reset();        // a charge or a held key does not survive a page
                _rightHeld = false;
                _leftHeld = false;
                if (SpellSettings.MenuKey != null && Triggers.Down(SpellSettings.MenuKey.Value)) { SpellMenu.Close(); }
            }
            else if (Triggers.Typing())
            {
                Flow.Reset();
                _rightHeld = false;
                _leftHeld = false;
            }
            else
            {
                Keys(player, state);
            }

            bool right = Shown(player, 0);
            bool left = Shown(player, 1);
            // Emptied before and after, so a cast from an earlier frame is never loosed twice.
            Loosed.Clear();
            // Only a hand that may answer gets its spell. An empty id lets the flow drop that
            // hand's charge.
            Flow.Step(Time.time, _rightHeld, _leftHeld,
                right ? state.right : "", left ? state.left : "",
                SpellRules.DualOk(state, SpellBook.Spell(state.right)), Loosed);
            foreach (SpellLoose loose in Loosed)
            {
                // Each cast is caught on its own, so one failure does not stop the other hand.
                try { Cast(player, loose, true); }
                catch (Exception ex) { MLog.Log.LogWarning("The spell " + loose.Spell + " could not be cast: " + ex.Message); }
            }
            Loosed.Clear();

            // Only the right hand's spell drives the body animation.
            SpellAnim.Step(player, right ? SpellRules.Anim(SpellBook.Spell(state.right), Phase(0)) : "");
            Publish(player, right ? SpellRules.Pack(state.right, Phase(0)) : 0,
                          left  ? SpellRules.Pack(state.left,  Phase(1)) : 0);

            // Saves on the timer set by Touch, or at once if the clock went back past it.
            if (_dirty && (Time.time >= _saveAt || Time.time < _saveAt - SaveEvery)) { Keep(player); }
        }

        /// Rebindable: the menu key first, then the next-favorite key of each hand.
        private static void Keys(Player player, SpellState state)
        {
            if (SpellSettings.MenuKey != null && Triggers.Down(SpellSettings.MenuKey.Value))
            {
                SpellMenu.Toggle();
                return;
            }
            ConfigEntry<KeyboardShortcut>[] keys = { SpellSettings.NextRightKey, SpellSettings.NextLeftKey };
            // Both hands can cycle in the same frame, each with its own message.
            for (int hand = 0; hand < 2; hand++)          // the right hand first, then the left
            {
                ConfigEntry<KeyboardShortcut> key = keys[hand];
                if (key == null || !Triggers.Down(key.Value)) { continue; }
                string id = NextFav(hand);
                player.Message(MessageHud.MessageType.TopLeft,
                    id.Length > 0
                        ? TextApi.T(hand == 0 ? "lodge_spell_hand_right" : "lodge_spell_hand_left", SpellText.Named(id))
                        : TextApi.T("lodge_spell_no_favs"));
            }
        }

        private static void Touch()
        {
            _dirty = true;
            // A save is only scheduled when none is pending, or when the pending one lies more
            // than SaveEvery ahead because the clock went back. Repeated touches therefore never
            // push the write later. A change at 100s saves at 120s even if more changes follow at
            // 110s.
            if (_saveAt < Time.time || _saveAt > Time.time + SaveEvery) { _saveAt = Time.time + SaveEvery; }
        }

        private static void Save(Player player)
        {
            // Save writes at once and tells the pages, unlike Touch, which waits for the timer.
            _dirty = true;
            Keep(player);
            Raise();
        }

        private static void Raise()
        {
            // A changed state means the page is stale: the pages redraw on Changed.
            Action action = Changed;
            if (action == null) { return; }
            try { action(); }
            catch (Exception ex) { MLog.Log.LogError("A Spellcraft listener failed: " + ex); }
        }

        private static void Mantle(Player player, SpellState state)
        {
            // The upkeep drains every half second - a veil is not a spell cast again and again.
            if (Time.time < _cloakNext && Time.time > _cloakNext - CloakBeat - 1f) { return; }
            _cloakNext = Time.time + CloakBeat;

            SpellInfo spell = SpellBook.Spell(_cloak);
            if (spell == null || !SpellRules.Open(spell) || !SpellRules.Knows(state, spell.id) || player.IsDead())
            {
                _cloak = "";
                return;
            }
            // The upkeep is half the single-hand cost every CloakBeat. A veil whose cast costs 10
            // spends 5 each half second, so 10 per second.
            float cost = SpellRules.Cost(spell, SpellRules.SkillLevel(state, spell.school), false, SpellSettings.CostScale) * 0.5f;
            if (!SpellRules.Spend(state, Bosses, cost))
            {
                _cloak = "";
                player.Message(MessageHud.MessageType.TopLeft, TextApi.T("lodge_spell_cloak_out", SpellText.Name(spell.id)));
                return;
            }
            Touch();
            // The upkeep holds off regen as a cast does.
            _regenAt = Time.time + RegenPause;
            LastCost = cost;
            // The veil works at half the power of a single cast.
            LastHits = SpellCasts.Mantle(player, spell, SpellRules.Power(spell, Bosses, false, SpellRules.Boost(state, spell)) * 0.5f);
            // The upkeep earns skill at the rate of its own cost.
            SpellRules.Raise(state, spell.school, SpellRules.Xp(cost));
        }

        private static void Publish(Player player, int right, int left)
        {
            int fx = CloakPack;
            if (fx != _sentFx)
            {
                ZNetView fxView = player.GetComponent<ZNetView>();
                if (fxView != null && fxView.IsValid() && fxView.IsOwner())
                {
                    ZDO fxZdo = fxView.GetZDO();
                    // Written only when the stored value differs, so an unchanged veil is not set
                    // again.
                    if (fxZdo.GetInt("MPL_SpellFx", 0) != fx) { fxZdo.Set("MPL_SpellFx", fx); }
                    // _sentFx moves only once the value has been written as owner. Otherwise the
                    // next frame tries again.
                    _sentFx = fx;
                }
            }
            if (right == _sentRight && left == _sentLeft) { return; }
            ZNetView view = player.GetComponent<ZNetView>();
            // Without ownership, nothing is written and _sentRight/_sentLeft stay as they were, so
            // the change is retried next frame.
            if (view == null || !view.IsValid() || !view.IsOwner()) { return; }
            ZDO zdo = view.GetZDO();
            if (zdo.GetInt("MPL_SpellR", 0) != right) { zdo.Set("MPL_SpellR", right); }
            if (zdo.GetInt("MPL_SpellL", 0) != left) { zdo.Set("MPL_SpellL", left); }
            _sentRight = right;
            _sentLeft = left;
        }

        /// A hand can take a spell in it: not attached, not emoting, not placing, and the hand not held.
        private static bool Free(Player player, int hand)
        {
            if (player.IsAttached() || player.InEmote() || player.InPlaceMode()) { return false; }
            ItemDrop.ItemData right = player.RightItem;
            ItemDrop.ItemData left = player.LeftItem;
            if (hand == 0) { return SpellRules.RightFree(right != null, left != null, left != null && left.IsTwoHanded()); }
            return SpellRules.LeftFree(left != null, right != null, right != null && right.IsTwoHanded());
        }

        // ---- casting ----

        /// The loosed hand, the purse, the cast itself and the skill it earns - one road.
        private static bool Cast(Player player, SpellLoose loose, bool loud)
        {
            SpellInfo spell = SpellBook.Spell(loose.Spell);
            if (!On || spell == null || player == null || player.IsDead() || player.IsTeleporting() || player.InCutscene()) { return false; }
            if (!SpellRules.Open(spell)) { return false; }

            SpellState state = State(player);
            if (!SpellRules.Knows(state, spell.id)) { return false; }
            if (player.IsSwimming() || player.IsStaggering() || player.InDodge() || Chant.Busy || Ultimate.Busy) { return false; }

            bool stream = spell.flow == "stream";
            // A spell marked both refuses a single-hand loose, whatever the hand.
            if (spell.both && !loose.Dual)
            {
                Caster.Refuse(player, loud && !stream, TextApi.T("lodge_spell_need_both", SpellText.Name(spell.id)), true, "lodge_spell_need_both");
                return false;
            }
            // Casting the veil already worn takes it off. There is no cost and no skill, only the
            // pose.
            if (spell.kind == "cloak" && _cloak == spell.id)
            {
                _cloak = "";                       // a second cast lets it go
                PoseUntil[loose.Hand] = Time.time + PoseFor;
                return true;
            }

            int level = SpellRules.SkillLevel(state, spell.school);
            float cost = stream ? SpellRules.TickCost(spell, level, loose.Dual, SpellSettings.CostScale)
                                : SpellRules.Cost(spell, level, loose.Dual, SpellSettings.CostScale);
            float ond = SpellRules.Ond(state, Bosses);
            // The 0.001 margin keeps float rounding from refusing a cast the pool can just pay.
            // With 9.9995 Ond and a cost of 10, the cast goes ahead.
            if (ond + 0.001f < cost)
            {
                // A stream refusal shows the tick cost divided by 0.25, not the tick cost. A tick
                // cost of 2 shows a need of 8.
                float need = stream ? cost / SpellRules.Tick : cost;
                Caster.Refuse(player, loud && !stream,
                    TextApi.T("lodge_spell_no_ond", Mathf.CeilToInt(need), Mathf.FloorToInt(ond)), true, "lodge_spell_no_ond");
                return false;
            }

            float power = SpellRules.CastPower(spell, Bosses, loose.Dual, SpellRules.Boost(state, spell));

            // A shape already in the world: unless a hide is being cast,
            // the old form comes down at once - two guises are never both in play.
            if (spell.kind != "hide" && SpellIllusion.Hidden(player)) { SpellIllusion.Unveil(player); }

            // Cleared first so a reason left by an earlier cast is never shown for this one.
            SpellCasts.Problem = "";
            bool took;
            int hits;
            try { took = SpellCasts.Run(player, spell, power, loose.Dual, loose.Hand, SpellRules.Stagger(state, spell, loose.Dual), out hits); }
            catch (Exception ex)
            {
                took = false;
                hits = 0;
                MLog.Log.LogWarning("The spell " + spell.id + " could not be cast: " + ex.Message);
            }
            // Ond is spent only after Run reports the cast took. A refused or failed cast costs
            // nothing and earns no skill.
            if (!took)
            {
                string why = SpellCasts.Problem;
                SpellCasts.Problem = "";
                // An empty Problem means Run failed silently or threw, so nothing is shown.
                if (why.Length > 0) { Caster.Refuse(player, loud && !stream, TextApi.T(why), true, null); }
                return false;
            }

            SpellRules.Spend(state, Bosses, cost);
            _regenAt = Time.time + RegenPause;
            if (spell.kind == "cloak") { _cloak = spell.id; _cloakNext = Time.time + CloakBeat; }
            LastPower = power;
            LastCost = cost;
            LastDual = loose.Dual;
            LastHits = hits;
            Casts++;
            Touch();
            // Only a stream holds its hands busy. A dual stream holds both.
            if (stream)
            {
                BusyUntil[loose.Hand] = Time.time + BusyFor;
                if (loose.Dual) { BusyUntil[1 - loose.Hand] = Time.time + BusyFor; }
            }

            // Ranks are totalled before and after, so Changed is raised only when a rank really
            // moved.
            int was = SpellRules.TotalSkill(state);
            if (SpellRules.Raise(state, spell.school, SpellRules.Xp(cost)))
            {
                int rank = SpellRules.SkillLevel(state, spell.school);
                player.Message(MessageHud.MessageType.TopLeft, TextApi.T("lodge_spell_skill_up", SpellText.School(spell.school), rank));
                foreach (SpellPerk perk in SpellBook.Perks)
                {
                    // A perk is announced only on the exact rank that unlocks it, not on every
                    // later rank.
                    if (perk.school == spell.school && perk.level == rank)
                    {
                        player.Message(MessageHud.MessageType.Center, TextApi.T("lodge_spell_perk_new", SpellText.Perk(perk)));
                    }
                }
                if (SpellRules.TotalSkill(state) != was) { Raise(); }   // the pages re-read the new ranks
            }
            PoseUntil[loose.Hand] = Time.time + PoseFor;
            if (loose.Dual) { PoseUntil[1 - loose.Hand] = Time.time + PoseFor; }
            // The flare is for single casts. A stream fires every tick and would flare nonstop.
            if (!stream) { SpellGlow.Flare(player, loose.Hand, loose.Dual); }
            return true;
        }

        // ---- the hands ----

        /// A hand holding a spell takes its own attack or block key, and the game does not see it.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "SetControls")]
        private static void Controls(Player __instance, ref bool attack, ref bool attackHold,
                                     ref bool block, ref bool blockHold)
        {
            if (__instance != Player.m_localPlayer || !SpellSettings.On) { return; }
            try
            {
                bool right = false;
                bool left = false;
                // Only a hand that may answer takes its key: attack goes to the right, block to
                // the left. An empty or busy hand leaves the key to the game.
                if (Shown(__instance, 0))
                {
                    right = attack || attackHold;
                    attack = false;
                    attackHold = false;
                }
                if (Shown(__instance, 1))
                {
                    left = block || blockHold;
                    block = false;
                    blockHold = false;
                }
                _rightHeld = right;
                _leftHeld = left;
                // Stamped each time the keys are read. Step lets go of both grips after half a
                // second without one.
                _heardAt = Time.time;
            }
            catch (Exception ex)
            {
                // Somebody else's SetControls patch moved a field - never hold a key for good.
                _rightHeld = false;
                _leftHeld = false;
                MLog.Log.LogWarning("Spellcraft could not read the attack keys: " + ex.Message);
            }
        }

        /// Whatever shielding a cast left has its turn on a hit to the local player.
        /// Prefix, so it runs before the game handles the damage.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static void Warded(Character __instance, HitData hit)
        {
            // Only hits on the local player go through the wards.
            if (hit == null || __instance == null || __instance != Player.m_localPlayer || !SpellSettings.On) { return; }
            try { SpellCasts.Absorb(__instance, hit); }
            catch (Exception ex) { MLog.Log.LogWarning("The ward could not take a hit: " + ex.Message); }
        }
    }

    /// Display text for spells, schools, ranks, perks and refusals.
    internal static class SpellText
    {
        internal static string Name(string id) { return TextApi.T("lodge_spell_" + id + "_name"); }
        /// The glossary gloss of a spell's name.
        internal static string Gloss(string id) { return Glossary.GlossOf("lodge_spell_" + id + "_name"); }
        internal static string Named(string id) { return Glossary.Named("lodge_spell_" + id + "_name"); }
        internal static string About(string id) { return TextApi.T("lodge_spell_" + id + "_desc"); }
        internal static string School(string id) { return Glossary.Named("lodge_school_" + id + "_name"); }
        internal static string Rank(int rank) { return Glossary.Named("lodge_spell_rank_" + rank + "_name"); }
        internal static string Ond() { return Glossary.Named("lodge_spell_ond_name"); }

        internal static string Perk(SpellPerk perk)
        {
            switch (perk.kind)
            {
                case "half":    return TextApi.T("lodge_spell_perk_half", Rank(perk.rank));
                case "dual":    return TextApi.T("lodge_spell_perk_dual");
                case "impact":  return TextApi.T("lodge_spell_perk_impact");
                case "might":   return TextApi.T("lodge_spell_perk_might", Mathf.RoundToInt(perk.amount * 100f));
                case "respite": return TextApi.T("lodge_spell_perk_respite", Mathf.RoundToInt(perk.amount * 100f));
                case "warden":  return TextApi.T("lodge_spell_perk_warden", Mathf.RoundToInt(perk.amount * 100f));
                case "long":    return TextApi.T("lodge_spell_perk_long", Mathf.RoundToInt(perk.amount * 100f));
                case "hide":    return TextApi.T("lodge_spell_perk_hide", Mathf.RoundToInt(perk.amount * 100f));
                case "keen":    return TextApi.T("lodge_spell_perk_keen", Mathf.RoundToInt(perk.amount * 100f));
                case "pair":    return TextApi.T("lodge_spell_perk_pair", Mathf.RoundToInt(perk.amount));
                case "reach":   return TextApi.T("lodge_spell_perk_reach", Mathf.RoundToInt(perk.amount * 100f));
            }
            // Any kind not listed above gets the regen text.
            return TextApi.T("lodge_spell_perk_regen", Mathf.RoundToInt(perk.amount * 100f));
        }

        internal static string Reason(string reason, SpellInfo spell)
        {
            switch (reason)
            {
                case "bosses": return TextApi.T("lodge_spell_no_bosses", spell != null ? SpellRules.BossesFor(spell.rank) : 0);
                case "skill":  return TextApi.T("lodge_spell_no_skill",
                    spell != null ? School(spell.school) : "", spell != null ? SpellRules.SkillFor(spell.rank) : 0);
                case "coins":  return TextApi.T("lodge_spell_no_coins", spell != null ? spell.coin : 0);
                case "loot":   return TextApi.T("lodge_spell_no_loot");
                case "known":  return TextApi.T("lodge_spell_no_known");
                case "shut":   return TextApi.T("lodge_spell_no_shut");
                case "not_known": return TextApi.T("lodge_spell_no_not_known");
                case "bag":    return TextApi.T("lodgew_bag_full");
            }
            // "off" and any unknown reason come here.
            return TextApi.T("lodge_spell_no_off");
        }
    }

    /// A status a spell leaves on its target for a while.
    internal sealed class SpellEffect : StatusEffect
    {
        internal string Spell = "";
        internal string Kind = "";
        internal float Amount;
        private GameObject _look;

        public override bool CanAdd(Character character)
        {
            if (character == null || character.IsDead()) { return false; }
            // The holds take any creature but players and bosses; the rest are for players.
            if (Kind == "bind" || Kind == "calm" || Kind == "flee" || Kind == "frenzy") { return !character.IsPlayer() && !character.IsBoss(); }
            return character.IsPlayer();
        }

        public override void Setup(Character character)
        {
            base.Setup(character);
            if (Kind == "bind" || Kind == "calm" || Kind == "flee" || Kind == "frenzy" || Kind == "hide") { SpellIllusion.Any = true; }
            if (Kind == "hide")
            {
                // The local wearer is marked hidden.
                Player player = character as Player;
                // Only the local wearer is marked, as the hide is only tracked on this machine.
                if (player != null && player == Player.m_localPlayer) { SpellIllusion.Mark(player, true); }
            }
            if (Kind == "calm" || Kind == "flee" || Kind == "frenzy")
            {
                if (character != null) { _look = SpellGlow.Bond(character, SpellCasts.ToneOf(SpellBook.Spell(Spell))); }
            }
            if (Kind == "light" && character != null) { _look = SpellGlow.WayLight(character.transform, SpellCasts.ToneOf(SpellBook.Spell(Spell))); }
            if (Kind == "bind" && character != null) { _look = SpellGlow.Bond(character, SpellCasts.ToneOf(SpellBook.Spell(Spell))); }
        }

        public override void Stop()
        {
            base.Stop();
            if (Kind == "hide")
            {
                Player player = m_character as Player;
                // The mark is taken off the same local wearer it was put on.
                if (player != null && player == Player.m_localPlayer) { SpellIllusion.Mark(player, false); }
            }
            // The visual is destroyed both on stop and on destroy, whichever comes first. The null
            // check keeps it from being destroyed twice.
            if (_look != null) { UnityEngine.Object.Destroy(_look); _look = null; }
        }

        public override void OnDestroy()
        {
            if (_look != null) { UnityEngine.Object.Destroy(_look); _look = null; }
            base.OnDestroy();
        }

        public override void ModifyArmorMods(ref float armor)
        {
            // Skin adds its Amount straight to armor. Feather adds its Amount to carry weight.
            if (Kind == "skin") { armor += Amount; }
        }
        public override void ModifyMaxCarryWeight(float baseLimit, ref float limit)
        {
            if (Kind == "feather") { limit += Amount; }
        }
        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            // A bound creature does not move.
            if (Kind == "bind") { speed = 0f; }
        }
        public override void ModifyNoise(float baseNoise, ref float noise)
        {
            // Both hush and hide make the wearer silent.
            if (Kind == "hush" || Kind == "hide") { noise = 0f; }   // nothing to hear
        }

        public override void OnDamaged(HitData hit, Character attacker)
        {
            // The calm breaks on the first hurt that comes from a player.
            // The hit itself is taken - only the held heart goes.
            if (Kind == "calm" && attacker != null && attacker.IsPlayer()) { m_ttl = 0.01f; }
        }

        public override void ModifyJump(Vector3 baseJump, ref Vector3 jump)
        {
            if (Kind == "bind") { jump = Vector3.zero; }
        }
    }
}
