/*
 * Draws what a Megin form cast looks like and changes nothing else. Show finds the shape's kind
 * through FormsBRules and hands off to one painter per kind: a bind line and ring, a song around
 * the singer, a fall figure or an oath, a store opening or release, or a cleansing fire. Each
 * painter combines Spectacle rings, Layers glyphs, impacts and motes, PowerFx streaks and MeginFx
 * prefabs, and draws fewer or none of its extras when MeginFx.Level is the light level. Galdr,
 * Mound and Cleanse are coroutines started through MidgardApi.Run, so they can pulse or pause over
 * time. Most painters pass their point through Ground first, so rings settle on nearby terrain.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    // The look of a Megin form: a ring where the hand rests, runes about a caster, and a figure that rises,
    // goes about a dark and sinks back. Each way still has a look at every light, and a Hushed one has a quiet look.
    internal static class FormsBLooks
    {
        /// <summary>
        /// Fixed tints blended into the caller's tone: Ghost for oath and fall, Flame and Sun for
        /// the cleansing fire, Blood for the store, and Song for galdr.
        /// </summary>
        private static readonly Color Ghost = new Color(0.78f, 0.88f, 1f);
        private static readonly Color Flame = new Color(1f, 0.58f, 0.24f);
        private static readonly Color Sun = new Color(1f, 0.86f, 0.50f);
        private static readonly Color Blood = new Color(0.82f, 0.24f, 0.20f);
        private static readonly Color Song = new Color(0.72f, 0.95f, 0.78f);
        /// <summary>
        /// Stone tries these prefab names in this order, and the first one with a usable mesh wins.
        /// </summary>
        private static readonly string[] StoneNames = { "rock4_coast", "Rock_3", "Rock_4", "rock1_mountain", "Rock_7" };

        /// <summary>
        /// A level that is neither light nor full still gets every non-light extra, but no lights.
        /// </summary>
        private static bool Light { get { return MeginFx.Level == MeginFx.LevelLight; } }
        private static bool Full { get { return MeginFx.Level == MeginFx.LevelFull; } }

        /// <summary>
        /// TierOf returns 0 for any id that is not in the ladder, null included, so only the
        /// fifteen ladder shapes count.
        /// </summary>
        internal static bool Ours(string shape) { return FormsBRules.TierOf(shape) > 0; }

        // dir is the reach a route chose, zero where it stands still. What comes out depends on the way, not on
        // the route.
        internal static void Show(Character who, string shape, string element, Vector3 at, Vector3 dir,
                                  Color tone, float size)
        {
            if (who == null) return;
            ShapeInfo d = Catalog.Shape(shape);
            // Catalogue radius, floored at 1 (or 4 if the shape is not in the catalogue), times
            // size clamped to 0.7–1.4. For example, radius 6 at size 2 gives 6 × 1.4 = 8.4.
            float r = (d != null ? Mathf.Max(1f, d.radius) : 4f) * Mathf.Clamp(size, 0.7f, 1.4f);
            // A reach of 1.01 or less counts as standing still, giving 0. A longer reach has its
            // length reused as seconds by the bind, song and store branches.
            float travel = dir.magnitude > 1.01f ? dir.magnitude : 0f;
            string kind = FormsBRules.KindOf(shape);
            if (kind == FormsBRules.Bind)
            {
                // Valtr receives the raw dir as a path vector, not the clamped length.
                if (shape == FormsBRules.Valtr) { Valtr(at, dir, tone); return; }
                // Clamped to 1–30, so a cast standing still still shows for 1 second.
                Bind(who, at, tone, Mathf.Clamp(travel, 1f, FormsBRules.MaxBind));
                return;
            }
            if (kind == FormsBRules.Song)
            {
                // Tone is half the cast tone and half Song. The length is clamped to 1–20 here and
                // capped again at 6 inside Galdr.
                MidgardApi.Run(Galdr(who.transform, shape, Color.Lerp(tone, Song, 0.5f), r, Mathf.Clamp(travel, 1f, 20f)));
                return;
            }
            if (kind == FormsBRules.Fall)
            {
                // Only a dir that points down by more than 1 takes the fall path, using the
                // caster's facing. Any other dir, zero included, shows the oath at the caster.
                if (dir.y < -1f) Fall(who, shape, at, who.transform.forward, tone, size);
                else Oath(who, tone);
                return;
            }
            if (kind == FormsBRules.Store)
            {
                // A moving cast opens the store on the caster for travel seconds. A cast standing
                // still releases it at the given point with radius r.
                if (travel > 0f) StoreOpen(who, tone, travel); else StoreRelease(who, shape, at, r);
                return;
            }
            // The fire is centred on the caster's position, not on at. Kinds that match no branch
            // draw nothing.
            if (kind == FormsBRules.Cleanse)
                MidgardApi.Run(Cleanse(who.transform.position, shape, r));
        }

        // I land rather than hang: a figure in the mid is a figure with nothing under it.
        private static Vector3 Ground(Vector3 at)
        {
            // Without a ZoneSystem instance the point is returned as given.
            if (ZoneSystem.instance == null) return at;
            float g = ZoneSystem.instance.GetGroundHeight(at);
            // The point snaps only when the ground is within 6 units vertically. At y 20, ground
            // at 16 snaps it to 16, while ground at 12 leaves it at 20.
            if (Mathf.Abs(g - at.y) < 6f) at.y = g;
            return at;
        }

        private static void Runes(Vector3 centre, float radius, Color hue, int count, float tall, float life)
        {
            for (int i = 0; i < count; i++)
            {
                // Points are spread evenly around the circle, so 6 runes sit 60° apart. Each rune
                // is an upright stroke plus a short stroke from 55% to 85% of its height, leaning
                // 0.18 along the tangent.
                float a = i * Mathf.PI * 2f / count;
                Vector3 p = centre + new Vector3(Mathf.Cos(a) * radius, 0.1f, Mathf.Sin(a) * radius);
                Vector3 tangent = new Vector3(-Mathf.Sin(a), 0f, Mathf.Cos(a)) * 0.18f;
                PowerFx.Streak(p, p + Vector3.up * tall, hue, 0.08f, life);
                PowerFx.Streak(p + Vector3.up * (tall * .55f), p + Vector3.up * (tall * .85f) + tangent, hue, 0.06f, life);
            }
        }

        // The bind is a line thrown from the hand to the mark, and a plain ring drawn around the mark.
        private static void Bind(Character who, Vector3 at, Color tone, float seconds)
        {
            Transform hand = PowerFx.Hand(who, false);
            // The line starts at the hand when PowerFx finds one, and at the centre point
            // otherwise.
            PowerFx.Streak(hand != null ? hand.position : who.GetCenterPoint(), at, tone, Light ? 0.08f : 0.14f, 0.6f);
            Vector3 feet = Ground(at);
            // The ring lasts the full bind time, but the glyph is capped at 12 seconds and the
            // sense_mark at 6.
            Spectacle.Ring(feet, 1.6f, 1.2f, tone, 0.6f, 0.12f, seconds);
            Layers.Flash(at, tone, 1.2f, 0.3f);
            Layers.Glyph(feet, tone, 1.5f, Mathf.Min(seconds, 12f), 0.45f);
            if (!Light)
            {
                Runes(feet, 1.3f, Color.Lerp(tone, Color.white, 0.2f), 6, 0.7f, 1.2f);
                MeginFx.Show("sense_mark", at, Quaternion.identity, 0.8f, Mathf.Min(seconds, 6f), 0,
                    new FxStyle { Tone = tone, Particles = 12 });
            }
        }

        // Jordvegr is a waymark seen from above: a rune in the grass with the road marked out, and the stone
        // running it turns up at the far end where it lands.
        private static void Valtr(Vector3 at, Vector3 path, Color tone)
        {
            Vector3 feet = Ground(at);
            Spectacle.Ring(feet, 0.4f, 2.2f, tone, 0.7f, 0.22f, 0f);
            MeginFx.Show("burst_megin", feet, Quaternion.identity, 0.7f, 2f, 1,
                new FxStyle { Tone = new Color(0.62f, 0.58f, 0.52f), Particles = Light ? 6 : 14 });
            Layers.Impact(feet, tone, 2.2f, 0.9f, true);
            // Uses the same 1.01 threshold as Show: a short path stops after the rune and burst,
            // with no stone and no road.
            if (path.magnitude < 1.01f) return;
            Vector3 far = feet + path;
            GameObject stone = Stone();
            if (stone != null)
            {
                FormRoller roller = stone.AddComponent<FormRoller>();
                roller.From = feet;
                roller.To = far;
                // Life is path length over 14, clamped to 0.4–3. A 21-unit path gives 1.5, and a
                // 3-unit path gives 0.4.
                roller.Life = Mathf.Clamp(path.magnitude / 14f, 0.4f, 3f);
            }
            // The road streak is drawn whether or not a stone could be made.
            PowerFx.Streak(feet + Vector3.up * 0.3f, far + Vector3.up * 0.3f, tone, Light ? 0.12f : 0.2f, 1f);
        }

        // A stone and nothing more. The colliders are lost on the clone: only the mesh and its materials are copied.
        private static GameObject Stone()
        {
            if (ZNetScene.instance == null) return null;
            foreach (string name in StoneNames)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                MeshFilter mf = prefab != null ? prefab.GetComponentInChildren<MeshFilter>(true) : null;
                MeshRenderer mr = mf != null ? mf.GetComponent<MeshRenderer>() : null;
                // A prefab is skipped when it lacks a mesh or has no renderer on the same object
                // as its filter.
                if (mf == null || mf.sharedMesh == null || mr == null) continue;
                GameObject stone = new GameObject("MPL_FormStone");
                stone.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                stone.AddComponent<MeshRenderer>().sharedMaterials = mr.sharedMaterials;
                float extent = mf.sharedMesh.bounds.size.magnitude;
                // Scales the clone so its bounds diagonal is about 1.6: an extent of 4 gives a
                // scale of 0.4. The 0.1 floor keeps a tiny mesh from blowing up the divide.
                stone.transform.localScale = Vector3.one * (1.6f / Mathf.Max(0.1f, extent));
                // The clone is destroyed after 5 seconds, which is longer than the 3-second cap on
                // Life.
                UnityEngine.Object.Destroy(stone, 5f);
                return stone;
            }
            return null;
        }

        /// <summary>
        /// Lays rings, a glyph and motes once. Then, on each beat, it draws a streak above the
        /// singer's current position, stepping 1.3 radians a round, until the time is up or the
        /// singer is gone.
        /// </summary>
        private static IEnumerator Galdr(Transform singer, string shape, Color hue, float radius, float seconds)
        {
            // Captured once: the rings stay at the starting spot while the loop reads the live
            // position.
            Vector3 feet = singer.position;
            Spectacle.Ring(feet, 0.6f, radius, hue, 1.4f, 0.12f, 0f);
            Spectacle.Ring(feet, radius, radius, hue, 0.8f, 0.08f, Mathf.Min(seconds, 6f));
            Layers.Glyph(feet, hue, Mathf.Clamp(radius * 0.35f, 1.4f, 3f), Mathf.Min(seconds, 6f), 0.45f, singer);
            Layers.Motes(feet, hue, 0.8f, 12, 1.2f, Mathf.Min(seconds, 6f), singer);
            Runes(feet, Mathf.Min(2.2f, radius * 0.3f), hue, Light ? 6 : 12, 0.9f, 1.6f);
            MeginFx.Show("aura_wisp", feet + Vector3.up, Quaternion.identity, 0.9f, 2.5f, 2,
                new FxStyle { Tone = hue, Particles = Light ? 8 : 18 });
            MeginFx.Sound("sound_pose", feet);
            float until = Time.time + Mathf.Min(seconds, 6f);
            // One beat per second at the light level and 0.6 seconds otherwise, so a 6-second song
            // draws about ten streaks.
            WaitForSeconds beat = new WaitForSeconds(Light ? 1f : 0.6f);
            int round = 0;
            // A destroyed Unity object compares equal to null, so the loop ends early if the
            // singer is removed.
            while (Time.time < until && singer != null)
            {
                Vector3 head = singer.position;
                float a = round * 1.3f;
                Vector3 p = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 0.7f;
                PowerFx.Streak(head + p + Vector3.up * 1.6f, head + p * 1.4f + Vector3.up * 2.4f, hue, 0.07f, 1.4f);
                // Byrr adds a low streak on the opposite side of the singer.
                if (!Light && shape == FormsBRules.Byrr)
                    PowerFx.Streak(head - p + Vector3.up * 0.4f, head - p * 2f + Vector3.up * 0.6f, hue, 0.05f, 0.8f);
                round++;
                yield return beat;
            }
        }

        private static void Oath(Character who, Color tone)
        {
            Vector3 feet = who.transform.position;
            Color sworn = Color.Lerp(tone, Ghost, 0.6f);
            Spectacle.Ring(feet, 2f, 0.6f, sworn, 1.2f, 0.12f, 0f);
            Layers.Glyph(feet, sworn, 1.4f, 1.6f, 0.45f);
            Runes(feet, 0.9f, sworn, Light ? 4 : 8, 1.1f, 1.4f);
            MeginFx.Show("aura_wisp", who.GetCenterPoint(), Quaternion.identity, 0.7f, 2f, 2,
                new FxStyle { Tone = sworn, Particles = Light ? 6 : 12 });
        }

        /// <summary>
        /// Recomputes r just as Show does, from the raw size. Only the three fall-row shapes draw
        /// anything; any other shape draws nothing.
        /// </summary>
        internal static void Fall(Character who, string shape, Vector3 at, Vector3 facing, Color tone, float size)
        {
            Vector3 feet = Ground(at);
            ShapeInfo d = Catalog.Shape(shape);
            float r = (d != null ? Mathf.Max(1f, d.radius) : 4f) * Mathf.Clamp(size, 0.7f, 1.4f);
            Color sworn = Color.Lerp(tone, Ghost, 0.7f);
            if (shape == FormsBRules.Andlat)
            {
                Spectacle.Ring(feet, 0.4f, r, sworn, 0.8f, 0.4f, 0f);
                MeginFx.Show("burst_spirit", feet, Quaternion.identity, 1.2f, 2.5f, 1,
                    new FxStyle { Tone = Ghost, Tint = false, Particles = Light ? 14 : 32, Lights = Full ? 1 : 0, LightPower = 0.4f, LightRange = 4f });
                Layers.Impact(feet, sworn, r, 1.1f, !Full);
                if (!Light) Spectacle.Ring(feet, 0.3f, r * 0.7f, Color.white, 0.6f, 0.2f, 0f);
            }
            else if (shape == FormsBRules.Aptrgangr)
            {
                // The figure stays for GhostSeconds, and the flag is true only when the caster is
                // the local player.
                Figure.Raise(feet, facing, sworn, 3.2f, who == Player.m_localPlayer, FormsBRules.GhostSeconds);
                Spectacle.Ring(feet, r, r, sworn, 0.8f, 0.14f, FormsBRules.GhostSeconds);
                MeginFx.Show("burst_spirit", feet, Quaternion.identity, 0.9f, 2f, 1,
                    new FxStyle { Tone = Ghost, Tint = false, Particles = Light ? 10 : 20 });
                // Impact and glyph radii are capped at 3 here, even for a wide shape.
                Layers.Impact(feet, sworn, Mathf.Min(r, 3f), 0.8f, true);
                Layers.Glyph(feet, sworn, Mathf.Min(r, 3f), FormsBRules.GhostSeconds, 0.4f);
            }
            else if (shape == FormsBRules.Haugvord) MidgardApi.Run(Mound(feet, r, sworn));
        }

        /// <summary>
        /// Draws the ward once, then redraws runes around its edge every 2 seconds (1.2 above the
        /// light level) until WardSeconds pass. At 1.2 that is about ten rounds, each overlapping
        /// the last because the runes live 1.6 seconds.
        /// </summary>
        private static IEnumerator Mound(Vector3 feet, float radius, Color hue)
        {
            Spectacle.Ring(feet, radius, radius, hue, 1f, 0.16f, FormsBRules.WardSeconds);
            // Scale is radius / 4 clamped to 0.6–1.6: radius 4 gives 1, and radius 8 is held at
            // 1.6.
            MeginFx.Show("zone", feet, Quaternion.identity, Mathf.Clamp(radius / 4f, 0.6f, 1.6f), 2f, 1,
                new FxStyle { Tone = hue, Particles = Light ? 8 : 18 });
            Layers.Impact(feet, hue, radius, 0.9f, true);
            Layers.Glyph(feet, hue, radius, FormsBRules.WardSeconds, 0.4f);
            Layers.Motes(feet, hue, radius * 0.8f, 12, 0.7f, FormsBRules.WardSeconds);
            float until = Time.time + FormsBRules.WardSeconds;
            WaitForSeconds beat = new WaitForSeconds(Light ? 2f : 1.2f);
            while (Time.time < until)
            {
                Runes(feet, radius, hue, Light ? 4 : 8, 2.2f, 1.6f);
                yield return beat;
            }
        }

        private static void StoreOpen(Character who, Color tone, float seconds)
        {
            Color taken = Color.Lerp(tone, Blood, 0.6f);
            Spectacle.Ring(who.transform.position, 1.4f, 1.4f, taken, 0.5f, 0.1f, seconds);
            // The wear effect, glyph and motes are capped at 8 seconds and follow the caster,
            // while the ring lasts the full seconds.
            MeginFx.Show("wear", who.GetCenterPoint(), Quaternion.identity, 0.8f, Mathf.Min(seconds, 8f), 2,
                new FxStyle { Tone = taken, Particles = Light ? 8 : 16, Follow = who.transform });
            Layers.Glyph(who.transform.position, taken, 1.4f, Mathf.Min(seconds, 8f), 0.4f, who.transform);
            Layers.Motes(who.transform.position, taken, 0.6f, 10, 0.8f, Mathf.Min(seconds, 8f), who.transform);
        }

        private static void StoreRelease(Character who, string shape, Vector3 at, float radius)
        {
            // The release ignores the cast tone and always uses Blood.
            Color spent = Blood;
            // Heipt shows only an 8-second effect at the hand. Without a hand it sits at the given
            // point and follows nothing.
            if (shape == FormsBRules.Heipt)
            {
                Transform hand = PowerFx.Hand(who, false);
                MeginFx.Show("wear_hand", hand != null ? hand.position : at, Quaternion.identity, 0.8f, 8f, 2,
                    new FxStyle { Tone = spent, Particles = Light ? 8 : 16, Follow = hand });
                return;
            }
            Vector3 feet = Ground(at);
            Spectacle.Ring(feet, 0.4f, radius, spent, 0.7f, 0.4f, 0f);
            MeginFx.Show("burst_megin", feet, Quaternion.identity, 1.2f, 2.5f, 1,
                new FxStyle { Tone = spent, Particles = Light ? 14 : 34, Lights = Full ? 1 : 0, LightPower = 0.45f, LightRange = 4f });
            Layers.Impact(feet, spent, radius, 1.2f, !Full);
            if (!Light) Spectacle.Ring(feet, 0.3f, radius * 0.65f, Color.Lerp(spent, Color.white, 0.35f), 0.55f, 0.2f, 0f);
        }

        // The circle falls like a seidr stone and burns where it lands; Soleldr's fire also holds a sunlit
        // ring for the seconds of its ward.
        private static IEnumerator Cleanse(Vector3 at, string shape, float radius)
        {
            Vector3 feet = Ground(at);
            // Soleldr burns in Sun and every other cleanse in Flame.
            Color hue = shape == FormsBRules.Soleldr ? Sun : Flame;
            Spectacle.Ring(feet, 0.4f, radius, hue, 0.9f, 0.3f, 0f);
            MeginFx.Show("burst_fire", feet, Quaternion.identity, 0.9f, 2f, 1,
                new FxStyle { Tone = hue, Tint = false, Particles = Light ? 8 : 18, Lights = Full ? 1 : 0, LightPower = 0.35f, LightRange = 3.5f });
            Layers.Impact(feet, hue, radius, 1f, !Full);
            if (shape == FormsBRules.Soleldr)
            {
                Spectacle.Ring(feet, 1.2f, 1.2f, Sun, 0.8f, 0.1f, FormsBRules.CleanseWardSeconds(shape));
                Layers.Glyph(feet, Sun, 1.4f, FormsBRules.CleanseWardSeconds(shape), 0.45f);
            }
            // 5 or 10 flame strokes ring the centre at 0.45 of the radius, so radius 8 puts them
            // 3.6 out.
            int draw = Light ? 5 : 10;
            for (int i = 0; i < draw; i++)
            {
                float a = i * Mathf.PI * 2f / draw;
                Vector3 rose = feet + new Vector3(Mathf.Cos(a), 0.1f, Mathf.Sin(a)) * (radius * 0.45f);
                PowerFx.Streak(rose, rose + Vector3.up * UnityEngine.Random.Range(1.2f, 2f),
                    Color.Lerp(hue, Color.white, 0.25f), 0.12f, 0.9f);
            }
            // The inner ring waits 0.2 seconds after the burst, which is why this painter is a
            // coroutine.
            yield return new WaitForSeconds(0.2f);
            if (!Light) Spectacle.Ring(feet, 0.3f, radius * 0.6f, Color.Lerp(hue, Color.white, 0.3f), 0.6f, 0.18f, 0f);
        }
    }
}
