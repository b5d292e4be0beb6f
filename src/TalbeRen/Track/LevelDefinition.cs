/*
 * Holds one map's settings and, through Apply, sets up the level's colliders and registers its
 * checkpoints, finish and team spawns with a RaceTrack. Colliders are built in one of two ways.
 * Road and wall meshes can be told apart by name tokens, or empty mesh colliders are re-linked and
 * a road and barrier may be regenerated from the largest mesh. Checkpoint children are then
 * registered by id and spawn children by index. Regenerated meshes are cached in a static
 * dictionary, keyed by source mesh and the two Y thresholds, and shared by every instance.
 */
using System;
using System.Collections.Generic;
using TalbeRen.Boats;
using TalbeRen.Water;
using UnityEngine;

namespace TalbeRen.Track
{
    /// <summary>
    /// Sahneye koyulan BÄ°R haritanÄ±n tÃ¼m yapÄ±landÄ±rmasÄ±.
    /// Checkpoint/Spawn gate'leri bu componentin ALTINDAKÄ° Ã§ocuklardan
    /// otomatik okunur â€” kod deÄŸiÅŸtirmeden harita eklenir/silinir. Yeni haritada bu objeye
    /// ekle, Checkpoints/Spawns objelerini doldur.
    /// </summary>
    [DisallowMultipleComponent]
    public class LevelDefinition : MonoBehaviour
    {
        [Header("Kimlik / DavranÄ±ÅŸ")]
        [SerializeField] private string _mapName = "LEVEL";
        [Tooltip("KapalÄ± devre mi? (tur sayacÄ± yalnÄ±z looping haritada Ã§alÄ±ÅŸÄ±r)")]
        [SerializeField] private bool _looping;

        [Header("Konteynerler (boÅŸsa 'Checkpoints'/'Spawns' adlÄ± Ã§ocuk aranÄ±r)")]
        [Tooltip("DoÄŸrudan Ã§ocuklarÄ± SIRAYLA checkpoint (id=0..n). Her biri CheckpointGate (RaceZone) olmalÄ±.")]
        [SerializeField] private Transform _checkpointsRoot;
        [Tooltip("DoÄŸrudan Ã§ocuklarÄ± takÄ±m spawn'Ä± (id=0..n). BoÅŸsa ilk checkpoint kullanÄ±lÄ±r.")]
        [SerializeField] private Transform _spawnsRoot;

        [Tooltip("AÃ§Ä±k: sahnedeki dÃ¼z zemin gizlenir (yoldan Ã§Ä±kan bot boÅŸluÄŸa dÃ¼ÅŸer â†’ VoidKill).")]
        [SerializeField] private bool _hidesGround = true;

        [Tooltip("AÃ§Ä±k: bu haritada botlar HACÄ°M-TABANLI buoyancy (ArÅŸimet, batma/yÃ¼zme) ile " +
                 "hareket eder. KAPALI: su kanalÄ± olsa bile ESKÄ° mekanik (raycast yay + eÄŸime yatma) " +
                 "kullanÄ±lÄ±r â†’ 'bouncy'siz kuru sÃ¼rÃ¼ÅŸ. Su OLMAYAN haritalarda deÄŸeri Ã¶nemsiz " +
                 "(zaten buoyancy tetiklenmez).")]
        [SerializeField] private bool _useBuoyancy = true;

        public string MapName
        {
            get
            {
                // Only these two exact serialized names are swapped for localized strings. Any
                // other value is returned as typed, so renaming either map in the Inspector drops
                // its localization.
                switch (_mapName)
                {
                    case "STAGE 1 (SU)": return ObveRa.Localization.Loc.Get("map.stage1");
                    case "PLATFORM": return ObveRa.Localization.Loc.Get("map.platform");
                    default: return _mapName;
                }
            }
        }
        public bool Looping => _looping;
        public bool HidesGround => _hidesGround;
        /// <summary>Bu haritada hacim-tabanlÄ± buoyancy (batma/yÃ¼zme) aktif mi. True/false â€” bk. alan.</summary>
        public bool UseBuoyancy => _useBuoyancy;

        [Tooltip("AÃ§Ä±k: duvara Ã§arpan bot baÅŸlangÄ±ca dÃ¶ner (BarrierKill).")]
        [SerializeField] private bool _barrierKills = true;
        [Tooltip("Duvara deÄŸen bot baÅŸlangÄ±ca mÄ± dÃ¶ner (aksi: son checkpoint).")]
        [SerializeField] private bool _wallKillAtStart = true;

        [Header("Kenar duvarÄ± KILL KÃœPLERÄ° (mesh dikey yÃ¼zlerinden â€” Y-baÄŸÄ±msÄ±z)")]
        [Tooltip("AÃ§Ä±k: duvarlara kill-kÃ¼p trigger'larÄ± yerleÅŸtirilir (deÄŸince patlar). YakÄ±n-culling'li.")]
        [SerializeField] private bool _wallKillCubes;

        [Header("AYRI MESH/MATERYAL COLLIDER MODU (Blender: yol ve duvar AYRI obje/materyal)")]
        [Tooltip("Blender'da yol ve duvar AYRI mesh/materyal ise aÃ§ â†’ isim/materyalden ayÄ±r, collider " +
                 "kur. AÃ‡IKSA yukarÄ±daki Y-eÅŸiÄŸi (_regenBarrier) yolu ATLANIR â€” bu YENÄ° yol onun YERÄ°NE geÃ§er.")]
        [SerializeField] private bool _separateMeshColliders;

        [Tooltip("Yol sayÄ±lacak isim/materyal anahtar kelimeleri (virgÃ¼lle ayrÄ±lmÄ±ÅŸ, bÃ¼yÃ¼k/kÃ¼Ã§Ã¼k harf duyarsÄ±z).")]
        [SerializeField] private string _roadNameTokens = "road,yol";
        [Tooltip("Duvar sayÄ±lacak isim/materyal anahtar kelimeleri (virgÃ¼lle ayrÄ±lmÄ±ÅŸ, bÃ¼yÃ¼k/kÃ¼Ã§Ã¼k harf duyarsÄ±z).")]
        [SerializeField] private string _wallNameTokens = "wall,duvar,barrier";
        [Tooltip("AÃ§Ä±k: duvara Ã§arpan bot Ã¶ldÃ¼rÃ¼lÃ¼p respawn edilir (BarrierKill.Configure ile aktarÄ±lÄ±r).")]
        [SerializeField] private bool _wallKills = true;

        [Header("Kenar bariyeri (bake'te collider mesh'i kayboldu â†’ load'da yeniden Ã¼retilir)")]
        [Tooltip("AÃ§Ä±k: yol mesh'inden duvar collider'Ä± yeniden Ã¼retilir (Ã§arpÄ±nca Ã¶ldÃ¼rÃ¼r).")]
        [SerializeField] private bool _regenBarrier;
        /// <summary>
        /// Compared against raw mesh-local vertex Y in BuildRegenMeshes, with no transform or scale
        /// applied.
        /// </summary>
        [Tooltip("Yol yÃ¼zeyinin native (Ã¶lÃ§eksiz) max Y'si â€” bunun Ã¼stÃ¼ bariyer sayÄ±lÄ±r.")]
        [SerializeField] private float _roadMaxY;
        [Tooltip("Yol native (Ã¶lÃ§eksiz) taban Y'si â€” duvar tabanÄ± buraya Ã§ekilir.")]
        [SerializeField] private float _roadY;

        /// <summary>
        /// The two collider modes exclude each other: with _separateMeshColliders on, HealColliders
        /// and RegenBarrier never run. All collider and visual setup happens even when track is
        /// null.
        /// </summary>
        public void Apply(RaceTrack track)
        {
            if (_separateMeshColliders) SetupSeparateMeshColliders();
            else
            {
                HealColliders(gameObject);
                if (_regenBarrier) RegenBarrier();
            }
            if (_wallKillCubes) BuildWallKill();
            StudyDesertCanal.Prepare(this);
            StudyCurrentVisual.RestoreAuthored(transform);
            // Only active WaterDebugPanels are found, because GetComponentsInChildren is called
            // without includeInactive.
            if (StudyLocalMode.Enabled)
                foreach (WaterDebugPanel panel in GetComponentsInChildren<WaterDebugPanel>())
                    panel.enabled = false;

            // With no track, only the physics and visual setup above takes effect.
            if (track == null) return;

            // SIRAYA GÃ–RE (Ã§ocuk sÄ±rasÄ± = id) â€” RaceTrack.RegisterCheckpoint id-indeksli liste ondan.
            Transform cpRoot = _checkpointsRoot != null ? _checkpointsRoot : transform.Find("Checkpoints");
            Transform spRoot = _spawnsRoot != null ? _spawnsRoot : transform.Find("Spawns");

            if (cpRoot != null)
            {
                for (int i = 0; i < cpRoot.childCount; i++)
                {
                    Transform ch = cpRoot.GetChild(i);
                    RaceZone rz = ch.GetComponent<RaceZone>();
                    // A Finish zone among the checkpoint children is registered as the finish. The
                    // next line then skips it, since its kind is not Checkpoint.
                    if (rz != null && rz.Kind == RaceZone.ZoneKind.Finish) track.RegisterFinish(ch);
                    // Itemsiz pist ve item spawn gate'leri lap/finish hedefi olmaz.
                    if (rz != null && rz.Kind != RaceZone.ZoneKind.Checkpoint) continue;
                    // Children without a RaceZone use their sibling index as the id, and zones use
                    // their own CheckpointId. For example, child 2 with CheckpointId 5 is stored
                    // at index 5, and the list grows with nulls to six entries.
                    int cpId = rz != null ? rz.CheckpointId : i;
                    track.RegisterCheckpoint(cpId, ch);
                }
            }
            // Searches every active RaceZone under the level, not only checkpoint children.
            // RegisterFinish keeps a single transform, so the last finish visited replaces any
            // earlier one.
            foreach (RaceZone zone in GetComponentsInChildren<RaceZone>())
                if (zone.Kind == RaceZone.ZoneKind.Finish) track.RegisterFinish(zone.transform);

            StudySprintRace.Prepare(transform, track);

            if (spRoot != null && spRoot.childCount > 0)
            {
                // Spawn child i becomes team i's spawn.
                for (int i = 0; i < spRoot.childCount; i++) track.RegisterTeamSpawn(i, spRoot.GetChild(i));
            }
            else if (cpRoot != null && cpRoot.childCount > 0)
            {
                // Spawn yoksa ilk checkpoint'te tÃ¼m takÄ±mlar (fallback, nadiren gerekli).
                Transform first = cpRoot.GetChild(0);
                // Without spawns, teams 0 through 7 all get checkpoint child 0, whatever its zone
                // kind or CheckpointId. A team id of 8 or more gets no spawn.
                for (int i = 0; i < 8; i++) track.RegisterTeamSpawn(i, first);
            }
        }

        /// <summary>
        /// Mesh'i kayÄ±p MeshCollider'larÄ± paylaÅŸÄ±lan MeshFilter mesh'iyle TEKRAR baÄŸla. Idempotent:
        /// yalnÄ±z sharedMesh null'sa atar.
        /// </summary>
        private static void HealColliders(GameObject root)
        {
            // Includes inactive children. A collider that already has a mesh is left alone, and an
            // empty one is filled only from a MeshFilter on the same GameObject.
            foreach (MeshCollider mc in root.GetComponentsInChildren<MeshCollider>(true))
            {
                if (mc.sharedMesh != null) continue;
                MeshFilter mf = mc.GetComponent<MeshFilter>();
                if (mf != null && mf.sharedMesh != null) mc.sharedMesh = mf.sharedMesh;
            }
        }

        /// <summary>
        /// Yol ve duvar AYRI objelerde ayrÄ± mesh/materyal â†’ isim/materyalden AYIR.
        /// Token eÅŸleÅŸenler: obje adÄ±, mesh adÄ± VEYA paylaÅŸÄ±lan materyal adÄ± (hard-code yerine
        /// inspector token'larÄ±). EÅŸleÅŸen objeye MeshCollider EKLENÄ°R (zaten varsa yeniden kurulur).
        /// EÅŸleÅŸmeyen kozmetik objeler collider ALMAZ.
        /// </summary>
        private void SetupSeparateMeshColliders()
        {
            string[] roadTokens = SplitTokens(_roadNameTokens);
            string[] wallTokens = SplitTokens(_wallNameTokens);
            int roadCount = 0, wallCount = 0, skipped = 0;
            foreach (MeshFilter mf in GetComponentsInChildren<MeshFilter>(true))
            {
                // mf.name is the GameObject's name.
                if (mf.sharedMesh == null) continue;
                // AdÄ± '~' ile baÅŸlayan objeler atlanÄ±r.
                if (mf.name.StartsWith("~")) continue;
                // Walls are tested first, so an object matching both lists, such as "road_wall",
                // becomes a wall.
                bool isWall = MatchesTokens(mf, wallTokens);
                bool isRoad = !isWall && MatchesTokens(mf, roadTokens);

                if (isWall)
                {
                    MeshCollider mc = mf.GetComponent<MeshCollider>();
                    if (mc == null) mc = mf.gameObject.AddComponent<MeshCollider>();
                    // Non-convex, non-trigger colliders use the exact render mesh as a solid
                    // surface. The mesh is reassigned on every run, even if an existing collider
                    // pointed at something else.
                    mc.convex = false;
                    mc.isTrigger = false;
                    mc.sharedMesh = mf.sharedMesh;
                    BarrierKill barrier = mf.GetComponent<BarrierKill>();
                    if (_wallKills)
                    {
                        if (barrier == null) barrier = mf.gameObject.AddComponent<BarrierKill>();
                        // Configure runs on each call, so an existing BarrierKill is reconfigured
                        // as well as a new one.
                        barrier.Configure(true, 2f, TalbeRen.Boats.DeathCause.None);
                    }
                    else if (barrier != null)
                    {
                        // Object.Destroy is deferred to the end of the frame.
                        UnityEngine.Object.Destroy(barrier);
                    }
                    wallCount++;
                }
                else if (isRoad)
                {
                    MeshCollider mc = mf.GetComponent<MeshCollider>();
                    if (mc == null) mc = mf.gameObject.AddComponent<MeshCollider>();
                    mc.convex = false;
                    mc.isTrigger = false;
                    mc.sharedMesh = mf.sharedMesh;
                    roadCount++;
                }
                else
                {
                    // Unmatched objects keep any collider they already had; nothing is removed
                    // from them.
                    skipped++;
                }
            }
            Debug.Log($"[LevelDefinition] AyrÄ± mesh collider taramasÄ±: {roadCount} yol, {wallCount} duvar, " +
                      $"{skipped} atlanan (kozmetik â€” isim/materyal hiÃ§bir token'a uymadÄ±).");
        }

        private static string[] SplitTokens(string csv)
        {
            // A null or blank list yields an empty array, which MatchesTokens treats as no match.
            if (string.IsNullOrWhiteSpace(csv)) return Array.Empty<string>();
            string[] raw = csv.Split(',');
            // Entries are trimmed, and empty ones stay in the array. " road, ,yol" becomes
            // ["road", "", "yol"], and ContainsAny ignores the empty string.
            for (int i = 0; i < raw.Length; i++) raw[i] = raw[i].Trim();
            return raw;
        }

        /// <summary>Obje adÄ±, mesh adÄ±, VEYA paylaÅŸÄ±lan materyal adÄ± anahtar kelimelerden
        /// birini (bÃ¼yÃ¼k/kÃ¼Ã§Ã¼k harf duyarsÄ±z) iÃ§eriyorsa eÅŸleÅŸir.</summary>
        private static bool MatchesTokens(MeshFilter mf, string[] tokens)
        {
            // The checks run in order (object name, mesh name, then each material) and stop at the
            // first hit.
            if (tokens.Length == 0) return false;
            if (ContainsAny(mf.gameObject.name, tokens)) return true;
            if (mf.sharedMesh != null && ContainsAny(mf.sharedMesh.name, tokens)) return true;
            MeshRenderer renderer = mf.GetComponent<MeshRenderer>();
            if (renderer != null)
            {
                // sharedMaterials is read rather than materials, so no per-renderer material
                // copies are created. Null slots are skipped.
                foreach (Material mat in renderer.sharedMaterials)
                    if (mat != null && ContainsAny(mat.name, tokens)) return true;
            }
            return false;
        }

        private static bool ContainsAny(string text, string[] tokens)
        {
            if (string.IsNullOrEmpty(text)) return false;
            foreach (string t in tokens)
                if (!string.IsNullOrEmpty(t) &&
                    text.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        private void RegenBarrier()
        {

            // BARÄ°YER HARÄ°TAYA Ã–ZEL bir Ã¶zelliktir â€” sadece Inspector'da "Regen
            // Barrier" aÃ§Ä±k olan haritada Ã§alÄ±ÅŸÄ±r (default false).
            // HER MeshFilter'Ä± tara â†’ en bÃ¼yÃ¼k mesh FÄ°ZÄ°KSEL YOL
            // (GameObject adÄ± baÄŸÄ±msÄ±z). '~' prefix'li mesh'ler atlanÄ±r.
            Mesh baked = null; MeshFilter roadFilter = null; int best = 0;
            // The mesh with the most vertices is taken as the road. The strict comparison keeps
            // the first mesh on a tie and never picks a mesh with zero vertices.
            foreach (MeshFilter mf in GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                if (mf.name.StartsWith("~")) continue;
                if (mf.sharedMesh.vertexCount > best) { best = mf.sharedMesh.vertexCount; baked = mf.sharedMesh; roadFilter = mf; }
            }
            if (baked == null) return;
            // Reading vertices and triangles needs Read/Write enabled on the mesh, so without it
            // the method warns and stops.
            if (!baked.isReadable)
            {
                Debug.LogWarning("[LevelDefinition] yol mesh'i okunabilir deÄŸil (Read/Write Enabled) â€” bariyer Ã¼retilemedi.");
                return;
            }

            // The "R" format writes the floats in round-trip form, so two thresholds that differ
            // only slightly still give different keys. The same mesh and thresholds reuse the
            // meshes already built.
            string cacheKey = StudyObjectIdentity.StudyInstanceId(baked).ToString() + "|" + _roadMaxY.ToString("R") + "|" + _roadY.ToString("R");
            if (!_regenMeshCache.TryGetValue(cacheKey, out var meshes))
            {
                meshes = BuildRegenMeshes(baked);
                _regenMeshCache[cacheKey] = meshes;
            }
            // The road object's collider is switched to the flattened regenerated mesh, replacing
            // whatever mesh it had.
            if (meshes.road != null)
            {
                MeshCollider rmc = roadFilter.GetComponent<MeshCollider>();
                if (rmc == null) rmc = roadFilter.gameObject.AddComponent<MeshCollider>();
                rmc.convex = false; rmc.sharedMesh = meshes.road;
            }
            if (meshes.wall == null) return;

            Transform barrierRoot = null;
            // Reuses the first BarrierKill, including inactive ones, that already carries a
            // MeshCollider, so repeated runs don't stack holders.
            foreach (BarrierKill bk in GetComponentsInChildren<BarrierKill>(true))
            {
                if (bk.GetComponent<MeshCollider>() != null) { barrierRoot = bk.transform; break; }
            }
            if (barrierRoot == null)
            {
                GameObject holder = new GameObject("Barriers");
                // Passing false keeps an identity local pose under the road object, so the
                // regenerated mesh, built in the road mesh's local space, lines up with the road.
                holder.transform.SetParent(roadFilter.transform, false);
                barrierRoot = holder.transform;
            }
            MeshCollider wmc = barrierRoot.GetComponent<MeshCollider>();
            if (wmc == null) wmc = barrierRoot.gameObject.AddComponent<MeshCollider>();
            wmc.convex = false; wmc.sharedMesh = meshes.wall;
            // The added BarrierKill is not configured here.
            if (_barrierKills && barrierRoot.GetComponent<BarrierKill>() == null) barrierRoot.gameObject.AddComponent<BarrierKill>();
        }

        private static readonly Dictionary<string, (Mesh road, Mesh wall)> _regenMeshCache =
            new Dictionary<string, (Mesh, Mesh)>();

        /// <summary>
        /// Works entirely in the road mesh's local space. The road and wall meshes both keep the
        /// full vertex array and differ only in which triangles they index and how Y is rewritten.
        /// </summary>
        private (Mesh road, Mesh wall) BuildRegenMeshes(Mesh road)
        {
            Vector3[] verts = road.vertices;
            int[] tris = road.triangles;
            Mesh roadOut = null;
            List<int> roadTris = new List<int>(tris.Length);
            for (int i = 0; i < tris.Length; i += 3)
            {
                int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                // A triangle counts as road only if all three vertices are at or below _roadMaxY.
                if (verts[a].y <= _roadMaxY && verts[b].y <= _roadMaxY && verts[c].y <= _roadMaxY)
                { roadTris.Add(a); roadTris.Add(b); roadTris.Add(c); }
            }
            if (roadTris.Count > 0)
            {
                Vector3[] outVerts = new Vector3[verts.Length];
                // Every vertex is flattened to _roadY, and vertices not used by a road triangle
                // stay in the array unused. With _roadMaxY 0.5 and _roadY 0, a triangle at Y 0.1,
                // 0.3 and 0.5 is kept and lies flat at 0.
                for (int i = 0; i < verts.Length; i++) outVerts[i] = new Vector3(verts[i].x, _roadY, verts[i].z);
                // Keeps the source index format, so a source mesh with 32-bit indices still
                // indexes correctly.
                roadOut = new Mesh { name = "Road_Regen", indexFormat = road.indexFormat };
                roadOut.vertices = outVerts;
                roadOut.SetTriangles(roadTris, 0);
                roadOut.RecalculateBounds();
            }

            // With _roadMaxY 0.5 and _roadY 0, the threshold is 0.62 and walls rise to 3.0.
            float wallThreshold = _roadMaxY + 0.12f, wallRaise = _roadY + 3.0f;
            List<int> wallTris = new List<int>(tris.Length / 4);
            HashSet<int> wallVerts = new HashSet<int>();
            for (int i = 0; i < tris.Length; i += 3)
            {
                int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                // A triangle is a wall if any vertex is at or above the threshold. A triangle with
                // all Y values between 0.5 and 0.62 in the example above is neither road nor wall.
                if (verts[a].y < wallThreshold && verts[b].y < wallThreshold && verts[c].y < wallThreshold) continue;
                wallTris.Add(a); wallTris.Add(b); wallTris.Add(c);
                wallVerts.Add(a); wallVerts.Add(b); wallVerts.Add(c);
            }
            if (wallTris.Count == 0)
            {
                Debug.LogWarning($"[LevelDefinition] bariyer Ã¼Ã§geni yok (eÅŸik {wallThreshold}). Duvar kurulmadÄ±.");
                // The road mesh can still come back without a wall mesh.
                return (roadOut, null);
            }

            Vector3[] outWallVerts = new Vector3[verts.Length];
            for (int i = 0; i < verts.Length; i++)
            {
                Vector3 p = verts[i];
                // Upper wall vertices move to wallRaise and lower ones to _roadY, so a sloped wall
                // becomes a strip running from the road base to three units above it.
                outWallVerts[i] = wallVerts.Contains(i) ? new Vector3(p.x, (p.y >= wallThreshold ? wallRaise : _roadY), p.z) : p;
            }
            // The wall mesh always uses 32-bit indices.
            var wallOut = new Mesh { name = "Barrier_Regen", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            wallOut.vertices = outWallVerts;
            wallOut.SetTriangles(wallTris, 0);
            wallOut.RecalculateBounds();
            return (roadOut, wallOut);
        }

        private void BuildWallKill()
        {
            // Regen ile AYNI mantÄ±k: '~' prefix'li mesh'ler atlanÄ±r, en bÃ¼yÃ¼k mesh yol sayÄ±lÄ±r.
            MeshFilter bestFilter = null; int best = 0;
            foreach (MeshFilter mf in GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                if (mf.name.StartsWith("~")) continue;
                if (mf.sharedMesh.vertexCount > best) { best = mf.sharedMesh.vertexCount; bestFilter = mf; }
            }
            if (bestFilter == null) return;
            // WallKillField sits on this level object and is reused if present. Build gets fixed
            // numeric arguments plus _wallKillAtStart.
            WallKillField kf = gameObject.GetComponent<WallKillField>();
            if (kf == null) kf = gameObject.AddComponent<WallKillField>();
            kf.Build(bestFilter, 0.5f, 8f, 1.5f, 0.3f, _wallKillAtStart);
        }
    }
}
