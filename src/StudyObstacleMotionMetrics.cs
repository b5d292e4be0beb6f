/*
 * Measures how often animated obstacles actually move during play. Start records the local pose of
 * every transform under each ImportedObstacleAnimation. Each LateUpdate runs after default-ordered
 * scripts and counts a frame as a change when any node moved. Every window of at least 8 seconds
 * writes the frame rate and per-obstacle change rates to a report, then resets the counters; after
 * three windows the component disables itself.
 */
using TalbeRen.Obstacles;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

// Mede a fluidez dos obstáculos animados em uma corrida real.
[DefaultExecutionOrder(10000)]
public sealed class StudyObstacleMotionMetrics : MonoBehaviour
{
    readonly List<Sample> samples = new List<Sample>();
    float started; int frames, windows;
    /// <summary>
    /// changes counts the frames in which at least one node of that obstacle moved.
    /// </summary>
    sealed class Sample { public ImportedObstacleAnimation source; public Transform[] nodes; public Vector3[] positions; public Quaternion[] rotations; public int changes; }

    void Start()
    {
        started = Time.unscaledTime;
        foreach (var source in FindObjectsByType<ImportedObstacleAnimation>(FindObjectsSortMode.None))
        {
            // GetComponentsInChildren is called without includeInactive, so only active transforms
            // are included, and the list is fixed here at Start.
            var nodes = source.GetComponentsInChildren<Transform>();
            var sample = new Sample { source = source, nodes = nodes, positions = new Vector3[nodes.Length], rotations = new Quaternion[nodes.Length] };
            for (int i = 0; i < nodes.Length; i++) { sample.positions[i] = nodes[i].localPosition; sample.rotations[i] = nodes[i].localRotation; }
            samples.Add(sample);
        }
    }

    void LateUpdate()
    {
        frames++;
        foreach (var sample in samples)
        {
            if (!sample.source) continue;
            bool moved = false;
            for (int i = 0; i < sample.nodes.Length; i++)
            {
                Transform node = sample.nodes[i]; if (!node) continue;
                // The thresholds are a squared distance of 1e-8, which is 0.0001 units, or a
                // rotation of 0.005 degrees.
                if ((node.localPosition - sample.positions[i]).sqrMagnitude > 0.00000001f || Quaternion.Angle(node.localRotation, sample.rotations[i]) > 0.005f) moved = true;
                sample.positions[i] = node.localPosition; sample.rotations[i] = node.localRotation;
            }
            if (moved) sample.changes++;
        }
        float elapsed = Time.unscaledTime - started;
        if (elapsed < 8f) return;
        // Example: 480 frames over 8.0 s reports 60.0. A window can run slightly past 8 s because
        // it ends on the first frame after that point.
        var text = new System.Text.StringBuilder("FPS medido=" + (frames / elapsed).ToString("F1") + "; janela=" + elapsed.ToString("F1") + "s\n");
        foreach (var sample in samples) if (sample.source) text.AppendLine(sample.source.name + "; clip=" + sample.source.Clip?.name + "; atualizacoesPorSegundo=" + (sample.changes / elapsed).ToString("F1") + "; quadrosComMovimento=" + sample.changes + "/" + frames);
        // Each window overwrites the same file, so only the latest report survives; its folder is made when missing.
        string report = Path.Combine(Application.dataPath, "../../relatorios/obstaculos-fluidez.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(report));
        File.WriteAllText(report, text.ToString());
        if (++windows >= 3) enabled = false;
        else
        {
            started = Time.unscaledTime;
            frames = 0;
            foreach (var sample in samples) sample.changes = 0;
        }
    }
}
