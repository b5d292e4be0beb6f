/*
 * Turns trigger contacts into race events on the server. A touching collider is resolved to a
 * NetworkBoat through its rigidbody or parents. Checkpoint zones then record progress, subject to
 * competition gating. Kill zones respawn the boat at a checkpoint pose, and finish zones report
 * the boat to the track. Kill zones also act in OnTriggerStay, so a boat still inside once its
 * invulnerability ends is killed again.
 */
using TalbeRen.Boats;
using TalbeRen.Networking;
using UnityEngine;

namespace TalbeRen.Track
{
    /// <summary>
    /// Trigger de carrera: checkpoint, zona de muerte o meta. Al entrar un barco
    /// actúa solo en el servidor; la meta llama a <see cref="RaceTrack.ReportFinish"/>.
    /// </summary>
    [RequireComponent(typeof(Collider))]
    [DisallowMultipleComponent]
    public class RaceZone : MonoBehaviour
    {
        public enum ZoneKind
        {
            Checkpoint,
            Kill,
            Finish,
        }

        [SerializeField] ZoneKind _kind;
        /// <summary>
        /// Passed to PassCheckpoint and to the sprint gate, so it only matters for Checkpoint
        /// zones.
        /// </summary>
        [SerializeField] int _checkpointId;

        /// <summary>
        /// Seconds of invulnerability given on respawn. Respawn returns early while the boat is
        /// invulnerable, so this also spaces out the repeated kills that OnTriggerStay would
        /// otherwise fire every physics step.
        /// </summary>
        [SerializeField] float _respawnInvulnSec = 2f;

        public ZoneKind Kind => _kind;
        public int CheckpointId => _checkpointId;

        public void Configure(ZoneKind kind, int checkpointId)
        {
            _kind = kind;
            _checkpointId = checkpointId;
        }

        /// <summary>
        /// Prefers the NetworkBoat on the collider's attached rigidbody, which covers child
        /// colliders of a rigidbody boat. It falls back to searching parents when there is no
        /// rigidbody or the rigidbody has no NetworkBoat, and returns null for anything that is not
        /// a boat.
        /// </summary>
        static NetworkBoat BoatOf(Collider c)
        {
            var rb = c.attachedRigidbody;
            if (rb != null)
            {
                var b = rb.GetComponent<NetworkBoat>();
                if (b != null)
                    return b;
            }

            return c.GetComponentInParent<NetworkBoat>();
        }

        void OnTriggerEnter(Collider other)
        {
            var boat = BoatOf(other);
            // Non-boats and boats not initialized on the server are ignored, so zone effects only
            // run server side.
            if (boat == null || !boat.IsServerInitialized)
                return;

            switch (_kind)
            {
                case ZoneKind.Checkpoint:
                    var race = RaceState.Instance;
                    var looping = race != null && LevelBuilder.IsLoopingMap(race.MapId);
                    // With no track the count passed to PassCheckpoint is 0.
                    var count = RaceTrack.Instance != null ? RaceTrack.Instance.CheckpointCount : 0;
                    // On competition maps a checkpoint is ignored while movement is locked, after
                    // a winner exists, or when the mode's own rule rejects it: sprint maps ask
                    // StudySprintRace.CanPass with this id, other competition maps ask
                    // StudyTimedRace.CanCross. On non-competition maps none of these checks apply.
                    if (StudyMapCatalog.Competition(race)
                        && (!race.CanMove || race.HasWinner
                            || !(StudyMapCatalog.Sprint(race)
                                ? StudySprintRace.CanPass(boat, transform, _checkpointId)
                                : StudyTimedRace.CanCross(boat, transform))))
                        return;

                    boat.PassCheckpoint(_checkpointId, count, looping);
                    break;
                case ZoneKind.Kill:
                    Respawn(boat);
                    break;
                case ZoneKind.Finish:
                    RaceTrack.Instance?.ReportFinish(boat);
                    break;
            }
        }

        void OnTriggerStay(Collider other)
        {
            if (_kind != ZoneKind.Kill)
                return;

            var boat = BoatOf(other);
            if (boat == null || !boat.IsServerInitialized)
                return;

            Respawn(boat);
        }

        void Respawn(NetworkBoat boat)
        {
            if (boat.IsInvulnerable)
                return;

            BarrierKill.LogKill("RaceZone.Kill", this, GetComponent<Collider>(), boat, null);
            Vector3 p;
            Quaternion r;
            var track = RaceTrack.Instance;
            // First tries the track's safe pose for the boat's current checkpoint, lifted 1.5
            // units. With no track, or if that fails, it uses the checkpoint transform raised 1.5
            // units, or (0, 1.5, 0) with identity rotation when no checkpoint exists.
            if (track == null
                || !track.TryGetSafeRespawnPose(boat.CurrentCheckpointId, lift: 1.5f,
                    out p, out r))
            {
                var cp = track != null ? track.GetCheckpoint(boat.CurrentCheckpointId) : null;
                p = cp != null ? cp.position + Vector3.up * 1.5f : new Vector3(0, 1.5f, 0);
                r = cp != null ? cp.rotation : Quaternion.identity;
            }

            boat.RespawnAt(p, r, _respawnInvulnSec, DeathCause.Void);
        }
    }
}
