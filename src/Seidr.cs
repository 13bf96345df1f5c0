using System;
using System.Collections;
using System.Collections.Generic;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// Seidr. Reads what is near: an item and who made it or where, a tombstone, or a creature that fell
    /// nearby and who killed it. And it marks, for a while, the hidden stashes round the caster.
    ///
    /// A stash counts as hidden when no player built it, because pieces a player placed are found
    /// plainly enough and pinning every chest in the radius would be most of the chests.
    /// </summary>
    internal sealed class Seidr : SigBase
    {
        /// <summary>
        /// The id also names this spell's entry in the visuals and the text keys.
        /// </summary>
        public override string Id { get { return "seidr"; } }

        /// <summary>
        /// Null is never hidden; a container with no Piece at all counts as hidden.
        /// </summary>
        internal static bool Hidden(Container chest)
        {
            Piece piece = chest != null ? chest.GetComponent<Piece>() : null;
            return chest != null && (piece == null || !piece.IsPlacedByPlayer());
        }

        public override bool Run(Player player, Live live)
        {
            GameObject hover = player.GetHoverObject();
            string read = Read(hover);
            // Pins live between 10 s and 5 minutes.
            float until = Time.time + Mathf.Clamp(live.Built.Time, 10f, 300f);

            // at most twenty stashes are pinned, each with a ring at its foot
            int hidden = 0;
            // This scans every loaded Container in the scene, so its cost grows with how much of
            // the world is loaded.
            foreach (Container chest in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
            {
                // The cap is checked first, so past twenty no distance is measured. Reach is never
                // under 10 m.
                if (hidden < 20 && Hidden(chest)
                    && Vector3.Distance(chest.transform.position, player.transform.position) <= Mathf.Max(10f, live.Built.Radius))
                {
                    Huginn.Pin(chest.transform.position, TextApi.T("lodge_cast_sig_seidr_chest"), until);
                    // The ring fades after at most 20 s even when the pin lives longer.
                    SignatureFx.Ring(SignatureFx.Ground(chest.transform.position), 1.2f, 1.2f, SignatureFx.Rune,
                        0.6f, 0.08f, Mathf.Min(20f, live.Built.Time));
                    hidden++;
                }
            }

            // and the reading itself says what it found
            Say(player, "lodge_cast_sig_seidr_read", read, hidden);
            // The effect sits on the hovered object, or 2 m in front of the caster when there is
            // none.
            Vector3 at = hover != null ? hover.transform.position
                : player.transform.position + player.transform.forward * 2f;
            Signatures.Play(player, live, at, player.transform.forward, 0f);

            // a trail from the caster to every hidden stash in reach
            foreach (Container chest in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
            {
                // Unlike the pins, the trails have no cap of twenty: every hidden stash in reach
                // gets one.
                if (Hidden(chest)
                    && Vector3.Distance(chest.transform.position, player.transform.position) <= Mathf.Max(10f, live.Built.Radius))
                    MidgardApi.Run(Trail(player.transform.position + Vector3.up, chest.transform.position + Vector3.up * 0.5f));
            }
            return true;
        }

        private static string Read(GameObject hover)
        {
            // Nothing hovered gives the same answer as nothing found.
            if (hover == null) return TextApi.T("lodge_cast_sig_seidr_nothing");

            // Searching the parents lets a hovered child collider still find its item.
            ItemDrop drop = hover.GetComponentInParent<ItemDrop>();
            if (drop != null && drop.m_itemData != null)
            {
                // The raw token is shown when no localization is up.
                string name = Localization.instance != null
                    ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name) : drop.m_itemData.m_shared.m_name;
                // A crafter's name wins over the station.
                if (!string.IsNullOrEmpty(drop.m_itemData.m_crafterName))
                    return TextApi.T("lodge_cast_sig_seidr_made", name, drop.m_itemData.m_crafterName);

                // The station line needs a recipe with a station; anything else reads as wild.
                Recipe recipe = ObjectDB.instance != null ? ObjectDB.instance.GetRecipe(drop.m_itemData) : null;
                if (recipe != null && recipe.m_craftingStation != null)
                    return TextApi.T("lodge_cast_sig_seidr_station", name,
                        Localization.instance != null ? Localization.instance.Localize(recipe.m_craftingStation.m_name) : recipe.m_craftingStation.m_name);
                return TextApi.T("lodge_cast_sig_seidr_wild", name);
            }

            TombStone grave = hover.GetComponentInParent<TombStone>();
            if (grave != null) return TextApi.T("lodge_cast_sig_seidr_grave", grave.GetOwnerName());

            // a creature that fell nearby, named properly, and who killed it
            Fallen kill = Signatures.FallenAt(hover.transform.position, 8f);
            if (kill != null && kill.Killer.Length > 0)
            {
                GameObject p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(kill.Prefab) : null;
                Character c = p != null ? p.GetComponent<Character>() : null;
                // The creature is named from its prefab's Character, or by the prefab name if that
                // cannot be found.
                string creature = c != null && Localization.instance != null
                    ? Localization.instance.Localize(c.m_name) : kill.Prefab;
                string fighter = Localization.instance != null
                    ? Localization.instance.Localize(kill.Killer) : kill.Killer;
                return TextApi.T("lodge_cast_sig_seidr_killed", creature, fighter);
            }
            return TextApi.T("lodge_cast_sig_seidr_nothing");
        }

        private static IEnumerator Trail(Vector3 from, Vector3 to)
        {
            Color ghost = new Color(0.60f, 0.95f, 0.85f, 1f);
            Vector3 last = from;
            for (int n = 1; n <= 12; n++)
            {
                // Twelve segments; the sine lifts the middle by 1.5 m at n = 6 and is zero at both
                // ends. The trail takes 0.6 s to draw.
                Vector3 at = Vector3.Lerp(from, to, n / 12f) + Vector3.up * Mathf.Sin(n / 12f * Mathf.PI) * 1.5f;
                SignatureFx.Line(last, at, ghost, 0.2f, 2.5f);
                last = at;
                yield return new WaitForSeconds(0.05f);
            }
            SignatureFx.Ring(SignatureFx.Ground(to), 0.3f, 1.6f, ghost, 1f, 0.25f);
        }

        public override void Show(Character who, string element, Vector3 at, Vector3 dir, Color tone, float size)
        {
            // a ring on the floor and a column of glyphs rising from it: reading what is hidden
            Vector3 foot = SignatureFx.Ground(at);
            SignatureFx.Ring(foot, 0.3f, 2f, SignatureFx.Rune, 1f, 0.2f);
            MidgardApi.Run(Glyphs(at + Vector3.up * 0.4f, SignatureFx.Rune));
            MidgardApi.Run(SignatureFx.Spin(who.transform, new Vector3(0f, 2.3f, 0f), 0.5f, tone, 1.2f));
        }

        /// <summary>
        /// Rising runes, two-stroke shapes the way carved Elder Futhark reads, each a little higher
        /// than the last.
        /// </summary>
        private static IEnumerator Glyphs(Vector3 from, Color rune)
        {
            // Four glyphs in light mode, eight otherwise, each 0.35 higher and 0.12 s after the
            // last.
            for (int k = 0; k < (SignatureFx.Light ? 4 : 8); k++)
            {
                Vector3 at = from + new Vector3(UnityEngine.Random.Range(-0.6f, 0.6f), k * 0.35f,
                                UnityEngine.Random.Range(-0.6f, 0.6f));
                float size = 0.18f;                       // about the height of a hand, not a billboard
                SignatureFx.Line(at, at + Vector3.up * 0.45f, rune, 0.07f, 1.4f);           // upright
                // k % 3 picks one of three shapes, so the shapes repeat in that order.
                if (k % 3 == 0)
                    SignatureFx.Line(at + Vector3.up * 0.45f, at + new Vector3(size, 0.25f, 0f), rune, 0.07f, 1.4f);
                else if (k % 3 == 1)
                {
                    SignatureFx.Line(at + Vector3.up * 0.2f, at + new Vector3(size, 0.4f, 0f), rune, 0.07f, 1.4f);
                    SignatureFx.Line(at + Vector3.up * 0.2f, at + new Vector3(-size, 0.4f, 0f), rune, 0.07f, 1.4f);
                }
                else
                {
                    SignatureFx.Line(at + Vector3.up * 0.45f, at + new Vector3(size, 0.3f, 0f), rune, 0.07f, 1.4f);
                    SignatureFx.Line(at + new Vector3(size, 0.3f, 0f), at + Vector3.up * 0.15f, rune, 0.07f, 1.4f);
                }
                yield return new WaitForSeconds(0.12f);
            }
        }
    }
}
