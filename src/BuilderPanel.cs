/*
 * Runs the power builder: opening and closing the page, the draft the smith edits, the first
 * layout's widgets and the exchange with the server. Open checks rank, affinity, Megin level and
 * the network, subscribes to verdicts once, clamps the slot, builds the page and loads that slot's
 * power into _draft. Every edit goes through Pick, which applies one change, lets Settle drop what
 * no longer fits and refreshes; Refresh and Paint hand off to the V2 versions when the second look
 * is built. Swear and Unswear submit through Send, which holds _waiting until OnVerdict answers or
 * Frame gives up after AnswerWait seconds. A Driver on the panel calls Frame each update and Gone
 * on destruction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using MidgardPlus.Api;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MidgardPlus.Lodge
{
    /// <summary>
    ///     The power builder.  Built on opening, destroyed on closing.  It draws what the shared
    ///     rules decide and never computes a cost itself; the server is asked before anything is kept.
    /// </summary>
    public static partial class BuilderPanel
    {
        private const string Title = "HEITSTRENGING";
        /// <summary>
        /// The first look's design size, fitted to the screen by PanelFit.Apply.
        /// </summary>
        private const float Width = 1466f;
        private const float Height = 808f;
        /// <summary>
        /// Seconds of unscaled time Frame waits for a verdict before giving up.
        /// </summary>
        private const float AnswerWait = 8f;

        /// <summary>
        /// Set while a page exists; IsOpen, Frame, Refresh and Paint all test it.
        /// </summary>
        private static GameObject _panel;
        private static RectTransform _tabs, _triggers, _shapes, _points, _mods, _oaths, _buttons;
        private static Text _head, _about, _note, _cap;
        private static InputField _name;
        private static ScrollRect _shapeScroll, _modScroll, _oathScroll;

        // What is being built.  Slot 0..3; the draft only becomes a power when the server keeps it.
        private static int _slot;
        private static PowerDef _draft;
        /// <summary>
        /// A one-shot status line; Open, Pick, Switch and Send clear it and OnVerdict, Switch and
        /// Frame set it.
        /// </summary>
        private static string _message = "";
        /// <summary>
        /// _waiting blocks edits and submissions between Send and a verdict or the timeout,
        /// measured from _waitingSince.
        /// </summary>
        private static bool _waiting;
        private static float _waitingSince;
        private static bool _messageBad;
        /// <summary>
        /// Mirrors whether GUIManager.BlockInput is on, so Hold calls it only on a change.
        /// </summary>
        private static bool _holding;
        /// <summary>
        /// Keeps the server subscription to one per process.
        /// </summary>
        private static bool _listening;
        /// <summary>
        /// Reflection handles that CasterNote resolves once.
        /// </summary>
        private static System.Reflection.MethodInfo _cooldownLeft, _blocked;
        private static bool _casterSought;

        // The level that opens each slot, named when a locked tab is picked.
        private static readonly int[] SlotLevels = { 1, 20, 45, 70 };

        // Why a sworn power cannot be cast right now.  Both lookups resolve once and are dropped
        // when they fail, so a plugin without the caster leaves the note as it was.
        private static string CasterNote()
        {
            // The lookup runs on the first call only; _casterSought stays true even when the type
            // is not found, so it is not looked up again.
            if (!_casterSought)
            {
                _casterSought = true;
                // Found by name in this assembly, and each method must be public, static and take
                // one int.
                var caster = typeof(BuilderPanel).Assembly.GetType("MidgardPlus.Lodge.Caster");
                if (caster != null)
                {
                    var flags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static;
                    _cooldownLeft = caster.GetMethod("CooldownLeft", flags, null,
                        new[] { typeof(int) }, null);
                    _blocked = caster.GetMethod("Blocked", flags, null, new[] { typeof(int) }, null);
                }
            }
            try
            {
                // "Blocked" gives an oath id; it is shown only when that id names a catalog oath.
                var over = _blocked != null ? _blocked.Invoke(null, new object[] { _slot }) as string : "";
                if (!string.IsNullOrEmpty(over) && Catalog.Oath(over) != null)
                    return "  " + TextApi.T("lodge_build_blocked", TextApi.T("lodge_oath_" + over + "_name"));
                // The cooldown is in seconds and shows only above half a second, rounded up, so
                // 3.2 reads as 4.
                var left = _cooldownLeft != null
                    ? Convert.ToSingle(_cooldownLeft.Invoke(null, new object[] { _slot }), CultureInfo.InvariantCulture)
                    : 0f;
                if (left > 0.5f)
                    return "  " + TextApi.T("lodge_build_cooldown", Mathf.CeilToInt(left));
            }
            catch (Exception) { _blocked = null; _cooldownLeft = null; }
            return "";
        }

        public static bool IsOpen => _panel != null;

        public static void Open(int slot)
        {
            var player = Player.m_localPlayer;
            // Opening does nothing without a local player, with the lodge off, without the GUI
            // front, or on a headless host.
            if (player == null || !Lodge.On || GUIManager.CustomGUIFront == null || GUIManager.IsHeadless())
                return;
            // Below Veidimadr rank, without an affinity, or below Megin level 1, the smith is told why
            // and the panel stays shut.
            if (Lodge.RankOf(player) < Rank.Veidimadr || Lodge.AffinityOf(player) == Affinity.None ||
                Lodge.MeginLevel(player) < 1)
            {
                player.Message(MessageHud.MessageType.Center, TextApi.T("lodge_build_need_megin"));
                return;
            }
            // With the network not ready, the client greets the server and tells the smith; a
            // later Open tries again.
            if (!LodgeNet.Ready)
            {
                LodgeNet.SendHello();
                player.Message(MessageHud.MessageType.Center, TextApi.T("lodge_build_not_ready"));
                return;
            }
            // Subscribing comes before anything is built, so a verdict for this session has a
            // listener.
            Listen();
            int open = OpenSlots(player);
            // The slot is clamped to the open ones: asking for slot 3 with two open gives slot 1,
            // and with none open gives 0.
            _slot = Mathf.Clamp(slot, 0, Mathf.Max(0, open - 1));
            // A page already open is reused rather than built twice.
            if (_panel == null) Build();
            // A previous session's message and unanswered submission must not carry into this one.
            _message = "";
            _messageBad = false;
            _waiting = false;
            // Load fills the draft for the slot, and Refresh then draws it.
            Load(player);
            Refresh();
        }

        public static void Close()
        {
            // _panel is cleared before Destroy, which Unity carries out at the end of the frame.
            // When Driver.OnDestroy then calls Gone, it finds _panel null and repeats the cleanup,
            // where Hold returns at once.
            if (_panel != null) { var gone = _panel; _panel = null; UnityEngine.Object.Destroy(gone); }
            Forget();
            Hold(false);
        }

        /// <summary>
        ///     Subscribe to the server's verdicts once per process, when the panel is about to open.
        /// </summary>
        internal static void Listen()
        {
            if (_listening) return;
            _listening = true;
            LodgeNet.Verdict += OnVerdict;
            // A lesson or a reswear asked from a card: a refusal is told, a step taken opens the card.
            LodgeNet.Arted += (op, art, ok, why, fee) =>
            {
                // Only learn and reswear answers are handled here, and a refusal is shown even
                // with the panel closed.
                if (op != ArtRules.OpLearn && op != ArtRules.OpReswear) return;
                if (!ok && Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.Center, TextApi.T("lodge_build_refused", Reason(why)));
                if (_panel == null) return;
                Refresh();
                // When the art that succeeded is the peeked card and it is now open, Choose makes
                // it the draft's shape through its open-card path.
                var opened = ok && _peek != null ? EntryOf(_peek.shape) : null;
                if (opened != null && opened.artId == art && !opened.Locked) Choose(opened.shapeId);
            };
        }

        private static void Gone(GameObject panel)
        {
            // Only the current page, or none, is cleaned up, so an old page destroyed after a new
            // one was built leaves the new one alone.
            if (_panel == panel || _panel == null)
            {
                _panel = null;
                Forget();
                Hold(false);
            }
        }

        private static void Forget()
        {
            // The preview and every widget reference of both looks are dropped, and _waiting is
            // cleared; the draft, the slot and the message survive.
            PowerPreview.Close();
            ForgetV2();
            _v2 = false;
            _tabs = null; _triggers = null; _shapes = null; _points = null; _mods = null;
            _oaths = null; _buttons = null; _head = null; _about = null; _note = null;
            _cap = null; _name = null; _modScroll = null; _oathScroll = null;
            _shapeScroll = null; _waiting = false;
        }

        private static void Hold(bool want)
        {
            if (want == _holding) return;
            _holding = want;
            GUIManager.BlockInput(want);
        }

        private static int LevelOf(Player player) => LodgeNet.Level(player);

        private static int OpenSlots(Player player)
        {
            // Falls back to 4 slots when the setting is missing.
            int slots = LodgeSettings.PowerSlots != null ? LodgeSettings.PowerSlots.Value : 4;
            return Validation.SlotsOpen(Lodge.State(player), LevelOf(player), slots);
        }

        private static int Points(Player player)
        {
            int level = LevelOf(player);
            // The allowance for the level plus the bonus the state grants this slot at this level.
            return Budget.Allowed(level) + Validation.Bonus(Lodge.State(player), _slot, level);
        }

        // --- the draft ---

        // A detached copy — the list the server holds is never edited in place.
        private static PowerDef Copy(PowerDef def)
        {
            // The JSON round trip gives a separate object; null lists and strings are then
            // replaced with empty ones, so later code can use them without null checks.
            var copy = Wire.FromJson<PowerDef>(Wire.ToJson(def));
            copy.mods = copy.mods ?? new List<PartRank>();
            copy.oaths = copy.oaths ?? new List<string>();
            copy.name = copy.name ?? "";
            copy.arg = copy.arg ?? "";
            copy.tier = copy.tier ?? "";
            return copy;
        }

        private static void Load(Player player)
        {
            var held = LodgeNet.Find(Lodge.Powers(player), _slot);
            // The slot's held power is used only when its shape still exists in the catalog;
            // otherwise the draft starts fresh.
            if (held != null && Catalog.Shape(held.shape) != null)
            {
                _draft = Copy(held);
                _draft.slot = _slot;
            }
            else
                _draft = Fresh(Lodge.AffinityOf(player));
            Settle(player);
            // The name field is set without notifying, so its listener does not run Paint on a
            // half-loaded page.
            if (_name != null) _name.SetTextWithoutNotify(_draft.name);
        }

        // First use: a reachable shape, preferring the smith's own family.
        private static PowerDef Fresh(Affinity own)
        {
            var def = new PowerDef { slot = _slot };
            ShapeInfo first = null;
            // Only v1 shapes that are shown, reached and open to the affinity qualify. The first
            // one in catalog order is kept unless a later one is of the smith's own family and the
            // kept one is not, so the result is the first own-family shape if any qualifies. With
            // none, the shape id is empty.
            foreach (var shape in Catalog.Shapes)
                if (shape.v1 && ShapeGate.Shown(shape) && ShapeGate.Reached(shape) &&
                    Budget.FamilyPercent(own, shape.family) > 0)
                    if (first == null || shape.family == Budget.FamilyOf(own) && first.family != Budget.FamilyOf(own))
                        first = shape;
            def.shape = first != null ? first.id : "";
            return def;
        }

        /// <summary>
        ///     The draft only ever holds things that are true for this shape and this soul: picking
        ///     another shape drops an oath it cannot bind, a mod it does not carry, an element it
        ///     does not take.  Nothing here decides the cost — Budget does.
        /// </summary>
        private static void Settle(Player player)
        {
            var shape = Catalog.Shape(_draft.shape);
            // An unknown shape leaves the draft as it is.
            if (shape == null) return;
            if (Catalog.Trigger(_draft.trigger) == null) _draft.trigger = "key";
            // The element rules run in order. An unknown element, or a shape of "none", gives
            // megin; a shape of "need" turns megin into fire; and a shape naming a catalog element
            // forces that element over both.
            if (Catalog.Element(_draft.element) == null || shape.element == "none") _draft.element = "megin";
            if (shape.element == "need" && _draft.element == "megin") _draft.element = "fire";
            if (Catalog.Element(shape.element) != null) _draft.element = shape.element;
            SettleTier();
            // A mod is dropped when it is null, unknown, not carried by the shape, or below rank
            // 1. The rest are clamped to their ranks, so rank 5 on a three-rank mod becomes 3.
            _draft.mods.RemoveAll(part => part == null || Catalog.Mod(part.id) == null ||
                !shape.mods.Contains(part.id) || part.rank < 1);
            foreach (var part in _draft.mods) part.rank = Mathf.Clamp(part.rank, 1, Catalog.Mod(part.id).ranks);

            var seen = new HashSet<string>();
            // An oath is dropped when it does not bind to this shape and trigger; seen.Add fails
            // on a repeat, so a duplicate is dropped as well.
            _draft.oaths.RemoveAll(id => !Budget.Binds(Catalog.Oath(id), shape, _draft.trigger) || !seen.Add(id));
            // Never more oaths than the smith's affinity allows; the last ones go first.
            int limit = Budget.OathLimit(Lodge.AffinityOf(player));
            while (_draft.oaths.Count > limit) _draft.oaths.RemoveAt(_draft.oaths.Count - 1);

            // The weapon argument is cleared when no sworn oath takes one. Otherwise a weapon
            // outside the catalog is replaced by the first catalog weapon, or empty when there are
            // none.
            var needsArg = false;
            foreach (var id in _draft.oaths) needsArg |= Catalog.Oath(id).arg;
            if (!needsArg) _draft.arg = "";
            else if (!Catalog.Weapon(_draft.arg)) _draft.arg = Catalog.Weapons.Count > 0 ? Catalog.Weapons[0] : "";
        }

        // --- building the workbench once ---

        private static void Build()
        {
            // Cleared first so the first look stays in effect unless BuildV2 sets it.
            _v2 = false;

            if (BuilderLook.V2) { BuildV2(); return; }

            var front = (RectTransform)GUIManager.CustomGUIFront.transform;
            var root = PanelKit.NewRect("MidgardPlusLodgeBuilder", front);
            _panel = root.gameObject;
            PanelKit.Anchor(root, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(Width, Height));
            PanelFit.Apply(root, front, Width, Height);
            PanelKit.Fill(_panel, PanelKit.Round, PanelKit.Deep);

            // A faint glow under a ring border.
            var lightRect = PanelKit.NewRect("Glow", root);
            PanelKit.Stretch(lightRect, 0, 0, 0, 0);
            var light = lightRect.gameObject.AddComponent<Image>();
            light.sprite = PanelKit.Glow;
            light.color = PanelKit.Top;
            light.raycastTarget = false;

            var border = PanelKit.NewRect("Border", root);
            PanelKit.Stretch(border, 0, 0, 0, 0);
            PanelKit.Fill(border.gameObject, PanelKit.RingSprite, PanelKit.Edge)
                .raycastTarget = false;

            // As in the second look, the Driver ties Frame and Gone to this page, and input stays
            // held until it closes.
            _panel.AddComponent<Driver>();
            Hold(true);

            var title = PanelKit.Label(root, Title, 32, PanelKit.Gold, TextAnchor.MiddleLeft, true);
            title.horizontalOverflow = HorizontalWrapMode.Overflow;
            PanelKit.Anchor(title.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1),
                new Vector2(22, -10), new Vector2(270, 40));
            var subtitle = PanelKit.Label(root, TextApi.T("lodge_build_subtitle"), 15, PanelKit.Muted, TextAnchor.MiddleLeft, false);
            subtitle.horizontalOverflow = HorizontalWrapMode.Overflow;
            PanelKit.Anchor(subtitle.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1),
                new Vector2(298, -14), new Vector2(200, 36));
            _head = PanelKit.Label(root, "", 18, PanelKit.TextColor, TextAnchor.MiddleRight, false);
            _head.horizontalOverflow = HorizontalWrapMode.Overflow;
            PanelKit.Anchor(_head.rectTransform, new Vector2(1, 1), new Vector2(1, 1), new Vector2(1, 1),
                new Vector2(-360, -12), new Vector2(230, 36));
            _tabs = PanelKit.NewRect("Tabs", root);
            PanelKit.Anchor(_tabs, new Vector2(1, 1), new Vector2(1, 1), new Vector2(1, 1), new Vector2(-18, -12), new Vector2(330, 36));
            var tabsLayout = _tabs.gameObject.AddComponent<HorizontalLayoutGroup>();
            tabsLayout.spacing = 6;
            tabsLayout.childControlWidth = true;
            tabsLayout.childControlHeight = true;
            tabsLayout.childForceExpandWidth = true;
            tabsLayout.childForceExpandHeight = true;

            var hairline = PanelKit.NewRect("Hairline", root);
            PanelKit.Anchor(hairline, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0.5f, 1), new Vector2(0, -58), new Vector2(-20, 2));
            var rule = hairline.gameObject.AddComponent<Image>();
            rule.sprite = PanelKit.Hairline;
            rule.raycastTarget = false;

            // --- left: name, trigger, shape ---
            var identity = Card(root, 18, 70, 250, 344);
            var idLayout = PanelKit.Column(identity, 4);
            PanelKit.Stretch(idLayout, 10, 8, 10, 8);
            PanelKit.Header(idLayout, TextApi.T("lodge_build_name"));
            _name = PanelKit.MakeInput(idLayout, TextApi.T("lodge_build_name_hint"), "", 24);
            PanelKit.Sized(_name, -1f, 32f, 1f);
            // Typing cleans the name into the draft and repaints, without rebuilding the lists.
            _name.onValueChanged.AddListener(value =>
            {
                if (_draft == null) return;
                _draft.name = Budget.Clean(value);
                Paint();
            });
            PanelKit.Header(idLayout, TextApi.T("lodge_build_trigger"));
            _triggers = PanelKit.Column(idLayout, 3);

            _shapes = PanelKit.MakeScroll(Card(root, 278, 70, 520, 344), out _shapeScroll);
            PanelKit.Stretch(_shapeScroll.transform as RectTransform, 2, 2, 2, 2);

            // --- right of centre: points, then mods and oaths below ---
            _points = PanelKit.Column(Card(root, 808, 70, 234, 344), 2);
            PanelKit.Stretch(_points, 12, 8, 12, 8);

            var modCard = Card(root, 18, 424, 510, 200);
            PanelKit.Anchor(PanelKit.Header(modCard, TextApi.T("lodge_build_mods")).rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0.5f, 1), new Vector2(0, -4), new Vector2(-24, 28));
            _mods = PanelKit.MakeScroll(modCard, out _modScroll);
            PanelKit.Stretch(_modScroll.transform as RectTransform, 6, 34, 6, 6);

            var oathCard = Card(root, 538, 424, 504, 200);
            PanelKit.Anchor(PanelKit.Header(oathCard, TextApi.T("lodge_build_oaths")).rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0.5f, 1), new Vector2(0, -4), new Vector2(-24, 28));
            // The refund cap label in the oath card's header, written by FillPoints.
            _cap = PanelKit.Label(oathCard, "", 14, PanelKit.Muted, TextAnchor.LowerRight, false);
            PanelKit.Anchor(_cap.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0.5f, 1), new Vector2(0, -4), new Vector2(-28, 26));
            _oaths = PanelKit.MakeScroll(oathCard, out _oathScroll);
            PanelKit.Stretch(_oathScroll.transform as RectTransform, 6, 34, 6, 6);

            // The description shrinks to fit its own rect rather than running out of the card.
            var aboutRect = Card(root, 18, 634, 1024, 116);
            _about = PanelKit.Label(aboutRect, "", 16, PanelKit.TextColor, TextAnchor.UpperLeft, false);
            _about.verticalOverflow = VerticalWrapMode.Truncate;
            _about.resizeTextForBestFit = true;
            _about.resizeTextMinSize = 14;
            _about.resizeTextMaxSize = 16;
            PanelKit.Stretch(_about.rectTransform, 12, 6, 12, 22);
            // The status line at the foot of the description card, written by FillButtons.
            _note = PanelKit.Label(aboutRect, "", 15, PanelKit.Muted, TextAnchor.LowerLeft, false);
            _note.horizontalOverflow = HorizontalWrapMode.Overflow;
            PanelKit.Stretch(_note.rectTransform, 12, 92, 12, 4);

            // --- the decision row ---
            _buttons = PanelKit.NewRect("Buttons", root);
            PanelKit.Anchor(_buttons, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), new Vector2(18, -758), new Vector2(1024, 38));
            var row = _buttons.gameObject.AddComponent<HorizontalLayoutGroup>();
            row.spacing = 10;
            row.childControlWidth = true;
            row.childControlHeight = true;
            row.childForceExpandWidth = false;
            row.childForceExpandHeight = true;
            row.childAlignment = TextAnchor.MiddleLeft;

            // The preview is built last, beside the cards, at x 1052.
            PowerPreview.Build(root, 1052, 70);
        }

        private static RectTransform Card(Transform parent, float x, float y, float width, float height)
        {
            // A box at the given place, filled with the rounded panel sprite.
            var rect = PanelKit.Box(parent, x, y, width, height);
            PanelKit.Fill(rect.gameObject, PanelKit.Round, PanelKit.PanelColor);
            return rect;
        }

        // --- repainting in place ---

        private static void Refresh()
        {
            var player = Player.m_localPlayer;
            // Nothing is drawn without a page, a player or a draft.
            if (_panel == null || player == null || _draft == null) return;
            if (_v2) { RefreshV2(player); return; }
            var own = Lodge.AffinityOf(player);
            var level = LevelOf(player);
            int open = OpenSlots(player);

            // The header shows the Megin level, the affinity name and the tier of that level.
            _head.text = "Megin " + level.ToString(CultureInfo.InvariantCulture) + "   " +
                Progression.AffinityName(own) + "   " + Glossary.Named(Tiers.Key(Tiers.Of(level)));
            // Every list is rebuilt here, so a list loses its scroll position, which is why edits
            // that change no list use Paint instead.
            FillTabs(open);
            FillTriggers();
            FillShapes(own);
            FillMods();
            FillOaths(own);
            Paint();
        }

        /// <summary>
        ///     What moves without rebuilding the rows around it: the points, the description, the
        ///     buttons and the preview, so a list does not lose its scroll on every click.
        /// </summary>
        private static void Paint()
        {
            var player = Player.m_localPlayer;
            if (_panel == null || player == null || _draft == null) return;
            if (_v2) { PaintV2(player); return; }
            var own = Lodge.AffinityOf(player);
            FillPoints(player, own);
            FillAbout(player, own);
            FillButtons(player, own);
            PowerPreview.Show(_draft, player, own, _slot);
        }

        /// <summary>
        ///     One change, then whatever now does not fit is dropped before anything is shown.
        /// </summary>
        private static void Pick(Action change)
        {
            var player = Player.m_localPlayer;
            // Changes are ignored while an answer is awaited, so the submitted draft cannot be
            // edited underneath it.
            if (player == null || _waiting || _draft == null) return;
            change();
            Settle(player);
            // The old message is cleared so the status reflects the new draft; Refresh is used
            // because one change can alter which rows and buttons apply.
            _message = "";
            _messageBad = false;
            Refresh();
        }

        // --- the slots along the top ---

        private static void FillTabs(int open)
        {
            // All four tabs are drawn. A shut slot only gets a muted label and stays clickable, so
            // Switch can say which level opens it.
            PanelKit.Clear(_tabs);
            for (var slot = 0; slot < 4; slot++)
            {
                var which = slot;
                var tab = PanelKit.MakeButton(_tabs, TextApi.T("lodge_build_slot", slot + 1), slot == _slot,
                    () => Switch(which));
                if (slot >= open)
                    tab.GetComponent<PanelKit.Look>().Label.color = PanelKit.Muted;
            }
        }

        private static void Switch(int slot)
        {
            var player = Player.m_localPlayer;
            if (player == null || _waiting) return;
            // A shut slot is answered with its number and its opening level; slot index 2 reads as
            // slot 3 at level 45. Only Paint runs, so the current draft stays.
            if (slot >= OpenSlots(player))
            {
                _message = TextApi.T("lodge_build_slot_locked", slot + 1,
                    SlotLevels[Mathf.Clamp(slot, 0, SlotLevels.Length - 1)]);
                _messageBad = true;
                Paint();
                return;
            }
            // An open slot loads its own power and redraws.
            _slot = slot;
            _message = "";
            _messageBad = false;
            Load(player);
            Refresh();
        }

        // --- the triggers and the shapes ---

        private static void FillTriggers()
        {
            PanelKit.Clear(_triggers);
            foreach (var trigger in Catalog.Triggers)
            {
                var id = trigger.id;
                // Triggers with a cost get a suffix; a cost of 2 adds "   +2", and a cost of 0
                // adds nothing.
                var cost = trigger.cost > 0 ? "   +" + trigger.cost.ToString(CultureInfo.InvariantCulture) : "";
                PanelKit.Sized(PanelKit.MakeButton(_triggers, TextApi.T("lodge_trigger_" + id + "_name") + cost,
                    _draft.trigger == id, () => Pick(() => _draft.trigger = id)), -1f, 28f, 1f);
            }
        }

        // Three shapes to a row, each family under its own name and cost factor.
        private static void FillShapes(Affinity own)
        {
            PanelKit.Clear(_shapes);
            PanelKit.Header(_shapes, TextApi.T("lodge_build_shape"));
            foreach (var family in FamilyOrder)
            {
                // Each family's shown v1 shapes are gathered; a family with none gets no row.
                var inFamily = new List<ShapeInfo>();
                foreach (var shape in Catalog.Shapes)
                    if (shape.v1 && shape.family == family && ShapeGate.Shown(shape)) inFamily.Add(shape);
                if (inFamily.Count == 0) continue;

                var percent = Budget.FamilyPercent(own, family);
                // ShapeGrid.Rows splits the family into rows of three, and the first row's height
                // comes from its longest label.
                var rows = ShapeGrid.Rows(inFamily, 3);
                var line = PanelKit.Row(_shapes, ShapeGrid.Height(rows[0].Select(shape => ShapeGrid.Label(shape.id))));
                // The factor prints the family percent as a multiplier: 150 gives "x1.5", 100
                // gives "x1", and 0 gives the closed label.
                var factor = percent > 0 ? "x" + (percent / 100f).ToString("0.##", CultureInfo.InvariantCulture) : TextApi.T("lodge_build_closed");
                var familyName = family == "all" ? TextApi.T("lodge_build_family_all") : Progression.AffinityName(AffinityOf(family));
                var nameText = familyName + "  " + factor;
                var bracket = familyName.IndexOf(" (", StringComparison.Ordinal);
                // A name shaped "Name (Gloss)" is split over two lines at size 14, with the factor
                // after the first part: "Name  x1.5" above "(Gloss)".
                var twoPart = bracket > 0 && familyName.EndsWith(")", StringComparison.Ordinal);
                if (twoPart)
                    nameText = familyName.Substring(0, bracket) + "  " + factor + "\n" + familyName.Substring(bracket + 1);
                var title = PanelKit.Label(line, nameText, twoPart ? 14 : 15,
                    family == Budget.FamilyOf(own) ? PanelKit.Gold : PanelKit.Muted, TextAnchor.MiddleLeft, false);
                title.horizontalOverflow = HorizontalWrapMode.Overflow;
                if (twoPart) { title.verticalOverflow = VerticalWrapMode.Overflow; title.lineSpacing = 0.9f; }
                // The title column is 108 units wide, and every later row starts with a 108-unit
                // spacer so the buttons line up.
                PanelKit.Sized(title, 108f, -1f, 0f);
                for (var i = 0; i < rows.Count; i++)
                {
                    if (i > 0)
                    {
                        line = PanelKit.Row(_shapes, ShapeGrid.Height(rows[i].Select(shape => ShapeGrid.Label(shape.id))));
                        PanelKit.Sized(PanelKit.NewRect("Indent", line), 108f, -1f, 0f);
                    }
                    foreach (var shape in rows[i])
                    {
                        var id = shape.id;
                        var button = PanelKit.MakeButton(line, ShapeGrid.Label(id),
                            _draft.shape == id, () => Pick(() => _draft.shape = id));
                        PanelKit.Sized(button, 0f, -1f, 1f);
                        Roomy(button);
                        // Shapes of a closed family are shown but disabled.
                        PanelKit.Usable(button, percent > 0);
                    }
                    // Spacers fill the short last row, so each button keeps a third of the width.
                    for (int missing = rows[i].Count; missing < 3; missing++)
                        PanelKit.Sized(PanelKit.NewRect("Gap", line), 0f, -1f, 1f);
                }
            }
            FillArts(own);
            PanelKit.Header(_shapes, TextApi.T("lodge_build_element"));
            var picked = Catalog.Shape(_draft.shape);
            var elements = PanelKit.Row(_shapes, 30f);
            foreach (var element in Catalog.Elements)
            {
                var id = element.id;
                var cost = Budget.ElementCost(id, own);
                var label = TextApi.T("lodge_element_" + id + "_name") + (cost > 0 ? " +" + cost.ToString(CultureInfo.InvariantCulture) : "");
                var button = PanelKit.MakeButton(elements, label, _draft.element == id,
                    () => Pick(() => _draft.element = id));
                PanelKit.Sized(button, 0f, -1f, 1f);
                // The shape decides which elements are allowed: "any" allows every element, "none"
                // allows megin only, "need" allows all but megin, and any other value allows only
                // the element with that id.
                var allowed = picked != null && (picked.element == "any" ||
                    picked.element == "none" && id == "megin" ||
                    picked.element == "need" && id != "megin" || picked.element == id);
                PanelKit.Usable(button, allowed);
            }
        }

        private static Affinity AffinityOf(string family)
        {
            // Searches the Affinity values 1 to 6 for the one whose family id matches; any other
            // string gives None.
            for (var value = 1; value <= 6; value++)
                if (Budget.FamilyOf((Affinity)value) == family) return (Affinity)value;
            return Affinity.None;
        }

        // --- mods and oaths ---

        private static void FillMods()
        {
            // One row per mod the shape carries: name, minus, rank, plus, price and description;
            // unknown mod ids are skipped.
            PanelKit.Clear(_mods);
            var shape = Catalog.Shape(_draft.shape);
            if (shape == null) return;
            foreach (var modId in shape.mods)
            {
                var mod = Catalog.Mod(modId);
                if (mod == null) continue;
                var id = mod.id;
                var rank = PowerRules.Rank(_draft, id);
                var row = PanelKit.Row(_mods, 30f);
                var name = PanelKit.Label(row, TextApi.T("lodge_mod_" + id + "_name"), 15,
                    rank > 0 ? PanelKit.Gold : PanelKit.TextColor, TextAnchor.MiddleLeft, false);
                name.horizontalOverflow = HorizontalWrapMode.Overflow;
                PanelKit.Sized(name, 104f, -1f, 0f);
                var less = PanelKit.MakeButton(row, "-", false,
                    () => Pick(() => SetRank(id, PowerRules.Rank(_draft, id) - 1)));
                PanelKit.Sized(less, 28f, -1f, 0f);
                PanelKit.Usable(less, rank > 0);
                PanelKit.Sized(PanelKit.Label(row, rank.ToString(CultureInfo.InvariantCulture), 16,
                    PanelKit.TextColor, TextAnchor.MiddleCenter, false), 20f, -1f, 0f);
                var more = PanelKit.MakeButton(row, "+", false,
                    () => Pick(() => SetRank(id, PowerRules.Rank(_draft, id) + 1)));
                PanelKit.Sized(more, 28f, -1f, 0f);
                PanelKit.Usable(more, rank < mod.ranks);
                // A mod with more than one rank shows a per-rank price; a single-rank mod shows
                // "+cost".
                var price = mod.ranks > 1
                    ? TextApi.T("lodge_build_per_rank", mod.cost)
                    : "+" + mod.cost.ToString(CultureInfo.InvariantCulture);
                var priceLabel = PanelKit.Label(row, price, 14, PanelKit.Muted, TextAnchor.MiddleLeft, false);
                priceLabel.horizontalOverflow = HorizontalWrapMode.Overflow;
                PanelKit.Sized(priceLabel, 84f, -1f, 0f);
                var desc = PanelKit.Label(row, TextApi.T("lodge_mod_" + id + "_desc"), 14, PanelKit.Muted, TextAnchor.MiddleLeft, false);
                desc.verticalOverflow = VerticalWrapMode.Truncate;
                PanelKit.Sized(desc, 0f, -1f, 1f);
            }
        }

        private static void SetRank(string id, int rank)
        {
            var mod = Catalog.Mod(id);
            if (mod == null) return;
            // The rank is clamped to 0 through the mod's ranks, so 4 on a three-rank mod stores 3.
            // The old entry and any null entries are removed, and a rank of 0 leaves the mod off.
            rank = Mathf.Clamp(rank, 0, mod.ranks);
            _draft.mods.RemoveAll(part => part == null || part.id == id);
            if (rank > 0) _draft.mods.Add(new PartRank { id = id, rank = rank });
        }

        private static void FillOaths(Affinity own)
        {
            // The list is empty for an unknown shape. Each shown oath gets a toggle, its name and
            // description, a weapon button when sworn with an argument, and its refund.
            PanelKit.Clear(_oaths);
            var shape = Catalog.Shape(_draft.shape);
            if (shape == null) return;
            int limit = Budget.OathLimit(own);
            foreach (var oath in Catalog.Oaths)
            {
                if (!ShapeGate.Shown(oath)) continue;
                var id = oath.id;
                var sworn = _draft.oaths.Contains(id);
                var binds = Budget.Binds(oath, shape, _draft.trigger);
                var clash = false;
                foreach (var other in oath.excludes) clash |= _draft.oaths.Contains(other);
                var row = PanelKit.Row(_oaths, 52f);
                var toggle = PanelKit.MakeButton(row, sworn ? "x" : "", sworn, () => Pick(() =>
                {
                    if (!_draft.oaths.Remove(id)) _draft.oaths.Add(id);
                }));
                PanelKit.Sized(toggle, 30f, -1f, 0f);
                // A sworn oath can always be unsworn; an unsworn one needs to bind, to have no
                // clash and to find room under the affinity's limit.
                PanelKit.Usable(toggle, sworn || binds && !clash && _draft.oaths.Count < limit);
                var words = PanelKit.Column(row, 0f);
                PanelKit.Sized(words, 0f, -1f, 1f);
                var open = sworn || binds && !clash;
                var name = PanelKit.Label(words, TextApi.T("lodge_oath_" + id + "_name"), 15,
                    sworn ? PanelKit.Gold : open ? PanelKit.TextColor : PanelKit.Muted, TextAnchor.LowerLeft, false);
                name.horizontalOverflow = HorizontalWrapMode.Overflow;
                PanelKit.Sized(name, -1f, 20f, 1f);
                var desc = PanelKit.Label(words, TextApi.T("lodge_oath_" + id + "_desc"), 14, PanelKit.Muted, TextAnchor.UpperLeft, false);
                desc.verticalOverflow = VerticalWrapMode.Truncate;
                PanelKit.Sized(desc, -1f, 30f, 1f);
                if (sworn && oath.arg)
                {
                    var weapon = Catalog.Weapon(_draft.arg) ? TextApi.T("lodge_weapon_" + _draft.arg) : "";
                    PanelKit.Sized(PanelKit.MakeButton(row, TextApi.T("lodge_build_weapon", weapon), false,
                        () => Pick(NextWeapon)), 150f, -1f, 0f);
                }
                PanelKit.Sized(PanelKit.Label(row, oath.refund.ToString(CultureInfo.InvariantCulture), 16,
                    sworn ? PanelKit.Gold : PanelKit.Muted, TextAnchor.MiddleCenter, false), 26f, -1f, 0f);
            }
        }

        private static void NextWeapon()
        {
            // Steps to the weapon after the current one, wrapping: with three weapons the last
            // steps to the first. An argument not in the list gives the first weapon.
            var weapons = Catalog.Weapons;
            if (weapons.Count == 0) return;
            var next = 0;
            for (var i = 0; i < weapons.Count; i++)
                if (weapons[i] == _draft.arg) next = i + 1;
            _draft.arg = weapons[next % weapons.Count];
        }

        // --- the points and the description ---

        private static void PointRow(string label, string value, Color color, int size)
        {
            // A row of label and value in one colour and size, the value right-aligned in 70
            // units.
            var row = PanelKit.Row(_points, size + 10f);
            var left = PanelKit.Label(row, label, size, color, TextAnchor.MiddleLeft, false);
            left.horizontalOverflow = HorizontalWrapMode.Overflow;
            PanelKit.Sized(left, 0f, -1f, 1f);
            var right = PanelKit.Label(row, value, size, color, TextAnchor.MiddleRight, false);
            right.horizontalOverflow = HorizontalWrapMode.Overflow;
            PanelKit.Sized(right, 70f, -1f, 0f);
        }

        private static string Whole(int value) => value.ToString(CultureInfo.InvariantCulture);

        private static void FillPoints(Player player, Affinity own)
        {
            // The breakdown shows shape, element, trigger and mods, then the affinity factor with
            // the gross, then the oath refund, a rule, and the final cost against the allowance.
            PanelKit.Clear(_points);
            PanelKit.Header(_points, TextApi.T("lodge_build_points"));
            var shape = Catalog.Shape(_draft.shape);
            var trigger = Catalog.Trigger(_draft.trigger);
            // Without a shape the factor reads as 100 percent, shown as "x1".
            int percent = shape != null ? Budget.FamilyPercent(own, shape.family) : 100;
            int gross = Budget.Gross(_draft, own);
            int refund = Budget.Refund(_draft, own);
            int cost = Budget.Cost(_draft, own);
            int allowed = Points(player);
            PointRow(TextApi.T("lodge_build_shape"), Whole(shape != null ? shape.cost : 0), PanelKit.TextColor, 15);
            PointRow(TextApi.T("lodge_build_element"), Whole(Budget.ElementCost(_draft.element, own)), PanelKit.TextColor, 15);
            PointRow(TextApi.T("lodge_build_trigger"), Whole(trigger != null ? trigger.cost : 0), PanelKit.TextColor, 15);
            PointRow(TextApi.T("lodge_build_mods"), Whole(Budget.ModCost(_draft)), PanelKit.TextColor, 15);
            PointRow(TextApi.T("lodge_build_affinity") + " x" + (percent / 100f).ToString("0.##", CultureInfo.InvariantCulture),
                "= " + Whole(gross), PanelKit.Muted, 15);
            PointRow(TextApi.T("lodge_build_oaths_short"), refund > 0 ? "-" + Whole(refund) : "0", PanelKit.TextColor, 15);
            var ruleRect = PanelKit.NewRect("Rule", _points);
            var rule = ruleRect.gameObject.AddComponent<Image>();
            rule.sprite = PanelKit.Hairline;
            rule.raycastTarget = false;
            PanelKit.Sized(ruleRect, -1f, 2f, 1f);
            // Over the allowance, the total turns to the warning colour and a line gives the
            // excess; a cost of 34 against 30 reads "34 / 30" with an excess of 4.
            var over = cost > allowed;
            PointRow(TextApi.T("lodge_build_cost"), Whole(cost) + " / " + Whole(allowed), over ? PanelKit.Warn : PanelKit.Gold, 22);
            if (over)
                PanelKit.Sized(PanelKit.Label(_points, TextApi.T("lodge_build_over", cost - allowed), 15,
                    PanelKit.Warn, TextAnchor.UpperLeft, false), -1f, 20f, 1f);
            if (_cap != null)
                _cap.text = TextApi.T("lodge_build_refund_cap", Budget.RefundCap(_draft, own));
        }

        private static string Number(float value)
        {
            // Values within 0.05 of a whole number print with no decimals: 3.02 and 2.96 give "3",
            // while 2.5 gives "2.5" and 2.94 gives "2.9".
            return value.ToString(Mathf.Abs(value - Mathf.Round(value)) < 0.05f ? "0" : "0.#", CultureInfo.InvariantCulture);
        }

        private static void FillAbout(Player player, Affinity own)
        {
            var shape = Catalog.Shape(_draft.shape);
            if (shape == null) { _about.text = ""; return; }
            int level = LevelOf(player);
            var state = Lodge.State(player);
            // The mastery rank feeds PowerRules.Resolve, so the stats shown include mastery's
            // effect at this level.
            int mastery = Validation.MasteryRank(state, _draft, level);
            var built = PowerRules.Resolve(_draft, own, level, mastery, Leidir.Live(player), 0);

            var stats = new List<string> { TextApi.T("lodge_build_stats", Number(built.MeginCost), Number(built.Cooldown)) };
            if (WheelRules.Active)
                stats.Add(TextApi.T("lodge_build_wheel", Mathf.RoundToInt(built.Wheel * 100f)));
            if (built.Damage > 0f)
            {
                // A twinned power doubles its hits, so 3 with twin gives 6 and uses the per-hit
                // wording.
                int hits = built.Count * (built.Twin ? 2 : 1);
                stats.Add(hits > 1
                    ? TextApi.T("lodge_build_damage_each", Number(built.Damage), hits)
                    : TextApi.T("lodge_build_damage", Number(built.Damage)));
            }
            if (built.Range > 0f) stats.Add(TextApi.T("lodge_build_range", Number(built.Range)));
            if (built.Radius > 0f) stats.Add(TextApi.T("lodge_build_radius", Number(built.Radius)));
            if (built.Time > 0f) stats.Add(TextApi.T("lodge_build_time", Number(built.Time)));

            var bound = TextApi.T("lodge_build_unbound");
            if (_draft.oaths.Count > 0)
            {
                var names = new List<string>();
                foreach (var id in _draft.oaths)
                {
                    var name = TextApi.T("lodge_oath_" + id + "_name");
                    var oath = Catalog.Oath(id);
                    if (oath != null && oath.arg && Catalog.Weapon(_draft.arg))
                        name = name + " (" + TextApi.T("lodge_weapon_" + _draft.arg) + ")";
                    names.Add(name);
                }
                bound = TextApi.T("lodge_build_bound", string.Join(", ", names.ToArray()));
            }

            int percent = Budget.FamilyPercent(own, shape.family);
            bool masterwork = Validation.Bonus(state, _slot, level) > 0;
            int cap = Growth.MasteryCap(state.rank);
            int uses = Validation.MasteryUses(state, _draft);
            string line;
            // At the rank's mastery cap, or past the last step, the line reports the top rank, or
            // the shut text when mastery is 0; otherwise it shows the uses made against those
            // needed for the next rank.
            if (mastery >= cap || mastery >= Growth.MasterySteps.Count)
            {
                line = mastery > 0
                    ? TextApi.T("lodge_build_mastery_top", TextApi.T("lodge_mastery_rank_" + mastery.ToString()), mastery)
                    : TextApi.T("lodge_build_mastery_shut");
            }
            else
            {
                int need = MasteryRules.Need(mastery + 1, percent, masterwork);
                line = mastery > 0
                    ? TextApi.T("lodge_build_mastery", TextApi.T("lodge_mastery_rank_" + mastery.ToString()), mastery, uses, need)
                    : TextApi.T("lodge_build_mastery_none", uses, need);
            }
            // The bonuses print as whole percents of the factors: a cost factor of 0.9 reads as
            // 10.
            if (mastery > 0)
                line = line + "  " + TextApi.T("lodge_build_mastery_bonus",
                    Percent(1f - MasteryRules.CostFactor(mastery)),
                    Percent(1f - MasteryRules.CooldownFactor(mastery)),
                    Percent(MasteryRules.ReachFactor(mastery) - 1f));
            if (masterwork)
                line = line + "  " + TextApi.T("lodge_build_masterwork");
            // Only shapes with an oath requirement show whether the sworn oaths reach it, with the
            // weakened share when they fall short.
            if (shape.oath > 0)
            {
                int sum = Budget.OathSum(_draft);
                line = line + "  " + (Budget.FullOath(_draft)
                    ? TextApi.T("lodge_build_oath_full", sum, shape.oath)
                    : TextApi.T("lodge_build_oath_weak", sum, shape.oath, Percent(shape.weak)));
            }

            // Three lines: the description with the element note, the stats with the oath binding,
            // and the mastery line.
            _about.text = TextApi.T(Glossary.ShapeKey(shape.id, "desc")) + "  " +
                TextApi.T("lodge_element_" + _draft.element + "_name") + ": " +
                TextApi.T("lodge_element_" + _draft.element + "_desc") + "\n" +
                string.Join(".  ", stats.ToArray()) + ".  " + bound + "\n" + line;
        }

        private static string Percent(float share)
        {
            // For example, a share of 0.33 reads as "33".
            return Mathf.RoundToInt(share * 100f).ToString(CultureInfo.InvariantCulture);
        }

        // --- learned arts ---

        private static List<ArtInfo> LearnedArts()
        {
            var list = new List<ArtInfo>();
            var player = Player.m_localPlayer;
            // The list is empty without a player or with the art catalog off.
            if (player == null || !ArtRules.CatalogOn) return list;
            var state = Lodge.State(player);
            // The state is mended before its arts are read. Techniques, dead arts and spent arts
            // are left out.
            ArtRules.Mend(state);
            foreach (var id in state.arts)
            {
                var one = ArtBook.Art(id);
                if (one != null && !one.technique && ArtRules.Live(one) && !state.artSpent.Contains(id)) list.Add(one);
            }
            return list;
        }

        // Every learned art the smith can still use, three to a row, in a scroll at most two rows
        // tall; an art shape adds a row of oath tiers.
        private static void FillArts(Affinity own)
        {
            var learned = LearnedArts();
            if (learned.Count == 0) return;
            var state = Lodge.State(Player.m_localPlayer);
            var header = PanelKit.Header(_shapes, TextApi.T("lodge_build_arts"));
            var carded = PanelKit.MakeScroll(_shapes, out var shapeScroll);
            var layout = shapeScroll.gameObject.AddComponent<LayoutElement>();
            // Rows are rounded up, so 4 arts make 2 rows. The scroll prefers at most two rows,
            // min(rows, 2) × 48 + 12 = 108, and 7 arts still get 108 units and scroll.
            var rows = (learned.Count + 3 - 1) / 3;
            layout.minHeight = 56;
            layout.preferredHeight = Mathf.Min(rows, 2) * 48f + 12f;
            layout.flexibleHeight = 0;
            RectTransform line = null;
            for (var i = 0; i < learned.Count; i++)
            {
                // A new row starts every third art, sized by the labels of those three.
                if (i % 3 == 0)
                    line = PanelKit.Row(carded, ShapeGrid.Height(learned.Skip(i).Take(3).Select(one => ShapeGrid.Label(one.ShapeId))));
                var art = learned[i];
                var id = art.ShapeId;
                var button = PanelKit.MakeButton(line, ShapeGrid.Label(id),
                    _draft.shape == id, () => Pick(() => _draft.shape = id));
                PanelKit.Sized(button, 0f, -1f, 1f);
                Roomy(button);
                // Only an art the smith's affinity still buys reads lit.
                var bought = Budget.FamilyPercent(own, art.affinity) > 0 && !state.artBurned.Contains(art.id)
                    && (art.affinity != "odr" || own == Affinity.Odr);
                PanelKit.Usable(button, bought);
            }
            // Spacers pad the last row to three: one art left over gets two spacers, and a full
            // row gets none.
            for (var missing = learned.Count % 3; missing > 0 && missing < 3; missing++)
                PanelKit.Sized(PanelKit.NewRect("Gap", line), 0f, -1f, 1f);
            if (!ArtBook.IsArt(_draft.shape)) return;                       // the row only exists for an art
            PanelKit.Header(_shapes, TextApi.T("lodge_build_tier"));
            var tiers = PanelKit.Row(_shapes, 30);
            // One button per oath tier id; a tier that is off shows but cannot be picked.
            foreach (var one in OathTierIds)
            {
                var pick = one;
                var label = Glossary.ArtTier(pick);
                var button = PanelKit.MakeButton(tiers, label, (_draft.tier ?? "") == pick,
                    () => Pick(() => _draft.tier = pick));
                PanelKit.Sized(button, 0f, -1f, 1f);
                PanelKit.Usable(button, ArtRules.TierOn(pick));
            }
            // Moving the arts header and scroll after the tier row puts the tier choice above the
            // arts, while the element header FillShapes adds next still comes after them.
            header.transform.SetAsLastSibling();
            shapeScroll.transform.SetAsLastSibling();
        }

        // The button's label only loses a sliver at the edges and may shrink to fit.
        private static void Roomy(Button button)
        {
            var text = button.GetComponentInChildren<Text>();
            if (text == null) return;
            text.resizeTextMinSize = 11;
            PanelKit.Stretch(text.rectTransform, 4, 0, 4, 0);
        }

        // Empty is the plain tier; a shape that is no art, or a tier that is off, falls back to it.
        private static void SettleTier()
        {
            if (_draft == null) return;
            // A null tier becomes empty before the check.
            _draft.tier = _draft.tier ?? "";
            if (!ArtBook.IsArt(_draft.shape) || !ArtRules.TierOn(_draft.tier)) _draft.tier = "";
        }

        /// <summary>What an answer refused, as the panel words it.</summary>
        internal static string Reason(string code)
        {
            // An empty or null code reads as "off".
            return TextApi.T("lodge_reason_" + (string.IsNullOrEmpty(code) ? "off" : code));
        }

        private static int Fee(Player player, Affinity own, PowerDef held)
        {
            // One bit per slot, so slot 2 tests bit 4. An unpaid slot costs nothing, and neither
            // does an approved held power with the same hash.
            var paid = (Lodge.State(player).paidSlots & (1 << _slot)) != 0;
            if (!paid || held != null && LodgeNet.Approved(_slot) && Validation.Hash(held) == Validation.Hash(_draft))
                return 0;
            // Otherwise the fee is the draft's cost times the coins per point.
            return Budget.Cost(_draft, own) * Budget.CoinPerPoint;
        }

        private static void FillButtons(Player player, Affinity own)
        {
            PanelKit.Clear(_buttons);
            var held = LodgeNet.Find(Lodge.Powers(player), _slot);
            var level = LevelOf(player);
            // An empty problem code means the draft may be sworn, and a coin shortage counts only
            // when nothing else is wrong.
            var bad = Budget.Problem(_draft, own, level, OpenSlots(player),
                Validation.Bonus(Lodge.State(player), _slot, level), Lodge.State(player).rank);
            var fee = Fee(player, own, held);
            var coins = LodgeNet.Coins(player);
            // "Saved" means the slot's power is approved, hashes the same as the draft and bears
            // the same name, so Swear has nothing to send.
            var saved = held != null &&
                LodgeNet.Approved(_slot) && Validation.Hash(held) == Validation.Hash(_draft)
                && (held.name ?? "") == (_draft.name ?? "");
            if (bad.Length == 0 && coins < fee) bad = "coin";

            var swear = PanelKit.MakeButton(_buttons, fee > 0 ? TextApi.T("lodge_build_swear_fee", fee) : TextApi.T("lodge_build_swear_free"), true, Swear);
            PanelKit.Sized(swear, 280f, -1f, 0f);
            PanelKit.Usable(swear, !_waiting && !saved && bad.Length == 0);
            var unswear = PanelKit.MakeButton(_buttons, TextApi.T("lodge_build_unswear"), false, Unswear);
            PanelKit.Sized(unswear, 200f, -1f, 0f);
            PanelKit.Usable(unswear, !_waiting && held != null);

            var ledger = PanelKit.Label(_buttons, TextApi.T("lodge_build_coins", coins), 15, PanelKit.Muted, TextAnchor.MiddleCenter, false);
            PanelKit.Sized(ledger, 0f, -1f, 1f);

            var back = PanelKit.MakeButton(_buttons, TextApi.T("lodge_build_back"), false, Close);
            PanelKit.Sized(back, 130f, -1f, 0f);

            // With a gamepad, focus lands on Swear when it can be used, otherwise on Back.
            if (ZInput.IsGamepadActive() && EventSystem.current != null &&
                EventSystem.current.currentSelectedGameObject == null)
                EventSystem.current.SetSelectedGameObject(
                    swear.interactable ? swear.gameObject : back.gameObject);

            // The status goes in order: waiting, then the message, then the problem, then an empty
            // slot, then unsaved changes, and last the sworn state with the caster note.
            string status;
            var tint = PanelKit.Muted;
            if (_waiting) status = TextApi.T("lodge_build_waiting");
            else if (_message.Length > 0) { status = _message; tint = _messageBad ? PanelKit.Warn : PanelKit.Gold; }
            else if (bad.Length > 0) { status = Reason(bad); tint = PanelKit.Warn; }
            else if (held == null) { status = TextApi.T("lodge_build_status_empty") + "  " + TextApi.T("lodge_build_first_free"); }
            else if (!saved)
            {
                status = TextApi.T("lodge_build_status_draft") + "  " + TextApi.T("lodge_build_first_free");
                // Unsaved changes to a power with mastery uses warn that those uses would be lost.
                if (Validation.MasteryUses(Lodge.State(player), held) > 0 && Validation.Hash(held) != Validation.Hash(_draft))
                { status += "  " + TextApi.T("lodge_build_mastery_lost"); tint = PanelKit.Warn; }
            }
            else { status = TextApi.T("lodge_build_status_sworn") + CasterNote(); tint = PanelKit.Gold; }
            // A server refusal for the held power replaces the status only when nothing is awaited
            // and no message stands.
            if (!_waiting && _message.Length == 0 && held != null && !LodgeNet.Approved(_slot) &&
                LodgeNet.Refusal(_slot).Length > 0)
            { status = TextApi.T("lodge_build_status_refused", Reason(LodgeNet.Refusal(_slot))); tint = PanelKit.Warn; }
            _note.text = status;
            _note.color = tint;
        }

        // Swear: the draft as it stands, with the cost recomputed for this click.
        private static void Swear()
        {
            var player = Player.m_localPlayer;
            if (player == null || _waiting || _draft == null) return;
            // A copy is sent, so the draft stays as it is; its cost is worked out for this click
            // so the server receives the figure the panel shows.
            var def = Copy(_draft);
            def.slot = _slot;
            def.name = Budget.Clean(def.name);
            def.cost = Budget.Cost(def, Lodge.AffinityOf(player));
            Send(def);
        }

        private static void Unswear()
        {
            if (Player.m_localPlayer == null || _waiting) return;
            // An empty shape for the slot asks the server to clear it.
            Send(new PowerDef { slot = _slot, shape = "" });
        }

        private static void Send(PowerDef def)
        {
            _waiting = true;
            // Unscaled time keeps the timeout running while the game's time scale is changed.
            _waitingSince = Time.unscaledTime;
            _message = "";
            _messageBad = false;
            LodgeNet.SendSubmit(def);
            Paint();
        }

        // --- the answer ---

        private static void OnVerdict(int slot, bool ok, string reason)
        {
            var player = Player.m_localPlayer;
            // Verdicts for another slot, or with no page open, are ignored.
            if (_panel == null || player == null || slot != _slot) return;
            _waiting = false;
            if (ok)
            {
                // An approval reloads the draft from the server's copy, and the message says
                // whether the slot now holds a power.
                _message = TextApi.T(LodgeNet.Find(Lodge.Powers(player), _slot) == null ? "lodge_build_unsworn" : "lodge_build_sworn");
                _messageBad = false;
                Load(player);
            }
            else
            {
                // A refusal keeps the draft so the smith can change it, and shows the reason.
                _message = TextApi.T("lodge_build_refused", Reason(reason));
                _messageBad = true;
            }
            Refresh();
        }

        private static void Frame()
        {
            if (_panel == null) return;
            var player = Player.m_localPlayer;
            // The page closes when the player is gone or dead, the lodge is turned off, or there
            // is no network instance.
            if (player == null || player.IsDead() || !Lodge.On || ZNet.instance == null)
            { Close(); return; }
            // A verdict that has not arrived within AnswerWait seconds releases the page and says
            // so.
            if (_waiting && Time.unscaledTime - _waitingSince > AnswerWait)
            {
                _waiting = false;
                _message = TextApi.T("lodge_build_no_answer");
                _messageBad = true;
                Paint();
            }
            // Escape closes — but the gamepad's B does not while the name field is being typed in.
            var typing = _name != null && _name.isFocused;
            if (Input.GetKeyDown(KeyCode.Escape) || (!typing && ZInput.GetButtonDown("JoyButtonB"))) Close();
        }

        /// <summary>
        /// Attached to the panel root, it ties the static panel to Unity's lifecycle: Update runs
        /// Frame, and OnDestroy runs Gone for this page.
        /// </summary>
        private sealed class Driver : MonoBehaviour
        {
            private void Update()
            {
                Frame();
            }

            private void OnDestroy()
            {
                Gone(gameObject);
            }
        }
    }
}
