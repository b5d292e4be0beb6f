/*
 * Extension helpers for Unity Transforms: resetting or copying world and local placement,
 * euler-angle overloads of the position-and-rotation setters, nearest and farthest searches over a
 * list, and single-axis setters for position and scale. The axis setters use
 * VectorExtensions.SetX, SetY and SetZ, which return changed copies that are then assigned back.
 */
using System.Collections.Generic;

using UnityEngine;

namespace ObveRa.Utils
{
    public static class TransformExtensions
    {
        public static void Reset(this Transform targetTra)
        {
            // With a Quaternion argument this binds to Transform's own instance method, because
            // instance methods take precedence over extensions. Scale is reset through localScale
            // because it is the only writable scale.
            targetTra.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            targetTra.localScale = Vector3.one;
        }

        public static void ResetLocal(this Transform targetTra)
        {
            targetTra.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
            targetTra.localScale = Vector3.one;
        }

        /// <summary>
        /// Position and rotation are copied in world space but scale is copied as localScale, so
        /// under parents with different scales the resulting world size can differ.
        /// </summary>
        public static void CopyTransform(this Transform transform, Transform target)
        {
            transform.SetPositionAndRotation(target.position, target.rotation);
            transform.localScale = target.localScale;
        }

        /// <summary>
        /// Takes euler angles in degrees. Unity's built-in overload takes a Quaternion, so the
        /// argument type decides which one runs.
        /// </summary>
        public static void SetPositionAndRotation(this Transform transform, Vector3 position, Vector3 rotation)
        {
            transform.position = position;
            transform.eulerAngles = rotation;
        }

        public static void SetPositionAndRotation(this Transform transform, Transform target)
        {
            transform.SetPositionAndRotation(target.position, target.rotation);
        }

        public static void SetLocalPositionAndRotation(this Transform transform, Vector3 Localposition, Vector3 localRotation)
        {
            transform.localPosition = Localposition;
            transform.localEulerAngles = localRotation;
        }

        public static void SetLocalPositionAndRotation(this Transform transform, Transform target)
        {
            // target.localRotation is a Quaternion, so this calls the built-in method instead of
            // recursing into the euler overload.
            transform.SetLocalPositionAndRotation(target.localPosition, target.localRotation);
        }

        public static Transform GetClosest(this IList<Transform> transforms, Transform target)
        {
            if (transforms == null || transforms.Count == 0)
                return null;

            Transform closest = null;
            // Starting at float.MaxValue ensures the first element is taken. When distances are
            // equal, the earlier element is kept.
            float closestDistance = float.MaxValue;

            foreach (var t in transforms)
            {
                float dist = Vector3.Distance(target.position, t.position);
                if (dist < closestDistance)
                {
                    closestDistance = dist;
                    closest = t;
                }
            }

            return closest;
        }

        public static Transform GetFarthest(this IList<Transform> transforms, Transform target)
        {
            if (transforms == null || transforms.Count == 0)
                return null;

            Transform farthest = null;
            float maxDiantance = 0;

            foreach (var t in transforms)
            {
                float dist = Vector3.Distance(target.position, t.position);
                if (dist > maxDiantance)
                {
                    maxDiantance = dist;
                    farthest = t;
                }
            }

            return farthest;
        }

        /// <summary>
        /// position returns a copy, so the changed vector must be assigned back for the transform
        /// to move.
        /// </summary>
        public static void SetPosX(this Transform transform, float newPosX)
            => transform.position = transform.position.SetX(newPosX);

        public static void SetPosY(this Transform transform, float newPosY)
            => transform.position = transform.position.SetY(newPosY);

        public static void SetPosZ(this Transform transform, float newPosZ)
            => transform.position = transform.position.SetZ(newPosZ);

        public static void SetLocalPosX(this Transform transform, float newPosX)
            => transform.localPosition = transform.localPosition.SetX(newPosX);

        public static void SetLocalPosY(this Transform transform, float newPosY)
            => transform.localPosition = transform.localPosition.SetY(newPosY);

        public static void SetLocalPosZ(this Transform transform, float newPosZ)
            => transform.localPosition = transform.localPosition.SetZ(newPosZ);

        /// <summary>
        /// The scale setters act on localScale, the only writable scale.
        /// </summary>
        public static void SetScaleX(this Transform transform, float newScaleX)
            => transform.localScale = transform.localScale.SetX(newScaleX);

        public static void SetScaleY(this Transform transform, float newScaleY)
            => transform.localScale = transform.localScale.SetY(newScaleY);

        public static void SetScaleZ(this Transform transform, float newScaleZ)
            => transform.localScale = transform.localScale.SetZ(newScaleZ);
    }
}
