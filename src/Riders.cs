namespace MidgardPlus.Lodge
{
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>
    /// The attached strikes (riders on the cast unit's own weapon): who rides,
    /// with what blow, until when — read at the weapon hook.
    /// </summary>
    internal static class Riders
    {
        internal static void Add(Live live, float seconds, bool once, bool meleeOnly, int mark)
        {
            // One rider per slot: a re-cast replaces the prior bind.
            All.RemoveAll(r => r.Live.Slot == live.Slot);
            // The blow values are floats copied now; later changes to live.Built do not alter this
            // rider. A rider always lasts at least half a second.
            All.Add(new Rider
            {
                Live = live,
                Damage = live.Built.Damage,
                Push = live.Built.Push,
                Stagger = live.Built.Stagger,
                Until = Time.time + Mathf.Max(0.5f, seconds),
                Once = once,
                MeleeOnly = meleeOnly,
                Mark = mark,
            });
        }

        /// <summary>
        /// Rides the cast unit's own weapon hits: a weapon hit that deals
        /// damage adds each live rider's own blow; expired riders drop, and a
        /// once-rider drops with its mark after it lands.
        /// </summary>
        internal static void WeaponHit(Player me, Character target, HitData hit)
        {
            // Hits with no skill or no damage never trigger riders, and expired riders are not
            // purged on such hits.
            if (All.Count == 0 || hit.m_skill == Skills.SkillType.None || hit.GetTotalDamage() <= 0f)
            {
                return;
            }

            // Walking backwards keeps RemoveAt from shifting riders not yet visited.
            for (var i = All.Count - 1; i >= 0; i--)
            {
                var r = All[i];
                // Expiry is only checked here, so a lapsed rider stays in the list until the next
                // qualifying hit.
                if (Time.time >= r.Until)
                {
                    All.RemoveAt(i);
                    continue;
                }
                // A ranged hit skips a melee-only rider but keeps it for later hits.
                if (r.MeleeOnly && hit.m_ranged)
                {
                    continue;
                }

                var prev = HitWatch.Enter(r.Live);
                bool done;
                try
                {
                    done = Blows.Strike(me, target, r.Damage, r.Live.Element, r.Push, r.Stagger, hit.m_dir,
                        r.Live.HitPlayers);
                }
                finally
                {
                    // The previous state is restored even if Strike throws.
                    HitWatch.Leave(prev);
                }
                // A once-rider is used up only when its strike reports success; otherwise it waits
                // for the next hit.
                if (done && r.Once)
                {
                    All.RemoveAt(i);
                    Statuses.Drop(me, r.Mark);
                }
            }
        }

        internal static void Forget()
        {
            All.Clear();
        }

        /// <summary>One attached strike: the cast, the rider's own blow, the
        /// mark.</summary>
        private sealed class Rider
        {
            internal Live Live;
            internal float Damage, Push, Stagger, Until;
            internal bool Once, MeleeOnly;
            internal int Mark;
        }

        private static readonly List<Rider> All = new List<Rider>();
    }
}
