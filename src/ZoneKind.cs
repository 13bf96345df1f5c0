/*
 * Lays and runs ground zones for one offence kind, and draws their visual steps. Ready checks a
 * second cast and picks the point, and Run acts on it. A second cast inside a live ring of the
 * same art becomes a card or a burrow; any other cast builds an ArtZone, adds it to the static All
 * list and starts the Hold coroutine. Hold acts every 0.25 s until the zone is marked Done,
 * expires, the player dies or Off.On(art) fails. Each effect goes through Off.Play with a step
 * constant, which Show later switches on. All and the scratch list Near are static and shared by
 * every zone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// Ground zones: rings, tripwires, pits and spoken words that act on the
    /// foes inside them.  `Run` lays a zone, `Show` draws each step of it.
    internal sealed class ZoneKind : OffenceKind
    {
        /// <summary>
        /// Step numbers are passed to Off.Play and come back to Show, where the switch picks the
        /// visual; Card, Word and Brawl all use StepCard and are told apart by the size argument.
        /// </summary>
        private const int StepZone = 0;
        private const int StepBlast = 1;
        private const int StepCard = 2;
        private const int StepCrack = 3;
        private const int StepSink = 4;
        /// <summary>
        /// The coroutine's wait per loop and also the smallest tick allowed, so damage can never
        /// land more often than once every 0.25 s.
        /// </summary>
        private const float Beat = 0.25f;

        public override string Id => "trap_zone";

        /// <summary>
        /// Every zone laid since the last Forget, including finished ones; Find skips those whose
        /// Done flag is set or whose time is up.
        /// </summary>
        private static readonly List<ArtZone> All = new List<ArtZone>();
        /// <summary>
        /// One scratch buffer reused by Hold, Lit and the hold setup; each user clears it after
        /// reading, because every running zone shares it.
        /// </summary>
        private static readonly List<Character> Near = new List<Character>();
        internal static int Count => All.Count;

        // The words a word zone may speak.
        private static readonly string[] Words = { "stop", "flee", "sleep" };

        /// <summary>
        /// Returns the first zone in All that is still running for this exact ArtInfo instance
        /// (reference match), or null, so a repeat cast of the same art can find its ring.
        /// </summary>
        private static ArtZone Find(ArtInfo art)
        {
            foreach (var zone in All)
            {
                if (!zone.Done && ReferenceEquals(zone.Art, art) && Time.time < zone.Until) return zone;
            }
            return null;
        }

        /// Inside a live ring a second cast either shows a card to a foe in
        /// the ring or burrows the player away.
        public override string Ready(Player player, Live live, ArtInfo art)
        {
            // An art with a preset shape skips all zone logic; the preset decides readiness, with
            // the art's poison value, defaulting to 0.
            if (Presets.ShapeOf(art).Length > 0) return Presets.Ready(player, live, art, art.F("poison", 0f));
            // An empty return means the cast may go ahead; any other return is a message key
            // naming the reason it was refused.
            var ring = Find(art);
            if (ring != null && art.Has("yellow"))
            {
                // The aim reaches twice the ring's radius, but the foe must stand within radius +
                // 1 of the centre; for radius 3 the aim reaches 6 m and the foe must be within 4
                // m.
                var foe = Blows.Aimed(player, ring.Radius * 2f, live.HitPlayers);
                if (foe == null || Vector3.Distance(foe.transform.position, ring.Centre) > ring.Radius + 1f) return "lodge_arts_b_no_card";
                // Run reads this target when it hands out the card.
                live.Target = foe;
                return "";
            }
            if (ring != null && art.B("burrow", false))
            {
                return player.IsSwimming() || player.IsAttached() ? "lodge_cast_cannot_move" : "";
            }
            // A tripwire is laid at the player's feet in Run, so it needs no point or ward check.
            if (art.Has("trail")) return "";
            // With no built range, 18 m is used.
            float range = live.Built.Range > 0f ? live.Built.Range : 18f;
            // A self-safe or igniting zone is laid just ahead of the player;
            // otherwise on the target or where the player aims.
            if (art.B("selfSafe", false) || art.B("ignite", false))
            {
                // 3.5 m along the flattened look direction, dropped to the floor.
                live.Point = Off.Floor(player.transform.position + Off.Flat(Off.Look(player)) * 3.5f);
            }
            else live.Point = live.Target != null && !live.Target.IsDead()
                ? live.Target.transform.position
                : Blows.AimPoint(player, range);
            // The chosen point must pass the ward access check, or the cast is refused with the
            // ward key.
            return PrivateArea.CheckAccess(live.Point, 0f, false, true) ? "" : "lodge_cast_ward";
        }

        public override bool Run(Player player, Live live, ArtInfo art)
        {
            // Priming comes before every branch, including the preset one.
            Off.Prime(live, art);
            if (Presets.ShapeOf(art).Length > 0)
            {
                bool hit = Presets.Run(player, live, art, art.F("poison", 0f));
                // Drawn only on a hit and when not hidden; the up vector's length carries the
                // lifetime for Show, at least 1, and the radius is at least 1.5.
                if (hit && !art.B("hidden", false)) Off.Play(player, art, StepZone, live.Point, Vector3.up * Mathf.Max(1f, live.Built.Time), Mathf.Max(1.5f, live.Built.Radius), true);
                return hit;
            }
            // Find is run again rather than trusting Ready; if the ring expired in between, the
            // cast falls through and lays a new zone.
            var ring = Find(art);
            if (ring != null && art.Has("yellow"))
            {
                Card(player, ring, live.Target);
                return true;
            }
            if (ring != null && art.B("burrow", false))
            {
                Burrow(player, art);
                return true;
            }

            var built = live.Built;
            // Radius defaults to 3 and is at least 1; lifetime defaults to 8 s and is clamped to
            // 1–300 s, so a built time of 500 gives 300.
            var zone = new ArtZone
            {
                Art = art,
                Live = live,
                // A tripwire starts at the player's feet.
                Centre = art.Has("trail") ? player.transform.position : live.Point,
                Radius = Mathf.Max(1f, built.Radius > 0f ? built.Radius : 3f),
                Until = Time.time + Mathf.Clamp(built.Time > 0f ? built.Time : 8f, 1f, 300f)
            };
            // Strong wind halves the life of a zone that wind can break.
            if (art.Has("breakBy") && EnvMan.instance != null && EnvMan.instance.GetWindIntensity() > 0.75f)
            {
                // Only the remaining time is halved: a zone with 8 s left keeps 4 s.
                zone.Until = Time.time + (zone.Until - Time.time) * 0.5f;
                Off.Say(player, "lodge_arts_b_wind");
            }
            All.Add(zone);
            // A yellow zone's slot is handed to Signatures.NoCooldown; yellow is also the flag
            // that turns later casts into cards.
            if (art.Has("yellow")) Signatures.NoCooldown(live.Slot);
            // Remaining lifetime rides in the length of the direction vector; Show reads it back
            // with dir.magnitude.
            if (!art.B("hidden", false) && !art.B("pit", false)) Off.Play(player, art, StepZone, zone.Centre, Vector3.up * (zone.Until - Time.time), zone.Radius, true);
            // Hidden zones and pits only leave a short glyph.
            else OffenceFx.Glyph(zone.Centre, zone.Radius, Off.Hue(art, Off.Tone(live)), 2f);
            Off.Run(Hold(player, zone));
            return true;
        }

        // Runs the zone every beat; damage lands once per tick.
        private IEnumerator Hold(Player player, ArtZone zone)
        {
            var art = zone.Art;
            var live = zone.Live;
            // Tick defaults to 0.5 s and is clamped to 0.25–2 s; a built tick of 3 gives 2, and
            // 0.1 gives 0.25.
            float tick = Mathf.Clamp(live.Built.Tick > 0f ? live.Built.Tick : 0.5f, Beat, 2f);
            // Starting at zero makes the first loop pass a damage tick, right after the first 0.25
            // s wait.
            float next = 0f;
            // A word zone picks one word when it is laid.
            string word = art.Has("word") ? Words[Off.Next(player, art, Words.Length)] : "";
            if (word.Length > 0) Off.Say(player, "lodge_arts_b_word_" + word);
            // Foes this zone has already taken hold of.
            var caught = new HashSet<Character>();
            // The points a tripwire has laid behind the player.
            var cracks = new List<Vector3>();
            // The centre counts as under water when the liquid surface is more than 0.3 m above
            // it; only the pull branch uses this.
            bool water = Floating.GetLiquidLevel(zone.Centre, 1f, LiquidType.All) > zone.Centre.y + 0.3f;
            // A built damage of zero or less falls back to Off.Hit with factor 0.3.
            float damage = live.Built.Damage > 0f ? live.Built.Damage : Off.Hit(live, art, 0.3f);
            // A hold zone keeps whatever stood in it when it was laid.
            if (art.B("hold", false))
            {
                // Only controllable foes inside at the moment the zone is laid are kept; later
                // arrivals are never held.
                Off.Foes(player, zone.Centre, zone.Radius, Near);
                foreach (var start in Near)
                {
                    if (Off.Controllable(start, art)) caught.Add(start);
                }
                Near.Clear();
            }
            // Given the zone's remaining time plus one second.
            HitWatch.Flying(live, zone.Until - Time.time + 1f);
            // Done can be set from outside by Forget, or inside by the ignite and pit branches,
            // which ends the loop at its next check.
            while (!zone.Done && Time.time < zone.Until && Off.Alive(player) && Off.On(art))
            {
                yield return new WaitForSeconds(Beat);
                // With a 0.5 s tick and 0.25 s beats, about every second pass is a damage tick;
                // movement effects such as pull and hold run every pass.
                bool time = Time.time >= next;
                if (time) next = Time.time + tick;
                if (art.Has("trail"))
                {
                    var foot = player.transform.position;
                    // A new crack is laid only after the player moves more than 1.2 m from the
                    // last one.
                    if (cracks.Count == 0 || Vector3.Distance(cracks[cracks.Count - 1], foot) > 1.2f)
                    {
                        cracks.Add(foot);
                        // Oldest points drop first; with the default of 8, the ninth point removes
                        // the first. The cap is never below 2.
                        if (cracks.Count > Mathf.Max(2, art.I("trail", 8))) cracks.RemoveAt(0);
                        Off.Play(player, art, StepCrack, foot, player.transform.forward, zone.Radius, true);
                    }
                    if (time)
                    {
                        // A foe near several cracks is struck only once per tick.
                        var struck = new HashSet<Character>();
                        foreach (var crack in cracks)
                        {
                            Off.Foes(player, crack, zone.Radius, Near);
                            foreach (var foe in Near)
                            {
                                if (struck.Add(foe)) Off.Strike(player, live, foe, damage, 0f, Vector3.up);
                            }
                        }
                        Near.Clear();
                    }
                }
                else if (art.B("ignite", false))
                {
                    // Checked every beat; once set off, the blast reaches 2 m past the radius with
                    // 8 extra push, and the zone ends.
                    if (Lit(zone.Centre, zone.Radius))
                    {
                        Off.Area(player, live, zone.Centre, zone.Radius + 2f, damage, live.Built.Push + 8f);
                        Off.Play(player, art, StepBlast, zone.Centre, Vector3.up, zone.Radius + 2f, true);
                        zone.Done = true;
                    }
                }
                else
                {
                    Off.Foes(player, zone.Centre, zone.Radius, Near);
                    // A copy, since the shared list is reused below.
                    var inside = new List<Character>(Near);
                    Near.Clear();
                    if (art.F("pull", 0f) > 0f)
                    {
                        // Foes are drawn toward the centre; standing water
                        // makes the hit stronger.
                        foreach (var foe in inside)
                        {
                            var back = zone.Centre - foe.transform.position;
                            back.y = 0f;
                            // Pull strength is the smaller of the pull value and twice the
                            // distance; with pull 6 a foe 1.5 m out is shoved at 3. Bosses and
                            // foes within 0.8 m are not moved.
                            if (!foe.IsBoss() && back.magnitude > 0.8f) Off.Shove(foe, back.normalized * Mathf.Min(art.F("pull", 6f), back.magnitude * 2f));
                            // Under water the hit is scaled by waterBonus, 1.5 unless the art sets
                            // it.
                            if (time) Off.Strike(player, live, foe, damage * (water ? art.F("waterBonus", 1.5f) : 1f), 0f, back);
                        }
                        if (time) Off.Play(player, art, StepCrack, zone.Centre, Vector3.up, zone.Radius * 0.6f, true);
                    }
                    else if (word.Length > 0)
                    {
                        // Each controllable foe hears the word once.
                        foreach (var foe in inside)
                        {
                            // caught.Add is false for a foe already worded, so nobody is worded
                            // twice by one zone.
                            if (Off.Controllable(foe, art) && caught.Add(foe)) Word(player, art, foe, word, zone.Centre);
                        }
                    }
                    else if (art.B("pit", false))
                    {
                        // The pit takes the first foe that is not a boss, then closes.
                        foreach (var foe in inside)
                        {
                            // Once one foe is caught the count is no longer zero, so the rest of
                            // the list is skipped; the pit strikes with its own factor 0.3, not
                            // the zone damage.
                            if (!foe.IsBoss() && caught.Count == 0 && caught.Add(foe))
                            {
                                Statuses.Hold(foe, Statuses.Fettered, 1f, 4f);
                                Off.Strike(player, live, foe, Off.Hit(live, art, 0.3f), 0f, Vector3.down);
                                Off.Play(player, art, StepSink, foe.transform.position, Vector3.down, foe.GetHeight(), true);
                                zone.Done = true;
                            }
                        }
                    }
                    else if (art.B("hold", false))
                    {
                        // Only foes caught when the zone was laid are held; for radius 3 anyone
                        // past 2.6 m is shoved back inward at 6 and snared.
                        foreach (var stuck in caught)
                        {
                            if (stuck == null || stuck.IsDead()) continue;
                            var away = stuck.transform.position - zone.Centre;
                            away.y = 0f;
                            if (away.magnitude > zone.Radius - 0.4f)
                            {
                                Off.Shove(stuck, -away.normalized * 6f);
                                Statuses.Snare(stuck, 0.6f, 1f);
                            }
                        }
                    }
                    else if (art.B("infight", false) && time)
                    {
                        // Runs only on damage ticks.
                        Brawl(player, live, art, inside);
                    }
                    else if (!art.Has("yellow") && time && damage > 0f)
                    {
                        // Yellow rings deal no tick damage; they act only through cards.
                        foreach (var foe in inside) Off.Strike(player, live, foe, damage, 0f, Vector3.up);
                    }
                }
            }
            zone.Done = true;
        }

        // A burning creature or a lit fireplace near the zone sets it off.
        private static bool Lit(Vector3 centre, float radius)
        {
            // Near may hold another zone's leftovers, so it is cleared first; it is cleared again
            // on every return because Hold shares it.
            Near.Clear();
            // Creatures are searched 1 m past the radius; fireplaces only within it.
            Character.GetCharactersInRange(centre, radius + 1f, Near);
            int burning = "Burning".GetStableHashCode();
            foreach (var foe in Near)
            {
                var man = foe != null ? foe.GetSEMan() : null;
                if (man != null && man.HaveStatusEffect(burning)) { Near.Clear(); return true; }
            }
            Near.Clear();
            // Triggers are included, and only the piece, Default and static_solid layers are
            // searched.
            foreach (var hit in Physics.OverlapSphere(centre, radius, LayerMask.GetMask("piece", "Default", "static_solid"), QueryTriggerInteraction.Collide))
            {
                var fire = hit != null ? hit.GetComponentInParent<Fireplace>() : null;
                if (fire != null && fire.IsBurning()) return true;
            }
            return false;
        }

        // Applies the zone's word to one foe.
        private static void Word(Player player, ArtInfo art, Character who, string word, Vector3 centre)
        {
            switch (word)
            {
                case "stop":
                    Statuses.Hold(who, Statuses.Fettered, 1f, 4f);
                    break;
                case "flee":
                    Off.Run(Flee(who, centre, 6f));
                    break;
                default:
                    // `sleep`: the foe forgets its target and falls asleep.
                    Off.Forgets(who);
                    Statuses.Hold(who, Statuses.Fettered, 1f, 8f);
                    Sleep(who);
                    break;
            }
            // The size argument tags the word for Show (1 stop, 2 flee, 3 sleep); all three are
            // below 4.5, so Show colours them with the art's hue.
            Off.Play(player, art, StepCard, who.GetCenterPoint(), Vector3.up, word == "stop" ? 1f : word == "flee" ? 2f : 3f, true);
        }

        // Puts a monster to sleep through its own sleeping field and ZDO flag.
        private static void Sleep(Character who)
        {
            // Both the MonsterAI and the view from Off.Own are needed; without either the foe is
            // left as it is.
            var monster = who.GetComponent<MonsterAI>();
            var view = Off.Own(who);
            if (monster == null || view == null) return;
            try
            {
                // m_sleeping is set through HarmonyLib's Traverse reflection, and the flag is also
                // written to the ZDO; any exception is swallowed, so a failure leaves the foe
                // awake with no message.
                Traverse.Create(monster).Field("m_sleeping").SetValue(true);
                view.GetZDO().Set("sleeping", true);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// For the given seconds the foe is pushed away from the centre every 0.3 s and made to
        /// forget its target each time; a foe standing on the centre is pushed along its own
        /// forward instead.
        /// </summary>
        private static IEnumerator Flee(Character who, Vector3 centre, float seconds)
        {
            float until = Time.time + seconds;
            Statuses.Hold(who, Statuses.Hushed, 1f, 0.5f);
            while (Time.time < until && who != null && !who.IsDead())
            {
                Off.Forgets(who);
                var away = who.transform.position - centre;
                away.y = 0f;
                Off.Shove(who, (away.sqrMagnitude > 0.01f ? away.normalized : who.transform.forward) * 5f);
                yield return new WaitForSeconds(0.3f);
            }
        }

        // Two or more controllable foes attack each other; a lone one only
        // loses its target.
        private static void Brawl(Player player, Live live, ArtInfo art, List<Character> inside)
        {
            // Controllability is checked again here, each tick.
            var who = inside.FindAll(x => Off.Controllable(x, art));
            if (who.Count < 2)
            {
                foreach (var foe in who) Off.Forgets(foe);
                return;
            }
            for (int i = 0; i < who.Count; i++)
            {
                var attacker = who[i];
                // The foes form a ring: with three, 0 hits 1, 1 hits 2 and 2 hits 0, so each takes
                // exactly one slash hit per tick.
                var victim = who[(i + 1) % who.Count];
                Off.Hunts(attacker, victim);
                var hit = new HitData();
                hit.m_damage.m_slash = Off.Hit(live, art, 0.15f);
                hit.m_point = victim.GetCenterPoint();
                hit.m_dir = (victim.transform.position - attacker.transform.position).normalized;
                hit.SetAttacker(attacker);
                victim.Damage(hit);
                // The direction from attacker to victim is longer than Show's 1.1 threshold
                // whenever they stand more than about a metre apart, and then it is drawn as a
                // line.
                Off.Play(player, art, StepCard, attacker.GetCenterPoint(), victim.GetCenterPoint() - attacker.GetCenterPoint(), 4f, true);
            }
        }

        private static void Card(Player player, ArtZone ring, Character foe)
        {
            if (foe == null || foe.IsDead()) return;
            // A foe with no entry reads as zero, so its first card is yellow.
            ring.Cards.TryGetValue(foe, out int count);
            ring.Cards[foe] = count + 1;
            if (count == 0)
            {
                Statuses.Hold(foe, Statuses.Fettered, 1f, 3f);
                Off.Say(player, "lodge_arts_b_card_yellow");
                Off.Play(player, ring.Art, StepCard, foe.GetCenterPoint() + Vector3.up, Vector3.up, 5f, true);
            }
            else
            {
                // The second card casts the foe out beyond the ring's own edge,
                // on the far side — never a boss.
                Off.Say(player, "lodge_arts_b_card_red");
                Off.Play(player, ring.Art, StepCard, foe.GetCenterPoint() + Vector3.up, Vector3.up, 6f, true);
                // A boss returns before its entry is removed, so its count keeps rising and every
                // later card stays red without moving it.
                if (foe.IsBoss()) return;
                Vector3 away = Off.Flat(foe.transform.position - ring.Centre);
                // The ejection line's shared formula — see `OffenceMaths.Ejected`.
                Vector3 exile = Off.Floor(ring.Centre + away * OffenceMaths.Ejected(ring.Radius, 30f));
                Off.Move(foe, exile + Vector3.up * 0.5f);
                // Removing the entry means the next card on this foe starts again as yellow.
                ring.Cards.Remove(foe);
            }
        }

        private static void Burrow(Player player, ArtInfo art)
        {
            var from = player.transform.position;
            var forward = Off.Flat(Off.Look(player));
            float reach = art.F("burrowRange", 12f);
            // A blocked landing spot halves the distance.
            var to = Off.Floor(from + forward * reach);
            // A 0.35 m capsule from 0.6 to 1.6 m above the landing spot checks for solid geometry;
            // with the default reach of 12, a blocked spot moves the landing to 6 m, which is not
            // checked again.
            if (Physics.CheckCapsule(to + Vector3.up * 0.6f, to + Vector3.up * 1.6f, 0.35f, Blows.Solid, QueryTriggerInteraction.Ignore))
                to = Off.Floor(from + forward * reach * 0.5f);
            Off.Play(player, art, StepSink, from, Vector3.down, 1.8f, true);
            Off.Move(player, to + Vector3.up * 0.2f);
            Off.Play(player, art, StepSink, to, Vector3.up, 1.8f, true);
        }

        /// A dead session's rings and tripwires must not bite the next one.
        public override void Forget()
        {
            // Marking each zone Done makes its running Hold end after its current wait.
            foreach (var zone in All) zone.Done = true;
            All.Clear();
        }

        internal override void Show(Character who, ArtInfo art, int step, Vector3 at, Vector3 dir, float f)
        {
            var tone = Off.Tone(who);
            var hue = Off.Hue(art, tone);
            // Megin arts pass this as the tint flag to haze and crack visuals.
            bool deep = Off.Element(art) == "megin";
            switch (step)
            {
                case StepZone:
                    {
                        // `dir`'s length carries the zone's lifetime, `f` its radius.
                        float lifetime = Mathf.Clamp(dir.magnitude, 1f, 300f);
                        OffenceFx.Ring(at, f, f, hue, 0.8f, 0.22f, Mathf.Min(lifetime, 60f));
                        OffenceFx.Glyph(at, f * 0.6f, hue, Mathf.Min(lifetime, 4f));
                        Off.Run(Haze(art, at, f, Mathf.Min(lifetime, 60f), hue, deep));
                        break;
                    }
                case StepBlast:
                    {
                        // Scale is a quarter of the radius, clamped to 0.8–2.
                        OffenceFx.Fx(Off.Visual(art, 1), at, Vector3.forward, Mathf.Clamp(f * 0.25f, 0.8f, 2f), 2.5f, hue, false, null);
                        OffenceFx.Burst("fire", at + Vector3.up, SignatureFx.Ember, 1.4f);
                        OffenceFx.Ring(at, 0.4f, f, SignatureFx.Ember, 0.8f, 0.4f, 0f);
                        break;
                    }
                case StepCard:
                    {
                        // Red for a second card, yellow for a first.
                        Color edge = f > 5.5f ? new Color(0.9f, 0.2f, 0.15f)
                                   : f > 4.5f ? new Color(1f, 0.85f, 0.2f)
                                   : hue;
                        // Card and Word send an up vector with squared length 1, so only Brawl's
                        // foe-to-foe vector passes.
                        if (dir.sqrMagnitude > 1.1f)
                        {
                            // A line from one foe to the other.
                            OffenceFx.Line(at, at + dir, edge, 0.12f, 0.4f);
                            break;
                        }
                        var raised = at + Vector3.up * 0.6f;
                        OffenceFx.Line(raised + Vector3.left * 0.25f, raised + Vector3.right * 0.25f,
                                       edge, 0.45f, 1.4f);
                        OffenceFx.Fx(Off.Visual(art, 0), at, Vector3.forward, 0.5f, 1.5f, edge, true, null);
                        OffenceFx.Ring(at, 0.3f, 1.6f, edge, 0.6f, 0.12f, 0f);
                        break;
                    }
                case StepCrack:
                    {
                        // Sized at 0.4 of the radius, clamped to 0.4–1.2.
                        OffenceFx.Fx(Off.Visual(art, 1), at, dir, Mathf.Clamp(f * 0.4f, 0.4f, 1.2f), 1.6f, hue, deep, null);
                        OffenceFx.Ring(at, 0.2f, f, hue, 0.5f, 0.12f, 0f);
                        break;
                    }
                case StepSink:
                    {
                        OffenceFx.Fx(Off.Visual(art, 0), at, Vector3.forward, 0.8f, 2f, hue, false, null);
                        OffenceFx.Fx(Off.Visual(art, 1), at, Vector3.forward, 0.6f, 2f, hue, false, null);
                        OffenceFx.Ring(at, f, 0.3f, hue, 0.6f, 0.2f, 0f);
                        break;
                    }
            }
        }

        // Haze inside a zone: the first visual for smoke or mist, the second
        // otherwise, at random spots until the zone's time is up.
        private static IEnumerator Haze(ArtInfo art, Vector3 at, float radius, float seconds, Color hue, bool tint)
        {
            float until = Time.time + seconds;
            // Any visual name containing Smoke or mist, in any case, selects the first visual.
            bool smoke = art.visual.Exists(x => x.IndexOf("Smoke", StringComparison.OrdinalIgnoreCase) >= 0
                                                || x.IndexOf("mist", StringComparison.OrdinalIgnoreCase) >= 0);
            while (Time.time < until)
            {
                float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                // The distance from the centre is a uniform fraction of half the radius, so puffs
                // gather more thickly near the middle.
                var spot = SignatureFx.Ground(at + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius * 0.5f * UnityEngine.Random.value);
                // Smoke scales with radius, 0.12 per metre clamped to 0.4–0.8, so radius 3 gives
                // 0.4; other visuals keep 0.6.
                OffenceFx.Fx(Off.Visual(art, smoke ? 0 : 1), spot, Vector3.forward, smoke ? Mathf.Clamp(radius * 0.12f, 0.4f, 0.8f) : 0.6f, 2.5f, hue, tint, null);
                yield return new WaitForSeconds(smoke ? 1.4f : 1f);
            }
        }
    }
}
