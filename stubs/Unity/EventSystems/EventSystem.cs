// Stand-in for UnityEngine.EventSystems' EventSystem and UIBehaviour (Unity engine, not available here),
// written for this project: keeps the selected object.
using UnityEngine;

namespace UnityEngine.EventSystems
{
    /// <summary>Base of UI components.</summary>
    public abstract class UIBehaviour : MonoBehaviour
    {
    }

    /// <summary>Holds which UI object is selected (focused).</summary>
    public class EventSystem : UIBehaviour
    {
        private static EventSystem last;

        /// <summary>The event system most recently enabled that still exists.</summary>
        public static EventSystem current
        {
            get => last ? last : null;
            set => last = value;
        }

        public GameObject currentSelectedGameObject { get; private set; }

        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;

        private void OnEnable() => last = this;
    }
}
