/*
 * Keeps a host-side registry of checkpoint, team-spawn and finish transforms, filled by
 * LevelDefinition.Apply, and answers spawn and respawn queries by projecting an anchor onto a
 * nearby surface. Checkpoints and spawns are id-indexed lists that grow with null gaps.
 * TryGetSafeRespawnPose walks back to earlier checkpoints, then falls back to team spawns.
 * ReportFinish counts finishers to assign ranks and passes each one to the active mode's rules;
 * the count restarts only through ResetFinishCounter or ResetRegistry.
 */
using System.Collections.Generic;
using TalbeRen.Boats;
using UnityEngine;

namespace TalbeRen.Track
{
    /// <summary>
    /// Host-side yarÄ±ÅŸ durumu (sahnede TEK).
    /// </summary>
    [DisallowMultipleComponent]
    public class RaceTrack : MonoBehaviour
    {
        /// <summary>
        /// Awake sets this to the newest instance. OnDestroy clears it only if it still points
        /// here, so a replacement instance is not cleared by an older one.
        /// </summary>
        public static RaceTrack Instance { get; private set; }

        private readonly List<Transform> _checkpoints = new List<Transform>();
        private readonly List<Transform> _teamSpawns = new List<Transform>();
        private Transform _finish;

        private const float RespawnProbeUp = 8.0f;
        /// <summary>
        /// A ray starts 8 above the anchor and is 20 long, so it reaches 12 below the anchor,
        /// matching MaxRespawnSurfaceBelow.
        /// </summary>
        private const float RespawnProbeDistance = 20.0f;
        private const float MaxRespawnSurfaceAbove = 6.0f;
        private const float MaxRespawnSurfaceBelow = 12.0f;
        /// <summary>
        /// Requiring normal.y of at least 0.55 rejects surfaces steeper than about 56.6 degrees.
        /// </summary>
        private const float MinRespawnSurfaceUpDot = 0.55f;
        /// <summary>
        /// These are offsets along the anchor's right and forward axes, tried in order: centre, a
        /// 1.5 ring, then the axes at 3 and at 5. The first offset with a valid hit wins, so
        /// positions near the anchor come first.
        /// </summary>
        private static readonly Vector2[] RespawnProbeOffsets =
        {
            Vector2.zero,
            new Vector2(0f, 1.5f), new Vector2(0f, -1.5f),
            new Vector2(1.5f, 0f), new Vector2(-1.5f, 0f),
            new Vector2(1.5f, 1.5f), new Vector2(-1.5f, 1.5f),
            new Vector2(1.5f, -1.5f), new Vector2(-1.5f, -1.5f),
            new Vector2(0f, 3f), new Vector2(0f, -3f),
            new Vector2(3f, 0f), new Vector2(-3f, 0f),
            new Vector2(0f, 5f), new Vector2(0f, -5f),
            new Vector2(5f, 0f), new Vector2(-5f, 0f),
        };
        /// <summary>
        /// A shared buffer avoids allocating on each probe. Any hits beyond 32 on one ray are
        /// dropped by RaycastNonAlloc.
        /// </summary>
        private readonly RaycastHit[] _respawnHits = new RaycastHit[32];

        public int CheckpointCount => _checkpoints.Count;
        public Transform FinishPoint => _finish;

        // TakÄ±m spawn'larÄ± (host kayÄ±t eder).
        public void RegisterTeamSpawn(int teamId, Transform t)
        {
            while (_teamSpawns.Count <= teamId) _teamSpawns.Add(null);
            // Registering id 3 on an empty list gives [null, null, null, t]. A duplicate id
            // overwrites the earlier entry.
            _teamSpawns[teamId] = t;
        }
        public Transform GetTeamSpawn(int teamId)
        {
            if (teamId < 0 || teamId >= _teamSpawns.Count) return null;
            return _teamSpawns[teamId];
        }

        public bool TryGetTeamSpawnPose(int teamId, float lift, out Vector3 position, out Quaternion rotation)
        {
            position = default;
            rotation = Quaternion.identity;
            Transform anchor = GetTeamSpawn(teamId);
            if (anchor == null) return false;
            rotation = anchor.rotation;
            // On failure the raw anchor position, without lift, is still returned along with
            // false.
            if (!TryProjectToRespawnSurface(anchor, out Vector3 surface))
            {
                position = anchor.position;
                return false;
            }
            position = surface + Vector3.up * lift;
            return true;
        }

        private void Awake() { Instance = this; }
        private void OnDestroy() { if (Instance == this) Instance = null; }

        /// <summary>Host'ta bitiÅŸ sÄ±rasÄ±nÄ± sÄ±fÄ±rla.</summary>
        public void ResetFinishCounter() => _hostFinishedCount = 0;

        public void ResetRegistry()
        {
            _checkpoints.Clear();
            _teamSpawns.Clear();
            _finish = null;
            _hostFinishedCount = 0;
        }

        // SayÄ± = en bÃ¼yÃ¼k id + 1 (indeksli diziye geniÅŸlet, gap null).
        public void RegisterCheckpoint(int id, Transform t)
        {
            while (_checkpoints.Count <= id) _checkpoints.Add(null);
            _checkpoints[id] = t;
        }
        public void RegisterFinish(Transform t) { _finish = t; }
        public Transform GetCheckpoint(int id)
        {
            if (_checkpoints.Count == 0) return null;
            // The id is clamped, then the search walks down to the nearest non-null entry. For [A,
            // null, C]: id 1 gives A, id 9 gives C, and id -2 gives A.
            for (int i = Mathf.Clamp(id, 0, _checkpoints.Count - 1); i >= 0; i--)
                if (_checkpoints[i] != null) return _checkpoints[i];
            return null;
        }

        public bool TryGetSafeRespawnPose(int checkpointId, float lift, out Vector3 position, out Quaternion rotation)
        {
            Transform anchor = GetCheckpoint(checkpointId);
            // This fallback pose is what the caller gets if every probe below fails.
            position = anchor != null ? anchor.position + Vector3.up * lift : new Vector3(0, lift, 0);
            rotation = anchor != null ? anchor.rotation : Quaternion.identity;

            // An empty list makes the start index -1, so the loop is skipped.
            for (int i = Mathf.Min(Mathf.Max(checkpointId, 0), _checkpoints.Count - 1); i >= 0; i--)
            {
                Transform checkpoint = _checkpoints[i];
                if (checkpoint == null) continue;
                if (!TryProjectToRespawnSurface(checkpoint, out Vector3 surface)) continue;
                position = surface + Vector3.up * lift;
                rotation = checkpoint.rotation;
                return true;
            }

            for (int i = 0; i < _teamSpawns.Count; i++)
            {
                Transform spawn = _teamSpawns[i];
                if (spawn == null) continue;
                if (!TryProjectToRespawnSurface(spawn, out Vector3 surface)) continue;
                position = surface + Vector3.up * lift;
                rotation = spawn.rotation;
                return true;
            }
            return false;
        }

        private bool TryProjectToRespawnSurface(Transform anchor, out Vector3 surfacePoint)
        {
            surfacePoint = default;
            // Limits hits to colliders under the anchor's own level, so colliders outside it can't
            // catch the probe.
            LevelDefinition current = anchor.GetComponentInParent<LevelDefinition>();
            foreach (Vector2 offset in RespawnProbeOffsets)
            {
                Vector3 origin = anchor.position + anchor.right * offset.x + anchor.forward * offset.y + Vector3.up * RespawnProbeUp;
                int count = Physics.RaycastNonAlloc(origin, Vector3.down, _respawnHits, RespawnProbeDistance,
                    Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
                bool found = false;
                float bestVertical = float.PositiveInfinity;
                Vector3 bestPoint = default;
                for (int i = 0; i < count; i++)
                {
                    RaycastHit hit = _respawnHits[i];
                    Collider c = hit.collider;
                    // The filters reject disabled or inactive colliders, steep surfaces, hits
                    // outside the window from 6 above to 12 below, rigidbody-attached colliders,
                    // barriers, and colliders outside the level.
                    if (c == null || !c.enabled || !c.gameObject.activeInHierarchy) continue;
                    if (hit.normal.y < MinRespawnSurfaceUpDot) continue;
                    if (hit.point.y > anchor.position.y + MaxRespawnSurfaceAbove) continue;
                    if (hit.point.y < anchor.position.y - MaxRespawnSurfaceBelow) continue;
                    if (c.attachedRigidbody != null) continue;
                    if (c.GetComponentInParent<BarrierKill>() != null) continue;
                    if (current != null && !c.transform.IsChildOf(current.transform)) continue;

                    // The hit closest in height to the anchor wins, not the first one. A roof 5
                    // above loses to a road 1 below.
                    float vertical = Mathf.Abs(hit.point.y - anchor.position.y);
                    if (vertical >= bestVertical) continue;
                    bestVertical = vertical;
                    bestPoint = hit.point;
                    found = true;
                }
                if (found)
                {
                    surfacePoint = bestPoint;
                    return true;
                }
            }
            return false;
        }

        // ---- SUNUCU-OTORÄ°TELÄ° FINISH ----
        private int _hostFinishedCount = 0;

        // HOST (server) â€” yalnÄ±z host karar verir.
        public void ReportFinish(NetworkBoat boat)
        {
            // Null boats, boats not server-initialized, and boats already ranked are ignored, so a
            // repeated report never changes a rank.
            if (boat == null || !boat.IsServerInitialized || boat.FinishRank != 0) return;
            Networking.RaceState raceInfo = Networking.RaceState.Instance;
            if (StudyMapCatalog.Sprint(raceInfo) && !StudySprintRace.CanFinish(boat, this)) return;
            // Ranks start at 1.
            _hostFinishedCount++;
            boat.SetFinished(_hostFinishedCount);
            Networking.RaceState r = Networking.RaceState.Instance;
            if (r != null)
            {
                // Parkour is checked before race. If neither flag is set, only the rank is
                // recorded.
                if (r.IsParkour) Modes.ParkurRules.Instance?.OnBoatFinished(boat, _hostFinishedCount);
                else if (r.IsRace) Modes.YarisRules.Instance?.OnBoatFinished(boat, _hostFinishedCount);
            }
        }
    }
}
