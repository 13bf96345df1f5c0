/*
 * Runs a modal quiz at the well. Open resets the run and builds a panel on the front GUI layer if
 * none exists yet. Show then repaints its body for the intro, question or result stage. Answers
 * collects one answer id per question, and once it holds one for every question in
 * QuizBook.Questions, QuizBook.Score gives the Outcome and ModeFor picks what the result screen
 * offers. A first pick sends the answers to the server and waits for OnQuizzed, while the Driver
 * component's Frame enforces a ten-second timeout. A change hands the affinity to Hamskipti
 * instead. The panel, body, stage and input block are shared static state, reset by Close or by
 * the Driver's OnDestroy.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using MidgardPlus.Api;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MidgardPlus.Lodge;

// A question screen at the well for a hunter: the answers are scored into the affinity that
// suits them, shown with its strength around the wheel. The hunter can swear to it where that
// is allowed, or close the screen and choose by other means.
public static class MimirQuiz
{
    /// <summary>
    /// Section name used both for the config entries and for their LodgeSettings registration.
    /// </summary>
    public const string Section = "Lodge";

    /// <summary>
    /// Each name is passed unchanged to SettingsApi.Bind and to LodgeSettings.Add, so the two calls
    /// stay paired by it.
    /// </summary>
    public const string SettingName = "Mimir questions";
    public const string FirstPickName = "Mimir names first affinity";

    // Kept in the hunter's own data once the well has offered the quiz, so it is offered only once.
    public const string OfferedKey = "MPL_quiz_offered";

    // Screen stages.
    public const string StageIntro = "intro";
    /// <summary>
    /// Stage holds one of these while the screen is open and an empty string once it is closed.
    /// </summary>
    public const string StageQuestion = "question";
    public const string StageResult = "result";

    // How the result is taken.
    public const string ModeFirst = "first";
    /// <summary>
    /// ModeShut doubles as a Ui text key: a wheel cell with no share shows the text under it.
    /// </summary>
    public const string ModeLot = "lot";
    public const string ModeChange = "change";
    public const string ModeSame = "same";
    public const string ModeShut = "shut";

    /// <summary>
    /// The panel's fixed layout size, handed to Anchor and PanelFit.Apply.
    /// </summary>
    const float Width = 700f;
    const float Height = 640f;
    /// <summary>
    /// Seconds of unscaled time Frame waits for the server's reply before giving up.
    /// </summary>
    const float AnswerWait = 10f;

    /// <summary>
    /// Both stay null until Bind runs; On and FirstPickOn treat null as off.
    /// </summary>
    public static Synced<bool> Setting;
    public static Synced<bool> FirstPick;

    /// <summary>
    /// A non-null panel means the screen is open; IsOpen and Frame read this.
    /// </summary>
    static GameObject _panel;
    static RectTransform _body;
    /// <summary>
    /// Mirrors whether GUIManager.BlockInput is currently on, so Hold turns it on and off only once
    /// each.
    /// </summary>
    static bool _holding;
    /// <summary>
    /// Keeps OnQuizzed subscribed once, though Hook is called from both Init and Open.
    /// </summary>
    static bool _listening;
    /// <summary>
    /// True from a successful SendQuiz until a reply or timeout. It blocks Swear, disables the
    /// swear row and freezes Mode.
    /// </summary>
    static bool _waiting;
    static float _waitingSince;
    /// <summary>
    /// Warning line under the result; empty means none is shown.
    /// </summary>
    static string _note = "";

    /// <summary>
    /// Answer ids in question order; its count is also the zero-based index of the question on
    /// screen.
    /// </summary>
    static readonly List<string> Answers = new List<string>();

    public static string Stage { get; private set; } = "";
    public static string Mode { get; private set; } = "";
    public static string LastReason { get; private set; } = "";

    /// <summary>
    /// The Setting check comes first, so QuizBook.Ensure runs only when the lodge and the setting
    /// are both on.
    /// </summary>
    public static bool On => Lodge.On && Setting != null && Setting.Value && QuizBook.Ensure();
    public static bool FirstPickOn => FirstPick != null && FirstPick.Value;
    public static bool IsOpen => _panel != null;
    public static int Index => Answers.Count;
    public static QuizOutcome Outcome { get; private set; }

    internal static void Bind(BaseUnityPlugin plugin)
    {
        // Binding twice is skipped, so Bind can be called again without duplicating entries.
        if (Setting != null) return;
        ConfigFile file = plugin.Config;
        Setting = SettingsApi.Bind(file, Section, SettingName, true,
            "Mímir asks twelve questions at his well the first time a Veiðimaðr (hunter) without an affinity uses it, and any time after with the alternate use key. The answers show which affinity suits you and its strength around the wheel. " +
            "Off keeps the well exactly as before.");
        LodgeSettings.Add(Section, SettingName, "quiz");
        FirstPick = SettingsApi.Bind(file, Section, FirstPickName, true,
            "A hunter with no affinity yet can swear the one Mímir's questions name instead of the lot at the well, free, and the server scores the answers itself. " +
            "Óðr (fury and inspiration) comes only from the rare answers the questions look for. Off leaves the first affinity to the lot, as before.");
        LodgeSettings.Add(Section, FirstPickName, "quiz_first");
    }

    internal static void Hook()
    {
        if (_listening) return;
        _listening = true;
        LodgeNet.Quizzed += OnQuizzed;
    }

    // --- The well's offer. ------------------------------------------------------------

    public static bool Offered(Player player)
    {
        // Stored in the hunter's own custom data.
        return player != null && player.m_customData.ContainsKey(OfferedKey);
    }

    /// <summary>
    /// Passing false removes the key, which lets OfferAtWell offer the quiz again.
    /// </summary>
    public static void SetOffered(Player player, bool offered)
    {
        if (player == null) return;
        if (offered) player.m_customData[OfferedKey] = "1";
        else player.m_customData.Remove(OfferedKey);
    }

    // The offer shows once, at a well, to a hunter of high enough rank who has chosen no
    // affinity. Anyone with an affinity is past the offer.
    public static bool OfferAtWell(Player player)
    {
        // A hunter who was already offered the quiz, or whose rank is below Veidimadr, gets
        // nothing here.
        if (!On || player == null || Offered(player)) return false;
        if (Lodge.RankOf(player) < Rank.Veidimadr) return false;
        if (Lodge.AffinityOf(player) != Affinity.None) return false;

        // The offer is marked before Open, so it counts as used even when Open returns false, for
        // instance on a headless server.
        SetOffered(player, true);
        return Open();
    }

    // What the well's hover line adds while the quiz is on offer.
    public static string HoverLine(Player player)
    {
        // Unlike the offer, this line ignores Offered and the current affinity; any hunter of rank
        // sees the key hint.
        if (!On || player == null || Lodge.RankOf(player) < Rank.Veidimadr) return "";
        return "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] " + Title();
    }

    public static string Title() => Glossary.Named("lodge_quiz_mimir");

    /// <summary>
    /// Falls back to "English" when no Localization instance exists yet.
    /// </summary>
    static string Code() => QuizBook.Code(Localization.instance != null ? Localization.instance.GetSelectedLanguage() : "English");
    static string Ui(string key) => QuizBook.UiText(key, Code());

    // --- Opening and closing. ---------------------------------------------------------

    public static bool Open()
    {
        Player player = Player.m_localPlayer;
        // Needs the quiz on, a local player and the front GUI layer, and is refused when headless.
        if (!On || player == null || GUIManager.CustomGUIFront == null || GUIManager.IsHeadless())
            return false;

        Hook();
        // Every opening starts a fresh run: no answers, outcome, mode, note, pending wait or last
        // reason survive from before.
        Answers.Clear();
        Outcome = null;
        Mode = "";
        _note = "";
        _waiting = false;
        LastReason = "";

        // An already open panel is reused and just returned to the intro.
        if (_panel == null) Build();
        Show(StageIntro);
        return true;
    }

    public static void Close()
    {
        if (_panel != null)
        {
            // The field is cleared before Destroy. Unity removes the object only at frame end, and
            // Driver.OnDestroy then sees a null panel.
            GameObject panel = _panel;
            _panel = null;
            UnityEngine.Object.Destroy(panel);
        }
        _body = null;
        Stage = "";
        _waiting = false;
        // Releases the input block taken in Build.
        Hold(false);
    }

    // --- Answers and result. ----------------------------------------------------------

    public static void Begin()
    {
        // Start button of the intro; clears any answers so the first question shows.
        Answers.Clear();
        Outcome = null;
        Show(StageQuestion);
    }

    public static void Answer(int index)
    {
        // Ignores stray clicks or number keys outside the question stage or after the last answer.
        if (Stage != StageQuestion || Answers.Count >= QuizBook.Questions.Count) return;
        QuizQuestion question = QuizBook.Questions[Answers.Count];
        // An out-of-range choice is dropped, such as key 9 on a question with four answers.
        if (index < 0 || index >= question.answers.Count) return;

        Answers.Add(question.answers[index].id);
        // With twelve questions, the twelfth answer brings the count to 12, scores the list and
        // shows the result.
        if (Answers.Count >= QuizBook.Questions.Count)
        {
            Outcome = QuizBook.Score(Answers);
            Show(StageResult);
        }
        else Show(StageQuestion);
    }

    public static void Back()
    {
        // On a question, removing the last answer repaints the question before it.
        if (Stage == StageQuestion && Answers.Count > 0)
        {
            Answers.RemoveAt(Answers.Count - 1);
            Show(StageQuestion);
        }
        else if (Stage == StageQuestion) Show(StageIntro);
        else if (Stage == StageResult)
        {
            // The result stage is reached only with a full list, so this removes the final answer
            // and shows the final question again.
            Answers.RemoveAt(Answers.Count - 1);
            Outcome = null;
            Show(StageQuestion);
        }
        else Close();
    }

    // What the result screen can offer, for this hunter, with their rank and words considered.
    public static string ModeFor(Player player, QuizOutcome outcome)
    {
        // Without a player or an outcome there is nothing to take, so the result shows as shut.
        if (player == null || outcome == null) return ModeShut;

        Affinity current = Lodge.AffinityOf(player);
        Affinity wanted = QuizBook.Of(outcome.Id);

        if (current == Affinity.None)
        {
            // A free first pick needs the setting on, rank Veidimadr or above and no earlier
            // affinity changes; otherwise the hunter is pointed to the lot.
            if (!FirstPickOn || Lodge.RankOf(player) < Rank.Veidimadr || Lodge.State(player).changes != 0)
                return ModeLot;
            return ModeFirst;
        }
        // The quiz named the affinity the hunter already holds.
        if (wanted == current) return ModeSame;

        // A switch needs the swap to be allowed and the named affinity to be a common one.
        if (Hamskipti.Allowed && Omen.Common(wanted)) return ModeChange;
        return ModeShut;
    }

    public static void Swear()
    {
        Player player = Player.m_localPlayer;
        // A pending reply blocks a second send.
        if (player == null || Outcome == null || _waiting) return;

        if (Mode == ModeFirst)
        {
            // Only the answer ids go out, since the server scores them itself. A successful send
            // starts the timeout clock, and a failed send shows the no-answer note.
            if (LodgeNet.SendQuiz(Answers))
            {
                _waiting = true;
                _waitingSince = Time.unscaledTime;
                _note = Api.TextApi.T("lodge_quiz_waiting");
            }
            else _note = Api.TextApi.T("lodge_quiz_no_answer");
            // Repaints in both cases so the note shows and the swear buttons reflect _waiting.
            Show(StageResult);
        }
        else if (Mode == ModeChange)
        {
            Affinity wanted = QuizBook.Of(Outcome.Id);

            // The quiz only hands the choice over; the swap itself is asked for below.
            Hamskipti.Chosen = wanted;
            // The screen closes first so the centre message or Hamskipti's own prompt is not
            // hidden behind it.
            Close();
            if (!LodgeItems.HasTwig(player))
            {
                player.Message(MessageHud.MessageType.Center,
                    Api.TextApi.T("lodge_quiz_ham_twig",
                        Progression.AffinityName(wanted)));
                return;
            }
            // The quiz only passes the choice on; the cost and the swap are left to Hamskipti.Ask.
            Hamskipti.Ask(player, wanted);
        }
    }

    public static void ChooseMyself()
    {
        // Just closes; the well and its lot remain for the hunter to use.
        Close();
    }

    // --- Replies. ---------------------------------------------------------------------

    static void OnQuizzed(bool ok, string reason)
    {
        Player player = Player.m_localPlayer;
        // The wait ends on any reply, and LastReason keeps the server's reason only on failure.
        _waiting = false;
        LastReason = ok ? "" : reason;
        if (player == null) return;

        if (ok)
        {
            // On success the server has already set the affinity, so the well answers with the one
            // now held.
            Close();
            MimirWell.Answer(player, Lodge.AffinityOf(player));
            return;
        }

        // Bad answers get their own text; other reasons go through Progression.Reason.
        _note = reason == "quiz_answers"
            ? Api.TextApi.T("lodge_quiz_bad_answers")
            : Progression.Reason(reason);
        // Repaints only if the hunter is still looking at the result.
        if (IsOpen && Stage == StageResult) Show(StageResult);
    }

    static void Hold(bool want)
    {
        // Repeated calls with the same value do nothing, so each BlockInput(true) gets exactly one
        // release.
        if (want == _holding) return;
        _holding = want;
        GUIManager.BlockInput(want);
    }

    // --- Building. --------------------------------------------------------------------

    static void Build()
    {
        // The panel is centred on the front layer at Width by Height, and PanelFit.Apply fits it
        // to that layer.
        RectTransform layer = (RectTransform)GUIManager.CustomGUIFront.transform;
        RectTransform root = PanelKit.NewRect("MidgardPlusLodgeMimirQuiz", layer);
        _panel = root.gameObject;

        PanelKit.Anchor(root, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
            new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(Width, Height));
        PanelFit.Apply(root, layer, Width, Height);

        PanelKit.Fill(_panel, PanelKit.Round, PanelKit.Deep);
        RectTransform glow = PanelKit.NewRect("Glow", root);
        PanelKit.Stretch(glow, 0f, 0f, 0f, 0f);
        Image backlight = glow.gameObject.AddComponent<Image>();
        backlight.sprite = PanelKit.Glow;
        backlight.color = PanelKit.Top;
        // The glow and border overlays let clicks pass through to the buttons beneath.
        backlight.raycastTarget = false;

        RectTransform ring = PanelKit.NewRect("Border", root);
        PanelKit.Stretch(ring, 0f, 0f, 0f, 0f);
        PanelKit.Fill(ring.gameObject, PanelKit.RingSprite, PanelKit.Edge).raycastTarget = false;

        // The Driver runs Frame every frame while the panel exists and tidies up when it is
        // destroyed.
        _panel.AddComponent<Driver>();
        // Game input stays blocked for as long as the screen is open.
        Hold(true);

        Text heading = PanelKit.Label(root, Title(), 30, PanelKit.Gold,
            TextAnchor.MiddleLeft, true);
        heading.resizeTextForBestFit = true;
        heading.resizeTextMinSize = PanelKit.Fixed(20);
        heading.resizeTextMaxSize = PanelKit.Fixed(30);
        // The heading is pinned 12 units below the top edge, is 44 high and is 48 narrower than
        // the panel.
        PanelKit.Anchor(heading.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f),
            new Vector2(0.5f, 1f), new Vector2(0f, -12f), new Vector2(-48f, 44f));

        // The body is the column Show clears and refills; the heading stays fixed.
        _body = PanelKit.Column(root, 8f);
        PanelKit.Stretch(_body, 24f, 64f, 24f, 18f);
    }

    // Repaints the body in place, so the screen never goes away while a question is answered.
    static void Show(string stage)
    {
        // Stage is recorded even when no body exists, so the stage checks stay correct.
        Stage = stage;
        if (_body == null) return;
        PanelKit.Clear(_body);

        Button focus = null;
        if (stage == StageIntro) focus = PaintIntro();
        else if (stage == StageQuestion) focus = PaintQuestion();
        else focus = PaintResult();

        // Only gamepad players get a button selected for them; mouse users keep none.
        if (focus != null && ZInput.IsGamepadActive() && EventSystem.current != null)
            EventSystem.current.SetSelectedGameObject(focus.gameObject);
    }

    static Text Line(string text, int size, Color color, bool heading = false,
        TextAnchor align = TextAnchor.UpperLeft)
    {
        Text label = PanelKit.Label(_body, text, size, color, align, heading);
        PanelKit.Sized(label, -1f, -1f);
        return label;
    }

    static void Gap(float height)
    {
        RectTransform gap = PanelKit.NewRect("Gap", _body);
        PanelKit.Sized(gap, -1f, height);
    }

    /// <summary>
    /// Builds one right-aligned row of 190-wide buttons behind a filler and returns the first,
    /// which becomes the focus.
    /// </summary>
    static Button Bottom(params (string text, bool gold, UnityEngine.Events.UnityAction click)[] buttons)
    {
        RectTransform row = PanelKit.Row(_body, 44f);
        row.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.MiddleRight;
        row.GetComponent<LayoutElement>().flexibleHeight = 0f;

        // The filler sits ahead of the buttons, so they gather at the right end of the row.
        RectTransform filler = PanelKit.NewRect("Fill", row);
        PanelKit.Sized(filler, 0f, -1f, 1f);

        Button first = null;
        foreach ((string text, bool gold, UnityEngine.Events.UnityAction click) in buttons)
        {
            Button made = PanelKit.MakeButton(row, text, gold, click);
            PanelKit.Sized(made, 190f, -1f, 0f);
            if (first == null) first = made;
        }
        return first;
    }

    // --- Screen contents. -------------------------------------------------------------

    static Button PaintIntro()
    {
        Line(Ui("lead"), 18, PanelKit.TextColor);
        Line(Ui("start_note"), 15, PanelKit.Muted);
        Gap(8f);
        Line(Api.TextApi.T("lodge_quiz_intro_skip"), 15, PanelKit.Muted);
        // Flex takes the spare height, so the buttons land at the bottom of the panel.
        Flex();
        return Bottom(
            (Ui("start"), true, Begin),
            (Api.TextApi.T("lodge_quiz_choose"), false, ChooseMyself));
    }

    static void Flex()
    {
        RectTransform gap = PanelKit.NewRect("Flex", _body);
        // Flexible height 1 absorbs the body's leftover space and pushes later rows down.
        gap.gameObject.AddComponent<LayoutElement>().flexibleHeight = 1f;
    }

    static Button PaintQuestion()
    {
        string code = Code();
        // The answer count is the question's index; with two answers given, the heading reads as
        // question 3 of the total.
        int at = Answers.Count;
        QuizQuestion question = QuizBook.Questions[at];

        Line(string.Format(Ui("q_of"), at + 1, QuizBook.Questions.Count), 15, PanelKit.Muted);
        Line(QuizBook.Pick(question.text, code), 21, PanelKit.Gold, true);
        Gap(4f);

        Button first = null;
        for (int i = 0; i < question.answers.Count; i++)
        {
            // Each button captures its own copy of the index; capturing i would make every button
            // answer the last one.
            int index = i;
            Button made = PanelKit.MakeButton(_body, (i + 1) + ". " + QuizBook.Pick(question.answers[i].text, code),
                false, () => Answer(index));

            // Answers run longer than a button's one line; let the text wrap inside a taller row.
            Text text = made.GetComponentInChildren<Text>();
            if (text != null)
            {
                text.alignment = TextAnchor.MiddleLeft;
                text.resizeTextMaxSize = PanelKit.Fixed(17);
                text.resizeTextMinSize = PanelKit.Fixed(12);
            }
            // A fixed 46 height lets answer text wrap over two lines without rows stretching to
            // fill the body.
            PanelKit.Sized(made, -1f, 46f, 1f).GetComponent<LayoutElement>().flexibleHeight = 0f;
            if (first == null) first = made;
        }

        Flex();
        Bottom((Ui("prev"), false, Back));
        return first;
    }

    static Button PaintResult()
    {
        Player player = Player.m_localPlayer;
        string code = Code();
        // With no outcome the id is empty, which leaves no icon and no highlighted wheel cell.
        string id = Outcome?.Id ?? "";
        // While waiting, Mode is kept, so a repaint still shows the swear row that is in flight.
        Mode = _waiting ? Mode : ModeFor(player, Outcome);

        Line(Ui("reads"), 15, PanelKit.Muted);

        RectTransform row = PanelKit.Row(_body, 56f);
        row.GetComponent<LayoutElement>().flexibleHeight = 0f;
        // A missing icon just leaves the name label alone in the row.
        Sprite icon = Icon(id);
        if (icon != null)
        {
            Image rune = PanelKit.NewRect("Rune", row).gameObject.AddComponent<Image>();
            rune.sprite = icon;
            rune.preserveAspect = true;
            rune.color = PanelKit.GoldLit;
            rune.raycastTarget = false;
            PanelKit.Sized(rune, 56f, -1f, 0f);
        }
        Text name = PanelKit.Label(row, Glossary.Join(QuizBook.ResultText(id, "name", code),
            QuizBook.ResultText(id, "gloss", code)), 26, PanelKit.Gold, TextAnchor.MiddleLeft, true);
        name.resizeTextForBestFit = true;
        name.resizeTextMinSize = PanelKit.Fixed(16);
        name.resizeTextMaxSize = PanelKit.Fixed(26);
        PanelKit.Sized(name, 0f, -1f, 1f);

        Line(QuizBook.ResultText(id, "lines", code), 17, PanelKit.TextColor);
        Gap(4f);

        // The wheel is the strength of the answers in a form the hunter can read at the well.
        Line(Ui("wheel"), 18, PanelKit.Gold, true);
        RectTransform wheel = PanelKit.Row(_body, 62f);
        wheel.GetComponent<LayoutElement>().flexibleHeight = 0f;
        (wheel.GetComponent<HorizontalLayoutGroup>()).childForceExpandWidth = true;
        Affinity won = QuizBook.Of(id);
        // Each cell shows the affinity's name and its share as a percent, or the shut text when
        // the share is 0. The named one is lit gold and zero shares are muted.
        foreach (string key in QuizBook.Wheel)
        {
            int share = WheelRules.Plain(won, key);
            bool winner = key == id;
            string cell = Glossary.Affinity(key) + "\n" +
                          (share > 0 ? share + "%" : Ui(ModeShut));
            Text made = PanelKit.Label(wheel, cell, 14,
                winner ? PanelKit.GoldLit : share > 0 ? PanelKit.TextColor : PanelKit.Muted,
                TextAnchor.MiddleCenter);
            made.resizeTextForBestFit = true;
            made.resizeTextMinSize = PanelKit.Fixed(10);
            made.resizeTextMaxSize = PanelKit.Fixed(14);
            made.verticalOverflow = VerticalWrapMode.Truncate;
            PanelKit.Sized(made, 100f, -1f, 1f);
        }

        Line(Ui("wheel_help"), 14, PanelKit.Muted);
        Line(ModeText(player), 15, PanelKit.TextColor);
        // Shows the latest send, server or timeout message.
        if (_note.Length > 0) Line(_note, 15, PanelKit.Warn);

        Flex();
        if (Mode == ModeFirst || Mode == ModeChange)
        {
            // Swear is listed first, so it takes the gamepad focus and is disabled while a reply
            // is pending.
            Button focus = Bottom(
                (Api.TextApi.T("lodge_quiz_swear"), true, Swear),
                (Api.TextApi.T("lodge_quiz_choose"), false, ChooseMyself),
                (Ui("prev"), false, Back));
            PanelKit.Usable(focus, !_waiting);
            return focus;
        }
        // With nothing to swear, closing becomes the main button.
        return Bottom(
            (Api.TextApi.T("lodge_quiz_close"), true, ChooseMyself),
            (Ui("prev"), false, Back));
    }

    // The answer's own icon from the art bundle; without the bundle there is no icon.
    static Sprite Icon(string affinity)
    {
        // Without the art bundle or an id there is no icon to load.
        if (!LodgeArt.HasBundle || string.IsNullOrEmpty(affinity)) return null;
        try
        {
            // The first letter is upper-cased, so an id "abc" asks for "MPL_Icon_Aff_Abc".
            return LodgeArt.Asset<Sprite>("MPL_Icon_Aff_" +
                char.ToUpperInvariant(affinity[0]) + affinity.Substring(1));
        }
        catch (Exception) { return null; }
    }

    static string ModeText(Player player)
    {
        Affinity wanted = QuizBook.Of(Outcome?.Id ?? "");
        switch (Mode)
        {
            case ModeFirst: return Api.TextApi.T("lodge_quiz_first");
            case ModeLot: return Api.TextApi.T("lodge_quiz_lot");
            case ModeSame: return Api.TextApi.T("lodge_quiz_same");
            case ModeChange:
                LodgeState state = Lodge.State(player);
                // Fills in the swap fee for the hunter's number of earlier changes, the current
                // megin level and the level Hamskipti.LevelAfter gives.
                return Api.TextApi.T("lodge_quiz_change", Hamskipti.Fee(state.changes), Lodge.MeginLevel(player), Hamskipti.LevelAfter(Lodge.MeginLevel(player)));
            default:
                // A shut result naming Óðr gets its own explanation.
                if (wanted == Affinity.Odr) return Api.TextApi.T("lodge_quiz_shut_odr");
                return Api.TextApi.T("lodge_quiz_shut");
        }
    }

    static void Frame()
    {
        if (_panel == null) return;

        // Unscaled time keeps the timeout running while game time is paused or slowed. A late
        // reply is still handled by OnQuizzed.
        if (_waiting && Time.unscaledTime - _waitingSince > AnswerWait)
        {
            _waiting = false;
            _note = Api.TextApi.T("lodge_quiz_no_answer");
            if (Stage == StageResult) Show(StageResult);
            return;
        }

        // Escape closes outright; Backspace or the gamepad B button steps back one screen.
        if (Input.GetKeyDown(KeyCode.Escape)) { Close(); return; }
        if (Input.GetKeyDown(KeyCode.Backspace) || ZInput.GetButtonDown("JoyButtonB")) { Back(); return; }

        // On a question, a number answers it: the keypad or the row above the letters.
        if (Stage == StageQuestion)
        {
            // Keys 1 to 9 answer choices 0 to 8, and Answer ignores those past the question's
            // answers.
            for (int i = 0; i < 9; i++)
            {
                if (Input.GetKeyDown(KeyCode.Keypad1 + i) || Input.GetKeyDown(KeyCode.Alpha1 + i))
                {
                    Answer(i);
                    return;
                }
            }
        }

        // If the gamepad has lost its selection, the first button in the body gets it again.
        if (ZInput.IsGamepadActive() && EventSystem.current != null &&
            EventSystem.current.currentSelectedGameObject == null && _body != null)
        {
            Button found = _body.GetComponentInChildren<Button>();
            if (found != null) EventSystem.current.SetSelectedGameObject(found.gameObject);
        }
    }

    sealed class Driver : MonoBehaviour
    {
        void Update() => MimirQuiz.Frame();

        void OnDestroy()
        {
            // Resets only if this was the open panel or none is recorded. An old panel destroyed
            // late thus leaves a newer screen alone.
            if (MimirQuiz._panel == gameObject || MimirQuiz._panel == null)
            {
                MimirQuiz._panel = null;
                MimirQuiz._body = null;
                MimirQuiz.Stage = "";
                MimirQuiz.Hold(false);
            }
        }
    }
}

// The module the loader hooks: registers the reply handler and drops the screen between worlds.
internal sealed class MimirQuizModule : ILodgeModule
{
    public int Order => 46;

    public void Init(BaseUnityPlugin plugin)
    {
        // Settings are bound before the listener, and both calls return early if repeated.
        MimirQuiz.Bind(plugin);
        MimirQuiz.Hook();

        // A malformed table turns the quiz off and is written out; the hunter keeps the
        // well the way it was rather than seeing twelve questions with nothing behind them.
        if (!QuizBook.Ensure())
            Plugin.Log.LogWarning("Mímir's questions stay off: " + QuizBook.Problem);
    }

    public void WorldStart()
    {
        // Registers the quiz messages anew for each world.
        LodgeNet.RegisterQuiz();
    }

    public void WorldEnd()
    {
        // No panel or input block carries over into the next world.
        MimirQuiz.Close();
    }
}
