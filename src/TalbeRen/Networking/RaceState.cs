/*
 * Holds the match state that the server owns and FishNet copies to clients: lobby settings, boat
 * tuning, the race lifecycle, per-slot respawn and press state, and a run clock. Every writer
 * returns early unless IsServerInitialized, so clients only read the properties. OnStartServer
 * seeds defaults and sizes the lists. BeginCountdown arms StartCountdown, and the tick callback
 * starts the race when it expires. ReportWinner or ReportDraw ends the race and freezes the run
 * clock, and ResetToLobby clears per-match state. The update callback runs on every peer and
 * reapplies the theme whenever the synced ThemeId changes.
 */
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Utility.Template;
using ObveRa.TalbeRen;
using TalbeRen.Biomes;
using TalbeRen.Net;
using TalbeRen.Obstacles;
using TalbeRen.Systems;
using System.Collections.Generic;
using UnityEngine;

namespace TalbeRen.Networking
{
	[DisallowMultipleComponent]
	public class RaceState : TickNetworkBehaviour
	{
		public const int MinTeams = 1;
		public const int MaxTeams = 4;
		public const int MinTeamSize = 1;
		public const int MaxTeamSize = 4;
		/// <summary>
		/// Capacities that Fill gives the SyncLists in OnStartServer. Ids outside a list's range
		/// are ignored by the writers and count as available in the availability checks.
		/// </summary>
		public const int MaxItemBoxes = 16;
		public const int MaxPickups = 32;
		public const int MaxDoors = 8;
		public const int MinBoats = 1;
		public const int MaxBoats = 4;
		public const int MinLaps = 1;
		public const int MaxLaps = 5;
		/// <summary>
		/// WinnerTeam uses 0 for no result, teamId + 1 for a winner and this value for a draw, so
		/// HasWinner is also true after a draw.
		/// </summary>
		public const int DrawWinner = -1;
		/// <summary>
		/// The Min/Max pairs below are the clamp ranges that SetTurnSpeed, SetGasForce and
		/// SetSwirlBias use, and each default lies inside its range.
		/// </summary>
		public const float TurnSpeedMin = 30f;
		public const float TurnSpeedMax = 500f;
		public const float TurnSpeedDefault = 140f;
		public const float GasForceMin = 100f;
		public const float GasForceMax = 6000f;
		public const float NormalGasDefault = 235f;
		public const float SwirlMin = 0f;
		public const float SwirlMax = 1f;
		public const float SwirlDefault = 0.01f;
		public const float GasFalloffFraction = 0.3f;

		/// <summary>
		/// Set in OnStartNetwork, which runs on server and clients, and cleared in OnStopNetwork.
		/// </summary>
		public static RaceState Instance { get; private set; }

		/// <summary>
		/// Each property reads and writes the matching SyncVar declared at the end of the class,
		/// and its setter is private.
		/// </summary>
		public int TeamCount { get { return _teamCount.Value; } private set { _teamCount.Value = value; } }
		public int TeamSize { get { return _teamSize.Value; } private set { _teamSize.Value = value; } }
		public int MapId { get { return _mapId.Value; } private set { _mapId.Value = value; } }
		public int ThemeId { get { return _themeId.Value; } private set { _themeId.Value = value; } }
		public int WaterId { get { return _waterId.Value; } private set { _waterId.Value = value; } }
		/// <summary>
		/// OnStartServer seeds only this value, to -1. The other gas audio values stay at their
		/// SyncVar defaults until HostSetGasAudio runs.
		/// </summary>
		public float GasXf1Start { get { return _gasXf1Start.Value; } private set { _gasXf1Start.Value = value; } }
		public float GasXf2Start { get { return _gasXf2Start.Value; } private set { _gasXf2Start.Value = value; } }
		public float GasCrossfadeDuration { get { return _gasCrossfadeDuration.Value; } private set { _gasCrossfadeDuration.Value = value; } }
		public float GasReleaseFadeDuration { get { return _gasReleaseFadeDuration.Value; } private set { _gasReleaseFadeDuration.Value = value; } }
		public float GasReleasePitchTarget { get { return _gasReleasePitchTarget.Value; } private set { _gasReleasePitchTarget.Value = value; } }
		public int ModeId { get { return _modeId.Value; } private set { _modeId.Value = value; } }
		public int BoatCount { get { return _boatCount.Value; } private set { _boatCount.Value = value; } }
		public int LapCount { get { return _lapCount.Value; } private set { _lapCount.Value = value; } }
		public TickTimer MatchClock { get { return _matchClock.Value; } private set { _matchClock.Value = value; } }
		/// <summary>
		/// Read-only views of the SyncLists. Writes go through SetAt so that unchanged slots are
		/// not reassigned.
		/// </summary>
		public IReadOnlyList<int> TeamScore { get { return _teamScore; } }
		public IReadOnlyList<TickTimer> ItemBoxRespawnTicks { get { return _itemBoxRespawnTicks; } }
		public IReadOnlyList<TickTimer> PickupRespawnTicks { get { return _pickupRespawnTicks; } }
		public IReadOnlyList<int> PickupEffectId { get { return _pickupEffectId; } }
		public IReadOnlyList<int> DoorPressTick { get { return _doorPressTick; } }
		
		/// <summary>
		/// Mode ids checked here are 0 parkour, 1 race and 2 football, and rumble is compared with
		/// Modes.GameModes.RaftRumble. SetMode only stores values 0 to 3.
		/// </summary>
		public bool IsFootball { get { return ModeId == 2; } }
		public bool IsRace { get { return ModeId == 1; } }
		public bool IsParkour { get { return ModeId == 0; } }
		public bool IsRumble { get { return ModeId == Modes.GameModes.RaftRumble; } }
		
		/// <summary>
		/// Yields 0 whenever RemainingTime returns null.
		/// </summary>
		public float MatchRemaining { get { return MatchClock.RemainingTime(TimeManager) ?? 0f; } }
		
		/// <summary>
		/// 300 matches the match length that BeginCountdown forces in the timed-race study mode.
		/// </summary>
		public static readonly int[] MatchDurations = new[] { 60, 180, 300 };
		/// <summary>
		/// _lastThemeId and _themeApplied are local to each peer and not synced.
		/// _pendingMatchSeconds is used only on the server, to carry the match length from
		/// BeginCountdown to the end of the countdown.
		/// </summary>
		private int _lastThemeId = 0;
		private bool _themeApplied;
		private float _pendingMatchSeconds;
		
		private void ApplyTheme()
		{
			 // With no BiomeController nothing is applied, and the callers leave _themeApplied
			 // false so the update callback retries.
			 Biomes.BiomeController.Instance?.Apply(ThemeId);
		}
		
		public void HostSetWaterId(int id) { if (IsServerInitialized) WaterId = id; }
		public void HostSetGasAudio(float xf1, float xf2, float crossfadeDur, float releaseDur, float releasePitch)
		{
			if (!IsServerInitialized) return;
			GasXf1Start = xf1;
			GasXf2Start = xf2;
			GasCrossfadeDuration = crossfadeDur;
			GasReleaseFadeDuration = releaseDur;
			GasReleasePitchTarget = releasePitch;
		}

		private void Awake()
		{
			// Turns on the tick and update callbacks that drive TimeManager_OnTick and
			// TimeManager_OnUpdate.
			SetTickCallbacks(TickCallback.Tick | TickCallback.Update);
		}

		public override void OnStartNetwork()
		{
			base.OnStartNetwork();
			Instance = this;
			// Recording the current theme first stops the update callback from applying it a
			// second time. If no controller exists yet, _themeApplied stays false and the update
			// loop retries each frame.
			_lastThemeId = ThemeId;
			ApplyTheme();
			_themeApplied = BiomeController.Instance != null;
		}

		public override void OnStartServer()
		{
			base.OnStartServer();
			
			// These defaults leave the match in the lobby, because RaceRunning is false and
			// WinnerTeam is 0. MapId 7 is the map that SetMode picks for a mode that is not race,
			// football or rumble.
			TeamCount = 2;
			TeamSize = 2;
			MapId = 7;
			ThemeId = 0;
			WaterId = -1;
			GasXf1Start = -1f;
			RaceRunning = false;
			WinnerTeam = 0;
			ModeId = 0;
			BoatCount = 2;
			LapCount = 3;
			MatchClock = TickTimer.None;
			
			// On first start the lists are empty, so each one is padded to its capacity with the
			// reset value.
			Fill(_teamScore, MaxTeams, 0);
			Fill(_itemBoxRespawnTicks, MaxItemBoxes, TickTimer.None);
			Fill(_pickupRespawnTicks, MaxPickups, TickTimer.None);
			Fill(_pickupEffectId, MaxPickups, 0);
			Fill(_doorPressTick, MaxDoors, 0);
			
			TurnSpeedDeg = TurnSpeedDefault;
			NormalGasForce = NormalGasDefault;
			SwirlBias = SwirlDefault;
			CrewBlocking = true;
			SectorLock = false;
			LockRotX = false;
			LockRotY = false;
			BoundaryLeanEnabled = false;
		}

		public override void OnStopNetwork()
		{
			base.OnStopNetwork();
			// Only clears the static if it still points here, so a newer instance that has already
			// registered is not wiped.
			if (Instance == this) Instance = null;
		}

		/// <summary>
		/// Pads the list up to capacity, then overwrites every entry, and it never trims a longer
		/// list. Example: Count 2 and capacity 4 adds two entries, then sets all four to value.
		/// </summary>
		static void Fill<T>(SyncList<T> list, int capacity, T value)
		{
			for (int i = list.Count; i < capacity; i++) list.Add(value);
			for (int i = 0; i < list.Count; i++) SetAt(list, i, value);
		}

		/// <summary>
		/// Out-of-range indexes are ignored. An equal value skips the assignment, so no change is
		/// queued for a slot that did not change.
		/// </summary>
		static void SetAt<T>(SyncList<T> list, int index, T value)
		{
			if (index < 0 || index >= list.Count) return;
			if (EqualityComparer<T>.Default.Equals(list[index], value)) return;
			list[index] = value;
		}

		protected override void TimeManager_OnTick()
		{
			if (!IsServerInitialized) return;
			// Runs on the server only, while in the lobby, once the countdown expires. Clearing
			// StartCountdown right after means this block fires once per countdown.
			if (!RaceRunning && !HasWinner && StartCountdown.Expired(TimeManager))
			{
				StartCountdown = TickTimer.None;
				RaceRunning = true;
				// A RunStartTick that is not zero with RunEndTick at 0 means the run clock is
				// live, and RunElapsedSeconds counts up from here.
				RunStartTick = TimeManager.Tick;
				RunEndTick = 0;
				// The match clock starts only if BeginCountdown queued a positive length. The
				// queued length is then cleared.
				if (_pendingMatchSeconds > 0f)
				{
					StartMatchClock(_pendingMatchSeconds);
					_pendingMatchSeconds = 0f;
				}
			}

			int tick = (int)TimeManager.Tick;
			// Every tick, each active pickup with a non-negative SpawnId is offered to
			// SelectPickup. That call does nothing for slots that are respawning or already hold
			// an effect.
			var pickups = Obstacles.RandomPickup.Active;
			for (int i = 0; i < pickups.Count; i++)
			{
				var p = pickups[i];
				if (p == null) continue;
				int id = p.SpawnId;
				if (id < 0) continue;
				SelectPickup(id, p.Allowed, tick);
			}
		}

		protected override void TimeManager_OnUpdate()
		{
			// Reapplies when the synced theme changes or when an earlier apply found no
			// controller. _lastThemeId is updated either way, and the unset _themeApplied keeps
			// the retry going.
			if (ThemeId != _lastThemeId || !_themeApplied)
			{
				if (BiomeController.Instance != null)
				{
					ApplyTheme();
					_themeApplied = true;
				}
				_lastThemeId = ThemeId;
			}
		}

		public void SetTeamCount(int count)
		{
			// Accepted only in the lobby, which still includes the countdown, and never in
			// football, which fixes teams at 2 of 2.
			if (!IsServerInitialized || !InLobby || IsFootball)
				return;
			// The cap is 13 with StudyLocalMode in rumble and MaxTeams otherwise. For example, 9
			// becomes 4 normally. BoatCount follows TeamCount.
			TeamCount = Mathf.Clamp(count, MinTeams, (StudyLocalMode.Enabled && IsRumble) ? 13 : MaxTeams);
			BoatCount = TeamCount;
		}

		/// <summary>
		/// Returns false when the core handler is missing or has no ConnectionSystem registered,
		/// and the notice RPCs then do nothing.
		/// </summary>
		private static bool TryGetConnection(out ConnectionSystem connection)
		{
			connection = null;
			var core = ObveRa.Core.Singleton<CoreSystemHandler>.Instance;
			return core != null && core.TryGetSystem(out connection);
		}
		public void SetTeamSize(int size)
		{
			if (!IsServerInitialized || !InLobby || IsFootball)
				return;
			TeamSize = Mathf.Clamp(size, MinTeamSize, MaxTeamSize);
		}

		public void SetMode(int modeId)
		{
			if (!IsServerInitialized || !InLobby)
				return;
			// Football forces 2 teams of 2 and leaves BoatCount as it was. Every other mode copies
			// TeamCount into BoatCount.
			ModeId = Mathf.Clamp(modeId, 0, 3);
			if (IsFootball)
			{
				TeamCount = 2;
				TeamSize = 2;
			}
			else
				BoatCount = TeamCount;
			// Race uses map 5, football or rumble uses map 4, and any other mode uses map 7.
			MapId = IsRace ? 5 : ((IsFootball || IsRumble) ? 4 : 7);
		}

		public void SetBoatCount(int n)
		{
			if (!IsServerInitialized || !InLobby)
				return;
			// Teams follow boats except in football, where TeamCount stays at 2. For example, n =
			// 0 gives 1 boat, and 1 team outside football.
			BoatCount = Mathf.Clamp(n, MinBoats, (StudyLocalMode.Enabled && IsRumble) ? 13 : MaxBoats);
			if (!IsFootball)
				TeamCount = BoatCount;
		}

		public void SetLapCount(int n)
		{
			if (!IsServerInitialized || !InLobby)
				return;
			LapCount = Mathf.Clamp(n, MinLaps, MaxLaps);
		}

		public void SetThemeId(int id)
		{
			if (!IsServerInitialized) return;
			// With no BiomeController, a theme count of 1 is passed to ClampThemeId.
			int count = BiomeController.Instance != null ? BiomeController.Instance.ThemeCount : 1;
			ThemeId = BiomeController.ClampThemeId(id, count);
		}

		/// <summary>
		/// The tuning setters and toggles below have no lobby check, so they also take effect
		/// during a race.
		/// </summary>
		public void SetTurnSpeed(float degPerSec)
		{
			if (!IsServerInitialized) return;
			TurnSpeedDeg = Mathf.Clamp(degPerSec, TurnSpeedMin, TurnSpeedMax);
		}

		public void SetGasForce(float normal)
		{
			if (!IsServerInitialized) return;
			NormalGasForce = Mathf.Clamp(normal, GasForceMin, GasForceMax);
		}

		public void SetSwirlBias(float bias)
		{
			if (!IsServerInitialized) return;
			SwirlBias = Mathf.Clamp(bias, SwirlMin, SwirlMax);
		}

		public void SetBoundaryLean(bool on)
		{
			if (!IsServerInitialized) return;
			BoundaryLeanEnabled = on;
		}

		public void SetSectorLock(bool on)
		{
			if (!IsServerInitialized) return;
			SectorLock = on;
		}

		public void SetCrewBlocking(bool on)
		{
			if (!IsServerInitialized) return;
			CrewBlocking = on;
		}

		public void SetRotationLock(bool lockX, bool lockY)
		{
			if (!IsServerInitialized) return;
			LockRotX = lockX;
			LockRotY = lockY;
		}

		public void BeginCountdown(float seconds, float matchSeconds = 0f)
		{
			// Ignored while racing or after a result. Calling again during a countdown re-arms the
			// timer and replaces the queued match length.
			if (!IsServerInitialized || RaceRunning || HasWinner) return;
			StartCountdown = TickTimer.CreateFromSeconds(TimeManager, seconds);
			// The timed-race study mode overrides the match length to 300 seconds.
			_pendingMatchSeconds = StudyTimedRace.IsMode(this) ? 300f : matchSeconds;
		}

		public void ReportWinner(int teamId)
		{
			if (!IsServerInitialized || HasWinner) return;
			// The + 1 keeps team 0 apart from the "no result" value 0, so team 0 is stored as 1.
			WinnerTeam = teamId + 1;
			RaceRunning = false;
			FreezeRunClock();
		}

		public void StartMatchClock(float seconds)
		{
			if (!IsServerInitialized)
				return;
			// Starts or restarts the clock whatever the race state.
			MatchClock = TickTimer.CreateFromSeconds(TimeManager, seconds);
		}
		public void AddScore(int teamId)
		{
			// Invalid team ids are ignored. A valid one gains exactly 1 point.
			if (!IsServerInitialized || teamId < 0 || teamId >= TeamScore.Count) return;
			SetAt(_teamScore, teamId, TeamScore[teamId] + 1);
		}

		public bool IsItemBoxAvailable(int boxId)
		{
			// Ids outside the list count as available. A box is available when its timer is not
			// running or has expired.
			if (boxId < 0 || boxId >= ItemBoxRespawnTicks.Count) return true;
			var t = ItemBoxRespawnTicks[boxId];
			return !t.IsRunning || t.Expired(TimeManager);
		}

		public void PickUpItemBox(int boxId, float respawnSeconds)
		{
			if (!IsServerInitialized || boxId < 0 || boxId >= ItemBoxRespawnTicks.Count) return;
			SetAt(_itemBoxRespawnTicks, boxId, TickTimer.CreateFromSeconds(TimeManager, respawnSeconds));
		}

		/// <summary>
		/// A pure function, so the same tick and spawnId always yield the same effect. Null or
		/// empty allowed gives GasBoost.
		/// </summary>
		public static PickupEffectType PickPickupEffect(PickupEffectType[] allowed, int tick, int spawnId)
		{
			if (allowed == null || allowed.Length == 0) return PickupEffectType.GasBoost;
			// The int multiplications wrap in the default unchecked context. The XOR-shift and
			// multiply steps then mix the bits before the modulo.
			uint h = (uint)(tick * 73856093 ^ spawnId * 19349663);
			h ^= h >> 13;
			h *= 0x5bd1e995u;
			h ^= h >> 15;
			// The modulo keeps the index inside allowed, e.g. h = 10 with 3 allowed gives index 1.
			return allowed[(int)(h % (uint)allowed.Length)];
		}
		
		public bool IsPickupAvailable(int id)
		{
			if (id < 0 || id >= PickupRespawnTicks.Count) return true;
			var t = PickupRespawnTicks[id];
			return !t.IsRunning || t.Expired(TimeManager);
		}

		public PickupEffectType CurrentEffect(int id)
		{
			// A stored 0 means no effect has been chosen, and it is reported as GasBoost, as are
			// out-of-range ids.
			if (id < 0 || id >= PickupEffectId.Count || PickupEffectId[id] == 0) return PickupEffectType.GasBoost;
			return (PickupEffectType)PickupEffectId[id];
		}

		public void SelectPickup(int id, PickupEffectType[] allowed, int tick)
		{
			if (!IsServerInitialized || id < 0 || id >= PickupEffectId.Count) return;
			// Skips slots that are respawning or already hold an effect, so an effect stays fixed
			// from selection until pickup.
			if (!IsPickupAvailable(id)) return;
			if (PickupEffectId[id] != 0) return;
			SetAt(_pickupEffectId, id, (int)PickPickupEffect(allowed, tick, id));
		}

		public void PickUpPickup(int id, float respawnSeconds)
		{
			if (!IsServerInitialized || id < 0 || id >= PickupRespawnTicks.Count) return;
			// Starts the respawn and clears the effect. After the timer expires, the next tick
			// picks a fresh effect from a new tick value.
			SetAt(_pickupRespawnTicks, id, TickTimer.CreateFromSeconds(TimeManager, respawnSeconds));
			SetAt(_pickupEffectId, id, 0);
		}

		public void ReportDraw()
		{
			if (!IsServerInitialized || HasWinner) return;
			// HasWinner becomes true, so a later ReportWinner is ignored.
			WinnerTeam = DrawWinner;
			RaceRunning = false;
			FreezeRunClock();		
		}

		public void ResetToLobby()
		{
			if (!IsServerInitialized) return;

			// Returns to the lobby and clears the countdown, run clock, match clock and every list
			// slot. Mode, team, lap and tuning settings are kept.
			WinnerTeam = 0;
			RaceRunning = false;
			StartCountdown = TickTimer.None;

			RunBaseSeconds = 0f;
			RunStartTick = 0;
			RunEndTick = 0;
			MatchClock = TickTimer.None;

			for (int i = 0; i < TeamScore.Count; i++) SetAt(_teamScore, i, 0);
			for (int i = 0; i < ItemBoxRespawnTicks.Count; i++) SetAt(_itemBoxRespawnTicks, i, TickTimer.None);
			for (int i = 0; i < PickupRespawnTicks.Count; i++) SetAt(_pickupRespawnTicks, i, TickTimer.None);
			for (int i = 0; i < PickupEffectId.Count; i++) SetAt(_pickupEffectId, i, 0);
			for (int i = 0; i < DoorPressTick.Count; i++) SetAt(_doorPressTick, i, 0);
		}

		public void PressDoor(int id, int tick)
		{
			// Only the first press counts. Later presses are ignored until ResetToLobby zeros the
			// slot.
			if (!IsServerInitialized || id < 0 || id >= DoorPressTick.Count || DoorPressTick[id] != 0) return;
			// 0 means unpressed, so a press at tick 0 is stored as 1.
			SetAt(_doorPressTick, id, Mathf.Max(1, tick));
		}
		public bool CanMove { get { return RaceRunning; } }
		public bool HasWinner { get { return WinnerTeam != 0; } }
		/// <summary>
		/// Stays true during the countdown, so lobby setters still accept changes until the race
		/// starts.
		/// </summary>
		public bool InLobby { get { return !RaceRunning && !HasWinner; } }
		public TickTimer StartCountdown { get { return _startCountdown.Value; } private set { _startCountdown.Value = value; } }
		public float CountdownRemaining { get { return StartCountdown.RemainingTime(TimeManager) ?? 0f; } }
		public float TurnSpeedDeg { get { return _turnSpeedDeg.Value; } private set { _turnSpeedDeg.Value = value; } }
		public float NormalGasForce { get { return _normalGasForce.Value; } private set { _normalGasForce.Value = value; } }
		public float SwirlBias { get { return _swirlBias.Value; } private set { _swirlBias.Value = value; } }
		public bool CrewBlocking { get { return _crewBlocking.Value; } private set { _crewBlocking.Value = value; } }
		public bool SectorLock { get { return _sectorLock.Value; } private set { _sectorLock.Value = value; } }
		public bool LockRotX { get { return _lockRotX.Value; } private set { _lockRotX.Value = value; } }
		public bool LockRotY { get { return _lockRotY.Value; } private set { _lockRotY.Value = value; } }
		public bool BoundaryLeanEnabled { get { return _boundaryLeanEnabled.Value; } private set { _boundaryLeanEnabled.Value = value; } }
		public bool RaceRunning { get { return _raceRunning.Value; } private set { _raceRunning.Value = value; } }
		public int WinnerTeam { get { return _winnerTeam.Value; } private set { _winnerTeam.Value = value; } }
		public float RunBaseSeconds { get { return _runBaseSeconds.Value; } private set { _runBaseSeconds.Value = value; } }
		/// <summary>
		/// 0 in either tick means not set. These are private, so only this class writes them.
		/// </summary>
		uint RunStartTick { get { return _runStartTick.Value; } set { _runStartTick.Value = value; } }
		uint RunEndTick { get { return _runEndTick.Value; } set { _runEndTick.Value = value; } }

		public float RunElapsedSeconds
		{
			get
			{
				// Before any start this returns just the base seconds. After FreezeRunClock it
				// measures to RunEndTick, otherwise to the current tick. Example: start 1000, now
				// 1600, TickDelta 1/60 and base 5 gives 5 + 10 = 15 seconds.
				if (RunStartTick == 0 || TimeManager == null) return RunBaseSeconds;
				uint end = RunEndTick != 0 ? RunEndTick : TimeManager.Tick;
				// The comparison stops the unsigned subtraction from wrapping when end is not
				// after start.
				double tickSpan = end > RunStartTick ? (end - RunStartTick) * TimeManager.TickDelta : 0;
				return RunBaseSeconds + (float)tickSpan;
			}
		}

		/// <summary>
		/// Negative input is stored as 0. ResetToLobby zeros this offset.
		/// </summary>
		public void HostSetRunBaseSeconds(float seconds)
		{
			if (!IsServerInitialized) return;
			RunBaseSeconds = Mathf.Max(0f, seconds);
		}

		void FreezeRunClock()
		{
			// Freezes only a clock that was started, and only once, so a later end call keeps the
			// first end tick.
			if (RunStartTick != 0 && RunEndTick == 0)
				RunEndTick = TimeManager.Tick;
		}

		/// <summary>
		/// These ObserversRpc methods are called on the server and run on observing clients. Each
		/// forwards to ConnectionSystem when one is found.
		/// </summary>
		[ObserversRpc]
		public void RpcPlayerLeftNotice(string playerName, int reason)
		{
			if (TryGetConnection(out var connection))
				connection.ShowPlayerLeftNotice(playerName, (ConnectionSystem.PlayerLeaveReason) reason);
		}
		[ObserversRpc]
		public void RpcVersionNotice(string theirVersion)
		{
			if (TryGetConnection(out var connection))
				connection.ShowVersionNotice(theirVersion);
		}
		/// <summary>
		/// ExcludeServer keeps the host's own client from running this.
		/// </summary>
		[ObserversRpc(ExcludeServer = true)]
		public void RpcHostClosing()
		{
			if (TryGetConnection(out var connection))
				connection.NoteHostClosing();
		}

		/// <summary>
		/// Backing stores for the properties above, all built with the same SyncTypeSettings(0f).
		/// </summary>
		public readonly SyncVar<int> _teamCount = new SyncVar<int>(new SyncTypeSettings(0f));
		public readonly SyncVar<int> _teamSize = new SyncVar<int>(new SyncTypeSettings(0f));
		public readonly SyncVar<int> _mapId = new SyncVar<int>(new SyncTypeSettings(0f));
		public readonly SyncVar<int> _themeId = new SyncVar<int>(new SyncTypeSettings(0f));
		public readonly SyncVar<int> _waterId = new SyncVar<int>(new SyncTypeSettings(0f));
		public readonly SyncVar<float> _gasXf1Start = new SyncVar<float>(new SyncTypeSettings(0f));
		public readonly SyncVar<float> _gasXf2Start = new SyncVar<float>(new SyncTypeSettings(0f));
		public readonly SyncVar<float> _gasCrossfadeDuration = new SyncVar<float>(new SyncTypeSettings(0f));
		public readonly SyncVar<float> _gasReleaseFadeDuration = new SyncVar<float>(new SyncTypeSettings(0f));
		public readonly SyncVar<float> _gasReleasePitchTarget = new SyncVar<float>(new SyncTypeSettings(0f));
		public readonly SyncVar<int> _modeId = new SyncVar<int>(new SyncTypeSettings(0f));
		public readonly SyncVar<int> _boatCount = new SyncVar<int>(new SyncTypeSettings(0f));
		public readonly SyncVar<int> _lapCount = new SyncVar<int>(new SyncTypeSettings(0f));
		public readonly SyncVar<TickTimer> _matchClock = new SyncVar<TickTimer>(new SyncTypeSettings(0f));
		/// <summary>
		/// These lists start empty, and Fill in OnStartServer gives them their fixed capacities.
		/// </summary>
		public readonly SyncList<int> _teamScore = new SyncList<int>(new SyncTypeSettings(0f));
		public readonly SyncList<TickTimer> _itemBoxRespawnTicks = new SyncList<TickTimer>(new SyncTypeSettings(0f));
		public readonly SyncList<TickTimer> _pickupRespawnTicks = new SyncList<TickTimer>(new SyncTypeSettings(0f));
		public readonly SyncList<int> _pickupEffectId = new SyncList<int>(new SyncTypeSettings(0f));
		public readonly SyncList<int> _doorPressTick = new SyncList<int>(new SyncTypeSettings(0f));
		public readonly SyncVar<float> _turnSpeedDeg = new SyncVar<float>(new SyncTypeSettings(0f));
		public readonly SyncVar<float> _normalGasForce = new SyncVar<float>(new SyncTypeSettings(0f));
		public readonly SyncVar<float> _swirlBias = new SyncVar<float>(new SyncTypeSettings(0f));
		public readonly SyncVar<bool> _crewBlocking = new SyncVar<bool>(new SyncTypeSettings(0f));
		public readonly SyncVar<bool> _sectorLock = new SyncVar<bool>(new SyncTypeSettings(0f));
		public readonly SyncVar<bool> _lockRotX = new SyncVar<bool>(new SyncTypeSettings(0f));
		public readonly SyncVar<bool> _lockRotY = new SyncVar<bool>(new SyncTypeSettings(0f));
		public readonly SyncVar<bool> _boundaryLeanEnabled = new SyncVar<bool>(new SyncTypeSettings(0f));
		public readonly SyncVar<bool> _raceRunning = new SyncVar<bool>(new SyncTypeSettings(0f));
		public readonly SyncVar<TickTimer> _startCountdown = new SyncVar<TickTimer>(new SyncTypeSettings(0f));
		public readonly SyncVar<int> _winnerTeam = new SyncVar<int>(new SyncTypeSettings(0f));
		public readonly SyncVar<float> _runBaseSeconds = new SyncVar<float>(new SyncTypeSettings(0f));
		/// <summary>
		/// Stored as uint to match TimeManager.Tick.
		/// </summary>
		public readonly SyncVar<uint> _runStartTick = new SyncVar<uint>(new SyncTypeSettings(0f));
		public readonly SyncVar<uint> _runEndTick = new SyncVar<uint>(new SyncTypeSettings(0f));
	}
}
