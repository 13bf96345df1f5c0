/*
 * Decides whether an art's shot may go, then builds, charges and launches it, and replays each
 * stage as effects for everyone who sees it. Preset-shaped arts are handed to Presets entirely.
 * For the rest, Make fills one Flight from the live build and the art's keys and applies spin,
 * colour, pooling, memory and parasite in that order, so later ones overwrite fields set earlier.
 * Loose then waits out the charge, aims again and gives the flight to Flights.Launch. Memory
 * counts live in one static table keyed by art id, shared by every caller; Tick refills them and
 * Forget empties them.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using MidgardPlus.Api;
using Splatform;
using UnityEngine;
namespace MidgardPlus.Lodge
{
    // A shot: charged, it flies and it lands - aimed, curving, homing, piercing, flung back,
    // remembered, or sent to mark a place. One making serves them all; what it does is read
    // from what the art carries, so drawn colours, pooled shots, memories and parasites are
    // makings of this kind, not kinds of their own.
    internal sealed class ProjectileKind : OffenceKind
    {
        /// <summary>
        /// Step ids passed to Off.Play and matched again in Show; a value changed on one side alone
        /// leaves that step without an effect.
        /// </summary>
        private const int StepHand = 0;
        private const int StepFlight = 1;
        private const int StepImpact = 2;
        private const int StepMemory = 6;
        /// <summary>
        /// Upper bound handed to OffenceMaths.Charge for the hand-held wait before the shot leaves.
        /// </summary>
        private const float MostCharge = 2.5f;

        public override string Id { get { return "projectile"; } }
        /// <summary>
        /// Indexed by Off.Next: top pierces, back returns, side curves.
        /// </summary>
        private static readonly string[] Spins = { "top", "back", "side" };
        /// <summary>
        /// The art's colours count takes this many from the front, so the order decides which
        /// colours a small count can reach; colours 3 draws only from red, blue and yellow.
        /// </summary>
        private static readonly string[] Colours = { "red", "blue", "yellow", "green", "violet", "orange", "white" };

        // memories left, by art - one comes back every thirty seconds
        private static readonly Dictionary<string, int> Memories = new Dictionary<string, int>(System.StringComparer.Ordinal);
        /// <summary>
        /// Time of the next refill; it starts at zero, so the first Tick that finds any memories
        /// refills at once.
        /// </summary>
        private static float _memoryAt;

        /// <summary>
        /// Returns an empty string when the shot may go, otherwise the text key of the first unmet
        /// need.
        /// </summary>
        public override string Ready(Player player, Live live, ArtInfo art)
        {
            if (Presets.ShapeOf(art).Length > 0) return Presets.Ready(player, live, art);
            // The cost is rounded up before comparing, so a coinCost of 2.3 needs 3 coins.
            if (art.F("coinCost", 0f) > 0f
                && player.GetInventory().CountItems("$item_coins") < Mathf.CeilToInt(art.F("coinCost", 1f))) return "lodge_arts_b_no_coin";
            if (art.I("needsNotes", 0) > 0 && !SigStatus.Has(player, SigStatus.Dance)) return "lodge_arts_b_needs_dance";
            // Left seeds the count on first use, so an art that has never fired starts full.
            if (art.I("stored", 0) > 0 && Left(art) <= 0) return "lodge_arts_b_no_memories";
            return "";
        }

        private static int Left(ArtInfo art)
        {
            int left;
            // A memory art not yet in the table starts with its stored value, or 6 when that key
            // is absent.
            if (!Memories.TryGetValue(art.id, out left)) { left = art.I("stored", 6); Memories[art.id] = left; }
            return left;
        }

        public override bool Run(Player player, Live live, ArtInfo art)
        {
            // Primed before the hue is read, since the hue comes from the live tone.
            Off.Prime(live, art);
            Color hue = Off.Hue(art, Off.Tone(live));
            if (Presets.ShapeOf(art).Length > 0)
            {
                bool went = Presets.Run(player, live, art);
                // The hand effect plays only when the preset actually went.
                if (went) Off.Play(player, art, StepHand, SignatureFx.HandOf(player), Off.Look(player), 0f, true);
                return went;
            }

            Flight f = Make(player, live, art, hue);
            if (f == null) return false;
            // The longer of the two charge keys is used, then held to MostCharge.
            float charge = OffenceMaths.Charge(Mathf.Max(art.F("chargeTime", 0f), art.F("charge", 0f)), MostCharge);
            // The charge is sent as the effect size, which Show uses to grow the gather and to add
            // a ring above 0.5.
            Off.Play(player, art, StepHand, SignatureFx.HandOf(player), f.Way, charge, true);
            Off.Run(Loose(player, live, art, f, charge));
            return true;
        }

        // the shot works out what it is from what it was built with
        private Flight Make(Player player, Live live, ArtInfo art, Color hue)
        {
            // Missing speed or range from the build fall back to 32 and 35.
            Built b = live.Built;
            Flight f = new Flight
            {
                Owner = player, Live = live, Art = art,
                Speed = b.Speed > 0f ? b.Speed : 32f,
                Range = b.Range > 0f ? b.Range : 35f,
                Blast = b.Radius, Push = b.Push,
                Damage = b.Damage,
                Type = live.Element,
                Ball = Off.Visual(art, StepHand),
                Hue = hue,
                Tint = Off.Element(art) == "megin",
                Homing = b.Seeking || art.Has("homing"),
            };
            // Pooled arts get a zero coefficient here because Pool sets their damage itself.
            if (f.Damage <= 0f) f.Damage = Off.Hit(live, art, art.Has("coefPerAlly") ? 0f : 0.5f);
            f.SeekRange = art.S("homing", "") == "earshot" ? 30f : 20f;
            f.Seek = live.Target;
            f.Gravity = art.B("arc", false) ? 9f : 0f;
            f.Returns = art.B("returns", false);
            string skewer = art.S("pierce", "");
            // Only "all" or "1" make the shot pierce; any other value leaves it stopping at the
            // first hit.
            f.Pierce = skewer == "all" || skewer == "1";

            // A shockwave is a wide trail with no ball drawn.
            if (art.B("shockwave", false)) { f.Wide = 1.6f; f.Trail = 0.5f; f.Ball = ""; }
            // Flight time becomes the limit instead of distance: the range is opened to 200 and
            // the time held to 2 to 12 seconds, so maxFlight 20 flies for 12.
            if (art.Has("maxFlight")) { f.MaxTime = Mathf.Clamp(art.F("maxFlight", 8f), 2f, 12f); f.Range = 200f; f.Speed = Mathf.Max(f.Speed, 14f); }
            // Ball size follows the blast radius: a radius of 5 gives 0.9, and a radius of 14
            // would give 1.62, held to 1.6.
            f.BallScale = Mathf.Clamp(0.5f + f.Blast * 0.08f, 0.4f, 1.6f);

            // The drawn spin overrides the pierce and return flags read above.
            if (art.Has("spin"))
            {
                string way = Spins[Off.Next(player, art, Spins.Length)];
                f.Pierce = way == "top";
                f.Returns = way == "back";
                f.Curve = way == "side" ? 45f : 0f;
                // A side spin starts turned 25 degrees about the vertical, which also stops the
                // aim below from replacing the direction.
                if (way == "side") f.Way = Quaternion.Euler(0f, -25f, 0f) * Off.Look(player);
                Off.Say(player, "lodge_arts_b_spin_" + way);
                // Coins are taken here, at least one, after Ready has only counted them.
                player.GetInventory().RemoveItem("$item_coins", Mathf.Max(1, art.I("coinCost", 1)));
            }
            if (art.Has("colours")) Colour(player, live, art, f);
            if (art.Has("coefPerAlly")) Pool(player, live, art, f);
            if (art.I("stored", 0) > 0) Memory(player, art, f);
            // A parasite replaces any OnHit set earlier, including a memory's forgetting.
            if (art.B("parasite", false)) { f.Homing = true; f.OnHit = (flight, who) => Off.Run(Brood(player, live, art, who, flight.Hue)); }

            // The shot is aimed only when nothing above has already set its direction.
            if (f.Way == Vector3.forward) f.Way = Aim(player, live, f.Range);
            return f;
        }

        // the shot knows who it is for: keep the live target, or take the one aimed at
        private static Vector3 Aim(Player player, Live live, float range)
        {
            // A living target kept from earlier wins over whatever the player now faces.
            if (live.Target != null && !live.Target.IsDead()) return (live.Target.GetCenterPoint() - SignatureFx.HandOf(player)).normalized;
            Character struck = Blows.Aimed(player, range, live.HitPlayers);
            // A newly aimed character is stored as the live target, so the re-aim after charging
            // keeps to it.
            if (struck != null) { live.Target = struck; return (struck.GetCenterPoint() - SignatureFx.HandOf(player)).normalized; }
            return Off.Look(player);
        }

        // one colour, drawn in turn from those the art knows
        private static void Colour(Player player, Live live, ArtInfo art, Flight f)
        {
            // The colour is drawn from the first colours entries only, held to between 1 and 7.
            int drawn = Off.Next(player, art, Mathf.Clamp(art.I("colours", Colours.Length), 1, Colours.Length));
            string colour = Colours[drawn];
            // The art maps each colour name to an effect; a colour with no effect keeps the type
            // and hue that Make set.
            string effect = art.S(colour, "");
            // The ball is reset to the art's own visual, which restores it after a shockwave
            // cleared it.
            f.Ball = Off.Visual(art, StepHand);
            switch (effect)
            {
                case "fire": f.Type = HitData.DamageType.Fire; f.Hue = SignatureFx.Ember; f.Ball = "bow_projectile_fire"; break;
                case "frost": f.Type = HitData.DamageType.Frost; f.Hue = new Color(0.6f, 0.85f, 1f, 1f); f.Ball = "bow_projectile_frost"; break;
                case "poison": f.Type = HitData.DamageType.Poison; f.Hue = SignatureFx.Serpent; f.Ball = "bow_projectile_poison"; break;
                case "spirit": f.Type = HitData.DamageType.Spirit; f.Hue = new Color(0.7f, 0.5f, 1f, 1f); break;
                case "fastest": f.Type = HitData.DamageType.Pierce; f.Hue = new Color(1f, 0.92f, 0.4f, 1f); f.Speed *= 1.8f; break;
                case "knockback": f.Type = HitData.DamageType.Blunt; f.Hue = new Color(1f, 0.6f, 0.2f, 1f); f.Push = Mathf.Max(f.Push, 20f); break;
                // A healing colour does no harm and lets the shot touch allies, each healed for
                // 15% of their maximum health.
                case "heal": f.Hue = new Color(0.95f, 0.95f, 0.9f, 1f); f.Damage = 0f; f.Allies = true;
                    f.OnAlly = (flight, friend) =>
                    {
                        friend.Heal(friend.GetMaxHealth() * 0.15f, true);
                        OffenceFx.Spark("spirit", friend.GetCenterPoint(), flight.Hue, 0.8f);
                    };
                    break;
            }
            // Tint is set for the effects that keep the art's ball and recolour it; fire, frost
            // and poison switch to their own projectile prefabs instead.
            f.Tint = effect == "spirit" || effect == "fastest" || effect == "knockback" || effect == "heal";
            Off.Say(player, "lodge_arts_b_colour_" + colour);
        }

        // the shot pools with the allies nearby
        private static void Pool(Player player, Live live, ArtInfo art, Flight f)
        {
            List<Player> near = new List<Player>();
            FormsB.Allies(player, player.transform.position, 15f, near);
            // The caster is removed from the count when the ally search includes them.
            int allies = Mathf.Max(0, near.Count - (near.Contains(player) ? 1 : 0));
            f.Damage = Off.Hit(live, art, OffenceMaths.Pooled(art.F("coefPerAlly", 0.8f), allies, 4));
            // A pooled shot always pierces and is at least 60 fast and 60 long.
            f.Pierce = true;
            f.Speed = Mathf.Max(f.Speed, 60f);
            f.Range = Mathf.Max(f.Range, 60f);
            Off.Say(player, "lodge_arts_b_pooled", allies);
            // it stakes a power if it never found one to strike
            f.OnEnd = (flight, at) => { if (flight.Hits == 0) Stake(player, live); };
        }

        // the first other power set, set aside for a week
        private static void Stake(Player player, Live live)
        {
            PowerSet set = Lodge.Powers(player);
            if (set == null || set.slots == null) return;
            foreach (PowerDef slot in set.slots)
            {
                // Only the first shaped slot other than the one now firing is staked.
                if (slot != null && slot.slot != live.Slot && !string.IsNullOrEmpty(slot.shape))
                {
                    // The stake is a cooldown of 604800 seconds, seven days.
                    Cooldowns.Start(player, slot.slot, 604800f);
                    Off.Say(player, "lodge_arts_b_stake_lost");
                    return;
                }
            }
        }

        // a memory: foes struck forget, allies struck are shown the last saved place
        private static void Memory(Player player, ArtInfo art, Flight f)
        {
            // The memory is spent when the shot is built, hit or miss; Ready refuses once the
            // count reaches zero.
            Memories[art.id] = Left(art) - 1;
            f.Damage = 0f;
            f.Allies = true;
            f.Hue = new Color(0.75f, 0.7f, 1f, 1f);
            float forget = art.F("forget", 6f);
            f.OnHit = (flight, who) => Off.Run(Forget(who, forget));
            // The friend's position goes out as the direction, which Show reads to decide who
            // receives the pin.
            f.OnAlly = (flight, friend) =>
            {
                Vector3 place = Place(player);
                Off.Play(player, art, StepMemory, place, friend.transform.position, 0f, true);
            };
        }

        // where the last saved pin points, or here if there is none
        private static Vector3 Place(Player player)
        {
            try
            {
                // The map's pin list is read through Traverse, and the search runs from the end,
                // so the most recently added saved pin wins.
                List<Minimap.PinData> pins = Minimap.instance != null ? Traverse.Create(Minimap.instance).Field("m_pins").GetValue<List<Minimap.PinData>>() : null;
                if (pins != null)
                    for (int i = pins.Count - 1; i >= 0; i--)
                        if (pins[i] != null && pins[i].m_save) return pins[i].m_pos;
            }
            catch (System.Exception) { }
            // Any failure reading the pins, or no saved pin, falls back to the caster's own
            // position.
            return player.transform.position;
        }

        // the one struck forgets for a while
        private static IEnumerator Forget(Character who, float seconds)
        {
            // The forgetting lasts 1 to 20 seconds, so a forget of 30 lasts 20.
            float until = Time.time + Mathf.Clamp(seconds, 1f, 20f);
            Statuses.Hold(who, Statuses.Hushed, 1f, Mathf.Clamp(seconds, 1f, 20f));
            // It is repeated every half second and stops early if the one struck dies or is gone.
            while (Time.time < until && who != null && !who.IsDead())
            {
                Off.Forgets(who);
                OffenceFx.Crown(who, new Color(0.75f, 0.7f, 1f, 1f), 0.6f);
                yield return new WaitForSeconds(0.5f);
            }
        }

        // the parasite: its poison grows with each attack the one struck begins
        private static IEnumerator Brood(Player player, Live live, ArtInfo art, Character who, Color hue)
        {
            // The parasite lives 5 to 120 seconds, 60 by default, and also ends if the caster
            // dies.
            float until = Time.time + Mathf.Clamp(art.F("time", 60f), 5f, 120f);
            float grow = art.F("growPerTargetAttack", 0.05f);
            int fights = 0;
            bool was = false;
            float beat = 0f;
            while (Time.time < until && who != null && !who.IsDead() && Off.Alive(player))
            {
                bool now = who.InAttack();
                // Only the moment an attack begins is counted, not every tick spent attacking.
                if (now && !was) fights++;
                was = now;
                beat += 0.25f;
                // Ticks are a quarter second, so the poison lands every eighth tick, once per two
                // seconds.
                if (beat >= 2f)
                {
                    beat = 0f;
                    Off.Typed(player, live, who, HitData.DamageType.Poison, Off.Hit(live, art, 0.1f) * OffenceMaths.Brood(grow, fights), 0f, Vector3.up);
                    OffenceFx.Fx(Off.Visual(art, StepFlight), who.GetCenterPoint(), Vector3.up, 0.5f, 1.2f, hue, false);
                }
                yield return new WaitForSeconds(0.25f);
            }
        }

        // the shot: goes when the charge is let go, from the hand
        private IEnumerator Loose(Player player, Live live, ArtInfo art, Flight f, float charge)
        {
            // The charge is waited out in seconds, and the shot is dropped if the caster died
            // meanwhile.
            if (charge > 0f) yield return new WaitForSeconds(charge);
            if (!Off.Alive(player)) yield break;
            // The shot starts 0.6 in front of the hand.
            f.From = SignatureFx.HandOf(player) + Off.Look(player) * 0.6f;
            // A charged shot aims again, since the target may have moved while it charged.
            if (charge > 0f) f.Way = Aim(player, live, f.Range);
            // The watch covers travel time plus 1.5 seconds: range 35 at speed 32 gives about 2.6;
            // speed is floored at 1.
            HitWatch.Flying(live, f.Range / Mathf.Max(1f, f.Speed) + 1.5f);
            // Direction times range and the speed are sent so that remote clients can rebuild a
            // visual flight of the same length.
            Off.Play(player, art, StepFlight, f.From, f.Way.normalized * f.Range, f.Speed, true);
            f.Visual = false;
            Vector3 hand = f.From;
            // The earlier OnEnd, such as the pool's stake, is kept and run before the impact
            // effect.
            System.Action<Flight, Vector3> after = f.OnEnd;
            f.OnEnd = (flight, at) =>
            {
                if (after != null) after(flight, at);
                // The impact is sized by the blast radius, at least 1, and faces along the path
                // from the hand.
                Off.Play(player, art, StepImpact, at, at - hand, Mathf.Max(1f, flight.Blast), true);
            };
            Flights.Launch(f);
        }

        // what is remembered comes back a little at a time
        public override void Tick(Player player, float dt)
        {
            // Refills happen at most once every 30 seconds across all arts.
            if (Time.time < _memoryAt || Memories.Count == 0) return;
            _memoryAt = Time.time + 30f;
            // The keys are copied because the loop writes to the table.
            foreach (string id in new List<string>(Memories.Keys))
            {
                ArtInfo art = ArtBook.Art(id);
                // Arts no longer in the book are skipped, and no count rises above its stored
                // value.
                if (art != null && Memories[id] < art.I("stored", 6)) Memories[id]++;
            }
        }

        /// <summary>
        /// After clearing, the next use reseeds each art at full.
        /// </summary>
        public override void Forget() { Memories.Clear(); }

        internal override void Show(Character who, ArtInfo art, int step, Vector3 at, Vector3 dir, float f)
        {
            // Colours come from the caster, so every viewer sees the same hue.
            Color tone = Off.Tone(who);
            Color hue = Off.Hue(art, tone);
            bool tinted = Off.Element(art) == "megin";
            switch (step)
            {
                case StepHand:
                    OffenceFx.Fx(Off.Visual(art, StepFlight), at, dir, 0.6f, 1.2f + f, hue, tinted);
                    SignatureFx.Look("gather", at, tone, 0.6f + f * 0.2f, 0.6f + f, PowerFx.Hand(who, false));
                    if (f > 0.5f) OffenceFx.Ring(who.transform.position, 0.4f, 2f + f, hue, f, 0.12f, 0f);
                    break;
                case StepFlight:
                    // The local caster already launched the real flight, so only other clients
                    // draw this visual copy.
                    if (who != Player.m_localPlayer) Flights.Launch(new Flight { Visual = true, From = at, Way = dir, Range = dir.magnitude, Speed = Mathf.Max(5f, f), Ball = Off.Visual(art, StepHand), Hue = hue, Tint = tinted });
                    break;
                case StepImpact:
                    // Here f is the blast radius: a radius of 5 gives a size of 1.1, held to 0.5
                    // to 1.6.
                    OffenceFx.Fx(Off.Visual(art, StepFlight), at, dir, Mathf.Clamp(0.5f + f * 0.12f, 0.5f, 1.6f), 2f, hue, tinted);
                    OffenceFx.Spark(Off.Element(art), at, hue, 0.8f);
                    break;
                case StepMemory:
                    {
                        Player local = Player.m_localPlayer;
                        // The pin goes only to a local player standing within 3 of the struck
                        // ally, and never to the caster.
                        if (local != null && who != local && Vector3.Distance(local.transform.position, dir) < 3f && Minimap.instance != null)
                        {
                            Minimap.instance.AddPin(at, Minimap.PinType.Icon3, TextApi.T("lodge_arts_b_memory_pin"), true, false, 0L, default(PlatformUserID));
                            Off.Say(local, "lodge_arts_b_memory_got");
                        }
                        OffenceFx.Spark("spirit", dir + Vector3.up, hue, 0.7f);
                        break;
                    }
            }
        }
    }
}
