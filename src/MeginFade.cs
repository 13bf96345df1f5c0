using UnityEngine;

namespace MidgardPlus.Lodge;

/// <summary>
/// Fades a line out over its life and then removes the object it sits on.
/// </summary>
internal sealed class MeginFade : MonoBehaviour
{
    internal LineRenderer Line;

    internal Color Tone;

    internal float Life = 0.4f;

    // When the fade began.
    private float _born;

    private void Start() => _born = Time.time;

    private void Update()
    {
        // Life is held to at least 0.05 seconds so a zero or negative life cannot divide by zero;
        // left runs from 1 down to 0.
        float left = 1f - (Time.time - _born) / Mathf.Max(0.05f, Life);

        if (left <= 0f)
        {
            Object.Destroy(gameObject);

            return;
        }

        if (Line != null)
        {
            var fading = new Color(Tone.r, Tone.g, Tone.b, Tone.a * left);
            Line.startColor = fading;
            // The far end starts at 0.15 of full opacity and fades with the near end.
            Line.endColor = new Color(Tone.r, Tone.g, Tone.b, 0.15f * left);
        }
    }
}
