/*
 * Recolours a button's label from its state: muted when not interactable, dark on the gold active
 * fill, otherwise normal text.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MidgardPlus.Lodge;

internal static partial class PanelKit
{
    internal sealed class Look : MonoBehaviour
    {
        public Text Label;
        public bool Active;
        public void Paint() { if (Label != null) { var b = GetComponent<Button>(); bool on = b == null || b.interactable; Label.color = on ? (Active ? Dark : TextColor) : Muted; } }
    }
}
