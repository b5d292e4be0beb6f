// Stand-in for UnityEngine.EventSystems: the event system keeps the selected object and raises select/deselect on it; it has no pointer input of its own (the host sends events through ExecuteEvents).
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
        public virtual bool IsActive() { return isActiveAndEnabled; }
    }

    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> _systems = new List<EventSystem>();
        private GameObject _selected;
        private bool _selecting;

        // The first enabled event system, as in Unity.
        public static EventSystem current { get { return _systems.Count > 0 ? _systems[0] : null; } }

        public GameObject currentSelectedGameObject { get { return _selected; } }
        public bool alreadySelecting { get { return _selecting; } }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (!_systems.Contains(this)) _systems.Add(this);
        }

        protected override void OnDisable()
        {
            _systems.Remove(this);
            base.OnDisable();
        }

        public void SetSelectedGameObject(GameObject selected)
        {
            SetSelectedGameObject(selected, new BaseEventData(this));
        }

        // Deselects the old object and selects the new one, raising IDeselectHandler/ISelectHandler; a nested
        // call during a selection change is refused, as in Unity.
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (_selecting)
            {
                Debug.LogError("Attempting to select " + (selected != null ? selected.name : "null") + " while already selecting an object.");
                return;
            }
            _selecting = true;
            try
            {
                if (selected == _selected) return;
                if (pointer == null) pointer = new BaseEventData(this);
                if (_selected != null) ExecuteEvents.Execute(_selected, pointer, ExecuteEvents.deselectHandler);
                _selected = selected;
                if (_selected != null) ExecuteEvents.Execute(_selected, pointer, ExecuteEvents.selectHandler);
            }
            finally { _selecting = false; }
        }

        // The stand-in has no pointer over the screen.
        public bool IsPointerOverGameObject() { return false; }
        public bool IsPointerOverGameObject(int pointerId) { return false; }

        // The stand-in renders nothing, so a ray hits no UI element.
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
        }

        static EventSystem() { StandInPlayer.OnReset += () => _systems.Clear(); }
    }

    public abstract class BaseInputModule : UIBehaviour
    {
        public virtual void Process() { }
    }

    public abstract class BaseRaycaster : UIBehaviour
    {
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
        public BaseRaycaster module;
    }
}
