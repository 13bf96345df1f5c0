// Stand-in for the MidgardPlus main mod's BarApi (the main mod is not available here): keeps the
// resource bars add-ons put on the HUD, each read through its own callbacks when shown.
using System;
using System.Collections.Generic;
using UnityEngine;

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
    }
}
