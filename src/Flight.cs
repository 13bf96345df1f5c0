using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// One thing thrown out: where it starts, how it flies, what it does to whom it meets.
    internal sealed class Flight
    {
        internal Player Owner;
        internal Live Live;
        internal ArtInfo Art;
        internal Vector3 From;
        internal float Gravity;
        internal float Curve;
        internal bool Pierce;
        internal bool Returns;
        internal bool Homing;
        internal Character Seek;
        internal float Damage;
        internal float Push;
        internal float Blast;
        internal bool Visual;
        internal bool Allies;
        internal Action<Flight, Character> OnHit;
        internal Action<Flight, Player> OnAlly;
        internal Action<Flight, Vector3> OnEnd;
        /// <summary>
        /// Counts characters struck; helped allies are not counted.
        /// </summary>
        internal int Hits;
        internal Vector3 Pos;
        /// <summary>
        /// Run state set during flight; once true it stays true.
        /// </summary>
        internal bool Back;
        internal Vector3 Way = Vector3.forward;
        /// <summary>
        /// Floored at 1 when the flight starts.
        /// </summary>
        internal float Speed = 32f;
        internal float Range = 35f;
        internal float Wide = 0.6f;
        /// <summary>
        /// A returning flight gets 4 seconds more, still counted from launch.
        /// </summary>
        internal float MaxTime = 8f;
        internal float SeekRange = 20f;
        internal HitData.DamageType Type = HitData.DamageType.Damage;
        internal string Ball = "";
        internal float BallScale = 0.7f;
        internal Color Hue = Color.white;
        internal bool Tint = true;
        internal float Trail = 0.18f;
    }

    /// The common run of the kinds that throw something out and read it: it goes out along a way at a pace, turns
    /// toward what it means to take, the men in its path are struck once each, and it stops where it is — struck
    /// something, had gone its range or its time, run into the world, or come home to its owner. Every soul can
    /// follow the flight; only the caster touches what it reaches.
    internal static class Flights
    {
        private static readonly List<Character> Near = new();
        /// <summary>
        /// Returning turns at twice this rate. At the 0.045 cap one step turns up to 10.8 degrees
        /// while homing and 21.6 on the way back.
        /// </summary>
        private const float TurnRate = 240f; // degrees a second the way can turn
        /// <summary>
        /// Long frames are cut short, not split, so the flight slows on low frame rates: a
        /// 0.1-second frame advances only 0.045 seconds of flight. At speed 32 one step covers at
        /// most 1.44 m.
        /// </summary>
        private const float Step = 0.045f; // the longest time step between reads of the path

        internal static void Launch(Flight f)
        {
            Off.Run(Fly(f));
        }

        private static IEnumerator Fly(Flight f)
        {
            f.Pos = f.From;
            // A near-zero way falls back to straight forward instead of zero velocity.
            var velocity = (f.Way.sqrMagnitude > 0.001f ? f.Way.normalized : Vector3.forward) * Mathf.Max(1f, f.Speed);
            var ball = f.Ball.Length > 0 ? OffenceFx.Ball(f.Ball, f.Pos, f.Hue, f.Tint, f.BallScale) : null;
            var struck = new HashSet<Character>();
            var helped = new HashSet<Player>();
            var travelled = 0f;
            var started = Time.time;
            var trailAt = 0f;
            var trailFrom = f.Pos;
            var done = false;

            while (!done)
            {
                // Yields first, so nothing moves or strikes on the launch frame.
                yield return null;
                var step = Mathf.Min(Time.deltaTime, Step);
                if (!f.Visual && (f.Owner == null || f.Owner.IsDead())) break; // a gate is nobody's, and stands on
                if (f.Back && f.Owner != null)
                {
                    var to = f.Owner.GetCenterPoint() - f.Pos;
                    // Within 1.2 metres of the owner's centre it counts as home.
                    if (to.magnitude < 1.2f) break; // home
                    velocity = Vector3.RotateTowards(velocity, to.normalized * velocity.magnitude, TurnRate * 2f * Mathf.Deg2Rad * step, 0f);
                }
                else if (f.Homing)
                {
                    // Lost the one it was at, and looks again off what it reaches from here now.
                    if (f.Seek == null || f.Seek.IsDead()) f.Seek = f.Visual ? null : Nearest(f, f.Pos, f.SeekRange);
                    // A visual flight never picks a new target; it follows only one it was given.
                    if (f.Seek != null)
                    {
                        var to = f.Seek.GetCenterPoint() - f.Pos;
                        velocity = Vector3.RotateTowards(velocity, to.normalized * velocity.magnitude, TurnRate * Mathf.Deg2Rad * step, 0f);
                    }
                }
                // Curve is degrees per second about the vertical, so 90 makes a quarter turn each
                // second.
                if (Mathf.Abs(f.Curve) > 0.01f) // sideways
                    velocity = Quaternion.Euler(0f, f.Curve * step, 0f) * velocity;
                if (f.Gravity > 0f) velocity += Vector3.down * f.Gravity * step;

                var delta = velocity * step;
                var leg = delta.magnitude;
                // The leg is cast before moving, so a fast flight cannot pass through a thin wall
                // between frames.
                if (leg > 0.0001f && Physics.Raycast(f.Pos, delta / leg, out var wall, leg, Blows.Solid, QueryTriggerInteraction.Ignore))
                {
                    // Backed off 0.1 metres so the next cast does not start inside the surface.
                    f.Pos = wall.point - (delta / leg) * 0.1f;
                    // What comes back turns home off a wall; anything else stops there.
                    if (f.Returns && !f.Back)
                    {
                        f.Back = true;
                        // Clearing this lets the way back strike the same men again.
                        struck.Clear();
                        velocity = -velocity;
                    }
                    else done = true;
                }
                else f.Pos += delta;
                // The full leg counts toward range even when a wall cut it short.
                travelled += leg;

                if (ball != null)
                {
                    ball.transform.position = f.Pos;
                    if (velocity.sqrMagnitude > 0.01f) ball.transform.rotation = Quaternion.LookRotation(velocity.normalized);
                }
                if (Time.time >= trailAt)
                {
                    trailAt = Time.time + 0.05f;
                    OffenceFx.Line(trailFrom, f.Pos, f.Hue, f.Trail, 0.28f);
                    trailFrom = f.Pos;
                }
                if (!f.Visual && !done)
                {
                    done = Touch(f, struck, helped);
                    // What comes back turns home off the man it took, too.
                    if (done && f.Returns && !f.Back)
                    {
                        // Returns overrides Pierce: the first man taken turns the flight home
                        // instead of ending it.
                        done = false;
                        f.Back = true;
                        struck.Clear();
                    }
                }

                // On the way home it has four seconds more; past them it ends where it is.
                if (!done)
                {
                    if (travelled >= f.Range || Time.time - started >= f.MaxTime + (f.Back ? 4f : 0f))
                    {
                        // Without an owner there is no home, so the flight ends instead.
                        if (f.Returns && !f.Back && f.Owner != null) { f.Back = true; struck.Clear(); travelled = 0f; }
                        else done = true;
                    }
                }
            }
            // End runs on every way out of the loop, including the owner dying.
            if (ball != null) UnityEngine.Object.Destroy(ball);
            End(f);
        }

        /// Everyone it touches at this point; true when it stops here.
        private static bool Touch(Flight f, HashSet<Character> struck, HashSet<Player> helped)
        {
            Near.Clear();
            // A wide search first, then the precise test below for each character.
            Character.GetCharactersInRange(f.Pos, f.Wide + 3f, Near);
            var took = false;
            // A man knocked through mid-run comes out of the collection inside the pass that knocked him, so the
            // pass walks a copy.
            var buffer = new List<Character>(Near);
            Near.Clear();
            foreach (var c in buffer)
            {
                if (c == null || c == f.Owner || c.IsDead()) continue;
                // Reach is Wide plus the larger of 0.4 and the body radius, plus a quarter of the
                // height. Wide 0.6, radius 0.5 and height 2 give 1.6 m.
                if (Vector3.Distance(c.GetCenterPoint(), f.Pos) > f.Wide + Mathf.Max(0.4f, c.GetRadius()) + c.GetHeight() * 0.25f) continue;
                // helped is never cleared, even on return, so each player is weighed as an ally
                // only once per flight. A player who is not an ally falls through to the strike
                // test.
                if (f.Allies && c is Player ally && helped.Add(ally) && FormsB.Ally(f.Owner, ally))
                {
                    f.OnAlly?.Invoke(f, ally);
                    took = !f.Pierce;
                    continue;
                }
                if (struck.Contains(c) || !MidgardPlus.Api.PowerApi.CanHit(f.Owner, c, f.Live.HitPlayers)) continue;
                struck.Add(c);
                f.Hits++;
                // The push points from the launch point to here.
                if (f.Damage > 0f) Off.Typed(f.Owner, f.Live, c, f.Type, f.Damage, f.Push, f.Pos - f.From);
                f.OnHit?.Invoke(f, c);
                if (!f.Pierce) { took = true; break; }
            }
            return took;
        }

        private static void End(Flight f)
        {
            if (!f.Visual && f.Blast > 0f && f.Owner != null && f.Damage > 0f)
            {
                // The blast at the end, weaker than the hit.
                var was = f.Live.Element;
                f.Live.Element = f.Type; // the blast takes this flight's damage type
                // The swap is undone in finally, so a throw inside Area cannot leave the live
                // carrying this flight's type. Damage 50 gives a blast of 30.
                try { Off.Area(f.Owner, f.Live, f.Pos, f.Blast, f.Damage * 0.6f, f.Push); }
                finally { f.Live.Element = was; }
            }
            // The ring shows even for visual flights and when no damage is done.
            if (f.Blast > 0f) OffenceFx.Ring(f.Pos, 0.4f, f.Blast, f.Hue, 0.6f, 0.2f, 0f);
            f.OnEnd?.Invoke(f, f.Pos);
        }

        /// The man nearest a position, inside a reach.
        internal static Character Nearest(Flight f, Vector3 at, float reach)
        {
            Near.Clear();
            Character.GetCharactersInRange(at, reach, Near);
            Character best = null;
            var bestDist = float.MaxValue;
            foreach (var c in Near)
            {
                if (c == null || c.IsDead() || c == f.Owner) continue;
                // Without a Live, false is passed for hitting players.
                if (!MidgardPlus.Api.PowerApi.CanHit(f.Owner, c, f.Live != null && f.Live.HitPlayers)) continue;
                var d = (c.GetCenterPoint() - at).sqrMagnitude;
                if (d < bestDist) { bestDist = d; best = c; }
            }
            Near.Clear();
            return best;
        }
    }
}
