/*
 * Registers a networked keeper prefab and drives its behaviour and dialogue. The prefab is built
 * on a player-like body when one can be made, or on a plain figure with a capsule collider
 * otherwise. Each quarter second, the client that owns a spawned keeper dresses it once through
 * its ZDO, pins it to a stored home spot, and turns it toward the local player while that player's
 * talk menu is open on it. Interacting opens ArenaTalk, which requests a fresh "view" from
 * ArenaNet and builds menus from ArenaNet.View. Replies handed to OnTold redraw the home page only
 * if that page is still the one shown.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// The keeper of Himinbjörg: the player body when one can be made, otherwise a plain figure.
    /// </summary>
    public static class ArenaKeeper
    {
        /// <summary>
        /// Name under which the prefab is registered; Body also uses it as the humanoid's group.
        /// </summary>
        public const string Prefab = "MPL_Vardrun";
        /// <summary>
        /// ZDO key for the position Hold keeps the keeper at, written the first time the owner runs
        /// Hold.
        /// </summary>
        public const string HomeKey = "MPL_ArenaHome";

        // Bumped to have every keeper dressed again.
        public const int LookVersion = 1;
        /// <summary>
        /// Dress compares the int stored under this key with LookVersion. A record that lacks the
        /// key reads 0, so with version 1 every new keeper is dressed exactly once.
        /// </summary>
        public const string LookKey = "MPL_ArenaLook";

        /// <summary>
        /// Set before any work is tried, so a second call to Register does nothing even if the
        /// first one failed or returned early.
        /// </summary>
        private static bool _registered;
        /// <summary>
        /// Becomes true only once the prefab has been handed to the PrefabManager without an
        /// exception.
        /// </summary>
        public static bool Ready { get; private set; }

        internal static void Register()
        {
            if (_registered) return;
            _registered = true;

            try
            {
                // When LodgeArt.StandIns is set, Body is never called and the plain figure is
                // always used.
                GameObject player = LodgeArt.StandIns ? null : Body();
                bool withBody = player != null;

                GameObject go;
                if (player == null)
                {
                    go = LodgePrefabs.Empty(Prefab);
                    // Returning here leaves Ready false, and because _registered is already true,
                    // registration is not tried again.
                    if (go == null) return;

                    // Looks for the cloaked model first, then the plain one, and only when the
                    // asset bundle is loaded.
                    GameObject prop = LodgeArt.HasBundle
                        ? LodgeArt.Asset<GameObject>("MPL_Model_HringvordrCloak") ??
                          LodgeArt.Asset<GameObject>("MPL_Model_Hringvordr")
                        : null;

                    // Falls back to a stone pillar, scaled 0.6 wide and 0.9 tall, when neither
                    // model is available.
                    if (prop != null)
                        LodgePrefabs.Show(go, prop, Vector3.zero, Quaternion.identity,
                            Vector3.one);
                    else
                        LodgePrefabs.Decor(go, "stone_pillar", Vector3.zero,
                            Quaternion.identity, new Vector3(0.6f, 0.9f, 0.6f));

                    // A center at 0.95 with height 1.9 makes the capsule run from the figure's
                    // base at 0 up to 1.9.
                    CapsuleCollider col = go.AddComponent<CapsuleCollider>();
                    col.center = new Vector3(0f, 0.95f, 0f);
                    col.radius = 0.45f;
                    col.height = 1.9f;
                    go.layer = LayerMask.NameToLayer("piece");
                }
                else go = player;

                // Both kinds of keeper need a ZNetView, which is added if missing. Marking it
                // persistent makes each spawned keeper keep its ZDO, and with it the home position
                // and dress version.
                ZNetView view = go.GetComponent<ZNetView>();
                if (view == null) view = go.AddComponent<ZNetView>();
                view.m_persistent = true;
                // KeeperBody is attached to both kinds, so hover, talk and position keeping work
                // the same way for each.
                go.AddComponent<KeeperBody>();

                // The second argument of CustomPrefab is false, so Jotunn fixes no mock references
                // on this prefab.
                PrefabManager.Instance.AddPrefab(new CustomPrefab(go, false));
                Ready = true;
                Plugin.Log.LogInfo("The keeper of Himinbjörg stands on " +
                                   (withBody ? "the player body." : "a plain figure."));
            }
            catch (Exception ex)
            {
                // Any exception during construction is only logged, which leaves Ready false.
                Plugin.Log.LogWarning("Could not make the keeper of Himinbjörg: " + ex);
            }
        }

        /// <summary>
        /// The player body, made unkillable and silent, with nothing to drop, neither fighting
        /// nor wandering off.
        /// </summary>
        private static GameObject Body()
        {
            // Gives null in three cases: BodyApi.Build throws, it returns null, or the result has
            // no Humanoid. Register then falls back to the plain figure.
            GameObject go = null;
            try { go = BodyApi.Build(Prefab); }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("The player body could not be made for the keeper of " +
                                      "Himinbjörg: " + ex.Message);
                return null;
            }
            if (go == null) return null;

            Humanoid human = go.GetComponent<Humanoid>();
            if (human == null) return null;

            human.m_name = TextApi.Token("lodgea_keeper_name");
            human.m_faction = Character.Faction.Players;
            human.m_group = Prefab;
            human.m_boss = false;
            // The health of 300 works together with Immune set on every listed damage type and a
            // zero stagger factor.
            human.m_health = 300f;
            human.m_staggerDamageFactor = 0f;
            human.m_tolerateFire = true;
            human.m_damageModifiers = new HitData.DamageModifiers
            {
                m_blunt = HitData.DamageModifier.Immune,
                m_slash = HitData.DamageModifier.Immune,
                m_pierce = HitData.DamageModifier.Immune,
                m_chop = HitData.DamageModifier.Immune,
                m_pickaxe = HitData.DamageModifier.Immune,
                m_fire = HitData.DamageModifier.Immune,
                m_frost = HitData.DamageModifier.Immune,
                m_lightning = HitData.DamageModifier.Immune,
                m_poison = HitData.DamageModifier.Immune,
                m_spirit = HitData.DamageModifier.Immune
            };

            // Silences idle and alert effects, turns off aggression, hunting and random movement,
            // and then disables the AI component outright.
            MonsterAI ai = go.GetComponent<MonsterAI>();
            if (ai != null)
            {
                ai.m_idleSoundChance = 0f;
                ai.m_idleSound = new EffectList();
                ai.m_alertedEffects = new EffectList();
                ai.m_attackPlayerObjects = false;
                ai.m_aggravatable = false;
                ai.m_enableHuntPlayer = false;
                ai.m_randomMoveRange = 0f;
                ai.enabled = false;
            }

            Tameable tame = go.GetComponent<Tameable>();
            // The second argument of DestroyImmediate allows the removal even though the object is
            // a prefab and not a scene instance.
            if (tame != null) UnityEngine.Object.DestroyImmediate(tame, true);

            CharacterDrop drop = go.GetComponent<CharacterDrop>();
            // The drop list is cleared in place rather than removing the component.
            if (drop != null && drop.m_drops != null) drop.m_drops.Clear();

            // Passing true also finds NpcTalk components on inactive children.
            foreach (NpcTalk spoken in go.GetComponentsInChildren<NpcTalk>(true))
                UnityEngine.Object.DestroyImmediate(spoken, true);

            Rigidbody body = go.GetComponent<Rigidbody>();
            // A mass of 400 makes bumps from players move the body less.
            if (body != null) body.mass = 400f;
            return go;
        }
    }

    /// <summary>Hovering, talking, and holding still.</summary>
    public sealed class KeeperBody : MonoBehaviour, Hoverable, Interactable
    {
        private ZNetView _view;
        private Character _character;
        private Rigidbody _rigid;
        /// <summary>
        /// Replaced in Awake by the spawned rotation. This is the facing the keeper returns to when
        /// nobody is talking to him.
        /// </summary>
        private Quaternion _home = Quaternion.Euler(0f, 180f, 0f);
        /// <summary>
        /// Time.time before which Update does nothing; it throttles work to four times a second, or
        /// once per five seconds after an error.
        /// </summary>
        private float _next;

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _character = GetComponent<Character>();
            _rigid = GetComponent<Rigidbody>();
            // Whatever rotation the keeper has when it spawns becomes his resting facing.
            _home = transform.rotation;

            if (_character != null)
            {
                _character.m_name = TextApi.T("lodgea_keeper_name");
                // Registered with NpcGuard here and unregistered in OnDestroy, so the pair
                // brackets the object's lifetime.
                NpcGuard.Register(_character);
            }
        }

        private void OnDestroy() { NpcGuard.Unregister(_character); }

        private void Update()
        {
            // Example: a tick at Time.time 10.1 sets _next to 10.35, and every frame before then
            // returns at once.
            if (_character == null || Time.time < _next) return;
            _next = Time.time + 0.25f;

            // Without a valid ZDO there is nowhere to read the home position or dress version
            // from, so the tick is skipped.
            ZDO zdo = _view != null && _view.IsValid() ? _view.GetZDO() : null;
            if (zdo == null) return;

            try
            {
                Player player = Player.m_localPlayer;
                // True only when the talk menu is open with this keeper's transform as its
                // speaker.
                bool listening = player != null && TalkMenu.IsOpen &&
                                 TalkMenu.Speaker == transform;

                // The one who is speaking to the keeper takes him over, so he can turn to face them.
                if (listening && !_view.IsOwner()) _view.ClaimOwnership();

                // Only the owner writes to the ZDO and moves the body, which keeps clients from
                // fighting over position and rotation.
                if (!_view.IsOwner()) return;

                // Dressed once, and only once.
                Dress(zdo);

                NpcGuard.Refill(_character);
                Hold(zdo);

                // The resting facing is used unless the listener is more than 0.2 m away on the
                // ground plane (0.04 is 0.2 squared). Closer than that, the direction is too short
                // to normalise reliably.
                Quaternion wanted = _home;
                if (listening)
                {
                    Vector3 toward = player.transform.position - transform.position;
                    toward.y = 0f;
                    if (toward.sqrMagnitude > 0.04f)
                        wanted = Quaternion.LookRotation(toward.normalized, Vector3.up);
                }

                // The rotation and look direction are written only when they are more than one
                // degree off, so a keeper already facing the right way is left untouched.
                if (Quaternion.Angle(transform.rotation, wanted) > 1f)
                {
                    transform.rotation = wanted;
                    _character.SetLookDir(transform.forward, 0f);
                }
            }
            catch (Exception ex)
            {
                // After an error the next attempt waits five seconds, which keeps a repeating
                // fault from logging four times a second.
                _next = Time.time + 5f;
                Plugin.Log.LogWarning("The keeper of Himinbjörg could not be looked after: " +
                                      ex.Message);
            }
        }

        /// <summary>
        /// A fixed dress, written into the record once and then left alone.
        /// </summary>
        private void Dress(ZDO zdo)
        {
            // Returns early once the current version is recorded, so the dress is written only
            // once per LookVersion.
            if (zdo.GetInt(ArenaKeeper.LookKey, 0) == ArenaKeeper.LookVersion) return;

            zdo.Set(ZDOVars.s_modelIndex, 1, false);
            zdo.Set(ZDOVars.s_skinColor, new Vector3(0.93f, 0.85f, 0.78f));
            zdo.Set(ZDOVars.s_hairColor, new Vector3(0.86f, 0.86f, 0.84f));
            // Hash gives 0 for an item ObjectDB does not know, which leaves that slot empty, the
            // same as the explicit zeros below.
            zdo.Set(ZDOVars.s_hairItem, Hash("Hair20"), false);
            zdo.Set(ZDOVars.s_beardItem, Hash("BeardNone"), false);
            zdo.Set(ZDOVars.s_chestItem, Hash("ArmorPaddedCuirass"), false);
            zdo.Set(ZDOVars.s_legItem, Hash("ArmorPaddedGreaves"), false);
            zdo.Set(ZDOVars.s_helmetItem, 0, false);
            zdo.Set(ZDOVars.s_shoulderItem, Hash("CapeLinen"), false);
            zdo.Set(ZDOVars.s_utilityItem, 0, false);
            zdo.Set(ZDOVars.s_leftItem, 0, false);
            zdo.Set(ZDOVars.s_rightItem, 0, false);
            // The version is written last, so if any write above throws, the dress is tried again
            // on a later tick.
            zdo.Set(ArenaKeeper.LookKey, ArenaKeeper.LookVersion);
        }

        /// <summary>
        /// Gives 0 for a null or empty name, and 0 when ObjectDB is loaded but has no such item.
        /// When ObjectDB is not loaded, the name is hashed without that check.
        /// </summary>
        private static int Hash(string item)
        {
            if (string.IsNullOrEmpty(item)) return 0;
            if (ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(item) == null) return 0;
            return item.GetStableHashCode();
        }

        private void Hold(ZDO zdo)
        {
            Vector3 at = transform.position;
            // Vector3.zero marks an unset home, so the first owner tick records the current
            // position. A keeper standing exactly at the world origin would have its home recorded
            // again on each tick.
            Vector3 home = zdo.GetVec3(ArenaKeeper.HomeKey, Vector3.zero);
            if (home == Vector3.zero)
            {
                home = at;
                zdo.Set(ArenaKeeper.HomeKey, home);
            }

            // Snaps back when the keeper is more than 0.35 m away horizontally or more than 3 m
            // above or below home. Example: with home y 30 and current y 33.5, he is put back at y
            // 30.25.
            if (Utils.DistanceXZ(at, home) > 0.35f || at.y < home.y - 3f || at.y > home.y + 3f)
            {
                Vector3 standing = new Vector3(home.x, home.y + 0.25f, home.z);
                transform.position = standing;
                if (_rigid != null)
                {
                    _rigid.position = standing;
                    // The rigidbody's position and velocity are reset as well, so physics neither
                    // undoes the move nor carries momentum past it.
                    _rigid.linearVelocity = Vector3.zero;
                }
            }
        }

        public string GetHoverText()
        {
            // While the arena is off there is no hover text at all, which hides the use prompt.
            if (!ArenaSettings.On) return "";
            return Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] " +
                                                  TextApi.T("lodgew_master_talk"));
        }

        public string GetHoverName() { return TextApi.T("lodgea_keeper_name"); }
        public float GetHoverOffset() { return 0f; }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Accepts only a tap, not a hold, and only from the local player while the arena is
            // on. Anything else returns false so the game treats it as not handled.
            if (hold || user != Player.m_localPlayer || !ArenaSettings.On) return false;
            ArenaTalk.Open(transform);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }

    /// <summary>
    /// The keeper's words: the greeting, the climb, the player's record, the standing and the lore.
    /// </summary>
    internal static class ArenaTalk
    {
        /// <summary>
        /// The keeper whose menu is showing. Say does nothing while this is null.
        /// </summary>
        private static Transform _speaker;
        /// <summary>
        /// True while the home page is the current page. Home sets it and every sub-page clears it,
        /// so OnTold redraws only the home page.
        /// </summary>
        private static bool _home;

        /// <summary>
        /// Home is drawn at once from the view already held. The "view" request's answer redraws it
        /// later through OnTold, as long as the menu is still on the home page.
        /// </summary>
        internal static void Open(Transform speaker)
        {
            _speaker = speaker;
            ArenaNet.Ask("view", "");
            Home();
        }

        internal static void OnTold(string op, bool ok, string reason, string extra)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;

            // Failures of "view", "ack" and "result" stay silent. A failure of any other operation
            // is shown in the centre of the screen.
            if (!ok && op != "view" && op != "ack" && op != "result")
                player.Message(MessageHud.MessageType.Center, Reason(reason), 0, null);

            if (op == "join" && ok)
                player.Message(MessageHud.MessageType.Center,
                    TextApi.T("lodgea_joined", TextApi.T("lodgea_hall_name")), 0, null);

            // Redraws only if the menu is still open on the same keeper and on the home page.
            if (Open() && _home) Home();
        }

        private static bool Open()
        {
            // The open talk menu must belong to the keeper stored in _speaker, not just to any
            // speaker.
            return _speaker != null && TalkMenu.IsOpen && TalkMenu.Speaker == _speaker;
        }

        internal static string Reason(string code)
        {
            ArenaView view = ArenaNet.View;
            // A null code is treated as empty and falls to the stale message. A wait is shown as
            // at least 60 seconds: 20 seconds remaining reads as 60.
            switch (code ?? "")
            {
                case "wait":
                    return TextApi.T("lodgea_reason_wait",
                        Hamskipti.WaitText(Math.Max(60d, ArenaRules.Seconds(view.nextAt - ArenaNet.Now))));
                case "coin":
                    return TextApi.T("lodgea_reason_coin", view.fee);
                case "busy":
                    return TextApi.T("lodgea_reason_busy", view.busy.Length > 0
                        ? view.busy : TextApi.T("lodgea_someone"));
                case "rank":
                case "held":
                case "slow":
                case "off":
                case "far":
                case "top":
                case "unjoined":
                case "not_top":
                    // Each listed code maps directly to a text key named "lodgea_reason_" followed
                    // by the code.
                    return TextApi.T("lodgea_reason_" + (code ?? ""));
                default:
                    return TextApi.T("lodgea_reason_stale");
            }
        }

        private static string Title() { return TextApi.T("lodgea_keeper_title"); }

        private static void Say(string text, params KeyValuePair<string, Action>[] choices)
        {
            if (_speaker == null) return;
            TalkMenu.Say(_speaker, Title(), text, choices);
        }

        /// <summary>The name that follows a mortal's name, or nothing below the first of them.</summary>
        internal static string TitleOf(int floor, bool seat)
        {
            // Holding the seat always gives the master title. Otherwise the step from TitleStep
            // picks the title, and a step of 0 or less gives an empty string.
            if (seat) return TextApi.T("lodgea_title_master");
            int step = ArenaRules.TitleStep(floor);
            return step <= 0 ? "" : TextApi.T("lodgea_title_" + step);
        }

        /// <summary>
        /// Checks are made in a fixed order: arena off, then the gate, then the server not ready,
        /// then the player's joined or unjoined state. Each of the first three shows its own short
        /// page and returns.
        /// </summary>
        private static void Home()
        {
            _home = true;
            Player player = Player.m_localPlayer;
            if (player == null || _speaker == null) { TalkMenu.Close(); return; }

            ArenaView view = ArenaNet.View;
            List<KeyValuePair<string, Action>> choices = new List<KeyValuePair<string, Action>>();
            StringBuilder words = new StringBuilder();

            if (!ArenaSettings.On)
            {
                Say(TextApi.T("lodgea_reason_off"),
                    TalkMenu.Choice("lodgew_menu_close", TalkMenu.Close));
                return;
            }

            // While the trials still sleep for this player, the gate speaks first.
            if (TrialRoad.Sleeping(player) && !view.mine && !ArenaFight.Active)
            {
                Gate(player);
                return;
            }

            if (!ArenaNet.Ready)
            {
                Say(TextApi.T("lodgea_greet_wait_server"),
                    TalkMenu.Choice("lodgew_menu_close", TalkMenu.Close));
                return;
            }

            if (!view.joined)
            {
                words.Append(TextApi.T("lodgea_greet_new", TextApi.T("lodgea_hall_name"),
                    ArenaRules.TopFloor));
                // A rank below 1 gets the rank reason instead of a join choice.
                if ((int)Lodge.RankOf(player) < 1)
                    words.Append("\n\n").Append(TextApi.T("lodgea_reason_rank"));
                else
                    choices.Add(TalkMenu.Choice("lodgea_menu_join", () => ArenaNet.Ask("join", "")));
            }
            else
            {
                words.Append(TextApi.T("lodgea_greet_floor", view.floor, ArenaRules.TopFloor));
                string title = TitleOf(view.floor, view.seat);
                if (title.Length > 0) words.Append(' ').Append(TextApi.T("lodgea_greet_title", title));
                words.Append("\n\n");

                // Seconds until the next try is allowed; zero or below means the player may go
                // now.
                double wait = ArenaRules.Seconds(view.nextAt - ArenaNet.Now);
                // Only one status line is shown, chosen in order: fighting, someone else busy,
                // waiting, at the top floor, ready for the next floor.
                if (view.mine || ArenaFight.Active)
                {
                    words.Append(TextApi.T("lodgea_greet_fighting"));
                    choices.Add(TalkMenu.Choice("lodgea_menu_yield", () =>
                    {
                        TalkMenu.Close();
                        ArenaFight.Yield();
                    }));
                }
                else if (view.busy.Length > 0)
                {
                    words.Append(TextApi.T("lodgea_reason_busy", view.busy));
                }
                else if (wait > 0d)
                {
                    words.Append(TextApi.T("lodgea_reason_wait",
                        Hamskipti.WaitText(Math.Max(60d, wait))));
                }
                else if (view.floor >= ArenaRules.TopFloor)
                {
                    words.Append(TextApi.T(view.seat ? "lodgea_greet_seat" : "lodgea_greet_top"));
                }
                else
                {
                    words.Append(TextApi.T("lodgea_greet_ready", view.floor + 1));
                }

                // A climb or seat choice is offered only when there is no fight, nobody else is
                // busy and no wait remains. Below the top floor it is a climb to floor+1; at the
                // top without the seat it is the seat.
                if (!view.mine && !ArenaFight.Active && view.busy.Length == 0 && wait <= 0d)
                {
                    if (view.floor < ArenaRules.TopFloor)
                    {
                        int next = view.floor + 1;
                        choices.Add(TalkMenu.Choice("lodgea_menu_climb", () => Confirm("climb"), next, view.fee));
                    }
                    else if (!view.seat)
                    {
                        choices.Add(TalkMenu.Choice("lodgea_menu_seat", () => Confirm("seat"), view.fee));
                    }
                }

                choices.Add(TalkMenu.Choice("lodgea_menu_me", Me));
            }

            // Shown to anyone who does not hold the seat, including players who have not joined.
            if (view.seatName.Length > 0 && !view.seat)
                words.Append("\n\n").Append(TextApi.T("lodgea_greet_seat_holder", view.seatName));

            // The standing, lore and close choices are added on every path that reaches this
            // point.
            choices.Add(TalkMenu.Choice("lodgea_menu_top", Top));
            choices.Add(TalkMenu.Choice("lodgea_menu_lore", Lore));
            choices.Add(TalkMenu.Choice("lodgew_menu_close", TalkMenu.Close));
            Say(words.ToString(), choices.ToArray());
        }

        /// <summary>The spoken gate, before anyone may climb.</summary>
        private static void Gate(Player player)
        {
            StringBuilder words = new StringBuilder();
            words.Append(TextApi.T("lodgea_gate_sleeping", TextApi.T("lodgea_hall_name")));
            words.Append("\n\n").Append(TextApi.T((int)Lodge.RankOf(player) < 1
                ? "lodgea_gate_unsworn" : "lodgea_gate_unwoken",
                TextApi.T("lodgew_hall_name"), TextApi.T("lodgeq_elder_" + TrialRoad.ElderId(player))));
            words.Append("\n\n").Append(TextApi.T("lodgea_gate_offer"));

            Say(words.ToString(),
                TalkMenu.Choice("lodgea_menu_trials", TrialRoad.Ask),
                TalkMenu.Choice("lodgea_menu_lore", Lore),
                TalkMenu.Choice("lodgew_menu_close", TalkMenu.Close));
        }

        private static void Confirm(string op)
        {
            // Clearing _home keeps late replies in OnTold from replacing this page with the home
            // page.
            _home = false;
            ArenaView view = ArenaNet.View;
            // The seat goes to SeatFloor; a climb targets the next floor, and ArenaRules decides
            // its kind and land tier.
            int target = op == "seat" ? ArenaRules.SeatFloor : view.floor + 1;
            string kind = op == "seat" ? "seat" : ArenaRules.KindOf(target);
            int tier = ArenaRules.LandTier(target, view.tier);
            // The plan is built here only to show wave and escort counts; the actual request sent
            // is just the op.
            ArenaPlan plan = ArenaRules.Plan(target, kind, view.tier, 0L,
                QuestBook.Land(tier), ArenaNet.Champions());

            // view.wait is multiplied by 60 and shown as at least 60 seconds: a wait of 30 gives
            // 1800 seconds.
            string wait = Hamskipti.WaitText(Math.Max(60d, view.wait * 60d));
            string words;
            // Any kind other than gauntlet or champion, not only "seat", uses the seat
            // confirmation text.
            if (kind == "gauntlet")
                words = TextApi.T("lodgea_confirm_gauntlet", target, plan.waves.Count,
                    ArenaRules.PerWave(target), QuestText.Land(tier), view.fee, wait);
            else if (kind == "champion")
                words = TextApi.T("lodgea_confirm_champion", target, ArenaFight.ChampionName(plan),
                    plan.escorts.Count, view.fee, wait);
            else
                words = TextApi.T("lodgea_confirm_seat", view.fee, wait);
            words += "\n\n" + TextApi.T("lodgea_confirm_rules");

            Say(words,
                TalkMenu.Choice("lodgea_menu_go", () =>
                {
                    // The menu closes before the request goes out. The outcome comes back through
                    // OnTold, which reports failures, and with the menu closed it redraws nothing.
                    TalkMenu.Close();
                    ArenaNet.Ask(op, "");
                }),
                TalkMenu.Choice("lodgew_menu_back", Home));
        }

        /// <summary>The mortal's own record, the titles still to win, and what each one brings.</summary>
        private static void Me()
        {
            // Shows the record, the current title, the wait, then a checklist of milestone gifts
            // and the master perk.
            _home = false;
            ArenaView view = ArenaNet.View;
            StringBuilder words = new StringBuilder();
            words.Append(TextApi.T("lodgea_me", view.floor, ArenaRules.TopFloor,
                view.wins, view.losses)).Append('\n');

            string title = TitleOf(view.floor, view.seat);
            if (title.Length > 0) words.Append(TextApi.T("lodgea_greet_title", title)).Append('\n');

            double wait = ArenaRules.Seconds(view.nextAt - ArenaNet.Now);
            words.Append(wait > 0d
                ? TextApi.T("lodgea_reason_wait", Hamskipti.WaitText(Math.Max(60d, wait)))
                : TextApi.T("lodgea_me_ready")).Append("\n\n");

            words.Append(TextApi.T("lodgea_me_gifts")).Append('\n');
            // Milestones and MilestoneRunes are read at the same index, so the two arrays must
            // stay the same length and in the same order.
            for (int i = 0; i < ArenaRules.Milestones.Length; i++)
            {
                int floor = ArenaRules.Milestones[i];
                // A milestone is ticked once the player's floor has reached it.
                words.Append(view.floor >= floor ? "[x] " : "[  ] ")
                     .Append(TextApi.T("lodgea_me_gift", floor, TextApi.T("lodgea_title_" + floor),
                         ArenaRules.MilestoneRunes[i], QuestText.Item("MP_Runestone"),
                         TextApi.T("lodgea_perk_" + floor)))
                     .Append('\n');
            }
            // The master perk is ticked only while the player holds the seat.
            words.Append(view.seat ? "[x] " : "[  ] ")
                 .Append(TextApi.T("lodgea_perk_master"));

            Say(words.ToString(), TalkMenu.Choice("lodgew_menu_back", Home));
        }

        /// <summary>The standing of the best climbers.</summary>
        private static void Top()
        {
            // Rows are numbered from 1 in list order. The title is added in brackets only for rows
            // that do not hold the seat.
            _home = false;
            ArenaView view = ArenaNet.View;
            StringBuilder words = new StringBuilder();
            words.Append(TextApi.T("lodgea_top_head")).Append("\n\n");
            // An empty list shows the "none" text; the loop below then adds nothing.
            if (view.top.Count == 0) words.Append(TextApi.T("lodgea_top_none"));
            for (int i = 0; i < view.top.Count; i++)
            {
                ArenaRow row = view.top[i];
                string line = row.seat
                    ? TextApi.T("lodgea_top_seat", i + 1, row.name, row.floor)
                    : TextApi.T("lodgea_top_row", i + 1, row.name, row.floor, row.wins);
                string title = TitleOf(row.floor, row.seat);
                words.Append(line);
                if (title.Length > 0 && !row.seat) words.Append(" (").Append(title).Append(')');
                words.Append('\n');
            }
            Say(words.ToString(), TalkMenu.Choice("lodgew_menu_back", Home));
        }

        /// <summary>
        /// The hall's lore and rules, with the tales offered when they are turned on.
        /// </summary>
        private static void Lore()
        {
            // When tales are turned off, only the rules and back choices are offered.
            _home = false;
            if (!LodgeSettings.TalesOn)
            {
                Say(TextApi.T("lodgea_lore"),
                    TalkMenu.Choice("lodgea_menu_lore_more", Rules),
                    TalkMenu.Choice("lodgew_menu_back", Home));
                return;
            }
            Say(TextApi.T("lodgea_lore"),
                TalkMenu.Choice("lodgea_menu_lore_more", Rules),
                TalkMenu.Choice("lodgea_menu_tale_founding", TaleFounding),
                TalkMenu.Choice("lodgea_menu_tale_meaning", TaleMeaning),
                TalkMenu.Choice("lodgea_menu_tale_keeper", TaleKeeper),
                TalkMenu.Choice("lodgew_menu_back", Home));
        }

        /// <summary>
        /// Each tale links to the other two tales, the lore page and home.
        /// </summary>
        private static void TaleFounding()
        {
            _home = false;
            Say(TextApi.T("lodgea_tale_founding"),
                TalkMenu.Choice("lodgea_menu_tale_meaning", TaleMeaning),
                TalkMenu.Choice("lodgea_menu_tale_keeper", TaleKeeper),
                TalkMenu.Choice("lodgea_menu_lore", Lore),
                TalkMenu.Choice("lodgew_menu_back", Home));
        }

        private static void TaleMeaning()
        {
            _home = false;
            Say(TextApi.T("lodgea_tale_meaning"),
                TalkMenu.Choice("lodgea_menu_tale_founding", TaleFounding),
                TalkMenu.Choice("lodgea_menu_tale_keeper", TaleKeeper),
                TalkMenu.Choice("lodgea_menu_lore", Lore),
                TalkMenu.Choice("lodgew_menu_back", Home));
        }

        private static void TaleKeeper()
        {
            _home = false;
            Say(TextApi.T("lodgea_tale_keeper"),
                TalkMenu.Choice("lodgea_menu_tale_founding", TaleFounding),
                TalkMenu.Choice("lodgea_menu_tale_meaning", TaleMeaning),
                TalkMenu.Choice("lodgea_menu_lore", Lore),
                TalkMenu.Choice("lodgew_menu_back", Home));
        }

        private static void Rules()
        {
            _home = false;
            // Fills in the top floor and ArenaSettings.Wait, and offers only a way back home.
            Say(TextApi.T("lodgea_lore_rules", ArenaRules.TopFloor, ArenaSettings.Wait),
                TalkMenu.Choice("lodgew_menu_back", Home));
        }
    }
}
