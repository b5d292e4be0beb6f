using TalbeRen.Boats;
using TalbeRen.Players;
using UnityEngine;

namespace TalbeRen.Rendering
{
    /// <summary>
    /// Enables the EPOOutline Outlinable on the local pirate and on the boat
    /// it is currently on. When the pirate changes boats, the previous boat's
    /// Outlinable is disabled again.
    /// </summary>
    [RequireComponent(typeof(EPOOutline.Outliner))]
    public class CrewXrayOutline : MonoBehaviour
    {
        private PiratePlayer _pirate;
        private NetworkBoat  _boat;
        private EPOOutline.Outlinable _charOl, _boatOl;
        private float        _nextResolve;

        // 0.5s throttle: the re-resolve only matters on boat swap/respawn.
        private void LateUpdate()
        {
            if (Time.unscaledTime < _nextResolve) return;
            _nextResolve = Time.unscaledTime + 0.5f;
            Resolve();
        }

        private void Resolve()
        {
            // A destroyed pirate also compares equal to null, so a respawned local pirate is
            // picked up again.
            if (_pirate == null) _pirate = PiratePlayer.Local;
            if (_pirate == null) return;

            // Looked up only until found; a pirate without an Outlinable is retried on each
            // resolve.
            if (_charOl == null)
            {
                _charOl = _pirate.GetComponent<EPOOutline.Outlinable>();
                if (_charOl != null)
                    _charOl.enabled = true;
            }

            NetworkBoat now = _pirate.Boat;
            // The comparison includes null. Leaving a boat disables its outline and clears
            // _boatOl, and boarding one enables the new one.
            if (now != _boat)
            {
                // Skipped when the old boat's Outlinable is already destroyed.
                if (_boatOl != null) _boatOl.enabled = false; // old boat back to normal
                _boat = now;
                _boatOl = now != null
                    ? now.GetComponent<EPOOutline.Outlinable>() : null;
                if (_boatOl != null)
                    _boatOl.enabled = true;
            }
        }
    }
}
