// Stand-in for TextMesh Pro's TMP_InputField (Unity package, not available here), written for this project:
// a text entry whose focus is the EventSystem's selection.
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>A TextMesh Pro text entry.</summary>
    public class TMP_InputField : Selectable
    {
        public bool isFocused => EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject;
    }
}
