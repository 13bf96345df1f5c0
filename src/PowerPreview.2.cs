/*
 * Builds and refreshes two preview panes on the powers page: one resolves the draft power at the
 * player's own level, the other at level 100 with top mastery. Build lays out both panes through
 * PanelKit and raises one PreviewStage per pane, whose picture texture feeds the pane's RawImage.
 * Show builds a signature from the draft and returns early when it matches the last one; otherwise
 * it fills both panes' captions, glyphs and stages and picks the hint text. Panes, hint and last
 * signature are static fields, so Build must run before Show does anything, and Close destroys
 * both stages and clears the signature.
 */
using System.Collections.Generic;
using System.Globalization;
using MidgardPlus.Api;
using UnityEngine;
using UnityEngine.UI;

namespace MidgardPlus.Lodge
{
    // Two live casts on the page of powers: the power at the player's own
    // level and at level 100. Both panes are filled from the same preview
    // rules, and a pane is redrawn only when the draft's signature changes.

    // The page hands the preview where the two panes go, in its own
    // panel's coordinates.
    internal static class PowerPreview
    {
        internal const float Column = 406f;
        const float PaneWidth = 396f;
        const float PaneHeight = 344f;

        // Gap between the two stacked panes.
        const float Gap = 8f;

        /// <summary>
        /// One pane's parts: its stage, the RawImage showing the stage, four corner glyphs and
        /// three caption lines. Pane creates them and Fill rewrites them.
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

        // Two panes, the way the cast is shown: the power where it starts,
        // and the same power when it comes in full.
        internal static void Build(RectTransform panel, float x, float y)
        {
            // Closing first destroys the stages of any earlier build before new ones are raised.
            Close();
            Player me = Player.m_localPlayer;
            // On this path the pane fields stay null, so Show returns at its first check.
            if (panel == null || me == null)
            {
                return;
            }
            Vector3 near = me.transform.position;
            _start = Pane(panel, x, y, TextApi.T("lodge_preview_start"), near, false);
            // The second pane sits below the first: its top is at y + 344 + 8.
            _full = Pane(panel, x, y + PaneHeight + Gap, TextApi.T("lodge_preview_full"), near, true);
            _hint = PanelKit.Label(panel, TextApi.T("lodge_preview_hint"), 14, PanelKit.Muted, TextAnchor.UpperLeft, false);
            _hint.verticalOverflow = VerticalWrapMode.Truncate;
            // The hint goes under both panes: its top is at y + 2 × 344 + 8 + 4 = y + 700, negated
            // because offsets run down from a top-left anchor.
            PanelKit.Anchor(_hint.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(x + 4f, -(y + 2f * PaneHeight + Gap + 4f)), new Vector2(388f, 34f));
            _signature = "";
        }

        // One glyph, hidden until the spec says which one it is.
        private static Image Icon(Transform parent, Vector2 corner, Vector2 at, float size)
        {
            RectTransform rt = PanelKit.NewRect("Icon", parent);
            PanelKit.Anchor(rt, corner, corner, corner, at, new Vector2(size, size));
            Image image = rt.gameObject.AddComponent<Image>();
            image.raycastTarget = false;
            image.preserveAspect = true;
            // Stays hidden until Badge finds a sprite for it.
            image.enabled = false;
            return image;
        }

        // One caption line: the rank and tier, the reach and damage, the
        // price.
        private static Text Line(Transform parent, float y, Color color)
        {
            Text text = PanelKit.Label(parent, "", 15, color, TextAnchor.MiddleLeft, false);
            // Long captions run past the pane instead of wrapping, and vertical truncation keeps
            // each caption to its 17-pixel line.
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            // Stretched across the pane less 16 pixels, with y measured downward from the pane's
            // top.
            PanelKit.Anchor(text.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -y), new Vector2(-16f, 17f));
            return text;
        }

        private static Frame Pane(RectTransform panel, float x, float y, string title, Vector3 near, bool second)
        {
            Frame frame = new Frame();
            RectTransform pane = PanelKit.Box(panel, x, y, PaneWidth, PaneHeight);
            // A round panel standing behind the stage.
            PanelKit.Fill(pane.gameObject, PanelKit.Round, PanelKit.PanelColor).raycastTarget = false;
            Text label = PanelKit.Label(pane, title, 18, PanelKit.Gold, TextAnchor.MiddleLeft, true);
            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            PanelKit.Anchor(label.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -3f), new Vector2(-20f, 24f));
            // The 256-pixel well starts at 29, under the 24-pixel title, and ends at 285, just
            // above the first caption at 288.
            RectTransform well = PanelKit.Box(pane, 6f, 29f, 384f, 256f);
            Image shade = well.gameObject.AddComponent<Image>();
            shade.color = PanelKit.Deep;
            shade.raycastTarget = false;
            RectTransform stageBox = PanelKit.NewRect("Picture", well);
            PanelKit.Stretch(stageBox, 0f, 0f, 0f, 0f);
            frame.Picture = stageBox.gameObject.AddComponent<RawImage>();
            frame.Picture.raycastTarget = false;
            // The picture stays off until Fill confirms that the stage is live.
            frame.Picture.enabled = false;
            // Corner glyphs: which shape, which element, which trigger,
            // which tier.
            frame.Shape = Icon(well, new Vector2(0f, 1f), new Vector2(6f, -6f), 44f);
            frame.Element = Icon(well, new Vector2(0f, 1f), new Vector2(54f, -6f), 28f);
            frame.Trigger = Icon(well, new Vector2(0f, 1f), new Vector2(86f, -6f), 28f);
            frame.Tier = Icon(well, new Vector2(1f, 1f), new Vector2(-6f, -6f), 36f);
            frame.Rank = Line(pane, 288f, PanelKit.Gold);
            frame.Reach = Line(pane, 305f, PanelKit.TextColor);
            frame.Price = Line(pane, 322f, PanelKit.Muted);
            // Raise gets the player's position and whether this is the lower pane.
            frame.Stage = PreviewStage.Raise(near, second);
            // Fill the RawImage now: its target is owned by the stage.
            if (frame.Stage != null && frame.Stage.Picture != null)
            {
                frame.Picture.texture = frame.Stage.Picture;
            }
            return frame;
        }

        internal static void Show(PowerDef draft, Player player, Affinity own, int slot)
        {
            if (_start == null || _full == null || draft == null || player == null)
            {
                return;
            }
            // The player's level and the effects level feed both the signature and Make.
            int level = LodgeNet.Level(player);
            LodgeState state = Lodge.State(player);
            int effects = MeginFx.Level;

            // Mastery shows only once it is earned.
            bool masterStart = Validation.Bonus(state, slot, level) > 0;
            // The bonus is checked at level 100 for the full pane; only masterFull goes into the
            // signature.
            bool masterFull = Validation.Bonus(state, slot, 100) > 0;
            // The slot is appended so that switching slots redraws even when the draft is
            // unchanged.
            string signature = PreviewRules.Signature(draft, own, level, masterFull, effects) + "|" + slot;
            if (signature == _signature)
            {
                return;
            }
            _signature = signature;

            ShapeInfo shape = Catalog.Shape(draft.shape);
            // The panes read a JSON round trip of the draft, with null mods, oaths and element
            // filled in so that Resolve, Signature and Badge see values.
            PowerDef def = Wire.FromJson<PowerDef>(Wire.ToJson(draft));
            def.mods = def.mods ?? new List<PartRank>();
            def.oaths = def.oaths ?? new List<string>();
            def.element = def.element ?? "megin";
            // Both calls pass the player's level; Make uses 100 for the full pane instead.
            Fill(_start, PreviewRules.Make(def, own, level, false, masterStart, effects), def, shape, own);
            Fill(_full, PreviewRules.Make(def, own, level, true, masterFull, effects), def, shape, own);

            // Broken only when neither stage is usable. The hint then shows the off text;
            // otherwise a shape whose stage is the bare sign gets the sign text, and every other
            // case gets the plain hint.
            bool broken = (_start.Stage == null || _start.Stage.Broken)
                && (_full.Stage == null || _full.Stage.Broken);
            if (_hint != null)
            {
                _hint.text = TextApi.T(broken ? "lodge_preview_off"
                    : shape != null && !PreviewRules.Live(PreviewRules.StageOf(shape)) ? "lodge_preview_sign"
                    : "lodge_preview_hint");
            }
        }

        // One corner glyph. A bundle without the piece leaves the picture
        // off, which is the fallback indicator.
        private static void Badge(Image image, string name)
        {
            if (image == null)
            {
                return;
            }
            // With no bundle loaded, the sprite is null and the glyph is hidden.
            Sprite sprite = LodgeArt.HasBundle ? LodgeArt.Asset<Sprite>(name) : null;
            image.sprite = sprite;
            image.enabled = sprite != null;
        }

        private static string Number(float value)
        {
            // Values within 0.05 of a whole number print with no decimals, and others with one:
            // 12.03 gives "12", 12.46 gives "12.5", 12.96 gives "13". Invariant culture keeps the
            // dot as the decimal separator.
            return value.ToString(Mathf.Abs(value - Mathf.Round(value)) < 0.05f ? "0" : "0.#", CultureInfo.InvariantCulture);
        }

        private static void Fill(Frame frame, PreviewPane pane, PowerDef def, ShapeInfo shape, Affinity own)
        {
            if (frame == null)
            {
                return;
            }
            Built built = pane.Built;
            // Reads as the tier name, then "Megin" and the pane level, then the mastery rank when
            // it is above zero.
            string rank = TextApi.T(Tiers.Key(pane.Tier)) + ", Megin " + pane.Level.ToString(CultureInfo.InvariantCulture);
            if (pane.Mastery > 0)
            {
                rank += ", " + TextApi.T("lodge_mastery_rank_" + pane.Mastery);
            }
            frame.Rank.text = rank;

            List<string> reach = new List<string>();
            // Range and radius are listed only when positive; damage is always listed, or replaced
            // by the no-damage text.
            if (built.Range > 0f)
            {
                reach.Add(TextApi.T("lodge_build_range", Number(built.Range)));
            }

            if (built.Radius > 0f)
            {
                reach.Add(TextApi.T("lodge_build_radius", Number(built.Radius)));
            }

            if (built.Damage > 0f)
            {
                // Hits is the count times two when Twin is set, so a count of 3 with Twin shows 6
                // hits.
                reach.Add(pane.Hits > 1 ? TextApi.T("lodge_preview_damage_many", Number(built.Damage), pane.Hits) : TextApi.T("lodge_preview_damage", Number(built.Damage)));
            }
            else
            {
                reach.Add(TextApi.T("lodge_preview_no_damage"));
            }
            frame.Reach.text = string.Join("   ", reach.ToArray());
            // The price line joins cost and cooldown with the number of styling layers.
            frame.Price.text = TextApi.T("lodge_build_stats", Number(built.MeginCost), Number(built.Cooldown)) + "   " + TextApi.T("lodge_preview_layers", pane.Layers);

            Badge(frame.Shape, "MPL_Icon_Shape_" + (shape?.id ?? ""));
            Badge(frame.Element, "MPL_Icon_Element_" + def.element);
            // An empty trigger shows the key glyph.
            Badge(frame.Trigger, "MPL_Icon_Trigger_" + (string.IsNullOrEmpty(def.trigger) ? "key" : def.trigger));
            Badge(frame.Tier, "MPL_Icon_Tier_" + pane.Tier.ToString(CultureInfo.InvariantCulture));

            // The stage is driven only when it exists, is not broken and the shape is known;
            // Broken is read again because Set can break it.
            bool live = frame.Stage != null && !frame.Stage.Broken && shape != null;
            if (live)
            {
                frame.Stage.Set(pane, def, shape, own);
                live = !frame.Stage.Broken;
            }

            // The picture shows only for a live stage that has a texture.
            frame.Picture.enabled = live && frame.Stage.Picture != null;
        }

        internal static void Close()
        {
            // Only the stage objects are destroyed here; the UI built under the panel is left in
            // place.
            Drop(ref _start);
            Drop(ref _full);
            _hint = null;
            // A cleared signature makes the next Show redraw.
            _signature = "";
        }

        private static void Drop(ref Frame frame)
        {
            if (frame != null && frame.Stage != null)
            {
                Object.Destroy(frame.Stage.gameObject);
            }
            frame = null;
        }

        /// <summary>
        /// The last signature drawn. Show always appends the slot, so a drawn signature is never
        /// empty.
        /// </summary>
        private static string _signature = "";
    }
}
