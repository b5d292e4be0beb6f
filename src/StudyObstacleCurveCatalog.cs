/*
 * Plays back animation curves stored in a catalog asset loaded from Resources, setting transforms
 * directly rather than through an Animator. Create finds the entry for a clip and builds a Player,
 * which maps each channel path to a transform under the root; the player is dropped if any path
 * stays unresolved. Sample evaluates every channel at a given time, writes per-axis values into
 * buffers seeded from the current local transform, and applies only the properties that some
 * channel touched.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public sealed class StudyObstacleCurveCatalog : ScriptableObject
{
    /// <summary>
    /// Path is relative to the root, and an empty path means the root itself; property selects a
    /// local position, scale, rotation or euler component by its prefix and axis suffix.
    /// </summary>
    [Serializable] public class Channel { public string path, property; public AnimationCurve curve; }
    [Serializable] public class Entry { public AnimationClip clip; public Channel[] channels; }
    public Entry[] entries;

    public static Player Create(AnimationClip clip, Transform root)
    {
        var catalog = Resources.Load<StudyObstacleCurveCatalog>("ObstacleMotionCurves");
        if (!catalog) return null;
        // Only the first entry for this clip is used, and a player with any unresolved node is
        // discarded.
        foreach (var entry in catalog.entries) if (entry.clip == clip) { var player = new Player(entry, root); return player.Resolved ? player : null; }
        return null;
    }

    public sealed class Player
    {
        readonly Entry entry;
        readonly Transform[] nodes;
        readonly int[] nodeIds;
        readonly Vector3[] positions, scales, eulers;
        readonly Quaternion[] rotations;
        readonly bool[] hasPosition, hasScale, hasRotation, hasEuler;

        /// <summary>
        /// False when there are no channels, or when any path failed to resolve.
        /// </summary>
        public bool Resolved { get { return nodes.Length > 0 && Array.TrueForAll(nodes, node => node); } }
        public Player(Entry entry, Transform root)
        {
            this.entry = entry;
            var uniquePaths = new List<string>();
            nodeIds = new int[entry.channels.Length];
            for (int i = 0; i < nodeIds.Length; i++)
            {
                string path = entry.channels[i].path;
                if (!uniquePaths.Contains(path)) uniquePaths.Add(path);
                // Channels with the same path share one node slot: for example, paths a, b, a give
                // nodeIds 0, 1, 0 and two nodes.
                nodeIds[i] = uniquePaths.IndexOf(path);
            }
            int count = uniquePaths.Count;
            nodes = new Transform[count]; positions = new Vector3[count]; scales = new Vector3[count]; eulers = new Vector3[count]; rotations = new Quaternion[count];
            hasPosition = new bool[count]; hasScale = new bool[count]; hasRotation = new bool[count]; hasEuler = new bool[count];
            for (int i = 0; i < count; i++) nodes[i] = Resolve(root, uniquePaths[i]);
        }

        static Transform Resolve(Transform root, string path)
        {
            if (string.IsNullOrEmpty(path)) return root;
            Transform exact = root.Find(path);
            if (exact) return exact;
            // When an exact lookup fails, each descendant is matched by the Animator.StringToHash
            // of its root-relative path. A name of the form path_0x followed by hex carries that
            // hash directly, read up to the next underscore; hex that does not parse gives null.
            uint hash = (uint)Animator.StringToHash(path);
            if (path.StartsWith("path_0x"))
            {
                int end = path.IndexOf('_', 7);
                if (end < 0) end = path.Length;
                if (!uint.TryParse(path.Substring(7, end - 7), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out hash)) return null;
            }
            foreach (Transform candidate in root.GetComponentsInChildren<Transform>(true))
            {
                string candidatePath = "";
                // Joins names with slashes from the candidate upward, stopping before root, so the
                // root itself gets an empty path.
                for (Transform current = candidate; current && current != root; current = current.parent)
                    candidatePath = current.name + (candidatePath.Length == 0 ? "" : "/" + candidatePath);
                if (Animator.StringToHash(candidatePath) == (int)hash) return candidate;
            }
            return null;
        }

        public void Sample(float time)
        {
            // The buffers start from the current local values, so a channel that sets only some
            // axes leaves the other axes as they were.
            for (int i = 0; i < nodes.Length; i++)
                if (nodes[i]) { positions[i] = nodes[i].localPosition; scales[i] = nodes[i].localScale; rotations[i] = nodes[i].localRotation; eulers[i] = nodes[i].localEulerAngles; }
            for (int i = 0; i < nodeIds.Length; i++)
            {
                int node = nodeIds[i]; if (!nodes[node]) continue;
                var channel = entry.channels[i];
                float value = channel.curve.Evaluate(time);
                string property = channel.property;
                // A property with no .x, .y or .z suffix maps to 3, the quaternion's w slot;
                // position, scale and euler channels skip that axis.
                int axis = property.EndsWith(".x") ? 0 : property.EndsWith(".y") ? 1 : property.EndsWith(".z") ? 2 : 3;
                if (property.StartsWith("m_LocalRotation")) { rotations[node][axis] = value; hasRotation[node] = true; }
                else if (property.StartsWith("m_LocalPosition") && axis < 3) { positions[node][axis] = value; hasPosition[node] = true; }
                else if (property.StartsWith("m_LocalScale") && axis < 3) { scales[node][axis] = value; hasScale[node] = true; }
                else if (property.Contains("Euler") && axis < 3) { eulers[node][axis] = value; hasEuler[node] = true; }
            }
            for (int i = 0; i < nodes.Length; i++)
            {
                Transform target = nodes[i]; if (!target) continue;
                if (hasPosition[i]) target.localPosition = positions[i];
                if (hasScale[i]) target.localScale = scales[i];
                // Quaternion channels win over euler channels for the same node; normalizing turns
                // the separately evaluated components into a valid rotation.
                if (hasRotation[i]) target.localRotation = rotations[i].normalized;
                else if (hasEuler[i]) target.localEulerAngles = eulers[i];
            }
        }
    }
}
