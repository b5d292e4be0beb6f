using System;
using System.Collections.Generic;
using TalbeRen.Input;
using TalbeRen.Settings;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Touch controls: the joystick and gas button write Steering and Gas; camera drags (and pinches)
/// add up until the camera rig consumes them once per frame. Added to the race HUD's canvas, it
/// builds them there on a mobile player only: the free screen behind for the camera, the joystick
/// on the side the settings name and the gas button on the other.
/// </summary>
public sealed class StudyMobileControls : MonoBehaviour
{
    /// <summary>Pixels from the joystick's centre to full steering, and the share of it that does nothing.</summary>
    const float Radius = 120, DeadZone = .12f;
    static Vector2 drag;
    static float zoom;
    public static bool Enabled => Application.isMobilePlatform;
    public static float Steering;
    public static bool Gas;
    /// <summary>A drag in screen pixels; the whole screen width turns the camera 240°.</summary>
    public static void AddCameraDrag(Vector2 delta) { drag += delta * 240f / Screen.width; }
    public static Vector2 ConsumeCameraDrag() { Vector2 value = drag; drag = Vector2.zero; return value; }
    public static float ConsumeCameraZoom() { float value = zoom; zoom = 0; return value; }
    public static void ClearCameraDrag() { drag = Vector2.zero; zoom = 0; }

    readonly Dictionary<int, Vector2> fingers = new Dictionary<int, Vector2>();
    RectTransform knob;
    Vector2 stickOrigin;

    void Awake()
    {
        if (!Enabled) return;
        RectTransform area = StudyFrontEnd.R("Camera", transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        area.SetAsFirstSibling();
        area.gameObject.AddComponent<Image>().color = Color.clear;
        Surface.Add(area, CameraDown, CameraDrag, e => fingers.Remove(e.pointerId));

        float side = GameSettings.JoystickOnLeft ? 1 : -1;
        Vector2 stickAnchor = new Vector2(side > 0 ? 0 : 1, 0), gasAnchor = new Vector2(side > 0 ? 1 : 0, 0);
        RectTransform stick = Round("Joystick", transform, stickAnchor, new Vector2(side * 200, 200), Vector2.one * Radius * 2, StudyFrontEnd.Navy);
        knob = Round("Manete", stick, Vector2.one * .5f, Vector2.zero, Vector2.one * 96, StudyFrontEnd.Amber);
        knob.GetComponent<StudyHudRibbon>().raycastTarget = false;
        StudyFrontEnd.Text(stick, "DIREÇÃO", 22, new Vector2(.5f, 0), new Vector2(0, -22), new Vector2(220, 36));
        Surface.Add(stick, e => { stickOrigin = e.position; Steer(Vector2.zero); }, e => Steer(e.position - stickOrigin), e => Steer(Vector2.zero));

        RectTransform gas = Round("Gas", transform, gasAnchor, new Vector2(-side * 190, 190), Vector2.one * 200, StudyFrontEnd.Amber);
        StudyFrontEnd.Text(gas, "GÁS", 44, Vector2.one * .5f, Vector2.zero, new Vector2(160, 80)).color = StudyFrontEnd.Navy;
        StudyHudRibbon face = gas.GetComponent<StudyHudRibbon>();
        Surface.Add(gas, e => Press(face, true), null, e => Press(face, false));
    }

    // Nothing stays held once the HUD goes.
    void OnDisable()
    {
        Steering = 0;
        Gas = false;
        fingers.Clear();
        ClearCameraDrag();
    }

    static RectTransform Round(string name, Transform parent, Vector2 anchor, Vector2 pos, Vector2 size, Color color)
    {
        RectTransform rect = StudyFrontEnd.R(name, parent, anchor, anchor, pos, size);
        StudyHudRibbon ribbon = rect.gameObject.AddComponent<StudyHudRibbon>();
        ribbon.RoundStyle = true;
        ribbon.color = color;
        return rect;
    }

    // The gas is held while the button is, and its ring shows it.
    static void Press(StudyHudRibbon face, bool held)
    {
        Gas = face.Selected = held;
        face.SetVerticesDirty();
    }

    // Only the horizontal offset steers; the knob follows the finger within the joystick's ring.
    void Steer(Vector2 offset)
    {
        Steering = TouchMath.ResolveStick(offset, Radius, DeadZone).x;
        knob.anchoredPosition = Vector2.ClampMagnitude(offset, Radius);
    }

    void CameraDown(PointerEventData e) { if (fingers.Count < 2) fingers[e.pointerId] = e.position; }

    // One finger turns the camera; with two down, the change in their distance zooms (24 m a screen width).
    void CameraDrag(PointerEventData e)
    {
        if (!fingers.ContainsKey(e.pointerId)) return;
        if (fingers.Count < 2)
        {
            AddCameraDrag(e.delta);
            fingers[e.pointerId] = e.position;
            return;
        }
        Vector2 a = fingers[e.pointerId], other = Vector2.zero;
        foreach (var finger in fingers) if (finger.Key != e.pointerId) other = finger.Value;
        zoom += (Vector2.Distance(e.position, other) - Vector2.Distance(a, other)) * 24f / Screen.width;
        fingers[e.pointerId] = e.position;
    }

    /// <summary>A touch surface: hands its pointer down, drag and up to the controls.</summary>
    sealed class Surface : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
    {
        Action<PointerEventData> down, move, up;

        public static void Add(Component target, Action<PointerEventData> down, Action<PointerEventData> move, Action<PointerEventData> up)
        {
            Surface surface = target.gameObject.AddComponent<Surface>();
            surface.down = down; surface.move = move; surface.up = up;
        }

        public void OnPointerDown(PointerEventData data) { down?.Invoke(data); }
        public void OnDrag(PointerEventData data) { move?.Invoke(data); }
        public void OnPointerUp(PointerEventData data) { up?.Invoke(data); }
    }
}
