using TalbeRen.Players;
using UnityEngine;

namespace TalbeRen.Rendering
{
    /// <summary>
    /// Outlines the local pirate's skinned mesh with QuickOutline in the
    /// configured mode, color and width (StencilRef 1), re-attaching when the
    /// mesh changes. Every other Outline on the pirate is kept in the same mode.
    /// </summary>
    public class LocalCrewQuickOutline : MonoBehaviour
    {
        [SerializeField] private Color  _charColor = new Color(1f, .85f, .1f);
        [SerializeField, Range(0f, 10f)] private float _width = 4f;
        [SerializeField] private Outline.Mode _mode = Outline.Mode.OutlineVisible;

        private PiratePlayer _pirate;
        private Outline      _charOutline;
        private Mesh         _charMesh;
        private float        _nextResolve;

        private void LateUpdate()
        {
            if (Time.unscaledTime < _nextResolve) return;
            _nextResolve = Time.unscaledTime + 0.5f;
            Resolve();
        }

        private void Resolve()
        {
            // A destroyed pirate also compares equal to null, so after a respawn the new local
            // pirate is resolved.
            if (_pirate == null) _pirate = PiratePlayer.Local;
            if (_pirate == null) return;

            SkinnedMeshRenderer smr = _pirate.GetComponentInChildren<SkinnedMeshRenderer>();
            // Re-attaches when the shared mesh changes, for example on a skin swap, or when the
            // outline is gone, for example after a respawn. With no SkinnedMeshRenderer nothing happens.
            if (smr != null && (smr.sharedMesh != _charMesh || _charOutline == null))
            {
                // DestroyImmediate is used because Destroy is deferred to the end of the frame.
                // AttachOutline's GetComponent would then find the dying Outline again.
                if (_charOutline != null) Object.DestroyImmediate(_charOutline);
                Outline o = AttachOutline(smr.gameObject, _charColor, 1);
                if (o != null) { _charOutline = o; _charMesh = smr.sharedMesh; }
            }

            // Keep every other Outline on the pirate in the same mode.
            foreach (Outline o in _pirate.GetComponentsInChildren<Outline>(true))
            {
                // The character outline gets its mode in AttachOutline, along with its color,
                // width and stencil.
                if (o == _charOutline) continue;
                // Written only on change, since this runs every 0.5s over all child Outlines,
                // inactive ones included.
                if (o.OutlineMode != _mode) o.OutlineMode = _mode;
            }
        }

        private Outline AttachOutline(GameObject rendererGo, Color color, int stencilRef)
        {
            Outline o = rendererGo.GetComponent<Outline>();
            // An existing Outline on the renderer is reused and reconfigured rather than
            // duplicated.
            if (o == null) o = rendererGo.AddComponent<Outline>();
            o.OutlineMode   = _mode;
            o.OutlineColor  = color;
            o.OutlineWidth  = _width;
            o.StencilRef    = stencilRef;
            o.enabled       = true;
            return o;
        }
    }
}
