/*
 * Registers every signature power once and holds two of them: a ground slam that turns spare megin
 * into charge, and a grip that picks one of three strikes from the caster's stance. Each Run deals
 * damage through Signatures.Strike or Blows.Strike, sometimes after a delay in a coroutine. It
 * passes Signatures.Play a direction whose length carries the charge or stance number. Each Show
 * reads that length back from its own dir and plays a timed look, so both sides must keep the same
 * scale and delays.
 */
using MidgardPlus.Api;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>Registers every signature power, once.</summary>
    internal static class SigPowers
    {
        internal static void RegisterAll()
        {
            // A second call returns at once, so no second set of instances is made.
            if (_done) return;
            _done = true;

            Signatures.Register(new ThorsTak());
            Signatures.Register(new Thrigrip());
            Signatures.Register(new Eldingarhamr());
            Signatures.Register(new Rain("villiveidr", 16, 2.4f, 1.6f, false));
            Signatures.Register(new Rain("nidhogg", 22, 3f, 2f, true));
            Signatures.Register(new Gleipnir());
            Signatures.Register(new SolMani());
            Signatures.Register(new Nornahlutr());
            Signatures.Register(new Draugthraell());
            Signatures.Register(new Valkyrjudans());
            Signatures.Register(new Reykherr());
            Signatures.Register(new Odrerir());
            Signatures.Register(new Ragnarok());
            Signatures.Register(new Muspell());
            Signatures.Register(new Huginn());
            Signatures.Register(new Bifrost());
            Signatures.Register(new Hulin());
            Signatures.Register(new Seidr());
            Signatures.Register(new Gandr());
        }

        private static bool _done;
    }

    /// <summary>A ground slam. Spare megin becomes charge, and charge a wider, harder blow.</summary>
    internal sealed class ThorsTak : SigBase
    {
        public override string Id => "thorstak";

        public override bool Run(Player player, Live live)
        {
            // Only megin above the cast's own cost is spent, capped at max(1, MeginCost). With 50
            // megin, a cost of 20 and a MeginCost of 10, spend is 10; with megin at or below the
            // cost it is 0.
            float spend = Mathf.Clamp(Lodge.Megin - live.Cost, 0f, Mathf.Max(1f, live.Built.MeginCost));
            if (spend > 0f) Lodge.SpendMegin(spend);
            // Charge runs from 1 with nothing spent to 2 at the cap: 10 of 10 gives 2, and 5 of 10
            // gives 1.5.
            float charge = 1f + spend / Mathf.Max(1f, live.Built.MeginCost);
            // Radius scales from 0.8× at charge 1 to 1.2× at charge 2, so a built radius of 5
            // becomes 4 or 6.
            float radius = live.Built.Radius * (0.8f + 0.4f * (charge - 1f));

            Vector3 feet = player.transform.position;
            // The direction's length is the charge, which Show clamps back to 1–2.
            Signatures.Play(player, live, feet, Flat(player.transform.forward) * charge, 0f);
            MidgardApi.Run(Slam(player, live, feet, charge, radius));
            return true;
        }

        private static IEnumerator Slam(Player player, Live live, Vector3 feet, float charge, float radius)
        {
            yield return new WaitForSeconds(0.55f);
            // Nothing lands if the caster died during the wind-up.
            if (!Shapes.Alive(player)) yield break;
            // Centred on where the player stands after the 0.55 s wind-up, which Show also waits
            // out; damage grows with charge.
            Signatures.Strike(player, live, player.transform.position, radius, live.Built.Damage * charge, live.Built.Push);
        }

        public override void Show(Character who, string element, Vector3 at, Vector3 dir, Color tone, float size)
        {
            float charge = Mathf.Clamp(dir.magnitude, 1f, 2f);
            MidgardApi.Run(Shown(who, element, at, Hue(element, tone), tone, charge, size));
        }

        private static IEnumerator Shown(Character who, string element, Vector3 at, Color hue, Color tone, float charge, float size)
        {
            SignatureFx.Look("gather", SignatureFx.HandOf(who), tone, 0.8f * charge, 0.8f, PowerFx.Hand(who, false));
            SignatureFx.Ring(SignatureFx.Ground(at), 5f * charge, 0.6f, hue, 0.5f, 0.15f, 0f);

            yield return new WaitForSeconds(0.55f);

            Vector3 ground = SignatureFx.Ground(who != null ? who.transform.position : at);
            // Mirrors the radius rule in Run with a base of 6 and the look's size, so charge 1.5
            // and size 1 give 6.
            float spread = 6f * (0.8f + 0.4f * (charge - 1f)) * size;
            SignatureFx.Ring(ground, 0.6f, spread, hue, 0.7f, 0.7f, 0f);
            SignatureFx.Ring(ground, 0.4f, spread * 1.8f, Color.Lerp(hue, Color.white, 0.3f), 0.9f, 0.18f, 0f);
            SignatureFx.Burst(element, ground, hue, 1.4f * charge);
            SignatureFx.Look("flourish_styrkr", ground, tone, 1.2f, 2f);

            int rays = SignatureFx.Light ? 5 : 10;
            for (int i = 0; i < rays; i++)
            {
                float ang = i * Mathf.PI * 2f / rays + Random.Range(-0.2f, 0.2f);
                Vector3 way = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                SignatureFx.Jag(ground + way * 0.6f + Vector3.up * 0.1f, ground + way * spread + Vector3.up * 0.1f, hue, 0.18f, 0.8f, 0.35f);
            }
        }
    }

    /// <summary>One grip, three answers, picked by the caster's stance.</summary>
    internal sealed class Thrigrip : SigBase
    {
        public override string Id => "thrigrip";

        // The stances: a crouch strikes close, a guard sweeps an arc, and anything else
        // throws at the aimed point.
        internal const int Fist = 1;
        /// <summary>
        /// These numbers are also the length of the direction Run passes to the look, and Show
        /// rounds that length back into a stance.
        /// </summary>
        internal const int Thrown = 2;
        internal const int Blade = 3;

        public override bool Run(Player player, Live live)
        {
            // Crouch is checked first, so crouching while blocking still gives the close strike.
            int pose = player.IsCrouching() ? Fist : player.IsBlocking() ? Blade : Thrown;
            Vector3 way = Flat(player.GetLookDir());
            Vector3 feet = player.transform.position;

            switch (pose)
            {
                case Fist:
                    Vector3 struck = feet + way * 1.6f;
                    Signatures.Play(player, live, struck, way * 1f, 0f);
                    Signatures.Strike(player, live, struck, 2.6f, live.Built.Damage * 1.5f, live.Built.Push * 1.5f);
                    break;

                case Blade:
                    Signatures.Play(player, live, feet, way * 3f, 0f);
                    List<Character> caught = new List<Character>();
                    // A 150 degree cone out to the built radius, facing the flattened look
                    // direction.
                    Shapes.InCone(player, feet, way, live.Built.Radius, 150f, live.HitPlayers, caught);
                    // The value Enter returns is handed back to Leave in finally, so the watch is
                    // closed even if a strike throws.
                    Live was = HitWatch.Enter(live);
                    try
                    {
                        foreach (Character foe in caught)
                        {
                            // Each foe is pushed away from the caster's feet, stagger is at least
                            // 1, and Struck counts only blows that land.
                            if (Blows.Strike(player, foe, live.Built.Damage * 1.15f, live.Element, live.Built.Push, Mathf.Max(1f, live.Built.Stagger), foe.transform.position - feet, live.HitPlayers)) live.Struck++;
                        }
                    }
                    finally { HitWatch.Leave(was); }
                    break;

                default:
                    Vector3 at = Signatures.AimAt(player, live);
                    Signatures.Play(player, live, at, way * 2f, 0f);
                    MidgardApi.Run(Land(player, live, at));
                    break;
            }
            return true;
        }

        private static IEnumerator Land(Player player, Live live, Vector3 at)
        {
            yield return new WaitForSeconds(0.35f);
            if (!Shapes.Alive(player)) yield break;
            // The blow falls on the point fixed at cast time with radius 3.5, so a quarry that
            // moves during the 0.35 s flight can step out of it.
            Signatures.Strike(player, live, at, 3.5f, live.Built.Damage, live.Built.Push);
        }

        public override void Show(Character who, string element, Vector3 at, Vector3 dir, Color tone, float size)
        {
            // A length of 2.4 rounds to 2, the throw; lengths beyond 3 clamp to 3, which the
            // default branch draws as the guard arc.
            int pose = Mathf.Clamp(Mathf.RoundToInt(dir.magnitude), 1, 3);
            Color hue = Hue(element, tone);
            Vector3 way = Flat(dir);
            Vector3 ground = SignatureFx.Ground(at);

            switch (pose)
            {
                case Fist: MidgardApi.Run(Shockwave(who, ground, element, hue, size)); break;
                case Thrown: MidgardApi.Run(Fireball(who, at, element, hue)); break;
                default: MidgardApi.Run(Arc(who, way, element, hue, size)); break;
            }
        }

        private static IEnumerator Shockwave(Character who, Vector3 ground, string element, Color hue, float size)
        {
            SignatureFx.Line(who.GetCenterPoint() + who.transform.forward * 0.8f, ground + Vector3.up * 0.6f, Color.Lerp(hue, Color.white, 0.4f), 1.4f * size, 0.4f);
            SignatureFx.Burst(element, ground, hue, 1.4f);
            SignatureFx.Look("flourish_styrkr", ground, hue, 1.1f, 2f);

            for (int wave = 0; wave < 3; wave++)
            {
                // Three rings grow to 3, 4.6 and 6.2 times size and fade in alpha from 0.5 to
                // 0.26, with the middle one whitened.
                SignatureFx.Ring(ground, 0.3f, (3f + wave * 1.6f) * size, wave == 1 ? Color.Lerp(hue, Color.white, 0.35f) : hue, 0.7f, 0.5f - wave * 0.12f, 0f);
                if (wave == 0)
                {
                    for (int i = 0; i < (SignatureFx.Light ? 4 : 8); i++)
                    {
                        float ang = i * Mathf.PI * 2f / (SignatureFx.Light ? 4 : 8);
                        Vector3 step = new Vector3(Mathf.Cos(ang), 0.1f, Mathf.Sin(ang));
                        SignatureFx.Jag(ground + step * 0.5f, ground + step * (4f * size), hue, 0.2f, 0.7f, 0.3f);
                    }
                }
                yield return new WaitForSeconds(0.12f);
            }
        }

        private static IEnumerator Fireball(Character who, Vector3 at, string element, Color hue)
        {
            Color flame = Color.Lerp(hue, SignatureFx.Ember, 0.6f);
            Vector3 from = SignatureFx.HandOf(who);
            Vector3 to = at + Vector3.up * 0.8f;

            int parts = SignatureFx.Light ? 5 : 9;
            Vector3 last = from;
            for (int k = 1; k <= parts; k++)
            {
                float t = k / (float)parts;
                // A sine lift raises the path up to 2.2 m above the straight line at its middle.
                // With 9 parts, t steps by 1/9 from the hand to the target.
                Vector3 step = Vector3.Lerp(from, to, t) + Vector3.up * Mathf.Sin(t * Mathf.PI) * 2.2f;
                // Width grows from 0.6 at the first part to 1.08 at the last, so the ball swells
                // toward its target.
                SignatureFx.Line(last, step, flame, 0.9f * (0.6f + t * 0.6f), 0.7f);
                SignatureFx.Line(last, step, Color.Lerp(flame, Color.white, 0.5f), 0.3f, 0.5f);
                if (k % 2 == 0) SignatureFx.Hit("fire", step, flame, 0.6f);
                last = step;
                yield return new WaitForSeconds(0.035f);
            }

            Vector3 ground = SignatureFx.Ground(at);
            SignatureFx.Burst(element == "megin" ? "fire" : element, ground, flame, 1.4f);
            SignatureFx.Ring(ground, 0.4f, 4f, flame, 0.8f, 0.45f, 0f);
            SignatureFx.Ring(ground, 0.3f, 2.6f, Color.Lerp(flame, Color.white, 0.4f), 0.6f, 0.2f, 0f);
        }

        private static IEnumerator Arc(Character who, Vector3 way, string element, Color hue, float size)
        {
            Vector3 centre = who.GetCenterPoint();
            Color edge = Color.Lerp(hue, Color.white, 0.5f);
            for (int sweep = 0; sweep < 3; sweep++)
            {
                float reach = (5f - sweep * 0.7f) * size;
                // Each sweep is shorter (5, 4.3 and 3.6 times size), 0.25 m higher and fainter
                // than the last, with the middle one whitened.
                SignatureFx.Crescent(centre + Vector3.up * (0.25f * sweep - 0.25f), way, reach, 160f, sweep == 1 ? edge : hue, 0.55f - sweep * 0.12f, 0.6f);
                yield return new WaitForSeconds(0.05f);
            }
            SignatureFx.Hit(element, centre + way * 3f, hue, 1f);
            SignatureFx.Ring(SignatureFx.Ground(who.transform.position), 0.5f, 5f * size, hue, 0.6f, 0.2f, 0f);
        }
    }
}
