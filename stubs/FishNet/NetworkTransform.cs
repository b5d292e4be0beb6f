// Stand-in for FishNet's NetworkTransform: on a host the transform already is the server's, so there is nothing to synchronize; Teleport is accepted.
using FishNet.Object;

namespace FishNet.Component.Transforming
{
    public class NetworkTransform : NetworkBehaviour
    {
        /// <summary>The next change is a jump, not a move to smooth toward.</summary>
        public void Teleport() { }
    }
}
