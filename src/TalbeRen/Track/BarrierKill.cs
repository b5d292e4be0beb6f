/*
 * Detects a boat touching this collider, by solid collision or by trigger, and respawns it with
 * temporary invulnerability and a death cause. Both Unity callbacks funnel into Kill. Kill finds
 * the NetworkBoat above the hit collider, then stops unless the global switch is on, the boat is
 * server-initialized and not invulnerable, and a RaceTrack instance exists. Otherwise it logs the
 * kill and picks a respawn pose from the track. LogKill feeds the study diagnostics whenever study
 * mode is on, and writes a detailed one-line console log only when LogKills is set.
 */
using UnityEngine;
using TalbeRen.Boats;
using TalbeRen.World;

namespace TalbeRen.Track
{
    /// <summary>
    /// Track barrier/obstacle. On solid collision or trigger enter, respawns the boat at a safe pose
    /// near checkpoint 0 (or near its current checkpoint when respawnAtStart is off).
    /// Runs on SERVER only.
    /// </summary>
    [RequireComponent(typeof(Collider))]
    [DisallowMultipleComponent]
    public class BarrierKill : MonoBehaviour
    {
        /// <summary>Global switch: false disables every barrier kill.</summary>
        public static bool GloballyEnabled = true;

        /// <summary>Isolation kill diagnostics: every kill logs WHO/WHAT/WHERE/WHICH-COLLIDER/boat state.</summary>
        public static bool LogKills = false;

        /// <summary>
        /// Passed to RespawnAt on every kill; Kill ignores invulnerable boats, so this window stops
        /// a boat respawned near this barrier from being killed again at once.
        /// </summary>
        [Tooltip("Respawn sonrası dokunulmazlık (sn). Duvar dibinde respawn döngüsünü engeller.")]
        [SerializeField] private float _invulnSeconds = 2f;
        /// <summary>
        /// None picks the cause per callback (Wall for collisions, Obstacle for triggers); any
        /// other value overrides both.
        /// </summary>
        [Tooltip("Death cause reported to the boat (picks the death sound). None = automatic: solid collision → Wall, trigger → Obstacle.")]
        [SerializeField] private DeathCause _cause = DeathCause.None;
        /// <summary>
        /// True sends the boat back to checkpoint 0; false uses the boat's CurrentCheckpointId.
        /// </summary>
        [SerializeField] private bool _respawnAtStart = true;

        /// <summary>
        /// Sets all three serialized fields for barriers built from code; the defaults equal the
        /// serialized defaults, so a call that only sets respawnAtStart also resets the
        /// invulnerability time to 2 s and the cause to None.
        /// </summary>
        public void Configure(bool respawnAtStart, float invulnSeconds = 2f, DeathCause cause = DeathCause.None)
        {
            _respawnAtStart = respawnAtStart;
            _invulnSeconds = invulnSeconds;
            _cause = cause;
        }

        private void OnCollisionEnter(Collision c)
        {
            // A collision can report no contacts; then this object's first Collider stands in and
            // the contact point is null, which the diagnostics line records as "trigger".
            bool hasContact = c.contactCount > 0;
            ContactPoint contact = hasContact ? c.GetContact(0) : default;
            Collider self = hasContact ? contact.thisCollider : GetComponent<Collider>();
            Kill(c.collider, self, hasContact ? contact.point : (Vector3?)null, "Collision",
                 _cause == DeathCause.None ? DeathCause.Wall : _cause);
        }

        private void OnTriggerEnter(Collider other)
        {
            // Trigger callbacks carry no contact point, so null is passed.
            Kill(other, GetComponent<Collider>(), null, "Trigger", _cause == DeathCause.None ? DeathCause.Obstacle : _cause);
        }

        /// <summary>[KillLog] one line of EVERYTHING that identifies a kill's cause:
        /// source object + type + components, OUR hit collider + shape details, boat collider set,
        /// the contact point vs both, speed, tick.</summary>
        internal static void LogKill(string kind, Component source, Collider self, NetworkBoat boat, Vector3? contact)
        {
            // Runs independently of LogKills; FindAnyObjectByType searches the scene again on
            // every kill.
            if (StudyLocalMode.Enabled && boat)
            {
                var diagnostics = Object.FindAnyObjectByType<StudyMapDiagnostics>();
                if (diagnostics)
                {
                    diagnostics.Write("morte_contato", boat, string.Format("tipo={0}; objeto={1}; contato={2}; collider={3}; tamanho={4}",
                        kind, PathOf(source.transform), contact == null ? "trigger" : contact.Value.ToString("F3"),
                        self?.GetType().Name, self == null ? (Vector3?)null : self.bounds.size));
                }
            }
            if (StudyLocalMode.Enabled && StudyDemo.Enabled && boat)
                StudyDemo.Record("colisao:" + source.name, boat.BoatIndex, boat);
            // The detailed console log is built only past this point; Kill never passes a null
            // boat, so here LogKills alone decides.
            if (!LogKills || boat == null) return;
            var sb = new System.Text.StringBuilder(512);
            sb.Append("[KillLog] ").Append(kind).Append(" | obj=").Append(PathOf(source.transform));
            sb.Append(" | ").Append(source.GetType().Name);
            if (self != null)
            {
                sb.Append(" | selfCol=").Append(self.GetType().Name)
                  .Append(" trig=").Append(self.isTrigger)
                  .Append(" convex=").Append(self is MeshCollider mc ? mc.convex.ToString() : "-")
                  .Append(" boundsSize=").Append(self.bounds.size.ToString("F2"))
                  .Append(" boundsCenter=").Append(self.bounds.center.ToString("F2"));
                // The mesh name is added only when a shared mesh is assigned.
                if (self is MeshCollider m && m.sharedMesh != null) sb.Append(" mesh=").Append(m.sharedMesh.name);
            }
            var boatPos = boat.transform.position;
            sb.Append(" | boatPos=").Append(boatPos.ToString("F2")).Append(" boatScale=")
              .Append(boat.transform.lossyScale.x.ToString("F2"));
            var rb = boat.Rigidbody;
            if (rb != null) sb.Append(" speed=").Append(rb.linearVelocity.magnitude.ToString("F1"));
            if (contact.HasValue)
                sb.Append(" | contact=").Append(contact.Value.ToString("F2"))
                  .Append(" contactDist(boatCenter)=").Append(Vector3.Distance(contact.Value, boatPos).ToString("F2"));
            // Distance from the boat centre to the nearest point of this collider's bounds; it is
            // 0 when the centre lies inside them.
            if (self != null)
                sb.Append(" | boatCenter→selfBounds=")
                  .Append(Mathf.Sqrt(self.bounds.SqrDistance(boatPos)).ToString("F2"));
            // Boat's collider set — the true size we should be measuring against.
            sb.Append(" | boatColliders=[");
            // The true argument includes inactive children; triggers and disabled colliders get
            // tags so they can be told apart.
            foreach (var col in boat.GetComponentsInChildren<Collider>(true))
                sb.Append(col.name).Append(':').Append(col.GetType().Name)
                  .Append(col.isTrigger ? "(trig)" : "").Append(col.enabled ? "" : "(off)")
                  .Append(' ').Append(col.bounds.size.ToString("F2")).Append("; ");
            sb.Append("]");
            // Visual-side root of the killing asset (e.g. a FBX obstacle): the LIVE renderer
            // bounds/position/rotation — this is what the player actually SEES.
            var kAnim = source.GetComponentInParent<TalbeRen.Obstacles.ImportedObstacleAnimation>();
            // Uses the nearest ImportedObstacleAnimation parent as the visual root if there is
            // one, otherwise the barrier's own transform.
            var visRoot = kAnim != null ? kAnim.transform : source.transform;
            sb.Append(" | visuals(root=").Append(visRoot.name).Append(")=[");
            int vc = 0;
            foreach (var r in visRoot.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                // Only the first 6 non-particle renderers are written; the counter keeps rising
                // for the rest, but those are skipped.
                if (vc++ >= 6) continue;
                sb.Append(r.name).Append(r.enabled && r.gameObject.activeInHierarchy ? "(on)" : "(off)")
                  .Append(" c=").Append(r.bounds.center.ToString("F2"))
                  .Append(" sz=").Append(r.bounds.size.ToString("F2"))
                  .Append(" rot=").Append(r.transform.eulerAngles.ToString("F0"))
                  .Append(" dBoat=").Append(Mathf.Sqrt(r.bounds.SqrDistance(boatPos)).ToString("F2"))
                  .Append("; ");
            }
            sb.Append("] selfRot=").Append(source.transform.eulerAngles.ToString("F0"))
              .Append(" parentRot=")
              .Append(source.transform.parent != null ? source.transform.parent.eulerAngles.ToString("F0") : "-");
            // The network tick is shown only while the boat is spawned; otherwise it is "?".
            sb.Append(" | tick=").Append(boat.IsSpawned ? boat.TimeManager.Tick.ToString() : "?")
              .Append(" t=").Append(Time.time.ToString("F2"));
            Debug.Log(sb.ToString(), source);
        }

        /// <summary>
        /// Builds a slash-separated path from the root down to t, e.g. "Track/Barriers/Wall".
        /// </summary>
        private static string PathOf(Transform t)
        {
            string p = t.name;
            while (t.parent != null) { t = t.parent; p = t.name + "/" + p; }
            return p;
        }

        private void Kill(Collider hit, Collider self, Vector3? contact, string kind, DeathCause cause)
        {
            if (!GloballyEnabled) return;
            // Searches upward, so a collider on any child object of the boat counts.
            var boat = hit.GetComponentInParent<NetworkBoat>();
            // IsServerInitialized limits kills to the server-side boat; invulnerable boats pass
            // through untouched.
            if (boat == null || !boat.IsServerInitialized || boat.IsInvulnerable) return;
            var track = RaceTrack.Instance;
            if (track == null) return;
            LogKill(kind, this, self, boat, contact);
            // Respawn at checkpoint 0, or at the current checkpoint when not sending back to start.
            int checkpoint = !_respawnAtStart ? boat.CurrentCheckpointId : 0;
            // If no safe pose is found, the fallback is the checkpoint transform raised 1.5 units.
            // If that checkpoint is missing too, the boat goes to (0, 2, 0) with identity
            // rotation.
            if (!track.TryGetSafeRespawnPose(checkpoint, 1.5f, out var safePos, out var safeRot))
            {
                var cp = track.GetCheckpoint(checkpoint);
                safePos = cp != null ? cp.position + Vector3.up * 1.5f : new Vector3(0f, 2f, 0f);
                safeRot = cp != null ? cp.rotation : Quaternion.identity;
            }
            boat.RespawnAt(safePos, safeRot, _invulnSeconds, cause);
        }
    }
}
