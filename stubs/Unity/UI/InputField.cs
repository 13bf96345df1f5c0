// Stand-in for UnityEngine.UI's InputField (Unity engine, not available here), written for this project:
// holds its text, shows it in its text component and raises its events; focus is the EventSystem's selection.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>A one- or many-line text entry.</summary>
    public class InputField : Selectable
    {
        private string value = "";

        /// <summary>The event run with the new text on each change.</summary>
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        public Text textComponent { get; set; }

        public Graphic placeholder { get; set; }

        public int characterLimit { get; set; }

        public ContentType contentType { get; set; }

        public LineType lineType { get; set; }

        public Color caretColor { get; set; } = Color.white;

        public bool customCaretColor { get; set; }

        public int caretWidth { get; set; } = 1;

        public Color selectionColor { get; set; } = new Color(0.66f, 0.8f, 1f, 0.75f);

        public bool isFocused => EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject;

        public string text
        {
            get => value;
            set => Set(value, true);
        }

        public void SetTextWithoutNotify(string input) => Set(input, false);

        private void Set(string input, bool notify)
        {
            input ??= "";
            if (characterLimit > 0 && input.Length > characterLimit)
            {
                input = input.Substring(0, characterLimit);
            }
            if (input == value)
            {
                return;
            }
            value = input;
            if (textComponent != null)
            {
                textComponent.text = input;
            }
            if (notify)
            {
                onValueChanged.Invoke(input);
            }
        }

        /// <summary>What characters the field takes.</summary>
        public enum ContentType
        {
            Standard,
            Autocorrected,
            IntegerNumber,
            DecimalNumber,
            Alphanumeric,
            Name,
            EmailAddress,
            Password,
            Pin,
            Custom
        }

        /// <summary>Whether the field takes new lines.</summary>
        public enum LineType
        {
            SingleLine,
            MultiLineSubmit,
            MultiLineNewline
        }
    }
}
