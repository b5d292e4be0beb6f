/*
 * Builds the two course layouts, a closed race loop and an island arena, and gives each team its
 * spawn pose. RacePoint defines the loop as a polar curve chosen by the parity of Variant. Track
 * width, checkpoints, race spawns and the mountain terrain all sample that curve by angle. Variant
 * is static state read by every builder and by StudyMountainPass, so it must be set before
 * anything is built.
 */
using System.Collections.Generic;
using UnityEngine;
using TalbeRen.Modes;
using TalbeRen.Track;

public static class StudyModeCourses
{
  //mode-specific layouts
  public static int Variant = 0;
  public const float BankedHalfWidth = 4.5f;
  public const float ExposedHalfWidth = 2.0f;
  public const float RaceElevation = 12;

  /// <summary>
  /// Width runs from 4.5 where Opening is 0 to 2.0 where Opening is 1; for example, an Opening of
  /// 0.5 gives 3.25.
  /// </summary>
  public static float RaceHalfWidth(float angle) => Mathf.Lerp(BankedHalfWidth, ExposedHalfWidth, StudyMountainTerrain.Opening(angle));
  public static float SpawnLane(float angle) => RaceHalfWidth(angle) * 0.46f;
  public static string MapName(int mode) => StudyMapCatalog.Name(mode, Variant);

  public static Vector3 RacePoint(float a)
  {
    // Even variants use a radius between 31 and 41; odd ones use a different curve and squash z by
    // 0.78. Height follows sin²(a/2), so it is 0.15 at a=0 and 12.15 at a=π.
    float radius = Variant % 2 == 0 ? 36 + 5 * Mathf.Sin(a * 3) : 39 + 7 * Mathf.Sin(a * 2) + 3 * Mathf.Cos(a * 3);
    return new Vector3(Mathf.Cos(a) * radius,
      0.15f + RaceElevation * Mathf.Pow(Mathf.Sin(a * 0.5f), 2),
      Mathf.Sin(a) * radius * (Variant % 2 == 0 ? 1 : 0.78f));
  }

  public static void SpawnPose(int mode, int team, out Vector3 position, out Quaternion rotation)
  {
    if (mode == 1)
    {
      // Integer division pairs the teams: teams 0 and 1 start at angle -0.07 and teams 2 and 3 at
      // -0.20. Even teams take the lane at -0.46 of the half-width and odd teams the lane at
      // +0.46.
      float angle = -0.07f - team / 2 * 0.13f;
      var p = RacePoint(angle);
      // The tangent is a central difference over ±0.002 rad, and the same form is used wherever
      // the track is built.
      Vector3 tangent = (RacePoint(angle + 0.002f) - RacePoint(angle - 0.002f)).normalized;
      position = p + Vector3.Cross(Vector3.up, tangent).normalized * SpawnLane(angle) * (team % 2 == 0 ? -1 : 1) + Vector3.up * 1.35f;
      rotation = Quaternion.LookRotation(tangent);
    }
    else
    {
      position = StudyArenaLayout.Spawn(team, Variant);
      // Arena spawns face the world origin, with the height ignored.
      rotation = Quaternion.LookRotation(-new Vector3(position.x, 0, position.z));
    }
  }

  public static void BuildTeamRace(Transform root, RaceTrack track)
  {
    var left = new List<Vector3>();
    var right = new List<Vector3>();
    const int segments = 256;
    // Using <= gives 257 samples, and the last one repeats angle 2π so the ribbon closes on its
    // start.
    for (int i = 0; i <= segments; i++)
    {
      float a = i * Mathf.PI * 2 / segments;
      var p = RacePoint(a);
      Vector3 t = (RacePoint(a + 0.002f) - RacePoint(a - 0.002f)).normalized;
      Vector3 side = Vector3.Cross(Vector3.up, t).normalized;
      float half = RaceHalfWidth(a);
      left.Add(p - side * half);
      right.Add(p + side * half);
    }
    StudyCourseWater.Ribbon(root, left, right);
    var pass = StudyMountainPass.Build(root, left, right);

    // Four checkpoints sit at 0, π/2, π and 3π/2, and each gate spans the full local track width.
    for (int c = 0; c < 4; c++)
    {
      float a = c * Mathf.PI * 2 / 4;
      var p = RacePoint(a);
      Vector3 t = (RacePoint(a + 0.002f) - RacePoint(a - 0.002f)).normalized;
      var gate = new GameObject($"Corrida - checkpoint {c}");
      gate.transform.SetParent(root, true);
      gate.transform.SetPositionAndRotation(p + Vector3.up, Quaternion.LookRotation(t));
      var collider = gate.AddComponent<BoxCollider>();
      collider.isTrigger = true;
      collider.size = new Vector3(RaceHalfWidth(a) * 2, 5, 1.4f);
      var zone = gate.AddComponent<RaceZone>();
      zone.Configure(RaceZone.ZoneKind.Checkpoint, c);
      track.RegisterCheckpoint(c, gate.transform);
    }
    root.gameObject.AddComponent<StudyTimedRace>().Initialize();
    // Needs the terrain collider from the pass built above, so the pass must be built first.
    StudyCheckpointVisuals.Build(root.gameObject, pass.Support);

    // The race always registers four team spawns, while the arena uses ArenaTeams.
    for (int team = 0; team < 4; team++)
    {
      Vector3 position;
      Quaternion rotation;
      SpawnPose(1, team, out position, out rotation);
      var marker = new GameObject($"Corrida - equipe {team}");
      marker.transform.SetParent(root, true);
      marker.transform.SetPositionAndRotation(position, rotation);
      track.RegisterTeamSpawn(team, marker.transform);
    }
  }

  public static void BuildRumble(Transform root, RaceTrack track)
  {
    StudyArenaLayout.BuildWater(root, Variant);
    var scenery = new GameObject("Competicao - grande baia com ilhas");
    scenery.transform.SetParent(root, false);
    var loaded = scenery.AddComponent<StudyArenaScenery>();
    loaded.Build(Variant);
    var navigation = scenery.AddComponent<StudyArenaNavigation>();
    navigation.Build(Variant, loaded);
    scenery.AddComponent<RaftRumbleRules>();

    for (int team = 0; team < StudyGameModes.ArenaTeams; team++)
    {
      var marker = new GameObject($"Arena - equipe {team}");
      marker.transform.SetParent(root, true);
      Vector3 position;
      Quaternion rotation;
      SpawnPose(3, team, out position, out rotation);
      marker.transform.SetPositionAndRotation(position, rotation);
      track.RegisterTeamSpawn(team, marker.transform);
    }
  }
}
