/*
 * Builds and runs a spell menu panel on Jotunn's front GUI canvas. Open builds the panel once, and
 * Refresh then rebuilds its contents from the local player's spell state: the tabs, the hands box,
 * the skill box, the rank row, the card grid and the action buttons. Each button click changes the
 * static _tab, _rank or _picked field and calls Refresh again. A Driver component on the panel
 * closes it on Escape or joystick B, and calls Tick every half second of unscaled time to rewrite
 * the Ond line and the detail text. The state is static, and Close does not reset the tab, rank or
 * picked spell, so reopening returns to them.
 */
using System.Collections.Generic;
using System.Text;
using Jotunn.Managers;
using MidgardPlus.Api;
using UnityEngine;
using UnityEngine.UI;

namespace MidgardPlus.Lodge
{
    // The spell page, guide-styled and bigger: a tab button per school, a row of rank buttons, a grid of the guide's
    // cards, and the chosen spell's recipe on the right with the hand buttons below it. A card's corner
    // ring is that spell's own colour, same as the spell HUD. Reads SpellRules for what counts and what it costs.
    public static class SpellMenu
    {
        internal const string PanelName = "MidgardPlusSpellMenu";
        /// <summary>
        /// The tab id for the favourites tab, compared against school ids in Listed and Refresh, so
        /// a school with this id would be taken for the favourites tab.
        /// </summary>
        internal const string Favourites = "favs";

        // The page size, against the screen: Height and Width are the panel's, SideWide the recipe box's.
        // PanelFit shrinks the panel once to fit the user's HUD scale, never grows it.
        private const float Width = 1080f;
        private const float Height = 700f;
        private const float SideWide = 380f;

        // Every card is this wide and this tall; the height scales with the text scale.
        private const float CardWide = 200f, CardTall = 236f;

        private const char NL = '\n';

        /// <summary>
        /// Non-null exactly while the menu is open, since IsOpen reads only this; Close clears it
        /// before destroying the object.
        /// </summary>
        private static GameObject _panel;
        /// <summary>
        /// Children of the panel, valid only while it exists; Forget nulls them all on any close.
        /// </summary>
        private static RectTransform _tabs, _content;
        private static ScrollRect _scroll;
        private static RectTransform _actions;
        private static Text _detail, _ond;
        /// <summary>
        /// An empty _picked means no spell is chosen; a _tab that is no longer offered is replaced
        /// by the first tab in Refresh.
        /// </summary>
        private static string _tab = "eyding", _picked = "";
        /// <summary>
        /// Zero means all ranks; 1 to 5 narrow the cards to that rank.
        /// </summary>
        private static int _rank;
        /// <summary>
        /// Mirrors whether this menu has asked GUIManager to block input, so Hold calls BlockInput
        /// only when the wanted state changes.
        /// </summary>
        private static bool _holding;

        public static bool IsOpen { get { return _panel != null; } }

        public static void Toggle()
        {
            // Reopens on the last tab used, not a fixed one.
            if (IsOpen) { Close(); } else { Open(_tab); }
        }

        public static void Open(string tab)
        {
            // Opening is refused, with no state changed, when there is no player, spellcraft is
            // off, there is no GUI (headless), or another of the mod's menus is open.
            if (Player.m_localPlayer == null || !Spellcraft.On || GUIManager.CustomGUIFront == null || GUIManager.IsHeadless()
                || MeginBook.IsOpen || TalkMenu.IsOpen || QuestBoard.IsOpen) { return; }
            // A null or empty tab keeps the last one.
            if (!string.IsNullOrEmpty(tab)) { _tab = tab; }
            // Built only once; calling Open on an open panel just redraws it.
            if (_panel == null) { Build(); }
            Refresh();
        }

        public static void Close()
        {
            // _panel is cleared before Destroy, which Unity defers, so the Driver's later
            // OnDestroy finds it null; Forget then runs twice harmlessly and Hold(false) returns
            // early.
            if (_panel != null) { GameObject panel = _panel; _panel = null; Object.Destroy(panel); }
            Forget();
            Hold(false);
        }

        internal static void Step(float dt)
        {
            // The dt argument is unused; this only closes the menu when spellcraft is switched off
            // or the player is gone.
            if (IsOpen && (!Spellcraft.On || Player.m_localPlayer == null)) { Close(); }
        }

        // The panel object is gone without a close, e.g. in the client's own teardown.
        private static void Gone(GameObject panel)
        {
            // Skips the reset when a newer panel is already in _panel, as after a Close and Open
            // in one frame, so the old object's late destruction does not wipe the new panel's
            // references or release its input block.
            if (_panel == panel || _panel == null) { _panel = null; Forget(); Hold(false); }
        }

        private static void Forget()
        {
            _tabs = _content = _actions = null; _scroll = null; _detail = _ond = null;
        }

        private static void Hold(bool want)
        {
            if (want == _holding) { return; }
            _holding = want;
            // Called only on a real change, so each BlockInput(true) is paired with exactly one
            // BlockInput(false).
            GUIManager.BlockInput(want);
        }

        // A horizontal row of buttons at a fixed place in the page.
        private static RectTransform Line(Transform parent, float x, float y, float width, float height, float spacing)
        {
            RectTransform rt = PanelKit.NewRect("Line", parent);
            // Anchored and pivoted at the top-left, with y given downward and negated, so x and y
            // read as offsets from the panel's top-left corner.
            PanelKit.Anchor(rt, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(x, -y), new Vector2(width, height));
            HorizontalLayoutGroup row = rt.gameObject.AddComponent<HorizontalLayoutGroup>();
            row.spacing = spacing; row.childControlWidth = true; row.childControlHeight = true;
            // Children are forced to share the row width evenly, so six tab buttons in the
            // 600-wide tab row each get (600 - 5*5) / 6, about 96.
            row.childForceExpandWidth = true; row.childForceExpandHeight = true; row.childAlignment = TextAnchor.MiddleLeft;
            return rt;
        }

        private static void Build()
        {
            RectTransform canvas = GUIManager.CustomGUIFront.transform as RectTransform;
            RectTransform panel = PanelKit.NewRect(PanelName, canvas);
            _panel = panel.gameObject;
            // Centred on the canvas at 1080 by 700 before PanelFit may scale it down.
            PanelKit.Anchor(panel, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(Width, Height));
            // Shrink-only, before anything is laid out in the page's canvas units: see PanelFit.
            PanelFit.Apply(panel, canvas, Width, Height);
            PanelKit.Fill(_panel, PanelKit.Round, PanelKit.Deep);

            RectTransform glow = PanelKit.NewRect("Glow", panel);
            PanelKit.Stretch(glow, 0f, 0f, 0f, 0f);
            Image g = glow.gameObject.AddComponent<Image>();
            g.sprite = PanelKit.Glow;
            g.color = PanelKit.Top;
            // Decoration only: with raycastTarget off, the glow does not catch clicks meant for
            // the buttons beneath.
            g.raycastTarget = false;

            RectTransform ring = PanelKit.NewRect("Border", panel);
            PanelKit.Stretch(ring, 0f, 0f, 0f, 0f);
            Image r = PanelKit.Fill(ring.gameObject, PanelKit.RingSprite, PanelKit.Edge);
            r.raycastTarget = false;
            // The Driver lives on the panel, so the close keys and the half-second Tick exist
            // exactly as long as the panel does.
            _panel.AddComponent<Driver>();
            // Paired with Hold(false) in Close and in Gone.
            Hold(true);

            Text title = PanelKit.Label(panel, TextApi.T("lodge_spell_menu_title"), 30, PanelKit.Gold, TextAnchor.MiddleLeft, true);
            title.horizontalOverflow = HorizontalWrapMode.Overflow;
            PanelKit.Anchor(title.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(22f, -10f), new Vector2(150f, 40f));

            _tabs = Line(panel, 178f, 12f, 600f, 36f, 5f);

            _ond = PanelKit.Label(panel, "", PanelKit.Px(17), PanelKit.GoldLit, TextAnchor.MiddleRight);
            _ond.horizontalOverflow = HorizontalWrapMode.Overflow;
            PanelKit.Anchor(_ond.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(784f, -10f), new Vector2(146f, 40f));
            PanelKit.MakeButton(Line(panel, 940f, 12f, 120f, 36f, 0f), TextApi.T("lodge_spell_menu_close"), false, Close);

            // A hairline between header and page, the journal's own.
            RectTransform mark = PanelKit.NewRect("Hairline", panel);
            // Stretched across the full width with a width delta of -20, so it is inset 10 at each
            // side, 58 below the top.
            PanelKit.Anchor(mark, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -58f), new Vector2(-20f, 2f));
            Image mk = mark.gameObject.AddComponent<Image>();
            mk.sprite = PanelKit.Hairline;
            mk.raycastTarget = false;

            // The well and the detail box sit side by side: 18 + 652 ends at 670, 12 short of the
            // detail box at 682, which with SideWide 380 ends at 1062, 18 from the 1080 edge; both
            // are 612 tall from 70, leaving 18 at the bottom.
            RectTransform well = PanelKit.Box(panel, 18f, 70f, 652f, 612f);
            _content = PanelKit.MakeScroll(well, out _scroll);
            PanelKit.Stretch(_scroll.transform as RectTransform, 0f, 0f, 0f, 0f);
            VerticalLayoutGroup vlg = _content.GetComponent<VerticalLayoutGroup>();
            vlg.spacing = 8f;
            // This padding and spacing apply to every box, rank row and grid that Refresh adds to
            // _content.
            vlg.padding = new RectOffset(14, 14, 12, 14);

            RectTransform detail = PanelKit.Box(panel, 682f, 70f, SideWide, 612f);
            PanelKit.Fill(detail.gameObject, PanelKit.Round, PanelKit.PanelColor);
            _detail = PanelKit.Label(detail, "", PanelKit.Px(17), PanelKit.TextColor, TextAnchor.UpperLeft);
            _detail.verticalOverflow = VerticalWrapMode.Truncate;
            // The detail text shrinks from Px(17) down to 14 to fit, and is then cut off rather
            // than spilling past its box.
            _detail.resizeTextForBestFit = true;
            _detail.resizeTextMinSize = 14;
            _detail.resizeTextMaxSize = PanelKit.Px(17);
            // The 148 bottom inset leaves room for the actions column: 14 from the bottom plus 126
            // tall is 140, then an 8 gap.
            PanelKit.Stretch(_detail.rectTransform, 16f, 14f, 16f, 148f);
            _actions = PanelKit.Column(detail, 6f);
            _actions.anchorMin = new Vector2(0f, 0f);
            _actions.anchorMax = new Vector2(1f, 0f);
            _actions.pivot = new Vector2(0.5f, 0f);
            _actions.anchoredPosition = new Vector2(0f, 14f);
            // Pinned to the bottom of the detail box, full width less 16 at each side.
            _actions.sizeDelta = new Vector2(-32f, 126f);
        }

        // Redraws the Ond line and the detail pane.
        private static void Tick()
        {
            // The Driver and Refresh both call this; the guard covers a call after the panel is
            // gone.
            if (_panel == null) { return; }
            Player player = Player.m_localPlayer;
            if (_ond != null) { _ond.text = OndLine(); }
            if (_detail != null && player != null) { _detail.text = Detail(player); }
        }

        private static string OndLine()
        {
            // Both figures are floored, so 9.9 Ond reads as 9.
            return TextApi.T("lodge_spell_ond_line", TextApi.T("lodge_spell_ond_name"), Mathf.FloorToInt(Spellcraft.Ond), Mathf.FloorToInt(Spellcraft.OndMax));
        }

        private static SpellInfo Picked() { return SpellBook.Spell(_picked); }

        // The cards this player sees here: the open spells, narrowed to the rank and the tab.
        private static bool Listed(SpellState state, SpellInfo spell)
        {
            if (!SpellRules.Open(spell)) { return false; }
            if (_rank > 0 && spell.rank != _rank) { return false; }
            // In the favourites tab a spell of any school counts if it is a favourite; otherwise
            // only the current tab's school counts. The rank filter applies either way.
            return _tab == Favourites ? SpellRules.Fav(state, spell.id) : spell.school == _tab;
        }

        internal static void Refresh()
        {
            Player player = Player.m_localPlayer;
            if (_panel == null || player == null) { return; }
            SpellState state = Spellcraft.State(player);

            // The tabs: one per open school that is switched on, then Favourites.
            List<string> tabs = new List<string>();
            foreach (SchoolInfo school in SpellBook.Schools)
            {
                if (!school.open || !SpellSettings.SchoolOn(school.id)) { continue; }
                tabs.Add(school.id);
            }
            // Favourites is always added last, so tabs[0] exists even when no school is open, and
            // the fallback is the first open school or else Favourites.
            tabs.Add(Favourites);
            if (!tabs.Contains(_tab)) { _tab = tabs[0]; }
            PanelKit.Clear(_tabs);
            foreach (string tab in tabs)
            {
                string picked = tab;
                Button button = PanelKit.MakeButton(
                    _tabs,
                    tab == Favourites ? TextApi.T("lodge_spell_tab_favs") : TextApi.T("lodge_school_" + tab + "_name"),
                    _tab == tab,
                    () => { _tab = picked; _picked = ""; Refresh(); if (_scroll != null) { _scroll.verticalNormalizedPosition = 1f; } });
                // Font 14 with three words runs each button into the next one.
                Text label = button != null ? button.GetComponentInChildren<Text>() : null;
                if (label != null)
                {
                    label.horizontalOverflow = HorizontalWrapMode.Wrap;
                    label.resizeTextForBestFit = true;
                    label.resizeTextMinSize = 10;
                    // The label shrinks to fit, no lower than 10; the upper bound is at least 11
                    // even when the button's font is smaller.
                    label.resizeTextMaxSize = UnityEngine.Mathf.Max(11, label.fontSize);
                }
            }

            // Keep the chosen spell if it still counts here; else the first card of the tab.
            SpellInfo chosen = Picked();
            // When nothing is listed, the loop finds no spell and _picked stays empty, so the
            // detail pane shows its pick prompt and no hand buttons appear.
            if (chosen == null || !Listed(state, chosen))
            {
                _picked = "";
                foreach (SpellInfo spell in SpellBook.Spells)
                {
                    if (Listed(state, spell)) { _picked = spell.id; break; }
                }
            }

            // Everything below is rebuilt in order: hands box, skill box, rank row, card grid and,
            // when empty, a note.
            PanelKit.Clear(_content);

            // Both hand lines at the top: this is where the hands are set, right from opening the page.
            RectTransform hands = Box(PanelKit.Card);
            In(hands, TextApi.T("lodge_spell_hands"), 22, PanelKit.Gold, true);
            In(hands, TextApi.T("lodge_spell_hand_right", HandWords(state.right)));
            In(hands, TextApi.T("lodge_spell_hand_left", HandWords(state.left)));
            In(hands, TextApi.T("lodge_spell_hands_note"), 15, PanelKit.Muted);

            // The open school's own skill and its perk list, in a school's tab only.
            if (_tab != Favourites)
            {
                int level = SpellRules.SkillLevel(state, _tab);
                RectTransform skill = Box(PanelKit.PanelColor);
                // SkillCut is shown as a whole percentage, e.g. 0.08 is shown as 8.
                In(skill, TextApi.T("lodge_spell_skill_line", SpellText.School(_tab), level, Mathf.RoundToInt(SpellRules.SkillCut(level) * 100f)), 17, PanelKit.GoldLit);
                foreach (SpellPerk perk in SpellBook.Perks)
                {
                    if (perk.school != _tab) { continue; }
                    // A perk is ticked once the school level reaches its level: at level 20, a
                    // level-20 perk is ticked and a level-25 perk is not.
                    bool got = level >= perk.level;
                    In(skill, (got ? "[x] " : "[  ] ") + TextApi.T("lodge_spell_perk_line", perk.level, SpellText.Perk(perk)), 15, got ? PanelKit.TextColor : PanelKit.Muted);
                }
            }

            // The rank buttons: all, then each rank 1..5.
            RectTransform ranks = PanelKit.Row(_content, 46f);
            for (int rank = 0; rank <= 5; rank++)
            {
                // The for-loop variable is one shared variable, so without this copy every lambda
                // would see its final value, 6.
                int pick = rank;
                string label = rank == 0 ? TextApi.T("lodge_spell_rank_all") : Glossary.NamedUnder("lodge_spell_rank_" + rank + "_name");
                PanelKit.Sized<Button>(PanelKit.MakeButton(ranks, label, _rank == rank, () => { _rank = pick; _picked = ""; Refresh(); }), 98f, 44f);
            }

            // The cards: three per row the whole way, scrolling.
            RectTransform grid = PanelKit.NewRect("Grid", _content);
            GridLayoutGroup cells = grid.gameObject.AddComponent<GridLayoutGroup>();
            // Only the height scales: at a text scale of 1.2 a card is 200 by 283.2.
            cells.cellSize = new Vector2(CardWide, CardTall * PanelKit.TextScale);
            cells.spacing = new Vector2(10f, 10f);
            cells.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            // Three columns of 200 with 10 spacing take 620, within the 652 well less its 14 + 14
            // padding.
            cells.constraintCount = 3;
            cells.childAlignment = TextAnchor.UpperLeft;
            int shown = 0;
            foreach (SpellInfo spell in SpellBook.Spells)
            {
                if (!Listed(state, spell)) { continue; }
                shown++;
                Card(grid, state, spell);
            }
            // The note is placed below the empty grid, and its text depends on whether this is the
            // favourites tab.
            if (shown == 0) { In(Box(PanelKit.PanelColor), TextApi.T(_tab == Favourites ? "lodge_spell_no_favs" : "lodge_spell_none_open"), 17, PanelKit.Muted); }

            Actions(state);
            // Ticks at once, so the Ond line and the detail pane match the new pick without
            // waiting up to half a second for the Driver.
            Tick();
        }

        // One guide box in the page.
        private static RectTransform Box(Color color)
        {
            // Adds to _content, so it is only usable inside Refresh once _content exists.
            RectTransform box = PanelKit.Column(_content, 4f);
            PanelKit.Fill(box.gameObject, PanelKit.Round, color);
            box.GetComponent<VerticalLayoutGroup>().padding = new RectOffset(14, 14, 10, 12);
            return box;
        }

        private static Text In(RectTransform box, string text, int size = 17, Color? color = null, bool heading = false)
        {
            return PanelKit.Label(box, text, PanelKit.Px(size), color ?? PanelKit.TextColor, TextAnchor.UpperLeft, heading);
        }

        // A hand's line: the spell's real name, or that the hand is empty.
        private static string HandWords(string id)
        {
            // An id that SpellBook does not know reads as an empty hand, the same as no id.
            return !string.IsNullOrEmpty(id) && SpellBook.Spell(id) != null ? SpellText.Named(id) : TextApi.T("lodge_spell_hand_empty");
        }

        // 0.55 -> "0.6", 2 -> "2".
        private static string Tenths(float value)
        {
            // Round once and decide on the rounded figure, or 1.96 reads back as "2.0".
            float one = Mathf.Round(value * 10f) / 10f;
            // Rounding to tenths comes first: 1.96 gives 2.0, whole, so "2"; 1.23 gives 1.2, so
            // "1.2". The invariant culture keeps a dot as the decimal mark.
            return !Mathf.Approximately(one, Mathf.Round(one)) ? one.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) : Mathf.RoundToInt(one).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        // The button's own numbers, as the guide writes them: a flat price, or a price a second.
        private static string Numbers(SpellInfo spell, int level)
        {
            // The single-hand price, with false in the third argument; Detail makes the same call
            // with true for the dual line.
            float cost = SpellRules.Cost(spell, level, false, SpellSettings.CostScale);
            // Toggle spells read as a cloak price, stream spells as a price per second, and all
            // others as a price per cast.
            return spell.flow == "toggle" ? TextApi.T("lodge_spell_cost_cloak", Tenths(cost))
                 : spell.flow == "stream" ? TextApi.T("lodge_spell_cost_stream", Tenths(cost))
                 : TextApi.T("lodge_spell_cost_cast", Tenths(cost));
        }

        private static string Status(SpellState state, SpellInfo spell, out bool locked)
        {
            locked = false;
            // Checked first, so a learnt breath spell shows as unavailable while breath is not
            // ready, instead of showing its hand; an unlearnt one falls through to the learning
            // text.
            if (spell.kind == "breath" && !SpellEffects.BreathReady && SpellRules.Knows(state, spell.id)) { return TextApi.T("lodge_spell_unavailable"); }
            if (SpellRules.Knows(state, spell.id))
            {
                bool right = state.right == spell.id, left = state.left == spell.id;
                // Both hands outrank right, right outranks left, and a learnt spell in neither
                // hand reads as learnt.
                return TextApi.T(right && left ? "lodge_spell_in_both" : right ? "lodge_spell_in_right" : left ? "lodge_spell_in_left" : "lodge_spell_learned");
            }
            locked = true;
            string lack = Spellcraft.CanLearn(spell.id);
            // A non-empty reason from CanLearn is shown first; otherwise a coin price of 0 or less
            // says the tome is found as loot, else it names its price.
            return lack.Length > 0 ? SpellText.Reason(lack, spell) : spell.coin <= 0 ? TextApi.T("lodge_spell_tome_loot") : TextApi.T("lodge_spell_tome_at", spell.coin);
        }

        private static void Card(RectTransform grid, SpellState state, SpellInfo spell)
        {
            string id = spell.id;
            bool locked;
            string status = Status(state, spell, out locked);
            // Each card is priced at the player's level in that spell's own school, not in the
            // current tab.
            int skill = SpellRules.SkillLevel(state, spell.school);
            RectTransform cell = PanelKit.NewRect("Card", grid);
            bool on = _picked == id;
            Color ring = SpellCasts.ToneOf(spell);
            Image box = PanelKit.Fill(cell.gameObject, PanelKit.Round, on ? PanelKit.CardLit : PanelKit.Card);

            // The corner ring is the spell's own colour, one white sprite tinted; it marks what is picked,
            // and dims when the player hasn't learnt the spell.
            RectTransform tag = PanelKit.NewRect("Ring", cell);
            PanelKit.Stretch(tag, 0f, 0f, 0f, 0f);
            // The picked card's ring is at full colour; other rings keep their hue at alpha 0.45
            // when learnt and 0.25 when not.
            Image rimg = PanelKit.Fill(tag.gameObject, PanelKit.RingSprite, on ? ring : new Color(ring.r, ring.g, ring.b, locked ? 0.25f : 0.45f));
            rimg.raycastTarget = false;

            Button button = cell.gameObject.AddComponent<Button>();
            button.targetGraphic = box;
            ColorBlock shades = button.colors;
            shades.normalColor = Color.white;
            // The Button multiplies the card's fill colour, so 1.15 lightens it on hover and 0.9
            // darkens it on press.
            shades.highlightedColor = new Color(1.15f, 1.15f, 1.15f, 1f);
            shades.pressedColor = new Color(0.9f, 0.9f, 0.9f, 1f);
            shades.selectedColor = Color.white;
            shades.colorMultiplier = 1f;
            button.colors = shades;
            // Refresh rebuilds the whole grid, destroying this button; id is captured beforehand
            // for that reason.
            button.onClick.AddListener(() => { PanelKit.Unfocus(); _picked = id; Refresh(); });

            RectTransform words = PanelKit.Column(cell, 2f);
            PanelKit.Stretch(words, 10f, 8f, 10f, 8f);
            // A favourite's name gets a "* " prefix.
            Text name = PanelKit.Label(words, (SpellRules.Fav(state, id) ? "* " : "") + SpellText.Name(id), PanelKit.Px(18), locked ? PanelKit.Muted : PanelKit.Gold, TextAnchor.LowerLeft);
            name.fontStyle = FontStyle.Bold;
            // No cut-off name: a long name, or a huge HUD scale, fits once it is set smaller.
            name.verticalOverflow = VerticalWrapMode.Truncate;
            name.resizeTextForBestFit = true;
            name.resizeTextMinSize = 14;
            name.resizeTextMaxSize = PanelKit.Px(18);
            // At text scale 1 the rows add up to 22 + 18 + 18 + 82 + 20 + 40 = 200, plus five gaps
            // of 2 and 8 + 8 insets, giving 226 within the 236 card.
            PanelKit.Sized<Text>(name, height: 22f);
            // One line, held to the row's 18.
            Text gist = PanelKit.Label(words, SpellText.Gloss(id), PanelKit.Px(14), locked ? PanelKit.Muted : Color.Lerp(ring, PanelKit.TextColor, 0.35f));
            gist.verticalOverflow = VerticalWrapMode.Truncate;
            gist.horizontalOverflow = HorizontalWrapMode.Overflow;
            PanelKit.Sized<Text>(gist, height: 18f);
            Text rank = PanelKit.Label(words, SpellText.Rank(spell.rank), PanelKit.Px(14), PanelKit.Muted);
            rank.verticalOverflow = VerticalWrapMode.Truncate;
            rank.horizontalOverflow = HorizontalWrapMode.Overflow;
            PanelKit.Sized<Text>(rank, height: 18f);
            Text blurb = PanelKit.Label(words, SpellText.About(id), PanelKit.Px(15), locked ? PanelKit.Muted : PanelKit.TextColor, TextAnchor.UpperLeft);
            blurb.verticalOverflow = VerticalWrapMode.Truncate;
            blurb.resizeTextForBestFit = true;
            blurb.resizeTextMinSize = 14;
            blurb.resizeTextMaxSize = PanelKit.Px(15);
            PanelKit.Sized<Text>(blurb, height: 82f * PanelKit.TextScale);
            Text cost = PanelKit.Label(words, Numbers(spell, skill), PanelKit.Px(15), PanelKit.GoldLit);
            PanelKit.Sized<Text>(cost, height: 20f * PanelKit.TextScale);
            Text what = PanelKit.Label(words, status, PanelKit.Px(14), locked ? PanelKit.Warn : PanelKit.TextColor);
            what.verticalOverflow = VerticalWrapMode.Truncate;
            what.resizeTextForBestFit = true;
            what.resizeTextMinSize = 14;
            what.resizeTextMaxSize = PanelKit.Px(14);
            // The status text shrinks to fit but stays at 14, since its minimum and maximum match
            // before the Px scaling.
            PanelKit.Sized<Text>(what, height: 40f * PanelKit.TextScale);
        }

        // Sets both hands, then redraws the page.
        private static void Put(string right, string left)
        {
            // Hand 0 is the right hand and 1 the left; both are set before the single Refresh.
            Spellcraft.Equip(0, right);
            Spellcraft.Equip(1, left);
            Refresh();
        }

        private static void Actions(SpellState state)
        {
            PanelKit.Clear(_actions);
            SpellInfo spell = Picked();
            bool known = spell != null && SpellRules.Knows(state, spell.id);
            // Put away is offered whenever either hand holds anything, even with no learnt spell
            // picked.
            bool held = state.right.Length > 0 || state.left.Length > 0;
            if (known)
            {
                string id = spell.id;
                RectTransform hands = PanelKit.Row(_actions, 36f);
                // Lit only when the spell is in the right hand alone. Putting it right also
                // empties the left hand if it held the same spell, so it moves rather than
                // doubling; any other left spell is kept.
                PanelKit.Sized<Button>(PanelKit.MakeButton(hands, TextApi.T("lodge_spell_put_right"), state.right == id && state.left != id, () => Put(id, state.left == id ? "" : state.left)), 110f, 36f);
                // The mirror of the right-hand button: it moves the spell to the left hand and
                // keeps any other right spell.
                PanelKit.Sized<Button>(PanelKit.MakeButton(hands, TextApi.T("lodge_spell_put_left"), state.left == id && state.right != id, () => Put(state.right == id ? "" : state.right, id)), 110f, 36f);
                // Lit only when both hands hold this spell.
                PanelKit.Sized<Button>(PanelKit.MakeButton(hands, TextApi.T("lodge_spell_put_both"), state.left == id && state.right == id, () => Put(id, id)), 110f, 36f);
            }
            if (known || held)
            {
                RectTransform bits = PanelKit.Row(_actions, 36f);
                if (known)
                {
                    string id = spell.id;
                    bool fav = SpellRules.Fav(state, id);
                    // The button's text and lit state follow the current favourite flag; a click
                    // flips it and redraws the page.
                    PanelKit.Sized<Button>(PanelKit.MakeButton(bits, TextApi.T(fav ? "lodge_spell_fav_off" : "lodge_spell_fav_on"), fav, () => { Spellcraft.ToggleFav(id); Refresh(); }), 160f, 36f);
                }
                // Empties both hands at once.
                if (held) { PanelKit.Sized<Button>(PanelKit.MakeButton(bits, TextApi.T("lodge_spell_put_away"), false, () => Put("", "")), 160f, 36f); }
            }
        }

        // The right pane: name, gloss, school and rank, the blurb, the cost, the kind's own figures,
        // the other numbers, then the status.
        private static string Detail(Player player)
        {
            SpellInfo spell = Picked();
            // With no spell picked, only the pick prompt shows.
            if (spell == null) { return TextApi.T("lodgew_detail_pick"); }
            SpellState state = Spellcraft.State(player);
            int skill = SpellRules.SkillLevel(state, spell.school);
            int bosses = Spellcraft.Bosses;
            bool stream = spell.flow == "stream";
            StringBuilder lines = new StringBuilder();
            lines.Append(SpellText.Name(spell.id)).Append(NL);
            lines.Append(SpellText.Gloss(spell.id)).Append(NL);
            lines.Append(SpellText.School(spell.school)).Append(", ").Append(SpellText.Rank(spell.rank)).Append("\n\n");
            lines.Append(SpellText.About(spell.id)).Append("\n\n");
            lines.Append(Numbers(spell, skill)).Append(NL);
            // The player's own figure, with the boss count and this spell's boost, used by most
            // kinds below.
            float mine = SpellRules.Power(spell, bosses, false, SpellRules.Boost(state, spell));
            // Each kind adds at most one or two figure lines; the kinds listed without a body add
            // none, and any kind not named gets a damage line.
            switch (spell.kind)
            {
                case "summon": lines.Append(TextApi.T("lodge_spell_summon_line")).Append(NL); break;
                case "frenzy":
                case "calm":
                case "flee": lines.Append(TextApi.T("lodge_spell_mind_cap", Mathf.RoundToInt(SpellRules.MindCap(state, spell, false)))).Append(NL); break;
                case "conjure": lines.Append(TextApi.T("lodge_spell_conjure_line")).Append(NL); break;
                case "breath":
                    // A breath spell gets a line only when breath is not ready.
                    if (!SpellEffects.BreathReady) { lines.Append(TextApi.T("lodge_spell_breath_none")).Append(NL); }
                    break;
                case "skin": lines.Append(TextApi.T("lodge_spell_armour", Tenths(mine))).Append(NL); break;
                case "feather": lines.Append(TextApi.T("lodge_spell_carry", Tenths(mine))).Append(NL); break;
                // Sight shows its radius as its reach, and then also gets the general radius line
                // further down.
                case "sight": lines.Append(TextApi.T("lodge_spell_sight_reach", Tenths(spell.radius))).Append(NL); break;
                case "healbolt": lines.Append(TextApi.T("lodge_spell_heal", Tenths(mine))).Append(NL); break;
                case "wave":
                    lines.Append(TextApi.T("lodge_spell_heal", Tenths(mine))).Append(NL);
                    // Wave shows both its one-time heal and its heal over time from the spell's
                    // regen value.
                    lines.Append(TextApi.T("lodge_spell_heal_stream", Tenths(spell.regen))).Append(NL);
                    break;
                case "mend":
                case "grove": lines.Append(TextApi.T("lodge_spell_heal_stream", Tenths(mine))).Append(NL); break;
                case "chant": lines.Append(TextApi.T("lodge_spell_heal", Tenths(mine))).Append(NL); break;
                case "ward": lines.Append(TextApi.T("lodge_spell_ward", Tenths(mine))).Append(NL); break;
                case "stream":
                case "cloak":
                case "march":
                case "storm": lines.Append(TextApi.T("lodge_spell_damage_stream", Tenths(mine))).Append(NL); break;
                case "hide":
                case "hush":
                case "bind":
                case "cleanse":
                case "light":
                case "grasp":
                    break;
                default: lines.Append(TextApi.T("lodge_build_damage", Tenths(mine))).Append(NL); break;
            }
            if (spell.both) { lines.Append(TextApi.T("lodge_spell_detail_both")).Append(NL); }
            if (spell.charge > 0f) { lines.Append(TextApi.T("lodge_spell_charge", Tenths(spell.charge))).Append(NL); }
            if (spell.jumps > 0) { lines.Append(TextApi.T("lodge_spell_jumps", spell.jumps)).Append(NL); }
            // Rune spells do not show a duration line, even with a time set.
            if (spell.time > 0f && spell.kind != "rune") { lines.Append(TextApi.T("lodge_spell_last", Tenths(spell.time))).Append(NL); }
            if (spell.range > 0f) { lines.Append(TextApi.T("lodge_build_range", Tenths(spell.range))).Append(NL); }
            if (spell.radius > 0f) { lines.Append(TextApi.T("lodge_build_radius", Tenths(spell.radius))).Append(NL); }
            // The dual line is only for spells that can be held in both hands but are not cast
            // with both by nature; it uses the true flag and a boost of 1, not the player's boost.
            if (SpellRules.DualOk(state, spell) && !spell.both)
            {
                lines.Append(TextApi.T(stream ? "lodge_spell_dual_stream" : "lodge_spell_dual", Tenths(SpellRules.Power(spell, bosses, true, 1f)), Tenths(SpellRules.Cost(spell, skill, true, SpellSettings.CostScale)))).Append(NL);
            }
            bool locked;
            // Only the status text is used; the locked flag is not needed here.
            lines.Append(NL).Append(Status(state, spell, out locked));
            return lines.ToString();
        }

        private sealed class Driver : MonoBehaviour
        {
            /// <summary>
            /// Starts at 0, so the first Update ticks at once.
            /// </summary>
            private float _next;

            private void Update()
            {
                // Returns after Close, so no Tick runs on a panel that is already marked for
                // destruction.
                if (Input.GetKeyDown(KeyCode.Escape) || global::ZInput.GetButtonDown("JoyButtonB")) { Close(); return; }
                if (Time.unscaledTime < _next) { return; }
                // Unscaled time keeps the half-second refresh running even when game time is
                // slowed or stopped.
                _next = Time.unscaledTime + 0.5f;
                Tick();
            }

            private void OnDestroy()
            {
                // Covers teardown that bypasses Close; Gone ignores this call when a newer panel
                // has already taken _panel.
                Gone(gameObject);
            }
        }
    }
}
