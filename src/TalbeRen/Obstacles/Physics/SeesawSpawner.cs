/*
 * Keeps the seesaw's pole and editor preview meshes sized to the configured dimensions, and in
 * play mode has the server spawn one networked disk at this transform. ApplyPlacementVisuals turns
 * the radius, height and thickness fields into per-axis scale factors against the meshes' baked
 * sizes. It then bakes those factors into runtime mesh copies through SeesawUnitScaleMesh, so
 * every transform here stays at unit scale. Update polls the first NetworkManager each frame and
 * spawns a disk once its server has started. It configures the disk and keeps it out of collision
 * with the pole, retrying after a delay on failure. OnDisable and OnDestroy despawn the disk, and
 * OnDestroy also frees the generated meshes.
 */
using System;
using FishNet.Managing;
using FishNet.Object;
using UnityEngine;

namespace TalbeRen.Obstacles.Physics
{
    public sealed class SeesawSpawner : MonoBehaviour
    {
        [Header("Disk Prefab")]
        [Tooltip("Seesaw_Disk.prefab — kökünde NetworkObject ve SeesawDisk bulunmalıdır.")]
        [SerializeField] private NetworkObject _diskPrefab;

        [Header("Direk (statik görsel, unit scale)")]
        [SerializeField] private Transform _poleVisual;
        [SerializeField] private MeshFilter _poleMeshFilter;
        [SerializeField] private MeshCollider _poleCollider;
        [SerializeField, Min(0.1f)] private float _poleHeight = 2f;
        [SerializeField, Min(0.05f)] private float _poleRadius = 0.3f;
        [SerializeField] private Mesh _poleBaseMesh;

        [Header("Disk Yapılandırması")]
        [SerializeField, Min(0.5f)] private float _diskRadius = 4f;
        [SerializeField, Min(0.05f)] private float _diskThickness = 0.4f;
        [SerializeField, Min(0.1f)] private float _mass = 180f;
        [SerializeField, Range(1f, 45f)] private float _maxTiltAngleDeg = 18f;
        [SerializeField, Min(0f)] private float _tiltSpringForce = 900f;
        [SerializeField, Min(0f)] private float _tiltDamping = 350f;
        [SerializeField, Min(1f)] private float _returnToCenterForce = 3000f;
        [SerializeField, Min(0f)] private float _rotationResistance = 5f;

        /// <summary>
        /// Sizes the source meshes were authored at; each requested dimension is divided by these
        /// to get a scale factor.
        /// </summary>
        private const float BakedDiskRadius = 4f;
        private const float BakedDiskThickness = 0.4f;
        private const float BakedPoleRadius = 0.3f;
        private const float BakedPoleHeight = 2f;

        [Header("Sahne Yerleştirme Önizlemesi")]
        [Tooltip("Editörde gerçek disk görünümünü taşır. Oyun başlarken otomatik kapanır; fizik ve ağ nesnesi değildir.")]
        [SerializeField] private Transform _previewRoot;
        [SerializeField] private Transform _previewVisual;
        [SerializeField] private MeshFilter[] _previewMeshFilters;
        [SerializeField] private Mesh[] _previewBaseMeshes;

        /// <summary>
        /// Runtime mesh copies made by SeesawUnitScaleMesh and owned by this component;
        /// ReleaseGeneratedMeshes frees them.
        /// </summary>
        private Mesh _runtimePoleMesh;
        private Mesh[] _runtimePreviewMeshes;

        private NetworkManager _network;
        private NetworkObject _spawnedDisk;
        /// <summary>
        /// Unscaled-time gate for Update; it throttles both the wait for a server and the retry
        /// after a failed spawn.
        /// </summary>
        private float _nextSpawnAttemptAt;

        private void Awake()
        {
            ApplyPlacementVisuals();
            // The preview only helps with placement, so it is hidden before play starts.
            SetPreviewVisible(false);
        }

        private void OnEnable()
        {
            ApplyPlacementVisuals();

            if (Application.isPlaying)
                SetPreviewVisible(false);
        }

        private void OnDisable()
        {
            if (Application.isPlaying)
                DespawnOwnedDisk();
        }

        private void OnDestroy()
        {
            if (Application.isPlaying)
                DespawnOwnedDisk();

            ReleaseGeneratedMeshes();
        }

        private void Update()
        {
            // Unscaled time keeps the retry delay working even when timeScale is zero.
            if (!Application.isPlaying || _diskPrefab == null || Time.unscaledTime < _nextSpawnAttemptAt)
                return;

            var instances = NetworkManager.Instances;
            var manager = instances.Count > 0 ? instances[0] : null;
            // When the first manager changes or goes away, the disk from the old manager is
            // despawned and the spawn gate is cleared, so the new manager gets a disk right away.
            if (manager != _network)
            {
                DespawnOwnedDisk();
                _network = manager;
                _nextSpawnAttemptAt = 0f;
            }

            if (_network == null || !_network.IsServerStarted)
            {
                // Without a running server there is nothing to own, so the reference is dropped
                // and the next check comes 0.25 s later.
                _spawnedDisk = null;
                _nextSpawnAttemptAt = Time.unscaledTime + 0.25f;
                return;
            }

            if (_spawnedDisk != null)
            {
                // A disk that is still spawned means there is nothing to do; one despawned
                // elsewhere is forgotten and replaced.
                if (_spawnedDisk.IsSpawned)
                    return;

                _spawnedDisk = null;
            }

            NetworkObject instance = null;
            try
            {
                instance = Instantiate(_diskPrefab, transform.position, transform.rotation);
                // Spawning into this object's scene keeps the disk with the seesaw that placed it.
                _network.ServerManager.Spawn(instance, null, gameObject.scene);
                if (!instance.IsSpawned)
                    throw new InvalidOperationException("ServerManager.Spawn failed.");

                _spawnedDisk = instance;
                // The prefab must carry SeesawDisk at its root; without it the disk is despawned
                // again and the catch block applies the retry delay.
                if (!instance.TryGetComponent(out SeesawDisk disk))
                {
                    _network.ServerManager.Despawn(instance);
                    _spawnedDisk = null;
                    throw new MissingComponentException("Spawn edilen NetworkObject üzerinde SeesawDisk yok.");
                }

                disk.Configure(_diskRadius, _diskThickness, _mass,
                    _maxTiltAngleDeg, _tiltSpringForce, _tiltDamping,
                    _returnToCenterForce, _rotationResistance);

                if (_poleCollider != null && disk.CollisionCollider != null)
                {
                    // The disk sits directly on the pole, so without this the pole would block the
                    // disk's tilt.
                    UnityEngine.Physics.IgnoreCollision(disk.CollisionCollider, _poleCollider, true);
                }
            }
            catch (Exception exception)
            {
                // Only an instance that never became networked is destroyed locally; a spawned one
                // is left to the network layer.
                if (instance != null && !instance.IsSpawned)
                    Destroy(instance.gameObject);

                _spawnedDisk = null;
                _nextSpawnAttemptAt = Time.unscaledTime + 1f;
                Debug.LogError("[SeesawSpawner] Disk oluşturulamadı; 1 saniye sonra tekrar denenecek. " + exception.Message, this);
            }
        }

        private void DespawnOwnedDisk()
        {
            NetworkObject disk = _spawnedDisk;
            // The reference is cleared before despawning, so even a throwing Despawn leaves
            // nothing stale for Update.
            _spawnedDisk = null;
            // Only a disk that is spawned and initialized on the server side is despawned from
            // here.
            if (disk == null || !disk.IsSpawned || !disk.IsServerInitialized)
                return;

            try
            {
                disk.Despawn();
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[SeesawSpawner] Disk temizlenirken hata oluştu: " + exception.Message, this);
            }
        }

        private void ApplyPlacementVisuals()
        {
            float requestedThickness = Mathf.Max(0.05f, _diskThickness);

            // Sizes live in the meshes, not in transform scale, so this root is forced back to
            // one.
            transform.localScale = Vector3.one;

            if (_poleVisual != null)
            {
                _poleVisual.localScale = Vector3.one;
                _poleVisual.localRotation = Quaternion.identity;
                // Centres the pole half its height below the disk's underside: with thickness 0.4
                // and height 2, y = -(0.2 + 1) = -1.2, which puts the pole's top at -0.2, the
                // disk's bottom face.
                _poleVisual.localPosition = new Vector3(0f,
                    -(requestedThickness * 0.5f + _poleHeight * 0.5f), 0f);
            }

            // The pole scales radius on X and Z and height on Y; a radius of 0.6 and a height of 3
            // give (2, 1.5, 2).
            Vector3 poleScale = new Vector3(_poleRadius / BakedPoleRadius,
                _poleHeight / BakedPoleHeight, _poleRadius / BakedPoleRadius);
            Mesh generatedPoleMesh = SeesawUnitScaleMesh.Apply(
                _poleBaseMesh, ref _runtimePoleMesh, poleScale, "SeesawPole_Runtime");

            if (_poleMeshFilter != null && generatedPoleMesh != null)
            {
                _poleMeshFilter.sharedMesh = generatedPoleMesh;
            }

            if (_poleCollider != null && generatedPoleMesh != null)
            {
                // Clearing first makes the collider take the mesh up again, even when the same
                // instance comes back with changed vertices.
                _poleCollider.sharedMesh = null;
                _poleCollider.sharedMesh = generatedPoleMesh;
            }

            if (_previewRoot != null)
            {
                _previewRoot.localPosition = Vector3.zero;
                _previewRoot.localRotation = Quaternion.identity;
                _previewRoot.localScale = Vector3.one;
            }

            if (_previewVisual != null)
            {
                _previewVisual.localPosition = Vector3.zero;
                _previewVisual.localRotation = Quaternion.identity;
                _previewVisual.localScale = Vector3.one;
            }

            int filterCount = _previewMeshFilters != null ? _previewMeshFilters.Length : 0;
            int baseCount = _previewBaseMeshes != null ? _previewBaseMeshes.Length : 0;
            // Filters and base meshes are paired by index; entries past the shorter array are
            // ignored.
            int count = Mathf.Min(filterCount, baseCount);
            // When the pair count changes, all earlier preview copies are freed and a fresh slot
            // array is made; otherwise each slot's copy is reused.
            if (_runtimePreviewMeshes == null || _runtimePreviewMeshes.Length != count)
            {
                SeesawUnitScaleMesh.ReleaseAll(_runtimePreviewMeshes);
                _runtimePreviewMeshes = new Mesh[count];
            }

            // The preview disk scales by radius on X and Z and by thickness on Y; a radius of 6
            // gives 6 / 4 = 1.5 on the horizontal axes.
            Vector3 previewScale = new Vector3(_diskRadius / BakedDiskRadius,
                requestedThickness / BakedDiskThickness, _diskRadius / BakedDiskRadius);
            for (int i = 0; i < count; i++)
            {
                MeshFilter previewFilter = _previewMeshFilters[i];
                Mesh baseMesh = _previewBaseMeshes[i];
                // A missing filter or base mesh skips only that pair, and its slot keeps whatever
                // copy it held.
                if (previewFilter == null || baseMesh == null) continue;

                Mesh generatedPreviewMesh = SeesawUnitScaleMesh.Apply(
                    baseMesh, ref _runtimePreviewMeshes[i], previewScale, baseMesh.name + "_Preview");

                if (generatedPreviewMesh != null)
                {
                    previewFilter.sharedMesh = generatedPreviewMesh;
                }
            }
        }

        private void ReleaseGeneratedMeshes()
        {
            SeesawUnitScaleMesh.Release(ref _runtimePoleMesh);
            SeesawUnitScaleMesh.ReleaseAll(_runtimePreviewMeshes);
            // Nulling the array makes the next ApplyPlacementVisuals allocate slots again.
            _runtimePreviewMeshes = null;
        }

        private void SetPreviewVisible(bool visible)
        {
            if (_previewRoot != null && _previewRoot.gameObject.activeSelf != visible)
                _previewRoot.gameObject.SetActive(visible);
        }

        private void OnDrawGizmosSelected()
        {
            PhysicsObstacleBase.GizmoDisc(transform.position, _diskRadius, Vector3.up,
                new Color(0.2f, 0.8f, 1f, 0.5f));
            PhysicsObstacleBase.GizmoArrow(transform.position, Vector3.down * _poleHeight, Color.yellow);
        }
    }
}
