/*
 * Drives one networked crew member who sits at an angle, in degrees, around the rim of a boat.
 * Each tick the owner builds input and predicts the seat angle through the replicate and reconcile
 * pair. The server caches and, for a short while, repeats the last input, then resolves the angle
 * against the sector limit and against crewmates on the same boat. It publishes the result in
 * _attachmentAngle and can torque the boat. Instances share the static ActivePirates list and the
 * per-tick angle snapshot. Every peer then places the transform in Update, with remote peers
 * smoothing toward the replicated angle.
 */
using System.Collections.Generic;
using FishNet.Component.Transforming;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Prediction;
using FishNet.Object.Synchronizing;
using FishNet.Transporting;
using FishNet.Utility.Template;
using ObveRa.Core;
using ObveRa.Platforms.Steam;
using ObveRa.TalbeRen;
using TalbeRen.Backend;
using TalbeRen.Boats;
using TalbeRen.Net;
using TalbeRen.Networking;
using TalbeRen.Systems;
using UnityEngine;

namespace TalbeRen.Players
{
    [DisallowMultipleComponent]
    public class PiratePlayer : TickNetworkBehaviour
    {
        /// <summary>
        /// Shared by every instance and kept in ascending ClientId order by OnStartNetwork. Crew
        /// blocking, the tick snapshot and the lobby preview seat index all iterate it in that
        /// order.
        /// </summary>
        static readonly List<PiratePlayer> ActivePirates = new List<PiratePlayer>();
        public static List<PiratePlayer> Active => ActivePirates;
        public int ClientId => OwnerId;
        /// <summary>
        /// Set in OnStartClient for the owned instance, and cleared in OnStopNetwork and
        /// ResetActivePirates.
        /// </summary>
        public static PiratePlayer Local { get; private set; }

        public PirateGas Gas { get; private set; }
        public PirateCosmetics Cosmetics { get; private set; }
        /// <summary>
        /// Written by SnapshotTickStartAngle, which may run from another pirate's tick. Read by
        /// non-server crew blocking so each blocker is judged on its tick-start angle.
        /// </summary>
        private float _tickStartAngle;
        private NetworkBoat _boat;
        [UnityEngine.HeaderAttribute("Crew Blocking")]
        [SerializeField, Range(0f, 45f)] private float _crewBlockGapDeg = 12f;
        /// <summary>
        /// Server-only stun deadline, cleared by TimeManager_OnTick once expired.
        /// </summary>
        private TickTimer StunTimer;
        /// <summary>
        /// Last name sent through RpcSetName. Setting it to null forces the next SendNameIfChanged
        /// to send.
        /// </summary>
        private string _sentName;
        private float _nextNameCheck;
        /// <summary>
        /// The server reuses cached input for up to this many ticks after it arrived. Input
        /// received at tick 100 is repeated through tick 112, and at tick 113 TryGetServerInput
        /// returns false.
        /// </summary>
        private const int MaxRepeatTicks = 12;
        private PirateInput _serverInput;
        private uint _serverInputTick;
        private bool _hasServerInput;

        [Header("Boundary Lean Torque")]
        // If a pirate leans into the edge of their slot (SectorHalfWidth) and keeps pushing outward,
        // the boat is torqued around Y by the excess — leaning into one side turns the boat that way.
        // Only effective while NetworkBoat's Y rotation is UNLOCKED (race.LockRotY=false); Unity's
        // torque is absorbed when it's locked.
        [Tooltip("If a pirate leans into the edge of their slot (SectorHalfWidth) and keeps pushing outward, the boat is torqued around Y by the excess — leaning into one side turns the boat that way. Only effective while NetworkBoat's Y rotation is UNLOCKED (race.LockRotY=false); Unity's torque is absorbed when it's locked.")]
        [SerializeField, Min(0f)] private float _boundaryLeanTorque = 8000f;

        /// <summary>
        /// Turn speed used only when no RaceState exists.
        /// </summary>
        [SerializeField] private float _angularSpeedDeg = 140f;
        [SerializeField] private float _heightOffset = 0.55f;

        /// <summary>
        /// All seat and lobby state is written by the server. _boatIndex starts at -1, meaning no
        /// boat, and crew blocking skips negative indices. _sectorHalfWidth starts at 180, a full
        /// circle, which makes ApplySectorLimit plain wrapping.
        /// </summary>
        public readonly SyncVar<float> _attachmentAngle = new SyncVar<float>(new SyncTypeSettings(0f));
        public readonly SyncVar<bool> _isStunned = new SyncVar<bool>(new SyncTypeSettings(0f));
        public readonly SyncVar<int> _teamId = new SyncVar<int>(new SyncTypeSettings(0f));
        public readonly SyncVar<int> _boatIndex = new SyncVar<int>(-1, new SyncTypeSettings(0f));
        public readonly SyncVar<string> _playerName = new SyncVar<string>(new SyncTypeSettings(0f));
        public readonly SyncVar<float> _sectorCenter = new SyncVar<float>(new SyncTypeSettings(0f));
        public readonly SyncVar<float> _sectorHalfWidth = new SyncVar<float>(180f, new SyncTypeSettings(0f));
        public readonly SyncVar<bool> _isReady = new SyncVar<bool>(new SyncTypeSettings(0f));

        /// <summary>
        /// _angle is the simulated angle this peer steps every tick. _prevTickAngle is its value
        /// before the latest non-replayed tick, so the owner can interpolate rendering between the
        /// two.
        /// </summary>
        private float _angle;
        private float _prevTickAngle;

        private PlayerInputSystem _inputSystem;
        private ConnectionSystem _connectionSystem;

        private Transform _boatAnchor;

        // Last angle we rendered, after render-side smoothing + teleport rejection.
        private float _renderAngle;
        private bool  _renderAngleInit;
        // Until this unscaled time, render the replicated angle verbatim (after a boat
        // teleport) instead of smoothing — no fly-across.
        private float _seatSnapUntil;
        // Last boat world position, to detect a teleport (spawn / instant move / respawn).
        private Vector3 _lastBoatPos;
        private bool    _hasLastBoatPos;
        // Latest angle this client rendered the brother at (smoothed on remote clients).
        // Not gameplay state.
        private float _visualAngle;
        public float VisualAngle => _visualAngle;

        // How fast remote brothers ease toward the replicated angle for rendering
        // (higher = snappier).
        private const float SeatSmoothLerp = 14f;
        // A boat move farther than SeatTeleportSqr between frames counts as a teleport:
        // render the brother's angle verbatim for SeatSnapWindow so they don't
        // swing across the boat.
        private const float SeatSnapWindow = 0.3f;
        private const float SeatTeleportSqr = 8f * 8f;

        /// <summary>
        /// On the server the setter also resets the simulation angles. The next tick then starts
        /// from the assigned value, and owner interpolation doesn't sweep from the old seat.
        /// </summary>
        public float AttachmentAngle
        {
            get => _attachmentAngle.Value;
            set
            {
                _attachmentAngle.Value = value;
                if (IsServerInitialized)
                    _angle = _prevTickAngle = value;
            }
        }

        public bool IsStunned
        {
            get => _isStunned.Value;
            set => _isStunned.Value = value;
        }

        public int TeamId
        {
            get => _teamId.Value;
            set => _teamId.Value = value;
        }

        public int BoatIndex
        {
            get => _boatIndex.Value;
            private set => _boatIndex.Value = value;
        }

        public string PlayerName
        {
            get => _playerName.Value;
            set => _playerName.Value = value;
        }

        public float SectorCenter
        {
            get => _sectorCenter.Value;
            private set => _sectorCenter.Value = value;
        }

        public float SectorHalfWidth
        {
            get => _sectorHalfWidth.Value;
            private set => _sectorHalfWidth.Value = value;
        }

        public bool IsReady
        {
            get => _isReady.Value;
            private set => _isReady.Value = value;
        }

        /// <summary>
        /// Re-looks up the boat when the cached one has been destroyed or no longer matches
        /// BoatIndex, so a boat reassignment takes effect on the next access.
        /// </summary>
        public NetworkBoat Boat
        {
            get
            {
                if (_boat == null || _boat.BoatIndex != BoatIndex)
                    _boat = NetworkBoat.FindByIndex(BoatIndex);
                return _boat;
            }
        }

        /// <summary>
        /// Linear scan that returns the first entry whose ClientId matches. On a miss, pirate is
        /// null and the result is false.
        /// </summary>
        public static bool TryGet(int clientId, out PiratePlayer pirate)
        {
            for (int i = 0; i < ActivePirates.Count; i++)
            {
                if (ActivePirates[i].ClientId == clientId)
                {
                    pirate = ActivePirates[i];
                    return true;
                }
            }

            pirate = null;
            return false;
        }

        /// <summary>
        /// Runs at subsystem registration so statics from a previous play session don't leak into
        /// the next one.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetActivePirates()
        {
            ActivePirates.Clear();
            Local = null;
        }

        /// <summary>
        /// Runs on the server. Outside local mode the name is cut to 16 UTF-16 units, or to 15 when
        /// index 15 is a high surrogate, so a surrogate pair is never split. A 20-unit name whose
        /// emoji starts at index 15 ends up 15 units long.
        /// </summary>
        [ServerRpc]
        public void RpcSetName(string name)
        {
            name = StudyNetworkSafety.PlayerName(name);
            if (!StudyLocalMode.Enabled && name != null && name.Length > 16)
                name = char.IsHighSurrogate(name[15]) ? name.Substring(0, 15) : name.Substring(0, 16);

            PlayerName = name;
            if (this.TryGetSystem<ConnectionSystem, CoreSystemHandler>(out ConnectionSystem connection))
                connection.NotePlayerName(OwnerId, PlayerName);
        }

        [ServerRpc]
        public void RpcAnnounceLeaving()
        {
            if (this.TryGetSystem<ConnectionSystem, CoreSystemHandler>(out ConnectionSystem connection))
                connection.NotePlayerLeaving(OwnerId);
        }

        /// <summary>
        /// Server only. The centre wraps into [0,360), so -30 becomes 330. The half-width is
        /// clamped to [5,180], and 180 disables the limit.
        /// </summary>
        public void SetSector(float centerDeg, float halfWidthDeg)
        {
            if (!IsServerInitialized)
                return;

            SectorCenter = Mathf.Repeat(centerDeg, 360f);
            SectorHalfWidth = Mathf.Clamp(halfWidthDeg, 5f, 180f);
        }

        [ServerRpc]
        public void RpcSetReady(bool ready)
        {
            IsReady = ready;
        }

        /// <summary>
        /// Server-side path that sets readiness without an RPC round trip.
        /// </summary>
        public void HostSetReady(bool ready)
        {
            if (IsServerInitialized)
                IsReady = ready;
        }

        /// <summary>
        /// The request goes to LobbySystem with respectCapacity set, so the outcome depends on the
        /// lobby rather than on this pirate.
        /// </summary>
        [ServerRpc]
        public void RpcRequestTeam(int team)
        {
            if (this.TryGetSystem<LobbySystem, CoreSystemHandler>(out LobbySystem lobby))
                lobby.HostAssignTeam(OwnerId, team, respectCapacity: true);
        }

        public void SetTeam(int team)
        {
            if (IsServerInitialized)
                TeamId = team;
        }

        public void SetBoatIndex(int index)
        {
            if (IsServerInitialized)
                BoatIndex = index;
        }

        /// <summary>
        /// Registers the callbacks that drive TimeManager_OnTick, TimeManager_OnPostTick and
        /// TimeManager_OnUpdate.
        /// </summary>
        public override void Awake()
        {
            SetTickCallbacks(TickCallback.Tick | TickCallback.PostTick | TickCallback.Update);
        }

        /// <summary>
        /// Caches sibling components, then inserts this pirate before the first entry with an equal
        /// or higher ClientId. Ids [1,4] plus 3 become [1,3,4]. The Contains guard prevents a
        /// duplicate entry.
        /// </summary>
        public override void OnStartNetwork()
        {
            base.OnStartNetwork();
            Gas = GetComponent<PirateGas>();
            Cosmetics = GetComponent<PirateCosmetics>();

            if (!ActivePirates.Contains(this))
            {
                int index = 0;
                while (index < ActivePirates.Count && ActivePirates[index].ClientId < ClientId)
                    index++;
                ActivePirates.Insert(index, this);
            }
        }

        /// <summary>
        /// Server defaults are no boat, full-circle sector, no stun and no cached input. The
        /// simulation starts from the replicated angle.
        /// </summary>
        public override void OnStartServer()
        {
            base.OnStartServer();
            BoatIndex = -1;
            SectorCenter = 0f;
            SectorHalfWidth = 180f;
            StunTimer = TickTimer.None;
            _hasServerInput = false;
            _angle = _prevTickAngle = AttachmentAngle;
        }

        /// <summary>
        /// The owned instance becomes Local and sends its name at once. Clearing _sentName forces
        /// the send even if the name matches an earlier one.
        /// </summary>
        public override void OnStartClient()
        {
            base.OnStartClient();
            _angle = _prevTickAngle = AttachmentAngle;

            if (IsOwner)
            {
                Local = this;
                _sentName = null;
                SendNameIfChanged();
            }
        }

        /// <summary>
        /// Name priority is the local-mode name, then the backend display name when online, then
        /// the Steam persona name, then "Player {OwnerId}". The result gets the same 16-unit,
        /// surrogate-aware cut the server applies.
        /// </summary>
        private string ResolveLocalName()
        {
            if (StudyLocalMode.Enabled)
                return StudyNetworkSafety.PlayerName(StudyFrontEnd.PlayerName);

            string name = BackendBootstrap.Online ? BackendBootstrap.DisplayName : null;
            if (string.IsNullOrEmpty(name) && this.TryGetSystem<SteamSystem, CoreSystemHandler>(out SteamSystem steam))
                name = steam.PersonaName;

            if (string.IsNullOrEmpty(name))
                name = string.Format("Player {0}", OwnerId);

            if (name.Length > 16)
                name = char.IsHighSurrogate(name[15]) ? name.Substring(0, 15) : name.Substring(0, 16);

            return name;
        }

        /// <summary>
        /// Called on start and once per second from Update, and sends an RPC only when the resolved
        /// name differs from the last one sent.
        /// </summary>
        private void SendNameIfChanged()
        {
            string name = ResolveLocalName();
            if (name == _sentName)
                return;

            _sentName = name;
            RpcSetName(name);
        }

        /// <summary>
        /// Detaches while keeping the world pose so the object isn't left under a boat anchor. It
        /// then leaves the shared list and drops the Local and boat references.
        /// </summary>
        public override void OnStopNetwork()
        {
            base.OnStopNetwork();
            if (transform.parent != null)
                transform.SetParent(null, true);

            ActivePirates.Remove(this);
            if (Local == this)
                Local = null;

            _boat = null;
        }

        /// <summary>
        /// An automatic demo bot supplies input directly. Otherwise input is always assigned the
        /// cached value, but true is returned only while that value is at most MaxRepeatTicks old.
        /// </summary>
        public bool TryGetServerInput(out PirateInput input)
        {
            if (StudyDemo.Enabled && TryGetComponent(out StudyBot bot) && bot.Automatic) { input = bot.Input(); return true; }
            input = _serverInput;
            return _hasServerInput && TimeManager.Tick - _serverInputTick <= (uint)MaxRepeatTicks;
        }

        /// <summary>
        /// Order matters here: the snapshot runs first so crew blocking inside Simulate sees
        /// tick-start angles. Stun expiry is server-only, and non-owners pass default input for the
        /// replicate call.
        /// </summary>
        protected override void TimeManager_OnTick()
        {
            SnapshotTickStartAngle();

            if (IsServerInitialized && IsStunned && StunTimer.Expired(TimeManager))
            {
                StunTimer = TickTimer.None;
                IsStunned = false;
            }

            var input = IsOwner
                ? BuildOwnerInput()
                : default;

            Simulate(input);
        }

        /// <summary>
        /// After each tick, the simulated angle becomes the reconcile state that the server's
        /// corrections are compared against.
        /// </summary>
        protected override void TimeManager_OnPostTick()
        {
            CreateReconcile();
        }

        public override void CreateReconcile()
        {
            Reconcile(new PirateSeatState
            {
                Angle = _angle
            });
        }

        /// <summary>
        /// Returns default input under autoplay or without PlayerInputSystem. Both systems are
        /// resolved lazily, and IsRacing is refreshed every tick from the connection state.
        /// </summary>
        private PirateInput BuildOwnerInput()
        {
            if (StudyTestSession.Autoplay)
                return default(PirateInput);

            if (_inputSystem == null)
                this.TryGetSystem<PlayerInputSystem, CoreSystemHandler>(out _inputSystem);

            if (_connectionSystem == null)
                this.TryGetSystem<ConnectionSystem, CoreSystemHandler>(out _connectionSystem);

            if (_inputSystem == null)
                return default(PirateInput);

            // Only the racing state rotates; lobby key config lives in UI, not PlayerActions.
            _inputSystem.IsRacing =
                _connectionSystem != null && _connectionSystem.State == LauncherState.Racing;

            return _inputSystem.BuildInput();
        }

        /// <summary>
        /// Future states are skipped. On the server, created states hold real client input and are
        /// cached, while other states reuse the cache if it is recent. Brief input loss therefore
        /// continues the last movement for up to 12 ticks.
        /// </summary>
        [Replicate]
        private void Simulate(PirateInput input,
                              ReplicateState state = ReplicateState.Invalid,
                              Channel channel = Channel.Unreliable)
        {
            if (StudyDemo.Enabled && TryGetComponent(out StudyBot bot) && bot.Automatic) input = bot.Input();
            input = StudyNetworkSafety.Input(input);
            if (state.IsFuture())
                return;

            if (IsServerInitialized)
            {
                if (state.ContainsCreated())
                {
                    _serverInput = input;
                    _serverInputTick = TimeManager.Tick;
                    _hasServerInput = true;
                }
                else if (TryGetServerInput(out PirateInput repeated))
                {
                    input = repeated;
                }
            }

            // Replays during reconciliation must not overwrite the render interpolation start.
            if (state.ContainsTicked() && !state.ContainsReplayed())
            {
                _prevTickAngle = _angle;
            }

            // While stunned the angle is frozen and the server publishes nothing new.
            if (IsStunned)
            {
                return;
            }

            var race = RaceState.Instance;
            float turnSpeed = race != null ? race.TurnSpeedDeg : _angularSpeedDeg;

            float angularDelta = 0f;

            // Hostile input can set NaN/Infinity. Infinity * tick delta can still
            // saturate into another non-finite and poison the synced angle.
            float circularMovement = input.CircularMovement;
            if (float.IsNaN(circularMovement) || float.IsInfinity(circularMovement))
                circularMovement = 0f;

            // Input is clamped to [-1,1]. An input of 0.5 at 140 deg/s with a 0.02 s tick gives a
            // step of 1.4 degrees.
            angularDelta =
                Mathf.Clamp(circularMovement, -1f, 1f)
                * turnSpeed
                * (float)TimeManager.TickDelta;

            // Crew blocking receives the sector-limited candidate. The sector overshoot goes to
            // the boat torque.
            var candidate = ApplySectorLimit(_angle, angularDelta, race, out float excess);
            _angle = ApplyCrewBlocking(_angle, candidate, angularDelta, race);
            if (IsServerInitialized)
            {
                // The server publishes the resolved seat angle and applies the boat torque.
                _attachmentAngle.Value = _angle;
                ApplyBoundaryLeanTorque(excess, race);
            }
        }

        /// <summary>
        /// Resets the predicted angle to the server's, and the prediction system then replays the
        /// owner's pending inputs from it.
        /// </summary>
        [Reconcile]
        private void Reconcile(PirateSeatState state,
                               Channel channel = Channel.Unreliable)
        {
            _angle = state.Angle;
        }

        /// <summary>
        /// Plain wrapping applies when there is no race, the sector lock is off, or the sector is
        /// effectively a full circle. For example, 350 plus 15 gives 5 and the excess stays 0.
        /// </summary>
        private float ApplySectorLimit(float current, float delta, RaceState race, out float excess)
        {
            excess = 0f;
            if (race == null || !race.SectorLock || SectorHalfWidth >= 179.9f)
                return Mathf.Repeat(current + delta, 360f);

            return StudyCrewMovement.LimitToSector(current, delta, SectorCenter, SectorHalfWidth, out excess);
        }

        /// <summary>
        /// Applied only on the server, when boundary lean is enabled, Y rotation is unlocked,
        /// excess is non-zero and the boat has a Rigidbody. An excess of 2 degrees gives about 2 ×
        /// 0.01745 × 8000 ≈ 279 of continuous torque about up, and its sign follows the excess.
        /// </summary>
        private void ApplyBoundaryLeanTorque(float excess, RaceState race)
        {
            if (race == null || !race.BoundaryLeanEnabled || race.LockRotY || Mathf.Approximately(excess, 0f))
                return;
            var b = Boat;
            var rb = b ? b.Rigidbody : null;
            if (rb == null)
                return;

            rb.AddTorque(Vector3.up * (excess * Mathf.Deg2Rad * _boundaryLeanTorque), ForceMode.Force);
        }

        // Blockers are judged on their tick-start angle for every crew member, so the
        // crew blocking result does not depend on the order of ActivePirates.
        // Snapshotted once per tick.
        private static uint s_snapshotTick = uint.MaxValue;
        /// <summary>
        /// The first pirate to tick in a given tick records the angles for all pirates, and the
        /// rest return early. Only that caller, when it is the owner, uses its predicted _angle;
        /// every other entry uses the replicated AttachmentAngle.
        /// </summary>
        private void SnapshotTickStartAngle()
        {
            uint tick = TimeManager.Tick;
            if (tick == s_snapshotTick) return;
            s_snapshotTick = tick;
            for (int i = 0; i < ActivePirates.Count; i++)
            {
                var p = ActivePirates[i];
                if (p != null)
                    p._tickStartAngle = (p == this && IsOwner) ? _angle : p.AttachmentAngle;
            }
        }

        /// <summary>
        /// Uses the boat's attachment radius, or a fixed fallback without a boat, together with the
        /// serialized gap.
        /// </summary>
        public float CrewContactGapDegrees
        {
            get
            {
                float armRadius = Boat ? Boat.AttachmentRadius : 1.27f;
                return StudyCrewMovement.ContactGap(
                    armRadius,
                    0.56f,
                    _crewBlockGapDeg);
            }
        }

        /// <summary>
        /// Returns the target unchanged when there is no race, blocking is off, there is no boat,
        /// or the requested step is negligible, so an idle pirate is never moved by blocking. A
        /// move from 350 to 5 starts as a +15 step, and each crewmate on the same boat may shrink
        /// it using the larger of the two contact gaps.
        /// </summary>
        private float ApplyCrewBlocking(float current, float target, float requestedDelta, RaceState race)
        {
            if (race == null || !race.CrewBlocking || BoatIndex < 0 || Mathf.Abs(requestedDelta) < 0.0001f)
                return target;

            float adjustedDelta = Mathf.DeltaAngle(current, target);
            for (int i = 0; i < ActivePirates.Count; i++)
            {
                var other = ActivePirates[i];
                if (!other || other == this || other.BoatIndex != BoatIndex)
                    continue;

                // The server uses the authoritative angle; clients use the per-tick snapshot.
                float otherAngle = IsServerInitialized ? other.AttachmentAngle : other._tickStartAngle;
                float otherGap = Mathf.Max(
                    CrewContactGapDegrees,
                    other.CrewContactGapDegrees);
                adjustedDelta = StudyCrewMovement.LimitDelta(current, adjustedDelta, otherAngle, otherGap);
            }

            return Mathf.Repeat(current + adjustedDelta, 360f);
        }

        /// <summary>
        /// Server only. Stops gassing and starts a tick timer, and TimeManager_OnTick clears the
        /// stun when the timer expires.
        /// </summary>
        public void Stun(float seconds)
        {
            if (IsServerInitialized)
            {
                IsStunned = true;
                Gas.ForceStopGassing();
                StunTimer = TickTimer.CreateFromSeconds(TimeManager, seconds);
            }
        }

        /// <summary>
        /// Maps angle 0 to the boat's local +Z and 90 to +X. Angle 90 with radius 2 gives local
        /// (2,0,0). It uses the replicated angle, not the smoothed render angle.
        /// </summary>
        public Vector3 GetAttachWorldPos(Transform boat, float radius)
        {
            float rad = AttachmentAngle * Mathf.Deg2Rad;
            Vector3 local =
                new Vector3(Mathf.Sin(rad), 0f, Mathf.Cos(rad)) * radius;

            return boat.position + (boat.rotation * local);
        }


        /// <summary>
        /// The direction is flattened onto the horizontal plane, and a near-vertical result falls
        /// back to world forward.
        /// </summary>
        public Vector3 GetOutwardDir(Transform boat)
        {
            float rad = AttachmentAngle * Mathf.Deg2Rad;
            Vector3 lo = new Vector3(Mathf.Sin(rad), 0f, Mathf.Cos(rad));
            Vector3 w = boat.rotation * lo;
            w.y = 0f;

            return w.sqrMagnitude > 0.0001f ? w.normalized : Vector3.forward;
        }

        /// <summary>
        /// Without a boat the pirate is detached, and in the lobby it stands at a preview seat
        /// indexed by its place in the ClientId-sorted list, facing yaw 180.
        /// </summary>
        protected override void TimeManager_OnUpdate()
        {
            if (IsOwner && Time.unscaledTime >= _nextNameCheck)
            {
                _nextNameCheck = Time.unscaledTime + 1f;
                SendNameIfChanged();
            }

            var boat = Boat;
            if (boat == null)
            {
                if (transform.parent != null)
                    transform.SetParent(null, true);
                // Lobby: stand at a preview seat instead of where the boat used to be.
                // Once a boat is assigned, the next update re-parents onto its anchor.
                if (RaceState.Instance != null && RaceState.Instance.InLobby)
                {
                    int seat = Mathf.Max(0, ActivePirates.IndexOf(this));
                    transform.position = LobbyPreviewSeats.WorldPosition(seat);
                    transform.rotation = Quaternion.Euler(0f, 180f, 0f);
                }
                return;
            }

            var boatAnchor = GetBoatAnchor(boat.transform);

            // worldPositionStays is false because the local pose is fully rewritten below.
            if (transform.parent != boatAnchor)
                transform.SetParent(boatAnchor, false);
            float radius = boat.AttachmentRadius;
            // Drops to half the boat's height below the anchor, then rises by _heightOffset. A
            // boat height of 2 gives -1 + 0.55 = -0.45.
            float heightOffset =
                (-BoatSizes.Get(boat.SizeId).Height * 0.5f) + _heightOffset;

            // Owner renders the predicted angle; everyone else eases toward the SyncVar
            // so late snapshots don't snap them around.
            var boatPos = boat.transform.position;
            // A frame-to-frame move over 8 units (squared distance 64) opens a 0.3 s window in
            // which remote pirates render their angle without easing.
            bool teleported = _hasLastBoatPos
                && (boatPos - _lastBoatPos).sqrMagnitude > SeatTeleportSqr;
            if (teleported)
                _seatSnapUntil = Time.unscaledTime + SeatSnapWindow;
            _lastBoatPos = boatPos;
            _hasLastBoatPos = true;

            // LerpAngle takes the shorter arc, so a move from 359 to 1 interpolates through 0.
            float targetAngle = IsOwner
                ? Mathf.LerpAngle(_prevTickAngle, _angle, (float)TimeManager.GetTickPercentAsDouble())
                : AttachmentAngle;

            float angle;
            if (IsOwner)
            {
                angle = targetAngle;
                _renderAngle = targetAngle;
                _renderAngleInit = true;
            }
            else if (!_renderAngleInit || Time.unscaledTime < _seatSnapUntil)
            {
                angle = _renderAngle = targetAngle;
                _renderAngleInit = true;
            }
            else
            {
                // Exponential ease toward the latest replicated target.
                _renderAngle = Mathf.LerpAngle(_renderAngle, targetAngle,
                    1f - Mathf.Exp(-SeatSmoothLerp * Time.deltaTime));
                angle = _renderAngle;
            }
            _visualAngle = angle;

            float rad = angle * Mathf.Deg2Rad;

            Vector3 orbit =
                new Vector3(Mathf.Sin(rad), 0f, Mathf.Cos(rad));

            transform.localPosition =
                orbit * radius + (Vector3.up * heightOffset);

            // Same angle mapping as GetAttachWorldPos, with the pirate facing inward toward the
            // boat centre.
            transform.localRotation =
                Quaternion.LookRotation(-orbit, Vector3.up);
        }

        /// <summary>
        /// Reuses the cached anchor while it is still a child of this boat. Otherwise it finds or
        /// creates the shared child named "~PirateAnchor", so pirates on one boat share a single
        /// anchor.
        /// </summary>
        Transform GetBoatAnchor(Transform boat)
        {
            if (_boatAnchor == null || _boatAnchor.parent != boat)
            {
                var existing = boat.Find("~PirateAnchor");
                if (existing != null)
                {
                    _boatAnchor = existing;
                }
                else
                {
                    var go = new GameObject("~PirateAnchor");
                    _boatAnchor = go.transform;
                    _boatAnchor.SetParent(boat, false);
                    _boatAnchor.localPosition = Vector3.zero;
                    _boatAnchor.localRotation = Quaternion.identity;
                }
            }

            // Counter boat scale so orbit distance & shape don't stretch with size
            var bs = boat.localScale;
            // The inverse of the boat's scale keeps the orbit in unscaled units: a boat scale of 2
            // gives an anchor scale of 0.5. Max avoids division by zero.
            _boatAnchor.localScale = new Vector3(
                1f / Mathf.Max(0.0001f, bs.x),
                1f / Mathf.Max(0.0001f, bs.y),
                1f / Mathf.Max(0.0001f, bs.z)
            );

            return _boatAnchor;
        }
    }
}
