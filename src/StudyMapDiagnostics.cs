using FishNet;
using FishNet.Managing.Timing;
using TalbeRen.Boats;
using TalbeRen.Networking;
using UnityEngine;

namespace TalbeRen.World
{
    /// <summary>
    /// Map diagnostics of a study session: every event (a checkpoint, a death, a contact) becomes
    /// one line with the time, map, boat and position, written to the log. Each boat gets its
    /// <see cref="StudyBoatDiagnostics"/>, sampled after every network tick, when the boats' race
    /// state and physics move on.
    /// </summary>
    public sealed class StudyMapDiagnostics : MonoBehaviour
    {
        TimeManager ticks;

        void OnEnable()
        {
            ticks = InstanceFinder.TimeManager;
            if (ticks != null) ticks.OnPostTick += Sample;
        }

        void OnDisable()
        {
            if (ticks != null) ticks.OnPostTick -= Sample;
        }

        void Sample()
        {
            foreach (NetworkBoat boat in NetworkBoat.All)
            {
                if (!boat) continue;
                var diagnostics = boat.GetComponent<StudyBoatDiagnostics>();
                if (!diagnostics) (diagnostics = boat.gameObject.AddComponent<StudyBoatDiagnostics>()).Owner = this;
                diagnostics.Sample();
            }
        }

        public void Write(string kind, NetworkBoat boat, string detail)
        {
            RaceState race = RaceState.Instance;
            string line = string.Format("{0:F2}s mapa={1} evento={2} barco={3} pos={4} {5}", Time.time, race ? race.MapId : -1, kind,
                boat ? boat.BoatIndex : -1, boat ? boat.transform.position.ToString("F2") : "-", detail);
            Debug.Log("[StudyMapDiagnostics] " + line);
        }
    }
}
