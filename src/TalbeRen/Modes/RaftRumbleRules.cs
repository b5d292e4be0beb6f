/*
 * Runs a shrinking-zone elimination round in which every boat carries a pin whose tip eliminates
 * enemy hulls it touches. LateUpdate attaches a pin to each boat the first time it sees that boat.
 * It then advances the zone from the round's start time on every peer, and on the server alone it
 * applies zone damage, resolves pin strikes and checks whether a single team survives. FixedUpdate
 * steers each moving boat on the server so its pin points along its travel. Spectating follows the
 * chain of eliminators recorded per boat, BotTarget reads the zone to pick a point for bots, and
 * ResetRound clears all per-boat state between rounds.
 */
using System.Collections.Generic;
using FishNet.Object;
using FishNet.Connection;
using TalbeRen.Boats;
using TalbeRen.Networking;
using UnityEngine;

namespace TalbeRen.Modes
{
    public sealed class RaftRumbleRules : MonoBehaviour
    {
        public static RaftRumbleRules Instance { get; private set; }
        public Vector3 Center { get; private set; }
        public Vector3 NextCenter { get; private set; }
        public int Phase { get; private set; }
        public float PhaseRemaining { get; private set; }
        public int Punctures { get; private set; }
        /// <summary>
        /// started stays at -1 until the first frame in which movement is allowed. stageRadius
        /// holds the radius at the start of the current 40-second stage.
        /// </summary>
        float started = -1, stageRadius = 185f;
        /// <summary>
        /// Starting at -1 makes UpdateZone compute the first stage's target on its first call.
        /// </summary>
        int lastStage = -1;
        /// <summary>
        /// watched is the boat being spectated. manualSpectatorSelection marks it as picked through
        /// Next/PreviousSpectator, so SpectatorTarget keeps it while it lives.
        /// </summary>
        NetworkBoat watched;
        bool manualSpectatorSelection;
        /// <summary>
        /// Per-boat state. health reads as 100 when a boat has no entry. cooldown holds the time a
        /// striker may hit again. previousTips holds the pin tip from the last pass, so each strike
        /// tests a swept segment.
        /// </summary>
        readonly Dictionary<NetworkBoat, float> health = new Dictionary<NetworkBoat, float>();
        readonly Dictionary<NetworkBoat, float> cooldown = new Dictionary<NetworkBoat, float>();
        readonly Dictionary<NetworkBoat, Vector3> previousTips = new Dictionary<NetworkBoat, Vector3>();
        /// <summary>
        /// AddSpike fills pins, hulls and hullPoses. hullPoses holds the hull's world-to-local
        /// matrix from the end of the previous server pass.
        /// </summary>
        readonly Dictionary<NetworkBoat, Transform> pins = new Dictionary<NetworkBoat, Transform>();
        readonly Dictionary<NetworkBoat, StudyVisibleBoatContact> hulls = new Dictionary<NetworkBoat, StudyVisibleBoatContact>();
        readonly Dictionary<NetworkBoat, Matrix4x4> hullPoses = new Dictionary<NetworkBoat, Matrix4x4>();
        /// <summary>
        /// For each striker, contacts lists the targets its tip is still inside, so one continuous
        /// touch counts only once.
        /// </summary>
        readonly Dictionary<NetworkBoat, HashSet<NetworkBoat>> contacts = new Dictionary<NetworkBoat, HashSet<NetworkBoat>>();
        readonly List<NetworkBoat> alive = new List<NetworkBoat>();
        /// <summary>
        /// Maps a victim to its striker locally; StudyEliminatorBoat carries the same link over the
        /// network as BoatIndex + 1.
        /// </summary>
        readonly Dictionary<NetworkBoat, NetworkBoat> eliminators = new Dictionary<NetworkBoat, NetworkBoat>();
        /// <summary>
        /// Picks the living, non-local boat with the smallest BoatIndex above the current target's,
        /// wrapping around to the lowest index. With indices 1, 4 and 6 and a current index of 6,
        /// it picks 1. With no candidate at all, watched becomes null.
        /// </summary>
        public void NextSpectator(NetworkBoat local)
        {
            NetworkBoat current = SpectatorTarget(local);
            NetworkBoat first=null, next=null;
            foreach (NetworkBoat boat in NetworkBoat.All)
            {
                if (!boat || boat.IsDead || boat == local) continue;
                if (first == null || boat.BoatIndex < first.BoatIndex) first = boat;
                if (current && boat.BoatIndex > current.BoatIndex && (next == null || boat.BoatIndex < next.BoatIndex)) next = boat;
            }
            watched = next ? next : first; manualSpectatorSelection = true;
        }
        /// <summary>
        /// Mirror of NextSpectator: it picks the largest index below the current one and wraps
        /// around to the highest.
        /// </summary>
        public void PreviousSpectator(NetworkBoat local)
        {
            NetworkBoat current = SpectatorTarget(local);
            NetworkBoat last=null, previous=null;
            foreach (NetworkBoat boat in NetworkBoat.All)
            {
                if (!boat || boat.IsDead || boat == local) continue;
                if (last == null || boat.BoatIndex > last.BoatIndex) last = boat;
                if (current && boat.BoatIndex < current.BoatIndex && (previous == null || boat.BoatIndex > previous.BoatIndex)) previous = boat;
            }
            watched = previous ? previous : last; manualSpectatorSelection = true;
        }
        /// <summary>
        /// Prefers the locally recorded striker. Otherwise it decodes the networked value, where 0
        /// means none and 3 means the boat whose BoatIndex is 2.
        /// </summary>
        NetworkBoat Eliminator(NetworkBoat victim)
        {
            if (eliminators.TryGetValue(victim, out NetworkBoat eliminator) && eliminator) return eliminator;
            int index = victim.StudyEliminatorBoat.Value;
            if (index > 0) foreach (NetworkBoat boat in NetworkBoat.All) if (boat && boat.BoatIndex == index - 1) return boat;
            return null;
        }
        /// <summary>
        /// Returns local while it is alive and resets spectator state. Once local is dead, a manual
        /// pick is kept while it lives. Otherwise the eliminator chain is followed to the first
        /// living boat: if A was killed by B, B by C, and C is alive, the result is C. The seen set
        /// stops a cycling chain. Fallbacks run in order: the previous target, then any living
        /// boat, then local.
        /// </summary>
        public NetworkBoat SpectatorTarget(NetworkBoat local)
        {
            if (!local || !local.IsDead) { watched = null; manualSpectatorSelection = false; return local; }
            if (manualSpectatorSelection && watched && !watched.IsDead) return watched;
            NetworkBoat chainBoat = local; HashSet<NetworkBoat> seen = new HashSet<NetworkBoat>();
            while (chainBoat && chainBoat.IsDead && seen.Add(chainBoat))
            {
                NetworkBoat next = Eliminator(chainBoat);
                if (!next) break; chainBoat = next;
            }
            if (chainBoat && !chainBoat.IsDead) { watched = chainBoat; manualSpectatorSelection = false; return watched; }
            if (watched && !watched.IsDead) return watched;
            foreach (NetworkBoat boat in NetworkBoat.All) if (boat && !boat.IsDead) { watched = boat; return watched; }
            return local;
        }
        /// <summary>
        /// Boats without an entry, such as before AddSpike or after a reset, read as full health.
        /// </summary>
        public float Health(NetworkBoat boat) { return health.TryGetValue(boat, out float value) ? value : 100f; }
        /// <summary>
        /// These start at the values ResetRound restores; 117 serves as the first preview until
        /// UpdateZone computes 117.4.
        /// </summary>
        public float Radius { get; private set; } = 185f;
        public float NextRadius { get; private set; } = 117f;
        /// <summary>
        /// Because health no longer holds any boat afterwards, the next LateUpdate in a rumble
        /// round attaches fresh pins. Only server-initialized boats have their networked eliminator
        /// value reset.
        /// </summary>
        public void ResetRound()
        {
            watched = null; manualSpectatorSelection = false;
            foreach (NetworkBoat boat in NetworkBoat.All) if (boat && boat.IsServerInitialized) boat.StudyEliminatorBoat.Value = 0;
            started = -1; lastStage = -1; Radius = 185f; Center = Vector3.zero; NextCenter = Vector3.zero;
            NextRadius = 117f; Phase = 0; Punctures = 0;
            // Pins are children of the boats, so they are destroyed here before the dictionaries
            // drop them.
            foreach (Transform pin in pins.Values) if (pin) Destroy(pin.gameObject);
            health.Clear(); eliminators.Clear(); cooldown.Clear(); previousTips.Clear(); pins.Clear(); hulls.Clear(); hullPoses.Clear(); contacts.Clear();
            // Redraws both rings at the reset values at once rather than waiting for the zone to
            // advance.
            DrawZone();
        }
        Material lineMaterial, spikeMaterial, pinHeadMaterial, mountMaterial, rivetMaterial;
        LineRenderer ring, preview;
        StudyToxicZoneVisual toxicVisual;
        Mesh gasMesh, pinMountMesh; Material gasMaterial;
        /// <summary>
        /// lineMaterial must exist before the Ring calls, which assign it as their shared material.
        /// </summary>
        void Awake()
        {
            Instance = this;
            lineMaterial = new Material(Shader.Find("Sprites/Default"));
            ring = Ring("Limite do gas", new Color(.65f, 1, .12f), .35f);
            preview = Ring("Proxima zona segura", new Color(.4f, 1, 1, .7f), .12f);
            GameObject toxicGo = new GameObject("Zona toxica - efeitos"); toxicGo.transform.SetParent(transform, false);
            toxicVisual = toxicGo.AddComponent<StudyToxicZoneVisual>(); toxicVisual.Initialize();
            spikeMaterial = new Material(Shader.Find("Study/MatteBoatDetails")) { color = new Color(.88f, .93f, .98f) };
            pinHeadMaterial = new Material(Shader.Find("Study/MatteBoatDetails")) { color = new Color(1, .19f, .32f) };
            mountMaterial = new Material(Shader.Find("Study/MatteBoatDetails")) { color = new Color(0.07f, 0.40f, 0.43f) };
            rivetMaterial = new Material(Shader.Find("Study/MatteBoatDetails")) { color = new Color(0.96f, 0.67f, 0.22f) };
            pinMountMesh = StudyArenaPinMount.CreateMesh();
        }
        /// <summary>
        /// Builds a looping world-space line with 128 points, the count that DrawZone fills.
        /// </summary>
        LineRenderer Ring(string name,Color color,float width)
        {
            GameObject go=new GameObject(name); go.transform.SetParent(transform,false);
            LineRenderer line=go.AddComponent<LineRenderer>(); line.sharedMaterial=lineMaterial; line.useWorldSpace=true; line.loop=true; line.positionCount=128; line.widthMultiplier=width;
            line.startColor=line.endColor=color; return line;
        }
        /// <summary>
        /// Moves the next center by 45% of the radius loss, in a direction that turns by a fixed
        /// step each stage and is shifted by the course variant. Going from 185 to 117.4, the
        /// offset is 67.6 * .45 = 30.42 units.
        /// </summary>
        public static Vector3 Destination(Vector3 from, float oldRadius, float newRadius, int stage)
        {
            float angle = stage * 2.399963f + StudyModeCourses.Variant * .8f;
            return from + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * (oldRadius - newRadius) * .45f;
        }
        /// <summary>
        /// Each 40-second stage holds the ring still for 16 seconds and then shrinks it over 24. At
        /// elapsed 70 the stage is 1 and the step is 30, so Phase is 2, PhaseRemaining is 10 and
        /// progress is 14/24, about .58 of the way to NextRadius.
        /// </summary>
        void UpdateZone(float elapsed)
        {
            int stage = Mathf.FloorToInt(elapsed / 40);
            float step = elapsed - stage * 40; // sixteen seconds of warning, twenty-four seconds of advance
            if (stage != lastStage)
            {
                // On entering a stage, the current ring becomes its start. The next ring is 64% of
                // it minus 1, floored at 0, so 185 becomes 117.4 and then 74.136.
                stageCenter = Center; stageRadius = Radius;
                NextRadius = Mathf.Max(0f, stageRadius * .64f - 1);
                NextCenter = Destination(stageCenter, stageRadius, NextRadius, stage); lastStage = stage;
            }
            // PhaseRemaining counts down to the end of the warning, then to the end of the stage.
            Phase = stage + 1; PhaseRemaining = step < 16 ? 16 - step : 40 - step;
            float progress = Mathf.Clamp01((step - 16) / 24);
            Radius = Mathf.Lerp(stageRadius, NextRadius, progress);
            Center = Vector3.Lerp(stageCenter, NextCenter, progress);
            DrawZone();
        }
        Vector3 stageCenter;
        /// <summary>
        /// Places 128 points around both circles, with the preview drawn slightly lower than the
        /// current ring so the two are not at the same height.
        /// </summary>
        void DrawZone()
        {
            for (int i = 0; i < 128; i++)
            {
                float angle = i * Mathf.PI * 2 / 128; Vector3 direction = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
                ring.SetPosition(i, Center + direction * Radius + Vector3.up * .35f); preview.SetPosition(i, NextCenter + direction * NextRadius + Vector3.up * .32f);
            }
            if (toxicVisual) toxicVisual.SetZone(Center, Radius);
        }
        /// <summary>
        /// The tip counts as touching when its end point lies within 0.015 units of an enabled,
        /// active, non-trigger collider, or when the segment from start to end hits one.
        /// </summary>
        public static bool TipTouchesHull(Vector3 start,Vector3 end,Collider[] colliders)
        {
            Vector3 delta=end-start; float length=delta.magnitude;
            foreach(Collider collider in colliders)
            {
                if(!collider || !collider.enabled || collider.isTrigger || !collider.gameObject.activeInHierarchy) continue;
                if((collider.ClosestPoint(end)-end).sqrMagnitude<=.015f*.015f) return true;
                if(length>.0001f && collider.Raycast(new Ray(start,delta/length),out _,length)) return true;
            }
            return false;
        }
        /// <summary>
        /// Gives the boat full health, a pin parented 0.4 units below its origin, a mount, team
        /// colors and a hull contact object.
        /// </summary>
        void AddSpike(NetworkBoat boat)
        {
            health[boat] = 100f;
            GameObject pin = new GameObject("Alfinete gigante - equipe " + (boat.OwnerTeam + 1)); pin.transform.SetParent(boat.transform, false);
            pin.transform.localPosition = boat.transform.InverseTransformPoint(boat.transform.position - Vector3.up * .4f);
            // Cancels the boat's world scale on each axis so the pin keeps its mesh size.
            pin.transform.localScale = new Vector3(1f / boat.transform.lossyScale.x, 1f / boat.transform.lossyScale.y, 1f / boat.transform.lossyScale.z);
            pin.AddComponent<StudyRotatingArenaPin>().Initialize(boat);
            pins[boat] = pin.transform; contacts[boat] = new HashSet<NetworkBoat>();
            if (!boat.GetComponent<StudyArenaTeamColors>()) boat.gameObject.AddComponent<StudyArenaTeamColors>();
            GameObject mountGo = new GameObject("Suporte da haste - abracadeira fixada na boia");
            mountGo.transform.SetParent(pin.transform, false);
            mountGo.AddComponent<MeshFilter>().sharedMesh = pinMountMesh;
            MeshRenderer mountRenderer = mountGo.AddComponent<MeshRenderer>();
            mountRenderer.sharedMaterials = new Material[]{mountMaterial,spikeMaterial,rivetMaterial};
            StudyVisibleBoatContact hull = new StudyVisibleBoatContact(boat.VisibleHull);
            // Recording the pose now gives the first strike test a hull pose to compare against.
            hulls[boat] = hull; hullPoses[boat] = hull.WorldToLocal;
            Mesh pinMesh = StudyArenaPin.CreateMesh(); pin.AddComponent<MeshFilter>().sharedMesh = pinMesh;
            MeshRenderer renderer = pin.AddComponent<MeshRenderer>();
            renderer.sharedMaterials=new Material[]{pinHeadMaterial,spikeMaterial};
            MaterialPropertyBlock block=new MaterialPropertyBlock();
            // Abs and the modulo keep any team number inside the color table: with six colors,
            // team 7 uses entry 1.
            block.SetColor("_Color",StudyArenaTeamColors.Colors[Mathf.Abs(boat.OwnerTeam)%StudyArenaTeamColors.Colors.Length]);
            renderer.SetPropertyBlock(block,0);
            // Each pin gets its own mesh, which the owner component destroys together with the
            // pin. The shared mount mesh is released in OnDestroy.
            pin.AddComponent<StudyArenaMeshOwner>().Mesh=pinMesh;
        }
        /// <summary>
        /// On the server, turns each living, non-kinematic boat moving faster than about 0.71
        /// units/s so that its pin, or its hull when it has no pin, faces along its flat velocity.
        /// </summary>
        void FixedUpdate()
        {
            RaceState state = RaceState.Instance;
            if (!state || !state.IsRumble || !state.CanMove || state.HasWinner || !state.IsServerInitialized) return;
            foreach (NetworkBoat boat in NetworkBoat.All)
                if (boat && !boat.IsDead && boat.IsServerInitialized && !boat.Rigidbody.isKinematic)
                {
                    Vector3 flatVelocity = boat.Rigidbody.linearVelocity; flatVelocity.y = 0; if (flatVelocity.sqrMagnitude < .5f) continue;
                    float signed = Vector3.SignedAngle(pins.TryGetValue(boat, out Transform pin) && pin ? pin.forward : boat.transform.forward, flatVelocity, Vector3.up);
                    // Proportional turn, damped by the yaw rate: a 30-degree error with no spin
                    // gives 3, and the result is clamped to ±5.
                    float turn = Mathf.Clamp(signed * .1f - boat.Rigidbody.angularVelocity.y * 4, -5, 5);
                    boat.Rigidbody.AddTorque(Vector3.up * turn, ForceMode.Acceleration);
                }
        }
        /// <summary>
        /// Pins are added on every peer before the movement check, so they exist while the round
        /// waits to start. The zone runs on each peer's local time.
        /// </summary>
        void LateUpdate()
        {
            RaceState state = RaceState.Instance;
            if (!state || !state.IsRumble) return;
            foreach (NetworkBoat boat in NetworkBoat.All)
                if (boat && !health.ContainsKey(boat)) AddSpike(boat);
            if (!state.CanMove || state.HasWinner) return;
            if (started < 0) started = Time.time;
            UpdateZone(Time.time - started);
            if (!state.IsServerInitialized) return;
            alive.Clear();
            foreach (NetworkBoat boat in NetworkBoat.All) if (boat && !boat.IsDead && boat.IsServerInitialized) alive.Add(boat);
            foreach (NetworkBoat boat in alive)
            {
                Vector3 planar = boat.transform.position - Center; planar.y = 0;
                // Outside the ring a boat loses 8 + 3 × Phase health per second. That is 11 in
                // phase 1, so full health lasts about 9 seconds. Dropping below y = -4 is fatal at
                // once.
                if (planar.magnitude > Radius) Damage(boat, (8 + Phase * 3) * Time.deltaTime, DeathCause.Void);
                if (boat.transform.position.y < -4) Damage(boat, 1000, DeathCause.Void);
            }
            foreach (NetworkBoat striker in alive)
            {
                // Zone damage earlier in this pass may already have killed a striker, so dead
                // strikers are skipped.
                if (striker.IsDead || !pins.TryGetValue(striker, out Transform pin) || !pin) continue;
                Vector3 tip = pin.TransformPoint(StudyArenaPin.TipLocal);
                // Without a previous tip, the segment collapses to a single point.
                Vector3 previous = previousTips.TryGetValue(striker, out Vector3 old) ? old : tip;
                HashSet<NetworkBoat> touching = contacts[striker];
                foreach (NetworkBoat target in alive)
                {
                    // A boat cannot pierce itself, and two teammates must not knock each other out.
                    if (target == striker || target.IsDead || target.OwnerTeam == striker.OwnerTeam) continue;
                    // Leaving the hull removes the target from the contact set, which allows a new
                    // strike on the next touch.
                    if (!hulls.TryGetValue(target, out StudyVisibleBoatContact hull) || !hull.Touches(previous, tip, hullPoses[target])) { touching.Remove(target); continue; }
                    // Invulnerable targets and blocked needle deaths are not added to the contact
                    // set, so a strike can still land later while the tip stays inside.
                    if (target.IsInvulnerable || StudyTestSession.BlocksDeath(DeathCause.Needle)) continue;
                    // During the striker's 1.1-second cooldown the touch is not recorded either,
                    // so it can still count once the cooldown ends.
                    if (cooldown.TryGetValue(striker, out float wait) && Time.time < wait) continue;
                    if (!touching.Add(target)) continue;
                    // The kill is recorded before Damage, so the eliminator chain is ready for
                    // spectating. A damage of 1000 exceeds any health.
                    eliminators[target] = striker; target.StudyEliminatorBoat.Value = striker.BoatIndex + 1;
                    Damage(target, 1000, DeathCause.Needle); cooldown[striker] = Time.time + 1.1f; Punctures++;
                    // Pushes the victim 2 units/s away from the striker.
                    Vector3 jerk = (target.transform.position - striker.transform.position).normalized; target.Rigidbody.AddForce(jerk * 2, ForceMode.VelocityChange);
                }
                previousTips[striker] = tip;
            }
            // Poses are refreshed after the strikes, so the next pass tests against each hull as
            // it stood at the end of this one.
            foreach (NetworkBoat boat in alive) { if (hulls.TryGetValue(boat, out StudyVisibleBoatContact hull)) hullPoses[boat] = hull.WorldToLocal; }
            // Counts the distinct teams that still have living boats. With exactly one, that team
            // is reported as the winner; with none, a draw is reported.
            int teams = 0, winner = -1; HashSet<int> live = new HashSet<int>();
            foreach (NetworkBoat boat in alive) { if (!boat.IsDead && live.Add(boat.OwnerTeam)) { teams++; winner = boat.OwnerTeam; } }
            if (teams == 1) state.ReportWinner(winner); else if (teams == 0) state.ReportDraw();
        }
        /// <summary>
        /// Runs on the server only. Health is floored at 0, and a boat that reaches 0 is passed to
        /// RespawnAt with the cause.
        /// </summary>
        public void Damage(NetworkBoat boat, float amount, DeathCause cause)
        {
            if (StudyTestSession.BlocksDeath(cause)) return;
            if (!boat || boat.IsDead || !boat.IsServerInitialized) return;
            health[boat] = Mathf.Max(0, Health(boat) - amount);
            if (health[boat] <= 0) boat.RespawnAt(boat.transform.position, boat.transform.rotation, 0, cause);
        }
        /// <summary>
        /// Heads for the zone center when the bot is within 8 units of the ring edge, or farther
        /// than NextRadius - 6 (at least 3) from the next center. Otherwise it targets the nearest
        /// enemy, if that enemy lies inside the safe radius. With Radius 185 and NextRadius 117.4,
        /// the safe radius is 121.4.
        /// </summary>
        public static Vector3 BotTarget(NetworkBoat boat,int slot)
        {
            RaftRumbleRules rules = Instance; if (!rules) return Vector3.zero;
            Vector3 position = boat.transform.position;
            // Once the ring has finished shrinking, NextRadius equals Radius and the current
            // center is used.
            Vector3 nextCenter = rules.NextRadius < rules.Radius ? rules.NextCenter : rules.Center;
            float safeRadius = Mathf.Max(1, Mathf.Min(rules.Radius - 8, rules.NextRadius + 4));
            Vector3 current=position-rules.Center; current.y=0;
            Vector3 next=position-rules.NextCenter; next.y=0;
            if(current.magnitude>rules.Radius-8 || next.magnitude>Mathf.Max(3,rules.NextRadius-6)) return nextCenter;
            float nearest = float.MaxValue; NetworkBoat enemy = null;
            foreach (NetworkBoat candidate in NetworkBoat.All)
                if (candidate && candidate != boat && !candidate.IsDead && candidate.OwnerTeam != boat.OwnerTeam)
                { float distance = (candidate.transform.position - position).sqrMagnitude; if (distance < nearest) { enemy = candidate; nearest = distance; } }
            if (enemy)
            {
                Vector3 target = enemy.transform.position;
                Vector3 planar = target - rules.Center; planar.y = 0;
                if (planar.magnitude < safeRadius) { return target; }
            }
            return nextCenter;
        }
        /// <summary>
        /// The materials and the mount mesh created in Awake are owned by this component and are
        /// destroyed with it.
        /// </summary>
        void OnDestroy()
        {
            if (Instance==this) Instance=null;
            if (gasMesh) Destroy(gasMesh);
            if (gasMaterial) Destroy(gasMaterial);
            if (lineMaterial) Destroy(lineMaterial);
            if (spikeMaterial) Destroy(spikeMaterial);
            if (pinHeadMaterial) Destroy(pinHeadMaterial);
            if (mountMaterial) Destroy(mountMaterial);
            if (rivetMaterial) Destroy(rivetMaterial);
            if (pinMountMesh) Destroy(pinMountMesh);
        }
    }
    /// <summary>
    /// Destroys a mesh created at runtime when its GameObject is destroyed.
    /// </summary>
    public sealed class StudyArenaMeshOwner : MonoBehaviour
    {
        public Mesh Mesh;
        void OnDestroy() { if (Mesh) Destroy(Mesh); }
    }
}
