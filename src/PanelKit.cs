/*
 * Builds Unity UI controls in code: rect and layout helpers, labels, gold-themed buttons,
 * single-line text inputs and a vertical scroll list. Fonts and procedurally drawn sprites are
 * created on first access and cached in static fields, so every control shares the same textures.
 * Each button carries a Look component. SetActive and Usable change the button's colour block or
 * interactable state and then call Look.Paint, so the label colour keeps up. Layout relies on
 * Unity's layout groups: Sized adds or reuses a LayoutElement, and overlay children such as rings
 * and button captions set ignoreLayout and keep their own stretched anchors.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace MidgardPlus.Lodge;

internal static partial class PanelKit
{
    // Base font sizes; Px scales them by the player's text size setting.
    internal const int SmallText = 15;
    internal const int BodyText = 17;
    internal const int BigText = 19;
    internal const int HeadText = 22;

    /// <summary>
    /// Background shades step from darkest to lightest through Deep, Top, PanelColor, Card and
    /// CardLit. The Gold variants feed the button and scrollbar colour blocks.
    /// </summary>
    internal static readonly Color Deep = new Color32(18, 10, 24, 255);
    internal static readonly Color Top = new Color32(29, 16, 36, 255);
    internal static readonly Color PanelColor = new Color32(34, 19, 43, 255);
    internal static readonly Color Card = new Color32(42, 24, 52, 255);
    internal static readonly Color CardLit = new Color32(52, 31, 64, 255);
    internal static readonly Color Gold = new Color32(217, 164, 65, 255);
    internal static readonly Color GoldLit = new Color32(234, 190, 99, 255);
    internal static readonly Color GoldPressed = new Color32(184, 136, 50, 255);
    internal static readonly Color TextColor = new Color32(234, 223, 207, 255);
    internal static readonly Color Muted = new Color32(169, 155, 176, 255);
    internal static readonly Color Dark = new Color32(26, 15, 31, 255);
    /// <summary>
    /// Gold at about 35% opacity (90/255), used to tint the white RingSprite outlines on buttons
    /// and inputs.
    /// </summary>
    internal static readonly Color Edge = new Color32(217, 164, 65, 90);
    /// <summary>
    /// Red and Purple, together with Gold, are the three stops of the Hairline gradient.
    /// </summary>
    internal static readonly Color Red = new Color32(184, 50, 58, 255);
    internal static readonly Color Warn = new Color32(232, 96, 96, 255);
    internal static readonly Color Purple = new Color32(122, 63, 160, 255);

    // Averia Serif for body copy and Norsebold for headings, taken from Jotunn's GUIManager or found by name.
    private static Font _bodyFont;
    private static Font _headFont;

    /// <summary>
    /// Uses Jotunn's font when its GUIManager exists, otherwise the first loaded font matching one
    /// of the name fragments. A null result is not cached, so the lookup repeats on the next
    /// access.
    /// </summary>
    internal static Font BodyFont => _bodyFont != null ? _bodyFont : _bodyFont = PickFont(Jotunn.Managers.GUIManager.Instance != null ? Jotunn.Managers.GUIManager.Instance.AveriaSerif : null,
        "AveriaSerifLibre-Regular", "AveriaSerifLibre-Bold", "AveriaSerif");
    internal static Font HeadFont => _headFont != null ? _headFont : _headFont = PickFont(Jotunn.Managers.GUIManager.Instance != null ? Jotunn.Managers.GUIManager.Instance.NorseBold : null,
        "Norsebold", "Norse", "AveriaSerifLibre-Bold");

    /// <summary>
    /// Returns preferred when it is set. Otherwise it searches every loaded Font, then falls back
    /// to any loaded font, and returns null only when none is loaded.
    /// </summary>
    private static Font PickFont(Font preferred, params string[] names)
    {
        if (preferred != null)
        {
            return preferred;
        }
        var all = Resources.FindObjectsOfTypeAll<Font>();
        foreach (var name in names)
        {
            foreach (var font in all)
            {
                // This is a case-insensitive substring match, so "AveriaSerif" also matches
                // "AveriaSerifLibre-Regular". Because names form the outer loop, the order of the
                // fragments sets the priority, not the load order.
                if (font != null && font.name.IndexOf(name, System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return font;
                }
            }
        }
        // No fragment matched; any non-null font is better than null, so labels still render text.
        foreach (var font in all)
        {
            if (font != null)
            {
                return font;
            }
        }
        return null;
    }

    // A round-cornered square, its outline ring, a red-purple-gold gradient hairline, and a vertical fade.
    private static Sprite _round;
    private static Sprite _ring;
    private static Sprite _hairline;
    private static Sprite _glow;

    /// <summary>
    /// Rounded sprites are 32 px with a 7 px corner radius. The ring variant keeps only a 1.5 px
    /// band and clears the interior.
    /// </summary>
    internal static Sprite Round => _round != null ? _round : _round = MakeRounded(32, 7f, 0f);
    internal static Sprite RingSprite => _ring != null ? _ring : _ring = MakeRounded(32, 7f, 1.5f);
    internal static Sprite Hairline => _hairline != null ? _hairline : _hairline = MakeHairline();
    internal static Sprite Glow => _glow != null ? _glow : _glow = MakeGlow();

    /// <summary>
    /// The setting is a percentage clamped to 100..150 and turned into a factor, which is 1 when no
    /// setting is bound. For example, 130 gives 1.3 and 200 clamps to 1.5.
    /// </summary>
    internal static float TextScale => Mathf.Clamp(LodgeSettings.TextSize != null ? LodgeSettings.TextSize.Value : 100, 100, 150) / 100f;

    /// <summary>
    /// Raises the size to at least SmallText, then scales it. For example, Px(17) at 130% is
    /// round(22.1) = 22, and Px(10) at 100% is 15.
    /// </summary>
    internal static int Px(int size) => Mathf.RoundToInt(Mathf.Max(size, SmallText) * TextScale);
    /// <summary>
    /// Unscaled, with a floor of 14. Label uses this, so the text size setting applies only when
    /// the caller passes a size already run through Px.
    /// </summary>
    internal static int Fixed(int size) => Mathf.Max(size, 14);

    // ----- layout ----------------------------------------------------------------------------------

    internal static RectTransform NewRect(string name, Transform parent)
    {
        // Passing RectTransform to the constructor makes a UI rect rather than a plain Transform.
        // Copying the parent's layer keeps layer-based culling and raycast masks consistent with
        // the parent.
        var go = new GameObject(name, typeof(RectTransform));
        go.layer = parent.gameObject.layer;
        // worldPositionStays false keeps the new object's local position and scale instead of
        // compensating for the parent's transform.
        go.transform.SetParent(parent, false);
        return (RectTransform)go.transform;
    }

    /// <summary>
    /// Fills the parent with pixel insets. offsetMax is negated so positive right and top values
    /// move inward; for example, left 8 and right 8 on a 100 px parent leave 84 px.
    /// </summary>
    internal static void Stretch(RectTransform rect, float left = 0f, float top = 0f, float right = 0f, float bottom = 0f)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.offsetMin = new Vector2(left, bottom);
        rect.offsetMax = new Vector2(-right, -top);
    }

    internal static void Anchor(RectTransform rect, Vector2 min, Vector2 max, Vector2 pivot, Vector2 position, Vector2 size)
    {
        rect.anchorMin = min;
        rect.anchorMax = max;
        rect.pivot = pivot;
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
    }

    /// <summary>
    /// A fixed-size rect pinned to the parent's top-left, with y measured downward. Box(p, 10, 20,
    /// 50, 30) sits 10 px right of and 20 px below that corner.
    /// </summary>
    internal static RectTransform Box(Transform parent, float x, float y, float width, float height)
    {
        var rect = NewRect("Box", parent);
        Anchor(rect, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(x, -y), new Vector2(width, height));
        return rect;
    }

    /// <summary>
    /// Sliced mode stretches only the sprite's centre and keeps its border corners, so a 32 px
    /// rounded sprite can cover any size without distorting its curves.
    /// </summary>
    internal static Image Fill(GameObject item, Sprite sprite, Color color)
    {
        var image = item.AddComponent<Image>();
        image.sprite = sprite;
        image.type = Image.Type.Sliced;
        image.color = color;
        return image;
    }

    /// <summary>
    /// The text wraps horizontally and overflows vertically, ignores rich-text tags and does not
    /// take raycasts, so clicks reach the control underneath. Null text becomes empty, and a
    /// heading switches to HeadFont.
    /// </summary>
    internal static Text Label(Transform parent, string text, int size, Color color, TextAnchor align = TextAnchor.UpperLeft, bool heading = false)
    {
        var label = NewRect("Text", parent).gameObject.AddComponent<Text>();
        label.font = heading ? HeadFont : BodyFont;
        label.fontSize = Fixed(size);
        label.color = color;
        label.alignment = align;
        label.horizontalOverflow = HorizontalWrapMode.Wrap;
        label.verticalOverflow = VerticalWrapMode.Overflow;
        label.supportRichText = false;
        label.raycastTarget = false;
        label.text = text ?? "";
        return label;
    }

    /// <summary>
    /// A negative width or height leaves that axis untouched. A given width also becomes the
    /// minimum only when flexible is 0 or less, while a given height is always the minimum.
    /// flexibleWidth is written on every call, so omitting flexible resets an earlier value to 0.
    /// </summary>
    internal static T Sized<T>(T component, float width = -1f, float height = -1f, float flexible = 0f) where T : Component
    {
        var layout = component.GetComponent<LayoutElement>();
        if (layout == null)
        {
            layout = component.gameObject.AddComponent<LayoutElement>();
        }
        if (width >= 0f)
        {
            layout.preferredWidth = width;
            if (flexible <= 0f)
            {
                layout.minWidth = width;
            }
        }
        if (height >= 0f)
        {
            layout.preferredHeight = height;
            layout.minHeight = height;
        }
        layout.flexibleWidth = flexible;
        return component;
    }

    /// <summary>
    /// Children take the full width and their preferred height, stacked from the top with the given
    /// gap.
    /// </summary>
    internal static RectTransform Column(Transform parent, float spacing)
    {
        var column = NewRect("Column", parent);
        var group = column.gameObject.AddComponent<VerticalLayoutGroup>();
        group.spacing = spacing;
        group.childControlWidth = true;
        group.childControlHeight = true;
        group.childForceExpandWidth = true;
        group.childForceExpandHeight = false;
        group.childAlignment = TextAnchor.UpperLeft;
        return column;
    }

    /// <summary>
    /// Children keep their preferred widths, laid left to right 6 px apart, and are stretched to
    /// the row height. The row itself gets a fixed height and flexible width 1.
    /// </summary>
    internal static RectTransform Row(Transform parent, float height)
    {
        var row = NewRect("Row", parent);
        var group = row.gameObject.AddComponent<HorizontalLayoutGroup>();
        group.spacing = 6f;
        group.childControlWidth = true;
        group.childControlHeight = true;
        group.childForceExpandWidth = false;
        group.childForceExpandHeight = true;
        group.childAlignment = TextAnchor.MiddleLeft;
        Sized(row, -1f, height, 1f);
        return row;
    }

    internal static Text Header(Transform parent, string text)
    {
        // Size 21 goes through Fixed unscaled. Bottom alignment in a 28 px slot keeps the heading
        // text at the bottom edge of its slot.
        var heading = Label(parent, text, 21, Gold, TextAnchor.LowerLeft, true);
        Sized(heading, -1f, 28f, 1f);
        return heading;
    }

    // ----- controls --------------------------------------------------------------------------------

    /// <summary>
    /// A rounded button with a gold outline ring; an active button is filled gold, an inactive one card-coloured.
    /// </summary>
    internal static Button MakeButton(Transform parent, string text, bool active, UnityAction action)
    {
        var rect = NewRect("Button", parent);
        // A white base colour lets the Button's colour block alone decide the fill; SetActive sets
        // those colours.
        var background = Fill(rect.gameObject, Round, Color.white);

        var ring = NewRect("Ring", rect);
        Stretch(ring, 0f, 0f, 0f, 0f);
        // The ring covers the whole button, so it must not intercept clicks.
        Fill(ring.gameObject, RingSprite, Edge).raycastTarget = false;
        // ignoreLayout excludes the ring from layout calculations, so it keeps its stretched
        // anchors.
        ring.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;

        var label = Label(rect, text, SmallText, TextColor, TextAnchor.MiddleCenter, false);
        label.verticalOverflow = VerticalWrapMode.Truncate;
        // Best fit shrinks long captions to between 13 and 16 instead of using the fixed size, and
        // Truncate drops lines that still do not fit.
        label.resizeTextForBestFit = true;
        label.resizeTextMinSize = 13;
        label.resizeTextMaxSize = 16;
        Stretch(label.rectTransform, 8f, 0f, 8f, 0f);
        label.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;

        var button = rect.gameObject.AddComponent<Button>();
        button.targetGraphic = background;
        // Storing the label on Look lets SetText and Paint reach it later from the button alone.
        rect.gameObject.AddComponent<Look>().Label = label;
        // Unfocus is added first, so on every click it runs before the caller's action.
        button.onClick.AddListener(Unfocus);
        if (action != null)
        {
            button.onClick.AddListener(action);
        }
        // Look is already attached at this point, so the initial label colour is painted here.
        SetActive(button, active);
        return button;
    }

    /// <summary>
    /// The label colour is not part of Unity's colour transition, so a repaint is needed after
    /// toggling interactable. Null buttons are ignored.
    /// </summary>
    internal static void Usable(Button button, bool usable)
    {
        if (button == null)
        {
            return;
        }
        button.interactable = usable;
        var look = button.GetComponent<Look>();
        if (look != null)
        {
            look.Paint();
        }
    }

    /// <summary>
    /// Changes the caption through Look. Nothing happens for null buttons or buttons without a
    /// Look.
    /// </summary>
    internal static void SetText(Button button, string text)
    {
        var look = button != null ? button.GetComponent<Look>() : null;
        if (look != null && look.Label != null)
        {
            look.Label.text = text ?? "";
        }
    }

    /// <summary>
    /// Active buttons use the gold family and inactive ones the card family. Pressed is gold in
    /// both, and disabled is card at 45% alpha. Look.Active is stored so that later Paint calls,
    /// such as from Usable, keep the dark label on gold.
    /// </summary>
    internal static void SetActive(Button button, bool active)
    {
        if (button == null)
        {
            return;
        }
        var colors = button.colors;
        colors.normalColor = active ? Gold : Card;
        colors.highlightedColor = active ? GoldLit : CardLit;
        colors.pressedColor = GoldPressed;
        colors.selectedColor = active ? Gold : Card;
        colors.disabledColor = new Color(Card.r, Card.g, Card.b, 0.45f);
        colors.colorMultiplier = 1f;
        colors.fadeDuration = 0.08f;
        button.colors = colors;
        var look = button.GetComponent<Look>();
        if (look != null)
        {
            look.Active = active;
            look.Paint();
        }
    }

    /// <summary>Drops the mouse selection after a click, unless a gamepad is in use or a text field is being typed in.</summary>
    internal static void Unfocus()
    {
        var events = EventSystem.current;
        if (events == null || ZInput.IsGamepadActive())
        {
            return;
        }
        var selected = events.currentSelectedGameObject;
        var input = selected != null ? selected.GetComponent<InputField>() : null;
        // A focused InputField keeps the selection so typing is not cut off. Any other selected
        // object, including the clicked button, is deselected so it does not stay in its selected
        // colour.
        if (input == null || !input.isFocused)
        {
            events.SetSelectedGameObject(null);
        }
    }

    internal static InputField MakeInput(Transform parent, string placeholder, string value, int limit)
    {
        var rect = NewRect("Input", parent);
        var background = Fill(rect.gameObject, Round, Color.white);
        // RectMask2D clips the text and caret to the box when a long single line scrolls past its
        // width.
        rect.gameObject.AddComponent<RectMask2D>();

        var ring = NewRect("Ring", rect);
        Stretch(ring, 0f, 0f, 0f, 0f);
        Fill(ring.gameObject, RingSprite, Edge).raycastTarget = false;

        // The placeholder is italic muted text, which InputField shows only while the value is
        // empty.
        var hint = Label(rect, placeholder, 16, Muted, TextAnchor.MiddleLeft, false);
        hint.fontStyle = FontStyle.Italic;
        hint.horizontalOverflow = HorizontalWrapMode.Overflow;
        Stretch(hint.rectTransform, 10f, 2f, 10f, 2f);

        var entry = Label(rect, "", 16, TextColor, TextAnchor.MiddleLeft, false);
        // Overflow instead of wrapping keeps the text on one line that the field scrolls
        // horizontally.
        entry.horizontalOverflow = HorizontalWrapMode.Overflow;
        Stretch(entry.rectTransform, 10f, 2f, 10f, 2f);

        var input = rect.gameObject.AddComponent<InputField>();
        input.textComponent = entry;
        input.placeholder = hint;
        input.targetGraphic = background;
        input.lineType = InputField.LineType.SingleLine;
        input.contentType = InputField.ContentType.Standard;
        // The limit is passed through unchanged; Unity's InputField treats 0 as no limit.
        input.characterLimit = limit;
        input.customCaretColor = true;
        input.caretColor = Gold;
        input.caretWidth = 2;
        input.selectionColor = new Color(Gold.r, Gold.g, Gold.b, 0.35f);

        var colors = input.colors;
        // The background rests at Deep and lightens to CardLit while selected for typing.
        colors.normalColor = Deep;
        colors.highlightedColor = Top;
        colors.pressedColor = Top;
        colors.selectedColor = CardLit;
        colors.disabledColor = new Color(Deep.r, Deep.g, Deep.b, 0.5f);
        colors.colorMultiplier = 1f;
        colors.fadeDuration = 0.08f;
        input.colors = colors;
        // Set last, so the character limit configured above also applies to the initial value.
        input.text = value ?? "";
        return input;
    }

    // ----- scrollers -------------------------------------------------------------------------------

    /// <summary>A vertical scroll list with a gold scrollbar on the right; returns the content to fill.</summary>
    internal static RectTransform MakeScroll(Transform parent, out ScrollRect scroller)
    {
        var rect = NewRect("Scroll", parent);
        Fill(rect.gameObject, Round, PanelColor);
        scroller = rect.gameObject.AddComponent<ScrollRect>();

        var viewport = NewRect("Viewport", rect);
        // The right inset of 16 leaves room for the 8 px wide scrollbar, which spans -12 to -4
        // from the right edge.
        Stretch(viewport, 4f, 4f, 16f, 4f);
        viewport.gameObject.AddComponent<RectMask2D>();

        var content = NewRect("Content", viewport);
        // Content spans the top edge and grows downward from its top pivot. The ContentSizeFitter
        // sets its height to the stacked children's preferred height, which gives the ScrollRect
        // its scroll range.
        content.anchorMin = new Vector2(0f, 1f);
        content.anchorMax = new Vector2(1f, 1f);
        content.pivot = new Vector2(0.5f, 1f);
        content.offsetMin = Vector2.zero;
        content.offsetMax = Vector2.zero;
        var group = content.gameObject.AddComponent<VerticalLayoutGroup>();
        group.spacing = 4f;
        group.padding = new RectOffset(6, 6, 6, 6);
        group.childControlWidth = true;
        group.childControlHeight = true;
        group.childForceExpandWidth = true;
        group.childForceExpandHeight = false;
        content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        var bar = NewRect("Scrollbar", rect);
        bar.anchorMin = new Vector2(1f, 0f);
        bar.anchorMax = new Vector2(1f, 1f);
        bar.pivot = new Vector2(1f, 0.5f);
        bar.offsetMin = new Vector2(-12f, 8f);
        bar.offsetMax = new Vector2(-4f, -8f);
        Fill(bar.gameObject, Round, Deep);

        var area = NewRect("Area", bar);
        Stretch(area, 0f, 0f, 0f, 0f);
        // Scrollbar sizes and moves the handle by setting its anchors inside Area, its parent.
        var handle = NewRect("Handle", area);
        Stretch(handle, 0f, 0f, 0f, 0f);
        var handleImage = Fill(handle.gameObject, Round, Color.white);

        var scrollbar = bar.gameObject.AddComponent<Scrollbar>();
        scrollbar.handleRect = handle;
        scrollbar.targetGraphic = handleImage;
        // BottomToTop matches the ScrollRect's vertical normalized position, where 1 is the top.
        scrollbar.direction = Scrollbar.Direction.BottomToTop;
        var colors = scrollbar.colors;
        colors.normalColor = new Color(Gold.r, Gold.g, Gold.b, 0.55f);
        colors.highlightedColor = Gold;
        colors.pressedColor = GoldLit;
        colors.selectedColor = new Color(Gold.r, Gold.g, Gold.b, 0.55f);
        colors.colorMultiplier = 1f;
        colors.fadeDuration = 0.08f;
        scrollbar.colors = colors;

        scroller.content = content;
        scroller.viewport = viewport;
        scroller.horizontal = false;
        scroller.vertical = true;
        // Clamped stops at the ends without elastic overshoot. Deceleration 0.1 makes inertia die
        // out quickly, and sensitivity 240 scrolls far per wheel step.
        scroller.movementType = ScrollRect.MovementType.Clamped;
        scroller.inertia = true;
        scroller.decelerationRate = 0.1f;
        scroller.scrollSensitivity = 240f;
        scroller.verticalScrollbar = scrollbar;
        // AutoHide hides the scrollbar whenever the content fits inside the viewport.
        scroller.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
        return content;
    }

    internal static void Clear(RectTransform content)
    {
        if (content == null)
        {
            return;
        }
        // Object.Destroy only takes effect at the end of the frame, so each child is deactivated
        // first. This hides it and drops it from layout at once, before the caller adds new rows.
        // Null content is ignored.
        for (int i = content.childCount - 1; i >= 0; i--)
        {
            var child = content.GetChild(i).gameObject;
            child.SetActive(false);
            Object.Destroy(child);
        }
    }

    // ----- sprites ---------------------------------------------------------------------------------

    private static Sprite MakeRounded(int size, float radius, float ring)
    {
        // Draws an anti-aliased rounded square as a white alpha mask. For each pixel centre, the
        // distance to a square inset by the radius, minus the radius, gives a signed distance to
        // the edge, and alpha = clamp01(0.5 - distance) softens about one pixel.
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Bilinear;
        texture.hideFlags = HideFlags.HideAndDontSave;
        var pixels = new Color32[size * size];
        float half = size * 0.5f;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // With size 32 and radius 7, half is 16 and the inset is 9. Pixel (0,0) gives dx =
                // dy = 6.5 and distance 9.19 - 7 = 2.19, so alpha is 0. Pixel (0,16) gives dy = 0
                // and distance -0.5, so alpha is 1.
                float dx = Mathf.Max(Mathf.Abs(x + 0.5f - half) - (half - radius), 0f);
                float dy = Mathf.Max(Mathf.Abs(y + 0.5f - half) - (half - radius), 0f);
                float distance = Mathf.Sqrt(dx * dx + dy * dy) - radius;
                float alpha = Mathf.Clamp01(0.5f - distance);
                // Subtracts the alpha of the shape shrunk by ring pixels, leaving a band ring
                // wide. At (0,16), the inner distance is 1, so alpha stays 1. At (2,16), the
                // distance is -2.5, so the inner alpha is 1 and the result is 0.
                if (ring > 0f)
                {
                    alpha -= Mathf.Clamp01(0.5f - (distance + ring));
                }
                // Colour is always white, so the Image colour alone sets the tint.
                pixels[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(Mathf.Clamp01(alpha) * 255f));
            }
        }
        texture.SetPixels32(pixels);
        // makeNoLongerReadable frees the CPU copy after upload, so these pixels cannot be read
        // back later.
        texture.Apply(false, true);
        // The border is ceil(7) + 1 = 8 px per side, which keeps the whole curve in the
        // unstretched corner regions when sliced.
        float border = Mathf.Ceil(radius) + 1f;
        var sprite = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect, new Vector4(border, border, border, border));
        // HideAndDontSave keeps the generated assets hidden, unsaved and out of unused-asset
        // unloading, so the static caches stay valid.
        sprite.hideFlags = HideFlags.HideAndDontSave;
        return sprite;
    }

    private static Sprite MakeHairline()
    {
        var texture = new Texture2D(256, 1, TextureFormat.RGBA32, false);
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Bilinear;
        texture.hideFlags = HideFlags.HideAndDontSave;
        // The first half blends Red to Purple and the second half Purple to Gold. For example, x =
        // 64 gives t of about 0.251, about halfway from Red to Purple.
        for (int x = 0; x < 256; x++)
        {
            float t = x / 255f;
            var color = t < 0.5f ? Color.Lerp(Red, Purple, t * 2f) : Color.Lerp(Purple, Gold, (t - 0.5f) * 2f);
            texture.SetPixel(x, 0, color);
        }
        texture.Apply(false, true);
        var sprite = Sprite.Create(texture, new Rect(0f, 0f, 256f, 1f), new Vector2(0.5f, 0.5f), 100f);
        sprite.hideFlags = HideFlags.HideAndDontSave;
        return sprite;
    }

    private static Sprite MakeGlow()
    {
        var texture = new Texture2D(1, 64, TextureFormat.RGBA32, false);
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Bilinear;
        texture.hideFlags = HideFlags.HideAndDontSave;
        // Texture row 0 is the bottom, so alpha eases from 0 at the bottom to 1 at the top.
        // SmoothStep gives about 0.16 at a quarter of the height and 0.5 at the middle.
        for (int y = 0; y < 64; y++)
        {
            float t = y / 63f;
            texture.SetPixel(0, y, new Color(1f, 1f, 1f, Mathf.SmoothStep(0f, 1f, t)));
        }
        texture.Apply(false, true);
        var sprite = Sprite.Create(texture, new Rect(0f, 0f, 1f, 64f), new Vector2(0.5f, 0.5f), 100f);
        sprite.hideFlags = HideFlags.HideAndDontSave;
        return sprite;
    }
}
