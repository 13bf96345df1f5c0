using System.Globalization;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    // What the thrower pays for an art: a charge at each cast, or the slot
    // itself when the art breaks.
    internal static class ArtOaths
    {
        // A broken art is burned for good when its tier says so.
        // Only when the break is loud.
        internal static void Broke(Player player, PowerDef def, int slot, bool loud)
        {
            if (!loud || player == null || def == null) return;
            // The art must be in the book, its tier must burn on a break, and that tier must be
            // on. All three are needed.
            if (!ArtBook.IsArt(def.shape) || !ArtRules.BreakBurns(def.tier)) return;
            if (!ArtRules.TierOn(def.tier)) return;
            // The slot goes as invariant-culture text, so the number reads the same on any locale.
            LodgeNet.SendArt("burn", slot.ToString(CultureInfo.InvariantCulture));
            player.Message(MessageHud.MessageType.Center, TextApi.T("lodge_cast_art_burned"));
        }

        // A charge is spent at every cast when the tier spends on use.
        internal static void Used(Player player, Live live)
        {
            // Arts.Run calls this only after a runner reports that it ran.
            if (player == null || live == null || live.Def == null) return;
            if (!ArtRules.UseSpends(live.Def.tier)) return;
            LodgeNet.SendArt("spend", live.Slot.ToString(CultureInfo.InvariantCulture));
            player.Message(MessageHud.MessageType.Center, TextApi.T("lodge_cast_art_spent"));
        }

        // Holds nothing to forget; kept so each place that forgets calls it.
        internal static void Forget()
        {
        }
    }
}
