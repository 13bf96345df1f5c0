using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// A short point light for a cast: it rises to its peak, fades back to dark and destroys
    /// itself. Alive counts the lamps still lit, for the cap in Layers.Lamp, which raises it.
    /// </summary>
    internal sealed class MeginLamp : MonoBehaviour
    {
        internal static int Alive;

        internal Light Lamp;
        internal float Peak = 1f;
        internal float Life = 1f;

        private float _born;

        private void Start()
        {
            _born = Time.time;
        }

        private void Update()
        {
            // The first fifth of the life rises to the peak, the rest fades back to dark.
            float t = (Time.time - _born) / Mathf.Max(0.01f, Life);
            if (t >= 1f)
            {
                Destroy(gameObject);
                return;
            }
            if (Lamp != null) Lamp.intensity = Peak * (t < 0.2f ? t / 0.2f : (1f - t) / 0.8f);
        }

        private void OnDestroy()
        {
            Alive = Mathf.Max(0, Alive - 1);
        }
    }
}
