using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Managers;
using MidgardPlus.Api;
using UnityEngine;
using UnityEngine.UI;

namespace MidgardPlus.Lodge
{
    // Megin's Book (Meginbok): your standing, your next step, your trials and your powers
    // in one place, written for someone who has never played this: modes and triggers are
    // named in plain words, and a number always means something you were shown next to it.
    //
    // Ui-only like the talk menu. Everything the book shows is already correct in its own
    // place; this screen reads and arranges, it sends nothing to anyone.
    public static class MeginBook
    {
        // The three pages.
        internal const string TabNext = "next";
        internal const string TabQuests = "quests";
        internal const string TabPowers = "powers";
        private static readonly string[] Tabs = { TabNext, TabQuests, TabPowers };

        // Design size in pixels; PanelFit fits it to the screen.
        private const float Width = 1080f;
        private const float Height = 700f;
        private const float CardWide = 200f;
        private const float CardTall = 250f;

        // The open page and the picked card.
        private static string _tab = TabNext;
        private static string _picked = "";
        // The step in view last refresh. The book is rebuilt when this moves, because without it
        // the page waits behind the refresh timer and a freshly earned step shows up late.
        private static string _shownNext = "";

        private static GameObject _panel;
        private static RectTransform _tabs;
        private static RectTransform _content;
        private static ScrollRect _scroll;
        private static RectTransform _side;
        private static Text _detail;
        private static RectTransform _scrollRect;

        // The book grabs the mouse and must give it back, so what it took is only given back when
        // what it took is still what it would give back.
        private static bool _holding;

        // Sprites loaded from the art bundle, cached by name.
        private static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>(System.StringComparer.Ordinal);

        public static bool IsOpen => _panel != null;

        // Open on the page last opened, which is the next step the first time.
        public static void Toggle()
        {
            if (IsOpen) Close();
            else Open(_tab);
        }

        public static void Open(string tab)
        {
            if (Player.m_localPlayer == null || !Lodge.On || GUIManager.CustomGUIFront == null
                || GUIManager.IsHeadless()) return;
            // An unknown tab name keeps the previous page instead of failing, so Toggle and any
            // caller passing a bad name still open something.
            if (System.Array.IndexOf(Tabs, tab) >= 0) _tab = tab;
            // Build runs once per opening; a second Open while showing only refreshes the existing
            // panel.
            if (_panel == null) Build();
            Refresh();
        }

        public static void Close()
        {
            if (_panel != null)
            {
                var doomed = _panel;
                // The field is cleared before Destroy so that Driver.OnDestroy, which calls Gone,
                // finds no current panel and any later IsOpen check already reads closed.
                _panel = null;
                UnityEngine.Object.Destroy(doomed);
            }
            // Dropping every reference stops Refresh and Tick from touching widgets of a destroyed
            // panel; Refresh and Tick both return early on a null _panel.
            Forget();
            // Hold(false) is a no-op when the book holds nothing, so Close may run twice, or after
            // Gone, without releasing input it never blocked.
            Hold(false);
        }

        // Keys that leave a character (vanish, closing the world) give no close call.
        internal static void Step(float dt)
        {
            if (!Lodge.On || Player.m_localPlayer == null)
            {
                // Losing the player or turning the mod off closes the book here, since that path
                // never runs Close itself and would otherwise leave input blocked.
                if (IsOpen) Close();
                return;
            }
            if (LodgeSettings.BookKey == null) return;
            // While text is typed the key only opens nothing; it still closes an open book, so the
            // book cannot trap a player who is typing.
            if (Triggers.Typing() && !IsOpen) return;
            // The key is ignored while the talk menu or the quest board is open, so only one of
            // these screens holds the input at a time.
            if (Triggers.Down(LodgeSettings.BookKey.Value) && !TalkMenu.IsOpen && !QuestBoard.IsOpen)
                Toggle();
        }

        private static void Gone(GameObject panel)
        {
            // A driver left over from a rebuilt panel must not close the one that is showing: a
            // rebuild clears the page, and that must not close the book.
            if (_panel == panel || _panel == null) { _panel = null; Forget(); Hold(false); }
        }

        private static void Forget()
        {
            _tabs = null; _content = null; _scroll = null; _side = null; _detail = null;
            _scrollRect = null;
        }

        private static void Hold(bool want)
        {
            // The early return keeps BlockInput calls paired: repeated Hold(true) from rebuilds
            // never stacks a block, and repeated Hold(false) never releases one taken elsewhere.
            if (want == _holding) return;
            _holding = want;
            GUIManager.BlockInput(want);
        }

        // Build ------------------------------------------------------------

        private static void Build()
        {
            var front = GUIManager.CustomGUIFront.transform as RectTransform;

            var root = PanelKit.NewRect("MidgardPlusMeginBook", front);
            _panel = root.gameObject;
            PanelKit.Anchor(root, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(Width, Height));
            PanelFit.Apply(root, front, Width, Height);
            PanelKit.Fill(_panel, PanelKit.Round, PanelKit.Deep);
            // The glow comes first so the frame reads as lit from within, then a golden ring: the
            // page carries one decorated border rather than a flat grey rectangle.
            var glow = PanelKit.NewRect("Glow", root);
            PanelKit.Stretch(glow, 0f, 0f, 0f, 0f);
            var glowImage = glow.gameObject.AddComponent<Image>();
            glowImage.sprite = PanelKit.Glow;
            glowImage.color = PanelKit.Top;
            glowImage.raycastTarget = false;
            var border = PanelKit.NewRect("Border", root);
            PanelKit.Stretch(border, 0f, 0f, 0f, 0f);
            PanelKit.Fill(border.gameObject, PanelKit.RingSprite, PanelKit.Edge).raycastTarget = false;
            _panel.AddComponent<Driver>();
            Hold(true);

            var title = PanelKit.Label(root, TextApi.T("lodgew_book_title"), 30, PanelKit.Gold, TextAnchor.MiddleLeft, true);
            title.horizontalOverflow = HorizontalWrapMode.Overflow;
            PanelKit.Anchor(title.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(0f, 1f), new Vector2(22f, -10f), new Vector2(300f, 40f));

            _tabs = Line(root, 330f, 12f, 600f, 36f, 6f);

            // Closing is written, not shown as a bare X: a player must know what a button does
            // before pressing it.
            PanelKit.MakeButton(Line(root, 940f, 12f, 120f, 36f, 0f), TextApi.T("lodgew_menu_close"),
                false, Close);

            // A line under the tab row, so the screen shows where the header ends and the page begins.
            var rule = PanelKit.NewRect("Hairline", root);
            PanelKit.Anchor(rule, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, -58f), new Vector2(-20f, 2f));
            var ruleImage = rule.gameObject.AddComponent<Image>();
            ruleImage.sprite = PanelKit.Hairline;
            ruleImage.raycastTarget = false;

            _content = PanelKit.MakeScroll(PanelKit.Box(root, 18f, 70f, 1044f, 612f), out _scroll);
            _scrollRect = _scroll.transform as RectTransform;
            // MakeScroll sizes the viewport and hands back its content; the viewport is the view
            // rectangle, and it is anchored where it was asked to sit.
            PanelKit.Stretch(_scrollRect, 0f, 0f, 0f, 0f);
            var list = _content.GetComponent<VerticalLayoutGroup>();
            list.spacing = 8f;
            list.padding = new RectOffset(14, 14, 12, 14);

            // The detail pane: the chosen power's real numbers, the toll, and why it will or
            // will not fire. Beside the list rather than under it, so picking a card never
            // rewrites the list the player's eye is still on.
            _side = PanelKit.Box(root, 682f, 70f, 380f, 612f);
            PanelKit.Fill(_side.gameObject, PanelKit.Round, PanelKit.PanelColor);
            _detail = PanelKit.Label(_side, "", PanelKit.Px(17), PanelKit.TextColor, TextAnchor.UpperLeft);
            // Shrinks text that does not fit and grows it back when there is room.
            _detail.verticalOverflow = VerticalWrapMode.Truncate;
            _detail.resizeTextForBestFit = true;
            _detail.resizeTextMinSize = 14;
            _detail.resizeTextMaxSize = PanelKit.Px(17);
            PanelKit.Stretch(_detail.rectTransform, 16f, 14f, 16f, 14f);
        }

        private static RectTransform Line(Transform parent, float x, float y, float width, float height,
            float spacing)
        {
            var row = PanelKit.NewRect("Line", parent);
            PanelKit.Anchor(row, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(x, -y), new Vector2(width, height));
            var layout = row.gameObject.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = spacing;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = true;
            layout.childAlignment = TextAnchor.MiddleLeft;
            return row;
        }

        // Tabs -------------------------------------------------------------

        // Once a second: the power details and the next step changing without a tab change are
        // the two things a screen left open has to notice.
        private static void Tick()
        {
            if (_panel == null) return;
            // On the powers page only the detail text is rewritten each second, not the cards, so
            // the cooldown count updates without rebuilding the grid or losing the scroll
            // position.
            if (_tab == TabPowers && _detail != null)
                _detail.text = Detail(Player.m_localPlayer);
            // The next step moves while the book is open, and it lives on the page itself: without
            // this the page only caught up at the refresh timer.
            else if (_tab == TabNext && !string.Equals(NextStep.Line(Player.m_localPlayer), _shownNext, System.StringComparison.Ordinal))
                Refresh();
        }

        internal static void Refresh()
        {
            var player = Player.m_localPlayer;
            if (_panel == null || player == null) return;

            PanelKit.Clear(_tabs);
            foreach (var entry in Tabs)
            {
                // The loop variable is copied so each button's closure keeps its own tab name.
                var picked = entry;
                PanelKit.MakeButton(_tabs, TextApi.T("lodgew_book_tab_" + entry), _tab == entry, () =>
                {
                    _tab = picked;
                    // Switching tab clears the pick, so Powers chooses the first filled slot, or
                    // else the first catalogue shape, as the new default.
                    _picked = "";
                    Refresh();
                    // Scrolling back to the top after the rebuild, since a new page starting
                    // partway down would hide its heading.
                    if (_scroll != null) _scroll.verticalNormalizedPosition = 1f;
                });
            }

            bool powers = _tab == TabPowers;
            _side.gameObject.SetActive(powers);
            // The page narrows rather than stretches, so the cards keep their size and the detail
            // pane has room.
            var content = (RectTransform)_scrollRect.parent;
            // 652 plus the pane's 380 and the gaps fits the 1044 width used when the pane is
            // hidden.
            content.sizeDelta = new Vector2(powers ? 652f : 1044f, 612f);

            PanelKit.Clear(_content);
            switch (_tab)
            {
                case TabQuests: Quests(player); break;
                case TabPowers: Powers(player); break;
                default: Next(player); break;
            }
        }

        // Pages ------------------------------------------------------------

        private static Text Para(string text, int size, Color color)
        {
            return PanelKit.Label(_content, text, PanelKit.Px(size), color);
        }

        private static void Head(string text)
        {
            var head = PanelKit.Label(_content, text, PanelKit.Px(22), PanelKit.Gold, TextAnchor.LowerLeft, true);
            PanelKit.Sized(head, -1f, PanelKit.Px(22) + 12f);
        }

        private static RectTransform Box(Color color)
        {
            var box = PanelKit.Column(_content, 4f);
            PanelKit.Fill(box.gameObject, PanelKit.Round, color);
            box.GetComponent<VerticalLayoutGroup>().padding = new RectOffset(14, 14, 10, 12);
            return box;
        }

        private static Text In(RectTransform box, string text, int size, Color color, bool heading = false)
        {
            return PanelKit.Label(box, text, PanelKit.Px(size), color, TextAnchor.UpperLeft, heading);
        }

        // Pages ------------------------------------------------------------

        // The whole job: the step you are on, how far along it is, how to do the thing, and a
        // review of the starting lessons below it.
        private static void Next(Player player)
        {
            var step = NextStep.Now(player);
            // Stored as the same line Tick compares against; an empty string stands for no step,
            // matching the free message.
            _shownNext = step == null ? "" : step.Line;
            var box = Box(PanelKit.Card);
            In(box, TextApi.T("lodgew_next_title"), 22, PanelKit.Gold, heading: true);
            if (step == null)
                In(box, TextApi.T("lodgew_next_free"), 19, PanelKit.TextColor);
            else
            {
                if (step.Quest && step.Title.Length > 0)
                    In(box, step.Title, 17, PanelKit.GoldLit);
                In(box, step.Line, 19, PanelKit.TextColor);
                var progress = new StringBuilder();
                // A count of one would read as "0 / 1", so progress is only shown for steps
                // needing more than one.
                if (step.Need > 1)
                    progress.Append(TextApi.T("lodgew_book_progress", step.Have, step.Need));
                // Distance is shown only while the player is not yet close (Warm), measured on the
                // ground plane in whole units.
                if (step.HasWhere && !step.Warm)
                {
                    if (progress.Length > 0) progress.Append("   ");
                    progress.Append(TextApi.T("lodgew_book_far",
                        Mathf.RoundToInt(Utils.DistanceXZ(player.transform.position, step.Where))));
                }
                if (step.Extra.Length > 0)
                {
                    if (progress.Length > 0) progress.Append("   ");
                    progress.Append(step.Extra);
                }
                if (progress.Length > 0)
                    In(box, progress.ToString(), 15, PanelKit.Muted);
            }

            // The starting lessons, as a checklist to look back on.
            Head(TextApi.T("lodgew_onboard_head"));
            Para(TextApi.T("lodgew_onboard_about"), 17, PanelKit.TextColor);

            var steps = Box(PanelKit.PanelColor);
            int number = 1;
            bool marked = false;
            foreach (var entry in NextStep.Checklist(player))
            {
                // The next one uncompleted is named, not just left unmarked.
                bool current = !entry.Value && !marked;
                marked |= current;
                string box2 = entry.Value ? "[x] " : current ? "[>] " : "[  ] ";
                In(steps, box2 + number + ". " + entry.Key, 17,
                    entry.Value ? PanelKit.Muted : current ? PanelKit.GoldLit : PanelKit.TextColor);
                number++;
            }

            // A fresh character does not know modes or triggers by those words and should not have to.
            Head(TextApi.T("lodgew_onboard_use_head"));
            Para(TextApi.T("lodgew_onboard_use"), 17, PanelKit.TextColor);
            Para(TextApi.T("lodgew_onboard_keys", Name(LodgeSettings.BookKey)), 15, PanelKit.Muted);
        }

        private static string Name(ConfigEntry<KeyboardShortcut> entry)
        {
            var name = entry != null ? KeyCheck.Name(entry.Value) : "";
            return name.Length > 0 ? name : TextApi.T("lodgew_book_no_key");
        }

        // Quests: the open hunts with their progress, then what is already done and kept.
        private static void Quests(Player player)
        {
            Head(TextApi.T("lodgew_book_active"));
            int open = 0;
            var view = QuestNet.View;
            foreach (var run in NextStep.Runs)
            {
                // A run missing its info or its job cannot be drawn and is not counted toward
                // open.
                if (run.Info == null || run.Job == null) continue;
                open++;
                var card = Box(PanelKit.Card);
                In(card, QuestText.JobTitle(run.Info, run.Job.tier, run.Job.seed), 19, PanelKit.Gold);
                int total = run.Info.steps.Count;
                for (int i = 0; i < total; i++)
                {
                    var beat = QuestRules.Resolve(run.Info, i, run.Job.tier, view.megin, run.Job.seed);
                    // A finished run marks every step done, even those at or past run.Step.
                    bool done = run.Done || i < run.Step;
                    bool current = !done && i == run.Step;
                    string mark = done ? "[x] " : current ? "[>] " : "[  ] ";
                    var line = QuestText.TaskLine(beat);
                    // Timed steps and one-off steps show no count; the shown count is clamped into
                    // 0..Need so stale progress never reads past the goal.
                    if (current && beat != null && beat.Need > 1 && !beat.Timed)
                        line += "  (" + Mathf.Clamp(run.Progress, 0, beat.Need) + " / " + beat.Need + ")";
                    In(card, mark + line, 17, done ? PanelKit.Muted : current ? PanelKit.TextColor : PanelKit.Muted);
                }
                if (run.Done) In(card, "[>] " + TextApi.T("lodgew_next_claim"), 17, PanelKit.GoldLit);
                else if (run.Failed) In(card, TextApi.T("lodgew_next_failed"), 17, PanelKit.Warn);
                var step = NextStep.Of(run, player);
                if (step != null && step.Extra.Length > 0)
                    In(card, step.Extra, 15, PanelKit.Muted);
            }
            if (open == 0)
                Para(TextApi.T(QuestSettings.On ? "lodgew_book_no_quests" : "lodgew_book_quests_off"), 17, PanelKit.Muted);

            // What is done and kept: the first trial, the Megin Saga by chapter, the finished
            // Elder chains, then the journal's own titles.
            Head(TextApi.T("lodgew_book_done"));
            var done = QuestJournal.Titles(player);
            var doneCard = Box(PanelKit.PanelColor);
            // Quest state is read only when quests are on and the view has arrived; otherwise only
            // rank decides whether the first trial line shows.
            if (QuestSettings.On && QuestNet.Ready)
            {
                // The trial counts as done once passed, or once the rank it gives is held.
                if (view.examState == 2 || (int)Lodge.RankOf(player) >= (int)Rank.Ring1)
                    In(doneCard, "[x] " + TextApi.T("lodgeq_exam_title"), 17, PanelKit.TextColor);
                if (QuestBook.Story.Count > 0 && view.story > 0)
                    In(doneCard, "[x] " + TextApi.T("lodgew_book_saga",
                        Mathf.Min(view.story, QuestBook.Story.Count), QuestBook.Story.Count), 17, PanelKit.TextColor);
                foreach (var spine in QuestBook.Chains)
                {
                    bool whole = QuestRules.ChainAt(view.chains, spine.id) >= spine.steps.Count;
                    if (!whole) continue;
                    In(doneCard, "[x] " + QuestText.Chain(spine.id) + "  " + QuestText.Elder(spine.elder),
                        17, PanelKit.TextColor);
                }
            }
            else if ((int)Lodge.RankOf(player) >= (int)Rank.Ring1)
                In(doneCard, "[x] " + TextApi.T("lodgew_onboard_trials"), 17, PanelKit.TextColor);
            foreach (var title in done)
                In(doneCard, "[x] " + title, 17, PanelKit.TextColor);
            // An empty card would be a blank box, so a note fills it when no line was added above.
            if (doneCard.childCount == 0)
                In(doneCard, TextApi.T("lodgew_book_none_done"), 17, PanelKit.Muted);
        }

        private static void Powers(Player player)
        {
            var own = Lodge.AffinityOf(player);
            Head(TextApi.T("lodgew_book_your_powers"));

            var strip = Grid();
            int open = Lodge.SlotsOpen(player);
            // Four slots are always drawn; a slot at or past SlotsOpen shows as shut with the
            // level that opens it.
            for (int slot = 0; slot < 4; slot++)
            {
                var def = Caster.Find(player, slot);
                var kind = def != null ? Catalog.Shape(def.shape) : null;
                var id = "s:" + slot;
                // The first filled slot becomes the pick when nothing is picked, so the pane opens
                // on a real power.
                if (_picked.Length == 0 && kind != null) _picked = id;
                if (kind == null)
                {
                    var why = slot < open ? TextApi.T("lodgew_card_slot_free") : TextApi.T("lodgew_card_slot_shut", SlotLevel(slot));
                    Card(strip, id, null, TextApi.T("lodgew_card_slot", slot + 1), "", why, "", "", "", slot >= open);
                    continue;
                }
                var bindings = Resolve(player, def, own);
                var state = Status(player, slot, def);
                var numbers = TextApi.T("lodgew_card_numbers", Whole(bindings.MeginCost), Whole(bindings.Cooldown));
                var tags = Tags(kind, own, def);
                Card(strip, id, kind, Caster.NameOf(def), Category(kind),
                    TextApi.T("lodge_shape_" + kind.id + "_desc"), numbers, state, tags, false);
            }

            Head(TextApi.T("lodgew_book_all_powers"));
            Para(TextApi.T("lodgew_book_all_powers_note"), 15, PanelKit.Muted);
            var catalogue = Grid();
            // Every version-one power the player knows of; a shape still hidden (Shapes.Knows)
            // stays out of the catalogue.
            foreach (var kind in Catalog.Shapes)
            {
                if (kind == null || !kind.v1) continue;
                if (!Shapes.Knows(kind)) continue;
                var id = "c:" + kind.id;
                if (_picked.Length == 0) _picked = id;
                var why = Lock(player, kind, own);
                var numbers = TextApi.T("lodgew_card_numbers", Whole(kind.megin), Whole(kind.cooldown));
                Card(catalogue, id, kind, TextApi.T("lodge_shape_" + kind.id + "_name"), Category(kind),
                    TextApi.T("lodge_shape_" + kind.id + "_desc"), numbers,
                    why.Length > 0 ? why : TextApi.T("lodgew_card_open"), Tags(kind, own, null), why.Length > 0);
            }

            _detail.text = Detail(player);
        }

        private static RectTransform Grid()
        {
            var grid = PanelKit.NewRect("Grid", _content);
            var layout = grid.gameObject.AddComponent<GridLayoutGroup>();
            // Only the height scales with text size; three fixed columns of 200 plus gaps fit the
            // narrowed 652 page.
            layout.cellSize = new Vector2(CardWide, CardTall * PanelKit.TextScale);
            layout.spacing = new Vector2(10f, 10f);
            layout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            layout.constraintCount = 3;
            layout.childAlignment = TextAnchor.UpperLeft;
            return grid;
        }

        // One card: the mark of the shape, its name, what it does, the numbers that make it
        // strong or weak, and whether it is open today.
        private static void Card(RectTransform grid, string id, ShapeInfo shape, string name,
            string category, string about, string numbers, string state, string tags, bool locked)
        {
            var card = PanelKit.NewRect("Card", grid);
            var picked = _picked == id;
            // Material, not category: the face changes with what the player is looking at.
            var tone = shape != null ? ToneOf(shape) : PanelKit.Gold;
            // A curved stone panel with a ring in the shape's tone; the button works by relighting
            // the panel rather than replacing it.
            var back = PanelKit.Fill(card.gameObject, PanelKit.Round, picked ? PanelKit.CardLit : PanelKit.Card);
            var ring = PanelKit.NewRect("Ring", card);
            PanelKit.Stretch(ring, 0f, 0f, 0f, 0f);
            PanelKit.Fill(ring.gameObject, PanelKit.RingSprite,
                picked ? tone : new Color(tone.r, tone.g, tone.b, locked ? 0.25f : 0.45f)).raycastTarget = false;
            var button = card.gameObject.AddComponent<Button>();
            button.targetGraphic = back;
            var colors = button.colors;
            colors.normalColor = Color.white;
            // Components above 1 brighten the panel on hover, since the button tints its target by
            // multiplying.
            colors.highlightedColor = new Color(1.15f, 1.15f, 1.15f, 1f);
            colors.pressedColor = new Color(0.9f, 0.9f, 0.9f, 1f);
            colors.selectedColor = Color.white;
            colors.colorMultiplier = 1f;
            button.colors = colors;
            // Unfocus first so the button does not stay selected, then the rebuild redraws every
            // card's lit state.
            button.onClick.AddListener(() => { PanelKit.Unfocus(); _picked = id; Refresh(); });

            var column = PanelKit.Column(card, 2f);
            PanelKit.Stretch(column, 10f, 8f, 10f, 8f);

            // The image first, with the name written next to it rather than under it: the mark
            // is the easiest part of a card to know again. An empty slot has no mark.
            var top = PanelKit.Row(column, 40f);
            var image = shape != null ? Icon(shape) : null;
            if (image != null)
            {
                var art = PanelKit.NewRect("Icon", top);
                var mark = art.gameObject.AddComponent<Image>();
                mark.sprite = image;
                mark.preserveAspect = true;
                mark.raycastTarget = false;
                // A shape you may not draw yet is faded, so held and locked stay apart.
                mark.color = locked ? new Color(1f, 1f, 1f, 0.45f) : Color.white;
                PanelKit.Sized(mark, 36f, 36f, 0f);
            }
            var words = PanelKit.Column(top, 0f);
            PanelKit.Sized(words, -1f, 40f);
            var title = PanelKit.Label(words, name, PanelKit.Px(18), locked ? PanelKit.Muted : PanelKit.Gold,
                TextAnchor.LowerLeft);
            title.fontStyle = FontStyle.Bold;
            // It shrinks the type rather than trimming a name, so a long name stays whole.
            title.horizontalOverflow = HorizontalWrapMode.Wrap;
            title.verticalOverflow = VerticalWrapMode.Truncate;
            title.resizeTextForBestFit = true;
            title.resizeTextMinSize = 14;
            title.resizeTextMaxSize = PanelKit.Px(18);
            PanelKit.Sized(title, -1f, 22f);
            if (category.Length > 0)
            {
                var kind = PanelKit.Label(words, category, PanelKit.Px(14),
                    locked ? PanelKit.Muted : Color.Lerp(tone, PanelKit.TextColor, 0.35f), TextAnchor.UpperLeft);
                kind.verticalOverflow = VerticalWrapMode.Truncate;
                kind.horizontalOverflow = HorizontalWrapMode.Overflow;
                PanelKit.Sized(kind, -1f, 18f);
            }

            var text = PanelKit.Label(column, about, PanelKit.Px(15), locked ? PanelKit.Muted : PanelKit.TextColor);
            // Best fit shrinks the type so a long text stays inside its block.
            text.verticalOverflow = VerticalWrapMode.Truncate;
            text.resizeTextForBestFit = true;
            text.resizeTextMinSize = 14;
            text.resizeTextMaxSize = PanelKit.Px(15);
            PanelKit.Sized(text, -1f, 80f * PanelKit.TextScale);
            if (numbers.Length > 0)
                PanelKit.Sized(PanelKit.Label(column, numbers, PanelKit.Px(15), PanelKit.GoldLit), -1f, 20f * PanelKit.TextScale);
            var locality = PanelKit.Label(column, state, PanelKit.Px(14), locked ? PanelKit.Warn : PanelKit.TextColor);
            locality.verticalOverflow = VerticalWrapMode.Truncate;
            locality.resizeTextForBestFit = true;
            locality.resizeTextMinSize = 14;
            locality.resizeTextMaxSize = PanelKit.Px(14);
            PanelKit.Sized(locality, -1f, 38f * PanelKit.TextScale);
            if (tags.Length > 0)
            {
                var cost = PanelKit.Label(column, tags, PanelKit.Px(14), PanelKit.Muted);
                cost.verticalOverflow = VerticalWrapMode.Truncate;
                PanelKit.Sized(cost, -1f, 20f * PanelKit.TextScale);
            }
        }

        // The colour a shape's image is shown in: its material, read off its family, not the kind.
        internal static Color ToneOf(ShapeInfo shape)
        {
            // A shape open to every family takes its colour from the player's own affinity.
            string family = shape.family == "all" ? Budget.FamilyOf(Lodge.AffinityOf(Player.m_localPlayer)) : shape.family;
            var affinity = AffinityOf(family);
            return affinity == Affinity.None ? PanelKit.Gold : MeginFx.Tone(affinity);
        }

        // The shape's mark from the art bundle, one per affinity, cached by name. A shape open
        // to every family takes the player's own affinity.
        private static Sprite Icon(ShapeInfo shape)
        {
            if (!LodgeArt.HasBundle) return null;
            string family = shape.family;
            if (family == "all") family = Budget.FamilyOf(Lodge.AffinityOf(Player.m_localPlayer));
            var affinity = AffinityOf(family);
            if (affinity == Affinity.None) return null;
            string name = "MPL_Icon_Aff_" + Cap(Omen.Id(affinity));
            if (!Icons.TryGetValue(name, out var sprite))
            {
                sprite = LodgeArt.Asset<Sprite>(name);
                // A missing sprite is cached as well, so a failed lookup is not repeated every
                // refresh.
                Icons[name] = sprite;
            }
            return sprite;
        }

        private static string Cap(string id)
        {
            return string.IsNullOrEmpty(id) ? "" : char.ToUpperInvariant(id[0]) + id.Substring(1);
        }

        internal static Affinity AffinityOf(string family)
        {
            // None is 0; the loop runs the real affinities first to last by enum order.
            for (var affinity = Affinity.Styrkr; (int)affinity <= (int)Affinity.Fjolkynngr; affinity++)
                if (Budget.FamilyOf(affinity) == family) return affinity;
            return Affinity.None;
        }

        private static string Category(ShapeInfo shape)
        {
            if (shape.family == "all") return TextApi.T("lodgew_cat_all");
            var affinity = AffinityOf(shape.family);
            return affinity == Affinity.None ? "" : Progression.AffinityName(affinity) + ", " + TextApi.T("lodgew_cat_" + shape.family);
        }

        private static string Tags(ShapeInfo shape, Affinity own, PowerDef def)
        {
            var tags = new List<string> { TextApi.T("lodgew_tag_" + shape.kind) };
            if (shape.pvp) tags.Add(TextApi.T("lodgew_tag_pvp"));
            if (def != null)
            {
                tags.Add(TextApi.T("lodge_element_" + (string.IsNullOrEmpty(def.element) ? "megin" : def.element) + "_name"));
                var trigger = string.IsNullOrEmpty(def.trigger) ? "key" : def.trigger;
                if (trigger != "key") tags.Add(TextApi.T("lodge_trigger_" + trigger + "_name"));
            }
            else if (own != Affinity.None)
            {
                var points = Budget.FamilyPercent(own, shape.family);
                if (points > 0) tags.Add(TextApi.T("lodgew_tag_points", points));
            }
            return string.Join("   ", tags.ToArray());
        }

        private static int SlotLevel(int slot)
        {
            // Returns the first level whose slot count exceeds the index; 100 is the cap when no
            // level up to it opens the slot.
            for (int level = 1; level <= 100; level++)
                if (Budget.Slots(level) > slot) return level;
            return 100;
        }

        private static string Whole(float value)
        {
            // Invariant culture keeps the digits free of locale group separators.
            return Mathf.RoundToInt(value).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        // The build as it would fire right now, with every discount the caster really has.
        private static Built Resolve(Player player, PowerDef def, Affinity own)
        {
            int level = LodgeNet.Level(player);
            var state = Lodge.State(player);
            return PowerRules.Resolve(def, own, level, Validation.MasteryRank(state, def, level),
                Leidir.Live(player), Leidir.Moment(player));
        }

        // Why a shape may not be chosen right now, in the words the player acts on; "" means it
        // may be, because this game's own check found no reason to refuse the draw.
        internal static string Lock(Player player, ShapeInfo shape, Affinity own)
        {
            // The checks run from the most basic requirement up, so the player is told the first
            // thing to fix, not a later one.
            if (Lodge.RankOf(player) < Rank.Ring2) return TextApi.T("lodgew_card_lock_wake");
            if (own == Affinity.None) return TextApi.T("lodgew_card_lock_well");
            if (Budget.FamilyPercent(own, shape.family) <= 0) return TextApi.T("lodgew_card_lock_odr");

            var state = Lodge.State(player);
            int level = Lodge.MeginLevel(player);
            // A master shape needs a mastery bonus in at least one slot.
            if (shape.master && Validation.Bonus(state, 0, level) <= 0 && Validation.Bonus(state, 1, level) <= 0
                && Validation.Bonus(state, 2, level) <= 0 && Validation.Bonus(state, 3, level) <= 0)
                return TextApi.T("lodgew_card_lock_master");

            var probe = new PowerDef { slot = 0, shape = shape.id, trigger = "key", element = "megin" };
            // A shape needing an element is costed with the first catalogue element other than
            // megin, which stands in for any real one.
            if (shape.element == "need")
                foreach (var element in Catalog.Elements)
                    if (element != null && element.id != "megin") { probe.element = element.id; break; }

            int cost = Budget.Cost(probe, own);
            if (cost > Budget.Allowed(level))
            {
                // The lock names the first level up to 100 whose allowance covers the cost; past
                // that it states the raw cost instead.
                for (int up = level + 1; up <= 100; up++)
                    if (Budget.Allowed(up) >= cost) return TextApi.T("lodgew_card_lock_level", up);
                return TextApi.T("lodgew_card_lock_points", cost);
            }
            return "";
        }

        // Live status of one slot, in the words the player acts on.
        internal static string Status(Player player, int slot, PowerDef def)
        {
            // Order sets which single reason is shown: approval, then cooldown, then oath blocks,
            // then automatic triggers, then key setup.
            if (!LodgeNet.Approved(slot)) return TextApi.T("lodge_cast_unapproved");
            float wait = Caster.CooldownLeft(slot);
            // Rounded up, so 0.3 seconds left still reads as 1 rather than 0.
            if (wait > 0f) return TextApi.T("lodgew_card_cooling", Mathf.CeilToInt(wait));
            string oath = Caster.Blocked(slot);
            if (oath.Length > 0) return OathChecks.Words(oath, def);
            string trigger = string.IsNullOrEmpty(def.trigger) ? "key" : def.trigger;
            if (trigger != "key") return TextApi.T("lodgew_card_auto", TextApi.T("lodge_trigger_" + trigger + "_name"));
            if (NextStep.KeyFree(slot)) return TextApi.T("lodgew_card_no_key", slot + 1);
            var keys = KeyCheck.Words(slot);
            return keys.Length > 0 ? keys : TextApi.T("lodgew_card_ready", KeyCheck.Name(CastSettings.Keys[slot].Value));
        }

        // The side pane: the chosen power's real numbers, its element and trigger, the toll and
        // the standing reasons, or the chosen shape's cost and why it will or will not open.
        private static string Detail(Player player)
        {
            if (player == null) return "";
            var own = Lodge.AffinityOf(player);
            var text = new StringBuilder();
            // Picks are encoded "s:<slot>" for a held slot and "c:<shape id>" for a catalogue
            // shape; anything else falls through to the pick prompt.
            if (_picked.StartsWith("s:", System.StringComparison.Ordinal)
                && int.TryParse(_picked.Substring(2), out var slot))
            {
                var def = Caster.Find(player, slot);
                var kind = def != null ? Catalog.Shape(def.shape) : null;
                if (kind == null)
                {
                    int open = Lodge.SlotsOpen(player);
                    text.Append(TextApi.T("lodgew_card_slot", slot + 1)).Append("\n\n");
                    text.Append(slot < open ? TextApi.T("lodgew_detail_slot_free")
                        : TextApi.T("lodgew_card_slot_shut", SlotLevel(slot)));
                    return text.ToString();
                }

                var bindings = Resolve(player, def, own);
                text.Append(Caster.NameOf(def)).Append('\n');
                text.Append(TextApi.T("lodge_shape_" + kind.id + "_name")).Append(", ").Append(Category(kind)).Append("\n\n");
                text.Append(TextApi.T("lodge_shape_" + kind.id + "_desc")).Append("\n\n");
                Facts(text, bindings);
                text.Append(TextApi.T("lodgew_detail_element", TextApi.T("lodge_element_" +
                    (string.IsNullOrEmpty(def.element) ? "megin" : def.element) + "_name"))).Append('\n');
                var trigger = string.IsNullOrEmpty(def.trigger) ? "key" : def.trigger;
                text.Append(TextApi.T("lodgew_detail_trigger", TextApi.T("lodge_trigger_" + trigger + "_name"))).Append('\n');
                if (trigger == "key")
                    text.Append(TextApi.T("lodgew_detail_key", Name(CastSettings.Keys[slot]), slot + 1)).Append('\n');
                if (def.oaths != null && def.oaths.Count > 0)
                {
                    var names = new List<string>();
                    foreach (var oathId in def.oaths) names.Add(TextApi.T("lodge_oath_" + oathId + "_name"));
                    text.Append(TextApi.T("lodge_build_bound", string.Join(", ", names.ToArray()))).Append('\n');
                }
                text.Append('\n').Append(Status(player, slot, def));
                // The 0.001 slack stops float rounding from warning when megin equals the cost.
                if (Lodge.Megin + 0.001f < bindings.MeginCost)
                    text.Append('\n').Append(TextApi.T("lodge_cast_no_megin", Mathf.CeilToInt(bindings.MeginCost)));
                return text.ToString();
            }

            var shape = _picked.StartsWith("c:", System.StringComparison.Ordinal) ? Catalog.Shape(_picked.Substring(2)) : null;
            if (shape == null) return TextApi.T("lodgew_detail_pick");
            text.Append(TextApi.T("lodge_shape_" + shape.id + "_name")).Append('\n');
            text.Append(Category(shape)).Append("\n\n");
            text.Append(TextApi.T("lodge_shape_" + shape.id + "_desc")).Append("\n\n");
            var built = PowerRules.Resolve(
                new PowerDef { slot = 0, shape = shape.id, trigger = "key", element = "megin" },
                own, Mathf.Max(1, LodgeNet.Level(player)), 0);
            Facts(text, built);
            if (own != Affinity.None && Budget.FamilyPercent(own, shape.family) > 0)
                text.Append(TextApi.T("lodgew_detail_points", shape.cost, Budget.FamilyPercent(own, shape.family)))
                    .Append('\n');
            var why = Lock(player, shape, own);
            text.Append('\n').Append(why.Length > 0 ? why : TextApi.T("lodgew_card_open"));
            return text.ToString();
        }

        // The numbers of a build, each only when it is real.
        private static void Facts(StringBuilder text, Built built)
        {
            text.Append(TextApi.T("lodge_build_stats", Whole(built.MeginCost), Whole(built.Cooldown))).Append('\n');
            if (built.Damage > 0f)
            {
                // Twin doubles each cast's hit count: 3 casts twinned show as 6 hits of the stated
                // damage.
                int hits = built.Count * (built.Twin ? 2 : 1);
                text.Append(hits > 1 ? TextApi.T("lodge_build_damage_each", Whole(built.Damage), hits)
                    : TextApi.T("lodge_build_damage", Whole(built.Damage))).Append('\n');
            }
            if (built.Range > 0f) text.Append(TextApi.T("lodge_build_range", Whole(built.Range))).Append('\n');
            if (built.Radius > 0f) text.Append(TextApi.T("lodge_build_radius", Whole(built.Radius))).Append('\n');
            if (built.Time > 0f) text.Append(TextApi.T("lodge_build_time", Whole(built.Time))).Append('\n');
        }

        // Closes the book on Escape or the pad's back button, and ticks it once a second while
        // it is open.
        private sealed class Driver : MonoBehaviour
        {
            private float _next;

            private void Update()
            {
                if (Input.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB"))
                {
                    Close();
                    return;
                }
                // Unscaled time keeps the once-a-second tick running when the game's time scale is
                // paused or slowed.
                if (Time.unscaledTime >= _next)
                {
                    _next = Time.unscaledTime + 1f;
                    Tick();
                }
            }

            /// <summary>
            /// Passing the owning object lets Gone tell a stale panel's destruction from the live
            /// one.
            /// </summary>
            private void OnDestroy() { MeginBook.Gone(gameObject); }
        }
    }
}
