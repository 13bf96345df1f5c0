using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Api = MidgardPlus.Api;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// The hendr cast: the caster poses while the power gathers, a figure rises and strikes what stands in the cone a set number of times, then claps.
    /// </summary>
    internal static class Ultimate
    {
        /// <summary>
        /// A single list is shared by Hit and Clap, and each of them clears it before it returns.
        /// </summary>
        private static readonly List<Character> Struck = new List<Character>();
        private static bool _busy;
        private static float _busyUntil;

        internal const string Look = "hendr";
        private const float RiseWait = 0.30f;
        private const float ClapWait = 0.20f;
        private const float GrabFrom = 0.6f;
        private const float GrabMetres = 4f;
        private const float ChopShare = 1.25f;
        private const float DefaultTall = 9f;

        /// <summary>True while one is being cast, so a second does not stack on the first.</summary>
        internal static bool Busy
        {
            // The time bound means a cast whose coroutine never finishes stops blocking new ones
            // once _busyUntil has passed.
            get { return _busy && Time.time < _busyUntil; }
        }

        /// <summary>
        /// The cast's own length: the pose, the rise, the count of strikes and the clap.
        /// </summary>
        internal static float Seconds(ShapeInfo shape, Built built)
        {
            // Take a 1 s pose with 5 strikes at 0.2 s: 1 + 0.3 + 1.0 + 0.2 + 0.4 gives 2.9 s. The
            // floors used here match the ones in Flow.
            return Mathf.Max(0.5f, built.Time) + RiseWait + Mathf.Max(1, built.Count) * Mathf.Max(0.06f, built.Tick) + ClapWait + 0.4f;
        }

        /// <summary>
        /// An empty string when the cast may begin, else the text key of why not: another still running, the caster held, or Megin short of the shape's share.
        /// </summary>
        internal static string Ready(Player player, Live live)
        {
            if (Busy)
            {
                return "lodge_cast_failed";
            }
            if (player.IsAttached() || player.IsSwimming() || player.InAttack())
            {
                return "lodge_cast_cannot_move";
            }
            float need = Mathf.Clamp01(live.Shape.full);
            // Half a point of slack is allowed, so a pool that sits just under its share because
            // of rounding still passes.
            if (need > 0f && Lodge.Megin + 0.5f < Lodge.MeginMax(player) * need)
            {
                return "lodge_cast_need_full";
            }
            return "";
        }

        /// <summary>
        /// Starts the cast, unless one is already running.
        /// </summary>
        internal static bool Begin(Player player, Live live)
        {
            if (Busy)
            {
                return false;
            }
            _busy = true;
            // Two seconds are added beyond the cast's own length as a margin before the lock lets
            // go.
            _busyUntil = Time.time + Seconds(live.Shape, live.Built) + 2f;
            Api.MidgardApi.Run(Flow(player, live));
            return true;
        }

        /// <summary>
        /// Follows the cast through its stages, and stops when the caster is gone before the rise.
        /// </summary>
        private static IEnumerator Flow(Player player, Live live)
        {
            ShapeInfo shape = live.Shape;
            Built built = live.Built;

            float time = Mathf.Max(0.5f, built.Time);
            int count = Mathf.Max(1, built.Count);
            float tick = Mathf.Max(0.06f, built.Tick);
            float tall = shape.tall > 0f ? shape.tall : DefaultTall;

            Vector3 way = player.GetLookDir();
            way.y = 0f;
            // A look that is nearly straight up or down has almost no flat part, so the body's
            // forward direction is used instead.
            way = way.sqrMagnitude > 0.001f ? way.normalized : player.transform.forward;
            Vector3 feet = player.transform.position;
            Color tone = MeginFx.Tone(live.Own);

            player.transform.rotation = Quaternion.LookRotation(way);
            if (!string.IsNullOrEmpty(shape.pose))
            {
                player.StartEmote(shape.pose, true);
            }
            // The root lasts for the whole cast, so the caster cannot walk away from the cone once
            // it is set.
            Statuses.Grant(player, Statuses.Rooted, 1f, Seconds(shape, built));

            Caster.Say(player, Api.TextApi.T("lodge_cast_hendr_pose", Caster.NameOf(live.Def)));

            MeginFx.Sound("sound_pose", feet);
            MeginFx.Show("charge_" + Mathf.Max(1, live.Tier), player.GetCenterPoint(), player.transform.rotation, 1.2f, time, 1,
                new FxStyle { Tone = tone, Loop = true, Particles = 40, Follow = player.transform });
            LodgeNet.SendLook("fx.hendr", live.Def.element, feet, way, CastFx.Marks(live.Tier, live.Built.Mastery, live.Master, 0));

            yield return new WaitForSeconds(time);
            if (!Shapes.Alive(player))
            {
                _busy = false;
                yield break;
            }
            // Feet is taken again after the pose, so the figure and the cone stand where the
            // caster now is.
            feet = player.transform.position;

            FigureDriver figure = Figure.Raise(feet, way, tone, tall, true, count * tick + ClapWait + 2f);
            yield return new WaitForSeconds(RiseWait);

            WaitForSeconds beat = new WaitForSeconds(tick);
            // The strikes stop as soon as the caster dies, and no clap follows.
            for (int i = 0; i < count && Shapes.Alive(player); i++)
            {
                Vector3 struck = Hit(player, live, feet, way, i);
                if (figure != null)
                {
                    figure.Strike(struck, tick * 2f);
                }
                // The palm sound plays on every other strike, the first, third and so on.
                if ((i & 1) == 0)
                {
                    MeginFx.Sound("sound_palm", struck);
                }
                yield return beat;
            }

            if (Shapes.Alive(player))
            {
                Vector3 centre = feet + way * (built.Range * 0.5f);
                if (figure != null)
                {
                    figure.Clap(centre + Vector3.up, 0.4f);
                }
                yield return new WaitForSeconds(ClapWait);
                if (Shapes.Alive(player))
                {
                    Clap(player, live, feet, way, centre, tone);
                }
            }

            // The figure stands an instant, then fades.
            yield return new WaitForSeconds(0.4f);
            if (figure != null)
            {
                figure.Fade();
            }
            _busy = false;
        }

        /// <summary>
        /// One strike of the count: what is in the cone is struck in turn, a far one pulled in, one already staggering struck harder and pushed down. Returns the point struck.
        /// </summary>
        private static Vector3 Hit(Player player, Live live, Vector3 feet, Vector3 way, int index)
        {
            Built built = live.Built;
            Shapes.InCone(player, feet, way, built.Range, built.Spread, live.HitPlayers, Struck);

            if (Struck.Count == 0)
            {
                // Nothing in the cone: the strike still comes down somewhere in front, and is still seen.
                Vector3 dir = Quaternion.AngleAxis(Random.Range(-built.Spread * 0.5f, built.Spread * 0.5f), Vector3.up) * way;
                return feet + dir * UnityEngine.Random.Range(built.Range * 0.35f, built.Range) + Vector3.up;
            }

            // The count cycles through what is in the cone.
            Character target = Struck[index % Struck.Count];
            // The list is cleared right after the pick. The early return above only happens when
            // it is already empty.
            Struck.Clear();

            Vector3 point = target.GetCenterPoint();
            Vector3 there = target.transform.position - feet;
            there.y = 0f;
            float distance = there.magnitude;
            Vector3 away = distance > 0.01f ? there / distance : way;

            float damage = built.Damage;
            float push = built.Push;
            float stagger = Mathf.Max(1f, built.Stagger) * 1.5f;
            Vector3 pushDir = away;

            // Anything past 60% of the range is pulled in, unless it is a boss. The pull is capped
            // at 4 m and stops 2 m short of the caster.
            if (distance > built.Range * GrabFrom && !target.IsBoss())
            {
                // The far one is pulled towards the caster.
                Rigidbody body = target.GetComponent<Rigidbody>();
                push = PvpMaths.PullForce(Mathf.Min(GrabMetres, distance - 2f), body != null ? body.mass : 1f);
                pushDir = -away;
                stagger = 1f;
            }
            else if (target.IsStaggering())
            {
                // The one already staggering is struck harder and pushed down.
                damage *= ChopShare;
                push = 0f;
                pushDir = Vector3.down;
                stagger = 1f;
            }

            Live hit = HitWatch.Enter(live);
            try
            {
                Blows.Strike(player, target, damage, live.Element, push, stagger, pushDir, live.HitPlayers);
            }
            finally
            {
                HitWatch.Leave(hit);
            }
            MeginFx.Show("palm", point, Quaternion.identity, 0.8f, 1.5f, 0, new FxStyle { Tone = MeginFx.Tone(live.Own), Particles = 24 });
            return point;
        }

        /// <summary>
        /// The clap at the end: the amount's worth of damage on all still in the cone, each pushed away.
        /// </summary>
        private static void Clap(Player player, Live live, Vector3 feet, Vector3 way, Vector3 centre, Color tone)
        {
            Built built = live.Built;
            float hands = Mathf.Max(1f, built.Amount);
            Shapes.InCone(player, feet, way, built.Range, built.Spread, live.HitPlayers, Struck);
            // The value returned by Enter is passed back to Leave in the finally block, so the
            // watch is left even if a strike throws.
            Live hit = HitWatch.Enter(live);
            try
            {
                foreach (Character target in Struck)
                {
                    Vector3 away = target.transform.position - feet;
                    away.y = 0f;
                    // The Amount scales the clap's damage, with a floor of one. Something standing
                    // right on the caster's feet is pushed along the cast direction.
                    Blows.Strike(player, target, built.Damage * hands, live.Element, built.Push * 2f, Mathf.Max(1f, built.Stagger) * 2f, away.sqrMagnitude > 0.01f ? away : way, live.HitPlayers);
                }
            }
            finally
            {
                HitWatch.Leave(hit);
                Struck.Clear();
            }

            // The tier's calm sets the speed of the clap's look.
            TierInfo tiers = Tiers.Info(Mathf.Max(1, live.Tier));
            MeginFx.Show("clap", Blows.Floor(centre), Quaternion.LookRotation(way), 1.4f, 3f, 0, new FxStyle
            {
                Tone = tone,
                Particles = 60,
                Lights = Tiers.Lights(live.Tier, MeginFx.Level),
                Speed = tiers != null ? tiers.calm : 1f
            });
            MeginFx.Show("flourish_all", feet + way * 2.5f, Quaternion.LookRotation(way), 1.2f, 3f, 0, new FxStyle { Tone = tone, Particles = 48 });
            MeginFx.Sound("sound_clap", centre);
        }

        /// <summary>
        /// Another player's cast as seen here: the figure only. What is struck is not echoed; the caster's own client deals it.
        /// </summary>
        internal static void Seen(Player caster, Vector3 feet, Vector3 way, Color tone)
        {
            ShapeInfo shape = Catalog.Shape(Look);
            if (shape == null || caster == null)
            {
                return;
            }

            // The shape's own lengths, as the caster's client has them.
            float tall = shape.tall > 0f ? shape.tall : DefaultTall;
            // Remote casts clamp the count to between 1 and 24 and apply the same tick floor as
            // Flow.
            int count = Mathf.Clamp(shape.count, 1, 24);
            float tick = Mathf.Max(0.06f, shape.tick);
            Api.MidgardApi.Run(Shown(caster, feet, way, tone, tall, count, tick, Mathf.Max(0.5f, shape.time), shape.range, shape.spread));
        }

        private static IEnumerator Shown(Player caster, Vector3 feet, Vector3 way, Color tone,
            float tall, int count, float tick, float pose, float range, float spread)
        {
            MeginFx.Sound("sound_pose", feet);
            // Only the figure is shown here; no damage is dealt and no busy state is set.
            yield return new WaitForSeconds(pose);
            if (caster == null || caster.IsDead())
            {
                yield break;
            }

            FigureDriver figure = Figure.Raise(caster.transform.position, way, tone, tall, false, count * tick + ClapWait + 2f);
            if (figure != null)
            {
                // The figure is given one more beat than the count, for the clap.
                figure.Canned(count + 1, tick, range, spread);
            }
        }

        /// <summary>
        /// Nothing carries to the next world, as the Lodge's other state.
        /// </summary>
        internal static void Forget()
        {
            _busy = false;
            _busyUntil = 0f;
        }
    }
}
