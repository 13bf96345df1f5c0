// Stand-in for UnityEngine.UI's Selectable, ColorBlock and Button (Unity engine, not available here), written
// for this project: the controls hold their state and run their events (the host's click invokes a button's onClick).
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>The tints of a control in its states.</summary>
    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor { get; set; }

        public Color highlightedColor { get; set; }

        public Color pressedColor { get; set; }

        public Color selectedColor { get; set; }

        public Color disabledColor { get; set; }

        public float colorMultiplier { get; set; }

        public float fadeDuration { get; set; }

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white,
            highlightedColor = new Color(0.96f, 0.96f, 0.96f, 1f),
            pressedColor = new Color(0.78f, 0.78f, 0.78f, 1f),
            selectedColor = new Color(0.96f, 0.96f, 0.96f, 1f),
            disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f),
            colorMultiplier = 1f,
            fadeDuration = 0.1f
        };
    }

    /// <summary>A control that can be used and selected.</summary>
    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;

        public Graphic targetGraphic { get; set; }

        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;

        /// <summary>Whether a click reaches the control: it is shown, on and interactable.</summary>
        public bool IsInteractable() => interactable && isActiveAndEnabled;
    }

    /// <summary>A push button.</summary>
    public class Button : Selectable
    {
        /// <summary>The event run by a click.</summary>
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }
}
