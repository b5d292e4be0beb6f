/*
 * Generates the mountain terrain around the race loop. StudyMountainTerrain projects any position
 * onto a 256-segment copy of RacePoint and derives ground height from the distance to the track
 * edge. StudyMountainPass samples that height on a 181×181 grid and merges the grid with the track
 * ribbon through StudyExactBanks. It then adds a rock strip under open sections, a kill trigger
 * below, and trees and rocks placed by raycast. Each mesh and material it creates goes into lists
 * that OnDestroy destroys, and OnDestroy also clears the camera terrain registration.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TalbeRen.Boats;
using TalbeRen.Track;

public sealed class StudyMountainPass : MonoBehaviour
{
  readonly List<Mesh> meshes = new List<Mesh>();
  readonly List<Material> materials = new List<Material>();
  public MeshCollider Support { get; private set; }
  public StudyMountainTerrain Terrain { get; private set; }
  public int GroundedProps { get; private set; }
  public int Trees { get; private set; }
  public int NearRiverTrees { get; private set; }
  public int ValleyTrees { get; private set; }

  public static StudyMountainPass Build(Transform parent, List<Vector3> left, List<Vector3> right)
  {
    var host = new GameObject("Montanha - terreno continuo e precipicios");
    host.transform.SetParent(parent, false);
    var pass = host.AddComponent<StudyMountainPass>();
    pass.Create(left, right);
    return pass;
  }

  Material Mat(string shader, Color color)
  {
    // Every material made here is recorded so OnDestroy can free it.
    var material = new Material(Shader.Find(shader)) { color = color };
    materials.Add(material);
    return material;
  }

  GameObject Geometry(string name, Mesh mesh, Material[] mats, bool collision)
  {
    meshes.Add(mesh);
    var host = new GameObject(name);
    host.transform.SetParent(transform, false);
    host.AddComponent<MeshFilter>().sharedMesh = mesh;
    host.AddComponent<MeshRenderer>().sharedMaterials = mats;
    // The optional collider shares the render mesh, and the mesh is recorded for destruction.
    if (collision) host.AddComponent<MeshCollider>().sharedMesh = mesh;
    return host;
  }

  void Create(List<Vector3> left, List<Vector3> right)
  {
    Terrain = new StudyMountainTerrain();
    var models = Resources.Load<StudyOriginalForestCatalog>("OriginalForest").models;
    var rockModel = Array.Find(models, m => m.category == 1 && m.source.Contains("Rock_Medium"));
    var nature = Mat("Study/CartoonNature", Color.white);
    if (rockModel != null) nature.mainTexture = rockModel.materials[0].mainTexture;
    var meadow = Mat("Study/ExactMeadow", new Color(.09f, .22f, .045f));
    // The grid covers 180 cells of 1.2, a 216-unit square from -108 to +108, which matches the
    // size of the kill volume below.
    const int side = 181;
    const float cell = 1.2f;
    const float origin = -108;
    var vertices = new Vector3[side * side];
    var inside = new bool[vertices.Length];
    var river = new float[vertices.Length];
    for (int row = 0; row < side; row++)
      for (int col = 0; col < side; col++)
      {
        int i = row * side + col;
        var p = new Vector3(origin + col * cell, 0, origin + row * cell);
        var sample = Terrain.Nearest(p);
        p.y = Terrain.Height(p, sample);
        vertices[i] = p;
        // inside marks vertices within the track half-width, and river stores the height of the
        // track centre nearest to each vertex.
        inside[i] = sample.distance < sample.halfWidth;
        river[i] = sample.point.y;
      }

    var routeVertices = new Vector3[left.Count * 2];
    var routeTriangles = new List<int>();
    for (int section = 0; section < left.Count; section++)
    {
      routeVertices[section * 2] = left[section];
      routeVertices[section * 2 + 1] = right[section];
      // Each section adds two vertices, and each pair of neighbouring sections adds a quad; 257
      // sections give 256 quads.
      if (section < left.Count - 1)
      {
        int v = section * 2;
        routeTriangles.AddRange(new[] { v, v + 2, v + 3, v, v + 3, v + 1 });
      }
    }
    var exactBanks = new StudyExactBanks(2.4f);
    exactBanks.SnapShore = false;
    exactBanks.Add(routeVertices, routeTriangles.ToArray());
    var mesh = exactBanks.Build(vertices, inside, side, side);
    var terrain = Geometry("Encostas e margens continuas", mesh, new[] { meadow, meadow }, true);
    Support = terrain.GetComponent<MeshCollider>();
    StudyShoreBank.Attach(terrain, exactBanks.ShoreMesh, meshes, materials);
    StudyCameraTerrain.Register(gameObject, vertices, inside, river, side, side, origin, origin, cell);
    StudyScenicHorizon.Build(terrain, vertices, side, side);

    var rock = new StudyForest.Geometry(1);
    var footing = new StudyCliffFooting(mesh.bounds.min.y);
    for (int i = 0; i < left.Count - 1; i++)
    {
      // The rock strip runs 0.38 below the track edges.
      var l0 = left[i] - Vector3.up * .38f;
      var l1 = left[i + 1] - Vector3.up * .38f;
      var r0 = right[i] - Vector3.up * .38f;
      var r1 = right[i + 1] - Vector3.up * .38f;
      rock.Tri(l0, l1, r0);
      rock.Tri(r0, l1, r1);
      for (int lane = 0; lane < 2; lane++)
      {
        Vector3 inner = lane == 0 ? l0 : r0;
        Vector3 outer = lane == 0 ? l1 : r1;
        var mid = (l0 + r0) * .5f;
        // away points outward from the track centre toward this lane's edge.
        var away = (inner - mid).normalized;
        var sample = Terrain.Nearest(inner + away * .5f);
        // Banked sections with Opening under 0.02 get no cliff wall.
        if (sample.open < .02f) continue;
        // The wall bottom sits at least 0.10 below the edge and drops to the terrain height half a
        // unit outward when that is lower.
        Vector3 board = new Vector3(inner.x, Mathf.Min(inner.y - .10f, Terrain.Height(inner + away * .5f)), inner.z);
        Vector3 boardOutside = new Vector3(outer.x, Mathf.Min(outer.y - .10f, Terrain.Height(outer + away * .5f)), outer.z);
        footing.Add(board, boardOutside, away);
        // The two lanes lie on opposite sides of the track, so their triangle winding is mirrored.
        if (lane == 0) { rock.Tri(inner, board, outer); rock.Tri(outer, board, boardOutside); }
        else { rock.Tri(inner, outer, board); rock.Tri(outer, boardOutside, board); }
      }
    }
    var rockMesh = rock.Mesh("Rocha exposta somente nos precipicios");
    var vertices2 = rockMesh.vertices;
    var normals = rockMesh.normals;
    var uv = new Vector2[vertices2.Length];
    for (int i = 0; i < uv.Length; i++)
    {
      var v = vertices2[i];
      // Near-horizontal faces are projected on xz, and other faces on the plane of their dominant
      // horizontal axis. At a scale of 0.16 the texture repeats every 6.25 units.
      uv[i] = Mathf.Abs(normals[i].y) > .6f ? new Vector2(v.x, v.z) * .16f :
        Mathf.Abs(normals[i].x) > Mathf.Abs(normals[i].z) ? new Vector2(v.z, v.y) * .16f :
        new Vector2(v.x, v.y) * .16f;
    }
    rockMesh.uv = uv;
    Geometry("Leito apoiado e rochas do desfiladeiro", rockMesh, new[] { nature }, true);
    footing.Build(transform, nature, meshes, false);

    //a generous fatal volume far below the finite rock strip
    var deathBelow = new GameObject("Queda do penhasco - checkpoint");
    deathBelow.transform.SetParent(transform, false);
    // Relative to this object, the trigger spans y from -7.7 to -4.3, which contains the Floor
    // height of -7.
    deathBelow.transform.localPosition = new Vector3(0, -6, 0);
    var collider = deathBelow.AddComponent<BoxCollider>();
    collider.isTrigger = true;
    collider.size = new Vector3(216, 3.4f, 216);
    deathBelow.AddComponent<BarrierKill>().Configure(false, 2, DeathCause.Obstacle);

    //original prop families raycast onto this one mesh, so every trunk and stone is in the ground
    var forest = terrain.AddComponent<StudyOriginalForest>();
    forest.Initialize();
    // The seed depends on Variant, so each variant gets a repeatable placement.
    var random = new System.Random(17831 + StudyModeCourses.Variant * 41);
    var grounded = new List<Vector3>();
    // Candidates lie on a 4.6-unit grid, each jittered by up to 3.4 in x and z.
    for (float z = -101; z < 102; z += 4.6f)
      for (float x = -101; x < 102; x += 4.6f)
      {
        var p = new Vector3(x + (float)random.NextDouble() * 3.4f, 0, z + (float)random.NextDouble() * 3.4f);
        var sample = Terrain.Nearest(p);
        float band = sample.distance - sample.halfWidth;
        // Props stay at least 4.2 units beyond the track edge. Inside 23 units is the precipice
        // band, which ignores the noise density but drops about 9% of candidates at random.
        if (band < 4.2f) continue;
        bool precipice = band < 23;
        float density = Mathf.PerlinNoise(p.x * .045f + 15, p.z * .045f + 31);
        if (!precipice && density < .34f) continue;
        if (precipice && random.NextDouble() > .91) continue;
        // 14.44 is 3.8 squared, the minimum horizontal spacing between placed trees.
        if (grounded.Exists(q => new Vector2(q.x - p.x, q.z - p.z).sqrMagnitude < 14.44f)) continue;
        RaycastHit hit;
        if (!Support.Raycast(new Ray(p + Vector3.up * 100, Vector3.down), out hit, 200)) continue;
        // Only fairly flat ground is used, meaning a normal with y of 0.8 or more.
        if (hit.normal.y < .8f) continue;
        p = hit.point;
        int beforeTrees = forest.Trees;
        int seed = random.Next(10000);
        forest.Add(0, seed, p, 4.5f + (float)random.NextDouble() * 2.5f, seed * 137.5f, 6);
        // Counters change only when the forest actually accepted a tree.
        if (forest.Trees != beforeTrees)
        {
          grounded.Add(p);
          Trees++; GroundedProps++;
          if (precipice) NearRiverTrees++;
          // A valley tree is one at an open section standing at least 4 units below the track.
          if (sample.open > .5f && p.y < sample.point.y - 4) ValleyTrees++;
          // About one tree in five also gets a rock placed 2 units along +x.
          if (seed % 5 == 0)
          {
            int beforeRocks = forest.Planted;
            forest.Add(1, seed, p + Vector3.right * 2, 1.1f + (float)random.NextDouble() * .8f, seed * 31, 4.5f);
            GroundedProps += forest.Planted - beforeRocks;
          }
        }
      }
    terrain.AddComponent<StudyGrassPatches>().Build(Support, mesh.bounds, null);
    StudyStaticVisualChunks.Build(terrain.GetComponent<MeshRenderer>(), meshes);
  }

  void OnDestroy()
  {
    StudyCameraTerrain.Clear(gameObject);
    foreach (var m in meshes) if (m) Destroy(m);
    foreach (var m in materials) if (m) Destroy(m);
  }
}

public sealed class StudyMountainTerrain
{
  public struct Sample { public Vector3 point; public float angle, distance, lateral, open, halfWidth; }
  public const float Floor = -7;
  /// <summary>
  /// There are 257 points, and the last repeats the first, so segment i runs from route[i] to
  /// route[i+1] for i below 256.
  /// </summary>
  readonly Vector3[] route = new Vector3[257];
  public StudyMountainTerrain()
  {
    for (int i = 0; i < route.Length; i++) route[i] = StudyModeCourses.RacePoint(i * Mathf.PI * 2 / 256);
  }
  static float Window(float angle, float middle, float half)
  {
    // Wrapped angular distance in radians, so angles just below 2π count as close to 0.
    float d = Mathf.Abs(Mathf.DeltaAngle(angle * Mathf.Rad2Deg, middle * Mathf.Rad2Deg)) * Mathf.Deg2Rad;
    // Returns 1 within half-0.36 of middle and 0 beyond half, with a smooth step between.
    return 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(half - .36f, half, d));
  }
  /// <summary>
  /// Opening is the larger of a wide window around π (half 0.8) and a narrower one around 1.4 rad
  /// (half 0.54).
  /// </summary>
  public static float Opening(float angle) => Mathf.Max(Window(angle, Mathf.PI, .80f), Window(angle, 1.4f, .54f));
  public Sample Nearest(Vector3 p)
  {
    var s = new Sample { distance = float.PositiveInfinity };
    for (int i = 0; i < 256; i++)
    {
      var a = route[i]; var delta = route[i + 1] - a; var horizontal = new Vector3(delta.x, 0, delta.z);
      // Projects onto the horizontal part of the segment and clamps to its ends, so the track
      // slope does not change the distance.
      float t = Mathf.Clamp01(Vector3.Dot(new Vector3(p.x - a.x, 0, p.z - a.z), horizontal) / horizontal.sqrMagnitude);
      var q = Vector3.Lerp(a, route[i + 1], t);
      float d = new Vector2(p.x - q.x, p.z - q.z).magnitude;
      if (d < s.distance)
      {
        var side = Vector3.Cross(Vector3.up, horizontal).normalized;
        // The angle includes the fraction along the segment; for example, i=64 and t=0.5 give
        // 64.5·2π/256 ≈ 1.583.
        s = new Sample { point = q, distance = d, angle = (i + t) * Mathf.PI * 2 / 256, lateral = Vector3.Dot(p - q, side) };
      }
    }
    s.open = Opening(s.angle); s.halfWidth = StudyModeCourses.RaceHalfWidth(s.angle); return s;
  }
  public float Height(Vector3 p) => Height(p, Nearest(p));
  public float Height(Vector3 p, Sample s)
  {
    if (s.distance < s.halfWidth)
      return Mathf.Lerp(s.point.y - .42f, Floor, s.open);
    float band = s.distance - s.halfWidth;
    // Over the first 4 units past the edge, the rim rises from 0.10 to 0.75 above the track
    // centre.
    float rockEdge = s.point.y + .10f + Mathf.SmoothStep(0, 1, band / 4f) * .65f;
    float plainRelief = Floor + 1.30f * (Mathf.PerlinNoise(p.x * .035f + 21, p.z * .035f + 47) - .5f);
    // A central mound up to 18 high fades with distance from the origin and grows in over the
    // first 16 units from the edge.
    float mound = 18 * Mathf.Exp(-(p.x * p.x + p.z * p.z) / 400) * Mathf.SmoothStep(0, 1, band / 16f);
    // Between 7 and 27 units from the edge, the rim blends into a plain at Floor ±0.65.
    float landscape = Mathf.Lerp(rockEdge, plainRelief, Mathf.SmoothStep(0, 1, Mathf.InverseLerp(7, 27, band))) + mound;
    // Open sections pull the ground down to Floor up to 13 units from the edge, and the pull fades
    // out by 23.
    float exposure = s.open * (1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(13, 23, band)));
    return Mathf.Lerp(landscape, Floor, exposure);
  }
}
