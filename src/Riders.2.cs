using System.Collections.Generic;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// Blows a cast has left riding on the player's weapon, struck at the foe each weapon hit lands on while they last.
    /// </summary>
    internal static class Riders
    {
        /// <summary>Every live rider.</summary>
        private static readonly List<Rider> All = new List<Rider>();

        /// <summary>
        /// Arms one band's blow for the given seconds; a rider already armed from the same slot is replaced. A once rider ends at its first
        /// strike and drops its mark; a melee-only rider skips ranged hits.
        /// </summary>
        internal static void Add(Live live, float seconds, bool once, bool meleeOnly, int mark)
        {
            // Only one rider per slot, so casting again refreshes it rather than stacking it.
            All.RemoveAll(r => r.Live.Slot == live.Slot);
            // The values are copied from the cast now, so later changes to the cast do not reach
            // an armed rider.
            All.Add(new Rider {
                Live = live, Damage = live.Built.Damage,
                Push = live.Built.Push, Stagger = live.Built.Stagger, Until = Time.time + Mathf.Max(0.5f, seconds),
                Once = once, MeleeOnly = meleeOnly, Mark = mark });
        }

        /// <summary>Answered from every weapon hit: each live rider strikes the target that was hit. Melee-only riders skip ranged hits.</summary>
        internal static void WeaponHit(Player me, Character target, HitData hit)
        {
            // Hits with no skill or no damage, such as the rider's own blows, do not set riders
            // off.
            if (All.Count == 0 || hit.m_skill == Skills.SkillType.None || hit.GetTotalDamage() <= 0f) return;
            // The list is walked backwards so riders can be removed while it is read.
            for (int n = All.Count - 1; n >= 0; n--)
            {
                Rider rider = All[n];
                if (Time.time >= rider.Until) { All.RemoveAt(n); continue; }
                if (rider.MeleeOnly && hit.m_ranged) continue;
                // The rider's cast is marked as the source for the blow and the earlier one is
                // always put back, even if the strike throws.
                Live previous = HitWatch.Enter(rider.Live);
                bool struck;
                try { struck = Blows.Strike(me, target, rider.Damage, rider.Live.Element, rider.Push, rider.Stagger, hit.m_dir, rider.Live.HitPlayers); }
                finally { HitWatch.Leave(previous); }
                // A once rider that missed its strike stays armed for the next hit.
                if (struck && rider.Once) { All.RemoveAt(n); Statuses.Drop(me, rider.Mark); }
            }
        }

        /// <summary>Releases every rider.</summary>
        internal static void Forget()
        {
            All.Clear();
        }

        private sealed class Rider
        {
            internal Live Live;
            internal float Damage;
            internal float Push;
            internal float Stagger;
            internal float Until;
            internal bool Once;
            internal bool MeleeOnly;
            internal int Mark;
        }
    }
}
