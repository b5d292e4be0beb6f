/*
 * Keeps the saved list of hosted runs from the main save store and one active run being played. A
 * new run lives only in memory until its first checkpoint or death record stores it. New runs are
 * only added to the list while it holds fewer than MAX_RUNS entries. Once a run is stored, each
 * record, pause or quit rewrites the whole list without awaiting the write and raises
 * OnRunsChanged. The list is kept sorted with the most recently updated run first. Completing a
 * stored run removes it from the list, while releasing it saves it and clears the active slot.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using ObveRa.Core;
using ObveRa.Save;
using ObveRa.Utils;

namespace TalbeRen.Save
{
    [RequireSystem(typeof(ISaveSystem))]
    public sealed class HostRunSystem : IGameSystem, IQuittableSystem, IPausableSystem
    {
        public const int MAX_RUNS = 5;

        readonly ISaveSystem _save;
        HostRunsData _data = new();
        HostRunData _activeRun;
        /// <summary>
        /// True once _activeRun is an element of _data.runs, so later saves update that entry in
        /// place instead of adding it again.
        /// </summary>
        bool _isActiveRunStored;
        /// <summary>
        /// Reset by StartNew, so the limit warning is logged at most once per new run rather than
        /// on every record.
        /// </summary>
        bool _hasWarnedLimit;

        public string SystemId => "HostRunSystem";
        public IReadOnlyList<HostRunData> Runs => _data.runs;
        /// <summary>
        /// Counts stored runs only; an unstored active run does not count toward the limit.
        /// </summary>
        public bool CanStartNew => _data.runs.Count < MAX_RUNS;

        public event Action OnRunsChanged;

        public HostRunSystem(ISaveSystem save) => _save = save;

        public async UniTask Initialize()
        {
            // A missing save yields an empty container, and null or id-less entries are dropped so
            // that lookups by id only see usable runs.
            _data = await _save.LoadAsync<HostRunsData>(PuffSaveKeys.HostRuns) ?? new HostRunsData();
            _data.runs ??= new List<HostRunData>();
            _data.runs.RemoveAll(run => run == null || string.IsNullOrEmpty(run.id));
            SortRuns();
        }

        public void StartNew()
        {
            // The "N" format gives a 32-digit hex id with no hyphens; updatedAt stays 0 until the
            // run is first stored.
            _activeRun = new HostRunData
            {
                id = Guid.NewGuid().ToString("N"),
                createdAt = NowMilliseconds()
            };
            _isActiveRunStored = false;
            _hasWarnedLimit = false;
        }

        public bool Continue(string runId)
        {
            var run = Find(runId);
            if (run == null)
                return false;

            // The resumed object is the list entry itself, so later records mutate it in place and
            // nothing is re-added.
            _activeRun = run;
            _isActiveRunStored = true;
            return true;
        }

        public void Delete(string runId)
        {
            // Releasing first keeps the active slot from pointing at a run that is about to be
            // removed.
            if (_activeRun?.id == runId)
                ReleaseActiveRun();

            // An unknown id removes nothing, so nothing is saved and no event is raised.
            if (_data.runs.RemoveAll(run => run.id == runId) == 0)
                return;

            Persist();
            RaiseRunsChanged();
        }

        public HostRunData GetOrStartActiveRun()
        {
            // Lazily starts an unstored run, so the getters, SetMap and the record methods never
            // see a null run.
            if (_activeRun == null)
                StartNew();
            return _activeRun;
        }

        /// <summary>
        /// A negative or out-of-range boat index reads as 0; for example, GetCheckpoint(3) on a
        /// two-entry array returns 0.
        /// </summary>
        public int GetCheckpoint(int boatIndex) => ValueAt(GetOrStartActiveRun().checkpoints, boatIndex);
        public int GetDeaths(int boatIndex) => ValueAt(GetOrStartActiveRun().deaths, boatIndex);

        public void TrackElapsed(float seconds)
        {
            // Only updates memory; the value reaches disk with the next store, and it is ignored
            // when no run is active.
            if (_activeRun != null)
                _activeRun.elapsedSeconds = seconds;
        }

        /// <summary>
        /// Does not store the run; the map id is saved together with the next record.
        /// </summary>
        public void SetMap(int mapId) => GetOrStartActiveRun().mapId = mapId;
        public void RecordCheckpoint(int boatIndex, int checkpoint)
        {
            SetAt(ref GetOrStartActiveRun().checkpoints, boatIndex, checkpoint);
            StoreActiveRun();
        }

        public void RecordDeaths(int boatIndex, int deaths)
        {
            SetAt(ref GetOrStartActiveRun().deaths, boatIndex, deaths);
            StoreActiveRun();
        }

        /// <summary>
        /// Unstored runs are skipped, so pausing or quitting never adds a run that has no recorded
        /// progress.
        /// </summary>
        public void SaveActiveRun()
        {
            if (_activeRun != null && _isActiveRunStored)
                StoreActiveRun();
        }

        public void CompleteActiveRun()
        {
            if (_activeRun == null)
                return;

            // Only a stored run has to be removed from disk. Remove matches by reference, because
            // HostRunData does not override Equals.
            bool storageChanged = _isActiveRunStored && _data.runs.Remove(_activeRun);
            _activeRun = null;
            _isActiveRunStored = false;

            if (!storageChanged)
                return;

            Persist();
            RaiseRunsChanged();
        }

        public void ReleaseActiveRun()
        {
            // The next GetOrStartActiveRun call after this starts a brand-new run.
            SaveActiveRun();
            _activeRun = null;
            _isActiveRunStored = false;
        }

        public void OnApplicationQuitting() => SaveActiveRun();
        public void OnPause() => SaveActiveRun();
        public void OnResume() { }

        void StoreActiveRun()
        {
            if (!_isActiveRunStored)
            {
                // Example: with 5 runs already stored, a sixth run's records are never added, so
                // the run plays on in memory only.
                if (!CanStartNew)
                {
                    if (!_hasWarnedLimit)
                        GameLogger.Warning($"Run limit ({MAX_RUNS}) reached — this run is not saved.", SystemId);
                    _hasWarnedLimit = true;
                    return;
                }

                _data.runs.Add(_activeRun);
                _isActiveRunStored = true;
            }

            // Stamping and then sorting moves this run to the front of the list.
            _activeRun.updatedAt = NowMilliseconds();
            SortRuns();
            Persist();
            RaiseRunsChanged();
        }

        /// <summary>
        /// The save is not awaited, so callers continue before the write finishes.
        /// </summary>
        void Persist() => _save.SaveAsync(PuffSaveKeys.HostRuns, _data).Forget();
        void RaiseRunsChanged() => OnRunsChanged?.Invoke();
        HostRunData Find(string runId) => _data.runs.Find(run => run.id == runId);
        /// <summary>
        /// Comparing second against first gives descending order, newest update first.
        /// </summary>
        void SortRuns() => _data.runs.Sort((first, second) => second.updatedAt.CompareTo(first.updatedAt));
        static long NowMilliseconds() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        static int ValueAt(int[] values, int index) => values != null && index >= 0 && index < values.Length ? values[index] : 0;

        /// <summary>
        /// Grows the array to index + 1; for example, index 4 on a length-2 array gives length 5
        /// with entries 2 and 3 set to 0. Negative indexes are ignored, and ref lets the resized
        /// array replace the run's field.
        /// </summary>
        static void SetAt(ref int[] values, int index, int value)
        {
            if (index < 0)
                return;

            // A null array is treated as empty before it is resized.
            values ??= Array.Empty<int>();
            if (index >= values.Length)
                Array.Resize(ref values, index + 1);
            values[index] = value;
        }
    }
}
