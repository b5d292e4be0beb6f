/*
 * Represents one body of water and answers where its surface is at a given world point: either a
 * flat level from the transform, or a downward raycast onto a surface collider. A level offset and
 * a wave made of three summed sines are added to that height. OnEnable prepares a per-instance
 * copy of the surface mesh and registers the channel with WaterSystem; OnDisable undoes the
 * registration and the layer ignore. Each frame the surface moves in one of two ways: Update
 * rewrites the mesh vertices on the CPU, or, when GpuAnimation is set, it only stores the time,
 * and LateUpdate passes the wave parameters to the shader. The same Wave function drives both the
 * height queries and the CPU mesh, so objects float on the surface that is drawn.
 */
using System.Collections.Generic;
using Unity.Profiling;
using UnityEngine;
using TalbeRen.Networking;
using TalbeRen.Track;

namespace TalbeRen.Water
{
    [DisallowMultipleComponent]
    public sealed class WaterChannel : MonoBehaviour
    {
        [Tooltip("Su yüzeyinin kanal-yerel Y yüksekliği (dünya Y'si transform ile hesaplanır).")]
        [SerializeField] private float _waterLevelLocalY;

        [Tooltip("EĞİMLİ SU: WaterCol mesh'inin collider'ı. Verilirse su yüzeyi Y'si bu mesh'e RAYCAST ile bulunur → su SADECE bu mesh'in olduğu yerde olur + yüzey eğimini takip eder. Boşsa düz düzlem (WaterY).")]
        [SerializeField] private Collider _surfaceCollider;

        [Tooltip("Su yoğunluğu (kg/m³). Obje yoğunluğundan BÜYÜKSE obje yüzer. Canlı ayarlanabilir.")]
        [SerializeField, Min(1f)] private float _waterDensity = 4000f;
        [Tooltip("Su yüksekliği ofseti (m) — yüzeye eklenir. Panel'den CANLI ayarlanır.")]
        [SerializeField] private float _levelOffset = 0f;

        [Tooltip("Su hacmini tanımlayan TRIGGER collider (kanala giriş tespiti). Boşsa bu objenin Collider'ı.")]
        [SerializeField] private Collider _volume;

        [Tooltip("Opsiyonel: kanalın kıvrımını takip eden görsel su-yüzeyi mesh'i. Verilirse CPU dalga ile deforme edilir.")]
        [SerializeField] private Renderer _waterSurface;
        [Header("Dalga (görsel mesh + buoyancy SENKRON — 'suda sallanma' hissi)")]
        [Tooltip("Dalga tepe yüksekliği (m). 0 = düz su.")]
        [SerializeField, Min(0f)] private float _waveAmplitude;
        [Tooltip("Dalga boyu (m) — küçük = sık dalga.")]
        [SerializeField, Min(0.5f)] private float _waveLength = 5f;
        [Tooltip("Dalga ilerleme hızı.")]
        [SerializeField] private float _waveSpeed = 1f;
        private static readonly Vector2[] _waveDirs = { new Vector2(1f, 0.35f), new Vector2(-0.5f, 1f), new Vector2(0.7f, -0.6f) };
        /// <summary>
        /// This must stay after _waveDirs, because static initializers run in the order they are
        /// written and this one reads _waveDirs.
        /// </summary>
        private static readonly Vector2[] _waveDirsNorm = { _waveDirs[0].normalized, _waveDirs[1].normalized, _waveDirs[2].normalized };

        private static readonly int WaveParametersId = Shader.PropertyToID("_WaterWaveParams");
        private static readonly int WaveTimeId = Shader.PropertyToID("_WaterWaveTime");
        private static readonly ProfilerMarker CpuWaveMarker = new ProfilerMarker("Study.Water.CpuWaves");

        public bool GpuAnimation { get; private set; }
        public int CpuVertexUploads { get; private set; }
        private Mesh _surfMesh;
        private MeshFilter _surfMf;
        private MaterialPropertyBlock _waveProperties;
        private Vector3[] _surfBase;
        private Vector3[] _surfDeformed;
        private bool _surfaceNeedsNormals = true;
        private int _ignoredSurfaceLayer = -1;
        private float _lastLevelOffset = float.NaN;
        private float _lastWaveAmplitude = float.NaN;

        // -------------------------------------------------------------------------
        // Özellikler (Properties)
        // -------------------------------------------------------------------------

        public float WaterY => transform.TransformPoint(new Vector3(0f, _waterLevelLocalY, 0f)).y;
        public float WaterDensity { get => _waterDensity; set => _waterDensity = Mathf.Max(1f, value); }
        public float LevelOffset { get => _levelOffset; set => _levelOffset = value; }
        public float WaveAmplitude { get => _waveAmplitude; set => _waveAmplitude = Mathf.Max(0f, value); }
        public float WaveLength { get => _waveLength; set => _waveLength = Mathf.Max(0.5f, value); }
        public float WaveSpeed { get => _waveSpeed; set => _waveSpeed = value; }

        /// <summary>
        /// True only when there is no surface collider and no wave amplitude, so the height at
        /// every point equals WaterY plus the level offset.
        /// </summary>
        public bool IsFlatSurface => _surfaceCollider == null && _waveAmplitude <= 0f;
        public float SurfaceWaveOffset(Vector3 worldPosition) => Wave(worldPosition);
        public float VisualWaveTime { get; private set; }
        public float RenderedWaveOffset(Vector3 worldPosition) => WaveAt(worldPosition, VisualWaveTime);
        /// <summary>
        /// Packs amplitude, length, speed and level offset into the x, y, z and w of one shader
        /// vector; ApplyGpuWaves sends it when GpuAnimation is set.
        /// </summary>
        public Vector4 VisualWaveParameters => new Vector4(_waveAmplitude, _waveLength, _waveSpeed, _levelOffset);

        /// <summary>
        /// Returns world-space copies of the undeformed base vertices, not the waved ones. It also
        /// returns the mesh's current triangles, which OnEnable may already have trimmed. The
        /// result is false until OnEnable has captured a readable surface mesh.
        /// </summary>
        public bool TryCopyVisualSurface(out Vector3[] vertices, out int[] triangles)
        {
            vertices = null;
            triangles = null;
            if (!_surfMesh || _surfBase == null || !_waterSurface) return false;

            vertices = new Vector3[_surfBase.Length];
            for (int i = 0; i < vertices.Length; i++)
            {
                vertices[i] = _waterSurface.transform.TransformPoint(_surfBase[i]);
            }
            triangles = _surfMesh.triangles;
            return true;
        }

        public Renderer WaterSurface => _waterSurface;
        public MeshCollider SurfaceCollider => _surfaceCollider as MeshCollider;

        // Eğimli su: su Y'si ne kadar? surfaceCollider (WaterCol mesh collider) verilmişse
        // o mesh'e raycast ile — su SADECE mesh'in olduğu yerde, yüzey eğimini takip eder.
        private const float SurfaceProbeUp = 60f;

        /// <summary>
        /// The raycast starts SurfaceProbeUp (60) above the point and reaches 1060 down, so
        /// surfaces between 60 m above and 1000 m below the point are found. Collider.Raycast tests
        /// only this collider, so other geometry cannot block the ray.
        /// </summary>
        public bool TryWaterHeight(Vector3 worldPos, out float surfaceY)
        {
            if (_surfaceCollider != null)
            {
                Vector3 top = new Vector3(worldPos.x, worldPos.y + SurfaceProbeUp, worldPos.z);
                if (_surfaceCollider.Raycast(new Ray(top, Vector3.down), out RaycastHit h, SurfaceProbeUp + 1000f))
                {
                    // The raycast hit gives the sloped base height; the level offset and the
                    // time-based wave are added on top, matching what Update draws.
                    surfaceY = h.point.y + _levelOffset + Wave(worldPos);
                    return true;
                }
                // Bu XZ'de mesh YOK → su YOK.
                surfaceY = 0f;
                return false;
            }
            else
            {
                // Flat mode always succeeds, even far outside the mesh; Contains is what limits it
                // to the volume.
                surfaceY = WaterY + _levelOffset + Wave(worldPos);
                return true;
            }
        }

        private float Wave(Vector3 worldPos)
        {
            // Uses Time.time, which is the same clock Update uses for the CPU mesh, so buoyancy
            // and visuals stay in step.
            return WaveAt(worldPos, Time.time);
        }

        private float WaveAt(Vector3 worldPos, float atTime)
        {
            if (_waveAmplitude <= 0f) return 0f;
            // Çok yönlü toplam (X + Y) — sık, karmaşık, sallantılı dalga alanı.
            float k = Mathf.PI * 2f / Mathf.Max(0.5f, _waveLength);
            float phase = atTime * _waveSpeed;
            float sum = 0f;
            for (int i = 0; i < _waveDirs.Length; i++)
            {
                Vector2 d = _waveDirsNorm[i];
                // Each direction gets its own speed multiplier: 1, 1.4 and 1.8 for i = 0, 1 and 2.
                // This keeps the three crests from lining up again in a regular way.
                sum += Mathf.Sin((d.x * worldPos.x + d.y * worldPos.z) * k + phase * (1f + i * 0.4f));
            }
            // Averaging keeps the result within ±amplitude. For example, with amplitude 0.2 and
            // sines summing to 1.5, the result is 1.5 / 3 × 0.2 = 0.1.
            return sum / _waveDirs.Length * _waveAmplitude;   // -A..A (iç-içe toplam, x3 değil)
        }

        // -------------------------------------------------------------------------
        // Bileşen Olayları
        // -------------------------------------------------------------------------

        private void Reset()
        {
            _volume = GetComponent<Collider>();
        }

        private void OnEnable()
        {
            // With no renderer assigned, this adopts the renderer on, or above, the surface
            // collider, but only if its material uses the shader named here.
            if (StudyLocalMode.Enabled && _waterSurface == null && _surfaceCollider != null)
            {
                Renderer colliderRenderer = _surfaceCollider.GetComponent<Renderer>();
                if (colliderRenderer == null) colliderRenderer = _surfaceCollider.GetComponentInParent<Renderer>();
                if (colliderRenderer != null && colliderRenderer.sharedMaterial != null && colliderRenderer.sharedMaterial.shader != null
                    && colliderRenderer.sharedMaterial.shader.name == "Study/RecoveredWater")
                {
                    _waterSurface = colliderRenderer;
                }
            }
            if (_volume == null) _volume = GetComponent<Collider>();
            // Forcing a trigger means the volume never pushes bodies away; it is only used for its
            // bounds in Contains.
            if (_volume != null) _volume.isTrigger = true;

            _ignoredSurfaceLayer = -1;
            if (_surfaceCollider != null)
            {
                int surfaceLayer = _surfaceCollider.gameObject.layer;
                // Layer 0 is never acquired. OnDisable releases only when _ignoredSurfaceLayer >
                // 0, so each acquire is matched by exactly one release.
                if (surfaceLayer != 0)
                {
                    WaterSystem.AcquireDefaultLayerIgnore(surfaceLayer);
                    _ignoredSurfaceLayer = surfaceLayer;
                }
            }
            if (_waterSurface != null)
            {
                foreach (Material material in _waterSurface.sharedMaterials)
                {
                    StudyWaterAppearance.Apply(material);
                }

                // Normals are recalculated after each CPU deform only when the material does not
                // use the named shader, or has no material.
                _surfaceNeedsNormals = _waterSurface.sharedMaterial == null
                    || _waterSurface.sharedMaterial.shader.name != "Study/RecoveredWater";
                // GPU animation requires that named shader and shader model 3.0 or higher;
                // otherwise Update deforms the vertices on the CPU.
                GpuAnimation = !_surfaceNeedsNormals && SystemInfo.graphicsShaderLevel >= 30;
                _surfMf = _waterSurface.GetComponent<MeshFilter>();
                // Check readability via sharedMesh — a read-only mesh would throw on .mesh access.
                if (_surfMf != null && _surfMf.sharedMesh != null && _surfMf.sharedMesh.isReadable)
                {
                    _surfMesh = _surfMf.mesh; // per-instance copy so the asset mesh isn't mutated
                    if (!GpuAnimation)
                    {
                        _surfMesh.MarkDynamic();
                    }
                    // The base vertices are captured only once. A later re-enable keeps the
                    // original shape, so the CPU offsets do not pile up on already deformed
                    // vertices.
                    if (_surfBase == null)
                    {
                        _surfBase = _surfMesh.vertices;
                        if (!GpuAnimation) _surfDeformed = new Vector3[_surfBase.Length];
                        // Expand the local bounds by the wave displacement ceiling in mesh-local
                        // units so the deformed surface is not frustum-culled at grazing angles.
                        float yScaleLocal = 1f / Mathf.Max(0.0001f, _waterSurface.transform.lossyScale.y);
                        // The margin is converted into mesh-local units. For example, with
                        // amplitude 0.3 and lossyScale.y of 2, the margin is (0.3 + 12) × 0.5 =
                        // 6.15. Expand grows the size by 2 × 6.15, which adds 6.15 above and 6.15
                        // below.
                        float waveMargin = ((_waveAmplitude) + 12f) * yScaleLocal;
                        Bounds b = _surfMesh.bounds;
                        b.Expand(new Vector3(0f, 2f * waveMargin, 0f));
                        _surfMesh.bounds = b;
                    }
                }
            }

            // Only in local mode, for a surface named "Water" on the platform map, this removes
            // triangles that do not face upward enough.
            if (StudyLocalMode.Enabled && _surfMesh != null
                && _waterSurface.name == "Water" && RaceState.Instance && RaceState.Instance.MapId == LevelBuilder.PlatformMap)
            {
                int[] tris = _surfMesh.triangles; Vector3[] lv = _surfMesh.vertices;
                var keep = new List<int>();
                for (int ti = 0; ti < tris.Length; ti += 3)
                {
                    Vector3 a0 = lv[tris[ti]], b0 = lv[tris[ti + 1]], c0 = lv[tris[ti + 2]];
                    Vector3 wn = Vector3.Cross(_waterSurface.transform.TransformVector(b0 - a0),
                                               _waterSurface.transform.TransformVector(c0 - a0)).normalized;
                    // A world normal with y < 0.5 is tilted more than 60° from straight up, or
                    // faces down. A degenerate triangle also has y 0 here, so it is dropped too.
                    if (wn.y < 0.5f)
                    {
                        continue;
                    }
                    keep.Add(tris[ti]); keep.Add(tris[ti + 1]); keep.Add(tris[ti + 2]);
                }
                _surfMesh.SetTriangles(keep, 0);
            }

            // Runs after the mesh setup, so it receives the renderer that OnEnable may have just
            // adopted.
            StudyWaterVolume.Ensure(_waterSurface, 1.5f, this);
            WaterSystem.Register(this);
        }

        private void OnDisable()
        {
            // Clears the field after releasing, so a second disable without a new enable does not
            // release twice.
            if (_ignoredSurfaceLayer > 0)
            {
                WaterSystem.ReleaseDefaultLayerIgnore(_ignoredSurfaceLayer);
                _ignoredSurfaceLayer = -1;
            }
            WaterSystem.Unregister(this);
        }

        private void OnDestroy()
        {
            if (_surfMesh != null)
            {
                // The mesh is the per-instance copy from MeshFilter.mesh, so it is destroyed here
                // along with this component.
                Destroy(_surfMesh);
            }
        }

        private void Update()
        {
            if (GpuAnimation)
            {
                // In GPU mode the shader does the displacement; only the time is recorded, and
                // ApplyGpuWaves reads it in LateUpdate.
                VisualWaveTime = Time.time;
                return;
            }
            if (_surfMesh == null || _surfBase == null || _surfDeformed == null) return;
            // Inspector/panel changes force a rewrite even while invisible or wave-free.
            bool inspectorMutation = !Mathf.Approximately(_levelOffset, _lastLevelOffset)
                || !Mathf.Approximately(_waveAmplitude, _lastWaveAmplitude);
            // An invisible surface is skipped, unless the offset or amplitude changed. The same
            // applies below to a flat surface with no waves.
            if (!_waterSurface.isVisible && !inspectorMutation)
            {
                return;
            }
            if (_waveAmplitude <= 0f && !inspectorMutation)
            {
                return;
            }
            _lastLevelOffset = _levelOffset;
            _lastWaveAmplitude = _waveAmplitude;
            using var scope = CpuWaveMarker.Auto();
            var tr = _waterSurface.transform;
            // Converts world metres into mesh-local Y. For example, with lossyScale.y 2, a 0.4 m
            // offset moves a vertex 0.2 local units.
            float yScale = 1f / Mathf.Max(0.0001f, tr.lossyScale.y);
            var dv = _surfDeformed;
            VisualWaveTime = Time.time;
            for (int i = 0; i < dv.Length; i++)
            {
                Vector3 b = _surfBase[i];
                // The wave is sampled at each vertex's world position, so the mesh matches what
                // TryWaterHeight returns at the same XZ.
                float offset = _levelOffset + Wave(tr.TransformPoint(b));
                dv[i] = new Vector3(b.x, b.y + offset * yScale, b.z);
            }
            _surfMesh.vertices = dv;
            CpuVertexUploads++;
            if (_surfaceNeedsNormals)
            {
                _surfMesh.RecalculateNormals();
            }
        }

        private void LateUpdate() => ApplyGpuWaves();

        private void ApplyGpuWaves()
        {
            if (!_waterSurface)
            {
                return;
            }

            if (_waveProperties == null)
            {
                _waveProperties = new MaterialPropertyBlock();
            }

            // Reads the existing block first, so other properties already on the renderer survive
            // the SetPropertyBlock call.
            _waterSurface.GetPropertyBlock(_waveProperties);
            _waveProperties.SetVector(
                WaveParametersId,
                GpuAnimation ? VisualWaveParameters : Vector4.zero);
            _waveProperties.SetFloat(WaveTimeId, VisualWaveTime);
            _waterSurface.SetPropertyBlock(_waveProperties);
        }

        public bool Contains(Vector3 worldPos, out float surfaceY)
        {
            // surfaceY holds WaterY even when the result is false. The bounds test uses the
            // volume's axis-aligned box, so a rotated trigger covers its whole AABB.
            surfaceY = WaterY;
            if (_volume == null || !_volume.bounds.Contains(worldPos)) return false;

            return TryWaterHeight(worldPos, out surfaceY);
        }

        public Bounds DecorationBounds
        {
            get
            {
                if (_surfaceCollider)
                {
                    return _surfaceCollider.bounds;
                }
                if (_waterSurface)
                {
                    return _waterSurface.bounds;
                }
                // Falls back in order: surface collider, then surface renderer, then volume. With
                // none of these it returns a zero-size box at the transform.
                return _volume ? _volume.bounds : new Bounds(transform.position, Vector3.zero);
            }
        }

        public bool TryVisualWaterHeight(Vector3 point, out float height)
        {
            if (_surfaceCollider)
            {
                RaycastHit hit;
                // This probe starts 1000 above the point and reaches 2000, so hits from 1000 above
                // to 1000 below are found. It does not check the trigger volume.
                if (!_surfaceCollider.Raycast(
                        new Ray(point + Vector3.up * 1000f, Vector3.down),
                        out hit,
                        2000f))
                {
                    height = 0f;
                    return false;
                }
                // Offset and wave are added only when a surface mesh copy exists; otherwise the
                // raw collider height is returned. The wave uses Time.time, not VisualWaveTime.
                height = hit.point.y + (_surfMesh
                    ? _levelOffset + Wave(point)
                    : 0f);
                return true;
            }
            // Without a surface collider this is the same query as Contains, including the volume
            // bounds check.
            return Contains(point, out height);
        }

        public void ConfigureRecoveredSurface(
            Renderer renderer,
            Collider surface,
            Collider volume,
            float worldY)
        {
            _waterSurface = renderer;
            _surfaceCollider = surface;
            _volume = volume;
            // Converts the given world height into the local level that WaterY reads back through
            // the same transform.
            _waterLevelLocalY = transform.InverseTransformPoint(
                new Vector3(0f, worldY, 0f)).y;
            // Resets density, amplitude and offset. It does not rebuild the mesh copy or
            // re-register; that work happens only in OnEnable.
            _waterDensity = 4000f;
            _waveAmplitude = 0f;
            _levelOffset = 0f;
            StudyWaterVolume.Ensure(renderer, 1.5f, this);
        }
    }
}
