/*
 * Checks and runs three Bifrost shapes, with Ready always called before Run because Ready leaves
 * its choices in the static fields _step and _target for Run to read. The gate's single mark lives
 * in the player's data as the world key and three coordinates joined by '|'; Mark reads it, Save
 * writes it and Clear empties it. For a call, the caster's Run sends the request to the chosen
 * player. On that player's side, Asked records it, and Step, called repeatedly, waits for a crouch
 * inside the consent window and then teleports them beside the caller.
 */
using System;
using System.Globalization;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    // Three of the Bifrost family: Blink is a dash, Gate sets a mark and later crosses back
    // to it, and Call asks a nearby player to cross over to the caster.
    internal static class BifrostGate
    {
        // The mark, kept in the player's data under its own key.
        internal const string GateKey = "MPL_FA_Gate";

        // A crossing this long or longer is made as a distant teleport.
        private const float DistantGap = 120f;

        /// <summary>
        /// Result of FormRules.GateStep from the last gate Ready. Run treats only "go" as a
        /// crossing, so any other value, including the empty one left by Forget, makes Run set the
        /// mark.
        /// </summary>
        private static string _step = "";

        // Whether the shape can be played now; empty when it can, otherwise the message key.
        internal static string Ready(Player player, Live live)
        {
            // Being inside the Hall refuses every Bifrost shape before the id is even looked at.
            if (HollowHall.Inside) return "lodge_fa_in_hall";

            string id = live.Shape.id;

            if (id == "bifrost_blink")
            {
                if (player.IsAttached() || player.IsSwimming() || player.IsEncumbered())
                    return "lodge_cast_cannot_move";
                if (!Forms.Teleportable(player)) return "lodge_fa_no_teleport";
                return "";
            }

            if (id == "bifrost_gate")
            {
                bool marked = Mark(out Vector3 at);
                // The distance is zero when there is no mark, and the reach is never below ten
                // metres, so a Range of 4 is treated as 10.
                _step = FormRules.GateStep(marked, true,
                    marked ? Vector3.Distance(at, player.transform.position) : 0f,
                    Mathf.Max(10f, live.Built.Range));
                // Only a crossing has to pass the teleport test; setting or resetting the mark is
                // allowed even where teleporting is not.
                if (_step == "go")
                {
                    if (!Forms.Teleportable(player)) return "lodge_fa_no_teleport";
                }
                else
                {
                    // Setting the mark costs a quarter and can be done again soon.
                    live.Cost *= FormRules.MarkCostShare;
                    live.Built.Cooldown = FormRules.MarkCooldown;
                }
                return "";
            }

            if (id == "bifrost_call")
            {
                // Nearest also writes the distance to the chosen player into gap, and the reach
                // has the same ten-metre floor as the gate.
                _target = Nearest(player, Mathf.Max(10f, live.Built.Range), out float gap);
                if (_target == null) return "lodge_fa_call_none";

                string why = FormRules.CallProblem(gap, Mathf.Max(10f, live.Built.Range),
                    FormRules.InHallBand(_target.transform.position.y), HollowHall.Inside);
                // An empty answer means the call may go ahead; "hall" becomes the Hall message and
                // any other answer becomes the no-one-to-call message.
                if (why.Length > 0) return why == "hall" ? "lodge_fa_in_hall" : "lodge_fa_call_none";
                return "";
            }

            // Any shape id other than these three is refused.
            return "lodge_cast_later";
        }

        internal static bool Run(Player player, Live live)
        {
            Color tone = Forms.Tone(live);
            int own = (int)live.Own;
            // Taken before the dash moves the player, so the streaks and the first look start
            // where they stood.
            Vector3 from = player.transform.position;

            string id = live.Shape.id;
            if (id == "bifrost_blink")
            {
                // A trail of three streaks from where the player was to where they landed.
                Vector3 to = Blows.Dash(player, FormRules.BlinkMetres(live.Built.Range));
                for (int i = 0; i < 3; i++)
                {
                    // The three streaks sit 0, 0.15 and 0.3 metres higher, and Bridge is given 0,
                    // 2 and 4.
                    Vector3 lift = Vector3.up * (0.15f * i);
                    PowerFx.Streak(from + Vector3.up + lift, to + Vector3.up + lift,
                        FormLooks.Bridge(tone, i * 2), 0.12f, 0.45f);
                }
                FormLooks.Play("blink", from, to - from, live.Size, tone);
                FormLooks.Play("blink", to, to - from, live.Size, tone);
                // Locally both ends play, but only the landing look is sent to others.
                FormNet.SendLook("blink", to, to - from, live.Size, own);
                return true;
            }

            // The mark is read again here because it may have changed since Ready. If "go" was
            // chosen but Mark now fails, control falls to the next branch and a new mark is set
            // instead.
            if (id == "bifrost_gate" && _step == "go"
                && Mark(out Vector3 at))
            {
                float far = Vector3.Distance(at, from);
                // The landing is lifted 0.3 metres. A mark 150 metres away is over DistantGap, so
                // it is crossed as a distant teleport.
                if (!player.TeleportTo(at + Vector3.up * 0.3f, player.transform.rotation,
                    far > DistantGap))
                {
                    Shapes.Problem = "lodge_fa_gate_busy";
                    return false;
                }
                // The mark is cleared only after the teleport succeeds, so a refused crossing
                // keeps it.
                Clear(player);
                FormLooks.Play("cross", from, Vector3.up, live.Size, tone);
                FormNet.SendLook("cross", from, Vector3.up, live.Size, own);
                Forms.Tell(player, "lodge_fa_gate_gone");
                return true;
            }

            if (id == "bifrost_gate")
            {
                Save(player, from);
                FormLooks.Play("gate", from, Vector3.up, live.Size, tone);
                FormNet.SendLook("gate", from, Vector3.up, live.Size, own);
                Forms.Tell(player, _step == "far" ? "lodge_fa_gate_reset" : "lodge_fa_gate_set");
                return true;
            }

            if (id == "bifrost_call")
            {
                // _target is null when Ready found no one or when an earlier Run already used it,
                // and a failed send fails the play in the same way.
                if (_target == null || !FormNet.SendCall(_target, player))
                {
                    Shapes.Problem = "lodge_fa_call_none";
                    return false;
                }
                FormLooks.Play("cross", from, Vector3.up, live.Size, tone);
                FormNet.SendLook("cross", from, Vector3.up, live.Size, own);
                Forms.Tell(player, "lodge_fa_call_sent", _target.GetPlayerName());
                // Cleared so that a second Run without a fresh Ready cannot call the same player
                // again.
                _target = null;
                return true;
            }

            return false;
        }

        // ---- the marker -----------------------------------------------------

        // The nearest living player who is at least fifteen metres away and within reach.
        private static Player Nearest(Player player, float reach, out float gap)
        {
            Player best = null;
            gap = 0f;
            foreach (Player candidate in Player.GetAllPlayers())
            {
                if (candidate == null || candidate == player || candidate.IsDead()) continue;
                float far = Vector3.Distance(candidate.transform.position, player.transform.position);
                // With a reach of 30, a player 40 metres away is skipped, and so is one closer
                // than FormRules.CallNear.
                if (far < FormRules.CallNear || far > reach) continue;
                // Keeps the smallest distance. On a tie the earlier player stays, and gap means
                // nothing when null is returned.
                if (best == null || far < gap) { best = candidate; gap = far; }
            }
            return best;
        }

        // The one mark, valid only in the world it was placed in and never inside the
        // Hall's height band.
        internal static bool Mark(out Vector3 at)
        {
            at = Vector3.zero;
            // Reads the local player's data, not that of the player passed to Ready or Run.
            Player me = Player.m_localPlayer;
            string text = me != null ? PlayerDataApi.Get(me, GateKey) : null;
            if (string.IsNullOrEmpty(text)) return false;

            string[] parts = text.Split('|');
            // Exactly four fields are required, and a mark made in another world is ignored.
            if (parts.Length != 4 || parts[0] != Forms.WorldKey()) return false;

            // The invariant culture matches the format Save writes, so a decimal comma from the
            // system locale cannot break the parse.
            if (!float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture,
                out float x)
                || !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture,
                out float y)
                || !float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture,
                out float z)) return false;

            at = new Vector3(x, y, z);
            // at is filled in even when the mark is refused for lying in the Hall band.
            return !FormRules.InHallBand(y);
        }

        private static void Save(Player player, Vector3 at)
        {
            // "0.##" keeps at most two decimals, so 7.25 is written as "7.25" and 10 as "10".
            PlayerDataApi.Set(player, GateKey, Forms.WorldKey() + "|"
                + at.x.ToString("0.##", CultureInfo.InvariantCulture) + "|"
                + at.y.ToString("0.##", CultureInfo.InvariantCulture) + "|"
                + at.z.ToString("0.##", CultureInfo.InvariantCulture));
        }

        private static void Clear(Player player)
        {
            // The empty string makes Mark return false at its first check.
            PlayerDataApi.Set(player, GateKey, "");
        }

        // ---- calling people ------------------------------------------------

        private static float _askedAt = -100f;
        private static string _callerName = "";

        // A call came in; the player agrees by crouching within the time allowed.
        internal static void Asked(Player player, string name, long from, Vector3 at)
        {
            // A new request replaces any pending one, and the consent window restarts from now.
            _asked = true;
            _callerName = name ?? "";
            _callAt = at;
            _askedAt = Time.time;
            Forms.Say(player, "lodge_fa_call_ask", _callerName, Mathf.RoundToInt(FormRules.CallConsent));
        }

        private static bool _asked;
        private static Vector3 _callAt;

        internal static void Step(Player player)
        {
            if (!_asked || player == null) return;

            // The request lapses once the consent time has passed, or if Time.time is earlier than
            // the stamp.
            if (Time.time - _askedAt > FormRules.CallConsent
                || Time.time < _askedAt) { _asked = false; return; }

            // While Consents says no, the request stays pending for later calls.
            if (!FormRules.Consents(_askedAt, Time.time, player.IsCrouching())) return;
            // Cleared before the checks, so a refused or failed crossing is not tried again.
            _asked = false;

            if (!FormRules.MayCross(Forms.Teleportable(player),
                HollowHall.Inside || FormRules.InHallBand(player.transform.position.y),
                player.IsDead()))
            {
                Forms.Say(player, HollowHall.Inside ? "lodge_fa_in_hall" : "lodge_fa_no_teleport");
                return;
            }

            Vector3 from = player.transform.position;
            // Offset 1.5 metres on x and z and 0.3 metres up, so the player lands beside the
            // caller rather than on them.
            Vector3 at = _callAt + new Vector3(1.5f, 0.3f, 1.5f);
            if (!player.TeleportTo(at, player.transform.rotation,
                Vector3.Distance(from, at) > DistantGap))
            {
                Forms.Say(player, "lodge_fa_gate_busy");
                return;
            }

            // Colour and affinity come from the player who crossed, not from the caller.
            Color tone = MeginFx.Tone(Lodge.AffinityOf(player));
            FormLooks.Play("cross", from, Vector3.up, 1f, tone);
            FormNet.SendLook("cross", from, Vector3.up, 1f,
                (int)Lodge.AffinityOf(player));
            Forms.Tell(player, "lodge_fa_call_went", _callerName);
        }

        /// <summary>
        /// Drops a pending call, the chosen target and the gate step; the stored mark itself is
        /// left alone.
        /// </summary>
        internal static void Forget()
        {
            _asked = false;
            _target = null;
            _step = "";
        }

        // The player Ready() chose, so that Run() does not look for one again.
        private static Player _target;
    }
}
