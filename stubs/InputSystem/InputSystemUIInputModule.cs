// Stand-in for the Unity Input System: the UI input module; it reads the UI actions of its asset and sends move, submit and cancel to the selected object
using UnityEngine.EventSystems;

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : BaseInputModule
    {
        const float MoveDeadzone = 0.6f;
        MoveDirection m_LastMove = MoveDirection.None;

        /// <summary>The asset whose "UI/Navigate", "UI/Submit" and "UI/Cancel" actions drive the menus.</summary>
        public InputActionAsset actionsAsset { get; set; }
        /// <summary>
        /// Stored but never read: this module handles no pointer input at all, so clicks neither
        /// select nor deselect, unlike the Input System's module.
        /// </summary>
        public bool deselectOnBackgroundClick { get; set; } = true;

        void Update() => Process();

        public override void Process()
        {
            EventSystem eventSystem = EventSystem.current;
            GameObject selected = eventSystem != null ? eventSystem.currentSelectedGameObject : null;
            if (actionsAsset == null || selected == null)
            {
                m_LastMove = MoveDirection.None;
                return;
            }

            InputAction navigate = actionsAsset.FindAction("UI/Navigate");
            MoveDirection move = navigate != null && navigate.enabled ? DirectionOf(navigate.ReadValue<Vector2>()) : MoveDirection.None;
            // A move is sent only when the direction changes, with no repeat while the stick is
            // held, unlike the Input System's module, which repeats moves after a delay.
            if (move != MoveDirection.None && move != m_LastMove)
                ExecuteEvents.Execute(selected, new AxisEventData(eventSystem) { moveDir = move }, ExecuteEvents.moveHandler);
            m_LastMove = move;

            if (WasPressed("UI/Submit") && eventSystem.currentSelectedGameObject != null)
                ExecuteEvents.Execute(eventSystem.currentSelectedGameObject, new BaseEventData(eventSystem), ExecuteEvents.submitHandler);
            if (WasPressed("UI/Cancel") && eventSystem.currentSelectedGameObject != null)
                ExecuteEvents.Execute(eventSystem.currentSelectedGameObject, new BaseEventData(eventSystem), ExecuteEvents.cancelHandler);
        }

        bool WasPressed(string actionName)
        {
            InputAction action = actionsAsset.FindAction(actionName);
            return action != null && action.enabled && action.WasPressedThisFrame();
        }

        static MoveDirection DirectionOf(Vector2 v)
        {
            if (v.magnitude < MoveDeadzone) return MoveDirection.None;
            if (Mathf.Abs(v.x) > Mathf.Abs(v.y)) return v.x > 0f ? MoveDirection.Right : MoveDirection.Left;
            return v.y > 0f ? MoveDirection.Up : MoveDirection.Down;
        }
    }
}
