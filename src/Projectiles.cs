/*
 * Fades an outer and an inner line renderer over Life seconds, then destroys the object; MeginShot
 * is an empty marker component.
 */
using UnityEngine;
using Jotunn.Utils;
using MidgardPlus;

namespace MidgardPlus.Lodge
{
    internal sealed class MeginShot : MonoBehaviour { }

    internal sealed class MeginFade : MonoBehaviour
    {
        internal float Life = 0.4f;
        internal float Width = 0.2f;

        internal LineRenderer Line;
        internal LineRenderer Core;
        internal Color Tone;
        internal Color CoreTone;

        float _born;

        void Start() { _born = Time.time; }

        void Update()
        {
            // t falls from 1 to 0 over Life, which is floored at 0.05 seconds so a zero or
            // negative Life cannot break the division.
            float t = 1f - (Time.time - _born) / Mathf.Max(0.05f, Life);
            if (t <= 0f) { Destroy(gameObject); return; }
            // Ease-out curve: t=0.5 gives f=0.75, so Line fades slower than Core, which uses t
            // directly.
            float f = t * (2f - t);
            // Width multiplier shrinks from 1 toward 0.55 as f falls.
            float w = 0.55f + 0.45f * f;

            if (Line != null)
            {
                Line.startColor = new Color(Tone.r, Tone.g, Tone.b, Tone.a * f);
                Line.endColor = new Color(Tone.r, Tone.g, Tone.b, 0.2f * Tone.a * f);
                Line.widthMultiplier = w;
            }
            if (Core != null)
            {
                Core.startColor = new Color(CoreTone.r, CoreTone.g, CoreTone.b, CoreTone.a * t);
                Core.endColor = new Color(CoreTone.r, CoreTone.g, CoreTone.b, 0.25f * CoreTone.a * t);
                Core.widthMultiplier = w;
            }
        }
    }
}
