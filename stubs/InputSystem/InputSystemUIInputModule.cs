// Stand-in for the Unity Input System: the UI input module, holding the action asset the menus read
namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : MonoBehaviour
    {
        public InputActionAsset actionsAsset { get; set; }
        public bool deselectOnBackgroundClick { get; set; } = true;
    }
}
