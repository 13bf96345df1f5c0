/*
 * Applies a Galdr song. The shape picks one FormEffects kind and an integer value, which goes for
 * the built time to every ally FormsB.Allies finds around the singer, plus the singer. Then the
 * look plays and the singer is told how many others heard. Other shapes, or a value of 0 or less,
 * return false with nothing given.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    // Galdr's songs: the strength goes to the party at the mark, through the same FormEffects store the
    // potions use.
    internal static class GaldrSong
    {
        /// <summary>
        /// A single list reused by every call and cleared before Run returns.
        /// </summary>
        private static readonly List<Player> Heard = new List<Player>();

        internal static bool Run(Player player, Live live)
        {
            Built built = live.Built;
            float power = FormsB.Power(live);
            float seconds = Mathf.Max(1f, built.Time);
            int kind;
            int value;
            switch (live.Shape.id)
            {
                case FormsBRules.Graedi:
                    kind = FormEffects.Mend;
                    // Stored in thousandths: amount × power clamped to 0–1, so 0.4 × 1.5 = 0.6
                    // gives 600.
                    value = Mathf.RoundToInt(Mathf.Clamp01(built.Amount * power) * 1000f);
                    break;
                case FormsBRules.Vardlokkur:
                    kind = FormEffects.Shield;
                    value = Mathf.RoundToInt(FormsBRules.ShieldPool(built.Might, built.Amount * power));
                    break;
                case FormsBRules.Byrr:
                    kind = FormEffects.Wind;
                    // WindSpeed caps the speed share at a quarter, so the value is at most 250.
                    value = Mathf.RoundToInt(FormsBRules.WindSpeed(built.Amount * power) * 1000f);
                    break;
                default:
                    return false;
            }
            if (value <= 0) return false;
            FormsB.Allies(player, player.transform.position, Mathf.Max(2f, built.Radius), Heard);
            if (!Heard.Contains(player)) Heard.Add(player);
            foreach (Player ally in Heard) FormEffects.Give(ally, kind, value, seconds);
            // Taken before Clear, and excludes the singer added above.
            int others = Heard.Count - 1;
            Heard.Clear();
            live.Struck++;
            Looks.Play(live.Shape.id, live.Def.element, player.transform.position, player.transform.forward,
                true, live.Size, seconds);
            FormsB.Say(player, others > 0 ? "lodge_formb_song_many" : "lodge_formb_song_one", others);
            return true;
        }
    }
}
