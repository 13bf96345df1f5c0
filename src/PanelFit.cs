using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// Fits a built page to the window: through PanelApi while it is there, and
    /// otherwise by scaling the page down to fit inside the front rect.
    /// </summary>
    internal static class PanelFit
    {
        private static bool _missing;

        internal static void Apply(RectTransform panel, RectTransform front, float width, float height)
        {
            if (panel == null) return;
            if (!_missing)
            {
                // After the first failure, PanelApi is not tried again for the rest of the
                // process.
                try { Follow(panel, width, height); return; }
                catch (System.Exception) { _missing = true; }
            }
            if (front == null) return;
            // Leaves 20 units of margin. A 1200x700 page in a 1000x600 front scales to
            // min(980/1200, 580/700) ≈ 0.817.
            float fit = Mathf.Min(1f,
                Mathf.Min((front.rect.width - 20f) / width, (front.rect.height - 20f) / height));
            // Pages that already fit, or that would shrink below 0.1, keep their current scale.
            if (fit > 0.1f && fit < 1f)
                panel.localScale = new Vector3(fit, fit, 1f);
        }

        /// <summary>
        /// Kept out of line so a missing PanelApi fails when Follow runs, inside the try, and not
        /// when Apply is compiled.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Follow(RectTransform panel, float width, float height)
        {
            MidgardPlus.Api.PanelApi.Fit(panel, new Vector2(width, height));
        }
    }
}
