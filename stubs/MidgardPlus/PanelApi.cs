// Stand-in for the MidgardPlus main mod's PanelApi (the main mod is not available here): fits an
// add-on's panel of a given size inside the screen.
using UnityEngine;

namespace MidgardPlus.Api
{
    /// <summary>Panels sized to the screen.</summary>
    public static class PanelApi
    {
        /// <summary>Gives the panel its size and scales it down, never up, to fit the screen with a margin.</summary>
        public static void Fit(RectTransform panel, Vector2 size)
        {
            if (panel == null || size.x <= 0f || size.y <= 0f)
            {
                return;
            }
            panel.sizeDelta = size;
            float scale = Mathf.Min(1f, Mathf.Min((Screen.width - 40f) / size.x, (Screen.height - 40f) / size.y));
            panel.localScale = new Vector3(Mathf.Max(0.1f, scale), Mathf.Max(0.1f, scale), 1f);
        }
    }
}
