using UnityEngine;

/// <summary>
/// Touch controls: the joystick and gas button write Steering and Gas; camera drags (and pinches)
/// add up until the camera rig consumes them once per frame.
/// </summary>
public static class StudyMobileControls
{
    static Vector2 drag;
    static float zoom;
    public static bool Enabled => Application.isMobilePlatform;
    public static float Steering;
    public static bool Gas;
    public static void AddCameraDrag(Vector2 delta) { drag += delta; }
    public static Vector2 ConsumeCameraDrag() { Vector2 value = drag; drag = Vector2.zero; return value; }
    public static float ConsumeCameraZoom() { float value = zoom; zoom = 0; return value; }
    public static void ClearCameraDrag() { drag = Vector2.zero; zoom = 0; }
}
