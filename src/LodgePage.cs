using BepInEx.Configuration;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using MidgardPlus.Api;

namespace MidgardPlus.Lodge
{
    /// <summary>Joins a title's head and tail, keeping the last few joins so a line asked for again is not rebuilt.</summary>
    internal static class NameTags
    {
        /// <summary>How many joins are kept.</summary>
        private const int Size = 32;

        private static readonly string[] Heads = new string[Size];
        private static readonly string[] Tails = new string[Size];
        private static readonly string[] Made = new string[Size];
        private static int _next;

        internal static string Join(string head, string tail)
        {
            // An empty tail or a null head is joined plainly and never cached.
            if (string.IsNullOrEmpty(tail) || head == null) return head + tail;
            for (int i = 0; i < Size; i++)
                if (ReferenceEquals(Tails[i], tail) && Made[i] != null && string.Equals(Heads[i], head, System.StringComparison.Ordinal)) return Made[i];
            string v = head + tail;
            Heads[_next] = head;
            Tails[_next] = tail;
            Made[_next] = v;
            _next = (_next + 1) % Size;
            return v;
        }
    }

    /// <summary>Fits a panel to the screen it is shown on.</summary>
    internal static class PanelFit
    {
        private static bool _missing;

        /// <summary>Fits the panel through the API; where that call is missing, scales the panel down to the front by hand instead.</summary>
        internal static void Apply(RectTransform panel, RectTransform front, float width, float height)
        {
            if (panel == null) return;
            if (!_missing)
            {
                // After the first failure the API call is never tried again and the manual scale
                // is used from then on.
                try { Follow(panel, width, height); return; }
                catch (System.Exception) { _missing = true; }
            }
            if (front == null) return;
            // The panel fits inside the front with a 20 margin. For example, a front 800 wide and
            // a panel 1000 wide give (800 - 20) / 1000 = 0.78. Scales of 0.1 or less and of 1 are
            // left alone.
            float s = Mathf.Min(1f, Mathf.Min((front.rect.width - 20f) / width,
                    (front.rect.height - 20f) / height));
            if (s > 0.1f && s < 1f) panel.localScale = new Vector3(s, s, 1f);
        }

        /// <summary>
        /// Kept out of line so that a missing PanelApi fails when Follow is entered, inside Apply's
        /// try, rather than when Apply itself is compiled.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Follow(RectTransform panel, float width, float height)
        {
            PanelApi.Fit(panel, new Vector2(width, height));
        }
    }
}
