using System;
using System.Diagnostics;
using UnityEngine;

namespace ObveRa.Utils
{
    /// <summary>
    /// Centralized logging utility for consistent log handling across all scripts.
    /// Supports log levels, color formatting, and conditional compilation for release builds.
    /// Use #define OBVERA_VERBOSE_LOGS to enable Debug logs in release builds.
    /// </summary>
    public static class GameLogger
    {
        /// <summary>
        /// Must stay a compile-time constant, because the Conditional attributes on Debug, Info and
        /// Success refer to it.
        /// </summary>
        public const string VerboseDefine = "OBVERA_VERBOSE_LOGS";

        private const string PREFIX = "[ObveRa]";

        /// <summary>
        /// Starts at the lowest level, so every message passes until SetLogLevel raises it.
        /// </summary>
        private static LogLevel _currentLogLevel = LogLevel.Debug;

        public static LogLevel CurrentLogLevel => _currentLogLevel;

        public static void SetLogLevel(LogLevel level)
        {
            _currentLogLevel = level;
        }

        /// <summary>
        /// Relies on LogLevel values rising with severity. A message passes when its level is at or
        /// above the current one.
        /// </summary>
        public static bool IsEnabled(LogLevel level)
        {
            return level >= _currentLogLevel;
        }

        /// <summary>
        /// Logs a debug message with cyan color. Only appears in Editor or Development builds.
        /// </summary>
        /// <param name="message">Message to log.</param>
        /// <param name="context">Optional context (e.g., class name).</param>
        [Conditional("UNITY_EDITOR")]
        [Conditional("DEVELOPMENT_BUILD")]
        [Conditional(VerboseDefine)]
        public static void Debug(object message, string context = "")
        {
            // When none of UNITY_EDITOR, DEVELOPMENT_BUILD or OBVERA_VERBOSE_LOGS is defined,
            // the compiler removes every call to this method. That includes evaluating its
            // arguments, so side effects inside the message never run.
            if (!IsEnabled(LogLevel.Debug))
                return;
            
            UnityEngine.Debug.Log(
                Colorize(FormatMessage("DEBUG", message, context), "cyan")
            );
        }

        /// <summary>
        /// Logs an informational message. Only appears in Editor or Development builds.
        /// </summary>
        /// <param name="message">Message to log.</param>
        /// <param name="context">Optional context (e.g., class name).</param>
        [Conditional("UNITY_EDITOR")]
        [Conditional("DEVELOPMENT_BUILD")]
        [Conditional(VerboseDefine)]
        public static void Info(object message, string context = "")
        {
            // Stripped under the same symbols as Debug. This runtime level check applies only
            // where calls survive.
            if (!IsEnabled(LogLevel.Info))
                return;
            
            UnityEngine.Debug.Log(
                Colorize(FormatMessage("INFO", message, context), "white")
            );
        }

        /// <summary>
        /// Logs a success/confirmation message with green color. Only appears in Editor or Development builds.
        /// </summary>
        /// <param name="message">Message to log.</param>
        /// <param name="context">Optional context (e.g., class name).</param>
        [Conditional("UNITY_EDITOR")]
        [Conditional("DEVELOPMENT_BUILD")]
        [Conditional(VerboseDefine)]
        public static void Success(object message, string context = "")
        {
            // Success is gated by the Info level, so raising the level to Warning silences both.
            if (!IsEnabled(LogLevel.Info))
                return;
            
            UnityEngine.Debug.Log(
                Colorize(FormatMessage("✓", message, context), "green")
            );
        }

        /// <summary>
        /// Logs a warning message with yellow color. Always outputs (not stripped in release).
        /// </summary>
        /// <param name="message">Message to log.</param>
        /// <param name="context">Optional context (e.g., class name).</param>
        public static void Warning(object message, string context = "")
        {
            // This method is not conditional, so calls and their argument evaluation remain in
            // every build. Only the runtime level can silence them.
            if (!IsEnabled(LogLevel.Warning))
                return;
            
            UnityEngine.Debug.LogWarning(
                Colorize(FormatMessage("WARN", message, context), "yellow")
            );
        }

        /// <summary>
        /// Logs an error message with red color. Always outputs (not stripped in release).
        /// </summary>
        /// <param name="message">Message to log.</param>
        /// <param name="context">Optional context (e.g., class name).</param>
        public static void Error(object message, string context = "")
        {
            if (!IsEnabled(LogLevel.Error))
                return;
            
            UnityEngine.Debug.LogError(
                Colorize(FormatMessage("ERROR", message, context), "red")
            );
        }

        /// <summary>
        /// Logs an error message with an exception. Always outputs (not stripped in release).
        /// </summary>
        /// <param name="message">Message to log.</param>
        /// <param name="exception">Exception to log.</param>
        /// <param name="context">Optional context (e.g., class name).</param>
        public static void Error(object message, Exception exception, string context = "")
        {
            if (!IsEnabled(LogLevel.Error))
                return;
            
            // A null exception logs the formatted message alone. Otherwise the exception's message
            // and stack trace follow on separate lines.
            var fullMessage = FormatMessage("ERROR", message, context);
            UnityEngine.Debug.LogError(
                Colorize(exception == null ? fullMessage : $"{fullMessage}\n{exception.Message}\n{exception.StackTrace}", "red")
            );
        }

        private static string FormatMessage(string level, object message, string context)
        {
            // A null message prints as "null" instead of throwing. With context: "[ObveRa]
            // [WARN] Player: low health". Without it: "[ObveRa] [WARN] low health".
            var messageStr = message?.ToString() ?? "null";
            
            if (!string.IsNullOrEmpty(context))
            {
                return $"{PREFIX} [{level}] {context}: {messageStr}";
            }
            
            return $"{PREFIX} [{level}] {messageStr}";
        }

        private static string Colorize(string message, string color)
        {
            return message;
        }

        #region Gizmo Drawing Methods

        /// <summary>
        /// Draws a line in the world for debugging. Only outputs in Editor (uses UnityEngine.Debug.DrawLine).
        /// </summary>
        /// <param name="from">Line start position.</param>
        /// <param name="to">Line end position.</param>
        /// <param name="color">Line color.</param>
        /// <param name="duration">Duration in seconds (0 = one frame).</param>
        [Conditional("UNITY_EDITOR")]
        public static void DrawLine(Vector3 from, Vector3 to, Color color, float duration = 0f)
        {
            // Calls to every drawing method in this region are removed outside the Editor, so they
            // cost nothing in player builds.
            UnityEngine.Debug.DrawLine(from, to, color, duration);
        }

        /// <summary>
        /// Draws a ray in the world for debugging. Only outputs in Editor (uses UnityEngine.Debug.DrawLine).
        /// </summary>
        /// <param name="origin">Ray origin.</param>
        /// <param name="direction">Ray direction.</param>
        /// <param name="color">Ray color.</param>
        /// <param name="duration">Duration in seconds.</param>
        [Conditional("UNITY_EDITOR")]
        public static void DrawRay(Vector3 origin, Vector3 direction, Color color, float duration = 0f)
        {
            // The direction is not normalized, so its length sets the drawn length.
            UnityEngine.Debug.DrawLine(origin, origin + direction, color, duration);
        }

        /// <summary>
        /// Draws a small cross marker at a position for debugging. Only outputs in Editor.
        /// </summary>
        /// <param name="position">Position to mark.</param>
        /// <param name="color">Marker color.</param>
        /// <param name="size">Size of the cross arms.</param>
        /// <param name="duration">Duration in seconds.</param>
        [Conditional("UNITY_EDITOR")]
        public static void DrawPoint(Vector3 position, Color color, float size = 0.1f, float duration = 0f)
        {
            // The arms follow world axes whatever the object's rotation. Each arm spans size in
            // total, half on each side of the position.
            var halfSize = size * 0.5f;
            UnityEngine.Debug.DrawLine(position - Vector3.right * halfSize, position + Vector3.right * halfSize, color, duration);
            UnityEngine.Debug.DrawLine(position - Vector3.up * halfSize, position + Vector3.up * halfSize, color, duration);
            UnityEngine.Debug.DrawLine(position - Vector3.forward * halfSize, position + Vector3.forward * halfSize, color, duration);
        }

        /// <summary>
        /// Draws a wireframe sphere using line segments. Only outputs in Editor (uses UnityEngine.Debug.DrawLine).
        /// </summary>
        /// <param name="center">Sphere center.</param>
        /// <param name="radius">Sphere radius.</param>
        /// <param name="color">Wire color.</param>
        /// <param name="duration">Duration in seconds.</param>
        /// <param name="segments">Number of arc segments (higher = smoother).</param>
        [Conditional("UNITY_EDITOR")]
        public static void DrawSphere(Vector3 center, float radius, Color color, float duration = 0f, int segments = 24)
        {
            // Draws three world-aligned great circles, in the XY, YZ and XZ planes. They do not
            // follow an object's rotation.
            DrawCircle(center, radius, Vector3.up, Vector3.right, color, duration, segments);
            DrawCircle(center, radius, Vector3.up, Vector3.forward, color, duration, segments);
            DrawCircle(center, radius, Vector3.right, Vector3.forward, color, duration, segments);
        }

        /// <summary>
        /// Draws a circle (wireframe) on a plane defined by two axes. Only outputs in Editor.
        /// </summary>
        /// <param name="center">Circle center.</param>
        /// <param name="radius">Circle radius.</param>
        /// <param name="axisA">First plane axis.</param>
        /// <param name="axisB">Second plane axis.</param>
        /// <param name="color">Circle color.</param>
        /// <param name="duration">Duration in seconds.</param>
        /// <param name="segments">Number of segments.</param>
        [Conditional("UNITY_EDITOR")]
        public static void DrawCircle(Vector3 center, float radius, Vector3 axisA, Vector3 axisB, Color color, float duration = 0f, int segments = 24)
        {
            // Fewer than three segments cannot enclose an area, so the count is raised to three.
            if (segments < 3) segments = 3;

            // The axes are normalized but not made perpendicular. Non-perpendicular axes trace an
            // ellipse.
            var a = axisA.normalized;
            var b = axisB.normalized;
            var prev = center + a * radius;

            // Starting from the point at angle 0 and ending at 2π closes the loop. With 24
            // segments, each step is 15°.
            for (int i = 1; i <= segments; i++)
            {
                var angle = (i / (float)segments) * Mathf.PI * 2f;
                var next = center + (a * Mathf.Cos(angle) + b * Mathf.Sin(angle)) * radius;
                UnityEngine.Debug.DrawLine(prev, next, color, duration);
                prev = next;
            }
        }

        [Conditional("UNITY_EDITOR")]
        public static void DrawBox(Vector3 center, Vector3 size, Color color, float duration = 0f)
        {
        }

        /// <summary>
        /// Draws a direction arrow from a point. Only outputs in Editor (uses UnityEngine.Debug.DrawLine).
        /// </summary>
        /// <param name="from">Arrow start position.</param>
        /// <param name="to">Arrow end position (tip).</param>
        /// <param name="color">Arrow color.</param>
        /// <param name="duration">Duration in seconds.</param>
        /// <param name="headSize">Length of the arrowhead arms.</param>
        /// <param name="headAngle">Angle of the arrowhead arms in degrees.</param>
        [Conditional("UNITY_EDITOR")]
        public static void DrawArrow(Vector3 from, Vector3 to, Color color, float duration = 0f, float headSize = 0.15f, float headAngle = 25f)
        {
            UnityEngine.Debug.DrawLine(from, to, color, duration);

            var dir = to - from;
            var mag = dir.magnitude;
            // A near-zero length has no direction. The shaft is still drawn, but the head is
            // skipped to avoid dividing by zero.
            if (mag < 0.00001f) return;

            var dirNorm = dir / mag;

            // Find a perpendicular vector for arrowhead arms
            var perp = Mathf.Abs(Vector3.Dot(dirNorm, Vector3.up)) > 0.99f ? Vector3.right : Vector3.up;
            // Choosing right for a nearly vertical direction keeps this cross product from
            // collapsing toward zero.
            var right = Vector3.Cross(dirNorm, perp).normalized;
            // right and up are perpendicular to each other and to the shaft, so the four arms form
            // a cross-shaped head.
            var up = Vector3.Cross(dirNorm, right).normalized;

            var angleRad = headAngle * Mathf.Deg2Rad;
            // With the defaults (0.15, 25°), each arm reaches about 0.136 back along the shaft and
            // about 0.063 to the side.
            var backward = -dirNorm * (Mathf.Cos(angleRad) * headSize);
            var sideDist = Mathf.Sin(angleRad) * headSize;

            UnityEngine.Debug.DrawLine(to, to + backward + right * sideDist, color, duration);
            UnityEngine.Debug.DrawLine(to, to + backward - right * sideDist, color, duration);
            UnityEngine.Debug.DrawLine(to, to + backward + up * sideDist, color, duration);
            UnityEngine.Debug.DrawLine(to, to + backward - up * sideDist, color, duration);
        }

        /// <summary>
        /// 2D version (Vector2) of DrawArrow for 2D games.
        /// </summary>
        [Conditional("UNITY_EDITOR")]
        public static void DrawArrow(Vector2 from, Vector2 to, Color color, float duration = 0f, float headSize = 0.15f, float headAngle = 25f)
        {
            // Intentionally empty - 3D version should be used for colored debug.
        }

        /// <summary>
        /// Draws an arbitrarily rotated wireframe box. Only outputs in Editor (uses UnityEngine.Debug.DrawLine).
        /// </summary>
        /// <param name="center">Box center.</param>
        /// <param name="size">Box dimensions (local).</param>
        /// <param name="rotation">Rotation quaternion.</param>
        /// <param name="color">Wire color.</param>
        /// <param name="duration">Duration in seconds.</param>
        [Conditional("UNITY_EDITOR")]
        public static void DrawBox(Vector3 center, Vector3 size, Quaternion rotation, Color color, float duration = 0f)
        {
            // Corners c0–c3 form the -y face and c4–c7 the +y face, in the same winding. The
            // rotation is applied about center.
            var half = size * 0.5f;
            var c0 = center + rotation * new Vector3(-half.x, -half.y, -half.z);
            var c1 = center + rotation * new Vector3(half.x, -half.y, -half.z);
            var c2 = center + rotation * new Vector3(half.x, -half.y, half.z);
            var c3 = center + rotation * new Vector3(-half.x, -half.y, half.z);
            var c4 = center + rotation * new Vector3(-half.x, half.y, -half.z);
            var c5 = center + rotation * new Vector3(half.x, half.y, -half.z);
            var c6 = center + rotation * new Vector3(half.x, half.y, half.z);
            var c7 = center + rotation * new Vector3(-half.x, half.y, half.z);

            // Draws four edges per face, then four verticals joining matching corners, twelve
            // edges in all.
            UnityEngine.Debug.DrawLine(c0, c1, color, duration);
            UnityEngine.Debug.DrawLine(c1, c2, color, duration);
            UnityEngine.Debug.DrawLine(c2, c3, color, duration);
            UnityEngine.Debug.DrawLine(c3, c0, color, duration);
            UnityEngine.Debug.DrawLine(c4, c5, color, duration);
            UnityEngine.Debug.DrawLine(c5, c6, color, duration);
            UnityEngine.Debug.DrawLine(c6, c7, color, duration);
            UnityEngine.Debug.DrawLine(c7, c4, color, duration);
            UnityEngine.Debug.DrawLine(c0, c4, color, duration);
            UnityEngine.Debug.DrawLine(c1, c5, color, duration);
            UnityEngine.Debug.DrawLine(c2, c6, color, duration);
            UnityEngine.Debug.DrawLine(c3, c7, color, duration);
        }

        #endregion
    }
}
