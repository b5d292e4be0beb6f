/*
 * Shows and collects the pickup for the PickupSpawnPoint on the same object. Each frame, Update
 * asks RaceState whether the spawn id is available. It toggles visuals and collider only when that
 * answer changes, spawns a one-shot VFX on the visible-to-hidden change, and tints the orb with
 * the catalog color of the spawn's current effect. OnTriggerEnter applies that effect to the boat
 * from HostBoat and, for assigned ids, marks the spawn taken with the point's respawn delay. A
 * static list holds every enabled instance.
 */
using System;
using System.Collections.Generic;
using TalbeRen.Boats;
using TalbeRen.Networking;
using TalbeRen.Visuals;
using UnityEngine;

namespace TalbeRen.Obstacles
{
    /// <summary>
    /// Randomize pickup (buff/nerf). Bir PickupSpawnPoint'in görsel + toplama yüzü: toplayan boata
    /// <see cref="PickupCatalog"/> efekti uygulanır, spawn RaceState'te toplanmış işaretlenir ve
    /// respawn süresi sonunda tekrar görünür.
    /// </summary>
    [RequireComponent(typeof(PickupSpawnPoint))]
    public class RandomPickup : FieldObstacle
    {
        [Tooltip("Renklenecek/gizlenecek orb Renderer (boşsa alt Renderer'lar).")]
        [SerializeField] private Renderer _orbRenderer;
        [Tooltip("Gizlenecek görsel kök (boşsa alt Renderer'lar tek tek kapatılır).")]
        [SerializeField] private GameObject _visualRoot;

        [Header("Toplama VFX (Break_Items — VFX_Coins)")]
        [Tooltip("Toplanınca (görünür→gizli) doğan tek-atım kutlama efekti (ör. VFX_Coins). Boşsa yok.")]
        [SerializeField] private GameObject _collectVfxPrefab;
        [Tooltip("Doğan toplama efekti bu süre sonra silinir (sn).")]
        [SerializeField, Min(0.2f)] private float _collectVfxLifetime = 2f;

        /// <summary>
        /// Filled in OnEnable and emptied in OnDisable. The Contains check keeps an instance from
        /// being listed twice.
        /// </summary>
        private static readonly List<RandomPickup> _active = new List<RandomPickup>();
        public static IReadOnlyList<RandomPickup> Active => _active;

        private PickupSpawnPoint _spawn;
        private Collider _collider;
        private bool _collectInit;      // ilk görünürlük geçişi VFX tetiklemiyor
        private bool _visibleCached = true;
        private PickupEffectType _colorCached;

        public int SpawnId => _spawn != null ? _spawn.SpawnId : -1;
        public PickupEffectType[] Allowed => _spawn != null ? _spawn.Allowed : null;

        private void Awake()
        {
            _spawn = GetComponent<PickupSpawnPoint>();
            _collider = GetComponent<Collider>();
            if (_orbRenderer == null) _orbRenderer = GetComponentInChildren<Renderer>(true);
        }

        private void OnEnable() { if (!_active.Contains(this)) _active.Add(this); }
        private void OnDisable() => _active.Remove(this);

        private void Update()
        {
            var state = RaceState.Instance;
            if (state == null || _spawn == null) return;

            int id = _spawn.SpawnId;
            // A negative (unassigned) id counts as always available, without asking RaceState.
            bool avail = id < 0 || state.IsPickupAvailable(id);

            // The first Update always applies visibility, even though the cached value already
            // starts as true, so renderers and collider are set at least once.
            bool firstTransition = !_collectInit;
            if (firstTransition || avail != _visibleCached)
            {
                bool was = _visibleCached;
                _visibleCached = avail;
                _collectInit = true;

                // Without a visual root, every child renderer is toggled, inactive ones included,
                // and the orb goes with them.
                if (_visualRoot != null) _visualRoot.SetActive(avail);
                else foreach (var r in GetComponentsInChildren<Renderer>(true)) r.enabled = avail;
                if (_collider != null) _collider.enabled = avail;

                // Görünür→gizli (toplandı): tek-atım kutlama VFX'i.
                if (!firstTransition && was && !avail && _collectVfxPrefab != null)
                {
                    var fx = Instantiate(_collectVfxPrefab, transform.position, Quaternion.identity);
                    // The spawned effect is removed after _collectVfxLifetime seconds (at least
                    // 0.2).
                    if (fx != null) Destroy(fx, _collectVfxLifetime);
                }
            }

            // The tint is refreshed only while visible. The cached effect means SetColor runs only
            // when the spawn's effect changes, not every frame.
            if (avail && _orbRenderer != null)
            {
                // Orb rengi = spawn'ın sıradaki efekti. Fallback (id<0): sabit efekt rengi.
                var effect = id < 0 ? PickupEffectType.GasBoost : state.CurrentEffect(id);
                if (effect != _colorCached)
                {
                    _colorCached = effect;
                    RendererColorUtility.SetColor(_orbRenderer, PickupCatalog.Get(effect).Color);
                }
            }
        }

        private void OnTriggerEnter(Collider other)
        {
            var boat = HostBoat(other);
            // Colliders that HostBoat maps to no boat are ignored.
            if (boat == null) return;
            var state = RaceState.Instance;
            if (state == null || _spawn == null) return;

            int id = _spawn.SpawnId;
            // Atanmamış spawn (-1) fallback: availability kontrolsüz.
            if (id >= 0 && !state.IsPickupAvailable(id)) return;
            // Uses the same effect choice as the orb color in Update, so the boat gets what the
            // tint showed.
            var effect = id < 0 ? PickupEffectType.GasBoost : state.CurrentEffect(id);
            boat.ApplyPickupEffect(effect);
            // Only assigned spawns are marked taken. An unassigned one stays active and applies
            // GasBoost on every entry.
            if (id >= 0) state.PickUpPickup(id, _spawn.RespawnSeconds);
        }
    }
}
