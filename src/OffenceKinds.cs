/*
 * Implements three offence kinds (a volley, a beam and a burst), each choosing its shape in Run
 * from the art's options and the numbers built into Live. Damage is dealt in coroutines started
 * through Off.Run, and each kind announces numbered steps through Off.Play that its Show method
 * switches on to draw the effect. The volley's sky and hits shapes read live.Point, which its
 * Ready sets, so Ready has to run before Run for those shapes. Built values of zero or less fall
 * back to fixed defaults throughout.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    // The volley: many rounds from the hands, a shower from the sky onto one point, or repeated strikes
    // around a point ("hits").
    internal sealed class VolleyKind : OffenceKind
    {
        /// <summary>
        /// Step numbers passed to Off.Play and matched in Show. StepHand serves both the plain
        /// volley (f 0) and the hits opening (f = hits * 0.22).
        /// </summary>
        const int StepHand = 0;
        const int StepShot = 1;
        const int StepGiant = 4;
        const int StepSky = 5;

        /// <summary>
        /// Streams above this many rounds launch without a ball visual and with a shorter trail
        /// (0.08 instead of 0.14).
        /// </summary>
        const int ManyBalls = 8;

        public override string Id { get { return "volley"; } }

        // Shapes aimed at a point need access to that point; every other shape is made at the caster.
        public override string Ready(Player player, Live live, ArtInfo art)
        {
            // An empty string lets the cast proceed; only the sky and hits shapes need a point
            // checked.
            if (!art.B("fromSky") && !art.Has("hits"))
            {
                return "";
            }
            // A living target gives the point. Otherwise the aim point at the built range is used
            // (30 when unset) and never nearer than 10, so Range 6 still aims at 10.
            live.Point = live.Target != null && !live.Target.IsDead() ? live.Target.transform.position : Blows.AimPoint(player, Mathf.Max(10f, live.Built.Range > 0f ? live.Built.Range : 30f));
            // Refuses with the ward message when the point lies in a private area the player
            // cannot access.
            return global::PrivateArea.CheckAccess(live.Point, 0f, false, true) ? "" : "lodge_cast_ward";
        }

        public override bool Run(Player player, Live live, ArtInfo art)
        {
            Off.Prime(live, art);
            Color hue = Off.Hue(art, Off.Tone(live));
            // When both are set, "hits" wins over "fromSky".
            if (art.Has("hits"))
            {
                Off.Run(Giant(player, live, art, hue));
                return true;
            }
            if (art.B("fromSky"))
            {
                Off.Run(Sky(player, live, art, hue));
                return true;
            }
            // Only the plain stream plays the hand step here; the other shapes play their own
            // steps inside their coroutines.
            Off.Play(player, art, StepHand, SignatureFx.HandOf(player), Off.Look(player), 0f, true);
            Off.Run(Stream(player, live, art, hue));
            return true;
        }

        IEnumerator Stream(Player player, Live live, ArtInfo art, Color hue)
        {
            Built built = live.Built;
            // Clamped to 1..40, so a zero count still fires one round.
            int count = Mathf.Clamp(built.Count, 1, 40);
            float rate = art.F("rate");
            // The rate is in rounds per second, so rate 10 gives a gap of 0.1 s; without a rate
            // the gap is 0.07 s.
            float gap = rate > 0f ? 1f / rate : 0.07f;
            // Without a "spread" key the fan is at least 6 degrees; with one, the built spread is
            // used as is (negative becomes 0).
            float spread = Mathf.Max(built.Spread, art.Has("spread") ? 0f : 6f);
            float range = built.Range > 0f ? built.Range : 30f;
            // Distance falloff applies only when the art sets "range" and the range is 15 or less.
            bool falloff = art.Has("range") && range <= 15f;
            Character seek = live.Target ?? Blows.Aimed(player, range, live.HitPlayers);
            bool tint = Off.Element(art) == "megin";
            // The window is the stream's length plus travel time plus a margin, for example 10
            // rounds, 0.07 s and range 30 give 0.7 + 0.75 + 1.5 = 2.95 s.
            HitWatch.Flying(live, count * gap + range / 40f + 1.5f);
            for (int i = 0; i < count; i++)
            {
                // The stream stops at once if the caster is no longer alive.
                if (!Off.Alive(player))
                {
                    yield break;
                }
                // With "bothHands", odd rounds leave from the right hand.
                bool right = art.B("bothHands") && i % 2 == 1;
                // Falls back to the body centre when that hand's transform is missing.
                Vector3 hand = PowerFx.Hand(player, right) != null ? PowerFx.Hand(player, right).position : player.GetCenterPoint();
                // Aim is recomputed every round, so rounds follow a moving target until it dies;
                // then they follow the caster's look.
                Vector3 onto = seek != null && !seek.IsDead() ? (seek.GetCenterPoint() - hand).normalized : Off.Look(player);
                // A set rate scatters each round randomly within ±spread/2, while no rate lays the
                // rounds out evenly with OffenceMaths.Fan.
                Vector3 way = Quaternion.AngleAxis(rate > 0f ? UnityEngine.Random.Range(-spread * 0.5f, spread * 0.5f) : OffenceMaths.Fan(i, count, spread), Vector3.up) * onto;
                // Adds up to ±2 degrees of pitch around the horizontal axis across the flight
                // direction.
                way = Quaternion.AngleAxis(UnityEngine.Random.Range(-2f, 2f), Vector3.Cross(way, Vector3.up)) * way;
                Flight shot = new Flight
                {
                    Owner = player,
                    Live = live,
                    Art = art,
                    From = hand + way * 0.4f,
                    Way = way,
                    Speed = built.Speed > 0f ? built.Speed : 42f,
                    Range = range,
                    Wide = 0.45f,
                    Damage = built.Damage > 0f ? built.Damage : Off.Hit(live, art, 0.15f),
                    Push = built.Push,
                    Type = live.Element,
                    Ball = count <= ManyBalls ? Off.Visual(art, 0) : "",
                    BallScale = 0.4f,
                    Hue = hue,
                    Tint = tint,
                    Trail = count <= ManyBalls ? 0.14f : 0.08f,
                    Homing = art.B("seek"),
                    Seek = seek,
                    MaxTime = 3f
                };
                // The launch point and base damage are captured per round, so every round measures
                // its falloff from where it left the hand.
                if (falloff)
                {
                    // The damage is scaled by the distance flown (OffenceMaths.Falloff).
                    float baseDamage = shot.Damage;
                    Vector3 from = shot.From;
                    shot.OnHit = (flight, who) =>
                        Off.Strike(player, live, who, baseDamage * OffenceMaths.Falloff(Vector3.Distance(from, who.transform.position), range), flight.Push, who.transform.position - from);
                }
                // Riders wraps whatever OnHit is set here, so the falloff strike runs before any
                // rider.
                Riders(player, live, art, shot, hue);
                if (falloff)
                {
                    // Zeroed only after Riders has read shot.Damage, so pierce, stick and bleed
                    // still scale from the full base damage while the flight itself carries none.
                    shot.Damage = 0f;
                }
                Flights.Launch(shot);
                // Only rounds 0, 3, 6 and so on are announced as StepShot, so observers draw about
                // a third of the stream.
                if (i % 3 == 0)
                {
                    Off.Play(player, art, StepShot, shot.From, way * range, shot.Speed, true);
                }
                yield return new WaitForSeconds(gap);
            }
        }

        // Effects hung on a strike: armour pierce, damage over time while stuck, bleed.
        static void Riders(Player player, Live live, ArtInfo art, Flight f, Color hue)
        {
            // The earlier handler is kept and called first inside the new one, chaining the
            // effects rather than replacing them.
            System.Action<Flight, Character> before = f.OnHit;
            // A stuck round chews for at least 1 s, 6 s by default; the tick is never shorter than
            // 0.5 s.
            float stick = art.B("stick") ? Mathf.Max(1f, art.F("time", 6f)) : 0f;
            float tick = Mathf.Max(0.5f, art.F("tick", 1f));
            float bleed = art.F("bleed");
            float pierce = art.F("armorPierce");
            // Leaves OnHit untouched when the art sets no rider.
            if (stick <= 0f && bleed <= 0f && pierce <= 0f)
            {
                return;
            }
            // Captured before the caller may zero f.Damage, so riders keep the launch damage.
            float damage = f.Damage;
            f.OnHit = (flight, who) =>
            {
                before?.Invoke(flight, who);
                if (pierce > 0f)
                {
                    // Extra pierce damage is base times factor, so 20 with armorPierce 0.5 adds
                    // 10.
                    Off.Typed(player, live, who, HitData.DamageType.Pierce, damage * pierce, 0f, flight.Pos - flight.From);
                }
                if (stick > 0f)
                {
                    // The stick deals half the round's damage every tick for the stick time.
                    Off.Run(Chew(player, live, art, who, damage * 0.5f, tick, stick, hue));
                }
                if (bleed > 0f)
                {
                    // The bleed deals damage * bleed * 3 once a second for 3 s, so 20 with bleed
                    // 0.1 gives 6 a tick over about three ticks.
                    Off.Run(Chew(player, live, art, who, damage * bleed * 3f, 1f, 3f, SignatureFx.Blood));
                }
            };
        }

        // Damage over time in the rounds' own element; blunt is dealt as slash.
        internal static IEnumerator Chew(Player player, Live live, ArtInfo art, Character who, float damage, float tick, float seconds, Color hue)
        {
            // The duration is clamped to 1..30 s.
            float until = Time.time + Mathf.Clamp(seconds, 1f, 30f);
            HitData.DamageType type = live.Element == HitData.DamageType.Blunt ? HitData.DamageType.Slash : live.Element;
            // Each pass waits first, so the first tick lands one tick after the hit. The target is
            // checked again after the wait because it may have died meanwhile.
            while (Time.time < until && who != null && !who.IsDead() && Off.Alive(player))
            {
                yield return new WaitForSeconds(tick);
                if (who == null || who.IsDead())
                {
                    yield break;
                }
                Off.Typed(player, live, who, type, damage, 0f, Vector3.up);
                // Slash ticks use the megin spark; other types use the art's element.
                OffenceFx.Spark(type == HitData.DamageType.Slash ? "megin" : Off.Element(art), who.GetCenterPoint(), hue, 0.4f);
            }
        }

        // The shower falls from above instead, scattered over the point. One ball rises from the hand so the
        // cast reads; of the falling rounds every second one carries a ball.
        IEnumerator Sky(Player player, Live live, ArtInfo art, Color hue)
        {
            Built built = live.Built;
            Vector3 centre = live.Point;
            // Radius defaults to 12 (clamped 3..30), time to 4 s (clamped 1..12) and count is
            // clamped to 4..60.
            float radius = Mathf.Clamp(built.Radius > 0f ? built.Radius : 12f, 3f, 30f);
            float time = Mathf.Clamp(built.Time > 0f ? built.Time : 4f, 1f, 12f);
            int count = Mathf.Clamp(built.Count, 4, 60);
            Vector3 from = SignatureFx.HandOf(player);
            // A visual-only flight with no owner or damage that rises 16 units from the hand.
            Flights.Launch(new Flight
            {
                Visual = true,
                From = from,
                Way = Vector3.up,
                Range = 16f,
                Speed = 40f,
                Ball = Off.Visual(art, 0),
                BallScale = 0.8f,
                Hue = hue,
                Tint = false,
                Trail = 0.4f
            });
            // The fall time is packed into dir's length and the radius into f; Show unpacks both.
            Off.Play(player, art, StepSky, centre, Vector3.up * time, radius, true);
            // Gives the rising ball a moment before the first round falls.
            yield return new WaitForSeconds(0.6f);
            HitWatch.Flying(live, time + 2f);
            // Rounds are spaced evenly over the time, so 4 s and 20 rounds fall every 0.2 s.
            float gap = time / count;
            for (int i = 0; i < count; i++)
            {
                // Stops early when the caster dies or when Off.On no longer holds for the art.
                if (!Off.Alive(player) || !Off.On(art))
                {
                    yield break;
                }
                // Area over the standing place: square root keeps the shower even instead of piling at the middle.
                float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                Vector3 mark = Off.Floor(centre + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius * Mathf.Sqrt(UnityEngine.Random.value));
                // Each round starts 18 units above its mark with up to ±3 units of sideways
                // jitter. The longest such path is about 18.5, within the flight's range of 24.
                Vector3 top = mark + new Vector3(UnityEngine.Random.Range(-3f, 3f), 18f, UnityEngine.Random.Range(-3f, 3f));
                Flights.Launch(new Flight
                {
                    Owner = player,
                    Live = live,
                    Art = art,
                    From = top,
                    Way = mark - top,
                    Speed = 34f,
                    Range = 24f,
                    Wide = 0.8f,
                    Blast = 2.5f,
                    Damage = built.Damage > 0f ? built.Damage : Off.Hit(live, art, 0.3f),
                    Type = live.Element,
                    Ball = i % 2 == 0 ? Off.Visual(art, 0) : "",
                    BallScale = 0.35f,
                    Hue = hue,
                    Tint = false,
                    Trail = 0.22f,
                    MaxTime = 2f
                });
                yield return new WaitForSeconds(gap);
            }
        }

        // Repeated area strikes around the point; with "zeroStrike" a last, larger strike spends all megin.
        IEnumerator Giant(Player player, Live live, ArtInfo art, Color hue)
        {
            Built built = live.Built;
            // The strike count defaults to 12 and is clamped to 1..24.
            int hits = Mathf.Clamp(art.I("hits", 12), 1, 24);
            Vector3 centre = live.Point;
            // Taken once at the start; later steps use the caster's current position instead.
            Vector3 origin = player.transform.position;
            float damage = built.Damage > 0f ? built.Damage : Off.Hit(live, art, 0.3f);
            // Strikes use 40% of the built radius but never less than 2, so Radius 10 gives 4 and
            // Radius 3 gives 2.
            float radius = Mathf.Max(2f, built.Radius > 0f ? built.Radius * 0.4f : 2f);
            // f is the fixed-gap duration, for example 12 hits give 2.64. Show's heavier opening
            // needs f above 0.5, which takes at least 3 hits.
            Off.Play(player, art, StepHand, origin, Off.Flat(centre - origin), hits * 0.22f, true);
            yield return new WaitForSeconds(0.4f);
            for (int i = 0; i < hits; i++)
            {
                if (!Off.Alive(player))
                {
                    yield break;
                }
                float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                // Strike spots are spread uniformly in distance out to 5 units, so they crowd
                // toward the centre.
                Vector3 mark = Off.Floor(centre + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * UnityEngine.Random.Range(0f, 5f));
                Off.Area(player, live, mark, radius, damage, built.Push + 4f);
                // dir carries the caster's current position, which Show uses as the place the
                // strike comes from; f 0 selects the small look.
                Off.Play(player, art, StepGiant, mark, player.transform.position, 0f, true);
                // With "random" the gap varies from 0.12 to 0.32 s; otherwise it is a fixed 0.22
                // s.
                yield return new WaitForSeconds(art.B("random") ? UnityEngine.Random.Range(0.12f, 0.32f) : 0.22f);
            }
            if (!art.B("zeroStrike") || !Off.Alive(player))
            {
                yield break;
            }
            // Spends all current megin (a negative value counts as 0), and the finish scales with
            // it.
            float spent = Mathf.Max(0f, Lodge.Megin);
            if (spent > 0f)
            {
                Lodge.SpendMegin(spent);
            }
            // The per-megin coefficient defaults to 0.02, so 50 megin adds Off.Hit at coefficient
            // 1.0 on top of the normal strike damage.
            float finish = damage + Off.Hit(live, art, art.F("zeroCoefPerMegin", 0.02f) * spent);
            // The finish is wider by 1.5 and pushes 10 harder than the base push; f 1 selects
            // Show's large look.
            Off.Area(player, live, centre, radius + 1.5f, finish, built.Push + 10f);
            Off.Play(player, art, StepGiant, centre, player.transform.position, 1f, true);
        }

        /// <summary>
        /// The volley keeps no state of its own to drop.
        /// </summary>
        public override void Forget()
        {
        }

        /// <summary>
        /// Redraws a step from the numbers sent with Off.Play, so the meaning of at, dir and f
        /// differs per step.
        /// </summary>
        internal override void Show(Character who, ArtInfo art, int step, Vector3 at, Vector3 dir, float f)
        {
            Color tone = Off.Tone(who);
            Color hue = Off.Hue(art, tone);
            bool tint = Off.Element(art) == "megin";
            switch (step)
            {
                case StepHand:
                    // Only the hits opening sends f above 0.5; the plain stream's hand flash skips
                    // the giant and the ring.
                    if (f > 0.5f)
                    {
                        Off.Run(SignatureFx.GiantCanned(at, dir, tone, 6f, 0, 0.2f, 0f, 0f, 0f));
                        OffenceFx.Ring(at, 4f, 4f, hue, 0.8f, 0.25f, f);
                    }
                    OffenceFx.Fx(Off.Visual(art, 1), SignatureFx.HandOf(who), dir, 0.5f, 1f, hue, tint);
                    break;
                case StepShot:
                    // Other clients draw the caster's rounds as a visual flight.
                    if (who != Player.m_localPlayer)
                    {
                        // Range is dir's length because StepShot sends way * range, and the speed
                        // has a floor of 5.
                        Flights.Launch(new Flight
                        {
                            Visual = true,
                            From = at,
                            Way = dir,
                            Range = dir.magnitude,
                            Speed = Mathf.Max(5f, f),
                            Hue = hue,
                            Trail = 0.1f
                        });
                    }
                    OffenceFx.Fx(Off.Visual(art, 1), at, dir, 0.4f, 0.6f, hue, tint);
                    break;
                case StepGiant:
                    // drop is the caster's position sent by Giant, and sway is the flat direction
                    // from the caster to the mark.
                    Vector3 drop = dir, sway = Off.Flat(at - drop);
                    // Draws a grey line from 5.5 above and 1.5 behind the caster, jittered ±2.2
                    // sideways, down to the mark; the final strike (f 1) draws it thicker.
                    OffenceFx.Line(drop - sway * 1.5f + Vector3.up * 5.5f + Vector3.Cross(Vector3.up, sway) * UnityEngine.Random.Range(-2.2f, 2.2f), at + Vector3.up * 0.4f, new Color(0.62f, 0.6f, 0.56f, 1f), f > 0.5f ? 1.3f : 0.8f, 0.35f);
                    OffenceFx.Fx(Off.Visual(art, f > 0.5f ? 1 : 0), at, sway, f > 0.5f ? 1.3f : 0.7f, 2f, hue, false);
                    OffenceFx.Ring(at, 0.3f, f > 0.5f ? 5f : 2.4f, hue, 0.5f, 0.25f, 0f);
                    break;
                case StepSky:
                    // The fall time comes back from dir's length and the radius from f, so the
                    // rings last as long as the shower.
                    float fall = Mathf.Clamp(dir.magnitude, 1f, 12f);
                    OffenceFx.Ring(at, f, f, hue, 0.8f, 0.3f, fall);
                    OffenceFx.Ring(at, f * 0.6f, f * 0.6f, SignatureFx.Rune, 0.8f, 0.15f, fall);
                    Off.Run(Embers(art, at, f, fall, hue));
                    break;
            }
        }

        /// <summary>
        /// Drops one effect every 1.2 s from 8 units up at a random spot within 60% of the radius,
        /// so a 4 s shower shows four.
        /// </summary>
        static IEnumerator Embers(ArtInfo art, Vector3 at, float radius, float seconds, Color hue)
        {
            float until = Time.time + seconds;
            while (Time.time < until)
            {
                float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                Vector3 mark = at + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius * 0.6f * UnityEngine.Random.value + Vector3.up * 8f;
                OffenceFx.Fx(Off.Visual(art, 1), mark, Vector3.down, 0.8f, 2.5f, hue, false);
                yield return new WaitForSeconds(1.2f);
            }
        }
    }

    // The beam: one ray redrawn every tick for the cast's time. With "pierce" (the default) it strikes
    // everything along the lane up to the first solid; otherwise only the aimed target.
    internal sealed class BeamKind : OffenceKind
    {
        const int StepBeam = 3;

        public override string Id { get { return "beam"; } }

        public override bool Run(Player player, Live live, ArtInfo art)
        {
            Off.Prime(live, art);
            // Range defaults to 20.
            float range = live.Built.Range > 0f ? live.Built.Range : 20f;
            float tick = art.F("tick");
            // Beats are time divided by tick, rounded and clamped to 1..20. Tick 0.25 with Time 2
            // gives 8 beats, a Time shorter than the tick gives 1, and no usable tick gives a
            // single beat.
            int beats = tick > 0.05f ? Mathf.Clamp(Mathf.RoundToInt(Mathf.Max(tick, live.Built.Time) / tick), 1, 20) : 1;
            Off.Run(Lance(player, live, art, range, beats, Mathf.Max(0.1f, tick)));
            return true;
        }

        IEnumerator Lance(Player player, Live live, ArtInfo art, float range, int beats, float tick)
        {
            // Damage defaults to Off.Hit at coefficient 1 and applies to each beat.
            float damage = live.Built.Damage > 0f ? live.Built.Damage : Off.Hit(live, art, 1f);
            bool pierce = art.B("pierce", true);
            for (int i = 0; i < beats; i++)
            {
                if (!Off.Alive(player))
                {
                    yield break;
                }
                // Re-aimed every beat from the hand, turning toward the aimed target when there is
                // one.
                Vector3 from = SignatureFx.HandOf(player);
                Vector3 way = Off.Look(player);
                Character target = Blows.Aimed(player, range, live.HitPlayers);
                if (target != null)
                {
                    way = (target.GetCenterPoint() - from).normalized;
                }
                float stop = range;
                // The ray stops at the first solid hit, ignoring triggers, and the struck length
                // becomes the beam's end.
                if (Physics.Raycast(from, way, out RaycastHit hit, range, Blows.Solid, QueryTriggerInteraction.Ignore))
                {
                    stop = hit.distance;
                }
                Vector3 end = from + way * stop;
                // The try/finally pairs Enter with Leave even when a strike throws.
                Live marking = HitWatch.Enter(live);
                try
                {
                    if (pierce)
                    {
                        // Blows.Lane strikes along a lane 0.9 wide up to the end, with stagger at
                        // least 1; its result is added to live.Struck.
                        live.Struck += Blows.Lane(player, from, end, 0.9f, damage, live.Element, live.Built.Push, Mathf.Max(1f, live.Built.Stagger), live.HitPlayers);
                    }
                    else if (target != null)
                    {
                        Off.Strike(player, live, target, damage, live.Built.Push, way);
                    }
                }
                finally
                {
                    HitWatch.Leave(marking);
                }
                // dir is the full from-to vector, so Show can recover both the end and the
                // direction.
                Off.Play(player, art, StepBeam, from, end - from, 0f, true);
                yield return new WaitForSeconds(tick);
            }
        }

        // The wave along the aim, a bright core line, two barbs at the end, and a spark where it lands.
        internal override void Show(Character who, ArtInfo art, int step, Vector3 at, Vector3 dir, float f)
        {
            Color tone = Off.Tone(who);
            Color hue = Off.Hue(art, tone);
            Vector3 end = at + dir;
            Color core = Color.Lerp(hue, Color.white, 0.35f);
            SignatureFx.Wave(at, end, hue, 0.45f, 0.5f, 0.6f);
            OffenceFx.Line(at, end, core, 0.18f, 0.35f);
            // Falls back to forward when dir is near zero, instead of normalizing a zero vector.
            Vector3 way = dir.sqrMagnitude > 1e-3f ? dir.normalized : Vector3.forward;
            Vector3 side = Vector3.Cross(way, Vector3.up).normalized;
            // The two barbs run 1.4 back from the end, 0.6 to each side and 0.4 up.
            OffenceFx.Line(end, end - way * 1.4f + side * 0.6f + Vector3.up * 0.4f, core, 0.14f, 0.45f);
            OffenceFx.Line(end, end - way * 1.4f - side * 0.6f + Vector3.up * 0.4f, core, 0.14f, 0.45f);
            OffenceFx.Fx(Off.Visual(art, 0), at, dir, 0.55f, 1.2f, hue, false);
            OffenceFx.Fx(Off.Visual(art, 1), end, dir, 0.7f, 1.5f, hue, false);
            OffenceFx.Spark(Off.Element(art), end, hue, 0.8f);
        }
    }

    // The burst: a preset shape, a sun fed from the store ("fromStore"), a wave running forward ("travel"),
    // or otherwise a cone around the caster.
    internal sealed class BurstKind : OffenceKind
    {
        /// <summary>
        /// Step numbers passed to Off.Play and matched in Show.
        /// </summary>
        const int StepBurst = 0;
        const int StepSun = 1;
        const int StepWave = 2;
        const int StepDress = 3;

        public override string Id { get { return "aoe_burst"; } }

        public override string Ready(Player player, Live live, ArtInfo art)
        {
            // Only preset shapes have readiness checks; the other shapes are always ready.
            return Presets.ShapeOf(art).Length > 0 ? Presets.Ready(player, live, art, 0f) : "";
        }

        public override bool Run(Player player, Live live, ArtInfo art)
        {
            Off.Prime(live, art);
            if (Presets.ShapeOf(art).Length > 0)
            {
                // A preset falling from the sky during a storm deals half again as much, so 40
                // becomes 60.
                if (art.Has("fromSky") && Storm())
                {
                    live.Built.Damage *= 1.5f;
                }
                bool ok = Presets.Run(player, live, art, 0f);
                if (ok)
                {
                    // The dressing marks the point for sky presets and the caster otherwise, and
                    // is drawn only when the preset ran.
                    Vector3 at = art.Has("fromSky") ? live.Point : player.transform.position;
                    Off.Play(player, art, StepDress, at, Vector3.up, Mathf.Max(1f, live.Built.Radius), true);
                }
                return ok;
            }
            // The order of shapes is preset, then store, then travel, then the cone.
            if (art.B("fromStore"))
            {
                Off.Run(Sun(player, live, art));
                return true;
            }
            if (art.Has("travel"))
            {
                Off.Run(Wave(player, live, art));
                return true;
            }
            Cone(player, live, art);
            return true;
        }

        // True while the current environment's name reads as a thunderstorm.
        static bool Storm()
        {
            // Each missing link (no manager, no environment, no name) yields an empty name, which
            // matches neither word.
            string name = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() != null ? EnvMan.instance.GetCurrentEnvironment().m_name ?? "" : "" : "";
            return name.IndexOf("Thunder", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Storm", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        void Cone(Player player, Live live, ArtInfo art)
        {
            Built built = live.Built;
            float radius = built.Radius > 0f ? built.Radius : 6f;
            // Without a "cone" value the cone is a full 360-degree circle.
            float angle = art.F("cone", 360f);
            Vector3 facing = Off.Flat(Off.Look(player));
            List<Character> near = new List<Character>();
            Off.Cone(player, player.transform.position, facing, radius, angle, near);
            float damage = built.Damage > 0f ? built.Damage : Off.Hit(live, art, 0.5f);
            float daze = art.F("confuse");
            foreach (Character who in near)
            {
                // The flat offset from caster to target serves both as push direction and as
                // stagger direction.
                Vector3 from = Off.Flat(who.transform.position - player.transform.position);
                Off.Strike(player, live, who, damage, built.Push, from);
                if (art.F("stagger") > 0f)
                {
                    who.Stagger(from);
                }
                // Daze only reaches targets that Off.Controllable accepts for this art.
                if (daze > 0f && Off.Controllable(who, art))
                {
                    Off.Run(Dazed(who, daze));
                }
            }
            // dir carries facing times radius and f the cone angle, both for the crescents in
            // Show.
            Off.Play(player, art, StepBurst, player.transform.position, facing * radius, angle, true);
        }

        // A snare, and a crown over the dazed one while it lasts.
        static IEnumerator Dazed(Character who, float seconds)
        {
            // The loop's length is clamped to 0.5..10 s; every 0.4 s it calls Off.Forgets and
            // redraws the crown.
            float until = Time.time + Mathf.Clamp(seconds, 0.5f, 10f);
            Statuses.Snare(who, 0.5f, seconds);
            while (Time.time < until && who != null && !who.IsDead())
            {
                Off.Forgets(who);
                OffenceFx.Crown(who, SignatureFx.Rune, 0.5f);
                yield return new WaitForSeconds(0.4f);
            }
        }

        // Takes the stored power and deals it around the caster in ticks over the sun's time.
        IEnumerator Sun(Player player, Live live, ArtInfo art)
        {
            Built built = live.Built;
            // Takes the stored amount, and the coefficient grows from it through
            // OffenceMaths.Stored with a per-stored default of 0.004.
            float stored = OffenceStore.Take();
            float coef = OffenceMaths.Stored(stored, art.F("coefPerStored", 0.004f), 0.3f);
            // Time defaults to 6 s (clamped 1..12) and the tick to 0.5 s (clamped 0.25..2).
            float total = Mathf.Clamp(built.Time > 0f ? built.Time : 6f, 1f, 12f);
            float tick = Mathf.Clamp(built.Tick > 0f ? built.Tick : 0.5f, 0.25f, 2f);
            float radius = built.Radius > 0f ? built.Radius : 8f;
            // Each tick deals 2 * Hit * tick / total, and there are about total/tick ticks, so the
            // sum is about twice Off.Hit. For 6 s and 0.5 s that is 12 ticks of a sixth each.
            float damage = Off.Hit(live, art, coef) * 2f * tick / total;
            Off.Say(player, "lodge_arts_b_sun", Mathf.RoundToInt(stored));
            Off.Play(player, art, StepSun, player.transform.position, Vector3.up * total, radius, true);
            float until = Time.time + total;
            HitWatch.Flying(live, total + 1f);
            // Waits before each hit and centres it on the caster's current position, so the sun
            // moves with them.
            while (Time.time < until && Off.Alive(player))
            {
                yield return new WaitForSeconds(tick);
                Off.Area(player, live, player.transform.position, radius, damage, 0f);
            }
        }

        // A band moving forward over the ground, striking everything it passes once; "putOut" also puts out burning.
        IEnumerator Wave(Player player, Live live, ArtInfo art)
        {
            Built built = live.Built;
            float width = art.F("width", 10f);
            // Travel defaults to 12 and is scaled by Wheel, never by less than 0.5, so Wheel 0
            // gives 6.
            float travel = art.F("travel", 12f) * Mathf.Max(0.5f, built.Wheel);
            Vector3 way = Off.Flat(Off.Look(player));
            // The band starts 1.5 ahead of the caster.
            Vector3 start = player.transform.position + way * 1.5f;
            float damage = built.Damage > 0f ? built.Damage : Off.Hit(live, art, 0.6f);
            // Holds everyone already hit, so each character is struck at most once per wave.
            HashSet<Character> struck = new HashSet<Character>();
            List<Character> near = new List<Character>();
            Off.Play(player, art, StepWave, start, way * travel, width, true);
            float moved = 0f;
            while (moved < travel && Off.Alive(player))
            {
                // Advances 1.5 every 0.08 s, so travel 12 takes 8 steps.
                moved += 1.5f;
                Vector3 spot = start + way * moved;
                // The search radius is half the width plus 1, so targets near the band's edges are
                // found.
                Off.Foes(player, spot, width * 0.5f + 1f, near);
                foreach (Character who in near)
                {
                    // The test keeps targets within 1.8 ahead of or behind the spot, a slab 3.6
                    // deep. It overlaps the 1.5 step, so nothing between steps is skipped.
                    if (Mathf.Abs(Vector3.Dot(who.transform.position - spot, way)) <= 1.8f && struck.Add(who))
                    {
                        Off.Strike(player, live, who, damage, built.Push, way);
                        if (art.B("putOut"))
                        {
                            // Removes the Burning status by its stable hash name.
                            who.GetSEMan()?.RemoveStatusEffect(StringExtensionMethods.GetStableHashCode("Burning"), true);
                        }
                    }
                }
                yield return new WaitForSeconds(0.08f);
            }
        }

        internal override void Show(Character who, ArtInfo art, int step, Vector3 at, Vector3 dir, float f)
        {
            Color tone = Off.Tone(who);
            Color hue = Off.Hue(art, tone);
            bool tint = Off.Element(art) == "megin";
            switch (step)
            {
                case StepBurst:
                    // A few blades arching forward in a wedge (SignatureFx.Crescent).
                    float reach = dir.magnitude;
                    // Falls back to the caster's forward when dir is near zero.
                    Vector3 facing = dir.sqrMagnitude > 1e-3f ? dir.normalized : who.transform.forward;
                    Vector3 from = who.GetCenterPoint();
                    for (int i = 1; i <= 3; i++)
                    {
                        // Three crescents at a third, two thirds and the full reach, at heights
                        // −0.2, 0 and +0.2. The cone angle is clamped to 20..300 and the middle
                        // one is lightened.
                        SignatureFx.Crescent(from + Vector3.up * (0.2f * i - 0.4f), facing, reach * i / 3f, Mathf.Clamp(f, 20f, 300f), i == 2 ? Color.Lerp(hue, Color.white, 0.4f) : hue, 0.3f, 0.5f + 0.1f * i);
                    }
                    OffenceFx.Fx(Off.Visual(art, 0), from + facing, facing, 0.5f, 1.5f, hue, tint);
                    OffenceFx.Fx(Off.Visual(art, 1), from + facing * reach * 0.6f, facing, 0.7f, 1.5f, hue, tint);
                    break;
                case StepSun:
                    // The sun's time comes back from dir's length, and f is the radius.
                    float total = Mathf.Clamp(dir.magnitude, 1f, 12f);
                    Off.Run(SunShown(who, art, total, f, hue));
                    break;
                case StepWave:
                    Off.Run(WaveShown(art, at, dir, f, hue));
                    break;
                case StepDress:
                    OffenceFx.Fx(Off.Visual(art, 0), at, Vector3.forward, 0.8f, 2f, hue, tint);
                    OffenceFx.Fx(Off.Visual(art, 1), at + Vector3.up * 0.5f, Vector3.forward, 0.7f, 2f, hue, tint);
                    OffenceFx.Ring(at, 0.5f, f, hue, 0.7f, 0.25f, 0f);
                    break;
            }
        }

        // A ring under the caster and the sun drawn over their head while the gathering runs.
        static IEnumerator SunShown(Character who, ArtInfo art, float seconds, float radius, Color hue)
        {
            float until = Time.time + seconds;
            Color fire = Color.Lerp(hue, SignatureFx.Ember, 0.6f);
            // One ring lasts the whole time; the loop redraws the sun every 0.5 s.
            OffenceFx.Ring(who.transform.position, radius, radius, fire, 0.6f, 0.25f, seconds);
            while (Time.time < until)
            {
                if (who == null)
                {
                    yield break;
                }
                Vector3 point = who.transform.position + Vector3.up * 4.2f;
                OffenceFx.Fx(Off.Visual(art, 0), point, Vector3.forward, 0.45f, 1.2f, fire, false);
                // Six rays 60 degrees apart turn with Time.time, so the sun appears to spin.
                for (int i = 0; i < 6; i++)
                {
                    float angle = i * Mathf.PI / 3f + Time.time;
                    OffenceFx.Line(point, point + new Vector3(Mathf.Cos(angle), -0.4f, Mathf.Sin(angle)) * 1.4f, fire, 0.12f, 0.5f);
                }
                OffenceFx.Fx(Off.Visual(art, 1), who.transform.position + UnityEngine.Random.insideUnitSphere * radius * 0.6f, Vector3.up, 0.5f, 1.2f, fire, false);
                yield return new WaitForSeconds(0.5f);
            }
        }

        // The wave's look: a band sweeping forward over the ground.
        static IEnumerator WaveShown(ArtInfo art, Vector3 start, Vector3 dir, float width, Color hue)
        {
            // Moves 3 every 0.16 s, the same 18.75 units per second as Wave's 1.5 every 0.08 s, so
            // the drawing keeps pace with the strikes.
            float travel = dir.magnitude;
            Vector3 way = dir.sqrMagnitude > 1e-3f ? dir.normalized : Vector3.forward;
            Vector3 side = Vector3.Cross(Vector3.up, way).normalized;
            Color sea = Color.Lerp(hue, OffenceFx.Sea, 0.7f);
            float moved = 0f;
            while (moved < travel)
            {
                Vector3 mark = SignatureFx.Ground(start + way * moved);
                // Two lines, at 1.6 and at 0.4 above the ground, span the full width; the lower
                // one is lighter.
                OffenceFx.Line(mark - side * width * 0.5f + Vector3.up * 1.6f, mark + side * width * 0.5f + Vector3.up * 1.6f, sea, 0.5f, 0.45f);
                OffenceFx.Line(mark - side * width * 0.5f + Vector3.up * 0.4f, mark + side * width * 0.5f + Vector3.up * 0.4f, Color.Lerp(sea, Color.white, 0.4f), 0.3f, 0.4f);
                for (int i = -1; i <= 1; i++)
                {
                    // Three effects sit across the band at −0.33, 0 and +0.33 of the width, with
                    // the middle one using the first visual.
                    OffenceFx.Fx(Off.Visual(art, i == 0 ? 0 : 1), mark + side * i * width * 0.33f, way, 0.7f, 1.4f, sea, false);
                }
                yield return new WaitForSeconds(0.16f);
                moved += 3f;
            }
        }
    }
}
