/*
 * Maps a joystick offset in pixels to a direction whose length rises from 0 at the dead-zone edge
 * to 1 at the radius and stays at 1 beyond it.
 */
using UnityEngine;

namespace TalbeRen.Input
{
    public static class TouchMath
    {
        public static Vector2 ResolveStick(Vector2 offset, float radius, float deadZone01)
        {
            if (radius <= Mathf.Epsilon) return Vector2.zero;
            float dz = Mathf.Clamp01(deadZone01);
            float mag = offset.magnitude;
            float dzPx = dz * radius;
            if (mag <= dzPx) return Vector2.zero;

            Vector2 dir = offset / mag;
            // For example, radius 100, dead zone 0.1 and offset length 55 give (55−10)/90 = 0.5.
            float axis = Mathf.Clamp01((mag - dzPx) / (radius - dzPx));
            return dir * axis;
        }
    }
}
