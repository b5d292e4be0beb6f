/*
 * Plays particle effects by taking instances from per-asset pools, scaling their emission by a
 * mute-aware intensity, and putting them back when they finish. The PlayAt overloads all lead to
 * PlayInternal, which gets or creates a PoolEntry (capturing the prefab's emission values once),
 * takes an instance, binds that snapshot to the instance's own systems, scales them and plays.
 * Auto-returning instances go into _active, and EnsurePolling starts a 100 ms unscaled loop whose
 * TickActive hands dead or timed-out instances to ReturnToPool_Internal. Intensity and mute state
 * is static and shared by all callers, while pools and tracking belong to the manager instance and
 * are cleared in OnDestroy. Scene-placed systems go through Play instead, scaled by master
 * intensity alone from a per-system snapshot kept in _externalSnapshots.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using ObveRa.Core;
using ObveRa.Utils;
using TooltipAttribute = UnityEngine.TooltipAttribute;
using UnityEngine;

namespace ObveRa.Particles
{
    /// <summary>
    /// Central particle effect hub. Keeps a pool of ParticleSystem instances
    /// per ParticleData so one-shot effects avoid repeated Instantiate/Destroy
    /// calls, and returns them to the pool once they have finished.
    ///
    /// Master and per-type intensity and mute state are stored here. Intensity
    /// is applied by scaling emission rates, bursts and maxParticles of each
    /// ParticleSystem from a snapshot of its original values.
    /// </summary>
    public class ParticleManager : ObveRa.Core.Singleton<ParticleManager>
    {
        // ===== Intensity / mute state =====

        private static float _masterIntensity = 1f;
        /// <summary>
        /// Per-type multipliers. A type with no entry counts as 1, so GetIntensity works before any
        /// SetIntensity call; being static, the values are not cleared by OnDestroy.
        /// </summary>
        private static readonly Dictionary<ParticleType, float> _typeIntensity = new Dictionary<ParticleType, float>();
        /// <summary>
        /// Membership alone forces the effective intensity to 0. Unmuting brings back the earlier
        /// per-type value, because SetMute never touches _typeIntensity.
        /// </summary>
        private static readonly HashSet<ParticleType> _typeMuted = new HashSet<ParticleType>();

        /// <summary>Master intensity in [0,1], applied on top of every type.</summary>
        public static float MasterIntensity => _masterIntensity;

        /// <summary>
        /// Raised only when SetMasterIntensity really changes the stored value, and handlers
        /// receive the clamped value.
        /// </summary>
        public static event Action<float> OnMasterIntensityChanged;
        /// <summary>
        /// Raised only when the clamped value differs from the current one, counting an unset type
        /// as 1.
        /// </summary>
        public static event Action<ParticleType, float> OnIntensityChanged;
        /// <summary>
        /// Raised only when mute membership flips; asking for the state a type already has raises
        /// nothing.
        /// </summary>
        public static event Action<ParticleType, bool> OnMuteChanged;

        protected override bool PersistAcrossScenes => true;

        /// <summary>
        /// Only the CommonParticle overloads of PlayAt use it; without a library they return null
        /// without logging.
        /// </summary>
        [Tooltip("Optional: map CommonParticle enum values to ParticleData assets.")]
        [SerializeField] private ParticleLibrary _library;

        /// <summary>The configured library, or null if there is no manager.</summary>
        public static ParticleLibrary Library
            => Instance != null ? Instance._library : null;

        /// <summary>
        /// The timeout caps how long PlayInternal keeps a non-looping instance tracked: expiry is
        /// now + min(lifetime + 1, timeout), so with 30 and an estimated lifetime of 4 s the
        /// instance is force-returned after 5 s.
        /// </summary>
        [Header("Defaults")]
        [Tooltip("Safety cap for any one-shot particle (seconds). Used to force-return frozen instances.")]
        [SerializeField, Min(1f)] private float _autoReturnSafetyTimeout = 30f;

        // ===== Pool bookkeeping =====

        private sealed class PoolEntry
        {
            /// <summary>
            /// Lets InstantiatePooled reach Data.Prefab and ReturnToPool_Internal reach
            /// Data.MaxPoolSize from the entry alone.
            /// </summary>
            public ParticleData Data;
            /// <summary>
            /// Parent for idle instances, made a child of the manager's transform; instances played
            /// without a parent stay under it while active too.
            /// </summary>
            public Transform Container;
            /// <summary>
            /// Last-in-first-out store of disabled instances; it may hold objects destroyed
            /// elsewhere, which AcquireFromPool pops and discards.
            /// </summary>
            public Stack<ParticleSystem> Inactive = new Stack<ParticleSystem>();

            /// <summary>Snapshot of the prefab's pristine emission/MaxParticles
            /// values, captured once at pool creation. Pooled instances are
            /// reset from this on every play so repeated intensity changes
            /// never compound.</summary>
            public Snapshot Snapshot;
        }

        /// <summary>
        /// One pool per ParticleData asset, created lazily by GetOrCreatePool and kept until
        /// OnDestroy.
        /// </summary>
        private readonly Dictionary<ParticleData, PoolEntry> _pools = new Dictionary<ParticleData, PoolEntry>();
        /// <summary>
        /// Instances waiting for auto-return. Only PlayInternal adds to it, and only for data with
        /// AutoReturn set.
        /// </summary>
        private readonly List<ActiveParticle> _active = new List<ActiveParticle>();

        private struct ActiveParticle
        {
            /// <summary>
            /// Pool key that Root is returned to.
            /// </summary>
            public ParticleData Data;
            public ParticleSystem Root;
            /// <summary>
            /// Unscaled time of the play, used for the 0.1 s grace period in TickActive.
            /// </summary>
            public float StartTime;
            /// <summary>
            /// Absolute unscaled time; PositiveInfinity for looping effects, so for those only
            /// IsAlive going false ends tracking.
            /// </summary>
            public float ExpireTime;
        }

        /// <summary>
        /// Owned by EnsurePolling, which cancels and replaces it; OnDestroy cancels it to stop the
        /// loop.
        /// </summary>
        private CancellationTokenSource _pollCts;
        /// <summary>
        /// Set by PollLoopAsync at its start and cleared in its finally block, so EnsurePolling
        /// starts a new loop only when none is running.
        /// </summary>
        private bool _polling;

        /// <summary>Snapshot of a ParticleSystem's emission/MaxParticles
        /// state, captured before we ever modify the system so we can scale
        /// it by intensity and restore it later without drift.</summary>
        private sealed class Snapshot
        {
            /// <summary>
            /// One entry per ParticleSystem under the prefab, inactive ones included, in
            /// GetComponentsInChildren order; BindSnapshot depends on an instance yielding the same
            /// order.
            /// </summary>
            public SystemSnapshot[] Systems;
            /// <summary>
            /// Written back on every play and return, because the root can be reparented under a
            /// caller's transform.
            /// </summary>
            public Vector3 RootLocalScale;
        }

        private struct SystemSnapshot
        {
            public ParticleSystem System;
            public int MaxParticles;
            public float RateOverTimeMultiplier;
            public float RateOverDistanceMultiplier;
            /// <summary>
            /// Authored bursts; scaling always starts from these, so counts never shrink on
            /// repeated plays.
            /// </summary>
            public ParticleSystem.Burst[] Bursts;
        }

        // ===== Non-pooled external particles =====

        private sealed class ExternalSnapshot
        {
            private struct Entry
            {
                public ParticleSystem System;
                public float RateOverTimeMultiplier;
                public float RateOverDistanceMultiplier;
                public int MaxParticles;
                public ParticleSystem.Burst[] Bursts;
            }

            private Entry[] _entries;

            /// <summary>
            /// Reads every system under the root, inactive ones included, before anything is
            /// scaled. PlayExternal calls it once per system, so later plays always scale from
            /// these original values.
            /// </summary>
            public static ExternalSnapshot Capture(ParticleSystem root)
            {
                var systems = root.GetComponentsInChildren<ParticleSystem>(true);
                var entries = new Entry[systems.Length];
                for (int i = 0; i < systems.Length; i++)
                {
                    var ps = systems[i];
                    var emission = ps.emission;
                    int n = emission.burstCount;
                    // Systems without bursts share the empty array; otherwise GetBursts fills an
                    // array sized to burstCount.
                    var bursts = n > 0 ? new ParticleSystem.Burst[n] : Array.Empty<ParticleSystem.Burst>();
                    if (n > 0) emission.GetBursts(bursts);
                    entries[i] = new Entry
                    {
                        System = ps,
                        RateOverTimeMultiplier = emission.rateOverTimeMultiplier,
                        RateOverDistanceMultiplier = emission.rateOverDistanceMultiplier,
                        MaxParticles = ps.main.maxParticles,
                        Bursts = bursts
                    };
                }
                return new ExternalSnapshot { _entries = entries };
            }

            /// <summary>
            /// Writes originals times intensity onto each captured system, so calling it again with
            /// a new intensity replaces rather than compounds the previous scaling.
            /// </summary>
            public void Apply(ParticleSystem root, float intensity)
            {
                for (int i = 0; i < _entries.Length; i++)
                {
                    var e = _entries[i];
                    // Systems destroyed since capture compare equal to null under Unity's equality
                    // and are skipped.
                    if (e.System == null) continue;

                    var emission = e.System.emission;
                    emission.rateOverTimeMultiplier = e.RateOverTimeMultiplier * intensity;
                    emission.rateOverDistanceMultiplier = e.RateOverDistanceMultiplier * intensity;

                    var main = e.System.main;
                    // Example: 100 captured max particles at intensity 0.35 gives RoundToInt(35) =
                    // 35.
                    main.maxParticles = Mathf.Max(0, Mathf.RoundToInt(e.MaxParticles * intensity));

                    if (e.Bursts.Length > 0)
                    {
                        var scaled = new ParticleSystem.Burst[e.Bursts.Length];
                        for (int b = 0; b < scaled.Length; b++)
                        {
                            var burst = e.Bursts[b];
                            // The count is a struct copy, so the scaled value only takes effect
                            // once assigned back to burst.count and passed to SetBursts.
                            var count = burst.count;
                            // Scaling constant, constantMin and constantMax covers both constant
                            // and random-between-two-constants counts.
                            count.constant *= intensity;
                            count.constantMin *= intensity;
                            count.constantMax *= intensity;
                            burst.count = count;
                            scaled[b] = burst;
                        }
                        emission.SetBursts(scaled, scaled.Length);
                    }
                }
            }
        }

        private readonly Dictionary<ParticleSystem, ExternalSnapshot> _externalSnapshots =
            new Dictionary<ParticleSystem, ExternalSnapshot>();

        /// <summary>
        /// Cancels the poll loop first so it cannot tick against the lists cleared below.
        /// </summary>
        protected override void OnDestroy()
        {
            _pollCts?.Cancel();
            _pollCts?.Dispose();
            _pollCts = null;

            // Destroy pooled instances to avoid leaving orphaned scene objects.
            foreach (var entry in _pools.Values)
            {
                // Only idle instances are destroyed here; tracked ones are just dropped from
                // _active.
                while (entry.Inactive.Count > 0)
                {
                    var ps = entry.Inactive.Pop();
                    if (ps != null) Destroy(ps.gameObject);
                }
            }

            _pools.Clear();
            _active.Clear();
            _externalSnapshots.Clear();
            base.OnDestroy();
        }

        private void EnsurePolling()
        {
            if (_polling) return;
            // Any earlier source is cancelled and disposed before a fresh token is made for the
            // new loop.
            _pollCts?.Cancel();
            _pollCts?.Dispose();
            _pollCts = new CancellationTokenSource();
            // The async method runs synchronously up to its first await, so _polling is already
            // true when this returns and a second call in the same frame exits early.
            PollLoopAsync(_pollCts.Token).Forget();
        }

        /// <summary>
        /// Polls the active one-shot particles every 100 ms (unscaled time)
        /// while any are tracked. Runs on the main thread via UniTask
        /// PlayerLoopTiming.Update, so all ParticleSystem API access remains
        /// thread-safe.
        /// </summary>
        private async UniTaskVoid PollLoopAsync(CancellationToken ct)
        {
            _polling = true;
            try
            {
                // Also checked on entry: if _active is already empty the loop ends at once and
                // clears _polling.
                while (!ct.IsCancellationRequested && _active.Count > 0)
                {
                    TickActive();

                    // If nothing is left to track, stop polling until the
                    // next PlayAt registers another instance.
                    if (_active.Count == 0) break;

                    // Unscaled delay keeps polling while Time.timeScale is 0, matching the
                    // unscaled times TickActive compares.
                    await UniTask.Delay(100, DelayType.UnscaledDeltaTime, cancellationToken: ct);
                }
            }
            catch (OperationCanceledException) { }
            finally
            {
                // Cleared on normal exit and on cancellation alike, so EnsurePolling can restart
                // the loop later.
                _polling = false;
            }
        }

        private void TickActive()
        {
            float now = Time.unscaledTime;
            // Iterate in reverse so we can remove expired entries in-place.
            for (int i = _active.Count - 1; i >= 0; i--)
            {
                var active = _active[i];
                // Instances destroyed elsewhere are dropped without going back to a pool.
                if (active.Root == null)
                {
                    _active.RemoveAt(i);
                    continue;
                }

                // Skip instances started less than 0.1 s ago so the system
                // has a chance to become alive.
                if (now - active.StartTime < 0.1f) continue;

                // IsAlive(true) includes children, so a finished root with a still-living child
                // system stays tracked.
                bool alive = active.Root.IsAlive(true);
                // Example: played at 10 s with ExpireTime 15 s, it is returned at the first tick
                // from 15 s on even if still alive.
                bool expired = now >= active.ExpireTime;

                if (!alive || expired)
                {
                    _active.RemoveAt(i);
                    // Removed from tracking before returning, so a pooled object is never also in
                    // _active.
                    ReturnToPool_Internal(active.Data, active.Root);
                }
            }
        }

        // ===== Public intensity / mute API =====

        /// <summary>Set the master intensity in [0,1].</summary>
        public static void SetMasterIntensity(float intensity)
        {
            // Example: 1.4 is stored as 1; Approximately keeps tiny float differences from raising
            // the event.
            intensity = Mathf.Clamp01(intensity);
            if (!Mathf.Approximately(_masterIntensity, intensity))
            {
                _masterIntensity = intensity;
                OnMasterIntensityChanged?.Invoke(intensity);
            }
        }

        /// <summary>Per-type intensity multiplier; 1 if none was set.</summary>
        public static float GetIntensity(ParticleType type)
            => _typeIntensity.TryGetValue(type, out float v) ? v : 1f;

        /// <summary>Set a per-type intensity multiplier in [0,1]. Does not affect mute state.</summary>
        public static void SetIntensity(ParticleType type, float intensity)
        {
            intensity = Mathf.Clamp01(intensity);
            // Compares against the default of 1, so setting an unset type to 1 stores nothing and
            // raises nothing.
            if (!Mathf.Approximately(GetIntensity(type), intensity))
            {
                _typeIntensity[type] = intensity;
                OnIntensityChanged?.Invoke(type, intensity);
            }
        }

        /// <summary>True if the type is muted. Muted always takes priority over intensity.</summary>
        public static bool IsMuted(ParticleType type) => _typeMuted.Contains(type);

        /// <summary>Mute/unmute a type entirely.</summary>
        public static void SetMute(ParticleType type, bool muted)
        {
            // Acts only when membership differs from the request, so the event fires once per real
            // change.
            if (_typeMuted.Contains(type) != muted)
            {
                if (muted) _typeMuted.Add(type);
                else _typeMuted.Remove(type);
                OnMuteChanged?.Invoke(type, muted);
            }
        }

        /// <summary>
        /// Effective final intensity: 0 if muted, else MasterIntensity * GetIntensity(type).
        /// Used automatically by every pooled Play call.
        /// </summary>
        public static float GetEffectiveIntensity(ParticleType type)
            => _typeMuted.Contains(type) ? 0f : _masterIntensity * GetIntensity(type);

        // ===== Public Play API =====

        /// <summary>Lookup-by-enum overload. Logs a warning if the enum has no mapping.</summary>
        public static ParticleSystem PlayAt(CommonParticle particle, Vector3 position)
            => PlayAt(particle, position, Quaternion.identity, null);

        /// <summary>
        /// A null parent plays at the origin with no rotation and leaves the instance under its
        /// pool container.
        /// </summary>
        public static ParticleSystem PlayAt(CommonParticle particle, Transform parent)
            => PlayAt(particle, parent != null ? parent.position : Vector3.zero,
                      parent != null ? parent.rotation : Quaternion.identity, parent);

        public static ParticleSystem PlayAt(CommonParticle particle, Vector3 position,
            Quaternion rotation, Transform parent)
        {
            var mgr = Instance;
            // No manager or no library returns null silently; only a missing mapping below logs a
            // warning.
            if (mgr == null || mgr._library == null) return null;

            var data = mgr._library.Get(particle);
            if (data == null)
            {
                GameLogger.Warning($"No mapping for {particle} in library.", nameof(ParticleManager));
                return null;
            }

            return mgr.PlayInternal(data, position, rotation, parent);
        }

        /// <summary>Direct-by-data overload.</summary>
        public static ParticleSystem PlayAt(ParticleData data, Vector3 position)
            => PlayAtInternal(data, position, Quaternion.identity, null);

        public static ParticleSystem PlayAt(ParticleData data, Transform parent)
            => PlayAtInternal(data,
                parent != null ? parent.position : Vector3.zero,
                parent != null ? parent.rotation : Quaternion.identity,
                parent);

        public static ParticleSystem PlayAt(ParticleData data, Vector3 position,
            Quaternion rotation, Transform parent)
            => PlayAtInternal(data, position, rotation, parent);

        private static ParticleSystem PlayAtInternal(ParticleData data, Vector3 position,
            Quaternion rotation, Transform parent)
        {
            var mgr = Instance;
            // Returns null when there is no manager, no data or no prefab on the data.
            if (mgr == null || data == null || data.Prefab == null) return null;
            return mgr.PlayInternal(data, position, rotation, parent);
        }

        // ===== Existing-system API =====

        /// <summary>
        /// Applies the master intensity and plays an existing scene-placed
        /// ParticleSystem without instantiating anything. The system is not
        /// pooled or tracked for auto-return. Use PlayAt for one-shots.
        /// </summary>
        public static void Play(ParticleSystem existing)
        {
            var mgr = Instance;
            if (mgr == null || existing == null) return;
            // Capture, scaling and playing all happen in PlayExternal; nothing here is pooled or
            // tracked.
            mgr.PlayExternal(existing);
        }

        /// <summary>Stops an existing ParticleSystem and its children.</summary>
        public static void Stop(ParticleSystem existing,
            ParticleSystemStopBehavior behavior = ParticleSystemStopBehavior.StopEmitting)
        {
            if (existing == null) return;
            // The true argument stops child systems as well; a pooled instance stopped this way
            // stays in _active until IsAlive reports it dead.
            existing.Stop(true, behavior);
        }

        /// <summary>Stop and return all currently-active pooled particles.</summary>
        public static void StopAll()
        {
            var mgr = Instance;
            if (mgr == null) return;

            // Reverse order mirrors TickActive; destroyed roots are skipped here and removed by
            // the Clear below.
            for (int i = mgr._active.Count - 1; i >= 0; i--)
            {
                var active = mgr._active[i];
                if (active.Root != null)
                {
                    // StopEmittingAndClear removes existing particles at once rather than letting
                    // them fade out.
                    active.Root.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    mgr.ReturnToPool_Internal(active.Data, active.Root);
                }
            }
            mgr._active.Clear();
        }

        /// <summary>Pre-allocate instances for a ParticleData so first play has no Instantiate hitch.</summary>
        public static void Prewarm(ParticleData data, int count = 0)
        {
            var mgr = Instance;
            if (mgr == null || data == null || data.Prefab == null) return;

            var entry = mgr.GetOrCreatePool(data);
            // A count of zero or less falls back to InitialPoolSize; the loop only tops up and
            // never shrinks a pool.
            int target = count > 0 ? count : data.InitialPoolSize;
            while (entry.Inactive.Count < target)
            {
                // Pushes here do not check MaxPoolSize, so a large count can leave more idle
                // instances than the cap allows.
                var ps = mgr.InstantiatePooled(entry);
                ps.gameObject.SetActive(false);
                entry.Inactive.Push(ps);
            }
        }

        /// <summary>Manually return a particle. Normally not needed — AutoReturn handles one-shots.</summary>
        public static void ReturnToPool(ParticleData data, ParticleSystem instance)
        {
            var mgr = Instance;
            if (mgr == null || data == null || instance == null) return;

            // Remove from active tracking if present.
            for (int i = mgr._active.Count - 1; i >= 0; i--)
            {
                // Removing the tracked entry first keeps the poll loop from returning the same
                // instance a second time.
                if (mgr._active[i].Root == instance)
                {
                    mgr._active.RemoveAt(i);
                    break;
                }
            }
            mgr.ReturnToPool_Internal(data, instance);
        }

        // ===== Pool internals =====

        private ParticleSystem PlayInternal(ParticleData data, Vector3 position,
            Quaternion rotation, Transform parent)
        {
            // Mute + master/type intensity decide whether anything plays at all.
            float intensity = GetEffectiveIntensity(data.ParticleType);
            // Muted types or zero intensity play nothing and return null, so callers must handle
            // null.
            if (intensity <= 0f) return null;

            var entry = GetOrCreatePool(data);
            var ps = AcquireFromPool(entry);
            var root = ps.transform;

            if (parent != null)
                root.SetParent(parent, false);
            else
                root.SetParent(entry.Container, false);

            root.position = position;
            root.rotation = rotation;
            // Resets scale in case an earlier use left the root with another local scale.
            root.localScale = entry.Snapshot.RootLocalScale;

            // Each play scales from the prefab's pristine values, so earlier intensities never
            // carry over.
            ApplyIntensity(BindSnapshot(entry.Snapshot, ps), intensity);

            ps.gameObject.SetActive(true);
            // Clear removes any particles left from the instance's previous use before Play
            // restarts it and its children.
            ps.Clear(true);
            ps.Play(true);

            if (data.AutoReturn)
            {
                // Example: duration 2 and max start lifetime 3 give 5, so expiry is now + min(6,
                // safety timeout); any looping system makes it infinite.
                float lifetime = EstimateLifetime(ps);
                float now = Time.unscaledTime;
                float hardTimeout = float.IsPositiveInfinity(lifetime)
                    ? float.PositiveInfinity
                    : now + Mathf.Min(lifetime + 1f, _autoReturnSafetyTimeout);

                _active.Add(new ActiveParticle
                {
                    Data = data,
                    Root = ps,
                    StartTime = now,
                    ExpireTime = hardTimeout
                });
                EnsurePolling();
            }

            return ps;
        }

        private PoolEntry GetOrCreatePool(ParticleData data)
        {
            if (_pools.TryGetValue(data, out var existing)) return existing;

            // The container is named after the asset and parented to the manager, so idle
            // instances live under the manager.
            var container = new GameObject($"ParticlePool_{data.name}").transform;
            container.SetParent(transform, false);

            var entry = new PoolEntry
            {
                Data = data,
                Container = container,
                Snapshot = CaptureSnapshot(data.Prefab)
            };
            _pools[data] = entry;

            // A new pool is filled to InitialPoolSize at once, whether reached through Prewarm or
            // a first play.
            for (int i = 0; i < data.InitialPoolSize; i++)
            {
                var ps = InstantiatePooled(entry);
                ps.gameObject.SetActive(false);
                entry.Inactive.Push(ps);
            }

            return entry;
        }

        private ParticleSystem AcquireFromPool(PoolEntry entry)
        {
            // Destroyed entries are popped and discarded until a live one is found; an empty stack
            // falls through to a new instance.
            while (entry.Inactive.Count > 0)
            {
                var ps = entry.Inactive.Pop();
                if (ps != null) return ps;
            }
            return InstantiatePooled(entry);
        }

        private ParticleSystem InstantiatePooled(PoolEntry entry)
        {
            var go = Instantiate(entry.Data.Prefab.gameObject, entry.Container);
            go.SetActive(false);
            // The ParticleSystem is taken from the root of the copied prefab and is the one played
            // and returned.
            return go.GetComponent<ParticleSystem>();
        }

        private void ReturnToPool_Internal(ParticleData data, ParticleSystem root)
        {
            if (root == null) return;

            // Data with no pool, such as after OnDestroy cleared _pools, gets its instance
            // destroyed instead.
            if (!_pools.TryGetValue(data, out var entry))
            {
                // No pool exists for this data — just destroy the instance.
                Destroy(root.gameObject);
                return;
            }

            root.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            root.gameObject.SetActive(false);

            var t = root.transform;
            t.SetParent(entry.Container, false);
            // Scale is reset before the cap check, which can still destroy the instance below.
            t.localScale = entry.Snapshot.RootLocalScale;

            int max = entry.Data.MaxPoolSize;
            // A negative MaxPoolSize means unbounded. Example: max 8 with 8 idle instances
            // destroys this one instead of pushing it.
            if (max >= 0 && entry.Inactive.Count >= max)
            {
                Destroy(root.gameObject);
                return;
            }

            entry.Inactive.Push(root);
        }

        /// <summary>
        /// Estimates total lifetime as the largest duration + max start
        /// lifetime across the root and all children. Returns PositiveInfinity
        /// if any descendant loops, meaning the particle is long-lived.
        /// </summary>
        private static float EstimateLifetime(ParticleSystem root)
        {
            float longest = 0f;
            var systems = root.GetComponentsInChildren<ParticleSystem>(true);
            foreach (var ps in systems)
            {
                var main = ps.main;
                // A single looping system anywhere in the hierarchy makes the whole estimate
                // infinite.
                if (main.loop) return float.PositiveInfinity;

                // constantMax is the upper bound of the start lifetime, so the estimate errs
                // toward the longer case.
                float startLife = main.startLifetime.constantMax;
                float duration = main.duration;
                float total = duration + startLife;
                longest = Mathf.Max(longest, total);
            }
            return longest;
        }

        // ===== Non-pooled external particles =====

        private void PlayExternal(ParticleSystem ps)
        {
            // Only master intensity applies, because a bare ParticleSystem has no ParticleData and
            // so no type for mute or type intensity.
            if (_masterIntensity <= 0f) return;

            // Captured on the first play of each system and reused, so later master intensity
            // changes scale from the originals.
            if (!_externalSnapshots.TryGetValue(ps, out var snap))
            {
                snap = ExternalSnapshot.Capture(ps);
                _externalSnapshots[ps] = snap;
            }

            snap.Apply(ps, _masterIntensity);
            ps.Play(true);
        }

        // ===== Intensity / snapshot helpers =====

        private static Snapshot CaptureSnapshot(ParticleSystem root)
        {
            // Inactive children are included so the count and order match what BindSnapshot gets
            // from an instance.
            var systems = root.GetComponentsInChildren<ParticleSystem>(true);
            var snapshots = new SystemSnapshot[systems.Length];
            for (int i = 0; i < systems.Length; i++)
            {
                var ps = systems[i];
                var emission = ps.emission;
                int burstCount = emission.burstCount;
                var bursts = burstCount > 0
                    ? new ParticleSystem.Burst[burstCount]
                    : Array.Empty<ParticleSystem.Burst>();
                if (burstCount > 0) emission.GetBursts(bursts);

                snapshots[i] = new SystemSnapshot
                {
                    System = ps,
                    MaxParticles = ps.main.maxParticles,
                    RateOverTimeMultiplier = emission.rateOverTimeMultiplier,
                    RateOverDistanceMultiplier = emission.rateOverDistanceMultiplier,
                    Bursts = bursts
                };
            }
            return new Snapshot
            {
                Systems = snapshots,
                RootLocalScale = root.transform.localScale
            };
        }

        /// <summary>Copies the snapshot values onto the matching systems of a pooled instance,
        /// which shares the prefab's hierarchy and so its system order.</summary>
        private static Snapshot BindSnapshot(Snapshot source, ParticleSystem instance)
        {
            var systems = instance.GetComponentsInChildren<ParticleSystem>(true);
            // A new array keeps the shared pool snapshot pointing at the prefab systems, while
            // this copy points at the instance's.
            var copy = new SystemSnapshot[source.Systems.Length];
            for (int i = 0; i < copy.Length; i++)
            {
                copy[i] = source.Systems[i];
                // Snapshot entries with no matching instance system get null and are skipped by
                // ApplyIntensity.
                copy[i].System = i < systems.Length ? systems[i] : null;
            }
            return new Snapshot { Systems = copy, RootLocalScale = source.RootLocalScale };
        }

        private static void ApplyIntensity(Snapshot snap, float intensity)
        {
            var systems = snap.Systems;
            for (int i = 0; i < systems.Length; i++)
            {
                var ps = systems[i].System;
                if (ps == null) continue;

                // A ref to the array element reads the stored originals in place without copying
                // the struct.
                ref var s = ref systems[i];

                // Cap particle count by intensity.
                var main = ps.main;
                // Example: 50 max particles at intensity 0.3 gives RoundToInt(15) = 15; intensity
                // 0 gives 0.
                main.maxParticles = Mathf.Max(0, Mathf.RoundToInt(s.MaxParticles * intensity));

                var emission = ps.emission;
                emission.rateOverTimeMultiplier = s.RateOverTimeMultiplier * intensity;
                emission.rateOverDistanceMultiplier = s.RateOverDistanceMultiplier * intensity;

                if (s.Bursts.Length > 0)
                {
                    var scaled = new ParticleSystem.Burst[s.Bursts.Length];
                    for (int b = 0; b < scaled.Length; b++)
                    {
                        var burst = s.Bursts[b];
                        var count = burst.count;
                        count.constant *= intensity;
                        count.constantMin *= intensity;
                        count.constantMax *= intensity;
                        burst.count = count;
                        scaled[b] = burst;
                    }
                    // The scaled copy replaces the system's bursts, while s.Bursts keeps the
                    // originals for the next play.
                    emission.SetBursts(scaled, scaled.Length);
                }
            }
        }
    }
}
