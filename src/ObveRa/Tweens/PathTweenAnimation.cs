/*
 * Moves its object along a list of waypoints with a DOTween path tween, in local or world space.
 * Each waypoint is either a fixed vector or a transform that is read when the path is built.
 * ResolveWaypoints turns the list into positions, both for the tween and for snapping the object
 * to the first point. Context menu helpers edit the list in the editor.
 */
using DG.Tweening;
using ObveRa.Utils;
using UnityEngine;

namespace ObveRa.Tweens
{
    public class PathTweenAnimation : TweenAnimation
    {
        [System.Serializable]
        public class Waypoint
        {
            public enum SourceMode
            {
                Position,
                Transform
            }

            public SourceMode mode;
            public Vector3 position = Vector3.zero;
            public Transform target;

            /// <summary>
            /// A Transform-mode waypoint with a target uses the target's current world position,
            /// converted into the parent's space in local mode; with no target it falls back to the
            /// stored position.
            /// </summary>
            public Vector3 Resolve(bool isLocal, Transform parent)
            {
                if (mode == SourceMode.Transform && target != null)
                {
                    if (isLocal && parent != null)
                        return parent.InverseTransformPoint(target.position);

                    return target.position;
                }

                return position;
            }
        }

        [Header("Space")]
        [SerializeField] private bool isLocal = true;

        [Header("Path")]
        [SerializeField] private Waypoint[] waypoints = new Waypoint[0];
        [SerializeField] private PathType pathType = PathType.Linear;
        [SerializeField] private PathMode pathMode = PathMode.Full3D;
        [Tooltip("Curve resolution — only relevant for CatmullRom path type")]
        [SerializeField] private int resolution = 10;
        [Tooltip("Automatically connects the last waypoint back to the first (closed loop)")]
        [SerializeField] private bool closePath = false;

        [Header("Orient To Path")]
        [Tooltip("Rotates the object to face the direction of movement")]
        [SerializeField] private bool orientToPath = false;
        [SerializeField] private float lookAhead = 0f;
        [SerializeField] private Vector3 forwardAxis = Vector3.forward;
        [SerializeField] private Vector3 upAxis = Vector3.up;

        protected override Tweener CreateTween()
        {
            // Resolving here rather than caching means moved target transforms are picked up on
            // each Play.
            var wps = ResolveWaypoints();
            if (wps == null || wps.Length == 0)
            {
                GameLogger.Warning("PathTweenAnimation: no waypoints defined, tween skipped.");
                // Returning null makes the base Play skip the shared settings and the OnPlay
                // event.
                return null;
            }

            var tween = isLocal
                ? transform.DOLocalPath(wps, duration, pathType, pathMode, resolution)
                : transform.DOPath(wps, duration, pathType, pathMode, resolution);

            if (closePath)
                tween.SetOptions(true);

            if (orientToPath)
                tween.SetLookAt(lookAhead, forwardAxis, upAxis);

            return tween;
        }

        protected override void ApplyStartValues()
        {
            var wps = ResolveWaypoints();
            if (wps == null || wps.Length == 0) return;

            // Placing the object on the first waypoint lets the path tween begin without a jump.
            if (isLocal)
                transform.localPosition = wps[0];
            else
                transform.position = wps[0];
        }

        // ── Helpers ───────────────────────────────────────────────────────

        private Vector3[] ResolveWaypoints()
        {
            if (waypoints == null || waypoints.Length == 0) return null;

            // The parent is only needed to convert target transforms into local space.
            var parent = isLocal ? transform.parent : null;
            var positions = new Vector3[waypoints.Length];

            for (int i = 0; i < waypoints.Length; i++)
                positions[i] = waypoints[i].Resolve(isLocal, parent);

            return positions;
        }

        // ── Context Menu Helpers ──────────────────────────────────────────

        [ContextMenu("Add Current Position As Waypoint")]
        private void AddCurrentPositionAsWaypoint()
        {
            var wp = new Waypoint { mode = Waypoint.SourceMode.Position };
            // The captured position uses the same space as the tween, matching what Resolve
            // returns in Position mode.
            wp.position = isLocal ? transform.localPosition : transform.position;
            var list = new System.Collections.Generic.List<Waypoint>(waypoints ?? new Waypoint[0]);
            list.Add(wp);
            waypoints = list.ToArray();
        }

        [ContextMenu("Remove Last Waypoint")]
        private void RemoveLastWaypoint()
        {
            if (waypoints == null || waypoints.Length == 0) return;
            var list = new System.Collections.Generic.List<Waypoint>(waypoints);
            list.RemoveAt(list.Count - 1);
            waypoints = list.ToArray();
        }

        [ContextMenu("Clear All Waypoints")]
        private void ClearAllWaypoints()
        {
            waypoints = new Waypoint[0];
        }
    }
}
