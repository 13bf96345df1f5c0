/*
 * Holds the hall window's look: fonts, a colour palette, sprites and builders for the window's
 * widgets. Fonts and the orange accent come from Jotunn's GUIManager when it is available and fall
 * back to PanelKit or local colours otherwise. Sprites are resolved lazily, either from images in
 * the live inventory GUI or by name through the GUI manager. Each resolved sprite is cached in
 * Found and logged in Report until Reset clears both. The builders wrap PanelKit's rects, labels,
 * inputs and scroll views and restyle them. Buttons carry a Shade component that recolours their
 * caption when Usable or Lit changes them.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// Styling for the hall window: the game's fonts, sprites and colours, and builders for the
    /// panels, labels, buttons, fields and scroll views that use them.
    /// </summary>
    internal static class HallKit
    {
        // ----- fonts -----
        internal static Font Head
        {
            get
            {
                // Falls back to PanelKit's heading font when the manager or its font is missing.
                // The explicit != test uses Unity's object comparison rather than ??, so a
                // destroyed font also falls back.
                Font font = GUIManager.Instance?.NorseBold;
                return font != null ? font : PanelKit.HeadFont;
            }
        }

        internal static Font Body
        {
            get
            {
                // Same fallback rule as Head, using PanelKit's body font.
                Font font = GUIManager.Instance?.AveriaSerifBold;
                return font != null ? font : PanelKit.BodyFont;
            }
        }

        /// <summary>
        /// Bronze and BronzeDim share RGB and differ only in alpha (1 against 0.45). Inset and Veil
        /// are translucent darks meant to sit over other art.
        /// </summary>
        internal static readonly Color Bronze = new Color(0.80f, 0.55f, 0.27f, 1f);
        internal static readonly Color BronzeLit = new Color(0.98f, 0.76f, 0.42f, 1f);
        internal static readonly Color BronzeDim = new Color(0.80f, 0.55f, 0.27f, 0.45f);
        internal static readonly Color Bone = new Color(0.93f, 0.89f, 0.80f, 1f);
        internal static readonly Color BoneDim = new Color(0.72f, 0.67f, 0.58f, 1f);
        internal static readonly Color Ink = new Color(0.20f, 0.12f, 0.06f, 1f);
        internal static readonly Color InkSoft = new Color(0.36f, 0.25f, 0.14f, 1f);
        internal static readonly Color Parchment = new Color(0.93f, 0.84f, 0.66f, 1f);
        internal static readonly Color Inset = new Color(0.09f, 0.06f, 0.04f, 0.82f);
        internal static readonly Color Blood = new Color(0.86f, 0.33f, 0.26f, 1f);
        internal static readonly Color Moss = new Color(0.60f, 0.78f, 0.42f, 1f);
        internal static readonly Color Veil = new Color(0.04f, 0.03f, 0.02f, 0.62f);

        /// <summary>
        /// ValheimOrange is a struct, so ?. yields a nullable colour, and ?? supplies BronzeLit
        /// when there is no manager.
        /// </summary>
        internal static Color Orange => GUIManager.Instance?.ValheimOrange ?? BronzeLit;

        // ----- textures -----

        private static readonly Dictionary<string, Sprite> Found = new Dictionary<string, Sprite>(StringComparer.Ordinal);
        /// <summary>
        /// Gets one "role=name" entry per successful resolution, plus "role=none" when Pick falls
        /// back. Found keys GUI-sourced sprites under a "gui_" prefix so they never collide with
        /// Pick's role keys.
        /// </summary>
        private static readonly List<string> Report = new List<string>();

        /// <summary>
        /// A comma-joined summary of what resolved, for example "panel=woodpanel_trophys,
        /// field=none".
        /// </summary>
        internal static string Resolved => string.Join(", ", Report.ToArray());

        /// <summary>Tints for the wood sprites.</summary>
        internal static readonly Color Wood = Color.white;
        /// <summary>
        /// These colours multiply the sprite: Wood leaves the art unchanged, and WoodDark scales
        /// each channel to roughly 0.3–0.42.
        /// </summary>
        internal static readonly Color WoodDark = new Color(0.42f, 0.36f, 0.30f, 1f);

        /// <summary>
        /// Both roles use the same two names in opposite order. Each role caches separately, so if
        /// only one name exists, both roles end up on the same sprite.
        /// </summary>
        internal static Sprite PanelWood => Pick("panel", "woodpanel_trophys", "woodpanel_settings");
        internal static Sprite PlankWood => Pick("plank", "woodpanel_settings", "woodpanel_trophys");

        /// <summary>
        /// Tries the sprite on the inventory's craft button first. If the inventory GUI is not up
        /// yet, the named sprite is used. A GUI miss is not cached, so a later access can still
        /// pick up the live sprite.
        /// </summary>
        internal static Sprite ButtonSprite => FromGui("button", Craft()) ?? Pick("button", "button");
        internal static Sprite ButtonLit => Pick("button_lit", "button_highlight", "button");
        internal static Sprite TabSprite => FromGui("tab", Tab()) ?? Pick("tab", "button_small", "button");
        internal static Sprite FieldSprite => Pick("field", "text_field");
        /// <summary>
        /// Falls back through progressively plainer names, ending at "litpanel".
        /// </summary>
        internal static Sprite SlotSprite => FromGui("slot", SlotImage()) ?? Pick("slot", "item_background_sharp", "item_background", "litpanel");
        internal static Sprite CheckSprite => Pick("check", "checkbox");
        internal static Sprite MarkSprite => Pick("mark", "checkbox_marker");

        /// <summary>
        /// Returns null while the inventory GUI or its craft button does not exist. Callers treat
        /// that as "not available yet".
        /// </summary>
        private static Image Craft()
        {
            var window = InventoryGui.instance;
            return window != null && window.m_craftButton != null ? window.m_craftButton.GetComponent<Image>() : null;
        }

        private static Image Tab()
        {
            var window = InventoryGui.instance;
            return window != null && window.m_tabCraft != null ? window.m_tabCraft.GetComponent<Image>() : null;
        }

        /// <summary>
        /// The background image of an inventory slot, taken from the inventory grid's element prefab.
        /// </summary>
        private static Image SlotImage()
        {
            var window = InventoryGui.instance;
            GameObject element = window != null && window.m_playerGrid != null ? window.m_playerGrid.m_elementPrefab : null;
            if (element == null) return null;

            // Searches inactive children too. The first image in hierarchy order whose sprite name
            // contains "background" (case-insensitive) wins.
            foreach (var image in element.GetComponentsInChildren<Image>(true))
            {
                if (image == null || image.sprite == null) continue;
                if (image.sprite.name.IndexOf("background", StringComparison.OrdinalIgnoreCase) >= 0) return image;
            }

            return null;
        }

        /// <summary>
        /// A cache hit returns at once. A null sprite is returned without being cached, so the
        /// lookup is retried on the next access.
        /// </summary>
        private static Sprite FromGui(string role, Image image)
        {
            if (Found.TryGetValue("gui_" + role, out var cached)) return cached;

            Sprite sprite = null;
            // Any exception while reading the sprite is treated the same as finding none.
            try { sprite = image != null ? image.sprite : null; } catch (Exception) { sprite = null; }

            if (sprite != null)
            {
                Found["gui_" + role] = sprite;
                Report.Add(role + "=" + sprite.name);
            }

            return sprite;
        }

        /// <summary>
        /// Forces every sprite role to re-resolve on its next access. The White sprite is kept.
        /// </summary>
        internal static void Reset()
        {
            Found.Clear();
            Report.Clear();
        }

        /// <summary>
        /// The first of the named sprites the GUI manager knows, or the round sprite if none is
        /// found; the result is cached per role.
        /// </summary>
        private static Sprite Pick(string role, params string[] names)
        {
            // Names are tried in order, and the first non-null sprite is logged and used. For
            // Pick("tab", "button_small", "button") with no "button_small", the log records
            // "tab=button".
            if (Found.TryGetValue(role, out var cached)) return cached;

            Sprite sprite = null;
            foreach (var name in names)
            {
                try { sprite = GUIManager.Instance?.GetSprite(name); }
                catch (Exception) { sprite = null; }
                if (sprite != null) { Report.Add(role + "=" + name); break; }
            }

            // The PanelKit.Round fallback is cached like a real hit, so a missing name is not
            // looked up again until Reset.
            if (sprite == null)
            {
                Report.Add(role + "=none");
                sprite = PanelKit.Round;
            }

            Found[role] = sprite;
            return sprite;
        }

        /// <summary>A plain white sprite for flat-coloured images, created once.</summary>
        internal static Sprite White
        {
            get
            {
                // Built on first use. The Unity null comparison also rebuilds it if the sprite has
                // been destroyed.
                return _white != null ? _white : (_white = MakeWhite());
            }
        }

        private static Sprite _white;

        private static Sprite MakeWhite()
        {
            // A 4×4 all-white RGBA texture without mipmaps; any Image colour applied to it shows
            // through unchanged.
            Texture2D texture = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            Color[] pixels = new Color[16];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = Color.white;
            texture.SetPixels(pixels);
            texture.Apply();
            // HideAndDontSave keeps the texture and sprite out of the hierarchy and out of
            // unused-asset unloading, so the cached _white stays valid.
            texture.hideFlags = HideFlags.HideAndDontSave;

            Sprite sprite = Sprite.Create(texture, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = "MPL_HallWhite";
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }

        /// <summary>
        /// Reuses an existing Image instead of adding a second one, which GameObjects cannot hold.
        /// </summary>
        internal static Image Paint(GameObject item, Sprite sprite, Color color)
        {
            Image image = item.GetComponent<Image>();
            if (image == null) image = item.AddComponent<Image>();

            image.sprite = sprite;
            // Sprites with a nonzero border are 9-sliced, so stretched frames keep their corners.
            // A null or borderless sprite is drawn simple.
            image.type = sprite != null && sprite.border.sqrMagnitude > 0f ? Image.Type.Sliced : Image.Type.Simple;
            image.color = color;
            return image;
        }

        /// <summary>A box at a fixed position and size, painted with a sprite and a colour.</summary>
        internal static RectTransform Panel(Transform parent, string name, float x, float y,
                                            float width, float height, Sprite sprite, Color color)
        {
            RectTransform holder = PanelKit.Box(parent, x, y, width, height);
            holder.name = name;
            Paint(holder.gameObject, sprite, color);
            return holder;
        }

        /// <summary>A dark inset panel on the slot sprite, edged with a dim bronze hairline.</summary>
        internal static RectTransform Sunken(Transform parent, string name, float x, float y,
                                             float width, float height)
        {
            // The inset look comes from the Inset colour multiplied over the slot sprite, plus a
            // 1-unit dim bronze frame.
            RectTransform holder = Panel(parent, name, x, y, width, height, SlotSprite, Inset);
            Trim(holder, BronzeDim, 1f);
            return holder;
        }

        /// <summary>
        /// A frame around an existing rect: four flat edge images of the given thickness.
        /// </summary>
        internal static void Trim(RectTransform rect, Color color, float thick)
        {
            // Each edge is anchored to one side and stretched along it. For example, TrimTop spans
            // the parent's full width (sizeDelta.x 0) and is `thick` units tall.
            Edge(rect, "TrimTop", new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, thick), color);
            Edge(rect, "TrimBottom", new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, thick), color);
            Edge(rect, "TrimLeft", new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(thick, 0f), color);
            Edge(rect, "TrimRight", new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(thick, 0f), color);
        }

        private static void Edge(RectTransform parent, string name, Vector2 min, Vector2 max, Vector2 size, Color color)
        {
            RectTransform rect = PanelKit.NewRect(name, parent);
            rect.anchorMin = min;
            rect.anchorMax = max;
            // The pivot sits on the anchored side, so each edge grows inward from the border. The
            // top edge gets pivot (0.5, 1) and hangs down; the left edge gets pivot (0, 0.5) and
            // extends right.
            rect.pivot = new Vector2(min.x == max.x ? min.x : 0.5f, min.y == max.y ? min.y : 0.5f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = size;

            Image image = rect.gameObject.AddComponent<Image>();
            image.sprite = White;
            image.color = color;
            image.raycastTarget = false;
            // The edges do not block clicks and do not take a slot if the parent runs a layout
            // group.
            rect.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        }

        /// <summary>A label in the hall's fonts with a dark outline.</summary>
        internal static Text Text(Transform parent, string value, int size, Color color, TextAnchor align, bool heading)
        {
            // The font chosen by PanelKit is replaced with the hall fonts, and the size is floored
            // at 11, so a requested 9 becomes 11. Headings get a darker outline (alpha 0.85
            // against 0.6).
            Text text = PanelKit.Label(parent, value, size, color, align, heading);
            text.font = heading ? Head : Body;
            text.fontSize = Mathf.Max(11, size);
            Outline outline = text.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, heading ? 0.85f : 0.6f);
            outline.effectDistance = new Vector2(1f, -1f);
            return text;
        }

        /// <summary>Ink — for text painted on a parchment or a plank.</summary>
        internal static Text InkText(Transform parent, string value, int size, TextAnchor align)
        {
            // No outline, unlike Text, since dark ink sits on light parchment or plank art.
            Text text = PanelKit.Label(parent, value, size, Ink, align, false);
            text.font = Body;
            text.fontSize = Mathf.Max(11, size);
            return text;
        }

        /// <summary>
        /// A flat, non-clickable strip of the given colour and height, sized through
        /// PanelKit.Sized.
        /// </summary>
        internal static Image Rule(Transform parent, Color color, float height)
        {
            RectTransform rect = PanelKit.NewRect("Rule", parent);
            Image image = rect.gameObject.AddComponent<Image>();
            image.sprite = White;
            image.color = color;
            image.raycastTarget = false;
            PanelKit.Sized(rect, -1f, height, 1f);
            return image;
        }

        /// <summary>A small square turned 45° into a diamond.</summary>
        internal static Image Diamond(Transform parent, float size, Color color)
        {
            RectTransform rect = PanelKit.NewRect("Pip", parent);
            rect.sizeDelta = new Vector2(size, size);
            // Rotating the square about its pivot turns it into a diamond whose corner-to-corner
            // span is about 1.41 × size. A size of 8 spans roughly 11.3 units.
            rect.localRotation = Quaternion.Euler(0f, 0f, 45f);
            Image image = rect.gameObject.AddComponent<Image>();
            image.sprite = White;
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// A button on the game's button sprite with a caption that autosizes up to `size`; the
        /// caption's colour follows the button's state through a `Shade`.
        /// </summary>
        internal static Button Button(Transform parent, string value, bool lit, UnityAction action, int size = 15)
        {
            RectTransform holder = PanelKit.NewRect("Button", parent);
            // The frame is painted white so the button's ColorBlock tint (set in Tint) decides its
            // colour.
            Image frame = Paint(holder.gameObject, ButtonSprite, Color.white);

            Text label = Text(holder, value, size, lit ? Orange : Bone, TextAnchor.MiddleCenter, false);
            label.verticalOverflow = VerticalWrapMode.Truncate;
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            // The caption shrinks to fit between 11 and `size`, truncating vertically instead of
            // overflowing the button.
            label.resizeTextForBestFit = true;
            label.resizeTextMinSize = 11;
            label.resizeTextMaxSize = size;
            PanelKit.Stretch(label.rectTransform, 6f, 1f, 6f, 1f);
            // Kept out of layout so only the button rect is measured by a parent layout group.
            label.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;

            Button button = holder.gameObject.AddComponent<Button>();
            button.targetGraphic = frame;
            Tint(button, lit);
            // Unfocus is added before the caller's action, so focus is dropped before the action
            // runs.
            button.onClick.AddListener(PanelKit.Unfocus);
            if (action != null) button.onClick.AddListener(action);

            // The caption colour set above already matches what Shade.Paint gives for an
            // interactable button. Shade only needs the label and state for later repaints.
            Shade shade = holder.gameObject.AddComponent<Shade>();
            shade.Label = label;
            shade.Lit = lit;
            return button;
        }

        /// <summary>Sets a button's transition colours for its lit or plain state.</summary>
        internal static void Tint(Button button, bool lit)
        {
            ColorBlock colors = button.colors;
            // These colours multiply the frame image. Setting selectedColor to the normal colour
            // keeps a clicked button from staying highlighted while it holds selection.
            colors.normalColor = lit ? new Color(1f, 0.86f, 0.62f, 1f) : new Color(0.86f, 0.80f, 0.72f, 1f);
            colors.highlightedColor = new Color(1f, 0.93f, 0.78f, 1f);
            colors.pressedColor = new Color(0.78f, 0.62f, 0.42f, 1f);
            colors.selectedColor = colors.normalColor;
            colors.disabledColor = new Color(0.45f, 0.42f, 0.40f, 0.6f);
            colors.colorMultiplier = 1f;
            colors.fadeDuration = 0.08f;
            button.colors = colors;
        }

        /// <summary>Enables or disables a button and repaints its caption to match.</summary>
        internal static void Usable(Button button, bool usable)
        {
            if (button == null) return;
            // Shade does not watch interactable itself, so the caption is repainted explicitly
            // after the change.
            button.interactable = usable;
            Shade shade = button.GetComponent<Shade>();
            if (shade != null) shade.Paint();
        }

        /// <summary>Switches a button between lit and plain, frame and caption alike.</summary>
        internal static void Lit(Button button, bool lit)
        {
            if (button == null) return;
            // Updates both the frame's transition colours and the Shade's flag before repainting
            // the caption.
            Tint(button, lit);
            Shade shade = button.GetComponent<Shade>();
            if (shade != null) { shade.Lit = lit; shade.Paint(); }
        }

        /// <summary>Changes a button's caption in place.</summary>
        internal static void Say(Button button, string value)
        {
            Shade shade = button != null ? button.GetComponent<Shade>() : null;
            // Does nothing for buttons not built by Button, since they have no Shade. A null value
            // clears the caption.
            if (shade != null && shade.Label != null) shade.Label.text = value ?? "";
        }

        /// <summary>A text field on the game's field sprite, in the hall's fonts and colours.</summary>
        internal static InputField Field(Transform parent, string hint, int limit)
        {
            InputField field = PanelKit.MakeInput(parent, hint, "", limit);
            // Read before Paint. If the field already has an Image, Paint restyles that same
            // component, which then becomes the target graphic below.
            Image frame = field.GetComponent<Image>();
            Paint(field.gameObject, FieldSprite, Color.white);

            Transform ring = field.transform.Find("Ring");
            // Hides PanelKit's "Ring" child when present, leaving the field sprite as the only
            // frame.
            if (ring != null) ring.gameObject.SetActive(false);

            field.textComponent.font = Body;
            field.textComponent.color = Bone;
            // Only a Text placeholder is restyled; any other graphic type is left as built.
            if (field.placeholder is Text placeholder)
            {
                placeholder.font = Body;
                placeholder.color = BoneDim;
            }

            ColorBlock colors = field.colors;
            colors.normalColor = new Color(0.85f, 0.80f, 0.74f, 1f);
            colors.highlightedColor = Color.white;
            colors.pressedColor = Color.white;
            colors.selectedColor = Color.white;
            field.colors = colors;
            field.caretColor = BronzeLit;

            field.targetGraphic = frame;
            return field;
        }

        /// <summary>A scroll view with a clear backdrop and a bronze scrollbar.</summary>
        internal static RectTransform Scroll(Transform parent, out ScrollRect scroller)
        {
            // The backdrop is made fully transparent (alpha 0) rather than removed, so the Image
            // component stays on the scroller.
            RectTransform content = PanelKit.MakeScroll(parent, out scroller);

            Image backdrop = scroller.GetComponent<Image>();
            if (backdrop != null)
            {
                backdrop.sprite = White;
                backdrop.type = Image.Type.Simple;
                backdrop.color = new Color(0f, 0f, 0f, 0f);
            }

            // Only the vertical scrollbar is restyled. The track gets a dark tint, and the
            // ColorBlock drives its bronze state colours.
            Scrollbar bar = scroller.verticalScrollbar;
            if (bar != null)
            {
                Image track = bar.GetComponent<Image>();
                if (track != null) track.color = new Color(0.05f, 0.03f, 0.02f, 0.7f);

                ColorBlock colors = bar.colors;
                colors.normalColor = BronzeDim;
                colors.highlightedColor = Bronze;
                colors.pressedColor = BronzeLit;
                colors.selectedColor = BronzeDim;
                bar.colors = colors;
            }

            return content;
        }

        /// <summary>The colour that marks an affinity.</summary>
        internal static Color AffinityColor(string affinity)
        {
            // Matching is exact and case-sensitive. Null, unknown or differently cased keys fall
            // to BronzeLit.
            switch (affinity ?? "")
            {
                case "styrkr": return new Color(0.86f, 0.38f, 0.27f, 1f);
                case "hamr":   return new Color(0.55f, 0.74f, 0.38f, 1f);
                case "smid":   return new Color(0.93f, 0.66f, 0.30f, 1f);
                case "odr":    return new Color(0.80f, 0.52f, 0.92f, 1f);
                case "stjorn": return new Color(0.44f, 0.66f, 0.92f, 1f);
                case "skot":   return new Color(0.42f, 0.84f, 0.80f, 1f);
                default:       return BronzeLit;
            }
        }

        /// <summary>Colours a percentage score, from full marks down to nothing.</summary>
        internal static Color EfficiencyColor(int percent)
        {
            // Checked from the top down: 100 or more is Moss, 85 is the yellow, 60–79 is
            // BronzeLit, 1–59 is orange-red, and 0 or below is BoneDim.
            if (percent >= 100) return Moss;
            if (percent >= 80)  return new Color(0.86f, 0.84f, 0.46f, 1f);
            if (percent >= 60)  return BronzeLit;
            if (percent > 0)    return new Color(0.92f, 0.52f, 0.32f, 1f);
            return BoneDim;
        }

        /// <summary>Keeps a button's caption coloured by its lit and interactable state.</summary>
        internal sealed class Shade : MonoBehaviour
        {
            /// <summary>
            /// Both fields are set by HallKit.Button. Paint runs only when Usable or Lit calls it,
            /// since the class handles no Unity messages.
            /// </summary>
            public Text Label;
            public bool Lit;

            public void Paint()
            {
                if (Label == null) return;
                Button button = GetComponent<Button>();
                bool usable = button == null || button.interactable;
                // A disabled button shows BoneDim at alpha 0.55. An enabled one shows Orange when
                // lit and Bone otherwise. A missing Button counts as enabled.
                Label.color = !usable
                    ? new Color(HallKit.BoneDim.r, HallKit.BoneDim.g, HallKit.BoneDim.b, 0.55f)
                    : Lit ? HallKit.Orange : HallKit.Bone;
            }
        }
    }
}
