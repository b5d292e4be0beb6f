/*
 * Server-only rules for mode id 0: each boat reported as finished passes its owning team to
 * RaceState.ReportWinner, and the rank is ignored.
 */
using FishNet.Object;
using TalbeRen.Boats;
using TalbeRen.Networking;
using UnityEngine;

namespace TalbeRen.Modes {
  [DisallowMultipleComponent]
  public class ParkurRules : NetworkBehaviour {
    public static ParkurRules Instance { get; private set; }
    const int MyMode = 0;
    bool Active => IsServerInitialized && RaceState.Instance != null && RaceState.Instance.ModeId == MyMode;
    public override void OnStartNetwork(){ base.OnStartNetwork(); Instance = this; }
    /// <summary>
    /// Clearing only when Instance still points here keeps a newer instance registered.
    /// </summary>
    public override void OnStopNetwork(){ base.OnStopNetwork(); if (Instance==this) Instance=null; }
    public void OnBoatFinished(NetworkBoat boat, int rank){ if(Active && boat!=null) RaceState.Instance.ReportWinner(boat.OwnerTeam); }
  }
}
