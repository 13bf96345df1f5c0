/*
 * Builds one readable tome item for each spell in SpellBook.Spells and lets the player learn that
 * spell by using it. Register clones the game's leather scraps for each spell, renames it with a
 * name token, gives it a drawn icon and a model of cuboids, and records the token in ByToken.
 * SpellOf reads that token back to find a tome's spell, so Give, Reading and Tooltip only
 * recognise tomes after Register has run. Reading takes over Player.ConsumeItem for tomes and
 * calls Spellcraft.Learn. Tooltip adds the spell's gloss, school, rank and learnability to the
 * item's tooltip.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using MidgardPlus.Api;

namespace MidgardPlus.Lodge
{
    // One readable tome per spell in the spell book. Reading it learns the spell and uses the tome up.
    //
    // The book reuses the game's own leather scraps as a base prefab, with its own look and icon.
    internal static class SpellTomes
    {
        internal const string Prefix = "MPL_Tome_";

        private const string Base = "LeatherScraps";
        private const int IconSize = 64;

        /// <summary>
        /// Maps each tome's shared name token to its spell id. It is filled only after ItemManager
        /// accepts the item, and SpellOf reads nothing else.
        /// </summary>
        private static readonly Dictionary<string, string> ByToken = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Ids of the spells whose tome registered. Give refuses any spell that is not in this set.
        /// </summary>
        private static readonly HashSet<string> Made = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Stops a second Register call from cloning every tome again.
        /// </summary>
        private static bool _registered;

        // Cover and page colours of the book.
        private static readonly Color Leather = new Color(0.30f, 0.19f, 0.11f, 1f);
        private static readonly Color Paper = new Color(0.90f, 0.85f, 0.72f, 1f);

        internal static string NameOf(string spell) { return Prefix + spell; }
        internal static string Token(string spell) { return TextApi.Token("lodge_tome_" + spell + "_name"); }
        internal static bool Has(string spell) { return Made.Contains(spell); }

        // The spell a tome is bound to, or null, looked up by the item's shared name token.
        internal static string SpellOf(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null || item.m_shared.m_name == null) return null;
            string spell;
            return ByToken.TryGetValue(item.m_shared.m_name, out spell) ? spell : null;
        }

        internal static void Register()
        {
            if (_registered) return;
            _registered = true;
            foreach (SpellInfo spell in SpellBook.Spells)
            {
                // A spell whose tome throws is logged and skipped, and the loop goes on with the
                // remaining spells.
                try { if (Add(spell)) Made.Add(spell.id); }
                catch (Exception ex) { Plugin.Log.LogWarning("The spell tome of " + spell.id + " could not be made: " + ex.Message); }
            }
        }

        // Puts one tome of the spell into the player's inventory, if there is room for it.
        internal static bool Give(Player player, string spell)
        {
            // Yields null, and so false, for a spell without a registered tome or with no prefab
            // under its name.
            GameObject prefab = Has(spell) ? PrefabManager.Instance.GetPrefab(NameOf(spell)) : null;
            if (prefab == null || player == null) return false;
            Inventory inventory = player.GetInventory();
            // The stack size is one, so a tome needs a slot of its own; when there is no room
            // nothing is added.
            if (!inventory.CanAddItem(prefab, 1)) return false;
            return inventory.AddItem(prefab, 1);
        }

        private static bool Add(SpellInfo spell)
        {
            // Jotunn clones the base prefab under the tome's own name, and this fails when the
            // base is missing.
            CustomItem item = new CustomItem(NameOf(spell.id), Base);
            if (item.ItemPrefab == null || item.ItemDrop == null)
            {
                Plugin.Log.LogWarning("The game has no '" + Base + "' to bind the tome of " + spell.id + " from.");
                return false;
            }

            // This one colour tints the cover, band and icon, so each spell's tome can be told
            // apart.
            Color tone = SpellCasts.ToneOf(spell);
            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_name = Token(spell.id);
            shared.m_description = TextApi.Token("lodge_spell_" + spell.id + "_desc");
            // Marking it consumable sends its use through Player.ConsumeItem, where Reading
            // intercepts it.
            shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            shared.m_value = 0;
            shared.m_teleportable = true;
            shared.m_maxQuality = 1;
            shared.m_maxStackSize = 1;
            shared.m_weight = 0.5f;
            // The food values and consume effect are cleared, so nothing from the base item can
            // carry over to the tome.
            shared.m_food = 0f;
            shared.m_foodStamina = 0f;
            shared.m_foodEitr = 0f;
            shared.m_consumeStatusEffect = null;
            shared.m_questItem = false;
            shared.m_icons = new Sprite[] { Icon(tone) };
            Dress(item.ItemPrefab, tone);

            ItemManager.Instance.AddItem(item);
            // The token is recorded last, so only tomes the manager accepted are recognised as
            // tomes.
            ByToken[shared.m_name] = spell.id;
            return true;
        }

        // A closed book built from cuboids: leather boards with paper between them, a spine and a band
        // in the spell's colour. The base prefab's own renderers are hidden, and the cuboids carry no
        // colliders.
        private static void Dress(GameObject prefab, Color tone)
        {
            Renderer leather = null;
            foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // The first mesh renderer that has a material is the template for the tome's
                // material and layer. Every renderer, the template included, is hidden.
                if (leather == null && renderer is MeshRenderer && renderer.sharedMaterial != null) leather = renderer;
                renderer.enabled = false;
            }
            if (leather == null) return;

            GameObject holder = new GameObject("MPL_TomeLook");
            holder.transform.SetParent(prefab.transform, false);
            // Raises the book by 0.05 so the lower board sits above the prefab's origin.
            holder.transform.localPosition = new Vector3(0f, 0.05f, 0f);
            holder.transform.localRotation = Quaternion.identity;
            holder.layer = leather.gameObject.layer;

            // The cover is 18% of the way from leather toward the tone, and the clasp is 75% tone.
            Material cover = Tint(leather.sharedMaterial, Color.Lerp(Leather, tone, 0.18f));
            Material pages = Tint(leather.sharedMaterial, Paper);
            Material clasp = Tint(leather.sharedMaterial, Color.Lerp(tone, Leather, 0.25f));

            // Lower board, page block, upper board, spine on the left, and the band across the middle.
            Slab(holder, cover, new Vector3(0f, 0f, 0f), new Vector3(0.30f, 0.016f, 0.38f));
            // Traced heights: the lower board spans -0.008 to 0.008, the pages 0.009 to 0.059 and
            // the upper board 0.060 to 0.076. The spine, 0.084 tall at 0.034, spans exactly -0.008
            // to 0.076. The band is 0.306 wide and 0.09 tall, slightly larger than the book, so it
            // wraps visibly around it.
            Slab(holder, pages, new Vector3(0.008f, 0.034f, 0f), new Vector3(0.27f, 0.05f, 0.35f));
            Slab(holder, cover, new Vector3(0f, 0.068f, 0f), new Vector3(0.30f, 0.016f, 0.38f));
            Slab(holder, cover, new Vector3(-0.146f, 0.034f, 0f), new Vector3(0.016f, 0.084f, 0.38f));
            Slab(holder, clasp, new Vector3(0f, 0.034f, 0f), new Vector3(0.306f, 0.09f, 0.06f));
        }

        private static Material Tint(Material from, Color color)
        {
            // Works on a copy so the base item's shared material keeps its look. The white texture
            // lets the colour alone show.
            Material tinted = new Material(from);
            tinted.name = "MPL_Tome";
            if (tinted.HasProperty("_Color")) tinted.SetColor("_Color", color);
            if (tinted.HasProperty("_MainTex")) tinted.SetTexture("_MainTex", Texture2D.whiteTexture);
            return tinted;
        }

        private static void Slab(GameObject book, Material material, Vector3 at, Vector3 size)
        {
            GameObject slab = GameObject.CreatePrimitive(PrimitiveType.Cube);
            slab.name = "Slab";
            Collider collider = slab.GetComponent<Collider>();
            // A primitive cube comes with a collider. DestroyImmediate removes it at once rather
            // than at the end of the frame.
            if (collider != null) UnityEngine.Object.DestroyImmediate(collider);
            slab.layer = book.layer;
            slab.transform.SetParent(book.transform, false);
            slab.transform.localPosition = at;
            slab.transform.localRotation = Quaternion.identity;
            slab.transform.localScale = size;
            slab.GetComponent<MeshRenderer>().sharedMaterial = material;
        }

        // A closed book: dark-edged cover over a cream page block, a diamond in the spell's colour
        // and two bands of it across the cover.
        private static Sprite Icon(Color tone)
        {
            Texture2D texture = new Texture2D(IconSize, IconSize, TextureFormat.RGBA32, false);
            // Keeps the texture out of scene saves and safe from unused-asset unloading.
            texture.hideFlags = HideFlags.HideAndDontSave;
            texture.wrapMode = TextureWrapMode.Clamp;

            Color dark = new Color(0.14f, 0.09f, 0.05f, 1f);
            Color cover = Color.Lerp(Leather, tone, 0.18f);
            Color edge = new Color(cover.r * 0.7f, cover.g * 0.7f, cover.b * 0.7f, 1f);
            Color clasp = Color.Lerp(tone, Color.white, 0.15f);

            for (int y = 0; y < IconSize; y++)
            {
                for (int x = 0; x < IconSize; x++)
                {
                    Color at = Color.clear;
                    // The paper covers x 16–55 and y 5–53, and the board covers x 10–50 and y
                    // 9–58. The board is painted after the paper, so the pages show only to its
                    // right and below it.
                    bool paper = x >= 16 && x <= 55 && y >= 5 && y <= IconSize - 11;
                    bool board = x >= 10 && x <= 50 && y >= 9 && y <= IconSize - 6;
                    if (paper)
                    {
                        // Darkens every fourth diagonal to 82% so the page block reads as lines.
                        at = ((x + y) % 4 == 0) ? new Color(Paper.r * 0.82f, Paper.g * 0.82f, Paper.b * 0.82f, 1f) : Paper;
                        if (x == 16 || x == 55 || y == 5 || y == IconSize - 11) at = dark;
                    }
                    if (board)
                    {
                        // Columns 10–15 use the darker edge colour to suggest the spine.
                        at = x <= 15 ? edge : cover;
                        if (x == 10 || x == 50 || y == 9 || y == IconSize - 6) at = dark;
                        // The diamond, so it reads as a clasp and not a UI pip.
                        int jewel = Mathf.Abs(x - 32) + Mathf.Abs(y - 34);
                        if (jewel <= 11) at = jewel <= 4 ? cover : clasp;
                        if (jewel == 12) at = dark;
                        // These bands at y 14 and 53 never meet the diamond, which spans y 22–46.
                        if (y == 14 || y == IconSize - 11)
                        {
                            if (x >= 20 && x <= 45) at = clasp;
                        }
                    }
                    texture.SetPixel(x, y, at);
                }
            }
            // All pixels are uploaded once, after the loop, with no mipmaps.
            texture.Apply(false, false);
            return Sprite.Create(texture, new Rect(0f, 0f, IconSize, IconSize), new Vector2(0.5f, 0.5f), 100f);
        }

        [HarmonyPatch(typeof(Player), "ConsumeItem")]
        internal static class Reading
        {
            /// <summary>
            /// Returning false skips the game's ConsumeItem, and __result tells the caller that
            /// nothing was consumed.
            /// </summary>
            private static bool Prefix(Player __instance, Inventory inventory, ItemDrop.ItemData item, ref bool __result)
            {
                string spell = SpellTomes.SpellOf(item);
                // Items that are not tomes go through the game's own consume unchanged.
                if (spell == null) return true;

                // A tome is never eaten by the game's own consume; only the local player can read it.
                __result = false;
                try
                {
                    // A call for any other player's instance, or with no inventory, reads nothing
                    // but still blocks the consume.
                    if (!ReferenceEquals(__instance, Player.m_localPlayer) || inventory == null) return false;
                    SpellInfo info = SpellBook.Spell(spell);
                    // An empty string means the spell was learned. Any other value is a reason
                    // that is shown to the player, and the tome is kept.
                    string reason = Spellcraft.Learn(spell);
                    if (reason.Length > 0)
                    {
                        __instance.Message(MessageHud.MessageType.Center, SpellText.Reason(reason, info), 0, null);
                        return false;
                    }
                    // One tome is removed only after learning has succeeded.
                    inventory.RemoveOneItem(item);
                    __instance.Message(MessageHud.MessageType.Center, TextApi.T("lodge_spell_read", SpellText.Named(spell)), 0, null);
                }
                catch (Exception ex) { Plugin.Log.LogWarning("The spell tome of " + spell + " could not be read: " + ex.Message); }
                // Returns false in every path, including after an exception, so the game never
                // eats a tome itself.
                return false;
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        internal static class Tooltip
        {
            private static void Postfix(ItemDrop.ItemData item, ref string __result)
            {
                try
                {
                    // Only items whose spell info is found get the extra lines. Any exception
                    // leaves the game's tooltip as it was.
                    string spell = SpellTomes.SpellOf(item);
                    SpellInfo info = SpellBook.Spell(spell);
                    if (info == null) return;
                    __result = __result + "\n\n" + SpellText.Gloss(spell)
                        + "\n" + SpellText.School(info.school) + ", " + SpellText.Rank(info.rank);
                    // CanLearn returns an empty string when the spell can be learned, and then the
                    // hint to use the tome is shown instead of a reason.
                    string reason = Spellcraft.CanLearn(spell);
                    __result = __result + "\n\n" + (reason.Length > 0 ? SpellText.Reason(reason, info) : TextApi.T("lodge_spell_tome_use"));
                }
                catch (Exception) { }
            }
        }
    }
}
