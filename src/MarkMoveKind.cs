/*
 * Runs one of four teleport modes, picked by the art's flags in a fixed order: toHidden enters or
 * leaves the hidden hall, anyVisitedRoom jumps to a remembered covered spot, markTime marks a foe
 * and then swaps places with it, and darts fires homing darts that lift the foe away once enough
 * of them land. Ready returns a message key, with "" meaning the cast may go ahead, and Run then
 * carries the cast out. Run and the coroutines report each visual step through Off.Play, and Show
 * draws that step for every client. The mark and the dart counts live in static dictionaries that
 * Forget clears, while rooms persist as text in the player's custom data, added by Tick and pruned
 * by Arrive.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    // Arts Book, case B: the hidden hall, the room gates, the mark swap and the darts
    internal sealed class MarkMoveKind : OffenceKind
    {
        public override string Id => "teleport_mark";

        /// <summary>
        /// Step ids passed to Off.Play and switched on in Show, so a new step needs a matching case
        /// there.
        /// </summary>
        private const int StepMark = 0, StepSwap = 1, StepGate = 2, StepDart = 3;
        /// <summary>
        /// Custom data key holding the room rows; Rooms parses it and Keep rewrites it whole.
        /// </summary>
        internal const string RoomsKey = "MPL_ArtB_Rooms";
        /// <summary>
        /// In metres: Remember treats a spot closer than this to a stored room as that same room,
        /// and Ready and Room only offer rooms farther than this from the caster.
        /// </summary>
        private const float RoomGap = 8f;

        // test hook: treats every spot as covered
        internal static bool AssumeClosed;
        /// <summary>
        /// Next Time.time at which Tick may look underfoot again; it is static, so one throttle
        /// serves every player passed to Tick.
        /// </summary>
        private static float _roomAt;
        /// <summary>
        /// Keyed by art id, so each art holds at most one mark at a time; MarkedUntil holds the
        /// matching expiry times.
        /// </summary>
        private static readonly Dictionary<string, Character> Marked =
            new Dictionary<string, Character>(System.StringComparer.Ordinal);
        private static readonly Dictionary<string, float> MarkedUntil =
            new Dictionary<string, float>(System.StringComparer.Ordinal);
        /// <summary>
        /// Darts landed per foe; the entry is removed when a foe is sent away.
        /// </summary>
        private static readonly Dictionary<Character, int> Darts = new Dictionary<Character, int>();

        // the marked foe, if the mark is still laid
        private static Character Held(ArtInfo art)
        {
            // A mark counts only while the foe exists, is alive and its expiry has not passed;
            // otherwise the stale Marked entry is dropped so the next cast lays a fresh mark.
            if (Marked.TryGetValue(art.id, out var who) && who != null && !who.IsDead() &&
                MarkedUntil.TryGetValue(art.id, out var until) && Time.time < until) return who;
            Marked.Remove(art.id);
            return null;
        }

        public override string Ready(Player player, Live live, ArtInfo art)
        {
            if (player.IsAttached() || player.IsTeleporting())
                return "lodge_cast_cannot_move";
            if (art.B("toHidden"))
            {
                // Inside the hall, Run leaves it instead, so the hall shape is not checked.
                if (HollowHall.Inside) return "";
                return Shapes.Ready(player, Hall(live, art));
            }
            if (art.B("anyVisitedRoom"))
            {
                if (!Closed(player.transform.position)) return "lodge_arts_b_no_room";
                // Uses the same distance filter as Room, so Run cannot find zero destinations
                // right after Ready accepted.
                if (!Rooms(player).Exists(r => Vector3.Distance(r, player.transform.position) > RoomGap))
                    return "lodge_arts_b_one_room";
                return "";
            }
            if (art.Has("markTime"))
            {
                // the second cast trades the two places
                var held = Held(art);
                if (held != null)
                {
                    // The swap reaches 40 m when the built range is not positive, while picking a
                    // fresh target below defaults to 30 m.
                    float reach = live.Built.Range > 0 ? live.Built.Range : 40f;
                    if (Vector3.Distance(held.transform.position, player.transform.position) > reach ||
                        !Seen(player, held)) return "lodge_arts_b_out_of_sight";
                    if (!Forms.Teleportable(player)) return "lodge_fa_no_teleport";
                    return "";
                }
            }
            // Reached by the first mark cast and by darts; the target found here becomes
            // live.Target, which Run stores as the mark or aims the dart at.
            string miss = Off.Target(player, live, live.Built.Range > 0 ? live.Built.Range : 30f, false);
            if (miss.Length > 0) return miss;
            // the darts only take hold of a foe that can be controlled
            if (art.Has("darts") && !Off.Controllable(live.Target, art))
                return "lodge_arts_b_too_strong";
            return "";
        }

        // the hidden hall shape, given a default duration
        private static Live Hall(Live live, ArtInfo art)
        {
            // Falls back to the unpatched live when Patch returns null; a hall built without a
            // positive time gets the art's time, defaulting to 600.
            var vault = Off.Patch(live, art, "hollow_hall", 0f) ?? live;
            if (vault.Built.Time <= 0) vault.Built.Time = art.F("time", 600f);
            return vault;
        }

        // eye-line test, leaving a little slack at the target end
        private static bool Seen(Player player, Character who)
        {
            Vector3 eye = player.GetEyePoint();
            Vector3 way = who.GetCenterPoint() - eye;
            // The ray stops 0.8 m short of the target's centre, so its own body or the ground at
            // its feet does not block the view; Max keeps the length from going negative at close
            // range.
            return !Physics.Raycast(eye, way.normalized, Mathf.Max(0f, way.magnitude - 0.8f),
                Blows.Solid, QueryTriggerInteraction.Ignore);
        }

        public override bool Run(Player player, Live live, ArtInfo art)
        {
            Off.Prime(live, art);
            if (art.B("toHidden"))
            {
                if (HollowHall.Inside)
                {
                    HollowHall.Leave(player);
                    Off.Play(player, art, StepGate, player.transform.position, Vector3.up, 1f, true);
                    return true;
                }
                // The start point is taken before Shapes.Run moves the player, so the gate effect
                // plays where the caster left.
                var from = player.transform.position;
                bool put = Shapes.Run(player, Hall(live, art));
                if (put) Off.Play(player, art, StepGate, from, Vector3.up, 1.2f, true);
                return put;
            }
            if (art.B("anyVisitedRoom")) return Room(player, art);
            if (art.Has("markTime"))
            {
                var old = Held(art);
                if (old == null)
                {
                    // First cast: stores the target Ready picked, with an expiry of markTime
                    // seconds (default 60), and clears the slot's cooldown so the swap can follow
                    // at once.
                    Marked[art.id] = live.Target;
                    MarkedUntil[art.id] = Time.time + art.F("markTime", 60f);
                    Off.Say(player, "lodge_arts_b_swap_marked");
                    Off.Play(player, art, StepMark, live.Target.GetCenterPoint(), Vector3.up, 1f, true);
                    Signatures.NoCooldown(live.Slot);
                    return true;
                }
                // Both positions are read before either move; moving the foe first and then
                // reading it would put the player on their own old spot.
                var mine = player.transform.position;
                var theirs = old.transform.position;
                Off.Move(old, mine);
                Off.Move(player, theirs);
                Marked.Remove(art.id);
                // The direction is the offset theirs - mine, and Show adds it back to at, so the
                // swap lines run from one raised position to the other.
                Off.Play(player, art, StepSwap, mine + Vector3.up, theirs - mine, 1f, true);
                return true;
            }
            if (art.Has("darts")) { Dart(player, live, art); return true; }
            return false;
        }

        private void Dart(Player player, Live live, ArtInfo art)
        {
            var who = live.Target;
            var hue = Off.Hue(art, Off.Tone(live));
            var shot = new Flight
            {
                Owner = player, Live = live, Art = art,
                From = SignatureFx.HandOf(player),
                Way = (who.GetCenterPoint() - SignatureFx.HandOf(player)).normalized,
                Speed = 45f, Range = 40f, Wide = 0.5f,
                Damage = Off.Hit(live, art, 0.15f),
                Type = HitData.DamageType.Pierce,
                Ball = Off.Visual(art, 0), BallScale = 0.6f, Hue = hue,
                Homing = true, Seek = who, Trail = 0.08f
            };
            // With darts at 3, the third hit sends the foe away; if the foe is no longer
            // controllable then, the count keeps growing and each later hit tries again.
            shot.OnHit = (flight, foe) =>
            {
                Darts.TryGetValue(foe, out var landed);
                Darts[foe] = landed + 1;
                Off.Say(player, "lodge_arts_b_darts", landed + 1, art.I("darts", 3));
                if (landed + 1 >= art.I("darts", 3) && Off.Controllable(foe, art))
                {
                    Darts.Remove(foe);
                    // The hold time is the art's time (default 20), clamped to 3..60 seconds.
                    Off.Run(Send(player, art, foe, Mathf.Clamp(art.F("time", 20f), 3f, 60f)));
                }
            };
            // Passing Way * 30 gives the visual copy in Show a range of 30 and uses the 45 speed
            // as its f.
            Off.Play(player, art, StepDart, shot.From, shot.Way * 30f, shot.Speed, true);
            Flights.Launch(shot);
        }

        // the foe is held high above the caster for a while, then set back
        private System.Collections.IEnumerator Send(Player player, ArtInfo art, Character foe, float seconds)
        {
            var from = foe.transform.position;
            // A point 6 m along x from the caster and 40 m above the hall height for this player's
            // id.
            var away = new Vector3(player.transform.position.x + 6f,
                FormRules.HallHeight(player.GetPlayerID()) + 40f, player.transform.position.z);
            Off.Play(player, art, StepGate, from, Vector3.up, 1.4f, true);
            Off.Move(foe, away);
            var until = Time.time + seconds;
            while (Time.time < until && foe != null && !foe.IsDead())
            {
                // Moved again every 0.25 s so the foe stays at the spot instead of falling or
                // walking off.
                Off.Move(foe, away);
                yield return new WaitForSeconds(0.25f);
            }
            if (foe != null && !foe.IsDead())
            {
                // Put back 0.3 m above where it was taken from, and only if it is still alive.
                Off.Move(foe, from + Vector3.up * 0.3f);
                Off.Play(player, art, StepGate, from, Vector3.up, 1.4f, true);
            }
        }

        // a roof overhead, read through the game's cover test
        internal static bool Closed(Vector3 at)
        {
            if (AssumeClosed) return true;
            // Checks from one metre above the spot; it counts as covered only when something was
            // hit farther than 0.8 m away.
            Cover.GetCoverForPoint(at + Vector3.up, out float dist, out bool hit, 0.5f);
            return hit && dist > 0.8f;
        }

        // the remembered rooms, ';'-separated invariant x,y,z rows under one
        // custom data key
        internal static List<Vector3> Rooms(Player player)
        {
            var list = new List<Vector3>();
            // A null player, a missing key or an empty value all give an empty list.
            if (player == null || !player.m_customData.TryGetValue(RoomsKey, out string raw) ||
                string.IsNullOrEmpty(raw)) return list;
            foreach (string row in raw.Split(';'))
            {
                var part = row.Split(',');
                // Rows that do not hold exactly three invariant floats are skipped, so one bad row
                // does not lose the rest.
                if (part.Length == 3 &&
                    float.TryParse(part[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) &&
                    float.TryParse(part[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y) &&
                    float.TryParse(part[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
                    list.Add(new Vector3(x, y, z));
            }
            return list;
        }

        private static void Keep(Player player, List<Vector3> rooms)
        {
            var rows = new List<string>();
            foreach (var at in rooms)
                rows.Add(at.x.ToString("0.0", CultureInfo.InvariantCulture) + "," +
                    at.y.ToString("0.0", CultureInfo.InvariantCulture) + "," +
                    at.z.ToString("0.0", CultureInfo.InvariantCulture));
            // One decimal place, so positions round on save: (1.26, 2, -3.04) is stored as
            // "1.3,2.0,-3.0".
            player.m_customData[RoomsKey] = string.Join(";", rows.ToArray());
        }

        // a fresh room under the caster, the oldest ones dropped past the limit
        internal static void Remember(Player player, Vector3 at, int most)
        {
            var were = Rooms(player);
            // A spot within RoomGap of a stored room adds nothing and leaves the data unwritten.
            if (were.Exists(r => Vector3.Distance(r, at) < RoomGap)) return;
            // New rooms go at the end, so trimming from the front drops the oldest; with most 8
            // and nine rooms, the first is removed. A limit below 1 is treated as 1.
            were.Add(at);
            while (were.Count > Mathf.Max(1, most)) were.RemoveAt(0);
            Keep(player, were);
        }

        // turn up at a room another than the one under your feet
        private bool Room(Player player, ArtInfo art)
        {
            var here = player.transform.position;
            var others = Rooms(player).FindAll(r => Vector3.Distance(r, here) > RoomGap);
            if (others.Count == 0) return Off.Refuse("lodge_arts_b_one_room");
            // Off.Next picks which of the other rooms to use, given their count.
            var dest = others[Off.Next(player, art, others.Count)];
            Off.Play(player, art, StepGate, here, Vector3.up, 1f, true);
            // The last argument is true only when the jump is longer than 60 m; a refused teleport
            // becomes the gate-busy message.
            if (!player.TeleportTo(dest + Vector3.up * 0.2f, player.transform.rotation,
                Vector3.Distance(here, dest) > 60f))
                return Off.Refuse("lodge_fa_gate_busy");
            Off.Run(Arrive(player, art, dest));
            return true;
        }

        // after arriving, a room that is no longer covered is forgotten
        private System.Collections.IEnumerator Arrive(Player player, ArtInfo art, Vector3 to)
        {
            // Waits for the teleport to settle and gives up if the player is gone or still
            // teleporting.
            yield return new WaitForSeconds(2.5f);
            if (player == null || player.IsTeleporting()) yield break;
            Off.Play(player, art, StepGate, player.transform.position, Vector3.up, 1f, true);
            if (art.B("breachLost") && !Closed(to))
            {
                var were = Rooms(player);
                // Drops every stored room within 1 m of the destination and rewrites the list.
                were.RemoveAll(r => Vector3.Distance(r, to) < 1f);
                Keep(player, were);
                Off.Say(player, "lodge_arts_b_room_lost");
            }
        }

        // every two seconds, a covered spot underfoot is remembered as a room
        // while the room art is known
        public override void Tick(Player player, float dt)
        {
            // Throttles the check to once every two seconds.
            if (Time.time < _roomAt) return;
            _roomAt = Time.time + 2f;
            ArtInfo art = null;
            // Uses the first art in the book of this kind that has the room flag.
            foreach (var entry in ArtBook.Arts)
                if (entry.kind == Id && entry.B("anyVisitedRoom")) { art = entry; break; }
            if (art == null || !Off.On(art) || !Off.Knows(player, art.id)) return;
            // With the test hook set every spot would count as covered, so nothing is recorded.
            if (AssumeClosed) return;
            if (player.IsTeleporting() || !player.IsOnGround()) return;
            if (Closed(player.transform.position))
                Remember(player, player.transform.position, art.I("maxRooms", 8));
        }

        public override void Forget()
        {
            Marked.Clear();
            MarkedUntil.Clear();
            Darts.Clear();
            AssumeClosed = false;
        }

        internal override void Show(Character who, ArtInfo art, int step, Vector3 at, Vector3 dir, float f)
        {
            var tone = Off.Tone(who);
            var hue = Off.Hue(art, tone);
            // True for the megin element; passed on as the tint flag to most effects.
            bool mine = Off.Element(art) == "megin";
            switch (step)
            {
                case StepMark:
                    OffenceFx.Crown(SignatureFx.Nearest(at, who, 2f), hue, 3.0f);
                    OffenceFx.Fx(Off.Visual(art, 0), at, Vector3.forward, 0.6f, 1.2f, hue, mine);
                    OffenceFx.Ring(at, 0.3f, 1.6f, hue, 0.6f, 0.12f, 0f);
                    break;
                case StepSwap:
                    var far = at + dir;
                    // A sideways offset of 0.8 m keeps the two opposite lines apart instead of
                    // drawn over each other.
                    var div = Vector3.Cross(Vector3.up, dir.normalized) * 0.8f;
                    OffenceFx.Line(at + div, far + div, hue, 0.2f, 0.6f);
                    OffenceFx.Line(far - div, at - div, Color.Lerp(hue, Color.white, 0.4f), 0.2f, 0.6f);
                    OffenceFx.Fx(Off.Visual(art, 0), at, dir, 0.6f, 1.5f, hue, mine);
                    OffenceFx.Fx(Off.Visual(art, 1), far, dir, 0.6f, 1.5f, hue, mine);
                    break;
                case StepGate:
                    // The gate is drawn at ground level under the given point, and f scales both
                    // rings and effects.
                    var gate = SignatureFx.Ground(at);
                    OffenceFx.Ring(gate, 0.3f, 1.4f * f, hue, 0.8f, 0.2f, 0f);
                    OffenceFx.Ring(gate, 1.2f * f, 1.2f * f, SignatureFx.Rune, 0.8f, 0.1f, 1.5f);
                    OffenceFx.Fx(Off.Visual(art, 0), gate, Vector3.forward, 0.7f * f, 2f, hue, false);
                    OffenceFx.Fx(Off.Visual(art, 1), gate + Vector3.up, Vector3.forward, 0.6f * f, 2f, hue, mine);
                    break;
                case StepDart:
                    // the caster already launched the real dart; others get
                    // a visual copy here
                    if (who != Player.m_localPlayer)
                        Flights.Launch(new Flight
                        {
                            Visual = true, From = at, Way = dir, Range = dir.magnitude,
                            Speed = Mathf.Max(5f, f), Ball = Off.Visual(art, 0),
                            Hue = hue, Tint = mine, Trail = 0.08f
                        });
                    break;
            }
        }
    }
}
