using HarmonyLib;
using MidgardPlus.Api;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace MidgardPlus.Lodge;

// A small panel that keeps the player's place: what the step is, how far along, and where, with a
// short line for the other jobs the player has out. It sits on the right edge of the HUD, clear of the
// status row. Turning it off is one setting; moving it is the HUD layout screen. Without that layout,
// the panel stays on the right edge.
internal static class QuestTracker
{
    private const int MaxOthers = 2;
    private const string HudId = "quest_tracker";
    private const float Right = -24f;
    private const float Top = -290f;
    private const float Wide = 380f;
    private const float Gap = 6f;
    private const float BarTall = 8f;

    private static bool _hooked;
    // False when the HUD layout is not there to be asked, so the panel keeps its place on the right edge.
    private static bool _inLayout;
    private static GameObject _root;
    private static Text _guide;
    private static Text _title;
    private static Text _line;
    private static RectTransform _barRow;
    private static RectTransform _barFill;
    private static Text _count;
    private static RectTransform _whereRow;
    private static RectTransform _arrow;
    private static Text _far;
    private static Text _others;
    private static float _next;
    private static float _scaleBuilt;
    private static float _placedY = float.NaN;
    private static Vector3 _target;
    private static Sprite _arrowSprite;
    private static readonly Vector3[] Corners = new Vector3[4];
    private static readonly List<Graphic> Shown = new List<Graphic>();
    private static readonly StringBuilder Lines = new StringBuilder(256);
    /// <summary>
    /// -1 matches no affinity, so the first Paint after a build always writes the tint.
    /// </summary>
    private static Affinity _painted = (Affinity)(-1);

    // A new character gets a fresh panel that reads that character's current state.
    internal static void Reset()
    {
        if (_root != null) UnityEngine.Object.Destroy(_root);
        _root = null;
        _guide = null;
        _title = null;
        _line = null;
        _barRow = null;
        _barFill = null;
        _count = null;
        _whereRow = null;
        _arrow = null;
        _far = null;
        _others = null;
        _next = 0f;
        _painted = (Affinity)(-1);
        _target = Vector3.zero;
        _placedY = float.NaN;
    }

    internal static void Step(float dt)
    {
        // The arrow turns every frame with the camera; the rest of the panel refreshes only every
        // half second.
        if (_root != null && _root.activeSelf && _arrow != null && _arrow.gameObject.activeSelf) Turn();
        if (Time.time < _next) return;
        _next = Time.time + 0.5f;

        Hook();
        Player player = Player.m_localPlayer;
        bool wanted = player != null && Lodge.On && Hud.instance != null
                      && (QuestSettings.HideTracker == null || !QuestSettings.HideTracker.Value);
        StepView step = wanted ? NextStep.Now(player) : null;

        string guide = wanted ? TrialRoad.Guide : "";
        if (step == null && guide.Length == 0)
        {
            if (_root != null && _root.activeSelf) _root.SetActive(false);
            return;
        }
        // The text size changed: the panel is built once, so it is rebuilt on the way in.
        if (_root != null && !Mathf.Approximately(_scaleBuilt, PanelKit.TextScale))
        {
            Reset();
            // Reset zeroes _next, so the half second wait is set again here.
            _next = Time.time + 0.5f;
        }
        if (_root == null) Build();
        if (_root == null) return;
        if (!_root.activeSelf) _root.SetActive(true);

        Fill(player, step, guide);
        Paint(player);
        Place();
    }

    private static void Fill(Player player, StepView step, string guide)
    {
        Set(_guide, guide);
        if (step == null)
        {
            // The guide line on its own: there is no job to show.
            Set(_title, "");
            Set(_line, "");
            Show(_barRow, false);
            Show(_whereRow, false);
            Set(_others, "");
            _target = Vector3.zero;
            return;
        }
        Set(_title, step.Title);
        Set(_line, step.Line);

        bool countable = step.Need > 1;
        Show(_barRow, countable);
        if (countable)
        {
            // Need is above 1 here, so the division is safe; Have over Need is clamped, and 7 of 5
            // fills the bar.
            float fill = Mathf.Clamp01((float)step.Have / step.Need);
            _barFill.anchorMax = new Vector2(fill, 1f);
            Set(_count, step.Have + " / " + step.Need);
        }

        string far = "";
        bool turned = false;
        if (step.HasWhere && player != null)
        {
            float miles = global::Utils.DistanceXZ(player.transform.position, step.Where);
            if (step.Warm)
                far = TextApi.T("lodgeq_find_" + (miles < 40f ? "hot" : miles < 120f ? "warm" : "cold"));
            else
            {
                far = TextApi.T("lodgeq_track_far", Mathf.RoundToInt(miles));
                // Within 4 units of the place the arrow is hidden, since the player is already
                // there.
                turned = miles > 4f;
            }
        }
        if (step.Extra.Length > 0) far = far.Length > 0 ? far + "   " + step.Extra : step.Extra;

        // An arrow with nothing to point at is a lie, so the mark only aims when it has a way to.
        _target = turned ? step.Where : Vector3.zero;
        Show(_arrow, turned);
        Show(_whereRow, far.Length > 0 || turned);
        Set(_far, far);
        if (turned) Turn();

        Set(_others, Others(step));
    }

    // The bar and arrow take the player's affinity tone; without one they keep the gold.
    private static void Paint(Player player)
    {
        Affinity got = player != null ? Lodge.AffinityOf(player) : Affinity.None;
        // The tint is written only when the affinity changes, or once the parts exist after a
        // rebuild.
        if (got == _painted || _barFill == null || _arrow == null) return;
        _painted = got;
        Color tone = got == Affinity.None ? PanelKit.Gold : MeginFx.Tone(got);
        Image bar = _barFill.GetComponent<Image>();
        if (bar != null) bar.color = tone;
        Image mark = _arrow.GetComponent<Image>();
        if (mark != null) mark.color = Color.Lerp(tone, Color.white, 0.25f);
    }

    // Hiding an empty line keeps the panel as wide as what it has to say, so short lines are not padded.
    private static void Show(RectTransform rect, bool on)
    {
        if (rect != null && rect.gameObject.activeSelf != on) rect.gameObject.SetActive(on);
    }

    // The arrow turns to the saved place, so following it is following the job and not only reading it.
    private static void Turn()
    {
        Player player = Player.m_localPlayer;
        Camera cam = global::Utils.GetMainCamera();
        if (player == null || cam == null || _target == Vector3.zero || _arrow == null) return;

        Vector3 fwd = cam.transform.forward;
        fwd.y = 0f;
        Vector3 to = _target - player.transform.position;
        to.y = 0f;
        // A camera looking straight up or down, or a player on the point, gives no flat direction
        // to aim at.
        if (fwd.sqrMagnitude < 0.0001f || to.sqrMagnitude < 0.0001f) return;

        // Positive turns the sprite clockwise, and the point lies the way the player is facing by now.
        float angle = Vector3.SignedAngle(fwd, to, Vector3.up);
        // SignedAngle is positive clockwise seen from above, while a positive z turn in the UI is
        // counter clockwise, so the sign flips.
        _arrow.localEulerAngles = new Vector3(0f, 0f, -angle);
    }

    // The other jobs, so running a warband still reads as running a warband. Nothing out is its own line.
    private static string Others(StepView main)
    {
        StringBuilder sb = Lines;
        sb.Length = 0;
        int shown = 0;
        foreach (QuestRunner.Run r in NextStep.Runs)
        {
            // No more than MaxOthers lines are built, so the panel height stays bounded however
            // many jobs are out.
            if (shown >= MaxOthers) break;
            if (r.Info == null || r.Job == null) continue;
            // The step on top is that job and already has its own line above, so it is not named twice.
            if (main.Quest && QuestText.JobTitle(r.Info, r.Job.tier, r.Job.seed) == main.Title) continue;
            string line = QuestRunner.Status(r);
            if (line.Length == 0) continue;
            if (shown > 0) sb.Append('\n');
            sb.Append(line);
            shown++;
        }
        return sb.ToString();
    }

    // Text is set only when it changes; an empty line is hidden.
    private static void Set(Text text, string value)
    {
        if (text == null) return;
        value = value ?? "";
        bool on = value.Length > 0;
        if (text.gameObject.activeSelf != on) text.gameObject.SetActive(on);
        if (!string.Equals(text.text, value, System.StringComparison.Ordinal)) text.text = value;
    }

    // Registers the panel with the HUD layout once, so the layout screen moves it too. A failing
    // registration keeps the panel on the right edge, still shown, and says so once in the log rather
    // than breaking the HUD.
    private static void Hook()
    {
        if (_hooked) return;
        // The flag is set before the attempt, so a failing registration is tried and logged once
        // only.
        _hooked = true;
        try { AddToLayout(); _inLayout = true; }
        catch (System.Exception e) { Plugin.Log.LogInfo("The quest tracker cannot join the HUD layout with this MidgardPlus, so F10 does not move it: " + e.GetType().Name); }
    }

    // Its own call keeps HudApi, and the API version it implies, out of a method that runs without it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void AddToLayout()
    {
        HudApi.Add(HudId, TextApi.Token("lodgeq_hud_tracker"), delegate()
        {
            return _root != null ? _root.transform as RectTransform : null;
        });
    }

    // Split out for the same reason: HudApi is only touched once the add above has succeeded.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool MovedInLayout() { return HudApi.Moved(HudId); }

    private static bool Moved()
    {
        if (!_inLayout) return false;
        // Any error from the layout counts as not moved, so the panel goes back to clearing the
        // statuses.
        try { return MovedInLayout(); }
        catch (System.Exception) { return false; }
    }

    // Moves only on a change, since Place runs every half second. Unless the layout moved it, the panel
    // clears whatever the status list shows in its column; a status list with nothing shown there leaves
    // the default place.
    private static void Place()
    {
        RectTransform rect = _root != null ? _root.transform as RectTransform : null;
        if (rect == null) return;
        // A panel the layout moved keeps the layout's place; NaN places it again once it is no longer
        // moved.
        if (Moved()) { _placedY = float.NaN; return; }
        float y = Clear(rect);
        // A change under half a unit is ignored, so layout jitter does not move the panel every
        // tick.
        if (!float.IsNaN(_placedY) && Mathf.Abs(y - _placedY) < 0.5f) return;
        _placedY = y;
        rect.anchoredPosition = new Vector2(Right, y);
    }

    // The clearance is measured off what the statuses actually show: the bottom of their lowest graphic,
    // with the Gap between, never above the usual place and never below the bottom of the parent. A status
    // without a visible graphic is not found here; the usual place is the answer for those.
    private static float Clear(RectTransform rect)
    {
        RectTransform holder = rect.parent as RectTransform;
        RectTransform statuses = Hud.instance != null ? Hud.instance.m_statusEffectListRoot : null;
        if (holder == null || statuses == null || !statuses.gameObject.activeInHierarchy) return Top;
        Rect h = holder.rect;
        // The floor keeps a zero scale from putting the panel's bottom on its top.
        float scaleY = Mathf.Max(0.01f, rect.localScale.y);
        // Before the layout has sized the panel its height can read as zero, so 40 stands in as
        // the least height to clear.
        float height = Mathf.Max(40f, rect.rect.height);
        float top = h.yMax + Top;                       // usual place
        float bot = top - height * scaleY;
        float left = h.xMax + Right;
        float right = left - Wide * rect.localScale.x;  // the column it may clear
        float low = float.MaxValue, high = float.MinValue;
        bool any = false;
        Shown.Clear();
        statuses.GetComponentsInChildren(false, Shown);
        for (int i = 0; i < Shown.Count; i++)
        {
            Graphic g = Shown[i];
            if (g == null || !g.enabled || g.color.a <= 0.01f) continue;
            Text glyphs = g as Text;
            // An empty Text takes no space.
            if (glyphs != null && string.IsNullOrEmpty(glyphs.text)) continue;
            g.rectTransform.GetWorldCorners(Corners);
            // The corners in the panel parent's coordinates, so their y reads straight off that parent.
            // Only what overlaps this panel's own column counts.
            Vector3 a = holder.InverseTransformPoint(Corners[0]), b = holder.InverseTransformPoint(Corners[2]);
            if (Mathf.Max(a.x, b.x) < right || Mathf.Min(a.x, b.x) > left) continue;
            low = Mathf.Min(low, Mathf.Min(a.y, b.y));
            high = Mathf.Max(high, Mathf.Max(a.y, b.y));
            any = true;
        }
        Shown.Clear();
        // Nothing in the column, or nothing overlapping the usual band from its top to its bottom,
        // leaves the panel at Top.
        if (!any || low >= top || high <= bot) return Top;
        // Lowest status bottom minus Gap, capped at Top, and floored so the whole panel stays
        // above the parent's bottom. With yMax 540, a status bottom at 300 and Gap 6, the result
        // is 294 - 540 = -246.
        return Mathf.Max(h.yMin + height * scaleY - h.yMax, Mathf.Min(Top, low - Gap - h.yMax));
    }

    private static Text Line(Transform parent, int size, Color color, bool bold)
    {
        Text t = PanelKit.Label(parent, "", PanelKit.Px(size), color, TextAnchor.UpperRight);
        if (bold) t.fontStyle = FontStyle.Bold;
        Outline o = t.gameObject.AddComponent<Outline>();
        o.effectColor = new Color(0f, 0f, 0f, 0.9f);
        o.effectDistance = new Vector2(1f, -1f);
        // Lines start hidden; Set shows a line once it has text.
        t.gameObject.SetActive(false);
        return t;
    }

    private static void Build()
    {
        Transform hudRoot = Hud.instance != null && Hud.instance.m_rootObject != null ? Hud.instance.m_rootObject.transform : null;
        if (hudRoot == null) return;
        _scaleBuilt = PanelKit.TextScale;

        RectTransform root = PanelKit.NewRect("MPL_QuestTracker", hudRoot);
        _root = root.gameObject;
        // The top right anchor keeps the right and top insets while the height changes.
        PanelKit.Anchor(root, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(1f, 1f),
                        new Vector2(Right, Top), new Vector2(Wide, 60f));

        Image plate = PanelKit.Fill(_root, PanelKit.Round, new Color(0.07f, 0.04f, 0.09f, 0.62f));
        plate.raycastTarget = false;
        VerticalLayoutGroup col = _root.AddComponent<VerticalLayoutGroup>();
        col.padding = new RectOffset(12, 12, 8, 10);
        col.spacing = 3f;
        col.childControlWidth = true;
        col.childControlHeight = true;
        col.childForceExpandWidth = true;
        col.childForceExpandHeight = false;
        col.childAlignment = TextAnchor.UpperRight;
        _root.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        _guide = Line(root, 15, PanelKit.GoldLit, false);
        _title = Line(root, 19, PanelKit.Gold, true);
        _line = Line(root, 17, PanelKit.TextColor, false);

        _barRow = PanelKit.Row(root, BarTall + 12f);
        HorizontalLayoutGroup barCol = _barRow.GetComponent<HorizontalLayoutGroup>();
        barCol.childAlignment = TextAnchor.MiddleRight;
        barCol.childForceExpandHeight = false;
        RectTransform track = PanelKit.NewRect("Track", _barRow);
        Image trackPlate = PanelKit.Fill(track.gameObject, PanelKit.Round, new Color(0f, 0f, 0f, 0.6f));
        trackPlate.raycastTarget = false;
        PanelKit.Sized(track, -1f, BarTall, 1f);
        _barFill = PanelKit.NewRect("Fill", track);
        _barFill.anchorMin = Vector2.zero;
        _barFill.anchorMax = new Vector2(0f, 1f);
        _barFill.offsetMin = Vector2.zero;
        _barFill.offsetMax = Vector2.zero;
        Image fill = PanelKit.Fill(_barFill.gameObject, PanelKit.Round, PanelKit.Gold);
        fill.raycastTarget = false;
        _count = PanelKit.Label(_barRow, "", PanelKit.Px(15), PanelKit.TextColor, TextAnchor.MiddleRight);
        _count.horizontalOverflow = HorizontalWrapMode.Overflow;
        PanelKit.Sized(_count, 70f, 20f, 0f);
        _barRow.gameObject.SetActive(false);

        _whereRow = PanelKit.Row(root, PanelKit.Px(15) + 10f);
        _whereRow.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.MiddleRight;
        _far = PanelKit.Label(_whereRow, "", PanelKit.Px(15), PanelKit.GoldLit, TextAnchor.MiddleRight);
        PanelKit.Sized(_far, -1f, -1f, 1f);
        Outline o = _far.gameObject.AddComponent<Outline>();
        o.effectColor = new Color(0f, 0f, 0f, 0.9f);
        o.effectDistance = new Vector2(1f, -1f);
        RectTransform holder = PanelKit.NewRect("ArrowHolder", _whereRow);
        PanelKit.Sized(holder, 22f, 22f, 0f);
        _arrow = PanelKit.NewRect("Arrow", holder);
        PanelKit.Stretch(_arrow, 0f, 0f, 0f, 0f);
        Image mark = _arrow.gameObject.AddComponent<Image>();
        mark.sprite = ArrowSprite;
        mark.color = PanelKit.GoldLit;
        mark.raycastTarget = false;
        _whereRow.gameObject.SetActive(false);

        _others = Line(root, 15, PanelKit.Muted, false);
        // NaN makes the next Place position the new panel even when the computed y matches the old
        // one.
        _placedY = float.NaN;
    }

    // A triangle pointing up, white as drawn so the tint picks its colour, with a notch cut into the
    // middle of its base. Drawn per pixel with a half pixel soft edge, without mipmaps.
    private static Sprite ArrowSprite
    {
        get
        {
            if (_arrowSprite != null) return _arrowSprite;
            const int s = 32;
            Texture2D tex = new Texture2D(s, s, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.hideFlags = HideFlags.HideAndDontSave;
            Color32[] pix = new Color32[s * s];
            for (int y = 0; y < s; y++)
            {
                float ny = (y + 0.5f) / s;          // 0 at the base, 1 at the point
                float half = (1f - ny) * 0.42f * s; // the half width of the triangle at this height
                                                    // The notch: a gap in the middle, widest at the base.
                float stem = ny < 0.3f ? (0.3f - ny) / 0.3f * 0.2f * s : 0f;
                for (int x = 0; x < s; x++)
                {
                    float dx = Mathf.Abs(x + 0.5f - s * 0.5f);
                    // A pixel on the edge is partly opaque: a half width of 10.3 against dx 10.5
                    // gives alpha 0.3.
                    float a = dx < stem ? 0f : Mathf.Clamp01(half - dx + 0.5f);
                    pix[y * s + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                }
            }
            tex.SetPixels32(pix);
            // The second argument frees the CPU copy of the pixels, so the texture cannot be read
            // or redrawn later.
            tex.Apply(false, true);
            _arrowSprite = Sprite.Create(tex, new Rect(0f, 0f, s, s), new Vector2(0.5f, 0.5f), 100f);
            _arrowSprite.hideFlags = HideFlags.HideAndDontSave;
            return _arrowSprite;
        }
    }
}
