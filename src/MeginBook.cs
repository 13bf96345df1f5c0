/*
 * Shows the in-game book window with three tabs: the next step, quests, and powers. Step runs
 * every frame and toggles the window on the book key. Open calls Build once per panel and then
 * Refresh, which rebuilds the tab row and refills the scrolling body for the current tab. A Driver
 * component on the panel closes it on Escape or pad B, and calls Tick once a second to keep the
 * panes current. All state lives in static fields, so Build must have run before Refresh or Tick
 * touch them, and Close and Gone must clear them again. The picked card is held as a string id
 * ("s:<slot>" or "c:<shape id>"), which Card writes and Detail parses back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Managers;
using MidgardPlus.Api;
using UnityEngine;
using UnityEngine.UI;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// The Megin Book. O opens it.
    ///
    /// One window, three tabs:
    ///
    ///   next    what you are doing and what is worth doing next, with the place.
    ///   quests  your runs and what you have done, by name.
    ///   powers  your catches as cards, plus every other shape with what stands
    ///           between you and it.
    ///
    /// The driver reads nothing but Escape; it is also the panel's end of life.
    /// </summary>
    public static class MeginBook
    {
        /// <summary>
        /// Tab ids. Each id picks a pane in Refresh and is also the suffix of its tab's text key
        /// ("lodgew_book_tab_" + id).
        /// </summary>
        internal const string TabNext = "next";
        internal const string TabQuests = "quests";
        internal const string TabPowers = "powers";

        /// <summary>
        /// Panel size in layout units. Build places every child against these from the top-left, so
        /// the 18-unit margins and the 1044-unit body depend on a width of 1080.
        /// </summary>
        private const float Width = 1080f;
        private const float Height = 700f;

        /// <summary>One catch as a card: the grid's unit -- three across.</summary>
        private const float CardWide = 200f;
        /// <summary>
        /// Card height before text scaling; Grid multiplies it by PanelKit.TextScale so larger text
        /// still fits a card.
        /// </summary>
        private const float CardTall = 250f;

        /// <summary>
        /// Order here is the order of the tab buttons, and also the whitelist Open checks a
        /// requested tab against.
        /// </summary>
        private static readonly string[] Tabs = { TabNext, TabQuests, TabPowers };

        /// <summary>
        /// Non-null exactly while the book is open; IsOpen reads it. Close and Gone null it
        /// together with the other UI pointers below.
        /// </summary>
        private static GameObject _panel;
        /// <summary>
        /// The row the tab buttons live in; Refresh clears and refills it each time.
        /// </summary>
        private static RectTransform _tabs;
        private static RectTransform _content;
        /// <summary>
        /// Kept so a tab switch can scroll the new pane back to the top.
        /// </summary>
        private static ScrollRect _scroll;
        /// <summary>
        /// The right-hand detail pane, shown only on the powers tab.
        /// </summary>
        private static RectTransform _side;
        private static Text _detail;
        /// <summary>
        /// Transform of the scroll view; Refresh resizes its parent box to make room for the side
        /// pane.
        /// </summary>
        private static RectTransform _scrollRect;

        /// <summary>The tab the book next opens on: the player's last tab wins.</summary>
        private static string _tab = TabNext;

        /// <summary>The card the powers pane is showing. An id, not a row, so a
        /// refresh keeps the choice.</summary>
        private static string _picked = "";

        /// <summary>What the next pane was built from.</summary>
        private static string _shownNext = "";
        /// <summary>
        /// Whether this class currently has input blocked, so Hold never calls BlockInput twice in
        /// the same direction.
        /// </summary>
        private static bool _holding;

        public static bool IsOpen => _panel != null;

        public static void Toggle()
        {
            // Reopening uses _tab, so the book comes back on the tab the player last had.
            if (IsOpen) Close(); else Open(_tab);
        }

        public static void Open(string tab)
        {
            // Nothing opens without a local player or while the Lodge is off, or with no front GUI
            // canvas, or on a headless instance.
            if (Player.m_localPlayer == null || !Lodge.On) return;
            if (GUIManager.CustomGUIFront == null || GUIManager.IsHeadless()) return;

            // An unknown tab is ignored and the last tab is kept, rather than rejected.
            if (Array.IndexOf(Tabs, tab) >= 0) _tab = tab;
            // The panel is built only once per open window; later calls just refresh its contents.
            if (_panel == null) Build();
            Refresh();
        }

        public static void Close()
        {
            if (_panel != null)
            {
                // _panel is nulled before Destroy, which Unity defers to the end of the frame.
                // IsOpen is therefore false at once, and when Driver.OnDestroy later reaches Gone
                // it finds a null pointer rather than a live panel.
                GameObject panel = _panel;
                _panel = null;
                UnityEngine.Object.Destroy(panel);
            }
            // Clears the child pointers, so nothing writes into widgets that are about to be
            // destroyed.
            Forget();
            Hold(false);
        }

        /// <summary>Driver prefix. O opens and closes; nothing else is read here.</summary>
        internal static void Step(float dt)
        {
            // When the Lodge turns off or the player goes away, an open book closes rather than
            // lingering.
            if (!Lodge.On || Player.m_localPlayer == null)
            {
                if (IsOpen) Close();
                return;
            }
            // An open panel hands O back: it closes again.
            if (LodgeSettings.BookKey == null || (Triggers.Typing() && !IsOpen)) return;
            // The key does nothing while the talk menu or quest board is up, so the book never
            // opens over them.
            if (Triggers.Down(LodgeSettings.BookKey.Value) && !TalkMenu.IsOpen && !QuestBoard.IsOpen)
                Toggle();
        }

        /// <summary>The panel's driver died: the scene went. Forget the pointers.</summary>
        private static void Gone(GameObject panel)
        {
            // The check only acts on the destroyed panel, or when no panel is recorded. A newer
            // panel opened in the same frame as a Close survives its predecessor's OnDestroy.
            if (_panel == panel || _panel == null)
            {
                _panel = null;
                Forget();
                // Releases the input block if a scene change destroyed the panel without Close
                // running.
                Hold(false);
            }
        }

        private static void Forget()
        {
            _tabs = null;
            _content = null;
            _scroll = null;
            _side = null;
            _detail = null;
            _scrollRect = null;
        }

        /// <summary>Block inputs while the panel is up.</summary>
        private static void Hold(bool want)
        {
            // Calls stay balanced: a second Hold(true) or Hold(false) in a row does nothing.
            if (want == _holding) return;
            _holding = want;
            GUIManager.BlockInput(want);
        }

        private static void Build()
        {
            // The panel is parented to Jotunn's front canvas, which Open has already checked is
            // non-null.
            RectTransform root = (RectTransform)GUIManager.CustomGUIFront.transform;
            RectTransform panel = PanelKit.NewRect("MidgardPlusMeginBook", root);
            _panel = panel.gameObject;
            // Centred on the canvas at 1080 x 700 before PanelFit scales it.
            PanelKit.Anchor(panel, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                            new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(Width, Height));
            // A panel of its own scales here, or at 4K a corner is out of reach.
            PanelFit.Apply(panel, root, Width, Height);
            PanelKit.Fill(_panel, PanelKit.Round, PanelKit.Deep);

            // Glow and border both stretch over the whole panel. They do not take raycasts, so
            // clicks fall through to the buttons beneath.
            RectTransform glow = PanelKit.NewRect("Glow", panel);
            PanelKit.Stretch(glow, 0f, 0f, 0f, 0f);
            Image gi = glow.gameObject.AddComponent<Image>();
            gi.sprite = PanelKit.Glow;
            gi.color = PanelKit.Top;
            gi.raycastTarget = false;

            RectTransform border = PanelKit.NewRect("Border", panel);
            PanelKit.Stretch(border, 0f, 0f, 0f, 0f);
            Image frame = PanelKit.Fill(border.gameObject, PanelKit.RingSprite, PanelKit.Edge);
            frame.raycastTarget = false;

            // The Driver goes on the panel itself, so destroying the panel also ends the Escape
            // checks and the ticks.
            _panel.AddComponent<Driver>();
            Hold(true);

            // The title sits at x 22 and is 300 wide, ending at 322, just left of the tabs, which
            // start at 330.
            Text title = PanelKit.Label(panel, TextApi.T("lodgew_book_title"), 30, PanelKit.Gold, TextAnchor.MiddleLeft, true);
            title.horizontalOverflow = HorizontalWrapMode.Overflow;
            PanelKit.Anchor(title.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f),
                            new Vector2(22f, -10f), new Vector2(300f, 40f));

            // Tabs, then close -- one line across the top.
            _tabs = Line(panel, 330f, 12f, 600f, 36f, 6f);
            // The close button spans x 940 to 1060, leaving a 10-unit gap after the tab row, which
            // ends at 330 + 600 = 930.
            PanelKit.MakeButton(Line(panel, 940f, 12f, 120f, 36f, 0f), TextApi.T("lodgew_menu_close"), false, Close);

            RectTransform hairline = PanelKit.NewRect("Hairline", panel);
            // Stretched across the top, with a -20 width (10 in from each side), at y -58: just
            // under the button row that ends at 12 + 36 = 48, and above the body at 70.
            PanelKit.Anchor(hairline, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f),
                            new Vector2(0f, -58f), new Vector2(-20f, 2f));
            Image hl = hairline.gameObject.AddComponent<Image>();
            hl.sprite = PanelKit.Hairline;
            hl.raycastTarget = false;

            // The body: a scrolling pane, and on the powers tab a detail pane
            // beside it.
            _content = PanelKit.MakeScroll(PanelKit.Box(panel, 18f, 70f, 1044f, 612f), out _scroll);
            // The scroll view fills its box. Refresh changes the box's width, not the scroll
            // view's.
            _scrollRect = (RectTransform)_scroll.transform;
            PanelKit.Stretch(_scrollRect, 0f, 0f, 0f, 0f);
            VerticalLayoutGroup vlg = _content.GetComponent<VerticalLayoutGroup>();
            vlg.spacing = 8f;
            // Content padding of 14 left and right; the card grid's width has to fit inside what
            // remains.
            vlg.padding = new RectOffset(14, 14, 12, 14);

            // The side pane spans x 682 to 1062, matching the right edge of the full-width body
            // (18 + 1044).
            _side = PanelKit.Box(panel, 682f, 70f, 380f, 612f);
            PanelKit.Fill(_side.gameObject, PanelKit.Round, PanelKit.PanelColor);
            _detail = PanelKit.Label(_side, "", PanelKit.Px(17), PanelKit.TextColor, TextAnchor.UpperLeft, false);
            // Long detail text is cut off rather than overflowing the pane, and shrinks first from
            // Px(17) down to 14.
            _detail.verticalOverflow = VerticalWrapMode.Truncate;
            _detail.resizeTextForBestFit = true;
            _detail.resizeTextMinSize = 14;
            _detail.resizeTextMaxSize = PanelKit.Px(17);
            PanelKit.Stretch(_detail.rectTransform, 16f, 14f, 16f, 14f);
        }

        /// <summary>A row of buttons: a horizontal group, width shared evenly.
        /// The tabs and the close button are both one of these.</summary>
        private static RectTransform Line(Transform parent, float x, float y, float width, float height, float spacing)
        {
            RectTransform row = PanelKit.NewRect("Line", parent);
            // Positions are given from the panel's top-left, with y measured downward, hence the
            // -y.
            PanelKit.Anchor(row, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f),
                            new Vector2(x, -y), new Vector2(width, height));
            HorizontalLayoutGroup hlg = row.gameObject.AddComponent<HorizontalLayoutGroup>();
            hlg.spacing = spacing;
            hlg.childControlWidth = true;
            hlg.childControlHeight = true;
            // With forced expansion, every button in the row gets an equal share of its width.
            hlg.childForceExpandWidth = true;
            hlg.childForceExpandHeight = true;
            hlg.childAlignment = TextAnchor.MiddleLeft;
            return row;
        }

        /// <summary>Once a second: the detail pane re-reads, and the next pane
        /// rebuilds when its step changed.</summary>
        private static void Tick()
        {
            // A tick can still arrive after Close nulled _panel, before the destroy lands.
            if (_panel == null) return;
            // On the powers tab only the detail text is rewritten each second, so cooldowns and
            // Megin there stay current. The cards are rebuilt only on a click or a Refresh.
            if (_tab == TabPowers && _detail != null)
            {
                _detail.text = Detail(Player.m_localPlayer);
                return;
            }
            // The next pane is rebuilt only when the current step's line differs from the one it
            // was built from. The quests tab is not refreshed by ticks.
            if (_tab == TabNext && !string.Equals(NextStep.Line(Player.m_localPlayer), _shownNext, StringComparison.Ordinal))
                Refresh();
        }

        internal static void Refresh()
        {
            Player player = Player.m_localPlayer;
            // Refresh is called from buttons and ticks too, so it checks again that the panel and
            // player still exist.
            if (_panel == null || player == null) return;

            // Tab buttons are recreated on every refresh, so the selected-state highlight always
            // follows _tab.
            PanelKit.Clear(_tabs);
            foreach (string t in Tabs)
            {
                // A per-iteration copy for the click handler to capture.
                string picked = t;
                PanelKit.MakeButton(_tabs, TextApi.T("lodgew_book_tab_" + t), _tab == t, () =>
                {
                    _tab = picked;
                    // Clearing the pick lets Powers choose its default card again for the new
                    // view.
                    _picked = "";
                    Refresh();
                    // 1 is the top in ScrollRect's normalised position, so a new tab starts
                    // scrolled up.
                    if (_scroll != null) _scroll.verticalNormalizedPosition = 1f;
                });
            }

            bool pane = _tab == TabPowers;
            // With the side pane shown, the body box narrows from 1044 to 652. It then ends at 18
            // + 652 = 670, leaving 12 units before the side pane at 682.
            _side.gameObject.SetActive(pane);
            ((RectTransform)_scrollRect.parent).sizeDelta = new Vector2(pane ? 652f : 1044f, 612f);

            PanelKit.Clear(_content);
            // Any tab other than quests or powers falls to the next pane.
            switch (_tab)
            {
                case TabQuests:
                    Quests(player);
                    break;
                case TabPowers:
                    Powers(player);
                    break;
                default:
                    Next(player);
                    break;
            }
        }

        // -------------------------------------------------------------- panes

        private static Text Para(string text, int size, Color color)
        {
            return PanelKit.Label(_content, text, PanelKit.Px(size), color, TextAnchor.UpperLeft, false);
        }

        private static void Head(string text)
        {
            Text heading = PanelKit.Label(_content, text, PanelKit.Px(22), PanelKit.Gold, TextAnchor.LowerLeft, true);
            // Fixed height of the font size plus 12, with flexible width, so headings keep their
            // spacing in the vertical layout.
            PanelKit.Sized(heading, -1f, PanelKit.Px(22) + 12f, 1f);
        }

        private static RectTransform Box(Color color)
        {
            RectTransform box = PanelKit.Column(_content, 4f);
            PanelKit.Fill(box.gameObject, PanelKit.Round, color);
            // The inner padding sits inside the 14-unit content padding, so box text is indented
            // 28 from the scroll edge.
            box.GetComponent<VerticalLayoutGroup>().padding = new RectOffset(14, 14, 10, 12);
            return box;
        }

        /// <summary>Family Wheel table, shown above the card grid.</summary>
        private static void WheelBox(Player player, Affinity own)
        {
            // No table until the wheel rules are on and the player has an affinity.
            if (!WheelRules.Active || own == Affinity.None) return;
            Affinity between = (Affinity)Lodge.State(player).between;
            RectTransform box = Box(PanelKit.Card);
            In(box, TextApi.T("lodge_wheel_title"), 22, PanelKit.Gold, true);
            // Four lines of text. A '|' splits a line into two families, so six families are
            // shown: one, two, two, then one.
            foreach (string row in new[] { "styrkr", "skot|hamr", "stjorn|smid", "odr" })
            {
                List<string> cells = new List<string>();
                foreach (string family in row.Split('|'))
                {
                    // Each cell's percent comes from the player's own affinity, the stored
                    // "between" affinity, and that family.
                    int point = WheelRules.Percent(own, between, family);
                    string cell = Glossary.Affinity(family) + " " + point.ToString() + "%";
                    // The cell is bolded when it is the player's own family, or when it maps to
                    // the between affinity.
                    cells.Add(family == Budget.FamilyOf(own) || WheelRules.Of(family) == between ? "<b>" + cell + "</b>" : cell);
                }
                // Cells are spaced with a run of blanks, and the line is centred so the pairs read
                // as columns.
                Text line = In(box, string.Join("          ", cells.ToArray()), 17, PanelKit.TextColor);
                line.alignment = TextAnchor.UpperCenter;
                line.supportRichText = true;
            }
            // The footnote names the between family when there is one, and otherwise shows a
            // general note.
            In(box, between != Affinity.None
                ? TextApi.T("lodge_wheel_between", Glossary.Affinity(Budget.FamilyOf(between)))
                : TextApi.T("lodge_wheel_note"), 15, PanelKit.Muted);
        }

        /// <summary>A line inside a box.</summary>
        private static Text In(RectTransform box, string text, int size, Color color, bool heading = false)
        {
            return PanelKit.Label(box, text, PanelKit.Px(size), color, TextAnchor.UpperLeft, heading);
        }

        private static void Next(Player player)
        {
            // The line shown is recorded so Tick can tell when the step has changed.
            StepView next = NextStep.Now(player);
            _shownNext = next != null ? next.Line : "";

            RectTransform box = Box(PanelKit.Card);
            In(box, TextApi.T("lodgew_next_title"), 22, PanelKit.Gold, true);
            if (next == null)
            {
                In(box, TextApi.T("lodgew_next_free"), 19, PanelKit.TextColor);
            }
            else
            {
                if (next.Quest && next.Title.Length > 0)
                    In(box, next.Title, 17, PanelKit.GoldLit);
                In(box, next.Line, 19, PanelKit.TextColor);

                StringBuilder facts = new StringBuilder();
                // Progress appears only for counted steps; a need of 1 shows no "1 / 1".
                if (next.Need > 1)
                    facts.Append(TextApi.T("lodgew_book_progress", next.Have, next.Need));
                // Distance is shown only when the step has a place and is not Warm. It is rounded
                // on the ground plane, so height is ignored.
                if (next.HasWhere && !next.Warm)
                {
                    // Facts are joined on one muted line, separated by three spaces.
                    if (facts.Length > 0) facts.Append("   ");
                    facts.Append(TextApi.T("lodgew_book_far", Mathf.RoundToInt(Utils.DistanceXZ(player.transform.position, next.Where))));
                }
                if (next.Extra.Length > 0)
                {
                    if (facts.Length > 0) facts.Append("   ");
                    facts.Append(next.Extra);
                }
                if (facts.Length > 0) In(box, facts.ToString(), 15, PanelKit.Muted);
            }

            // The hunt block sits between the current step and the onboarding checklist.
            Licence(player);

            Head(TextApi.T("lodgew_onboard_head"));
            Para(TextApi.T("lodgew_onboard_about"), 17, PanelKit.TextColor);
            RectTransform list = Box(PanelKit.PanelColor);
            int number = 1;
            bool current = false;
            foreach (KeyValuePair<string, bool> item in NextStep.Checklist(player))
            {
                // Only the first unfinished item gets the arrow. Once one is marked, current stays
                // true for every later item. With values true, false, false the lines read [x] 1,
                // [>] 2, [  ] 3.
                bool mark = !item.Value && !current;
                current |= mark;
                string boxMark = item.Value ? "[x] " : mark ? "[>] " : "[  ] ";
                In(list, boxMark + number.ToString() + ". " + item.Key, 17,
                    item.Value ? PanelKit.Muted : mark ? PanelKit.GoldLit : PanelKit.TextColor);
                number++;
            }
            Head(TextApi.T("lodgew_onboard_use_head"));
            Para(TextApi.T("lodgew_onboard_use"), 17, PanelKit.TextColor);
            // The hint names the key bound to the book, or a "no key" text when none is set.
            Para(TextApi.T("lodgew_onboard_keys", Name(LodgeSettings.BookKey)), 15, PanelKit.Muted);
        }

        /// <summary>Hunt card block: yours once licensed, the Hunt Thing's while
        /// it is up and you are not.</summary>
        private static void Licence(Player player)
        {
            // A licensed player sees their own card; the Hunt Thing's status is shown only to the
            // unlicensed.
            if (HuntSettings.LicenseOn && HuntNet.Licensed)
            {
                RectTransform box = Box(PanelKit.Card);
                In(box, TextApi.T("lodgeh_book_head"), 22, PanelKit.Gold, true);
                In(box, TextApi.T("lodgeh_book_licensed", HuntRules.Number(HuntNet.Mine.number), HuntNet.Mine.name), 17, PanelKit.TextColor);
                // The show button closes the book before opening the licence card, so the two
                // never stack.
                PanelKit.Sized(PanelKit.MakeButton(PanelKit.Row(box, 38f), TextApi.T("lodgeh_menu_show"), false,
                    () => { Close(); LicenseCard.ShowMine(); }), 260f, 36f, 0f);
                return;
            }
            // Neither block is shown when the player is unlicensed and the Hunt Thing is off.
            if (!HuntSettings.ThingOn) return;
            RectTransform thing = Box(PanelKit.PanelColor);
            In(thing, TextApi.T("lodgeh_thing_name"), 22, PanelKit.Gold, true);
            In(thing, HuntTalk.Status(HuntNet.View), 17, PanelKit.TextColor);
        }

        private static string Name(ConfigEntry<KeyboardShortcut> entry)
        {
            // Name falls back to the "no key" text both for a null config entry and when KeyCheck
            // returns an empty name.
            string key = entry != null ? KeyCheck.Name(entry.Value) : "";
            return key.Length > 0 ? key : TextApi.T("lodgew_book_no_key");
        }

        private static void Quests(Player player)
        {
            Head(TextApi.T("lodgew_book_active"));
            int active = 0;
            QuestView view = QuestNet.View;
            // Runs missing their info or job are skipped and not counted as active.
            foreach (QuestRunner.Run run in NextStep.Runs)
            {
                if (run.Info == null || run.Job == null) continue;
                active++;
                RectTransform box = Box(PanelKit.Card);
                In(box, QuestText.JobTitle(run.Info, run.Job.tier, run.Job.seed), 19, PanelKit.Gold);
                int steps = run.Info.steps.Count;
                // Each step is resolved from the run's tier, seed and the quest view's megin, so
                // its wording matches how the run was rolled.
                for (int s = 0; s < steps; s++)
                {
                    QuestTask task = QuestRules.Resolve(run.Info, s, run.Job.tier, view.megin, run.Job.seed);
                    // With Step 1 of three steps: step 0 is done [x], step 1 is current [>], and
                    // step 2 is still open [  ]. A finished run marks every step done.
                    bool done = run.Done || s < run.Step;
                    bool now = !done && s == run.Step;
                    string line = QuestText.TaskLine(task);
                    // The counter is clamped to the need: progress 7 of need 5 reads "(5 / 5)".
                    // Single and timed tasks get no counter.
                    if (now && task != null && task.Need > 1 && !task.Timed)
                        line += "  (" + Mathf.Clamp(run.Progress, 0, task.Need).ToString() + " / " + task.Need.ToString() + ")";
                    In(box, (done ? "[x] " : now ? "[>] " : "[  ] ") + line, 17,
                        done ? PanelKit.Muted : now ? PanelKit.TextColor : PanelKit.Muted);
                }
                // A finished run gets a claim prompt and a failed one a warning. The two are
                // exclusive, with Done checked first.
                if (run.Done) In(box, "[>] " + TextApi.T("lodgew_next_claim"), 17, PanelKit.GoldLit);
                else if (run.Failed) In(box, TextApi.T("lodgew_next_failed"), 17, PanelKit.Warn);
                StepView here = NextStep.Of(run, player);
                if (here != null && here.Extra.Length > 0) In(box, here.Extra, 15, PanelKit.Muted);
            }
            // The empty-state text tells apart quests being off and merely having none running.
            if (active == 0)
                Para(TextApi.T(QuestSettings.On ? "lodgew_book_no_quests" : "lodgew_book_quests_off"), 17, PanelKit.Muted);

            Head(TextApi.T("lodgew_book_done"));
            List<string> reads = QuestJournal.Titles(player);
            RectTransform finished = Box(PanelKit.PanelColor);
            // Detailed records come only from the quest view, once quests are on and the view is
            // ready.
            if (QuestSettings.On && QuestNet.Ready)
            {
                // The exam counts as passed either from the view's exam state 2 or from a rank of
                // at least Sveinn.
                if (view.examState == 2 || Lodge.RankOf(player) >= Rank.Sveinn)
                    In(finished, "[x] " + TextApi.T("lodgeq_exam_title"), 17, PanelKit.TextColor);
                // The saga count is capped at its length: story 9 of 7 chapters reads 7 of 7.
                if (QuestBook.Story.Count > 0 && view.story > 0)
                    In(finished, "[x] " + TextApi.T("lodgew_book_saga", Mathf.Min(view.story, QuestBook.Story.Count), QuestBook.Story.Count), 17, PanelKit.TextColor);
                foreach (ChainInfo chain in QuestBook.Chains)
                {
                    // A chain is listed only once its recorded position reaches its step count.
                    if (QuestRules.ChainAt(view.chains, chain.id) >= chain.steps.Count)
                        In(finished, "[x] " + QuestText.Chain(chain.id) + "  " + QuestText.Elder(chain.elder), 17, PanelKit.TextColor);
                }
            }
            else if (Lodge.RankOf(player) >= Rank.Sveinn)
            {
                // No quest answer yet: the rank alone shows the trials are passed.
                In(finished, "[x] " + TextApi.T("lodgew_onboard_trials"), 17, PanelKit.TextColor);
            }
            foreach (string read in reads)
                In(finished, "[x] " + read, 17, PanelKit.TextColor);
            // When none of the lines above were added, a placeholder keeps the box from showing
            // empty.
            if (finished.childCount == 0)
                In(finished, TextApi.T("lodgew_book_none_done"), 17, PanelKit.Muted);
        }

        // --------------------------------------------------------- the powers

        private static void Powers(Player player)
        {
            Affinity own = Lodge.AffinityOf(player);
            Head(TextApi.T("lodgew_book_your_powers"));
            RectTransform cast = Grid();
            int open = Lodge.SlotsOpen(player);
            // Always four slot cards, whether or not a slot is open.
            for (int slot = 0; slot < 4; slot++)
            {
                PowerDef def = Caster.Find(player, slot);
                ShapeInfo shape = def != null ? Catalog.Shape(def.shape) : null;
                // Slot cards use "s:" ids, which Detail parses back to the slot index.
                string id = "s:" + slot.ToString();
                // With nothing picked, the first filled slot becomes the pick, so the detail pane
                // opens on a real power.
                if (_picked.Length == 0 && shape != null) _picked = id;
                if (shape == null)
                {
                    // Empty slots below the open count read as free. Past it they say why they are
                    // shut and are drawn as locked.
                    string why = slot < open ? TextApi.T("lodgew_card_slot_free") : ShutWhy(player, slot);
                    Card(cast, id, null, TextApi.T("lodgew_card_slot", slot + 1), "", why, "", "", "", slot >= open);
                    continue;
                }
                // Filled slots show the cost and cooldown after the player's level, mastery and
                // other extras are applied.
                Built built = Resolve(player, def, own);
                string state = Status(player, slot, def);
                string numbers = TextApi.T("lodgew_card_numbers", Whole(built.MeginCost), Whole(built.Cooldown));
                string tags = Tags(shape, own, def);
                Card(cast, id, shape, Caster.NameOf(def), Category(shape), TextApi.T(Glossary.ShapeKey(shape.id, "desc")), numbers, state, tags, false);
            }

            WheelBox(player, own);

            Head(TextApi.T("lodgew_book_all_powers"));
            Para(TextApi.T("lodgew_book_all_powers_note"), 15, PanelKit.Muted);
            RectTransform others = Grid();
            foreach (ShapeInfo other in Catalog.Shapes)
            {
                // Catalog cards list only shapes that pass all four filters.
                if (other == null || !other.v1 || !Shapes.Knows(other) || !ShapeGate.Shown(other))
                    continue;
                string id = "c:" + other.id;
                // With no filled slot picked, the first listed catalog shape becomes the pick.
                if (_picked.Length == 0) _picked = id;
                // An empty lock reason means the shape is available, and the card shows the "open"
                // text.
                string locked = Lock(player, other, own);
                // Catalog numbers are the shape's base megin and cooldown, not the resolved values
                // the slot cards show.
                string numbers = TextApi.T("lodgew_card_numbers", Whole(other.megin), Whole(other.cooldown));
                Card(others, id, other, Glossary.Shape(other.id), Category(other), TextApi.T(Glossary.ShapeKey(other.id, "desc")),
                    numbers, locked.Length > 0 ? locked : TextApi.T("lodgew_card_open"), Tags(other, own, null), locked.Length > 0);
            }
            // The detail text is written after all cards, once _picked has its default.
            _detail.text = Detail(player);
        }

        private static RectTransform Grid()
        {
            RectTransform grid = PanelKit.NewRect("Grid", _content);
            GridLayoutGroup glg = grid.gameObject.AddComponent<GridLayoutGroup>();
            // At TextScale 1.2 a cell is 300 tall. Three columns take 3 x 200 + 2 x 10 = 620, just
            // under the 652 - 28 = 624 left inside the narrowed body.
            glg.cellSize = new Vector2(CardWide, CardTall * PanelKit.TextScale);
            glg.spacing = new Vector2(10f, 10f);
            glg.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            glg.constraintCount = 3;
            glg.childAlignment = TextAnchor.UpperLeft;
            return grid;
        }

        /// <summary>One catch as a card: a frame, a name, lines of words.
        /// Clicking one sets the detail pane to it.</summary>
        private static void Card(RectTransform grid, string id, ShapeInfo shape, string name,
            string category, string about, string numbers, string state, string tags, bool locked)
        {
            RectTransform card = PanelKit.NewRect("Card", grid);
            // Card ids are compared as strings, so the highlight survives a full rebuild.
            bool picked = _picked == id;
            Color accent = shape != null ? ToneOf(shape) : PanelKit.Gold;

            Image face = PanelKit.Fill(card.gameObject, PanelKit.Round, picked ? PanelKit.CardLit : PanelKit.Card);
            RectTransform ringRect = PanelKit.NewRect("Ring", card);
            PanelKit.Stretch(ringRect, 0f, 0f, 0f, 0f);
            // The picked card's ring uses the full accent colour. Others are faded: alpha 0.45
            // when open, 0.25 when locked.
            Image ring = PanelKit.Fill(ringRect.gameObject, PanelKit.RingSprite, picked ? accent : new Color(accent.r, accent.g, accent.b, locked ? 0.25f : 0.45f));
            ring.raycastTarget = false;

            Button button = card.gameObject.AddComponent<Button>();
            button.targetGraphic = face;
            ColorBlock cb = button.colors;
            cb.normalColor = Color.white;
            // The colour block tints the card face: slightly brighter on hover, darker when
            // pressed.
            cb.highlightedColor = new Color(1.15f, 1.15f, 1.15f, 1f);
            cb.pressedColor = new Color(0.9f, 0.9f, 0.9f, 1f);
            cb.selectedColor = Color.white;
            cb.colorMultiplier = 1f;
            button.colors = cb;
            // A click clears UI focus, stores this card's id, and rebuilds the whole pane, so
            // ring, face and detail all follow the pick.
            button.onClick.AddListener(() => { PanelKit.Unfocus(); _picked = id; Refresh(); });

            RectTransform col = PanelKit.Column(card, 2f);
            PanelKit.Stretch(col, 10f, 8f, 10f, 8f);

            // The icon and the name sit side by side, so the icon does not have
            // to be tall -- a tall group on every card starves the text.
            RectTransform head = PanelKit.Row(col, 40f);
            // Empty slot cards have no shape, so they get no icon and the default gold accent.
            Sprite icon = shape != null ? Icon(shape) : null;
            if (icon != null)
            {
                Image img = PanelKit.NewRect("Icon", head).gameObject.AddComponent<Image>();
                img.sprite = icon;
                img.preserveAspect = true;
                img.raycastTarget = false;
                img.color = locked ? new Color(1f, 1f, 1f, 0.45f) : Color.white;
                // The icon is 36 square inside the 40-tall head row.
                PanelKit.Sized(img, 36f, 36f, 0f);
            }
            RectTransform names = PanelKit.Column(head, 0f);
            PanelKit.Sized(names, -1f, 40f, 1f);
            // The name shrinks from Px(18) down to 14 to fit its 22-unit line.
            Text nameText = PanelKit.Label(names, name, PanelKit.Px(18), locked ? PanelKit.Muted : PanelKit.Gold,
                TextAnchor.LowerLeft, false);
            nameText.fontStyle = FontStyle.Bold;
            nameText.horizontalOverflow = HorizontalWrapMode.Wrap;
            nameText.verticalOverflow = VerticalWrapMode.Truncate;
            nameText.resizeTextForBestFit = true;
            nameText.resizeTextMinSize = 14;
            nameText.resizeTextMaxSize = PanelKit.Px(18);
            PanelKit.Sized(nameText, -1f, 22f, 1f);
            // Category is empty for empty slots and for shapes with no known family, and then no
            // subtitle line is added.
            if (category.Length > 0)
            {
                // The subtitle colour is the accent blended 35% toward plain text colour, or muted
                // when the card is locked.
                Text sub = PanelKit.Label(names, category, PanelKit.Px(14), locked ? PanelKit.Muted : Color.Lerp(accent, PanelKit.TextColor, 0.35f),
                    TextAnchor.UpperLeft, false);
                sub.verticalOverflow = VerticalWrapMode.Truncate;
                sub.horizontalOverflow = HorizontalWrapMode.Overflow;
                PanelKit.Sized(sub, -1f, 18f, 1f);
            }

            // The word-lines share the rest of the card.
            Text aboutText = PanelKit.Label(col, about, PanelKit.Px(15), locked ? PanelKit.Muted : PanelKit.TextColor,
                TextAnchor.UpperLeft, false);
            aboutText.verticalOverflow = VerticalWrapMode.Truncate;
            aboutText.resizeTextForBestFit = true;
            aboutText.resizeTextMinSize = 14;
            aboutText.resizeTextMaxSize = PanelKit.Px(15);
            // Fixed heights scaled by TextScale keep the text blocks proportional to the taller
            // cells Grid gives.
            PanelKit.Sized(aboutText, -1f, 80f * PanelKit.TextScale, 1f);

            if (numbers.Length > 0)
                PanelKit.Sized(PanelKit.Label(col, numbers, PanelKit.Px(15), PanelKit.GoldLit, TextAnchor.UpperLeft, false), -1f, 20f * PanelKit.TextScale, 1f);

            // Locked cards show their reason in the warning colour.
            Text stateText = PanelKit.Label(col, state, PanelKit.Px(14), locked ? PanelKit.Warn : PanelKit.TextColor,
                TextAnchor.UpperLeft, false);
            stateText.verticalOverflow = VerticalWrapMode.Truncate;
            stateText.resizeTextForBestFit = true;
            stateText.resizeTextMinSize = 14;
            stateText.resizeTextMaxSize = PanelKit.Px(14);
            PanelKit.Sized(stateText, -1f, 38f * PanelKit.TextScale, 1f);

            if (tags.Length > 0)
            {
                Text tagText = PanelKit.Label(col, tags, PanelKit.Px(14), PanelKit.Muted, TextAnchor.UpperLeft, false);
                tagText.verticalOverflow = VerticalWrapMode.Truncate;
                PanelKit.Sized(tagText, -1f, 20f * PanelKit.TextScale, 1f);
            }
        }

        /// <summary>A shape's tone: its art's rim and its line in the detail pane.
        /// One source for both, or a card and its words disagree.</summary>
        internal static Color ToneOf(ShapeInfo shape)
        {
            // A shape of the "all" family takes the tone of the player's own family. A family with
            // no matching affinity falls back to gold.
            Affinity family = AffinityOf(shape.family == "all" ? Budget.FamilyOf(Lodge.AffinityOf(Player.m_localPlayer)) : shape.family);
            return family != Affinity.None ? MeginFx.Tone(family) : PanelKit.Gold;
        }

        /// <summary>The catch's medallion: the bundle's family art
        /// (MPL_Icon_Aff_<cap>), cached. Null when the bundle did not load or
        /// the shape has no family.</summary>
        private static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>(StringComparer.Ordinal);

        private static Sprite Icon(ShapeInfo shape)
        {
            // Without the art bundle no icon is drawn, and nothing is cached.
            if (!LodgeArt.HasBundle) return null;
            string family = shape.family;
            // As in ToneOf, "all" resolves to the player's own family, so these icons differ from
            // player to player.
            if (family == "all") family = Budget.FamilyOf(Lodge.AffinityOf(Player.m_localPlayer));
            Affinity affinity = AffinityOf(family);
            if (affinity == Affinity.None) return null;
            string asset = "MPL_Icon_Aff_" + Cap(Omen.Id(affinity));
            Sprite sprite;
            // A null load is cached as well, so a missing asset is looked up once rather than on
            // every card.
            if (!Icons.TryGetValue(asset, out sprite))
            {
                sprite = LodgeArt.Asset<Sprite>(asset);
                Icons[asset] = sprite;
            }
            return sprite;
        }

        private static string Cap(string id)
        {
            // Upper-cases only the first letter: "odr" becomes "Odr"; null or empty gives "".
            return string.IsNullOrEmpty(id) ? "" : char.ToUpperInvariant(id[0]) + id.Substring(1);
        }

        internal static Affinity AffinityOf(string family)
        {
            // Walks the enum from Styrkr through Odr and assumes those values are contiguous. A
            // family that matches none gives None.
            for (Affinity f = Affinity.Styrkr; f <= Affinity.Odr; f++)
                if (Budget.FamilyOf(f) == family) return f;
            return Affinity.None;
        }

        private static string Category(ShapeInfo shape)
        {
            // The "all" family has its own label, since it maps to no single affinity.
            if (shape.family == "all") return TextApi.T("lodgew_cat_all");
            Affinity family = AffinityOf(shape.family);
            return family != Affinity.None
                ? Progression.AffinityName(family) + ", " + TextApi.T("lodgew_cat_" + shape.family)
                : "";
        }

        private static string Tags(ShapeInfo shape, Affinity own, PowerDef def)
        {
            // The kind tag always comes first; the others are added in order and joined by three
            // spaces.
            List<string> tags = new List<string> { TextApi.T("lodgew_tag_" + shape.kind) };
            if (shape.pvp) tags.Add(TextApi.T("lodgew_tag_pvp"));
            if (def != null)
            {
                // For a slotted power, the element defaults to megin, and a key trigger is left
                // unstated.
                tags.Add(TextApi.T("lodge_element_" + (string.IsNullOrEmpty(def.element) ? "megin" : def.element) + "_name"));
                string trigger = string.IsNullOrEmpty(def.trigger) ? "key" : def.trigger;
                if (trigger != "key") tags.Add(TextApi.T("lodge_trigger_" + trigger + "_name"));
            }
            else if (own != Affinity.None)
            {
                // For a catalog shape, the player's percent in its family is shown only when above
                // zero.
                int points = Budget.FamilyPercent(own, shape.family);
                if (points > 0) tags.Add(TextApi.T("lodgew_tag_points", points));
            }
            return string.Join("   ", tags.ToArray());
        }

        /// <summary>Why another slot does not open here: no affinity yet, above
        /// this world's ceiling, or waiting on Megin level.</summary>
        private static string ShutWhy(Player player, int slot)
        {
            if (Lodge.AffinityOf(player) == Affinity.None) return TextApi.T("lodgew_card_lock_well");
            // The world's slot setting is clamped to 1 through 4: 6 gives 4, 0 gives 1. Without
            // the setting the ceiling is 4.
            int ceiling = LodgeSettings.PowerSlots != null ? Mathf.Clamp(LodgeSettings.PowerSlots.Value, 1, 4) : 4;
            // Slot indices start at 0, so with a ceiling of 2, slot 2 (the third) is over it.
            if (slot >= ceiling) return TextApi.T("lodgew_card_slot_world", ceiling);
            // Otherwise the slot waits on a level, named by SlotLevel.
            return TextApi.T("lodgew_card_slot_shut", SlotLevel(slot));
        }

        private static int SlotLevel(int slot)
        {
            // Finds the first level from 1 to 100 whose slot count exceeds this index. A slot
            // never opened in that range reports 100.
            for (int level = 1; level <= 100; level++)
                if (Budget.Slots(level) > slot) return level;
            return 100;
        }

        private static string Whole(float value)
        {
            // Rounded with Unity's RoundToInt, where halves go to the even number (2.5 gives 2),
            // and printed culture-neutral.
            return Mathf.RoundToInt(value).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Cast's own resolve: every extra a player's Megin earned is
        /// counted.</summary>
        private static Built Resolve(Player player, PowerDef def, Affinity own)
        {
            int level = LodgeNet.Level(player);
            LodgeState state = Lodge.State(player);
            // Passes the player's level, mastery rank for this power, and both Leidir values, so
            // the numbers match a real cast.
            return PowerRules.Resolve(def, own, level, Validation.MasteryRank(state, def, level), Leidir.Live(player), Leidir.Moment(player));
        }

        /// <summary>Why a card is shut to this player, or "" when it is open.</summary>
        internal static string Lock(Player player, ShapeInfo shape, Affinity own)
        {
            // Checks run from broadest to narrowest, and the first that fails supplies the reason:
            // rank, affinity, family share, mastery, then cost.
            if (Lodge.RankOf(player) < Rank.Veidimadr) return TextApi.T("lodgew_card_lock_wake");
            if (own == Affinity.None) return TextApi.T("lodgew_card_lock_well");
            if (Budget.FamilyPercent(own, shape.family) <= 0) return TextApi.T("lodgew_card_lock_odr");
            LodgeState state = Lodge.State(player);
            int level = Lodge.MeginLevel(player);
            // A master shape stays locked while the bonus is zero or less for each of the four
            // slots 0 to 3.
            if (shape.master && Validation.Bonus(state, 0, level) <= 0 && Validation.Bonus(state, 1, level) <= 0
                && Validation.Bonus(state, 2, level) <= 0 && Validation.Bonus(state, 3, level) <= 0)
            {
                return TextApi.T("lodgew_card_lock_master");
            }
            // A key-triggered Megin probe prices the shape at its plainest setup.
            PowerDef probe = new PowerDef { slot = 0, shape = shape.id, trigger = "key", element = "megin" };
            // A shape that needs an element is priced with the first one other
            // than plain Megin.
            if (shape.element == "need")
                foreach (ElementInfo element in Catalog.Elements)
                    if (element != null && element.id != "megin") { probe.element = element.id; break; }
            int cost = Budget.Cost(probe, own);
            // When the cost exceeds what the current level allows, the first higher level that
            // allows it is named. With cost 12 and Allowed reaching 12 first at level 14, the text
            // reads level 14.
            if (cost > Budget.Allowed(level))
            {
                for (int l = level + 1; l <= 100; l++)
                    if (Budget.Allowed(l) >= cost) return TextApi.T("lodgew_card_lock_level", l);
                // When no level up to 100 allows the cost, the reason quotes the cost itself.
                return TextApi.T("lodgew_card_lock_points", cost);
            }
            return "";
        }

        /// <summary>Why this catch will not go off right now, or that it will.</summary>
        internal static string Status(Player player, int slot, PowerDef def)
        {
            // Reasons come in priority order: unapproved, cooling, blocked, auto-triggered, no
            // key, key state, then ready.
            if (!LodgeNet.Approved(slot)) return TextApi.T("lodge_cast_unapproved");
            float cooling = Caster.CooldownLeft(slot);
            // The time left is rounded up, so 0.2 seconds still reads 1.
            if (cooling > 0f) return TextApi.T("lodgew_card_cooling", Mathf.CeilToInt(cooling));
            string why = Caster.Blocked(slot);
            // A block reason is turned into words together with the power's definition.
            if (why.Length > 0) return OathChecks.Words(why, def);
            string trigger = string.IsNullOrEmpty(def.trigger) ? "key" : def.trigger;
            if (trigger != "key") return TextApi.T("lodgew_card_auto", TextApi.T("lodge_trigger_" + trigger + "_name"));
            // Free but keyless: the slot has no key bound.
            if (NextStep.KeyFree(slot)) return TextApi.T("lodgew_card_no_key", slot + 1);
            string got = KeyCheck.Words(slot);
            // Ready names the bound key unless KeyCheck has something to say about it.
            return got.Length > 0 ? got : TextApi.T("lodgew_card_ready", KeyCheck.Name(CastSettings.Keys[slot].Value));
        }

        /// <summary>The detail pane: whatever the last card picked, in words.</summary>
        private static string Detail(Player player)
        {
            if (player == null) return "";
            Affinity own = Lodge.AffinityOf(player);
            StringBuilder text = new StringBuilder();

            int slot;
            // Slot ids "s:<n>" parse back to a slot index. Anything else falls through to the
            // catalog branch.
            if (_picked.StartsWith("s:", StringComparison.Ordinal) && int.TryParse(_picked.Substring(2), out slot))
            {
                PowerDef def = Caster.Find(player, slot);
                ShapeInfo shape = def != null ? Catalog.Shape(def.shape) : null;
                // A slot emptied since the pick shows the free or shut reason instead of details.
                if (shape == null)
                {
                    int open = Lodge.SlotsOpen(player);
                    text.Append(TextApi.T("lodgew_card_slot", slot + 1)).Append("\n\n");
                    text.Append(slot < open ? TextApi.T("lodgew_detail_slot_free") : ShutWhy(player, slot));
                    return text.ToString();
                }
                Built built = Resolve(player, def, own);
                text.Append(Caster.NameOf(def)).Append('\n');
                text.Append(Glossary.Shape(shape.id)).Append(", ").Append(Category(shape)).Append("\n\n");
                text.Append(TextApi.T(Glossary.ShapeKey(shape.id, "desc"))).Append("\n\n");
                // Cost, cooldown and the combat numbers come from the same resolve the card used.
                Facts(text, built);
                text.Append(TextApi.T("lodgew_detail_element",
                    TextApi.T("lodge_element_" + (string.IsNullOrEmpty(def.element) ? "megin" : def.element) + "_name"))).Append('\n');
                string trigger = string.IsNullOrEmpty(def.trigger) ? "key" : def.trigger;
                text.Append(TextApi.T("lodgew_detail_trigger", TextApi.T("lodge_trigger_" + trigger + "_name"))).Append('\n');
                // Only key-triggered powers name a key, using the slot's cast key setting.
                if (trigger == "key")
                    text.Append(TextApi.T("lodgew_detail_key", Name(CastSettings.Keys[slot]), slot + 1)).Append('\n');
                // A null or empty oath list adds no line.
                if (def.oaths != null && def.oaths.Count > 0)
                {
                    List<string> oaths = new List<string>();
                    foreach (string oath in def.oaths) oaths.Add(TextApi.T("lodge_oath_" + oath + "_name"));
                    text.Append(TextApi.T("lodge_build_bound", string.Join(", ", oaths.ToArray()))).Append('\n');
                }
                text.Append('\n').Append(Status(player, slot, def));
                // The 0.001 margin keeps float noise from flagging a power the player can just
                // afford: Megin 19.9995 against cost 20 passes. The shortfall text rounds the cost
                // up, so 19.2 reads 20.
                if (Lodge.Megin + 0.001f < built.MeginCost)
                    text.Append('\n').Append(TextApi.T("lodge_cast_no_megin", Mathf.CeilToInt(built.MeginCost)));
                return text.ToString();
            }

            // Anything that is neither a slot id nor a known catalog shape, including an empty
            // pick, gets the "pick a card" hint.
            ShapeInfo other = _picked.StartsWith("c:", StringComparison.Ordinal)
                ? Catalog.Shape(_picked.Substring(2)) : null;
            if (other == null)
                return TextApi.T("lodgew_detail_pick");
            text.Append(Glossary.Shape(other.id)).Append('\n');
            text.Append(Category(other)).Append("\n\n");
            text.Append(TextApi.T(Glossary.ShapeKey(other.id, "desc"))).Append("\n\n");
            // The preview resolves a key-triggered Megin version at mastery 0, with level raised
            // to at least 1, so a level-0 player still sees level-1 numbers.
            Built preview = PowerRules.Resolve(
                new PowerDef { slot = 0, shape = other.id, trigger = "key", element = "megin" },
                own, Mathf.Max(1, LodgeNet.Level(player)), 0);
            Facts(text, preview);
            // The points line appears only when the player has an affinity with a positive share
            // in this family.
            if (own != Affinity.None && Budget.FamilyPercent(own, other.family) > 0)
                text.Append(TextApi.T("lodgew_detail_points", other.cost, Budget.FamilyPercent(own, other.family))).Append('\n');
            string locked = Lock(player, other, own);
            text.Append('\n').Append(locked.Length > 0 ? locked : TextApi.T("lodgew_card_open"));
            return text.ToString();
        }

        /// <summary>What a catch would cost and do, at the player's own level.</summary>
        private static void Facts(StringBuilder text, Built built)
        {
            // Cost and cooldown always come first. The other lines appear only when their value is
            // above zero.
            text.Append(TextApi.T("lodge_build_stats", Whole(built.MeginCost), Whole(built.Cooldown))).Append('\n');
            if (built.Damage > 0f)
            {
                // Damage is per hit when more than one shot goes out. Count 3 with Twin gives 6
                // aimed shots, and the "each" wording is used.
                int aimed = built.Count * (built.Twin ? 2 : 1);
                text.Append(aimed > 1 ? TextApi.T("lodge_build_damage_each", Whole(built.Damage), aimed) : TextApi.T("lodge_build_damage", Whole(built.Damage))).Append('\n');
            }
            if (built.Range > 0f) text.Append(TextApi.T("lodge_build_range", Whole(built.Range))).Append('\n');
            if (built.Radius > 0f) text.Append(TextApi.T("lodge_build_radius", Whole(built.Radius))).Append('\n');
            if (built.Time > 0f) text.Append(TextApi.T("lodge_build_time", Whole(built.Time))).Append('\n');
        }

        /// <summary>Closes on Escape or the pad's B, ticks once a second, and
        /// forgets the panel when it is destroyed.</summary>
        private sealed class Driver : MonoBehaviour
        {
            /// <summary>
            /// Time of the next tick. It starts at 0, so the first Update ticks at once.
            /// </summary>
            private float _next;

            private void Update()
            {
                // Closing on Escape or B returns at once, so no tick runs on a panel that is going
                // away.
                if (Input.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB"))
                {
                    Close();
                    return;
                }
                // Unscaled time keeps ticks running when the game's time scale is zero.
                if (Time.unscaledTime >= _next)
                {
                    _next = Time.unscaledTime + 1f;
                    Tick();
                }
            }

            private void OnDestroy()
            {
                // Reports the destroy, so the static pointers are dropped even when the scene, not
                // Close, removed the panel.
                Gone(gameObject);
            }
        }
    }
}
