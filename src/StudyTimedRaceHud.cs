using TalbeRen.Boats;
using TalbeRen.Networking;
using TalbeRen.Track;
using UnityEngine;

/// <summary>
/// Sprint maps: a corner label with the local crew's gates passed and the time of the run. The
/// label text is refreshed in Update and drawn with IMGUI.
/// </summary>
public sealed class StudyTimedRaceHud : MonoBehaviour
{
    public string Label { get; private set; } = "";

    void Update()
    {
        RaceState race = RaceState.Instance; RaceTrack track = RaceTrack.Instance;
        NetworkBoat local = null;
        foreach (NetworkBoat boat in NetworkBoat.All) if (boat && boat.IsLocalBoat) { local = boat; break; }
        if (!race || !track || !local || race.InLobby) { Label = ""; return; }
        int gates = Mathf.Max(0, track.CheckpointCount - 1);
        float seconds = Mathf.Max(0f, race.RunElapsedSeconds);
        Label = string.Format("Validacao {0}/{1}  {2:00}:{3:00.0}", Mathf.Clamp(local.CurrentCheckpointId, 0, gates), gates, (int)(seconds / 60), seconds % 60);
    }

    void OnGUI()
    {
        if (Label.Length == 0 || StudyFrontEnd.Visible) return;
        var style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperRight, fontSize = 24 };
        GUI.Label(new Rect(Screen.width - 420, 16, 400, 40), Label, style);
    }
}
