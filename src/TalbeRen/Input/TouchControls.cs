/*
 * Turns UI Toolkit pointer events on a touch HUD into static input state. A floating joystick sets
 * SteerX, a hold button sets NormalGas, and a camera zone sums one-finger drags and two-finger
 * pinch distance changes until they are consumed. Bind must be called with the UI root first; it
 * finds the elements by name and registers the callbacks. The outputs are static and shared by all
 * instances, while pointer tracking is per instance. SetVisible(false) and OnDisable clear
 * everything so no input stays held.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace TalbeRen.Input
{
    public class TouchControls : MonoBehaviour
    {
        public static float SteerX { get; private set; }
        public static bool NormalGas { get; private set; }

        private static float _camAccumX, _camAccumY;
        /// <summary>
        /// Returns the pixels dragged by one finger since the last call and zeroes the total, so
        /// each movement is used once.
        /// </summary>
        public static Vector2 ConsumeCameraDrag()
        {
            Vector2 v = new Vector2(_camAccumX, _camAccumY);
            _camAccumX = 0f; _camAccumY = 0f;
            return v;
        }
        private static float _pinchAccum;
        /// <summary>
        /// Returns the change in distance between two fingers since the last call and zeroes it.
        /// The value is positive when the fingers spread.
        /// </summary>
        public static float ConsumePinchDelta()
        {
            float v = _pinchAccum;
            _pinchAccum = 0f;
            return v;
        }

        VisualElement _hud;
        VisualElement _stickZone, _stickBase, _stickKnob;
        /// <summary>
        /// A value of −1 means no finger owns the stick.
        /// </summary>
        int _stickPointer = -1;
        /// <summary>
        /// When false, the next SetVisible applies its value even if it matches _visible.
        /// </summary>
        bool _visibilityKnown;
        bool _visible;
        /// <summary>
        /// The radius in pixels scales steering and limits how far the knob is drawn.
        /// </summary>
        float _stickRadius = 120f;
        Vector2 _stickOrigin;
        /// <summary>
        /// The dead zone is a fraction of _stickRadius.
        /// </summary>
        const float DeadZone = 0.12f;

        public void Bind(VisualElement root)
        {
            _hud = root.Q<VisualElement>("touch-hud");
            _visibilityKnown = false;
            _stickZone = root.Q<VisualElement>("touch-stick-zone");
            _stickBase = root.Q<VisualElement>("touch-stick-base");
            _stickKnob = root.Q<VisualElement>("touch-stick-knob");
            // If either element is missing, nothing is registered, including the gas button and
            // camera zone.
            if (_hud == null || _stickZone == null)
            {
                Debug.LogWarning("[TouchControls] touch-hud elementleri bulunamadı.");
                return;
            }
            _stickBase.style.visibility = Visibility.Hidden;
            _stickZone.RegisterCallback<PointerDownEvent>(OnStickDown);
            _stickZone.RegisterCallback<PointerMoveEvent>(OnStickMove);
            _stickZone.RegisterCallback<PointerUpEvent>(OnStickUp);
            // Losing pointer capture releases the stick so steering does not stay deflected.
            _stickZone.RegisterCallback<PointerCaptureOutEvent>(_ => ResetStick());

            BindButton(root, "touch-btn-gas", v => NormalGas = v);

            _camZone = root.Q<VisualElement>("touch-camera-zone");
            if (_camZone != null)
            {
                _camZone.RegisterCallback<PointerDownEvent>(OnCamDown);
                _camZone.RegisterCallback<PointerMoveEvent>(OnCamMove);
                _camZone.RegisterCallback<PointerUpEvent>(OnCamUp);
                _camZone.RegisterCallback<PointerCaptureOutEvent>(
                    (PointerCaptureOutEvent e) => ClearCamPointer(e.pointerId));
            }
        }

        #region Kamera sürükleme

        VisualElement _camZone;
        /// <summary>
        /// These hold the first and second camera finger ids, with −1 meaning free.
        /// </summary>
        int _camP0 = -1;
        int _camP1 = -1;
        Vector2 _camPos0;
        Vector2 _camPos1;
        /// <summary>
        /// A value of −1 means there is no pinch baseline yet.
        /// </summary>
        float _pinchPrevDist = -1f;

        void OnCamDown(PointerDownEvent e)
        {
            // The first finger starts a drag and the second starts a pinch with a baseline
            // distance. A third finger is ignored and not captured.
            if (_camP0 == -1) { _camP0 = e.pointerId; _camPos0 = e.localPosition; }
            else if (_camP1 == -1) { _camP1 = e.pointerId; _camPos1 = e.localPosition; _pinchPrevDist = Vector2.Distance(_camPos0, _camPos1); }
            else return;
            _camZone.CapturePointer(e.pointerId);
            e.StopPropagation();
        }

        void OnCamMove(PointerMoveEvent e)
        {
            Vector2 newP = e.localPosition;
            Vector2 prev;
            if (e.pointerId == _camP0) { prev = _camPos0; _camPos0 = newP; }
            else if (e.pointerId == _camP1) { prev = _camPos1; _camPos1 = newP; }
            else return;

            if (_camP0 != -1 && _camP1 != -1)
            {
                float d = Vector2.Distance(_camPos0, _camPos1);
                // While two fingers are down, only the pinch accumulates and dragging pauses.
                if (_pinchPrevDist > 0f) _pinchAccum += d - _pinchPrevDist;
                _pinchPrevDist = d;
            }
            else
            {
                _camAccumX += newP.x - prev.x;
                _camAccumY += newP.y - prev.y;
            }
            e.StopPropagation();
        }

        void OnCamUp(PointerUpEvent e)
        {
            if (e.pointerId == _camP0 || e.pointerId == _camP1)
            {
                if (_camZone.HasPointerCapture(e.pointerId)) _camZone.ReleasePointer(e.pointerId);
                ClearCamPointer(e.pointerId);
                e.StopPropagation();
            }
        }

        void ClearCamPointer(int id)
        {
            if (_camP0 == id)
            {
                // When the first finger lifts, the second is promoted so a drag can continue with
                // the remaining finger. The pinch baseline is reset either way.
                _camP0 = _camP1; _camPos0 = _camPos1; _camP1 = -1;
            }
            else if (_camP1 == id) { _camP1 = -1; }
            _pinchPrevDist = -1f;
        }

        #endregion

        static void BindButton(VisualElement root, string name, System.Action<bool> set)
        {
            var btn = root.Q<VisualElement>(name);
            if (btn == null) { Debug.LogWarning($"[TouchControls] {name} yok."); return; }
            // Capturing the pointer sends the up event here even if the finger slides off the
            // button.
            btn.RegisterCallback<PointerDownEvent>(e => { set(true); btn.CapturePointer(e.pointerId); e.StopPropagation(); });
            btn.RegisterCallback<PointerUpEvent>(e =>
            {
                set(false);
                if (btn.HasPointerCapture(e.pointerId)) btn.ReleasePointer(e.pointerId);
                e.StopPropagation();
            });
            // Losing capture also releases the gas so it cannot stick on.
            btn.RegisterCallback<PointerCaptureOutEvent>(_ => set(false));
        }

        #region Stick

        void OnStickDown(PointerDownEvent e)
        {
            // Only one finger drives the stick, and later fingers are ignored.
            if (_stickPointer != -1) return;
            _stickPointer = e.pointerId;
            // The stick floats: it centres wherever the finger went down.
            _stickOrigin = e.localPosition;
            _stickZone.CapturePointer(e.pointerId);
            _stickBase.style.visibility = Visibility.Visible;
            PlaceStick(_stickOrigin, Vector2.zero);
            e.StopPropagation();
        }

        void OnStickMove(PointerMoveEvent e)
        {
            if (e.pointerId != _stickPointer) return;
            Vector2 offset = (Vector2)e.localPosition - _stickOrigin;
            // Steering uses the horizontal part of the dead-zoned vector. With radius 120 and
            // offset (60, 0), the dead zone is 14.4 px and SteerX is (60−14.4)/105.6 ≈ 0.43.
            SteerX = TouchMath.ResolveStick(offset, _stickRadius, DeadZone).x;
            // Only the drawn knob is clamped. ResolveStick already caps steering at 1 for offsets
            // past the radius.
            PlaceStick(_stickOrigin, Vector2.ClampMagnitude(offset, _stickRadius));
            e.StopPropagation();
        }

        void OnStickUp(PointerUpEvent e)
        {
            if (e.pointerId != _stickPointer) return;
            if (_stickZone.HasPointerCapture(e.pointerId)) _stickZone.ReleasePointer(e.pointerId);
            ResetStick();
            e.StopPropagation();
        }

        void PlaceStick(Vector2 baseCenter, Vector2 knobOffset)
        {
            // Places the base's top-left one radius up and left of the touch point, which centres
            // a base 2·radius wide under the finger.
            _stickBase.style.left = baseCenter.x - _stickRadius;
            _stickBase.style.top = baseCenter.y - _stickRadius;
            if (_stickKnob != null)
            {
                // The knob is offset from the base's local centre (radius, radius) and shifted by
                // half its laid-out size to centre it.
                _stickKnob.style.left = _stickRadius + knobOffset.x - _stickKnob.resolvedStyle.width * 0.5f;
                _stickKnob.style.top = _stickRadius + knobOffset.y - _stickKnob.resolvedStyle.height * 0.5f;
            }
        }

        void ResetStick()
        {
            _stickPointer = -1;
            SteerX = 0f;
            if (_stickBase != null) _stickBase.style.visibility = Visibility.Hidden;
        }

        #endregion

        public void SetVisible(bool on)
        {
            // Skips repeated calls with the same value once visibility is known.
            if (_visibilityKnown && _visible == on) return;
            _visibilityKnown = true;
            _visible = on;
            if (_hud != null) _hud.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
            // Hiding clears steering, gas and camera totals so nothing stays held while the HUD is
            // gone.
            if (!on) { ResetStick(); NormalGas = false; ResetCam(); }
        }

        void ResetCam()
        {
            _camP0 = _camP1 = -1;
            _pinchPrevDist = -1f;
            _camAccumX = _camAccumY = 0f;
            _pinchAccum = 0f;
        }

        void OnDisable()
        {
            // Forces the next SetVisible to reapply the display after the component is re-enabled.
            _visibilityKnown = false;
            ResetStick();
            NormalGas = false;
            ResetCam();
        }
    }
}
