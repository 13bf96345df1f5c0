// Stand-in for the MidgardPlus main mod's BarApi (the main mod is not available here): keeps the
// resource bars add-ons put on the HUD and, each frame, shows each one whose Visible says so as a
// filled image with its caption, read through the bar's own callbacks.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace MidgardPlus.Api
{
    /// <summary>One HUD bar: its label, colour and the callbacks that say what it shows.</summary>
    public sealed class BarSpec
    {
        public string Id = "";
        public string LabelToken = "";
        public Color Fill = Color.white;
        public Func<bool> Visible;
        public Func<float> Value;
        public Func<float> Max;
        public Func<string> Word;
    }

    /// <summary>The bars of add-ons, by id.</summary>
    public static class BarApi
    {
        /// <summary>Bars in the order they were added; adding an id again replaces its bar.</summary>
        public static readonly List<BarSpec> Bars = new List<BarSpec>();

        private static readonly Dictionary<string, Image> Shown = new Dictionary<string, Image>();

        public static void Add(BarSpec bar)
        {
            if (bar == null || string.IsNullOrEmpty(bar.Id))
            {
                return;
            }
            int at = Bars.FindIndex(b => b.Id == bar.Id);
            if (at >= 0)
            {
                Bars[at] = bar;
            }
            else
            {
                Bars.Add(bar);
            }
        }

        /// <summary>Shows or hides each bar under the HUD holder and brings its fill and caption up to date.</summary>
        internal static void Draw(Transform holder)
        {
            foreach (BarSpec bar in Bars)
            {
                if (!Shown.TryGetValue(bar.Id, out Image fill) || fill == null)
                {
                    GameObject made = new GameObject("Bar " + bar.Id, typeof(RectTransform));
                    made.transform.SetParent(holder, false);
                    fill = made.AddComponent<Image>();
                    fill.type = Image.Type.Filled;
                    new GameObject("Caption", typeof(RectTransform)).AddComponent<Text>().transform.SetParent(made.transform, false);
                    Shown[bar.Id] = fill;
                }
                bool visible = Player.m_localPlayer != null && (bar.Visible == null || bar.Visible());
                fill.gameObject.SetActive(visible);
                if (!visible)
                {
                    continue;
                }
                float value = bar.Value != null ? bar.Value() : 0f, max = bar.Max != null ? bar.Max() : 1f;
                fill.color = bar.Fill;
                fill.fillAmount = max > 0f ? Mathf.Clamp01(value / max) : 0f;
                fill.GetComponentInChildren<Text>().text = bar.Word != null ? bar.Word() : TextApi.T(bar.LabelToken) + " " + Mathf.FloorToInt(value) + " / " + Mathf.RoundToInt(max);
            }
        }
    }
}
