/*
 * Value helpers for Unity vectors: component-wise multiply and divide, random vectors within
 * symmetric ranges, nearest and farthest picks from a list, axis replacement and offset, and
 * conversions between Vector2 and the XZ plane of a Vector3. Every method returns a new vector and
 * leaves its input unchanged, since vectors are structs passed by value. Random here is
 * UnityEngine.Random, so results follow Unity's shared random state.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ObveRa.Utils
{
    public static class VectorExtensions
    {
        /// <summary>
        /// Multiplies each component separately; it is neither a dot nor a cross product. Example:
        /// (1,2,3) times (2,2,0) is (2,4,0).
        /// </summary>
        public static Vector3 Multiply(this Vector3 a, Vector3 b)
        {
            return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        }

        public static Vector2 Multiply(this Vector2 a, Vector2 b)
        {
            return new Vector2(a.x * b.x, a.y * b.y);
        }

        /// <summary>
        /// Float division per component, so a zero component in b gives infinity or NaN in that
        /// component.
        /// </summary>
        public static Vector3 Divide(this Vector3 a, Vector3 b)
        {
            return new Vector3(a.x / b.x, a.y / b.y, a.z / b.z);
        }

        public static Vector2 Divide(this Vector2 a, Vector2 b)
        {
            return new Vector2(a.x / b.x, a.y / b.y);
        }

        public static Vector2 GetRandomVector2(float range)
        {
            // Each axis is drawn on its own from -range to range, both ends inclusive for Unity's
            // float Range, so results fill a square, not a circle.
            float randomX = Random.Range(-range, range);
            float randomY = Random.Range(-range, range);
            return new Vector2(randomX, randomY);
        }

        public static Vector2 GetRandomVector2(float rangeX, float rangeY)
        {
            float randomX = Random.Range(-rangeX, rangeX);
            float randomY = Random.Range(-rangeY, rangeY);
            return new Vector2(randomX, randomY);
        }

        public static Vector2 GetRandomVector2(Vector2 range)
        {
            float randomX = Random.Range(-range.x, range.x);
            float randomY = Random.Range(-range.y, range.y);
            return new Vector2(randomX, randomY);
        }

        public static Vector3 GetRandomVector3(float range)
        {
            float randomX = Random.Range(-range, range);
            float randomY = Random.Range(-range, range);
            float randomZ = Random.Range(-range, range);
            return new Vector3(randomX, randomY, randomZ);
        }

        public static Vector3 GetRandomVector3(float rangeX, float rangeY, float rangeZ)
        {
            float randomX = Random.Range(-rangeX, rangeX);
            float randomY = Random.Range(-rangeY, rangeY);
            float randomZ = Random.Range(-rangeZ, rangeZ);
            return new Vector3(randomX, randomY, randomZ);
        }

        public static Vector3 GetRandomVector3(Vector3 range)
        {
            float randomX = Random.Range(-range.x, range.x);
            float randomY = Random.Range(-range.y, range.y);
            float randomZ = Random.Range(-range.z, range.z);
            return new Vector3(randomX, randomY, randomZ);
        }

        /// <summary>
        /// Not an extension method, so call it as VectorExtensions.GetClosest. A null or empty list
        /// returns Vector3.zero, which cannot be told apart from a real zero element.
        /// </summary>
        public static Vector3 GetClosest(IList<Vector3> vectors, Vector3 target)
        {
            if (vectors == null || vectors.Count == 0)
                return Vector3.zero;

            // Seeding with the first element means the loop compares it against itself once. When
            // distances are equal, the earliest element wins.
            Vector3 closest = vectors[0];
            float closestDistance = Vector3.Distance(target, closest);

            foreach (var v in vectors)
            {
                float dist = Vector3.Distance(target, v);
                if (dist < closestDistance)
                {
                    closestDistance = dist;
                    closest = v;
                }
            }

            return closest;
        }

        public static Vector3 GetFarthest(IList<Vector3> vectors, Vector3 target)
        {
            if (vectors == null || vectors.Count == 0)
                return Vector3.zero;

            // If every element lies exactly at target, no distance exceeds 0 and the first element
            // is returned.
            Vector3 farthest = vectors[0];
            float maxDistance = 0;

            foreach (var v in vectors)
            {
                float dist = Vector3.Distance(target, v);
                if (dist > maxDistance)
                {
                    maxDistance = dist;
                    farthest = v;
                }
            }

            return farthest;
        }

        /// <summary>
        /// Returns a copy with x replaced, which the caller must assign back, as
        /// TransformExtensions does.
        /// </summary>
        public static Vector3 SetX(this Vector3 vector, float newX)
        {
            return new Vector3(newX, vector.y, vector.z);
        }

        public static Vector3 SetY(this Vector3 vector, float newY)
        {
            return new Vector3(vector.x, newY, vector.z);
        }

        public static Vector3 SetZ(this Vector3 vector, float newZ)
        {
            return new Vector3(vector.x, vector.y, newZ);
        }

        /// <summary>
        /// Example: (1,2,3).AddX(4) gives (5,2,3).
        /// </summary>
        public static Vector3 AddX(this Vector3 vector, float addAmount)
        {
            return new Vector3(vector.x + addAmount, vector.y, vector.z);
        }
        public static Vector3 AddY(this Vector3 vector, float addAmount)
        {
            return new Vector3(vector.x, vector.y + addAmount, vector.z);
        }

        public static Vector3 AddZ(this Vector3 vector, float addAmount)
        {
            return new Vector3(vector.x, vector.y, vector.z + addAmount);
        }

        /// <summary>
        /// Wandelt Vector2 in Vector3 als XOY
        /// </summary>
        public static Vector3 ToXOY(this Vector2 vector)
        {
            // The Vector2's y becomes the Vector3's z, placing the 2D point on the horizontal
            // plane at height 0.
            return new Vector3(vector.x, 0f, vector.y);
        }

        /// <summary>
        /// Wandelt Vector2 in Vector3 als XYZ
        /// </summary>
        public static Vector3 ToXYZ(this Vector2 vector)
        {
            return new Vector3(vector.x, vector.y, 0f);
        }

        /// <summary>
        /// Erstellt eine Vector2 aus den X und Z Achsen von einem Vector3
        /// </summary>
        public static Vector2 GetXZ(this Vector3 vector)
        {
            // The reverse of ToXOY: y is dropped and z becomes the 2D y.
            return new Vector2(vector.x, vector.z);
        }

        /// <summary>
        /// Setzt die X und Z Achsen in Vector
        /// </summary>
        public static Vector3 SetXZ(this Vector3 vector, float newX, float newZ)
        {
            return new Vector3(newX, vector.y, newZ);
        }

        /// <summary>
        /// Setzt x = xz.x und z = xz.y
        /// </summary>
        public static Vector3 SetXZ(this Vector3 vector, Vector2 xz)
        {
            return new Vector3(xz.x, vector.y, xz.y);
        }
    }
}
