/*
 * Builds and shows a license card on the custom GUI front layer for one license record: the local
 * player's own record, or another player's record that arrives over the network. Ask stores the
 * wanted player id and sends a "card" request. Came is hooked on the first Step and opens only the
 * reply that matches that id. Show closes any open card before building a new one. Close and
 * Driver.OnDestroy both release the root, the input block and the portrait, so whichever runs
 * first leaves nothing for the other to release. While a card is open, Step closes it once
 * licensing is switched off or the local player is gone.
 */
using System;
using System.Globalization;
using System.Text;
using Jotunn.Managers;
using MidgardPlus.Api;
using UnityEngine;
using UnityEngine.UI;

namespace MidgardPlus.Lodge
{
    // The tablet is read on this player's screen and nowhere else.
    internal static class LicenseCard
    {
        /// <summary>
        /// Card size in UI units. Build anchors the card at the centre with this size and also
        /// passes both values to PanelFit.Apply.
        /// </summary>
        private const float Width = 820f;
        private const float Height = 500f;

        /// <summary>
        /// The card's root object. It is non-null exactly while a card is built and shown, and
        /// IsOpen reads it.
        /// </summary>
        private static GameObject _root;
        /// <summary>
        /// The portrait texture the open card owns. Forget releases it when the card closes.
        /// </summary>
        private static Texture _portrait;
        /// <summary>
        /// Tracks whether GUIManager.BlockInput(true) is in effect, so Hold passes only real
        /// changes on and input is never blocked or unblocked twice.
        /// </summary>
        private static bool _holding;
        /// <summary>
        /// Player id from the last Ask. Came drops any reply whose record belongs to another id.
        /// </summary>
        private static long _asked;
        /// <summary>
        /// Guards the CardCame subscription so Came is attached once, on the first Step rather than
        /// when the class loads.
        /// </summary>
        private static bool _hooked;

        internal static bool IsOpen => _root != null;
        internal static LicenseRec Shown { get; private set; }
        /// <summary>
        /// Copied from LicenseArt.Portrait's out flag on each build. It keeps that value even when
        /// the rune fallback replaces a null portrait.
        /// </summary>
        internal static bool PortraitRendered { get; private set; }

        internal static void Step(float dt)
        {
            if (!_hooked)
            {
                _hooked = true;
                HuntNet.CardCame += Came;
            }
            // Runs every step, so a card open when the setting turns off or the player leaves
            // closes on the next Step.
            if (IsOpen && (!HuntSettings.LicenseOn || Player.m_localPlayer == null)) Close();
        }

        private static void Came(LicenseRec rec)
        {
            // For example, after Ask(42) a reply for player 17 is ignored, and a reply for 42
            // opens through Show.
            if (rec != null && rec.player == _asked) Show(rec);
        }

        internal static void Ask(long player)
        {
            // Stored before the request goes out, so Came can match the reply.
            _asked = player;
            HuntNet.Ask("card", player.ToString(CultureInfo.InvariantCulture));
        }

        internal static void ShowMine()
        {
            Player me = Player.m_localPlayer;
            if (me == null) return;
            // An unlicensed player gets a centre message instead of an empty card.
            if (!HuntNet.Licensed)
            {
                me.Message(MessageHud.MessageType.Center, TextApi.T("lodgeh_card_unlicensed"));
                return;
            }
            Show(HuntNet.Mine);
        }

        internal static void Show(LicenseRec rec)
        {
            Player me = Player.m_localPlayer;
            // Any failed guard returns without touching a card that is already open. Nothing is
            // built headless or without a front GUI layer.
            if (rec == null || me == null || !HuntSettings.LicenseOn || GUIManager.CustomGUIFront == null
                || Lodge.Headless) return;

            // Releases a previous card's root, input block and portrait before Build overwrites
            // _root and _portrait.
            Close();
            Shown = rec;
            // If Build throws partway, Close destroys whatever is already under _root and releases
            // the portrait and input block.
            try { Build(rec); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not open Ullr's tablet: " + e);
                Close();
            }
        }

        internal static void Close()
        {
            if (_root != null)
            {
                // _root is cleared before the deferred Destroy. When Driver.OnDestroy runs later,
                // it finds _root no longer equal to its object and releases nothing, even if a
                // newer card has been built by then.
                GameObject gone = _root;
                _root = null;
                UnityEngine.Object.Destroy(gone);
            }
            Hold(false);
            Forget();
        }

        // A rendered portrait must be released to give its memory back, while a plain
        // texture is simply destroyed.
        private static void Forget()
        {
            if (_portrait is RenderTexture render)
            {
                render.Release();
                UnityEngine.Object.Destroy(render);
            }
            else if (_portrait != null) UnityEngine.Object.Destroy(_portrait);
            _portrait = null;
        }

        private static void Hold(bool want)
        {
            // Repeated calls with the same value do nothing, so Close and OnDestroy can both call
            // Hold(false).
            if (want == _holding) return;
            _holding = want;
            GUIManager.BlockInput(want);
        }

        private static Image Plain(Transform parent, string name, Sprite sprite, Color color)
        {
            Image img = PanelKit.NewRect(name, parent).gameObject.AddComponent<Image>();
            img.sprite = sprite;
            // Sliced only when a sprite is given. A null sprite draws a plain coloured rectangle,
            // as the Rule line uses.
            img.type = sprite != null ? Image.Type.Sliced : Image.Type.Simple;
            img.color = color;
            // Decorative pieces don't take pointer events, so clicks reach the close button.
            img.raycastTarget = false;
            return img;
        }

        private static RawImage Raw(Transform parent, string name, Texture texture)
        {
            RawImage img = PanelKit.NewRect(name, parent).gameObject.AddComponent<RawImage>();
            img.texture = texture;
            img.raycastTarget = false;
            return img;
        }

        private static Text Words(Transform parent, string text, int size, Color color,
            TextAnchor align, bool heading)
        {
            Text label = PanelKit.Label(parent, text, size, color, align, heading);
            label.raycastTarget = false;
            // Rich text is on so the size, colour and bold tags that Facts and Row emit are
            // rendered.
            label.supportRichText = true;
            return label;
        }

        // Positions a rect by its top-left corner.
        private static void TopLeft(RectTransform rect, float x, float y, float w, float h)
        {
            // Anchors and pivot all sit at the top-left corner. y is negated because anchored y
            // grows upward, so callers give y as a distance down from the top.
            PanelKit.Anchor(rect, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(x, -y), new Vector2(w, h));
        }

        private static void Build(LicenseRec rec)
        {
            Player me = Player.m_localPlayer;
            // Decides whether Facts uses the local player's live values or the record's stored
            // ones.
            bool mine = me != null && rec.player == me.GetPlayerID();
            RectTransform front = (RectTransform)GUIManager.CustomGUIFront.transform;

            RectTransform card = PanelKit.NewRect("MidgardPlusUllarspjald", front);
            // Set immediately, so if any later step throws, Close in Show can still find and
            // destroy the partial card.
            _root = card.gameObject;
            PanelKit.Anchor(card, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(Width, Height));
            PanelFit.Apply(card, front, Width, Height);

            // The root's own Image is the bottom layer. Later children draw over it in creation
            // order, each inset further: wood at 5, iron ring at 9, plate edge at 28, plate at 31.
            Image shadow = _root.AddComponent<Image>();
            shadow.sprite = PanelKit.Round;
            shadow.type = Image.Type.Sliced;
            shadow.color = new Color32(58, 40, 26, 255);
            PanelKit.Stretch(Raw(card, "Wood", LicenseArt.Wood()).rectTransform, 5f, 5f, 5f, 5f);
            PanelKit.Stretch(Plain(card, "Iron", PanelKit.RingSprite, LicenseArt.Iron).rectTransform,
                9f, 9f, 9f, 9f);

            // Corners in anchor space: top-left, top-right, bottom-left, bottom-right.
            Vector2[] sides = { new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, 0f), new Vector2(1f, 0f) };
            foreach (Vector2 nail in sides)
            {
                Image rivet = Plain(card, "Rivet", PanelKit.Round, LicenseArt.IronLit);
                // Moves each rivet 18 units inward from its corner. For corner (1,0) the inset is
                // (-18, 18): 18 left and 18 up.
                Vector2 inset = new Vector2(nail.x < 0.5f ? 18f : -18f, nail.y < 0.5f ? 18f : -18f);
                PanelKit.Anchor(rivet.rectTransform, nail, nail, new Vector2(0.5f, 0.5f), inset,
                    new Vector2(13f, 13f));
            }

            PanelKit.Stretch(Plain(card, "PlateEdge", PanelKit.Round, new Color32(120, 104, 80, 255))
                .rectTransform, 28f, 28f, 28f, 28f);
            PanelKit.Stretch(Raw(card, "Plate", LicenseArt.Plate()).rectTransform, 31f, 31f, 31f, 31f);

            // The body uses the plate's 31-unit inset, so all text positions below are measured
            // from the plate's edges.
            RectTransform page = PanelKit.NewRect("Body", card);
            PanelKit.Stretch(page, 31f, 31f, 31f, 31f);

            Text title = Words(page, TextApi.T("lodgeh_card_title"), PanelKit.Fixed(34),
                LicenseArt.Ink, TextAnchor.UpperLeft, true);
            title.horizontalOverflow = HorizontalWrapMode.Overflow;
            TopLeft(title.rectTransform, 22f, 12f, 460f, 44f);
            Text sub = Words(page, TextApi.T("lodgeh_card_sub"), PanelKit.Fixed(17),
                LicenseArt.InkSoft, TextAnchor.UpperLeft, false);
            sub.horizontalOverflow = HorizontalWrapMode.Overflow;
            TopLeft(sub.rectTransform, 24f, 54f, 460f, 24f);

            Text number = Words(page, TextApi.T("lodgeh_card_number", HuntRules.Number(rec.number)),
                PanelKit.Fixed(26), LicenseArt.Ink, TextAnchor.UpperRight, true);
            // The number is pinned to the top-right corner, 22 in from the right and 16 down, and
            // right-aligned inside a 260-wide box.
            PanelKit.Anchor(number.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f),
                new Vector2(1f, 1f), new Vector2(-22f, -16f), new Vector2(260f, 36f));
            Image rule = Plain(page, "Rule", null, new Color32(46, 32, 21, 110));
            PanelKit.Anchor(rule.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f),
                new Vector2(0.5f, 1f), new Vector2(0f, -86f), new Vector2(-40f, 2f));

            Image frame = Plain(page, "PortraitFrame", PanelKit.Round, LicenseArt.Iron);
            TopLeft(frame.rectTransform, 22f, 100f, 196f, 240f);
            _portrait = LicenseArt.Portrait(Player.GetPlayer(rec.player), out bool rendered);
            PortraitRendered = rendered;
            // A hunter not currently in the world still has a portrait, just not a face.
            if (_portrait == null) _portrait = LicenseArt.RunePortrait(mine ? (int)Lodge.AffinityOf(me) : rec.aff);
            PanelKit.Stretch(Raw(frame.transform, "Portrait", _portrait).rectTransform, 6f, 6f, 6f, 6f);

            Text facts = Words(page, Facts(rec, mine, me), PanelKit.Fixed(18),
                LicenseArt.Ink, TextAnchor.UpperLeft, false);
            facts.lineSpacing = 1.05f;
            // Best fit first shrinks the text from Fixed(18) down to 12 to fit the 330 by 330 box,
            // and only then truncates what still overflows.
            facts.verticalOverflow = VerticalWrapMode.Truncate;
            facts.resizeTextForBestFit = true;
            facts.resizeTextMinSize = 12;
            facts.resizeTextMaxSize = PanelKit.Fixed(18);
            TopLeft(facts.rectTransform, 240f, 98f, 330f, 330f);

            RawImage hammer = Raw(page, "Sigil", LicenseArt.Sigil());
            PanelKit.Anchor(hammer.rectTransform, new Vector2(1f, 0f), new Vector2(1f, 0f),
                new Vector2(1f, 0f), new Vector2(-26f, 60f), new Vector2(150f, 150f));
            Text seal = Words(page, TextApi.T("lodgeh_card_motto"), PanelKit.Fixed(14),
                LicenseArt.InkSoft, TextAnchor.MiddleCenter, false);
            PanelKit.Anchor(seal.rectTransform, new Vector2(1f, 0f), new Vector2(1f, 0f),
                new Vector2(1f, 0f), new Vector2(-6f, 30f), new Vector2(190f, 26f));
            RectTransform close = PanelKit.NewRect("Close", page);
            PanelKit.Anchor(close, new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(0f, 0f),
                new Vector2(22f, 14f), new Vector2(150f, 34f));
            PanelKit.Stretch(PanelKit.MakeButton(close, TextApi.T("lodgew_menu_close"), false, Close)
                .transform as RectTransform, 0f, 0f, 0f, 0f);

            // The Driver closes the card on Escape or gamepad B. Its OnDestroy also cleans up if
            // the root is destroyed other than through Close.
            _root.AddComponent<Driver>();
            // Input is blocked only after the whole card is built. If Build throws earlier, the
            // Hold(false) in Close does nothing.
            Hold(true);
        }

        private static string Row(string key, string value)
        {
            // The label goes in small coloured text on its own line with the value below it. The
            // trailing newline lets rows stack when appended.
            return "<size=" + PanelKit.Fixed(13) + "><color=#6b5640>" + TextApi.T(key) + "</color></size>\n"
                + value + "\n";
        }

        internal static string Facts(LicenseRec rec, bool mine, Player me)
        {
            // The hunter's own card uses live rank, affinity and path. Another hunter's values
            // come from the record: rank is clamped to 0..4, and an affinity outside Styrkr..Odr
            // becomes None.
            Rank rank = (Rank)(mine
                ? (int)Lodge.RankOf(me)
                : Mathf.Clamp(rec.rank, 0, 4));
            Affinity aff = (Affinity)(mine
                ? (int)Lodge.AffinityOf(me)
                : (rec.aff >= (int)Affinity.Styrkr && rec.aff <= (int)Affinity.Odr ? rec.aff
                    : (int)Affinity.None));
            // A null path becomes empty, which makes the path line show the "none" text.
            string path = mine ? (Lodge.State(me).path ?? "") : (rec.path ?? "");

            StringBuilder text = new StringBuilder();
            text.Append(Row("lodgeh_card_name", "<b>" + rec.name + "</b>"));
            text.Append(Row("lodgeh_card_rank", Progression.RankName(rank)));
            string type = aff == Affinity.None ? TextApi.T("lodgeh_card_none") : Progression.AffinityName(aff);
            string leidr = path.Length > 0 ? Leidir.PathName(path) : TextApi.T("lodgeh_card_none");
            text.Append(Row("lodgeh_card_aff_path", type + "\n" + leidr));
            // The date is stored in UTC and shown in the hunter's local time.
            string when = rec.at > 0
                ? new DateTime(rec.at, DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : "";
            // rec.at is read as DateTime ticks. A value of 0 or less gives an empty date string,
            // which is still passed to the day text.
            text.Append(Row("lodgeh_card_passed", TextApi.T("lodgeh_card_day", rec.day, when)));
            StringBuilder stages = new StringBuilder();
            // Trials and times are paired by index, with three spaces between stages. For trials
            // [a, b] and times [t0], the line reads "A t0   B": a stage without a time gets no
            // clock, and extra times are ignored.
            for (int i = 0; i < rec.trials.Count; i++)
            {
                if (i > 0) stages.Append("   ");
                stages.Append(HuntField.StageName(rec.trials[i]));
                if (i < rec.times.Count) stages.Append(' ').Append(HuntRules.Clock(rec.times[i]));
            }
            text.Append(Row("lodgeh_card_trials", stages.ToString()));
            return text.ToString();
        }

        private sealed class Driver : MonoBehaviour
        {
            private void Update()
            {
                if (Input.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB")) Close();
            }

            private void OnDestroy()
            {
                // Cleans up only if this driver's object is still the current root. After Close,
                // _root is already null or points to a newer card, so nothing is released twice.
                if (_root == gameObject)
                {
                    _root = null;
                    Hold(false);
                    Forget();
                }
            }
        }
    }
}
