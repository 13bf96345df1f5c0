using System;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    // The road to the tests: a hunter who has not yet qualified is sent to the elder at
    // Ýdalir, or pointed there on foot when the trip is refused.
    internal static class TrialRoad
    {
        /// <summary>
        /// A creature farther than this from the hunter never counts as a fight that blocks the
        /// trip.
        /// </summary>
        private const float FightReach = 30f;
        /// <summary>
        /// The pointer ends once the hunter stands within this many metres of where he was set
        /// down.
        /// </summary>
        private const float GuideReach = 6f;
        private const float GuideMinutes = 30f;
        private const string PortalPrefab = "portal_wood";
        private static float _guideUntil;
        private static bool _arriving;
        private static bool _nudged;
        private static float _next;

        // Where the hunter was set down beside the elder, and the pointer shown until he
        // gets there.
        private static Vector3 _elder = Vector3.zero;
        private static string _guide = "";

        // The current pointer text, empty when there is none.
        internal static string Guide { get { return _guide; } }

        /// <summary>
        /// Clears every trip and pointer state, so a new world starts with no pointer, no pending
        /// arrival light and the gate nudge ready again.
        /// </summary>
        internal static void Reset()
        {
            _elder = Vector3.zero;
            _guide = "";
            _guideUntil = 0f;
            _arriving = false;
            _nudged = false;
            _next = 0f;
        }

        // Only hunters not yet qualified for the arena take this road.
        internal static bool Sleeping(Player player)
        {
            return player != null && !ArenaRules.Qualifies((int)Lodge.RankOf(player));
        }

        internal static void Ask()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            // The menu closes first, so a refusal message is not hidden behind it.
            TalkMenu.Close();
            string refusal = Block(player);
            if (refusal.Length > 0)
            {
                Refuse(player, refusal);
                return;
            }

            // Nothing moves yet: the trip happens only in OnTold, when the server answers.
            ArenaNet.Ask("trials", "");
        }

        /// <summary>
        /// Answers for other requests pass through here too and are ignored.
        /// </summary>
        internal static void OnTold(string op, bool ok, string reason, string extra)
        {
            if (op != "trials")
            {
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            if (!ok)
            {
                Refuse(player, reason);
                return;
            }

            // The server's answer carries the hall's position.
            Vector3 hall;
            if (!ArenaNet.Unpack(extra, out hall))
            {
                Refuse(player, "no_hall");
                return;
            }

            // The checks run again because the hunter may have started a fight or died while the
            // server answered.
            string refusal = Block(player);
            if (refusal.Length > 0)
            {
                Refuse(player, refusal);
                return;
            }

            string elder = ElderId(player);
            Quaternion facing;
            Vector3 stand = Stand(hall, elder, out facing);
            // The portal's light goes up before the body does, so the hunter is seen to
            // step in, not to blink.
            Flash(player.transform.position, player.transform.rotation);
            // The body moves only if the teleport is accepted; a refused teleport is reported as
            // stale.
            if (!player.TeleportTo(stand, facing, true))
            {
                Refuse(player, "stale");
                return;
            }

            // The light on the far side and the words arrive when he has stood up.
            _arriving = true;
            Point(player, elder, stand);
            player.Message(MessageHud.MessageType.Center, TextApi.T("lodgea_trials_sent", TextApi.T("lodgew_hall_name"), ElderName(elder)));
            Plugin.Log.LogInfo("Himinbjörg: Varðrún sent this hunter to " + elder + " at Ýdalir.");
        }

        // Twice a second: the arrival light, the pointer's end and the nudge near the gate.
        internal static void Step(float dt)
        {
            Player player = Player.m_localPlayer;
            if (player == null || Time.time < _next)
            {
                return;
            }

            // Throttles the checks to twice a second.
            _next = Time.time + 0.5f;
            try
            {
                // When he has stood up in the hall the light goes up again on the far side.
                if (_arriving && !player.IsTeleporting())
                {
                    _arriving = false;
                    Flash(player.transform.position, player.transform.rotation);
                    if (_guide.Length > 0)
                    {
                        player.Message(MessageHud.MessageType.Center, _guide);
                    }
                }

                // The pointer ends at the elder's feet, when the hunter qualifies, or when
                // its time runs out.
                if (_guide.Length > 0 && (!Sleeping(player) || Time.time > _guideUntil
                        || (_elder != Vector3.zero && !player.IsTeleporting()
                            && Vector3.Distance(player.transform.position, _elder) <= GuideReach)))
                {
                    _guide = "";
                    _elder = Vector3.zero;
                }

                // The nudge fires only outside buildings and within 70 of the hall.
                bool near = ArenaSettings.On && Himinbjorg.Near(player.transform.position, 70f)
                    && !player.InInterior();
                if (near && !_nudged && Sleeping(player))
                {
                    _nudged = true;
                    player.Message(MessageHud.MessageType.Center, TextApi.T("lodgea_gate_nudge", TextApi.T("lodgea_keeper_name")));
                }
                else if (!near && _nudged && !Himinbjorg.Near(player.transform.position, 250f))
                {
                    _nudged = false; // He walked off and came back.
                }
            }
            catch (Exception ex)
            {
                // After an error the loop rests ten seconds, so one fault does not fill the log
                // twice a second.
                _next = Time.time + 10f;
                Plugin.Log.LogWarning("The road to the trials could not be followed: " + ex.Message);
            }
        }

        internal static string Block(Player player)
        {
            return ArenaRules.TripBlock(player.IsDead(), Fighting(player), player.InInterior(),
                player.IsTeleportable(false));
        }

        private static bool Fighting(Player player)
        {
            if (ArenaFight.Active)
            {
                return true;
            }

            Vector3 at = player.transform.position;
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || character == player || character.IsDead() || character.IsPlayer()
                    || Vector3.Distance(character.transform.position, at) > FightReach)
                {
                    continue;
                }

                // Only what is bound to fight: a sound does not make a fight.
                BaseAI ai = character.GetBaseAI();
                // Only a creature alerted and targeting this hunter blocks the trip; one that
                // merely heard him does not.
                if (ai != null && ai.IsAlerted() && ai.GetTargetCreature() == player)
                {
                    return true;
                }
            }

            return false;
        }

        private static void Refuse(Player player, string reason)
        {
            // Any reason the text table does not know, null included, is shown as "stale", so the
            // text key always exists.
            switch (reason ?? "")
            {
                case "dead":
                case "soon":
                case "inside":
                case "fight":
                case "items":
                case "far":
                case "off":
                case "no_hall":
                case "qualified":
                    break;
                default:
                    reason = "stale";
                    break;
            }

            string text = TextApi.T("lodgea_trials_" + reason);
            // Unless the tests are closed to him, he is also pointed to the elder on foot.
            if (reason != "qualified" && reason != "off" && reason != "no_hall"
                && Ydalir.Known)
            {
                string elder = ElderId(player);
                // Vector3.zero as the stand means the pointer has no arrival spot to end at.
                Point(player, elder, Vector3.zero);
                text += "\n" + TextApi.T("lodgea_trials_walk", TextApi.T("lodgew_hall_name"), ElderName(elder));
            }

            player.Message(MessageHud.MessageType.Center, text);
        }

        // The pointer names the hall, the elder and the next step.
        private static void Point(Player player, string elder, Vector3 stand)
        {
            _elder = stand;
            _guide = TextApi.T("lodgea_trials_track", TextApi.T("lodgew_hall_name"),
                ElderName(elder), NextStep(player));
            // GuideMinutes 30 gives the pointer 1800 seconds of life.
            _guideUntil = Time.time + GuideMinutes * 60f;
        }

        private static string NextStep(Player player)
        {
            // Rank 1 or above goes straight to the wake step, ahead of any quest state.
            if ((int)Lodge.RankOf(player) >= 1)
            {
                return TextApi.T("lodgea_trials_step_wake");
            }

            if (!QuestSettings.On || !QuestBook.Ready)
            {
                return TextApi.T("lodgea_trials_step_oath");
            }

            // With no quest view yet the exam state and stage count as 0 and the plan as null.
            QuestView v = QuestNet.Ready ? QuestNet.View : null;
            string kind = ArenaRules.TrialKind(v != null ? v.examState : 0,
                v != null ? v.examStage : 0, v != null ? v.examPlan : null, First());
            return kind.Length > 0 ? TextApi.T("lodgeq_raun_" + kind) : TextApi.T("lodgea_trials_step_oath");
        }

        private static string First()
        {
            return QuestBook.Ready && QuestBook.StageOrder.Count > 0 ? QuestBook.StageOrder[0] : "";
        }

        // The elder for the hunter's next trial kind.
        internal static string ElderId(Player player)
        {
            Rank rank = Lodge.RankOf(player);
            bool tests = QuestSettings.On && QuestBook.Ready;
            QuestView v = tests && QuestNet.Ready ? QuestNet.View : null;
            return ArenaRules.TrialElder((int)rank, tests, v != null ? v.examState : 0,
                v != null ? v.examStage : 0, v != null ? v.examPlan : null, First(),
                delegate(string kind) { ElderInfo elder = QuestBook.Elder(kind); return elder == null ? null : elder.id; });
        }

        private static string ElderName(string elder)
        {
            return TextApi.T("lodgeq_elder_" + elder);
        }

        // Where the hunter is set down in the hall beside the elder.
        private static Vector3 Stand(Vector3 hall, string elder, out Quaternion facing)
        {
            FolkLook look = FolkLooks.Of(elder);
            if (look == null)
            {
                facing = Quaternion.identity;
                // Without the elder's look the hunter lands at a fixed offset from the hall,
                // facing the default way.
                return hall + new Vector3(1f, 0.6f, -5f);
            }

            Quaternion turn = LodgeFolk.Turn(look);
            Vector3 spot = LodgeFolk.Spot(look);
            Vector3 toward = turn * Vector3.forward;
            // Only the level direction counts; a near-vertical turn falls back to Vector3.back.
            toward.y = 0f;
            toward = toward.sqrMagnitude > 0.01f ? toward.normalized : Vector3.back;
            // He is set down a step in front of her, facing her.
            facing = Quaternion.LookRotation(-toward, Vector3.up);
            // For example, spot (2, 0, 3) and toward (0, 0, 1) set him down at hall + (2, 0.6,
            // 4.8); the 0.6 lifts him above the floor.
            return hall + new Vector3(spot.x, 0.6f, spot.z) + toward * 1.8f;
        }

        // The wooden portal's teleport light, lit at the hunter's feet.
        private static void Flash(Vector3 at, Quaternion turn)
        {
            try
            {
                GameObject prefab = ZNetScene.instance != null
                    ? ZNetScene.instance.GetPrefab(PortalPrefab) : null;
                TeleportWorld world = prefab != null ? prefab.GetComponent<TeleportWorld>() : null;
                // The light is borrowed from the wooden portal prefab; if that prefab or its
                // effect is absent, nothing is shown.
                if (world != null && world.m_connected != null)
                {
                    world.m_connected.Create(at, turn, null, 1f);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("The portal light could not be shown: " + ex.Message);
            }
        }
    }
}
