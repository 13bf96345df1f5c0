/*
 * Draws the builder's two-pane preview of a draft power: one pane at the player's current Megin
 * level and one at full Megin with top mastery. Build lays out both panes and raises a
 * PreviewStage for each. Show resolves both panes through PreviewRules.Make and hands each to
 * Fill, which writes the text lines, sets the badges and drives the stage picture. The frames, the
 * hint and the last painted signature are static fields shared by these methods, so Show does
 * nothing until Build has run. Close destroys the stages and empties that state.
 */
using System;
using System.Collections.Generic;
using MidgardPlus.Api;
using UnityEngine;
using UnityEngine.UI;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// Two live pictures above the buttons: what a power does as it is first learned, and
    /// at full Megin. Every number in them is <see cref="PreviewRules.Make"/> turned into text.
    /// </summary>
    internal static class PowerPreview
    {
        internal const float Column = 406f;

        /// <summary>
        /// Pane size in panel units; the full pane sits PaneHeight + Gap below the start pane, so
        /// the two stacked panes take 2 × 344 + 8 = 696 units.
        /// </summary>
        private const float PaneWidth = 396f;
        private const float PaneHeight = 344f;
        private const float Gap = 8f;

        /// <summary>
        /// Everything one pane needs to repaint: its stage, the world picture, four badge icons and
        /// three text lines.
        /// </summary>
        private sealed class Frame
        {
            internal PreviewStage Stage;
            internal RawImage Picture;
            internal Image Shape;
            internal Image Element;
            internal Image Trigger;
            internal Image Tier;
            internal Text Rank;
            internal Text Reach;
            internal Text Price;
        }

        private static Frame _start;
        private static Frame _full;
        private static Text _hint;
        /// <summary>
        /// Signature of the last painted request; while it is empty the next Show always repaints.
        /// </summary>
        private static string _signature = "";

        /// <summary>Two panes under the description column, with a hint below them.</summary>
        internal static void Build(RectTransform panel, float x, float y)
        {
            // Tears down any earlier stages first, so a rebuild never leaves two sets alive.
            Close();
            Player player = Player.m_localPlayer;
            if (panel == null || player == null)
            {
                return;
            }

            // Both stages are raised near the local player's position; the second flag tells the
            // full pane's stage apart from the start pane's.
            Vector3 near = player.transform.position;
            _start = Pane(panel, x, y, TextApi.T("lodge_preview_start"), near, false);
            _full = Pane(panel, x, y + PaneHeight + Gap, TextApi.T("lodge_preview_full"), near, true);

            // A hint under the two panes.
            _hint = PanelKit.Label(panel, TextApi.T("lodge_preview_hint"), 14, PanelKit.Muted, TextAnchor.UpperLeft, false);
            _hint.verticalOverflow = VerticalWrapMode.Truncate;
            // Placed just under both panes: y + 2 × 344 + 8 + 4, with 4 units of margin on the
            // left.
            PanelKit.Anchor(_hint.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(x + 4f, -(y + 2f * PaneHeight + Gap + 4f)), new Vector2(388f, 34f));
            // Cleared so the first Show after a rebuild paints the new panes even when the request
            // is unchanged.
            _signature = "";
        }

        private static Image Icon(Transform parent, Vector2 corner, Vector2 at, float size)
        {
            RectTransform rect = PanelKit.NewRect("Icon", parent);
            PanelKit.Anchor(rect, corner, corner, corner, at, new Vector2(size, size));
            Image img = rect.gameObject.AddComponent<Image>();
            img.raycastTarget = false;
            img.preserveAspect = true;
            // Starts hidden; Badge shows it only once a sprite is found.
            img.enabled = false;
            return img;
        }

        private static Text Line(Transform parent, float y, Color color)
        {
            Text text = PanelKit.Label(parent, "", 15, color, TextAnchor.MiddleLeft, false);
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            // Stretches across the pane with 8 units trimmed on each side and a height of 17; y
            // counts down from the pane's top.
            PanelKit.Anchor(text.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, -y), new Vector2(-16f, 17f));
            return text;
        }

        private static Frame Pane(RectTransform panel, float x, float y, string title, Vector3 near, bool second)
        {
            var f = new Frame();
            RectTransform root = PanelKit.Box(panel, x, y, PaneWidth, PaneHeight);
            PanelKit.Fill(root.gameObject, PanelKit.Round, PanelKit.PanelColor).raycastTarget = false;

            Text head = PanelKit.Label(root, title, 18, PanelKit.Gold, TextAnchor.MiddleLeft, true);
            head.horizontalOverflow = HorizontalWrapMode.Overflow;
            PanelKit.Anchor(head.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, -3f), new Vector2(-20f, 24f));

            // World picture with its four corner marks over it.
            RectTransform frame = PanelKit.Box(root, 6f, 29f, 384f, 256f);
            // Dark backing, visible while the world picture stays hidden.
            Image bg = frame.gameObject.AddComponent<Image>();
            bg.color = PanelKit.Deep;
            bg.raycastTarget = false;
            RectTransform world = PanelKit.NewRect("Picture", frame);
            PanelKit.Stretch(world, 0f, 0f, 0f, 0f);
            f.Picture = world.gameObject.AddComponent<RawImage>();
            f.Picture.raycastTarget = false;
            f.Picture.enabled = false;

            // Shape, element and trigger badges run left to right along the top-left corner; the
            // tier badge sits in the top-right corner.
            f.Shape = Icon(frame, new Vector2(0f, 1f), new Vector2(6f, -6f), 44f);
            f.Element = Icon(frame, new Vector2(0f, 1f), new Vector2(54f, -6f), 28f);
            f.Trigger = Icon(frame, new Vector2(0f, 1f), new Vector2(86f, -6f), 28f);
            f.Tier = Icon(frame, new Vector2(1f, 1f), new Vector2(-6f, -6f), 36f);

            f.Rank = Line(root, 288f, PanelKit.Gold);
            f.Reach = Line(root, 305f, PanelKit.TextColor);
            f.Price = Line(root, 322f, PanelKit.Muted);

            // The picture is hooked up only when the stage exists and offers a texture; otherwise
            // the RawImage keeps no texture and stays off.
            f.Stage = PreviewStage.Raise(near, second);
            if (f.Stage != null && f.Stage.Picture != null)
            {
                f.Picture.texture = f.Stage.Picture;
            }
            return f;
        }

        /// <summary>Puts a finished preview behind these panes, repainting only when it has to.</summary>
        internal static void Show(PowerDef draft, Player player, Affinity own, int slot)
        {
            if (_start == null || _full == null || draft == null || player == null)
            {
                return;
            }

            int level = LodgeNet.Level(player);
            LodgeState state = Lodge.State(player);
            int effects = MeginFx.Level;
            // A mastery bonus is checked at the player's level for the start pane and at FullLevel
            // for the full pane, for the same slot.
            bool startMaster = Validation.Bonus(state, slot, level) > 0;
            bool fullMaster = Validation.Bonus(state, slot, PreviewRules.FullLevel) > 0;

            // The slot is appended, so an unchanged request in another slot still repaints; a
            // matching signature returns before any work.
            string signature = PreviewRules.Signature(draft, own, level, fullMaster, effects) + "|" + slot;
            if (signature == _signature)
            {
                return;
            }
            _signature = signature;

            ShapeInfo shape = Catalog.Shape(draft.shape);

            var preview = Wire.FromJson<PowerDef>(Wire.ToJson(draft));
            // Null mods, oaths and element get defaults here, so Make, Fill and the stages read
            // values that are never null; element falls back to "megin".
            preview.mods = preview.mods ?? new List<PartRank>();
            preview.oaths = preview.oaths ?? new List<string>();
            preview.element = preview.element ?? "megin";
            Fill(_start, PreviewRules.Make(preview, own, level, false, startMaster, effects), preview, shape, own);
            Fill(_full, PreviewRules.Make(preview, own, level, true, fullMaster, effects), preview, shape, own);

            // Counts as broken only when neither pane has a working stage; if one still draws, the
            // ordinary hints are kept.
            bool broken = (_start.Stage == null || _start.Stage.Broken) && (_full.Stage == null || _full.Stage.Broken);
            if (_hint != null)
            {
                // Hint choice: no working stage gives the "off" text; a known shape whose stage is
                // Sign has no spatial picture and gives the "sign" text; anything else gives the
                // usual hint.
                _hint.text = TextApi.T(broken ? "lodge_preview_off"
                    : (shape != null && !PreviewRules.Live(PreviewRules.StageOf(shape))) ? "lodge_preview_sign" : "lodge_preview_hint");
            }
        }

        private static void Badge(Image image, string name)
        {
            if (image == null)
            {
                return;
            }
            // Without the art bundle there is no sprite, and the icon is hidden rather than drawn
            // blank.
            var sprite = LodgeArt.HasBundle ? LodgeArt.Asset<Sprite>(name) : null;
            image.sprite = sprite;
            image.enabled = sprite != null;
        }

        private static string Number(float value)
        {
            // Values within 0.05 of a whole number drop the decimal, and others keep one decimal:
            // 12.03 gives "12", 7.4 gives "7.4". The invariant culture always gives a point as the
            // decimal mark.
            return value.ToString(Mathf.Abs(value - Mathf.Round(value)) < 0.05f ? "0" : "0.#",
                System.Globalization.CultureInfo.InvariantCulture);
        }

        private static void Fill(Frame frame, PreviewPane pane, PowerDef def, ShapeInfo shape, Affinity own)
        {
            if (frame == null)
            {
                return;
            }
            Built b = pane.Built;

            // For example "<tier name>, Megin 100", with the mastery rank appended only when the
            // pane's mastery is above 0.
            string rank = Glossary.Named(Tiers.Key(pane.Tier)) + ", Megin " + pane.Level.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (pane.Mastery > 0)
            {
                rank += ", " + TextApi.T("lodge_mastery_rank_" + pane.Mastery);
            }
            frame.Rank.text = rank;

            var reach = new List<string>();
            // Range and radius are listed only when positive, so powers without them show only the
            // damage part.
            if (b.Range > 0f)
            {
                reach.Add(TextApi.T("lodge_build_range", Number(b.Range)));
            }
            if (b.Radius > 0f)
            {
                reach.Add(TextApi.T("lodge_build_radius", Number(b.Radius)));
            }
            if (b.Damage > 0f)
            {
                // More than one strike, from count × twin, switches to the wording that also shows
                // the hit count.
                reach.Add(pane.Hits > 1
                    ? TextApi.T("lodge_preview_damage_many", Number(b.Damage), pane.Hits)
                    : TextApi.T("lodge_preview_damage", Number(b.Damage)));
            }
            else
            {
                reach.Add(TextApi.T("lodge_preview_no_damage"));
            }
            frame.Reach.text = string.Join("   ", reach.ToArray());
            frame.Price.text = TextApi.T("lodge_build_stats", Number(b.MeginCost), Number(b.Cooldown))
                + "   " + TextApi.T("lodge_preview_layers", pane.Layers);

            Badge(frame.Shape, "MPL_Icon_Shape_" + (shape != null ? shape.id : ""));
            Badge(frame.Element, "MPL_Icon_Element_" + def.element);
            // A power with no trigger shows the "key" trigger badge.
            Badge(frame.Trigger, "MPL_Icon_Trigger_" + (string.IsNullOrEmpty(def.trigger) ? "key" : def.trigger));
            Badge(frame.Tier, "MPL_Icon_Tier_" + pane.Tier.ToString(System.Globalization.CultureInfo.InvariantCulture));

            // Sent to the stage only when the stage works and the shape is known; Set can break
            // the stage, so Broken is checked again afterwards.
            bool live = frame.Stage != null && !frame.Stage.Broken && shape != null;
            if (live)
            {
                frame.Stage.Set(pane, def, shape, own);
                live = !frame.Stage.Broken;
            }
            frame.Picture.enabled = live && frame.Stage.Picture != null;
        }

        internal static void Close()
        {
            // Only the stage objects are destroyed here; the frames, the hint and the signature
            // are just released.
            Drop(ref _start);
            Drop(ref _full);
            _hint = null;
            _signature = "";
        }

        private static void Drop(ref Frame frame)
        {
            if (frame != null && frame.Stage != null)
            {
                UnityEngine.Object.Destroy(frame.Stage.gameObject);
            }
            frame = null;
        }
    }
}
