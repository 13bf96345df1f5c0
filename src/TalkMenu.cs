/*
 * Runs one reusable in-game talk screen for the lodge warden and the ladder stall. Open, Say and
 * Stall each set the speaker, build the panel on the front GUI canvas the first time, block game
 * input and draw a page. Every page goes through Show, which swaps the scrolling body text and
 * rebuilds the grid of choice buttons. Each button's callback usually draws the next page, so
 * moving around is a chain of Show calls over the shared static fields. Close hides the panel and
 * releases input, Reset destroys it, and Step closes the panel when the reading should end.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using MidgardPlus.Api;
using UnityEngine;
using UnityEngine.UI;

namespace MidgardPlus.Lodge
{
    // ring warden: talking opens this same screen
    internal static class TalkMenu
    {
        /// <summary>
        /// Panel size in reference pixels; the same Width and Height also go to PanelFit.Apply. The
        /// body box spans from 64 to 64+262=326 below the top, so the first button row at 352 sits
        /// 26 below it.
        /// </summary>
        private const float Width = 680f;
        private const float Height = 620f;
        private const float BodyTop = 64f;
        private const float BodyTall = 262f;
        private const float ButtonsTop = 352f;

        /// <summary>
        /// Null until Build runs and again after Reset; IsOpen and every drawing step check it.
        /// </summary>
        private static GameObject _root;
        private static Text _body;
        private static Text _title;   // who spoke; names the screen
        private static ScrollRect _scroll;
        /// <summary>
        /// The choice buttons now on screen; Show destroys and clears them before it adds the next
        /// set.
        /// </summary>
        private static readonly List<GameObject> Buttons = new List<GameObject>();
        private static readonly Color Back = new Color(0.07f, 0.065f, 0.06f, 0.95f);
        private static readonly Color Heading = new Color(0.87f, 0.79f, 0.62f, 1f);
        private static readonly Color Body = new Color(0.86f, 0.84f, 0.8f, 1f);

        /// <summary>
        /// The transform Step measures distance to; Open, Say and Stall replace it, and Close
        /// leaves it set.
        /// </summary>
        private static Transform _speaker;
        /// <summary>
        /// Records whether this screen called BlockInput(true), so the true and false calls stay
        /// paired: opening twice blocks once, and Close releases only a block this screen took.
        /// </summary>
        private static bool _blocking;
        /// <summary>
        /// Show clears this and the paths pages set it after their Show call, so it is true only
        /// while a paths page was the last one drawn.
        /// </summary>
        private static bool _onPaths;
        /// <summary>
        /// While set, Step checks Spellcraft.On instead of Lodge.On; Open and Say clear it and
        /// Stall sets it.
        /// </summary>
        private static bool _stall;   // open through the ladder stall

        /// <summary>
        /// False both when the panel was never built and when it is only hidden.
        /// </summary>
        internal static bool IsOpen => _root != null && _root.activeSelf;

        internal static void Open(Transform speaker)
        {
            // Returns silently while the GUI manager or its front canvas is missing, so a very
            // early call draws nothing.
            if (GUIManager.Instance == null || GUIManager.CustomGUIFront == null) return;
            _speaker = speaker;
            _stall = false;
            // Builds only on the first opening or after Reset; later openings reuse the same
            // objects.
            if (_root == null) Build();
            _root.SetActive(true);
            if (!_blocking) { _blocking = true; GUIManager.BlockInput(true); }
            // Home also resets the title that an earlier Say or Stall may have changed.
            Home();
        }

        // show one voice and its choices on the same screen; null speaker or a
        // dead screen do nothing, so a late quest update is harmless
        internal static void Say(Transform speaker, string title, string text, params KeyValuePair<string, Action>[] choices)
        {
            // Takes the same steps as Open, but draws the caller's text and choices instead of the
            // main menu, and a null title becomes an empty one.
            if (GUIManager.Instance == null || GUIManager.CustomGUIFront == null || speaker == null) return;
            _speaker = speaker;
            _stall = false;
            if (_root == null) Build();
            _root.SetActive(true);
            if (!_blocking) { _blocking = true; GUIManager.BlockInput(true); }
            if (_title != null) _title.text = title ?? "";
            Show(text, choices);
        }

        internal static void Home()
        {
            // Puts the warden's name back as the title before drawing the main menu.
            if (_title != null) _title.text = Glossary.Named("lodgew_master_name");
            Main();
        }

        internal static void Close()
        {
            // Hides the panel but keeps its objects, so the next opening skips Build.
            if (_root != null) _root.SetActive(false);
            if (_blocking) { _blocking = false; GUIManager.BlockInput(false); }
        }

        // drop the built screen, so the next opening builds it anew
        internal static void Reset()
        {
            // Close runs first so the input block is lifted before the objects are destroyed.
            Close();
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null;
            _body = null;
            _title = null;
            _scroll = null;
            // The buttons were children of _root and go with it; clearing the list drops the stale
            // references.
            Buttons.Clear();
        }

        // walking off ends the reading
        internal static void Step(float dt)
        {
            // The dt argument is not used; this only checks whether the reading must end.
            if (!IsOpen) return;
            Player p = Player.m_localPlayer;
            // Closes on a missing or dead player, the feature for the current mode being off, a
            // lost speaker, a distance over 6 units, or Escape. At 6.0 units the screen stays
            // open; at 6.1 it closes.
            if (p == null || p.IsDead() || (_stall ? !Spellcraft.On : !Lodge.On) || _speaker == null
                || Vector3.Distance(p.transform.position, _speaker.position) > 6f || Input.GetKeyDown(KeyCode.Escape))
                Close();
        }

        /// <summary>
        /// Makes the panel tree: a centred backing image, the title, and a scrolling body box.
        /// Buttons are not made here; Show adds them as children of _root.
        /// </summary>
        private static void Build()
        {
            _root = new GameObject("MPL_TalkMenu", typeof(RectTransform), typeof(Image));
            _root.transform.SetParent(GUIManager.CustomGUIFront.transform, false);
            RectTransform rt = (RectTransform)_root.transform;
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(Width, Height);
            PanelFit.Apply(rt, (RectTransform)GUIManager.CustomGUIFront.transform, Width, Height);
            _root.GetComponent<Image>().color = Back;

            // The title box is 640 by 44, anchored to the top centre and placed 34 below the top
            // edge.
            _title = GUIManager.Instance.CreateText(
                Glossary.Named("lodgew_master_name"), _root.transform,
                new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -34f),
                GUIManager.Instance.AveriaSerifBold, PanelKit.Px(28), Heading,
                false, Color.black, 640f, 44f, false).GetComponent<Text>();
            _title.alignment = TextAnchor.MiddleCenter;

            // the message scrolls inside a box that never grows: the screen
            // stops there
            RectTransform body = PanelKit.NewRect("Body", _root.transform);
            // The body box is 632 wide and BodyTall high, with its top edge BodyTop below the
            // panel's top.
            PanelKit.Anchor(body, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0.5f, 1f), new Vector2(0f, -BodyTop), new Vector2(632f, BodyTall));
            // The translucent backing is also a Graphic with raycast target on by default, which
            // lets the event system find this box for wheel events.
            body.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.25f);
            _scroll = body.gameObject.AddComponent<ScrollRect>();

            // ScrollRect only moves once .content exists: without it the
            // wheel reaches nothing and the panel just stops
            RectTransform view = PanelKit.NewRect("View", body);
            // RectMask2D clips the text to the inset view, so lines beyond it are hidden until
            // scrolled to.
            PanelKit.Stretch(view, 12f, 8f, 12f, 8f);
            view.gameObject.AddComponent<RectMask2D>();

            RectTransform content = PanelKit.NewRect("Content", view);
            // Content stretches across the view's width and hangs from its top edge; the top pivot
            // makes extra height grow downward.
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.offsetMin = Vector2.zero;
            content.offsetMax = Vector2.zero;
            // The layout group makes the label fill the width and take its preferred height. The
            // size fitter then sets the content to that height, so long text grows taller than the
            // view and gives the ScrollRect a range to scroll.
            VerticalLayoutGroup layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            ContentSizeFitter fit = content.gameObject.AddComponent<ContentSizeFitter>();
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // Starts empty; Show writes the text and resets the font size.
            _body = PanelKit.Label(content, "", PanelKit.Px(19), Body, TextAnchor.UpperLeft, false);
            _body.lineSpacing = 1.05f;   // a little air between the lines

            _scroll.content = content;
            _scroll.viewport = view;
            _scroll.horizontal = false;
            _scroll.vertical = true;
            // Clamped stops at both ends without the elastic bounce; 40 is the distance moved for
            // each wheel step.
            _scroll.movementType = ScrollRect.MovementType.Clamped;
            _scroll.scrollSensitivity = 40f;
        }

        /// <summary>
        /// Lets other code see who the screen is speaking for; it still returns the last speaker
        /// after Close.
        /// </summary>
        internal static Transform Speaker => _speaker;

        // replace the words and the choices; many choices spread over
        // two or three columns
        private static void Show(string text, params KeyValuePair<string, Action>[] choices)
        {
            // Any page that is not a paths page turns RefreshPaths off just by being drawn.
            _onPaths = false;
            if (_body != null)
            {
                // The font size is set again on every page, so each page starts at the same size.
                _body.fontSize = PanelKit.Px(19);
                _body.text = text;
            }
            // A normalized position of 1 is the top of the content.
            if (_scroll != null) _scroll.verticalNormalizedPosition = 1f;   // back to the top
            // Null entries are skipped, since a button object can already have been destroyed.
            foreach (GameObject b in Buttons) if (b != null) UnityEngine.Object.Destroy(b);
            Buttons.Clear();

            // Up to 5 choices use one column, 6 to 10 use two, and 11 or more use three. Buttons
            // shrink as columns are added: 420, 270 or 188 wide.
            int cols = choices.Length > 10 ? 3 : choices.Length > 5 ? 2 : 1;
            float bw = cols == 3 ? 188f : cols == 2 ? 270f : 420f;
            for (int i = 0; i < choices.Length; i++)
            {
                int col = i % cols;
                int row = i / cols;
                // Three columns sit at -196, 0 and 196, leaving 8 between 188-wide buttons; two
                // sit at ±145, leaving 20 between 270-wide buttons. Example: i=7 of 12 gives col
                // 1, row 2, x=0, y=-352-92=-444.
                float x = cols == 3 ? (col - 1) * 196f
                    : cols == 2 ? (col == 0 ? -145f : 145f) : 0f;
                float y = -ButtonsTop - row * 46f;
                // The action is copied to a local for each pass, because a lambda that read
                // choices[i] would see the loop's final i when clicked and index past the end.
                Action act = choices[i].Value;
                GameObject b = GUIManager.Instance.CreateButton(choices[i].Key, _root.transform,
                    new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(x, y), bw, 38f);
                // a handler leak must not take the screen down with it
                b.GetComponent<Button>().onClick.AddListener(() =>
                {
                    // An exception from a choice is logged here instead of leaving the click
                    // handler, so the screen stays usable.
                    try { act(); }
                    catch (Exception e) { Plugin.Log.LogError("A ring warden answer failed: " + e); }
                });
                Buttons.Add(b);
            }
        }

        /// <summary>
        /// Only the label is translated, with args filling its slots; the action passes through
        /// unchanged. Ring's choice uses this to pass 50 into its text.
        /// </summary>
        internal static KeyValuePair<string, Action> Choice(string key, Action act, params object[] args)
        {
            return new KeyValuePair<string, Action>(TextApi.T(key, args), act);
        }

        /// <summary>
        /// Builds the main menu from the player's rank, affinity and feature switches. With no
        /// local player it closes instead.
        /// </summary>
        private static void Main()
        {
            Player player = Player.m_localPlayer;
            if (player == null) { Close(); return; }

            Rank rank = Lodge.RankOf(player);
            Affinity aff = Lodge.AffinityOf(player);

            // only the doors this player has come to are offered
            List<KeyValuePair<string, Action>> c = new List<KeyValuePair<string, Action>>();
            // Quest entries need both the setting and QuestNet to be ready; otherwise they drop
            // out or fall back to the local views.
            bool quests = QuestSettings.On && QuestNet.Ready;

            // the trials is the first word ever spoken: before a name the
            // warden introduces the test
            c.Add(Choice(
                "lodgew_menu_trials",
                quests && rank == Rank.Gestr ? (Action)QuestTalk.Exam : TrialsView));
            // Rank comparisons follow the enum order, so >= Sveinn also admits every higher rank.
            if (quests && rank >= Rank.Sveinn)
            {
                c.Add(Choice("lodgeq_menu_work", QuestTalk.Work));
                c.Add(Choice("lodgeq_menu_rumours", QuestTalk.Rumours));
                c.Add(Choice("lodgeq_tab_chain", QuestTalk.Tales));
            }
            if (quests && rank >= Rank.Veidimadr)
                c.Add(Choice("lodgeq_menu_calling", QuestTalk.Callings));
            // Power and Twig are offered whether or not quests are on; GrowthView needs an
            // affinity as well.
            if (rank >= Rank.Veidimadr)
            {
                c.Add(Choice("lodgew_menu_power", Power));
                c.Add(Choice("lodgew_menu_twig", Twig));
                if (aff != Affinity.None) c.Add(Choice("lodge_menu_growth", GrowthView));
            }
            if (Spellcraft.On) c.Add(Choice("lodge_spell_menu_tomes", SpellTomes));
            c.Add(Choice("lodgew_menu_affinities", Affinities));
            if (LodgeSettings.TalesOn) c.Add(Choice("lodgew_menu_tale", TaleFounding));
            // Only these two ranks see the rank entry, and RankView picks its checklist by telling
            // them apart.
            if (rank == Rank.Veidimadr || rank == Rank.Drengr)
                c.Add(Choice("lodgew_menu_rank", quests ? QuestTalk.RankView : (Action)RankView));
            if (rank >= Rank.Veidimadr && aff != Affinity.None) c.Add(Choice("lodgew_menu_ham", HamView));
            // A reissue is offered only when the player lacks a ring.
            if (rank >= Rank.Sveinn && !LodgeItems.HasRing(player)) c.Add(Choice("lodgew_menu_ring", Ring, 50));
            if (HuntTalk.Offered) c.Add(Choice("lodgeh_menu_thing", HuntTalk.View));
            // Closes first so the book does not open under this screen.
            c.Add(Choice("lodgew_menu_book", () => { Close(); MeginBook.Open("next"); }));
            c.Add(Choice("lodgew_menu_close", Close));

            // greet by the rank, then the stated path, then the next step
            string text = quests ? QuestTalk.Greeting(player) : TextApi.T("lodgew_greet_" + (int)rank);
            if (aff != Affinity.None)
                text += "\n\n" + TextApi.T("lodgew_greet_aff", Progression.AffinityName(aff), Lodge.MeginLevel(player));
            // next step, when there is one
            string next = NextStep.Line(player);
            // An empty line from NextStep adds nothing to the greeting.
            if (next.Length > 0)
                text += "\n\n" + TextApi.T("lodgew_next_title") + ": " + next;
            Show(text, c.ToArray());
        }

        // the founding tale and its two follow-up questions
        private static void TaleFounding()
        {
            // The three tale pages link to one another, and each has a way back to the main menu.
            Show(TextApi.T("lodgew_tale_founding"),
                Choice("lodgew_menu_tale_meaning", TaleMeaning),
                Choice("lodgew_menu_tale_keeper", TaleKeeper),
                Choice("lodgew_menu_back", Main));
        }

        private static void TaleMeaning()
        {
            Show(TextApi.T("lodgew_tale_meaning"),
                Choice("lodgew_menu_tale_founding", TaleFounding),
                Choice("lodgew_menu_tale_keeper", TaleKeeper),
                Choice("lodgew_menu_back", Main));
        }

        private static void TaleKeeper()
        {
            Show(TextApi.T("lodgew_tale_keeper"),
                Choice("lodgew_menu_tale_founding", TaleFounding),
                Choice("lodgew_menu_tale_meaning", TaleMeaning),
                Choice("lodgew_menu_back", Main));
        }

        /// <summary>
        /// Turns each pair from Trials.Lines into a checkbox line, "[x] " when true and "[  ] "
        /// when false, each ending in a newline. An empty list gives an empty string.
        /// </summary>
        private static string Lines(Player player, string kind)
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, bool> line in Trials.Lines(player, kind))
                sb.Append(line.Value ? "[x] " : "[  ] ").Append(line.Key).Append('\n');
            return sb.ToString();
        }

        // the trial, as a checkmark list and one line of where to go
        private static void TrialsView()
        {
            // The branches are checked in order. Gestr gets the ring checklist, Sveinn the wake
            // text, any other rank without an affinity the omen text, and the rest the done text.
            Player player = Player.m_localPlayer;
            if (player == null) return;
            Rank rank = Lodge.RankOf(player);
            string text;
            if (rank == Rank.Gestr)
            {
                text = TextApi.T("lodgew_trials_intro")
                    + "\n\n" + Lines(player, "ring")
                    + "\n" + TextApi.T("lodgew_trials_then");
            }
            else if (rank == Rank.Sveinn)
            {
                text = TextApi.T("lodgew_trials_wake");
            }
            else if (Lodge.AffinityOf(player) == Affinity.None)
            {
                text = TextApi.T("lodgew_trials_omen");
            }
            else
            {
                text = TextApi.T("lodgew_trials_done");
            }
            Show(text, Choice("lodgew_menu_back", Main));
        }

        // what the next leap asks, with ticks: only ranks a warden names
        private static void RankView()
        {
            // Main sends only Veidimadr and Drengr here: Veidimadr reads the "drengr" list and
            // anything else the "meistari" list. The heading names RankOf+1, the next rank in enum
            // order.
            Player player = Player.m_localPlayer;
            if (player == null) return;
            string list = Lodge.RankOf(player) == Rank.Veidimadr ? "drengr" : "meistari";
            Show(
                TextApi.T("lodgew_rank_intro", Progression.RankName(Lodge.RankOf(player) + 1))
                    + "\n\n" + Lines(player, list),
                Choice("lodgew_menu_rank_ask", () => { Close(); Progression.Ask("rank"); }),
                Choice("lodgew_menu_back", Main));
        }

        /// <summary>
        /// Without an affinity this only shows the omen text and stays on the menu.
        /// </summary>
        private static void Power()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            if (Lodge.AffinityOf(player) == Affinity.None)
            {
                Show(TextApi.T("lodgew_trials_omen"), Choice("lodgew_menu_back", Main));
                return;
            }
            // the first open place, so loaded slots are never picked over
            int slots = Lodge.SlotsOpen(player);
            // Finds the lowest slot below SlotsOpen that no non-null entry in set.slots claims.
            // Example: 3 slots with powers in 0 and 2 gives pick 1. When every slot is used, pick
            // stays 0.
            int pick = 0;
            PowerSet set = Lodge.Powers(player);
            for (int s = 0; s < slots; s++)
            {
                bool used = false;
                foreach (PowerDef d in set.slots)
                    if (d != null && d.slot == s) { used = true; break; }
                if (!used) { pick = s; break; }
            }
            // Without a builder the screen stays open with a message; otherwise it closes before
            // the builder opens at the chosen slot.
            if (!Oathline.HasBuilder) { Show(TextApi.T("lodgew_power_none"), Choice("lodgew_menu_back", Main)); return; }
            Close();
            Oathline.OpenBuilder(pick);
        }

        /// <summary>
        /// Shows the tier line, every stance with a tick, and at most one next stance to train.
        /// </summary>
        private static void GrowthView()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            LodgeState s = Lodge.State(player);
            int level = Lodge.MeginLevel(player);
            int tier = Tiers.Of(level);
            // A NextAt above 0 names the next tier's level; 0 or less shows the top-tier text
            // instead.
            int next = Tiers.NextAt(level);

            StringBuilder sb = new StringBuilder();
            sb.Append(TextApi.T("lodge_menu_tier", TextApi.T(Tiers.Key(tier)), tier, Tiers.Count,
                TextApi.T("lodge_tier_meaning_" + Mathf.Clamp(tier, 1, 5)))).Append(' ');
            sb.Append(next > 0 ? TextApi.T("lodge_menu_tier_next", next) : TextApi.T("lodge_menu_tier_top"));
            sb.Append("\n\n");

            // every stance, with its cost and the rank it needs
            string nextStance = "";
            foreach (StanceInfo f in Growth.Stances)
            {
                bool known = StanceRules.Knows(s, f.id);
                string name = TextApi.T("lodge_stance_" + f.id + "_name");
                sb.Append(known ? "[x] " : "[  ] ")
                  .Append(TextApi.T("lodge_menu_stance_line",
                      name, TextApi.T("lodge_stance_" + f.id + "_short"),
                      f.megin, Progression.RankName((Rank)Mathf.Clamp(f.rank, 0, 4)))).Append('\n');
                // The first unknown stance, in Growth.Stances order, whose Problem text is empty
                // becomes the only one offered.
                if (!known && nextStance.Length == 0 && StanceRules.Problem(s, level, f.id).Length == 0)
                    nextStance = f.id;
            }

            List<KeyValuePair<string, Action>> opt = new List<KeyValuePair<string, Action>>();
            if (nextStance.Length > 0)
            {
                string id = nextStance;
                // With no TaskDone set, a train button sends the request; otherwise the page only
                // names the task and offers no button.
                if (StanceRules.TaskDone == null)
                {
                    opt.Add(Choice("lodge_menu_stance_train",
                        () => { Close(); Progression.Ask("stance:" + id); }, Glossary.Stance(id)));
                }
                else
                {
                    sb.Append('\n').Append(TextApi.T("lodge_menu_stance_task", Glossary.Stance(id)));
                }
            }
            // The mastery page needs both Meistari or above and level 100 or more.
            if (Lodge.RankOf(player) >= Rank.Meistari && level >= 100)
                opt.Add(Choice("lodge_menu_master", MasterView));
            if (Leidir.On)
                opt.Add(Choice("lodge_menu_paths", PathsView));
            opt.Add(Choice("lodgew_menu_back", Main));
            Show(sb.ToString(), opt.ToArray());
        }

        // redraw the paths screen when it is the one showing
        internal static void RefreshPaths()
        {
            if (IsOpen && _onPaths) PathsView();
        }

        // the points a player has to spend and where they came from
        private static string PointsLine(Player player, LodgeState state)
        {
            // Level here comes from LodgeNet.Level, not Lodge.MeginLevel as on the growth page.
            // Free and total points come first, then the three sources and the burned count.
            int level = LodgeNet.Level(player);
            int contracts = Leidir.Contracts();
            return TextApi.T("lodge_path_points",
                PathRules.Free(state, level, contracts), PathRules.Total(state, level, contracts),
                PathRules.FromLevel(level), PathRules.FromRank(state.rank),
                PathRules.FromContracts(contracts), state.burned);
        }

        /// <summary>
        /// Shows the walked path with perks, stat ranks and points; with no path, or rank below
        /// PathRank, it falls through to the list.
        /// </summary>
        private static void PathsView()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            if (!Leidir.On)
            {
                Show(Leidir.Reason("off"), Choice("lodgew_menu_back", GrowthView));
                return;
            }
            LodgeState s = Lodge.State(player);
            PathInfo path = Growth.Path(s.path);
            if (path == null || s.rank < Growth.PathRank)
            {
                // no path walked yet: the list is what this screen can offer
                PathList();
                return;
            }
            int level = LodgeNet.Level(player);
            int contracts = Leidir.Contracts();
            // Free points decide which take and raise choices appear.
            int spare = PathRules.Free(s, level, contracts);
            StringBuilder sb = new StringBuilder();
            sb.Append(TextApi.T("lodge_path_now", Leidir.PathName(path.id), TextApi.T("lodge_path_" + path.id + "_passive"))).Append('\n');
            sb.Append(PointsLine(player, s)).Append("\n\n");
            foreach (PerkInfo pk in path.perks)
            {
                bool have = s.perks.Contains(pk.id);
                sb.Append(have ? "[x] " : "[  ] ").Append(Leidir.PerkName(pk.id)).Append(" (")
                  .Append(pk.points).Append("): ").Append(TextApi.T("lodge_perk_" + pk.id + "_desc")).Append('\n');
            }
            sb.Append('\n');
            foreach (StatLine st in path.stats)
            {
                int r = PathRules.StatRank(s.stats, st.id);
                sb.Append(TextApi.T("lodge_path_stat_line",
                    Leidir.StatName(st.id), r, st.ranks, Leidir.StatStep(st, r))).Append('\n');
            }

            List<KeyValuePair<string, Action>> c = new List<KeyValuePair<string, Action>>();
            PerkInfo next = PathRules.Next(s);
            // Only the perk PathRules.Next returns is offered, and only when spare covers its
            // cost. Example: spare 2 and cost 3 shows no take button.
            if (next != null && spare >= next.points)
            {
                string id = next.id;
                c.Add(Choice("lodge_path_take", () => Leidir.Ask("perk", id), Leidir.PerkName(id), next.points));
            }
            // With at least one spare point, each stat below its rank cap gets its own raise
            // button.
            if (spare >= 1)
                foreach (StatLine st in path.stats)
                    if (PathRules.StatRank(s.stats, st.id) < st.ranks)
                    {
                        // The id is copied so each button's lambda keeps its own stat.
                        string kind = st.id;
                        c.Add(Choice("lodge_path_raise", () => Leidir.Ask("stat", kind), Leidir.StatName(kind)));
                    }
            c.Add(Choice("lodge_path_others", PathList));
            c.Add(Choice("lodgew_menu_back", GrowthView));
            Show(sb.ToString(), c.ToArray());
            // Set after Show, because Show clears it.
            _onPaths = true;
        }

        // every way, and what it gives; reading ahead costs nothing
        private static void PathList()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            LodgeState s = Lodge.State(player);
            StringBuilder sb = new StringBuilder();
            sb.Append(s.rank < Growth.PathRank
                ? TextApi.T("lodge_path_intro_locked", Progression.RankName((Rank)Mathf.Clamp(Growth.PathRank, 0, 4)))
                : TextApi.T("lodge_path_intro")).Append('\n');
            sb.Append(PointsLine(player, s)).Append("\n\n");
            List<KeyValuePair<string, Action>> c = new List<KeyValuePair<string, Action>>();
            foreach (PathInfo p in Growth.Paths)
            {
                string id = p.id;
                sb.Append(id == s.path ? "> " : "").Append(Leidir.PathName(id)).Append(": ")
                  .Append(TextApi.T("lodge_path_" + id + "_desc")).Append('\n');
                c.Add(new KeyValuePair<string, Action>(Leidir.PathName(id), () => PathAbout(id)));
            }
            // a walker who already has a path goes back to it; otherwise
            // back leads to the growth screen
            bool held = Growth.Path(s.path) != null && s.rank >= Growth.PathRank;
            c.Add(Choice("lodgew_menu_back", held ? (Action)PathsView : GrowthView));
            Show(sb.ToString(), c.ToArray());
            _onPaths = true;
        }

        // one path in full: its passive, its perks, and every stat's first
        // stage with its number of ranks
        private static void PathAbout(string id)
        {
            Player player = Player.m_localPlayer;
            PathInfo p = Growth.Path(id);
            if (player == null || p == null) return;
            LodgeState s = Lodge.State(player);
            StringBuilder sb = new StringBuilder();
            sb.Append(Leidir.PathName(id)).Append(": ").Append(TextApi.T("lodge_path_" + id + "_desc")).Append('\n');
            sb.Append(TextApi.T("lodge_path_gift", TextApi.T("lodge_path_" + id + "_passive"))).Append("\n\n");
            foreach (PerkInfo pk in p.perks)
                sb.Append(Leidir.PerkName(pk.id)).Append(" (").Append(pk.points).Append("): ")
                  .Append(TextApi.T("lodge_perk_" + pk.id + "_desc")).Append('\n');
            sb.Append('\n');
            // Each stat shows its stage at rank 1 and its number of ranks.
            foreach (StatLine st in p.stats)
                sb.Append(TextApi.T("lodge_path_stat_info",
                    Leidir.StatName(st.id), Leidir.StatStep(st, 1), st.ranks)).Append('\n');

            List<KeyValuePair<string, Action>> c = new List<KeyValuePair<string, Action>>();
            // Walking is offered only once the rank allows it and only for a path other than the
            // current one.
            if (s.rank >= Growth.PathRank && s.path != id)
                c.Add(Choice("lodge_path_walk", () => PathConfirm(id)));
            c.Add(Choice("lodgew_menu_back", PathList));
            Show(sb.ToString(), c.ToArray());
        }

        /// <summary>
        /// With a current path the text shows the change fee (from pathChanges and CoinBase), the
        /// burn and the wait. The wait is never shown below 60 seconds: WaitSeconds of 30 reads as
        /// 60.
        /// </summary>
        private static void PathConfirm(string id)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            LodgeState s = Lodge.State(player);
            Show(
                Growth.Path(s.path) != null
                    ? TextApi.T("lodge_path_confirm_change", Leidir.PathName(id), PathRules.Fee(s.pathChanges, Leidir.CoinBase), Leidir.Burn, Hamskipti.WaitText(Math.Max(60d, Leidir.WaitSeconds())))
                    : TextApi.T("lodge_path_confirm", Leidir.PathName(id)),
                Choice("lodgew_menu_yes", () =>
                {
                    // check again: things may have changed since the screen was drawn
                    string reason = Leidir.Check(player, "choose", id, out _);
                    // A non-empty reason is shown with a way back to the list, and no request is
                    // sent.
                    if (reason.Length > 0) { Show(Leidir.Reason(reason), Choice("lodgew_menu_back", PathList)); return; }
                    Leidir.Ask("choose", id);
                    // The list sets _onPaths, so RefreshPaths can redraw it once the state
                    // changes.
                    PathList();
                }),
                Choice("lodgew_menu_back", () => PathAbout(id)));
        }

        // pick the slot to master
        private static void MasterView()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            LodgeState s = Lodge.State(player);
            string text = TextApi.T("lodge_menu_master_intro") + "\n\n"
                + (s.master >= 0 ? TextApi.T("lodge_menu_master_now", s.master + 1) : TextApi.T("lodge_menu_master_none"));
            List<KeyValuePair<string, Action>> c = new List<KeyValuePair<string, Action>>();
            int slots = Lodge.SlotsOpen(player);
            for (int slot = 0; slot < slots; slot++)
            {
                // The loop variable is copied per slot for the lambda. Example: 3 slots give
                // buttons labelled 1, 2 and 3 that send master:0, master:1 and master:2.
                int i = slot;
                c.Add(Choice("lodge_menu_master_slot", () => { Close(); Progression.Ask("master:" + i); }, slot + 1));
            }
            c.Add(Choice("lodgew_menu_back", GrowthView));
            Show(text, c.ToArray());
        }

        private static void Twig()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            string reason;
            // On failure the reason text from Carve is shown as it stands, with no lookup here.
            Show(LodgeItems.Carve(player, out reason) ? TextApi.T("lodgew_twig_made") : reason,
                Choice("lodgew_menu_back", Main));
        }

        private static void Ring()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            string reason;
            // Like Twig: success shows the ring text, failure shows Reissue's reason as given.
            Show(LodgeItems.Reissue(player, out reason) ? TextApi.T("lodgew_ring_again") : reason,
                Choice("lodgew_menu_back", Main));
        }

        private static void Affinities()
        {
            StringBuilder sb = new StringBuilder();
            // Walks the enum from Styrkr to Odr inclusive in declaration order, one line each.
            for (Affinity a = Affinity.Styrkr; a <= Affinity.Odr; a++)
            {
                string id = Omen.Id(a);
                sb.Append(Glossary.Affinity(id)).Append(": ").Append(TextApi.T("lodgew_aff_" + id + "_desc")).Append('\n');
            }
            Show(sb.ToString(), Choice("lodgew_menu_back", Main));
        }

        /// <summary>
        /// Shows the off text, a wait text, or the change offer in that order of checks.
        /// </summary>
        private static void HamView()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            LodgeState s = Lodge.State(player);
            if (!Hamskipti.Allowed) { Show(TextApi.T("lodgew_ham_off"), Choice("lodgew_menu_back", Main)); return; }
            // The remaining wait is measured against the current UTC ticks; anything above 0 shows
            // only the wait page.
            double wait = Hamskipti.WaitLeftSeconds(s, DateTime.UtcNow.Ticks);
            if (wait > 0) { Show(TextApi.T("lodgew_ham_wait", Hamskipti.WaitText(wait)), Choice("lodgew_menu_back", Main)); return; }
            int level = Lodge.MeginLevel(player);
            string text = TextApi.T("lodgew_ham_intro",
                Hamskipti.Fee(s.changes), level, Hamskipti.LevelAfter(level), Hamskipti.WaitText(Hamskipti.WaitSeconds()));
            List<KeyValuePair<string, Action>> c = new List<KeyValuePair<string, Action>>();
            // Offers Styrkr through Stjorn, skipping the current affinity by comparing its number
            // with s.aff.
            for (Affinity a = Affinity.Styrkr; a <= Affinity.Stjorn; a++)
                if ((int)a != s.aff)
                {
                    Affinity wanted = a;
                    c.Add(new KeyValuePair<string, Action>(Progression.AffinityName(a), () => Confirm(wanted, false)));
                }
            c.Add(Choice("lodgew_menu_back", Main));
            Show(text, c.ToArray());
        }

        /// <summary>
        /// When the current affinity is Odr, the first yes draws a second confirmation with the Odr
        /// text, and only that second yes goes on. rare is read when the page is drawn.
        /// </summary>
        private static void Confirm(Affinity wanted, bool second)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            bool rare = Lodge.AffinityOf(player) == Affinity.Odr;
            Show(TextApi.T(second ? "lodgew_ham_confirm_odr" : "lodgew_ham_confirm", Progression.AffinityName(wanted)),
                Choice("lodgew_menu_yes", () =>
                {
                    if (rare && !second) { Confirm(wanted, true); return; }
                    string reason;
                    if (!Hamskipti.CanAsk(player, wanted, out reason))
                    {
                        Show(Progression.Reason(reason), Choice("lodgew_menu_back", Main));
                        return;
                    }
                    // Success only records the choice in Hamskipti.Chosen and shows the leave
                    // text; no request is sent here.
                    Hamskipti.Chosen = wanted;
                    Show(TextApi.T("lodgew_ham_leave", Progression.AffinityName(wanted)), Choice("lodgew_menu_close", Close));
                }),
                Choice("lodgew_menu_back", Main));
        }

        private static KeyValuePair<string, Action> SpellMenuChoice()
        {
            // Closes this screen, then opens the spell menu with an empty argument.
            return Choice("lodge_spell_menu_open", () => { Close(); SpellMenu.Open(""); });
        }

        /// <summary>
        /// True only while the panel is showing and was opened through Stall.
        /// </summary>
        internal static bool AtStall => IsOpen && _stall;

        // the ladder stall: the shop's screen, with the keeper's voice
        internal static void Stall(Transform stall)
        {
            // Unlike Open, this sets _stall itself, uses the stall's name as the title and goes
            // straight to the tome shelf.
            if (GUIManager.Instance == null || GUIManager.CustomGUIFront == null || stall == null) return;
            _speaker = stall;
            if (_root == null) Build();
            _stall = true;
            _root.SetActive(true);
            if (!_blocking) { _blocking = true; GUIManager.BlockInput(true); }
            if (_title != null) _title.text = SpellStall.Name;
            SpellTomes();
        }

        private static void ShopBack()
        {
            // At a stall, backing out closes the screen, since there is no main menu to return to.
            if (_stall) { Close(); return; }
            Main();
        }

        /// <summary>
        /// An empty string means the tome can be bought; anything else is a reason code.
        /// </summary>
        private static string TomeLock(string id)
        {
            // same answer the grimoire shows, so the shop can never read as
            // free when the menu says the other half is held back
            return Spellcraft.CanBuy(id);
        }

        // the tome shelf: tomes that can be bought are offered, known ones
        // are named, and the ones still out of reach are listed by what
        // they wait for
        private static void SpellTomes()
        {
            Player player = Player.m_localPlayer;
            // With no player or spellcraft off, it backs out the same way as the shop's Back.
            if (player == null || !Spellcraft.On) { ShopBack(); return; }
            List<KeyValuePair<string, Action>> c = new List<KeyValuePair<string, Action>>();
            StringBuilder sb = new StringBuilder();
            sb.Append(TextApi.T(_stall ? "lodge_spell_stall_greet" : "lodge_spell_shop_greet")).Append("\n\n");
            sb.Append(TextApi.T("lodge_spell_shop_coins", LodgeNet.Coins(player)));
            bool lootOnly = false;
            List<string> known = new List<string>();
            // the tomes this player still cannot have, grouped by the one
            // thing that is missing, so a shop full of early tomes reads as
            // a few reasons, not a line each. The ordering stays the book's own
            List<string> walls = new List<string>();
            List<List<string>> wallList = new List<List<string>>();
            SpellState sShop = Spellcraft.State(player);
            foreach (SpellInfo s in SpellBook.Spells)
            {
                // The type is written in full because the method SpellTomes hides the type of the
                // same name here. Tomes not open or not on the shelf are skipped.
                if (!SpellRules.Open(s) || !MidgardPlus.Lodge.SpellTomes.Has(s.id)) continue;
                // A price of 0 or less marks the tome as loot-only; it gets the note below and no
                // button.
                if (s.coin <= 0) { lootOnly = true; continue; }
                string id = s.id;
                string reason = TomeLock(id);
                // "coins" still gets a button, so a tome the player cannot afford is listed and
                // its page explains why. Reason codes not handled here add nothing.
                if (reason.Length == 0 || reason == "coins")
                    c.Add(new KeyValuePair<string, Action>(
                        TextApi.T("lodge_spell_shop_tome", SpellText.Name(id), s.coin), () => SpellTome(id)));
                else if (reason == "known") known.Add(SpellText.Name(id));
                else if (reason == "skill" || reason == "bosses")
                {
                    string label = reason == "skill"
                        ? TextApi.T("lodge_spell_shop_wait_skill", SpellText.School(s.school), SpellRules.SkillFor(s.rank), SpellRules.SkillLevel(sShop, s.school))
                        : TextApi.T("lodge_spell_shop_wait_bosses", SpellRules.BossesFor(s.rank));
                    // Tomes with the same label text share one line, in order of first appearance.
                    // Example: two tomes waiting on the same skill level read "label: A, B".
                    int at = walls.IndexOf(label);
                    if (at < 0) { walls.Add(label); wallList.Add(new List<string>()); at = walls.Count - 1; }
                    wallList[at].Add(SpellText.Name(id));
                }
            }
            if (known.Count > 0)
                sb.Append('\n').Append(TextApi.T("lodge_spell_shop_known", string.Join(", ", known.ToArray())));
            if (lootOnly)
                sb.Append("\n\n").Append(TextApi.T("lodge_spell_shop_loot", SpellText.Rank(4), SpellText.Rank(5)));
            if (walls.Count > 0)
            {
                sb.Append('\n');
                for (int w = 0; w < walls.Count; w++)
                    sb.Append('\n').Append(walls[w]).Append(": ").Append(string.Join(", ", wallList[w].ToArray()));
            }
            c.Add(SpellMenuChoice());
            // a stall stands on the road with no shop screen to return
            // to: the door ends the reading
            c.Add(_stall ? Choice("lodgew_menu_close", Close) : Choice("lodgew_menu_back", Main));
            Show(sb.ToString(), c.ToArray());
        }

        /// <summary>
        /// A locked tome gets only a Back button, with its reason shown; "coins" counts as locked
        /// here.
        /// </summary>
        private static void SpellTome(string id)
        {
            SpellInfo meta = SpellBook.Spell(id);
            if (meta == null || !Spellcraft.On) { SpellTomes(); return; }
            string reason = TomeLock(id);
            StringBuilder sb = new StringBuilder();
            sb.Append(SpellText.Named(id)).Append('\n');
            sb.Append(SpellText.School(meta.school)).Append(", ").Append(SpellText.Rank(meta.rank)).Append("\n\n");
            sb.Append(SpellText.About(id)).Append("\n\n");
            sb.Append(TextApi.T("lodge_spell_shop_price", meta.coin));
            if (reason.Length > 0)
            {
                sb.Append('\n').Append(SpellText.Reason(reason, meta));
                Show(sb.ToString(), Choice("lodgew_menu_back", SpellTomes));
                return;
            }
            Show(sb.ToString(), Choice("lodge_spell_shop_buy", () => SpellBuy(id), meta.coin), Choice("lodgew_menu_back", SpellTomes));
        }

        private static void SpellBuy(string id)
        {
            SpellInfo meta = SpellBook.Spell(id);
            string reason = TomeLock(id);
            // The lock is checked again before buying; an empty reason from Buy as well means the
            // purchase went through.
            if (reason.Length == 0) reason = Spellcraft.Buy(id);
            if (reason.Length > 0)
            {
                Show(SpellText.Reason(reason, meta), Choice("lodgew_menu_back", SpellTomes));
                return;
            }
            Show(TextApi.T("lodge_spell_shop_bought", SpellText.Named(id)),
                Choice("lodgew_menu_back", SpellTomes), Choice("lodgew_menu_close", Close));
        }
    }
}
