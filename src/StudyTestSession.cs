using System;
using TalbeRen.Boats;

/// <summary>
/// Switches for scripted test runs, given on the command line: -study-autoplay leaves the local
/// player without input (its bot may drive), -study-wide-camera widens the camera zoom and
/// -study-immortal blocks every death.
/// </summary>
public static class StudyTestSession
{
    static bool Has(string flag) => Array.IndexOf(Environment.GetCommandLineArgs(), flag) >= 0;
    public static readonly bool Autoplay = Has("-study-autoplay"), WideCameraZoom = Has("-study-wide-camera");
    static readonly bool immortal = Has("-study-immortal");
    public static bool BlocksDeath(DeathCause cause) => immortal && cause != DeathCause.None;
}
