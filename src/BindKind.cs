using System;
using System.Collections;
using System.Collections.Generic;
using MidgardPlus.Api;
using Splatform;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// Bindings — the ground under a foe holds him in place. Nets hold everyone near and then steer the foe;
    /// strangleholds silence and tick instead of burning; bites strike and then hold; a sworn binding remembers
    /// the first kind it caught; binding things pulls loose objects toward the caster.
    internal sealed class BindKind : OffenceKind
    {
        /// <summary>
        /// Steps go to Off.Play and come back through Show's switch. Each value must stay distinct
        /// and match a case there, or the cast shows nothing.
        /// </summary>
        private const int StepGrab = 0, StepHeld = 1, StepNet = 2, StepBite = 3;
        private const float PullKeep = 2f;
        /// <summary>
        /// The full key is this prefix plus the art id, so each art swears to its own kind. The
        /// stored value is a prefab name kept in the player's custom data.
        /// </summary>
        internal const string SwornKey = "MPL_ArtB_Sworn_";
        /// <summary>
        /// Shared scratch list: whoever fills it copies what it needs and clears it before doing
        /// anything else.
        /// </summary>
        private static readonly List<Character> Near = new();
        public override string Id => "chain_bind";

        /// A cast range, when built, wins. Otherwise a radius art without the bleeding requirement reaches
        /// a little less far than the rest.
        private static float Range(Live live, ArtInfo art) => live.Built.Range > 0f ? live.Built.Range
            : art.Has("radius") && !art.Has("bledNear") ? 18f : 20f;

        /// Wanting the recorded requirements up front keeps a refusal from stripping the caster anyway.
        public override string Ready(Player player, Live live, ArtInfo art)
        {
            // Refusals come back as string codes; an empty string means ready.
            var miss = Off.Target(player, live, Range(live, art), false);
            // Only a missing target is waived, and only for an objects art with a loose body under
            // the look. Every other refusal still stands.
            if (miss == "lodge_cast_no_target" && art.B("objects") && Thing(player, Range(live, art)) != null) return "";
            if (miss.Length > 0) return miss;
            if (art.B("bledNear"))
            {
                // The foe must be hurt and near enough.
                var foe = live.Target;
                // Within half a point of full health counts as unhurt: at 100 max, 99.6 refuses
                // and 99.4 passes. The reach defaults to 30 metres.
                if (foe.GetHealth() >= foe.GetMaxHealth() - 0.5f || Vector3.Distance(foe.transform.position, player.transform.position) > art.F("radius", 30f))
                    return "lodge_arts_b_no_blood";
            }
            // A second sworn thing would go unbound while the arm still answers.
            if (art.B("swornKind"))
            {
                var kin = Sworn(player, art);
                // An empty sworn kind means nothing is sworn yet, so any foe passes. Run does not
                // compare kinds again and leans on this check.
                if (kin.Length > 0 && kin != Utils.GetPrefabName(live.Target.gameObject)) return "lodge_arts_b_not_sworn";
            }
            return "";
        }

        /// The loose piece of the world this look rests on — something laid for the taking, not a building piece
        /// and not a creature. Kinematic bodies are not for him either.
        private static Rigidbody Thing(Player player, float range)
        {
            // The first solid or item surface along the look wins, so a wall in front of an object
            // hides it.
            if (!Physics.Raycast(player.GetEyePoint(), Off.Look(player), out var hit, range,
                Blows.Solid | LayerMask.GetMask("item"), QueryTriggerInteraction.Ignore))
                return null;
            var body = hit.collider != null ? hit.collider.attachedRigidbody : null;
            // Setting velocity does not move a kinematic body. Building pieces and creatures are
            // left out; this path only flings loose objects.
            if (body == null || body.isKinematic || body.GetComponentInParent<Piece>() != null
                || body.GetComponentInParent<Character>() != null) return null;
            return body;
        }

        /// The prefab this kind's arm is sworn to, if it is.
        internal static string Sworn(Player player, ArtInfo art)
            => player.m_customData.TryGetValue(SwornKey + art.id, out var kin) ? kin ?? "" : "";

        public override bool Run(Player player, Live live, ArtInfo art)
        {
            Off.Prime(live, art);
            var foe = live.Target;
            var hue = Off.Hue(art, Off.Tone(live));
            // Only the sworn branch uses this value: the built time or 3 seconds, clamped to
            // 0.5..120.
            var seconds = Mathf.Clamp(live.Built.Time > 0f ? live.Built.Time : 3f, 0.5f, 120f);

            if (foe == null || foe.IsDead())
            {
                // Nothing of flesh near: what the look rests on is drawn up instead.
                // It carries no damage: a crate thrown is not a blow struck.
                var thing = art.B("objects") ? Thing(player, Range(live, art)) : (Rigidbody)null;
                if (thing == null) return Off.Refuse("lodge_cast_no_target");
                var hand = ((Character)player).GetCenterPoint();
                var fly = hand - thing.position;
                // Speed is 1.6 per metre of gap, kept within 6..18, plus 3 upward. A 5 m gap gives
                // 8, 2 m gives 6 and 20 m gives 18. Velocity is set outright, so the body's mass
                // plays no part.
                thing.linearVelocity = fly.normalized * Mathf.Clamp(fly.magnitude * 1.6f, 6f, 18f) + Vector3.up * 3f;
                Off.Play(player, art, StepGrab, SignatureFx.HandOf(player), thing.position - SignatureFx.HandOf(player), 0.8f, true);
                return true;
            }

            // The branches below are tried in this order and the first flag set wins. An art
            // carrying several flags uses only the first.
            var other = foe;
            // A contract pulls the foe toward the caster instead of holding him.
            if (art.B("contract"))
            {
                Pull(player, live, other);
                Off.Play(player, art, StepGrab, SignatureFx.HandOf(player), other.GetCenterPoint() - SignatureFx.HandOf(player), 0.8f, true);
                return true;
            }
            if (art.B("swornKind"))
            {
                var kin = Utils.GetPrefabName(foe.gameObject);
                // Sworn once: the first catch is what the cloth answers for afterwards.
                if (Sworn(player, art).Length == 0)
                {
                    // Written only while empty, so the first kind caught stays. From then on Ready
                    // refuses every other kind.
                    player.m_customData[SwornKey + art.id] = kin;
                    Off.Say(player, "lodge_arts_b_sworn_kind", foe.GetHoverName());
                }
                // This hold lasts the built time, not the art's root value.
                Statuses.Hold(other, Statuses.Fettered, 1f, seconds);
                if (art.B("sealPowers")) SigStatus.Hold(other, SigStatus.Sealed, seconds);
                Off.Play(player, art, StepHeld, other.GetCenterPoint(), SignatureFx.HandOf(player) - other.GetCenterPoint(), seconds, true);
                return true;
            }
            if (art.B("net"))
            {
                // The coroutine carries the effect, and Run reports success at once.
                Off.Run(Net(player, live, art, other, hue));
                return true;
            }
            if (art.B("choke"))
            {
                Off.Run(Choke(player, live, art, other));
                return true;
            }
            if (art.B("bite"))
            {
                // The bite shows first, and the blow lands a moment after.
                var hold = art.F("hold", 3f);
                // The hold length travels as the effect value, and Head clamps it to 0.5..6
                // seconds.
                Off.Play(player, art, StepBite, SignatureFx.HandOf(player), foe.GetCenterPoint() - SignatureFx.HandOf(player), hold, true);
                Off.Run(Bite(player, live, art, other, hold));
                return true;
            }

            var root = art.F("root", 3f);
            Statuses.Hold(other, Statuses.Fettered, 1f, root);
            Off.Play(player, art, StepHeld, other.GetCenterPoint(), SignatureFx.HandOf(player) - other.GetCenterPoint(), root, true);
            // Any track entry turns tracking on. Its length defaults to 600 and is clamped to
            // 10..1200, so an entry of zero still tracks for 10 seconds.
            if (art.Has("track"))
            {
                // The doll knows where its owner is, for a measured while.
                Off.Run(Track(player, other, Mathf.Clamp(art.F("track", 600f), 10f, 1200f)));
                Off.Say(player, "lodge_arts_b_doll");
            }
            return true;
        }

        /// Toward the caster, nearer by until the next hit — said as a length.
        private static void Pull(Player player, Live live, Character foe)
        {
            var near = player.transform.position - foe.transform.position;
            // Flattened so a height gap neither adds to the pull distance nor tilts the push.
            near.y = 0f;
            // The built amount or 10, never below 1.
            var metres = PvpMaths.PullMetres(Mathf.Max(1f, live.Built.Amount > 0f ? live.Built.Amount : 10f), near.magnitude, PullKeep);
            var body = foe.GetComponent<Rigidbody>();
            var push = PvpMaths.PullForce(metres, body != null ? body.mass : 1f);
            // No damage is dealt: only the push lands, and only when the computed force is
            // positive.
            if (push > 0f) Blows.Strike(player, foe, 0f, HitData.DamageType.Damage, push, 0f, near, live.HitPlayers);
            Statuses.Snare(foe, 0.5f, 1.5f);
            // Counts as one strike whether or not a push went out.
            live.Struck++;
        }

        /// Holds everyone near the foe, then steers the foe toward where the caster aims.
        private IEnumerator Net(Player player, Live live, ArtInfo art, Character foe, Color hue)
        {
            var root = art.F("root", 3f);
            var steer = art.F("steer", 4f);
            var around = foe.transform.position;
            // The radius defaults to 4 here and again in the effect call below; change both
            // together.
            Off.Foes(player, around, live.Built.Radius > 0f ? live.Built.Radius : 4f, Near);
            var caught = new List<Character>(Near);
            Near.Clear();
            // Bosses are caught in the net but never rooted.
            foreach (var other in caught) if (!other.IsBoss()) Statuses.Hold(other, Statuses.Fettered, 1f, root);
            // The effect reads the hold time from this direction's length and the net radius from
            // the last value.
            Off.Play(player, art, StepNet, around, Vector3.up * root, live.Built.Radius > 0f ? live.Built.Radius : 4f, true);
            // One strike for the whole net, however many are caught.
            live.Struck++;
            // Steering begins only after the hold has run out.
            yield return new WaitForSeconds(root);
            var until = Time.time + steer;
            while (Time.time < until && foe != null && !foe.IsDead() && Off.Alive(player))
            {
                var aim = Blows.AimPoint(player, 30f) - foe.transform.position;
                aim.y = 0f;
                // Tugged toward where the caster aims, at walking pace.
                if (aim.magnitude > 1f) Off.Shove(foe, aim.normalized * 4f);
                OffenceFx.Line(SignatureFx.HandOf(player), foe.GetCenterPoint(), hue, 0.06f, 0.3f);
                // Four tugs a second, so the default 4-second steer gives about 16.
                yield return new WaitForSeconds(0.25f);
            }
        }

        /// One breath refused — and the voice gone with it for a measured while, with a small blow each tick.
        private IEnumerator Choke(Player player, Live live, ArtInfo art, Character foe)
        {
            var silence = Mathf.Clamp(art.F("silence", 4f), 0.5f, 10f);
            // The floor keeps the loop from spinning on a zero or tiny tick.
            var tick = Mathf.Max(0.25f, art.F("tick", 0.5f));
            Statuses.Hold(foe, Statuses.Fettered, 1f, silence);
            // Stamina is withheld for half a second only, not for the whole silence.
            Statuses.Hold(foe, Statuses.Hushed, 1f, 0.5f);
            SigStatus.Hold(foe, SigStatus.Sealed, silence);
            Off.Play(player, art, StepHeld, foe.GetCenterPoint() + Vector3.up * foe.GetHeight() * 0.3f,
                SignatureFx.HandOf(player) - foe.GetCenterPoint(), silence, true);
            var damage = live.Built.Damage > 0f ? live.Built.Damage : Off.Hit(live, art, 0.1f);
            var until = Time.time + silence;
            while (Time.time < until && foe != null && !foe.IsDead() && Off.Alive(player))
            {
                // The wait comes before each blow, so the first lands one tick in. With 4 seconds
                // and a 0.5 tick that makes about 8 blows.
                yield return new WaitForSeconds(tick);
                Off.Strike(player, live, foe, damage, 0f, Vector3.up);
            }
        }

        /// The blow lands a moment after the cast, then the hold goes in.
        private IEnumerator Bite(Player player, Live live, ArtInfo art, Character foe, float hold)
        {
            // A quarter second matches Head's five waves 0.05 seconds apart, so the blow lands as
            // the head arrives.
            yield return new WaitForSeconds(0.25f);
            // Checked again after the wait, since the foe may have died or the caster fallen in
            // the meantime.
            if (foe == null || foe.IsDead() || !Off.Alive(player)) yield break;
            var damage = live.Built.Damage > 0f ? live.Built.Damage : Off.Hit(live, art, 0.9f);
            Off.Strike(player, live, foe, damage, 0f, foe.transform.position - player.transform.position);
            // What did not kill him stops where it is.
            Statuses.Hold(foe, Statuses.Fettered, 1f, hold);
        }

        /// A map pin that follows the foe for a while, removed when he dies or the time runs out.
        private static IEnumerator Track(Player player, Character foe, float seconds)
        {
            if (Minimap.instance == null) yield break;
            var pin = Minimap.instance.AddPin(foe.transform.position, Minimap.PinType.Icon3,
                MidgardPlus.Api.TextApi.T("lodge_arts_b_doll_pin"), false, false, 0L, default(PlatformUserID));
            var until = Time.time + seconds;
            while (Time.time < until && foe != null && !foe.IsDead() && player != null)
            {
                pin.m_pos = foe.transform.position;
                yield return new WaitForSeconds(1f);
            }
            // Reached on every way out of the loop: time run out, foe gone or dead, or caster
            // gone.
            Minimap.instance?.RemovePin(pin);
        }

        // === Level art ======================
        internal override void Show(Character who, ArtInfo art, int step, Vector3 at, Vector3 dir, float f)
        {
            var tone = Off.Tone(who);
            var hue = Off.Hue(art, tone);
            var shadow = Off.Element(art) == "megin";
            switch (step)
            {
                case StepGrab:
                {
                    // A chain leaves her hand and runs out to where it takes.
                    var end = at + dir;
                    SignatureFx.Wave(at, end, hue, 0.2f, 0.7f, 0.5f);
                    OffenceFx.Chain(at, end, hue, 0.1f, 0.6f);
                    OffenceFx.Fx(Off.Visual(art, 1), end, -dir, 0.6f, 1.4f, hue, shadow);
                    break;
                }
                case StepHeld: // the hold settled: the ground gives, and holds all of what it gave
                {
                    // Here f is the hold time, clamped to 0.5..30, and the ground effect is cut to
                    // at most 4 seconds.
                    var hold = Mathf.Clamp(f, 0.5f, 30f);
                    // Only a position arrives here, so the bound creature is found again within 3
                    // metres, with the caster left out.
                    Off.Run(OffenceFx.Bound(Nearest(at, who), hue, hold));
                    OffenceFx.Chain(at + dir, at, hue, 0.15f, 0.8f);
                    OffenceFx.Fx(Off.Visual(art, 0), SignatureFx.Ground(at), Vector3.forward, 0.8f, Mathf.Min(hold, 4f), hue, shadow);
                    OffenceFx.Fx(Off.Visual(art, 1), at, Vector3.forward, 0.6f, 1.6f, hue, shadow);
                    break;
                }
                // In this step dir's length carries the hold time and f the net radius, as Net
                // sends them.
                case StepNet:
                {
                    // A round frame over the ground, wound once more outside it.
                    var radius = Mathf.Clamp(dir.magnitude, 0.5f, 10f);
                    var centre = SignatureFx.Ground(at);
                    for (var i = 0; i < 6; i++)
                    {
                        // Six spokes at 60-degree steps, each joined to the next rim point, make a
                        // hexagon of radius f. The ring sits at half that, so a 4-metre net has a
                        // 2-metre ring.
                        var a = i * Mathf.PI / 3f;
                        var to = centre + new Vector3(Mathf.Cos(a), 0.05f, Mathf.Sin(a)) * f;
                        OffenceFx.Line(centre + Vector3.up * 1.2f, to, hue, 0.06f, radius);
                        var b = centre + new Vector3(Mathf.Cos(a + Mathf.PI / 3f), 0.05f, Mathf.Sin(a + Mathf.PI / 3f)) * f;
                        OffenceFx.Line(to, b, hue, 0.05f, radius);
                    }
                    OffenceFx.Ring(centre, f * 0.5f, f * 0.5f, hue, 0.6f, 0.05f, radius);
                    OffenceFx.Fx(Off.Visual(art, 1), at + Vector3.up, Vector3.forward, 0.8f, 1.6f, hue, shadow);
                    OffenceFx.Fx(Off.Visual(art, 0), centre, Vector3.forward, 0.8f, radius, hue, shadow);
                    break;
                }
                case StepBite:
                {
                    // The bite runs out and stays on him a measured while.
                    Off.Run(Head(art, who, at, at + dir, f, hue));
                    break;
                }
            }
        }

        /// The man to bind, found again on the cast beats that have only the hand.
        private static Character Nearest(Vector3 at, Character not) => SignatureFx.Nearest(at, not, 3f);

        /// The head runs out from the hand to the foe in a few waves, then its jaws stay on him for the hold
        /// (every soul sees every effect, and none of this carries a hit).
        private static IEnumerator Head(ArtInfo art, Character who, Vector3 from, Vector3 to, float hold, Color hue)
        {
            var way = (to - from).normalized;
            var side = Vector3.Cross(Vector3.up, way).normalized;
            for (var i = 1; i <= 5; i++)
            {
                var at = Vector3.Lerp(from, to, i / 5f);
                SignatureFx.Wave(from, at, hue, 0.35f, 0.3f, 0.5f);
                yield return new WaitForSeconds(0.05f);
            }
            OffenceFx.Fx(Off.Visual(art, 0), from, way, 0.5f, 1f, hue, false);
            var until = Time.time + Mathf.Clamp(hold, 0.5f, 6f);
            while (Time.time < until)
            {
                // The jaws are redrawn every 0.35 seconds with lines that last 0.4, so they never
                // blink out.
                OffenceFx.Line(to - way * 1.2f + Vector3.up * 0.7f, to + side * 0.5f, hue, 0.25f, 0.4f);
                OffenceFx.Line(to - way * 1.2f - Vector3.up * 0.5f, to - side * 0.5f, hue, 0.25f, 0.4f);
                OffenceFx.Line(from, to - way * 1.2f, Color.Lerp(hue, Color.white, 0.3f), 0.3f, 0.4f);
                yield return new WaitForSeconds(0.35f);
            }
            OffenceFx.Fx(Off.Visual(art, 1), to, way, 0.6f, 1.6f, hue, false);
        }
    }
}
