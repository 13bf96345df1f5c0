/*
 * Builds the tome stall as a Jotunn hammer piece and keeps its build-menu visibility tied to
 * Spellcraft.On. Register clones the table prefab, measures its top with Top, and copies two chest
 * looks onto it with Dress. It then adds SpellStallPost for hover and use, registers the piece and
 * names its category in each language. Apply runs once at registration; Step then calls it again,
 * and it only touches the pieces when the switch has changed. SpellStallPost reads the same switch
 * on hover and use, and on use passes the stall's transform to TalkMenu.Stall.
 */
using System;
using System.Collections.Generic;
using MidgardPlus.Api;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>The tome stall, which is what a spell book is bought at: a hammer
    /// build cloned off the table, dressed with two small chests on top. Shown only
    /// while Spellcraft is on.</summary>
    internal static class SpellStall
    {
        /// <summary>
        /// Prefab name given to the clone; Category also sets the build tab the piece is listed
        /// under.
        /// </summary>
        internal const string PrefabName = "MPL_SpellStall";
        internal const string Category = "Spellcraft";

        /// <summary>The table cloned for it.</summary>
        private const string BasePrefab = "piece_table";

        /// <summary>The chest whose look is set onto the tabletop.</summary>
        private const string CaseLook = "piece_chest_wood";

        internal static string Name { get { return TextApi.T("lodge_spell_stall_name"); } }

        private static bool _registered;

        internal static void Register()
        {
            if (_registered) return;
            // Set before the try, so a failed attempt is not retried on later calls.
            _registered = true;
            try
            {
                var prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, BasePrefab);
                if (prefab == null)
                {
                    // A null clone ends registration before any piece is added.
                    Plugin.Log.LogWarning("Could not clone piece_table, so the tome stall is left out.");
                    return;
                }
                // One measured height for both chests, so they sit on the tabletop whatever the
                // table's mesh size.
                var top = Top(prefab);
                // Two copies of the chest look at different spots, turns and scales (0.42 and
                // 0.3), so they do not overlap.
                Dress(prefab, CaseLook, new Vector3(-0.45f, top, 0.05f), Quaternion.Euler(0f, 15f, 0f), 0.42f);
                Dress(prefab, CaseLook, new Vector3(0.35f, top, -0.05f), Quaternion.Euler(0f, -10f, 0f), 0.3f);
                // Gives the stall its hover text and Use action.
                prefab.AddComponent<SpellStallPost>();
                var piece = new CustomPiece(prefab, false, new PieceConfig
                {
                    Name = TextApi.Token("lodge_spell_stall_name"),
                    Description = TextApi.Token("lodge_spell_stall_desc"),
                    PieceTable = PieceTables.Hammer,
                    Category = Category,
                    CraftingStation = CraftingStations.Workbench,
                    Requirements = new[]
                    {
                        new RequirementConfig { Item = "Wood", Amount = 10, Recover = true },
                        new RequirementConfig { Item = "LeatherScraps", Amount = 4, Recover = true },
                        new RequirementConfig { Item = "Resin", Amount = 2, Recover = true },
                    },
                });
                // Kept so Apply can switch m_enabled on this piece later.
                if (piece.Piece != null) Pieces.Add(piece.Piece);
                PieceManager.Instance.AddPiece(piece);
                Words();
                // Runs once at registration so the piece starts hidden or shown to match the
                // switch.
                Apply();
                Plugin.Log.LogInfo("Registered the tome stall.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not make the tome stall, so it is left out: " + e.Message);
            }
        }

        /// <summary>The category has to be named in the player's words or it shows up
        /// as an empty tab.</summary>
        private static void Words()
        {
            var translations = new Dictionary<string, string>();
            foreach (var language in MidgardPlus.Lodge.Words.Languages)
            {
                // Copied to a local because AddTranslation takes the language by ref, and a
                // foreach variable cannot be passed by ref.
                var lang = language;
                if (!MidgardPlus.Lodge.Words.Has(lang, "lodge_spell_panel_group")) continue;
                // One dictionary is reused for every language and cleared each time, so each call
                // carries only that language's entry.
                translations.Clear();
                translations["jotunn_cat_spellcraft"] = MidgardPlus.Lodge.Words.In(lang, "lodge_spell_panel_group");
                Jotunn.Managers.LocalizationManager.Instance.GetLocalization().AddTranslation(ref lang, translations);
            }
        }

        /// <summary>How high up the table's top is, in the clone's own space, read off
        /// the meshes. Falls back to 0.9 when nothing sensible is found.</summary>
        private static float Top(GameObject prefab)
        {
            // Starts at 0, so parts lying wholly below the prefab's origin cannot pull the result
            // down.
            float top = 0f;
            foreach (var filter in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                // Meshes without a Renderer on the same object are not drawn, so they are skipped.
                if (filter.sharedMesh == null || filter.GetComponent<Renderer>() == null) continue;
                var bounds = filter.sharedMesh.bounds;
                // The three low bits pick min or max on each axis. For example, i = 5 (binary 101)
                // gives max x, min y and max z, so all eight box corners are visited.
                for (int i = 0; i < 8; i++)
                {
                    var corner = new Vector3(
                        (i & 1) == 0 ? bounds.min.x : bounds.max.x,
                        (i & 2) == 0 ? bounds.min.y : bounds.max.y,
                        (i & 4) == 0 ? bounds.min.z : bounds.max.z);
                    // Brings each corner into the prefab root's space, so child offsets, rotations
                    // and scales count. A mesh with max y 0.4 on a child at y 0.1 with scale 2
                    // yields 0.9.
                    var y = prefab.transform.InverseTransformPoint(filter.transform.TransformPoint(corner)).y;
                    top = Mathf.Max(top, y);
                }
            }
            // Anything at 0.2 or below is treated as not found and replaced by 0.9.
            return top > 0.2f ? top : 0.9f;
        }

        /// <summary>A copy of another piece's look, set onto the clone. Where the source
        /// has a LODGroup with several levels, only the first level's meshes are copied,
        /// so the look is not drawn once per level.</summary>
        private static void Dress(GameObject prefab, string from, Vector3 at, Quaternion turn, float scale)
        {
            var source = PrefabManager.Instance.GetPrefab(from);
            // A missing source prefab adds nothing, so the stall just goes without that chest.
            if (source == null) return;
            var look = new GameObject("Look_" + from);
            look.transform.SetParent(prefab.transform, false);
            look.transform.localPosition = at;
            look.transform.localRotation = turn;
            look.transform.localScale = Vector3.one * scale;
            // Passing false leaves out inactive renderers, so only the parts the chest actually
            // shows are copied.
            foreach (var shown in source.GetComponentsInChildren<MeshRenderer>(false))
            {
                var body = shown.GetComponent<MeshFilter>();
                if (body == null || body.sharedMesh == null) continue;
                // Only renderers in level 0 of a multi-level LODGroup are kept. A group with a
                // single level keeps all its renderers.
                if (shown.GetComponentInParent<LODGroup>() != null
                    && shown.GetComponentInParent<LODGroup>().GetLODs().Length > 1 && !Lod0(shown))
                    continue;
                var piece = new GameObject(shown.name);
                piece.transform.SetParent(look.transform, false);
                // Position and rotation are taken relative to the source root, so the copy keeps
                // the chest's layout inside the scaled Look object.
                piece.transform.localPosition = source.transform.InverseTransformPoint(shown.transform.position);
                piece.transform.localRotation = Quaternion.Inverse(source.transform.rotation) * shown.transform.rotation;
                piece.transform.localScale = shown.transform.lossyScale;
                piece.AddComponent<MeshFilter>().sharedMesh = body.sharedMesh;
                piece.AddComponent<MeshRenderer>().sharedMaterials = shown.sharedMaterials;
            }
        }

        /// <summary>
        /// True when the renderer is listed in the first level of its parent LODGroup.
        /// </summary>
        private static bool Lod0(Renderer shown)
        {
            return Array.IndexOf(shown.GetComponentInParent<LODGroup>().GetLODs()[0].renderers, shown) >= 0;
        }

        /// <summary>Shows or hides it in the build menu by the switch.</summary>
        internal static void Apply()
        {
            // _shown starts at -1, so the first call always writes m_enabled. Later calls return
            // early unless On has changed.
            var on = Spellcraft.On ? 1 : 0;
            if (on == _shown) return;
            _shown = on;
            foreach (var piece in Pieces)
                if (piece != null) piece.m_enabled = on == 1;
        }

        /// <summary>
        /// dt is not used; calling this every step only costs a comparison while the switch stays
        /// the same.
        /// </summary>
        internal static void Step(float dt) { Apply(); }

        private static readonly List<global::Piece> Pieces = new List<global::Piece>();
        private static int _shown = -1;
    }

    /// <summary>What the stall answers with: Use opens the stall's offer.</summary>
    internal sealed class SpellStallPost : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Shows the Use prompt only while Spellcraft is on; otherwise it shows the off notice.
        /// </summary>
        public string GetHoverText()
        {
            var text = SpellStall.Name;
            if (Spellcraft.On)
                text += "\n[<color=yellow><b>$KEY_Use</b></color>] " + TextApi.T("lodge_spell_stall_use");
            else text += "\n" + TextApi.T("lodge_spell_stall_off");
            // Localize resolves $KEY_Use to the bound key. Without a Localization instance the raw
            // text is returned.
            return Localization.instance == null ? text : Localization.instance.Localize(text);
        }

        public string GetHoverName() { return SpellStall.Name; }
        public float GetHoverOffset() { return 0f; }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held presses are ignored, and only the local player can use the stall.
            if (hold || user == null || user != Player.m_localPlayer) return false;
            // While off, the player sees a center message and the use is reported as not handled.
            if (!Spellcraft.On) { user.Message(MessageHud.MessageType.Center, TextApi.T("lodge_spell_stall_off"), 0, null); return false; }
            TalkMenu.Stall(transform);
            return true;
        }

        /// <summary>
        /// Items cannot be used on the stall.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }
}
