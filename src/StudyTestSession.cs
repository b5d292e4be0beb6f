using System;
using TalbeRen.Boats;

/// <summary>
/// Switches for scripted test runs, given on the command line: -study-autoplay leaves the local
/// player without input (its bot may drive), -study-wide-camera widens the camera zoom,
/// -study-immortal blocks every death, and -study-network-metrics, -study-obstacle-metrics and
/// -study-map-diagnostics start the study's measurements.
/// </summary>
public static class StudyTestSession
{
    static bool Has(string flag) => Array.IndexOf(Environment.GetCommandLineArgs(), flag) >= 0;
    public static readonly bool Autoplay = Has("-study-autoplay"), WideCameraZoom = Has("-study-wide-camera");
    public static readonly bool NetworkMetrics = Has("-study-network-metrics"), ObstacleMetrics = Has("-study-obstacle-metrics"),
        MapDiagnostics = Has("-study-map-diagnostics");
    static readonly bool immortal = Has("-study-immortal");
    public static bool BlocksDeath(DeathCause cause) => immortal && cause != DeathCause.None;
}
