/*
 * Exposes the lobby's match rules by reading them from the RaceState singleton and writing them
 * back through it. The match duration is the one value kept locally. Reads fall back to RaceState
 * defaults, or to fixed booleans, when no instance exists. OnUpdate polls the instance every tick
 * and raises Changed when any watched value differs from its last snapshot, so changes not made
 * through these setters still reach listeners. Each setter silently does nothing unless RaceState
 * exists and reports server initialization. Otherwise it forwards the value and may raise Toast
 * with a message, Changed, or both.
 */
using Cysharp.Threading.Tasks;
using ObveRa.Core;
using ObveRa.Localization;
using TalbeRen.Biomes;
using TalbeRen.Networking;
using TalbeRen.Utils;
using UnityEngine;

namespace TalbeRen.Systems
{
    /// <summary>
    /// Lobiden oyun kuralı ayarlama — RaceState proxy'si.
    /// </summary>
    public class MatchConfigSystem : IGameSystem, IUpdateableSystem
    {
        public string SystemId => nameof(MatchConfigSystem);

        /// <summary>
        /// Raised directly by some setters and also by OnUpdate when its snapshot detects a
        /// difference, so a single write can raise it twice: once from the setter and again on the
        /// next poll.
        /// </summary>
        public event System.Action Changed;
        /// <summary>
        /// Carries a ready-to-show message string. Only the duration, theme, sector lock, crew
        /// blocking and rotation lock setters raise it.
        /// </summary>
        public event System.Action<string> Toast;

        /// <summary>
        /// Held here rather than in RaceState, so OnUpdate never watches it and only
        /// SetMatchDuration raises Changed for it. The default is 180 seconds.
        /// </summary>
        private float _matchDurationSec = 180f;
        /// <summary>
        /// NaN sentinels: Mathf.Approximately returns false when either side is NaN. The first
        /// OnUpdate that finds an instance therefore always sees a change and takes a full
        /// snapshot.
        /// </summary>
        private float _lastTurn = float.NaN;
        private float _lastNormalGas = float.NaN;
        private float _lastSwirl = float.NaN;
        /// <summary>
        /// -1 never equals the 0/1 encoding used for the flags, which forces the same first
        /// snapshot for the flag fields.
        /// </summary>
        private int _lastSector = -1;
        private int _lastCrewBlocking = -1;
        private int _lastRotX = -1;
        private int _lastRotY = -1;

        /// <summary>
        /// Gate for every setter. A missing instance, or one not yet initialized as server, turns
        /// each write into a no-op.
        /// </summary>
        private static bool CanWrite =>
            RaceState.Instance != null && RaceState.Instance.IsServerInitialized;

        // ---------- Read-only proxies (RaceState) ----------
        public float MatchDuration => _matchDurationSec;
        public float TurnSpeedDeg => RaceState.Instance != null ? RaceState.Instance.TurnSpeedDeg : RaceState.TurnSpeedDefault;
        public float NormalGasForce => RaceState.Instance != null ? RaceState.Instance.NormalGasForce : RaceState.NormalGasDefault;
        public float SwirlBias => RaceState.Instance != null ? RaceState.Instance.SwirlBias : RaceState.SwirlDefault;
        public bool CrewBlocking => RaceState.Instance != null && RaceState.Instance.CrewBlocking;
        /// <summary>
        /// SectorLock and both rotation locks read as true when there is no instance, while
        /// CrewBlocking and BoundaryLeanEnabled read as false.
        /// </summary>
        public bool SectorLock => RaceState.Instance == null || RaceState.Instance.SectorLock;
        public bool LockRotX => RaceState.Instance == null || RaceState.Instance.LockRotX;
        public bool LockRotY => RaceState.Instance == null || RaceState.Instance.LockRotY;
        public bool BoundaryLeanEnabled => RaceState.Instance != null && RaceState.Instance.BoundaryLeanEnabled;

        public UniTask Initialize() => UniTask.CompletedTask;

        public void OnUpdate(float deltaTime)
        {
            RaceState s = RaceState.Instance;
            // With no instance there is nothing to compare, and the snapshot keeps its previous
            // values.
            if (s == null)
            {
                return;
            }

            // BoundaryLeanEnabled, the theme and the duration are not part of this comparison, so
            // changes to them never raise Changed from here.
            bool changed =
                !Mathf.Approximately(s.TurnSpeedDeg, _lastTurn)
                || !Mathf.Approximately(s.NormalGasForce, _lastNormalGas)
                || !Mathf.Approximately(s.SwirlBias, _lastSwirl)
                || (s.CrewBlocking ? 1 : 0) != _lastCrewBlocking
                || (s.SectorLock ? 1 : 0) != _lastSector
                || (s.LockRotX ? 1 : 0) != _lastRotX
                || (s.LockRotY ? 1 : 0) != _lastRotY;

            // The whole snapshot is refreshed together, so several fields changing in the same
            // tick produce one event.
            if (changed)
            {
                _lastTurn = s.TurnSpeedDeg;
                _lastNormalGas = s.NormalGasForce;
                _lastSwirl = s.SwirlBias;
                _lastCrewBlocking = s.CrewBlocking ? 1 : 0;
                _lastSector = s.SectorLock ? 1 : 0;
                _lastRotX = s.LockRotX ? 1 : 0;
                _lastRotY = s.LockRotY ? 1 : 0;
                Changed?.Invoke();
            }
        }

        // ---------- Setters (server-only) ----------
        public void SetMatchDuration(int seconds)
        {
            if (!CanWrite)
            {
                return;
            }
            // The int is stored as a float without range checks. The toast formats the same
            // seconds through MatchTimeFormat.
            _matchDurationSec = seconds;
            Toast?.Invoke(
                Loc.Get(
                    "net.toast.duration_changed",
                    ("duration", MatchTimeFormat.Format(seconds))
                )
            );
            Changed?.Invoke();
        }

        public void SetTheme(int id)
        {
            if (!CanWrite)
            {
                return;
            }
            RaceState.Instance.SetThemeId(id);
            // Built from a fixed prefix plus the theme name, or Default when no BiomeController
            // exists. This setter raises no Changed, and OnUpdate does not watch the theme.
            Toast?.Invoke("Tema: " + (BiomeController.Instance != null ? BiomeController.Instance.ThemeName(id) : "Default"));
        }

        public void SetTurnSpeed(float degPerSec)
        {
            if (!CanWrite)
            {
                return;
            }
            // Changed fires immediately rather than waiting for OnUpdate to notice the new value.
            RaceState.Instance.SetTurnSpeed(degPerSec);
            Changed?.Invoke();
        }

        public void SetGasForce(float normal)
        {
            if (!CanWrite)
            {
                return;
            }
            RaceState.Instance.SetGasForce(normal);
            Changed?.Invoke();
        }

        public void SetSwirlBias(float bias)
        {
            if (!CanWrite)
            {
                return;
            }
            RaceState.Instance.SetSwirlBias(bias);
            Changed?.Invoke();
        }

        public void SetSectorLock(bool on)
        {
            if (!CanWrite)
            {
                return;
            }
            // Raises only Toast. Changed listeners learn of the new lock through OnUpdate's
            // polling.
            RaceState.Instance.SetSectorLock(on);
            Toast?.Invoke(
                on
                    ? Loc.Get("net.toast.sector_lock_on")
                    : Loc.Get("net.toast.sector_lock_off")
            );
        }

        public void SetBoundaryLean(bool on)
        {
            if (!CanWrite)
            {
                return;
            }
            // Raises neither Toast nor Changed, and OnUpdate does not poll this flag.
            RaceState.Instance.SetBoundaryLean(on);
        }

        public void SetCrewBlocking(bool on)
        {
            if (!CanWrite)
            {
                return;
            }
            RaceState.Instance.SetCrewBlocking(on);
            Toast?.Invoke(
                on
                    ? Loc.Get("net.toast.crew_blocking_on")
                    : Loc.Get("net.toast.crew_blocking_off")
            );
        }

        public void SetRotationLock(bool lockX, bool lockY)
        {
            if (!CanWrite)
            {
                return;
            }
            // The toast picks one of four keys from the two flags. For example, lockX=false and
            // lockY=true gives rotation_lock_y_only.
            RaceState.Instance.SetRotationLock(lockX, lockY);
            Toast?.Invoke(
                !lockX
                    ? (lockY ? Loc.Get("net.toast.rotation_lock_y_only") : Loc.Get("net.toast.rotation_lock_none"))
                    : (lockY ? Loc.Get("net.toast.rotation_lock_xy") : Loc.Get("net.toast.rotation_lock_x_only"))
            );
        }
    }
}
