/*
 * Builds and runs the second layout of the builder panel: one page, 1640 by 900 units, under
 * Jotunn's custom GUI front, with an affinity wheel and filters on the left, a grid of cards in
 * the middle and a detail column on the right. BuildV2 creates the fixed widgets once and keeps
 * them in static fields. RefreshV2 collects one CardEntry per base shape and live art, rebuilds
 * the cards only when a signature of ids, lock codes, efficiencies and language changes, and then
 * refills the wheel, the make-up column, the oaths, the filter and the detail. Card clicks go
 * through Choose, which either peeks at a locked card beside the draft or hands the change to
 * Pick, while the filter buttons edit the shared CardFilter and call ApplyFilter. ForgetV2 drops
 * every widget reference when the page is destroyed, and the Pilot methods let a test harness
 * drive the same paths.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using MidgardPlus.Api;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MidgardPlus.Lodge
{
    /// <summary>
    ///     The second look of the builder: the affinity wheel and filters on the left, the card
    ///     grid in the middle, the chosen shape's detail, make-up and oaths on the right.  The
    ///     whole page is fitted to the screen as one unit.
    /// </summary>
    public static partial class BuilderPanel
    {
        /// <summary>
        /// The page's design size. BuildV2 places every child in these units, and PanelFit.Apply
        /// then fits the whole root to the screen, so the numbers below stay correct at any
        /// resolution.
        /// </summary>
        private const float WideV2 = 1640f;
        private const float HighV2 = 900f;
        /// <summary>
        /// Cell size of the card grid; CardWide is also the width of the efficiency caption in the
        /// detail column.
        /// </summary>
        private const float CardWide = 130f;
        private const float CardHigh = 162f;
        /// <summary>
        /// The preview rect is built at 406 by 740 and scaled by this factor, so it covers about
        /// 268 by 488 units of the detail column (406 × 0.66 ≈ 268, 740 × 0.66 ≈ 488).
        /// </summary>
        private const float PreviewScale = 0.66f;

        /// <summary>
        /// Set by BuildV2 and cleared by Forget; Refresh and Paint test it to hand off to RefreshV2
        /// and PaintV2.
        /// </summary>
        private static bool _v2;            // this instance runs the second look

        // A locked card being looked at.  It rides beside the draft rather than replacing it,
        // so what the smith is working on is never changed by a look; ShownDef reads either.
        private static PowerDef _peek;

        /// <summary>
        /// Widgets of the page, filled by BuildV2 and its helpers and all set back to null in
        /// ForgetV2, so a closed page leaves no reference to destroyed objects.
        /// </summary>
        private static RectTransform _vFamilies, _vCards;
        private static ScrollRect _vCardScroll;
        private static Text _vCount, _vCenter, _vName, _vGloss, _vLine, _vDesc, _vNeeds;
        private static Text _vEff, _vEffCaption, _vStatus, _vBudget;
        private static Image _vBudgetFill;
        private static RectTransform _vBudgetBack, _vPips;
        private static InputField _vSearch;
        private static Button _vTierFilter, _vStateFilter, _vTeacherFilter, _vElementFilter, _vClear;
        /// <summary>
        /// Unlike the fields above, these four holders are recreated by FillMake on every refresh,
        /// because the make-up column is cleared and rebuilt each time.
        /// </summary>
        private static RectTransform _vMake, _vMods, _vSlots, _vOaths;
        private static Text _vOathHead;
        private static Image _vIcon;

        /// <summary>
        /// Read by the test harness; LookReport passes on whatever HallKit reports as resolved.
        /// </summary>
        internal static bool LooksV2 => _v2;
        internal static string LookReport => HallKit.Resolved;

        // How many cards the page shows right now, for the test harness.
        internal static int CardsShown
        {
            get
            {
                // Only views from the latest FillCards are in Views, and ApplyFilter deactivates
                // the cards the filter rejects, so this counts the cards that pass the filter.
                var shown = 0;
                foreach (var view in Views.Values)
                    if (view.Root != null && view.Root.activeSelf) shown++;
                return shown;
            }
        }

        /// <summary>
        /// Counts every collected card, including the ones the filter hides.
        /// </summary>
        internal static int CardsTotal => Entries.Count;

        // What the page says to the smith right now.
        internal static string StatusText => _vStatus != null ? _vStatus.text : (_note != null ? _note.text : "");

        // The shape she has clicked.
        internal static string FocusShape => _focus;

        /// <summary>
        /// The order here is the cycle of the oath-tier button in FillMake and of the tier row in
        /// FillArts; FillMake keeps only the ids ArtRules.TierOn accepts.
        /// </summary>
        private static readonly string[] OathTierIds = { "", "daudaeidr", "lifeidr" };   // empty = plain
        /// <summary>
        /// The first look groups its shape rows in this order; shapes whose family is missing from
        /// the list get no row there.
        /// </summary>
        private static readonly string[] FamilyOrder = { "styrkr", "hamr", "skot", "smid", "stjorn", "odr", "all" };
        /// <summary>
        /// Static, so the search, tier, state, teacher, element, affinity and family choices
        /// outlive a closed page and greet the next one.
        /// </summary>
        private static readonly CardFilter Filter = new CardFilter();
        /// <summary>
        /// The cards in Collect order, replaced only when the signature changes, so the filter and
        /// the focus glow can run over it without rebuilding.
        /// </summary>
        private static readonly List<CardEntry> Entries = new List<CardEntry>();
        /// <summary>
        /// Card views keyed by shape id with ordinal comparison, so the filter can reach each
        /// card's GameObject and glow ring without searching the grid.
        /// </summary>
        private static readonly Dictionary<string, CardView> Views =
            new Dictionary<string, CardView>(StringComparer.Ordinal);
        /// <summary>
        /// One node per BuilderV2Rules.Wheel entry, in wheel order, recoloured by FillWheel.
        /// </summary>
        private static readonly List<WheelNode> Nodes = new List<WheelNode>();

        // Teacher names and titles, loaded for the current game language.
        private static readonly Dictionary<string, string> TeacherNames =
            new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// The language code TeacherNames was loaded for; a different code forces a reload.
        /// </summary>
        private static string _teacherLanguage = "";
        /// <summary>
        /// The key of the last card set; an empty value makes the next RefreshV2 rebuild every
        /// card.
        /// </summary>
        private static string _signature = "";
        /// <summary>
        /// The shape whose card shows the orange glow ring.
        /// </summary>
        private static string _focus = "";

        /// <summary>
        /// Ties a card entry to its GameObject and glow so ApplyFilter can show, hide and light it
        /// in place.
        /// </summary>
        private sealed class CardView
        {
            public CardEntry Entry;
            public GameObject Root;
            public Image Glow;
        }

        /// <summary>
        /// The parts of a wheel node that FillWheel recolours on each refresh: percent, halo, ring
        /// and name.
        /// </summary>
        private sealed class WheelNode
        {
            public string Affinity;
            public Button Button;
            public Image Ring;
            public Image Halo;
            public Text Percent;
            public Text Name;
            public Text Gloss;
        }

        /// <summary>
        /// Called from Forget when the page goes. Clearing Views and _signature makes the next
        /// RefreshV2 rebuild every card; Entries, Filter and the teacher table are kept.
        /// </summary>
        private static void ForgetV2()
        {
            Views.Clear(); Nodes.Clear(); _signature = ""; _peek = null;
            _vFamilies = null; _vCards = null; _vCardScroll = null; _vCount = null; _vCenter = null;
            _vName = null; _vGloss = null; _vLine = null; _vDesc = null; _vNeeds = null;
            _vEff = null; _vEffCaption = null; _vStatus = null; _vBudget = null; _vBudgetFill = null;
            _vBudgetBack = null; _vPips = null; _vSearch = null; _vTierFilter = null;
            _vStateFilter = null; _vTeacherFilter = null; _vElementFilter = null; _vClear = null;
            _vMake = null; _vMods = null; _vSlots = null; _vOaths = null; _vOathHead = null; _vIcon = null;
        }

        /// <summary>
        /// Builds the second look once per page. _v2 goes first so any Refresh or Paint reaches the
        /// V2 versions, and HallKit.Reset runs before any HallKit widget is made. The header comes
        /// next, then the three columns.
        /// </summary>
        private static void BuildV2()
        {
            _v2 = true;
            HallKit.Reset();
            // The root is anchored at the centre of the GUI front at its design size, and
            // PanelFit.Apply then scales it as one unit.
            var front = (RectTransform)GUIManager.CustomGUIFront.transform;
            var root = PanelKit.NewRect("MidgardPlusLodgeBuilderHall", front);
            _panel = root.gameObject;
            PanelKit.Anchor(root, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, new Vector2(WideV2, HighV2));
            PanelFit.Apply(root, front, WideV2, HighV2);
            HallKit.Paint(_panel, HallKit.PanelWood, HallKit.Wood);
            HallKit.Trim(root, HallKit.Bronze, 2f);

            // The Driver calls Frame every update and Gone when the panel is destroyed; Hold(true)
            // blocks game input until Close or Gone releases it.
            _panel.AddComponent<Driver>();
            Hold(true);

            // --- the header: title, subtitle, level line and slot tabs ---
            var title = HallKit.Text(root, Title, 36, HallKit.Orange, TextAnchor.MiddleLeft, true);
            title.horizontalOverflow = HorizontalWrapMode.Overflow;
            PanelKit.Anchor(title.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1),
                new Vector2(24, -8), new Vector2(320, 48));
            var subtitle = HallKit.Text(root, TextApi.T("lodge_b2_subtitle"), 15, HallKit.Bone, TextAnchor.MiddleLeft, false);
            subtitle.horizontalOverflow = HorizontalWrapMode.Overflow;
            PanelKit.Anchor(subtitle.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1),
                new Vector2(340, -14), new Vector2(420, 36));
            // _head is shared with the first look; RefreshV2 writes the Megin level, the affinity
            // and the tier into it.
            _head = HallKit.Text(root, "", 17, HallKit.Bone, TextAnchor.MiddleRight, false);
            _head.horizontalOverflow = HorizontalWrapMode.Overflow;
            PanelKit.Anchor(_head.rectTransform, new Vector2(1, 1), new Vector2(1, 1), new Vector2(1, 1),
                new Vector2(-510, -14), new Vector2(360, 36));
            // Holder for the four slot tabs; FillSlotTabs refills it on every refresh, and the
            // layout gives each tab an equal share of the 470 units.
            _tabs = PanelKit.NewRect("Slots", root);
            PanelKit.Anchor(_tabs, new Vector2(1, 1), new Vector2(1, 1), new Vector2(1, 1), new Vector2(-22, -12), new Vector2(470, 40));
            var tabsLayout = _tabs.gameObject.AddComponent<HorizontalLayoutGroup>();
            tabsLayout.spacing = 6;
            tabsLayout.childControlWidth = true;
            tabsLayout.childControlHeight = true;
            tabsLayout.childForceExpandWidth = true;
            tabsLayout.childForceExpandHeight = true;
            // A two-unit rule under the header, stretched across the page and inset 18 units at
            // each side (a size delta of -36).
            var rule = PanelKit.NewRect("Rule", root);
            PanelKit.Anchor(rule, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0.5f, 1),
                new Vector2(0, -62), new Vector2(-36, 2));
            var ruleImage = rule.gameObject.AddComponent<Image>();
            ruleImage.sprite = HallKit.White;
            ruleImage.color = HallKit.BronzeDim;
            ruleImage.raycastTarget = false;

            // The columns sit at x 16, 312 and 1040 with widths 284, 716 and 584; they end at 300,
            // 1028 and 1624, which leaves a 16-unit margin at the right edge of the 1640-unit
            // page.
            BuildWheel(root);
            BuildGrid(root);
            BuildDetail(root);
        }

        // The affinity wheel: one node per family on a polygon with spokes to a hub that names
        // the current pick, then the search and filter buttons and a legend below.
        private static void BuildWheel(RectTransform panel)
        {
            var frame = HallKit.Sunken(panel, "Wheel", 16, 72, 284, 812);
            PanelKit.Anchor(HallKit.Text(frame, TextApi.T("lodge_b2_wheel"), 22,
                HallKit.Orange, TextAnchor.MiddleCenter, true).rectTransform,
                new Vector2(0, 1), new Vector2(1, 1), new Vector2(0.5f, 1), new Vector2(0, -6), new Vector2(-12, 30));
            // The box is 284 by 270, so the hub at (142, -135) is its centre, measured from its
            // top-left corner with y running negative downward.
            var geometry = PanelKit.Box(frame, 0, 38, 284, 270);
            geometry.name = "Hexagon";
            var hub = new Vector2(142, -135);
            // HexPoint gives each node's offset from the hub as an x, y pair; adding the hub turns
            // it into box coordinates. There is one vertex per wheel entry.
            var vertex = new Vector2[BuilderV2Rules.Wheel.Length];
            for (int i = 0; i < vertex.Length; i++)
            {
                var point = BuilderV2Rules.HexPoint(i, 96f);
                vertex[i] = hub + new Vector2(point[0], point[1]);
            }
            // The rim and spokes are drawn before the hub and the nodes so that those, as later
            // siblings, render on top of the lines.
            for (int i = 0; i < vertex.Length; i++)
            {
                // The rim between neighbours and a faint spoke to the hub.
                Line(geometry, vertex[i], vertex[(i + 1) % vertex.Length], HallKit.BronzeDim, 3);
                Line(geometry, hub, vertex[i], new Color(HallKit.Bronze.r, HallKit.Bronze.g, HallKit.Bronze.b, 0.18f), 1);
            }
            // A 92 by 60 plate centred on the hub; FillWheel writes into _vCenter either the
            // smith's own affinity or the one the filter picked.
            var centreRect = PanelKit.NewRect("Hub", geometry);
            PanelKit.Anchor(centreRect, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0.5f, 0.5f), hub, new Vector2(92, 60));
            HallKit.Paint(centreRect.gameObject, HallKit.SlotSprite, HallKit.Inset).raycastTarget = false;
            _vCenter = HallKit.Text(centreRect, "", 13,
                HallKit.Bone, TextAnchor.MiddleCenter, false);
            _vCenter.verticalOverflow = VerticalWrapMode.Overflow;
            PanelKit.Stretch(_vCenter.rectTransform, 2, 2, 2, 2);

            // The nodes are added after the lines and the hub so they draw above them, and
            // Nodes[i] matches BuilderV2Rules.Wheel[i].
            for (int i = 0; i < vertex.Length; i++)
                Nodes.Add(Node(geometry, BuilderV2Rules.Wheel[i], vertex[i]));

            var help = HallKit.Text(frame, TextApi.T("lodge_b2_wheel_help"), 13, HallKit.BoneDim, TextAnchor.UpperLeft, false);
            help.verticalOverflow = VerticalWrapMode.Truncate;
            PanelKit.Anchor(help.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0.5f, 1),
                new Vector2(0, -312), new Vector2(-28, 74));

            // The column holds the find label, the search field, four cycling filter buttons and
            // the clear button, with 6 units between them.
            var stack = PanelKit.Column(frame, 6);
            PanelKit.Anchor(stack, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0.5f, 1),
                new Vector2(0, -392), new Vector2(-28, 250));
            PanelKit.Sized(HallKit.Text(stack, TextApi.T("lodge_b2_find"), 19,
                HallKit.Orange, TextAnchor.LowerLeft, true), -1f, 24f, 1f);
            _vSearch = HallKit.Field(stack, TextApi.T("lodge_b2_search_hint"), 32);
            // The filter outlives the page, so a new field shows the text it still searches by.
            _vSearch.SetTextWithoutNotify(Filter.text);
            PanelKit.Sized(_vSearch, -1f, 32f, 1f);
            // Each keystroke writes the filter and reapplies it; only card visibility changes, no
            // card is rebuilt. A null value is stored as empty.
            _vSearch.onValueChanged.AddListener(value =>
            {
                Filter.text = value ?? "";
                ApplyFilter();
            });
            // Steps Filter.tier with BuilderV2Rules.Next and a count of 6. ApplyFilter words 0 as
            // all and any other value as a Roman numeral.
            _vTierFilter = HallKit.Button(stack, "", false, () =>
            {
                Filter.tier = BuilderV2Rules.Next(Filter.tier, 6);
                ApplyFilter();
            }, 14);
            PanelKit.Sized(_vTierFilter, -1f, 30f, 1f);
            // Steps Filter.state with a count of 3. ApplyFilter words StateOpen and StateLocked by
            // name and anything else as all.
            _vStateFilter = HallKit.Button(stack, "", false, () =>
            {
                Filter.state = BuilderV2Rules.Next(Filter.state, 3);
                ApplyFilter();
            }, 14);
            PanelKit.Sized(_vStateFilter, -1f, 30f, 1f);
            // The teacher options are rebuilt from the current cards on each click, starting with
            // the empty choice that means no teacher filter.
            _vTeacherFilter = HallKit.Button(stack, "", false, () =>
            {
                Filter.teacher = BuilderV2Rules.NextOf(TeacherOptions(), Filter.teacher);
                ApplyFilter();
            }, 14);
            PanelKit.Sized(_vTeacherFilter, -1f, 30f, 1f);
            // Cycles through the empty choice, then every catalog element in catalog order.
            _vElementFilter = HallKit.Button(stack, "", false, () =>
            {
                Filter.element = BuilderV2Rules.NextOf(ElementOptions(), Filter.element);
                ApplyFilter();
            }, 14);
            PanelKit.Sized(_vElementFilter, -1f, 30f, 1f);
            _vClear = HallKit.Button(stack, TextApi.T("lodge_b2_clear"), false, () =>
            {
                // Filter.Clear resets the family too, so the family is saved first and put back.
                // The field is emptied without notifying, so its listener does not run ApplyFilter
                // a second time.
                var wasFamily = Filter.family;   // the family tab is kept
                Filter.Clear(); Filter.family = wasFamily;
                if (_vSearch != null) _vSearch.SetTextWithoutNotify("");
                ApplyFilter();
            }, 14);
            PanelKit.Sized(_vClear, -1f, 28f, 1f);

            // The legend column below the filters: a heading and four rows taken from the keys
            // lodge_b2_legend_1 to lodge_b2_legend_4.
            var legend = PanelKit.Column(frame, 3);
            PanelKit.Anchor(legend, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0.5f, 1),
                new Vector2(0, -650), new Vector2(-28, 156));
            PanelKit.Sized(HallKit.Text(legend, TextApi.T("lodge_b2_legend"), 17,
                HallKit.Orange, TextAnchor.LowerLeft, true), -1f, 22f, 1f);
            for (int i = 1; i <= 4; i++)
            {
                // Invariant culture keeps the digit in the key independent of the player's locale.
                var percentKey = "lodge_b2_legend_" + i.ToString(CultureInfo.InvariantCulture);
                var row = HallKit.Text(legend, TextApi.T(percentKey),
                    12, HallKit.BoneDim, TextAnchor.UpperLeft, false);
                row.verticalOverflow = VerticalWrapMode.Truncate;
                PanelKit.Sized(row, -1f, 30f, 1f);
            }
        }

        /// <summary>
        /// Draws a straight bar between two points given from the top-left of the parent. It is
        /// centred at the midpoint, as long as the distance and rotated by atan2. For example, from
        /// (0, 0) to (30, -40) gives length 50, centre (15, -20) and an angle of about -53.13
        /// degrees.
        /// </summary>
        private static void Line(RectTransform parent, Vector2 from, Vector2 to, Color color, float thick)
        {
            var rect = PanelKit.NewRect("Spoke", parent);
            var delta = to - from;
            // The anchors sit at the top-left corner so that the positions match the vertex
            // coordinates, which run down from the top as negative y.
            rect.anchorMin = new Vector2(0, 1); rect.anchorMax = new Vector2(0, 1);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = (from + to) * 0.5f;
            rect.sizeDelta = new Vector2(delta.magnitude, thick);
            rect.localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg);
            var image = rect.gameObject.AddComponent<Image>();
            image.sprite = HallKit.White;
            image.color = color;
            // With raycasts off, the lines never take clicks meant for the nodes drawn over them.
            image.raycastTarget = false;
        }

        // One node of the wheel: a disc with its affinity's ring, sigil, name, gloss and cost
        // percent, over a halo lit for the smith's own affinity or the filtered one.
        private static WheelNode Node(RectTransform wheel, string affinity, Vector2 at)
        {
            var node = new WheelNode { Affinity = affinity };
            // The halo is added to the wheel before the node rect, so it sits behind it. It starts
            // fully transparent, and FillWheel lights it.
            var haloRect = PanelKit.NewRect("Halo", wheel);
            PanelKit.Anchor(haloRect, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0.5f, 0.5f), at, new Vector2(90, 90));
            node.Halo = haloRect.gameObject.AddComponent<Image>();
            node.Halo.sprite = PanelKit.Glow;
            node.Halo.color = new Color(1f, 0.7f, 0.3f, 0f);
            node.Halo.raycastTarget = false;
            var rect = PanelKit.NewRect("Node_" + affinity, wheel);
            // At 82 units inside the 90-unit halo, a 4-unit rim of glow can show around the disc.
            PanelKit.Anchor(rect, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0.5f, 0.5f), at, new Vector2(82, 82));
            var face = HallKit.Paint(rect.gameObject, HallKit.SlotSprite, new Color(0.85f, 0.8f, 0.72f, 1f));
            node.Button = rect.gameObject.AddComponent<Button>();
            node.Button.targetGraphic = face;
            HallKit.Tint(node.Button, false);
            // Unfocus runs first, then the toggle: clicking the affinity already in the filter
            // clears it to empty, and clicking any other node sets it.
            node.Button.onClick.AddListener(PanelKit.Unfocus);
            node.Button.onClick.AddListener(() =>
            {
                Filter.affinity = Filter.affinity == affinity ? "" : affinity;
                ApplyFilter();
            });
            var ringRect = PanelKit.NewRect("Ring", rect);
            // Negative insets make the ring overhang the face by 2 units on each side.
            PanelKit.Stretch(ringRect, -2, -2, -2, -2);
            node.Ring = ringRect.gameObject.AddComponent<Image>();
            node.Ring.sprite = PanelKit.RingSprite;
            node.Ring.type = Image.Type.Sliced;
            node.Ring.color = HallKit.AffinityColor(affinity);
            node.Ring.raycastTarget = false;
            var iconRect = PanelKit.NewRect("Icon", rect);
            PanelKit.Anchor(iconRect, new Vector2(0.5f, 1), new Vector2(0.5f, 1), new Vector2(0.5f, 1),
                new Vector2(0, -4), new Vector2(26, 26));
            var icon = iconRect.gameObject.AddComponent<Image>();
            icon.raycastTarget = false;
            icon.preserveAspect = true;
            // An Image with no sprite draws a plain white rectangle, so it is disabled when no
            // sigil is found.
            var sigil = AffinityIcon(affinity);
            icon.sprite = sigil;
            icon.enabled = sigil != null;
            icon.color = HallKit.AffinityColor(affinity);
            // The texts stack up from the bottom edge: the percent at 2, the gloss at 18 and the
            // name at 33.
            node.Name = HallKit.Text(rect, ShortAffinity(affinity), 12,
                HallKit.Bone, TextAnchor.MiddleCenter, true);
            node.Name.horizontalOverflow = HorizontalWrapMode.Overflow;
            PanelKit.Anchor(node.Name.rectTransform, new Vector2(0, 0), new Vector2(1, 0), new Vector2(0.5f, 0),
                new Vector2(0, 33), new Vector2(0, 15));
            node.Gloss = HallKit.Text(rect, AffinityGloss(affinity), 10,
                HallKit.BoneDim, TextAnchor.MiddleCenter, false);
            node.Gloss.fontStyle = FontStyle.Italic;
            node.Gloss.verticalOverflow = VerticalWrapMode.Truncate;
            node.Gloss.resizeTextForBestFit = true;
            node.Gloss.resizeTextMinSize = 8;
            node.Gloss.resizeTextMaxSize = 10;
            PanelKit.Anchor(node.Gloss.rectTransform, new Vector2(0, 0), new Vector2(1, 0), new Vector2(0.5f, 0),
                new Vector2(0, 18), new Vector2(-4, 15));
            // The percent starts empty; FillWheel writes the efficiency or the shut label.
            node.Percent = HallKit.Text(rect, "", 13, HallKit.Bone, TextAnchor.MiddleCenter, false);
            PanelKit.Anchor(node.Percent.rectTransform, new Vector2(0, 0), new Vector2(1, 0), new Vector2(0.5f, 0),
                new Vector2(0, 2), new Vector2(0, 16));
            return node;
        }

        // The affinity's own sigil from the art bundle; "all" has none.
        private static Sprite AffinityIcon(string affinity)
        {
            if (!LodgeArt.HasBundle || string.IsNullOrEmpty(affinity) || affinity == "all") return null;
            // The first letter is upper-cased for the asset name, so "styrkr" looks up
            // "MPL_Icon_Aff_Styrkr".
            var set = char.ToUpperInvariant(affinity[0]) + affinity.Substring(1);
            try { return LodgeArt.Asset<Sprite>("MPL_Icon_Aff_" + set); }
            catch (Exception) { return null; }   // no sigil — the node stands without it
        }

        /// <summary>
        /// Looks up the shape's art by its id as given. It gives null without the bundle, for an
        /// empty id, or when the lookup throws; callers then fall back to AffinityIcon.
        /// </summary>
        private static Sprite ShapeIcon(string id)
        {
            if (!LodgeArt.HasBundle || string.IsNullOrEmpty(id)) return null;
            try { return LodgeArt.Asset<Sprite>("MPL_Icon_Shape_" + id); }
            catch (Exception) { return null; }   // not every shape has art yet
        }

        /// <summary>
        /// Gives empty for "all" and for an empty affinity; otherwise it gives whatever TextApi.T
        /// returns for the gloss key, without checking it against the key.
        /// </summary>
        private static string AffinityGloss(string affinity)
        {
            return affinity != "all" && !string.IsNullOrEmpty(affinity)
                ? TextApi.T("lodge_b2_aff_" + affinity + "_gloss") : "";
        }

        // The shape's own gloss, or empty when the key has no text of its own.
        private static string ShapeGloss(string id)
        {
            // A result equal to the key is treated as no text, so for an id "x" the key
            // "lodge_b2_shape_x_gloss" coming back unchanged gives an empty string.
            var key = "lodge_b2_shape_" + id + "_gloss";
            var text = TextApi.T(key);
            return !string.IsNullOrEmpty(text) && text != key ? text : "";
        }

        // Name with gloss in one token.
        private static string Named(string name, string gloss)
        {
            // For example, Named("A", "b") gives "A (b)"; an empty or null gloss leaves the name
            // alone.
            return string.IsNullOrEmpty(gloss) ? name : name + " (" + gloss + ")";
        }

        // The affinity's name without its bracketed part.
        private static string ShortAffinity(string affinity)
        {
            // "all" has no Affinity value, so it takes its own label key.
            if (affinity == "all") return TextApi.T("lodge_build_family_all");
            var name = Progression.AffinityName(WheelRules.Of(affinity));
            // "Name (Gloss)" becomes "Name". The bracket must come after at least one character,
            // so a name that starts with " (" is kept whole.
            var bracket = name.IndexOf(" (", StringComparison.Ordinal);
            return bracket > 0 ? name.Substring(0, bracket) : name;
        }

        // The family tabs above a five-column grid of cards.
        private static void BuildGrid(RectTransform panel)
        {
            // The middle frame at x 312, 716 units wide.
            var frame = HallKit.Sunken(panel, "Powers", 312, 72, 716, 812);
            _vFamilies = PanelKit.NewRect("Families", frame);
            PanelKit.Anchor(_vFamilies, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0.5f, 1),
                new Vector2(0, -8), new Vector2(-16, 128));
            // Six tabs of 112 with 4-unit gaps take 692 units of the 700 available (716 minus 16),
            // and the 128-unit height fits four rows (4 × 29 + 3 × 4).
            var tabs = _vFamilies.gameObject.AddComponent<GridLayoutGroup>();
            tabs.cellSize = new Vector2(112, 29);
            tabs.spacing = new Vector2(4, 4);
            tabs.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            tabs.constraintCount = 6;
            tabs.childAlignment = TextAnchor.UpperLeft;
            // The count line under the tabs; ApplyFilter fills it with shown, open and total.
            _vCount = HallKit.Text(frame, "", 14, HallKit.BoneDim, TextAnchor.MiddleLeft, false);
            _vCount.horizontalOverflow = HorizontalWrapMode.Overflow;
            PanelKit.Anchor(_vCount.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0.5f, 1),
                new Vector2(0, -140), new Vector2(-24, 22));
            // HallKit.Scroll gives content with a VerticalLayoutGroup. Unity allows one
            // LayoutGroup per GameObject, so it is removed at once with DestroyImmediate; a
            // deferred Destroy would still be present when the GridLayoutGroup is added.
            _vCards = HallKit.Scroll(frame, out _vCardScroll);
            // The 166-unit top inset clears the family tabs and the count line, which ends 162
            // units down (140 + 22).
            PanelKit.Stretch((RectTransform)_vCardScroll.transform, 4, 166, 4, 6);
            var column = _vCards.GetComponent<VerticalLayoutGroup>();
            if (column != null) UnityEngine.Object.DestroyImmediate(column);
            var grid = _vCards.gameObject.AddComponent<GridLayoutGroup>();
            // Five columns of 130 with 5-unit gaps and 4 units of padding per side need 678 units,
            // which fits inside the roughly 708-unit scroll.
            grid.cellSize = new Vector2(CardWide, CardHigh);
            grid.spacing = new Vector2(5, 6);
            grid.padding = new RectOffset(4, 4, 4, 4);
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = 5;
            grid.childAlignment = TextAnchor.UpperLeft;
        }

        // The right column: icon, name, gloss and line of the shape, its efficiency, the
        // description, the preview, the make-up column, the name field, the budget bar, the
        // status line and the buttons.
        private static void BuildDetail(RectTransform panel)
        {
            // The right frame at x 1040, 584 units wide.
            var frame = HallKit.Sunken(panel, "Detail", 1040, 72, 584, 812);
            var iconRect = PanelKit.NewRect("Icon", frame);
            PanelKit.Anchor(iconRect, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1),
                new Vector2(12, -10), new Vector2(64, 64));
            HallKit.Paint(iconRect.gameObject, HallKit.SlotSprite, new Color(0.7f, 0.64f, 0.56f, 1f)).raycastTarget = false;
            var glyph = PanelKit.NewRect("Glyph", iconRect);
            // The glyph is inset 8 units, so the 64-unit plate shows a 48-unit icon that PaintV2
            // sets.
            PanelKit.Stretch(glyph, 8, 8, 8, 8);
            _vIcon = glyph.gameObject.AddComponent<Image>();
            _vIcon.preserveAspect = true;
            _vIcon.raycastTarget = false;

            // Name, gloss and line start at x 86, just right of the 64-unit icon plate at x 12.
            _vName = HallKit.Text(frame, "", 28, HallKit.Orange, TextAnchor.MiddleLeft, true);
            _vName.horizontalOverflow = HorizontalWrapMode.Overflow;
            PanelKit.Anchor(_vName.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1),
                new Vector2(86, -6), new Vector2(360, 36));
            _vGloss = HallKit.Text(frame, "", 15, HallKit.Bone, TextAnchor.MiddleLeft, false);
            _vGloss.fontStyle = FontStyle.Italic;
            _vGloss.horizontalOverflow = HorizontalWrapMode.Overflow;
            PanelKit.Anchor(_vGloss.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1),
                new Vector2(86, -40), new Vector2(360, 20));
            _vLine = HallKit.Text(frame, "", 13, HallKit.BoneDim, TextAnchor.MiddleLeft, false);
            _vLine.horizontalOverflow = HorizontalWrapMode.Wrap;
            _vLine.verticalOverflow = VerticalWrapMode.Truncate;
            PanelKit.Anchor(_vLine.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1),
                new Vector2(86, -60), new Vector2(380, 20));
            // A row of up to five tier diamonds under the icon; PaintV2 clears and refills it.
            _vPips = PanelKit.NewRect("Pips", frame);
            PanelKit.Anchor(_vPips, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1),
                new Vector2(18, -78), new Vector2(60, 8));
            var pips = _vPips.gameObject.AddComponent<HorizontalLayoutGroup>();
            pips.spacing = 5;
            pips.childControlWidth = false;
            pips.childControlHeight = false;
            pips.childAlignment = TextAnchor.MiddleCenter;

            // The efficiency figure in the top-right corner; PaintV2 writes the percent or the
            // shut label and colours it.
            _vEff = HallKit.Text(frame, "", 30, HallKit.Moss, TextAnchor.MiddleRight, true);
            _vEff.horizontalOverflow = HorizontalWrapMode.Overflow;
            PanelKit.Anchor(_vEff.rectTransform, new Vector2(1, 1), new Vector2(1, 1), new Vector2(1, 1),
                new Vector2(-14, -6), new Vector2(120, 38));
            _vEffCaption = HallKit.Text(frame, TextApi.T("lodge_b2_eff_caption"), 12, HallKit.BoneDim, TextAnchor.MiddleRight, false);
            _vEffCaption.horizontalOverflow = HorizontalWrapMode.Overflow;
            PanelKit.Anchor(_vEffCaption.rectTransform, new Vector2(1, 1), new Vector2(1, 1), new Vector2(1, 1),
                new Vector2(-14, -44), new Vector2(CardWide, 18));

            // A parchment box 564 by 92 at y 88. The description inside shrinks between sizes 11
            // and 14 to fit.
            var parchment = HallKit.Panel(frame, "Parchment", 10, 88, 564, 92, HallKit.PlankWood, HallKit.Parchment);
            HallKit.Trim(parchment, HallKit.BronzeDim, 1f);
            _vDesc = HallKit.InkText(parchment, "", 14, TextAnchor.UpperLeft);
            _vDesc.verticalOverflow = VerticalWrapMode.Truncate;
            _vDesc.resizeTextForBestFit = true;
            _vDesc.resizeTextMinSize = 11;
            _vDesc.resizeTextMaxSize = 14;
            PanelKit.Stretch(_vDesc.rectTransform, 12, 8, 12, 6);
            // _vNeeds shows the lock reason of a locked card or the known line of an art; PaintV2
            // sets it.
            _vNeeds = HallKit.Text(frame, "", 13, HallKit.BoneDim, TextAnchor.MiddleLeft, false);
            _vNeeds.verticalOverflow = VerticalWrapMode.Truncate;
            PanelKit.Anchor(_vNeeds.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0.5f, 1),
                new Vector2(0, -182), new Vector2(-24, 20));

            var preview = PanelKit.NewRect("Preview", frame);
            // The preview rect starts at x 8; scaled to about 268 units, it ends near x 276, just
            // left of the make-up column at 282.
            PanelKit.Anchor(preview, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1),
                new Vector2(8, -206), new Vector2(406, 740));
            preview.localScale = new Vector3(PreviewScale, PreviewScale, 1f);
            // PowerPreview builds its own widgets at the origin of this rect, so the scale above
            // applies to all of them.
            PowerPreview.Build(preview, 0, 0);

            // The make-up column, 292 by 484, is cleared and refilled by FillMake. Child height
            // control lets each row's LayoutElement set its height and the oath box take the rest.
            _vMake = PanelKit.Column(frame, 4);
            PanelKit.Anchor(_vMake, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1),
                new Vector2(282, -206), new Vector2(292, 484));
            _vMake.GetComponent<VerticalLayoutGroup>().childControlHeight = true;

            // _name is shared with the first look. Typing writes the cleaned name into the draft
            // and calls Paint rather than Refresh, so the lists keep their scroll.
            _name = HallKit.Field(frame, TextApi.T("lodge_build_name_hint"), 24);
            PanelKit.Anchor((RectTransform)_name.transform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1),
                new Vector2(12, -696), new Vector2(250, 30));
            _name.onValueChanged.AddListener(value =>
            {
                if (_draft == null) return;
                _draft.name = Budget.Clean(value);
                Paint();
            });

            // A 300 by 30 budget bar. Its fill is anchored to the left edge and PaintV2 stretches
            // it by setting offsetMax.
            _vBudgetBack = HallKit.Panel(frame, "Budget", 272, 696, 300, 30, HallKit.SlotSprite, HallKit.Inset);
            HallKit.Trim(_vBudgetBack, HallKit.BronzeDim, 1f);
            var fill = PanelKit.NewRect("Fill", _vBudgetBack);
            fill.anchorMin = new Vector2(0, 0);
            fill.anchorMax = new Vector2(0, 1);
            fill.pivot = new Vector2(0, 0.5f);
            // With offsetMin (2, 3) and offsetMax (2, -3) the fill starts at zero width, 2 units
            // in from the left and 3 from the top and bottom.
            fill.offsetMin = new Vector2(2, 3);
            fill.offsetMax = new Vector2(2, -3);
            _vBudgetFill = fill.gameObject.AddComponent<Image>();
            _vBudgetFill.sprite = HallKit.White;
            _vBudgetFill.color = HallKit.Bronze;
            _vBudgetFill.raycastTarget = false;
            _vBudget = HallKit.Text(_vBudgetBack, "", 14, HallKit.Bone, TextAnchor.MiddleCenter, false);
            _vBudget.horizontalOverflow = HorizontalWrapMode.Overflow;
            PanelKit.Stretch(_vBudget.rectTransform, 4, 0, 4, 0);

            _vStatus = HallKit.Text(frame, "", 13, HallKit.BoneDim, TextAnchor.UpperLeft, false);
            _vStatus.verticalOverflow = VerticalWrapMode.Truncate;
            PanelKit.Anchor(_vStatus.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0.5f, 1),
                new Vector2(0, -730), new Vector2(-24, 36));
            // _note is made the same Text as _vStatus, so StatusText and any code that writes
            // _note reach the visible status line.
            _note = _vStatus;

            // The button row under the status line; FillButtonsV2 clears and refills it.
            _buttons = PanelKit.NewRect("Buttons", frame);
            PanelKit.Anchor(_buttons, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0.5f, 1),
                new Vector2(0, -770), new Vector2(-24, 34));
            var row = _buttons.gameObject.AddComponent<HorizontalLayoutGroup>();
            row.spacing = 8;
            row.childControlWidth = true;
            row.childControlHeight = true;
            row.childForceExpandWidth = false;
            row.childForceExpandHeight = true;
            row.childAlignment = TextAnchor.MiddleLeft;
        }

        // --- teachers, bosses, ranks and locks, in the smith's words ---

        private static string LanguageCode()
        {
            // Maps the game's selected language name to the code used for teacher titles. Both
            // Portuguese names give "pt"; any other language, or no Localization instance, gives
            // "en". The code is also part of the card signature, so a language change rebuilds the
            // cards.
            switch (Localization.instance != null ? Localization.instance.GetSelectedLanguage() : "English")
            {
                case "Russian": return "ru";
                case "Spanish": return "es";
                case "Portuguese_Brazilian":
                case "Portuguese": return "pt";
                case "Italian": return "it";
                default: return "en";
            }
        }

        private static void LoadTeachers()
        {
            // Each row of "masters" needs an id. Its title is taken for the language code, then
            // for "en", then left empty. For example, an id with name "N" and title "T" is stored
            // as "N, T", with no title as "N", and with no name as the id itself.
            var code = LanguageCode();
            // Keep the loaded names while the language has not moved.  The table is emptied before
            // a fresh load, so a load that fails part-way never mixes two languages.
            if (_teacherLanguage == code && TeacherNames.Count > 0) return;
            _teacherLanguage = code;
            TeacherNames.Clear();
            try
            {
                using (var stream = typeof(BuilderPanel).Assembly
                           .GetManifestResourceStream("MidgardPlusLodge.Data.masters.json"))
                {
                    // A missing resource leaves the table empty; with Count 0 the early return
                    // does not apply, so the next call tries again.
                    if (stream == null) return;
                    using (var reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        foreach (var row in MiniJson.Rows(MiniJson.Map(MiniJson.Parse(reader.ReadToEnd())), "masters"))
                        {
                            var one = MiniJson.Map(row);
                            var id = MiniJson.Text(one, "id", "");
                            if (id.Length == 0) continue;
                            var title = MiniJson.Map(one != null && one.TryGetValue("title", out var t) ? t : null);
                            var word = MiniJson.Text(title, code, MiniJson.Text(title, "en", ""));
                            var named = MiniJson.Text(one, "name", id);
                            TeacherNames[id] = word.Length > 0 ? named + ", " + word : named;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // the names fall back to the id they already were rather than failing the book
            }
        }

        private static string TeacherName(string id, bool full)
        {
            // An empty teacher or "lodge" gives the lodge's own label without loading the table.
            if (string.IsNullOrEmpty(id) || id == "lodge") return TextApi.T("lodge_b2_teacher_lodge");
            LoadTeachers();
            // An id the table lacks is shown as the id itself.
            if (!TeacherNames.TryGetValue(id, out var named)) return id;
            if (full) return named;
            // The short form keeps what precedes the first comma, so "N, T" becomes "N".
            var comma = named.IndexOf(',');
            return comma > 0 ? named.Substring(0, comma) : named;
        }

        // The boss a lock names, by its 1-based number.
        private static string BossName(string arg)
        {
            int number;
            // An argument that does not parse gives index 0. The clamp keeps any number in range:
            // "3" gives index 2, "0" the first boss, "99" the last.
            var index = int.TryParse(arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out number)
                ? number - 1 : 0;
            index = Mathf.Clamp(index, 0, BuilderV2Rules.BossTokens.Length - 1);
            var token = BuilderV2Rules.BossTokens[index];
            // The token is localised only when the game's Localization exists; otherwise it is
            // shown raw.
            return Localization.instance == null ? token : Localization.instance.Localize(token);
        }

        private static string RankWord(string arg)
        {
            int number;
            // An argument that does not parse counts as rank 1, and the clamp keeps it in 0 to 4,
            // so "7" names rank 4.
            var rank = Mathf.Clamp(int.TryParse(arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out number)
                ? number : 1, 0, 4);
            return Progression.RankName((Rank)rank);
        }

        // The locked card's one line, short on the card and full in the detail.
        private static string LockWords(CardEntry entry, bool full, Affinity own)
        {
            if (entry == null || !entry.Locked) return "";
            // The full text uses the "why" keys and the card uses the "lock" keys; for example, a
            // full "rank" lock reads "lodge_b2_why_rank" filled with the rank's name.
            var key = (full ? "lodge_b2_why_" : "lodge_b2_lock_") + entry.lockCode;
            switch (entry.lockCode)
            {
                case "rank":   return TextApi.T(key, RankWord(entry.lockArg));
                case "boss":   return TextApi.T(key, BossName(entry.lockArg));
                case "master": return TextApi.T(key, TeacherName(entry.lockArg, full));
                // A "closed" lock names the smith's own family, not the card's.
                case "closed": return TextApi.T(key, ShortAffinity(Budget.FamilyOf(own)));
                default:       return TextApi.T(key);
            }
        }

        // Bosses slain, as the rules count them; with no counter every boss counts, and a
        // failing counter counts none.
        private static int BossCount()
        {
            // The count feeds every shape and art lock check in Collect.
            var count = PowerRules.Bosses;
            if (count == null) return BuilderV2Rules.BossTokens.Length;
            try { return count(); }
            catch (Exception) { return 0; }
        }

        private static string FamilyName(string family)
        {
            // "base" has its own label key; every other family reads an art-family name key.
            return family == "base" ? TextApi.T("lodge_b2_family_base") : TextApi.T("lodge_art_family_" + family + "_name");
        }

        // --- the cards ---

        // One card per base shape, then one per live art, each with its search text and lock.
        private static List<CardEntry> Collect(Player player, Affinity own)
        {
            var list = new List<CardEntry>();
            // State, level, boss count and slot bonus are read once and shared by every lock check
            // in this pass.
            var state = Lodge.State(player);
            int level = LevelOf(player);
            int bosses = BossCount();
            int bonus = Validation.Bonus(state, _slot, level);
            foreach (var shape in Catalog.Shapes)
            {
                // Null, non-v1 and hidden shapes are skipped, and so are shapes that are arts;
                // those come from the art loop with their own tier, teacher and cost.
                if (shape == null || !shape.v1 || !ShapeGate.Shown(shape) || ArtBook.IsArt(shape.id)) continue;
                // A base card has family "base", tier 0 and no teacher, and its points are the
                // shape's own cost.
                var entry = new CardEntry
                {
                    shapeId = shape.id, art = false, family = "base", affinity = shape.family, tier = 0,
                    shapeElement = shape.element, megin = shape.megin, cooldown = shape.cooldown, points = shape.cost,
                    efficiency = BuilderV2Rules.Efficiency(own, shape.family),
                    name = TextApi.T(Glossary.ShapeKey(shape.id, "name")),
                };
                // The folded search text joins name, description, family and short affinity;
                // BuilderV2Rules.Matches tests the filter text against it.
                entry.folded = BuilderV2Rules.Fold(entry.name + " " + TextApi.T(Glossary.ShapeKey(shape.id, "desc")) + " " +
                    FamilyName(entry.family) + " " + ShortAffinity(shape.family));
                // The lock code and its argument come from BuilderV2Rules.ShapeLock; LockWords
                // later turns them into the card's foot line.
                entry.lockCode = BuilderV2Rules.ShapeLock(shape, own, state.rank, bosses, bonus, out entry.lockArg);
                list.Add(entry);
            }
            // With the art catalog off, only base cards are offered.
            if (!ArtRules.CatalogOn) return list;
            foreach (var art in ArtBook.Arts)
            {
                if (art == null || !ArtRules.Live(art)) continue;
                // An art card with no teacher counts as taught by "lodge". Without a shape its
                // shape element reads "none", and its points come from ArtRules.Parts for its
                // tier.
                var entry = new CardEntry
                {
                    shapeId = art.ShapeId, artId = art.id, art = true, family = art.family, affinity = art.affinity,
                    tier = art.tier, teacher = string.IsNullOrEmpty(art.teacher) ? "lodge" : art.teacher,
                    element = art.element, shapeElement = art.shape != null ? art.shape.element : "none",
                    megin = art.cost, cooldown = art.cooldown, points = ArtRules.Parts(art.tier),
                    efficiency = BuilderV2Rules.Efficiency(own, art.affinity),
                    name = TextApi.T(Glossary.ShapeKey(art.ShapeId, "name")),
                };
                // The art's search text also holds the teacher's full name and title, so searching
                // for a teacher finds that teacher's arts.
                entry.folded = BuilderV2Rules.Fold(entry.name + " " + TextApi.T(Glossary.ShapeKey("art." + art.id, "gloss")) + " " +
                    FamilyName(art.family) + " " + TeacherName(entry.teacher, true) + " " + ShortAffinity(art.affinity));
                entry.lockCode = BuilderV2Rules.ArtLock(art, state, own, bosses, out entry.lockArg);
                list.Add(entry);
            }
            return list;
        }

        private static CardEntry EntryOf(string shapeId)
        {
            // A linear scan that gives the first card with this shape id, or null; Choose and the
            // Pilot hooks treat null as not on the page.
            foreach (var entry in Entries)
                if (entry.shapeId == shapeId) return entry;
            return null;
        }

        private static List<string> TeacherOptions()
        {
            // The empty choice comes first, then each teacher once, in the order the art cards
            // first name them. The Length test is reached only for art cards, whose teacher
            // Collect fills.
            var options = new List<string> { "" };
            foreach (var entry in Entries)
                if (entry.art && entry.teacher.Length > 0 && !options.Contains(entry.teacher)) options.Add(entry.teacher);
            return options;
        }

        private static List<string> ElementOptions()
        {
            var options = new List<string> { "" };
            foreach (var element in Catalog.Elements) options.Add(element.id);
            return options;
        }

        // The cards are only rebuilt when what they show has changed.
        private static void RefreshV2(Player player)
        {
            // The header, the slot tabs and the collected card data are renewed on every refresh;
            // only rebuilding the card widgets is skipped.
            var own = Lodge.AffinityOf(player);
            int level = LevelOf(player);
            int open = OpenSlots(player);
            _head.text = "Megin " + level.ToString(CultureInfo.InvariantCulture) + "   " +
                Progression.AffinityName(own) + "   " + TextApi.T(Tiers.Key(Tiers.Of(level)));
            FillSlotTabs(open);
            var entries = Collect(player, own);
            var builder = new StringBuilder();
            // Each card adds "id:lock:efficiency;", for example "a:c:80;", and the language code
            // is appended, so a change of lock, efficiency, card set or language rebuilds the
            // grid.
            foreach (var entry in entries)
                builder.Append(entry.shapeId).Append(':').Append(entry.lockCode).Append(':').Append(entry.efficiency).Append(';');
            var signature = builder.ToString() + LanguageCode();
            // An empty Views also forces the rebuild, which covers a page built for the first
            // time.
            if (signature != _signature || Views.Count == 0)
            {
                _signature = signature;
                Entries.Clear();
                Entries.AddRange(entries);
                FillCards(own);
                FillFamilies();
            }
            // While a locked card is peeked, the focus stays on it; otherwise it follows the
            // draft's shape.
            if (_peek == null) _focus = _draft.shape;
            FillWheel(own);
            // FillMake must run before FillOathsV2, because it creates the _vSlots and _vOaths
            // holders that FillOathsV2 fills. ApplyFilter comes after FillCards so new views get
            // their visibility and glow.
            FillMake(own);
            FillOathsV2(own);
            ApplyFilter();
            PaintV2(player);
        }

        private static void FillSlotTabs(int open)
        {
            // All four tabs are rebuilt, with the current slot lit. A click clears any peek before
            // Switch loads the slot.
            PanelKit.Clear(_tabs);
            for (var slot = 0; slot < 4; slot++)
            {
                var which = slot;
                var tab = HallKit.Button(_tabs, TextApi.T("lodge_build_slot", slot + 1), slot == _slot, () =>
                {
                    _peek = null;
                    Switch(which);
                }, 15);
                if (tab.GetComponent<Image>() != null)
                    HallKit.Paint(tab.gameObject, HallKit.TabSprite, Color.white);
                // A shut slot's tab is passed to HallKit.Usable with true and relabelled as shut;
                // its click still reaches Switch, which answers with the level that opens it.
                if (slot >= open)
                {
                    HallKit.Usable(tab, true);
                    HallKit.Say(tab, TextApi.T("lodge_build_slot", slot + 1) + "  " + TextApi.T("lodge_b2_slot_shut"));
                }
            }
        }

        // "All", then "base" when there are art families too, then the art families in book order.
        private static void FillFamilies()
        {
            PanelKit.Clear(_vFamilies);
            // The empty family id stands for the "All" tab and comes first.
            var families = new List<string> { "" };
            var hasBase = false;
            var artFamilies = new List<string>();
            foreach (var entry in Entries)
            {
                if (!entry.art) hasBase = true;
                else if (!artFamilies.Contains(entry.family)) artFamilies.Add(entry.family);
            }
            // "base" gets a tab only when there are both base and art cards; with one kind alone,
            // "All" already covers it.
            if (hasBase && artFamilies.Count > 0) families.Add("base");
            // Art families follow the book's order. Any family the book does not list is appended
            // after them, in card order.
            foreach (var family in ArtBook.Families)
                if (family != null && artFamilies.Contains(family.id)) families.Add(family.id);
            foreach (var family in artFamilies)
                if (!families.Contains(family)) families.Add(family);
            // A remembered family that no longer has a tab falls back to all.
            if (!families.Contains(Filter.family)) Filter.family = "";
            foreach (var family in families)
            {
                var id = family;
                var label = id.Length == 0 ? TextApi.T("lodge_b2_family_all") : BuilderV2Rules.ShortFamily(FamilyName(id));
                var button = HallKit.Button(_vFamilies, label, Filter.family == id, () =>
                {
                    Filter.family = id;
                    // A click relights every tab by its "Family_" name, so only the chosen one
                    // stays lit, without rebuilding the row.
                    foreach (Transform child in _vFamilies)
                        HallKit.Lit(child.GetComponent<Button>(), child.name == "Family_" + id);
                    ApplyFilter();
                }, 13);
                button.name = "Family_" + id;
                HallKit.Paint(button.gameObject, HallKit.TabSprite, Color.white);
            }
        }

        private static void FillCards(Affinity own)
        {
            // Destroys the old cards and makes one view per entry in Entries order, which is also
            // the grid order.
            PanelKit.Clear(_vCards);
            Views.Clear();
            foreach (var entry in Entries)
                Views[entry.shapeId] = MakeCard(entry, own);
        }

        private static CardView MakeCard(CardEntry entry, Affinity own)
        {
            var view = new CardView { Entry = entry };
            var card = PanelKit.NewRect("Card_" + entry.shapeId, _vCards);
            view.Root = card.gameObject;

            var glowRect = PanelKit.NewRect("Glow", card);
            PanelKit.Stretch(glowRect, -4, -4, -4, -4);
            // Ignoring the layout lets the glow stretch 4 units past the card; ApplyFilter turns
            // it on for the focused card.
            glowRect.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            view.Glow = glowRect.gameObject.AddComponent<Image>();
            view.Glow.sprite = PanelKit.RingSprite;
            view.Glow.type = Image.Type.Sliced;
            view.Glow.color = HallKit.Orange;
            view.Glow.raycastTarget = false;
            view.Glow.enabled = false;

            var face = HallKit.Paint(card.gameObject, HallKit.SlotSprite, new Color(0.82f, 0.76f, 0.68f, 1f));
            var button = card.gameObject.AddComponent<Button>();
            button.targetGraphic = face;
            HallKit.Tint(button, false);
            // The id is copied to a local so each card's click chooses its own shape.
            var id = entry.shapeId;
            button.onClick.AddListener(PanelKit.Unfocus);
            button.onClick.AddListener(() => Choose(id));

            var tint = HallKit.AffinityColor(entry.affinity);
            HallKit.Trim(card, new Color(tint.r, tint.g, tint.b, 0.55f), 1f);

            var iconRect = PanelKit.NewRect("Icon", card);
            PanelKit.Anchor(iconRect, new Vector2(0.5f, 1), new Vector2(0.5f, 1), new Vector2(0.5f, 1),
                new Vector2(0, -8), new Vector2(50, 50));
            var icon = iconRect.gameObject.AddComponent<Image>();
            icon.raycastTarget = false;
            icon.preserveAspect = true;
            // An art uses the shape icon for its kind and a base card uses its own id; either
            // falls back to the affinity's sigil. With neither, the first letter of the name is
            // drawn in the affinity tint, or "?" for an empty name.
            var sprite = ShapeIcon(entry.art ? BuilderV2Rules.IconFor(ArtBook.Art(entry.artId)?.kind) : entry.shapeId)
                ?? AffinityIcon(entry.affinity);
            icon.sprite = sprite;
            icon.enabled = sprite != null;
            // Art icons take the affinity tint; base icons keep their own colours.
            icon.color = entry.art ? tint : Color.white;
            if (sprite == null)
                PanelKit.Stretch(HallKit.Text(iconRect, entry.name.Length > 0 ? entry.name.Substring(0, 1) : "?", 34,
                    tint, TextAnchor.MiddleCenter, true).rectTransform, 0, 0, 0, 0);

            PanelKit.Anchor(HallKit.Text(card, entry.efficiency.ToString(CultureInfo.InvariantCulture) + "%", 13,
                    HallKit.EfficiencyColor(entry.efficiency), TextAnchor.UpperRight, false).rectTransform,
                new Vector2(1, 1), new Vector2(1, 1), new Vector2(1, 1), new Vector2(-5, -3), new Vector2(48, 18));
            // The Roman tier numeral appears only for arts, the only cards with a tier above 0.
            if (entry.tier > 0)
                PanelKit.Anchor(HallKit.Text(card, BuilderV2Rules.Roman(entry.tier), 13, HallKit.BronzeLit,
                        TextAnchor.UpperLeft, true).rectTransform,
                    new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), new Vector2(6, -3), new Vector2(40, 18));

            var name = HallKit.Text(card, entry.name, 15, HallKit.Bone, TextAnchor.MiddleCenter, true);
            name.verticalOverflow = VerticalWrapMode.Truncate;
            name.resizeTextForBestFit = true;
            name.resizeTextMinSize = 10;
            name.resizeTextMaxSize = 15;
            PanelKit.Anchor(name.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0.5f, 1),
                new Vector2(0, -60), new Vector2(-8, 22));

            // An art shows its own gloss and a base card its shape gloss. When that is empty, the
            // card shows the "all" label or the affinity's gloss.
            var glossText = entry.art ? TextApi.T(Glossary.ShapeKey("art." + entry.artId, "gloss")) : ShapeGloss(entry.shapeId);
            if (glossText.Length == 0)
                glossText = entry.affinity == "all" ? TextApi.T("lodge_build_family_all") : AffinityGloss(entry.affinity);
            var gloss = HallKit.Text(card, glossText, 11, HallKit.Bone, TextAnchor.MiddleCenter, false);
            gloss.fontStyle = FontStyle.Italic;
            gloss.verticalOverflow = VerticalWrapMode.Truncate;
            gloss.resizeTextForBestFit = true;
            gloss.resizeTextMinSize = 9;
            gloss.resizeTextMaxSize = 11;
            PanelKit.Anchor(gloss.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0.5f, 1),
                new Vector2(0, -82), new Vector2(-8, 15));

            var pips = PanelKit.NewRect("Pips", card);
            PanelKit.Anchor(pips, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0.5f, 1),
                new Vector2(0, -100), new Vector2(0, 8));
            var pipRow = pips.gameObject.AddComponent<HorizontalLayoutGroup>();
            pipRow.spacing = 6;
            pipRow.childControlWidth = false;
            pipRow.childControlHeight = false;
            pipRow.childForceExpandWidth = false;
            pipRow.childAlignment = TextAnchor.MiddleCenter;
            // Five diamonds, with the first "tier" of them lit: tier 3 shows three lit and two
            // dark, and any tier of 5 or more lights all five.
            if (entry.tier > 0)
                for (var pip = 1; pip <= 5; pip++)
                    HallKit.Diamond(pips, 6f, pip <= entry.tier ? HallKit.BronzeLit : new Color(0.32f, 0.26f, 0.2f, 1f));

            // Number drops a near-whole decimal, so megin 12.0 shows as "12" and cooldown 2.5 as
            // "2.5".
            var cost = HallKit.Text(card, TextApi.T("lodge_b2_card_cost", Number(entry.megin), Number(entry.cooldown)), 12,
                HallKit.BoneDim, TextAnchor.MiddleCenter, false);
            cost.horizontalOverflow = HorizontalWrapMode.Overflow;
            PanelKit.Anchor(cost.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0.5f, 1),
                new Vector2(0, -110), new Vector2(-6, 16));

            if (entry.Locked)
            {
                var veilRect = PanelKit.NewRect("Veil", card);
                PanelKit.Stretch(veilRect, 1, 1, 1, 1);
                var veil = veilRect.gameObject.AddComponent<Image>();
                veil.sprite = HallKit.White;
                veil.color = HallKit.Veil;
                veil.raycastTarget = false;
                // Moved to the last place among the children at this point, so it covers the icon,
                // texts, pips and cost line added before it.
                veilRect.SetSiblingIndex(card.childCount - 1);
            }

            // A locked card shows its short lock words in blood red; an open one shows its point
            // cost.
            var footText = entry.Locked ? LockWords(entry, false, own) : TextApi.T("lodge_b2_points", entry.points);
            var foot = HallKit.Text(card, footText, 11, entry.Locked ? HallKit.Blood : HallKit.BoneDim, TextAnchor.MiddleCenter, false);
            foot.verticalOverflow = VerticalWrapMode.Truncate;
            foot.resizeTextForBestFit = true;
            foot.resizeTextMinSize = 9;
            foot.resizeTextMaxSize = 12;
            PanelKit.Anchor(foot.rectTransform, new Vector2(0, 0), new Vector2(1, 0), new Vector2(0.5f, 0),
                new Vector2(0, 4), new Vector2(-10, 32));
            return view;
        }

        // Shows the cards the filter matches, counts them and words the filter buttons.
        private static void ApplyFilter()
        {
            // Filter clicks that arrive before the grid exists do nothing.
            if (_vCards == null) return;
            var shown = 0;
            var open = 0;
            foreach (var entry in Entries)
            {
                // Entries without a live view are skipped, so they count neither as shown nor as
                // open.
                if (!Views.TryGetValue(entry.shapeId, out var view) || view.Root == null) continue;
                var match = BuilderV2Rules.Matches(entry, Filter);
                // SetActive is called only on a change, so an unchanged card is not touched.
                if (view.Root.activeSelf != match) view.Root.SetActive(match);
                // The glow follows the focus even on hidden cards, so it is right when the filter
                // shows them again.
                view.Glow.enabled = entry.shapeId == _focus;
                if (match)
                {
                    shown++;
                    if (!entry.Locked) open++;
                }
            }
            // The count reads shown, then open among those shown, then total; for example, 12
            // shown with 9 open out of 40 cards.
            if (_vCount != null) _vCount.text = TextApi.T("lodge_b2_count", shown, open, Entries.Count);
            var all = TextApi.T("lodge_b2_all");
            HallKit.Say(_vTierFilter, TextApi.T("lodge_b2_f_tier", Filter.tier > 0 ? BuilderV2Rules.Roman(Filter.tier) : all));
            HallKit.Lit(_vTierFilter, Filter.tier > 0);
            var state = Filter.state == BuilderV2Rules.StateOpen ? TextApi.T("lodge_b2_open") : Filter.state == BuilderV2Rules.StateLocked ? TextApi.T("lodge_b2_locked") : all;
            HallKit.Say(_vStateFilter, TextApi.T("lodge_b2_f_state", state));
            HallKit.Lit(_vStateFilter, Filter.state > 0);
            HallKit.Say(_vTeacherFilter, TextApi.T("lodge_b2_f_teacher", Filter.teacher.Length > 0 ? TeacherName(Filter.teacher, false) : all));
            HallKit.Lit(_vTeacherFilter, Filter.teacher.Length > 0);
            // The teacher button works only when at least one teacher exists besides the empty
            // choice.
            HallKit.Usable(_vTeacherFilter, TeacherOptions().Count > 1);
            HallKit.Say(_vElementFilter, TextApi.T("lodge_b2_f_element",
                Filter.element.Length > 0 ? TextApi.T("lodge_element_" + Filter.element + "_name") : all));
            HallKit.Lit(_vElementFilter, Filter.element.Length > 0);
            // Clear is usable only while something narrows the filter.
            HallKit.Usable(_vClear, Filter.Narrowed);
            // The wheel is refilled here too, so the halo and ring follow an affinity filter set
            // by a node click; this needs the local player.
            var player = Player.m_localPlayer;
            if (player != null) FillWheel(Lodge.AffinityOf(player));
        }

        private static void FillWheel(Affinity own)
        {
            // The smith's own family id, compared against each node's affinity.
            var mine = Budget.FamilyOf(own);
            foreach (var node in Nodes)
            {
                var percent = BuilderV2Rules.Efficiency(own, node.Affinity);
                var isMine = node.Affinity == mine;
                var filtered = Filter.affinity == node.Affinity;
                // An efficiency of 0 shows the shut label instead of "0%".
                node.Percent.text = percent > 0 ? percent.ToString(CultureInfo.InvariantCulture) + "%" : TextApi.T("lodge_b2_shut");
                node.Percent.color = HallKit.EfficiencyColor(percent);
                // The smith's own node gets the strong orange halo even when it is also filtered;
                // a filtered node that is not her own gets the pale halo.
                node.Halo.color = isMine ? new Color(1f, 0.72f, 0.32f, 0.85f)
                    : filtered ? new Color(0.9f, 0.85f, 0.7f, 0.5f) : new Color(0f, 0f, 0f, 0f);
                var tint = HallKit.AffinityColor(node.Affinity);
                // For the ring the filter wins: a filtered node rings orange, her own node takes
                // its full tint, and the others take the tint at 45% alpha.
                node.Ring.color = filtered ? HallKit.Orange : isMine ? tint : new Color(tint.r, tint.g, tint.b, 0.45f);
                node.Name.color = isMine ? HallKit.Orange : HallKit.Bone;
            }
            // The hub names the filtered affinity with its efficiency, or the smith's own affinity
            // when nothing is filtered.
            if (_vCenter != null)
                _vCenter.text = Filter.affinity.Length > 0
                    ? TextApi.T("lodge_b2_wheel_picked", Named(ShortAffinity(Filter.affinity), AffinityGloss(Filter.affinity)),
                        BuilderV2Rules.Efficiency(own, Filter.affinity))
                    : TextApi.T("lodge_b2_wheel_yours", Named(ShortAffinity(mine), AffinityGloss(mine)));
        }

        // A locked card is only looked at; an open one becomes the draft's shape.
        private static void Choose(string shapeId)
        {
            var player = Player.m_localPlayer;
            var entry = EntryOf(shapeId);
            // Does nothing without a player, for a shape not on the page, while an answer is
            // awaited, or with no draft.
            if (player == null || entry == null || _waiting || _draft == null) return;
            _focus = shapeId;
            if (entry.Locked)
            {
                // "again" must be worked out before _peek is replaced below.
                bool again = _peek != null && _peek.shape == shapeId;
                // Settle only works on _draft, so the draft is swapped out: a copy takes the
                // card's shape, Settle drops what that shape cannot hold, the result becomes the
                // peek, and the untouched draft is put back.
                var kept = _draft;
                _draft = Copy(kept);
                _draft.shape = shapeId;
                Settle(player);
                _peek = _draft;
                _draft = kept;
                // The old message is cleared so the status line can show why the peeked card is
                // locked.
                _message = "";
                _messageBad = false;
                Refresh();
                // A second click on the card being looked at asks to learn it, or to reswear a burned
                // one; the server judges the teacher, the tablet, the rank, the coin and the standing.
                // It is asked once the card is peeked, so a step taken can open it.
                if (again && (entry.lockCode == BuilderV2Rules.LockLearn
                    || entry.lockCode == BuilderV2Rules.LockMaster)) LodgeNet.SendArt(ArtRules.OpLearn, entry.artId);
                else if (again && entry.lockCode == BuilderV2Rules.LockBurned)
                    LodgeNet.SendArt(ArtRules.OpReswear, entry.artId);
                return;
            }
            // An open card ends any peek; Pick sets the shape, settles the draft and refreshes.
            _peek = null;
            Pick(() => _draft.shape = shapeId);
        }

        /// <summary>
        /// All V2 painting reads this, while the edit buttons write _draft only, so a peek is shown
        /// but never edited.
        /// </summary>
        private static PowerDef ShownDef => _peek ?? _draft;

        private static void Section(string key)
        {
            PanelKit.Sized(HallKit.Text(_vMake, TextApi.T(key), 16, HallKit.Orange, TextAnchor.LowerLeft, true), -1f, 22f, 1f);
        }

        // Trigger, element and tier cycle on click; mods have their own rank steppers.
        private static void FillMake(Affinity own)
        {
            // The whole column is rebuilt on each refresh. While peeking, every edit control is
            // disabled but still shows the peeked values.
            PanelKit.Clear(_vMake);
            var peeking = _peek != null;
            var def = ShownDef;
            var shape = Catalog.Shape(def.shape);
            Section("lodge_b2_make");

            var trigger = Catalog.Trigger(def.trigger);
            // An unknown trigger shows a cost of 0.
            var triggerText = TextApi.T("lodge_b2_trigger", TextApi.T("lodge_trigger_" + def.trigger + "_name"), trigger != null ? trigger.cost : 0);
            // Cycles through the catalog's triggers in catalog order; the button is usable only
            // for a known shape.
            var triggerButton = HallKit.Button(_vMake, triggerText, false, () => Pick(() =>
            {
                var ids = new List<string>();
                foreach (var one in Catalog.Triggers) ids.Add(one.id);
                _draft.trigger = BuilderV2Rules.NextOf(ids, _draft.trigger);
            }), 13);
            PanelKit.Sized(triggerButton, -1f, 28f, 1f);
            HallKit.Usable(triggerButton, !peeking && shape != null);

            // Only elements the shape accepts are offered. With one or no fit the button is
            // disabled, since there is nothing to cycle to.
            var fits = new List<string>();
            foreach (var element in Catalog.Elements)
                if (shape != null && BuilderV2Rules.ElementFits(shape.element, element.id)) fits.Add(element.id);
            var elementText = TextApi.T("lodge_b2_element", TextApi.T("lodge_element_" + def.element + "_name"), Budget.ElementCost(def.element, own));
            var elementButton = HallKit.Button(_vMake, elementText, false,
                () => Pick(() => _draft.element = BuilderV2Rules.NextOf(fits, _draft.element)), 13);
            PanelKit.Sized(elementButton, -1f, 28f, 1f);
            HallKit.Usable(elementButton, !peeking && fits.Count > 1);

            if (ArtBook.IsArt(def.shape))
            {
                var tiers = new List<string>();
                foreach (var one in OathTierIds)
                    if (ArtRules.TierOn(one)) tiers.Add(one);
                // An empty tier is read as "plain" for the label keys, and the button is lit only
                // for a tier other than plain.
                var tierId = (def.tier ?? "").Length > 0 ? def.tier : "plain";
                var tierName = Named(TextApi.T("lodge_art_tier_" + tierId + "_name"), TextApi.T("lodge_b2_tier_" + tierId + "_gloss"));
                var tierButton = HallKit.Button(_vMake, TextApi.T("lodge_b2_oath_tier", tierName), (def.tier ?? "").Length > 0,
                    () => Pick(() => _draft.tier = BuilderV2Rules.NextOf(tiers, _draft.tier ?? "")), 13);
                PanelKit.Sized(tierButton, -1f, 28f, 1f);
                HallKit.Usable(tierButton, !peeking && tiers.Count > 1);
            }

            // _vMods is created only for a shape that carries mods.
            _vMods = null;
            if (shape != null && shape.mods.Count > 0)
            {
                var modBox = PanelKit.NewRect("Mods", _vMake);
                PanelKit.Sized(modBox, -1f, 92f, 1f);
                HallKit.Paint(modBox.gameObject, HallKit.White, new Color(0f, 0f, 0f, 0.25f));
                _vMods = HallKit.Scroll(modBox, out var modScroll);
                PanelKit.Stretch((RectTransform)modScroll.transform, 0, 0, 0, 0);
                foreach (var modId in shape.mods)
                {
                    var mod = Catalog.Mod(modId);
                    if (mod == null) continue;
                    var id = mod.id;
                    // The rank shown comes from the displayed def. The stepper callbacks read
                    // _draft's rank at click time, and SetRank clamps the result.
                    var rank = PowerRules.Rank(def, id);
                    var row = PanelKit.Row(_vMods, 24f);
                    var name = HallKit.Text(row, TextApi.T("lodge_mod_" + id + "_name"), 13,
                        rank > 0 ? HallKit.Orange : HallKit.Bone, TextAnchor.MiddleLeft, false);
                    name.horizontalOverflow = HorizontalWrapMode.Overflow;
                    PanelKit.Sized(name, 0f, -1f, 1f);
                    var less = HallKit.Button(row, "-", false,
                        () => Pick(() => SetRank(id, PowerRules.Rank(_draft, id) - 1)), 14);
                    PanelKit.Sized(less, 24f, -1f, 0f);
                    HallKit.Usable(less, !peeking && rank > 0);
                    PanelKit.Sized(HallKit.Text(row, rank.ToString(CultureInfo.InvariantCulture), 14, HallKit.Bone,
                        TextAnchor.MiddleCenter, false), 18f, -1f, 0f);
                    var more = HallKit.Button(row, "+", false,
                        () => Pick(() => SetRank(id, PowerRules.Rank(_draft, id) + 1)), 14);
                    PanelKit.Sized(more, 24f, -1f, 0f);
                    HallKit.Usable(more, !peeking && rank < mod.ranks);
                    PanelKit.Sized(HallKit.Text(row, "+" + mod.cost.ToString(CultureInfo.InvariantCulture), 12,
                        HallKit.BoneDim, TextAnchor.MiddleRight, false), 26f, -1f, 0f);
                }
            }

            // The oath heading, the row of slots and the oath box follow. The box takes flexible
            // height 1 so it fills what remains of the 484-unit column.
            _vOathHead = HallKit.Text(_vMake, "", 16, HallKit.Orange, TextAnchor.LowerLeft, true);
            _vOathHead.horizontalOverflow = HorizontalWrapMode.Overflow;
            PanelKit.Sized(_vOathHead, -1f, 22f, 1f);
            _vSlots = PanelKit.Row(_vMake, 26f);
            _vSlots.GetComponent<HorizontalLayoutGroup>().childForceExpandWidth = true;
            var oathBox = PanelKit.NewRect("Oaths", _vMake);
            PanelKit.Sized(oathBox, -1f, 0f, 1f);
            oathBox.GetComponent<LayoutElement>().flexibleHeight = 1f;
            HallKit.Paint(oathBox.gameObject, HallKit.White, new Color(0f, 0f, 0f, 0.25f));
            _vOaths = HallKit.Scroll(oathBox, out var oathScroll);
            PanelKit.Stretch((RectTransform)oathScroll.transform, 0, 0, 0, 0);
        }

        // The sworn oath slots, then every shown oath with why it can or cannot be sworn.
        private static void FillOathsV2(Affinity own)
        {
            // Returns when FillMake has not built the holders.
            if (_vOaths == null || _vSlots == null) return;
            PanelKit.Clear(_vOaths);
            PanelKit.Clear(_vSlots);
            var peeking = _peek != null;
            var def = ShownDef;
            var shape = Catalog.Shape(def.shape);
            int limit = Budget.OathLimit(own);
            var art = ArtBook.ByShape(def.shape);
            // The heading shows oaths sworn, the limit and the refund cap.
            _vOathHead.text = TextApi.T("lodge_b2_oaths", def.oaths.Count, limit, Budget.RefundCap(def, own));
            // One slot per allowed oath, filled in sworn order; a limit of 3 with one oath sworn
            // shows one gold slot and two empty ones.
            for (var i = 0; i < limit; i++)
            {
                var slot = PanelKit.NewRect("Slot", _vSlots);
                var filled = i < def.oaths.Count;
                HallKit.Paint(slot.gameObject, HallKit.SlotSprite,
                    filled ? new Color(0.95f, 0.78f, 0.5f, 1f) : new Color(0.45f, 0.4f, 0.36f, 1f));
                var label = filled ? TextApi.T("lodge_oath_" + def.oaths[i] + "_name") : TextApi.T("lodge_b2_oath_empty");
                var text = HallKit.Text(slot, label, 12, filled ? HallKit.Bone : HallKit.BoneDim, TextAnchor.MiddleCenter, false);
                text.resizeTextForBestFit = true;
                text.resizeTextMinSize = 9;
                text.resizeTextMaxSize = 12;
                PanelKit.Stretch(text.rectTransform, 3, 1, 3, 1);
            }
            // An unknown shape gets the slots but no oath list.
            if (shape == null) return;
            foreach (var oath in Catalog.Oaths)
            {
                if (!ShapeGate.Shown(oath)) continue;
                var id = oath.id;
                var sworn = def.oaths.Contains(id);
                var binds = Budget.Binds(oath, shape, def.trigger);
                var clash = "";
                // When several excluded oaths are sworn, the last one found is the one named.
                foreach (var other in oath.excludes)
                    if (def.oaths.Contains(other)) clash = other;
                // "full" applies only to an unsworn oath once the sworn count has reached the
                // limit.
                var full = !sworn && !(def.oaths.Count < limit);
                // An oath the art lists earns one extra refund point in the figure at the row's
                // end, so a refund of 2 shows "+3".
                var fitsArt = art != null && art.oaths.Contains(id);
                var row = PanelKit.Row(_vOaths, 46f);
                var toggle = HallKit.Button(row, sworn ? "X" : "", sworn, () => Pick(() =>
                {
                    if (!_draft.oaths.Remove(id)) _draft.oaths.Add(id);
                }), 14);
                HallKit.Paint(toggle.gameObject, HallKit.CheckSprite, Color.white);
                PanelKit.Sized(toggle, 24f, -1f, 0f);
                // A sworn oath can be unsworn at any time outside a peek; an unsworn one needs to
                // bind, to have no clash and to find room.
                HallKit.Usable(toggle, !peeking && (sworn || binds && clash.Length == 0 && !full));
                var words = PanelKit.Column(row, 0f);
                PanelKit.Sized(words, 0f, -1f, 1f);
                var open = sworn || binds && clash.Length == 0;
                var title = TextApi.T("lodge_oath_" + id + "_name") + (fitsArt ? "   " + TextApi.T("lodge_b2_oath_fits") : "");
                var name = HallKit.Text(words, title, 13, sworn ? HallKit.Orange : open ? HallKit.Bone : HallKit.BoneDim, TextAnchor.LowerLeft, false);
                name.horizontalOverflow = HorizontalWrapMode.Overflow;
                PanelKit.Sized(name, -1f, 17f, 1f);
                // The reason line shows the no-fit text, then a clash naming the other oath, and
                // otherwise the oath's own description.
                var why = !binds ? TextApi.T("lodge_b2_oath_nofit")
                    : clash.Length > 0 ? TextApi.T("lodge_b2_oath_clash", TextApi.T("lodge_oath_" + clash + "_name"))
                    : TextApi.T("lodge_oath_" + id + "_desc");
                var desc = HallKit.Text(words, why, 11, binds && clash.Length == 0 ? HallKit.BoneDim : HallKit.Blood, TextAnchor.UpperLeft, false);
                desc.verticalOverflow = VerticalWrapMode.Truncate;
                PanelKit.Sized(desc, -1f, 27f, 1f);
                // Only a sworn oath that takes an argument gets the weapon button; its label is
                // empty when the argument names no catalog weapon.
                if (sworn && oath.arg)
                {
                    var weapon = Catalog.Weapon(def.arg) ? TextApi.T("lodge_weapon_" + def.arg) : "";
                    var weaponButton = HallKit.Button(row, weapon, false, () => Pick(NextWeapon), 11);
                    PanelKit.Sized(weaponButton, 58f, -1f, 0f);
                    HallKit.Usable(weaponButton, !peeking);
                }
                PanelKit.Sized(HallKit.Text(row, "+" + (oath.refund + (fitsArt ? 1 : 0)).ToString(CultureInfo.InvariantCulture), 14,
                    sworn ? HallKit.Orange : HallKit.BoneDim, TextAnchor.MiddleCenter, false), 26f, -1f, 0f);
            }
        }

        private static void PaintV2(Player player)
        {
            var own = Lodge.AffinityOf(player);
            var def = ShownDef;
            var entry = EntryOf(def.shape);
            var shape = Catalog.Shape(def.shape);
            var art = ArtBook.ByShape(def.shape);
            // The card's affinity first, then the shape's family, else empty, which turns the
            // efficiency below into shut.
            var affinity = entry != null ? entry.affinity : shape != null ? shape.family : "";

            // The card's name, else the shape's name, else the "nothing" label.
            _vName.text = entry != null ? entry.name
                : shape != null ? TextApi.T(Glossary.ShapeKey(shape.id, "name")) : TextApi.T("lodge_b2_nothing");
            // An art's own gloss, else the shape gloss, else the base gloss; a technique art also
            // gets the stance label.
            _vGloss.text = art != null ? TextApi.T(Glossary.ShapeKey("art." + art.id, "gloss"))
                : shape != null ? (ShapeGloss(shape.id).Length > 0 ? ShapeGloss(shape.id) : TextApi.T("lodge_b2_base_gloss"))
                : "";
            if (art != null && art.technique)
                _vGloss.text = _vGloss.text + "  |  " + TextApi.T("lodge_b2_lock_stance");

            // The line joins family, affinity with gloss, and for arts the tier and the teacher,
            // separated by " | ".
            var parts = new List<string>();
            if (entry != null) parts.Add(BuilderV2Rules.ShortFamily(FamilyName(entry.family)));
            if (affinity.Length > 0) parts.Add(Named(ShortAffinity(affinity), AffinityGloss(affinity)));
            if (art != null)
            {
                parts.Add(TextApi.T("lodge_b2_tier", BuilderV2Rules.Roman(art.tier)));
                parts.Add(TextApi.T("lodge_b2_taught", TeacherName(string.IsNullOrEmpty(art.teacher) ? "lodge" : art.teacher, false)));
            }
            _vLine.text = string.Join("  |  ", parts.ToArray());

            // The same icon choice as on the card; no card means no icon.
            var icon = entry == null ? null
                : ShapeIcon(entry.art ? BuilderV2Rules.IconFor(art?.kind) : entry.shapeId) ?? AffinityIcon(entry.affinity);
            _vIcon.sprite = icon;
            _vIcon.enabled = icon != null;
            _vIcon.color = entry != null && entry.art ? HallKit.AffinityColor(entry.affinity) : Color.white;

            // The diamonds are rebuilt each paint; base shapes have tier 0 and get none.
            PanelKit.Clear(_vPips);
            var tier = art != null ? art.tier : 0;
            for (var pip = 1; pip <= 5 && tier > 0; pip++)
                HallKit.Diamond(_vPips, 7f, pip <= tier ? HallKit.BronzeLit : new Color(0.32f, 0.26f, 0.2f, 1f));

            var efficiency = affinity.Length > 0 ? BuilderV2Rules.Efficiency(own, affinity) : 0;
            _vEff.text = efficiency > 0 ? efficiency.ToString(CultureInfo.InvariantCulture) + "%" : TextApi.T("lodge_b2_shut");
            _vEff.color = HallKit.EfficiencyColor(efficiency);

            // The element note is added only for base shapes whose draft has an element.
            var desc = shape != null ? TextApi.T(Glossary.ShapeKey(shape.id, "desc")) : TextApi.T("lodge_b2_pick_hint");
            if (shape != null && !ArtBook.IsArt(shape.id) && def.element != null)
                desc = desc + "  " + TextApi.T("lodge_element_" + def.element + "_name") + ": " +
                    TextApi.T("lodge_element_" + def.element + "_desc");
            _vDesc.text = desc;

            _vNeeds.text = entry != null && entry.Locked ? TextApi.T("lodge_b2_locked_line", LockWords(entry, true, own))
                : entry != null && entry.art ? TextApi.T("lodge_b2_known") : "";
            _vNeeds.color = entry != null && entry.Locked ? HallKit.Blood : HallKit.Moss;

            // The budget bar shows cost over allowance, and the bar turns blood red once the cost
            // goes over.
            int allowed = Points(player);
            int cost = Budget.Cost(def, own);
            float share = BuilderV2Rules.Share(cost, allowed);
            var over = cost > allowed;
            _vBudget.text = TextApi.T("lodge_b2_budget", cost, allowed);
            _vBudgetFill.color = over ? HallKit.Blood : HallKit.Bronze;
            // Before layout has sized the bar its rect is not yet wider than 1, so a width of 296
            // (300 less 4) is used. For example, a width of 296 at a share of 0.5 puts the fill's
            // right edge at 2 + 148 = 150.
            var width = Mathf.Max(0f, _vBudgetBack.rect.width > 1f ? _vBudgetBack.rect.width - 4f : 296f);
            _vBudgetFill.rectTransform.offsetMax = new Vector2(2f + width * share, -3f);

            // The name field is synced only when the smith is not typing in it and it differs, and
            // without notifying, so the listener does not fire back.
            if (_name != null && !_name.isFocused && _name.text != (_draft.name ?? ""))
                _name.SetTextWithoutNotify(_draft.name ?? "");

            FillButtonsV2(player, own);
            // The preview shows the displayed def, so a peek is previewed too.
            PowerPreview.Show(def, player, own, _slot);
        }

        private static void FillButtonsV2(Player player, Affinity own)
        {
            PanelKit.Clear(_buttons);
            var held = LodgeNet.Find(Lodge.Powers(player), _slot);
            var level = LevelOf(player);
            // An empty problem code means the draft may be sworn; a coin shortage becomes "coin"
            // only when nothing else is wrong.
            var bad = Budget.Problem(_draft, own, level, OpenSlots(player),
                Validation.Bonus(Lodge.State(player), _slot, level), Lodge.State(player).rank);
            var fee = Fee(player, own, held);
            var coins = LodgeNet.Coins(player);
            // "Saved" means the slot's power is approved by the server, hashes the same as the
            // draft and bears the same name.
            var saved = held != null &&
                LodgeNet.Approved(_slot) && Validation.Hash(held) == Validation.Hash(_draft)
                && (held.name ?? "") == (_draft.name ?? "");
            if (bad.Length == 0 && coins < fee) bad = "coin";
            var peeking = _peek != null;

            // Swearing ends any peek first, though the button is disabled while peeking.
            var swear = HallKit.Button(_buttons, fee > 0 ? TextApi.T("lodge_build_swear_fee", fee) : TextApi.T("lodge_build_swear_free"), true, () =>
            {
                _peek = null;
                Swear();
            }, 16);
            PanelKit.Sized(swear, 210f, -1f, 0f);
            HallKit.Usable(swear, !peeking && !_waiting && !saved && bad.Length == 0);
            var unswear = HallKit.Button(_buttons, TextApi.T("lodge_build_unswear"), false, Unswear, 14);
            PanelKit.Sized(unswear, 140f, -1f, 0f);
            HallKit.Usable(unswear, !_waiting && held != null);

            var ledger = HallKit.Text(_buttons, TextApi.T("lodge_build_coins", coins), 13, HallKit.BoneDim, TextAnchor.MiddleCenter, false);
            ledger.horizontalOverflow = HorizontalWrapMode.Overflow;
            PanelKit.Sized(ledger, 0f, -1f, 1f);

            var back = HallKit.Button(_buttons, TextApi.T("lodge_build_back"), false, Close, 14);
            PanelKit.Sized(back, 100f, -1f, 0f);

            // With a gamepad and nothing selected, focus lands on Swear when it can be used,
            // otherwise on Back.
            if (ZInput.IsGamepadActive() && EventSystem.current != null &&
                EventSystem.current.currentSelectedGameObject == null)
                EventSystem.current.SetSelectedGameObject(
                    swear.interactable ? swear.gameObject : back.gameObject);

            string status;
            var tint = HallKit.BoneDim;
            // The status goes in order: waiting, then the peeked lock, then the message, then the
            // problem, then an empty slot, then unsaved changes, and last the sworn state with the
            // caster note.
            var shown = EntryOf(ShownDef.shape);
            if (_waiting) status = TextApi.T("lodge_build_waiting");
            else if (peeking && shown != null && shown.Locked)
            { status = TextApi.T("lodge_b2_cannot", LockWords(shown, true, own)); tint = HallKit.Blood; }
            else if (_message.Length > 0) { status = _message; tint = _messageBad ? HallKit.Blood : HallKit.Orange; }
            else if (bad.Length > 0) { status = TextApi.T("lodge_b2_cannot", Reason(bad)); tint = HallKit.Blood; }
            else if (held == null)
            { status = TextApi.T("lodge_b2_ready") + "  " + TextApi.T("lodge_build_first_free"); tint = HallKit.Moss; }
            else if (!saved)
            {
                // Unsaved changes read the same as an empty slot, but turn red when they would
                // lose the held power's mastery uses.
                status = TextApi.T("lodge_b2_ready") + "  " + TextApi.T("lodge_build_first_free");
                tint = HallKit.Moss;
                if (Validation.MasteryUses(Lodge.State(player), held) > 0 && Validation.Hash(held) != Validation.Hash(_draft))
                { status += "  " + TextApi.T("lodge_build_mastery_lost"); tint = HallKit.Blood; }
            }
            else { status = TextApi.T("lodge_build_status_sworn") + CasterNote(); tint = HallKit.Orange; }
            // A server refusal for the held power replaces the status only when nothing is
            // awaited, no message stands and no card is peeked.
            if (!_waiting && _message.Length == 0 && !peeking && held != null && !LodgeNet.Approved(_slot) &&
                LodgeNet.Refusal(_slot).Length > 0)
            { status = TextApi.T("lodge_build_status_refused", Reason(LodgeNet.Refusal(_slot))); tint = HallKit.Blood; }
            _vStatus.text = status;
            _vStatus.color = tint;
        }

        // --- hooks for the test harness ---

        internal static bool PilotChoose(string shapeId)
        {
            // Gives false unless a second-look page is open and the shape has a card.
            if (_panel == null || !_v2 || EntryOf(shapeId) == null) return false;
            Choose(shapeId);
            return true;
        }

        internal static string PilotFirst(bool locked)
        {
            // Stance locks are skipped; the result is empty when no art card matches.
            foreach (var entry in Entries)
                if (entry.art && entry.lockCode != "stance" && entry.Locked == locked) return entry.shapeId;
            return "";
        }

        internal static void PilotFilter(string family, string text, int tier, int state, string affinity)
        {
            if (_panel == null || !_v2) return;
            // Teacher and element are cleared; the search field is rewritten without notifying so
            // it agrees with the filter.
            Filter.family = family ?? "";
            Filter.text = text ?? "";
            Filter.tier = tier;
            Filter.state = state;
            Filter.affinity = affinity ?? "";
            Filter.teacher = "";
            Filter.element = "";
            if (_vSearch != null) _vSearch.SetTextWithoutNotify(Filter.text);
            var player = Player.m_localPlayer;
            if (player != null)
            {
                // Clearing the signature makes RefreshV2 rebuild the cards as well as refilter
                // them.
                _signature = "";
                RefreshV2(player);
            }
        }
    }
}
