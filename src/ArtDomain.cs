/*
 * Runs a configurable close-combat art: Run reads which keys the art's data holds and picks one of
 * six strike shapes, checking them in a fixed order, and hands any timed shape to Off.Run as a
 * coroutine. Swing is the shared finish: the charged three-mode strike and the wound-up strike
 * both end by yielding into it. Swing and Dive add the art's slot to a static Busy set and remove
 * it in a finally block; Ready refuses the art while its slot is there. Every visual goes through
 * Off.Play with a step code, which comes back to Show to be drawn. ArtZone is a plain holder of a
 * held patch of ground.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MidgardPlus.Actives;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>A close strike of several shapes - a plain swing, a charged choice of three, a wound-up swing,
    /// a strike at a point, a whirl and a diving slam.</summary>
    internal sealed class MeleeKind : OffenceKind
    {
        /// <summary>
        /// Off.Next picks an index below Modes.Length, and Three switches on the chosen name, so
        /// these strings must match the case labels there.
        /// </summary>
        private static readonly string[] Modes = { "fist", "blast", "blade" };
        /// <summary>
        /// Shared between the Play calls and Show.
        /// </summary>
        private const int StepSwing = 0, StepLand = 1, StepSpin = 2, StepPoint = 3, StepJaws = 4, StepWind = 5;

        /// <summary>One only at a time - pressed again it answers softly.</summary>
        private static readonly HashSet<int> Busy = new HashSet<int>();

        /// <summary>
        /// Identifier under which this kind is looked up.
        /// </summary>
        public override string Id { get { return "melee_strike"; } }

        /// <summary>
        /// Returns an empty string when the art may run, otherwise a message key for the first
        /// failing check: a missing prerequisite art, a strike already in progress on this slot, or
        /// a dive tried while swimming or attached.
        /// </summary>
        public override string Ready(Player player, Live live, ArtInfo art)
        {
            string needs = art.S("needs", "");
            if (needs.Length > 0 && !Off.Knows(player, needs)) return "lodge_arts_b_needs_art";
            if (Busy.Contains(live.Slot)) return "lodge_arts_b_busy";
            // Only arts with a perMetre key, which Run sends to Dive, are barred while swimming or
            // attached.
            if (art.Has("perMetre") && (((Character)player).IsSwimming() || ((Character)player).IsAttached()))
                return "lodge_cast_cannot_move";
            return "";
        }

        /// <summary>
        /// The key order decides the shape when an art carries several keys: perMetre beats modes,
        /// modes beats perTurn, and so on. An art with none of them gets the plain swing with
        /// coefficient 1 (unless given), reach 2.6 and an 80 degree cone.
        /// </summary>
        public override bool Run(Player player, Live live, ArtInfo art)
        {
            Off.Prime(live, art);
            if (art.Has("perMetre")) { Off.Run(Dive(player, live, art)); return true; }
            if (art.Has("modes"))    { Off.Run(Three(player, live, art)); return true; }
            if (art.Has("perTurn"))  { Off.Run(Wind(player, live, art)); return true; }
            if (art.B("atPoint", false)) { Far(player, live, art); return true; }
            if (art.Has("time") && art.Has("tick")) { Off.Run(Whirl(player, live, art)); return true; }
            Off.Run(Swing(player, live, art, Damage(player, live, art, art.F("coef", 1f)), art.F("reach", 2.6f), 80f, "megin"));
            return true;
        }

        /// <summary>
        /// Status id that Damage checks for when the art sets needsFocus.
        /// </summary>
        private const int Ofrefli = 18;

        private static float Damage(Player player, Live live, ArtInfo art, float coef)
        {
            // A positive built damage replaces the coefficient-based hit outright, so coef has no
            // effect then. Example: a built damage of 40 without the needed status becomes 20.
            float baseHit = live.Built.Damage > 0f ? live.Built.Damage : Off.Hit(live, art, coef);
            // Without Ofrefli raised the strike still lands, but at half power.
            if (art.B("needsFocus", false) && !Statuses.Has(player, Ofrefli))
            {
                Off.Say(player, "lodge_arts_b_no_focus");
                return baseHit * 0.5f;
            }
            return baseHit;
        }

        /// <summary>The strike proper - wind, the blade lands on its own schedule, the spread answering.</summary>
        private IEnumerator Swing(Player player, Live live, ArtInfo art, float damage, float reach, float angle, string mode)
        {
            // Marking the slot busy makes Ready refuse a second press until the finally block
            // below removes it.
            Busy.Add(live.Slot);
            try
            {
                player.StartAttack(null, false);
                Vector3 way = Off.Flat(Off.Look(player));
                // The target is fixed before the 0.22 s wind-up, so turning during the wind-up
                // does not change who is aimed at.
                Character aimed = live.Target != null && !live.Target.IsDead() ? live.Target : Blows.Aimed(player, reach + 1.5f, live.HitPlayers);

                // Arts with a clamp key draw the jaws shape instead of the crescent.
                Off.Play(player, art, art.Has("clamp") ? StepJaws : StepSwing, player.GetCenterPoint(), way * reach, reach);
                yield return new WaitForSeconds(0.22f);
                // If the player died during the wind-up, nothing lands.
                if (!Off.Alive(player)) yield break;

                var hit = new List<Character>();
                // The cone reaches 0.8 m past the nominal reach.
                Off.Cone(player, player.transform.position, way, reach + 0.8f, angle, hit);
                // The aimed target is added even outside the cone when it is close enough.
                // Example: reach 2.6 and a target radius of 0.5 allow 2.6 + 0.5 + 1.2 = 4.3 m. The
                // Contains check keeps it from being struck twice.
                if (aimed != null && !aimed.IsDead() && !hit.Contains(aimed)
                    && Vector3.Distance(aimed.transform.position, player.transform.position) <= reach + aimed.GetRadius() + 1.2f)
                    hit.Add(aimed);

                foreach (Character who in hit) Land(player, live, art, who, damage, way, mode);
                // The rock hit is centred 80 percent of the way along the reach and 1 m up, with
                // its own damage scale.
                if (art.B("breaksRock", false))
                    Rocks(player, player.transform.position + way * (reach * 0.8f) + Vector3.up, 2.5f, damage * art.F("mineBonus", 1f));
            }
            finally { Busy.Remove(live.Slot); }
        }

        /// <summary>
        /// Applies one hit and all of its side effects to one creature. The drop list is taken
        /// before the strike, while the creature is still whole.
        /// </summary>
        private void Land(Player player, Live live, ArtInfo art, Character who, float damage, Vector3 way, string mode)
        {
            // Drops are only generated when the art grants extra hide.
            var drops = art.F("extraHide", 0f) > 0f ? Drops(who) : null;
            Vector3 where = who.transform.position;
            Off.Strike(player, live, who, damage, live.Built.Push, way);
            Off.Play(player, art, StepPoint, who.GetCenterPoint(), way, 0.6f);

            if (art.F("poison", 0f) > 0f)
                Off.Typed(player, live, who, HitData.DamageType.Lightning, damage * art.F("poison", 0f) * 3f, 0f, way);
            // The blade mode adds 0.2 to the bleed factor, so it bleeds even when the art sets
            // none.
            float bleed = art.F("bleed", 0f) + (mode == "blade" ? 0.2f : 0f);
            if (bleed > 0f) Off.Run(VolleyKind.Chew(player, live, art, who, damage * bleed, 1f, 3f, SignatureFx.Blood));
            // Stun, paralyse and clamp do not stack; the longest of the three is used.
            float held = Mathf.Max(art.F("stun", 0f), Mathf.Max(art.F("paralyse", 0f), art.F("clamp", 0f)));
            // Bosses are never held or staggered.
            if (held > 0f && !who.IsBoss())
            {
                Statuses.Hold(who, Statuses.Fettered, 1f, held);
                who.Stagger(way);
                Off.Run(OffenceFx.Bound(who, Off.Hue(art, Off.Tone(live)), held));
            }
            // The default of 0.2 is never used here, because this line only runs when armorBreak
            // is above zero.
            if (art.F("armorBreak", 0f) > 0f) Statuses.Hold(who, Statuses.Marked, art.F("armorBreak", 0.2f), 8f);
            // Reports the level (at least 1) and health as a rounded percentage. Example: 30 of
            // 120 health reads 25. Max(1, ...) avoids dividing by zero.
            if (art.B("readTarget", false))
                Off.Say(player, "lodge_arts_b_read", Mathf.Max(1, who.GetLevel()), Mathf.RoundToInt(100f * who.GetHealth() / Mathf.Max(1f, who.GetMaxHealth())));
            if (drops != null) Off.Run(Hide(who, drops, where, art.F("extraHide", .5f)));
        }

        /// <summary>
        /// Returns null when there is no CharacterDrop component or when generating the list
        /// throws, and Land then skips the extra hide.
        /// </summary>
        private static List<KeyValuePair<GameObject, int>> Drops(Character who)
        {
            CharacterDrop drop = who != null ? who.GetComponent<CharacterDrop>() : null;
            if (drop == null) return null;
            try { return drop.GenerateDropList(); } catch (Exception) { return null; }
        }

        /// <summary>
        /// Waits 0.4 s and then gives up if the creature still lives. After that, only drops whose
        /// prefab name contains Hide, Leather, Pelt or Scale (a case-sensitive ordinal match) are
        /// copied at the spot where it was struck.
        /// </summary>
        private static IEnumerator Hide(Character who, List<KeyValuePair<GameObject, int>> drops, Vector3 at, float extra)
        {
            yield return new WaitForSeconds(0.4f);
            // A destroyed creature (null) counts as dead here, so the copies still spawn.
            if (who != null && !who.IsDead() && who.GetHealth() > 0f) yield break;
            foreach (KeyValuePair<GameObject, int> drop in drops)
            {
                string name = drop.Key != null ? drop.Key.name : "";
                if (name.IndexOf("Hide", StringComparison.Ordinal) < 0 && name.IndexOf("Leather", StringComparison.Ordinal) < 0
                    && name.IndexOf("Pelt", StringComparison.Ordinal) < 0 && name.IndexOf("Scale", StringComparison.Ordinal) < 0)
                    continue;
                // At least one copy per matching drop. Example: 3 hides × 0.5 rounds to 2.
                int count = Mathf.Max(1, Mathf.RoundToInt(drop.Value * extra));
                for (int i = 0; i < count; i++)
                    UnityEngine.Object.Instantiate(drop.Key, at + Vector3.up * .6f + UnityEngine.Random.insideUnitSphere * 0.4f, Quaternion.identity);
            }
        }

        /// <summary>
        /// Deals pickaxe damage at tool tier 4 to each mineable rock collider in the sphere.
        /// </summary>
        private static void Rocks(Player player, Vector3 at, float radius, float damage)
        {
            foreach (Collider col in Physics.OverlapSphere(at, radius, Blows.Solid, QueryTriggerInteraction.Ignore))
            {
                // Colliders that belong to a built Piece are skipped.
                if (col == null || col.GetComponentInParent<Piece>() != null) continue;
                // MineRock5 is looked up first; MineRock is used only when the collider has no
                // MineRock5 parent.
                IDestructible target = col.GetComponentInParent<MineRock5>() as IDestructible ?? col.GetComponentInParent<MineRock>() as IDestructible;
                if (target == null) continue;
                var blow = new HitData();
                blow.m_damage.m_pickaxe = damage;
                blow.m_toolTier = 4;
                blow.m_point = col.ClosestPoint(at);
                blow.m_dir = (blow.m_point - player.transform.position).normalized;
                blow.m_hitCollider = col;
                blow.SetAttacker(player);
                target.Damage(blow);
            }
        }

        /// <summary>The launching one - fist, blast or blade chosen after the charge, the fist or blade
        /// finishing as a strike of that kind.</summary>
        private IEnumerator Three(Player player, Live live, ArtInfo art)
        {
            // The mode is announced and shown during the charge, before the charge wait begins.
            string mode = Modes[Off.Next(player, art, Modes.Length)];
            float charge = OffenceMaths.Charge(art.F("chargeTime", 1f), 1f);
            Off.Say(player, "lodge_arts_b_mode_" + mode);
            Off.Play(player, art, StepWind, SignatureFx.HandOf(player), Off.Look(player), charge);
            yield return new WaitForSeconds(charge);
            // A player who dies during the charge gets no strike.
            if (!Off.Alive(player)) yield break;

            switch (mode)
            {
                case "fist":
                    // Fist: a narrow 70 degree cone, 3 m reach, with its own coefficient.
                    yield return Swing(player, live, art, Off.Hit(live, art, art.F("coefFist", 1.3f)), 3f, 70f, mode);
                    break;
                case "blade":
                    // Blade: a wide 150 degree cone, 3.5 m reach. Land adds bleed for this mode.
                    yield return Swing(player, live, art, Off.Hit(live, art, art.F("coefBlade", 1f)), 3.5f, 150f, mode);
                    break;
                default:
                    Color hue = Off.Hue(art, Off.Tone(live));
                    var blast = new Flight
                    {
                        Owner = player, Live = live, Art = art, From = SignatureFx.HandOf(player),
                        Way = Off.Look(player), Speed = 30f, Range = 25f, Blast = 2.5f,
                        Damage = Off.Hit(live, art, art.F("coefBlast", 0.9f)),
                        Type = live.Element, Ball = Off.Visual(art, 0), Hue = hue, Trail = .3f
                    };
                    // The blast flies at the aimed creature's centre when one is found within 25
                    // m, otherwise along the look direction.
                    Character seen = Blows.Aimed(player, 25f, live.HitPlayers);
                    if (seen != null) blast.Way = (seen.GetCenterPoint() - blast.From).normalized;
                    Flights.Launch(blast);
                    break;
            }
        }

        /// <summary>The wound-up one - the more turns wound the harder the next swing, paid in megin and
        /// in armour lost as you wind.</summary>
        private IEnumerator Wind(Player player, Live live, ArtInfo art)
        {
            // Only megin beyond the art's own cost may go into turns, so winding never eats into
            // the cast cost.
            float spare = Mathf.Max(0f, Lodge.Megin - live.Cost);
            // Turns are capped at 12.
            int turns = OffenceMaths.Turns(spare, art.F("meginPerTurn", 4f), 12);
            if (turns > 0)
            {
                Lodge.SpendMegin(turns * art.F("meginPerTurn", 4f));
            }
            // The wind-up lasts 0.12 s per turn plus 0.3 s. Example: 5 turns last 0.9 s. The same
            // figure is passed to the visual and to the wait.
            Off.Play(player, art, StepWind, SignatureFx.HandOf(player), Off.Look(player), turns * 0.12f + 0.3f);
            Off.Say(player, "lodge_arts_b_turns", turns);
            yield return new WaitForSeconds(turns * 0.12f + 0.3f);
            if (!Off.Alive(player)) yield break;

            // Defence loss grows by turn and is capped at 0.5 when applied. Example: 0.05 × 12
            // turns = 0.6, held at 0.5 for 6 s.
            float lost = art.F("defenceLossPerTurn", 0.05f) * turns;
            if (lost > 0f)
            {
                Statuses.Hold(player, Statuses.Marked, Mathf.Min(0.5f, lost), 6f);
            }

            // The coefficient starts from 0.6, so a wind with no turns still swings.
            float coef = 0.6f + OffenceMaths.Wind(art.F("perTurn", 0.25f), turns);
            yield return Swing(player, live, art, Off.Hit(live, art, coef), 3f, 80f, "fist");
        }

        /// <summary>Pinpoint - strikes around the aimed point, past cover when the art allows it.</summary>
        private void Far(Player player, Live live, ArtInfo art)
        {
            // Without a built range, aiming and the cover-ignoring fallback reach 20 m.
            float reach = live.Built.Range > 0f ? live.Built.Range : 20f;
            Character what = live.Target != null && !live.Target.IsDead() ? live.Target : Blows.Aimed(player, reach, live.HitPlayers);
            Vector3 at = what != null ? what.transform.position : Blows.AimPoint(player, reach);
            // Ignoring cover only matters when no creature is aimed at; the point is then placed
            // straight along the eye line and dropped to the floor.
            if (what == null && art.B("ignoreCover", false))
                at = Off.Floor(((Character)player).GetEyePoint() + Off.Look(player) * reach);
            ((Character)player).StartAttack(null, false);
            // This strike is instant, with no busy marking and no coroutine.
            float damage = live.Built.Damage > 0f ? live.Built.Damage : Off.Hit(live, art, 1.2f);
            Off.Area(player, live, at, 2.2f, damage, live.Built.Push + 6f, null);
            // f = 1.4 is above 1, so Show's point step adds its ground effect and ring.
            Off.Play(player, art, StepPoint, at + Vector3.up, at - player.transform.position, 1.4f);
            Off.Play(player, art, StepSwing, player.GetCenterPoint(), Off.Flat(at - player.transform.position) * 1.5f, 1.5f);
        }

        /// <summary>The whirl - spin for a while, striking all around at every tick.</summary>
        private IEnumerator Whirl(Player player, Live live, ArtInfo art)
        {
            // Duration is clamped to 1–10 s and the interval to 0.2–2 s. Example: the defaults of
            // 4 s and 0.5 s give about eight area hits, the first one at once.
            Built built = live.Built;
            float seconds = Mathf.Clamp(built.Time > 0f ? built.Time : 4f, 1f, 10f);
            float tick = Mathf.Clamp(built.Tick > 0f ? built.Tick : 0.5f, 0.2f, 2f);
            float radius = built.Radius > 0f ? built.Radius : 3f;
            float damage = built.Damage > 0f ? built.Damage : Off.Hit(live, art, 0.4f);
            float until = Time.time + seconds;
            // Time is encoded as the length of the direction vector and the radius as f; Show's
            // spin step decodes them.
            Off.Play(player, art, StepSpin, player.transform.position, Vector3.up * seconds, radius);
            HitWatch.Flying(live, seconds + 1f);
            // The whirl ends early if the player dies. It does not mark the slot busy, so Ready
            // allows it again while it runs.
            while (Time.time < until && Off.Alive(player))
            {
                Off.Area(player, live, player.transform.position, radius, damage, built.Push + 2f, null);
                yield return new WaitForSeconds(tick);
            }
        }

        /// <summary>The dive - leap, drive down fast and strike around the landing, harder the further the fall.</summary>
        private IEnumerator Dive(Player player, Live live, ArtInfo art)
        {
            Busy.Add(live.Slot);
            try
            {
                // top records the highest point reached, so the fall is measured from the peak and
                // not from the take-off height.
                Rigidbody body = player.GetComponent<Rigidbody>();
                float top = player.transform.position.y;
                Vector3 fall = Off.Flat(Off.Look(player));

                // The upward launch happens only from the ground; cast in the air, the dive starts
                // falling straight away.
                if (((Character)player).IsOnGround() && body != null)
                {
                    body.linearVelocity = fall * 4f + Vector3.up * 13f;
                    Off.Play(player, art, StepWind, player.transform.position, Vector3.up, 0.5f);
                    yield return new WaitForSeconds(0.15f);
                }

                float started = Time.time;
                bool falling = false;
                // The loop gives up after 6 s even if no landing is seen.
                while (Off.Alive(player) && Time.time - started < 6f)
                {
                    top = Mathf.Max(top, player.transform.position.y);
                    Off.Soft(player);
                    // Once upward speed drops below 1, falling is latched and downward speed is
                    // forced to at least 18 each frame, so the drive down never slows.
                    if (body != null && (body.linearVelocity.y < 1f || falling))
                    {
                        falling = true;
                        Vector3 v = body.linearVelocity;
                        body.linearVelocity = new Vector3(v.x, Mathf.Min(v.y, -18f), v.z);
                    }
                    // Landing counts only after the fall has begun, so the ground contact at
                    // launch does not end the dive.
                    if (falling && ((Character)player).IsOnGround()) break;
                    yield return null;
                }
                if (!Off.Alive(player)) yield break;
                Off.Soft(player);

                // Example: a peak at y = 10 and a landing at y = 2 give 8 m.
                float metres = Mathf.Max(0f, top - player.transform.position.y);
                float coef = OffenceMaths.Fall(art.F("coef", 1.2f), art.F("perMetre", 0.04f), metres, art.F("capMetres", 20f));
                float radius = live.Built.Radius > 0f ? live.Built.Radius : 3f;
                Off.Area(player, live, player.transform.position, radius, Off.Hit(live, art, coef), live.Built.Push + 6f, null);
                Off.Play(player, art, StepLand, player.transform.position, Vector3.up * metres, radius);
                // Off.Soft keeps being called for 0.6 s after landing, in 0.1 s steps.
                for (float hug = 0f; hug < 0.6f; hug += 0.1f)
                {
                    Off.Soft(player);
                    yield return new WaitForSeconds(0.1f);
                }
            }
            finally { Busy.Remove(live.Slot); }
        }

        /// <summary>
        /// Clears every busy slot at once, not only one art's.
        /// </summary>
        public override void Forget() { Busy.Clear(); }

        // ------------------------------------------------------------------- shows

        internal override void Show(Character who, ArtInfo art, int step, Vector3 at, Vector3 dir, float f)
        {
            Color tone = Off.Tone(who);
            Color hue = Off.Hue(art, tone);
            bool bright = Off.Element(art) == "megin";
            // A near-zero direction falls back to the character's facing, so Off.Flat is never
            // given an empty vector.
            Vector3 way = dir.sqrMagnitude > .001f ? Off.Flat(dir) : who.transform.forward;
            switch (step)
            {
                case StepSwing:
                    // Two crescents, the inner one lighter and smaller; minimum sizes keep short
                    // reaches visible.
                    SignatureFx.Crescent(at, way, Mathf.Max(1.5f, f), 140f, hue, 0.35f, 0.4f);
                    SignatureFx.Crescent(at + Vector3.up * 0.2f, way, Mathf.Max(1.2f, f * 0.8f), 120f, Color.Lerp(hue, Color.white, 0.4f), 0.15f, 0.3f);
                    OffenceFx.Fx(Off.Visual(art, 0), at + way * f * 0.7f, way, 0.6f, 1.2f, hue, bright);
                    break;
                case StepJaws:
                    Vector3 tip = at + way * f;
                    Vector3 across = Vector3.Cross(Vector3.up, way).normalized;
                    // Runs for side −1 and side +1 only, so the jaws are two bent lines that meet
                    // at the tip.
                    for (int side = -1; side <= 1; side += 2)
                    {
                        Vector3 over = tip + across * side * 1.4f + Vector3.up * 0.6f * side;
                        OffenceFx.Line(at + across * side * 0.4f, over, hue, 0.3f, 0.45f);
                        OffenceFx.Line(over, tip, Color.Lerp(hue, Color.white, 0.4f), 0.22f, 0.45f);
                    }
                    OffenceFx.Fx(Off.Visual(art, 1), tip, way, 0.6f, 1.2f, hue, bright);
                    break;
                case StepPoint:
                    OffenceFx.Fx(Off.Visual(art, 1), at, way, Mathf.Clamp(f, 0.4f, 1.6f), 1.5f, hue, bright);
                    OffenceFx.Spark(Off.Element(art), at, hue, Mathf.Clamp(f, 0.4f, 1.2f));
                    // Only larger points, such as Far's 1.4, get the ground effect and ring; Land
                    // passes 0.6.
                    if (f > 1f)
                    {
                        OffenceFx.Fx(Off.Visual(art, 0), SignatureFx.Ground(at), way, 0.9f, 1.6f, hue, bright);
                        OffenceFx.Ring(at, 0.3f, 2.4f, hue, 0.5f, 0.2f);
                    }
                    break;
                case StepSpin:
                    // Here the direction's length is Whirl's duration, clamped to 0.5–10 s, and f
                    // is its radius; both are passed to SpinShown in that order.
                    float radius = Mathf.Clamp(dir.magnitude, 0.5f, 10f);
                    Off.Run(SpinShown(who, art, radius, f, hue, bright));
                    break;
                case StepLand:
                    OffenceFx.Fx(Off.Visual(art, 0), at, Vector3.forward, 1f, 2f, hue, bright);
                    OffenceFx.Fx(Off.Visual(art, 1), at, Vector3.forward, 0.9f, 2f, hue, bright);
                    // The outer ring widens with the fall length by up to 4 m. Example: radius 3
                    // and a 20 m fall give 3 + 3 = 6.
                    OffenceFx.Ring(at, 0.4f, f + Mathf.Min(4f, dir.magnitude * 0.15f), hue, 0.7f, 0.35f);
                    OffenceFx.Ring(at, 0.3f, f, Color.Lerp(hue, Color.white, 0.4f), 0.5f, 0.15f);
                    break;
                case StepWind:
                    // f is the charge or wind-up time, and it scales both the gather effect and
                    // the hand spin.
                    SignatureFx.Look("gather", at, tone, 0.5f + f * 0.3f, Mathf.Clamp(f, 0.4f, 2.2f), PowerFx.Hand(who, false));
                    Off.Run(SignatureFx.Spin(who.transform, new Vector3(0.45f, 1.3f, 0.5f), 0.6f, hue, Mathf.Clamp(f, 0.4f, 2.2f)));
                    break;
            }
        }

        /// <summary>
        /// Draws a crescent every 0.25 s, turning 110 degrees each time, until time runs out or the
        /// character dies or is gone.
        /// </summary>
        private static IEnumerator SpinShown(Character who, ArtInfo art, float seconds, float radius, Color hue, bool tint)
        {
            float until = Time.time + seconds;
            float turn = 0f;
            while (Time.time < until && who != null && !who.IsDead())
            {
                Vector3 at = who.transform.position + Vector3.up;
                SignatureFx.Crescent(at, Quaternion.Euler(0f, turn, 0f) * Vector3.forward, radius, 120f, hue, 0.25f, 0.3f);
                // The visual index follows turn / 90 mod 2: turns of 0, 110, 220 and 330 give 0,
                // 1, 0, 1.
                OffenceFx.Fx(Off.Visual(art, (int)(turn / 90f) % 2), at, Vector3.forward, 0.5f, 0.8f, hue, tint);
                turn += 110f;
                yield return new WaitForSeconds(0.25f);
            }
        }
    }

    /// <summary>A patch of ground an art holds for a while.</summary>
    internal sealed class ArtZone
    {
        internal ArtInfo Art;
        internal Live Live;
        internal Vector3 Centre;
        internal float Radius;
        internal float Until;
        internal bool Done;
        /// <summary>
        /// Keyed by Character instance, so each creature has at most one entry.
        /// </summary>
        internal readonly System.Collections.Generic.Dictionary<Character, int> Cards = new System.Collections.Generic.Dictionary<Character, int>();
    }
}
