/*
 * Six spells built on SigBase. Run applies the gameplay effect, then calls Signatures.Play with a
 * position and a direction vector. Show rebuilds the visuals from those values, often reading a
 * number (seconds, mark kind or weapon index) back out of the vector's length by rounding and
 * clamping it. Longer effects run as coroutines handed to MidgardApi.Run. SolMani, Nornahlutr and
 * Valkyrjudans register static handlers into Signatures.Ticks, Hurts or Forgets the first time an
 * instance runs, guarded by that instance's _hooked flag, and keep static state that is shared
 * across casts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Jotunn.Managers;
using Jotunn.Utils;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// Drops fall at random spots inside a circle around the chosen point. Run and Fall deal the
    /// damage, while Show and Shown draw the same drops as falling lines, or as waves when
    /// _serpents is set.
    /// </summary>
    internal sealed class Rain : SigBase
    {
        private readonly string _id;
        /// <summary>
        /// Number of drops per cast. The gap between drops is _span divided by _drops, so a span of
        /// 3 s with 12 drops gives a drop every 0.25 s.
        /// </summary>
        private readonly int _drops;
        private readonly float _span;
        /// <summary>
        /// Radius of each drop's strike, passed to Signatures.Strike and widened by 0.4 for the
        /// drawn impact ring.
        /// </summary>
        private readonly float _blast;
        private readonly bool _serpents;

        public Rain(string id, int drops, float span, float blast, bool serpents)
        {
            _id = id;
            _drops = drops;
            _span = span;
            _blast = blast;
            _serpents = serpents;
        }

        public override string Id { get { return _id; } }

        public override string Ready(Player player, Live live)
        {
            return Signatures.Point(player, live);
        }

        public override bool Run(Player player, Live live)
        {
            // The direction sent is the caster's flattened facing scaled by the span (at least
            // 1.05). Show flattens it again and uses it to slant each falling line away from the
            // caster's facing.
            Signatures.Play(player, live, live.Point, Flat(player.transform.forward) * Mathf.Max(1.05f, _span), 0f);
            MidgardApi.Run(Fall(player, live, live.Point));
            return true;
        }

        private IEnumerator Fall(Player player, Live live, Vector3 centre)
        {
            // Drops are spread before the first lands.
            WaitForSeconds gap = new WaitForSeconds(_span / _drops);
            // The global Unity random state is saved here and restored after the spots are picked,
            // so other code's random sequence is left as it was.
            UnityEngine.Random.State save = UnityEngine.Random.state;
            // The seed comes from the centre alone, so Fall and Shown pick the same spots for the
            // same centre and radius. For example, centre x 10, z 20 gives round(70 + 260) = seed
            // 330. The spots only line up when live.Built.Radius equals the shape radius times
            // size used in Show.
            UnityEngine.Random.InitState(Mathf.RoundToInt(centre.x * 7f + centre.z * 13f));
            List<Vector3> spots = new List<Vector3>();
            for (int i = 0; i < _drops; i++)
            {
                Vector2 flat = UnityEngine.Random.insideUnitCircle * live.Built.Radius;
                spots.Add(centre + new Vector3(flat.x, 0f, flat.y));
            }
            UnityEngine.Random.state = save;
            Character marked = live.Target;
            // The loop ends early once Shapes.Alive reports false for the caster, so the remaining
            // drops never strike.
            for (int i = 0; i < _drops && Shapes.Alive(player); i++)
            {
                yield return gap;
                // Drops 0, 3, 6 and so on go to the marked target's current position while it
                // still lives. All other drops use the precomputed spots, so about a third of the
                // rain follows the target.
                Vector3 at = i % 3 == 0 && marked != null && !marked.IsDead()
                    ? marked.transform.position
                    : spots[i];
                Signatures.Strike(player, live, at, _blast, live.Built.Damage, live.Built.Push);
            }
        }

        public override void Show(Character who, string element, Vector3 at, Vector3 dir, Color tone, float size)
        {
            ShapeInfo shape = Catalog.Shape(_id);
            // The radius falls back to 7 when the catalog has no shape for this id.
            MidgardApi.Run(Shown(element, at, Flat(dir), Hue(element, tone), shape != null ? shape.radius * size : 7f));
        }

        private IEnumerator Shown(string element, Vector3 centre, Vector3 way, Color hue, float radius)
        {
            Color shade = _serpents
                ? Color.Lerp(hue, SignatureFx.Serpent, 0.55f)
                : Color.Lerp(hue, SignatureFx.Ghost, 0.5f);
            // The ground ring lasts the full span and marks the area before any drop arrives.
            SignatureFx.Ring(SignatureFx.Ground(centre), radius, radius, shade, 0.6f, 0.22f, _span);
            UnityEngine.Random.State save = UnityEngine.Random.state;
            UnityEngine.Random.InitState(Mathf.RoundToInt(centre.x * 7f + centre.z * 13f));
            List<Vector3> spots = new List<Vector3>();
            for (int i = 0; i < _drops; i++)
            {
                Vector2 flat = UnityEngine.Random.insideUnitCircle * radius;
                spots.Add(centre + new Vector3(flat.x, 0f, flat.y));
            }
            UnityEngine.Random.state = save;

            WaitForSeconds gap = new WaitForSeconds(_span / _drops);
            for (int i = 0; i < _drops; i++)
            {
                yield return gap;
                Vector3 mouth = SignatureFx.Ground(spots[i]);
                // Each line starts 18 units up and 6 units back against the flattened facing, so
                // every drop comes in at the same slant.
                Vector3 sky = mouth - way * 6f + Vector3.up * 18f;
                if (_serpents)
                {
                    SignatureFx.Wave(sky, mouth, shade, SignatureFx.Light ? 0.35f : 0.6f, 0.55f, 2.2f);
                }
                else
                {
                    SignatureFx.Line(sky, mouth, shade, SignatureFx.Light ? 0.25f : 0.45f, 0.5f);
                }
                // In Light mode only even drops get an impact ring; otherwise every drop gets one.
                if (i % 2 == 0 || !SignatureFx.Light)
                {
                    SignatureFx.Ring(mouth, 0.2f, _blast + 0.4f, shade, 0.35f, 0.15f, 0f);
                }
                // Drops 0, 4, 8 and so on also play the element's hit effect.
                if (i % 4 == 0)
                {
                    SignatureFx.Hit(element, mouth, shade, 0.9f);
                }
            }
        }
    }

    /// <summary>Gleipnir: holds the struck in a chained circle until
    /// the count runs out.</summary>
    internal sealed class Gleipnir : SigBase
    {
        public override string Id { get { return "gleipnir"; } }

        /// <summary>
        /// The false argument is passed straight to Signatures.Target. SolMani passes true for the
        /// same call.
        /// </summary>
        public override string Ready(Player player, Live live)
        {
            return Signatures.Target(player, live, false);
        }

        public override bool Run(Player player, Live live)
        {
            Character struck = live.Target;
            // The target holds the Sealed status for live.Built.Time seconds, which is the
            // gameplay part of the binding.
            SigStatus.Hold(struck, SigStatus.Sealed, live.Built.Time);
            live.Struck++;
            // The vector's length carries the duration, at least 1.05. Show clamps it to 1.05–12,
            // so a Time of 8 draws 8 s of chains and a Time of 20 draws only 12 s.
            Signatures.Play(player, live, struck.transform.position, Flat(struck.transform.position - player.transform.position) * Mathf.Max(1.05f, live.Built.Time), 0f);
            return true;
        }

        public override void Show(Character who, string element, Vector3 at, Vector3 dir, Color tone, float size)
        {
            // The held character is found again on the viewing side by looking for the one nearest
            // a point one unit above the cast position, with 3 as the search range.
            Character held = SignatureFx.Nearest(at + Vector3.up, who, 3f);
            MidgardApi.Run(Chains(held, at, Hue(element, tone), Mathf.Clamp(dir.magnitude, 1.05f, 12f)));
        }

        private static IEnumerator Chains(Character held, Vector3 at, Color hue, float seconds)
        {
            Vector3 feet = SignatureFx.Ground(at);
            // Sizes come from the held character or fall back to reach 1 and height 1.8. For
            // example, a radius of 0.5 gives reach max(0.8, 0.9) = 0.9, so the outer rune ring
            // spans 3.5.
            float reach = held != null ? Mathf.Max(0.8f, held.GetRadius() + 0.4f) : 1f;
            float tall = held != null ? Mathf.Max(1.2f, held.GetHeight()) : 1.8f;
            SignatureFx.Ring(feet, reach + 2.6f, reach + 2.6f, SignatureFx.Rune, 0.6f, 0.25f, seconds);
            SignatureFx.Ring(feet, reach + 1.6f, reach + 1.6f, hue, 0.6f, 0.15f, seconds);
            float until = Time.time + seconds;
            float pulse = 0f;
            // The chains are redrawn every 0.35 s until time runs out or the held character dies.
            // A missing character only ends the loop by timeout.
            while (Time.time < until && (held == null || !held.IsDead()))
            {
                if (held != null)
                {
                    // The circle follows the held character's feet, so the chains move with it if
                    // it is pushed.
                    feet = SignatureFx.Ground(held.transform.position);
                }
                Vector3 chest = feet + Vector3.up * tall * 0.5f;
                // Staffs rise from the circle, each chained to the chest.
                for (int i = 0; i < 4; i++)
                {
                    // Four staffs at quarter turns, turned by 0.4 rad so they do not sit on the
                    // axes.
                    float yaw = i * Mathf.PI * 0.5f + 0.4f;
                    Vector3 foot = feet + new Vector3(Mathf.Cos(yaw), 0.1f, Mathf.Sin(yaw)) * (reach + 2.6f);
                    SignatureFx.Line(foot, foot + Vector3.up * 0.9f, SignatureFx.Rune, 0.3f, 0.45f);
                    Vector3 prev = foot + Vector3.up * 0.2f;
                    for (int step = 1; step <= 6; step++)
                    {
                        // Six links per chain, bowed upward by a sine arc that peaks 0.35 units
                        // high at the middle link.
                        Vector3 node = Vector3.Lerp(foot, chest, step / 6f)
                            + Vector3.up * Mathf.Sin(step / 6f * Mathf.PI) * 0.35f;
                        SignatureFx.Line(prev, node, step % 2 == 0 ? SignatureFx.Rune : hue, 0.38f, 0.45f);
                        prev = node;
                    }
                }
                // Three loops of ten links around the held one.
                for (int band = 0; band < 3; band++)
                {
                    // Bands sit at 25 %, 50 % and 75 % of the height, which is 0.45, 0.9 and 1.35
                    // for a height of 1.8.
                    float height = tall * (0.25f + 0.25f * band);
                    // Each loop starts at angle 0, and link 10 lands back at a full turn, so the
                    // ten segments close the loop. The small sine term makes it weave up and down.
                    Vector3 last = feet + new Vector3(reach, height, 0f);
                    for (int n = 1; n <= 10; n++)
                    {
                        float yaw = n * Mathf.PI * 2f / 10f;
                        Vector3 node = feet + new Vector3(
                            Mathf.Cos(yaw) * reach,
                            height + Mathf.Sin(yaw * 2f) * 0.08f,
                            Mathf.Sin(yaw) * reach);
                        SignatureFx.Line(last, node, n % 2 == 0 ? SignatureFx.Rune : hue, 0.3f, 0.45f);
                        last = node;
                    }
                }
                // pulse starts at 0, so the first pass always pulses; after that it fires at most
                // once per second.
                if (Time.time >= pulse)
                {
                    pulse = Time.time + 1f;
                    SignatureFx.Ring(feet, reach + 2.4f, reach * 0.8f, SignatureFx.Rune, 0.5f, 0.35f, 0f);
                    SignatureFx.Hit("megin", chest, SignatureFx.Rune, 0.7f);
                }
                yield return new WaitForSeconds(0.35f);
            }
        }
    }

    /// <summary>Sol and Mani: marks two targets as sun and moon;
    /// brought together they burst.</summary>
    internal sealed class SolMani : SigBase
    {
        /// <summary>
        /// Each mark lasts 20 s from the cast that set it.
        /// </summary>
        private const float Lasting = 20f;
        /// <summary>
        /// Sun and moon burst together when they come within 8 units of each other.
        /// </summary>
        private const float Reach = 8f;
        /// <summary>
        /// The marks, their expiry times and the Live used for burst damage are static, so every
        /// cast and every handler sees one shared pair.
        /// </summary>
        private static Character _sun;
        private static Character _moon;
        private static float _sunUntil;
        private static float _moonUntil;
        private static Live _live;
        private static float _glowAt;
        private bool _hooked;

        public override string Id { get { return "solmani"; } }

        public override string Ready(Player player, Live live)
        {
            return Signatures.Target(player, live, true);
        }

        public override bool Run(Player player, Live live)
        {
            Hook();
            _live = live;
            // A cast takes the sun slot when it is empty, dead or expired; otherwise it takes the
            // moon. While the sun holds, each new cast replaces the moon.
            bool takesSun = _sun == null || _sun.IsDead() || Time.time > _sunUntil;
            if (takesSun)
            {
                _sun = live.Target;
                _sunUntil = Time.time + Lasting;
            }
            else
            {
                _moon = live.Target;
                _moonUntil = Time.time + Lasting;
            }
            // Signatures.NoCooldown gets the slot only on a sun cast and -1 on a moon cast.
            Signatures.NoCooldown(takesSun ? live.Slot : -1);
            live.Struck++;
            // A length of 1 means sun and 2 means moon. Burst sends 3, and Show reads these back.
            Signatures.Play(player, live, live.Target.transform.position, Vector3.forward * (takesSun ? 1f : 2f), 0f);
            return true;
        }

        private void Hook()
        {
            if (_hooked)
            {
                return;
            }
            _hooked = true;
            Signatures.Ticks.Add(Tick);
            Signatures.Hurts.Add(Hurt);
            // The Forgets handler drops both marks and the stored Live, so Tick, Hurt and Burst do
            // nothing until the next cast.
            Signatures.Forgets.Add(() => { _sun = null; _moon = null; _live = null; });
        }

        private static bool Alive(Character who, float until)
        {
            return who != null && !who.IsDead() && Time.time < until;
        }

        private static void Tick(float dt)
        {
            if (_live == null)
            {
                return;
            }
            bool sun = Alive(_sun, _sunUntil);
            bool moon = Alive(_moon, _moonUntil);
            // The mark glows are redrawn at most every 0.6 s, not every tick.
            if (Time.time >= _glowAt)
            {
                _glowAt = Time.time + 0.6f;
                if (sun)
                {
                    SignatureFx.Ring(SignatureFx.Ground(_sun.transform.position), 0.9f, 0.9f, SignatureFx.Rune, 0.6f, 0.08f, 0f);
                }
                if (moon)
                {
                    SignatureFx.Ring(SignatureFx.Ground(_moon.transform.position), 0.9f, 0.9f, SignatureFx.Moon, 0.6f, 0.08f, 0f);
                }
            }
            if (sun && moon && Vector3.Distance(_sun.transform.position, _moon.transform.position) <= Reach)
            {
                // They have met: the light breaks outward.
                Burst(_sun);
                // If one character carries both marks, it bursts once, not twice.
                if (_moon != _sun)
                {
                    Burst(_moon);
                }
                // Both marks are cleared after the meeting, so the pair bursts only once. _live is
                // kept for later casts.
                _sun = null;
                _moon = null;
            }
        }

        /// <summary>
        /// The sun is checked first and the method returns after its burst. An attacker holding
        /// both marks therefore spends only the sun.
        /// </summary>
        private static void Hurt(HitData hit)
        {
            // A marked attacker that strikes spends its mark in one burst.
            if (_live == null || hit.m_attacker.IsNone())
            {
                return;
            }
            Character attacker = hit.GetAttacker();
            if (attacker != null && attacker == _sun && Alive(_sun, _sunUntil))
            {
                Burst(_sun);
                _sun = null;
                return;
            }
            if (attacker != null && attacker == _moon && Alive(_moon, _moonUntil))
            {
                Burst(_moon);
                _moon = null;
            }
        }

        private static void Burst(Character who)
        {
            // Damage is dealt as the local player, using the damage and push of the Live saved at
            // the last cast, in a fixed radius of 4.
            Player player = Player.m_localPlayer;
            if (player == null || who == null || _live == null)
            {
                return;
            }
            Signatures.Strike(player, _live, who.transform.position, 4f, _live.Built.Damage, _live.Built.Push);
            Signatures.Play(player, _live, who.transform.position, Vector3.forward * 3f, 0f);
        }

        public override void Show(Character who, string element, Vector3 at, Vector3 dir, Color tone, float size)
        {
            // The mark is read from the vector's length, rounded and clamped to 1–3. A length of 2
            // draws the moon mark, and anything of 2.5 or more draws the burst.
            int mark = Mathf.Clamp(Mathf.RoundToInt(dir.magnitude), 1, 3);
            Vector3 feet = SignatureFx.Ground(at);
            Color hue = Hue(element, tone);
            if (mark == 3)
            {
                SignatureFx.Ring(feet, 0.4f, 3f, SignatureFx.Rune, 0.6f, 0.35f, 0f);
                SignatureFx.Ring(feet, 0.3f, 2.2f, SignatureFx.Moon, 0.5f, 0.2f, 0f);
                SignatureFx.Hit("fire", feet + Vector3.up * 0.8f, SignatureFx.Rune, 0.6f);
                SignatureFx.Hit("frost", feet + Vector3.up * 1.2f, SignatureFx.Moon, 0.6f);
                for (int i = 0; i < 6; i++)
                {
                    float yaw = i * Mathf.PI / 3f;
                    Vector3 direction = new Vector3(Mathf.Cos(yaw), 0.3f, Mathf.Sin(yaw));
                    SignatureFx.Line(feet + Vector3.up * 0.8f, feet + Vector3.up * 0.8f + direction * 2.4f, i % 2 == 0 ? SignatureFx.Rune : SignatureFx.Moon, 0.18f, 0.5f);
                }
                return;
            }
            Color chosen = mark == 1 ? SignatureFx.Rune : SignatureFx.Moon;
            SignatureFx.Ring(feet, 2f, 0.9f, chosen, 0.5f, 0.15f, 0f);
            for (int i = 0; i < 6; i++)
            {
                float yaw = i * Mathf.PI / 3f;
                Vector3 direction = new Vector3(Mathf.Cos(yaw), 0f, Mathf.Sin(yaw));
                SignatureFx.Line(feet + Vector3.up * 2.4f + direction * 0.3f, feet + Vector3.up * 2.4f + direction * (mark == 1 ? 0.8f : 0.5f), chosen, 0.08f, 0.8f);
            }
        }
    }

    /// <summary>Nornahlutr: lends a random weapon, equips it until the
    /// time is out, and takes it back afterwards.</summary>
    internal sealed class Nornahlutr : SigBase
    {
        // One small stair per weapon kind, from the first tier to the last.
        private static readonly string[][] Weapons = new string[][]
        {
            new string[] { "SwordBronze", "SwordIron", "SwordSilver", "SwordBlackmetal" },
            new string[] { "MaceBronze", "MaceIron", "MaceSilver", "MaceNeedle" },
            new string[] { "SpearBronze", "SpearElderbark", "SpearWolfFang", "SpearCarapace" },
            new string[] { "BowFineWood", "BowHuntsman", "BowDraugrFang", "BowSpineSnap" },
        };

        // The sword is the favourite, the mace and spear common,
        // the bow the rarest.
        private static readonly int[] Weights = new int[] { 35, 25, 25, 15 };
        private static readonly string[] Twists = new string[] { "fire", "lightning", "frost", "spirit" };

        // Written into the item so a relog does not leave an expired
        // blade behind; the sweep is the second half of the clock.
        internal const string Marker = "MPL_norn";
        /// <summary>
        /// Time of the next timed sweep; Tick moves it forward one second at a time.
        /// </summary>
        private static float _sweepAt;

        private bool _hooked;

        public override string Id { get { return "nornahlutr"; } }

        /// <summary>The weapon kind the seed picks, by weight.</summary>
        internal static int Roll(int seed)
        {
            int total = 0;
            foreach (int weight in Weights)
            {
                total += weight;
            }
            // The seed is folded into 0–99, since the weights sum to 100, and weights are
            // subtracted until the count goes negative. Seed 42 gives 42 − 35 = 7, then 7 − 25 =
            // −18, so index 1 (mace). Seed 0 gives the sword.
            int cast = Mathf.Abs(seed) % total;
            for (int i = 0; i < Weights.Length; i++)
            {
                cast -= Weights[i];
                if (cast < 0)
                {
                    return i;
                }
            }
            return 0;
        }

        /// <summary>The tier earned by the bosses defeated.</summary>
        internal static int TierOf(int bosses)
        {
            // 0–1 bosses give tier 0, 2–3 give tier 1, exactly 4 give tier 2, and 5 or more give
            // tier 3. A negative count also gives tier 0.
            return bosses >= 2 ? (bosses >= 4 ? (bosses >= 5 ? 3 : 2) : 1) : 0;
        }

        public override bool Run(Player player, Live live)
        {
            // Tick is registered on this instance's first cast only.
            if (!_hooked)
            {
                _hooked = true;
                Signatures.Ticks.Add(Tick);
            }
            // One borrowed blade at a time: a fresh roll takes the
            // hand back before handing it again.
            Sweep(player, true);
            int index = Roll(UnityEngine.Random.Range(0, 100000));
            // PowerRules.Bosses may be unset, in which case the lowest tier is used.
            int earned = PowerRules.Bosses != null ? PowerRules.Bosses() : 0;
            string weapon = Weapons[index][TierOf(earned)];
            Inventory inventory = player.GetInventory();
            // The cast is refused when there is no inventory, no ObjectDB, no item prefab for the
            // rolled name, or no free slot.
            if (inventory == null || ObjectDB.instance == null || ObjectDB.instance.GetItemPrefab(weapon) == null
                || !inventory.HaveEmptySlot())
            {
                // Refused when there is no room for the weapon.
                return SigBase.Refuse("lodge_cast_sig_norn_full");
            }
            // The stamp is the absolute expiry in whole seconds on the current clock. Time.time
            // 512.7 with a Time of 60 gives "573".
            string stamp = (Time.time + live.Built.Time).ToString("0", CultureInfo.InvariantCulture);
            ItemDrop.ItemData item = inventory.AddItem(weapon, 1, 1, 0, 0L, "", false, false);
            if (item == null)
            {
                // The hand turned away; refused, like a full pouch.
                return SigBase.Refuse("lodge_cast_sig_norn_full");
            }
            item.m_customData[Marker] = stamp;
            // The borrowed weapon is equipped at once. Sweep unequips it before removing it.
            player.EquipItem(item, true);
            // Only the bow row (index 3) brings 20 flint arrows, and only if another slot is still
            // free. They carry the same stamp, so they leave together with the bow.
            if (index == 3 && inventory.HaveEmptySlot())
            {
                // The bow comes with a few arrows, borrowed too.
                ItemDrop.ItemData arrow = inventory.AddItem("ArrowFlint", 20, 1, 0, 0L, "", false, false);
                if (arrow != null)
                {
                    arrow.m_customData[Marker] = stamp;
                }
            }
            // The spell's element follows the weapon kind through Twists, which uses the same
            // index order as Weapons.
            live.Element = Blows.ElementOf(Twists[index]);
            Riders.Add(live, live.Built.Time, false, false, -1);
            SigBase.Say(player, "lodge_cast_sig_norn_" + index);
            // transform.forward is a unit vector, so the length is exactly 1 + index. Show
            // subtracts 1 and clamps to 0–3; the bow sends 4 and reads back 3.
            Signatures.Play(player, live, player.GetCenterPoint(), player.transform.forward * (1f + index), 0f);
            return true;
        }

        private static void Tick(float dt)
        {
            if (Time.time < _sweepAt)
            {
                return;
            }
            // Timed sweeps run at most once per second and remove only expired or stale items.
            _sweepAt = Time.time + 1f;
            Sweep(Player.m_localPlayer, false);
        }

        /// <summary>Takes back the lent blades; the expired ones always,
        /// the rest only when a fresh cast begs the hand back.</summary>
        internal static void Sweep(Player player, bool all)
        {
            Inventory inventory = player != null ? player.GetInventory() : null;
            if (inventory == null)
            {
                return;
            }
            // Matches are gathered first and removed in a second pass, so the inventory is not
            // changed while its items are being enumerated.
            List<ItemDrop.ItemData> gave = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                string stamp;
                if (item == null || item.m_customData == null || !item.m_customData.TryGetValue(Marker, out stamp))
                {
                    continue;
                }
                float until;
                // An item is taken back when every item must go, when its stamp cannot be parsed,
                // when the expiry has passed, or when the expiry lies more than 600 s ahead. The
                // last case catches a stamp left over from a clock that has since started over.
                if (all || !float.TryParse(stamp, NumberStyles.Float, CultureInfo.InvariantCulture, out until)
                    || Time.time >= until || until - Time.time > 600f)
                {
                    gave.Add(item);
                }
            }
            foreach (ItemDrop.ItemData item in gave)
            {
                if (item.m_equipped)
                {
                    player.UnequipItem(item, false);
                }
                inventory.RemoveItem(item);
            }
        }

        public override void Show(Character who, string element, Vector3 at, Vector3 dir, Color tone, float size)
        {
            int index = Mathf.Clamp(Mathf.RoundToInt(dir.magnitude) - 1, 0, 3);
            Color hue = Spectacle.Hue(Twists[index], tone);
            MidgardApi.Run(SignatureFx.Spin(who.transform, new Vector3(0f, 1.3f, 0.9f), 0.8f, hue, 1.1f));
            SignatureFx.Look("flourish_smid", at, tone, 0.8f, 1.5f, null);
            SignatureFx.Hit(Twists[index], SignatureFx.HandOf(who), hue, 0.7f);
            MidgardApi.Run(Threads(who, hue));
        }

        private static IEnumerator Threads(Character who, Color hue)
        {
            Vector3 feet = SignatureFx.Ground(who.transform.position);
            Color[] norns = new Color[] { SignatureFx.Rune, hue, SignatureFx.Moon };
            // The mark the working begins on the ground...
            Layers.Glyph(feet, hue, 1.8f, 1.6f, 0.55f, null);
            Layers.Disc(feet, hue, 1.6f, 1.2f, 0.25f);
            // Light mode draws the threads in 5 segments instead of 9. At 0.04 s per segment, the
            // full weave takes about 0.2 s or 0.36 s.
            int parts = SignatureFx.Light ? 5 : 9;
            Vector3[] last = new Vector3[3];
            for (int n = 0; n < 3; n++)
            {
                float yaw = n * Mathf.PI * 2f / 3f;
                // The three threads start a third of a turn apart on a circle of radius 1.6 around
                // the feet.
                last[n] = feet + new Vector3(Mathf.Cos(yaw), 0.1f, Mathf.Sin(yaw)) * 1.6f;
            }
            for (int i = 1; i <= parts; i++)
            {
                if (who == null)
                {
                    yield break;
                }
                float along = (float)i / parts;
                Vector3 hand = SignatureFx.HandOf(who);
                for (int n = 0; n < 3; n++)
                {
                    // Each thread turns a further three-quarter turn as it rises, while its circle
                    // shrinks to zero. All three therefore meet at the hand on the last segment.
                    float yaw = n * Mathf.PI * 2f / 3f + along * Mathf.PI * 1.5f;
                    float radius = 1.6f * (1f - along);
                    Vector3 node = Vector3.Lerp(feet + Vector3.up * 0.1f, hand, along)
                        + new Vector3(Mathf.Cos(yaw), 0f, Mathf.Sin(yaw)) * radius;
                    SignatureFx.Line(last[n], node, norns[n], 0.07f, 0.8f);
                    last[n] = node;
                }
                yield return new WaitForSeconds(0.04f);
            }
            // ...and the threads gather in the caster's hand.
            if (who != null)
            {
                Vector3 at = SignatureFx.HandOf(who);
                Layers.Flash(at, hue, 1.3f, 0.35f);
                Layers.Lamp(at, hue, 0.8f, 3f, 0.8f);
            }
        }
    }

    /// <summary>Draugþráll: raises the last fallen nearby as a tamed
    /// echo that follows the caster for a while.</summary>
    internal sealed class Draugthraell : SigBase
    {
        public override string Id { get { return "draugthraell"; } }

        public override string Ready(Player player, Live live)
        {
            // Returns an empty string when a fallen one is found near the caster, and the
            // no-fallen key otherwise.
            return Signatures.LastFallen(player.transform.position) != null
                ? "" : "lodge_cast_sig_no_fallen";
        }

        public override bool Run(Player player, Live live)
        {
            Fallen fallen = Signatures.LastFallen(player.transform.position);
            // The prefab is looked up by the fallen one's stored prefab name. The cast is refused
            // if the prefab is missing or lacks a Character.
            GameObject prefab = fallen != null && ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(fallen.Prefab) : null;
            if (prefab == null || prefab.GetComponent<Character>() == null)
            {
                return SigBase.Refuse("lodge_cast_sig_no_fallen");
            }
            // The echo appears 0.2 units above where the fallen one lay and faces the caster.
            GameObject clone = UnityEngine.Object.Instantiate(prefab, fallen.At + Vector3.up * 0.2f,
                Quaternion.LookRotation(Flat(player.transform.position - fallen.At)));
            Character echo = clone.GetComponent<Character>();
            if (echo == null)
            {
                UnityEngine.Object.Destroy(clone);
                return SigBase.Refuse("lodge_cast_sig_no_fallen");
            }
            // The level is kept within 1–3 whatever the fallen one had.
            echo.SetLevel(Mathf.Clamp(fallen.Level, 1, 3));
            echo.SetTamed(true);
            MonsterAI brain = clone.GetComponent<MonsterAI>();
            if (brain != null)
            {
                brain.SetFollowTarget(player.gameObject);
            }
            Signatures.Consume(fallen);
            // The echo's life is live.Built.Time clamped to 5–120 s, so a Time of 200 lasts 120 s.
            MidgardApi.Run(Fade(echo, live.Built.Time));
            Signatures.Play(player, live, fallen.At, player.transform.forward * Mathf.Max(1.05f, live.Built.Time), 0f);
            return true;
        }

        private static IEnumerator Fade(Character risen, float seconds)
        {
            yield return new WaitForSeconds(Mathf.Clamp(seconds, 5f, 120f));
            if (risen == null || risen.IsDead())
            {
                yield break;
            }
            ZNetView netView = risen.GetComponent<ZNetView>();
            // Only the network owner of the echo removes it. On other clients the coroutine ends
            // without acting.
            if (netView != null && netView.IsValid() && netView.IsOwner())
            {
                SignatureFx.Look("wear_hand", risen.GetCenterPoint(), SignatureFx.Ghost, 1f, 1.5f, null);
                ZNetScene.instance.Destroy(risen.gameObject);
            }
        }

        public override void Show(Character who, string element, Vector3 at, Vector3 dir, Color tone, float size)
        {
            Vector3 feet = SignatureFx.Ground(at);
            Color hue = Color.Lerp(SignatureFx.Ghost, tone, 0.3f);
            SignatureFx.Ring(feet, 2.5f, 0.4f, hue, 0.8f, 0.2f, 0f);
            SignatureFx.Burst("spirit", feet, hue, 1.1f);
            Layers.Glyph(feet, hue, 2.2f, 2.4f, 0.5f, null);
            Layers.Motes(feet, hue, 1.3f, 18, 1.8f, 0f, null);
            // Shafts sit 60° apart, so the 3 in Light mode cover only half the circle and the 6
            // otherwise close it.
            int shafts = SignatureFx.Light ? 3 : 6;
            for (int i = 0; i < shafts; i++)
            {
                float yaw = i * Mathf.PI / 3f;
                SignatureFx.Wave(feet + new Vector3(Mathf.Cos(yaw), 0f, Mathf.Sin(yaw)) * 1.4f, feet + Vector3.up * 2.2f, hue, 0.12f, 0.9f, 0.4f);
            }
            // Run sends the Time as the length (at least 1.05), and the shroud keeps at most 60 s
            // of it.
            MidgardApi.Run(Shroud(feet, hue, Mathf.Clamp(dir.magnitude, 1.05f, 60f)));
        }

        private static IEnumerator Shroud(Vector3 feet, Color hue, float seconds)
        {
            // The short wait gives the spawned echo time to appear before the nearest character is
            // looked up.
            yield return new WaitForSeconds(0.3f);
            Character risen = SignatureFx.Nearest(feet + Vector3.up, null, 3f);
            if (risen != null)
            {
                SignatureFx.Look("wear_hand", risen.GetCenterPoint(), hue, 0.8f, seconds, risen.transform);
            }
        }
    }

    /// <summary>Valkyrjudans: wings while the blessing lasts, and each
    /// evade in that time refunds stamina.</summary>
    internal sealed class Valkyrjudans : SigBase
    {
        /// <summary>
        /// Stamina given back for each dodge that starts while the Dance status is active.
        /// </summary>
        private const float Refund = 12f;
        /// <summary>
        /// Whether the local player was dodging on the previous tick. It is shared by all
        /// instances, since Tick is static.
        /// </summary>
        private static bool _dodging;
        private bool _hooked;

        public override string Id { get { return "valkyrjudans"; } }

        public override bool Run(Player player, Live live)
        {
            if (!_hooked)
            {
                _hooked = true;
                Signatures.Ticks.Add(Tick);
            }
            // Dance must match the status Tick checks with Has.
            SigStatus.Grant(player, SigStatus.Dance, 1f, live.Built.Time);
            Riders.Add(live, live.Built.Time, false, true, -1);
            Signatures.Play(player, live, player.transform.position, player.transform.forward * Mathf.Max(1.05f, live.Built.Time), 0f);
            return true;
        }

        private static void Tick(float dt)
        {
            Player player = Player.m_localPlayer;
            bool dodging = player != null && player.InDodge();
            // Refunds only on the tick where InDodge turns from false to true. A dodge spanning
            // many ticks pays 12 once.
            if (dodging && !_dodging && SigStatus.Has(player, SigStatus.Dance))
            {
                // The evade is refunded once per leap, not per frame.
                player.AddStamina(Refund);
            }
            _dodging = dodging;
        }

        public override void Show(Character who, string element, Vector3 at, Vector3 dir, Color tone, float size)
        {
            Color hue = Color.Lerp(Hue(element, tone), Color.white, 0.35f);
            // The wings last the length of the direction vector, clamped to 1.05–20 s.
            MidgardApi.Run(Wings(who, hue, Mathf.Clamp(dir.magnitude, 1.05f, 20f)));
        }

        private static IEnumerator Wings(Character who, Color hue, float seconds)
        {
            float until = Time.time + seconds;
            while (Time.time < until && who != null && !who.IsDead())
            {
                Vector3 back = -who.transform.forward;
                Vector3 right = who.transform.right;
                Vector3 shoulders = who.transform.position + Vector3.up * 1.5f + back * 0.2f;
                // Wing flutter is a sine of game time, lifting and lowering the top feathers by up
                // to 0.25 units.
                float flut = Mathf.Sin(Time.time * 5f) * 0.25f;
                int laminae = SignatureFx.Light ? 2 : 4;
                for (int side = -1; side <= 1; side += 2)
                {
                    Vector3 root = shoulders + right * 0.25f * side;
                    for (int i = 0; i < laminae; i++)
                    {
                        // step runs from 0 at the top feather to 1 at the bottom one. The Max
                        // guard keeps the divisor at least 1. With 4 feathers, step is 0, ⅓, ⅔ and
                        // 1, and reach falls from 1.9 to 0.9.
                        float step = (float)i / Mathf.Max(1, laminae - 1);
                        float reach = Mathf.Lerp(1.9f, 0.9f, step);
                        Vector3 sweep = right * side * Mathf.Lerp(1f, 0.55f, step)
                            + Vector3.up * Mathf.Lerp(0.55f + flut, -0.7f, step)
                            + back * Mathf.Lerp(0.35f, 0.7f, step);
                        // The sweep is normalised, so only reach sets feather length; the three
                        // blended axes set only its angle.
                        Vector3 tip = root + sweep.normalized * reach;
                        SignatureFx.Line(root, tip, new Color(hue.r, hue.g, hue.b, Mathf.Lerp(0.5f, 0.3f, step)), Mathf.Lerp(0.09f, 0.06f, step), 0.4f);
                    }
                }
                yield return new WaitForSeconds(0.25f);
            }
        }
    }
}
