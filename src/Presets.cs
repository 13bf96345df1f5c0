using UnityEngine;

namespace MidgardPlus.Lodge
{
    // preset arts: an envelope around one inner shape, named by a "shape:"
    // entry in the art's covered list
    internal static class Presets
    {
        // the shape this envelope carries ("" when there is none)
        internal static string ShapeOf(ArtInfo art)
        {
            // Only arts built as "preset" carry an inner shape.
            if (art.build != "preset") return "";
            foreach (string cover in art.covered)
                if (cover.StartsWith("shape:", System.StringComparison.Ordinal))
                    return cover.Substring("shape:".Length);
            return "";
        }

        // readies the inner shape, aiming at a fresh target when needed
        internal static string Ready(Player player, Live live, ArtInfo art, float coef = 0f)
        {
            var patched = Off.Patch(live, art, ShapeOf(art), coef);
            if (patched == null) return "lodge_cast_art_missing";
            // A missing or dead target is replaced by whatever is aimed at, looking at least 10 m
            // out.
            if (patched.Target == null || patched.Target.IsDead())
                patched.Target = Blows.Aimed(player, Mathf.Max(10f, patched.Built.Range), live.HitPlayers);
            string miss = Shapes.Ready(player, patched);
            // Point and target are copied back so the outer art keeps what the inner shape chose.
            live.Point = patched.Point;
            live.Target = patched.Target;
            return miss;
        }

        // prime the inner shape, run it, and fold its landed count back
        internal static bool Run(Player player, Live live, ArtInfo art, float coef = 0f)
        {
            var patched = Off.Patch(live, art, ShapeOf(art), coef);
            if (patched == null) return false;
            bool fired = Shapes.Run(player, patched);
            // Hits are added to the outer count, not put in its place.
            live.Struck += patched.Struck;
            return fired;
        }
    }
}
