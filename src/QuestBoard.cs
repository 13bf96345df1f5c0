/*
 * Shows the local player's lodge quest board: one panel whose tab, picked row, sworn precautions
 * and one-line message are kept in static fields and survive between openings, while its UI
 * references are dropped each time the panel goes. Open checks the player, the settings, the rank
 * and whether QuestNet holds a view, builds the panel once, then calls Refresh. Refresh rebuilds
 * the tab buttons, fills the left list from Rows and the right card from Detail and its chain and
 * daily helpers, all read from QuestNet.View. Buttons either change the static state and call
 * Refresh again, or send a request through QuestNet.Ask without redrawing. A Driver component on
 * the panel repaints the header once a second, closes on Escape and reports its own destruction
 * through Gone, so the input block is released however the panel ends.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Jotunn.Managers;
using MidgardPlus.Api;
using UnityEngine;
using UnityEngine.UI;

namespace MidgardPlus.Lodge
{
    /// <summary>The lodge's quest board: offers, held jobs, the saga, chains, dailies, the ordeal and training.</summary>
    public static class QuestBoard
    {
        /// <summary>
        /// Tab keys in display order. Each key also builds the text keys "lodgeq_tab_" + key and
        /// "lodgeq_board_empty_" + key, and Open(tab, pick) accepts only a key from this array.
        /// </summary>
        static readonly string[] Tabs = { "offers", "held", "saga", "chain", "daily", "ordeal", "train" };

        /// <summary>
        /// Key of the open tab. Rows and Detail switch on it, and a value missing from the switch
        /// gives an empty list.
        /// </summary>
        static string _tab = "offers";
        /// <summary>
        /// Id of the picked row in the open tab's list, or empty for none. Refresh replaces it with
        /// the first row's id when it is empty or no longer listed.
        /// </summary>
        static string _picked = "";
        /// <summary>
        /// One-off line shown in the note in place of the refresh clock, in the warning colour.
        /// Open and every tab or row click clear it.
        /// </summary>
        static string _message = "";
        /// <summary>The precautions picked for the job on screen. Cleared whenever the page changes hands.</summary>
        static readonly List<string> Sworn = new List<string>();

        /// <summary>
        /// Sprite cache keyed by exact name. The result of LodgeArt.Asset is stored even when it is
        /// null, so each name is fetched from the bundle only once.
        /// </summary>
        static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>(StringComparer.Ordinal);

        /// <summary>
        /// Reference size of the panel. Build's fixed offsets sit inside 1000 by 660: tabs at 68,
        /// cards from 114 down to 594, and the note at 604.
        /// </summary>
        const float Width = 1000f;
        const float Height = 660f;

        const string Title = "MÁLDAGI";

        /// <summary>
        /// Root of the board. Null means closed, and IsOpen, Refresh and PaintHead all test it. The
        /// references below are set by Build and nulled by Forget.
        /// </summary>
        static GameObject _panel;
        static RectTransform _tabs;
        static RectTransform _list;
        static RectTransform _vows;
        static RectTransform _buttons;
        static Text _head;
        static Text _detail;
        static Text _note;
        /// <summary>
        /// Whether this board has GUIManager.BlockInput switched on, so Hold passes only real
        /// changes through and never releases the block twice.
        /// </summary>
        static bool _holding;

        public static bool IsOpen { get { return _panel != null; } }

        public static void Open()
        {
            Player player = Player.m_localPlayer;
            // Returns silently when there is no local player or when lodge or quest features are
            // switched off.
            if (player == null || !Lodge.On || !QuestSettings.On) { return; }
            if (GUIManager.CustomGUIFront == null || GUIManager.IsHeadless()) { return; }
            // Compares the ranks as their underlying ints. Anyone below Sveinn gets a centre
            // message instead of the board.
            if ((int)Lodge.RankOf(player) < (int)Rank.Sveinn)
            {
                player.Message(MessageHud.MessageType.Center, TextApi.T("lodgeq_board_guest"), 0, null);
                return;
            }
            // Nothing drawn before the server's word on the row, or the page reads as empty in the meantime.
            if (!QuestNet.Ready)
            {
                // Asks the server for the view and returns without building anything. The player
                // has to open the board again once QuestNet is ready.
                QuestNet.SendHello();
                player.Message(MessageHud.MessageType.Center, TextApi.T("lodgeq_not_ready"), 0, null);
                return;
            }
            // Past the end of the current epoch a hello with true is sent, but the board still
            // opens at once on the view it already has.
            if (QuestNet.Now > QuestNet.View.epochEnds) { QuestNet.SendHello(true); }
            // Build runs only when there is no panel, so opening the board while it is open just
            // redraws it and clears the message.
            if (_panel == null) { Build(); }
            _message = "";
            Refresh();
        }

        /// <summary>Open pointed at a tab and row.</summary>
        public static void Open(string tab, string pick)
        {
            // An unknown tab leaves the earlier tab and pick unchanged. A known tab resets the
            // pick (null becomes empty) and drops sworn precautions, because those belong to the
            // job that was on screen.
            if (Array.IndexOf(Tabs, tab) >= 0) { _tab = tab; _picked = pick ?? ""; Sworn.Clear(); }
            Open();
        }

        public static void Close()
        {
            // _panel is nulled before Destroy, and Unity destroys the object later in the frame.
            // If a new panel is built before that, Gone sees a different, non-null _panel when the
            // old Driver's OnDestroy fires and leaves the new one alone.
            if (_panel != null) { GameObject gone = _panel; _panel = null; UnityEngine.Object.Destroy(gone); }
            Forget();
            Hold(false);
        }

        /// <summary>
        /// Runs from Driver.OnDestroy, including when the panel dies by some path other than Close.
        /// Example: Close and Open in one frame make panel B current, so A's later call returns
        /// here. Otherwise the references are cleared and input is unblocked, which is harmless
        /// after Close because Hold ignores repeats.
        /// </summary>
        static void Gone(GameObject panel)
        {
            if (_panel != panel && _panel != null) { return; }
            _panel = null;
            Forget();
            Hold(false);
        }

        /// <summary>
        /// Only the UI references go. _tab, _picked, _message and Sworn stay, so the next Open
        /// comes back to the same tab and row.
        /// </summary>
        static void Forget()
        {
            _tabs = null; _list = null; _vows = null; _buttons = null;
            _head = null; _detail = null; _note = null;
        }

        static void Hold(bool want)
        {
            // A repeat request does nothing, so Close after Gone, or the reverse, calls
            // BlockInput(false) only once.
            if (want == _holding) { return; }
            _holding = want;
            GUIManager.BlockInput(want);
        }

        /// <summary>One recessed card: the shared panel, with no border of its own.</summary>
        static RectTransform Card(Transform parent, float x, float y, float width, float height)
        {
            // PanelKit.Box places the rect, and the fill uses the shared rounded panel colour,
            // with no ring sprite as the main panel has.
            RectTransform rect = PanelKit.Box(parent, x, y, width, height);
            PanelKit.Fill(rect.gameObject, PanelKit.Round, PanelKit.PanelColor);
            return rect;
        }

        /// <summary>A plain row the buttons share out between themselves, left to right in the order made.</summary>
        static RectTransform Line(Transform parent, float x, float y, float width, float height, float spacing)
        {
            // Anchored to the parent's top-left, with y passed negated so callers give distances
            // downward from the top.
            RectTransform rect = PanelKit.NewRect("Line", parent);
            PanelKit.Anchor(rect, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(x, -y), new Vector2(width, height));
            HorizontalLayoutGroup row = rect.gameObject.AddComponent<HorizontalLayoutGroup>();
            row.spacing = spacing;
            row.childControlWidth = true;
            row.childControlHeight = true;
            // Force-expand with control over child width means every button made in the row gets
            // an equal share of the width, less spacing.
            row.childForceExpandWidth = true;
            row.childForceExpandHeight = true;
            row.childAlignment = TextAnchor.MiddleLeft;
            return rect;
        }

        static void Build()
        {
            RectTransform canvas = (RectTransform)GUIManager.CustomGUIFront.transform;

            // Root rect on the front canvas. _panel is set right away, so IsOpen is true from this
            // point on.
            RectTransform rect = PanelKit.NewRect("MidgardPlusLodgeBoard", canvas);
            _panel = rect.gameObject;
            PanelKit.Anchor(rect, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero,
                new Vector2(Width, Height));
            PanelFit.Apply(rect, canvas, Width, Height);

            PanelKit.Fill(_panel, PanelKit.Round, PanelKit.Deep);

            RectTransform glow = PanelKit.NewRect("Glow", rect);
            PanelKit.Stretch(glow, 0f, 0f, 0f, 0f);
            Image glowImg = glow.gameObject.AddComponent<Image>();
            glowImg.sprite = PanelKit.Glow;
            glowImg.color = PanelKit.Top;
            // Decorative overlays take no raycasts, so clicks reach the buttons underneath.
            glowImg.raycastTarget = false;

            RectTransform ring = PanelKit.NewRect("Border", rect);
            PanelKit.Stretch(ring, 0f, 0f, 0f, 0f);
            Image ringImg = PanelKit.Fill(ring.gameObject, PanelKit.RingSprite, PanelKit.Edge);
            ringImg.raycastTarget = false;

            // Driver lives on the panel itself, so its per-frame work stops and its OnDestroy
            // fires exactly when the panel is destroyed.
            _panel.AddComponent<Driver>();
            // Input is blocked for as long as the panel exists. It is released in Close or in
            // Gone.
            Hold(true);

            // ── Head: the title, a subtitle, and the rank and standing on the right. ───────────────────────────────
            Text title = PanelKit.Label(rect, Title, 28, PanelKit.Gold, TextAnchor.MiddleLeft);
            title.horizontalOverflow = HorizontalWrapMode.Overflow;
            PanelKit.Anchor(title.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(22f, -10f), new Vector2(200f, 40f));

            Text sub = PanelKit.Label(rect, TextApi.T("lodgeq_board_sub"), 15, PanelKit.Muted, TextAnchor.MiddleLeft);
            sub.horizontalOverflow = HorizontalWrapMode.Overflow;
            PanelKit.Anchor(sub.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(212f, -14f), new Vector2(240f, 36f));

            _head = PanelKit.Label(rect, "", 17, PanelKit.TextColor, TextAnchor.MiddleRight);
            _head.horizontalOverflow = HorizontalWrapMode.Overflow;
            PanelKit.Anchor(_head.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(1f, 1f),
                new Vector2(-22f, -12f), new Vector2(520f, 36f));

            RectTransform hair = PanelKit.NewRect("Hairline", rect);
            PanelKit.Anchor(hair, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, -58f), new Vector2(-20f, 2f));
            Image hairImg = hair.gameObject.AddComponent<Image>();
            hairImg.sprite = PanelKit.Hairline;
            hairImg.raycastTarget = false;

            // the tabs, above everything they lead to.
            _tabs = Line(rect, 18f, 68f, Width - 36f, 36f, 6f);

            // ── left: the rows of the open tab; right: the detail of the picked row. ───────────────────────────────
            ScrollRect scroll;
            // The list card covers x 18 to 458 and y 114 to 594. MakeScroll gives back the content
            // rect that rows are added to.
            _list = PanelKit.MakeScroll(Card(rect, 18f, 114f, 440f, 480f), out scroll);
            // The rect two levels above the content is stretched to the card with a 6-unit inset
            // on every side.
            PanelKit.Stretch((RectTransform)_list.parent.parent, 6f, 6f, 6f, 6f);

            // The detail card covers x 468 to 982, matching the list card's height.
            RectTransform right = Card(rect, 468f, 114f, 514f, 480f);
            // Truncated at the card's edge, and fit to it.
            _detail = PanelKit.Label(right, "", PanelKit.Px(17), PanelKit.TextColor, TextAnchor.UpperLeft);
            // Text that does not fit is truncated, after best fit shrinks it from the scaled 17
            // down to 14 at the least.
            _detail.verticalOverflow = VerticalWrapMode.Truncate;
            _detail.resizeTextForBestFit = true;
            _detail.resizeTextMinSize = 14;
            _detail.resizeTextMaxSize = PanelKit.Px(17);
            // The bottom 96 units are kept free. The vow row sits from 52 to 86 and the button row
            // from 10 to 46, which leaves a 10-unit gap under the text.
            PanelKit.Stretch(_detail.rectTransform, 14f, 10f, 14f, 96f);

            // The precautions, above the accept button.
            _vows = PanelKit.NewRect("Vows", right);
            // Anchored to the bottom edge and stretched across it, 12 in from each side. Detail
            // fills it with one precaution toggle per vow for open offers.
            PanelKit.Anchor(_vows, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0.5f, 0f),
                new Vector2(0f, 52f), new Vector2(-24f, 34f));
            HorizontalLayoutGroup vow = _vows.gameObject.AddComponent<HorizontalLayoutGroup>();
            vow.spacing = 5f;
            vow.childControlWidth = true;
            vow.childControlHeight = true;
            vow.childForceExpandWidth = true;
            vow.childForceExpandHeight = true;

            _buttons = PanelKit.NewRect("Buttons", right);
            // Action buttons such as begin, take, hand in and drop share this bottom row equally.
            // Detail clears it on every redraw.
            PanelKit.Anchor(_buttons, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0.5f, 0f),
                new Vector2(0f, 10f), new Vector2(-24f, 36f));
            HorizontalLayoutGroup hand = _buttons.gameObject.AddComponent<HorizontalLayoutGroup>();
            hand.spacing = 8f;
            hand.childControlWidth = true;
            hand.childControlHeight = true;
            hand.childForceExpandWidth = true;
            hand.childForceExpandHeight = true;

            // What the page says about itself, and a button to shut it.
            _note = PanelKit.Label(rect, "", 15, PanelKit.Muted, TextAnchor.MiddleLeft);
            _note.horizontalOverflow = HorizontalWrapMode.Overflow;
            PanelKit.Anchor(_note.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(22f, -604f), new Vector2(760f, 40f));

            // The close button runs from 842 to 982, ending on the right card's edge.
            PanelKit.MakeButton(Line(rect, 842f, 606f, 140f, 36f, 0f), TextApi.T("lodgew_menu_close"), false, Close);
        }

        static Sprite Icon(string name)
        {
            // Empty names and a missing bundle give null, so the row is drawn without a picture.
            if (name.Length == 0 || !LodgeArt.HasBundle) { return null; }
            Sprite sprite;
            if (!Icons.TryGetValue(name, out sprite)) { sprite = LodgeArt.Asset<Sprite>(name); Icons[name] = sprite; }
            return sprite;
        }

        // ── Painting ────────────────────────────────────────────────────────────────────────────────────────────────

        static void PaintHead()
        {
            Player player = Player.m_localPlayer;
            if (_panel == null || _head == null || player == null) { return; }
            QuestView view = QuestNet.View;
            // The calling title is added only when it is not empty, set off by three spaces like
            // the standing.
            string title = QuestText.Title(view.calling, view.stars);
            _head.text = Progression.RankName(Lodge.RankOf(player))
                       + (title.Length > 0 ? "   " + title : "")
                       + "   " + TextApi.T("lodgeq_standing", view.standing);
            if (_note != null)
            {
                // The clock counts to view.epochEnds, converted from QuestNet's time units by
                // QuestRules.Seconds.
                string clock = TextApi.T("lodgeq_board_refresh", QuestText.Clock(QuestRules.Seconds(view.epochEnds - QuestNet.Now)));
                _note.text = _message.Length > 0 ? _message : clock;
                _note.color = _message.Length > 0 ? PanelKit.Warn : PanelKit.Muted;
            }
            // Past the turnover with no fresh word from the server: ask again.
            if (QuestNet.Now > view.epochEnds + 20000000L) { QuestNet.SendHello(); }
        }

        /// <summary>Redraw everything the page is made of, from the server's latest word.</summary>
        internal static void Refresh()
        {
            // Does nothing while the board is closed, so it can be called whether or not the board
            // is showing.
            if (_panel == null) { return; }
            Player player = Player.m_localPlayer;
            // Shuts the board when the player has gone or quests were switched off while it was
            // open.
            if (player == null || !QuestSettings.On) { Close(); return; }

            PanelKit.Clear(_tabs);
            foreach (string t in Tabs)
            {
                // Per-loop copy that the click closure captures, so each tab button switches to
                // its own tab.
                string picked = t;
                PanelKit.MakeButton(_tabs, TextApi.T("lodgeq_tab_" + t), _tab == t, () => {
                    // Switching tab clears the pick, the message and sworn precautions before
                    // redrawing. The pick then falls back to the new tab's first row below.
                    _tab = picked; _picked = ""; _message = ""; Sworn.Clear(); Refresh();
                });
            }

            List<Row> rows = Rows(player);
            // The pick falls back to the first row when it is empty or no longer listed, for
            // instance after an offer vanished from a new view. Sworn precautions go with the old
            // pick.
            if (_picked.Length == 0 || rows.Find(r => r.Id == _picked) == null)   // nothing, or the row is gone now
            {
                _picked = rows.Count > 0 ? rows[0].Id : "";
                Sworn.Clear();
            }

            PanelKit.Clear(_list);
            foreach (Row row in rows)
            {
                // Copy captured by the click closure, so each row button selects its own row.
                Row shown = row;
                RectTransform line = PanelKit.Row(_list, 34f);
                Sprite picture = Icon(row.Icon);
                if (picture != null)
                {
                    Image img = PanelKit.NewRect("Icon", line).gameObject.AddComponent<Image>();
                    img.sprite = picture; img.preserveAspect = true; img.raycastTarget = false;
                    PanelKit.Sized(img, 30f, 30f, 0f);
                }
                // The name takes the rest of the row beside the icon.
                Button button = PanelKit.MakeButton(line, row.Label, _picked == row.Id, () => {
                    _picked = shown.Id; _message = ""; Sworn.Clear(); Refresh();
                });
                PanelKit.Sized(button, -1f, 34f, 1f);
                // Row labels read left-aligned; rows that are not open are dimmed.
                PanelKit.Look look = button.GetComponent<PanelKit.Look>();
                if (look != null && look.Label != null)
                {
                    look.Label.alignment = TextAnchor.MiddleLeft;
                    // The picked row keeps the normal colour even when it is dim.
                    if (row.Dim && _picked != row.Id) { look.Label.color = PanelKit.Muted; }
                }
            }
            if (rows.Count == 0)
            {
                // Shown when the tab has no rows, with a text key built from the tab name. Detail
                // then draws nothing, because _picked is empty.
                Text none = PanelKit.Label(_list, TextApi.T("lodgeq_board_empty_" + _tab), PanelKit.Px(15), PanelKit.Muted, TextAnchor.MiddleLeft);
                PanelKit.Sized(none, -1f, 60f, 1f);
            }

            // Detail runs after the pick has been settled above, and PaintHead after it, so the
            // header and note match this redraw.
            Detail(player);
            PaintHead();
        }

        /// <summary>
        /// Builds the left list for _tab. Offers and held jobs use the server's key as Id. The
        /// other tabs use the prefixes "s:", "k:", "d:", "o:" and "t:" followed by an index or id,
        /// which Detail reads back with Substring(2).
        /// </summary>
        static List<Row> Rows(Player player)
        {
            QuestView view = QuestNet.View;
            List<Row> rows = new List<Row>();
            int rank = (int)Lodge.RankOf(player);
            switch (_tab)
            {
                case "offers":
                    foreach (Offer offer in view.offers)
                    {
                        JobInfo info = QuestBook.Job(offer.job);
                        // Offers and held jobs whose job id QuestBook does not know are left out
                        // of the list.
                        if (info == null) { continue; }
                        string label = QuestText.JobTitle(info, offer.tier, offer.seed)
                                     + "  " + TextApi.T("lodgeq_tier", offer.tier);
                        if (offer.group) { label = TextApi.T("lodgeq_flag_group") + " " + label; }
                        if (offer.raced) { label += "  " + TextApi.T("lodgeq_flag_raced"); }
                        // Taken is reported ahead of locked, and both dim the row.
                        if (offer.taken) { label += "  " + TextApi.T("lodgeq_flag_taken"); }
                        else if (offer.locked) { label += "  " + TextApi.T("lodgeq_flag_locked"); }
                        rows.Add(new Row { Id = offer.key, Label = label, Dim = offer.taken || offer.locked,
                            Icon = "MPL_Icon_Verk_" + info.kind });
                    }
                    break;

                case "held":
                    foreach (ActiveJob job in view.jobs)
                    {
                        JobInfo info = QuestBook.Job(job.job);
                        if (info == null) { continue; }
                        // A job counts as done when its step index reaches its step count.
                        // Example: with 3 steps, step 3 is done and waits for hand-in.
                        bool done = job.step >= info.steps.Count;
                        rows.Add(new Row { Id = job.key, Label = QuestText.JobTitle(info, job.tier, job.seed)
                            + (done ? "  " + TextApi.T("lodgeq_flag_done") : ""),
                            Icon = info.list == "way" ? "MPL_Icon_Raun_" + info.kind : "MPL_Icon_Verk_" + info.kind });
                    }
                    break;

                case "saga":
                    for (int i = 0; i < QuestBook.Story.Count; i++)
                    {
                        JobInfo info = QuestBook.Story[i];
                        // Entries before view.story are done and the one at it is current.
                        // Example: with story 2, rows 0 and 1 show [x], row 2 shows [>], and later
                        // rows show only the unknown title, dimmed.
                        bool done = i < view.story;
                        bool now = i == view.story;
                        rows.Add(new Row { Id = "s:" + i, Icon = "MPL_Icon_Verk_" + info.kind,
                            Label = (done ? "[x] " : now ? "[>] " : "[  ] ")
                                + (done || now ? TextApi.T("lodgeq_job_" + info.id) : TextApi.T("lodgeq_exam_unknown")),
                            Dim = !now });
                    }
                    break;

                case "chain":
                    foreach (ChainInfo chain in QuestBook.Chains)
                    {
                        int at = QuestRules.ChainAt(view.chains, chain.id);
                        // at is the chain's next step index. It reaches the step count once the
                        // chain is finished.
                        bool finished = at >= chain.steps.Count;
                        // A chain is free when it is unfinished and ChainProblem returns an empty
                        // reason.
                        bool free = !finished && QuestRules.ChainProblem(view.chains, chain, rank, view.worldTier).Length == 0;
                        string mark = finished ? "[x] " : free ? "[>] " : "[  ] ";
                        // The shown count is capped, so a finished chain of 4 steps reads 4/4.
                        string label = mark + QuestText.Chain(chain.id) + "  " + Math.Min(at, chain.steps.Count)
                                     + "/" + chain.steps.Count + "  " + QuestText.Elder(chain.elder);
                        // Once finished, the icon comes from the last step, because the index is
                        // capped at count minus 1.
                        JobInfo next = QuestBook.Job(chain.steps[Math.Min(at, chain.steps.Count - 1)]);
                        rows.Add(new Row { Id = "k:" + chain.id, Dim = !free,
                            Icon = "MPL_Icon_Verk_" + (next != null ? next.kind : "hunt"), Label = label });
                    }
                    break;

                case "daily":
                    foreach (JobInfo info in QuestBook.Daily)
                    {
                        double wait = QuestRules.DailyLeft(view.daily, info, QuestNet.Now);
                        // A daily is free only with enough rank and no time left to wait. The
                        // label reports the rank lock ahead of the wait.
                        bool free = rank >= info.minRank && wait <= 0;
                        string label = (free ? "[>] " : "[  ] ") + TextApi.T("lodgeq_job_" + info.id)
                                    + "  " + (rank < info.minRank ? TextApi.T("lodgeq_flag_locked")
                                    : wait > 0 ? TextApi.T("lodgeq_daily_back", QuestText.Clock(wait))
                                    : TextApi.T("lodgeq_daily_ready"));
                        rows.Add(new Row { Id = "d:" + info.id, Label = label, Dim = !free, Icon = "MPL_Icon_Verk_" + info.kind });
                    }
                    break;

                case "ordeal":
                    for (int i = 0; i < QuestBook.Ordeal.Count; i++)
                    {
                        JobInfo info = QuestBook.Ordeal[i];
                        bool done = i < view.ordeal;
                        // Unlike the saga, the current ordeal entry also needs the player's rank
                        // to be marked [>].
                        bool now = i == view.ordeal && rank >= info.minRank;
                        rows.Add(new Row { Id = "o:" + i, Icon = "MPL_Icon_Verk_" + info.kind,
                            Label = (done ? "[x] " : now ? "[>] " : "[  ] ")
                                + (done || now ? TextApi.T("lodgeq_job_" + info.id) : TextApi.T("lodgeq_exam_unknown")),
                            Dim = !now });
                    }
                    break;

                case "train":
                    foreach (JobInfo info in QuestBook.Training)
                    {
                        bool done = view.trained.Contains(info.id);
                        // Training rows are never marked current. They dim once done or while the
                        // rank is too low.
                        rows.Add(new Row { Id = "t:" + info.id,
                            Label = (done ? "[x] " : "[  ] ") + TextApi.T("lodgeq_job_" + info.id),
                            Dim = done || rank < info.minRank, Icon = "MPL_Icon_Verk_train" });
                    }
                    break;
            }
            return rows;
        }

        // ── Detail view ─────────────────────────────────────────────────────────────────────────────────────────────

        static string Rewards(JobInfo info, ActiveJob job, Player player)
        {
            QuestView view = QuestNet.View;
            // The payout depends on the job and the ActiveJob passed in, mainly its tier and vows,
            // plus the view's rank, megin and calling and the reward strength setting. Previews
            // therefore pass throwaway jobs.
            Payout pay = QuestRules.Reward(info, job, view.rank, view.megin, view.calling, QuestSettings.RewardStrength);
            return TextApi.T("lodgeq_reward", QuestText.Pay(pay));
        }

        static void ChainDetail(Player player, int rank)
        {
            QuestView view = QuestNet.View;
            // The chain id follows the "k:" prefix written by Rows.
            ChainInfo chain = QuestBook.Chain(_picked.Substring(2));
            if (chain == null) { _detail.text = ""; return; }
            StringBuilder sb = new StringBuilder();
            int at = QuestRules.ChainAt(view.chains, chain.id);
            sb.Append(QuestText.Chain(chain.id)).Append(", ").Append(TextApi.T("lodgeq_chain_teller", QuestText.Elder(chain.elder))).Append("\n\n");
            sb.Append(TextApi.T("lodgeq_chain_" + chain.id + "_desc")).Append("\n\n");
            // A finished chain shows only its finished line and closing text, with no buttons.
            if (at >= chain.steps.Count)
            {
                sb.Append(TextApi.T("lodgeq_chain_finished")).Append("\n\n").Append(TextApi.T("lodgeq_chain_" + chain.id + "_done"));
                _detail.text = sb.ToString();
                return;
            }
            JobInfo step = QuestBook.Job(chain.steps[at]);
            if (step == null) { _detail.text = ""; return; }
            string closed = QuestRules.ChainProblem(view.chains, chain, rank, view.worldTier);
            // The step's tier comes from QuestRules.TierOf with the world tier. Chain steps have
            // no seed, so JobLines and the preview get 0.
            int tier = QuestRules.TierOf(step, 0, view.worldTier);
            sb.Append(TextApi.T("lodgeq_chain_step", at + 1, chain.steps.Count)).Append(": ").Append(TextApi.T("lodgeq_job_" + step.id)).Append('\n');
            sb.Append(TextApi.T("lodgeq_job_" + step.id + "_desc")).Append("\n\n");
            sb.Append(QuestText.JobLines(step, tier, view.megin, 0)).Append('\n');
            if (step.vows.Count > 0) { sb.Append(TextApi.T("lodgeq_vows_forced", QuestText.Vows(step.vows))).Append('\n'); }
            if (step.limit > 0f) { sb.Append(TextApi.T("lodgeq_limit", QuestText.Clock(step.limit))).Append('\n'); }
            // Preview with no player picks, so only the precautions CleanVows keeps for the step
            // and rank count toward the reward.
            sb.Append(Rewards(step, new ActiveJob { key = _picked, job = step.id, tier = tier, vows = QuestRules.CleanVows(null, step, rank) }, player)).Append('\n');
            // What the last step of the chain pays, shown beside this step's reward.
            JobInfo last = QuestBook.Job(chain.steps[chain.steps.Count - 1]);
            // Compared by reference, so when the current step is the last step the end-pay line is
            // skipped.
            if (last != null && last != step)
            {
                Payout payout = QuestRules.Reward(last,
                    new ActiveJob { key = _picked, job = last.id, tier = QuestRules.TierOf(last, 0, view.worldTier) },
                    view.rank, view.megin, view.calling, QuestSettings.RewardStrength);
                sb.Append(TextApi.T("lodgeq_chain_end_pay", QuestText.Pay(payout))).Append('\n');
            }
            if (closed.Length > 0)
            {
                // A rank block names the higher of the chain's and the step's minimum, clamped to
                // 0..4 before the cast. Other reasons go through QuestText.Reason.
                sb.Append('\n').Append(closed == "rank" ? TextApi.T("lodgeq_need_rank", Progression.RankName((Rank)Mathf.Clamp(Math.Max(chain.minRank, step.minRank), 0, 4))) : QuestText.Reason(closed));
            }
            // The id is captured when drawn, so the button sends this chain even if _picked
            // changes before the click.
            string begin = _picked;
            // The begin button is always drawn but can be used only when ChainProblem has no
            // reason.
            PanelKit.Usable(PanelKit.MakeButton(_buttons, TextApi.T("lodgeq_begin"), true, () => { QuestNet.Ask("begin", begin); }), closed.Length == 0);
            _detail.text = sb.ToString();
        }

        static void DailyDetail(Player player, int rank)
        {
            QuestView view = QuestNet.View;
            JobInfo info = QuestBook.Job(_picked.Substring(2));
            // Ids whose job is missing or is not on the daily list leave the card empty.
            if (info == null || info.list != "daily") { _detail.text = ""; return; }
            StringBuilder sb = new StringBuilder();
            // A daily's tier comes from DailyTier and so depends on the player's rank as well as
            // the world tier.
            int tier = QuestRules.DailyTier(info, rank, view.worldTier);
            sb.Append(TextApi.T("lodgeq_job_" + info.id)).Append('\n');
            sb.Append(TextApi.T("lodgeq_kind_" + info.kind)).Append(", ").Append(TextApi.T("lodgeq_tier", tier))
              .Append(", ").Append(QuestText.Land(tier)).Append("\n\n");
            sb.Append(TextApi.T("lodgeq_job_" + info.id + "_desc")).Append("\n\n");
            sb.Append(QuestText.JobLines(info, tier, view.megin, 0)).Append('\n');
            sb.Append(Rewards(info, new ActiveJob { key = _picked, job = info.id, tier = tier, vows = QuestRules.CleanVows(null, info, rank) }, player)).Append('\n');
            // Hours become seconds for Clock. Example: 20 hours gives 72000.
            sb.Append(TextApi.T("lodgeq_daily_note", QuestText.Clock(info.hours * 3600d))).Append('\n');
            double wait = QuestRules.DailyLeft(view.daily, info, QuestNet.Now);
            bool open = rank >= info.minRank && wait <= 0;
            // Only one blocking line is shown: missing rank first, else the time left.
            if (rank < info.minRank)
            {
                sb.Append('\n').Append(TextApi.T("lodgeq_need_rank", Progression.RankName((Rank)Mathf.Clamp(info.minRank, 0, 4))));
            }
            else if (wait > 0)
            {
                sb.Append('\n').Append(TextApi.T("lodgeq_daily_back", QuestText.Clock(wait)));
            }
            string begin = _picked;
            PanelKit.Usable(PanelKit.MakeButton(_buttons, TextApi.T("lodgeq_begin"), true, () => { QuestNet.Ask("begin", begin); }), open);
            _detail.text = sb.ToString();
        }

        /// <summary>
        /// Draws the right card for _picked, trying in order: an offer, a chain or daily not held,
        /// a saga, ordeal or training entry not held, then a held job. When the picked id is also a
        /// held job's key, the first two non-offer branches are skipped in favour of the held view.
        /// </summary>
        static void Detail(Player player)
        {
            QuestView view = QuestNet.View;
            // Old toggles and buttons are cleared first, so every redraw starts with empty vow and
            // button rows.
            PanelKit.Clear(_vows);
            PanelKit.Clear(_buttons);
            if (_picked.Length == 0) { _detail.text = ""; return; }

            int rank = (int)Lodge.RankOf(player);
            StringBuilder sb = new StringBuilder();
            // Compared below with the one-letter prefixes that Rows writes.
            string list = QuestRules.ListOf(_picked);

            ActiveJob job = view.jobs.Find(j => j.key == _picked);
            if (_tab == "offers")
            {
                Offer offer = view.offers.Find(o => o.key == _picked);
                JobInfo info = offer != null ? QuestBook.Job(offer.job) : null;
                if (info == null) { _detail.text = ""; return; }
                sb.Append(QuestText.JobTitle(info, offer.tier, offer.seed)).Append('\n');
                sb.Append(TextApi.T("lodgeq_kind_" + info.kind)).Append(", ").Append(TextApi.T("lodgeq_tier", offer.tier))
                  .Append(", ").Append(QuestText.Land(offer.tier)).Append("\n\n");
                sb.Append(QuestText.JobLines(info, offer.tier, view.megin, offer.seed)).Append('\n');
                if (offer.group) { sb.Append(TextApi.T("lodgeq_group_note")).Append('\n'); }
                // The offer as it would be held, with the sworn precautions filtered by CleanVows,
                // so the race limit and reward shown reflect what the player picked.
                ActiveJob pending = new ActiveJob { key = offer.key, job = offer.job, tier = offer.tier, seed = offer.seed,
                    group = offer.group, raced = offer.raced, vows = QuestRules.CleanVows(Sworn, info, rank) };
                if (offer.raced)
                {
                    sb.Append(TextApi.T("lodgeq_race_note", QuestText.Rival("kolfinna"), QuestText.Clock(QuestRules.LimitSeconds(pending, info)))).Append('\n');
                }
                if (info.calling.Length > 0) { sb.Append(TextApi.T("lodgeq_line_note", QuestText.Calling(info.calling))).Append('\n'); }
                sb.Append('\n').Append(Rewards(info, pending, player)).Append('\n');
                sb.Append(TextApi.T("lodgeq_vows_pick", view.maxVows));
                if (Sworn.Count > 0)
                {
                    sb.Append('\n');
                    // Lists the cleaned precautions rather than raw Sworn, and only once at least
                    // one has been picked.
                    foreach (string sworn in pending.vows)
                    {
                        sb.Append(TextApi.T("lodgeq_vow_" + sworn)).Append(": ").Append(TextApi.T("lodgeq_vow_" + sworn + "_desc")).Append('\n');
                    }
                }
                // Taken or locked offers show their text but no precaution toggles and no take
                // button.
                if (!offer.taken && !offer.locked)
                {
                    foreach (VowInfo vow in QuestBook.Vows)
                    {
                        string id = vow.id;
                        PanelKit.MakeButton(_vows, TextApi.T("lodgeq_vow_" + id), pending.vows.Contains(id), () => {
                            // A click removes a sworn precaution, or adds it and then replaces
                            // Sworn with CleanVows' result. Whatever that result drops is never
                            // left sworn.
                            if (!Sworn.Remove(id))
                            {
                                Sworn.Add(id);
                                List<string> clean = QuestRules.CleanVows(Sworn, info, rank);
                                Sworn.Clear();
                                Sworn.AddRange(clean);
                            }
                            Refresh();
                        });
                    }
                    Button take = PanelKit.MakeButton(_buttons, TextApi.T("lodgeq_take"), true, () => {
                        // Sends the offer key and the picks joined by commas, then clears Sworn.
                        // The board is not redrawn here.
                        QuestNet.Ask("accept", offer.key, string.Join(",", Sworn.ToArray()));
                        Sworn.Clear();
                    });
                    // Counts only held jobs whose key IsContract accepts. Example: with maxActive
                    // 3 and three contracts held, take is disabled and the full reason is shown.
                    int contracts = 0;
                    foreach (ActiveJob active in view.jobs)
                    {
                        contracts += QuestRules.IsContract(active.key) ? 1 : 0;
                    }
                    if (contracts >= view.maxActive)
                    {
                        PanelKit.Usable(take, false);
                        sb.Append('\n').Append(QuestText.Reason("full"));
                    }
                }
                _detail.text = sb.ToString();
                return;
            }
            if (job == null && list == "k" && _tab == "chain")
            {
                ChainDetail(player, rank);
                return;
            }
            if (job == null && list == "d" && _tab == "daily")
            {
                DailyDetail(player, rank);
                return;
            }
            if (job == null && _tab != "held")
            {
                JobInfo info = null;
                bool next = false;
                string begin = "";
                // Both the parse and the bounds check must pass, otherwise info stays null and the
                // hidden text is shown.
                if (list == "s" && int.TryParse(_picked.Substring(2), out int storyAt) && storyAt < QuestBook.Story.Count)
                {
                    info = QuestBook.Story[storyAt];
                    next = storyAt == view.story && rank >= info.minRank;
                    begin = "s";
                    // Later saga entries are kept hidden. begin sends only "s", not the index.
                    if (storyAt > view.story) { info = null; }   // not yours to look at before your turn
                }
                else if (list == "o" && int.TryParse(_picked.Substring(2), out int ordealAt) && ordealAt < QuestBook.Ordeal.Count)
                {
                    info = QuestBook.Ordeal[ordealAt];
                    next = ordealAt == view.ordeal && rank >= info.minRank;
                    begin = "o";
                    if (ordealAt > view.ordeal) { info = null; }
                }
                else if (list == "t")
                {
                    info = QuestBook.Job(_picked.Substring(2));
                    // Training can begin only if not yet trained, with enough rank, and with no
                    // StanceRules problem for what the job grants.
                    next = info != null && !view.trained.Contains(info.id) && rank >= info.minRank
                        && StanceRules.Problem(Lodge.State(player), LodgeNet.Level(player),
                            info.grants).Length == 0;
                    // Unlike saga and ordeal, training sends its full id to begin.
                    begin = "t:" + (info != null ? info.id : "");
                }

                if (info == null)
                {
                    // The ordeal tab shows its intro, and any other tab the hidden-saga text.
                    _detail.text = TextApi.T(_tab == "ordeal" ? "lodgeq_ordeal_intro" : "lodgeq_saga_hidden");
                    return;
                }
                int tier = QuestRules.TierOf(info, 0, view.worldTier);
                sb.Append(TextApi.T("lodgeq_job_" + info.id)).Append("\n\n");
                sb.Append(TextApi.T("lodgeq_job_" + info.id + "_desc")).Append("\n\n");
                // Parse is reached only for "s" and "o" ids whose TryParse already succeeded
                // above, since info would be null otherwise.
                bool done = (list == "s" && int.Parse(_picked.Substring(2)) < view.story)
                         || (list == "o" && int.Parse(_picked.Substring(2)) < view.ordeal)
                         || (list == "t" && view.trained.Contains(info.id));
                // Only training jobs look up the stance they teach.
                StanceInfo teaching = list == "t" ? Growth.Stance(info.grants) : null;
                if (teaching != null)
                {
                    sb.Append(TextApi.T("lodgeq_train_gate", teaching.megin, Progression.RankName((Rank)Mathf.Clamp(teaching.rank, 0, 4)))).Append("\n\n");
                }

                if (done)
                {
                    sb.Append(TextApi.T("lodgeq_flag_done"));
                    if (list == "s") { sb.Append("\n\n").Append(TextApi.T("lodgeq_job_" + info.id + "_done")); }
                    // After training, a learn button appears while the stance is still unknown. It
                    // closes the board before asking Progression, and can be used only when
                    // StanceRules finds no problem.
                    if (teaching != null && !StanceRules.Knows(Lodge.State(player), teaching.id))
                    {
                        string technique = teaching.id;
                        PanelKit.Usable(PanelKit.MakeButton(_buttons, TextApi.T("lodgeq_train_learn"), true,
                            () => { Close(); Progression.Ask("stance:" + technique); }),
                            StanceRules.Problem(Lodge.State(player), LodgeNet.Level(player), technique).Length == 0);
                    }
                    _detail.text = sb.ToString();
                }
                else
                {
                    sb.Append(QuestText.JobLines(info, tier, view.megin, 0)).Append('\n');
                    if (info.vows.Count > 0) { sb.Append(TextApi.T("lodgeq_vows_forced", QuestText.Vows(info.vows))).Append('\n'); }
                    ActiveJob preview = new ActiveJob { key = _picked, job = info.id, tier = tier, vows = QuestRules.CleanVows(null, info, rank) };
                    sb.Append(Rewards(info, preview, player)).Append('\n');
                    if (rank < info.minRank) { sb.Append('\n').Append(TextApi.T("lodgeq_need_rank", Progression.RankName((Rank)info.minRank))); }
                    // The begin button is always drawn but can be used only when next is true for
                    // the entry.
                    PanelKit.Usable(PanelKit.MakeButton(_buttons, TextApi.T("lodgeq_begin"), true, () => { QuestNet.Ask("begin", begin); }), next);
                    _detail.text = sb.ToString();
                }
                return;
            }

            // Reached on the held tab, or when the picked id is a held job's key.
            if (job == null) { _detail.text = ""; return; }

            JobInfo held = QuestBook.Job(job.job);
            if (held == null) { _detail.text = ""; return; }
            // Run may be null, in which case the status line stays blank.
            QuestRunner.Run run = QuestRunner.Find(job.key);
            bool complete = job.step >= held.steps.Count;
            sb.Append(QuestText.JobTitle(held, job.tier, job.seed)).Append("\n\n");
            // The fixed lists carry a prose line of their own under the title.
            bool set = held.list == "story" || held.list == "ordeal" || held.list == "training"
                    || held.list == "chain" || held.list == "daily";
            if (set) { sb.Append(TextApi.T("lodgeq_job_" + held.id + "_desc")).Append("\n\n"); }
            sb.Append(QuestText.JobLines(held, job.tier, view.megin, job.seed)).Append('\n');
            sb.Append(run != null ? QuestRunner.Status(run) : "").Append("\n\n");
            if (job.vows.Count > 0)
            {
                sb.Append(TextApi.T(job.broken ? "lodgeq_vows_broken" : "lodgeq_vows_held", QuestText.Vows(job.vows))).Append('\n');
            }
            sb.Append(Rewards(held, job, player));

            // The current step is resolved only while steps remain, and it decides whether a
            // hand-over button is offered.
            QuestTask step = complete ? null : QuestRules.Resolve(held, job.step, job.tier, view.megin, job.seed);
            string key = job.key;
            // Jobs from the "way" list get a note and no hand-in, hand-over or drop buttons.
            if (held.list == "way")
            {
                sb.Append("\n\n").Append(TextApi.T("lodgeq_held_trial"));
            }
            else if (complete)
            {
                PanelKit.MakeButton(_buttons, TextApi.T("lodgeq_hand_in"), true, () => { QuestNet.Ask("claim", key); });
            }
            else if (step != null && step.Kind == "bring")
            {
                PanelKit.MakeButton(_buttons, TextApi.T("lodgeq_hand_over"), true, () => {
                    // HandOver's text becomes the note. An empty text means nothing needed saying,
                    // and the job is then set to be claimed when done.
                    _message = QuestRunner.HandOver(key);
                    if (_message.Length == 0) { QuestTalk.ClaimWhenDone(key); }
                    Refresh();
                });
            }
            if (held.list != "way")
            {
                // Dropping is offered for every held job outside the "way" list, finished or not.
                PanelKit.MakeButton(_buttons, TextApi.T("lodgeq_drop"), false, () => { QuestNet.Ask("abandon", key); });
            }
            _detail.text = sb.ToString();
        }

        // ── Small things ────────────────────────────────────────────────────────────────────────────────────────────

        private sealed class Row { public string Id = ""; public string Label = ""; public bool Dim; public string Icon = ""; }

        /// <summary>
        /// Lives on the panel and ties the per-frame work to it.
        /// </summary>
        private sealed class Driver : MonoBehaviour
        {
            float _next;

            void Update()
            {
                if (Input.GetKeyDown(KeyCode.Escape)) { QuestBoard.Close(); return; }
                // Unscaled time keeps the once-a-second header repaint going when the game's time
                // scale is 0.
                if (Time.unscaledTime < _next) { return; }
                _next = Time.unscaledTime + 1f;
                PaintHead();
            }

            /// <summary>
            /// Reports this panel's destruction whatever the cause, so Gone can release input and
            /// references.
            /// </summary>
            void OnDestroy() { QuestBoard.Gone(gameObject); }
        }
    }
}
