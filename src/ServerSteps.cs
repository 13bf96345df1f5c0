using System;

namespace MidgardPlus.Lodge
{
    // Each decision that a client message makes on the server, written as a call. A client may be debugged to claim anything, so every
    // claim is made again here, with the server's copy of the rules.

    internal static class ServerSteps
    {
        /// <summary>
        /// The claim stands when it matches the plain draw or Mímir's pick, or claims Odr and the draw at 25 also
        /// gives Odr; otherwise the server's draw at the set rare chance, or 5, replaces it.
        /// </summary>
        internal static Affinity Omen(long player, string salt, int claimed)
        {
            salt = salt ?? "";
            if (claimed == (int)MidgardPlus.Lodge.Omen.Draw(player, salt, 0)) return (Affinity)claimed;
            // An affinity that Mímir's questions named for this player in this world stands as well.
            if (claimed != 0 && claimed == (int)LodgeNet.QuizPicked(player, salt)) return (Affinity)claimed;
            if (claimed == (int)Affinity.Odr && MidgardPlus.Lodge.Omen.Draw(player, salt, 25) == Affinity.Odr) return Affinity.Odr;
            int chance = LodgeSettings.RareChance != null ? LodgeSettings.RareChance.Value : 5;
            return MidgardPlus.Lodge.Omen.Draw(player, salt, chance);
        }

        internal static int[] Proof(Player player)
        {
            return Trials.Proof(player) ?? new int[0];
        }

        internal static bool Swear(LodgeState state, string kind, long player, string salt, int[] proof, int level, long now, out string reason)
        {
            // The ninth proof entry is held between zero and the level before the rite is judged,
            // so a proof cannot claim more than the level.
            if (proof != null && proof.Length > 8) proof[8] = Math.Max(0, Math.Min(proof[8], level));
            bool done = Progression.Apply(state, kind, player, salt ?? "", proof, now, out reason);
            // The reason is never null on return, so callers may test its length.
            reason = reason ?? "";
            return done;
        }

        internal static bool ChangeOn() { return Hamskipti.Allowed; }
        internal static int Fee(int changes) { return Hamskipti.Fee(changes); }
        internal static int LevelAfter(int level) { return Hamskipti.LevelAfter(level); }

        internal static bool Change(LodgeState state, Affinity to, long now, out string reason)
        {
            bool done = Hamskipti.Apply(state, to, now, out reason);
            reason = reason ?? "";
            return done;
        }
    }
}
