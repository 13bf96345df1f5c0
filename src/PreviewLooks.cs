/*
 * Chooses a visual motif for a shape and plays a one-off preview effect for it. Motif picks a look
 * name from two lookup tables. Play finds the shape's art through ArtBook, gets its motif, clamps
 * the size and calls Draw inside a try, so any exception turns into a false result. Draw switches
 * on the motif and draws lines, rings, hits and bursts through SignatureFx, or hands off to
 * FormLooks or Spectacle.Play. The drawing works from the thrower's feet and hand, the foe's feet
 * and heart, and the direction of the throw.
 */
using System;
using System.Collections.Generic;
using Jotunn.Utils;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    internal static class PreviewLooks
    {
        /// <summary>
        /// This motif routes to Spectacle.Play with the shape's own id. Only the id table produces
        /// it; no ByKind value does.
        /// </summary>
        internal const string Spectacle = "spectacle";

        /// <summary>
        /// Motif consults this table both for art kinds and for shape kinds such as shot, area or
        /// ultimate, so it holds both sets of names. Every kind in ArtKinds has an entry, and
        /// several kinds share one look.
        /// </summary>
        private static readonly Dictionary<string, string> ByKind =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "projectile",      "streak" },
                { "volley",          "volley" },
                { "beam",            "beam" },
                { "aoe_burst",       "burst" },
                { "mark_trigger",    "rune" },
                { "summon_beast",    "summon" },
                { "summon_double",   "double" },
                { "control_creature","chains" },
                { "control_object",  "chains" },
                { "buff_self",       "dome" },
                { "buff_ally",       "pillar" },
                { "heal",            "pillar" },
                { "shield",          "dome" },
                { "stealth",         "fade" },
                { "teleport_blink",  "blink" },
                { "teleport_mark",   "blink" },
                { "pocket_space",    "hall" },
                { "counter_store",   "dome" },
                { "cleanse",         "pillar" },
                { "sense_reveal",    "wave" },
                { "steal_power",     "bite" },
                { "transform_self",  "giant" },
                { "trap_zone",       "trap" },
                { "chain_bind",      "chains" },
                { "melee_strike",    "slash" },
                { "conjure_weapon",  "slash" },
                { "stance",          "dome" },
                { "shot",            "streak" },
                { "sky",             "sky" },
                { "burst",           "burst" },
                { "area",            "trap" },
                { "self",            "dome" },
                { "next",            "slash" },
                { "move",            "blink" },
                { "hold",            "chains" },
                { "made",            "slash" },
                { "ultimate",        "giant" }
            };

        /// <summary>
        /// Consulted only when the shape has no art kind. Some of its values, such as lightning,
        /// raven, gate and spectacle, never come from ByKind.
        /// </summary>
        private static readonly Dictionary<string, string> ById =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "spear",        "spectacle" },
                { "pillar",       "spectacle" },
                { "nova",         "spectacle" },
                { "comet",        "spectacle" },
                { "aurora",       "spectacle" },
                { "thorstak",     "burst" },
                { "thrigrip",     "slash" },
                { "eldingarhamr", "lightning" },
                { "villiveidr",   "summon" },
                { "nidhogg",      "chains" },
                { "gleipnir",     "chains" },
                { "solmani",      "rune" },
                { "nornahlutr",   "rune" },
                { "draugthraell", "summon" },
                { "valkyrjudans", "blink" },
                { "reykherr",     "summon" },
                { "odrerir",      "dome" },
                { "ragnarok",     "giant" },
                { "muspell",      "sky" },
                { "huginn",       "raven" },
                { "bifrost",      "gate" },
                { "hulin",        "fade" },
                { "seidr",        "rune" },
                { "gandr",        "streak" },
                { "hendr",        "giant" }
            };

        // The look that best shows this shape: by its art's kind when it has
        // one, else by its own id, else by the shape's kind.
        internal static string Motif(string shapeId, string shapeKind, string artKind)
        {
            // A non-empty art kind decides alone, and an unlisted kind falls back to "burst"
            // without checking the id table. For example, Motif("spear", "shot", "projectile")
            // gives "streak", while Motif("spear", "shot", "") gives "spectacle".
            if (!string.IsNullOrEmpty(artKind)) return ByKind.TryGetValue(artKind, out var byKind) ? byKind : "burst";
            // The null check is needed because TryGetValue throws on a null key.
            if (shapeId != null && ById.TryGetValue(shapeId, out var byId)) return byId;
            // For example, Motif("x", "area", "") gives "trap", and Motif(null, null, null) gives
            // "burst".
            return shapeKind != null && ByKind.TryGetValue(shapeKind, out var shape) ? shape : "burst";
        }

        // Plays the preview once. Returns false when it cannot; a preview
        // that fails never throws.
        internal static bool Play(ShapeInfo shape, string element, Vector3 feet, Vector3 hand,
            Vector3 foeFeet, Vector3 foeHeart, Vector3 way, Color tone, float size)
        {
            // A null shape is refused before ArtBook is asked anything.
            if (shape == null) return false;
            var art = ArtBook.ByShape(shape.id);
            // A shape without an art passes "", which sends Motif on to the shape's id and then to
            // its kind.
            var motif = Motif(shape.id, shape.kind, art != null ? art.kind : "");
            // The try covers Draw and every effect call it makes, including the Spectacle and
            // FormLooks hand-offs.
            try
            {
                // A null element becomes "megin". The size is clamped on every path, so 2.0 draws
                // as 1.6 and 0.2 draws as 0.6.
                return Draw(motif, shape.id, element ?? "megin", feet, hand, foeFeet, foeHeart, way,
                    tone, Mathf.Clamp(size, 0.6f, 1.6f));
            }
            catch (Exception) { return false; }
        }

        private static bool Draw(string motif, string id, string element, Vector3 feet, Vector3 hand,
            Vector3 foeFeet, Vector3 foeHeart, Vector3 way, Color tone, float size)
        {
            // The class is fully qualified here because, inside PreviewLooks, the simple name
            // Spectacle resolves to the string constant above.
            var hue = MidgardPlus.Lodge.Spectacle.Hue(element, tone);
            // A colour 35% of the way toward white, used as the brighter second layer in several
            // motifs.
            var hot = Color.Lerp(hue, Color.white, 0.35f);
            // This is the horizontal perpendicular to the throw direction. If way is zero or
            // straight up, it normalizes to a zero vector, so the volley lines overlap and the
            // double appears at the thrower's feet.
            var side = Vector3.Cross(Vector3.up, way).normalized;
            // A small lift so rings placed at ground positions are drawn 0.1 above them.
            var up = Vector3.up * 0.1f;
            switch (motif)
            {
                // This case and the sky and pillar cases return whatever Spectacle.Play returns;
                // the cases that draw with SignatureFx or FormLooks return true.
                case Spectacle:
                    // Pillar and aurora land at the foe's feet; the rest at its heart.
                    return MidgardPlus.Lodge.Spectacle.Play(id, element, hand, feet, id == "pillar" || id == "aurora" ? foeFeet : foeHeart, way, tone, size);
                case "streak":
                    SignatureFx.Line(hand, foeHeart, hue, 0.12f * size, 0.9f);
                    SignatureFx.Hit(element, foeHeart, hue, 1f);
                    SignatureFx.Ring(foeFeet + up, 0.3f, 1.6f * size, hue, 0.6f, 0.08f, 0f);
                    return true;
                case "volley":
                    // Draws three lines: i = 0 aims at the heart, and i = ±1 aims 0.7 to either
                    // side and 0.25 higher, for example heart + side*0.7 + up*0.25 when i is 1.
                    for (var i = -1; i <= 1; i++)
                        SignatureFx.Line(hand, foeHeart + side * (0.7f * i) + Vector3.up * (0.25f * Mathf.Abs(i)),
                            hue, 0.08f * size, 0.9f);
                    SignatureFx.Hit(element, foeHeart, hue, 1f);
                    return true;
                case "beam":
                    // Two lines on the same path, a wide hued one under a narrow bright core, both
                    // lasting 1.6.
                    SignatureFx.Line(hand, foeHeart, hue, 0.32f * size, 1.6f);
                    SignatureFx.Line(hand, foeHeart, hot, 0.10f * size, 1.6f);
                    SignatureFx.Ring(foeFeet + up, 0.4f, 1.8f * size, hue, 1f, 0.1f, 0.4f);
                    return true;
                case "lightning":
                    // The first jag starts 2.5 above the hand, so it falls onto the foe from
                    // above, while the second runs straight from the hand.
                    SignatureFx.Jag(hand + Vector3.up * 2.5f, foeHeart, hot, 0.08f * size, 0.7f, 0.5f);
                    SignatureFx.Jag(hand, foeHeart, hue, 0.06f * size, 0.6f, 0.35f);
                    SignatureFx.Burst(element, foeFeet, hue, 1f);
                    return true;
                case "sky":
                    // Always plays the "pillar" spectacle landing at the foe's feet, whatever the
                    // shape's own id is.
                    return MidgardPlus.Lodge.Spectacle.Play("pillar", element, hand, feet, foeFeet, way, tone, size);
                case "burst":
                    // Unlike trap, this motif is centred on the thrower's feet, not the foe's.
                    SignatureFx.Ring(feet + up, 0.5f, 4.5f * size, hue, 0.8f, 0.4f, 0f);
                    SignatureFx.Ring(feet + up, 0.3f, 7f * size, hot, 1f, 0.14f, 0f);
                    SignatureFx.Burst(element, feet, hue, 1.2f * size);
                    return true;
                case "wave":
                    SignatureFx.Ring(feet + up, 0.5f, 9f * size, hot, 1.4f, 0.1f, 0f);
                    SignatureFx.Ring(foeFeet + up, 0.3f, 1.2f, hue, 1.2f, 0.12f, 0.5f);
                    return true;
                case "trap":
                    SignatureFx.Ring(foeFeet + up, 2.8f * size, 2.6f * size, hue, 1.6f, 0.16f, 1f);
                    SignatureFx.Ring(foeFeet + up, 0.2f, 2.4f * size, hot, 0.8f, 0.08f, 0f);
                    SignatureFx.Burst(element, foeFeet, hue, 0.8f);
                    return true;
                case "dome":
                    SignatureFx.Ring(feet + up, 1.4f * size, 1.3f * size, hue, 1.8f, 0.16f, 1.2f);
                    SignatureFx.Ring(feet + Vector3.up * 1f, 1.1f * size, 1f * size, hot, 1.8f, 0.08f, 1.2f);
                    SignatureFx.Look("gather", hand, tone, 0.8f, 1.2f, null);
                    return true;
                case "pillar":
                    // The "pillar" motif plays the "aurora" spectacle at the thrower's own feet
                    // with a zero direction. It is not the same as the shape id "pillar", which
                    // maps to the spectacle motif.
                    return MidgardPlus.Lodge.Spectacle.Play("aurora", element, hand, feet, feet, Vector3.zero, tone, size);
                case "chains":
                    SignatureFx.Wave(hand, foeHeart, hue, 0.07f * size, 1.4f, 0.45f);
                    SignatureFx.Wave(hand + side * 0.3f, foeHeart - side * 0.3f, hot, 0.05f * size, 1.4f, 0.3f);
                    SignatureFx.Ring(foeFeet + up, 1.2f, 1f, hue, 1.6f, 0.12f, 1f);
                    return true;
                case "slash":
                    // A crescent 1.1 above the feet, facing the throw direction, spanning 150 and
                    // scaled by size.
                    SignatureFx.Crescent(feet + Vector3.up * 1.1f, way, 1.7f * size, 150f, hue, 0.12f * size, 0.7f);
                    SignatureFx.Hit(element, foeHeart, hue, 1f);
                    return true;
                case "giant":
                    SignatureFx.Giant(feet, way, foeHeart, hue, 3f * size);
                    SignatureFx.Ring(feet + up, 0.4f, 3f * size, hot, 1f, 0.2f, 0f);
                    return true;
                case "blink":
                    FormLooks.Play("blink", feet, way, size, tone);
                    // The second blink lands 1.2 short of the foe along the throw direction, and
                    // the line aims one unit above that point.
                    FormLooks.Play("blink", foeFeet - way * 1.2f, way, size, tone);
                    SignatureFx.Line(hand, foeFeet - way * 1.2f + Vector3.up, hot, 0.05f, 0.6f);
                    return true;
                case "summon":
                    // The summon appears 55% of the way from the thrower to the foe.
                    FormLooks.Play("summon", Vector3.Lerp(feet, foeFeet, 0.55f), Vector3.up, size, tone);
                    return true;
                case "double":
                    // The double stands 1.4 to the thrower's side, using the side vector above.
                    FormLooks.Play("double", feet + side * 1.4f, Vector3.up, size, tone);
                    return true;
                case "rune":
                    FormLooks.Play("rune", foeHeart, Vector3.up, size, tone);
                    return true;
                case "bite":
                    FormLooks.Play("bite", foeHeart, Vector3.up, size, tone);
                    // This wave runs backward, from the foe's heart to the thrower's hand.
                    SignatureFx.Wave(foeHeart, hand, hue, 0.05f, 1f, 0.3f);
                    return true;
                case "fade":
                    FormLooks.Play("fade", feet, Vector3.up, size, tone);
                    return true;
                case "hall":
                    // The hall is placed 1.2 ahead of the thrower along the throw direction; the
                    // gate below is placed 1.5 ahead.
                    FormLooks.Play("hall", feet + way * 1.2f, Vector3.up, size, tone);
                    return true;
                case "gate":
                    FormLooks.Play("gate", feet + way * 1.5f, Vector3.up, size, tone);
                    return true;
                case "raven":
                    FormLooks.Play("raven", foeHeart, way, size, tone);
                    return true;
                // An unmatched motif draws nothing, and Play passes this false back as "cannot
                // play".
                default: return false;
            }
        }
    }
}
