/*
 * Casting grants the caster a surge status and plays the power's look. The look runs a coroutine
 * that dresses the character in crackling arcs until its time runs out or the character dies or is
 * destroyed. Run clamps the surge strength and hands the built time to Signatures.Play, while Show
 * takes its duration from the length of the direction it is given. The coroutine keeps one point
 * light on the character and removes it in a finally block when the loop ends or the iterator is
 * disposed.
 */
using MidgardPlus.Api;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>Wraps the caster in a lightning surge for the power's time.</summary>
    internal sealed class Eldingarhamr : SigBase
    {
        public override string Id => "eldingarhamr";

        public override bool Run(Player player, Live live)
        {
            // Strength is held between 0.1 and 0.5, so an Amount of 0.8 grants 0.5 and one of 0.05
            // grants 0.1.
            SigStatus.Grant(player, SigStatus.Surge, Mathf.Clamp(live.Built.Amount, 0.1f, 0.5f), live.Built.Time);
            Signatures.Play(player, live, player.transform.position, player.transform.forward, live.Built.Time);
            return true;
        }

        public override void Show(Character who, string element, Vector3 at, Vector3 dir, Color tone, float size)
        {
            Color edge = new Color(0.45f, 0.7f, 1f, 1f);
            // The element hue is pulled 60% toward the pale blue edge, so every element reads as
            // lightning. The duration is the magnitude of dir, clamped to 1.05–20 seconds: a
            // length of 8 runs 8 seconds, and a length of 1 runs 1.05.
            MidgardApi.Run(Arcs(who, Color.Lerp(Hue(element, tone), edge, 0.6f), edge, Mathf.Clamp(dir.magnitude, 1.05f, 20f)));
        }

        private static IEnumerator Arcs(Character who, Color hue, Color edge, float seconds)
        {
            float until = Time.time + seconds;
            // Where the last afterimage was left; it moves only once the character has gone far
            // enough to draw a new one.
            Vector3 last = who.transform.position;
            SignatureFx.Look("wear_hand", who.GetCenterPoint(), edge, 0.9f, seconds, who.transform);
            SignatureFx.Ring(SignatureFx.Ground(who.transform.position), 0.4f, 3f, edge, 0.8f, 0.4f, 0f);

            GameObject lamp = new GameObject("MPL_SurgeLight");
            // Parented without keeping world position, so the local offset below puts the light
            // 1.2 m above the character's origin, and it follows every move.
            lamp.transform.SetParent(who.transform, false);
            lamp.transform.localPosition = Vector3.up * 1.2f;
            Light glow = lamp.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = edge;
            glow.range = 3.5f;
            glow.intensity = SignatureFx.Light ? 0.6f : 1.2f;
            glow.shadows = LightShadows.None;

            List<Character> near = new List<Character>();
            try
            {
                // Stops at the deadline, or as soon as the character is destroyed (Unity's null)
                // or dead.
                while (Time.time < until && who != null && !who.IsDead())
                {
                    Vector3 chest = who.GetCenterPoint();
                    int arcs = SignatureFx.Light ? 3 : 6;
                    for (int i = 0; i < arcs; i++)
                    {
                        Vector3 from = chest + new Vector3(Random.Range(-0.4f, 0.4f), Random.Range(-0.7f, 0.8f), Random.Range(-0.4f, 0.4f));
                        Vector3 to = from + Random.onUnitSphere * Random.Range(0.7f, 1.2f);
                        SignatureFx.Jag(from, to, (i % 2 == 0 ? hue : Color.white), 0.22f, 0.25f, 0.25f);
                    }

                    int reaches = SignatureFx.Light ? 1 : 3;
                    for (int r = 0; r < reaches; r++)
                    {
                        float ang = Random.Range(0f, Mathf.PI * 2f);
                        Vector3 claw = SignatureFx.Ground(who.transform.position + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * Random.Range(1.5f, 2.8f));
                        Vector3 hand = chest + Vector3.up * Random.Range(-0.2f, 0.6f);
                        SignatureFx.Jag(hand, claw, edge, 0.3f, 0.3f, 0.45f);
                        Vector3 split = Vector3.Lerp(hand, claw, 0.5f);
                        SignatureFx.Jag(split, split + new Vector3(Random.Range(-1f, 1f), -0.4f, Random.Range(-1f, 1f)), Color.white, 0.14f, 0.25f, 0.2f);
                        SignatureFx.Ring(claw, 0.1f, 0.8f, edge, 0.4f, 0.12f, 0f);
                    }

                    // The list is reused every tick, so it is emptied before the query adds to it.
                    near.Clear();
                    Character.GetCharactersInRange(who.transform.position, 6f, near);
                    int linked = 0;
                    foreach (Character c in near)
                    {
                        if (c == null || c == who || c.IsDead() || c.IsPlayer()) continue;
                        // The cap is checked after the skips, so the caster, players and dead
                        // bodies never use up one of the two links.
                        if (linked >= 2) break;
                        SignatureFx.Jag(chest, c.GetCenterPoint(), edge, 0.26f, 0.3f, 0.6f);
                        SignatureFx.Hit("lightning", c.GetCenterPoint(), edge, 0.5f);
                        linked++;
                    }

                    if (glow != null) glow.intensity = (SignatureFx.Light ? 0.6f : 1.2f) * Random.Range(0.85f, 1f);

                    Vector3 feet = who.transform.position;
                    // Only after more than 0.35 m of movement: two posts and a lintel, 0.3 m to
                    // either side of the path, frame the old spot, and a streak joins it to the
                    // new one at 1 m height. Slow movement adds up until it passes the threshold.
                    if ((feet - last).magnitude > 0.35f)
                    {
                        Vector3 side = Vector3.Cross(Vector3.up, (feet - last).normalized) * 0.3f;
                        Color ward = new Color(edge.r, edge.g, edge.b, 0.55f);
                        SignatureFx.Line(last + side + Vector3.up * 0.1f, last + side + Vector3.up * 1.7f, ward, 0.22f, 0.7f);
                        SignatureFx.Line(last - side + Vector3.up * 0.1f, last - side + Vector3.up * 1.7f, ward, 0.22f, 0.7f);
                        SignatureFx.Line(last + side + Vector3.up * 1.7f, last - side + Vector3.up * 1.7f, ward, 0.22f, 0.7f);
                        SignatureFx.Line(last + Vector3.up, feet + Vector3.up, edge, 0.4f, 0.5f);
                        last = feet;
                    }

                    // Ticks every 0.15 s, so an 8 second look runs about 53 rounds of arcs.
                    yield return new WaitForSeconds(0.15f);
                }
            }
            finally { if (lamp != null) Object.Destroy(lamp); }
        }
    }
}
