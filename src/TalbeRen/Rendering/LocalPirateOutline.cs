/*
 * Shows the chosen Outlinables only on the pirate this client owns: when the client starts, each
 * listed Outlinable is enabled if this client is the owner and disabled otherwise.
 */
using FishNet.Object;
using UnityEngine;

namespace TalbeRen.Rendering
{
    [DisallowMultipleComponent]
    public class LocalPirateOutline : NetworkBehaviour
    {
        [Tooltip("Outlinables shown only on the local player's pirate. Leave empty to use every Outlinable on this GameObject.")]
        [SerializeField] private EPOOutline.Outlinable[] _outlinables;

        public override void OnStartClient()
        {
            base.OnStartClient();

            // The fallback list is stored in the field, so later client starts reuse it instead of
            // searching again.
            if (_outlinables == null || _outlinables.Length == 0)
                _outlinables = GetComponents<EPOOutline.Outlinable>();

            bool isLocal = IsOwner;
            foreach (var o in _outlinables)
            {
                if (o != null) o.enabled = isLocal;
            }
        }
    }
}
