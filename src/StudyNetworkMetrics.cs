/*
 * Writes a periodic JSON benchmark report of network and tick timing. It hooks the FishNet
 * TimeManager pre- and post-tick events to time each tick, keeping up to 10000 samples taken from
 * 10 seconds after the race first allows movement. Every 5 seconds, Update writes link statistics,
 * round-trip times, byte counts, tick percentiles and boat positions to a per-process file. The
 * application quits once 100 seconds have passed since Awake.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using FishNet;
using FishNet.Managing.Timing;
using TalbeRen.Boats;
using TalbeRen.Networking;
using TalbeRen.Players;

public sealed class StudyNetworkMetrics : MonoBehaviour
{
  [System.Serializable] class Report { public float seconds; public float rttMs, hostRttMs, hostRttP95; public int hostRttSamples; public long gameRttMs; public int slot, humans, players, queuePeak, sendQueuePeak, tickRate, tickSamples; public long sent, received; public bool canMove; public double tickP95, tickP99; public BoatState[] boats; }
  [System.Serializable] class BoatState { public int id; public float x, z; }
  readonly List<double> ticks = new List<double>();
  readonly System.Diagnostics.Stopwatch timer = new System.Diagnostics.Stopwatch();
  TimeManager timing;
  FishNet.Managing.NetworkManager network;
  float nextReport, started, readySince = -1;
  string path;
  /// <summary>
  /// The process id in the file name keeps separate reports when several instances share one data
  /// folder.
  /// </summary>
  void Awake() { started = Time.realtimeSinceStartup; path = System.IO.Path.Combine(Application.persistentDataPath, $"network-{System.Diagnostics.Process.GetCurrentProcess().Id}.json"); }
  void Pre() => timer.Restart();
  void Post()
  {
    timer.Stop();
    if (readySince >= 0 && Time.realtimeSinceStartup - readySince >= 10 && ticks.Count < 10000) ticks.Add(timer.Elapsed.TotalMilliseconds);
  }
  void Update()
  {
    if (readySince < 0 && RaceState.Instance && RaceState.Instance.CanMove) readySince = Time.realtimeSinceStartup;
    // Reapplied every frame: 64 fps with vsync off.
    Application.targetFrameRate = 64;
    QualitySettings.vSyncCount = 0;
    // The search for a NetworkManager repeats each frame until one is found, and the tick handlers
    // are removed in OnDestroy.
    if (!timing)
    {
      network = FindFirstObjectByType<FishNet.Managing.NetworkManager>();
      if (network) { timing = network.TimeManager; timing.OnPreTick += Pre; timing.OnPostTick += Post; }
    }
    if (Time.realtimeSinceStartup < nextReport) return;
    nextReport = Time.realtimeSinceStartup + 5;
    var link = StudyOnlineLink.Instance; RaceState rules = RaceState.Instance;
    // Percentiles index into a sorted copy at (n-1)*p/100; for example, n=200 gives index 189 for
    // p95.
    var ordered = ticks.OrderBy(x => x).ToArray();
    var boats = NetworkBoat.All.Where(b => b).OrderBy(b => b.BoatIndex).Select(b => new BoatState { id = b.BoatIndex, x = b.transform.position.x, z = b.transform.position.z }).ToArray();
    Report report = new Report {
      hostRttMs = link ? link.HostRttMs : -1,
      hostRttP95 = link ? link.HostRttPercentile(95) : -1,
      hostRttSamples = link ? link.HostRttSamples : 0,
      tickSamples = ticks.Count,
      tickRate = timing ? timing.TickRate : 0,
      seconds = Time.realtimeSinceStartup - started,
      slot = link ? link.Slot : -1, humans = link ? link.Humans : 0, players = PiratePlayer.Active.Count,
      boats = boats, canMove = rules && rules.CanMove, rttMs = link ? link.RttMs : 0,
      gameRttMs = timing ? timing.RoundTripTime : 0,
      sent = link ? link.SentBytes : 0, received = link ? link.ReceivedBytes : 0,
      queuePeak = link ? link.QueuePeak : 0, sendQueuePeak = link ? link.SendQueuePeak : 0,
      tickP95 = ordered.Length == 0 ? 0 : ordered[(ordered.Length - 1) * 95 / 100],
      tickP99 = ordered.Length == 0 ? 0 : ordered[(ordered.Length - 1) * 99 / 100]
    };
    System.IO.File.WriteAllText(path, JsonUtility.ToJson(report, true));
    Debug.Log($"[NetworkBenchmark] {path} players={report.players} canMove={report.canMove} slot={report.slot}");
    // The report for this pass is written before quitting.
    if (Time.realtimeSinceStartup - started > 100) Application.Quit();
  }
  void OnDestroy()
  {
    if (timing) { timing.OnPreTick -= Pre; timing.OnPostTick -= Post; }
  }
}
