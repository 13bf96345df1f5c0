// Stand-in for TextMesh Pro's TMP_Text, TextMeshProUGUI and TMP_InputField (Unity package, not available here),
// written for this project: they hold their text; a field's focus is the EventSystem's selection.
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>Base of TextMesh Pro texts.</summary>
    public abstract class TMP_Text : MaskableGraphic
    {
        private string value = "";

        public virtual string text
        {
            get => value;
            set => this.value = value ?? "";
        }

        public float fontSize { get; set; } = 36f;
    }

    /// <summary>A TextMesh Pro text in a UI.</summary>
    public class TextMeshProUGUI : TMP_Text
    {
    }

    /// <summary>A TextMesh Pro text entry.</summary>
    public class TMP_InputField : Selectable
    {
        public string text { get; set; } = "";

        public bool isFocused => EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject;
    }
}
