// Stand-in for UnityEngine.EventSystems' EventSystem, UIBehaviour and event data (Unity engine, not available here),
// written for this project: keeps the selected object; pointer events are raised by the host's clicks.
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

    /// <summary>Data of an event sent to UI handlers.</summary>
    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem)
        {
            currentInputModule = eventSystem;
        }

        private EventSystem currentInputModule { get; }
    }

    /// <summary>Data of a pointer event.</summary>
    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }
    }

    /// <summary>Any UI event handler.</summary>
    public interface IEventSystemHandler
    {
    }

    /// <summary>Receives clicks.</summary>
    public interface IPointerClickHandler : IEventSystemHandler
    {
    }
}
