using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    // Echo performs the hunter's last conjured shape again, here and now, at the Megin cost of the echo itself.
    // Without a conjured power to echo it has no say at all.
    internal static class Echo
    {
        // how long the last conjured power may stay on call to be echoed
        private const float Keep = 60f;

        private static ShapeInfo _shape;
        private static Built _built;
        private static HitData.DamageType _element;
        /// <summary>
        /// Far in the past, so Has is false until something is remembered.
        /// </summary>
        private static float _at = -1000f;

        /// <summary>
        /// Also false when the stored time lies ahead of now.
        /// </summary>
        internal static bool Has => _shape != null && _built != null && Time.time - _at < Keep && Time.time >= _at;

        // Noted when a conjured power is cast, whatever it struck, so Echo has something to call on.
        internal static void Remember(Live live)
        {
            // An echo, an echoed cast or a master power is never remembered, so an echo cannot
            // recall another echo.
            if (live == null || live.Echoed || live.Sworn == null || live.Sworn.id == "echo" || live.Sworn.master) return;
            _shape = live.Shape;
            // Copied, so later changes to the live's build leave the stored one unchanged.
            _built = live.Built.Copy();
            _element = live.Element;
            _at = Time.time;
        }

        internal static bool Run(Player player, Live live)
        {
            if (!Has || live.Echoed) { Shapes.Problem = "lodge_cast_no_echo"; return false; }
            // At the power the caster actually has now: what it dealt then, scaled by what the echo itself
            // would deal this time.
            Built built = live.Built;
            // For example, Damage 30 over Might 40 gives 0.75. The factor is clamped to 0.1 to
            // 1.5, and 0.6 is used when Might is 0.
            float factor = built.Might > 0f ? Mathf.Clamp(built.Damage / built.Might, 0.1f, 1.5f) : 0.6f;
            // Copied again so the stored build stays whole for the next echo.
            Built recalled = _built.Copy();
            recalled.Damage *= factor;
            recalled.Amount *= factor;
            // Cooldown, cost and mastery come from the echo's own build, not from the recalled
            // power.
            recalled.Cooldown = built.Cooldown;
            recalled.MeginCost = built.MeginCost;
            recalled.Mastery = built.Mastery;
            recalled.Leech = 0f;
            // The live is changed from here on, even when Ready below reports a problem.
            live.Echoed = true;
            live.Shape = _shape;
            live.Built = recalled;
            live.Element = _element;
            // Players can be hit only when both the cast and the recalled shape allow it.
            live.HitPlayers = live.HitPlayers && _shape.pvp;
            live.Target = null;
            string problem = Shapes.Ready(player, live);
            if (problem.Length > 0) { Shapes.Problem = problem; return false; }
            return Shapes.Run(player, live);
        }

        internal static void Forget()
        {
            _shape = null;
            _built = null;
            _at = -1000f;
        }
    }
}
