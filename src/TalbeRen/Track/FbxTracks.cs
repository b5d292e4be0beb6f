/*
 * Holds the layout data for three FBX maps and an arena as plain constants: checkpoint and
 * item-box points as 2D FBX XZ coordinates, a scale and road heights per map, and the arena's goal
 * and floor sizes. World turns a 2D point into a world position at a given scale and height.
 * Heading gives the facing along a checkpoint path. ArenaBoatSpawn and ArenaGoalCenter place boats
 * and goals in the arena.
 */
using UnityEngine;

namespace TalbeRen.Track
{
    /// <summary>Track/arena layouts from the map FBXs — single source of truth.</summary>
    public static class FbxTracks
    {
        // One FBX unit = 4m at the arena scale.
        public const float ArenaScale = 4f;
        /// <summary>
        /// Goal and floor values here are in FBX units; ArenaGoalCenter multiplies ArenaGoalX by
        /// ArenaScale, giving world X ±77.2.
        /// </summary>
        public const float ArenaGoalX = 19.3f;
        public const float ArenaGoalHalfX = 0.8f;
        public const float ArenaGoalHalfZ = 4f;
        public const float ArenaFloorHalfX = 19.5f;
        public const float ArenaFloorHalfZ = 11.5f;
        public const float ArenaWallHeight = 6f;
        public const float ArenaWallThick = 2f;
        /// <summary>
        /// Full goal box in world units: X = 0.8·2·4 = 6.4 and Z = 4·2·4 = 32, with a fixed height
        /// of 8.
        /// </summary>
        public static Vector3 ArenaGoalSize => new Vector3(ArenaGoalHalfX * 2f * ArenaScale, 8f, ArenaGoalHalfZ * 2f * ArenaScale);

        /// <summary>Spawn spread along Z through the arena centre.</summary>
        public static Vector3 ArenaBoatSpawn(int boatIndex, int boatCount)
        {
            var basePos = new Vector3(0f, 2.5f, 0f);
            // A single boat (or a count of zero or less) spawns at the centre, which also avoids
            // dividing by zero below.
            if (boatCount <= 1) return basePos;
            const float SpreadRange = 28f;
            // t runs from 0 to 1 over the indices, so the offsets span −14…+14 on Z; for 3 boats
            // that gives Z = −14, 0, 14. The spread is not multiplied by ArenaScale.
            float t = (float)boatIndex / (boatCount - 1);
            return basePos + new Vector3(0, 0, (t - 0.5f) * SpreadRange);
        }

        /// <summary>
        /// Team 0's goal is at negative X and every other team's is at positive X, e.g. team 1 →
        /// (77.2, 2, 0).
        /// </summary>
        public static Vector3 ArenaGoalCenter(int ownerTeam) =>
            new Vector3((ownerTeam == 0 ? -ArenaGoalX : ArenaGoalX) * ArenaScale, 2f, 0f);

        /// <summary>FBX XZ → world at scale s, y = road height: X=right, Z=forward.</summary>
        public static Vector3 World(Vector2 p, float scale, float y) => new Vector3(p.x * scale, y, p.y * scale);

        public static Quaternion Heading(Vector2[] pts, int i, bool looping)
        {
            int n = pts.Length;
            if (n < 2) return Quaternion.identity;
            Vector2 a, b;
            // Normally faces from point i to i+1. The last point faces back toward point 0 on
            // looping paths; on open paths it reuses the final segment's direction.
            if (i + 1 < n) { a = pts[i]; b = pts[i + 1]; }
            else if (looping) { a = pts[i]; b = pts[0]; }
            else { a = pts[n - 2]; b = pts[n - 1]; }
            Vector2 d = b - a;
            // Segments with a squared length under 0.0001 have no usable direction, so identity is
            // returned, as it is for paths with fewer than two points.
            if (d.sqrMagnitude < 0.0001f) return Quaternion.identity;
            return Quaternion.LookRotation(new Vector3(d.x, 0f, d.y).normalized, Vector3.up);
        }

        // --- RaceScene.fbx map. scale 2.5 ---
        public const float RaceSceneScale = 2.5f;
        public const float RaceSceneRoadMaxY = 0.3f;
        public const float RaceSceneRoadY = 0.12f;
        /// <summary>
        /// 14 checkpoints; at RaceSceneScale the first, (−29.5, −7), lands at world X −73.75, Z
        /// −17.5.
        /// </summary>
        public static readonly Vector2[] RaceSceneCheckpoints =
        {
            new Vector2(-29.5f, -7f), new Vector2(-29.5f, 16f), new Vector2(-29.5f, 40f),
            new Vector2(-14f, 48f), new Vector2(16f, 48f),
            new Vector2(44f, 42f), new Vector2(45f, 26f),
            new Vector2(30f, 19f), new Vector2(8f, 16f),
            new Vector2(3f, 0f), new Vector2(14f, -13f),
            new Vector2(20.5f, -30f), new Vector2(6f, -36f),
            new Vector2(-18f, -36f)
        };
        /// <summary>Item box rows of the RaceScene map, three boxes per row.</summary>
        public static readonly Vector2[] RaceSceneItemBoxes =
        {
            new Vector2(-32f, 28f), new Vector2(-29.5f, 28f), new Vector2(-27f, 28f),
            new Vector2(0f, 45f), new Vector2(0f, 48f), new Vector2(0f, 51f),
            new Vector2(42f, 34f), new Vector2(45f, 34f), new Vector2(48f, 34f),
            new Vector2(-6f, -39f), new Vector2(-6f, -36f), new Vector2(-6f, -33f)
        };

        // --- Level1.fbx. scale 2 ---
        public const float Level1Scale = 2f;
        public const float Level1RoadMaxY = 0.1f;
        public const float Level1RoadY = -0.16f;
        /// <summary>
        /// 12 checkpoints; at Level1Scale the first, (0.2, −3), becomes world X 0.4, Z −6.
        /// </summary>
        public static readonly Vector2[] Level1Checkpoints =
        {
            new Vector2(0.2f, -3f), new Vector2(0.2f, -15f), new Vector2(1.7f, -27f),
            new Vector2(4.7f, -44f), new Vector2(0f, -52f), new Vector2(-15f, -52f),
            new Vector2(-29f, -57f), new Vector2(-29f, -68f), new Vector2(-25f, -74f),
            new Vector2(-14f, -81f), new Vector2(-14f, -96f), new Vector2(-14f, -110f)
        };
        /// <summary>
        /// 10 boxes; only the rows at Z −10 and −90 hold three boxes, while the others stand alone
        /// or in a pair.
        /// </summary>
        public static readonly Vector2[] Level1ItemBoxes =
        {
            new Vector2(-3f, -10f), new Vector2(0.2f, -10f), new Vector2(3.5f, -10f),
            new Vector2(1.7f, -33f), new Vector2(-10f, -49f), new Vector2(-10f, -52f),
            new Vector2(-29f, -63f), new Vector2(-17f, -90f), new Vector2(-14f, -90f), new Vector2(-11f, -90f)
        };

        // --- parkur.fbx. scale 2 ---
        public const float ParkurScale = 2f;
        public const float ParkurRoadMaxY = 0.5f;
        public const float ParkurRoadY = 0f;
        /// <summary>
        /// 16 checkpoints; this map defines no item-box array here.
        /// </summary>
        public static readonly Vector2[] ParkurCheckpoints =
        {
            new Vector2(-8f, 11f), new Vector2(-2f, -35.5f), new Vector2(4f, -64f), new Vector2(-12.5f, -79f),
            new Vector2(17.5f, -77.5f), new Vector2(32.5f, -112f), new Vector2(46f, -73f), new Vector2(37f, -35.5f),
            new Vector2(89.5f, -35.5f), new Vector2(110.5f, -43f), new Vector2(131.5f, -44.5f), new Vector2(131.5f, -16f),
            new Vector2(157f, -1f), new Vector2(115f, 9.5f), new Vector2(88f, 11f), new Vector2(85f, 20f)
        };
    }
}
