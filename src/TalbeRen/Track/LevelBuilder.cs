/*
 * Builds the playable course for a chosen map id and game mode as children of this object, and
 * registers spawns, checkpoints and the finish with the sibling RaceTrack. Build first clears the
 * previous children and hides level roots placed in the scene. It then takes one of three paths: a
 * study-mode course, an authored Level prefab or matching scene plate that carries a
 * LevelDefinition, or a hard-coded builder for the map id. Each path that builds ends with a kill
 * trigger far below the map. The hard-coded builders share _cpIndex through Gate, so their gates
 * must be created in course order. FBX maps derive road and barrier colliders from the model's own
 * mesh and cache them by source mesh and thresholds.
 */
using System.Collections.Generic;
using TalbeRen.Networking;
using TalbeRen.Obstacles;
using TalbeRen.Visuals;
using ObveRa.Localization;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TalbeRen.Track
{
    /// <summary>
    /// Seçili harita ve moda göre sahneyi kurar: atanmış bir Level prefabı varsa
    /// onu kullanır, yoksa FBX haritasını ya da prosedürel parkuru (duvarlar,
    /// engeller, checkpoint'ler, spawn'lar) oluşturur.
    /// </summary>
    [RequireComponent(typeof(RaceTrack))]
    [DisallowMultipleComponent]
    public class LevelBuilder : MonoBehaviour
    {
        /// <summary>
        /// Map ids run from 0 to MapCount - 1. Build clamps any requested id into that range, and
        /// _levelPrefabs is sized by it.
        /// </summary>
        public const int MapCount = 8;
        /// <summary>
        /// Named map ids used by Build's switch and by the static queries. Ids 0, 1 and 2 are used
        /// as bare literals instead.
        /// </summary>
        public const int DevFieldMap = 3;
        public const int ArenaMap = 4;
        public const int RaceSceneMap = 5;
        public const int Level1Map = 6;
        public const int PlatformMap = 7;

        /// <summary>
        /// Prefabs handed to Spawn by the procedural builders. A slot left empty logs an error and
        /// skips that one object, and building goes on.
        /// </summary>
        [Header("Engel Prefabları")]
        [SerializeField] private GameObject _wallPrefab;
        [SerializeField] private GameObject _boostPrefab;
        [SerializeField] private GameObject _spikePrefab;
        [SerializeField] private GameObject _whirlpoolPrefab;
        [SerializeField] private GameObject _gustPrefab;
        [SerializeField] private GameObject _waterCurrentPrefab;
        [SerializeField] private GameObject _cavePrefab;
        [SerializeField] private GameObject _electricPrefab;
        [SerializeField] private GameObject _rotorPrefab;
        [SerializeField] private GameObject _pistonPrefab;
        [SerializeField] private GameObject _checkpointPrefab;
        [SerializeField] private GameObject _finishPrefab;

        /// <summary>
        /// Each FBX slot is instantiated by SpawnFbx at its FbxTracks scale. Only the parkur slot
        /// has a fallback, which is the procedural course.
        /// </summary>
        [Header("FBX Haritalar (kullanıcı modelleri)")]
        [Tooltip("Arena.fbx — FARTBALL sahası.")]
        [SerializeField] private GameObject _arenaFbx;
        [Tooltip("Race_Scene.fbx — kapalı devre yarış pisti.")]
        [SerializeField] private GameObject _raceSceneFbx;
        [Tooltip("LEVEL1.fbx — tek geçişlik yarış yolu.")]
        [SerializeField] private GameObject _level1Fbx;
        [Tooltip("Map.fbx — PARKUR labirenti (harita 0). Boşsa eski prosedürel DAR BOĞAZ kurulur.")]
        [SerializeField] private GameObject _parkurFbx;

        /// <summary>
        /// Fallback obstacle set. It is used only when _importedParkurObstacles has no non-null
        /// element, and in that case slot _op4 is also included.
        /// </summary>
        [Header("Parkur Engelleri (op1-4, statik katı)")]
        [Tooltip("op1-4 prefabları — parkur checkpoint hattı boyunca döngüsel yerleşir. Boşsa engel kurulmaz.")]
        [SerializeField] private GameObject _op1;
        [SerializeField] private GameObject _op2;
        [SerializeField] private GameObject _op3;

        /// <summary>
        /// If any element here is non-null, the whole array, nulls included, is cycled along the
        /// parkur line by BuildParkurObstacles.
        /// </summary>
        [Header("Fart Capivare EXP Engelleri")]
        [Tooltip("Yeni FBX engel prefabları. En az bir eleman atanırsa op1-4 yerine bu dizi kullanılır; boş bırakılırsa eski parkur engelleri aynen çalışmaya devam eder.")]
        [SerializeField] private GameObject[] _importedParkurObstacles;
        [SerializeField] private GameObject _op4;

        /// <summary>
        /// Item boxes are placed only by BuildFbxItemBoxes. With this slot empty, that method
        /// returns before placing anything or checking capacity.
        /// </summary>
        [Header("Yarış")]
        [Tooltip("Item kutusu prefabı. Boşsa kutu kurulmaz.")]
        [SerializeField] private GameObject _itemBoxPrefab;

        /// <summary>
        /// Build and TryBuildLevelPrefab toggle and rescale this object. A null here turns
        /// ShowGround, ScaleGround and the ground material into no-ops.
        /// </summary>
        [Header("Zemin")]
        [Tooltip("Sahnedeki Ground (Plane). DEV SAHA'da 8× ölçeklenir.")]
        [SerializeField] private Transform _ground;
        /// <summary>
        /// Assigned to the ground, the FBX road and barrier colliders, and the arena boxes.
        /// Procedural walls and gates keep their prefab material.
        /// </summary>
        [Tooltip("Su/yol yüzeylerinde kullanılan düşük sürtünmeli fizik materyali.")]
        [SerializeField] private PhysicsMaterial _surfaceMaterial;

        [Header("Koridor")]
        [SerializeField] private float _wallHeight = 3.5f;
        [SerializeField] private float _wallThickness = 1f;

        /// <summary>
        /// Horizontal gap between the four procedural spawns. At 4.5 they sit at x = -6.75, -2.25,
        /// 2.25 and 6.75.
        /// </summary>
        [Header("Takım")]
        [Tooltip("Başlangıç çizgisinde botlar arası yatay boşluk.")]
        [SerializeField] private float _spawnSpacing = 4.5f;

        /// <summary>
        /// Serves two purposes: the gap above maxSurfaceY that a triangle must clear to become a
        /// barrier, and the flat road height for the race scene.
        /// </summary>
        private const float BarrierClearance = 0.12f;
        /// <summary>
        /// Barrier collider vertices are raised to flatY plus this value.
        /// </summary>
        private const float BarrierWallHeight = 3f;
        /// <summary>
        /// Kind values kept in CollisionMeshKey so that road and barrier meshes built from the same
        /// source and thresholds do not collide in the cache.
        /// </summary>
        private const int RoadMeshKind = 0;
        private const int BarrierMeshKind = 1;

        /// <summary>
        /// Indexed by map id. A filled slot makes Build try TryBuildLevelPrefab before any
        /// procedural builder. The static queries, however, ignore the slot for maps 0, 5 and 6.
        /// </summary>
        [Header("Level Prefablar (ELLE-YAZILMIŞ — prosedürelin yerine geçer)")]
        [Tooltip("Harita id → Level prefab (LevelDefinition kökü). Atanmışsa o harita PROSEDÜREL kurulmaz, prefab instantiate edilir (mesh+checkpoint+spawn+engel elle). Boş slot eski prosedürele düşer.")]
        [SerializeField] private GameObject[] _levelPrefabs = new GameObject[MapCount];

        [SerializeField] private float _normalGroundScale = 10f;
        [SerializeField] private float _devFieldGroundScale = 80f;

        [Header("Dev Saha")]
        [SerializeField] private int _devCubeCount = 120;
        [SerializeField] private float _devFieldHalf = 340f;

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points here. The static map
        /// queries read authored definitions through it, so they fall back to built-in rules while
        /// no instance exists.
        /// </summary>
        public static LevelBuilder Instance { get; private set; }

        /// <summary>
        /// Atanmışsa tüm haritalar için kaldırma kuvveti kararını geçersiz kılar.
        /// Null: LevelDefinition'ın kendi UseBuoyancy kararı.
        /// </summary>
        public static bool? BuoyancyOverride { get; set; }

        /// <summary>
        /// Stays -1 until the first Build runs. After that it holds the clamped id, even when a
        /// study course replaced the map's own content.
        /// </summary>
        public int CurrentMap => _builtMap;

        /// <summary>
        /// Receives every spawn, checkpoint and finish registration. Clear resets it before each
        /// rebuild.
        /// </summary>
        private RaceTrack _track;
        /// <summary>
        /// Next checkpoint index handed out by Gate. Build resets it to 0, and the FBX builders set
        /// it to the number of gates they made.
        /// </summary>
        private int _cpIndex;
        /// <summary>
        /// The -1 starting values ensure the first Build call never matches the unchanged-state
        /// check and returns early.
        /// </summary>
        private int _builtMap = -1;
        private int _builtMode = -1;

        // Kaynak mesh + tür + eşiklerle anahtarlanan collider mesh önbelleği.
        private readonly struct CollisionMeshKey : System.IEquatable<CollisionMeshKey>
        {
            /// <summary>
            /// Two keys are equal only when all four fields match. A different threshold on the
            /// same mesh therefore produces a separate cached collider.
            /// </summary>
            public readonly int SourceId;
            public readonly int Kind;
            public readonly float MaxSurfaceY;
            public readonly float FlatY;

            public CollisionMeshKey(int sourceId, int kind, float maxSurfaceY, float flatY)
            {
                SourceId = sourceId;
                Kind = kind;
                MaxSurfaceY = maxSurfaceY;
                FlatY = flatY;
            }

            /// <summary>
            /// Uses float.Equals instead of == on the thresholds, so two NaN values count as equal
            /// and the key keeps a consistent hash.
            /// </summary>
            public bool Equals(CollisionMeshKey o) => SourceId == o.SourceId
                && Kind == o.Kind
                && MaxSurfaceY.Equals(o.MaxSurfaceY)
                && FlatY.Equals(o.FlatY);

            public override bool Equals(object o) => o is CollisionMeshKey c && Equals(c);

            /// <summary>
            /// Mixes the fields with the common multiply-by-397 and XOR pattern. Equal keys always
            /// produce equal hashes because each field's own hash is used.
            /// </summary>
            public override int GetHashCode() => (((SourceId * 397) ^ Kind) * 397
                ^ MaxSurfaceY.GetHashCode()) * 397 ^ FlatY.GetHashCode();
        }

        /// <summary>
        /// Lives as long as the component and is not emptied by Clear. Rebuilding the same FBX map
        /// reuses its meshes instead of rescanning triangles.
        /// </summary>
        private readonly Dictionary<CollisionMeshKey, Mesh> _collisionMeshCache =
            new Dictionary<CollisionMeshKey, Mesh>();
        // Tek geçici listeler — yol ve bariyer kurulumlarında tekrar kapasite
        // büyütmemek için yeniden kullanılır.
        private readonly List<int> _collisionTriBuffer = new List<int>(1 << 10);
        /// <summary>
        /// Reused by BuildBarrierCollider to record which vertices belong to barrier triangles, so
        /// that only those vertices are moved.
        /// </summary>
        private readonly HashSet<int> _collisionVertSet = new HashSet<int>();
        /// <summary>
        /// Compared with StudyModeCourses.Variant in Build, so a change of variant alone forces a
        /// rebuild even when the map and mode are unchanged.
        /// </summary>
        private int _studyBuiltVariant = -1;

        /// <summary>
        /// Maps 0, 5 and 6 have fixed answers in the queries below. For them AuthoredDefinition
        /// returns null even if a prefab is assigned.
        /// </summary>
        private static bool HasBespokeClassifier(int id) =>
            id == 0 || id == RaceSceneMap || id == Level1Map;

        /// <summary>
        /// Reads the LevelDefinition from the prefab asset in the slot, not from a built instance.
        /// It returns null for bespoke maps, when no Instance exists, for an out-of-range id, or
        /// for an empty slot.
        /// </summary>
        private static LevelDefinition AuthoredDefinition(int id)
        {
            if (HasBespokeClassifier(id))
            {
                return null;
            }
            var lb = Instance;
            if (lb == null || lb._levelPrefabs == null
                || id < 0 || id >= lb._levelPrefabs.Length)
            {
                return null;
            }
            GameObject p = lb._levelPrefabs[id];
            return p != null ? p.GetComponent<LevelDefinition>() : null;
        }

        /// <summary>
        /// An authored level decides for itself. Otherwise only the race scene (5) loops. For
        /// example, map 6 gives false and map 5 gives true.
        /// </summary>
        public static bool IsLoopingMap(int id)
        {
            LevelDefinition def = AuthoredDefinition(id);
            return def != null ? def.Looping : id == RaceSceneMap;
        }

        /// <summary>
        /// True for any map with an authored definition, and otherwise only for maps 5 and 6. Maps
        /// 0 to 4 and 7 without a prefab are not race maps.
        /// </summary>
        public static bool IsRaceMap(int id)
        {
            LevelDefinition def = AuthoredDefinition(id);
            // An authored level is a course with its checkpoints, looping or one-way.
            return def != null || id == RaceSceneMap || id == Level1Map;
        }

        /// <summary>
        /// Without an authored definition, maps 0, 4, 5 and 6 hide the ground plane because their
        /// FBX models supply their own surfaces. Build passes the negated result to ShowGround.
        /// </summary>
        public static bool HidesGround(int id)
        {
            LevelDefinition def = AuthoredDefinition(id);
            return def != null
                ? def.HidesGround
                : id == 0 || id == ArenaMap || id == RaceSceneMap || id == Level1Map;
        }

        /// <summary>
        /// BuoyancyOverride takes priority over everything else. Without it, a map with no authored
        /// definition uses buoyancy by default.
        /// </summary>
        public static bool UsesBuoyancy(int id)
        {
            if (BuoyancyOverride.HasValue)
            {
                return BuoyancyOverride.Value;
            }
            LevelDefinition def = AuthoredDefinition(id);
            return def == null || def.UseBuoyancy;
        }

        /// <summary>Haritanın görünen (yerelleştirilmiş) adı.</summary>
        public static string MapName(int id)
        {
            // An authored level supplies its own name. Ids with no case below, such as 7, get the
            // narrow-straits name, matching Build's default builder.
            LevelDefinition def = AuthoredDefinition(id);
            if (def != null)
            {
                return def.MapName;
            }
            switch (id)
            {
                case 0: return Loc.Get("map.parkur");
                case 1: return Loc.Get("map.whirl_valley");
                case 2: return Loc.Get("map.flat_test");
                case DevFieldMap: return Loc.Get("map.dev_field");
                case ArenaMap: return Loc.Get("map.arena_fartball");
                case RaceSceneMap: return Loc.Get("map.race_scene");
                case Level1Map: return Loc.Get("map.level1");
                default: return Loc.Get("map.narrow_straits");
            }
        }

        /// <summary>
        /// Builds at once from RaceState's map, or from PlatformMap when there is no RaceState, so
        /// the scene starts with a course in place.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            _track = GetComponent<RaceTrack>();
            int initialMap = RaceState.Instance != null ? RaceState.Instance.MapId : PlatformMap;
            Build(initialMap);
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Rebuilds the whole level. Nothing happens if the map, mode and study variant all match
        /// the last build. Every other call first destroys the previous level.
        /// </summary>
        public void Build(int mapId)
        {
            // Out-of-range ids are clamped, not rejected. For example, 9 becomes 7 and -2 becomes
            // 0.
            mapId = Mathf.Clamp(mapId, 0, MapCount - 1);
            int mode = RaceState.Instance != null ? RaceState.Instance.ModeId : 0;
            if (mapId == _builtMap && mode == _builtMode && _studyBuiltVariant == StudyModeCourses.Variant) return;
            // Clearing has to come before the new state is recorded, because RaceTrack's registry
            // is reset there and the old children are removed.
            Clear();
            if (StudyLocalMode.Enabled)
            {
                StudyMapLoading.Begin();
                var meadow = Object.FindFirstObjectByType<StudyMeadow>();
                if (meadow != null) meadow.ClearLandscape();
            }
            // Hides every scene-placed level root first. TryBuildLevelPrefab then re-enables only
            // the plate that matches this map's prefab.
            HideSceneLevelInstances(null);
            _builtMap = mapId;
            _builtMode = mode;
            _studyBuiltVariant = StudyModeCourses.Variant;
            // Gate hands out indices starting from here, so the procedural courses number their
            // checkpoints from 0.
            _cpIndex = 0;

            // Study mode 1 on the race scene map swaps the FBX track for a team-race course and
            // skips every later step except the kill volume.
            if (StudyLocalMode.Enabled && mode == 1 && mapId == RaceSceneMap)
            {
                ShowGround(false);
                StudyModeCourses.BuildTeamRace(transform, _track);
                BuildVoidKill();
                return;
            }
            if (StudyLocalMode.Enabled && mode == Modes.GameModes.RaftRumble)
            {
                ShowGround(false);
                StudyModeCourses.BuildRumble(transform, _track);
                BuildVoidKill();
                return;
            }

            // An authored prefab or scene plate wins over the built-in builders. When it returns
            // false, the switch below runs as if no prefab were assigned.
            if (TryBuildLevelPrefab(mapId))
            {
                BuildVoidKill();
                return;
            }

            // Arena FBX zemini içeriyor (Plane ile çakışırdı); yarış sahnesi
            // FBX'i tüm yüzeyi kaplıyor — ikisinde de Plane gizli.
            ShowGround(!HidesGround(mapId));
            // The dev field is the only map that uses the larger ground scale.
            ScaleGround(mapId == DevFieldMap ? _devFieldGroundScale : _normalGroundScale);

            switch (mapId)
            {
                case 1: BuildWhirlValley(); break;
                case 2: BuildFlat(); break;
                case DevFieldMap: BuildDevField(); break;
                case ArenaMap: BuildArena(); break;
                case RaceSceneMap: BuildRaceScene(); break;
                case Level1Map: BuildLevel1(); break;
                case 0: BuildParkurFbx(); break;
                default: BuildNarrowStraits(); break;
            }
            // What a level plate's Apply prepares: the sprint's timed HUD and map 6's validation gates.
            StudySprintRace.Prepare(transform, _track);
            // Added after all content so the kill trigger exists on every path that builds,
            // including the early study and prefab returns above.
            BuildVoidKill();
        }

        /// <summary>
        /// Returns true once a level is in place. It returns false for an empty slot, or when the
        /// instantiated prefab lacks a LevelDefinition, and the copy is destroyed first in that
        /// case.
        /// </summary>
        private bool TryBuildLevelPrefab(int mapId)
        {
            if (_levelPrefabs == null || mapId < 0 || mapId >= _levelPrefabs.Length) return false;
            GameObject prefab = _levelPrefabs[mapId];
            if (prefab == null) return false;

            // A scene plate counts only if its object name equals the prefab name exactly.
            LevelDefinition scenePlate = FindSceneLevelDefinition(prefab.name);
            if (scenePlate != null)
            {
                // The plate was deactivated by Build's HideSceneLevelInstances(null), so it has to
                // be activated again before Apply runs.
                scenePlate.gameObject.SetActive(true);
                ShowGround(!scenePlate.HidesGround);
                ScaleGround(mapId == DevFieldMap ? _devFieldGroundScale : _normalGroundScale);
                scenePlate.Apply(_track);
                ConfigurePickupSpawnPoints(scenePlate.gameObject);
                return true;
            }

            // Sahnede aynı adı taşıyan plan yoksa diğer sahne kökleri gizlenir
            // ve prefab yeni bir kopya olarak kurulur.
            HideSceneLevelInstances(prefab.name);

            // The copy is parented here so the next Clear destroys it. Unity adds "(Clone)" to its
            // name, which makes HideSceneLevelInstances and FindSceneLevelDefinition skip it.
            GameObject inst = Instantiate(prefab, transform);
            inst.transform.localPosition = Vector3.zero;
            inst.transform.localRotation = Quaternion.identity;
            LevelDefinition def = inst.GetComponent<LevelDefinition>();
            // This check runs on the instance instead of the asset, so a prefab that has lost its
            // component falls back to the procedural builder instead of failing later.
            if (def == null)
            {
                Debug.LogWarning($"[LevelBuilder] Level prefab '{prefab.name}' LevelDefinition taşımıyor → prosedürele düşülüyor.", this);
                if (Application.isPlaying) Destroy(inst);
                else DestroyImmediate(inst);
                return false;
            }
            ShowGround(!def.HidesGround);
            ScaleGround(mapId == DevFieldMap ? _devFieldGroundScale : _normalGroundScale);
            def.Apply(_track);
            ConfigurePickupSpawnPoints(inst);
            return true;
        }

        /// <summary>
        /// Searches inactive objects as well, because the target plate is usually hidden by then.
        /// Only objects in this component's own scene are matched.
        /// </summary>
        private LevelDefinition FindSceneLevelDefinition(string prefabName)
        {
            Scene activeScene = gameObject.scene;
            foreach (LevelDefinition level in Object.FindObjectsByType<LevelDefinition>(
                         FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                // Levels in other loaded scenes are left alone.
                if (level == null || level.gameObject.scene != activeScene) continue;
                if (level.name != prefabName) continue;
                return level;
            }
            return null;
        }

        private void HideSceneLevelInstances(string exceptPrefabName)
        {
            Scene activeScene = gameObject.scene;
            foreach (LevelDefinition otherLevel in Object.FindObjectsByType<LevelDefinition>(
                         FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (otherLevel == null || otherLevel.gameObject.scene != activeScene) continue;
                // A null name hides every scene level. Otherwise the level whose name matches the
                // prefab is left in its current state.
                if (exceptPrefabName != null && otherLevel.name == exceptPrefabName) continue;
                // Instances created by Instantiate are skipped here. Those live under this
                // transform and are removed by Clear.
                if (otherLevel.name.Contains("(Clone)")) continue;
                otherLevel.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Numbers the pickup points 0, 1, 2 and so on in hierarchy order, inactive ones included.
        /// More points than RaceState.MaxPickups still get configured, but only a warning is
        /// logged.
        /// </summary>
        private static void ConfigurePickupSpawnPoints(GameObject inst)
        {
            var points = inst.GetComponentsInChildren<PickupSpawnPoint>(true);
            for (int i = 0; i < points.Length; i++) points[i].Configure(i);
            if (points.Length > RaceState.MaxPickups)
                Debug.LogWarning($"[LevelBuilder] {points.Length} PickupSpawnPoint var ama " +
                    $"RaceState.MaxPickups={RaceState.MaxPickups} → fazlası ağda senkron OLMAZ (kapasiteyi artır).");
        }

        /// <summary>
        /// Empties the track registry and destroys every child built by earlier calls, so each
        /// rebuild starts empty. The collision mesh cache survives this.
        /// </summary>
        private void Clear()
        {
            _track.ResetRegistry();
            // Sondan başa: DestroyImmediate çocuğu hemen çıkardığı için indeks kaymaz.
            for (int i = transform.childCount - 1; i >= 0; i--)
            {
                GameObject child = transform.GetChild(i).gameObject;
                // Destroy only takes effect at the end of the frame, so deactivating first removes
                // the old level's colliders and renderers immediately.
                child.SetActive(false);
                if (Application.isPlaying) Destroy(child);
                else DestroyImmediate(child);
            }
        }

        // ── Dar boğaz (0) ───────────────────────────────────────────────
        private void BuildNarrowStraits()
        {
            (float zMin, float zMax, float half)[] segments =
            {
                (-46f, -38f, 9f),
                (-38f, -28f, 8f),
                (-28f, -14f, 9f),
                (-14f, -6f, 4f),   // dar boğaz
                (-6f, 8f, 12f),    // açılma + hız lobu
                (8f, 22f, 8f),
                (22f, 34f, 8f),
                (34f, 42f, 6f),    // tekrar daralma
                (42f, 47f, 8f),
            };
            // Each segment's half width matches the gate placed inside it. For example, the narrow
            // stretch from -14 to -6 has half width 4, and so does the gate at -8.
            BuildWalls(segments);
            BuildSpawns(-44f);
            // Calls to Gate set the checkpoint order. Here the indices are -44 → 0, -16 → 1, -8 →
            // 2, 7 → 3, 21 → 4, 33 → 5, and the finish at 45 receives index 6.
            Gate(-44f, 9f, false);

            var boost = Spawn(_boostPrefab, new Vector3(0f, 0.15f, -35f), Quaternion.identity, "Boost_0");
            if (boost != null) boost.GetComponent<BoostPad>()?.Configure(2600f);
            var boost2 = Spawn(_boostPrefab, new Vector3(0f, 0.15f, -30f), Quaternion.identity, "Boost_1");
            if (boost2 != null) boost2.GetComponent<BoostPad>()?.Configure(2600f);

            var rotor = Spawn(_rotorPrefab, new Vector3(0f, 1.2f, -24f), Quaternion.identity, "Rotor_0");
            if (rotor != null) rotor.GetComponent<RotorArm>()?.Configure(65f, 0f);
            var rotor2 = Spawn(_rotorPrefab, new Vector3(0f, 1.2f, -18f), Quaternion.identity, "Rotor_1");
            if (rotor2 != null) rotor2.GetComponent<RotorArm>()?.Configure(-80f, 1.4f);

            var cave = Spawn(_cavePrefab, new Vector3(0f, 0f, -21f), Quaternion.identity, "Cave_Rotor");
            if (cave != null) cave.transform.localScale = new Vector3(1f, 1f, 0.53333336f);

            Gate(-16f, 9f, false);
            // The spikes alternate sides at x = ±3.2 and step 2.2 units forward, at z -13, -10.8,
            // -8.6 and -6.4. That puts all four inside the half-width-4 narrow stretch.
            for (int i = 0; i < 4; i++)
            {
                float x = i % 2 == 0 ? -3.2f : 3.2f;
                Spawn(_spikePrefab, new Vector3(x, 0.9f, -13f + i * 2.2f), Quaternion.identity, $"Spike_N{i}");
            }

            Gate(-8f, 4f, false);
            var whirl = Spawn(_whirlpoolPrefab, new Vector3(0f, 1f, 1f), Quaternion.identity, "Whirlpool");
            whirl?.GetComponent<Whirlpool>()?.Configure(1100f, 900f);
            var whirlZone = whirl == null ? null : whirl.GetComponent<ObstacleZoneSizer>();
            if (whirlZone != null) whirlZone.Size = new Vector2(10f, 10f);

            var cur = Spawn(_waterCurrentPrefab, new Vector3(0f, 1f, 5f), Quaternion.Euler(0f, -90f, 0f), "Current_Wide");
            cur?.GetComponent<GustZone>()?.Configure(Vector3.right, 480f);

            // Two pistons are staggered on opposite sides at z 11 and 17. Their last Configure
            // argument grows by 0.8 per piston.
            Gate(7f, 12f, false);
            for (int i = 0; i < 2; i++)
            {
                float x = i % 2 == 0 ? -7f : 7f;
                Spawn(_pistonPrefab, new Vector3(x, 1.4f, 11f + i * 6f), Quaternion.identity, $"Piston_{i}")?
                    .GetComponent<Piston>()?.Configure(Vector3.right, 6f, 3.2f, i * 0.8f);
            }

            Gate(21f, 8f, false);
            var gust = Spawn(_gustPrefab, new Vector3(0f, 2f, 28f), Quaternion.identity, "Gust");
            gust?.GetComponent<GustZone>()?.Configure(Vector3.right, 950f);
            // Three spikes in a line along the right wall at x 6.4, spaced 3.5 apart from z 24.
            for (int i = 0; i < 3; i++)
            {
                Spawn(_spikePrefab, new Vector3(6.4f, 0.9f, 24f + i * 3.5f), Quaternion.identity, $"Spike_W{i}");
            }

            Gate(33f, 8f, false);
            Spawn(_electricPrefab, new Vector3(0f, 1.6f, 37.5f), Quaternion.identity, "ElectricGate");
            Gate(45f, 8f, true);
        }

        // ── Girdap Vadisi (1) ───────────────────────────────────────────
        private void BuildWhirlValley()
        {
            // In study mode this map is replaced by the composed river, which places its own
            // spawns and gates.
            if (StudyLocalMode.Enabled)
            {
                BuildComposedRiver();
                return;
            }
            (float zMin, float zMax, float half)[] segments =
            {
                (-46f, -34f, 10f),
                (-34f, -18f, 14f),
                (-18f, -2f, 14f),
                (-2f, 14f, 14f),
                (14f, 30f, 10f),
                (30f, 47f, 9f),
            };
            BuildWalls(segments);
            BuildSpawns(-44f);
            // Gate indices on this map are 0 at -44, 1 at -18, 2 at 6 and 3 at 30, and the finish
            // at 45 is index 4.
            Gate(-44f, 10f, false);

            Spawn(_boostPrefab, new Vector3(0f, 0.15f, -38f), Quaternion.identity, "Boost_0")?
                .GetComponent<BoostPad>()?.Configure(3000f);

            Vector3[] centers =
            {
                new Vector3(-6f, 1f, -26f),
                new Vector3(6f, 1f, -10f),
                new Vector3(-5f, 1f, 6f),
            };
            // Matched by index to centers. The first whirlpool gets an 11×11 zone and the third a
            // 5×5 zone.
            float[] covers = { 11f, 8f, 5f };
            for (int i = 0; i < centers.Length; i++)
            {
                var w = Spawn(_whirlpoolPrefab, centers[i], Quaternion.identity, $"Whirlpool_{i}");
                w?.GetComponent<Whirlpool>()?.Configure(950f, 1000f);
                var zone = w == null ? null : w.GetComponent<ObstacleZoneSizer>();
                if (zone != null) zone.Size = new Vector2(covers[i], covers[i]);
            }

            Gate(-18f, 14f, false);
            // Rotors alternate between x = -5 and x = 5 at z -14, -5 and 4. Their first Configure
            // value alternates between 55 and -70.
            for (int i = 0; i < 3; i++)
            {
                float x = i % 2 == 0 ? -5f : 5f;
                Spawn(_rotorPrefab, new Vector3(x, 1.2f, -14f + i * 9f), Quaternion.identity, $"Rotor_{i}")?
                    .GetComponent<RotorArm>()?.Configure(i % 2 == 0 ? 55f : -70f, i * 1.1f);
            }
            var cave = Spawn(_cavePrefab, new Vector3(0f, 0f, -5f), Quaternion.identity, "Cave_RotorForest");
            if (cave != null) cave.transform.localScale = new Vector3(1f, 1f, 0.6f);

            Gate(6f, 14f, false);
            var g1 = Spawn(_gustPrefab, new Vector3(0f, 2f, 18f), Quaternion.identity, "Gust_R");
            g1?.GetComponent<GustZone>()?.Configure(Vector3.right, 1000f);
            var g2 = Spawn(_gustPrefab, new Vector3(0f, 2f, 28f), Quaternion.identity, "Gust_L");
            g2?.GetComponent<GustZone>()?.Configure(Vector3.left, 1000f);
            // Four spikes alternate along the walls at x = ±8.4, every 4 units from z 17, between
            // the two opposing gusts.
            for (int i = 0; i < 4; i++)
            {
                float x = i % 2 == 0 ? -8.4f : 8.4f;
                Spawn(_spikePrefab, new Vector3(x, 0.9f, 17f + i * 4f), Quaternion.identity, $"Spike_V{i}");
            }

            Gate(30f, 9f, false);
            Spawn(_electricPrefab, new Vector3(0f, 1.6f, 38f), Quaternion.identity, "ElectricGate");
            var cur = Spawn(_waterCurrentPrefab, new Vector3(0f, 1f, 42f), Quaternion.Euler(0f, -90f, 0f), "Current_Finish");
            cur?.GetComponent<GustZone>()?.Configure(Vector3.right, 500f);
            Gate(45f, 9f, true);
        }

        /// <summary>
        /// Builds the river model, then moves spawn 0 to the river's centre line at the start,
        /// because the straight spawn row may not follow the river course.
        /// </summary>
        private void BuildComposedRiver()
        {
            ShowGround(false);
            var river = StudyRiverValley.Build(transform);
            BuildSpawns(-44f);
            // Only spawn 0 is moved. The other three keep BuildSpawns' fixed x offsets.
            var spawn0 = _track.GetTeamSpawn(0);
            if (spawn0) spawn0.position = new Vector3(StudyRiverValley.Center(-44f), 1.2f, -44f);
            Gate(-44f, 10f, false);
            Gate(-18f, 14f, false);
            Gate(10f, 14f, false);
            Gate(31f, 10f, false);
            Gate(46f, 9f, true);
            var current = Spawn(_boostPrefab, new Vector3(0f, 0.15f, -37f), Quaternion.identity, "Corrente de entrada");
            current?.GetComponent<BoostPad>()?.Configure(600f);
            river.Current(current);
            // Two whirlpools at mirrored positions with small 3.5 and 3 unit zones, handed to the
            // river builder as part of its layout.
            for (int i = 0; i < 2; i++)
            {
                var center = i == 0 ? new Vector3(-6f, 1f, -27f) : new Vector3(6f, 1f, 27f);
                var w = Spawn(_whirlpoolPrefab, center, Quaternion.identity, $"Remanso {i}");
                w?.GetComponent<Whirlpool>()?.Configure(280f, 320f);
                var zone = w == null ? null : w.GetComponent<ObstacleZoneSizer>();
                if (zone) zone.Size = new Vector2(i == 0 ? 3.5f : 3f, i == 0 ? 3.5f : 3f);
            }
            // Rotors sit at x = -5, 5, -5 and z -12, 0, 12. Each non-null one is also passed to
            // river.Mechanism.
            for (int i = 0; i < 3; i++)
            {
                var rotor = Spawn(_rotorPrefab, new Vector3(i % 2 == 0 ? -5 : 5, 1.2f, -12 + i * 12),
                    Quaternion.identity, $"Comporta giratoria {i}");
                rotor?.GetComponent<RotorArm>()?.Configure(i % 2 == 0 ? 32 : -38, i * 0.8f);
                if (rotor) river.Mechanism(rotor);
            }
            var exit = Spawn(_waterCurrentPrefab, new Vector3(0f, 1f, 38f), Quaternion.identity, "Corrente da saida");
            exit?.GetComponent<GustZone>()?.Configure(Vector3.forward, 220f);
            river.Current(exit);
            // Called last so the river builder sees every current and mechanism registered above.
            river.Gates(transform);
        }

        /// <summary>
        /// Builds a wall pair for each (zMin, zMax, half) segment at x = ±half. Study mode also
        /// lays down water for the same segments and hides the ground.
        /// </summary>
        private void BuildWalls((float zMin, float zMax, float half)[] segments)
        {
            if (StudyLocalMode.Enabled)
            {
                ShowGround(false);
                StudyCourseWater.Build(transform, segments);
            }
            for (int i = 0; i < segments.Length; i++)
            {
                // For (-14, -6, 4) the length is 8 and midZ is -10. With the default sizes, each
                // wall is centred at y 1.75 and scaled to (1, 3.5, 8).
                var (zMin, zMax, half) = segments[i];
                float length = zMax - zMin;
                float midZ = (zMin + zMax) * 0.5f;
                var scale = new Vector3(_wallThickness, _wallHeight, length);

                // Names are rounded to whole numbers, for example "Wall_L_-10". Two segments whose
                // midpoints round to the same value would share a name.
                GameObject left = StudyLocalMode.Enabled
                    ? StudyCourseWater.Wall(transform, new Vector3(-half, _wallHeight * 0.5f, midZ), Quaternion.identity, $"Wall_L_{midZ:0}")
                    : Spawn(_wallPrefab, new Vector3(-half, _wallHeight * 0.5f, midZ), Quaternion.identity, $"Wall_L_{midZ:0}");
                if (left != null) left.transform.localScale = scale;

                GameObject right = StudyLocalMode.Enabled
                    ? StudyCourseWater.Wall(transform, new Vector3(half, _wallHeight * 0.5f, midZ), Quaternion.identity, $"Wall_R_{midZ:0}")
                    : Spawn(_wallPrefab, new Vector3(half, _wallHeight * 0.5f, midZ), Quaternion.identity, $"Wall_R_{midZ:0}");
                if (right != null) right.transform.localScale = scale;
            }
        }

        // ── Düz test (2) ────────────────────────────────────────────────
        private void BuildFlat()
        {
            // Only a start row and two wide gates 88 units apart, with no walls or obstacles.
            BuildSpawns(-44f);
            Gate(-44f, 20f, false);
            Gate(40f, 20f, true);
        }

        // ── Geliştirici sahası (3) ──────────────────────────────────────
        private void BuildDevField()
        {
            // Start and finish lie near the field's edges at z -300 and 320, inside the ±340 area
            // where cubes may appear.
            BuildSpawns(-300f);
            Gate(-300f, 60f, false);
            Gate(320f, 60f, true);

            // Sabit tohum: her Build aynı sahne. Başlangıç ve bitiş bölgeleri
            // küplerden temiz tutulur.
            System.Random rnd = new System.Random(20260712);
            // The RNG is seeded with a constant, so every build places cubes in the same spots as
            // long as the call order below stays the same.
            Color[] palette =
            {
                new Color(0.95f, 0.35f, 0.35f),
                new Color(0.35f, 0.85f, 0.45f),
                new Color(0.35f, 0.6f, 0.95f),
                new Color(0.95f, 0.8f, 0.3f),
                new Color(0.75f, 0.4f, 0.9f),
                new Color(0.3f, 0.85f, 0.85f),
                new Color(0.95f, 0.55f, 0.25f),
                new Color(0.9f, 0.9f, 0.95f),
            };
            // Skipped and failed iterations still count toward _devCubeCount, so fewer cubes than
            // that value can appear.
            for (int i = 0; i < _devCubeCount; i++)
            {
                float x = (float)(rnd.NextDouble() * 2 - 1) * _devFieldHalf;
                float z = (float)(rnd.NextDouble() * 2 - 1) * _devFieldHalf;
                // Keeps a 60-unit-wide lane clear near the start and the finish, where |x| < 30
                // and z < -270 or z > 290. The draw happens before width, so skipping shifts the
                // random sequence consistently.
                if (Mathf.Abs(x) < 30f && (z < -270f || z > 290f)) continue;

                // Width falls between 3 and 17. Height is width × 0.6 to 1.6, so a 10-wide cube is
                // 6 to 16 tall and sits on the ground because it is centred at half height.
                float width = 3f + (float)rnd.NextDouble() * 14f;
                float height = width * (0.6f + (float)rnd.NextDouble());
                Color c = palette[rnd.Next(palette.Length)];
                GameObject wall = StudyLocalMode.Enabled
                    ? StudyCourseWater.Wall(transform, new Vector3(x, height * 0.5f, z),
                        Quaternion.Euler(0f, (float)rnd.NextDouble() * 360f, 0f), $"DevCube_{i}")
                    : Spawn(_wallPrefab, new Vector3(x, height * 0.5f, z),
                        Quaternion.Euler(0f, (float)rnd.NextDouble() * 360f, 0f), $"DevCube_{i}");
                // The rotation draw has already happened, so a missing prefab does not change
                // which random values later cubes receive.
                if (wall == null) continue;
                wall.transform.localScale = new Vector3(width, height, width);
                var r = wall.GetComponent<Renderer>();
                if (r != null) RendererColorUtility.SetColor(r, c);
            }
        }

        // ── Ölçekleme + görünürlük ──────────────────────────────────────
        private void ScaleGround(float scale)
        {
            // A null ground turns both the scale and the surface material into no-ops.
            if (_ground == null) return;
            // Only x and z scale. The plane stays flat, and its collider picks up the low-friction
            // material each time.
            _ground.localScale = new Vector3(scale, 1f, scale);
            ApplySurfaceMaterial(_ground.GetComponent<Collider>());
        }

        private void ApplySurfaceMaterial(Collider collider)
        {
            if (collider != null && _surfaceMaterial != null) collider.sharedMaterial = _surfaceMaterial;
        }

        /// <summary>
        /// Calls SetActive only when the state actually changes.
        /// </summary>
        private void ShowGround(bool visible)
        {
            if (_ground == null) return;
            if (_ground.gameObject.activeSelf != visible) _ground.gameObject.SetActive(visible);
        }

        // ── FBX model haritaları (kullanıcının modelleri) ────────────────
        private GameObject SpawnFbx(GameObject fbx, float scale, string name)
        {
            // A missing FBX logs an error and returns null. The collider and checkpoint builders
            // that follow all accept a null instance or ignore it.
            if (fbx == null)
            {
                Debug.LogError($"[LevelBuilder] '{name}' FBX'i atanmamış — harita kurulamadı.");
                return null;
            }

            // Placed at the world origin with uniform scale, which the FbxTracks points assume
            // when they are converted with the same scale.
            GameObject inst = Instantiate(fbx, Vector3.zero, Quaternion.identity, transform);
            inst.name = name;
            inst.transform.localScale = Vector3.one * scale;
            return inst;
        }

        /// <summary>
        /// FBX'in kendi mesh'inden yol collider'ı üretir: maxSurfaceY altındaki
        /// üçgenler flatY seviyesine düzleştirilir, kalan üçgenler bariyer olur.
        /// Üretilen mesh'ler önbellekte tutulur.
        /// </summary>
        private void BuildRoadCollider(GameObject fbxInstance, float maxSurfaceY, float flatY, bool barrierKills)
        {
            // Exits early, without any barrier, when there is no instance, no MeshFilter or no
            // shared mesh. Only the first MeshFilter found is used.
            if (fbxInstance == null) return;
            MeshFilter road = fbxInstance.GetComponentInChildren<MeshFilter>();
            if (road == null || road.sharedMesh == null) return;
            Mesh src = road.sharedMesh;
            // Unreadable meshes cannot supply vertices or triangles, so the model's own colliders
            // are left in place.
            if (!src.isReadable)
            {
                // Read/Write kapalıysa üçgenler okunamaz — uyar ki fark edilsin.
                Debug.LogWarning($"[LevelBuilder] '{fbxInstance.name}' mesh'i okunabilir değil — bariyerler collider'da kalacak. Import ayarı: Read/Write Enabled.");
                return;
            }

            // These arrays stay null unless a cache miss needs them. They are passed by ref so the
            // barrier step can reuse arrays the road step has already read.
            Vector3[] verts = null;
            int[] tris = null;

            // Worked case with maxSurfaceY 0.5: a triangle with heights 0.1, 0.2 and 0.6 is left
            // out of the road. It also misses the 0.62 barrier threshold, so it ends up in neither
            // collider.
            var roadColKey = new CollisionMeshKey(StudyObjectIdentity.StudyInstanceId(src),
                RoadMeshKind, maxSurfaceY, flatY);
            // A hit skips the triangle scan, so the log below appears only on the first build for
            // each mesh and threshold pair.
            if (!_collisionMeshCache.TryGetValue(roadColKey, out Mesh colMesh) || colMesh == null)
            {
                EnsureSourceArrays(src, ref verts, ref tris);

                // YOL üçgenleri: üç köşesi de maxSurfaceY altında
                var keep = _collisionTriBuffer;
                keep.Clear();
                // A triangle belongs to the road only if all three corners are at or below
                // maxSurfaceY.
                for (int t = 0; t < tris.Length; t += 3)
                {
                    int i0 = tris[t], i1 = tris[t + 1], i2 = tris[t + 2];
                    if (verts[i0].y > maxSurfaceY || verts[i1].y > maxSurfaceY || verts[i2].y > maxSurfaceY)
                        continue; // Bariyer üçgeni → yol collider'ına girmiyor
                    keep.Add(i0);
                    keep.Add(i1);
                    keep.Add(i2);
                }

                // With no road triangles nothing is attached, and the barrier step is skipped as
                // well.
                if (keep.Count == 0)
                {
                    Debug.LogError($"[LevelBuilder] '{fbxInstance.name}': maxSurfaceY={maxSurfaceY} ile " +
                                   "hiç yol üçgeni kalmadı — eşik yanlış.");
                    return;
                }

                // Yol yüzeyini flatY'e EZ → çizgi kabartmaları fizikten çıkar.
                var flat = new Vector3[verts.Length];
                // Every vertex is copied, not only the road ones, so the kept indices still point
                // at the right entries.
                for (int i = 0; i < verts.Length; i++)
                    flat[i] = new Vector3(verts[i].x, flatY, verts[i].z);

                colMesh = TrackCollisionMeshFactory.CreateRoad(fbxInstance.name, src, flat, keep);
                _collisionMeshCache[roadColKey] = colMesh;

                Debug.Log($"[LevelBuilder] '{fbxInstance.name}' yol collider'ı: " +
                          $"{tris.Length / 3} → {keep.Count / 3} üçgen, y={flatY} seviyesine DÜZLEŞTİRİLDİ " +
                          "(çizgi kabartmaları fizikten çıktı).");
            }

            // The road collider goes on the MeshFilter's own object, reusing an existing
            // MeshCollider there if one is found.
            var meshCol = road.GetComponent<MeshCollider>();
            if (meshCol == null) meshCol = road.gameObject.AddComponent<MeshCollider>();
            // Assigned only when it differs, so a cached mesh that is already in place is not set
            // again.
            if (meshCol.sharedMesh != colMesh) meshCol.sharedMesh = colMesh;
            ApplySurfaceMaterial(meshCol);

            // Diğer MeshCollider'lar kaldırılır — aksi halde çifte duvar/zemin oluşurdu.
            foreach (var other in fbxInstance.GetComponentsInChildren<MeshCollider>())
                if (other != meshCol) Object.Destroy(other);

            // Runs only after the road collider has been set up. Barrier faces were left out of
            // the road mesh, so they need a collider of their own.
            BuildBarrierCollider(fbxInstance, src, ref verts, ref tris, maxSurfaceY, flatY, barrierKills);
        }

        /// <summary>
        /// Turns every triangle with a corner at or above maxSurfaceY + BarrierClearance into an
        /// upright wall. Its high corners are set to flatY + 3 and its low corners to flatY.
        /// </summary>
        private void BuildBarrierCollider(GameObject fbxInstance, Mesh src, ref Vector3[] verts, ref int[] tris,
            float maxSurfaceY, float flatY, bool killOnTouch)
        {
            var barrierKey = new CollisionMeshKey(StudyObjectIdentity.StudyInstanceId(src),
                BarrierMeshKind, maxSurfaceY, flatY);
            // Looked up separately from the road mesh, so a road cache hit can still need the
            // source arrays here, which EnsureSourceArrays then supplies.
            if (!_collisionMeshCache.TryGetValue(barrierKey, out Mesh barrierMesh) || barrierMesh == null)
            {
                EnsureSourceArrays(src, ref verts, ref tris);
                // Bariyer üçgenleri: y ≥ maxSurfaceY + tolerans
                float barrierThreshold = maxSurfaceY + BarrierClearance;
                // Reuses the road's index buffer, which was already handed to CreateRoad by this
                // point.
                var barrierKeepIdx = _collisionTriBuffer;
                barrierKeepIdx.Clear();
                var usedVertices = _collisionVertSet;
                usedVertices.Clear();
                for (int t = 0; t < tris.Length; t += 3)
                {
                    int i0 = tris[t], i1 = tris[t + 1], i2 = tris[t + 2];
                    // Only triangles lying entirely below the threshold are skipped. One high
                    // corner is enough to make the triangle a barrier.
                    if (verts[i0].y < barrierThreshold && verts[i1].y < barrierThreshold && verts[i2].y < barrierThreshold)
                        continue;
                    barrierKeepIdx.Add(i0);
                    barrierKeepIdx.Add(i1);
                    barrierKeepIdx.Add(i2);
                    usedVertices.Add(i0);
                    usedVertices.Add(i1);
                    usedVertices.Add(i2);
                }

                // Finding no barrier triangles is logged as a warning, and no Barriers object is
                // created.
                if (barrierKeepIdx.Count == 0)
                {
                    Debug.LogWarning($"[LevelBuilder] '{fbxInstance.name}': bariyer üçgeni bulunamadı " +
                                     $"(eşik {barrierThreshold}). Duvar kurulmadı.");
                    return;
                }

                // For example, the race scene passes flatY 0.12, which gives barrierY 3.12.
                float barrierY = flatY + BarrierWallHeight;
                Vector3[] barrierVerts = new Vector3[verts.Length];
                // Vertices not used by any barrier triangle keep their original position. Vertices
                // that are used are flattened to one of two heights.
                for (int i = 0; i < verts.Length; i++)
                {
                    Vector3 v = verts[i];
                    if (!usedVertices.Contains(i)) { barrierVerts[i] = v; continue; }
                    // Example with threshold 0.62: a used vertex at y 0.9 moves to barrierY, and
                    // one at y 0.3 moves to flatY.
                    barrierVerts[i] = new Vector3(v.x, v.y >= barrierThreshold ? barrierY : flatY, v.z);
                }

                barrierMesh = TrackCollisionMeshFactory.CreateBarrier(fbxInstance.name, barrierVerts, barrierKeepIdx);
                _collisionMeshCache[barrierKey] = barrierMesh;

                Debug.Log($"[LevelBuilder] '{fbxInstance.name}' bariyer duvarı: {barrierKeepIdx.Count / 3} üçgen, " +
                          $"y={flatY:0.00} → {barrierY:0.00} yükseltildi " +
                          (killOnTouch ? "(katı duvar + çarpınca BAŞLANGICA dön)." : "(sadece katı duvar, ceza yok)."));
            }

            // A new Barriers child is made on every call, even on a cache hit. It goes under the
            // FBX instance so Clear removes it along with the model.
            var barriers = new GameObject("Barriers");
            barriers.transform.SetParent(fbxInstance.transform, false);
            var barrierCol = barriers.AddComponent<MeshCollider>();
            // Set as non-convex because the wall strip is an open, concave surface.
            barrierCol.sharedMesh = barrierMesh;
            barrierCol.convex = false;
            ApplySurfaceMaterial(barrierCol);

            // BarrierKill is added only when the caller asks for it. The race scene passes false
            // and Level1 and parkur pass true.
            if (killOnTouch) barriers.AddComponent<BarrierKill>();
        }

        /// <summary>Mesh dizilerini yalnızca henüz okunmamışlarsa okur.</summary>
        private static void EnsureSourceArrays(Mesh src, ref Vector3[] verts, ref int[] tris)
        {
            // Each array is read from the mesh at most once per build, and only if it has not been
            // read already.
            if (verts == null) verts = src.vertices;
            if (tris == null) tris = src.triangles;
        }

        // ── Fartball sahası (Arena.fbx) ─────────────────────────────────
        private void BuildArena()
        {
            // Study mode lays one 92-unit-long water segment with half width 78 under the arena
            // before the model is placed.
            if (StudyLocalMode.Enabled)
                StudyCourseWater.Build(transform, new[] { (-46f, 46f, 78f) });
            // 1) GÖRÜNÜM — Arena.fbx, mesh collider'ları atılıyor.
            GameObject arenaFbx = SpawnFbx(_arenaFbx, FbxTracks.ArenaScale, "Arena");
            // All of the model's mesh colliders are dropped, leaving it for visuals only.
            // Collision comes from the boxes in BuildArenaPhysics.
            if (arenaFbx != null)
                foreach (var col in arenaFbx.GetComponentsInChildren<MeshCollider>())
                    Object.Destroy(col);

            // 2) FİZİK: zemin + kutu sınırlar.
            BuildArenaPhysics();

            // 3) Gol tetikleyicileri ve takım spawn'ları.
            for (int i = 0; i < 2; i++)
            {
                // Each goal is a trigger box at FbxTracks' centre for that team, and GoalZone
                // receives the team number 0 or 1.
                var g = new GameObject($"Goal_Team{i}");
                g.transform.SetParent(transform, false);
                g.transform.position = FbxTracks.ArenaGoalCenter(i);
                var col = g.AddComponent<BoxCollider>();
                col.isTrigger = true;
                col.size = FbxTracks.ArenaGoalSize;
                g.AddComponent<Football.GoalZone>().Configure(i);
            }

            // Four spawns are registered under team ids 0 to 3, from FbxTracks.ArenaBoatSpawn with
            // a count of 4.
            for (int i = 0; i < 4; i++)
            {
                var sp = new GameObject($"BoatSpawn_{i}");
                sp.transform.SetParent(transform, false);
                sp.transform.SetPositionAndRotation(FbxTracks.ArenaBoatSpawn(i, 4), Quaternion.identity);
                _track.RegisterTeamSpawn(i, sp.transform);
            }
        }

        /// <summary>
        /// Arena'nın fizik-only zemini ve dört sınır duvarı.
        /// </summary>
        private void BuildArenaPhysics()
        {
            float innerX = FbxTracks.ArenaFloorHalfX * FbxTracks.ArenaScale;   // FBX X ±19.5 → 4× ölçek
            float innerZ = FbxTracks.ArenaFloorHalfZ * FbxTracks.ArenaScale;   // FBX Z ±11.5 → 4× ölçek
            // The walls are a quarter of the scaled model wall height, while thickness uses the
            // full scale.
            float height = FbxTracks.ArenaWallHeight * FbxTracks.ArenaScale * 0.25f;
            float thickness = FbxTracks.ArenaWallThick * FbxTracks.ArenaScale;

            var root = new GameObject("ArenaPhysics");
            root.transform.SetParent(transform, false);

            // The floor box is 4 tall and centred at y -2, so its top face is at y 0 and its size
            // matches the scaled inner area.
            var floor = new GameObject("Floor");
            floor.transform.SetParent(root.transform, false);
            floor.transform.localPosition = new Vector3(0f, -2f, 0f);
            var floorCol = floor.AddComponent<BoxCollider>();
            floorCol.size = new Vector3(innerX * 2f, 4f, innerZ * 2f);
            ApplySurfaceMaterial(floorCol);

            // Side walls are moved out by half their thickness, so their inner faces sit exactly
            // at ±innerX.
            AddWall(root.transform, new Vector3(-innerX - thickness * 0.5f, height * 0.5f, 0f),
                new Vector3(thickness, height, innerZ * 2f), "Wall_L");
            AddWall(root.transform, new Vector3(innerX + thickness * 0.5f, height * 0.5f, 0f),
                new Vector3(thickness, height, innerZ * 2f), "Wall_R");
            // End walls are widened by two thicknesses so they cover the corners outside the side
            // walls.
            AddWall(root.transform, new Vector3(0f, height * 0.5f, -innerZ - thickness * 0.5f),
                new Vector3(innerX * 2f + thickness * 2f, height, thickness), "Wall_B");
            AddWall(root.transform, new Vector3(0f, height * 0.5f, innerZ + thickness * 0.5f),
                new Vector3(innerX * 2f + thickness * 2f, height, thickness), "Wall_T");
        }

        /// <summary>
        /// Only a BoxCollider is created here, with no renderer.
        /// </summary>
        private void AddWall(Transform parent, Vector3 localPos, Vector3 size, string name)
        {
            var w = new GameObject(name);
            w.transform.SetParent(parent, false);
            w.transform.localPosition = localPos;
            var col = w.AddComponent<BoxCollider>();
            col.size = size;
            ApplySurfaceMaterial(col);
        }

        // Race_Scene: kapalı devre yarış pisti.
        private void BuildRaceScene()
        {
            // Uses BarrierClearance as the flat road height, and its barriers only block without
            // killing.
            GameObject race = SpawnFbx(_raceSceneFbx, FbxTracks.RaceSceneScale, "Race_Scene");
            BuildRoadCollider(race, FbxTracks.RaceSceneRoadMaxY, BarrierClearance, false);
            // Looping course with 9-unit half-width gates. Every point, the last one included,
            // becomes an ordinary checkpoint.
            BuildFbxCheckpoints(FbxTracks.RaceSceneCheckpoints, FbxTracks.RaceSceneScale, true, 9f);
            BuildFbxSpawns(FbxTracks.RaceSceneCheckpoints, FbxTracks.RaceSceneScale, true);
            BuildFbxItemBoxes(FbxTracks.RaceSceneItemBoxes, FbxTracks.RaceSceneScale);
        }

        // Map.fbx — PARKUR labirenti (harita 0). FBX yoksa eski prosedürel ağa düşülür.
        private void BuildParkurFbx()
        {
            // Without the model, map 0 becomes the procedural narrow straits. The ground has to be
            // shown again because Build hid it for map 0.
            if (_parkurFbx == null)
            {
                ShowGround(true);
                BuildNarrowStraits();
                return;
            }
            GameObject map = SpawnFbx(_parkurFbx, FbxTracks.ParkurScale, "Parkur");
            // Barriers on this map send a boat back on contact, because killOnTouch is true.
            BuildRoadCollider(map, FbxTracks.ParkurRoadMaxY, FbxTracks.ParkurRoadY, true);
            BuildFbxCheckpoints(FbxTracks.ParkurCheckpoints, FbxTracks.ParkurScale, false, 8f);
            BuildFbxSpawns(FbxTracks.ParkurCheckpoints, FbxTracks.ParkurScale, false);
            BuildParkurObstacles();
        }

        /// <summary>
        /// Parkur engelleri: statik katı modeller checkpoint hattı boyunca
        /// döngüsel yerleşir. Boş prefab atlanır.
        /// </summary>
        private void BuildParkurObstacles()
        {
            // Returns early only for a null or empty array. An all-null op array still loops
            // below, but each slot is skipped.
            GameObject[] prefabs = ResolveParkurObstaclePrefabs();
            if (prefabs == null || prefabs.Length == 0) return;
            var pts = FbxTracks.ParkurCheckpoints;
            const float scale = FbxTracks.ParkurScale; // Map.fbx _parkurFbx ile aynı
            // Counts visits, not placements, so a null slot leaves a gap while the prefab order
            // stays the same.
            int cycle = 0;
            // Uses every second point, skipping the first two and last two. With 10 points the
            // obstacles go at points 2, 4 and 6.
            for (int i = 2; i <= pts.Length - 3; i += 2)
            {
                GameObject prefab = prefabs[cycle % prefabs.Length];
                cycle++;
                // A null slot is skipped without any log, unlike Spawn's error for a missing
                // prefab.
                if (prefab == null) continue;
                var pos = FbxTracks.World(pts[i], scale, 0.5f);
                var rot = FbxTracks.Heading(pts, i, false);
                GameObject go = Spawn(prefab, pos, rot, $"Obstacle_{i}");
                if (go == null) continue;
                // The scale must be set before grounding, because GroundObstacle measures the
                // renderer bounds at the final size.
                go.transform.localScale = Vector3.one * scale;
                // Taban, renderer sınırlarının altından yol yüzeyine oturtulur.
                GroundObstacle(go, FbxTracks.ParkurRoadY * scale);

                // Kendi BarrierKill'i olmayan engellere çarpınca öldüren collider eklenir.
                if (go.GetComponentInChildren<BarrierKill>(true) == null)
                    AddObstacleKillColliders(go);
            }
        }

        /// <summary>
        /// Yeni parkur engelleri atanmışsa hepsi kullanılır, değilse eski dört
        /// tasarımcı modeli olduğu gibi kalır.
        /// </summary>
        private GameObject[] ResolveParkurObstaclePrefabs()
        {
            // A single non-null element is enough for the imported array to be returned whole.
            if (_importedParkurObstacles != null)
                for (int i = 0; i < _importedParkurObstacles.Length; i++)
                    if (_importedParkurObstacles[i] != null) return _importedParkurObstacles;

            return new[] { _op1, _op2, _op3, _op4 };
        }

        /// <summary>Görünür FBX alt parçalarına görünür şekliyle aynı mesh collider ekler.</summary>
        private static void AddObstacleKillColliders(GameObject go)
        {
            // Only meshes whose MeshRenderer exists and is enabled get colliders, so hidden helper
            // meshes add no collision.
            foreach (var filter in go.GetComponentsInChildren<MeshFilter>())
            {
                var renderer = filter.GetComponent<MeshRenderer>();
                if (filter.sharedMesh == null || renderer == null || !renderer.enabled) continue;
                // An existing MeshCollider on the part is reused and overwritten instead of a
                // second one being added.
                var col = filter.GetComponent<MeshCollider>();
                if (col == null) col = filter.gameObject.AddComponent<MeshCollider>();
                // Non-convex and not a trigger, so the collider matches the visible shape exactly
                // and blocks solidly.
                col.sharedMesh = filter.sharedMesh;
                col.convex = false;
                col.isTrigger = false;
                // Every visible part gets the same BarrierKill settings, whether the component was
                // found on the part or added here.
                var kill = filter.GetComponent<BarrierKill>();
                if (kill == null) kill = filter.gameObject.AddComponent<BarrierKill>();
                kill.Configure(false, 2f, TalbeRen.Boats.DeathCause.None);
            }
        }

        /// <summary>
        /// Engeli, tüm renderer sınırlarının tabanı yol yüzeyinin biraz altına
        /// gelecek şekilde dikeyde kaydırır.
        /// </summary>
        private static void GroundObstacle(GameObject go, float roadWorldY)
        {
            // An object with no renderers is left where it is.
            var renderers = go.GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0) return;
            // Renderer bounds are in world space, so the merged box gives the obstacle's lowest
            // visible point in the world.
            var bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++) bounds.Encapsulate(renderers[i].bounds);
            const float embed = 0.1f; // yüzeye minik gömülme (titreşimsiz teması)
            // Example: with roadWorldY 2 and bounds.min.y 3.4, delta is 1.9 - 3.4 = -1.5, so the
            // base ends up 0.1 below the road.
            float delta = (roadWorldY - embed) - bounds.min.y;
            go.transform.position += Vector3.up * delta;
        }

        // Level1.fbx — tek geçişlik yarış yolu.
        private void BuildLevel1()
        {
            GameObject lvl = SpawnFbx(_level1Fbx, FbxTracks.Level1Scale, "Level1");
            // Barriers on this one-way track send a boat back on contact, because killOnTouch is
            // true.
            BuildRoadCollider(lvl, FbxTracks.Level1RoadMaxY, FbxTracks.Level1RoadY, true);
            // Only two gates are built here instead of one per point. The rest of the point list
            // is used only for the spawn heading and position.
            BuildLevel1Gates();
            BuildFbxSpawns(FbxTracks.Level1Checkpoints, FbxTracks.Level1Scale, false);
            BuildFbxItemBoxes(FbxTracks.Level1ItemBoxes, FbxTracks.Level1Scale);
        }

        /// <summary>
        /// Level1: yalnız başlangıç checkpoint'i (ilk nokta) ve bitiş (son nokta) kurulur.
        /// </summary>
        private void BuildLevel1Gates()
        {
            // Needs at least one point. With one point, start and finish land on the same spot.
            var pts = FbxTracks.Level1Checkpoints;
            const float scale = FbxTracks.Level1Scale;

            // The heading is taken without looping, so the first point faces along the track
            // toward the next point.
            var startPos = FbxTracks.World(pts[0], scale, 1f);
            var startRot = FbxTracks.Heading(pts, 0, false);
            GameObject cp = Spawn(_checkpointPrefab, startPos, startRot, "StartCheckpoint");
            if (cp != null)
            {
                var col0 = cp.GetComponent<BoxCollider>();
                if (col0 != null) col0.size = new Vector3(18f, 8f, 1.2f);
                cp.GetComponent<RaceZone>()?.Configure(RaceZone.ZoneKind.Checkpoint, 0);
                // The start gate is registered as checkpoint 0, and the finish is configured as
                // zone index 1.
                _track.RegisterCheckpoint(0, cp.transform);
            }

            int finishIdx = pts.Length - 1;
            var finPos = FbxTracks.World(pts[finishIdx], scale, 1f);
            var finRot = FbxTracks.Heading(pts, finishIdx, false);
            var fin = Spawn(_finishPrefab, finPos, finRot, "FINISH");
            if (fin != null)
            {
                var finCol = fin.GetComponent<BoxCollider>();
                if (finCol != null) finCol.size = new Vector3(18f, 8f, 1.2f);
                fin.GetComponent<RaceZone>()?.Configure(RaceZone.ZoneKind.Finish, 1);
                // The finish is registered through RegisterFinish, unlike the non-looping finish
                // in BuildFbxCheckpoints, which uses RegisterCheckpoint.
                _track.RegisterFinish(fin.transform);
            }

            // Set so any later Gate call on this map would receive index 1.
            _cpIndex = 1;
        }

        /// <summary>
        /// Makes one gate per point and registers each one through RegisterCheckpoint under its
        /// point index. On a non-looping course the last point uses the finish prefab and zone
        /// kind.
        /// </summary>
        private void BuildFbxCheckpoints(Vector2[] pts, float scale, bool looping, float gateHalfWidth)
        {
            for (int i = 0; i < pts.Length; i++)
            {
                bool isFinish = !looping && i == pts.Length - 1;
                var pos = FbxTracks.World(pts[i], scale, 1f);
                var rot = FbxTracks.Heading(pts, i, looping);
                var prefab = isFinish ? _finishPrefab : _checkpointPrefab;
                // Point 0 is named "StartFinish" on any course, but on a one-way course with two
                // or more points the last point is named "FINISH".
                var name = isFinish ? "FINISH" : i == 0 ? "StartFinish" : $"Checkpoint_{i}";
                var go = Spawn(prefab, pos, rot, name);
                if (go == null) continue;
                var col = go.GetComponent<BoxCollider>();
                if (col != null) col.size = new Vector3(gateHalfWidth * 2f, 8f, 1.2f);
                go.GetComponent<RaceZone>()?.Configure(
                    isFinish ? RaceZone.ZoneKind.Finish : RaceZone.ZoneKind.Checkpoint, i);
                _track.RegisterCheckpoint(i, go.transform);
            }
            // Leaves _cpIndex equal to the gate count, so any Gate call after this continues the
            // numbering.
            _cpIndex = pts.Length;
        }

        /// <summary>
        /// Lines four spawns up behind the first point, facing along the track at height 1.5.
        /// </summary>
        private void BuildFbxSpawns(Vector2[] pts, float scale, bool looping)
        {
            var basePos = FbxTracks.World(pts[0], scale, 1.5f);
            var rot = FbxTracks.Heading(pts, 0, looping);

            // 4 bot: ilk noktanın gerisinde, yan yana ve hafif kademeli.
            var back = rot * Vector3.back;
            var right = rot * Vector3.right;
            // With center 1.5, lateral offsets are (i - 1.5) × 5, giving -7.5, -2.5, 2.5 and 7.5.
            // The rearward offsets are 4, 5.5, 7 and 8.5, forming a slight stagger.
            float center = 1.5f;
            for (int i = 0; i < 4; i++)
            {
                // rot * Vector3.back points against the track's heading, so positive back offsets
                // place boats before the first gate.
                var pos = basePos
                    + right * ((i - center) * 5f)
                    + back * (4f + i * 1.5f);
                var sp = new GameObject($"BoatSpawn_{i}");
                sp.transform.SetParent(transform, false);
                sp.transform.SetPositionAndRotation(pos, rot);
                _track.RegisterTeamSpawn(i, sp.transform);
            }
        }

        private void BuildFbxItemBoxes(Vector2[] pts, float scale)
        {
            // Returns before any boxes are placed or capacity is checked when the prefab is unset.
            if (_itemBoxPrefab == null) return;
            for (int i = 0; i < pts.Length; i++)
            {
                var pos = FbxTracks.World(pts[i], scale, 2f);
                var go = Spawn(_itemBoxPrefab, pos, Quaternion.identity, $"ItemBox_{i}");
                // Box indices follow the point order from 0. Boxes beyond RaceState.MaxItemBoxes
                // are still placed, but a warning is logged.
                go?.GetComponent<ItemBox>()?.Configure(i);
            }
            if (pts.Length > RaceState.MaxItemBoxes)
                Debug.LogWarning($"[LevelBuilder] {pts.Length} item kutusu var ama RaceState.MaxItemBoxes=" +
                    $"{RaceState.MaxItemBoxes} → fazlası ağda senkron OLMAZ (kapasiteyi artır).");
        }

        private void BuildSpawns(float z)
        {
            // 4 takım, başlangıç çizgisinde yan yana.
            for (int i = 0; i < 4; i++)
            {
                // Set at world height 1.2 with identity rotation, which faces +z, the direction
                // the procedural courses run.
                var sp = new GameObject($"TeamSpawn_{i}");
                sp.transform.SetParent(transform, false);
                sp.transform.SetPositionAndRotation(
                    new Vector3((i - 1.5f) * _spawnSpacing, 1.2f, z), Quaternion.identity);
                _track.RegisterTeamSpawn(i, sp.transform);
            }
        }

        /// <summary>
        /// Post-increments _cpIndex even for the finish, so the finish receives the index after the
        /// last checkpoint. A missing prefab still uses up an index.
        /// </summary>
        private void Gate(float z, float halfWidth, bool isFinish)
        {
            int idx = _cpIndex++;
            var prefab = isFinish ? _finishPrefab : _checkpointPrefab;
            var go = Spawn(prefab, new Vector3(0f, 1f, z), Quaternion.identity,
                isFinish ? "FINISH" : $"Checkpoint_{idx}");
            if (go == null) return;

            var col = go.GetComponent<BoxCollider>();
            // The trigger covers the whole corridor width and is 6 tall and 1.2 deep. For example,
            // halfWidth 9 gives an 18-wide collider.
            if (col != null) col.size = new Vector3(halfWidth * 2f, 6f, 1.2f);

            // Direk şeritlerini koridor genişliğine uzat.
            int t = 0;
            // Only direct children named "Post" are moved. The first goes to the left and every
            // later one to the right.
            foreach (Transform child in go.transform)
            {
                if (child.name != "Post") continue;
                // The posts stand 0.6 inside the walls. For example, halfWidth 9 puts them at x =
                // ±8.4.
                float x = (t++ == 0 ? -1f : 1f) * (halfWidth - 0.6f);
                child.localPosition = new Vector3(x, 0.8f, 0f);
            }

            go.GetComponent<RaceZone>()?.Configure(
                isFinish ? RaceZone.ZoneKind.Finish : RaceZone.ZoneKind.Checkpoint,
                idx);
            // A finish is registered only as the finish, so RaceTrack's checkpoint list keeps just
            // the ordinary gates.
            if (isFinish) _track.RegisterFinish(go.transform);
            else _track.RegisterCheckpoint(idx, go.transform);
        }

        /// <summary>Düşme katman — tüm haritalar altındadır.</summary>
        private void BuildVoidKill()
        {
            // Placed under this transform so Clear removes it on rebuild, which is why Build adds
            // a new one each time.
            var void_ = new GameObject("VoidKill");
            void_.transform.SetParent(transform, false);
            // Centred at y -1025 with height 2000, so the trigger spans y -2025 to -25. Anything
            // falling 25 units below the origin enters it.
            void_.transform.position = new Vector3(0f, -1025f, 0f);
            var col = void_.AddComponent<BoxCollider>();
            col.isTrigger = true;
            // 100000 units across in x and z, large enough to lie under every map built here,
            // including the ±340 dev field.
            col.size = new Vector3(100000f, 2000f, 100000f);
            void_.AddComponent<RaceZone>().Configure(RaceZone.ZoneKind.Kill, 0);
        }

        private GameObject Spawn(GameObject prefab, Vector3 pos, Quaternion rot, string name)
        {
            // A null prefab logs an error and returns null. Callers use ?. or a null check to skip
            // the object's configuration.
            if (prefab == null)
            {
                Debug.LogError($"[LevelBuilder] '{name}' prefab'ı atanmamış — kurulmadı.");
                return null;
            }
            // The position and rotation passed in are world values, and parenting here lets Clear
            // remove the object later.
            var go = Instantiate(prefab, pos, rot, transform);
            go.name = name;
            // Every object created through Spawn goes through this step, whatever kind of prefab
            // it is.
            StudyWhirlpoolVisual.Prepare(go);
            return go;
        }
    }

}
