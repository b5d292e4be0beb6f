using System.Collections.Generic;
using TalbeRen.Players;
using UnityEngine;

namespace TalbeRen.Rendering
{
    /// <summary>
    /// Outlines every pirate except the local one through EPOOutline.
    /// Pirates on the local player's boat are drawn in Normal | Mask mode,
    /// all others in Mask mode. Re-resolves every 0.5s, enables each found
    /// Outlinable and pushes DrawingMode only on change.
    /// </summary>
    [RequireComponent(typeof(EPOOutline.Outliner))]
    public class CrewMaskOutline : MonoBehaviour
    {
        /// <summary>
        /// Cached once found. Unity's null check also treats a destroyed pirate as null, so a
        /// respawned local pirate is picked up again.
        /// </summary>
        private PiratePlayer _localPirate;
        private float        _nextResolve;
        private readonly Dictionary<PiratePlayer, EPOOutline.Outlinable> _masked
            = new Dictionary<PiratePlayer, EPOOutline.Outlinable>();

        // Throttle: the scene-wide scan runs at 2 Hz, which is ample for
        // spawns and boat swaps and keeps it off the per-frame path.
        private void LateUpdate()
        {
            if (Time.unscaledTime < _nextResolve) return;
            _nextResolve = Time.unscaledTime + 0.5f;
            Resolve();
        }

        /// <summary>
        /// While no local pirate exists, no one is skipped as local and no one counts as crew, so
        /// every pirate gets Mask only.
        /// </summary>
        private void Resolve()
        {
            if (_localPirate == null)
                _localPirate = PiratePlayer.Local;

            PiratePlayer[] all = FindObjectsByType<PiratePlayer>(
                FindObjectsInactive.Exclude, FindObjectsSortMode.None);

            foreach (PiratePlayer crew in all)
            {
                if (crew == _localPirate) continue;
                // A cached Outlinable that was destroyed compares equal to null, so it is looked
                // up again instead of being used.
                if (!_masked.TryGetValue(crew, out EPOOutline.Outlinable ol)
                    || ol == null)
                {
                    ol = crew.GetComponent<EPOOutline.Outlinable>();
                    // Pirates without an Outlinable are not cached, so they are checked again on
                    // every scan.
                    if (ol == null) continue;
                    _masked[crew] = ol;
                }

                // Forces the Outlinable on every 0.5s, so anything else that disables it is undone
                // on the next scan.
                if (!ol.enabled) ol.enabled = true;

                // Both boats must be non-null: two pirates with no boat are not treated as crew.
                EPOOutline.OutlinableDrawingMode want =
                    _localPirate != null
                    && _localPirate.Boat != null
                    && crew.Boat == _localPirate.Boat   // same boat pointer IS crew
                        ? EPOOutline.OutlinableDrawingMode.Normal | EPOOutline.OutlinableDrawingMode.Mask
                        : EPOOutline.OutlinableDrawingMode.Mask;

                // Written only on change, so the mode is not reassigned every scan.
                if (ol.DrawingMode != want)
                    ol.DrawingMode = want;
            }
        }
    }
}
