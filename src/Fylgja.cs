using HarmonyLib;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    // The fylgja powers: the raven scouts ahead on the caster's machine; the
    // wolf and the bear are asked of the server and live in FormBeings.
    internal static class Fylgja
    {
        private static System.Reflection.MethodInfo _explore;
        private static bool _exploreTried;

        // Where the form goes: a raven flies to the point aimed at; a beast
        // appears beside the caster.
        internal static string Ready(Player player, Live live)
        {
            // No fylgja can be cast from inside a hall.
            if (HollowHall.Inside) return "lodge_fa_in_hall";
            if (live.Shape.id == FormRules.Raven)
            {
                // The raven aims at least 10 m out, whatever range was built.
                live.Point = Blows.AimPoint(player, Mathf.Max(10f, live.Built.Range));
                return "";
            }
            // Beasts are spawned by the server, so they need a network.
            if (ZNet.instance == null) return "lodge_fa_no_server";
            live.Point = Beside(player, 2.5f);
            return "";
        }

        // A little to the caster's right, on the ground — raycast down from a
        // point held above it.
        internal static Vector3 Beside(Player player, float metres)
        {
            Vector3 right = player.transform.right * metres;
            Vector3 at = player.transform.position + right;
            // The ray starts 3 m above and reaches 5 m below. If it finds no ground, the point
            // keeps the caster's height.
            if (Physics.Raycast(at + Vector3.up * 3f, Vector3.down, out RaycastHit hit, 8f, Blows.Solid, QueryTriggerInteraction.Ignore))
                at.y = hit.point.y;
            return at;
        }

        internal static bool Run(Player player, Live live)
        {
            Color tone = Forms.Tone(live);
            int own = (int)live.Own;
            if (live.Shape.id == FormRules.Raven)
            {
                Vector3 from = player.GetCenterPoint() + Vector3.up * 1.5f;
                FormLooks.Play("raven", live.Point, from, live.Size, tone);
                FormNet.SendLook("raven", live.Point, from, live.Size, own);
                MidgardApi.Run(Scout(player, live, from, tone));
                return true;
            }
            float strength = Forms.Strength(live);
            // The built time is scaled by strength before the clamp. For example, 20 s at strength
            // 1.5 on a 15 s shape gives 30 s.
            float secs = FormRules.Life(live.Built.Time * strength, live.Shape.time);
            float share = FormRules.HitShare(live.Shape.id, live.Built.Amount, strength);
            float yaw = player.transform.eulerAngles.y;
            if (!FormNet.AskSummon(player, live.Shape.id, live.Point, yaw, secs, share, strength))
            {
                // If the request could not be sent, the cast fails with this reason and no look is
                // played.
                Shapes.Problem = "lodge_fa_no_server";
                return false;
            }
            FormLooks.Play("summon", live.Point, Vector3.up, live.Size, tone);
            FormNet.SendLook("summon", live.Point, Vector3.up, live.Size, own);
            return true;
        }

        // The raven's flight: the map opened in four steps along its path,
        // then every untamed foe around the end point held and marked for ten
        // seconds. Caster's machine only.
        private static System.Collections.IEnumerator Scout(Player player, Live live, Vector3 from, Color tone)
        {
            Vector3 to = live.Point;
            float radius = Mathf.Max(10f, live.Built.Radius);
            // The raven's hold share is held between 0 and 0.3.
            float share = Mathf.Clamp(live.Built.Amount, 0f, 0.3f);
            const int steps = 4;
            const float seconds = 3f;
            for (int i = 1; i <= steps; i++)
            {
                // Four waits of 0.75 s each. The map opens at each quarter of the path, ending on
                // the end point.
                yield return new WaitForSeconds(seconds / steps);
                // The flight stops if the caster is gone or is no longer the local player.
                if (player == null || player != Player.m_localPlayer) yield break;
                Explore(Vector3.Lerp(from, to, (float)i / steps), radius);
            }
            var hits = new System.Collections.Generic.List<Character>();
            Character.GetCharactersInRange(to, radius, hits);
            int marked = 0;
            foreach (Character c in hits)
            {
                if (c == null || c.IsPlayer() || c.IsTamed() || c.IsDead()) continue;
                if (!BaseAI.IsEnemy(player, c)) continue;
                Statuses.Hold(c, Statuses.Marked, share, FormRules.RavenMarkSeconds);
                FormLooks.Mark(c, tone, FormRules.RavenMarkSeconds);
                marked++;
            }
            Forms.Tell(player, marked > 0 ? "lodge_fa_raven_saw" : "lodge_fa_raven_none", marked);
        }

        // The game's own map exploring, found once by reflection.
        private static void Explore(Vector3 at, float radius)
        {
            Minimap map = Minimap.instance;
            if (map == null) return;
            // The lookup is tried once. A failed lookup stays null, and later calls just return.
            if (!_exploreTried)
            {
                _exploreTried = true;
                _explore = AccessTools.Method(typeof(Minimap), "Explore", new[] { typeof(Vector3), typeof(float) });
            }
            if (_explore == null) return;
            try { _explore.Invoke(map, new object[] { at, radius }); }
            catch (System.Exception ex) { Forms.Warn("raven map", ex); }
        }
    }
}
