using System;
using MidgardPlus.Api;
using UnityEngine;
namespace MidgardPlus.Lodge
{
    /// <summary>The road to the trials at Ýdalir.</summary>
    /// <remarks>
    ///   Varðrún can send a hunter who has not yet qualified to the elder who sets the next trial.
    ///   The request is refused when the hunter is dead, fighting, indoors or carrying what can't
    ///   travel. A refusal still points the way, so the walk can be made on foot. Near the arena
    ///   gate, a hunter who has not qualified is warned once.
    /// </remarks>
    internal static class TrialRoad
    {
        /// <summary>
        /// A zero spot means no landing is known, as after a refusal. Guidance then ends only by
        /// time or by qualifying, because the distance test below is skipped.
        /// </summary>
        static Vector3 _elder = Vector3.zero;            // where the chosen elder stands there
        static string _guide = "";                       // the quiet words while going
        static float _guideUntil;                        // and how long before they're left alone
        static bool _arriving;                           // the next settling is the landing
        static bool _nudged;                             // the fence was already offered once
        static float _next;                              // the cadence between looks

        const float FightReach = 30f;                    // a foe this close counts as a fight now
        const float GuideReach = 6f;                     // and met is met
        const float GuideMinutes = 30f;                  // a half hour's guidance, then quiet
        const string PortalPrefab = "portal_wood";       // the piece the travelling flashes in

        /// <summary>The quiet words still being watched, empty once delivered.</summary>
        internal static string Guide => _guide;

        /// <summary>End of every visit, disconnect, and death.</summary>
        internal static void Reset()
        {
            _elder = Vector3.zero; _guide = ""; _guideUntil = 0f;
            _arriving = false; _nudged = false; _next = 0f;
        }

        /// <summary>A player who has not yet qualified for the arena.</summary>
        internal static bool Sleeping(Player player) =>
            player != null && !ArenaRules.Qualifies((int)Lodge.RankOf(player));

        /// <summary>Closes the talk, refuses a player who can't travel now, and otherwise asks
        /// the server for the road.</summary>
        internal static void Ask()
        {
            var me = Player.m_localPlayer;
            if (me == null) return;
            TalkMenu.Close();
            string why = Block(me);
            // Checked here so that a refusal needs no round trip. It is checked again when the
            // answer arrives.
            if (why.Length > 0) { Refuse(me, why); return; }
            ArenaNet.Ask("trials", "");
        }

        /// <summary>The server's answer: the hunter is sent to the elder, or told why not.</summary>
        internal static void OnTold(string op, bool ok, string reason, string extra)
        {
            // Answers to other requests share this callback and are ignored.
            if (op != "trials") return;
            var me = Player.m_localPlayer;
            if (me == null) return;
            if (!ok) { Refuse(me, reason); return; }

            Vector3 hall;
            if (!ArenaNet.Unpack(extra, out hall)) { Refuse(me, "no_hall"); return; }
            string why = Block(me);                      // the asker moved before the word came
            if (why.Length > 0) { Refuse(me, why); return; }

            string elder = ElderId(me);
            Quaternion turn;
            Vector3 stand = Stand(hall, elder, out turn);
            // Taken before the teleport, so the flash marks the spot being left.
            Flash(me.transform.position, me.transform.rotation);   // where they leave, now
            // A refused teleport leaves _arriving false, so no landing flash follows.
            if (!me.TeleportTo(stand, turn, true)) { Refuse(me, "stale"); return; }
            // The first Step that finds the teleport finished flashes at the landing and repeats
            // the guide words.
            _arriving = true;
            Point(me, elder, stand);
            me.Message(MessageHud.MessageType.Center,
                TextApi.T("lodgea_trials_sent", TextApi.T("lodgew_hall_name"), ElderName(elder)), 0, null);
            Plugin.Log.LogInfo("Himinbjörg: Varðrún sent this hunter to " + elder + " at Ýdalir.");
        }

        /// <summary>Arrival, closing in, and the wake.</summary>
        internal static void Step(float dt)
        {
            var me = Player.m_localPlayer;
            // Runs at most every half second. After a failure the pause grows to ten seconds.
            if (me == null || Time.time < _next) return;
            _next = Time.time + 0.5f;
            try
            {
                // The guide words are shown again here, because the centre message sent at
                // departure came before the load.
                if (_arriving && !me.IsTeleporting())    // the settling after the load
                {
                    _arriving = false;
                    Flash(me.transform.position, me.transform.rotation);
                    if (_guide.Length > 0) me.Message(MessageHud.MessageType.Center, _guide, 0, null);
                }

                if (_guide.Length > 0)
                {
                    // Guidance ends when the hunter qualifies, when the half hour runs out, or on
                    // coming within 6 units of the elder. Distance counts only with a known spot
                    // and outside a teleport.
                    if (!Sleeping(me) || Time.time > _guideUntil ||
                        (_elder != Vector3.zero && !me.IsTeleporting() &&
                         Vector3.Distance(me.transform.position, _elder) <= GuideReach))
                    { _guide = ""; _elder = Vector3.zero; }
                }

                // One warning at the edge of the green, before the gate is reached. It is
                // offered again only after the walk has gone well away from the hall.
                bool near = ArenaSettings.On
                    && Himinbjorg.Near(me.transform.position, 70f)
                    && !me.InInterior();
                // The latch is set inside 70 units and cleared only beyond 250. Pacing between
                // those distances never warns twice.
                if (near && !_nudged && Sleeping(me))
                {
                    _nudged = true;
                    me.Message(MessageHud.MessageType.Center,
                        TextApi.T("lodgea_gate_nudge", TextApi.T("lodgea_keeper_name")), 0, null);
                }
                else if (!near && _nudged && !Himinbjorg.Near(me.transform.position, 250f)) _nudged = false;
            }
            catch (Exception ex)
            {
                // Backs off to ten seconds, so a failure that keeps repeating logs at most once in
                // that time.
                _next = Time.time + 10f;
                Plugin.Log.LogWarning("The road to the trials could not be followed: " + ex.Message);
            }
        }

        /// <summary>Why the trip can't be made right now, or "" when it can.</summary>
        internal static string Block(Player player) => ArenaRules.TripBlock(
            player.IsDead(), Fighting(player), player.InInterior(), player.IsTeleportable());

        /// <summary>In a fight: the arena's own, or an alerted creature nearby targeting the player.</summary>
        static bool Fighting(Player player)
        {
            // An arena fight blocks the trip wherever the hunter stands.
            if (ArenaFight.Active) return true;
            Vector3 at = player.transform.position;
            foreach (var creature in Character.GetAllCharacters())
                if (creature != null && creature != player && !creature.IsDead() && !creature.IsPlayer()
                    && Vector3.Distance(creature.transform.position, at) <= FightReach)
                {
                    var ai = creature.GetBaseAI();
                    // Only a creature that is alerted and targets this player counts. A hostile
                    // within 30 units that is chasing someone else does not.
                    if (ai != null && ai.IsAlerted() && ai.GetTargetCreature() == player) return true;
                }
            return false;
        }

        /// <summary>The shared words, plus the road out when it's honest to offer one.</summary>
        static void Refuse(Player player, string reason)
        {
            string key = reason ?? "";
            // Any unknown or null reason becomes "stale", so the text key always has one of a
            // fixed set of endings.
            switch (key)
            {
                case "dead": case "soon": case "inside":
                case "fight": case "items": case "far":
                case "off": case "no_hall": case "qualified":
                    break;
                default: key = "stale"; break;
            }
            string text = TextApi.T("lodgea_trials_" + key);
            // "qualified", "off" and "no_hall" get no walking directions. Other refusals get them
            // only while Ýdalir is known.
            if (key != "qualified" && key != "off"
                && key != "no_hall" && Ydalir.Known)    // a way only to one being denied
            {
                string elder = ElderId(player);
                // No landing spot is known, so this guidance stops only by time or by qualifying.
                Point(player, elder, Vector3.zero);           // look for the walk in the world
                text += "\n" + TextApi.T("lodgea_trials_walk",
                    TextApi.T("lodgew_hall_name"), ElderName(elder));
            }
            player.Message(MessageHud.MessageType.Center, text, 0, null);
        }

        /// <summary>Arms the guidance toward the elder.</summary>
        static void Point(Player player, string elder, Vector3 stand)
        {
            _elder = stand;
            _guide = TextApi.T("lodgea_trials_track",
                TextApi.T("lodgew_hall_name"), ElderName(elder), NextStep(player));
            // 30 minutes × 60 = 1800 seconds from now.
            _guideUntil = Time.time + GuideMinutes * 60f;
        }

        /// <summary>The honest continuation, so the step onward is never a guess.</summary>
        static string NextStep(Player player)
        {
            // Initiate or above gets the wake step before any quest state is read.
            if ((int)Lodge.RankOf(player) >= (int)Rank.Initiate)
                return TextApi.T("lodgea_trials_step_wake");
            if (!QuestSettings.On || !QuestBook.Ready)
                return TextApi.T("lodgea_trials_step_oath");
            // Prefer the row the elder's own ask picked, whenever the latest wire view has it.
            var v = QuestNet.Ready ? QuestNet.View : null;
            string kind = ArenaRules.TrialKind(
                v != null ? v.examState : (int)ExamState.None, v != null ? v.examStage : 0,
                v != null ? v.examPlan : null, First());
            // An empty kind falls back to the oath step, the same as with quests off.
            return kind.Length > 0 ? TextApi.T("lodgeq_raun_" + kind) : TextApi.T("lodgea_trials_step_oath");
        }

        /// <summary>
        /// "" when the book isn't ready or has no stages.
        /// </summary>
        static string First() => QuestBook.Ready && QuestBook.StageOrder.Count > 0
            ? QuestBook.StageOrder[0] : "";

        // ===== the elders and their ground =======================================

        /// <summary>The elder this hunter is sent to.</summary>
        internal static string ElderId(Player player)
        {
            Rank rank = Lodge.RankOf(player);
            bool quests = QuestSettings.On && QuestBook.Ready;
            QuestView v = quests && QuestNet.Ready ? QuestNet.View : null;
            return ArenaRules.TrialElder((int)rank, quests,
                v != null ? v.examState : (int)ExamState.None,
                v != null ? v.examStage : 0, v != null ? v.examPlan : null, First(),
                kind => { var e = QuestBook.Elder(kind); return e == null ? null : e.id; });
        }

        static string ElderName(string elder) =>
            TextApi.T("lodgeq_elder_" + elder);

        /// <summary>Where the hunter lands beside the elder, turned to face them.</summary>
        static Vector3 Stand(Vector3 hall, string elder, out Quaternion facing)
        {
            var look = FolkLooks.Of(elder);
            // An elder without a look gets a fixed offset from the hall and no turn.
            if (look == null) { facing = Quaternion.identity; return hall + new Vector3(1f, 0.6f, -5f); }
            var direction = LodgeFolk.Turn(look) * Vector3.forward;       // where the seat faces
            direction.y = 0f;
            // A seat facing nearly straight up or down has a flattened length of 0.1 or less. It
            // falls back to Vector3.back instead of normalizing a near-zero vector.
            direction = direction.sqrMagnitude > 0.01f ? direction.normalized : Vector3.back;
            // Faces against the seat's direction, back toward the elder.
            facing = Quaternion.LookRotation(-direction, Vector3.up);
            var at = LodgeFolk.Spot(look);
            // Spot (2, y, 3) facing (0, 0, 1) gives hall + (2, 0.6, 4.8). The spot's own height is
            // ignored, and the landing is always 0.6 above the hall.
            return hall + new Vector3(at.x, 0.6f, at.z) + direction * 1.8f;
        }

        /// <summary>The portal's flash at a spot.</summary>
        static void Flash(Vector3 at, Quaternion turn)
        {
            try
            {
                var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(PortalPrefab) : null;
                var portal = prefab != null ? prefab.GetComponent<TeleportWorld>() : null;
                // A missing prefab, or one without a connected effect, shows nothing. It doesn't
                // fail.
                if (portal != null && portal.m_connected != null)
                    portal.m_connected.Create(at, turn, null, 1f, -1);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("The portal light could not be shown: " + ex.Message); }
        }
    }
}
