/*
 * Shows a modal builder where the local player edits a power for one slot and submits it to the
 * lodge over the network. Open checks that the player may build, builds the interface once, loads
 * the slot's stored power as a defensive copy into a static draft and redraws. Every click goes
 * through Pick, which changes the draft, runs Settle to drop whatever the chosen shape disallows,
 * and redraws. Swear and Unswear send a definition and set a waiting flag that blocks further
 * edits until OnVerdict answers for the same slot or Frame gives up. All state is static and
 * shared, so Close and Gone clear every interface reference together, and a Driver component ties
 * Frame and teardown to the panel object's lifetime.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Jotunn.Managers;
using MidgardPlus.Api;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MidgardPlus.Lodge
{
    /// The builder panel where a player designs a power for one of the slots and
    /// submits it to the lodge, which accepts or refuses it.
    public static class BuilderPanel
    {
        private const string Title = "HEITSTRENGING";
        private const float Width = 1466f;
        private const float Height = 808f;
        /// <summary>
        /// Seconds of unscaled time Frame waits for a verdict after Send before clearing the
        /// waiting flag and showing a no-answer message.
        /// </summary>
        private const float AnswerWait = 8f;
        /// <summary>
        /// Order of the family rows in the shape card; a shape whose family is not listed here
        /// never gets a button in FillShapes.
        /// </summary>
        private static readonly string[] FamilyOrder = { "styrkr", "hamr", "skot", "smid", "stjorn", "odr", "all" };
        /// <summary>
        /// Indexed by slot number, this gives the figure shown in the locked-slot message from
        /// Switch, so slot 2 shows 45.
        /// </summary>
        private static readonly int[] SlotLevels = { 1, 20, 45, 70 };

        /// <summary>
        /// The root object of the built panel, or null while closed; IsOpen and most methods test
        /// it before doing anything.
        /// </summary>
        private static GameObject _panel;

        /// True while the builder is on screen.
        public static bool IsOpen => _panel != null;

        /// <summary>
        /// Containers and labels created by Build and refilled by the Fill methods; Forget nulls
        /// them all whenever the panel goes away.
        /// </summary>
        private static RectTransform _tabs;
        private static RectTransform _triggers;
        private static RectTransform _shapes;
        private static RectTransform _points;
        private static RectTransform _mods;
        private static RectTransform _oaths;
        private static RectTransform _buttons;
        private static Text _head;
        private static Text _about;
        private static Text _note;
        private static Text _cap;
        private static InputField _name;
        private static ScrollRect _modScroll;
        private static ScrollRect _oathScroll;

        /// The slot being edited.
        private static int _slot;

        /// <summary>
        /// The working copy being edited; it stays apart from what Lodge.Powers holds until a
        /// verdict reloads it.
        /// </summary>
        private static PowerDef _draft;
        /// <summary>
        /// Status text that outranks the computed problem in FillButtons; Pick and Switch clear it
        /// so it only lasts until the next edit.
        /// </summary>
        private static string _message = "";
        /// <summary>
        /// Set by Send and cleared by OnVerdict, the Frame timeout or Forget; while set, Pick,
        /// Switch, Swear and Unswear ignore clicks.
        /// </summary>
        private static bool _waiting;
        /// <summary>
        /// Time.unscaledTime at Send, so the timeout still counts if the game's time scale is
        /// changed.
        /// </summary>
        private static float _waitingSince;
        /// <summary>
        /// Chooses warning colour over gold for _message.
        /// </summary>
        private static bool _messageBad;
        /// <summary>
        /// Mirrors whether GUIManager.BlockInput(true) is in force, so Hold only calls it on a
        /// change.
        /// </summary>
        private static bool _holding;
        /// <summary>
        /// Guards Listen so OnVerdict is added to LodgeNet.Verdict a single time.
        /// </summary>
        private static bool _listening;

        /// <summary>
        /// Reflection handles for optional caster methods, resolved once by CasterNote and nulled
        /// after any call throws.
        /// </summary>
        private static MethodInfo _cooldownLeft;
        private static MethodInfo _blocked;
        /// <summary>
        /// Set on the first CasterNote call so the type lookup is not repeated, whether or not it
        /// found anything.
        /// </summary>
        private static bool _casterSought;

        /// Open the builder on a slot. The server still rules.
        public static void Open(int slot)
        {
            var player = Player.m_localPlayer;
            // Without a player, with the lodge off, or with no front GUI canvas (as on a headless
            // server) there is nothing to build on.
            if (player == null || !Lodge.On || GUIManager.CustomGUIFront == null || GUIManager.IsHeadless())
            {
                return;
            }

            // A player below Apprentice, with no affinity or with Megin under 1 gets a centred
            // message instead of the panel.
            if (Lodge.RankOf(player) < Rank.Apprentice || Lodge.AffinityOf(player) == Affinity.None || Lodge.MeginLevel(player) < 1)
            {
                player.Message(
                    MessageHud.MessageType.Center,
                    "lodge_build_need_megin".T(),
                    0,
                    null,
                    false);
                return;
            }

            if (!LodgeNet.Ready)
            {
                // Ask again, a mod installed mid-session should not need a relog.
                LodgeNet.SendHello();
                player.Message(
                    MessageHud.MessageType.Center,
                    "lodge_build_not_ready".T(),
                    0,
                    null,
                    false);
                return;
            }

            // Subscribing happens before any submit can be sent, so a verdict cannot arrive before
            // the handler exists.
            Listen();

            // OpenSlots must be computed before _slot is set, and _slot before Load, because Load
            // and Points read the slot.
            int open = OpenSlots(player);

            // A slot the player cannot reach yet falls back into the open range.
            _slot = Mathf.Clamp(slot, 0, Mathf.Max(0, open - 1));

            // Reopening while already open keeps the existing objects and only reloads the draft
            // and redraws.
            if (_panel == null)
            {
                Build();
            }

            // A fresh open starts with no status message and no pending submit, even if a previous
            // session left one.
            _message = "";
            _messageBad = false;
            _waiting = false;

            // Load sets the draft and Refresh redraws it; Refresh returns early without a panel or
            // draft, so this order matters.
            Load(player);
            Refresh();
        }

        /// Closing keeps nothing.
        public static void Close()
        {
            if (_panel != null)
            {
                // _panel is cleared before Destroy, so when the Driver's OnDestroy later calls
                // Gone it no longer matches this object; if Open has built a new panel in the
                // meantime, Gone leaves that one alone.
                var old = _panel;
                _panel = null;
                UnityEngine.Object.Destroy(old);
            }

            // Forget also closes the preview and drops the waiting flag, and Hold(false) releases
            // game input taken by Build.
            Forget();
            Hold(false);
        }

        /// The verdict is subscribed once and never turned off.
        internal static void Listen()
        {
            // The handler is never removed; OnVerdict itself ignores answers while the panel is
            // closed.
            if (_listening)
            {
                return;
            }

            _listening = true;
            LodgeNet.Verdict += OnVerdict;
        }

        /// <summary>
        /// Called from Driver.OnDestroy. It tears down only when the destroyed object is the
        /// current panel or nothing is current, covering destruction by something other than Close;
        /// a second Forget after Close only nulls fields again, and Hold(false) does nothing twice.
        /// </summary>
        private static void Gone(GameObject panel)
        {
            if (_panel == panel || _panel == null)
            {
                _panel = null;
                Forget();
                Hold(false);
            }
        }

        private static void Forget()
        {
            PowerPreview.Close();
            _tabs = null;
            _triggers = null;
            _shapes = null;
            _points = null;
            _mods = null;
            _oaths = null;
            _buttons = null;
            _head = null;
            _about = null;
            _note = null;
            _cap = null;
            _name = null;
            _modScroll = null;
            _oathScroll = null;
            _waiting = false;
        }

        private static void Hold(bool want)
        {
            // Repeated requests for the same state do nothing, so BlockInput is never applied
            // twice or released without having been taken.
            if (want == _holding)
            {
                return;
            }

            _holding = want;
            GUIManager.BlockInput(want);
        }

        private static int LevelOf(Player player)
        {
            // Every level read in this panel goes through this one helper, so the budget, slots
            // and stats all agree on the level.
            return LodgeNet.Level(player);
        }

        /// The slots this player's Megin reaches, against the server's count.
        private static int OpenSlots(Player player)
        {
            // Without the setting object, four slots are assumed as the server's maximum; the
            // player's state and level then decide how many of those are open.
            int max = LodgeSettings.PowerSlots != null ? LodgeSettings.PowerSlots.Value : 4;

            return Validation.SlotsOpen(Lodge.State(player), LevelOf(player), max);
        }

        /// This player's budget, plus the slot's own bonus.
        private static int Points(Player player)
        {
            // The budget is computed from scratch on each call, so a level change shows up on the
            // next Paint.
            int level = LevelOf(player);

            return Budget.Allowed(level) + Validation.Bonus(Lodge.State(player), _slot, level);
        }

        private static PowerDef Copy(PowerDef def)
        {
            // A defensive copy through the wire, so editing the draft cannot
            // change what is stored here until the lodge says yes.
            var copy = Wire.FromJson<PowerDef>(Wire.ToJson(def));
            // Lists and strings that came back null are replaced with empty ones, so Settle, the
            // Fill methods and the name field can use them without null checks.
            copy.mods = copy.mods ?? new List<PartRank>();
            copy.oaths = copy.oaths ?? new List<string>();
            copy.name = copy.name ?? "";
            copy.arg = copy.arg ?? "";

            return copy;
        }

        private static void Load(Player player)
        {
            // What is sworn here, as the lodge last had it.
            PowerDef held = LodgeNet.Find(Lodge.Powers(player), _slot);

            // A stored power whose shape the catalog no longer knows is treated as empty, and the
            // slot starts fresh.
            if (held != null && Catalog.Shape(held.shape) != null)
            {
                _draft = Copy(held);
                // The copy is pinned to the slot being edited, whatever slot the stored definition
                // recorded.
                _draft.slot = _slot;
            }
            else
            {
                // The fresh draft gets a default shape for the player's affinity, or an empty
                // shape if none is usable.
                _draft = Fresh(Lodge.AffinityOf(player));
            }

            // Settling right after loading means even a stored power is shown trimmed to what its
            // shape currently allows.
            Settle(player);

            if (_name != null)
            {
                // Setting the field without notification keeps its change listener from firing,
                // which would otherwise clean the name and Paint in the middle of a load.
                _name.SetTextWithoutNotify(_draft.name);
            }
        }

        /// A fresh slot opens on a shape the player's affinity can use, preferring
        /// its own family.
        private static PowerDef Fresh(Affinity own)
        {
            var def = new PowerDef { slot = _slot };
            ShapeInfo first = null;

            // Considers only shapes flagged v1 whose family gives this affinity a share above
            // zero.
            foreach (var shape in Catalog.Shapes)
            {
                if (shape.v1 && Budget.FamilyPercent(own, shape.family) > 0)
                {
                    // The first qualifying shape is kept unless a later one belongs to the
                    // affinity's own family and the kept one does not; so the earliest own-family
                    // shape wins, else the earliest usable shape. Once an own-family shape is held
                    // it is never replaced.
                    if (first == null || (shape.family == Budget.FamilyOf(own) && first.family != Budget.FamilyOf(own)))
                    {
                        first = shape;
                    }
                }
            }

            // With no qualifying shape the draft has an empty shape id; Settle, FillMods,
            // FillOaths and FillAbout then return early and show nothing for it.
            def.shape = first == null ? "" : first.id;

            return def;
        }

        /// Drop whatever the chosen shape does not allow, so what is shown is what
        /// will be cast.
        private static void Settle(Player player)
        {
            var shape = Catalog.Shape(_draft.shape);
            // A draft with an unknown shape is left as it is; nothing below can be checked without
            // the shape.
            if (shape == null)
            {
                return;
            }

            if (Catalog.Trigger(_draft.trigger) == null)
            {
                // An unknown trigger id falls back to "key".
                _draft.trigger = "key";
            }

            // Unknown elements and shapes that take no element both reset to "megin"; the next
            // check depends on this having run first.
            if (Catalog.Element(_draft.element) == null || shape.element == "none")
            {
                _draft.element = "megin";
            }

            // A shape that needs an element cannot stay on "megin", so it is moved to "fire"; this
            // matches the element buttons FillShapes enables.
            if (shape.element == "need" && _draft.element == "megin")
            {
                _draft.element = "fire";
            }

            // Drops null entries, unknown mods, mods the shape does not list and ranks below 1,
            // before the clamp below looks each mod up again.
            _draft.mods.RemoveAll(part => part == null
                || Catalog.Mod(part.id) == null
                || !shape.mods.Contains(part.id)
                || part.rank < 1);
            foreach (var part in _draft.mods)
            {
                // A rank above the mod's maximum is cut down, so a stored rank of 5 on a
                // three-rank mod becomes 3.
                part.rank = Mathf.Clamp(part.rank, 1, Catalog.Mod(part.id).ranks);
            }

            var seen = new HashSet<string>();
            // Keeps oaths that bind to this shape and trigger, and drops later repeats of an id
            // already kept: seen.Add fails on a second copy.
            _draft.oaths.RemoveAll(id => !Budget.Binds(Catalog.Oath(id), shape, _draft.trigger) || !seen.Add(id));

            int limit = Budget.OathLimit(Lodge.AffinityOf(player));
            // Over the affinity's oath limit, the oaths at the end of the list go first, so the
            // earliest chosen are kept.
            while (_draft.oaths.Count > limit)
            {
                _draft.oaths.RemoveAt(_draft.oaths.Count - 1);
            }

            // The weapon argument is needed only if at least one remaining oath asks for one.
            bool wantsWeapon = false;
            foreach (var id in _draft.oaths)
            {
                wantsWeapon |= Catalog.Oath(id).arg;
            }

            if (!wantsWeapon)
            {
                // No oath needs a weapon, so the argument is cleared and is not sent or shown.
                _draft.arg = "";
            }
            else if (!Catalog.Weapon(_draft.arg))
            {
                // An unknown or empty weapon defaults to the first in the catalog, or stays empty
                // if there are no weapons.
                _draft.arg = Catalog.Weapons.Count > 0 ? Catalog.Weapons[0] : "";
            }
        }

        // ----------------------------------------------------------- build

        private static void Build()
        {
            // The panel hangs off the front GUI canvas that Open checked is present.
            var parent = (RectTransform)GUIManager.CustomGUIFront.transform;

            var panelRect = PanelKit.NewRect("MidgardPlusLodgeBuilder", parent);
            _panel = panelRect.gameObject;
            // Anchored at the centre with a fixed design size; PanelFit then fits it to the
            // parent.
            PanelKit.Anchor(panelRect, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(Width, Height));
            PanelFit.Apply(panelRect, parent, Width, Height);

            // The panel body, with a glow and a border ring on top of it.
            PanelKit.Fill(_panel, PanelKit.Round, PanelKit.Deep);

            var glow = PanelKit.NewRect("Glow", panelRect);
            PanelKit.Stretch(glow, 0, 0, 0, 0);
            var glowImage = glow.gameObject.AddComponent<Image>();
            glowImage.sprite = PanelKit.Glow;
            glowImage.color = PanelKit.Top;
            // The glow and border sit over the body but do not catch clicks, so the controls under
            // them stay usable.
            glowImage.raycastTarget = false;

            var ring = PanelKit.NewRect("Border", panelRect);
            PanelKit.Stretch(ring, 0, 0, 0, 0);
            PanelKit.Fill(ring.gameObject, PanelKit.RingSprite, PanelKit.Edge).raycastTarget = false;

            // Escape and the pad's back button close the panel.
            _panel.AddComponent<Driver>();

            // Game input is blocked while the panel is open.
            Hold(true);

            // The title, accented in gold.
            var title = PanelKit.Label(panelRect, Title, 32, PanelKit.Gold, TextAnchor.MiddleLeft, true);
            title.horizontalOverflow = HorizontalWrapMode.Overflow;
            PanelKit.Anchor(title.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), new Vector2(22, -10), new Vector2(270, 40));

            // The subtitle on the left, muted, the player's level on the right.
            var sub = PanelKit.Label(panelRect, "lodge_build_subtitle".T(), 15, PanelKit.Muted, TextAnchor.MiddleLeft, false);
            sub.horizontalOverflow = HorizontalWrapMode.Overflow;
            PanelKit.Anchor(sub.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), new Vector2(298, -14), new Vector2(200, 36));

            _head = PanelKit.Label(panelRect, "", 18, PanelKit.TextColor, TextAnchor.MiddleRight, false);
            _head.horizontalOverflow = HorizontalWrapMode.Overflow;
            // Right-aligned label filled by Refresh with level, affinity and tier.
            PanelKit.Anchor(_head.rectTransform, new Vector2(1, 1), new Vector2(1, 1), new Vector2(1, 1), new Vector2(-360, -12), new Vector2(230, 36));

            _tabs = PanelKit.NewRect("Tabs", panelRect);
            PanelKit.Anchor(_tabs, new Vector2(1, 1), new Vector2(1, 1), new Vector2(1, 1), new Vector2(-18, -12), new Vector2(330, 36));
            // Slot tabs share the row evenly because the layout forces width expansion.
            var tabsLayout = _tabs.gameObject.AddComponent<HorizontalLayoutGroup>();
            tabsLayout.spacing = 6f;
            tabsLayout.childControlWidth = true;
            tabsLayout.childControlHeight = true;
            tabsLayout.childForceExpandWidth = true;
            tabsLayout.childForceExpandHeight = true;

            // The hairline under the caption.
            var rule = PanelKit.NewRect("Hairline", panelRect);
            PanelKit.Anchor(rule, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0.5f, 1), new Vector2(0, -58), new Vector2(-20, 2));
            var ruleImage = rule.gameObject.AddComponent<Image>();
            ruleImage.sprite = PanelKit.Hairline;
            ruleImage.raycastTarget = false;

            // Left: the vow's name and trigger, then its shape.
            var name = PanelKit.Column(Card(panelRect, 18, 70, 250, 344), 4f);
            PanelKit.Stretch(name, 10, 8, 10, 8);
            PanelKit.Header(name, "lodge_build_name".T());
            _name = PanelKit.MakeInput(name, "lodge_build_name_hint".T(), "", 24);
            PanelKit.Sized(_name, -1, 32, 1);
            // Each keystroke stores the cleaned name and calls Paint rather than Refresh, so the
            // text field and the lists are not rebuilt while the player types.
            _name.onValueChanged.AddListener(value =>
            {
                if (_draft != null)
                {
                    _draft.name = Budget.Clean(value);
                    Paint();
                }
            });

            PanelKit.Header(name, "lodge_build_trigger".T());
            _triggers = PanelKit.Column(name, 3f);

            _shapes = PanelKit.Column(Card(panelRect, 278, 70, 520, 344), 3f);
            PanelKit.Stretch(_shapes, 10, 8, 10, 8);

            _points = PanelKit.Column(Card(panelRect, 808, 70, 234, 344), 2f);
            PanelKit.Stretch(_points, 12, 8, 12, 8);

            // The mod and oath cards each hold a header and a scroll view; the scroll is inset 34
            // at the top to leave room for the header.
            var mods = Card(panelRect, 18, 424, 510, 200);
            var modHead = PanelKit.Header(mods, "lodge_build_mods".T());
            PanelKit.Anchor(modHead.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0.5f, 1), new Vector2(0, -4), new Vector2(-24, 28));
            _mods = PanelKit.MakeScroll(mods, out _modScroll);
            PanelKit.Stretch((RectTransform)_modScroll.transform, 6, 34, 6, 6);

            var oaths = Card(panelRect, 538, 424, 504, 200);
            var oathHead = PanelKit.Header(oaths, "lodge_build_oaths".T());
            PanelKit.Anchor(oathHead.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0.5f, 1), new Vector2(0, -4), new Vector2(-24, 28));
            // The refund cap text sits in the oath card's header row and is written by FillPoints.
            _cap = PanelKit.Label(oaths, "", 14, PanelKit.Muted, TextAnchor.LowerRight, false);
            PanelKit.Anchor(_cap.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0.5f, 1), new Vector2(0, -4), new Vector2(-28, 26));
            _oaths = PanelKit.MakeScroll(oaths, out _oathScroll);
            PanelKit.Stretch((RectTransform)_oathScroll.transform, 6, 34, 6, 6);

            // The caption card along the panel's floor: description, stats and mastery,
            // with the status note at its foot.
            var about = Card(panelRect, 18, 634, 1024, 116);
            _about = PanelKit.Label(about, "", 16, PanelKit.TextColor, TextAnchor.UpperLeft, false);
            _about.verticalOverflow = VerticalWrapMode.Truncate;

            // Shrinks a little when the caption runs long.
            _about.resizeTextForBestFit = true;
            _about.resizeTextMinSize = 14;
            _about.resizeTextMaxSize = 16;
            PanelKit.Stretch(_about.rectTransform, 12, 6, 12, 22);

            _note = PanelKit.Label(about, "", 15, PanelKit.Muted, TextAnchor.LowerLeft, false);
            _note.horizontalOverflow = HorizontalWrapMode.Overflow;
            // The status note is stretched into the card's foot, below the caption's area.
            PanelKit.Stretch(_note.rectTransform, 12, 92, 12, 4);

            _buttons = PanelKit.NewRect("Buttons", panelRect);
            // The button row lines up with the cards, starting at x 18 and spanning the same 1024
            // width as the caption card.
            PanelKit.Anchor(_buttons, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), new Vector2(18, -758), new Vector2(1024, 38));
            var buttonsLayout = _buttons.gameObject.AddComponent<HorizontalLayoutGroup>();
            buttonsLayout.spacing = 10f;
            buttonsLayout.childControlWidth = true;
            buttonsLayout.childControlHeight = true;
            buttonsLayout.childForceExpandWidth = false;
            buttonsLayout.childForceExpandHeight = true;
            buttonsLayout.childAlignment = TextAnchor.MiddleLeft;

            // The preview goes to the right of the points card, at 1052 = 808 + 234 + 10.
            PowerPreview.Build(panelRect, 1052, 70);
        }

        /// A card in the panel's own colour with rounded edges.
        private static RectTransform Card(Transform parent, float x, float y, float width, float height)
        {
            // Box positions the card and Fill paints it with the rounded sprite in the panel
            // colour.
            var rect = PanelKit.Box(parent, x, y, width, height);
            PanelKit.Fill(rect.gameObject, PanelKit.Round, PanelKit.PanelColor);
            return rect;
        }

        // --------------------------------------------------------- content

        private static void Refresh()
        {
            var player = Player.m_localPlayer;
            // Refresh may run from verdicts or clicks after the panel or player has gone, so it
            // bails out instead of touching null labels.
            if (_panel == null || player == null || _draft == null)
            {
                return;
            }

            var own = Lodge.AffinityOf(player);
            int level = LevelOf(player);
            int open = OpenSlots(player);

            // Built with the invariant culture so the level always prints with plain digits.
            _head.text = "Megin " + level.ToString(CultureInfo.InvariantCulture)
                + "   " + Progression.AffinityName(own)
                + "   " + Tiers.Key(Tiers.Of(level)).T();

            // Rebuilds every list from the draft; Paint at the end redraws the parts that depend
            // on the budget.
            FillTabs(open);
            FillTriggers();
            FillShapes(own);
            FillMods();
            FillOaths(own);
            Paint();
        }

        /// The parts of the panel that change as the player clicks, cheap enough
        /// to redo on every click.
        private static void Paint()
        {
            var player = Player.m_localPlayer;
            if (_panel == null || player == null || _draft == null)
            {
                return;
            }

            var own = Lodge.AffinityOf(player);
            // Points, caption and buttons all depend on the draft's cost and contents, so each is
            // rebuilt on every Paint.
            FillPoints(player, own);
            FillAbout(player, own);
            FillButtons(player, own);

            // The preview beside the builder follows the draft.
            PowerPreview.Show(_draft, player, own, _slot);
        }

        /// Applies a change to the draft, settles it and redraws the panel.
        private static void Pick(Action change)
        {
            var player = Player.m_localPlayer;
            // Edits are ignored while a submit is pending, so the draft cannot change between Send
            // and its verdict.
            if (player == null || _waiting || _draft == null)
            {
                return;
            }

            change();
            // Settling after every change keeps the draft valid, for example dropping mods the new
            // shape does not list.
            Settle(player);
            // Any earlier verdict or locked-slot message no longer applies once the draft changes.
            _message = "";
            _messageBad = false;
            Refresh();
        }

        private static void FillTabs(int open)
        {
            PanelKit.Clear(_tabs);
            // Always four tabs; tabs past the open count stay clickable but are muted, and Switch
            // explains why they are locked.
            for (int i = 0; i < 4; i++)
            {
                // Each lambda needs its own copy of the index; capturing i would leave every tab
                // pointing at 4.
                int slot = i;
                var tab = PanelKit.MakeButton(_tabs, "lodge_build_slot".T(i + 1), i == _slot, () => Switch(slot));
                if (i >= open)
                {
                    tab.GetComponent<PanelKit.Look>().Label.color = PanelKit.Muted;
                }
            }
        }

        private static void Switch(int slot)
        {
            var player = Player.m_localPlayer;
            if (player == null || _waiting)
            {
                return;
            }

            // A locked tab only shows a warning, and Paint is enough because nothing else changed.
            if (slot >= OpenSlots(player))
            {
                // The index is clamped so a slot past the table still shows the last level.
                int at = SlotLevels[Mathf.Clamp(slot, 0, SlotLevels.Length - 1)];
                _message = "lodge_build_slot_locked".T(slot + 1, at);
                _messageBad = true;
                Paint();
                return;
            }

            // Switching drops the current draft without asking; Load replaces it with the new
            // slot's stored power or a fresh one.
            _slot = slot;
            _message = "";
            _messageBad = false;
            Load(player);
            Refresh();
        }

        private static void FillTriggers()
        {
            PanelKit.Clear(_triggers);
            foreach (var trigger in Catalog.Triggers)
            {
                string id = trigger.id;
                // The trigger's cost is appended only when above zero, for example "   +3".
                string text = ("lodge_trigger_" + id + "_name").T() + (trigger.cost > 0 ? "   +" + trigger.cost.ToString(CultureInfo.InvariantCulture) : "");
                var chip = PanelKit.MakeButton(_triggers, text, _draft.trigger == id, () => Pick(() =>
                {
                    _draft.trigger = id;
                }));
                // Each trigger chip takes the column's full width and a 28 height.
                PanelKit.Sized(chip, -1, 28, 1);
            }
        }

        private static void FillShapes(Affinity own)
        {
            PanelKit.Clear(_shapes);

            PanelKit.Header(_shapes, "lodge_build_shape".T());

            foreach (var family in FamilyOrder)
            {
                var shapes = new List<ShapeInfo>();
                foreach (var shape in Catalog.Shapes)
                {
                    if (shape.v1 && shape.family == family)
                    {
                        shapes.Add(shape);
                    }
                }

                // Families with no v1 shapes get no row at all.
                if (shapes.Count == 0)
                {
                    continue;
                }

                int percent = Budget.FamilyPercent(own, family);
                var row = PanelKit.Row(_shapes, 30);

                // The share is shown as a multiplier, for example 150 becomes "x1.5" and 100
                // becomes "x1"; a share of zero shows the closed text and its buttons are
                // disabled.
                string share = percent > 0
                    ? "x" + (percent / 100f).ToString("0.##", CultureInfo.InvariantCulture)
                    : "lodge_build_closed".T();
                // The "all" family has its own label; other families take the name of the first
                // affinity whose family matches.
                string label = family == "all" ? "lodge_build_family_all".T() : Progression.AffinityName(AffinityOf(family));

                // A family name with a bracketed part puts that part on a second line.
                string text = label + "  " + share;
                int at = label.IndexOf(" (", StringComparison.Ordinal);
                // Only a label with " (" after its first character that ends in ")" is split.
                bool ratio = at > 0 && label.EndsWith(")", StringComparison.Ordinal);
                if (ratio)
                {
                    // For example "A (B)" with share "x1.5" becomes "A  x1.5" on one line and
                    // "(B)" on the next, since the second part starts at the bracket.
                    text = label.Substring(0, at) + "  " + share + "\n" + label.Substring(at + 1);
                }

                // The player's own family caption is gold, the rest muted; the two-line form uses
                // size 14 to fit.
                var caption = PanelKit.Label(row, text, ratio ? 14 : 15, family == Budget.FamilyOf(own) ? PanelKit.Gold : PanelKit.Muted, TextAnchor.MiddleLeft, false);
                caption.horizontalOverflow = HorizontalWrapMode.Overflow;
                if (ratio)
                {
                    // Two lines, set a little tighter.
                    caption.verticalOverflow = VerticalWrapMode.Overflow;
                    caption.lineSpacing = 0.9f;
                }

                PanelKit.Sized(caption, 108, -1, 0);

                foreach (var shape in shapes)
                {
                    string id = shape.id;
                    var button = PanelKit.MakeButton(row, ("lodge_shape_" + id + "_name").T(), _draft.shape == id, () => Pick(() =>
                    {
                        _draft.shape = id;
                    }));
                    PanelKit.Sized(button, 0, -1, 1);
                    // Disabled buttons keep the draft from choosing a closed family, matching the
                    // rule Fresh uses.
                    PanelKit.Usable(button, percent > 0);
                }
            }

            PanelKit.Header(_shapes, "lodge_build_element".T());

            var shapeInfo = Catalog.Shape(_draft.shape);
            var row2 = PanelKit.Row(_shapes, 30);
            foreach (var item in Catalog.Elements)
            {
                string id = item.id;
                // The element cost depends on the affinity, and is shown after the name only when
                // above zero.
                int cost = Budget.ElementCost(id, own);
                string text = ("lodge_element_" + id + "_name").T()
                    + (cost > 0 ? " +" + cost.ToString(CultureInfo.InvariantCulture) : "");
                var button = PanelKit.MakeButton(row2, text, _draft.element == id, () => Pick(() =>
                {
                    _draft.element = id;
                }));
                PanelKit.Sized(button, 0, -1, 1);

                // With "any" every element is usable, with "none" only "megin", and with "need"
                // everything except "megin", the same rules Settle enforces; without a shape none
                // is usable.
                bool usable = shapeInfo != null && (shapeInfo.element == "any"
                    || (shapeInfo.element == "none" && id == "megin")
                    || (shapeInfo.element == "need" && id != "megin"));
                PanelKit.Usable(button, usable);
            }
        }

        private static Affinity AffinityOf(string family)
        {
            // Tries affinity values 1 to 6 and returns the first whose family matches; a family no
            // affinity maps to gives None.
            for (int i = 1; i <= 6; i++)
            {
                var affinity = (Affinity)i;
                if (Budget.FamilyOf(affinity) == family)
                {
                    return affinity;
                }
            }

            return Affinity.None;
        }

        private static void FillMods()
        {
            PanelKit.Clear(_mods);
            var shape = Catalog.Shape(_draft.shape);
            if (shape == null)
            {
                return;
            }

            // Rows follow the shape's own mod list; ids the catalog does not know are skipped.
            foreach (var id in shape.mods)
            {
                var mod = Catalog.Mod(id);
                if (mod == null)
                {
                    continue;
                }

                string name = mod.id;
                // The current rank is read from the draft, and a rank above zero turns the label
                // gold.
                int rank = PowerRules.Rank(_draft, name);
                var row = PanelKit.Row(_mods, 30);

                var label = PanelKit.Label(row, ("lodge_mod_" + name + "_name").T(), 15, rank > 0 ? PanelKit.Gold : PanelKit.TextColor, TextAnchor.MiddleLeft, false);
                label.horizontalOverflow = HorizontalWrapMode.Overflow;
                PanelKit.Sized(label, 104, -1, 0);

                // The lambdas read the rank again when clicked rather than using the captured
                // rank, so they work from the draft as it is at that moment.
                var minus = PanelKit.MakeButton(row, "-", false, () => Pick(() => SetRank(name, PowerRules.Rank(_draft, name) - 1)));
                PanelKit.Sized(minus, 28, -1, 0);
                // Minus is disabled at rank 0 and plus at the mod's maximum, matching the clamp in
                // SetRank.
                PanelKit.Usable(minus, rank > 0);

                PanelKit.Sized(PanelKit.Label(row, rank.ToString(CultureInfo.InvariantCulture), 16, PanelKit.TextColor, TextAnchor.MiddleCenter, false), 20, -1, 0);

                var plus = PanelKit.MakeButton(row, "+", false, () => Pick(() => SetRank(name, PowerRules.Rank(_draft, name) + 1)));
                PanelKit.Sized(plus, 28, -1, 0);
                PanelKit.Usable(plus, rank < mod.ranks);

                // Mods with several ranks show a per-rank price, single-rank mods a flat "+cost".
                string cost = mod.ranks > 1
                    ? "lodge_build_per_rank".T(mod.cost)
                    : "+" + mod.cost.ToString(CultureInfo.InvariantCulture);
                var costLabel = PanelKit.Label(row, cost, 14, PanelKit.Muted, TextAnchor.MiddleLeft, false);
                costLabel.horizontalOverflow = HorizontalWrapMode.Overflow;
                PanelKit.Sized(costLabel, 84, -1, 0);

                var desc = PanelKit.Label(row, ("lodge_mod_" + name + "_desc").T(), 14, PanelKit.Muted, TextAnchor.MiddleLeft, false);
                desc.verticalOverflow = VerticalWrapMode.Truncate;
                PanelKit.Sized(desc, 0, -1, 1);
            }
        }

        private static void SetRank(string id, int rank)
        {
            var mod = Catalog.Mod(id);
            if (mod == null)
            {
                return;
            }

            // The rank is kept within 0 to the mod's maximum; rank 0 removes the mod entirely.
            rank = Mathf.Clamp(rank, 0, mod.ranks);
            // Any existing entries for this id are removed first, so the draft holds one entry per
            // mod.
            _draft.mods.RemoveAll(part => part == null || part.id == id);
            if (rank > 0)
            {
                _draft.mods.Add(new PartRank { id = id, rank = rank });
            }
        }

        private static void FillOaths(Affinity own)
        {
            PanelKit.Clear(_oaths);
            var shape = Catalog.Shape(_draft.shape);
            if (shape == null)
            {
                return;
            }

            // The limit disables further toggles in the list, and Settle trims to the same limit.
            int limit = Budget.OathLimit(own);

            foreach (var oath in Catalog.Oaths)
            {
                string id = oath.id;
                bool chosen = _draft.oaths.Contains(id);
                bool binds = Budget.Binds(oath, shape, _draft.trigger);
                bool bars = false;

                // An oath is barred when any id in its exclusion list is already chosen.
                foreach (var other in oath.excludes)
                {
                    bars |= _draft.oaths.Contains(other);
                }

                var row = PanelKit.Row(_oaths, 52);

                var toggle = PanelKit.MakeButton(row, chosen ? "x" : "", chosen, () => Pick(() =>
                {
                    // Remove returns false when the oath was absent, so a single click adds an
                    // absent oath or removes a present one.
                    if (!_draft.oaths.Remove(id))
                    {
                        _draft.oaths.Add(id);
                    }
                }));
                PanelKit.Sized(toggle, 30, -1, 0);
                // A chosen oath can always be cleared; an unchosen one needs to bind, not be
                // barred, and fit under the limit.
                PanelKit.Usable(toggle, chosen || (binds && !bars && _draft.oaths.Count < limit));

                var text = PanelKit.Column(row, 0);
                PanelKit.Sized(text, 0, -1, 1);

                // Unchosen oaths that could be picked use normal text, the rest muted, whatever
                // the limit says.
                bool live = chosen || (binds && !bars);
                var name = PanelKit.Label(text, ("lodge_oath_" + id + "_name").T(), 15, chosen ? PanelKit.Gold : (live ? PanelKit.TextColor : PanelKit.Muted), TextAnchor.LowerLeft, false);
                name.horizontalOverflow = HorizontalWrapMode.Overflow;
                PanelKit.Sized(name, -1, 20, 1);

                var desc = PanelKit.Label(text, ("lodge_oath_" + id + "_desc").T(), 14, PanelKit.Muted, TextAnchor.UpperLeft, false);
                desc.verticalOverflow = VerticalWrapMode.Truncate;
                PanelKit.Sized(desc, -1, 30, 1);

                // The weapon button shows only on a chosen oath that takes a weapon, with an empty
                // name if the argument is not a known weapon.
                if (chosen && oath.arg)
                {
                    string weapon = Catalog.Weapon(_draft.arg) ? ("lodge_weapon_" + _draft.arg).T() : "";
                    var pick = PanelKit.MakeButton(row, "lodge_build_weapon".T(weapon), false, () => Pick(NextWeapon));
                    PanelKit.Sized(pick, 150, -1, 0);
                }

                // The oath's refund figure sits at the right of its row, gold when chosen.
                PanelKit.Sized(PanelKit.Label(row, oath.refund.ToString(CultureInfo.InvariantCulture), 16, chosen ? PanelKit.Gold : PanelKit.Muted, TextAnchor.MiddleCenter, false), 26, -1, 0);
            }
        }

        private static void NextWeapon()
        {
            var weapons = Catalog.Weapons;
            if (weapons.Count == 0)
            {
                return;
            }

            // Moves one past the last match; an argument not in the list leaves the position at 0,
            // so the first weapon is picked.
            int at = 0;
            for (int i = 0; i < weapons.Count; i++)
            {
                if (weapons[i] == _draft.arg)
                {
                    at = i + 1;
                }
            }

            // The modulo wraps, so from the last of three weapons at index 2 the position becomes
            // 3 and wraps to 0.
            _draft.arg = weapons[at % weapons.Count];
        }

        // One row of the points column, a label on the left and its value on the right.
        private static void PointRow(string label, string value, Color color, int size)
        {
            // The row is 10 taller than the font size, so a size-22 total gets a 32-high row.
            var row = PanelKit.Row(_points, size + 10);
            var left = PanelKit.Label(row, label, size, color, TextAnchor.MiddleLeft, false);
            left.horizontalOverflow = HorizontalWrapMode.Overflow;
            PanelKit.Sized(left, 0, -1, 1);

            var right = PanelKit.Label(row, value, size, color, TextAnchor.MiddleRight, false);
            right.horizontalOverflow = HorizontalWrapMode.Overflow;
            // The value takes a fixed width of 70 and the label the rest of the row.
            PanelKit.Sized(right, 70, -1, 0);
        }

        /// A whole number in the invariant culture.
        private static string Whole(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        private static void FillPoints(Player player, Affinity own)
        {
            PanelKit.Clear(_points);

            PanelKit.Header(_points, "lodge_build_points".T());

            var shapeInfo = Catalog.Shape(_draft.shape);
            var trigger = Catalog.Trigger(_draft.trigger);

            // Every figure the draft owes, line by line, then the total against the budget.
            int family = shapeInfo != null ? Budget.FamilyPercent(own, shapeInfo.family) : 100;
            // The gross figure is the scaled sum shown after the affinity multiplier; the oath
            // refund is shown as a deduction and the cost due against the budget.
            int scaled = Budget.Gross(_draft, own);
            int oaths = Budget.Refund(_draft, own);
            int due = Budget.Cost(_draft, own);
            int have = Points(player);

            PointRow("lodge_build_shape".T(), Whole(shapeInfo != null ? shapeInfo.cost : 0), PanelKit.TextColor, 15);
            PointRow("lodge_build_element".T(), Whole(Budget.ElementCost(_draft.element, own)), PanelKit.TextColor, 15);
            PointRow("lodge_build_trigger".T(), Whole(trigger != null ? trigger.cost : 0), PanelKit.TextColor, 15);
            PointRow("lodge_build_mods".T(), Whole(Budget.ModCost(_draft)), PanelKit.TextColor, 15);
            PointRow(
                "lodge_build_affinity".T() + " x" + (family / 100f).ToString("0.##", CultureInfo.InvariantCulture),
                "= " + Whole(scaled),
                PanelKit.Muted,
                15);
            // A refund is shown as "-N"; no refund shows a plain "0".
            PointRow("lodge_build_oaths_short".T(), oaths > 0 ? "-" + Whole(oaths) : "0", PanelKit.TextColor, 15);

            // The rule above the total.
            var rule = PanelKit.NewRect("Rule", _points);
            var ruleImage = rule.gameObject.AddComponent<Image>();
            ruleImage.sprite = PanelKit.Hairline;
            ruleImage.raycastTarget = false;
            PanelKit.Sized(rule, -1, 2, 1);

            bool over = due > have;
            // For example, 14 due against 12 allowed shows "14 / 12" in the warning colour,
            // followed by a line saying the draft is 2 over.
            PointRow("lodge_build_cost".T(), Whole(due) + " / " + Whole(have), over ? PanelKit.Warn : PanelKit.Gold, 22);

            if (over)
            {
                PanelKit.Sized(PanelKit.Label(_points, "lodge_build_over".T(due - have), 15, PanelKit.Warn, TextAnchor.UpperLeft, false), -1, 20, 1);
            }

            // The refund cap is written into the oath card's header here because it depends on the
            // draft, and Paint runs this on every change.
            if (_cap != null)
            {
                _cap.text = "lodge_build_refund_cap".T(Budget.RefundCap(_draft, own));
            }
        }

        private static string Number(float value)
        {
            // Values within 0.05 of a whole number print without decimals: 3.02 becomes "3", 2.96
            // becomes "3", 3.46 becomes "3.5".
            bool whole = Mathf.Abs(value - Mathf.Round(value)) < 0.05f;
            return value.ToString(whole ? "0" : "0.#", CultureInfo.InvariantCulture);
        }

        private static void FillAbout(Player player, Affinity own)
        {
            var shape = Catalog.Shape(_draft.shape);
            if (shape == null)
            {
                _about.text = "";
                return;
            }

            int level = LevelOf(player);
            var state = Lodge.State(player);
            // The mastery rank is computed before Resolve so the stats shown include its effects.
            int mastery = Validation.MasteryRank(state, _draft, level);
            Built built = PowerRules.Resolve(
                _draft,
                own,
                level,
                mastery,
                Leidir.Live(player),
                0);

            var stats = new List<string>();
            stats.Add("lodge_build_stats".T(Number(built.MeginCost), Number(built.Cooldown)));

            if (built.Damage > 0f)
            {
                // Hits count each projectile, doubled when twinned: 3 twinned gives 6, and the
                // per-hit text is used for more than one hit.
                int hits = built.Count * (built.Twin ? 2 : 1);
                stats.Add(hits > 1 ? "lodge_build_damage_each".T(Number(built.Damage), hits) : "lodge_build_damage".T(Number(built.Damage)));
            }

            if (built.Range > 0f)
            {
                stats.Add("lodge_build_range".T(Number(built.Range)));
            }

            if (built.Radius > 0f)
            {
                stats.Add("lodge_build_radius".T(Number(built.Radius)));
            }

            if (built.Time > 0f)
            {
                stats.Add("lodge_build_time".T(Number(built.Time)));
            }

            string oaths = "lodge_build_unbound".T();
            if (_draft.oaths.Count > 0)
            {
                var names = new List<string>();
                foreach (var id in _draft.oaths)
                {
                    // A chosen oath that takes a weapon shows the weapon's name in brackets after
                    // the oath name.
                    string name = ("lodge_oath_" + id + "_name").T();
                    var binding = Catalog.Oath(id);
                    if (binding != null && binding.arg && Catalog.Weapon(_draft.arg))
                    {
                        name = name + " (" + ("lodge_weapon_" + _draft.arg).T() + ")";
                    }

                    names.Add(name);
                }

                oaths = "lodge_build_bound".T(string.Join(", ", names.ToArray()));
            }

            int share = Budget.FamilyPercent(own, shape.family);
            // The slot counts as sworn before when Validation.Bonus for it is above zero; this
            // also feeds the mastery requirement.
            bool beenSworn = Validation.Bonus(state, _slot, level) > 0;
            int cap = Growth.MasteryCap(state.rank);
            int uses = Validation.MasteryUses(state, _draft);

            string what;
            // At the rank's mastery cap or the end of the steps list there is no next step; a
            // mastery of 0 there means mastery is shut.
            if (mastery >= cap || mastery >= Growth.MasterySteps.Count)
            {
                what = mastery > 0
                    ? "lodge_build_mastery_top".T(("lodge_mastery_rank_" + mastery.ToString()).T(), mastery)
                    : "lodge_build_mastery_shut".T();
            }
            else
            {
                // Otherwise the uses needed for the next mastery step are shown against the uses
                // so far.
                int need = MasteryRules.Need(mastery + 1, share, beenSworn);
                what = mastery > 0
                    ? "lodge_build_mastery".T(("lodge_mastery_rank_" + mastery.ToString()).T(), mastery, uses, need)
                    : "lodge_build_mastery_none".T(uses, need);
            }

            if (mastery > 0)
            {
                // Each factor is turned into a whole-number percent: a cost factor of 0.9 shows
                // 10, a reach factor of 1.2 shows 20.
                what = what + "  " + "lodge_build_mastery_bonus".T(
                    Percent(1f - MasteryRules.CostFactor(mastery)),
                    Percent(1f - MasteryRules.CooldownFactor(mastery)),
                    Percent(MasteryRules.ReachFactor(mastery) - 1f));
            }

            if (beenSworn)
            {
                what = what + "  " + "lodge_build_masterwork".T();
            }

            // Only shapes with an oath requirement report whether the draft's oath total meets it,
            // and if not, the weaker percentage it gets.
            if (shape.oath > 0)
            {
                int length = Budget.OathSum(_draft);
                what = what + "  " + (Budget.FullOath(_draft)
                    ? "lodge_build_oath_full".T(length, shape.oath)
                    : "lodge_build_oath_weak".T(length, shape.oath, Percent(shape.weak)));
            }

            // Description and element, then the stats and oaths, then mastery.
            _about.text = ("lodge_shape_" + shape.id + "_desc").T()
                + "  " + ("lodge_element_" + _draft.element + "_name").T() + ": " + ("lodge_element_" + _draft.element + "_desc").T()
                + "\n" + string.Join(".  ", stats.ToArray()) + ".  " + oaths
                + "\n" + what;
        }

        private static string Percent(float share)
        {
            // Rounds to the nearest whole percent, so 0.155 shows as 16.
            return Mathf.RoundToInt(share * 100f).ToString(CultureInfo.InvariantCulture);
        }

        internal static string Reason(string code)
        {
            // A null or empty reason code shows the "off" reason.
            return ("lodge_reason_" + (string.IsNullOrEmpty(code) ? "off" : code)).T();
        }

        /// The first swearing of a slot is free, as is a draft the lodge already holds.
        private static int Fee(Player player, Affinity own, PowerDef held)
        {
            // A slot whose bit in paidSlots is clear costs nothing, as does a draft whose hash
            // matches an approved held vow; slot 2 tests bit value 4.
            if ((Lodge.State(player).paidSlots & (1 << _slot)) == 0
                || (held != null && LodgeNet.Approved(_slot) && Validation.Hash(held) == Validation.Hash(_draft)))
            {
                return 0;
            }

            // Otherwise the fee is the draft's point cost times 100, so a cost of 12 asks for 1200
            // coins.
            return Budget.Cost(_draft, own) * 100;
        }

        private static void FillButtons(Player player, Affinity own)
        {
            PanelKit.Clear(_buttons);

            PowerDef held = LodgeNet.Find(Lodge.Powers(player), _slot);
            int level = LevelOf(player);

            // Budget.Problem returns a reason code, or an empty string when the draft is
            // acceptable.
            string problem = Budget.Problem(
                _draft,
                own,
                level,
                OpenSlots(player),
                Validation.Bonus(Lodge.State(player), _slot, level));

            int fee = Fee(player, own, held);

            int coins = LodgeNet.Coins(player);
            // Unchanged also needs equal names, so a draft differing from the approved vow only by
            // name still enables Swear; a null name is treated as empty on both sides.
            bool unchanged = held != null && LodgeNet.Approved(_slot)
                && Validation.Hash(held) == Validation.Hash(_draft)
                && (held.name ?? "") == (_draft.name ?? "");

            // A coin that does not reach says so before anyone signs and fails.
            if (problem.Length == 0 && coins < fee)
            {
                problem = "coin";
            }

            // The fee is shown on the swear button.
            var swear = PanelKit.MakeButton(
                _buttons,
                fee > 0 ? "lodge_build_swear_fee".T(fee) : "lodge_build_swear_free".T(),
                true,
                Swear);
            PanelKit.Sized(swear, 280, -1, 0);
            // Swear is enabled only with no pending answer, no problem and something different
            // from the approved vow.
            PanelKit.Usable(swear, !_waiting && !unchanged && problem.Length == 0);

            var unswear = PanelKit.MakeButton(_buttons, "lodge_build_unswear".T(), false, Unswear);
            PanelKit.Sized(unswear, 200, -1, 0);
            // Unswear needs a stored vow in this slot.
            PanelKit.Usable(unswear, !_waiting && held != null);

            var coinLabel = PanelKit.Label(_buttons, "lodge_build_coins".T(coins), 15, PanelKit.Muted, TextAnchor.MiddleCenter, false);
            PanelKit.Sized(coinLabel, 0, -1, 1);

            var back = PanelKit.MakeButton(_buttons, "lodge_build_back".T(), false, Close);
            PanelKit.Sized(back, 130, -1, 0);

            // On a pad, select a working button when nothing is selected.
            if (ZInput.IsGamepadActive() && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == null)
            {
                EventSystem.current.SetSelectedGameObject(swear.interactable ? swear.gameObject : back.gameObject);
            }

            string status;
            Color color = PanelKit.Muted;

            // Status priority: pending answer, then a message from the last action, then the
            // draft's problem, then the slot's state.
            if (_waiting)
            {
                status = "lodge_build_waiting".T();
            }
            else if (_message.Length > 0)
            {
                status = _message;
                color = _messageBad ? PanelKit.Warn : PanelKit.Gold;
            }
            else if (problem.Length > 0)
            {
                status = Reason(problem);
                color = PanelKit.Warn;
            }
            else if (held == null)
            {
                status = "lodge_build_status_empty".T() + "  " + "lodge_build_first_free".T();
            }
            else if (!unchanged)
            {
                status = "lodge_build_status_draft".T() + "  " + "lodge_build_first_free".T();

                // A sworn vow with mastery progress warns when the draft is a different shape.
                if (Validation.MasteryUses(Lodge.State(player), held) > 0 && Validation.Hash(held) != Validation.Hash(_draft))
                {
                    status = status + "  " + "lodge_build_mastery_lost".T();
                    color = PanelKit.Warn;
                }
            }
            else
            {
                // A sworn, unchanged vow also shows whether the caster reports it blocked or
                // cooling down.
                status = "lodge_build_status_sworn".T() + CasterNote();
                color = PanelKit.Gold;
            }

            // A refusal stored for the slot overrides the slot-state text, but not a pending
            // answer or a fresh message.
            if (!_waiting && _message.Length == 0 && held != null && !LodgeNet.Approved(_slot) && LodgeNet.Refusal(_slot).Length > 0)
            {
                // The lodge refused the sworn vow.
                status = "lodge_build_status_refused".T(Reason(LodgeNet.Refusal(_slot)));
                color = PanelKit.Warn;
            }

            _note.text = status;
            _note.color = color;
        }

        /// Whether the sworn vow is blocked or cooling down, looked up by reflection
        /// since the caster may be absent.
        private static string CasterNote()
        {
            if (!_casterSought)
            {
                _casterSought = true;
                const BindingFlags flags = BindingFlags.Public | BindingFlags.Static;
                // The caster type is looked up by name in this assembly; if it is absent both
                // handles stay null and the note is empty.
                var type = typeof(BuilderPanel).Assembly.GetType("MidgardPlus.Lodge.Caster");
                if (type != null)
                {
                    // Only public static methods taking a single int, the slot, are accepted.
                    _cooldownLeft = type.GetMethod("CooldownLeft", flags, null, new[] { typeof(int) }, null);
                    _blocked = type.GetMethod("Blocked", flags, null, new[] { typeof(int) }, null);
                }
            }

            try
            {
                string blocked = _blocked != null ? _blocked.Invoke(null, new object[] { _slot }) as string : "";
                // A blocked reason is shown only when it names a known oath.
                if (!string.IsNullOrEmpty(blocked) && Catalog.Oath(blocked) != null)
                {
                    return "  " + "lodge_build_blocked".T(("lodge_oath_" + blocked + "_name").T());
                }

                float left = _cooldownLeft != null
                    ? Convert.ToSingle(_cooldownLeft.Invoke(null, new object[] { _slot }), CultureInfo.InvariantCulture)
                    : 0f;
                // Cooldowns of half a second or less are not shown; longer ones round up, so 2.3
                // seconds shows 3.
                if (left > 0.5f)
                {
                    return "  " + "lodge_build_cooldown".T(Mathf.CeilToInt(left));
                }
            }
            catch (Exception)
            {
                // Stop asking, the bare line is enough to show what was sworn.
                _blocked = null;
                _cooldownLeft = null;
            }

            return "";
        }

        private static void Swear()
        {
            var player = Player.m_localPlayer;
            if (player == null || _waiting || _draft == null)
            {
                return;
            }

            // A copy is sent so later edits cannot change what was submitted.
            var def = Copy(_draft);
            def.slot = _slot;
            def.name = Budget.Clean(def.name);
            // The name is cleaned again and the cost stamped from the current affinity just before
            // sending.
            def.cost = Budget.Cost(def, Lodge.AffinityOf(player));

            Send(def);
        }

        private static void Unswear()
        {
            if (Player.m_localPlayer == null || _waiting)
            {
                return;
            }

            // Unswearing sends a definition with an empty shape for this slot.
            Send(new PowerDef { slot = _slot, shape = "" });
        }

        private static void Send(PowerDef def)
        {
            // Setting the waiting flag first makes the Paint below disable the buttons and show
            // the waiting status.
            _waiting = true;
            _waitingSince = Time.unscaledTime;
            _message = "";
            _messageBad = false;

            LodgeNet.SendSubmit(def);
            Paint();
        }

        private static void OnVerdict(int slot, bool ok, string reason)
        {
            var player = Player.m_localPlayer;
            // Answers for another slot, or arriving after close, are ignored; their effect appears
            // when that slot is next loaded.
            if (_panel == null || player == null || slot != _slot)
            {
                return;
            }

            _waiting = false;

            if (ok)
            {
                // After success the slot is looked up again: empty means the unswear message,
                // otherwise the sworn one.
                _message = (LodgeNet.Find(Lodge.Powers(player), _slot) == null ? "lodge_build_unsworn" : "lodge_build_sworn").T();
                _messageBad = false;

                // Reload the slot as the lodge now holds it.
                Load(player);
            }
            else
            {
                // On refusal the draft is kept as it is, so the player can adjust it and try
                // again.
                _message = "lodge_build_refused".T(Reason(reason));
                _messageBad = true;
            }

            // Refresh redraws everything, including the status built from the new message.
            Refresh();
        }

        private static void Frame()
        {
            if (_panel == null)
            {
                return;
            }

            var player = Player.m_localPlayer;
            // A missing or dead player, the lodge switched off or no network instance closes the
            // panel.
            if (player == null || player.IsDead() || !Lodge.On || ZNet.instance == null)
            {
                Close();
                return;
            }

            // A lost answer should not wedge the panel forever.
            if (_waiting && Time.unscaledTime - _waitingSince > AnswerWait)
            {
                _waiting = false;
                _message = "lodge_build_no_answer".T();
                _messageBad = true;
                Paint();
            }

            // While the name field has focus, the pad's B button does not close the panel; Escape
            // always does.
            bool typing = _name != null && _name.isFocused;
            if (Input.GetKeyDown(KeyCode.Escape) || (!typing && ZInput.GetButtonDown("JoyButtonB")))
            {
                Close();
            }
        }

        /// <summary>
        /// A component on the panel root: Update drives Frame each frame, and OnDestroy calls Gone
        /// so the static state is cleared however the panel is destroyed.
        /// </summary>
        private sealed class Driver : MonoBehaviour
        {
            private void Update()
            {
                BuilderPanel.Frame();
            }

            private void OnDestroy()
            {
                BuilderPanel.Gone(gameObject);
            }
        }
    }
}
