using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    // The summoning shapes: a point up to three metres ahead of the player is found, and the
    // server is asked to bring the shape's creature there for the play's lifetime.
    internal static class Fetch
    {
        // Picks the point along the level look direction, stopping short of anything solid.
        internal static string Ready(Player player, Live live)
        {
            if (HollowHall.Inside) return "lodge_fa_in_hall";
            if (ZNet.instance == null) return "lodge_fa_no_server";

            Vector3 look = player.GetLookDir();
            // A look straight up or down has no level part, so it falls back to the body's facing.
            look.y = 0f;
            look = look.sqrMagnitude > 0.001f ? look.normalized : player.transform.forward;
            Vector3 from = player.transform.position;

            float reach = FormRules.FetchAhead;
            // The sphere has a 0.4 metre radius and starts 1 metre up. The point stops 0.4 metres
            // short of anything solid but never under 0.5 metres. For example, a hit at 2.0 gives
            // 1.6.
            if (Physics.SphereCast(from + Vector3.up, 0.4f, look, out RaycastHit hit,
                reach, Blows.Solid, QueryTriggerInteraction.Ignore))
                reach = Mathf.Max(0.5f, hit.distance - 0.4f);
            // Run reads this point, so Ready must come first.
            live.Point = Blows.Floor(from + look * reach);
            return "";
        }

        // Asks the server for the creature and shows where it comes.
        internal static bool Run(Player player, Live live)
        {
            Color tone = Forms.Tone(live);
            float str = Forms.Strength(live);
            float life = FormRules.Life(live.Built.Time * str, live.Shape.time);
            float share = FormRules.HitShare(live.Shape.id, live.Built.Amount, str);
            // A request that cannot be sent fails the play with no visible effect.
            if (!FormNet.AskSummon(player, live.Shape.id, live.Point,
                player.transform.eulerAngles.y, life, share, str))
            {
                Shapes.Problem = "lodge_fa_no_server";
                return false;
            }

            FormLooks.Play("double", live.Point, Vector3.up, live.Size, tone);
            FormNet.SendLook("double", live.Point, Vector3.up, live.Size, (int)live.Own);
            return true;
        }
    }
}
