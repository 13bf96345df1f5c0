using System;
using System.Collections;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>Player spectacle. Shapes are watched, never chosen, so every shot shows: the whole
    /// crowd sees the master's magic. Five shapes: a spear line with a strike ring, a pillar brought
    /// down from the sky, a nova ring with radial lines, a comet on an arc with a star and a streak
    /// tail, and aurora sheets drawn fresh each beat over a ring, glyph and disc. Region combos read
    /// at the master's feet: the storm strikes, poison and ice rings, a spirit spiral, a volley of
    /// parallel bolts, else a plain ring.</summary>
    internal static class Spectacle
    {
        private static readonly Color Lightning = new(0.78f, 0.82f, 1f, 1f);
        private static readonly Color Fire = new(1f, 0.55f, 0.2f, 1f);
        private static readonly Color Frost = new(0.6f, 0.85f, 1f, 1f);
        private static readonly Color Venom = new(0.45f, 0.85f, 0.3f, 1f);
        private static readonly Color Ghost = new(0.82f, 0.9f, 1f, 1f);
        private static readonly Color Northern = new(0.35f, 0.95f, 0.7f, 1f);

        /// <summary>Look id prefix for combo reads sent to the crowd.</summary>
        internal const string ComboLook = "cb.";

        /// <summary>Element ids as the catalogue writes them.</summary>
        internal const string FIRE = "fire", FROST = "frost", LIGHTNING = "lightning", POISON = "poison", SPIRIT = "spirit", MEGIN = "megin";

        private const float ShaftHeight = 22f;
        private const float GrassRise = 0.3f;

        /// <summary>
        /// Level 1 is neither Light nor Full. It gets the extra layers but no lights and the
        /// lighter impact.
        /// </summary>
        private static bool Light => MeginFx.Level == 0;
        private static bool Full => MeginFx.Level == 2;

        private static Material _material;
        private static Material Material
        {
            get
            {
                // Created once and reused. If the shader is missing this returns null, and the
                // next read tries again.
                if (_material == null)
                {
                    var shader = Shader.Find("Sprites/Default");
                    if (shader == null) return null;
                    _material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
                }
                return _material;
            }
        }

        /// <summary>An actual shape (not the "magic" umbrella) this set draws.</summary>
        internal static bool Ours(string shape) => shape == "spear" || shape == "pillar" || shape == "nova" ||
                                                   shape == "comet" || shape == "aurora";

        /// <summary>A loosed spell just left: draw its shape in the crowd's sight. Sky shapes land on
        /// their own point facing the master's forward; the others aim at the target or shot point.</summary>
        internal static void Loosed(Player player, Live live, Character target)
        {
            // Only the five shapes drawn here. Anything else, or a spell without a shape, draws
            // nothing.
            if (player == null || live == null || live.Shape == null || !Ours(live.Shape.id)) return;
            // A spell without a definition draws as "megin".
            var element = live.Def != null ? live.Def.element : "megin";
            Vector3 at;
            Vector3 dir;
            if (live.Shape.kind == "sky")
            {
                at = live.Point;
                dir = player.transform.forward;
            }
            else
            {
                // A dead target is ignored and the shot point is used instead.
                at = target != null && !target.IsDead() ? target.GetCenterPoint()
                    : Blows.ShotPoint(player, live.Built.Range, live.HitPlayers);
                var from = player.GetCenterPoint();
                dir = at - from;
                // A target within 0.1 m of the chest gives no usable direction, so the master's
                // forward is used.
                dir = dir.sqrMagnitude > 0.01f ? dir.normalized : player.transform.forward;
            }
            Looks.Play(live.Shape.id, element, at, dir, true, live.Size);
        }

        /// <summary>Element colour, else the caller's tone.</summary>
        internal static Color Hue(string element, Color tone) => element switch
        {
            "fire" => Fire,
            "frost" => Frost,
            "lightning" => Lightning,
            "poison" => Venom,
            "spirit" => Ghost,
            _ => tone
        };

        /// <summary>
        /// Unknown elements read as "megin". This name builds the "hit_" and "burst_" asset ids,
        /// and only "megin" assets are tinted by the tone.
        /// </summary>
        private static string Kind(string element) =>
            element == "fire" || element == "frost" || element == "lightning" ||
            element == "poison" || element == "spirit" ? element : "megin";

        /// <summary>Draw a shape outward from a body — from the hand, else the chest.</summary>
        internal static void Show(Character who, string shape, string element, Vector3 at, Vector3 dir,
            Color tone, float size)
        {
            if (who == null) return;
            var hand = PowerFx.Hand(who, false);
            var from = hand != null ? hand.position : who.GetCenterPoint();
            Play(shape, element, from, who.transform.position, at, dir, tone, size);
        }

        /// <summary>The shared player beats.
        /// <paramref name="feet"/> is ground under the master — rings belong there.</summary>
        internal static bool Play(string shape, string element, Vector3 from, Vector3 feet,
            Vector3 at, Vector3 dir, Color tone, float size)
        {
            var hue = Hue(element, tone);
            var kind = Kind(element);
            // Size only scales radii, and only within 0.6–1.6. A size of 2 makes a pillar of
            // catalog radius 4 paint at 6.4.
            var scale = Mathf.Clamp(size, 0.6f, 1.6f);
            var shows = Catalog.Shape(shape);
            switch (shape)
            {
                case "spear":
                    Api.MidgardApi.Run(Spear(from, at, hue, tone, kind, shows?.speed ?? 60f));
                    break;
                case "pillar":
                    Api.MidgardApi.Run(Pillar(at, hue, tone, kind, (shows?.radius ?? 4f) * scale));
                    break;
                case "nova":
                    Nova(feet, hue, tone, kind, (shows?.radius ?? 6f) * scale);
                    break;
                case "comet":
                    Api.MidgardApi.Run(Comet(from, at, hue, tone, kind, shows?.speed ?? 20f, (shows?.radius ?? 4f) * scale));
                    break;
                case "aurora":
                    // A unit direction cannot also carry a duration, so a length above 1.01 is
                    // read as seconds. Loosed passes a unit vector and gets the catalog time; a
                    // vector of length 8 gives 8 seconds of curtains.
                    Api.MidgardApi.Run(Aurora(at, hue, kind, (shows?.radius ?? 5f) * scale,
                        dir.magnitude > 1.01f ? dir.magnitude : (shows?.time ?? 6f)));
                    break;
                // An unknown shape draws nothing and reports false.
                default: return false;
            }
            return true;
        }

        /// <summary>A combo beat at the player's feet, read by its id and sent on to the crowd.</summary>
        internal static void Combo(Player player, ComboInfo combo)
        {
            // A combo without a pack shows nothing, locally or to the crowd.
            if (player == null || combo == null || string.IsNullOrEmpty(combo.pack)) return;
            var tone = MeginFx.Tone(Lodge.AffinityOf(player));
            ComboSeen(player, combo.id, player.transform.position, tone);
            // The crowd sees it too, as a look under the combo prefix.
            LodgeNet.SendLook("fx." + ComboLook + combo.id, "megin", player.transform.position,
                player.transform.forward, CastFx.Marks(Tiers.Of(LodgeNet.Level(player)), 0, false, 0));
        }

        /// <summary>A region combo striking where the master stands — id picks the read, falling back
        /// to a plain ring.</summary>
        internal static void ComboSeen(Character who, string id, Vector3 feet, Color tone)
        {
            if (who == null) return;
            var combo = Growth.Combo(id);
            // An unknown combo, or one with no positive radius, paints at 4 m.
            var radius = combo != null && combo.radius > 0f ? combo.radius : 4f;
            var forward = who.transform.forward;
            switch (id)
            {
                case "thruma": // The storm strikes again — bolts scattered through the radius.
                    Api.MidgardApi.Run(Thunder(feet, radius));
                    break;
                case "eitrhrim": // poison central, ice radial
                    // The poison ring grows outward from 0.4 m; the ice ring below shrinks from
                    // the edge to 0.6 m.
                    Ring(feet, 0.4f, radius, Venom, 0.7f, 0.4f);
                    Ring(feet, radius, 0.6f, Frost, 0.8f, 0.25f);
                    Layers.Impact(feet, Venom, radius, 1f, true);
                    MeginFx.Show("burst_poison", feet, Quaternion.identity, 1.1f, 2.5f, 1,
                        new FxStyle { Tone = Venom, Tint = false, Particles = Light ? 14 : 30 });
                    if (!Light)
                        MeginFx.Show("burst_frost", feet, Quaternion.identity, 0.9f, 2.5f, 1,
                            new FxStyle { Tone = Frost, Tint = false, Particles = 24 });
                    break;
                case "seidlogi":
                    Api.MidgardApi.Run(Spiral(feet, radius, Ghost, Fire));
                    MeginFx.Show("burst_spirit", feet, Quaternion.identity, 1f, 2.5f, 1,
                        new FxStyle { Tone = Ghost, Tint = false, Particles = Light ? 14 : 28 });
                    break;
                case "veidiskot": // volley — several quick bolts parallel, not a ring
                    Volley(who.GetCenterPoint(), forward, tone);
                    break;
                default:
                    Ring(feet, 0.4f, radius, tone, 0.6f, 0.3f);
                    break;
            }
        }

        // --- the five beats --------------------------------------------------------------------

        private static IEnumerator Spear(Vector3 from, Vector3 to, Color hue, Color tone, string kind, float speed)
        {
            var distance = Vector3.Distance(from, to);
            // The launch: streaks along the line, a gather and a flash at the hand.
            var burst = Light ? 0.25f : 0.45f;
            PowerFx.Streak(from, to, hue, burst, 0.9f, 0.85f);
            if (!Light) PowerFx.Streak(from, to, hue, 1.3f, 0.7f, 0.2f);
            if (!Light) PowerFx.Streak(from, to, Color.Lerp(hue, Color.white, 0.45f), 0.1f, 0.32f);
            MeginFx.Show("gather", from, Quaternion.identity, 0.5f, 0.8f, 2,
                new FxStyle { Tone = tone, Particles = Light ? 8 : 16 });
            Layers.Flash(from, hue, 0.9f, 0.25f);
            // Travel wait is distance over speed, with speed at least 10, kept within 0.05–1.5 s.
            // For 30 m at 60 it is 0.5 s.
            yield return new WaitForSeconds(Mathf.Clamp(distance / Mathf.Max(10f, speed), 0.05f, 1.5f));
            // The strike: a ring where it lands, hit art.
            Ring(Ground(to), 0.4f, 2.6f, hue, 0.6f, 0.2f);
            if (!Light) Ring(Ground(to), 0.2f, 1.6f, Color.Lerp(hue, Color.white, 0.3f), 0.45f, 0.12f);
            MeginFx.Show("hit_" + kind, to, Quaternion.identity, 1f, 1.6f, 0,
                new FxStyle { Tone = hue, Tint = kind == "megin", Particles = Light ? 12 : 26,
                    Lights = Full ? 1 : 0, LightPower = 0.45f, LightRange = 3f });
            Layers.Impact(to, hue, 2.8f, 1.1f, !Full);
        }

        // Falls in from the sky instead of sprouting at grass level.
        private static IEnumerator Pillar(Vector3 at, Color hue, Color tone, string kind, float radius)
        {
            var ground = Ground(at);
            // This ring runs inward, from past the radius to 0.6 m, marking the spot before the
            // column lands. The ring after the strike runs outward.
            Ring(ground, radius + 1f, 0.6f, hue, 0.45f, 0.18f);
            Layers.Glyph(ground, hue, radius, 1.4f, 0.55f);
            // The column is not drawn yet: the marks on the ground come first, THEN it comes down.
            yield return new WaitForSeconds(0.4f);
            // The column: a line from the sky brought down to the grass.
            var top = ground + Vector3.up * ShaftHeight;
            PowerFx.Streak(top, ground, hue, Light ? 1.2f : 2.4f, 1.2f, 0.8f);
            if (!Light)
            {
                PowerFx.Streak(top, ground, Color.Lerp(hue, Color.white, 0.4f), 0.7f, 0.55f);
                PowerFx.Streak(top, ground, hue, 4.6f, 1f, 0.12f);
            }
            MeginFx.Show("burst_" + kind, ground, Quaternion.identity, 1.25f, 2.5f, 1,
                new FxStyle { Tone = hue, Tint = kind == "megin", Particles = Light ? 16 : 36,
                    Lights = Full ? 1 : 0, LightPower = 0.5f, LightRange = 4f });
            Ring(ground, 0.5f, radius + 0.5f, hue, 0.7f, 0.35f);
            Layers.Impact(ground, hue, radius + 0.5f, 1.2f, !Full);
            if (!Light) Layers.Motes(ground, hue, radius * 0.35f, 24, 5f);
            if (!Light)
            {
                // The richest beat gets the richest read: the zone mark and a second ring a beat later.
                MeginFx.Show("zone", ground, Quaternion.identity,
                    Mathf.Clamp(radius / 4f, 0.6f, 1.6f), 1.4f, 1, new FxStyle { Tone = tone, Particles = 20 });
                yield return new WaitForSeconds(0.12f);
                Ring(ground, 0.3f, radius * 0.7f, Color.Lerp(hue, Color.white, 0.3f), 0.55f, 0.2f);
            }
        }

        private static void Nova(Vector3 feet, Color hue, Color tone, string kind, float radius)
        {
            Ring(feet, 0.5f, radius, hue, 0.6f, 0.45f);
            MeginFx.Show("burst_" + kind, feet, Quaternion.identity, 1.3f, 2.5f, 1,
                new FxStyle { Tone = hue, Tint = kind == "megin", Particles = Light ? 16 : 40,
                    Lights = Full ? 1 : 0, LightPower = 0.45f, LightRange = 4f });
            Layers.Impact(feet, hue, radius, 1.2f, !Full);
            if (Light) return;
            // A second ring a heartbeat behind and eight radial lines at chest height.
            Api.MidgardApi.Run(Later(0.12f, () =>
                Ring(feet, 0.3f, radius * 0.75f, Color.Lerp(hue, Color.white, 0.35f), 0.5f, 0.25f)));
            var chest = Vector3.up * 0.6f;
            for (var i = 0; i < 8; i++)
            {
                var angle = i * Mathf.PI * 0.25f;
                var far = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                PowerFx.Streak(feet + chest + far * 0.8f, feet + chest + far * radius, hue, 0.22f, 0.35f);
            }
        }

        // A star on an arc: a small star tracks the arc while Megin streaks lay behind it,
        // and at the strike a burst, rings and a disc mark the ground.
        internal static bool Carries(string shape) => shape == "comet";

        private static IEnumerator Comet(Vector3 from, Vector3 to, Color hue, Color tone,
            string kind, float speed, float radius)
        {
            var distance = Vector3.Distance(from, to);
            // Flight time is distance over speed, with speed at least 5, kept within 0.45–2.5 s.
            // For 20 m at 20 it is 1 s; a 4 m throw still takes 0.45 s.
            var travel = Mathf.Clamp(distance / Mathf.Max(5f, speed), 0.45f, 2.5f);
            var ground = Ground(to);
            var flat = new Vector3(to.x - from.x, 0f, to.z - from.z);
            // The arc height grows with the flat distance but stays within 3.5–10 m. For 20 m
            // flat: lift 7.5, the rise point 5 m out and 7.5 up, the fall point 4 m short of the
            // target and 9.375 up.
            var lift = Mathf.Clamp(flat.magnitude * 0.3f + 1.5f, 3.5f, 10f);
            var rise = from + flat * 0.25f + Vector3.up * lift;
            var fall = to - flat * 0.2f + Vector3.up * (lift * 1.25f);
            // Launch: a gather and a flash, so the throw reads as a thrown thing.
            MeginFx.Show("gather", from, Quaternion.identity, 0.8f, 1f, 2,
                new FxStyle { Tone = tone, Particles = Light ? 10 : 22 });
            Layers.Flash(from, hue, 1f, 0.3f);
            // Where it will fall is already marked on the ground.
            Layers.Glyph(ground, hue, radius * 0.8f, travel + 0.8f, 0.5f);
            // The landing mark closes in over the flight time, so it tightens as the comet nears.
            Ring(ground, radius + 1.2f, 0.6f, hue, travel, 0.16f, 0f, GrassRise);
            Layers.Motes(ground + Vector3.up * 0.2f, hue, radius * 0.7f, 20, 1.2f, travel);
            if (!Light) Layers.Disc(ground, hue, radius * 0.6f, travel + 0.3f, 0.16f);
            // No star object on a headless host. Every later use checks for null.
            var star = Lodge.Headless ? null : new GameObject("MPL_Comet");
            if (star != null)
            {
                star.transform.position = from;
                Layers.Star(star.transform, hue, Light ? 0.9f : 1.3f);
                // A timed destroy 2 s past the flight, so the star is removed even if this
                // coroutine stops early.
                UnityEngine.Object.Destroy(star, travel + 2f);
            }
            var step = Light ? 0.08f : 0.04f;
            var born = Time.time;
            var drawn = born;
            var last = from;
            while (true)
            {
                var t = Mathf.Clamp01((Time.time - born) / travel);
                var point = Arc(from, rise, fall, to, t);
                if (star != null) star.transform.position = point;
                // A Megin streak steps along the path on a fixed cadence — the tail.
                if (Time.time - drawn >= step || t >= 1f)
                {
                    // Segments shorter than 0.2 m (0.04 squared) are skipped. last only moves when
                    // a streak is drawn, so a skipped stretch joins the next one.
                    if ((point - last).sqrMagnitude >= 0.04f)
                    {
                        PowerFx.Streak(last, point, hue, Light ? 0.45f : 0.8f, Light ? 0.45f : 0.85f, 0.7f);
                        last = point;
                        drawn = Time.time;
                    }
                }
                if (t >= 1f) break;
                yield return null;
            }
            Layers.Drop(star != null ? star.transform : null);
            // Strike: the burst of the kind, rings and a disc on the ground.
            MeginFx.Show("burst_" + kind, ground, Quaternion.identity, 1.5f, 2.5f, 1,
                new FxStyle { Tone = hue, Tint = kind == "megin", Particles = Light ? 18 : 44,
                    Lights = Full ? 1 : 0, LightPower = 0.55f, LightRange = 5f });
            Ring(ground, 0.5f, radius + 0.5f, hue, 0.9f, 0.45f, 0f, GrassRise);
            Layers.Impact(ground, hue, radius + 1f, 1.3f, !Full);
            if (!Light)
            {
                Layers.Disc(ground, hue, radius * 1.1f, 1.8f, 0.2f);
                Layers.Motes(ground + Vector3.up * 0.1f, hue, radius * 0.5f, 18, 2f);
                yield return new WaitForSeconds(0.15f);
                Ring(ground, 0.3f, radius * 0.6f, Color.Lerp(hue, Color.white, 0.35f), 0.7f, 0.25f, 0f, GrassRise);
            }
        }

        /// <summary>
        /// Cubic Bezier: t = 0 gives a and t = 1 gives d. b and c only pull the curve and are never
        /// passed through.
        /// </summary>
        private static Vector3 Arc(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float t)
        {
            var inv = 1f - t;
            return inv * inv * inv * a + 3f * inv * inv * t * b + 3f * inv * t * t * c + t * t * t * d;
        }

        // Curtains that MOVE. Each beat draws FRESH sheets around the field, swaying in height;
        // the glyph under them says the kind.
        private static IEnumerator Aurora(Vector3 at, Color hue, string kind, float radius, float seconds)
        {
            var ground = Ground(at);
            // The field: a held ring under the curtains.
            Ring(ground, radius, radius, Color.Lerp(hue, Northern, 0.5f), 0.6f, 0.2f, seconds);
            MeginFx.Show("burst_" + kind, ground, Quaternion.identity, 1f, 2f, 1,
                new FxStyle { Tone = hue, Tint = kind == "megin", Particles = Light ? 12 : 26 });
            Layers.Glyph(ground, Color.Lerp(hue, Northern, 0.5f), radius, seconds, 0.45f);
            // One low disc so the curtains don't read as detached from the ground.
            Layers.Disc(ground, Color.Lerp(hue, Northern, 0.3f), radius, Mathf.Min(seconds, 2.5f), 0.22f);
            Layers.Motes(ground, Color.Lerp(hue, Northern, 0.4f), radius * 0.85f, 22, 1.6f, seconds);
            // The curtains stop after at most 20 seconds (and run at least 1), but the ring, glyph
            // and motes above use the raw seconds. With 30 seconds the ring outlasts the curtains
            // by 10.
            var until = Time.time + Mathf.Clamp(seconds, 1f, 20f);
            var sheets = Light ? 5 : 12;
            var beat = new WaitForSeconds(Light ? 1f : 0.6f);
            var round = 0;
            // Every round alternates the stagger, so the sheets drift past each other instead of cycling.
            while (Time.time < until)
            {
                for (var i = 0; i < sheets; i++)
                {
                    // Stagger the sheets: even rounds sit on the spokes, odd rounds hang between them.
                    var angle = (i + round % 2 * 0.5f) * Mathf.PI * 2f / sheets;
                    var dist = radius * UnityEngine.Random.Range(0.55f, 1f);
                    var foot = ground + new Vector3(Mathf.Cos(angle) * dist, 0.2f, Mathf.Sin(angle) * dist);
                    var tone = Color.Lerp(hue, Northern, i % 3 * 0.35f);
                    tone.a = 0.28f;   // sheets, not beams
                    PowerFx.Streak(foot, foot + Vector3.up * UnityEngine.Random.Range(4.5f, 7.5f), tone,
                        UnityEngine.Random.Range(0.45f, 0.8f), Light ? 1.2f : 1.1f, 0.28f);
                }
                round++;
                yield return beat;
            }
        }

        // Bolts scattered through the radius, each a zigzag down from the sky.
        private static IEnumerator Thunder(Vector3 feet, float radius)
        {
            var strikes = Light ? 1 : 3;
            for (var i = 0; i < strikes; i++)
            {
                var angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                // The first bolt always lands 0.5 m from the feet, so at least one strike reads at
                // the master. The rest fall 1.5 m out to the edge.
                var dist = i == 0 ? 0.5f : UnityEngine.Random.Range(1.5f, radius);
                var ground = Ground(feet + new Vector3(Mathf.Cos(angle) * dist, 0f, Mathf.Sin(angle) * dist));
                var sky = ground + Vector3.up * 18f;
                // A jagged bolt in six steps, with a warm under-stroke when not light.
                var point = sky;
                for (var s = 1; s <= 6; s++)
                {
                    var next = Vector3.Lerp(sky, ground, s / 6f);
                    // The last step is not jittered, so the bolt ends exactly on the ground point.
                    if (s < 6) next += new Vector3(UnityEngine.Random.Range(-1.2f, 1.2f), 0f, UnityEngine.Random.Range(-1.2f, 1.2f));
                    PowerFx.Streak(point, next, Lightning, 0.22f, 0.45f, 0.75f);
                    if (!Light)
                        PowerFx.Streak(point, next, Fire, 0.5f, 0.35f, 0.18f);
                    point = next;
                }
                // The strike ring is capped at 3 m, however wide the combo radius.
                Ring(ground, 0.3f, Mathf.Min(3f, radius), Lightning, 0.5f, 0.25f);
                MeginFx.Show("hit_lightning", ground + Vector3.up * 0.5f, Quaternion.identity, 1f, 1.5f, 0,
                    new FxStyle { Tone = Lightning, Tint = false, Particles = Light ? 10 : 22,
                        Lights = Full ? 1 : 0, LightPower = 0.5f, LightRange = 4f });
                Layers.Impact(ground, Lightning, Mathf.Min(3f, radius), 1f, !Full);
                MeginFx.Sound("sound_hit_lightning", ground);
                yield return new WaitForSeconds(0.18f);
            }
        }

        // A spiral winding in and up from the edge of the radius, then a ring and an impact.
        private static IEnumerator Spiral(Vector3 feet, float radius, Color a, Color b)
        {
            var turns = Light ? 6 : 14;
            var last = feet + new Vector3(radius, 0.2f, 0f);
            for (var i = 1; i <= turns; i++)
            {
                var angle = i * 0.9f;
                // The radius shrinks each step but never reaches zero. With 14 turns the last
                // point is 2/16 of the radius out and 5.1 m up; with 6 turns, 1/4 of the radius.
                var dist = radius * (1f - (float)i / (turns + 2));
                var point = feet + new Vector3(Mathf.Cos(angle) * dist, 0.2f + i * 0.35f, Mathf.Sin(angle) * dist);
                PowerFx.Streak(last, point, Color.Lerp(a, b, (float)i / turns), 0.3f, 0.6f);
                last = point;
                // Yield every third segment, so the spiral winds up over several frames instead of
                // appearing at once.
                if (i % 3 == 0) yield return new WaitForSeconds(0.04f);
            }
            Ring(feet, 0.4f, radius, a, 0.6f, 0.3f);
            Layers.Impact(feet, Color.Lerp(a, b, 0.5f), radius, 1f, true);
        }

        // A line, not a circle — a volley of quick bolts PARALLEL along the facing.
        private static void Volley(Vector3 from, Vector3 way, Color tone)
        {
            // Flattened so the bolts fly level. Facing straight up or down falls back to world
            // forward.
            way.y = 0f;
            way = way.sqrMagnitude > 0.001f ? way.normalized : Vector3.forward;
            // Up crossed with the flat facing gives a level sideways axis for spacing the bolts.
            var lateral = Vector3.Cross(Vector3.up, way);
            var bolts = Light ? 3 : 5;
            for (var i = 0; i < bolts; i++)
            {
                // Offsets are centred on the facing line. With 5 bolts they are -0.9, -0.45, 0,
                // 0.45 and 0.9.
                var offset = (i - (bolts - 1) * 0.5f) * 0.45f;
                var start = from + lateral * offset;
                PowerFx.Streak(start, start + way * 14f, Color.Lerp(tone, Color.white, 0.3f), 0.14f, 0.35f);
            }
            MeginFx.Show("combo", from, Quaternion.LookRotation(way), 0.9f, 1.5f, 0,
                new FxStyle { Tone = tone, Particles = Light ? 10 : 22 });
        }

        // --- the painted areas -----------------------------------------------------------------

        /// <summary>Band ring on the shared beam material: a bright band at the feet growing from
        /// one radius to another, with a lighter core when not light.</summary>
        internal static void Ring(Vector3 centre, float from, float to, Color tone, float life, float width, float hold = 0f)
            => Ring(centre, from, to, tone, life, width, hold, 0f);

        /// <summary>Same band; <paramref name="rise"/> lifts it off the ground.</summary>
        internal static void Ring(Vector3 centre, float from, float to, Color tone, float life, float width,
            float hold, float rise)
        {
            var shared = Layers.Beam != null ? Layers.Beam : Material;
            // Rings fall back to the local material when Layers has no beam material. With
            // neither, or on a dedicated server, nothing is painted.
            if (shared == null || Lodge.Headless) return; // a dedicated server never paints
            // Every band lives at least 0.9 s. Even a comet's 0.45 s landing mark outlasts its
            // flight.
            life = Mathf.Max(0.9f, life);
            // A thin line reads nothing: the width floor scales with the ring itself.
            var widest = Mathf.Max(new[] { 0.12f, width * 1.4f, Mathf.Max(from, to) * 0.035f });
            var root = new GameObject("MPL_MeginRing");
            var main = Loop(root, shared, widest);
            var band = root.AddComponent<SpectacleRing>();
            band.Line = main;
            band.Centre = centre;
            band.From = from;
            band.To = to;
            band.Life = life;
            band.Hold = hold;
            band.Rise = rise;
            band.Tone = new Color(tone.r, tone.g, tone.b, 0.62f);
            // The core is 30% of the band, so it is only added when that stays visible: 0.2 or
            // wider gives a core of at least 0.06.
            if (!Light && widest >= 0.2f)           // no hairline core
            {
                var core = new GameObject("MPL_MeginRingCore");
                core.transform.SetParent(root.transform, false);
                band.Core = Loop(core, shared, widest * 0.3f);
                band.CoreTone = Layers.Lighter(tone, 0.45f);
                band.CoreTone.a = 0.7f;
            }
        }

        private static LineRenderer Loop(GameObject on, Material material, float width)
        {
            var line = on.AddComponent<LineRenderer>();
            line.sharedMaterial = material;
            line.loop = false;
            line.useWorldSpace = true;
            line.startWidth = width;
            line.endWidth = width;
            line.numCapVertices = 0;
            line.textureMode = LineTextureMode.Stretch;
            line.alignment = LineAlignment.TransformZ;
            // Euler(90, 0, 0) turns local Z straight down. With TransformZ alignment the band lies
            // flat on the ground instead of turning toward the camera.
            on.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            return line;
        }

        private static Vector3 Ground(Vector3 at)
        {
            // Without a zone system the point is returned unchanged.
            if (ZoneSystem.instance == null) return at;
            var height = ZoneSystem.instance.GetGroundHeight(at);
            // Only snap when the ground is within 6 m. A point at height 40 over ground at 30
            // keeps its height.
            if (Mathf.Abs(height - at.y) < 6f) at.y = height;
            return at;
        }

        private static IEnumerator Later(float wait, Action step)
        {
            yield return new WaitForSeconds(wait);
            step();
        }
    }
}
