using System;
using System.Collections.Generic;
using ObveRa.Utils;

namespace ObveRa.Core
{
    /// <summary>
    /// Tracks initialization progress for coordinator systems boot
    /// </summary>
    public class SystemInitializationProgress
    {
        /// <summary>
        /// Event fired when system initialization starts
        /// Params: systemId, currentIndex, totalCount
        /// </summary>
        public event Action<string, int, int> OnSystemInitializationStarted;

        /// <summary>
        /// Event fired when a system has completed initialization.
        /// Params: systemId, progress (0–1)
        /// </summary>
        public event Action<string, float> OnSystemInitialized;

        /// <summary>
        /// Event fired when a system is skipped after its initialization failed
        /// Params: systemId, exception
        /// </summary>
        public event Action<string, Exception> OnSystemInitializationSkipped;

        /// <summary>
        /// Event fired when a system halted the startup with a fatal failure.
        /// Params: systemId, exception
        /// </summary>
        public event Action<string, Exception> OnSystemInitializationHalted;

        /// <summary>
        /// Event fired when every registered system has been processed (initialized or skipped)
        /// </summary>
        public event Action OnAllSystemsInitialized;

        private int _totalSystems;
        private int _initializedSystems;

        private readonly List<string> _allSystemIds = new();
        private readonly List<string> _initializedSystemIds = new();
        /// <summary>
        /// Mirrors _initializedSystemIds so IsSystemInitialized is a constant-time lookup; the list
        /// keeps completion order.
        /// </summary>
        private readonly HashSet<string> _initializedSystemIdSet = new();
        private readonly List<string> _failedSystemIds = new();
        private readonly Dictionary<string, SystemInitStatus> _statuses = new Dictionary<string, SystemInitStatus>();
        private readonly List<string> _inFlight = new List<string>();
        /// <summary>
        /// The views wrap the live lists and are built once, so callers see updates without a copy.
        /// For that reason the lists must be cleared in place, never replaced.
        /// </summary>
        private readonly System.Collections.ObjectModel.ReadOnlyCollection<string> _allSystemIdsView;
        private readonly System.Collections.ObjectModel.ReadOnlyCollection<string> _initializedSystemIdsView;
        private readonly System.Collections.ObjectModel.ReadOnlyCollection<string> _failedSystemIdsView;
        private readonly System.Collections.ObjectModel.ReadOnlyCollection<string> _inFlightView;
        /// <summary>
        /// Counts starts across the whole boot, including parallel ones, and is never reset per
        /// level.
        /// </summary>
        private int _startedSystems;
        private int _currentSystemIndex;

        /// <summary>
        /// Total number of systems to initialize
        /// </summary>
        public int TotalSystems => _totalSystems;

        /// <summary>
        /// Number of systems successfully initialized
        /// </summary>
        public int InitializedSystems => _initializedSystems;

        /// <summary>
        /// Number of systems that were skipped or halted because their initialization failed
        /// </summary>
        public int FailedSystems => _failedSystemIds.Count;

        /// <summary>Number of systems that have finished initialization, successfully or not.</summary>
        public int ProcessedSystems => _initializedSystems + FailedSystems;

        /// <summary>
        /// Current progress as a float between 0 and 1. Counts every system that has
        /// finished initialization — whether it succeeded or failed — so the bar
        /// reaches 100% even for a partial degraded-startup success.
        /// </summary>
        public float Progress => _totalSystems == 0 ? 1.0f : (float)ProcessedSystems / _totalSystems;

        /// <summary>
        /// Current progress as a percentage (0-100)
        /// </summary>
        public float ProgressPercentage => Progress * 100f;

        /// <summary>
        /// ID of the first system currently being initialized, or null when none is in flight.
        /// </summary>
        public string CurrentSystemId => _inFlight.Count > 0 ? _inFlight[0] : null;

        /// <summary>
        /// IDs of every system being (or about to be) initialized in the CURRENT
        /// dependency level — initialized in parallel with each other and in registration
        /// order. Empty while no system is in flight. Single-entry in the (common) serial case.
        /// </summary>
        public IReadOnlyList<string> InFlightSystemIds => _inFlightView;

        /// <summary>
        /// 1-based count of systems whose initialization has STARTED so far
        /// (not necessarily finished).
        /// </summary>
        public int CurrentSystemIndex => _currentSystemIndex;

        /// <summary>
        /// IDs of the systems that will be initialized, in the order they will be
        /// initialized. Empty until coordinator has been initialized.
        /// </summary>
        public IReadOnlyList<string> AllSystemIds => _allSystemIdsView;

        /// <summary>
        /// IDs of systems that have been successfully initialized so far,
        /// in the order they completed.
        /// </summary>
        public IReadOnlyList<string> InitializedSystemIds => _initializedSystemIdsView;

        /// <summary>IDs of every system that finished in a non-initialized state — skipped or halted — in the order it ended.</summary>
        public IReadOnlyList<string> FailedSystemIds => _failedSystemIdsView;

        /// <summary>
        /// Whether every system has been processed (initialized or failed)
        /// </summary>
        public bool IsComplete => ProcessedSystems >= _totalSystems;

        /// <summary>
        /// Whether every system initialized successfully (none failed)
        /// </summary>
        public bool IsSuccessful => IsComplete && FailedSystems == 0;

        /// <summary>Current status of a system by ID. Returns Pending if unknown.</summary>
        public SystemInitStatus GetStatus(string systemId)
        {
            // An id never passed to Initialize also reads as Pending, the same as a registered
            // system that has not started. A null id throws ArgumentNullException from the
            // Dictionary.
            return _statuses.TryGetValue(systemId, out var status)
                ? status
                : SystemInitStatus.Pending;
        }

        /// <summary>True if the system finished initialization successfully.</summary>
        public bool IsSystemInitialized(string systemId)
        {
            return _initializedSystemIdSet.Contains(systemId);
        }

        /// <summary>
        /// Creates the progress tracker and its read-only views
        /// </summary>
        public SystemInitializationProgress()
        {
            _allSystemIdsView = _allSystemIds.AsReadOnly();
            _initializedSystemIdsView = _initializedSystemIds.AsReadOnly();
            _failedSystemIdsView = _failedSystemIds.AsReadOnly();
            _inFlightView = _inFlight.AsReadOnly();
        }

        public void Initialize(IReadOnlyList<string> orderedSystemIds)
        {
            // Resetting first keeps a second boot from adding to the previous counts. A null list
            // leaves TotalSystems at 0, which reads as Progress 1 and IsComplete true.
            Reset();

            if (orderedSystemIds == null) return;

            // A duplicate id would be counted twice in the total but share one status entry;
            // SystemCollection rejects duplicate ids before they reach this point.
            _totalSystems = orderedSystemIds.Count;
            foreach (var id in orderedSystemIds)
            {
                _allSystemIds.Add(id);
                _statuses[id] = SystemInitStatus.Pending;
            }
        }

        public void MarkSystemStarted(string systemId)
        {
            _inFlight.Add(systemId);
            // Example: with 5 systems, the third start reports (id, 3, 5). In a parallel level
            // several starts arrive before any finish, so this counts starts, not completions.
            _currentSystemIndex = ++_startedSystems;
            _statuses[systemId] = SystemInitStatus.Initializing;
            OnSystemInitializationStarted?.Invoke(systemId, _currentSystemIndex, _totalSystems);
        }

        public void MarkSystemInitialized(string systemId)
        {
            _initializedSystems++;
            _initializedSystemIds.Add(systemId);
            _initializedSystemIdSet.Add(systemId);
            _statuses[systemId] = SystemInitStatus.Initialized;
            ClearCurrent(systemId);

            // Example: 4 systems with 2 initialized and 1 skipped pass 3 / 4 = 0.75.
            OnSystemInitialized?.Invoke(systemId, Progress);
            RaiseCompletionIfDone();
        }

        public void MarkSystemSkipped(string systemId, Exception exception)
        {
            RecordFailure(systemId, SystemInitStatus.Skipped);

            OnSystemInitializationSkipped?.Invoke(systemId, exception);
            RaiseCompletionIfDone();
        }

        public void MarkSystemHalted(string systemId, Exception exception)
        {
            RecordFailure(systemId, SystemInitStatus.Halted);

            OnSystemInitializationHalted?.Invoke(systemId, exception);
            // Deliberately no completion event: a halt ends the whole startup, so
            // "all systems done" semantics would be misleading here.
        }

        private void RecordFailure(string systemId, SystemInitStatus status)
        {
            _failedSystemIds.Add(systemId);
            _statuses[systemId] = status;
            ClearCurrent(systemId);
        }

        private void ClearCurrent(string systemId)
        {
            // List.Remove takes the first match, so CurrentSystemId moves on to the
            // earliest-started system still in flight.
            _inFlight.Remove(systemId);
        }

        private void RaiseCompletionIfDone()
        {
            // Called after each success or skip, so the event fires on the mark that brings
            // ProcessedSystems up to TotalSystems. With zero systems nothing calls this, so
            // OnAllSystemsInitialized is not raised.
            if (!IsComplete)
            {
                return;
            }

            OnAllSystemsInitialized?.Invoke();

            if (FailedSystems > 0)
            {
                GameLogger.Warning($"All systems processed! {_initializedSystems} successful, {FailedSystems} failed", nameof(SystemInitializationProgress));
            }
        }

        /// <summary>
        /// Resets the progress tracking to its initial state
        /// </summary>
        public void Reset()
        {
            _totalSystems = 0;
            _initializedSystems = 0;
            _inFlight.Clear();
            _startedSystems = 0;
            _currentSystemIndex = 0;
            _allSystemIds.Clear();
            _initializedSystemIds.Clear();
            _initializedSystemIdSet.Clear();
            _failedSystemIds.Clear();
            _statuses.Clear();
        }
    }
}
