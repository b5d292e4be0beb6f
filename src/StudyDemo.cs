using TalbeRen.Boats;
using UnityEngine;

/// <summary>Local demo matches: bots drive, crews are seated and notable events are logged.</summary>
public static class StudyDemo
{
    public static bool Enabled => StudyLocalMode.Enabled;
    public static void Record(string evt, int boatIndex, NetworkBoat boat)
    {
        Vector3 at = boat ? boat.transform.position : Vector3.zero;
        Debug.Log("[StudyDemo] " + evt + " barco=" + boatIndex + " pos=" + at);
    }
}
